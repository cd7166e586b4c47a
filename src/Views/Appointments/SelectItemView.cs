/*
 * Shows a title and the chosen field's title in one row, and tapping the row pushes a
 * SelectItemPage over the items. The page reports a pick through selectCommand, which stores it in
 * SelectedField and updates the value label. The page is handed the current SelectedField once the
 * push finishes.
 */
using System.Collections.Generic;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Pages.Contacts;
using QuabeRia.Apps.Common.ViewModel;
using QuabeRia.Apps.Common.Views.Base;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views.Appointments
{
    /// <summary>
    /// A titled row showing the chosen field; a tap opens SelectItemPage over the items.
    /// </summary>
    public class SelectItemView : ModelBoundContentView<BaseViewModel>
    {
        readonly Label _valueLabel;

        public SelectItemView(string title, List<DetailsField> items, DetailsField selected, bool isSortData)
        {
            // A fresh BaseViewModel gives the base class a non-null ViewModel for its lifecycle
            // calls.
            BindingContext = new BaseViewModel();
            SelectedField = selected;
            _valueLabel = new Label { Text = selected?.Title, VerticalOptions = LayoutOptions.Center };
            var row = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HeightRequest = Const._Const.LISTVIEW_ROW_HEIGHT,
                Children = { new Label { Text = title, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.FillAndExpand }, _valueLabel }
            };
            var selectCommand = new Command<DetailsField>(field =>
            {
                // A null pick keeps the earlier selection and label.
                if (field == null) return;
                SelectedField = field;
                _valueLabel.Text = field.Title;
            });
            row.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    // Null items become an empty list, so the page always gets a list.
                    var page = new SelectItemPage(title, items ?? new List<DetailsField>(), selectCommand, false, isSortData);
                    await CurrentApp.PushAsync(page);
                    page.SelectedField = SelectedField;
                })
            });
            Content = row;
        }

        public DetailsField SelectedField { get; private set; }
    }
}
