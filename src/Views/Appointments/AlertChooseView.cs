using System.Collections.Generic;
using System.Linq;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Utils;

namespace QuabeRia.Apps.Common.Views.Appointments
{
    /// <summary>
    /// The "Alert" row; a field's Value holds the minutes before the start, and a non-numeric
    /// Value means no alert.
    /// </summary>
    public class AlertChooseView : SelectItemView
    {
        public AlertChooseView(AppointmentExtended apExtended, List<DetailsField> alertValues)
            : base("Alert", alertValues, CurrentAlert(apExtended, alertValues), false)
        {
        }

        public DetailsField SelectedAlertField => SelectedField;

        /// <summary>
        /// A reminder that the list does not offer is shown as its own field, so saving keeps it.
        /// </summary>
        static DetailsField CurrentAlert(AppointmentExtended apExtended, List<DetailsField> alertValues)
        {
            var values = alertValues ?? new List<DetailsField>();
            if (!apExtended.IsReminderSet)
                return values.FirstOrDefault(f => !int.TryParse(f.Value, out _));

            var minutes = apExtended.ReminderMinutesBeforeStart.ToString();
            return values.FirstOrDefault(f => f.Value == minutes)
                ?? new DetailsField(minutes, UtilsCommon.ConvertToReadbleFormat(apExtended.ReminderMinutesBeforeStart) + " before", minutes);
        }
    }
}
