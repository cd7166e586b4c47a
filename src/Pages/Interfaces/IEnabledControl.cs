/*
 * One method that switches a control between enabled and disabled.
 */
namespace QuabeRia.Apps.Common.Pages.Interfaces
{
    public interface IEnabledControl
    {
        void SetEnabled(bool isEnabled);
    }
}
