using System.Collections.Generic;

namespace QuabeRia.Apps.Common.Models
{
    /// <summary>
    /// Equality is by address, so attendees with the same address, or both without one, count as
    /// equal.
    /// </summary>
    public class AttendeeEqualsComparer : IEqualityComparer<Attendee>
    {
        public bool Equals(Attendee x, Attendee y)
        {
            if (x == null && y == null) return true;
            if (x == null || y == null) return false;
            return string.IsNullOrEmpty(x.Address) ? string.IsNullOrEmpty(y.Address) : x.Address == y.Address;
        }

        public int GetHashCode(Attendee obj)
        {
            if (obj == null) return 0;
            return obj.GetHashCode();
        }
    }
}
