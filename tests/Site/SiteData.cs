using System;
using System.Collections.Specialized;
using System.Reflection;
using System.Web;
using System.Web.Configuration;
using DG.DB;
using Tests.Einfo;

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
			return Run(() => Portal.ContactWithLogin(Portal.Customer("Acme Copiers"), 255, sLogin, sPassword));
		}

		public static string Sql(string sSQL)
		{
			return Run(() => Convert.ToString(Portal.Sql(sSQL)));
		}

		/// <summary>Changes a Web.config setting as the running site reads it for a path; gives the value it had.</summary>
		public static string SetAppSetting(string sPath, string sKey, string sValue)
		{
			NameValueCollection settings = (NameValueCollection)WebConfigurationManager.GetSection("appSettings", sPath);
			typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(settings, false);
			string sOld = settings[sKey];
			settings[sKey] = sValue;
			return sOld;
		}

		private static T Run<T>(Func<T> f)
		{
			Portal.Begin();
			try
			{
				return f();
			}
			finally
			{
				HttpContext.Current = null;
				Connection.CloseConnection();
			}
		}
	}
}
