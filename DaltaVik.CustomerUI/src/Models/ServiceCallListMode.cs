/*
 * Int32 constants 1 through 7 naming service call list modes, from Pending to History, with none
 * at 0.
 */
using System;

namespace DaltaVik.CustomerUI.Models
{
	public struct ServiceCallListMode
	{
		public const Int32 Pending = 1;
		public const Int32 Scheduled = 2;
		public const Int32 Dispatched = 3;
		public const Int32 OnHold = 4;
		public const Int32 Cleared = 5;
		public const Int32 Invoiced = 6;
		public const Int32 History = 7;
}
}
