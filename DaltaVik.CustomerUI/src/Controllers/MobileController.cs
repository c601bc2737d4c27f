/*
 * Serves a mobile, QR-driven equipment flow: listing equipment, showing one unit, meter reads,
 * service calls and supply orders, plus login, logout, password reset and an error page. Most
 * actions that take a key pass it to CheckEncryption, which decrypts a "token:customerID" pair and
 * accepts it only if the token equals the MobileAccessToken app setting. QRScan and a successful
 * Login build such a key with customer 0, so the customer is later taken from the equipment or the
 * session. Most actions run their legacy einfo work between InitLegacyEInfoState and
 * ClearLegacyEInfoState inside try/finally, and turn an ApplicationException into a redirect to
 * Error, which also carries error codes, severity and the key back to the view.
 */
using DaltaVik.CustomerUI.Domain;
using DaltaVik.CustomerUI.Models;
using System;
using System.Configuration;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using DG.DB;
using DaltaVik.CustomerUI.Resources;

namespace DaltaVik.CustomerUI.Controllers
{
    /// <summary>
    /// Declares no fields, so each action works out its customer again from the key or from
    /// Globals.Environment.Session.
    /// </summary>
    public class MobileController : DGBaseController
    {
        [Authorize]
        public ActionResult Equipments(string key, int? id)
        {
            GatewayController gateway = new GatewayController();
            // Sets the UI language from the browser's preferred languages before any localized
            // text is built for this request.
            gateway.SetUILanguage(Request.UserLanguages);

            int customerID = 0;
            if (!CheckEncryption(key, out customerID))
            {
                return RedirectToAction("Error", "Mobile", new { errorCode = ErrorCodes.UnknownException, severityCode = SeverityCodes.Critical });
            }

            EquipmentList equipmentList = new EquipmentList();
            try
            {
                // Legacy state is set up before Load and cleared in finally, so it is cleared even
                // when the catch returns a redirect.
                InitLegacyEInfoState();

                equipmentList.Load(EquipmentListMode.All, "", true, Globals.Environment.Constants.enmRightsFeatures.featEquipments);

                // The key goes to the view so that links from the list can carry the same token
                // into the next action.
                ViewBag.MobileAccessToken = key;
            }
            catch (ApplicationException ex)
            {
                return RedirectToAction("Error", "Mobile");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return View("Equipments", equipmentList);
        }

        [AllowAnonymous]
        public ActionResult Equipment(string key, int? id)
        {
            int customerID = 0;
            GatewayController gateway = new GatewayController();
            gateway.SetUILanguage(Request.UserLanguages);

            if (!CheckEncryption(key, out customerID))
            {
                return RedirectToAction("Error", "Mobile", new { errorCode = ErrorCodes.UnknownException, severityCode = SeverityCodes.Critical });
            }

            // A key with customer 0 needs a signed-in user, e.g. every key from QRScan ends in
            // ":0", so an anonymous visitor is sent to Login with this exact path and query as the
            // return URL.
            if (customerID == 0 && !User.Identity.IsAuthenticated)
            {
                return RedirectToAction("Login", "Mobile", new { returnURL = Request.Url.PathAndQuery, key = key });
            }

            Equipment equipment = new Equipment();
            // A missing id becomes 0, and an EquipmentID that is still 0 at the end sends the user
            // to the Error page rather than the view.
            equipment.EquipmentID = (id == null) ? 0 : ((int)id);

            try
            {
                InitConnection();
                InitLegacyEInfoState();

                int contactID = 0;
                // The session contact may not be readable here; any exception counts as contact 0.
                try
                {
                    contactID = Globals.Environment.Session.ContactID;
                }
                catch (Exception ex)
                {
                    contactID = 0;
                }

                // For a signed-in user with a customer-less key, ContactEquipmentMatch checks that
                // the equipment belongs to the contact and returns its owning customer through the
                // out parameter.
                if(customerID == 0 && User.Identity.IsAuthenticated)
                {
                    if (!equipment.ContactEquipmentMatch(equipment.EquipmentID, contactID, out customerID))
                    {
                        return RedirectToAction("Error", "Mobile", new { errorCode = ErrorCodes.EquipNotMatchedWithCustomer, severityCode = SeverityCodes.Critical });
                    }
                       
                    // Switches the session's customer to the equipment owner when it differs, so
                    // the loads below run against that customer.
                    if (customerID != Globals.Environment.Session.CustomerID)
                    {
                        einfo.DBSession.Set("CustomerID", customerID.ToString());
                    }
                }

                // Still no customer (for example a negative id in the key): both contact and
                // customer fall back to the session's values.
                if (customerID <= 0)
                {
                    contactID = Globals.Environment.Session.ContactID;
                    customerID = Globals.Environment.Session.CustomerID;
                }

                // The login session is created for the chosen contact and customer before the
                // feature bits are written to it.
                einfo.Contact.CreateLoginSession(contactID, customerID);

                // Adds a feature flag to the current mask with bitwise OR and stores it as text,
                // e.g. a mask of 4 and a flag bit of 1 give "5"; a bit already set stays
                // unchanged.
                int bitValue = Globals.Environment.Session.FeatureMask | (int)Globals.Environment.Constants.enmRightsFeatures.featEquipments;
                einfo.DBSession.Set("Features", bitValue.ToString());

                bitValue = Globals.Environment.Session.FeatureMask | (int)Globals.Environment.Constants.enmRightsFeatures.featServices;
                einfo.DBSession.Set("Features", bitValue.ToString());

                equipment.Load(equipment.EquipmentID, (int)einfo.DBCache.DBCacheLvlType.DBCTBasic);
                // An empty EquipmentNumber after Load is how a missing or unreadable record is
                // detected, shown as a warning.
                if (equipment.EquipmentNumber == "")
                {
                    return RedirectToAction("Error", "Mobile", new { errorCode = ErrorCodes.EquipmentRequestNotFound, severityCode = SeverityCodes.Warning });
                }

                // These three configuration options decide which mobile actions the equipment view
                // may offer.
                equipment.AllowMobileMeters = Globals.Configuration.GetOptionBool("EnableMobileMeterReads");
                equipment.AllowMobileService = Globals.Configuration.GetOptionBool("EnableMobileServiceCalls");
                equipment.AllowMobileSales = Globals.Configuration.GetOptionBool("EnableMobileSalesOrders");

                ViewBag.CustomerName = equipment.CustomerName;
                ViewBag.MobileAccessToken = key;
            }
            catch (ApplicationException ex)
            {
                return RedirectToAction("Error", "Mobile");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            if(equipment.EquipmentID > 0)
                return View(equipment);
            else
                return RedirectToAction("Error", "Mobile");
        }

        [Authorize]
        public ActionResult QRScan(string id)
        {
            InitConnection();
            string key = ConfigurationManager.AppSettings["MobileAccessToken"];
            // Customer 0 in the key means the customer is decided later, from the equipment owner
            // for a signed-in user.
            key += ":0";

            DGUtils utils = new DGUtils();
            // Encrypts with the "QRCodeAccess" passphrase and then URL-encodes; CheckEncryption
            // undoes these steps in reverse order.
            string encryptedKey = System.Web.HttpUtility.UrlEncode(utils.Encrypt(key, "QRCodeAccess"));

            // The scanned value is bound as the @Key parameter, not joined into the SQL text.
            SQLString sql = new SQLString("SELECT EquipmentID FROM SCEquipments WHERE EquipmentNumber = [@Key]");
            sql.addString("@Key", id);

            Results rs;
            int equipmentID = 0;

            // If the query fails, equipmentID stays 0 and the unknown-equipment error below is
            // returned.
            if (Connection.ExecuteSQLStringWithRs(sql, out rs))
            {
                equipmentID = rs.NZFieldValueInt("EquipmentID");
            }
            if (equipmentID == 0)
            {
                return RedirectToAction("Error", "Mobile", new { errorCode = ErrorCodes.EquipmentRequestNotFound, severityCode = SeverityCodes.Critical });
            }

            return RedirectToAction("Equipment", "Mobile", new { key = encryptedKey, id = equipmentID });
        }

        [AllowAnonymous]
        public ActionResult Meters(string key, int? id, string eq = "")
        {
            int customerID = 0;
            GatewayController gateway = new GatewayController();
            gateway.SetUILanguage(Request.UserLanguages);

            if (!CheckEncryption(key, out customerID))
            {
                return RedirectToAction("Error", "Mobile", new { errorCode = ErrorCodes.UnknownException, severityCode = SeverityCodes.Critical });
            }

            InitConnection();

            // Whether meter reads need sign-in is set by configuration; the login return URL keeps
            // the current path, query and key.
            if (Globals.Configuration.GetOptionBool("RequireAuthenticationForMobileMeterReads") && !User.Identity.IsAuthenticated)
            {
                return RedirectToAction("Login", "Mobile", new { returnURL = Request.Url.PathAndQuery, key = key });
            }

            // A key without a customer (0 or less) falls back to the session's customer.
            if(customerID <= 0)
                customerID = Globals.Environment.Session.CustomerID;

            EquipmentList equipments = new EquipmentList();

            try
            {
                InitLegacyEInfoState();

                // Switches the legacy location to the customer before the access check and the
                // load depend on it.
                einfo.Customer.ChangeLocation(customerID);

                int iCustomerID;
                int iMasterCustomerID;
                int iFeatures;
                // Only signed-in users get the rights check for the meters feature; anonymous
                // users allowed by configuration skip it.
                if (User.Identity.IsAuthenticated && !DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.featMeters, out iCustomerID, out iMasterCustomerID, out iFeatures))
                {
                    return RedirectToAction("Error", "Mobile", new { errorCode = ErrorCodes.UnauthorizedAccess, severityCode = SeverityCodes.Critical });
                }

                int bitValue = Globals.Environment.Session.FeatureMask | (int)Globals.Environment.Constants.enmRightsFeatures.featMeters;
                einfo.DBSession.Set("Features", bitValue.ToString());

                // Equipment comes back sorted by serial number ascending.
                equipments.LoadForMeters((int)Globals.Environment.Constants.DataSortEnum.desSerialNumAscending, eq);

                if (equipments.Equipments.Count == 0)
                {
                    ViewBag.MobileAccessToken = key;
                    ViewBag.EquipmentID = id;
                    // No meter-capable equipment: redirects with a warning, passing key and id so
                    // the Error page can link back.
                    return RedirectToAction("Error", "Mobile", new { errorCode = ErrorCodes.NotSetUpForMeterReads, severityCode = SeverityCodes.Warning, key = key, id = id });
                }
                else
                {
                    // The first equipment in the sorted list gives the customer name and the
                    // default equipment id for the view.
                    ViewBag.CustomerName = equipments.Equipments[0].CustomerName;
                    ViewBag.MobileAccessToken = key;
                    ViewBag.EquipmentID = equipments.Equipments[0].EquipmentID;
                }
            }
            catch (ApplicationException ex)
            {
                return RedirectToAction("Error", "Mobile");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return View(equipments);
        }

        [AllowAnonymous]
        public ActionResult ServiceCall(string key, int? id)
        {
            int customerID = 0;
            GatewayController gateway = new GatewayController();
            gateway.SetUILanguage(Request.UserLanguages);

            if (!CheckEncryption(key, out customerID))
            {
                return RedirectToAction("Error", "Mobile", new { errorCode = ErrorCodes.UnknownException, severityCode = SeverityCodes.Critical });
            }

            InitConnection();

            if (Globals.Configuration.GetOptionBool("RequireAuthenticationForMobileServiceCalls") && !User.Identity.IsAuthenticated)
            {
                return RedirectToAction("Login", "Mobile", new { returnURL = Request.Url.PathAndQuery, key = key });
            }

            if (customerID <= 0)
                customerID = Globals.Environment.Session.CustomerID;

            int contactID;
            try
            {
                contactID = Globals.Environment.Session.ContactID;
            }
            catch(Exception e)
            {
            }

            ServiceCall serviceCall = new ServiceCall();
            Equipment equipment = new Equipment();
            equipment.EquipmentID = (id == null) ? 0 : ((int)id);

            try
            {
                InitLegacyEInfoState();

                // The same customer fallback, location switch and rights check as in Meters, here
                // for the services feature.
                einfo.Customer.ChangeLocation(customerID);

                int iCustomerID;
                int iMasterCustomerID;
                int iFeatures;
                if (User.Identity.IsAuthenticated && !DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.featServices, out iCustomerID, out iMasterCustomerID, out iFeatures))
                {
                    return RedirectToAction("Error", "Mobile", new { errorCode = ErrorCodes.UnauthorizedAccess, severityCode = SeverityCodes.Critical });
                }

                int bitValue = Globals.Environment.Session.FeatureMask | (int)Globals.Environment.Constants.enmRightsFeatures.featServices;
                einfo.DBSession.Set("Features", bitValue.ToString());

                serviceCall.LoadContact();
                // A missing id loads equipment 0, leaving the equipment fields of the form as Load
                // returns them.
                equipment.Load(equipment.EquipmentID, (int)einfo.DBCache.DBCacheLvlType.DBCTBasic);

                // The caller defaults to the session's contact, and the contact list is loaded for
                // the session's customer, which may have been switched by Equipment.
                serviceCall.CallerContactID = Globals.Environment.Session.ContactID;
                serviceCall.Contacts.LoadContactsForCustomer(Globals.Environment.Session.CustomerID, (int)Globals.Environment.Constants.DataFilterByEnum.fbyAll);

                // Copies the equipment's identity, site address and contact into the call; Remarks
                // starts as the location name.
                serviceCall.EquipmentID = equipment.EquipmentID;
                serviceCall.EquipmentNumber = equipment.EquipmentNumber;
                serviceCall.EquipmentDescription = equipment.Description;
                serviceCall.EquipmentSerialNumber = equipment.SerialNumber;
                serviceCall.CustomerName = equipment.CustomerName;
                serviceCall.CustomerNumber = equipment.CustomerNumber;
                serviceCall.Address = equipment.Address;
                serviceCall.City = equipment.City;
                serviceCall.State = equipment.State;
                serviceCall.Zip = equipment.Zip;
                serviceCall.Remarks = equipment.LocationName;
                serviceCall.EquipmentContact = equipment.Contact;
                serviceCall.EquipmentContactEmail = equipment.Email;
                serviceCall.EquipmentContactPhone = equipment.ContactPhone;
                // Blanket PO number and whether a PO is required come from the sales settings of
                // the current customer.
                serviceCall.PONumber = einfo.Sales.GetBlanketPO();
                serviceCall.RequirePONum = einfo.Sales.GetRequirePONum();

                ViewBag.CustomerName = equipment.CustomerName;
                ViewBag.MobileAccessToken = key;
                ViewBag.EquipmentID = equipment.EquipmentID;
            }
            catch (ApplicationException ex)
            {
                return RedirectToAction("Error", "Mobile");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return View(serviceCall);
        }
        [AllowAnonymous]
        [HttpPost]
        public ActionResult ServiceCall(string key, ServiceCall serviceCall)
        {
            int customerID = 0;
            if (!CheckEncryption(key, out customerID))
            {
                return RedirectToAction("Error", "Mobile", new { errorCode = ErrorCodes.UnknownException, severityCode = SeverityCodes.Critical });
            }

            try
            {
                InitConnection();
                InitLegacyEInfoState();

                if (Globals.Configuration.GetOptionBool("RequireAuthenticationForMobileServiceCalls") && !User.Identity.IsAuthenticated)
                {
                    // A posted form cannot be replayed after login, so the return URL points back
                    // to the GET ServiceCall for the same equipment and key.
                    return RedirectToAction("Login", "Mobile", new { returnURL = Url.Action("ServiceCall", "Mobile", new { id = serviceCall.EquipmentID, key = key }), key = key });
                }

                // The DeskTechIsLicensed session value is unboxed to bool and passed to Save.
                serviceCall.Save((bool)GetKeyFromSession("DeskTechIsLicensed"));
            }
            catch (ApplicationException ex)
            {
                return RedirectToAction("Error", "Mobile");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            // Success is shown through the Error page with an OK severity, keeping the equipment
            // id and key for the way back.
            return RedirectToAction("Error", "Mobile", new { errorCode = ErrorCodes.ServiceCallEntrySuccessful, severityCode = SeverityCodes.OK, id = serviceCall.EquipmentID, key = key });
        }

        [AllowAnonymous]
        public ActionResult SupplyOrder(string key, int id, int eqID)
        {
            int customerID = 0;
            GatewayController gateway = new GatewayController();
            gateway.SetUILanguage(Request.UserLanguages);

            if (!CheckEncryption(key, out customerID))
            {
                return RedirectToAction("Error", "Mobile", new { errorCode = ErrorCodes.UnknownException, severityCode = SeverityCodes.Critical });
            }

            if(!User.Identity.IsAuthenticated)
            {
                return RedirectToAction("Login", "Mobile", new { returnURL = Request.Url.PathAndQuery, key = key });
            }

            SalesOrder salesOrder = new SalesOrder();
            Equipment equipment = new Equipment();
            equipment.EquipmentID = eqID;

            try
            {
                InitConnection();
                InitLegacyEInfoState();

                if (customerID <= 0)
                    customerID = Globals.Environment.Session.CustomerID;

                einfo.Customer.ChangeLocation(customerID);

                int iCustomerID;
                int iMasterCustomerID;
                int iFeatures;
                // The rights check here uses the featService flag.
                if (User.Identity.IsAuthenticated && !DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.featService, out iCustomerID, out iMasterCustomerID, out iFeatures))
                {
                    return RedirectToAction("Error", "Mobile", new { errorCode = ErrorCodes.UnauthorizedAccess, severityCode = SeverityCodes.Critical });
                }

                // Only an existing order (id above 0) is checked for access; id 0 goes straight to
                // Load.
                if (id > 0 && !salesOrder.CanAccessSalesOrder(id))
                {
                    return RedirectToAction("Error", "Mobile", new { errorCode = ErrorCodes.UnknownException, severityCode = SeverityCodes.Critical });
                }

                salesOrder.Load(id, true);
                equipment.Load(equipment.EquipmentID, (int)einfo.DBCache.DBCacheLvlType.DBCTBasic);

                ViewBag.CustomerName = equipment.CustomerName;
                ViewBag.MobileAccessToken = key;
                ViewBag.EquipmentID = eqID;
            }
            catch (ApplicationException ex)
            {
                return RedirectToAction("Error", "Mobile");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return View("SupplyOrder", salesOrder);
        }
        [AllowAnonymous]
        [HttpPost]
        public ActionResult SupplyOrder()
        {
            try
            {
                InitLegacyEInfoState();
            }
            catch (ApplicationException ex)
            {
                return RedirectToAction("Error", "Mobile");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return RedirectToAction("Equipment", "Service", new { key = System.Configuration.ConfigurationManager.AppSettings["MobileAccessToken"], id = 0 });
        }

        [AllowAnonymous]
        public ActionResult Login(string returnURL, string key = "")
        {
            int customerID = 0;
            GatewayController gateway = new GatewayController();
            gateway.SetUILanguage(Request.UserLanguages);

            if (!CheckEncryption(key, out customerID))
            {
                return RedirectToAction("Error", "Mobile", new { errorCode = ErrorCodes.UnknownException, severityCode = SeverityCodes.Critical });
            }

            // Connection errors are ignored so that the form still renders.
            try
            {
                InitConnection();
            }
            catch (Exception e)
            {
            }

            ViewBag.ReturnUrl = returnURL;
            ViewBag.Title = ResStrings.LOG_IN;

            return View(new LoginModel());
        }

        [AllowAnonymous]
        [HttpPost]
        public ActionResult Login(LoginModel model, string returnUrl)
        {
            try
            {
                InitConnection();
                // The legacy environment is started with a new Page object before the language,
                // license and login calls below use it.
                Globals.Environment.Init(new System.Web.UI.Page());

                // Expiry set in the past and Expires 0 keep the browser from caching this
                // response.
                Response.ExpiresAbsolute = DateTime.Now.Date.AddDays(-1);
                Response.Expires = 0;

                einfo.Utils.DetermineUserSessionLang();

                // CheckLicense can throw LicenseException, handled below with a message chosen by
                // where the request comes from.
                Globals.Environment.CheckLicense();

                einfo.Contact.LoginResult loginResult;

                loginResult = einfo.Contact.Login(model.UserName, model.Password);

                // A password that is about to expire still counts as a successful login.
                if (loginResult == einfo.Contact.LoginResult.loginSuccessful || loginResult == einfo.Contact.LoginResult.loginPasswordWillExpire)
                {
                    // The second argument true makes the forms authentication cookie persistent.
                    FormsAuthentication.SetAuthCookie(model.UserName, true);

                    einfo.DBSession.Set("Active", "1");

                    // Only local return URLs are followed; any other value falls through to the
                    // equipment list.
                    if (Url.IsLocalUrl(returnUrl))
                        return Redirect(returnUrl);

                    // With no usable return URL, a new key with customer 0 is built the same way
                    // as in QRScan.
                    return RedirectToAction("Equipments", "Mobile", new { key = HttpUtility.UrlEncode(new DGUtils().Encrypt(ConfigurationManager.AppSettings["MobileAccessToken"] + ":0", "QRCodeAccess")) });

                }
                else
                {
                    ModelState.AddModelError("", ResErrors.USERNAME_PASSWORD_INCORRECT_MSG);
                }
            }
            catch (DG.Exceptions.LicenseException e)
            {
                // Local requests see the license exception's own message; remote ones get a
                // general server-unavailable text.
                if (einfo.Utils.IsLocalRequest)
                    ModelState.AddModelError("", e.Message);
                else
                    ModelState.AddModelError("", ResErrors.THE_SERVER_IS_UNAVAILABLE_AT_THIS_TIME);
            }
            catch (Exception e)
            {
            }

            ViewBag.Title = ResStrings.LOG_IN;

            return View(model);
        }

        public ActionResult LogOut()
        {
            // Removes the forms authentication cookie only; the legacy DB session is not changed
            // here.
            FormsAuthentication.SignOut();
            return View();
        }

        [AllowAnonymous]
        public ActionResult Error(int errorCode = 0, int severityCode = 0, string key = "", int id = 0)
        {
            Error e = new Error();

            e.ErrorID = errorCode;
            e.SeverityID = severityCode;
            ViewBag.MobileAccessToken = key;
            ViewBag.EquipmentID = id;
            e.LoggedInUser = User.Identity.Name;

            return View(e);
        }

        [AllowAnonymous]
        public ActionResult RestorePassword(string EmailAddress)
        {
            string[] responseString = new string[2];
            try
            {
                InitConnection();

                if (einfo.Contact.GenerateTemporaryPasswordAndSendEmail(EmailAddress, ResStrings.TEMPORARY_PASSWORD_MESSAGE, ResStrings.RESET_PASSWORD_MESSAGE, ResStrings.NEW_PASSWORD_MESSAGE, ResStrings.TEMPORARY_PASSWORD_SUBJECT))
                {
                    responseString[0] = false.ToString();
                    responseString[1] = ResStrings.RESTORE_PASSWORD_SUCCESS_MSG;
                }
                else
                {
                    responseString[0] = true.ToString();
                    responseString[1] = ResStrings.RESTORE_PASSWORD_FAILURE_MSG;
                }
            }
            catch (Exception e)
            {
                // On an exception the message goes to MsgBox and both array elements stay null in
                // the JSON.
                Globals.Environment.MsgBox(e.Message);
            }

            return Json(responseString, JsonRequestBehavior.AllowGet);
        }

        public ActionResult ValidateMeter(MeterReading meter)
        {
            try
            {
                InitLegacyEInfoState();

                meter.Validate();
            }
            catch (ApplicationException ex)
            {
                // This redirect has no key, so the key check in Equipment fails and the user lands
                // on the Error page.
                return RedirectToAction("Equipment", "Mobile");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return Json(meter, JsonRequestBehavior.AllowGet);
        }

        public ActionResult SalesOrderItems(int equipmentID = 0)
        {
            ItemList items = new ItemList();

            try
            {
                InitLegacyEInfoState();

                int iCustomerID;
                int iMasterCustomerID;
                int iFeatures;
                if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.featService, out iCustomerID, out iMasterCustomerID, out iFeatures))
                {
                    return Json(null, JsonRequestBehavior.AllowGet);
                }

                // An equipmentID of 0 skips the load and returns the empty item list.
                if (equipmentID > 0)
                {
                    items.Load(ItemList.Mode.Equipment, equipmentID, (int)Globals.Environment.Constants.DataFilterByEnum.fbyAll);
                }

            }
            
            catch (ApplicationException ex)
            {
                return RedirectToAction("Index", "Gateway");
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return Json(items.Items, JsonRequestBehavior.AllowGet);
        }

        public string SalesOrderSave(SalesOrder order)
        {
            try
            {
                InitLegacyEInfoState();

                order.Save();
            }
            catch (ApplicationException ex)
            {
                return "false";
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            foreach (var item in order.Items)
            {
                // Looks up last sale and invoice details per item, using CustomerID when it has a
                // value and ShipToID otherwise.
                var saleInfo = new DG.EA.BL.LastSalesServiceInvoiceInformation((order.CustomerID ?? order.ShipToID), order.ShipToID, System.DateTime.Now, item.ItemID, item.EquipmentID);
                // Only when the SaleOrdersAllowWarnings option is exactly "1" does the first item
                // with a non-blank warning stop the loop.
                if (Globals.Configuration.GetOption("SaleOrdersAllowWarnings") == "1" && !string.IsNullOrWhiteSpace(saleInfo.WarningMessage))
                {
                    return "review_required";
                }
            }

            return "true";
        }

        private bool CheckEncryption(string key, out int customerID)
        {
            customerID = 0;
            try
            {
                DGUtils utils = new DGUtils();
                string strKey = HttpUtility.UrlDecode(key);
                // HttpUtility.UrlDecode maps '+' to a space, so spaces are turned back into '+'
                // before decrypting.
                strKey = strKey.Replace(" ", "+");
                string decryptedString = utils.Decrypt(strKey, "QRCodeAccess");
                string[] splitKey = decryptedString.Split(new char[] { ':' });
                // Needs exactly two colon-separated parts, e.g. "token:42" gives customer 42 and
                // "token:0" customer 0; any other count is rejected.
                if (splitKey.Length != 2)
                {
                    return false;
                }
                string decryptedKey = splitKey[0];
                // A non-numeric customer part throws in Convert.ToInt32 and is caught below as a
                // failed check.
                customerID = Convert.ToInt32(splitKey[1]);
                if (!(ConfigurationManager.AppSettings["MobileAccessToken"].Equals(decryptedKey)))
                {
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }
    }
}
