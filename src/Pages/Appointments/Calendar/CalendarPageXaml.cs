/*
 * Gives CalendarPage a non-generic base that ties it to CalendarViewModel through
 * ModelBoundContentPage.
 */
using QuabeRia.Apps.Common.Pages.Base;
using QuabeRia.Apps.Common.ViewModel.Appointments.Calendar;

namespace QuabeRia.Apps.Common.Pages.Appointments.Calendar
{
    public abstract class CalendarPageXaml : ModelBoundContentPage<CalendarViewModel>
    {
    }
}
