/*
 * Drives the mobile pages end to end: QR scans and printed labels, mobile login and log out,
 * meters, service calls, supply orders, the error page and password restore. MobileSite runs
 * inside the site's domain and builds a label key from the MobileAccessToken setting and a
 * location id. The tests reach it through SiteHost.Call and use location 0 for a scanned code.
 * Site options are switched through SiteData.Option, and tests that change one set it back in a
 * finally block, so a failed assertion doesn't leave it changed.
 */
using System.Configuration;
using System.Linq;
using System.Web;
using DaltaVik.CustomerUI.Domain;
using Tests.Einfo;
using Xunit;

namespace Tests.Site
{
	/// <summary>What the mobile tests do inside the site's domain.</summary>
	public static class MobileSite
	{
		/// <summary>The key a printed QR label carries for a location (ServiceController.BuildToken), as its URL holds it; runs in the site's domain.</summary>
		public static string LabelKey(int iLocationID)
		{
			// The setting's value and the location id are joined with a colon and encrypted by
			// DGUtils with "QRCodeAccess" as the second argument. The result is URL-encoded so it
			// can go into a query string as it is.
			return HttpUtility.UrlEncode(new DGUtils().Encrypt(ConfigurationManager.AppSettings["MobileAccessToken"] + ":" + iLocationID, "QRCodeAccess"));
		}
	}

	/// <summary>The mobile pages (MobileController): QR scan and labels, login, meters, service call, supply order.</summary>
	public class MobileTests
	{
		private static void Option(string sName, string sValue)
		{
			SiteHost.Call(typeof(SiteData), "Option", sName, sValue);
		}

		private static string Key(int iLocationID)
		{
			// Built in the site's domain through SiteHost.Call, since LabelKey reads the site's
			// configuration.
			return (string)SiteHost.Call(typeof(MobileSite), "LabelKey", iLocationID);
		}

		private static string Html(string sText)
		{
			// The pages HTML-encode resource texts, so expected texts are encoded the same way
			// before a body is searched.
			return HttpUtility.HtmlEncode(sText);
		}

		[Fact]
		public void The_error_page_shows_the_message_and_links_back_to_the_equipment()
		{
			string sKey = Key(0);
			// errorCode and severityCode pick the heading and message, here the success heading
			// and the service-call text. The back link is compared with the key decoded and then
			// escaped again with EscapeDataString, the form in which the page writes it.
			Response r = new Browser().Get("/Mobile/Error?errorCode=4&severityCode=1&id=17&key=" + sKey);
			Assert.Equal(200, r.Status);
			Assert.Contains("<h1>" + SiteHost.Text("ResStrings", "SUCCESS") + "</h1>", r.Body);
			Assert.Contains("<p>" + Html(SiteHost.Text("ResErrors", "SERVICE_CALL_ENTRY_SUCCESS_MSG")) + "</p>", r.Body);
			Assert.Contains("href=\"/Mobile/Equipment/17?key=" + System.Uri.EscapeDataString(HttpUtility.UrlDecode(sKey)) + "\"", r.Body);
		}

		private static string PathOf(string sUrl)
		{
			// Resolves a relative or absolute URL against a local base and keeps only the path and
			// query, so redirects and links can be followed with Browser.Get.
			return new System.Uri(new System.Uri("http://localhost"), sUrl).PathAndQuery;
		}

		/// <summary>A new customer with a contact (all web rights) and a login; gives {CustomerID, ContactID}.</summary>
		private static int[] Customer(string sLogin)
		{
			return (int[])SiteHost.Call(typeof(SiteData), "CustomerWithContact", sLogin, "secret1", 255);
		}

		private static int Equipment(int iCustomerID, string sNumber)
		{
			EquipmentTests.Item(out int iItemID);
			return EquipmentTests.Equipment(iCustomerID, sNumber, iItemID);
		}

		private static void MobileJobs(string sOn)
		{
			// The three mobile job switches are always set together to the same value.
			foreach (string sJob in new[] { "EnableMobileMeterReads", "EnableMobileServiceCalls", "EnableMobileSalesOrders" })
				Option(sJob, sOn);
		}

		[Fact]
		public void A_scanned_code_asks_for_a_login_then_opens_the_contacts_equipment_and_no_other()
		{
			string sLogin = Portal.Unique("pat") + "@example.com", sNumber = Portal.Unique("EQ"), sOther = Portal.Unique("EQ");
			int iEquipmentID = Equipment(Customer(sLogin)[0], sNumber);
			Equipment(Customer(Portal.Unique("kim") + "@example.com")[0], sOther);
			MobileJobs("1");
			SiteHost.Call(typeof(Portal), "LicenceCheckPassed", true);

			Browser browser = new Browser();
			// An anonymous scan goes to the portal's login with the scan path as ReturnUrl. An
			// equipment page opened with the scan key goes to the mobile login instead.
			Assert.Equal("/Gateway/Login?ReturnUrl=%2fMobile%2fQRScan%2f" + sNumber, browser.Get("/Mobile/QRScan/" + sNumber).Header("Location"));
			Response ask = browser.Get("/Mobile/Equipment/" + iEquipmentID + "?key=" + Key(0));
			Assert.StartsWith("/Mobile/Login?returnURL=", ask.Header("Location"));
			browser.Get(ask.Header("Location"));
			// The returnURL is taken from the mobile login's redirect and posted back; the login
			// must then redirect to exactly that value.
			string sReturn = HttpUtility.ParseQueryString(PathOf(ask.Header("Location")).Split('?')[1])["returnURL"];
			Response login = browser.Post("/Mobile/Login", "UserName", sLogin, "Password", "secret1", "returnUrl", sReturn);
			Assert.Equal(sReturn, login.Header("Location"));
			// Once logged in, scanning the contact's own equipment redirects to its equipment page
			// with a key.
			Assert.StartsWith("/Mobile/Equipment/" + iEquipmentID + "?key=", browser.Get("/Mobile/QRScan/" + sNumber).Header("Location"));

			Response page = browser.Get(PathOf(sReturn));
			Assert.True(page.Status == 200, page.Body);
			Assert.Contains("<dd>" + sNumber + "</dd>", page.Body);
			Assert.Contains("<dd>SN-" + sNumber + "</dd>", page.Body);
			Assert.Contains("Acme Copiers", page.Body);

			// Scanning another customer's equipment ends, one redirect later, on one error. An
			// unknown number goes straight to another.
			Assert.Equal("/Mobile/Error?errorCode=8&severityCode=3", browser.Get(browser.Get("/Mobile/QRScan/" + sOther).Header("Location")).Header("Location"));
			Assert.Equal("/Mobile/Error?errorCode=9&severityCode=3", browser.Get("/Mobile/QRScan/" + Portal.Unique("NONE")).Header("Location"));
		}

		[Fact]
		public void A_printed_label_opens_the_equipment_without_a_login_offering_the_jobs_the_settings_switch_on()
		{
			SignedIn dealer = new SignedIn();
			string sNumber = Portal.Unique("EQ");
			int iEquipmentID = Equipment(dealer.CustomerID, sNumber);
			// AllowQRCodePrinting is switched on so the equipment post prints labels. The label
			// link is then cut out of the response, HTML-decoded and reduced to its path and
			// query.
			EquipmentTests.Sql("SELECT Co_SetRegValue('admin', 0, 'Config\\e-info', 'AllowQRCodePrinting', 'S', '1')");
			string sPrinted = dealer.Browser.Post("/Service/Equipments", "Equipments[0].EquipmentID", iEquipmentID.ToString(), "Equipments[0].PrintQRCode", "true",
				"Equipments[0].CalcLocationID", dealer.CustomerID.ToString(), "Equipments[0].EquipmentNumber", sNumber).Body;
			string sLabel = PathOf(HttpUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(sPrinted, "http://[^\"]*/Mobile/Equipment/[^\"]*").Value));
			Assert.StartsWith("/Mobile/Equipment/" + iEquipmentID + "?key=", sLabel);
			try
			{
				MobileJobs("1");
				// A fresh Browser with no login opens the equipment from the label alone. The job
				// links appear only while the options are on; the supply order link carries id 0.
				string sOn = new Browser().Get(sLabel).Body;
				Assert.Contains("<dd>" + sNumber + "</dd>", sOn);
				Assert.Contains("href=\"/Mobile/Meters/" + iEquipmentID + "?key=", sOn);
				Assert.Contains("href=\"/Mobile/ServiceCall/" + iEquipmentID + "?key=", sOn);
				Assert.Contains("href=\"/Mobile/SupplyOrder/0?key=", sOn);

				MobileJobs("0");
				string sOff = new Browser().Get(sLabel).Body;
				Assert.Contains("<dd>" + sNumber + "</dd>", sOff);
				Assert.DoesNotContain("/Mobile/Meters/", sOff);
				Assert.DoesNotContain("/Mobile/ServiceCall/", sOff);
				Assert.DoesNotContain("/Mobile/SupplyOrder/", sOff);
			}
			finally
			{
				MobileJobs("1");
			}
		}

		[Fact]
		public void Meters_read_from_a_label_are_validated_and_saved_and_equipment_without_meters_says_so()
		{
			int iCustomerID = Customer(Portal.Unique("pat") + "@example.com")[0];
			string sNumber = Portal.Unique("EQ"), sKey = Key(iCustomerID), sToday = System.DateTime.Today.ToString("yyyy-MM-dd");
			int iEquipmentID = Equipment(iCustomerID, sNumber), iBare = Equipment(iCustomerID, Portal.Unique("EQ"));
			// A meter last read at 1500 ten days ago, due in 20 days.
			int iMeterID = EquipmentTests.Id("INSERT INTO MTMeters (EquipmentID, MeterType, Description, LastReadingDate, LastDisplay, LastActual, NextReadingDate) VALUES ("
				+ iEquipmentID + ", 'BW', 'Black pages', current_date - 10, 1500, 1500, current_date + 20) RETURNING MeterID");
			MobileJobs("1");
			SiteHost.Call(typeof(Portal), "LicenceCheckPassed", true);

			Browser browser = new Browser();
			string sEquipment = browser.Get("/Mobile/Equipment/" + iEquipmentID + "?key=" + sKey).Body;
			// The meters link is followed from the equipment page, with the key as that page wrote
			// it.
			string sMetersLink = HttpUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(sEquipment, "href=\"(/Mobile/Meters/[^\"]*)\"").Groups[1].Value);
			Response meters = browser.Get(sMetersLink);
			Assert.True(meters.Status == 200, meters.Body);
			Assert.Contains("Black pages", meters.Body);
			Assert.Contains("data-meter=\"" + iMeterID + "\"", meters.Body);
			// The meters page checks readings from script against ValidateMeter, which the test
			// then calls itself.
			Assert.Contains("fetch('/Service/ValidateMeter?'", meters.Body);

			string sValid = browser.Get("/Service/ValidateMeter?MeterID=" + iMeterID + "&DisplayReading=1650&ReadingDate=" + sToday + "&IsMissing=false").Body;
			Assert.Contains("\"ValidationStatus\":0,", sValid);
			Assert.Contains("\"ActualReading\":1650,", sValid);
			// 1650 is above 1500, so it checks with status 0 and actual 1650. The same reading
			// dated far in the future gets status 2.
			Assert.Contains("\"ValidationStatus\":2,", browser.Get("/Service/ValidateMeter?MeterID=" + iMeterID + "&DisplayReading=1650&ReadingDate=2999-01-01&IsMissing=false").Body);

			Response save = browser.Post("/Service/SaveAllMeters", "allMeters[0].EquipmentID", iEquipmentID.ToString(), "allMeters[0].ReadingDate", sToday,
				"allMeters[0].MeterReads[0].MeterID", iMeterID.ToString(), "allMeters[0].MeterReads[0].DisplayReading", "1650", "allMeters[0].MeterReads[0].IsMissing", "false");
			Assert.Contains("\"IsSuccess\":true", save.Body);
			Assert.Equal("1650", EquipmentTests.Sql("SELECT to_char(LastDisplay, 'FM999999999') FROM MTMeters WHERE MeterID = " + iMeterID));

			// Equipment with no meters redirects to an error page for that equipment that keeps
			// the key. That page shows the not-set-up message and links back to the equipment.
			Response none = browser.Get("/Mobile/Meters/" + iBare + "?key=" + sKey + "&eq=" + Portal.Unique("NONE"));
			Assert.StartsWith("/Mobile/Error/" + iBare + "?errorCode=7&severityCode=2&key=", none.Header("Location"));
			string sNone = browser.Get(none.Header("Location")).Body;
			Assert.Contains(Html(SiteHost.Text("ResErrors", "NOT_SET_UP_FOR_METER_READS_MSG")), sNone);
			Assert.Contains("href=\"/Mobile/Equipment/" + iBare + "?key=", sNone);
		}

		[Fact]
		public void A_service_call_entered_from_a_label_is_saved_for_the_equipment()
		{
			int iCustomerID = Customer(Portal.Unique("pat") + "@example.com")[0];
			string sNumber = Portal.Unique("EQ"), sKey = Key(iCustomerID);
			int iEquipmentID = Equipment(iCustomerID, sNumber);
			MobileJobs("1");
			SiteHost.Call(typeof(Portal), "LicenceCheckPassed", true);

			Browser browser = new Browser();
			browser.Get("/Mobile/Equipment/" + iEquipmentID + "?key=" + sKey);
			Response form = browser.Get("/Mobile/ServiceCall/" + iEquipmentID + "?key=" + sKey);
			Assert.True(form.Status == 200, form.Body);
			Assert.Contains("<dd>" + sNumber + "</dd>", form.Body);
			Assert.Contains("name=\"EquipmentID\" type=\"hidden\" value=\"" + iEquipmentID + "\"", form.Body);

			// The same fields are posted twice. Without a key the post goes to the error page;
			// with the decoded key put first, the call is saved.
			string[] call = { "CallID", "0", "EquipmentID", iEquipmentID.ToString(), "EquipModeType", "1", "CallerContactID", "0", "Caller", "Dana Front Desk",
				"Phone", "555-0114", "Email", "dana@example.com", "PONumber", "PO-14", "Description", "Paper jam in tray 2" };
			Assert.Equal("/Mobile/Error?errorCode=2&severityCode=3", browser.Post("/Mobile/ServiceCall", call).Header("Location"));
			Response saved = browser.Post("/Mobile/ServiceCall", new[] { "key", HttpUtility.UrlDecode(sKey) }.Concat(call).ToArray());
			Assert.StartsWith("/Mobile/Error/" + iEquipmentID + "?errorCode=4&severityCode=1&key=", saved.Header("Location"));
			// string_agg would join several calls with commas, so this equality shows exactly one
			// call was saved, with this description.
			Assert.Equal("Paper jam in tray 2", EquipmentTests.Sql("SELECT string_agg(Description, ',') FROM SCCalls WHERE EquipmentID = " + iEquipmentID));
			Assert.Contains(Html(SiteHost.Text("ResErrors", "SERVICE_CALL_ENTRY_SUCCESS_MSG")), browser.Get(saved.Header("Location")).Body);
		}

		[Fact]
		public void A_supply_order_offers_the_equipments_supplies_and_saves_the_order()
		{
			SignedIn s = new SignedIn();
			string sToner = Portal.Unique("TONER");
			// The toner is linked to a model item through ICRelatedItems, and the equipment is
			// built on that model. Its supplies list therefore offers the toner and not the model.
			int iModel = EquipmentTests.Id("INSERT INTO ICItems (Item, Description) VALUES ('" + Portal.Unique("MODEL") + "', 'Copier') RETURNING ItemID");
			int iToner = EquipmentTests.Id("INSERT INTO ICItems (Item, Description, Price, TaxFlag, TaxFlagID) VALUES ('" + sToner + "', 'Black toner', 80, 1, 7) RETURNING ItemID");
			EquipmentTests.Sql("INSERT INTO ICRelatedItems (ItemID, RelatedItemID) VALUES (" + iModel + ", " + iToner + ")");
			int iEquipmentID = EquipmentTests.Equipment(s.CustomerID, Portal.Unique("EQ"), iModel);

			Response page = s.Browser.Get("/Mobile/SupplyOrder?id=0&eqID=" + iEquipmentID + "&key=" + Key(s.CustomerID));
			Assert.True(page.Status == 200, page.Body);
			Assert.Contains("name=\"ShipToID\" value=\"" + s.CustomerID + "\"", page.Body);
			Assert.Contains("/Mobile/SalesOrderItems?equipmentID=" + iEquipmentID, page.Body);

			string sItems = s.Browser.Get("/Mobile/SalesOrderItems?equipmentID=" + iEquipmentID).Body;
			Assert.Contains("\"ItemNumber\":\"" + sToner + "\"", sItems);
			Assert.DoesNotContain("MODEL", sItems);

			Response saved = s.Browser.Post("/Mobile/SalesOrderSave", "CustomerID", "", "ShipToID", s.CustomerID.ToString(), "PONumber", "PO-14", "Description", "Leave at the door",
				"ShipToAttn", "Pat Lee", "OrderedByEmail", s.Login, "Items[0].ItemID", iToner.ToString(), "Items[0].Quantity", "2", "Items[0].EquipmentID", iEquipmentID.ToString(),
				"Items[0].ContractID", "0", "Items[0].TaxFlag", "1", "Items[0].TaxFlagID", "7", "Items[0].ItemNumber", sToner, "Items[0].ItemDescription", "Black toner");
			// The plain save answers true and writes a quote with the PO number, the quantity and
			// the equipment.
			Assert.Equal("true", saved.Body);
			Assert.Equal("PO-14|2|" + iEquipmentID, EquipmentTests.Sql("SELECT q.PONumber || '|' || d.Quantity || '|' || d.EquipmentID FROM SOQuoteDetails d JOIN SOQuotes q ON q.QuoteID = d.QuoteID WHERE q.CustomerID = " + s.CustomerID));

			// The toner was invoiced for this equipment within its yield: with warnings on, the order is saved for review.
			EquipmentTests.Sql("UPDATE ICItems SET YieldDays = 60 WHERE ItemID = " + iToner);
			// The invoice is dated 10 days ago, within the 60 yield days just set, so a new order
			// of the toner for this equipment draws the warning.
			int iOrderID = EquipmentTests.Id("INSERT INTO SOOrders (SONumber, CustomerID, BillToID, ShipToID) VALUES ('" + Portal.Unique("SO") + "', " + s.CustomerID + ", " + s.CustomerID + ", " + s.CustomerID + ") RETURNING SOID");
			EquipmentTests.Sql("INSERT INTO SOOrderDetails (SOID, DetailID, LineNumber, ItemID, Quantity, Price, EquipmentID) VALUES (" + iOrderID + ", 1, '1', " + iToner + ", 1, 80, " + iEquipmentID + ")");
			EquipmentTests.Sql("INSERT INTO ARInvoices (CustomerID, InvoiceNumber, InvoiceDate, DueDate, InvoiceTotal, Balance, SOID) VALUES (" + s.CustomerID + ", 'IN-14', current_date - 10, current_date, 80, 0, " + iOrderID + ")");
			Option("SaleOrdersAllowWarnings", "1");
			try
			{
				Assert.Equal("review_required", s.Browser.Post("/Mobile/SalesOrderSave", "ShipToID", s.CustomerID.ToString(), "Items[0].ItemID", iToner.ToString(), "Items[0].Quantity", "1",
					"Items[0].EquipmentID", iEquipmentID.ToString()).Body);
			}
			finally
			{
				Option("SaleOrdersAllowWarnings", "0");
			}
		}

		[Fact]
		public void A_tampered_key_is_sent_to_the_error_page()
		{
			string sKey = HttpUtility.UrlDecode(Key(5));
			// Only the first character of the decoded key is changed, to A or B, whichever
			// differs, and the key is re-encoded. Each page must then redirect to the same error,
			// whose page shows the unknown-exception text.
			string sTampered = HttpUtility.UrlEncode((sKey[0] == 'A' ? "B" : "A") + sKey.Substring(1));
			foreach (string sPage in new[] { "Equipment/3?key=", "Meters/3?key=", "ServiceCall/3?key=", "SupplyOrder?id=0&eqID=3&key=", "Login?returnURL=%2f&key=" })
			{
				Response r = new Browser().Get("/Mobile/" + sPage + sTampered);
				Assert.Equal(302, r.Status);
				Assert.Equal("/Mobile/Error?errorCode=2&severityCode=3", r.Header("Location"));
			}
			Assert.Contains(Html(SiteHost.Text("ResErrors", "UNKNOWN_EXCEPTION_ERROR_MSG")), new Browser().Get("/Mobile/Error?errorCode=2&severityCode=3").Body);
		}

		[Fact]
		public void The_licence_stand_in_refuses_the_mobile_login_at_the_door()
		{
			SiteHost.Call(typeof(Portal), "LicenceCheckPassed", false);
			Browser browser = new Browser();
			// The login form still renders. The refusal comes on the post, which returns 200 with
			// the licence text and no auth cookie.
			Assert.Contains("action=\"/Mobile/Login\"", browser.Get("/Mobile/Login?returnURL=%2f&key=" + Key(0)).Body);
			Response r = browser.Post("/Mobile/Login", "UserName", "pat@example.com", "Password", "secret1", "returnUrl", "");
			Assert.Equal(200, r.Status);
			Assert.Contains("Unable to load license key for current product version.", r.Body);
			Assert.False(browser.Cookies.ContainsKey(".ASPXAUTH"));
		}

		[Fact]
		public void A_mobile_login_without_a_return_address_opens_the_equipment_list_and_log_out_ends_it()
		{
			string sLogin = Portal.Unique("pat") + "@example.com", sNumber = Portal.Unique("EQ");
			int iEquipmentID = Equipment(Customer(sLogin)[0], sNumber);
			SiteHost.Call(typeof(Portal), "LicenceCheckPassed", true);
			Browser browser = new Browser();
			// With an empty return address, the login redirects to the equipment list with a key.
			browser.Get("/Mobile/Login?returnURL=&key=" + Key(0));
			Response login = browser.Post("/Mobile/Login", "UserName", sLogin, "Password", "secret1", "returnUrl", "");
			Assert.Equal(302, login.Status);
			Assert.StartsWith("/Mobile/Equipments?key=", login.Header("Location"));

			Response list = browser.Get(login.Header("Location"));
			Assert.True(200 == list.Status, list.Body);
			Assert.Contains("<h1>" + SiteHost.Text("ResStrings", "EQUIPMENT_LIST") + "</h1>", list.Body);
			// The equipment's link is found by its text, the equipment number, and HTML-decoded
			// before it is followed.
			string sLink = HttpUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(list.Body, "href=\"(/Mobile/Equipment/" + iEquipmentID + "\\?key=[^\"]*)\">" + sNumber + "<").Groups[1].Value);
			Assert.Contains("<dd>" + sNumber + "</dd>", browser.Get(sLink).Body);

			Response logOut = browser.Get("/Mobile/LogOut");
			// Log out answers with a page asking to scan again, not a redirect, and removes the
			// auth cookie.
			Assert.Contains(SiteHost.Text("ResStrings", "YOU_ARE_LOGGED_OUT_PLEASE_SCAN"), logOut.Body);
			Assert.False(browser.Cookies.ContainsKey(".ASPXAUTH"));
		}

		[Fact]
		public void A_mobile_login_goes_back_to_the_page_that_asked_for_it()
		{
			string sLogin = Portal.Unique("pat") + "@example.com";
			SiteHost.Call(typeof(SiteData), "ContactWithLogin", sLogin, "secret1");
			SiteHost.Call(typeof(Portal), "LicenceCheckPassed", true);
			Browser browser = new Browser();
			Response wrong = browser.Post("/Mobile/Login", "UserName", sLogin, "Password", "secret2", "returnUrl", "/Mobile/Meters/3");
			Assert.Equal(200, wrong.Status);
			Assert.Contains(SiteHost.Text("ResErrors", "USERNAME_PASSWORD_INCORRECT_MSG"), wrong.Body);
			Response good = browser.Post("/Mobile/Login", "UserName", sLogin, "Password", "secret1", "returnUrl", "/Mobile/Meters/3");
			Assert.Equal("/Mobile/Meters/3", good.Header("Location"));
			// A local return path is followed. An absolute URL to another host is not, and the
			// login goes to the equipment list instead.
			Assert.StartsWith("/Mobile/Equipments?key=", browser.Post("/Mobile/Login", "UserName", sLogin, "Password", "secret1", "returnUrl", "http://example.com/Mobile/Meters/3").Header("Location"));
		}

		[Fact]
		public void Pages_that_need_a_login_send_a_visitor_to_the_mobile_login_with_the_way_back()
		{
			string sScanKey = Key(0), sLabelKey = Key(5);
			SiteHost.Call(typeof(Portal), "LicenceCheckPassed", true);
			Option("RequireAuthenticationForMobileMeterReads", "1");
			Option("RequireAuthenticationForMobileServiceCalls", "1");
			try
			{
				// A scanned code names no location; a supply order always needs a login; meters and service calls when the settings say so.
				foreach (string sPage in new[] { "Equipment/3?key=" + sScanKey, "SupplyOrder?id=0&eqID=3&key=" + sLabelKey, "Meters/3?key=" + sLabelKey, "ServiceCall/3?key=" + sLabelKey })
				{
					Browser browser = new Browser();
					Response r = browser.Get("/Mobile/" + sPage);
					Assert.Equal(302, r.Status);
					string sLogin = r.Header("Location");
					Assert.StartsWith("/Mobile/Login?returnURL=", sLogin);
					// The decoded login URL must contain the page's path without its query, so the
					// way back leads to the page that asked for the login.
					Assert.Contains("/Mobile/" + sPage.Substring(0, sPage.IndexOf('?')), HttpUtility.UrlDecode(sLogin));
					Response login = browser.Get(sLogin);
					Assert.Contains("action=\"/Mobile/Login\"", login.Body);
					Assert.Contains("name=\"returnUrl\" type=\"hidden\" value=\"", login.Body);
				}
				// The pages behind the portal's login (the list, a scan, a reading's check, an order's save) send a visitor to that login.
				foreach (string sPage in new[] { "Equipments?key=" + sScanKey, "QRScan/EQ1", "ValidateMeter?MeterID=1", "SalesOrderSave" })
					Assert.StartsWith("/Gateway/Login?ReturnUrl=%2fMobile%2f", new Browser().Get("/Mobile/" + sPage).Header("Location"));
			}
			finally
			{
				Option("RequireAuthenticationForMobileMeterReads", "0");
				Option("RequireAuthenticationForMobileServiceCalls", "0");
			}
		}

		[Fact]
		public void Restore_password_mails_a_temporary_password_to_a_known_address_only()
		{
			string sLogin = Portal.Unique("pat") + "@example.com";
			SiteHost.Call(typeof(SiteData), "ContactWithLogin", sLogin, "secret1");
			// An unknown address gets the failure text with "True" as the first element. A known
			// one, below, gets "False" with the success text.
			Assert.Equal("[\"True\",\"" + SiteHost.Text("ResStrings", "RESTORE_PASSWORD_FAILURE_MSG") + "\"]",
				new Browser().Get("/Mobile/RestorePassword?EmailAddress=" + Portal.Unique("nobody") + "%40example.com").Body);
			// SmtpSink listens locally. Pointing the mail options at its port lets the test check
			// that the message was addressed to the login.
			using (SmtpSink sink = new SmtpSink())
			{
				Option("EMailServerName", "127.0.0.1");
				Option("EMailServerPort", sink.Port.ToString());
				Option("ReturnAddressEmail", "portal@dealer.example");
				Assert.Equal("[\"False\",\"" + SiteHost.Text("ResStrings", "RESTORE_PASSWORD_SUCCESS_MSG") + "\"]",
					new Browser().Get("/Mobile/RestorePassword?EmailAddress=" + HttpUtility.UrlEncode(sLogin)).Body);
				Assert.Contains("RCPT TO:<" + sLogin + ">", sink.Received);
			}
		}
	}
}
