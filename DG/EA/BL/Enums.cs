namespace DG.EA.BL
{
	public static class Enums
	{
		/// <summary>What an item list is selected by (the portal's ItemList.Mode values).</summary>
		public enum enItemSelectOption
		{
			ItemSelectAll = 1,
			ItemSelectCatagory = 2,
			ItemSelectEquipmentType = 3,
			ItemSelectOrderHistory = 4
		}
	}
}
