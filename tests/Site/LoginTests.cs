/*
 * Drives the portal's gateway login through a Browser and checks the status codes, cookies and
 * WebSessionData rows it leaves. Setup runs in the site's domain through SiteHost.Call: SiteData
 * makes contacts and runs SQL, and Portal sets whether the licence check passes. Each test sets
 * that check before it logs in, because the outcome of every login depends on it.
 */
using Tests.Einfo;
using Xunit;

namespace Tests.Site
{
	public class LoginTests
	{
		/// <summary>
		/// The login page is fetched before the form is posted, so the post goes out with whatever
		/// the page left in the Browser. returnUrl is always posted empty.
		/// </summary>
		private static Response LogIn(Browser browser, string sUserName, string sPassword)
		{
			browser.Get("/Gateway/Login");
			return browser.Post("/Gateway/Login", "UserName", sUserName, "Password", sPassword, "returnUrl", "");
		}

		private static string Sql(string sSQL)
		{
			return (string)SiteHost.Call(typeof(SiteData), "Sql", sSQL);
		}

		private static void LicenceCheckPassed(bool bPassed)
		{
			SiteHost.Call(typeof(Portal), "LicenceCheckPassed", bPassed);
		}

		[Fact]
		public void The_licence_stand_in_refuses_every_login_telling_only_a_local_user_why()
		{
			// With the check failing, a local request gets the licence text on the login page
			// itself, with status 200 and no redirect. A request from a remote address gets only
			// the generic unavailable text and no mention of the key.
			LicenceCheckPassed(false);
			Response local = LogIn(new Browser(), "pat@example.com", "secret1");
			Assert.Equal(200, local.Status);
			Assert.Contains("Unable to load license key for current product version.", local.Body);

			Response remote = LogIn(new Browser { RemoteAddress = "10.1.2.3" }, "pat@example.com", "secret1");
			Assert.Contains(SiteHost.Text("ResErrors", "THE_SERVER_IS_UNAVAILABLE_AT_THIS_TIME"), remote.Body);
			Assert.DoesNotContain("license key", remote.Body);
		}

		[Fact]
		public void A_good_login_opens_the_portal_with_a_database_web_session_and_log_off_closes_it()
		{
			string sLogin = Portal.Unique("pat") + "@example.com";
			int iContactID = (int)SiteHost.Call(typeof(SiteData), "ContactWithLogin", sLogin, "secret1");
			LicenceCheckPassed(true);

			Browser browser = new Browser();
			Response wrong = LogIn(browser, sLogin, "secret2");
			Assert.Equal(200, wrong.Status);
			Assert.Contains(SiteHost.Text("ResErrors", "USERNAME_PASSWORD_INCORRECT_MSG"), wrong.Body);
			Assert.False(browser.Cookies.ContainsKey(".ASPXAUTH"));

			Response good = LogIn(browser, sLogin, "secret1");
			Assert.Equal(302, good.Status);
			Assert.Equal("/", good.Header("Location"));
			Assert.True(browser.Cookies.ContainsKey(".ASPXAUTH"));
			// The session id is read from the EINFOSESSIONID cookie. The database must hold that
			// session with Active = 1 and this contact's id.
			string sSession = browser.Cookies["EINFOSESSIONID"];
			Assert.Equal("1", Sql("SELECT Value FROM WebSessionData WHERE SessionID = '" + sSession + "' AND Name = 'Active'"));
			Assert.Equal(iContactID.ToString(), Sql("SELECT Value FROM WebSessionData WHERE SessionID = '" + sSession + "' AND Name = 'ContactID'"));

			Response logOff = browser.Get("/Gateway/LogOff");
			Assert.Equal(302, logOff.Status);
			Assert.Equal("/Gateway/Login", logOff.Header("Location"));
			Assert.False(browser.Cookies.ContainsKey(".ASPXAUTH"));
			// After log off, a protected page still redirects to the login with a ReturnUrl. This
			// shows the sign-in itself ended, not only the cookie.
			Assert.StartsWith("/Gateway/Login?ReturnUrl=", browser.Get("/Gateway/Index").Header("Location"));
		}

		[Fact]
		public void An_internal_only_contact_is_sent_to_the_error_page()
		{
			string sLogin = Portal.Unique("pat") + "@example.com";
			int iContactID = (int)SiteHost.Call(typeof(SiteData), "ContactWithLogin", sLogin, "secret1");
			// InternalOnly is set in the database after the contact is made. Such a contact gives
			// the right password yet is redirected to the error page, which shows the
			// unauthorized-access text.
			Sql("UPDATE WebContacts SET InternalOnly = 1 WHERE ContactID = " + iContactID);
			LicenceCheckPassed(true);

			Browser browser = new Browser();
			Response login = LogIn(browser, sLogin, "secret1");
			Assert.Equal("/Gateway/Error?errorCode=1&severityCode=2", login.Header("Location"));
			Assert.Contains(SiteHost.Text("ResErrors", "UNAUTHORIZED_ACCESS"), browser.Get(login.Header("Location")).Body);
		}

		[Fact]
		public void An_empty_user_name_shows_the_login_page_again()
		{
			LicenceCheckPassed(true);
			Browser browser = new Browser();
			Response login = LogIn(browser, "", "secret1");
			Assert.Equal(200, login.Status);
			Assert.Contains("The User name field is required.", login.Body);
			Assert.Contains(SiteHost.Text("ResErrors", "USERNAME_PASSWORD_INCORRECT_MSG"), login.Body);
			Assert.False(browser.Cookies.ContainsKey(".ASPXAUTH"));
		}
	}
}
