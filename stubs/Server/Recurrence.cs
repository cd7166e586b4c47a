// Stand-in for the QuabeRia API server: finds the date of the n-th occurrence of a series from its RecurrenceJson.
using System.Text.Json.Nodes;

namespace QuabeRia.Stubs.Server
{
    /// <summary>
    /// Reads RecurrenceJson loosely (a kind named by "Type"/"$type"/"Kind"/"Pattern" containing Daily, Weekly,
    /// Monthly, RelativeMonthly, Yearly or RelativeYearly, plus the EWS-style fields of the app's Recurrence
    /// classes) and walks the days from the series start the way the app's builders count (index from 1).
    /// </summary>
    public static class RecurrenceDates
    {
        public static DateTime? OccurrenceStart(AppointmentCacheItem appt, long index) =>
            Occurrences(appt).Where(o => o.Index == index).Select(o => (DateTime?)o.Start).FirstOrDefault();

        /// <summary>Every occurrence start of a series (deleted ones included), with its index from 1.</summary>
        public static IEnumerable<(long Index, DateTime Start)> Occurrences(AppointmentCacheItem appt)
        {
            if (string.IsNullOrWhiteSpace(appt.RecurrenceJson))
                yield break;
            JsonObject r = null;
            try { r = JsonNode.Parse(appt.RecurrenceJson) as JsonObject; } catch { }
            if (r == null) yield break;
            string kind = (Str(r, "Type") ?? Str(r, "$type") ?? Str(r, "Kind") ?? Str(r, "Pattern") ?? "").ToLowerInvariant();
            int interval = Math.Max(1, Int(r, "Interval") ?? 1);
            int? count = Int(r, "NumberOfOccurrences");
            DateTime? end = Date(r, "EndDate");
            var start = appt.Start;
            var days = Days(Get(r, "DaysOfTheWeek"));
            int dayOfMonth = Int(r, "DayOfMonth") ?? start.Day;
            int month = Int(r, "Month") ?? start.Month;
            int weekDay = Int(r, "DayOfTheWeek") ?? (int)start.DayOfWeek;
            int weekIndex = Int(r, "DayOfTheWeekIndex") ?? 0;
            int firstDay = Int(r, "FirstDayOfWeek") ?? 0;
            var weekStart = start.Date.AddDays(-(((int)start.DayOfWeek - firstDay + 7) % 7));

            long n = 0;
            // EWS recurrences with no end date and no occurrence count run on without limit, but
            // this walk stops after the last day of the tenth year after the start year or at the
            // 3000th match, so a later index gets no date from OccurrenceStart.
            for (var d = start.Date; d.Year <= start.Year + 10 && n < 3000; d = d.AddDays(1))
            {
                if (end.HasValue && d > end.Value.Date) yield break;
                int months = (d.Year - start.Year) * 12 + d.Month - start.Month;
                bool match = kind.Contains("relativeyearly") ? d.Month == month && Relative(d, weekDay, weekIndex)
                    : kind.Contains("yearly") ? d.Month == month && d.Day == dayOfMonth
                    : kind.Contains("relativemonthly") ? months % interval == 0 && Relative(d, weekDay, weekIndex)
                    : kind.Contains("monthly") ? months % interval == 0 && d.Day == dayOfMonth
                    : kind.Contains("weekly") ? ((d - weekStart).Days / 7) % interval == 0 && (days.Count == 0 ? d.DayOfWeek == start.DayOfWeek : days.Contains((int)d.DayOfWeek))
                    : kind.Contains("daily") && (d - start.Date).Days % interval == 0;
                if (!match) continue;
                n++;
                if (count.HasValue && n > count.Value) yield break;
                yield return (n, DateTime.SpecifyKind(d + start.TimeOfDay, start.Kind));
            }
        }

        static bool DayMatches(DateTime d, int weekDay) => weekDay switch
        {
            7 => true,
            8 => d.DayOfWeek is not DayOfWeek.Saturday and not DayOfWeek.Sunday,
            9 => d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday,
            _ => (int)d.DayOfWeek == weekDay
        };

        static bool Relative(DateTime d, int weekDay, int weekIndex)
        {
            if (!DayMatches(d, weekDay)) return false;
            var all = Enumerable.Range(1, DateTime.DaysInMonth(d.Year, d.Month)).Select(i => new DateTime(d.Year, d.Month, i)).Where(x => DayMatches(x, weekDay)).ToList();
            return weekIndex >= 4 ? all.Last() == d.Date : all.Count > weekIndex && all[weekIndex] == d.Date;
        }

        static string Str(JsonObject o, string name) => Get(o, name) is JsonValue v && v.TryGetValue(out string s) ? s : null;

        static JsonNode Get(JsonObject o, string name) => o.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

        static int? Int(JsonObject o, string name) => Num(Get(o, name));

        static int? Num(JsonNode n)
        {
            if (n is not JsonValue v) return null;
            if (v.TryGetValue(out int i)) return i;
            if (v.TryGetValue(out string s))
            {
                if (int.TryParse(s, out i)) return i;
                string[] names = ["Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Day", "Weekday", "WeekendDay"];
                string[] idx = ["First", "Second", "Third", "Fourth", "Last"];
                string[] monthNames = ["", "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December"];
                foreach (var list in new[] { names, idx, monthNames })
                {
                    int k = Array.FindIndex(list, x => x.Length > 0 && x.Equals(s, StringComparison.OrdinalIgnoreCase));
                    if (k >= 0) return k;
                }
            }
            return null;
        }

        static DateTime? Date(JsonObject o, string name) => Get(o, name) is JsonValue v && v.TryGetValue(out string s) && DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var d) ? d : null;

        static List<int> Days(JsonNode n) => n is JsonArray a ? a.Select(Num).Where(x => x is >= 0 and < 7).Select(x => x.Value).ToList() : new List<int>();
    }
}
