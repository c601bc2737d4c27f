using System.Collections.Generic;

namespace DaltaVik.CustomerUI.Models
{
    public class User
    {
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

        public void Load(int iContactID)
        {
            UserID = iContactID;
        }

        public void LoadContactLinkedCustomers(bool bFlag)
        {
        }

        /// <summary>Without a DeskTech licence, whether DeskTech is set up (its version is in the registry): the menu shows the inbox by it.</summary>
        public bool DeskTechIsConfigured { get; set; }

        /// <summary>What the dashboard's header and menu (_RightTopMenu) show: the web session's location (its number and name) and the DeskTech state.</summary>
        public void LoadPageValues(bool bDeskTechIsLicensed)
        {
            DG.DB.SQLString sql = new DG.DB.SQLString();
            sql.Append("SELECT CustomerNumber, CustomerName FROM ARCustomers WHERE CustomerID = [@CustomerID]");
            sql.addInt("@CustomerID", Globals.Environment.Session.CustomerID);
            if (DG.DB.Connection.ExecuteSQLStringWithRs(sql, out DG.DB.Results rs))
            {
                CustomerNumber = rs.NZFieldValueString("CustomerNumber");
                Customer = rs.NZFieldValueString("CustomerName");
            }

            DeskTechIsConfigured = bDeskTechIsLicensed;
            if (!bDeskTechIsLicensed)
            {
                sql = new DG.DB.SQLString();
                sql.Append("EXEC einfo_Settings_GetDeskTechVersion");
                DeskTechIsConfigured = DG.DB.Connection.ExecuteSQLStringWithRs(sql, out rs) && rs.NZFieldValueString("Value").Length > 0;
            }
        }

        public void LoadUserLocation()
        {
        }
    }

    public class UserList
    {
        public List<User> Users = new List<User>();

        public void Load(bool bIncludeInactive)
        {
        }

        public void LoadContactsForCustomer(int iCustomerID, int iContactID)
        {
        }
    }
}
