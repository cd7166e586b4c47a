namespace QuabeRia.Apps.Common.Utils.RecurrenceComponents
{
    /// <summary>
    /// A calendar item has no completion date to regenerate from, so a regenerating daily series
    /// repeats every Interval days from its start, like a daily one.
    /// </summary>
    public class DailyRegenerationOccurrencesBuilder : DailyOccurenceBuilder
    {
        public DailyRegenerationOccurrencesBuilder(AppointmentExtended appt, AppointmentRuleApplayer appointmentRules)
            : base(appt, appointmentRules)
        {
        }
    }
}
