/*
 * Reads database credentials from app settings, decrypting the password, and checks them by
 * opening and closing a connection to the system database. It then opens the configured catalog
 * and stores connection details, version, licensing and currency defaults in session.
 * GetCurrencyDefaults is called by InitConnection while the catalog connection is still open, and
 * its stored procedure runs on that connection. The session helpers wrap reads and writes and
 * abandon the whole session if an access fails. InitLegacyEInfoState and ClearLegacyEInfoState
 * form a pair that opens and closes the legacy page connection.
 */
#region Using
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;

using DG.DB;
using DG.Common.Utils.Encryption;

using System.Security.Principal;
using System.Security.Permissions;

using System.Configuration;
using DaltaVik.CustomerUI.Domain;

using einfo;
using System.Globalization;

#endregion


namespace DaltaVik.CustomerUI.Controllers
{
	[Authorize]
	[HandleError]
	public class DGBaseController : Controller
	{
		internal const string AppName = "eInfoServer";
		internal const string SystemDatabase = "CoSystem";

		#region InitConnection and Session
		public bool InitConnection()
		{
			String sDBUser = "";
			String sDBPassword = "";
			String sDBServer = "";
			String sDBCatalog = "";

			// The password setting is decrypted here, so the empty-value check below applies to
			// the decrypted result, not to the raw setting.
			RijndaelHelper decryptor = new RijndaelHelper("enmParameterType.passwordenc");

			sDBUser = System.Configuration.ConfigurationManager.AppSettings["DatabaseUser"];
			sDBPassword = decryptor.Decrypt(System.Configuration.ConfigurationManager.AppSettings["DatabasePassword"]);
			sDBServer = System.Configuration.ConfigurationManager.AppSettings["DatabaseServer"];
			sDBCatalog = System.Configuration.ConfigurationManager.AppSettings["DatabaseCatalog"];

			if (string.IsNullOrEmpty(sDBServer) || string.IsNullOrEmpty(sDBUser) || string.IsNullOrEmpty(sDBPassword) || string.IsNullOrEmpty(sDBCatalog))
			{
				throw new ApplicationException("DB login information not found, this application is not fully configured.");
			}

			try
			{
				Connection.OpenConnection(sDBServer, DGBaseController.SystemDatabase, sDBUser, sDBPassword, DGBaseController.AppName);
			}
			catch (Exception exp)
			{
				Globals.Environment.WriteErrorComment(exp);
				throw new ApplicationException("Unable to open cosystem database connection.  " + exp.Message);
			}

			// The system database connection is only a credentials check and is closed before the
			// catalog is opened. The catalog connection opened next is left open when the method
			// returns.
			Connection.CloseConnection();

			PutInSession("dbUserID", sDBUser);
			PutInSession("dbPassword", sDBPassword);
			PutInSession("dbServer", sDBServer);

			try
			{
				Connection.OpenConnection(sDBServer, sDBCatalog, sDBUser, sDBPassword, DGBaseController.AppName);
			}
			catch (Exception sqlexp)
			{
				Globals.Environment.WriteErrorComment(sqlexp);
				throw new ApplicationException("Unable to open " + sDBCatalog + " database connection.  " + sqlexp.Message);
			}

			PutInSession("dbDatabase", sDBCatalog);

			// This drops the first two characters of the catalog name, so "ABAcme" becomes "Acme".
			// A one-character catalog passes the empty check above but makes Substring throw.
			PutInSession("Company", sDBCatalog.Substring(2));

			// Each of these guarded values is computed once per session, and later calls reuse the
			// cached value.
			if (!IsKeyInSession("EaVersion"))
			{
				PutInSession("EaVersion", Globals.Environment.GetDBVersion(sDBServer, sDBCatalog, sDBUser, sDBPassword));
			}
			
			if (!IsKeyInSession("DeskTechIsLicensed"))
			{
				PutInSession("DeskTechIsLicensed", Globals.Environment.DeskTechIsLicensed());
			}

			// The Home* keys are written only when multi-currency is enabled. The Current* and
			// Default* keys are written in both cases from the same data.
			if (!IsKeyInSession("MultiCurrencyEnabled"))
			{
				DGCurrencyData currencyData = GetCurrencyDefaults();

				PutInSession("MultiCurrencyEnabled", currencyData.MultiCurrencyEnabled);

				if(currencyData.MultiCurrencyEnabled)
				{
					PutInSession("HomeCurrencyID", currencyData.CurrencyID);
					PutInSession("HomeCurrency", currencyData.Currency);
					PutInSession("HomeCurrencySymbol", currencyData.Symbol);
					PutInSession("HomeCurrencyExchangeRate", currencyData.ExchangeRate);
					PutInSession("HomeCurrencyMinorUnits", currencyData.MinorUnits);
				}

				PutInSession("CurrentCurrencyMinorUnits", currencyData.MinorUnits);
				PutInSession("CurrentCurrencySymbol", currencyData.Symbol);
				PutInSession("CurrentCurrencyID", currencyData.CurrencyID);

				PutInSession("DefaultCurrencyID", currencyData.CurrencyID);
				PutInSession("DefaultCurrency", currencyData.Currency);
				PutInSession("DefaultCurrencySymbol", currencyData.Symbol);
				PutInSession("DefaultCurrencyExchangeRate", currencyData.ExchangeRate);
				PutInSession("DefaultCurrencyMinorUnits", currencyData.MinorUnits);
			}

			return true;
		}

		public static DGCurrencyData GetCurrencyDefaults()
		{
			DGCurrencyData retData = new DGCurrencyData();

			try 
			{
				SQLString sSQL = new SQLString();
				sSQL.Append("EXEC einfo_Profile_CurrencyDefaults");
				sSQL.addString("@UserLanguage", Globals.Environment.Session.UserLanguage);

				Results results;

				// If the procedure returns no result set, the method returns the newly constructed
				// object without filling any fields.
				if (Connection.ExecuteSQLStringWithRs(sSQL, out results)) 
				{
					retData.MultiCurrencyEnabled = results.NZFieldValueBool("MultiCurrencyEnabled");

					if (retData.MultiCurrencyEnabled) {
						retData.Currency = results.NZFieldValueString("DefaultCurrency");
						retData.MinorUnits = results.NZFieldValueInt("DefaultMinorUnits");
						retData.CurrencyID = results.NZFieldValueInt("DefaultCurrencyID");
						retData.ExchangeRate = results.NZFieldValueDouble("DefaultExchangeRate");
						retData.Symbol = results.NZFieldValueString("DefaultCurrencySymbol");
						// IsHomeCurrency is true only for currency ID 1. The fallback branch below
						// never sets it.
						retData.IsHomeCurrency = (retData.CurrencyID == 1);
					}
					else {
						// Determine the language based on what the client sent in the request. Default to Invariant Culture
						string[] userLanguages = System.Web.HttpContext.Current.Request.UserLanguages;
						CultureInfo cultureInfo = CultureInfo.InvariantCulture;
						// Only the first language from the request header is used. A tag such as
						// "de" gives the specific culture de-DE, which yields the currency "EUR"
						// and 2 minor units.
						if (userLanguages != null && userLanguages.Count() > 0)
						{
							try
							{
								cultureInfo = CultureInfo.CreateSpecificCulture(userLanguages[0]);
							}
							catch (CultureNotFoundException)
							{
								cultureInfo = CultureInfo.InvariantCulture;
							}
						}

						// Grab the region information that the LCID represents (the invariant culture has none: the current region's)
						RegionInfo regionInfo = cultureInfo.Equals(CultureInfo.InvariantCulture) ? RegionInfo.CurrentRegion : new RegionInfo(cultureInfo.LCID);

						retData.Currency = regionInfo.ISOCurrencySymbol;
						retData.Symbol = cultureInfo.NumberFormat.CurrencySymbol;
						// Without multi-currency, the currency derived from the culture is treated
						// as the base, so its rate is 1.0.
						retData.ExchangeRate = 1.0;
						retData.MinorUnits = cultureInfo.NumberFormat.CurrencyDecimalDigits;
					}
				}
			}
			catch (Exception ex) 
			{
				// Every failure is rethrown as an ApplicationException, with the original
				// exception kept as the inner exception.
				throw new ApplicationException(ex.Message, ex);
			}

			return retData;
		}

		#endregion

		#region Environment and Legacy System Management

		public void InitLegacyEInfoState()
		{
			// The environment is bound to a fresh Page before the connection opens. Each call
			// should be paired with ClearLegacyEInfoState.
			Globals.Environment.Init(new System.Web.UI.Page());
			Globals.Environment.OpenPageConnection();
		}

		public void ClearLegacyEInfoState()
		{
			Globals.Environment.ClosePageConnection();
		}

		#endregion
		
		#region Session Management for Gateway
		public bool IsKeyInSession(String sKey)
		{
			// A key holding null counts as absent, so storing null makes the key look missing.
			if (base.HttpContext.Session[sKey] == null)
				return false;

			return true;
		}

		public Object GetKeyFromSession(String sKey)
		{

			if (!IsKeyInSession(sKey))
				return null;

			return GetFromSession(sKey);
		}

		/// <summary>
		/// Any failure here abandons the entire session and returns null. Through
		/// GetKeyFromSession, missing keys are filtered out first, so in that path only a failed
		/// read triggers the abandon.
		/// </summary>
		private Object GetFromSession(String sKey)
		{
			try
			{
				Object o = base.HttpContext.Session[sKey];
				if (o != null)
					return o;
				else
					throw new ApplicationException("Requested value is not in session.");
			}
			catch
			{
				base.HttpContext.Session.Abandon();
				return null;
			}
		}

		public void PutKeyInSession(String sKey, Object oValue)
		{
			PutInSession(sKey, oValue);
		}

		private void PutInSession(String sKey, Object oValue)
		{
			try
			{
				base.HttpContext.Session[sKey] = oValue;
			}
			catch
			{
				// A failed write is swallowed after the session is abandoned, so the caller is
				// never told that the value was not stored.
				base.HttpContext.Session.Abandon();
			}
		}

		#endregion
	}
}
