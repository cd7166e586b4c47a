/*
 * Collects error and crash reports with device details and delivers them through a sender, keeping
 * reports that could not be delivered in storage. Init creates the single static instance and
 * starts a background flush of reports stored earlier. The static Track methods build a report and
 * either send it on a worker thread (errors) or store it synchronously (crashes). Stored crashes
 * are therefore sent only by a later Init. Report is the immutable record passed between the
 * builder, storage and the sender.
 */
using QuabeRia.Apps.Common.Http.Services;
using QuabeRia.Apps.Common.Services.Reporting.Realm;
using NodaTime;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuabeRia.Apps.Common.Services.Reporting
{
    public class ErrorReportService
    {
        private readonly IReportStorage ReportStorage;
        private readonly IReportSender ReportSender;

        /// <summary>
        /// Set only by Init, and every static Track method reads it without a null check, so Init
        /// must run before any of them.
        /// </summary>
        private static ErrorReportService _Instance;

        private static ErrorReportService Instance
        {
            get => _Instance;

            set { _Instance = value; }
        }

        /// <summary>
        /// The initializer is overwritten by the constructor, so the flag passed to Init decides.
        /// When it is false the Track methods return at once, but Init still flushes stored
        /// reports.
        /// </summary>
        private readonly bool IsEnabled = true;

        private ErrorReportService(bool isEnabled)
        {
            IsEnabled = isEnabled;
            ReportStorage = new ReportStorage();
            ReportSender = new ReportMeServiceSender();
        }

        public static void Init(bool isEnabled = true)
        {
            Instance = new ErrorReportService(isEnabled);

            // Fire-and-forget: Init returns before stored reports are sent, and
            // SendCollectedReportsSafe swallows any failure.
            Task.Run(() => Instance.SendCollectedReportsSafe());
        }

        private async Task SendCollectedReportsSafe()
        {
            try
            {
                await SendCollectedReports();
            }
            catch (Exception)
            {
            }
        }

        private async Task SendCollectedReports()
        {
            var reports = await ReportStorage.GetStoredItems();
            foreach (var report in reports)
            {
                // Each report is removed only after its send completes. If a send throws, the loop
                // stops there, and that report and all later ones stay stored for the next Init.
                await ReportSender.Send(report);
                await ReportStorage.Remove(report);
            }
        }

        public static void TrackError(string message)
        {
            if (!Instance.IsEnabled) return;
            // Runs on the thread pool so the caller does not wait on the network. SendReport falls
            // back to storage if sending throws.
            Task.Run(() => Instance.SendReport(Instance.CreateReport("Error occured", "Error", message)));
        }

        public static void TrackError(string formattedMessage, params object[] args)
        {
            if (!Instance.IsEnabled) return;
            // The message is formatted inside the task, so a FormatException from string.Format is
            // raised in the task, not in the caller.
            Task.Run(() => Instance.SendReport(Instance.CreateReport("Error occured", "Error", string.Format(formattedMessage, args))));
        }

        public static void TrackError(Exception exception)
        {
            if (!Instance.IsEnabled) return;
            Task.Run(() => Instance.SendReport(Instance.CreateReport("Exception error", "Exception", exception.ToString())));
        }

        public static void TrackCrash(Exception exception)
        {
            if (!Instance.IsEnabled) return;
            // Crashes are stored, not sent: Collect blocks until storage finishes, and the report
            // goes out only when a later Init flushes storage.
            Instance.Collect(Instance.CreateReport("Crash error", "Exception", exception.ToString(), true));
        }

        private async Task SendReport(Report report)
        {
            try
            {
                await ReportSender.Send(report);
            }
            catch (Exception)
            {
                // Keeping a failed report in storage lets the flush started by the next Init retry
                // it.
                ReportStorage.Store(report);
            }
        }

        private void Collect(Report report)
        {
            try
            {
                // Wait blocks the caller until the store completes. A storage failure is
                // swallowed, and the crash report is then lost.
                ReportStorage.Store(report).Wait();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Example: title "Crash error" gives subject "MobileApp: Crash error". The message has
        /// model and OS version, app version and build version each on its own line, then a blank
        /// line, then "Exception: " followed by the exception text.
        /// </summary>
        private Report CreateReport(string title, string errorType, string errorMessage, bool isCrash = false)
        {
            var subject = $"MobileApp: {title}";
            var deviceInfo = $"Phone Model: {App.CurrentApp.DeviceHardwareService.GetDeviceModel()} {App.CurrentApp.DeviceHardwareService.GetOsVersion()}";
            deviceInfo += "\n";
            deviceInfo += $"App Version: {App.CurrentApp.DeviceHardwareService.GetAppVersion()}";
            deviceInfo += "\n";
            deviceInfo += $"Build Version: {App.CurrentApp.DeviceHardwareService.GetBuildVersion()}";
            deviceInfo += "\n\n";
            deviceInfo += $"{errorType}: {errorMessage}";
            // Id is null for every report built here. The time is taken in UTC, and the system
            // default Tzdb zone id is recorded alongside it.
            return new Report(
                id: null,
                subject: subject,
                message: deviceInfo,
                timeUtc: DateTime.UtcNow,
                timezone: DateTimeZoneProviders.Tzdb.GetSystemDefault().ToString(),
                isCrash: isCrash);
        }
    }

    /// <summary>
    /// Immutable value handed from CreateReport to storage and the sender, with every field set
    /// once in the constructor.
    /// </summary>
    public class Report
    {
        public readonly string Id;
        public readonly string Subject;
        public readonly string Message;
        public readonly bool IsCrash;
        public readonly DateTime TimeUtc;
        public readonly string Timezone;

        public Report(
            string id,
            string subject,
            string message,
            DateTime timeUtc,
            string timezone,
            bool isCrash)
        {
            Id = id;
            Subject = subject;
            Message = message;
            TimeUtc = timeUtc;
            Timezone = timezone;
            IsCrash = isCrash;
        }
    }

    public class ReportMeServiceSender : IReportSender
    {
        public ReportMeServiceSender()
        {
        }

        public async Task Send(Report report)
        {
            // A null or empty message is logged and dropped without throwing. SendCollectedReports
            // therefore treats it as sent and removes it from storage.
            if (string.IsNullOrEmpty(report.Message))
            {
                Console.WriteLine("Can't send error report. Message is empty");
                return;
            }
            // A new service client is created for each send. The call cannot be cancelled, and its
            // exceptions propagate to the caller.
            var service = ServiceFactory.CreateMeService();
            await service.SendErrorFeedback(
                new Models.Feedback
                {
                    Subject = report.Subject,
                    Message = report.Message,
                    IsError = true
                },
                System.Threading.CancellationToken.None,
                isCrash: report.IsCrash);
        }
    }
}
