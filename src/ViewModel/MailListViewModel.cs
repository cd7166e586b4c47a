/*
 * Shows one folder's mails as a bindable list read from the shared mails repository and kept in
 * step with the mail service. The constructor reads a short list of at most 40 cached mails.
 * ReloadData refreshes the folder info, reads the full cached list, then pulls change chunks by
 * watermark, writes them into the repository and re-reads the list after each chunk. Repository
 * events patch the visible rows and counters directly. Counters are held both on the folder and in
 * TotalCount/UnreadCount, and they feed the info panel text.
 */
using System;
using System.Threading;
using QuabeRia.Apps.Common.Http.Services;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Pages;
using QuabeRia.Apps.Common.Pages.MailDetails;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Linq;
using QuabeRia.Apps.Common.Utils;
using System.Runtime.InteropServices.ComTypes;
using QuabeRia.Apps.Common.Models.Cache;
using QuabeRia.Apps.Common.Models.MailRelated;
using QuabeRia.Apps.Common.ViewModel.MailDetails;
using QuabeRia.Apps.Common.ViewModel.MailList;
using Device = Xamarin.Forms.Device;
using ListDiff;

namespace QuabeRia.Apps.Common.ViewModel
{
    public class MailListViewModel : BaseViewModel
    {
        /// <summary>
        /// The batch size to be used when updating the data source
        /// If the number of new elements is bigger than this value, we won't diff the new with the old since this is much slower and the number
        /// of potential updates is bigger. Instead we will clear the old and re-insert everything from scratch
        /// </summary>
        private const int DiffBatchSize = 1000;

        private IMailService mailsService = ServiceFactory.CreateMailService();
        private MailsRepository repository = MailsRepository.Shared;
        private Folder folder;
        /// <summary>
        /// Each chunk request in LoadMailsRecursively replaces this source, and so does repository
        /// cleanup; Sleep and OnLeaveView cancel whichever source is current at that moment.
        /// </summary>
        private CancellationTokenSource LoadMailCancellationToken = new CancellationTokenSource();
        private CancellationTokenSource MarkAsReadCancellationToken = new CancellationTokenSource();
        private MailAttachmentsCache attachmentsCache = new MailAttachmentsCache();
        /// <summary>
        /// Set by ReloadDataSource: true after a read without the 40 limit, false after a short
        /// read; LoadAllData skips its read while this is true.
        /// </summary>
        private bool AllDataLoadedFromCache = false;
        private EntryDebouncer debouncer = new EntryDebouncer();
        /// <summary>
        /// DataSource is patched in place by events and merges; the setter is for replacing the
        /// whole collection.
        /// </summary>
        private BatchObservableCollection<MailPresentationModel> _dataSource = new BatchObservableCollection<MailPresentationModel>();

        public BatchObservableCollection<MailPresentationModel> DataSource
        {
            get => _dataSource;
            set { _dataSource = value; OnPropertyChanged(nameof(DataSource)); }
        }

        private Command<MailPresentationModel> _toggleReadStateCommand;
        /// <summary>
        /// Passes the row's underlying MailModel; the Task returned by ToggleReadState is not
        /// awaited here, and its failures are handled inside it.
        /// </summary>
        public Command<MailPresentationModel> ToggleReadStateCommand => _toggleReadStateCommand ?? (_toggleReadStateCommand = new Command<MailPresentationModel>(obj => ToggleReadState(obj.mail)));

        private Command _reloadCommand;
        public Command ReloadCommand => _reloadCommand ?? (_reloadCommand = new Command((obj) => ReloadData()));

        /// <summary>
        /// Swipe area is 90 wide only when the folder's permission allows editing items; otherwise
        /// it is 0, and SwipeOffset's right margin matches it.
        /// </summary>
        public double SwipeLabelWidth => CanEditFolder ? 90 : 0;
        public Thickness SwipeOffset => new Thickness(0, 0, SwipeLabelWidth, 0);
        public bool CanEditFolder => folder.FolderPermission.CanEditItems;


        private Command<string> _searchCommand;
        /// <summary>
        /// SearchTerm is set at once, so IsSearching changes immediately; the short-list reload is
        /// handed to the debouncer with a 300 ms delay. A repeat of the current term does nothing.
        /// </summary>
        public Command<string> SearchCommand => _searchCommand ?? (_searchCommand = new Command<string>((obj) =>
            {
                if (_searchTerm != obj)
                {
                    SearchTerm = obj;
                    debouncer.Debounce(300, () => ReloadDataSource(true));
                }
            }
        ));

        /// <summary>
        /// Plain fields without change notification; they mirror the folder's counters and are read
        /// when the info panel text is rebuilt.
        /// </summary>
        public int TotalCount = 0;
        public int UnreadCount = 0;

        private string _infoPanelTitle = "";
        public string InfoPanelTitle
        {
            get => _infoPanelTitle;
            set { _infoPanelTitle = value; OnPropertyChanged(nameof(InfoPanelTitle)); }
        }

        private string _infoPanelSubtitle = "";
        public string InfoPanelSubtitle
        {
            get => _infoPanelSubtitle;
            set { _infoPanelSubtitle = value; OnPropertyChanged(nameof(InfoPanelSubtitle)); }
        }

        private string _searchTerm = "";
        public string SearchTerm
        {
            get => _searchTerm;
            set { _searchTerm = value; OnPropertyChanged(nameof(SearchTerm)); }
        }

        public bool IsSearching => SearchTerm.Length > 0;
        public bool HasSubfolders => folder.HasSubfolders;
        public Folder Folder => folder;
        private bool _inReloading = false;
        public bool IsReloading
        {
            get => _inReloading;
            set { _inReloading = value; OnPropertyChanged(nameof(IsReloading)); }
        }

        /// <summary>
        /// OnFolderUpdated copies the folder's counters before the info panel is built. The folder
        /// is registered in the repository before its mails are first read.
        /// </summary>
        public MailListViewModel(Folder folder) : base()
        {
            this.folder = folder;
            OnFolderUpdated();
            RefreshInfoPanelStatuses();
            repository.AddOrUpdateFolder(folder);
            ReloadDataSource(true);
        }

        public override void SubscribeEvents()
        {
            base.SubscribeEvents();
            repository.MailStatusChangedEvent += Repository_MailStatusChangedEvent;
            repository.MailsDeletedEvent += Repository_MailsDeletedEvent;
            repository.DidCleanRepositoryEvent += Cache_ClearCachedEvent;
            repository.MailsUpdatedEvent += Repository_MailsUpdatedEvent;
        }

        /// <summary>
        /// Detaches the same four handlers that SubscribeEvents attaches, then calls the base.
        /// </summary>
        public override void UnSubscribeEvents()
        {
            repository.MailStatusChangedEvent -= Repository_MailStatusChangedEvent;
            repository.MailsDeletedEvent -= Repository_MailsDeletedEvent;
            repository.DidCleanRepositoryEvent -= Cache_ClearCachedEvent;
            repository.MailsUpdatedEvent -= Repository_MailsUpdatedEvent;
            base.UnSubscribeEvents();
        }

        public override void Sleep()
        {
            base.Sleep();
            MarkAsReadCancellationToken.Cancel();
            LoadMailCancellationToken.Cancel();
        }

        public void OnLeaveView()
        {
            MarkAsReadCancellationToken.Cancel();
            LoadMailCancellationToken.Cancel();
        }

        /// <summary>
        /// Both counters are floored at 0: with ItemsCount 3 and 5 deleted mails, the count becomes
        /// 0, not -2. UnreadCount drops only by the deleted mails whose IsRead is false.
        /// </summary>
        private void UpdateCountersFromDeletedMails(List<MailModel> items)
        {
            folder.ItemsCount = Math.Max(0, folder.ItemsCount - items.Count());
            folder.UnreadCount = Math.Max(0, folder.UnreadCount - items.Where(x => !x.IsRead).Count());

            TotalCount = folder.ItemsCount;
            UnreadCount = folder.UnreadCount;
        }

        private void UpdateCountersOnChangeReadStatus(MailModel mail)
        {
            // -1 when the passed mail reports IsRead, +1 otherwise. For example, UnreadCount 0
            // with -1 stays at 0 because of the floor.
            int incrementBy = mail.IsRead ? -1 : 1;

            folder.UnreadCount = Math.Max(0, folder.UnreadCount + incrementBy);
            UnreadCount = folder.UnreadCount;
        }

        /// <summary>
        /// Runs on the main thread because it sets bound properties. While a search term is set,
        /// the title count comes from the repository's search count, not from TotalCount. A zero
        /// TotalCount clears the title and shows "Empty Folder".
        /// </summary>
        private void RefreshInfoPanelStatuses()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (SearchTerm.Length > 0)
                {
                    InfoPanelTitle = $"Search Results: {repository.MailsCountFor(this.folder, this.SearchTerm)} messages";
                    InfoPanelSubtitle = $"{UnreadCount} Unread";
                }
                else if (TotalCount > 0)
                {
                    InfoPanelTitle = $"{TotalCount} messages";
                    InfoPanelSubtitle = $"{UnreadCount} Unread";
                }
                else
                {
                    InfoPanelTitle = null;
                    InfoPanelSubtitle = "Empty Folder";
                }
            });
        }

        private string GetCurrentWatermark()
        {
            try
            {
                return repository.FolderWatermark(folder);
            }
            catch(FolderDeletedException)
            {
                repository.AddOrUpdateFolder(folder);
                this.DataSource.Clear();
                return null;
            }
        }

        /// <summary>
        /// Each call requests one chunk with the current watermark and a size argument of 60. The
        /// chunk is applied in this order: creates, deletes, the new watermark, read and unread
        /// changes, updates, then attachment cleanup. The server's totals then overwrite both
        /// counters. Further chunks run one after another through the awaited recursion. Any
        /// exception, including cancellation, is logged and stops the remaining chunks.
        /// </summary>
        private async Task LoadMailsRecursively()
        {
            try
            {
                var watermark = GetCurrentWatermark();
                LoadMailCancellationToken = new CancellationTokenSource();
                var chunkResult = await mailsService.PostMailsForFolder(LoadMailCancellationToken.Token, folder, watermark, 60);

                if (chunkResult != null)
                {
                    var added = chunkResult.MailItems.Where(x => x.Action == SyncActionType.Create).Select(MapMailFromResponse).ToList();
                    var deletions = chunkResult.MailItems.Where(x => x.Action == SyncActionType.Delete).Select(x => x.UniqueId).ToList();

                    // Left as a lazy query because it is filtered twice below, once for mails now
                    // read and once for mails now unread.
                    var markAsRead = chunkResult.MailItems.Where(x => x.Action == SyncActionType.ReadStatusChanged);
                    var updates = chunkResult.MailItems.Where(x => x.Action == SyncActionType.Update).Select(MapMailFromResponse).ToList();

                    repository.AddMails(added, folder);
                    repository.DeleteMails(deletions);
                    repository.UpdateWatermark(folder, chunkResult.NextWatermark);
                    repository.MarkMailsAsRead(
                        markAsRead.Where(x => x.IsRead).Select(x => x.UniqueId).ToList(),
                        folder,
                        true
                    );

                    repository.MarkMailsAsRead(
                        markAsRead.Where(x => !x.IsRead).Select(x => x.UniqueId).ToList(),
                        folder,
                        false
                    );

                    repository.UpdateMails(updates, folder);
                    // Cached attachment files of updated mails are removed after the repository
                    // holds the updated records.
                    CleanAttachmentsIfAny(updates);
                    folder.ItemsCount = chunkResult.TotalCount;
                    TotalCount = folder.ItemsCount;
                    folder.UnreadCount = chunkResult.UnreadCount;
                    UnreadCount = folder.UnreadCount;

                    // Full read without the 40 limit, so AllDataLoadedFromCache becomes true.
                    ReloadDataSource();
                    RefreshInfoPanelStatuses();

                    if (chunkResult.MoreAvaliable)
                    {
                        await LoadMailsRecursively();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        /// <summary>
        /// Mutates the response's MailDetails in place, copying MessageClass from the sync item
        /// onto it.
        /// </summary>
        private static MailModel MapMailFromResponse(DiffFolderMailItem item)
        {
            var mail = item.MailDetails;
            mail.MessageClass = item.MessageClass;
            return mail;
        }

        /// <summary>
        /// Deletes all the mail's attachments if any
        /// </summary>
        /// <param name="mails">Mails to look for attachments to delete</param>
        private void CleanAttachmentsIfAny(List<MailModel> mails)
        {
            foreach(var mail in mails)
            {
                var attachments = repository.AttachmentsFor(folder, mail);

                foreach (var attachment in attachments)
                {
                    attachmentsCache.RemoveAttachment(attachment);
                }
            }
        }

        /// <summary>
        /// The repository is changed before the service call, so the row updates at once through
        /// MailStatusChangedEvent. If the call fails or is cancelled, the change is reverted.
        /// </summary>
        private async Task ToggleReadState(MailModel mail)
        {
            try
            {
                MarkAsReadCancellationToken = new CancellationTokenSource();
                repository.MarkMailAsRead(mail, folder, !mail.IsRead);
                await mailsService.ToggleReadStatus(MarkAsReadCancellationToken.Token, folder, mail);
            }
            catch (Exception)
            {
                // The repository leaves mail unchanged, so mail.IsRead is the old state to restore.
                repository.MarkMailAsRead(mail, folder, mail.IsRead);
            }
        }

        /// <summary>
        /// The request uses its own token, which Sleep and OnLeaveView do not cancel. Only Name and
        /// HasSubfolders are copied, but OnFolderUpdated also re-copies the folder's counters.
        /// </summary>
        private async Task UpdateFolderInfo()
        {
            IPublicFoldersService foldersService = ServiceFactory.CreatePublicFoldersService();
            Folder updatedFolder = await foldersService.PublicFolder(new CancellationTokenSource().Token, this.folder.Base64EntryId);

            if (updatedFolder != null)
            {
                this.folder.Name = updatedFolder.Name;
                this.folder.HasSubfolders = updatedFolder.HasSubfolders;
                OnFolderUpdated();
            }
        }

        private void OnFolderUpdated()
        {
            this.Title = folder.Name;
            TotalCount = folder.ItemsCount;
            UnreadCount = folder.UnreadCount;
        }

        /// <summary>
        /// Stops any chunk request in progress; this also ends the recursion, because the
        /// cancellation surfaces as a caught exception.
        /// </summary>
        private void Cache_ClearCachedEvent(RealmRepository repo)
        {
            LoadMailCancellationToken.Cancel();
            LoadMailCancellationToken = new CancellationTokenSource();
        }

        /// <summary>
        /// Rows are matched by mail Id and replaced with new presentation models. Mails that are
        /// not in the list are ignored, and no folder filter is applied.
        /// </summary>
        private void Repository_MailsUpdatedEvent(List<MailModel> mails)
        {
            foreach (var model in mails)
            {
                var exisitingModel = DataSource.FirstOrDefault(x => x.mail.Id == model.Id);

                if (exisitingModel == null) continue;

                var index = DataSource.IndexOf(exisitingModel);
                DataSource[index] = new MailPresentationModel(model);
            }
        }

        private void Repository_MailStatusChangedEvent(MailModel mail)
        {
            // Events for other folders are ignored, but counters change even when the mail is not
            // in the visible list.
            if (mail.FolderId != folder.Base64EntryId) return;

            UpdateCountersOnChangeReadStatus(mail);
            RefreshInfoPanelStatuses();

            var current = DataSource.FirstOrDefault(x => x.mail.Id == mail.Id);

            if (current == null) return;

            var index = DataSource.IndexOf(current);
            DataSource[index] = new MailPresentationModel(mail);
        }
        
        /// <summary>
        /// Only mails present in the visible list are removed and counted. A deleted mail outside a
        /// 40-item short list therefore leaves the counters unchanged.
        /// </summary>
        private void Repository_MailsDeletedEvent(List<MailModel> mails)
        {
            var mailsIds = mails.Select(x => x.Id);
            var matching = this.DataSource.Where(x => mailsIds.Contains(x.mail.Id)).ToList();

            foreach (var item in matching)
            {
                this.DataSource.Remove(item);
            }

            UpdateCountersFromDeletedMails(matching.Select(x => x.mail).ToList());
            RefreshInfoPanelStatuses();
        }

        /// <summary>
        /// Reads either a short list (limit 40) or a full list (limit 0), sorted by newest SentAt
        /// first, then applies it to the visible collection.
        /// </summary>
        private void ReloadDataSource(bool isShortList = false)
        {
            AllDataLoadedFromCache = !isShortList;
            var newModels = repository.MailsFor(folder, SearchTerm, isShortList ? 40 : 0).OrderByDescending(x => x.SentAt).Select(x => new MailPresentationModel(x)).ToList();

            RefreshInfoPanelStatuses();
            ApplyBatchedChanges(newModels);
        }

        private void ApplyBatchedChanges(List<MailPresentationModel> newModels)
        {
            // With 1001 models the list is cleared and refilled in order; with 1000 or fewer, the
            // current rows are merged with the new ones by mail Id.
            if (newModels.Count > DiffBatchSize)
            {
                DataSource.Clear();
                newModels.Each((x, index) => DataSource.Add(x));
            }
            else
            {
                DataSource.MergeInto(newModels, (x, y) => x.mail.Id == y.mail.Id);
            }
        }

        public void LoadAllData()
        {
            if (AllDataLoadedFromCache) return;
            ReloadDataSource();
        }

        /// <summary>
        /// The cached full list is shown before the network sync starts, so the sync updates an
        /// already-filled list.
        /// </summary>
        public async Task ReloadData()
        {
            // Guards against overlapping reloads. IsReloading is reset even if UpdateFolderInfo
            // throws, so later reloads still run.
            if (IsReloading) return;
            IsReloading = true;

            try
            {
                await UpdateFolderInfo();
                ReloadDataSource();
                await LoadMailsRecursively();
            }
            finally
            {
                IsReloading = false;
            }
        }

        /// <summary>
        /// The page push is not awaited.
        /// </summary>
        public void ShowMailDetails(MailPresentationModel model)
        {
            var page = MailDetailsPageFactory.CreatePage(this.folder, model.mail);
            App.CurrentApp.PushAsync(page);
        }

        /// <summary>
        /// Without a signed-in user, this always reports no cached items, without querying the
        /// repository.
        /// </summary>
        public bool HasCachedItems()
        {
            if (App.CurrentApp.User != null) 
            {
                return repository.HasMailsFor(folder);
            }
            else
            {
                return false;
            }
        }
    }
}
