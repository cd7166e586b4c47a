/*
 * Expands a recurring appointment into daily occurrences. It steps the start forward by the
 * pattern's interval until IsEnd reports the series is over or the occurrence cap is reached.
 * Three start values advance together: the device-time start handed to each occurrence, the start
 * as seen in the series' own zone for the end test, and its UTC form converted for display.
 */
using QuabeRia.Apps.Common.Models.Appointments;
using static QuabeRia.Apps.Common.Models.Appointments.Recurrence;
using System;
using System.Collections.Generic;

namespace QuabeRia.Apps.Common.Utils.RecurrenceComponents
{
    /// <summary>
    /// Expands a daily series into one occurrence every Interval days.
    /// </summary>
    public class DailyOccurenceBuilder : OccurenceBuilder
    {
        public DailyOccurenceBuilder(AppointmentExtended appt, AppointmentRuleApplayer appointmentRules)
            : base(appt, appointmentRules)
        {
        }

        protected override IEnumerable<AppointmentExtended> BuildOccurence()
        {
            var appointments = new List<AppointmentExtended>();

            if (_appt.Recurrence != null)
            {
                var duration = _appt.End - _appt.Start;
                // The interval stays 1 unless the pattern gives a positive one, so a zero Interval
                // cannot repeat the same day.
                int interval = 1;

                if (_appt.Recurrence is IntervalPattern intervalPattern && intervalPattern.Interval > 0)
                {
                    interval = intervalPattern.Interval;
                }

                int index = 1;
                var currentStart = _appt.Start;

                var localStart = currentStart;
                // All-day starts skip the UTC conversion, so their date stays as is.
                var currentStartUtc = _appt.IsAllDay ? currentStart : localStart.ToUniversalTime();
                // As in the weekly builder, a timed series in another zone keeps its wall-clock
                // time in that zone; all-day series stay in device dates.
                if (!_appt.IsAllDay && !App.CurrentApp.IsEqualToLocalTimezone(_appt.StartTimeZoneValue))
                {
                    localStart = TimeZoneInfo.ConvertTime(_appt.Start, _appt.StartTimeZone);
                    currentStartUtc = App.CurrentApp.UtilsPlatformService.ConvertTimeToUtc(localStart, _appt.StartTimeZone);
                }

                do
                {
                    var startUTC = App.CurrentApp.ConvertTime(currentStartUtc);

                    // The end test runs before the occurrence is built, so the occurrence that
                    // meets it is not added.
                    if (IsEnd(localStart, index))
                    {
                        break;
                    }

                    // A null result skips that day, but index still counts it.
                    var appt = CreateOccurrence(startUTC, currentStart, duration, index);
                    if (appt != null)
                    {
                        appointments.Add(appt);
                    }

                    currentStart = currentStart.AddDays(interval);
                    localStart = localStart.AddDays(interval);
                    // UTC is recomputed from the advanced wall-clock start rather than by adding
                    // days to the old UTC value. This keeps the local hour across a
                    // daylight-saving shift: a 09:00 series stays at 09:00.
                    currentStartUtc = _appt.IsAllDay ? currentStart : App.CurrentApp.IsEqualToLocalTimezone(_appt.StartTimeZoneValue) ? localStart.ToUniversalTime() : App.CurrentApp.UtilsPlatformService.ConvertTimeToUtc(localStart, _appt.StartTimeZone);

                    // The 3000 cap stops a series that has no end condition.
                    index++;
                }
                while (index < AppointmentInstanceGenerator.MAX_OCCURRENCE_COUNT);
            }

            return appointments;
        }
    }
}
