/*
 * Serves the customer inbox of call notes. Two entry actions build a NotificationList and render
 * the Inbox view, while the other actions mark notes read, download a stored attachment, stage
 * uploaded files on disk and save a note with those staged files. Each action that uses
 * NotificationList runs between InitLegacyEInfoState and ClearLegacyEInfoState, with the clear in
 * finally (or on each exit path in Attachment). ProcessAttachments stages uploads in a
 * per-contact, per-call folder. SaveNoteAndAttachments passes that folder to SaveNoteInfo and then
 * deletes the whole per-contact folder, which ClearDirectory also does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Mvc;
using DG;
using DG.Common.Utils.Encryption;
using DG.DB;
using DaltaVik.CustomerUI.Models;
using Newtonsoft.Json;

namespace DaltaVik.CustomerUI.Controllers
{
    public class NotificationController : DGBaseController
    {
        /// <summary>
        /// The {0} slot takes the session ContactID and {1} the CallID, so each call's folder sits
        /// inside the TempDirectoryTemplate folder and one recursive delete of that folder removes
        /// every call's staged files.
        /// </summary>
        private static string TempFileTemplate = @"~/App_Data/UploadedAttachments/Inbox/User{0}/Call{1}";
        private static string TempDirectoryTemplate = @"~/App_Data/UploadedAttachments/Inbox/User{0}";

        /// <summary>
        /// With showAll false and a nonzero CallID, only that call's unread notes are loaded;
        /// otherwise unread notes for the user are loaded. CallID defaults to 0, so leaving it out
        /// takes the all-jobs branch.
        /// </summary>
        public ActionResult Inbox(bool showAll, string retVal, int? CallID = 0)
        {
            // The session value is unboxed as a bool, and an unlicensed session is sent to the
            // gateway index before any legacy state is set up.
            if (!(bool)GetKeyFromSession("DeskTechIsLicensed"))
            {
                return RedirectToAction("Index", "Gateway");
            }

            var vm = new NotificationList();
            ViewBag.CallID = CallID;
            ViewBag.ShowAll = showAll;
            ViewBag.ReturnValue = retVal;
            // Convert.ToString turns a missing referrer into an empty string rather than null.
            vm.ReturnURL = Convert.ToString(Request.UrlReferrer);

            try
            {
                InitLegacyEInfoState();
                // Attachment controls are flagged on only when GetTargetPath returns a non-empty
                // string.
                ViewBag.ShowAttachment = (vm.GetTargetPath().Length > 0);

                if (!showAll && CallID != 0)
                    // Get unread only for a Job
                    vm.LoadUnreadForCall((int)CallID, true, Globals.Environment.Constants.enmRightsFeatures.Inbox);
                else
                    // Get unread for all jobs
                    vm.LoadUnreadForUser(Globals.Environment.Constants.enmRightsFeatures.Inbox);

                vm.MaxAttachFileSize = vm.GetMaxAttachSize();
            }
            catch (ApplicationException ex)
            {
                // Only ApplicationException is caught and turned into a warning-level redirect to
                // the gateway error page; other exceptions propagate, and finally still clears the
                // legacy state.
                Globals.Environment.SuppressError(ex);
                return RedirectToAction("Error", "Gateway", new { errorCode = ErrorCodes.UnknownException, severityCode = SeverityCodes.Warning });
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return View("Inbox", vm);
        }


        /// <summary>
        /// Opens the inbox for a customer number. It requires an authenticated user and redirects
        /// to login with this URL as returnUrl. It then checks the license and always loads all
        /// jobs, with "HO" as the return value.
        /// </summary>
        public ActionResult InboxDirect(string Comp)
        {
            if (!User.Identity.IsAuthenticated)
            {
                return RedirectToAction("Login", "Gateway", new { returnUrl = Request.Url.ToString() });
            }

            if (!(bool)GetKeyFromSession("DeskTechIsLicensed"))
            {
                return RedirectToAction("Index", "Gateway");
            }

            var vm = new NotificationList();
            bool showAll = true;
            ViewBag.CallID = 0;
            ViewBag.ShowAll = showAll;
            ViewBag.ReturnValue = "HO";


            try
            {
                InitLegacyEInfoState();
                ViewBag.ShowAttachment = (vm.GetTargetPath().Length > 0);
                // Single quotes in Comp are doubled so the value stays inside the SQL string
                // literal, and a null Comp becomes an empty string.
                int CustomerID = Connection.GetSingleDBValueNZInt("CustomerID", "ARCustomers", "CustomerNumber = '" + (Comp ?? "").Replace("'", "''") + "'");
                // The CustomerID found above is written into the DB session before the unread load
                // runs.
                einfo.DBSession.Set("CustomerID", CustomerID.ToString());
                // Get unread for all jobs
                vm.LoadUnreadForUser(Globals.Environment.Constants.enmRightsFeatures.Inbox);

                vm.MaxAttachFileSize = vm.GetMaxAttachSize();
            }
            catch (ApplicationException ex)
            {
                Globals.Environment.SuppressError(ex);
                return RedirectToAction("Error", "Gateway", new { errorCode = ErrorCodes.UnknownException, severityCode = SeverityCodes.Warning });
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            return View("Inbox", vm);
        }


        /// <summary>
        /// Marks one note detail read or unread as value says. It replies with JSON result
        /// "success", or "fail" when an ApplicationException occurs.
        /// </summary>
        [System.Web.Mvc.HttpPost]
        public ActionResult UpdateNoteRead(int NoteDetailID, bool value)
        {
            try
            {
                InitLegacyEInfoState();
                var vm = new NotificationList();
                vm.UpdateNoteRead(NoteDetailID, value, Globals.Environment.Constants.enmRightsFeatures.Inbox);
                return Json(new { result = "success" });
            }
            catch (ApplicationException ex)
            {
                string s = ex.Message;
                return Json(new { result = "fail" });
            }
            finally
            {
                ClearLegacyEInfoState();
            }
        }



        /// <summary>
        /// Sends the stored file as a download under its stored name. A null result and an
        /// ApplicationException both redirect to the FileWasNotFound error page.
        /// </summary>
        public ActionResult Attachment(int DBFileID)
        {
            try
            {
                InitLegacyEInfoState();
                var vm = new NotificationList();
                var file = vm.GetAttachment(DBFileID, Globals.Environment.Constants.enmRightsFeatures.Inbox);
                // There is no finally here, so the state is cleared right after the fetch, and the
                // catch clears it again on the failure path.
                ClearLegacyEInfoState();
                if(file != null)
                {
                    return File(file.FileBytes, "application/octet-stream", file.FileName);
                }
                else
                {
                    return RedirectToAction("Error", "Gateway", new { errorCode = ErrorCodes.FileWasNotFound, severityCode = SeverityCodes.Warning });
                }
            }
            catch (ApplicationException ex)
            {
                Globals.Environment.DisplayError(ex);
                ClearLegacyEInfoState();
                return RedirectToAction("Error", "Gateway", new { errorCode = ErrorCodes.FileWasNotFound, severityCode = SeverityCodes.Warning });
            }
        }

        /// <summary>
        /// Saves each non-empty uploaded file into this contact's folder for the call. It returns
        /// JSON that maps each request file index to [client file name, name saved on disk].
        /// Indexes of empty files are left out of the map.
        /// </summary>
        public ActionResult ProcessAttachments(int CallID, int NoteDetailID)
        {
            Dictionary<int, string[]> FileList = new Dictionary<int, string[]>();
            bool success = true;
            string attachFileName = "";
            
            try
            {
                InitLegacyEInfoState();
                string fileName;
                string path = Server.MapPath(string.Format(TempFileTemplate, Globals.Environment.Session.ContactID.ToString(), CallID.ToString()));
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                path += "/";
                // size is the folder path length including the trailing slash, and it is used to
                // budget file name length.
                int size = path.Length;

                for (int i = 0; i < Request.Files.Count; i++)
                {
                    HttpPostedFileBase file = Request.Files[i]; //Uploaded file
                    attachFileName = Path.GetFileName(file.FileName);
                    if (file != null && file.ContentLength > 0)
                    {
                        string ext = Path.GetExtension(attachFileName);
                        // A name that would push the full path past 259 characters is cut and its
                        // extension re-added. For example, with size 200 and a 70-character ".pdf"
                        // name, 200+70 > 259, so the first 254-200-4 = 50 characters are kept and
                        // ".pdf" is appended, giving a total of 254.
                        if (size + attachFileName.Length > 259)
                        {
                            attachFileName = attachFileName.Substring(0, 254 - size - ext.Length) + ext;
                        }

                        // On a name clash the base name gets a counter suffix. If report.pdf
                        // exists, the code tries report(1).pdf, then report(2).pdf, and takes the
                        // first name that is free.
                        if (System.IO.File.Exists(path + attachFileName))
                        {
                            attachFileName = Path.GetFileNameWithoutExtension(attachFileName);
                            int count = 1;

                            while (System.IO.File.Exists(path + string.Format("{0}({1}){2}", attachFileName, count, ext)))
                                count++;
                            attachFileName = string.Format("{0}({1}){2}", attachFileName, count, ext);
                        }
                        fileName = string.Format("{0}/{1}", path, attachFileName);
                        file.SaveAs(fileName);
                        // The key is the request index, which is unique per file, so Add cannot
                        // hit a duplicate key.
                        FileList.Add(i, new string[] { file.FileName, attachFileName });

                    }
                }
            }
            catch (Exception ex)
            {
                success = false;
                throw ex;
            }
            finally
            {
                ClearLegacyEInfoState();
            }

            if (success)
            {
                // Json.NET writes the dictionary as an object keyed by index, for example
                // {"0":["report.pdf","report(1).pdf"]}, and the result is sent as raw
                // application/json content.
                var settings = new JsonSerializerSettings()
                    {
                        ContractResolver =
                            new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
                    };
                return new ContentResult()
                {
                    Content = JsonConvert.SerializeObject(FileList, settings),
                    ContentType = "application/json"
                };
            }
            else
                return Json(new { error = "Error in saving attachments" });
        }


        [HttpPost]
        public ActionResult SaveNoteAndAttachments(int CallID, int NoteDetailID, string Note, DialogAttachment[] Attachments)
        {
            if (!(bool)GetKeyFromSession("DeskTechIsLicensed"))
            {
                return RedirectToAction("Index", "Gateway");
            }

            var vm = new NotificationList();
            try
            {
                InitLegacyEInfoState();
                // SaveNoteInfo is given the staging folder for this contact and call, which is
                // where ProcessAttachments saved the uploads.
                vm.SaveNoteInfo(CallID, NoteDetailID, Note, Attachments, Server.MapPath(string.Format(TempFileTemplate, Globals.Environment.Session.ContactID.ToString(), CallID.ToString())));

                var targetPath = Server.MapPath(string.Format(TempDirectoryTemplate, Globals.Environment.Session.ContactID.ToString()));

                if (Directory.Exists(targetPath))
                {
                    // The delete comes after the save so the staged files are still there while
                    // SaveNoteInfo runs. It removes this contact's staged files for every call,
                    // not only this one.
                    Directory.Delete(targetPath, true);
                }

                return Json(new { result = "success" });

            }
            catch (ApplicationException ex)
            {
                // An ApplicationException is reported as JSON, with its message after "failed: ".
                return Json(new { result = "failed: " + ex.Message });
            }
            finally
            {
                ClearLegacyEInfoState();
            }
        }


        /// <summary>
        /// Discards all staged uploads for the current contact by recursively deleting the
        /// contact's staging folder.
        /// </summary>
        [HttpPost]
        public ActionResult ClearDirectory()
        {
            if (!(bool)GetKeyFromSession("DeskTechIsLicensed"))
            {
                return RedirectToAction("Index", "Gateway");
            }

            try
            {
                InitLegacyEInfoState();

                var targetPath = Server.MapPath(string.Format(TempDirectoryTemplate, Globals.Environment.Session.ContactID.ToString()));

                if (Directory.Exists(targetPath))
                {
                    Directory.Delete(targetPath, true);
                }

                return Json(new { result = "success" });
            }
            catch (ApplicationException ex)
            {
                return Json(new { result = "failed: " + ex.Message });
            }
            finally
            {
                ClearLegacyEInfoState();
            }
        }
    }
}
