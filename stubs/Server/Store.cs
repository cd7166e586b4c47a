// Stand-in for the QuabeRia API server: the data kept in memory, seeded from seed.json, with a change log per folder.
using System.Text.Json;

namespace QuabeRia.Stubs.Server
{
    /// <summary>One contact, appointment or mail of a folder and the sequence numbers of its changes.</summary>
    public class StoredItem
    {
        public string Id;
        public object Data;
        public byte[] Photo;
        public long CreatedSeq, ContentSeq, ReadSeq;
        public bool Deleted;
        public long LastSeq => Math.Max(ContentSeq, ReadSeq);
    }

    public class FolderData
    {
        public Folder Folder;
        public bool NativeSync;
        public Dictionary<string, StoredItem> Items = new();
        public IEnumerable<StoredItem> Live => Items.Values.Where(i => !i.Deleted);
    }

    public class SeedFolder : Folder
    {
        public bool NativeSync { get; set; }
        public List<ContactDetails> Contacts { get; set; }
        public List<AppointmentCacheItem> Appointments { get; set; }
        public List<Mail> Mails { get; set; }
    }

    public class Seed
    {
        public User User { get; set; }
        public string MsTenantId { get; set; }
        public string UserPhotoBase64 { get; set; }
        public About About { get; set; }
        public AvailableListFields AvailableListFields { get; set; }
        public AvailableAppointmentListValues AvailableAppointmentListValues { get; set; }
        public List<SeedFolder> Folders { get; set; }
    }

    public class InitCache { public string FolderId; public List<ContactDetails> Contacts; public long Seq; }
    public class AuthCode { public string ClientId, RedirectUri, Challenge, Scope, Nonce; }

    public class Store
    {
        public static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = null,
            PropertyNameCaseInsensitive = true,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        public readonly object Lock = new();
        public long Seq;
        public User User;
        public string MsTenantId;
        public byte[] UserPhoto;
        public About About;
        public AvailableListFields ListFields;
        public AvailableAppointmentListValues ApptListValues;
        public readonly Dictionary<string, FolderData> Folders = new(StringComparer.Ordinal);

        public readonly HashSet<string> AccessTokens = new();
        public readonly HashSet<string> MsRefreshTokens = new();
        public readonly Dictionary<string, AuthCode> AuthCodes = new();
        public bool RefuseSignIn;

        public readonly List<string> PushTokens = new();
        public readonly List<Feedback> ErrorReports = new();
        public readonly List<Feedback> Feedbacks = new();
        public readonly List<NativeItemMap> ItemMaps = new();
        /// <summary>API calls answered so far ("GET me"), and the errors to answer for paths containing a key.</summary>
        public readonly List<string> Requests = new();
        public readonly Dictionary<string, int> Faults = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>How many more requests a fault lets through before it answers.</summary>
        public readonly Dictionary<string, int> FaultsAfter = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Seconds to hold API calls to paths containing a key before answering them.</summary>
        public readonly Dictionary<string, int> Delays = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<Guid, InitCache> InitCaches = new();
        public long NativeSyncPoint;
        public DateTime? SyncStartedAt;
        public int SyncPolls;

        public Store(string seedPath)
        {
            // "@today", "@today+N", "@today-N" stand for UTC dates (yyyy-MM-dd) and "@dayname" for today's day of the week.
            var today = DateTime.UtcNow.Date;
            var text = System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(seedPath), @"@today([+-]\d+)?",
                m => today.AddDays(m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : 0).ToString("yyyy-MM-dd")).Replace("@dayname", today.DayOfWeek.ToString());
            var seed = JsonSerializer.Deserialize<Seed>(text, Json);
            User = seed.User;
            User.Licensed = false;
            MsTenantId = seed.MsTenantId ?? Guid.NewGuid().ToString();
            UserPhoto = seed.UserPhotoBase64 != null ? Convert.FromBase64String(seed.UserPhotoBase64) : null;
            About = seed.About;
            ListFields = seed.AvailableListFields;
            ApptListValues = seed.AvailableAppointmentListValues;
            foreach (var sf in seed.Folders)
            {
                var folder = Clone<Folder>(sf);
                folder.ParentBase64EntryId ??= "";
                var fd = Folders[folder.Base64EntryId] = new FolderData { Folder = folder, NativeSync = sf.NativeSync };
                sf.Contacts?.ForEach(c => AddItem(fd, c));
                sf.Appointments?.ForEach(a => AddItem(fd, a));
                sf.Mails?.ForEach(m => AddItem(fd, m));
            }
        }

        public static T Clone<T>(object o) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(o, o.GetType(), Json), Json);

        public static string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N")[..16];

        public FolderData Find(string id) => id != null && Folders.TryGetValue(id, out var f) ? f : null;

        public IEnumerable<FolderData> Children(string parentId) => Folders.Values.Where(f => f.Folder.ParentBase64EntryId == (parentId ?? ""));

        public (FolderData, StoredItem) FindItem(string itemId)
        {
            foreach (var f in Folders.Values)
                if (f.Items.TryGetValue(itemId ?? "", out var i) && !i.Deleted)
                    return (f, i);
            return (null, null);
        }

        /// <summary>The folder as the app sees it, with counts computed from the data.</summary>
        public Folder View(FolderData f)
        {
            var v = Clone<Folder>(f.Folder);
            v.HasSubfolders = Children(f.Folder.Base64EntryId).Any();
            v.ItemsCount = f.Live.Count();
            v.UnreadCount = f.Live.Count(i => i.Data is Mail m && !m.IsRead);
            v.SubFolders = null;
            return v;
        }

        public StoredItem AddItem(FolderData f, object data)
        {
            var item = new StoredItem { CreatedSeq = ++Seq, Data = data };
            item.ContentSeq = item.CreatedSeq;
            switch (data)
            {
                case ContactDetails c:
                    c.UniqueId = string.IsNullOrEmpty(c.UniqueId) ? NewId("CT") : c.UniqueId;
                    item.Photo = c.PhotoChange;
                    item.Id = c.UniqueId;
                    break;
                case AppointmentCacheItem a:
                    a.UniqueId = string.IsNullOrEmpty(a.UniqueId) ? NewId("AP") : a.UniqueId;
                    a.iCalUid ??= a.UniqueId + "@stub";
                    item.Id = a.UniqueId;
                    break;
                case Mail m:
                    m.UniqueId = string.IsNullOrEmpty(m.UniqueId) ? NewId("ML") : m.UniqueId;
                    item.Id = m.UniqueId;
                    break;
            }
            f.Items[item.Id] = item;
            Normalize(f, item);
            return item;
        }

        public void Touch(FolderData f, StoredItem item, bool readOnly = false)
        {
            if (readOnly) item.ReadSeq = ++Seq; else item.ContentSeq = ++Seq;
            Normalize(f, item);
        }

        public void Delete(StoredItem item)
        {
            item.Deleted = true;
            item.ContentSeq = ++Seq;
        }

        /// <summary>Fills the fields the server computes (names, first e-mail, rights, flags).</summary>
        public void Normalize(FolderData f, StoredItem item)
        {
            var p = f.Folder.FolderPermission ?? new ExchangeFolderPermission();
            var rights = new ItemEffectiveRights { CanEdit = p.CanEditItems, CanDelete = p.CanDeleteItems };
            switch (item.Data)
            {
                case ContactDetails c:
                    c.PhotoChange = null;
                    c.Sections ??= new();
                    // The server names each field by its type, whatever title the client sent.
                    var titles = new[] { ListFields?.PhoneFields, ListFields?.EmailFields, ListFields?.AddressFields, ListFields?.AdditionalFields }
                        .Where(l => l != null).SelectMany(l => l).GroupBy(x => x.Name).ToDictionary(x => x.Key, x => x.First().Title);
                    foreach (var field in c.Sections.SelectMany(s => s.Fields ?? new()))
                        if (field.Name != null && titles.TryGetValue(field.Name, out var title)) field.Title = title;
                    c.RemovedFields = new();
                    var full = string.Join(" ", new[] { c.FirstName, c.LastName }.Where(s => !string.IsNullOrWhiteSpace(s)));
                    c.DisplayName = full.Length > 0 ? full : c.Company ?? "";
                    c.DisplayNameReverse = string.Join(", ", new[] { c.LastName, c.FirstName }.Where(s => !string.IsNullOrWhiteSpace(s)));
                    if (c.DisplayNameReverse.Length == 0) c.DisplayNameReverse = c.DisplayName;
                    c.Subject = c.DisplayName;
                    c.Email1 = c.Sections.Where(s => s.Type == SectionKind.Emails).SelectMany(s => s.Fields ?? new()).Select(x => x.Value).FirstOrDefault(v => !string.IsNullOrEmpty(v));
                    c.HasPicture = item.Photo != null;
                    c.ContactEffectiveRights = rights;
                    break;
                case AppointmentCacheItem a:
                    a.ItemEffectiveRights = rights;
                    foreach (var moved in a.ModifiedOccurrences ?? []) moved.ItemEffectiveRights = rights;
                    a.RequiredAttendees ??= [];
                    a.OptionalAttendees ??= [];
                    a.DeletedOccurrences ??= new();
                    a.HasModifiedOccurences = a.ModifiedOccurrences is { Length: > 0 };
                    a.OriginalStart = a.Start;
                    a.OccurrenceIndex = null;
                    if (a.RecurrenceJson == "") a.RecurrenceJson = null;
                    break;
                case Mail m:
                    m.FolderId = f.Folder.Base64EntryId;
                    m.HasAttachments = m.Attachments?.Any(x => !x.IsInline) == true;
                    m.Preview ??= System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(m.BodyHtml ?? "", "<[^>]+>", " "), @"\s+", " ").Trim();
                    if (m.Preview.Length > 120) m.Preview = m.Preview[..120];
                    break;
            }
        }

        /// <summary>
        /// The changes of a folder after a watermark (the number of the last change seen; empty = from the start),
        /// oldest first, one page of at most pageSize items.
        /// </summary>
        public (List<(StoredItem Item, int Action)> Page, bool More, string Next) Diff(FolderData f, string waterMark, int pageSize)
        {
            long w = long.TryParse(waterMark, out var x) ? x : -1;
            var changed = f.Items.Values.Where(i => i.LastSeq > w && !(i.Deleted && i.CreatedSeq > w)).OrderBy(i => i.LastSeq).ToList();
            var page = changed.Take(pageSize > 0 ? pageSize : 100).ToList();
            bool more = page.Count < changed.Count;
            var next = more ? page[^1].LastSeq : Seq;
            return (page.Select(i => (i, i.Deleted ? SyncAction.Delete : i.CreatedSeq > w ? SyncAction.Create
                : i.ContentSeq > w ? SyncAction.Update : SyncAction.ReadStatusChanged)).ToList(), more, next.ToString());
        }

        public bool NativeSyncHasUpdates() => Folders.Values.Where(f => f.NativeSync).SelectMany(f => f.Items.Values).Any(i => i.LastSeq > NativeSyncPoint);
    }
}
