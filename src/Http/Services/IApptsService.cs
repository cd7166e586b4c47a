/*
 * Declares the asynchronous calendar operations that work on a folder. These cover day summaries
 * over a date range, one day's appointments, single-item details, create, update and delete,
 * allowed list values, and watermark-paged diffs. Every member takes a CancellationToken. Most
 * read operations also take a time zone id string, which callers must supply on each call.
 */
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Cache;
using QuabeRia.Apps.Common.Utils;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuabeRia.Apps.Common.Http.Services
{
    public interface IApptsService
    {
        /// <summary>
        /// Takes both a start and an end DateTime and returns one AppointmentDayInfo sequence for
        /// that span.
        /// </summary>
        Task<IEnumerable<AppointmentDayInfo>> DaysDescription(string folderId, DateTime start, DateTime end, string timeZoneId, CancellationToken cancelToken);
        Task<IEnumerable<AppointmentExtended>> ByDate(string folderId, DateTime date, string timeZoneId, CancellationToken cancelToken);
        Task<AppointmentCacheItem> Details(string uniqueId, string timeZoneId, CancellationToken cancelToken);
        Task<string> UpdateAppointment(string folderId, AppointmentExtended apptDetails, CancellationToken cancelToken);
        Task<string> CreateAppointment(string folderId, AppointmentExtended apptDetails, CancellationToken cancelToken);
        /// <summary>
        /// Needs an occurrence index as well as the appointment id, so one instance of a series can
        /// be addressed separately from the id alone.
        /// </summary>
        Task<string> DeleteAppointment(string apptId, int occurrenceIndex, CancellationToken cancelToken);
        Task<AvailableAppointmentListValues> GetAvailableListValues(CancellationToken cancelToken);
        Task<DiffFolderAppointmentResult> GetPreviewCache(string folderId, string timeZoneId, DateTime date, CancellationToken cancelToken);
        /// <summary>
        /// GetFolderAppointments and PostFolderAppointments take identical parameters and return
        /// the same diff type. A watermark string and a page size bound each fetch.
        /// </summary>
        Task<DiffFolderAppointmentResult> GetFolderAppointments(string folderId, string waterMark, int pageSize, string timeZoneId, CancellationToken cancelToken);
        Task<DiffFolderAppointmentResult> PostFolderAppointments(string folderId, string waterMark, int pageSize, string timeZoneId, CancellationToken cancelToken);
        /// <summary>
        /// Takes both the folder id and the appointment id, and returns an array of cache items
        /// rather than a sequence.
        /// </summary>
        Task<AppointmentCacheItem[]> GetModifiedOccurences(string folderId, string apptId, string timeZoneId, CancellationToken cancelToken);
    }
}
