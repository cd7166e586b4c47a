/*
 * Caches mail folders, mails, sender contacts and attachments in a Realm store and turns stored
 * rows back into MailModel objects. Every write goes through Write, which opens a Realm and runs
 * the action as one transaction. Events are raised after that transaction and carry models read
 * from the store. The batch methods raise only when their list is non-empty, while
 * UpdateMailWithDetails always raises. Store and ToModel form the mapping pair: recipients are
 * kept as JSON strings and the sender as a separate contact row that is removed along with its
 * mail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Mail;
using QuabeRia.Apps.Common.Models.MailRelated;

namespace QuabeRia.Apps.Common.Utils
{
    /// <summary>
    /// The mail cache of the current user: folders with their watermark, mails and attachments.
    /// Objects passed in are never changed; events carry new MailModel objects read back from the
    /// store. Clearing the app cache empties it.
    /// </summary>
    public class MailsRepository : RealmRepository
    {
        /// <summary>
        /// Lazy creates one shared instance on first use; with the constructor private, Shared is
        /// the only way to get it.
        /// </summary>
        private static readonly Lazy<MailsRepository> _shared = new Lazy<MailsRepository>(() => new MailsRepository());
        public static MailsRepository Shared => _shared.Value;

        public event Action<MailModel> MailStatusChangedEvent;
        public event Action<List<MailModel>> MailsDeletedEvent;
        public event Action<List<MailModel>> MailsUpdatedEvent;

        protected override string RepositoryKey() => "mails";

        protected override bool IsCleanable => true;

        private MailsRepository()
        {
            // The clean handler removes attachments, mails, sender contacts and folders in one
            // transaction; contacts are separate rows, so removing only the mails would leave them
            // behind.
            DidCleanRepositoryEvent += repo => Write(realm =>
            {
                realm.RemoveAll<MailAttachmentDatabaseObject>();
                realm.RemoveAll<MailDatabaseObject>();
                realm.RemoveAll<MailContactDatabaseObject>();
                realm.RemoveAll<MailFolderDatabaseObject>();
            });
        }

        public void AddOrUpdateFolder(Folder folder)
        {
            Write(realm =>
            {
                // The watermark is read before the upsert and copied over, because Add with update
                // replaces every property and would otherwise reset it to null.
                var stored = realm.Find<MailFolderDatabaseObject>(folder.Base64EntryId);
                realm.Add(new MailFolderDatabaseObject
                {
                    Base64EntryId = folder.Base64EntryId,
                    ParentBase64EntryId = folder.ParentBase64EntryId,
                    Name = folder.Name,
                    ItemsCount = folder.ItemsCount,
                    UnreadItemsCount = folder.UnreadCount,
                    Watermark = stored?.Watermark
                }, true);
            });
        }

        /// <summary>
        /// The count is taken by loading every match with limit 0, so it costs as much as reading
        /// the full list.
        /// </summary>
        public int MailsCountFor(Folder folder, string term) => MailsFor(folder, term, 0).Count();

        public string FolderWatermark(Folder folder)
        {
            using (var realm = RealmInstance())
            {
                var stored = realm.Find<MailFolderDatabaseObject>(folder.Base64EntryId);
                // A missing folder row raises FolderDeletedException, so a null return still means
                // that no watermark has been saved yet.
                if (stored == null)
                {
                    throw new FolderDeletedException();
                }
                return stored.Watermark;
            }
        }

        public void UpdateWatermark(Folder folder, string watermark)
        {
            Write(realm =>
            {
                var stored = realm.Find<MailFolderDatabaseObject>(folder.Base64EntryId);
                // Unknown folders are ignored without error; AddOrUpdateFolder must have stored
                // the folder for the watermark to be kept.
                if (stored != null)
                {
                    stored.Watermark = watermark;
                }
            });
        }

        public void AddMails(List<MailModel> mails, Folder folder)
        {
            // All mails are written in one transaction, and Store replaces mails with the same Id;
            // unlike UpdateMails, this raises no event.
            Write(realm => mails.ForEach(mail => Store(realm, mail, folder, null)));
        }

        /// <summary>
        /// Only the Ids are used, so the event carries what was in the store, not the models that
        /// were passed in.
        /// </summary>
        public void DeleteMails(List<MailModel> mails) => DeleteMails(mails.Select(x => x.Id).ToList());

        public void DeleteMails(List<string> ids)
        {
            var deleted = new List<MailModel>();
            Write(realm =>
            {
                foreach (var id in ids)
                {
                    var stored = realm.Find<MailDatabaseObject>(id);
                    // Ids not in the store are skipped; a repeated Id counts once, because the
                    // second lookup no longer finds the removed row.
                    if (stored == null) continue;
                    // The model is built before removal, because a removed Realm object can no
                    // longer be read.
                    deleted.Add(ToModel(stored));
                    RemoveAttachments(realm, id);
                    // The sender contact is its own row, so it is removed with the mail to keep no
                    // orphan.
                    if (stored.From != null) realm.Remove(stored.From);
                    realm.Remove(stored);
                }
            });
            // The event is raised after the transaction has committed, and only if at least one
            // mail was actually deleted.
            if (deleted.Any())
            {
                MailsDeletedEvent?.Invoke(deleted);
            }
        }

        public void MarkMailsAsRead(List<string> ids, Folder folder, bool isRead)
        {
            var updated = new List<MailModel>();
            Write(realm =>
            {
                foreach (var id in ids)
                {
                    var stored = realm.Find<MailDatabaseObject>(id);
                    // Mails already in the requested state are skipped, so listeners hear only
                    // about real changes.
                    if (stored == null || stored.IsRead == isRead) continue;
                    stored.IsRead = isRead;
                    updated.Add(ToModel(stored));
                }
            });
            if (updated.Any())
            {
                MailsUpdatedEvent?.Invoke(updated);
            }
        }

        /// <summary>
        /// The argument keeps its IsRead; MailStatusChangedEvent gets a new model with the new state,
        /// and only when the state actually changes.
        /// </summary>
        public void MarkMailAsRead(MailModel mail, Folder folder, bool isRead)
        {
            MailModel changed = null;
            Write(realm =>
            {
                var stored = realm.Find<MailDatabaseObject>(mail.Id);
                // A stored mail's saved state decides; if the mail is not stored, the passed
                // model's IsRead decides. An unchanged state returns with no event. Example:
                // stored false and request true differ, so the row is updated.
                if ((stored?.IsRead ?? mail.IsRead) == isRead) return;
                if (stored != null)
                {
                    stored.IsRead = isRead;
                    changed = ToModel(stored);
                }
                else
                {
                    // The JSON round trip makes a deep copy, so the caller's model keeps its old
                    // IsRead while the event carries the new one.
                    changed = JsonConvert.DeserializeObject<MailModel>(JsonConvert.SerializeObject(mail));
                    changed.IsRead = isRead;
                }
            });
            if (changed != null)
            {
                MailStatusChangedEvent?.Invoke(changed);
            }
        }

        public void UpdateMails(List<MailModel> mails, Folder folder)
        {
            var updated = new List<MailModel>();
            // Every passed mail is upserted and read back from its stored form, so the event lists
            // each mail even if none of its fields changed.
            Write(realm => mails.ForEach(mail => updated.Add(ToModel(Store(realm, mail, folder, null)))));
            if (updated.Any())
            {
                MailsUpdatedEvent?.Invoke(updated);
            }
        }

        public IEnumerable<MailAttachment> AttachmentsFor(Folder folder, MailModel mail)
        {
            using (var realm = RealmInstance())
            {
                // Attachments must match both the mail Id and the folder; ToList copies them out
                // while the Realm is open.
                return realm.All<MailAttachmentDatabaseObject>()
                    .Where(x => x.MailId == mail.Id && x.FolderId == folder.Base64EntryId)
                    .ToList()
                    .Select(x => new MailAttachment
                    {
                        Id = x.Id,
                        Name = x.Name,
                        Size = x.Size,
                        Type = x.Type,
                        IsInline = x.IsInline,
                        ContentId = x.ContentId
                    })
                    .ToList();
            }
        }

        /// <summary>
        /// Newest first; the term matches subject, sender and preview text, ignoring case. A limit
        /// of 0 returns every match.
        /// </summary>
        public IEnumerable<MailModel> MailsFor(Folder folder, string term, int limit)
        {
            using (var realm = RealmInstance())
            {
                // Only the folder filter runs as a Realm query. Sorting, the term and the limit
                // run in memory after ToList, so every mail in the folder is loaded on each call.
                IEnumerable<MailDatabaseObject> mails = realm.All<MailDatabaseObject>()
                    .Where(x => x.FolderId == folder.Base64EntryId)
                    .ToList()
                    .OrderByDescending(x => x.SentAt);
                if (!string.IsNullOrEmpty(term))
                {
                    // Body serves as the preview text, and BodyHtml is not searched. Example: the
                    // term "inv" matches the subject "Invoice".
                    mails = mails.Where(x => new[] { x.Subject, x.From?.Name, x.From?.Email, x.Body }
                        .Any(text => text != null && text.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0));
                }
                // A zero or negative limit means no limit.
                if (limit > 0)
                {
                    mails = mails.Take(limit);
                }
                // The sequence is lazy up to this ToList, so the models are built here, before the
                // Realm is disposed.
                return mails.Select(ToModel).ToList();
            }
        }

        public bool HasMailsFor(Folder folder)
        {
            using (var realm = RealmInstance())
            {
                // Any runs as a Realm query, so no mail is loaded just to test whether one exists.
                return realm.All<MailDatabaseObject>().Any(x => x.FolderId == folder.Base64EntryId);
            }
        }

        public void UpdateMailWithDetails(MailModel mail, Folder folder, MailDetailsModel details)
        {
            MailModel updated = null;
            Write(realm =>
            {
                var stored = realm.Find<MailDatabaseObject>(mail.Id);
                // A stored mail keeps its saved fields, IsRead included, and only the details are
                // applied; otherwise the passed model is stored. Because Store replaces the row,
                // the details always set the body HTML and the recipients.
                updated = ToModel(Store(realm, stored == null ? mail : ToModel(stored), folder, details));
            });
            // Unlike the batch methods, this method raises its event on every call.
            MailsUpdatedEvent?.Invoke(new List<MailModel> { updated });
        }

        public void SaveAttachments(List<MailAttachment> attachments, Folder folder, MailModel mail)
        {
            Write(realm =>
            {
                // The mail's existing attachments are cleared first, so the list replaces them
                // instead of adding to them; a null list only clears.
                RemoveAttachments(realm, mail.Id);
                foreach (var attachment in attachments ?? new List<MailAttachment>())
                {
                    realm.Add(new MailAttachmentDatabaseObject
                    {
                        Id = attachment.Id,
                        MailId = mail.Id,
                        FolderId = folder.Base64EntryId,
                        Name = attachment.Name,
                        Size = attachment.Size,
                        Type = attachment.Type,
                        IsInline = attachment.IsInline,
                        ContentId = attachment.ContentId
                    });
                }
            });
        }

        public MailModel MailWith(string id)
        {
            using (var realm = RealmInstance())
            {
                var stored = realm.Find<MailDatabaseObject>(id);
                return stored == null ? null : ToModel(stored);
            }
        }

        private void Write(Action<Realms.Realm> action)
        {
            using (var realm = RealmInstance())
            {
                // Each call is one transaction; if the action throws, nothing it wrote is kept.
                realm.Write(() => action(realm));
            }
        }

        private static void RemoveAttachments(Realms.Realm realm, string mailId)
        {
            // The matches are copied to a list first, so the live query is not changed while its
            // items are removed.
            foreach (var attachment in realm.All<MailAttachmentDatabaseObject>().Where(x => x.MailId == mailId).ToList())
            {
                realm.Remove(attachment);
            }
        }

        /// <summary>
        /// Adds or replaces the mail record; details, when given, supply the body and recipients.
        /// </summary>
        private static MailDatabaseObject Store(Realms.Realm realm, MailModel mail, Folder folder, MailDetailsModel details)
        {
            // The old sender contact is removed before the upsert, and the new record gets a fresh
            // contact row, so contacts do not pile up.
            var previous = realm.Find<MailDatabaseObject>(mail.Id);
            if (previous?.From != null)
            {
                realm.Remove(previous.From);
            }
            // Details, when present, supply the recipients and the HTML body but never the plain
            // Body. SentAt keeps its ticks but is given a zero offset, so local and UTC kinds are
            // stored alike. Example: 09:00 local is stored as 09:00+00:00 and reads back as 09:00
            // with kind Unspecified.
            return realm.Add(new MailDatabaseObject
            {
                Id = mail.Id,
                FolderId = folder.Base64EntryId,
                MessageClass = mail.MessageClass,
                Subject = mail.Subject,
                From = mail.From == null ? null : new MailContactDatabaseObject { Name = mail.From.Name, Email = mail.From.Email },
                ToJson = JsonConvert.SerializeObject(details != null ? details.To : mail.To),
                CcJson = JsonConvert.SerializeObject(details != null ? details.Cc : mail.Cc),
                BccJson = JsonConvert.SerializeObject(details != null ? details.Bcc : mail.Bcc),
                SentAt = new DateTimeOffset(mail.SentAt.Ticks, TimeSpan.Zero),
                Body = mail.Body,
                BodyHtml = details != null ? details.BodyHtml : mail.BodyHtml,
                IsRead = mail.IsRead,
                HasAttachments = mail.HasAttachments
            }, true);
        }

        private static MailModel ToModel(MailDatabaseObject stored)
        {
            // A null JSON column becomes the string "null", which deserializes to a null list
            // instead of throwing.
            return new MailModel
            {
                Id = stored.Id,
                FolderId = stored.FolderId,
                MessageClass = stored.MessageClass,
                Subject = stored.Subject,
                From = stored.From == null ? null : new MailContact { Name = stored.From.Name, Email = stored.From.Email },
                To = JsonConvert.DeserializeObject<List<MailContact>>(stored.ToJson ?? "null"),
                Cc = JsonConvert.DeserializeObject<List<MailContact>>(stored.CcJson ?? "null"),
                Bcc = JsonConvert.DeserializeObject<List<MailContact>>(stored.BccJson ?? "null"),
                SentAt = stored.SentAt.DateTime,
                Body = stored.Body,
                BodyHtml = stored.BodyHtml,
                IsRead = stored.IsRead,
                HasAttachments = stored.HasAttachments
            };
        }
    }
}
