/*
 * Prepares an appointment read from the cache for display by running a fixed pipeline over it in
 * place. The steps are colour, date conversion, all-day end adjustment, time zone lookup,
 * recurrence parsing, deleted-occurrence dates, and modified occurrences, which go through the
 * same pipeline recursively. Order matters, because the all-day rule compares dates the conversion
 * step has already produced. The public helpers GetRealLocalDateTime and DaylightSavingTimeShift
 * move dates between the appointment's start zone and the device's local zone, and they read the
 * StartTimeZone that ApplyRules sets.
 */
using QuabeRia.Apps.Common.Models.Appointments;
using QuabeRia.Apps.Common.Models.Cache;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace QuabeRia.Apps.Common.Utils
{
    public class AppointmentRuleApplayer
    {
        /// <summary>
        /// One converter reused for every recurrence deserialization.
        /// </summary>
        private readonly ApptRecurrenceConverter _recConverter = new ApptRecurrenceConverter();

        public void ApplyRules(AppointmentExtended appointment)
        {
            ApplyColorRule(appointment);
            ApplyEndTimeRule(appointment);
            ApplyRadCalendarAllDayRule(appointment);
            ApplyTimeZoneRules(appointment);
            ApplyAttendees(appointment);
            ApplyRecurenceRules(appointment);
            ApplyDeletedOcurrencesRules(appointment);
            ApplyModifiedOccurencesRules(appointment);
        }

        #region privates
        private void ApplyColorRule(AppointmentExtended appointment)
        {
            // A null or empty colour, or the string "0", falls back to AppointmentInfo.COLOR_NONE
            // before being parsed as hex.
            var color = IsColorValid(appointment.Color) ? appointment.Color : Models.AppointmentInfo.COLOR_NONE;
            appointment.XamarinColor = Xamarin.Forms.Color.FromHex(color);
        }

        private bool IsColorValid(string color)
        {
            return !string.IsNullOrEmpty(color) && !"0".Equals(color);
        }

        /// <summary>
        /// All-day dates keep their clock value and are only marked Local; all other dates go
        /// through App.CurrentApp.ConvertTime.
        /// </summary>
        private void ApplyEndTimeRule(AppointmentExtended appointment)
        {
            var start = ConvertStartDate(appointment.Start, appointment);
            var end = ConvertEndDate(appointment.End, appointment);
            var origStart = ConvertStartDate(appointment.OriginalStart, appointment);

            appointment.Start = start;
            appointment.End = end;
            appointment.OriginalStart = origStart;
        }

        /// <summary>
        /// Runs after the dates are converted. An all-day appointment whose start and end fall on
        /// the same calendar date is collapsed to zero length by setting End to Start.
        /// </summary>
        private void ApplyRadCalendarAllDayRule(AppointmentExtended appointment)
        {
            if (appointment.IsAllDay && appointment.Start.Date == appointment.End.Date)
            {
                appointment.End = appointment.Start;
            }
        }

        private void ApplyTimeZoneRules(AppointmentExtended appointment)
        {
            appointment.StartTimeZone = App.CurrentApp.UtilsPlatformService.GetTimeZoneInfo(appointment.StartTimeZoneValue);
            appointment.EndTimeZone = App.CurrentApp.UtilsPlatformService.GetTimeZoneInfo(appointment.EndTimeZoneValue);
        }

        /// <summary>
        /// Blank JSON, or JSON that deserializes to null, leaves Recurrence unchanged. Otherwise
        /// the series end date is converted the same way as the appointment end before the result
        /// is stored.
        /// </summary>
        private void ApplyRecurenceRules(AppointmentExtended appointment)
        {
            if (string.IsNullOrWhiteSpace(appointment.RecurrenceJson))
                return;

            var rec = JsonConvert.DeserializeObject<Recurrence>(appointment.RecurrenceJson, _recConverter);
            if (rec == null)
                return;

            if (rec.HasEnd && rec.EndDate.HasValue)
            {
                rec.EndDate = ConvertEndDate(rec.EndDate.Value, appointment);
            }

            appointment.Recurrence = rec;
        }

        /// <summary>
        /// Shifts curRealDate by the local zone's offset at curLocalDateTime minus the start zone's
        /// offset at curRealDate, hours and minutes separately, then labels the result Local.
        /// Example: start zone UTC+2 and local UTC+5:30 turn 10:00 into 13:30. StartTimeZone must
        /// be set.
        /// </summary>
        public DateTime GetRealLocalDateTime(DateTime curRealDate, AppointmentExtended appt, DateTime curLocalDateTime)
        {
            var apptOffset = appt.StartTimeZone.GetUtcOffset(curRealDate);
            var localOffset = TimeZoneInfo.Local.GetUtcOffset(curLocalDateTime);
            DateTime date = curRealDate.AddHours(localOffset.Hours - apptOffset.Hours);
            date = date.AddMinutes(localOffset.Minutes - apptOffset.Minutes);
            return DateTime.SpecifyKind(date, DateTimeKind.Local);
        }

        /// <summary>
        /// All-day appointments, and those whose start zone equals the local zone, come back
        /// unchanged. Otherwise the date moves one hour when exactly one zone is in daylight saving
        /// time: minus one when only the start zone is, plus one when only the local zone is. While
        /// local time is in daylight saving, the start zone is tested one hour later. Any exception
        /// leaves the date unchanged.
        /// </summary>
        public DateTime DaylightSavingTimeShift(DateTime curStartDate, AppointmentExtended appt)
        {
            if (!appt.IsAllDay)
            {
                try
                {
                    if (!App.CurrentApp.UtilsPlatformService.TimeZoneInfoEquals(appt.StartTimeZone, TimeZoneInfo.Local))
                    {
                        bool localIsDsc = TimeZoneInfo.Local.IsDaylightSavingTime(curStartDate);
                        bool apptIsDsc = IsDaylightSavingTime(appt.StartTimeZone, localIsDsc
                            ? curStartDate.AddHours(1)
                            : curStartDate);

                        if (!localIsDsc && apptIsDsc)
                        {
                            curStartDate = curStartDate.AddHours(-1);
                        }

                        if (localIsDsc && !apptIsDsc)
                        {
                            curStartDate = curStartDate.AddHours(1);
                        }
                    }
                }
                catch
                {
                }
            }

            return curStartDate;
        }

        /// <summary>
        /// Select is deferred, so the dates are converted each time the sequence is enumerated, not
        /// here.
        /// </summary>
        private void ApplyDeletedOcurrencesRules(AppointmentExtended appointment)
        {
            if (appointment.DeletedOccurrences != null && appointment.DeletedOccurrences.Any())
            {
                appointment.DeletedOccurrences =
                    appointment.DeletedOccurrences.Select(s => ConvertStartDate(s, appointment));
            }
        }

        /// <summary>
        /// Skipped when HasModifiedOccurences is false, even if occurrences exist. Each occurrence
        /// is rebuilt from its cache fields, copied and run through the whole pipeline, which
        /// recurses into its own modified occurrences.
        /// </summary>
        private void ApplyModifiedOccurencesRules(AppointmentExtended appointment)
        {
            if (appointment.HasModifiedOccurences && appointment.ModifiedOccurrences != null && appointment.ModifiedOccurrences.Any())
            {
                List<AppointmentExtended> extendedOccurrences = new List<AppointmentExtended>();

                foreach (var occurrence in appointment.ModifiedOccurrences.Select(s => AppointmentExtended.FromCacheAppointment(s)))
                {
                    var clone = occurrence.CloneExtended();
                    this.ApplyRules(clone);
                    extendedOccurrences.Add(clone);
                }

                appointment.ExtendedModifiedOcurrences = extendedOccurrences;
            }
        }

        private void ApplyAttendees(AppointmentExtended appointment)
        {
            if (appointment.IsMeeting)
            {
            }
        }

        /// <summary>
        /// A null zone counts as not in daylight saving. The date is turned to UTC, with an
        /// Unspecified date taken as local, then moved by the zone's base offset. For example,
        /// 09:00 UTC in a UTC+1 zone is tested as 10:00 Unspecified.
        /// </summary>
        private bool IsDaylightSavingTime(TimeZoneInfo timeZoneInfo, DateTime date)
        {
            if(timeZoneInfo == null)
                return false;

            var apptDate = date.ToUniversalTime();
            apptDate = apptDate.AddHours(timeZoneInfo.BaseUtcOffset.Hours);
            apptDate = apptDate.AddMinutes(timeZoneInfo.BaseUtcOffset.Minutes);
            return timeZoneInfo.IsDaylightSavingTime(DateTime.SpecifyKind(apptDate, DateTimeKind.Unspecified));
        }

        private static DateTime ConvertStartDate(DateTime start, AppointmentExtended appt)
        {
            return appt.IsAllDay
                ? DateTime.SpecifyKind(start, DateTimeKind.Local)
                : App.CurrentApp.ConvertTime(start);
        }

        private static DateTime ConvertEndDate(DateTime end, AppointmentExtended appt)
        {
            return appt.IsAllDay
                ? DateTime.SpecifyKind(end, DateTimeKind.Local)
                : App.CurrentApp.ConvertTime(end);
        }

        #endregion

        /// <summary>
        /// An Unspecified date is treated as UTC, and one already marked Local is returned
        /// unchanged.
        /// </summary>
        public static DateTime ToLocalDateTime(DateTime utcDateTime)
        {
            return utcDateTime.ToLocalTime();
        }
    }
}
