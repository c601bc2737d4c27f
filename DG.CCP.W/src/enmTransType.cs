using System.Xml.Serialization;

namespace DG.CCP.W
{
	/// <remarks/>
	public enum enmTransType {
		// strings in this file must remain in sync with strings in shCCC/shCCCloader.cs.

		/// <remarks/>
		NotSet = 0,
		
		/// <remarks/>
		CreditCardSale = 1,
		
		/// <remarks/>
		CreditCardAuthorization = 2,
		
		/// <remarks/>
		CreditCardReversal = 3,
		
		/// <remarks/>
		CreditCardCredit = 4,
	}
}
