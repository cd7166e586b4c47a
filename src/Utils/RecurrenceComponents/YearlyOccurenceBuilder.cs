/*
 * Expands a yearly series on a fixed month and day. The start's time of day is read in the series
 * zone and used to place the first occurrence relative to this year's pattern date. Each later
 * occurrence is computed from that first date plus interval times index years, so clamping never
 * carries over. IsEnd, CreateOccurrence and the MAX_OCCURRENCE_COUNT cap act as in the other
 * builders.
 */
using static QuabeRia.Apps.Common.Models.Appointments.Recurrence;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;

namespace QuabeRia.Apps.Common.Utils.RecurrenceComponents
{
    public class YearlyOccurenceBuilder : OccurenceBuilder
    {
        public YearlyOccurenceBuilder(AppointmentExtended appt, AppointmentRuleApplayer appointmentRules)
            : base(appt, appointmentRules)
        {
        }

        /// <summary>
        /// Returns date unchanged when the zone id equals the device zone id; otherwise converts it
        /// into that zone through the platform's TimeZoneInfo lookup.
        /// </summary>
        private DateTime ConvertLocalToTimeZone(DateTime date, string timeZone)
        {
            var returnTime = date;

            if (timeZone != App.CurrentApp.LocalTimeZone.Id)
            {
                var timeZoneInfo = App.CurrentApp.UtilsPlatformService.GetTimeZoneInfo(timeZone);

                returnTime = TimeZoneInfo.ConvertTime(date, timeZoneInfo);
            }

            return returnTime;
        }

        protected override IEnumerable<AppointmentExtended> BuildOccurence()
        {
            var appointments = new List<AppointmentExtended>();

            if (_appt.Recurrence != null)
            {
                var recurrencePattern = _appt.Recurrence as YearlyPattern;

                var duration = _appt.End - _appt.Start;
                int interval = 1;

                if (_appt.Recurrence is IntervalPattern intervalPattern)
                {
                    interval = intervalPattern.Interval;
                }

                int index = 1;

                var zoneStart = ConvertLocalToTimeZone(_appt.Start, _appt.StartTimeZoneValue);

                // This year's pattern date with the series-zone time of day; it serves only as the
                // comparison point for zoneStart.
                var outlookDate = new DateTime(_appt.Start.Year, (int)recurrencePattern.Month, recurrencePattern.DayOfMonth, zoneStart.Hour, zoneStart.Minute, zoneStart.Second, DateTimeKind.Local);
                // The same date with the stored time of day, which is where the series starts when
                // it moves to a pattern date.
                var startDate = new DateTime(_appt.Start.Year, (int)recurrencePattern.Month, recurrencePattern.DayOfMonth, _appt.Start.Hour, _appt.Start.Minute, _appt.Start.Second, DateTimeKind.Local);

                // If the start is past this year's pattern date, the series begins on next year's
                // pattern date; before it, on this year's; otherwise on the series start. E.g. an
                // October start with a March pattern begins the following March.
                var dtStart = zoneStart > outlookDate ? startDate.AddYears(1) : zoneStart < outlookDate ? startDate : _appt.Start;

                var current = dtStart;

                do
                {
                    // The UTC value passed on is derived from current through ToUniversalTime.
                    var startUTC = App.CurrentApp.ConvertTime(current.ToUniversalTime());

                    if (IsEnd(current, index))
                    {
                        break;
                    }

                    var appt = CreateOccurrence(startUTC, current, duration, index);
                    if (appt != null)
                    {
                        appointments.Add(appt);
                    }

                    // Recomputed from dtStart rather than stepped, e.g. interval 2 gives dtStart
                    // plus 2, 4 and 6 years, and a 29 February start lands on 28 February in
                    // common years without drifting afterwards.
                    current = dtStart.AddYears(interval * index);

                    index++;
                }
                while (index < AppointmentInstanceGenerator.MAX_OCCURRENCE_COUNT);
            }
            return appointments;
        }
    }
}
