/*
 * Int32 constants 0 through 3 naming equipment meter list modes.
 */
using System;

namespace DaltaVik.CustomerUI.Models
{
	public struct EquipmentMeterListMode
	{
		public const Int32 All = 0;
		public const Int32 Due = 1;
		public const Int32 Search = 2;
		public const Int32 Auto = 3;
}
}
