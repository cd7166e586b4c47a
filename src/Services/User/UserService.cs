/*
 * Fetches the signed-in user through the injected Me service and saves it to user storage. It also
 * returns the native sync folder list from a service that ServiceFactory creates when the object
 * is constructed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Http.Services;
using Newtonsoft.Json;

namespace QuabeRia.Apps.Common.Services.User
{
    public class UserService
    {
        private readonly IMeService HttpMeService;
        private readonly IUserStorage UserStorage;
        private readonly INativeSyncService HttpNativeSyncService = ServiceFactory.CreateNativeSyncService();

        public UserService(IMeService httpMeService, IUserStorage userStorage)
        {
            HttpMeService = httpMeService;
            UserStorage = userStorage;
        }

        public async Task<Models.User> LoadUserAndStore()
        {
            try
            {
                // Any exception from the request or from saving is caught, so the caller gets null
                // instead of an exception.
                var user = await HttpMeService.Me(System.Threading.CancellationToken.None).ConfigureAwait(false);
                UserStorage.SaveUser(user);
                return user;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The folders chosen for native sync (GET nativesync/getfolders); failures propagate.
        /// </summary>
        public Task<IReadOnlyList<Models.Folder>> FetchFoldersList()
        {
            // CancellationToken.None means the caller cannot cancel this request.
            return HttpNativeSyncService.GetFolders(CancellationToken.None);
        }
    }
}
