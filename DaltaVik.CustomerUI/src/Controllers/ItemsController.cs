/*
 * Serves item catalog and yield-warning data to the customer UI as JSON. SalesOrderItems checks
 * catalog rights, loads items by one filter mode, then adds the currency symbol and minor units;
 * GetYieldDetails reports whether a warning should be shown. Both methods run between
 * InitLegacyEInfoState and ClearLegacyEInfoState, and the clear runs in finally.
 */
using System;
using System.Web;
using System.Web.Mvc;
using DaltaVik.CustomerUI.Domain;
using DG.EA.BL;
using DaltaVik.CustomerUI.Models;
using static Globals.Environment;

namespace DaltaVik.CustomerUI.Controllers
{
    public class ItemsController : DGBaseController
    {
        public ActionResult SalesOrderItems(string text = "", int categoryID = 0, int equipmentID = 0, int salesOrderID = 0, int cnt = 0)
        {
            ItemList itemList = new ItemList();

            try
            {
                this.InitLegacyEInfoState();

                int iCustomerID;
                int iMasterCustomerID, iFeatures;

                // When the access check fails, the client gets JSON null instead of a redirect.
                if (!DGUtils.SimpleAccessCheck(Constants.enmRightsFeatures.Catalogs, out iCustomerID, out iMasterCustomerID, out iFeatures))
                    return Json(null, JsonRequestBehavior.AllowGet);

                // Filters are tested in order: text, then category, equipment, sales order. For
                // example, text "pump" with categoryID 5 searches only by text. Negative IDs with
                // empty text match no branch, so an unloaded list is returned.
                if (categoryID == 0 && equipmentID == 0 && salesOrderID == 0 && string.IsNullOrEmpty(text))
                    itemList.Load((int)Enums.enItemSelectOption.ItemSelectAll, 0, 0);
                else if (!string.IsNullOrEmpty(text))
                    itemList.LoadBySearch(text);
                else if (categoryID > 0)
                    itemList.Load((int)Enums.enItemSelectOption.ItemSelectCatagory, categoryID, 0);
                else if (equipmentID > 0)
                    itemList.Load((int)Enums.enItemSelectOption.ItemSelectEquipmentType, equipmentID, cnt);
                else if (salesOrderID > 0)
                    itemList.Load((int)Enums.enItemSelectOption.ItemSelectOrderHistory, salesOrderID, 0);
            }
            catch (ApplicationException)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                this.ClearLegacyEInfoState();
            }

            // This step is outside the try, so its exceptions are not redirected to the Gateway.
            DGCurrencyData cur = DGUtils.GetCurrencyData(itemList.CurrencyID);
            itemList.Symbol = cur.Symbol;
            itemList.MinorUnits = cur.MinorUnits;

            return Json(itemList, JsonRequestBehavior.AllowGet);
        }

        public ActionResult GetYieldDetails(int customerID, int itemID, int equipmentID, int shipToID)
        {
            try
            {
                this.InitLegacyEInfoState();

                LastSalesServiceInvoiceInformation lssiInfo = new LastSalesServiceInvoiceInformation(customerID, shipToID, DateTime.Now, itemID, equipmentID);

                // Show is true only when the option is exactly "1" and the warning message has
                // non-blank text.
                var show = Config.GetInstance().GetOption("SaleOrdersAllowWarnings") == "1" && !string.IsNullOrWhiteSpace(lssiInfo.WarningMessage);

                var data = new { Show = show };

                // No JsonRequestBehavior is given, so MVC's default of refusing JSON to GET
                // requests applies here.
                return Json(data);
            }
            catch (System.Exception)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                this.ClearLegacyEInfoState();
            }
        }
    }
}
