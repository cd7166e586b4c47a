/*
 * Saves a chosen calendar view mode through the injected preference storage on a thread-pool task,
 * then raises ViewModeUpdatedEvent with that mode so subscribers can react.
 */
using System;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Appointments;
using QuabeRia.Apps.Common.Services.Appointments;

namespace QuabeRia.Apps.Common.UseCases.Calendar
{
    public class UpdateCalendarViewModeUseCase
    {
        readonly IGeneralCalendarViewPreferenceStorage
            GeneralCalendarViewPrefs;

        public UpdateCalendarViewModeUseCase(IGeneralCalendarViewPreferenceStorage generalCalendarViewPrefs)
        {
            GeneralCalendarViewPrefs = generalCalendarViewPrefs;
        }

        public Task UpdateCalendarViewMode(Folder folder, CalendarViewMode calendarViewMode) => Task.Run(() =>
        {
            GeneralCalendarViewPrefs.SaveViewMode(calendarViewMode);

            // Runs on the thread-pool thread only after the save returns; if SaveViewMode throws,
            // the event is skipped and the returned task faults.
            ViewModeUpdatedEvent?.Invoke(calendarViewMode);
        });

        public event Action<CalendarViewMode> ViewModeUpdatedEvent;
    }
}
