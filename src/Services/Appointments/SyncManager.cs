/*
 * Pulls appointment changes for a folder from IApptsService and applies them to the local
 * FolderCache through CacheApp. SyncAppointmentFolder pages through diffs using the folder's
 * watermark, while ReadPreviewCache loads one preview batch for a given date. Both run their items
 * through ProcessDiffFolderAppointmentItem, then save the folder cache to file and invoke the
 * caller's callback after each batch. Every server call sends the device's system time zone id
 * from TZDB.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Cache;
using QuabeRia.Apps.Common.Http;
using QuabeRia.Apps.Common.Http.Services;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Cache;
using NodaTime;

namespace QuabeRia.Apps.Common.Services.Appointments
{
	public class SyncManager
	{
		readonly CacheApp CacheApp;
		readonly IApptsService HttpAppointmentService;
		/// <summary>
		/// Resolved once per instance from the system default; its Id is sent with every server
		/// request.
		/// </summary>
		readonly DateTimeZone TimeZone = DateTimeZoneProviders.Tzdb.GetSystemDefault();

		public SyncManager(CacheApp cacheApp, IApptsService httpAppointmentService)
		{
			CacheApp = cacheApp;
			HttpAppointmentService = httpAppointmentService;
		}

        public async Task ReadPreviewCache(DateTime dateTime, FolderCache folderCache, CancellationToken cancellationToken, Action<FolderCache> SyncFolderPageProcessedCallback)
        {
            // Because of ConfigureAwait(false), the rest of the method, including the callback,
            // may run off the calling thread.
            var result = await HttpAppointmentService.GetPreviewCache(folderCache.Base64EntryId, TimeZone.Id, dateTime, cancellationToken).ConfigureAwait(false);

            if (result != null)
            {
                if (result.AppointmentItems != null)
                    await ProcessDiffFolderAppointmentItem(folderCache, result.AppointmentItems, cancellationToken);

                CacheApp.SaveToFile(folderCache);
                SyncFolderPageProcessedCallback?.Invoke(folderCache);

                // Cancellation is checked only after the batch has been saved, so a cancelled call
                // keeps what it already applied.
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

		public async Task SyncAppointmentFolder(FolderCache folderCache, int pageSize, CancellationToken cancellationToken, Action<FolderCache> SyncFolderPageProcessedCallback)
		{
			var isMoreAvaliable = false;

			do
			{
				string waterMark = folderCache?.WaterMark ?? "";

				var itemsDiff = await ReadFolderAppointments(folderCache.Base64EntryId, waterMark, pageSize, TimeZone.Id, cancellationToken).ConfigureAwait(false);
				// Reset before each request so that a null response ends the loop instead of
				// repeating the previous page's flag.
				isMoreAvaliable = false;

				if (itemsDiff != null)
				{

					if (itemsDiff.AppointmentItems != null)
						await ProcessDiffFolderAppointmentItem(folderCache, itemsDiff.AppointmentItems, cancellationToken);

					isMoreAvaliable = itemsDiff.MoreAvaliable;
					// The next watermark is saved to file together with the applied items, so a
					// later run continues after the last saved page.
					folderCache.WaterMark = itemsDiff.NextWatermark;

					CacheApp.SaveToFile(folderCache);
					SyncFolderPageProcessedCallback?.Invoke(folderCache);
					
					cancellationToken.ThrowIfCancellationRequested();
				}

			} while (isMoreAvaliable);
		}

		/// <summary>
		/// Applies each diff item in order: Create and Update store its details, Delete removes it
		/// by UniqueId, and any other action matches no case and has no effect.
		/// </summary>
		async Task ProcessDiffFolderAppointmentItem(FolderCache folderCache, IEnumerable<DiffFolderAppointmentItem> appointmentItems, CancellationToken cancellationToken)
		{
			foreach (DiffFolderAppointmentItem item in appointmentItems)
			{
				// A Create or Update with no details has nothing to store, so it is skipped.
				if ((item.Action == SyncActionType.Create || item.Action == SyncActionType.Update) && item.AppointmentDetails == null)
					continue;
				
				// Each item flagged with modified occurrences costs one extra request; a null or
				// empty reply leaves ModifiedOccurrences as the item already had it.
				if (item.AppointmentDetails != null && item.AppointmentDetails.HasModifiedOccurences)
				{
					var modifiedOccurences = await GetModifiedOccurences(folderCache.Base64EntryId, item.AppointmentDetails.UniqueId, TimeZone.Id, cancellationToken)
						.ConfigureAwait(false);
					if (modifiedOccurences != null && modifiedOccurences.Length > 0)
					{
						item.AppointmentDetails.ModifiedOccurrences = modifiedOccurences;
					}
				}

                AppointmentCacheItem apptDetails = item.AppointmentDetails;
                // A Delete may arrive without details, and a stub holding only the UniqueId is
                // enough for the cache removal.
                if (apptDetails == null && item.Action == SyncActionType.Delete)
                    apptDetails = new AppointmentCacheItem { UniqueId = item.UniqueId };

                switch (item.Action)
                {
                    case SyncActionType.Create:
                        CacheApp.UpdateAppointmentDetails(folderCache, apptDetails);
                        break;
                    case SyncActionType.Update:
                        CacheApp.UpdateAppointmentDetails(folderCache, apptDetails);
                        break;
                    case SyncActionType.Delete:
                        CacheApp.DeleteAppointmentDetails(folderCache, apptDetails);
                        break;
                }
			}
		}

        public Task<DiffFolderAppointmentResult> ReadFolderAppointments(string folderId, string waterMark, int pageSize, string timeZoneId, CancellationToken cancellationToken) => HttpAppointmentService.PostFolderAppointments(folderId, waterMark, pageSize, timeZoneId, cancellationToken);

        public Task<AppointmentCacheItem[]> GetModifiedOccurences(string folderId, string apptId, string timeZoneId, CancellationToken cancellationToken) => HttpAppointmentService.GetModifiedOccurences(folderId, apptId, timeZoneId, cancellationToken);
    }
}
