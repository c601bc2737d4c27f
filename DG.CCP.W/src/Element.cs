/*
 * Connects credit card and bank (ACH) handling to an external payment gateway through three
 * clients. A transaction API handles sales, authorizations and refunds, a services API stores,
 * updates and deletes payment accounts, and a reporting API queries transactions. GetSettings must
 * run first, since every call uses the four account fields it loads, and most operations stop in
 * CredentialsExist when any of them is empty. For card entry, GetVaultControlURL gets a setup ID
 * for the hosted payment page, and ProcessVaultResponse reads the browser's return query string.
 * The operations read their inputs from the shared CCObject, write their results back into it, and
 * treat response code 0 as success.
 */
using System;
using System.Reflection;
using System.Web;
using System.Web.SessionState;
using System.Runtime.InteropServices;
using shCCP_core;
using shCCP_core.ElementAPI;
using DG.DB;


namespace DG.CCP.W
{
    /// <summary>
    /// Implements the three vault interfaces against the gateway. ComVisible(false) keeps this type
    /// out of COM type libraries even if the assembly is exposed to COM. One instance is tied to
    /// one CCObject for its whole lifetime, so calls on it change that object's fields in place.
    /// </summary>
    [ComVisible(false)]
    class Element : IVaultSystem, IVaultSystemCore, IVaultSystemAch
    {
        /// <summary>
        /// The shared payment record. It supplies amount, customer, address, account IDs and
        /// reference numbers to every request, and it receives result codes, messages, transaction
        /// numbers and masked card numbers back.
        /// </summary>
        private readonly CCObject _oCC;
        /// <summary>
        /// Service label passed to the event log helper, so every logged gateway call names the
        /// same service.
        /// </summary>
        private const string SERVICE_NAME = "WorldPay";

        private const string APPLICATION_ID = "YOUR_APPLICATION_ID";
        private const string APPLICATION_NAME = "e-automate CC Processing Interface";
        private readonly string APPLICATION_VERSION = Assembly.GetExecutingAssembly().GetName().Version.ToString(4);
        /// <summary>
        /// Endpoint set created in the constructor and never replaced. TransactionURL, ServiceURL
        /// and HostedPaymentsURL are read from it, and the reporting endpoint is derived from
        /// ServiceURL.
        /// </summary>
        private ElementUrls _urls
        {
            get;
        }
        /// <summary>
        /// These four gateway settings start empty and are filled only by GetSettings. While any of
        /// them stays empty, CredentialsExist blocks most calls.
        /// </summary>
        private string _sAccountID = "";
        private string _sAccountToken = "";
        private string _sAcceptorID = "";
        private string _sTerminalID = "";

        /// <summary>
        /// Keeps the reference to the caller's CCObject, so the caller sees every later change this
        /// instance makes to it.
        /// </summary>
        public Element(CCObject oCC)
        {
            _oCC = oCC;
            _urls = new ElementUrls();
        }

        /// <summary>
        /// Loads the company's gateway settings from the registry table into the four fields. Each
        /// row is matched case-insensitively against exact names built from the company ID: for ID
        /// "ABC", a row named "abc_elementpsaccountid" fills _sAccountID. Rows that match none of
        /// the four names are skipped, and if two rows map to the same setting, the later one read
        /// wins. A failed query clears all four fields, while an exception only logs and leaves
        /// earlier values in place.
        /// </summary>
        public void GetSettings(string sCompanyID)
        {
            Results oRs = null;

            try
            {
                SQLString strSQL = new SQLString();
                // The pattern narrows the query to this company's settings prefix. The loop below
                // still compares each full name, so only the four known keys are used.
                strSQL.Append("SELECT * FROM CoSystem..CoCompanyRegValues WHERE [Name] LIKE '[@CompanyID]_ElementPS%'");
                strSQL.addPreparedString("@CompanyID", sCompanyID.Replace("'", "''"));

                if (Connection.ExecuteSQLStringWithRs(strSQL, out oRs) == true)
                {
                    // Each branch advances the cursor exactly once, including the fallback branch,
                    // so the loop cannot stall on an unrecognized row.
                    while (oRs.HasMoreRecords() == true)
                    {
                        string sKey = oRs.NZFieldValueString("Name");
                        string sValue = oRs.NZFieldValueString("Value");

                        if (sKey.ToLower() == (sCompanyID + "_ElementPSAccountID").ToLower())
                        {
                            _sAccountID = sValue;
                            oRs.MoveNext();
                        }
                        else if (sKey.ToLower() == (sCompanyID + "_ElementPSAccountToken").ToLower())
                        {
                            _sAccountToken = sValue;
                            oRs.MoveNext();
                        }
                        else if (sKey.ToLower() == (sCompanyID + "_ElementPSAcceptorID").ToLower())
                        {
                            _sAcceptorID = sValue;
                            oRs.MoveNext();
                        }
                        else if (sKey.ToLower() == (sCompanyID + "_ElementPSTerminalID").ToLower())
                        {
                            _sTerminalID = sValue;
                            oRs.MoveNext();
                        }
                        else
                            oRs.MoveNext();
                    }
                }
                else
                {
                    // Clearing the fields here makes a later CredentialsExist check fail, so no
                    // gateway call runs with values left over from a previous load.
                    _sAccountID = "";
                    _sAccountToken = "";
                    _sAcceptorID = "";
                    _sTerminalID = "";
                }
            }
            catch (Exception e)
            {
                // The exception is swallowed, so the caller gets no signal beyond the event log
                // entry. Any fields set before the failure keep their new values.
                Utils.WriteToEventLog("Error retreiving WorldPay settings.  Error: " + e.Message);
            }
            finally
            {
                // Runs after success, failure and exception alike, so an opened result set is
                // always released.
                if (oRs != null)
                    Connection.CloseResults(oRs);
            }

        }

        /// <summary>
        /// Sends the browser to the hosted entry page. Passing true ends the current response at
        /// once, so request code after this call does not run. An exception from setup creation
        /// propagates before any redirect happens.
        /// </summary>
        public void RedirectToVault(string sReturnURL, bool CreateAccount)
        {
            System.Web.HttpContext.Current.Response.Redirect(GetVaultControlURL(sReturnURL, CreateAccount), true);
        }

        /// <summary>
        /// Builds the hosted payment page address by requesting a TransactionSetupID and appending
        /// it as the only query parameter. When settings are missing, it returns an empty string,
        /// and CredentialsExist has already written code 99 into the CCObject. A gateway failure
        /// during setup throws ApplicationException from GetTransIDForPANEntry instead of
        /// returning.
        /// </summary>
        public string GetVaultControlURL(string strReturnURL, bool bCreateAccount)
        {
            string url = "";

            if (CredentialsExist() == false)
                return url;
            // Fresh credential and application objects are built for this one request from the
            // trimmed settings and constants.
            url = _urls.HostedPaymentsURL + "?TransactionSetupID=" + GetTransIDForPANEntry(_oCC, GetTransCredentials(), GetTransApplication(), strReturnURL, bCreateAccount);

            return url;
        }

        /// <summary>
        /// Handles the browser's return from the hosted page using the gateway's query string
        /// parameters. It returns false on cancellation, on any response code other than "0", or
        /// when the follow-up card lookup fails. With bOneTimeUse false, it stores the returned
        /// PaymentAccountID and queries that stored account. With true, it stores the TransactionID
        /// and asks the reporting API about that transaction instead.
        /// </summary>
        public bool ProcessVaultResponse(bool bOneTimeUse)
        {
            HttpResponse oResponse = HttpContext.Current.Response;
            HttpRequest oRequest = HttpContext.Current.Request;
            HttpSessionState oSession = HttpContext.Current.Session;
            string strStatus = "";

            if (oRequest.QueryString["HostedPaymentStatus"] != null)
                strStatus = oRequest.QueryString["HostedPaymentStatus"];

            // Cancellation is checked before the response code, so a user who backs out of the
            // page returns false without any change to the CCObject.
            if (strStatus == "Cancelled")
            {
                return false;
            }

            // This is a string comparison, so only the exact text "0" passes. A missing parameter
            // yields null, which also returns false.
            if (oRequest.QueryString["ExpressResponseCode"] != "0")
            {
                return false;
            }

            // Provisional mask: LastFour "4242" gives "x4242". The lookups below overwrite it with
            // the gateway's own masked value when they succeed.
            if (oRequest.QueryString["LastFour"] != null)
                _oCC.MaskedCardNumber = "x" + oRequest.QueryString["LastFour"];

            // Only the field for the chosen mode is set. In one-time mode, PaymentAccountID keeps
            // whatever value the CCObject already held.
            if (bOneTimeUse == false)
            {
                if (oRequest.QueryString["PaymentAccountID"] != null)
                    _oCC.PaymentAccountID = oRequest.QueryString["PaymentAccountID"];
            }
            else
            {
                _oCC.TransactionNumber = oRequest.QueryString["TransactionID"];
            }

            // The lookup must come after the ID assignment above, because each lookup reads the ID
            // just stored on the CCObject.
            if (bOneTimeUse == false)
            {
                if (GetCardData() == false)
                    return false;
            }
            else
            {
                if (GetCardDataFromTransaction() == false)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Asks the transaction API to create a hosted-page session and returns its
        /// TransactionSetupID. In create-account mode, the page stores the card as a payment
        /// account, with no amount and no CVV. Otherwise it runs a single transaction for the
        /// CCObject amount, with CVV required. Any non-zero result, including code 99 from a caught
        /// exception, becomes an ApplicationException carrying the code and message.
        /// </summary>
        private string GetTransIDForPANEntry(CCObject oCC, shCCP_core.ElementAPI.Credentials oCredentials, shCCP_core.ElementAPI.Application oApplication, string strReturnURL, bool bCreateAccount)
        {
            // The API client is pointed at TransactionURL, while the page the browser visits comes
            // from HostedPaymentsURL in GetVaultControlURL.
            shCCP_core.ElementAPI.Express express = new shCCP_core.ElementAPI.Express() { Url = _urls.TransactionURL };
            shCCP_core.ElementAPI.Terminal terminal = new shCCP_core.ElementAPI.Terminal();
            shCCP_core.ElementAPI.Transaction transaction = new shCCP_core.ElementAPI.Transaction();
            shCCP_core.ElementAPI.TransactionSetup transSetup = new shCCP_core.ElementAPI.TransactionSetup();
            shCCP_core.ElementAPI.Address address = new shCCP_core.ElementAPI.Address();
            shCCP_core.ElementAPI.PaymentAccount payAcct = new shCCP_core.ElementAPI.PaymentAccount();
            // An empty array rather than null, so the extended parameters argument is always
            // present in the request.
            shCCP_core.ElementAPI.ExtendedParameters[] extended = new ExtendedParameters[] { };
            shCCP_core.ElementAPI.Response response = null;

            terminal.TerminalID = _sTerminalID;
            // These terminal values describe a keyed e-commerce entry with the card absent, which
            // matches a cardholder typing into the hosted page.
            terminal.CardholderPresentCode = CardholderPresentCode.ECommerce;
            terminal.CardInputCode = CardInputCode.ManualKeyed;
            terminal.TerminalCapabilityCode = TerminalCapabilityCode.ElectronicCapable;
            terminal.TerminalEnvironmentCode = TerminalEnvironmentCode.ECommerce;
            terminal.CardPresentCode = CardPresentCode.Absent;
            terminal.MotoECICode = MotoECICode.NonAuthenticatedSecureECommerce;

            transaction.MarketCode = MarketCode.Retail;

            if (bCreateAccount)
            {
                transSetup.TransactionSetupMethod = TransactionSetupMethod.CreateAccount;
                transSetup.CVVRequired = BooleanType.Disabled;
            }
            else
            {
                // The amount uses two fixed decimals: 12.5 becomes "12.50" and 3.456 becomes
                // "3.46".
                transSetup.TransactionSetupMethod = TransactionSetupMethod.GetTransactionID;
                transSetup.CVVRequired = BooleanType.Enabled;
                transaction.TransactionAmount = string.Format("{0:0.00}", oCC.Amount);
            }

            // Embedding is disabled, and ReturnURL is set, so the page runs as a full browser page
            // that navigates back to strReturnURL when finished.
            transSetup.Embedded = BooleanType.Disabled;
            transSetup.ReturnURL = strReturnURL;

            payAcct.PaymentAccountType = PaymentAccountType.CreditDebitCard;
            // The reference is "CustomerName-NameOnAccount" cut to 50 characters. A 30-character
            // customer name plus the dash and a 25-character account name makes 56 characters, and
            // the first 50 are sent. The account create and update methods below repeat this
            // expression.
            payAcct.PaymentAccountReferenceNumber = (oCC.CustomerName + "-" + oCC.NameOnAccount).Substring(0, Math.Min(50, (oCC.CustomerName + "-" + oCC.NameOnAccount).Length));

            address.BillingName = oCC.NameOnAccount;
            // City, state and zip are cut to 40, 30 and 20 characters. Shorter values pass
            // unchanged, because Math.Min then picks their actual length.
            address.BillingCity = oCC.City.Substring(0, Math.Min(40, oCC.City.Length));
            address.BillingState = oCC.State.Substring(0, Math.Min(30, oCC.State.Length));
            address.BillingZipcode = oCC.Zip.Substring(0, Math.Min(20, oCC.Zip.Length));
            address.BillingPhone = oCC.Phone;
            // Normalizing "\n" to "\r" lets one split handle "\r\n", "\n" and "\r" line endings.
            // For "12 Main St\r\nSuite 4", the replace gives two "\r" characters, and
            // RemoveEmptyEntries drops the empty piece between them, leaving two lines.
            string billingAddress = oCC.Address.Replace("\n", "\r");
            string[] arrayBilling = billingAddress.Split(new char[] { '\r' }, System.StringSplitOptions.RemoveEmptyEntries);
            // Only the first two non-empty lines are sent, each cut to 50 characters. A third line
            // is dropped, and an empty address sends neither field.
            if (arrayBilling.GetLength(0) > 0)
                address.BillingAddress1 = arrayBilling[0].Substring(0, Math.Min(50, arrayBilling[0].Length));
            if (arrayBilling.GetLength(0) > 1)
                address.BillingAddress2 = arrayBilling[1].Substring(0, Math.Min(50, arrayBilling[1].Length));

            // A thrown call becomes a synthetic response with code 99 and the exception text, so
            // the single check below handles transport and gateway failures the same way.
            try
            {
                response = express.TransactionSetup(oCredentials, oApplication, terminal, transaction, transSetup, address, payAcct, extended);
            }
            catch (Exception e)
            {
                response = new shCCP_core.ElementAPI.Response();
                response.ExpressResponseCode = "99";
                response.ExpressResponseMessage = e.Message;
            }

            // Code 99 from the catch above also ends up here, so the exception message reaches the
            // caller inside the ApplicationException text.
            if (Convert.ToInt32(response.ExpressResponseCode) != 0)
            {
                throw new ApplicationException("Could not create TransactionSetupID on WorldPay system.\r\nResult " + response.ExpressResponseCode + ": " + response.ExpressResponseMessage);
            }

            // Logging comes after the check, so this line writes only successful setups.
            Utils.WriteToEventLog(ElementUtils.GetEventLogMessage(SERVICE_NAME, "TransactionSetup", response.ExpressResponseCode, response.Transaction.TransactionID, "N/A"));

            // This ID is the only value the hosted page URL needs, and GetVaultControlURL appends
            // it to HostedPaymentsURL.
            return response.TransactionSetup.TransactionSetupID;
        }

        /// <summary>
        /// Fills card details for a one-time transaction by querying the reporting API for the
        /// TransactionID stored on the CCObject. On success, it overwrites the expiry date, masked
        /// number, account type and Amount with the gateway's values, including the approved
        /// amount. A failed query, a missing XML node or an unparsable value all lead to a false
        /// return.
        /// </summary>
        public bool GetCardDataFromTransaction()
        {
            if (CredentialsExist() == false)
                return false;

            shCCP_core.ElementReportingAPI.Express express = new shCCP_core.ElementReportingAPI.Express();
            shCCP_core.ElementReportingAPI.Credentials credentials = GetReportingCredentials();
            shCCP_core.ElementReportingAPI.Application application = GetReportingApplication();
            shCCP_core.ElementReportingAPI.Parameters parameters = new shCCP_core.ElementReportingAPI.Parameters();
            shCCP_core.ElementReportingAPI.ExtendedParameters[] extended = new shCCP_core.ElementReportingAPI.ExtendedParameters[] { };
            shCCP_core.ElementReportingAPI.Response response = new shCCP_core.ElementReportingAPI.Response();

            // The reporting endpoint is derived by replacing every "services" substring in
            // ServiceURL with "reporting". The match is case-sensitive.
            express.Url = _urls.ServiceURL.Replace("services", "reporting");
            // The query window runs from five minutes before now to one minute after. At
            // 10:00:00.000 local time, it covers 09:55:00.000 to 10:01:00.000, written as
            // "yyyy-MM-dd HH:mm:ss:fff" with a colon before the milliseconds.
            parameters.TransactionDateTimeBegin = DateTime.Now.AddMinutes(-5).ToString("yyyy-MM-dd HH:mm:ss:fff");
            parameters.TransactionDateTimeEnd = DateTime.Now.AddMinutes(1).ToString("yyyy-MM-dd HH:mm:ss:fff");
            parameters.TransactionID = _oCC.TransactionNumber;

            try
            {
                response = express.TransactionQuery(credentials, application, parameters, extended);
            }
            catch (Exception e)
            {
                response = new shCCP_core.ElementReportingAPI.Response();
                response.ExpressResponseCode = "99";
                response.ExpressResponseMessage = e.Message;
            }

            // Logged for every outcome, before the code check, including synthetic code 99
            // failures.
            Utils.WriteToEventLog(ElementUtils.GetEventLogMessage(SERVICE_NAME, "TransactionQuery", response.ExpressResponseCode, "N/A", response.ReportingID));

            if (Convert.ToInt32(response.ExpressResponseCode) == 0)
            {
                // Parse the response data as XML
                try
                {
                    System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                    xmlDoc.LoadXml(response.ReportingData);
                    // Each path reads the first Item under Items. A missing node throws
                    // NullReferenceException on InnerText, and the catch below turns that into
                    // code 99.
                    string expMonth = xmlDoc.SelectSingleNode("Items/Item/ExpirationMonth").InnerText;
                    string expYear = xmlDoc.SelectSingleNode("Items/Item/ExpirationYear").InnerText;
                    // Expiry uses a two-digit year offset from 2000 and day 1: month "07" and year
                    // "27" give year 2027, month 7, day 1. A month outside 1 to 12 throws and is
                    // caught below.
                    _oCC.ExpDate = new DateTime(2000 + Convert.ToInt32(expYear), Convert.ToInt32(expMonth), 1);
                    _oCC.MaskedCardNumber = xmlDoc.SelectSingleNode("Items/Item/CardNumberMasked").InnerText;
                    _oCC.ChargeAccountTypeID = ElementUtils.GetPaymentAccountTypeID(xmlDoc.SelectSingleNode("Items/Item/CardType").InnerText, xmlDoc.SelectSingleNode("Items/Item/CardLogo").InnerText);
                    // Invariant culture makes "12.50" parse the same way whatever the server's
                    // regional settings are.
                    _oCC.Amount = double.Parse(xmlDoc.SelectSingleNode("Items/Item/ApprovedAmount").InnerText, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (Exception e)
                {
                    Utils.WriteToEventLog("Error retrieving transaction data from WorldPay. Error: " + e.Message);
                    // Setting code 99 on the existing response flips the return below to false,
                    // even though the query itself succeeded.
                    response.ExpressResponseCode = "99";
                    response.ExpressResponseMessage = e.Message;
                }
            }
            // The code is read after parsing, so both a failed query and a parse failure report
            // false.
            return (Convert.ToInt32(response.ExpressResponseCode) == 0);
        }

        /// <summary>
        /// Public entry for the stored-account lookup, done through the services API.
        /// </summary>
        public bool GetCardData()
        {
            return GetCCDataFromVault();
        }

        private bool GetCCDataFromVault()
        {
            return GetDataFromVault(true);
        }

        /// <summary>
        /// Reads the stored payment account named by the CCObject's PaymentAccountID and copies its
        /// expiry, truncated card number and account type into the CCObject. It returns true only
        /// when the query succeeds and every field parses. Unlike the reporting lookup, it leaves
        /// Amount unchanged.
        /// </summary>
        private bool GetDataFromVault(bool CreditCard)
        {
            shCCP_core.ElementServicesAPI.Express express = new shCCP_core.ElementServicesAPI.Express();
            shCCP_core.ElementServicesAPI.Credentials credentials = GetServiceCredentials();
            shCCP_core.ElementServicesAPI.Application application = GetServiceApplication();
            shCCP_core.ElementServicesAPI.Response response = new shCCP_core.ElementServicesAPI.Response();
            shCCP_core.ElementServicesAPI.PaymentAccountParameters parameters = new shCCP_core.ElementServicesAPI.PaymentAccountParameters();
            shCCP_core.ElementServicesAPI.ExtendedParameters[] extended = new shCCP_core.ElementServicesAPI.ExtendedParameters[] { };

            // Services calls use ServiceURL unchanged; only reporting calls rewrite it.
            express.Url = _urls.ServiceURL;
            parameters.PaymentAccountID = _oCC.PaymentAccountID;

            try
            {
                response = express.PaymentAccountQuery(credentials, application, parameters, extended);
            }
            catch (Exception e)
            {
                response = new shCCP_core.ElementServicesAPI.Response();
                response.ExpressResponseCode = "99";
                response.ExpressResponseMessage = e.Message;
            }

            // Logged before parsing, so a query that succeeds but returns unusable XML is still
            // logged with code 0.
            Utils.WriteToEventLog(ElementUtils.GetEventLogMessage(SERVICE_NAME, "PaymentAccountQuery", response.ExpressResponseCode, "N/A", response.ServicesID));

            if (Convert.ToInt32(response.ExpressResponseCode) == 0)
            {
                // Parse the response data as XML
                try
                {
                    // The node names differ from the reporting query: TruncatedCardNumber,
                    // PaymentAccountType and PaymentBrand take the place of CardNumberMasked,
                    // CardType and CardLogo.
                    System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                    xmlDoc.LoadXml(response.QueryData);
                    string expMonth = xmlDoc.SelectSingleNode("Items/Item/ExpirationMonth").InnerText;
                    string expYear = xmlDoc.SelectSingleNode("Items/Item/ExpirationYear").InnerText;
                    // Same year and month rule as the transaction lookup: year "30" and month "1"
                    // give year 2030, month 1, day 1.
                    _oCC.ExpDate = new DateTime(2000 + Convert.ToInt32(expYear), Convert.ToInt32(expMonth), 1);
                    _oCC.MaskedCardNumber = xmlDoc.SelectSingleNode("Items/Item/TruncatedCardNumber").InnerText;
                    // GetPaymentAccountTypeID maps the gateway's type and brand strings to the
                    // application's charge account type ID.
                    _oCC.ChargeAccountTypeID = ElementUtils.GetPaymentAccountTypeID(xmlDoc.SelectSingleNode("Items/Item/PaymentAccountType").InnerText, xmlDoc.SelectSingleNode("Items/Item/PaymentBrand").InnerText);
                }
                catch (Exception e)
                {
                    // A fresh response replaces the old one here. Only its code matters, since the
                    // return below is its sole later reader.
                    response = new shCCP_core.ElementServicesAPI.Response();
                    response.ExpressResponseCode = "99";
                    response.ExpressResponseMessage = e.Message;
                }
            }
            return (Convert.ToInt32(response.ExpressResponseCode) == 0);
        }

        /// <summary>
        /// Stores a bank account as a vault payment account. The account number comes from the
        /// argument, the routing number from the CCObject, and Checking picks checking or savings.
        /// The card block is sent empty. On success, the new PaymentAccountID is kept on the
        /// CCObject for later sales and credits.
        /// </summary>
        public bool AddBankingAccount(string AccountNumber, bool Checking)
        {
            if (CredentialsExist() == false)
                return false;

            shCCP_core.ElementServicesAPI.Express express = new shCCP_core.ElementServicesAPI.Express();
            shCCP_core.ElementServicesAPI.Credentials credentials = GetServiceCredentials();
            shCCP_core.ElementServicesAPI.Application application = GetServiceApplication();
            shCCP_core.ElementServicesAPI.Response response = new shCCP_core.ElementServicesAPI.Response();
            shCCP_core.ElementServicesAPI.Address address = new shCCP_core.ElementServicesAPI.Address();
            shCCP_core.ElementServicesAPI.PaymentAccount payAcct = new shCCP_core.ElementServicesAPI.PaymentAccount();
            shCCP_core.ElementServicesAPI.Card card = new shCCP_core.ElementServicesAPI.Card();
            shCCP_core.ElementServicesAPI.DemandDepositAccount dda = new shCCP_core.ElementServicesAPI.DemandDepositAccount();
            shCCP_core.ElementServicesAPI.ExtendedParameters[] extended = new shCCP_core.ElementServicesAPI.ExtendedParameters[] { };

            express.Url = _urls.ServiceURL;
            // The account number is sent only on create; the update methods below leave the bank
            // block empty.
            dda.AccountNumber = AccountNumber;
            dda.RoutingNumber = _oCC.RoutingNumber;

            // false selects savings, since this method has no other bank account type.
            payAcct.PaymentAccountType = Checking ? shCCP_core.ElementServicesAPI.PaymentAccountType.Checking : shCCP_core.ElementServicesAPI.PaymentAccountType.Savings;
            payAcct.PaymentAccountReferenceNumber = (_oCC.CustomerName + "-" + _oCC.NameOnAccount).Substring(0, Math.Min(50, (_oCC.CustomerName + "-" + _oCC.NameOnAccount).Length));

            address.BillingName = _oCC.NameOnAccount;
            address.BillingCity = _oCC.City.Substring(0, Math.Min(40, _oCC.City.Length));
            address.BillingState = _oCC.State.Substring(0, Math.Min(30, _oCC.State.Length));
            address.BillingZipcode = _oCC.Zip.Substring(0, Math.Min(20, _oCC.Zip.Length));
            string billingAddress = _oCC.Address.Replace("\n", "\r");
            string[] arrayBilling = billingAddress.Split(new char[] { '\r' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (arrayBilling.GetLength(0) > 0)
                address.BillingAddress1 = arrayBilling[0].Substring(0, Math.Min(50, arrayBilling[0].Length));
            if (arrayBilling.GetLength(0) > 1)
                address.BillingAddress2 = arrayBilling[1].Substring(0, Math.Min(50, arrayBilling[1].Length));

            try
            {
                response = express.PaymentAccountCreate(credentials, application, payAcct, card, dda, address, extended);
            }
            catch (Exception e)
            {
                response = new shCCP_core.ElementServicesAPI.Response();
                response.ExpressResponseCode = "99";
                response.ExpressResponseMessage = e.Message;
            }

            // Results are written before the ID and mask updates, so the CCObject carries the
            // outcome even when the later steps change nothing.
            _oCC.SetResults(Convert.ToInt32(response.ExpressResponseCode), response.ExpressResponseMessage);

            // Set whatever the outcome, so a failed create still marks the CCObject as checking or
            // savings.
            _oCC.ChargeAccountTypeID = Checking ? (int)enmChargeAccountType.CHECKING : (int)enmChargeAccountType.SAVINGS;

            // PaymentAccountID is read only on success; on failure the CCObject keeps its previous
            // ID.
            if (Convert.ToInt32(response.ExpressResponseCode) == 0)
                _oCC.PaymentAccountID = response.PaymentAccount.PaymentAccountID;

            // Masks only when no mask exists yet: account "000123456789" gives "x6789". A number
            // shorter than four characters leaves the mask empty.
            if ((AccountNumber.Length >= 4) && (_oCC.MaskedCardNumber.Length == 0))
                _oCC.MaskedCardNumber = "x" + AccountNumber.Substring(AccountNumber.Length - 4);

            // Written after every result has been set on the CCObject, for success and failure
            // alike.
            Utils.WriteToEventLog(ElementUtils.GetEventLogMessage(SERVICE_NAME, "PaymentAccountCreate", response.ExpressResponseCode, "N/A", response.ServicesID));

            return (Convert.ToInt32(response.ExpressResponseCode) == 0);
        }

        /// <summary>
        /// Updates the stored bank account's reference and billing address in the vault, identified
        /// by the CCObject's PaymentAccountID. The demand deposit and card blocks are sent empty,
        /// so no account or routing number goes with this request.
        /// </summary>
        public bool UpdateBankingAccount()
        {
            if (CredentialsExist() == false)
                return false;

            shCCP_core.ElementServicesAPI.Express express = new shCCP_core.ElementServicesAPI.Express();
            shCCP_core.ElementServicesAPI.Credentials credentials = GetServiceCredentials();
            shCCP_core.ElementServicesAPI.Application application = GetServiceApplication();
            shCCP_core.ElementServicesAPI.Response response = new shCCP_core.ElementServicesAPI.Response();
            shCCP_core.ElementServicesAPI.Address address = new shCCP_core.ElementServicesAPI.Address();
            shCCP_core.ElementServicesAPI.PaymentAccount payAcct = new shCCP_core.ElementServicesAPI.PaymentAccount();
            shCCP_core.ElementServicesAPI.Card card = new shCCP_core.ElementServicesAPI.Card();
            shCCP_core.ElementServicesAPI.DemandDepositAccount dda = new shCCP_core.ElementServicesAPI.DemandDepositAccount();
            shCCP_core.ElementServicesAPI.ExtendedParameters[] extended = new shCCP_core.ElementServicesAPI.ExtendedParameters[] { };

            express.Url = _urls.ServiceURL;

            payAcct.PaymentAccountID = _oCC.PaymentAccountID;
            // Only an exact CHECKING type ID maps to checking. Every other value, including any
            // card type, maps to savings.
            payAcct.PaymentAccountType = ((_oCC.ChargeAccountTypeID == (int)enmChargeAccountType.CHECKING) ? shCCP_core.ElementServicesAPI.PaymentAccountType.Checking : shCCP_core.ElementServicesAPI.PaymentAccountType.Savings);
            payAcct.PaymentAccountReferenceNumber = (_oCC.CustomerName + "-" + _oCC.NameOnAccount).Substring(0, Math.Min(50, (_oCC.CustomerName + "-" + _oCC.NameOnAccount).Length));

            address.BillingName = _oCC.NameOnAccount;
            address.BillingCity = _oCC.City.Substring(0, Math.Min(40, _oCC.City.Length));
            address.BillingState = _oCC.State.Substring(0, Math.Min(30, _oCC.State.Length));
            address.BillingZipcode = _oCC.Zip.Substring(0, Math.Min(20, _oCC.Zip.Length));
            string billingAddress = _oCC.Address.Replace("\n", "\r");
            string[] arrayBilling = billingAddress.Split(new char[] { '\r' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (arrayBilling.GetLength(0) > 0)
                address.BillingAddress1 = arrayBilling[0].Substring(0, Math.Min(50, arrayBilling[0].Length));
            if (arrayBilling.GetLength(0) > 1)
                address.BillingAddress2 = arrayBilling[1].Substring(0, Math.Min(50, arrayBilling[1].Length));

            try
            {
                response = express.PaymentAccountUpdate(credentials, application, payAcct, card, dda, address, extended);
            }
            catch (Exception e)
            {
                response = new shCCP_core.ElementServicesAPI.Response();
                response.ExpressResponseCode = "99";
                response.ExpressResponseMessage = e.Message;
            }
            _oCC.SetResults(Convert.ToInt32(response.ExpressResponseCode), response.ExpressResponseMessage);

            // The log label here is the method name, so logs show UpdateBankingAccount while the
            // request sent was PaymentAccountUpdate.
            Utils.WriteToEventLog(ElementUtils.GetEventLogMessage(SERVICE_NAME, "UpdateBankingAccount", response.ExpressResponseCode, "N/A", response.ServicesID));
            return (Convert.ToInt32(response.ExpressResponseCode) == 0);
        }

        /// <summary>
        /// Updates the stored card's expiry, cardholder name, reference and billing address through
        /// the same update call used for bank accounts, with the type fixed to credit or debit
        /// card. No card number is set on the card block, so only descriptive data goes out.
        /// </summary>
        public bool UpdateCardData()
        {
            if (CredentialsExist() == false)
                return false;

            shCCP_core.ElementServicesAPI.Express express = new shCCP_core.ElementServicesAPI.Express();
            shCCP_core.ElementServicesAPI.Credentials credentials = GetServiceCredentials();
            shCCP_core.ElementServicesAPI.Application application = GetServiceApplication();
            shCCP_core.ElementServicesAPI.Response response = new shCCP_core.ElementServicesAPI.Response();
            shCCP_core.ElementServicesAPI.Address address = new shCCP_core.ElementServicesAPI.Address();
            shCCP_core.ElementServicesAPI.PaymentAccount payAcct = new shCCP_core.ElementServicesAPI.PaymentAccount();
            shCCP_core.ElementServicesAPI.Card card = new shCCP_core.ElementServicesAPI.Card();
            shCCP_core.ElementServicesAPI.DemandDepositAccount dda = new shCCP_core.ElementServicesAPI.DemandDepositAccount();
            shCCP_core.ElementServicesAPI.ExtendedParameters[] extended = new shCCP_core.ElementServicesAPI.ExtendedParameters[] { };

            express.Url = _urls.ServiceURL;

            // Expiry goes out as a two-digit month and year: month 3 of year 2029 gives "03" and
            // "29". The day component is not sent.
            card.ExpirationMonth = _oCC.ExpDate.ToString("MM");
            card.ExpirationYear = _oCC.ExpDate.ToString("yy");
            card.CardholderName = _oCC.NameOnAccount;

            payAcct.PaymentAccountID = _oCC.PaymentAccountID;
            payAcct.PaymentAccountType = shCCP_core.ElementServicesAPI.PaymentAccountType.CreditDebitCard;
            payAcct.PaymentAccountReferenceNumber = (_oCC.CustomerName + "-" + _oCC.NameOnAccount).Substring(0, Math.Min(50, (_oCC.CustomerName + "-" + _oCC.NameOnAccount).Length));

            address.BillingName = _oCC.NameOnAccount;
            address.BillingCity = _oCC.City.Substring(0, Math.Min(40, _oCC.City.Length));
            address.BillingState = _oCC.State.Substring(0, Math.Min(30, _oCC.State.Length));
            address.BillingZipcode = _oCC.Zip.Substring(0, Math.Min(20, _oCC.Zip.Length));
            string billingAddress = _oCC.Address.Replace("\n", "\r");
            string[] arrayBilling = billingAddress.Split(new char[] { '\r' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (arrayBilling.GetLength(0) > 0)
                address.BillingAddress1 = arrayBilling[0].Substring(0, Math.Min(50, arrayBilling[0].Length));
            if (arrayBilling.GetLength(0) > 1)
                address.BillingAddress2 = arrayBilling[1].Substring(0, Math.Min(50, arrayBilling[1].Length));
            try
            {
                response = express.PaymentAccountUpdate(credentials, application, payAcct, card, dda, address, extended);
            }
            catch (Exception e)
            {
                response = new shCCP_core.ElementServicesAPI.Response();
                response.ExpressResponseCode = "99";
                response.ExpressResponseMessage = e.Message;
            }
            _oCC.SetResults(Convert.ToInt32(response.ExpressResponseCode), response.ExpressResponseMessage);

            Utils.WriteToEventLog(ElementUtils.GetEventLogMessage(SERVICE_NAME, "UpdateCardData", response.ExpressResponseCode, "N/A", response.ServicesID));

            return (Convert.ToInt32(response.ExpressResponseCode) == 0);
        }

        /// <summary>
        /// Removes the stored payment account named by PaymentAccountID from the vault. The
        /// CCObject keeps its PaymentAccountID after both success and failure.
        /// </summary>
        public bool DeleteCard()
        {
            if (CredentialsExist() == false)
                return false;

            shCCP_core.ElementServicesAPI.Express express = new shCCP_core.ElementServicesAPI.Express();
            shCCP_core.ElementServicesAPI.Credentials credentials = GetServiceCredentials();
            shCCP_core.ElementServicesAPI.Application application = GetServiceApplication();
            shCCP_core.ElementServicesAPI.Response response = new shCCP_core.ElementServicesAPI.Response();
            shCCP_core.ElementServicesAPI.PaymentAccount payAcct = new shCCP_core.ElementServicesAPI.PaymentAccount();
            shCCP_core.ElementServicesAPI.ExtendedParameters[] extended = new shCCP_core.ElementServicesAPI.ExtendedParameters[] { };

            express.Url = _urls.ServiceURL;
            payAcct.PaymentAccountID = _oCC.PaymentAccountID;

            try
            {
                response = express.PaymentAccountDelete(credentials, application, payAcct, extended);
            }
            catch (Exception e)
            {
                response = new shCCP_core.ElementServicesAPI.Response();
                response.ExpressResponseCode = "99";
                response.ExpressResponseMessage = e.Message;
            }

            _oCC.SetResults(Convert.ToInt32(response.ExpressResponseCode), response.ExpressResponseMessage);

            Utils.WriteToEventLog(ElementUtils.GetEventLogMessage(SERVICE_NAME, "PaymentAccountDelete", response.ExpressResponseCode, "N/A", response.ServicesID));

            return (Convert.ToInt32(response.ExpressResponseCode) == 0);
        }

        public void ShowFullCardNumber()
        {
        }

        /// <summary>
        /// Charges the stored payment account for the CCObject amount. Checking and savings types
        /// go through CheckSale, and all other types go through CreditCardSale. In both cases the
        /// account travels as an extended parameter keyed "PaymentAccount", while the card or bank
        /// block carries no account number. If the sale call itself throws, a reversal is sent
        /// before the failure is recorded.
        /// </summary>
        public bool ProcessCardByPaymentAccountID()
        {
            if (CredentialsExist() == false)
                return false;

            shCCP_core.ElementAPI.Express express = new shCCP_core.ElementAPI.Express();
            shCCP_core.ElementAPI.Credentials credentials = GetTransCredentials();
            shCCP_core.ElementAPI.Application application = GetTransApplication();
            shCCP_core.ElementAPI.Terminal terminal = new shCCP_core.ElementAPI.Terminal();
            shCCP_core.ElementAPI.Transaction transaction = new shCCP_core.ElementAPI.Transaction();
            shCCP_core.ElementAPI.Address address = new shCCP_core.ElementAPI.Address();
            shCCP_core.ElementAPI.PaymentAccount payAcct = new shCCP_core.ElementAPI.PaymentAccount();
            shCCP_core.ElementAPI.ExtendedParameters[] extended = new ExtendedParameters[1];

            // Creates the Tag once, with ReferenceNumber for both arguments, and stores it on the
            // CCObject. Later calls, including the reversal, then reuse the same reference and
            // ticket numbers.
            if (_oCC.Tag == null)
                _oCC.Tag = new ElementAdditionalData(_oCC.ReferenceNumber, _oCC.ReferenceNumber);

            express.Url = _urls.TransactionURL;

            // Two decimals: an amount of 100 becomes "100.00".
            transaction.TransactionAmount = string.Format("{0:0.00}", _oCC.Amount);
            transaction.MarketCode = MarketCode.Retail;
            transaction.ReferenceNumber = ((ElementAdditionalData)_oCC.Tag).ReferenceNumber;
            transaction.TicketNumber = ((ElementAdditionalData)_oCC.Tag).TicketNumber;
            transaction.RecurringFlag = (_oCC.RecurringTransaction ? BooleanType.Enabled : BooleanType.Disabled);
            transaction.DuplicateCheckDisableFlag = (_oCC.DisableDupCheck ? BooleanType.Enabled : BooleanType.Disabled);
            // This assignment replaces the Retail value set above, so ECommerce is the market code
            // sent.
            transaction.MarketCode = MarketCode.ECommerce;

            terminal.TerminalID = _sTerminalID;
            // These terminal values describe a card on file with no CVV, which fits charging a
            // stored account with the cardholder absent.
            terminal.CardPresentCode = CardPresentCode.OnFile;
            terminal.CardholderPresentCode = CardholderPresentCode.OnFile;
            terminal.CardInputCode = CardInputCode.ManualKeyed;
            terminal.CVVPresenceCode = CVVPresenceCode.NotProvided;
            terminal.TerminalCapabilityCode = TerminalCapabilityCode.ElectronicCapable;
            terminal.TerminalEnvironmentCode = TerminalEnvironmentCode.Limited;
            terminal.MotoECICode = MotoECICode.Unknown;
            terminal.TerminalType = TerminalType.ECommerce;

            payAcct.PaymentAccountID = _oCC.PaymentAccountID;

            // The single slot carries the stored account reference for the sale.
            extended[0] = new ExtendedParameters();
            extended[0].Key = "PaymentAccount";
            extended[0].Value = payAcct;

            shCCP_core.ElementAPI.Response response = null;
            // Bank account types are decided by ChargeAccountTypeID alone on this path.
            if ((_oCC.ChargeAccountTypeID == (int)enmChargeAccountType.CHECKING) || (_oCC.ChargeAccountTypeID == (int)enmChargeAccountType.SAVINGS))
            {
                shCCP_core.ElementAPI.DemandDepositAccount dda = new shCCP_core.ElementAPI.DemandDepositAccount();
                shCCP_core.ElementAPI.Identification oIdentification = new shCCP_core.ElementAPI.Identification();
                // Only the account type is set on dda; no account or routing number is added here.
                dda.DDAAccountType = (_oCC.ChargeAccountTypeID == (int)enmChargeAccountType.CHECKING ? DDAAccountType.Checking : DDAAccountType.Savings);
                try
                {
                    response = express.CheckSale(credentials, application, terminal, dda, transaction, oIdentification, address, extended);
                    Utils.WriteToEventLog(ElementUtils.GetEventLogMessage(SERVICE_NAME, "CheckSale", response.ExpressResponseCode, response.Transaction.TransactionID, "N/A"));
                }
                catch (Exception e)
                {
                    // A null response means the sale call threw before returning, so a reversal is
                    // sent. If the exception came from the log line after a response arrived,
                    // response is already set and no reversal is sent.
                    if (response == null)
                        CommunicationReversal();

                    // The synthetic response gets its own Transaction, so the TransactionID read
                    // after the branch never meets a null Transaction.
                    response = new shCCP_core.ElementAPI.Response();
                    response.Transaction = new Transaction();
                    response.ExpressResponseCode = "99";
                    response.ExpressResponseMessage = e.Message;
                    response.Transaction.TransactionID = "";
                }
            }
            else
            {
                // Credit Card
                shCCP_core.ElementAPI.Card card = new shCCP_core.ElementAPI.Card();

                // The card block stays empty; the charge relies on the stored account in
                // extended[0].
                try
                {
                    response = express.CreditCardSale(credentials, application, terminal, card, transaction, address, extended);
                    Utils.WriteToEventLog(ElementUtils.GetEventLogMessage(SERVICE_NAME, "CreditCardSale", response.ExpressResponseCode, response.Transaction.TransactionID, "N/A"));
                }
                catch (Exception e)
                {
                    if (response == null)
                        CommunicationReversal();

                    response = new shCCP_core.ElementAPI.Response();
                    response.Transaction = new Transaction();
                    response.ExpressResponseCode = "99";
                    response.ExpressResponseMessage = e.Message;
                    response.Transaction.TransactionID = "";
                }
            }

            // Set for both branches. After an exception, TransactionNumber becomes the empty
            // string from the synthetic response.
            _oCC.SetResults(Convert.ToInt32(response.ExpressResponseCode), response.ExpressResponseMessage);
            _oCC.TransactionNumber = response.Transaction.TransactionID;

            return (Convert.ToInt32(response.ExpressResponseCode) == 0);
        }

        /// <summary>
        /// Completes an earlier authorization for the current CCObject amount. The authorization is
        /// identified by the CCObject's TransactionNumber, and the completion's own ID then
        /// replaces it, so after a failure TransactionNumber is empty. No payment account is
        /// attached.
        /// </summary>
        public bool ProcessCardByTransactionID()
        {
            if (CredentialsExist() == false)
                return false;

            shCCP_core.ElementAPI.Express express = new shCCP_core.ElementAPI.Express();
            shCCP_core.ElementAPI.Credentials credentials = GetTransCredentials();
            shCCP_core.ElementAPI.Application application = GetTransApplication();
            shCCP_core.ElementAPI.Terminal terminal = new shCCP_core.ElementAPI.Terminal();
            shCCP_core.ElementAPI.Transaction transaction = new shCCP_core.ElementAPI.Transaction();
            shCCP_core.ElementAPI.PaymentAccount payAcct = new shCCP_core.ElementAPI.PaymentAccount();
            shCCP_core.ElementAPI.ExtendedParameters[] extended = new ExtendedParameters[] { };
            shCCP_core.ElementAPI.Response response = null;

            if (_oCC.Tag == null)
                _oCC.Tag = new ElementAdditionalData(_oCC.ReferenceNumber, _oCC.ReferenceNumber);

            express.Url = _urls.TransactionURL;

            transaction.TransactionAmount = string.Format("{0:0.00}", _oCC.Amount);
            transaction.MarketCode = MarketCode.Retail;
            transaction.ReferenceNumber = ((ElementAdditionalData)_oCC.Tag).ReferenceNumber;
            transaction.TicketNumber = ((ElementAdditionalData)_oCC.Tag).TicketNumber;
            transaction.MarketCode = MarketCode.ECommerce;
            // The earlier authorization's ID, which AuthorizeCardByPaymentAccountID stores on the
            // CCObject when it succeeds.
            transaction.TransactionID = _oCC.TransactionNumber;
            transaction.RecurringFlag = (_oCC.RecurringTransaction ? BooleanType.Enabled : BooleanType.Disabled);
            transaction.DuplicateCheckDisableFlag = (_oCC.DisableDupCheck ? BooleanType.Enabled : BooleanType.Disabled);

            terminal.TerminalID = _sTerminalID;
            terminal.CardPresentCode = CardPresentCode.OnFile;
            terminal.CardholderPresentCode = CardholderPresentCode.OnFile;
            terminal.CardInputCode = CardInputCode.ManualKeyed;
            terminal.CVVPresenceCode = CVVPresenceCode.NotProvided;
            terminal.TerminalCapabilityCode = TerminalCapabilityCode.ElectronicCapable;
            terminal.TerminalEnvironmentCode = TerminalEnvironmentCode.Limited;
            terminal.MotoECICode = MotoECICode.Unknown;
            terminal.TerminalType = TerminalType.ECommerce;

            try
            {
                // The request carries only terminal and transaction data, with no card, address or
                // account block.
                response = express.CreditCardAuthorizationCompletion(credentials, application, terminal, transaction, extended);
            }
            catch (Exception e)
            {
                response = new shCCP_core.ElementAPI.Response();
                response.Transaction = new Transaction();
                response.ExpressResponseCode = "99";
                response.ExpressResponseMessage = e.Message;
                response.Transaction.TransactionID = "";
            }

            _oCC.SetResults(Convert.ToInt32(response.ExpressResponseCode), response.ExpressResponseMessage);
            _oCC.TransactionNumber = response.Transaction.TransactionID;

            // Logged after the CCObject is updated, with the new transaction ID, or an empty one
            // after an exception.
            Utils.WriteToEventLog(ElementUtils.GetEventLogMessage(SERVICE_NAME, "CreditCardAuthorizationCompletion", response.ExpressResponseCode, response.Transaction.TransactionID, "N/A"));

            return (Convert.ToInt32(response.ExpressResponseCode) == 0);
        }

        public bool ProcessCardNoAccount()
        {
            return false;
        }

        /// <summary>
        /// Places a hold on the stored card for the CCObject amount without capturing it.
        /// ProcessCardByTransactionID can later complete it using the stored TransactionNumber.
        /// Bank account types are refused with code 99 before any request, and on return the
        /// CCObject holds the result, transaction number and approval number.
        /// </summary>
        public bool AuthorizeCardByPaymentAccountID()
        {
            if (CredentialsExist() == false)
                return false;

            // Any one of the three tests refuses the call, so the ACH flag rejects it even when
            // the account type is a card type.
            if ((_oCC.IsACHType == true) || (_oCC.ChargeAccountTypeID == (int)enmChargeAccountType.SAVINGS) || (_oCC.ChargeAccountTypeID == (int)enmChargeAccountType.CHECKING))
            {
                _oCC.SetResults(99, "Authorizing a charge for an ACH transaction is not supported by this vault.");
                _oCC.TransactionNumber = "";
                return false;
            }

            shCCP_core.ElementAPI.Express express = new shCCP_core.ElementAPI.Express();
            shCCP_core.ElementAPI.Credentials credentials = GetTransCredentials();
            shCCP_core.ElementAPI.Application application = GetTransApplication();
            shCCP_core.ElementAPI.Terminal terminal = new shCCP_core.ElementAPI.Terminal();
            shCCP_core.ElementAPI.Card card = new shCCP_core.ElementAPI.Card();
            shCCP_core.ElementAPI.Transaction transaction = new shCCP_core.ElementAPI.Transaction();
            shCCP_core.ElementAPI.Address address = new shCCP_core.ElementAPI.Address();
            shCCP_core.ElementAPI.PaymentAccount payAcct = new shCCP_core.ElementAPI.PaymentAccount();
            shCCP_core.ElementAPI.ExtendedParameters[] extended = new ExtendedParameters[1];
            shCCP_core.ElementAPI.Response response = null;

            if (_oCC.Tag == null)
                _oCC.Tag = new ElementAdditionalData(_oCC.ReferenceNumber, _oCC.ReferenceNumber);

            express.Url = _urls.TransactionURL;

            transaction.TransactionAmount = string.Format("{0:0.00}", _oCC.Amount);
            transaction.MarketCode = MarketCode.Retail;
            transaction.ReferenceNumber = ((ElementAdditionalData)_oCC.Tag).ReferenceNumber;
            transaction.TicketNumber = ((ElementAdditionalData)_oCC.Tag).TicketNumber;
            transaction.MarketCode = MarketCode.ECommerce;
            transaction.RecurringFlag = (_oCC.RecurringTransaction ? BooleanType.Enabled : BooleanType.Disabled);
            transaction.DuplicateCheckDisableFlag = (_oCC.DisableDupCheck ? BooleanType.Enabled : BooleanType.Disabled);

            terminal.TerminalID = _sTerminalID;
            terminal.CardPresentCode = CardPresentCode.OnFile;
            terminal.CardholderPresentCode = CardholderPresentCode.OnFile;
            terminal.CardInputCode = CardInputCode.ManualKeyed;
            terminal.CVVPresenceCode = CVVPresenceCode.NotProvided;
            terminal.TerminalCapabilityCode = TerminalCapabilityCode.ElectronicCapable;
            terminal.TerminalEnvironmentCode = TerminalEnvironmentCode.Limited;
            terminal.MotoECICode = MotoECICode.Unknown;
            terminal.TerminalType = TerminalType.ECommerce;

            payAcct.PaymentAccountID = _oCC.PaymentAccountID;

            extended[0] = new ExtendedParameters();
            extended[0].Key = "PaymentAccount";
            extended[0].Value = payAcct;

            try
            {
                response = express.CreditCardAuthorization(credentials, application, terminal, card, transaction, address, extended);
            }
            catch (Exception e)
            {
                // ApprovalNumber is set to empty here too, because the line after the catch copies
                // it into AuthorizationNumber.
                response = new shCCP_core.ElementAPI.Response();
                response.Transaction = new Transaction();
                response.ExpressResponseCode = "99";
                response.ExpressResponseMessage = e.Message;
                response.Transaction.TransactionID = "";
                response.Transaction.ApprovalNumber = "";
            }

            _oCC.SetResults(Convert.ToInt32(response.ExpressResponseCode), response.ExpressResponseMessage);
            _oCC.TransactionNumber = response.Transaction.TransactionID;
            // The approval code is kept separately from the transaction ID; only the transaction
            // ID is used by the completion.
            _oCC.AuthorizationNumber = response.Transaction.ApprovalNumber;

            Utils.WriteToEventLog(ElementUtils.GetEventLogMessage(SERVICE_NAME, "CreditCardAuthorization", response.ExpressResponseCode, response.Transaction.TransactionID, "N/A"));
            return (Convert.ToInt32(response.ExpressResponseCode) == 0);
        }

        /// <summary>
        /// Always returns false. For bank account types, it also records code 99 and clears
        /// TransactionNumber; for other types, the CCObject is left untouched.
        /// </summary>
        public bool AuthorizeCardNoAccount()
        {
            if ((_oCC.IsACHType == true) || (_oCC.ChargeAccountTypeID == (int)enmChargeAccountType.SAVINGS) || (_oCC.ChargeAccountTypeID == (int)enmChargeAccountType.CHECKING))
            {
                _oCC.SetResults(99, "Authorizing a charge for an ACH transaction is not supported by this vault.");
                _oCC.TransactionNumber = "";
            }

            return false;
        }

        /// <summary>
        /// Reports whether the bank transaction named by TransactionNumber is still pending, by
        /// asking the reporting API. Missing settings, a failed query or unreadable XML all return
        /// false. A false result sends CreditCardByTransactionID down the return path instead of
        /// the void path.
        /// </summary>
        private bool ACHTransIsPending()
        {
            if (CredentialsExist() == false)
                return false;

            shCCP_core.ElementReportingAPI.Express express = new shCCP_core.ElementReportingAPI.Express();
            shCCP_core.ElementReportingAPI.Credentials credentials = GetReportingCredentials();
            shCCP_core.ElementReportingAPI.Application application = GetReportingApplication();
            shCCP_core.ElementReportingAPI.Parameters parameters = new shCCP_core.ElementReportingAPI.Parameters();
            shCCP_core.ElementReportingAPI.ExtendedParameters[] extended = new shCCP_core.ElementReportingAPI.ExtendedParameters[] { };
            shCCP_core.ElementReportingAPI.Response response = new shCCP_core.ElementReportingAPI.Response();

            express.Url = _urls.ServiceURL.Replace("services", "reporting");
            // Only the transaction ID filters this query; unlike GetCardDataFromTransaction, no
            // time window is set.
            parameters.TransactionID = _oCC.TransactionNumber;

            try
            {
                response = express.TransactionQuery(credentials, application, parameters, extended);
            }
            catch (Exception e)
            {
                response = new shCCP_core.ElementReportingAPI.Response();
                response.ExpressResponseCode = "99";
                response.ExpressResponseMessage = e.Message;
            }

            Utils.WriteToEventLog(ElementUtils.GetEventLogMessage(SERVICE_NAME, "TransactionQuery", response.ExpressResponseCode, "N/A", response.ReportingID));

            if (Convert.ToInt32(response.ExpressResponseCode) == 0)
            {
                string sTransStatus = "";
                // Parse the response data as XML
                try
                {
                    System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                    xmlDoc.LoadXml(response.ReportingData);
                    // Only the first Item's status is read. The comparison below ignores case, so
                    // "Pending" and "PENDING" both count.
                    sTransStatus = xmlDoc.SelectSingleNode("Items/Item/TransactionStatus").InnerText;
                }
                catch
                {
                    return false;
                }
                return (sTransStatus.ToLower() == "pending");
            }
            else
                return false;
        }

        /// <summary>
        /// Refunds or cancels the transaction named by TransactionNumber for the CCObject amount.
        /// Checking and savings types are voided while still pending and returned otherwise; other
        /// types go through a card return. No payment account is attached, and ReverseCharge uses
        /// this same path.
        /// </summary>
        public bool CreditCardByTransactionID()
        {
            if (CredentialsExist() == false)
                return false;

            shCCP_core.ElementAPI.Express express = new shCCP_core.ElementAPI.Express();
            shCCP_core.ElementAPI.Credentials credentials = GetTransCredentials();
            shCCP_core.ElementAPI.Application application = GetTransApplication();
            shCCP_core.ElementAPI.Terminal terminal = new shCCP_core.ElementAPI.Terminal();
            shCCP_core.ElementAPI.Transaction transaction = new shCCP_core.ElementAPI.Transaction();
            shCCP_core.ElementAPI.PaymentAccount payAcct = new shCCP_core.ElementAPI.PaymentAccount();
            shCCP_core.ElementAPI.ExtendedParameters[] extended = new ExtendedParameters[] { };

            if (_oCC.Tag == null)
                _oCC.Tag = new ElementAdditionalData(_oCC.ReferenceNumber, _oCC.ReferenceNumber);

            express.Url = _urls.TransactionURL;

            transaction.TransactionAmount = string.Format("{0:0.00}", _oCC.Amount);
            transaction.MarketCode = MarketCode.Retail;
            transaction.ReferenceNumber = ((ElementAdditionalData)_oCC.Tag).ReferenceNumber;
            transaction.TicketNumber = ((ElementAdditionalData)_oCC.Tag).TicketNumber;
            transaction.MarketCode = MarketCode.ECommerce;
            transaction.TransactionID = _oCC.TransactionNumber;
            transaction.RecurringFlag = (_oCC.RecurringTransaction ? BooleanType.Enabled : BooleanType.Disabled);
            transaction.DuplicateCheckDisableFlag = (_oCC.DisableDupCheck ? BooleanType.Enabled : BooleanType.Disabled);

            terminal.TerminalID = _sTerminalID;
            terminal.CardPresentCode = CardPresentCode.OnFile;
            terminal.CardholderPresentCode = CardholderPresentCode.OnFile;
            terminal.CardInputCode = CardInputCode.ManualKeyed;
            terminal.CVVPresenceCode = CVVPresenceCode.NotProvided;
            terminal.TerminalCapabilityCode = TerminalCapabilityCode.ElectronicCapable;
            terminal.TerminalEnvironmentCode = TerminalEnvironmentCode.Limited;
            terminal.MotoECICode = MotoECICode.Unknown;
            terminal.TerminalType = TerminalType.ECommerce;


            shCCP_core.ElementAPI.Response response = null;
            if ((_oCC.ChargeAccountTypeID == (int)enmChargeAccountType.CHECKING) || (_oCC.ChargeAccountTypeID == (int)enmChargeAccountType.SAVINGS))
            {
                try
                {
                    // The pending query runs inside this try, but it catches its own errors and
                    // returns false. A lookup failure therefore leads to CheckReturn rather than
                    // to the catch below.
                    if (ACHTransIsPending() == true)
                    {
                        response = express.CheckVoid(credentials, application, terminal, transaction, extended);
                        Utils.WriteToEventLog(ElementUtils.GetEventLogMessage(SERVICE_NAME, "CheckVoid", response.ExpressResponseCode, response.Transaction.TransactionID, "N/A"));
                    }
                    else
                    {
                        response = express.CheckReturn(credentials, application, terminal, transaction, extended);
                        Utils.WriteToEventLog(ElementUtils.GetEventLogMessage(SERVICE_NAME, "CheckReturn", response.ExpressResponseCode, response.Transaction.TransactionID, "N/A"));
                    }
                }
                catch (Exception e)
                {
                    response = new shCCP_core.ElementAPI.Response();
                    response.Transaction = new Transaction();
                    response.ExpressResponseCode = "99";
                    response.ExpressResponseMessage = e.Message;
                    response.Transaction.TransactionID = "";
                }
            }
            else
            {
                // credit card
                try
                {
                    response = express.CreditCardReturn(credentials, application, terminal, transaction, extended);
                    Utils.WriteToEventLog(ElementUtils.GetEventLogMessage(SERVICE_NAME, "CreditCardReturn", response.ExpressResponseCode, response.Transaction.TransactionID, "N/A"));
                }
                catch (Exception e)
                {
                    response = new shCCP_core.ElementAPI.Response();
                    response.Transaction = new Transaction();
                    response.ExpressResponseCode = "99";
                    response.ExpressResponseMessage = e.Message;
                    response.Transaction.TransactionID = "";
                }
            }

            // As in the sale methods, TransactionNumber now holds the refund's ID in place of the
            // original charge's ID.
            _oCC.SetResults(Convert.ToInt32(response.ExpressResponseCode), response.ExpressResponseMessage);
            _oCC.TransactionNumber = response.Transaction.TransactionID;

            return (Convert.ToInt32(response.ExpressResponseCode) == 0);
        }

        /// <summary>
        /// Issues a credit to the stored card for the CCObject amount without referring to any
        /// earlier transaction. The payment account is the only source of card data.
        /// </summary>
        public bool CreditCardByPaymentAccountID()
        {
            if (CredentialsExist() == false)
                return false;

            shCCP_core.ElementAPI.Express express = new shCCP_core.ElementAPI.Express();
            shCCP_core.ElementAPI.Credentials credentials = GetTransCredentials();
            shCCP_core.ElementAPI.Application application = GetTransApplication();
            shCCP_core.ElementAPI.Terminal terminal = new shCCP_core.ElementAPI.Terminal();
            shCCP_core.ElementAPI.Card card = new shCCP_core.ElementAPI.Card();
            shCCP_core.ElementAPI.Transaction transaction = new shCCP_core.ElementAPI.Transaction();
            shCCP_core.ElementAPI.PaymentAccount payAcct = new shCCP_core.ElementAPI.PaymentAccount();
            shCCP_core.ElementAPI.ExtendedParameters[] extended = new ExtendedParameters[1];
            shCCP_core.ElementAPI.Response response = null;

            if (_oCC.Tag == null)
                _oCC.Tag = new ElementAdditionalData(_oCC.ReferenceNumber, _oCC.ReferenceNumber);

            express.Url = _urls.TransactionURL;

            transaction.TransactionAmount = string.Format("{0:0.00}", _oCC.Amount);
            transaction.MarketCode = MarketCode.Retail;
            transaction.ReferenceNumber = ((ElementAdditionalData)_oCC.Tag).ReferenceNumber;
            transaction.TicketNumber = ((ElementAdditionalData)_oCC.Tag).TicketNumber;
            transaction.MarketCode = MarketCode.ECommerce;
            transaction.RecurringFlag = (_oCC.RecurringTransaction ? BooleanType.Enabled : BooleanType.Disabled);
            transaction.DuplicateCheckDisableFlag = (_oCC.DisableDupCheck ? BooleanType.Enabled : BooleanType.Disabled);

            terminal.TerminalID = _sTerminalID;
            terminal.CardPresentCode = CardPresentCode.OnFile;
            terminal.CardholderPresentCode = CardholderPresentCode.OnFile;
            terminal.CardInputCode = CardInputCode.ManualKeyed;
            terminal.CVVPresenceCode = CVVPresenceCode.NotProvided;
            terminal.TerminalCapabilityCode = TerminalCapabilityCode.ElectronicCapable;
            terminal.TerminalEnvironmentCode = TerminalEnvironmentCode.Limited;
            terminal.MotoECICode = MotoECICode.Unknown;
            terminal.TerminalType = TerminalType.ECommerce;

            payAcct.PaymentAccountID = _oCC.PaymentAccountID;

            // Same "PaymentAccount" extended parameter as the sale and authorization calls, filled
            // with the CCObject's PaymentAccountID.
            extended[0] = new ExtendedParameters();
            extended[0].Key = "PaymentAccount";
            extended[0].Value = payAcct;
            try
            {
                response = express.CreditCardCredit(credentials, application, terminal, card, transaction, extended);
            }
            catch (Exception e)
            {
                response = new shCCP_core.ElementAPI.Response();
                response.Transaction = new Transaction();
                response.ExpressResponseCode = "99";
                response.ExpressResponseMessage = e.Message;
                response.Transaction.TransactionID = "";
            }

            _oCC.SetResults(Convert.ToInt32(response.ExpressResponseCode), response.ExpressResponseMessage);
            _oCC.TransactionNumber = response.Transaction.TransactionID;

            Utils.WriteToEventLog(ElementUtils.GetEventLogMessage(SERVICE_NAME, "CreditCardCredit", response.ExpressResponseCode, response.Transaction.TransactionID, "N/A"));
            return (Convert.ToInt32(response.ExpressResponseCode) == 0);
        }

        /// <summary>
        /// Always refuses with code 99 and an empty TransactionNumber, without contacting the
        /// gateway.
        /// </summary>
        public bool CreditCardNoAccount()
        {
            _oCC.SetResults(99, "Crediting an unknown card is not supported by this vault.");
            _oCC.TransactionNumber = "";
            return false;
        }

        /// <summary>
        /// Delegates to the transaction-ID refund: bank transactions are voided or returned, and
        /// card transactions are returned.
        /// </summary>
        public bool ReverseCharge()
        {
            return CreditCardByTransactionID();
        }

        /// <summary>
        /// Called only from the sale catch blocks after the sale call threw. It sends a reversal
        /// that carries the same Tag reference and ticket numbers as the sale, choosing a check or
        /// card reversal by ChargeAccountTypeID. Failures are only logged, and nothing is set on
        /// the CCObject, so the caller's code 99 result stands.
        /// </summary>
        private void CommunicationReversal()
        {
            shCCP_core.ElementAPI.Express express = new shCCP_core.ElementAPI.Express();
            shCCP_core.ElementAPI.Credentials credentials = GetTransCredentials();
            shCCP_core.ElementAPI.Application application = GetTransApplication();
            shCCP_core.ElementAPI.Terminal terminal = new shCCP_core.ElementAPI.Terminal();
            shCCP_core.ElementAPI.Card card = new shCCP_core.ElementAPI.Card();
            shCCP_core.ElementAPI.Transaction transaction = new shCCP_core.ElementAPI.Transaction();
            shCCP_core.ElementAPI.PaymentAccount payAcct = new shCCP_core.ElementAPI.PaymentAccount();
            shCCP_core.ElementAPI.ExtendedParameters[] extended = null;
            shCCP_core.ElementAPI.Response response = null;

            if (_oCC.Tag == null)
                _oCC.Tag = new ElementAdditionalData(_oCC.ReferenceNumber, _oCC.ReferenceNumber);

            express.Url = _urls.TransactionURL;

            transaction.ReversalType = ReversalType.LinkParentTransaction;

            transaction.TransactionAmount = string.Format("{0:0.00}", _oCC.Amount);
            transaction.MarketCode = MarketCode.Retail;
            transaction.ReferenceNumber = ((ElementAdditionalData)_oCC.Tag).ReferenceNumber;
            transaction.TicketNumber = ((ElementAdditionalData)_oCC.Tag).TicketNumber;
            transaction.MarketCode = MarketCode.ECommerce;
            transaction.RecurringFlag = (_oCC.RecurringTransaction ? BooleanType.Enabled : BooleanType.Disabled);
            // The duplicate-check-disable flag is always off here, whatever DisableDupCheck says
            // on the CCObject.
            transaction.DuplicateCheckDisableFlag = BooleanType.Disabled;

            terminal.TerminalID = _sTerminalID;
            terminal.CardPresentCode = CardPresentCode.OnFile;
            terminal.CardholderPresentCode = CardholderPresentCode.OnFile;
            terminal.CardInputCode = CardInputCode.ManualKeyed;
            terminal.CVVPresenceCode = CVVPresenceCode.NotProvided;
            terminal.TerminalCapabilityCode = TerminalCapabilityCode.ElectronicCapable;
            terminal.TerminalEnvironmentCode = TerminalEnvironmentCode.Limited;
            terminal.MotoECICode = MotoECICode.Unknown;
            terminal.TerminalType = TerminalType.ECommerce;

            // With a stored account, the reversal carries it as the "PaymentAccount" extended
            // parameter, just as the sale did.
            if (_oCC.PaymentAccountID.Length > 0)
            {
                extended = new ExtendedParameters[1];
                payAcct.PaymentAccountID = _oCC.PaymentAccountID;

                extended[0] = new ExtendedParameters();
                extended[0].Key = "PaymentAccount";
                extended[0].Value = payAcct;
            }
            else
                extended = new ExtendedParameters[1];

            // Uses the same ChargeAccountTypeID test as the sale, so the reversal kind matches the
            // sale kind that was attempted.
            if ((_oCC.ChargeAccountTypeID == (int)enmChargeAccountType.CHECKING) || (_oCC.ChargeAccountTypeID == (int)enmChargeAccountType.SAVINGS))
            {
                try
                {
                    response = express.CheckReversal(credentials, application, terminal, transaction, extended);
                    Utils.WriteToEventLog(ElementUtils.GetEventLogMessage(SERVICE_NAME, "CheckReversal", response.ExpressResponseCode, response.Transaction.TransactionID, "N/A"));
                }
                catch (Exception e)
                {
                    // The error is logged with the Tag's reference number, which ties the log
                    // entry to the sale it concerned.
                    Utils.WriteToEventLog("Error reversing the WorldPay transaction " + transaction.ReferenceNumber + ".  Error: " + e.Message);
                }
            }
            else
            {
                try
                {
                    response = express.CreditCardReversal(credentials, application, terminal, card, transaction, extended);
                    Utils.WriteToEventLog(ElementUtils.GetEventLogMessage(SERVICE_NAME, "CreditCardReversal", response.ExpressResponseCode, response.Transaction.TransactionID, "N/A"));
                }
                catch (Exception e)
                {
                    Utils.WriteToEventLog("Error reversing the WorldPay transaction " + transaction.ReferenceNumber + ".  Error: " + e.Message);
                }
            }
        }


        /// <summary>
        /// Guards gateway calls: all four settings must be non-empty strings. On failure, it writes
        /// code 99 and a message into the CCObject and clears TransactionNumber, so callers can
        /// simply return false.
        /// </summary>
        private bool CredentialsExist()
        {
            if ((_sAccountID == "") || (_sAccountToken == "") || (_sAcceptorID == "") || (_sTerminalID == ""))
            {
                _oCC.SetResults(99, "Settings are missing for the WorldPay vault.");
                _oCC.TransactionNumber = "";
                return false;
            }
            return true;
        }

        /// <summary>
        /// The three credential builders copy the same trimmed settings into each API's own
        /// Credentials class. The terminal ID is not part of credentials; it goes on each Terminal
        /// object instead.
        /// </summary>
        private shCCP_core.ElementAPI.Credentials GetTransCredentials()
        {
            shCCP_core.ElementAPI.Credentials credentials = new shCCP_core.ElementAPI.Credentials();

            credentials.AccountID = _sAccountID.Trim();
            credentials.AccountToken = _sAccountToken.Trim();
            credentials.AcceptorID = _sAcceptorID.Trim();

            return credentials;
        }

        /// <summary>
        /// Application block for transaction API calls, built fresh for each request from the
        /// constants above.
        /// </summary>
        private shCCP_core.ElementAPI.Application GetTransApplication()
        {
            // holds the Particular application details

            shCCP_core.ElementAPI.Application application = new shCCP_core.ElementAPI.Application();

            application.ApplicationID = APPLICATION_ID;
            application.ApplicationName = APPLICATION_NAME;
            application.ApplicationVersion = APPLICATION_VERSION;

            return application;
        }

        /// <summary>
        /// Same values as GetTransCredentials, typed for the services API used to create, update,
        /// delete and query payment accounts.
        /// </summary>
        private shCCP_core.ElementServicesAPI.Credentials GetServiceCredentials()
        {
            shCCP_core.ElementServicesAPI.Credentials credentials = new shCCP_core.ElementServicesAPI.Credentials();

            credentials.AccountID = _sAccountID.Trim();
            credentials.AccountToken = _sAccountToken.Trim();
            credentials.AcceptorID = _sAcceptorID.Trim();

            return credentials;
        }

        /// <summary>
        /// Services API copy of the application block, with the same constant values.
        /// </summary>
        private shCCP_core.ElementServicesAPI.Application GetServiceApplication()
        {
            // holds the Particular application details

            shCCP_core.ElementServicesAPI.Application application = new shCCP_core.ElementServicesAPI.Application();

            application.ApplicationID = APPLICATION_ID;
            application.ApplicationName = APPLICATION_NAME;
            application.ApplicationVersion = APPLICATION_VERSION;

            return application;
        }

        /// <summary>
        /// Reporting API copy of the credentials, used by GetCardDataFromTransaction and
        /// ACHTransIsPending.
        /// </summary>
        private shCCP_core.ElementReportingAPI.Credentials GetReportingCredentials()
        {
            shCCP_core.ElementReportingAPI.Credentials credentials = new shCCP_core.ElementReportingAPI.Credentials();

            credentials.AccountID = _sAccountID.Trim();
            credentials.AccountToken = _sAccountToken.Trim();
            credentials.AcceptorID = _sAcceptorID.Trim();

            return credentials;
        }

        /// <summary>
        /// Reporting API copy of the application block, used alongside GetReportingCredentials.
        /// </summary>
        private shCCP_core.ElementReportingAPI.Application GetReportingApplication()
        {
            // holds the Particular application details

            shCCP_core.ElementReportingAPI.Application application = new shCCP_core.ElementReportingAPI.Application();

            application.ApplicationID = APPLICATION_ID;
            application.ApplicationName = APPLICATION_NAME;
            application.ApplicationVersion = APPLICATION_VERSION;

            return application;
        }
    }
}
