using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using DG.DB;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests.Einfo
{
	/// <summary>Each test ends as a request does: no request current, the page connection closed.</summary>
	public abstract class PortalTest : IDisposable
	{
		/// <summary>
		/// Clearing the request and closing the connection makes the next Begin build both afresh.
		/// No test sees the one before it.
		/// </summary>
		public void Dispose()
		{
			HttpContext.Current = null;
			Connection.CloseConnection();
		}
	}

	/// <summary>
	/// Puts 003 into the state the site leaves it in before a job: a request with an ASP.NET session holding the
	/// database settings (as DGBaseController.InitConnection leaves them), the page connection open on the company
	/// catalog of the database replacement, and the licence check passed (its next-check time set in the future;
	/// only test code does this).
	/// </summary>
	internal static class Portal
	{
		/// <summary>
		/// Lines of name=value; lines starting with # and lines without = are skipped. The value is
		/// everything after the first '=', so "A=b=c" gives A → "b=c". A repeated name makes
		/// ToDictionary throw.
		/// </summary>
		public static readonly Dictionary<string, string> Db = File.ReadAllLines(Path.Combine(Root, "stubs/eautomate/db.conf"))
			.Where(l => l.Contains("=") && !l.StartsWith("#")).ToDictionary(l => l.Split('=')[0], l => l.Substring(l.IndexOf('=') + 1));

		public static string Root
		{
			// First throws when the test assembly carries no RepoRoot metadata.
			get { return typeof(Portal).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "RepoRoot").Value; }
		}

		static Portal()
		{
			// System.Web outside a host: the tests' output folder is the application's.
			if (AppDomain.CurrentDomain.GetData(".appPath") == null)
			{
				AppDomain.CurrentDomain.SetData(".appVPath", "/");
				AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
				// Read by reflection because the field isn't public. Where it doesn't exist, this
				// step is skipped.
				FieldInfo mono = typeof(ApplicationHost).GetField("MonoHostedDataKey", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
				if (mono != null)
					AppDomain.CurrentDomain.SetData((string)mono.GetValue(null), "yes");
			}
		}

		/// <summary>A new request (with the session cookie, if one is given) on the open company connection, past the licence check.</summary>
		public static void Begin(string sSessionCookie = null)
		{
			HttpContext ctx = new HttpContext(new HttpRequest("", "http://127.0.0.1/", ""), new HttpResponse(new StringWriter()));
			SessionStateUtility.AddHttpSessionStateToContext(ctx, new HttpSessionStateContainer("test", new SessionStateItemCollection(),
				new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
			// The cookie goes on the request, where DBSession looks for an existing session;
			// without it a new request has none.
			if (sSessionCookie != null)
				ctx.Request.Cookies.Add(new HttpCookie("EINFOSESSIONID", sSessionCookie));
			HttpContext.Current = ctx;
			ctx.Session["dbServer"] = Db["DB_HOST"] + "," + Db["DB_PORT"];
			ctx.Session["dbUserID"] = Db["DB_USER"];
			ctx.Session["dbPassword"] = Db["DB_PASSWORD"];
			ctx.Session["dbDatabase"] = Db["DB_COMPANY"];
			// The company name is DB_COMPANY without its first two characters: "xxPAY" gives
			// "PAY".
			ctx.Session["Company"] = Db["DB_COMPANY"].Substring(2);
			Globals.Environment.OpenPageConnection();
			LicenceCheckPassed(true);
		}

		public static void LicenceCheckPassed(bool bPassed)
		{
			// A private static field. Setting it an hour ahead passes the check; MinValue makes
			// the check due at once. A renamed field makes GetField return null and this throw.
			typeof(Globals.Environment).GetField("_nextLicenseCheck", BindingFlags.Static | BindingFlags.NonPublic)
				.SetValue(null, bPassed ? DateTime.Now.AddHours(1) : DateTime.MinValue);
		}

		/// <summary>A new request holding the web session that a login of the contact for the customer leaves.</summary>
		public static void LoggedIn(int iContactID, int iCustomerID)
		{
			Begin();
			einfo.Contact.CreateLoginSession(iContactID, iCustomerID);
		}

		public static string Cookie
		{
			// Throws when the request has no such cookie; after DBSession.Establish the new
			// session's cookie reads back here.
			get { return HttpContext.Current.Request.Cookies["EINFOSESSIONID"].Value; }
		}

		/// <summary>Runs SQL on the open connection and gives the first column of the first row (null if none).</summary>
		public static object Sql(string sSQL)
		{
			Connection.ExecuteSQLStringWithRs(new SQLString(sSQL), out Results rs);
			// Null both for no rows and for a result without columns.
			return rs.HasMoreRecords() && rs.ColumnCount() > 0 ? rs.FieldValue(rs.FieldName(0)) : null;
		}

		public static int Id(string sSQL)
		{
			// Convert.ToInt32(null) is 0, so a query that finds no row gives 0.
			return Convert.ToInt32(Sql(sSQL));
		}

		/// <summary>A customer, and a contact with web rights on it (Features) and a web login (its e-mail) with the password.</summary>
		public static int Customer(string sName, string sAddress = "1 Main Street", string sCity = "Springfield", string sZip = "12345")
		{
			// The customer number is unique per call; state, blanket PO and the PO requirement are
			// always the same.
			return Id("INSERT INTO ARCustomers (CustomerNumber, CustomerName, Address, City, State, Zip, BlanketPO, RequirePONum) VALUES ('"
				+ Unique("C") + "', '" + sName + "', '" + sAddress + "', '" + sCity + "', 'IL', '" + sZip + "', 'PO-77', 1) RETURNING CustomerID");
		}

		public static int ContactWithLogin(int iCustomerID, int iFeatures, string sEmail, string sPassword)
		{
			int iContactID = Id("INSERT INTO CMContacts (FirstName, LastName, Email, Active) VALUES ('Pat', 'Lee', '" + sEmail + "', 1) RETURNING ContactID");
			Sql("INSERT INTO ARCustomerContact (CustomerID, ContactID, WebFeatures) VALUES (" + iCustomerID + ", " + iContactID + ", " + iFeatures + ")");
			// The password is set with an empty old one; the helper fails the test if that is
			// refused.
			Assert.True(einfo.Contact.ChangePassword(iContactID, "", sPassword, true, out string sMessage));
			return iContactID;
		}

		private static int _unique;

		public static string Unique(string sPrefix)
		{
			// The time of day down to milliseconds, plus a counter that never resets in a run. The
			// counter keeps two calls in the same millisecond apart. For example, "C" at
			// 14:03:22.517 as the 5th call gives "C1403225175".
			return sPrefix + DateTime.Now.ToString("HHmmssfff") + (++_unique);
		}
	}
}
