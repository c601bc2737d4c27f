/*
 * Models a request to move one piece of equipment to another location. EquipmentLocation is one
 * pick-list entry, and LoadLocations fills Locations for the customer ID returned by the access
 * check. Save sends the chosen target, remarks, requestor, date and note to a stored procedure
 * under a change order ID taken from a counter. EquipmentMoveOrderList also uses this class as a
 * display row, where only the number, equipment, requestor, date, target and status are filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DG.DB;
using DaltaVik.CustomerUI.Models;
using DaltaVik.CustomerUI.Controllers;
using static Globals.Environment.Constants;
using DaltaVik.CustomerUI.Domain;

namespace DaltaVik.CustomerUI.Models
{
    public class EquipmentLocation
    {
        public int LocationID;
        public int CustomerID;
        public string Location = "";
    }

    public class EquipmentMoveOrder
    {
        public EquipmentList Equipment;
        public int EquipmentID { get; set; }
        /// <summary>
        /// Filled by LoadLocations, which appends the procedure's rows on each call.
        /// </summary>
        public List<EquipmentLocation> Locations = new List<EquipmentLocation>();
        public int LocationID { get; set; }
        public string LocationRemarks { get; set; }
        public string RequestorName { get; set; }
        public DGUtils.DGDateTime RequestDate { get; set; }
        public string RequestNote { get; set; }
        public bool DoNotEnforceContractIdentity { get; set; }
        public int ListMode { get; set; }
        public string Status { get; set; }
        public string ChangeOrderNumber { get; set; }
        public string EquipmentNumber { get; set; }
        public string TargetLocation { get; set; }

        public void LoadLocations()
        {
            int intCustomerID;
            int intMasterCustomerID;
            int intFeatures;

            // Without the service right, the method returns and Locations stays as it was.
            if (!DGUtils.SimpleAccessCheck(enmRightsFeatures.Service, out intCustomerID, out intMasterCustomerID, out intFeatures))
                return;

            SQLString strSQL = new SQLString();
            strSQL.Append("EXEC einfo_AssetMngmt_GetEquipmentMoveLocs [@CustomerID]");
            strSQL.addInt("@CustomerID", intCustomerID);

            Results rs;
            if (Connection.ExecuteSQLStringWithRs(strSQL, out rs))
            {
                while (rs.HasMoreRecords())
                {
                    EquipmentLocation location = new EquipmentLocation();
                    location.LocationID = rs.NZFieldValueID("LocationID");
                    location.Location = rs.NZFieldValueString("Location");
                    location.CustomerID = rs.NZFieldValueInt("CustomerID");
                    Locations.Add(location);
                    rs.MoveNext();
                }
            }
        }
        public void Save()
        {
            try
            {
                int intCustomerID;
                int intMasterCustomerID;
                int intFeatures;

                // A failed access check returns before anything is saved, and no exception is
                // raised.
                if (!DGUtils.SimpleAccessCheck(enmRightsFeatures.Service, out intCustomerID, out intMasterCustomerID, out intFeatures))
                    return;

                Command cmd = new Command();
                cmd.SetProcedure("Web_InsertMoveOrder");

                // The change order ID comes from the SHChangeOrders counter before the procedure
                // runs and is passed in as a parameter.
                int iChangeOrderID = Globals.Environment.CoreDBUtils.GetCounter("SHChangeOrders", "ChangeOrderID");
                cmd.AddID("ChangeOrderID", iChangeOrderID);
                cmd.AddInt("@CustomerID", intCustomerID);
                cmd.AddInt("@EquipmentID", EquipmentID);
                cmd.AddInt("@TargetLocationID", LocationID);
                cmd.AddString("@TargetRemarks", LocationRemarks);
                cmd.AddString("@MovedBy", RequestorName);
                // Only the date part is sent, as a short date string in the current thread
                // culture, so the same date can be written differently under different cultures.
                cmd.AddString("@MoveDate", RequestDate.Date.ToShortDateString());
                // A null or empty note is sent as an empty string.
                cmd.AddString("@MoveNotes", String.IsNullOrEmpty(RequestNote) ? "" : RequestNote);
                Connection.ExecuteCommand(cmd);
            }
            catch (Exception ex)
            {
                // Any failure, including one from the access check or the counter, is rethrown as
                // ApplicationException with the same message and the original as inner exception.
                throw new ApplicationException(ex.Message, ex);
            }
        }
    }
}
