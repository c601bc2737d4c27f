/*
 * Shared web helpers: the license, login and feature-bit access rule behind SimpleAccessCheck, a
 * stored-procedure counter read, and the choice of the session's UI language.
 */
using DG.DB;
using Globals;
using System;
using System.Collections.Generic;
using System.Web;
using Environment = Globals.Environment;

namespace einfo
{
    public class Utils
    {
        public static bool IsLocalRequest { get { return HttpContext.Current.Request.IsLocal; } }

        /// <summary>
        /// Checks run in a fixed order. A license failure redirects to login with ErrID=2. A
        /// customer ID or feature mask of 0 or less redirects to login. A missing feature bit
        /// returns false with no redirect.
        /// </summary>
        public bool CheckCustomerAccess(int iCustomerID, int iCustomerFeatures, Environment.Constants.enmRightsFeatures enmFeatureFlag)
        {
            try
            {
                Environment.CheckLicense();
            }
            catch
            {
                Environment.Redirect("login.aspx?ErrID=2");
                return false;
            }

            // Now verify login
            if (iCustomerID <= 0 || iCustomerFeatures <= 0)
            {
                Environment.Redirect("login.aspx");
                return false;
            }

            // Finally verify access to current feature
            int iFeatureFlag = (int)enmFeatureFlag;
            // A flag of 0 or less needs only a valid login. Otherwise any shared bit grants
            // access. For example, mask 6 with flag 4 gives 6 & 4 = 4, which is allowed, while
            // flag 1 gives 6 & 1 = 0, which is denied.
            if (iFeatureFlag > 0)
            {
                if ((iCustomerFeatures & iFeatureFlag) == 0)
                    return false;
            }

            return true;
        }

        public static int GetCounter(string sTable, string sColumn)
        {
            Command cmd = new Command();
            cmd.SetProcedure("Co_GetCounter");
            cmd.AddString("@vs_TableName", sTable);
            cmd.AddString("@vs_ColumnName", sColumn);
            cmd.AddInt("@ri_Counter", 0, Command.ParameterDirection.Output);
            Connection.ExecuteCommand(cmd);
            int iCounter = cmd.ParameterInt("@ri_Counter");
            return iCounter;
        }

        /// <summary>
        /// An already set session language is kept. Otherwise the browser's languages are tried in
        /// order when switching is enabled, then the configured default, then "en-US". The final
        /// fallback is applied only if it is in AvailableLanguages.
        /// </summary>
        public static void DetermineUserSessionLang()
        {
            bool bLangSet = false;

            if (!bLangSet)
            {
                bLangSet = !string.IsNullOrEmpty(Environment.Session.UserLanguage);
            }

            if (!bLangSet && Configuration.Settings.EnableLanguageSwitching)
            {
                int iIdx = 0;
                while (!bLangSet && HttpContext.Current.Request.UserLanguages != null && iIdx < HttpContext.Current.Request.UserLanguages.Length)
                {
                    string sCurLang = HttpContext.Current.Request.UserLanguages[iIdx++];
                    bLangSet = SetSessionLang(sCurLang);
                }
            }

            if (!bLangSet)
            {
                string sDefLang = Configuration.Settings.DefaultLanguage;
                if (!string.IsNullOrEmpty(sDefLang))
                {
                    bLangSet = SetSessionLang(sDefLang);
                }
            }

            if (!bLangSet)
            {
                SetSessionLang("en-US");
            }
        }

        /// <summary>
        /// Matches sLang against AvailableLanguages ignoring case and stores the list's own
        /// spelling. For example, "EN-us" stores "en-US" if that is listed. A browser entry with a
        /// quality suffix such as ";q=0.8" does not match.
        /// </summary>
        private static bool SetSessionLang(string sLang)
        {
            bool bFound = false;
            List<string> lstLanguages = new List<string>(DG.Resources.Global.AvailableLanguages);
            string sFind = lstLanguages.Find(s => (string.Compare(sLang, s, true) == 0));
            if (!string.IsNullOrEmpty(sFind))
            {
                Environment.Session.UserLanguage = sFind;
                bFound = true;
            }

            return bFound;
        }
    }
}
