/*
 * Represents one sales order or quote in the customer portal. It checks whether the signed-in
 * customer may see a given order or quote, loads one in full or prepares a blank new one, and
 * saves a new one as a quote. Each public instance method except the pure email helper starts with
 * DGUtils.SimpleAccessCheck on the sales-order right, which also yields the customer ID passed to
 * every query. Load reads header, items and footer in that order, reusing one SQLString and one
 * Results by disposing and resetting between calls, and adds shipments and invoices only for
 * orders. Save writes the quote inside a transaction, posts it outside that transaction, then
 * sends a notification email whose failure is only logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DG.DB;
using DaltaVik.CustomerUI.Domain;
using DaltaVik.CustomerUI.Controllers;

namespace DaltaVik.CustomerUI.Models
{
    /// <summary>
    /// Serves both orders and quotes: when loaded as a quote or listed as one, SalesOrderID and
    /// SalesOrderNumber hold the quote ID and quote number.
    /// </summary>
    public class SalesOrder
    {
        #region Public Interface

        /// <summary>
        /// Load treats a value of zero or less as a request for a blank new order and never queries
        /// for it.
        /// </summary>
        public int SalesOrderID { get; set; }

        public string SalesOrderNumber { get; set; }

        public DateTime SalesOrderDate { get; set; }

        public string SalesPerson { get; set; }

        public int ShipToID { get; set; }

        public string ShipToCustomerNumber { get; set; }

        public string ShipToName { get; set; }

        public string ShipToAddress { get; set; }

        public string ShipToCity { get; set; }

        public string ShipToState { get; set; }

        public string ShipToZip { get; set; }

        public string CustomerNumber { get; set; }

        public int? CustomerID { get; set; }

        public string MailToName { get; set; }

        public string MailToAddress { get; set; }

        public string MailToCity { get; set; }

        public string MailToState { get; set; }
        
        public string MailToZip { get; set; }

        public string PONumber { get; set; }

        public string Description { get; set; }

        public string Terms { get; set; }

        public DateTime DueDate { get; set; }

        public string ShipMethod { get; set; }

        public string ShipToAttn { get; set; }

        public string OrderedByEmail { get; set; }

        public string Remarks { get; set; }

        public double Freight { get; set; }

        public double Tax { get; set; }

        public double SubTotal { get; set; }

        public double SalesOrderTotal { get; set; }

        /// <summary>
        /// Set by Load from einfo.Sales.GetRequirePONum before it branches, so it is filled for
        /// both blank and existing orders.
        /// </summary>
        public bool PORequired { get; set; }

        /// <summary>
        /// Filled only on the blank-order path of Load.
        /// </summary>
        public string BlanketPO { get; set; }

        /// <summary>
        /// Taken from the footer row in Load; each item, shipment and invoice also carries its own
        /// CurrencyID from its own row.
        /// </summary>
        public int CurrencyID { get; set; }
        
        public string Symbol { get; set; }
        
        public int MinorUnits { get; set; }
        
        /// <summary>
        /// Holds the mode passed to SalesOrderList.Load(int, string) for listed rows; it stays 0
        /// otherwise. CanAccessQuote takes the same kind of value to choose its filter.
        /// </summary>
        public int Mode { get; set; }

        public List<SalesOrderItem> Items { get; set; }

        public List<SalesOrderShipment> Shipments { get; set; }

        public List<SalesOrderInvoice> Invoices { get; set; }

        /// <summary>
        /// Pick list of ship-to addresses; filled only by LoadShipTos, which appends to it.
        /// </summary>
        public List<SalesOrderShipTo> ShipTos { get; set; }

        /// <summary>
        /// Filled only when Load prepares a blank order.
        /// </summary>
        public UserList Contacts { get; set; }

        /// <summary>
        /// Strings start as empty strings and collections as empty lists, so Load, Save and readers
        /// never meet null on a fresh instance.
        /// </summary>
        public SalesOrder()
        {
            this.SalesOrderNumber = "";
            this.SalesPerson = "";
            this.ShipToCustomerNumber = "";
            this.ShipToName = "";
            this.ShipToAddress = "";
            this.ShipToCity = "";
            this.ShipToState = "";
            this.ShipToZip = "";
            this.CustomerNumber = "";
            this.MailToName = "";
            this.MailToAddress = "";
            this.MailToCity = "";
            this.MailToState = "";
            this.MailToZip = "";
            this.PONumber = "";
            this.Description = "";
            this.Terms = "";
            this.ShipMethod = "";
            this.ShipToAttn = "";
            this.OrderedByEmail = "";
            this.Remarks = "";
            this.Items = new List<SalesOrderItem>();
            this.Shipments = new List<SalesOrderShipment>();
            this.Invoices = new List<SalesOrderInvoice>();
            this.ShipTos = new List<SalesOrderShipTo>();
            this.Contacts = new UserList();
            // Side effect on a static: each construction sets SalesController.SessionBillToID to
            // 0. This includes every row that SalesOrderList builds, so listing orders also resets
            // that value.
            SalesController.SessionBillToID = 0;
        }

        /// <summary>
        /// Returns true when the rights check passes and the query call reports success. bReturn
        /// takes the value that ExecuteSQLStringWithRs returns; the returned rows are not read
        /// here.
        /// </summary>
        public bool CanAccessSalesOrder(int iIDToCheck)
        {
            bool bReturn = false;

            int iCustomerID = 0;
            int iMasterCustomerID = 0;
            int iFeatures = 0;

            // Do a simple rights check to start.
            if ( DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.recARSalesOrders, out iCustomerID, out iMasterCustomerID, out iFeatures) )
            {
                // Comma-separated order-type IDs from configuration, cut to 255 characters to fit
                // the parameter.
                string orderTypes = Globals.Environment.TrimStringToLength(Globals.Configuration.GetOption("SaleOrdersAllowedShow"), 255);

                SQLString sql = new SQLString();

                // An order is visible only when its customer is among those that
                // ARCustomersRelated returns for the session customer and master-mode flag. It is
                // also hidden when its bill-to customer has HideBillToOrdersEinfo set, unless the
                // order's customer is the bill-to itself. A null @OrderTypes drops the type
                // filter.
                sql.Append(
                    @"
SELECT 
    SOO.SOID QuoteID 
FROM SOOrders SOO 
    INNER JOIN ARCustomers btc 
        ON btc.CustomerID = SOO.BillToID 
WHERE 
        (btc.HideBillToOrdersEinfo = 0 OR SOO.CustomerID = SOO.BillToID) 
        AND SOO.CustomerID IN (SELECT CustomerID FROM dbo.ARCustomersRelated([@CustomerID], [@IsMasterMode]))
        AND ([@OrderTypes] IS NULL OR SOO.OrderTypeID IN (SELECT Value FROM SplitToInt([@OrderTypes], ',')))
		AND (SOO.SOID = [@OrderID])

");
                sql.addInt("@CustomerID", iCustomerID);
                sql.addString("@OrderTypes", orderTypes);
                sql.addInt("@OrderID", iIDToCheck);
                sql.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);

                Results results;
                // The Results set is opened but not inspected.
                bReturn   = Connection.ExecuteSQLStringWithRs(sql, out results);
            }

            return bReturn;
        }
        /// <summary>
        /// Mirrors CanAccessSalesOrder for the SOQuotes table, with no order-type filter. The mode
        /// argument selects which quotes count as reachable.
        /// </summary>
        public bool CanAccessQuote(int iQuoteID, int mode)
        {
            bool bReturn = false;

            int iCustomerID = 0;
            int iMasterCustomerID = 0;
            int iFeatures = 0;

            if (DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.recARSalesOrders, out iCustomerID, out iMasterCustomerID, out iFeatures))
            {
                SQLString sql = new SQLString();
                // In any mode other than QuotesNew, only quotes with OriginationID 1 match. In
                // QuotesNew, quotes with any other OriginationID match, and so do OriginationID 1
                // quotes whose TurnedIntoOrder is 0.
                if (mode != SalesOrderListMode.QuotesNew)
                {
                    sql.Append(
                    @"
SELECT 
    SOQ.QuoteID 
FROM SOQuotes SOQ
    INNER JOIN ARCustomers btc ON btc.CustomerID = SOQ.BillToID
WHERE 
    (btc.HideBillToOrdersEinfo = 0 OR SOQ.CustomerID = SOQ.BillToID)
    AND SOQ.CustomerID IN (SELECT CustomerID FROM dbo.ARCustomersRelated([@CustomerID], [@IsMasterMode]))
    AND SOQ.OriginationID = 1 
	AND SOQ.QuoteID = [@QuoteID]

");
                }
                else
                {
                    sql.Append(
                    @"
SELECT 
    SOQ.QuoteID 
FROM SOQuotes SOQ
    INNER JOIN ARCustomers btc ON btc.CustomerID = SOQ.BillToID
WHERE 
    (btc.HideBillToOrdersEinfo = 0 OR SOQ.CustomerID = SOQ.BillToID)
    AND SOQ.CustomerID IN (SELECT CustomerID FROM dbo.ARCustomersRelated([@CustomerID], [@IsMasterMode]))
    AND (OriginationID != 1 OR (OriginationID = 1 AND TurnedIntoOrder = 0)) 
	AND SOQ.QuoteID = [@QuoteID]

");
                }
                sql.addInt("@CustomerID", iCustomerID);
                sql.addInt("@QuoteID", iQuoteID);
                sql.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);

                Results results;
                bReturn = Connection.ExecuteSQLStringWithRs(sql, out results);
            }

            return bReturn;
        }

        /// <summary>
        /// Fills this instance either as a blank new order (id &lt;= 0) or from the database as an
        /// order or, with isQuote, a quote. Existing records are read in a fixed sequence: header,
        /// items, footer, then shipments and invoices for orders only. Each step appends to the
        /// lists without clearing them, so the method is meant for a fresh instance.
        /// </summary>
        public void Load(int id, bool isQuote=false)
        {
            int iCustomerID = 0;
            int iMasterCustomerID   = 0;
            int iFeatures    = 0;

            // Unlike the other methods, which return quietly, this one throws when rights are
            // missing. It also throws in master mode when the AllowMasterModeSalesOrderCreation
            // option is exactly "0".
            if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.recARSalesOrders, out iCustomerID, out iMasterCustomerID, out iFeatures)
             || (Globals.Environment.Session.IsMasterMode && Globals.Configuration.GetOption("AllowMasterModeSalesOrderCreation") == "0"))
            {
                throw new ApplicationException("Insufficient rights");
            }

            this.PORequired = einfo.Sales.GetRequirePONum();

            // load an empty one
            if (id <= 0)
            {
                // Blank order: the current contact and its location supply the defaults, and the
                // contact list for the session customer is loaded.
                User c = new User();
                c.Load(Globals.Environment.Session.ContactID);
                c.LoadUserLocation();
                this.Contacts.LoadContactsForCustomer(Globals.Environment.Session.CustomerID, Globals.Environment.Session.ContactID);

                // ShipToID comes from Session.CustomerID, while the mail-to lookup below uses
                // iCustomerID from the rights check.
                this.ShipToID             = Globals.Environment.Session.CustomerID;
                this.ShipToCustomerNumber = c.CustomerNumber;
                this.ShipToName           = c.Customer;
                this.ShipToAddress        = c.LocationAddress;
                this.ShipToCity           = c.LocationCity;
                this.ShipToState          = c.LocationState;
                this.ShipToZip            = DGUtils.FormatZip(c.LocationZip, true);

                // set it based on customer default billto record
                if (!this.LoadMailToInfo(iCustomerID))
                {
                    // Fallback when no billing row exists: the mail-to block copies the contact's
                    // own customer and location, just as the ship-to block does.
                    this.CustomerNumber       = c.CustomerNumber;
                    this.MailToName           = c.Customer;
                    this.MailToAddress        = c.LocationAddress;
                    this.MailToCity           = c.LocationCity;
                    this.MailToState          = c.LocationState;
                    this.MailToZip            = DGUtils.FormatZip(c.LocationZip, true);
                }
                
                this.OrderedByEmail                = c.Email;
                this.ShipToAttn           = c.FullName;

                this.BlanketPO = einfo.Sales.GetBlanketPO();

                // The ship-to pick list is filled and the method returns, so no header, item or
                // footer query runs for a blank order.
                this.LoadShipTos();
                return;
            }

            this.SalesOrderID = id;

            if (this.SalesOrderID > 0)
            {
                Results results;
                SQLString sql = new SQLString();

                // Header
                if (isQuote)
                {
                    // Quote and order variants take the same three arguments in the same order;
                    // only the ID parameter name differs.
                    sql.Append("EXEC einfo_Sales_GetQuoteDetailHeader [@CustomerID], [@QuoteID], [@IsMasterMode]");
                    sql.addInt("@QuoteID", this.SalesOrderID);
                }
                else
                {
                    sql.Append("EXEC einfo_Sales_GetOrderDetailHeader [@CustomerID], [@OrderID], [@IsMasterMode]");
                    sql.addInt("@OrderID", this.SalesOrderID);
                }

                sql.addInt("@CustomerID", iCustomerID);
                sql.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);

                // If no header row comes back, the header fields keep their empty defaults and the
                // later queries still run.
                Connection.ExecuteSQLStringWithRs(sql, out results);

                if (results.HasMoreRecords())
                {
                    this.SalesOrderNumber     = results.NZFieldValueString("SONumber");
                    this.SalesOrderDate       = results.NZFieldValueDateTime("SODate");
                    this.SalesPerson          = results.NZFieldValueString("PrefFullName");
                    this.ShipToCustomerNumber = results.NZFieldValueString("ShipToCustomerNumber");
                    this.ShipToName           = results.NZFieldValueString("ShipToName");
                    this.ShipToAddress        = results.NZFieldValueString("ShipToAddress");
                    this.ShipToCity           = results.NZFieldValueString("ShipToCity");
                    this.ShipToState          = results.NZFieldValueString("ShipToState");
                    this.ShipToZip            = DGUtils.FormatZip(results.NZFieldValueString("ShipToZip"), true);
                    this.CustomerNumber       = results.NZFieldValueString("CustomerNumber");
                    this.MailToName           = results.NZFieldValueString("MailToName");
                    this.MailToAddress        = results.NZFieldValueString("MailToAddress");
                    this.MailToCity           = results.NZFieldValueString("MailToCity");
                    this.MailToState          = results.NZFieldValueString("MailToState");
                    this.MailToZip            = DGUtils.FormatZip(results.NZFieldValueString("MailToZip"), true);
                    this.PONumber             = results.NZFieldValueString("PONumber");
                    this.Terms                = results.NZFieldValueString("Terms");
                    this.DueDate              = results.NZFieldValueDateTime("SODueDate");
                    this.ShipMethod           = results.NZFieldValueString("ShipMethod");
                    this.ShipToAttn           = results.NZFieldValueString("ShipToAttn");
                }

                // The result set is disposed and the SQL text and parameters are cleared before
                // the same objects are reused for the next procedure.
                results.Dispose();
                sql.Reset();

                // Items
                if (isQuote)
                {
                    sql.Append("EXEC einfo_Sales_GetQuoteDetailItems [@CustomerID], [@QuoteID], [@IsMasterMode]");
                    sql.addInt("@QuoteID", this.SalesOrderID);
                }
                else
                {
                    sql.Append("EXEC einfo_Sales_GetOrderDetailItems [@CustomerID], [@OrderID], [@IsMasterMode]");
                    sql.addInt("@OrderID", this.SalesOrderID);
                }

                sql.addInt("@CustomerID", iCustomerID);
                sql.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);

                Connection.ExecuteSQLStringWithRs(sql, out results);

                // The loop reads one item per row and advances with MoveNext; an empty result
                // leaves Items unchanged.
                while (results.HasMoreRecords())
                {
                    SalesOrderItem item = new SalesOrderItem();

                    item.ItemID       = results.NZFieldValueInt("ItemID");
                    item.LineNumber   = results.NZFieldValueString("LineNumber");
                    item.ItemNumber   = results.NZFieldValueString("ItemNumber");
                    item.ItemDescription  = results.NZFieldValueString("ItemDescription");
                    item.EquipmentNumber  = results.NZFieldValueString("EquipmentNumber");
                    item.Quantity     = results.NZFieldValueDouble("Quantity");
                    item.DisplayPrice = results.NZFieldValueDouble("DisplayPrice");
                    item.DisplayAmount= results.NZFieldValueDouble("DisplayTotal");
                    item.CurrencyID   = results.NZFieldValueInt("CurrencyID");

                    // Fulfilment quantities exist only for orders, so quote items keep 0 in these
                    // four fields. Picked is read from the column named "Picketed".
                    if (!isQuote)
                    {
                        item.BackOrdered  = results.NZFieldValueDouble("BackOrdered");
                        item.Picked       = results.NZFieldValueDouble("Picketed");
                        item.Shipped      = results.NZFieldValueDouble("Shipped");
                        item.Canceled     = results.NZFieldValueDouble("Canceled");
                    }

                    this.Items.Add(item);
                    results.MoveNext();
                }

                results.Dispose();
                sql.Reset();

                // Footer
                if (isQuote)
                {
                    sql.Append("EXEC einfo_Sales_GetQuoteDetailFooter [@CustomerID], [@QuoteID], [@IsMasterMode]");
                    sql.addInt("@QuoteID", this.SalesOrderID);
                }
                else
                {
                    sql.Append("EXEC einfo_Sales_GetOrderDetailFooter [@CustomerID], [@OrderID], [@IsMasterMode]");
                    sql.addInt("@OrderID", this.SalesOrderID);
                }

                sql.addInt("@CustomerID", iCustomerID);
                sql.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);

                Connection.ExecuteSQLStringWithRs(sql, out results);

                // Only the first footer row is read; if there is none, totals stay 0 and
                // CurrencyID keeps its previous value.
                if (results.HasMoreRecords())
                {
                    this.Remarks              = results.NZFieldValueString("Remarks");
                    this.Freight              = results.NZFieldValueDouble("OrderFreight");
                    this.Tax                  = results.NZFieldValueDouble("OrderTax");
                    this.SalesOrderTotal      = results.NZFieldValueDouble("OrderTotal");
                    this.SubTotal             = results.NZFieldValueDouble("SubTotal");
                    this.CurrencyID           = results.NZFieldValueInt("CurrencyID");
                }
                
                // Shipments and invoices apply only to orders; for a quote, the footer result set
                // is the one disposed at the end.
                if (!isQuote)
                {
                    results.Dispose();
                    sql.Reset();

                    // Shipments
                    sql.Append("EXEC einfo_Sales_GetShipmentList [@OrderID]");
                    sql.addInt("@OrderID", this.SalesOrderID);

                    Connection.ExecuteSQLStringWithRs(sql, out results);

                    while (results.HasMoreRecords())
                    {
                        SalesOrderShipment s = new SalesOrderShipment();

                        s.ShipmentID      = results.NZFieldValueID("ShipmentID");
                        s.ShipmentNumber  = results.NZFieldValueString("ShipmentNumber");
                        s.ShipDate        = results.NZFieldValueDateTime("ShipDate");
                        s.DeliveryDate    = results.NZFieldValueDateTime("DeliveryDate");
                        s.TrackingNumbers = results.NZFieldValueString("TrackingNumbers");
                        s.Total           = results.NZFieldValueDouble("Total");
                        s.CurrencyID      = results.NZFieldValueInt("CurrencyID");

                        this.Shipments.Add(s);
                        results.MoveNext();
                    }

                    results.Dispose();
                    sql.Reset();

                    // Invoices
                    if (DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.recARInvoices, out iCustomerID, out iMasterCustomerID, out iFeatures))
                    {
                        // This block runs only when the customer also holds the invoice right.
                        // That second check reassigns iCustomerID and the other out values, but
                        // this procedure takes only the order ID.
                        sql.Append("EXEC einfo_Sales_GetInvoiceList [@OrderID]");
                        sql.addInt("@OrderID", this.SalesOrderID);

                        Connection.ExecuteSQLStringWithRs(sql, out results);

                        while (results.HasMoreRecords())
                        {
                            SalesOrderInvoice i = new SalesOrderInvoice();

                            i.InvoiceID     = results.NZFieldValueID("InvoiceID");
                            i.InvoiceNumber = results.NZFieldValueString("InvoiceNumber");
                            i.InvoiceDate   = results.NZFieldValueDateTime("InvoiceDate");
                            i.DueDate       = results.NZFieldValueDateTime("DueDate");
                            i.PONumber      = results.NZFieldValueString("PONumber");
                            i.Total         = results.NZFieldValueDouble("InvoiceTotal");
                            i.CurrencyID    = results.NZFieldValueInt("CurrencyID");

                            this.Invoices.Add(i);
                            results.MoveNext();
                        }
                    }
                }
                // Disposes whichever result set was opened last: footer, shipments or invoices.
                results.Dispose();
            }
        }

        /// <summary>
        /// Fills the mail-to block from the customer's billing record and returns true when a row
        /// exists. It returns false, leaving the fields untouched, when none does.
        /// </summary>
        private bool LoadMailToInfo(int iCustomerID)
        {
            bool bReturn = false;

            SQLString sql = new SQLString();

            sql.Append("EXEC einfo_Sales_GetCustomerBillingInfo [@CustomerID]");
            sql.addInt("@CustomerID", iCustomerID);

            Results results;

            Connection.ExecuteSQLStringWithRs(sql, out results);

            if (results.HasMoreRecords())
            {
                this.CustomerNumber      = results.NZFieldValueString("BillCustomerNumber");
                this.MailToName          = results.NZFieldValueString("BillTo");
                this.MailToAddress       = results.NZFieldValueString("BillAddress");
                this.MailToCity          = results.NZFieldValueString("BillCity");
                this.MailToState         = results.NZFieldValueString("BillState");
                this.MailToZip           = DGUtils.FormatZip(results.NZFieldValueString("BillZip"), true);
                bReturn = true;
            }

            results.Dispose();
            sql.Reset();

            return bReturn;
        }

        /// <summary>
        /// Appends the customer's ship-to pick list to ShipTos; calling it twice adds the rows
        /// twice. It returns silently, with ShipTos unchanged, when rights are missing or the query
        /// call fails.
        /// </summary>
        public void LoadShipTos()
        {
            int iCustomerID = 0;
            int iMasterCustomerID   = 0;
            int iFeatures    = 0;

            if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.recARSalesOrders, out iCustomerID, out iMasterCustomerID, out iFeatures))
                return;

            SQLString sql = new SQLString();
            sql.Append("EXEC einfo_Sales_GetShipToPickList [@CustomerID]");
            sql.addInt("@CustomerID", iCustomerID);
            Results results;

            if (Connection.ExecuteSQLStringWithRs(sql, out results))
            {
                while (results.HasMoreRecords())
                {
                    SalesOrderShipTo shipTo = new SalesOrderShipTo();

                    shipTo.ShipToID           = results.NZFieldValueID("ShipToID");
                    shipTo.ShipTo             = results.NZFieldValueString("ShipTo");
                    shipTo.Description        = results.NZFieldValueString("Description");
                    shipTo.Attn               = results.NZFieldValueString("Attn");
                    shipTo.Address            = results.NZFieldValueString("Address");
                    shipTo.City               = results.NZFieldValueString("City");
                    shipTo.State              = results.NZFieldValueString("State");
                    shipTo.Zip                = DGUtils.FormatZip(results.NZFieldValueString("Zip"), true);
                    shipTo.Phone              = DGUtils.FormatPhone(results.NZFieldValueString("Phone1"), true);
                    shipTo.CustomerNumber     = results.NZFieldValueString("CustomerNumber");
                    shipTo.CustomerName       = results.NZFieldValueString("CustomerName");

                    this.ShipTos.Add(shipTo);

                    results.MoveNext();
                }
            }
        }

        /// <summary>
        /// Creates a quote from the current header and Items and returns its generated quote
        /// number, or an empty string when rights are missing. The steps run in a fixed order: the
        /// header and detail lines inside one transaction, then SO_PostQuote after commit, then the
        /// notification email. An exception before commit rolls back and rethrows. An exception
        /// from SO_PostQuote propagates with the quote already committed. An email failure is
        /// logged and swallowed.
        /// </summary>
        public string Save()
        {
            int iCustomerID=0, iMasterCustomerID=0, iFeatures=0;
            double dTotal = 0;
            int iQuoteID = 0;
            // The local Description builds the plain-text item table for the email. The property
            // this.Description is sent separately as the quote description and as the email
            // comments.
            string sQuoteNumber = "", Description = "";
            string sCustomerName = "", sCustomerAddress="", sCustomerCityStateZip="";

            if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.recARSalesOrders, out iCustomerID, out iMasterCustomerID, out iFeatures))
                return "";

            const string transName = "SaveNewSalesOrder";

            try
            {
                // Create quote header
                Connection.BeginTrans(transName);

                Command cmdQuote = new Command();

                cmdQuote.SetProcedure("Web_CreateQuote");
                cmdQuote.AddInt("@CustomerID", iCustomerID);
                // Bill-to and mail-to both take the rights-check customer ID, not any value held
                // on this instance.
                cmdQuote.AddInt("@BillToID", iCustomerID);
                cmdQuote.AddString("@Description", string.IsNullOrEmpty(this.Description) ? "" : this.Description);
                cmdQuote.AddString("@PONumber", string.IsNullOrEmpty(this.PONumber) ? "" : this.PONumber);
                cmdQuote.AddInt("@MailToID", iCustomerID);
                cmdQuote.AddInt("@ShipToID", this.ShipToID);
                cmdQuote.AddString("@ShipToATTN", string.IsNullOrEmpty(this.ShipToAttn) ? "" : this.ShipToAttn);
                cmdQuote.AddString("@EMail", string.IsNullOrEmpty(this.OrderedByEmail) ? "" : this.OrderedByEmail);
                // The output parameters return the new quote's ID, its number and the customer's
                // name and address. The string sizes set how many characters each output can hold.
                cmdQuote.AddInt("@QuoteID", 0, Command.ParameterDirection.Output);
                cmdQuote.AddString("@CustomerName", string.Empty, 50, Command.ParameterDirection.Output);
                cmdQuote.AddString("@CustomerAddress", string.Empty, 60, Command.ParameterDirection.Output);
                cmdQuote.AddString("@CustomerCity", string.Empty, 30, Command.ParameterDirection.Output);
                cmdQuote.AddString("@CustomerState", string.Empty, 15, Command.ParameterDirection.Output);
                cmdQuote.AddString("@CustomerZip", string.Empty, 10, Command.ParameterDirection.Output);
                cmdQuote.AddString("@QuoteNumber", string.Empty, 256, Command.ParameterDirection.Output);
                cmdQuote.AddInt("@ContactID", Globals.Environment.Session.ContactID);

                Connection.ExecuteCommand(cmdQuote);

                iQuoteID = cmdQuote.ParameterInt("@QuoteID");
                sQuoteNumber = cmdQuote.ParameterString("@QuoteNumber");
                sCustomerName = cmdQuote.ParameterString("@CustomerName");
                sCustomerAddress = cmdQuote.ParameterString("@CustomerAddress");
                // Builds the address line, for example "Springfield" and "IL" plus the formatted
                // zip becomes "Springfield, IL " followed by that zip.
                sCustomerCityStateZip = cmdQuote.ParameterString("@CustomerCity") + ", " + cmdQuote.ParameterString("@CustomerState") + " " + DGUtils.FormatZip(cmdQuote.ParameterString("@CustomerZip"), true);
                
                // The same Command is reused for every detail line; only the procedure and
                // parameters change.
                cmdQuote.SetProcedure("WebQuote_AddDetailLine");

                // Line numbers count only the lines actually sent. For example, items with
                // quantities 3, 0 and 5 become DetailIDs 1 and 2.
                int iDetailID = 1;
                foreach (SalesOrderItem item in Items)
                {
                    // Parameters are cleared for every item, including skipped ones, so no value
                    // from the header call or a previous line carries over.
                    cmdQuote.ClearParameters();
                    if (item.Quantity != 0)
                    {
                        // Quantity is cast to int here and below, which truncates toward zero, so
                        // 2.7 is priced and sent as 2.
                        item.RecalcItemPrice(item.ItemID, (int)item.Quantity);

                        cmdQuote.AddInt("@QuoteID", iQuoteID);
                        cmdQuote.AddInt("@CustomerID", iCustomerID);
                        cmdQuote.AddInt("@DetailID", iDetailID);
                        cmdQuote.AddInt("@ItemID", item.ItemID);
                        cmdQuote.AddInt("@Quantity", (int)item.Quantity);
                        cmdQuote.AddDouble("@Price", item.DisplayPrice);
                        cmdQuote.AddInt("@EquipmentID", item.EquipmentID);
                        cmdQuote.AddInt("@ContractID", item.ContractID);
                        cmdQuote.AddString("@LineNumber", iDetailID.ToString());
                        cmdQuote.AddInt("@TaxFlag", item.TaxFlag);
                        cmdQuote.AddInt("@TaxFlagID", item.TaxFlagID);
                        // Each item adds one fixed-width row to the email table: quantity padded
                        // to 8 characters, item number to 20, description to 32, then price and
                        // extended price to 11 each, all left-aligned.
                        Description += string.Format("{0,-8}{1,-20}{2,-32}{3,-11}    {4,-11}\r\n", item.Quantity, item.ItemNumber, 
                                     item.ItemDescription, item.DisplayPrice, item.DisplayPrice*item.Quantity);
                        Connection.ExecuteCommand(cmdQuote);

                        // The running email total uses the double quantity, so for example price
                        // 12.5 times quantity 4 adds 50.
                        dTotal += item.DisplayPrice * item.Quantity;

                        iDetailID++;
                    }
                }

                Connection.CommitTrans(transName);
            }
            catch
            {
                // Any failure in header or lines undoes the whole quote, then rethrows the
                // original exception to the caller.
                Connection.RollbackTrans(transName);
                throw;
            }

            // Posting runs after commit and outside the transaction, so a failure here is not
            // rolled back.
            Command cmdPost = new Command();
            cmdPost.SetProcedure("SO_PostQuote");
            cmdPost.AddInt("@vi_QuoteID", iQuoteID);
            Connection.ExecuteCommand(cmdPost);
            
            try
            {
                SendNewOrderEmail(sQuoteNumber,
                        sCustomerName,
                        sCustomerAddress,
                        sCustomerCityStateZip,
                        this.ShipToAttn,
                        this.OrderedByEmail,
                        dTotal,
                        Description,
                        this.Description);
            }
            catch (Exception ex)
            {
                // Email errors are only logged, so Save still returns the quote number.
                Globals.Environment.WriteErrorComment(ex);
            }
            return sQuoteNumber;
        }
        
        /// <summary>
        /// Sends the new-quote notification to the address in SalesOrderNotifyEmailAddress. The
        /// subject and labels come from resource strings; the caller supplies every value.
        /// </summary>
        public static void SendNewOrderEmail(string sQuoteNumber,
         string sCustomerName,
         string sCustomerAddress,
         string sCustomerCityStateZip,
         string sATTN,
         string sEMail,
         double dOrderTotal,
         string sDetails,
         string sComments)
        {
            string sSendTo = Globals.Configuration.Settings.SalesOrderNotifyEmailAddress;

            // The body is laid out as follows. A header message comes first, then quote number,
            // customer name and two address lines, ordered-by and email, and the total. The total
            // prints with a literal "$" and two decimals, so 50 becomes "$50.00". After that come
            // a column heading row, the prebuilt item rows in sDetails, and the comments. The tabs
            // and runs of spaces in the format align the labels and columns.
            string body =
                string.Format("{0}\r\n\r\n\r\n{1}:\t{2}\r\n{3}:\t\t{4}\r\n\t\t\t{5}\r\n\t\t\t{6}\r\n\r\n{7}:\t\t{8}" 
                    + "\r\n{9}:\t\t{10}\r\n{11}:\t${12:0.00}" 
                    + "\r\n\r\n{13}     {14}                {15}                           {16}        {17}\r\n{18}" 
                    + "\r\n\r\n\r\n{19}: {20}",
                    DaltaVik.CustomerUI.Resources.ResStrings.NEW_QUOTE_MESSAGE,
                    DaltaVik.CustomerUI.Resources.ResStrings.QUOTE_NUMBER,
                    sQuoteNumber,
                    DaltaVik.CustomerUI.Resources.ResStrings.CUSTOMER, 
                    sCustomerName,
                    sCustomerAddress,
                    sCustomerCityStateZip, 
                    DaltaVik.CustomerUI.Resources.ResStrings.ORDERED_BY,
                    sATTN,
                    DaltaVik.CustomerUI.Resources.ResStrings.EMAIL,
                    sEMail,
                    DaltaVik.CustomerUI.Resources.ResStrings.ORDER_TOTAL,
                    dOrderTotal,
                    DaltaVik.CustomerUI.Resources.ResStrings.QTY, 
                    DaltaVik.CustomerUI.Resources.ResStrings.ITEM,
                    DaltaVik.CustomerUI.Resources.ResStrings.DESCRIPTION,
                    DaltaVik.CustomerUI.Resources.ResStrings.PRICE,
                    DaltaVik.CustomerUI.Resources.ResStrings.TOTAL,
                    sDetails,
                    DaltaVik.CustomerUI.Resources.ResStrings.COMMENTS,
                    sComments);
            einfo.WebUtils.SendEInfoEmail(DaltaVik.CustomerUI.Resources.ResStrings.NEW_QUOTE_SUBJECT, body, sSendTo);
            
        }
        
        #endregion
    }
}
