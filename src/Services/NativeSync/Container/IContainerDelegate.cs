/*
 * Platform container callbacks: whether a delay is needed, deletion for a User, and availability.
 */
using QuabeRia.Apps.Common.Models;

namespace QuabeRia.Apps.Common.Services.NativeSync.Container
{
    public interface IContainerDelegate
    {
        bool IsDelayRequired();

        void DeleteCurrentContainer(Models.User user);

        bool IsContainerAvailable();
    }
}
