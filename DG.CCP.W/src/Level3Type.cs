using System;
using System.Xml.Serialization;

namespace DG.CCP.W
{
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	public class Level3Type	{
		
		private Level2Type level2Field;
		
		private double shippingAmountField;
		
		private string destinationZipCodeField;
		
		private string destinationCountryCodeField;
		
		private string vATNumberField;
		
		private double discountAmountField;
		
		private double dutyAmountField;
		
		private double nationalTaxAmountField;
		
		private string vATInvoiceNumberField;
		
		private double vATTaxAmountField;
		
		private double vATTaxRateField;
		
		private Level3LineItemType[] lineItemsField;
		
		/// <remarks/>
		public Level2Type Level2
		{
			get
			{
				return level2Field;
			}
			set
			{
				level2Field = value;
			}
		}
		
		/// <remarks/>
		public double ShippingAmount
		{
			get
			{
				return shippingAmountField;
			}
			set
			{
				shippingAmountField = value;
			}
		}
		
		/// <remarks/>
		public string DestinationZipCode
		{
			get
			{
				return destinationZipCodeField;
			}
			set
			{
				destinationZipCodeField = value;
			}
		}
		
		/// <remarks/>
		public string DestinationCountryCode
		{
			get
			{
				return destinationCountryCodeField;
			}
			set
			{
				destinationCountryCodeField = value;
			}
		}
		
		/// <remarks/>
		public string VATNumber
		{
			get
			{
				return vATNumberField;
			}
			set
			{
				vATNumberField = value;
			}
		}
		
		/// <remarks/>
		public double DiscountAmount
		{
			get
			{
				return discountAmountField;
			}
			set
			{
				discountAmountField = value;
			}
		}
		
		/// <remarks/>
		public double DutyAmount
		{
			get
			{
				return dutyAmountField;
			}
			set
			{
				dutyAmountField = value;
			}
		}
		
		/// <remarks/>
		public double NationalTaxAmount
		{
			get
			{
				return nationalTaxAmountField;
			}
			set
			{
				nationalTaxAmountField = value;
			}
		}
		
		/// <remarks/>
		public string VATInvoiceNumber
		{
			get
			{
				return vATInvoiceNumberField;
			}
			set
			{
				vATInvoiceNumberField = value;
			}
		}
		
		/// <remarks/>
		public double VATTaxAmount
		{
			get
			{
				return vATTaxAmountField;
			}
			set
			{
				vATTaxAmountField = value;
			}
		}
		
		/// <remarks/>
		public double VATTaxRate
		{
			get
			{
				return vATTaxRateField;
			}
			set
			{
				vATTaxRateField = value;
			}
		}
		
		/// <remarks/>
		public Level3LineItemType[] LineItems
		{
			get
			{
				return lineItemsField;
			}
			set
			{
				lineItemsField = value;
			}
		}
	}
}
