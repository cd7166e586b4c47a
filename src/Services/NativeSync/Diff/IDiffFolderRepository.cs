/*
 * Reads, marks progress in, and cleans contact folder diffs, each keyed by folder id and
 * watermark.
 */
using System.Threading;
using System.Threading.Tasks;

namespace QuabeRia.Apps.Common.Services.NativeSync.Diff
{
    public interface IDiffFolderRepository
    {
        Task<ContactFolderDiffChunk> ReadContactFolderDiff(
            string folderId, string watermark, CancellationToken token);

        /// <summary>
        /// Takes the same index and uniqueId pair that
        /// IDiffContactFolderStorage.UpdateLastHandledData records.
        /// </summary>
        Task RememberLastProcessedContact(string folderId, string watermark, int index, string uniqueId);

        Task CleanContactFolderDiff(string folderId, string watermark);
    }
}
