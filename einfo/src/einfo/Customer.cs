/*
 * Static data access for the signed-in customer's web session: access checks, switching the active
 * location, and reading, adding, updating and deleting stored payment methods, plus invoice
 * lookups and scheduled or authorized payments. Each payment and invoice method first calls
 * SimpleAccessCheck with FEATURE_ACCOUNT_HISTORY. That check reads the customer ID and feature
 * mask from Environment.Session and passes them to Utils.CheckCustomerAccess. Only when it passes
 * does the method build a parameterized SQLString or Command for a stored procedure and run it
 * through Connection. Denied calls return a fixed fallback of null, false, -1 or an empty list.
 * Payment account identifiers go through CoProcess.process before they are written and through
 * CoProcess.DeProcess after they are read back as hex.
 */
using DG.DB;
using DG.Utils;
using Globals;
using System;
using System.Collections.Generic;
using System.Web;
using Environment = Globals.Environment;

namespace einfo
{
	public class Customer
	{
        /// <summary>
        /// One row of einfo_Customer_PaymentMethods_Ex as built by PaymentMethodsEx.
        /// BnPaymentAccountID holds the value after CoProcess.DeProcess, not the stored binary
        /// column.
        /// </summary>
        public struct CustomerPaymentMethodData
        {
            public int ChargeAccountID;
            public string AccountNumber;
            public string Nickname;
            public string ChargeAccountType;
            public int ChargeAccountTypeID;
            public DateTime ExpDate;
            public string Name;
            public string BnPaymentAccountID;
        }

        /// <summary>
        /// One row of einfo_Customer_PaymentInvoicesDetail as filled by InvoiceDetails. The amounts
        /// are doubles read with FieldValueDouble.
        /// </summary>
        public struct CustomerInvoiceData
        {
            public int InvoiceID;
            public string InvoiceNumber;
            public DateTime DueDate;
            public double InvoiceTotal;
            public double DueAmount;
        }

        /// <summary>
        /// Invoices is a reference field, so in a default or newly constructed value of this struct
        /// it stays null until a list is assigned.
        /// </summary>
        public struct CustomerChargeAccountTransactionData
        {
            public int TransactionID;
            public int SourceID;
            public double PaymentTotal;
            public int PaymentMethodID;
            public string PaymentMethod;
            public DateTime PaymentDate;
            public List<CustomerInvoiceData> Invoices;
        }

        #region Access Control

        /// <summary>
        /// Checks only the feature right for the session customer. Unlike the overloads below, it
        /// has no try/catch, so an exception while reading Environment.Session reaches the caller.
        /// </summary>
        public static bool SimpleAccessCheck(Environment.Constants.enmRightsFeatures enmFeatureFlag)
        {
            Utils util = new Utils();
            return util.CheckCustomerAccess(Environment.Session.CustomerID, Environment.Session.FeatureMask, enmFeatureFlag);
        }

        /// <summary>
        /// Wraps the five-out overload and hides the master customer when the session is not in
        /// master mode. For example, with IsMasterMode false and MasterCustomerID 42,
        /// iMasterCustomerID comes back as 0. When the check itself fails, it is already 0 from the
        /// catch branch.
        /// </summary>
        public static bool SimpleAccessCheck(Environment.Constants.enmRightsFeatures enmFeatureFlag, out int iCustomerID, out int iMasterCustomerID, out int iFeatures)
        {
            bool bIsMasterMode;
            bool accessAllowed = SimpleAccessCheck(enmFeatureFlag, out iCustomerID, out iMasterCustomerID, out iFeatures, out bIsMasterMode);
            if (!bIsMasterMode)
                iMasterCustomerID = 0;
            return accessAllowed;
        }

        /// <summary>
        /// All out values are copied from Environment.Session before the rights check. If reading
        /// the session or running the check throws, the catch zeroes every out value and denies
        /// access, so callers always receive definite out values.
        /// </summary>
        public static bool SimpleAccessCheck(Environment.Constants.enmRightsFeatures enmFeatureFlag, out int iCustomerID, out int iMasterCustomerID, out int iFeatures, out bool bIsMasterMode)
        {
            try
            {
                iFeatures = Environment.Session.FeatureMask;
                bIsMasterMode = Environment.Session.IsMasterMode;
                iMasterCustomerID = Environment.Session.MasterCustomerID;
                iCustomerID = Environment.Session.CustomerID;
                Utils util = new Utils();
                return util.CheckCustomerAccess(iCustomerID, iFeatures, enmFeatureFlag);
            }
            catch
            {
                iCustomerID = 0;
                iMasterCustomerID = 0;
                iFeatures = 0;
                bIsMasterMode = false;
                return false;
            }
        }

        /// <summary>
        /// Loads the contact's permission record for the current customer, contact and master-mode
        /// flag. ChangeLocation reads WebFeatures from the first row. The Results object is
        /// returned to the caller without being closed.
        /// </summary>
        public static Results AccessPermissions()
        {
            SQLString sql = new SQLString();
            sql.Append("EXEC Web_AccessInfoLoadContact [@CustomerID], [@ContactID], [@IsMasterMode]");
            sql.addInt("@CustomerID", Environment.Session.CustomerID);
            sql.addInt("@ContactID", Environment.Session.ContactID);
            sql.addBool("@IsMasterMode", Environment.Session.IsMasterMode);
            Connection.ExecuteSQLStringWithRs(sql, out Results rs);
            return rs;
        }
        #endregion

        #region Location Functions
        /// <summary>
        /// The name is looked up on every read, with no caching. A non-positive session customer ID
        /// counts as no login: the property logs the user out as a side effect and returns an empty
        /// string.
        /// </summary>
        public static string CustomerName
        {
            get
            {
                int iCustomerID = Environment.Session.CustomerID;
                if (iCustomerID > 0)
                {
                    SQLString sql = new SQLString();
                    sql.Append("SELECT CustomerName FROM ARCustomers WHERE CustomerID=[@CustomerID]");
                    sql.addInt("@CustomerID", iCustomerID);
                    return Connection.GetSingleDBValueString(sql.getSQLString());
                }
                else
                {
                    Environment.Logout();
                    return "";
                }
            }
        }
        /// <summary>
        /// Switches to a location in normal (non-master) mode.
        /// </summary>
        public static void ChangeLocation(int iLocationID)
        {
            ChangeLocation(iLocationID, false);
        }
        /// <summary>
        /// Writes the new customer ID and master-mode flag into the database-backed session. It
        /// then recomputes the feature mask from AccessPermissions and stores it under Features.
        /// </summary>
        public static void ChangeLocation(int iLocationID, bool bMasterMode)
        {
            int iFeatures = 0;
            DBSession.Set("CustomerID", iLocationID.ToString());
            if (bMasterMode)
            {
                DBSession.Set("MasterMode", "1");
            }
            else
            {
                DBSession.Set("MasterMode", "0");
            }

            // This runs after CustomerID and MasterMode are written, and the lookup reads the
            // customer and master flag through Environment.Session.
            Results rs = AccessPermissions();
            if (rs.HasMoreRecords())
            {
                iFeatures = rs.NZFieldValueInt("WebFeatures");
            }
            // When the permission query returns no row, Features is stored as 0 rather than
            // keeping its previous value. CheckCustomerAccess rejects a feature mask of 0 or less.
            DBSession.Set("Features", iFeatures.ToString());
        }
        #endregion

        #region PaymentMethods

        /// <summary>
        /// Returns null when access is denied. It returns an empty CCObject when the procedure
        /// finds no row for this customer and charge account, so callers can tell the two cases
        /// apart. Only the first row is read.
        /// </summary>
        public static DG.CCP.W.CCObject PaymentMethod(int iChargeAccountID)
        {
            DG.CCP.W.CCObject ccPM = new DG.CCP.W.CCObject();

            int iCustomerID = 0;
            int iMasterCustomerID = 0;
            int iFeatures = 0;

            if (SimpleAccessCheck(Environment.Constants.enmRightsFeatures.FEATURE_ACCOUNT_HISTORY, out iCustomerID, out iMasterCustomerID, out iFeatures))
            {
                SQLString sql = new SQLString();
                sql.Append("EXEC einfo_Customer_PaymentMethod [@CustomerID], [@ChargeAccountID]");
                sql.addInt("@CustomerID", iCustomerID);
                sql.addInt("@ChargeAccountID", iChargeAccountID);

                Connection.ExecuteSQLStringWithRs(sql, out Results rs);
                if (rs.HasMoreRecords())
                {
                    ccPM.NameOnAccount = rs.FieldValueString("Name");
                    ccPM.Address = rs.FieldValueString("Address");
                    ccPM.City = rs.FieldValueString("City");
                    ccPM.State = rs.FieldValueString("State");
                    ccPM.Zip = rs.FieldValueString("Zip");
                    ccPM.Phone = rs.FieldValueString("Phone");
                    ccPM.Nickname = rs.FieldValueString("Nickname");
                    ccPM.ExpDate = rs.FieldValueDateTime("ExpDate");
                    ccPM.MaskedCardNumber = rs.FieldValueString("CardNumber");
                    ccPM.RoutingNumber = rs.FieldValueString("RoutingNumber");
                    ccPM.ChargeAccountTypeID = rs.FieldValueID("ChargeAccountTypeID");
                    ccPM.CustomerName = rs.FieldValueString("CustomerName");

                    // The payment account ID is fetched by a separate query keyed only on the
                    // charge account ID. It is read as hex from a binary column and then passed
                    // through DeProcess before it is exposed.
                    string sProcessed = Connection.LoadBinaryToHex("SELECT BnPaymentAccountID FROM ARChargeAccounts WHERE ChargeAccountID = " + iChargeAccountID.ToString());
                    CoProcess objProcess = new CoProcess();
                    ccPM.PaymentAccountID = objProcess.DeProcess(sProcessed);
                    objProcess = null;
                }
            }
            else
            {
                return null;
            }

            return ccPM;
        }

        /// <summary>
        /// Builds one entry per row of einfo_Customer_PaymentMethods_Ex. Each row costs an extra
        /// query to load and DeProcess its BnPaymentAccountID, so N methods take N+1 round trips. A
        /// denied check and a customer with no methods both yield an empty list.
        /// </summary>
        public static List<CustomerPaymentMethodData> PaymentMethodsEx()
        {
            List<CustomerPaymentMethodData> payMethods = new List<CustomerPaymentMethodData>();

            int iCustomerID = 0;
            int iMasterCustomerID = 0;
            int iFeatures = 0;

            if (SimpleAccessCheck(Environment.Constants.enmRightsFeatures.FEATURE_ACCOUNT_HISTORY, out iCustomerID, out iMasterCustomerID, out iFeatures))
            {
                SQLString sql = new SQLString();
                sql.Append("EXEC einfo_Customer_PaymentMethods_Ex [@CustomerID]");
                sql.addInt("@CustomerID", iCustomerID);

                Connection.ExecuteSQLStringWithRs(sql, out Results rs);
                // The loop advances with MoveNext at the bottom. HasMoreRecords is only the end
                // test, so skipping MoveNext would re-read the same row forever.
                while(rs.HasMoreRecords())
                {
                    CustomerPaymentMethodData payMethod = new CustomerPaymentMethodData();
                    payMethod.ChargeAccountID = rs.FieldValueID("ChargeAccountID");
                    payMethod.AccountNumber = rs.FieldValueString("AccountNumber");
                    payMethod.Nickname = rs.FieldValueString("Nickname");
                    payMethod.ChargeAccountType = rs.FieldValueString("ChargeAccountType");
                    payMethod.ChargeAccountTypeID = rs.FieldValueID("ChargeAccountTypeID");
                    payMethod.ExpDate = rs.FieldValueDateTime("ExpDate");
                    payMethod.Name = rs.FieldValueString("Name");

                    string sProcessed = Connection.LoadBinaryToHex("SELECT BnPaymentAccountID FROM ARChargeAccounts WHERE ChargeAccountID = " + payMethod.ChargeAccountID.ToString());
                    CoProcess objProcess = new CoProcess();
                    payMethod.BnPaymentAccountID = objProcess.DeProcess(sProcessed);
                    objProcess = null;

                    payMethods.Add(payMethod);

                    rs.MoveNext();
                }
            }

            return payMethods;
        }

        /// <summary>
        /// A return of true means only that access passed and the delete procedure was issued. The
        /// result of ExecuteSQLString is not checked, so the return value does not report whether a
        /// row was removed.
        /// </summary>
        public static bool DeleteCard(int iChargeAccountID)
        {
            int iCustomerID = 0;
            int iMasterCustomerID = 0;
            int iFeatures = 0;

            if (SimpleAccessCheck(Environment.Constants.enmRightsFeatures.FEATURE_ACCOUNT_HISTORY, out iCustomerID, out iMasterCustomerID, out iFeatures))
            {
                SQLString sql = new SQLString();
                sql.Append("EXEC einfo_Customer_PaymentMethodDelete [@CustomerID], [@ChargeAccountID]");
                sql.addInt("@CustomerID", iCustomerID);
                sql.addInt("@ChargeAccountID", iChargeAccountID);

                Connection.ExecuteSQLString(sql);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds a bank account for the session customer and returns the new ChargeAccountID from
        /// the procedure's first row. It returns -1 when access is denied or the procedure returns
        /// no row.
        /// </summary>
        public static int AddBankingAccount(string strAccount, string strRouting, bool bChecking, int iChargeAccountTypeID, string strName, string strAddress, string strCity, string strState, string strZip, string strPhone, string strMaskedCardNumber, string strNickname, string strBnPaymentAccountID, int iVaultID)
        {
            int iCustomerID = 0;
            int iMasterCustomerID = 0;
            int iFeatures = 0;

            if (SimpleAccessCheck(Environment.Constants.enmRightsFeatures.FEATURE_ACCOUNT_HISTORY, out iCustomerID, out iMasterCustomerID, out iFeatures))
            {
                SQLString sql = new SQLString();
                sql.Append(@"EXEC einfo_Customer_PaymentMethodBankingAdd [@CustomerID], [@ChargeAccountTypeID], [@Name], [@Address], [@City], [@State], [@Zip], [@Phone],
                                                                    [@CardNumber], [@ExpDate], [@RoutingNumber], [@Nickname], [@CCVaultID], [@BnPaymentAccountID]");
                sql.addInt("@ChargeAccountTypeID", iChargeAccountTypeID);
                sql.addInt("@CustomerID", iCustomerID);
                // Text fields go through TrimStringToLength with widths of 128 for name and
                // address, 32 for city, 2 for state, 16 for zip and 32 for phone, card and routing
                // number, and 50 for nickname.
                sql.addString("@Name", Environment.TrimStringToLength(strName, 128));
                sql.addString("@Address", Environment.TrimStringToLength(strAddress, 128));
                sql.addString("@City", Environment.TrimStringToLength(strCity, 32));
                sql.addString("@State", Environment.TrimStringToLength(strState, 2));
                sql.addString("@Zip", Environment.TrimStringToLength(strZip, 16));
                sql.addString("@Phone", Environment.TrimStringToLength(strPhone, 32));
                sql.addString("@CardNumber", Environment.TrimStringToLength(strMaskedCardNumber, 32));
                // The expiry parameter here is today's date rather than any value passed in by the
                // caller.
                sql.addDate("@ExpDate", DateTime.Today);
                sql.addString("@RoutingNumber", Environment.TrimStringToLength(strRouting, 32));
                sql.addString("@Nickname", Environment.TrimStringToLength(strNickname, 50));
                sql.addInt("@CCVaultID", iVaultID);
                CoProcess objProcess = new CoProcess();
                // The identifier is processed first and the processed result is then cut to 66. It
                // is bound with addPreparedString instead of addString.
                sql.addPreparedString("@BnPaymentAccountID", Environment.TrimStringToLength(objProcess.process(strBnPaymentAccountID), 66));
                objProcess = null;

                Connection.ExecuteSQLStringWithRs(sql, out Results rs);
                int iChargeAccountID = -1;
                if (rs.HasMoreRecords())
                {
                    iChargeAccountID = rs.FieldValueID("ChargeAccountID");
                }
                return iChargeAccountID;
            }
            return -1;
        }
        /// <summary>
        /// Updates only the contact and nickname fields of an existing bank account, using the same
        /// column widths as AddBankingAccount. It returns whatever ExecuteSQLStringWithRs reports,
        /// or false when access is denied.
        /// </summary>
        public static bool UpdateBankingAccount(int iChargeAccountID, string strName, string strAddress, string strCity, string strState, string strZip, string strPhone, string strNickname)
        {
            int iCustomerID = 0;
            int iMasterCustomerID = 0;
            int iFeatures = 0;

            if (SimpleAccessCheck(Environment.Constants.enmRightsFeatures.FEATURE_ACCOUNT_HISTORY, out iCustomerID, out iMasterCustomerID, out iFeatures))
            {
                SQLString sql = new SQLString();
                sql.Append("EXEC einfo_Customer_PaymentMethodBankingUpdate [@CustomerID], [@ChargeAccountID], [@Name], [@Address], [@City], [@State], [@Zip], [@Phone],[@Nickname]");
                sql.addInt("@CustomerID", iCustomerID);
                sql.addInt("@ChargeAccountID", iChargeAccountID);
                sql.addString("@Name", Environment.TrimStringToLength(strName, 128));
                sql.addString("@Address", Environment.TrimStringToLength(strAddress, 128));
                sql.addString("@City", Environment.TrimStringToLength(strCity, 32));
                sql.addString("@State", Environment.TrimStringToLength(strState, 2));
                sql.addString("@Zip", Environment.TrimStringToLength(strZip, 16));
                sql.addString("@Phone", Environment.TrimStringToLength(strPhone, 32));
                sql.addString("@Nickname", Environment.TrimStringToLength(strNickname, 50));
                return Connection.ExecuteSQLStringWithRs(sql, out Results rs);
            }
            return false;
        }
        /// <summary>
        /// This is the card counterpart of UpdateBankingAccount. It also sends the new expiration
        /// as a full DateTime through addDateTime.
        /// </summary>
        public static bool UpdateCard(int iChargeAccountID, string strName, string strAddress, string strCity, string strState, string strZip, string strPhone, string strNickname, DateTime dtExpiration)
        {
            int iCustomerID = 0;
            int iMasterCustomerID = 0;
            int iFeatures = 0;

            if (SimpleAccessCheck(Environment.Constants.enmRightsFeatures.FEATURE_ACCOUNT_HISTORY, out iCustomerID, out iMasterCustomerID, out iFeatures))
            {
                SQLString sql = new SQLString();
                sql.Append("EXEC einfo_Customer_PaymentMethodCardUpdate [@CustomerID], [@ChargeAccountID], [@Name], [@Address], [@City], [@State], [@Zip], [@Phone],[@Nickname], [@ExpDate]");
                sql.addInt("@CustomerID", iCustomerID);
                sql.addInt("@ChargeAccountID", iChargeAccountID);
                sql.addString("@Name", Environment.TrimStringToLength(strName, 128));
                sql.addString("@Address", Environment.TrimStringToLength(strAddress, 128));
                sql.addString("@City", Environment.TrimStringToLength(strCity, 32));
                sql.addString("@State", Environment.TrimStringToLength(strState, 2));
                sql.addString("@Zip", Environment.TrimStringToLength(strZip, 16));
                sql.addString("@Phone", Environment.TrimStringToLength(strPhone, 32));
                sql.addString("@Nickname", Environment.TrimStringToLength(strNickname, 50));
                sql.addDateTime("@ExpDate", dtExpiration);
                return Connection.ExecuteSQLStringWithRs(sql, out Results rs);
            }
            return false;
        }
        #endregion

        #region Credit Payments

        /// <summary>
        /// Looks up due date, total and outstanding amount for the invoices named in strInvoiceIDs,
        /// scoped to the session customer. The ID string is limited to 4000 characters before it is
        /// sent, and its format is passed through unchanged.
        /// </summary>
        public static List<CustomerInvoiceData> InvoiceDetails(string strInvoiceIDs)
        {
            List<CustomerInvoiceData> invoices = new List<CustomerInvoiceData>();
            int iCustomerID = 0;
            int iMasterCustomerID = 0;
            int iFeatures = 0;

            if (SimpleAccessCheck(Environment.Constants.enmRightsFeatures.FEATURE_ACCOUNT_HISTORY, out iCustomerID, out iMasterCustomerID, out iFeatures))
            {
                SQLString sql = new SQLString();
                sql.Append("EXEC einfo_Customer_PaymentInvoicesDetail [@CustomerID], [@InvoiceIDs]");
                sql.addInt("@CustomerID", iCustomerID);
                sql.addString("@InvoiceIDs", Environment.TrimStringToLength(strInvoiceIDs, 4000));

                Connection.ExecuteSQLStringWithRs(sql, out Results rs);
                while (rs.HasMoreRecords())
                {
                    CustomerInvoiceData invoice = new CustomerInvoiceData();
                    invoice.InvoiceID = rs.FieldValueID("InvoiceID");
                    invoice.InvoiceNumber = rs.FieldValueString("InvoiceNumber");
                    invoice.DueDate = rs.FieldValueDateTime("DueDate");
                    invoice.InvoiceTotal = rs.FieldValueDouble("InvoiceTotal");
                    invoice.DueAmount = rs.FieldValueDouble("DueAmount");
                    invoices.Add(invoice);
                    rs.MoveNext();
                }
            }
            return invoices;
        }

        /// <summary>
        /// Schedules a payment from a stored charge account for the given invoices and date. It
        /// returns the TransactionID from the first result row, or -1 when access is denied or no
        /// row comes back.
        /// </summary>
        public static int SchedulePayment(int iChargeAccountID, string strInvoiceIDs, DateTime dtScheduledDate)
        {
            int iCustomerID = 0;
            int iMasterCustomerID = 0;
            int iFeatures = 0;

            if (SimpleAccessCheck(Environment.Constants.enmRightsFeatures.FEATURE_ACCOUNT_HISTORY, out iCustomerID, out iMasterCustomerID, out iFeatures))
            {
                SQLString sql = new SQLString();
                sql.Append("EXEC einfo_Customer_PaymentSchedule [@CustomerID], [@ChargeAccountID], [@InvoiceIDs], [@ScheduledDate]");
                sql.addInt("@CustomerID", iCustomerID);
                sql.addInt("@ChargeAccountID", iChargeAccountID);
                sql.addString("@InvoiceIDs", strInvoiceIDs);
                sql.addDateTime("@ScheduledDate", dtScheduledDate);

                Connection.ExecuteSQLStringWithRs(sql, out Results rs);
                int iTransactionID = -1;
                if(rs.HasMoreRecords())
                {
                    iTransactionID = rs.FieldValueID("TransactionID");
                }
                return iTransactionID;
            }
            return -1;
        }

        /// <summary>
        /// Web_ARAging returns more than one result set. NextResults moves past the first one, so
        /// IDs come only from the second set, and if there is no second set the list stays empty.
        /// </summary>
        public static List<int> InvoiceIDs()
        {
            List<int> invoiceIDs = new List<int>();

            int iCustomerID = 0;
            int iMasterCustomerID = 0;
            int iFeatures = 0;

            if (SimpleAccessCheck(Environment.Constants.enmRightsFeatures.FEATURE_ACCOUNT_HISTORY, out iCustomerID, out iMasterCustomerID, out iFeatures))
            {
                Command cmd = new Command();
                cmd.SetProcedure("Web_ARAging");
                cmd.AddInt("@CustomerID", iCustomerID);
                Connection.ExecuteCommandWithRs(cmd, out Results rs);
                if (rs.NextResults())
                {
                    while (rs.HasMoreRecords())
                    {
                        // Rows with a null InvoiceID are skipped before FieldValueID is read. Rows
                        // whose Type is "CM" after trimming are also left out, so "CM  " is
                        // excluded as well.
                        if (!rs.FieldValueIsNull("InvoiceID"))
                        {
                            if (rs.FieldValueString("Type").Trim() != "CM")
                            {
                                int iInvoiceID = rs.FieldValueID("InvoiceID");
                                invoiceIDs.Add(iInvoiceID);
                            }
                        }
                        rs.MoveNext();
                    }
                }
            }

            return invoiceIDs;
        }
        /// <summary>
        /// Returns one ID per row of einfo_Customer_PaymentsScheduled in result order. If an
        /// invoice appears in several rows, it appears that many times in the list.
        /// </summary>
        public static List<int> ScheduledInvoiceIDs()
        {
            List<int> invoiceIDs = new List<int>();
            int iCustomerID = 0;
            int iMasterCustomerID = 0;
            int iFeatures = 0;

            if (SimpleAccessCheck(Environment.Constants.enmRightsFeatures.FEATURE_ACCOUNT_HISTORY, out iCustomerID, out iMasterCustomerID, out iFeatures))
            {
                SQLString sql = new SQLString();
                sql.Append("EXEC einfo_Customer_PaymentsScheduled [@CustomerID]");
                sql.addInt("@CustomerID", iCustomerID);
                Connection.ExecuteSQLStringWithRs(sql, out Results rs);
                while (rs.HasMoreRecords())
                {
                    int iInvoiceID = rs.FieldValueID("InvoiceID");
                    invoiceIDs.Add(iInvoiceID);
                    rs.MoveNext();
                }
            }
            return invoiceIDs;
        }

        /// <summary>
        /// iPaymentID is sent as the ChargeAccountTransactionID. The procedure also receives the
        /// session customer ID. The return value is what ExecuteSQLStringWithRs reports, or false
        /// when access is denied.
        /// </summary>
        public static bool CancelPayment(int iPaymentID)
        {
            int iCustomerID = 0;
            int iMasterCustomerID = 0;
            int iFeatures = 0;

            if (SimpleAccessCheck(Environment.Constants.enmRightsFeatures.FEATURE_ACCOUNT_HISTORY, out iCustomerID, out iMasterCustomerID, out iFeatures))
            {
                SQLString sql = new SQLString();
                sql.Append("EXEC einfo_Customer_PaymentCancel [@CustomerID], [@ChargeAccountTransactionID]");
                sql.addInt("@CustomerID", iCustomerID);
                sql.addInt("@ChargeAccountTransactionID", iPaymentID);
                return Connection.ExecuteSQLStringWithRs(sql, out Results rs);
            }
            return false;
        }

        #endregion

        #region Anonymous

        /// <summary>
        /// Adds a credit card for the session customer. It returns the new ID read from the
        /// AccountID column, which differs from the ChargeAccountID column used by
        /// AddBankingAccount, or -1 on denial or when no row is returned.
        /// </summary>
        public static int AddCreditCard(int iChargeAccountTypeID, string strName, string strAddress, string strCity, string strState, string strZip, string strPhone, string strMaskedCardNumber, DateTime dtExpDate, string strNickname, string strBnPaymentAccountID, int iVaultID)
        {
            int iCustomerID = 0;
            int iMasterCustomerID = 0;
            int iFeatures = 0;

            if (SimpleAccessCheck(Environment.Constants.enmRightsFeatures.FEATURE_ACCOUNT_HISTORY, out iCustomerID, out iMasterCustomerID, out iFeatures))
            {
                SQLString sql = new SQLString();
                sql.Append(@"EXEC einfo_Customer_PaymentMethodCreditCardAdd [@CustomerID], [@ChargeAccountTypeID], [@Name], [@Address], [@City], [@State], [@Zip], [@Phone],
                                                                       [@CardNumber], [@ExpDate], [@RoutingNumber], [@Nickname], [@CCVaultID], [@BnPaymentAccountID]");
                sql.addInt("@CustomerID", iCustomerID);
                // A type ID of 0 is replaced by 1 and any other value passes through, so 0 gives 1
                // and 3 stays 3. AddAuthorizedPayment applies the same rule.
                sql.addInt("@ChargeAccountTypeID", iChargeAccountTypeID == 0 ? 1 : iChargeAccountTypeID);
                sql.addString("@Name", Environment.TrimStringToLength(strName, 128));
                sql.addString("@Address", Environment.TrimStringToLength(strAddress, 128));
                sql.addString("@City", Environment.TrimStringToLength(strCity, 32));
                sql.addString("@State", Environment.TrimStringToLength(strState, 2));
                sql.addString("@Zip", Environment.TrimStringToLength(strZip, 16));
                sql.addString("@Phone", Environment.TrimStringToLength(strPhone, 32));
                sql.addString("@CardNumber", Environment.TrimStringToLength(strMaskedCardNumber, 32));
                sql.addDate("@ExpDate", dtExpDate);
                // Routing number is sent as an empty string for cards.
                sql.addString("@RoutingNumber", "");
                sql.addString("@Nickname", Environment.TrimStringToLength(strNickname, 50));
                sql.addInt("@CCVaultID", iVaultID);
                CoProcess objProcess = new CoProcess();
                // Here the processed identifier is not passed through TrimStringToLength, unlike
                // in AddBankingAccount.
                sql.addPreparedString("@BnPaymentAccountID", objProcess.process(strBnPaymentAccountID));
                objProcess = null;

                Connection.ExecuteSQLStringWithRs(sql, out Results rs);
                int iChargeAccountID = -1;
                if (rs.HasMoreRecords())
                {
                    iChargeAccountID = rs.FieldValueID("AccountID");
                }
                return iChargeAccountID;
            }
            return -1;
        }

        /// <summary>
        /// Records an already authorized payment with its transaction number, amount, invoices and
        /// scheduled date. The session customer only gates the call and is not among the
        /// procedure's parameters. It returns the TransactionID, or -1.
        /// </summary>
        public static int AddAuthorizedPayment(int iChargeAccountTypeID, string strName, string strAddress, string strCity, string strState, string strZip, string strPhone, string strMaskedCardNumber, DateTime dtExpDate, string strNickname, string strBnPaymentAccountID, string strTransactionNumber, double dTempAmount, string strInvoiceIDs, DateTime dtScheduledDate)
        {
            int iCustomerID = 0;
            int iMasterCustomerID = 0;
            int iFeatures = 0;

            if (SimpleAccessCheck(Environment.Constants.enmRightsFeatures.FEATURE_ACCOUNT_HISTORY, out iCustomerID, out iMasterCustomerID, out iFeatures))
            {
                SQLString sql = new SQLString();
                sql.Append(@"EXEC einfo_Customer_AuthorizedPaymentAdd [@ChargeAccountTypeID], [@Name], [@Address], [@City], [@State], [@Zip], [@Phone],
                                                                 [@CardNumber], [@TransactionNumber], [@TempAmount], [@InvoiceIDs], [@ScheduledDate]");
                sql.addInt("@ChargeAccountTypeID", iChargeAccountTypeID == 0 ? 1 : iChargeAccountTypeID);
                sql.addString("@Name", Environment.TrimStringToLength(strName, 128));
                sql.addString("@Address", Environment.TrimStringToLength(strAddress, 128));
                sql.addString("@City", Environment.TrimStringToLength(strCity, 32));
                sql.addString("@State", Environment.TrimStringToLength(strState, 2));
                sql.addString("@Zip", Environment.TrimStringToLength(strZip, 16));
                sql.addString("@Phone", Environment.TrimStringToLength(strPhone, 32));
                sql.addString("@CardNumber", Environment.TrimStringToLength(strMaskedCardNumber, 32));
                // The transaction number is limited to 255 and the invoice ID list to 4000. The
                // amount is sent as a double.
                sql.addString("@TransactionNumber", Environment.TrimStringToLength(strTransactionNumber, 255));
                sql.addDouble("@TempAmount", dTempAmount);
                sql.addString("@InvoiceIDs", Environment.TrimStringToLength(strInvoiceIDs, 4000));
                sql.addDateTime("@ScheduledDate", dtScheduledDate);

                Connection.ExecuteSQLStringWithRs(sql, out Results rs);
                int iTransactionID = -1;
                if (rs.HasMoreRecords())
                {
                    iTransactionID = rs.FieldValueID("TransactionID");
                }
                return iTransactionID;
            }
            return -1;
        }

        /// <summary>
        /// Returns the ChargeAccountID of the customer's most recently used payment method, or -1
        /// when access is denied or there is none. The customer ID is bound with addID rather than
        /// addInt.
        /// </summary>
        public static int GetLastPaymentMethodUsed()
        {
            int iCustomerID = 0;
            int iMasterCustomerID = 0;
            int iFeatures = 0;

            if (SimpleAccessCheck(Environment.Constants.enmRightsFeatures.FEATURE_ACCOUNT_HISTORY, out iCustomerID, out iMasterCustomerID, out iFeatures))
            {
                SQLString sql = new SQLString();
                sql.Append(@"EXEC einfo_Customer_LastPaymentMethodUsed [@CustomerID]");
                sql.addID("@CustomerID", iCustomerID);

                Connection.ExecuteSQLStringWithRs(sql, out Results rs);
                int iChargeAccountID = -1;
                if (rs.HasMoreRecords())
                {
                    iChargeAccountID = rs.FieldValueID("ChargeAccountID");
                }
                return iChargeAccountID;
            }
            return -1;
        }
        #endregion
    }
}
