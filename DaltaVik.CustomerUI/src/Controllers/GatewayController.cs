/*
 * Serves the customer portal's login, sign-up, password-restore and email-check endpoints, then
 * the signed-in dashboard, its summary widgets, and the listing, searching and switching of
 * customer locations. Login calls InitConnection, picks the UI language and currency formatting
 * from session values, then branches on the login result to set a forms cookie and redirect. Most
 * dashboard actions follow one pattern: InitLegacyEInfoState, a rights check that returns null
 * when denied, a Get*Data helper that runs one stored procedure and formats counts with "N0", and
 * ClearLegacyEInfoState in a finally block. Several actions cast the session keys
 * DefaultCurrencySymbol, DefaultCurrencyMinorUnits and DeskTechIsLicensed directly, so those keys
 * must be in session before the actions run. Index and Location write the CanAccessSearchOption
 * configuration option, and Location reads it back.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using DaltaVik.CustomerUI.Models;
using DaltaVik.CustomerUI.Domain;
using DaltaVik.CustomerUI.Resources;
using DG;
using DG.DB;
using DB = DG.DB;
using DG.Exceptions;

namespace DaltaVik.CustomerUI.Controllers
{
    /// <summary>
    /// Actions are public and use the base controller's connection and session helpers; those with
    /// [AllowAnonymous] serve visitors who are not signed in, and Index carries [Authorize].
    /// </summary>
    public class GatewayController : DGBaseController
    {
        /// <summary>
        /// GET login page. It always renders the view, even when the connection cannot be set up,
        /// and shows the failure as a model error instead.
        /// </summary>
        [AllowAnonymous]
        public ActionResult Login(string returnURL)
        {
            try
            {
                // InitConnection can throw; the catch below keeps the page working by putting
                // fallback values into session.
                InitConnection();
            }
            catch (Exception e)
            {
                // Each fallback is written only when the key is absent, so values already in
                // session are kept. With an empty session and a failed connection, prices format
                // as "$" with 2 minor units and DeskTech is treated as unlicensed. Without these
                // keys the casts further down would throw.
                if (!IsKeyInSession("DefaultCurrencySymbol"))
                    PutKeyInSession("DefaultCurrencySymbol", "$");
                if (!IsKeyInSession("DefaultCurrencyMinorUnits"))
                    PutKeyInSession("DefaultCurrencyMinorUnits", 2);
                if (!IsKeyInSession("DeskTechIsLicensed"))
                    PutKeyInSession("DeskTechIsLicensed", false);
                // An empty key makes this a model-wide error, so the message shows in the view's
                // validation summary and not next to a field.
                ModelState.AddModelError("", e.Message);
            }

            // Request.UserLanguages is the browser's Accept-Language list and may be null;
            // SetUILanguage handles that case.
            SetUILanguage(Request.UserLanguages);

            // The direct casts rely on the two currency keys being present, either from
            // InitConnection or from the fallbacks above.
            DGUtils.SetCurrencySymbol((string)GetKeyFromSession("DefaultCurrencySymbol"), (int)GetKeyFromSession("DefaultCurrencyMinorUnits"));

            // The return URL is sent back to the view so the posted form can carry it to the POST
            // Login action.
            ViewBag.ReturnUrl = returnURL;
            ViewBag.Title = ResStrings.LOG_IN;
            // SiteHTMLPage names the HTML fragment that wraps the page; an empty or missing option
            // falls back to a blank page.
            ViewBag.PagePath = Globals.Configuration.GetOption("SiteHTMLPage");
            if (string.IsNullOrEmpty(ViewBag.PagePath))
                ViewBag.PagePath = "~/Content/HTML/Blank.html";
            // The view reads the DeskTech flag and the currency symbol and decimals from ViewBag.
            ViewBag.DeskTechIsEnabled = (bool)GetKeyFromSession("DeskTechIsLicensed");
            ViewBag.Symbol = (string)GetKeyFromSession("DefaultCurrencySymbol");
            ViewBag.Decimals = (int)GetKeyFromSession("DefaultCurrencyMinorUnits");
            // A fresh, empty model; the POST action re-renders with the posted model instead.
            return View(new LoginModel());
        }

        /// <summary>
        /// Picks Session.UserLanguage from the browser's language list. The first entry whose
        /// two-letter prefix or full code is a key in _EInfoSpecificAvailableCultures ends the
        /// search. If no entry matches, the code comes from DefaultLanguage when
        /// EnableLanguageSwitching is "1", and is "en-US" otherwise. The full code is kept when it
        /// matched exactly, when it is a fallback, or when it starts with "es"; otherwise only the
        /// two letters are kept. Examples: "fr-CA" with only "fr" available gives "fr";
        /// "es-MX;q=0.9" gives "es-MX" in either case.
        /// </summary>
        public void SetUILanguage(String[] browswerLangs)
        {
            // Runs before the loop, which looks up codes in
            // Session._EInfoSpecificAvailableCultures.
            Globals.Environment.Session.SetEinfoSupportedLanguageCultures();

            // Despite its name, this flag ends up true when either the two-letter code or the full
            // code matched, because the match branch sets it.
            bool hasMatchingUsingFirstTwoCharsLanguageCode = false;
            string browserLang = string.Empty;
            string browserLangFullCode = string.Empty;
            string browserLang2Characters = string.Empty;
            bool haveFullLanguageCode = false;

            // A null or empty list skips the loop, so the flag stays false and the fallback below
            // always applies.
            if (browswerLangs != null && browswerLangs.Length > 0)
            {
                for (int i = 0; i < browswerLangs.Length; i++)
                {
                    browserLang = browswerLangs[i];
                    // Drops the quality weight: "en-US;q=0.8" becomes "en-US". An entry without
                    // ";" is used as it stands.
                    browserLangFullCode = browserLang.Contains(";") ? browserLang.Substring(0, browserLang.IndexOf(";", StringComparison.InvariantCultureIgnoreCase)) : browserLang;
                    // Takes the first two characters as the bare language: "en-US" gives "en". A
                    // two-character entry such as "de" is used whole.
                    browserLang2Characters = browserLangFullCode.Length > 2 ? browserLangFullCode.Substring(0, 2) : browserLangFullCode;
                    // Both lookups run on every entry. When no entry matches, the values from the
                    // last entry are left behind, and the fallback branch replaces the full code.
                    hasMatchingUsingFirstTwoCharsLanguageCode = Globals.Environment.Session._EInfoSpecificAvailableCultures.ContainsKey(browserLang2Characters); //"en", "es", etc.
                    haveFullLanguageCode = Globals.Environment.Session._EInfoSpecificAvailableCultures.ContainsKey(browserLangFullCode); //"es-MX"
                    if (hasMatchingUsingFirstTwoCharsLanguageCode || haveFullLanguageCode)
                    {
                        // Forces the flag true even when only the full code matched, so the check
                        // after the loop sees a match.
                        hasMatchingUsingFirstTwoCharsLanguageCode = true;
                        break;
                    }
                }
            }

            if (!hasMatchingUsingFirstTwoCharsLanguageCode)
            {
                // Language switching must be set to exactly "1"; any other value, including a
                // missing option, gives "en-US".
                if (Globals.Configuration.GetOption("EnableLanguageSwitching") == "1")
                {
                    // DefaultLanguage is read as display text with the culture code in
                    // parentheses.
                    browserLangFullCode = Globals.Configuration.GetOption("DefaultLanguage");
                    // Takes the text between the first "(" and the first ")". For "Spanish
                    // (es-MX)", the opening index plus one is 9 and the closing index is 14, so
                    // Substring(9, 5) gives "es-MX". Text without both brackets falls to "en-US".
                    if (browserLangFullCode.Contains("(") && browserLangFullCode.Contains(")"))
                    {
                        int idxOfClosingParan = browserLangFullCode.IndexOf(')');
                        int idxOfOpeningParan = browserLangFullCode.IndexOf('(') + 1;
                        browserLangFullCode = browserLangFullCode.Substring(idxOfOpeningParan, idxOfClosingParan - idxOfOpeningParan);
                    }
                    else
                    {
                        //will default to english...
                        browserLangFullCode = "en-US";
                    }
                }
                else
                {
                    // When no browser entry matched, this fallback is also what the assignment
                    // after this block stores, because the no-match condition selects the full
                    // code.
                    browserLangFullCode = "en-US";
                }
            }

            //assign UserLanguage, browserLangFullCode if it's full language code or the default, else the 2-character language codes assign are (en, es, ...)
            Globals.Environment.Session.UserLanguage = haveFullLanguageCode || !hasMatchingUsingFirstTwoCharsLanguageCode || browserLangFullCode.StartsWith("es") ? browserLangFullCode : browserLang2Characters;

        }

        /// <summary>
        /// POST login. It checks the licence and the credentials, then either redirects, based on
        /// the login result, or re-renders the form with model errors.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        public ActionResult Login(LoginModel model, string returnUrl)
        {
            try
            {
                // Unlike the GET action, a failure here is not caught locally; it is handled by
                // the catch blocks at the end.
                InitConnection();
                // Sets up the global environment with a new WebForms Page object before the
                // licence check and login calls that follow.
                Globals.Environment.Init(new System.Web.UI.Page());

                // An absolute expiry of yesterday plus Expires = 0 tells the browser not to cache
                // the login response.
                Response.ExpiresAbsolute = DateTime.Now.Date.AddDays(-1);
                Response.Expires = 0;

                // Check licenses:
                Globals.Environment.CheckLicense();

                // The login call below overwrites this initial value.
                var loginResult = einfo.Contact.LoginResult.Failed;
                loginResult = einfo.Contact.Login(model.UserName, model.Password);

                // Every result either returns a redirect or adds a model error and breaks out, and
                // the code after the try then re-renders the form.
                switch (loginResult)
                {
                    // On success a persistent forms cookie is issued and the DB session is flagged
                    // active before redirecting.
                    case einfo.Contact.LoginResult.Success:
                        FormsAuthentication.SetAuthCookie(model.UserName, true);
                        einfo.DBSession.Set("Active", "1");
                        // Only local URLs are followed as return targets; anything else, including
                        // an empty value, goes to the dashboard Index.
                        if (Url.IsLocalUrl(returnUrl))
                            return Redirect(returnUrl);
                        else
                            return RedirectToAction("Index", "Gateway");
                    // An expired user name still signs the user in, but is sent to the Location
                    // page with UserNameExpired=1.
                    case einfo.Contact.LoginResult.UsernameExpired:
                        FormsAuthentication.SetAuthCookie(model.UserName, true);
                        einfo.DBSession.Set("Active", "1");
                        // Only a local return URL pointing at an InboxDirect link is honoured
                        // here; every other return URL is dropped.
                        if (Url.IsLocalUrl(returnUrl))// if there is a legit url, we want to honor still the request from the email in the doc view, but we don't want the expiring pass to get in the way 
                        {
                            if (returnUrl.Contains("InboxDirect?Comp="))
                            {
                                return Redirect(returnUrl);
                            }
                        }

                        return RedirectToAction("Location", "Gateway", new { UserNameExpired = 1 });

                    // A forced change and an expired password share this branch and end on the
                    // user-profile page.
                    case einfo.Contact.LoginResult.UserForceToChangePassword:
                    case einfo.Contact.LoginResult.PasswordExpired:
                        FormsAuthentication.SetAuthCookie(model.UserName, true);
                        einfo.DBSession.Set("Active", "1");

                        // Stays empty unless the return URL is an InboxDirect link, so InboxComp
                        // is usually an empty string.
                        string folderCachedSessionCode = "";
                        
                        if (Url.IsLocalUrl(returnUrl))// if there is a legit url, we want to honor still the request from the email in the doc view, but we don't want the expiring pass to get in the way 
                        {
                            if (returnUrl.Contains("InboxDirect?Comp="))
                            {
                                // For an InboxDirect return, an expired password is also treated
                                // as a forced change, so the profile page demands a new password
                                // either way.
                                loginResult = einfo.Contact.LoginResult.UserForceToChangePassword;//this will force to change the pass to either, active user or expired paswword
                                // Keeps everything after the first "=": for
                                // "/Service/InboxDirect?Comp=ABC" this gives "ABC".
                                folderCachedSessionCode = returnUrl.Substring(returnUrl.IndexOf("=") + 1);
                            }
                        }

                        // TempData carries the current password into the next request so the
                        // profile page can use it for the change.
                        TempData["Password"] = model.Password;
                        // ContactID is read from the DB session that the login call filled in;
                        // int.Parse throws if it is missing, and the general catch below then
                        // shows the unknown-error message.
                        return RedirectToAction("UserProfile", "UserManagement", new
                        {
                            id = int.Parse(einfo.DBSession.Get("ContactID")),
                            forcePasswordChange = loginResult == einfo.Contact.LoginResult.UserForceToChangePassword,
                            InboxComp = folderCachedSessionCode
                        });
                    // A failed login gets a second check against legacy credentials before the
                    // error is shown.
                    case einfo.Contact.LoginResult.Failed:
                        {
                            // Validate old e-Info 1.x (crypted)
                            int customerID = 0;
                            string encodedOldPassword = model.Password;
                            // Both ref arguments are outputs: on success encodedOldPassword holds
                            // the encoded legacy value and customerID holds the matched customer.
                            if (einfo.Contact.ValidateLoginCredentialLegacy(model.UserName, ref encodedOldPassword, ref customerID))
                            {
                                // Clears old sessions and opens a new DB session keyed by client
                                // address and customer, so that UpgradeTo80 can read the legacy
                                // values stored next.
                                einfo.DBSession.CleanSessions();
                                einfo.DBSession.Establish(HttpContext.Request.UserHostAddress, customerID.ToString());
                                einfo.DBSession.Set("CustomerID", customerID.ToString());
                                einfo.DBSession.Set("LEGACYPWDENC", encodedOldPassword);
                                einfo.DBSession.Set("LEGACYPWD", model.Password);
                                // The user is sent to the upgrade page without a forms cookie
                                // being set.
                                return RedirectToAction("UpgradeTo80", "UserManagement");
                            }
                            else
                                ModelState.AddModelError("", ResErrors.USERNAME_PASSWORD_INCORRECT_MSG);

                            break;
                        }
                    // Adds an error for a system that is not enabled and re-renders the login
                    // form.
                    case einfo.Contact.LoginResult.NotEnabled:
                        ModelState.AddModelError("", ResErrors.SYSTEM_NOT_ENABLED);
                        break;
                    // Internal-only accounts go to the Error page with a warning severity instead
                    // of the form.
                    case einfo.Contact.LoginResult.InternalOnly:
                        return RedirectToAction("Error", "Gateway", new { errorCode = (int)ResErrors.ERROR_CODE.USR_NOT_ENABLED, severityCode = (int)ResErrors.SEVERITY_CODE.WARNING });
                    // Any other result value is shown as a wrong user name or password.
                    default:
                        ModelState.AddModelError("", ResErrors.USERNAME_PASSWORD_INCORRECT_MSG);
                        break;
                }
            }
            catch (LicenseException e)
            {
                // Full licence details are shown only for a local request; remote users see a
                // generic server-unavailable text.
                if (einfo.Utils.IsLocalRequest)
                    ModelState.AddModelError("", e.Message);
                else
                    ModelState.AddModelError("", ResErrors.THE_SERVER_IS_UNAVAILABLE_AT_THIS_TIME);
            }
            catch (Exception)
            {
                // Any other exception is reduced to one generic message, so its details are not
                // shown on the page.
                ModelState.AddModelError("", ResErrors.UNKNOWN_EXCEPTION_ERROR_MSG);
            }

            // The failure path rebuilds the same ViewBag values as the GET action; the casts throw
            // if any of the three session keys is absent.
            ViewBag.ReturnUrl = returnUrl;
            ViewBag.Title = ResStrings.LOG_IN;
            ViewBag.PagePath = Globals.Configuration.GetOption("SiteHTMLPage");
            if (string.IsNullOrEmpty(ViewBag.PagePath))
                ViewBag.PagePath = "~/Content/HTML/Blank.html";
            ViewBag.DeskTechIsEnabled = (bool)GetKeyFromSession("DeskTechIsLicensed");
            ViewBag.Symbol = (string)GetKeyFromSession("DefaultCurrencySymbol");
            ViewBag.Decimals = (int)GetKeyFromSession("DefaultCurrencyMinorUnits");
            // The posted model is returned so the entered user name is kept in the form.
            return View(model);
        }

        /// <summary>
        /// Removes the forms cookie and returns to the login page.
        /// </summary>
        public ActionResult LogOff()
        {
            FormsAuthentication.SignOut();
            return RedirectToAction("Login", "Gateway");
        }

        /// <summary>
        /// Dashboard page. It loads the user, sets one ViewBag flag per feature right for the view,
        /// and records whether equipment search is allowed.
        /// </summary>
        [Authorize]
        public ActionResult Index(bool showmsg = false)
        {
            // Created before the try so the same object reaches the view after the finally block
            // runs.
            var user = new User();

            try
            {
                // Sets up the legacy session state that the rights checks and data loads rely on;
                // the finally block always clears it.
                InitLegacyEInfoState();
                // Bit mask for the web feature tested in MasterModeSettingIsOff, checked against
                // the contact's WebFeatures value.
                int masterModeRight = 2;
                user.showMsg = showmsg;
                user.Load(Globals.Environment.Session.ContactID);
                // The licence flag selects which DeskTech value the top-right menu later uses.
                user.LoadPageValues((bool)GetKeyFromSession("DeskTechIsLicensed")); //when valid DeskTech Lic is present, will use DeskTechIsEnabled in _RightTopMenu ; when there is no lic, it will use DeskTechIsConfigured in _RightTopMenu
                ViewBag.HasAccountsRights = DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.acctmgmt);
                ViewBag.HasSalesRights = DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.salestran);
                // Passes the sales right already computed, so the master-mode message can only
                // appear when the user lacks sales rights.
                ViewBag.ShowMasterModeNoSOMessage = MasterModeSettingIsOff(masterModeRight, ViewBag.HasSalesRights, "AllowMasterModeSalesOrderCreation");
                ViewBag.HasServiceRights = DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.service);
                ViewBag.HasMetersRights = DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.meters);
                ViewBag.HasManageUsersRights = DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.ManageUsers);

                // Kept in a local because it is also used for the CanAccessSearchOption value
                // below.
                var hasEquipmentRights = DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.equipment);

                ViewBag.HasEquipmentRights = hasEquipmentRights;
                ViewBag.HasServiceHistoryRights = DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.servicehist);
                ViewBag.DeskTechIsEnabled = (bool)GetKeyFromSession("DeskTechIsLicensed");

                ViewBag.PagePath = Globals.Configuration.GetOption("SiteHTMLPage");
                if (string.IsNullOrEmpty(ViewBag.PagePath))
                    ViewBag.PagePath = "~/Content/HTML/Blank.html";

                // The disclaimer shows only when multi-currency is on and the current currency ID
                // is not 1. The values are boxed, so Equals compares the session object against
                // the int 1 by value and type.
                ViewBag.DisplayDisclaimer = (bool)GetKeyFromSession("MultiCurrencyEnabled") && !(System.Web.HttpContext.Current.Session["CurrentCurrencyID"].Equals(1));


                //set this for security reason. If the user goes back to the location page they will see no equipment right. 
                Globals.Configuration.SetOption("CanAccessSearchOption", hasEquipmentRights ? "true" : "false", false);
            }
            catch (System.ApplicationException ex)
            {
                // The message is read only to avoid an unused-variable warning.
                var message = ex.Message; //did this to get rid of warning cs0168
                // Any ApplicationException while loading the dashboard signs the user out and
                // sends them back to the login page.
                FormsAuthentication.SignOut();
                return RedirectToAction("Login", "Gateway");
            }
            finally
            {
                // Runs on every exit path, including the redirect from the catch.
                ClearLegacyEInfoState();
            }

            return View(user);
        }

        /// <summary>
        /// Returns true only when the session is in master mode, StateOfSetting is false, the named
        /// option equals "0", and the contact's WebFeatures holds every bit of Setting. Example:
        /// Setting 2 with WebFeatures 6 gives 6 &amp; 2 = 2, so the result is true when the option
        /// is "0". Outside master mode the result is always false.
        /// </summary>
        private bool MasterModeSettingIsOff(int Setting, bool StateOfSetting, string RegistryKey)
        {
            int custID = Globals.Environment.Session.CustomerID;
            int contactID = Globals.Environment.Session.ContactID;
            bool blnTemp = false;
            // first lets find out if the user is in master mode
            if (Globals.Environment.Session.IsMasterMode)
            {

                // the user is in master mode now determine if the feature they want is on or not
                if (StateOfSetting == false)
                {
                    // Reads the WebFeatures bit field for the current customer and contact pair
                    // from ARCustomerContact.
                    int WebFeatures = DB.Connection.GetSingleDBValueInt("WebFeatures", "ARCustomerContact", "CustomerID = " + custID + " AND ContactID = " + contactID);

                    // bitwise operation test

                    if (Globals.Configuration.GetOption(RegistryKey).Equals("0") && ((WebFeatures & Setting) == Setting))
                    {
                        // The feature is set for the contact but switched off in configuration, so
                        // the caller shows the message.
                        blnTemp = true;
                    }
                    else
                    {
                        blnTemp = false;
                    }
                }
                else
                {
                    blnTemp = false;
                }
            }
            return blnTemp;
        }

        /// <summary>
        /// JSON widget for the account summary. When the user lacks the account-management right it
        /// returns null, which MVC turns into an empty response.
        /// </summary>
        public ActionResult LoadAccountSummaryAndInvoices()
        {
            AccountSummaryAndInvoicesValues accountSummaryResults = null;
            try
            {
                // Setup session state (for legacy code)
                InitLegacyEInfoState();

                // The rights check runs after the legacy state is set up, and the early return
                // still passes through the finally block.
                if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.acctmgmt))
                    return null;
                accountSummaryResults = GetAccountandInvoiceData();
            }
            catch (System.ApplicationException ex)
            {
                // The error is passed to SuppressError and the client is redirected to the Error
                // page with an unexpected-error warning.
                Globals.Environment.SuppressError(ex); //Eat the error
                return RedirectToAction("Error", "Gateway", new { errorCode = (int)ResErrors.ERROR_CODE.UNEXPECTED_ERROR, severityCode = (int)ResErrors.SEVERITY_CODE.WARNING });
            }
            finally
            {
                ClearLegacyEInfoState();
            }
            // AllowGet is needed because the dashboard requests these widgets with GET, and MVC
            // refuses JSON for GET otherwise.
            return Json(accountSummaryResults, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Runs the account summary procedure for the current customer, formats its single row for
        /// display, and then runs a separate query for unscheduled invoices.
        /// </summary>
        public AccountSummaryAndInvoicesValues GetAccountandInvoiceData()
        {
            AccountSummaryAndInvoicesValues accountsummaryinfo = new AccountSummaryAndInvoicesValues();

            SQLString AccountInvoicesQuery = new SQLString();
            AccountInvoicesQuery.Append("EXEC Web_CustomerAcctSummary [@CustomerID]");
            AccountInvoicesQuery.addInt("@CustomerID", Globals.Environment.Session.CustomerID);
            Results rsAccountInvoices;

            bool blnReturn = DB.Connection.ExecuteSQLStringWithRs(AccountInvoicesQuery, out rsAccountInvoices);

            // Switches currency formatting to the row's currency before the amounts below are
            // formatted.
            DGUtils.AdjustCurrency(rsAccountInvoices.NZFieldValueInt("CurrencyID"));
            accountsummaryinfo.CurrentBalance = DGUtils.FormatValue(rsAccountInvoices.NZFieldValueDouble("CurrentBalance"), "C", rsAccountInvoices.NZFieldValueInt("CurrencyID"));
            double dCreditLimit = rsAccountInvoices.NZFieldValueDouble("CreditLimit");
            // A credit limit of -1.0 means no limit and shows the NO_LIMIT text instead of an
            // amount.
            accountsummaryinfo.CreditLimit = dCreditLimit == -1.0 ? ResStrings.NO_LIMIT : DGUtils.FormatValue(dCreditLimit, "C", rsAccountInvoices.NZFieldValueInt("CurrencyID"));
            // A true AccountStat shows HOLD and a false one shows ACTIVE.
            accountsummaryinfo.AccountStatus = rsAccountInvoices.NZFieldValueBool("AccountStat") ? ResStrings.HOLD : ResStrings.ACTIVE;
            // "N0" gives whole numbers with group separators, so 1234 shows as "1,234" under an
            // English culture.
            accountsummaryinfo.Invoices = rsAccountInvoices.NZFieldValueInt("Invoices30").ToString("N0");
            accountsummaryinfo.InvoiceHistory = rsAccountInvoices.NZFieldValueInt("InvoiceHistory").ToString("N0");

            // The procedure returns its answer through an output parameter; the current property
            // value is only passed in as the parameter's starting value.
            DG.DB.Command comm = new DG.DB.Command();
            comm.SetProcedure("Web_ARUnscheduledInvoiceExists");
            comm.AddInt("@CustomerID", Globals.Environment.Session.CustomerID);
            comm.AddBool("@Exists", accountsummaryinfo.HasUnscheduledInvoices, DG.DB.Command.ParameterDirection.paramOutput);
            DG.DB.Connection.ExecuteCommand(comm);
            // The output value is read after the command has run.
            accountsummaryinfo.HasUnscheduledInvoices = comm.ParameterBool("@Exists");

            // Tells the view whether a card-vault provider is configured.
            accountsummaryinfo.HasVaultProvider = Globals.Configuration.Settings.CCVaultProviderIsSet;

            return accountsummaryinfo;
        }

        /// <summary>
        /// JSON widget for meter counts, guarded by the meters right, using the same setup, error
        /// and cleanup pattern as the other widgets.
        /// </summary>
        public ActionResult LoadMeterSummary()
        {
            MeterSummaryValues meterResults = null;
            try
            {
                // Setup session state (for legacy code)
                InitLegacyEInfoState();

                if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.meters))
                    return null;

                meterResults = GetMeterData();
            }
            catch (System.ApplicationException ex)
            {
                Globals.Environment.SuppressError(ex); //Eat the error
                return RedirectToAction("Error", "Gateway", new { errorCode = (int)ResErrors.ERROR_CODE.UNEXPECTED_ERROR, severityCode = (int)ResErrors.SEVERITY_CODE.WARNING });
            }
            finally
            {
                ClearLegacyEInfoState();
            }
            return Json(meterResults, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Runs the meter procedure for the current and master customer IDs, with two fixed extra
        /// arguments, and formats the due and total counts.
        /// </summary>
        public MeterSummaryValues GetMeterData()
        {
            MeterSummaryValues meterValues = new MeterSummaryValues();

            SQLString meterQuery = new SQLString();
            meterQuery.Append("EXEC Web_GetMeterInfo [@CustomerID], [@MasterID], 1, ''");
            meterQuery.addInt("@CustomerID", Globals.Environment.Session.CustomerID);
            meterQuery.addInt("@MasterID", Globals.Environment.Session.MasterCustomerID);
            Results rsMeters;

            bool blnReturn = DB.Connection.ExecuteSQLStringWithRs(meterQuery, out rsMeters);

            meterValues.MetersDue = rsMeters.NZFieldValueInt("MetersDue").ToString("N0");
            meterValues.MetersAll = rsMeters.NZFieldValueInt("MetersAll").ToString("N0");

            return meterValues;
        }

        /// <summary>
        /// JSON widget for equipment counts, guarded by the equipment right.
        /// </summary>
        public ActionResult LoadEquipmentSummary()
        {
            EquipmentSummaryValues EquipResults = null;
            try
            {
                // Setup session state (for legacy code)
                InitLegacyEInfoState();

                if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.equipment))
                    return null;
                EquipResults = GetEquipmentData();
            }
            catch (System.ApplicationException ex)
            {
                Globals.Environment.SuppressError(ex); //Eat the error
                return RedirectToAction("Error", "Gateway", new { errorCode = (int)ResErrors.ERROR_CODE.UNEXPECTED_ERROR, severityCode = (int)ResErrors.SEVERITY_CODE.WARNING });
            }
            finally
            {
                ClearLegacyEInfoState();
            }
            return Json(EquipResults, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Formats the total, on-contract and off-contract equipment counts, and adds a flag from
        /// configuration that the view uses for the equipment-move link.
        /// </summary>
        public EquipmentSummaryValues GetEquipmentData()
        {
            EquipmentSummaryValues equipmentValues = new EquipmentSummaryValues();

            SQLString equipmentSumStr = new SQLString();
            equipmentSumStr.Append("EXEC Web_CustomerEquipmentSummary [@CustomerID], [@MasterID]");
            equipmentSumStr.addInt("@CustomerID", Globals.Environment.Session.CustomerID);
            equipmentSumStr.addInt("@MasterID", Globals.Environment.Session.MasterCustomerID);
            Results rsEquipment;

            bool blnReturn = DB.Connection.ExecuteSQLStringWithRs(equipmentSumStr, out rsEquipment);

            equipmentValues.OnRecord = rsEquipment.NZFieldValueInt("Total").ToString("N0");
            equipmentValues.OnContract = rsEquipment.NZFieldValueInt("OnContract").ToString("N0");
            equipmentValues.OffContract = rsEquipment.NZFieldValueInt("OffContract").ToString("N0");
            equipmentValues.ShowEquipmentMove = Globals.Configuration.GetOptionBool("EQ_ShowEquipmentMove");

            return equipmentValues;
        }

        /// <summary>
        /// JSON widget for sales-order counts, guarded by the sales-transaction right.
        /// </summary>
        public ActionResult LoadSalesOrdersSummary()
        {
            SalesOrdersSummaryValues SaleOrdResults = null;
            try
            {
                // Setup session state (for legacy code)
                InitLegacyEInfoState();

                if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.salestran))
                    return null;
                SaleOrdResults = GetSalesOrderData();
            }
            catch (System.ApplicationException ex)
            {
                Globals.Environment.SuppressError(ex); //Eat the error
                return RedirectToAction("Error", "Gateway", new { errorCode = (int)ResErrors.ERROR_CODE.UNEXPECTED_ERROR, severityCode = (int)ResErrors.SEVERITY_CODE.WARNING });
            }
            finally
            {
                ClearLegacyEInfoState();
            }
            return Json(SaleOrdResults, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Builds the order summary, limited to the order types listed in configuration and
        /// adjusted for master mode.
        /// </summary>
        public SalesOrdersSummaryValues GetSalesOrderData()
        {
            SalesOrdersSummaryValues salesOrdersValues = new SalesOrdersSummaryValues();
            // The order-type list is cut to 255 characters before it is passed as a procedure
            // parameter.
            string SaleOrdersAllowedShow = Globals.Environment.TrimStringToLength(Globals.Configuration.GetOption("SaleOrdersAllowedShow"), 255);
            SQLString saleOrdSumStr = new SQLString();
            saleOrdSumStr.Append("EXEC Web_CustomerOrderSummary [@CustomerID], [@OrderTypes], [@IsMasterMode]");
            saleOrdSumStr.addInt("@CustomerID", Globals.Environment.Session.CustomerID);
            saleOrdSumStr.addString("@OrderTypes", SaleOrdersAllowedShow);
            saleOrdSumStr.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);
            Results rsSaleOrd;

            bool blnReturn = DB.Connection.ExecuteSQLStringWithRs(saleOrdSumStr, out rsSaleOrd);

            salesOrdersValues.NewItems = rsSaleOrd.NZFieldValueInt("New").ToString("N0");
            salesOrdersValues.PickedItems = rsSaleOrd.NZFieldValueInt("Picked").ToString("N0");
            salesOrdersValues.ShippedItems = rsSaleOrd.NZFieldValueInt("Shipped").ToString("N0");
            salesOrdersValues.BackOrderedItems = rsSaleOrd.NZFieldValueInt("Backordered").ToString("N0");
            salesOrdersValues.CanceledItems = rsSaleOrd.NZFieldValueInt("Canceled").ToString("N0");
            salesOrdersValues.NewlySubmittedOrders = rsSaleOrd.NZFieldValueInt("NewOrders").ToString("N0");
            salesOrdersValues.RecentOrders = rsSaleOrd.NZFieldValueInt("OrdersLast30").ToString("N0");
            salesOrdersValues.AllOrders = rsSaleOrd.NZFieldValueInt("OrdersHistory").ToString("N0");

            return salesOrdersValues;
        }

        /// <summary>
        /// JSON widget for service-call counts, guarded by the service right.
        /// </summary>
        public ActionResult LoadServiceCallsSummary()
        {
            ServiceCallsSummaryValues servicesSumResults = null;
            try
            {
                // Setup session state (for legacy code)
                InitLegacyEInfoState();

                if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.service))
                    return null;
                servicesSumResults = GetServiceCallsData();
            }
            catch (System.ApplicationException ex)
            {
                Globals.Environment.SuppressError(ex); //Eat the error
                return RedirectToAction("Error", "Gateway", new { errorCode = (int)ResErrors.ERROR_CODE.UNEXPECTED_ERROR, severityCode = (int)ResErrors.SEVERITY_CODE.WARNING });
            }
            finally
            {
                ClearLegacyEInfoState();
            }
            return Json(servicesSumResults, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// The three visibility options and the service-history right are sent to the procedure and
        /// also copied into the result, so the view shows only the counters that were enabled.
        /// </summary>
        public ServiceCallsSummaryValues GetServiceCallsData()
        {
            ServiceCallsSummaryValues serviceCallsSumValues = new ServiceCallsSummaryValues();
            bool showOnHold = Globals.Configuration.GetOptionBool("SC_CallsOnHoldShow");
            bool showCleared = Globals.Configuration.GetOptionBool("SC_CallsClearedShow");
            bool showInvoiced = Globals.Configuration.GetOptionBool("SC_CallsInvoicedShow");
            // The history right is sent as 1 or 0, and ShowCallHistory is derived back from that
            // same value.
            int serviceHistoryRight = DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.servicehist) ? 1 : 0;

            SQLString serviceSumStr = new SQLString();
            serviceSumStr.Append("EXEC Web_CustomerServiceSummary [@CustomerID], [@IsMasterMode], [@ShowOnHold], [@ShowCleared], [@ShowInvoiced], [@EnableServiceHistory]");
            serviceSumStr.addInt("@CustomerID", Globals.Environment.Session.CustomerID);
            serviceSumStr.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);
            serviceSumStr.addBool("@ShowOnHold", showOnHold);
            serviceSumStr.addBool("@ShowCleared", showCleared);
            serviceSumStr.addBool("@ShowInvoiced", showInvoiced);
            serviceSumStr.addInt("@EnableServiceHistory", serviceHistoryRight);
            Results rsService;

            bool blnReturn = DB.Connection.ExecuteSQLStringWithRs(serviceSumStr, out rsService);

            serviceCallsSumValues.PendingCalls = rsService.NZFieldValueInt("Pending").ToString("N0");
            serviceCallsSumValues.ScheduledCalls = rsService.NZFieldValueInt("Scheduled").ToString("N0");
            serviceCallsSumValues.DispatchedCalls = rsService.NZFieldValueInt("Dispatched").ToString("N0");
            serviceCallsSumValues.OnHoldCalls = rsService.NZFieldValueInt("OnHold").ToString("N0");
            serviceCallsSumValues.ClearedCalls = rsService.NZFieldValueInt("Cleared").ToString("N0");
            serviceCallsSumValues.InvoicedCalls = rsService.NZFieldValueInt("Invoiced").ToString("N0");
            serviceCallsSumValues.CallHistory = rsService.NZFieldValueInt("TotalCalls").ToString("N0");


            serviceCallsSumValues.ShowClearedCalls = showCleared;
            serviceCallsSumValues.ShowInvoicedCalls = showInvoiced;
            serviceCallsSumValues.ShowOnHoldCalls = showOnHold;
            serviceCallsSumValues.ShowCallHistory = serviceHistoryRight == 1;

            return serviceCallsSumValues;
        }

        /// <summary>
        /// JSON widget for open equipment-move orders, guarded by the equipment right, the same
        /// right the equipment widget uses.
        /// </summary>
        public ActionResult LoadEquipmentMoveOrdersSummary()
        {
            EquipmentMoveOrdersSummaryValues equipMoveResults = null;

            try
            {
                // Setup session state (for legacy code)
                InitLegacyEInfoState();

                if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.equipment))
                    return null;
                equipMoveResults = GetEquipmentMoveData();
            }
            catch (System.ApplicationException ex)
            {
                Globals.Environment.SuppressError(ex); //Eat the error
                return RedirectToAction("Error", "Gateway", new { errorCode = (int)ResErrors.ERROR_CODE.UNEXPECTED_ERROR, severityCode = (int)ResErrors.SEVERITY_CODE.WARNING });
            }
            finally
            {
                ClearLegacyEInfoState();
            }
            return Json(equipMoveResults, JsonRequestBehavior.AllowGet);
        }
        /// <summary>
        /// Counts move orders for the current customer with ShowAllOrders false and reads the count
        /// from the "Rows" column.
        /// </summary>
        public EquipmentMoveOrdersSummaryValues GetEquipmentMoveData()
        {
            EquipmentMoveOrdersSummaryValues equipMoveValues = new EquipmentMoveOrdersSummaryValues();

            SQLString equipMoveSumStr = new SQLString();
            equipMoveSumStr.Append("EXEC einfo_AssetMngmt_GetEquipmentMove_Count [@CustomerID], [@ShowAllOrders]");
            equipMoveSumStr.addInt("@CustomerID", Globals.Environment.Session.CustomerID);
            equipMoveSumStr.addBool("@ShowAllOrders", false);
            Results rsEquipMove;

            bool blnResults = DB.Connection.ExecuteSQLStringWithRs(equipMoveSumStr, out rsEquipMove);

            equipMoveValues.OpenMoves = rsEquipMove.NZFieldValueInt("Rows").ToString("N0");

            return equipMoveValues;
        }

        /// <summary>
        /// JSON widget for unread messages. It needs both a DeskTech licence and the service right;
        /// when either is missing it returns null.
        /// </summary>
        public ActionResult LoadUnreadMessageSummary()
        {
            Models.Notification msgCountValues = null;

            try
            {
                // Setup session state (for legacy code)
                InitLegacyEInfoState();


               // The licence check comes first, and the cast throws if the key is not in session.
               if ((Boolean)GetKeyFromSession("DeskTechIsLicensed") == false)
                    return null;

                if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.service))
                    return null;
                msgCountValues = GetUnreadMsgCount();
            }
            catch (System.ApplicationException ex)
            {
                Globals.Environment.SuppressError(ex); //Eat the error
                return RedirectToAction("Error", "Gateway", new { errorCode = (int)ResErrors.ERROR_CODE.UNEXPECTED_ERROR, severityCode = (int)ResErrors.SEVERITY_CODE.WARNING });
            }
            finally
            {
                ClearLegacyEInfoState();
            }
            return Json(msgCountValues, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Counts unread notifications for the current customer and contact, filtered by call
        /// status.
        /// </summary>
        public Models.Notification GetUnreadMsgCount()
        {
            Models.Notification userMsgCountResults = new Models.Notification();
            // A ServiceController instance is created here only to build the call-status filter
            // string through SetInboxState.
            ServiceController serviceController = new ServiceController();
            SQLString msgCountStr = new SQLString();
            msgCountStr.Append("EXEC einfo_Notification_GetUnreadMsgCount [@CustomerID], [@UserID], [@IsMasterMode], [@CallStatusIncludes]");
            msgCountStr.addInt("@CustomerID", Globals.Environment.Session.CustomerID);
            msgCountStr.addInt("@UserID", Globals.Environment.Session.ContactID);
            msgCountStr.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);
            msgCountStr.addString("@CallStatusIncludes", serviceController.SetInboxState());
            Results rsMsgCount;


            bool blnReturn = DB.Connection.ExecuteSQLStringWithRs(msgCountStr, out rsMsgCount);

            userMsgCountResults.UnreadMessages = rsMsgCount.NZFieldValueInt("UnreadMessages").ToString("N0");

            return userMsgCountResults;
        }

        /// <summary>
        /// JSON widget for payment-method and user counts. It returns null only when the user has
        /// neither account management with a vault provider nor the manage-users right.
        /// </summary>
        public ActionResult LoadPaymentMethodAndUsersSummary()
        {
            AccountPaymentUsersValues paymentUsersResults = null;
            try
            {
                // Setup session state (for legacy code)
                InitLegacyEInfoState();

                // Example: a user with only ManageUsers passes this check, and the helper then
                // fills in only the Users count.
                if (!(DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.acctmgmt) && Globals.Configuration.Settings.CCVaultProviderIsSet) &&
                    !DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.ManageUsers))
                    return null;
                paymentUsersResults = GetPaymentMethodUsersCount();
            }
            catch (System.ApplicationException)
            {
                // Unlike the other widgets, an ApplicationException here signs the user out and
                // redirects to Index instead of the Error page.
                FormsAuthentication.SignOut();
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return Json(paymentUsersResults, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Each block repeats the caller's condition for its part, so a count is left at its
        /// default value when the user lacks the matching right.
        /// </summary>
        public AccountPaymentUsersValues GetPaymentMethodUsersCount()
        {
            AccountPaymentUsersValues accPayUserValues = new AccountPaymentUsersValues();

            SQLString sqlStr = new SQLString();

            Results rs;

            // Payment methods are counted only when the account right and a vault provider are
            // both present.
            if (DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.acctmgmt) && Globals.Configuration.Settings.CCVaultProviderIsSet)
            {
                sqlStr.Append("EXEC einfo_Customer_PaymentMethodsCount [@CustomerID]");
                sqlStr.addInt("@CustomerID", Globals.Environment.Session.CustomerID);
                bool blnResults = DB.Connection.ExecuteSQLStringWithRs(sqlStr, out rs);
                accPayUserValues.PaymentMethods = rs.NZFieldValueInt("Count").ToString("N0");
                // Clears the text and the parameters so the second query does not carry over the
                // first query's text or values.
                sqlStr.Reset();
                sqlStr.ResetParams();
            }

            if (DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.ManageUsers))
            {
                // Counts the contacts the current contact can manage; a ContactIdToVerify of 0 is
                // passed as a fixed argument.
                sqlStr.Append("EXEC einfo_Users_GetManageableContactsCount [@ParentContactID], [@ContactIdToVerify]");
                sqlStr.addID("@ParentContactID", Globals.Environment.Session.ContactID);
                sqlStr.addInt("@ContactIdToVerify", 0);
                bool blnResults = DB.Connection.ExecuteSQLStringWithRs(sqlStr, out rs);
                accPayUserValues.Users = rs.NZFieldValueInt("Count").ToString("N0");
            }

            return accPayUserValues;
        }

        /// <summary>
        /// Sign-up page. It is blocked only when immediate sign-up is disabled and sign-up is also
        /// not enabled.
        /// </summary>
        [AllowAnonymous]
        public ActionResult Signup()
        {

            if (Globals.Configuration.GetOptionBool("DisableImmediateSignup") && !Globals.Configuration.GetOptionBool("SignupEnabled"))
            {
                return RedirectToAction("Login", "Gateway");
            }

            ViewBag.Title = ResStrings.SIGNUP;

            // The first step uses the view named "Signup1".
            return View("Signup1");
        }

        /// <summary>
        /// Validates and creates a sign-up. The JSON result is a six-slot array: slots 0 and 1 hold
        /// the email check flag and message, slots 2 and 3 the customer validation, slots 4 and 5
        /// the account-creation status. A slot that no step writes stays null.
        /// </summary>
        [AllowAnonymous]
        public ActionResult SignupProcessing(string ContactEmail,
                                             string FirstName,
                                             string LastName,
                                             string PhoneNumber,
                                             int TypeOptions,
                                             string CompanyNumber,
                                             string CompanyName,
                                             string CompanyAddress,
                                             string CompanyCity,
                                             string CompanyState,
                                             string CompanyZip,
                                             string Password)
        {

            // The same gate as Signup, so a direct post cannot get around a disabled sign-up.
            if (Globals.Configuration.GetOptionBool("DisableImmediateSignup") && !Globals.Configuration.GetOptionBool("SignupEnabled"))
            {
                return RedirectToAction("Login", "Gateway");
            }

            string[] returnvalues = new string[6];
            int contactID = 0;
            Signup newSignup = new Signup();
            newSignup.CompanyNumber = CompanyNumber;
            newSignup.CompanyName = CompanyName;

            // Either validation step can set this flag, and any error skips account creation.
            bool errorFound = false;

            try
            {
                InitConnection();

                // EmailUniqueCheck signals an address in use with InformationalException and sets
                // contactID by ref otherwise.
                einfo.Contact.EmailUniqueCheck(ContactEmail, FirstName, LastName, ref contactID);

                newSignup.ContactSignupID = contactID.ToString();
                returnvalues[0] = true.ToString();
                returnvalues[1] = "";
            }
            catch (DG.Exceptions.InformationalException)
            {
                // A duplicate email does not stop the customer check below, so the response can
                // report both problems at once.
                returnvalues[0] = false.ToString();
                returnvalues[1] = ResErrors.EMAIL_ADDRESS_IN_USE_WEB_ACCOUNT_NOT_VALID + "\n\t" + ResErrors.EMAIL_IN_USE_EXTRA_HINT;
                errorFound = true;
            }

            try
            {
                // The ref arguments let the validator rewrite the company fields, and the
                // rewritten values are what gets copied into newSignup later.
                int customerID = einfo.WebUtils.ValidateCustomerInfo(ref CompanyNumber,
                                                                     ref CompanyName,
                                                                     ref CompanyAddress,
                                                                     ref CompanyCity,
                                                                     ref CompanyState,
                                                                     ref CompanyZip);

                // A positive ID means the customer was found and is recorded for the sign-up.
                if (customerID > 0)
                {
                    newSignup.CustomerSignupID = customerID.ToString();
                    returnvalues[2] = true.ToString();
                    returnvalues[3] = "";
                }
                else if (customerID <= 0 && TypeOptions == 2)
                {
                    returnvalues[2] = false.ToString();
                    returnvalues[3] = ResErrors.WE_COULD_NOT_VALIDATE_YOUR_ADDRESS_PLEASE_TRY_AGAIN_MSG;
                    errorFound = true;
                }
                else if (customerID <= 0 && TypeOptions == 1)
                {
                    returnvalues[2] = false.ToString();
                    returnvalues[3] = ResErrors.CUSTOMER_NUMBER_IS_NOT_VALID_MSG;
                    errorFound = true;
                }
            }
            catch (System.Exception)
            {
                // Any exception in validation is reported as a generic system error and blocks
                // account creation.
                returnvalues[2] = false.ToString();
                returnvalues[3] = ResStrings.THE_SYSTEM_ENCOUNTERED_AN_ERROR_TRY_AGAIN;
                errorFound = true;
            }

            // The account is created only when both checks passed or left no error.
            if (!errorFound)
            {
                try
                {
                    newSignup.Email = ContactEmail;
                    newSignup.FirstName = FirstName;
                    newSignup.LastName = LastName;
                    newSignup.Phone1 = PhoneNumber;
                    newSignup.Address = CompanyAddress;
                    newSignup.City = CompanyCity;
                    newSignup.State = CompanyState;
                    newSignup.Zip = CompanyZip;
                    newSignup.Password = Password;
                    // The name and number are assigned again so the values rewritten by validation
                    // replace the ones set before it.
                    newSignup.CompanyName = CompanyName;
                    newSignup.CompanyNumber = CompanyNumber;

                    // Slots 4 and 5 take the first two entries of the status array returned by
                    // SetUpNewAccount.
                    string[] status = newSignup.SetUpNewAccount();
                    returnvalues[4] = status[0];
                    returnvalues[5] = status[1];
                }
                catch (System.Exception)
                {
                    //Suppress Errors
                }
            }

            return Json(returnvalues, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Confirmation page, behind the same sign-up gate.
        /// </summary>
        [AllowAnonymous]
        public ActionResult SignupComplete()
        {

            if (Globals.Configuration.GetOptionBool("DisableImmediateSignup") && !Globals.Configuration.GetOptionBool("SignupEnabled"))
            {
                return RedirectToAction("Login", "Gateway");
            }

            ViewBag.Title = ResStrings.SIGNUP_COMPLETE;

            return View("SignupComplete");
        }

        /// <summary>
        /// Lists the locations linked to the contact, marks the current one, and works out whether
        /// equipment search is allowed from the combined rights of all locations.
        /// </summary>
        public ActionResult Location()
        {
            LocationList locationsList = new LocationList();

            try
            {
                // Setup session state (for legacy code)
                InitLegacyEInfoState();

                SQLString query = new SQLString();
                query.Append("EXEC einfo_Contact_Location_List [@ContactID]");
                query.addInt("@ContactID", Globals.Environment.Session.ContactID);
                Results r;

                // If the query fails, the list stays empty and CanAccessSearchOption keeps
                // whatever value was last written.
                if (DB.Connection.ExecuteSQLStringWithRs(query, out r))
                {
                    bool currentLocationFound = false;
                    int locRightsWebFeatures = 0;
                    while (r.HasMoreRecords())
                    {
                        Location l = new Location();
                        l.CustomerID = r.NZFieldValueInt("CustomerID");
                        l.Customer = r.NZFieldValueString("CustomerName");
                        l.Display = r.NZFieldValueString("Display");
                        l.CustomerNumber = r.NZFieldValueString("CustomerNumber");
                        // No location is marked current in master mode; otherwise the location
                        // whose ID equals the session customer is marked.
                        l.CurrentLocation = !Globals.Environment.Session.IsMasterMode && l.CustomerID == Globals.Environment.Session.CustomerID;
                        // ORs the rights of every location together, so one location with a bit is
                        // enough. Example: WebFeatures 2 and 5 give 7, and 7 & 1 = 1 allows
                        // search.
                        locRightsWebFeatures |= r.NZFieldValueInt("WebFeatures");

                        if (l.CurrentLocation)
                        {
                            currentLocationFound = true;
                        }

                        locationsList.Locations.Add(l);
                        // Moves to the next row; without this the while loop would never end.
                        r.MoveNext();
                    }
                    // The result set is closed only on the path where the query succeeded.
                    DB.Connection.CloseResults(r);

                    //check to see if there is at least a location
                    //this will set the CanAccessSearchOption if at least one location has equipment rights
                    Globals.Configuration.SetOption("CanAccessSearchOption", (locRightsWebFeatures & 1) == 1 ? "true" : "false", false);

                    // When no location matched, for example in master mode, the first entry with
                    // an ID of zero or less is marked current instead.
                    if (!currentLocationFound)
                    {
                        //'Most likely the master 
                        foreach (Location l in locationsList.Locations)
                        {
                            if (l.CustomerID <= 0)
                            {
                                l.CurrentLocation = true;
                                break;
                            }
                        }
                    }
                }

            }
            catch (System.ApplicationException ex)
            {
                Globals.Environment.SuppressError(ex); //Eat the error
                return RedirectToAction("Error", "Gateway", new { errorCode = (int)ResErrors.ERROR_CODE.UNEXPECTED_ERROR, severityCode = (int)ResErrors.SEVERITY_CODE.WARNING });
            }
            finally
            {
                // Destroy session state (for legacy code)
                ClearLegacyEInfoState();
            }
            // bool.Parse needs the option to be exactly "true" or "false", which both Index and
            // this action write.
            ViewBag.CanShowEquipmentSearch = bool.Parse(Globals.Configuration.GetOption("CanAccessSearchOption"));
            return View(locationsList);
        }

        /// <summary>
        /// Switches the session to another location and returns plain text: "success", a no-rights
        /// message, or an unknown-error message.
        /// </summary>
        public string LocationSwitch(string id)
        {
            // The parse happens before the try, so a non-numeric id throws instead of returning
            // the error text.
            int custID = int.Parse(id);
            try
            {
                // Setup session state (for legacy code)
                InitLegacyEInfoState();


                // A positive ID switches to that customer; if the new session has Features equal
                // to 0, the no-rights message is returned.
                if (custID > 0)
                {
                    einfo.Customer.ChangeLocation(custID);
                    if (int.Parse(einfo.DBSession.Get("Features")) == 0)
                    {
                        return ResErrors.NO_RIGHTS_FOR_THIS_LOCATION;
                    }
                }
                else if (custID < 0)
                {
                    einfo.Customer.ChangeLocation(-custID, true);
                }
            }
            catch (System.ApplicationException)
            {
                return ResErrors.UNKNOWN_ERROR_MSG;
            }
            finally
            {
                // Destroy session state (for legacy code)
                ClearLegacyEInfoState();
            }

            return "success";
        }

        /// <summary>
        /// Finds locations by location text, serial number or equipment number, and returns as JSON
        /// only those rows whose WebFeatures include bit 1.
        /// </summary>
        public ActionResult LocationBySearchCriteria(string Text, string TypeSearch)
        {
            LocationList locationsList = new LocationList();

            try
            {
                // Setup session state (for legacy code)
                InitLegacyEInfoState();

                SQLString query = new SQLString();

                // Each TypeSearch value picks one procedure. Any other value leaves the query text
                // empty, and only the ContactID parameter is added.
                switch (TypeSearch)
                {
                    case "locs":
                        query.Append("EXEC einfo_Service_FindLocationByLocationElements [@ContactID], [@Location]");
                        query.addString("@Location", Text);
                        break;
                    case "serial":
                        query.Append("EXEC einfo_Service_FindLocationBySerialNumber [@ContactID], [@SerialNumber]");
                        query.addString("@SerialNumber", Text);
                        break;
                    case "equip":
                        query.Append("EXEC einfo_Service_FindLocationByEquipmentNumber [@ContactID], [@EquipNumber]");
                        query.addString("@EquipNumber", Text);
                        break;
                }

                // Added after the switch because all three procedure calls take [@ContactID] as
                // their first argument.
                query.addInt("@ContactID", Globals.Environment.Session.ContactID);

                Results r;
                if (DB.Connection.ExecuteSQLStringWithRs(query, out r))
                {
                    int locRightsWebFeatures = 0;

                    while (r.HasMoreRecords())
                    {
                        // The value is replaced on every row, not combined, so each row is judged
                        // by its own rights.
                        locRightsWebFeatures = r.NZFieldValueInt("WebFeatures");

                        if ((locRightsWebFeatures & 1) == 1)
                        {
                            Location l = new Location();
                            l.CustomerID = r.NZFieldValueInt("CustomerID");
                            l.Customer = r.NZFieldValueString("CustomerName");
                            l.Display = r.NZFieldValueString("Display");
                            l.CustomerNumber = r.NZFieldValueString("CustomerNumber");
                            l.CurrentLocation = !Globals.Environment.Session.IsMasterMode && l.CustomerID == Globals.Environment.Session.CustomerID;
                            l.WebFeatures = locRightsWebFeatures;
                            l.EquipmentID = r.NZFieldValueInt("EquipmentID");
                            l.EquipLocationID = r.NZFieldValueInt("EquipLocation");
                            l.EquipmentNumber = r.NZFieldValueString("EquipmentNumber");
                            l.EquipRight = true;
                            // Derives rights from the bit field. Example: 13 (1+4+8) gives
                            // equipment and service rights and a meter right when the row is
                            // metered, but no sales right.
                            l.MeterRight = ((locRightsWebFeatures & 8) == 8) && r.NZFieldValueBool("IsMetered");
                            l.ServiceRight = (locRightsWebFeatures & 4) == 4;
                            l.SalesRight = (locRightsWebFeatures & 2) == 2;

                            locationsList.Locations.Add(l);
                        }

                        r.MoveNext();
                    }
                }
                // Closes the results outside the success check, so this runs even when the query
                // call returns false.
                DB.Connection.CloseResults(r);
            }
            catch (System.Exception e)
            {
                // Errors are passed to MsgBox, and the response still holds whatever locations
                // were collected before the failure.
                Globals.Environment.MsgBox(e.Message);
            }
            finally
            {
                // Destroy session state (for legacy code)
                ClearLegacyEInfoState();
            }
            return Json(locationsList.Locations, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Switches the session to the chosen location first, then redirects to the page for the
        /// requested action. An unknown TypeAction falls through to a JSON "success".
        /// </summary>
        public ActionResult LocationSearchAction(int EquipmentID, string EquipmentNumber, int locationID, string TypeAction)
        {

            try
            {
                // Setup session state (for legacy code)
                InitLegacyEInfoState();

                // The location must change before the redirect so the target page runs against
                // that customer.
                einfo.Customer.ChangeLocation(locationID);
                
                switch (TypeAction) 
                {
                    case "equip":
                        return  RedirectToAction("EquipmentView", "Service",  new { id = EquipmentID} );
                    case "meter":
                        // Opens the meter list in search mode, with the equipment number as the
                        // search text.
                        return  RedirectToAction("Meters", "Service",  new {Text = EquipmentNumber, Mode = EquipmentMeterListMode.Search});
                    case "sales":
                        // The anonymous member name EquipmentID becomes the route value name.
                        return RedirectToAction("SalesOrder", "Sales", new { EquipmentID });
                    case "service":
                        return RedirectToAction("ServiceCallAdd", "Service", new { eqID = EquipmentID });
                }
            }
            catch (System.Exception e)
            {
                // Exceptions, including one from ChangeLocation, are shown through MsgBox and lead
                // to the JSON "success" below.
                Globals.Environment.MsgBox(e.Message);
            }
            finally
            {
                // Destroy session state (for legacy code)
                ClearLegacyEInfoState();
            }

            return Json("success", JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Asks for a temporary password to be generated and emailed, and returns a two-slot array
        /// of a flag and a message.
        /// </summary>
        [AllowAnonymous]
        public ActionResult RestorePassword(string EmailAddress)
        {
            string[] returnvalues = new string[2];

            try
            {
                InitConnection();

                // The four resource strings are passed in as the message texts and subject for the
                // email.
                if (einfo.Contact.GenerateTemporaryPasswordAndSendEmail(EmailAddress, ResStrings.TEMPORARY_PASSWORD_MESSAGE,
                                                                 ResStrings.RESET_PASSWORD_MESSAGE,
                                                                 ResStrings.NEW_PASSWORD_MESSAGE,
                                                                 ResStrings.TEMPORARY_PASSWORD_SUBJECT))
                {
                    returnvalues[0] = (false).ToString();
                    returnvalues[1] = ResStrings.RESTORE_PASSWORD_SUCCESS_MSG;
                }
                else
                {
                    returnvalues[0] = (true).ToString();
                    returnvalues[1] = ResStrings.RESTORE_PASSWORD_FAILURE_MSG;
                }
            }
            catch (System.Exception e)
            {
                // If an exception is passed to MsgBox, both slots stay null in the response.
                Globals.Environment.MsgBox(e.Message);
            }

            return Json(returnvalues, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Checks whether an email address is free for the given contact. Slot 0 is "True" or
        /// "False" and slot 1 holds the message.
        /// </summary>
        [AllowAnonymous]
        public ActionResult EmailCheck(string EmailAddress, string FirstName, string LastName, int ContactID)
        {
            String[] returnvalues = new string[2];

            try
            {
                InitConnection();

                // A ContactID changed by ref is not returned; only the outcome matters here.
                einfo.Contact.EmailUniqueCheck(EmailAddress, FirstName, LastName, ref ContactID);
                returnvalues[0] = true.ToString();
                returnvalues[1] = "";

            }
            catch (InformationalException)
            {
                returnvalues[0] = false.ToString();
                returnvalues[1] = ResErrors.EMAIL_ADDRESS_IN_USE_WEB_ACCOUNT_NOT_VALID + "\n\t" + ResErrors.EMAIL_IN_USE_EXTRA_HINT;
            }

            // Without AllowGet, MVC refuses this JSON for GET requests, so the check only answers
            // posted requests.
            return Json(returnvalues);
        }

        /// <summary>
        /// Shows the error view. Codes missing from the query string default to 0.
        /// </summary>
        [AllowAnonymous]
        public ActionResult Error(int errorCode = 0, int severityCode = 0)
        {
            var model = new Models.Error();
            model.ErrorID = errorCode;
            model.SeverityID = severityCode;
            return View(model);
        }

        /// <summary>
        /// Only the id METER_READINGS_SAVED maps to a message; any other id shows an empty message.
        /// </summary>
        [AllowAnonymous]
        public ActionResult ThankYou(string id)
        {
            string thankYouMsg = "";
            if (id == "METER_READINGS_SAVED")
            {
                thankYouMsg = ResStrings.METER_READINGS_SAVED;
            }

            // The cast to object selects the View(viewName, model) overload; a plain string would
            // be taken as a master page name instead.
            return View("ThankYou", (object)thankYouMsg);
        }


    }
}
