/*
 * Checks web logins for contacts: which result each contact state gives, whether that result
 * starts a web session, and how passwords are checked, changed and carried over from the older
 * customer logins. Each test makes a customer and a contact with a login through Portal, then
 * calls Portal.Begin again so that the login runs in a fresh request with no session. A successful
 * login's cookie is then sent in a third request to read what the web session holds.
 */
using System;
using einfo;
using Xunit;
using Session = Globals.Environment.Session;

namespace Tests.Einfo
{
	public class LoginTests : PortalTest
	{
		/// <summary>
		/// Rights 16 and 2 combine into a mask of 18, which the session must report unchanged; the
		/// payment tests use 16 for account history and the other-call tests use 2 for sales.
		/// </summary>
		private const int Rights = 16 | 2;

		[Fact]
		public void A_login_fills_the_web_session()
		{
			Portal.Begin();
			int iCustomerID = Portal.Customer("Login Co");
			string sEmail = Portal.Unique("pat") + "@example.com";
			int iContactID = Portal.ContactWithLogin(iCustomerID, Rights, sEmail, "s3cret!");

			Portal.Begin();
			// The e-mail is passed in upper case, so the login lookup must ignore case.
			Assert.Equal(Contact.LoginResult.Success, Contact.Login(sEmail.ToUpper(), "s3cret!"));

			// The session is read in a new request that carries the cookie the login set.
			Portal.Begin(Portal.Cookie);
			Assert.Equal(iContactID, Session.ContactID);
			Assert.Equal(iCustomerID, Session.CustomerID);
			Assert.Equal(Rights, Session.FeatureMask);
			Assert.False(Session.IsMasterMode);
			Assert.Equal(sEmail, Session.ContactLoginEmail);
		}

		/// <summary>
		/// Each row changes one column of the contact's records and gives the expected result and
		/// whether it counts as valid. Expiry in three days still logs in with a warning, and an
		/// expired or forced password logs in but needs a change. An inactive contact, zero web
		/// rights or an internal-only login are refused with no session.
		/// </summary>
		[Theory]
		[InlineData("UPDATE WebContacts SET PasswordExpires = now() + interval '3 days'", Contact.LoginResult.loginPasswordWillExpire, true)]
		[InlineData("UPDATE WebContacts SET PasswordExpires = now() - interval '1 day'", Contact.LoginResult.PasswordExpired, true)]
		[InlineData("UPDATE WebContacts SET ForcePasswordChange = 1", Contact.LoginResult.UserForceToChangePassword, true)]
		[InlineData("UPDATE CMContacts SET Active = 0", Contact.LoginResult.NotEnabled, false)]
		[InlineData("UPDATE ARCustomerContact SET WebFeatures = 0", Contact.LoginResult.NotEnabled, false)]
		[InlineData("UPDATE WebContacts SET InternalOnly = 1", Contact.LoginResult.InternalOnly, false)]
		public void The_login_result_follows_the_contact(string sChange, Contact.LoginResult expected, bool bSessionStarted)
		{
			Portal.Begin();
			string sEmail = Portal.Unique("kim") + "@example.com";
			int iContactID = Portal.ContactWithLogin(Portal.Customer("Result Co"), Rights, sEmail, "pw-12345");
			// The WHERE clause limits the change to the new contact.
			Portal.Sql(sChange + " WHERE ContactID = " + iContactID);

			Portal.Begin();
			Assert.Equal(expected, Contact.Login(sEmail, "pw-12345"));
			Assert.Equal(bSessionStarted, Contact.LoginResultIsValid(expected));
			Assert.Equal(bSessionStarted, DBSession.IsEstablished);
		}

		[Fact]
		public void A_wrong_password_or_unknown_login_fails_without_a_session()
		{
			Portal.Begin();
			string sEmail = Portal.Unique("lou") + "@example.com";
			Portal.ContactWithLogin(Portal.Customer("Wrong Co"), Rights, sEmail, "right-one");

			Portal.Begin();
			Assert.Equal(Contact.LoginResult.Failed, Contact.Login(sEmail, "wrong-one"));
			// An unknown e-mail gives the same Failed result as a wrong password.
			Assert.Equal(Contact.LoginResult.Failed, Contact.Login("nobody@example.com", "right-one"));
			Assert.False(DBSession.IsEstablished);
		}

		[Fact]
		public void Legacy_credentials_are_the_customer_number_and_the_encoded_password()
		{
			Portal.Begin();
			int iCustomerID = Portal.Customer("Legacy Co");
			string sNumber = (string)Portal.Sql("SELECT CustomerNumber FROM ARCustomers WHERE CustomerID = " + iCustomerID);
			string sEncoded = "old-pass";
			int iFound = 0;
			// Without a row in WebARCustomersUsers, the customer number finds nothing.
			Assert.False(Contact.ValidateLoginCredentialLegacy(sNumber, ref sEncoded, ref iFound));

			// what e-info 1.x stored: the password SimpleCrypt-encoded with the e-info key
			Portal.Sql("INSERT INTO WebARCustomersUsers (CustomerID, Password, Features, Email) VALUES (" + iCustomerID + ", 'IGtnLjB2eW0=', 16, 'old@example.com')");
			// The customer number is matched in lower case. On success the ref arguments are
			// overwritten with the customer found and the stored encoded password, which replaces
			// the value passed in.
			Assert.True(Contact.ValidateLoginCredentialLegacy(sNumber.ToLower(), ref sEncoded, ref iFound));
			Assert.Equal(iCustomerID, iFound);
			Assert.Equal("IGtnLjB2eW0=", sEncoded);

			// The upgrade returns the older profile's e-mail and feature bits.
			DG.DB.Results profile = Contact.UpgradeLegacyLogin(iCustomerID, sEncoded);
			Assert.Equal("old@example.com", profile.FieldValueString("Email"));
			Assert.Equal(16, profile.FieldValueInt("Features"));
		}

		[Fact]
		public void A_password_is_changed_only_with_the_current_one()
		{
			Portal.Begin();
			string sEmail = Portal.Unique("max") + "@example.com";
			int iContactID = Portal.ContactWithLogin(Portal.Customer("Change Co"), Rights, sEmail, "first-pw");

			// Portal.ContactWithLogin passes true with an empty current password to set the first
			// password; with false the current password must match, or a message key is returned
			// and the password is kept.
			Assert.False(Contact.ChangePassword(iContactID, "not-it", "second-pw", false, out string sMessage));
			Assert.Equal("CURRENT_PASSWORD_DOES_NOT_VALIDATE", sMessage);
			Assert.True(Contact.ChangePassword(iContactID, "first-pw", "second-pw", false, out sMessage));

			Assert.Equal(Contact.LoginResult.Failed, Contact.ValidateLoginCredential(sEmail, "first-pw", false));
			Assert.Equal(Contact.LoginResult.Success, Contact.ValidateLoginCredential(sEmail, "second-pw", false));
		}
	}
}
