/*
 * Holds the alert values as a settable list of DetailsField items.
 */
using System.Collections.Generic;

namespace QuabeRia.Apps.Common.Models
{
    public class AvailableAppointmentListValues
    {
        public List<DetailsField> AlertValues { get; set; }
    }
}
