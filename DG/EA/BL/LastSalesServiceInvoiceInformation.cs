using System;

namespace DG.EA.BL
{
	/// <summary>The last sale or service invoice of an item for a customer's equipment, and the yield warning it gives.</summary>
	public class LastSalesServiceInvoiceInformation
	{
		public LastSalesServiceInvoiceInformation(int iCustomerID, int iShipToID, DateTime dtDate, int iItemID, int iEquipmentID)
		{
			WarningMessage = string.Empty;
		}

		public string WarningMessage { get; private set; }
	}
}
