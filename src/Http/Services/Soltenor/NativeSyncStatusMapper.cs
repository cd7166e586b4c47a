/*
 * Turns each of the four NativeSyncStatus values the client sends into its lower-case query
 * string; any other value throws ArgumentOutOfRangeException instead of producing a string.
 */
using System;
using QuabeRia.Apps.Common.Models;

namespace QuabeRia.Apps.Common.Http.Services.Soltenor
{
    /// <summary>
    /// Spells a native sync status as the enablenativesync "state" query value.
    /// </summary>
    public class NativeSyncStatusMapper
    {
        public string ToString(NativeSyncStatus status)
        {
            switch (status)
            {
                case NativeSyncStatus.Unknown:
                    return "unknown";
                case NativeSyncStatus.Enabled:
                    return "enabled";
                case NativeSyncStatus.Disabled:
                    return "disabled";
                case NativeSyncStatus.RemovingContacts:
                    return "removingcontacts";
                default:
                    // The exception carries the rejected value as its ActualValue.
                    throw new ArgumentOutOfRangeException(nameof(status), status, "The client does not send this state");
            }
        }
    }
}
