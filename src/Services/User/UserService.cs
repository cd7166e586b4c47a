using System;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Http.Services;
using Newtonsoft.Json;

namespace QuabeRia.Apps.Common.Services.User
{
    public class UserService
    {
        private readonly IMeService HttpMeService;
        private readonly IUserStorage UserStorage;

        public UserService(IMeService httpMeService, IUserStorage userStorage)
        {
            HttpMeService = httpMeService;
            UserStorage = userStorage;
        }

        /// <summary>
        /// Returns null on any failure and leaves the stored user unchanged. The user is stored
        /// only when Me() succeeds.
        /// </summary>
        public async Task<Models.User> LoadUserAndStore()
        {
            try
            {
                var user = await HttpMeService.Me(System.Threading.CancellationToken.None).ConfigureAwait(false);
                UserStorage.SaveUser(user);
                return user;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
