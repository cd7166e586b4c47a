/*
 * Presents one mail in a detail screen. The constructor fills the header fields and starts
 * LoadMailDetails. That method fetches and stores the body when it is not yet cached, then fills
 * recipients and attachments on the main thread. It writes the HTML to a local file whose path is
 * bound through MailContent, and marks the mail as read. Inline images referenced by "cid:" are
 * swapped for cached local files. Missing ones show a spinner gif until downloaded, with
 * RawMailContent and the page file shared across thread-pool work under _lock. OnLeaveView cancels
 * pending work and deletes the page file.
 */
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.MailRelated;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.Http.Services;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Forms;
using QuabeRia.Apps.Common.ViewModel;
using System.IO;
using QuabeRia.Apps.Common.Models.Mail;
using System.Threading;
using QuabeRia.Apps.Common.Http;

namespace QuabeRia.Apps.Common.ViewModel.MailDetails
{
    public class MailDetailsViewModel : BaseViewModel
    {
        private Folder folder;
        private MailModel mail;

        private DateTime _sentAt;
        public DateTime SentAt
        {
            get => _sentAt;
            set { _sentAt = value; OnPropertyChanged(nameof(SentAt)); }
        }

        private string _senderName;
        public string SenderName
        {
            get => _senderName;
            set { _senderName = value; OnPropertyChanged(nameof(SenderName)); }
        }

        private string _subject;
        public string Subject
        {
            get => _subject;
            set { _subject = value; OnPropertyChanged(nameof(Subject)); }
        }

        /// <summary>
        /// Working HTML in which cid references are progressively replaced by local relative paths;
        /// every rendered page is derived from it.
        /// </summary>
        private string RawMailContent;

        /// <summary>
        /// Holds the path of the written HTML file, not the markup itself; the web view loads from
        /// this path.
        /// </summary>
        private string _mailContent;
        public string MailContent
        {
            get => _mailContent;
            set { _mailContent = value; OnPropertyChanged(nameof(MailContent)); }
        }

        private bool _showDetails = false;
        public bool ShowDetails
        {
            get => _showDetails;
            set { _showDetails = value; OnPropertyChanged(nameof(ShowDetails)); OnPropertyChanged(nameof(ShowDetailsButton)); }
        }

        private bool _loadDetailsFailed = false;
        public bool LoadDetailsFailed
        {
            get => _loadDetailsFailed;
            set { _loadDetailsFailed = value; OnPropertyChanged(nameof(LoadDetailsFailed)); }
        }

        private bool _isLoadingMailContent = false;
        public bool IsLoadingMailContent
        {
            get => _isLoadingMailContent;
            set { _isLoadingMailContent = value; OnPropertyChanged(nameof(IsLoadingMailContent)); }
        }

        private bool _shouldShowWebView = true;
        public bool ShouldShowWebView
        {
            get => _shouldShowWebView;
            set { _shouldShowWebView = value; OnPropertyChanged(nameof(ShouldShowWebView)); }
        }

        /// <summary>
        /// Derived, so the setters of ShowDetails and Copies both raise its change notification to
        /// keep the binding current.
        /// </summary>
        public bool ShowDetailsButton => Copies.Any() && !ShowDetails;

        private List<string> _copies = new List<string>();
        public List<string> Copies
        {
            get => _copies;
            set { _copies = value; OnPropertyChanged(nameof(Copies)); OnPropertyChanged(nameof(ShowDetailsButton)); }
        }

        private List<MailAttachmentPresentationModel> _attachments = new List<MailAttachmentPresentationModel>();
        public List<MailAttachmentPresentationModel> Attachments
        {
            get => _attachments;
            set { _attachments = value; OnPropertyChanged(nameof(Attachments)); }
        }

        private Command _showDetailsCommand;
        public Command ShowDetailsCommand
        {
            get => _showDetailsCommand ?? (_showDetailsCommand = new Command(
                obj => ShowDetails = true
            ));
        }

        private Command<string> _showSenderDetails;
        public Command<string> ShowSenderDetails
        {
            // The command parameter is ignored; the shown name is replaced by the sender's email
            // address, or set to null when there is no sender.
            get => _showSenderDetails ?? (_showSenderDetails = new Command<string>(
                obj => SenderName = mail.From?.Email
            ));
        }

        private Command _loadDetails;
        public Command LoadDetails
        {
            get => _loadDetails ?? (_loadDetails = new Command(
                async obj => await LoadMailDetails()
            ));
        }

        /// <summary>
        /// The repository is the local store; mailsService talks to the server, and
        /// attachmentsCache keeps downloaded attachment files on disk.
        /// </summary>
        private MailsRepository repository = MailsRepository.Shared;
        private IMailService mailsService = ServiceFactory.CreateMailService();
        private MailAttachmentsCache attachmentsCache = new MailAttachmentsCache();

        private CancellationTokenSource mailDetailsCancellationToken;
        private CancellationTokenSource inlineAttachmentCancellationToken;
        /// <summary>
        /// Stops a second ReplaceHTMLTokensIfAny run from starting while one is still rewriting
        /// RawMailContent.
        /// </summary>
        private bool replacingInProgress = false;
        private CancellationTokenSource markAsReadCancellationToken;
        private CancellationTokenSource attachmentLoadingCancellationToken;
        
        /// <summary>
        /// Set by CheckInlineAttachmentLoaded when at least one inline attachment is not yet
        /// cached.
        /// </summary>
        private bool _hasAttachmentsToLoad = false;
        private object _lock = new object();


        public MailDetailsViewModel(Folder folder, MailModel mail)
        {
            this.folder = folder;
            this.mail = mail;

            SentAt = mail.SentAt;

            if (mail.From!=null)
                SenderName = mail.From.Name;

            Subject = mail.Subject;

            // Not awaited, so the view model is returned while the body is still loading and the
            // view learns of the result through bindings.
            LoadMailDetails();
        }




        public void OnLeaveView()
        {
            // Only these three sources are cancelled here; an attachment download started by
            // AttachmentPath is left running.
            mailDetailsCancellationToken?.Cancel();
            markAsReadCancellationToken?.Cancel();
            inlineAttachmentCancellationToken?.Cancel();
           
            // The page file is named after the mail id, so deleting it leaves other mails' pages
            // in place.
            var pathOfHTMLPage = PathForCurrentHTMLPage();
            App.CurrentApp.FileStorageService.DeleteFile(pathOfHTMLPage);
        }

        private string PathForCurrentHTMLPage()
        {
            var folderPath = App.CurrentApp.FileStorageService.CreateFolderWithNameIfNeeded(Path.Combine(UtilsCommon.GetUserDirectoryPath(), folder.Name));
            // The page sits directly in the user directory, which is what the relative "./" paths
            // written by ReplaceToken resolve against.
            return Path.Combine(UtilsCommon.GetUserDirectoryPath(), $"{mail.Id.First(249)}.html");
        }

        private void RefreshAttachmentsToDisplay()
        {
            var attachments = repository.AttachmentsFor(folder, mail);
           
            // Inline attachments are shown inside the body, so only the rest become list entries.
            this.Attachments = attachments.Where(x => !x.IsInline).Select(x => new MailAttachmentPresentationModel(x)).ToList();
        }

        private string InjectCSSStyles(string htmlContent)
        {
            // On iOS, and for a null body, the markup is returned unchanged.
            if (htmlContent == null || Device.RuntimePlatform == Device.iOS)
            {
                return htmlContent;
            }

            string htmlStyles = "<style> html { margin-top:0 !important; margin-right:0; margin-left:0; }</style>";

            // Styles go before the last closing html tag so they apply after the mail's own
            // styles; without that tag they are appended at the end.
            var htmlEndLocation = htmlContent.LastIndexOf("</html>", StringComparison.Ordinal);

            if (htmlEndLocation != -1)
            {
                return htmlContent.Insert(htmlEndLocation, htmlStyles);
            }

            return htmlContent + htmlStyles;
        }

        private async Task LoadMailDetails()
        {
            // A new source per call, so OnLeaveView cancels only the most recent load.
            mailDetailsCancellationToken = new CancellationTokenSource();

            LoadDetailsFailed = false;
            // The web view stays hidden until the main-thread block below has rendered the
            // content.
            ShouldShowWebView = false;

            // A body already present on the mail is treated as cached, and no request is made.
            if (mail.BodyHtml == null)
            {
                IsLoadingMailContent = true;

                try
                {
                    var mailDetails = await mailsService.GetMailDetails(mailDetailsCancellationToken.Token, folder, mail);
                    

                    repository.UpdateMailWithDetails(mail, folder, mailDetails);
                    repository.SaveAttachments(mailDetails.Attachments, folder, mail);

                    // Reloaded from the repository so later steps see the stored body and
                    // attachment data.
                    mail = repository.MailWith(mail.Id);
                }
                catch (RequestFailedException ex) {
                    // A 404 here also removes the mail locally and closes the screen.
                    ProcessNetworkError(ex);
                    LoadDetailsFailed = true;
                }catch
                {
                    LoadDetailsFailed = true;
                }
                finally
                {
                    IsLoadingMailContent = false;
                }
            }

            // Bound properties are set on the main thread; this runs even after a failed load,
            // showing whatever body the mail has.
            Device.BeginInvokeOnMainThread(() =>
            {
                UpdateRecipientsInfo();
                RefreshAttachmentsToDisplay();

                RawMailContent = mail.BodyHtml;
                // Not awaited, so the inline image work continues in the background after this
                // block returns.
                ReplaceHTMLTokensIfAny();

                ShouldShowWebView = !LoadDetailsFailed;
            });

            // Runs whether or not the details loaded.
            await MarkMailAsRead();
        }

        private void UpdateRecipientsInfo()
        {
            var allRecipients = new List<MailContact>();
            // A null To or Cc list counts as empty; both are merged, and only their email
            // addresses are kept.
            allRecipients.AddRange(mail.To??new List<MailContact>());
            allRecipients.AddRange(mail.Cc??new List<MailContact>());

            Copies = allRecipients.Select(x => x.Email).ToList();
        }

       
        private async Task ReplaceHTMLTokensIfAny()
        {
            if (replacingInProgress) return;
            
            var attachments = repository.AttachmentsFor(folder, mail).Where(x => x.IsInline);
            if (RawMailContent != null && attachments.Any())
            {
                replacingInProgress = true;
                inlineAttachmentCancellationToken = new CancellationTokenSource();

                // Captures the text between "cid:" and the next double quote, lazily; for
                // src="cid:img1@x" the match is img1@x.
                var matches = Regex.Matches(RawMailContent, @"(?<=cid:).*?(?="")");
                // Removes an alt attribute whose own quoted text holds a cid: reference, so alt
                // text cannot hold a cid the later patterns would match.
                RawMailContent = Regex.Replace(RawMailContent, @"alt=""[^""]*?cid:[^""]*?""", ""); 

                // Reset before the first pass so each run judges only its own attachments.
                _hasAttachmentsToLoad = false;
                await Task.Run(async () =>
                { 
                    // First pass downloads nothing; cached images are swapped to local paths and
                    // any miss sets the flag. Groups from Batch(3) run concurrently, and each
                    // group finishes before the next starts.
                    foreach (var batch in matches.Cast<Match>().Batch(3))
                    {
                        await Task.WhenAll(batch.Select(async token =>
                        {
                            var attachment = attachments.FirstOrDefault(x => x.ContentId == token.Value);
                            await CheckInlineAttachmentLoaded(attachment);
                        }));
                    }
                });

                if (_hasAttachmentsToLoad)
                {
                    // Shows the page with every still-unresolved cid image as a spinner before the
                    // downloads start.
                    SaveAndDisplayHTMLContent(ReplaceAllTokensToSpinners(RawMailContent));
                    await Task.Run(async () =>
                    {
                        // Second pass downloads the missing attachments in the same grouping; each
                        // success rerenders the page.
                        foreach (var batch in matches.Cast<Match>().Batch(3))
                        {
                            await Task.WhenAll(batch.Select(async token =>
                            {
                                var attachment = attachments.FirstOrDefault(x => x.ContentId == token.Value);
                                await ReplaceInlineAttachment(attachment);
                            }));
                        }
                    });
                }
                else
                {
                    ReplaceAllTokensToSpinners(RawMailContent);
                }

                // Final render with RawMailContent as it stands; any cid image that never resolved
                // keeps its cid reference instead of a spinner.
                SaveAndDisplayHTMLContent(RawMailContent);
                replacingInProgress = false;
            }
            else
            {
                SaveAndDisplayHTMLContent(RawMailContent);
            }
        }

        /// <summary>
        /// Only checks the cache; a null attachment, meaning no ContentId matched the token, is
        /// skipped.
        /// </summary>
        private async Task CheckInlineAttachmentLoaded(MailAttachment attachment)
        {
            if (attachment == null) return;

            var attachmentPath = attachmentsCache.PathFor(attachment);

            if (attachmentsCache.HasAttachment(attachment))
            {
                UpdateMailContent(attachment.ContentId, attachmentPath);
                return;
            }
            _hasAttachmentsToLoad = true;
        }

        private async Task ReplaceInlineAttachment(MailAttachment attachment)
        {
            if (attachment == null) return;

            var attachmentPath = attachmentsCache.PathFor(attachment);

            if (attachmentsCache.HasAttachment(attachment))
            {
                UpdateMailContent(attachment.ContentId, attachmentPath);
                return;
            }

            // Download errors are swallowed; the cache check below decides whether the image is
            // used.
            try
            {
                var stream = await mailsService.GetAttachment(inlineAttachmentCancellationToken.Token, folder, mail, attachment);
                if (stream != null) attachmentsCache.StoreAttachment(stream, attachment); 
            }
            catch {}

            if (attachmentsCache.HasAttachment(attachment))
            {
                UpdateMailContent(attachment.ContentId, attachmentPath);
                // Rerenders after each success, so images appear one by one while the remaining
                // ones keep spinners.
                SaveAndDisplayHTMLContent(ReplaceAllTokensToSpinners(RawMailContent));
            }
        }

        private void UpdateMailContent(string token, string filePath)
        {
            // Batches run on thread-pool threads, so concurrent read-modify-write of
            // RawMailContent must be serialised.
            lock (_lock)
            {
                RawMailContent = ReplaceToken(RawMailContent, token, filePath);
            }
        }
        private string ReplaceAllTokensToSpinners(string source)
        {
            var pathOfGif = App.CurrentApp.FileStorageService.PathForLocalResource("loading_animation", "gif");

            string result = $"<img src='{pathOfGif}' \\>";
            // Replaces any img tag containing "cid:" anywhere inside it with the spinner tag;
            // RawMailContent itself is not changed.
            return Regex.Replace(source, @"<img[^>]*?cid:[^>]*?\>", result);
        }

        private string ReplaceToken(string source, string token, string filePath)
        {
            // Only a cid directly followed by a double quote matches, and the token is escaped so
            // its characters match literally.
            var recognizedText = $"cid:{Regex.Escape(token)}(?=\")";
            // Makes the path relative to the user directory; with directory /u and file
            // /u/att/a.png the src becomes ./att/a.png.
            return Regex.Replace(source, recognizedText, "." + filePath.Replace(UtilsCommon.GetUserDirectoryPath(), ""));
        }

        private async Task MarkMailAsRead()
        {
            // Skipped when the folder does not allow editing items or the mail is already read.
            if (!folder.FolderPermission.CanEditItems) return;

            if (mail.IsRead) return;

            markAsReadCancellationToken = new CancellationTokenSource();

            await PerformErrorHandledRequest(async () =>
            {
                // The server is updated first; the local read flag is set only if that call did
                // not throw.
                await mailsService.ToggleReadStatus(markAsReadCancellationToken.Token, folder, mail);
                repository.MarkMailAsRead(mail, folder, true);
            });
        }

        public async Task<string> AttachmentPath(MailAttachmentPresentationModel presentationModel)
        {
            // Starting a new attachment request cancels the previous one, so only the latest tap
            // downloads.
            attachmentLoadingCancellationToken?.Cancel();
            attachmentLoadingCancellationToken = new CancellationTokenSource();

            var attachment = presentationModel.Attachment;
            var attachmentPath = attachmentsCache.PathFor(attachment);

            // An attachment without a type is never fetched; the caller gets an exception carrying
            // a message to show.
            if (attachment.Type == null)
            {
                throw new MailDetailsAttachmentException() { Description = "To view content of this attachment please use desktop Outlook" };
            }

            // A cached file is returned at once, with no request and no loading state.
            if (attachmentsCache.HasAttachment(attachment))
            {
                return attachmentPath;
            }

            presentationModel.IsLoading = true;

            Stream stream = null;
            try {
                stream = await mailsService.GetAttachment(attachmentLoadingCancellationToken.Token, folder, mail, attachment);
            }
            catch { }

            presentationModel.IsLoading = false;

            // An empty stream is treated the same as a failed download and is not cached.
            if (stream == null || stream.Length == 0)
            {
                throw new MailDetailsAttachmentException() { Description = "Could not load attachment at this moment. Please try again later" };
            }

            attachmentsCache.StoreAttachment(stream, attachment);

            return attachmentPath;
        }

        /// <summary>
        /// Each call overwrites the same page file and then reassigns MailContent, so the view
        /// reloads the newest render.
        /// </summary>
        private void SaveAndDisplayHTMLContent(string content)
        {
            content = InjectCSSStyles(content);
            var path = PathForCurrentHTMLPage();

            // Shares the lock with UpdateMailContent so concurrent renders cannot write the file
            // at the same time.
            lock (_lock)
            {
                App.CurrentApp.FileStorageService.WriteToFile(path, content);
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                MailContent = path;
            });
        }

        /// <summary>
        /// Network failures go through ProcessNetworkError; every other exception is swallowed.
        /// </summary>
        private async Task PerformErrorHandledRequest(Func<Task> method)
        {
            try
            {
                await method.Invoke();
            }
            catch (RequestFailedException ex)
            {
                ProcessNetworkError(ex);
            }
            catch { }
        }


        /// <summary>
        /// Set once a 404 has been handled, so concurrent failing requests do not delete the mail
        /// or close the screen twice.
        /// </summary>
        private bool isDeletedItemProcessing = false;
        private void ProcessNetworkError(RequestFailedException ex)
        {
            if (isDeletedItemProcessing) return;

            // Only 404 is handled: the mail no longer exists on the server, so it is removed
            // locally, the user is told, and the page is popped.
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
