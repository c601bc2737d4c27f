/*
 * Sage implements the vault-system interfaces by calling a remote payment gateway, with the shared
 * CCObject as the only channel for inputs and results. GetSettings must run first to load the
 * merchant ID, key, originator ID and EIN from the company registry table. The vault, card, credit
 * and tokenization methods that call CredentialsExist stop early with code 99 when the ID or key
 * is empty. Each call either invokes a web-service proxy that returns a DataSet, or posts a
 * Request_v1 XML document to the hosted payments URL. It then writes a result code (0 for success,
 * 99 for local failures) and a message back through _oCC.SetResults. Transaction numbers are kept
 * as one composite "<TID>…</TID><VAN>…</VAN>" string, which GetTransNumber builds and
 * GetTIDFromTrans and GetVANFromTrans take apart for later credits, voids and prior-auth sales.
 */
using System;
using System.Runtime.InteropServices;
namespace DG.CCP.W
{
	[ComVisible(false)]
	internal class Sage : IVaultSystem, IVaultSystemCore, IVaultSystemAch
	{
		/// <summary>
		/// Payment object shared with the caller: amounts, names, tokens and transaction numbers
		/// are read from it, and every outcome is written back to it.
		/// </summary>
		private readonly CCObject _oCC;
		private const string SERVICE_NAME = "NET1";
		private raldaDex_core.SageUrls _urls { get; }
		/// <summary>
		/// Credential fields start empty and stay empty until GetSettings finds matching rows;
		/// CredentialsExist treats an empty merchant ID or key as missing settings.
		/// </summary>
		private string _sMerchantID = "";
		private string _sMerchantKey = "";
		private string _sOriginatorID = "";
		internal const string APPLICATION_ID = "YOUR_APPLICATION_ID";
		private string _sEIN = "";
		/// <summary>
		/// Correlation ID created by RedirectToVault and embedded in the post data as TransactionID
		/// or VaultID; ProcessVaultResponse restores it from _oCC.Tag rather than relying on this
		/// field.
		/// </summary>
		private string _sGuid = "";

		public Sage(CCObject oCC)
		{
			_oCC = oCC;
			_urls = new raldaDex_core.SageUrls();
		}

		/// <summary>
		/// Loads every registry row whose name matches the company pattern and maps four known
		/// suffixes onto the credential fields, comparing case-insensitively: company "ABC" and a
		/// row named "abc_sagemerchantkey" set _sMerchantKey. Rows with other suffixes are ignored.
		/// </summary>
		public void GetSettings(string sCompanyID)
		{
			DG.DB.Results ors = null;
			try
			{
				DG.DB.SQLString sql = new DG.DB.SQLString();
				sql.Append("SELECT * FROM CoSystem..CoCompanyRegValues WHERE [Name] LIKE '[@CompanyID]_Sage%'");
				// Single quotes are doubled before the company ID is bound into the LIKE pattern.
				sql.addPreparedString("@CompanyID", sCompanyID.Replace("'", "''"));
				if (DG.DB.Connection.ExecuteSQLStringWithRs(sql, out ors))
				{
					// Every branch, including the final else, advances the record set; the loop
					// ends only because each pass calls MoveNext.
					while (ors.HasMoreRecords())
					{
						string sKey = ors.NZFieldValueString("Name");
						string sValue = ors.NZFieldValueString("Value");
						if (sKey.ToLower() == (sCompanyID + "_SageMerchantID").ToLower())
						{
							_sMerchantID = sValue;
							ors.MoveNext();
						}
						else if (sKey.ToLower() == (sCompanyID + "_SageMerchantKey").ToLower())
						{
							_sMerchantKey = sValue;
							ors.MoveNext();
						}
						else if (sKey.ToLower() == (sCompanyID + "_SageOriginatorID").ToLower())
						{
							_sOriginatorID = sValue;
							ors.MoveNext();
						}
						else if (sKey.ToLower() == (sCompanyID + "_SageEIN").ToLower())
						{
							_sEIN = sValue;
							ors.MoveNext();
						}
						else
							ors.MoveNext();
					}
				}
				else
				{
					// A failed query clears all four values, so later calls fail in
					// CredentialsExist with "Settings are missing" instead of using stale
					// credentials.
					_sMerchantID = "";
					_sMerchantKey = "";
					_sOriginatorID = "";
					_sEIN = "";
				}
			}
			catch (System.Exception e)
			{
				// The exception is logged and swallowed; the fields keep whatever values they had,
				// and the caller gets no return value to check.
				Utils.WriteToEventLog("Error retreiving NET1 settings.  Error: " + e.Message);
			}
			finally 
			{
				if((ors != null))
				{
					DG.DB.Connection.CloseResults(ors);
				}
			}
		}

		#region Vault Methods

		/// <summary>
		/// Deletes the vault entry named by PaymentAccountID and returns the service's boolean; an
		/// exception returns false without calling SetResults, unlike most other methods here.
		/// </summary>
		public bool DeleteCard()
		{
			raldaDex_core.SageVault.wsVault s;

			if (!CredentialsExist()) return false;

			try
			{
				s = new raldaDex_core.SageVault.wsVault();
				s.Url = _urls.VaultURL;

				return s.DELETE_DATA(_sMerchantID, _sMerchantKey, _oCC.PaymentAccountID);
			}
			catch
			{
				return false;
			}
		}

		public bool GetCardData()
		{
			Response_v1 oResponse;
			int iResultCode;
			string sResultMessage = "";
			if (!CredentialsExist()) return false;

			try
			{
				oResponse = new Request_v1 {
					Application = new ApplicationType(),
					VaultOperation = new VaultOperationType {
						Merchant = new MerchantType(_sMerchantID, _sMerchantKey),
						VaultStorage = new VaultStorageType {
							GUID = _oCC.PaymentAccountID,
							Service = VaultServiceType.RETRIEVE
						}
					}
				}.GetResponse(_urls.HostedPaymentsURL);

				// Indicator "A" maps to code 0; otherwise the ResponseCode is parsed, and an empty
				// code also parses to 0, so it follows the success path as well.
				if(oResponse.VaultResponse.Response.ResponseIndicator == "A")
					iResultCode = 0;
				else
					iResultCode = SageUtils.GetIntFromString(oResponse.VaultResponse.Response.ResponseCode);
				sResultMessage = SageUtils.StringNZ(oResponse.VaultResponse.Response.ResponseMessage);
				if (iResultCode == 0)
				{
					// ExpirationDate is read as MMYY: "0927" gives month 9 and year 2000 + 27 =
					// 2027, day 1; a string shorter than four characters throws and is reported as
					// code 99.
					_oCC.ExpDate = new DateTime(2000 + Convert.ToInt32(oResponse.VaultResponse.ExpirationDate.Substring(2, 2)), Convert.ToInt32(oResponse.VaultResponse.ExpirationDate.Substring(0, 2)), 1);
					_oCC.MaskedCardNumber = oResponse.VaultResponse.Last4;
					_oCC.ChargeAccountTypeID = (int)(SageUtils.GetChargeMethodTypeID(oResponse.VaultResponse.PaymentTypeID));
				}
			}
			catch (System.Exception e)
			{
				// 99 is the code used throughout this class for local failures such as exceptions
				// and missing settings.
				iResultCode = 99;
				sResultMessage = e.Message;
			}
			
			_oCC.SetResults(iResultCode, sResultMessage);

			return iResultCode == 0;

		}

		/// <summary>
		/// Returns false without calling SetResults, so the result fields on _oCC are left
		/// unchanged.
		/// </summary>
		public bool UpdateBankingAccount()
		{
			//this feature is not supported in NET1

			return false;
		}

		/// <summary>
		/// Sends only the expiration date to the vault; the name, address and card number are not
		/// changed.
		/// </summary>
		public bool UpdateCardData()
		{
			//the update function here will only update the expiration date
			//of the account.
			string sResultMessage = "";
			int iResultCode = 0;
			raldaDex_core.SageVault.wsVault s;

			System.Data.DataSet dset = new System.Data.DataSet();

			if (!CredentialsExist()) return false;


			// ACH accounts have no expiration date, so this returns success without calling the
			// service.
			if (_oCC.IsACHType) return true;


			try
			{
				s = new raldaDex_core.SageVault.wsVault();
				s.Url = _urls.VaultURL;

                // The date is sent as MMyy, so March 2027 becomes "0327".
                dset = s.UPDATE_CREDIT_CARD_EXPIRATION_DATE(_sMerchantID, _sMerchantKey, _oCC.PaymentAccountID, _oCC.ExpDate.ToString("MMyy"));
				sResultMessage = dset.Tables[0].Rows[0]["MESSAGE"].ToString();
				// Only a SUCCESS value of "false" (any case) counts as failure; the MESSAGE is
				// kept either way.
				if (dset.Tables[0].Rows[0]["SUCCESS"].ToString().ToLower() == "false") iResultCode = 99;
			}
			catch (System.Exception e)
			{
				sResultMessage = e.Message;
				iResultCode = 99;
			}

			_oCC.SetResults(iResultCode, sResultMessage);

			return iResultCode == 0;
		}

		public void ShowFullCardNumber()
		{
		}

		#endregion

		#region Tokenization

		/// <summary>
		/// Starts hosted tokenization. It stores a new GUID in _oCC.Tag, then writes a page that
		/// auto-submits a form to the hosted payments URL carrying the request XML and the return
		/// URL. bCreateAccount chooses vault creation over a one-time authorization.
		/// </summary>
		public void RedirectToVault(string sReturnURL, bool bCreateAccount)
		{
			// The GUID must be set before either post-data builder runs, because both embed _sGuid
			// in the request.
			_sGuid = System.Guid.NewGuid().ToString();
			_oCC.Tag = _sGuid;
			// Values are HtmlAttributeEncode'd because they sit inside single-quoted attributes;
			// the 4000 ms timer shows the wait message and manual submit button only if the page
			// has not already navigated away.
			System.Web.HttpContext.Current.Response.Write("\r\n<html>\r\n    <head>\r\n        <title>Redirecting...</title>\r\n        <script type=\'text/javascript\'>\r\n        var timer;\r\n        function autopost()\r\n        {\r\n            timer = setTimeout(\'displaywaitmessage();\',4000);\r\n            document.getElementById(\'frmSage\').submit();\r\n            return true;\r\n        }\r\n        function displaywaitmessage()\r\n        {\r\n            document.getElementById(\'divPleaseWait\').style.display=\'block\';\r\n        }\r\n        </script>\r\n    </head>\r\n    <body onload=\'autopost();\' >\r\n        <form name=\'frmSage\' id=\'frmSage\' action=\'" + _urls.HostedPaymentsURL + "\' method=\'POST\' >\r\n            <input type=\'hidden\' name=\'request\' id=\'request\' value=\'" + System.Web.HttpUtility.HtmlAttributeEncode(bCreateAccount ? this.GetVaultPostDataForAccountAdd() : this.GetVaultPostDataForProcessing()) + "\' />\r\n            <input type=\'hidden\' name=\'redirect_url\' value=\'" + System.Web.HttpUtility.HtmlAttributeEncode(sReturnURL) + "\' /> \r\n            <input type=\'hidden\' name=\'consumer_initiated\' value=\'true\' /> \r\n            <div id=\'divPleaseWait\' style=\'display:none;\'>\r\n                Please wait while you are redirected to the credit card processing site...<br/>        \r\n                <input type=\'submit\' value=\'Or click here to redirect manually\' /> \r\n            </div>\r\n        </form>\r\n    </body>\r\n</html>");
			// Ends the HTTP response so nothing else is written after the redirect page.
			System.Web.HttpContext.Current.Response.End();
		}

		/// <summary>
		/// Completes the round trip begun by RedirectToVault. The GUID is read back from _oCC.Tag,
		/// and the cast throws if Tag holds something other than a string. Saved accounts are then
		/// looked up by vault status, and one-time uses by transaction status.
		/// </summary>
		public bool ProcessVaultResponse(bool bOneTimeUse)
		{

			_sGuid = (string)_oCC.Tag;

			if (!bOneTimeUse)

				return GetVaultAddData(_sGuid);

			else

				return GetTransDataFromFrame(_sGuid);

		}

		/// <summary>
		/// Queries vault status by VaultID. On approval it copies the gateway token into
		/// PaymentAccountID, plus the expiration, last four digits and charge type. It does not
		/// call CredentialsExist, and any exception becomes code 99.
		/// </summary>
		private bool GetVaultAddData(string VaultGUID)
		{
			try
			{
				var oResponse = new Request_v1 {
					Application = new ApplicationType(),
					VaultStatusQuery = new VaultStatusQueryType {
						Merchant = new MerchantType(_sMerchantID, _sMerchantKey),
						VaultID = VaultGUID
					}
				}.GetResponse(_urls.HostedPaymentsURL);

				string sResultMessage = "";
				int iResultCode;
				if(oResponse.VaultStatusQueryResponse.Response.ResponseIndicator == "A")
					iResultCode = 0;
				else
					iResultCode = SageUtils.GetIntFromString(oResponse.VaultStatusQueryResponse.Response.ResponseCode);
				sResultMessage = SageUtils.StringNZ(oResponse.VaultStatusQueryResponse.Response.ResponseMessage);

				if (iResultCode == 0)
				{
					_oCC.PaymentAccountID = oResponse.VaultStatusQueryResponse.VaultResponse.GUID;
                    _oCC.ExpDate = new DateTime(2000 + Convert.ToInt32(oResponse.VaultStatusQueryResponse.VaultResponse.ExpirationDate.Substring(2, 2)),
                        Convert.ToInt32(oResponse.VaultStatusQueryResponse.VaultResponse.ExpirationDate.Substring(0, 2)), 1);
                    _oCC.MaskedCardNumber = oResponse.VaultStatusQueryResponse.VaultResponse.Last4;
					_oCC.ChargeAccountTypeID = (int)(SageUtils.GetChargeMethodTypeID(oResponse.VaultStatusQueryResponse.VaultResponse.PaymentTypeID));
				}

				_oCC.SetResults(iResultCode, sResultMessage);

				return iResultCode == 0;
			}
			catch (System.Exception e)
			{
				_oCC.SetResults(99, e.Message);
				return false;
			}
		}

		/// <summary>
		/// Looks up the hosted transaction, using the redirect GUID as TransactionID, and reads
		/// only the first response. On approval it stores the masked number, charge type, auth code
		/// and a composite transaction number.
		/// </summary>
		private bool GetTransDataFromFrame(string sGuid)
		{
			try
			{
				var oRequest = new Request_v1 {
					Application = new ApplicationType(),
					TransactionStatusQueries = new TransactionStatusQueryType[1]
				};
				oRequest.TransactionStatusQueries[0] = new TransactionStatusQueryType {
					Merchant = new MerchantType(_sMerchantID, _sMerchantKey),
					TransactionID = sGuid
				};
				Response_v1 oResponse = oRequest.GetResponse(_urls.HostedPaymentsURL);

				string sResultMessage = "";
				int iResultCode;
				if(oResponse.TransactionStatusQueryResponses[0].Response.ResponseIndicator == "A")
					iResultCode = 0;
				else
					iResultCode = SageUtils.GetIntFromString(oResponse.TransactionStatusQueryResponses[0].Response.ResponseCode);
				sResultMessage = SageUtils.StringNZ(oResponse.TransactionStatusQueryResponses[0].Response.ResponseMessage);

				if (iResultCode == 0)
				{
					_oCC.MaskedCardNumber = oResponse.TransactionStatusQueryResponses[0].TransactionResponse.Last4;
					_oCC.ChargeAccountTypeID = (int)(SageUtils.GetChargeMethodTypeID(oResponse.TransactionStatusQueryResponses[0].TransactionResponse.PaymentTypeID));
					// The TID and VAN are stored together so that CreditCardByTransactionID and
					// ProcessCardByTransactionID can later pull out the VAN.
					_oCC.TransactionNumber = GetTransNumber(oResponse.TransactionStatusQueryResponses[0].TransactionResponse.TransactionID, 
						oResponse.TransactionStatusQueryResponses[0].TransactionResponse.VANReference);
					_oCC.AuthorizationNumber = oResponse.TransactionStatusQueryResponses[0].TransactionResponse.AuthCode;
				}

				_oCC.SetResults(iResultCode, sResultMessage);

				return iResultCode == 0;

			}
			catch (System.Exception e)
			{
				_oCC.SetResults(99, e.Message);
				return false;
			}
		}

		/// <summary>
		/// Builds the single-payment XML for a one-time hosted authorization: transaction type
		/// Authorization_UI, TransactionID set to _sGuid, amount, reference and customer name and
		/// address. Empty strings fill the address fields this class does not track.
		/// </summary>
		public string GetVaultPostDataForProcessing()
		{
			Request_v1 oRequest = new Request_v1();

			oRequest.Application = new ApplicationType();


			oRequest.Payments = new PaymentType[1];

			oRequest.Payments[0] = new PaymentType {
				Merchant = new MerchantType(_sMerchantID, _sMerchantKey),
				TransactionBase = new TransactionBaseType {
					Amount = _oCC.Amount,
					Reference1 = _oCC.ReferenceNumber,
					TransactionType = ((int)enmSageTransactionTypes.Authorization_UI).ToString(),
					TransactionID = _sGuid
				},
				Customer = new PersonType(new NameType(_oCC.FirstName, _oCC.MiddleInitial, _oCC.LastName), new AddressType(_oCC.Address, "", _oCC.City, _oCC.State, _oCC.Zip, "", "", _oCC.Phone, ""))
			};

			oRequest.UI = new UIType(true);

            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(Request_v1));
            System.IO.Stream fs = new System.IO.MemoryStream();
            serializer.Serialize(System.Xml.XmlWriter.Create(fs), oRequest);

            System.IO.StreamReader sr = new System.IO.StreamReader(fs);
            // Serialization leaves the stream at its end, so it is rewound before being read back
            // as text.
            fs.Position = 0;
            string sXML = sr.ReadToEnd();
            fs.Close();

            return sXML;
		}

		/// <summary>
		/// Builds a vault CREATE request keyed by _sGuid; unlike the RETRIEVE request in
		/// GetCardData, the storage element carries no GUID.
		/// </summary>
		public string GetVaultPostDataForAccountAdd()
		{
			var oRequest = new Request_v1 {
				Application = new ApplicationType(),
				VaultOperation = new VaultOperationType {
					Merchant = new MerchantType(_sMerchantID, _sMerchantKey),
					VaultStorage = new VaultStorageType {
						Service = VaultServiceType.CREATE
					},
					VaultID = _sGuid
				}
			};

            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(Request_v1));
            System.IO.Stream fs = new System.IO.MemoryStream();
            serializer.Serialize(System.Xml.XmlWriter.Create(fs), oRequest);

            System.IO.StreamReader sr = new System.IO.StreamReader(fs);
            fs.Position = 0;
            string sXML = sr.ReadToEnd();
            fs.Close();

            return sXML;
		}

		#endregion

		#region Transactions

		/// <summary>
		/// Charges a stored vault token. ACH accounts use a CCD sale that also sends the originator
		/// ID and EIN; cards use a bankcard sale with NameOnAccount. The amount is formatted
		/// "0.00", so 12.5 is sent as "12.50". The method returns bSuccess, not the result code.
		/// </summary>
		public bool ProcessCardByPaymentAccountID()
		{
			raldaDex_core.SageVaultCCTrans.wsVaultBankcard c;
            raldaDex_core.SageVaultACHTrans.wsVaultVirtualCheck vc;

			if (!CredentialsExist()) return false;

			System.Data.DataSet dset = null;
			string sResultMessage = "";
			int iResultCode;
			bool bSuccess = false;

			try
			{
				if (_oCC.IsACHType)
				{
					vc = new raldaDex_core.SageVaultACHTrans.wsVaultVirtualCheck();
					vc.Url = _urls.ACHVaultTransURL;

					dset = vc.VIRTUAL_CHECK_CCD_SALE(_sMerchantID, _sMerchantKey, _sOriginatorID, _sEIN, _oCC.FirstName, _oCC.MiddleInitial, _oCC.LastName, "", _oCC.Address, _oCC.City,
						_oCC.State, _oCC.Zip, "", "", _oCC.PaymentAccountID, _oCC.Amount.ToString("0.00"), "", "", "", _oCC.Phone, "",
						"", "", "", "", "", "");

				}
				else
				{
					c = new raldaDex_core.SageVaultCCTrans.wsVaultBankcard();
					c.Url = _urls.CCVaultTransURL;

					dset = c.VAULT_BANKCARD_SALE(_sMerchantID, _sMerchantKey, _oCC.NameOnAccount, _oCC.Address, _oCC.City, _oCC.State,
						_oCC.Zip, "", "", _oCC.PaymentAccountID, "", _oCC.Amount.ToString("0.00"), "", "", "", _oCC.Phone, "", "", "", "", "",
						"", "");

				}

				// Approval means APPROVAL_INDICATOR equals "A"; otherwise CODE is parsed, and a
				// non-numeric code becomes 99.
				bSuccess = (dset.Tables[0].Rows[0]["APPROVAL_INDICATOR"].ToString() == "A");
				iResultCode = bSuccess ? 0 : SageUtils.GetIntFromString(dset.Tables[0].Rows[0]["CODE"].ToString());
				sResultMessage = dset.Tables[0].Rows[0]["MESSAGE"].ToString();

				// The sale response supplies only REFERENCE, so the stored number has an empty
				// TID, for example "<TID></TID><VAN>R1</VAN>".
				_oCC.TransactionNumber = GetTransNumber("", dset.Tables[0].Rows[0]["REFERENCE"].ToString());

			}
			catch (System.Exception e)
			{
				// bSuccess keeps its initial false here, so an exception always returns false.
				sResultMessage = e.Message;
				iResultCode = 99;
			}

			_oCC.SetResults(iResultCode, sResultMessage);

			return bSuccess;

		}

		/// <summary>
		/// Completes a prior authorization using the stored AuthorizationNumber and the VAN taken
		/// from TransactionNumber; TransactionNumber itself is not updated afterwards.
		/// </summary>
		public bool ProcessCardByTransactionID()
		{
			raldaDex_core.SageTrans.TRANSACTION_PROCESSING tp;

			if (!CredentialsExist()) return false;



			System.Data.DataSet dset = new System.Data.DataSet();
			string sResultMessage = "";
			int iResultCode;
			bool bSuccess = false;

			try
			{
				tp = new raldaDex_core.SageTrans.TRANSACTION_PROCESSING();
				tp.Url = _urls.TransURL;


				// If TransactionNumber has no VAN, GetVANFromTrans returns "" and that empty
				// reference is sent.
				dset = tp.BANKCARD_PRIOR_AUTH_SALE(_sMerchantID, _sMerchantKey, _oCC.Amount.ToString("0.00"), "", "", _oCC.AuthorizationNumber, GetVANFromTrans(_oCC.TransactionNumber));

				bSuccess = (dset.Tables[0].Rows[0]["APPROVAL_INDICATOR"].ToString() == "A");
				iResultCode = bSuccess ? 0 : SageUtils.GetIntFromString(dset.Tables[0].Rows[0]["CODE"].ToString());
				sResultMessage = dset.Tables[0].Rows[0]["MESSAGE"].ToString();

			}
			catch (System.Exception e)
			{
				sResultMessage = e.Message;
				iResultCode = 99;
			}

			_oCC.SetResults(iResultCode, sResultMessage);

			return bSuccess;
		}

		/// <summary>
		/// Unsupported; returns false without setting results.
		/// </summary>
		public bool ProcessCardNoAccount()
		{
			return false;
		}

		/// <summary>
		/// Re-reads card details for an existing transaction, using the TID part of
		/// TransactionNumber as the query ID. It does not call CredentialsExist. If there is no
		/// TID, an empty ID is queried.
		/// </summary>
		public bool GetCardDataFromTransaction()
		{
			int iResultCode;
			string sResultMessage = "";

			try
			{
				var oRequest = new Request_v1 {
					Application = new ApplicationType(),
					TransactionStatusQueries = new TransactionStatusQueryType[1]
				};
				oRequest.TransactionStatusQueries[0] = new TransactionStatusQueryType {
					Merchant = new MerchantType(_sMerchantID, _sMerchantKey),
					TransactionID = GetTIDFromTrans(_oCC.TransactionNumber)
				};
				Response_v1 oResponse = oRequest.GetResponse(_urls.HostedPaymentsURL);

				if(oResponse.TransactionStatusQueryResponses[0].Response.ResponseIndicator == "A")
					iResultCode = 0;
				else
					iResultCode = SageUtils.GetIntFromString(oResponse.TransactionStatusQueryResponses[0].Response.ResponseCode);
				sResultMessage = SageUtils.StringNZ(oResponse.TransactionStatusQueryResponses[0].Response.ResponseMessage);

				if (iResultCode == 0)
				{
					_oCC.MaskedCardNumber = oResponse.TransactionStatusQueryResponses[0].TransactionResponse.Last4;
					_oCC.ChargeAccountTypeID = (int)(SageUtils.GetChargeMethodTypeID(oResponse.TransactionStatusQueryResponses[0].TransactionResponse.PaymentTypeID));
					_oCC.TransactionNumber = GetTransNumber(oResponse.TransactionStatusQueryResponses[0].TransactionResponse.TransactionID, 
						oResponse.TransactionStatusQueryResponses[0].TransactionResponse.VANReference);
					_oCC.AuthorizationNumber = oResponse.TransactionStatusQueryResponses[0].TransactionResponse.AuthCode;
				}

			}
			catch (System.Exception e)
			{
				iResultCode = 99;
				sResultMessage = e.Message;
			}

			_oCC.SetResults(iResultCode, sResultMessage);

			return iResultCode == 0;
		}

		/// <summary>
		/// Runs an authorization only against a vault card token. It stores the REFERENCE as the
		/// VAN of the transaction number and ORDER_NUMBER as AuthorizationNumber, the value
		/// ProcessCardByTransactionID later sends.
		/// </summary>
		public bool AuthorizeCardByPaymentAccountID()
		{
			raldaDex_core.SageVaultCCTrans.wsVaultBankcard c;

			if (!CredentialsExist()) return false;

			// ACH accounts are rejected both by the IsACHType flag and by a checking or savings
			// charge type, and a stale TransactionNumber is cleared.
			if (_oCC.IsACHType || _oCC.ChargeAccountTypeID == (int)enmChargeAccountType.SAVINGS || _oCC.ChargeAccountTypeID == (int)enmChargeAccountType.CHECKING)
			{
				_oCC.SetResults(99, "Authorizing a charge for an ACH transaction is not supported by this vault.");
				_oCC.TransactionNumber = "";
				return false;
			}


			System.Data.DataSet dset = null;
			string sResultMessage = "";
			int iResultCode;
			bool bSuccess = false;

			try
			{
				c = new raldaDex_core.SageVaultCCTrans.wsVaultBankcard();
				c.Url = _urls.CCVaultTransURL;

				dset = c.VAULT_BANKCARD_AUTHONLY(_sMerchantID, _sMerchantKey, _oCC.NameOnAccount, _oCC.Address, _oCC.City, _oCC.State,
					_oCC.Zip, "", "", _oCC.PaymentAccountID, "", _oCC.Amount.ToString("0.00"), "", "", "", _oCC.Phone,
					"", "", "", "", "", "", "");

				bSuccess = (dset.Tables[0].Rows[0]["APPROVAL_INDICATOR"].ToString() == "A");
				iResultCode = bSuccess ? 0 : SageUtils.GetIntFromString(dset.Tables[0].Rows[0]["CODE"].ToString());
				sResultMessage = dset.Tables[0].Rows[0]["MESSAGE"].ToString();
				_oCC.TransactionNumber = GetTransNumber("", dset.Tables[0].Rows[0]["REFERENCE"].ToString());
				_oCC.AuthorizationNumber = dset.Tables[0].Rows[0]["ORDER_NUMBER"].ToString();

			}
			catch (System.Exception e)
			{
				sResultMessage = e.Message;
				iResultCode = 99;
			}

			_oCC.SetResults(iResultCode, sResultMessage);

			return bSuccess;
		}

		public bool AuthorizeCardNoAccount()
		{
			return false;
		}

		#endregion

		#region Credits & Reversals

		/// <summary>
		/// Looks up the transaction by its VAN in the reporting service; it reports open only when
		/// exactly one row comes back with status_code "1". Zero rows, several rows or a null
		/// DataSet all count as closed.
		/// </summary>
		private bool TransactionIsInOpenBatch()
		{

			System.Data.DataSet dset = new System.Data.DataSet();
			bool bOpen = false;
			try
			{
				var rs = new raldaDex_core.SageReporting.VTERM_REPORTING();
				rs.Url = _urls.ReportingURL;
				if (_oCC.IsACHType)
				{
					dset = rs.VIEW_VIRTUAL_CHECK_TRANSACTION_DETAIL(_sMerchantID, _sMerchantKey, GetVANFromTrans(_oCC.TransactionNumber));
				}
				else
				{
					dset = rs.VIEW_BANKCARD_TRANSACTION_DETAIL(_sMerchantID, _sMerchantKey, GetVANFromTrans(_oCC.TransactionNumber));
				}

				if (dset != null && dset.Tables[0].Rows.Count == 1)
				{
					bOpen = (dset.Tables[0].Rows[0]["status_code"].ToString() == "1");
				}
			}
			catch
			{
				//defaults to closed - product must assume closed if result cannot be obtained
			}

			return bOpen;
		}

		/// <summary>
		/// Refunds an earlier transaction by its VAN. If the batch is still open it voids the
		/// transaction, and a void takes no amount; otherwise it credits _oCC.Amount by reference.
		/// The check or card choice here uses ChargeAccountTypeID, not IsACHType.
		/// </summary>
		public bool CreditCardByTransactionID()
		{
			raldaDex_core.SageTrans.TRANSACTION_PROCESSING tp;

			if (!CredentialsExist()) return false;

			System.Data.DataSet dset = new System.Data.DataSet();
			string sResultMessage = "";
			int iResultCode;
			bool bSuccess = false;

			try
			{
				// A failed batch lookup reports closed, which selects the credit path rather than
				// the void.
				bool bCaptured = !TransactionIsInOpenBatch();
				tp = new raldaDex_core.SageTrans.TRANSACTION_PROCESSING();
				tp.Url = _urls.TransURL;

				if (_oCC.ChargeAccountTypeID == (int)enmChargeAccountType.CHECKING || _oCC.ChargeAccountTypeID == (int)enmChargeAccountType.SAVINGS)
				{

					if (bCaptured)
					{
						dset = tp.VIRTUAL_CHECK_CREDIT_BY_REFERENCE(_sMerchantID, _sMerchantKey, _oCC.Amount.ToString("0.00"), GetVANFromTrans(_oCC.TransactionNumber));
					}
					else
					{
						dset = tp.VIRTUAL_CHECK_VOID(_sMerchantID, _sMerchantKey, GetVANFromTrans(_oCC.TransactionNumber));
					}
				}
				else
				{
					if (bCaptured)
					{
						dset = tp.BANKCARD_CREDIT(_sMerchantID, _sMerchantKey, _oCC.Amount.ToString("0.00"), GetVANFromTrans(_oCC.TransactionNumber));
					}
					else
					{
						dset = tp.BANKCARD_VOID(_sMerchantID, _sMerchantKey, GetVANFromTrans(_oCC.TransactionNumber));
					}

				}

				bSuccess = (dset.Tables[0].Rows[0]["APPROVAL_INDICATOR"].ToString() == "A");
				iResultCode = bSuccess ? 0 : SageUtils.GetIntFromString(dset.Tables[0].Rows[0]["CODE"].ToString());
				sResultMessage = dset.Tables[0].Rows[0]["MESSAGE"].ToString();
				// The original TID is kept and the new REFERENCE replaces the VAN:
				// "<TID>T1</TID><VAN>V1</VAN>" with REFERENCE "V2" becomes
				// "<TID>T1</TID><VAN>V2</VAN>".
				_oCC.TransactionNumber = GetTransNumber(GetTIDFromTrans(_oCC.TransactionNumber), dset.Tables[0].Rows[0]["REFERENCE"].ToString());

			}
			catch (System.Exception e)
			{
				sResultMessage = e.Message;
				iResultCode = 99;
			}

			_oCC.SetResults(iResultCode, sResultMessage);

			return bSuccess;

		}

		/// <summary>
		/// Credits a stored vault token, mirroring ProcessCardByPaymentAccountID: a CCD credit for
		/// ACH, a vault bankcard credit for cards.
		/// </summary>
		public bool CreditCardByPaymentAccountID()
		{
			raldaDex_core.SageVaultCCTrans.wsVaultBankcard ct;
			raldaDex_core.SageVaultACHTrans.wsVaultVirtualCheck vc;

			if (!CredentialsExist()) return false;

			System.Data.DataSet dset = null;
			string sResultMessage = "";
			int iResultCode;
			bool bSuccess = false;

			try
			{

				if (_oCC.IsACHType)
				{
					vc = new raldaDex_core.SageVaultACHTrans.wsVaultVirtualCheck();
					vc.Url = _urls.ACHVaultTransURL;

                    dset = vc.VIRTUAL_CHECK_CCD_CREDIT(_sMerchantID, _sMerchantKey, _sOriginatorID, _sEIN, _oCC.FirstName, _oCC.MiddleInitial, _oCC.LastName, "", _oCC.Address, _oCC.City,
                        _oCC.State, _oCC.Zip, "", "", _oCC.PaymentAccountID, _oCC.Amount.ToString("0.00"), "", "", "", _oCC.Phone, "",
                        "", "", "", "", "", "");

				}
				else
				{
					ct = new raldaDex_core.SageVaultCCTrans.wsVaultBankcard();
					ct.Url = _urls.CCVaultTransURL;

					dset = ct.VAULT_BANKCARD_CREDIT(_sMerchantID, _sMerchantKey, _oCC.NameOnAccount, _oCC.Address, _oCC.City, _oCC.State,
						_oCC.Zip, "", "", _oCC.PaymentAccountID, "", _oCC.Amount.ToString("0.00"), "", "", "", _oCC.Phone, "",
						"", "", "", "", "", "");

				}

				bSuccess = (dset.Tables[0].Rows[0]["APPROVAL_INDICATOR"].ToString() == "A");
				iResultCode = bSuccess ? 0 : SageUtils.GetIntFromString(dset.Tables[0].Rows[0]["CODE"].ToString());
				sResultMessage = dset.Tables[0].Rows[0]["MESSAGE"].ToString();
				_oCC.TransactionNumber = GetTransNumber("", dset.Tables[0].Rows[0]["REFERENCE"].ToString());


			}
			catch (System.Exception e)
			{
				sResultMessage = e.Message;
				iResultCode = 99;
			}

			_oCC.SetResults(iResultCode, sResultMessage);

			return bSuccess;

		}

		public bool CreditCardNoAccount()
		{
			// cannot credit card without account id
			_oCC.SetResults(99, "Crediting an unknown card is not supported by this vault.");
			// The transaction number is cleared so a previous transaction's number is not kept for
			// this failed credit.
			_oCC.TransactionNumber = "";
			return false;
		}

		/// <summary>
		/// Reversal reuses the refund path, so the batch state decides between void and credit.
		/// </summary>
		public bool ReverseCharge()
		{
			return CreditCardByTransactionID();

		}
        #endregion

        #region ACH Specific - Sage 
        
        /// <summary>
        /// Stores a bank account in the vault as "DDA" for checking or "SAV" for savings; no
        /// credential check is made. On success it sets the charge type, the returned GUID as
        /// PaymentAccountID, and a masked number: "123456789" becomes "XXXXXXXXXXXX6789", and four
        /// or fewer digits are appended whole.
        /// </summary>
        public bool AddBankingAccount(string AccountNumber, bool Checking)
		{
			System.Data.DataSet dset = new System.Data.DataSet();
			string sResultMessage = "";
			int iResultCode = 0;
			raldaDex_core.SageVault.wsVault s;

			try
			{
				s = new raldaDex_core.SageVault.wsVault();
				s.Url = _urls.VaultURL;

				dset = s.INSERT_VIRTUAL_CHECK_DATA(_sMerchantID, _sMerchantKey, _oCC.RoutingNumber, AccountNumber, (Checking ? "DDA" : "SAV"));
				sResultMessage = dset.Tables[0].Rows[0]["MESSAGE"].ToString();
				if (dset.Tables[0].Rows[0]["SUCCESS"].ToString().ToLower() == "false")
				{
					iResultCode = 99;
				}
				else
				{
					// 6 = Checking
					// 7 = Savings

                    _oCC.ChargeAccountTypeID = (Checking ? (int)enmChargeAccountType.CHECKING : (int)enmChargeAccountType.SAVINGS);


					_oCC.PaymentAccountID = dset.Tables[0].Rows[0]["GUID"].ToString();
					if (AccountNumber.Length > 4)
					{
						_oCC.MaskedCardNumber = "XXXXXXXXXXXX" + AccountNumber.Substring(AccountNumber.Length - 4, 4);
					}
					else
					{
						_oCC.MaskedCardNumber = "XXXXXXXXXXXX" + AccountNumber;
					}
				}
			}
			catch (System.Exception e)
			{
				sResultMessage = e.Message;
				iResultCode = 99;
			}

			_oCC.SetResults(iResultCode, sResultMessage);

			return iResultCode == 0;
		}

		#endregion 

		#region Private Helpers

		

		/// <summary>
		/// On failure it records code 99 and clears TransactionNumber itself, so callers only need
		/// to return false.
		/// </summary>
		private bool CredentialsExist()
		{
			if (_sMerchantID == "" || _sMerchantKey == "")
			{
				_oCC.SetResults(99, "Settings are missing for the NET1 vault.");
				_oCC.TransactionNumber = "";
				return false;
			}

			return true;
		}

		/// <summary>
		/// Builds the composite transaction number with no escaping: ("T1", "V1") gives
		/// "&lt;TID&gt;T1&lt;/TID&gt;&lt;VAN&gt;V1&lt;/VAN&gt;".
		/// </summary>
		private string GetTransNumber(string TID, string VAN)
		{
			return "<TID>" + TID + "</TID><VAN>" + VAN + "</VAN>";
		}

		private string GetVANFromTrans(string Trans)
		{
			// IndexOf returns -1 when the tag is missing, which makes i1 equal 4; the i1 >= 5
			// check catches that. For "<TID></TID><VAN>V1</VAN>", i1 = 16 and i2 = 18, giving
			// "V1"; an empty value or missing closing tag gives "". A null Trans throws.
			int i1 = Trans.IndexOf("<VAN>") + 5;
			int i2 = Trans.IndexOf("</VAN>");
			if (i1 >= 5 && i2 > i1)
			{
				return Trans.Substring(i1, i2 - i1);
			}
			else
			{
				return "";

			}
		}

		private string GetTIDFromTrans(string Trans)
		{
			// Works the same way for the TID: in "<TID></TID>…", i1 and i2 are both 5, so the
			// empty TID returns "".
			int i1 = Trans.IndexOf("<TID>") + 5;
			int i2 = Trans.IndexOf("</TID>");
			if (i1 >= 5 && i2 > i1)
			{
				return Trans.Substring(i1, i2 - i1);
			}
			else
			{
				return "";

			}
		}

		#endregion

	}
}
