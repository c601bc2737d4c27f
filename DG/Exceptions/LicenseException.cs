using System;

namespace DG.Exceptions
{
	/// <summary>Thrown when the software licence check refuses the application or a feature.</summary>
	public class LicenseException : ApplicationException
	{
		public LicenseException(string sMessage) : base(sMessage)
		{
		}
	}
}
