// Stand-in for the maker's licence manager (DG.LM): the licence server and its keys can't be had here, so this
// stand-in ALWAYS refuses. No key loads, no site licence is issued, no user licence exists. Nothing passes it.
namespace DG.LM
{
	/// <summary>The licensed product features.</summary>
	public enum Features
	{
		EINFO,
		DESKTECH
	}

	/// <summary>The licence manager handle: reads the licence key stored for the SQL Server it is pointed at.</summary>
	public class LMH
	{
		public delegate void LogEventHandler(string sMessage);

		private readonly LogEventHandler _log;

		public LMH(LogEventHandler handler)
		{
			_log = handler;
		}

		public void SetClientSqlServerInfo(string sServer, string sUserID, string sPassword, string sAppName)
		{
		}

		/// <summary>Always false: the stand-in holds no licence key.</summary>
		public bool LoadKey(bool bFlag, string sKey)
		{
			if (_log != null)
				_log("No licence key can be loaded: the licence manager is a stand-in that always refuses.");
			return false;
		}

		/// <summary>Always false: no site licence is issued.</summary>
		public bool IssueSiteLicense(Features feature)
		{
			return false;
		}

		/// <summary>Always 0: no user licences.</summary>
		public int GetNumberOfUserLicense(Features feature)
		{
			return 0;
		}
	}
}
