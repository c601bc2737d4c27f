using System;
using System.Xml.Serialization;

namespace DG.CCP.W
{
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	public class Level2Type	{
		
		private string customerNumberField;
		
		private double taxAmountField;
		
		/// <remarks/>
		public string CustomerNumber
		{
			get
			{
				return customerNumberField;
			}
			set
			{
				customerNumberField = value;
			}
		}
		
		/// <remarks/>
		public double TaxAmount
		{
			get
			{
				return taxAmountField;
			}
			set
			{
				taxAmountField = value;
			}
		}
	}
}
