#region Using
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;

using System.Security.Principal;
using System.Security.Permissions;

using DaltaVik.CustomerUI.Models;

using einfo;


#endregion

namespace DaltaVik.CustomerUI.Controllers {
	#region DealerSettingsController Controller

	/// <summary>
	/// This controller does not derive from DGBaseController and carries no Authorize attribute.
	/// Each action checks IsLocal itself.
	/// </summary>
	public class DealerSettingsController : Controller {
		/// <summary>
		/// A new controller is built per request, so this instance never carries data between
		/// requests.
		/// </summary>
		private DealerSettings ds = new DealerSettings();
		//
		// GET: /DealerSettings/

		public ActionResult Index(bool DeskTechIsLicensed) {
			// redirect if not logged in isLocal
			if(!HttpContext.Request.IsLocal) {
				// Requests not from the local machine are sent to the gateway login.
				return RedirectToAction("Login", "Gateway");
			}

			// use legacy eInfo busibness logic to pull data
			try {
				// Setup local database and eInfo states
				InitLegacyEInfoState();

				ViewBag.Title = Resources.ResStrings.CUSTOMER_GATEWAY_CONFIGURATION;
				// The license flag comes from the request parameter, not from the session.
				ViewBag.DeskTechIsEnabled = DeskTechIsLicensed;

				ds.Load();

			} finally {
				// ALWAYS clear local database and eInfo states
				ClearLegacyEInfoState();
			}

			return View(ds);
		}

		[HttpPost]
		public ActionResult Index(DealerSettings model) {
			// redirect if not logged in isLocal
			if(!HttpContext.Request.IsLocal) {
				return RedirectToAction("Login", "Gateway");
			}

			// use legacy eInfo busibness logic to pull data
			try {
				// Setup local database and eInfo states
				InitLegacyEInfoState();

				// Hard this for now
				model.RequireAuthenticationForMobileSalesOrders = true;

				// Save runs while the legacy state is open. The redirect happens only after
				// finally has closed it.
				model.Save();

			} finally {
				// ALWAYS clear local database and eInfo states
				ClearLegacyEInfoState();
			}

			return RedirectToAction("Index", "Gateway");
		}

		[HttpPost]
		public ActionResult SendTestEmail(string Email, 
			string ServerName, 
			string ServerPort, 
			string SMTPPassword, 
			string SMTPUser, 
			bool UsesSMTP, 
			bool UsesSPA, 
			bool UsesSSL,
			bool AllowSignUp,
			bool EnableImmediateSignUp,
			bool SendNotificationsForAllSignUps,
			string SignUpNotificationEmail,
			bool EnableClientValidation,
			bool EnableCreditCardFunctions,
			bool EnforceContactIdentity,
			bool ShowLocationRemarks,
			bool ShowEquipmentMove,
			bool ShowClearedCalls,
			bool ShowInvoicedCalls,
			bool ShowLaborCalls,
			bool ShowRemarksOnLaborCalls,
			bool ShowMaterialsCalls,
			bool ShowOnHoldCalls,
			bool ShowProblemCalls,
			bool ShowRepairCalls,
			bool ShowResponseHoursOnCalls,
			string SalesOrderAllowedCalls,
			bool EnableLanguageSettings,
			string DefaultLanguage,
			string ReturnEmailAddress,
			string SalesOrderNotificationEmailAddress,
			string ServiceCallNotificationEmailAddress,
			string SiteAdministratorEmailAddress,
			string SiteBanner,
			string SiteHTMLPage,
			bool AllowMasterModeSalesOrderCreation) {

			// redirect if not logged in isLocal
			if(!HttpContext.Request.IsLocal) {
				return RedirectToAction("Login", "Gateway");
			}

			JsonResult jsonResult = Json(new {
				result = ""
			});

			try {
				// Setup local database and eInfo states
				InitLegacyEInfoState();

				// load settings from request
				DealerSettings ds = new DealerSettings();
				// Loading first keeps stored values for fields this action doesn't receive. The
				// posted values are saved before sending, so a test keeps the settings even when
				// the email fails.
				ds.Load();
				ds.Email = Email;
				ds.ServerName = ServerName;
				ds.ServerPort = ServerPort;
				ds.SMTPPassword = SMTPPassword;
				ds.SMTPUser = SMTPUser;
				ds.UsesSMTP = UsesSMTP;
				ds.UsesSPA = UsesSPA;
				ds.UsesSSL = UsesSSL;
				ds.AllowSignUp = AllowSignUp;
				ds.EnableImmediateSignUp = EnableImmediateSignUp;
				ds.SendNotificationsForAllSignUps = SendNotificationsForAllSignUps;
				ds.SignUpNotificationEmail = SignUpNotificationEmail;
				ds.EnableClientValidation = EnableClientValidation;
				ds.EnableCreditCardFunctions = EnableCreditCardFunctions;
				ds.EnforceContactIdentity = EnforceContactIdentity;
				ds.ShowLocationRemarks = ShowLocationRemarks;
				ds.ShowEquipmentMove = ShowEquipmentMove;
				ds.ShowClearedCalls = ShowClearedCalls;
				ds.ShowInvoicedCalls = ShowInvoicedCalls;
				ds.ShowLaborCalls = ShowLaborCalls;
				ds.ShowRemarksOnLaborCalls = ShowRemarksOnLaborCalls;
				ds.ShowMaterialsCalls = ShowMaterialsCalls;
				ds.ShowOnHoldCalls = ShowOnHoldCalls;
				ds.ShowProblemCalls = ShowProblemCalls;
				ds.ShowRepairCalls = ShowRepairCalls;
				ds.ShowResponseHoursOnCalls = ShowResponseHoursOnCalls;
				ds.SalesOrdersAllowedCalls = SalesOrderAllowedCalls;
				ds.EnableLanguageSettings = EnableLanguageSettings;
				ds.DefaultLanguage = DefaultLanguage;
				ds.ReturnEmailAddress = ReturnEmailAddress;
				ds.SalesOrderNotificationEmailAddress = SalesOrderNotificationEmailAddress;
				ds.ServiceCallNotificationEmailAddress = ServiceCallNotificationEmailAddress;
				ds.SiteAdministratorEmailAddress = SiteAdministratorEmailAddress;
				ds.SiteBanner = SiteBanner;
				ds.SiteHTMLPage = SiteHTMLPage;
				ds.AllowMasterModeSalesOrderCreation = AllowMasterModeSalesOrderCreation;
				ds.Save();

				// try to send email, send success or failure depending
				try {
					// The email goes to the address just saved.
					WebUtils.SendEInfoEmail(Resources.ResStrings.TEST_EMAIL_SUBJECT, Resources.ResStrings.TEST_EMAIL_MESSAGE, ds.Email, true);
					jsonResult = Json(new {
						result = "success"
					});
				} catch(Exception) {
					jsonResult = Json(new {
						result = "fail"
					});
				}
			} catch(Exception) {
				// A failure during setup, load or save also reports "fail". The client cannot tell
				// whether the settings were stored.
				jsonResult = Json(new {
					result = "fail"
				});
			} finally {
				// ALWAYS clear local database and eInfo states
				ClearLegacyEInfoState();
			}

			return jsonResult;
		}

		/// <summary>
		/// Duplicates the DGBaseController helpers, because this class doesn't inherit them.
		/// </summary>
		public void InitLegacyEInfoState() {
			Globals.Environment.Init(new System.Web.UI.Page());
			Globals.Environment.OpenPageConnection();
		}

		public void ClearLegacyEInfoState() {
			Globals.Environment.ClosePageConnection();
		}

		//Added to check URL for uploading certificate
		//If no response from URL then return error otherwise return success
		public ActionResult CheckURLIsValid(string URL) {
			// redirect if not logged in isLocal
			if(!HttpContext.Request.IsLocal) {
				return RedirectToAction("Login", "Gateway");
			}

			// Any exception maps to 404: bad or null URL, unreachable host, or a non-success HTTP
			// status, since WebClient throws on those. The downloaded body is discarded.
			System.Net.WebClient client = new System.Net.WebClient();
			try {
				string reply = client.DownloadString(URL);
			} catch(Exception Ex) {
				string result = Ex.Message;
				return new HttpStatusCodeResult(System.Net.HttpStatusCode.NotFound);
			}
			return new HttpStatusCodeResult(System.Net.HttpStatusCode.OK);
		}
	}
	#endregion
}
