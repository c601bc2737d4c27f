/*
 * Keeps per-visitor key/value session data in the database, keyed by a session ID stored in the
 * EINFOSESSIONID cookie. Establish creates the session row and sets the cookie on both the
 * response and the current request. Because of that, Get, Set and Terminate, which read the ID
 * from the request cookie, work in the same request. Those three require the cookie to exist;
 * IsEstablished tests only for its presence.
 */
using DG.DB;
using System.Web;

namespace einfo
{
    public class DBSession
    {
        internal const string EINFOSESSIONCOOKIENAME = "EINFOSESSIONID";

        public static void Establish(string sUserHostAddress, string sCustomerID)
        {
            // The session row is asked to expire after 86400 seconds, which is 24 hours.
            const int iExpireAfterSeconds = 86400;
            SQLString sql = new SQLString();
            sql.Append("EXEC Web_Establish_Session [@IPAddress], [@CustomerID], [@ExpireAfterSeconds]");
            sql.addString("@IPAddress", sUserHostAddress);
            sql.addString("@CustomerID", sCustomerID);
            sql.addInt("@ExpireAfterSeconds", iExpireAfterSeconds);

            Connection.ExecuteSQLStringWithRs(sql, out Results rs);
            string sSessionID = rs.FieldValue("SessionID").ToString();

            // if the client's .NET session expires before their DB session expires, they'll get this cookie back.
            // This makes sure they get the same SessionID.
            HttpContext.Current.Response.Cookies.Add(new HttpCookie(EINFOSESSIONCOOKIENAME, sSessionID));
            // The request cookie is replaced as well, so later Get or Set calls in this same
            // request use the new session ID instead of a stale or missing one.
            HttpContext.Current.Request.Cookies.Remove(EINFOSESSIONCOOKIENAME);
            HttpContext.Current.Request.Cookies.Add(new HttpCookie(EINFOSESSIONCOOKIENAME, sSessionID));
        }

        public static string Get(string sKey)
        {
            // Request.Cookies returns null for a missing cookie, so this line requires an
            // established session cookie.
            string sSessionID = HttpContext.Current.Request.Cookies[EINFOSESSIONCOOKIENAME].Value;
            SQLString sql = new SQLString();
            sql.Append("EXEC Web_Get_Session_Data [@SessionID], [@KeyName]");
            sql.addString("@SessionID", sSessionID);
            sql.addString("@KeyName", sKey);

            Connection.ExecuteSQLStringWithRs(sql, out Results rs);
            string sValue = rs.FieldValue("Value").ToString();
            return sValue;
        }

        public static void Set(string sKey, string sValue)
        {
            string sSessionID = HttpContext.Current.Request.Cookies[EINFOSESSIONCOOKIENAME].Value;
            Command cmd = new Command();
            cmd.SetProcedure("Web_Set_Session_Data");
            cmd.AddString("@vs_SessionID", sSessionID);
            cmd.AddString("@vs_Name", sKey);
            cmd.AddString("@vs_Value", sValue);
            
            Connection.ExecuteCommand(cmd);
        }

        public static void CleanSessions()
        {
            Command cmd = new Command();
            cmd.SetProcedure("Web_Clean_Sessions");
            Connection.ExecuteCommand(cmd);
        }

        /// <summary>
        /// A true value means only that the cookie exists. It does not confirm that the database
        /// session is still alive.
        /// </summary>
        public static bool IsEstablished
        {
            get
            {
                return HttpContext.Current.Request.Cookies[EINFOSESSIONCOOKIENAME] != null;
            }
        }

        public static void Terminate()
        {
            string sSessionID = HttpContext.Current.Request.Cookies[EINFOSESSIONCOOKIENAME].Value;
            SQLString sql = new SQLString();
            sql.Append("EXEC Web_Terminate_Session [@SessionID]");
            sql.addString("@SessionID", sSessionID);

            Connection.ExecuteSQLString(sql);
        }
    }
}
