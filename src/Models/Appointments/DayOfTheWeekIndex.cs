/*
 * Serializable ordinal positions within a month: First to Fourth, then Last.
 */
using System;

namespace QuabeRia.Apps.Common.Models.Appointments
{
	[Serializable]
    public enum DayOfTheWeekIndex
	{
		First,
		Second,
		Third,
		Fourth,
		Last
	}
}
