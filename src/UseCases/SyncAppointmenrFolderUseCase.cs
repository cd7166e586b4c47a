/*
 * Runs appointment folder syncs on the thread pool and reports progress through events rather than
 * return values. Each method looks up the cached folder for the given folder. Only when that cache
 * exists and is an appointment folder does it raise SyncFolderStarted, then
 * SyncFolderPageProcessed for each page the sync manager reports, then SyncFolderFinished.
 * Failures other than cancellation are caught and raised through SyncFolderError, so the returned
 * task still completes normally. All events fire on a background thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Cache;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Enums;
using QuabeRia.Apps.Common.Services.Appointments;

namespace QuabeRia.Apps.Common.UseCases {

    public class SyncAppointmenrFolderUseCase {

        /// <summary>
        /// Page size passed to the sync manager by Sync; the month-based sync takes no page size.
        /// </summary>
        const int SyncPageSize = 100;

        private readonly SyncManager AppointmentSyncManager;
        private readonly CacheApp CacheApp;

        public event Action<FolderCache> SyncFolderStarted;

        public event Action<FolderCache> SyncFolderPageProcessed;

        public event Action<FolderCache> SyncFolderFinished;

        public event Action<Exception> SyncFolderError;

        public SyncAppointmenrFolderUseCase(SyncManager appointmentSyncManager, CacheApp cacheApp) {
            AppointmentSyncManager = appointmentSyncManager;
            CacheApp = cacheApp;
        }

        /// <summary>
        /// Cancellation is rethrown here, so an awaiting caller sees OperationCanceledException,
        /// unlike Sync, which swallows it. A null folder or one without an entry id throws inside
        /// the try, so it surfaces as SyncFolderError rather than as a faulted task.
        /// </summary>
        public Task SyncByYearAndMonth(DateTime dateTime, Folder folder, CancellationToken cancellationToken) {
            return Task.Run(async () => {
                try {
                    if (folder == null || folder.Base64EntryId == null) throw new ArgumentNullException("folder cannot be null and should have EntryId");

                    var folderStored = CacheApp.GetFolderCache(folder);
                    if (folderStored != null && folderStored.Type == ExchangeFolderType.Appointment) {
                        SyncFolderStarted?.Invoke(folderStored);

                        await AppointmentSyncManager.ReadPreviewCache(dateTime, folderStored, cancellationToken,
                        folder => {
                            SyncFolderPageProcessed?.Invoke(folder);
                        });

                        SyncFolderFinished?.Invoke(folderStored);
                    }
                } catch (OperationCanceledException) {
                    //Throw operation cancelled exception if CancellationToken is cancelled
                    throw;
                } catch (Exception e) {
                    SyncFolderError?.Invoke(e);
                }
            });
        }

        /// <summary>
        /// Cancellation ends this task quietly, raising neither Finished nor Error, so a caller
        /// sees the same completion as for a finished sync.
        /// </summary>
        public Task Sync(Folder folder, CancellationToken cancellationToken) {
            return Task.Run(async () => {
                try {
                    if (folder == null || folder.Base64EntryId == null) throw new ArgumentNullException("folder cannot be null and should have EntryId");

                    var folderCache = CacheApp.GetFolderCache(folder);
                    if (folderCache != null && folderCache.Type == ExchangeFolderType.Appointment) {
                        SyncFolderStarted?.Invoke(folderCache);

                        await AppointmentSyncManager.SyncAppointmentFolder(folderCache, SyncPageSize, cancellationToken,
                        folder => {
                            SyncFolderPageProcessed?.Invoke(folder);
                        });
                        SyncFolderFinished?.Invoke(folderCache);
                    }
                } catch (OperationCanceledException) {
                } catch (Exception ex) {
                    SyncFolderError?.Invoke(ex);
                }
            });
        }
    }
}
