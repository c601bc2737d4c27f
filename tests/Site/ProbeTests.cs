/*
 * Checks the site's health endpoints under /Probe/ by requesting each one from a new browser that
 * has not signed in, then reading the status and the body. The database and version probes first
 * answer 200. Each test then changes a setting or a row inside the site, expects the failure code,
 * and puts the old value back in a finally block.
 */
using Tests.Einfo;
using Xunit;

namespace Tests.Site
{
	public class ProbeTests
	{
		private static Response Probe(string sName)
		{
			return new Browser().Get("/Probe/" + sName);
		}

		[Fact]
		public void The_application_probe_answers()
		{
			Response r = Probe("Application");
			Assert.Equal(200, r.Status);
			Assert.Equal("200 - OK", r.Body);
		}

		[Fact]
		public void The_database_probe_fails_while_the_database_cannot_be_reached()
		{
			Assert.Equal(200, Probe("db").Status);
			// SetAppSetting returns the previous DatabaseServer value, which the finally block
			// restores so later tests can reach the database again.
			string sServer = (string)SiteHost.Call(typeof(SiteData), "SetAppSetting", "/Probe/db", "DatabaseServer", "127.0.0.1,1");
			try
			{
				Assert.Equal(500, Probe("db").Status);
			}
			finally
			{
				SiteHost.Call(typeof(SiteData), "SetAppSetting", "/Probe/db", "DatabaseServer", sServer);
			}
		}

		[Fact]
		public void The_licence_probe_reports_the_refused_licence()
		{
			// Sets the licence outcome directly inside the site, so the probe answers 401 without
			// running a real licence check.
			SiteHost.Call(typeof(Portal), "LicenceCheckPassed", false);
			Response r = Probe("license");
			Assert.Equal(401, r.Status);
			Assert.Equal("401 - Unauthorized", r.Body);
		}

		[Fact]
		public void The_version_probe_checks_the_company_database_version()
		{
			Assert.Equal(200, Probe("version").Status);
			// The version probe compares this row with what the site expects: 21.0.0 answers 200
			// and 20.0.0 answers 502.
			SiteHost.Call(typeof(SiteData), "Sql", "UPDATE CoVersion SET Version = '20.0.0'");
			try
			{
				Assert.Equal(502, Probe("version").Status);
			}
			finally
			{
				SiteHost.Call(typeof(SiteData), "Sql", "UPDATE CoVersion SET Version = '21.0.0'");
			}
		}
	}
}
