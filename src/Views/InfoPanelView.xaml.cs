/*
 * Shows either the signed-in user's subscription text or the current folder's cache and sync
 * status, and IsSwipedProfilePanel switches between the two areas. The constructor wires the
 * gestures: taps and pans on layoutProfile are passed on as LayoutTapped and LayoutPanUpdated, and
 * further taps drive the more menu, the process button and the sign-out button. Status refreshes
 * run as a chain: UpdateFolderSyncStatus filters by folder, UpdateStatusInfoAsync reads the folder
 * cache on a background thread, and UpdateStatusInfo sets the labels and layout on the main
 * thread. A single static delegate is applied at the end of construction to adjust the layout for
 * each app.
 */
using QuabeRia.Apps.Common.Cache;
using static QuabeRia.Apps.Common.Const;
using QuabeRia.Apps.Common.Pages;
using QuabeRia.Apps.Common.Pages.Folders;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.ViewModel;
using Plugin.Messaging;
using Realms;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace QuabeRia.Apps.Common.Views
{
    public partial class InfoPanelView : InfoPanelViewXaml
    {

        /// <summary>
        /// Defaults to true and is one-way; OnPropertyChanged copies each change into the view
        /// model and rebuilds the description.
        /// </summary>
        public static readonly BindableProperty IsPageInfoPanelProperty =
BindableProperty.Create(nameof(IsPageInfoPanel), typeof(bool), typeof(InfoPanelView), true, BindingMode.OneWay);
        public bool IsPageInfoPanel
        {
            get { return (bool)GetValue(IsPageInfoPanelProperty); }
            set { SetValue(IsPageInfoPanelProperty, value); }
        }


        /// <summary>
        /// Pan updates from layoutProfile are forwarded unchanged; this class does no pan handling
        /// of its own.
        /// </summary>
        public event EventHandler<PanUpdatedEventArgs> LayoutPanUpdated;
        public event EventHandler<EventArgs> LayoutTapped;

        /// <summary>
        /// Backs IsSwipedProfilePanel; false matches the constructor hiding userDataLayout.
        /// </summary>
        private bool _isSwipedProfilePanel = false;

        /// <summary>
        /// Static, so one delegate is created per process and shared by every instance.
        /// </summary>
        private static readonly IInfoPanelViewDelegate InfoPanelViewDelegate = InfoPanelViewDelegateFactory();



        public InfoPanelView()
        {

            InitializeComponent();
            // The view model gets the property's value at this moment; later changes reach it only
            // through OnPropertyChanged.
            this.BindingContext = new ViewModel.InfoPanelViewModel(IsPageInfoPanel);
            // User data starts hidden; IsSwipedProfilePanel or ForceShowUserInfo reveal it.
            userDataLayout.IsVisible = false;



            var profileTapGesture = new TapGestureRecognizer();
            profileTapGesture.Tapped += (sender, e) =>
            {
                LayoutTapped?.Invoke(sender, e);
                
            };
            layoutProfile.GestureRecognizers.Add(profileTapGesture);
            var panGesture = new PanGestureRecognizer();
            panGesture.PanUpdated += (sender, e) =>
            {
                if (LayoutPanUpdated != null)
                    LayoutPanUpdated(sender, e);
            };
            layoutProfile.GestureRecognizers.Add(panGesture);


            var syncOptionsTgr = new TapGestureRecognizer();
            syncOptionsTgr.Tapped += (sender, e) =>
            {
                // Only a FolderDataPage can show the menu; on any other page the tap does nothing.
                if (App.CurrentPage is FolderDataPage)
                {
                    ((FolderDataPage)App.CurrentPage).ShowDisplayAlerts(moreMenuCtnr);
                }
                

            };
            moreMenuCtnr.GestureRecognizers.Add(syncOptionsTgr);


            processButton.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(ProcessButtonTapped) });
            signOutButton.GestureRecognizers.Add(new TapGestureRecognizer { Command = new AsyncAwaitBestPractices.MVVM.AsyncCommand(SignOutButton_Clicked) });


            // Sets the description once here, so the label is filled even before OnAppearing runs.
            UpdateDescriptionUser();

            // Must follow InitializeComponent, because a delegate may touch the named elements it
            // creates.
            InfoPanelViewDelegate.ApplyAppPropertiers(this);

        }




        /// <summary>
        /// Switches the visible areas without touching _isSwipedProfilePanel, so
        /// IsSwipedProfilePanel keeps reporting its earlier value.
        /// </summary>
        public void ForceShowUserInfo()
        {
            userDataLayout.IsVisible = true;
            cacheStatusPanel.IsVisible = false;
        }

        private void CurrentApp_LoadProfileFinishedEvent(object sender, EventArgs e)
        {
            UpdateDescriptionUser();
        }

        private void UpdateDescriptionUser()
        {
            // The text is rebuilt only when user sync is not allowed and a user is loaded; in
            // every other case the label keeps its previous text.
            if (!SyncManager.IsUserSyncCan && CurrentApp.User != null)
            {
                // A company value C gives a bold "C " followed by "has an Enterprise
                // Subscription". An empty or null company gives a single bold space instead.
                var company = !string.IsNullOrEmpty(CurrentApp.User.Company) ? CurrentApp.User.Company + " " : " ";
                var formattedString = new FormattedString();
                formattedString.Spans.Add(new Span { Text = company, FontSize = _Const.PROFILE_LABEL_FONT_SIZE, FontAttributes = FontAttributes.Bold });
                formattedString.Spans.Add(new Span { Text = "has an Enterprise Subscription" });
                // Only Android gets the extra dashboard line.
                if (Device.RuntimePlatform == Device.Android)
                {
                    formattedString.Spans.Add(new Span { Text = "\nPlease visit the QuabeRia dashboard for additional management features. " });
                }

                labDescriptionUser.FormattedText = formattedString;
            }
        }

        public override void OnAppearing()
        {
            base.OnAppearing();

            ViewModel.UpdateSyncProcessing();

            // These subscriptions are removed in OnDisappearing; each appearance has to be paired
            // with one disappearance, or the handler runs twice per event. A profile loaded while
            // the panel was hidden is shown now.
            CacheApp.Cache.SyncSubFoldersUpdatedEvent += UpdateFolderSyncStatus;
            CacheApp.Cache.SyncContactsUpdatedEvent += UpdateFolderSyncStatus;
            CurrentApp.LoadProfileFinishedEvent += CurrentApp_LoadProfileFinishedEvent;
            UpdateDescriptionUser();


            // The more menu is shown only while a folder is current and the panel is in page mode.
            moreMenuCtnr.IsVisible = CurrentApp.FolderCurrent != null && IsPageInfoPanel;

            // Null passes the folder filter, which forces a refresh for the current folder.
            UpdateFolderSyncStatus(null);

        }




        public override void OnDisappearing()
        {
            base.OnDisappearing();

            CacheApp.Cache.SyncSubFoldersUpdatedEvent -= UpdateFolderSyncStatus;
            CacheApp.Cache.SyncContactsUpdatedEvent -= UpdateFolderSyncStatus;
            CurrentApp.LoadProfileFinishedEvent -= CurrentApp_LoadProfileFinishedEvent;


        }

        /// <summary>
        /// Returns when there is no current folder, or when the event names a different folder by
        /// Base64EntryId. Null data, or data with a null Folder, counts as relevant.
        /// </summary>
        private void UpdateFolderSyncStatus(SyncUpdatedData updatedData)
        {
            if (CurrentApp.FolderCurrent == null
                || (updatedData != null && updatedData.Folder != null && CurrentApp.FolderCurrent.Base64EntryId != updatedData.Folder.Base64EntryId)) return;

            // The returned task is not awaited, so this method returns before the cache is read.
            UpdateStatusInfoAsync();

        }


        /// <summary>
        /// Task.Run keeps GetFolderCache off the calling thread. A null cache leaves the labels
        /// unchanged.
        /// </summary>
        private Task UpdateStatusInfoAsync() => Task.Run(() =>
        {
            var folderCache = CacheApp.Cache.GetFolderCache(CurrentApp.FolderCurrent);
            if (folderCache != null)
            {
                UpdateStatusInfo(folderCache);
            }
        });

        /// <summary>
        /// The work is posted to the main thread because it changes controls. FolderCurrent is
        /// checked again there because it may have been cleared in the meantime.
        /// </summary>
        public void UpdateStatusInfo(FolderCache folderCache) => Device.BeginInvokeOnMainThread(() =>
        {
            if (CurrentApp.FolderCurrent == null) return;

            if (CacheApp.Cache.IsLoadingFolderCache(CurrentApp.FolderCurrent))
            {
                labCacheStatus.Text = "Loading items from cache...";
                // With X, Y and Height proportional, (0.5, 0.0, auto, 1.0) centers the container
                // horizontally, pins it to the top and gives it the full height, so the loading
                // text sits centered vertically.
                AbsoluteLayout.SetLayoutBounds(statusInfoCtnr, new Rectangle(0.5, 0.0, AbsoluteLayout.AutoSize, 1.0));
                AbsoluteLayout.SetLayoutFlags(statusInfoCtnr, AbsoluteLayoutFlags.XProportional | AbsoluteLayoutFlags.YProportional | AbsoluteLayoutFlags.HeightProportional);
                labCacheStatus.VerticalOptions = LayoutOptions.CenterAndExpand;
                labCacheResult.IsVisible = false;
            }
            else
            {
                // Only the position stays proportional; width and height shrink to the content,
                // and the status and result labels stack from the top.
                AbsoluteLayout.SetLayoutBounds(statusInfoCtnr, new Rectangle(0.5, 0.0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                AbsoluteLayout.SetLayoutFlags(statusInfoCtnr, AbsoluteLayoutFlags.PositionProportional);
                labCacheStatus.VerticalOptions = LayoutOptions.Start;
                labCacheResult.VerticalOptions = LayoutOptions.Start;
                labCacheResult.IsVisible = true;



                // An active search phrase overrides the sync status. For example, 1 result gives
                // "Search results: 1 contact" and 3 give "Search results: 3 contacts".
                if (!string.IsNullOrEmpty(folderCache.SearchPhraseActual) && folderCache.LastSearchListContact != null)
                {
                    string statusFormat = "Search results: " + folderCache.LastSearchListContact.Count.ToString();
                    statusFormat += folderCache.LastSearchListContact.Count == 1 ? " contact" : " contacts";
                    labCacheStatus.Text = statusFormat;
                }
                else
                {
                    labCacheStatus.Text = folderCache.SyncStatus;
                }

                // The EMPTY_FOLDER result is drawn in italics; every other result is drawn
                // upright.
                if (folderCache.SyncResult == EMPTY_FOLDER)
                {
                    labCacheResult.Font = Font.SystemFontOfSize(labCacheResult.FontSize, FontAttributes.Italic);
                }
                else
                {
                    labCacheResult.Font = Font.SystemFontOfSize(labCacheResult.FontSize, FontAttributes.None);
                }
                labCacheResult.Text = folderCache.SyncResult;
            }



        });


        /// <summary>
        /// The description is rebuilt on the main thread because a property change may arrive from
        /// any thread.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == nameof(IsPageInfoPanel))
            {
                if (ViewModel != null) ViewModel.IsPageInfoPanel = IsPageInfoPanel;
                Device.BeginInvokeOnMainThread(() =>
                {
                    UpdateDescriptionUser();
                });
            }
        }

        /// <summary>
        /// Exactly one of the user data and the cache status areas is visible, depending on the
        /// value.
        /// </summary>
        public bool IsSwipedProfilePanel
        {
            get { return _isSwipedProfilePanel; }
            set
            {
                _isSwipedProfilePanel = value;
                userDataLayout.IsVisible = _isSwipedProfilePanel;
                cacheStatusPanel.IsVisible = !_isSwipedProfilePanel;
            }
        }




        void ProcessButtonTapped()
        {


            // Starts a sync when user sync is allowed; otherwise it opens the dashboard, and any
            // exception from opening it is ignored.
            if (SyncManager.IsUserSyncCan)
            {
                SyncManager.SyncStartCommand.Execute(null);
            }
            else
            {
                try
                {
                    Device.OpenUri(new Uri("https://dashboard.syncservice.example"));
                }
                catch (Exception) { }
            }
        }



        /// <summary>
        /// Awaiting here lets the AsyncCommand observe when sign-out completes.
        /// </summary>
        private async Task SignOutButton_Clicked()
        {

            await CurrentApp.SignOut();
        }

        private static IInfoPanelViewDelegate InfoPanelViewDelegateFactory()
        {
            // Always returns the Soltenor variant, which changes nothing; the Welvitec variant is
            // never created here.
            return new SoltenorInfoPanelViewDelegate();
        }

        /// <summary>
        /// Receives the panel after construction so each app can hide or reposition its named
        /// elements.
        /// </summary>
        private interface IInfoPanelViewDelegate
        {
            void ApplyAppPropertiers(InfoPanelView infoPanelView);
        }

        private class WelvitecInfoPanelViewDelegate : IInfoPanelViewDelegate
        {
            /// <summary>
            /// Hides the description area, the process button and the sync parameters. Removing
            /// each IsVisible binding stops bound values from showing them again. The top margin of
            /// 24 then spaces the action panel.
            /// </summary>
            public void ApplyAppPropertiers(InfoPanelView infoPanelView)
            {
                infoPanelView.descriptionArea.IsVisible = false;
                infoPanelView.descriptionArea.RemoveBinding(VisualElement.IsVisibleProperty);
                infoPanelView.processButton.IsVisible = false;
                infoPanelView.processButton.RemoveBinding(VisualElement.IsVisibleProperty);

                infoPanelView.syncParams.IsVisible = false;
                infoPanelView.syncParams.RemoveBinding(VisualElement.IsVisibleProperty);
                infoPanelView.syncActionButtonPanel.Margin = new Thickness(0, 24, 0, 0);
            }
        }

        /// <summary>
        /// Leaves the layout exactly as the XAML defines it.
        /// </summary>
        private class SoltenorInfoPanelViewDelegate : IInfoPanelViewDelegate
        {
            public void ApplyAppPropertiers(InfoPanelView infoPanelView)
            {

            }
        }





    }
}
