/*
 * Drives the customer gateway through an in-process browser against a live database. Each test
 * seeds rows with raw SQL, sets site options, sends requests and compares the returned HTML, JSON
 * or redirect headers with expected fragments. The private helpers Sql and Option go through
 * SiteHost.Call to SiteData's members of those names, so what a test writes is what the site reads
 * on its next request. Option hands back the value it replaced; tests keep it and write it back
 * afterwards, a null as an empty string, so later tests see the options unchanged. Session reads
 * the server-side session by the browser's cookie to check what a location switch stored.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using DG.DB;
using Tests.Einfo;
using Xunit;

namespace Tests.Site
{
	public class GatewayTests
	{
		/// <summary>
		/// Runs one statement through SiteData and returns its result as a string. Tests use the
		/// result for a single SELECT value or a RETURNING id and ignore it for plain writes.
		/// </summary>
		private static string Sql(string sSQL)
		{
			return (string)SiteHost.Call(typeof(SiteData), "Sql", sSQL);
		}

		/// <summary>
		/// Sets a site option and returns its previous value. Callers restore that value later,
		/// passing an empty string where it was null.
		/// </summary>
		private static string Option(string sName, string sValue)
		{
			return (string)SiteHost.Call(typeof(SiteData), "Option", sName, sValue);
		}

		/// <summary>
		/// Inserts a customer with a unique number and a fixed street, city, state and zip, and
		/// returns the new CustomerID. sLocationOf goes into the SQL unquoted: the default NULL
		/// makes a standalone customer, and a customer id makes the new row a location of that
		/// customer.
		/// </summary>
		private static string NewCustomer(string sName, string sLocationOf = "NULL")
		{
			return Sql("INSERT INTO ARCustomers (CustomerNumber, CustomerName, Address, City, State, Zip, LocationID) VALUES ('"
				+ Portal.Unique("C") + "', '" + sName + "', '9 Elm Road', 'Dover', 'DE', '19901', " + sLocationOf + ") RETURNING CustomerID");
		}

		/// <summary>
		/// Adds equipment with a unique number and the given serial to a customer and returns its
		/// EquipmentID. customerID is concatenated as is, so an int or an id string both work.
		/// </summary>
		private static string Equipment(object customerID, string sSerial)
		{
			return Sql("INSERT INTO SCEquipments (EquipmentNumber, SerialNumber, CustomerID) VALUES ('" + Portal.Unique("EQ") + "', '"
				+ sSerial + "', " + customerID + ") RETURNING EquipmentID");
		}

		/// <summary>
		/// Reads one named value from WebSessionData for the session that the browser's
		/// EINFOSESSIONID cookie identifies.
		/// </summary>
		private static string Session(Browser browser, string sName)
		{
			return Sql("SELECT Value FROM WebSessionData WHERE SessionID = '" + browser.Cookies["EINFOSESSIONID"] + "' AND Name = '" + sName + "'");
		}

		[Fact]
		public void The_dashboard_shows_a_tile_for_each_right_with_its_links_and_each_tile_answers_with_its_counts()
		{
			SignedIn user = new SignedIn();
			int c = user.CustomerID;
			// The CreditLimit of 1000 is expected back unchanged in the account tile.
			Sql("UPDATE ARCustomers SET CreditLimit = 1000 WHERE CustomerID = " + c);
			// Balances of 100 and 50 give the expected CurrentBalance of 100 + 50 = 150.
			// InvoiceHistory counts both invoices, while Invoices is expected to be 1.
			Sql("INSERT INTO ARInvoices (CustomerID, InvoiceNumber, InvoiceDate, DueDate, InvoiceTotal, Balance) VALUES (" + c
				+ ", 'I-1', current_date - 5, current_date + 25, 100, 100), (" + c + ", 'I-2', current_date - 60, current_date - 30, 80, 50)");
			// Only e1 goes on the contract below, so the equipment tile expects OnRecord 2,
			// OnContract 1 and OffContract 1.
			string e1 = Equipment(c, "S1"), e2 = Equipment(c, "S2");
			string k = Sql("INSERT INTO SCContracts (ContractNumber, CustomerID, StartDate, ExpDate) VALUES ('K1', " + c + ", now() - interval '1 year', now() + interval '1 year') RETURNING ContractID");
			Sql("INSERT INTO SCContractDetails (ContractID, EquipmentID) VALUES (" + k + ", " + e1 + ")");
			// One reading is a day overdue and one is due in nine days, so MetersDue is 1 of
			// MetersAll 2.
			Sql("INSERT INTO MTMeters (EquipmentID, MeterType, NextReadingDate) VALUES (" + e1 + ", 'BW', now() - interval '1 day'), (" + e2 + ", 'BW', now() + interval '9 days')");
			// The insert supplies ChangeOrderID itself, as the current maximum plus one (0 + 1 on
			// an empty table). This single order is the expected OpenMoves count of 1.
			Sql("INSERT INTO SHChangeOrders (ChangeOrderID, ChangeOrderNumber, CustomerID, EquipmentID) SELECT COALESCE(max(ChangeOrderID), 0) + 1, 'M1', " + c + ", " + e2 + " FROM SHChangeOrders");
			// Calls are tied to the customer through LocationID. Two with status P and one with S
			// give the expected 2 pending and 1 scheduled.
			Sql("INSERT INTO SCCalls (CallNumber, Status, LocationID) VALUES ('SC1', 'P', " + c + "), ('SC2', 'S', " + c + "), ('SC3', 'P', " + c + ")");
			string item = Sql("INSERT INTO ICItems (Item, Description) VALUES ('TN-1', 'Toner') RETURNING ItemID");
			string so = Sql("INSERT INTO SOOrders (SONumber, CustomerID, BillToID, ShipToID) VALUES ('SO1', " + c + ", " + c + ", " + c + ") RETURNING SOID");
			// Two lines on one order, the second back-ordered, give NewItems 2 and
			// BackOrderedItems 1.
			Sql("INSERT INTO SOOrderDetails (SOID, DetailID, ItemID, Quantity, Price, BackOrdered) VALUES (" + so + ", 1, " + item + ", 2, 10, 0), (" + so + ", 2, " + item + ", 1, 10, 1)");
			Sql("INSERT INTO SOQuotes (QuoteNumber, CustomerID, BillToID, ShipToID) VALUES ('Q1', " + c + ", " + c + ", " + c + ")");
			// The sales tile's counts depend on SaleOrdersAllowedShow; the empty value used in a
			// later test yields zero orders. The previous value is kept here and written back once
			// the sales tile has been read.
			string types = Option("SaleOrdersAllowedShow", "1");

			Response index = user.Browser.Get("/Gateway/Index");
			Assert.Equal(200, index.Status);
			Assert.Contains("<nav id=\"rightTopMenu\">", index.Body);
			Assert.Contains(SiteHost.Text("ResStrings", "CUSTOMER_GATEWAY_FOR") + " Acme Copiers", index.Body);
			// One link per list that the tiles open, plus payment methods, users and the location
			// page.
			foreach (string sLink in new[] { "/Account/Invoices?Mode=2", "/Account/Invoices?Mode=1", "/Service/Meters?Mode=1", "/Service/Equipments?Mode=2",
				"/Service/EquipmentMoveHistory?Mode=1", "/Sales/SalesOrderItems?Mode=5", "/Sales/SalesOrders?Mode=1", "/Service/ServiceCalls?Mode=7",
				"/Account/MethodsManage", "/UserManagement/Users", "/Gateway/Location" })
				Assert.Contains("href=\"" + sLink + "\"", index.Body);

			// Each tile loads its counts from its own JSON endpoint, and the counts come back as
			// quoted strings.
			string account = user.Browser.Get("/Gateway/LoadAccountSummaryAndInvoices").Body;
			Assert.Contains("\"CurrentBalance\":\"150\",\"CreditLimit\":\"1000\",\"Invoices\":\"1\",\"InvoiceHistory\":\"2\",\"HasUnscheduledInvoices\":true", account);
			Assert.Equal("{\"MetersDue\":\"1\",\"MetersAll\":\"2\"}", user.Browser.Get("/Gateway/LoadMeterSummary").Body);
			Assert.Contains("{\"OnRecord\":\"2\",\"OnContract\":\"1\",\"OffContract\":\"1\"", user.Browser.Get("/Gateway/LoadEquipmentSummary").Body);
			Assert.Equal("{\"OpenMoves\":\"1\"}", user.Browser.Get("/Gateway/LoadEquipmentMoveOrdersSummary").Body);
			Assert.Contains("{\"NewItems\":\"2\",\"PickedItems\":\"0\",\"ShippedItems\":\"0\",\"BackOrderedItems\":\"1\",\"CanceledItems\":\"0\",\"NewlySubmittedOrders\":\"1\",\"RecentOrders\":\"1\",\"AllOrders\":\"1\"}",
				user.Browser.Get("/Gateway/LoadSalesOrdersSummary").Body);
			// Restored right after the sales endpoint is read; a null previous value is written
			// back as empty.
			Option("SaleOrdersAllowedShow", types ?? "");
			Assert.Contains("{\"PendingCalls\":\"2\",\"ScheduledCalls\":\"1\",\"DispatchedCalls\":\"0\"", user.Browser.Get("/Gateway/LoadServiceCallsSummary").Body);
			// Only the tail is compared, so the PaymentMethods value does not affect the result.
			Assert.EndsWith(",\"Users\":\"0\"}", user.Browser.Get("/Gateway/LoadPaymentMethodAndUsersSummary").Body);
			// no DeskTech licence: no inbox tile, and its endpoint answers nothing
			Assert.DoesNotContain("id=\"messages\"", index.Body);
			Assert.Equal("", user.Browser.Get("/Gateway/LoadUnreadMessageSummary").Body);
		}

		[Fact]
		public void The_account_tile_opens_account_history_and_aging_and_the_menu_opens_my_own_profile()
		{
			SignedIn user = new SignedIn();
			// The profile link carries the signed-in contact's id.
			string index = user.Browser.Get("/Gateway/Index").Body, profile = "/UserManagement/UserProfile/" + user.ContactID;
			// Each pair holds a link the index must offer and the resource key of the heading that
			// the linked page shows.
			foreach (string[] link in new[] { new[] { "/Account/AccountHistory", "ACCOUNT_HISTORY" }, new[] { "/Account/AccountAging", "ACCOUNT_AGING" }, new[] { profile, "USER_PROFILE" } })
			{
				Assert.Contains("href=\"" + link[0] + "\"", index);
				Assert.Contains("<h1>" + SiteHost.Text("ResStrings", link[1]) + "</h1>", user.Browser.Get(link[0]).Body);
			}
			// The profile form is expected to be prefilled with the login e-mail.
			Assert.Contains("name=\"Email\" type=\"email\" value=\"" + user.Login + "\"", user.Browser.Get(profile).Body);
		}

		/// <summary>The tile's count (a number field of the tile's JSON) and the rows of its list (links to a row's page).</summary>
		private static int[] TileAndList(Browser browser, string sTile, string sField, string sList, string sRowLink)
		{
			// Takes the first quoted run of digits after the field name. If the field is missing,
			// the group is empty and int.Parse throws, so the test fails.
			string tile = Regex.Match(browser.Get("/Gateway/" + sTile).Body, "\"" + sField + "\":\"(\\d+)\"").Groups[1].Value;
			// Rows are counted as hrefs that start with sRowLink. That argument is a regex, so
			// callers can narrow it with patterns such as [1-9] or \d+\?.
			return new[] { int.Parse(tile), Regex.Matches(browser.Get(sList).Body, "href=\"" + sRowLink).Count };
		}

		[Fact]
		public void Each_tile_counts_the_rows_its_list_shows()
		{
			SignedIn user = new SignedIn();
			int c = user.CustomerID;
			// Two more invoices of 10 each, both due today.
			Sql("INSERT INTO ARInvoices (CustomerID, InvoiceNumber, InvoiceDate, DueDate, InvoiceTotal, Balance) VALUES (" + c
				+ ", 'I-30', current_date - 30, current_date, 10, 10), (" + c + ", 'I-31', current_date - 31, current_date, 10, 10)");
			// a credit memo is listed and counted; the balance is the aging's total, less a receipt's unapplied 30.00
			Sql("INSERT INTO ARInvoices (CustomerID, InvoiceNumber, Type, InvoiceDate, DueDate, InvoiceTotal, Balance) VALUES (" + c + ", 'CM-5', 'CM', current_date - 5, current_date, -5, -5)");
			// The CTE creates the receipt and its application in one statement. The receipt of 50
			// has 20 applied to I-31, leaving 30 unapplied, so balances of 10 + 10 − 5 = 15 become
			// an expected CurrentBalance of 15 − 30 = −15.
			Sql("WITH r AS (INSERT INTO ARReceipts (CustomerID, ReceiptNumber, ReceiptDate, Method, Amount) VALUES (" + c + ", 'R-1', current_date - 5, 'CHK', 50) RETURNING ReceiptID) "
				+ "INSERT INTO ARReceiptApplications (ReceiptID, InvoiceID, Amount) SELECT r.ReceiptID, i.InvoiceID, 20 FROM r, ARInvoices i WHERE i.CustomerID = " + c + " AND i.InvoiceNumber = 'I-31'");
			// The open list is expected to show 2 rows and the history 3 (the credit memo
			// included), and each tile must match its list.
			Assert.Equal(new[] { 2, 2 }, TileAndList(user.Browser, "LoadAccountSummaryAndInvoices", "Invoices", "/Account/Invoices?Mode=2", "/Account/Invoice/"));
			Assert.Equal(new[] { 3, 3 }, TileAndList(user.Browser, "LoadAccountSummaryAndInvoices", "InvoiceHistory", "/Account/Invoices?Mode=1", "/Account/Invoice/"));
			Assert.Contains("\"CurrentBalance\":\"-15\"", user.Browser.Get("/Gateway/LoadAccountSummaryAndInvoices").Body);
			Assert.Contains("<td>$-15.00</td></tr>", user.Browser.Get("/Account/AccountAging").Body);

			// the history shows no canceled call, and on hold, cleared and invoiced calls only where the SC_* options show them
			Sql("INSERT INTO SCCalls (CallNumber, Status, LocationID) SELECT 'SC-' || s, s, " + c + " FROM unnest(string_to_array('P,S,D,H,C,CMP,OKB,I,X', ',')) s");
			string[] names = { "SC_CallsOnHoldShow", "SC_CallsClearedShow", "SC_CallsInvoicedShow", "SaleOrdersAllowedShow" };
			// Every option is set to 0 and its old value kept. The finally block restores each one
			// even if an assert fails.
			string[] old = names.Select(n => Option(n, "0")).ToArray();
			try
			{
				// With the SC_* options at 0, the history is expected to show 3 of the 9 calls.
				Assert.Equal(new[] { 3, 3 }, TileAndList(user.Browser, "LoadServiceCallsSummary", "CallHistory", "/Service/ServiceCalls?Mode=7", "/Service/ServiceCall/"));
				// Turns on only the first three names, the SC_* ones. SaleOrdersAllowedShow stays
				// 0 until it is set to empty below.
				for (int i = 0; i < 3; i++)
					Option(names[i], "1");
				// With all three options on, 8 of the 9 calls are expected; the one left out is
				// the canceled call.
				Assert.Equal(new[] { 8, 8 }, TileAndList(user.Browser, "LoadServiceCallsSummary", "CallHistory", "/Service/ServiceCalls?Mode=7", "/Service/ServiceCall/"));

				// no order type allowed: the dealer lets users view none
				Option("SaleOrdersAllowedShow", "");
				Sql("INSERT INTO SOOrders (SONumber, CustomerID, BillToID, ShipToID) VALUES ('SO-T', " + c + ", " + c + ", " + c + ")");
				// AllOrders and the Mode=3 list must both be 0 even though an order now exists.
				// [1-9] counts only links whose id starts with a non-zero digit.
				Assert.Equal(new[] { 0, 0 }, TileAndList(user.Browser, "LoadSalesOrdersSummary", "AllOrders", "/Sales/SalesOrders?Mode=3", "/Sales/SalesOrder/[1-9]"));
			}
			finally
			{
				for (int i = 0; i < names.Length; i++)
					Option(names[i], old[i] ?? "");
			}

			// the users list hides inactive contacts
			Sql("WITH n AS (INSERT INTO CMContacts (FirstName, LastName, Active) VALUES ('Ann', 'Doe', 1), ('Ina', 'Doe', 0) RETURNING ContactID) "
				+ "INSERT INTO ARCustomerContact (CustomerID, ContactID, WebFeatures) SELECT " + c + ", ContactID, 0 FROM n");
			// Of the two new contacts only the active one is expected in the count and the list.
			// The row pattern requires digits and then '?' after UserProfile/.
			Assert.Equal(new[] { 1, 1 }, TileAndList(user.Browser, "LoadPaymentMethodAndUsersSummary", "Users", "/UserManagement/Users", "/UserManagement/UserProfile/\\d+\\?"));
		}

		[Fact]
		public void A_tile_shows_only_with_its_right_and_its_endpoint_answers_nothing_without_it()
		{
			// The user created with 2 is expected to see the sales tile and none of the others.
			SignedIn sales = new SignedIn(2);
			// The DeskTechVersion registry value is saved and then removed, so the menu has no
			// inbox link. An empty read is written back as NULL in the finally block below.
			string deskTech = Sql("SELECT Value FROM CoRegValues WHERE Name = 'DeskTechVersion'");
			Sql("DELETE FROM CoRegValues WHERE Name = 'DeskTechVersion'");
			string index = sales.Browser.Get("/Gateway/Index").Body;
			Assert.Contains("id=\"sales\"", index);
			Assert.DoesNotContain("/Notification/Inbox", index);
			foreach (string sTile in new[] { "account", "meters", "equipment", "moves", "service", "methodsAndUsers" })
				Assert.DoesNotContain("id=\"" + sTile + "\"", index);
			// Each endpoint of a tile the user lacks must answer with an empty body instead of
			// counts.
			foreach (string sTile in new[] { "LoadAccountSummaryAndInvoices", "LoadMeterSummary", "LoadEquipmentSummary", "LoadServiceCallsSummary",
				"LoadEquipmentMoveOrdersSummary", "LoadPaymentMethodAndUsersSummary" })
				Assert.Equal("", sales.Browser.Get("/Gateway/" + sTile).Body);

			// without a DeskTech licence the menu offers the inbox where DeskTech is set up (its version in the registry)
			Sql("SELECT Co_SetRegValue('test', 0, 'System', 'DeskTechVersion', 'S', '3.0')");
			try
			{
				Assert.Contains("href=\"/Notification/Inbox?showAll=True&amp;retVal=HO\"", sales.Browser.Get("/Gateway/Index").Body);
			}
			finally
			{
				// Puts back the saved version, or NULL when none was read.
				Sql("SELECT Co_SetRegValue('test', 0, 'System', 'DeskTechVersion', 'S', " + (deskTech == "" ? "NULL" : "'" + deskTech + "'") + ")");
			}

			// managing users alone (no vault, no account right) still gives the users' count
			SignedIn manager = new SignedIn(128);
			// Links one other existing contact, any that is not the manager, to the manager's
			// customer with WebFeatures 16, so Users is expected to be 1.
			Sql("INSERT INTO ARCustomerContact (CustomerID, ContactID, WebFeatures) SELECT " + manager.CustomerID + ", ContactID, 16 FROM CMContacts WHERE ContactID <> " + manager.ContactID + " LIMIT 1");
			Assert.Contains("id=\"methodsAndUsers\"", manager.Browser.Get("/Gateway/Index").Body);
			Assert.Equal("{\"PaymentMethods\":\"\",\"Users\":\"1\"}", manager.Browser.Get("/Gateway/LoadPaymentMethodAndUsersSummary").Body);
		}

		[Fact]
		public void A_contact_switches_location_or_to_master_mode_and_finds_a_location_by_its_equipment()
		{
			SignedIn user = new SignedIn();
			// branch is a location of the signed-in customer; other is a standalone customer.
			string branch = NewCustomer("Acme Branch", user.CustomerID.ToString()), other = NewCustomer("Closed Office");
			// The contact is linked to branch with WebFeatures 5 and to other with 0. The switch
			// to other is expected to be refused below.
			Sql("INSERT INTO ARCustomerContact (CustomerID, ContactID, WebFeatures) VALUES (" + branch + ", " + user.ContactID + ", 5), (" + other + ", " + user.ContactID + ", 0)");
			string serial = Portal.Unique("SN"), e = Equipment(branch, serial);
			string number = Sql("SELECT EquipmentNumber FROM SCEquipments WHERE EquipmentID = " + e);

			string page = user.Browser.Get("/Gateway/Location").Body;
			// The page lists branch with its address and the master under its negative id marked
			// (*), and it shows the current customer in bold.
			Assert.Contains("switchLocation(" + branch + ")\">Acme Branch, 9 Elm Road, Dover", page);
			Assert.Contains("switchLocation(-" + user.CustomerID + ")\">Acme Copiers (*)", page);
			Assert.Contains("<strong>Acme Copiers, 1 Main Street, Springfield", page);
			Assert.Contains("id=\"TypeSearch\"", page);

			// A refused switch answers with the error text as the whole body.
			Assert.Equal(SiteHost.Text("ResErrors", "NO_RIGHTS_FOR_THIS_LOCATION"), user.Browser.Get("/Gateway/LocationSwitch/" + other).Body);
			Assert.Equal("success", user.Browser.Get("/Gateway/LocationSwitch/" + branch).Body);
			// A successful switch rewrites the session's CustomerID and Features with branch's id
			// and link value.
			Assert.Equal(branch, Session(user.Browser, "CustomerID"));
			Assert.Equal("5", Session(user.Browser, "Features"));

			// master mode: the master's own rights, and the equipment of all its locations
			Assert.Equal("success", user.Browser.Get("/Gateway/LocationSwitch/-" + user.CustomerID).Body);
			Assert.Equal(new[] { user.CustomerID.ToString(), "1" }, new[] { Session(user.Browser, "CustomerID"), Session(user.Browser, "MasterMode") });
			// OnRecord 1 comes from equipment that sits at branch, counted here through master
			// mode.
			Assert.Contains("{\"OnRecord\":\"1\"", user.Browser.Get("/Gateway/LoadEquipmentSummary").Body);
			// In master mode the master itself is offered as a plain positive switch.
			Assert.Contains("switchLocation(" + user.CustomerID + ")\">Acme Copiers, 1 Main Street", user.Browser.Get("/Gateway/Location").Body);

			// Searches with the serial minus its first two characters, so a partial match is
			// needed.
			string found = user.Browser.Get("/Gateway/LocationBySearchCriteria?TypeSearch=serial&Text=" + serial.Substring(2)).Body;
			Assert.Contains("\"CustomerID\":" + branch + ",\"Customer\":\"Acme Branch\"", found);
			// With WebFeatures 5 at branch, the expected rights on the equipment are equipment and
			// service only.
			Assert.Contains("\"EquipmentNumber\":\"" + number + "\",\"EquipmentID\":" + e + ",\"EquipLocationID\":" + branch
				+ ",\"EquipRight\":true,\"MeterRight\":false,\"ServiceRight\":true,\"SalesRight\":false", found);
			// Searching by equipment number must give exactly the same JSON as searching by
			// serial.
			Assert.Equal(found, user.Browser.Get("/Gateway/LocationBySearchCriteria?TypeSearch=equip&Text=" + number).Body);
			// The location search text is lower case, so it is expected to match the street
			// regardless of case.
			Assert.Contains(number, user.Browser.Get("/Gateway/LocationBySearchCriteria?TypeSearch=locs&Text=elm road").Body);

			// Each TypeAction redirects to that equipment's page for the chosen action.
			string action = "/Gateway/LocationSearchAction?EquipmentID=" + e + "&EquipmentNumber=" + number + "&locationID=" + branch + "&TypeAction=";
			Assert.Equal("/Service/EquipmentView/" + e, user.Browser.Get(action + "equip").Header("Location"));
			Assert.Equal("/Service/Meters?Text=" + number + "&Mode=2", user.Browser.Get(action + "meter").Header("Location"));
			Assert.Equal("/Service/ServiceCallAdd?eqID=" + e, user.Browser.Get(action + "service").Header("Location"));
			// After the actions the session points at the equipment's location, branch, with
			// master mode off.
			Assert.Equal(new[] { branch, "0" }, new[] { Session(user.Browser, "CustomerID"), Session(user.Browser, "MasterMode") });
		}

		/// <summary>
		/// Posts the signup form with fixed name, phone, city, state, zip and password fields.
		/// Returns the body's JSON values in order, where each quoted string is unescaped and each
		/// bare null becomes a null entry.
		/// </summary>
		private static string[] SignUp(Browser browser, string sEmail, string sTypeOptions, string sNumber, string sName, string sAddress)
		{
			string body = browser.Post("/Gateway/SignupProcessing", "ContactEmail", sEmail, "FirstName", "Sam", "LastName", "Ray", "PhoneNumber", "555-0100",
				"TypeOptions", sTypeOptions, "CompanyNumber", sNumber, "CompanyName", sName, "CompanyAddress", sAddress, "CompanyCity", "Dover",
				"CompanyState", "DE", "CompanyZip", "19901", "Password", "signup-pw1").Body;
			// The pattern matches null or a double-quoted string with backslash escapes inside.
			// Regex.Unescape turns those escapes back into characters.
			return Regex.Matches(body, "null|\"((?:[^\"\\\\]|\\\\.)*)\"").Cast<Match>().Select(m => m.Value == "null" ? null : Regex.Unescape(m.Groups[1].Value)).ToArray();
		}

		[Fact]
		public void A_visitor_signs_up_for_an_existing_customer_or_as_a_prospect_and_the_dealer_is_told()
		{
			string[] names = { "EMailServerName", "EMailServerPort", "NotifyAllSignups", "SignupNotifyEmail" };
			// Clears the four mail and notification options and keeps their old values for the
			// finally block.
			string[] old = names.Select(n => Option(n, "")).ToArray();
			try
			{
				Option("EMailServerName", "127.0.0.1");
				Option("NotifyAllSignups", "1");
				Option("SignupNotifyEmail", "dealer@example.com");
				string customer = NewCustomer(Portal.Unique("Signup Co "));
				string number = Sql("SELECT CustomerNumber FROM ARCustomers WHERE CustomerID = " + customer);
				Browser browser = new Browser();
				Assert.Contains("name=\"TypeOptions\"", browser.Get("/Gateway/Signup").Body);

				string email = Portal.Unique("sam") + "@example.com";
				// SmtpSink listens on a local port. Pointing EMailServerPort at it lets the test
				// read what the site sends.
				using (SmtpSink sink = new SmtpSink())
				{
					Option("EMailServerPort", sink.Port.ToString());
					// TypeOptions 1 with the customer number in lower case, so the match is
					// expected to ignore case. The first five values are expected to be True,
					// empty, True, empty, True, and the sixth is HTML containing the e-mail.
					string[] result = SignUp(browser, email, "1", number.ToLower(), "", "");
					Assert.Equal(new[] { "True", "", "True", "", "True" }, result.Take(5));
					Assert.Contains(email, result[5]);
					Assert.Contains("RCPT TO:<dealer@example.com>", sink.Received);
					Assert.Contains("Subject: " + SiteHost.Text("ResStrings", "NEW_SIGNUP_SUBJECT"), sink.Received);
				}
				Assert.Contains(SiteHost.Text("ResStrings", "SIGNUP_THANK_YOU_MSG"), browser.Get("/Gateway/SignupComplete").Body);
				// A contact created for an existing customer is expected to get WebFeatures 127.
				Assert.Equal("127", Sql("SELECT cc.WebFeatures FROM ARCustomerContact cc JOIN CMContacts c ON c.ContactID = cc.ContactID WHERE c.Email = '" + email + "'"));
				// Sets Portal.LicenceCheckPassed to true before logging in, and loads the login
				// page ahead of the POST. The 302 shows that the new login works with the signup
				// password.
				SiteHost.Call(typeof(Portal), "LicenceCheckPassed", true);
				browser.Get("/Gateway/Login");
				Assert.Equal(302, browser.Post("/Gateway/Login", "UserName", email, "Password", "signup-pw1", "returnUrl", "").Status);

				// the e-mail is now taken; a name with a wrong address is not matched
				string[] again = SignUp(new Browser(), email.ToUpper(), "2", "", "Signup Co", "1 Other Street");
				Assert.Equal("False", again[0]);
				// The third and fourth values carry False and the address error, and the fifth is
				// null.
				Assert.Equal(new[] { "False", SiteHost.Text("ResErrors", "WE_COULD_NOT_VALIDATE_YOUR_ADDRESS_PLEASE_TRY_AGAIN_MSG"), null }, again.Skip(2).Take(3));

				// a prospect (no customer asked for): an inactive login, and the dealer hears of it
				string prospect = Portal.Unique("pro") + "@example.com";
				using (SmtpSink sink = new SmtpSink())
				{
					Option("EMailServerPort", sink.Port.ToString());
					// TypeOptions 0 signs up a prospect. The '&' in the address comes back
					// HTML-encoded in the summary.
					string[] pro = SignUp(new Browser(), prospect, "0", "", "New Prospect Inc", "5 Mill & Pond Road");
					Assert.Equal("False", pro[4]);
					Assert.Contains("5 Mill &amp; Pond Road<br/>", pro[5]);
					Assert.Contains("Subject: !! e-info signup failed", sink.Received);
					Assert.Contains("New Prospect Inc", sink.Received);
				}
				// The prospect's contact is stored inactive.
				Assert.Equal("0", Sql("SELECT Active FROM CMContacts WHERE Email = '" + prospect + "'"));
			}
			finally
			{
				for (int i = 0; i < names.Length; i++)
					Option(names[i], old[i] ?? "");
			}
		}

		[Fact]
		public void A_forgotten_password_is_replaced_by_a_mailed_temporary_one_that_opens_the_password_change()
		{
			string email = Portal.Unique("lost") + "@example.com";
			// Creates a contact whose login uses the password forgotten1.
			SiteHost.Call(typeof(SiteData), "ContactWithLogin", email, "forgotten1");
			// Both old values are read back as they are replaced; EMailServerPort is set again
			// inside the sink block.
			string[] old = { Option("EMailServerName", "127.0.0.1"), Option("EMailServerPort", "") };
			try
			{
				Browser browser = new Browser();
				string sPassword;
				using (SmtpSink sink = new SmtpSink())
				{
					Option("EMailServerPort", sink.Port.ToString());
					// For a known address the reply is a two-item JSON array of False and the
					// success message.
					Assert.Equal("[\"False\",\"" + SiteHost.Text("ResStrings", "RESTORE_PASSWORD_SUCCESS_MSG") + "\"]", browser.Get("/Gateway/RestorePassword?EmailAddress=" + email).Body);
					// The temporary password is the word that follows the NEW_PASSWORD_MESSAGE
					// text in the captured mail.
					sPassword = Regex.Match(sink.Received, Regex.Escape(SiteHost.Text("ResStrings", "NEW_PASSWORD_MESSAGE")) + " (\\S+)").Groups[1].Value;
				}
				// An unknown address gets True and the failure message, the opposite flag of the
				// success case.
				Assert.Equal("[\"True\",\"" + SiteHost.Text("ResStrings", "RESTORE_PASSWORD_FAILURE_MSG") + "\"]", browser.Get("/Gateway/RestorePassword?EmailAddress=nobody@example.com").Body);

				SiteHost.Call(typeof(Portal), "LicenceCheckPassed", true);
				browser.Get("/Gateway/Login");
				// The old password no longer signs in, so the login page comes back with 200
				// instead of a redirect.
				Assert.Equal(200, browser.Post("/Gateway/Login", "UserName", email, "Password", "forgotten1", "returnUrl", "").Status);
				Response login = browser.Post("/Gateway/Login", "UserName", email, "Password", sPassword, "returnUrl", "");
				Assert.Equal(302, login.Status);
				// The temporary password signs in and redirects straight to the user's profile.
				Assert.StartsWith("/UserManagement/UserProfile/", login.Header("Location"));
			}
			finally
			{
				Option("EMailServerName", old[0] ?? "");
				Option("EMailServerPort", old[1] ?? "");
			}
		}

		[Fact]
		public void The_thank_you_page_shows_the_message_of_its_code()
		{
			Response r = new Browser().Get("/Gateway/ThankYou/METER_READINGS_SAVED");
			Assert.Equal(200, r.Status);
			// A known code shows its resource text, and an unknown code still gets the THANK_YOU
			// heading.
			Assert.Contains("<p>" + SiteHost.Text("ResStrings", "METER_READINGS_SAVED") + "</p>", r.Body);
			Assert.Contains("<h1>" + SiteHost.Text("ResStrings", "THANK_YOU") + "</h1>", new Browser().Get("/Gateway/ThankYou/OTHER").Body);
		}
	}
}
