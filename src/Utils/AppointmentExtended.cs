/*
 * Extends the cached appointment record with values ready for display: a Xamarin color, resolved
 * time zones, a parsed Recurrence, an occurrence index and prepared modified occurrences.
 * FromCacheAppointment copies only the fields stored in the cache, leaving the derived ones at
 * their defaults, while CloneExtended copies both kinds. AppointmentRuleApplayer.ApplyRules fills
 * in the colour, zones and Recurrence on such an object in place. A static table lists the show-as
 * choices, and IsEmpty reports whether an appointment carries any user content.
 */
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Appointments;
using QuabeRia.Apps.Common.Models.Cache;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Utils
{
    public class AppointmentExtended : AppointmentCacheItem
    {
        /// <summary>
        /// One static list shared by every caller; ShowAsValues hands out this same mutable
        /// instance, so any change made through it is seen everywhere.
        /// </summary>
        private static List<DetailsField> _showAsValues = new List<DetailsField>
        {
            new DetailsField("Free", "Free"),
            new DetailsField("Tentative", "Tentative"),
            new DetailsField("Busy", "Busy"),
            new DetailsField("OOF", "Out of Office"),
            new DetailsField("WorkingElsewhere", "Working elsewhere")
        };

        public Xamarin.Forms.Color XamarinColor { get; set; }

        public TimeZoneInfo StartTimeZone { get; set; }

        public TimeZoneInfo EndTimeZone { get; set; }

        public Apps.Common.Models.Appointments.Recurrence Recurrence { get; set; }

        public long? OccurrenceIndex { get; set; }

        public static List<DetailsField> ShowAsValues
        {
            get { return _showAsValues; }
        }

        public bool NeedUpdateRecurrence { get; set; }

        public IEnumerable<AppointmentExtended> ExtendedModifiedOcurrences { get; set; }

        /// <summary>
        /// Returns null for a null or empty name. Otherwise it returns the first entry whose Name
        /// equals the argument under ordinal, case-sensitive string ==, or null when no entry
        /// matches.
        /// </summary>
        public static DetailsField GetShowAsField(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            return ShowAsValues.FirstOrDefault(x => x.Name == name);
        }

        /// <summary>
        /// Shallow copy: the attendee arrays, the Recurrence object and the occurrence sequences
        /// are shared with the source by reference, so mutating them through the clone also changes
        /// the original. Only the property slots themselves are independent.
        /// </summary>
        public AppointmentExtended CloneExtended()
        {
            return new AppointmentExtended
            {
                UniqueId = this.UniqueId,
                Subject = this.Subject,
                IsAllDay = this.IsAllDay,
                IsMeeting = this.IsMeeting,
                MeetingState = this.MeetingState,
                Location = this.Location,
                Body = this.Body,
                ItemEffectiveRights = this.ItemEffectiveRights,
                Start = this.Start,
                End = this.End,
                OriginalStart = this.OriginalStart,
                StartTimeZoneValue = this.StartTimeZoneValue,
                EndTimeZoneValue = this.EndTimeZoneValue,
                BusyStatus = this.BusyStatus,
                ConferenceTypeKey = this.ConferenceTypeKey,
                IsReminderSet = this.IsReminderSet,
                ReminderMinutesBeforeStart = this.ReminderMinutesBeforeStart,
                IsOnlineMeeting = this.IsOnlineMeeting,
                ReminderDueBy = this.ReminderDueBy,
                Color = this.Color,
                RequiredAttendees = this.RequiredAttendees,
                OptionalAttendees = this.OptionalAttendees,
                RecurrenceJson = this.RecurrenceJson,
                XamarinColor = this.XamarinColor,
                StartTimeZone = this.StartTimeZone,
                EndTimeZone = this.EndTimeZone,
                Recurrence = this.Recurrence,
                OccurrenceIndex = this.OccurrenceIndex,
                ModifiedOccurrences = this.ModifiedOccurrences,
                DeletedOccurrences = this.DeletedOccurrences,
                HasModifiedOccurences = this.HasModifiedOccurences,
                ExtendedModifiedOcurrences = this.ExtendedModifiedOcurrences
            };
        }

        /// <summary>
        /// Copies only the cache fields, so XamarinColor, StartTimeZone, EndTimeZone, Recurrence,
        /// OccurrenceIndex and ExtendedModifiedOcurrences stay unset until something such as
        /// AppointmentRuleApplayer.ApplyRules derives them. A null cacheItem throws
        /// NullReferenceException.
        /// </summary>
        public static AppointmentExtended FromCacheAppointment(AppointmentCacheItem cacheItem)
        {
            return new AppointmentExtended
            {
                UniqueId = cacheItem.UniqueId,
                Subject = cacheItem.Subject,
                IsAllDay = cacheItem.IsAllDay,
                IsMeeting = cacheItem.IsMeeting,
                MeetingState = cacheItem.MeetingState,
                Location = cacheItem.Location,
                Body = cacheItem.Body,
                ItemEffectiveRights = cacheItem.ItemEffectiveRights,
                RequiredAttendees = cacheItem.RequiredAttendees,
                OptionalAttendees = cacheItem.OptionalAttendees,
                Start = cacheItem.Start,
                End = cacheItem.End,
                OriginalStart = cacheItem.OriginalStart,
                StartTimeZoneValue = cacheItem.StartTimeZoneValue,
                EndTimeZoneValue = cacheItem.EndTimeZoneValue,
                BusyStatus = cacheItem.BusyStatus,
                ConferenceTypeKey = cacheItem.ConferenceTypeKey,
                IsReminderSet = cacheItem.IsReminderSet,
                ReminderMinutesBeforeStart = cacheItem.ReminderMinutesBeforeStart,
                IsOnlineMeeting = cacheItem.IsOnlineMeeting,
                ReminderDueBy = cacheItem.ReminderDueBy,
                Color = cacheItem.Color,
                RecurrenceJson = cacheItem.RecurrenceJson,
                DeletedOccurrences = cacheItem.DeletedOccurrences,
                ModifiedOccurrences = cacheItem.ModifiedOccurrences,
                HasModifiedOccurences = cacheItem.HasModifiedOccurences
            };
        }

        /// <summary>
        /// True only when Subject, Location and Body are all null or empty and both attendee arrays
        /// are null or have no entries. Dates, recurrence, colour and reminders are ignored, so a
        /// bare time slot counts as empty.
        /// </summary>
        public bool IsEmpty()
        {
            if (!string.IsNullOrEmpty(Subject) || !string.IsNullOrEmpty(Location))
                return false;

            if (!string.IsNullOrEmpty(Body))
                return false;

            // && binds tighter than ||, so this reads as (required list non-empty) or (optional
            // list non-empty).
            if (RequiredAttendees != null && RequiredAttendees.Length != 0 || OptionalAttendees != null && OptionalAttendees.Length != 0)
                return false;

            return true;
        }
    }
}
