// Stand-in for the QuabeRia API server: the JSON shapes the app reads and posts (same property names as src/Models).
using System.Text.Json.Serialization;

namespace QuabeRia.Stubs.Server
{
    public class User
    {
        public string Smtp { get; set; }
        public string Name { get; set; }
        public string AzureId { get; set; }
        public long TenantId { get; set; }
        public string Company { get; set; }
        public string Source { get; set; }
        public string SourceBase64EntryId { get; set; }
        public int NativeSyncStatus { get; set; } = 2;
        public bool Licensed { get; set; }
        public bool NativeSyncAllowed { get; set; } = true;
        public bool NativeSyncInitialized { get; set; }
        public DateTime LastSyncDate { get; set; }
        public bool IsLockedOut { get; set; }
        public bool SyncRunning { get; set; }
        public string SyncStatus { get; set; }
    }

    public class TokenPair { public string AccessToken { get; set; } public Guid? AuthTicket { get; set; } public string SmtpUser { get; set; } }
    public class TokenExchangeRequest { public string Smtp { get; set; } public string RefreshToken { get; set; } public string IdToken { get; set; } }
    public class SourceFolder { public List<string> Base64EntryIdPath { get; set; } public List<string> FolderNamePath { get; set; } public int ExchangeFolderType { get; set; } }
    public class SyncProgress { public string Message { get; set; } public bool ManualSyncLimited { get; set; } public bool Completed { get; set; } }
    public class ResponseData { public string ItemId { get; set; } public string ErrorMessage { get; set; } }
    public class Feedback { public string Subject { get; set; } public string Message { get; set; } public bool IsError { get; set; } }
    public class About { public string Address { get; set; } public string Copyright { get; set; } public string Company { get; set; } }
    public class RequestByWatermark { public string FolderId { get; set; } public string WaterMark { get; set; } public int PageSize { get; set; } }

    public class ExchangeFolderPermission
    {
        public bool CanReadItems { get; set; } = true;
        public bool CanCreateItems { get; set; }
        public bool CanCreateSubFolders { get; set; }
        public bool CanEditItems { get; set; }
        public bool CanDeleteItems { get; set; }
        public bool IsFolderOwner { get; set; }
        public bool isFolderVisible { get; set; } = true;
        public bool isFolderContact { get; set; }
    }

    public class Folder
    {
        public string ParentBase64EntryId { get; set; } = "";
        public string Base64EntryId { get; set; } = "";
        public string Name { get; set; }
        public int Type { get; set; }
        public bool HasSubfolders { get; set; }
        public List<Folder> SubFolders { get; set; }
        public int ItemsCount { get; set; }
        public int UnreadCount { get; set; }
        public ExchangeFolderPermission FolderPermission { get; set; }
    }

    public class AddressData { public string Street { get; set; } public string City { get; set; } public string State { get; set; } public string Code { get; set; } public string Country { get; set; } }

    public class DetailsField
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public string Value { get; set; }
        public AddressData ValueAddress { get; set; }
        public int DetailsFieldType { get; set; }
    }

    public class DetailsSection { public int Type { get; set; } public List<DetailsField> Fields { get; set; } = new(); }
    public class ItemEffectiveRights { public bool CanEdit { get; set; } public bool CanDelete { get; set; } }

    public class ContactDetails
    {
        public string UniqueId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayNameReverse { get; set; }
        public string Subject { get; set; }
        public string Email1 { get; set; }
        public bool HasPicture { get; set; }
        public string ContactPhoto { get; set; } = "";
        public ItemEffectiveRights ContactEffectiveRights { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Company { get; set; }
        public string JobTitle { get; set; }
        public string Department { get; set; }
        public string FileAsFlag { get; set; }
        public byte[] PhotoChange { get; set; }
        public List<DetailsSection> Sections { get; set; } = new();
        public List<DetailsField> RemovedFields { get; set; } = new();
    }

    public class ItemsPaging<T> { public List<T> Items { get; set; } public long TotalCount { get; set; } }

    public class Attendee
    {
        public string Address { get; set; }
        public string UniqueId { get; set; }
        public int? MailboxType { get; set; }
        public string Name { get; set; }
        public string RoutingType { get; set; }
        public DateTime? LastResponseTime { get; set; }
        public int? ResponseType { get; set; }
    }

    public class AppointmentCacheItem
    {
        public string UniqueId { get; set; }
        public string iCalUid { get; set; }
        public string Subject { get; set; }
        public string Location { get; set; }
        public string Body { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public DateTime OriginalStart { get; set; }
        public string StartTimeZoneValue { get; set; }
        public string EndTimeZoneValue { get; set; }
        public string BusyStatus { get; set; }
        public string ConferenceTypeKey { get; set; }
        public string ReminderDueBy { get; set; }
        public string Color { get; set; }
        public string RecurrenceJson { get; set; }
        public bool IsAllDay { get; set; }
        public bool IsMeeting { get; set; }
        public bool IsReminderSet { get; set; }
        public bool IsOnlineMeeting { get; set; }
        public bool HasModifiedOccurences { get; set; }
        public int MeetingState { get; set; }
        public int ReminderMinutesBeforeStart { get; set; }
        public ItemEffectiveRights ItemEffectiveRights { get; set; }
        public Attendee[] RequiredAttendees { get; set; } = [];
        public Attendee[] OptionalAttendees { get; set; } = [];
        public AppointmentCacheItem[] ModifiedOccurrences { get; set; }
        public List<DateTime> DeletedOccurrences { get; set; } = new();
        /// <summary>Posted by the app on update/create of one occurrence (AppointmentExtended).</summary>
        public long? OccurrenceIndex { get; set; }
    }

    public class AppointmentDayInfo { public DateTime Date { get; set; } public int Count { get; set; } public string[] Colors { get; set; } }
    public class AvailableListFields
    {
        public List<DetailsField> MainFields { get; set; }
        public List<DetailsField> PhoneFields { get; set; }
        public List<DetailsField> EmailFields { get; set; }
        public List<DetailsField> AddressFields { get; set; }
        public List<DetailsField> AdditionalFields { get; set; }
        public List<DetailsField> FileAsMappingTypeList { get; set; }
    }
    public class AvailableAppointmentListValues { public List<DetailsField> AlertValues { get; set; } }

    public class MailContact { public string Name { get; set; } public string Email { get; set; } }

    public class MailAttachment
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public long Size { get; set; }
        public string Type { get; set; }
        public bool IsInline { get; set; }
        public string ContentId { get; set; }
        /// <summary>Base64 content, served by the attachment endpoint only.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string Content { get; set; }
    }

    /// <summary>A stored mail: MailModel's JSON names (UniqueId, Sent, Preview) plus the details.</summary>
    public class Mail
    {
        public string UniqueId { get; set; }
        public string FolderId { get; set; }
        public string MessageClass { get; set; } = "IPM.Note";
        public string Subject { get; set; }
        public MailContact From { get; set; }
        public List<MailContact> To { get; set; } = new();
        public List<MailContact> Cc { get; set; } = new();
        public List<MailContact> Bcc { get; set; } = new();
        public DateTime Sent { get; set; }
        public string Preview { get; set; }
        public string BodyHtml { get; set; }
        public bool IsRead { get; set; }
        public bool HasAttachments { get; set; }
        public List<MailAttachment> Attachments { get; set; } = new();
    }

    public class MailModel
    {
        public string UniqueId { get; set; }
        public string FolderId { get; set; }
        public string MessageClass { get; set; }
        public string Subject { get; set; }
        public MailContact From { get; set; }
        public List<MailContact> To { get; set; }
        public List<MailContact> Cc { get; set; }
        public List<MailContact> Bcc { get; set; }
        public DateTime Sent { get; set; }
        public string Preview { get; set; }
        public string BodyHtml { get; set; }
        public bool IsRead { get; set; }
        public bool HasAttachments { get; set; }
    }

    public class MailDetailsModel
    {
        public string UniqueId { get; set; }
        public List<MailContact> To { get; set; }
        public List<MailContact> Cc { get; set; }
        public List<MailContact> Bcc { get; set; }
        public List<MailAttachment> Attachments { get; set; }
        public string BodyHtml { get; set; }
    }

    public class DiffFolderContactItem { public string UniqueId { get; set; } public int Action { get; set; } public ContactDetails ContactDetails { get; set; } }
    public class DiffFolderContactResult { public List<DiffFolderContactItem> ContactItems { get; set; } public bool MoreAvaliable { get; set; } public string NextWatermark { get; set; } }
    public class DiffFolderAppointmentItem { public int Action { get; set; } public AppointmentCacheItem AppointmentDetails { get; set; } public string UniqueId { get; set; } }
    public class DiffFolderAppointmentResult { public List<DiffFolderAppointmentItem> AppointmentItems { get; set; } public bool MoreAvaliable { get; set; } public string NextWatermark { get; set; } }
    public class DiffFolderMailItem { public int Action { get; set; } public string UniqueId { get; set; } public bool IsRead { get; set; } public MailModel MailDetails { get; set; } public string MessageClass { get; set; } }
    public class DiffFolderMailResult
    {
        public List<DiffFolderMailItem> MailItems { get; set; }
        public string NextWatermark { get; set; }
        public int TotalCount { get; set; }
        public int UnreadCount { get; set; }
        public bool MoreAvaliable { get; set; }
    }

    public class StartPreparingInitalDataResponse
    {
        public Guid FolderStateUid { get; set; }
        public bool IsReady { get; set; }
        public int TotalCount { get; set; }
        public string WaterMark { get; set; }
    }

    public class FolderInitialData
    {
        public Guid FolderStateUid { get; set; }
        public bool IsReady { get; set; } = true;
        public List<ContactDetails> Contacts { get; set; }
        public int Skip { get; set; }
        public int TotalCount { get; set; }
        public bool MoreAvaliable { get; set; }
        public string WaterMark { get; set; }
    }

    public class NativeItemMap
    {
        [JsonPropertyName("dId")] public string DeviceItemId { get; set; }
        [JsonPropertyName("eId")] public string ExchangeItemId { get; set; }
        [JsonPropertyName("fId")] public string FolderEntryId { get; set; }
        [JsonPropertyName("dgId")] public string DeviceFolderId { get; set; }
        [JsonPropertyName("t")] public long Type { get; set; }
        public long Action { get; set; }
    }

    public static class SyncAction { public const int Create = 1, Update = 2, Delete = 3, ReadStatusChanged = 4; }
    public static class FolderKind { public const int Appointment = 1, Contact = 2, Mail = 5; }
    public static class SectionKind { public const int Undefined = 0, Addresses = 1, Phones = 2, Emails = 3; }
}
