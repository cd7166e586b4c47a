/*
 * Appointment operations that span the server and local stores. One part deletes an appointment,
 * or one occurrence of it, through IApptsService and then drops a deleted series from the folder
 * cache. Another keeps a per-folder calendar view mode in a Realm database keyed by the folder's
 * Base64EntryId. A last part keeps a general view mode in device preferences under a key built
 * from the current user. The server signals a failed delete with a non-empty text reply, which is
 * thrown as DeleteAppointmentException.
 */
using System;
using System.Linq;
using QuabeRia.Apps.Common.Cache;
using QuabeRia.Apps.Common.Http.Services;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Appointments;
using QuabeRia.Apps.Common.Pages;
using QuabeRia.Apps.Common.Utils;
using PropertyChanged;
using Realms;
using System.Threading;
using System.Threading.Tasks;

namespace QuabeRia.Apps.Common.Services.Appointments
{
    public class AppointmentRepo
    {
        readonly IApptsService ApptsService;
        readonly CacheApp CacheApp;
        readonly InternalCalendarStorage CalendarStorage = new InternalCalendarStorage();


        public AppointmentRepo(IApptsService apptsService, CacheApp cacheApp)
        {
            ApptsService = apptsService;
            CacheApp = cacheApp;
            CalendarStorage = new InternalCalendarStorage();
        }



        /// <summary>
        /// Returns true after a single-occurrence delete, which leaves the cache untouched. Returns
        /// false after a whole-appointment delete, which also removes the item from the folder
        /// cache when that cache exists.
        /// </summary>
        public async Task<bool> Delete(Folder folder, AppointmentExtended details, DeleteType deleteType, CancellationToken cancelationToken)
        {

            // Every delete type other than Occurrence sends -1, and so does an Occurrence delete
            // whose OccurrenceIndex is null; an Occurrence delete with index 3 sends 3.
            var occurrenceIndex = deleteType == DeleteType.Occurrence ? (int)(details.OccurrenceIndex ?? -1) : -1;
            var response = await ApptsService.DeleteAppointment(details.UniqueId, occurrenceIndex, cancelationToken);

            // An empty reply means success; any other text becomes the exception message before
            // the cache is touched.
            if (!string.IsNullOrEmpty(response))
            {
                throw new DeleteAppointmentException(response);
            }

            if (deleteType == DeleteType.Occurrence)
            {
                return true;
            }

            // If the folder has no cache entry, the cache step is skipped; the server delete has
            // already succeeded.
            var folderCache = CacheApp.GetFolderCache(folder);
            if (folderCache != null)
            {
                CacheApp.DeleteAppointmentDetails(folderCache, details);
            }

            return false;
        }

        public Task UpdateCalendarView(Folder folder, CalendarViewMode calendarViewMode) => CalendarStorage.UpdateCalendarView(folder.Base64EntryId, calendarViewMode);

        public CalendarViewMode? FetchCalendarView(Folder folder) => CalendarStorage.GetCalendarView(folder.Base64EntryId);

        /// <summary>
        /// Realm-backed store that holds one CalendarData row per folder, with the folder id as its
        /// primary key.
        /// </summary>
        internal class InternalCalendarStorage : RealmRepository
        {
            protected override bool IsCleanable => true;


            /// <summary>
            /// The view mode is stored as its int value, and readers cast it back to
            /// CalendarViewMode.
            /// </summary>
            [Preserve(AllMembers = true)]
            internal class CalendarData : RealmObject
            {
                [PrimaryKey]
                [DoNotNotify]
                public string FolderId { get; set; }

                [DoNotNotify]
                public int ViewMode { get; set; }

            }

            /// <summary>
            /// Upserts within one write transaction: an existing row gets its ViewMode replaced,
            /// otherwise a new row is added, so each folder id keeps a single row.
            /// </summary>
            public async Task UpdateCalendarView(string folderId, CalendarViewMode calendarViewMode)
            {
                // The realm is disposed only once WriteAsync has finished.
                using (var realm = RealmInstance())
                {
                    await realm.WriteAsync(db =>
                    {
                        var instance = db.All<CalendarData>().FirstOrDefault(it => it.FolderId == folderId);

                        if (instance != null)
                        {
                            instance.ViewMode = (int)calendarViewMode;
                        }
                        else
                        {
                            db.Add(new CalendarData { FolderId = folderId, ViewMode = (int)calendarViewMode });
                        }
                    });
                }
            }

            /// <summary>
            /// Returns null when nothing was saved for the folder, so callers choose their own
            /// default; the stored int is cast back without a range check.
            /// </summary>
            public CalendarViewMode? GetCalendarView(string folderId)
            {
                using (var realm = RealmInstance())
                {
                    var data = realm.All<CalendarData>().FirstOrDefault(it => it.FolderId == folderId);

                    if (data != null)
                    {
                        return (CalendarViewMode)data.ViewMode;
                    }
                    return null;
                }
            }
        }

    }

    /// <summary>
    /// Carries the server's non-empty delete reply as its message.
    /// </summary>
    public class DeleteAppointmentException : Exception
    {
        public DeleteAppointmentException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Stores a single calendar view mode for the current user in Xamarin.Essentials Preferences.
    /// </summary>
    public class SimpleGeneralCalendarViewPreferenceStorage : IGeneralCalendarViewPreferenceStorage
    {
        private const string CalendarViewKey = "CalendarView";

        private readonly CalendarViewMode DefaultViewMode;
        private readonly Services.User.ICachedUserProvider UserProvider;


        public SimpleGeneralCalendarViewPreferenceStorage(Services.User.ICachedUserProvider userProvider, CalendarViewMode defaultViewMode)
        {
            UserProvider = userProvider;
            this.DefaultViewMode = defaultViewMode;
        }

        public CalendarViewMode GetViewMode()
        {
            // Returns the default given to the constructor when nothing is saved under the key.
            var intValue = Xamarin.Essentials.Preferences.Get(CreateKey(), (int)DefaultViewMode);
            return (CalendarViewMode)intValue;
        }

        public void SaveViewMode(CalendarViewMode calendarViewMode)
        {
            Xamarin.Essentials.Preferences.Set(CreateKey(), (int)calendarViewMode);
        }

        /// <summary>
        /// The key is the user's SourceBase64EntryId followed by "CalendarView"; with no user the
        /// key is null, and that null is passed to Preferences unchanged.
        /// </summary>
        string CreateKey()
        {
            var user = UserProvider.GetUser();
            return user == null ? null : user.SourceBase64EntryId + CalendarViewKey;
        }
    }
}
