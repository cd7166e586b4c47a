/*
 * Persists reports as RealmReport rows in a Realm file under the app's folder storage and reads
 * them back as Report objects. Store upserts by Id, Remove deletes by Id, and GetStoredItems
 * copies every row out. Each call opens and disposes its own Realm instance and finishes before
 * returning a completed task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.DI;
using QuabeRia.Apps.Common.PlatformServices;
using QuabeRia.Apps.Common.Utils;

namespace QuabeRia.Apps.Common.Services.Reporting.Realm
{
    /// <summary>
    /// Keeps unsent reports in one app-wide Realm file, so reports made while signed out are kept
    /// too. A report without an Id gets a new one when stored.
    /// </summary>
    public class ReportStorage : RealmRepository, IReportStorage
    {
        protected override string PathToStorage() =>
            Path.Combine(DIContainer.Shared.Resolve<IFileStorageService>().GetFolderStorage(), "reports.realm");

        public Task<Report> Store(Report report)
        {
            // A new Report is built instead of changing the argument, so a generated Id reaches
            // the caller only through the returned value.
            var stored = new Report(report.Id ?? Guid.NewGuid().ToString(), report.Subject, report.Message, report.TimeUtc, report.Timezone, report.IsCrash);
            using (var realm = RealmInstance())
            {
                // Add with update true replaces a row with the same Id instead of failing on the
                // primary key.
                realm.Write(() => realm.Add(new RealmReport
                {
                    Id = stored.Id,
                    Subject = stored.Subject,
                    Message = stored.Message,
                    IsCrash = stored.IsCrash,
                    TimeUtc = new DateTimeOffset(DateTime.SpecifyKind(stored.TimeUtc, DateTimeKind.Utc)),
                    Timezone = stored.Timezone
                }, true));
            }
            return Task.FromResult(stored);
        }

        public Task Remove(Report report)
        {
            using (var realm = RealmInstance())
            {
                // Store always assigns an Id, so a report without one has no row and is skipped
                // without a lookup.
                var item = report.Id == null ? null : realm.Find<RealmReport>(report.Id);
                if (item != null)
                {
                    realm.Write(() => realm.Remove(item));
                }
            }
            return Task.CompletedTask;
        }

        public Task<IReadOnlyList<Report>> GetStoredItems()
        {
            using (var realm = RealmInstance())
            {
                // ToList copies the rows out while the Realm is still open; Realm objects cannot
                // be read after it is disposed.
                IReadOnlyList<Report> reports = realm.All<RealmReport>().ToList()
                    .Select(it => new Report(it.Id, it.Subject, it.Message, it.TimeUtc.UtcDateTime, it.Timezone, it.IsCrash))
                    .ToList();
                return Task.FromResult(reports);
            }
        }
    }
}
