using System;
using System.Xml.Serialization;

namespace DG.CCP.W
{
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	public class Level3LineItemType	{
		
		private string commodityCodeField;
		
		private string descriptionField;
		
		private string productCodeField;
		
		private int quantityField;
		
		private string unitOfMeasureField;
		
		private double unitCostField;
		
		private double taxAmountField;
		
		private double taxRateField;
		
		private double discountAmountField;
		
		private string alternateTaxIdentifierField;
		
		private string taxTypeAppliedField;
		
		private string discountIndicatorField;
		
		private string netGrossIndicatorField;
		
		private double extendedItemAmountField;
		
		private string debitCreditIndicatorField;
		
		/// <remarks/>
		public string CommodityCode
		{
			get
			{
				return commodityCodeField;
			}
			set
			{
				commodityCodeField = value;
			}
		}
		
		/// <remarks/>
		public string Description
		{
			get
			{
				return descriptionField;
			}
			set
			{
				descriptionField = value;
			}
		}
		
		/// <remarks/>
		public string ProductCode
		{
			get
			{
				return productCodeField;
			}
			set
			{
				productCodeField = value;
			}
		}
		
		/// <remarks/>
		public int Quantity
		{
			get
			{
				return quantityField;
			}
			set
			{
				quantityField = value;
			}
		}
		
		/// <remarks/>
		public string UnitOfMeasure
		{
			get
			{
				return unitOfMeasureField;
			}
			set
			{
				unitOfMeasureField = value;
			}
		}
		
		/// <remarks/>
		public double UnitCost
		{
			get
			{
				return unitCostField;
			}
			set
			{
				unitCostField = value;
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
		
		/// <remarks/>
		public double TaxRate
		{
			get
			{
				return taxRateField;
			}
			set
			{
				taxRateField = value;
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
		public string AlternateTaxIdentifier
		{
			get
			{
				return alternateTaxIdentifierField;
			}
			set
			{
				alternateTaxIdentifierField = value;
			}
		}
		
		/// <remarks/>
		public string TaxTypeApplied
		{
			get
			{
				return taxTypeAppliedField;
			}
			set
			{
				taxTypeAppliedField = value;
			}
		}
		
		/// <remarks/>
		public string DiscountIndicator
		{
			get
			{
				return discountIndicatorField;
			}
			set
			{
				discountIndicatorField = value;
			}
		}
		
		/// <remarks/>
		public string NetGrossIndicator
		{
			get
			{
				return netGrossIndicatorField;
			}
			set
			{
				netGrossIndicatorField = value;
			}
		}
		
		/// <remarks/>
		public double ExtendedItemAmount
		{
			get
			{
				return extendedItemAmountField;
			}
			set
			{
				extendedItemAmountField = value;
			}
		}
		
		/// <remarks/>
		public string DebitCreditIndicator
		{
			get
			{
				return debitCreditIndicatorField;
			}
			set
			{
				debitCreditIndicatorField = value;
			}
		}
	}
}
