/*
 * Holds sales-order data for the customer screens and fills it from stored procedures through the
 * DG.DB helpers. SalesOrderItemList, SalesOrderShipment, SalesOrderBillTo and SalesOrderCategories
 * each follow the same steps. They build an SQLString, run it, read rows with HasMoreRecords (and
 * MoveNext for lists), copy columns into plain model objects, and dispose the result set. Most
 * loaders first pass a rights feature to DGUtils.SimpleAccessCheck and return early when it fails,
 * loading nothing. SalesOrderItem serves as the row type for both order-detail lists and shipment
 * lines, so each loader fills only the fields its procedure returns.
 */
using DG.DB;
using DaltaVik.CustomerUI.Domain;
using Globals;
using System;
using System.Collections.Generic;

namespace DaltaVik.CustomerUI.Models
{
    /// <summary>
    /// One order or shipment line; which numeric fields carry data depends on the loader that built
    /// it, and the rest stay at zero.
    /// </summary>
    public class SalesOrderItem
    {
        public int SalesOrderID { get; set; }

        public int ItemID { get; set; }
        public string LineNumber { get; set; }

        public string ItemNumber { get; set; }
        public string SalesOrderNumber { get; set; }

        public DateTime SalesOrderDate { get; set; }

        public string ItemDescription { get; set; }
        public double Quantity { get; set; }
        /// <summary>
        /// Price shown for the line; RecalcItemPrice both sends it as the starting value and
        /// overwrites it with the recalculated one.
        /// </summary>
        public double DisplayPrice { get; set; }
        public double DisplayAmount { get; set; }
        public double BackOrdered { get; set; }
        public double Canceled { get; set; }

        public double Picked { get; set; }

        public double Shipped { get; set; }

        public int EquipmentID { get; set; }
        public string EquipmentNumber { get; set; }

        public int ContractID { get; set; }

        public int TaxFlag { get; set; }
        public int TaxFlagID { get; set; }

        public int Index { get; set; }

        public string PriceID { get; set; }

        public string ExtPriceID { get; set; }
        public int CurrencyID { get; set; }
        public string Symbol { get; set; }
        public int MinorUnits { get; set; }

        public string IsStocked { get; set; }
        public string SerialNumber { get; set; }
        public double Fulfilled { get; set; }
        public double Reversed { get; set; }

        /// <summary>
        /// The six string properties set here start empty rather than null; EquipmentNumber,
        /// PriceID, ExtPriceID and Symbol are left null.
        /// </summary>
        public SalesOrderItem()
        {
            LineNumber = "";
            ItemNumber = "";
            SalesOrderNumber = "";
            ItemDescription = "";
            IsStocked = "";
            SerialNumber = "";
        }
        /// <summary>
        /// Runs einfo_Sales_RecalcPrice and stores the returned price in DisplayPrice. The ItemID
        /// and Quantity arguments hide the properties of the same names, so the call uses the
        /// arguments rather than this line's own values.
        /// </summary>
        public void RecalcItemPrice(int ItemID, int Quantity)
        {
            Command Cmd = new Command();
            Cmd.SetProcedure("einfo_Sales_RecalcPrice");
            Cmd.AddInt("@ItemID", ItemID);
            Cmd.AddInt("@Quantity", Quantity);
            // The customer comes from the session here, whereas the list loaders use the customer
            // ID produced by the access check.
            Cmd.AddInt("@CustomerID", Globals.Environment.Session.CustomerID);
            // The out parameter is seeded with DisplayPrice cast to currency; after execution the
            // returned currency value is cast back to double and replaces DisplayPrice.
            Cmd.AddCurrency("@CalculatedPrice", (currency)DisplayPrice, Command.ParameterDirection.Out);
            Connection.ExecuteCommand(Cmd);

            DisplayPrice = (double)Cmd.ParameterCurrency("@CalculatedPrice");
        }

    }
    /// <summary>
    /// Builds one of five order-detail lists, chosen by a SalesOrderItemListMode value, for the
    /// customer resolved by the rights check.
    /// </summary>
    public class SalesOrderItemList
    {
        public string ListTitle = "";
        /// <summary>
        /// Stays Shipped30 until Load records the requested mode.
        /// </summary>
        public int Mode = SalesOrderItemListMode.Shipped30;

        public List<SalesOrderItem> Items = new List<SalesOrderItem>();

        public SalesOrderItemList() { }

        /// <summary>
        /// Items is appended to, not cleared, so each call adds that mode's rows to whatever the
        /// list already holds.
        /// </summary>
        public void Load(int mode)
        {
            // Mode is recorded before the rights check, so it shows the requested mode even when
            // the check fails and nothing is loaded.
            Mode = mode;
            int SimpleCheckCustomerID;
            int SimpleCheckMasterCustomerID;
            int SimpleCheckFeatures;

            // The configured order-type option goes through TrimStringToLength with a limit of 255
            // before it is bound as @OrderTypes.
            string OrderTypesFilter = Globals.Environment.TrimStringToLength(Globals.Configuration.GetOption("SaleOrdersAllowedShow"), 255);

            SQLString sqls = new SQLString();
            Globals.Environment.Constants.enmRightsFeatures rfSave = Globals.Environment.Constants.enmRightsFeatures.ERP_SalesOrders_SalesOrders;
            // On failure the method returns before any query and Items is untouched. On success
            // the customer ID from the check, not the session's, becomes @CustomerID.
            if (!DGUtils.SimpleAccessCheck(rfSave, out SimpleCheckCustomerID, out SimpleCheckMasterCustomerID, out SimpleCheckFeatures)) return;

            // Each mode maps to its own procedure; Canceled uses the Canceled30 variant and New
            // uses the All variant, all taking the same three parameters.
            switch (mode)
            {
                case SalesOrderItemListMode.Picked:
                    sqls.Append("EXEC einfo_Sales_GetOrderDetailList_Picked [@CustomerID], [@OrderTypes], [@IsMasterMode]");
                    break;
                case SalesOrderItemListMode.Shipped30:
                    sqls.Append("EXEC einfo_Sales_GetOrderDetailList_Shipped30 [@CustomerID], [@OrderTypes], [@IsMasterMode]");
                    break;
                case SalesOrderItemListMode.BackOrdered:
                    sqls.Append("EXEC einfo_Sales_GetOrderDetailList_BackOrdered [@CustomerID], [@OrderTypes], [@IsMasterMode]");
                    break;
                case SalesOrderItemListMode.Canceled:
                    sqls.Append("EXEC einfo_Sales_GetOrderDetailList_Canceled30 [@CustomerID], [@OrderTypes], [@IsMasterMode]");
                    break;
                case SalesOrderItemListMode.New:
                    sqls.Append("EXEC einfo_Sales_GetOrderDetailList_All [@CustomerID], [@OrderTypes], [@IsMasterMode]");
                    break;
            }
            // The parameters are bound after the statement text that names their placeholders.
            sqls.addInt("@CustomerID", SimpleCheckCustomerID);
            sqls.addString("@OrderTypes", OrderTypesFilter);
            sqls.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);

            DG.DB.Results rs;
            // Rows are read only when the call reports success.
            if (DG.DB.Connection.ExecuteSQLStringWithRs(sqls, out rs))
            {
                while (rs.HasMoreRecords())
                {
                    SalesOrderItem item = new SalesOrderItem();
                    item.SalesOrderID = rs.NZFieldValueID("SOID"); ;
                    item.SalesOrderNumber = rs.NZFieldValueString("SONumber");
                    item.SalesOrderDate = rs.NZFieldValueDateTime("SODate");
                    item.ItemDescription = rs.NZFieldValueString("ItemDescription");
                    item.Quantity = rs.NZFieldValueDouble("Quantity");
                    item.CurrencyID = rs.NZFieldValueInt("CurrencyID");
                    // Besides the shared columns, each mode reads only its own column. For
                    // example, in BackOrdered mode a row gets BackOrdered from Backordered while
                    // Picked, Shipped, Canceled, DisplayPrice and DisplayAmount remain 0.
                    switch (mode)
                    {
                        case SalesOrderItemListMode.New:
                            item.DisplayPrice = rs.NZFieldValueDouble("DisplayPrice");
                            item.DisplayAmount = rs.NZFieldValueDouble("DisplayAmount");
                            break;
                        case SalesOrderItemListMode.BackOrdered:
                            item.BackOrdered = rs.NZFieldValueDouble("Backordered");
                            break;
                        case SalesOrderItemListMode.Canceled:
                            item.Canceled = rs.NZFieldValueDouble("Canceled");
                            break;
                        case SalesOrderItemListMode.Picked:
                            // The Picked value comes from the column named Picketed.
                            item.Picked = rs.NZFieldValueDouble("Picketed");
                            break;
                        case SalesOrderItemListMode.Shipped30:
                            item.Shipped = rs.NZFieldValueDouble("Shipped");
                            break;
                    }

                    Items.Add(item);
                    rs.MoveNext();
                }
            }
            rs.Dispose();
        }
    }
    /// <summary>
    /// Summary figures kept as display strings, each starting empty.
    /// </summary>
    public class SalesOrdersSummaryValues
    {
        public string NewItems = "";
        public string PickedItems = "";
        public string ShippedItems = "";
        public string BackOrderedItems = "";
        public string CanceledItems = "";
        public string NewlySubmittedOrders = "";
        public string RecentOrders = "";
        public string AllOrders = "";
        public SalesOrdersSummaryValues() { }
    }
    /// <summary>
    /// Invoice header values; InvoiceDate and DueDate default to DateTime.MinValue until set.
    /// </summary>
    public class SalesOrderInvoice
    {
        public int InvoiceID = 0;
        public string InvoiceNumber = "";
        public DateTime InvoiceDate;
        public DateTime DueDate;
        public double Total;
        public int CurrencyID;
        public string PONumber = "";
        public SalesOrderInvoice() { }
    }
    /// <summary>
    /// One package of a shipment, filled by SalesOrderShipment.Load from the package-list
    /// procedure.
    /// </summary>
    public class ShipmentPackage
    {
        public int PackageID;
        public string Number = "";
        public DateTime Date;
        public DateTime DeliveryDate;
        public string ShipmentURL = "";
        public string TrackingNumber = "";
        public double Weight;
        public ShipmentPackage() { }
    }
    /// <summary>
    /// A shipment header together with its shipped lines and packages, loaded by Load from three
    /// procedures in turn.
    /// </summary>
    public class SalesOrderShipment
    {
        public int ShipmentID;
        public string ShipmentNumber = "";
        /// <summary>
        /// Load sets neither TrackingNumbers nor Total; tracking numbers are read per package into
        /// ShipmentPackage.TrackingNumber.
        /// </summary>
        public string TrackingNumbers = "";
        public string SalesOrderNumber = "";
        public string Customer = "";
        public DateTime ShipDate;
        public DateTime EstDeliveryDate;
        public DateTime DeliveryDate;
        public string ShipTo = "";
        public string Description = "";
        public string ShipMethod = "";
        public double Total;
        public int CurrencyID;
        public double Weight;
        /// <summary>
        /// Shipping is read from the Freight column and ShippingCost from FreightCost.
        /// </summary>
        public double Shipping;
        public double ShippingCost;


        public List<SalesOrderItem> Items = new List<SalesOrderItem>();
        public List<ShipmentPackage> Packages = new List<ShipmentPackage>();

        /// <summary>
        /// Loads the header, then items and packages if a second right allows it. Items and
        /// Packages are appended to, so each call adds rows to the existing lists.
        /// </summary>
        public void Load(int id)
        {
            // A non-positive id returns before ShipmentID is set, leaving every field at its
            // default.
            if (id <= 0) return;

            ShipmentID = id;

            int SimpleCheckCustomerID;
            int SimpleCheckMasterCustomerID;
            int SimpleCheckFeatures;
            Globals.Environment.Constants.enmRightsFeatures InvoiceRight = Globals.Environment.Constants.enmRightsFeatures.ERP_SalesOrders_SalesOrders;
            // If the order right is missing, the method returns with ShipmentID set but nothing
            // else loaded.
            if (!DGUtils.SimpleAccessCheck(InvoiceRight, out SimpleCheckCustomerID, out SimpleCheckMasterCustomerID, out SimpleCheckFeatures)) return;

            DG.DB.Results rs;
            SQLString sqls = new SQLString();
            sqls.Append("EXEC einfo_Sales_GetShipmentDetails [@ShipmentID]");
            sqls.addInt("@ShipmentID", this.ShipmentID);

            DG.DB.Connection.ExecuteSQLStringWithRs(sqls, out rs);
            // Only the first row is read; when none comes back the header fields keep their
            // defaults while items and packages may still load.
            if (rs.HasMoreRecords())
            {
                SalesOrderNumber = rs.NZFieldValueString("SONumber");
                Customer = rs.NZFieldValueString("CustomerName");
                ShipmentNumber = rs.NZFieldValueString("ShipmentNumber");
                Description = rs.NZFieldValueString("Description");
                ShipDate = rs.NZFieldValueDateTime("ShipDate");
                EstDeliveryDate = rs.NZFieldValueDateTime("EstDeliveryDate");
                DeliveryDate = rs.NZFieldValueDateTime("DeliveryDate");
                ShipTo = rs.NZFieldValueString("ShipToName");
                ShipMethod = rs.NZFieldValueString("ShipMethod");
                Shipping = rs.NZFieldValueDouble("Freight");
                ShippingCost = rs.NZFieldValueDouble("FreightCost");
                Weight = rs.NZFieldValueDouble("Weight");
                CurrencyID = rs.NZFieldValueInt("CurrencyID");
            }
            rs.Dispose();
            // The builder is reset before it is reused for the next procedure.
            sqls.Reset();

            Globals.Environment.Constants.enmRightsFeatures rfShipItems = Globals.Environment.Constants.enmRightsFeatures.ERP_SalesOrders_SalesOrders_ShipmentItems;
            // A narrower shipment-items right gates both lists; without it the header still loads
            // and Items and Packages stay empty.
            if (DGUtils.SimpleAccessCheck(rfShipItems, out SimpleCheckCustomerID, out SimpleCheckMasterCustomerID, out SimpleCheckFeatures))
            {
                sqls.Append("EXEC einfo_Sales_GetShipmentItems [@ShipmentID]");
                sqls.addInt("@ShipmentID", this.ShipmentID);

                DG.DB.Connection.ExecuteSQLStringWithRs(sqls, out rs);
                while (rs.HasMoreRecords())
                {
                    // A SalesOrderItem used as a shipment line: only item name, description, stock
                    // flag, serial number and the shipped, fulfilled and reversed counts are set.
                    SalesOrderItem it = new SalesOrderItem();
                    it.ItemNumber = rs.NZFieldValueString("ItemName");
                    it.ItemDescription = rs.NZFieldValueString("ShipmentDescription");
                    it.IsStocked = rs.NZFieldValueString("IsStocked");
                    it.SerialNumber = rs.NZFieldValueString("SerialNumber");
                    it.Shipped = rs.NZFieldValueDouble("ShippedCount");
                    it.Fulfilled = rs.NZFieldValueDouble("FulfilledCount");
                    it.Reversed = rs.NZFieldValueDouble("ReversedCount");

                    Items.Add(it);
                    rs.MoveNext();
                }
                rs.Dispose();
                sqls.Reset();

                // Packages are loaded under the same right as the items, with the builder reset
                // before this statement.
                sqls.Append("EXEC einfo_Sales_GetShipmentPackageList [@ShipmentID]");
                sqls.addInt("@ShipmentID", this.ShipmentID);

                DG.DB.Connection.ExecuteSQLStringWithRs(sqls, out rs);
                while (rs.HasMoreRecords())
                {
                    ShipmentPackage pkg = new ShipmentPackage();
                    pkg.PackageID = rs.NZFieldValueID("ShipmentPackageID"); ;
                    pkg.ShipmentURL = rs.NZFieldValueString("ShipmentURL");
                    pkg.Number = rs.NZFieldValueString("PackageNumber");
                    pkg.TrackingNumber = rs.NZFieldValueString("TrackingNumber");
                    pkg.Date = rs.NZFieldValueDateTime("PackageDate");
                    pkg.DeliveryDate = rs.NZFieldValueDateTime("DeliveryDate");
                    pkg.Weight = rs.NZFieldValueDouble("Weight");
                    Packages.Add(pkg);
                    rs.MoveNext();
                }
                rs.Dispose();
            }
        }
    }
    /// <summary>
    /// A ship-to address with its customer number and name; ShipToID starts at 0.
    /// </summary>
    public class SalesOrderShipTo
    {
        public int ShipToID = 0;
        public string ShipTo = "";
        public string Description = "";
        public string Attn = "";
        public string Address = "";
        public string City = "";
        public string State = "";
        public string Zip = "";
        public string Phone = "";
        public string CustomerNumber = "";
        public string CustomerName = "";
        public SalesOrderShipTo() { }
    }
    /// <summary>
    /// Bill-to address fields, all starting as empty strings.
    /// </summary>
    public class SalesOrderBillToInfo
    {
        public string BillCustomerNumber = "";
        public string Name = "";
        public string Attn = "";
        public string Address = "";
        public string City = "";
        public string State = "";
        public string Zip = "";
        public string Phone = "";
        public SalesOrderBillToInfo() { }
    }

    /// <summary>
    /// Wraps the bill-to details loaded for one customer.
    /// </summary>
    public class SalesOrderBillTo
    {
        public SalesOrderBillToInfo BillTo = new SalesOrderBillToInfo();

        /// <summary>
        /// Returns true only when the billing procedure returns a row; no rights check runs here,
        /// unlike the other loaders.
        /// </summary>
        public bool Load(int id)
        {
            // The id is stored on SalesController.SessionBillToID before the query runs, so it is
            // set even when no row comes back and Load returns false.
            Controllers.SalesController.SessionBillToID = id;

            bool isValid = false;
            SQLString sqls = new SQLString();
            sqls.Append("EXEC einfo_Sales_GetCustomerBillingInfo [@CustomerID]");
            sqls.addInt("@CustomerID", id);

            DG.DB.Results rs;
            DG.DB.Connection.ExecuteSQLStringWithRs(sqls, out rs);
            if (rs.HasMoreRecords())
            {
                // Attn and Phone are not read and stay empty strings.
                BillTo.BillCustomerNumber = rs.NZFieldValueString("BillCustomerNumber");
                BillTo.Name = rs.NZFieldValueString("BillTo");
                BillTo.Address = rs.NZFieldValueString("BillAddress");
                BillTo.City = rs.NZFieldValueString("BillCity");
                BillTo.State = rs.NZFieldValueString("BillState");
                // The zip is passed through DGUtils.FormatZip with its flag set to true before it
                // is stored.
                BillTo.Zip = DGUtils.FormatZip(rs.NZFieldValueString("BillZip"), true);
                isValid = true;
            }
            rs.Dispose();
            sqls.Reset();
            return isValid;
        }
    }

    public class SalesOrderCategory 
    {
        public int CategoryID = 0;
        public string Description = "";
        public SalesOrderCategory() { }
    }
    /// <summary>
    /// Item categories offered on sales orders, gated by the item-category right.
    /// </summary>
    public class SalesOrderCategories
    {
        public List<SalesOrderCategory> Categories = new List<SalesOrderCategory>();

        /// <summary>
        /// Returns the item-category rights check result alone; isValid never changes, so the
        /// method is true exactly when the check passes.
        /// </summary>
        public static bool ShowCategories()
        {
            bool isValid = true;

            int SimpleCheckCustomerID;
            int SimpleCheckMasterCustomerID;
            int SimpleCheckFeatures;

            if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.ERP_SalesOrders_SalesOrders_ItemCategory, out SimpleCheckCustomerID, out SimpleCheckMasterCustomerID, out SimpleCheckFeatures))
            {
                return false;
            }

            return isValid;
        }

        /// <summary>
        /// Uses the same right as ShowCategories and returns without querying when it fails.
        /// Categories is appended to, so each call adds every row the procedure returns.
        /// </summary>
        public void Load()
        {
            int SimpleCheckCustomerID;
            int SimpleCheckMasterCustomerID;
            int SimpleCheckFeatures;
            Globals.Environment.Constants.enmRightsFeatures rfItemCat = Globals.Environment.Constants.enmRightsFeatures.ERP_SalesOrders_SalesOrders_ItemCategory;
            if (!DGUtils.SimpleAccessCheck(rfItemCat, out SimpleCheckCustomerID, out SimpleCheckMasterCustomerID, out SimpleCheckFeatures)) return;

            SQLString sqls = new SQLString();
            sqls.Append("EXEC einfo_Sales_GetItemCategories");

            DG.DB.Results rs;
            DG.DB.Connection.ExecuteSQLStringWithRs(sqls, out rs);
            while (rs.HasMoreRecords())
            {
                SalesOrderCategory cat = new SalesOrderCategory();
                cat.CategoryID = rs.NZFieldValueID("CategoryID");
                cat.Description = rs.NZFieldValueString("Description");
                Categories.Add(cat);
                rs.MoveNext();
            }
            rs.Dispose();
        }
    }
}
