/*
 * Connects app lifecycle calls (logout, profile load and profile update) to the native sync flow,
 * the sync controller and the periodic scheduler. The constructor subscribes to the flow's enabled
 * and disabled events, so later status changes start or cancel the periodic schedule. On profile
 * load, folders are reloaded, then the schedule is started directly if the user is already
 * enabled, and then the flow re-evaluates the user's status. Logout cancels jobs on both the flow
 * and the controller.
 */
using System.Threading;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.PlatformServices;
using QuabeRia.Apps.Common.Services.NativeSync;
using QuabeRia.Apps.Common.Services.User;

namespace QuabeRia.Apps.Common.Utils
{
    public class NativeSyncAppDelegate
    {
        private readonly NativeSyncFlow NativeSyncFlow;
        private readonly INativeSyncController ViewModelNativeSyncDelegate;
        private readonly IPeriodicScheduler PeriodicScheduler;
        private readonly ICachedUserProvider UserProvider;

        public NativeSyncAppDelegate(
            NativeSyncFlow nativeSyncFlow,
            IPeriodicScheduler periodicScheduler,
            ICachedUserProvider userProvider,
            INativeSyncController viewModelNativeSyncDelegate
        )
        {
            NativeSyncFlow = nativeSyncFlow;
            UserProvider = userProvider;
            PeriodicScheduler = periodicScheduler;
            ViewModelNativeSyncDelegate = viewModelNativeSyncDelegate;

            // Subscribing here means every later status change reported by the flow drives the
            // scheduler.
            NativeSyncFlow.OnNativeSyncEnabled += NativeSyncFlow_OnNativeSyncEnabled;
            NativeSyncFlow.OnNativeSyncDisabled += NativeSyncFlow_OnNativeSyncDisabled;
        }

        void NativeSyncFlow_OnNativeSyncEnabled()
        {
            PeriodicScheduler.SchedulePeriodicSync();
        }

        void NativeSyncFlow_OnNativeSyncDisabled()
        {
            PeriodicScheduler.CancelPeriodicSync();
        }

        public void LogOut()
        {
            NativeSyncFlow.CancelAnyJob();
            // Both sides are cancelled because the flow and the controller each keep their own
            // jobs.
            ViewModelNativeSyncDelegate.CancelAllJobs();
        }

        public void ProfileUpdated(User user)
        {
            // A new CancellationToken() is the same as CancellationToken.None, so this status
            // handling cannot be cancelled.
            NativeSyncFlow.HandleUpdatedNativeSyncStatus(user, new CancellationToken());
        }

        public void ProfileLoaded(User user)
        {
            NativeSyncFlow.ReloadFolders();

            // Scheduling here depends only on the loaded user's status, before the flow handles
            // that status below.
            if(user.NativeSyncStatus == NativeSyncStatus.Enabled)
                PeriodicScheduler.SchedulePeriodicSync();
            NativeSyncFlow.HandleUpdatedNativeSyncStatus(user, new CancellationToken());
        }
    }
}
