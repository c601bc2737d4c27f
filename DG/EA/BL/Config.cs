using DG.DB;

namespace DG.EA.BL
{
	/// <summary>e-automate's option reader, one instance per application: the e-info options kept in the registry (Config\e-info).</summary>
	public class Config
	{
		private static readonly Config _instance = new Config();

		public static Config GetInstance()
		{
			return _instance;
		}

		public string GetOption(string sOptionName)
		{
			Command cmd = new Command();
			cmd.SetProcedure("Co_GetRegValue", 5);
			cmd.AddID("@vi_ParentID", 0);
			cmd.AddString("@vs_SubKey", @"Config\e-info", 255);
			cmd.AddString("@vs_Name", sOptionName, 50);
			cmd.AddString("@rs_Type", "", 2, Command.ParameterDirection.Output);
			cmd.AddString("@rs_Value", "", 255, Command.ParameterDirection.Output);
			Connection.ExecuteCommand(cmd);
			return cmd.NZParameterString("@rs_Value");
		}
	}
}
