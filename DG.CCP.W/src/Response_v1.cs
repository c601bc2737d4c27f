using System;
using System.Xml.Serialization;

namespace DG.CCP.W
{
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=true)]
	public class Response_v1	{
		
		private PaymentResponseType[] paymentResponsesField;
		
		private BatchResponseType batchResponseField;
		
		private TransactionStatusQueryResponseType[] transactionStatusQueryResponsesField;
		
		private RecurringStatusQueryResponseType[] recurringStatusQueryResponsesField;
		
		private VaultStatusQueryResponseType vaultStatusQueryResponseField;
		
		private VaultResponseType vaultResponseField;
		
		private VaultAccountResponseType vaultAccountResponseField;
		
		private AccountQueryResponseType accountQueryResponseField;
		
		/// <remarks/>
		public PaymentResponseType[] PaymentResponses
		{
			get
			{
				return paymentResponsesField;
			}
			set
			{
				paymentResponsesField = value;
			}
		}
		
		/// <remarks/>
		public BatchResponseType BatchResponse
		{
			get
			{
				return batchResponseField;
			}
			set
			{
				batchResponseField = value;
			}
		}
		
		/// <remarks/>
		public TransactionStatusQueryResponseType[] TransactionStatusQueryResponses
		{
			get
			{
				return transactionStatusQueryResponsesField;
			}
			set
			{
				transactionStatusQueryResponsesField = value;
			}
		}
		
		/// <remarks/>
		public RecurringStatusQueryResponseType[] RecurringStatusQueryResponses
		{
			get
			{
				return recurringStatusQueryResponsesField;
			}
			set
			{
				recurringStatusQueryResponsesField = value;
			}
		}
		
		/// <remarks/>
		public VaultStatusQueryResponseType VaultStatusQueryResponse
		{
			get
			{
				return vaultStatusQueryResponseField;
			}
			set
			{
				vaultStatusQueryResponseField = value;
			}
		}
		
		/// <remarks/>
		public VaultResponseType VaultResponse
		{
			get
			{
				return vaultResponseField;
			}
			set
			{
				vaultResponseField = value;
			}
		}
		
		/// <remarks/>
		public VaultAccountResponseType VaultAccountResponse
		{
			get
			{
				return vaultAccountResponseField;
			}
			set
			{
				vaultAccountResponseField = value;
			}
		}
		
		/// <remarks/>
		public AccountQueryResponseType AccountQueryResponse
		{
			get
			{
				return accountQueryResponseField;
			}
			set
			{
				accountQueryResponseField = value;
			}
		}
	}
}
