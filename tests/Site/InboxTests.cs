/*
 * Exercises the notifications inbox and note attachments end to end. Tests seed calls, work-order
 * notes and files in the database, then read the inbox, call pages and download endpoints as a
 * signed-in customer. Sql and Id reuse EquipmentTests' helpers, while calls and the licence setup
 * come from ServiceCallTests. Uploads go out as raw multipart requests through SiteHost.Request
 * carrying the browser's cookies, and registry values and temp folders are removed in finally
 * blocks.
 */
using System.IO;
using System.Linq;
using System.Text;
using Tests.Einfo;
using Xunit;

namespace Tests.Site
{
	/// <summary>The notifications inbox (Notification controller): notes on the customer's calls and their files, behind DeskTech's licence check.</summary>
	public class InboxTests
	{
		private static string Sql(string sSQL)
		{
			return EquipmentTests.Sql(sSQL);
		}

		/// <summary>
		/// Runs a statement that yields one id and returns it as an int.
		/// </summary>
		private static int Id(string sSQL)
		{
			return EquipmentTests.Id(sSQL);
		}

		/// <summary>A note line on the call's work order, from the contact (0: from the dealer's user TERRY), read or not; gives its id.</summary>
		private static int Note(int iCallID, string sNote, int iContactID = 0, int iRead = 0)
		{
			// Inserts an empty header row and points the call's work order at it only while the
			// work order has no NoteID. Later calls on the same call leave NoteID as it was, so
			// their detail lines join the first header.
			Sql("WITH n AS (INSERT INTO SCWorkOrderNotes (Note, CreatorID) VALUES ('', 'TERRY') RETURNING NoteID) UPDATE SCWorkOrders SET NoteID = (SELECT NoteID FROM n) "
				+ "WHERE CallID = " + iCallID + " AND NoteID IS NULL");
			// The detail is selected through the call's work order. A NULL ContactID marks a note
			// from the dealer's side, and a contact id marks the contact's own note.
			return Id("INSERT INTO SCWorkOrderNoteDetails (NoteID, Note, TypeID, CreatorID, NoteRead, ContactID) SELECT NoteID, '" + sNote + "', 1, 'TERRY', " + iRead + ", "
				+ (iContactID == 0 ? "NULL" : iContactID.ToString()) + " FROM SCWorkOrders WHERE CallID = " + iCallID + " RETURNING NoteDetailID");
		}

		private static string Folder(string sName)
		{
			// A fresh, uniquely named folder under the system temp path; the caller deletes it.
			string sPath = Path.Combine(Path.GetTempPath(), Portal.Unique(sName));
			Directory.CreateDirectory(sPath);
			return sPath;
		}

		private static Response Upload(SignedIn user, string sUrl, string sFileName, string sContent)
		{
			// Builds a one-part multipart body with boundary XyZ, a part named file0 and the given
			// file name. Content-Length is the UTF-8 byte count, which differs from the character
			// count once the content is non-ASCII.
			string sBody = "--XyZ\r\nContent-Disposition: form-data; name=\"file0\"; filename=\"" + sFileName + "\"\r\nContent-Type: text/plain\r\n\r\n" + sContent + "\r\n--XyZ--\r\n";
			// Joins the browser's cookies into one Cookie header so the raw request runs in the
			// signed-in session.
			return SiteHost.Request("POST", sUrl, new[] { "Host: localhost", "Cookie: " + string.Join("; ", user.Browser.Cookies.Select(c => c.Key + "=" + c.Value)),
				"Content-Type: multipart/form-data; boundary=XyZ", "Content-Length: " + Encoding.UTF8.GetByteCount(sBody) }, sBody, "127.0.0.1");
		}

		[Fact]
		public void The_inbox_shows_the_unread_notes_of_the_customers_calls_once_DeskTech_is_licensed_and_a_note_read_leaves_it()
		{
			SignedIn user = new SignedIn();
			// Before the licence is set up, the inbox redirects to the site root.
			Assert.Equal("/", user.Browser.Get("/Notification/Inbox?showAll=true").Header("Location"));
			ServiceCallTests.DeskTechLicensed(user);

			int iCallA = ServiceCallTests.Call(user.CustomerID, "D", 0, "Copier down", out string sCallA);
			int iCallB = ServiceCallTests.Call(user.CustomerID, "P", 0, "Fax down", out string sCallB);
			int iOther = ServiceCallTests.Call(Id("INSERT INTO ARCustomers (CustomerNumber, CustomerName) VALUES ('" + Portal.Unique("C") + "', 'Other') RETURNING CustomerID"), "P", 0, "x", out string sOther);
			// Unread dealer notes on calls A and B are expected in the inbox. The read note, the
			// contact's own note and the other customer's note are not.
			int iOnTheWay = Note(iCallA, "Technician on the way");
			Note(iCallA, "Old news", 0, 1);
			Note(iCallA, "My own note", user.ContactID);
			Note(iCallB, "Parts ordered");
			Note(iOther, "Not for you");
			// A DHDTickets row for call A only; call A's page is expected to offer the ticket text
			// and call B's page not.
			Sql("INSERT INTO DHDTickets (CallID) VALUES (" + iCallA + ")");

			string sInbox = user.Browser.Get("/Notification/Inbox?showAll=true").Body;
			Assert.Contains("Technician on the way", sInbox);
			Assert.Contains("Parts ordered", sInbox);
			Assert.Contains("TERRY", sInbox);
			Assert.DoesNotContain("Old news", sInbox);
			Assert.DoesNotContain("My own note", sInbox);
			Assert.DoesNotContain("Not for you", sInbox);
			// showAll=true marks no call as current, while naming a CallID marks that call.
			Assert.DoesNotContain("class=\"current\"", sInbox);
			Assert.Contains("class=\"current\"", user.Browser.Get("/Notification/Inbox?showAll=false&retVal=SC&CallID=" + iCallA).Body);

			// Call A's unread count is 1, because its read note and the contact's own note are not
			// counted.
			Assert.Contains("CallID=" + iCallA + "\">" + SiteHost.Text("ResStrings", "UNREAD_MESSAGES") + " (1)", user.Browser.Get("/Service/ServiceCalls?Mode=3").Body);
			string sCall = user.Browser.Get("/Service/ServiceCall/" + iCallA).Body;
			Assert.Contains("Old news", sCall);
			Assert.Contains("My own note", sCall);
			Assert.Contains(SiteHost.Text("ResStrings", "CREATE_SRVC_CALL_AS_TICKET_IN_DESKTECH"), sCall);
			Assert.DoesNotContain(SiteHost.Text("ResStrings", "CREATE_SRVC_CALL_AS_TICKET_IN_DESKTECH"), user.Browser.Get("/Service/ServiceCall/" + iCallB).Body);

			// Marking the note read sets NoteRead to 1 and drops the note from the inbox.
			Assert.Contains("success", user.Browser.Post("/Notification/UpdateNoteRead", "NoteDetailID", iOnTheWay.ToString(), "value", "true").Body);
			Assert.Equal("1", Sql("SELECT NoteRead FROM SCWorkOrderNoteDetails WHERE NoteDetailID = " + iOnTheWay));
			Assert.DoesNotContain("Technician on the way", user.Browser.Get("/Notification/Inbox?showAll=true").Body);

			string sNumber = Sql("SELECT CustomerNumber FROM ARCustomers WHERE CustomerID = " + user.CustomerID);
			// InboxDirect takes a customer number. A signed-out browser is sent to login with the
			// path URL-encoded as ReturnUrl.
			Assert.Contains("Parts ordered", user.Browser.Get("/Notification/InboxDirect?Comp=" + sNumber).Body);
			Assert.StartsWith("/Gateway/Login?ReturnUrl=%2fNotification%2fInboxDirect", new Browser().Get("/Notification/InboxDirect?Comp=" + sNumber).Header("Location"));
		}

		[Fact]
		public void A_note_with_a_file_is_posted_on_a_call_and_the_file_is_downloaded_from_the_attachment_folder()
		{
			SignedIn user = new SignedIn();
			ServiceCallTests.DeskTechLicensed(user);
			int iCallID = ServiceCallTests.Call(user.CustomerID, "P", 0, "Jam", out string sCall);
			string sTarget = Folder("files");
			// Stored files go to a fresh folder with a maximum of 2, which the inbox page shows as
			// data-max-mb.
			Sql("SELECT Co_SetRegValue('admin', 0, 'System', 'DBFilesLocationPath', 'S', '" + sTarget + "')");
			Sql("SELECT Co_SetRegValue('admin', 0, 'System', 'DBFilesMaxSize', 'F8', '2')");
			// Uploads are staged under App_Data in one folder per contact and one subfolder per
			// call until the note is saved.
			string sTemp = Path.Combine(Portal.Root, "DaltaVik.CustomerUI", "App_Data", "UploadedAttachments", "Inbox", "User" + user.ContactID);
			try
			{
				Assert.Contains("data-max-mb=\"2\"", user.Browser.Get("/Notification/Inbox?showAll=false&retVal=SC&CallID=" + iCallID).Body);

				Response uploaded = Upload(user, "/Notification/ProcessAttachments?CallID=" + iCallID + "&NoteDetailID=0", "report.txt", "hello");
				// The reply maps the part index to the original name and the staged name.
				Assert.Equal("{\"0\":[\"report.txt\",\"report.txt\"]}", uploaded.Body);
				Assert.Equal("hello", File.ReadAllText(Path.Combine(sTemp, "Call" + iCallID, "report.txt")));

				// Saving posts the note together with each staged file's details; KeepThis true
				// keeps report.txt.
				Response saved = user.Browser.Post("/Notification/SaveNoteAndAttachments", "CallID", iCallID.ToString(), "NoteDetailID", "0", "Note", "See attached",
					"Attachments[0].KeepThis", "true", "Attachments[0].OrigName", "report.txt", "Attachments[0].FileName", "report.txt",
					"Attachments[0].FileSize", "5", "Attachments[0].MimeType", "text/plain");
				Assert.Contains("success", saved.Body);
				// The save removes the contact's staging folder.
				Assert.False(Directory.Exists(sTemp));
				int iFileID = Id("SELECT f.DBFileID FROM SCWorkOrderNoteFiles f JOIN SCWorkOrderNoteDetails d ON d.NoteDetailID = f.NoteDetailID "
					+ "WHERE d.Note = 'See attached' AND d.ContactID = " + user.ContactID);
				// The stored copy's name is the original base name, then the DBFileID and index 0,
				// then the extension.
				Assert.Equal("hello", File.ReadAllText(Path.Combine(sTarget, "report_" + iFileID + "_0.txt")));

				string sPage = user.Browser.Get("/Service/ServiceCall/" + iCallID).Body;
				Assert.Contains("See attached", sPage);
				Assert.Contains("/Notification/Attachment?DBFileID=" + iFileID, sPage);
				Response file = user.Browser.Get("/Notification/Attachment?DBFileID=" + iFileID);
				Assert.Equal("hello", file.Body);
				Assert.Contains("report.txt", file.Header("Content-Disposition"));
				SignedIn other = new SignedIn();
				ServiceCallTests.DeskTechLicensed(other);
				// A user of another customer asking for the file is redirected to the error page
				// with code 10 and severity 2.
				Assert.Equal("/Gateway/Error?errorCode=10&severityCode=2", other.Browser.Get("/Notification/Attachment?DBFileID=" + iFileID).Header("Location"));

				File.Delete(Path.Combine(sTarget, "report_" + iFileID + "_0.txt"));
				// Once the file is gone from disk, its owner gets the same redirect.
				Assert.Equal("/Gateway/Error?errorCode=10&severityCode=2", user.Browser.Get("/Notification/Attachment?DBFileID=" + iFileID).Header("Location"));

				// A name with a folder part is staged flat: notes/draft.txt is listed as the
				// original and draft.txt as the staged name.
				Assert.Equal("{\"0\":[\"notes/draft.txt\",\"draft.txt\"]}", Upload(user, "/Notification/ProcessAttachments?CallID=" + iCallID + "&NoteDetailID=0", "notes/draft.txt", "draft").Body);
				Assert.Equal("draft", File.ReadAllText(Path.Combine(sTemp, "Call" + iCallID, "draft.txt")));
				Assert.True(Directory.Exists(sTemp));
				// ClearDirectory removes the staging folder without saving a note.
				Assert.Contains("success", user.Browser.Post("/Notification/ClearDirectory").Body);
				Assert.False(Directory.Exists(sTemp));
			}
			finally
			{
				// Removes both registry values and the target folder even when an assert fails.
				Sql("DELETE FROM CoRegValues WHERE Name IN ('DBFilesLocationPath', 'DBFilesMaxSize')");
				Directory.Delete(sTarget, true);
			}
		}
	}
}
