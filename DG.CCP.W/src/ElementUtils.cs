/*
 * Builds a multi-line event log text and maps payment type and brand strings onto
 * enmChargeAccountType values. GetPaymentAccountTypeID picks the account kind first and calls
 * GetChargeMethodTypeID for the brand only in the credit case.
 */
using System;

namespace DG.CCP.W
{
    internal static class ElementUtils
    {
        internal static string GetEventLogMessage(string serviceName, string sAPICall, string sResponseCode, string sTransactionID, string sServicesID)
        {
            // Null arguments are concatenated as empty text, so the fallback message covers only
            // other failures.
            try
            {
                return
                    "Vault system: " + serviceName +
                    "\r\nAPI Call: " + sAPICall +
                    "\r\nResponseCode: " + sResponseCode +
                    "\r\nTransactionID: " + sTransactionID +
                    "\r\nServicesID: " + sServicesID;
            }
            catch
            {
                return "Could not create EventLog message for " + serviceName + " transaction.";
            }
        }
        internal static enmChargeAccountType GetChargeMethodTypeID(string s)
        {
            enmChargeAccountType eReturn = enmChargeAccountType.NOTSET;
            // Case-insensitive but untrimmed: "MasterCard" maps to MASTERCARD, " Visa" falls to
            // NOTSET, and a null s throws.
            switch (s.ToLower())
            {
                case "visa":
                    eReturn = enmChargeAccountType.VISA;
                    break;
                case "mastercard":
                    eReturn = enmChargeAccountType.MASTERCARD;
                    break;
                case "amex":
                    eReturn = enmChargeAccountType.AMERICANEXPRESS;
                    break;
                case "discover":
                    eReturn = enmChargeAccountType.DISCOVER;
                    break;
                // The space is required; "DinersClub" maps to NOTSET.
                case "diners club":
                    eReturn = enmChargeAccountType.DINERSCLUB;
                    break;
                case "jcb":
                    eReturn = enmChargeAccountType.JCB;
                    break;
                default:
                    eReturn = enmChargeAccountType.NOTSET;
                    break;
            }
            return eReturn;
        }
        internal static int GetPaymentAccountTypeID(string PaymentAccountType, string PaymentBrand)
        {
            // Each test trims, and the word forms also lowercase, so " Credit " and "0" both reach
            // the brand lookup; for example ("0", "AMEX") returns the AMERICANEXPRESS value.
            // Unmatched types return the NOTSET value and ignore the brand.
            if (PaymentAccountType.Trim() == "0" || PaymentAccountType.Trim().ToLower() == "credit") // 0 for Payment Account Type is "Credit"
            {
                return (int)ElementUtils.GetChargeMethodTypeID(PaymentBrand);
            }
            if (PaymentAccountType.Trim() == "2" || PaymentAccountType.Trim().ToLower() == "savings") // 2 for Element eCheck Payment Account Type is "Savings"
            {
                return (int)enmChargeAccountType.SAVINGS;
            }
            if (PaymentAccountType.Trim() == "1" || PaymentAccountType.Trim().ToLower() == "checking") // 1 for Element eCheck Payment Account Type is "Checking"
            {
                return (int)enmChargeAccountType.CHECKING;
            }
            return (int)enmChargeAccountType.NOTSET;
        }
    }
}//end namespace
