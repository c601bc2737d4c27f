using System.Web;
using DG.DB;



namespace DaltaVik.CustomerUI.Models
{
    public class Item
    {
        public int ItemID;
        public string ItemNumber = "";
        public string Unit = ""; //"Item UOM", not the XML "UOM"
        public string ItemDescription = "";
        public double Price;
        public int ContractID;
        public int EquipmentID;
        public string EquipmentNumber = "";
        public int Quantity;
        public int BillToID;
        public bool MatchCurrentBillToID;
        /// <summary>
        /// Unlike the string fields above, BillToName and BillToNumber have no initializer, so they
        /// stay null until set.
        /// </summary>
        public string BillToName;
        public string BillToNumber;
        public int TaxFlag; //"data_type_id", not TaxFlagID in Web_GetItemsByCategory or Web_SORelatedItemsForItem or Web_QuoteDetailItems
        public int TaxFlagID;
        public bool ShowYieldWarning;
    }
}
