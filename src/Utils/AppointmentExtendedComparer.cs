/*
 * Orders appointments by time of day only, ignoring the date, so Monday 09:00 sorts before Sunday
 * 10:00; nulls sort last.
 */
using System;
using System.Collections.Generic;

namespace QuabeRia.Apps.Common.Utils
{
    public class AppointmentExtendedComparer : IComparer<AppointmentExtended>
    {
        public int Compare(AppointmentExtended x, AppointmentExtended y)
        {
            if (x == null) return y == null ? 0 : 1;
            if (y == null) return -1;

            return x.Start.TimeOfDay.CompareTo(y.Start.TimeOfDay);
        }
    }
}
