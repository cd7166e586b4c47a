/*
 * Holds one calendar item for display, with a text form and value equality; Equals compares all
 * nine fields while the hash mixes only five of them, so equal appointments still hash alike.
 */
using System;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Models.Appointments
{
    /// <summary>
    /// A calendar item shown by RadCalendar; Uid plus OccurenceIndex lead back to the series.
    /// Equal when every field is equal.
    /// </summary>
    public class Appointment : IFormattable
    {
        public Appointment()
        {
        }

        /// <summary>
        /// Copies each argument into its property unchanged; nothing is checked, so an end before
        /// the start or a null title is kept as given.
        /// </summary>
        public Appointment(DateTime startDate, DateTime endDate, bool isAllDay, string title, Color color, string detail, string location, string uid, long? occurenceIndex)
        {
            StartDate = startDate;
            EndDate = endDate;
            IsAllDay = isAllDay;
            Title = title;
            Color = color;
            Detail = detail;
            Location = location;
            Uid = uid;
            OccurenceIndex = occurenceIndex;
        }

        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool IsAllDay { get; set; }
        public Color Color { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public string Location { get; set; }
        public string Uid { get; set; }
        public long? OccurenceIndex { get; set; }

        /// <summary>
        /// The day, the times in the given time format (or "all day") and the title.
        /// </summary>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            // Only the time part takes the caller's format; an all-day item shows the words
            // instead of times, and a null provider uses the current culture.
            var time = IsAllDay ? "all day" : StartDate.ToString(format, formatProvider) + " - " + EndDate.ToString(format, formatProvider);
            return $"{StartDate.ToString("ddd d MMM", formatProvider)} {time} {Title}";
        }

        /// <summary>
        /// With "HH:mm" a timed item reads as short day name, day and month, then for instance
        /// 09:00 - 10:00, then the title.
        /// </summary>
        public override string ToString() => ToString("HH:mm", null);

        public override bool Equals(object obj)
        {
            return obj is Appointment other
                && StartDate == other.StartDate && EndDate == other.EndDate && IsAllDay == other.IsAllDay
                && Color == other.Color && Title == other.Title && Detail == other.Detail
                && Location == other.Location && Uid == other.Uid && OccurenceIndex == other.OccurenceIndex;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Starts from StartDate and folds in each field as hash * 31 + next; unchecked
                // lets the products wrap on overflow instead of throwing, and a null string counts
                // as 0.
                var hash = StartDate.GetHashCode();
                hash = hash * 31 + EndDate.GetHashCode();
                hash = hash * 31 + (Uid?.GetHashCode() ?? 0);
                hash = hash * 31 + OccurenceIndex.GetHashCode();
                return hash * 31 + (Title?.GetHashCode() ?? 0);
            }
        }
    }
}
