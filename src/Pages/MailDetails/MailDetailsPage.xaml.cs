/*
 * Code-behind for the mail details screen that the factory in this document creates on every
 * platform except Android. The constructor binds the view model and subscribes to attachment
 * selection, share-service errors, web view navigation and view-model property changes.
 * OnLeaveView removes each of those subscriptions and then notifies the view model, so the
 * handlers stay attached until it runs. The activity indicator shows while the web view is
 * navigating or the view model reports mail content loading. Selecting an attachment gets its path
 * from the view model and passes it to the share service.
 */
using System;
using System.ComponentModel;
using QuabeRia.Apps.Common.Pages.Base;
using QuabeRia.Apps.Common.Pages.Interfaces;
using QuabeRia.Apps.Common.PlatformServices;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.ViewModel.MailDetails;
using Telerik.XamarinForms.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuabeRia.Apps.Common.Pages.MailDetails
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MailDetailsPage : IPopNavigationHandler
    {
        private readonly IShareService shareService = DependencyService.Get<IShareService>();

        /// <summary>
        /// True between Navigating and Navigated. It is combined with the view model's loading flag
        /// so that either one keeps the indicator visible.
        /// </summary>
        private bool webViewIsBusy = false;

        public MailDetailsPage(MailDetailsViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = viewModel;
            attachmentsCollection.AttachmentSelected += AttachmentsCollection_AttachmentSelected;
            shareService.OnErrorOccured += ShareService_OnErrorOccured;
            contentWebView.Navigating += ContentWebView_Navigating;
            contentWebView.Navigated += ContentWebView_Navigated;
            viewModel.PropertyChanged += ViewModel_PropertyChanged;
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MailDetailsViewModel.IsLoadingMailContent))
            {
                UpdateActivityIndicator();
            }
        }

        private void UpdateActivityIndicator()
        {
            // Recomputed from both sources on each change, so a finished navigation does not hide
            // the indicator while mail content is still loading, and vice versa.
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

        private void ShareService_OnErrorOccured(Exception ex)
        {
            // A permission failure shows the contact-access-denied alert; any other share error
            // shows a generic retry message.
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
        /// is caught here, and its Description is shown to the user.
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

        public void OnLeaveView()
        {
            shareService.OnErrorOccured -= ShareService_OnErrorOccured;
            attachmentsCollection.AttachmentSelected -= AttachmentsCollection_AttachmentSelected;
            contentWebView.Navigating -= ContentWebView_Navigating;
            contentWebView.Navigated -= ContentWebView_Navigated;
            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            ViewModel.OnLeaveView();
        }
    }

    public abstract class MailDetailsPageXaml : ModelBoundContentPage<MailDetailsViewModel>
    {

    }
}
