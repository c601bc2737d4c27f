/*
 * Loads, saves and announces customer service calls. After a rights check, Load reads the call
 * header through one stored procedure, then fills the labor, material, problem and repair lists,
 * the equipment and, when the help desk option is on, the call notes. Save has two paths. When
 * CallID is above zero it rebuilds the SCCalls row, taking location, contract, billing and SLA
 * data from the equipment, item or form and working out the required and estimated start dates.
 * Otherwise it inserts through Web_SCInsertServiceCall, reads back the new CallID and sends
 * notification emails. Caller, phone and email are stored as one " -- " separated string, which
 * GetCallerFields splits apart again on load.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web;
using DaltaVik.CustomerUI.Resources;
using DG.DB;
using DB = DG.DB;
using static Globals.Environment;
using DaltaVik.CustomerUI.Common;
using DaltaVik.CustomerUI.Domain;

namespace DaltaVik.CustomerUI.Models
{
    /// <summary>
    /// One instance holds one call. Its EquipmentID, ItemID and EquipModeType, set by Load or by
    /// the form, decide which equipment branch Save takes.
    /// </summary>
    public class ServiceCall
    {
        #region Constructors
        /// <summary>
        /// String properties start empty rather than null, so Save's concatenations and Length
        /// checks work on a new object. The UserField labels and values are not set here and start
        /// null. Dates start at DateTime.MinValue and numbers at zero, and a CallID of 0 sends Save
        /// down the insert path.
        /// </summary>
        public ServiceCall()
        {
            //initialize defaults
            CallNumber = string.Empty;
            Status = string.Empty;
            StatusAbbr = string.Empty;
            Caller = string.Empty;
            Phone = string.Empty;
            Email = string.Empty;
            EquipmentNumber = string.Empty;
            CallType = string.Empty;
            Description = string.Empty;
            PONumber = string.Empty;
            CustomerNumber = string.Empty;
            CustomerName = string.Empty;
            Address = string.Empty;
            City = string.Empty;
            State = string.Empty;
            Zip = string.Empty;
            Technician = string.Empty;
            Remarks = string.Empty;
            CancelDescription = string.Empty;
            EquipmentDescription = string.Empty;
            EquipmentSerialNumber = string.Empty;
            EquipmentModel = string.Empty;
            EquipmentContact = string.Empty;
            EquipmentContactEmail = string.Empty;
            EquipmentContactPhone = string.Empty;
            IsTicket = false;
        }

        #endregion Constructors

        public int CallID { get; set; }
        public string CallNumber { get; set; }
        public System.DateTime OpenDate { get; set; }
        /// <summary>
        /// Read-only text form of OpenDate, produced by DGUtils.FormatValue with false as its
        /// second argument.
        /// </summary>
        public string OpenDateString
        {
            get
            {
                return DGUtils.FormatValue(OpenDate, false);
            }
        }
        /// <summary>
        /// Holds DateTime.MinValue unless the detail row has ShowEstDate equal to 1.
        /// </summary>
        public System.DateTime EstimatedDate { get; set; }
        /// <summary>
        /// Load assigns this only when CallCloseDate parses, so an open call keeps whatever value
        /// was here before.
        /// </summary>
        public System.DateTime CloseDate { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Trimmed status code from the database; Status holds the text that GetStatusString maps
        /// from it.
        /// </summary>
        public string StatusAbbr { get; set; }
        /// <summary>
        /// Caller, Phone and Email are separate here but share one database column in the form
        /// "name -- phone -- email".
        /// </summary>
        public string Caller { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string EquipmentNumber { get; set; }
        public string CallType { get; set; }
        public string Description { get; set; }
        public string PONumber { get; set; }
        public string CustomerNumber { get; set; }
        public string CustomerName { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Technician { get; set; }
        /// <summary>
        /// Response, repair and down hours are read as doubles from the detail row and are never
        /// written by Save.
        /// </summary>
        public double ResponseHours { get; set; }
        public double RepairHours { get; set; }
        public double DownHours { get; set; }
        public string Remarks { get; set; }
        public string CancelDescription { get; set; }
        /// <summary>
        /// A positive value is installed equipment and 0 means none. A negative value carries an
        /// item ID with its sign flipped, which Save turns back into an ItemID, for example -42
        /// becomes item 42.
        /// </summary>
        public int EquipmentID { get; set; }
        public string EquipmentDescription { get; set; }
        public string EquipmentSerialNumber { get; set; }
        public string EquipmentModel { get; set; }
        public string EquipmentContact { get; set; }
        public string EquipmentContactEmail { get; set; }
        public string EquipmentContactPhone { get; set; }
        /// <summary>
        /// True only when the detail row's ShowCallRemarks column equals 1; ShowCallDescription
        /// follows the same rule.
        /// </summary>
        public bool ShowCallRemarks { get; set; }
        public bool ShowCallDescription { get; set; }
        public bool RequirePONum { get; set; }
        public bool IsTicket { get; set; }
        public int LocationID { get; set; }
        public int ItemID { get; set; }
        /// <summary>
        /// Contact tied to the caller. Load uses it to pick the contact for the contact list, and
        /// Save may recompute it from the form values.
        /// </summary>
        public int CallerContactID { get; set; }
        /// <summary>
        /// If the detail row has no labels, Load falls back to the UserField1 and UserField2 app
        /// settings.
        /// </summary>
        public string UserField1Label { get; set; }
        public string UserField1Value { get; set; }
        public string UserField2Label { get; set; }
        public string UserField2Value { get; set; }
        /// <summary>
        /// Holds an EquipMode value cast to int. Load sets it to NonExisting only when both
        /// EquipmentID and ItemID are 0.
        /// </summary>
        public int EquipModeType { get; set; }

        /// <summary>
        /// Existing means the call points at installed equipment or an item; NonExisting means the
        /// customer typed the equipment in by hand.
        /// </summary>
        public enum EquipMode
        {
            Existing = 1,
            NonExisting = 2,
        }
        
        //List item used to store labors in this object
        public List<ServiceCallLabor> Labors = new List<ServiceCallLabor>();
        //List item used to store materials in this object
        public List<ServiceCallMaterial> Materials = new List<ServiceCallMaterial>();
        //List item used to store problems in this object
        public List<ServiceCallProblem> Problems = new List<ServiceCallProblem>();
        //List item used to store repairs in this object
        public List<ServiceCallRepair> Repairs = new List<ServiceCallRepair>();

        /// <summary>
        /// Filled by Load for the caller contact. Save refills it for matching when
        /// DoNotEnforceContactIdentity is on.
        /// </summary>
        public UserList Contacts = new UserList();
        /// <summary>
        /// Loaded at the end of Load, either by item or by equipment ID.
        /// </summary>
        public Equipment Equipment = new Equipment();
        /// <summary>
        /// Filled only when Load is called with DeskTechIsEnabled true.
        /// </summary>
        public NotificationList CallNotes = new NotificationList();

        #region Methods
        /// <summary>
        /// Returns false when the rights check fails. Otherwise it returns what
        /// ExecuteSQLStringWithRs gives for the filtered query, which this class treats as a
        /// row-found test elsewhere. The call is allowed only when Web_SCCallFilterBase lists the
        /// ID for this customer, master mode and status filter.
        /// </summary>
        public bool CanAccessServiceCall(int iIDToCheck, string sStatusFilter)
        {
            //For a service call, you can access it if it has status x or you are in master mode or you are in the filter allowed by the stored proc
            bool bReturn = false;
            int iCustomerID;
            int iMasterCustomerID;
            int iFeatures;

            if (DGUtils.SimpleAccessCheck(Constants.enmRightsFeatures.SC, out iCustomerID, out iMasterCustomerID, out iFeatures))
            {
                string SaleOrderAllowedList = Globals.Environment.TrimStringToLength(Globals.Configuration.GetOption("SaleOrdersAllowedShow"), 255);

                //see if the order id is in the right filter
                SQLString sql = new SQLString();
                // The table function gets the customer, the master-mode flag, the status filter
                // and an empty string as its fourth argument, and the result is narrowed to the
                // one call ID.
                sql.Append(
                    "\nselect CallID from Web_SCCallFilterBase([@CustomerID], [@IsMasterMode], [@StatusFilter], '') where CallID = [@OrderID]\n");
                sql.addInt("@CustomerID", iCustomerID);
                // Master mode comes from the session, not from the rights check.
                sql.addBool("@IsMasterMode", Session.IsMasterMode);
                sql.addString("@StatusFilter", sStatusFilter);
                // The parameter is named @OrderID but carries the service call ID being checked.
                sql.addInt("@OrderID", iIDToCheck);
                Results rs;
                // Only the boolean outcome is used; the result set itself is not read.
                bReturn = DB.Connection.ExecuteSQLStringWithRs(sql, out rs);
            }

            return bReturn;
        }

        /// <summary>
        /// Load Service Call details to the object
        /// </summary>
        /// <param name="id">call id to load details</param>
        public void Load(int id, bool DeskTechIsEnabled)
        {
            // CallID is set before the rights check, so even when access is refused the object
            // keeps the requested ID while every other field stays at its default.
            CallID = id;
            int iCustomerID;
            int iMasterCustomerID;
            int iFeatures;
            Results rs;
            SQLString sql = new SQLString();
            //access check
            if (DGUtils.SimpleAccessCheck(Constants.enmRightsFeatures.SC, out iCustomerID, out iMasterCustomerID, out iFeatures) == false)
            {
                // With no rights the object is left unloaded: empty strings, empty lists and no
                // equipment.
                return;
            }

            sql.Append("EXEC einfo_Service_GetServiceDetail [@CallID]");
            sql.addInt("@CallID", CallID);
            // Header fields are filled only when the procedure ran and returned a row. The detail
            // lists below are still queried either way.
            if (DB.Connection.ExecuteSQLStringWithRs(sql, out rs) && rs.HasMoreRecords())
            {
                ResponseHours = rs.NZFieldValueDouble("ResponseHours");
                RepairHours = rs.NZFieldValueDouble("RepairHours");
                DownHours = rs.NZFieldValueDouble("DownHours");
                CancelDescription = rs.NZFieldValueString("CancelDescription");
                PONumber = rs.NZFieldValueString("PONumber");
                Technician = rs.NZFieldValueString("Technician");
                // Overwritten with the ID from the row itself.
                this.CallID = rs.NZFieldValueID("CallID");
                CallNumber = rs.NZFieldValueString("CallNumber");
                string sCaller, sPhone, sEmail;
                sCaller = string.Empty;
                sPhone = string.Empty;
                sEmail = string.Empty;
                // Splits the packed caller column back into name, formatted phone and email.
                GetCallerFields(rs.NZFieldValueString("Caller"), ref sCaller, ref sPhone, ref sEmail);
                Caller = sCaller;
                Phone = sPhone;
                Email = sEmail;
                // DateTime.Parse throws on an empty or unparseable value, whereas the close date
                // below uses TryParse and is skipped when blank.
                OpenDate = System.DateTime.Parse(rs.NZFieldValueString("CallOpenDate"));
                DateTime dt;
                if (DateTime.TryParse(rs.NZFieldValueString("CallCloseDate"), out dt))
                {
                    CloseDate = dt;
                }
                CallType = rs.NZFieldValueString("CallType");
                Description = rs.NZFieldValueString("Description");
                // Trimmed before the lookup so padded codes such as "CMP " still match.
                this.StatusAbbr = rs.NZFieldValueString("Status").Trim();
                this.Status = GetStatusString(this.StatusAbbr);
                // The estimated date is parsed only when the row says to show it; otherwise
                // MinValue stands for "no estimate".
                if (rs.NZFieldValueInt("ShowEstDate") == 1)
                    this.EstimatedDate = System.DateTime.Parse(rs.NZFieldValueString("CallEstDate"));
                else
                    this.EstimatedDate = System.DateTime.MinValue;
                this.Address = rs.NZFieldValueString("Address");
                this.City = rs.NZFieldValueString("City");
                this.State = rs.NZFieldValueString("State");
                this.Zip = rs.NZFieldValueString("Zip");
                this.CustomerNumber = rs.NZFieldValueString("CustomerNumber");
                this.CustomerName = rs.NZFieldValueString("CustomerName");
                this.LocationID = rs.NZFieldValueInt("LocationID");
                this.ItemID = rs.NZFieldValueInt("ItemID");
                this.EquipmentID = rs.NZFieldValueID("EquipmentID");
                // EquipmentID 0 and ItemID 0 give NonExisting (2). EquipmentID 57 with ItemID 0
                // gives Existing (1), and so does any nonzero ItemID.
                this.EquipModeType = (int)(this.EquipmentID == 0 && this.ItemID == 0 ? EquipMode.NonExisting : EquipMode.Existing);
                this.EquipmentNumber = rs.NZFieldValueString("EquipmentNumber");
                this.EquipmentDescription = rs.NZFieldValueString("EquipDescription");
                // A non-null EquipModel column is used as is. Otherwise a model in parentheses is
                // split out of the description: "Pump (X200)" gives IndexOf("(") = 5 and
                // IndexOf(")") = 10, so the model is Substring(6, 4) = "X200" and the description
                // becomes "Pump".
                if (!rs.FieldValueIsNull("EquipModel"))
                {
                    this.EquipmentModel = rs.NZFieldValueString("EquipModel");
                }
                else if (this.EquipmentDescription.Contains("(") && this.EquipmentDescription.Contains(")"))
                {
                    var posModelBeg = EquipmentDescription.IndexOf("(");
                    this.EquipmentModel = EquipmentDescription.Substring(posModelBeg + 1, this.EquipmentDescription.IndexOf(")") - (posModelBeg + 1));
                    this.EquipmentDescription = EquipmentDescription.Substring(0, posModelBeg).Trim();
                }
                this.EquipmentSerialNumber = rs.NZFieldValueString("EquipSerialNumber");
                // Both display flags are true only for the value 1.
                this.ShowCallRemarks = rs.NZFieldValueInt("ShowCallRemarks") == 1;
                this.Remarks = rs.NZFieldValueString("CallRemarks");
                this.ShowCallDescription = rs.NZFieldValueInt("ShowCallDescription") == 1;
                // The contact list is loaded for the session customer around this contact, or
                // around the session contact when this ID is 0 or less.
                this.CallerContactID = rs.NZFieldValueInt("CallerContactID");

                //Load Contacts
                this.Contacts.LoadContactsForCustomer(Session.CustomerID, this.CallerContactID > 0 ? this.CallerContactID : Session.ContactID);

                UserField1Label = rs.NZFieldValueString("UserField1Label");
                UserField1Value = rs.NZFieldValueString("UserField1Value");
                UserField2Label = rs.NZFieldValueString("UserField2Label");
                UserField2Value = rs.NZFieldValueString("UserField2Value");
                // When the row carries either label, the row's labels and values are kept.
                // Otherwise the labels come from the app settings, which give null for a missing
                // key, and the values are cleared.
                if (!string.IsNullOrEmpty(UserField1Label) || !string.IsNullOrEmpty(UserField2Label))
                {
                    UserField1Label = UserField1Label;
                    UserField1Value = UserField1Value;
                    UserField2Label = UserField2Label;
                    UserField2Value = UserField2Value;
                }
                else
                {
                    UserField1Label = ConfigurationManager.AppSettings["UserField1"];
                    UserField2Label = ConfigurationManager.AppSettings["UserField2"];
                    UserField1Value = "";
                    UserField2Value = "";
                }
                // The ticket check runs only with the help desk option on. It selects a row only
                // when DHD_IsTicket returns 1, so IsTicket is true exactly when that query reports
                // a row.
                if (DeskTechIsEnabled)
                {
                    sql.Reset();
                    sql.ResetParams();
                    sql.Append("SELECT 1 WHERE dbo.DHD_IsTicket([@CallID]) = 1");
                    sql.addInt("@CallID", CallID);
                    IsTicket = DB.Connection.ExecuteSQLStringWithRs(sql, out rs);
                }
            }
            rs.Dispose();

            //Labor Details
            sql.Reset();
            // Each of the four detail lists follows the same pattern: run a procedure with the
            // call ID and a list size of 6, then make one object per row and walk the rows with
            // HasMoreRecords and MoveNext. The lists are never cleared here, so a second Load on
            // the same object adds to the rows of the first.
            sql.Append("EXEC einfo_Service_GetLaborDetail [@CallID], [@ListSize]");
            sql.addInt("@CallID", CallID);
            sql.addInt("@ListSize", 6);
            if (DB.Connection.ExecuteSQLStringWithRs(sql, out rs))
            {
                while (rs.HasMoreRecords())
                {
                    ServiceCallLabor serviceCallLabor = new ServiceCallLabor();
                    serviceCallLabor.Technician = rs.NZFieldValueString("PrefFullName");
                    serviceCallLabor.Activity = rs.NZFieldValueString("Activity");
                    // Arrival date is read with the NZ date accessor, unlike OpenDate, which is
                    // parsed from text.
                    serviceCallLabor.ArrivalDate = rs.NZFieldValueDateTime("ArrivalDate");
                    serviceCallLabor.Remarks = rs.NZFieldValueString("Remarks");
                    this.Labors.Add(serviceCallLabor);
                    rs.MoveNext();
                }
            }
            rs.Dispose();

            //Material Details
            sql.Reset();
            sql.Append("EXEC einfo_Service_GetMaterialDetail [@CallID], [@ListSize]");
            sql.addInt("@CallID", CallID);
            sql.addInt("@ListSize", 6);
            if (DB.Connection.ExecuteSQLStringWithRs(sql, out rs))
            {
                while (rs.HasMoreRecords())
                {
                    ServiceCallMaterial serviceCallMaterial = new ServiceCallMaterial();
                    serviceCallMaterial.Item = rs.NZFieldValueString("Item");
                    serviceCallMaterial.Description = rs.NZFieldValueString("Description");
                    // Quantity is kept as a double, so fractional amounts survive.
                    serviceCallMaterial.Quantity = rs.NZFieldValueDouble("Quantity");
                    this.Materials.Add(serviceCallMaterial);
                    rs.MoveNext();
                }
            }
            rs.Dispose();

            //Problem Details
            sql.Reset();
            sql.Append("EXEC einfo_Service_GetProblemDetail [@CallID], [@ListSize]");
            sql.addInt("@CallID", CallID);
            sql.addInt("@ListSize", 6);
            if (DB.Connection.ExecuteSQLStringWithRs(sql, out rs))
            {
                while (rs.HasMoreRecords())
                {
                    ServiceCallProblem serviceCallProblem = new ServiceCallProblem();
                    // The procedure's Problem column goes into the Description property.
                    serviceCallProblem.Description = rs.NZFieldValueString("Problem");
                    this.Problems.Add(serviceCallProblem);
                    rs.MoveNext();
                }
            }
            rs.Dispose();

            //Repair Details
            sql.Reset();
            sql.Append("EXEC einfo_Service_GetRepairDetail [@CallID], [@ListSize]");
            sql.addInt("@CallID", CallID);
            sql.addInt("@ListSize", 6);
            if (DB.Connection.ExecuteSQLStringWithRs(sql, out rs))
            {
                while (rs.HasMoreRecords())
                {
                    ServiceCallRepair serviceCallRepair = new ServiceCallRepair();
                    // The Repair column likewise goes into the Description property.
                    serviceCallRepair.Description = rs.NZFieldValueString("Repair");
                    this.Repairs.Add(serviceCallRepair);
                    rs.MoveNext();
                }
            }

            // An item reference wins over equipment. Otherwise EquipmentID 0 still goes to
            // Equipment.Load because the test is >= 0, while a negative EquipmentID loads no
            // equipment.
            if (this.ItemID > 0)
            {
                Equipment.LoadItem(ItemID, "");
            }
            else if (this.EquipmentID >= 0)
            {
                // The call's location is assigned to the equipment object before its Load is
                // called.
                Equipment.LocationIDOnCall = LocationID;
                Equipment.Load(EquipmentID, CallID);
            }

            if (DeskTechIsEnabled)
            {
                // Notes and the attachment size limit are loaded together and only with the help
                // desk option on.
                CallNotes.LoadAllForCall(this.CallID, Constants.enmRightsFeatures.SC);
                CallNotes.MaxAttachFileSize = CallNotes.GetMaxAttachSize();
            }
        }

        /// <summary>
        /// Load Technician Details to the object
        /// </summary>
        public void LoadContact()
        {
            // A full contact load: phone and email are always overwritten from the session
            // contact.
            LoadContact(true);
        }
        /// <summary>
        /// Caller is always replaced by the session contact's trimmed full name. With IsActualLoad
        /// false, phone and email are replaced only when the contact has a non-empty value. For
        /// example, a contact with no email leaves a typed-in Email in place.
        /// </summary>
        public void LoadContact(bool IsActualLoad)
        {
            einfo.Contact.Data ContactData = einfo.Contact.GetContactData(Session.ContactID);
            this.Caller = ContactData.PrefFullName.Trim();
            if (IsActualLoad || ContactData.Phone1.Length > 0)
            {
                // Digits are stripped out before formatting, so any punctuation in the stored
                // phone does not affect the result.
                this.Phone = DGUtils.FormatPhone(DGUtils.StripNonNumeric(ContactData.Phone1.Trim()), true);
            }
            if (IsActualLoad || ContactData.Email.Length > 0)
            {
                this.Email = ContactData.Email.Trim();
            }
        }

        /// <summary>
        /// Adding information to database for service call and update it for the object
        /// </summary>
        public void Save(bool DeskTechIsEnabled)
        {
            // Every exception, including those thrown below on purpose, is rethrown as an
            // ApplicationException with the same message and the original as its inner exception.
            try
            {
                int iCustomerID;
                int iMasterCustomerID;
                int iFeatures;

                //access check
                if (DGUtils.SimpleAccessCheck(Constants.enmRightsFeatures.SC, out iCustomerID, out iMasterCustomerID, out iFeatures) == false)
                {
                    // Without rights Save does nothing and returns quietly, leaving CallID
                    // unchanged.
                    return;
                }

                //Add Service Call
                Results rs;
                var curCustomerID = Session.CustomerID;
                // Branch of the session customer, read from ARCustomers and passed only to the SLA
                // procedure.
                int BranchID = DB.Connection.GetSingleDBValueNZInt("BranchID", "ARCustomers", "CustomerID = " + curCustomerID.ToString());
                int contractID = 0;
                int contractDetailID = 0;
                int serviceHourCodeID = 0;
                int iResponseTime = 0;

                // With identity not enforced, CallerContactID becomes the UserID of the first
                // contact whose FullName, Email and Phone match the form exactly, or 0 when none
                // matches. Otherwise the caller details are refreshed from the session contact
                // without blanking typed values.
                if (Globals.Configuration.Settings.DoNotEnforceContactIdentity)
                {
                    //Load Contacts
                    this.Contacts.LoadContactsForCustomer(Session.CustomerID, 0);
                    CallerContactID = this.Contacts.Users.Where(x => x.FullName == Caller && x.Email == Email && x.Phone == Phone).Select(x => x.UserID).FirstOrDefault();
                }
                else
                {
                    LoadContact(false);
                }

                // A positive CallID means the row already exists and is updated column by column.
                // Zero or less takes the insert procedure below.
                if (CallID > 0)
                {
                    var sqlLocationParams = new SQLString();
                    var sqlCaller = new SQLString();
                    var statement = new SQLStatement("SCCalls");
                    statement.Where.Append("CallID=[@CallID]");
                    statement.Where.addInt("@CallID", CallID);
                    // Packed as "name -- phone -- email", the same form GetCallerFields splits,
                    // and passed with a length of 255.
                    string sCaller = Caller + " -- " + Phone + " -- " + Email;
                    statement.addString("Caller", sCaller, 255);
                    statement.addZNInt("CallerContactID", CallerContactID);
                    statement.addString("Description", this.Description);
                    // This branch is for installed equipment: a positive EquipmentID that is not
                    // in NonExisting mode. Location, contract, billing and model then come from
                    // the database rather than from the form.
                    if (EquipmentID > 0 && EquipModeType != (int)EquipMode.NonExisting)
                    {
                        // The item column is cleared because the call now points at the equipment
                        // itself.
                        statement.addZNInt("ItemID", 0);
                        statement.addInt("EquipmentID", this.EquipmentID);
                        //existing equipment, bring in the contract info that currently covers it
                        sqlLocationParams.Append(
                            "\n            SELECT c.ContractID,cd.ContractDetailID,ICI.Description,EQ.ModelID,EQ.SerialNumber,EQ.BillToID" +
                            ",COALESCE(cd.BillCodeID,c.BillCodeID,EQ.BillCodeID) as BillCodeID,c.PONumber,COALESCE(EQ.LocationID,EQ.CustomerID) AS LocationID" +
                            "\n\t\t\tFROM SCContractDetails cd " +
                            "\n\t\t\t\tINNER JOIN SCEquipments EQ ON EQ.EquipmentID = cd.EquipmentID" +
                            "\n\t\t\t\tINNER JOIN ICItems ICI ON ICI.ItemID = EQ.ItemID" +
                            "\n\t\t\t\tINNER JOIN SCContracts c ON c.ContractID = cd.ContractID " +
                            "\n\t\t\tWHERE cd.EquipmentID = [@EquipmentID]" +
                            "\n\t\t\t\tAND c.Activated IS NOT NULL " +
                            "\n\t\t\t\tAND c.Terminated IS NULL " +
                            "\n\t\t\t\tAND c.Active = 1" +
                            "\n\t\t\t\tAND COALESCE(cd.StartDate, c.StartDate) <= now()" +
                            "\n\t\t\t\tAND COALESCE(cd.EndDate, c.expDate, now() + interval '1 day') >= now()" +
                            "\n            ORDER BY cd.ContractDetailID DESC\n");
                        // The query looks for contract details on this equipment whose contract is
                        // activated, not terminated and active, whose start has passed and whose
                        // end has not. A missing end date counts as one day from now, and the
                        // newest detail comes first.
                        sqlLocationParams.addInt("@EquipmentID", EquipmentID);

                        // A returned row means a contract covers the equipment, and its first row
                        // (the highest ContractDetailID) supplies the values.
                        if (DB.Connection.ExecuteSQLStringWithRs(sqlLocationParams, out rs))
                        {
                            // The LocationID property is also updated, to the equipment's location
                            // or else its customer, so the SLA lookup below uses it.
                            statement.addInt("LocationID", LocationID = rs.NZFieldValueInt("LocationID"));
                            statement.addZNInt("ContractID", contractID = rs.FieldValueID("ContractID"));
                            statement.addZNString("EquipDescription", rs.FieldValueString("Description"));
                            statement.addZNString("EquipSerialNumber", rs.NZFieldValueString("SerialNumber"));
                            statement.addZNInt("BillToID", rs.NZFieldValueInt("BillToID"));
                            statement.addZNInt("BillCodeID", rs.NZFieldValueInt("BillCodeID"));
                            string sContractPONumber = rs.NZFieldValueString("PONumber");
                            // The contract's PO number wins when it is non-empty; the form's PO is
                            // the fallback. The item branch below reverses this order.
                            statement.addZNString("PONumber", sContractPONumber.Length > 0 ? sContractPONumber : PONumber);
                            statement.addZNInt("ContractDetailID", contractDetailID = rs.NZFieldValueInt("ContractDetailID"));
                            statement.addZNInt("EquipModelID", rs.NZFieldValueInt("ModelID"));
                        }
                        else
                        {
                            //no contract covers the equipment, take the info from the equipment itself
                            sqlCaller.Append(
                                "\nSELECT ICI.Description,EQ.ModelID,EQ.SerialNumber,EQ.BillToID,EQ.BillCodeID,COALESCE(EQ.LocationID,EQ.CustomerID) AS LocationID" +
                                "\n\t\t\tFROM SCEquipments EQ" +
                                "\n\t\t\t\tINNER JOIN ICItems ICI ON ICI.ItemID = EQ.ItemID" +
                                "\n\t\t\tWHERE EQ.EquipmentID = [@EquipmentID]\n");
                            sqlCaller.addInt("@EquipmentID", EquipmentID);

                            // The outcome is not checked; fields are read from whatever result the
                            // query left in rs.
                            DB.Connection.ExecuteSQLStringWithRs(sqlCaller, out rs);

                            statement.addInt("LocationID", LocationID = rs.NZFieldValueInt("LocationID"));
                            // Contract and contract detail are recorded as 0 so the SLA procedure
                            // sees no contract.
                            statement.addZNInt("ContractID", contractID = 0);
                            statement.addZNString("EquipDescription", rs.FieldValueString("Description"));
                            statement.addZNString("EquipSerialNumber", rs.NZFieldValueString("SerialNumber"));
                            statement.addZNInt("BillToID", rs.NZFieldValueInt("BillToID"));
                            statement.addZNInt("BillCodeID", rs.NZFieldValueInt("BillCodeID"));
                            statement.addZNString("PONumber", PONumber);
                            statement.addZNInt("ContractDetailID", contractDetailID = 0);
                            statement.addZNInt("EquipModelID", rs.NZFieldValueInt("ModelID"));
                        }
                    }
                    else
                    {
                        // Only the column gets the session customer. The LocationID property sent
                        // to SC_GetSLACode keeps its earlier value.
                        statement.addInt("LocationID", iCustomerID);
                        statement.addZNInt("EquipmentID", 0);
                        // This covers a negative EquipmentID (an item reference) and also Existing
                        // mode with an EquipmentID of 0 or less. In the second case the negation
                        // gives item 0 or a positive number.
                        if (EquipmentID < 0 || EquipModeType == (int)EquipMode.Existing)
                        {
                            int iItemID = -this.EquipmentID; //for non-existing equipment where an itemID was specified as a negative number we must convert back since the equipmentID needs to be 0 in this instance
                            statement.addInt("ItemID", iItemID);
                            //we had a non existing so we were bringing in some info about the not yet existing equipment
                            sqlLocationParams.Append(
                                "\n\nSELECT ici.ItemID,c.ContractID,cd.ContractDetailID,ici.Description,ici.NextSerialNumber" +
                                ",bill.BillToID,c.BillCodeID,c.PONumber" +
                                "\n\t\t\tFROM SCContractDetails cd " +
                                "\n\t\t\t\tINNER JOIN ICItems ici ON ici.ItemID = cd.ItemID" +
                                "\n\t\t\t\tINNER JOIN SCContracts c ON c.ContractID = cd.ContractID " +
                                "\n\t\t\t\tINNER JOIN ARCustomers loc ON loc.CustomerID = [@LocationID]" +
                                "\n\t            INNER JOIN ARCustomers cu ON COALESCE(loc.LocationID, loc.CustomerID) = cu.CustomerID" +
                                "\n                LEFT JOIN ARCustomers bill ON COALESCE(loc.BillToID, cu.BillToID) = bill.CustomerID" +
                                "\n\t\t\tWHERE cd.ItemID = [@ItemID]" +
                                "\n\t\t\t\tAND c.CustomerID IN (loc.CustomerID, cu.CustomerID)" +
                                "\n\t\t\t\tAND c.Activated IS NOT NULL " +
                                "\n\t\t\t\tAND c.Terminated IS NULL " +
                                "\n\t\t\t\tAND c.Active = 1" +
                                "\n\t\t\t\tAND COALESCE(cd.StartDate, c.StartDate) <= now()" +
                                "\n\t\t\t\tAND COALESCE(cd.EndDate, c.expDate, now() + interval '1 day') >= now()");
                            // Finds an active contract detail for the item at the session customer
                            // or its parent customer. The bill-to comes from the location's
                            // BillToID, or else the parent's.
                            sqlLocationParams.addInt("@ItemID", iItemID);
                            sqlLocationParams.addInt("@LocationID", iCustomerID);

                            // The outcome is not checked, and the query has no ORDER BY, so with
                            // several matching details the row read is whichever the database
                            // returns first.
                            DB.Connection.ExecuteSQLStringWithRs(sqlLocationParams, out rs);

                            statement.addInt("ContractID", contractID = rs.FieldValueID("ContractID"));
                            statement.addString("EquipDescription", rs.FieldValueString("Description"));
                            statement.addZNString("EquipSerialNumber", rs.NZFieldValueString("NextSerialNumber"));
                            statement.addInt("BillToID", rs.NZFieldValueInt("BillToID"));
                            statement.addInt("BillCodeID", rs.NZFieldValueInt("BillCodeID"));
                            string sPONumber = rs.NZFieldValueString("PONumber");
                            // Here the form's PO number wins and the contract's is the fallback.
                            statement.addZNString("PONumber", !string.IsNullOrEmpty(PONumber) ? PONumber : sPONumber);
                            statement.addInt("ContractDetailID", contractDetailID = rs.NZFieldValueInt("ContractDetailID"));
                        }
                        else
                        {
                            //this was a new item that will be added to their installed equipment we will add it all together when we make the call
                            statement.addZNInt("ContractID", 0);
                            // Hand-entered equipment carries no contract, contract detail, item or
                            // model IDs; only its serial number and description are stored.
                            statement.addZNInt("ContractDetailID", 0);
                            statement.addZNInt("ItemID", 0);
                            statement.addString("EquipSerialNumber", this.EquipmentSerialNumber);
                            // The model is put back in parentheses, so "Pump" with model "X200" is
                            // stored as "Pump (X200)", the form Load splits apart again.
                            string sDescValue = this.EquipmentDescription + ((this.EquipmentModel != null && this.EquipmentModel.Length > 0) ? " (" + this.EquipmentModel + ")" : "");
                            statement.addString("EquipDescription", sDescValue);
                            statement.addZNString("PONumber", PONumber);
                            statement.addZNInt("EquipModelID", 0);
                        }
                    }

                    var slaProc = new DB.Command();
                    // The procedure is given the contract detail, contract, equipment, location,
                    // customer and branch IDs, and returns the SLA code, response time and service
                    // hour code through output parameters.
                    slaProc.SetProcedure("SC_GetSLACode", 9);
                    slaProc.AddInt("@vi_ContractDetailID", contractDetailID);
                    slaProc.AddInt("@vi_ContractID", contractID);
                    slaProc.AddInt("@vi_EquipmentID", EquipmentID);
                    slaProc.AddInt("@vi_LocationID", LocationID);
                    slaProc.AddInt("@vi_CustomerID", Session.CustomerID);
                    slaProc.AddInt("@vi_BranchID", BranchID);
                    slaProc.AddInt("@SLACodeID", 0, Command.ParameterDirection.Output);
                    slaProc.AddInt("@ResponseTime", 0, Command.ParameterDirection.Output);
                    slaProc.AddInt("@ServiceHourCodeID", 0, Command.ParameterDirection.Output);

                    DB.Connection.ExecuteCommand(slaProc);

                    // The SLA results go into the update, and the service hour code and response
                    // time are kept for the date calculations below.
                    statement.addInt("SLACodeID", slaProc.NZParameterInt("@SLACodeID"));
                    statement.addInt("ServiceHourCodeID", serviceHourCodeID = slaProc.NZParameterInt("@ServiceHourCodeID"));
                    statement.addInt("DesiredResponseTime", iResponseTime = slaProc.NZParameterInt("@ResponseTime"));
                    
                    //get the comparison times for the setting of the EstStartDate
                    var commandNowCheck = new DB.Command();
                    // Now is captured once so that the required date and the estimated start are
                    // both counted from the same instant.
                    DateTime dtNow = DateTime.Now;
                    // Adds the response time as work hours under the service hour code to now; the
                    // end time becomes ReqDate.
                    commandNowCheck.SetProcedure("Sh_AddWorkHours");
                    commandNowCheck.AddInt("@vi_ServiceHourCodeID", serviceHourCodeID);
                    commandNowCheck.AddDateTime("@vd_StartTime", dtNow);
                    commandNowCheck.AddInt("@vd_Labor", iResponseTime);
                    commandNowCheck.AddDate("@vd_EndTime", DateTime.MinValue, Command.ParameterDirection.Output);

                    DB.Connection.ExecuteCommand(commandNowCheck);

                    DateTime dtReqDate = commandNowCheck.NZParameterDateTime("@vd_EndTime");
                    statement.addDateTime("ReqDate", dtReqDate);
                    double dEstStartAbsolute = 0, dEstStartPercent = 0;
                    bool bEstTimeFound = false, bEstStartAbsoluteSet = false;
                    // Optional settings: a fixed number of hours, or a fraction of the response
                    // time, to use for the estimated start.
                    string sEstStartAbsolute = Globals.Environment.CoreDBUtils.NZGetRegValueEZString(
                        Globals.Environment.CoreDBUtils.REG_SUBKEY_ENUM.ENUM_REG_REPCALL_SETTINGS,
                        "SCCallEstStartTimeAbsolute");
                    string sEstStartPercent = Globals.Environment.CoreDBUtils.NZGetRegValueEZString(
                        Globals.Environment.CoreDBUtils.REG_SUBKEY_ENUM.ENUM_REG_REPCALL_SETTINGS,
                        "SCCallEstStartTimePercentResponseTime");
                    // An absolute value of 0 or more sets both flags. double.Parse throws on
                    // non-numeric text, and that exception is then wrapped by the outer catch.
                    if (sEstStartAbsolute.Length > 0)
                    {
                        dEstStartAbsolute = double.Parse(sEstStartAbsolute);
                        bEstStartAbsoluteSet = bEstTimeFound = dEstStartAbsolute >= 0;
                    }
                    if (sEstStartPercent.Length > 0)
                    {
                        dEstStartPercent = double.Parse(sEstStartPercent);
                        // This overwrites bEstTimeFound. With absolute "2" and percent "1.5" the
                        // flag ends false and the absolute setting is ignored; with absolute "2"
                        // and percent "0.5" the absolute 2 hours are used.
                        bEstTimeFound = (dEstStartPercent > 0) && (dEstStartPercent < 1);
                    }

                    DateTime dtEstStartDate;
                    if (bEstTimeFound)
                    {
                        // The parameters are cleared and added again, with the labor passed as a
                        // double. With no absolute setting, percent 0.5 and a response time of 8,
                        // the labor is 4 hours.
                        commandNowCheck.ClearParameters();
                        commandNowCheck.AddDouble("@vd_Labor", bEstStartAbsoluteSet ? dEstStartAbsolute : (iResponseTime * dEstStartPercent));
                        commandNowCheck.AddInt("@vi_ServiceHourCodeID", serviceHourCodeID);
                        commandNowCheck.AddDateTime("@vd_StartTime", dtNow);
                        commandNowCheck.AddDate("@vd_EndTime", DateTime.MinValue, Command.ParameterDirection.Output);

                        DB.Connection.ExecuteCommand(commandNowCheck);

                        dtEstStartDate = commandNowCheck.NZParameterDateTime("@vd_EndTime");
                    }
                    else
                    {
                        // With no usable setting, the estimated start equals the required date.
                        dtEstStartDate = dtReqDate;
                    }

                    statement.addDateTime("EstStartDate", dtEstStartDate);

                    // A single update writes every column gathered above to the SCCalls row for
                    // this CallID.
                    DB.Connection.ExecuteStatement(statement, SQLStatement.StatementType.Update);

                    //Now, if the user fields were populated, add that separately
                    if (!string.IsNullOrEmpty(this.UserField1Value) || !string.IsNullOrEmpty(this.UserField2Value))
                    {
                        // The user fields row is updated only when at least one value is
                        // non-empty, keyed on the same CallID.
                        statement = new SQLStatement("SCCallUserFields");
                        statement.Where.Append("CallID=[@CallID]");
                        statement.Where.addInt("@CallID", CallID);
                        statement.addString("UserField1Label", this.UserField1Label);
                        statement.addString("UserField1Value", this.UserField1Value);
                        statement.addString("UserField2Label", this.UserField2Label);
                        statement.addString("UserField2Value", this.UserField2Value);
                        DB.Connection.ExecuteStatement(statement, SQLStatement.StatementType.Update);
                    }
                }
                else
                {
                    //Adding Service Call
                    //Command Object
                    Command cmd = new Command();
                    // Caller details are packed the same way as in the update, and the procedure
                    // returns the new ID in @CallID.
                    cmd.SetProcedure("Web_SCInsertServiceCall");
                    cmd.AddString("@Caller", this.Caller + " -- " + this.Phone + " -- " + this.Email);
                    cmd.AddZNInt("@CallerContactID", this.CallerContactID);
                    cmd.AddString("@Description", this.Description);
                    cmd.AddInt("@CallID", CallID, Command.ParameterDirection.Output);
                    cmd.AddString("@CustomerPO", this.PONumber);
                    cmd.AddInt("@LocationID", iCustomerID);
                    // Hand-entered equipment is passed as description, model and serial number,
                    // with the equipment ID as 0 and an empty @EquipCreate.
                    if (this.EquipModeType == (int)EquipMode.NonExisting)
                    {
                        cmd.AddInt("@EQCustID", iCustomerID);
                        cmd.AddString("@EquipDesc", this.EquipmentDescription);
                        cmd.AddString("@EquipModel", this.EquipmentModel);
                        cmd.AddString("@EquipSN", this.EquipmentSerialNumber);
                        cmd.AddString("@EquipCreate", "");
                        cmd.AddZNInt("@EquipmentID", 0);
                    }
                    else
                    {
                        // A negative EquipmentID is an item: its description and next serial
                        // number are read from ICItems and sent with the item ID.
                        if (EquipmentID < 0)
                        {
                            int iItemID = -EquipmentID;// for non-existing equipment where an itemID was specified as a negative number we must convert back since the equipmentID needs to be 0 in this instance

                            //IsNotInstalled
                            cmd.AddInt("@EQCustID", iCustomerID);
                            cmd.AddString("@EquipDesc", DB.Connection.GetSingleDBValueString("Description", "ICItems", "ItemID = " + iItemID.ToString()));
                            cmd.AddZNString("@EquipSN", DB.Connection.GetSingleDBValueString("NextSerialNumber", "ICItems", "ItemID = " + iItemID.ToString()));
                            cmd.AddZNInt("@EquipmentID", 0);
                            cmd.AddInt("@ItemID", iItemID);
                        }
                        else
                        {
                            // Otherwise the equipment ID is passed as is, including 0.
                            cmd.AddInt("@EquipmentID", EquipmentID);
                        }
                    }

                    DB.Connection.ExecuteCommand(cmd);

                    // Zero here means the procedure returned no ID. The exception is wrapped by
                    // the outer catch, and no user fields or emails follow.
                    CallID = cmd.ParameterID("@CallID");

                    if (CallID == 0)
                    {
                        throw new Exception("Fatal error occurred in the processing of the new service call");
                    }
                    //now add the user fields:
                    if (!string.IsNullOrEmpty(this.UserField1Value) || !string.IsNullOrEmpty(this.UserField2Value))
                    {
                        // A new row is inserted for the user fields only when a value was entered.
                        SQLStatement statement = new SQLStatement("SCCallUserFields");
                        statement.addInt("CallID", CallID);
                        statement.addString("UserField1Label", this.UserField1Label);
                        statement.addString("UserField1Value", this.UserField1Value);
                        statement.addString("UserField2Label", this.UserField2Label);
                        statement.addString("UserField2Value", this.UserField2Value);
                        DB.Connection.ExecuteStatement(statement, SQLStatement.StatementType.Insert, false);
                    }

                    // Notifications go out only for newly inserted calls; updates send none.
                    SendServiceCallEmail(this.CallID);
                }
            }
            catch (Exception Exc)
            {
                throw new ApplicationException(Exc.Message, Exc);
            } //end of main catch
        }

        public void SendServiceCallEmail(int iCallID)
        {
            string ToAddress = Globals.Configuration.Settings.ServiceCallNotifyEmailAddress.ToLower();
            string Body = ResStrings.NO_RESULTS_SERVICE_CALL_SEARCH;
            string Subject = "New service request entered via e-info";

            string toAddress;

            //build dictionary of email calls already sent (TechAgents)
            Dictionary<string, bool> dAgentCallsSent = new Dictionary<string, bool>();

            SQLString sqlString = new SQLString();

            //First, send the email out to the TECHNICIAN ASSIGNED IF exists
            sqlString.Append("EXEC WebApp_GetTextMessageEmails [@CallID], [@AgentIds], '', '', [@EventTypeID]");
            sqlString.addInt("@CallID", iCallID);
            Results rs;
            // Technician of the call, read directly from SCCalls and passed as the agent list.
            var techID = DB.Connection.GetSingleDBValueNZInt("TechnicianID", "SCCalls", "CallID = " + iCallID.ToString());
            string strTechID = techID.ToString();
            sqlString.addString("@AgentIds", strTechID);
            sqlString.addInt("@EventTypeID", (int)Utilities.EmailAlertEventType.ServiceCallNew);

            if (DB.Connection.ExecuteSQLStringWithRs(sqlString, out rs))
            {
                while (rs.HasMoreRecords())
                {
                    try
                    {
                        Subject = rs.NZFieldValueString("Subject");
                        Body = rs.NZFieldValueString("Body");
                        toAddress = rs.NZFieldValueString("ToAddress").ToLower();
                        // An empty subject from the procedure falls back to the resource subject.
                        Subject = Subject.Length > 0 ? Subject : ResStrings.SERVICE_CALL_SUBJECT;

                        // The address is recorded before the send, so it counts as handled even if
                        // sending then throws.
                        if (!dAgentCallsSent.ContainsKey(toAddress))
                        {
                            dAgentCallsSent.Add(toAddress, true);
                        }

                        einfo.WebUtils.SendEInfoEmail(Subject, Body, toAddress);
                    }
                    catch (Exception Exc)
                    {
                        // The error is caught and the loop moves on to the next row.
                        string strException = Exc.Message;
                    }
                    rs.MoveNext();
                }
            }

            //also send this to the addresses stored in the config file for this purpose
            sqlString.Reset();
            // Addresses are compared in lower case, so "A@x" from the technician pass suppresses
            // "a@x" here.
            sqlString.Append("EXEC WebApp_GetTextMessageEmails [@CallID], '', '', [@EmailAddresses], [@EventTypeID], [@IgnoreConfig]");
            sqlString.addInt("@CallID", iCallID);
            sqlString.addString("@EmailAddresses", ToAddress);
            sqlString.addInt("@EventTypeID", (int)Utilities.EmailAlertEventType.ServiceCallNew);
            sqlString.addBool("@IgnoreConfig", true);
            if (DB.Connection.ExecuteSQLStringWithRs(sqlString, out rs))
            {
                while (rs.HasMoreRecords())
                {
                    try
                    {
                        Subject = rs.NZFieldValueString("Subject");
                        Body = rs.NZFieldValueString("Body");
                        toAddress = rs.NZFieldValueString("ToAddress").ToLower();
                        Subject = Subject.Length > 0 ? Subject : ResStrings.SERVICE_CALL_SUBJECT;

                        if (!dAgentCallsSent.ContainsKey(toAddress))
                        {
                            //only send it if we haven't already tried to just send it, this will prevent duplicate emails from being sent to the same toAddress
                            einfo.WebUtils.SendEInfoEmail(Subject, Body, toAddress);
                        }
                    }
                    catch (Exception Exc)
                    {
                        string strException = Exc.Message;
                    }
                    rs.MoveNext();
                }
            }
        }

        /// <summary>
        /// Get status description for the call status
        /// </summary>
        /// <param name="abbreviation">status abbreviation</param>
        /// <returns>status description</returns>
        private string GetStatusString(string abbreviation)
        {
            // Trims again and maps each known code to its resource text; an unknown code gives an
            // empty string.
            switch (abbreviation.Trim())
            {
                case "CMP":
                    return ResStrings.COMPLETED;
                case "OKB":
                    return ResStrings.OK_TO_INVOICE;
                case "X":
                    return ResStrings.CANCELED;
                case "I":
                    return ResStrings.INVOICED;
                case "P":
                    return ResStrings.PENDING;
                case "S":
                    return ResStrings.SCHEDULED;
                case "H":
                    return ResStrings.ON_HOLD;
                case "D":
                    return ResStrings.DISPATCHED;
                case "C":
                    return ResStrings.CLEARED;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Replaces each " -- " with "|" and splits. The first part is always the caller. A part
        /// containing '@' is the email and any other part is a digit-only formatted phone, with the
        /// third part taking priority. The documented example's "12345" has no '@', so it replaces
        /// the phone. Missing parts leave the ref values as passed in.
        /// </summary>
        private void GetCallerFields(string input, ref string caller, ref string phone, ref string email)
        {
            //Caller strings look like this "Service Dealer -- 555-555-0100 -- 12345"
            string[] sItems = input.Replace(" -- ", "|").Split('|');
            caller = sItems[0];
            if (sItems.Length >= 2)
            {
                if (sItems[1].Contains('@'))
                {
                    email = sItems[1];
                }
                else
                {
                    phone = DGUtils.FormatPhone(DGUtils.StripNonNumeric(sItems[1]), true);
                }
            }
            if (sItems.Length >= 3)
            {
                if (sItems[2].Contains('@'))
                {
                    email = sItems[2];
                    return;
                }
                phone = DGUtils.FormatPhone(DGUtils.StripNonNumeric(sItems[2]), true);
            }
        }

        #endregion Methods
    }
}
