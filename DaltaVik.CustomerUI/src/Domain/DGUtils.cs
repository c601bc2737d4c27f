/*
 * Provides static helpers for the customer pages: display formatting that turns zero, empty or
 * minimum values into "---", currency switching, currency lookups with session fallbacks, small
 * conversions, a feature-bit access check and password-based Rijndael encryption. The
 * browser-date, currency and lookup helpers read HttpContext.Current, so they need a live request
 * with session state. The currency overloads of FormatValue call AdjustCurrency, which may call
 * GetCurrencyData and SetCurrencySymbol; the culture change stays on the request thread for later
 * formatting. The string Encrypt and Decrypt must derive key and IV identically to round-trip.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Configuration;
using System.Web.Mvc;
namespace DaltaVik.CustomerUI.Domain
{
    /// <summary>
    /// Instances are created only to call CheckCustomerAccess and the string Encrypt and Decrypt;
    /// all other members are static.
    /// </summary>
    public class DGUtils
    {
        public static string FormatValue(Double value, string format)
        {
            // Only exactly zero, negative zero included, shows as the placeholder; any other
            // value, however small, is formatted normally.
            if (value == 0.0)
                return "---";
            return FormatValueExceptCurrency(value, format);
        }

        public static string FormatValue(Double value, string format, int currencyID)
        {
            if (value == 0.0)
                return "---";

            // Runs only for non-zero values, so a zero amount never touches the thread culture or
            // the session currency entries. The change persists for later formatting on this
            // thread, while a "c" format below still prints the bare number.
            AdjustCurrency(currencyID);

            return FormatValueExceptCurrency(value, format);
        }

        /// <summary>
        /// The int overloads pass the value to the Double formatter, so FormatValue(5, "N2") yields
        /// "5.00" under an en-US culture.
        /// </summary>
        public static string FormatValue(int value, string format)
        {
            if (value == 0)
                return "---";
            return FormatValueExceptCurrency(value, format);
        }

        public static string FormatValue(int value, string format, int currencyID)
        {
            if (value == 0)
                return "---";

            AdjustCurrency(currencyID);

            return FormatValueExceptCurrency(value, format);
        }

        /// <summary>
        /// An empty string becomes the placeholder; any other text is returned unchanged.
        /// </summary>
        public static string FormatValue(string value)
        {
            if (value.Length == 0)
                return "---";
            return value;
        }

        /// <summary>
        /// DisplayFormat "{0:d}" makes MVC display and editor templates show only the culture's
        /// short date, and ApplyFormatInEditMode applies the same format inside edit fields.
        /// </summary>
        public class DGDateTime {
            [DataType(DataType.DateTime)]
            [DisplayFormat(ApplyFormatInEditMode = true, DataFormatString = "{0:d}")]
            public DateTime Date { get; set; }
        }

        /// <summary>
        /// DateTime.MinValue acts as the "no date" marker; other values are formatted with the
        /// browser's first preferred language rather than the thread culture.
        /// </summary>
        public static string FormatValue(DateTime value, bool includeTime = false)
        {
            if (value == DateTime.MinValue)
                return "---";
            return BrowserCultureFormatDateTime(value, includeTime);
        }

        private static string BrowserCultureFormatDateTime(DateTime dateTime, bool includeTime)
        {
            // UserLanguages holds the Accept-Language entries, which may carry a quality suffix,
            // and is null when the header is absent. Only the first entry is used, cut at ';', so
            // "de-DE;q=0.9" becomes "de-DE".
            var browserCultureInfo = HttpContext.Current.Request.UserLanguages;
            var dateTimeFormat = CultureInfo.CurrentCulture.DateTimeFormat;
            try
            {
                if (browserCultureInfo != null && browserCultureInfo.Length > 0)
                    dateTimeFormat = new CultureInfo(browserCultureInfo[0].Split(';')[0].Trim()).DateTimeFormat;
            }
            catch (CultureNotFoundException)
            {
                // A language the server does not know: the current culture's format.
            }

            // Only the pattern string comes from the browser culture; ToString(string) still
            // formats under the thread culture, so a "/" in the pattern becomes the thread
            // culture's date separator and month names follow the thread culture. With includeTime
            // the result is the short date, " -- ", then the short time.
            var formattedDateTime = dateTime.ToString(dateTimeFormat.ShortDatePattern);

            if (includeTime) formattedDateTime += " -- " + dateTime.ToString(dateTimeFormat.ShortTimePattern);

            return formattedDateTime;
        }

        /// <summary>
        /// Uses the caller's pattern under the thread culture without consulting browser languages.
        /// </summary>
        public static string FormatValue(DateTime value, string customFormat)
        {
            if (value == DateTime.MinValue)
                return "---";
            return value.ToString(customFormat);
        }

        /// <summary>
        /// "c" and "C" both return the general ToString() text with no currency symbol, so 1234.5
        /// becomes "1234.5"; any other format string goes to Double.ToString(format) as given.
        /// </summary>
        private static string FormatValueExceptCurrency(Double value, string format)
        {
            if (format.ToLower() == "c")
            {
                // Use this one so the ToString does not get the cached currency format.
                return value.ToString();
            }
            else
            {
                return value.ToString(format);
            }
        }

        /// <summary>
        /// Switches the thread's currency symbol and decimal digits to CurrencyID and records it in
        /// the session, but only for a positive ID with multi-currency on. The unboxing cast of
        /// Session["MultiCurrencyEnabled"] is evaluated only after the positive-ID test, and then
        /// the entry must hold a Boolean or the cast throws.
        /// </summary>
        public static void AdjustCurrency(int CurrencyID)
        {
            string sCurrentSymbol = System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.CurrencySymbol;
            // Update the Session state of the current currency.
            if ((CurrencyID > 0) && (Boolean)HttpContext.Current.Session["MultiCurrencyEnabled"] == true)
            {
                // Checking the thread's current symbol as well as the cached ID means a request
                // thread whose culture lacks the symbol is still updated even though the session
                // ID matches; when both match, nothing is looked up.
                if (!sCurrentSymbol.Equals(HttpContext.Current.Session["CurrentCurrencySymbol"]) || !HttpContext.Current.Session["CurrentCurrencyID"].Equals(CurrencyID))
                {
                    // Update Thread
                    DGCurrencyData data = GetCurrencyData(CurrencyID);
                    SetCurrencySymbol(data.Symbol, data.MinorUnits);
                    // Update Session
                    HttpContext.Current.Session["CurrentCurrencyID"] = CurrencyID;
                    HttpContext.Current.Session["CurrentCurrencySymbol"] = data.Symbol;
                    HttpContext.Current.Session["CurrentCurrencyMinorUnits"] = data.MinorUnits;
                }
            }
        }

        /// <summary>
        /// Cloning gives a writable copy, since the thread's current culture object can be
        /// read-only. The clone then replaces the thread culture, so only later currency formatting
        /// on this thread sees the new symbol and digits; decimals 3, for instance, makes the "C"
        /// format print 12.5 with three decimal places.
        /// </summary>
        public static void SetCurrencySymbol(string symbol, int decimals)
        {
            CultureInfo ci = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            ci.NumberFormat.CurrencySymbol = symbol;
            ci.NumberFormat.CurrencyDecimalDigits = decimals;
            Thread.CurrentThread.CurrentCulture = ci;
        }

        /// <summary>
        /// Loads currency details by ID through einfo_Profile_GetCurrencyData when multi-currency
        /// is on. If the setting is off or the call returns false, the Default* session entries
        /// fill the result instead.
        /// </summary>
        public static DGCurrencyData GetCurrencyData(int CurrencyID)
        {
            DGCurrencyData dGCurrencyData = new DGCurrencyData();
            Boolean bRetVal = false;
            try
            {
                if ((Boolean)HttpContext.Current.Session["MultiCurrencyEnabled"] == true)
                {
                    DG.DB.SQLString sql = new DG.DB.SQLString();
                    sql.Append("EXEC einfo_Profile_GetCurrencyData [@CurrencyID]");
       		        sql.addInt("@CurrencyID", CurrencyID);
                    DG.DB.Results results;
                    // Columns are read by name from the result row; bRetVal marks success so the
                    // fallback below is skipped.
                    if (DG.DB.Connection.ExecuteSQLStringWithRs(sql, out results))
                    {
                        dGCurrencyData.CurrencyID = results.NZFieldValueInt("CurrencyID");
                        dGCurrencyData.Currency = results.NZFieldValueString("Currency");
                        dGCurrencyData.Symbol = results.NZFieldValueString("Symbol");
                        dGCurrencyData.ExchangeRate = results.NZFieldValueDouble("ExchangeRate");
                        dGCurrencyData.MinorUnits = results.NZFieldValueInt("MinorUnits");
                        bRetVal = true;
                    }
                }
                // Also taken when multi-currency is off; each Default* session entry must be
                // present with the type it is cast to, or the cast throws and is wrapped below.
                if (bRetVal == false)
                {
                    // Return default currency from session
                    dGCurrencyData.CurrencyID = (int)HttpContext.Current.Session["DefaultCurrencyID"];
                    dGCurrencyData.Currency = (string)HttpContext.Current.Session["DefaultCurrency"];
                    dGCurrencyData.Symbol = (string)HttpContext.Current.Session["DefaultCurrencySymbol"];
                    dGCurrencyData.ExchangeRate = (Double)HttpContext.Current.Session["DefaultCurrencyExchangeRate"];
                    dGCurrencyData.MinorUnits = (int)HttpContext.Current.Session["DefaultCurrencyMinorUnits"];
                }

            }
            catch (Exception e)
            {
                // Any failure, including a missing or wrongly typed session entry, is rethrown as
                // ApplicationException with the same message and the original as its inner
                // exception.
                throw new ApplicationException(e.Message, e);
            }

            return dGCurrencyData;
        }

        /// <summary>
        /// Resolves the customer's billing currency. With multi-currency on, the customer's
        /// CurrencyID in ARCustomers is compared with the session's HomeCurrencyID: a different
        /// currency is loaded through einfo_Profile_GetBillToCurrencyData, while the home currency
        /// comes from the Home* session entries. Multi-currency off, or a procedure call returning
        /// false, falls back to the Default* entries.
        /// </summary>
        public static DGCurrencyData GetBillToCurrency(int CustomerID)
        {
            DGCurrencyData dGCurrencyData = new DGCurrencyData();
            Boolean bRetVal = false;
            try
            {
                if ((Boolean)HttpContext.Current.Session["MultiCurrencyEnabled"] == true)
                {
                    int HomeCurrencyID = (int)HttpContext.Current.Session["HomeCurrencyID"];

                    // A customer whose currency equals the home ID skips the procedure and is
                    // served from the session.
                    if (DG.DB.Connection.GetSingleDBValueNZInt("CurrencyID", "ARCustomers", "CustomerID = " + CustomerID) != HomeCurrencyID)
                    {
                        DG.DB.SQLString sql = new DG.DB.SQLString();
                        sql.Append("EXEC einfo_Profile_GetBillToCurrencyData [@CustomerID]");
                        sql.addInt("@CustomerID", CustomerID);
                        DG.DB.Results results;
                        if (DG.DB.Connection.ExecuteSQLStringWithRs(sql, out results))
                        {
                            dGCurrencyData.CurrencyID = results.NZFieldValueInt("CurrencyID");
                            dGCurrencyData.Currency = results.NZFieldValueString("Currency");
                            dGCurrencyData.Symbol = results.NZFieldValueString("Symbol");
                            dGCurrencyData.ExchangeRate = results.NZFieldValueDouble("ExchangeRate");
                            dGCurrencyData.MinorUnits = results.NZFieldValueInt("MinorUnits");
                            bRetVal = true;
                        }
                    }
                    else
                    {
                        // The home branch counts as success, so the default fallback is skipped,
                        // and it is the only path that sets IsHomeCurrency.
                        dGCurrencyData.CurrencyID = (int)HttpContext.Current.Session["HomeCurrencyID"];
                        dGCurrencyData.Currency = (string)HttpContext.Current.Session["HomeCurrency"];
                        dGCurrencyData.Symbol = (string)HttpContext.Current.Session["HomeCurrencySymbol"];
                        dGCurrencyData.ExchangeRate = (Double)HttpContext.Current.Session["HomeCurrencyExchangeRate"];
                        dGCurrencyData.MinorUnits = (int)HttpContext.Current.Session["HomeCurrencyMinorUnits"];
                        dGCurrencyData.IsHomeCurrency = true;
                        bRetVal = true;
                    }
                }
                // Reached both when multi-currency is off and when the bill-to procedure call
                // returns false.
                if (bRetVal == false)
                {
                    // Return default currency from session
                    dGCurrencyData.CurrencyID = (int)HttpContext.Current.Session["DefaultCurrencyID"];
                    dGCurrencyData.Currency = (string)HttpContext.Current.Session["DefaultCurrency"];
                    dGCurrencyData.Symbol = (string)HttpContext.Current.Session["DefaultCurrencySymbol"];
                    dGCurrencyData.ExchangeRate = (Double)HttpContext.Current.Session["DefaultCurrencyExchangeRate"];
                    dGCurrencyData.MinorUnits = (int)HttpContext.Current.Session["DefaultCurrencyMinorUnits"];
                }

            }
            catch(Exception ex)
            {
                throw new ApplicationException(ex.Message, ex);
            }
            
            return dGCurrencyData;
        }
        
        /// <summary>
        /// 1-based month string
        /// </summary>
        public static string GetMonthString(int month)
        {
            switch (month)
            {
                case 1:
                    return Resources.ResStrings.JANUARY;
                case 2:
                    return Resources.ResStrings.FEBRUARY;
                case 3:
                    return Resources.ResStrings.MARCH;
                case 4:
                    return Resources.ResStrings.APRIL;
                case 5:
                    return Resources.ResStrings.MAY;
                case 6:
                    return Resources.ResStrings.JUNE;
                case 7:
                    return Resources.ResStrings.JULY;
                case 8:
                    return Resources.ResStrings.AUGUST;
                case 9:
                    return Resources.ResStrings.SEPTEMBER;
                case 10:
                    return Resources.ResStrings.OCTOBER;
                case 11:
                    return Resources.ResStrings.NOVEMBER;
                case 12:
                    return Resources.ResStrings.DECEMBER;
                default:
                    return String.Empty;
            }
        }

        /// <summary>
        /// Lower-casing first matters because TextInfo.ToTitleCase leaves words that are entirely
        /// upper case as they are. "NEW CAR" therefore stays unchanged with LowerCaseFirst false
        /// and becomes "New Car" with it true. Both paths use the current culture's casing rules.
        /// </summary>
        public static string ToTitleCase(string text, bool LowerCaseFirst = true)
        {
            CultureInfo ci = CultureInfo.CurrentCulture;
            TextInfo ti = ci.TextInfo;
            // Notice New HonDa  -- HonDa not converted -- HOnda not converted correctly by culture info,
            if (LowerCaseFirst)
                return ti.ToTitleCase(text.ToLower(ci));
            else
                return ti.ToTitleCase(text);
        }

        public static string FormatTitle(string title, bool LowerCaseFirst = true)
        {
            // Returns HTML text, the title-cased string framed by an em dash and a non-breaking
            // space on each side; the entities render as dashes only where the string is written
            // as raw HTML.
            return "&mdash;&nbsp;" + ToTitleCase(title, LowerCaseFirst) + "&nbsp;&mdash;";
        }

        /// <summary>
        /// Null and empty give false. Numeric text is parsed with the current culture and truncated
        /// to int before the zero test, so "2" and "-1" are true while "0.5" is false because it
        /// truncates to 0. Otherwise only "true" or "yes" in any letter case count as true, and
        /// anything else, such as "on", is false.
        /// </summary>
        public static Boolean ConvertToBool(string sValue)
        {
            Double dValue;

            if (sValue == null)
                return false;

            if (sValue.Length == 0)
                return false;

            if (Double.TryParse(sValue, out dValue)) // Returns true if int or double
                return !((int)dValue == 0);

            if (sValue.ToLower() == "true")
                return true;

            if (sValue.ToLower() == "yes")
                return true;

            return false;
        }

        /// <summary>
        /// Produces "1" or "0", which ConvertToBool reads back as the same value.
        /// </summary>
        public static string ConvertBoolToString(Boolean bValue)
        {
            if (!bValue)
                return "0";
            else
                return "1";
        }

        /// <summary>
        /// A missing User-Agent returns false without consulting the browser capabilities.
        /// Otherwise the platform's IsMobileDevice flag, or any listed substring in the lower-cased
        /// agent, marks the request as mobile; an agent containing "Mobile" in any case qualifies.
        /// </summary>
        public static Boolean IsMobileDevice(HttpRequestBase request)
        {
            string detect = request.UserAgent?.ToLower();
            Boolean result = false;

            if (detect != null)
            {
                if (request.Browser.IsMobileDevice || 
                    detect.Contains("iphone") || 
                    detect.Contains("blackberry") || 
                    detect.Contains("mobile") || 
                    detect.Contains("windows ce") || 
                    detect.Contains("opera mini") || 
                    detect.Contains("palm"))
                {
                    result = true;
                }
            }

            return result;
        }

        public static string AppVersion { get { return "21.0.11.690"; } }

        public static string FormatPhone(string phone, Boolean forDisplay)
        {
            // Just return the phone as is, currently.  The maskedtextbox works great, master mode is fine, and
            // formatting existing data can't be done well based on length, especially international phones.
            return phone;
        }

        /// <summary>
        /// Reshapes a US ZIP+4 only when the thread culture is en-US, forDisplay is true and the
        /// length is 9 or 10; other input is returned as given.
        /// </summary>
        public static string FormatZip(string zip, Boolean forDisplay)
        {
            // We don't need to format anything right now except
            // XXXXXXXXX to XXXXX-XXXX, but this method is left here
            // for future formatting expansion.

            if ("en-US" == Thread.CurrentThread.CurrentCulture.Name && zip.Length > 8 && zip.Length < 11 && forDisplay == true)
            {
                char[] arrChar = { 'A', 'B', 'C', 'E', 'G', 'H', 'J', 'K', 'L', 'M', 'N', 'P', 'R', 'S', 'T', 'V', 'W', 'X', 'Y', 'Z' };

                // The upper-cased text, except its last character, is scanned for any of the
                // listed letters; a hit leaves the value unchanged.
                if (zip.ToUpper().IndexOfAny(arrChar, 0, zip.Length - 1) == -1)
                {
                    // A 10-character value is reshaped only if it contains a dash or space; a
                    // 9-character value qualifies as it stands.
                    if (zip.Length == 9 || zip.Contains("-") || zip.Contains(" "))
                    {
                        string pattern = @"^(\d{5})(( |-)?\d{4})?|"; // 99999-9999 or 99999 9999 or 999999999

                        var regEx = new Regex(pattern);
                        var match = regEx.Match(zip);

                        // Group 1 holds the first five digits and group 2 the optional separator
                        // plus four digits. When group 2 matched, its separator is dropped and a
                        // dash is inserted, so "123456789", "12345 6789" and "12345-6789" all
                        // become "12345-6789".
                        if (match.Groups[2].Value.Length > 0)
                        {
                            zip = match.Groups[1].Value + "-" + match.Groups[2].Value.Replace("-", "").Replace(" ", "");
                        }
                    }
                }
            }
            return zip;
        }

        /// <summary>
        /// Use to strip any non-numbers from a string variable
        /// </summary>
        /// <param name="input">unfiltered string</param>
        /// <returns>string with non-numeric values removed</returns>
        public static string StripNonNumeric(string input)
        {
            // Null or empty gives an empty string. Otherwise every character other than ASCII 0 to
            // 9 is removed after trimming, so " a1-b2 3 " becomes "123".
            if (string.IsNullOrEmpty(input) || input.Length == 0)
            { return string.Empty; }

            return System.Text.RegularExpressions.Regex.Replace(input.Trim(), @"[^0-9]+", string.Empty);
        }

        /// <summary>
        /// Checks the flag against the customer ID and feature mask held in
        /// Globals.Environment.Session; no try/catch surrounds this call, unlike the five-output
        /// overload.
        /// </summary>
        public static bool SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures enmFeatureFlag)
        {
            DGUtils myUtils = new DGUtils();
            return (myUtils.CheckCustomerAccess(Globals.Environment.Session.CustomerID, Globals.Environment.Session.FeatureMask, enmFeatureFlag));
        }

        public static bool SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures enmFeatureFlag, out int iCustomerID, out int iMasterCustomerID, out int iFeatures)
        {
            // Delegates to the five-output overload, then reports 0 as the master customer ID
            // whenever master mode is off.
            bool bRetVal = SimpleAccessCheck(enmFeatureFlag, out iCustomerID, out iMasterCustomerID, out iFeatures, out bool bIsMasterMode);

            if (!bIsMasterMode) iMasterCustomerID = 0;

            return bRetVal;
        }

        /// <summary>
        /// Copies the session's feature mask, master-mode flag, master customer ID and customer ID
        /// into the outputs before the access check. Any exception resets every output to 0 or
        /// false and denies access.
        /// </summary>
        public static bool SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures enmFeatureFlag, out int iCustomerID, out int iMasterCustomerID, out int iFeatures, out bool bIsMasterMode)
        {
            try
            {
                iFeatures = Globals.Environment.Session.FeatureMask;
                bIsMasterMode = Globals.Environment.Session.IsMasterMode;
                iMasterCustomerID = Globals.Environment.Session.MasterCustomerID;
                iCustomerID = Globals.Environment.Session.CustomerID;
                DGUtils myUtils = new DGUtils();
                return (myUtils.CheckCustomerAccess(iCustomerID, iFeatures, enmFeatureFlag));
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
        /// Denies access when CheckLicense throws, when the customer ID or feature mask is zero or
        /// negative, or when a positive flag shares no bit with the mask. A flag of zero or below
        /// passes once the earlier checks succeed. With mask 6, flag 4 passes (6 &amp; 4 = 4), flag
        /// 1 fails (6 &amp; 1 = 0), and flag 3 passes because one shared bit is enough.
        /// </summary>
        public bool CheckCustomerAccess(int iCustomerID, int iCustomerFeatures, Globals.Environment.Constants.enmRightsFeatures enmFeatureFlag)
        {
            try
            {
                Globals.Environment.CheckLicense();
            }
            catch
            {
                return false;
            }

            if (iCustomerID <= 0)
            {
                return false;
            }

            if (iCustomerFeatures <= 0)
            {
                return false;
            }

            int iFlag = ((int)enmFeatureFlag);
            //If the Feature Flag is not enabled, in iCustomerFeatures, then return false.
            if (iFlag > 0 && ((iCustomerFeatures & iFlag) == 0))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Encrypts with Rijndael under its defaults of CBC mode and PKCS7 padding with 16-byte
        /// blocks, so the IV must be 16 bytes. Closing the CryptoStream writes the final padded
        /// block, which is why the array is read only after Close. Output is the next multiple of
        /// 16 above the input length: 20 bytes give 32, and 16 also give 32.
        /// </summary>
        public static byte[] Encrypt(byte[] clearData, byte[] Key, byte[] IV)
        {

            MemoryStream ms = new MemoryStream();
            Rijndael alg = Rijndael.Create();

            alg.Key = Key;
            alg.IV = IV;
            CryptoStream cs = new CryptoStream(ms, alg.CreateEncryptor(), CryptoStreamMode.Write);

            cs.Write(clearData, 0, clearData.Length);
            cs.Close();

            byte[] encryptedData = ms.ToArray();


            return encryptedData;
        }

        /// <summary>
        /// Converts the token to UTF-16 bytes, derives key and IV from the password with
        /// PasswordDeriveBytes and the fixed salt, and returns the ciphertext as Base64. The
        /// 32-byte key is drawn before the 16-byte IV from the same generator, and Decrypt must
        /// repeat the same password, salt and order to get the same key material.
        /// </summary>
        public string Encrypt(string token, string password)
        {
            byte[] clearBytes = new UnicodeEncoding().GetBytes(token);

            //Salty stuff on the way
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(password, new Byte[] { 0x53, 0x41, 0x4c, 0x54, 0x5f, 0x50, 0x4c, 0x41, 0x43, 0x45, 0x48, 0x4f, 0x4c });

            byte[] encryptedData = Encrypt(clearBytes, pdb.GetBytes(32), pdb.GetBytes(16));

            return Convert.ToBase64String(encryptedData);

        }

        /// <summary>
        /// Mirrors the byte Encrypt in write mode. Closing the stream processes the last block and
        /// strips padding, so the result is read only after Close, and the key and IV must be those
        /// used to encrypt.
        /// </summary>
        public static byte[] Decrypt(byte[] cipherData, byte[] Key, byte[] IV)
        {
            MemoryStream ms = new MemoryStream();
            Rijndael alg = Rijndael.Create();

            alg.Key = Key;
            alg.IV = IV;
            CryptoStream cs = new CryptoStream(ms, alg.CreateDecryptor(), CryptoStreamMode.Write);

            cs.Write(cipherData, 0, cipherData.Length);
            cs.Close();

            byte[] decryptedData = ms.ToArray();

            return decryptedData;
        }
        /// <summary>
        /// Reverses the string Encrypt: Base64 text back to bytes (invalid Base64 throws
        /// FormatException), the same key-then-IV derivation, then UTF-16 decoding of the
        /// plaintext.
        /// </summary>
        public string Decrypt(string cipher, string password)
        {

            byte[] cipherBytes = Convert.FromBase64String(cipher);

            //Salty stuff on the way
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(password, new Byte[] { 0x53, 0x41, 0x4c, 0x54, 0x5f, 0x50, 0x4c, 0x41, 0x43, 0x45, 0x48, 0x4f, 0x4c });

            byte[] decryptedData = Decrypt(cipherBytes, pdb.GetBytes(32), pdb.GetBytes(16));

            return new UnicodeEncoding().GetString(decryptedData);
        }
    }
}
