using System.Collections.Generic;

namespace QuabeRia.Apps.Common.Models.Cache
{
    /// <summary>
    /// One page of contact changes after a watermark.
    /// </summary>
    public class DiffFolderContactResult
    {
        public IList<DiffFolderContactItem> ContactItems { get; set; }
        public bool MoreAvaliable { get; set; }
        public string NextWatermark { get; set; }
    }

    /// <summary>
    /// ContactDetails may be null for a Delete, which then carries only UniqueId.
    /// </summary>
    public class DiffFolderContactItem
    {
        public SyncActionType Action { get; set; }
        public string UniqueId { get; set; }
        public ContactDetails ContactDetails { get; set; }
    }
}
