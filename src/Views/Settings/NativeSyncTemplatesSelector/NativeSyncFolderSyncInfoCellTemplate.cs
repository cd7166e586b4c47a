/*
 * Builds the list cell for one folder's sync entry: a folder icon on the left, then the folder
 * name and subtitle, then an area on the right that shows the last sync time, an awaiting-deletion
 * note or a spinner. Template assembles FolderInfoSection and SyncInfoSection side by side in a
 * new view tree for each cell. Every shown value comes from bindings against the cell's item:
 * FolderName, Subtitle, Status, LastSyncDate, IsSynced, IsAwaitingDelete and IsSyncing. The two
 * nested converters turn the status into an opacity and the sync date into short text.
 */
using System;
using System.Globalization;
using static QuabeRia.Apps.Common.Const;
using static QuabeRia.Apps.Common.Utils.FolderSyncInfo;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views.Settings.NativeSyncTemplatesSelector
{
    public class NativeSyncFolderSyncInfoCellTemplate : DataTemplate
    {
        /// <summary>
        /// Each call returns a new DataTemplate whose factory builds a separate view tree for every
        /// cell it creates, so no view is shared between rows.
        /// </summary>
        public static DataTemplate Template()
        {
            return new DataTemplate(() =>
            {
                // Root
                var _containerStack = new StackLayout
                {
                    Padding = new Thickness(15, 15, 15, 15),
                    BackgroundColor = Color.White,
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 10
                };
                // Folder Image
                var _folderImage = new Image
                {
                    Source = _Const.NATIVE_SYNC_FOLDER_ICON,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    // This imageis'nt translated by Xamarin. so for AR culture we need to invert.
                    FlowDirection = CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                    WidthRequest = 21
                };
                // Folder Info
                var _folderInfoStack = new ContentView
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };

                // Combine folder and sync info section.
                var _infoStack = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Padding = new Thickness(0, 3, 0, 0),
                    Spacing = 5
                };
                // Folder info is added first so it sits at the start of the row, and the sync
                // section, with its EndAndExpand option, is pushed to the far end.
                _infoStack.Children.Add(FolderInfoSection());
                _infoStack.Children.Add(SyncInfoSection());

                _folderInfoStack.Content = _infoStack;

                // Add to root.
                _containerStack.Children.Add(_folderImage);
                _containerStack.Children.Add(_folderInfoStack);

                // wrap root because of the need for tapped gesture.
                var container = new StackLayout();
                container.Children.Add(_containerStack);

                return new ViewCell { View = container };
            });
        }

        private class SyncTimeConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value is DateTime)
                {
                    // A DateTimeFormatInfo made with the parameterless constructor carries
                    // invariant-culture names, so month abbreviations stay English whatever the
                    // culture argument says, and only the AM/PM markers are overridden to lower
                    // case. For example, 14:05 on 3 March gives "02:05 pm 3 Mar".
                    var dtfi = new DateTimeFormatInfo();
                    dtfi.AMDesignator = "am";
                    dtfi.PMDesignator = "pm";
                    return ((DateTime)value).ToString("hh:mm tt d MMM", dtfi);
                }
                // Any other value, null included, throws, so the bound LastSyncDate has to yield a
                // DateTime whenever the cell is bound.
                throw new ArgumentException("Value should be a DateTime");
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        private class ElementsOpacityConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value is FolderSyncInfoStatus)
                {
                    var status = (FolderSyncInfoStatus)value;
                    // Only the enum's default (zero) value dims the element to 0.4, and every
                    // other status shows at full opacity. The conditional expression is typed
                    // double, so 1 comes back as 1.0.
                    return status == default(FolderSyncInfoStatus) ? 0.4 : 1;
                }
                throw new ArgumentException("Value should be a FolderSyncInfoStatus");
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

		/// <summary>
		/// Stacks the bound folder name above the smaller subtitle text, and both labels fade
		/// together because each binds its opacity to the same Status through
		/// ElementsOpacityConverter.
		/// </summary>
		private static View FolderInfoSection()
		{
			// Folder info root
			var folderInfoRoot = new ContentView
			{
				VerticalOptions = LayoutOptions.FillAndExpand
			};

            // Name and Path
            var folderInfoStack = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				HorizontalOptions = LayoutOptions.Start,
				VerticalOptions = LayoutOptions.FillAndExpand
			};

			// Folder Name
			var nameLabel = new Label
			{
				TextColor = _Const.LISTVIEW_TEXT_COLOR,
				HorizontalOptions = LayoutOptions.Start,
				VerticalOptions = LayoutOptions.Center,
				FontSize = _Const.LISTVIEW_FONT_SIZE
			};
			nameLabel.SetBinding(Label.TextProperty, "FolderName");
			nameLabel.SetBinding(Label.OpacityProperty, new Binding
			{
				Path = "Status",
				Converter = new ElementsOpacityConverter()
			});

			// Synced Path
			var pathLabel = new Label
			{
				TextColor = _Const.LISTVIEW_TEXT_COLOR,
				HorizontalOptions = LayoutOptions.Start,
				VerticalOptions = LayoutOptions.Center,
				FontSize = _Const.APP_SMALL_FONT_SIZE
			};
			pathLabel.SetBinding(Label.TextProperty, "Subtitle");
			pathLabel.SetBinding(Label.OpacityProperty, new Binding
			{
				Path = "Status",
				Converter = new ElementsOpacityConverter()
			});

			// add folder info views.
			folderInfoStack.Children.Add(nameLabel);
			folderInfoStack.Children.Add(pathLabel);

			// folder info root
			folderInfoRoot.Content = folderInfoStack;

			return folderInfoRoot;
		}

		/// <summary>
		/// Overlays three views in one AbsoluteLayout: the title-and-time stack and the spinner
		/// each fill the whole area, while the awaiting-deletion label is pinned to the bottom-left
		/// corner. Which of them appears depends on the item's IsSynced, IsAwaitingDelete and
		/// IsSyncing flags, and the root asks for at least 110 units of width.
		/// </summary>
		private static View SyncInfoSection()
		{
            // Sync Info root
            var syncInfoRoot = new ContentView
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                MinimumWidthRequest = 110
            };

            // An AbsoluteLayout lets these views share the same space instead of being laid out
            // one after another.
            var positionLayout = new AbsoluteLayout();

            // Last Sync layout.
            var syncInfoStack = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.Center
			};

			// Sync time info.
			var syncTitleLabel = new Label
			{
				Text = "Last sync At",
				TextColor = _Const.LISTVIEW_TEXT_COLOR,
				HorizontalOptions = LayoutOptions.EndAndExpand,
				VerticalOptions = LayoutOptions.Center,
				FontSize = _Const.APP_SMALL_FONT_SIZE,
				HorizontalTextAlignment = TextAlignment.End
			};
			// last sync info.
			var syncInfoLabel = new Label
			{
				TextColor = _Const.LISTVIEW_TEXT_COLOR,
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.Center,
				FontSize = _Const.APP_SMALL_FONT_SIZE,
				HorizontalTextAlignment = TextAlignment.End
			};
			// The text comes through SyncTimeConverter, which throws when LastSyncDate is not a
			// DateTime.
			syncInfoLabel.SetBinding(Label.TextProperty, "LastSyncDate", converter: new SyncTimeConverter());

			// Awaiting deletion info.
			var syncAwaitingDeleteLabel = new Label
			{
				TextColor = _Const.LISTVIEW_TEXT_COLOR,
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.EndAndExpand,
				FontSize = _Const.APP_SMALL_FONT_SIZE,
				HorizontalTextAlignment = TextAlignment.End,
				Text = "awaiting deletion..."
			};

			// Syncing progress indicator
			var indicator = new ActivityIndicator
			{
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.CenterAndExpand
			};

			// Combine Sync Title and last sync time section.
			syncInfoStack.Children.Add(syncTitleLabel);
			syncInfoStack.Children.Add(syncInfoLabel);

			// add Sync info views.
			positionLayout.Children.Add(syncInfoStack);
			positionLayout.Children.Add(syncAwaitingDeleteLabel);
			// Children added later are drawn over earlier ones, so the spinner lies on top of the
			// sync text when both are shown.
			positionLayout.Children.Add(indicator);

			// update Visibility
			syncTitleLabel.SetBinding(Label.IsVisibleProperty, "IsSynced");
			// The title and the time are hidden together by the same IsSynced flag. The spinner's
			// visibility and its animation both follow IsSyncing, so it stops running whenever it
			// is hidden.
			syncInfoLabel.SetBinding(Label.IsVisibleProperty, "IsSynced");
			syncAwaitingDeleteLabel.SetBinding(Label.IsVisibleProperty, "IsAwaitingDelete");
			indicator.SetBinding(ActivityIndicator.IsVisibleProperty, "IsSyncing");
			indicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsSyncing");

			// indicator position
			AbsoluteLayout.SetLayoutBounds(indicator, new Rectangle(0, 0, 1, 1));
			// With AbsoluteLayoutFlags.All, the bounds (0,0,1,1) are read as fractions of the
			// layout, so the view covers the entire area whatever that area's size.
			AbsoluteLayout.SetLayoutFlags(indicator, AbsoluteLayoutFlags.All);

			// Sync Info position
			AbsoluteLayout.SetLayoutBounds(syncInfoStack, new Rectangle(0, 0, 1, 1));
			AbsoluteLayout.SetLayoutFlags(syncInfoStack, AbsoluteLayoutFlags.All);

			// awaiting deletion position
			AbsoluteLayout.SetLayoutBounds(syncAwaitingDeleteLabel, new Rectangle(0, 1, 120, AbsoluteLayout.AutoSize));
			// PositionProportional makes only x=0 and y=1 fractional, which places the label at
			// the left and bottom edges. The width stays an absolute 120 units, and the height is
			// measured from the text.
			AbsoluteLayout.SetLayoutFlags(syncAwaitingDeleteLabel, AbsoluteLayoutFlags.PositionProportional);

			// sync view root
			syncInfoRoot.Content = positionLayout;

			return syncInfoRoot;
        }
    }
}
