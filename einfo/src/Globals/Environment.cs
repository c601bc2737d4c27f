/*
 * Gives ASP.NET pages one static access point for per-user session values, the page's database
 * connection, licence checks, error and message output, and a table-backed registry of
 * configuration values. Login-time values are read from the ASP.NET session and from
 * einfo.DBSession, and the connection helpers take server, database and credentials from the
 * session, where a missing key abandons the session and transfers to login.aspx. The page-bound
 * helpers write through the Page stored by Init for the current thread, so Init has to run first
 * in each request. Registry reads go through an application-wide cache before calling stored
 * procedures, and registry writes update both the database and that cache. The nested Tools class
 * holds two character-level string transforms.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;

using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using ApplicationCompliance;
using DG.DB.Utils;
using DG.Exceptions;
using DG.Utils;
using DG.LM;
using DG.DB;
using DG.Environment;

namespace Globals
{
    /// <summary>
    /// Provides common properties and methods for application wide access.
    /// Includes convenience methods for connecting to the database as well
    /// as session information defined at login.
    /// </summary>
    public class Environment
    {
        /// <summary>
        /// Process-wide, not per user: once any request passes CheckLicense, every request in the
        /// process skips the licence lookup until this time is reached. MinValue forces the next
        /// call to check again.
        /// </summary>
        static DateTime _nextLicenseCheck = DateTime.MinValue;

        /// <summary>
        /// Typed read access to values stored at login. Each numeric getter parses a string, and
        /// int.TryParse leaves 0 when the value is missing or not a number, so 0 reaches callers as
        /// "not set".
        /// </summary>
        public class Session
        {
            /// <summary>
            /// Represents the client permission set.
            /// </summary>
            public static int FeatureMask
            {
                // The bits match Constants.enmRightsFeatures. For example, a stored "6" yields 6,
                // which has the FEATURE_SALES (2) and FEATURE_SERVICE (4) bits set. A missing or
                // non-numeric value yields 0, meaning no features.
                get
                {
                    string strFeatures = einfo.DBSession.Get("Features");

                    int maskValue = 0;
                    int.TryParse(strFeatures, out maskValue);

                    return maskValue;
                }
            }

            /// <summary>
            /// In (some) normal cases this works out as the masterid.
            /// However, in the detail/master relationship this is not
            /// neccessarily true, refer to MasterCustomerID
            /// </summary>
            public static int CustomerID
            {
                get
                {
                    string strID = einfo.DBSession.Get("CustomerID");

                    int lID = 0;
                    int.TryParse(strID, out lID);

                    return lID;
                }
            }

            public static int ContactID
            {
                get
                {
                    string strID = einfo.DBSession.Get("ContactID");

                    int lID = 0;
                    int.TryParse(strID, out lID);

                    return lID;
                }
            }

            public static string ContactLoginEmail {
                get {
                    // Returned as stored, with no parsing and no default.
                    return einfo.DBSession.Get("ContactLoginEmail");
                }
            }

            public static int MasterCustomerID
            {
                get
                {
                    // Non-zero only in master mode. With MasterMode "1" and CustomerID "42" this
                    // returns 42. With MasterMode "0", missing, or any other value it returns 0,
                    // whatever CustomerID holds.
                    return IsMasterMode ? CustomerID : 0;
                }
            }

            public static bool IsMasterMode
            {
                get
                {
                    string strMode = einfo.DBSession.Get("MasterMode");

                    int mode = 0;
                    int.TryParse(strMode, out mode);
                    // Only exactly 1 counts as master mode; "2", "true" or an empty value all read
                    // as false.
                    return mode == 1;
                }
            }

            /// <summary>
            /// Can be used to set the current culture for the UI and other aspects of the application
            /// </summary>
            public static CultureInfo UserCulture {
                // Resolves the session language to a cached CultureInfo, applies it to the current
                // request thread, stores it in the session and returns it, so reading this
                // property has side effects. The dictionary is shared by all users, so additions
                // happen under its lock. Any language starting with "es" is built from the neutral
                // "es" name rather than its own name.
                get {
                    string userLanguage = UserLanguage;

                    lock (_EInfoSpecificAvailableCultures) {
                        if (!_EInfoSpecificAvailableCultures.ContainsKey(userLanguage)) {
                            // For example, "es-MX" not yet cached is stored under the key "es-MX"
                            // but created from "es".
                            _EInfoSpecificAvailableCultures.Add(userLanguage, CultureInfo.CreateSpecificCulture(userLanguage.StartsWith("es") ? "es" : userLanguage));
                        }
                    }
                    if (!userLanguage.Equals(EinfoSystemCulture.Name) || !userLanguage.Equals(Thread.CurrentThread.CurrentUICulture)) {
                        // this request's thread only: the process-wide default would change every other user's culture
                        Thread.CurrentThread.CurrentCulture = userLanguage.Equals("es-419") || userLanguage.StartsWith("es") ? EinfoSystemCulture : _EInfoSpecificAvailableCultures[userLanguage];
                        Thread.CurrentThread.CurrentUICulture = _EInfoSpecificAvailableCultures[userLanguage];
                    }
                    HttpContext.Current.Session["UserCulture"] = _EInfoSpecificAvailableCultures[userLanguage];

                    return (CultureInfo)HttpContext.Current.Session["UserCulture"];
                }
            }

            public static string UserLanguage {
                get {
                    // Returns an empty string, never null, when no language has been stored.
                    if (HttpContext.Current.Session["UserLanguage"] != null) {
                        return (string)HttpContext.Current.Session["UserLanguage"];
                    }
                    return "";
                }
                set {
                    // Session.Add overwrites an existing item with the same name, so setting the
                    // language twice keeps only the last value.
                    HttpContext.Current.Session.Add("UserLanguage", value);
                    // Read only for its side effects: UserCulture applies the new language to this
                    // thread at once and stores the culture in the session. The returned value is
                    // discarded.
                    CultureInfo ci = UserCulture;
                }
            }

            /// <summary>
            /// Seeds the shared culture cache with six cultures, but only while it is still empty.
            /// Call it before any UserCulture read. If a read has already added even one entry,
            /// Count is non-zero and the whole seed is skipped.
            /// </summary>
            public static void SetEinfoSupportedLanguageCultures() {
                lock (_EInfoSpecificAvailableCultures) {
                    if (_EInfoSpecificAvailableCultures.Count == 0) {
                        _EInfoSpecificAvailableCultures.Add("en-US", CultureInfo.CreateSpecificCulture("en-US"));
                        _EInfoSpecificAvailableCultures.Add("fr-CA", CultureInfo.CreateSpecificCulture("fr-CA"));
                        _EInfoSpecificAvailableCultures.Add("fr-FR", CultureInfo.CreateSpecificCulture("fr-FR"));
                        _EInfoSpecificAvailableCultures.Add("es-ES", CultureInfo.CreateSpecificCulture("es-ES"));
                        _EInfoSpecificAvailableCultures.Add("es-CL", CultureInfo.CreateSpecificCulture("es-CL"));
                        _EInfoSpecificAvailableCultures.Add("en-GB", CultureInfo.CreateSpecificCulture("en-GB"));
                    }
                }
            }
            /// <summary>
            /// Captured once, when the Session class is first initialized, from whichever thread
            /// touches it first. UserCulture falls back to it for Spanish formatting.
            /// </summary>
            public static CultureInfo EinfoSystemCulture = CultureInfo.CurrentCulture;
            /// <summary>
            /// Shared by every session in the process and keyed by the exact language string, for
            /// example "en-GB".
            /// </summary>
            public static Dictionary<string, CultureInfo> _EInfoSpecificAvailableCultures = new Dictionary<string, CultureInfo>();
            /// <summary>
            /// Sets the defaults CultureInfo uses for threads without an explicit culture by
            /// writing private static fields through reflection. If a field is not found or the set
            /// fails, the empty catch swallows the error. The defaults then stay as they were, or
            /// only the first field is changed if the second set is the one that fails.
            /// </summary>
            private static void SetDefaultCulture(CultureInfo culture, CultureInfo UIculture) {
                Type type = typeof(System.Globalization.CultureInfo);
                try {
                    // this static call writes the setting to the
                    // default culture field in the CultureInfo class
                    // so all new CultureInto's use this setting
                    type.InvokeMember("s_userDefaultCulture",
                                      BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.SetField,
                                      null,
                                      culture,
                                      new object[] { culture });
                    type.InvokeMember("s_userDefaultUICulture",
                                      BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.SetField,
                                      null,
                                      UIculture,
                                      new object[] { UIculture });
                }
                catch {}
            }
            /// <summary>
            /// Applies one culture to both the formatting and the UI culture of the current thread,
            /// then to the process defaults. Unlike UserCulture, it therefore also affects every
            /// thread that has not set its own culture.
            /// </summary>
            private static void EInfoSetThreadsCulture(CultureInfo info) {
                Thread.CurrentThread.CurrentCulture = info;
                Thread.CurrentThread.CurrentUICulture = info;
                SetDefaultCulture(info, info);
            }
        }

        /// <summary>
        /// Session keys, sentinel ids and enums. The string keys match the names the Session
        /// getters read, so CUSTOMER_ID is the same "CustomerID" key.
        /// </summary>
        public class Constants
        {
            public const string LEGACY_PWDENC = "LEGACYPWDENC";
            public const string LEGACY_PWD = "LEGACYPWD";

            public const string FEATURES = "Features";
            public const string CUSTOMER_ID = "CustomerID";
            public const string CONTACTID = "ContactID";
            public const string CONTACT_LOGIN_EMAIL = "ContactLoginEmail";

            /// <summary>
            /// NO_SERVICE_CALL and EMPTY_CONTACT_ID are both -100, so only context tells the two
            /// sentinels apart.
            /// </summary>
            public const int NO_SERVICE_CALL = -100;

            public const int EMPTY_CONTACT_ID = -100;
            public const string DisplayEstimateStr = "~";

            /// <summary>
            /// Each base feature is a single bit, so rights combine with bitwise OR: FEATURE_SALES
            /// | FEATURE_METERS is 10. Because the page-name aliases share those values, ToString
            /// or Enum.GetName on a value may return an alias such as Parts instead of
            /// FEATURE_SALES. Enum.Parse of a page name yields that page's feature bit.
            /// </summary>
            [Flags]
            public enum enmRightsFeatures
            {
                NO_FEATURE_CHECK = 0,
                FEATURE_ASSET_MANAGEMENT = 1,
                FEATURE_SALES = 2,
                FEATURE_SERVICE = 4,
                FEATURE_METERS = 8,
                FEATURE_ACCOUNT_HISTORY = 16,
                FEATURE_SERVICE_HISTORY = 32,
                FEATURE_ORDER_BY_CATEGORY = 64,
                FEATURE_MANAGE_USERS = 128,

                // The names the portal's pages use, each the feature it stands for.
                equipment = FEATURE_ASSET_MANAGEMENT, Equipment = FEATURE_ASSET_MANAGEMENT, EquipmentView = FEATURE_ASSET_MANAGEMENT, featEquipments = FEATURE_ASSET_MANAGEMENT, ItemsHistory = FEATURE_ASSET_MANAGEMENT,
                salestran = FEATURE_SALES, SalesAndQuotes = FEATURE_SALES, SalesOnline = FEATURE_SALES, featureSalesOrder = FEATURE_SALES, recARSalesOrders = FEATURE_SALES, ERP_SalesOrders_SalesOrders = FEATURE_SALES, ERP_SalesOrders_SalesOrders_ShipmentItems = FEATURE_SALES, Parts = FEATURE_SALES, Catalogs = FEATURE_SALES,
                service = FEATURE_SERVICE, Service = FEATURE_SERVICE, ServiceCalls = FEATURE_SERVICE, SC = FEATURE_SERVICE, featService = FEATURE_SERVICE, featServices = FEATURE_SERVICE, eCALL_CREATE = FEATURE_SERVICE, Inbox = FEATURE_SERVICE, VendorServices = FEATURE_SERVICE,
                meters = FEATURE_METERS, Meters = FEATURE_METERS, MeterReadings = FEATURE_METERS, MeterReads = FEATURE_METERS, featMeters = FEATURE_METERS,
                acctmgmt = FEATURE_ACCOUNT_HISTORY, PayOnline = FEATURE_ACCOUNT_HISTORY, PENDINGORDERSTATUS = FEATURE_ACCOUNT_HISTORY, VIEWTRANSACTION = FEATURE_ACCOUNT_HISTORY, recARInvoices = FEATURE_ACCOUNT_HISTORY,
                servicehist = FEATURE_SERVICE_HISTORY, SeeAllCustomer = FEATURE_SERVICE_HISTORY,
                /// <summary>
                /// Ordering by category has its own bit (64), separate from FEATURE_SALES, even
                /// though the name follows the sales-order aliases above.
                /// </summary>
                ERP_SalesOrders_SalesOrders_ItemCategory = FEATURE_ORDER_BY_CATEGORY,
                ManageUsers = FEATURE_MANAGE_USERS, refUserMgmnt = FEATURE_MANAGE_USERS
            }

            public enum DataFilterByEnum { fbyAll = 0 }

            public enum DataSortEnum { desSerialNumAscending = 0 }

            public enum enmIsWithinSanityCheck { IsNegative = 2 }
        }

        /// <summary>
        /// One Page per thread, set by Init. ASP.NET can reuse a thread for later requests, so the
        /// field keeps whatever Page this thread last set until Init runs again. MsgBox, Redirect
        /// with a closing error, SuppressError and WriteErrorComment (when the option is on) all
        /// write through it.
        /// </summary>
        [ThreadStatic]
        private static Page _page;

        /// <summary>
        /// Cuts the text to at most maxlength characters: ("abcdef", 4) gives "abcd", while ("abc",
        /// 4) returns the input unchanged. A null input throws when Length is read.
        /// </summary>
        public static string TrimStringToLength(string sStringToTrim, int maxlength)
        {
            //internally trim text entries in case we get text longer than the database can hold.
            string result = sStringToTrim;
            if (result.Length > maxlength)
            {
                result = result.Substring(0, maxlength);
            }
            return result;
        }

        /// <summary>
        /// Starts the logout process by transferring to the login form.
        /// </summary>
        public static void Logout()
        {
            try
            {
                // Server.Transfer runs login.aspx inside this request, with no client round trip,
                // so the browser address does not change. The transfer ends the request with
                // ThreadAbortException. Catching it does not stop the abort, because the runtime
                // raises it again at the end of the catch block.
                Transfer("login.aspx", false);
            }
            catch (ThreadAbortException ex)
            {
                string sMessage = ex.Message;
            }
        }

        public static void OpenPageConnection()
        {
            // Opens the page connection on the company database named in the session.
            OpenPageConnection(false);
        }

        /// <summary>
        /// Reuses an open connection by switching its database, so one connection serves both the
        /// company database and, when bSystem is true, CoSystem. Server, database and credentials
        /// come from the session, and a missing value there goes through getFromSession's
        /// expired-session path. Any failure is rethrown as ApplicationException with the inner
        /// message appended, so the original exception type is not kept.
        /// </summary>
        public static void OpenPageConnection(bool bSystem)
        {
            try
            {
                string sDB;

                sDB = bSystem ? dbSystemDatabase : dbDatabase;
                if (Connection.IsOpen())
                    Connection.ChangeDatabase(sDB);
                else
                    Connection.OpenConnection(dbServer, sDB, dbUserID, dbPassword, AppName);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Unable to open database connection.  The session may be expired, log in again to resume your activity.  " + ex.Message);
            }
        }

        #region DB
        /// <summary>
        /// The counterpart of OpenPageConnection. A close failure is rewrapped in the same way,
        /// with the inner message appended.
        /// </summary>
        public static void ClosePageConnection()
        {
            try
            {
                Connection.CloseConnection();
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Unable to close database connection.  " + ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// Passed to LMH as its log callback. It discards every message.
        /// </summary>
        private static void LMHLogHandler(string sMsg)
        {
        }

        /// <summary>
        /// Checks that this build's version is compatible with the company database and returns
        /// that database's version string. The Password argument is passed to GetConnectionString
        /// in the position named licenseKey. The connection string is built from the arguments on
        /// each call, not from the session.
        /// </summary>
        public static string GetDBVersion(string SqlServer, string Company, string User, string Password)
        {
            string licenseKey = Password;

            ApplicationVersionCheck avc = new ApplicationVersionCheck();
            // Only major and minor are taken, so build 12.1.3 is checked as 12.1, and the error
            // message prints "12.1".
            Version v = new Version(einfoAPP.AssemblyInfo.AssemblyVersion_Major, einfoAPP.AssemblyInfo.AssemblyVersion_Minor);
            string connString = avc.GetConnectionString(SqlServer, Company, User, licenseKey, DG.Environment.Common.ExecutingAppName);
            VersionCompatibilityInfo vci = avc.CheckCompatibility(ApplicationVersionCheck.AppNames.einfo, v, connString);
            // An incompatible pair throws, naming both the build version and the database version
            // in the message.
            if (!vci.IsCompatible)
            {
                throw new ApplicationException(string.Format("This version of eInfo {0} is not compatible with e-automate {1}",
                    v.ToString(), vci.CompanyDatabase_Version));
            }

            return vci.CompanyDatabase_Version;
        }

        /// <summary>
        /// Verifies the EINFO site licence at most once per 15 minutes for the whole process. It
        /// points the shared connection at CoSystem for the licence lookup, then reopens the
        /// company database before reporting any licence error, so callers are left on the company
        /// database either way. A failed check resets the timer, so the next call retries instead
        /// of waiting out the interval.
        /// </summary>
        public static void CheckLicense()
        {
            if (_nextLicenseCheck > DateTime.Now)
                return;

            string strError = "";

            try
            {
                // A connection failure is written as an error comment (when enabled) and traced,
                // then rethrown with the database named in the message.
                Connection.OpenConnection(dbServer, dbSystemDatabase, dbUserID, dbPassword, AppName);
            }
            catch (Exception ex)
            {
                WriteErrorComment(ex);
                throw new ApplicationException("Unable to open cosystem database connection.  " + ex.Message);
            }

            LMH lmh = new LMH(new LMH.LogEventHandler(LMHLogHandler));
            lmh.SetClientSqlServerInfo(dbServer, dbUserID, dbPassword, AppName);
            // If LoadKey returns false, the message says no key could be loaded. If it succeeds
            // but IssueSiteLicense for EINFO returns false, access is denied.
            if (lmh.LoadKey(false, ""))
            {
                if (!lmh.IssueSiteLicense(Features.EINFO))
                    strError = "Access denied.  This feature is not enabled.  Be sure you have a current software license key installed.";
            }
            else
            {
                strError = "Unable to load license key for current product version.  Be sure you have a current software license key installed.";
            }

            try
            {
                Connection.OpenConnection(dbServer, dbDatabase, dbUserID, dbPassword, AppName);
            }
            catch (Exception ex)
            {
                WriteErrorComment(ex);
                throw new ApplicationException("Unable to open " + dbDatabase + " database connection.  " + ex.Message);
            }

            // Only a pass moves the next check 15 minutes ahead. Every call within those 15
            // minutes then returns at the first test without touching the database.
            if (!string.IsNullOrWhiteSpace(strError))
            {
                _nextLicenseCheck = DateTime.MinValue;
                throw new LicenseException(strError);
            }
            else
            {
                _nextLicenseCheck = DateTime.Now.AddMinutes(15.0D);
            }
        }

        /// <summary>
        /// Returns true only when a key loads, the key grants at least one DESKTECH user licence,
        /// and the version from einfo_Settings_GetDeskTechVersion is at least 2.5. Unlike
        /// CheckLicense it is not throttled, so each call repeats the lookup and the query. Like
        /// CheckLicense, it leaves the connection on the company database.
        /// </summary>
        public static bool DeskTechIsLicensed() {
            bool ret;

            try {
                Connection.OpenConnection(dbServer, dbSystemDatabase, dbUserID, dbPassword, AppName);
            }
            catch (Exception ex) {
                WriteErrorComment(ex);
                throw new ApplicationException("Unable to open cosystem database connection.  " + ex.Message);
            }

            LMH lmh = new LMH(new LMH.LogEventHandler(LMHLogHandler));
            lmh.SetClientSqlServerInfo(dbServer, dbUserID, dbPassword, AppName);
            ret = (lmh.LoadKey(false, "") && lmh.GetNumberOfUserLicense(Features.DESKTECH) > 0);

            try {
                Connection.OpenConnection(dbServer, dbDatabase, dbUserID, dbPassword, AppName);
                
                // The version query runs only when the licence part passed. ret is reset to false
                // first, so a missing row or an empty value means not licensed.
                if (ret) {
                    ret = false;
                    
                    SQLString sql = new SQLString();
                    sql.Append("EXEC einfo_Settings_GetDeskTechVersion");

                    Results rs;
                    if (Connection.ExecuteSQLStringWithRs(sql, out rs)) {
                        string sVersion = rs.NZFieldValueString("Value");

                        if (sVersion.Length > 0) {
                            double dMinVersionRequired = 2.5;
                            // double.Parse uses the current thread's culture, which UserCulture
                            // may have changed. "2.6" gives true and "2.4" gives false. A parse
                            // failure, like any other exception in this try block, is rethrown
                            // with the connection message.
                            ret = (double.Parse(sVersion) >= dMinVersionRequired);
                        }
                    }
                }
            }
            catch (Exception ex) {
                WriteErrorComment(ex);
                throw new ApplicationException("Unable to open " + dbDatabase + " database connection.  " + ex.Message);
            }

            return ret;
        }

        #region properties
        /// <summary>
        /// Returns the name of this application.
        /// </summary>
        public static string AppName
        {
            get
            {
                // The fixed application name passed with every connection this class opens.
                return "eInfoServer";
            }
        }

        public static string Company
        {
            get
            {
                // Read from the session set at login. For this and the other session-backed
                // properties below, a missing value abandons the session and transfers to the
                // login page.
                return (string) getFromSession("Company");
            }
        }

        internal static string dbSystemDatabase
        {
            get
            {
                // The system database name is fixed; only the company database name comes from the
                // session.
                return "CoSystem";
            }
        }

        internal static string dbDatabase
        {
            get
            {
                return (string) getFromSession("dbDatabase");
            }
        }

        internal static string dbUserID
        {
            get
            {
                return (string) getFromSession("dbUserID");
            }
        }

        internal static string dbPassword
        {
            get
            {
                return (string) getFromSession("dbPassword");
            }
        }

        internal static string dbServer
        {
            get
            {
                return (string) getFromSession("dbServer");
            }
        }

        public static string User
        {
            get
            {
                return (string) getFromSession("User");
            }
            set
            {
                // Stored through putInSession, which abandons the session and transfers to login
                // if the write throws.
                putInSession("User", value);
            }
        }

        public static string ApplMDPath
        {
            get
            {
                // The IIS APPL_MD_PATH server variable. It needs a current HTTP request.
                return HttpContext.Current.Request.ServerVariables["APPL_MD_PATH"];
            }
        }

        public static DateTime CompileTime
        {
            get
            {
                return DG.Environment.Common.LinkerTimestamp;
            }
        }

        #endregion
        
        /// <summary>
        /// Returns a stack trace string used in error logging.
        /// </summary>
        /// <param name="callStack"></param>
        /// <returns></returns>
        public static string getStackTraceString(StackTrace callStack)
        {
            // Lists frames from index 2 up to, but not including, the last frame. This leaves out
            // this method (frame 0), its caller (frame 1) and the outermost frame. With FrameCount
            // 5, total is 4, and frames 2 and 3 give "Call Stack:A.m < B.n", with no separator
            // after the prefix.
            string strRetValue = "";

            int total = callStack.FrameCount - 1;
            int i = 1;

            System.Reflection.MethodBase frame = callStack.GetFrame(i).GetMethod();

            i++; //do not want to include calling method, for "stack trace"
            for (; i < total; i++)
            {
                frame = callStack.GetFrame(i).GetMethod();
                strRetValue += (strRetValue.Length == 0 ? "Call Stack:" : " < ") + frame.DeclaringType.Name + "." + frame.Name;
            }

            return strRetValue;
        }

        public static void Init(Page page)
        {
            // Must run in each request before the page-bound helpers. It only stores the reference
            // for the current thread.
            _page = page;
        }

        /// <summary>
        /// Convenience method for getting a minimum date string suitable for floating smallDateTimes in SQL Server.
        /// </summary>
        public static string MinDateString
        {
            get
            {
                // SqlDateTime.MinValue is the smallest value a SQL Server datetime column holds.
                // It is formatted by Basic.GetSQLDateString.
                SqlDateTime min = SqlDateTime.MinValue;
                return Basic.GetSQLDateString(min.Value);
            }
        }

        private static object getFromSession(string sKey)
        {
            // A missing key is treated as an expired session. The throw inside the try is caught
            // by its own catch, which abandons the session and transfers to login.aspx. Null is
            // returned only if Logout comes back normally.
            try
            {
                object oRetValue = HttpContext.Current.Session[sKey];

                if (oRetValue != null)
                    return oRetValue;
                else
                    throw new ApplicationException("Requested value is not in session.");
            }
            catch
            {
                HttpContext.Current.Session.Abandon();
                Logout();
                return null;
            }
        }

        private static void putInSession(string sKey, object oValue)
        {
            // Uses the same recovery as getFromSession when the session write throws.
            try
            {
                HttpContext.Current.Session[sKey] = oValue;

            }
            catch
            {
                HttpContext.Current.Session.Abandon();
                Logout();
            }
        }

        public static void CheckTextLength(string sFieldName, string sField, int iFieldLimit, bool bRequired)
        {
            // An empty value fails only when bRequired is true. An iFieldLimit of 0 or less turns
            // the length test off. For a limit of 10 and a 13-character value, the message asks
            // the user to shorten the field by 3 characters. A null sField throws when Length is
            // read.
            if (bRequired && sField.Length == 0)
                throw new ApplicationException(sFieldName + " is currently required.  Please supply a value for this field.");

            if (iFieldLimit > 0 && sField.Length > iFieldLimit)
            {
                throw new ApplicationException(sFieldName + " is limited to " + iFieldLimit.ToString() + " characters.  Please shorten this field by " + Convert.ToString(sField.Length - iFieldLimit) + " characters.");
            }
        }

        /// <summary>
        /// If the _appCfg->bWriteErrorCommetns is enabled then a raw system
        /// error message is written to the client instead of a more graceful
        /// friendly error
        /// </summary>
        /// <param name="ex"></param>
        public static void SuppressError(Exception ex)
        {
            // With WriteErrorComments on, the exception is written into the page as an HTML
            // comment after a "Suppressed" marker, and WriteErrorComment also traces it. With the
            // option off, only the trace receives it. The user is never shown a message box on
            // either path.
            if (DG.Environment.Configuration.GetOptionBool("WriteErrorComments"))
            {
                _page.Response.Write( "<!--Suppressed:-->");
                WriteErrorComment(ex);
            }
            else
            {
                Trace.WriteLine("Suppressed: " + ex.ToString());
            }
        }

        public static void DisplayError(Exception ex)
        {
            // Shows only the exception message to the user, then records the full exception
            // through WriteErrorComment.
            MsgBox(ex.Message);
            WriteErrorComment(ex);
        }

        public static void WriteErrorComment(Exception ex)
        {
            // HtmlEncode turns < and > into entities, so text such as "-->" inside the exception
            // cannot close the HTML comment early. The trace write below happens whether or not
            // the option is on.
            if (DG.Environment.Configuration.GetOptionBool("WriteErrorComments"))
            {
                string strTemplate = "<!--[@Error]-->";
                strTemplate = strTemplate.Replace("[@Error]", _page.Server.HtmlEncode(ex.ToString()));
                _page.Response.Write(strTemplate);
            }
            Trace.WriteLine(ex.ToString());
        }

        public static void MsgBox(string s)
        {
            MsgBox(s, false);
        }

        public static void MsgBox(string s, bool bCloseAfter)
        {
            // The script is registered under the page type and the key "msgbox".
            // ClientScriptManager ignores a second registration with the same type and key, so
            // only the first MsgBox of a request is shown. When bCloseAfter is true, the window
            // closes after the alert.
            if(bCloseAfter)
                _page.ClientScript.RegisterClientScriptBlock(_page.GetType(), "msgbox", "<script type='text/javascript' language='javascript'>window.alert('" + PrepJavaScriptString(s) + "'); window.close();</script>");
            else
                _page.ClientScript.RegisterClientScriptBlock(_page.GetType(), "msgbox", "<script type='text/javascript' language='javascript'>window.alert('" + PrepJavaScriptString(s) + "');</script>");
        }

        public static void MsgBox(string s, string sRedirectToAfter)
        {
            // Uses the same "msgbox" key as the other overloads, so it competes with them for the
            // single slot per request. Only the message text is escaped.
            _page.ClientScript.RegisterClientScriptBlock(_page.GetType(), "msgbox", "<script type='text/javascript' language='javascript'>window.alert('" + PrepJavaScriptString(s) + "'); window.location='" + sRedirectToAfter + "';</script>");
        }

        public static string PrepJavaScriptString(string s)
        {
            // Makes text fit inside a single-quoted JavaScript literal on one line: quotes become
            // backticks, CR is dropped, and LF becomes the \n escape. For example, "It's\r\nok"
            // becomes "It`s\nok", with a literal backslash-n.
            return s.Replace("'", "`").Replace("\r", "").Replace("\n", "\\n");
        }

        public static void Redirect(string sPath)
        {
            // A round trip: the browser is told to load sPath.
            Transfer(sPath, true);
        }

        public static void Redirect(string sPath, string sClosingError)
        {
            // Emits a call to a client-side ClosingError function with the path and the escaped
            // message. It registers under its own "closingerror" key, so it does not compete with
            // MsgBox, and no server-side redirect happens.
            _page.ClientScript.RegisterClientScriptBlock(_page.GetType(), "closingerror", "<script type='text/javascript' language='javascript'>ClosingError( '" + sPath + "' , '" + PrepJavaScriptString(sClosingError) + "');</script>");
        }

        private static void Transfer(string sPath, bool bRoundTrip)
        {
            // When bRoundTrip is true, the response is cleared and a client redirect is sent.
            // Response.Redirect with true already ends the request through ThreadAbortException,
            // so End runs only if that does not happen. When false, the page runs on the server
            // through Server.Transfer.
            if(bRoundTrip)
            {
                HttpContext.Current.Response.Clear();
                HttpContext.Current.Response.Redirect(sPath, true);
                HttpContext.Current.Response.End();
            }
            else
                HttpContext.Current.Server.Transfer(sPath);
        }

        /// <summary>
        /// Reads and writes named configuration values stored in the CoRegKeys and CoRegValues
        /// tables. Each value carries a type code: "S" for strings and dates, "I4" for whole
        /// numbers and booleans, "F8" for floating values. A value is addressed by a parent id, a
        /// backslash path from GetRegSubKeyText, and a name.
        /// </summary>
        public static class CoreDBUtils
        {
            private static bool TypeIsI4(object oValue)
            {
                // These three checks compare exact runtime types, so a null value throws, and
                // types such as long or uint match none of them.
                System.Type oType = oValue.GetType();
                return oType == typeof(short) || oType == typeof(int) || oType == typeof(bool) || oType == typeof(byte);
            }

            private static bool TypeIsS(object oValue)
            {
                System.Type oType = oValue.GetType();
                return oType == typeof(string) || oType == typeof(System.DateTime);
            }

            private static bool TypeIsF8(object oValue)
            {
                System.Type oType = oValue.GetType();
                return oType == typeof(float) || oType == typeof(double) || oType == typeof(decimal);
            }

            public static int GetCounter(string strTable, string strColumn)
            {
                // Returns the value handed back in the @ri_Counter output parameter of
                // Co_GetCounter for the given table and column.
                DG.DB.Command sqlcmd = new DG.DB.Command();
                sqlcmd.SetProcedure("Co_GetCounter", 3);
                sqlcmd.AddString("@vs_TableName", strTable, 50);
                sqlcmd.AddString("@vs_ColumnName", strColumn, 30);
                sqlcmd.AddInt("@ri_Counter", 0, DG.DB.Command.ParameterDirection.Output);
                DG.DB.Connection.ExecuteCommand(sqlcmd);
                return sqlcmd.ParameterInt("@ri_Counter");
            }

            /// <summary>
            /// Queries an integer value from the ezinfo data type registry.
            /// </summary>
            /// <param name="nSubKey"></param>
            /// <param name="strName"></param>
            /// <returns></returns>
            public static int NZGetRegValueEZInt(REG_SUBKEY_ENUM nSubKey, string strName)
            {
                object oValue = GetRegValue(0, GetRegSubKeyText(nSubKey), strName);
                // Null gives 0. An F8 value goes through Convert.ToInt32, which rounds to the
                // nearest even number, so 2.5 gives 2. A non-numeric S value throws.
                if (oValue == System.DBNull.Value || oValue == null)
                    return 0;
                else
                    return System.Convert.ToInt32(oValue);
            }

            public static bool NZGetRegValueEZBool(REG_SUBKEY_ENUM nSubKey, string strName)
            {
                object oValue = GetRegValue(0, GetRegSubKeyText(nSubKey), strName);
                // Returns false for null, empty or "0"; any other text is true, so an I4 of 5, and
                // even an S value of "false", reads as true. GetRegValue never returns DBNull, so
                // only the null check matters here.
                if (oValue == null) return false;
                return !string.IsNullOrEmpty(oValue.ToString()) && oValue.ToString() != "0";
            }

            /// <summary>
            /// Queries a string from the ezinfo data type registry.
            /// </summary>
            /// <param name="nSubKey"></param>
            /// <param name="strName"></param>
            /// <returns></returns>
            public static string NZGetRegValueEZString(REG_SUBKEY_ENUM nSubKey, string strName)
            {
                object oValue = GetRegValue(0, GetRegSubKeyText(nSubKey), strName);
                // A missing value gives an empty string. I4 and F8 values come back as their
                // ToString text, and doubles use the current thread's culture.
                if (oValue == System.DBNull.Value || oValue == null)
                    return string.Empty;
                else
                    return oValue.ToString();
            }

            public static void SaveRegValueSet(REG_SUBKEY_ENUM nSubKey, Dictionary<string, CoRegValue> lst)
            {
                // Writes each entry with the type its sType names. "I4" text that does not parse
                // is saved as 0, "F8" text likewise as 0.0, and any other or empty type is saved
                // as a string. Each entry is a separate stored-procedure call, so a failure
                // partway through leaves the earlier entries saved.
                foreach (KeyValuePair<string, CoRegValue> kvp in lst)
                {
                    string type = kvp.Value.sType;
                    switch (type)
                    {
                        case "I4":
                            int i = 0;
                            int.TryParse(kvp.Value.sValue, out i);
                            SetRegValueEZInt(nSubKey, kvp.Key, i);
                            break;
                        case "F8":
                            double d = 0;
                            double.TryParse(kvp.Value.sValue, out d);
                            SetRegValueEZDouble(nSubKey, kvp.Key, d);
                            break;
                        case "S":
                        default:
                            SetRegValueEZString(nSubKey, kvp.Key, kvp.Value.sValue ?? string.Empty);
                            break;
                    }
                }
            }

            public static Dictionary<string, CoRegValue> GetRegValueSet(REG_SUBKEY_ENUM nSubKey)
            {
                // Loads every value under one key in a single query, without using the cache.
                // Entries are keyed by the Name column, so a duplicate name makes Dictionary.Add
                // throw.
                Dictionary<string, CoRegValue> lst = new Dictionary<string, CoRegValue>();
                DG.DB.Results rst;
                DG.DB.SQLString sql = new DG.DB.SQLString();

                sql.Append("\nSELECT r.* \nFROM CoRegValues r \n\tINNER JOIN CoRegKeys k ON k.KeyID = r.KeyID\n    LEFT JOIN CoRegKeys p ON k.ParentID = p.KeyID\nWHERE k.Name = [@KeyName] AND COALESCE(p.Name, '') = [@ParentKeyName]");
                // cfgAR gives "Config\A/R", so the key name is "A/R" and the parent name is
                // "Config". cfgSys gives "System" with parent "", which COALESCE matches against
                // keys that have no parent. The parent is always taken from the first segment.
                string[] lvl = GetRegSubKeyText(nSubKey).Split('\\');

                sql.addString("@KeyName", lvl[lvl.Length - 1]);
                sql.addString("@ParentKeyName", lvl.Length > 1 ? lvl[0] : "");

                if (DG.DB.Connection.ExecuteSQLStringWithRs(sql, out rst))
                {
                    while (rst.HasMoreRecords())
                    {
                        CoRegValue val = new CoRegValue();
                        val.sValue = rst.NZFieldValueString("Value");
                        val.sType = rst.NZFieldValueString("Type");
                        val.sDescription = rst.NZFieldValueString("Description");
                        val.sName = rst.NZFieldValueString("Name");
                        lst.Add(val.sName, val);

                        rst.MoveNext();
                    }
                }
                // The results are closed after the loop, whether or not the query returned any
                // rows.
                DG.DB.Connection.CloseResults(rst);


                return lst;
            }

            /// <summary>
            /// Queries a value from the CoRegKeys table.
            /// </summary>
            /// <param name="lParentID"></param>
            /// <param name="strSubKey"></param>
            /// <param name="strName"></param>
            /// <returns></returns>
            public static object GetRegValue(int lParentID, string strSubKey, string strName)
            {
                // Looks up the cache under "parentId:subKey:name", for example
                // "0:Config\A/R:SomeName", and calls Co_GetRegValue only on a miss. Only rows with
                // a known type are cached, so a missing value is queried again on every call.
                // Returns a string, a boxed int or a boxed double. Any failure, a parse error
                // included, is swallowed and yields null.
                object oRetValue = null;

                try
                {
                    string sType = string.Empty;
                    string sValue = string.Empty;

                    CoRegValue val = (CoRegValue)Cache.ReadRegValue(lParentID.ToString() + ":" + strSubKey + ":" + strName);

                    if (val != null)
                    {
                        sType = val.sType;
                        sValue = val.sValue;
                    }
                    else
                    {
                        DG.DB.Command sqlcmd = new DG.DB.Command();
                        sqlcmd.SetProcedure("Co_GetRegValue", 5);
                        sqlcmd.AddID("@vi_ParentID", lParentID);
                        sqlcmd.AddString("@vs_SubKey", strSubKey, 255);
                        sqlcmd.AddString("@vs_Name", strName, 50);
                        sqlcmd.AddString("@rs_Type", "", 2, DG.DB.Command.ParameterDirection.Output);
                        sqlcmd.AddString("@rs_Value", "", 255, DG.DB.Command.ParameterDirection.Output);
                        DG.DB.Connection.ExecuteCommand(sqlcmd);

                        // Trimmed so that surrounding spaces in the type code do not stop it
                        // matching below.
                        sType = sqlcmd.NZParameterString("@rs_Type").Trim();
                        sValue = sqlcmd.NZParameterString("@rs_Value");

                        if (sType == "S" || sType == "I4" || sType == "F8" )
                        {
                            val = new CoRegValue();
                            val.sType = sType;
                            val.sValue = sValue;
                            Cache.WriteRegValue(lParentID.ToString() + ":" + strSubKey + ":" + strName, val);
                        }
                    }

                    // Both parses use the current thread's culture. Any other type code leaves the
                    // result null.
                    switch (sType)
                    {
                        case "S":
                            oRetValue = sValue;
                            break;
                        case "I4":
                            oRetValue = int.Parse(sValue);
                            break;
                        case "F8":
                            oRetValue = double.Parse(sValue);
                            break;
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                }

                return oRetValue;
            }

            private static void SetRegValue(int lParentID, string strSubKey, string strName, object oValue)
            {
                // Writes the value through Co_SetRegValue, then overwrites the cache entry, so
                // later reads in this process get the new value from the cache. The cache is
                // written only after the command succeeds.
                DG.DB.Command sqlcmd = null;

                try
                {
                    sqlcmd = new DG.DB.Command();
                    sqlcmd.SetProcedure("Co_SetRegValue", 6);
                    sqlcmd.AddString("@vs_UserID", DG.Environment.Common.AppUserName, 8);
                    sqlcmd.AddID("@vi_ParentID", lParentID);
                    sqlcmd.AddString("@vs_SubKey", strSubKey, 255);
                    sqlcmd.AddString("@vs_Name", strName, 50);

                    CoRegValue val = new CoRegValue();

                    string sType = GetObjectStringType(oValue);
                    val.sType = sType;
                    sqlcmd.AddString("@vs_Type", val.sType, 2);

                    // Dates are sent to SQL as a DateTime parameter but cached as a SQL date
                    // string with type "S", so a cached read returns the string form.
                    if (oValue.GetType() == typeof(System.DateTime))
                    {
                        val.sValue = DG.DB.Utils.Basic.GetSQLDateString((System.DateTime)oValue);
                        sqlcmd.AddDateTime("@vs_Value", (System.DateTime)oValue);
                    }
                    else if (oValue.GetType() == typeof(bool))
                    {
                        // Booleans are stored as "1" or "0" with type I4, so they read back as int
                        // 1 or 0.
                        val.sValue = (bool)oValue ? "1" : "0";
                        sqlcmd.AddString("@vs_Value", val.sValue);
                    }
                    else
                    {
                        // Other values use ToString, which formats doubles with the current
                        // thread's culture.
                        val.sValue = oValue.ToString();
                        sqlcmd.AddString("@vs_Value", val.sValue, 255);
                    }

                    DG.DB.Connection.ExecuteCommand(sqlcmd);

                    Cache.WriteRegValue(lParentID.ToString() + ":" + strSubKey + ":" + strName, val, true);
                    val = null;

                    return;
                }
                catch (Exception ex)
                {
                    // Any failure, including an unsupported type from GetObjectStringType, is
                    // rewrapped with the key path in the message, for example "Unable to save
                    // Config\A/R\SomeName."
                    throw new ApplicationException("Unable to save " + strSubKey + "\\" + strName + ".  " + ex.Message);
                }
                finally
                {
                    sqlcmd = null;
                }
            }

            public static void SetRegValueEZString(REG_SUBKEY_ENUM nSubKey, string strName, string sValue)
            {
                SetRegValueEZ(nSubKey, strName, sValue);
            }

            public static void SetRegValueEZDateTime(REG_SUBKEY_ENUM nSubKey, string strName, System.DateTime dtValue)
            {
                SetRegValueEZ(nSubKey, strName, dtValue);
            }

            public static void SetRegValueEZDouble(REG_SUBKEY_ENUM nSubKey, string strName, double dValue)
            {
                SetRegValueEZ(nSubKey, strName, dValue);
            }

            private static void SetRegValueEZ(REG_SUBKEY_ENUM nSubKey, string strName, object oValue)
            {
                // Every typed setter goes through here with parent id 0, the same root the
                // NZGetRegValueEZ readers pass to GetRegValue.
                SetRegValue(0, GetRegSubKeyText(nSubKey), strName, oValue);
            }

            public static  void SetRegValueEZInt(REG_SUBKEY_ENUM nSubKey, string strName, int iValue)
            {
                SetRegValueEZ(nSubKey, strName, iValue);
            }

            public static void SetRegValueEZCurrency(REG_SUBKEY_ENUM nSubKey, string strName, currency cValue)
            {
                SetRegValueEZ(nSubKey, strName, cValue);
            }

            public static void SetRegValueEZBool(REG_SUBKEY_ENUM nSubKey, string strName, bool bValue)
            {
                SetRegValueEZ(nSubKey, strName, bValue);
            }
            private static string GetObjectStringType(object oValue)
            {
                // The S test runs first, so DateTime maps to "S". bool, byte, short and int map to
                // "I4", and float, double and decimal map to "F8". Anything else, a long for
                // example, throws.
                if (TypeIsS(oValue))
                {
                    return "S";
                }
                else if (TypeIsI4(oValue))
                {
                    return "I4";
                }
                else if (TypeIsF8(oValue))
                {
                    return "F8";
                }
                else
                {
                    throw new ApplicationException("Unable to store value of type " + oValue.GetType() + " to the registry.");
                }
            }

            public static string GetRegSubKeyText(REG_SUBKEY_ENUM nSubKey)
            {
                // Maps each subkey to its registry path. ENUM_REG_REPCALL_SETTINGS shares cfgSC's
                // path, and a value not covered by the switch returns an empty string.
                string txt = string.Empty;

                switch (nSubKey)
                {
                    case REG_SUBKEY_ENUM.cfgSys:
                        txt = "System";
                        break;
                    case REG_SUBKEY_ENUM.cfgGL:
                        txt = @"Config\G/L";
                        break;
                    case REG_SUBKEY_ENUM.cfgAR:
                        txt = @"Config\A/R";
                        break;
                    case REG_SUBKEY_ENUM.cfgAP:
                        txt = @"Config\A/P";
                        break;
                    case REG_SUBKEY_ENUM.cfgCB:
                        txt = @"Config\C/B";
                        break;
                    case REG_SUBKEY_ENUM.cfgIC:
                        txt = @"Config\I/C";
                        break;
                    case REG_SUBKEY_ENUM.cfgPR:
                        txt = @"Config\P/R";
                        break;
                    case REG_SUBKEY_ENUM.cfgSC:
                        txt = @"Config\S/C";
                        break;
                    case REG_SUBKEY_ENUM.cfgSH:
                        txt = @"Config\S/H";
                        break;
                    case REG_SUBKEY_ENUM.cfgCM:
                        txt = @"Config\C/M";
                        break;
                    case REG_SUBKEY_ENUM.cfgPO:
                        txt = @"Config\P/O";
                        break;
                    case REG_SUBKEY_ENUM.cfgPS:
                        txt = @"Config\P/S";
                        break;
                    case REG_SUBKEY_ENUM.cfgSO:
                        txt = @"Config\S/O";
                        break;
                    case REG_SUBKEY_ENUM.cfg:
                        txt = @"Config";
                        break;
                    case REG_SUBKEY_ENUM.cfgeInfo:
                        txt = @"Config\e-info";
                        break;
                    case REG_SUBKEY_ENUM.cfgeAgent:
                        txt = @"Config\e-agent";
                        break;
                    case REG_SUBKEY_ENUM.ENUM_REG_REPCALL_SETTINGS:
                        txt = @"Config\S/C";
                        break;
                }

                return txt;
            }

            /// <summary>
            /// Keeps one CoCache in application state under "_m_regValuesCache", shared by every
            /// session and created on first use by whichever of the two methods runs first. Both
            /// methods hold Application.Lock, which blocks all other application-state access while
            /// held, and release it in finally even when the cache throws.
            /// </summary>
            public class Cache
            {
                internal static object ReadRegValue(string sKey)
                {
                    try
                    {
                        // Lock the HttpApplicationState object to ensure thread-safety
                        HttpContext.Current.Application.Lock();
                        // Get the cache
                        CoCache objCache = (CoCache)HttpContext.Current.Application["_m_regValuesCache"];

                        if (objCache == null)
                        {
                            objCache = new CoCache();
                            // Both creation paths set the same value, 15, so it makes no
                            // difference which one creates the cache.
                            objCache.TimeOutMinutes = 15;
                            HttpContext.Current.Application.Add("_m_regValuesCache", objCache);
                        }

                        return objCache.ReadValue(sKey);
                    }
                    finally
                    {
                        HttpContext.Current.Application.UnLock();
                    }
                }

                internal static void WriteRegValue(string sKey, object oValue)
                {
                    WriteRegValue(sKey, oValue, false);
                }

                /// <summary>
                /// bOverWrite is false on GetRegValue's read-through path and true from SetRegValue
                /// after a save.
                /// </summary>
                internal static void WriteRegValue(string sKey, object oValue, bool bOverWrite)
                {
                    try
                    {
                        // Lock the HttpApplicationState object to ensure thread-safety
                        HttpContext.Current.Application.Lock();
                        // Get the cache
                        CoCache objCache = (CoCache)HttpContext.Current.Application["_m_regValuesCache"];

                        if (objCache == null)
                        {
                            objCache = new CoCache();
                            objCache.TimeOutMinutes = 15;
                            HttpContext.Current.Application.Add("_m_regValuesCache", objCache);
                        }
                        // Add the value to the cache
                        objCache.WriteValue(sKey, oValue, bOverWrite);
                    }
                    finally
                    {
                        HttpContext.Current.Application.UnLock();
                    }
                }
            }

            /// <summary>
            /// sType holds "S", "I4" or "F8", and sValue holds the text form of the value.
            /// sDescription and sName are filled only by GetRegValueSet.
            /// </summary>
            public class CoRegValue
            {
                public string sType = "";
                public string sValue = "";
                public string sDescription = "";
                public string sName = "";
            }

            /// <summary>
            /// Each member is mapped to a path in GetRegSubKeyText. A member added without a case
            /// there yields an empty path.
            /// </summary>
            public enum REG_SUBKEY_ENUM
            {
                cfgSys = 0,
                cfgGL = 1,
                cfgAR = 2,
                cfgAP = 3,
                cfgCB = 4,
                cfgIC = 5,
                cfgPR = 6,
                cfgSC = 7,
                cfgSH = 8,
                cfgCM = 9,
                cfgPO = 10,
                cfgPS = 11,
                cfgSO = 12,
                cfg = 13,
                cfgeInfo = 14,
                cfgeAgent = 15,
                ENUM_REG_REPCALL_SETTINGS = 16
            }

        }

        /// <summary>
        /// Constants and two character-level string transforms. Neither method touches session or
        /// database state.
        /// </summary>
        internal class Tools
        {
            public const string EXECPWDKY = "executivepwd";
            public const string RDPWDKY = "readonlypwd";
            public const string TOOL = "ÅäòÞòt\u00A0ÆáÜ§è\u00A0ÞðÊî@ôÐå@óàåÆéÌéÊä@æÒìÊ.";
            public const string COEXECUSER = "coexecutive";
            public const string EINFO_PWDKEY = "einfo";

            /// <summary>
            /// Rebuilds each character from its code and returns a string of the same length.
            /// Periods are copied as they are. Characters at even indexes keep their low seven
            /// bits, and characters at odd indexes are shifted right by one first. For example,
            /// code 200 gives 72 at index 0 and 100 at index 1.
            /// </summary>
            public static string UnMangle(string sMangled)
            {
                int lLen; //length of mangled string
                int i;    //loop var
                char[] sMangleArray;  //mangled string as an array of chars
                char[] sDemangleArray;//result string
                lLen = sMangled.Length;
                sMangleArray = sMangled.ToCharArray();
                sDemangleArray = new char[lLen];
                // Reverse the mangle algorithm, shifting to get back the ascii value.
                // Bitwise 'and' the value after shifting is to retain only first 7 bits.
                // If char in string is a period, copy it back.
                for (i = 0; i < lLen; i++)
                {
                    if (sMangleArray[i] != '.')
                    {

                        // (i + 1) % 2 == 1 holds for i = 0, 2, 4 and so on, so the first character
                        // takes the masking-only branch.
                        if (((i + 1) % 2) == 1)
                        {
                            sDemangleArray[i] = (char)(sMangleArray[i] & 127);  //(1 << 7) -1
                        }
                        else
                        {
                            sDemangleArray[i] = (char)((sMangleArray[i] >> 1) & 127);
                        }
                    }
                    else
                    {
                        sDemangleArray[i] = sMangleArray[i];
                    }
                }
                // return result.
                return (new string(sDemangleArray));

            }

            // simple encryption/decryption based on byte arrays and conversion to/from
            // base64 string.  bool flag indicates intention to encrypt/decrypt, and
            // a value of 0 for iEncType means returning the string unmodified.
            public static string SimpleCrypt(int iEncType, string sTextValue, string sKeyValue, bool bEncrypting)
            {
                // Any iEncType other than 0 runs the same XOR transform, and 0 returns the text
                // unchanged in both directions. Encrypting returns base64 of the transformed ASCII
                // bytes. Decrypting expects that base64, applies the same XOR and returns ASCII
                // text.
                if (iEncType == 0)
                {
                    return sTextValue;
                }

                int i;

                float idx0;

                int keyLen = sKeyValue.Length;
                // The chain starts at 42 for the first byte, then takes each previous byte's
                // plaintext, in both directions, which keeps decryption in step with encryption.
                short mask = 42;
                short retVal;
                short keyI = 0;

                short c1;
                short c2;

                // handle key as byte array instead of string, it also avoids
                // issue with MS encoding default for String.ToCharArray, which is UTF-8
                byte[] key = System.Text.Encoding.ASCII.GetBytes(sKeyValue);

                byte[] byteText = null;

                // Sized from the input string. When encrypting, that equals the ASCII byte count.
                // When decrypting, the base64 text is longer than its bytes, so the unused tail
                // stays zero and is removed by the NUL strip at the end. For example, 6 plaintext
                // bytes encode to 8 base64 characters, and decrypting fills 6 of the 8 slots.
                byte[] _byteTextOut = new byte[sTextValue.Length];

                //if were decrypteing, assume sTextValue is base64 encoded,
                //convert to byte array as is
                if (iEncType != 0 && !bEncrypting)
                {
                    byteText = System.Convert.FromBase64String(sTextValue);
                }
                else // just encode ascii char array as is
                {
                    // Characters outside ASCII are encoded as '?' before the transform.
                    byteText = System.Text.Encoding.ASCII.GetBytes(sTextValue);
                }

                // encode or decode
                for (i = 0; i < byteText.Length; i++)
                {
                    c1 = byteText[i];
                    c2 = key[keyI];
                    idx0 = i + 1;
                    // Each byte is XORed with the cycling key byte, the chain mask, and a position
                    // term Round((i + 1) / 3) % 255. For positions 1 to 6 that term is 0, 1, 1, 1,
                    // 2, 2.
                    retVal = (short)((int)c1 ^ (int)c2 ^ (int)(mask) ^ (short)((System.Math.Round(idx0 / 3) % 255)));
                    _byteTextOut[i] = (byte)retVal;

                    // if encrypting next mask is this char encrypted, otherwise it's this char plaintext

                    if (bEncrypting)
                    {
                        // c1 is the input byte, which is plaintext when encrypting. When
                        // decrypting, retVal is the recovered plaintext. Both directions therefore
                        // feed the same value forward as the next mask.
                        mask = c1;
                    }
                    else
                    {
                        mask = retVal;
                    }

                    keyI++;
                    // The key index wraps, so with a 4-byte key the first key byte is reused at
                    // positions 5, 9 and so on.
                    if (keyI == keyLen)
                    {
                        keyI = 0;
                    }
                }

                string retString;
                if (iEncType != 0 && bEncrypting)
                {
                    retString = System.Convert.ToBase64String(_byteTextOut);
                }
                else
                {
                    retString = System.Text.Encoding.ASCII.GetString(_byteTextOut);
                    // Removes every NUL, which drops the zero tail left in the buffer after
                    // decrypting.
                    retString = retString.Replace("\0", "");
                }
                return retString;
            }
        }

    }
}
