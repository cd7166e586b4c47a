// Stand-in for the platform head's registrations: the Autofac platform module and the
// DependencyService implementations.
using Autofac;
using QuabeRia.Apps.Common.PlatformServices;
using QuabeRia.Apps.Common.Services.NativeSync;
using QuabeRia.Apps.Common.Services.NativeSync.Container;
using QuabeRia.Apps.Common.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace QuabeRia.Phone
{
    public class PlatformModule : Autofac.Module
    {
        private readonly string _dataFolder;

        public PlatformModule(string dataFolder)
        {
            _dataFolder = dataFolder;
        }

        public AddressBook AddressBook { get; } = new AddressBook();

        protected override void Load(ContainerBuilder builder)
        {
            builder.Register(c => new LocalStorageService(_dataFolder)).As<ILocalStorageService>().SingleInstance();
            builder.Register(c => Program.Files).As<IFileStorageService>().SingleInstance();
            builder.RegisterType<DeviceHardwareService>().As<IDeviceHardwareService>().SingleInstance();
            builder.RegisterType<HttpServiceBuilder>().As<IHTTPServiceBuilder>().SingleInstance();
            builder.RegisterType<LogService>().As<ILogService>().SingleInstance();
            // One in-memory AddressBook serves both interfaces and, through AsSelf, the console's
            // contacts and try commands, so changes made through any of them are seen by the
            // others.
            builder.RegisterInstance(AddressBook).As<IDeviceContactsService>().As<IContainerDelegate>().AsSelf();
            builder.RegisterType<PeriodicScheduler>().As<IPeriodicScheduler>().SingleInstance();
            builder.RegisterType<NativeSyncController>().As<INativeSyncController>().SingleInstance();
        }

        public static void RegisterDependencyServices()
        {
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResourcesProvider());
            DependencyService.RegisterSingleton<IUtilsPlatformService>(new UtilsPlatformService());
            DependencyService.RegisterSingleton<IPicturePickerService>(new PicturePickerService(Program.Files));
            DependencyService.RegisterSingleton<IPushRegistrator>(new PushRegistrator());
            DependencyService.RegisterSingleton<IShareService>(new ShareService());
            DependencyService.RegisterSingleton<IMobileAnalytics>(new MobileAnalytics());
            DependencyService.RegisterSingleton<ISettingsHelper>(new SettingsHelper());
            DependencyService.RegisterSingleton<IBackgroundExecutor>(new BackgroundExecutor());
        }
    }
}
