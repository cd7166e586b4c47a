/*
 * Immutable page of contact changes for a folder, holding the paging state (more-available flag
 * and next watermark) and a resume point made of the index and id of the last contact handled.
 */
using System.Collections.Generic;

namespace QuabeRia.Apps.Common.Services.NativeSync.Diff
{
    public class ContactFolderDiffChunk
    {
        public IList<QuabeRia.Apps.Common.Models.Cache.DiffFolderContactItem> ContactItems { get; }
        public bool MoreAvaliable { get; }
        public string NextWatermark { get; }
        /// <summary>
        /// A value of -1 together with a null id means nothing in the chunk has been handled yet.
        /// </summary>
        public int LastProcessedIndex { get; }
        public string LastProcessedId { get; }

        public ContactFolderDiffChunk(IList<QuabeRia.Apps.Common.Models.Cache.DiffFolderContactItem> contactItems, bool moreAvaliable, string nextWatermark, int lastProcessedIndex, string lastProcessedId)
        {
            ContactItems = contactItems;
            MoreAvaliable = moreAvaliable;
            NextWatermark = nextWatermark;
            LastProcessedIndex = lastProcessedIndex;
            LastProcessedId = lastProcessedId;
        }
    }
}
