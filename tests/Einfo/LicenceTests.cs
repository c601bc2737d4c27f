/*
 * Checks the start-up guards: the licence check, the DeskTech licence and the company database
 * version check. Portal.LicenceCheckPassed sets the next-check time by reflection; setting it to
 * the earliest time forces a real check, and the finally block moves it back into the future so
 * that later tests are not refused.
 */
using System;
using DG.DB;
using DG.Exceptions;
using Xunit;

namespace Tests.Einfo
{
	public class LicenceTests : PortalTest
	{
		[Fact]
		public void The_licence_check_refuses_and_leaves_the_company_connection_open()
		{
			Portal.Begin();
			Portal.LicenceCheckPassed(false);
			try
			{
				LicenseException ex = Assert.Throws<LicenseException>(() => Globals.Environment.CheckLicense());
				Assert.Contains("Unable to load license key", ex.Message);
				// A second call is refused as well, so a failed check is not recorded as passed.
				Assert.Throws<LicenseException>(() => Globals.Environment.CheckLicense());
				// The company connection still answers queries after the refusals.
				Assert.Equal("21.0.0", Portal.Sql("SELECT Version FROM CoVersion"));
			}
			finally
			{
				Portal.LicenceCheckPassed(true);
			}
		}

		[Fact]
		public void DeskTech_is_never_licensed_even_when_installed()
		{
			Portal.Begin();
			// Writing a version under the system registry key makes DeskTech look installed, and
			// the stored procedure reads that value back.
			Globals.Environment.CoreDBUtils.SetRegValueEZString(Globals.Environment.CoreDBUtils.REG_SUBKEY_ENUM.cfgSys, "DeskTechVersion", "3.0");
			Connection.ExecuteSQLStringWithRs(new SQLString("EXEC einfo_Settings_GetDeskTechVersion"), out Results rs);
			Assert.Equal("3.0", rs.NZFieldValueString("Value"));

			Assert.False(Globals.Environment.DeskTechIsLicensed());
			Assert.Equal("21.0.0", Portal.Sql("SELECT Version FROM CoVersion"));
		}

		[Fact]
		public void The_company_database_version_must_match_this_version()
		{
			Portal.Begin();
			string sServer = Portal.Db["DB_HOST"] + "," + Portal.Db["DB_PORT"];
			Assert.Equal("21.0.0", Globals.Environment.GetDBVersion(sServer, Portal.Db["DB_COMPANY"], Portal.Db["DB_USER"], Portal.Db["DB_PASSWORD"]));
			try
			{
				// A stored version that differs from this one makes GetDBVersion throw; the
				// finally block restores it because every other test expects 21.0.0.
				Portal.Sql("UPDATE CoVersion SET Version = '21.1.0'");
				ApplicationException ex = Assert.Throws<ApplicationException>(() =>
					Globals.Environment.GetDBVersion(sServer, Portal.Db["DB_COMPANY"], Portal.Db["DB_USER"], Portal.Db["DB_PASSWORD"]));
				Assert.Contains("not compatible with e-automate 21.1.0", ex.Message);
			}
			finally
			{
				Portal.Sql("UPDATE CoVersion SET Version = '21.0.0'");
			}
		}
	}
}
