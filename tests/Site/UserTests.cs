/*
 * Tests user management through browsers signed in as fresh contacts of fresh customers. Rows are
 * set up and checked with SQL that runs inside the site's domain. The names and logins come from
 * Portal.Unique, so each test sees only its own rows. Web rights are bit values: the tests use 128
 * for a manager, who can list and edit other users, and 1 for a plain user, who is sent back to
 * "/" from those pages. Results are checked through redirect targets, page markup, JSON bodies and
 * database values.
 */
using System.Linq;
using Tests.Einfo;
using Xunit;

namespace Tests.Site
{
	/// <summary>Manage users, my profile, forced password change and the legacy login upgrade (UserManagement).</summary>
	public class UserTests
	{
		private static string Sql(string sSQL)
		{
			// The query goes through SiteHost.Call and runs in the site's domain, and its value
			// comes back as a string, for example a RETURNING id such as "1234".
			return (string)SiteHost.Call(typeof(SiteData), "Sql", sSQL);
		}

		/// <summary>A contact of the customer (no login): gives its id.</summary>
		private static int Contact(int iCustomerID, string sFirstName, int iActive, int iFeatures = 0)
		{
			// RETURNING gives the new id. The e-mail is made unique, so two tests adding an "Ann"
			// never share an address.
			string sID = Sql("INSERT INTO CMContacts (FirstName, LastName, Email, Phone1, Active) VALUES ('" + sFirstName + "', 'Doe', '"
				+ Portal.Unique(sFirstName) + "@example.com', '555-0100', " + iActive + ") RETURNING ContactID");
			// Links the contact to the customer with the given rights, 0 by default.
			Sql("INSERT INTO ARCustomerContact (CustomerID, ContactID, WebFeatures) VALUES (" + iCustomerID + ", " + sID + ", " + iFeatures + ")");
			return int.Parse(sID);
		}

		[Fact]
		public void The_contact_pickers_list_the_active_contacts_of_the_customer_and_the_one_given()
		{
			// The signed-in contact has rights 2 and is not a manager.
			SignedIn pat = new SignedIn(2);
			int iActive = Contact(pat.CustomerID, "Ann", 1), iInactive = Contact(pat.CustomerID, "Ina", 0);
			// The third contact belongs to a customer of its own, so it must stay out of the list
			// for pat's customer.
			int iOther = Contact(int.Parse(Sql("INSERT INTO ARCustomers (CustomerNumber, CustomerName) VALUES ('" + Portal.Unique("C") + "', 'Other') RETURNING CustomerID")), "Oto", 1);

			string sJson = pat.Browser.Get("/Sales/BuildContactsList?CustomerID=" + pat.CustomerID).Body;
			Assert.Contains("\"UserID\":" + iActive + ",\"FirstName\":\"Ann\"", sJson);
			// The signed-in contact is listed even though it was not added through Contact.
			Assert.Contains("\"UserID\":" + pat.ContactID + ",", sJson);
			Assert.DoesNotContain("\"UserID\":" + iInactive + ",", sJson);
			Assert.DoesNotContain("\"UserID\":" + iOther + ",", sJson);
		}

		[Fact]
		public void A_manager_lists_the_users_of_its_customers_inactive_ones_only_when_asked()
		{
			SignedIn pat = new SignedIn(128);
			int iAnn = Contact(pat.CustomerID, "Ann", 1), iIna = Contact(pat.CustomerID, "Ina", 0);

			string sPage = pat.Browser.Get("/UserManagement/Users").Body;
			// The link carries mc=True, the manager's view of a user. The list leaves out both the
			// inactive contact and the manager itself.
			Assert.Contains("/UserManagement/UserProfile/" + iAnn + "?mc=True\">Ann Doe</a>", sPage);
			Assert.DoesNotContain("Ina Doe", sPage);
			Assert.DoesNotContain("/UserManagement/UserProfile/" + pat.ContactID + "?", sPage);

			// Asking with IncludeInactive and ObjectOnly returns JSON that includes the inactive
			// contact.
			string sJson = pat.Browser.Post("/UserManagement/Users", "IncludeInactive", "true", "ObjectOnly", "true").Body;
			Assert.Contains("\"UserID\":" + iIna + ",\"FirstName\":\"Ina\"", sJson);

			SignedIn noManager = new SignedIn(1);
			Contact(noManager.CustomerID, "Ann", 1);
			// A contact with rights 1 only is sent back to "/".
			Assert.Equal("/", noManager.Browser.Get("/UserManagement/Users").Header("Location"));
		}

		[Fact]
		public void A_manager_adds_a_user_with_rights_per_linked_customer_and_a_password_that_logs_in()
		{
			SignedIn pat = new SignedIn(255);
			int iSecond = int.Parse(Sql("INSERT INTO ARCustomers (CustomerNumber, CustomerName) VALUES ('" + Portal.Unique("C") + "', 'Second Site') RETURNING CustomerID"));
			// The second customer is linked with 128 only, so it appears on the form as a customer
			// the new user may be linked to.
			Sql("INSERT INTO ARCustomerContact (CustomerID, ContactID, WebFeatures) VALUES (" + iSecond + ", " + pat.ContactID + ", 128)");

			string sForm = pat.Browser.Get("/UserManagement/UserProfile").Body;
			Assert.Contains("<h1>" + SiteHost.Text("ResStrings", "NEW_USER_PROFILE") + "</h1>", sForm);
			Assert.Contains("name=\"Linked\" value=\"" + iSecond + "\"", sForm);

			string sLogin = Portal.Unique("new") + "@example.com";
			// Each CustomerFeatures entry is right:on:customer. Rights 1 and 4 are on and 128 is
			// off, so WebFeatures becomes 1 + 4 = 5. Only pat's customer is in LinkedCustomers, so
			// the second customer gets no link row.
			string sSaved = pat.Browser.Post("/UserManagement/UserProfileSave", "UserID", "0", "FirstName", "Neil", "LastName", "New", "Email", sLogin,
				"Active", "true", "LinkedCustomers", pat.CustomerID + ",", "CustomerFeatures", "1:1:" + pat.CustomerID + ",4:1:" + pat.CustomerID + ",128:0:" + pat.CustomerID,
				"ChangePassword", "true", "NewPassword", "fresh-pw").Body;
			Assert.Contains("\"IsSuccess\":true", sSaved);
			string sNew = Sql("SELECT ContactID FROM CMContacts WHERE Email = '" + sLogin + "'");
			Assert.Equal("5", Sql("SELECT WebFeatures FROM ARCustomerContact WHERE CustomerID = " + pat.CustomerID + " AND ContactID = " + sNew));
			Assert.Equal("0", Sql("SELECT count(*) FROM ARCustomerContact WHERE CustomerID = " + iSecond + " AND ContactID = " + sNew));

			string sProfile = pat.Browser.Get("/UserManagement/UserProfile/" + sNew + "?mc=true").Body;
			Assert.Contains("value=\"" + sLogin + "\"", sProfile);
			Assert.Contains("name=\"Linked\" value=\"" + pat.CustomerID + "\" checked", sProfile);
			// Right 4 shows as a checked box titled with the SERVICE text.
			Assert.Contains("data-customer=\"" + pat.CustomerID + "\" value=\"4\" title=\"" + SiteHost.Text("ResStrings", "SERVICE") + "\" checked", sProfile);

			Browser neil = new Browser();
			neil.Get("/Gateway/Login");
			// The new login and password work at once: the login redirects to "/".
			Assert.Equal("/", neil.Post("/Gateway/Login", "UserName", sLogin, "Password", "fresh-pw", "returnUrl", "").Header("Location"));
		}

		[Fact]
		public void A_save_without_e_mail_or_customer_or_with_anothers_login_is_refused_and_a_stranger_is_not_shown()
		{
			SignedIn pat = new SignedIn(128), other = new SignedIn(128);
			int iAnn = Contact(pat.CustomerID, "Ann", 1);

			// With no Email field the exact JSON refusal comes back.
			Assert.Contains("{\"ResponseMessage\":\"" + SiteHost.Text("ResStrings", "EMAIL_ADDRESS_CANNOT_BE_EMPTY") + "\",\"IsSuccess\":false}",
				pat.Browser.Post("/UserManagement/UserProfileSave", "UserID", iAnn.ToString(), "FirstName", "Ann", "LinkedCustomers", pat.CustomerID.ToString()).Body);
			// Another contact's login cannot be taken as this user's e-mail.
			Assert.Contains(SiteHost.Text("ResStrings", "EMAIL_ADDRESS_IS_ALREADY_BEING_USED"),
				pat.Browser.Post("/UserManagement/UserProfileSave", "UserID", iAnn.ToString(), "Email", other.Login, "LinkedCustomers", pat.CustomerID.ToString()).Body);
			// A save with no LinkedCustomers is refused.
			Assert.Contains(SiteHost.Text("ResStrings", "USER_NOT_LINKED_SAVE_NOT_VALID"),
				pat.Browser.Post("/UserManagement/UserProfileSave", "UserID", iAnn.ToString(), "Email", "ann@example.com").Body);
			// A manager of another customer cannot save pat's contact, and a non-manager cannot
			// add one. Both are sent to "/". The queries below confirm that neither changed
			// anything.
			Assert.Equal("/", other.Browser.Post("/UserManagement/UserProfileSave", "UserID", iAnn.ToString(), "FirstName", "Eve", "Email", "ann@example.com",
				"LinkedCustomers", other.CustomerID.ToString(), "CustomerFeatures", "128:1:" + other.CustomerID).Header("Location"));
			Assert.Equal("/", new SignedIn(1).Browser.Post("/UserManagement/UserProfileSave", "UserID", "0", "FirstName", "Eve", "Email", Portal.Unique("eve") + "@example.com",
				"LinkedCustomers", pat.CustomerID.ToString()).Header("Location"));
			Assert.Equal("Ann", Sql("SELECT FirstName FROM CMContacts WHERE ContactID = " + iAnn));
			Assert.Equal("0", Sql("SELECT count(*) FROM ARCustomerContact WHERE ContactID = " + iAnn + " AND CustomerID = " + other.CustomerID));

			// EmailCheck answers with a JSON array of a validity flag and a message: a login in
			// use gives "False" and an error text, a free address gives "True" and "".
			Assert.StartsWith("[\"False\",\"" + SiteHost.Text("ResErrors", "EMAIL_ADDRESS_IN_USE_WEB_ACCOUNT_NOT_VALID"),
				pat.Browser.Post("/Gateway/EmailCheck", "EmailAddress", other.Login, "FirstName", "Pat", "LastName", "Lee", "ContactID", "0").Body);
			Assert.Equal("[\"True\",\"\"]", pat.Browser.Post("/Gateway/EmailCheck", "EmailAddress", "free@example.com", "FirstName", "F", "LastName", "G", "ContactID", "0").Body);

			// A stranger asking for the manager view goes back to the user list, and without mc
			// goes to "/".
			Assert.Equal("/UserManagement/Users", other.Browser.Get("/UserManagement/UserProfile/" + iAnn + "?mc=true").Header("Location"));
			Assert.Equal("/", other.Browser.Get("/UserManagement/UserProfile/" + iAnn).Header("Location"));
		}

		[Fact]
		public void My_profile_changes_my_data_and_my_password_with_the_current_one_but_not_my_rights()
		{
			SignedIn pat = new SignedIn(1);
			string sPage = pat.Browser.Get("/UserManagement/UserProfile/" + pat.ContactID).Body;
			Assert.Contains("value=\"" + pat.Login + "\"", sPage);
			// One's own profile asks for the current password and offers no customer links.
			Assert.Contains("name=\"CurrentPassword\" type=\"password\"", sPage);
			Assert.DoesNotContain("name=\"Linked\"", sPage);

			// ValidateCurrentPassword answers with the bare text true or false.
			Assert.Equal("true", pat.Browser.Get("/UserManagement/ValidateCurrentPassword?sWebLogin=" + pat.Login + "&sCurrentPassword=secret1").Body);
			Assert.Equal("false", pat.Browser.Get("/UserManagement/ValidateCurrentPassword?sWebLogin=" + pat.Login + "&sCurrentPassword=wrong").Body);

			string[] save = { "UserID", pat.ContactID.ToString(), "FirstName", "Patty", "LastName", "Lee", "Email", pat.Login, "Active", "true",
				"CustomerFeatures", "128:1:" + pat.CustomerID, "ChangePassword", "true", "CurrentPassword", "wrong", "NewPassword", "second-pw" };
			Assert.Contains("{\"IsSuccess\":false,\"ResponseMessage\":\"" + SiteHost.Text("ResErrors", "CURRENT_PASSWORD_DOES_NOT_VALIDATE") + "\"}",
				pat.Browser.Post("/UserManagement/UserProfileSave", save).Body);
			save[15] = "secret1";
			Assert.Contains("\"IsSuccess\":true", pat.Browser.Post("/UserManagement/UserProfileSave", save).Body);
			// FirstName, Active and WebFeatures joined with "|": the name changed, while the
			// rights stayed 1 despite the 128 asked for.
			Assert.Equal("Patty|1|1", Sql("SELECT c.FirstName || '|' || c.Active || '|' || cc.WebFeatures FROM CMContacts c JOIN ARCustomerContact cc ON cc.ContactID = c.ContactID WHERE c.ContactID = " + pat.ContactID));

			Browser again = new Browser();
			again.Get("/Gateway/Login");
			Assert.Equal("/", again.Post("/Gateway/Login", "UserName", pat.Login, "Password", "second-pw", "returnUrl", "").Header("Location"));
		}

		[Fact]
		public void After_I_change_my_e_mail_my_profile_is_still_mine_and_changes_my_password()
		{
			SignedIn pat = new SignedIn(1);
			string sEmail = Portal.Unique("moved") + "@example.com";
			Assert.Contains("\"IsSuccess\":true", pat.Browser.Post("/UserManagement/UserProfileSave", "UserID", pat.ContactID.ToString(), "FirstName", "Pat",
				"Email", sEmail, "Active", "true").Body);
			string sPage = pat.Browser.Get("/UserManagement/UserProfile/" + pat.ContactID).Body;
			// After the e-mail change the page is still treated as one's own: it asks for the
			// current password and has no Active box.
			Assert.Contains("name=\"CurrentPassword\" type=\"password\"", sPage);
			Assert.DoesNotContain("type=\"checkbox\" name=\"Active\"", sPage);

			// The current password now validates against the new e-mail login.
			Assert.Equal("true", pat.Browser.Get("/UserManagement/ValidateCurrentPassword?sWebLogin=" + sEmail + "&sCurrentPassword=secret1").Body);
			Assert.Contains("\"IsSuccess\":true", pat.Browser.Post("/UserManagement/UserProfileSave", "UserID", pat.ContactID.ToString(), "FirstName", "Pat",
				"Email", sEmail, "Active", "true", "ChangePassword", "true", "CurrentPassword", "secret1", "NewPassword", "moved-pw").Body);
			Browser again = new Browser();
			again.Get("/Gateway/Login");
			Assert.Equal("/", again.Post("/Gateway/Login", "UserName", sEmail, "Password", "moved-pw", "returnUrl", "").Header("Location"));
		}

		[Fact]
		public void A_forced_or_expired_password_is_changed_on_my_profile_and_the_new_one_lets_me_in()
		{
			string sLogin = Portal.Unique("max") + "@example.com";
			// Uses SiteData directly rather than SignedIn, so the password can be expired before
			// the first login.
			int iContactID = (int)SiteHost.Call(typeof(SiteData), "ContactWithLogin", sLogin, "secret1");
			Sql("UPDATE WebContacts SET PasswordExpires = now() - interval '1 day' WHERE ContactID = " + iContactID);
			// Set here because SignedIn, which otherwise sets it, is not used.
			SiteHost.Call(typeof(Portal), "LicenceCheckPassed", true);

			Browser max = new Browser();
			max.Get("/Gateway/Login");
			// An expired password sends the login to the profile with forcePasswordChange=False.
			Assert.Equal("/UserManagement/UserProfile/" + iContactID + "?forcePasswordChange=False",
				max.Post("/Gateway/Login", "UserName", sLogin, "Password", "secret1", "returnUrl", "").Header("Location"));
			Sql("UPDATE WebContacts SET PasswordExpires = NULL, ForcePasswordChange = 1 WHERE ContactID = " + iContactID);
			max.Get("/Gateway/Login");
			string sUrl = max.Post("/Gateway/Login", "UserName", sLogin, "Password", "secret1", "returnUrl", "/Notification/InboxDirect?Comp=C42").Header("Location");
			// A forced change gives True, and the Comp value of the inbox returnUrl is carried
			// along as InboxComp.
			Assert.Equal("/UserManagement/UserProfile/" + iContactID + "?forcePasswordChange=True&InboxComp=C42", sUrl);

			string sPage = max.Get(sUrl).Body;
			Assert.Contains("<h1>" + SiteHost.Text("ResStrings", "USER_PROFILE") + "</h1>", sPage);
			// The change is ticked and locked, the current password is filled in, and the inbox
			// link is kept for after the change.
			Assert.Contains("name=\"ChangePassword\" checked disabled", sPage);
			Assert.Contains("name=\"CurrentPassword\" value=\"secret1\"", sPage);
			Assert.Contains("/Notification/InboxDirect?Comp=C42", sPage);

			Assert.Contains("\"IsSuccess\":true", max.Post("/UserManagement/UserProfileSave", "UserID", iContactID.ToString(), "FirstName", "Pat", "Email", sLogin,
				"Active", "true", "ChangePassword", "true", "CurrentPassword", "secret1", "NewPassword", "renewed").Body);
			Browser again = new Browser();
			again.Get("/Gateway/Login");
			Assert.Equal("/", again.Post("/Gateway/Login", "UserName", sLogin, "Password", "renewed", "returnUrl", "").Header("Location"));
		}

		[Fact]
		public void A_legacy_login_is_upgraded_to_a_new_login_with_its_rights_and_the_legacy_one_ends()
		{
			// The legacy user has no contact row, only a WebARCustomersUsers row with Features 6,
			// and logs in with the customer number.
			string sNumber = Portal.Unique("L"), sEmail = Portal.Unique("old") + "@example.com";
			string sCustomerID = Sql("INSERT INTO ARCustomers (CustomerNumber, CustomerName, City) VALUES ('" + sNumber + "', 'Legacy Co', 'Oldtown') RETURNING CustomerID");
			// e-info 1.x: the password "old-pass" SimpleCrypt-encoded with the e-info key
			Sql("INSERT INTO WebARCustomersUsers (CustomerID, Password, Features, Email, FirstName, LastName) VALUES (" + sCustomerID + ", 'IGtnLjB2eW0=', 6, '" + sEmail + "', 'Olga', 'Old')");
			SiteHost.Call(typeof(Portal), "LicenceCheckPassed", true);

			Browser olga = new Browser();
			olga.Get("/Gateway/Login");
			// A legacy login is sent to the upgrade page, which is filled from the legacy row and
			// the customer's City.
			Assert.Equal("/UserManagement/UpgradeTo80", olga.Post("/Gateway/Login", "UserName", sNumber, "Password", "old-pass", "returnUrl", "").Header("Location"));
			string sPage = olga.Get("/UserManagement/UpgradeTo80").Body;
			Assert.Contains("name=\"Email\" type=\"email\" value=\"" + sEmail + "\"", sPage);
			Assert.Contains("name=\"City\" value=\"Oldtown\"", sPage);

			string[] form = { "ID", "0", "FirstName", "Olga", "LastName", "Old", "Email", sEmail, "Phone", "", "Address", "", "City", "Oldtown", "State", "", "Zip", "",
				"Password", "new-pw", "PasswordConfirm", "other" };
			Assert.Contains(SiteHost.Text("ResErrors", "PASSWORDS_MUST_MATCH"), olga.Post("/UserManagement/UserProfileUpgrade", form).Body);
			// Items 19 and 21 are the two password values. "new" matches itself but is too short.
			form[19] = form[21] = "new";
			Assert.Contains(SiteHost.Text("ResErrors", "PASSWORDS_TOO_SHORT"), olga.Post("/UserManagement/UserProfileUpgrade", form).Body);
			// no new password: the password fields left out of the form, the legacy password is kept
			Assert.Equal("{\"success\":true,\"Message\":\"success\"}", olga.Post("/UserManagement/UserProfileUpgrade", form.Take(18).ToArray()).Body);
			// A successful upgrade signs the user in, so the forms authentication cookie is set.
			Assert.True(olga.Cookies.ContainsKey(".ASPXAUTH"));

			// The legacy row's Features drop to 0, and its rights 6 move to the new contact's
			// customer link.
			Assert.Equal("0", Sql("SELECT Features FROM WebARCustomersUsers WHERE CustomerID = " + sCustomerID));
			Assert.Equal("6", Sql("SELECT cc.WebFeatures FROM ARCustomerContact cc JOIN CMContacts c ON c.ContactID = cc.ContactID WHERE c.Email = '" + sEmail + "'"));
			Browser again = new Browser();
			again.Get("/Gateway/Login");
			Assert.Equal("/", again.Post("/Gateway/Login", "UserName", sEmail, "Password", "old-pass", "returnUrl", "").Header("Location"));
			// The customer number no longer logs in: the login page answers 200 instead of
			// redirecting.
			Assert.Equal(200, again.Post("/Gateway/Login", "UserName", sNumber, "Password", "old-pass", "returnUrl", "").Status);
		}

		[Fact]
		public void Once_the_portal_session_has_expired_the_user_pages_show_the_unknown_error()
		{
			SignedIn pat = new SignedIn(128);
			// The authentication cookie stays, so the request is still signed in but its session
			// is gone.
			pat.Browser.Cookies.Remove("ASP.NET_SessionId");
			foreach (string sPage in new[] { "Users", "UserProfile/" + pat.ContactID, "UserProfileSave", "UpgradeTo80", "UserProfileUpgrade?Password=&PasswordConfirm=" })
				Assert.Equal("/Gateway/Error?errorCode=2&severityCode=2", pat.Browser.Post("/UserManagement/" + sPage).Header("Location"));
		}
	}
}
