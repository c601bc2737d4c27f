/*
 * Pairs a numeric error code and severity with localized text for display. SeverityTitle and
 * Message are computed on every read by switching on the stored IDs and returning resource
 * strings. Nothing is cached, so changing ErrorID or SeverityID changes the text at once. Codes
 * that are not recognised fall back to generic resource strings instead of failing.
 */
using System.Web;
using System.Web.Mvc;
using DG.DB;
using DaltaVik.CustomerUI.Resources;
using DaltaVik.CustomerUI.Controllers;



namespace DaltaVik.CustomerUI.Models
{
    public class Error
    {
        public int ErrorID { get; set; }
        /*
            Informational = 0,
            Success = 1,
            Failure = 2,
            Critical = 3
         */
        public int SeverityID { get; set; }
        public string SeverityTitle 
        {
            get
            {
                return GetSeverityTitle(SeverityID);
            }
        }
        public string Message
        {
            get
            {
                return GetErrorMessage(ErrorID);
            }
        }
        public string LoggedInUser { get; set; }
        /// <summary>
        /// A new Error starts with code 0 and informational severity. Code 0 gets the generic
        /// unknown-error text unless some ErrorCodes constant equals 0.
        /// </summary>
        public Error()
        {
            ErrorID = 0; 
            SeverityID = SeverityCodes.Info;
        }
        /// <summary>
        /// Any value outside the four listed severity codes gets the same informational title as
        /// Info.
        /// </summary>
        private string GetSeverityTitle(int severityID)
        {
            switch (severityID)
            {
                case SeverityCodes.Info :
                    
                    return ResStrings.INFO;
                case SeverityCodes.OK :
                    return ResStrings.SUCCESS;
                case SeverityCodes.Warning :
                    return ResStrings.WARNING;
                case SeverityCodes.Critical :
                    return ResStrings.CRITICAL;
                default :
                    return ResStrings.INFO;
            }
        }
        /// <summary>
        /// Each listed ErrorCodes constant maps to one resource message, and any other value
        /// returns the generic unknown-error message.
        /// </summary>
        private string GetErrorMessage(int errID)
        {
            switch (errID)
            {
                case ErrorCodes.UnauthorizedAccess :
                    return ResErrors.UNAUTHORIZED_ACCESS; 
                case ErrorCodes.UnknownException :
                    return ResErrors.UNKNOWN_EXCEPTION_ERROR_MSG;
                case ErrorCodes.InsufficientRights :
                    return ResErrors.INSUFFICIENT_RIGHTS_ERROR_MSG;
                case ErrorCodes.ServiceCallEntrySuccessful :
                    return ResErrors.SERVICE_CALL_ENTRY_SUCCESS_MSG;
                case ErrorCodes.MeterReadEntrySuccessful :
                    return ResErrors.METER_READ_ENTRY_SUCCESS_MSG;
                case ErrorCodes.SalesOrderEntrySuccessful :
                // Both sales order outcomes show the same success text, so the
                // some-items-will-be-reviewed case has no message of its own.
                case ErrorCodes.SalesOrderEntrySuccessfulSomeItemsWillBeReviewed :
                    return ResErrors.SALES_ORDER_ENTRY_SUCCESS_MSG ;
                case ErrorCodes.NotSetUpForMeterReads :
                    return ResErrors.NOT_SET_UP_FOR_METER_READS_MSG;
                case ErrorCodes.EquipNotMatchedWithCustomer :
                    return ResErrors.EQUIP_NOT_MATCHED_WITH_CUSTOMER;
                case ErrorCodes.EquipmentRequestNotFound :
                    return ResErrors.EQUIPMENT_REQUEST_NOT_FOUND;
                case ErrorCodes.FileWasNotFound :
                    return ResErrors.FILE_WAS_NOT_FOUND;
                case ErrorCodes.UserNotConnectedToCompany :
                    return ResErrors.USER_NOT_CONNTECTED_TO_COMPANY;
                case ErrorCodes.TheInformationReferencedInTheScannedCodeDoesNotMatch:
                    return ResErrors.THE_INFORMATION_REFERENCED_IN_THE_SCANNED_CODE_DOES_NOT_MATCH;
                default :
                    return ResErrors.UNKNOWN_ERROR_MSG;
            }
                    
        }
    }
}
