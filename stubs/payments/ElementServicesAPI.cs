// Stand-in for the Worldpay Element Express services (vault) API client (shCCP_core.ElementServicesAPI): the types
// and calls that DG.CCP.W uses. Each call goes to payments.py, which keeps the payment accounts.
using payments;

namespace shCCP_core.ElementServicesAPI
{
	public enum PaymentAccountType { CreditDebitCard, Checking, Savings }

	public class Credentials : ElementAPI.Credentials { }

	public class Application : ElementAPI.Application { }

	public class Address : ElementAPI.Address { }

	public class PaymentAccount
	{
		public string PaymentAccountID { get; set; }
		public PaymentAccountType PaymentAccountType { get; set; }
		public string PaymentAccountReferenceNumber { get; set; }
	}

	public class PaymentAccountParameters
	{
		public string PaymentAccountID { get; set; }
	}

	/// <summary>
	/// This Card lacks the card number that the services API's Card carries, so only expiry and
	/// cardholder name are posted.
	/// </summary>
	public class Card
	{
		public string ExpirationMonth { get; set; }
		public string ExpirationYear { get; set; }
		public string CardholderName { get; set; }
	}

	public class DemandDepositAccount
	{
		public string AccountNumber { get; set; }
		public string RoutingNumber { get; set; }
	}

	/// <summary>
	/// This is empty here, unlike the services API's Key/Value ExtendedParameters, so an array of
	/// them adds no field to the post.
	/// </summary>
	public class ExtendedParameters { }

	public class Response
	{
		public string ExpressResponseCode { get; set; }
		public string ExpressResponseMessage { get; set; }
		public string ServicesID { get; set; }
		public string QueryData { get; set; }
		public PaymentAccount PaymentAccount { get; set; }
	}

	public class Express
	{
		public string Url { get; set; }

		public Response PaymentAccountQuery(Credentials credentials, Application application, PaymentAccountParameters paymentAccountParameters, ExtendedParameters[] extendedParameters)
		{
			return Client.Call<Response>(Url, "PaymentAccountQuery", credentials, application, paymentAccountParameters, extendedParameters);
		}

		public Response PaymentAccountCreate(Credentials credentials, Application application, PaymentAccount paymentAccount, Card card, DemandDepositAccount demandDepositAccount, Address address, ExtendedParameters[] extendedParameters)
		{
			return Client.Call<Response>(Url, "PaymentAccountCreate", credentials, application, paymentAccount, card, demandDepositAccount, address, extendedParameters);
		}

		public Response PaymentAccountUpdate(Credentials credentials, Application application, PaymentAccount paymentAccount, Card card, DemandDepositAccount demandDepositAccount, Address address, ExtendedParameters[] extendedParameters)
		{
			return Client.Call<Response>(Url, "PaymentAccountUpdate", credentials, application, paymentAccount, card, demandDepositAccount, address, extendedParameters);
		}

		public Response PaymentAccountDelete(Credentials credentials, Application application, PaymentAccount paymentAccount, ExtendedParameters[] extendedParameters)
		{
			return Client.Call<Response>(Url, "PaymentAccountDelete", credentials, application, paymentAccount, extendedParameters);
		}
	}
}
