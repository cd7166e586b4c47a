using System;
using System.Collections.Generic;

namespace QuabeRia.Apps.Common.Models.Cache
{
    /// <summary>
    /// An appointment as the server sends it and the folder cache keeps it. RecurrenceJson holds
    /// the series pattern in ApptRecurrenceConverter form; occurrence dates are the series' own.
    /// </summary>
    [Serializable]
    public class AppointmentCacheItem : AppointmentInfo
    {
        public string iCalUid { get; set; }
        public string Body { get; set; }
        public Attendee[] RequiredAttendees { get; set; }
        public Attendee[] OptionalAttendees { get; set; }
        public string RecurrenceJson { get; set; }
        public bool HasModifiedOccurences { get; set; }
        public AppointmentCacheItem[] ModifiedOccurrences { get; set; }
        public IEnumerable<DateTime> DeletedOccurrences { get; set; }
    }
}
