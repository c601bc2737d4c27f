using System;

namespace DG.Exceptions
{
	public static class Utils
	{
		/// <summary>The exception to throw again after a catch: the same one, so callers still catch it by its type.</summary>
		public static Exception ReissuedException(Exception ex)
		{
			return ex;
		}
	}
}
