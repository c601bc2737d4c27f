/*
 * Drives Processor's card and bank-account jobs for the two vault systems, Element and Sage,
 * against a local payment service, and checks what each job writes back into its CCObject. For
 * opens one shared database connection on first use, seeds the PAYTEST gateway settings and builds
 * a new Processor on every call. Dispose clears HttpContext.Current and closes that connection
 * after each test. VaultCard plays the browser: it fakes the portal request, lets RedirectToVault
 * write a redirect or a self-posting form, and fills the hosted card form through Submit. It then
 * fakes the return request that ProcessVaultResponse reads. Most tests start from a vaulted card
 * or bank account and chain ProcessCard calls on the same object.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using DG.CCP.W;
using DG.DB;
using Xunit;
using VS = DG.CCP.W.Processor.enmVaultSystems;

namespace Tests.Payments
{
	/// <summary>
	/// Processor's jobs as the portal calls them, for Element (1) and Sage (6), against the payment stand-in
	/// (stubs/payments/payments.py, started by test.sh) and the gateway settings in CoSystem's CoCompanyRegValues.
	/// </summary>
	public class ProcessorTests : IDisposable
	{
		private const string Company = "PAYTEST";
		private const string ReturnUrl = "http://127.0.0.1/Account/MethodCCAddComplete?inv=&date=";
		/// <summary>
		/// The expiry falls on the first of a month because vaulted expiries are read back and
		/// compared exactly; it is two years ahead so it never lapses.
		/// </summary>
		private static readonly DateTime CardExpiry = new DateTime(DateTime.Today.Year + 2, 12, 1);

		/// <summary>
		/// Running Portal's static constructor here makes its System.Web setup take effect even
		/// when these tests run before any einfo test.
		/// </summary>
		static ProcessorTests()
		{
			// System.Web outside a host, as the einfo tests set it up.
			System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Tests.Einfo.Portal).TypeHandle);
		}

		public void Dispose()
		{
			// Clearing the context keeps a request set by Request from carrying over into the next
			// test on the same thread.
			HttpContext.Current = null;
			Connection.CloseConnection();
		}

		/// <summary>The processor as the portal builds it, on a connection to the database replacement holding the settings.</summary>
		private static Processor For(CCObject cc, VS vs)
		{
			// The settings are inserted only when the connection is first opened. ON CONFLICT DO
			// NOTHING leaves rows from an earlier run in place, so a rerun does not fail.
			if (!Connection.IsOpen())
			{
				var db = Tests.Einfo.Portal.Db;
				Connection.OpenConnection(db["DB_HOST"] + "," + db["DB_PORT"], db["DB_COMPANY"], db["DB_USER"], db["DB_PASSWORD"], "Tests");
				Connection.ExecuteSQLString(new SQLString("INSERT INTO CoSystem..CoCompanyRegValues (Name, Value) VALUES " +
					"('PAYTEST_ElementPSAccountID', '1047321'), ('PAYTEST_ElementPSAccountToken', 'A7C2E9D41B'), " +
					"('PAYTEST_ElementPSAcceptorID', '3928907'), ('PAYTEST_ElementPSTerminalID', '01'), " +
					"('PAYTEST_SageMerchantID', '417227771521'), ('PAYTEST_SageMerchantKey', 'I5T2R2K6V1Q3'), " +
					"('PAYTEST_SageOriginatorID', '1234567890'), ('PAYTEST_SageEIN', '12-3456789') ON CONFLICT (Name) DO NOTHING"));
			}
			// The company name matches the PAYTEST_ prefix of the settings inserted above.
			return new Processor(cc, vs, Company);
		}

		private static CCObject Holder()
		{
			return new CCObject { CustomerName = "Acme Copiers", NameOnAccount = "Dana J Smith", Address = "12 Main St\nSuite 4", City = "Springfield", State = "IL", Zip = "62701", Phone = "2175550100" };
		}

		/// <summary>A request of the portal: HttpContext.Current, with the response written to output.</summary>
		private static HttpContext Request(string url, TextWriter output = null)
		{
			// HttpRequest takes the path and the query separately, so the URL is split at the
			// first '?'. A URL without one gets an empty query.
			int q = url.IndexOf('?');
			// When an output writer is given, the response is written into it, so a caller can
			// read a page that the code writes instead of redirecting.
			HttpContext.Current = new HttpContext(new HttpRequest("", q < 0 ? url : url.Substring(0, q), q < 0 ? "" : url.Substring(q + 1)), new HttpResponse(output ?? new StringWriter()));
			return HttpContext.Current;
		}

		/// <summary>What the browser does on a page's form: posts its hidden fields and the given ones; returns the redirect or the page.</summary>
		internal static string Submit(string page, string pageUrl, params string[] fields)
		{
			var values = new NameValueCollection();
			// A hidden input is picked up only when type, name and value appear in that order,
			// each quoted with single or double quotes.
			foreach (Match m in Regex.Matches(page, "<input type=['\"]hidden['\"] name=['\"]([^'\"]*)['\"][^>]*?value=['\"]([^'\"]*)['\"]"))
				values[m.Groups[1].Value] = HttpUtility.HtmlDecode(m.Groups[2].Value);
			// The extra fields come as name and value pairs and overwrite any hidden field of the
			// same name. An odd count throws when the last value is indexed.
			for (int i = 0; i < fields.Length; i += 2)
				values[fields[i]] = fields[i + 1];
			// The action is resolved against pageUrl, so a relative action posts to the page's own
			// host. Without a form tag, the action is empty and the post goes to pageUrl itself.
			string action = HttpUtility.HtmlDecode(Regex.Match(page, "<form[^>]*action=['\"]([^'\"]*)['\"]").Groups[1].Value);
			var post = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(pageUrl), action));
			post.Method = "POST";
			// Redirects are not followed, so the Location header, which carries the return URL and
			// the vault's answer, can be handed back to the caller.
			post.AllowAutoRedirect = false;
			post.ContentType = "application/x-www-form-urlencoded";
			byte[] body = Encoding.UTF8.GetBytes(string.Join("&", values.AllKeys.Select(k => k + "=" + HttpUtility.UrlEncode(values[k]))));
			using (Stream s = post.GetRequestStream())
				s.Write(body, 0, body.Length);
			using (var reply = (HttpWebResponse)post.GetResponse())
				return reply.Headers["Location"] ?? new StreamReader(reply.GetResponseStream()).ReadToEnd();
		}

		/// <summary>Job 1 as the portal runs it: redirect to the vault, the card typed on its hosted page, the vault's response processed.</summary>
		private static CCObject VaultCard(VS vs, bool keep, double amount = 0, Func<string, string> edit = null, bool processed = true)
		{
			CCObject cc = Holder();
			cc.Amount = amount;
			var output = new StringWriter();
			// RedirectToVault works on HttpContext.Current, so this fake request must be in place
			// before it runs.
			HttpContext redirect = Request("http://127.0.0.1/Account/MethodCCAdd", output);
			For(cc, vs).RedirectToVault(ReturnUrl + "&save=" + (keep ? "1" : "0"), keep);
			string page, pageUrl;
			// Element answers with an HTTP redirect to its hosted page, carrying a 36-character
			// setup id. Sage instead writes a page whose form posts to the hosted page, and that
			// form is submitted first to reach the card entry page.
			if (vs == VS.Element)
			{
				pageUrl = redirect.Response.RedirectLocation;
				Assert.Matches("^http://127.0.0.1:[0-9]+/element/hosted\\?TransactionSetupID=[0-9A-F-]{36}$", pageUrl);
				page = new WebClient().DownloadString(pageUrl);
			}
			else
			{
				// Flush pushes the written page into output before the output is searched.
				redirect.Response.Flush();
				pageUrl = Regex.Match(output.ToString(), "action='([^']*)'").Groups[1].Value;
				Assert.Matches("^http://127.0.0.1:[0-9]+/sage/hosted$", pageUrl);
				// The XML request travels HTML-attribute-encoded in the form. A kept card must ask
				// for CREATE, and a one-time card for the transaction type shown.
				Assert.Contains(HttpUtility.HtmlAttributeEncode(keep ? "<Service>CREATE</Service>" : "<TransactionType>12</TransactionType>"), output.ToString());
				page = Submit(output.ToString(), pageUrl);
			}
			string back = Submit(page, pageUrl, "CardholderName", "Dana J Smith", "CardNumber", "4111 1111 1111 1111",
				"ExpirationMonth", CardExpiry.ToString("MM"), "ExpirationYear", CardExpiry.ToString("yyyy"), "CVV", "123");
			// The hosted page must send the browser back to the portal's return URL, which carries
			// the save flag, with the vault's answer appended.
			Assert.StartsWith(ReturnUrl + "&save=", back);
			// The optional edit callback lets a test change the returned query before the portal
			// reads it.
			Request(edit == null ? back : edit(back));
			// ProcessVaultResponse receives the negation of keep, and its result must equal
			// processed. If it does not, the failure shows the processor's ResultMessage.
			Assert.True(For(cc, vs).ProcessVaultResponse(!keep) == processed, cc.ResultMessage);
			// Cleared so the next call to For or Request starts without this return request.
			HttpContext.Current = null;
			return cc;
		}

		private static CCObject BankAccount(VS vs)
		{
			CCObject cc = Holder();
			cc.RoutingNumber = "021000021";
			Assert.True(For(cc, vs).AddBankingAccount("000123456789", true), cc.ResultMessage);
			return cc;
		}

		private static bool Process(CCObject cc, VS vs, enmTransType type, double amount)
		{
			cc.TransType = type;
			cc.Amount = amount;
			// The invoice reference is built from the transaction type; for example,
			// CreditCardSale gives "INV-CreditCardSale".
			return For(cc, vs).ProcessCard("INV-" + type);
		}

		[Theory]
		[InlineData(VS.Element)]
		[InlineData(VS.Sage)]
		public void VaultCard_kept_fills_token_number_expiry_and_brand(VS vs)
		{
			CCObject cc = VaultCard(vs, true);
			Assert.NotEqual("", cc.PaymentAccountID);
			Assert.EndsWith("1111", cc.MaskedCardNumber);
			Assert.Equal(CardExpiry, cc.ExpDate);
			Assert.Equal((int)enmChargeAccountType.VISA, cc.ChargeAccountTypeID);
		}

		[Theory]
		[InlineData(VS.Element)]
		[InlineData(VS.Sage)]
		public void VaultCard_one_time_fills_the_authorized_transaction(VS vs)
		{
			CCObject cc = VaultCard(vs, false, 25.5);
			Assert.NotEqual("", cc.TransactionNumber);
			Assert.Equal("", cc.PaymentAccountID);
			Assert.EndsWith("1111", cc.MaskedCardNumber);
			Assert.Equal((int)enmChargeAccountType.VISA, cc.ChargeAccountTypeID);
			Assert.Equal(25.5, cc.Amount);
		}

		[Fact]
		public void VaultCard_one_time_on_Element_takes_the_gateways_answer_not_the_return_urls()
		{
			// Changing ApprovedAmount in the return URL leaves the amount at 25.5, so the amount
			// comes from the gateway. With ExpressResponseCode=0 removed, processing must report
			// failure.
			Assert.Equal(25.5, VaultCard(VS.Element, false, 25.5, back => back.Replace("ApprovedAmount=25.50", "ApprovedAmount=1.00")).Amount);
			VaultCard(VS.Element, false, 25.5, back => Regex.Replace(back, "ExpressResponseCode=0&?", ""), false);
		}

		[Theory]
		[InlineData(VS.Element)]
		[InlineData(VS.Sage)]
		public void AddBankingAccount_keeps_the_account(VS vs)
		{
			CCObject cc = BankAccount(vs);
			Assert.NotEqual("", cc.PaymentAccountID);
			Assert.EndsWith("6789", cc.MaskedCardNumber);
			Assert.Equal((int)enmChargeAccountType.CHECKING, cc.ChargeAccountTypeID);
		}

		[Theory]
		[InlineData(VS.Element, true)]
		[InlineData(VS.Sage, false)]
		public void UpdateBankingAccount_updates_the_vaulted_account_where_the_gateway_can(VS vs, bool updates)
		{
			CCObject cc = BankAccount(vs);
			cc.NameOnAccount = "Dana Smith-Jones";
			cc.ChargeAccountTypeID = (int)enmChargeAccountType.SAVINGS;
			// Element updates the vaulted account and returns true, while Sage returns false for
			// the same change.
			Assert.Equal(updates, For(cc, vs).UpdateBankingAccount());
		}

		[Theory]
		[InlineData(VS.Element)]
		[InlineData(VS.Sage)]
		public void UpdateCard_changes_the_vaulted_expiry(VS vs)
		{
			CCObject cc = VaultCard(vs, true);
			cc.ExpDate = new DateTime(DateTime.Today.Year + 4, 6, 30);
			Assert.True(For(cc, vs).UpdateCard(), cc.ResultMessage);
			var read = new CCObject { PaymentAccountID = cc.PaymentAccountID };
			Assert.True(For(read, vs).GetCardData(), read.ResultMessage);
			// An expiry set to the 30th is read back as the 1st of the same month, so the vault
			// keeps only the month and year.
			Assert.Equal(new DateTime(DateTime.Today.Year + 4, 6, 1), read.ExpDate);
		}

		[Theory]
		[InlineData(VS.Element)]
		[InlineData(VS.Sage)]
		public void DeleteCard_removes_it_from_the_vault(VS vs)
		{
			CCObject cc = VaultCard(vs, true);
			Assert.True(For(cc, vs).DeleteCard());
			// After deletion, reading the same token must fail.
			Assert.False(For(new CCObject { PaymentAccountID = cc.PaymentAccountID }, vs).GetCardData());
		}

		[Theory]
		[InlineData(VS.Element)]
		[InlineData(VS.Sage)]
		public void GetCardData_reads_the_vaulted_card(VS vs)
		{
			string token = VaultCard(vs, true).PaymentAccountID;
			var cc = new CCObject { PaymentAccountID = token };
			Assert.True(For(cc, vs).GetCardData(), cc.ResultMessage);
			Assert.EndsWith("1111", cc.MaskedCardNumber);
			Assert.Equal(CardExpiry, cc.ExpDate);
			Assert.Equal((int)enmChargeAccountType.VISA, cc.ChargeAccountTypeID);
		}

		[Theory]
		[InlineData(VS.Element)]
		[InlineData(VS.Sage)]
		public void GetCardDataFromTransaction_reads_the_card_of_a_transaction(VS vs)
		{
			// A one-time authorization of 40 yields a transaction number but no token, so the card
			// data can come only from the transaction.
			var cc = new CCObject { TransactionNumber = VaultCard(vs, false, 40).TransactionNumber };
			Assert.True(For(cc, vs).GetCardDataFromTransaction(), cc.ResultMessage);
			Assert.EndsWith("1111", cc.MaskedCardNumber);
			Assert.Equal((int)enmChargeAccountType.VISA, cc.ChargeAccountTypeID);
		}

		[Theory]
		[InlineData(VS.Element)]
		[InlineData(VS.Sage)]
		public void ProcessCard_charges_a_vaulted_card(VS vs)
		{
			CCObject cc = VaultCard(vs, true);
			Assert.True(Process(cc, vs, enmTransType.CreditCardSale, 120.75), cc.ResultMessage);
			Assert.NotEqual("", cc.TransactionNumber);
			Assert.Equal(enmChargeType.eProcessCardByPaymentAccountID, cc.ChargeType);
		}

		[Theory]
		[InlineData(VS.Element)]
		[InlineData(VS.Sage)]
		public void ProcessCard_authorizes_a_vaulted_card_then_charges_the_authorization(VS vs)
		{
			CCObject cc = VaultCard(vs, true);
			Assert.True(Process(cc, vs, enmTransType.CreditCardAuthorization, 80), cc.ResultMessage);
			Assert.Equal(enmChargeType.eAuthorizeCardByPaymentAccountID, cc.ChargeType);
			Assert.NotEqual("", cc.AuthorizationNumber);
			// DelayedAuthorization makes the next sale charge the authorization held on the object
			// rather than the token, as the ChargeType assertion that follows shows.
			cc.DelayedAuthorization = true;
			Assert.True(Process(cc, vs, enmTransType.CreditCardSale, 80), cc.ResultMessage);
			Assert.Equal(enmChargeType.eProcessCardByTransactionID, cc.ChargeType);
		}

		[Theory]
		[InlineData(VS.Element)]
		[InlineData(VS.Sage)]
		public void ProcessCard_credits_a_vaulted_card(VS vs)
		{
			CCObject cc = VaultCard(vs, true);
			Assert.True(Process(cc, vs, enmTransType.CreditCardCredit, 15), cc.ResultMessage);
			Assert.NotEqual("", cc.TransactionNumber);
			Assert.Equal(enmChargeType.eCreditCardByPaymentAccountID, cc.ChargeType);
		}

		[Theory]
		[InlineData(VS.Element, enmTransType.CreditCardCredit, enmChargeType.eCreditCardByTransactionID)]
		[InlineData(VS.Sage, enmTransType.CreditCardCredit, enmChargeType.eCreditCardByTransactionID)]
		[InlineData(VS.Element, enmTransType.CreditCardReversal, enmChargeType.eReverseCardCharge)]
		[InlineData(VS.Sage, enmTransType.CreditCardReversal, enmChargeType.eReverseCardCharge)]
		public void ProcessCard_credits_or_reverses_a_charge_by_its_transaction(VS vs, enmTransType type, enmChargeType charge)
		{
			CCObject cc = VaultCard(vs, true);
			Assert.True(Process(cc, vs, enmTransType.CreditCardSale, 60), cc.ResultMessage);
			string sale = cc.TransactionNumber;
			// This runs on the object that still holds the sale's transaction number, so the
			// credit or reversal targets that sale and gets a new transaction number.
			Assert.True(Process(cc, vs, type, 60), cc.ResultMessage);
			Assert.Equal(charge, cc.ChargeType);
			Assert.NotEqual(sale, cc.TransactionNumber);
		}

		[Theory]
		[InlineData(VS.Element)]
		[InlineData(VS.Sage)]
		public void ProcessCard_charges_and_reverses_a_bank_account(VS vs)
		{
			CCObject cc = BankAccount(vs);
			Assert.True(Process(cc, vs, enmTransType.CreditCardSale, 300), cc.ResultMessage);
			Assert.Equal(enmChargeType.eProcessACHByPaymentAccountID, cc.ChargeType);
			// The reversal runs on the object holding the ACH sale's transaction and is reported
			// as an ACH reversal.
			Assert.True(Process(cc, vs, enmTransType.CreditCardReversal, 300), cc.ResultMessage);
			Assert.Equal(enmChargeType.eReverseACHCharge, cc.ChargeType);
		}

		[Fact]
		public void ProcessCard_credits_a_vaulted_bank_account_on_Sage()
		{
			CCObject cc = BankAccount(VS.Sage);
			Assert.True(Process(cc, VS.Sage, enmTransType.CreditCardCredit, 25), cc.ResultMessage);
			Assert.Equal(enmChargeType.eCreditACHByPaymentAccountID, cc.ChargeType);
		}

		[Fact]
		public void A_processor_without_a_vault_system_throws()
		{
			// The ApplicationException is raised while the processor is being built, so no job can
			// start without a vault system.
			Assert.Throws<ApplicationException>(() => For(Holder(), VS.NotSet));
		}
	}
}
