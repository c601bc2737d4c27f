using System;
using System.Xml.Serialization;

namespace DG.CCP.W
{
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	public class PaymentType	{
		
		private MerchantType merchantField;
		
		private TransactionBaseType transactionBaseField;
		
		private PersonType customerField;
		
		private PersonType shippingRecipientField;
		
		private Level2Type level2Field;
		
		private Level3Type level3Field;
		
		private RecurringType recurringField;
		
		private VaultStorageType vaultStorageField;
		
		private PostbackType postbackField;
		
		/// <remarks/>
		public MerchantType Merchant
		{
			get
			{
				return merchantField;
			}
			set
			{
				merchantField = value;
			}
		}
		
		/// <remarks/>
		public TransactionBaseType TransactionBase
		{
			get
			{
				return transactionBaseField;
			}
			set
			{
				transactionBaseField = value;
			}
		}
		
		/// <remarks/>
		public PersonType Customer
		{
			get
			{
				return customerField;
			}
			set
			{
				customerField = value;
			}
		}
		
		/// <remarks/>
		public PersonType ShippingRecipient
		{
			get
			{
				return shippingRecipientField;
			}
			set
			{
				shippingRecipientField = value;
			}
		}
		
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
		public Level3Type Level3
		{
			get
			{
				return level3Field;
			}
			set
			{
				level3Field = value;
			}
		}
		
		/// <remarks/>
		public RecurringType Recurring
		{
			get
			{
				return recurringField;
			}
			set
			{
				recurringField = value;
			}
		}
		
		/// <remarks/>
		public VaultStorageType VaultStorage
		{
			get
			{
				return vaultStorageField;
			}
			set
			{
				vaultStorageField = value;
			}
		}
		
		/// <remarks/>
		public PostbackType Postback
		{
			get
			{
				return postbackField;
			}
			set
			{
				postbackField = value;
			}
		}
	}
}
