/*
 * Builds lists of orders or quotes for the signed-in customer by calling stored procedures that
 * the rights-check customer ID selects. Both Load overloads map every row into a SalesOrder using
 * the same quote-style column names and append it to SalesOrders. Each row construction resets
 * SalesController.SessionBillToID through the SalesOrder constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DG.DB;
using DaltaVik.CustomerUI.Domain;

namespace DaltaVik.CustomerUI.Models
{
    /// <summary>
    /// Neither Load overload clears SalesOrders, so loading twice into one instance appends both
    /// result sets.
    /// </summary>
    public class SalesOrderList
    {
        public string      SearchText       = "";
        public string ListTitle = "";
        /// <summary>
        /// Rows here carry only summary and ship-to fields; items, shipments and invoices stay
        /// empty until SalesOrder.Load is called.
        /// </summary>
        public List<SalesOrder> SalesOrders = new List<SalesOrder>();

        /// <summary>
        /// Searches orders, or quotes when isQuote is set. It returns with an empty list when the
        /// rights check fails or the query call reports failure.
        /// </summary>
        public void Load(string searchText, bool isQuote)
        {
            int iCustomerID = 0;
            int iMasterCustomerID   = 0;
            int iFeatures    = 0;

            if ( !DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.recARSalesOrders, out iCustomerID, out iMasterCustomerID, out iFeatures) )
                return;

            // Order-type filter from configuration, cut to 255 characters; only the order
            // procedure receives it.
            string orderTypes = Globals.Environment.TrimStringToLength(Globals.Configuration.GetOption("SaleOrdersAllowedShow"), 255);

            SQLString sql = new SQLString();
            // The text is wrapped in % wildcards before being cut to 255 characters. For example,
            // "ABC" becomes "%ABC%". A text of 254 or more characters loses the closing %.
            searchText = Globals.Environment.TrimStringToLength(string.Format("%{0}%", searchText), 255);

            if (!isQuote)
            {
                sql.Append("EXEC einfo_Sales_GetOrderList_Find [@OrderTypes], [@CustomerID], [@SearchText], [@IsMasterMode]");
                sql.addString("@OrderTypes", orderTypes);
            }
            else
            {
                sql.Append("EXEC einfo_Sales_GetQuoteList_Find [@CustomerID], [@SearchText], [@IsMasterMode]");
            }

            sql.addInt("@CustomerID", iCustomerID);
            sql.addString("@SearchText", searchText);
            sql.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);
            Results results;

            if (Connection.ExecuteSQLStringWithRs(sql, out results))
            {
                while (results.HasMoreRecords())
                {
                    SalesOrder order = new SalesOrder();

                    // Orders and quotes are read from the same column names, such as QuoteID,
                    // QuoteNumber, QDate and QTotal. Ship-to zip is stored as returned, without
                    // FormatZip.
                    order.SalesOrderID         = results.NZFieldValueID("QuoteID");
                    order.SalesOrderNumber     = results.NZFieldValueString("QuoteNumber");
                    order.SalesOrderDate       = results.NZFieldValueDateTime("QDate");
                    order.PONumber             = results.NZFieldValueString("PONumber");
                    order.SalesOrderTotal      = results.NZFieldValueDouble("QTotal");
                    order.CurrencyID           = results.NZFieldValueInt("CurrencyID");
                    order.ShipToCustomerNumber = results.NZFieldValueString("CustomerNumber");
                    order.ShipToName           = results.NZFieldValueString("ShipToName");
                    order.ShipToAddress        = results.NZFieldValueString("ShipToAddress");
                    order.ShipToCity           = results.NZFieldValueString("ShipToCity");
                    order.ShipToState          = results.NZFieldValueString("ShipToState");
                    order.ShipToZip            = results.NZFieldValueString("ShipToZip");
                    this.SalesOrders.Add(order);


                    results.MoveNext();
                }
            }
        }

        /// <summary>
        /// Loads one predefined list chosen by mode. Search text is used only in QuotesSearch mode.
        /// The chosen mode is stamped on each row.
        /// </summary>
        public void Load(int mode, string text="")
        {
            int iCustomerID = 0;
            int iMasterCustomerID = 0;
            int iFeatures = 0;
            string orderTypes = Globals.Environment.TrimStringToLength(Globals.Configuration.GetOption("SaleOrdersAllowedShow"), 255);

            SQLString sql = new SQLString();

            if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.recARSalesOrders, out iCustomerID, out iMasterCustomerID, out iFeatures))
                return;

            // Recent30 and All call the same order procedure and differ only in @AllOrders. The
            // four quote modes each have their own procedure, and only QuotesSearch takes search
            // text. A mode outside these cases appends no statement text.
            switch (mode)
            {
                case SalesOrderListMode.Recent30:
                    sql.Append("EXEC einfo_Sales_GetOrderList [@CustomerID], [@AllOrders], [@OrderTypes], [@IsMasterMode]");
                    sql.addBool("@AllOrders", false);
                    sql.addString("@OrderTypes", orderTypes);
                    break;
                case SalesOrderListMode.All:
                    sql.Append("EXEC einfo_Sales_GetOrderList [@CustomerID], [@AllOrders], [@OrderTypes], [@IsMasterMode]");
                    sql.addBool("@AllOrders", true);
                    sql.addString("@OrderTypes", orderTypes);
                    break;
                case SalesOrderListMode.QuotesNew:
                    sql.Append("EXEC einfo_Sales_GetQuoteList_New [@CustomerID], [@IsMasterMode]");
                    break;
                case SalesOrderListMode.QuotesAll:
                    sql.Append("EXEC einfo_Sales_GetQuoteList_All [@CustomerID], [@IsMasterMode]");
                    break;
                case SalesOrderListMode.QuotesLast30Days:
                    sql.Append("EXEC einfo_Sales_GetQuoteList_Last30 [@CustomerID], [@IsMasterMode]");
                    break;
                case SalesOrderListMode.QuotesSearch:
                    sql.Append("EXEC einfo_Sales_GetQuoteList_Find [@CustomerID], [@SearchText], [@IsMasterMode]");
                    // Unlike the other overload, the text is wrapped in % wildcards but not cut to
                    // a maximum length.
                    sql.addString("@SearchText", string.Format("%{0}%", text));
                    break;
            }

            sql.addInt("@CustomerID", iCustomerID);
            sql.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);
            Results results;

            if (Connection.ExecuteSQLStringWithRs(sql, out results))
            {
                while (results.HasMoreRecords())
                {
                    SalesOrder order = new SalesOrder();

                    order.SalesOrderID         = results.NZFieldValueID("QuoteID");
                    order.SalesOrderNumber     = results.NZFieldValueString("QuoteNumber");
                    order.SalesOrderDate       = results.NZFieldValueDateTime("QDate");
                    order.PONumber             = results.NZFieldValueString("PONumber");
                    order.SalesOrderTotal      = results.NZFieldValueDouble("QTotal");
                    order.CurrencyID           = results.NZFieldValueInt("CurrencyID");
                    order.ShipToCustomerNumber = results.NZFieldValueString("CustomerNumber");
                    order.ShipToName           = results.NZFieldValueString("ShipToName");
                    order.ShipToAddress        = results.NZFieldValueString("ShipToAddress");
                    order.ShipToCity           = results.NZFieldValueString("ShipToCity");
                    order.ShipToState          = results.NZFieldValueString("ShipToState");
                    order.ShipToZip            = results.NZFieldValueString("ShipToZip");
                    // Records which list the row came from; CanAccessQuote takes the same kind of
                    // mode value to choose its filter.
                    order.Mode                 = mode;
                    this.SalesOrders.Add(order);


                    results.MoveNext();
                }
            }
        }
    
    }
}
