/*
 * Compares the database revision recorded in the CoSQLScriptLog table with the revision stamped
 * into the embedded SQL script resource. The comparison feeds a true/false check and an HTML
 * status message. Both public members read the two revisions through the private helpers and
 * suppress any exception, so a failed read is treated as current.
 */
namespace einfo.DB {
	using System;
	using System.IO;
	using DG.DB;
	using System.Reflection;

	/// <summary>
	/// Summary description for Tools.
	/// </summary>
	public class Tools {
		/// <summary>
		/// Manifest resource name of the embedded script whose revision marker gives the revision
		/// this build expects.
		/// </summary>
		private static readonly string EINFO_DB_SCRIPT	= "einfoAPP.db.einfoDatabaseScript.sql";

		/// <summary>
		/// True when the revisions match or when either read throws; false only when both reads
		/// succeed and differ.
		/// </summary>
		public static bool DBRevisionIsCurrent {
			get {
				try {
					if (GetDBRevision() != GetCompatibleDBRevision()) {
						return false;
					}
				} catch (Exception ex) {
					// Don't worry about it
					Globals.Environment.SuppressError(ex);
				}
				return true;
			}
		}

		/// <summary>
		/// For display in a production status page
		/// </summary>
		public static string DBRevisionStatus() {
			// Stays empty when the revisions match or an exception is suppressed; otherwise the
			// method returns the HTML snippet with its placeholders filled in by the Replace
			// chain.
			string retVal = "";
			try {
				string companyDBRevision = GetDBRevision();
				string compatibleDBRevision = GetCompatibleDBRevision();

				if (companyDBRevision != compatibleDBRevision) {
					string template = "<span class='error'>\nDatabase revision issue detected...<br/>\nExpected database revision:  [@Expected]<br/>\nFound [@CompanyDB] at revision:  [@Found]<br/></span>\n[@More]<br/>\n";
					string more = "";
					return template
							.Replace("[@Expected]", compatibleDBRevision)
							.Replace("[@Found]", companyDBRevision)
							.Replace("[@CompanyDB]", Globals.Environment.dbDatabase)
							.Replace("[@More]", more);
				}
			} catch (Exception ex) {
				// Don't worry about it
				Globals.Environment.SuppressError(ex);
			}
			return retVal;
		}

		/// <summary>
		/// Will return "0" if the einfoSync_Log values is not set.
		/// </summary>
		/// <returns></returns>
		private static string GetDBRevision() {
			string rev = Connection.GetSingleDBValueNZString(@"
SELECT Revision
FROM CoSQLScriptLog
WHERE ScriptName = 'einfoSync'
");
			// A missing or empty row reads as "0", the same fallback GetCompatibleDBRevision uses.
			if (string.IsNullOrEmpty(rev)) {
				return "0";
			}
			return rev;
		}

		private static string GetCompatibleDBRevision() {
			string rev;
			// Any exception from opening or reading the resource propagates to the public callers,
			// which suppress it.
			using (StreamReader rd = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(EINFO_DB_SCRIPT))) {
				rev = GetScriptRevision(rd);
			}
			if (string.IsNullOrEmpty(rev)) {
				// Unlikely, but fall back to 0 if parse fails
				return "0";
			}
			return rev;
		}

		private static string GetScriptRevision(StreamReader rd) {
			String rev = "";

			String line = rd.ReadLine();
			// Stops at the first line containing the marker, or at end of stream with line null.
			while (line != null && !line.Contains("$LastChangedRevision: ")) {
				line = rd.ReadLine();
			}
			if (line != null && line.Contains("$LastChangedRevision: ")) {
				// Takes the text after the first marker and trims dollar signs, spaces and single
				// quotes, so a line "-- $LastChangedRevision: 1234 $" yields 1234.
				rev = line.Split(new string[] { "$LastChangedRevision: " }, StringSplitOptions.None)[1].Trim(new char[] { '$', ' ', '\'' });
			}
			return rev;
		}
	}
}
