/*
 * Loads and holds the signed-in user and their profile photo for the app as a whole, and reacts to
 * resume and to unauthorized HTTP responses. Init subscribes to the photo-load and HTTP-error
 * events and restores the stored user with its native sync status. It then starts
 * LoadProfileCommand, which fetches the user, registers for push, records the smtp value and sync
 * source folder, triggers native sync once per sign-in and asks the cache for the profile photo.
 * Resume refreshes the user and syncs again when a token exists and no load is running. A 401
 * shows one session-expired alert and signs out, while LogOut undoes push registration and clears
 * the stored user.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using AsyncAwaitBestPractices.MVVM;
using QuabeRia.Apps.Common.Cache;
using static QuabeRia.Apps.Common.Const;
using QuabeRia.Apps.Common.DI;
using QuabeRia.Apps.Common.Http;
using QuabeRia.Apps.Common.Http.Services;
using QuabeRia.Apps.Common.Identity;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.PlatformServices;
using QuabeRia.Apps.Common.Services;
using QuabeRia.Apps.Common.Services.User;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.Views;
using QuabeRia.Apps.Common.Views.Settings;
using Microsoft.Identity.Client;
using Xamarin.Essentials;
using Xamarin.Forms;
using Data = QuabeRia.Apps.Common.Models.Data;

namespace QuabeRia.Apps.Common.ViewModel {
    public class AppMainViewModel : BaseViewModel {

        /// <summary>
        /// Resolved through Xamarin's DependencyService rather than DIContainer, and only on first
        /// access of TokenRegistrator.
        /// </summary>
        private readonly Lazy<IPushRegistrator> TokenRegistratorHolder = new Lazy<IPushRegistrator> (() => DependencyService.Get<IPushRegistrator> ());
        /// <summary>
        /// UserService and TokenStorage are resolved as soon as the view model is constructed; the
        /// other services wait until first use.
        /// </summary>
        private readonly UserService UserService = DIContainer.Shared.Resolve<UserService> ();
        private readonly Lazy<IUserStorage> UserStorageHolder = DIContainer.Shared.LazyResolve<IUserStorage> ();
        private readonly Lazy<ILocalStorageService> LocalStorageServiceHolder = DIContainer.Shared.LazyResolve<ILocalStorageService> ();
        private readonly Lazy<IDeviceContactsService> DeviceContactsServiceHolder = DIContainer.Shared.LazyResolve<IDeviceContactsService> ();
        private readonly ITokenStorage TokenStorage = DIContainer.Shared.Resolve<ITokenStorage> ();
        private IUserStorage UserStorage { get => UserStorageHolder.Value; }
        private ILocalStorageService LocalStorageService { get => LocalStorageServiceHolder.Value; }
        private IPushRegistrator TokenRegistrator { get => TokenRegistratorHolder.Value; }
        private IDeviceContactsService ContactsService { get => DeviceContactsServiceHolder.Value; }

        private AsyncCommand _LoadProfileCommand;
        private User _user;
        private string _userPhoto;

        public AppMainViewModel() {
        }

        /// <summary>
        /// Set after the first successful profile load triggers native sync, and cleared by LogOut
        /// so the next sign-in syncs again; Resume's TriggerNativeSync does not consult it.
        /// </summary>
        bool IsPerformedNativeSync = false;

        /// <summary>
        /// Each += here must be matched by the -= in UnSubscribeEvents, or the handler would run
        /// once per extra subscription.
        /// </summary>
        public override void SubscribeEvents () {
            base.SubscribeEvents ();
            CacheApp.Cache.LoadPhotoUserProfileCommandFinishedEvent += Cache_LoadPhotoCommandFinishedEvent;
            HttpClientErrorHook.OnHandleError += HttpClientErrorHook_OnHandleError;
        }

        public override void UnSubscribeEvents () {
            base.UnSubscribeEvents ();
            HttpClientErrorHook.OnHandleError -= HttpClientErrorHook_OnHandleError;
            CacheApp.Cache.LoadPhotoUserProfileCommandFinishedEvent -= Cache_LoadPhotoCommandFinishedEvent;
        }

        public override void Init () {
            base.Init ();

            // Subscribing before LoadProfileCommand starts means the photo-finished event raised
            // by that load is not missed.
            SubscribeEvents ();

            // The stored user is shown immediately, and its sync status is copied into
            // NativeSyncFlow before any network call.
            if (UserStorage.GetUser () is User user) {
                User = user;
                NativeSyncFlow nativeSyncFlow = DIContainer.Shared.Resolve<NativeSyncFlow> ();
                nativeSyncFlow.CurrentNativeSyncStatus = User.NativeSyncStatus;
            }
            
            UserPhoto = _Const.PLACEHOLDER_CONTACT_DETAILS_IMAGE;
            // Not awaited: Init returns while the load runs on the thread pool.
            LoadProfileCommand.ExecuteAsync ();
        }

        /// <summary>
        /// async void, so exceptions from the awaited registration escape to the caller's context;
        /// the IsLoadProfileProcessing check skips this work while LoadProfileCommand is already
        /// doing it.
        /// </summary>
        public override async void Resume () {
            base.Resume ();
            if (!String.IsNullOrEmpty (App.CurrentApp.AccessToken) && !IsLoadProfileProcessing) {
                await TokenRegistrator.RegisterForRemoteNotifications ();
                // The continuation runs only on fault, so t.Exception is non-null when it is
                // logged.
                _ = RefreshUserInfo ().ContinueWith (t => Utils.Log.D ("AppViewModel", t.Exception.ToString ()), TaskContinuationOptions.OnlyOnFaulted);
                TriggerNativeSync ();
            }
        }

        /// <summary>
        /// Handler for OnTokenReceived; the call is not awaited and gets a token from a fresh
        /// source that nothing cancels.
        /// </summary>
        void RegisterPushToken (string token) {
            IMeService meService = ServiceFactory.CreateMeService ();
            meService.RegisterPushToken (token, new System.Threading.CancellationTokenSource ().Token);
        }

        public async Task ObservePushToken () {
            // Subscribing before registering lets a token reported during registration reach
            // RegisterPushToken.
            TokenRegistrator.OnTokenReceived += RegisterPushToken;
            await TokenRegistrator.RegisterForRemoteNotifications ();
        }

        /// <summary>
        /// Exchanges the MSAL sign-in response for the app's own token pair and persists it through
        /// TokenStorage.
        /// </summary>
        public async Task ReceiveMSALToken (IdentityOAuthResponse response) {
            var signInService = new SignInService ();
            var tokenPair = await signInService.SendMSALToken (response);
            TokenStorage.SaveTokenPair (tokenPair);
        }

        /// <summary>
        /// Unsubscribing from OnTokenReceived stops a later token from being registered for a
        /// signed-out user.
        /// </summary>
        public void LogOut () {
            TokenRegistrator.UnregisterFromRemoteNotifications ();
            TokenRegistrator.OnTokenReceived -= RegisterPushToken;
            UserStorageHolder.Value.Clean ();
            IsPerformedNativeSync = false;
        }

        /// <summary>
        /// Expects a DataEventArgs whose Response is the photo path; a non-string or empty Response
        /// falls back to the placeholder image.
        /// </summary>
        private void Cache_LoadPhotoCommandFinishedEvent (object sender, EventArgs e) {
            if (e is Models.Data.DataEventArgs args) {
                var path = args.Response as string;
                UserPhoto = !String.IsNullOrEmpty (path) ? path : _Const.PLACEHOLDER_CONTACT_DETAILS_IMAGE;
            }
        }

        public User User {
            get => _user;
            set {
                _user = value;
                // Change notification is raised on CurrentApp, not on this view model, so bindings
                // must target the app.
                CurrentApp.OnPropertyChanged ("User");
            }
        }

        public string UserPhoto {
            get {
                return _userPhoto;
            }
            set {
                // Null or empty values are replaced, so after the first set the getter never
                // returns empty; for example, setting "" stores the placeholder path.
                _userPhoto = !String.IsNullOrEmpty (value) ? value : _Const.PLACEHOLDER_CONTACT_DETAILS_IMAGE;
                CurrentApp.OnPropertyChanged ("UserPhoto");
            }
        }

        /// <summary>
        /// Raises no change notification; it only gates Resume against overlapping a running
        /// profile load.
        /// </summary>
        bool _isLoadProfileProcessing = false;
        public bool IsLoadProfileProcessing {
            get {
                return _isLoadProfileProcessing;
            }
            set {
                _isLoadProfileProcessing = value;
            }
        }

        private void TriggerNativeSync () {
            // Without a loaded user there is nothing to sync.
            if (User == null) return;

            var bgSyncDelegate = DIContainer.Shared.Resolve<QuabeRia.Apps.Common.PlatformServices.INativeSyncController> ();
            bgSyncDelegate.Sync (null);
        }

        public async Task RefreshUserInfo () {
            var accessToken = CurrentApp.AccessToken;
            if (String.IsNullOrEmpty (accessToken)) return; // No access token? Don't even make the request.
            // ConfigureAwait(false) may resume off the UI thread, which is why ProcessReceivedUser
            // marshals its UI work.
            var receivedUser = await UserService.LoadUserAndStore ().ConfigureAwait (false);
            // A null result skips both user processing and the profile-updated notification.
            if (receivedUser != null) {
                await ProcessReceivedUser (receivedUser);
                CurrentApp.OnProfileUpdateFinished (receivedUser);
            }
        }

        public AsyncCommand LoadProfileCommand => _LoadProfileCommand ?? (_LoadProfileCommand = new AsyncCommand (ExecuteLoadProfileCommand));

        async Task ExecuteLoadProfileCommand () {
            // The whole body runs on the thread pool; any exception is logged, and the finally
            // resets the processing flag.
            await Task.Run (async () => {
                try {
                    IsLoadProfileProcessing = true;
                    var receivedUser = await UserService.LoadUserAndStore ().ConfigureAwait (false);
                    // Returns immediately for a null result, so User keeps the value restored in
                    // Init; the server-not-accessible path runs only when neither a stored nor a
                    // received user exists.
                    await ProcessReceivedUser (receivedUser);

                    // registration happens every time, whether or not a user was received
                    await ObservePushToken ();

                    if (User != null) {
                        //set local storage for smtp
                        if (!String.IsNullOrEmpty (User.Smtp)) {
                            LocalStorageService.SetValue ("smtp", User.Smtp);
                        }
                        // The user's source folder becomes the folder SyncManager synchronizes.
                        Folder userSource = new Folder () { Base64EntryId = User.SourceBase64EntryId, Name = User.Source };
                        SyncManager.SyncSourceFolderItem = new DataItemList () { Folder = userSource };

                        CurrentApp.OnLoadProfileFinished (User);
                        // Native sync runs once per sign-in here; IsPerformedNativeSync is reset
                        // only by LogOut.
                        if (!IsPerformedNativeSync) {
                            var bgSyncDelegate = DIContainer.Shared.Resolve<INativeSyncController> ();
                            bgSyncDelegate.Sync (null);

                            IsPerformedNativeSync = true;
                        }


                        // The photo is cached under the user's directory as userProfilePhoto.png;
                        // UserPhoto is updated by the handler subscribed in SubscribeEvents when
                        // the cache reports the load finished.
                        CacheApp.Cache.LoadPhotoCommand.Execute (
                            new Models.Data.PhotoContactData () { FileName = CacheApp.Cache.GetUserDirectoryPath () + "userProfilePhoto.png", IsProfilePhoto = true }
                        );
                    } else {
                        ShowServerNotAccessible ();
                    }
                } catch (Exception ex) {
                    Utils.Log.D ("AppViewModel", ex.ToString ());
                } finally {
                    IsLoadProfileProcessing = false;
                }
            });
        }

        /// <summary>
        /// currentState is read before User is replaced. For example, a previous status of Enabled
        /// and a received status of Disabled gives stateChanged true, while a first load compares
        /// the received status with itself and gives false.
        /// </summary>
        private async Task ProcessReceivedUser (User user) {
            if (user == null) return;
            // Read before User is replaced; with no previous user, stateChanged is false.
            var currentState = User != null ? User.NativeSyncStatus : user.NativeSyncStatus;
            User = user;

            // The permission request and the CurrentPage check run on the main thread.
            await Device.InvokeOnMainThreadAsync (async () => {
                var updatedState = user.NativeSyncStatus;
                bool stateChanged = currentState != updatedState;

                bool permission = await ContactsService.RequestContactsPermissionIfNeeded ();
                var currentlyOnNativeSyncScreen = App.CurrentPage is NativeSyncSettingsPage;

                // only alert about the denied permission if status has changed or sync is trying to be enabled.
                if (!permission && !currentlyOnNativeSyncScreen && (stateChanged || currentState == NativeSyncStatus.Enabled)) {
                    UtilsCommon.ShowContactAccessDeniedAlert ();
                }
            });
        }

        private void ShowServerNotAccessible () {
            // The visible flag is read and set only on the main thread, so a burst of 401
            // responses produces a single alert.
            Device.BeginInvokeOnMainThread (async () => {
                if (IsUnauthorizeMessageVisible) {
                    Console.WriteLine ("UnauthorizeMessage is alredy visible");
                    return;
                }
                IsUnauthorizeMessageVisible = true;
                await CurrentApp.MainPage.DisplayAlert ("Your session is expired", "You need to re-signin to continue using this app", "OK");
                // The flag is cleared once the user dismisses the alert, before sign-out begins.
                IsUnauthorizeMessageVisible = false;
                await App.CurrentApp.SignOut ();
            });
        }
        bool IsUnauthorizeMessageVisible = false;
        /// <summary>
        /// Only Unauthorized responses act here; other status codes are ignored.
        /// </summary>
        void HttpClientErrorHook_OnHandleError (Uri uri, HttpStatusCode statusCode) {
            if (statusCode == HttpStatusCode.Unauthorized) {
                // Requests whose path and query end with "SendError" are excluded from the
                // session-expired flow.
                if (uri.PathAndQuery.EndsWith ("SendError")) {
                    return;
                }
                ShowServerNotAccessible ();
            }
        }
    }

}
