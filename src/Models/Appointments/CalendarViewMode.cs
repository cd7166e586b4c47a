/*
 * The four calendar layouts a view can show, from a single day to an agenda.
 */
namespace QuabeRia.Apps.Common.Models.Appointments
{
    public enum CalendarViewMode
    {
        DayView,
        WeekView,
        MonthView,
        AgendaView
    }
}
