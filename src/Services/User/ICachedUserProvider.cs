using QuabeRia.Apps.Common.Models;

namespace QuabeRia.Apps.Common.Services.User
{
    /// <summary>
    /// Returns the cached User model.
    /// </summary>
    public interface ICachedUserProvider
    {
        Models.User GetUser();
    }
}
