/*
 * Declares two exception types that carry no extra data, an interface for platform-dependent
 * number parsing, console output and time-zone lookup and conversion, and an extension method that
 * validates email addresses on any implementation of that interface.
 */
using System;

namespace QuabeRia.Apps.Common.PlatformServices
{
    public class NotPermittedException : Exception
    {
        public NotPermittedException()
        {
        }
    }
    public class InternalException : Exception
    {
        public InternalException()
        {
        }
    }
    public interface IUtilsPlatformService
    {
        bool TryParse(string value, out double valOut, string culture = "en-US");

        void ConsoleWriteLine(string error);

        TimeZoneInfo GetTimeZoneInfoById(string id);

        TimeZoneInfo GetTimeZoneInfo(string timeZoneValue);

        DateTime ConvertTimeFromUtc(DateTime dateTime, TimeZoneInfo timeZone);

        DateTime ConvertTimeToUtc(DateTime dateTime, TimeZoneInfo timeZone);

        bool TimeZoneInfoEquals(TimeZoneInfo a, TimeZoneInfo b);

        TimeZoneInfo[] GetAllTimeZones();

        string GetTimeZoneName();


    }

    public static class UtilsPlatformServiceExtensions
    {
        public static bool EmailValidate(this IUtilsPlatformService service, string email)
        {
            // Null, empty or whitespace input counts as valid, so an unfilled optional address
            // passes.
            if (string.IsNullOrWhiteSpace(email))
                return true;

            try
            {
                return new System.ComponentModel.DataAnnotations.EmailAddressAttribute().IsValid(email);

            }
            catch
            {
                // Any exception thrown during validation is reported as an invalid address instead
                // of propagating.
                return false;
            }
        }
    }
}
