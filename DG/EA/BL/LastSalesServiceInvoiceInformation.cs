using System;
using DG.DB;

namespace DG.EA.BL
{
	/// <summary>The last sale or service invoice of an item for a customer's equipment, and the yield warning it gives.</summary>
	public class LastSalesServiceInvoiceInformation
	{
		/// <summary>
		/// Finds the last invoice, up to the date, of an order line of the item for the equipment (without equipment: for the
		/// ship-to) of the customer. When the item's expected yield (days) has not passed since then, WarningMessage says so.
		/// </summary>
		public LastSalesServiceInvoiceInformation(int iCustomerID, int iShipToID, DateTime dtDate, int iItemID, int iEquipmentID)
		{
			WarningMessage = string.Empty;

			SQLString sql = new SQLString();
			sql.Append(@"SELECT i.InvoiceNumber, i.InvoiceDate, it.Item, it.YieldDays
FROM ARInvoices i
	INNER JOIN SOOrders o ON o.SOID = i.SOID
	INNER JOIN SOOrderDetails d ON d.SOID = o.SOID
	INNER JOIN ICItems it ON it.ItemID = d.ItemID
WHERE d.ItemID = [@ItemID] AND i.InvoiceDate <= [@Date] AND o.CustomerID IN ([@CustomerID], [@ShipToID])
	AND ((d.EquipmentID = [@EquipmentID]) OR ([@EquipmentID] = 0 AND o.ShipToID = [@ShipToID]))
ORDER BY i.InvoiceDate DESC, i.InvoiceID DESC");
			sql.addInt("@ItemID", iItemID);
			sql.addDateTime("@Date", dtDate);
			sql.addInt("@CustomerID", iCustomerID);
			sql.addInt("@ShipToID", iShipToID);
			sql.addInt("@EquipmentID", iEquipmentID);

			Results rs;
			if (Connection.ExecuteSQLStringWithRs(sql, out rs) && !rs.FieldValueIsNull("YieldDays"))
			{
				DateTime dtInvoiced = rs.NZFieldValueDateTime("InvoiceDate");
				int iYieldDays = rs.NZFieldValueInt("YieldDays");
				if ((dtDate - dtInvoiced).TotalDays < iYieldDays)
				{
					WarningMessage = string.Format("{0} was last invoiced on {1:d} (invoice {2}); it is expected to last {3} days.",
						rs.NZFieldValueString("Item"), dtInvoiced, rs.NZFieldValueString("InvoiceNumber"), iYieldDays);
				}
			}
		}

		public string WarningMessage { get; private set; }
	}
}
