/*
 * Two Int32 constants, 0 and 1, naming equipment move order list modes.
 */
using System;

namespace DaltaVik.CustomerUI.Models
{
	public struct EquipmentMoveOrderListMode
	{
		public const Int32 All = 0;
		public const Int32 Open = 1;
}
}
