// Stand-in for the Worldpay Element Express reporting API client (shCCP_core.ElementReportingAPI): the transaction
// query that DG.CCP.W uses. The call goes to payments.py, which finds the transactions it kept.
using payments;

namespace shCCP_core.ElementReportingAPI
{
	public class Credentials : ElementAPI.Credentials { }

	public class Application : ElementAPI.Application { }

	public class Parameters
	{
		public string TransactionID { get; set; }
		public string TransactionDateTimeBegin { get; set; }
		public string TransactionDateTimeEnd { get; set; }
	}

	public class ExtendedParameters { }

	public class Response
	{
		public string ExpressResponseCode { get; set; }
		public string ExpressResponseMessage { get; set; }
		public string ReportingID { get; set; }
		public string ReportingData { get; set; }
	}

	public class Express
	{
		public string Url { get; set; }

		public Response TransactionQuery(Credentials credentials, Application application, Parameters parameters, ExtendedParameters[] extendedParameters)
		{
			return Client.Call<Response>(Url, "TransactionQuery", credentials, application, parameters, extendedParameters);
		}
	}
}
