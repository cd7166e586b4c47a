/*
 * Builds the application's Autofac container and hands out services from it. Init stores a
 * platform-specific module in a static field. The container is created lazily on the first
 * Resolve, or on the first Value read of a LazyResolve result, so Init has to run before then, and
 * a later Init no longer changes the built container. Registration combines the platform module,
 * NativeSyncModule and the native-sync and cache overrides, then wires user, token, about,
 * appointment, calendar-preference and settings services, many of them built through
 * ServiceFactory or the static CacheApp.Cache.
 */
using Autofac;
using QuabeRia.Apps.Common.Cache;
using QuabeRia.Apps.Common.Http.Services;
using QuabeRia.Apps.Common.Services.About;
using QuabeRia.Apps.Common.Services.Appointments;
using QuabeRia.Apps.Common.Services.User;
using QuabeRia.Apps.Common.UseCases;
using QuabeRia.Apps.Common.UseCases.Calendar;
using QuabeRia.Apps.Common.ViewModel;
using System;

namespace QuabeRia.Apps.Common.DI
{
    /// <summary>
    /// Registered after NativeSyncModule. Under Autofac's rule that the last registration of a
    /// service is its default, these two registrations are the ones resolved for INativeSyncService
    /// and ICacheProvider wherever NativeSyncModule also registers them.
    /// </summary>
    class NativeSyncOverridesModule: Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder
                .Register(c => ServiceFactory.CreateNativeSyncService())
                .As<INativeSyncService>()
                .SingleInstance();

            // One CacheComposite instance serves both as itself and as ICacheProvider. Its
            // CacheApp comes from the registration below that returns CacheApp.Cache.
            builder
                .Register(c => new CacheComposite(c.Resolve<CacheApp>(), c.Resolve<Http.Services.Soltenor.CacheService>()))
                .AsSelf()
                .As<ICacheProvider>()
                .SingleInstance();
        }
    }

    public class DIContainer
    {
        /// <summary>
        /// Starts with no platform module, so resolving before Init makes CreateContainer throw.
        /// </summary>
        public static DIContainer Shared { get; private set; } = new DIContainer(null);

        private static readonly Lazy<IContainer> ContainerHolder = new Lazy<IContainer>(CreateContainer);
        
        private static Autofac.Core.IModule PlatformModule;

        private DIContainer(Autofac.Core.IModule platformModule)
        {
            // Writes the static field, so the most recently constructed instance decides the
            // module that the shared container is built with.
            PlatformModule = platformModule;
        }

        public static void Init(Autofac.Core.IModule platformModule)
        {
            Shared = new DIContainer(platformModule);
        }

        private static IContainer CreateContainer()
        {
            var builder = new ContainerBuilder();

            // This factory runs inside a default Lazy, which keeps a thrown exception. A Resolve
            // before Init therefore leaves every later Resolve failing as well.
            if (PlatformModule == null) {
                throw new Exception("DIContainer is not initialized");
            }

            builder.RegisterModule(PlatformModule);
            builder.RegisterModule<NativeSyncModule>();
            builder.RegisterModule<NativeSyncOverridesModule>();

            builder.RegisterType<PersistentUserStorage>().As<IUserStorage>().SingleInstance();

            builder.RegisterType<PersistenTokenStorage>().As<ITokenStorage>().SingleInstance();
            // Not a singleton itself, but each resolution returns the single ITokenStorage
            // instance, so token reads and writes share one object.
            builder.Register(c => c.Resolve<ITokenStorage>()).As<ITokenProvider>();

            // Forwards to the single IUserStorage instance in the same way.
            builder.Register(c => c.Resolve<IUserStorage>()).As<ICachedUserProvider>();

            builder.Register(c => new SoltenorAboutRepository(ServiceFactory.CreateAboutService())).As<IAboutRepository>().SingleInstance();
            builder.Register(
                c => new UserService(ServiceFactory.CreateMeService(),
                                     c.Resolve<IUserStorage>())).AsSelf().SingleInstance();

            builder.Register(c => CacheApp.Cache).AsSelf();
            // Per-dependency: every resolution creates a new SyncManager with a freshly created
            // appointments service, while AppointmentRepo below keeps one instance.
            builder.Register(
                c => new SyncManager(CacheApp.Cache, ServiceFactory.CreateApptsService()))
                    .AsSelf();

            builder.Register(
                c => new AppointmentRepo(
                    ServiceFactory.CreateApptsService(),
                    CacheApp.Cache))
                .AsSelf()
                .SingleInstance();

            // Month view is the default preference handed to the storage.
            builder.Register(c => new SimpleGeneralCalendarViewPreferenceStorage(c.Resolve<ICachedUserProvider>(),
                Models.Appointments.CalendarViewMode.MonthView))
                .As<IGeneralCalendarViewPreferenceStorage>()
                .SingleInstance();

            builder.RegisterType<SyncAppointmenrFolderUseCase>().AsSelf();
            builder.RegisterType<FetchCalendarViewModeUseCase>().AsSelf();
            builder.RegisterType<UpdateCalendarViewModeUseCase>().AsSelf();

            builder.RegisterType<SettingsViewModel>().AsSelf();

            return builder.Build();
        }

        public T Resolve<T>()
        {
            return ContainerHolder.Value.Resolve<T>();
        }

        public Lazy<T> LazyResolve<T>()
        {
            // Neither the container build nor the resolution happens until the returned Lazy's
            // Value is first read.
            return new Lazy<T>(() => ContainerHolder.Value.Resolve<T>());
        }
    }
}
