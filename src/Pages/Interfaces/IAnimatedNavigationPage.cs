/*
 * A read-only flag that a page exposes to say whether its navigation is animated.
 */
namespace QuabeRia.Apps.Common.Pages.Interfaces
{
    public interface IAnimatedNavigationPage
    {
        bool IsAnimatedNavigation { get; }
    }
}
