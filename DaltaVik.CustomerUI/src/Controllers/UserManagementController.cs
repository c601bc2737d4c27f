/*
 * Serves the user management pages: the user list, viewing and saving a profile, upgrading a
 * legacy web login into a contact login, and checking a current password. Every action wraps its
 * work in InitLegacyEInfoState and ClearLegacyEInfoState inside try/finally, so the clear runs on
 * every exit, including early redirects and returns. Access is decided from the session ContactID,
 * the refUserMgmnt right and CanManageContact, and a refused request is redirected to Gateway
 * Index. Caught ApplicationExceptions mostly go to SuppressError and then to the Gateway Error
 * action with UnknownException and Warning. Both anonymous upgrade actions read CustomerID and
 * LEGACYPWDENC from einfo.DBSession, not from the request.
 */
using DaltaVik.CustomerUI.Domain;
using DaltaVik.CustomerUI.Models;
using DaltaVik.CustomerUI.Resources;
using DG.DB;
using DG.DB.Utils;
using DG.Exceptions;
using Globals;
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using static einfo.Contact;
using static Globals.Environment;
using static Globals.Environment.Constants;

namespace DaltaVik.CustomerUI.Controllers
{
    public class UserManagementController : DGBaseController
    {
        /// <summary>
        /// Loads users, including inactive ones when IncludeInactive is true. ObjectOnly returns
        /// the same list as JSON instead of the view. The msgs text reaches the view only when
        /// ShowMsg is true and msgs is non-empty.
        /// </summary>
        public ActionResult Users(Boolean IncludeInactive = false, Boolean ObjectOnly = false, Boolean ShowMsg = false, String msgs = null)
        {
            UserList users = new UserList();
            try
            {
                InitLegacyEInfoState();

                if (!DGUtils.SimpleAccessCheck(enmRightsFeatures.refUserMgmnt))
					return RedirectToAction("Index", "Gateway");

				if (ShowMsg && msgs != null && msgs.Length > 0)
				{
					ViewBag.ShowMsg = true;
					ViewBag.Message = msgs;
				}

				users.Load(IncludeInactive);
			}
			catch (ApplicationException ex)
			{
				SuppressError(ex);
                return RedirectToAction("Error", "Gateway", new { errorCode = ErrorCodes.UnknownException, severityCode = SeverityCodes.Warning });
			}
			finally
			{
                ClearLegacyEInfoState();
            }
	
			if(!ObjectOnly)
				return View(users.Users);
			else
				return Json(users.Users);
		}

		/// <summary>
		/// Shows an existing profile when id is given, or a new-user profile otherwise. Users may
		/// open their own profile, and others need CanManageContact on it. On refusal, mc chooses
		/// between going back to the user list and going to Gateway Index.
		/// </summary>
		public ActionResult UserProfile(int? id, Boolean mc = false, String InboxComp = "")
		{
			Models.User user = new Models.User();
			// Reading TempData here consumes the Password entry. When it is present it fills
			// CurrentPassword and MultipleCustomers is set from mc; otherwise CurrentPassword is
			// the empty string.
			String password = TempData["Password"] as String;
            
			try
			{
                InitLegacyEInfoState();

                if (id != null)
				{
					if (!(Globals.Environment.Session.ContactID == (int)id || CanManageContact((int)id)))
					{
						if (!mc)
							return RedirectToAction("Index", "Gateway");
						else
							return RedirectToAction("Users", "UserManagement");
					}

					ViewBag.PageTitle = ResStrings.USER_PROFILE;
					user.Load((int)id);
					if (password != null)
					{
						ViewBag.MultipleCustomers = mc;
						user.CurrentPassword = password;
					}
					else
						user.CurrentPassword = "";

				}
				else
				{
					ViewBag.PageTitle = ResStrings.NEW_USER_PROFILE;
					user.LoadContactLinkedCustomers(false);

					// Only a positive session ContactID is loaded; otherwise the new profile's
					// address and phone stay empty.
					if (0 < Globals.Environment.Session.ContactID)
					{
						DG.EA.BL.CoCMContact contact = new DG.EA.BL.CoCMContact();
						contact.Load(Globals.Environment.Session.ContactID);

						user.Address = contact.Address;
						user.City = contact.City;
						user.State = contact.State;
						user.Zip = contact.Zip;
						user.Phone = contact.Phone1;
					}
				}

				user.InboxCustomerNumber = InboxComp;
			}
			catch (ApplicationException ex)
			{
				SuppressError(ex);
                return RedirectToAction("Error", "Gateway", new { errorCode = ErrorCodes.UnknownException, severityCode = SeverityCodes.Warning });
			}
			finally
			{
                ClearLegacyEInfoState();
            }

            return View(user);
		}

		/// <summary>
		/// Saves a posted profile and answers with a DGAjaxResponse as JSON. The contact is saved
		/// first, then other users' rights are updated, then an optional password change runs. A
		/// password failure only sets IsSuccess to false with a message.
		/// </summary>
		public ActionResult UserProfileSave(Models.User user)
		{
			DGAjaxResponse resp = new DGAjaxResponse();
			String errorMsg;
			
			resp.IsSuccess = true;
			resp.ResponseMessage = String.Empty;

			try
			{
                InitLegacyEInfoState();

				// Users may always save their own profile. Otherwise a UserID of 0 needs the
				// refUserMgmnt right, and any other UserID needs CanManageContact on it.
				if (!(Globals.Environment.Session.ContactID == user.UserID || (user.UserID == 0 ? DGUtils.SimpleAccessCheck(enmRightsFeatures.refUserMgmnt) : CanManageContact(user.UserID))))
					return RedirectToAction("Index", "Gateway");

                // Fields not assigned below keep whatever GetContactData returned for this ID.
                Data contactdata = GetContactData(user.UserID);
				contactdata.ContactID = user.UserID;
				contactdata.FirstName = user.FirstName;
				contactdata.LastName = user.LastName;
				contactdata.Email = user.Email;
				contactdata.Phone1 = DGUtils.FormatPhone(user.Phone, false);
				contactdata.Address = user.Address;
				contactdata.City = user.City;
				contactdata.State = user.State;
				contactdata.Zip = DGUtils.FormatZip(user.Zip, false);
				contactdata.Active = user.Active;

				//Before anything else make sure that all users have at least one linked customer
				if (Globals.Environment.Session.ContactID == user.UserID)
				{
					//Self profile but have to make sure not all customers got unchecked so get the configured values from the db
					Results linked = GetManagedContactLinkedCustomers(Globals.Environment.Session.ContactID, user.UserID, enmCustomerContactQueryType.ManagedContactData);

					// For a self edit the posted list is discarded and rebuilt from records whose
					// Linked flag is set. For example, CustomerIDs 12 (linked), 15 (not) and 20
					// (linked) give "12,20".
					user.LinkedCustomers = "";

					//Step through them and see which ones are linked, use that as the last group
					while (linked.HasMoreRecords())
					{
						if (linked.FieldValueBool("Linked"))
						{
							if (String.IsNullOrEmpty(user.LinkedCustomers) == false)
								user.LinkedCustomers += ",";

							user.LinkedCustomers += linked.FieldValueInt("CustomerID");
						}
						linked.MoveNext();
					}
				}

				//Sanitize the passed in values
				if (!String.IsNullOrEmpty(user.LinkedCustomers) && user.LinkedCustomers.EndsWith(","))
					user.LinkedCustomers = user.LinkedCustomers.Substring(0, user.LinkedCustomers.Length - 1);

				// As with LinkedCustomers just above, one trailing comma is removed, so "X:1:42,"
				// becomes "X:1:42".
				if (!String.IsNullOrEmpty(user.CustomerFeatures) && user.CustomerFeatures.EndsWith(","))
					user.CustomerFeatures = user.CustomerFeatures.Substring(0, user.CustomerFeatures.Length - 1);

				DataSave(contactdata, user.LinkedCustomers);

				// Rights change only when editing another user, so a self edit leaves its own
				// rights as they were.
				if (Globals.Environment.Session.ContactID != contactdata.ContactID)
				{
					//may need to update feature sets
					if (!String.IsNullOrEmpty(user.CustomerFeatures))
					{
						String[] justRights = user.CustomerFeatures.Split(',');
						foreach (String temp in justRights)
						{
							// Each entry splits on colons into three parts. Part 2 is parsed as an
							// int, part 0 is passed as a string, and part 1 becomes true only when
							// it equals "1". For example, "X:1:42" calls UpdateContactRight(id,
							// 42, "X", true).
							String[] eachone = temp.Split(':');
							UpdateContactRight(contactdata.ContactID, int.Parse(eachone[2]), eachone[0], eachone[1]=="1"?true:false);
						}
					}
				}

				//Change password embedded in user profile
				if (user.ChangePassword)
				{
					// The fourth argument is true only when the password belongs to someone other
					// than the session contact.
					if (!ChangePassword(contactdata.ContactID, user.CurrentPassword, user.NewPassword, (contactdata.ContactID == Globals.Environment.Session.ContactID ? false : true), out errorMsg))
					{
						resp.IsSuccess = false;
						resp.ResponseMessage = PasswordError(errorMsg);
					}
				}

			}
			catch (InformationalException ex)
			{
				String resKey = string.Empty;

				// Known message keys map to localized ResStrings text, and any other message is
				// sent back unchanged.
				switch (ex.Message)
				{
					case "EMAIL_ADDRESS_CANNOT_BE_EMPTY":
						resKey = ResStrings.EMAIL_ADDRESS_CANNOT_BE_EMPTY;
						break;
					case "EMAIL_ADDRESS_IS_ALREADY_BEING_USED":
						resKey = ResStrings.EMAIL_ADDRESS_IS_ALREADY_BEING_USED;
						break;
					case "USER_NOT_LINKED_SAVE_NOT_VALID":
						resKey = ResStrings.USER_NOT_LINKED_SAVE_NOT_VALID;
						break;
					default:
						resKey = ex.Message;
						break;
				}

				return Json(new { ResponseMessage = resKey, IsSuccess = false });
			}
			catch (ApplicationException ex)
			{
				SuppressError(ex);
                return RedirectToAction("Error", "Gateway", new { errorCode = ErrorCodes.UnknownException, severityCode = SeverityCodes.Warning });
			}
			finally
			{
                ClearLegacyEInfoState();
            }

			return Json(resp);
		}

		/// <summary>
		/// Only the current-password mismatch code gets its own message; every other value, null
		/// included, yields the generic password-change error.
		/// </summary>
		private String PasswordError(String errorMsg)
		{
			if (errorMsg == "CURRENT_PASSWORD_DOES_NOT_VALIDATE")
				return ResErrors.CURRENT_PASSWORD_DOES_NOT_VALIDATE;

			return ResErrors.THERE_WAS_A_PROBLEM_CHANGING_YOUR_PASSWORD;
		}

		/// <summary>
		/// Prefills the upgrade form from the legacy login found by the session CustomerID and
		/// LEGACYPWDENC, and copies that record's Features into einfo.DBSession. If no record is
		/// found, the caller goes to Gateway Index.
		/// </summary>
		[AllowAnonymous]	//don't deliver anything that couldn't be gotten otherwise
		public ActionResult UpgradeTo80()
		{
			Models.User user = new Models.User();

			try
			{
                InitLegacyEInfoState();

                int customerID = Convert.ToInt32(einfo.DBSession.Get("CustomerID"));
				String encodedPassword = einfo.DBSession.Get("LEGACYPWDENC");

				Results r = UpgradeLegacyLogin(customerID, encodedPassword);

				if (r.RecordCount() > 0)
				{
					user.Email = r.FieldValueString("Email");
					user.FirstName = r.FieldValueString("FirstName");
					user.LastName = r.FieldValueString("LastName");
					user.Address = r.FieldValueString("Address");
					user.City = r.FieldValueString("City");
					user.State = r.FieldValueString("State");
					user.Zip = r.FieldValueString("Zip");
					user.Phone = r.FieldValueString("Phone1");

					einfo.DBSession.Set("Features", r.FieldValueInt("Features").ToString());
				}
				else
				{
					return RedirectToAction("Index", "Gateway"); //don't know what to say
				}

				Connection.CloseResults(r);
			}
			catch (ApplicationException ex)
			{
				SuppressError(ex);
                return RedirectToAction("Error", "Gateway", new { errorCode = ErrorCodes.UnknownException, severityCode = SeverityCodes.Warning });
			}
            finally
            {
                ClearLegacyEInfoState();
            }

            ViewBag.PageTitle = ResStrings.UPGRADE_USER_PROFILE;

			return View(user);
		}

		/// <summary>
		/// Converts a legacy web login into a contact login. Inside the LoginUpgrade transaction it
		/// saves the posted contact, links it to the session customer, sets the password, zeroes
		/// the legacy row's Features and creates a login session. Only after that commit does it
		/// set a persistent forms authentication cookie.
		/// </summary>
		[AllowAnonymous]	//don't deliver anything that couldn't be gotten otherwise
		public ActionResult UserProfileUpgrade(String ID, String FirstName, String LastName, String Email, String Phone, String Address, String City, String State, String Zip, String Password, String PasswordConfirm)
		{
			Boolean success = false;
			Models.User user = new Models.User();
			// Nulls become empty strings, so the length and equality checks below never see null.
			Password = Password ?? "";
			PasswordConfirm = PasswordConfirm ?? "";

			if (Password.Length > 0 || PasswordConfirm.Length > 0)
			{
				if(!Password.Equals(PasswordConfirm))
					return Json(new { success = false, Message = ResErrors.PASSWORDS_MUST_MATCH });
			}

			// Any non-empty pair has already matched, so this rejects a matching pair of 1 to 4
			// characters such as "abcd". Two empty passwords pass both checks, and the legacy
			// password is carried over later.
			if (Password.Length < 5 && PasswordConfirm.Length > 0)
				return Json(new { success = false, Message = ResErrors.PASSWORDS_TOO_SHORT });

			try
			{
                InitLegacyEInfoState();

                // EmailUniqueCheck can change contactID through ref. Informational exceptions it
                // throws reach the outer handler, which answers with the email-in-use message.
                int contactID = 0;
				//see if email already exists
				EmailUniqueCheck(Email, FirstName, LastName, ref contactID);

				//using contactID = 0 here should just save nothing
				Data contactData = new Data();
				contactData.ContactID = contactID;
				contactData.Email = Email;
				contactData.FirstName = FirstName;
				contactData.LastName = LastName;
				contactData.Phone1 = DGUtils.FormatPhone(Phone, false);
				contactData.Address = Address;
				contactData.City = City;
				contactData.State = State;
				contactData.Zip = DGUtils.FormatZip(Zip, false);
				contactData.Active = true;
				contactData.IsSignupContact = true;
				int customerID = 0;

				// TryParse leaves customerID at 0 when the session value is missing or not a
				// number.
				int.TryParse(einfo.DBSession.Get("CustomerID"), out customerID);

				Boolean transPending = false;
				// BeginTrans and CommitTrans take transPending by ref, and the inner finally
				// passes its current value to RollbackTrans. That finally runs on every exit from
				// the inner try, including the early return on password failure.
				Connection.BeginTrans("LoginUpgrade", ref transPending);
				try
				{
					//insert the data if it doesn't exist, update it if it does
					DataSave(contactData, customerID.ToString());

					// ContactID is read again after DataSave. Linking, password and login steps
					// run only when it is not Basic.IDNull; otherwise success stays false and the
					// reply is "Unknown Error".
					if (contactData.ContactID != Basic.IDNull)
					{
						//Link customer to contact even if User not found
						UpdateContactCustomerFeatures(contactData.ContactID, customerID, Globals.Environment.Session.FeatureMask);

						String resultMsg = "";
						String insertedPassword = "";
						// A password typed on the form becomes the new password, and with none the
						// plain LEGACYPWD session value is used. In both cases the encoded
						// LEGACYPWDENC is passed as the current password.
						if (Password.Length > 0) //password was changed embedded in profile
							insertedPassword = Password;
						else
							insertedPassword = einfo.DBSession.Get("LEGACYPWD"); //legacy password was meant to be carried over

						String encodedPassword = einfo.DBSession.Get("LEGACYPWDENC");
						if (!ChangePassword(contactData.ContactID, encodedPassword, insertedPassword, true, out resultMsg))
						{
							return Json(new { success = false, Message = PasswordError(resultMsg) });
						}

						//bleed off the password from DGWeb
						SQLString killLegacy = new SQLString();
						// Zeroing Features on the legacy row for this customer and encoded
						// password runs in the same transaction, so it commits or rolls back
						// together with the contact save.
						killLegacy.Append(" UPDATE WebARCustomersUsers SET Features = 0 WHERE CustomerID = [@CustomerID] AND Password = [@WebPasswordEnc]");
						killLegacy.addInt("@CustomerID", customerID);
						killLegacy.addString("@WebPasswordEnc", encodedPassword);
						Connection.ExecuteSQLString(killLegacy);

						CreateLoginSession(contactData.ContactID, customerID);

						Connection.CommitTrans("LoginUpgrade", ref transPending);

						// The auth cookie and session flags are set only after the commit
						// succeeds.
						FormsAuthentication.SetAuthCookie(contactData.Email, true);

						einfo.DBSession.Set("ContactLoginEmail", contactData.Email);
						einfo.DBSession.Set("Active", "1");

						success = true;
					}

				}
				catch (InformationalException ex)
				{
					String resKey = string.Empty;

					switch (ex.Message)
					{
						case "EMAIL_ADDRESS_CANNOT_BE_EMPTY":
							resKey = ResStrings.EMAIL_ADDRESS_CANNOT_BE_EMPTY;
							break;
						case "EMAIL_ADDRESS_IS_ALREADY_BEING_USED":
							resKey = ResStrings.EMAIL_ADDRESS_IS_ALREADY_BEING_USED;
							break;
						case "USER_NOT_LINKED_SAVE_NOT_VALID":
							resKey = ResStrings.USER_NOT_LINKED_SAVE_NOT_VALID;
							break;
						default:
							resKey = ex.Message;
							break;
					}

					// This reply uses ResponseMessage and IsSuccess keys, unlike the success and
					// Message keys of this action's other replies.
					return Json(new { ResponseMessage = resKey, IsSuccess = false });
				}
				catch (Exception ex)
				{
					// Any exception inside the transaction, not only an ApplicationException, is
					// suppressed here and sent to the Error page.
					SuppressError(ex);
					return RedirectToAction("Error", "Gateway", new { errorCode = ErrorCodes.UnknownException, severityCode = SeverityCodes.Warning });
				}
				finally
				{
					//user was not created so rollback the transaction
					Connection.RollbackTrans("LoginUpgrade", transPending);
				}
			}
			catch (InformationalException)
			{
				// Informational exceptions thrown before the inner try get this email-in-use
				// message whatever their text.
				return Json(new { success = false, Message = string.Format(ResErrors.EMAIL_ADDRESS_IN_USE_WEB_ACCOUNT_NOT_VALID) + "\n\t" + ResErrors.EMAIL_IN_USE_EXTRA_HINT });
			}
			catch (ApplicationException ex)
			{
				SuppressError(ex);
                return RedirectToAction("Error", "Gateway", new { errorCode = ErrorCodes.UnknownException, severityCode = SeverityCodes.Warning });
			}
			finally
			{
                ClearLegacyEInfoState();
            }

			if (success)
				return Json(new { success = true, Message = "success" });

			return Json(new { success = false, Message = "Unknown Error" });
		}

		/// <summary>
		/// Checks the login and password with ValidateLoginCredential and answers with a bare JSON
		/// true or false, allowed over GET. An ApplicationException sends the caller to Gateway
		/// Index rather than the Error page.
		/// </summary>
		public ActionResult ValidateCurrentPassword(String sWebLogin, String sCurrentPassword) { 

			bool isValid = false;

			try
			{
                InitLegacyEInfoState();

                isValid = LoginResultIsValid(ValidateLoginCredential(sWebLogin, sCurrentPassword, false));
			}
			catch (ApplicationException)
			{
				return RedirectToAction("Index", "Gateway");
			}
			finally
			{
                ClearLegacyEInfoState();
            }

			return Json(isValid, JsonRequestBehavior.AllowGet);
		}
	}
}
