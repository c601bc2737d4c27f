/*
 * Loads dealer-level site settings from a shared name/value settings store into a view model, and
 * writes edited values back. Load reads every stored entry once, matches each by its name, and
 * converts the text to the typed property. Settings stored under negative names such as Disable or
 * Hide are inverted on the way in and inverted back on the way out. The on-hold code and sales
 * order type settings are comma-separated ID lists that Load expands into checkable lists by
 * querying the database. Save updates the same dictionary, adds certain entries when they are
 * missing, and hands the whole dictionary back to the store.
 */
using System.Collections.Generic;
using System;
using System.Web;
using System.Web.Mvc;
using DaltaVik.CustomerUI.Domain;
using DaltaVik.CustomerUI.Resources;
using System.ComponentModel.DataAnnotations;



namespace DaltaVik.CustomerUI.Models
{
    /// <summary>
    /// Plain view model: all settings are public properties so MVC can bind them from a posted
    /// form, and Save reads them back from the bound instance.
    /// </summary>
    public class DealerSettings
    {
        /// <summary>
        /// Email is the only property with a validation attribute; under DataAnnotations, null,
        /// empty or whitespace-only text fails validation when the model is bound.
        /// </summary>
        [Required]
        public string Email { get; set; }
        /// <summary>
        /// The mail server fields are filled from the EMailServer* keys; ServerPort stays text and
        /// is never parsed or range-checked here.
        /// </summary>
        public string ServerName { get; set; }
        public string ServerPort { get; set; }
        /// <summary>
        /// Load copies the stored text into this property without changing it, while Save passes
        /// any new value through Globals.Configuration.Encrypt before storing it.
        /// </summary>
        public string SMTPPassword { get; set; }
        public string SMTPUser { get; set; }
        /// <summary>
        /// These three flags come from the EMailServerUsesSMTPAuth, EMailServerUsesSPA and
        /// EMailServerUsesSSL entries through DGUtils.ConvertToBool.
        /// </summary>
        public bool UsesSMTP { get; set; }
        public bool UsesSPA { get; set; }
        public bool UsesSSL { get; set; }
        public bool AllowSignUp { get; set; }
        /// <summary>
        /// Stored inverted under the DisableImmediateSignup key, so a stored true becomes false
        /// here and is negated again by Save.
        /// </summary>
        public bool EnableImmediateSignUp { get; set; }
        public bool SendNotificationsForAllSignUps { get; set; }
        public string SignUpNotificationEmail { get; set; }
        public bool AllowMasterModeSalesOrderCreation { get; set; }
        public bool ShowInvoiceDetails { get; set; }
        /// <summary>
        /// EnableClientValidation, EnableCreditCardFunctions and EnforceContactIdentity are each
        /// stored as the negation of a Disable or DoNotEnforce key; a missing key leaves the flag
        /// at its default of false.
        /// </summary>
        public bool EnableClientValidation { get; set; }
        public bool EnableCreditCardFunctions { get; set; }
        /// <summary>
        /// When true, Load and Save both force the three RequireAuthenticationForMobile* flags to
        /// true, so the form cannot turn them off while this is set.
        /// </summary>
        public bool EnforceContactIdentity { get; set; }
        public bool FormatPhoneNumbers { get; set; }
        /// <summary>
        /// Stored inverted as EQ_HideLocationRemarks.
        /// </summary>
        public bool ShowLocationRemarks { get; set; }
        public bool ShowEquipmentMove { get; set; }
        public bool ShowEquipmentPrimaryNote { get; set; }
        public bool IsPrimaryNoteEditable { get; set; }
        public bool ShowClearedCalls { get; set; }
        public bool ShowInvoicedCalls { get; set; }
        public bool ShowLaborCalls { get; set; }
        public bool ShowRemarksOnLaborCalls { get; set; }
        public bool ShowMaterialsCalls { get; set; }
        public bool ShowOnHoldCalls { get; set; }
        public bool ShowProblemCalls { get; set; }
        public bool ShowRepairCalls { get; set; }
        public bool ShowResponseHoursOnCalls { get; set; }
        public bool ShowHistoryPlacedEquipmentOrItemOnly { get; set; }
        public bool SaleOrdersAllowWarnings { get; set; }
        /// <summary>
        /// Raw comma-separated list of allowed order type IDs as read from SaleOrdersAllowedShow;
        /// Save does not write this string back but rebuilds the list from SalesOrdersToDisplay.
        /// </summary>
        public string SalesOrdersAllowedCalls { get; set; }
        /// <summary>
        /// One entry per order type returned by the database, with Allowed set when its ID appears
        /// in SalesOrdersAllowedCalls; Save serializes it back to a comma list.
        /// </summary>
        public List<SalesOrderAllow> SalesOrdersToDisplay { get; set; }
        /// <summary>
        /// Raw comma-separated list of on-hold code IDs; Save rebuilds the stored value from
        /// OnHoldCodesToDisplay instead of using this string.
        /// </summary>
        public string OnHoldCodeShown { get; set; }
        /// <summary>
        /// One entry per on-hold code returned by the database, with Show marking the codes listed
        /// in OnHoldCodeShown.
        /// </summary>
        public List<OnHoldCodesToShow> OnHoldCodesToDisplay { get; set; }
        public bool EnableLanguageSettings { get; set; }
        /// <summary>
        /// Load sets this to one of the ResStrings language constants, chosen by a culture tag in
        /// the stored text; Save writes whatever this holds back unchanged.
        /// </summary>
        public string DefaultLanguage { get; set; }
        public string ReturnEmailAddress { get; set; }
        public string SalesOrderNotificationEmailAddress { get; set; }
        public string ServiceCallNotificationEmailAddress { get; set; }
        public string SiteAdministratorEmailAddress { get; set; }
        /// <summary>
        /// Load strips a leading "~/" from the stored path, and Save adds it back unless the value
        /// is an http or https URL or already starts with "~/".
        /// </summary>
        public string SiteBanner { get; set; }
        public string SiteHTMLPage { get; set; }
        /// <summary>
        /// Number of previous days used for meter readings; 30 unless the
        /// LimitPreviousDaysForMeterReadings entry is present.
        /// </summary>
        public Int32 LimitPrevDaysMeterReads { get; set; }
        public bool AllowQRCodePrinting { get; set; }
        public bool EnableMobileMeterReads { get; set; }
        public bool EnableMobileServiceCalls { get; set; }
        public bool EnableMobileSalesOrders { get; set; }
        /// <summary>
        /// Unit text for QR code printer adjustments; Load sets "in" before reading settings, so a
        /// store without this key yields inches.
        /// </summary>
        public string PrinterAdjustmentUnits { get; set; }

        /// <summary>
        /// Returns true only for the exact, case-sensitive text "in" and false for anything else,
        /// including null; it is typed nullable but never returns null.
        /// </summary>
        public bool? MeasureInInches
        {
            get { return PrinterAdjustmentUnits == "in"; }
        }
        /// <summary>
        /// These three flags are forced to true whenever EnforceContactIdentity is true, in both
        /// Load and Save.
        /// </summary>
        public bool RequireAuthenticationForMobileMeterReads { get; set; }
        public bool RequireAuthenticationForMobileServiceCalls { get; set; }
        public bool RequireAuthenticationForMobileSalesOrders { get; set; }

        /// <summary>
        /// Both lists start empty rather than null, so Save and any view can loop over them even
        /// when Load was never called or its queries failed.
        /// </summary>
        public DealerSettings()
        {
            SalesOrdersToDisplay = new List<SalesOrderAllow>();
            OnHoldCodesToDisplay = new List<OnHoldCodesToShow>();
            LimitPrevDaysMeterReads = 30;
        }

        /// <summary>
        /// Reads the whole settings dictionary once and fills the properties by matching each
        /// entry's sName; entries with unknown names are ignored, and properties whose key is
        /// absent keep their constructor or type defaults.
        /// </summary>
        public void Load()
        {
            // Shared by both ID-list settings below; Split with only a comma does not trim spaces,
            // so "3, 7" yields " 7", which matches no ID.
            char[] separator = { ',' };
            // Every stored setting is returned in one call, so Load makes a single pass over the
            // dictionary instead of looking keys up one by one.
            Dictionary<string, Globals.Environment.CoreDBUtils.CoRegValue> oRegValues = Globals.Configuration.Settings.GetAllSettings();
            // Set before the loop so that the stored value, if present, overwrites this default.
            PrinterAdjustmentUnits = "in";
            foreach (KeyValuePair<string, Globals.Environment.CoreDBUtils.CoRegValue> oCoReqValue in oRegValues)
            {
                // The switch uses the entry's sName, not the dictionary key, and the dictionary's
                // iteration order decides the order in which properties are set; the
                // EnforceContactIdentity rule is therefore applied after the loop.
                switch (oCoReqValue.Value.sName)
                {
                    case "EMailServerName":
                        ServerName = oCoReqValue.Value.sValue;
                        break;
                    case "EMailServerPort":
                        ServerPort = oCoReqValue.Value.sValue;
                        break;
                    case "EMailServerSMTPAuthPassword":
                        SMTPPassword = oCoReqValue.Value.sValue;
                        break;
                    case "EMailServerSMTPAuthUser":
                        SMTPUser = oCoReqValue.Value.sValue;
                        break;
                    case "EMailServerUsesSMTPAuth":
                        UsesSMTP = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "EMailServerUsesSPA":
                        UsesSPA = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "EMailServerUsesSSL":
                        UsesSSL = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "SignupEnabled":
                        AllowSignUp = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "DisableImmediateSignup":
                        // Inverted mapping: a stored DisableImmediateSignup of true gives
                        // EnableImmediateSignUp false, and Save writes the negation back, so the
                        // stored meaning stays the same on a round trip.
                        EnableImmediateSignUp = !DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "NotifyAllSignups":
                        SendNotificationsForAllSignUps = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "SignupNotifyEmail":
                        SignUpNotificationEmail = oCoReqValue.Value.sValue;
                        break;
                    case "AR_InvoiceDetailsShow":
                        ShowInvoiceDetails = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "DisableClientValidation":
                        EnableClientValidation = !DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "DisableCreditCardFunctions":
                        EnableCreditCardFunctions = !DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "DoNotEnforceContactIdentity":
                        EnforceContactIdentity = !DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "FormatPhoneNumbers":
                        FormatPhoneNumbers = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "EQ_HideLocationRemarks":
                        ShowLocationRemarks = !DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "EQ_ShowEquipmentMove":
                        ShowEquipmentMove = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "LimitPreviousDaysForMeterReadings":
                        // Int32.Parse throws on empty or non-numeric text, so a bad stored value
                        // stops Load at this entry and leaves later entries unread.
                        LimitPrevDaysMeterReads = Int32.Parse(oCoReqValue.Value.sValue);
                        break;
                    case "SC_CallsClearedShow":
                        ShowClearedCalls = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "SC_CallsInvoicedShow":
                        ShowInvoicedCalls = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "SC_CallsLaborShow":
                        ShowLaborCalls = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "SC_CallsRemarksOnLaborShow":
                        ShowRemarksOnLaborCalls = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "SC_CallsMaterialsShow":
                        ShowMaterialsCalls = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "SC_CallsOnHoldShow":
                        ShowOnHoldCalls = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "SC_CallsProblemShow":
                        ShowProblemCalls = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "SC_CallsRepairShow":
                        ShowRepairCalls = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "SC_CallsResponseHoursShow":
                        ShowResponseHoursOnCalls = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "SC_ShowHistoryPlacedEquipmentOrItemOnly":
                        ShowHistoryPlacedEquipmentOrItemOnly = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "EnableLanguageSwitching":
                        EnableLanguageSettings = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "DefaultLanguage":
                        // Checks the stored text for a bracketed culture tag in a fixed order
                        // (fr-CA, es-CL, es-ES, fr-FR); text with none of them falls through to
                        // English.
                        DefaultLanguage = oCoReqValue.Value.sValue.Contains("(fr-CA)") ? ResStrings.FRENCH_CA : oCoReqValue.Value.sValue.Contains("(es-CL)") ? ResStrings.SPANISH_CL : oCoReqValue.Value.sValue.Contains("(es-ES)") ? ResStrings.SPANISH_ES : oCoReqValue.Value.sValue.Contains("(fr-FR)") ? ResStrings.FRENCH_FR : ResStrings.ENGLISH;
                        break;
                    case "OnHoldCodeShown":
                        OnHoldCodeShown = oCoReqValue.Value.sValue;
                        // Splitting an empty setting produces one empty element, which matches no
                        // code, so every code ends up with Show false.
                        string[] onHoldCodesShown = OnHoldCodeShown.Split(separator);
                        // A break inside this case exits only the switch, so if the query fails
                        // the loop goes on with the next setting and OnHoldCodesToDisplay stays
                        // without entries from this query.
                        DG.DB.Results oRsOnHoldCodes = null;
                        DG.DB.SQLString oSqlStatement = new DG.DB.SQLString();
                        oSqlStatement.Append("EXEC einfo_Service_GetOnHoldCodes");
                        if (!DG.DB.Connection.ExecuteSQLStringWithRs(oSqlStatement, out oRsOnHoldCodes))
                            break;
                        // Walks the result set row by row; MoveNext at the bottom of the loop is
                        // what advances it, and dropping it would loop on the same row.
                        while (oRsOnHoldCodes.HasMoreRecords())
                        {
                            var onHoldCodeShow = new OnHoldCodesToShow();
                            onHoldCodeShow.OnHoldCodeID = oRsOnHoldCodes.NZFieldValueID("OnHoldCodeID");
                            onHoldCodeShow.Name = oRsOnHoldCodes.NZFieldValueString("Name");
                            // Each code starts hidden and is turned on only if its ID, converted
                            // to text, equals one of the split elements exactly; for "3,7" codes 3
                            // and 7 get Show true.
                            onHoldCodeShow.Show = false;

                            for (int i = 0; i < onHoldCodesShown.Length; i++)
                            {
                                string onHoldCodeID = onHoldCodesShown[i];
                                if (onHoldCodeID.Equals(onHoldCodeShow.OnHoldCodeID.ToString()))
                                {
                                    onHoldCodeShow.Show = true;
                                    break;
                                }
                            }

                            // Entries are appended, not replaced, so calling Load a second time on
                            // the same instance adds a second set of codes.
                            OnHoldCodesToDisplay.Add(onHoldCodeShow);
                            oRsOnHoldCodes.MoveNext();
                        }

                        break;
                    case "SaleOrdersAllowedShow":
                        SalesOrdersAllowedCalls = oCoReqValue.Value.sValue;
                        // Same pattern as the on-hold codes: for a stored value "2,5", order types
                        // 2 and 5 get Allowed true and all others false.
                        string[] saleOrderTypePermitted = SalesOrdersAllowedCalls.Split(separator);
                        DG.DB.Results oRsSaleOrderTypes = null;
                        DG.DB.SQLString oSqlStatement2 = new DG.DB.SQLString();
                        oSqlStatement2.Append("EXEC einfo_Sales_GetOrderTypes");
                        // On a failed query this break leaves the switch only;
                        // SalesOrdersToDisplay stays without entries from this query and the
                        // remaining settings are still read.
                        if (!DG.DB.Connection.ExecuteSQLStringWithRs(oSqlStatement2, out oRsSaleOrderTypes))
                            break;
                        while (oRsSaleOrderTypes.HasMoreRecords())
                        {
                            var salesOrderTypeAllowed = new SalesOrderAllow();
                            salesOrderTypeAllowed.OrderTypeID = oRsSaleOrderTypes.NZFieldValueID("OrderTypeID");
                            salesOrderTypeAllowed.Name = oRsSaleOrderTypes.NZFieldValueString("Name");
                            salesOrderTypeAllowed.Allowed = false;

                            for (int i = 0; i < saleOrderTypePermitted.Length; i++)
                            {
                                string saleOrderTypeID = saleOrderTypePermitted[i];
                                if (saleOrderTypeID.Equals(salesOrderTypeAllowed.OrderTypeID.ToString()))
                                {
                                    salesOrderTypeAllowed.Allowed = true;
                                    break;
                                }
                            }

                            // Appended like the on-hold codes, so repeated Load calls duplicate
                            // entries.
                            SalesOrdersToDisplay.Add(salesOrderTypeAllowed);
                            oRsSaleOrderTypes.MoveNext();
                        }
                        break;
                    case "ReturnAddressEmail":
                        ReturnEmailAddress = oCoReqValue.Value.sValue;
                        break;
                    case "SalesOrderNotifyEmail":
                        SalesOrderNotificationEmailAddress = oCoReqValue.Value.sValue;
                        break;
                    case "ServiceCallNotifyEmail":
                        ServiceCallNotificationEmailAddress = oCoReqValue.Value.sValue;
                        break;
                    case "SiteAdminEmail":
                        SiteAdministratorEmailAddress = oCoReqValue.Value.sValue;
                        break;
                    case "AllowMasterModeSalesOrderCreation":
                        AllowMasterModeSalesOrderCreation = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "AllowQRCodePrinting":
                        AllowQRCodePrinting = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "EnableMobileMeterReads":
                        EnableMobileMeterReads = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "EnableMobileServiceCalls":
                        EnableMobileServiceCalls = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "EnableMobileSalesOrders":
                        EnableMobileSalesOrders = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "SaleOrdersAllowWarnings":
                        SaleOrdersAllowWarnings = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "PrinterAdjustmentUnits":
                        PrinterAdjustmentUnits = oCoReqValue.Value.sValue;
                        break;
                    case "RequireAuthenticationForMobileMeterReads":
                        RequireAuthenticationForMobileMeterReads = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "RequireAuthenticationForMobileServiceCalls":
                        RequireAuthenticationForMobileServiceCalls = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "RequireAuthenticationForMobileSalesOrders":
                        RequireAuthenticationForMobileSalesOrders = DGUtils.ConvertToBool(oCoReqValue.Value.sValue);
                        break;
                    case "SiteBanner":
                        // Only a value that starts with "~/" is changed, and Replace then removes
                        // every "~/" in it; for example "~/img/banner.png" becomes
                        // "img/banner.png".
                        SiteBanner = oCoReqValue.Value.sValue.StartsWith("~/") ? oCoReqValue.Value.sValue.Replace("~/", "") : oCoReqValue.Value.sValue;
                        break;
                    case "SiteHTMLPage":
                        SiteHTMLPage = oCoReqValue.Value.sValue.StartsWith("~/") ? oCoReqValue.Value.sValue.Replace("~/", "") : oCoReqValue.Value.sValue;
                        break;
                }
            }

            // Applied after the loop because the RequireAuthentication entries may be read after
            // DoNotEnforceContactIdentity and would otherwise overwrite the forced true values.
            if (EnforceContactIdentity)
            {
                RequireAuthenticationForMobileMeterReads = true; ;
                RequireAuthenticationForMobileSalesOrders = true;
                RequireAuthenticationForMobileServiceCalls = true;
            }
        }

        /// <summary>
        /// Writes the current property values into the dictionary returned by GetAllSettings and
        /// then saves the whole dictionary; CoRegValue entries are changed in place through their
        /// references, so the switch and the later blocks edit the same objects.
        /// </summary>
        public void Save()
        {
            // Reused as the comma-list buffer for both the on-hold codes and the sales order
            // types; each case clears it before building its own value.
            string onHoldCodesShown = "";
            Dictionary<string, Globals.Environment.CoreDBUtils.CoRegValue> oRegValues = Globals.Configuration.Settings.GetAllSettings();

            // Enforced before the loop so the forced values are the ones written, even if the form
            // posted false for any of them.
            if (EnforceContactIdentity)
            {
                RequireAuthenticationForMobileMeterReads = true; ;
                RequireAuthenticationForMobileSalesOrders = true;
                RequireAuthenticationForMobileServiceCalls = true;
            }

            foreach (KeyValuePair<string, Globals.Environment.CoreDBUtils.CoRegValue> oCoReqValue in oRegValues)
            {
                // Like Load, this matches by sName, and only entries that already exist are
                // updated; keys missing from the store are created after the loop for the settings
                // handled there.
                switch (oCoReqValue.Value.sName)
                {
                    case "EMailServerName":
                        oCoReqValue.Value.sValue = ServerName;
                        break;
                    case "EMailServerPort":
                        oCoReqValue.Value.sValue = ServerPort;
                        break;
                    case "EMailServerSMTPAuthPassword":
                        // When SMTPPassword equals the literal "????????" the stored value is left
                        // as it was; any other value, including empty, is encrypted and replaces
                        // it.
                        if (SMTPPassword != "????????")
                            oCoReqValue.Value.sValue = Globals.Configuration.Encrypt(SMTPPassword);
                        break;
                    case "EMailServerSMTPAuthUser":
                        oCoReqValue.Value.sValue = SMTPUser;
                        break;
                    case "EMailServerUsesSMTPAuth":
                        oCoReqValue.Value.sValue = DGUtils.ConvertBoolToString(UsesSMTP);
                        break;
                    case "EMailServerUsesSPA":
                        oCoReqValue.Value.sValue = DGUtils.ConvertBoolToString(UsesSPA);
                        break;
                    case "EMailServerUsesSSL":
                        oCoReqValue.Value.sValue = DGUtils.ConvertBoolToString(UsesSSL);
                        break;
                    case "SignupEnabled":
                        oCoReqValue.Value.sValue = DGUtils.ConvertBoolToString(AllowSignUp);
                        break;
                    case "DisableImmediateSignup":
                        // Negated back to the stored Disable form; an EnableImmediateSignUp of
                        // true is saved as the false string.
                        oCoReqValue.Value.sValue = DGUtils.ConvertBoolToString(!EnableImmediateSignUp);
                        break;
                    case "NotifyAllSignups":
                        oCoReqValue.Value.sValue = DGUtils.ConvertBoolToString(SendNotificationsForAllSignUps);
                        break;
                    case "SignupNotifyEmail":
                        oCoReqValue.Value.sValue = SignUpNotificationEmail;
                        break;
                    case "AR_InvoiceDetailsShow":
                        oCoReqValue.Value.sValue = DGUtils.ConvertBoolToString(ShowInvoiceDetails);
                        break;
                    case "DisableClientValidation":
                        oCoReqValue.Value.sValue = DGUtils.ConvertBoolToString(!EnableClientValidation);
                        break;
                    case "DisableCreditCardFunctions":
                        oCoReqValue.Value.sValue = DGUtils.ConvertBoolToString(!EnableCreditCardFunctions);
                        break;
                    case "DoNotEnforceContactIdentity":
                        // EnforceContactIdentity true is saved as DoNotEnforceContactIdentity
                        // false, matching the inversion in Load.
                        oCoReqValue.Value.sValue = DGUtils.ConvertBoolToString(!EnforceContactIdentity);
                        break;
                    case "FormatPhoneNumbers":
                        oCoReqValue.Value.sValue = DGUtils.ConvertBoolToString(FormatPhoneNumbers);
                        break;
                    case "EQ_HideLocationRemarks":
                        oCoReqValue.Value.sValue = DGUtils.ConvertBoolToString(!ShowLocationRemarks);
                        break;
                    case "EQ_ShowEquipmentMove":
                        oCoReqValue.Value.sValue = DGUtils.ConvertBoolToString(ShowEquipmentMove);
                        break;
                    case "SC_CallsClearedShow":
                        oCoReqValue.Value.sValue = DGUtils.ConvertBoolToString(ShowClearedCalls);
                        break;
                    case "SC_CallsInvoicedShow":
                        oCoReqValue.Value.sValue = DGUtils.ConvertBoolToString(ShowInvoicedCalls);
                        break;
                    case "SC_CallsLaborShow":
                        oCoReqValue.Value.sValue = DGUtils.ConvertBoolToString(ShowLaborCalls);
                        break;
                    case "SC_CallsRemarksOnLaborShow":
                        oCoReqValue.Value.sValue = DGUtils.ConvertBoolToString(ShowRemarksOnLaborCalls);
                        break;
                    case "SC_CallsMaterialsShow":
                        oCoReqValue.Value.sValue = DGUtils.ConvertBoolToString(ShowMaterialsCalls);
                        break;
                    case "SC_CallsOnHoldShow":
                        oCoReqValue.Value.sValue = DGUtils.ConvertBoolToString(ShowOnHoldCalls);
                        break;
                    case "SC_CallsProblemShow":
                        oCoReqValue.Value.sValue = DGUtils.ConvertBoolToString(ShowProblemCalls);
                        break;
                    case "SC_CallsRepairShow":
                        oCoReqValue.Value.sValue = DGUtils.ConvertBoolToString(ShowRepairCalls);
                        break;
                    case "SC_CallsResponseHoursShow":
                        oCoReqValue.Value.sValue = DGUtils.ConvertBoolToString(ShowResponseHoursOnCalls);
                        break;
                    case "SC_ShowHistoryPlacedEquipmentOrItemOnly":
                        oCoReqValue.Value.sValue = DGUtils.ConvertBoolToString(ShowHistoryPlacedEquipmentOrItemOnly);
                        break;
                    case "LimitPreviousDaysForMeterReadings":
                        oCoReqValue.Value.sValue = LimitPrevDaysMeterReads.ToString();
                        break;
                    case "EnableLanguageSwitching":
                        oCoReqValue.Value.sValue = DGUtils.ConvertBoolToString(EnableLanguageSettings);
                        break;
                    case "DefaultLanguage":
                        oCoReqValue.Value.sValue = DefaultLanguage;
                        break;
                    case "OnHoldCodeShown":
                        // Builds a comma list of the IDs whose Show is true, adding a comma only
                        // after the first ID; Show true for IDs 3 and 7 gives "3,7", and none
                        // gives "".
                        onHoldCodesShown = "";
                        for (int i = 0; i < OnHoldCodesToDisplay.Count; i++)
                        {
                            if (OnHoldCodesToDisplay[i].Show)
                            {
                                if (onHoldCodesShown.Length > 0)
                                    onHoldCodesShown += ",";

                                onHoldCodesShown += OnHoldCodesToDisplay[i].OnHoldCodeID;
                            }
                        }
                        oCoReqValue.Value.sValue = onHoldCodesShown;
                        break;
                    case "SaleOrdersAllowedShow":
                        // Same join for order types with Allowed true; an empty
                        // SalesOrdersToDisplay list stores an empty string, which clears all
                        // permitted types.
                        onHoldCodesShown = "";
                        for (int i = 0; i < SalesOrdersToDisplay.Count; i++)
                        {
                            if (SalesOrdersToDisplay[i].Allowed)
                            {
                                if (onHoldCodesShown.Length > 0)
                                    onHoldCodesShown += ",";

                                onHoldCodesShown += SalesOrdersToDisplay[i].OrderTypeID;
                            }
                        }
                        oCoReqValue.Value.sValue = onHoldCodesShown;
                        break;
                    case "SaleOrdersAllowWarnings":
                        oCoReqValue.Value.sValue = DGUtils.ConvertBoolToString(SaleOrdersAllowWarnings);
                        break;
                    case "ReturnAddressEmail":
                        oCoReqValue.Value.sValue = ReturnEmailAddress;
                        break;
                    case "SalesOrderNotifyEmail":
                        oCoReqValue.Value.sValue = SalesOrderNotificationEmailAddress;
                        break;
                    case "ServiceCallNotifyEmail":
                        oCoReqValue.Value.sValue = ServiceCallNotificationEmailAddress;
                        break;
                    case "SiteAdminEmail":
                        oCoReqValue.Value.sValue = SiteAdministratorEmailAddress;
                        break;
                    case "AllowMasterModeSalesOrderCreation":
                        oCoReqValue.Value.sValue = DGUtils.ConvertBoolToString(AllowMasterModeSalesOrderCreation);
                        break;
                }
            }

            // Looked up by dictionary key rather than by sName; an entry missing from the store is
            // created keyed by its sName so it is included in the save below.
            if (oRegValues.ContainsKey("AllowQRCodePrinting"))
                oRegValues["AllowQRCodePrinting"].sValue = AllowQRCodePrinting ? "true" : "false";
            else
            {
                Globals.Environment.CoreDBUtils.CoRegValue newValue = new Globals.Environment.CoreDBUtils.CoRegValue();
                newValue.sName = "AllowQRCodePrinting";
                newValue.sValue = AllowQRCodePrinting ? "true" : "false";
                // New boolean entries are created with sType "S" and the literal text "true" or
                // "false", not DGUtils.ConvertBoolToString.
                newValue.sType = "S";
                newValue.sDescription = "Allow users to print QR Codes for equipment.";
                oRegValues.Add(newValue.sName, newValue);
            }
            if (oRegValues.ContainsKey("EnableMobileMeterReads"))
                oRegValues["EnableMobileMeterReads"].sValue = EnableMobileMeterReads ? "true" : "false";
            else
            {
                Globals.Environment.CoreDBUtils.CoRegValue newValue = new Globals.Environment.CoreDBUtils.CoRegValue();
                newValue.sName = "EnableMobileMeterReads";
                newValue.sValue = EnableMobileMeterReads ? "true" : "false";
                newValue.sType = "S";
                newValue.sDescription = "Enable Mobile Meter Reading Submission.";
                oRegValues.Add(newValue.sName, newValue);
            }
            if (oRegValues.ContainsKey("EnableMobileServiceCalls"))
                oRegValues["EnableMobileServiceCalls"].sValue = EnableMobileServiceCalls ? "true" : "false";
            else
            {
                Globals.Environment.CoreDBUtils.CoRegValue newValue = new Globals.Environment.CoreDBUtils.CoRegValue();
                newValue.sName = "EnableMobileServiceCalls";
                newValue.sValue = EnableMobileServiceCalls ? "true" : "false";
                newValue.sType = "S";
                newValue.sDescription = "Enable Mobile Service Call Submission.";
                oRegValues.Add(newValue.sName, newValue);
            }
            if (oRegValues.ContainsKey("EnableMobileSalesOrders"))
                oRegValues["EnableMobileSalesOrders"].sValue = EnableMobileSalesOrders ? "true" : "false";
            else
            {
                Globals.Environment.CoreDBUtils.CoRegValue newValue = new Globals.Environment.CoreDBUtils.CoRegValue();
                newValue.sName = "EnableMobileSalesOrders";
                newValue.sValue = EnableMobileSalesOrders ? "true" : "false";
                newValue.sType = "S";
                newValue.sDescription = "Enable Mobile Sales Order Submission.";
                oRegValues.Add(newValue.sName, newValue);
            }

            // PrinterAdjustmentUnits is written as is; a null value here stores null, and
            // MeasureInInches would read that as false.
            if (oRegValues.ContainsKey("PrinterAdjustmentUnits"))
                oRegValues["PrinterAdjustmentUnits"].sValue = PrinterAdjustmentUnits;
            else
            {
                Globals.Environment.CoreDBUtils.CoRegValue newValue = new Globals.Environment.CoreDBUtils.CoRegValue();
                newValue.sName = "PrinterAdjustmentUnits";
                newValue.sValue = PrinterAdjustmentUnits;
                newValue.sType = "S";
                newValue.sDescription = "Sets Printer adjustment units for printing QR Codes.";
                oRegValues.Add(newValue.sName, newValue);
            }

            // This key is also written in the switch; for an existing entry this later assignment
            // is the one saved, as the literal "true" or "false".
            if (oRegValues.ContainsKey("SC_ShowHistoryPlacedEquipmentOrItemOnly"))
                oRegValues["SC_ShowHistoryPlacedEquipmentOrItemOnly"].sValue = ShowHistoryPlacedEquipmentOrItemOnly ? "true" : "false";
            else
            {
                Globals.Environment.CoreDBUtils.CoRegValue newValue = new Globals.Environment.CoreDBUtils.CoRegValue();
                newValue.sName = "SC_ShowHistoryPlacedEquipmentOrItemOnly";
                newValue.sValue = ShowHistoryPlacedEquipmentOrItemOnly ? "true" : "false";
                newValue.sType = "S";
                newValue.sDescription = "Show history for placed equipment/item only";
                oRegValues.Add(newValue.sName, newValue);
            }

            // Also written in the switch with the same text; a new entry is typed "I4" because the
            // value is a whole number that Load parses with Int32.Parse.
            if (oRegValues.ContainsKey("LimitPreviousDaysForMeterReadings"))
                oRegValues["LimitPreviousDaysForMeterReadings"].sValue = LimitPrevDaysMeterReads.ToString();
            else
            {
                Globals.Environment.CoreDBUtils.CoRegValue newValue = new Globals.Environment.CoreDBUtils.CoRegValue();
                newValue.sName = "LimitPreviousDaysForMeterReadings";
                newValue.sValue = LimitPrevDaysMeterReads.ToString();
                newValue.sType = "I4";
                newValue.sDescription = "Limit of previous days for meter readings";
                oRegValues.Add(newValue.sName, newValue);
            }

            // These three authentication flags are written only here, after the forcing step
            // above, so EnforceContactIdentity true always saves them as "true".
            if (oRegValues.ContainsKey("RequireAuthenticationForMobileMeterReads"))
                oRegValues["RequireAuthenticationForMobileMeterReads"].sValue = RequireAuthenticationForMobileMeterReads ? "true" : "false";
            else
            {
                Globals.Environment.CoreDBUtils.CoRegValue newValue = new Globals.Environment.CoreDBUtils.CoRegValue();
                newValue.sName = "RequireAuthenticationForMobileMeterReads";
                newValue.sValue = RequireAuthenticationForMobileMeterReads ? "true" : "false";
                newValue.sType = "S";
                newValue.sDescription = "Require authentication for Meter Reading submission from QRCode access.";
                oRegValues.Add(newValue.sName, newValue);
            }
            if (oRegValues.ContainsKey("RequireAuthenticationForMobileServiceCalls"))
                oRegValues["RequireAuthenticationForMobileServiceCalls"].sValue = RequireAuthenticationForMobileServiceCalls ? "true" : "false";
            else
            {
                Globals.Environment.CoreDBUtils.CoRegValue newValue = new Globals.Environment.CoreDBUtils.CoRegValue();
                newValue.sName = "RequireAuthenticationForMobileServiceCalls";
                newValue.sValue = RequireAuthenticationForMobileServiceCalls ? "true" : "false";
                newValue.sType = "S";
                newValue.sDescription = "Require authentication for Service Call submission from QRCode access.";
                oRegValues.Add(newValue.sName, newValue);
            }
            if (oRegValues.ContainsKey("RequireAuthenticationForMobileSalesOrders"))
                oRegValues["RequireAuthenticationForMobileSalesOrders"].sValue = RequireAuthenticationForMobileSalesOrders ? "true" : "false";
            else
            {
                Globals.Environment.CoreDBUtils.CoRegValue newValue = new Globals.Environment.CoreDBUtils.CoRegValue();
                newValue.sName = "RequireAuthenticationForMobileSalesOrders";
                newValue.sValue = RequireAuthenticationForMobileSalesOrders ? "true" : "false";
                newValue.sType = "S";
                newValue.sDescription = "Require authentication for Sales Order submission from QRCode access.";
                oRegValues.Add(newValue.sName, newValue);
            }

            // Normalizes the path: null becomes "", http or https URLs are kept, values already
            // starting with "~/" are kept, and anything else gets "~/" in front, so
            // "img/banner.png" is saved as "~/img/banner.png".
            if (oRegValues.ContainsKey("SiteBanner"))
                oRegValues["SiteBanner"].sValue = SiteBanner == null ? "" : SiteBanner.StartsWith("http://") || SiteBanner.StartsWith("https://") ? SiteBanner : SiteBanner.StartsWith("~/") ? SiteBanner : "~/" + SiteBanner;
            else
            {
                Globals.Environment.CoreDBUtils.CoRegValue newValue = new Globals.Environment.CoreDBUtils.CoRegValue();
                newValue.sName = "SiteBanner";
                newValue.sValue = SiteBanner == null ? "" : SiteBanner.StartsWith("http://") || SiteBanner.StartsWith("https://") ? SiteBanner : SiteBanner.StartsWith("~/") ? SiteBanner : "~/" + SiteBanner;
                newValue.sType = "S";
                newValue.sDescription = "Path for site banner image.";
                oRegValues.Add(newValue.sName, newValue);
            }

            // Same normalization as SiteBanner, so Load's "~/" stripping and this prefixing
            // round-trip a relative path unchanged.
            if (oRegValues.ContainsKey("SiteHTMLPage"))
                oRegValues["SiteHTMLPage"].sValue = SiteHTMLPage == null ? "" : SiteHTMLPage.StartsWith("http://") || SiteHTMLPage.StartsWith("https://") ? SiteHTMLPage : SiteHTMLPage.StartsWith("~/") ? SiteHTMLPage : "~/" + SiteHTMLPage;
            else
            {
                Globals.Environment.CoreDBUtils.CoRegValue newValue = new Globals.Environment.CoreDBUtils.CoRegValue();
                newValue.sName = "SiteHTMLPage";
                newValue.sValue = SiteHTMLPage == null ? "" : SiteHTMLPage.StartsWith("http://") || SiteHTMLPage.StartsWith("https://") ? SiteHTMLPage : SiteHTMLPage.StartsWith("~/") ? SiteHTMLPage : "~/" + SiteHTMLPage;
                newValue.sType = "S";
                newValue.sDescription = "Path for site branding HTML file.";
                oRegValues.Add(newValue.sName, newValue);
            }

            // All entries are passed back in one call, including ones this class did not touch, so
            // values read by GetAllSettings are written back along with the edits.
            Globals.Configuration.Settings.SaveAllSettings(oRegValues);
        }
    }
}
