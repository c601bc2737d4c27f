using System.Xml.Serialization;

namespace DG.CCP.W
{
	/// <remarks/>
	public enum enmChargeAccountType {
		// strings in this file must remain in sync with strings in shCCC/shCCCloader.cs.

		/// <remarks/>
		NOTSET,

		/// <remarks/>
		MASTERCARD,
		
		/// <remarks/>
		VISA,
		
		/// <remarks/>
		AMERICANEXPRESS,
		
		/// <remarks/>
		DISCOVER,

		/// <remarks/>
		DINERSCLUB,

		/// <remarks/>
		CHECKING,

		/// <remarks/>
		SAVINGS,

		/// <remarks/>
		JCB = -1,
	}
}
