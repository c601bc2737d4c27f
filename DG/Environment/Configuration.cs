using System.Configuration;

namespace DG.Environment
{
	/// <summary>The application's own settings (appSettings of its .config / Web.config).</summary>
	public static class Configuration
	{
		public static bool GetOptionBool(string sOptionName)
		{
			return DG.Utils.Conversion.General.ConvertToBool(ConfigurationManager.AppSettings[sOptionName]);
		}
	}
}
