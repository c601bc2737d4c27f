/*
 * Tests customer sign-up through WebUtils and Contact against the portal database: matching a
 * customer by number or by name and address, creating a web login, undoing a failed one, and the
 * e-mail uniqueness rules. Each test calls Portal.Begin and then inserts its own customer rows.
 * Portal.Unique keeps names and e-mail addresses apart from rows left by other runs. Validate
 * fixes the state to IL and returns only the customer id that ValidateCustomerInfo reports, where
 * 0 means no match.
 */
using System;
using DG.Exceptions;
using einfo;
using Xunit;

namespace Tests.Einfo
{
	public class SignupTests : PortalTest
	{
		/// <summary>
		/// The arguments are passed by ref because ValidateCustomerInfo requires it; any values it
		/// writes back are dropped here, so callers see only the returned id.
		/// </summary>
		private static int Validate(string sNumber, string sName, string sAddress, string sCity, string sZip)
		{
			string sState = "IL";
			return WebUtils.ValidateCustomerInfo(ref sNumber, ref sName, ref sAddress, ref sCity, ref sState, ref sZip);
		}

		[Fact]
		public void A_customer_is_matched_by_number_or_by_name_and_address()
		{
			Portal.Begin();
			string sName = Portal.Unique("Acme Copiers ");
			int iCustomerID = Portal.Customer(sName, "100 East Main Street, Suite 5", "Springfield", "12345");
			string sNumber = (string)Portal.Sql("SELECT CustomerNumber FROM ARCustomers WHERE CustomerID = " + iCustomerID);

			// The number is lowered and every other field is left empty, so a match can come only
			// from the number, ignoring case. The empty fields are then filled from the stored
			// customer, as the next assertion checks.
			string sFoundName = "", sAddress = "", sCity = "", sState = "", sZip = "", sLower = sNumber.ToLower();
			Assert.Equal(iCustomerID, WebUtils.ValidateCustomerInfo(ref sLower, ref sFoundName, ref sAddress, ref sCity, ref sState, ref sZip));
			Assert.Equal(new[] { sName, "100 East Main Street, Suite 5", "Springfield", "12345" }, new[] { sFoundName, sAddress, sCity, sZip });

			// Matching by name and address tolerates case and abbreviation: an upper-case name and
			// city and the short forms 'E.', 'St.' and 'Ste' still find the customer stored with
			// the long forms.
			Assert.Equal(iCustomerID, Validate("", sName.ToUpper(), "100 E. Main St. Ste 5", "SPRINGFIELD", "12345"));
			// A different street number, a different zip, or a number that matches no customer
			// each give 0, even though the name still matches.
			Assert.Equal(0, Validate("", sName, "200 E Main St", "Springfield", "12345"));
			Assert.Equal(0, Validate("", sName, "100 E Main St", "Springfield", "99999"));
			Assert.Equal(0, Validate("NO-SUCH-NUMBER", sName, "100 E Main St", "Springfield", "12345"));
		}

		private static Contact.Data NewContact()
		{
			// A fresh e-mail for each call keeps the address unique in CMContacts, so no earlier
			// row can trip the uniqueness checks.
			return new Contact.Data { Email = Portal.Unique("new") + "@example.com", FirstName = "Sam", LastName = "Ray", Active = true };
		}

		[Fact]
		public void A_sign_up_saves_the_contact_its_rights_and_its_password()
		{
			Portal.Begin();
			int iCustomerID = Portal.Customer("Signup Co");
			// The sign-up password comes from the web session, so the session must be set up and
			// holding the password before CreateWebLogin runs.
			DBSession.Establish("10.0.0.9", "0");
			DBSession.Set("CustomerSignupPassword", "new-pw-1");
			Contact.Data data = NewContact();

			// The assertions below read data.ContactID and data.ContactNumber, which the call sets
			// on the passed object.
			WebUtils.CreateWebLogin(data, iCustomerID, "Customer information: Signup Co");

			Contact.Data saved = Contact.GetContactData(data.ContactID);
			Assert.Equal(data.Email, saved.Email);
			Assert.Equal("Sam Ray", saved.PrefFullName);
			Assert.True(saved.IsSignupContact);
			Assert.Equal("Customer information: Signup Co", saved.SignupNotes);
			Assert.Equal(data.ContactNumber, saved.ContactNumber);
			Assert.Equal(127, Portal.Id("SELECT WebFeatures FROM ARCustomerContact WHERE CustomerID = " + iCustomerID + " AND ContactID = " + data.ContactID));
			// Logging in with the session's password proves that the password was stored for the
			// new contact's e-mail.
			Assert.Equal(Contact.LoginResult.Success, Contact.ValidateLoginCredential(data.Email, "new-pw-1", false));
		}

		[Fact]
		public void A_sign_up_that_fails_leaves_nothing_behind()
		{
			Portal.Begin();
			int iCustomerID = Portal.Customer("Failed Signup Co");
			Contact.Data data = NewContact();

			// no web session holds the sign-up password: the last step fails
			Assert.Throws<NullReferenceException>(() => WebUtils.CreateWebLogin(data, iCustomerID, "notes"));

			// Neither the contact nor its customer link remains, so the steps that ran before the
			// failure were undone along with it.
			Assert.Null(Portal.Sql("SELECT ContactID FROM CMContacts WHERE Email = '" + data.Email + "'"));
			Assert.Null(Portal.Sql("SELECT ContactID FROM ARCustomerContact WHERE CustomerID = " + iCustomerID));
		}

		[Fact]
		public void An_e_mail_that_is_another_login_is_refused_and_a_contact_without_login_is_reused()
		{
			Portal.Begin();
			int iCustomerID = Portal.Customer("Email Co");
			string sTaken = Portal.Unique("taken") + "@example.com";
			int iLogin = Portal.ContactWithLogin(iCustomerID, 16, sTaken, "pw-taken");
			string sPlain = Portal.Unique("ann.bo") + "@example.com";
			int iPlain = Portal.Id("INSERT INTO CMContacts (FirstName, LastName, Email) VALUES ('Ann', 'Bo', '" + sPlain + "') RETURNING ContactID");

			int iContactID = 0;
			// With a contact id of 0, an e-mail already used by a contact with a login is refused.
			// Passed the login's own id, the same e-mail is accepted.
			Assert.Throws<InformationalException>(() => Contact.EmailUniqueCheck(sTaken, "Pat", "Lee", ref iContactID));
			Contact.EmailUniqueCheck(sTaken, "Pat", "Lee", ref iLogin);
			// The address of a contact without a login matches regardless of case, and that
			// contact's id is written back through the ref argument so the contact is reused.
			Contact.EmailUniqueCheck(sPlain.ToUpper(), "ann", "bo", ref iContactID);
			Assert.Equal(iPlain, iContactID);

			Contact.Data data = NewContact();
			data.Email = sTaken;
			InformationalException ex = Assert.Throws<InformationalException>(() => Contact.DataSave(data, iCustomerID.ToString()));
			Assert.Equal("EMAIL_ADDRESS_IS_ALREADY_BEING_USED", ex.Message);
			// A single space is rejected as an empty address, with its own message key.
			data.Email = " ";
			Assert.Equal("EMAIL_ADDRESS_CANNOT_BE_EMPTY", Assert.Throws<InformationalException>(() => Contact.DataSave(data, "")).Message);
		}
	}
}
