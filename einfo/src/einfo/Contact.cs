/*
 * Handles the portal's contact accounts: login checks, password storage, profile saving, and the
 * customer links and web rights behind them. A login loads the contact row by web login, checks
 * the password against a salted PBKDF2 hash, and sorts the row into a LoginResult. When asked to,
 * it then sets up the database web session and records the contact and customer in it. Passwords
 * are written only through SetPassword and checked only through PasswordMatches, so both sides use
 * the same salt and hash scheme. Profile saves first check that the e-mail is not another
 * contact's login.
 */
using DG.DB;
using DG.Exceptions;
using System;
using System.Security.Cryptography;
using System.Web;
using Environment = Globals.Environment;

namespace einfo
{
    /// <summary>
    /// The portal's users: contacts with a web login (the contact's e-mail) and a password, linked to customers
    /// with web rights (feature bits) on each. Logging in fills the database web session (DBSession).
    /// </summary>
    public class Contact
    {
        public enum LoginResult
        {
            Failed,
            Success,
            /// <summary>Logged in, but the password expires within PASSWORD_EXPIRY_WARNING_DAYS days.</summary>
            UsernameExpired,
            PasswordExpired,
            UserForceToChangePassword,
            NotEnabled,
            InternalOnly,
            // the same results under the names the mobile pages use
            loginSuccessful = Success,
            loginPasswordWillExpire = UsernameExpired
        }

        public enum enmCustomerContactQueryType
        {
            ManagedContactData
        }

        /// <summary>
        /// The string fields start out as "", so a Data that GetContactData could not load has
        /// empty strings, not nulls, and ContactID 0.
        /// </summary>
        public class Data
        {
            public int ContactID;
            public string ContactNumber = "";
            public string FirstName = "";
            public string LastName = "";
            public string PrefFullName = "";
            public string Email = "";
            public string Phone1 = "";
            public string Address = "";
            public string City = "";
            public string State = "";
            public string Zip = "";
            public bool Active;
            public bool IsSignupContact;
            public string SignupNotes = "";
        }

        /// <summary>
        /// The warning window used by ValidateLoginCredential: with 7, a password expiring in 3
        /// days gives UsernameExpired, and one expiring in 10 days gives Success.
        /// </summary>
        private const int PASSWORD_EXPIRY_WARNING_DAYS = 7;

        // a self-signed-up contact may use every feature of the customer but managing its users
        private const Environment.Constants.enmRightsFeatures SIGNUP_CUSTOMER_RIGHTS =
            Environment.Constants.enmRightsFeatures.FEATURE_ASSET_MANAGEMENT | Environment.Constants.enmRightsFeatures.FEATURE_SALES
            | Environment.Constants.enmRightsFeatures.FEATURE_SERVICE | Environment.Constants.enmRightsFeatures.FEATURE_METERS
            | Environment.Constants.enmRightsFeatures.FEATURE_ACCOUNT_HISTORY | Environment.Constants.enmRightsFeatures.FEATURE_SERVICE_HISTORY
            | Environment.Constants.enmRightsFeatures.FEATURE_ORDER_BY_CATEGORY;

        #region Login
        /// <summary>
        /// Always asks for a session, so a valid result leaves the contact logged into a new web
        /// session.
        /// </summary>
        public static LoginResult Login(string sUserName, string sPassword)
        {
            return ValidateLoginCredential(sUserName, sPassword, true);
        }

        /// <summary>
        /// Checks the web login and password. With bCreateSession, a login that lets the contact in starts a new
        /// database web session for the contact's first customer with web rights.
        /// </summary>
        public static LoginResult ValidateLoginCredential(string sWebLogin, string sPassword, bool bCreateSession)
        {
            SQLString sql = new SQLString();
            sql.Append("EXEC einfo_Contact_LoginLoad [@WebLogin]");
            sql.addString("@WebLogin", sWebLogin ?? "");
            // No row for the login, or a wrong password, gives Failed. A contact with no stored
            // hash also fails, because PasswordMatches rejects an empty hash.
            if (!Connection.ExecuteSQLStringWithRs(sql, out Results rs)
                || !PasswordMatches(sPassword, rs.NZFieldValueString("PasswordSalt"), rs.NZFieldValueString("PasswordHash")))
            {
                return LoginResult.Failed;
            }

            int iCustomerID = rs.NZFieldValueInt("CustomerID");
            DateTime dtExpires = rs.NZFieldValueDateTime("PasswordExpires");
            LoginResult result;
            // The order of these checks decides the result. InternalOnly wins over an inactive
            // contact, and a forced change wins over expiry. DateTime.MinValue is taken to mean no
            // expiry date. For example, an expiry 3 days ahead is not past now, but it falls
            // inside now plus 7 days, so the result is UsernameExpired.
            if (rs.FieldValueBool("InternalOnly"))
                result = LoginResult.InternalOnly;
            else if (!rs.FieldValueBool("Active") || iCustomerID <= 0)
                result = LoginResult.NotEnabled;
            else if (rs.FieldValueBool("ForcePasswordChange"))
                result = LoginResult.UserForceToChangePassword;
            else if (dtExpires != DateTime.MinValue && dtExpires <= DateTime.Now)
                result = LoginResult.PasswordExpired;
            else if (dtExpires != DateTime.MinValue && dtExpires <= DateTime.Now.AddDays(PASSWORD_EXPIRY_WARNING_DAYS))
                result = LoginResult.UsernameExpired;
            else
                result = LoginResult.Success;

            // Only the four results LoginResultIsValid accepts start a session. Failed, NotEnabled
            // and InternalOnly leave the session untouched.
            if (bCreateSession && LoginResultIsValid(result))
            {
                // Old sessions are cleaned before the new one is established for this customer.
                // Then the contact is recorded against it, taking ContactID from the same login
                // row.
                DBSession.CleanSessions();
                DBSession.Establish(HttpContext.Current.Request.UserHostAddress, iCustomerID.ToString());
                CreateLoginSession(rs.FieldValueInt("ContactID"), iCustomerID);
            }
            return result;
        }

        /// <summary>Whether the login and password were right and the contact may go on (perhaps to change the password).</summary>
        public static bool LoginResultIsValid(LoginResult result)
        {
            return result == LoginResult.Success || result == LoginResult.UsernameExpired
                || result == LoginResult.PasswordExpired || result == LoginResult.UserForceToChangePassword;
        }

        /// <summary>Puts the contact and customer into the web session (establishing one if there is none).</summary>
        public static void CreateLoginSession(int iContactID, int iCustomerID)
        {
            // The session ID sent below comes from the current request's session cookie, so a
            // session must exist before that cookie is read.
            if (!DBSession.IsEstablished)
                DBSession.Establish(HttpContext.Current.Request.UserHostAddress, iCustomerID.ToString());

            SQLString sql = new SQLString();
            sql.Append("EXEC einfo_Contact_CreateLoginSession [@SessionID], [@ContactID], [@CustomerID]");
            sql.addString("@SessionID", HttpContext.Current.Request.Cookies[DBSession.EINFOSESSIONCOOKIENAME].Value);
            sql.addInt("@ContactID", iContactID);
            sql.addInt("@CustomerID", iCustomerID);
            Connection.ExecuteSQLString(sql);
        }

        /// <summary>
        /// An e-info 1.x login: the customer number and the password, which is compared (and handed back) encoded.
        /// </summary>
        public static bool ValidateLoginCredentialLegacy(string sUserName, ref string sEncodedPassword, ref int iCustomerID)
        {
            // The password given is run through SimpleCrypt with the e-info key. The encoded
            // result is what the procedure compares, and on success it replaces the caller's
            // value.
            string sEncoded = Environment.Tools.SimpleCrypt(1, sEncodedPassword ?? "", Environment.Tools.EINFO_PWDKEY, true);
            SQLString sql = new SQLString();
            sql.Append("EXEC einfo_Contact_LegacyLoginLoad [@UserName], [@Password]");
            sql.addString("@UserName", sUserName ?? "");
            sql.addString("@Password", sEncoded);
            if (!Connection.ExecuteSQLStringWithRs(sql, out Results rs))
                return false;

            // The ref outputs are set only on success. On failure the caller's values stay as they
            // were.
            sEncodedPassword = sEncoded;
            iCustomerID = rs.FieldValueInt("CustomerID");
            return true;
        }

        /// <summary>The 1.x login's profile and rights, to carry over into a contact.</summary>
        public static Results UpgradeLegacyLogin(int iCustomerID, string sEncodedPassword)
        {
            SQLString sql = new SQLString();
            sql.Append("EXEC einfo_Contact_LegacyLoginProfile [@CustomerID], [@Password]");
            sql.addInt("@CustomerID", iCustomerID);
            sql.addString("@Password", sEncodedPassword);
            // The success flag of the query is not checked. The results object is returned either
            // way, so callers must check it for a row themselves.
            Connection.ExecuteSQLStringWithRs(sql, out Results rs);
            return rs;
        }
        #endregion

        #region Passwords
        public static bool ChangePassword(int iContactID, string sCurrentPassword, string sNewPassword, bool bSkipCurrentCheck, out string sMessage)
        {
            sMessage = "";
            // With bSkipCurrentCheck the current password is not needed. Either way the new
            // password is saved with ForcePasswordChange false, which clears any forced change.
            if (!bSkipCurrentCheck)
            {
                SQLString sql = new SQLString();
                sql.Append("EXEC einfo_Contact_PasswordLoad [@ContactID]");
                sql.addInt("@ContactID", iContactID);
                if (!Connection.ExecuteSQLStringWithRs(sql, out Results rs)
                    || !PasswordMatches(sCurrentPassword, rs.NZFieldValueString("PasswordSalt"), rs.NZFieldValueString("PasswordHash")))
                {
                    // The message is a text key for the caller to look up, not display text.
                    sMessage = "CURRENT_PASSWORD_DOES_NOT_VALIDATE";
                    return false;
                }
            }

            SetPassword(iContactID, sNewPassword, false);
            return true;
        }

        /// <summary>
        /// Gives the contact whose login is the address a temporary password, to be changed at the next login,
        /// and e-mails it; false (and nothing changed) if there is no such login or the mail can't be sent.
        /// </summary>
        public static bool GenerateTemporaryPasswordAndSendEmail(string sEmailAddress, string sTemporaryPasswordMessage, string sResetPasswordMessage, string sNewPasswordMessage, string sSubject)
        {
            // This is the same load as login, so the address must be an existing web login, or
            // nothing changes and false is returned.
            SQLString sql = new SQLString();
            sql.Append("EXEC einfo_Contact_LoginLoad [@WebLogin]");
            sql.addString("@WebLogin", sEmailAddress ?? "");
            if (!Connection.ExecuteSQLStringWithRs(sql, out Results rs))
                return false;

            // The set leaves out I, O, l, 0 and 1, giving 24 + 25 + 8 = 57 characters. Each of the
            // 10 random bytes picks one by remainder. For example, byte 200 gives 200 % 57 = 29,
            // which is 'f' (indices 0–23 are upper case, and 24 is 'a').
            const string sChars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";
            byte[] random = new byte[10];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(random);
            char[] password = new char[random.Length];
            for (int i = 0; i < random.Length; i++)
                password[i] = sChars[random[i] % sChars.Length];
            string sPassword = new string(password);

            // The new password and the mail share one transaction. If either throws, the rollback
            // keeps the old password and false is returned. The same name and flag must reach the
            // commit or rollback.
            bool bStarted = false;
            Connection.BeginTrans("TemporaryPassword", ref bStarted);
            try
            {
                SetPassword(rs.FieldValueInt("ContactID"), sPassword, true);
                // The mail body holds the temporary message, the new-password label with the
                // password, and the reset message, in that order.
                WebUtils.SendEInfoEmail(sSubject, sTemporaryPasswordMessage + "\n\n" + sNewPasswordMessage + " " + sPassword + "\n\n" + sResetPasswordMessage, sEmailAddress, true);
                Connection.CommitTrans("TemporaryPassword", ref bStarted);
                return true;
            }
            catch (Exception ex)
            {
                Connection.RollbackTrans("TemporaryPassword", bStarted);
                Environment.WriteErrorComment(ex);
                return false;
            }
        }

        private static void SetPassword(int iContactID, string sPassword, bool bForceChange)
        {
            // Every call makes a fresh 16-byte random salt (24 Base64 characters) and stores it
            // beside the hash. Two contacts with the same password therefore get different hashes.
            byte[] salt = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(salt);
            string sSalt = Convert.ToBase64String(salt);

            SQLString sql = new SQLString();
            sql.Append("EXEC einfo_Contact_SetPassword [@ContactID], [@PasswordHash], [@PasswordSalt], [@ForcePasswordChange]");
            sql.addInt("@ContactID", iContactID);
            sql.addString("@PasswordHash", HashPassword(sPassword, sSalt));
            sql.addString("@PasswordSalt", sSalt);
            sql.addBool("@ForcePasswordChange", bForceChange);
            Connection.ExecuteSQLString(sql);
        }

        private static bool PasswordMatches(string sPassword, string sSalt, string sHash)
        {
            // The length test runs first, so an empty stored hash is rejected without hashing.
            return sHash.Length > 0 && HashPassword(sPassword, sSalt) == sHash;
        }

        private static string HashPassword(string sPassword, string sSalt)
        {
            // PBKDF2 (HMAC-SHA1 by default) over 10,000 iterations gives 32 bytes, stored as 44
            // Base64 characters. Changing the iteration count or the length would stop every
            // stored hash from matching. The salt must be valid Base64, or
            // Convert.FromBase64String throws.
            using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(sPassword ?? "", Convert.FromBase64String(sSalt), 10000))
                return Convert.ToBase64String(pbkdf2.GetBytes(32));
        }
        #endregion

        #region Profile
        /// <summary>
        /// If there is no row, this returns a blank Data with ContactID 0 rather than null.
        /// </summary>
        public static Data GetContactData(int iContactID)
        {
            Data data = new Data();
            SQLString sql = new SQLString();
            sql.Append("EXEC einfo_Contact_Load [@ContactID]");
            sql.addInt("@ContactID", iContactID);
            if (Connection.ExecuteSQLStringWithRs(sql, out Results rs))
            {
                data.ContactID = rs.FieldValueInt("ContactID");
                data.ContactNumber = rs.NZFieldValueString("ContactNumber");
                data.FirstName = rs.NZFieldValueString("FirstName");
                data.LastName = rs.NZFieldValueString("LastName");
                data.PrefFullName = rs.NZFieldValueString("PrefFullName");
                data.Email = rs.NZFieldValueString("Email");
                data.Phone1 = rs.NZFieldValueString("Phone1");
                data.Address = rs.NZFieldValueString("Address");
                data.City = rs.NZFieldValueString("City");
                data.State = rs.NZFieldValueString("State");
                data.Zip = rs.NZFieldValueString("Zip");
                data.Active = rs.FieldValueBool("Active");
                data.IsSignupContact = rs.FieldValueBool("IsSignupContact");
                data.SignupNotes = rs.NZFieldValueString("SignupNotes");
            }
            return data;
        }

        /// <summary>
        /// Inserts (ContactID 0) or updates the contact and links it to the customers listed (comma-separated);
        /// the e-mail must be given and not be another contact's login, and a contact other than a sign-up
        /// must be linked to a customer.
        /// </summary>
        public static void DataSave(Data data, string sCustomerIDs)
        {
            // The checks run before anything is written, so a rejected save leaves the database
            // unchanged. The message keys reach the user through InformationalException.
            if (string.IsNullOrWhiteSpace(data.Email))
                throw new InformationalException("EMAIL_ADDRESS_CANNOT_BE_EMPTY");
            if (EmailIsAnotherLogin(data.Email, data.ContactID))
                throw new InformationalException("EMAIL_ADDRESS_IS_ALREADY_BEING_USED");
            // Only sign-up contacts may be saved without a customer link.
            if (!data.IsSignupContact && string.IsNullOrWhiteSpace(sCustomerIDs))
                throw new InformationalException("USER_NOT_LINKED_SAVE_NOT_VALID");

            SQLString sql = new SQLString();
            sql.Append("EXEC einfo_Contact_Save [@ContactID], [@FirstName], [@LastName], [@Email], [@Phone1], [@Address], [@City], [@State], [@Zip], [@Active], [@IsSignupContact], [@SignupNotes], [@CustomerIDs]");
            sql.addInt("@ContactID", data.ContactID);
            sql.addString("@FirstName", data.FirstName);
            sql.addString("@LastName", data.LastName);
            // The e-mail is trimmed only here, when it is stored. The uniqueness check above uses
            // it as given.
            sql.addString("@Email", data.Email.Trim());
            sql.addString("@Phone1", data.Phone1);
            sql.addString("@Address", data.Address);
            sql.addString("@City", data.City);
            sql.addString("@State", data.State);
            sql.addString("@Zip", data.Zip);
            sql.addBool("@Active", data.Active);
            sql.addBool("@IsSignupContact", data.IsSignupContact);
            sql.addString("@SignupNotes", data.SignupNotes);
            sql.addString("@CustomerIDs", sCustomerIDs ?? "");
            Connection.ExecuteSQLStringWithRs(sql, out Results rs);
            // The saved row's ID and number are written back into data, so a new contact (ID 0)
            // leaves with its assigned ID.
            data.ContactID = rs.FieldValueInt("ContactID");
            data.ContactNumber = rs.NZFieldValueString("ContactNumber");
        }

        /// <summary>
        /// Throws InformationalException if the e-mail is the login of a contact other than iContactID; otherwise,
        /// when iContactID is not set, sets it to a contact without a login that has this e-mail and these names.
        /// </summary>
        public static void EmailUniqueCheck(string sEmail, string sFirstName, string sLastName, ref int iContactID)
        {
            if (EmailIsAnotherLogin(sEmail, iContactID))
                throw new InformationalException("EMAIL_ADDRESS_IS_ALREADY_BEING_USED");

            Results rs = LoadByEmail(sEmail);
            // The loop stops at the first match, because iContactID then becomes positive. It
            // never runs if the caller already passed an ID. Names are trimmed and compared
            // without case, so "  ann " matches "ANN".
            while (iContactID <= 0 && rs.HasMoreRecords())
            {
                if (string.Equals(rs.NZFieldValueString("FirstName").Trim(), (sFirstName ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                    && string.Equals(rs.NZFieldValueString("LastName").Trim(), (sLastName ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    iContactID = rs.FieldValueInt("ContactID");
                }
                rs.MoveNext();
            }
        }

        /// <summary>
        /// A login row with the contact's own ID does not count, so a contact can keep its own
        /// e-mail. For a new contact (ID 0), any row with a login counts.
        /// </summary>
        private static bool EmailIsAnotherLogin(string sEmail, int iContactID)
        {
            Results rs = LoadByEmail(sEmail);
            while (rs.HasMoreRecords())
            {
                if (rs.FieldValueBool("HasLogin") && rs.FieldValueInt("ContactID") != iContactID)
                    return true;
                rs.MoveNext();
            }
            return false;
        }

        private static Results LoadByEmail(string sEmail)
        {
            SQLString sql = new SQLString();
            sql.Append("EXEC einfo_Contact_EmailLoad [@Email]");
            sql.addString("@Email", sEmail ?? "");
            Connection.ExecuteSQLStringWithRs(sql, out Results rs);
            return rs;
        }
        #endregion

        #region Customers and rights
        public static void SetSignupCustomerRights(int iContactID, int iCustomerID)
        {
            // The flag set is sent as its integer bit mask.
            UpdateContactCustomerFeatures(iContactID, iCustomerID, (int)SIGNUP_CUSTOMER_RIGHTS);
        }

        /// <summary>Links the contact to the customer with these web rights (feature bits).</summary>
        public static void UpdateContactCustomerFeatures(int iContactID, int iCustomerID, int iFeatures)
        {
            SQLString sql = new SQLString();
            sql.Append("EXEC einfo_Contact_SetCustomerFeatures [@ContactID], [@CustomerID], [@Features]");
            sql.addInt("@ContactID", iContactID);
            sql.addInt("@CustomerID", iCustomerID);
            sql.addInt("@Features", iFeatures);
            Connection.ExecuteSQLString(sql);
        }

        /// <summary>Turns one right on or off; sFeature names an enmRightsFeatures member (or gives its value).</summary>
        public static void UpdateContactRight(int iContactID, int iCustomerID, string sFeature, bool bEnabled)
        {
            // Enum.Parse ignores case here and also accepts a numeric string, even one that no
            // member has. An unknown name throws ArgumentException before anything is written.
            Environment.Constants.enmRightsFeatures feature = (Environment.Constants.enmRightsFeatures)Enum.Parse(typeof(Environment.Constants.enmRightsFeatures), sFeature, true);
            SQLString sql = new SQLString();
            sql.Append("EXEC einfo_Contact_SetCustomerRight [@ContactID], [@CustomerID], [@Feature], [@Enabled]");
            sql.addInt("@ContactID", iContactID);
            sql.addInt("@CustomerID", iCustomerID);
            sql.addInt("@Feature", (int)feature);
            sql.addBool("@Enabled", bEnabled);
            Connection.ExecuteSQLString(sql);
        }

        /// <summary>Whether the logged-in contact may manage the contact (shares a customer on which it manages users).</summary>
        public static bool CanManageContact(int iContactID)
        {
            SQLString sql = new SQLString();
            sql.Append("EXEC einfo_Users_GetManageableContactsCount [@ParentContactID], [@ContactIdToVerify]");
            sql.addID("@ParentContactID", Environment.Session.ContactID);
            sql.addInt("@ContactIdToVerify", iContactID);
            Connection.ExecuteSQLStringWithRs(sql, out Results rs);
            // A contact ID of 0 or less always gives false, whatever count comes back.
            return iContactID > 0 && rs.NZFieldValueInt("Count") > 0;
        }

        /// <summary>
        /// The customers the manager may give rights on, each with whether the contact is linked (Linked) and its
        /// rights there (WebFeatures).
        /// </summary>
        public static Results GetManagedContactLinkedCustomers(int iManagerContactID, int iContactID, enmCustomerContactQueryType queryType)
        {
            SQLString sql = new SQLString();
            sql.Append("EXEC einfo_Contact_ManagedLinkedCustomers [@ManagerContactID], [@ContactID]");
            sql.addInt("@ManagerContactID", iManagerContactID);
            sql.addInt("@ContactID", iContactID);
            Connection.ExecuteSQLStringWithRs(sql, out Results rs);
            return rs;
        }
        #endregion
    }
}
