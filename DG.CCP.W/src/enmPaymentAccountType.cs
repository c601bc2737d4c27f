using System.Xml.Serialization;

namespace DG.CCP.W
{
	/// <remarks/>
	public enum enmPaymentAccountType {
		// strings in this file must remain in sync with strings in shCCC/shCCCloader.cs.

		/// <remarks/>
		CreditCard = 1,
		
		/// <remarks/>
		Checking,
		
		/// <remarks/>
		Savings,
	}
}
