/*
 * Analytics event tracing. Events are traced with a name and string parameters, and constants give
 * the event and parameter key strings.
 */
using System.Collections.Generic;

namespace QuabeRia.Apps.Common.Utils
{
    public static class MobileAnalyticsKeys
    {
        /// <summary>
        /// The value equals the constant's own name.
        /// </summary>
        public const string Successful_o365_login = "Successful_o365_login";

        /// <summary>
        /// These three constants serve as parameter keys in the dictionary passed to Trace.
        /// </summary>
        public const string NameKey = "Name";
        public const string AzureIdKey = "AzureId";
        public const string SmtpKey = "Smtp";
    }

    public interface IMobileAnalytics
    {
        void Trace(string eventName, IDictionary<string, string> parameters);
    }
}
