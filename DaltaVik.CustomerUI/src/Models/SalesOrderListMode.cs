/*
 * Int32 constants 1 through 6 for sales order list modes; values 1 and 4 to 6 concern quotes.
 */
using System;

namespace DaltaVik.CustomerUI.Models
{
	public struct SalesOrderListMode
	{
		public const Int32 QuotesNew = 1;
		public const Int32 Recent30 = 2;
		public const Int32 All = 3;
		public const Int32 QuotesAll = 4;
		public const Int32 QuotesLast30Days = 5;
		public const Int32 QuotesSearch = 6;
}
}
