/*
 * Int32 constants 1 through 5 naming sales order item list modes; none is 0.
 */
using System;

namespace DaltaVik.CustomerUI.Models
{
	public struct SalesOrderItemListMode
	{
		public const Int32 New = 1;
		public const Int32 Picked = 2;
		public const Int32 Shipped30 = 3;
		public const Int32 BackOrdered = 4;
		public const Int32 Canceled = 5;
}
}
