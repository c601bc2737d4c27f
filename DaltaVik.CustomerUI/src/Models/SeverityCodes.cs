/*
 * Int32 severity levels 0 to 3; the user management error redirects send Warning (2).
 */
using System;

namespace DaltaVik.CustomerUI.Models
{
	public struct SeverityCodes
	{
		public const Int32 Info = 0;
		public const Int32 OK = 1;
		public const Int32 Warning = 2;
		public const Int32 Critical = 3;
}
}
