/*
 * Loads and holds a portal user (a contact) with the customers it can be linked to, and lists the
 * users a signed-in contact manages. User.Load reads the contact's data, then
 * LoadContactLinkedCustomers fills Customers and the comma list LinkedCustomers from the session
 * contact's managed customers. LoadPageValues and LoadUserLocation read the session customer's
 * number, name and address for page headers. UserList runs one of two stored procedures and turns
 * each row into a User through its shared Read loop. All of these reads take their contact and
 * customer ids from Globals.Environment.Session.
 */
using System.Collections.Generic;
using DG.DB;

namespace DaltaVik.CustomerUI.Models
{
    public class User
    {
        /// <summary>
        /// Every string property starts empty so views and concatenations such as FullName see ""
        /// rather than null; UserID stays 0 until set.
        /// </summary>
        public User()
        {
            FirstName = string.Empty;
            LastName = string.Empty;
            Email = string.Empty;
            Phone = string.Empty;
            Address = string.Empty;
            City = string.Empty;
            State = string.Empty;
            Zip = string.Empty;
            Customer = string.Empty;
            CustomerNumber = string.Empty;
            LinkedCustomers = string.Empty;
            CustomerFeatures = string.Empty;
            CurrentPassword = string.Empty;
            NewPassword = string.Empty;
            InboxCustomerNumber = string.Empty;
            LocationAddress = string.Empty;
            LocationCity = string.Empty;
            LocationState = string.Empty;
            LocationZip = string.Empty;
        }

        public int UserID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// Trim drops the space when a part is empty: "Ann" and "" give "Ann", and two empty names
        /// give "".
        /// </summary>
        public string FullName { get { return (FirstName + " " + LastName).Trim(); } }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public bool Active { get; set; }
        public string Customer { get; set; }
        public string CustomerNumber { get; set; }
        public string LinkedCustomers { get; set; }
        public string CustomerFeatures { get; set; }
        public bool ChangePassword { get; set; }
        public string CurrentPassword { get; set; }
        public string NewPassword { get; set; }
        public string InboxCustomerNumber { get; set; }
        public string LocationAddress { get; set; }
        public string LocationCity { get; set; }
        public string LocationState { get; set; }
        public string LocationZip { get; set; }
        public bool showMsg { get; set; }
        /// <summary>The customers the signed-in contact may link this user to, with the user's rights on each (WebFeatures).</summary>
        public List<Location> Customers = new List<Location>();

        /// <summary>
        /// UserID is set first because LoadContactLinkedCustomers(true) sends it to the query; the
        /// phone shown is the contact's Phone1.
        /// </summary>
        public void Load(int iContactID)
        {
            UserID = iContactID;
            einfo.Contact.Data data = einfo.Contact.GetContactData(iContactID);
            FirstName = data.FirstName;
            LastName = data.LastName;
            Email = data.Email;
            Phone = data.Phone1;
            Address = data.Address;
            City = data.City;
            State = data.State;
            Zip = data.Zip;
            Active = data.Active;
            LoadContactLinkedCustomers(true);
        }

        /// <summary>
        /// The customers the signed-in contact manages (its own on its own profile); with bFlag, those on which this
        /// user has web rights are listed in LinkedCustomers, else (a new user) none is.
        /// </summary>
        public void LoadContactLinkedCustomers(bool bFlag)
        {
            // Both are cleared so a second call does not add to the lists of the first.
            Customers.Clear();
            LinkedCustomers = "";
            // The session contact's id picks the managed customers; with bFlag false the user id
            // goes as 0, as for a user not yet saved.
            Results rs = einfo.Contact.GetManagedContactLinkedCustomers(Globals.Environment.Session.ContactID, bFlag ? UserID : 0, einfo.Contact.enmCustomerContactQueryType.ManagedContactData);
            while (rs.HasMoreRecords())
            {
                Location customer = new Location();
                customer.CustomerID = rs.FieldValueInt("CustomerID");
                customer.CustomerNumber = rs.NZFieldValueString("CustomerNumber");
                customer.Customer = rs.NZFieldValueString("CustomerName");
                customer.WebFeatures = rs.NZFieldValueInt("WebFeatures");
                Customers.Add(customer);
                // Only rows that are linked and carry non-zero WebFeatures join the list; ids 12
                // then 40 give "12,40", the comma added only after the first.
                if (rs.FieldValueBool("Linked") && customer.WebFeatures != 0)
                    LinkedCustomers += (LinkedCustomers.Length > 0 ? "," : "") + customer.CustomerID;
                rs.MoveNext();
            }
        }

        /// <summary>Without a DeskTech licence, whether DeskTech is set up (its version is in the registry): the menu shows the inbox by it.</summary>
        public bool DeskTechIsConfigured { get; set; }

        /// <summary>What the dashboard's header and menu (_RightTopMenu) show: the web session's location (its number and name) and the DeskTech state.</summary>
        public void LoadPageValues(bool bDeskTechIsLicensed)
        {
            // Reads the number and name of the session's customer; when no row comes back, both
            // keep their former values.
            DG.DB.SQLString sql = new DG.DB.SQLString();
            sql.Append("SELECT CustomerNumber, CustomerName FROM ARCustomers WHERE CustomerID = [@CustomerID]");
            sql.addInt("@CustomerID", Globals.Environment.Session.CustomerID);
            if (DG.DB.Connection.ExecuteSQLStringWithRs(sql, out DG.DB.Results rs))
            {
                CustomerNumber = rs.NZFieldValueString("CustomerNumber");
                Customer = rs.NZFieldValueString("CustomerName");
            }

            // A licence counts as configured; only without one is the stored DeskTech version
            // looked up, and an empty Value or a failed query means not configured.
            DeskTechIsConfigured = bDeskTechIsLicensed;
            if (!bDeskTechIsLicensed)
            {
                sql = new DG.DB.SQLString();
                sql.Append("EXEC einfo_Settings_GetDeskTechVersion");
                DeskTechIsConfigured = DG.DB.Connection.ExecuteSQLStringWithRs(sql, out rs) && rs.NZFieldValueString("Value").Length > 0;
            }
        }

        /// <summary>The customer (location) of the web session: its number, name and address.</summary>
        public void LoadUserLocation()
        {
            // Same number and name as LoadPageValues, plus the address, which goes into the
            // Location fields so the user's own Address fields stay untouched.
            SQLString sql = new SQLString();
            sql.Append("EXEC einfo_Users_GetLocation [@CustomerID]");
            sql.addInt("@CustomerID", Globals.Environment.Session.CustomerID);
            if (Connection.ExecuteSQLStringWithRs(sql, out Results rs))
            {
                CustomerNumber = rs.NZFieldValueString("CustomerNumber");
                Customer = rs.NZFieldValueString("CustomerName");
                LocationAddress = rs.NZFieldValueString("Address");
                LocationCity = rs.NZFieldValueString("City");
                LocationState = rs.NZFieldValueString("State");
                LocationZip = rs.NZFieldValueString("Zip");
            }
        }
    }

    public class UserList
    {
        public List<User> Users = new List<User>();

        /// <summary>The users the signed-in contact manages (other contacts of its customers where it manages users).</summary>
        public void Load(bool bIncludeInactive)
        {
            SQLString sql = new SQLString();
            // The arguments are positional, so their order must match the procedure's parameters;
            // addBool turns the flag into its SQL literal.
            sql.Append("EXEC einfo_Users_List [@ParentContactID], [@IncludeInactive]");
            sql.addInt("@ParentContactID", Globals.Environment.Session.ContactID);
            sql.addBool("@IncludeInactive", bIncludeInactive);
            Read(sql);
        }

        /// <summary>The active contacts of the customer, and the contact given (e.g. the caller already chosen) in any case.</summary>
        public void LoadContactsForCustomer(int iCustomerID, int iContactID)
        {
            SQLString sql = new SQLString();
            sql.Append("EXEC einfo_Users_ContactsForCustomer [@CustomerID], [@ContactID]");
            sql.addInt("@CustomerID", iCustomerID);
            sql.addInt("@ContactID", iContactID);
            Read(sql);
        }

        /// <summary>
        /// Shared by both loaders: clears Users first, then builds one User per row, filling only
        /// id, name, contact, active and customer fields while the rest keep the constructor's
        /// empty values.
        /// </summary>
        private void Read(SQLString sql)
        {
            Users.Clear();
            Connection.ExecuteSQLStringWithRs(sql, out Results rs);
            while (rs.HasMoreRecords())
            {
                User user = new User();
                // ContactID becomes UserID, so a listed user can later be passed to User.Load.
                user.UserID = rs.FieldValueInt("ContactID");
                user.FirstName = rs.NZFieldValueString("FirstName");
                user.LastName = rs.NZFieldValueString("LastName");
                user.Email = rs.NZFieldValueString("Email");
                user.Phone = rs.NZFieldValueString("Phone1");
                user.Active = rs.FieldValueBool("Active");
                user.CustomerNumber = rs.NZFieldValueString("CustomerNumber");
                user.Customer = rs.NZFieldValueString("CustomerName");
                Users.Add(user);
                rs.MoveNext();
            }
        }
    }
}
