/*
 * Customer-portal model for one piece of equipment or serviceable item, filled by running stored
 * procedures through SQLString queries on Connection and able to post a set of meter readings
 * back. Load fills equipment detail, optional contract data, and appends meter and service
 * history, while LoadItem fills the same shape for a serviceable item through
 * LoadServiceableItems. Most methods first check the session's rights with
 * DGUtils.SimpleAccessCheck, take the customer IDs from its out parameters, and return quietly
 * when rights are missing. PostMeters expects EquipmentID and MeterReadings to be set beforehand,
 * then writes a reading group, each reading, the equipment history and the virtual calculations in
 * that order. Small QR-code models sit alongside, and one of them derives printer adjustment
 * ranges from the configured unit.
 */
namespace DaltaVik.CustomerUI.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using DaltaVik.CustomerUI.Domain;
    using DaltaVik.CustomerUI.Resources;
    using DG.DB;
    using einfo;

    /// <summary>
    /// Mutable model shared by equipment and serviceable items; ElementIsEquipment tells callers
    /// which loader filled it, and the history lists grow with each history call because nothing
    /// here clears them.
    /// </summary>
    public class Equipment
    {
        public int EquipmentID { get; set; }
        public string EquipmentNumber { get; set; }
        public string SerialNumber { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string LocationName { get; set; }
        public string Contact { get; set; }
        public string ContactPhone { get; set; }
        public string ContactFax { get; set; }
        public string DecisionMaker { get; set; }
        public string DecisionMakerPhone { get; set; }
        public string DecisionMakerFax { get; set; }
        public string Email { get; set; }
        public string ContactEmail { get; set; }
        public string DecisionEmail { get; set; }
        public string ItemNumber { get; set; }
        public string Description { get; set; }
        public string CustomerNumber { get; set; }
        public string CustomerName { get; set; }
        public bool IsMetered { get; set; }
        /// <summary>
        /// Not set by the constructor, so it stays DateTime.MinValue unless Load reads it from the
        /// detail row on the branch that uses the equipment's own address.
        /// </summary>
        public DateTime WarrantyDate { get; set; }
        public DateTime InstallDate { get; set; }
        public int ContractID { get; set; }
        public string ContractNumber { get; set; }
        public DateTime ContractStartDate { get; set; }
        public DateTime ContractExpDate { get; set; }
        public string ContractContact { get; set; }
        public string ContractPhone { get; set; }
        public string ContractFax { get; set; }
        public string BillCode { get; set; }
        public string BillCodeDescription { get; set; }
        public string ContractStatus { get; set; }
        /// <summary>
        /// Holds the "Rows" value from the count procedure, so the total stays known even when the
        /// loaded MeterReadings list is capped at 12 entries.
        /// </summary>
        public int MeterHistoryCount { get; set; }
        public string LocationNotes { get; set; }
        public string ModelMeterInstructions { get; set; }
        public string Make { get; set; }
        public string Model { get; set; }
        /// <summary>
        /// Set false by the constructor; nothing in this class reads it.
        /// </summary>
        public bool PrintQRCode { get; set; }
        public bool AllowMobileMeters { get; set; }
        public bool AllowMobileService { get; set; }
        public bool AllowMobileSales { get; set; }
        /// <summary>
        /// True after Load finds an equipment row, false after LoadServiceableItems finds an item
        /// row; left unchanged when neither finds a record.
        /// </summary>
        public bool ElementIsEquipment { get; set; }
        /// <summary>
        /// Filled only by LoadServiceableItems; LoadItem then sends this value, not its own
        /// parameter, to the contract header query.
        /// </summary>
        public int ItemID { get; set; }
        public string DisplayString { get; set; }
        /// <summary>
        /// Location the detail row reports for the equipment; Load compares it with
        /// LocationIDOnCall to choose which address columns to copy.
        /// </summary>
        public int CalcLocationID { get; set; }
        /// <summary>
        /// Must be set by the caller before Load to take effect; the constructor sets it to 0, and
        /// at 0 Load always copies the equipment's own address and contact fields.
        /// </summary>
        public int LocationIDOnCall { get; set; }
        public int SelectionID { get; set; }
        public bool ItemIsSerialized { get; set; }
        /// <summary>
        /// Holds the note with platform newlines turned into "\n" by Load.
        /// </summary>
        public string PrimaryNote { get; set; }
        /// <summary>
        /// Filled by GetMeterHistory for display, and read by PostMeters as the set of readings to
        /// post.
        /// </summary>
        public System.Collections.Generic.List<MeterReading> MeterReadings { get; set; } = new System.Collections.Generic.List<MeterReading>();
        /// <summary>
        /// Appended to by both service history loaders; calling either twice on one instance
        /// repeats the same calls in the list.
        /// </summary>
        public System.Collections.Generic.List<ServiceCall> ServiceHistory = new System.Collections.Generic.List<ServiceCall>();

        /// <summary>
        /// Starts every string at "" so views can bind without null checks; date fields, IsMetered,
        /// CalcLocationID, ItemID and the mobile flags keep their type defaults.
        /// </summary>
        public Equipment()
        {
            this.EquipmentID = 0;
            this.EquipmentNumber = "";
            this.SerialNumber = "";
            this.Address = "";
            this.City    = "";
            this.State   = "";
            this.Zip     = "";
            this.LocationName = "";
            this.Contact       = "";
            this.ContactPhone = "";
            this.ContactFax   = "";
            this.DecisionMaker = "";
            this.DecisionMakerPhone = "";
            this.DecisionMakerFax   = "";
            this.Email = "";
            this.ContactEmail  = "";
            this.DecisionEmail = "";
            this.ItemNumber   = "";
            this.Description  = "";
            this.CustomerNumber = "";
            this.CustomerName   = "";
            this.ContractID = 0;
            this.ContractNumber = "";
            this.ContractContact = "";
            this.ContractPhone   = "";
            this.ContractFax     = "";
            this.BillCode        = "";
            this.BillCodeDescription = "";
            this.ContractStatus  = "";
            this.MeterHistoryCount = 0;
            this.LocationIDOnCall = 0;
            this.Make = "";
            this.Model = "";
            this.PrintQRCode = false;
            this.PrimaryNote = "";
            this.MeterReadings = new List<MeterReading>();
            this.ServiceHistory = new List<ServiceCall>();
        }

        /// <summary>
        /// Returns true when the serviceable-item detail procedure, scoped to the session customer
        /// and master mode with no status filter and an empty search, yields at least one row for
        /// iItemID; it returns false when the query fails to run or finds nothing.
        /// </summary>
        public bool CanAccessItem(int iItemID)
        {
            SQLString queryString = new SQLString();
            string statusFilterMode = "NONE";
            string searchText = "";

            queryString.Append("EXEC Web_CustomerServiceableItemDetail " +
                               "[@CustomerID], " +
                               "[@IsMasterMode], " +
                               "[@StatusFilterMode], " +
                               "[@SearchText], " +
                               "[@ItemID]");
            // The session's CustomerID is used directly here, unlike the loaders, which take it
            // from the rights check.
            queryString.addInt("@CustomerID", Globals.Environment.Session.CustomerID);
            queryString.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);
            queryString.addString("@StatusFilterMode", statusFilterMode);
            queryString.addString("@SearchText", searchText);
            queryString.addInt("@ItemID", iItemID);
            // The result is disposed only on the success branch; when execution returns false the
            // method just returns false.
            if (Connection.ExecuteSQLStringWithRs(queryString, out Results rs) == true)
            {
                bool hasRecords = rs.HasMoreRecords();
                rs.Dispose();
                return hasRecords;
            }
            return false;
        }

        public bool CanAccessEquipment(int iEquipmentID)
        {
            SQLString queryString = new SQLString();
            string statusFilterMode = "NONE";
            string searchText = "";

            queryString.Append("EXEC Web_CustomerEquipmentDetail " +
                               "[@CustomerID], " +
                               "[@IsMasterMode], " +
                               "[@StatusFilterMode], " +
                               "[@SearchText], " +
                               "[@vi_EquipmentID]");
            queryString.addInt("@CustomerID", Globals.Environment.Session.CustomerID);
            queryString.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);
            queryString.addString("@StatusFilterMode", statusFilterMode);
            queryString.addString("@SearchText", searchText);
            queryString.addInt("@vi_EquipmentID", iEquipmentID);
            if (Connection.ExecuteSQLStringWithRs(queryString, out Results rs) == true)
            {
                bool hasRecords = rs.HasMoreRecords();
                rs.Dispose();
                return hasRecords;
            }
            return false;
        }

        /// <summary>
        /// Fills this instance for equipment id, provided the session has the Equipment or
        /// VendorServices right. It copies the detail row, reads contract data when VendorServices
        /// is granted, then appends meter and service history. ApplicationException is swallowed,
        /// so a failure leaves fields partly filled with no signal to the caller. EquipmentID is
        /// set before the rights check, so it holds id even when the method returns early.
        /// </summary>
        public void Load(int id, int callID = Globals.Environment.Constants.NO_SERVICE_CALL)
        {
            // Stored first because the later queries and the history calls all read EquipmentID.
            this.EquipmentID = id;
            try
            {
                int customerID, masterCustomerID, features;
                // The second check runs only when the first fails, so customerID comes from
                // whichever right succeeded; with neither right the method returns with only
                // EquipmentID changed.
                if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.Equipment, out customerID, out masterCustomerID, out features)
                    && !DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.VendorServices, out customerID, out masterCustomerID, out features))
                {
                    return;
                }

                // An id of 0 or less skips all loading, leaving the constructor defaults in place.
                if (this.EquipmentID > 0)
                {
                    Results rs;
                    SQLString queryString = new SQLString();
                    // Both options are read once up front; the first blanks LocationName, and the
                    // second forces the branch that copies the equipment's own address and contact
                    // data.
                    bool hideLocationRemarks = Globals.Configuration.GetOptionBool("EQ_HideLocationRemarks");
                    bool showHistoryPlacedEquipmentOrItemOnly = Globals.Configuration.GetOptionBool("SC_ShowHistoryPlacedEquipmentOrItemOnly");

                    // Status filter and search text are fixed literals here, "NONE" and empty, so
                    // only the customer, mode and equipment parameters are bound.
                    queryString.Append("EXEC Web_CustomerEquipmentDetail [@CustomerID], [@IsMasterMode], 'NONE', '', [@EquipmentID]");
                    queryString.addInt("@CustomerID", customerID);
                    queryString.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);
                    queryString.addInt("@EquipmentID", this.EquipmentID);
                    // The return value is not checked; the code goes straight on to reading the
                    // result.
                    Connection.ExecuteSQLStringWithRs(queryString, out rs);
                    if (rs.HasMoreRecords())
                    {
                        // Overwrites EquipmentID with the ID from the row, so the later queries
                        // use the stored ID.
                        EquipmentID = rs.NZFieldValueID("EquipmentID");
                        EquipmentNumber = rs.NZFieldValueString("EquipmentNumber");
                        SerialNumber = rs.NZFieldValueString("SerialNumber");
                        CalcLocationID = rs.NZFieldValueInt("CalcLocationID");
                        if (!hideLocationRemarks)
                        {
                            LocationName = rs.NZFieldValueString("LocationRemarks");
                        }
                        else
                        {
                            LocationName = string.Empty;
                        }

                        // The customer's address is used only when the option is off and the
                        // caller set a LocationIDOnCall that differs from the equipment's
                        // location. For example, LocationIDOnCall 5 with CalcLocationID 7 copies
                        // the Cust* columns, while 0 or 7 copies the equipment's own address. On
                        // the customer-address path the contact, decision-maker, email, warranty
                        // and install fields are left at their earlier values.
                        if (showHistoryPlacedEquipmentOrItemOnly == false
                            && LocationIDOnCall != 0
                            && LocationIDOnCall != CalcLocationID)
                        {
                            Address = rs.NZFieldValueString("CustAddress");
                            City = rs.NZFieldValueString("CustCity");
                            State = rs.NZFieldValueString("CustState");
                            Zip = rs.NZFieldValueString("CustZip");
                        }
                        else
                        {
                            Address = rs.NZFieldValueString("Address");
                            City = rs.NZFieldValueString("City");
                            State = rs.NZFieldValueString("State");
                            Zip = rs.NZFieldValueString("Zip");
                            Contact = rs.NZFieldValueString("Contact");
                            ContactPhone = rs.NZFieldValueString("ContactPhone");
                            ContactFax = rs.NZFieldValueString("ContactFax");
                            DecisionMaker = rs.NZFieldValueString("DecisionMaker");
                            DecisionMakerPhone = rs.NZFieldValueString("DecisionMakerPhone");
                            DecisionMakerFax = rs.NZFieldValueString("DecisionMakerFax");
                            Email = rs.NZFieldValueString("Email");
                            ContactEmail = rs.NZFieldValueString("ContactEmail");
                            DecisionEmail = rs.NZFieldValueString("DecisionEmail");
                            WarrantyDate = rs.NZFieldValueDateTime("WarrantyDate");
                            InstallDate = rs.NZFieldValueDateTime("InstallDate");
                        }

                        CustomerNumber = rs.NZFieldValueString("CustomerNumber");
                        CustomerName = rs.NZFieldValueString("CustomerName");
                        ItemNumber = rs.NZFieldValueString("Item");
                        Description = rs.NZFieldValueString("Description");
                        IsMetered = rs.NZFieldValueBool("IsMetered");
                        // Marks this instance as equipment so views can tell it from an item
                        // loaded by LoadServiceableItems.
                        this.ElementIsEquipment = true;
                        // Normalises line breaks so the note always uses "\n", whatever the
                        // platform's newline sequence is.
                        PrimaryNote = rs.NZFieldValueString("Note").Replace(System.Environment.NewLine, "\n");
                    }
                    rs.Dispose();
                    // The same SQLString is reused for the contract query, so its text and
                    // parameters must be reset first.
                    queryString.Reset();
                    // Checked again, separately from the entry check: a session that got in with
                    // only the Equipment right gets no contract data, and customerID is refreshed
                    // from this call.
                    if (DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.VendorServices, out customerID, out masterCustomerID, out features))
                    { // get contract info
                        // callID defaults to NO_SERVICE_CALL, so the contract lookup is tied to a
                        // specific call only when the caller passes one.
                        queryString.Append("EXEC einfo_Service_GetServiceContract [@CallID], [@EquipmentID], [@CustomerID], [@IsMasterMode]");
                        queryString.addInt("@CallID", callID);
                        queryString.addInt("@EquipmentID", this.EquipmentID);
                        queryString.addInt("@CustomerID", customerID);
                        queryString.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);
                        Connection.ExecuteSQLStringWithRs(queryString, out rs);
                        // Any error while reading the contract row is swallowed, so the contract
                        // fields keep whatever values they had before, the constructor's empty
                        // strings for a fresh instance.
                        try
                        {
                            ContractID = rs.NZFieldValueID("ContractID");
                            ContractNumber = rs.NZFieldValueString("ContractNumber");
                            ContractStartDate = rs.NZFieldValueDateTime("StartDate");
                            ContractExpDate = rs.NZFieldValueDateTime("ExpDate");
                            ContractContact = rs.NZFieldValueString("Contact");
                            ContractPhone = rs.NZFieldValueString("Phone");
                            ContractFax = rs.NZFieldValueString("Fax");
                            BillCode = rs.NZFieldValueString("BillCode");
                            BillCodeDescription = rs.NZFieldValueString("BillCodeDescription");
                            ContractStatus = rs.NZFieldValueString("ContractStatus");
                        }
                        catch
                        {
                        };
                        rs.Dispose();
                        queryString.Reset();
                    }
                    // Both history loaders append to their lists, so calling Load twice on one
                    // instance leaves duplicate history entries; each runs its own rights checks
                    // and reassigns EquipmentID to the same value.
                    this.GetMeterHistory(this.EquipmentID, false);
                    this.GetServiceHistory(this.EquipmentID, false);
                    rs.Dispose();
                    queryString.Reset();
                }
            }
            catch (ApplicationException)
            {
            };
        }

        /// <summary>
        /// Fills this instance as a serviceable item, provided the session has the Equipment or
        /// VendorServices right. It reads the item row through LoadServiceableItems, then the
        /// item's contract header, then appends the item's service history. ApplicationException is
        /// swallowed, as in Load.
        /// </summary>
        public void LoadItem(int iItemID, string searchText = "")
        {
            try
            {
                int customerID, masterCustomerID, features;
                if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.Equipment, out customerID, out masterCustomerID, out features)
                    && !DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.VendorServices, out customerID, out masterCustomerID, out features))
                {
                    return;
                }

                // Check whether a serviceable item or equipment
                SQLString queryString = new SQLString();

                // Must run before the contract query because it sets ItemID, which that query
                // sends; if no row is found, ItemID keeps its earlier value, 0 on a fresh
                // instance.
                this.LoadServiceableItems(customerID, searchText, iItemID);

                queryString.Append("EXEC einfo_AssetMngmt_GetItemContractHeader [@CustomerID], [@IsMasterMode], [@ItemID], [@CallID]");
                // Always NO_SERVICE_CALL here, so the contract header is never tied to a specific
                // call.
                queryString.addInt("@CallID", Globals.Environment.Constants.NO_SERVICE_CALL);
                queryString.addInt("@ItemID", ItemID);
                queryString.addInt("@CustomerID", customerID);
                queryString.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);
                Connection.ExecuteSQLStringWithRs(queryString, out Results rs);
                // Errors while reading the contract row are swallowed, leaving the contract fields
                // unchanged.
                try
                {
                    ContractID = rs.NZFieldValueID("ContractID");
                    ContractNumber = rs.NZFieldValueString("ContractNumber");
                    ContractStartDate = rs.NZFieldValueDateTime("StartDate");
                    ContractExpDate = rs.NZFieldValueDateTime("ExpDate");
                    ContractContact = rs.NZFieldValueString("Contact");
                    ContractPhone = rs.NZFieldValueString("Phone");
                    ContractFax = rs.NZFieldValueString("Fax");
                    BillCode = rs.NZFieldValueString("BillCode");
                    BillCodeDescription = rs.NZFieldValueString("BillCodeDescription");
                    ContractStatus = rs.NZFieldValueString("ContractStatus");
                }
                catch
                {
                };
                rs.Dispose();
                queryString.Reset();

                // Uses the iItemID argument rather than the ItemID read back from the row.
                this.GetServiceHistoryForItem(iItemID, false);
            }
            catch (ApplicationException)
            {
            };
        }

        /// <summary>
        /// Reads the first serviceable-item row for the customer, search text and item, and copies
        /// it onto this instance. Nothing changes when the query fails or returns no rows, and the
        /// result is not disposed here.
        /// </summary>
        public void LoadServiceableItems(int iCustomerID, string searchText, int iItemID, int LocationID = 0)
        {
            SQLString queryString = new SQLString();
            // Wraps the search in percent signs: "abc" becomes "%abc%", and an empty search
            // becomes "%%".
            searchText = string.Format("%{0}%", searchText);
            queryString.Append("EXEC Web_CustomerServiceableItemDetail " +
                               "[@CustomerID], " +
                               "[@IsMasterMode], " +
                               "[@StatusFilterMode], " +
                               "[@SearchText], " +
                               "[@ItemID], " +
                               "[@LocationID]");
            queryString.addInt("@CustomerID", iCustomerID);
            queryString.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);
            queryString.addString("@StatusFilterMode", "NONE");
            queryString.addString("@SearchText", searchText);
            queryString.addInt("@ItemID", iItemID);
            // LocationID defaults to 0 and is bound with addZNInt, unlike the other integer
            // parameters.
            queryString.addZNInt("@LocationID", LocationID);
            if (Connection.ExecuteSQLStringWithRs(queryString, out Results rs))
            {
                if (rs.HasMoreRecords())
                {
                    ItemID = rs.NZFieldValueInt("ItemID");
                    // Items have no equipment number, so a fixed "---" is stored for display.
                    EquipmentNumber = "---";
                    SerialNumber = rs.NZFieldValueString("SerialNumber");
                    Address = rs.NZFieldValueString("Address");
                    City = rs.NZFieldValueString("City");
                    State = rs.NZFieldValueString("State");
                    Zip = rs.NZFieldValueString("Zip");
                    ItemNumber = rs.NZFieldValueString("Item");
                    Description = rs.NZFieldValueString("Description");
                    CustomerNumber = rs.NZFieldValueString("CustomerNumber");
                    CustomerName = rs.NZFieldValueString("CustomerName");
                    // Also sets ElementIsEquipment false, so a later reader of this instance sees
                    // it as an item, not equipment.
                    this.ItemIsSerialized = rs.NZFieldValueBool("Serialized");
                    this.ElementIsEquipment = false;
                }
            }
        }

        /// <summary>
        /// Returns true and sets iLocationCustomerID to the LocationID of the first row when the
        /// procedure finds a row for iEquipmentID and iContactID. It returns false with 0 on a
        /// missing right, a swallowed ApplicationException, or no row. The query runs only when
        /// this instance's EquipmentID is already positive, even though iEquipmentID is the value
        /// sent.
        /// </summary>
        public bool ContactEquipmentMatch(int iEquipmentID, int iContactID, out int iLocationCustomerID)
        {
            int customerID;
            int masterCustomerID;
            int features;
            bool bResult = false;
            iLocationCustomerID = 0;
            try
            {
                if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.Equipment, out customerID, out masterCustomerID, out features)
                    && !DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.VendorServices, out customerID, out masterCustomerID, out features))
                {
                    return bResult;
                }

                if (this.EquipmentID > 0)
                {
                    SQLString queryString = new SQLString();

                    queryString.Append("EXEC einfo_AssetMngmt_LocationIDForEquipmentIDByContactID [@EquipmentID], [@ContactID]");
                    queryString.addInt("@EquipmentID", iEquipmentID);
                    queryString.addInt("@ContactID", iContactID);
                    Connection.ExecuteSQLStringWithRs(queryString, out Results rs);
                    if (rs.HasMoreRecords())
                    {
                        // Read with FieldValueID rather than the NZ variant that the rest of the
                        // file uses.
                        iLocationCustomerID = rs.FieldValueID("LocationID");
                        bResult = true;
                    }
                    rs.Dispose();
                }
            }
            catch (ApplicationException)
            {
            };
            return bResult;
        }

        /// <summary>
        /// Loads meter history for equipID into MeterReadings and the total row count into
        /// MeterHistoryCount. It returns true in every case, including when the rights check fails
        /// and nothing is loaded, so the return value carries no success information.
        /// </summary>
        public bool GetMeterHistory(int equipID, bool fullHistory)
        {
            this.EquipmentID = equipID;

            int customerID, masterCustomerID, features;
            // Requires both rights: the || returns early when either Equipment or MeterReadings is
            // missing, and customerID and masterCustomerID come from the second check.
            if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.Equipment, out customerID, out masterCustomerID, out features) ||
                !DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.MeterReadings, out customerID, out masterCustomerID, out features))
                return true;

            Results rs;
            SQLString queryString = new SQLString();

            queryString.Reset();
            queryString.Append("EXEC einfo_AssetMngmt_GetMeterHistory_Count [@CustomerID], [@EquipmentID], [@MasterCustomerID]");
            queryString.addInt("@CustomerID", customerID);
            queryString.addInt("@MasterCustomerID", masterCustomerID);
            queryString.addInt("@EquipmentID", this.EquipmentID);
            Connection.ExecuteSQLStringWithRs(queryString, out rs);
            // fullHistory sends 0 instead of 12 as the list size; the count query runs without a
            // size, so MeterHistoryCount can exceed the number of readings loaded.
            int listSize = fullHistory ? 0 : 12;
            // The count procedure's "Rows" column is read without a HasMoreRecords check, and the
            // result is closed through Connection.CloseResults before the query is reused.
            this.MeterHistoryCount = rs.FieldValueInt("Rows");
            Connection.CloseResults(rs);

            queryString.Reset();
            queryString.Append("EXEC einfo_AssetMngmt_GetMeterHistory [@CustomerID], [@EquipmentID], [@MasterCustomerID], [@ListSize]");
            queryString.addInt("@CustomerID", customerID);
            queryString.addInt("@MasterCustomerID", masterCustomerID);
            queryString.addInt("@EquipmentID", this.EquipmentID);
            queryString.addInt("@ListSize", listSize);
            Connection.ExecuteSQLStringWithRs(queryString, out rs);
            // Each row becomes a new MeterReading appended to the list; earlier entries are kept,
            // so repeated calls accumulate readings.
            while (rs.HasMoreRecords())
            {
                MeterReading meterReading = new MeterReading();
                bool estimate;

                meterReading.EquipmentID = this.EquipmentID;
                meterReading.MeterReadingID = rs.NZFieldValueID("MeterReadingID");
                meterReading.MeterType = rs.NZFieldValueString("MeterType");
                meterReading.MeterDescription = rs.NZFieldValueString("Description");
                meterReading.ReadingDate = rs.NZFieldValueDateTime("Date");
                meterReading.ActualReading = rs.NZFieldValueInt("Actual");
                meterReading.DisplayReading = rs.NZFieldValueInt("Display");
                estimate = rs.NZFieldValueBool("IsEstimate");
                // Estimated readings get "~" as a display marker and actual readings get an empty
                // string.
                meterReading.EstimateChar = estimate ? "~" : "";
                this.MeterReadings.Add(meterReading);
                rs.MoveNext();
            }

            rs.Dispose();
            queryString.Reset();
            return true;
        }

        /// <summary>
        /// Returns the number of rows the meter history procedure yields with list size 0, counted
        /// one by one, or 0 when either right is missing. As a side effect it also stores the count
        /// procedure's "Rows" value in MeterHistoryCount and sets EquipmentID to equipID.
        /// </summary>
        public int GetMeterHistoryCount(int equipID)
        {
            this.EquipmentID = equipID;
            int customerID, masterCustomerID, features;
            int count = 0;

            if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.Equipment, out customerID, out masterCustomerID, out features) ||
                !DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.MeterReadings, out customerID, out masterCustomerID, out features))
                return count;

            Results rs;
            SQLString queryString = new SQLString();
            queryString.Reset();
            queryString.Append("EXEC einfo_AssetMngmt_GetMeterHistory_Count [@CustomerID], [@EquipmentID], [@MasterCustomerID]");
            queryString.addInt("@CustomerID", customerID);
            queryString.addInt("@MasterCustomerID", masterCustomerID);
            queryString.addInt("@EquipmentID", this.EquipmentID);
            Connection.ExecuteSQLStringWithRs(queryString, out rs);

            int listSize = 0;

            this.MeterHistoryCount = rs.FieldValueInt("Rows");
            Connection.CloseResults(rs);

            queryString.Reset();
            queryString.Append("EXEC einfo_AssetMngmt_GetMeterHistory [@CustomerID], [@EquipmentID], [@MasterCustomerID], [@ListSize]");
            queryString.addInt("@CustomerID", customerID);
            queryString.addInt("@MasterCustomerID", masterCustomerID);
            queryString.addInt("@EquipmentID", this.EquipmentID);
            queryString.addInt("@ListSize", listSize);
            Connection.ExecuteSQLStringWithRs(queryString, out rs);
            // Rows are only counted; no MeterReading objects are built or added.
            while (rs.HasMoreRecords())
            {
                count++;
                rs.MoveNext();
            }

            rs.Dispose();
            queryString.Reset();
            return count;
        }

        /// <summary>
        /// Appends the item's service calls to ServiceHistory, at most 12 unless fullHistory is
        /// set, in which case it sends 0. It does nothing without the VendorServices right and
        /// returns true either way.
        /// </summary>
        public bool GetServiceHistoryForItem(int iItemID, bool fullHistory)
        {
            int customerID, masterCustomerID, features;
            int listSize = fullHistory ? 0 : 12;
            Results rs;
            SQLString queryString = new SQLString();
            if (DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.VendorServices, out customerID, out masterCustomerID, out features))
            {
                queryString.Append("EXEC einfo_AssetMngmt_GetItemServiceHistory [@CustomerID], [@IsMasterMode], [@ItemID], [@ListSize]");
                queryString.addInt("@CustomerID", customerID);
                queryString.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);
                queryString.addInt("@ItemID", iItemID);
                queryString.addInt("@ListSize", listSize);
                Connection.ExecuteSQLStringWithRs(queryString, out rs);
                while (rs.HasMoreRecords())
                {
                    ServiceCall serviceCall = new ServiceCall();
                    serviceCall.OpenDate = rs.NZFieldValueDateTime("Date");
                    serviceCall.Description = rs.NZFieldValueString("CallDescription");
                    serviceCall.CallType = rs.NZFieldValueString("CallType");
                    serviceCall.CallNumber = rs.NZFieldValueString("CallNumber");
                    serviceCall.CallID = rs.NZFieldValueInt("CallID");
                    this.ServiceHistory.Add(serviceCall);
                    rs.MoveNext();
                }
                rs.Dispose();
            }
            return true;
        }

        /// <summary>
        /// Equipment counterpart of GetServiceHistoryForItem: sets EquipmentID to equipID, then
        /// appends calls from the service history procedure when VendorServices is granted. It
        /// returns true whether or not anything loaded.
        /// </summary>
        public bool GetServiceHistory(int equipID, bool fullHistory)
        {
            this.EquipmentID = equipID;
            int customerID, masterCustomerID, features;
            int listSize = fullHistory ? 0 : 12;
            Results rs;
            SQLString queryString = new SQLString();
            if (DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.VendorServices, out customerID, out masterCustomerID, out features))
            {
                queryString.Append("EXEC einfo_Service_GetServiceHistory [@CustomerID], [@IsMasterMode], [@EquipmentID], [@ListSize]");
                queryString.addInt("@CustomerID", customerID);
                queryString.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);
                queryString.addInt("@EquipmentID", this.EquipmentID);
                queryString.addInt("@ListSize", listSize);
                Connection.ExecuteSQLStringWithRs(queryString, out rs);
                while (rs.HasMoreRecords())
                {
                    ServiceCall serviceCall = new ServiceCall();
                    serviceCall.OpenDate = rs.NZFieldValueDateTime("Date");
                    serviceCall.Description = rs.NZFieldValueString("CallDescription");
                    serviceCall.CallType = rs.NZFieldValueString("CallType");
                    serviceCall.CallNumber = rs.NZFieldValueString("CallNumber");
                    serviceCall.CallID = rs.NZFieldValueInt("CallID");
                    this.ServiceHistory.Add(serviceCall);
                    rs.MoveNext();
                }
                rs.Dispose();
            }
            return true;
        }

        /// <summary>
        /// Counts the rows the service history procedure returns with list size 0. It returns 0
        /// when the VendorServices right is missing, and it changes EquipmentID but not
        /// ServiceHistory.
        /// </summary>
        public int GetServiceHistoryCount(int equipID)
        {
            this.EquipmentID = equipID;
            int customerID, masterCustomerID, features;
            int listSize = 0;
            int count = 0;
            Results rs;
            SQLString queryString = new SQLString();
            if (DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.VendorServices, out customerID, out masterCustomerID, out features))
            {
                queryString.Append("EXEC einfo_Service_GetServiceHistory [@CustomerID], [@IsMasterMode], [@EquipmentID], [@ListSize]");
                queryString.addInt("@CustomerID", customerID);
                queryString.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);
                queryString.addInt("@EquipmentID", this.EquipmentID);
                queryString.addInt("@ListSize", listSize);
                Connection.ExecuteSQLStringWithRs(queryString, out rs);
                while (rs.HasMoreRecords())
                {
                    count++;
                    rs.MoveNext();
                }
                rs.Dispose();
            }
            return count;
        }

        /// <summary>
        /// Posts every reading in MeterReadings as one group for EquipmentID: the group row, one
        /// insert per reading, a history post, then the virtual calculations. It returns false only
        /// when the MeterReadings right is missing; otherwise it returns true, including when
        /// nothing is posted. It changes IsValid and possibly ActualReading on each reading it
        /// posts.
        /// </summary>
        public bool PostMeters()
        {
            int missingMeters = 0;
            int totalMeterCount = 0;
            bool bAllMetersAreMissing = false;
            bool bValidation = true;
            bool bIsAllMetersValid = true;
            bool bHasNegativeSanityMeter = false;
            // Starts as the plain customer UI source and switches to the missing-validation source
            // if any reading carries a positive ValidationStatus.
            int meterSourceID = (int)einfo.Constants.enmMeterSource.CustomerUI;
            int nMeterReadingGroupID = 0;
            // Today's date goes on the group insert; afterwards it is overwritten by each
            // reading's date, so the history post uses the last reading's date.
            DateTime ReadingDateGroup = DateTime.Today;
            
            if (!DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.MeterReadings))
            {
                return false;
            }

            // Single pass that sets the group-level flags before anything is written. For example,
            // three readings where one has ValidationStatus 1 and SeverityType 2 switch the source
            // ID and mark the group invalid. A reading with SeverityType above 0 but
            // ValidationStatus 0 leaves the group valid.
            foreach (MeterReading meterReading in MeterReadings)
            {
                if (meterReading.ValidationStatus == (int)Globals.Environment.Constants.enmIsWithinSanityCheck.IsNegative)
                {
                    bHasNegativeSanityMeter = true;
                }

                if (meterReading.ValidationStatus > 0)
                {
                    meterSourceID = (int)einfo.Constants.enmMeterSource.CustomerUIWithMissingValidation;
                    if (meterReading.SeverityType > 0)
                    {
                        bIsAllMetersValid = false;
                    }
                }

                if (meterReading.IsMissing == true)
                {
                    missingMeters++;
                }

                totalMeterCount++;
            }

            // An empty MeterReadings list gives 0 == 0, so it counts as all missing and nothing is
            // posted.
            if (totalMeterCount == missingMeters)
            {
                bAllMetersAreMissing = true;
            }

            // Nothing at all is written when any reading failed the sanity check as negative or
            // when every reading is missing; one missing reading among valid ones does not stop
            // the post.
            if (bHasNegativeSanityMeter == false && bAllMetersAreMissing == false)
            {
                Command command = new Command();
                command.SetProcedure("MT_MeterReadingGroups_Insert");
                // Output parameter: after ExecuteCommand it holds the new group ID, which every
                // reading insert and the later procedures need.
                command.AddInt("@vi_MeterReadingGroupID", 8, Command.ParameterDirection.Output);
                command.AddInt("@vi_EquipmentID", this.EquipmentID);
                command.AddInt("@vi_MeterSourceID", meterSourceID);
                command.AddDate("@vd_ReadingDate", ReadingDateGroup);
                command.AddString("@vd_OverrideBillingDate", null);
                command.AddString("@vi_ReferenceID", null);
                command.AddString("@vs_Reference", string.Empty);
                command.AddString("@vs_SubReference", string.Empty);
                command.AddInt("@vi_TransactionTypeID", (int)einfo.Constants.enmTransactionType.MeterReceipt);
                command.AddBool("@vb_IsValid", bIsAllMetersValid);
                command.AddBool("@vb_UsedByWarranty", false);
                command.AddString("@vs_UpdatorID", "admin");
                Connection.ExecuteCommand(command);
                nMeterReadingGroupID = command.ParameterInt("@vi_MeterReadingGroupID");

                // Every reading is inserted, including ones flagged IsMissing; only the
                // all-missing case skips posting.
                foreach (MeterReading meterReading in MeterReadings)
                {
                    ReadingDateGroup = meterReading.ReadingDate;
                    // Validity per reading depends only on SeverityType: 0 or below counts as
                    // valid, whatever ValidationStatus is.
                    meterReading.IsValid = (meterReading.SeverityType <= 0);
                    command.SetProcedure("MT_MeterReadings_Insert");
                    // Need to clear, since command object is being reused.
                    command.ClearParameters();
                    // An invalid reading has its actual value replaced with -1 on the object
                    // itself, which routes it to the zero actual below.
                    if (meterReading.IsValid == false)
                    { // just want to make sure so don't fail on the to low exception
                        meterReading.ActualReading = -1;
                    }
                    // Covers both readings forced to -1 above and readings that already held -1;
                    // both send 0 through AddZNDouble instead of a decimal actual.
                    if (meterReading.ActualReading == -1)
                    {
                        command.AddZNDouble("@vd_Actual", 0);
                    }
                    else
                    {
                        command.AddDecimal("@vd_Actual", (decimal)(meterReading.ActualReading));
                    }
                    command.AddInt("@vi_MeterReadingID", 8, Command.ParameterDirection.Output);
                    command.AddInt("@vi_MeterReadingGroupID", nMeterReadingGroupID);
                    command.AddInt("@vi_MeterID", meterReading.MeterID);
                    command.AddDecimal("@vd_Display", (decimal)(meterReading.DisplayReading));
                    command.AddZNInt("@vd_Credits", 0);
                    command.AddString("@vs_Remarks", string.Empty);

                    command.AddBool("@vb_IsValidForBilling", meterReading.IsValid);
                    command.AddBool("@vb_IsEstimate", false);
                    command.AddBool("@vb_IsOverEstimate", false);
                    command.AddString("@vi_OverriddenID", null);
                    command.AddBool("@vb_WasReset", false);
                    command.AddInt("@vb_ResetValue", 0);
                    command.AddBool("@vb_IsRollOver", meterReading.IsRollover);
                    command.AddBool("@vb_IsValid", meterReading.IsValid);
                    command.AddString("@vs_UpdatorID", "admin");
                    command.AddBool("@vb_PostGeneral", true);
                    command.AddBool("@vb_PostToMTMeters", true);
                    command.AddBool("@vb_PostToSCContractDetailMeters", true);

                    Connection.ExecuteCommand(command);
                }

                // Parameters are cleared before each new procedure so values from the last reading
                // insert are not sent along.
                command.ClearParameters();
                // Runs once per group, after all reading inserts, with the date of the last
                // reading in the list.
                command.SetProcedure("MT_MeterReadingGroup_PostToEquipmentHistory");
                command.AddInt("@vi_EquipmentID", this.EquipmentID);
                command.AddInt("@vi_MeterReadingGroupID", nMeterReadingGroupID);
                command.AddDate("@vd_Date", ReadingDateGroup);
                command.AddString("@vs_UserID", "admin");
                command.AddInt("@vi_Mode", 1);
                Connection.ExecuteCommand(command);

                command.ClearParameters();
                // Runs last, on the same group ID; the null string parameters are passed for the
                // procedure's own use and none is read back here.
                command.SetProcedure("MT_CalculateVirtuals");
                command.AddInt("@vi_MeterReadingGroupID", nMeterReadingGroupID);
                command.AddString("@ri_VirtualSeverity", null);
                command.AddString("@rb_VirtualIsValid", null);
                command.AddString("@rb_VirtualWithinSanityCheck", null);
                command.AddString("@ri_VirtualSeverityType", null);
                Connection.ExecuteCommand(command);
            }
            else
            { //negative meter or all meters are missing
            }

            return bValidation;
        }

        /// <summary>
        /// Builds a QR-code label model from the identity fields this instance already holds, so
        /// Load or LoadItem should run first; baseUrl is stored as MobileURL unchanged.
        /// </summary>
        public QRCodeEquipment GetQRCodeModel(string baseUrl)
        {
            QRCodeEquipment model = new QRCodeEquipment()
            {
                EquipmentID = this.EquipmentID,
                EquipmentNumber = this.EquipmentNumber,
                SerialNumber = this.SerialNumber,
                Description = this.Description,
                MobileURL = baseUrl
            };

            return model;
        }

        /// <summary>
        /// Returns true only when the session contact is linked to a company customer and the
        /// session's CustomerID is among the customer IDs in the contact's location list. It
        /// returns false when either query fails or the second finds no row.
        /// </summary>
        public bool GetCompanyCustomerStatus()
        {
            var queryString = new SQLString();
            queryString.Append("EXEC einfo_Contact_Location_List [@ContactID]");
            queryString.addInt("@ContactID", Globals.Environment.Session.ContactID);
            Results rs;
            List<int> CustomerCompanyLocationIDs = new List<int>();

            // Collects the CustomerID column of each row from the contact's location list; on
            // query failure the list stays empty, which makes the final Contains false.
            if (Connection.ExecuteSQLStringWithRs(queryString, out rs))
            {
                while (rs.HasMoreRecords())
                {
                    int LocationID = rs.NZFieldValueInt("CustomerID");
                    CustomerCompanyLocationIDs.Add(LocationID);
                    rs.MoveNext();
                }
            }
            Connection.CloseResults(rs);

            queryString.Reset();
            // A fresh SQLString replaces the reset one, with ContactID taken from DBSession as a
            // string rather than from the session's integer ContactID used above.
            queryString = new SQLString("SELECT CustomerID, ContactID FROM ARCustomerContact WHERE CustomerID IN ( SELECT CustomerID FROM ARCustomers WHERE CompanyCustomer = 1 ) AND ContactID = [@ContactID]");
            queryString.addString("@ContactID", DBSession.Get("ContactID"));
            if (Connection.ExecuteSQLStringWithRs(queryString, out rs))
            {
                if (rs.HasMoreRecords())
                {
                    // The answer depends only on whether a row exists, not on its values; this
                    // path returns before the result is disposed.
                    return CustomerCompanyLocationIDs.Contains(Globals.Environment.Session.CustomerID);
                }
            }
            rs.Dispose();

            return false;
        }

    } // class Equipment

    /// <summary>
    /// List of QR labels plus a printer adjustment unit, from which slider bounds and step are
    /// derived.
    /// </summary>
    public class QRCodeEquipmentList
    {
        public System.Collections.Generic.List<QRCodeEquipment> Equipments { get; set; }
        public string UnitOfMeasure { get; set; }
        /// <summary>
        /// Inches give -1 to 1 in steps of 0.125, which is 16 steps; any other unit gives -25 to 25
        /// in steps of 2.5, which is 20 steps.
        /// </summary>
        public double MinValue => UnitOfMeasure == ResStrings.INCH_ABBREV ? -1 : -25;
        public double MaxValue => UnitOfMeasure == ResStrings.INCH_ABBREV ? 1 : 25;
        public double Step => UnitOfMeasure == ResStrings.INCH_ABBREV ? 0.125 : 2.5;

        /// <summary>
        /// Reads the "PrinterAdjustmentUnits" option. An empty or missing value becomes the inch
        /// label, "in" and "mm" map to the localized abbreviations, and any other value is kept as
        /// is, so it gets the millimetre-style range.
        /// </summary>
        public QRCodeEquipmentList()
        {
            Equipments = new System.Collections.Generic.List<QRCodeEquipment>();
            UnitOfMeasure = Globals.Configuration.GetOption("PrinterAdjustmentUnits");
            if (string.IsNullOrEmpty(UnitOfMeasure))
            {
                UnitOfMeasure = ResStrings.INCH_ABBREV;
            }
            else
            {
                switch (UnitOfMeasure)
                {
                    case "in":
                        UnitOfMeasure = ResStrings.INCH_ABBREV;
                        break;
                    case "mm":
                        UnitOfMeasure = ResStrings.MILLI_ABBREV;
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Plain label data for one piece of equipment, filled by Equipment.GetQRCodeModel.
    /// </summary>
    public class QRCodeEquipment
    {
        public int EquipmentID { get; set; }

        public string EquipmentNumber
        {
            get; set;
        }
        public string SerialNumber
        {
            get; set;
        }
        public string Description
        {
            get; set;
        }
        public string MobileURL
        {
            get; set;
        }

        /// <summary>
        /// Starts each string at "" so a label can render even when a field was never set.
        /// </summary>
        public QRCodeEquipment()
        {
            EquipmentID = 0;
            EquipmentNumber = "";
            SerialNumber = "";
            Description = "";
            MobileURL = "";
        }
    }

    /// <summary>
    /// Item row with a count and a percentage, held in public fields with no logic.
    /// </summary>
    public class EquipmentMixItem
    {
        public int ItemID;
        public string Item = "";
        public string Description = "";
        public int Count;
        public double Percent;
        public bool ElementIsItem;
    } // end of class EquipmentMixItem
}
