/*
 * Client for the native-sync endpoints. It lists folders, pages contact changes from a watermark,
 * fetches photos, and loads and saves the map between backend and native items. It also switches
 * native sync on or off and drives a per-folder initial-data cache through start, paged fetch and
 * clear calls. No call passes a token. The update check and the proceed call turn a 403 reply into
 * InsufficientRightsException through MapForbidden, while other failures pass through unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Cache;
using QuabeRia.Apps.Common.Models.NativeSync.Dto;
using Newtonsoft.Json;

namespace QuabeRia.Apps.Common.Http.Services.Soltenor
{
    public class NativeSyncService : INativeSyncService
    {
        private string nativeSyncGetFolders = "nativesync/getfolders";
        private string nativeSyncGetContactsForFolder = "nativesync/getcontacts";
        private string nativeSyncGetContactPhoto = "nativesync/{0}/contact/{1}/photo";
        private string nativeSyncGetItemsMap = "nativesync/getitemsmap";
        private string nativeSyncSaveItemsMap = "nativesync/saveitemmap";
        private string nativeSyncToggleState = "nativesync/enablenativesync?state={0}";
        private const string NativeSyncStartInitFolder = "nativesync/startInitFolder?folderUid={0}";
        private const string NativeSyncGetInitFolderCache = "nativesync/getInitFolderCache?folderStateUid={0}&skip={1}";
        private const string NativeSyncClearInitFolderCache = "nativesync/clearNativeSyncFolderCache?folderStateUid={0}";
        private const string NativeSyncHasUpdates = "nativesync/hasupdates";
        private const string NativeSyncProceed = "nativesync/proceed";

        /// <summary>
        /// Body for watermark-paged sync requests, also sent by the contacts and mail POST sync
        /// calls.
        /// </summary>
        public class RequestByWatermark
        {
            public string FolderId { get; set; }
            public string WaterMark { get; set; }
            public int PageSize { get; set; }
        }

        public async Task<IReadOnlyList<Folder>> GetFolders(CancellationToken cancelToken)
        {
            var client = new QuabeRiaApiClient(nativeSyncGetFolders);
            var nativeSyncFoldersJson = await client.RequestGetThrowable(cancelToken);
            // A null reply becomes an empty list rather than null, so callers can iterate without
            // a check.
            return nativeSyncFoldersJson != null ? 
                JsonConvert.DeserializeObject<List<Folder>>(nativeSyncFoldersJson) : 
                new List<Folder>();
        }

        public async Task<DiffFolderContactResult> GetContactForFolder(CancellationToken cancelToken, string folderId, string watermark, int pageSize)
        {
            var client = new QuabeRiaApiClient(nativeSyncGetContactsForFolder);

            var request = new RequestByWatermark
            {
                PageSize = pageSize,
                WaterMark = watermark,
                FolderId = folderId
            };

            // The arguments go in the compressed body instead of the path.
            var response = await client.CompressedRequestThrowable(request, cancelToken);

            return JsonConvert.DeserializeObject<DiffFolderContactResult>(response);
        }

        public async Task<Stream> GetContactPhoto(CancellationToken cancelToken, string folderId, string contactId)
        {
            var path = string.Format(nativeSyncGetContactPhoto, folderId, contactId);
            var client = new QuabeRiaApiClient(path);
            // Unlike the photo calls in ContactsService and MeService, failures are not caught
            // here and reach the caller.
            return await client.RequestGetStream(cancelToken);
        }

        public async Task<List<NativeItemMap>> GetItemsMap(CancellationToken cancelToken)
        {
            var client = new QuabeRiaApiClient(nativeSyncGetItemsMap);
            var response = await client.RequestGetThrowable(cancelToken);
            // There is no null guard as in GetFolders, so a null reply makes JsonConvert throw.
            return JsonConvert.DeserializeObject<List<NativeItemMap>>(response);
        }

        public async Task SaveItemsMap(
            CancellationToken cancelToken, 
            IReadOnlyList<NativeItemMap> itemMaps)
        {
            var client = new QuabeRiaApiClient(nativeSyncSaveItemsMap);
            // The reply is discarded, so only an exception signals failure.
            await client.CompressedRequestThrowable(itemMaps, cancelToken);
        }

        public async Task<string> ChangeNativeSyncStatus(CancellationToken cancelToken, NativeSyncStatus status)
        {
            // NativeSyncStatusMapper turns the status enum into the value sent as the state query
            // parameter.
            var mapper = new NativeSyncStatusMapper();
            var path = string.Format(nativeSyncToggleState, mapper.ToString(status));

            var client = new QuabeRiaApiClient(path);
            return await client.RequestThrowable(null, cancelToken);
        }

        public async Task<StartPreparingInitalDataResponse> StartPreparingInitialData(
            string folderId, 
            CancellationToken cancelToken)
        {
            // The path takes the folder id as folderUid, whereas GetInitFolderCache and
            // CleanInitFolderCache take a folder-state id as folderStateUid.
            var path = string.Format(NativeSyncStartInitFolder, folderId);

            var client = new QuabeRiaApiClient(path);

            var resonse = await client.RequestThrowable(null, cancelToken);

            return JsonConvert.DeserializeObject<StartPreparingInitalDataResponse>(resonse);
        }

        public async Task<FolderInitialData> GetInitFolderCache(
            string folderStateGuid, 
            int offset, 
            CancellationToken cancelToken)
        {
            // Offset is sent as skip. Example: state S and offset 200 give
            // nativesync/getInitFolderCache?folderStateUid=S&skip=200.
            var path = string.Format(NativeSyncGetInitFolderCache, folderStateGuid, offset);

            var client = new QuabeRiaApiClient(path);

            var resonse = await client.RequestThrowable(null, cancelToken);

            return JsonConvert.DeserializeObject<FolderInitialData>(resonse);
        }

        public async Task CleanInitFolderCache(
            string folderStateGuid, 
            CancellationToken cancelToken)
        {
            var path = string.Format(NativeSyncClearInitFolderCache, folderStateGuid);

            var client = new QuabeRiaApiClient(path);

            // The reply is discarded.
            await client.RequestThrowable(null, cancelToken);
        }

        /// <summary>
        /// The reply is a JSON boolean, true when a folder changed. A 403 becomes
        /// InsufficientRightsException.
        /// </summary>
        public async Task<LocalNativeSyncStatus> HasUpdatedContactFolders(CancellationToken cancelToken)
        {
            var client = new QuabeRiaApiClient(NativeSyncHasUpdates);
            var response = await MapForbidden(() => client.RequestGetThrowable(cancelToken));
            return JsonConvert.DeserializeObject<bool>(response) ? LocalNativeSyncStatus.HasUpdates : LocalNativeSyncStatus.IsClean;
        }

        public async Task ProceedNativeSync(CancellationToken cancelToken)
        {
            var client = new QuabeRiaApiClient(NativeSyncProceed);
            // Wrapped like the update check, so a 403 becomes InsufficientRightsException; the
            // reply string is discarded.
            await MapForbidden(() => client.RequestThrowable(null, cancelToken));
        }

        /// <summary>
        /// Taking a factory instead of an already started task keeps any exception thrown while the
        /// request is being started inside the try as well.
        /// </summary>
        private static async Task<string> MapForbidden(Func<Task<string>> request)
        {
            try
            {
                return await request();
            }
            catch (RequestFailedException e) when (e.code == 403)
            {
                // Only a RequestFailedException with code 403 is mapped; the original is kept as
                // the inner exception, and every other error propagates unchanged.
                throw new InsufficientRightsException(e.reason, e);
            }
        }
    }
}
