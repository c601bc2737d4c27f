using Tests.Einfo;
using Xunit;

namespace Tests.Site
{
	/// <summary>Manage users, my profile, forced password change and the legacy login upgrade (UserManagement).</summary>
	public class UserTests
	{
		private static string Sql(string sSQL)
		{
			return (string)SiteHost.Call(typeof(SiteData), "Sql", sSQL);
		}

		/// <summary>A contact of the customer (no login): gives its id.</summary>
		private static int Contact(int iCustomerID, string sFirstName, int iActive, int iFeatures = 0)
		{
			string sID = Sql("INSERT INTO CMContacts (FirstName, LastName, Email, Phone1, Active) VALUES ('" + sFirstName + "', 'Doe', '"
				+ Portal.Unique(sFirstName) + "@example.com', '555-0100', " + iActive + ") RETURNING ContactID");
			Sql("INSERT INTO ARCustomerContact (CustomerID, ContactID, WebFeatures) VALUES (" + iCustomerID + ", " + sID + ", " + iFeatures + ")");
			return int.Parse(sID);
		}

		[Fact]
		public void The_contact_pickers_list_the_active_contacts_of_the_customer_and_the_one_given()
		{
			SignedIn pat = new SignedIn(2);
			int iActive = Contact(pat.CustomerID, "Ann", 1), iInactive = Contact(pat.CustomerID, "Ina", 0);
			int iOther = Contact(int.Parse(Sql("INSERT INTO ARCustomers (CustomerNumber, CustomerName) VALUES ('" + Portal.Unique("C") + "', 'Other') RETURNING CustomerID")), "Oto", 1);

			string sJson = pat.Browser.Get("/Sales/BuildContactsList?CustomerID=" + pat.CustomerID).Body;
			Assert.Contains("\"UserID\":" + iActive + ",\"FirstName\":\"Ann\"", sJson);
			Assert.Contains("\"UserID\":" + pat.ContactID + ",", sJson);
			Assert.DoesNotContain("\"UserID\":" + iInactive + ",", sJson);
			Assert.DoesNotContain("\"UserID\":" + iOther + ",", sJson);
		}
	}
}
