using QuabeRia.Apps.Common.Models.Appointments;

namespace QuabeRia.Apps.Common.Services.Appointments
{
    /// <summary>
    /// Reads and saves the preferred CalendarViewMode.
    /// </summary>
    public interface IGeneralCalendarViewPreferenceStorage
    {
        CalendarViewMode GetViewMode();

        void SaveViewMode(CalendarViewMode calendarViewMode);
    }
}
