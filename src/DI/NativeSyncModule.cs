/*
 * Registers the native sync services in the Autofac container so that consumers resolve them
 * through interfaces.
 */
using Autofac;
using QuabeRia.Apps.Common.Http.Services;
using QuabeRia.Apps.Common.Services.NativeSync;
using QuabeRia.Apps.Common.Services.NativeSync.Diff;
using QuabeRia.Apps.Common.Services.NativeSync.Photo;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.ViewModel;
using QuabeRia.Apps.Common.Views.Settings;

namespace QuabeRia.Apps.Common.DI
{
    public class NativeSyncModule : Autofac.Module
    {
        public NativeSyncModule()
        {
        }

        protected override void Load(Autofac.ContainerBuilder builder)
        {
            builder.Register(c =>
            {
                return ServiceFactory.CreateNativeSyncService();
            }).As<INativeSyncService>();

            // Each interface resolves to whatever NativeSyncInfoRepository.Shared returns at
            // resolve time, so these storages share one object as long as Shared does.
            builder.Register(c => NativeSyncInfoRepository.Shared).As<IDiffContactFolderStorage>();
            builder.Register(c => NativeSyncInfoRepository.Shared).As<IItemMapsStorage>();
            builder.Register(c => NativeSyncInfoRepository.Shared).As<IFolderCache>();
            builder.Register(c => NativeSyncInfoRepository.Shared).As<IFolderSyncInfoStorage>();
            builder.Register(c => NativeSyncInfoRepository.Shared).AsSelf();

            // No lifetime is given, so Autofac creates a new repository for each resolve.
            builder.RegisterType<RealDiffFolderRepository>().As<IDiffFolderRepository>();

            builder.RegisterType<PhotoService>().AsSelf();

            // SingleInstance caches the first result, so the sync service and item map storage are
            // bound once.
            builder.Register(c =>
            {
                return ItemMapManager.GetInstance(c.Resolve<INativeSyncService>(), c.Resolve<IItemMapsStorage>());
            }).As<ItemMapManager>().SingleInstance();

            builder.RegisterType<NativeSyncFlow>().AsSelf().SingleInstance();

            builder.RegisterType<NativeSyncAppDelegate>().AsSelf().SingleInstance();

            // The settings page and its view model are built fresh on each resolve.
            builder.RegisterType<NativeSyncSettingsPageViewModel>().AsSelf();
            builder.RegisterType<NativeSyncSettingsPage>().AsSelf();

            base.Load(builder);
        }
    }
}
