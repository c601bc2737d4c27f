/*
 * Serves the customer pages for equipment lists and detail, printable QR labels, equipment move
 * orders, meter reading entry and posting, and service call lists, detail, add and edit. Most
 * actions follow one pattern: open the legacy state with InitLegacyEInfoState, call a model or the
 * database, close the state in a finally block, and send the user to the gateway index on an
 * ApplicationException. The service-call list state lives in the user's session through static
 * properties whose keys share a "Service_" prefix. Equipment and mix actions save the current
 * filter and mode through SetCanceledState, ServiceCalls clears that saved copy through
 * SetNormalState and stores its own filter and mode, and ServiceCall and the equipment views read
 * this state to check access and to choose where to return. Meter posting goes from SaveAllMeters
 * through SaveSingleMeter, which calls four stored procedures in a fixed order for each asset.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using DaltaVik.CustomerUI.Domain;
using DaltaVik.CustomerUI.Resources;
using DG.DB;
using einfo;

namespace DaltaVik.CustomerUI.Controllers
{
    using System;

    /// <summary>
    /// DGW-2380
    /// </summary>
    public class ServiceController : DGBaseController
    {
        /// <summary>
        /// Application-settings key read by EquipmentView. The primary note is turned on only by
        /// the value "1", or by "true" or "yes" in any letter case; any other value, or a missing
        /// or empty setting, leaves it off.
        /// </summary>
        private const string _primaryNoteKey = "ShowPrimaryNote";
        /// <summary>
        /// Session flag that says canceled calls belong in the status filter. A missing session
        /// value reads as false. SetCanceledState sets it and SetNormalState clears it, and
        /// SetFilterString adds 'X' only while it is set and history rights apply.
        /// </summary>
        static bool _bIncludeCanceled { get { return (bool)(Kept("IncludeCanceled") ?? false); } set { Keep("IncludeCanceled", value); } }
        /// <summary>
        /// DGW-1228 'EquipmentMix' re-uses the 'Equipment' list and views.
        /// This flag records that the current access came from the mix view, so that
        /// the views return to the mix instead of the equipment list.
        /// </summary>
        static bool _bAccessIsFromMix { get { return (bool)(Kept("AccessIsFromMix") ?? false); } set { Keep("AccessIsFromMix", value); } }
        /// <summary>
        /// Copy of the status filter that SetCanceledState saved before it replaced the filter.
        /// Null means nothing is kept. ServiceCall restores it only when the include-canceled flag
        /// is off.
        /// </summary>
        static string _sKeepServiceFilter { get { return (string)Kept("KeepServiceFilter"); } set { Keep("KeepServiceFilter", value); } }
        /// <summary>
        /// Mode saved together with the kept filter. It reads as 0 when the session holds no value,
        /// which is also the value SetNormalState and ServiceCall write when they drop the kept
        /// state.
        /// </summary>
        static int _iKeepServiceMode { get { return (int)(Kept("KeepServiceMode") ?? 0); } set { Keep("KeepServiceMode", value); } }
        /// <summary>
        /// Current status filter, held as a comma-separated list of quoted codes such as
        /// "'P','S','D'". With no session value it reads as pending only. ServiceCallSearch passes
        /// it to the list procedure, and ServiceCall passes it to the access check for a single
        /// call.
        /// </summary>
        static string _sServiceFilter { get { return (string)(Kept("ServiceFilter") ?? "'P'"); } set { Keep("ServiceFilter", value); } }  // Pending
        /// <summary>
        /// Last list mode that ServiceCalls showed, stored after any adjustment, and 1 when the
        /// session holds no value. AdjustModeBasedOnRights falls back to it, and the redirects that
        /// return to the call list pass it as Mode.
        /// </summary>
        static int _iLastServiceMode { get { return (int)(Kept("LastServiceMode") ?? 1); } set { Keep("LastServiceMode", value); } }
        /// <summary>
        /// The list state above is the user's own: it is kept in the user's session.
        /// </summary>
        static object Kept(string sName) { return System.Web.HttpContext.Current.Session["Service_" + sName]; }
        /// <summary>
        /// Kept and Keep build the same "Service_" + name key, so the static properties above hold
        /// separate values for each session rather than one value for the whole application. Both
        /// need HttpContext.Current with a session, so these properties can only be used while a
        /// request is running.
        /// </summary>
        static void Keep(string sName, object value) { System.Web.HttpContext.Current.Session["Service_" + sName] = value; }
        /// <summary>
        /// EquipmentSearch: Retrieve a list of the Equipments that match search criteria.
        /// </summary>
        public ActionResult EquipmentSearch(string Text, bool IncludeItems = true)
        {
            // Created before the try block so that the list can be rendered after the finally
            // block has run.
            var elst = new Models.EquipmentList();

            // The same try/catch/finally shape repeats through the controller, so the legacy state
            // is released on every exit, including the redirect returned from the catch.
            try
            {
                // Opened before any filter or model work. The finally block below closes it even
                // when the catch returns a redirect.
                InitLegacyEInfoState();

                // DGW-1297
                _sServiceFilter = SetCanceledState(false, false);

                // By this point the list state has been switched to include canceled calls. The
                // previous filter and mode were saved, and the from-mix flag was cleared, so a
                // failed equipment lookup later returns to the Equipments list and not to the mix.
                // IncludeItems passes straight to the loader.
                elst.Load(Models.EquipmentListMode.Search, Text, IncludeItems);
            }
            catch (System.ApplicationException ex)
            {
                // Only an ApplicationException leads to the gateway index; any other exception
                // type leaves the action uncaught.
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                // Runs on every path out of the try block, after the return value in the catch has
                // already been chosen.
                ClearLegacyEInfoState();
            }

            // Ajax calls and child actions get only the partial list, so the list can be placed
            // inside another page; a plain request gets the full Equipments page.
            if (Request.IsAjaxRequest() || ControllerContext.IsChildAction)
                return PartialView("EquipmentsPartial", elst);
            // Full page for a normal navigation, using the same model as the partial view.
            return View("Equipments", elst);
        }

        /// <summary>
        /// Equipments: Retrieve a list of Equipments..
        /// Mode 0 = Normal Mobile Assets
        /// Mode 1 = Canceled Assets
        /// Mode 3 = Non-Mobile Assets (Vending Machines)
        /// </summary>
        public ActionResult Equipments(int Mode)
        {
            // Loaded inside the try block and rendered after the finally block, as in
            // EquipmentSearch.
            var elst = new Models.EquipmentList();

            // The try/finally pairs the legacy state with its release, as elsewhere in this
            // controller.
            try
            {
                // Must come before the state switch and the load below.
                InitLegacyEInfoState();

                // DGW-1297
                _sServiceFilter = SetCanceledState(false, false);

                // Mode goes to the loader unchanged, with empty search text and items included.
                // Just before this, the list state was switched to include canceled calls, not
                // from the mix, with history rights checked live.
                elst.Load(Mode, "", true);

            }
            catch (System.ApplicationException ex)
            {
                // A load failure of this kind sends the user to the gateway index instead of
                // showing an empty list.
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                // Releases the legacy state after either the load or the redirect.
                ClearLegacyEInfoState();
            }

            // Same choice between partial and full view as in EquipmentSearch.
            if (Request.IsAjaxRequest() || ControllerContext.IsChildAction)
                return PartialView("EquipmentsPartial", elst);
            else
                return View("Equipments", elst);
        }

        /// <summary>
        /// HttpPost: Generate a printable QR code for every equipment id with printQRCode enabled
        /// </summary>
        /// <param name="eqList"></param>
        /// <returns>Printable API QR Code list</returns>
        [HttpPost]
        public ActionResult Equipments(Models.EquipmentList eqList)
        {
            // Collects one QR model for each posted equipment that passes the location check;
            // QRCodesPrint renders the whole list.
            var qrList = new Models.QRCodeEquipmentList();
            // Filled only in master mode, with the customer ids whose location id equals the
            // session's CustomerID. It stays empty otherwise, and the per-equipment check then
            // uses the database instead.
            List<int> validLocations = new List<int>();
            // Every database call and every label is made between the legacy state being opened
            // and cleared.
            try
            {
                // Needed before the session and connection are used below.
                InitLegacyEInfoState();

                // In master mode the allowed locations are loaded once, before the loop, so each
                // equipment is checked with Contains and not with a query per row.
                if (Globals.Environment.Session.IsMasterMode)
                {
                    // Selects the customer ids whose LocationID matches the key bound on the next
                    // line.
                    SQLString sql = new SQLString("SELECT CustomerID FROM ARCustomers where LocationID = [@Key]");
                    sql.addString("@Key", DBSession.Get("CustomerID"));
                    Results loc;
                    // If the query does not succeed, the list stays empty and no label passes the
                    // master-mode check.
                    if (Connection.ExecuteSQLStringWithRs(sql, out loc))
                    {
                        // Reads every row: each CustomerID is added, then MoveNext advances until
                        // HasMoreRecords returns false.
                        while (loc.HasMoreRecords())
                        {
                            // Each id becomes an allowed location for the CalcLocationID
                            // comparison in the loop.
                            validLocations.Add(loc.NZFieldValueInt("CustomerID"));
                            // Without this step the loop would read the same row forever.
                            loc.MoveNext();
                        }
                    }
                }

                // PrintQRCode and CalcLocationID both come from the posted form. Each selected row
                // is therefore checked against stored data before its label is built.
                foreach (Models.Equipment eq in eqList.Equipments)
                {
                    // Rows whose box was not ticked are skipped without any database work.
                    if (eq.PrintQRCode)
                    {
                        // a master prints its locations' labels; another customer those of its own equipment's location
                        if(Globals.Environment.Session.IsMasterMode ? validLocations.Contains(eq.CalcLocationID)
                            : Connection.GetSingleDBValueNZInt("COALESCE(LocationID, CustomerID)", "SCEquipments", "EquipmentID = " + eq.EquipmentID + " AND " + Globals.Environment.Session.CustomerID + " IN (CustomerID, LocationID)") == eq.CalcLocationID)
                        {
                          // The token is built from the location id that has just been checked, so
                          // a label only opens equipment at that location.
                          string token = BuildToken(eq.CalcLocationID); ;
                          // Full request URL, including the path and query of this POST.
                          string url = Request.Url.ToString();
                          // Removing as many characters as PathAndQuery has leaves only scheme,
                          // host and port. For example, a URL that ends in "/Service/Equipments"
                          // loses exactly those 19 characters.
                          url = url.Substring(0, url.Length - Request.Url.PathAndQuery.Length);
                          // Adds the path of the Mobile Equipment action for this id, so the code
                          // opens the mobile equipment page on the same host.
                          url += Url.Action("Equipment", "Mobile", new { Id=eq.EquipmentID });
                          // The token is already URL-encoded by BuildToken, so it is appended as
                          // it stands.
                          url += "?key=" + token;
                          // The model receives the complete absolute URL to encode as a QR image.
                          qrList.Equipments.Add(eq.GetQRCodeModel(url));
                        }
                   }
                }
            }
            catch (System.ApplicationException ex)
            {
                // A failure here shows no labels and returns the user to the gateway index.
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                // Runs before the view is rendered, so the view does no legacy work.
                ClearLegacyEInfoState();
            }

            // The print view is rendered even when no equipment qualified; the list is then empty.
            return View("QRCodesPrint", qrList);
        }

        /// <summary>
        /// Builds the QR code access token. uses the MobileAccessToken setting, combined with the locationId.
        /// </summary>
        /// <param name="LocationID"></param>
        private string BuildToken(int LocationID)
        {
            // If the setting is missing, concatenating null gives an empty string, so the text
            // becomes ":" followed by the location id.
            string token = ConfigurationManager.AppSettings["MobileAccessToken"];
            // For a setting of "abc" and location 42, the text encrypted next is "abc:42".
            token += ":" + LocationID;
            // A new utility instance is made for each token, because Encrypt is called on an
            // instance.
            DGUtils utils = new DGUtils();
            // Encrypts with "QRCodeAccess" as its second argument and URL-encodes the result, so
            // it can be appended straight after "key=" in the label URL.
            return HttpUtility.UrlEncode(utils.Encrypt(token, "QRCodeAccess"));
        }

        /// <summary>
        /// EquipmentList: Retrieve a list of Equipments..
        /// </summary>
        public ActionResult EquipmentList(int Mode, Boolean IncludeItems)
        {
            // Rendered after the finally block, as the other list actions are.
            var elst = new Models.EquipmentList();

            // Same try/catch/finally shape as the other list actions.
            try
            {
                // Opened before the load, which needs it.
                InitLegacyEInfoState();
                
                // Unlike the other equipment list actions, this one leaves the service filter,
                // kept state and from-mix flag unchanged. A list shown here therefore returns
                // wherever the previous action set it to. Both Mode and IncludeItems pass straight
                // to the loader.
                elst.Load(Mode, "", IncludeItems);

            }
            catch (System.ApplicationException ex)
            {
                // Redirect to the gateway index on an ApplicationException.
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                // Released whether or not the load succeeded.
                ClearLegacyEInfoState();
            }

            // Partial view for Ajax calls and child actions, full Equipments page otherwise.
            if (Request.IsAjaxRequest() || ControllerContext.IsChildAction)
                return PartialView("EquipmentsPartial", elst);
            // Full page for a normal request.
            return View("Equipments", elst);
        }

        /// <summary>
        /// EquipmentView - Retrieve an Equipment.
        /// </summary>
        public ActionResult EquipmentView(int? id)
        {

            // Built before the try block so that EquipmentID can act as the success marker after
            // the finally block.
            var equipment = new Models.Equipment();
            // A missing id becomes 0, which fails the access check and ends in the redirect at the
            // bottom.
            equipment.EquipmentID = id ?? 0;

            // Covers the access check, the load and the rights checks.
            try
            {
                // Required before the access check, which reads session and database state.
                InitLegacyEInfoState();

                // Access is checked before anything is loaded. On denial the id is set to 0, which
                // later selects the redirect instead of the view.
                if (equipment.CanAccessEquipment(equipment.EquipmentID))
                {
                    // Loads all fields the view needs, including IsMetered, which is used for the
                    // meter rights below.
                    equipment.Load(equipment.EquipmentID);

                    // Set to false first so the view always finds a value, even when the setting
                    // is missing.
                    ViewBag.HasPrimaryNote = false;

                    // Read on every view, so a settings change takes effect without a restart of
                    // this controller.
                    string val = System.Configuration.ConfigurationManager.AppSettings[_primaryNoteKey];
                    // The note needs both a true company-customer status and a non-empty setting;
                    // the setting's value is checked next.
                    if (equipment.GetCompanyCustomerStatus() && val != null && val.Length > 0)
                    {
                        // "1" counts only in exactly that form, while "true" and "yes" count in
                        // any case. For example "Yes" turns the note on, and "0" or "on" leaves it
                        // off.
                        if (val == "1" || val.ToLower() == "true" || val.ToLower() == "yes")
                        {
                            // The only place this flag becomes true.
                            ViewBag.HasPrimaryNote = true;
                        }
                    }


                    // This overload of SimpleAccessCheck needs three out variables. Each of the
                    // four calls below overwrites them, and they are not read afterwards.
                    int iCustomerID, iMasterCustomerID, iFeatures;
                    // Each ViewBag flag holds the result of one rights check for the session user.
                    ViewBag.HasSalesRights = DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.SalesAndQuotes, out iCustomerID, out iMasterCustomerID, out iFeatures);
                    ViewBag.HasServiceRights = DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.ServiceCalls, out iCustomerID, out iMasterCustomerID, out iFeatures);
                    // Meter rights also need a metered equipment, so an unmetered asset never
                    // shows the meter section, whatever the user's rights.
                    ViewBag.HasMetersRights = DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.MeterReadings, out iCustomerID, out iMasterCustomerID, out iFeatures) && equipment.IsMetered;
                    ViewBag.HasServiceHistoryRights = DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.SeeAllCustomer, out iCustomerID, out iMasterCustomerID, out iFeatures);
                }
                else
                {
                    // Access denied: a zero id makes the code after the finally block redirect
                    // instead of rendering.
                    equipment.EquipmentID = 0;
                }
            }
            catch (System.ApplicationException ex)
            {
                // An ApplicationException during the check or the load ends at the gateway index.
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                // Released before the view is chosen.
                ClearLegacyEInfoState();
            }

            // A loaded equipment is shown. Otherwise the user returns to the full Equipments list,
            // or to EquipmentMix when the session's from-mix flag is set. SetCanceledState writes
            // that flag, and SetNormalState clears it.
            if (equipment.EquipmentID > 0)
                return View("EquipmentView", equipment);
            else if (!_bAccessIsFromMix)
                return RedirectToAction("Equipments", "Service", new { Mode = Models.EquipmentListMode.All });
            // Reached only when the equipment was not shown and the access came from the mix.
            return RedirectToAction("EquipmentMix", "Service");
        }

        /// <summary>
        /// EquipmentViewByItemID: Retrieve an Equipment by its item id.
        /// </summary>
        public ActionResult EquipmentViewByItemID(int? id)
        {

            // ItemID plays the same role here that EquipmentID plays in EquipmentView: above zero
            // means the item was loaded.
            var equipment = new Models.Equipment();
            equipment.ItemID = id ?? 0;

            // Same structure as EquipmentView.
            try
            {
                // Opened before the access check.
                InitLegacyEInfoState();

                // Denied access sets the id to 0 without loading anything.
                if (equipment.CanAccessItem(equipment.ItemID))
                {
                    // Fills the equipment model from the item, for the same EquipmentView page.
                    equipment.LoadItem(equipment.ItemID);

                    // Out variables are required by the overload but not used.
                    int iCustomerID, iMasterCustomerID, iFeatures;
                    ViewBag.HasSalesRights = DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.SalesAndQuotes, out iCustomerID, out iMasterCustomerID, out iFeatures);
                    ViewBag.HasServiceRights = DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.ServiceCalls, out iCustomerID, out iMasterCustomerID, out iFeatures);
                    // Unlike EquipmentView, meter rights here do not depend on IsMetered.
                    ViewBag.HasMetersRights = DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.MeterReadings, out iCustomerID, out iMasterCustomerID, out iFeatures);
                    ViewBag.HasServiceHistoryRights = DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.SeeAllCustomer, out iCustomerID, out iMasterCustomerID, out iFeatures);
                }
                else
                {
                    // Zero selects the redirect below.
                    equipment.ItemID = 0;
                }
            }
            catch (System.ApplicationException ex)
            {
                // Gateway index on an ApplicationException.
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                // Released before the view is chosen.
                ClearLegacyEInfoState();
            }

            // Same decision between view and redirect as in EquipmentView, keyed on ItemID.
            if (equipment.ItemID > 0)
                return View("EquipmentView", equipment);
            else if (!_bAccessIsFromMix)
                return RedirectToAction("Equipments", "Service", new { Mode = Models.EquipmentListMode.All });
            // Back to the mix when the session flag says access came from there.
            return RedirectToAction("EquipmentMix", "Service");
        }

        #region "EquipmentMix"

        /// <summary>
        /// EquipmentMix: Retrieve the EquipmentMix Model.
        /// </summary>
        public ActionResult EquipmentMix()
        {
            // Rendered after the finally block, as elsewhere.
            var em = new Models.EquipmentMix();

            // Filter state and load share one try block.
            try
            {
                // The canceled state set next passes true for from-mix, so later views of
                // equipment or calls redirect back to the mix. It also passes true for
                // history-checked, so the filter takes the cleared and invoiced statuses from the
                // options without a rights check. With every option off, the filter becomes
                // "'P','S','D','X'".
                InitLegacyEInfoState();

                // DGW-1297
                _sServiceFilter = SetCanceledState(true, true);

                // Loads the mix model after the filter is set.
                em.Load();

            }
            catch (System.ApplicationException ex)
            {
                // Gateway index on an ApplicationException.
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                // Released before rendering.
                ClearLegacyEInfoState();
            }

            // View named after the action.
            return View(em);
        }

        /// <summary>
        /// EquipmentMixItems: Retrieve a list of Equipments..
        /// </summary>
        public ActionResult EquipmentMixItems(string Text)
        {
            // List filled by the mix search below.
            var elst = new Models.EquipmentList();

            // Same structure as EquipmentMix.
            try
            {
                // Required before the filter and the load.
                InitLegacyEInfoState();

                // DGW-1297
                _sServiceFilter = SetCanceledState(true, true);
                // Stores AllHistory as the last mode, so any later redirect back to the call list
                // from a mix item opens the history list.
                _iLastServiceMode = (int)Constants.enmServiceHistory.AllHistory;

                //####Careful MIX= strictly BY "ITEM_TASK"####
                elst.Load(Models.EquipmentListMode.MixItems, Text);
            }
            catch (System.ApplicationException ex)
            {
                // Gateway index on an ApplicationException.
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                // Released before rendering.
                ClearLegacyEInfoState();
            }

            // Always the full Equipments page, even for Ajax requests, unlike the other equipment
            // list actions.
            return View("Equipments", elst);
        }

        #endregion // "EquipmentMix"


        #region "EquipmentMoveOrder"

        /// <summary>
        /// EquipmentMoveOrder: Retrieve the EquipmentMoveOrder Model.
        /// </summary>
        public ActionResult EquipmentMoveOrder()
        {
            // The move-order form model; its equipment list is created on the next line.
            var em = new Models.EquipmentMoveOrder();
            // Must exist before its Load call below, because the model does not create it here.
            em.Equipment = new Models.EquipmentList();

            // Covers all loading and the contact lookup.
            try
            {
                // Required before the loads.
                InitLegacyEInfoState();

                // All equipment, no search text, items excluded, as the choices in the move form.
                em.Equipment.Load(Models.EquipmentListMode.All, "", false);
                // Loads the locations offered as move targets.
                em.LoadLocations();

                // The request date starts as the current server time.
                em.RequestDate = new DGUtils.DGDateTime() { Date = DateTime.Now };
                // Copied to the model so the view knows whether the requestor name may be typed
                // freely.
                em.DoNotEnforceContractIdentity = Globals.Configuration.Settings.DoNotEnforceContactIdentity;
                // When contact identity is enforced, the requestor is filled in from the session
                // contact's preferred full name.
                if (!em.DoNotEnforceContractIdentity)
                {
                    // Looks up the contact data for the contact id held in the session.
                    einfo.Contact.Data d = einfo.Contact.GetContactData(Globals.Environment.Session.ContactID);
                    em.RequestorName = d.PrefFullName;
                }
            }
            catch (System.ApplicationException ex)
            {
                // Gateway index on an ApplicationException.
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                // Released before rendering.
                ClearLegacyEInfoState();
            }

            // View named after the action.
            return View(em);
        }

        /// <summary>
        /// EquipmentMoveOrder: Save the posted EquipmentMoveOrder.
        /// </summary>
        [HttpPost]
        public ActionResult EquipmentMoveOrder(Models.EquipmentMoveOrder moveOrder)
        {
            // The save runs between the legacy state being opened and released.
            try
            {
                // Required before Save.
                InitLegacyEInfoState();

                // The model saves itself; any ApplicationException skips the redirect to the
                // history.
                moveOrder.Save();
            }
            catch (System.ApplicationException ex)
            {
                // A failed save ends at the gateway index.
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                // Released on both paths.
                ClearLegacyEInfoState();
            }

            // After a save the user sees the open move orders, where the new order is listed.
            return RedirectToAction("EquipmentMoveHistory", "Service", new { Mode = Models.EquipmentMoveOrderListMode.Open });
        }

        /// <summary>
        /// EquipmentMoveHistory: Retrieve the list of equipment move orders.
        /// </summary>
        public ActionResult EquipmentMoveHistory(int Mode)
        {
            // Move-order list filled for the requested mode.
            var em = new Models.EquipmentMoveOrderList();

            // Same try/catch/finally shape as elsewhere.
            try
            {
                // Required before the load.
                InitLegacyEInfoState();

                // Kept on the model so the view knows which mode it shows; the same value goes to
                // Load.
                em.ListMode = Mode;
                em.Load(Mode);

            }
            catch (System.ApplicationException ex)
            {
                // Gateway index on an ApplicationException.
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                // Released before rendering.
                ClearLegacyEInfoState();
            }

            // Explicit view name, so this view also serves the redirect from the move-order save.
            return View("EquipmentMoveHistory", em);
        }
        #endregion // "EquipmentMoveOrder"


        #region "Meters"
        /// <summary>
        /// Reached without a login; the access code in "ac" takes the place of the user's session
        /// identity.
        /// </summary>
        [AllowAnonymous]
        public ActionResult AgentMeters(string ac)
        {
            // Also carries the error message shown when the code is missing.
            var elst = new Models.EquipmentList();
            // The gateway controller is created only to set the UI language from the browser's
            // languages before any message is chosen.
            var gateway = new GatewayController();
            gateway.SetUILanguage(Request.UserLanguages);

            // An empty or blank code ends here without touching the database. A local request gets
            // the configuration hint in English; any other request gets the localized
            // invalid-token message.
            if (string.IsNullOrWhiteSpace(ac))
            {
                elst.ErrorMsg = einfo.Utils.IsLocalRequest ? "There appears to be a configuration problem. Here are two suggestions: 1. Make sure you are NOT previewing from within e-automate, or 2. Make sure that the e-info URL set in the e-Agent task or in e-automate options is pointed to the e-info application root." : ResErrors.ACCESS_TOKEN_IS_INVALID;
                // The same MetersAuto view shows the error.
                return View("MetersAuto", elst);
            }

            // Connection, sign-out, rights check and load share one try block.
            try
            {
                // Unlike the logged-in actions, this one opens the connection itself before the
                // legacy state.
                InitConnection();
                // Opened after the connection.
                InitLegacyEInfoState();

                // An existing forms login is ended, so this page works only from the access code.
                if (User.Identity.IsAuthenticated)
                {
                    // FormsAuthentication.SignOut removes the authentication ticket for this
                    // response.
                    FormsAuthentication.SignOut();
                }

                // Out variables required by the overload and not read afterwards.
                int iCustomerID, iMasterCustomerID, iFeatures;
                // The equipment rights shown on the page come from the rights check.
                ViewBag.HasEquipmentRights = DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.ItemsHistory, out iCustomerID, out iMasterCustomerID, out iFeatures);
                // The list is loaded for the given access code.
                elst.LoadForAgentMeters(ac);
            }
            catch (System.ApplicationException ex)
            {
                // Gateway index on an ApplicationException.
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                // Released before rendering.
                ClearLegacyEInfoState();
            }

            // The same view serves both the error case and the loaded list.
            return View("MetersAuto", elst);
        }

        #region Get Meters

        /// <summary>
        /// Meters: Retrieve a list of Equipments that are 'Meter' based.
        /// </summary>
        public ActionResult Meters(string Text = "", int Mode = 0)
        {
            // Loaded with the mode and search text given, which default to 0 and empty text.
            var elst = new Models.EquipmentList();

            // Same structure as the other list actions.
            try
            {
                // Required before the rights check and the load.
                InitLegacyEInfoState();

                // Out variables required by the overload.
                int iCustomerID, iMasterCustomerID, iFeatures;
                // Drives whether the view links each meter to its equipment page.
                ViewBag.HasEquipmentRights = DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.ItemsHistory, out iCustomerID, out iMasterCustomerID, out iFeatures);
                // Arguments are passed in mode, text order.
                elst.LoadForMeters(Mode, Text);
            }
            catch (System.ApplicationException ex)
            {
                // Gateway index on an ApplicationException.
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                // Released before rendering.
                ClearLegacyEInfoState();
            }

            // View named after the action.
            return View(elst);
        }

        /// <summary>
        /// Meters: Post the meters of every Equipment in the list.
        /// </summary>
        [HttpPost]
        public ActionResult Meters(Models.EquipmentList list)
        {
            // Starts true and becomes false once any equipment fails. Every equipment is still
            // posted after a failure.
            bool bAllPosted = true;
            // Opened directly here, with no try/finally around the loop.
            InitLegacyEInfoState();

            // Every posted equipment is handled in order.
            foreach (var eq in list.Equipments)
            {
                // PostMeters returns false for a failed post; the loop keeps going so the other
                // assets are still posted.
                if (eq.PostMeters() == false)
                    bAllPosted = false;
            }
            // Released once all equipment has been posted.
            ClearLegacyEInfoState();

            // On any failure the posted list is shown again, carrying whatever results PostMeters
            // put on each equipment.
            if (!bAllPosted)
                return View(list);

            // The gateway index follows only when every post succeeded.
            return RedirectToAction("Index", "Gateway");
        }

        #endregion // Get Meters        

        #region Meter History
        /// <summary>
        /// Get Reading history for this Equipment
        /// </summary>
        public ActionResult MeterHistory(int EquipmentID, bool GetFullHistory)
        {
            // The readings list on this model is what the action returns as JSON.
            var eq = new Models.Equipment();

            // Same try/catch/finally shape.
            try
            {
                // Required before the history query.
                InitLegacyEInfoState();

                // Fills the readings for the equipment, the full history or not according to
                // GetFullHistory.
                eq.GetMeterHistory(EquipmentID, GetFullHistory);
            }
            catch (System.ApplicationException ex)
            {
                // On an ApplicationException the caller gets a redirect rather than JSON.
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                // Released before the JSON is built.
                ClearLegacyEInfoState();
            }
            // AllowGet is required because the result is JSON returned to a GET request.
            return Json(eq.MeterReadings, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Returns how many readings the equipment has, for example the JSON string "12" for twelve
        /// readings.
        /// </summary>
        public ActionResult MeterHistoryCount(int EquipmentID)
        {
            // Used only for its count method.
            var eq = new Models.Equipment();
            // Stays 0 if the count is not reached.
            int Count = 0;

            // Same structure as MeterHistory.
            try
            {
                // Required before the count.
                InitLegacyEInfoState();

                // The count for the given equipment.
                Count = eq.GetMeterHistoryCount(EquipmentID);
            }
            catch (System.ApplicationException ex)
            {
                // Redirect instead of JSON on an ApplicationException.
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                // Released before the response.
                ClearLegacyEInfoState();
            }
            // The count is sent as a string, not a number.
            return Json(Count.ToString(), JsonRequestBehavior.AllowGet);
        }
        #endregion

        /// <summary>
        /// Reachable without a login, like AgentMeters.
        /// </summary>
        [AllowAnonymous]
        public ActionResult ValidateMeter(Models.MeterReading meter)
        {
            // Validation runs between the legacy state being opened and released.
            try
            {
                // Required before Validate.
                InitLegacyEInfoState();

                // Validate sets fields on the posted reading, including the Severity, SeverityType
                // and IsMissing that SaveSingleMeter reads, and the same object is sent back as
                // JSON.
                meter.Validate();
            }
            catch (System.ApplicationException ex)
            {
                // Redirect instead of JSON on an ApplicationException.
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                // Released before the response.
                ClearLegacyEInfoState();
            }
            // Echoes the reading as Validate left it.
            return Json(meter, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Updates multiple assets data on single submission
        /// </summary>
        /// <param name="allMeters"></param>
        [AllowAnonymous]
        public ActionResult SaveAllMeters(List<Models.AllMetersToSave> allMeters)
        {
            // One response per asset, in the order posted; it is returned even when an
            // ApplicationException stops the loop.
            List<DGMeterResponse> responses = new List<DGMeterResponse>();
            // The rights check and the whole loop share one try block.
            try
            {
                // Required before the rights check and every save.
                InitLegacyEInfoState();
                // Without meter rights the response is an empty JSON string, not a list, and
                // nothing is saved.
                if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.MeterReadings))
                {
                    // The finally block still releases the state after this return.
                    return Json("", JsonRequestBehavior.AllowGet);
                }

                // Each asset is saved on its own. Database failures in SaveSingleMeter come back
                // as a failed response, so the assets after it are still tried.
                foreach (var meter in allMeters)
                {
                    // One asset's date and readings are passed on together.
                    var sm = SaveSingleMeter(meter.EquipmentID, meter.ReadingDate, meter.MeterReads);
                    // Added whether the save succeeded or not.
                    responses.Add(sm);
                }
            }
            catch (System.ApplicationException ex)
            {
                // An ApplicationException ends the loop; the responses gathered so far are still
                // returned.
                _ = ex.Message;
            }
            finally
            {
                // Released before the response.
                ClearLegacyEInfoState();
            }

            // AllowGet is needed because the response is returned for a GET as well.
            return Json(responses, JsonRequestBehavior.AllowGet);
        }


        /// <summary>
        /// Method to post meters once they have been validated
        /// </summary>
        /// <param name="EquipmentID"></param>
        /// <param name="ReadingDate"></param>
        /// <param name="meterReads"></param>
        private DGMeterResponse SaveSingleMeter(int EquipmentID, string ReadingDate, List<Models.MeterReading> meterReads)
        {
            // EquipmentID is set at the start, so every response, even a failed one, names its
            // asset.
            var returner = new DGMeterResponse();

            // An ApplicationException from validation or elsewhere ends in a failed response;
            // other exception types leave the method.
            try
            {
                // Set before any step that can fail.
                returner.EquipmentID = EquipmentID;

                // Parsed with the current culture; text that cannot be read as a date throws
                // FormatException, which this method does not catch.
                DateTime dtReadingDate = DateTime.Parse(ReadingDate);
                // Stays HandHeld unless some reading has a severity above zero.
                int MeterSourceID = (int)Constants.enmMeterSource.HandHeld;
                // The group id comes from the first procedure's output; the two counters decide
                // whether anything is posted.
                int MeterReadingGroupID = 0, iAssetMeterCount = 0, iTotalMissing = 0;

                // Stays true until a reading with SeverityType above zero is found.
                bool isGroupValid = true;
                // Set only after the first pass.
                bool isAllMissing = false;

                // Set again for each reading in the second pass.
                bool IsValidForBilling;

                // Copies of the last reading's validation results, used inside the first loop.
                int Severity = 0;
                // Missing flag of the reading being checked.
                bool IsMissing = false;
                // A value above zero marks the whole group invalid.
                int SeverityType = 0;


                // Save each valid reading


                foreach (var meter in meterReads)
                {
                    // First pass: each reading is given the asset and the date before Validate,
                    // which fills the fields read next.
                    meter.EquipmentID = EquipmentID;
                    meter.ReadingDate = dtReadingDate;
                    // Validation must come before the checks below, which read its results.
                    meter.Validate();

                    // Copied from the reading just validated.
                    Severity = meter.Severity;
                    IsMissing = meter.IsMissing;
                    SeverityType = meter.SeverityType;

                    // Severity above zero alone only switches the source to WebProcessor;
                    // SeverityType above zero also marks the whole group invalid. For readings
                    // (Severity 1, type 0) and (0, 0) the group stays valid with source
                    // WebProcessor; one reading with type 1 makes the group invalid.
                    if (Severity > 0)
                    {
                        // We found an invalid reading in here, so mark the group invalid.
                        MeterSourceID = (int)Constants.enmMeterSource.WebProcessor;

                        // Only a positive SeverityType affects the group's validity.
                        if (SeverityType > 0)
                        {
                            // We must mark the whole group invalid.
                            isGroupValid = false;
                        }
                    }

                    // Counts readings that Validate reported as missing.
                    if (IsMissing)
                    {
                        // Compared with the total after the loop.
                        iTotalMissing++;
                    }
                    // Counts every reading, missing or not.
                    iAssetMeterCount++;
                }


                // All missing holds exactly when both counts are equal. An empty meterReads list
                // also counts as all missing, since 0 equals 0, so nothing is posted for it.
                if (iTotalMissing != iAssetMeterCount)
                {
                    // At least one reading is present.
                    isAllMissing = false;
                }
                else
                {
                    // Every reading is missing, or there are none.
                    isAllMissing = true;
                }

                // The four procedures below run only when at least one reading is present, and in
                // this order: group insert, reading inserts, history post, virtual calculation.
                if (!isAllMissing)
                {
                    // One command object is reused for all four procedures; its parameters are
                    // cleared between them.
                    Command cmmd = new Command();
                    // Creates the reading group that every reading below is attached to.
                    cmmd.SetProcedure("MT_MeterReadingGroups_Insert");
                    // Declared as an output so the new group id can be read once the procedure has
                    // run.
                    cmmd.AddInt("@vi_MeterReadingGroupID", 8, Command.ParameterDirection.OUTPUT);
                    cmmd.AddInt("@vi_EquipmentID", EquipmentID);
                    // HandHeld, or WebProcessor when any reading had a severity.
                    cmmd.AddInt("@vi_MeterSourceID", MeterSourceID);
                    // Every reading shares the one date parsed above.
                    cmmd.AddDate("@vd_ReadingDate", dtReadingDate);
                    // No billing-date override is passed.
                    cmmd.AddString("@vd_OverrideBillingDate", null);
                    // No reference id is passed; the two reference texts are empty.
                    cmmd.AddString("@vi_ReferenceID", null);
                    cmmd.AddString("@vs_Reference", string.Empty);
                    cmmd.AddString("@vs_SubReference", string.Empty);
                    // The group is filed as a meter receipt.
                    cmmd.AddInt("@vi_TransactionTypeID", (int)einfo.Constants.enmTransactionType.MeterReceipt);
                    // False when any reading had a positive SeverityType.
                    cmmd.AddBool("@vb_IsValid", isGroupValid);
                    cmmd.AddBool("@vb_UsedByWarranty", false);
                    // "admin" is the updator for every record this method writes.
                    cmmd.AddString("@vs_UpdatorID", "admin");

                    // The failure message is set before the call, so if the call fails the
                    // response already names the step that failed. Each later step replaces it
                    // with its own.
                    returner.ResponseMessage = "Call to MT_MeterReadingGroups_Insert failed with EquipmentID = " + EquipmentID.ToString();
                    // A failure here returns at once; no readings are inserted.
                    try
                    {
                        // Any exception type is caught for this call, not only
                        // ApplicationException.
                        Connection.ExecuteCommand(cmmd);
                    }
                    catch (Exception ex)
                    {
                        // The exception text is not copied into the response.
                        _ = ex.Message;
                        returner.IsSuccess = false;
                        // Returned with the group-insert message set above.
                        return returner;
                    }

                    // The new group id, used by every reading insert and both later procedures.
                    MeterReadingGroupID = cmmd.ParameterInt("@vi_MeterReadingGroupID");

                    // The same command is switched to the reading insert; its parameters are
                    // cleared at the top of each pass.
                    cmmd.SetProcedure("MT_MeterReadings_Insert");

                    // Second pass over the readings already validated above.
                    foreach (var meter in meterReads)
                    {
                        // Removes the previous reading's parameters, and on the first pass the
                        // group insert's parameters.
                        cmmd.ClearParameters();

                        // A positive SeverityType makes this reading invalid for billing, whatever
                        // its Severity.
                        if (meter.SeverityType > 0)
                        {
                            // Also sent below as the reading's IsValid value.
                            IsValidForBilling = false;
                        }
                        else
                        {
                            // A reading with SeverityType 0 counts as valid for billing.
                            IsValidForBilling = true;
                        }

                        // An invalid reading has its actual value replaced by the -1 marker
                        // checked below.
                        if (IsValidForBilling == false)
                        {
                            // Overwrites the reading's own actual value.
                            meter.ActualReading = -1;
                        }

                        // Output parameter for the new reading id; it is not read afterwards.
                        cmmd.AddInt("@vi_MeterReadingID", 8, Command.ParameterDirection.OUTPUT);
                        // Links the reading to the group created above.
                        cmmd.AddInt("@vi_MeterReadingGroupID", MeterReadingGroupID);
                        cmmd.AddInt("@vi_MeterID", meter.MeterID);
                        // Display value as a decimal with precision 18 and scale 6.
                        cmmd.AddDecimal("@vd_Display", meter.DisplayReading, 18, 6);
                        // True both for readings forced to -1 above and for any reading whose
                        // actual value was already -1; both go through AddZNDouble with 0 instead
                        // of the value.
                        if (meter.ActualReading == -1)
                        {
                            // Zero is passed through AddZNDouble.
                            cmmd.AddZNDouble("@vd_Actual", 0);
                        }
                        else
                        {
                            // Valid readings send their actual value as a decimal with precision
                            // 18 and scale 6.
                            cmmd.AddDecimal("@vd_Actual", meter.ActualReading, 18, 6);
                        }
                        // Credits go through AddZNInt with 0.
                        cmmd.AddZNInt("@vd_Credits", 0);
                        cmmd.AddString("@vs_Remarks", string.Empty);
                        // Billing validity for this reading alone.
                        cmmd.AddBool("@vb_IsValidForBilling", IsValidForBilling);
                        cmmd.AddBool("@vb_IsEstimate", false);
                        cmmd.AddBool("@vb_IsOverEstimate", false);
                        cmmd.AddString("@vi_OverriddenID", null);
                        cmmd.AddBool("@vb_WasReset", false);
                        // No reset is recorded: WasReset is false and the reset value is 0.
                        cmmd.AddInt("@vb_ResetValue", 0);
                        // Rollover comes from the reading itself.
                        cmmd.AddBool("@vb_IsRollOver", meter.IsRollover);
                        // The same value as billing validity.
                        cmmd.AddBool("@vb_IsValid", IsValidForBilling);
                        cmmd.AddString("@vs_UpdatorID", "admin");
                        // All three post flags are set for every reading.
                        cmmd.AddBool("@vb_PostGeneral", true);
                        cmmd.AddBool("@vb_PostToMTMeters", true);
                        cmmd.AddBool("@vb_PostToSCContractDetailMeters", true);

                        // Names both the meter and the group, so a failed response shows which
                        // reading stopped the post.
                        returner.ResponseMessage = "Call to MT_MeterReadings_Insert failed with EquipmentID = " + EquipmentID.ToString() + " MeterID = " +
                                                       meter.MeterID + "ReadingGroupID = " + MeterReadingGroupID;
                        // A failed insert returns at once; the readings after it are not tried.
                        try
                        {
                            // Any exception type is caught here.
                            Connection.ExecuteCommand(cmmd);
                        }
                        catch (Exception ex)
                        {
                            // The exception text is not kept in the response.
                            _ = ex.Message;
                            returner.IsSuccess = false;
                            // Returned with the message for this meter.
                            return returner;
                        }

                    }

                    // Clears the last reading's parameters before the history procedure.
                    cmmd.ClearParameters();
                    // Runs once per group, after every reading has been inserted.
                    cmmd.SetProcedure("MT_MeterReadingGroup_PostToEquipmentHistory");
                    cmmd.AddInt("@vi_EquipmentID", EquipmentID);
                    cmmd.AddInt("@vi_MeterReadingGroupID", MeterReadingGroupID);
                    // The reading date also serves as the history date.
                    cmmd.AddDate("@vd_Date", dtReadingDate);
                    cmmd.AddString("@vs_UserID", "admin");
                    // Mode value 1 is passed to the procedure.
                    cmmd.AddInt("@vi_Mode", 1);

                    // Message for a failure of the history step.
                    returner.ResponseMessage = "Call to MT_MeterReadingGroup_PostToEquipmentHistory failed with EquipmentID = " + EquipmentID.ToString() + "ReadingGroupID = " + MeterReadingGroupID;
                    // A failure here leaves the readings inserted and skips the virtual
                    // calculation.
                    try
                    {
                        // Any exception type is caught.
                        Connection.ExecuteCommand(cmmd);
                    }
                    catch (Exception ex)
                    {
                        // The exception text is not kept.
                        _ = ex.Message;
                        returner.IsSuccess = false;
                        // Returned with the history-step message.
                        return returner;
                    }

                    // Clears the history parameters before the last procedure.
                    cmmd.ClearParameters();
                    // Last step; it runs only when the group and all of its readings have been
                    // posted.
                    cmmd.SetProcedure("MT_CalculateVirtuals");
                    cmmd.AddInt("@vi_MeterReadingGroupID", MeterReadingGroupID);
                    // The four result parameters are passed as null strings, and their values are
                    // not read.
                    cmmd.AddString("@ri_VirtualSeverity", null);
                    cmmd.AddString("@rb_VirtualIsValid", null);
                    cmmd.AddString("@rb_VirtualWithinSanityCheck", null);
                    cmmd.AddString("@ri_VirtualSeverityType", null);


                    // Message for a failure of the calculation step.
                    returner.ResponseMessage = "Call to MT_CalculateVirtuals failed with EquipmentID = " + EquipmentID.ToString() + "ReadingGroupID = " + MeterReadingGroupID;
                    // Failure here still returns a failed response, although everything before it
                    // has been written.
                    try
                    {
                        // Any exception type is caught.
                        Connection.ExecuteCommand(cmmd);
                    }
                    catch (Exception ex)
                    {
                        // The exception text is not kept.
                        _ = ex.Message;
                        returner.IsSuccess = false;
                        // Returned with the calculation message.
                        return returner;
                    }

                    // Success is reported only after all four procedures ran without an exception.
                    returner.ResponseMessage = ResErrors.METERS_WERE_POSTED;
                    // Cleared because at least one reading was present.
                    returner.IsAllMissing = false;
                    // The only place success is set.
                    returner.IsSuccess = true;
                }
                else
                {
                    // This branch is reached when every reading was missing, or when there were
                    // none.
                    if(isAllMissing)
                    {
                        // The two messages are joined with two spaces between them.
                        returner.ResponseMessage = ResErrors.NO_METERS_WERE_POSTED + "  " + ResErrors.ALL_METERS_WERE_MISSING;
                        // Lets the caller tell "nothing to post" apart from a failed post.
                        returner.IsAllMissing = true;
                    }
                    else
                    {
                        // Message telling the user to check each meter's status.
                        returner.ResponseMessage = ResErrors.NO_METERS_WERE_POSTED + "  " + ResErrors.CHECK_INDIVIDUAL_METERS_FOR_STATUS;
                        // Cleared in this branch.
                        returner.IsAllMissing = false;
                    }
                    // Nothing was posted, so the response counts as failed.
                    returner.IsSuccess = false;
                }

            }
            catch (System.ApplicationException ex)
            {
                // An ApplicationException, for example from Validate, returns whatever message was
                // set last, or none if it came before the first step.
                returner.IsSuccess = false;
                // Returns the failed response to SaveAllMeters.
                return returner;
            }

            // Reached after either the posted branch or the missing branch.
            return returner;
        }

        #endregion // "Meters"

        #region "ServiceCalls"

        /// <summary>
        /// ServiceCallSearch: Retrieve a list of ServiceCalls that match the search text.
        /// </summary>
        public ActionResult ServiceCallSearch(string Text)
        {
            // The search text is also stored on the model so the view can show it.
            var sclst = new Models.ServiceCallList();
            sclst.SearchText = Text;
            // The list title is the plain service-calls title, whatever the status filter.
            sclst.ListTitle = ResStrings.SERVICE_CALLS;

            // Rights check, filter and query share one try block.
            try
            {
                // Required before the rights check.
                InitLegacyEInfoState();

                // iCustomerID from this check is the customer id sent to the procedure below.
                int iCustomerID, iMasterCustomerID, iFeatures;
                // Without service-call rights the action returns null, which MVC renders as an
                // empty response. The finally block still releases the state.
                if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.ServiceCalls, out iCustomerID, out iMasterCustomerID, out iFeatures))
                    return null;

                // Filled below with the EXEC and its four parameters.
                SQLString sql = new SQLString();

                // DGW-1297                
                _sServiceFilter = SetCanceledState(false, false);

                // Wraps the text as a quoted LIKE pattern, so "abc" becomes "'%abc%'".
                // TrimStringToLength is then applied with 255 when it is bound.
                Text = string.Format("'%{0}%'", Text);
                // Same procedure as ServiceCalls, but the status filter is the one just stored in
                // the session and the search text is non-empty.
                sql.Append("EXEC Web_CustomerServiceDetail [@CustomerID], [@IsMasterMode], [@StatusFilter], [@SearchText]");
                // The filter comes from SetCanceledState(false, false). Canceled, cleared and
                // invoiced codes therefore appear only when the user holds the customer-wide
                // rights that SetFilterString checks.
                sql.addString("@StatusFilter", Globals.Environment.TrimStringToLength(_sServiceFilter, 64));
                // Customer id from the rights check.
                sql.addInt("@CustomerID", iCustomerID);
                sql.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);
                // Bound as the search argument of the procedure.
                sql.addString("@SearchText", Globals.Environment.TrimStringToLength(Text, 255));

                // Row set read one row at a time below.
                Results rec;
                // The maximum attachment size is read from the first call's notes only and reused
                // for every later row.
                var bCheckedAttachRights = false;
                // Holds that size once it has been read.
                int iAttSize = 0;

                // When the query does not succeed, the list is simply empty.
                if (Connection.ExecuteSQLStringWithRs(sql, out rec))
                {
                    // One service call per row, until HasMoreRecords returns false.
                    while (rec.HasMoreRecords())
                    {
                        // A new model for each row.
                        var sc = new Models.ServiceCall();

                        // The equipment number may lose a trailing "(model)" part further below.
                        sc.EquipmentNumber = rec.NZFieldValueString("EquipmentNumber");
                        // Also used below to load unread notes.
                        sc.CallID = rec.NZFieldValueID("CallID");
                        // Call number as text.
                        sc.CallNumber = rec.NZFieldValueString("CallNumber");
                        // Stay empty when the caller field has no phone or email part.
                        string caller = "", sCallerPhone = "", sCallerEmail = "";
                        // The combined caller text is split into caller name, phone and email.
                        GetCallerFields(rec.NZFieldValueString("Caller"), ref caller, ref sCallerPhone, ref sCallerEmail);
                        // Name part of the caller text.
                        sc.Caller = caller;
                        sc.Phone = sCallerPhone;
                        sc.Email = sCallerEmail;
                        // The open date must parse; a value that cannot be read throws
                        // FormatException, which the ApplicationException handler does not catch.
                        sc.OpenDate = DateTime.Parse(rec.NZFieldValueString("CallOpenDate"));

                        // Set only when the close date parses.
                        DateTime closeDate;
                        // A blank or unreadable close date leaves CloseDate unset.
                        if (DateTime.TryParse(rec.NZFieldValueString("CallCloseDate"), out closeDate))
                            sc.CloseDate = closeDate;


                        // Call type as stored.
                        sc.CallType = rec.NZFieldValueString("CallType");
                        sc.Description = rec.NZFieldValueString("Description");
                        // Turns a status code such as "P" into its localized text; unknown codes
                        // give an empty string.
                        sc.Status = GetStatusString(rec.NZFieldValueString("Status"));

                        //Fix for Date displayed as 01-Jan-1900 when the CallEstDate as NULL
                        if (rec.NZFieldValueInt("ShowEstDate") == 1)
                        {
                            // The estimated date is parsed only when the row flags it with
                            // ShowEstDate equal to 1.
                            sc.EstimatedDate = DateTime.Parse(rec.NZFieldValueString("CallEstDate"));
                        }
                        else
                        {
                            // MinValue marks "no estimated date" for the view.
                            sc.EstimatedDate = DateTime.MinValue;
                        }

                        // Address fields are copied unchanged.
                        sc.Address = rec.NZFieldValueString("Address");
                        sc.City = rec.NZFieldValueString("City");
                        sc.State = rec.NZFieldValueString("State");
                        sc.Zip = rec.NZFieldValueString("Zip");
                        // Customer number and name of the call.
                        sc.CustomerNumber = rec.NZFieldValueString("CustomerNumber");
                        sc.CustomerName = rec.NZFieldValueString("CustomerName");
                        // PO number as stored.
                        sc.PONumber = rec.NZFieldValueString("PONumber");

                        // Notes & Attachments - based on desktech rights
                        if ((bool)GetKeyFromSession("DeskTechIsLicensed"))
                        {
                            // Unread notes are loaded only when the session says DeskTech is
                            // licensed.
                            sc.CallNotes.LoadUnreadForCall(sc.CallID, false);
                            // Only the first row reads the size; later rows reuse it.
                            if (!bCheckedAttachRights)
                            {
                                // Read once from the first call's notes.
                                iAttSize = sc.CallNotes.GetMaxAttachSize();
                                // Stops the size from being read again.
                                bCheckedAttachRights = true;
                            }
                            // Every call gets the same size.
                            sc.CallNotes.MaxAttachFileSize = iAttSize;
                        }

                        //Parse the model out of the equip number when the model is not given.
                        if (!rec.FieldValueIsNull("Model"))
                        {
                            // A model column that is not null takes precedence over parsing the
                            // equipment number.
                            sc.EquipmentModel = rec.NZFieldValueString("Model");
                        }
                        else if (sc.EquipmentNumber.Contains("(") && sc.EquipmentNumber.Contains(")"))
                        {
                            // Takes the text between the first "(" and the first ")". For example
                            // "EQ100 (MX-5)" gives the model "MX-5", and the number then becomes
                            // "EQ100".
                            int StartIndex = sc.EquipmentNumber.IndexOf("(");
                            // The length is the index of ")" minus the index just after "(".
                            sc.EquipmentModel = sc.EquipmentNumber.Substring(StartIndex + 1, sc.EquipmentNumber.IndexOf(")") - (StartIndex + 1));
                            //This must follow the model line, because it changes the value the model is taken from
                            sc.EquipmentNumber = sc.EquipmentNumber.Substring(0, StartIndex).Trim();
                        }
                        // Serial number as stored.
                        sc.EquipmentSerialNumber = rec.NZFieldValueString("SerialNumber");

                        // Added once every field is set.
                        sclst.ServiceCalls.Add(sc);

                        // Advances to the next row; without it the loop would not end.
                        rec.MoveNext();
                    }
                }
            }
            catch (System.ApplicationException ex)
            {
                // Gateway index on an ApplicationException.
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                // Released before rendering.
                ClearLegacyEInfoState();
            }

            // Read again after the loop, so the view knows whether to show notes.
            ViewBag.DeskTechIsEnabled = (bool)GetKeyFromSession("DeskTechIsLicensed");

            // Uses the same view as ServiceCalls.
            return View("ServiceCalls", sclst);
        }

        /// <summary>
        /// AdjustModeBasedOnRights: Fall back to the last viewed list mode when the requested mode may not be shown.
        /// </summary>
        public int AdjustModeBasedOnRights(int iModeToCheck)
        {
            // Opens the legacy state itself, because the rights and option checks below need it
            // and ServiceCalls calls this before its own try block.
            InitLegacyEInfoState();
            // True when the user has customer-wide rights, which the history mode needs.
            bool bHistoryCheckDone = DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.SeeAllCustomer);

            //Prevent users with out "Service History" rights from viewing Service Calls in "Service History" Mode.
            //Redirect to their "Last Viewed" Service Call State [List Mode]
            var iMode = !bHistoryCheckDone && iModeToCheck == (int)Constants.enmServiceHistory.AllHistory ? _iLastServiceMode : iModeToCheck;
            // These three options decide which status-only list modes may be shown.
            bool bOnHoldShow = Globals.Configuration.GetOptionBool("SC_CallsOnHoldShow"),
            bClearedShow = Globals.Configuration.GetOptionBool("SC_CallsClearedShow"),
            bInvoicedShow = Globals.Configuration.GetOptionBool("SC_CallsInvoicedShow");

            // A mode whose option is off falls back to the last mode. For example, Cleared with
            // SC_CallsClearedShow off returns the value of _iLastServiceMode. That fallback is not
            // checked again.
            if ((iMode == (int)Constants.enmServiceHistory.Cleared && !bClearedShow) ||
            (iMode == (int)Constants.enmServiceHistory.Invoiced && !bInvoicedShow) ||
            (iMode == (int)Constants.enmServiceHistory.HoldCalls && !bOnHoldShow))
            {
                // The session's last mode replaces the hidden one.
                iMode = _iLastServiceMode;
            }
            // Either the requested mode or the last mode.
            return iMode;
        }

        /// <summary>
        /// ServiceCalls: Retrieve a list of ServiceCalls.
        /// </summary>
        public ActionResult ServiceCalls(int Mode)
        {
            // Filled from the procedure rows for the chosen mode.
            var sclst = new Models.ServiceCallList();
            // Be sure to adjust mode HERE, or subsequent customercare interactions will be problematic.
            Mode = AdjustModeBasedOnRights(Mode);

            // Rights check, filter, query and row reading share one try block.
            try
            {
                // Opened again after AdjustModeBasedOnRights opened it.
                InitLegacyEInfoState();
                // iCustomerID is passed to the procedure in every mode.
                int iCustomerID, iMasterCustomerID, iFeatures;
                // Without service-call rights an empty response is returned; the finally block
                // still releases the state.
                if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.ServiceCalls, out iCustomerID, out iMasterCustomerID, out iFeatures))
                    return null;

                // Built in the switch below.
                SQLString sql = new SQLString();

                // DGW-1297                
                SetNormalState();

                // Clearing the canceled state just before means ServiceCall will not restore an
                // older kept filter. Each mode runs the same procedure and stores its filter in
                // the session, so a later access check for a single call matches this list.
                switch (Mode)
                {
                    // The Cleared filter is written inline as an escaped SQL literal.
                    // '''C'',''CMP'',''OKB''' gives the value 'C','CMP','OKB', and the trailing ''
                    // is an empty search text.
                    case (int)Constants.enmServiceHistory.Cleared: // Supports Backwards-Compatibility for 'Clear'
                        // The first part of the EXEC; the status literal follows on the next line.
                        sql.Append("EXEC Web_CustomerServiceDetail [@CustomerID], [@IsMasterMode], ");
                        // Written inline rather than bound as a parameter.
                        sql.Append("'''C'',''CMP'',''OKB''', ''");
                        // Customer id from the rights check.
                        sql.addInt("@CustomerID", iCustomerID);
                        sql.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);

                        // DGW-1297                
                        _sServiceFilter = "'C','CMP','OKB'";

                        // Title of the cleared list.
                        sclst.ListTitle = ResStrings.SERVICE_CALLS_CLEARED;
                        // The stored filter above matches the inline literal.
                        break;
                    // Invoiced works the same way; the literal '''I''' gives the value 'I'.
                    case (int)Constants.enmServiceHistory.Invoiced:
                        // Empty search text at the end.
                        sql.Append("EXEC Web_CustomerServiceDetail [@CustomerID], [@IsMasterMode], '''I''', ''");
                        // Customer id from the rights check.
                        sql.addInt("@CustomerID", iCustomerID);
                        sql.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);

                        // DGW-1297
                        _sServiceFilter = "'I'";

                        // Title of the invoiced list.
                        sclst.ListTitle = ResStrings.SERVICE_CALL_INVOICED;
                        // Ends the invoiced case.
                        break;
                    // This mode and the next three bind one status code as a parameter instead of
                    // writing it inline.
                    case (int)Constants.enmServiceHistory.PendingCalls:
                        // Empty search text at the end.
                        sql.Append("EXEC Web_CustomerServiceDetail [@CustomerID], [@IsMasterMode], [@StatusFilter], ''");
                        // Customer id from the rights check.
                        sql.addInt("@CustomerID", iCustomerID);
                        sql.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);
                        // Pending only.
                        sql.addString("@StatusFilter", "'P'");

                        // DGW-1297                
                        _sServiceFilter = "'P'";

                        // Title of the pending list.
                        sclst.ListTitle = ResStrings.SERVICE_CALL_PENDING;
                        // Ends the pending case.
                        break;
                    // Dispatched only, bound the same way.
                    case (int)Constants.enmServiceHistory.DispatchedCalls:
                        // Same EXEC shape as pending.
                        sql.Append("EXEC Web_CustomerServiceDetail [@CustomerID], [@IsMasterMode], [@StatusFilter], ''");
                        // Customer id from the rights check.
                        sql.addInt("@CustomerID", iCustomerID);
                        sql.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);
                        // Dispatched status code.
                        sql.addString("@StatusFilter", "'D'");

                        // DGW-1297                
                        _sServiceFilter = "'D'";

                        // Title of the dispatched list.
                        sclst.ListTitle = ResStrings.SERVICE_CALL_DISPATCHED;
                        // Ends the dispatched case.
                        break;
                    // Scheduled only.
                    case (int)Constants.enmServiceHistory.ScheduledCalls:
                        // Same EXEC shape.
                        sql.Append("EXEC Web_CustomerServiceDetail [@CustomerID], [@IsMasterMode], [@StatusFilter], ''");
                        // Customer id from the rights check.
                        sql.addInt("@CustomerID", iCustomerID);
                        sql.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);
                        // Scheduled status code.
                        sql.addString("@StatusFilter", "'S'");

                        // DGW-1297                
                        _sServiceFilter = "'S'";

                        // Title of the scheduled list.
                        sclst.ListTitle = ResStrings.SERVICE_CALL_SCHEDULED;
                        // Ends the scheduled case.
                        break;
                    // On-hold only.
                    case (int)Constants.enmServiceHistory.HoldCalls:
                        // Same EXEC shape.
                        sql.Append("EXEC Web_CustomerServiceDetail [@CustomerID], [@IsMasterMode], [@StatusFilter], ''");
                        // Customer id from the rights check.
                        sql.addInt("@CustomerID", iCustomerID);
                        sql.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);
                        // On-hold status code.
                        sql.addString("@StatusFilter", "'H'");

                        // DGW-1297                
                        _sServiceFilter = "'H'";

                        // Title of the on-hold list.
                        sclst.ListTitle = ResStrings.SERVICE_CALL_ON_HOLD;
                        // Ends the on-hold case.
                        break;
                    // Any other mode, AllHistory included, shows the history. The filter is built
                    // with the history check counted as done, and never includes canceled calls,
                    // because the flag was just cleared. For example, with on-hold and cleared on
                    // and invoiced off, the filter is "'P','S','D','H','CMP','C','OKB'".
                    default:
                        // DGW-1297
                        _sServiceFilter = SetFilterString(true);

                        // Same EXEC shape, with the history filter bound.
                        sql.Append("EXEC Web_CustomerServiceDetail [@CustomerID], [@IsMasterMode], [@StatusFilter], ''");
                        // Customer id from the rights check.
                        sql.addInt("@CustomerID", iCustomerID);
                        sql.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);
                        // The filter just built and stored in the session.
                        sql.addString("@StatusFilter", _sServiceFilter);

                        // Title of the history list.
                        sclst.ListTitle = ResStrings.SERVICE_CALL_HISTORY;
                        // An unknown mode number is recorded as AllHistory.
                        Mode = (int)Constants.enmServiceHistory.AllHistory;
                        // Ends the history case.
                        break;
                }

                // Stored after that adjustment, so redirects back to the list reopen a known mode.
                _iLastServiceMode = Mode;

                // Row set read one row at a time below.
                Results rec;
                // The attachment size is read once from the first call and reused.
                var bCheckedAttachRights = false;
                // Holds that size.
                int iAttSize = 0;

                // When the query does not succeed, the list is empty.
                if (Connection.ExecuteSQLStringWithRs(sql, out rec))
                {
                    // One service call per row.
                    while (rec.HasMoreRecords())
                    {
                        // A new model for each row.
                        var sc = new Models.ServiceCall();

                        // A positive ItemID marks a call raised against an item rather than an
                        // equipment.
                        int iItemID = rec.NZFieldValueInt("ItemID");

                        // Such rows take the equipment number from the Item column.
                        sc.EquipmentNumber = rec.NZFieldValueString(iItemID > 0 ? "Item" : "EquipmentNumber");
                        // Also used below to load unread notes.
                        sc.CallID = rec.NZFieldValueID("CallID");
                        sc.CallNumber = rec.NZFieldValueString("CallNumber");
                        // Stay empty when the caller field has no phone or email part.
                        string caller = "", sCallerPhone = "", sCallerEmail = "";
                        // Splits the combined caller text, as in the search.
                        GetCallerFields(rec.NZFieldValueString("Caller"), ref caller, ref sCallerPhone, ref sCallerEmail);
                        sc.Caller = caller;
                        sc.Phone = sCallerPhone;
                        sc.Email = sCallerEmail;
                        // The open date must parse; failure throws FormatException.
                        sc.OpenDate = DateTime.Parse(rec.NZFieldValueString("CallOpenDate"));

                        // Set only when the close date parses.
                        DateTime closeDate;
                        // A blank close date leaves CloseDate unset.
                        if (DateTime.TryParse(rec.NZFieldValueString("CallCloseDate"), out closeDate))
                            sc.CloseDate = closeDate;

                        // Call type as stored.
                        sc.CallType = rec.NZFieldValueString("CallType");
                        sc.Description = rec.NZFieldValueString("Description");
                        // Code to localized status text; unknown codes give an empty string.
                        sc.Status = GetStatusString(rec.NZFieldValueString("Status"));

                        //Fix for Date displayed as 01-Jan-1900 when the CallEstDate as NULL
                        if (rec.NZFieldValueInt("ShowEstDate") == 1)
                        {
                            // Parsed only when the row sets ShowEstDate to 1.
                            sc.EstimatedDate = DateTime.Parse(rec.NZFieldValueString("CallEstDate"));
                        }
                        else
                        {
                            // MinValue means no estimated date.
                            sc.EstimatedDate = DateTime.MinValue;
                        }
                        // Address fields are copied unchanged.
                        sc.Address = rec.NZFieldValueString("Address");
                        sc.City = rec.NZFieldValueString("City");
                        sc.State = rec.NZFieldValueString("State");
                        sc.Zip = rec.NZFieldValueString("Zip");
                        // Customer number and name of the call.
                        sc.CustomerNumber = rec.NZFieldValueString("CustomerNumber");
                        sc.CustomerName = rec.NZFieldValueString("CustomerName");
                        // PO number as stored.
                        sc.PONumber = rec.NZFieldValueString("PONumber");

                        // User fields
                        string sU1Label = rec.NZFieldValueString("UserField1Label");
                        // Label and value pairs for the two user fields, read from the row.
                        string sU1Value = rec.NZFieldValueString("UserField1Value");
                        string sU2Label = rec.NZFieldValueString("UserField2Label");
                        string sU2Value = rec.NZFieldValueString("UserField2Value");

                        // If either label came from the row, all four row values are used.
                        if (!string.IsNullOrEmpty(sU1Label) || !string.IsNullOrEmpty(sU2Label))
                        {
                            // Labels and values as the procedure returned them.
                            sc.UserField1Label = sU1Label;
                            sc.UserField1Value = sU1Value;
                            sc.UserField2Label = sU2Label;
                            sc.UserField2Value = sU2Value;
                        }
                        else
                        {
                            // Otherwise the labels come from application settings and both values
                            // are empty.
                            sc.UserField1Label = ConfigurationManager.AppSettings["UserField1"];
                            sc.UserField2Label = ConfigurationManager.AppSettings["UserField2"];
                            // Empty values go with the settings labels.
                            sc.UserField1Value = ""; sc.UserField2Value = "";
                        }

                        // Notes & Attachments - based on desktech rights
                        if ((bool)GetKeyFromSession("DeskTechIsLicensed"))
                        {
                            // Unread notes are loaded only when DeskTech is licensed.
                            sc.CallNotes.LoadUnreadForCall(sc.CallID, false);
                            // Only the first row reads the size.
                            if (!bCheckedAttachRights)
                            {
                                // Read from the first call's notes.
                                iAttSize = sc.CallNotes.GetMaxAttachSize();
                                // Stops the size from being read again.
                                bCheckedAttachRights = true;
                            }
                            // Every call gets the same size.
                            sc.CallNotes.MaxAttachFileSize = iAttSize;
                        }

                        //Parse the model out of the equip number when the model is not given.
                        if (!rec.FieldValueIsNull("Model"))
                        {
                            // A model column that is not null takes precedence.
                            sc.EquipmentModel = rec.NZFieldValueString("Model");
                        }
                        else if (sc.EquipmentNumber.Contains("(") && sc.EquipmentNumber.Contains(")"))
                        {
                            // Same parsing of "(model)" out of the equipment number as in
                            // ServiceCallSearch.
                            int StartIndex = sc.EquipmentNumber.IndexOf("(");
                            // The length is the index of ")" minus the index just after "(".
                            sc.EquipmentModel = sc.EquipmentNumber.Substring(StartIndex + 1, sc.EquipmentNumber.IndexOf(")") - (StartIndex + 1));
                            //This must follow the model line, because it changes the value the model is taken from
                            sc.EquipmentNumber = sc.EquipmentNumber.Substring(0, StartIndex).Trim();
                        }
                        // Serial number as stored.
                        sc.EquipmentSerialNumber = rec.NZFieldValueString("SerialNumber");

                        // Added once every field is set.
                        sclst.ServiceCalls.Add(sc);

                        // Advances to the next row.
                        rec.MoveNext();
                    }
                }
            }
            catch (System.ApplicationException ex)
            {
                // Gateway index on an ApplicationException.
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                // Released before rendering.
                ClearLegacyEInfoState();
            }

            // Read again after the loop for the view.
            ViewBag.DeskTechIsEnabled = (bool)GetKeyFromSession("DeskTechIsLicensed");
            // View named after the action.
            return View(sclst);
        }

        /// <summary>
        /// Resets state to normal mode
        /// </summary>
        public void SetNormalState()
        {
            // Drops the mix, canceled and kept state together. The current filter and the last
            // mode are left as they are.
            _bAccessIsFromMix = false;
            // With this cleared, SetFilterString leaves 'X' out.
            _bIncludeCanceled = false;
            // With no kept filter, ServiceCall has nothing to restore.
            _sKeepServiceFilter = null;
            // 0 matches the value read when the session holds none.
            _iKeepServiceMode = 0;
        }

        /// <summary>
        /// Keeps the current filter and mode, and returns a filter that includes canceled calls.
        /// </summary>
        public string SetCanceledState(bool bFromMix, bool bHistoryCheckDone)
        {
            // The current filter and mode are saved before the caller overwrites the filter with
            // the value returned here.
            _sKeepServiceFilter = _sServiceFilter;
            // The last mode is saved with it.
            _iKeepServiceMode = _iLastServiceMode;
            // Decides whether the equipment views return to the mix.
            _bAccessIsFromMix = bFromMix;
            // Set before the filter is built, so the result includes 'X' whenever the history
            // statuses apply.
            _bIncludeCanceled = true;

            // A true bHistoryCheckDone skips the live rights check inside.
            return SetFilterString(bHistoryCheckDone);
        }

        // DGW-1297
        public string SetInboxState()
        {
            // Switches to the canceled state, not from the mix, with history counted as checked,
            // and stores the resulting filter.
            _sServiceFilter = SetCanceledState(false, true);

            // The same filter that was just stored in the session.
            return _sServiceFilter;
        }

        /// <summary>
        /// Builds the status filter in the quoted, comma-separated form that the list procedure and
        /// the access check receive.
        /// </summary>
        public string SetFilterString(bool bHistoryCheckDone)
        {
            // These three statuses are always included.
            string StatusFilter = "'P','S','D'"; //Pending, Scheduled, Dispatched
            // The options decide on-hold, cleared and invoiced.
            bool bOnHoldShow = Globals.Configuration.GetOptionBool("SC_CallsOnHoldShow"),
            bClearedShow = Globals.Configuration.GetOptionBool("SC_CallsClearedShow"),
            bInvoicedShow = Globals.Configuration.GetOptionBool("SC_CallsInvoicedShow");

            // On-hold depends only on its option, not on rights.
            if (bOnHoldShow) // Status "H"
                StatusFilter += ",'H'";

            // Canceled, cleared and invoiced need either a check already done by the caller or
            // customer-wide rights now. With everything on, the result is
            // "'P','S','D','H','X','CMP','C','OKB','I'".
            if (bHistoryCheckDone || DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.SeeAllCustomer))
            { // Status 'X','C','CMP','OKB','I'
                // Canceled only while the session flag is set.
                if (_bIncludeCanceled) // Status "X"
                    StatusFilter += ",'X'";
                // The three cleared codes together.
                if (bClearedShow) // Status "C","CMP","OKB"
                    StatusFilter += ",'CMP','C','OKB'";
                // Invoiced depends on its option.
                if (bInvoicedShow) // Status "I"
                    StatusFilter += ",'I'";
            }
            // Never empty: the three base statuses are always present.
            return StatusFilter;
        }

        /// <summary>
        /// ServiceCalls: Retrieve a ServiceCall.
        /// </summary>
        public ActionResult ServiceCall(int id)
        {
            // Loaded only after the access check passes.
            var sc = new Models.ServiceCall();

            // DGW-1297
            try
            {
                // Required before the filter restore and the access check.
                InitLegacyEInfoState();

                //Inititally we need to know if we are backing out of a 'include canceled' resource, back to mix.                
                if (!_bIncludeCanceled && _sKeepServiceFilter != null)
                {
                    // State As Currently Seated
                    _sServiceFilter = _sKeepServiceFilter;
                    // When the include-canceled flag is off but a kept filter exists, the kept
                    // filter and mode become current again. The kept copies are then dropped, so
                    // this happens only once.
                    _iLastServiceMode = _iKeepServiceMode;
                    // Reset Old State
                    _sKeepServiceFilter = null;
                    // Drops the kept mode together with the kept filter.
                    _iKeepServiceMode = 0;
                }

                // Do permissions-based filtering
                if (!sc.CanAccessServiceCall(id, _sServiceFilter))
                    return RedirectToAction("ServiceCalls", "Service", new { Mode = _iLastServiceMode }); //Back-On Failure To User-Set StockList

                //For showing attachments
                Models.NotificationList notifications = new Models.NotificationList();
                // Attachments are shown only when the notification target path is not empty.
                ViewBag.ShowAttachment = (notifications.GetTargetPath().Length > 0);

                // The DeskTech flag decides whether notes are loaded with the call.
                sc.Load(id, (bool)GetKeyFromSession("DeskTechIsLicensed"));

                // When we load the Service Call, we also need to load the related Equipment so that any 'Step' back works fully
                if (sc.EquipmentID > 0)
                {
                    // The equipment is loaded with the call's id and location, so its contact
                    // matches this call.
                    var eq = new Models.Equipment();
                    // Id taken from the call.
                    eq.EquipmentID = sc.EquipmentID;
                    // Location from the call.
                    eq.LocationIDOnCall = sc.LocationID;
                    // The call id is passed along with the equipment id.
                    eq.Load(eq.EquipmentID, id);

                    // Equipment contact details are copied onto the call for the view.
                    sc.EquipmentContact = eq.Contact;
                    sc.EquipmentContactEmail = eq.Email;
                    sc.EquipmentContactPhone = eq.ContactPhone;
                }
            }
            catch (System.ApplicationException ex)
            {
                // Gateway index on an ApplicationException.
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                // Released before rendering.
                ClearLegacyEInfoState();
            }

            // For the view's notes section.
            ViewBag.DeskTechIsEnabled = (bool)GetKeyFromSession("DeskTechIsLicensed");

            // View named after the action.
            return View(sc);
        }


        /// <summary>
        /// GetStatusString: Get the string status for the abbreviation
        /// </summary>
        private string GetStatusString(string abbreviation)
        {
            // Leading and trailing spaces are trimmed first, so "CMP " gives COMPLETED; any code
            // not listed gives an empty string.
            switch (abbreviation.Trim())
            {
                case "CMP": return ResStrings.COMPLETED;
                case "OKB": return ResStrings.OK_TO_INVOICE;
                case "X": return ResStrings.CANCELED;
                case "I": return ResStrings.INVOICED;
                case "P": return ResStrings.PENDING;
                case "S": return ResStrings.SCHEDULED;
                case "H": return ResStrings.ON_HOLD;
                case "D": return ResStrings.DISPATCHED;
                case "C": return ResStrings.CLEARED;
                default: return string.Empty;
            }
        }


        /// <summary>
        /// GetCallerFields: Parse out caller, phone and email from a combined DB hit based on Database delimiter " -- "
        /// </summary>
        private void GetCallerFields(string input, ref string caller, ref string phone, ref string email)
        {
            // Each " -- " becomes "|" and the text is split on "|", so a "|" already inside the
            // text also splits it. For "Front Desk -- 555.0100" the caller is "Front Desk" and the
            // phone is formatted from "5550100".
            string[] _callers = input.Replace(" -- ", "|").Split('|');
            // The first segment is always the caller name.
            caller = _callers[0];
            // The second segment is an email when it contains '@'; otherwise its digits become a
            // formatted phone.
            if (_callers.Length >= 2)
            {
                // An email segment is kept unchanged.
                if (_callers[1].Contains('@')) { email = _callers[1]; }
                else { phone = DGUtils.FormatPhone(DGUtils.StripNonNumeric(_callers[1]), true); }
            }
            // A third segment is handled the same way. If both segments are the same kind, the
            // third one wins.
            if (_callers.Length >= 3)
            {
                // An email segment is kept unchanged.
                if (_callers[2].Contains('@')) { email = _callers[2]; }
                else { phone = DGUtils.FormatPhone(DGUtils.StripNonNumeric(_callers[2]), true); }
            }
        }

        #region "ServiceCall CRUD"

        /// <summary>
        /// ServiceCallAdd: Retrieve a new uninitialized ServiceCall.
        /// </summary>
        public ActionResult ServiceCallAdd(int? eqID)
        {
            // A new call, prefilled for the form.
            var sc = new Models.ServiceCall();

            // Rights check and prefill share one try block.
            try
            {
                // Required before the rights checks.
                InitLegacyEInfoState();

                // Tells the view whether to offer equipment links.
                ViewBag.HasEquipmentRights = DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.ItemsHistory);

                // Without service-call rights the view is returned with no model.
                if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.ServiceCalls))
                    return View();

                // Pre-Populate caller from current contact
                sc.LoadContact();
                // The PO number starts as the customer's blanket PO, if any.
                sc.PONumber = Sales.GetBlanketPO();
                // Whether the form must require a PO number.
                sc.RequirePONum = Sales.GetRequirePONum();
                // The session contact is the caller by default.
                sc.CallerContactID = Globals.Environment.Session.ContactID;

                // Contacts of the session customer, offered as callers.
                sc.Contacts.LoadContactsForCustomer(Globals.Environment.Session.CustomerID, 0);

                // Prepopulate equipment number/description based on ID passed
                sc.EquipmentID = eqID ?? 0; // a serviceable item comes as -ItemID, as the form's equipment picker hands it over
                // Null or non-positive ids fail this test, so a negative item id keeps the value
                // just set but gets no equipment details.
                if (eqID > 0)
                {
                    // Only a positive id loads an equipment.
                    var eq = new Models.Equipment();
                    // The same id is used for the load.
                    eq.EquipmentID = eqID ?? 0;
                    // Fills the fields that are copied below.
                    eq.Load(eq.EquipmentID);

                    // The call takes the loaded equipment's id, number, description and serial.
                    sc.EquipmentID = eq.EquipmentID;
                    sc.EquipmentNumber = eq.EquipmentNumber;
                    sc.EquipmentDescription = eq.Description;
                    sc.EquipmentSerialNumber = eq.SerialNumber;
                    // The customer and address on the call come from the equipment.
                    sc.CustomerName = eq.CustomerName;
                    sc.CustomerNumber = eq.CustomerNumber;
                    sc.Address = eq.Address;
                    sc.City = eq.City;
                    sc.State = eq.State;
                    sc.Zip = eq.Zip;
                    // Remarks start with the equipment's location name.
                    sc.Remarks = eq.LocationName;

                    //Populate the equipment contact information
                    sc.EquipmentContact = eq.Contact;
                    // The equipment's contact email and phone go with the contact name.
                    sc.EquipmentContactEmail = eq.Email;
                    sc.EquipmentContactPhone = eq.ContactPhone;
                }

                // User field labels come from the application settings.
                sc.UserField1Label = ConfigurationManager.AppSettings["UserField1"];
                // The value starts empty; the label was set on the line above.
                sc.UserField1Value = "";
                // Second label from settings.
                sc.UserField2Label = ConfigurationManager.AppSettings["UserField2"];
                // Second value starts empty.
                sc.UserField2Value = "";
            }
            catch (System.ApplicationException ex)
            {
                // Gateway index on an ApplicationException.
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                // Released before rendering.
                ClearLegacyEInfoState();
            }

            // The prefilled form.
            return View(sc);
        }

        /// <summary>
        /// ServiceCallAdd: Save a new ServiceCall.
        /// </summary>
        [HttpPost]
        public ActionResult ServiceCallAdd(Models.ServiceCall sc)
        {
            // The save runs between the legacy state being opened and released.
            try
            {
                // Required before Save.
                InitLegacyEInfoState();

                // The DeskTech flag is passed so the save can handle notes.
                sc.Save((bool)GetKeyFromSession("DeskTechIsLicensed"));
            }
            catch (System.ApplicationException ex)
            {
                // A failed save ends at the gateway index.
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                // Released on both paths.
                ClearLegacyEInfoState();
            }

            // Goes to the history list; AdjustModeBasedOnRights may change that mode when the list
            // is opened.
            return RedirectToAction("ServiceCalls", "Service", new { Mode = (int)Constants.enmServiceHistory.AllHistory });
        }


        /// <summary>
        /// Only pending calls can be edited: access is checked against the "'P'" filter, and the
        /// add form is reused for editing.
        /// </summary>
        public ActionResult ServiceCallEdit(int id)
        {
            // Filled by the load below when access is allowed.
            var sc = new Models.ServiceCall();

            // Access check, load and equipment prefill share one try block.
            try
            {
                // Required before the checks.
                InitLegacyEInfoState();

                // Tells the form whether to offer equipment links.
                ViewBag.HasEquipmentRights = DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.ItemsHistory);

                // A call that is not pending or not allowed sends the user back to the mix or to
                // the last list mode, according to the session flag.
                if (!sc.CanAccessServiceCall(id, "'P'"))
                    return _bAccessIsFromMix ? RedirectToAction("EquipmentMix", "Service") : RedirectToAction("ServiceCalls", "Service", new { Mode = _iLastServiceMode });

                // Loads the call, with notes when DeskTech is licensed.
                sc.Load(id, (bool)GetKeyFromSession("DeskTechIsLicensed"));

                // Prepopulate equipment details - to load the 'Last' remarks [Location]
                if (sc.EquipmentID > 0)
                {
                    // Loaded with the call id, so the remarks show the location as this call last
                    // recorded it.
                    var eq = new Models.Equipment();
                    // Id taken from the call.
                    eq.EquipmentID = sc.EquipmentID;
                    // The call id goes with the equipment id.
                    eq.Load(eq.EquipmentID, sc.CallID);

                    // The location name replaces the call's remarks.
                    sc.Remarks = eq.LocationName;
                    // The equipment contact is copied to the call.
                    sc.EquipmentContact = eq.Contact;
                    sc.EquipmentContactEmail = eq.Email;
                    sc.EquipmentContactPhone = eq.ContactPhone;
                }
            }
            catch (System.ApplicationException ex)
            {
                // Gateway index on an ApplicationException.
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                // Released before rendering.
                ClearLegacyEInfoState();
            }

            // The add view renders the loaded call for editing.
            return View("ServiceCallAdd", sc);
        }

        #region "ServiceHistory"

        /// <summary>
        /// ServiceHistory- Get Service history for this Equipment
        /// </summary>
        public ActionResult ServiceHistory(int EquipmentID, bool GetFullHistory)
        {
            // Its service history list is what the action returns.
            var eq = new Models.Equipment();

            // Same structure as MeterHistory.
            try
            {
                // Required before the history query.
                InitLegacyEInfoState();

                // The full history or not, according to GetFullHistory.
                eq.GetServiceHistory(EquipmentID, GetFullHistory);
            }
            catch (System.ApplicationException ex)
            {
                // A redirect instead of JSON on an ApplicationException.
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                // Released before the response.
                ClearLegacyEInfoState();
            }

            // JSON returned to a GET.
            return Json(eq.ServiceHistory, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Returns the service history count as a string, like MeterHistoryCount.
        /// </summary>
        public ActionResult ServiceHistoryCount(int EquipmentID)
        {
            // Used only for its count method.
            var eq = new Models.Equipment();
            // Stays 0 if the count is not reached.
            int Count = 0;

            // Same structure as ServiceHistory.
            try
            {
                // Required before the count.
                InitLegacyEInfoState();

                // Count for the given equipment.
                Count = eq.GetServiceHistoryCount(EquipmentID);
            }
            catch (System.ApplicationException ex)
            {
                // A redirect instead of JSON on an ApplicationException.
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                // Released before the response.
                ClearLegacyEInfoState();
            }
            // The count is sent as text.
            return Json(Count.ToString(), JsonRequestBehavior.AllowGet);
        }

        #endregion // "ServiceHistory"

        /// <summary>
        /// Answers with a JSON message and HTTP status 200 on success or 500 on any failure.
        /// </summary>
        [HttpPost]
        public JsonResult SavePrimaryNote(string equipmentNumber, string note)
        {
            // Any exception type is turned into the error message and status 500.
            try
            {
                // Required before the queries.
                InitLegacyEInfoState();

                // Reused for the lookup and the update.
                var sql = new SQLString();
                Results results;
                // Bare line feeds from the browser become Environment.NewLine before the note is
                // stored.
                string newlineNote = note.Replace("\n", Environment.NewLine);

                // only the note of equipment the customer may see
                sql.Append("SELECT EquipmentID FROM SCEquipments WHERE EquipmentNumber = [@equipmentNumber]");
                // The equipment is looked up by its number.
                sql.addString("@equipmentNumber", equipmentNumber);
                // A failed lookup or missing access throws, which the catch below turns into a 500
                // response without saving the note.
                if (!Connection.ExecuteSQLStringWithRs(sql, out results) || !new Models.Equipment().CanAccessEquipment(results.FieldValueID("EquipmentID")))
                    throw new ApplicationException(ResErrors.EQUIPMENT_PRIMARY_NOTE_ERROR_MSG);
                // Clears the lookup text and parameters so the same object can hold the update.
                sql.Reset();

                // The procedure identifies the equipment by number, the same number that passed
                // the access check.
                sql.Append("EXEC einfo_AssetMngmt_SetPrimaryNote [@equipmentNumber], [@primaryNote], [@creatorId], [@updatorId]");
                sql.addString("@equipmentNumber", equipmentNumber);
                // The note with converted line breaks.
                sql.addString("@primaryNote", newlineNote);
                // "admin" is both creator and updator.
                sql.addString("@creatorId", "admin");
                sql.addString("@updatorId", "admin");

                // Its result is not checked; success is reported once the call returns without an
                // exception.
                Connection.ExecuteSQLStringWithRs(sql, out results);

                // Set explicitly, so the client can rely on the status code.
                Response.StatusCode = 200;
                // Localized confirmation text.
                return Json(ResStrings.EQUIPMENT_PRIMARY_NOTE_SAVE_MSG, JsonRequestBehavior.AllowGet);
            }
            catch (Exception exception)
            {
                // The exception text is not sent to the client.
                _ = exception.Message;
                // Marks the response as failed for the client.
                Response.StatusCode = 500;

                // The same error text for every failure.
                return Json(ResErrors.EQUIPMENT_PRIMARY_NOTE_ERROR_MSG, JsonRequestBehavior.AllowGet);
            }
            finally
            {
                // Runs after either return, so the state is always released.
                ClearLegacyEInfoState();
            }
        }

        #endregion // "ServiceCall CRUD"

        #endregion // "ServiceCalls"
    }
}
