/*
 * Holds the models behind the customer account pages: plain field holders for account summaries,
 * invoice lists, aging and monthly history, plus classes that fill themselves from the database or
 * change stored payment data. Most loaders run DGUtils.SimpleAccessCheck first and use the
 * CustomerID it returns to scope the stored procedures they execute through SQLString and
 * Connection. Results are read row by row with HasMoreRecords and MoveNext, then disposed.
 * PaymentMethod writes go to the card vault through Processor before the matching einfo.Customer
 * database call. Payment.Load also reads the session value MultiCurrencyEnabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.ComponentModel.DataAnnotations;
using System.Web.Security;
using System.Web.UI.HtmlControls;
using System.Web.UI.DataVisualization.Charting;
using DG.CCP.W;
using einfo;
using DG.DB;
using static Globals.Environment.Constants;
using DaltaVik.CustomerUI.Domain;
using DaltaVik.CustomerUI.Resources;
//
namespace DaltaVik.CustomerUI.Models
{
	/// <summary>
	/// Every field starts as an empty string or false, so reading one that was never set never
	/// yields null.
	/// </summary>
	public class AccountSummaryAndInvoicesValues
	{
		public string AccountStatus = "";
		public string CurrentBalance = "";
		public string CreditLimit = "";
		public string Invoices = "";
		public string InvoiceHistory = "";
		public bool HasUnscheduledInvoices = false;
		public bool HasVaultProvider = false;

	}
}
//
namespace DaltaVik.CustomerUI.Models
{
	public class AccountPaymentUsersValues
	{
		public string PaymentMethods = "";
		public string Users = "";
	}
}
//
namespace DaltaVik.CustomerUI.Models
{
	/// <summary>
	/// The DateTime fields have no initializer, so they read as DateTime.MinValue until something
	/// assigns them.
	/// </summary>
	public class InvoiceItem
	{
		public int InvoiceID = 0;
		public string InvoiceNumber = "";
		public string InvoiceType = "";
		public DateTime InvoiceDate;
		public DateTime InvoiceDueDate;
		public string PONumber = "";
		public double InvoiceTotal = 0.0;
		public double InvoiceDue = 0.0;
		public string InvoiceStatus = "";
		public bool IsPayable = false;
		public int PaymentID = 0;
		public DateTime PaymentDate;
		public bool Scheduled = false;
		public bool Editable = false;
		public int DocQInvoiceType = 0;
	}
	/// <summary>
	/// Invoices starts as an empty list, so an untouched InvoiceItemList can be enumerated without
	/// a null check.
	/// </summary>
	public class InvoiceItemList
	{
		public string ListTitle = "";
		public string SearchText = "";
		public List<InvoiceItem> Invoices = new List<InvoiceItem>();
	}
}
//
namespace DaltaVik.CustomerUI.Models
{
	/// <summary>
	/// Month and Year start at 0, which is not a valid month or year, so a row that was never
	/// filled can be told apart from a real one.
	/// </summary>
	public class AccountHistoryItem
	{
		public int Month = 0;
		public int Year = 0;
		public string MonthName = "";
		public double Purchases = 0.0;
		public double Payments = 0.0;
	}
	public class AccountHistoryList
	{
		public List<AccountHistoryItem> AccountHistoryRow = new List<AccountHistoryItem>();
	}
}
//
namespace DaltaVik.CustomerUI.Models
{
	/// <summary>
	/// Each past-due amount sits in its own field; TotalDue is stored separately and nothing here
	/// adds the buckets together.
	/// </summary>
	public class AccountAgingItem
	{
		public int InvoiceID = 0;
		public string Number = "";
		public string Type = "";
		public DateTime Date;
		public DateTime DueDate;
		public string PONumber = "";
		public double Current = 0.0;
		public double PD_1_30 = 0.0;
		public double PD_31_60 = 0.0;
		public double PD_61_90 = 0.0;
		public double PD_91 = 0.0;
		public double TotalDue = 0.0;
		public string Status = "";
		public int PaymentID = 0;
		public bool Editable = false;
		public int DocQInvoiceType = 0;
	}
	/// <summary>
	/// The summary totals are separate fields and are not computed from AccountAgingRow by this
	/// class, so whoever fills the rows must also set the totals.
	/// </summary>
	public class AccountAgingList
	{
		public List<AccountAgingItem> AccountAgingRow = new List<AccountAgingItem>();
		public double Current = 0.0;
		public double PD_1_30 = 0.0;
		public double PD_31_60 = 0.0;
		public double PD_61_90 = 0.0;
		public double PD_91 = 0.0;
		public double AgingTotal = 0.0;
		public bool IncludeTopSummary = false;
	}
}
//
namespace DaltaVik.CustomerUI.Models
{
	public class Payments
	{
		public List<Payment> PaymentList = new List<Payment>();
		/// <summary>
		/// Finds the month after the one asked for. Example: month 12 of year Y gives nextMonth (12
		/// % 12) + 1 = 1 and nextYear Y + 1, while month 5 gives 6 in the same year. Month 0 also
		/// yields nextMonth 1, but without the year change.
		/// </summary>
		public void Load(int month, int year)
		{
			//
			// set up next year and next month
			//
			int nextMonth = ((month % 12) + 1);
			int nextYear = year;
			if (month == 12) { nextYear++; }
			//
			// get rights
			//
			int CustomerID;
			int MasterCustomerID;
			int Features;
			//
			//  Create sql string
			//
			SQLString sqlString = new SQLString();
			// When the PayOnline check fails, the method returns before any query runs and
			// PaymentList is left as it was. On success CustomerID limits the query to the
			// signed-in customer.
			if (DGUtils.SimpleAccessCheck(enmRightsFeatures.PayOnline, out CustomerID, out MasterCustomerID, out Features) == false)
			{
				return;
			}

			sqlString.Append("EXEC einfo_Account_GetAccountHistoryListPay [@CustomerID], [@Year], [@Month], [@NextYear], [@NextMonth]");
			sqlString.addInt("@CustomerID", CustomerID);
			sqlString.addInt("@Year", year);
			sqlString.addInt("@Month", month);
			sqlString.addInt("@NextYear", nextYear);
			sqlString.addInt("@NextMonth", nextMonth);
			//
			//  Get list of payments for this month
			//
			Results results;
			// Rows are appended to the existing PaymentList without clearing it, so calling Load
			// twice on one instance lists the payments twice.
			Connection.ExecuteSQLStringWithRs(sqlString, out results);
			while (results.HasMoreRecords())
			{
				Payment item = new Payment();
				item.PaymentID = results.NZFieldValueID("ReceiptID");
				item.PaymentNumber = results.NZFieldValueString("ReceiptNumber");
				item.PaymentDate = results.NZFieldValueDateTime("ReceiptDate");
				item.PaymentMethod = DaltaVik.CustomerUI.Models.Payment.GetMethodString(results.NZFieldValueString("Method"));
				item.PaymentTotal = results.NZFieldValueDouble("ReceiptAmount");
				PaymentList.Add(item);
				// MoveNext is what advances the cursor. Without it HasMoreRecords would keep
				// seeing the same row and the loop would never end.
				results.MoveNext();
			}
			results.Dispose();
		}
	}

	public class Payment
	{
		public int PaymentID { get; set; }
		public int PaymentTypeID { get; set; }
		public string PaymentNumber { get; set; }
		public DateTime PaymentDate { get; set; }
		public string PayeeName { get; set; }
		public string PayeeAddress { get; set; }
		public string PayeeCity { get; set; }
		public string PayeeState { get; set; }
		public string PayeeZip { get; set; }
		public int PaymentMethodID { get; set; }
		public string PaymentMethod { get; set; }
		public string CheckNumber { get; set; }
		public DateTime CheckDate { get; set; }
		public string CreditCardNumber { get; set; }
		public DateTime CreditCardExpiration { get; set; }
		public string EFTReference { get; set; }
		public double PaymentTotal { get; set; }
		public int CurrencyID { get; set; }
		public List<PaymentInvoice> Invoices { get; set; }
		public string ScheduledConfirmationNumber { get; set; }
		public int SourceID { get; set; }
		public string InvoiceIDs { get; set; }

		/// <summary>
		/// Strings and the Invoices list are set here because Load and LoadScheduled call EndsWith
		/// on InvoiceIDs and Add on Invoices, and both calls would throw on null.
		/// </summary>
		public Payment()
		{
			this.PaymentNumber = "";
			this.PayeeName = "";
			this.PayeeAddress = "";
			this.PayeeCity = "";
			this.PayeeState = "";
			this.PayeeZip = "";
			this.PaymentMethod = "";
			this.CheckNumber = "";
			this.CreditCardNumber = "";
			this.EFTReference = "";
			this.Invoices = new List<PaymentInvoice>();
			this.ScheduledConfirmationNumber = "";
			this.InvoiceIDs = "";
		}

		/// <summary>
		/// Fills the payment from three procedures run in turn on one reused SQLString: header,
		/// applied invoices, footer. An id of zero or less returns at once. PaymentID is assigned
		/// before the rights check, so a failed check leaves it set while every other field keeps
		/// its default.
		/// </summary>
		public void Load(int id)
		{
			if (id <= 0) { return; }

			this.PaymentID = id;
			//
			// get rights
			//
			int CustomerID;
			int MasterCustomerID;
			int Features;
			//
			if (DGUtils.SimpleAccessCheck(enmRightsFeatures.PayOnline, out CustomerID, out MasterCustomerID, out Features) == false)
			{
				return;
			}
			//
			// get payment information
			//
			Results results;
			SQLString sqlString = new SQLString();
			//
			sqlString.Append("EXEC einfo_Account_GetReceiptDetailHeader [@CustomerID], [@ReceiptID]");
			sqlString.addInt("@CustomerID", CustomerID);
			sqlString.addInt("@ReceiptID", this.PaymentID);
			Connection.ExecuteSQLStringWithRs(sqlString, out results);
			// Only the first header row is read; if there is none, the header fields keep their
			// constructor values.
			if (results.HasMoreRecords())
			{
				this.PaymentNumber = results.NZFieldValueString("ReceiptNumber");
				this.PaymentDate = results.NZFieldValueDateTime("ReceiptDate");
				string method = results.NZFieldValueString("Method");
				this.PaymentMethod = Payment.GetMethodString(method);
				this.PaymentTypeID = GetMethodTypeID(method);
				this.CheckNumber = results.NZFieldValueString("CheckNumber");
				this.CheckDate = results.NZFieldValueDateTime("CheckDate");
				this.CreditCardNumber = results.NZFieldValueString("CardNumber");
				this.CreditCardExpiration = results.NZFieldValueDateTime("CardExpDate");
				this.EFTReference = results.NZFieldValueString("EFTReference");
				this.PayeeName = results.NZFieldValueString("CustomerName");
				this.PayeeAddress = results.NZFieldValueString("Address");
				this.PayeeCity = results.NZFieldValueString("City");
				this.PayeeState = results.NZFieldValueString("State");
				this.PayeeZip = results.NZFieldValueString("Zip").FormatZip();
			}

			results.Dispose();

			//
			// get invoices
			//
			sqlString.Reset();
			// The trailing 2 is passed as a literal third argument to the procedure.
			sqlString.Append("EXEC Web_Invoice_Applications [@CustomerID], [@ReceiptID], 2");
			sqlString.addInt("@CustomerID", CustomerID);
			sqlString.addInt("@ReceiptID", this.PaymentID);
			Connection.ExecuteSQLStringWithRs(sqlString, out results);
			//
			while (results.HasMoreRecords())
			{
				//
				PaymentInvoice invoice = new PaymentInvoice();
				invoice.InvoiceID = results.NZFieldValueID("TransactionID");
				invoice.InvoiceNumber = results.NZFieldValueString("TransactionNumber");
				invoice.PONumber = results.NZFieldValueString("PONumber");
				invoice.InvoiceAmount = results.NZFieldValueDouble("Total");
				// The session must hold a bool under MultiCurrencyEnabled, because unboxing a
				// missing (null) entry to bool throws. When the value is false, every invoice gets
				// CurrencyID 1 no matter what the row holds.
				invoice.CurrencyID = (bool)System.Web.HttpContext.Current.Session["MultiCurrencyEnabled"] ? results.NZFieldValueInt("CurID_Trans") : 1;
				//
				this.Invoices.Add(invoice);
				//
				// build invoice number string
				//
				this.InvoiceIDs += invoice.InvoiceID.ToString() + ",";
				//
				// move to next
				//
				results.MoveNext();
			}

			// Drops only the final comma. With no invoices the string stays empty.
			if(this.InvoiceIDs.EndsWith(",")) { this.InvoiceIDs = this.InvoiceIDs.Substring(0, this.InvoiceIDs.Length - 1); }

			results.Dispose();

			//
			// get footer information
			//
			sqlString.Reset();
			sqlString.Append("EXEC einfo_Account_GetReceiptDetailFooter [@CustomerID], [@ReceiptID]");
			sqlString.addInt("@CustomerID", CustomerID);
			sqlString.addInt("@ReceiptID", this.PaymentID);
			Connection.ExecuteSQLStringWithRs(sqlString, out results);
			if (results.HasMoreRecords())
			{
				// The total comes from the footer procedure and is not summed from Invoices,
				// unlike LoadScheduled.
				this.PaymentTotal = results.NZFieldValueDouble("ReceiptAmount");
				this.CurrencyID = results.NZFieldValueInt("CurrencyID");
			}
			results.Dispose();
		}

		/// <summary>
		/// Loads a scheduled payment from one procedure that returns two result sets, the payment
		/// row and then its invoices. The procedure takes only the transaction id, so the SourceID
		/// comparison below is what limits the result to the signed-in customer.
		/// </summary>
		public void LoadScheduled(int id)
		{
			if (id <= 0) { return; }

			this.PaymentID = id;
			//
			// get rights
			//
			int CustomerID;
			int MasterCustomerID;
			int Features;
			//
			if (DGUtils.SimpleAccessCheck(enmRightsFeatures.PayOnline, out CustomerID, out MasterCustomerID, out Features) == false)
			{
				return;
			}
			//
			// get payment information
			//
			Results results;
			SQLString sqlString = new SQLString();
			//
			sqlString.Append("EXEC einfo_Customer_PaymentLoad [@ChargeAccountTransactionID]");
			sqlString.addInt("@ChargeAccountTransactionID", this.PaymentID);
			Connection.ExecuteSQLStringWithRs(sqlString, out results);
			//
			// only a payment of the signed-in customer
			//
			if (results.HasMoreRecords() && results.FieldValueID("SourceID") != CustomerID)
			{
				this.PaymentID = 0;
				results.Dispose();
				return;
			}
			if (results.HasMoreRecords())
			{
				this.PaymentID = id;
				this.SourceID = results.FieldValueID("SourceID");
				this.PaymentDate = results.FieldValueDateTime("PaymentDate");
				this.PaymentMethodID = results.NZFieldValueID("PaymentMethodID");
				// Shows the collapsed account number, then the method name. Example: "XXXX1234"
				// becomes "x1234", giving "x1234 - " followed by the PaymentMethod column.
				this.PaymentMethod = DaltaVik.CustomerUI.Models.PaymentMethod.FormatAccountNumber(results.NZFieldValueString("PaymentCardNumber")) + " - " + results.NZFieldValueString("PaymentMethod");
				this.ScheduledConfirmationNumber = this.PaymentID.ToString();
				// Left-pads the id with zeros to at least five characters: 42 becomes "00042",
				// while 123456 stays "123456".
				while (this.ScheduledConfirmationNumber.Length < 5) {
					this.ScheduledConfirmationNumber = "0" + this.ScheduledConfirmationNumber;
				}
			}

			//
			// get invoices
			//
			results.NextResults();
			double total = 0.0;
			while (results.HasMoreRecords())
			{
				//
				PaymentInvoice invoice = new PaymentInvoice();
				invoice.InvoiceID = results.NZFieldValueID("InvoiceID");
				invoice.InvoiceNumber = results.NZFieldValueString("InvoiceNumber");
				invoice.DueDate = results.NZFieldValueDateTime("DueDate");
				invoice.DueAmount = results.NZFieldValueDouble("InvoiceDue");
				//
				this.Invoices.Add(invoice);
				// The scheduled total is the sum of the due amounts, for example 100.00 and 50.25
				// give 150.25, stored as a double.
				total += invoice.DueAmount;
				//
				// build invoice number string
				//
				this.InvoiceIDs += invoice.InvoiceID.ToString() + ",";
				//
				// move to next
				//
				results.MoveNext();
			}

			this.PaymentTotal = total;
			if (this.InvoiceIDs.EndsWith(",")) { this.InvoiceIDs = this.InvoiceIDs.Substring(0, this.InvoiceIDs.Length - 1); }
			results.Dispose();
		}

		/// <summary>
		/// Returns false for ids of zero or less and when PayOnline rights are missing. Otherwise
		/// it returns whatever einfo.Customer.CancelPayment reports.
		/// </summary>
		public bool CancelScheduled(int id)
		{
			if (id <= 0) { return false; }

			int CustomerID;
			int MasterCustomerID;
			int Features;
			//
			if (DGUtils.SimpleAccessCheck(enmRightsFeatures.PayOnline, out CustomerID, out MasterCustomerID, out Features) == false)
			{
				return false;
			}

			return einfo.Customer.CancelPayment(id);
		}

		/// <summary>
		/// Maps a method code to display text by its prefix. The four prefixes cannot overlap, so
		/// their order here does not change the result. Matching is case-sensitive, so "ch" falls
		/// through to OTHER. The input must not be null.
		/// </summary>
		public static string GetMethodString(string input)
		{
			if (input.StartsWith("CH")) { return ResStrings.CHECK; }
			if (input.StartsWith("CC")) { return ResStrings.CREDIT_CARD; }
			if (input.StartsWith("EFT")) { return ResStrings.ELECTRONIC_FUNDS_TRANSFER; }
			if (input.StartsWith("CA")) { return ResStrings.CASH; }
			return ResStrings.OTHER;
		}

		/// <summary>
		/// Uses the same prefixes as GetMethodString. Any prefix added to one should be added to
		/// the other, or the text and the type id will disagree.
		/// </summary>
		public static int GetMethodTypeID(string input)
		{
			if (input.StartsWith("CH")) { return PaymentType.Check; }
			if (input.StartsWith("CC")) { return PaymentType.CreditCard; }
			if (input.StartsWith("EFT")) { return PaymentType.EFT; }
			if (input.StartsWith("CA")) { return PaymentType.Cash; }
			return PaymentType.Other;
		}

		/// <summary>
		/// A PaymentID above zero means this payment is already scheduled, so it is cancelled and
		/// then scheduled again from the current Invoices, PaymentMethodID and PaymentDate. The
		/// local InvoiceIDs hides the property, which is left unchanged. The method returns true
		/// without checking the result of the cancel or the schedule call.
		/// </summary>
		public bool Schedule()
		{
			if (PaymentID > 0) {
				CancelScheduled(PaymentID);
			}
			string InvoiceIDs = "";
			foreach (DaltaVik.CustomerUI.Models.PaymentInvoice invoice in Invoices)
			{
				InvoiceIDs += invoice.InvoiceID.ToString() + ",";
			}
			if (InvoiceIDs.EndsWith(",")) { InvoiceIDs = InvoiceIDs.Substring(0, InvoiceIDs.Length - 1); }
			einfo.Customer.SchedulePayment(this.PaymentMethodID, InvoiceIDs, this.PaymentDate);
			return true;
		}
	}

	/// <summary>
	/// Type ids that GetMethodTypeID returns and Payment.PaymentTypeID stores, numbered 1 through
	/// 5.
	/// </summary>
	public struct PaymentType
	{
		public static int Check		= 1;
		public static int CreditCard= 2;
		public static int EFT		= 3;
		public static int Cash		= 4;
		public static int Other		= 5;
	}

	/// <summary>
	/// Which fields get filled depends on the loader. Payment.Load sets PONumber, InvoiceAmount and
	/// CurrencyID. LoadScheduled sets DueDate and DueAmount.
	/// </summary>
	public class PaymentInvoice
	{
		public int InvoiceID = 0;
		public string InvoiceNumber = "";
		public string PONumber = "";
		public double InvoiceAmount = 0.0;
		public double DueAmount = 0.0;
		public DateTime DueDate;
		public int CurrencyID = 0;
	}

	public class PaymentInvoiceListItemList
	{
		public List<PaymentInvoice> PaymentInvoiceItemRow = new List<PaymentInvoice>();
	}

}
//
namespace DaltaVik.CustomerUI.Models
{
	/// <summary>
	/// Invoice header, bill-to and ship-to addresses, and totals, filled by Load from the header
	/// and footer procedures.
	/// </summary>
	public class Invoice
	{
		public int InvoiceID = 0;
		public string InvoiceNumber = "";
		public string Salesperson = "";
		public DateTime InvoiceDate;
		public string PONumber = "";
		public string Terms = "";
		public double TermsDiscount = 0.0;
		public DateTime DueDate;
		public DateTime DiscountDate;
		public double Discount = 0.0;
		//
		public string BillToCustomerNumber = "";
		public string BillToLocationName = "";
		public string BillToAddress = "";
		public string BillToCity = "";
		public string BillToState = "";
		public string BillToZip = "";
		//
		public string ShipToCustomerNumber = "";
		public string ShipToLocationName = "";
		public string ShipToAddress = "";
		public string ShipToCity = "";
		public string ShipToState = "";
		public string ShipToZip = "";
		//
		public double SubTotal = 0.0;
		public double Tax = 0.0;
		public double Shipping = 0.0;
		public double InvoiceTotal = 0.0;
		public double DueAmount = 0.0;


		/// <summary>
		/// Loads the header and then the footer for one invoice. If there are no rows, the defaults
		/// stay in place.
		/// </summary>
		public void Load(int id)
		{
			if (id <= 0) { return; }

			this.InvoiceID = id;
			//
			// get rights
			//
			int CustomerID;
			int MasterCustomerID;
			int Features;
			//
			if (DGUtils.SimpleAccessCheck(enmRightsFeatures.PayOnline, out CustomerID, out MasterCustomerID, out Features) == false
				&& DGUtils.SimpleAccessCheck(enmRightsFeatures.SalesOnline, out CustomerID, out MasterCustomerID, out Features) == false)
			{
				return;
			}
			//
			// get invoice information
			//
			Results results;
			SQLString sqlString = new SQLString();

			sqlString.Append("EXEC einfo_Account_GetInvoiceDetailHeader [@CustomerID], [@InvoiceID]");
			sqlString.addInt("@CustomerID", CustomerID);
			sqlString.addInt("@InvoiceID", this.InvoiceID);
			Connection.ExecuteSQLStringWithRs(sqlString, out results);
			//
			if (results.HasMoreRecords())
			{
				this.InvoiceNumber = results.NZFieldValueString("InvoiceNumber");
				this.InvoiceDate = results.NZFieldValueDateTime("InvoiceDate");
				this.Salesperson = results.NZFieldValueString("PrefFullName");
				this.PONumber = results.NZFieldValueString("PONumber");
				this.Terms = results.NZFieldValueString("Terms");
				this.TermsDiscount = results.NZFieldValueDouble("TermDiscountRate");
				this.DueDate = results.NZFieldValueDateTime("InvoiceDueDate");
				this.DiscountDate = results.NZFieldValueDateTime("TermDiscountDate");
				this.BillToCustomerNumber = results.NZFieldValueString("CustomerNumber");
				this.BillToLocationName = results.NZFieldValueString("CustomerName");
				this.BillToAddress = results.NZFieldValueString("MailToAddress");
				this.BillToCity = results.NZFieldValueString("MailToCity");
				this.BillToState = results.NZFieldValueString("MailToState");
				this.BillToZip = results.NZFieldValueString("MailToZip").FormatZip();
				this.ShipToCustomerNumber = results.NZFieldValueString("ShipToCustomerNumber");
				this.ShipToLocationName = results.NZFieldValueString("ShipToName");
				this.ShipToAddress = results.NZFieldValueString("ShipToAddress");
				this.ShipToCity = results.NZFieldValueString("ShipToCity");
				this.ShipToState = results.NZFieldValueString("ShipToState");
				this.ShipToZip = results.NZFieldValueString("ShipToZip").FormatZip();
			}

			results.Dispose();

			//
			// get footer information
			//
			sqlString.Reset();
			sqlString.Append("EXEC einfo_Account_GetInvoiceDetailFooter [@CustomerID], [@InvoiceID]");
			sqlString.addInt("@CustomerID", CustomerID);
			sqlString.addInt("@InvoiceID", this.InvoiceID);
			Connection.ExecuteSQLStringWithRs(sqlString, out results);
			if (results.HasMoreRecords())
			{
				// Discount comes from the footer, while TermsDiscount and DiscountDate come from
				// the header.
				this.Discount = results.NZFieldValueDouble("InvoiceDiscount");
				this.SubTotal = results.NZFieldValueDouble("SubTotal");
				this.Tax = results.NZFieldValueDouble("InvoiceTax");
				this.Shipping = results.NZFieldValueDouble("InvoiceFreight");
				this.InvoiceTotal = results.NZFieldValueDouble("InvoiceTotal");
				this.DueAmount = results.NZFieldValueDouble("InvoiceDue");
			}
		}
	}
}
//
namespace DaltaVik.CustomerUI.Models
{
	public class PaymentMethods
	{
		public List<PaymentMethod> List = new List<PaymentMethod>();

		/// <summary>
		/// PaymentMethodsEx is called before the rights check. When the check fails, the fetched
		/// list is dropped and List stays empty. Like Payments.Load, this appends to List without
		/// clearing it.
		/// </summary>
		public void Load()
		{
			//
			// get methods
			//
			List<einfo.Customer.CustomerPaymentMethodData> input = einfo.Customer.PaymentMethodsEx();
			//
			// get rights
			//
			int CustomerID;
			int MasterCustomerID;
			int Features;
			//
			if (DGUtils.SimpleAccessCheck(enmRightsFeatures.PayOnline, out CustomerID, out MasterCustomerID, out Features) == false)
			{
				return;
			}
			//
			// load list information
			//
			foreach (einfo.Customer.CustomerPaymentMethodData item in input)
			{
				PaymentMethod method = new PaymentMethod();
				method.AccountID = item.ChargeAccountID;
				method.AccountNumber = item.AccountNumber;
				method.Nickname = item.Nickname;
				method.AccountTypeID = item.ChargeAccountTypeID;
				method.AccountType = CCObject.GetChargeMethodTypeName((enmChargeAccountType)item.ChargeAccountTypeID);
				method.ExpiresOn = item.ExpDate;
				method.NameOnAccount = item.Name;
				// The raw account number is copied first and then replaced with its collapsed
				// form.
				method.AccountNumber = DaltaVik.CustomerUI.Models.PaymentMethod.FormatAccountNumber(method.AccountNumber);
				List.Add(method);
			}
		}
	}

	/// <summary>
	/// One stored card or bank account. RoutingNumber is only used when Create adds a bank account.
	/// </summary>
	public class PaymentMethod
	{
		public int AccountID { get; set; }
		public string AccountNumber { get; set; }
		public string RoutingNumber { get; set; }
		public string Nickname { get; set; }
		public int AccountTypeID { get; set; }
		public string AccountType { get; set; }
		public DateTime ExpiresOn { get; set; }
		public string NameOnAccount { get; set; }
		public string Address { get; set; }
		public string City { get; set; }
		public string State { get; set; }
		public string Zip { get; set; }
		public string Phone { get; set; }

		public PaymentMethod()
		{
			this.AccountNumber = "";
			this.Nickname = "";
			this.AccountType = "";
			this.NameOnAccount = "";
			this.Address = "";
			this.City = "";
			this.State = "";
			this.Zip = "";
			this.Phone = "";
		}

		/// <summary>
		/// Fills the method from the stored account once PayOnline rights pass. AccountID is set
		/// only after the check, so a denied load leaves it at 0. The masked number gets the same
		/// lower-casing and x-collapsing as the list view.
		/// </summary>
		public void Load(int id)
		{
			//
			// return if id is invalid
			//
			if (id <= 0) { return; }
			//
			// get rights
			//
			int CustomerID;
			int MasterCustomerID;
			int Features;
			//
			if (DGUtils.SimpleAccessCheck(enmRightsFeatures.PayOnline, out CustomerID, out MasterCustomerID, out Features) == false)
			{
				return;
			}
			//
			// load info
			//
			this.AccountID = id;
			CCObject account = einfo.Customer.PaymentMethod(this.AccountID);
			this.AccountNumber = account.MaskedCardNumber;
			this.Nickname = account.Nickname;
			this.AccountTypeID = account.ChargeAccountTypeID;
			this.AccountType = CCObject.GetChargeMethodTypeName((enmChargeAccountType)account.ChargeAccountTypeID);
			this.ExpiresOn = account.ExpDate;
			this.NameOnAccount = account.NameOnAccount;
			this.Address = account.Address;
			this.City = account.City;
			this.State = account.State;
			this.Zip = account.Zip.FormatZip();
			this.Phone = account.Phone.FormatPhone();
			this.AccountNumber = FormatAccountNumber(this.AccountNumber);
		}

		/// <summary>
		/// Lower-cases the text, then repeatedly turns "xx" into "x" until no pair is left.
		/// Example: "XXXXXXXX4321" becomes "xxxx4321", then "xx4321", then "x4321". A null input
		/// throws.
		/// </summary>
		public static string FormatAccountNumber(string input)
		{
			input = input.ToLower();

			while (input.IndexOf("xx") != -1)
			{
				input = input.Replace("xx", "x");
			}

			return input;
		}

		/// <summary>
		/// Counts CHECKING and SAVINGS as bank accounts. Save and Create repeat this test inline,
		/// so all three must stay in step.
		/// </summary>
		public static bool AccountIsBankType(int AccountTypeID)
		{
			return (AccountTypeID == (int)enmChargeAccountType.CHECKING || AccountTypeID == (int)enmChargeAccountType.SAVINGS);
		}

		/// <summary>
		/// Removes the account from the vault first and then from the database. If the vault call
		/// throws, the database record stays. The result returned is only the database delete's.
		/// </summary>
		public bool Delete(int id)
		{
			//
			// get rights
			//
			int CustomerID;
			int MasterCustomerID;
			int Features;
			//
			if (DGUtils.SimpleAccessCheck(enmRightsFeatures.PayOnline, out CustomerID, out MasterCustomerID, out Features) == false)
			{
				return false;
			}
			//
			// load information
			//
			CCObject account = einfo.Customer.PaymentMethod(id);
			//
			// delete from vault
			//
			int VaultProviderID = Globals.Configuration.Settings.CCVaultProviderID;

			Processor accountProcessor = new Processor(account, (Processor.enmVaultSystems)VaultProviderID, Globals.Environment.Company);
			accountProcessor.DeleteCard();
			//
			// delete from database
			//
			return einfo.Customer.DeleteCard(id);
		}

		/// <summary>
		/// Only edits an existing account: it reloads the stored record, copies the editable fields
		/// onto it and strips the zip and phone to digits. The vault is updated before the
		/// database, so a false return can come after the vault has already changed.
		/// </summary>
		public bool Save()
		{
			//
			// do nothing if this is a new item
			//
			if (this.AccountID <= 0) { return false; }
			//
			// get rights
			//
			int CustomerID;
			int MasterCustomerID;
			int Features;
			//
			if (DGUtils.SimpleAccessCheck(enmRightsFeatures.PayOnline, out CustomerID, out MasterCustomerID, out Features) == false)
			{
				return false;
			}
			//
			// get information
			//
			CCObject account = einfo.Customer.PaymentMethod(this.AccountID);
			account.Nickname = this.Nickname;
			account.NameOnAccount = this.NameOnAccount;
			account.Address = this.Address;
			account.City = this.City;
			account.State = this.State;
			account.Zip = DGUtils.StripNonNumeric(this.Zip);
			account.Phone = DGUtils.StripNonNumeric(this.Phone);
			//
			if (account.ChargeAccountTypeID != (int)enmChargeAccountType.CHECKING && account.ChargeAccountTypeID != (int)enmChargeAccountType.SAVINGS) {
				account.ExpDate = this.ExpiresOn;
			}
			//
			// save in vault
			//
			int VaultProviderID = Globals.Configuration.Settings.CCVaultProviderID;
			Processor accountProcessor = new Processor(account, (Processor.enmVaultSystems)VaultProviderID, Globals.Environment.Company);
			if (account.ChargeAccountTypeID == (int)enmChargeAccountType.CHECKING || account.ChargeAccountTypeID == (int)enmChargeAccountType.SAVINGS) {
				accountProcessor.UpdateBankingAccount();
				if (!einfo.Customer.UpdateBankingAccount(this.AccountID, account.NameOnAccount, account.Address, account.City, account.State, account.Zip, account.Phone, account.Nickname)) { return false; }
			} else {
				accountProcessor.UpdateCard();
				if (!einfo.Customer.UpdateCard(this.AccountID, account.NameOnAccount, account.Address, account.City, account.State, account.Zip, account.Phone, account.Nickname, account.ExpDate)) { return false; }
			}
			return true;
		}

		/// <summary>
		/// Only a new method, with AccountID zero or less, can be created. Only CHECKING and
		/// SAVINGS are stored here; for any other type AccountID stays at zero and the method
		/// returns false.
		/// </summary>
		public bool Create()
		{
			//
			// get rights
			//
			int CustomerID;
			int MasterCustomerID;
			int Features;
			//
			if (this.AccountID > 0) { return false; }
			//
			if (DGUtils.SimpleAccessCheck(enmRightsFeatures.PayOnline, out CustomerID, out MasterCustomerID, out Features) == false)
			{
				return false;
			}
			//
			// get row information
			//
			CCObject account = new CCObject();
			account.Nickname = this.Nickname;
			account.CustomerName = einfo.Customer.CustomerName;
			account.NameOnAccount = this.NameOnAccount;
			account.Address = this.Address;
			account.City = this.City;
			account.State = this.State;
			account.Zip = DGUtils.StripNonNumeric(this.Zip);
			account.Phone = DGUtils.StripNonNumeric(this.Phone);
			//
			// send
			//
			if (this.AccountTypeID == (int)enmChargeAccountType.CHECKING || this.AccountTypeID == (int)enmChargeAccountType.SAVINGS) {
				//
				// banking processing
				//
				account.RoutingNumber = RoutingNumber;
				//
				int VaultProviderID = Globals.Configuration.Settings.CCVaultProviderID;
				Processor accountProcessor = new Processor(account, (Processor.enmVaultSystems)VaultProviderID, Globals.Environment.Company);
				// The vault learns checking versus savings from AccountTypeID. The database call
				// below instead compares the AccountType text with the enum name "CHECKING", so
				// both must be set to agree.
				accountProcessor.AddBankingAccount(this.AccountNumber, (this.AccountTypeID == (int)enmChargeAccountType.CHECKING));
				// The new database id returned here becomes AccountID, and the final check reads a
				// value above zero as success.
				this.AccountID = einfo.Customer.AddBankingAccount(this.AccountNumber, account.RoutingNumber, this.AccountType == enmChargeAccountType.CHECKING.ToString(), account.ChargeAccountTypeID, account.NameOnAccount, account.Address, account.City, account.State, account.Zip, account.Phone, account.MaskedCardNumber, account.Nickname, account.PaymentAccountID, VaultProviderID);
			}
			//
			// a card is added through the vault's page (MethodCCAdd): nothing stored here is no success
			//
			return this.AccountID > 0;
		}
	}

}
//
namespace DaltaVik.CustomerUI.Models
{
	public class LoginModel
	{
		/// <summary>
		/// The Required and Display attributes drive ASP.NET MVC model validation and labels.
		/// Posting without a user name or password fails ModelState.
		/// </summary>
		[Required]
		[Display(Name = "User name")]
		public string UserName { get; set; }

		[Required]
		[DataType(DataType.Password)]
		[Display(Name = "Password")]
		public string Password { get; set; }
		/// <summary>
		/// A read-only pass-through of einfo.Utils.IsLocalRequest, evaluated each time it is read.
		/// </summary>
		public bool IsLocalRequest
		{
			get {
				return einfo.Utils.IsLocalRequest;
			}
		}
	}
}

namespace DaltaVik.CustomerUI.Models
{
	/// <summary>
	/// An order type id and name, with a flag saying whether it is allowed.
	/// </summary>
	public class SalesOrderAllow {
		public int OrderTypeID { get; set; }
		public string Name { get; set; }
		public bool Allowed { get; set; }
	}
}
//
namespace DaltaVik.CustomerUI.Models
{
/// <summary>
/// An on-hold code and name, with a flag saying whether to show it.
/// </summary>
public class OnHoldCodesToShow {
		public int OnHoldCodeID { get; set; }
		public string Name { get; set; }
		public bool Show { get; set; }
	}
}
