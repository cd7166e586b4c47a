/*
 * Pairs a calendar date with a count and an array of color strings.
 */
using System;
namespace QuabeRia.Apps.Common.Models
{
    public class AppointmentDayInfo
    {
        public DateTime Date { get; set; }

        public int Count { get; set; }

        public string[] Colors { get; set; }
    }
}
