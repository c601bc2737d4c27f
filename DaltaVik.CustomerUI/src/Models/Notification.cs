/*
 * Data shapes for notifications and file attachments, with no behaviour beyond one constructor.
 * Notification carries an unread-message figure as text, and Attachment describes a full stored
 * file including its bytes. MiniAttachment keeps just a name and database file ID.
 * DialogAttachment describes a file with its original name and a flag to keep it. NotificationItem
 * is one note on a call or ticket and lists its attachments as MiniAttachment entries.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using DG.DB;
using System.ComponentModel.DataAnnotations;


namespace DaltaVik.CustomerUI.Models
{
    public class Notification
    {
        public string UnreadMessages { get; set; }
    }


    public class Attachment
    {
        public string TicketNumber { get; set; }
        public byte[] FileBytes { get; set; }
        public string FileName { get; set; }
        public int DBFileID { get; set; }
        public string Description { get; set; }
        public string MimeType { get; set; }
        public DateTime LastModifiedDate { get; set; }
        public int FileSize { get; set; }
        public bool Uploaded { get; set; }
        public string PathName { get; set; }
        public string Link { get; set; }
        public int LinkID { get; set; }
        public DateTime CreateDate { get; set; }
        public bool RecentlyAdded { get; set; }
    }
    public class MiniAttachment
    {
        public string FileName { get; set; }
        public int DBFileID { get; set; }
    }

    public class DialogAttachment
    {
        public bool KeepThis { get; set; }
        public string OrigName { get; set; }
        public string FileName { get; set; }
        public DateTime LastModifiedDate { get; set; }
        public DateTime CreateDate { get; set; }
        public int FileSize { get; set; }
        public string MimeType { get; set; }
    }


    public class NotificationItem
    {
        public int CallID { get; set; }
        public string CallNumber { get; set; }
        public string CallDescription { get; set; }
        public string EQNumber { get; set; }
        public string EQDescription { get; set; }
        public string Note { get; set; }
        public int NoteID { get; set; }
        public int NoteDetailID { get; set; }
        public string FormattedNoteDate { get; set; }
        public DateTime NoteDate { get; set; }
        public bool HasAttachments { get; set; }
        public string Sender { get; set; }
        public bool IsTicket { get; set; }
        public bool ToggleMe { get; set; }
        public List<MiniAttachment> Attachments { get; set; }
        /// <summary>
        /// Starts with an empty, non-null Attachments list, so callers can add to it without a null
        /// check. HasAttachments is a separate flag that adding to the list does not change.
        /// </summary>
        public NotificationItem()
        {
            HasAttachments = false;
            Attachments = new List<MiniAttachment>();
        }

    }
}
