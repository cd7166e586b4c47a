/*
 * Expands a recurring appointment into its occurrences. DateExtensions finds month positions such
 * as the nth or last weekday, weekday or weekend day, keeping the input's time of day. Build picks
 * a builder subclass by the runtime type of the recurrence pattern and returns its sequence. IsEnd
 * decides when generation stops, and CreateOccurrence turns a computed start into an instance,
 * skipping deleted dates and reusing stored modified occurrences.
 */
using QuabeRia.Apps.Common.Models.Appointments;
using static QuabeRia.Apps.Common.Models.Appointments.Recurrence;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuabeRia.Apps.Common.Utils.RecurrenceComponents
{
    public static class DateExtensions
    {
        /// <summary>
        /// Values below 7 are cast straight to DayOfWeek, so they must share its Sunday 0 to
        /// Saturday 6 numbering; higher values mean any day, weekend days or weekdays.
        /// </summary>
        public static DateTime? DateOfMonth(this DateTime monthDate, DayOfTheWeek dayOfTheWeek, DayOfTheWeekIndex index)
        {
            if ((int)dayOfTheWeek < 7)
            {
                DayOfWeek dayOfWeek = (DayOfWeek)dayOfTheWeek;
                if (index == DayOfTheWeekIndex.Last)
                    return LastDayOfMonth(monthDate, dayOfWeek);
                else
                    return NDayOfMonth(monthDate, dayOfWeek, (int)index);
            }
            else if (index != DayOfTheWeekIndex.Last)
            {
                // The nth day, weekday or weekend day, counted from the 1st.
                var day = new DateTime(monthDate.Year, monthDate.Month, 1, monthDate.Hour, monthDate.Minute, monthDate.Second);
                // n starts at -1 so the first matching day makes ++n equal 0: (int)index 2 returns
                // the third matching day of the month.
                for (int n = -1; day.Month == monthDate.Month; day = day.AddDays(1))
                {
                    var isWeekend = day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday;
                    // Day matches every date; otherwise a date matches when its weekend status
                    // equals whether WeekendDay was requested, so any other value selects Monday
                    // to Friday.
                    if ((dayOfTheWeek == DayOfTheWeek.Day || isWeekend == (dayOfTheWeek == DayOfTheWeek.WeekendDay)) && ++n == (int)index)
                        return day;
                }
                return null;
            }
            else
            {
                //is day or weekday
                if (dayOfTheWeek == DayOfTheWeek.Day)
                    return LastDayOfMonth(monthDate);
                else
                    return LastDayOfMonth(monthDate, dayOfTheWeek == DayOfTheWeek.Weekday);
            }
        }
        public static DateTime? NDayOfMonth(DateTime monthDate, DayOfWeek dayOfWeek, int position)
        {
            DateTime start = new DateTime(monthDate.Year, monthDate.Month, 1, monthDate.Hour, monthDate.Minute, monthDate.Second);
            DayOfWeek firstDay = start.DayOfWeek;

            // Days from the 1st to the first wanted weekday: a Wednesday (3) 1st with Monday (1)
            // wanted gives (7 - 3 + 1) % 7 = 5, the 6th; position 1 reaches the 13th.
            int startOffset = (7 - (int)firstDay + (int)dayOfWeek) % 7;
            var weekDay = start.AddDays(startOffset + position * 7);
            // A position past the last such weekday spills into the next month and yields null.
            return weekDay.Month == monthDate.Month && weekDay.Year == monthDate.Year ? weekDay : new DateTime?();
        }
        public static DateTime LastDayOfMonth(DateTime monthDate)
        {
            return new DateTime(monthDate.Year, monthDate.Month, DateTime.DaysInMonth(monthDate.Year, monthDate.Month), monthDate.Hour, monthDate.Minute, monthDate.Second);
        }
        public static DateTime LastDayOfMonth(DateTime monthDate, DayOfWeek dayOfWeek)
        {
            DateTime last = LastDayOfMonth(monthDate);

            // Steps back from the last day to the latest wanted weekday on or before it: a Tuesday
            // (2) last day with Friday (5) wanted gives 5 - 2 - 7 = -3.
            return last.AddDays(last.DayOfWeek < dayOfWeek
                ? (int)dayOfWeek - (int)last.DayOfWeek - 7
                : (int)dayOfWeek - (int)last.DayOfWeek);
        }
        public static DateTime LastDayOfMonth(DateTime monthDate, bool weekDay)
        {
            DateTime last = LastDayOfMonth(monthDate);
            // true returns the last Monday-to-Friday date, stepping back two days from Sunday and
            // one from Saturday.
            if (weekDay)
            {
                if (last.DayOfWeek == DayOfWeek.Sunday)
                    return last.AddDays(-2);
                else if (last.DayOfWeek == DayOfWeek.Saturday)
                    return last.AddDays(-1);
            }
            else if (last.DayOfWeek != DayOfWeek.Saturday
                  && last.DayOfWeek != DayOfWeek.Sunday)
            {
                // Subtracting the weekday number lands on the preceding Sunday, e.g. a Wednesday
                // (3) last day moves back three; a month ending on Saturday or Sunday returns that
                // day.
                return last.AddDays(-(int)last.DayOfWeek);
            }
            return last;
        }

    }
    public abstract class OccurenceBuilder
    {
        protected AppointmentExtended _appt;
        protected AppointmentRuleApplayer _rules;

        private OccurenceBuilder() { }
        protected OccurenceBuilder(AppointmentExtended appt, AppointmentRuleApplayer appointmentRules)
        {
            _appt = appt;
            _rules = appointmentRules;
        }

        protected abstract IEnumerable<AppointmentExtended> BuildOccurence();

        protected bool IsEnd(DateTime dateTime, int occurenceIndex)
        {
            try
            {
                DateTime? dtmEnd = null;
                long? occurenceNumber = null;

                // An end date takes precedence over an occurrence count, and neither applies
                // unless HasEnd is set.
                if (_appt.Recurrence.HasEnd)
                {
                    if (_appt.Recurrence.EndDate != null)
                    {
                        dtmEnd = _appt.Recurrence.EndDate;
                    }
                    else
                    {
                        occurenceNumber = _appt.Recurrence.NumberOfOccurrences;
                    }
                }


                if (dtmEnd != null)
                {
                    // Compared by date only, so an occurrence on the end date itself is not
                    // treated as the end.
                    if (dateTime.Date > dtmEnd.Value.Date)
                        return true;
                }
                else if (occurenceNumber != null)
                {
                    // An index equal to the count still passes; with 5 occurrences, index 6 is the
                    // first to end.
                    if (occurenceIndex > occurenceNumber)
                        return true;
                }

                if (dateTime.Date.Year < AppointmentInstanceGenerator.MIN_AVAILABLE_YEAR || dateTime.Date.Year > AppointmentInstanceGenerator.MAX_AVAILABLE_YEAR)
                    return true;
            }
            catch
            {
                //ignore
            }
            // Reached also when any check above throws, so a failure reads as not ended.
            return false;

        }

        /// <summary>
        /// Returns null for a deleted date, so callers must drop null results; matching uses the
        /// date of startWithoutShift, not the possibly shifted curStartDate.
        /// </summary>
        public AppointmentExtended CreateOccurrence(DateTime curStartDate, DateTime startWithoutShift, TimeSpan duration, int occurrenceIndex)
        {
            AppointmentExtended instance = null;
            AppointmentExtended appointmentExtended = null;

            bool excludedDate = false;

            if (_appt.DeletedOccurrences != null && _appt.DeletedOccurrences.Any())
            {
                excludedDate = _appt.DeletedOccurrences.Any(s => s.Date == startWithoutShift.Date);
            }
            if (excludedDate)
                return null;

            if (_appt.ExtendedModifiedOcurrences != null)
            {
                // The first stored modified occurrence whose original start falls on the same
                // calendar date replaces the generated one.
                appointmentExtended = _appt.ExtendedModifiedOcurrences.FirstOrDefault(s => s.OriginalStart.Date == startWithoutShift.Date);
            }

            if (appointmentExtended != null)
            {
                // The stored object itself is returned and mutated: it keeps its own start and end
                // but takes the series' recurrence and time-zone fields.
                instance = appointmentExtended;

                instance.Recurrence = _appt.Recurrence;
                instance.RecurrenceJson = _appt.RecurrenceJson;
                instance.StartTimeZone = _appt.StartTimeZone;
                instance.StartTimeZoneValue = _appt.StartTimeZoneValue;
                instance.EndTimeZone = _appt.EndTimeZone;
                instance.EndTimeZoneValue = _appt.EndTimeZoneValue;
            }
            else
            {
                // Unmodified occurrences are clones of the series placed at curStartDate with the
                // series' duration.
                instance = _appt.CloneExtended();
                instance.Start = curStartDate;
                instance.End = curStartDate + duration;
            }
            instance.UniqueId = _appt.UniqueId;
            instance.OccurrenceIndex = occurrenceIndex;

            return instance;
        }

        public static IEnumerable<AppointmentExtended> Build(AppointmentExtended appt, AppointmentRuleApplayer appointmentRules)
        {
            try
            {
                // A null recurrence, an unrecognised pattern type or an exception here all yield
                // an empty sequence, with exceptions logged first.
                if (appt.Recurrence == null)
                    return Enumerable.Empty<AppointmentExtended>();

                OccurenceBuilder builder = null;

                if (appt.Recurrence is DailyPattern)
                    builder = new DailyOccurenceBuilder(appt, appointmentRules);
                else if (appt.Recurrence is DailyRegenerationPattern)
                    builder = new DailyRegenerationOccurrencesBuilder(appt, appointmentRules);
                else if (appt.Recurrence is WeeklyPattern)
                    builder = new WeeklyOccurenceBuilder(appt, appointmentRules);
                else if (appt.Recurrence is MonthlyPattern)
                    builder = new MonthlyOccurenceBuilder(appt, appointmentRules);
                else if (appt.Recurrence is RelativeMonthlyPattern)
                    builder = new MonthlyOccurenceRelativeBuilder(appt, appointmentRules);
                else if (appt.Recurrence is YearlyPattern)
                    builder = new YearlyOccurenceBuilder(appt, appointmentRules);
                else if (appt.Recurrence is RelativeYearlyPattern)
                    builder = new YearlyOccurenceRelativeBuilder(appt, appointmentRules);

                if (builder != null)
                    return builder.BuildOccurence();
            }
            catch (Exception e)
            {
                Log.Error(e, false);
            }
            return (Enumerable.Empty<AppointmentExtended>());
        }
    }
}
