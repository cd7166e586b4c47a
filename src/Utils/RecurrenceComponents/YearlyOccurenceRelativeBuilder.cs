/*
 * Expands a yearly series on the nth given weekday of a given month. The start is converted to the
 * series zone, and each year's date is found with DateOfMonth in that zone. The offset between the
 * stored start and the zone start is then added back to the UTC value given to CreateOccurrence.
 * Years step from the zone start plus interval times counter, and a year without a match is
 * skipped while counter still advances.
 */
using QuabeRia.Apps.Common.Models.Appointments;
using static QuabeRia.Apps.Common.Models.Appointments.Recurrence;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;

namespace QuabeRia.Apps.Common.Utils.RecurrenceComponents
{
  internal class YearlyOccurenceRelativeBuilder : OccurenceBuilder
  {
    public YearlyOccurenceRelativeBuilder(AppointmentExtended appt, AppointmentRuleApplayer appointmentRules)
        : base(appt, appointmentRules)
    {
    }

    protected override IEnumerable<AppointmentExtended> BuildOccurence()
    {
      var appointments = new List<AppointmentExtended>();

      if (_appt.Recurrence != null)
      {
        var recurrencePattern = _appt.Recurrence as RelativeYearlyPattern;

        var duration = _appt.End - _appt.Start;
        int interval = 1;

        if (_appt.Recurrence is IntervalPattern intervalPattern)
        {
          interval = intervalPattern.Interval;
        }

        var dayOfWeek = recurrencePattern.DayOfTheWeek;
        var index = recurrencePattern.DayOfTheWeekIndex;
        var month = recurrencePattern.Month;

        int counter = 1;
        var current = TimeZoneInfo.ConvertTime(_appt.Start, _appt.StartTimeZone);
        // Stored start minus zone start; e.g. if the zone reads 3 hours earlier than the stored
        // value, diffTime is plus 3 hours.
        var diffTime = _appt.Start - current;

        var currentStart = current;
        do
        {
          // The nth weekday is resolved within the pattern month of currentStart's year, which
          // steps from the series-zone start.
          var occurrenceDate = new DateTime(currentStart.Year, (int)month, 1, currentStart.Hour, currentStart.Minute, currentStart.Second).DateOfMonth(dayOfWeek, index);
          if (occurrenceDate == null)
          {
            // A year without that day is skipped; the step still moves on.
            currentStart = current.AddYears(interval * counter);
            counter++;
            continue;
          }

          currentStart = occurrenceDate.Value;
          // UTC is taken from the zone-time date; the occurrence's own start stays that zone-time
          // date.
          var startUTC = App.CurrentApp.ConvertTime(currentStart.ToUniversalTime());

          if (IsEnd(currentStart, counter))
          {
            break;
          }

          // diffTime shifts only the UTC value handed to CreateOccurrence, not currentStart.
          var appt = CreateOccurrence(startUTC.Add(diffTime), currentStart, duration, counter);
          if (appt != null)
          {
            appointments.Add(appt);
          }

          // Built from current, the zone start, rather than from the occurrence date, so each step
          // keeps the start's time of day and lands in the start year plus interval times counter.
          currentStart = current.AddYears(interval * counter);
          counter++;
        }
        while (counter < AppointmentInstanceGenerator.MAX_OCCURRENCE_COUNT);
      }

      return appointments;
    }
  }
}
