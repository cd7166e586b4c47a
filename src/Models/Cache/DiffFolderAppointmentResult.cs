using System.Collections.Generic;

namespace QuabeRia.Apps.Common.Models.Cache
{
    /// <summary>
    /// One page of appointment changes after a watermark.
    /// </summary>
    public class DiffFolderAppointmentResult
    {
        public IEnumerable<DiffFolderAppointmentItem> AppointmentItems { get; set; }
        public bool MoreAvaliable { get; set; }
        public string NextWatermark { get; set; }
    }

    /// <summary>
    /// AppointmentDetails may be null for a Delete, which then carries only UniqueId.
    /// </summary>
    public class DiffFolderAppointmentItem
    {
        public SyncActionType Action { get; set; }
        public string UniqueId { get; set; }
        public AppointmentCacheItem AppointmentDetails { get; set; }
    }
}
