using System;
using System.Data.SqlClient;
using System.Text;
using System.Diagnostics;

namespace DG.CCP.W
{
    /// <summary>
    /// Utility functions used by W CCP components.  
    /// </summary>
    class Utils
    {
        internal const string Keyencrypt = "<ENCRYPTION_KEY>";
        private static string _sTempSID;
        private static string _sServer;
        //***************************
        // Encryption functions
        //***************************
        /// <summary>
        /// Simple encryption and Decryption of password values
        /// Allows us to deter people from being able to get an easily readable password.
        /// This is NOT meant to be bulletproof.
        /// </summary>
        /// <param name="iEncType">Process 0 = simple xor reverse encrypt  Other = reversable with base64</param>
        /// <param name="sTextValue">Value To Encrypt/Decrypt</param>
        /// <param name="sKeyValue">Key value</param>
        /// <param name="bEncrypting">Are you encrypting or Decrypting</param>
        /// <returns>Key Value</returns>
        /// 
        #region Simple Crypt Functions
        internal static string SimpleCrypt(int iEncType, string sTextValue, string sKeyValue, 
            bool bEncrypting)
        {
            int i;
            float fPos;
            short kchar, txtchar, prevchr, enctchar, keyLen, keyIndex;
            
            // The key must hold at least one character, since key[0] is read for the first text
            // byte. Key bytes are reused in a cycle over the text.
            byte[] key=Encoding.ASCII.GetBytes(sKeyValue);
            byte[] newTxt=null;
            // This is sized from the input string. For base64 input that is longer than the
            // decoded bytes, so zero bytes are left at the end, and the final Replace removes
            // them.
            byte[] newEnc=new byte[sTextValue.Length];
            if (iEncType != 0 && !bEncrypting) 
                newTxt = Convert.FromBase64String(sTextValue);
            else
                newTxt = System.Text.Encoding.ASCII.GetBytes(sTextValue);

            prevchr = 0x2A;
            keyIndex = 0;
            keyLen = (short) sKeyValue.Length;

            for (i=0; i < newTxt.Length; i++) {
                txtchar = newTxt[i];
                kchar = key[keyIndex];
                fPos = (float) (i + 1);
                // The position term for i = 0 to 5 is 0, 1, 1, 1, 2, 2. Any change here, or to the
                // 0x2A seed, alters every stored value, and existing values stop decrypting.
                enctchar =(short)(txtchar ^ kchar ^ prevchr ^ (short) (System.Math.Round(fPos/3) % 255));
                newEnc[i] = (byte)enctchar;
                // Encrypting keeps the input byte and decrypting keeps the output byte, so both
                // directions chain on the plain text. Without this branch, decryption diverges
                // after the first byte.
                if (bEncrypting) 
                    prevchr = txtchar;
                else
                    prevchr = enctchar;
                keyIndex++;
                if (keyIndex == keyLen) keyIndex = 0;
            }

            string sReturn;
            if (iEncType != 0 & bEncrypting)
                sReturn=Convert.ToBase64String(newEnc);
            else {
                sReturn = System.Text.Encoding.ASCII.GetString(newEnc);
                sReturn = sReturn.Replace("\0", "");
            }
            return sReturn;
        }
        #endregion 
        //************************************************************************
        // Server functions
        //************************************************************************
        #region Database Functions
        /// <summary>
        /// Get a unique database SID.  This function will calculate a value from the sysobjects 
        /// tablespace.  This is likely the only part of the database that is non changing and not affected by the 
        /// settings in the database properties.  The server name is concatenated with the SID number.  It is pretty
        /// much guaranteed to be unique on the internet.  The SID should always be returned as uppercase.
        /// </summary>
        /// <param name="con"></param>
        /// <returns>Unique String</returns>
        /// 
        internal static string GetSID(SqlConnection con)
        {
            SqlDataReader sqlSR=null;
            SqlCommand cmd = new SqlCommand(); 

            try{
                // The result is cached per process, so the first connection's value is returned
                // for every later connection. A thrown error leaves the cache null so the next
                // call retries, but an empty result set caches ERR_NO_SERVER.
                if (_sTempSID==null) {
                    cmd.CommandText="SELECT SUM(CONVERT(INTEGER,m.crdate)) + \r\n\t\t                               (SELECT SUM(CONVERT(INTEGER, d.crdate)) FROM Master.dbo.SysDatabases AS d WHERE d.name = 'CoSystem') as GUID \r\n                                       FROM Master.dbo.SysObjects AS m \r\n                                       WHERE m.name='sysobjects'";
                    cmd.CommandType=System.Data.CommandType.Text;
                    cmd.Connection=con;
                    sqlSR=cmd.ExecuteReader();
                    if (sqlSR.Read()==true) {
                        // A NULL sum makes this cast throw, and the catch then returns an empty
                        // string.
                        int iGuid=(int)sqlSR["GUID"];
                        // The sum times 43 follows a fixed prefix. For example, a sum of 1000
                        // becomes "-00043000" after the server name.
                        _sTempSID=("<%GETSERVERNAME%>-000"+((iGuid*42+iGuid).ToString()));
                    }
                    else
                        _sTempSID="ERR_NO_SERVER";
                   
                    sqlSR.Close();
                    sqlSR=null;
                    // This runs only after the reader is closed, because GetServerName opens a
                    // second reader on the same connection. That fails while another reader is
                    // open unless the connection allows multiple active result sets.
                    _sTempSID=_sTempSID.Replace("<%GETSERVERNAME%>",GetServerName(con));
                }
                return _sTempSID;
            }
            catch (System.Exception ex) {
                WriteToEventLog("Error getting SID.  Error: "+ex.Message);
                return "";
            }
            finally {
                if (sqlSR != null && ! sqlSR.IsClosed)
                    sqlSR.Close();
            }
        }

        /// <summary>
        /// Get the name of the database server.  Returns a string.
        /// </summary>
        /// <param name="con"></param>
        /// <returns>A string with the servername.  This is upper case</returns>
        /// 
        private static string GetServerName(SqlConnection con) 
        {
            SqlDataReader sqlSR=null;
            SqlCommand cmd = new SqlCommand(); 
            try{
                // This is cached like the SID. A failure returns an empty string, which GetSID
                // then keeps inside its cached value.
                if (_sServer==null) {
                    cmd.CommandText="SELECT svr=@@SERVERNAME";
                    cmd.CommandType=System.Data.CommandType.Text;
                    cmd.Connection=con;
                    sqlSR=cmd.ExecuteReader();
                    // Lookup by name falls back to a case-insensitive match, so "Svr" reads the
                    // svr alias.
                    if (sqlSR.Read()==true)
                        _sServer=sqlSR["Svr"].ToString().ToUpper();
                    else
                        _sServer="";
                    sqlSR.Close();
                    sqlSR=null;
                }
                return _sServer;
            }
            catch (System.Exception ex) {
                WriteToEventLog("Error getting server name.  Error: "+ex.Message);
                return "";
            }
            finally {
                if (sqlSR != null && ! sqlSR.IsClosed)
                    sqlSR.Close();
            }
        }
        #endregion
        //************************************************************************
        // Register Functions. 
        //************************************************************************
        #region RegisterFunctions
        /// <summary>
        /// Builds the command that saves an encrypted setting in the CO registry.  The command calls a system
        /// stored proc in the CO to do this work.
        /// </summary>
        /// <param name="sName"></param>
        /// <param name="sValue"> The string version of the setting.  By the time the stored proc completes it will
        /// already be encrypted.</param>
        /// <param name="sCompanyID"></param>
        /// <returns>The string will normally look  like EXEC CoSystem.dbo.Co_SetCompanyRegValue 'Setting_Name','5','The SETTING'
        /// </returns>
        internal static string SetRegValue(string sName, string sValue, string sCompanyID)
        {
            // The stored procedure receives name, company ID, then value. A null argument escapes
            // to null and concatenates as an empty literal.
            return "EXEC CoSystem.dbo.Co_SetCompanyRegValue '" + EscapeSqlLiteral(sName) + "','" + EscapeSqlLiteral(sCompanyID) +
                "', '" + EscapeSqlLiteral(sValue) + "'";
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a SQL string literal.
        /// </summary>
        /// <param name="sValue"></param>
        /// <returns>The escaped value, or null if the value is null</returns>
        private static string EscapeSqlLiteral(string sValue)
        {
            return sValue == null ? null : sValue.Replace("'", "''");
        }
        #endregion 
        //*************************************************************************
        // Event Log
        //*************************************************************************
        #region UxEventLogFunctions
        /// <summary>
        /// Writes an entry into the event log.  This should never really be needed but it is useful for catching errors.
        /// </summary>
        /// <param name="sMessage"></param>
        /// 
        internal static void WriteToEventLog(string sMessage)
        {
            try{
                String sApplicationName;
                String sSource;
                bool bExist;
                sApplicationName="Application";
                sSource="shCCPW";
                // Checking for or creating a source can need administrative rights. The empty
                // catch keeps logging from throwing into the catch blocks that call it.
                bExist=EventLog.SourceExists(sSource);
                if (bExist==false)
                    EventLog.CreateEventSource(sSource,sApplicationName);
                EventLog.WriteEntry(sSource,sMessage,System.Diagnostics.EventLogEntryType.Information);
            }
            catch 
                {}
        }
        #endregion
    }
}
