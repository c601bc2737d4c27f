/*
 * Loads work-order note notifications for the signed-in contact, and saves new notes with file
 * attachments. The Load methods each run a feature access check and then fill the shared
 * Notifications list from stored procedures. Attachment rows are matched to notes by the NoteID
 * and NoteDetailID pair. SaveNoteInfo calls CreateNote, ConnectNoteToWorkOrder, CreateNoteDetail
 * and ConnectFileToNote in order, then moves uploaded files into the directory from GetTargetPath.
 * On disk a file is named from its original name plus its DBFileID, and GetAttachment rebuilds
 * that same name to read it back.
 */
using DaltaVik.CustomerUI.Controllers;
using DaltaVik.CustomerUI.Domain;
using DG.DB;
using static Globals.Environment;
using System;
using System.Collections.Generic;
using System.IO;
using static Globals.Environment.Constants;

namespace DaltaVik.CustomerUI.Models
{
    /// <summary>
    /// Load methods append to Notifications and never clear it, so calling two loaders on one
    /// instance combines (and can duplicate) their results.
    /// </summary>
    public class NotificationList
    {
        public List<NotificationItem> Notifications { get; set; }
        public int MaxAttachFileSize { get; set; }
        public string ReturnURL { get; set; }

        /// <summary>
        /// Starting with an empty list lets every loader call Add without a null check.
        /// </summary>
        public NotificationList()
        {
            Notifications = new List<NotificationItem>();
            ReturnURL = "";
        }

        /// <summary>
        /// Fills Notifications with the session user's unread notes, then looks up attachments with
        /// one extra query per notification. When the access check fails, it returns without
        /// touching the list.
        /// </summary>
        public void LoadUnreadForUser(enmRightsFeatures securityRight = enmRightsFeatures.eCALL_CREATE)
        {
            int iMasterCustomerID = 0;
            int iFeatures = 0;
            int iCustomerID = 0;

            // Only the boolean result is used; the customer, master-customer and feature values it
            // outputs are ignored here.
            if (!DGUtils.SimpleAccessCheck(securityRight, out iCustomerID, out iMasterCustomerID, out iFeatures))
            {
                return;
            }

            ServiceController dummyController = new ServiceController();

            int userID = Session.ContactID;
            int customerID = Session.CustomerID;

            // The controller is created only to get the call-status filter string that is passed
            // as @CallStatusIncludes.
            string stateIncludes = dummyController.SetInboxState();

            SQLString sql = new SQLString();
            sql.Append("EXEC einfo_Notification_GetUnreadNotesForUser [@UserID], [@CustomerID], [@IsMasterMode], [@CallStatusIncludes]");

            sql.addInt("@UserID", userID);
            sql.addInt("@CustomerID", customerID);
            sql.addBool("@IsMasterMode", Session.IsMasterMode);
            sql.addString("@CallStatusIncludes", stateIncludes);

            Results findNotes;
            if (Connection.ExecuteSQLStringWithRs(sql, out findNotes))
            {
                while (findNotes.HasMoreRecords())
                {
                    NotificationItem ni = new NotificationItem();
                    
                    ni.CallID = findNotes.NZFieldValueID("CallID");
                    ni.CallNumber = findNotes.NZFieldValueString("CallNumber");
                    ni.CallDescription = findNotes.NZFieldValueString("CallDescription");
                    ni.EQNumber = findNotes.NZFieldValueString("EntityNumber");
                    ni.EQDescription = findNotes.NZFieldValueString("EntityDescription");
                    ni.Note = findNotes.NZFieldValueString("Note");
                    ni.NoteID = findNotes.NZFieldValueID("NoteID");
                    ni.NoteDetailID = findNotes.NZFieldValueID("NoteDetailID");
                    ni.Sender = findNotes.NZFieldValueString("Sender");
                    ni.IsTicket = findNotes.NZFieldValueBool("IsTicket");
                    ni.NoteDate = findNotes.NZFieldValueDateTime("CreateDate");
                    ni.FormattedNoteDate = DGUtils.FormatValue(ni.NoteDate, true);
                    // Inbox-loaded items start toggled on; LoadUnreadForCall with frominbox set
                    // turns this off for the chosen call.
                    ni.ToggleMe = true;
                    Notifications.Add(ni);
                    findNotes.MoveNext();
                }
            }

            // The builder is reset and reused for each notification. The query is keyed on call
            // number, so it can return files for other notes on the same call, and those rows are
            // skipped by the ID check below.
            for (int i=0; i< Notifications.Count; i++)
            {
                sql.Reset();
                sql.Append("EXEC einfo_Notification_GetNoteDetailFilesForCallNumber [@CallNumber]");

                sql.addString("@CallNumber", Notifications[i].CallNumber);

                if (Connection.ExecuteSQLStringWithRs(sql, out findNotes))
                {
                    while (findNotes.HasMoreRecords())
                    {
                        int foundNoteID = findNotes.FieldValueInt("NoteID");
                        int foundDetailID = findNotes.FieldValueInt("NoteDetailID");

                        // A file belongs to this notification only when both IDs match. For
                        // example, a row with NoteID 7 and NoteDetailID 12 attaches only to the
                        // item holding 7 and 12.
                        if (Notifications[i].NoteID == foundNoteID && Notifications[i].NoteDetailID == foundDetailID)
                        {
                            MiniAttachment mini = new MiniAttachment();
                            mini.DBFileID = findNotes.FieldValueID("DBFileID");
                            mini.FileName= findNotes.FieldValueString("Filename");
                            Notifications[i].HasAttachments = true;
                            Notifications[i].Attachments.Add(mini);
                        }
                        findNotes.MoveNext();
                    }
                }
            }
        }


        /// <summary>
        /// With frominbox set, loads every unread note for the user and untoggles those on CallID.
        /// Otherwise it loads only the call's unread notes.
        /// </summary>
        public void LoadUnreadForCall(int CallID, bool frominbox, enmRightsFeatures securityRight = enmRightsFeatures.eCALL_CREATE)
        {
            int iMasterCustomerID = 0;
            int iFeatures = 0;
            int iCustomerID = 0;

            if (!DGUtils.SimpleAccessCheck(securityRight, out iCustomerID, out iMasterCustomerID, out iFeatures))
            {
                return;
            }
            if (frominbox)
            {
                // No right is passed, so this runs a second access check using the default right,
                // not securityRight.
                LoadUnreadForUser();
                foreach (var item in Notifications)
                {
                    if (item.CallID == CallID)
                    {
                        item.ToggleMe = false;
                    }
                }
            }
            else
            {
                // With a single int argument, this resolves to the private overload below, not to
                // this method.
                LoadUnreadForCall(CallID);
            }
        }

        /// <summary>
        /// Loads every note on the call, read or unread, together with their attachments, through
        /// LoadNotesFound.
        /// </summary>
        public void LoadAllForCall(int CallID, enmRightsFeatures securityRight = enmRightsFeatures.eCALL_CREATE)
        {
            int iMasterCustomerID = 0;
            int iFeatures = 0;
            int iCustomerID = 0;

            if (!DGUtils.SimpleAccessCheck(securityRight, out iCustomerID, out iMasterCustomerID, out iFeatures))
            {
                return;
            }

            SQLString sql = new SQLString();
            sql.Append("EXEC einfo_Notification_GetAllNotesForCall [@CallID]");
            sql.addInt("@CallID", CallID);

            Results findNotes;
            if (Connection.ExecuteSQLStringWithRs(sql, out findNotes))
            {
                LoadNotesFound(findNotes);
            }
        }

        /// <summary>
        /// Runs no access check of its own and relies on the public overload having done so.
        /// </summary>
        private void LoadUnreadForCall(int CallID)
        {
            SQLString sql = new SQLString();
            sql.Append("EXEC einfo_Notification_GetUnreadNotesForCall [@CallID], [@UserID]");

            int userID = Session.ContactID;

            sql.addInt("@CallID", CallID);
            sql.addZNInt("@UserID", userID);

            Results findNotes;
            if (Connection.ExecuteSQLStringWithRs(sql, out findNotes))
            {
                LoadNotesFound(findNotes);
            }
        }

        /// <summary>
        /// Expects a reader holding two result sets: notes first, then attachment rows. It consumes
        /// the first fully before NextResults moves to the second. Items loaded here leave ToggleMe
        /// at its default.
        /// </summary>
        public void LoadNotesFound(Results rs)
        {
            while (rs.HasMoreRecords())
            {
                NotificationItem ni = new NotificationItem();

                ni.CallID = rs.NZFieldValueID("CallID");
                ni.CallNumber = rs.NZFieldValueString("CallNumber");
                ni.CallDescription = rs.NZFieldValueString("CallDescription");
                ni.EQNumber = rs.NZFieldValueString("EntityNumber");
                ni.EQDescription = rs.NZFieldValueString("EntityDescription");
                ni.Note = rs.NZFieldValueString("Note");
                ni.NoteID = rs.NZFieldValueInt("NoteID");
                ni.NoteDetailID = rs.NZFieldValueInt("NoteDetailID");
                ni.Sender = rs.NZFieldValueString("Sender");
                ni.IsTicket = rs.NZFieldValueBool("IsTicket");
                ni.NoteDate = rs.NZFieldValueDateTime("CreateDate");
                ni.FormattedNoteDate = DGUtils.FormatValue(ni.NoteDate, true);
                Notifications.Add(ni);
                rs.MoveNext();
            }

            //once done we can do the attachments
            rs.NextResults();

            // Each attachment row attaches to the first loaded note with the same NoteID and
            // NoteDetailID. Rows with no matching note are skipped.
            while (rs.HasMoreRecords())
            {
                int noteID = rs.FieldValueInt("NoteID");
                int detailID = rs.FieldValueInt("NoteDetailID");

                NotificationItem ni = Notifications.Find(x=>x.NoteID==noteID && x.NoteDetailID==detailID);

                if(ni!=null && ni.NoteID==noteID && ni.NoteDetailID==detailID)
                {
                    MiniAttachment mini = new MiniAttachment();
                    mini.DBFileID = rs.FieldValueID("DBFileID");
                    mini.FileName = rs.FieldValueString("Filename");
                    ni.HasAttachments = true;
                    ni.Attachments.Add(mini);
                }
                rs.MoveNext();
            }
        }

        /// <summary>
        /// Returns the file's name and bytes only if the file hangs off a call for the session
        /// customer. Returns null when the access check fails or no row matches, and throws when
        /// the row exists but the file is absent on disk.
        /// </summary>
        public Attachment GetAttachment(int DBFileID, enmRightsFeatures securityRight = enmRightsFeatures.eCALL_CREATE)
        {
            Attachment an = null;
            int iMasterCustomerID = 0;
            int iFeatures = 0;
            int iCustomerID = 0;

            if (!DGUtils.SimpleAccessCheck(securityRight, out iCustomerID, out iMasterCustomerID, out iFeatures))
            {
                return an;
            }

            SQLString sql = new SQLString();
            // The subquery allows a file when the call's location is the session customer, or, in
            // master mode, when that location's LocationID equals the session customer.
            sql.Append(@"
SELECT NetworkFilePath AS Path,
	FileName,
	DBFileID
FROM DBFiles
WHERE DBFileID = [@DBFileID]
	AND DBFileID IN (SELECT f.DBFileID FROM SCWorkOrderNoteFiles f JOIN SCWorkOrders o ON o.NoteID = f.NoteID
		JOIN SCCalls c ON c.CallID = o.CallID JOIN ARCustomers l ON l.CustomerID = c.LocationID
		WHERE l.CustomerID = [@CustomerID] OR (l.LocationID = [@CustomerID] AND [@IsMasterMode] = 1))
");
            sql.addInt("@DBFileID", DBFileID);
            sql.addInt("@CustomerID", Session.CustomerID);
            sql.addBool("@IsMasterMode", Session.IsMasterMode);

            Results found;
            if (Connection.ExecuteSQLStringWithRs(sql, out found))
            {
                if (found.HasMoreRecords())
                {
                    string Path = found.NZFieldValueString("Path");
                    string filename = found.NZFieldValueString("FileName");
                    string DBFileIDString = found.NZFieldValueInt("DBFileID").ToString();

                    if(!Path.EndsWith("/"))
                    {
                        Path += "/";
                    }
                    // Rebuilds the stored name that SaveNoteInfo gives a moved file: report.pdf
                    // with DBFileID 42 becomes report_42_0.pdf inside Path.
                    string full = string.Format("{0}/{1}_{2}_0{3}", Path, System.IO.Path.GetFileNameWithoutExtension(filename), DBFileIDString, System.IO.Path.GetExtension(filename));

                    if (File.Exists(full))
                    {
                        an = new Attachment();
                        an.FileName = filename;
                        an.FileBytes = File.ReadAllBytes(full);
                    }
                    else
                    {
                        // The message is built from the stored path and original name, not the
                        // disk name actually probed.
                        throw new ApplicationException(string.Format("Could not find attachment {0}{1}.", Path, filename));
                    }
                }
                else
                {
                    // A missing or unauthorised file only writes to the console, and the method
                    // returns null.
                    System.Console.WriteLine("No row found.");
                }
            }

            return an;
        }

        /// <summary>
        /// Sets the read flag on one note detail row, chosen by its ID alone.
        /// </summary>
        public void UpdateNoteRead(int NoteDetailID, bool NoteRead, enmRightsFeatures securityRight = enmRightsFeatures.eCALL_CREATE)
        {
            int iMasterCustomerID = 0;
            int iFeatures = 0;
            int iCustomerID = 0;

            if (!DGUtils.SimpleAccessCheck(securityRight, out iCustomerID, out iMasterCustomerID, out iFeatures))
            {
                return;
            }
            SQLString sql = new SQLString();
            sql.Append(@"
UPDATE SCWorkOrderNoteDetails
SET NoteRead = [@NoteRead]
WHERE NoteDetailID = [@NoteDetailID]
");
            sql.addInt("@NoteDetailID", NoteDetailID);
            sql.addBool("@NoteRead", NoteRead);

            Connection.ExecuteSQLString(sql);
        }

        /// <summary>
        /// Reads the DBFilesMaxSize setting and returns 0 when the row is absent. The value is
        /// parsed as a double and truncated, so "2.9" gives 2, and non-numeric text makes
        /// double.Parse throw.
        /// </summary>
        public int GetMaxAttachSize()
        {
            SQLString sql = new SQLString();

            int ret = 0;
            sql.Append(@"
SELECT Value 
FROM CoRegValues 
WHERE Name = 'DBFilesMaxSize'
");
            Results findSetting;
            if (Connection.ExecuteSQLStringWithRs(sql, out findSetting))
            {
                if (findSetting.HasMoreRecords())
                {
                    ret = (int)double.Parse(findSetting.NZFieldValueString("Value"));
                }               
            }

            return ret;
        }

        /// <summary>
        /// Adds a note detail to an existing note, or to a new note linked to the call's work
        /// order, then files the kept uploads and deletes the rest. It returns true in every path
        /// that completes.
        /// </summary>
        public bool SaveNoteInfo(int CallID, int NoteDetailID, string Note, DialogAttachment[] Attachments, string AttachDirectory)
        {
            int noteID = 0;
            string name = "PrefName"; 
            string table = "CMContacts"; 
            string criteria = "ContactID = ";

            // PrefName of the session contact becomes the creator and updater name on every row
            // written below.
            string UserName = Connection.GetSingleDBValueNZString(name, table, criteria + Session.ContactID.ToString());
            // The trailing slash lets the upload directory be joined directly to a bare file name
            // in the move and delete calls.
            if(!AttachDirectory.EndsWith("/"))
            {
                AttachDirectory += "/";
            }
            int WorkOrderID = Connection.GetSingleDBValueNZInt("WorkOrderID", "SCCalls", "CallID = " + CallID.ToString());

            //Just in case
            if(UserName.Length>8)
            {
                // A 12-character name keeps its first 8 characters.
                UserName = UserName.Substring(0, 8);
            }

            // A NoteDetailID of 0 means the caller is starting a new note. A nonzero one finds the
            // note that detail belongs to.
            if(NoteDetailID!=0)
            {
                noteID = Connection.GetSingleDBValueNZInt("NoteID", "SCWorkOrderNoteDetails", "NoteDetailID = " + NoteDetailID.ToString());
            }

            // Also reached when the detail lookup finds no NoteID, so a new note is then created
            // and linked too.
            if(noteID==0)
            {
                noteID = CreateNote(UserName);
                ConnectNoteToWorkOrder(WorkOrderID, noteID);
            }

            int detailID = CreateNoteDetail(noteID, Note, UserName);

            if (Attachments != null && Attachments.Length>0)
            {
                int DBFileID;
                // The target directory comes from the DBFilesLocationPath setting and is created
                // if it does not exist.
                string Path = GetTargetPath();
                if(!Directory.Exists(Path))
                {
                    Directory.CreateDirectory(Path);
                }

                foreach (DialogAttachment da in Attachments)
                {
                    if(da.KeepThis)
                    {
                        // The file row is inserted before the move because the returned DBFileID
                        // is part of the name on disk.
                        DBFileID = ConnectFileToNote(noteID, detailID, UserName, da, Path);

                        // GetFileName drops any directory part sent with the dialog's file name,
                        // so only the upload directory is used as the source.
                        File.Move(AttachDirectory + System.IO.Path.GetFileName(da.FileName), Path + "/" + string.Format("{0}_{1}_0{2}", System.IO.Path.GetFileNameWithoutExtension(da.FileName), DBFileID.ToString(), System.IO.Path.GetExtension(da.FileName)));
                    }
                    else
                    {
                        File.Delete(AttachDirectory + System.IO.Path.GetFileName(da.FileName));
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Inserts an empty header note and returns its new NoteID from the RETURNING clause, or 0
        /// when no row comes back.
        /// </summary>
        public int CreateNote(string UserName)
        {
            int NoteID = 0;
            SQLString sql = new SQLString();
            sql.Append(@"
INSERT INTO SCWorkOrderNotes(Note, CreatorID, UpdatorID)
VALUES ('', [@UserID], [@UserID])
RETURNING NoteID
");
            // The user name string fills both CreatorID and UpdatorID.
            sql.addString("@UserID", UserName);

            Results findNoteID;
            if (Connection.ExecuteSQLStringWithRs(sql, out findNoteID))
            {
                if (findNoteID.HasMoreRecords())
                {
                    NoteID = findNoteID.NZFieldValueInt("NoteID");
                }
            }

            return NoteID;
        }

        /// <summary>
        /// Inserts one detail line, unread, stamped with the session contact, and returns its new
        /// ID or 0. CreateDate and LastUpdate get the same local time.
        /// </summary>
        public int CreateNoteDetail(int NoteID, string Note, string UserName)
        {
            int NoteDetailID = 0;
            SQLString sql = new SQLString();
            sql.Append(@"
INSERT INTO SCWorkOrderNoteDetails(NoteID, Note, TypeID, CreatorID, UpdatorID, NoteRead, ContactID, CreateDate, LastUpdate)
                        VALUES ([@NoteID], [@Note], 3, [@UserID], [@UserID], 0, [@ContactID], [@CreateDate], [@CreateDate])
RETURNING NoteDetailID
");
            sql.addString("@UserID", UserName);
            sql.addInt("@NoteID", NoteID);
            sql.addString("@Note", Note);
            sql.addDateTime("@CreateDate", DateTime.Now);
            sql.addInt("@ContactID", Session.ContactID);

            Results findNoteDetailID;
            if (Connection.ExecuteSQLStringWithRs(sql, out findNoteDetailID))
            {
                if (findNoteDetailID.HasMoreRecords())
                {
                    NoteDetailID = findNoteDetailID.NZFieldValueInt("NoteDetailID");
                }
            }

            return NoteDetailID;
        }

        /// <summary>
        /// Points the work order at the note, so the note becomes reachable from the call through
        /// SCWorkOrders.
        /// </summary>
        public void ConnectNoteToWorkOrder(int WorkOrderID, int NoteID)
        {
            SQLString sql = new SQLString();

            sql.Append(@"
UPDATE SCWorkOrders
SET NoteID = [@NoteID]
WHERE WorkOrderID = [@WorkOrderID]
");
            sql.addInt("@NoteID", NoteID);
            sql.addInt("@WorkOrderID", WorkOrderID);

            Connection.ExecuteSQLString(sql);
        }

        /// <summary>
        /// Returns the DBFilesLocationPath setting, or the initial value when the row is absent.
        /// </summary>
        public string GetTargetPath()
        {
            SQLString sql = new SQLString();
            string Path = string.Empty;
            sql.Append(@"
SELECT Value 
FROM CoRegValues 
WHERE Name = 'DBFilesLocationPath'
");
            Results findSetting;
            if (Connection.ExecuteSQLStringWithRs(sql, out findSetting))
            {
                if (findSetting.HasMoreRecords())
                {
                    Path = findSetting.NZFieldValueString("Value");
                }              
            }

            return Path;
        }

        /// <summary>
        /// Registers one attachment through the stored procedure and returns its DBFileID, or 0
        /// when no row comes back. SaveNoteInfo uses this ID in the file's name on disk.
        /// </summary>
        public int ConnectFileToNote(int NoteID, int NoteDetailID, string UserName, DialogAttachment filedata, string NetworkFilePath)
        {
            SQLString sql = new SQLString();
            int DBFileID = 0;

            sql.Append("EXEC einfo_Notification_ConnectFileToNote [@CreatorID], [@NoteID], [@NoteDetailID], [@Filename], [@FileSize], [@ContentType], [@NetworkFilePath]");

            sql.addString("@CreatorID", UserName);
            sql.addInt("@NoteID", NoteID);
            sql.addInt("@NoteDetailID", NoteDetailID);
            sql.addString("@Filename", filedata.FileName);
            sql.addInt("@FileSize", filedata.FileSize);
            sql.addString("@ContentType", filedata.MimeType);
            sql.addString("@NetworkFilePath", NetworkFilePath);

            Results findFileID;
            if (Connection.ExecuteSQLStringWithRs(sql, out findFileID))
            {
                if (findFileID.HasMoreRecords())
                {
                    DBFileID = findFileID.NZFieldValueInt("DBFileID");
                }              
            }

            return DBFileID;
        }
    }
}
