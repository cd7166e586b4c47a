using System;

namespace QuabeRia.Apps.Common.Services.User
{
    /// <summary>
    /// Adds saving, clearing and functional update to the cached user provider.
    /// </summary>
    public interface IUserStorage : ICachedUserProvider
    {
        void SaveUser(Models.User user);

        void Clean();

        /// <summary>
        /// The function receives the current User and returns the User to keep.
        /// </summary>
        void UpdateCurrent(Func<Models.User, Models.User> updateFunc);
    }
}
