/*
 * Two long-backed, serializable enums describe item map entries. The type enum numbers
 * Appointment, Contact and Note from 1. The action enum makes Add zero and therefore the default.
 */
using System;
using Newtonsoft.Json;

namespace QuabeRia.Apps.Common.Models
{
    [Serializable]
    public enum NativeItemMapType : long
    {
        Appointment = 1,
        Contact = 2,
        Note = 3
    }

    [Serializable]
    public enum NativeItemMapAction : long
    {
        Add = 0,
        Remove = 1
    }
}
