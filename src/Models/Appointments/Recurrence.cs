/*
 * Models a recurring series as an abstract base with one nested sealed class per pattern kind; the
 * base holds the start and the optional end, and each kind adds its own values. Clone copies a
 * pattern and IsEqual compares two, each override first calling the base version, which checks
 * that both have the same runtime type, then comparing its own fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace QuabeRia.Apps.Common.Models.Appointments
{
    /// <summary>
    /// EWS-style recurrence with the pattern kinds nested. It ends on EndDate, after
    /// NumberOfOccurrences, or never. Stored as JSON through ApptRecurrenceConverter.
    /// </summary>
    public abstract class Recurrence
    {
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int? NumberOfOccurrences { get; set; }

        /// <summary>
        /// Derived from the two end fields, so it is left out of the JSON and never read back.
        /// </summary>
        [JsonIgnore]
        public bool HasEnd => EndDate.HasValue || NumberOfOccurrences.HasValue;

        public virtual Recurrence Clone()
        {
            // A shallow copy, which is enough for the kinds whose fields are all values;
            // WeeklyPattern overrides it to copy its day list.
            return (Recurrence)MemberwiseClone();
        }

        /// <summary>
        /// Same kind, pattern values and end; StartDate is not compared (callers test it apart).
        /// </summary>
        public virtual bool IsEqual(Recurrence other)
        {
            // The exact type test is what lets every override cast other to its own type without a
            // failed cast.
            return other != null && other.GetType() == GetType()
                && EndDate == other.EndDate && NumberOfOccurrences == other.NumberOfOccurrences;
        }

        public abstract class IntervalPattern : Recurrence
        {
            /// <summary>
            /// Defaults to 1, so a new pattern, or JSON without Interval, repeats every period.
            /// </summary>
            public int Interval { get; set; } = 1;

            public override bool IsEqual(Recurrence other)
            {
                return base.IsEqual(other) && Interval == ((IntervalPattern)other).Interval;
            }
        }

        public sealed class DailyPattern : IntervalPattern
        {
        }

        /// <summary>
        /// Next occurrence Interval days after the previous one is completed.
        /// </summary>
        public sealed class DailyRegenerationPattern : IntervalPattern
        {
        }

        public sealed class WeeklyPattern : IntervalPattern
        {
            public IEnumerable<DayOfTheWeek> DaysOfTheWeek { get; set; }
            public DayOfWeek FirstDayOfWeek { get; set; }

            public override Recurrence Clone()
            {
                var clone = (WeeklyPattern)base.Clone();
                // ToList gives the clone its own list, so it neither shares nor later re-runs the
                // original sequence.
                clone.DaysOfTheWeek = DaysOfTheWeek?.ToList();
                return clone;
            }

            public override bool IsEqual(Recurrence other)
            {
                if (!base.IsEqual(other))
                    return false;
                var weekly = (WeeklyPattern)other;
                // A null day list counts as empty, and the set comparison ignores order and
                // duplicates: a list with one day twice equals the same days listed once in
                // another order.
                var days = DaysOfTheWeek ?? Enumerable.Empty<DayOfTheWeek>();
                var otherDays = weekly.DaysOfTheWeek ?? Enumerable.Empty<DayOfTheWeek>();
                return FirstDayOfWeek == weekly.FirstDayOfWeek && new HashSet<DayOfTheWeek>(days).SetEquals(otherDays);
            }
        }

        public sealed class MonthlyPattern : IntervalPattern
        {
            public int DayOfMonth { get; set; }

            public override bool IsEqual(Recurrence other)
            {
                return base.IsEqual(other) && DayOfMonth == ((MonthlyPattern)other).DayOfMonth;
            }
        }

        public sealed class RelativeMonthlyPattern : IntervalPattern
        {
            public DayOfTheWeek DayOfTheWeek { get; set; }
            public DayOfTheWeekIndex DayOfTheWeekIndex { get; set; }

            public override bool IsEqual(Recurrence other)
            {
                var relative = other as RelativeMonthlyPattern;
                // base.IsEqual runs first and fails for anything but a RelativeMonthlyPattern, so
                // relative is never null when its fields are read.
                return base.IsEqual(other) && DayOfTheWeek == relative.DayOfTheWeek && DayOfTheWeekIndex == relative.DayOfTheWeekIndex;
            }
        }

        /// <summary>
        /// Yearly kinds derive from Recurrence directly and so have no Interval to compare.
        /// </summary>
        public sealed class YearlyPattern : Recurrence
        {
            public Month Month { get; set; }
            public int DayOfMonth { get; set; }

            public override bool IsEqual(Recurrence other)
            {
                var yearly = other as YearlyPattern;
                return base.IsEqual(other) && Month == yearly.Month && DayOfMonth == yearly.DayOfMonth;
            }
        }

        public sealed class RelativeYearlyPattern : Recurrence
        {
            public DayOfTheWeek DayOfTheWeek { get; set; }
            public DayOfTheWeekIndex DayOfTheWeekIndex { get; set; }
            public Month Month { get; set; }

            public override bool IsEqual(Recurrence other)
            {
                var relative = other as RelativeYearlyPattern;
                return base.IsEqual(other) && DayOfTheWeek == relative.DayOfTheWeek
                    && DayOfTheWeekIndex == relative.DayOfTheWeekIndex && Month == relative.Month;
            }
        }
    }
}
