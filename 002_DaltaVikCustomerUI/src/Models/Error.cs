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
        public Error()
        {
            ErrorID = 0; 
            SeverityID = SystemSeverity.Informational;
        }
        private string GetSeverityTitle(int severityID)
        {
            switch (severityID)
            {
                case SystemSeverity.Informational :
                    
                    return ResStrings.INFO;
                case SystemSeverity.Success :
                    return ResStrings.SUCCESS;
                case SystemSeverity.Failure :
                    return ResStrings.WARNING;
                case SystemSeverity.Critical :
                    return ResStrings.CRITICAL;
                default :
                    return ResStrings.INFO;
            }
        }
        private string GetErrorMessage(int errID)
        {
            switch (errID)
            {
                case SystemErrors.UnAuthorizedAccess :
                    return ResErrors.UNAUTHORIZED_ACCESS; 
                case SystemErrors.UnKnownException :
                    return ResErrors.UNKNOWN_EXCEPTION_ERROR_MSG;
                case SystemErrors.InsufficientRight :
                    return ResErrors.INSUFFICIENT_RIGHTS_ERROR_MSG;
                case SystemErrors.SuccessfulServiceCallEntry :
                    return ResErrors.SERVICE_CALL_ENTRY_SUCCESS_MSG;
                case SystemErrors.SuccessfulMeterReadEntry :
                    return ResErrors.METER_READ_ENTRY_SUCCESS_MSG;
                case SystemErrors.SuccessSalesOrder :
                case 12 :
                    return ResErrors.SALES_ORDER_ENTRY_SUCCESS_MSG ;
                case SystemErrors.NotSetUpForMeterRead :
                    return ResErrors.NOT_SET_UP_FOR_METER_READS_MSG;
                case SystemErrors.EquipMentNotMatchedWithCustomer :
                    return ResErrors.EQUIP_NOT_MATCHED_WITH_CUSTOMER;
                case SystemErrors.EquipementRequestNotFound :
                    return ResErrors.EQUIPMENT_REQUEST_NOT_FOUND;
                case SystemErrors.FileNotFound :
                    return ResErrors.FILE_WAS_NOT_FOUND;
                case SystemErrors.ConttactParentNotFound :
                    return ResErrors.USER_NOT_CONNTECTED_TO_COMPANY;
                case SystemErrors.QRCodeMixUpError:
                    return ResErrors.THE_INFORMATION_REFERENCED_IN_THE_SCANNED_CODE_DOES_NOT_MATCH;
                default :
                    return ResErrors.UNKNOWN_ERROR_MSG;
            }
                    
        }
    }
}
