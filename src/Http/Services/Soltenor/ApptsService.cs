/*
 * Wraps the appointment endpoints. Each method fills a relative path template with folder or
 * appointment ids, dates in Const.APPT_DAY_TIME_FORMAT and a time zone id, then sends one request
 * through a new QuabeRiaApiClient. DaysDescription, ByDate, Details, GetAvailableListValues and
 * GetPreviewCache use RequestGet, so they return null on any failure except cancellation.
 * GetFolderAppointments, PostFolderAppointments and GetModifiedOccurences let errors reach the
 * caller. Create and update post the appointment as JSON and return the raw reply string.
 */
using System;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Cache;
using QuabeRia.Apps.Common.Utils;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuabeRia.Apps.Common.Http.Services.Soltenor
{
    public sealed class ApptsService : IApptsService
    {
        /// <summary>
        /// Has no placeholders, so string.Format with no arguments returns it unchanged.
        /// </summary>
        private string appointmentAvailableListValuesQuery = "appts/availablelistvalues";

        /// <summary>
        /// string.Format inserts the arguments as given; nothing here URL-encodes the ids or time
        /// zone ids placed into these query strings.
        /// </summary>
        private const string daysDescriptionGetQuery = "appts/{0}/daysdescription?startDateTime={1}&endDateTime={2}&timezoneId={3}";
        private const string byDateGetQuery = "appts/{0}/instances?date={1}&timezoneId={2}";
        private const string previewCacheGetQuery = "appts/{0}/previewCache/instances?startDate={1}&timezoneId={2}";
        private const string detailsGetQuery = "appts/instances?apptUniqueId={0}&timezoneId={1}";
        private const string updateAppointmentGetQuery = "appts/instances/update/{0}";
        private const string createAppointmentGetQuery = "appts/instances/create/{0}";
        private const string deleteAppointmentGetQuery = "appts/instances/delete?apptId={0}&occurrenceIndex={1}";
        private const string readAppointmentsFolderQuery = "appts/{0}/readAppts1dot3?waterMark={1}&pageSize={2}&timezoneId={3}";
        private const string readPostAppointmentsFolderQuery = "appts/readAppts1dot3";
        private const string getOnlyModifiedOccurencessQuery = "appts/{0}/getOnlyModifiedOccurencess1dot3?apptId={1}&timezoneId={2}";

        public async Task<IEnumerable<AppointmentDayInfo>> DaysDescription(string folderId, DateTime start,
            DateTime end, string timeZoneId, CancellationToken cancelToken)
        {
            var apiPath = string.Format(daysDescriptionGetQuery, folderId,
                start.ToString(Const.APPT_DAY_TIME_FORMAT), end.ToString(Const.APPT_DAY_TIME_FORMAT), timeZoneId);
            var apiClient = new QuabeRiaApiClient(apiPath);
            return await apiClient.RequestGet<IEnumerable<AppointmentDayInfo>>(cancelToken);
        }

        public async Task<IEnumerable<AppointmentExtended>> ByDate(string folderId, DateTime date, string timeZoneId, CancellationToken cancelToken)
        {
            var apiPath = string.Format(byDateGetQuery, folderId, date.ToString(Const.APPT_DAY_TIME_FORMAT), timeZoneId);
            var apiClient = new QuabeRiaApiClient(apiPath);
            return await apiClient.RequestGet<IEnumerable<AppointmentExtended>>(cancelToken);
        }

        public async Task<AppointmentCacheItem> Details(string uniqueId, string timeZoneId, CancellationToken cancelToken)
        {
            var apiPath = string.Format(detailsGetQuery, uniqueId, timeZoneId);
            var apiClient = new QuabeRiaApiClient(apiPath);
            return await apiClient.RequestGet<AppointmentCacheItem>(cancelToken);
        }

        /// <summary>
        /// Returns the reply untrimmed, unlike DeleteAppointment; a failed status other than 401
        /// returns the error body.
        /// </summary>
        public async Task<string> UpdateAppointment(string folderId, AppointmentExtended apptDetails, CancellationToken cancelToken)
        {
            var apiPath = string.Format(updateAppointmentGetQuery, folderId);
            var apiClient = new QuabeRiaApiClient(apiPath);
            return await apiClient.RequestOnePost(apptDetails, cancelToken);
        }

        public async Task<string> CreateAppointment(string folderId, AppointmentExtended apptDetails, CancellationToken cancelToken)
        {
            var apiPath = string.Format(createAppointmentGetQuery, folderId);
            var apiClient = new QuabeRiaApiClient(apiPath);
            return await apiClient.RequestOnePost(apptDetails, cancelToken);
        }

        public async Task<string> DeleteAppointment(string apptId, int occurrenceIndex, CancellationToken cancelToken)
        {
            // Deletion is a POST with an empty JSON body on the delete path. The reply is a JSON
            // string whose surrounding quotes are stripped below, and a failed status other than
            // 401 returns its error body instead.
            var apiPath = string.Format(deleteAppointmentGetQuery, apptId, occurrenceIndex.ToString());
            var apiClient = new QuabeRiaApiClient(apiPath);
            var response = await apiClient.RequestOnePost(cancelToken);

            return response?.Trim('"');
        }

        public async Task<AvailableAppointmentListValues> GetAvailableListValues(CancellationToken cancelToken)
        {
            var apiPath = string.Format(appointmentAvailableListValuesQuery);
            var apiClient = new QuabeRiaApiClient(apiPath);
            return await apiClient.RequestGet<AvailableAppointmentListValues>(cancelToken);
        }

        /// <summary>
        /// waterMark and pageSize go into the query string; a failed status raises
        /// RequestFailedException.
        /// </summary>
        public async Task<DiffFolderAppointmentResult> GetFolderAppointments(string folderId, string waterMark, int pageSize, string timeZoneId, CancellationToken cancelToken)
        {
            var apiPath = string.Format(readAppointmentsFolderQuery, folderId, waterMark, pageSize, timeZoneId);
            var apiClient = new QuabeRiaApiClient(apiPath);
            return await apiClient.RequestGetThrowable<DiffFolderAppointmentResult>(cancelToken);
        }

        /// <summary>
        /// Sends the folder, watermark and page size as a gzip-compressed JSON body built from
        /// NativeSyncService.RequestByWatermark, then deserializes the reply here. A failed status
        /// throws before deserialization.
        /// </summary>
        public async Task<DiffFolderAppointmentResult> PostFolderAppointments(string folderId, string watermark, int pageSize, string timeZoneId, CancellationToken cancelToken)
        {
            var apiPath = readPostAppointmentsFolderQuery;
            var apiClient = new QuabeRiaApiClient(apiPath);
            var response = await apiClient.CompressedRequestThrowable(new NativeSyncService.RequestByWatermark()
            {
                PageSize = pageSize,
                WaterMark = watermark,
                FolderId = folderId
            }, cancelToken);
            return JsonConvert.DeserializeObject<DiffFolderAppointmentResult>(response);
        }

        /// <summary>
        /// Throws on a failed status; Newtonsoft parse errors also propagate.
        /// </summary>
        public async Task<AppointmentCacheItem[]> GetModifiedOccurences(string folderId, string apptId, string timeZoneId, CancellationToken cancelToken)
        {
            var apiPath = string.Format(getOnlyModifiedOccurencessQuery, folderId, apptId, timeZoneId);
            var apiClient = new QuabeRiaApiClient(apiPath);
            return await apiClient.RequestGetThrowable<AppointmentCacheItem[]>(cancelToken);
        }

        /// <summary>
        /// Formats the date the same way as the daysdescription query; returns null on failure.
        /// </summary>
        public async Task<DiffFolderAppointmentResult> GetPreviewCache(string folderId, string timeZoneId, DateTime date, CancellationToken cancelToken)
        {
            var apiPath = string.Format(previewCacheGetQuery, folderId, date.ToString(Const.APPT_DAY_TIME_FORMAT), timeZoneId);
            var apiClient = new QuabeRiaApiClient(apiPath);
            return await apiClient.RequestGet<DiffFolderAppointmentResult>(cancelToken);
        }
    }
}
