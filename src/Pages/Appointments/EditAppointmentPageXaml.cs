/*
 * Closes ModelBoundContentPage over EditAppointmentViewModel as an abstract, non-generic page
 * base.
 */
using QuabeRia.Apps.Common.Pages.Base;
using QuabeRia.Apps.Common.ViewModel;

namespace QuabeRia.Apps.Common.Pages.Appointments
{
    public abstract class EditAppointmentPageXaml : ModelBoundContentPage<EditAppointmentViewModel>
    {
    }
}
