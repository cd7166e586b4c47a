/*
 * Decides whether two appointments match, field by field: text, all-day and meeting flags, start
 * and end, time zone names, recurrence, busy status, reminders and both attendee lists. Fields
 * such as UniqueId, Color and MeetingState are not compared. GetHashCode hashes only Subject,
 * which stays consistent because equal appointments must share a Subject.
 */
using QuabeRia.Apps.Common.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuabeRia.Apps.Common.Utils
{
    public class AppointmentExtendedEqualsComparer : IEqualityComparer<AppointmentExtended>
    {
        public bool Equals(AppointmentExtended x, AppointmentExtended y)
        {
            if (!string.Equals(x.Subject, y.Subject))
                return false;

            if (x.IsAllDay != y.IsAllDay)
                return false;

            if(x.IsMeeting != y.IsMeeting)
                return false;

            if (!string.Equals(x.Location, y.Location))
                return false;

            if (!string.Equals(x.Body, y.Body))
                return false;

            if (x.Start != y.Start)
                return false;

            if (x.End != y.End)
                return false;

            if (!string.Equals(x.StartTimeZoneValue, y.StartTimeZoneValue))
                return false;

            if (!string.Equals(x.EndTimeZoneValue, y.EndTimeZoneValue))
                return false;

            // Passes when both recurrences are null; if either is set, the result rests on
            // Recurrence.IsEqual, checked from each non-null side.
            if (x.Recurrence != null && !x.Recurrence.IsEqual(y.Recurrence) || y.Recurrence != null && !y.Recurrence.IsEqual(x.Recurrence))
                return false;

            if (!string.Equals(x.BusyStatus, y.BusyStatus))
                return false;

            if (x.IsReminderSet != y.IsReminderSet)
                return false;

            if (x.ReminderMinutesBeforeStart != y.ReminderMinutesBeforeStart)
                return false;

            // Side effect: null attendee arrays on both arguments are replaced with empty ones.
            // SequenceEqual is order-sensitive, so the same attendees listed in a different order
            // compare unequal.
            if (x.RequiredAttendees == null)
                x.RequiredAttendees = new Attendee[] { };
            if (y.RequiredAttendees == null)
                y.RequiredAttendees = new Attendee[] { };

            if(!x.RequiredAttendees.SequenceEqual(y.RequiredAttendees, new AttendeeEqualsComparer()))
            {
                return false;
            }

            if (x.OptionalAttendees == null)
                x.OptionalAttendees = new Attendee[] { };
            if (y.OptionalAttendees == null)
                y.OptionalAttendees = new Attendee[] { };

            if (!x.OptionalAttendees.SequenceEqual(y.OptionalAttendees, new AttendeeEqualsComparer()))
            {
                return false;
            }

            return true;
        }

        public int GetHashCode(AppointmentExtended obj)
        {
            return obj?.Subject?.GetHashCode() ?? 0;
        }
    }
}
