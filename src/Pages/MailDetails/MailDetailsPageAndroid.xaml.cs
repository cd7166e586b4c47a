/*
 * Android version of the mail details code-behind. It has the same indicator, attachment-sharing
 * and share-error handling as the other mail details page, plus a header drawn over the web view
 * that moves with its scrolling. The web view's top padding is kept at the header height plus a
 * fixed margin so the mail content starts below the header. Each vertical scroll shifts the header
 * up by the scroll offset. The web view also gets a callback that passes content IDs to the view
 * model's FetchAttachementByContentId. OnLeaveView removes all seven event subscriptions made in
 * the constructor and then notifies the view model.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using QuabeRia.Apps.Common.Pages.Interfaces;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.ViewModel.MailDetails;
using Telerik.XamarinForms.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using QuabeRia.Apps.Common.Pages.Base;
using QuabeRia.Apps.Common.PlatformServices;
using QuabeRia.Apps.Common.Views;
using SizeChangedEventArgs = Telerik.XamarinForms.Input.SizeChangedEventArgs;

namespace QuabeRia.Apps.Common.Pages.MailDetails
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MailDetailsPageAndroid : IPopNavigationHandler
    {
        /// <summary>
        /// Used as the web view's left and right padding and as the gap added under the header in
        /// its top padding.
        /// </summary>
        const float WebViewPadding = 15;
        private readonly IShareService shareService = DependencyService.Get<IShareService>();

        /// <summary>
        /// True between Navigating and Navigated, and combined with the view model's loading flag
        /// to decide whether the indicator is visible.
        /// </summary>
        private bool webViewIsBusy = false;

        public MailDetailsPageAndroid(MailDetailsViewModelAndroid viewModel)
        {
            InitializeComponent();
            BindingContext = viewModel;
            attachmentsCollection.AttachmentSelected += AttachmentsCollection_AttachmentSelected;
			shareService.OnErrorOccured += ShareService_OnErrorOccured;
            contentWebView.Navigating += ContentWebView_Navigating;
            contentWebView.Navigated += ContentWebView_Navigated;
            webViewHeader.SizeChanged += WebViewHeader_OnSizeAllocated;
            viewModel.PropertyChanged += ViewModel_PropertyChanged;
            contentWebView.OnVerticalScrollChangedEvent += WebView_OnVerticalScrolChanged;
            // Assigned rather than subscribed, so the web view holds a single callback.
            contentWebView.AttachementSelector = WebView_AttachementSelector;

            contentWebView.PaddingRight = WebViewPadding;
            contentWebView.PaddingLeft = WebViewPadding;
        }

        /// <summary>
        /// Passes the raw content ID unchanged to the view model; any lookup and error handling
        /// happen there.
        /// </summary>
        public Task<string> WebView_AttachementSelector(string rawContentId)
        {
            return ViewModel.FetchAttachementByContentId(rawContentId);
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the loading flag affects the indicator; all other property changes are ignored.
            if (e.PropertyName == nameof(MailDetailsViewModel.IsLoadingMailContent))
            {
                UpdateActivityIndicator();
            }
        }
        
        private void UpdateActivityIndicator()
        {
            activityIndicator.IsVisible = webViewIsBusy || ViewModel.IsLoadingMailContent;
        }

        private void ContentWebView_Navigated(object sender, WebNavigatedEventArgs e)
        {
            webViewIsBusy = false;
            UpdateActivityIndicator();
        }

        private void ContentWebView_Navigating(object sender, WebNavigatingEventArgs e)
        {
            webViewIsBusy = true;
            UpdateActivityIndicator();
        }

        /// <summary>
        /// A permission failure shows the contact-access-denied alert; any other share error shows
        /// a generic retry message.
        /// </summary>
        private void ShareService_OnErrorOccured(Exception ex)
        {
            if (ex is NotPermittedException)
            {
                UtilsCommon.ShowContactAccessDeniedAlert();
            }
            else
            {
                CurrentApp.MainPage.DisplayAlert("Sorry", "Something went wrong during attachment saving. Please, try again later", "OK");
            }
        }

        /// <summary>
        /// This is async void because it is an event handler. Only MailDetailsAttachmentException
        /// is caught, and its Description is shown in an alert.
        /// </summary>
        private async void AttachmentsCollection_AttachmentSelected(MailAttachmentView view, MailAttachmentPresentationModel model)
        {
            try
            {
                var path = await ViewModel.AttachmentPath(model);
                await shareService.ShareFile(path, view);
            }
            catch (MailDetailsAttachmentException ex)
            {
                await CurrentApp.MainPage.DisplayAlert(null, ex.Description, "OK");
            }
        }

        private void WebView_OnVerticalScrolChanged(float verticalOffset)
        {
            // Negative offsets are clamped to 0 so the header never moves below its resting place.
            // For example, an offset of 40 gives TranslationY -40, and an offset of -10 gives 0.
            if (verticalOffset<0)
            {
                verticalOffset = 0;
            }

            webViewHeader.TranslationY = -verticalOffset;
        }

        private void WebViewHeader_OnSizeAllocated(object sender, EventArgs args)
        {
            // Runs on every header size change. For example, a 60-unit header gives a top padding
            // of 75, so the content starts 15 units below the header.
            contentWebView.PaddingTop = webViewHeader.Height + WebViewPadding;
        }

        public void OnLeaveView()
        {
            shareService.OnErrorOccured -= ShareService_OnErrorOccured;
            attachmentsCollection.AttachmentSelected -= AttachmentsCollection_AttachmentSelected;
            contentWebView.Navigating -= ContentWebView_Navigating;
            contentWebView.Navigated -= ContentWebView_Navigated;
            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            webViewHeader.SizeChanged -= WebViewHeader_OnSizeAllocated;
            contentWebView.OnVerticalScrollChangedEvent -= WebView_OnVerticalScrolChanged;
            ViewModel.OnLeaveView();
        }
    }

    public abstract class MailDetailsPageAndroidXaml : ModelBoundContentPage<MailDetailsViewModelAndroid>
    {

    }
}
