/*
 * Checks stored payment methods and scheduled payments for the logged-in customer: adding,
 * listing, updating and deleting cards and bank accounts, paying invoices and cancelling payments.
 * LoggedInCustomer makes a new customer and contact and leaves a request whose web session belongs
 * to them, so each Customer call acts on that customer. Calling it a second time moves the session
 * to another customer, which is how the tests show that one customer's records stay out of
 * another's reach. Without the account-history right the calls neither read nor add anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.CCP.W;
using DG.DB;
using einfo;
using Xunit;

namespace Tests.Einfo
{
	public class PaymentTests : PortalTest
	{
		/// <summary>
		/// The feature bit that the payment calls require.
		/// </summary>
		private const int AccountHistory = 16;
		/// <summary>
		/// A fixed expiry date, so that stored dates can be compared exactly.
		/// </summary>
		private static readonly DateTime Expiry = new DateTime(2030, 12, 1);

		/// <summary>
		/// Starts a fresh request, makes the customer and a contact with the given rights, and ends
		/// in a new request logged in as that contact.
		/// </summary>
		private static int LoggedInCustomer(int iFeatures)
		{
			Portal.Begin();
			int iCustomerID = Portal.Customer("Pay Co");
			int iContactID = Portal.ContactWithLogin(iCustomerID, iFeatures, Portal.Unique("pay") + "@example.com", "pw-pay");
			Portal.LoggedIn(iContactID, iCustomerID);
			return iCustomerID;
		}

		/// <summary>
		/// Adds a card of type 2, which lists as Visa, for the session's customer and returns its
		/// ChargeAccountID, or -1 when the session lacks the right.
		/// </summary>
		private static int AddVisa()
		{
			return Customer.AddCreditCard(2, "Pat Lee", "1 Main Street", "Springfield", "IL", "12345", "5551234",
				"XXXXXXXXXXXX1111", Expiry, "My Visa", "tok-visa-1", 1);
		}

		/// <summary>
		/// Inserts an invoice dated 30 days back and due iDueInDays from today, so a negative value
		/// makes it overdue; it returns the new InvoiceID.
		/// </summary>
		private static int Invoice(int iCustomerID, string sType, int iDueInDays, double dTotal, double dBalance)
		{
			return Portal.Id("INSERT INTO ARInvoices (CustomerID, InvoiceNumber, Type, InvoiceDate, DueDate, InvoiceTotal, Balance) VALUES ("
				+ iCustomerID + ", '" + Portal.Unique("IN") + "', '" + sType + "', current_date - 30, current_date + " + iDueInDays + ", "
				+ dTotal + ", " + dBalance + ") RETURNING InvoiceID");
		}

		[Fact]
		public void Payment_methods_are_added_listed_updated_and_deleted()
		{
			LoggedInCustomer(AccountHistory);
			int iCard = AddVisa();
			int iBank = Customer.AddBankingAccount("123456789", "011000015", true, 6, "Pat Lee", "1 Main Street", "Springfield", "IL",
				"12345", "5551234", "XXXXX6789", "Checking", "tok-bank-1", 1);

			List<Customer.CustomerPaymentMethodData> methods = Customer.PaymentMethodsEx();
			// Methods are listed in the order they were added.
			Assert.Equal(new[] { iCard, iBank }, methods.Select(m => m.ChargeAccountID));
			Assert.Equal(new[] { "Visa", "Checking" }, methods.Select(m => m.ChargeAccountType));
			// BnPaymentAccountID carries the token that was passed when the method was added.
			Assert.Equal(new[] { "tok-visa-1", "tok-bank-1" }, methods.Select(m => m.BnPaymentAccountID));

			CCObject card = Customer.PaymentMethod(iCard);
			Assert.Equal("Pat Lee", card.NameOnAccount);
			Assert.Equal("XXXXXXXXXXXX1111", card.MaskedCardNumber);
			Assert.Equal(Expiry, card.ExpDate);
			Assert.Equal("tok-visa-1", card.PaymentAccountID);
			Assert.Equal("Pay Co", card.CustomerName);

			// UpdateCard changes the name, address, phone, nickname and expiry, and the reread
			// card shows the new values.
			Assert.True(Customer.UpdateCard(iCard, "P. Lee", "2 Oak Ave", "Shelbyville", "IN", "54321", "5559999", "Work Visa", Expiry.AddMonths(1)));
			card = Customer.PaymentMethod(iCard);
			Assert.Equal(new[] { "P. Lee", "2 Oak Ave", "IN", "Work Visa" }, new[] { card.NameOnAccount, card.Address, card.State, card.Nickname });
			Assert.Equal(Expiry.AddMonths(1), card.ExpDate);

			// A bank account update keeps the routing number, token and account type ID given when
			// it was added.
			Assert.True(Customer.UpdateBankingAccount(iBank, "Pat Lee", "3 Elm Road", "Springfield", "IL", "12345", "5551234", "Payroll"));
			CCObject bank = Customer.PaymentMethod(iBank);
			Assert.Equal(new[] { "3 Elm Road", "Payroll", "011000015", "tok-bank-1" }, new[] { bank.Address, bank.Nickname, bank.RoutingNumber, bank.PaymentAccountID });
			Assert.Equal(6, bank.ChargeAccountTypeID);

			// A deleted card drops out of the list, and PaymentMethod then returns an empty object
			// rather than the null that missing rights give.
			Assert.True(Customer.DeleteCard(iCard));
			Assert.Equal(new[] { iBank }, Customer.PaymentMethodsEx().Select(m => m.ChargeAccountID));
			Assert.Equal("", Customer.PaymentMethod(iCard).NameOnAccount);
		}

		[Fact]
		public void Another_customers_method_is_neither_read_deleted_changed_nor_paid_with_and_their_payment_is_not_cancelled()
		{
			int iFirst = LoggedInCustomer(AccountHistory);
			int iOthers = AddVisa();
			// The first customer schedules a payment with its own card before the session moves to
			// a second customer.
			int iPayment = Customer.SchedulePayment(iOthers, Invoice(iFirst, "I", 5, 40, 40).ToString(), DateTime.Today);
			int iSecond = LoggedInCustomer(AccountHistory);

			// From the second customer's session the card reads as empty, and DeleteCard leaves it
			// active. Both updates return false and leave the name and nickname unchanged,
			// SchedulePayment returns -1, and the first customer's payment keeps status P.
			Assert.Equal("", Customer.PaymentMethod(iOthers).NameOnAccount);
			Customer.DeleteCard(iOthers);
			Assert.Equal(1, Portal.Id("SELECT Active FROM ARChargeAccounts WHERE ChargeAccountID = " + iOthers));
			Assert.False(Customer.UpdateCard(iOthers, "P. Lee", "2 Oak Ave", "Shelbyville", "IN", "54321", "5559999", "Work Visa", Expiry.AddMonths(1)));
			Assert.False(Customer.UpdateBankingAccount(iOthers, "P. Lee", "2 Oak Ave", "Shelbyville", "IN", "54321", "5559999", "Payroll"));
			Assert.Equal("Pat Lee My Visa", Portal.Sql("SELECT Name || ' ' || Nickname FROM ARChargeAccounts WHERE ChargeAccountID = " + iOthers));
			Assert.Equal(-1, Customer.SchedulePayment(iOthers, Invoice(iSecond, "I", 5, 40, 40).ToString(), DateTime.Today));
			Assert.False(Customer.CancelPayment(iPayment));
			Assert.Equal("P", Portal.Sql("SELECT Status FROM ARChargeAccountTransactions WHERE ChargeAccountTransactionID = " + iPayment));
		}

		[Fact]
		public void Without_the_account_history_right_nothing_is_read_or_added()
		{
			int iCustomerID = LoggedInCustomer(2);
			// Without the right, adding returns -1 and no row is written, as the count below
			// confirms.
			Assert.Equal(-1, AddVisa());
			Assert.Null(Customer.PaymentMethod(1));
			Assert.Empty(Customer.PaymentMethodsEx());
			Assert.Equal(0, Portal.Id("SELECT count(*) FROM ARChargeAccounts WHERE CustomerID = " + iCustomerID));
		}

		[Fact]
		public void Invoices_are_paid_by_payments_that_can_be_loaded_and_cancelled()
		{
			int iCustomerID = LoggedInCustomer(AccountHistory);
			int iCard = AddVisa();
			// Of these four invoices, only the overdue one with balance 60 and the one due in five
			// days come back as payable, in that order; the type CM row with a negative balance
			// and the invoice with balance 0 are left out.
			int iLate = Invoice(iCustomerID, "I", -10, 100, 60);
			int iNext = Invoice(iCustomerID, "I", 5, 40, 40);
			Invoice(iCustomerID, "CM", 0, -10, -10);
			Invoice(iCustomerID, "I", -20, 50, 0);

			Assert.Equal(new[] { iLate, iNext }, Customer.InvoiceIDs());
			string sIDs = iLate + ", " + iNext;
			// DueAmount is the balance rather than the total: 60 of 100 for the late invoice.
			Assert.Equal(new[] { 60.0, 40.0 }, Customer.InvoiceDetails(sIDs).Select(i => i.DueAmount));

			DateTime dtPay = DateTime.Today.AddDays(3);
			// One payment covers both invoices, which are passed as a comma-separated list of IDs.
			int iPayment = Customer.SchedulePayment(iCard, sIDs, dtPay);
			Assert.Equal(new[] { iLate, iNext }, Customer.ScheduledInvoiceIDs());
			Assert.Equal(iCard, Customer.GetLastPaymentMethodUsed());

			// the scheduled payment as the account pages load it (AccountModels' SQL)
			SQLString sql = new SQLString();
			// The procedure returns two result sets: first the payment with its method, then one
			// row per invoice, which NextResults moves to.
			sql.Append("EXEC einfo_Customer_PaymentLoad [@ChargeAccountTransactionID]");
			sql.addInt("@ChargeAccountTransactionID", iPayment);
			Connection.ExecuteSQLStringWithRs(sql, out Results rs);
			Assert.Equal(dtPay, rs.FieldValueDateTime("PaymentDate"));
			Assert.Equal(iCard, rs.NZFieldValueID("PaymentMethodID"));
			Assert.Equal("XXXXXXXXXXXX1111 My Visa", rs.NZFieldValueString("PaymentCardNumber") + " " + rs.NZFieldValueString("PaymentMethod"));
			Assert.True(rs.NextResults());
			Assert.Equal(2, rs.RecordCount());
			Assert.Equal(60.0, rs.NZFieldValueDouble("InvoiceDue"));

			// Cancelling removes the payment's invoices from the scheduled list.
			Assert.True(Customer.CancelPayment(iPayment));
			Assert.Empty(Customer.ScheduledInvoiceIDs());
			// With the only payment cancelled, no method counts as last used, which reads as -1.
			Assert.Equal(-1, Customer.GetLastPaymentMethodUsed());

			// One call adds the card details, the response text and the amount, schedules the
			// given invoice, and records the payment on the session's customer.
			int iAuthorized = Customer.AddAuthorizedPayment(2, "Pat Lee", "1 Main Street", "Springfield", "IL", "12345", "5551234",
				"XXXXXXXXXXXX1111", Expiry, "", "", "<TID>9</TID>", 40.0, iNext.ToString(), DateTime.Today);
			Assert.True(iAuthorized > 0);
			Assert.Equal(new[] { iNext }, Customer.ScheduledInvoiceIDs());
			Assert.Equal(iCustomerID, Portal.Id("SELECT CustomerID FROM ARChargeAccountTransactions WHERE ChargeAccountTransactionID = " + iAuthorized));
		}
	}
}
