using System.Xml.Serialization;

namespace DG.CCP.W
{
	/// <remarks/>
	public enum enmChargeType
	{
	    // strings in this enum must remain in sync with strings in shCCC/shCCCloader.cs.

		/// <remarks/>
		eUnspecified = -1,

        // Credit Cards

		/// <remarks/>
		eProcessCardByPaymentAccountID,

		/// <remarks/>
		eProcessCardByTransactionID,

		/// <remarks/>
		eProcessCardNoAccount, // with card# in clear

		/// <remarks/>
		eAuthorizeCardByPaymentAccountID,

		/// <remarks/>
		eAuthorizeCardNoAccount, // with card# in clear

		/// <remarks/>
		eCreditCardByPaymentAccountID,

		/// <remarks/>
		eCreditCardByTransactionID,

		/// <remarks/>
		eCreditCardNoAccount, // with card# in clear

		/// <remarks/>
		eReverseCardCharge,


        // Bank Accounts

        /// <remarks/>
        eProcessACHByPaymentAccountID,

        /// <remarks/>
        eProcessACHByTransactionID,

        /// <remarks/>
        eProcessACHNoAccount, // with account# in clear

        /// <remarks/>
        eAuthorizeACHByPaymentAccountID,

        /// <remarks/>
        eAuthorizeACHNoAccount, // with account# in clear

        /// <remarks/>
        eCreditACHByPaymentAccountID,

        /// <remarks/>
        eCreditACHByTransactionID,

        /// <remarks/>
        eCreditACHNoAccount, // with account# in clear

        /// <remarks/>
        eReverseACHCharge,
	}
}
