/*
 * Serves contact-folder diff pages keyed by folder id and watermark. It reads
 * IDiffContactFolderStorage first and falls back to the native sync service, which is asked for 50
 * contacts per page. Non-empty fetched pages are stored, so a later read of the same folder and
 * watermark returns the stored page. That stored page includes the last processed position
 * recorded by RememberLastProcessedContact, and it stays until CleanContactFolderDiff removes it.
 */
using System.Threading;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Http.Services;

namespace QuabeRia.Apps.Common.Services.NativeSync.Diff
{
    public class RealDiffFolderRepository : IDiffFolderRepository
    {
        const int DIFF_PAGE_SIZE = 50;
        readonly INativeSyncService HttpNativeSyncService;
        readonly IDiffContactFolderStorage DiffContactFolderStorage;

        public RealDiffFolderRepository(INativeSyncService httpNativeSyncService, IDiffContactFolderStorage diffContactFolderStorage)
        {
            HttpNativeSyncService = httpNativeSyncService;
            DiffContactFolderStorage = diffContactFolderStorage;
        }

        public async Task<ContactFolderDiffChunk> ReadContactFolderDiff(string folderId, string watermark, CancellationToken token)
        {
            var cachedFolderDiff = DiffContactFolderStorage.ReadFolderDiff(folderId, watermark);

            if (cachedFolderDiff == null)
            {
                var folderDiff = await HttpNativeSyncService.GetContactForFolder(token, folderId, watermark, DIFF_PAGE_SIZE);
                var newChunk = Map(folderDiff);
                // Empty pages are not stored, so reading that watermark again goes back to the
                // server.
                if(newChunk.ContactItems.Count > 0)
                {
                    await DiffContactFolderStorage.AddContactFolderDiff(folderId, watermark, newChunk);
                }
                return newChunk;
            }
            return cachedFolderDiff;
        }

        public async Task CleanContactFolderDiff(string folderId, string watermark)
        {
            await DiffContactFolderStorage.RemoveCachedDiff(folderId, watermark);
        }

        public async Task RememberLastProcessedContact(string folderId, string watermark, int index, string uniqueId)
        {
            await DiffContactFolderStorage.UpdateLastHandledData(folderId, watermark, index, uniqueId);
        }

        /// <summary>
        /// A fresh chunk starts with index -1 and a null id, marking that nothing in it has been
        /// processed.
        /// </summary>
        ContactFolderDiffChunk Map(QuabeRia.Apps.Common.Models.Cache.DiffFolderContactResult diffFolderContactResult) => new ContactFolderDiffChunk(diffFolderContactResult.ContactItems, diffFolderContactResult.MoreAvaliable, diffFolderContactResult.NextWatermark, -1, null);
    }
}
