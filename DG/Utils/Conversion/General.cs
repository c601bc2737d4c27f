using System;
using System.Globalization;

namespace DG.Utils.Conversion
{
	/// <summary>
	/// Flags come from setting text; null, empty and unrecognised text all read as false.
	/// </summary>
	public static class General
	{
		/// <summary>A setting's text as a flag: a non-zero number, "true" or "yes" is true; anything else is false.</summary>
		public static bool ConvertToBool(string sValue)
		{
			if (string.IsNullOrEmpty(sValue))
				return false;

			double dValue;
			// Numbers are tried first with the invariant culture, so "0.0" is false and "2" is
			// true on any server locale.
			if (double.TryParse(sValue, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
				return dValue != 0;

			string s = sValue.Trim().ToLowerInvariant();
			return s == "true" || s == "yes";
		}
	}
}
