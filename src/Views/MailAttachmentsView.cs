/*
 * Lays out mail attachments as tappable tiles in a two-column grid and reports taps through an
 * event. Assigning the Attachments property fires the static change callback, which rebuilds the
 * grid from scratch, one pair of attachments per row.
 */
using System.Collections.Generic;
using QuabeRia.Apps.Common.Pages.MailDetails;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.ViewModel.MailDetails;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views
{
    public class MailAttachmentsView : ContentView
    {
        /// <summary>
        /// The grid is rebuilt only when a new list is assigned; adding to or removing from the
        /// current list in place raises no change callback.
        /// </summary>
        public static readonly BindableProperty AttachmentsProperty =
            BindableProperty.Create(nameof(Attachments), typeof(List<MailAttachmentPresentationModel>), typeof(MailAttachmentsView), new List<MailAttachmentPresentationModel>(), propertyChanged: OnPropertyChanged,  defaultBindingMode: BindingMode.OneWay);

        public List<MailAttachmentPresentationModel> Attachments {
            get => (List<MailAttachmentPresentationModel>)GetValue(AttachmentsProperty);
            set => SetValue(AttachmentsProperty, value);
        }
        
        Grid grid;
        public event DidTapOnAttachment AttachmentSelected;

        public MailAttachmentsView()
        {
            grid = new Grid() { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Start, ColumnDefinitions = { new ColumnDefinition() { Width= new GridLength(1, GridUnitType.Star) }, new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) } }, RowSpacing = 14, ColumnSpacing = 14};
            Content = grid;
            
        }

        void Configure()
        {
            // Clearing first keeps a rebuild from stacking new tiles on top of the old ones.
            grid.Children.Clear();

            // Each pair becomes a row and the position inside the pair becomes the column, so five
            // attachments fill rows 0 and 1 and leave one tile in column 0 of row 2.
            var batches = Attachments.Batch(2);

            batches.Each((batch, rowIndex) => 
                batch.Each((attachment, columnIndex) =>  {
                var attachmentView = new MailAttachmentView() { BindingContext = attachment };
                // Raises AttachmentSelected with the tapped tile and its model; with no
                // subscribers the tap does nothing.
                var tapGestureRecognizer = new TapGestureRecognizer { Command = new Command(() => AttachmentSelected?.Invoke(attachmentView, attachment)), CommandParameter = attachment };
                attachmentView.GestureRecognizers.Add(tapGestureRecognizer);
                grid.Children.Add(attachmentView, columnIndex, rowIndex);
            }));
        }

        static void OnPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if(bindable is MailAttachmentsView attachmentsView) {
                attachmentsView.Configure();
            }
        }
    }
}
