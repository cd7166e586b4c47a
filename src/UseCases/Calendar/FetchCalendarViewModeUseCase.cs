/*
 * Reads the stored calendar view mode on a thread-pool thread and hands it to the caller through
 * an optional callback and through ViewModeFetchedEvent.
 */
using System;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Appointments;
using QuabeRia.Apps.Common.Services.Appointments;

namespace QuabeRia.Apps.Common.UseCases.Calendar {

    public class FetchCalendarViewModeUseCase {

        public event Action<CalendarViewMode> ViewModeFetchedEvent;

        private readonly IGeneralCalendarViewPreferenceStorage GeneralCalendarViewPrefs;

        public FetchCalendarViewModeUseCase(IGeneralCalendarViewPreferenceStorage generalCalendarViewPrefs) {
            GeneralCalendarViewPrefs = generalCalendarViewPrefs;
        }

        public Task FetchCalendarViewMode(Folder folder, CalendarViewMode defaultValue) => FetchCalendarViewMode(folder, defaultValue, null);

        /// <summary>
        /// The callback runs before the event, and both run on the thread-pool thread, so UI code
        /// must marshal to the main thread itself; the shorter overload passes no callback, leaving
        /// only the event.
        /// </summary>
        public Task FetchCalendarViewMode(Folder folder, CalendarViewMode defaultValue, Action<CalendarViewMode> fetchedCallback) {
            return Task.Run(() => {
                var calendarViewMode = GeneralCalendarViewPrefs.GetViewMode();
                fetchedCallback?.Invoke(calendarViewMode);
                ViewModeFetchedEvent?.Invoke(calendarViewMode);
            });
        }
    }
}
