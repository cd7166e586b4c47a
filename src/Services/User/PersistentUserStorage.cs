/*
 * Keeps the current user as JSON in local storage under one key. An in-memory copy is filled by
 * GetUser on first read and replaced by SaveUser on each write.
 */
using QuabeRia.Apps.Common.PlatformServices;
using Newtonsoft.Json;
using System;

namespace QuabeRia.Apps.Common.Services.User
{
    public class PersistentUserStorage : IUserStorage, ICachedUserProvider
    {
        private readonly ILocalStorageService LocalStorageService;

        private Models.User CachedUser;

        public PersistentUserStorage(ILocalStorageService localStorageService)
        {
            LocalStorageService = localStorageService;
        }

        public void Clean()
        {
            CachedUser = null;
            LocalStorageService.SetValue(Const.CachedUserKey, null);
        }

        public Models.User GetUser()
        {
            if (CachedUser == null)
            {
                var userStr = LocalStorageService.GetValue(Const.CachedUserKey);
                // A missing or empty stored string yields null. A null result leaves the cache
                // empty, so storage is read again on the next call.
                var user = string.IsNullOrEmpty(userStr) ? null : JsonConvert.DeserializeObject<Models.User>(userStr);
                CachedUser = user;
                return user;
            }
            return CachedUser;
        }

        public void SaveUser(Models.User user)
        {
            CachedUser = user;
            var json = JsonConvert.SerializeObject(user);
            LocalStorageService.SetValue(Const.CachedUserKey, json);
        }

        public void UpdateCurrent(Func<Models.User, Models.User> updateFunc)
        {
            var currentUser = GetUser();
            // With no current user, the update function is not called and nothing is saved.
            // Otherwise its return value is saved as is, even if null.
            if (currentUser != null)
            {
                var user = updateFunc.Invoke(currentUser);
                SaveUser(user);
            }
        }
    }
}
