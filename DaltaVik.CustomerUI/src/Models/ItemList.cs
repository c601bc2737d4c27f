/*
 * Loads orderable items and their currency for the customer found by a parts access check. Load
 * chooses a stored procedure by mode: all or one category, items related to a piece of equipment,
 * or quote lines. It reads the item rows, then reads a currency ID from the next result set, and
 * in equipment mode it reuses the same command to fill the ship-to fields. LoadBySearch reads rows
 * and currency the same way for a free-text search. Both methods append to Items rather than
 * replacing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DG.DB;
using DaltaVik.CustomerUI.Controllers;
using static Globals.Environment.Constants;
using DaltaVik.CustomerUI.Domain;



namespace DaltaVik.CustomerUI.Models
{
    public class ItemList
    {
        /// <summary>
        /// Selector values for Load's mode argument. The struct holds only constants.
        /// </summary>
        public struct Mode
        {
            public const int All = 1;
            public const int Category = 2;
            public const int Equipment = 3;
            public const int SalesOrder = 4;
        }

        public List<Item> Items = new List<Item>();
        public int CurrencyID { get; set; }
        public string Symbol { get; set; }
        public int MinorUnits { get; set; }

        //Equipment Shipto Customer fields
        public int ShipToID { get; set; }
        public string ShipToName { get; set; }
        public string ShipToNumber { get; set; }
        public string ShipToAddress { get; set; }
        public string ShipToCity { get; set; }
        public string ShipToState { get; set; }
        public string ShipToZip { get; set; }

        /// <summary>
        /// id is the category, equipment or quote ID depending on mode and is ignored for All. A
        /// cnt of 0 marks every loaded item as matching the session bill-to.
        /// </summary>
        public void Load(int mode = Mode.All, int id = 0, int cnt = 0)
        {
            int intCustomerID;
            int intMasterCustomerID;
            int intFeatures;
            if (!DGUtils.SimpleAccessCheck(enmRightsFeatures.Parts, out intCustomerID, out intMasterCustomerID, out intFeatures))
                return;

            Command cmd = new Command();

            switch (mode)
            {
                case Mode.All:
                case Mode.Category:
                    cmd.SetProcedure("Web_GetItemsByCategory");
                    // All and Category share one procedure and differ only in the filter: All
                    // sends 0 and Category sends id.
                    if (mode == Mode.All)
                        cmd.AddInt("@Filter", 0);
                    else
                        cmd.AddInt("@Filter", id);
                    break;
                case Mode.Equipment:
                    cmd.SetProcedure("Web_SORelatedItemsForItem");
                    cmd.AddInt("@EquipmentID", id);
                    break;
                case Mode.SalesOrder:
                    cmd.SetProcedure("Web_QuoteDetailItems");
                    cmd.AddInt("@QuoteID", id);
                    break;
            }
            // Added after the switch so every mode sends the customer ID.
            cmd.AddInt("@CustomerID", intCustomerID);
            Results rs;
            if (Connection.ExecuteCommandWithRs(cmd, out rs))
            {
                while (rs.HasMoreRecords())
                {
                    Item item = new Item();
                    item.ItemID = rs.NZFieldValueID("ItemID");
                    item.ItemNumber = rs.NZFieldValueString("Item");
                    // Quote lines carry a quantity instead of a unit of measure, so each item gets
                    // one or the other.
                    if (mode != Mode.SalesOrder)
                        item.Unit = rs.NZFieldValueString("UOM");
                    else
                        item.Quantity = rs.NZFieldValueInt("Quantity");
                    item.ItemDescription = rs.NZFieldValueString("ItemDescription");
                    item.Price = rs.NZFieldValueDouble("Price");
                    item.TaxFlag = rs.NZFieldValueInt("TaxFlag"); // Old way every client used the same data_type_id
                    item.TaxFlagID = rs.NZFieldValueInt("TaxFlagID"); //Every client can have its own TaxFlagID
                    // Only equipment mode reads the equipment, contract and bill-to columns. In
                    // the other modes BillToID stays 0.
                    if (mode == Mode.Equipment)
                    {
                        item.EquipmentID = rs.NZFieldValueID("EquipmentID");
                        item.ContractID = rs.NZFieldValueID("ContractID");
                        item.EquipmentNumber = rs.NZFieldValueString("EquipmentNumber");

                        item.BillToID = rs.NZFieldValueID("BillToID");
                        item.BillToNumber = rs.NZFieldValueString("BillToNumber");
                        item.BillToName = rs.NZFieldValueString("BillToName");
                    }
                    // With the next check, an item ends up not matching only when cnt > 0, the
                    // session bill-to is nonzero and the item's BillToID differs. Example: with
                    // session 15 and cnt 2, BillToID 15 gives true and 20 gives false. With
                    // session 0, every item gives true.
                    if (item.BillToID == SalesController.SessionBillToID || cnt == 0)
                    {
                        item.MatchCurrentBillToID = true;
                    }
                    if (SalesController.SessionBillToID == 0 && cnt > 0) //If the first item added had MatchCurrentBillToID set to false, it would cause the base check to fail on the client, so this fixes that
                    {
                        item.MatchCurrentBillToID = true;
                    }
                    Items.Add(item);
                    rs.MoveNext();
                }
                // The first row of the second result set, if there is one, supplies the currency.
                // Otherwise CurrencyID keeps its previous value.
                rs.NextResults();
                if (rs.HasMoreRecords())
                {
                    CurrencyID = rs.NZFieldValueInt("CurrencyID");
                }
                //Load the Equipment's ShipToCustomer
                if (mode == Mode.Equipment)
                {
                    // Parameters from the item query are cleared so the ship-to procedure gets
                    // only @EquipmentID. This runs only when the item query succeeded.
                    cmd.ClearParameters();
                    cmd.SetProcedure("einfo_Item_GetShipToForEquipment");
                    cmd.AddInt("@EquipmentID", id);
                    if (Connection.ExecuteCommandWithRs(cmd, out rs))
                    {
                        // The ship-to fields are read from the current record of the new result.
                        ShipToID = rs.NZFieldValueInt("CustomerID");
                        ShipToName = rs.NZFieldValueString("CustomerName");
                        ShipToNumber = rs.NZFieldValueString("CustomerNumber");
                        ShipToAddress = rs.NZFieldValueString("Address");
                        ShipToCity = rs.NZFieldValueString("City");
                        ShipToState = rs.NZFieldValueString("State");
                        ShipToZip = rs.NZFieldValueString("Zip");
                    }
                }
            }
        }
        /// <summary>
        /// Searches items by free text. Rows map like Load's default mode, without equipment or
        /// bill-to columns, and MatchCurrentBillToID is not set.
        /// </summary>
        public void LoadBySearch(string text)
        {
            int intCustomerID;
            int intMasterCustomerID;
            int intFeatures;

            // Without the parts right, Items is left as it was.
            if (!DGUtils.SimpleAccessCheck(enmRightsFeatures.Parts, out intCustomerID, out intMasterCustomerID, out intFeatures))
                return;

            Command cmd = new Command();

            cmd.SetProcedure("Web_FindItems");
            cmd.AddInt("@CustomerID", intCustomerID);
            cmd.AddString("@Filter", text);

            Results rs;
            if (Connection.ExecuteCommandWithRs(cmd, out rs))
            {
                while (rs.HasMoreRecords())
                {
                    Item item = new Item();
                    item.ItemID = rs.NZFieldValueID("ItemID");
                    item.ItemNumber = rs.NZFieldValueString("Item");
                    item.Unit = rs.NZFieldValueString("UOM");
                    item.ItemDescription = rs.NZFieldValueString("ItemDescription");
                    item.Price = rs.NZFieldValueDouble("Price");
                    item.TaxFlag = rs.NZFieldValueID("TaxFlag"); // Old way every client used the same data_type_id
                    item.TaxFlagID = rs.NZFieldValueID("TaxFlagID"); //Every client can have its own TaxFlagID
                    Items.Add(item);
                    rs.MoveNext();
                }
                // As in Load, the currency comes from the first row of the second result set, when
                // one exists.
                rs.NextResults();
                if (rs.HasMoreRecords())
                {
                    CurrencyID = rs.NZFieldValueInt("CurrencyID");
                }
            }
        }
    }
}
