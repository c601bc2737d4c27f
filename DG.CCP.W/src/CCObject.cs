using System;

namespace DG.CCP.W
{
	/// <summary>
	/// A card or bank account as the vault systems see it: holder and billing data, the vault token,
	/// the amount and the transaction of a charge, and the result of the last vault call.
	/// Kept in the session between the redirect to the vault and its response.
	/// </summary>
	[Serializable]
	public class CCObject
	{
		#region Properties
		public string Nickname { get; set; } = "";
		public string CustomerName { get; set; } = "";
		public string NameOnAccount { get; set; } = "";
		public string Address { get; set; } = "";
		public string City { get; set; } = "";
		public string State { get; set; } = "";
		public string Zip { get; set; } = "";
		public string Phone { get; set; } = "";

		public int ChargeAccountTypeID { get; set; }
		public string MaskedCardNumber { get; set; } = "";
		public string RoutingNumber { get; set; } = "";
		public DateTime ExpDate { get; set; }
		public string PaymentAccountID { get; set; } = "";

		public enmTransType TransType { get; set; } = enmTransType.NotSet;
		public enmChargeType ChargeType { get; set; } = enmChargeType.eUnspecified;
		public double Amount { get; set; }
		public string ReferenceNumber { get; set; } = "";
		public string TransactionNumber { get; set; } = "";
		public string AuthorizationNumber { get; set; } = "";
		public bool DelayedAuthorization { get; set; }
		public bool RecurringTransaction { get; set; }
		public bool DisableDupCheck { get; set; }

		/// <summary>Gateway data kept between calls (Element: ElementAdditionalData; Sage: the vault GUID).</summary>
		public object Tag { get; set; }

		/// <summary>
		/// Set only through SetResults, so code and message always change together.
		/// </summary>
		public int ResultCode { get; private set; }
		public string ResultMessage { get; private set; } = "";

		/// <summary>Bank accounts (checking, savings) go through ACH; everything else is a card.</summary>
		public bool IsACHType
		{
			// Tests ChargeAccountTypeID, not ChargeType.
			get { return ChargeAccountTypeID == (int)enmChargeAccountType.CHECKING || ChargeAccountTypeID == (int)enmChargeAccountType.SAVINGS; }
		}

		/// <summary>The parts of NameOnAccount: first word, initial of the middle word, last word.</summary>
		public string FirstName
		{
			get { string[] a = NameParts(); return a.Length > 0 ? a[0] : ""; }
		}

		public string MiddleInitial
		{
			// Needs three or more words; a two-word name gives no initial. For example, "Ann B
			// Lee" gives "B". Empty entries are removed, so a[1] is never empty here.
			get { string[] a = NameParts(); return a.Length > 2 ? a[1].Substring(0, 1) : ""; }
		}

		public string LastName
		{
			// A single word counts as a first name only, and LastName stays "". With four words
			// the third one is never used.
			get { string[] a = NameParts(); return a.Length > 1 ? a[a.Length - 1] : ""; }
		}
		#endregion

		#region Methods
		public void SetResults(int iResultCode, string sResultMessage)
		{
			ResultCode = iResultCode;
			// A null message is stored as "" so readers can test Length without checking for null.
			ResultMessage = sResultMessage ?? "";
		}

		public static string GetChargeMethodTypeName(enmChargeAccountType eType)
		{
			switch (eType)
			{
				case enmChargeAccountType.MASTERCARD: return "MasterCard";
				case enmChargeAccountType.VISA: return "Visa";
				case enmChargeAccountType.AMERICANEXPRESS: return "American Express";
				case enmChargeAccountType.DISCOVER: return "Discover";
				case enmChargeAccountType.DINERSCLUB: return "Diners Club";
				case enmChargeAccountType.JCB: return "JCB";
				case enmChargeAccountType.CHECKING: return "Checking";
				case enmChargeAccountType.SAVINGS: return "Savings";
				// Unlisted types give "" instead of throwing.
				default: return "";
			}
		}

		private string[] NameParts()
		{
			// Splits on plain spaces only, so tabs stay inside a word. A null name gives an empty
			// array, and the three name parts all return "".
			return (NameOnAccount ?? "").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		}
		#endregion
	}
}
