/*
 * Hosts the Xamarin.Forms application object. It holds the single App instance, builds the view
 * model, sync manager and services in its constructor, and then shows either the sign-in page or
 * the signed-in flow. The signed-in flow runs through Init, which starts the view model, sync
 * manager and a 100 ms background timer and shows the folder page; SignOut undoes these steps in a
 * fixed order and returns to sign-in. Page control either replaces MainPage with a fresh
 * navigation page or edits its stack, and OnSleep and OnResume forward to the view model, sync
 * manager, cache and current page. Time-zone helpers build a shared, once-only table that maps
 * Windows zone ids and display labels to IANA ids, and convert UTC event times to device local
 * time around offset changes.
 */
using QuabeRia.Apps.Common;
using QuabeRia.Apps.Common.DI;
using QuabeRia.Apps.Common.Pages.Base;
using QuabeRia.Apps.Common.PlatformServices;
using QuabeRia.Apps.Common.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using QuabeRia.Apps.Services;
using Newtonsoft.Json;
using NodaTime;
using NodaTime.TimeZones;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.Pages;
using QuabeRia.Apps.Common.Pages.Folders;
using Xamarin.Essentials;
using QuabeRia.Apps.Common.Identity;
using QuabeRia.Apps.Common.Initializers;
using QuabeRia.Apps.Common.Models.Enums;
using QuabeRia.Apps.Common.Pages.Interfaces;
using QuabeRia.Apps.Common.Cache;
using QuabeRia.Apps.Common.Services.User;

namespace QuabeRia.Apps.Common
{
    public partial class App : Application
    {
        #region Private Properties

        /// <summary>
        /// Shared push handler; OnLoadProfileFinished hooks its OnNativeSyncPushReceived event to
        /// its own PerformPushNavigation.
        /// </summary>
        private readonly PushHandler PushHandlerService = PushHandler.Shared;
        /// <summary>
        /// Read only through the NativeSyncAppDelegate property below, whose users in this class
        /// are SignOut and the two profile callbacks.
        /// </summary>
        private readonly Lazy<NativeSyncAppDelegate> NativeSyncAppDelegateHolder = Common.DI.DIContainer.Shared.LazyResolve<NativeSyncAppDelegate>();
        private NativeSyncAppDelegate NativeSyncAppDelegate => NativeSyncAppDelegateHolder.Value;

        /// <summary>
        /// The constructor reads Value right after InitTimeZoneList, so the initializer is built
        /// and run before the sign-in decision.
        /// </summary>
        private Lazy<IInitializer> XamarinAppInitilizer = new Lazy<IInitializer>(CreateAppInitializer);

        /// <summary>
        /// Created in the constructor with this App; it decides whether sign-in is needed, makes
        /// the sign-in page and gets OnLogout during SignOut.
        /// </summary>
        private AppDelegate AppDelegate;

        #endregion

        #region Events

        /// <summary>
        /// Raised by CheckCacheVersion after a cache reset, except for the startup check, which
        /// passes false.
        /// </summary>
        public event EventHandler CacheVersionChangedEvent = null;
        /// <summary>
        /// Raised in SignOut after the app delegate's OnLogout has completed and before the app is
        /// put to sleep.
        /// </summary>
        public event Action OnLogoutEvent;

        #endregion

        /// <summary>
        /// Looked up again on every read: the platform's zone name is resolved in the TZDB
        /// provider, and an id the provider does not know falls back to the provider's system
        /// default zone.
        /// </summary>
        public DateTimeZone LocalTimeZone
        {
            get
            {
                string timezoneId = _utilsPlatformService.GetTimeZoneName();
                DateTimeZone timeZone = DateTimeZoneProviders.Tzdb.GetZoneOrNull(timezoneId);
                if (timeZone == null)
                {
                    timeZone = DateTimeZoneProviders.Tzdb.GetSystemDefault();
                }
                return timeZone;
            }
        }

        /// <summary>
        /// Both names go through the platform service. The == test is reference equality on
        /// TimeZoneInfo; otherwise the zones match when their standard offsets agree. BaseUtcOffset
        /// ignores daylight saving, so two zones with a +01:00 standard offset match even if only
        /// one of them observes summer time.
        /// </summary>
        public bool IsEqualToLocalTimezone(string timezone)
        {
            TimeZoneInfo appTimeZone = _utilsPlatformService.GetTimeZoneInfoById(timezone);
            TimeZoneInfo deviceTimeZone = _utilsPlatformService.GetTimeZoneInfoById(LocalTimeZone.Id);

            return appTimeZone == deviceTimeZone || appTimeZone.BaseUtcOffset == deviceTimeZone.BaseUtcOffset;
        }

        #region Init

        /// <summary>
        /// Factory for the lazy XamarinAppInitilizer field; static because a field initializer
        /// cannot refer to instance members.
        /// </summary>
        private static IInitializer CreateAppInitializer()
        {
            return AppInitializerFactory.CreateXamarinAppInitializer();
        }

        #endregion

        #region Init

        /// <summary>
        /// These container lookups are wrapped in Lazy and read through the FileStorageService,
        /// DeviceHardwareService and AccessToken properties below.
        /// </summary>
        private readonly Lazy<IFileStorageService> FileStorageServiceHoldler = Common.DI.DIContainer.Shared.LazyResolve<IFileStorageService>();
        private readonly Lazy<IDeviceHardwareService> DeviceHardwareServiceHolder = Common.DI.DIContainer.Shared.LazyResolve<IDeviceHardwareService>();
        /// <summary>
        /// Assigned once in the constructor, with a callback that hands each received token to the
        /// view model bound at that moment.
        /// </summary>
        public readonly MicrosoftIdentityService MicrosoftIdentityService;

        private Lazy<ITokenStorage> TokenStorageHolder = Common.DI.DIContainer.Shared.LazyResolve<ITokenStorage>();

        /// <summary>
        /// Set in the constructor and read through CurrentApp; a second App instance would replace
        /// it.
        /// </summary>
        private static App app; // single instance of itself

        private static ICustomNavigationRenderer _navigationRenderer;
        private static IMainActivity _mainActivity;

        /// <summary>
        /// The top page of the MainPage stack. A null MainPage gives null. Any MainPage that is not
        /// a NavigationPage makes the cast throw, so this relies on GoToPage having set a
        /// navigation page.
        /// </summary>
        public static Page CurrentPage => ((NavigationPage)App.CurrentApp.MainPage)?.CurrentPage;
        /// <summary>
        /// True only on iOS, and only when the top page implements ICustomBackNavigationPage.
        /// </summary>
        public static bool IsCustomBackNavigationPage => Device.RuntimePlatform == Device.iOS && CurrentPage is ICustomBackNavigationPage;

        public static App CurrentApp => app;

        /// <summary>
        /// Filled by the constructor from the ';;;'-separated list. It is static, so each new App
        /// overwrites it with the same values.
        /// </summary>
        public static string[] IANATimezones;
        /// <summary>
        /// Built once by InitTimeZoneList and null until that succeeds; GetTimeZoneByIana and
        /// GetTimeZoneByDisplayName need it to be set.
        /// </summary>
        public static ReadOnlyCollection<TzMapper> MappedTimezones;

        private readonly IUtilsPlatformService _utilsPlatformService;
        private readonly IPicturePickerService _picturePickerService;

        /// <summary>
        /// Created in the constructor. Init, OnSleep and OnResume drive it, and SignOut reaches it
        /// through OnSleep.
        /// </summary>
        private SyncManager _syncManager = null;

        public Const Const => QuabeRia.Apps.Common.Const._Const;

        public Folder FolderCurrent { get; set; }

        private readonly ILocalStorageService _localStorageService;

        public ILocalStorageService LocalStorageService => _localStorageService;
        public IFileStorageService FileStorageService => FileStorageServiceHoldler.Value;
        public IUtilsPlatformService UtilsPlatformService => _utilsPlatformService;
        public IDeviceHardwareService DeviceHardwareService => DeviceHardwareServiceHolder.Value;
        public IPicturePickerService PicturePickerService => _picturePickerService;
        /// <summary>
        /// User, UserPhoto and IsLoadProfileProcessing read through to the view model and give null
        /// or false when no view model is bound.
        /// </summary>
        public Models.User User => ViewModel != null ? ViewModel.User : null;
        public string UserPhoto => ViewModel != null ? ViewModel.UserPhoto : null;
        /// <summary>
        /// Asks the token storage on every read; nothing is cached here, so after SignOut cleans
        /// the storage the next read goes to the cleaned storage.
        /// </summary>
        public string AccessToken => TokenStorageHolder.Value.GetAccessToken();
        public bool IsLoadProfileProcessing => ViewModel != null ? ViewModel.IsLoadProfileProcessing : false;
        public bool IsSwipedProfilePanel { get; set; }

        public SyncManager SyncManager => _syncManager;

        public static ICustomNavigationRenderer CustomNavigationRenderer
        {
            get { return _navigationRenderer; }
            set { _navigationRenderer = value; }
        }

        public static IMainActivity MainActivity
        {
            get { return _mainActivity; }
            set { _mainActivity = value; }
        }

        public App()
        {
            InitializeComponent();

            // A flat list of IANA ids joined by ';;;', kept apart from the Windows-based table
            // that InitTimeZoneList builds.
            string ianaTimezonesStr = "Etc/GMT+12;;;Etc/GMT+11;;;America/Adak;;;Pacific/Honolulu;;;Pacific/Marquesas;;;America/Anchorage;;;Etc/GMT+9;;;America/Tijuana;;;Etc/GMT+8;;;America/Los_Angeles;;;America/Phoenix;;;America/Chihuahua;;;America/Denver;;;America/Guatemala;;;America/Chicago;;;Pacific/Easter;;;America/Mexico_City;;;America/Regina;;;America/Bogota;;;America/Cancun;;;America/New_York;;;America/Port-au-Prince;;;America/Havana;;;America/Indiana/Indianapolis;;;America/Grand_Turk;;;America/Asuncion;;;America/Halifax;;;America/Caracas;;;America/Cuiaba;;;America/La_Paz;;;America/Santiago;;;America/St_Johns;;;America/Araguaina;;;America/Sao_Paulo;;;America/Cayenne;;;America/Argentina/Buenos_Aires;;;America/Godthab;;;America/Montevideo;;;America/Punta_Arenas;;;America/Miquelon;;;America/Bahia;;;Etc/GMT+2;;;Atlantic/Azores;;;Atlantic/Cape_Verde;;;Etc/UTC;;;Africa/Casablanca;;;Europe/London;;;Atlantic/Reykjavik;;;Europe/Berlin;;;Europe/Budapest;;;Europe/Paris;;;Africa/Sao_Tome;;;Europe/Warsaw;;;Africa/Lagos;;;Asia/Amman;;;Europe/Bucharest;;;Asia/Beirut;;;Africa/Cairo;;;Europe/Chisinau;;;Asia/Damascus;;;Asia/Hebron;;;Africa/Johannesburg;;;Europe/Kiev;;;Asia/Jerusalem;;;Europe/Kaliningrad;;;Africa/Khartoum;;;Africa/Tripoli;;;Africa/Windhoek;;;Asia/Baghdad;;;Europe/Istanbul;;;Asia/Riyadh;;;Europe/Minsk;;;Europe/Moscow;;;Africa/Nairobi;;;Asia/Tehran;;;Asia/Dubai;;;Europe/Astrakhan;;;Asia/Baku;;;Europe/Samara;;;Indian/Mauritius;;;Europe/Saratov;;;Asia/Tbilisi;;;Asia/Yerevan;;;Asia/Kabul;;;Asia/Tashkent;;;Asia/Yekaterinburg;;;Asia/Karachi;;;Asia/Kolkata;;;Asia/Colombo;;;Asia/Kathmandu;;;Asia/Almaty;;;Asia/Dhaka;;;Asia/Omsk;;;Asia/Yangon;;;Asia/Bangkok;;;Asia/Barnaul;;;Asia/Hovd;;;Asia/Krasnoyarsk;;;Asia/Novosibirsk;;;Asia/Tomsk;;;Asia/Shanghai;;;Asia/Irkutsk;;;Asia/Singapore;;;Australia/Perth;;;Asia/Taipei;;;Asia/Ulaanbaatar;;;Australia/Eucla;;;Asia/Chita;;;Asia/Tokyo;;;Asia/Pyongyang;;;Asia/Seoul;;;Asia/Yakutsk;;;Australia/Adelaide;;;Australia/Darwin;;;Australia/Brisbane;;;Australia/Sydney;;;Pacific/Port_Moresby;;;Australia/Hobart;;;Asia/Vladivostok;;;Australia/Lord_Howe;;;Pacific/Bougainville;;;Asia/Srednekolymsk;;;Asia/Magadan;;;Pacific/Norfolk;;;Asia/Sakhalin;;;Pacific/Guadalcanal;;;Asia/Kamchatka;;;Pacific/Auckland;;;Etc/GMT-12;;;Pacific/Fiji;;;Pacific/Chatham;;;Etc/GMT-13;;;Pacific/Tongatapu;;;Pacific/Apia;;;Pacific/Kiritimati";
            // Splitting 'Etc/GMT+12;;;Etc/GMT+11' gives two ids; RemoveEmptyEntries drops any
            // empty piece, such as one after a trailing separator.
            IANATimezones = ianaTimezonesStr.Split(new string[] { ";;;" }, StringSplitOptions.RemoveEmptyEntries);
            // CurrentApp returns this instance from here on, before AppDelegate and the services
            // are created.
            app = this;
            AppDelegate = AppDelegate.CreateAppDelegate(this);

            // Stored through BindingContext (see ViewModel). It must exist before Init and before
            // the identity callback below can run.
            ViewModel = new AppMainViewModel();

            // Init calls SyncManager.Init, so the manager must exist before the sign-in branch
            // below.
            _syncManager = new SyncManager();

            // Local storage comes from the app's own container, while the platform and picture
            // services come from Xamarin's DependencyService.
            _localStorageService = Common.DI.DIContainer.Shared.Resolve<ILocalStorageService>();
            _utilsPlatformService = DependencyService.Get<IUtilsPlatformService>();
            _picturePickerService = DependencyService.Get<IPicturePickerService>();

            // The lambda reads ViewModel when a token arrives rather than now, so it reaches
            // whatever view model is bound at that time.
            MicrosoftIdentityService = MicrosoftIdentityService.Create(token => ViewModel.ReceiveMSALToken(token));

            // Static and guarded, so only the first successful call builds the table; after a
            // failure, the next call tries again.
            InitTimeZoneList();

            XamarinAppInitilizer.Value.Init();

            // When sign-in is needed, only the sign-in page is shown and Init does not run.
            // Otherwise the session starts at once, and the cache version is checked without
            // raising CacheVersionChangedEvent.
            if (AppDelegate.ShouldLogin())
            {
                GoToPage(PageName.SignInPage);
            }
            else
            {
                Init();
                CheckCacheVersion(false);
            }
        }

        /// <summary>
        /// Starts a signed-in session. It clears the sleep flag, initializes the view model and
        /// sync manager, hides the keyboard, starts the app timer and shows the public folder page
        /// as a new navigation root. A timer that is already running is left alone, because
        /// StartAppTimer returns early in that case.
        /// </summary>
        public void Init()
        {
            _isSleep = false;
            if (ViewModel != null) ViewModel.Init();
            SyncManager.Init();
            App.CurrentApp.DeviceHardwareService.HideKeyboard();

            App.CurrentApp.StartAppTimer();

            GoToPage(PageName.PublicFolders);
        }

        /// <summary>
        /// Tokens are cleaned first; then the native sync and app delegates log out and
        /// OnLogoutEvent subscribers run. OnSleep then puts the view model, sync manager, cache and
        /// current page to sleep before the cache signs out. Next the timer is stopped, the view
        /// model's user is cleared and its photo set to the placeholder, and the sign-in page
        /// becomes the new root.
        /// </summary>
        public async Task SignOut()
        {
            TokenStorageHolder.Value.Clean();

            NativeSyncAppDelegate.LogOut();
            await AppDelegate.OnLogout();
            OnLogoutEvent?.Invoke();
            OnSleep();
            CacheApp.Cache.SignOut();

            IsSwipedProfilePanel = false;

            StopAppTimer();

            if (ViewModel != null)
            {
                ViewModel.LogOut();
                ViewModel.User = null;
                ViewModel.UserPhoto = Const._Const.PLACEHOLDER_CONTACT_DETAILS_IMAGE;
            }

            GoToPage(PageName.SignInPage);
        }

        public event EventHandler LoadProfileFinishedEvent;
        /// <summary>
        /// Called when the profile has loaded. It performs push navigation, checks the cache
        /// version with the change event enabled, passes the user to the native sync delegate, and
        /// raises LoadProfileFinishedEvent with null sender and arguments.
        /// </summary>
        public void OnLoadProfileFinished(User user)
        {
            #region Push

            // Called once directly with a null argument, before the event subscription below.
            PushHandlerService.PerformPushNavigation(null);
            // Removing before adding keeps a single subscription when the profile loads more than
            // once; with standard event accessors, removing a handler that is not attached does
            // nothing.
            PushHandlerService.OnNativeSyncPushReceived -= PushHandlerService.PerformPushNavigation;
            PushHandlerService.OnNativeSyncPushReceived += PushHandlerService.PerformPushNavigation;

            #endregion

            // Uses the default true, so a version change found here raises
            // CacheVersionChangedEvent.
            CheckCacheVersion();
            NativeSyncAppDelegate.ProfileLoaded(user);

            // Subscribers run on the main thread, queued rather than called before this method
            // returns.
            Device.BeginInvokeOnMainThread(() =>
            {
                LoadProfileFinishedEvent?.Invoke(null, null);
            });
        }

        /// <summary>
        /// Forwards the updated user to the native sync delegate and does nothing else.
        /// </summary>
        public void OnProfileUpdateFinished(User user)
        {
            NativeSyncAppDelegate.ProfileUpdated(user);
        }

        /// <summary>
        /// When the stored version differs from Config.CACHE_VERSION_ACTUAL, the cache is cleared
        /// and that version is stored, so changing the constant forces one reset per install.
        /// Nothing happens without a loaded user.
        /// </summary>
        private void CheckCacheVersion(bool isNeedChangeEvent = true)
        {
            User user = CurrentApp.User;
            // Without a user, the stored version is left unchanged, so the check runs again on a
            // later call such as the one in OnLoadProfileFinished.
            if (user == null) return;

            if (Config.CACHE_VERSION_ACTUAL != SettingsApp.Settings.CacheVersion)
            {
                CacheApp.Cache.ClearCache(false);
                SettingsApp.Settings.CacheVersion = Config.CACHE_VERSION_ACTUAL;

                if (isNeedChangeEvent) CacheVersionChangedEvent?.Invoke(this, null);
            }
        }

        #endregion

        #region Page control

        /// <summary>
        /// PushAsync, PopAsync and PopToRootAsync await navigation on MainPage, which GoToPage sets
        /// to a navigation page.
        /// </summary>
        public async Task PushAsync(Page page, bool animated = true)
        {
            await MainPage.Navigation.PushAsync(page, animated);
        }

        public async Task PopAsync(bool animated = true)
        {
            await MainPage.Navigation.PopAsync(animated);
        }

        public async Task PopToRootAsync(bool animated = true)
        {
            await MainPage.Navigation.PopToRootAsync(animated);
        }

        /// <summary>
        /// Swaps the top page for page. The top page is captured before the push, the push is
        /// started without being awaited, and the captured page is then removed. An empty stack
        /// makes Last throw.
        /// </summary>
        public void Replace(Page page, bool animated = true)
        {
            Page prev = MainPage.Navigation.NavigationStack.Last();
            MainPage.Navigation.PushAsync(page, animated);

            MainPage.Navigation.RemovePage(prev);
        }

        /// <summary>
        /// Removes every page whose exact type is not pageType, at any depth; subclasses of
        /// pageType count as other types. The pages are collected first and removed after the loop,
        /// so RemovePage never runs during the enumeration of the stack.
        /// </summary>
        public void PopTo(Type pageType)
        {
            List<Page> pages = new List<Page>();
            foreach (Page p in MainPage.Navigation.NavigationStack)
            {
                if (p.GetType() != pageType)
                {
                    pages.Add(p);
                }
            }

            pages.Each((x, index) => MainPage.Navigation.RemovePage(x));
        }

        /// <summary>
        /// True when any page on the stack has exactly pageType; derived types do not match.
        /// </summary>
        public bool HasPageInHierarchy(Type pageType)
        {
            return MainPage.Navigation.NavigationStack.Any(x => x.GetType() == pageType);
        }

        /// <summary>
        /// Shorthand that wraps the name in a PageData.
        /// </summary>
        public void GoToPage(PageName PageName)
        {
            GoToPage(new PageData(PageName));
        }

        /// <summary>
        /// Replaces MainPage with a new AppNavigationPage, which drops the whole previous stack.
        /// Names other than SignInPage and PublicFolders leave MainPage unchanged.
        /// </summary>
        public void GoToPage(PageData pageData)
        {
            switch (pageData.PageName)
            {
                case PageName.SignInPage:
                    MainPage = new AppNavigationPage(AppDelegate.CreateSignInPage());
                    break;
                case PageName.PublicFolders:
                    MainPage = new AppNavigationPage(new FolderDataPage(null, ViewDataPage.ViewSubfolders));
                    break;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Returns the first mapper whose IANA list contains zoneId, or null when none does; table
        /// order decides between matches.
        /// </summary>
        public TzMapper GetTimeZoneByIana(string zoneId)
        {
            return MappedTimezones.FirstOrDefault(s => s.MappedIanaIds.Contains(zoneId));
        }

        /// <summary>
        /// Exact, case-sensitive match. Mappers for Windows ids that have no label all have an
        /// empty DisplayName, so an empty argument returns the first of them.
        /// </summary>
        public TzMapper GetTimeZoneByDisplayName(string displayName)
        {
            return MappedTimezones.FirstOrDefault(s => s.DisplayName == displayName);
        }

        /// <summary>
        /// Builds MappedTimezones in three passes. First, each labelled Windows id gets a mapper
        /// holding the IANA ids of the first CLDR entry for that id. Second, every TZDB id is
        /// looked up in the first CLDR entry that lists it, and that entry's ids are merged into
        /// the mapper with the same Windows id and label, or into a new mapper with an empty label.
        /// Third, each mapper gains the canonical form of its first IANA id.
        /// </summary>
        public static void InitTimeZoneList()
        {

            try
            {
                // Returns at once when an earlier call succeeded; the table is static and shared
                // by every App instance.
                if (MappedTimezones != null) return;


                // A JSON object mapping Windows zone ids to the labels shown to users. Json.NET
                // accepts its single-quoted strings.
                string timezonesStr = "{'Dateline Standard Time':'(UTC-12:00) International Date Line West'," +
                                        "'UTC-11':'(UTC-11:00) Coordinated Universal Time-11'," +
                                        "'Aleutian Standard Time':'(UTC-10:00) Aleutian Islands'," +
                                        "'Hawaiian Standard Time':'(UTC-10:00) Hawaii'," +
                                        "'Marquesas Standard Time':'(UTC-09:30) Marquesas Islands'," +
                                        "'Alaskan Standard Time':'(UTC-09:00) Alaska'," +
                                        "'UTC-09':'(UTC-09:00) Coordinated Universal Time-09'," +
                                        "'Pacific Standard Time':'(UTC-08:00) Pacific Time (US & Canada)'," +
                                        "'Pacific Standard Time (Mexico)':'(UTC-08:00) Baja California'," +
                                        "'UTC-08':'(UTC-08:00) Coordinated Universal Time-08'," +
                                        "'Mountain Standard Time':'(UTC-07:00) Mountain Time (US & Canada)'," +
                                        "'Mountain Standard Time (Mexico)':'(UTC-07:00) Chihuahua, La Paz, Mazatlan'," +
                                        "'US Mountain Standard Time':'(UTC-07:00) Arizona'," +
                                        "'Canada Central Standard Time':'(UTC-06:00) Saskatchewan'," +
                                        "'Central America Standard Time':'(UTC-06:00) Central America'," +
                                        "'Central Standard Time':'(UTC-06:00) Central Time (US & Canada)'," +
                                        "'Central Standard Time (Mexico)':'(UTC-06:00) Guadalajara, Mexico City, Monterrey'," +
                                        "'Easter Island Standard Time':'(UTC-06:00) Easter Island'," +
                                        "'Cuba Standard Time':'(UTC-05:00) Havana'," +
                                        "'Eastern Standard Time':'(UTC-05:00) Eastern Time (US & Canada)'," +
                                        "'Eastern Standard Time (Mexico)':'(UTC-05:00) Chetumal'," +
                                        "'Haiti Standard Time':'(UTC-05:00) Haiti'," +
                                        "'SA Pacific Standard Time':'(UTC-05:00) Bogota, Lima, Quito, Rio Branco'," +
                                        "'Turks And Caicos Standard Time':'(UTC-05:00) Turks and Caicos'," +
                                        "'US Eastern Standard Time':'(UTC-05:00) Indiana (East)'," +
                                        "'Atlantic Standard Time':'(UTC-04:00) Atlantic Time (Canada)'," +
                                        "'Central Brazilian Standard Time':'(UTC-04:00) Cuiaba'," +
                                        "'Pacific SA Standard Time':'(UTC-04:00) Santiago'," +
                                        "'Paraguay Standard Time':'(UTC-04:00) Asuncion'," +
                                        "'SA Western Standard Time':'(UTC-04:00) Georgetown, La Paz, Manaus, San Juan'," +
                                        "'Venezuela Standard Time':'(UTC-04:00) Caracas'," +
                                        "'Newfoundland Standard Time':'(UTC-03:30) Newfoundland'," +
                                        "'Argentina Standard Time':'(UTC-03:00) City of Buenos Aires'," +
                                        "'Bahia Standard Time':'(UTC-03:00) Salvador'," +
                                        "'E. South America Standard Time':'(UTC-03:00) Brasilia'," +
                                        "'Greenland Standard Time':'(UTC-03:00) Greenland'," +
                                        "'Magallanes Standard Time':'(UTC-03:00) Punta Arenas'," +
                                        "'Montevideo Standard Time':'(UTC-03:00) Montevideo'," +
                                        "'SA Eastern Standard Time':'(UTC-03:00) Cayenne, Fortaleza'," +
                                        "'Saint Pierre Standard Time':'(UTC-03:00) Saint Pierre and Miquelon'," +
                                        "'Tocantins Standard Time':'(UTC-03:00) Araguaina'," +
                                        "'Mid-Atlantic Standard Time':'(UTC-02:00) Mid-Atlantic - Old'," +
                                        "'UTC-02':'(UTC-02:00) Coordinated Universal Time-02'," +
                                        "'Azores Standard Time':'(UTC-01:00) Azores'," +
                                        "'Cape Verde Standard Time':'(UTC-01:00) Cabo Verde Is.'," +
                                        "'GMT Standard Time':'(UTC+00:00) Dublin, Edinburgh, Lisbon, London'," +
                                        "'Greenwich Standard Time':'(UTC+00:00) Monrovia, Reykjavik'," +
                                        "'Morocco Standard Time':'(UTC+00:00) Casablanca'," +
                                        "'UTC':'UTC'," +
                                        "'Central Europe Standard Time':'(UTC+01:00) Belgrade, Bratislava, Budapest, Ljubljana, Prague'," +
                                        "'Central European Standard Time':'(UTC+01:00) Sarajevo, Skopje, Warsaw, Zagreb'," +
                                        "'Romance Standard Time':'(UTC+01:00) Brussels, Copenhagen, Madrid, Paris'," +
                                        "'Sao Tome Standard Time':'(UTC+01:00) Sao Tome'," +
                                        "'W. Central Africa Standard Time':'(UTC+01:00) West Central Africa'," +
                                        "'W. Europe Standard Time':'(UTC+01:00) Amsterdam, Berlin, Bern, Rome, Stockholm, Vienna'," +
                                        "'E. Europe Standard Time':'(UTC+02:00) Chisinau'," +
                                        "'Egypt Standard Time':'(UTC+02:00) Cairo'," +
                                        "'FLE Standard Time':'(UTC+02:00) Helsinki, Kyiv, Riga, Sofia, Tallinn, Vilnius'," +
                                        "'GTB Standard Time':'(UTC+02:00) Athens, Bucharest'," +
                                        "'Israel Standard Time':'(UTC+02:00) Jerusalem'," +
                                        "'Jordan Standard Time':'(UTC+02:00) Amman'," +
                                        "'Kaliningrad Standard Time':'(UTC+02:00) Kaliningrad'," +
                                        "'Libya Standard Time':'(UTC+02:00) Tripoli'," +
                                        "'Middle East Standard Time':'(UTC+02:00) Beirut'," +
                                        "'Namibia Standard Time':'(UTC+02:00) Windhoek'," +
                                        "'South Africa Standard Time':'(UTC+02:00) Harare, Pretoria'," +
                                        "'Sudan Standard Time':'(UTC+02:00) Khartoum'," +
                                        "'Syria Standard Time':'(UTC+02:00) Damascus'," +
                                        "'West Bank Standard Time':'(UTC+02:00) Gaza, Hebron'," +
                                        "'Arab Standard Time':'(UTC+03:00) Kuwait, Riyadh'," +
                                        "'Arabic Standard Time':'(UTC+03:00) Baghdad'," +
                                        "'Belarus Standard Time':'(UTC+03:00) Minsk'," +
                                        "'E. Africa Standard Time':'(UTC+03:00) Nairobi'," +
                                        "'Russian Standard Time':'(UTC+03:00) Moscow, St. Petersburg, Volgograd'," +
                                        "'Turkey Standard Time':'(UTC+03:00) Istanbul'," +
                                        "'Iran Standard Time':'(UTC+03:30) Tehran'," +
                                        "'Arabian Standard Time':'(UTC+04:00) Abu Dhabi, Muscat'," +
                                        "'Astrakhan Standard Time':'(UTC+04:00) Astrakhan, Ulyanovsk'," +
                                        "'Azerbaijan Standard Time':'(UTC+04:00) Baku'," +
                                        "'Caucasus Standard Time':'(UTC+04:00) Yerevan'," +
                                        "'Georgian Standard Time':'(UTC+04:00) Tbilisi'," +
                                        "'Mauritius Standard Time':'(UTC+04:00) Port Louis'," +
                                        "'Russia Time Zone 3':'(UTC+04:00) Izhevsk, Samara'," +
                                        "'Saratov Standard Time':'(UTC+04:00) Saratov'," +
                                        "'Afghanistan Standard Time':'(UTC+04:30) Kabul'," +
                                        "'Ekaterinburg Standard Time':'(UTC+05:00) Ekaterinburg'," +
                                        "'Pakistan Standard Time':'(UTC+05:00) Islamabad, Karachi'," +
                                        "'West Asia Standard Time':'(UTC+05:00) Ashgabat, Tashkent'," +
                                        "'India Standard Time':'(UTC+05:30) Chennai, Kolkata, Mumbai, New Delhi'," +
                                        "'Sri Lanka Standard Time':'(UTC+05:30) Sri Jayawardenepura'," +
                                        "'Nepal Standard Time':'(UTC+05:45) Kathmandu'," +
                                        "'Bangladesh Standard Time':'(UTC+06:00) Dhaka'," +
                                        "'Central Asia Standard Time':'(UTC+06:00) Astana'," +
                                        "'Omsk Standard Time':'(UTC+06:00) Omsk'," +
                                        "'Myanmar Standard Time':'(UTC+06:30) Yangon (Rangoon)'," +
                                        "'Altai Standard Time':'(UTC+07:00) Barnaul, Gorno-Altaysk'," +
                                        "'N. Central Asia Standard Time':'(UTC+07:00) Novosibirsk'," +
                                        "'North Asia Standard Time':'(UTC+07:00) Krasnoyarsk'," +
                                        "'SE Asia Standard Time':'(UTC+07:00) Bangkok, Hanoi, Jakarta'," +
                                        "'Tomsk Standard Time':'(UTC+07:00) Tomsk'," +
                                        "'W. Mongolia Standard Time':'(UTC+07:00) Hovd'," +
                                        "'China Standard Time':'(UTC+08:00) Beijing, Chongqing, Hong Kong, Urumqi'," +
                                        "'North Asia East Standard Time':'(UTC+08:00) Irkutsk'," +
                                        "'Singapore Standard Time':'(UTC+08:00) Kuala Lumpur, Singapore'," +
                                        "'Taipei Standard Time':'(UTC+08:00) Taipei'," +
                                        "'Ulaanbaatar Standard Time':'(UTC+08:00) Ulaanbaatar'," +
                                        "'W. Australia Standard Time':'(UTC+08:00) Perth'," +
                                        "'North Korea Standard Time':'(UTC+08:30) Pyongyang'," +
                                        "'Aus Central W. Standard Time':'(UTC+08:45) Eucla'," +
                                        "'Korea Standard Time':'(UTC+09:00) Seoul'," +
                                        "'Tokyo Standard Time':'(UTC+09:00) Osaka, Sapporo, Tokyo'," +
                                        "'Transbaikal Standard Time':'(UTC+09:00) Chita'," +
                                        "'Yakutsk Standard Time':'(UTC+09:00) Yakutsk'," +
                                        "'AUS Central Standard Time':'(UTC+09:30) Darwin'," +
                                        "'Cen. Australia Standard Time':'(UTC+09:30) Adelaide'," +
                                        "'AUS Eastern Standard Time':'(UTC+10:00) Canberra, Melbourne, Sydney'," +
                                        "'E. Australia Standard Time':'(UTC+10:00) Brisbane'," +
                                        "'Tasmania Standard Time':'(UTC+10:00) Hobart'," +
                                        "'Vladivostok Standard Time':'(UTC+10:00) Vladivostok'," +
                                        "'West Pacific Standard Time':'(UTC+10:00) Guam, Port Moresby'," +
                                        "'Lord Howe Standard Time':'(UTC+10:30) Lord Howe Island'," +
                                        "'Bougainville Standard Time':'(UTC+11:00) Bougainville Island'," +
                                        "'Central Pacific Standard Time':'(UTC+11:00) Solomon Is., New Caledonia'," +
                                        "'Magadan Standard Time':'(UTC+11:00) Magadan'," +
                                        "'Norfolk Standard Time':'(UTC+11:00) Norfolk Island'," +
                                        "'Russia Time Zone 10':'(UTC+11:00) Chokurdakh'," +
                                        "'Sakhalin Standard Time':'(UTC+11:00) Sakhalin'," +
                                        "'Fiji Standard Time':'(UTC+12:00) Fiji'," +
                                        "'Kamchatka Standard Time':'(UTC+12:00) Petropavlovsk-Kamchatsky - Old'," +
                                        "'New Zealand Standard Time':'(UTC+12:00) Auckland, Wellington'," +
                                        "'Russia Time Zone 11':'(UTC+12:00) Anadyr, Petropavlovsk-Kamchatsky'," +
                                        "'UTC+12':'(UTC+12:00) Coordinated Universal Time+12'," +
                                        "'Chatham Islands Standard Time':'(UTC+12:45) Chatham Islands'," +
                                        "'Samoa Standard Time':'(UTC+13:00) Samoa'," +
                                        "'Tonga Standard Time':'(UTC+13:00) Nuku alofa'," +
                                        "'UTC+13':'(UTC+13:00) Coordinated Universal Time+13'," +
                                        "'Line Islands Standard Time':'(UTC+14:00) Kiritimati Island'}";
                Dictionary<string, string> mappingTimezones = JsonConvert.DeserializeObject<Dictionary<string, string>>(timezonesStr);


                List<TzMapper> mapperTimezones = new List<TzMapper>();

                foreach (var tmzId in mappingTimezones)
                {
                    // MapZones holds one entry for each Windows id and territory. FirstOrDefault
                    // takes the first of them, and a Windows id with no entry is skipped.
                    var timeZone = TzdbDateTimeZoneSource.Default.WindowsMapping.MapZones.FirstOrDefault(w => w.WindowsId == tmzId.Key);
                    if (timeZone != null)
                    {
                        TzMapper mapperTimezone = mapperTimezones.FirstOrDefault(f => f.WindowsId == timeZone.WindowsId);
                        if (mapperTimezone == null)
                        {
                            TzMapper newMapper = new TzMapper();
                            newMapper.WindowsId = timeZone.WindowsId;
                            // The HashSet removes duplicate ids before they become the list.
                            newMapper.MappedIanaIds = new HashSet<string>(timeZone.TzdbIds).ToList();
                            newMapper.DisplayName = tmzId.Value;
                            mapperTimezones.Add(newMapper);
                        }
                        else
                        {
                            // Reached only when a mapper for this Windows id already exists; ids
                            // are appended and then deduplicated.
                            mapperTimezone.MappedIanaIds.AddRange(timeZone.TzdbIds.ToList());
                            mapperTimezone.MappedIanaIds = mapperTimezone.MappedIanaIds.Distinct().ToList();
                        }

                    }
                }

                // Visits every id the provider lists, so each id that some CLDR entry contains
                // ends up in a mapper.
                foreach (string id in DateTimeZoneProviders.Tzdb.Ids)
                {
                    DateTimeZone zone = DateTimeZoneProviders.Tzdb.GetZoneOrNull(id);
                    if (zone != null)
                    {
                        var timeZone = TzdbDateTimeZoneSource.Default.WindowsMapping.MapZones.FirstOrDefault(w => w.TzdbIds.Contains(zone.Id));
                        if (timeZone != null)
                        {
                            // The label is empty unless the Windows id is in the labelled list; it
                            // forms part of the lookup key below.
                            string displayName = string.Empty;
                            if (mappingTimezones.ContainsKey(timeZone.WindowsId))
                            {
                                displayName = mappingTimezones[timeZone.WindowsId];
                            }
                            // Matching on both Windows id and label joins the first-pass mapper
                            // when the Windows id has a label. Otherwise it gives one
                            // empty-labelled mapper per Windows id.
                            TzMapper mapperTimezone = mapperTimezones.FirstOrDefault(f => f.WindowsId == timeZone.WindowsId && f.DisplayName == displayName);
                            if (mapperTimezone == null)
                            {
                                TzMapper newMapper = new TzMapper();
                                newMapper.WindowsId = timeZone.WindowsId;
                                // No deduplication here; each later merge into this mapper calls
                                // Distinct.
                                newMapper.MappedIanaIds = timeZone.TzdbIds.ToList();
                                newMapper.DisplayName = displayName;
                                mapperTimezones.Add(newMapper);
                            }
                            else
                            {
                                // The CLDR entry's whole id list is merged, not just the zone
                                // being visited, so every id of that entry arrives again; Distinct
                                // removes the repeats this causes.
                                mapperTimezone.MappedIanaIds.AddRange(timeZone.TzdbIds.ToList());
                                mapperTimezone.MappedIanaIds = mapperTimezone.MappedIanaIds.Distinct().ToList();
                            }
                        }
                    }
                }
                // Adding the canonical id of the first IANA id lets GetTimeZoneByIana find the
                // mapper by that canonical id, even when the CLDR entry lists only another id.
                foreach (TzMapper current in mapperTimezones)
                {
                    string firstIanaId = current.MappedIanaIds.FirstOrDefault();
                    if (TzdbDateTimeZoneSource.Default.CanonicalIdMap.ContainsKey(firstIanaId))
                    {
                        string validIana = TzdbDateTimeZoneSource.Default.CanonicalIdMap[firstIanaId];
                        if (!current.MappedIanaIds.Contains(validIana))
                        {
                            current.MappedIanaIds.Add(validIana);
                        }
                    }
                }
                // Assigned only after all three passes finish, so a reader sees either null or the
                // complete table.
                MappedTimezones = new ReadOnlyCollection<TzMapper>(mapperTimezones);

            }
            catch (Exception ex)
            {
                // Any failure is logged and MappedTimezones stays null, so the next call rebuilds
                // the table from scratch.
                Log.Error(ex);
            }




        }

        #endregion

        #region App Methods

        /// <summary>
        /// Source for the running timer loop; null once StopAppTimer has run.
        /// </summary>
        CancellationTokenSource taskTimerToken;
        public event EventHandler AppTimerEvent;

        /// <summary>
        /// Starts a loop on a thread-pool thread that raises AppTimerEvent with null sender and
        /// arguments. Handlers must move UI work to the main thread themselves. The method returns
        /// early while an uncancelled source exists, so repeated calls keep a single loop.
        /// Exceptions from handlers are swallowed, so a failing handler does not end the loop.
        /// </summary>
        public void StartAppTimer()
        {
            if (taskTimerToken != null && !taskTimerToken.IsCancellationRequested) return;

            // The token also goes to Task.Run, so a cancel that comes before the task starts means
            // the loop never runs.
            var timerToken = taskTimerToken = new CancellationTokenSource();

            Task.Run(async () =>
            {
                while (true)
                {
                    // The loop checks its own source, not the field, so a source made by a later
                    // StartAppTimer cannot keep a stopped loop running.
                    if (timerToken.IsCancellationRequested)
                    {
                        break;
                    }

                    try
                    {
                        if (AppTimerEvent != null) AppTimerEvent(null, null);
                    }
                    catch
                    {
                    }

                    // The delay follows each tick and handler time adds to it, so ticks are at
                    // least 100 ms apart.
                    await Task.Delay(100);
                }
            }, timerToken.Token);
        }

        /// <summary>
        /// Returns the view model's refresh task for the caller to await.
        /// </summary>
        public Task ReloadUserInfo()
        {
            return ViewModel.RefreshUserInfo();
        }

        /// <summary>
        /// Cancels the current loop and clears the field. Cancel itself signals the wait handle, so
        /// WaitOne returns at once and does not wait for the loop to end. The loop notices the
        /// cancellation at its next check, up to about 100 ms later, and may raise one more tick.
        /// Exceptions that token callbacks throw from Cancel are swallowed.
        /// </summary>
        public void StopAppTimer()
        {
            try
            {
                if (taskTimerToken != null)
                {
                    taskTimerToken.Cancel(true);
                    if (taskTimerToken.IsCancellationRequested)
                    {
                        taskTimerToken.Token.WaitHandle.WaitOne();
                    }
                }
            }
            catch
            {
            }

            // With the field null, the next StartAppTimer creates a new source and loop.
            taskTimerToken = null;
        }

        protected override void OnStart()
        {
        }

        /// <summary>
        /// Set by OnSleep, cleared by OnResume and Init, and exposed through IsSleep.
        /// </summary>
        private bool _isSleep = false;
        public bool IsSleep { get { return _isSleep; } }
        /// <summary>
        /// The platform calls this when the app goes to the background, and SignOut calls it too.
        /// All steps share one try, so an exception skips the remaining steps and is only logged.
        /// </summary>
        protected override void OnSleep()
        {
            try
            {
                _isSleep = true;
                ViewModel?.Sleep();
                SyncManager.Sleep();
                CacheApp.Cache.Sleep();

                // Only the top page is told; pages lower in the stack get nothing.
                if (CurrentPage is IResumePage)
                {
                    ((IResumePage)CurrentPage).OnSleep();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Mirrors OnSleep in the same order but has no try, so an exception here reaches the
        /// caller.
        /// </summary>
        protected override void OnResume()
        {
            _isSleep = false;
            if (ViewModel != null) ViewModel.Resume();
            SyncManager.Resume();
            CacheApp.Cache.Resume();

            if (CurrentPage is IResumePage)
            {
                ((IResumePage)CurrentPage).OnResume();
            }
        }
        #endregion

        /// <summary>
        /// Public wrapper that lets other classes raise change notifications for App's own
        /// properties.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// The getter gives null when the BindingContext is anything other than an
        /// AppMainViewModel.
        /// </summary>
        public AppMainViewModel ViewModel
        {
            get { return BindingContext as AppMainViewModel; }
            set { BindingContext = value; }
        }

        /// <summary>
        /// Compares the device-local offset at 00:00 UTC and at 13:00 UTC on the date's calendar
        /// day, ignoring its time of day and Kind; true means the two offsets are equal. Example: a
        /// zone at +01:00 all day gives -1 h for both differences and returns true. A zone that
        /// moves from +01:00 to +02:00 at 01:00 UTC gives -1 h and -2 h and returns false.
        /// </summary>
        public bool IsDailyTimeChangeDay(DateTime date)
        {
            DateTime afternoonUtc = new DateTime(date.Year, date.Month, date.Day, 13, 0, 0, DateTimeKind.Utc);
            DateTime afternoonLocal = TimeZoneInfo.ConvertTime(afternoonUtc, TimeZoneInfo.Local);

            DateTime midnightUtc = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, DateTimeKind.Utc);
            DateTime midnightLocal = TimeZoneInfo.ConvertTime(midnightUtc, TimeZoneInfo.Local);

            return (afternoonUtc - afternoonLocal) == (midnightUtc - midnightLocal);
        }

        /// <summary>
        /// Converts a UTC time to device local time. When the offsets at 00:00 and 13:00 UTC
        /// differ, it looks for the first whole UTC hour from 01:00 to 11:00 that has a new offset.
        /// The argument should carry DateTimeKind.Utc, because ConvertTime treats an Unspecified
        /// kind as local.
        /// </summary>
        public DateTime ConvertTime(DateTime eventUTCDate)
        {
            if (IsDailyTimeChangeDay(eventUTCDate)) return TimeZoneInfo.ConvertTime(eventUTCDate, TimeZoneInfo.Local);

            // Midnight UTC of the event's date is where the scan starts, and start holds the local
            // offset at that moment.
            DateTime utc = new DateTime(eventUTCDate.Year, eventUTCDate.Month, eventUTCDate.Day, 0, 0, 0, DateTimeKind.Utc);

            TimeSpan start = TimeZoneInfo.ConvertTime(utc, TimeZoneInfo.Local) - utc;
            for (int i = 1; i < 12; i++) // TIME CHANGE IS AT 11 STEP AT MAX
            {
                TimeSpan offset = TimeZoneInfo.ConvertTime(utc.AddHours(i), TimeZoneInfo.Local) - utc.AddHours(i);
                // Example: +01:00 at 00:00 and 01:00 UTC, then +02:00 from 02:00 UTC. Here i is 2
                // and hourBeforeChange is 01:00, so an event at 00:30 UTC becomes 01:30 through
                // start, and one at 01:30 UTC goes through ConvertTime.
                if (start != offset)
                {
                    DateTime hourBeforeChange = utc.AddHours(i - 1);
                    // Events earlier than the hour before the change keep the offset before it
                    // (start), and later ones go through ConvertTime. When i is 1, hourBeforeChange is
                    // midnight UTC, so no event of that date takes the first branch. Both give
                    // local time.
                    return eventUTCDate < hourBeforeChange ? DateTime.SpecifyKind(eventUTCDate.AddTicks(start.Ticks), DateTimeKind.Local) : TimeZoneInfo.ConvertTime(eventUTCDate, TimeZoneInfo.Local);
                }
            }

            // No offset change was found between 01:00 and 11:00 UTC, for example when the change
            // happens after 11:00, so the plain conversion is used.
            return TimeZoneInfo.ConvertTime(eventUTCDate, TimeZoneInfo.Local);
        }
    }
}
