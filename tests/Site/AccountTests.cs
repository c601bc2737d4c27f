/*
 * Exercises the customer account pages through a signed-in browser session: invoice lists and
 * search, history, aging, scheduled and one-time payments, payment methods, vault switches and
 * currency display. Rows are inserted directly through SiteData.Sql, which runs in the site's
 * domain. Registry values change through SetRegValue, which SiteHost.Call also runs there so that
 * the running site's registry cache is dropped. CardThroughVault combines the site's card form
 * with ProcessorTests.Submit to carry a card through the hosted vault page and back to
 * MethodCCAddComplete. Each test creates its own SignedIn customer and inserts that customer's
 * rows.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using Tests.Einfo;
using Xunit;

namespace Tests.Site
{
	/// <summary>The account pages (AccountController) as a signed-in customer uses them, on rows the tests insert.</summary>
	public class AccountTests
	{
		/// <summary>
		/// Runs the statement in the site's domain and casts the result to a string; callers parse
		/// ids out of it with int.Parse.
		/// </summary>
		private static string Sql(string sSQL)
		{
			return (string)SiteHost.Call(typeof(SiteData), "Sql", sSQL);
		}

		/// <summary>An invoice of the customer dated days ago, due in days (negative: past due); gives its id.</summary>
		private static int Invoice(SignedIn pat, string sNumber, int iDatedDaysAgo, int iDueInDays, double dTotal, double dBalance, string sType = "I")
		{
			// Dates are relative to the database's current_date. For example, 90 days ago and due
			// in -60 gives an invoice dated 90 days back and 60 days past due. The PO number is
			// "PO-" followed by the invoice number.
			return int.Parse(Sql("INSERT INTO ARInvoices (CustomerID, InvoiceNumber, Type, InvoiceDate, DueDate, PONumber, InvoiceTotal, Balance) VALUES ("
				+ pat.CustomerID + ", '" + sNumber + "', '" + sType + "', current_date - " + iDatedDaysAgo + ", current_date + " + iDueInDays
				+ ", 'PO-" + sNumber + "', " + dTotal + ", " + dBalance + ") RETURNING InvoiceID"));
		}

		private static int Visa(SignedIn pat)
		{
			// Inserts a card that is already vaulted and stored masked, so pages show only its
			// last four digits, 1111. Payments can use it without going through the vault.
			return int.Parse(Sql("INSERT INTO ARChargeAccounts (CustomerID, ChargeAccountTypeID, Name, AccountNumber, ExpDate, Nickname, CCVaultID) VALUES ("
				+ pat.CustomerID + ", 2, 'Pat Lee', 'XXXXXXXXXXXX1111', '2030-12-31', 'Office Visa', 1) RETURNING ChargeAccountID"));
		}

		private static string Page(SignedIn pat, string sUrl)
		{
			Response r = pat.Browser.Get(sUrl);
			// Any status other than 200 fails with the URL, the status, any redirect target and
			// the body, which reveals where a sign-in or error page sent the browser.
			Assert.True(r.Status == 200, sUrl + ": " + r.Status + " " + r.Header("Location") + r.Body);
			return r.Body;
		}

		/// <summary>
		/// Sets a value of the registry (as the dealer does in e-automate) and has the site read it again now, not after
		/// its registry cache times out; runs in the site's domain.
		/// </summary>
		public static void SetRegValue(string sKey, string sName, string sType, string sValue)
		{
			Portal.Begin();
			try
			{
				// The registry row is changed in the database first. Removing the application
				// cache entry then makes the site's next request read it again.
				Portal.Sql("SELECT Co_SetRegValue('test', 0, '" + sKey + "', '" + sName + "', '" + sType + "', '" + sValue + "')");
				HttpContext.Current.Application.Remove("_m_regValuesCache");
			}
			finally
			{
				// The context and the connection that Portal.Begin set up are cleared even if the
				// update fails, leaving the site's domain as it was.
				HttpContext.Current = null;
				DG.DB.Connection.CloseConnection();
			}
		}

		/// <summary>The card vault: the provider (Config\A/R CCVaultID: 1 Element, 6 Sage, 0 none), the gateways' settings for the company.</summary>
		private static void Vault(int iProvider)
		{
			// SetRegValue runs inside the site's domain so that it clears the running site's cache
			// rather than a cache in the test's own domain.
			SiteHost.Call(typeof(AccountTests), "SetRegValue", "Config\\A/R", "CCVaultID", "I4", iProvider.ToString());
			// The DEMO_ settings are added once; ON CONFLICT keeps later calls from failing.
			Sql("INSERT INTO CoSystem..CoCompanyRegValues (Name, Value) VALUES ('DEMO_ElementPSAccountID', '1047321'), "
				+ "('DEMO_ElementPSAccountToken', 'A7C2E9D41B'), ('DEMO_ElementPSAcceptorID', '3928907'), ('DEMO_ElementPSTerminalID', '01'), "
				+ "('DEMO_SageMerchantID', '417227771521'), ('DEMO_SageMerchantKey', 'I5T2R2K6V1Q3'), ('DEMO_SageOriginatorID', '1234567890'), "
				+ "('DEMO_SageEIN', '12-3456789') ON CONFLICT (Name) DO NOTHING");
		}

		private static void DisabledVaultProviders(string sList)
		{
			// The list is stored as a string value; for example, "6, 1" names both providers, as
			// the card-functions test uses it.
			SiteHost.Call(typeof(AccountTests), "SetRegValue", "Config\\e-info", "DisabledVaultProviders", "S", sList);
		}

		/// <summary>
		/// A card typed on the vault's hosted page: the full-page post of MethodCCAdd from the referring page, the
		/// stand-in's page (Element: a redirect to it; Sage: a page that posts to it) filled and sent, and the browser
		/// back at MethodCCAddComplete; gives where that sends it. A null referring page: a browser that sends none.
		/// </summary>
		private static string CardThroughVault(SignedIn pat, string sReferer, params string[] form)
		{
			// form holds name and value pairs, which are joined into a url-encoded body. Because
			// of the integer division, an unpaired trailing name is dropped.
			string sBody = string.Join("&", Enumerable.Range(0, form.Length / 2).Select(i => form[2 * i] + "=" + HttpUtility.UrlEncode(form[2 * i + 1])));
			// The post is built by hand so the Referer header can be set or left out. The null
			// entry for a missing Referer is filtered out. The signed-in browser's cookies are
			// copied so the site sees the same session.
			Response post = SiteHost.Request("POST", "/Account/MethodCCAdd", new[] { "Host: localhost", sReferer == null ? null : "Referer: " + new Uri(new Uri("http://localhost"), sReferer),
				"Cookie: " + string.Join("; ", pat.Browser.Cookies.Select(c => c.Key + "=" + c.Value)),
				"Content-Type: application/x-www-form-urlencoded", "Content-Length: " + sBody.Length }.Where(h => h != null).ToArray(), sBody, "127.0.0.1");
			// Element comes back as a 302 to its hosted page. Otherwise the body is Sage's
			// self-posting form, whose action is the hosted page.
			string sPageUrl = post.Status == 302 ? post.Header("Location") : Regex.Match(post.Body, "action='([^']*)'").Groups[1].Value;
			// A redirect target is fetched directly, while a form is submitted to obtain the card
			// entry page.
			string sPage = post.Status == 302 ? new WebClient().DownloadString(sPageUrl) : Tests.Payments.ProcessorTests.Submit(post.Body, sPageUrl);
			string sBack = Tests.Payments.ProcessorTests.Submit(sPage, sPageUrl, "CardholderName", "Pat Lee", "CardNumber", "4111111111111111", "ExpirationMonth", "12",
				"ExpirationYear", (DateTime.Today.Year + 2).ToString(), "CVV", "123");
			// Only the path and query of the return URL are requested through the signed-in
			// browser, so the session cookies go with the request.
			Response complete = pat.Browser.Get(new Uri(sBack).PathAndQuery);
			// MethodCCAddComplete must redirect, and its target tells the caller where the site
			// sent the browser next.
			Assert.True(complete.Status == 302, complete.Status + complete.Body);
			return complete.Header("Location");
		}

		[Fact]
		public void Invoices_list_all_or_the_last_30_days_are_found_by_text_and_open_with_their_totals()
		{
			SignedIn pat = new SignedIn();
			string sOld = Portal.Unique("INV"), sNew = Portal.Unique("INV");
			// The old invoice is open and past due, and the new one is fully paid. So only the old
			// one offers a value for selection, and the new one shows PAID.
			int iOld = Invoice(pat, sOld, 90, -60, 120.5, 120.5);
			int iNew = Invoice(pat, sNew, 5, 25, 80, 0);
			Sql("UPDATE ARInvoices SET Salesperson = 'Sam Seller', Terms = 'Net 30', Tax = 10, Freight = 5.5, Discount = 2 WHERE InvoiceID = " + iOld);

			string all = Page(pat, "/Account/Invoices?Mode=1");
			Assert.Contains(sOld, all);
			Assert.Contains(sNew, all);
			Assert.Contains("$120.50", all);
			Assert.Contains("value=\"" + iOld + "\"", all);
			Assert.DoesNotContain("value=\"" + iNew + "\"", all);
			Assert.Contains(SiteHost.Text("ResStrings", "PAID"), all);
			// Mode=2 lists only recent invoices, so the invoice dated 90 days back drops out while
			// the five-day-old one stays.
			string recent = Page(pat, "/Account/Invoices?Mode=2");
			Assert.DoesNotContain(sOld, recent);
			Assert.Contains(sNew, recent);
			// The search text is the unique part of the number, without its three-character "INV"
			// prefix, so only that invoice is found.
			string found = Page(pat, "/Account/InvoiceSearch?Text=" + sOld.Substring(3));
			Assert.Contains(sOld, found);
			Assert.DoesNotContain(sNew, found);

			string invoice = Page(pat, "/Account/Invoice/" + iOld);
			Assert.Contains("Sam Seller", invoice);
			Assert.Contains("Net 30", invoice);
			Assert.Contains("Acme Copiers", invoice);
			// $107.00 equals the 120.50 total less 10 tax and 5.50 freight, plus the discount of
			// 2.
			Assert.Contains("$107.00", invoice);
			Assert.Contains("$10.00", invoice);
			Assert.Contains("$5.50", invoice);
			Assert.Contains("$120.50", invoice);

			// e-automate's agent (stubs/eautomate/agent.py) mails the copy once its task is on.
			using (SmtpSink sink = new SmtpSink())
			{
				// Points the mail server settings at the sink's loopback port, so the sent copy
				// arrives in the sink.
				Sql("SELECT Co_SetRegValue('test', 0, 'Config\\e-info', 'EMailServerName', 'S', '127.0.0.1'), Co_SetRegValue('test', 0, 'Config\\e-info', 'EMailServerPort', 'S', '" + sink.Port + "')");
				// The mailing task must be enabled for the copy to be sent; the finally block
				// deletes it so other tests run without it.
				Sql("INSERT INTO CoTasks (TaskClass, Enabled) VALUES ('AutoTask.clsSendeInfoRequestedInvoices', 1)");
				try
				{
					Assert.Equal("True", pat.Browser.Post("/Account/SendInvoice", "invoiceID", iOld.ToString(), "invoiceNumber", sOld, "docType", "0", "emailAddress", "ap@example.com").Body);
					// Received waits for the mail session to end, so the checks below see the
					// whole message.
					string sMail = sink.Received;
					Assert.Contains("TO:<ap@example.com>", sMail);
					Assert.Contains("Subject: Invoice " + sOld, sMail);
					Assert.Contains("Due now 120.50", sMail);
				}
				finally
				{
					Sql("DELETE FROM CoTasks WHERE TaskClass = 'AutoTask.clsSendeInfoRequestedInvoices'");
				}
			}
		}
		[Fact]
		public void Account_history_shows_each_month_with_its_purchases_payments_and_receipts()
		{
			SignedIn pat = new SignedIn();
			string sNumber = Portal.Unique("INV"), sReceipt = Portal.Unique("R");
			// Fixed dates put the invoice and the receipt in the same month. This lets the month
			// links be matched exactly, and the following month's purchases page must not list the
			// invoice.
			int iInvoice = int.Parse(Sql("INSERT INTO ARInvoices (CustomerID, InvoiceNumber, InvoiceDate, DueDate, PONumber, InvoiceTotal, Balance) VALUES ("
				+ pat.CustomerID + ", '" + sNumber + "', '2026-03-10', '2026-04-09', 'PO-9', 200, 150) RETURNING InvoiceID"));
			int iReceipt = int.Parse(Sql("INSERT INTO ARReceipts (CustomerID, ReceiptNumber, ReceiptDate, Method, CheckNumber, CheckDate, Amount) VALUES ("
				+ pat.CustomerID + ", '" + sReceipt + "', '2026-03-20', 'CHK', '4711', '2026-03-18', 50) RETURNING ReceiptID"));
			// Applying 50 of the receipt to the invoice links the two, so the receipt page lists
			// the invoice and the month's payments link shows 50.
			Sql("INSERT INTO ARReceiptApplications (ReceiptID, InvoiceID, Amount) VALUES (" + iReceipt + ", " + iInvoice + ", 50)");

			string history = Page(pat, "/Account/AccountHistory");
			Assert.Contains("March 2026", history);
			Assert.Contains("href=\"/Account/Purchases?month=3&amp;year=2026\">$200.00", history);
			Assert.Contains("href=\"/Account/Payments?month=3&amp;year=2026\">$50.00", history);
			Assert.Contains(sNumber, Page(pat, "/Account/Purchases?month=3&year=2026"));
			Assert.DoesNotContain(sNumber, Page(pat, "/Account/Purchases?month=4&year=2026"));
			string payments = Page(pat, "/Account/Payments?month=3&year=2026");
			Assert.Contains("/Account/PaymentView/" + iReceipt + "\">" + sReceipt, payments);
			Assert.Contains(SiteHost.Text("ResStrings", "CHECK"), payments);

			string receipt = Page(pat, "/Account/PaymentView/" + iReceipt);
			Assert.Contains("4711", receipt);
			Assert.Contains("/Account/Invoice/" + iInvoice + "\">" + sNumber, receipt);
			Assert.Contains("$50.00", receipt);
			Assert.Contains("Acme Copiers", receipt);
		}

		[Fact]
		public void Account_aging_sums_the_open_documents_by_days_past_due()
		{
			SignedIn pat = new SignedIn();
			int iCurrent = Invoice(pat, Portal.Unique("INV"), 10, 20, 100, 100);
			Invoice(pat, Portal.Unique("INV"), 40, -10, 40, 40);
			Invoice(pat, Portal.Unique("INV"), 150, -120, 7, 7);
			int iCredit = Invoice(pat, Portal.Unique("CM"), 5, 0, -15, -15, "CM");
			string sReceipt = Portal.Unique("R");
			int iReceipt = int.Parse(Sql("INSERT INTO ARReceipts (CustomerID, ReceiptNumber, ReceiptDate, Method, Amount) VALUES ("
				+ pat.CustomerID + ", '" + sReceipt + "', current_date - 40, 'CHK', 60) RETURNING ReceiptID"));
			// Applying 35 of the 60 receipt to the current invoice leaves 85 open on it and 25
			// unapplied. The row then reads 85, 40, -25, 0 and 7, which sums to 107.
			Sql("INSERT INTO ARReceiptApplications (ReceiptID, InvoiceID, Amount) VALUES (" + iReceipt + ", " + iCurrent + ", 35)");

			string aging = Page(pat, "/Account/AccountAging");
			Assert.Contains("<td>$85.00</td><td>$40.00</td><td>$-25.00</td><td>$0.00</td><td>$7.00</td><td>$107.00</td>", aging);
			Assert.Matches("<td>" + sReceipt + "</td>\\s*<td>" + SiteHost.Text("ResStrings", "PAYMENT") + "</td>[^$]*<td>\\$0\\.00</td><td>\\$0\\.00</td><td>\\$-25\\.00</td>"
				+ "<td>\\$0\\.00</td><td>\\$0\\.00</td>\\s*<td>\\$-25\\.00</td>\\s*<td>" + SiteHost.Text("ResStrings", "UNAPPLIED"), aging);
			Assert.Contains("value=\"" + iCurrent + "\"", aging);
			// The credit memo carries no selectable value, so it cannot be picked for payment.
			Assert.DoesNotContain("value=\"" + iCredit + "\"", aging);
			Assert.Contains("/Account/AgingPayment", aging);

			// Scheduling a payment for the current invoice returns the payment's id. Afterwards,
			// the aging page links to editing that payment and the invoice is no longer
			// selectable.
			int iPayment = int.Parse(pat.Browser.Post("/Account/PaymentSchedule", "PaymentID", "0", "PaymentMethodID", Visa(pat).ToString(),
				"InvoiceIDs", iCurrent.ToString(), "PaymentDate", DateTime.Today.ToString("yyyy-MM-dd")).Body);
			aging = Page(pat, "/Account/AccountAging");
			Assert.Contains("/Account/PaymentEditAging/" + iPayment, aging);
			Assert.DoesNotContain("value=\"" + iCurrent + "\"", aging);
			// The edit page opened from aging links back to the aging page.
			Assert.Contains("href=\"/Account/AccountAging\"", Page(pat, "/Account/PaymentEditAging/" + iPayment));
		}

		[Fact]
		public void Invoices_are_paid_by_a_scheduled_payment_that_is_changed_and_cancelled_or_by_a_card_for_this_payment_only()
		{
			SignedIn pat = new SignedIn();
			int iVisa = Visa(pat);
			int iA = Invoice(pat, Portal.Unique("INV"), 5, 20, 100, 100), iB = Invoice(pat, Portal.Unique("INV"), 5, 10, 50, 50);
			string sDate = DateTime.Today.AddDays(5).ToString("yyyy-MM-dd");

			// The invoices of 100 and 50 add up to the $150.00 offered, and both ids travel
			// together in one hidden field.
			string add = Page(pat, "/Account/RecentInvoicesPayment?ids=" + iA + "," + iB);
			Assert.Contains("$150.00", add);
			Assert.Contains("<option value=\"" + iVisa + "\">Office Visa", add);
			Assert.Contains("name=\"InvoiceIDs\" value=\"" + iA + "," + iB + "\"", add);

			Response scheduled = pat.Browser.Post("/Account/PaymentSchedule", "PaymentID", "0", "PaymentMethodID", iVisa.ToString(), "InvoiceIDs", iA + "," + iB, "PaymentDate", sDate);
			int iPayment = int.Parse(scheduled.Body);
			Assert.True(iPayment > 0);
			SignedIn lee = new SignedIn();
			// A different customer posting this card's id gets -1, so one customer's payment
			// method cannot pay another customer's invoice.
			Assert.Equal("-1", lee.Browser.Post("/Account/PaymentSchedule", "PaymentID", "0", "PaymentMethodID", iVisa.ToString(),
				"InvoiceIDs", Invoice(lee, Portal.Unique("INV"), 5, 20, 10, 10).ToString(), "PaymentDate", sDate).Body);
			string recent = Page(pat, "/Account/Invoices?Mode=2");
			Assert.Contains("/Account/PaymentEditRecentInvoices/" + iPayment, recent);
			Assert.DoesNotContain("value=\"" + iA + "\"", recent);

			string edit = Page(pat, "/Account/PaymentEditRecentInvoices/" + iPayment);
			// The payment number is shown zero-padded to at least five digits.
			Assert.Contains(iPayment.ToString("00000"), edit);
			Assert.Contains("x1111 - Office Visa", edit);
			Assert.Contains("$150.00", edit);
			SignedIn other = new SignedIn();
			// Another customer sees the payment page without the card, and that customer's cancel
			// post leaves the status at P.
			Assert.DoesNotContain("Office Visa", Page(other, "/Account/PaymentEditRecentInvoices/" + iPayment));
			other.Browser.Post("/Account/PaymentCancel/" + iPayment);
			Assert.Equal("P", Sql("SELECT Status FROM ARChargeAccountTransactions WHERE ChargeAccountTransactionID = " + iPayment));
			// Rescheduling with the existing id marks the old payment C and creates a new one for
			// invoice A alone, for 100.
			int iChanged = int.Parse(pat.Browser.Post("/Account/PaymentSchedule", "PaymentID", iPayment.ToString(), "PaymentMethodID", iVisa.ToString(), "InvoiceIDs", iA.ToString(), "PaymentDate", sDate).Body);
			Assert.Equal("C", Sql("SELECT Status FROM ARChargeAccountTransactions WHERE ChargeAccountTransactionID = " + iPayment));
			Assert.Equal("100.0000", Sql("SELECT Amount FROM ARChargeAccountTransactions WHERE ChargeAccountTransactionID = " + iChanged));
			Vault(1);
			string sEdit = "/Account/PaymentEditRecentInvoices/" + iChanged;
			// With a vault provider set, the edit page's script copies the date into the one-time
			// form and cancels the scheduled payment before the card is taken.
			Assert.Matches("OneTimePaymentDate'\\)\\.value = date\\.value;\\s*fetch\\('/Account/PaymentCancel/" + iChanged + "'", Page(pat, sEdit));
			Assert.Equal("True", pat.Browser.Post("/Account/PaymentCancel/" + iChanged).Body);
			// Cancelling frees invoice A, so it is selectable again.
			Assert.Contains("value=\"" + iA + "\"", Page(pat, "/Account/Invoices?Mode=2"));

			// SaveMethod 0 pays invoice A's 100 once by card without saving the card, starting
			// from the edit page.
			string sDone = CardThroughVault(pat, sEdit, "SaveMethod", "0", "OneTimePaymentAmount", "100",
				"PaymentInvoiceIDs", iA.ToString(), "PaymentDate", sDate, "NameOnAccount", "Pat Lee", "Address", "1 Main Street", "City", "Springfield",
				"State", "IL", "Zip", "12345", "Phone", "555-1234", "Nickname", "", "AccountTypeID", "0");
			Assert.StartsWith("/Account/PaymentAddSucess/", sDone);
			string success = Page(pat, sDone);
			Assert.Contains(SiteHost.Text("ResStrings", "SUCCESS"), success);
			Assert.Contains("$100.00", success);
			// The new payment's id is the last path segment of the success URL.
			string sOneTime = sDone.Substring(sDone.LastIndexOf('/') + 1);
			// Exactly one pending transaction covers invoice A: the one-time payment for 100, with
			// no saved charge account behind it.
			Assert.Equal(sOneTime + " 100.0000 true", Sql("SELECT string_agg(t.ChargeAccountTransactionID || ' ' || t.Amount || ' ' || (t.ChargeAccountID IS NULL), ',') "
				+ "FROM ARChargeAccountTransactions t JOIN ARChargeAccountTransactionDetails d ON d.ChargeAccountTransactionID = t.ChargeAccountTransactionID "
				+ "WHERE t.Status = 'P' AND d.InvoiceID = " + iA));
			Assert.DoesNotContain("/Account/PaymentEditRecentInvoices/" + sOneTime, Page(pat, "/Account/Invoices?Mode=2"));
		}

		/// <summary>Inside the site's domain: whether a card given to PaymentMethod.Create (cards go through the vault's page) is called created.</summary>
		public static bool CardCreated(int iContactID, int iCustomerID)
		{
			// Logs the given contact in within the site's domain and tries to create a card
			// directly. The context and connection are cleared afterwards, whatever the outcome.
			Portal.LoggedIn(iContactID, iCustomerID);
			try
			{
				return new DaltaVik.CustomerUI.Models.PaymentMethod { AccountTypeID = 2, Nickname = "Travel card", NameOnAccount = "Pat Lee" }.Create();
			}
			finally
			{
				HttpContext.Current = null;
				DG.DB.Connection.CloseConnection();
			}
		}

		[Theory]
		[InlineData(1)]
		[InlineData(6)]
		public void Payment_methods_are_added_through_the_vault_listed_changed_and_deleted(int iProvider)
		{
			SignedIn pat = new SignedIn();
			Vault(iProvider);
			// A bank account is added by a plain post, which returns its new id.
			int iBank = int.Parse(pat.Browser.Post("/Account/MethodAdd", "AccountTypeID", "6", "AccountType", "CHECKING", "AccountNumber", "000123456789",
				"RoutingNumber", "021000021", "Nickname", "Payroll", "NameOnAccount", "Pat Lee", "Address", "1 Main Street", "City", "Springfield",
				"State", "IL", "Zip", "12345", "Phone", "555-1234").Body);
			Assert.True(iBank > 0);
			// Run in the site's domain with this customer's ids, the direct card creation must
			// report failure.
			Assert.False((bool)SiteHost.Call(typeof(AccountTests), "CardCreated", pat.ContactID, pat.CustomerID));
			string manage = Page(pat, "/Account/MethodsManage");
			Assert.Contains("Payroll", manage);
			Assert.Contains("x6789", manage);
			Assert.Contains("id=\"card\"", manage);
			string json = Page(pat, "/Account/PaymentMethod/" + iBank);
			Assert.Contains("\"Nickname\":\"Payroll\"", json);
			Assert.Contains("\"AccountTypeID\":6", json);

			Assert.Equal("True", pat.Browser.Post("/Account/MethodUpdate", "AccountID", iBank.ToString(), "Nickname", "Operating", "NameOnAccount", "Pat Lee",
				"Address", "2 Oak Ave", "City", "Springfield", "State", "IL", "Zip", "12345", "Phone", "555-1234").Body);
			// A different customer updating this account gets False, and the nickname stays
			// Operating.
			Assert.Equal("False", new SignedIn().Browser.Post("/Account/MethodUpdate", "AccountID", iBank.ToString(), "Nickname", "Savings", "NameOnAccount", "Lee",
				"Address", "2 Oak Ave", "City", "Springfield", "State", "IL", "Zip", "12345", "Phone", "555-1234").Body);
			Assert.Contains("Operating", Page(pat, "/Account/MethodsManage"));

			// A card saved through the vault returns to the methods page with the new account id
			// in accID.
			string sBack = CardThroughVault(pat, "/Account/MethodsManage", "SaveMethod", "1", "Nickname", "Travel card", "NameOnAccount", "Pat Lee",
				"Address", "1 Main Street", "City", "Springfield", "State", "IL", "Zip", "12345", "Phone", "555-1234", "AccountTypeID", "0");
			Assert.StartsWith("/Account/MethodsManage?accID=", sBack);
			// A referring page on another host still brings the browser back to the local methods
			// page.
			Assert.StartsWith("/Account/MethodsManage?accID=", CardThroughVault(pat, "http://example.com/Account/MethodsManage", "SaveMethod", "1", "Nickname", "Away card",
				"NameOnAccount", "Pat Lee", "Address", "1 Main Street", "City", "Springfield", "State", "IL", "Zip", "12345", "Phone", "555-1234", "AccountTypeID", "0"));
			// The card id is everything after the first '=' of the accID query.
			string sCard = sBack.Substring(sBack.IndexOf('=') + 1);
			// a card's new expiry month is kept to its last day, also where the server writes dates day first
			SiteHost.Call(typeof(SiteData), "ServerCulture", "en-GB");
			try
			{
				// Under a day-first server culture, an expiry of the 15th must still be stored as
				// the last day of its month, as the check after the finally block shows.
				Assert.Equal("True", pat.Browser.Post("/Account/MethodUpdate", "AccountID", sCard, "Nickname", "Travel card", "NameOnAccount", "Pat Lee",
					"Address", "1 Main Street", "City", "Springfield", "State", "IL", "Zip", "12345", "Phone", "555-1234", "ExpiresOn", "2031-03-15").Body);
			}
			finally
			{
				// The culture is reset in finally so later tests run with the default.
				SiteHost.Call(typeof(SiteData), "ServerCulture", "");
			}
			Assert.Equal("2031-03-31", Sql("SELECT to_char(ExpDate, 'YYYY-MM-DD') FROM ARChargeAccounts WHERE ChargeAccountID = " + sCard));
			// With no Referer header at all, the browser still comes back to the methods page.
			Assert.StartsWith("/Account/MethodsManage", CardThroughVault(pat, null, "SaveMethod", "1", "Nickname", "Spare card", "NameOnAccount", "Pat Lee",
				"Address", "1 Main Street", "City", "Springfield", "State", "IL", "Zip", "12345", "Phone", "555-1234", "AccountTypeID", "0"));
			manage = Page(pat, "/Account/MethodsManage");
			Assert.Contains("Travel card", manage);
			Assert.Contains("Spare card", manage);
			Assert.Contains("x1111", manage);

			// Deleting the bank account removes its nickname from the page.
			Assert.Equal("True", pat.Browser.Post("/Account/MethodDelete/" + iBank).Body);
			Assert.DoesNotContain("Operating", Page(pat, "/Account/MethodsManage"));
		}

		[Fact]
		public void Pay_all_offers_the_unscheduled_invoices_with_the_method_just_added_and_no_credit_memo()
		{
			SignedIn pat = new SignedIn();
			int iVisa = Visa(pat), iOther = Visa(pat);
			int iOpen = Invoice(pat, Portal.Unique("INV"), 5, 20, 100, 100), iTaken = Invoice(pat, Portal.Unique("INV"), 5, 20, 30, 30);
			int iCredit = Invoice(pat, Portal.Unique("CM"), 5, 20, -15, -15, "CM");
			// The second invoice is scheduled first, so only the open invoice should be offered.
			// Passing accID preselects the second card.
			Assert.True(int.Parse(pat.Browser.Post("/Account/PaymentSchedule", "PaymentID", "0", "PaymentMethodID", iVisa.ToString(), "InvoiceIDs", iTaken.ToString(),
				"PaymentDate", DateTime.Today.ToString("yyyy-MM-dd")).Body) > 0);

			string all = Page(pat, "/Account/PaymentAll?accID=" + iOther);
			Assert.Contains("name=\"InvoiceIDs\" value=\"" + iOpen + "\"", all);
			Assert.Contains("<option value=\"" + iOther + "\" selected=\"selected\">", all);
			// The credit memo gets no invoice link on the pay-all page.
			Assert.DoesNotContain("/Account/Invoice/" + iCredit + "\"", all);
		}

		[Fact]
		public void A_payment_may_be_dated_up_to_the_first_due_date_or_today_when_one_is_past_due()
		{
			SignedIn pat = new SignedIn();
			int iSoon = Invoice(pat, Portal.Unique("INV"), 5, 12, 10, 10), iLater = Invoice(pat, Portal.Unique("INV"), 5, 30, 10, 10);
			int iLate = Invoice(pat, Portal.Unique("INV"), 50, -20, 10, 10);
			string sToday = DateTime.Today.ToString("yyyy-MM-dd");

			string future = Page(pat, "/Account/AllInvoicesPayment?ids=" + iSoon + "," + iLater);
			// With every due date still ahead, the date defaults to tomorrow and may range from
			// today to the earliest due date, 12 days out. With one invoice past due, the default,
			// min and max are all today.
			Assert.Contains("value=\"" + DateTime.Today.AddDays(1).ToString("yyyy-MM-dd") + "\" min=\"" + sToday + "\" max=\"" + DateTime.Today.AddDays(12).ToString("yyyy-MM-dd") + "\"", future);
			string late = Page(pat, "/Account/AllInvoicesPayment?ids=" + iLater + "," + iLate);
			Assert.Contains("value=\"" + sToday + "\" min=\"" + sToday + "\" max=\"" + sToday + "\"", late);
		}

		[Fact]
		public void Card_functions_show_only_with_a_vault_provider_set_and_not_disabled()
		{
			SignedIn pat = new SignedIn();
			int iInvoice = Invoice(pat, Portal.Unique("INV"), 5, 20, 10, 10);
			try
			{
				// Provider 0 hides the card, bank and one-time options.
				Vault(0);
				string manage = Page(pat, "/Account/MethodsManage");
				Assert.DoesNotContain("id=\"card\"", manage);
				Assert.DoesNotContain("id=\"bank\"", manage);
				Assert.DoesNotContain("id=\"oneTime\"", Page(pat, "/Account/AllInvoicesPayment?ids=" + iInvoice));
				Vault(1);
				// With both providers disabled, the card option is hidden even though provider 1
				// is set. Disabling only 6 leaves provider 1's one-time option shown.
				DisabledVaultProviders("6, 1");
				Assert.DoesNotContain("id=\"card\"", Page(pat, "/Account/MethodsManage"));
				DisabledVaultProviders("6");
				Assert.Contains("id=\"oneTime\"", Page(pat, "/Account/AllInvoicesPayment?ids=" + iInvoice));
			}
			finally
			{
				// Reset in finally so other tests see no disabled providers and no provider.
				DisabledVaultProviders("");
				Vault(0);
			}
		}

		[Fact]
		public void With_several_currencies_the_customers_invoices_show_in_the_customers_currency()
		{
			// The currency has no minor units, so 1250 prints with a thousands separator and no
			// decimals.
			Sql("INSERT INTO CoCurrencies (CurrencyID, Currency, Symbol, MinorUnits) VALUES (2, 'JPY', '¥', 0) ON CONFLICT DO NOTHING");
			try
			{
				SignedIn pat = new SignedIn();
				Sql("UPDATE ARCustomers SET CurrencyID = 2 WHERE CustomerID = " + pat.CustomerID);
				int iInvoice = Invoice(pat, Portal.Unique("INV"), 5, 20, 1250, 1250);
				// Pages are HTML-decoded before matching because the symbol may be written as an
				// entity.
				Assert.Contains("<td>¥1,250</td>", HttpUtility.HtmlDecode(Page(pat, "/Account/Invoices?Mode=1")));
				Assert.Contains("¥1,250", HttpUtility.HtmlDecode(Page(pat, "/Account/Invoice/" + iInvoice)));
			}
			finally
			{
				// Removed in finally so other tests do not see a second currency.
				Sql("DELETE FROM CoCurrencies WHERE CurrencyID = 2");
			}
		}
	}
}
