/*
 * Label whose font size starts at the platform's micro named size.
 */
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views.Controls
{
    public class SmallLabel: Label
    {
        public SmallLabel()
        {
            FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label));
        }
    }
}
