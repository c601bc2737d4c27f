using System;
using System.Collections.Specialized;
using System.Reflection;
using System.Web;
using System.Web.Configuration;
using DG.DB;
using Tests.Einfo;
using Xunit;

namespace Tests.Site
{
	/// <summary>
	/// Rows for the site's tests, written and read inside the site's domain (SiteHost.Call; see SiteLast for why not
	/// in the tests' own domain). Each call is a request of its own, past the licence check (Portal.Begin).
	/// </summary>
	public static class SiteData
	{
		public static int ContactWithLogin(string sLogin, string sPassword)
		{
			// 255 is the same Features value SignedIn uses by default.
			return Run(() => Portal.ContactWithLogin(Portal.Customer("Acme Copiers"), 255, sLogin, sPassword));
		}

		/// <summary>A new customer, and a contact with the web rights (Features) on it and a login; gives {CustomerID, ContactID}.</summary>
		public static int[] CustomerWithContact(string sLogin, string sPassword, int iFeatures)
		{
			return Run(() =>
			{
				int iCustomerID = Portal.Customer("Acme Copiers");
				return new[] { iCustomerID, Portal.ContactWithLogin(iCustomerID, iFeatures, sLogin, sPassword) };
			});
		}

		/// <summary>Forgets the settings and registry values the site keeps in memory (a test changed the registry under it).</summary>
		public static string ClearSettingCache()
		{
			return Run(() =>
			{
				Globals.Configuration.SettingCacheClear();
				// The registry values are held under this application key; removing it makes the
				// next read go back to the database.
				HttpContext.Current.Application.Remove("_m_regValuesCache");
				return "";
			});
		}

		/// <summary>Sets an e-info option as the running site reads it (its cache and the registry); gives the value it had.</summary>
		public static string Option(string sName, string sValue)
		{
			return Run(() =>
			{
				string sOld = Globals.Configuration.GetOption(sName);
				Globals.Configuration.SetOption(sName, sValue, false);
				return sOld;
			});
		}

		public static string Sql(string sSQL)
		{
			// Convert.ToString gives "" when the query returns null.
			return Run(() => Convert.ToString(Portal.Sql(sSQL)));
		}

		/// <summary>Changes a Web.config setting as the running site reads it for a path; gives the value it had.</summary>
		public static string SetAppSetting(string sPath, string sKey, string sValue)
		{
			NameValueCollection settings = (NameValueCollection)WebConfigurationManager.GetSection("appSettings", sPath);
			// The appSettings collection is read-only; clearing the flag lets the in-memory value
			// change. Web.config on disk stays as it is.
			typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(settings, false);
			string sOld = settings[sKey];
			settings[sKey] = sValue;
			return sOld;
		}

		/// <summary>Sets the culture the site's requests run in (Web.config's globalization culture; "" the server's own).</summary>
		public static void ServerCulture(string sCulture)
		{
			GlobalizationSection section = (GlobalizationSection)WebConfigurationManager.GetSection("system.web/globalization");
			// Configuration elements are read-only once loaded; clearing the field lets Culture be
			// set in memory.
			typeof(System.Configuration.ConfigurationElement).GetField("readOnly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(section, false);
			section.Culture = sCulture;
		}

		private static T Run<T>(Func<T> f)
		{
			// Each Run is a request of its own, past the licence check.
			Portal.Begin();
			try
			{
				return f();
			}
			finally
			{
				// The context and connection are dropped even when f throws, so the next Run
				// starts a fresh request.
				HttpContext.Current = null;
				Connection.CloseConnection();
			}
		}
	}

	/// <summary>A browser signed in through the login page, past the licence check, as a new contact of a new customer.</summary>
	public class SignedIn
	{
		public readonly Browser Browser = new Browser();
		public readonly string Login = Portal.Unique("pat") + "@example.com";
		public readonly int CustomerID, ContactID;

		public SignedIn(int iFeatures = 255)
		{
			// The customer and contact are created inside the site's domain.
			int[] ids = (int[])SiteHost.Call(typeof(SiteData), "CustomerWithContact", Login, "secret1", iFeatures);
			CustomerID = ids[0];
			ContactID = ids[1];
			// The licence check is marked passed so that login is not stopped by it.
			SiteHost.Call(typeof(Portal), "LicenceCheckPassed", true);
			Browser.Get("/Gateway/Login");
			Response login = Browser.Post("/Gateway/Login", "UserName", Login, "Password", "secret1", "returnUrl", "");
			// A 302 from the login post means the login was accepted.
			Assert.Equal(302, login.Status);
		}
	}
}
