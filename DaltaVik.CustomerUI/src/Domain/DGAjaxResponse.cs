/*
 * Result objects for AJAX calls: each carries a success flag and a message, and the subclasses add
 * a meter post's equipment details or a sales order's number and ship-to.
 */
namespace DaltaVik.CustomerUI.Domain
{
    public class DGAjaxResponse
    {
        public bool IsSuccess { get; set; }
        public string ResponseMessage { get; set; }
    }

    public class DGMeterResponse : DGAjaxResponse
    {
        public int EquipmentID { get; set; }
        public bool IsAllMissing { get; set; }
    }

    public class DGSalesOrderResponse : DGAjaxResponse
    {
        public int Index { get; set; }
        public string OrderNumber { get; set; }
        public string ShipToName { get; set; }
        public string ShipToNumber { get; set; }
    }
}
