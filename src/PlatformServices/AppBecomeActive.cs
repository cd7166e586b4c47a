/*
 * A parameterless void delegate for the app becoming active.
 */
namespace QuabeRia.Apps.Common.PlatformServices
{
    public delegate void AppBecomeActive();
}
