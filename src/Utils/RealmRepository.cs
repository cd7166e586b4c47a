/*
 * Opens Realm databases at a per-user path, which subclasses shape by overriding RepositoryKey and
 * IsCleanable. RealmInstance builds a configuration from PathToStorage and the shared schema
 * version on each call, so the cached user is looked up every time and a missing user raises
 * UserLoggedOutException. Cleanable repositories relay the app cache's clear event as
 * DidCleanRepositoryEvent.
 */
using System;
using Xamarin.Forms;
using Realms;
using QuabeRia.Apps.Common;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Services.User;
using QuabeRia.Apps.Common.PlatformServices;
using QuabeRia.Apps.Common.Cache;
using QuabeRia.Apps.Common.DI;

namespace QuabeRia.Apps.Common.Utils
{
	public class RealmRepository
	{
		public delegate void DidRemoveRepository(RealmRepository repo);
		public event DidRemoveRepository DidCleanRepositoryEvent;

		private readonly IFileStorageService FileStorageService;
		private readonly ICachedUserProvider UserStorage;

		protected virtual string RepositoryKey() {
			return null;
		}

		protected virtual bool IsCleanable {
			get { return false; }
		}

		public RealmRepository() 
		{
			FileStorageService = DIContainer.Shared.Resolve<IFileStorageService>();
			UserStorage = DIContainer.Shared.Resolve<ICachedUserProvider>();

			// IsCleanable is virtual and read inside the base constructor, so an override must not
			// depend on state set in a subclass constructor body.
			if (IsCleanable)
				SubscribeForCacheClearing();
		}

		private RealmConfiguration GetConfiguration()
		{
			var path = PathToStorage();
			var config = new RealmConfiguration(path);
			config.SchemaVersion = Config.RealmSchemaVersion;
			return config;
		}

		protected Realm RealmInstance() {
			var config = GetConfiguration();
			return Realm.GetInstance(config);
		}

		private void SubscribeForCacheClearing() {
			CacheApp.Cache.ClearCachedEvent += (sender, e) => {
				DidCleanRepositoryEvent?.Invoke(this);
			};
		}

		protected virtual string PathToStorage() {
			User user = UserStorage.GetUser();
			if (user == null) {
				throw new UserLoggedOutException();
			}
			if (!String.IsNullOrEmpty (RepositoryKey())) {
				
				// Example with key "K": cleanable gives folder "<user dir>/K" and file "<user
				// dir>/K/<AzureId>.realm"; not cleanable uses "K" as both folder and path.
				var path = IsCleanable ? String.Format("{0}/{1}", UtilsCommon.GetUserDirectoryPath(), RepositoryKey()) : RepositoryKey(); 
				FileStorageService.CreateFolderWithNameIfNeeded(path);
				return IsCleanable ? String.Format("{0}/{1}.realm", path, user.AzureId) : path; 
			} else
				return String.Format("{0}.realm", user.AzureId);
		}
	}
}
