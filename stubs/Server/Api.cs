// Stand-in for the QuabeRia API server: the endpoints under /mobile/v1.6/ that the app calls.
using System.Text.Json;

namespace QuabeRia.Stubs.Server
{
    /// <summary>Paths that src does not fix; the app's client must use the same ones.</summary>
    public static class Routes
    {
        public const string Base = "/mobile/v1.6";
        public const string TokenExchange = "signin/o365";
        public const string NativeSyncHasUpdates = "nativesync/hasupdates";
        public const string NativeSyncProceed = "nativesync/proceed";
        public const int NativeSyncInitPageSize = 50;
    }

    public static class Api
    {
        static Store S;

        public static IResult J(object o, int status = 200) => Results.Text(JsonSerializer.Serialize(o, o?.GetType() ?? typeof(object), Store.Json), "application/json", null, status);

        /// <summary>A string reply: "" means OK, anything else is the error text, sent as a JSON string.</summary>
        public static IResult Text(string error = null, int status = 200) =>
            Results.Text(string.IsNullOrEmpty(error) ? "" : JsonSerializer.Serialize(error), "application/json", null, status);

        public static async Task<T> Body<T>(HttpRequest r) where T : class
        {
            var text = await new StreamReader(r.Body).ReadToEndAsync();
            return string.IsNullOrWhiteSpace(text) ? null : JsonSerializer.Deserialize<T>(text, Store.Json);
        }

        static IResult NotFound(string what) => Text(what + " not found", 404);

        static IResult Forbidden(string what) => Text("You do not have permission to " + what, 403);

        static ExchangeFolderPermission Perm(FolderData f) => f.Folder.FolderPermission ?? new ExchangeFolderPermission();

        static FolderData FolderOf(string id, int type) => S.Find(id) is { } f && f.Folder.Type == type ? f : null;

        public static void Map(WebApplication app, Store store)
        {
            S = store;
            var g = app.MapGroup(Routes.Base);

            // Token exchange and user
            g.MapPost(Routes.TokenExchange, async (HttpRequest r) =>
            {
                var req = await Body<TokenExchangeRequest>(r);
                lock (S.Lock)
                {
                    if (req == null || req.RefreshToken == null || !S.MsRefreshTokens.Contains(req.RefreshToken))
                        return Text("Invalid refresh token", 401);
                    if (!string.Equals(req.Smtp, S.User.Smtp, StringComparison.OrdinalIgnoreCase))
                        return Text("Unknown user " + req.Smtp, 401);
                    var pair = new TokenPair { AccessToken = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_'), AuthTicket = Guid.NewGuid(), SmtpUser = S.User.Smtp };
                    S.AccessTokens.Add(pair.AccessToken);
                    return J(pair);
                }
            });
            g.MapGet("me", () => { lock (S.Lock) return J(S.User); });
            g.MapGet("me/photo", () => S.UserPhoto != null ? Results.Bytes(S.UserPhoto, "image/png") : NotFound("Photo"));
            g.MapPost("me/setfolder", async (HttpRequest r) =>
            {
                var req = await Body<SourceFolder>(r);
                lock (S.Lock)
                {
                    var f = S.Find(req?.Base64EntryIdPath?.LastOrDefault());
                    if (f == null) return NotFound("Folder");
                    S.User.SourceBase64EntryId = f.Folder.Base64EntryId;
                    S.User.Source = req.FolderNamePath?.LastOrDefault() ?? f.Folder.Name;
                    return J(S.User);
                }
            });
            g.MapPost("me/sync", () =>
            {
                lock (S.Lock)
                {
                    S.SyncStartedAt = DateTime.UtcNow;
                    S.SyncPolls = 0;
                    S.User.SyncRunning = true;
                    S.User.SyncStatus = "Sync started";
                    return J(new SyncProgress { Message = "Sync started", ManualSyncLimited = true });
                }
            });
            g.MapGet("me/sync", () =>
            {
                lock (S.Lock)
                {
                    if (S.SyncStartedAt == null)
                        return J(new SyncProgress { Message = S.User.SyncStatus ?? "No sync running", ManualSyncLimited = true, Completed = true });
                    var folders = S.Folders.Values.Where(f => f.Folder.Type is FolderKind.Contact or FolderKind.Appointment).ToList();
                    int step = ++S.SyncPolls;
                    bool done = step > 3 || DateTime.UtcNow - S.SyncStartedAt > TimeSpan.FromSeconds(5);
                    var p = new SyncProgress { ManualSyncLimited = true, Completed = done };
                    if (done)
                    {
                        S.SyncStartedAt = null;
                        S.User.SyncRunning = false;
                        p.Message = S.User.SyncStatus = $"Last sync {DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC: {folders.Count} folder(s) synced";
                    }
                    else
                        p.Message = S.User.SyncStatus = $"Syncing {folders[(step - 1) % Math.Max(1, folders.Count)].Folder.Name} ({step}/3)";
                    return J(p);
                }
            });
            g.MapPost("me/SendError", async (HttpRequest r) =>
            {
                var fb = await Body<Feedback>(r);
                lock (S.Lock) S.ErrorReports.Add(fb);
                return Text();
            });
            g.MapPost("me/pushToken", (string token) =>
            {
                lock (S.Lock) { S.PushTokens.Remove(token ?? ""); S.PushTokens.Add(token ?? ""); }
                return Text();
            });
            g.MapGet("about", () => J(S.About));
            g.MapPost("about/sendFeedback", async (HttpRequest r) =>
            {
                var fb = await Body<Feedback>(r);
                lock (S.Lock) S.Feedbacks.Add(fb);
                return Text();
            });

            // Folders
            g.MapGet("getsubfolders/{folderId?}", (string folderId) =>
            {
                lock (S.Lock)
                {
                    var id = folderId is null or "root" or "null" ? "" : folderId;
                    if (id != "" && S.Find(id) == null) return NotFound("Folder");
                    return J(S.Children(id).Select(S.View).ToList());
                }
            });
            g.MapGet("publicFolders/{folderId}/getfolderpermissions", (string folderId) =>
            {
                lock (S.Lock) return S.Find(folderId) is { } f ? J(Perm(f)) : NotFound("Folder");
            });
            g.MapGet("publicfolders/getfolder/{folderId}", (string folderId) =>
            {
                lock (S.Lock) return S.Find(folderId) is { } f ? J(S.View(f)) : NotFound("Folder");
            });

            MapContacts(g);
            MapAppointments(g);
            MapMails(g);
            MapNativeSync(g);
        }

        static ContactDetails ContactView(StoredItem i) => i.Deleted ? null : Store.Clone<ContactDetails>(i.Data);

        static IResult ContactDiff(string folderId, string waterMark, int pageSize)
        {
            lock (S.Lock)
            {
                var f = FolderOf(folderId, FolderKind.Contact);
                if (f == null) return NotFound("Contact folder");
                var (page, more, next) = S.Diff(f, waterMark, pageSize);
                return J(new DiffFolderContactResult
                {
                    ContactItems = page.Select(p => new DiffFolderContactItem { UniqueId = p.Item.Id, Action = p.Action, ContactDetails = ContactView(p.Item) }).ToList(),
                    MoreAvaliable = more,
                    NextWatermark = next
                });
            }
        }

        static void MapContacts(RouteGroupBuilder g)
        {
            g.MapGet("publicfolders/{folderId}/contacts", (string folderId, string searchKey, int? skip, int? pageSize) =>
            {
                lock (S.Lock)
                {
                    var f = FolderOf(folderId, FolderKind.Contact);
                    if (f == null) return NotFound("Contact folder");
                    var all = f.Live.Select(i => (ContactDetails)i.Data).Where(c => string.IsNullOrEmpty(searchKey)
                        || new[] { c.DisplayName, c.Email1, c.Company }.Any(v => v?.Contains(searchKey, StringComparison.OrdinalIgnoreCase) == true))
                        .OrderBy(c => c.DisplayName).ToList();
                    return J(new ItemsPaging<ContactDetails> { Items = all.Skip(skip ?? 0).Take(pageSize ?? 20).Select(c => Store.Clone<ContactDetails>(c)).ToList(), TotalCount = all.Count });
                }
            });
            g.MapGet("publicfolders/{folderId}/contact/{contactId}", (string folderId, string contactId) =>
            {
                lock (S.Lock)
                    return FolderOf(folderId, FolderKind.Contact)?.Items.GetValueOrDefault(contactId) is { Deleted: false } i ? J(ContactView(i)) : NotFound("Contact");
            });
            g.MapGet("publicfolders/{folderId}/contact/{contactId}/photo", (string folderId, string contactId) => Photo(folderId, contactId));
            g.MapPost("publicfolders/{folderId}/update/{contactId}", async (string folderId, string contactId, HttpRequest r) =>
            {
                var posted = await Body<ContactDetails>(r);
                lock (S.Lock)
                {
                    var f = FolderOf(folderId, FolderKind.Contact);
                    if (f?.Items.GetValueOrDefault(contactId) is not { Deleted: false } i) return NotFound("Contact");
                    if (!Perm(f).CanEditItems) return Forbidden("edit items in this folder");
                    if (posted == null) return Text("No contact data", 400);
                    posted.UniqueId = contactId;
                    if (posted.PhotoChange != null) i.Photo = posted.PhotoChange.Length > 0 ? posted.PhotoChange : null;
                    i.Data = posted;
                    S.Touch(f, i);
                    return Text();
                }
            });
            g.MapPost("publicfolders/{folderId}/updatephoto/{contactId}", async (string folderId, string contactId, HttpRequest r) =>
            {
                var ms = new MemoryStream();
                await r.Body.CopyToAsync(ms);
                lock (S.Lock)
                {
                    var f = FolderOf(folderId, FolderKind.Contact);
                    if (f?.Items.GetValueOrDefault(contactId) is not { Deleted: false } i) return NotFound("Contact");
                    if (!Perm(f).CanEditItems && !Perm(f).CanCreateItems) return Forbidden("edit items in this folder");
                    i.Photo = ms.Length > 0 ? ms.ToArray() : null;
                    S.Touch(f, i);
                    return Text();
                }
            });
            g.MapPost("publicfolders/{folderId}/createcontact", async (string folderId, HttpRequest r) =>
            {
                var posted = await Body<ContactDetails>(r);
                lock (S.Lock)
                {
                    var f = FolderOf(folderId, FolderKind.Contact);
                    if (f == null) return J(new ResponseData { ErrorMessage = "Contact folder not found" }, 404);
                    if (!Perm(f).CanCreateItems) return J(new ResponseData { ErrorMessage = "You do not have permission to create items in this folder" }, 403);
                    if (posted == null) return J(new ResponseData { ErrorMessage = "No contact data" }, 400);
                    posted.UniqueId = null;
                    return J(new ResponseData { ItemId = S.AddItem(f, posted).Id });
                }
            });
            g.MapPost("publicfolders/{folderId}/delete/{contactId}", (string folderId, string contactId) =>
            {
                lock (S.Lock)
                {
                    var f = FolderOf(folderId, FolderKind.Contact);
                    if (f?.Items.GetValueOrDefault(contactId) is not { Deleted: false } i) return NotFound("Contact");
                    if (!Perm(f).CanDeleteItems) return Forbidden("delete items in this folder");
                    S.Delete(i);
                    return Text();
                }
            });
            g.MapGet("publicfolders/contacts/availablelistfields", () => J(S.ListFields));
            g.MapGet("publicfolders/{folderId}/contactssync", (string folderId, string waterMark, int? pageSize) => ContactDiff(folderId, waterMark, pageSize ?? 100));
            g.MapPost("publicfolders/contacts/sync", async (HttpRequest r) =>
            {
                var req = await Body<RequestByWatermark>(r) ?? new RequestByWatermark();
                return ContactDiff(req.FolderId, req.WaterMark, req.PageSize);
            });
        }

        static IResult Photo(string folderId, string contactId)
        {
            lock (S.Lock)
                return S.Find(folderId)?.Items.GetValueOrDefault(contactId) is { Deleted: false, Photo: not null } i ? Results.Bytes(i.Photo, "image/png") : NotFound("Photo");
        }

        /// <summary>The master item as stored: modified occurrences are served only by getOnlyModifiedOccurencess / details.</summary>
        static AppointmentCacheItem ApptView(StoredItem i, bool withModified)
        {
            if (i.Deleted) return null;
            var a = Store.Clone<AppointmentCacheItem>(i.Data);
            if (!withModified) a.ModifiedOccurrences = null;
            return a;
        }

        static IResult ApptDiff(string folderId, string waterMark, int pageSize)
        {
            lock (S.Lock)
            {
                var f = FolderOf(folderId, FolderKind.Appointment);
                if (f == null) return NotFound("Calendar folder");
                var (page, more, next) = S.Diff(f, waterMark, pageSize);
                return J(new DiffFolderAppointmentResult
                {
                    AppointmentItems = page.Select(p => new DiffFolderAppointmentItem { UniqueId = p.Item.Id, Action = p.Action, AppointmentDetails = ApptView(p.Item, false) }).ToList(),
                    MoreAvaliable = more,
                    NextWatermark = next
                });
            }
        }

        /// <summary>Instances (single items and expanded occurrences, less deleted ones) that overlap [from, to).</summary>
        static IEnumerable<AppointmentCacheItem> Instances(FolderData f, DateTime from, DateTime to)
        {
            foreach (var a in f.Live.Select(i => (AppointmentCacheItem)i.Data))
            {
                if (string.IsNullOrEmpty(a.RecurrenceJson))
                {
                    if (a.Start < to && a.End > from) yield return Store.Clone<AppointmentCacheItem>(a);
                    continue;
                }
                var length = a.End - a.Start;
                foreach (var (index, start) in RecurrenceDates.Occurrences(a).TakeWhile(o => o.Start < to))
                {
                    if (a.DeletedOccurrences.Any(d => d.Date == start.Date)) continue;
                    var inst = Store.Clone<AppointmentCacheItem>(a.ModifiedOccurrences?.FirstOrDefault(m => m.OriginalStart.Date == start.Date) ?? a);
                    if (inst.OriginalStart.Date != start.Date) { inst.Start = start; inst.End = start + length; inst.OriginalStart = start; }
                    inst.UniqueId = a.UniqueId;
                    inst.OccurrenceIndex = index;
                    inst.ModifiedOccurrences = null;
                    if (inst.Start < to && inst.End > from) yield return inst;
                }
            }
        }

        static DateTime Utc(string s, DateTime fallback) =>
            DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : fallback;

        /// <summary>An all-day item is kept on the dates its start and end fall on in its zone, at 00:00 (as the seeded ones).</summary>
        static AppointmentCacheItem AllDayDates(AppointmentCacheItem a)
        {
            if (a.IsAllDay)
            {
                a.Start = DateOf(a.Start, a.StartTimeZoneValue);
                a.End = DateOf(a.End, a.EndTimeZoneValue);
            }
            return a;
        }

        static DateTime DateOf(DateTime utc, string zone) => DateTime.SpecifyKind(
            TimeZoneInfo.ConvertTimeFromUtc(utc.ToUniversalTime(), TimeZoneInfo.TryFindSystemTimeZoneById(zone ?? "", out var z) ? z : TimeZoneInfo.Utc).Date, DateTimeKind.Utc);

        /// <summary>Whether a posted repeat gives the dates of the stored one: only a changed pattern drops the series' exceptions.</summary>
        static bool SamePattern(AppointmentCacheItem stored, AppointmentCacheItem posted) =>
            RecurrenceDates.Occurrences(stored).Select(o => o.Start.Date).SequenceEqual(RecurrenceDates.Occurrences(posted).Select(o => o.Start.Date));

        static void MapAppointments(RouteGroupBuilder g)
        {
            g.MapGet("appts/{folderId}/daysdescription", (string folderId, string startDateTime, string endDateTime) =>
            {
                lock (S.Lock)
                {
                    var f = FolderOf(folderId, FolderKind.Appointment);
                    if (f == null) return NotFound("Calendar folder");
                    var from = Utc(startDateTime, DateTime.UtcNow.Date);
                    var to = Utc(endDateTime, from.AddDays(31));
                    var inst = Instances(f, from, to).ToList();
                    var days = new List<AppointmentDayInfo>();
                    for (var d = from.Date; d < to; d = d.AddDays(1))
                    {
                        var day = inst.Where(a => a.Start < d.AddDays(1) && a.End > d).ToList();
                        if (day.Count > 0)
                            days.Add(new AppointmentDayInfo { Date = d, Count = day.Count, Colors = day.Select(a => string.IsNullOrEmpty(a.Color) ? "#32bea6" : a.Color).Distinct().ToArray() });
                    }
                    return J(days);
                }
            });
            g.MapGet("appts/{folderId}/instances", (string folderId, string date) =>
            {
                lock (S.Lock)
                {
                    var f = FolderOf(folderId, FolderKind.Appointment);
                    if (f == null) return NotFound("Calendar folder");
                    var day = Utc(date, DateTime.UtcNow).Date;
                    return J(Instances(f, day, day.AddDays(1)).OrderBy(a => a.Start).ToList());
                }
            });
            g.MapGet("appts/instances", (string apptUniqueId) =>
            {
                lock (S.Lock)
                    return S.FindItem(apptUniqueId) is (_, { Data: AppointmentCacheItem } i) ? J(ApptView(i, true)) : NotFound("Appointment");
            });
            g.MapPost("appts/instances/update/{folderId}", async (string folderId, HttpRequest r) =>
            {
                var posted = await Body<AppointmentCacheItem>(r);
                lock (S.Lock)
                {
                    var f = FolderOf(folderId, FolderKind.Appointment);
                    if (f?.Items.GetValueOrDefault(posted?.UniqueId ?? "") is not { Deleted: false } i) return NotFound("Appointment");
                    if (!Perm(f).CanEditItems) return Forbidden("edit items in this folder");
                    var a = (AppointmentCacheItem)i.Data;
                    if (posted.OccurrenceIndex is > 0 && !string.IsNullOrEmpty(a.RecurrenceJson) && posted.RecurrenceJson == null)
                    {
                        if (RecurrenceDates.OccurrenceStart(a, posted.OccurrenceIndex.Value) is not { } original) return NotFound("Occurrence");
                        var occ = AllDayDates(Store.Clone<AppointmentCacheItem>(posted));
                        occ.UniqueId = a.UniqueId + "_" + posted.OccurrenceIndex;
                        occ.OriginalStart = original;
                        occ.RecurrenceJson = null;
                        occ.OccurrenceIndex = null;
                        occ.ModifiedOccurrences = null;
                        a.ModifiedOccurrences = (a.ModifiedOccurrences ?? []).Where(m => m.OriginalStart.Date != original.Date).Append(occ).ToArray();
                    }
                    else
                    {
                        var recurrence = posted.RecurrenceJson ?? a.RecurrenceJson;
                        AllDayDates(posted);
                        if (string.IsNullOrEmpty(recurrence) || (posted.RecurrenceJson != null && !SamePattern(a, posted)))
                        {
                            posted.ModifiedOccurrences = null;
                            posted.DeletedOccurrences = new();
                        }
                        else
                        {
                            posted.ModifiedOccurrences = a.ModifiedOccurrences;
                            posted.DeletedOccurrences = a.DeletedOccurrences;
                        }
                        posted.RecurrenceJson = recurrence;
                        posted.iCalUid = a.iCalUid;
                        i.Data = posted;
                    }
                    S.Touch(f, i);
                    return Text();
                }
            });
            g.MapPost("appts/instances/create/{folderId}", async (string folderId, HttpRequest r) =>
            {
                var posted = await Body<AppointmentCacheItem>(r);
                lock (S.Lock)
                {
                    var f = FolderOf(folderId, FolderKind.Appointment);
                    if (f == null) return NotFound("Calendar folder");
                    if (!Perm(f).CanCreateItems) return Forbidden("create items in this folder");
                    if (posted == null) return Text("No appointment data", 400);
                    if (posted.End < posted.Start) return Text("The end must not be before the start", 400);
                    AllDayDates(posted);
                    posted.UniqueId = posted.iCalUid = null;
                    posted.ModifiedOccurrences = null;
                    posted.DeletedOccurrences = new();
                    S.AddItem(f, posted);
                    return Text();
                }
            });
            g.MapPost("appts/instances/delete", (string apptId, int? occurrenceIndex) =>
            {
                lock (S.Lock)
                {
                    var (f, i) = S.FindItem(apptId);
                    if (i?.Data is not AppointmentCacheItem a) return NotFound("Appointment");
                    if (!Perm(f).CanDeleteItems) return Forbidden("delete items in this folder");
                    if (occurrenceIndex is null or < 1 || string.IsNullOrEmpty(a.RecurrenceJson))
                        S.Delete(i);
                    else
                    {
                        if (RecurrenceDates.OccurrenceStart(a, occurrenceIndex.Value) is not { } start) return NotFound("Occurrence");
                        a.DeletedOccurrences.Add(start);
                        a.ModifiedOccurrences = a.ModifiedOccurrences?.Where(m => m.OriginalStart.Date != start.Date).ToArray();
                        S.Touch(f, i);
                    }
                    return Text();
                }
            });
            g.MapGet("appts/availablelistvalues", () => J(S.ApptListValues));
            g.MapGet("appts/{folderId}/readAppts1dot3", (string folderId, string waterMark, int? pageSize) => ApptDiff(folderId, waterMark, pageSize ?? 100));
            g.MapPost("appts/readAppts1dot3", async (HttpRequest r) =>
            {
                var req = await Body<RequestByWatermark>(r) ?? new RequestByWatermark();
                return ApptDiff(req.FolderId, req.WaterMark, req.PageSize);
            });
            g.MapGet("appts/{folderId}/getOnlyModifiedOccurencess1dot3", (string folderId, string apptId) =>
            {
                lock (S.Lock)
                    return FolderOf(folderId, FolderKind.Appointment)?.Items.GetValueOrDefault(apptId ?? "") is { Deleted: false } i
                        ? J(((AppointmentCacheItem)i.Data).ModifiedOccurrences ?? []) : NotFound("Appointment");
            });
            g.MapGet("appts/{folderId}/previewCache/instances", (string folderId, string startDate) =>
            {
                lock (S.Lock)
                {
                    var f = FolderOf(folderId, FolderKind.Appointment);
                    if (f == null) return NotFound("Calendar folder");
                    var d = Utc(startDate, DateTime.UtcNow);
                    var from = new DateTime(d.Year, d.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(-7);
                    var to = from.AddDays(7).AddMonths(1).AddDays(7);
                    var ids = Instances(f, from, to).Select(a => a.UniqueId).ToHashSet();
                    return J(new DiffFolderAppointmentResult
                    {
                        AppointmentItems = f.Live.Where(i => ids.Contains(i.Id)).Select(i => new DiffFolderAppointmentItem { UniqueId = i.Id, Action = SyncAction.Create, AppointmentDetails = ApptView(i, false) }).ToList()
                    });
                }
            });
        }

        static MailModel MailView(Mail m) => m == null ? null : new MailModel
        {
            UniqueId = m.UniqueId, FolderId = m.FolderId, MessageClass = m.MessageClass, Subject = m.Subject, From = m.From,
            To = m.To, Cc = m.Cc, Bcc = m.Bcc, Sent = m.Sent, Preview = m.Preview, IsRead = m.IsRead, HasAttachments = m.HasAttachments
        };

        static IResult MailDiff(string folderId, string waterMark, int pageSize)
        {
            lock (S.Lock)
            {
                var f = FolderOf(folderId, FolderKind.Mail);
                if (f == null) return NotFound("Mail folder");
                var (page, more, next) = S.Diff(f, waterMark, pageSize);
                return J(new DiffFolderMailResult
                {
                    MailItems = page.Select(p =>
                    {
                        var m = (Mail)p.Item.Data;
                        return new DiffFolderMailItem { UniqueId = p.Item.Id, Action = p.Action, IsRead = m.IsRead, MessageClass = m.MessageClass, MailDetails = p.Item.Deleted ? null : MailView(m) };
                    }).ToList(),
                    NextWatermark = next,
                    MoreAvaliable = more,
                    TotalCount = f.Live.Count(),
                    UnreadCount = f.Live.Count(i => !((Mail)i.Data).IsRead)
                });
            }
        }

        static void MapMails(RouteGroupBuilder g)
        {
            g.MapGet("mails/{folderId}/sync", (string folderId, string waterMark, int? pageSize) => MailDiff(folderId, waterMark, pageSize ?? 60));
            g.MapPost("mails/sync", async (HttpRequest r) =>
            {
                var req = await Body<RequestByWatermark>(r) ?? new RequestByWatermark();
                return MailDiff(req.FolderId, req.WaterMark, req.PageSize);
            });
            foreach (var (path, read) in new[] { ("mrkread", true), ("mrkunread", false) })
                g.MapPut("mails/{folderId}/" + path + "/{mailId}", (string folderId, string mailId) =>
                {
                    lock (S.Lock)
                    {
                        var f = FolderOf(folderId, FolderKind.Mail);
                        if (f?.Items.GetValueOrDefault(mailId) is not { Deleted: false } i) return NotFound("Mail");
                        if (((Mail)i.Data).IsRead != read)
                        {
                            ((Mail)i.Data).IsRead = read;
                            S.Touch(f, i, readOnly: true);
                        }
                        return Text();
                    }
                });
            g.MapGet("mails/{folderId}/attachments/{mailId}/{attachmentId}", (string folderId, string mailId, string attachmentId) =>
            {
                lock (S.Lock)
                {
                    var att = (FolderOf(folderId, FolderKind.Mail)?.Items.GetValueOrDefault(mailId) is { Deleted: false } i ? ((Mail)i.Data).Attachments : null)
                        ?.FirstOrDefault(a => a.Id == attachmentId);
                    return att == null ? NotFound("Attachment") : Results.Bytes(Convert.FromBase64String(att.Content ?? ""), att.Type ?? "application/octet-stream");
                }
            });
            g.MapGet("mails/{folderId}/details/{mailId}", (string folderId, string mailId) =>
            {
                lock (S.Lock)
                {
                    if (FolderOf(folderId, FolderKind.Mail)?.Items.GetValueOrDefault(mailId) is not { Deleted: false } i) return NotFound("Mail");
                    var m = (Mail)i.Data;
                    var atts = m.Attachments.Select(a => { var c = Store.Clone<MailAttachment>(a); c.Content = null; return c; }).ToList();
                    return J(new MailDetailsModel { UniqueId = m.UniqueId, To = m.To, Cc = m.Cc, Bcc = m.Bcc, BodyHtml = m.BodyHtml, Attachments = atts });
                }
            });
        }

        static readonly Dictionary<string, int> NativeSyncStates = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Unknown"] = 0, ["Enabled"] = 1, ["Disabled"] = 2, ["RemovingContacts"] = 3
        };

        static void MapNativeSync(RouteGroupBuilder g)
        {
            g.MapGet("nativesync/getfolders", () =>
            {
                lock (S.Lock) return J(S.Folders.Values.Where(f => f.NativeSync && f.Folder.Type == FolderKind.Contact).Select(S.View).ToList());
            });
            g.MapPost("nativesync/getcontacts", async (HttpRequest r) =>
            {
                var req = await Body<RequestByWatermark>(r) ?? new RequestByWatermark();
                return ContactDiff(req.FolderId, req.WaterMark, req.PageSize > 0 ? req.PageSize : 50);
            });
            g.MapGet("nativesync/{folderId}/contact/{contactId}/photo", (string folderId, string contactId) => Photo(folderId, contactId));
            g.MapGet("nativesync/getitemsmap", () => { lock (S.Lock) return J(S.ItemMaps); });
            g.MapPost("nativesync/saveitemmap", async (HttpRequest r) =>
            {
                var maps = await Body<List<NativeItemMap>>(r) ?? new();
                lock (S.Lock)
                    foreach (var m in maps)
                    {
                        S.ItemMaps.RemoveAll(x => x.ExchangeItemId == m.ExchangeItemId && x.DeviceItemId == m.DeviceItemId);
                        if (m.Action == 0) S.ItemMaps.Add(m);
                    }
                return Text();
            });
            g.MapPost("nativesync/enablenativesync", (string state) =>
            {
                if (!NativeSyncStates.TryGetValue(state ?? "", out var value) && !int.TryParse(state, out value))
                    return Text("Unknown state " + state, 400);
                lock (S.Lock)
                {
                    S.User.NativeSyncStatus = value;
                    if (value is 2 or 3) S.User.NativeSyncInitialized = false;
                }
                return Text();
            });
            g.MapGet(Routes.NativeSyncHasUpdates, () => { lock (S.Lock) return J(S.NativeSyncHasUpdates()); });
            g.MapPost(Routes.NativeSyncProceed, () =>
            {
                lock (S.Lock)
                {
                    S.NativeSyncPoint = S.Seq;
                    S.User.NativeSyncInitialized = true;
                    S.User.LastSyncDate = DateTime.UtcNow;
                }
                return Text();
            });
            g.MapPost("nativesync/startInitFolder", (string folderUid) =>
            {
                lock (S.Lock)
                {
                    var f = FolderOf(folderUid, FolderKind.Contact);
                    if (f == null) return NotFound("Contact folder");
                    var uid = Guid.NewGuid();
                    var cache = S.InitCaches[uid] = new InitCache { FolderId = f.Folder.Base64EntryId, Seq = S.Seq, Contacts = f.Live.Select(ContactView).ToList() };
                    return J(new StartPreparingInitalDataResponse { FolderStateUid = uid, IsReady = true, TotalCount = cache.Contacts.Count, WaterMark = cache.Seq.ToString() });
                }
            });
            g.MapPost("nativesync/getInitFolderCache", (Guid folderStateUid, int? skip) =>
            {
                lock (S.Lock)
                {
                    if (!S.InitCaches.TryGetValue(folderStateUid, out var c)) return NotFound("Folder cache");
                    int from = Math.Max(0, skip ?? 0);
                    var page = c.Contacts.Skip(from).Take(Routes.NativeSyncInitPageSize).ToList();
                    return J(new FolderInitialData { FolderStateUid = folderStateUid, Contacts = page, Skip = from, TotalCount = c.Contacts.Count, MoreAvaliable = from + page.Count < c.Contacts.Count, WaterMark = c.Seq.ToString() });
                }
            });
            g.MapPost("nativesync/clearNativeSyncFolderCache", (Guid folderStateUid) =>
            {
                lock (S.Lock) return S.InitCaches.Remove(folderStateUid) ? Text() : NotFound("Folder cache");
            });
        }
    }
}
