using QuabeRia.Apps.Common.Utils;

namespace QuabeRia.Apps.Common.ViewModel
{
    /// <summary>
    /// The single row of the appointment details list: the appointment and the view model that
    /// loads, edits and deletes it.
    /// </summary>
    public class AppointmentDetailsItem
    {
        public AppointmentExtended Details { get; set; }
        public AppointmetnDetailsViewModel ViewModel { get; set; }
    }
}
