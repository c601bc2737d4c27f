using System;
using System.Globalization;

namespace DG.DB.Utils
{
	public static class Basic
	{
		/// <summary>The id that stands for "no row"; addID/AddID send it as NULL.</summary>
		public const int IDNull = 0;

		public static string GetSQLDateString(DateTime dt)
		{
			return dt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
		}
	}
}
