/*
 * Int32 constants 0 through 4 naming equipment list modes, kept as plain integers.
 */
using System;

namespace DaltaVik.CustomerUI.Models
{
	public struct EquipmentListMode
	{
		public const Int32 All = 0;
		public const Int32 OnContract = 1;
		public const Int32 OffContract = 2;
		public const Int32 Search = 3;
		public const Int32 MixItems = 4;
}
}
