/*
 * Answers anonymous health probes with a plain-text "code - name" body and the matching HTTP
 * status. The actions check the application alone, the database connection with legacy state, the
 * license, and a database version query made with credentials from app settings. Each action
 * catches its failures and maps them to one fixed status instead of throwing.
 */
using System;
using System.Configuration;
using System.Net;
using System.Web;
using System.Web.Mvc;
using DG.Common.Utils.Encryption;

namespace DaltaVik.CustomerUI.Controllers
{
    [AllowAnonymous]
    public class ProbeController : DGBaseController
    {
        //
        // GET: /Probe/

        [HttpGet]
        public ActionResult Application()
        {
            return GetStatusCodeContent(HttpStatusCode.OK);
        }

        [HttpGet]
        [ActionName("db")]
        public ActionResult Database()
        {
            // Returns 200 if InitConnection and InitLegacyEInfoState both succeed and 500 on any
            // exception; finally clears the state on both paths.
            try
            {
                InitConnection();
                InitLegacyEInfoState();
                return GetStatusCodeContent(HttpStatusCode.OK);
            }
            catch (Exception)
            {

            }
            finally
            {
                ClearLegacyEInfoState();
            }
            return GetStatusCodeContent(HttpStatusCode.InternalServerError);
        }

        [HttpGet]
        [ActionName("license")]
        public ActionResult License()
        {
            try
            {
                InitConnection();
                // Any exception from connecting or from CheckLicense returns 401.
                Globals.Environment.CheckLicense();
                return GetStatusCodeContent(HttpStatusCode.OK);
            }
            catch (Exception)
            {
                return GetStatusCodeContent(HttpStatusCode.Unauthorized);
            }
        }

        [HttpGet]
        [ActionName("version")]
        public ActionResult VersionCompatibility()
        {
            try
            {
                // The DatabasePassword setting is decrypted before the version query. A failure in
                // reading settings, in decryption or in GetDBVersion returns 502.
                var decryptor = new RijndaelHelper("enmParameterType.passwordenc");
                var dbUser = ConfigurationManager.AppSettings["DatabaseUser"];
                var dbPassword = decryptor.Decrypt(ConfigurationManager.AppSettings["DatabasePassword"]);
                var dbServer = ConfigurationManager.AppSettings["DatabaseServer"];
                var dbCatalog = ConfigurationManager.AppSettings["DatabaseCatalog"];
                Globals.Environment.GetDBVersion(dbServer, dbCatalog, dbUser, dbPassword);
                return GetStatusCodeContent(HttpStatusCode.OK);
            }
            catch (Exception)
            {
            }
            return GetStatusCodeContent(HttpStatusCode.BadGateway);
        }

        private ContentResult GetStatusCodeContent(HttpStatusCode statusCode)
        {
            Response.StatusCode = (int)statusCode;
            // Without this, forms authentication could turn a 401 into a login redirect, and the
            // probe would not see the real status.
            Response.SuppressFormsAuthenticationRedirect = true;
            // For example, a 401 status produces the body "401 - Unauthorized".
            return Content(string.Format("{0} - {1}", (int)statusCode, statusCode.ToString()));
        }
    }
}
