/*
 * Drives the dealer settings page end to end through a simulated browser and checks the e-info
 * registry rows it writes. The constructor copies CoRegValues into a side table. Dispose empties
 * CoRegValues, refills it from that copy, drops the copy and clears the site's setting cache, so
 * each test starts from and leaves behind the registry it found. Helpers scrape the page's form
 * into name/value pairs, let a test override single fields, and flatten the pairs for posting. Sql
 * and Setting read the database directly, while Option reads a value through the site's own
 * configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using DG.DB;
using Tests.Einfo;
using Xunit;

namespace Tests.Site
{
	/// <summary>The dealer settings page of the local administrator; each test puts the registry back as it found it.</summary>
	public class DealerSettingsTests : IDisposable
	{
		/// <summary>
		/// DeskTechIsLicensed=False is sent in the query string of every GET of the page.
		/// </summary>
		private const string Page = "/DealerSettings/Index?DeskTechIsLicensed=False";

		public DealerSettingsTests()
		{
			// Dropping first means a side table left behind by an interrupted run cannot make the
			// CREATE below fail.
			Sql("DROP TABLE IF EXISTS DealerSettingsTestsSaved");
			// Only CoRegValues is snapshotted, so rows the tests add to other tables, such as
			// order types and on-hold codes, are not removed afterwards.
			Sql("CREATE TABLE DealerSettingsTestsSaved AS SELECT * FROM CoRegValues");
		}

		public void Dispose()
		{
			// Emptying before refilling keeps restored rows from doubling, and it also removes
			// values a test added rather than only resetting changed ones.
			Sql("DELETE FROM CoRegValues");
			Sql("INSERT INTO CoRegValues SELECT * FROM DealerSettingsTestsSaved");
			Sql("DROP TABLE DealerSettingsTestsSaved");
			// Clearing the cache is meant to stop the site serving the values a test saved after
			// the rows are put back.
			SiteHost.Call(typeof(SiteData), "ClearSettingCache");
		}

		/// <summary>
		/// Runs the statement inside the site through SiteHost.Call, by type and method name, and
		/// hands back the result as a string; callers int.Parse RETURNING ids themselves.
		/// </summary>
		private static string Sql(string sSQL)
		{
			return (string)SiteHost.Call(typeof(SiteData), "Sql", sSQL);
		}

		private static string Setting(string sName)
		{
			// Reads the raw stored value under the e-info key, before any decryption, so an
			// encrypted option comes back as stored. The name is spliced into the SQL text.
			return Sql("SELECT v.Value FROM CoRegValues v JOIN CoRegKeys k ON k.KeyID = v.KeyID WHERE k.Name = 'e-info' AND v.Name = '" + sName + "'");
		}

		/// <summary>An e-info option as the site reads it (decrypted when asked), inside the site's domain.</summary>
		public static string Option(string sName, bool bEncrypted)
		{
			// GetOption runs only after Portal.Begin. The finally clears HttpContext.Current and
			// closes the connection even when GetOption throws, so the next call in the same
			// domain starts without a leftover context.
			Portal.Begin();
			try
			{
				return Globals.Configuration.GetOption(sName, bEncrypted);
			}
			finally
			{
				HttpContext.Current = null;
				Connection.CloseConnection();
			}
		}

		/// <summary>A browser on this machine that has opened the login page (which links to the settings).</summary>
		private static Browser Admin(string sRemoteAddress = "127.0.0.1")
		{
			// RemoteAddress is what the tests vary to have the site treat a browser as local or
			// remote; a non-loopback address is used to see the settings refused.
			Browser browser = new Browser { RemoteAddress = sRemoteAddress };
			browser.Get("/Gateway/Login");
			return browser;
		}

		/// <summary>The fields the page's form posts, as a browser posts them (checked boxes and radios, the selected option).</summary>
		private static List<string[]> Form(string sHtml)
		{
			var form = new List<string[]>();
			// Only input tags are scraped here; the language select is handled separately below.
			foreach (Match m in Regex.Matches(sHtml, "<input [^>]*>"))
			{
				string sName = Attribute(m.Value, "name"), sType = Attribute(m.Value, "type");
				// Mirrors how a browser posts: an input without a name is dropped, and a checkbox
				// or radio is kept only when checked, so a radio group sends just its chosen
				// value. Any other input, hidden ones included, always goes in, with a missing
				// value posted as empty.
				if (sName != null && (sType != "checkbox" && sType != "radio" || m.Value.Contains("checked=\"checked\"")))
					form.Add(new[] { sName, Attribute(m.Value, "value") ?? "" });
			}
			// Takes the first selected option on the page as the language. With none selected,
			// Groups[1].Value is empty and an empty DefaultLanguage is posted.
			form.Add(new[] { "DefaultLanguage", HttpUtility.HtmlDecode(Regex.Match(sHtml, "<option selected=\"selected\">([^<]*)<").Groups[1].Value) });
			return form;
		}

		private static string Attribute(string sTag, string sName)
		{
			// The leading space stops a shorter name from matching inside a longer attribute:
			// looking up name does not match data-name="x". Returns null when the attribute is
			// absent, which Form treats as no name.
			Match m = Regex.Match(sTag, " " + sName + "=\"([^\"]*)\"");
			return m.Success ? HttpUtility.HtmlDecode(m.Groups[1].Value) : null;
		}

		private static List<string[]> Set(List<string[]> form, string sName, string sValue)
		{
			// Every pair of that name is removed before adding, so a name scraped more than once
			// is posted once with the given value. The same list is returned so calls can be
			// nested inside Fields.
			form.RemoveAll(f => f[0] == sName);
			form.Add(new[] { sName, sValue });
			return form;
		}

		private static string[] Fields(List<string[]> form)
		{
			// Flattens the pairs to name, value, name, value, the argument order Browser.Post
			// takes.
			return form.SelectMany(f => f).ToArray();
		}

		private static bool Checked(string sHtml, string sId)
		{
			// Matches only when checked is rendered first in the tag, before the id; an unchecked
			// input with the same id does not match.
			return Regex.IsMatch(sHtml, "<input checked=\"checked\"[^>]* id=\"" + Regex.Escape(sId) + "\"");
		}

		/// <summary>The index of a list entry on the page, from its hidden id field.</summary>
		private static string Entry(string sHtml, string sList, string sIdField, int iID)
		{
			// Finds the hidden id field holding iID and returns its bracketed index. For example,
			// name="OnHoldCodesToDisplay[3].OnHoldCodeID" type="hidden" value="42" with iID 42
			// gives "3". When the id is not on the page the result is an empty string.
			return Regex.Match(sHtml, "name=\"" + sList + "\\[(\\d+)\\]\\." + sIdField + "\" type=\"hidden\" value=\"" + iID + "\"").Groups[1].Value;
		}

		[Fact]
		public void A_local_administrator_sees_and_saves_the_settings_and_the_portal_follows_them_a_remote_request_is_refused()
		{
			// The two rows are inserted before the page is fetched, so the asserts below show the
			// page lists current database rows.
			int iRush = int.Parse(Sql("INSERT INTO SOOrderTypes (Name) VALUES ('" + Portal.Unique("Rush") + "') RETURNING OrderTypeID"));
			int iParts = int.Parse(Sql("INSERT INTO SCOnHoldCodes (Name) VALUES ('" + Portal.Unique("Parts") + "') RETURNING OnHoldCodeID"));
			Browser admin = Admin();
			Response page = admin.Get(Page);
			Assert.Equal(200, page.Status);
			Assert.Contains("<h1>" + SiteHost.Text("ResStrings", "CUSTOMER_GATEWAY_CONFIGURATION") + "</h1>", page.Body);
			// The stored SMTP password is not echoed back; a mask stands in its place.
			Assert.Contains("name=\"SMTPPassword\" value=\"????????\"", page.Body);
			Assert.NotEqual("", Entry(page.Body, "SalesOrdersToDisplay", "OrderTypeID", iRush));
			Assert.NotEqual("", Entry(page.Body, "OnHoldCodesToDisplay", "OnHoldCodeID", iParts));

			var form = Form(page.Body);
			Set(form, "AllowSignUp", "true");
			Set(form, "ShowClearedCalls", "true");
			Set(form, "EnableLanguageSettings", "true");
			Set(form, "DefaultLanguage", "Spanish (es-CL)");
			Set(form, "SiteHTMLPage", "Content/HTML/dealer.html");
			// A successful save redirects to the site root; the registry then holds 1 for the two
			// enabled flags.
			Response save = admin.Post("/DealerSettings/Index", Fields(form));
			Assert.Equal(302, save.Status);
			Assert.Equal("/", save.Header("Location"));
			Assert.Equal("1", Setting("SignupEnabled"));
			Assert.Equal("1", Setting("SC_CallsClearedShow"));
			// The relative page path is stored with a ~/ prefix, while the login page renders it
			// as a root path.
			Assert.Equal("~/Content/HTML/dealer.html", Setting("SiteHTMLPage"));

			// A fresh browser asking for German still gets the saved default language, so with
			// language settings enabled the default decides the lang attribute here.
			Response login = new Browser { AcceptLanguage = "de-DE,de;q=0.9" }.Get("/Gateway/Login");
			Assert.Contains("<html lang=\"es-CL\">", login.Body);
			Assert.Contains("<iframe src=\"/Content/HTML/dealer.html\">", login.Body);

			// From a non-loopback address both GET and POST redirect to login, and the flag saved
			// earlier stays 1, so the remote POST changed nothing.
			Browser remote = Admin("10.1.2.3");
			Assert.Equal("/Gateway/Login", remote.Get(Page).Header("Location"));
			Assert.Equal("/Gateway/Login", remote.Post("/DealerSettings/Index", Fields(Set(form, "ShowClearedCalls", "false"))).Header("Location"));
			Assert.Equal("1", Setting("SC_CallsClearedShow"));
		}

		[Fact]
		public void Every_kind_of_setting_comes_back_as_it_was_saved()
		{
			int iFirst = int.Parse(Sql("INSERT INTO SCOnHoldCodes (Name) VALUES ('A" + Portal.Unique("") + "') RETURNING OnHoldCodeID"));
			int iSecond = int.Parse(Sql("INSERT INTO SCOnHoldCodes (Name) VALUES ('B" + Portal.Unique("") + "') RETURNING OnHoldCodeID"));
			Browser admin = Admin();
			string sHtml = admin.Get(Page).Body;
			// The index of an entry depends on where the row falls in the rendered list, so each
			// index is looked up from this page load.
			string sFirst = Entry(sHtml, "OnHoldCodesToDisplay", "OnHoldCodeID", iFirst), sSecond = Entry(sHtml, "OnHoldCodesToDisplay", "OnHoldCodeID", iSecond);
			var form = Form(sHtml);
			Set(form, "ShowInvoicedCalls", "true");
			Set(form, "EnableClientValidation", "false");
			// Turning the first code off and the second on checks both directions of a list
			// checkbox in one save.
			Set(form, "OnHoldCodesToDisplay[" + sFirst + "].Show", "false");
			Set(form, "OnHoldCodesToDisplay[" + sSecond + "].Show", "true");
			Set(form, "SMTPPassword", "s3cret");
			Set(form, "PrinterAdjustmentUnits", "mm");
			Set(form, "LimitPrevDaysMeterReads", "45");
			admin.Post("/DealerSettings/Index", Fields(form));
			Assert.Equal("1", Setting("DisableClientValidation"));
			// The stored text differs from the posted password while the decrypted option equals
			// it, which shows the password is stored encrypted.
			Assert.NotEqual("s3cret", Setting("EMailServerSMTPAuthPassword"));
			Assert.Equal("s3cret", SiteHost.Call(typeof(DealerSettingsTests), "Option", "EMailServerSMTPAuthPassword", true));

			sHtml = admin.Get(Page).Body;
			Assert.True(Checked(sHtml, "ShowInvoicedCalls"));
			Assert.False(Checked(sHtml, "EnableClientValidation"));
			// Checkbox ids replace brackets and dots with underscores:
			// OnHoldCodesToDisplay[2].Show becomes OnHoldCodesToDisplay_2__Show.
			Assert.False(Checked(sHtml, "OnHoldCodesToDisplay_" + sFirst + "__Show"));
			Assert.True(Checked(sHtml, "OnHoldCodesToDisplay_" + sSecond + "__Show"));
			Assert.Contains("<input checked=\"checked\" id=\"PrinterAdjustmentUnits\" name=\"PrinterAdjustmentUnits\" type=\"radio\" value=\"mm\"", sHtml);
			Assert.Contains("name=\"LimitPrevDaysMeterReads\" type=\"text\" value=\"45\"", sHtml);

			// The page shows the password as ????????: saved again as it is, the password stays.
			admin.Post("/DealerSettings/Index", Fields(Form(sHtml)));
			Assert.Equal("s3cret", SiteHost.Call(typeof(DealerSettingsTests), "Option", "EMailServerSMTPAuthPassword", true));
		}

		[Fact]
		public void A_test_email_goes_through_the_posted_server_and_the_other_settings_are_kept()
		{
			int iType = int.Parse(Sql("INSERT INTO SOOrderTypes (Name) VALUES ('" + Portal.Unique("Supplies") + "') RETURNING OrderTypeID"));
			Browser admin = Admin();
			string sHtml = admin.Get(Page).Body;
			var form = Form(sHtml);
			// This first save stores settings that the later test-email post must leave untouched.
			Set(form, "SalesOrdersToDisplay[" + Entry(sHtml, "SalesOrdersToDisplay", "OrderTypeID", iType) + "].Allowed", "true");
			Set(form, "AllowQRCodePrinting", "true");
			admin.Post("/DealerSettings/Index", Fields(form));

			// SmtpSink listens on its own port. The posted ServerName and ServerPort point the
			// test mail at it instead of any saved server.
			using (SmtpSink sink = new SmtpSink())
			{
				form = Form(admin.Get(Page).Body);
				Set(form, "ServerName", "127.0.0.1");
				Set(form, "ServerPort", sink.Port.ToString());
				Set(form, "Email", "dealer@example.com");
				Response sent = admin.Post("/DealerSettings/SendTestEmail", Fields(form));
				Assert.Equal("{\"result\":\"success\"}", sent.Body);
				Assert.Contains("RCPT TO:<dealer@example.com>", sink.Received);
				Assert.Contains("Subject: " + SiteHost.Text("ResStrings", "TEST_EMAIL_SUBJECT"), sink.Received);
			}
			// Checked after the test email was sent: the allowed order types, stored as
			// comma-separated ids, and the QR flag are still those saved above.
			Assert.Contains(iType.ToString(), Setting("SaleOrdersAllowedShow").Split(','));
			Assert.Equal("true", Setting("AllowQRCodePrinting"));

			// Set changes form in place, so this post keeps the sink's port but names a host that
			// cannot resolve; the failure is reported in the JSON body.
			Response failed = admin.Post("/DealerSettings/SendTestEmail", Fields(Set(form, "ServerName", "no-such-mail-host.invalid")));
			Assert.Equal("{\"result\":\"fail\"}", failed.Body);
		}

		[Fact]
		public void The_url_check_answers_whether_a_page_can_be_fetched()
		{
			// Binding port 0 and stopping at once yields a port that was free a moment ago, for
			// the HttpListener to use.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int iPort = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			using (HttpListener server = new HttpListener())
			{
				server.Prefixes.Add("http://127.0.0.1:" + iPort + "/");
				server.Start();
				// The background task answers exactly one request and then ends.
				Task.Run(() =>
				{
					HttpListenerContext ctx = server.GetContext();
					byte[] page = Encoding.UTF8.GetBytes("<p>Dealer news</p>");
					ctx.Response.OutputStream.Write(page, 0, page.Length);
					ctx.Response.Close();
				});
				Assert.Equal(200, new Browser().Get("/DealerSettings/CheckURLIsValid?URL=" + HttpUtility.UrlEncode("http://127.0.0.1:" + iPort + "/news.html")).Status);
			}
			// Once the listener is disposed nothing answers on that port, and the check reports
			// 404.
			Assert.Equal(404, new Browser().Get("/DealerSettings/CheckURLIsValid?URL=" + HttpUtility.UrlEncode("http://127.0.0.1:" + iPort + "/news.html")).Status);
			// A remote caller is redirected to login for the URL check as well.
			Assert.Equal("/Gateway/Login", Admin("10.1.2.3").Get("/DealerSettings/CheckURLIsValid?URL=" + HttpUtility.UrlEncode("http://127.0.0.1:" + iPort + "/news.html")).Header("Location"));
		}
	}
}
