namespace QuabeRia.Apps.Common.Services.NativeSync
{
    /// <summary>
    /// Schedules and cancels periodic sync.
    /// </summary>
    public interface IPeriodicScheduler
    {
        void SchedulePeriodicSync();
        void CancelPeriodicSync();
    }
}
