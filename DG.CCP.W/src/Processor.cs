using System;
namespace DG.CCP.W
{
	public class Processor
	{
		#region Constructors
		/// <summary>
		/// Parameterized constructor
		/// </summary>
		/// <param name="cc"></param>
		public Processor(CCObject cc, enmVaultSystems enmVS, string companyid)
		{
			// Must be assigned before GetVaultSystem runs on the next line, because the vault
			// constructors receive oCC and would otherwise get null.
			oCC = cc;
			oVS = GetVaultSystem(enmVS);
			_sCompanyID = companyid;
		}
		#endregion

		#region Properties
		public CCObject oCC { get; }
		private IVaultSystem oVS { get; }
		private string _sCompanyID { get; }
		#endregion

		#region Methods
		/// <summary>
		/// NotSet and any value without a case both throw, so a Processor never exists without a
		/// vault system.
		/// </summary>
		private IVaultSystem GetVaultSystem(enmVaultSystems vaultType)
		{
			if (vaultType == enmVaultSystems.NotSet)
			{
				throw new ApplicationException("Vault System was not set.");
			}
			IVaultSystem oReturn = null;
			switch (vaultType)
			{
				// Each vault system shares this Processor's CCObject, so results and fields it
				// sets on oCC are visible to the caller.
				case enmVaultSystems.Element:
					oReturn = new Element(oCC);
					break;
				case enmVaultSystems.Sage:
					oReturn = new Sage(oCC);
					break;
				default:
					throw new ApplicationException("Vault system unspecified.");
			}
			return oReturn;
		}
		/// <summary>
		/// Adds BankingAccount - DOES NOT VALIDATE DATA
		/// </summary>
		/// <param name="strAccountNumber">Bank account number</param>
		/// <param name="bChecking">
		///		true = checking
		///		false = savings
		/// </param>
		/// <returns></returns>
		public bool AddBankingAccount(string strAccountNumber, bool bChecking)
		{
			// Every operation reloads the company's settings first, so credentials are read again
			// for each call rather than cached from the constructor.
			oVS.GetSettings(_sCompanyID);
			return oVS.AddBankingAccount(strAccountNumber, bChecking);
		}

		/// <summary>
		/// Updates BankingAccount - DOES NOT VALIDATE DATA
		/// </summary>
		/// <returns></returns>
		public bool UpdateBankingAccount()
		{
			oVS.GetSettings(_sCompanyID);
			return oVS.UpdateBankingAccount();
		}

		/// <summary>
		/// Updates the CreditCard - DOES NOT VALIDATE DATA
		/// </summary>
		/// <returns></returns>
		public bool UpdateCard()
		{
			oVS.GetSettings(_sCompanyID);
			return oVS.UpdateCardData();
		}

		/// <summary>
		/// Redirects to the vault system
		/// </summary>
		/// <param name="strReturnURL">Full URL for the page to direct the vault response to.</param>
		public void RedirectToVault(string strReturnURL, bool bCreateAccount)
		{
			oVS.GetSettings(_sCompanyID);
			oVS.RedirectToVault(strReturnURL, bCreateAccount);
		}
		
		/// <summary>
		/// Processes vault system responses
		/// </summary>
		/// <param name="bOneTimeUse"></param>
		/// <returns></returns>
		public bool ProcessVaultResponse(bool bOneTimeUse)
		{
			oVS.GetSettings(_sCompanyID);
			return oVS.ProcessVaultResponse(bOneTimeUse);
		}
		
		/// <summary>
		/// Updates saved card data
		/// </summary>
		/// <returns></returns>
		public bool UpdateCardData()
		{
			oVS.GetSettings(_sCompanyID);
			return oVS.UpdateCardData();
		}

		/// <summary>
		///  Deletes saved card
		/// </summary>
		/// <returns></returns>
		public bool DeleteCard()
		{
			oVS.GetSettings(_sCompanyID);
			return oVS.DeleteCard();
		}
		
		/// <summary>
		/// Gets card data from the vault system
		/// </summary>
		/// <returns></returns>
		public bool GetCardData()
		{
			oVS.GetSettings(_sCompanyID);
			return oVS.GetCardData();
		}

		/// <summary>
		/// Gets card data using a TransactionNumber
		/// </summary>
		/// <returns></returns>
		public bool GetCardDataFromTransaction()
		{
			oVS.GetSettings(_sCompanyID);
			return oVS.GetCardDataFromTransaction();
		}

		/// <summary>
	    /// Shows the full card number
		/// </summary>
		public void ShowFullCardNumber()
		{
			oVS.GetSettings(_sCompanyID);
			oVS.ShowFullCardNumber();
		}
		
		/// <summary>
		/// Process card payment via the vault system:
		/// Always fetches vault settings first
		/// </summary>
		/// <param name="sReferenceNumber">Customer reference number</param>
		/// <returns></returns>
		public bool ProcessCard(string sReferenceNumber)
		{
		    bool bReturn = false;
			// ReferenceNumber is set after loading settings and before dispatch, so the vault call
			// sees it.
			oVS.GetSettings(_sCompanyID);
			oCC.ReferenceNumber = sReferenceNumber;
			switch (oCC.TransType)
			{
				case enmTransType.CreditCardSale:
					// A stored transaction number is used for a sale only under delayed
					// authorization; otherwise the sale falls through to the saved account or to
					// no account.
					if((!string.IsNullOrEmpty(oCC.TransactionNumber)) && (oCC.DelayedAuthorization))
					{
						bReturn = oVS.ProcessCardByTransactionID();
						// ChargeType records which path was taken and is set whether or not the
						// vault call succeeded.
						oCC.ChargeType = oCC.IsACHType ? enmChargeType.eProcessACHByTransactionID : enmChargeType.eProcessCardByTransactionID;
					}
					else if(!string.IsNullOrEmpty(oCC.PaymentAccountID))
					{
						bReturn = oVS.ProcessCardByPaymentAccountID();
						oCC.ChargeType = oCC.IsACHType ? enmChargeType.eProcessACHByPaymentAccountID : enmChargeType.eProcessCardByPaymentAccountID;
					}
					else
					{
						bReturn = oVS.ProcessCardNoAccount();
						oCC.ChargeType = oCC.IsACHType ? enmChargeType.eProcessACHNoAccount : enmChargeType.eProcessCardNoAccount;
					}
					break;
				case enmTransType.CreditCardCredit:
					if(!string.IsNullOrEmpty(oCC.TransactionNumber))
					{
						bReturn = oVS.CreditCardByTransactionID();
						oCC.ChargeType = oCC.IsACHType ? enmChargeType.eCreditACHByTransactionID : enmChargeType.eCreditCardByTransactionID;
					}
					else if(!string.IsNullOrEmpty(oCC.PaymentAccountID))
					{
						bReturn = oVS.CreditCardByPaymentAccountID();
						oCC.ChargeType = oCC.IsACHType ? enmChargeType.eCreditACHByPaymentAccountID : enmChargeType.eCreditCardByPaymentAccountID;
					}
					else
					{
						bReturn = oVS.CreditCardNoAccount();
						oCC.ChargeType = oCC.IsACHType ? enmChargeType.eCreditACHNoAccount : enmChargeType.eCreditCardNoAccount;
					}
					break;
				case enmTransType.CreditCardAuthorization:
					if(!string.IsNullOrEmpty(oCC.PaymentAccountID))
					{
						bReturn = oVS.AuthorizeCardByPaymentAccountID();
						oCC.ChargeType = oCC.IsACHType ? enmChargeType.eAuthorizeACHByPaymentAccountID : enmChargeType.eAuthorizeCardByPaymentAccountID;
					}
					else
					{
						bReturn = oVS.AuthorizeCardNoAccount();
						oCC.ChargeType = oCC.IsACHType ? enmChargeType.eAuthorizeACHNoAccount : enmChargeType.eAuthorizeCardNoAccount;
					}
					break;
				case enmTransType.CreditCardReversal:
					bReturn = oVS.ReverseCharge();
					oCC.ChargeType = oCC.IsACHType ? enmChargeType.eReverseACHCharge : enmChargeType.eReverseCardCharge;
					break;
				default:
					// Set before throwing so oCC never keeps a charge type from an earlier call.
					oCC.ChargeType = enmChargeType.eUnspecified;
					throw new ApplicationException("Unsupported Transaction Type: " + ((int)oCC.TransType).ToString());
			}
			return bReturn;
		}
		
		#endregion
		#region Enumerations
		/// <summary>
		/// Values are explicit; NotSet is the enum's default of 0 and is rejected by
		/// GetVaultSystem.
		/// </summary>
		public enum enmVaultSystems
		{
			NotSet = 0,
			Element = 1,
			Sage = 6
		}
		#endregion
	}//End class
}//End namespace
