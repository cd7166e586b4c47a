/*
 * Serializable months. January is set to 1, so each value matches its calendar month number; for
 * example, December is 12.
 */
using System;

namespace QuabeRia.Apps.Common.Models.Appointments
{
	[Serializable]
    public enum Month
	{
        January = 1,
        February,
        March,
        April,
        May,
        June,
        July,
        August,
        September,
        October,
        November,
        December
    }
}
