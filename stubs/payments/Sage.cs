// Stand-in for the Sage (NET1) client library raldaDex_core: SageUrls and the web-service proxies that DG.CCP.W
// calls. The addresses are the Sage part of payments.py, named by the appSetting "SageURL"
// (e.g. http://127.0.0.1:55440/sage); each call goes there and its reply comes back as one row.
using System.Configuration;
using System.Data;
using System.Reflection;
using payments;

namespace raldaDex_core
{
	public class SageUrls
	{
		public SageUrls()
		{
			string url = ConfigurationManager.AppSettings["SageURL"] ?? "";
			VaultURL = url + "/vault";
			HostedPaymentsURL = url + "/hosted";
			CCVaultTransURL = url + "/vaultbankcard";
			ACHVaultTransURL = url + "/vaultcheck";
			TransURL = url + "/transactions";
			ReportingURL = url + "/reporting";
		}

		public string VaultURL { get; }
		/// <summary>Sage Exchange: the hosted payment page (browser form) and its XML requests (Request_v1).</summary>
		public string HostedPaymentsURL { get; }
		public string CCVaultTransURL { get; }
		public string ACHVaultTransURL { get; }
		public string TransURL { get; }
		public string ReportingURL { get; }
	}
}

namespace raldaDex_core.SageVault
{
	public class wsVault
	{
		public string Url { get; set; }

		public bool DELETE_DATA(string merchantId, string merchantKey, string guid)
		{
			DataSet ds = Client.Table(Url, MethodBase.GetCurrentMethod(), merchantId, merchantKey, guid);
			return ds.Tables[0].Rows[0]["SUCCESS"].ToString() == "true";
		}

		public DataSet UPDATE_CREDIT_CARD_EXPIRATION_DATE(string merchantId, string merchantKey, string guid, string expirationDate)
		{
			return Client.Table(Url, MethodBase.GetCurrentMethod(), merchantId, merchantKey, guid, expirationDate);
		}

		public DataSet INSERT_VIRTUAL_CHECK_DATA(string merchantId, string merchantKey, string routingNumber, string accountNumber, string accountType)
		{
			return Client.Table(Url, MethodBase.GetCurrentMethod(), merchantId, merchantKey, routingNumber, accountNumber, accountType);
		}
	}
}

namespace raldaDex_core.SageVaultCCTrans
{
	public class wsVaultBankcard
	{
		public string Url { get; set; }

		public DataSet VAULT_BANKCARD_SALE(string merchantId, string merchantKey, string name, string address, string city, string state, string zip, string country, string email, string guid, string p11, string amount, string p13, string p14, string p15, string phone, string p17, string p18, string p19, string p20, string p21, string p22, string p23)
		{
			// p17 to p23 are accepted but never posted, unlike a generated web-service proxy,
			// which sends every argument; only the first sixteen go out, named after their
			// parameters.
			return Client.Table(Url, MethodBase.GetCurrentMethod(), merchantId, merchantKey, name, address, city, state, zip, country, email, guid, p11, amount, p13, p14, p15, phone);
		}

		public DataSet VAULT_BANKCARD_AUTHONLY(string merchantId, string merchantKey, string name, string address, string city, string state, string zip, string country, string email, string guid, string p11, string amount, string p13, string p14, string p15, string phone, string p17, string p18, string p19, string p20, string p21, string p22, string p23)
		{
			// As in the sale, the last seven arguments are dropped.
			return Client.Table(Url, MethodBase.GetCurrentMethod(), merchantId, merchantKey, name, address, city, state, zip, country, email, guid, p11, amount, p13, p14, p15, phone);
		}

		public DataSet VAULT_BANKCARD_CREDIT(string merchantId, string merchantKey, string name, string address, string city, string state, string zip, string country, string email, string guid, string p11, string amount, string p13, string p14, string p15, string phone, string p17, string p18, string p19, string p20, string p21, string p22, string p23)
		{
			// The last seven arguments are dropped here too.
			return Client.Table(Url, MethodBase.GetCurrentMethod(), merchantId, merchantKey, name, address, city, state, zip, country, email, guid, p11, amount, p13, p14, p15, phone);
		}
	}
}

namespace raldaDex_core.SageVaultACHTrans
{
	public class wsVaultVirtualCheck
	{
		public string Url { get; set; }

		public DataSet VIRTUAL_CHECK_CCD_SALE(string merchantId, string merchantKey, string originatorId, string ein, string firstName, string middleInitial, string lastName, string p8, string address, string city, string state, string zip, string p13, string p14, string guid, string amount, string p17, string p18, string p19, string phone, string p21, string p22, string p23, string p24, string p25, string p26, string p27)
		{
			// Only the first twenty arguments, up to phone, are posted; p21 to p27 are dropped,
			// where a web-service proxy would send all twenty-seven.
			return Client.Table(Url, MethodBase.GetCurrentMethod(), merchantId, merchantKey, originatorId, ein, firstName, middleInitial, lastName, p8, address, city, state, zip, p13, p14, guid, amount, p17, p18, p19, phone);
		}

		public DataSet VIRTUAL_CHECK_CCD_CREDIT(string merchantId, string merchantKey, string originatorId, string ein, string firstName, string middleInitial, string lastName, string p8, string address, string city, string state, string zip, string p13, string p14, string guid, string amount, string p17, string p18, string p19, string phone, string p21, string p22, string p23, string p24, string p25, string p26, string p27)
		{
			// Again p21 to p27 are never posted.
			return Client.Table(Url, MethodBase.GetCurrentMethod(), merchantId, merchantKey, originatorId, ein, firstName, middleInitial, lastName, p8, address, city, state, zip, p13, p14, guid, amount, p17, p18, p19, phone);
		}
	}
}

namespace raldaDex_core.SageTrans
{
	public class TRANSACTION_PROCESSING
	{
		public string Url { get; set; }

		public DataSet BANKCARD_PRIOR_AUTH_SALE(string merchantId, string merchantKey, string amount, string shipping, string tax, string authCode, string reference)
		{
			return Client.Table(Url, MethodBase.GetCurrentMethod(), merchantId, merchantKey, amount, shipping, tax, authCode, reference);
		}

		public DataSet BANKCARD_CREDIT(string merchantId, string merchantKey, string amount, string reference)
		{
			return Client.Table(Url, MethodBase.GetCurrentMethod(), merchantId, merchantKey, amount, reference);
		}

		public DataSet BANKCARD_VOID(string merchantId, string merchantKey, string reference)
		{
			return Client.Table(Url, MethodBase.GetCurrentMethod(), merchantId, merchantKey, reference);
		}

		public DataSet VIRTUAL_CHECK_CREDIT_BY_REFERENCE(string merchantId, string merchantKey, string amount, string reference)
		{
			return Client.Table(Url, MethodBase.GetCurrentMethod(), merchantId, merchantKey, amount, reference);
		}

		public DataSet VIRTUAL_CHECK_VOID(string merchantId, string merchantKey, string reference)
		{
			return Client.Table(Url, MethodBase.GetCurrentMethod(), merchantId, merchantKey, reference);
		}
	}
}

namespace raldaDex_core.SageReporting
{
	public class VTERM_REPORTING
	{
		public string Url { get; set; }

		public DataSet VIEW_BANKCARD_TRANSACTION_DETAIL(string merchantId, string merchantKey, string reference)
		{
			return Client.Table(Url, MethodBase.GetCurrentMethod(), merchantId, merchantKey, reference);
		}

		public DataSet VIEW_VIRTUAL_CHECK_TRANSACTION_DETAIL(string merchantId, string merchantKey, string reference)
		{
			return Client.Table(Url, MethodBase.GetCurrentMethod(), merchantId, merchantKey, reference);
		}
	}
}
