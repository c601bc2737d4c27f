/*
 * Two Int32 invoice list modes, numbered from 1 rather than 0.
 */
using System;

namespace DaltaVik.CustomerUI.Models
{
	public struct InvoiceListMode
	{
		public const Int32 All = 1;
		public const Int32 Last30Days = 2;
}
}
