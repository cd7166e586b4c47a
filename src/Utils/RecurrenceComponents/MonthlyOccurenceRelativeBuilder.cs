/*
 * Expands a monthly series that falls on the nth given weekday of the month, using the DateOfMonth
 * extension to find that date. Each step is rebuilt from the master start plus interval times
 * counter months, rather than from the previous occurrence, both for the stored start and for the
 * series-zone start, so month-end clamping never carries over. A month where either lookup yields
 * null is skipped, but counter still advances, so it also counts skipped months. IsEnd,
 * CreateOccurrence and the MAX_OCCURRENCE_COUNT cap act as in the fixed-day monthly builder.
 */
using static QuabeRia.Apps.Common.Models.Appointments.Recurrence;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using static QuabeRia.Apps.Common.Utils.UtilsCommon;

namespace QuabeRia.Apps.Common.Utils.RecurrenceComponents
{
  public class MonthlyOccurenceRelativeBuilder : OccurenceBuilder
  {
    public MonthlyOccurenceRelativeBuilder(AppointmentExtended appt, AppointmentRuleApplayer appointmentRules)
        : base(appt, appointmentRules)
    {
    }

    protected override IEnumerable<AppointmentExtended> BuildOccurence()
    {
      var appointments = new List<AppointmentExtended>();

      if (_appt.Recurrence != null)
      {
        // The recurrence must be a RelativeMonthlyPattern; interval stays 1 when the recurrence
        // carries no interval.
        var recurrencePattern = _appt.Recurrence as RelativeMonthlyPattern;
        var duration = _appt.End - _appt.Start;
        int interval = 1;

        if (_appt.Recurrence is IntervalPattern intervalPattern)
        {
          interval = intervalPattern.Interval;
        }

        var dayOfWeek = recurrencePattern.DayOfTheWeek;
        var index = recurrencePattern.DayOfTheWeekIndex;

        int counter = 1;
        var current = _appt.Start;

        var localStart = _appt.Start;
        var currentStart = localStart;
        var currentStartUtc = currentStart.ToUniversalTime();
        if (!App.CurrentApp.IsEqualToLocalTimezone(_appt.StartTimeZoneValue))
        {
          localStart = TimeZoneInfo.ConvertTime(_appt.Start, _appt.StartTimeZone);
          currentStartUtc = App.CurrentApp.UtilsPlatformService.ConvertTimeToUtc(localStart, _appt.StartTimeZone);
        }

        var currentLocalStart = localStart;

        do
        {
          // The nth weekday is looked up separately for the stored start and for the series-zone
          // start; the first becomes the occurrence start and the second is the source of its UTC
          // time.
          var occurrenceDate = current.DateOfMonth(dayOfWeek, index);
          var zoneOccurrenceDate = currentLocalStart.DateOfMonth(dayOfWeek, index);
          if (occurrenceDate == null || zoneOccurrenceDate == null)
          {
            // A month without that day is skipped; the step still moves on.
            current = _appt.Start.AddMonths(interval * counter);
            currentLocalStart = localStart.AddMonths(interval * counter);
            counter++;
            continue;
          }

          // Marked Local so the stored occurrence start always carries the device-local kind.
          current = DateTime.SpecifyKind(occurrenceDate.Value, DateTimeKind.Local);
          currentStartUtc = _appt.IsAllDay ? occurrenceDate.Value : App.CurrentApp.IsEqualToLocalTimezone(_appt.StartTimeZoneValue) ? zoneOccurrenceDate.Value.ToUniversalTime() : App.CurrentApp.UtilsPlatformService.ConvertTimeToUtc(zoneOccurrenceDate.Value, _appt.StartTimeZone);
          // Forced to Utc kind because the all-day branch copies occurrenceDate with whatever kind
          // it had.
          currentStartUtc = DateTime.SpecifyKind(currentStartUtc, DateTimeKind.Utc);

          var startUTC = App.CurrentApp.ConvertTime(currentStartUtc);

          if (IsEnd(current, counter))
          {
            break;
          }

          var appt = CreateOccurrence(startUTC, current, duration, counter);
          if (appt != null)
          {
            appointments.Add(appt);
          }

          // E.g. a start of 10 January with interval 2 gives 10 March on counter 1 and 10 May on
          // counter 2, and the nth weekday is then looked up in those months.
          current = _appt.Start.AddMonths(interval * counter);
          currentLocalStart = localStart.AddMonths(interval * counter);
          counter++;
        }
        while (counter < AppointmentInstanceGenerator.MAX_OCCURRENCE_COUNT);
      }

      return appointments;
    }
  }
}
