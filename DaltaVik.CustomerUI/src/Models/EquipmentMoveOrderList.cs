/*
 * Lists equipment move orders for the customer returned by the service access check. Load runs one
 * stored procedure with a show-all flag taken from the list mode. Each row maps into an
 * EquipmentMoveOrder that carries only display fields: number, equipment, requestor, date, target
 * and status.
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
    public class EquipmentMoveOrderList
    {
        public List<EquipmentMoveOrder> MoveOrders = new List<EquipmentMoveOrder>();
        public int ListMode;
        public void Load(int listMode = 0, enmRightsFeatures securityRight = enmRightsFeatures.Service)
        {
            int intCustomerID;
            int intMasterCustomerID;
            int intFeatures;

            // On a failed check, MoveOrders is left unchanged.
            if (!DGUtils.SimpleAccessCheck(enmRightsFeatures.Service, out intCustomerID, out intMasterCustomerID, out intFeatures))
                return;

            SQLString strSQL = new SQLString();
            strSQL.Append("EXEC einfo_AssetMngmt_GetEquipmentMove [@RowCount], [@CustomerID], [@ShowAllOrders]");
            strSQL.addInt("@RowCount", 0);
            strSQL.addInt("@CustomerID", intCustomerID);
            // Any listMode other than EquipmentMoveOrderListMode.All sends false.
            strSQL.addBool("@ShowAllOrders", listMode == EquipmentMoveOrderListMode.All);

            Results rs;
            if (Connection.ExecuteSQLStringWithRs(strSQL, out rs))
            {
                while (rs.HasMoreRecords())
                {
                    EquipmentMoveOrder request = new EquipmentMoveOrder();

                    request.ChangeOrderNumber = rs.NZFieldValueString("ChangeOrderNumber");
                    request.EquipmentNumber = rs.NZFieldValueString("EquipmentNumber");
                    request.RequestorName = rs.NZFieldValueString("MovedBy");
                    // MoveDate is wrapped in a new DGDateTime because RequestDate has that type
                    // rather than DateTime.
                    request.RequestDate = new DGUtils.DGDateTime() { Date = rs.NZFieldValueDateTime("MoveDate") };
                    request.TargetLocation = rs.NZFieldValueString("TargetLocation");
                    request.Status = rs.NZFieldValueString("Status");
                    MoveOrders.Add(request);
                    rs.MoveNext();
                }
            }
        }
    }
}
