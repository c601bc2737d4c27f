using System;
using System.Xml.Serialization;

namespace DG.CCP.W
{
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
	[System.SerializableAttribute()]
	public enum BatchPaymentType {
		
		/// <remarks/>
		CREDITCARD,
		
		/// <remarks/>
		PURCHASECARD,
	}
}
