/*
 * Expands a weekly series by walking day by day through each week and emitting an occurrence on
 * every selected weekday. The week runs Monday to Sunday or Sunday to Saturday, depending on the
 * pattern's first day. As in the monthly builders, a stored start, a series-zone start and a UTC
 * start advance together; after each full week the walk jumps ahead interval minus one weeks. If
 * the pattern lists no concrete weekdays, the master appointment alone is returned. Helpers turn
 * pattern day values into DayOfWeek, shift weekdays by one day across a zone boundary, and find a
 * start's weekday in its own zone through NodaTime's tz database.
 */
using QuabeRia.Apps.Common.Models.Appointments;
using static QuabeRia.Apps.Common.Models.Appointments.Recurrence;
using Newtonsoft.Json;
using NodaTime.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using static QuabeRia.Apps.Common.Utils.UtilsCommon;

namespace QuabeRia.Apps.Common.Utils.RecurrenceComponents
{
    public class WeeklyOccurenceBuilder : OccurenceBuilder
    {
        public WeeklyOccurenceBuilder(AppointmentExtended appt, AppointmentRuleApplayer appointmentRules)
            : base(appt, appointmentRules)
        {
        }

        protected override IEnumerable<AppointmentExtended> BuildOccurence()
        {
            var appointments = new List<AppointmentExtended>();

            if (_appt.Recurrence != null)
            {
                var recurrencePattern = _appt.Recurrence as WeeklyPattern;

                // Only concrete days count, because GetOriginalRecurrence drops the grouped
                // Weekday and WeekendDay values.
                var days = GetOriginalRecurrence(recurrencePattern);

                // With no days to match, the master appointment itself is returned as the only
                // item and no walk takes place.
                if (days.Length == 0)
                {
                    appointments.Add(_appt);
                    return appointments;
                }

                var duration = _appt.End - _appt.Start;
                int interval = 1;

                if (_appt.Recurrence is IntervalPattern intervalPattern)
                {
                    interval = intervalPattern.Interval;
                }

                var week = BuildWeek(recurrencePattern.FirstDayOfWeek);

                int index = 1;
                bool isBreak = false;

                var currentStart = _appt.Start;

                // For all-day series, the walk starts on the recurrence's own start date when that
                // date is a selected weekday within the master's date span.
                if (_appt.IsAllDay)
                {
                    var startRecurrenceDay = _appt.Recurrence.StartDate.DayOfWeek;

                    if (days.Contains(startRecurrenceDay) && _appt.Recurrence.StartDate >= _appt.Start.Date && _appt.Recurrence.StartDate <= _appt.End.Date)
                    {
                        currentStart = _appt.Recurrence.StartDate;
                    }
                }

                // This is the start day's position in the built week, so the first inner pass
                // covers only the rest of that week; e.g. a Wednesday start in a Monday-first week
                // gives 2, and Wednesday through Sunday are visited.
                int weekStartIndex = week.ToList().IndexOf(currentStart.DayOfWeek);


                var localStart = currentStart;
                var currentStartUtc = _appt.IsAllDay ? currentStart : localStart.ToUniversalTime();
                if (!_appt.IsAllDay && !App.CurrentApp.IsEqualToLocalTimezone(_appt.StartTimeZoneValue))
                {
                    localStart = TimeZoneInfo.ConvertTime(_appt.Start, _appt.StartTimeZone);
                    currentStartUtc = App.CurrentApp.UtilsPlatformService.ConvertTimeToUtc(localStart, _appt.StartTimeZone);
                    // The walk goes by the series-zone day, so the week starts from it.
                    weekStartIndex = week.ToList().IndexOf(localStart.DayOfWeek);
                }

                do
                {
                    // Each pass of this loop is one calendar day, and the weekday test uses
                    // localStart, the series-zone date.
                    for (; weekStartIndex < 7; weekStartIndex++)
                    {

                        var startUTC = App.CurrentApp.ConvertTime(currentStartUtc);
                        var dayOfWeek = localStart.DayOfWeek;

                        // The end check runs on every day, whether it matches or not, so it sees
                        // each day's zone date together with the number the next occurrence would
                        // get.
                        if (IsEnd(localStart, index))
                        {
                            isBreak = true;
                            break;
                        }

                        if (days.Contains(dayOfWeek))
                        {
                            var appt = CreateOccurrence(startUTC, currentStart, duration, index);
                            if (appt != null)
                            {
                                appointments.Add(appt);
                            }

                            // index advances only on selected days, so it numbers occurrences, not
                            // days walked.
                            index++;
                        }

                        currentStart = currentStart.AddDays(1);
                        localStart = localStart.AddDays(1);
                        currentStartUtc = _appt.IsAllDay ? currentStart : App.CurrentApp.IsEqualToLocalTimezone(_appt.StartTimeZoneValue) ? localStart.ToUniversalTime() : App.CurrentApp.UtilsPlatformService.ConvertTimeToUtc(localStart, _appt.StartTimeZone);



                    }
                    // After the first, partial week, every later week is walked from its first
                    // day.
                    weekStartIndex = 0;
                    if (isBreak)
                    {
                        break;
                    }

                    // Skips the off weeks; with interval 3, finishing one week adds 14 days, so
                    // the next walk begins two weeks later.
                    if (interval > 1)
                    {
                        currentStart = currentStart.AddDays(7 * (interval - 1));
                        localStart = localStart.AddDays(7 * (interval - 1));
                        currentStartUtc = _appt.IsAllDay ? currentStart : App.CurrentApp.IsEqualToLocalTimezone(_appt.StartTimeZoneValue) ? localStart.ToUniversalTime() : App.CurrentApp.UtilsPlatformService.ConvertTimeToUtc(localStart, _appt.StartTimeZone);
                    }
                }
                while (index < AppointmentInstanceGenerator.MAX_OCCURRENCE_COUNT);
            }

            return appointments;
        }

        /// <summary>
        /// Returns the seven days starting at Monday when that is the first day; any other first
        /// day gives the Sunday-first order.
        /// </summary>
        private IEnumerable<DayOfWeek> BuildWeek(DayOfWeek firstDayOfWeek)
        {
            if (firstDayOfWeek == DayOfWeek.Monday)
            {
                return new List<DayOfWeek>() { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday };
            }
            else
            {
                return new List<DayOfWeek>() { DayOfWeek.Sunday, DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday };
            }
        }

        private DayOfWeek[] GetOriginalRecurrence(WeeklyPattern weeklyRecurrence)
        {
            // Maps each concrete pattern day through GetDayOfWeek, keeping the pattern's order and
            // any duplicates.
            return weeklyRecurrence.DaysOfTheWeek.Where(d => d != DayOfTheWeek.Weekday && d != DayOfTheWeek.WeekendDay).Select(s => GetDayOfWeek(s)).ToArray();
        }

        /// <summary>
        /// Shifts the selected weekdays by the difference between the master start's stored weekday
        /// and its weekday in the series zone; e.g. stored Monday and zone Sunday give slots 1, so
        /// Friday becomes Saturday.
        /// </summary>
        private DayOfWeek[] GetOriginalRecurrence(AppointmentExtended appt, WeeklyPattern weeklyRecurrence)
        {
            var startDate = appt.IsAllDay ? appt.Start : TimeZoneInfo.ConvertTime(appt.Start, appt.StartTimeZone);
            var dayOfWeek = startDate.DayOfWeek;
            var originalDayOfWeek = appt.Start.DayOfWeek;

            var slots = (int)originalDayOfWeek - (int)dayOfWeek;
            var days = weeklyRecurrence.DaysOfTheWeek.Where(d => d != DayOfTheWeek.Weekday && d != DayOfTheWeek.WeekendDay).Select(s => GetDayOfWeek(s)).ToArray();

            if (slots == 0)
                return days;

            // A difference that wraps across the end of the week shows up as 6 or -6; stored
            // Sunday and zone Saturday give 0 minus 6, which means one day forward, so it becomes
            // 1.
            if (slots == 6)
                slots = -1;
            else if (slots == -6)
                slots = 1;

            for (int i = 0; i < days.Length; i++)
                days[i] = GetShiftedDay(days[i], slots);

            return days;
        }

        /// <summary>
        /// Moves a weekday by one day and wraps at both ends of the week; Sunday and Saturday check
        /// only for -1 and otherwise move forward one day, so the shift is expected to be -1 or 1.
        /// </summary>
        private DayOfWeek GetShiftedDay(DayOfWeek dayOfWeek, int shift)
        {
            switch (dayOfWeek)
            {
                case DayOfWeek.Sunday:
                    return shift == -1 ? DayOfWeek.Saturday : DayOfWeek.Monday;
                case DayOfWeek.Monday:
                case DayOfWeek.Tuesday:
                case DayOfWeek.Wednesday:
                case DayOfWeek.Thursday:
                case DayOfWeek.Friday:
                    return dayOfWeek + shift;
                case DayOfWeek.Saturday:
                    return shift == -1 ? DayOfWeek.Friday : DayOfWeek.Sunday;

                default:
                    return dayOfWeek;
            }
        }

        /// <summary>
        /// Returns start's weekday in the appointment's zone when the appointment is not all-day,
        /// its mapped zone does not list the device zone id, and the two zones' UTC offsets differ.
        /// In every other case, start's own weekday is returned.
        /// </summary>
        public DayOfWeek GetOriginalDayOfWeek(DateTime start, AppointmentExtended appt)
        {
            var dayOfWeek = start.DayOfWeek;

            if (!appt.IsAllDay)
            {
                var appointmentTimezone = App.MappedTimezones.FirstOrDefault(f => f.MappedIanaIds.Contains(appt.StartTimeZoneValue));

                // An exception thrown here, such as one from a null zone that GetZoneOrNull gives
                // for an unknown id, is swallowed, and start's own weekday is returned.
                try
                {
                    bool sameTimezone = false;

                    var currentAppointmentTimezone = NodaTime.DateTimeZoneProviders.Tzdb.GetZoneOrNull(appt.StartTimeZoneValue);
                    var currentLocalTimezone = App.CurrentApp.LocalTimeZone;
                    // Offsets are compared at the current instant, not at start, so zones that
                    // share an offset today count as the same.
                    var instant = NodaTime.SystemClock.Instance.GetCurrentInstant();

                    if (currentAppointmentTimezone.GetUtcOffset(instant) == currentLocalTimezone.GetUtcOffset(instant))
                        sameTimezone = true;

                    if (appointmentTimezone != null && (!appointmentTimezone.MappedIanaIds.Contains(App.CurrentApp.LocalTimeZone.Id) && !sameTimezone))
                    {
                        var timeZone = NodaTime.DateTimeZoneProviders.Tzdb.GetZoneOrNull(appointmentTimezone.MappedIanaIds.FirstOrDefault());
                        var startInstant = NodaTime.Instant.FromUnixTimeTicks(start.Ticks);
                        dayOfWeek = start.Add(TimeSpan.FromTicks(timeZone.GetUtcOffset(startInstant).Ticks)).DayOfWeek;
                    }
                }
                catch
                {
                }
            }

            return dayOfWeek;
        }
    }
}
