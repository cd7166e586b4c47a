/*
 * Serializable enums for contact name order and week day, with Sunday at zero.
 */
using System;

namespace QuabeRia.Apps.Common 
{
    [Serializable]
    public enum ContactNameOrder 
    {
        FirstLast = 0,
        LastFirst = 1,
    }

    [Serializable]
    public enum WeekDay
    {
        Sunday,
        Monday,
    }
}
