/*
 * Shows one mail for an Android details screen. The constructor writes the already-known body to
 * an HTML file and starts LoadMailDetails. That method fetches details from the mail service only
 * when the body is missing, saves them in the repository and re-reads the mail. It then updates
 * recipients, attachments and the HTML file on the main thread before marking the mail as read.
 * The web view binds to MailContent, a file path; inline images resolve to cached files through
 * FetchAttachementByContentId. Each kind of request has its own CancellationTokenSource, and a 404
 * removes the mail locally and navigates back.
 */
using QuabeRia.Apps.Common.Http;
using QuabeRia.Apps.Common.Http.Services;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Mail;
using QuabeRia.Apps.Common.Models.MailRelated;
using QuabeRia.Apps.Common.Utils;
using System.Linq;
using System;
using Xamarin.Forms;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AsyncAwaitBestPractices.MVVM;

namespace QuabeRia.Apps.Common.ViewModel.MailDetails {
    public class MailDetailsViewModelAndroid : BaseViewModel
    {
        private Models.Folder folder;
        /// <summary>
        /// Replaced in LoadMailDetails by the repository's copy once details are saved, so later
        /// steps read the updated body and recipients.
        /// </summary>
        private MailModel mail;

        public DateTime SentAt {
            get => _sentAt;
            set {
                _sentAt = value;
                OnPropertyChanged(nameof(SentAt));
            }
        }

        public bool ShowDetails {
            get => _showDetails;
            set {
                _showDetails = value;
                OnPropertyChanged(nameof(ShowDetails));
                OnPropertyChanged(nameof(ShowDetailsButton));
            }
        }

        public bool LoadDetailsFailed {
            get => _loadDetailsFailed;
            set {
                _loadDetailsFailed = value;
                OnPropertyChanged(nameof(LoadDetailsFailed));
            }
        }

        public bool IsLoadingMailContent {
            get => _isLoadingMailContent;
            set {
                _isLoadingMailContent = value;
                OnPropertyChanged(nameof(IsLoadingMailContent));
            }
        }

        public bool ShouldShowWebView {
            get => _shouldShowWebView;
            set {
                _shouldShowWebView = value;
                OnPropertyChanged(nameof(ShouldShowWebView));
            }
        }

        /// <summary>
        /// True only when there is at least one To or Cc address and the details are still
        /// collapsed; the Copies and ShowDetails setters both raise its change notification.
        /// </summary>
        public bool ShowDetailsButton => Copies.Any() && !ShowDetails;

        public string SenderName
        {
            get => _senderName;
            set
            {
                _senderName = value;
                OnPropertyChanged(nameof(SenderName));
            }
        }

        public string Subject
        {
            get => _subject;
            set
            {
                _subject = value;
                OnPropertyChanged(nameof(Subject));
            }
        }

        public List<string> Copies { 
            get => _copies;
            set {
                _copies = value;
                OnPropertyChanged(nameof(Copies));
                OnPropertyChanged(nameof(ShowDetailsButton));
            }
        }

        public List<MailAttachmentPresentationModel> Attachments
        {
            get => _attachments;
            set
            {
                _attachments = value;
                OnPropertyChanged(nameof(Attachments));
            }
        }

        public string MailContent
        {
            get => _mailContent;
            set
            {
                _mailContent = value;
                OnPropertyChanged(nameof(MailContent));
            }
        }

        /// <summary>
        /// Created on first access and cached in the backing field, so bindings always get the same
        /// instance.
        /// </summary>
        public Command ShowDetailsCommand => _showDetailsCommand ?? (_showDetailsCommand = new Command((obj) => {
            ShowDetails = true;
        }));


        public Command<string> ShowSenderDetails => _showSenderDetails ?? (_showSenderDetails = new Command<string>((obj) => {
            // The command parameter is ignored; the display name set in the constructor is
            // replaced by the sender's address, or null when there is no sender.
            SenderName = mail.From?.Email;
        }));

        /// <summary>
        /// Lets the view retry after LoadDetailsFailed, running the whole load, display and
        /// mark-as-read sequence again.
        /// </summary>
        public Command LoadDetails => _loadDetails ?? (_loadDetails = new Command(async (obj) =>
        {
            await LoadMailDetails();
        }));

        readonly MailsRepository repository = MailsRepository.Shared;
        readonly IMailService mailsService = ServiceFactory.CreateMailService();
        readonly MailAttachmentsCache attachmentsCache = new MailAttachmentsCache();
        /// <summary>
        /// Body without the injected styles; ShowHTMLContent rewrites the page file from this
        /// value.
        /// </summary>
        string RawMailContent = null;

        private DateTime _sentAt;

        private bool _showDetails = false;

        private bool _loadDetailsFailed = false;

        private bool _isLoadingMailContent = false;

        /// <summary>
        /// Starts true, is set to false while loading and becomes true again only if details loaded
        /// without error.
        /// </summary>
        private bool _shouldShowWebView = true;


        private string _senderName;

        private string _subject;

        private List<string> _copies = new List<string>();

        private List<MailAttachmentPresentationModel> _attachments = new List<MailAttachmentPresentationModel>();

        private string _mailContent;

        private Command _showDetailsCommand;

        private Command<string> _showSenderDetails;

        private Command _loadDetails;

        private CancellationTokenSource mailDetailsCancellationToken;
        /// <summary>
        /// Created eagerly because GetInlineAttachmentLocalPath reads its token without a null
        /// check; ShowHTMLContent replaces it for each new page.
        /// </summary>
        private CancellationTokenSource inlineAttachmentCancellationToken = new CancellationTokenSource();
        private CancellationTokenSource markAsReadCancellationToken;
        private CancellationTokenSource attachmentLoadingCancellationToken;

        /// <summary>
        /// Makes the 404 handling run at most once, even if several requests fail with 404.
        /// </summary>
        private bool isDeletedItemProcessing = false;

        public MailDetailsViewModelAndroid(Models.Folder folder, MailModel mail)
        {
            this.folder = folder;
            this.mail = mail;

            SentAt = mail.SentAt;

            if (mail.From != null)
            {
                SenderName = mail.From.Name;
            }
            // Shows whatever body is already stored right away; LoadMailDetails below is not
            // awaited, so the constructor returns while details load.
            SaveAndDisplayHTMLContent(mail.BodyHtml);
            Subject = mail.Subject;
            LoadMailDetails();

        }

        /// <summary>
        /// Cancels detail, read-status and inline image requests, then deletes the page file. The
        /// path is recomputed from mail.Id, so it matches the file written earlier.
        /// </summary>
        public void OnLeaveView()
        {
            mailDetailsCancellationToken?.Cancel();
            markAsReadCancellationToken?.Cancel();
            inlineAttachmentCancellationToken?.Cancel();
            var fileToRemove = PathForCurrentHTMLPage();
            App.CurrentApp.FileStorageService.DeleteFile(fileToRemove);
        }

        string PathForCurrentHTMLPage()
        {
            App.CurrentApp.FileStorageService.CreateFolderWithNameIfNeeded(Path.Combine(UtilsCommon.GetUserDirectoryPath(), folder.Name));
            // The file name comes only from mail.Id, so the same mail always maps to the same page
            // file, which each write overwrites.
            return Path.Combine(UtilsCommon.GetUserDirectoryPath(), mail.Id.First(249) + ".html");
        }

        void RefreshAttachmentsToDisplay()
        {
            var attachments = repository.AttachmentsFor(folder, mail);
            // Inline attachments are left out here because they are served to the page through
            // FetchAttachementByContentId.
            Attachments = attachments.Where(x => !x.IsInline)
                                        .Select(x => new MailAttachmentPresentationModel(x)).ToList();
        }

        string InjectCSSStyles(string htmlContent)
        {
            // The styles go before the last "</html>", e.g. "<html><body>x</body></html>" becomes
            // "...</body><style>...</style></html>"; a fragment such as "<p>x</p>" gets the style
            // block appended.
            if (htmlContent == null || Device.RuntimePlatform == Device.iOS) return htmlContent;
            var styles = "<style> html { margin-top:0 !important; margin-right:0; margin-left:0; overflow:auto;} body { overflow:auto; } </style>";
            var indexOfHtmlEnd = htmlContent.LastIndexOf("</html>", StringComparison.Ordinal);
            if (indexOfHtmlEnd != -1)
                return htmlContent.Insert(indexOfHtmlEnd, styles);
            return htmlContent + styles;
        }

        async Task LoadMailDetails()
        {
            // A new source is made on each call; the previous one is not cancelled here.
            mailDetailsCancellationToken = new CancellationTokenSource();
            LoadDetailsFailed = false;
            ShouldShowWebView = false;

            // When a body is already stored, no request is made and the method goes straight to
            // display.
            if (mail.BodyHtml == null)
            {
                IsLoadingMailContent = true;
                try
                {
                    var mailDetails = await mailsService.GetMailDetails(mailDetailsCancellationToken.Token, folder, mail);

                    repository.UpdateMailWithDetails(mail, folder, mailDetails);
                    repository.SaveAttachments(mailDetails.Attachments, folder, mail);
                    mail = repository.MailWith(mail.Id);
                }
                catch (RequestFailedException ex)
                {
                    // A 404 deletes the mail and leaves the page; other codes only set the failure
                    // flag.
                    ProcessNetworkError(ex);
                    LoadDetailsFailed = true;
                }
                catch
                {
                    // Any other failure also only sets the flag; the display step below still runs
                    // with the mail as it is.
                    LoadDetailsFailed = true;
                }
                finally
                {
                    IsLoadingMailContent = false;
                }
            }

            // Queued to the main thread and not awaited, so MarkMailAsRead can start before the
            // view is refreshed.
            Device.BeginInvokeOnMainThread(() =>
            {
                UpdateRecipientsInfo();
                RefreshAttachmentsToDisplay();
                RawMailContent = mail.BodyHtml;
                ShowHTMLContent();
                ShouldShowWebView = !LoadDetailsFailed;
            });

            // Runs even after a failed load; it returns at once if the mail is already read.
            await MarkMailAsRead();
        }

        public Task<string> FetchAttachementByContentId(string rawContentId)
        {
            // Drops the first four characters, e.g. "cid:img1" gives "img1"; a string shorter than
            // four characters throws.
            var contentId = rawContentId.Substring(4);
            var allAttachments = repository.AttachmentsFor(folder, mail).Where(x => x.IsInline);
            var attachment = allAttachments.FirstOrDefault(x => x.ContentId == contentId);
            // If no inline attachment has that content id, the result is null.
            return GetInlineAttachmentLocalPath(attachment);
        }

        async Task<string> GetInlineAttachmentLocalPath(MailAttachment attachment)
        {
            if (attachment == null) return null;
            var attachmentPath = attachmentsCache.PathFor(attachment);

            // Downloads only when not cached; errors are swallowed and the path is returned
            // anyway, so the page may point to a file that is not there.
            if (!attachmentsCache.HasAttachment(attachment))
            {
                try
                {
                    var stream = await mailsService.GetAttachment(inlineAttachmentCancellationToken.Token, folder, mail, attachment);
                    if (stream != null)
                    {
                        attachmentsCache.StoreAttachment(stream, attachment);
                    }

                }
                catch (Exception)
                {

                }
            }

            // Makes the path relative to the user directory where the page file lives, e.g.
            // "/u/att/a.png" with user directory "/u" gives "./att/a.png".
            return "." + attachmentPath.Replace(UtilsCommon.GetUserDirectoryPath(), "");
        }

        void UpdateRecipientsInfo()
        {
            var copyReceipients = new List<MailContact>();
            // Missing To or Cc lists count as empty; duplicate addresses are kept.
            copyReceipients.AddRange(mail.To ?? new List<MailContact>());
            copyReceipients.AddRange(mail.Cc ?? new List<MailContact>());
            Copies = copyReceipients.Select(x => x.Email).ToList();
        }

        void ShowHTMLContent()
        {
            // The old source is not cancelled, so requests for the previous page can still finish.
            inlineAttachmentCancellationToken = new CancellationTokenSource();
            SaveAndDisplayHTMLContent(RawMailContent);
        }

        async Task MarkMailAsRead()
        {
            if (mail.IsRead) return;

            markAsReadCancellationToken = new CancellationTokenSource();

            await PerformErrorHandledRequest(async () =>
            {
                await mailsService.ToggleReadStatus(markAsReadCancellationToken.Token, folder, mail);
                // The local read flag is set only after the server call succeeds; failures are
                // handled by PerformErrorHandledRequest.
                repository.MarkMailAsRead(mail, folder, true);
            });
        }

        public async Task<string> AttachmentPath(MailAttachmentPresentationModel presentationModel)
        {
            // Cancels any earlier download so only the most recently requested attachment keeps
            // loading.
            attachmentLoadingCancellationToken?.Cancel();
            attachmentLoadingCancellationToken = new CancellationTokenSource();

            var attachment = presentationModel.Attachment;
            var attachmentPath = attachmentsCache.PathFor(attachment);

            if (attachment.Type == null)
            {
                // Checked before the cache, so an attachment without a type is never served even
                // if a file exists.
                throw new MailDetailsAttachmentException { Description = "To view content of this attachment please use desktop Outlook" };
            }

            if (attachmentsCache.HasAttachment(attachment))
            {
                return attachmentPath;
            }

            presentationModel.IsLoading = true;
            Stream stream = null;

            try
            {
                // Exceptions, cancellation included, leave stream null and end in the exception
                // below.
                stream = await mailsService.GetAttachment(attachmentLoadingCancellationToken.Token, folder, mail, attachment);
            }
            catch
            {
            }

            presentationModel.IsLoading = false;

            // A missing or empty stream both count as failure; nothing is stored in the cache.
            if (stream == null || stream.Length == 0)
            {
                throw new MailDetailsAttachmentException { Description = "Could not load attachment at this moment. Please try again later" };
            }

            attachmentsCache.StoreAttachment(stream, attachment);

            return attachmentPath;
        }

        private void SaveAndDisplayHTMLContent(string content)
        {
            content = InjectCSSStyles(content);
            var path = PathForCurrentHTMLPage();
            App.CurrentApp.FileStorageService.WriteToFile(path, content);
            Device.BeginInvokeOnMainThread(()=> {
                // The bound value is the file path rather than the HTML, so the view loads the
                // page from disk.
                MailContent = path;
            });
        }

        /// <summary>
        /// RequestFailedException goes to ProcessNetworkError; every other exception is ignored.
        /// </summary>
        async Task PerformErrorHandledRequest(Func<Task> method)
        {
            try
            {
                await method.Invoke();
            }
            catch (RequestFailedException ex)
            {
                ProcessNetworkError(ex);
            }
            catch
            {
                //do nothing
            }
        }

        void ProcessNetworkError(RequestFailedException ex)
        {
            if (isDeletedItemProcessing) return;

            // Only 404 is acted on. The alert is not awaited, so the page is popped while it
            // shows.
            if (ex.code == 404)
            {
                isDeletedItemProcessing = true;
                repository.DeleteMails(new List<MailModel> { mail });
                CurrentApp.MainPage.DisplayAlert("Sorry", "Item does not exist anymore", "OK");
                App.CurrentApp.PopAsync(true);
               
            }

        }

    }
}
