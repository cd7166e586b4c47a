/*
 * Serializable day choices. Seven named days are followed by the groupings Day, Weekday and
 * WeekendDay.
 */
using System;

namespace QuabeRia.Apps.Common.Models.Appointments
{
	[Serializable]
    public enum DayOfTheWeek
	{
		Sunday,
		Monday,
		Tuesday,
		Wednesday,
		Thursday,
		Friday,
		Saturday,
		Day,
		Weekday,
		WeekendDay
	}
}
