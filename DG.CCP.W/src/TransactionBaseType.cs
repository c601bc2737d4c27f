using System;
using System.Xml.Serialization;

namespace DG.CCP.W
{
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	public class TransactionBaseType	{
		
		private string transactionIDField;
		
		private string transactionTypeField;
		
		private string reference1Field;
		
		private string reference2Field;
		
		private double amountField;
		
		private string authCodeField;
		
		private string vANReferenceField;
		
		/// <remarks/>
		public string TransactionID
		{
			get
			{
				return transactionIDField;
			}
			set
			{
				transactionIDField = value;
			}
		}
		
		/// <remarks/>
		public string TransactionType
		{
			get
			{
				return transactionTypeField;
			}
			set
			{
				transactionTypeField = value;
			}
		}
		
		/// <remarks/>
		public string Reference1
		{
			get
			{
				return reference1Field;
			}
			set
			{
				reference1Field = value;
			}
		}
		
		/// <remarks/>
		public string Reference2
		{
			get
			{
				return reference2Field;
			}
			set
			{
				reference2Field = value;
			}
		}
		
		/// <remarks/>
		public double Amount
		{
			get
			{
				return amountField;
			}
			set
			{
				amountField = value;
			}
		}
		
		/// <remarks/>
		public string AuthCode
		{
			get
			{
				return authCodeField;
			}
			set
			{
				authCodeField = value;
			}
		}
		
		/// <remarks/>
		public string VANReference
		{
			get
			{
				return vANReferenceField;
			}
			set
			{
				vANReferenceField = value;
			}
		}
	}
}
