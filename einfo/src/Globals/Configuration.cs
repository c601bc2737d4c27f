/*
 * Reads and writes named configuration options, which live in the cfgeInfo registry subkey in the
 * database, using an application-wide cache kept in HttpContext.Current.Application, so every call
 * needs a live HTTP context. GetOption looks in the cache first and only on a miss asks the
 * database, decrypting the result when asked to. SetOption puts the plain value in the cache, then
 * encrypts it if needed and saves it; if anything fails it clears the whole cache and rethrows.
 * The nested Settings class builds typed accessors for credit card vaults, language, email and
 * contact addresses on top of GetOption and GetOptionBool, and also reads or saves the whole
 * subkey at once.
 */
using System;
using System.Collections.Generic;
using DG.Utils;
using DG.Utils.CoEzSecurity;
using DG.DB;
using static Globals.Environment;
using System.Web;
using System.Web.Security.AntiXss;

namespace Globals
{
    public class Configuration
    {
        /// <summary>
        /// Returns the value of a configuration option
        /// </summary>
        /// <param name="sOptionName">The option to read</param>
        public static bool GetOptionBool(string sOptionName)
        {
            // A missing or unreadable option reaches the converter as null, because GetOption
            // swallows errors and returns null.
            return DG.Utils.Conversion.General.ConvertToBool(Configuration.GetOption(sOptionName));
        }

        public static string GetOption(string sOptionName)
        {
            // Reads without decryption, so on a cache miss an encrypted option comes back as its
            // stored ciphertext.
            return GetOption(sOptionName, false);
        }

        /// <summary>
        /// Returns the value of a configuration option
        /// </summary>
        /// <param name="sOptionName">The option to read</param>
        public static string GetOption(string sOptionName, bool bEncrypted)
        {
            try
            {
                // A cached value is returned as it is and never decrypted, because SetOption
                // caches the plain value before encrypting.
                object obj = Configuration.SettingCache.ReadValue(sOptionName);

                if (obj == null)
                {
                    // A value read from the database here is not added to the cache; only
                    // SetOption writes to it.
                    obj = Environment.CoreDBUtils.NZGetRegValueEZString(Environment.CoreDBUtils.REG_SUBKEY_ENUM.cfgeInfo,
                                                sOptionName);
                    // Decryption applies only to values just read from the database, never to
                    // cached ones.
                    if (bEncrypted)
                    {
                        obj = Decrypt(obj.ToString());
                    }
                }

                return obj.ToString();
            }
            catch
            {
                // Any exception, whether from the cache, the database, decryption or the final
                // ToString on a null value, turns into a null result.
                return null;
            }
        }

        public static void SetOption(string sOptionName, string sOptionValue, bool bEncrypted)
        {
            try
            {
                // The cache gets the plain value before encryption, so later GetOption calls see
                // plain text even for encrypted options.
                SettingCache.WriteValue(sOptionName, sOptionValue, true);

                if (bEncrypted)
                {
                    // Only the database copy is encrypted, with the same "Config" helper that
                    // Decrypt uses.
                    sOptionValue = Encrypt(sOptionValue);
                }

                Environment.CoreDBUtils.SetRegValueEZString(Environment.CoreDBUtils.REG_SUBKEY_ENUM.cfgeInfo,
                                                            sOptionName, sOptionValue);
            }
            catch
            {
                // Clearing the whole cache on failure means no cached value survives that the
                // database never received; the exception is then passed on.
                SettingCacheClear();
                throw;
            }
        }


        #region Cache management
        /// <summary>
        /// Created the first time it is needed and shared by every request in the application;
        /// entries time out after 10 minutes.
        /// </summary>
        private static CoCache SettingCache
        {
            get
            {
                if (HttpContext.Current.Application["SettingCache"] == null)
                {
                    CoCache objCache = new CoCache();
                    objCache.TimeOutMinutes = 10;
                    HttpContext.Current.Application.Add("SettingCache", objCache);
                }

                return (CoCache)HttpContext.Current.Application["SettingCache"];
            }
        }

        public static void SettingCacheClear()
        {
            Configuration.SettingCache.Clear();
        }
        #endregion

        #region Encryption
        public static string Encrypt(string sValue)
            {
            // Each call builds a new helper named "Config"; Decrypt must use the same name or
            // stored values cannot be read back.
            return new DG.Common.Utils.Encryption.RijndaelHelper("Config").Encrypt(sValue);
            }

        private static string Decrypt(string sValue)
        {
            return new DG.Common.Utils.Encryption.RijndaelHelper("Config").Decrypt(sValue);
        }

        #endregion

        #region Settings Grouped by Module/Functionality
        public class Settings
        {
            public static Dictionary<string, CoreDBUtils.CoRegValue> GetAllSettings()
            {
                // Reads the whole cfgeInfo subkey straight from the database, without going
                // through the cache.
                return CoreDBUtils.GetRegValueSet(Environment.CoreDBUtils.REG_SUBKEY_ENUM.cfgeInfo);
            }

            public static void SaveAllSettings(Dictionary<string, CoreDBUtils.CoRegValue> lst)
            {
                // The cache is cleared first so that later GetOption calls reload the saved values
                // from the database.
                SettingCacheClear();

                CoreDBUtils.SaveRegValueSet(Environment.CoreDBUtils.REG_SUBKEY_ENUM.cfgeInfo, lst);
            }

            public static bool OfferToEmailInvoicesIsTrue
            {
                get
                {
                    DG.DB.SQLString sSQL = new DG.DB.SQLString();
                    // Returns 1 when at least one enabled task row of the invoice-sending task
                    // class exists in VWTasks, otherwise 0.
                    sSQL.Append("SELECT CASE WHEN EXISTS( SELECT 1 FROM VWTasks WHERE TaskClass = 'AutoTask.clsSendeInfoRequestedInvoices' AND Enabled = 1 ) THEN 1 ELSE 0 END As ShowEmailButton");
                    return Connection.GetSingleDBValueNZBool(sSQL.getSQLString());
                }
            }


            #region Cred Card Vault

            public static bool CCVaultProviderIsSet
            {
                get
                {
                    // True only when a vault ID is stored and that provider passes
                    // CCVaultProviderIsEnabled.
                    return CCVaultProviderID > 0;
                }
            }
            public static int CCVaultProviderID
            {
                get
                {
                    // The ID comes from the cfgAR subkey and skips the option cache; for example,
                    // stored 5 gives 5 if provider 5 is enabled and 0 if not.
                    int iID = CoreDBUtils.NZGetRegValueEZInt(Environment.CoreDBUtils.REG_SUBKEY_ENUM.cfgAR, "CCVaultID");

                    if (CCVaultProviderIsEnabled(iID))
                    {
                        return iID;
                    }
                    else
                    {
                        return 0;
                    }
                }
            }

            /// <summary>
            /// Is the given vault provider enabled or disable
            /// </summary>
            /// <param name="iCCVaultID">The vault provider in question.</param>
            /// <returns><b>False</b> if the CC Vault AND the vault provider is disabled</returns>
            public static bool CCVaultProviderIsEnabled(int iCCVaultID)
            {
                bool bEnabled = false;

                // Both credit card functions must be on and the ID must be positive; otherwise the
                // result stays false.
                if (CCVaultFunctionsEnabled && (iCCVaultID > 0))
                {
                    switch ((CoResourceCenter.enmProcessor)iCCVaultID)
                    {
                        // The two Quantex processors always count as disabled, whatever the option
                        // list says.
                        case CoResourceCenter.enmProcessor.eiQuantexPPX:
                        case CoResourceCenter.enmProcessor.eiQuantex:
                            bEnabled = false;
                            break;
                        default: //ALL OTHERS
                            {
                                // Read on every call through the option cache.
                                string sDisabledVaults = Configuration.GetOption("DisabledVaultProviders");

                                if (string.IsNullOrEmpty(sDisabledVaults))
                                {
                                    bEnabled = true; //If nothing is listed they are all enabled
                                }
                                else
                                {
                                    // The list is split on commas with or without a space, so "3,
                                    // 7,9" gives "3", "7" and "9"; provider 7 is then disabled and
                                    // provider 4 is enabled, because matching is exact string
                                    // equality with the ID's text.
                                    List<string> list = new List<string>(sDisabledVaults.Split(new string[] { " ,", ", ", "," },
                                        StringSplitOptions.RemoveEmptyEntries));
                                    bEnabled = ((list.Contains(iCCVaultID.ToString()) == false));
                                }
                            }
                            break;
                    }
                }

                return bEnabled;
            }

            public static bool CCVaultFunctionsEnabled
            {
                get
                {
                    // An unset or unreadable option counts as not disabled only if the converter
                    // turns null into false.
                    return !Configuration.GetOptionBool("DisableCreditCardFunctions");
                }
            }

            #endregion

            #region Language Settings

            public static bool EnableLanguageSwitching
            {
                get
                {
                    return Configuration.GetOptionBool("EnableLanguageSwitching");
                }
            }

            public static string DefaultLanguage
            {
                get
                {
                    return Configuration.GetOption("DefaultLanguage");
                }
            }

            #endregion

            #region Email Settings

            public static class Email
            {
                public static string ServerName
                {
                    get
                    {
                        return Configuration.GetOption("EMailServerName");
                    }
                }

                public static int ServerPort
                {
                    get
                    {
                        int iPort = 0;

                        // The null-coalesce stops Trim from throwing when the option is missing or
                        // the read fails.
                        string sPort = (Configuration.GetOption("EMailServerPort") ?? "").Trim();

                        if (string.IsNullOrEmpty(sPort))
                        {
                            // A blank or missing option falls back to port 25.
                            iPort = 25;
                        }
                        else
                        {
                            // Text that does not parse leaves the port at 0; for example, "587"
                            // gives 587 and "abc" gives 0.
                            Int32.TryParse(sPort, out iPort);
                        }
                        return iPort;
                    }
                }

                public static bool ServerUsesSSL
                {
                    get
                    {
                        return Configuration.GetOptionBool("EMailServerUsesSSL");
                    }
                }

                public static bool ServerUsesSPA
                {
                    get
                    {
                        return Configuration.GetOptionBool("EMailServerUsesSPA");
                    }
                }

                public static bool ServerUsesSMTPAuth
                {
                    get
                    {
                        return Configuration.GetOptionBool("EMailServerUsesSMTPAuth");
                    }
                }

                public static string ServerSMTPAuthUser
                {
                    get
                    {
                        return Configuration.GetOption("EMailServerSMTPAuthUser");
                    }
                }

                public static string ServerSMTPAuthPassword
                {
                    get
                    {
                        // Stored encrypted and decrypted on a database read; see GetOption for
                        // what a cache hit returns.
                        return Configuration.GetOption("EMailServerSMTPAuthPassword", true);
                    }
                }

                /// <summary>
                /// Each property below makes its own GetOption call, so one push can mix cached
                /// values with fresh database values.
                /// </summary>
                public static void PushSettingsToEmailer(ref DG.Utils.Emailer em)
                {
                    em.EmailerType = DG.Utils.Emailer.enmEmailerType.ASPNET;
                    em.SMTPSever = ServerName;
                    em.SMTPPort = ServerPort;
                    em.UseSSL = ServerUsesSSL;
                    em.UseSMTPAuth = ServerUsesSMTPAuth;
                    em.UserName = ServerSMTPAuthUser;
                    em.Password = ServerSMTPAuthPassword;
                    em.UseSPA = ServerUsesSPA;
                    // Uses the fallback chain in EInfoReturnEmailAddress, so the sender address is
                    // never empty.
                    em.SenderAddress = Configuration.Settings.EInfoReturnEmailAddress;
                }
            }
            #endregion

            #region CC Vault Settings

            #endregion

            #region Misc
            public static string SalesOrderNotifyEmailAddress
            {
                get
                {
                    return Configuration.GetOption("SalesOrderNotifyEmail");
                }
            }

            public static string ServiceCallNotifyEmailAddress
            {
                get
                {
                    return Configuration.GetOption("ServiceCallNotifyEmail");
                }
            }

            public static string EInfoReturnEmailAddress
            {
                get
                {
                    // Tries ReturnAddressEmail, then SiteAdminEmail, and finally a fixed address,
                    // so the result is never null or empty.
                    string sEmail = Configuration.GetOption("ReturnAddressEmail");

                    if (String.IsNullOrEmpty(sEmail))
                    {
                        sEmail = Configuration.Settings.EInfoSiteAdminEmailAddress;
                    }

                    if (String.IsNullOrEmpty(sEmail))
                    {
                        sEmail = "portal@mailhost.example";
                    }

                    return sEmail;
                }
            }

            public static string EInfoSiteAdminEmailAddress
            {
                get
                {
                    // Also used as the second choice for the return address above.
                    return Configuration.GetOption("SiteAdminEmail");
                }
            }

            public static bool DoNotEnforceContactIdentity
            {
                get
                {
                    return Configuration.GetOptionBool("DoNotEnforceContactIdentity");
                }
            }

            /// <summary>
            /// Should the public logon page show the singup realted stuff - Bug #949;967
            /// </summary>
            public static bool SignupEnabled
            {
                get
                {
                    // Read through GetOptionBool, so an option that is missing or fails to load
                    // gives whatever the converter makes of null.
                    return Configuration.GetOptionBool("SignupEnabled");
                }
            }

            #endregion
        }
        #endregion
    }
}
