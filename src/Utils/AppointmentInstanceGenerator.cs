/*
 * Expands cached calendar items into concrete appointment occurrences and shapes them for month
 * and day views, counting and lookup. Every public query calls Build afresh, which runs each cache
 * item through BuildAppointment (rules applied, recurrences expanded by OccurenceBuilder) and
 * groups the results by the calendar day they start on. The view and lookup methods then skip days
 * outside a fixed year window and project each occurrence into an Appointment. Nothing is cached
 * between calls, so each query rebuilds every occurrence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuabeRia.Apps.Common.Cache;
using QuabeRia.Apps.Common.Models.Appointments;
using QuabeRia.Apps.Common.Models.Cache;
using QuabeRia.Apps.Common.Utils.RecurrenceComponents;


namespace QuabeRia.Apps.Common.Utils
{
    public class AppointmentInstanceGenerator
    {
        public const int MAX_OCCURRENCE_COUNT = 3000;

        public static int MIN_AVAILABLE_YEAR;
        public static int MAX_AVAILABLE_YEAR;

        /// <summary>
        /// Computed once when the type is first used: a process started in year Y accepts Y-5
        /// through Y+5 inclusive, and the bounds stay put if the process runs into a new year.
        /// </summary>
        static AppointmentInstanceGenerator()
        {
            MIN_AVAILABLE_YEAR = DateTime.Now.Year - 5;
            MAX_AVAILABLE_YEAR = DateTime.Now.Year + 5;
        }

        /// <summary>
        /// One rule applier per generator, used by both BuildAppointment overloads and handed to
        /// OccurenceBuilder for recurring items.
        /// </summary>
        private AppointmentRuleApplayer _ruleApplayer = new AppointmentRuleApplayer();

        public AppointmentInstanceGenerator()
        {
        }

        /// <summary>
        /// Days are visited in dictionary order, not by date; only the occurrences within each day
        /// are sorted by AppointmentExtendedComparer.
        /// </summary>
        public IEnumerable<Appointment> BuildApptsForMonthView(FolderCache folderCache)
        {
            List<Appointment> result = new List<Appointment>();

            var cacheAppts = this.Build(folderCache);

            foreach (var index in cacheAppts.Keys)
            {
				if (index.Date.Year < MIN_AVAILABLE_YEAR || index.Date.Year > MAX_AVAILABLE_YEAR) continue;

                var appts = cacheAppts[index];
                appts.Sort(new AppointmentExtendedComparer());

                for (int i = 0; i < appts.Count; i++)
                {
                    AppointmentExtended appt = appts[i];

                    result.Add(new Appointment(
                        appt.Start,
                        AdoptEndTimeForRadCalendar(appt),
                        appt.IsAllDay,
                        appt.Subject,
                        appt.XamarinColor,
                        appt.Location,
                        appt.Location,
                        appt.UniqueId,
                        appt.OccurrenceIndex));
                }
            }

            return result;
        }

        // Rad Calendar cannot display an appt that spreads over several days correctly
        // So we set end time to the last moment of the day if the appt end time and start time in different days
        private DateTime AdoptEndTimeForRadCalendar(AppointmentExtended appt)
        {
            // An item starting at 22:00 on day D and ending at 02:00 on D+1 gets an end of
            // 23:59:59 on D; same-day items keep their real end.
            return appt.Start.Date != appt.End.Date ? appt.Start.Date.AddDays(1).AddSeconds(-1) : appt.End;
        }

        /// <summary>
        /// Returns occurrences touching the given day with their real start and end; unlike the
        /// month view, end times are not clamped.
        /// </summary>
        public IEnumerable<Appointment> BuildApptsForDayView(FolderCache folderCache, DateTime date)
        {
			var cacheAppts = this.Build(folderCache);
			var appointmentsForDay = new List<AppointmentExtended>();

			appointmentsForDay.Sort(new AppointmentExtendedComparer());

			foreach (var index in cacheAppts.Keys)
            {
                if (index.Date.Year < MIN_AVAILABLE_YEAR || index.Date.Year > MAX_AVAILABLE_YEAR) continue;

                var appts = cacheAppts[index];

                foreach (var appt in appts)
				{
					// Three ways in: started on or before the day and ends after its midnight (a
					// 20:00–01:00 item from the previous day qualifies); starts and ends on that
					// day; or is all-day and starts on it.
					if (appt.Start.Date <= date.Date && appt.End > date.Date
						|| appt.Start.Date == appt.End.Date && appt.Start.Date == date.Date
						|| (appt.Start.Date == date.Date && appt.IsAllDay))

                    {
						appointmentsForDay.Add(appt);
                    }
                }
			}

			var returnedAppointments = new List<Appointment>();

			foreach(var appointment in appointmentsForDay)
			{
				returnedAppointments.Add(new Appointment()
				{
					StartDate = appointment.Start,
					EndDate = appointment.End,
					Color = appointment.XamarinColor,
					Title = appointment.Subject,
					Detail = appointment.Location,
					Location = appointment.Location,
					Uid = appointment.UniqueId,
					OccurenceIndex = appointment.OccurrenceIndex
				});
			}

			return returnedAppointments;
        }

        /// <summary>
        /// Counts every built occurrence, including those outside the year window.
        /// </summary>
        public int ApptsCount(FolderCache folderCache)
        {
            var cacheAppts = this.Build(folderCache);
            return cacheAppts.Sum(s => s.Value.Count);
        }

        /// <summary>
        /// Matches on both UniqueId and OccurrenceIndex, so each occurrence of a recurring item is
        /// distinct; returns null if none match, and the last match visited if several do.
        /// </summary>
        public AppointmentExtended GetExtendedAppointment(
            FolderCache folderCache,
            Appointment appointment)
        {
            AppointmentExtended ret = null;
            var appts = this.Build(folderCache);

            foreach (var index in appts.Keys)
            {
                if (index.Date.Year < MIN_AVAILABLE_YEAR || index.Date.Year > MAX_AVAILABLE_YEAR) continue;

                var dayAppts = appts[index];
                dayAppts.Sort(new AppointmentExtendedComparer());


                for (int i = 0; i < dayAppts.Count; i++)
                {
                    AppointmentExtended appt = dayAppts[i];
                    if (appt.UniqueId == appointment.Uid && appt.OccurrenceIndex == appointment.OccurenceIndex)
                    {
                        ret = appt;
                    }
                }
			}

            return ret;
        }

        /// <summary>
        /// A null folderCache yields an empty dictionary. Keys are Start.Date with time stripped,
        /// so a multi-day occurrence is filed only under its start day.
        /// </summary>
        private Dictionary<DateTime, List<AppointmentExtended>> Build(FolderCache folderCache)
        {
            Dictionary<DateTime, List<AppointmentExtended>> ret
                = new Dictionary<DateTime, List<AppointmentExtended>>();

            var appointmentsForBuild = new List<AppointmentExtended>();

            if (folderCache != null)
            {
                var appts = folderCache.GetAppts();

                foreach (var apptCacheItem in appts)
                {
                    appointmentsForBuild.AddRange(BuildAppointment(apptCacheItem));
                }
            }

            foreach (var appt in appointmentsForBuild)
            {
                DateTime appointmentStartTime = appt.Start.Date;

                if (!ret.ContainsKey(appointmentStartTime))
                {
                    ret[appointmentStartTime] = new List<AppointmentExtended>();
                }
                ret[appointmentStartTime].Add(appt);
            }

            return ret;
        }

        /// <summary>
        /// Converts the cache item, applies rules, and expands it into occurrences when it has a
        /// recurrence, otherwise yields it alone; a failure is logged and yields nothing, so one
        /// bad item doesn't stop Build.
        /// </summary>
        public IEnumerable<AppointmentExtended> BuildAppointment(AppointmentCacheItem apptCacheItem)
        {
            try
            {
                AppointmentExtended appt = AppointmentExtended.FromCacheAppointment(apptCacheItem);
                _ruleApplayer.ApplyRules(appt);
                if (appt.Recurrence != null)
                {
                    return OccurenceBuilder.Build(appt, _ruleApplayer);
                }

                return Enumerable.Repeat(appt, 1);
            }
            catch (Exception ex)
            {
                Log.Error(ex, false);
            }
            return Enumerable.Empty<AppointmentExtended>();
        }

        /// <summary>
        /// Same as the cache-item overload but starts from an existing AppointmentExtended,
        /// skipping the conversion.
        /// </summary>
        public IEnumerable<AppointmentExtended> BuildAppointment(AppointmentExtended appt)
        {
            try
            {
                _ruleApplayer.ApplyRules(appt);
                if (appt.Recurrence != null)
                {
                    return OccurenceBuilder.Build(appt, _ruleApplayer);
                }

                return Enumerable.Repeat(appt, 1);
            }
            catch (Exception ex)
            {
                Log.Error(ex, false);
            }
            return Enumerable.Empty<AppointmentExtended>();
        }
    }

}
