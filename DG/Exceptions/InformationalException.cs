using System;

namespace DG.Exceptions
{
	/// <summary>An error meant for the user; its message is a resource key (e.g. EMAIL_ADDRESS_IS_ALREADY_BEING_USED).</summary>
	public class InformationalException : ApplicationException
	{
		public InformationalException(string sMessage) : base(sMessage)
		{
		}
	}
}
