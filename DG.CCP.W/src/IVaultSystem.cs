/*
 * Declares the operations a vault implementation must offer, split into small interfaces. The core
 * covers settings, stored-card lookup, charges, credits and reversals, and the second set works
 * without a stored account. One combined contract adds bank accounts and vault redirects; the
 * other adds settings display over a SqlConnection and card entry.
 */
using System.Data.SqlClient;

namespace DG.CCP.W
{
	interface IVaultSystemCore
	{
		void GetSettings(string sCompanyID);

		/// <summary>
		/// These members take no arguments, so each implementation must hold its inputs and results
		/// as its own state.
		/// </summary>
		bool DeleteCard();
		bool UpdateCardData();
		bool GetCardData();
		void ShowFullCardNumber();
		bool ProcessCardByPaymentAccountID();
		bool ProcessCardByTransactionID();
		bool AuthorizeCardByPaymentAccountID();
		bool CreditCardByPaymentAccountID();
		bool CreditCardByTransactionID();
		bool ReverseCharge();
	}

	interface IVaultSystemAch
	{
		bool ProcessCardNoAccount(); //  acct# in clear 
		bool AuthorizeCardNoAccount(); //  acct# in clear 
		bool CreditCardNoAccount(); //  acct# in clear 
	}

	interface IVaultSystem : IVaultSystemCore, IVaultSystemAch
	{
		bool AddBankingAccount(string AccountNumber, bool Checking);
		bool GetCardDataFromTransaction();
		void RedirectToVault(string strReturnURL, bool bCreateAccount);
		bool ProcessVaultResponse(bool bOneTimeUse);
		bool UpdateBankingAccount();
	}

	interface IVaultSystemUx : IVaultSystemCore, IVaultSystemAch
	{
		bool ShowSettings(SqlConnection con, string sCompanyID);
		bool EnterCard();
	}
}
