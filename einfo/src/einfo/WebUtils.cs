/*
 * Helpers for web signup and notification. They send plain-text email using configured sender and
 * server settings, create a signup contact inside a database transaction, and match user-entered
 * customer details against database rows. ValidateCustomerInfo looks up candidates through a
 * stored procedure. When no customer number is given, it picks the first row whose normalized
 * address, city and zip match the input, using ValidateAddress and NormalizeAddress.
 * CreateWebLogin treats a customer ID of zero or less as no customer.
 */
using System;
using System.Data.SqlClient;
using DG.DB;

namespace einfo
{
    /// <summary>
    /// Class with Utilities for use in Web access to eBOL
    /// </summary>
    public class WebUtils
    {
        /// <summary>
        /// Sends an email.  From and mail-server info comes from the Web.Config file
        /// </summary>
        /// <param name="sEmailSubject"></param>
        /// <param name="sEmailBody"></param>
        /// <param name="sEmailTo"></param>
        public static void SendEInfoEmail(string sEmailSubject, string sEmailBody, string sEmailTo)
        {
            // Delegates with bTest false, so any send failure is logged and swallowed.
            SendEInfoEmail (sEmailSubject, sEmailBody, sEmailTo, false);
        }


        /// <summary>
        /// Sends an email with optional callout to a Test.  From and mail-server info comes from the Web.Config file
        /// </summary>
        /// <param name="sEmailSubject"></param>
        /// <param name="sEmailBody"></param>
        /// <param name="sEmailTo"></param>
        public static void SendEInfoEmail(string sEmailSubject, string sEmailBody, string sEmailTo, bool bTest)
        {

            try
            {
                // PushSettingsToEmailer fills sender and server before the message fields are set;
                // the trace line then reports those configured values.
                DG.Utils.Emailer email = new DG.Utils.Emailer (DG.Utils.Emailer.enmEmailerType.SMTP);

                Globals.Configuration.Settings.Email.PushSettingsToEmailer (ref email);
                email.Body = sEmailBody;
                email.Subject = sEmailSubject;
                email.ToAddress = sEmailTo;
                email.IsHTML = false;
                System.Diagnostics.Trace.WriteLine ("From: " + email.SenderAddress + ", To: " + email.ToAddress + ", Server: " + email.SMTPSever);
                    email.SendEmail ();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine (ex.ToString ());
                //Can't send email?  just swallow it
                Globals.Environment.WriteErrorComment (ex);

                // In test mode the exception is rethrown after being traced and logged, so the
                // caller can report the failure.
                if (bTest) {
                    throw ex;
                }
            }
        }




        public static void CreateWebLogin (Contact.Data data, int iCustomerID, string sNotes)
        {
            // Passed by ref to BeginTrans, then handed to CommitTrans and RollbackTrans under the
            // same transaction name, so both receive the flag BeginTrans set.
            bool boolStartedTrans = false;

            //Do as a transaction to protect together credential, address tables
            string sCustomerID = "";

            // A non-positive ID leaves sCustomerID empty for DataSave and skips
            // SetSignupCustomerRights.
            if (iCustomerID > 0)
                sCustomerID = iCustomerID.ToString();


            data.IsSignupContact = true;
            data.SignupNotes = sNotes;

            Connection.BeginTrans("WebSignup", ref boolStartedTrans);
            try
            {
                Contact.DataSave(data, sCustomerID);

                // Rights and password setup run only when the save produced a positive ContactID.
                if (data.ContactID > 0)
                {
                    //Add relationship as potential customer contact
                    if (iCustomerID > 0)
                        Contact.SetSignupCustomerRights(data.ContactID, iCustomerID);


                    string sMessage = "";
                    // The password comes from the CustomerSignupPassword session value; the status
                    // message returned through sMessage is discarded.
                    Contact.ChangePassword (data.ContactID, "", DBSession.Get("CustomerSignupPassword"), true, out sMessage);
                }

                Connection.CommitTrans("WebSignup", ref boolStartedTrans);
            }
            catch (Exception ex)
            {
                // A failure in the save, rights or password step rolls back all of them together,
                // then the exception is rethrown wrapped by ReissuedException.
                Connection.RollbackTrans("WebSignup", boolStartedTrans);
                throw DG.Exceptions.Utils.ReissuedException(ex);
            }
        }


        /// <summary>
        /// Returns the matched customer's ID, or 0 when nothing matches. On a match the ref
        /// arguments are overwritten with the database values, so the caller sees the stored
        /// spelling.
        /// </summary>
        public static int ValidateCustomerInfo (ref string sCustomerNumber, ref string sCustomerName, ref string sAddress, ref string sCity, ref string sState, ref string sZip)
        {
            SQLString sqlLoadCustomer = new SQLString();

            sqlLoadCustomer.Append("EXEC einfo_SignUp_LoadCustomerByName [@CustomerName], [@CustomerNumber]");
            // Inputs are cut to 128 and 32 characters before being passed as stored procedure
            // parameters.
            sqlLoadCustomer.addString("@CustomerName", Globals.Environment.TrimStringToLength(sCustomerName, 128));
            sqlLoadCustomer.addString("@CustomerNumber", Globals.Environment.TrimStringToLength(sCustomerNumber, 32));

            int iCustomerID = 0;
            string sDBAddress = "";
            string sDBCity = "";
            string sDBState = "";
            string sDBZip = "";
            Results rs;
            if (Connection.ExecuteSQLStringWithRs(sqlLoadCustomer, out rs))
            {
                // Without a customer number, rows are scanned in order and the first whose address
                // matches the input wins; the break keeps the result set on that row.
                if (String.IsNullOrEmpty (sCustomerNumber))
                {
                    while (rs.HasMoreRecords())
                    {
                        sDBAddress = rs.NZFieldValueString("Address");
                        sDBCity = rs.NZFieldValueString("City");
                        sDBState = rs.NZFieldValueString("State");
                        sDBZip = rs.NZFieldValueString("Zip");

                        if (ValidateAddress (sAddress, sCity, sState, sZip, sDBAddress, sDBCity, sDBState, sDBZip))
                        {
                            sCustomerName = rs.FieldValueString("CustomerName");
                            sCustomerNumber = rs.FieldValueString("CustomerNumber");
                            sAddress = sDBAddress;
                            sCity = sDBCity;
                            sState = sDBState;
                            sZip = sDBZip;

                            iCustomerID = rs.FieldValueInt("CustomerID");
                            break;
                        }

                        rs.MoveNext();
                    }
                }
                else
                {
                    // With a customer number, only the current first row is checked, compared
                    // case-insensitively, and its address fields replace the input without being
                    // compared to it.
                    if (sCustomerNumber.ToUpper() == rs.FieldValueString("CustomerNumber").ToUpper())
                    {
                        sAddress = rs.NZFieldValueString("Address");
                        sCity = rs.NZFieldValueString("City");
                        sState = rs.NZFieldValueString("State");
                        sZip = rs.NZFieldValueString("Zip");

                        sCustomerName = rs.FieldValueString("CustomerName");
                        iCustomerID = rs.FieldValueInt("CustomerID");
                    }
                }
            }
            // Reached on every path, including when ExecuteSQLStringWithRs returns false.
            Connection.CloseResults(rs);
            return iCustomerID;
        }


        /// <summary>
        /// State arguments are accepted but not compared; addresses go through NormalizeAddress,
        /// while city and zip are compared case-insensitively.
        /// </summary>
        private static bool ValidateAddress (string sAddressA, string sCityA, string sStateA, string sZipA,
                                             string sAddressB, string sCityB, string sStateB, string sZipB)
        {
            bool boolMatch = false;

            if ((NormalizeAddress (sAddressA) == NormalizeAddress (sAddressB)) &&
                (sCityA.ToUpper () == sCityB.ToUpper()) &&
                (sZipA.ToUpper () == sZipB.ToUpper()))
            {
                boolMatch = true;
            }

            return boolMatch;
        }

        /// <summary>
        /// Uppercases the text, shortens directions and removes street-type words, punctuation and
        /// whitespace, so differently written addresses compare equal. For example, "123 North Main
        /// Street" loses STREET, turns NORTH into N and drops spaces, giving 123NMAIN. "123 N. Main
        /// St." also gives 123NMAIN.
        /// </summary>
        private static string NormalizeAddress (string Address)
        {
            Address = Address.ToUpper ();
            // Replacements work on substrings anywhere in the string, not whole words, and run in
            // this order, so a long form such as STREET is removed before its abbreviation ST.
            Address = Address.Replace ("EAST", "E");
            Address = Address.Replace ("WEST", "W");

            Address = Address.Replace ("SUITE", "");
            Address = Address.Replace ("STE", "");
            Address = Address.Replace ("STREET", "");
            Address = Address.Replace ("ST", "");

            Address = Address.Replace ("BOULEVARD", "");
            Address = Address.Replace ("BLVD", "");

            Address = Address.Replace ("ROAD", "");
            Address = Address.Replace ("RD", "");

            Address = Address.Replace ("WAY", "");

            Address = Address.Replace ("LANE", "");
            Address = Address.Replace ("LN", "");

            Address = Address.Replace ("DRIVE", "");
            Address = Address.Replace ("DR", "");

            Address = Address.Replace ("CIRCLE", "");
            Address = Address.Replace ("CRT", "");
            Address = Address.Replace ("CR", "");
            Address = Address.Replace ("CIR", "");

            Address = Address.Replace ("AVENUE", "");
            Address = Address.Replace ("AVE", "");

            Address = Address.Replace ("PARKWAY", "");
            Address = Address.Replace ("PKWY", "");

            Address = Address.Replace ("BUILDING", "");
            Address = Address.Replace ("BLDG", "");

            Address = Address.Replace ("COURT", "");
            Address = Address.Replace ("CT", "");

            Address = Address.Replace ("NORTH", "N");
            Address = Address.Replace ("NO", "N");
            Address = Address.Replace ("SOUTH", "S");
            Address = Address.Replace ("SO", "S");

            // Punctuation and all whitespace are stripped last, so spacing and line-break
            // differences never affect the comparison.
            Address = Address.Replace (".", "");
            Address = Address.Replace (",", "");
            Address = Address.Replace ("#", "");
            Address = Address.Replace (" ", "");
            Address = Address.Replace ("\n", "");
            Address = Address.Replace ("\r", "");
            Address = Address.Replace ("\t", "");


            return Address;
        }

    }
}
