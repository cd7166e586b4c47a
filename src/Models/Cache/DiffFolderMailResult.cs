using System.Collections.Generic;

namespace QuabeRia.Apps.Common.Models.Cache
{
    /// <summary>
    /// One page of mail changes after a watermark, with the folder's current totals.
    /// </summary>
    public class DiffFolderMailResult
    {
        public IEnumerable<DiffFolderMailItem> MailItems { get; set; }
        public string NextWatermark { get; set; }
        public int TotalCount { get; set; }
        public int UnreadCount { get; set; }
        public bool MoreAvaliable { get; set; }
    }

    /// <summary>
    /// MailDetails is set for Create and Update; IsRead is the new state for ReadStatusChanged.
    /// </summary>
    public class DiffFolderMailItem
    {
        public SyncActionType Action { get; set; }
        public string UniqueId { get; set; }
        public bool IsRead { get; set; }
        public string MessageClass { get; set; }
        public MailModel MailDetails { get; set; }
    }
}
