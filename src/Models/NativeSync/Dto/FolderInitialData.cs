using System.Collections.Generic;

namespace QuabeRia.Apps.Common.Models.NativeSync.Dto
{
    /// <summary>
    /// One page of a folder snapshot from nativesync/getInitFolderCache. While IsReady is false
    /// the snapshot is still being prepared and Contacts is empty.
    /// </summary>
    public class FolderInitialData
    {
        public bool IsReady { get; set; }
        public List<ContactDetails> Contacts { get; set; }
        public bool MoreAvaliable { get; set; }
    }
}
