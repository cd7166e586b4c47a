/*
 * Stores contact folder diff chunks under a pair of folder id and watermark. Reads are
 * synchronous, while adding, removing and recording the last handled item return Tasks.
 */
using System.Threading.Tasks;

namespace QuabeRia.Apps.Common.Services.NativeSync.Diff
{
    public interface IDiffContactFolderStorage
    {
        ContactFolderDiffChunk ReadFolderDiff(string folderId, string watermark);
        
        Task AddContactFolderDiff(string folderId, string watermark,
            ContactFolderDiffChunk contactFolderDiffChunk);

        Task RemoveCachedDiff(string folderId, string watermark);

        /// <summary>
        /// Records an int index together with a uniqueId for the folder and watermark pair, giving
        /// a position within the stored chunk.
        /// </summary>
        Task UpdateLastHandledData(string folderId, string watermark, int index,
            string uniqueId);
    }
}
