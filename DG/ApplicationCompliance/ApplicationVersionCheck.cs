using System;
using Npgsql;

namespace ApplicationCompliance
{
	/// <summary>
	/// Whether an application version works with an e-automate company database: the database's e-automate
	/// version (CoVersion) must have the application's major and minor version.
	/// </summary>
	public class ApplicationVersionCheck
	{
		public enum AppNames
		{
			einfo
		}

		public string GetConnectionString(string sSqlServer, string sCompany, string sUser, string sPassword, string sAppName)
		{
			return DG.DB.Connection.ConnectionString(sSqlServer, sCompany, sUser, sPassword, sAppName);
		}

		public VersionCompatibilityInfo CheckCompatibility(AppNames app, Version version, string sConnectionString)
		{
			VersionCompatibilityInfo vci = new VersionCompatibilityInfo();
			using (NpgsqlConnection conn = new NpgsqlConnection(sConnectionString))
			using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT Version FROM CoVersion", conn))
			{
				conn.Open();
				vci.CompanyDatabase_Version = Convert.ToString(cmd.ExecuteScalar()) ?? "";
			}

			Version dbVersion;
			vci.IsCompatible = Version.TryParse(vci.CompanyDatabase_Version, out dbVersion)
				&& dbVersion.Major == version.Major && dbVersion.Minor == version.Minor;
			return vci;
		}
	}

	public class VersionCompatibilityInfo
	{
		public bool IsCompatible { get; set; }
		public string CompanyDatabase_Version { get; set; }
	}
}
