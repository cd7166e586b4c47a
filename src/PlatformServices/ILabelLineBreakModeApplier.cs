/*
 * Applies a LineBreakMode to a Xamarin.Forms Label through platform code.
 */
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.PlatformServices
{
    public interface ILabelLineBreakModeApplier
    {
        void Apply(Label label, LineBreakMode lineBreakMode);
    }
}
