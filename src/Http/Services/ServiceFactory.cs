/*
 * Creates a new service object on every call. The public folders, about and contacts services
 * receive App.CurrentApp.AccessToken as it stands at that moment; the others take no arguments.
 */
using QuabeRia.Apps.Common.Http.Services.Soltenor;

namespace QuabeRia.Apps.Common.Http.Services
{
	public static class ServiceFactory
	{
		/// <summary>
		/// Empty; no static state is set up.
		/// </summary>
		static ServiceFactory()
		{

		}

		public static IPublicFoldersService CreatePublicFoldersService()
		{
			return new PublicFoldersService(App.CurrentApp.AccessToken);
		}

		public static IMeService CreateMeService()
		{
			return new MeService();
		}

		public static IApptsService CreateApptsService()
		{
			return new ApptsService();
		}

		public static IAboutService CreateAboutService()
		{
			return new AboutService(App.CurrentApp.AccessToken);
		}

		public static IMailService CreateMailService()
		{
			return new MailService();
		}

		public static IContactsService CreateContactService()
		{
			return new ContactsService(App.CurrentApp.AccessToken);
		}

		public static INativeSyncService CreateNativeSyncService()
		{
			return new NativeSyncService();
		}
	}
}
