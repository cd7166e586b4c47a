/*
 * Expands a monthly recurring appointment into its occurrences on a fixed day of the month,
 * clamping that day to the month's length. The loop keeps three starts in step: the start as
 * stored, the start in the series time zone, and its UTC equivalent. On each step the base class's
 * IsEnd decides whether to stop, and CreateOccurrence builds the instance, which is dropped when
 * it returns null. Generation is also capped below
 * AppointmentInstanceGenerator.MAX_OCCURRENCE_COUNT steps.
 */
using QuabeRia.Apps.Common.Models.Appointments;
using static QuabeRia.Apps.Common.Models.Appointments.Recurrence;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;

namespace QuabeRia.Apps.Common.Utils.RecurrenceComponents
{
    public class MonthlyOccurenceBuilder : OccurenceBuilder
    {
        public MonthlyOccurenceBuilder(AppointmentExtended appt, AppointmentRuleApplayer appointmentRules)
            : base(appt, appointmentRules)
        {
        }

        protected override IEnumerable<AppointmentExtended> BuildOccurence()
        {
            var appointments = new List<AppointmentExtended>();

            if (_appt.Recurrence != null)
            {
                // The recurrence must be a MonthlyPattern here, because DayOfMonth is read from
                // this cast result on every step.
                var recurrencePattern = _appt.Recurrence as MonthlyPattern;
                // Every occurrence keeps the master's length, End minus Start.
                var duration = _appt.End - _appt.Start;
                int interval = 0;

                if (_appt.Recurrence is IntervalPattern intervalPattern)
                {
                    interval = intervalPattern.Interval;
                }

                int index = 1;
                var currentStart = _appt.Start;
                int dayOfMonth = 0;

                var localStart = currentStart;
                // All-day appointments keep their start as it is, with no UTC conversion, so the
                // calendar date is not moved by a zone offset.
                var currentStartUtc = _appt.IsAllDay ? currentStart : localStart.ToUniversalTime();
                // When the series zone differs from the device zone, the day and time are read in
                // the series zone and UTC is computed from that zone time.
                if (!App.CurrentApp.IsEqualToLocalTimezone(_appt.StartTimeZoneValue))
                {
                    localStart = TimeZoneInfo.ConvertTime(_appt.Start, _appt.StartTimeZone);
                    currentStartUtc = App.CurrentApp.UtilsPlatformService.ConvertTimeToUtc(localStart, _appt.StartTimeZone);
                }

                do
                {
                    var daysInMonth = DateTime.DaysInMonth(localStart.Year, localStart.Month);

                    dayOfMonth = recurrencePattern.DayOfMonth;

                    // Clamps to the month's last day, so a DayOfMonth of 31 in a 30-day month
                    // gives the 30th.
                    if (recurrencePattern.DayOfMonth > daysInMonth)
                    {
                        dayOfMonth = daysInMonth;
                    }
                    if (localStart.Day < dayOfMonth)
                    {
                        // Moves forward to the pattern day (or the month's last day) within the
                        // same month, e.g. a start on the 3rd with DayOfMonth 15 moves 12 days.
                        // All three starts move together so they stay in step.
                        var days = dayOfMonth - localStart.Day;

                        if (days > 0)
                        {
                            localStart = localStart.AddDays(days);
                            currentStartUtc = currentStartUtc.AddDays(days);
                            currentStart = currentStart.AddDays(days);
                        }
                    }

                    var startUTC = App.CurrentApp.ConvertTime(currentStartUtc);

                    // IsEnd is checked before the occurrence is created, so the step that meets
                    // the end condition adds nothing; it gets the stored start and the 1-based
                    // index.
                    if (IsEnd(currentStart, index))
                    {
                        break;
                    }

                    var appt = CreateOccurrence(startUTC, currentStart, duration, index);
                    if (appt != null)
                    {
                        appointments.Add(appt);
                    }

                    // AddMonths clamps to shorter months, so the 31st can become the 30th; on the
                    // next pass the day-of-month step moves it forward again when the month has a
                    // later day, e.g. 30 April plus one month becomes 31 May.
                    currentStart = currentStart.AddMonths(interval);

                    localStart = localStart.AddMonths(interval);
                    // UTC is recomputed from the zone start instead of adding months to the old
                    // UTC value, so a daylight-saving change between the months is picked up by
                    // the conversion.
                    currentStartUtc = _appt.IsAllDay ? currentStart : App.CurrentApp.IsEqualToLocalTimezone(_appt.StartTimeZoneValue) ? localStart.ToUniversalTime() : App.CurrentApp.UtilsPlatformService.ConvertTimeToUtc(localStart, _appt.StartTimeZone);


                    // index counts steps and feeds both IsEnd and the loop's cap.
                    index++;
                }
                while (index < AppointmentInstanceGenerator.MAX_OCCURRENCE_COUNT);
            }

            return appointments;
        }
    }
}
