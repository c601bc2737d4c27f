namespace DG.EA.BL
{
	/// <summary>e-automate's option reader, one instance per application.</summary>
	public class Config
	{
		private static readonly Config _instance = new Config();

		public static Config GetInstance()
		{
			return _instance;
		}

		public string GetOption(string sOptionName)
		{
			return string.Empty;
		}
	}
}
