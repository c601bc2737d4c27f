/*
 * Turns a filled-in signup form into a new web login and returns whether the login is active,
 * together with an HTML summary of the contact. SetUpNewAccount copies the form fields into a
 * contact record, opens a database session with the client address to hold the password, and
 * derives the customer ID and notes. It then creates the login, ends the session and calls
 * NotifyDealer, which emails the configured address or throws when an inactive signup has nowhere
 * to be reported. The active flag depends on the DisableImmediateSignup option and on whether a
 * customer signup ID was supplied.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Web;
using einfo;
using DG;
using System.Text;
using System.Security.Cryptography;

namespace DaltaVik.CustomerUI.Domain
{
    public class Signup
    {
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Phone1 { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string CustomerSignupID { get; set; }
        public string CompanyName { get; set; }
        public string CompanyNumber { get; set; }
        public string ContactSignupID { get; set; }
        /// <summary>
        /// Stored only in the database session, never on the contact record.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Call this after loading from session data in the DB as appropriate for customer.
        /// </summary>
        /// <returns>string array of 0-active 1-body info</returns>
        public string[] SetUpNewAccount()
        {
            bool active = false;
            string[] retStrings = new string[2]; // active, body

            // Build contact data
            einfo.Contact.Data newData = new einfo.Contact.Data();
            newData.Email = this.Email;
            newData.FirstName = this.FirstName;
            newData.LastName = this.LastName;
            newData.Phone1 = this.Phone1;
            newData.Address = this.Address;
            newData.City = this.City;
            newData.State = this.State;
            newData.Zip = this.Zip;
            // Starts active unless DisableImmediateSignup is set; a missing customer signup ID
            // below forces it off regardless.
            newData.Active = !Globals.Configuration.GetOptionBool("DisableImmediateSignup");

            // Set seesion and password
            einfo.DBSession.Establish(HttpContext.Current.Request.UserHostAddress, "0");
            // The password exists only in the DB session, which is terminated right after
            // CreateWebLogin, so any use of it must happen between these calls.
            einfo.DBSession.Set("CustomerSignupPassword", this.Password);

            // Set fields based on customer
            int customerId = 0;
            string customerIdString = this.CustomerSignupID;
            string notes = "";
            
            // Without a customer signup ID the contact is created inactive, customerId stays 0,
            // and the notes begin with the error text; NotifyDealer then takes its inactive
            // branch.
            if (String.IsNullOrEmpty(customerIdString))
            {
                newData.Active = false;
                notes = Resources.ResStrings.NEW_SIGNUP_CONTACT_ERROR + ": ";
            }
            else
            {
                // The TryParse result is not checked, so non-numeric text leaves customerId at 0.
                int.TryParse(customerIdString, out customerId);
            }
            // Notes end as "<customer label>: <company name> (<company number>)", with the
            // bracketed number added only when CompanyNumber is non-empty.
            notes += Resources.ResStrings.CUSTOMER_INFORMATION + ": ";
            notes += this.CompanyName;
            string companyNo = this.CompanyNumber;
            if (!string.IsNullOrEmpty(companyNo))
            { notes += " (" + companyNo + ")"; }
            // An empty or non-numeric ContactSignupID gives ContactID 0.
            Int32.TryParse(this.ContactSignupID, out newData.ContactID);

            // Create login, clear session, then check active status
            einfo.WebUtils.CreateWebLogin(newData, customerId, notes);
            // The session is terminated before NotifyDealer runs, so an exception from
            // notification leaves the login already created, and the caller receives no result
            // array.
            einfo.DBSession.Terminate();
            this.NotifyDealer(newData, notes);
            // Read after CreateWebLogin and NotifyDealer have run, so it reflects whatever
            // newData.Active holds at that point.
            active = newData.Active;

            // Build email
            StringBuilder sb = new StringBuilder();
            // Each placeholder is replaced by the HTML-encoded field, so markup in user input
            // shows as text. Lines appear as name, email, a blank line, address, then city, state
            // and ZIP.
            sb.Append("\n[@FirstNameValue] [@LastNameValue]<br/>\n[@EmailValue]<br/>\n<br/>\n[@AddressValue]<br/>\n[@CityValue] \n[@StateValue] \n[@ZipValue]");
            sb.Replace("[@EmailValue]", HttpUtility.HtmlEncode(newData.Email));
            sb.Replace("[@FirstNameValue]", HttpUtility.HtmlEncode(newData.FirstName));
            sb.Replace("[@LastNameValue]", HttpUtility.HtmlEncode(newData.LastName));
            sb.Replace("[@AddressValue]", HttpUtility.HtmlEncode(newData.Address));
            sb.Replace("[@CityValue]", HttpUtility.HtmlEncode(newData.City));
            sb.Replace("[@StateValue]", HttpUtility.HtmlEncode(newData.State));
            sb.Replace("[@ZipValue]", HttpUtility.HtmlEncode(newData.Zip));

            // bool.ToString gives "True" or "False" in element 0, and element 1 holds the HTML
            // body.
            retStrings[0] = active.ToString();
            retStrings[1] = sb.ToString();
            return retStrings;
        }

        /// <summary>
        /// Active signups send a message only when NotifyAllSignups is set. Inactive ones send a
        /// problem message to SignupNotifyEmail when it is configured and otherwise throw
        /// ApplicationException. Both messages list the contact number, first and last name, and
        /// the notes built by SetUpNewAccount.
        /// </summary>
        private void NotifyDealer(einfo.Contact.Data data, string sNotes)
        {
            string notifyEmail = Globals.Configuration.GetOption("SignupNotifyEmail");
            
            if (data.Active)
            {
                if (Globals.Configuration.GetOptionBool("NotifyAllSignups"))
                {
                    string sMsg = string.Format
                        ("\n{0}\n{1}: {2}\n{3}: {4}\n{5}: {6}\n\n{7}\n",
                        Resources.ResStrings.NEW_SIGNUP_MESSAGE,
                        Resources.ResStrings.CONTACT_NUMBER, data.ContactNumber,
                        Resources.ResStrings.FIRST_NAME, data.FirstName,
                        Resources.ResStrings.LAST_NAME, data.LastName,
                        sNotes);
                    einfo.WebUtils.SendEInfoEmail
                        (Resources.ResStrings.NEW_SIGNUP_SUBJECT, sMsg, notifyEmail);
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(notifyEmail))
                {
                    string sMsg = string.Format
                        ("\n{0}\n\n{1}: {2}\n{3}: {4}\n{5}: {6}\n\n{7}\n",
                        Resources.ResStrings.NEW_SIGNUP_PROBLEM_MESSAGE,
                        Resources.ResStrings.CONTACT_NUMBER, data.ContactNumber,
                        Resources.ResStrings.FIRST_NAME, data.FirstName,
                        Resources.ResStrings.LAST_NAME, data.LastName,
                        sNotes);
                    einfo.WebUtils.SendEInfoEmail
                        ("!! e-info signup failed", sMsg, notifyEmail);
                }
                else
                {
                    throw new ApplicationException(Resources.ResStrings.NEW_SIGNUP_FAILURE_MESSAGE);
                }
            }
        }
    }
}
