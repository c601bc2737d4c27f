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
		private static string Sql(string sSQL)
		{
			return (string)SiteHost.Call(typeof(SiteData), "Sql", sSQL);
		}

		/// <summary>An invoice of the customer dated days ago, due in days (negative: past due); gives its id.</summary>
		private static int Invoice(SignedIn pat, string sNumber, int iDatedDaysAgo, int iDueInDays, double dTotal, double dBalance, string sType = "I")
		{
			return int.Parse(Sql("INSERT INTO ARInvoices (CustomerID, InvoiceNumber, Type, InvoiceDate, DueDate, PONumber, InvoiceTotal, Balance) VALUES ("
				+ pat.CustomerID + ", '" + sNumber + "', '" + sType + "', current_date - " + iDatedDaysAgo + ", current_date + " + iDueInDays
				+ ", 'PO-" + sNumber + "', " + dTotal + ", " + dBalance + ") RETURNING InvoiceID"));
		}

		private static int Visa(SignedIn pat)
		{
			return int.Parse(Sql("INSERT INTO ARChargeAccounts (CustomerID, ChargeAccountTypeID, Name, AccountNumber, ExpDate, Nickname, CCVaultID) VALUES ("
				+ pat.CustomerID + ", 2, 'Pat Lee', 'XXXXXXXXXXXX1111', '2030-12-31', 'Office Visa', 1) RETURNING ChargeAccountID"));
		}

		private static string Page(SignedIn pat, string sUrl)
		{
			Response r = pat.Browser.Get(sUrl);
			Assert.True(r.Status == 200, sUrl + ": " + r.Status + " " + r.Header("Location") + r.Body);
			return r.Body;
		}

		[Fact]
		public void Invoices_list_all_or_the_last_30_days_are_found_by_text_and_open_with_their_totals()
		{
			SignedIn pat = new SignedIn();
			string sOld = Portal.Unique("INV"), sNew = Portal.Unique("INV");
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
			string recent = Page(pat, "/Account/Invoices?Mode=2");
			Assert.DoesNotContain(sOld, recent);
			Assert.Contains(sNew, recent);
			string found = Page(pat, "/Account/InvoiceSearch?Text=" + sOld.Substring(3));
			Assert.Contains(sOld, found);
			Assert.DoesNotContain(sNew, found);

			string invoice = Page(pat, "/Account/Invoice/" + iOld);
			Assert.Contains("Sam Seller", invoice);
			Assert.Contains("Net 30", invoice);
			Assert.Contains("Acme Copiers", invoice);
			Assert.Contains("$107.00", invoice);
			Assert.Contains("$10.00", invoice);
			Assert.Contains("$5.50", invoice);
			Assert.Contains("$120.50", invoice);
		}
	}
}
