// Stand-in for shCCP_core.ElementUrls, the addresses of the Worldpay Element services. Here they are the Element
// part of payments.py, named by the appSetting "ElementURL" (e.g. http://127.0.0.1:55440/element).
using System.Configuration;

namespace shCCP_core
{
	public class ElementUrls
	{
		public ElementUrls()
		{
			string url = ConfigurationManager.AppSettings["ElementURL"] ?? "";
			HostedPaymentsURL = url + "/hosted";
			TransactionURL = url + "/transaction";
			ServiceURL = url + "/services";
		}

		public string HostedPaymentsURL { get; }
		public string TransactionURL { get; }
		/// <summary>The reporting API is at the same address with "reporting" for "services".</summary>
		public string ServiceURL { get; }
	}
}
