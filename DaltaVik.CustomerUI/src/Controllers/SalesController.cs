/*
 * Serves the customer portal's sales pages and the JSON endpoints behind the order entry screen.
 * These cover order and quote detail, new order entry, shipment detail, order and item lists,
 * equipment, categories, previous orders, repricing, bill-to and contacts, and bulk save. Every
 * data load runs between InitLegacyEInfoState and ClearLegacyEInfoState inside try/finally, so the
 * clear runs after success, an early redirect or an exception. An ApplicationException becomes a
 * redirect to Gateway's Index, except in the bulk save, which reports it inside its JSON. The list
 * actions store the last list shown and its mode in session-backed properties, and the detail
 * actions read them to send a user who is denied a record back to that same list.
 */
using System;
using System.Web.Mvc;
using System.Collections.Generic;
using DaltaVik.CustomerUI.Models;
using DaltaVik.CustomerUI.Domain;
using DaltaVik.CustomerUI.Resources;

namespace DaltaVik.CustomerUI.Controllers
{
    public class SalesController : DGBaseController
    {
        #region Public Methods and Operators
        /// <summary>
        /// An id of 0 (the default) means a blank new order and renders SalesOrderAdd; a positive
        /// id renders the existing order with the default view, after an access check.
        /// </summary>
        public ActionResult SalesOrder(int id = 0)
        {
            SalesOrder lSalesOrder = new SalesOrder();
            try
            {
                InitLegacyEInfoState();
                // Only a positive id goes through CanAccessSalesOrder, so the new-order path skips
                // the check and loads with id 0.
                if (id > 0 && !lSalesOrder.CanAccessSalesOrder(id))
                {
                    // _bIsSalesOrder reflects whichever of SalesOrders or SalesOrderItems ran last
                    // in this session; if neither has run, the session default false sends the
                    // user to SalesOrderItems with mode 0.
                    if (_bIsSalesOrder)
                    {
                        // Returning here still runs the finally block, so the legacy state is
                        // cleared before the redirect.
                        return RedirectToAction("SalesOrders", "Sales", new { Mode = _curListMode });
                    }
                    else
                    {
                        return RedirectToAction("SalesOrderItems", "Sales", new { Mode = _curItemsMode });
                    }
                }
                lSalesOrder.Load(id, false);
            }
            catch (ApplicationException)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            if (id > 0)
            {
                // The disclaimer shows only when the session flag is true and the order's currency
                // ID is anything other than 1; for example, flag true and currency 3 shows it,
                // while currency 1 hides it.
                ViewBag.DisplayDisclaimer = (bool)GetKeyFromSession("MultiCurrencyEnabled") && lSalesOrder.CurrencyID != 1;

                return View(lSalesOrder);
            }

            // A new order has no currency of its own yet, so the bill-to currency of the session
            // customer seeds the add page with the ID, symbol and minor units it needs to format
            // prices.
            DGCurrencyData lCurrencyData = DGUtils.GetBillToCurrency(Globals.Environment.Session.CustomerID);
            ViewBag.DisplayDisclaimer = (bool)GetKeyFromSession("MultiCurrencyEnabled") && lCurrencyData.CurrencyID != 1;
            ViewBag.InitialCurrencyID = lCurrencyData.CurrencyID;
            ViewBag.InitialSymbol = lCurrencyData.Symbol;
            ViewBag.InitialMinorUnits = lCurrencyData.MinorUnits;
            // The option must be exactly the string "1" and the session must be in master mode;
            // any other value hides the ship-to choice.
            ViewBag.ShowShipToOnItemSelect = Globals.Environment.Session.IsMasterMode && Globals.Configuration.GetOption("AllowMasterModeSalesOrderCreation") == "1";
            return View("SalesOrderAdd", lSalesOrder);
        }

        /// <summary>
        /// Unlike SalesOrder, the access check runs for every id, including 0, and also receives
        /// mode; both order and quote share the SalesOrder view and model.
        /// </summary>
        public ActionResult SalesQuote(int id = 0, int mode = 0)
        {
            SalesOrder lSalesOrder = new SalesOrder();
            try
            {
                InitLegacyEInfoState();
                if (!lSalesOrder.CanAccessQuote(id, mode))
                {
                    if (_bIsSalesOrder)
                    {
                        return RedirectToAction("SalesOrders", "Sales", new { Mode = _curListMode });
                    }
                    else
                    {
                        return RedirectToAction("SalesOrderItems", "Sales", new { Mode = _curItemsMode });
                    }
                }

                // Load receives true here, where SalesOrder passes false for the same kind of id.
                lSalesOrder.Load(id, true);
            }
            catch (ApplicationException)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            ViewBag.DisplayDisclaimer = (bool)GetKeyFromSession("MultiCurrencyEnabled") && lSalesOrder.CurrencyID != 1;
            
            return View("SalesOrder", lSalesOrder);
        }

        /// <summary>
        /// Saves the orders one at a time in list order and returns one response per order, with
        /// Index giving its position. The first ApplicationException ends the loop, so later orders
        /// are never attempted, while orders already saved stay saved. For three orders where the
        /// second throws, the result is Index 0 success, then Index 1 failure with the exception
        /// message, and the third order is not saved.
        /// </summary>
        public ActionResult SalesOrderSaveMultiple(List<SalesOrder> allOrders)
        {
            List<DGSalesOrderResponse> lResponses = new List<DGSalesOrderResponse>();

            try
            {

                InitLegacyEInfoState();
                int counter = 0;

                foreach (var lOrder in allOrders)
                {
                    DGSalesOrderResponse res = new DGSalesOrderResponse();
                    res.OrderNumber = lOrder.Save();
                    // The post-increment gives 0-based positions that always equal
                    // lResponses.Count before the Add, which is what lets the failure entry reuse
                    // Count as its Index.
                    res.Index = counter++;
                    res.IsSuccess = true;
                    res.ShipToName = lOrder.ShipToName;
                    res.ShipToNumber = lOrder.ShipToCustomerNumber;
                    lResponses.Add(res);
                }
            }
            catch (ApplicationException ex)
            {
                // Pass the error to the client for displaying.
                lResponses.Add(new DGSalesOrderResponse { Index = lResponses.Count, IsSuccess = false, ResponseMessage = ex.Message });
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return Json(lResponses, JsonRequestBehavior.AllowGet);
        }
        
        /// <summary>
        /// A non-positive id is rejected before any legacy state is set up, so no cleanup is needed
        /// on that path.
        /// </summary>
        public ActionResult Shipment(int id)
        {
            if (id <= 0)
            {
                return RedirectToAction("Index", "Gateway");
            }

            SalesOrderShipment lSalesOrderShipment = new SalesOrderShipment();
            try
            {
                InitLegacyEInfoState();
                lSalesOrderShipment.Load(id);
            }
            catch (ApplicationException)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return View(lSalesOrderShipment);
        }

        /// <summary>
        /// Renders the SalesOrders view with search results, setting the ViewBag values that the
        /// view otherwise gets from SalesOrders. It leaves the session list mode untouched, so a
        /// later access denial still returns to the list shown before the search.
        /// </summary>
        public ActionResult SalesOrderSearch(string Text)
        {
            SalesOrderList lSalesOrderList = new SalesOrderList();
            lSalesOrderList.SearchText = Text;
            lSalesOrderList.ListTitle = ResStrings.SALES_ORDERS;

            ViewBag.IsQuote = false;
            ViewBag.ShowMsg = false;
            ViewBag.Message = "";

            try
            {
                InitLegacyEInfoState();
                lSalesOrderList.Load(Text, false);
            }
            catch (ApplicationException)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return View("SalesOrders", lSalesOrderList);
        }

        /// <summary>
        /// msgs carries one entry per submitted order, separated by ";;;", and each entry splits on
        /// "|||" into at least three parts, or the indexing below throws IndexOutOfRangeException.
        /// For "A|||B|||C;;;D|||E|||F", the text is the multiple-orders thank-you, followed by bold
        /// A with "B (C)" and then bold D with "E (F)".
        /// </summary>
        public ActionResult SalesOrders(int Mode, bool ShowMsg = false, String msgs = null)
        {
            SalesOrderList lSalesOrderList = new SalesOrderList();

            if (ShowMsg && msgs != null && msgs.Length > 0)
            {
                ViewBag.ShowMsg = true;
                String[] msg = msgs.Split( new String[] { ";;;" }, System.StringSplitOptions.None );
                // The singular or plural thank-you text depends only on how many ";;;"-separated
                // entries arrived.
                string s = (msg.Length > 1) ? ResStrings.THANK_YOU_MULTIPLE_ORDERS_SUBMITTED_AND_WILL_BE_PROCESSED : ResStrings.THANK_YOU_YOUR_ORDER_HAS_BEEN_SUBMITTED_AND_WILL_BE_PROCESSED;
                for (int i=0; i<msg.Length; i++)
                {
                    String[] smsg = msg[i].Split( new String[] { "|||" }, System.StringSplitOptions.None );
                    s = s + "<br /><b>" + smsg[0] + "</b><br />"+smsg[1]+" ("+smsg[2]+")";
                }
                ViewBag.Message = s;
            }

            // Mode is stored before the switch normalizes it, so an unrecognized mode is saved
            // as-is and falls through to Recent30 again when a later redirect passes it back.
            _bIsSalesOrder = true;
            _curListMode = Mode;
            _curItemsMode = SalesOrderItemListMode.New;

            ViewBag.IsQuote = false;

            // Any mode not listed falls through to Recent30, and only QuotesNew marks the view as
            // a quote list.
            switch (Mode)
            {
                case SalesOrderListMode.QuotesNew:
                    lSalesOrderList.ListTitle = ResStrings.NEWLY_SUBMITTED;
                    ViewBag.IsQuote = true;
                    break;
                case SalesOrderListMode.All:
                    lSalesOrderList.ListTitle = ResStrings.ALL_SALES_ORDERS;
                    break;
                case SalesOrderListMode.Recent30:
                default:
                    lSalesOrderList.ListTitle = ResStrings.WITHIN_LAST_30_DAYS;
                    Mode = SalesOrderListMode.Recent30;
                    break;
            }

            try
            {
                InitLegacyEInfoState();
                lSalesOrderList.Load(Mode, "");
            }
            catch (ApplicationException)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return View(lSalesOrderList);
        }

        /// <summary>
        /// Records the item list as the place to return to and resets the order-list mode to All;
        /// as in SalesOrders, the raw Mode is stored before an unknown value is normalized to New.
        /// </summary>
        public ActionResult SalesOrderItems(int Mode)
        {
            _bIsSalesOrder = false;
            _curListMode = SalesOrderListMode.All;
            _curItemsMode = Mode;

            SalesOrderItemList lSalesOrderItemList = new SalesOrderItemList();

            switch (Mode)
            {
                case SalesOrderItemListMode.New:
                    lSalesOrderItemList.ListTitle = ResStrings.NEW_ITEMS;
                    break;
                case SalesOrderItemListMode.Picked:
                    lSalesOrderItemList.ListTitle = ResStrings.PICKED_ITEMS;
                    break;
                case SalesOrderItemListMode.Shipped30:
                    lSalesOrderItemList.ListTitle = ResStrings.SHIPPED_ITEMS_LAST_30_DAYS;
                    break;
                case SalesOrderItemListMode.BackOrdered:
                    lSalesOrderItemList.ListTitle = ResStrings.BACK_ORDERED_ITEMS;
                    break;
                case SalesOrderItemListMode.Canceled:
                    lSalesOrderItemList.ListTitle = ResStrings.CANCELED_ITEMS;
                    break;
                default:
                    lSalesOrderItemList.ListTitle = ResStrings.NEW_ITEMS;
                    Mode = SalesOrderItemListMode.New;
                    break;
            }

            try
            {
                InitLegacyEInfoState();
                lSalesOrderItemList.Load(Mode);
            }
            catch (ApplicationException)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return View(lSalesOrderItemList);
        }

        /// <summary>
        /// On success the caller gets the equipment collection as JSON; on ApplicationException it
        /// gets a redirect response instead, like the other JSON endpoints here.
        /// </summary>
        public ActionResult SalesOrderEquipment(string text)
        {
            EquipmentList lList = new EquipmentList();

            try
            {
                InitLegacyEInfoState();
                lList.Load(0, text, true, Globals.Environment.Constants.enmRightsFeatures.featureSalesOrder);
            }
            catch (ApplicationException)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return Json(lList.Equipments, JsonRequestBehavior.AllowGet);
        }

        public ActionResult SalesOrderCategories()
        {
            SalesOrderCategories lCategories = new SalesOrderCategories();

            try
            {
                InitLegacyEInfoState();
                lCategories.Load();
            }
            catch (ApplicationException)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return Json(lCategories.Categories, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// An empty or null text loads the QuotesAll list, while any other text runs a search with
        /// the flag set to true, where SalesOrderSearch passes false.
        /// </summary>
        public ActionResult SalesOrderPreviousOrders(string text)
        {
            SalesOrderList lSalesOrderList = new SalesOrderList();

            try
            {
                InitLegacyEInfoState();
                if (String.IsNullOrEmpty(text))
                {
                    lSalesOrderList.Load(SalesOrderListMode.QuotesAll, "");
                }
                else
                {
                    lSalesOrderList.Load(text, true);
                }
            }
            catch (ApplicationException)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            // Each order is given the symbol and minor units of its own currency, so the client
            // can format amounts per order; this runs after the finally block, outside the legacy
            // state.
            for (int lCounter = 0; lCounter < lSalesOrderList.SalesOrders.Count; ++lCounter)
            {
                DGCurrencyData lCurrencyData = DGUtils.GetCurrencyData(lSalesOrderList.SalesOrders[lCounter].CurrencyID);
                lSalesOrderList.SalesOrders[lCounter].Symbol = lCurrencyData.Symbol;
                lSalesOrderList.SalesOrders[lCounter].MinorUnits = lCurrencyData.MinorUnits;
            }

            return Json(lSalesOrderList.SalesOrders, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Does the same as SalesOrderPreviousOrders with an empty text, except that it loads
        /// QuotesLast30Days.
        /// </summary>
        public ActionResult SalesOrderPreviousOrdersLast30()
        {
            SalesOrderList lSalesOrderList = new SalesOrderList();

            try
            {
                InitLegacyEInfoState();
                lSalesOrderList.Load(SalesOrderListMode.QuotesLast30Days, "");
            }
            catch (ApplicationException)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            for (int lCounter = 0; lCounter < lSalesOrderList.SalesOrders.Count; ++lCounter)
            {
                DGCurrencyData lCurrencyData = DGUtils.GetCurrencyData(lSalesOrderList.SalesOrders[lCounter].CurrencyID);
                lSalesOrderList.SalesOrders[lCounter].Symbol = lCurrencyData.Symbol;
                lSalesOrderList.SalesOrders[lCounter].MinorUnits = lCurrencyData.MinorUnits;
            }

            return Json(lSalesOrderList.SalesOrders, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Idx, PriceID and ExtPriceID are only copied into the result and sent back, so the client
        /// can tell which row and which price fields the new price belongs to.
        /// </summary>
        public ActionResult RecalcPrice(int ItemID, int Quantity, int Idx, string PriceID, string ExtPriceID)
        {
            SalesOrderItem lItem = new SalesOrderItem();

            try
            {
                InitLegacyEInfoState();
                lItem.RecalcItemPrice(ItemID, Quantity);
                // Quantity is assigned after the recalculation and reflects the requested value,
                // whatever RecalcItemPrice sets.
                lItem.Quantity = Quantity;
                lItem.Index = Idx;
                lItem.PriceID = PriceID;
                lItem.ExtPriceID = ExtPriceID;
            }
            catch (ApplicationException)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return Json(lItem, JsonRequestBehavior.AllowGet);
        }

        public ActionResult SalesBillTo(string BillToID)
        {
            SalesOrderBillTo lBillTo = new SalesOrderBillTo();

            try
            {
                InitLegacyEInfoState();
                // int.Parse throws FormatException or OverflowException for text that is not a
                // valid int; neither is an ApplicationException, so neither becomes a redirect.
                lBillTo.Load(int.Parse(BillToID));
            }
            catch (ApplicationException)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return Json(lBillTo.BillTo, JsonRequestBehavior.AllowGet);
        }

        public ActionResult BuildContactsList(int CustomerID)
        {
            UserList lList = new UserList();

            try
            {
                InitLegacyEInfoState();
                lList.LoadContactsForCustomer(CustomerID, 0);
            }
            catch (ApplicationException)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            // The whole UserList object is serialized, not a single collection on it as in the
            // other JSON actions.
            return Json(lList, JsonRequestBehavior.AllowGet);
        }

        #endregion

        #region properties
        /// <summary>
        /// Exposes the per-user bill-to ID stored under the "SalesBillToID" session key; it reads
        /// as 0 until something sets it.
        /// </summary>
        public static int SessionBillToID
        {
            get { return _sessionBillToID; }
            set { _sessionBillToID = value; }
        }
        #endregion

        #region private data (kept in the user's session)
        /// <summary>
        /// These properties are static but hold per-user data, because each one reads and writes
        /// HttpContext.Current.Session. They therefore need a request with session state, and a
        /// missing key gives 0 or false through the nullable cast. A value of another type stored
        /// under the same key would throw InvalidCastException.
        /// </summary>
        private static int _sessionBillToID { get { return (int?)System.Web.HttpContext.Current.Session["SalesBillToID"] ?? 0; } set { System.Web.HttpContext.Current.Session["SalesBillToID"] = value; } }
        private static bool _bIsSalesOrder { get { return (bool?)System.Web.HttpContext.Current.Session["SalesIsSalesOrder"] ?? false; } set { System.Web.HttpContext.Current.Session["SalesIsSalesOrder"] = value; } }
        /// <summary>
        /// The last order-list mode, written by SalesOrders and SalesOrderItems, and read by
        /// SalesOrder and SalesQuote when access is denied.
        /// </summary>
        private static int _curListMode { get { return (int?)System.Web.HttpContext.Current.Session["SalesListMode"] ?? 0; } set { System.Web.HttpContext.Current.Session["SalesListMode"] = value; } }
        /// <summary>
        /// The last item-list mode; SalesOrders resets it to New so that a later redirect to the
        /// item list starts there.
        /// </summary>
        private static int _curItemsMode { get { return (int?)System.Web.HttpContext.Current.Session["SalesItemsMode"] ?? 0; } set { System.Web.HttpContext.Current.Session["SalesItemsMode"] = value; } }
        #endregion
    }
}
