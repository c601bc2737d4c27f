// Stand-in for the Worldpay Element Express transaction API client (shCCP_core.ElementAPI): the types and calls
// that DG.CCP.W uses. Each call goes to payments.py, which keeps the transactions; no card is ever charged.
using payments;

namespace shCCP_core.ElementAPI
{
	public enum BooleanType { Disabled, Enabled }
	public enum CardholderPresentCode { ECommerce, OnFile }
	public enum CardInputCode { ManualKeyed }
	public enum CardPresentCode { Absent, OnFile }
	public enum CVVPresenceCode { NotProvided }
	public enum DDAAccountType { Checking, Savings }
	public enum MarketCode { Retail, ECommerce }
	public enum MotoECICode { NonAuthenticatedSecureECommerce, Unknown }
	public enum PaymentAccountType { CreditDebitCard }
	public enum ReversalType { LinkParentTransaction }
	public enum TerminalCapabilityCode { ElectronicCapable }
	public enum TerminalEnvironmentCode { ECommerce, Limited }
	public enum TerminalType { ECommerce }
	public enum TransactionSetupMethod { CreateAccount, GetTransactionID }

	public class Credentials
	{
		public string AccountID { get; set; }
		public string AccountToken { get; set; }
		public string AcceptorID { get; set; }
	}

	public class Application
	{
		public string ApplicationID { get; set; }
		public string ApplicationName { get; set; }
		public string ApplicationVersion { get; set; }
	}

	public class Terminal
	{
		public string TerminalID { get; set; }
		public CardholderPresentCode CardholderPresentCode { get; set; }
		public CardInputCode CardInputCode { get; set; }
		public TerminalCapabilityCode TerminalCapabilityCode { get; set; }
		public TerminalEnvironmentCode TerminalEnvironmentCode { get; set; }
		public CardPresentCode CardPresentCode { get; set; }
		public MotoECICode MotoECICode { get; set; }
		public CVVPresenceCode CVVPresenceCode { get; set; }
		public TerminalType TerminalType { get; set; }
	}

	public class Transaction
	{
		public MarketCode MarketCode { get; set; }
		public string TransactionAmount { get; set; }
		public string ReferenceNumber { get; set; }
		public string TicketNumber { get; set; }
		public BooleanType RecurringFlag { get; set; }
		public BooleanType DuplicateCheckDisableFlag { get; set; }
		public string TransactionID { get; set; }
		public ReversalType ReversalType { get; set; }
		public string ApprovalNumber { get; set; }
	}

	public class TransactionSetup
	{
		public TransactionSetupMethod TransactionSetupMethod { get; set; }
		public BooleanType CVVRequired { get; set; }
		public BooleanType Embedded { get; set; }
		public string ReturnURL { get; set; }
		public string TransactionSetupID { get; set; }
		public string ValidationCode { get; set; }
	}

	public class Address
	{
		public string BillingName { get; set; }
		public string BillingAddress1 { get; set; }
		public string BillingAddress2 { get; set; }
		public string BillingCity { get; set; }
		public string BillingState { get; set; }
		public string BillingZipcode { get; set; }
		public string BillingPhone { get; set; }
	}

	public class PaymentAccount
	{
		public string PaymentAccountID { get; set; }
		public PaymentAccountType PaymentAccountType { get; set; }
		public string PaymentAccountReferenceNumber { get; set; }
	}

	public class ExtendedParameters
	{
		public string Key { get; set; }
		public object Value { get; set; }
	}

	/// <summary>
	/// Card has no members in this stub, unlike Element Express, whose Card carries card number,
	/// expiry and track data, so a Card argument adds no field to any post.
	/// </summary>
	public class Card { }

	/// <summary>
	/// Only the account type is here; Element Express's DemandDepositAccount also carries the
	/// account and routing numbers, which this stub never posts.
	/// </summary>
	public class DemandDepositAccount
	{
		public DDAAccountType DDAAccountType { get; set; }
	}

	/// <summary>
	/// Identification is empty in this stub, unlike Element Express, whose Identification holds the
	/// check writer's identity details, so it adds no field to a CheckSale post.
	/// </summary>
	public class Identification { }

	/// <summary>
	/// This has fewer members than Element Express's Response; reply fields naming a property
	/// missing here are dropped by Client.Set.
	/// </summary>
	public class Response
	{
		public string ExpressResponseCode { get; set; }
		public string ExpressResponseMessage { get; set; }
		public Transaction Transaction { get; set; }
		public TransactionSetup TransactionSetup { get; set; }
	}

	public class Express
	{
		public string Url { get; set; }

		public Response TransactionSetup(Credentials credentials, Application application, Terminal terminal, Transaction transaction, TransactionSetup transactionSetup, Address address, PaymentAccount paymentAccount, ExtendedParameters[] extendedParameters)
		{
			return Client.Call<Response>(Url, "TransactionSetup", credentials, application, terminal, transaction, transactionSetup, address, paymentAccount, extendedParameters);
		}

		public Response CreditCardSale(Credentials credentials, Application application, Terminal terminal, Card card, Transaction transaction, Address address, ExtendedParameters[] extendedParameters)
		{
			return Client.Call<Response>(Url, "CreditCardSale", credentials, application, terminal, card, transaction, address, extendedParameters);
		}

		public Response CheckSale(Credentials credentials, Application application, Terminal terminal, DemandDepositAccount demandDepositAccount, Transaction transaction, Identification identification, Address address, ExtendedParameters[] extendedParameters)
		{
			return Client.Call<Response>(Url, "CheckSale", credentials, application, terminal, demandDepositAccount, transaction, identification, address, extendedParameters);
		}

		public Response CreditCardAuthorization(Credentials credentials, Application application, Terminal terminal, Card card, Transaction transaction, Address address, ExtendedParameters[] extendedParameters)
		{
			return Client.Call<Response>(Url, "CreditCardAuthorization", credentials, application, terminal, card, transaction, address, extendedParameters);
		}

		public Response CreditCardAuthorizationCompletion(Credentials credentials, Application application, Terminal terminal, Transaction transaction, ExtendedParameters[] extendedParameters)
		{
			return Client.Call<Response>(Url, "CreditCardAuthorizationCompletion", credentials, application, terminal, transaction, extendedParameters);
		}

		public Response CreditCardReturn(Credentials credentials, Application application, Terminal terminal, Transaction transaction, ExtendedParameters[] extendedParameters)
		{
			return Client.Call<Response>(Url, "CreditCardReturn", credentials, application, terminal, transaction, extendedParameters);
		}

		public Response CreditCardCredit(Credentials credentials, Application application, Terminal terminal, Card card, Transaction transaction, ExtendedParameters[] extendedParameters)
		{
			return Client.Call<Response>(Url, "CreditCardCredit", credentials, application, terminal, card, transaction, extendedParameters);
		}

		public Response CreditCardReversal(Credentials credentials, Application application, Terminal terminal, Card card, Transaction transaction, ExtendedParameters[] extendedParameters)
		{
			return Client.Call<Response>(Url, "CreditCardReversal", credentials, application, terminal, card, transaction, extendedParameters);
		}

		public Response CheckVoid(Credentials credentials, Application application, Terminal terminal, Transaction transaction, ExtendedParameters[] extendedParameters)
		{
			return Client.Call<Response>(Url, "CheckVoid", credentials, application, terminal, transaction, extendedParameters);
		}

		public Response CheckReturn(Credentials credentials, Application application, Terminal terminal, Transaction transaction, ExtendedParameters[] extendedParameters)
		{
			return Client.Call<Response>(Url, "CheckReturn", credentials, application, terminal, transaction, extendedParameters);
		}

		public Response CheckReversal(Credentials credentials, Application application, Terminal terminal, Transaction transaction, ExtendedParameters[] extendedParameters)
		{
			return Client.Call<Response>(Url, "CheckReversal", credentials, application, terminal, transaction, extendedParameters);
		}
	}
}
