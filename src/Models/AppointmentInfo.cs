/*
 * A serializable appointment record holding subject, timing, time zone, reminder and color data,
 * plus an equality check against a Utils.AppointmentExtended. The Local-suffixed properties return
 * the raw value for timed items and only its date part for all-day items. IsEqual first requires
 * subject, all-day flag, location and busy status to match. It then compares exact start, end and
 * time zone strings for timed items, or day-level start and end for all-day ones, shifting a
 * meeting's start through UpdateAllDayIsMeetingDateTime first.
 */
using System;

namespace QuabeRia.Apps.Common.Models
{
    [Serializable]
    public class AppointmentInfo
    {
        /// <summary>
        /// Fallback returned by Color whenever _color is null or empty.
        /// </summary>
        public const string COLOR_NONE = "#32bea6";

        public string UniqueId { get; set; }
        public string Subject { get; set; }
        public bool IsAllDay { get; set; }
        public bool IsMeeting { get; set; }
        public int MeetingState { get; set; }        
        public string Location { get; set; }
        public string StartDateTime { get; set; }
        public DateTime Start { get; set; }
        /// <summary>
        /// For an all-day item the time of day is dropped, so a 14:30 start reads as midnight of
        /// the same day.
        /// </summary>
        public DateTime StartLocal { get { if (IsAllDay) { return Start.Date; } else return Start; } }
        public DateTime OriginalStart { get; set; }
        public DateTime OriginalStartLocal { get { if (IsAllDay) { return OriginalStart.Date; } else return OriginalStart; } }
        public string EndDateTime { get; set; }
        public DateTime End { get; set; }
        public DateTime EndLocal { get { if (IsAllDay) { return End.Date; } else return End; } }
        public TimeZoneInfo StartTimeZone { get; set; }
        public string StartTimeZoneValue { get; set; }
        public TimeZoneInfo EndTimeZone { get; set; }
        public string EndTimeZoneValue { get; set; }
        public string BusyStatus { get; set; }
        public string ConferenceTypeKey { get; set; }        
        public bool IsReminderSet { get; set; }
        public int ReminderMinutesBeforeStart { get; set; }
        public bool IsOnlineMeeting { get; set; }        
        public string ReminderDueBy { get; set; }
        /// <summary>
        /// Public backing field for Color, so callers can read the raw value, which starts as an
        /// empty string.
        /// </summary>
        public string _color = "";
        public string Color
        {
            get
            {
                return !string.IsNullOrEmpty(_color) ? _color : COLOR_NONE;
            }
            set
            {
                _color = value;
            }
        }
        public ItemEffectiveRights ItemEffectiveRights { get; set; }

        /// <summary>
        /// Only for an all-day meeting, an hour above 12 rolls forward to midnight of the next day;
        /// e.g. 23:00 becomes 00:00 the following day, while 12:30 stays as is because its hour is
        /// exactly 12.
        /// </summary>
        public DateTime UpdateAllDayIsMeetingDateTime(DateTime dateTime)
        {
            if (IsAllDay && IsMeeting)
            {
                if (dateTime.Hour > 12)
                {
                    dateTime = dateTime.AddDays(1);
                    dateTime = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, 0, 0, 0);
                }
            }
            return dateTime;
        }

        /// <summary>
        /// Any exception during the comparison is logged and reported as a mismatch rather than
        /// thrown.
        /// </summary>
        public virtual bool IsEqual(Utils.AppointmentExtended apptExtended)
        {
            try
            {
                if (apptExtended == null) return false;
                if (Subject == apptExtended.Subject &&
                    IsAllDay == apptExtended.IsAllDay &&
                    Location == apptExtended.Location &&
                    BusyStatus == apptExtended.BusyStatus)
                {
                    // IsAllDay already matched above, so the else branch below is reached only
                    // when both sides are all-day.
                    if (!apptExtended.IsAllDay && !IsAllDay)
                    {
                        if (Start != apptExtended.Start ||
                            End != apptExtended.End ||
                            StartTimeZoneValue != apptExtended.StartTimeZoneValue ||
                            EndTimeZoneValue != apptExtended.EndTimeZoneValue) return false;
                    }
                    else if (apptExtended.IsAllDay)
                    {
                        var start = apptExtended.Start;
                        var oriStart = Start;
                        if(IsMeeting)
                        {
                            // Only this side's start is adjusted; the other side's start is
                            // compared unchanged.
                            oriStart = UpdateAllDayIsMeetingDateTime(oriStart);
                        }
                        // Starts must fall on the same calendar day and ends must differ by less
                        // than one day; ends 23 hours apart still match, 24 hours apart do not.
                        if (oriStart.Date != start.Date || Math.Abs((apptExtended.End - End).TotalDays) >= 1) return false;
                    }
                }
                else return false;
            }
            catch (Exception ex)
            {
                Utils.Log.Error(ex, false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Empty means both subject and location are null or empty; all other fields are ignored.
        /// </summary>
        public virtual bool IsEmpty()
        {
            if (!string.IsNullOrEmpty(Subject) || !string.IsNullOrEmpty(Location)) return false;
            return true;
        }
    }
}
