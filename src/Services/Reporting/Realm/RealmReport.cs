/*
 * Holds one stored report as a Realm row keyed by Id; the time is kept as an offset so it reads
 * back as UTC.
 */
using System;
using Realms;

namespace QuabeRia.Apps.Common.Services.Reporting.Realm
{
    /// <summary>
    /// Realm record of an unsent Report.
    /// </summary>
    public class RealmReport : RealmObject
    {
        [PrimaryKey]
        public string Id { get; set; }

        public string Subject { get; set; }

        public string Message { get; set; }

        public bool IsCrash { get; set; }

        public DateTimeOffset TimeUtc { get; set; }

        public string Timezone { get; set; }
    }
}
