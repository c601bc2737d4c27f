namespace DaltaVik.CustomerUI.Resources {
    using DaltaVik.CustomerUI.Models;
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized error strings, etc.
    /// </summary>
    public class ResErrors {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal ResErrors() {
        }
        
        /// <summary>
        ///   The codes and severities sent to Gateway/Error, numbered as ErrorCodes and SeverityCodes.
        /// </summary>
        public enum ERROR_CODE {
            USR_NOT_ENABLED = ErrorCodes.UnauthorizedAccess,
            UNEXPECTED_ERROR = ErrorCodes.UnknownException
        }
        
        public enum SEVERITY_CODE {
            WARNING = SeverityCodes.Warning
        }
        
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    resourceMan = new global::System.Resources.ResourceManager("DaltaVik.CustomerUI.Resources.ResErrors", typeof(ResErrors).Assembly);
                }
                return resourceMan;
            }
        }
        
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string ACCESS_TOKEN_IS_EXPIRED {
            get {
                return ResourceManager.GetString("ACCESS_TOKEN_IS_EXPIRED", resourceCulture);
            }
        }
        
        public static string ACCESS_TOKEN_IS_INVALID {
            get {
                return ResourceManager.GetString("ACCESS_TOKEN_IS_INVALID", resourceCulture);
            }
        }
        
        public static string ALL_METERS_WERE_MISSING {
            get {
                return ResourceManager.GetString("ALL_METERS_WERE_MISSING", resourceCulture);
            }
        }
        
        public static string CHECK_INDIVIDUAL_METERS_FOR_STATUS {
            get {
                return ResourceManager.GetString("CHECK_INDIVIDUAL_METERS_FOR_STATUS", resourceCulture);
            }
        }
        
        public static string CURRENT_PASSWORD_DOES_NOT_VALIDATE {
            get {
                return ResourceManager.GetString("CURRENT_PASSWORD_DOES_NOT_VALIDATE", resourceCulture);
            }
        }
        
        public static string CUSTOMER_NUMBER_IS_NOT_VALID_MSG {
            get {
                return ResourceManager.GetString("CUSTOMER_NUMBER_IS_NOT_VALID_MSG", resourceCulture);
            }
        }
        
        public static string EMAIL_ADDRESS_IN_USE_WEB_ACCOUNT_NOT_VALID {
            get {
                return ResourceManager.GetString("EMAIL_ADDRESS_IN_USE_WEB_ACCOUNT_NOT_VALID", resourceCulture);
            }
        }
        
        public static string EMAIL_IN_USE_EXTRA_HINT {
            get {
                return ResourceManager.GetString("EMAIL_IN_USE_EXTRA_HINT", resourceCulture);
            }
        }
        
        public static string EQUIPMENT_PRIMARY_NOTE_ERROR_MSG {
            get {
                return ResourceManager.GetString("EQUIPMENT_PRIMARY_NOTE_ERROR_MSG", resourceCulture);
            }
        }
        
        public static string EQUIPMENT_REQUEST_NOT_FOUND {
            get {
                return ResourceManager.GetString("EQUIPMENT_REQUEST_NOT_FOUND", resourceCulture);
            }
        }
        
        public static string EQUIP_NOT_MATCHED_WITH_CUSTOMER {
            get {
                return ResourceManager.GetString("EQUIP_NOT_MATCHED_WITH_CUSTOMER", resourceCulture);
            }
        }
        
        public static string FILE_WAS_NOT_FOUND {
            get {
                return ResourceManager.GetString("FILE_WAS_NOT_FOUND", resourceCulture);
            }
        }
        
        public static string INSUFFICIENT_RIGHTS_ERROR_MSG {
            get {
                return ResourceManager.GetString("INSUFFICIENT_RIGHTS_ERROR_MSG", resourceCulture);
            }
        }
        
        public static string METERS_WERE_POSTED {
            get {
                return ResourceManager.GetString("METERS_WERE_POSTED", resourceCulture);
            }
        }
        
        public static string METER_READ_ENTRY_SUCCESS_MSG {
            get {
                return ResourceManager.GetString("METER_READ_ENTRY_SUCCESS_MSG", resourceCulture);
            }
        }
        
        public static string NOT_SET_UP_FOR_METER_READS_MSG {
            get {
                return ResourceManager.GetString("NOT_SET_UP_FOR_METER_READS_MSG", resourceCulture);
            }
        }
        
        public static string NO_METERS_WERE_POSTED {
            get {
                return ResourceManager.GetString("NO_METERS_WERE_POSTED", resourceCulture);
            }
        }
        
        public static string NO_RIGHTS_FOR_THIS_LOCATION {
            get {
                return ResourceManager.GetString("NO_RIGHTS_FOR_THIS_LOCATION", resourceCulture);
            }
        }
        
        public static string PASSWORDS_MUST_MATCH {
            get {
                return ResourceManager.GetString("PASSWORDS_MUST_MATCH", resourceCulture);
            }
        }
        
        public static string PASSWORDS_TOO_SHORT {
            get {
                return ResourceManager.GetString("PASSWORDS_TOO_SHORT", resourceCulture);
            }
        }
        
        public static string SALES_ORDER_ENTRY_SUCCESS_MSG {
            get {
                return ResourceManager.GetString("SALES_ORDER_ENTRY_SUCCESS_MSG", resourceCulture);
            }
        }
        
        public static string SERVICE_CALL_ENTRY_SUCCESS_MSG {
            get {
                return ResourceManager.GetString("SERVICE_CALL_ENTRY_SUCCESS_MSG", resourceCulture);
            }
        }
        
        public static string SYSTEM_NOT_ENABLED {
            get {
                return ResourceManager.GetString("SYSTEM_NOT_ENABLED", resourceCulture);
            }
        }
        
        public static string THERE_IS_A_PROBLEM_WITH_THE_ENTERED_METER_CONTACT_DEALER {
            get {
                return ResourceManager.GetString("THERE_IS_A_PROBLEM_WITH_THE_ENTERED_METER_CONTACT_DEALER", resourceCulture);
            }
        }
        
        public static string THERE_WAS_A_PROBLEM_CHANGING_YOUR_PASSWORD {
            get {
                return ResourceManager.GetString("THERE_WAS_A_PROBLEM_CHANGING_YOUR_PASSWORD", resourceCulture);
            }
        }
        
        public static string THE_EQUIPMENT_METER_DOES_NOT_ALLOW_THIS_MANY_DIGITS {
            get {
                return ResourceManager.GetString("THE_EQUIPMENT_METER_DOES_NOT_ALLOW_THIS_MANY_DIGITS", resourceCulture);
            }
        }
        
        public static string THE_INFORMATION_REFERENCED_IN_THE_SCANNED_CODE_DOES_NOT_MATCH {
            get {
                return ResourceManager.GetString("THE_INFORMATION_REFERENCED_IN_THE_SCANNED_CODE_DOES_NOT_MATCH", resourceCulture);
            }
        }
        
        public static string THE_METER_READING_DATE_PROVIDED_IS_IN_THE_FUTURE {
            get {
                return ResourceManager.GetString("THE_METER_READING_DATE_PROVIDED_IS_IN_THE_FUTURE", resourceCulture);
            }
        }
        
        public static string THE_SERVER_IS_UNAVAILABLE_AT_THIS_TIME {
            get {
                return ResourceManager.GetString("THE_SERVER_IS_UNAVAILABLE_AT_THIS_TIME", resourceCulture);
            }
        }
        
        public static string THIS_METER_READING_GREATER_THAN_EXISTING_FUTURE_READ {
            get {
                return ResourceManager.GetString("THIS_METER_READING_GREATER_THAN_EXISTING_FUTURE_READ", resourceCulture);
            }
        }
        
        public static string THIS_METER_READING_IS_A_REQUIRED_MEMBER_OF_A_METER_GROUP {
            get {
                return ResourceManager.GetString("THIS_METER_READING_IS_A_REQUIRED_MEMBER_OF_A_METER_GROUP", resourceCulture);
            }
        }
        
        public static string THIS_METER_READING_IS_NOT_VALID {
            get {
                return ResourceManager.GetString("THIS_METER_READING_IS_NOT_VALID", resourceCulture);
            }
        }
        
        public static string THIS_METER_READING_IS_UNREASONABLY_HIGH {
            get {
                return ResourceManager.GetString("THIS_METER_READING_IS_UNREASONABLY_HIGH", resourceCulture);
            }
        }
        
        public static string THIS_METER_READING_LESS_THAN_PREVIOUS_READ {
            get {
                return ResourceManager.GetString("THIS_METER_READING_LESS_THAN_PREVIOUS_READ", resourceCulture);
            }
        }
        
        public static string UNAUTHORIZED_ACCESS {
            get {
                return ResourceManager.GetString("UNAUTHORIZED_ACCESS", resourceCulture);
            }
        }
        
        public static string UNKNOWN_ERROR_MSG {
            get {
                return ResourceManager.GetString("UNKNOWN_ERROR_MSG", resourceCulture);
            }
        }
        
        public static string UNKNOWN_EXCEPTION_ERROR_MSG {
            get {
                return ResourceManager.GetString("UNKNOWN_EXCEPTION_ERROR_MSG", resourceCulture);
            }
        }
        
        public static string USERNAME_PASSWORD_INCORRECT_MSG {
            get {
                return ResourceManager.GetString("USERNAME_PASSWORD_INCORRECT_MSG", resourceCulture);
            }
        }
        
        public static string USER_NOT_CONNTECTED_TO_COMPANY {
            get {
                return ResourceManager.GetString("USER_NOT_CONNTECTED_TO_COMPANY", resourceCulture);
            }
        }
        
        public static string WE_COULD_NOT_VALIDATE_YOUR_ADDRESS_PLEASE_TRY_AGAIN_MSG {
            get {
                return ResourceManager.GetString("WE_COULD_NOT_VALIDATE_YOUR_ADDRESS_PLEASE_TRY_AGAIN_MSG", resourceCulture);
            }
        }
    }
}
