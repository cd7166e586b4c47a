/*
 * Builds the account cell used for the template selector's ContainerInfoCell. It is a white,
 * padded horizontal row with a fixed "Account" caption on the left and the bound name on the
 * right.
 */
using Xamarin.Forms;
using static QuabeRia.Apps.Common.Const;
using QuabeRia.Apps.Common.Utils;

namespace QuabeRia.Apps.Common.Views.Settings.NativeSyncTemplatesSelector
{
    public class NativeSyncContainerInfoCellTemplate : DataTemplate
    {
        /// <summary>
        /// Each call returns a new plain DataTemplate whose factory builds a fresh cell for every
        /// row.
        /// </summary>
        public static DataTemplate Template()
        {
            return new DataTemplate(() =>
            {
                // EndAndExpand pushes the name to the right edge, opposite the caption.
                var nameLabel = new Label { TextColor=_Const.LISTVIEW_TEXT_COLOR, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.EndAndExpand };
                // The binding path is the text "Name", resolved against each cell's binding
                // context.
                nameLabel.SetBinding(Label.TextProperty, nameof(Container.Name));

                return new ViewCell
                {
                    View = new StackLayout {
                        Padding = new Thickness(15),
                        BackgroundColor = Color.White,
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Children = {
                            new Label { Text = "Account", TextColor=_Const.LISTVIEW_TEXT_COLOR,                                VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.StartAndExpand},
                            nameLabel
                    }
                    }
                };
            });
        }
    }
}
