/*
 * Builds a customer's equipment mix once an access check for the service feature passes. Two
 * stored procedures run, one for equipment and one for serviceable items, and every returned row
 * becomes an EquipmentMixItem in one shared list. The counts from both result sets add up to a
 * single total, so each item's Percent is its share of equipment and serviceable items together.
 * The list is then re-sorted by count, largest first.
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

    public class EquipmentMix
    {
        /// <summary>
        /// Load appends rows from both procedures here and then replaces the field with a sorted
        /// copy, so a reference taken before Load ends still points at the unsorted list.
        /// </summary>
        public List<EquipmentMixItem> Equipments = new List<EquipmentMixItem>();

        public void Load()
                {
                    int intCustomerID;
                    int intMasterCustomerID;
                    int intFeatures;

                    // Without the service right, Load returns with the list untouched and no query
                    // runs.
                    if (!DGUtils.SimpleAccessCheck(enmRightsFeatures.Service, out intCustomerID, out intMasterCustomerID, out intFeatures))
                        return;

                    Results rs;
                    SQLString strSQL = new SQLString();
                    strSQL.Append("EXEC einfo_AssetMngmt_GetEquipmentMix [@CustomerID], [@IsMasterMode]");
                    strSQL.addInt("@CustomerID", intCustomerID);
                    strSQL.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);

                    int totalItems = 0;
                    if (Connection.ExecuteSQLStringWithRs(strSQL, out rs))
                    {
                        while (rs.HasMoreRecords())
                        {
                            EquipmentMixItem item = new EquipmentMixItem();
                            item.ItemID = rs.NZFieldValueID("ItemID");
                            item.Item = rs.NZFieldValueString("Item");
                            item.Description = rs.NZFieldValueString("Description");

                            item.Count = rs.NZFieldValueInt("Count");
                            totalItems += item.Count;
                            Equipments.Add(item);

                            rs.MoveNext();
                        }
                    }

                    // The builder is reset and reused, and both parameters are added again for the
                    // second procedure.
                    strSQL.Reset();
                    strSQL.Append("EXEC einfo_AssetMngmt_GetServiceableItemMix [@CustomerID], [@IsMasterMode]");
                    strSQL.addInt("@CustomerID", intCustomerID);
                    strSQL.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);
                    if (Connection.ExecuteSQLStringWithRs(strSQL, out rs))
                    {
                        while (rs.HasMoreRecords())
                        {
                            EquipmentMixItem item = new EquipmentMixItem();
                            item.ItemID = rs.NZFieldValueID("ItemID");
                            item.Item = rs.NZFieldValueString("Item");
                            item.Description = rs.NZFieldValueString("Description");

                            item.Count = rs.NZFieldValueInt("Count");
                            // Marks rows from the second procedure so they can be told apart from
                            // equipment rows in the same list.
                            item.ElementIsItem = true;
                            totalItems += item.Count;
                            Equipments.Add(item);

                            rs.MoveNext();
                        }
                    }

                    foreach (EquipmentMixItem equipmentMixItem in Equipments)
                    {
                        // Integer division truncates. With counts 1 and 2, the total is 3, so the
                        // items get 33 and 66, and the percentages can sum to less than 100.
                        equipmentMixItem.Percent = (equipmentMixItem.Count * 100) / totalItems;
                    }

                    // Sorting runs after the percentages are set, so the order does not affect
                    // them. Ties keep their load order because OrderByDescending is stable.
                    Equipments = Equipments.OrderByDescending(o => o.Count).ToList();
                }
    }
}
