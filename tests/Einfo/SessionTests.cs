/*
 * Checks the web sessions kept in the WebSessions table: Establish sets the EINFOSESSIONID cookie,
 * values are read and written by name, and a later request carrying that cookie finds the same
 * session. Cleaning removes expired rows, and changing location moves the session to the branch
 * customer with the contact's rights there.
 */
using System.Web;
using einfo;
using Xunit;

namespace Tests.Einfo
{
	public class SessionTests : PortalTest
	{
		[Fact]
		public void A_web_session_is_established_read_written_and_terminated()
		{
			Portal.Begin();
			// The second argument becomes the session's CustomerID value.
			DBSession.Establish("10.1.2.3", "42");

			string sSessionID = HttpContext.Current.Response.Cookies["EINFOSESSIONID"].Value;
			Assert.False(string.IsNullOrEmpty(sSessionID));
			// The new ID is set on the response cookie and can also be read as a request cookie
			// within the same request.
			Assert.Equal(sSessionID, Portal.Cookie);
			Assert.Equal("42", DBSession.Get("CustomerID"));

			DBSession.Set("Active", "1");
			// A later Set replaces the earlier value, and a name that was never set reads as an
			// empty string.
			DBSession.Set("Active", "0");
			Assert.Equal("0", DBSession.Get("Active"));
			Assert.Equal("", DBSession.Get("NeverSet"));

			Portal.Begin(sSessionID);
			Assert.True(DBSession.IsEstablished);
			// A new request that carries the cookie finds the stored customer again.
			Assert.Equal(42, Globals.Environment.Session.CustomerID);

			DBSession.Terminate();
			Assert.Equal("", DBSession.Get("CustomerID"));
		}

		[Fact]
		public void Cleaning_removes_expired_sessions_only()
		{
			Portal.Begin();
			DBSession.Establish("10.1.2.3", "1");
			string sExpired = Portal.Cookie;
			DBSession.Establish("10.1.2.4", "2");
			string sLive = Portal.Cookie;
			// Only the first session is aged past its expiry; the second is still current and
			// survives the cleaning.
			Portal.Sql("UPDATE WebSessions SET ExpireDate = now() - interval '1 second' WHERE SessionID = '" + sExpired + "'");

			DBSession.CleanSessions();

			Assert.Null(Portal.Sql("SELECT SessionID FROM WebSessions WHERE SessionID = '" + sExpired + "'"));
			Assert.Equal("2", DBSession.Get("CustomerID"));
		}

		[Fact]
		public void Changing_location_takes_the_contacts_rights_there()
		{
			Portal.Begin();
			int iFirst = Portal.Customer("Head Office");
			int iContactID = Portal.ContactWithLogin(iFirst, 16, Portal.Unique("loc") + "@example.com", "pw");
			int iBranch = Portal.Customer("Branch");
			// The branch link gives the contact rights 6 there instead of the 16 at head office.
			Portal.Sql("INSERT INTO ARCustomerContact (CustomerID, ContactID, WebFeatures) VALUES (" + iBranch + ", " + iContactID + ", 6)");
			Portal.LoggedIn(iContactID, iFirst);

			Customer.ChangeLocation(iBranch, true);
			Assert.Equal(iBranch, Globals.Environment.Session.CustomerID);
			Assert.Equal(iBranch, Globals.Environment.Session.MasterCustomerID);
			Assert.Equal(6, Globals.Environment.Session.FeatureMask);
			Assert.Equal("Branch", Customer.CustomerName);
		}
	}
}
