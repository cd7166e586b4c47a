/*
 * Shows one contact-details field row, and the constructor argument picks its input: a single-line
 * entry, a multi-line editor, a date picker shown through a label, or read-only text that opens a
 * full-screen notes page on tap. ValueField is the shared state. Every input writes into it from
 * its change handler or callback, and OnPropertyChanged pushes it back to whichever control is
 * visible, with dates reformatted. SetEnabled gates the tap handlers through a flag as well as
 * disabling the text inputs.
 */
using static QuabeRia.Apps.Common.Const;
using QuabeRia.Apps.Common.Models.Enums;
using QuabeRia.Apps.Common.Pages.Contacts;
using QuabeRia.Apps.Common.Pages.Interfaces;
using QuabeRia.Apps.Common.Views.Base;
using QuabeRia.Apps.Common.ViewModel;
using QuabeRia.Apps.Common.Views.Controls;
using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuabeRia.Apps.Common.Views.Contacts
{
	public partial class DetailsFieldEditView : DetailsFieldEditViewXaml, IEnabledControl
	{
		public static readonly BindableProperty TitleFieldProperty = BindableProperty.Create(nameof(TitleField), typeof(string), typeof(EditContactDataFieldView),
			string.Empty, BindingMode.TwoWay);
		public string TitleField
		{
			get => (string)GetValue(TitleFieldProperty);
			set => SetValue(TitleFieldProperty, value);
		}

		public static readonly BindableProperty ValueFieldProperty = BindableProperty.Create(nameof(ValueField), typeof(string), typeof(EditContactDataFieldView),
			string.Empty, BindingMode.TwoWay);
		public string ValueField
		{
			get => (string)GetValue(ValueFieldProperty);
			set => SetValue(ValueFieldProperty, value);
		}
		public string NameField { get; set; }

		/// <summary>
		/// Raised with null event args, and only when the remove image or its panel is tapped while
		/// the row is enabled.
		/// </summary>
		public event EventHandler RemoveClicked = null;

		private DetailsFieldElem _detailsFieldElem = DetailsFieldElem.Entry;
		/// <summary>
		/// Cleared by SetEnabled. Every tap handler here returns early while it is false, because
		/// disabling the entry and editor does not stop taps on the containers.
		/// </summary>
		private bool _isEnabledCtrl = true;
		private string _dateFormat = DATE_FORMAT;

		public DetailsFieldEditView(DetailsFieldElem detailsFieldElem = DetailsFieldElem.Entry)
		{
			InitializeComponent();

			_detailsFieldElem = detailsFieldElem;

			// One recognizer serves both the image and its surrounding panel, so a tap on either
			// raises RemoveClicked.
			var tapRemoveGR = new TapGestureRecognizer()
			{
				Command = new Command(() =>
				{
					if (!_isEnabledCtrl)
						return;

					RemoveClicked?.Invoke(this, null);
				})
			};

			removeImg.GestureRecognizers.Add(tapRemoveGR);
			removeImgPanel.GestureRecognizers.Add(tapRemoveGR);

			datePicker.DateSelected += DatePicker_DateSelected;
			datePicker.Format = _dateFormat;
			datePicker.MinimumDate = new DateTime(1940, 1, 1);
			datePicker.MaximumDate = new DateTime(2050, 1, 1);

			datePickerCtnr.GestureRecognizers.Add(
				new TapGestureRecognizer()
				{
					Command = new Command(() =>
					{
						if (!_isEnabledCtrl)
							return;

						// Seeds the picker with the date the label shows so it opens there. An
						// exact invariant-culture parse comes first, then a culture-dependent
						// parse as fallback, since the label's separators were replaced by slashes
						// and may no longer match the format. If both fail, the picker keeps its
						// previous date.
						if (DateTime.TryParseExact(dateLabel.Text, _dateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dateTime) ||
							DateTime.TryParse(dateLabel.Text, out dateTime))
						{
							datePicker.Date = dateTime;
						}

						// Focus is posted to the main thread rather than called inline inside the
						// tap command.
						Device.BeginInvokeOnMainThread(new Action(() =>
						{
							datePicker.Focus();
						}));
					})
				}
			);

			viewCtnr.GestureRecognizers.Add(
				new TapGestureRecognizer()
				{
					Command = new Command(async () =>
					{
						if (!_isEnabledCtrl)
							return;

						// открываем страницу редактирования заметок в режиме полноэкранного редактора
						Command<string> doneCommand = new Command<string>((string value) =>
						{
							if (value != null)
							{
								ValueField = value;
							}
						});
						NotesEditPage notesEditPage = new NotesEditPage(ValueField, doneCommand);
						await CurrentApp.PushAsync(notesEditPage);
					})
				}
			);

			valueView.Font = Font.SystemFontOfSize(
				_Const.EDIT_CONTACT_VALUE_FONT_SIZE,
				_Const.EDIT_CONTACT_VALUE_FONT_ATTRIBUTES);

			valueEntry.TextChanged += ValueEntry_TextChanged;
			valueEditor.TextChanged += ValueEditor_TextChanged;

			// Default height for every mode; only the editor mode overrides it below.
			mainLayout.HeightRequest = _Const.EDIT_CONTACT_FIELD_EDIT_VIEW_HEIGHT;

			if (_detailsFieldElem == DetailsFieldElem.Date)
			{
				datePickerCtnr.IsVisible = true;
			}
			else if (_detailsFieldElem == DetailsFieldElem.Editor)
			{
				editorCtnr.IsVisible = true;

				mainLayout.HeightRequest = _Const.EDIT_CONTACT_FIELD_EDITOR_VIEW_HEIGHT;

				valueEditor.HeightRequest = _Const.EDIT_CONTACT_FIELD_EDITOR_VIEW_HEIGHT - 2;
				labelCtrl.VerticalOptions = LayoutOptions.Start;
				// The label and the remove image are pinned to the top with a top margin of 10, so
				// they line up with the editor's first line instead of its vertical middle.
				labelCtrl.Margin = new Thickness(
					labelCtrl.Margin.Left,
					10, // выравнивание по верхнему краю
					labelCtrl.Margin.Right,
					labelCtrl.Margin.Bottom);

				removeImg.VerticalOptions = LayoutOptions.StartAndExpand;
				// Thickness is a struct, so this edits a copy and the shared constant is not
				// changed for other rows.
				var removeImgMargin = _Const.EDIT_CONTACT_SECTION_MARGIN;
				removeImgMargin.Top = 10;
				removeImg.Margin = removeImgMargin;
			}
			else if (_detailsFieldElem == DetailsFieldElem.View)
			{
				viewCtnr.IsVisible = true;
			}
			else
			{
				entryCtnr.IsVisible = true;
			}
		}

		/// <summary>
		/// Last date taken from the picker, compared by day only. A repeated DateSelected for the
		/// same day returns early, so ValueField is not rewritten.
		/// </summary>
		private DateTime _lastSelectedDate = new DateTime();
		private void DatePicker_DateSelected(object sender, DateChangedEventArgs e)
		{
			if (_lastSelectedDate == datePicker.Date.Date)
				return;

			_lastSelectedDate = datePicker.Date.Date;

			// Dots and dashes in the formatted date become slashes. OnPropertyChanged applies the
			// same replacement, so the label always shows one separator style.
			string value = datePicker.Date.Date.ToString(_dateFormat).Replace(".", "/").Replace("-", "/");
			dateLabel.Text = value;
			ValueField = value;
		}

		private void ValueEntry_TextChanged(object sender, TextChangedEventArgs e)
		{
			ValueField = valueEntry.Text;
		}

		private void ValueEditor_TextChanged(object sender, TextChangedEventArgs e)
		{
			ValueField = valueEditor.Text;
		}

		/// <summary>
		/// Reads and writes only the single-line entry's keyboard; the editor, date and view modes
		/// are unaffected.
		/// </summary>
		public Keyboard Keyboard
		{
			get => valueEntry.Keyboard;
			set => valueEntry.Keyboard = value;
		}

		protected override void OnPropertyChanged(string propertyName)
		{
			base.OnPropertyChanged(propertyName);

			// nameof gives only the member name, so this matches this view's own ValueField.
			// Writing back the text that the entry or editor just raised sets an equal value,
			// which a bindable property ignores, so the update does not loop.
			if (propertyName == nameof(EditContactDataFieldView.ValueField))
			{
				if (_detailsFieldElem == DetailsFieldElem.Date)
				{
					// An empty value shows today's date in the label without writing it to
					// ValueField. A value that fails both parses leaves the label's previous text
					// in place.
					DateTime dateTime = new DateTime();
					bool parsed = false;
					if (!String.IsNullOrEmpty(ValueField))
						parsed = DateTime.TryParseExact(ValueField, _dateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime) ||
							DateTime.TryParse(ValueField, out dateTime);
					else
						dateTime = DateTime.Now;

					if (parsed || String.IsNullOrEmpty(ValueField))
					{
						dateLabel.Text = dateTime.ToString(_dateFormat).Replace(".", "/").Replace("-", "/");
					}
				}
				else if (_detailsFieldElem == DetailsFieldElem.Editor)
				{
					// Null is turned into an empty string before it reaches the control.
					valueEditor.Text =
						!String.IsNullOrEmpty(ValueField) ? ValueField : String.Empty;
				}
				else if (_detailsFieldElem == DetailsFieldElem.View)
				{
					valueView.Text =
						!String.IsNullOrEmpty(ValueField) ? ValueField : String.Empty;
				}
				else
				{
					valueEntry.Text =
						!String.IsNullOrEmpty(ValueField) ? ValueField : String.Empty;
				}
			}
			else if (propertyName == nameof(EditContactDataFieldView.TitleField))
			{
				titleLabel.Text = TitleField;
			}
		}

		/// <summary>
		/// Устанавливает фокус на контроле ввода
		/// </summary>
		public void SetFocus()
		{
			// Date mode posts focus to the main thread, as the tap handler does; the other modes
			// focus their control directly.
			if (_detailsFieldElem == DetailsFieldElem.Date)
			{
				Device.BeginInvokeOnMainThread(new Action(() =>
				{
					datePicker.Focus();
				}));
			}
			else if (_detailsFieldElem == DetailsFieldElem.Editor)
			{
				valueEditor.Focus();
			}
			else if (_detailsFieldElem == DetailsFieldElem.View)
			{
				valueView.Focus();
			}
			else
			{
				valueEntry.Focus();
			}
		}

		/// <summary>
		/// No control is disabled for the date and view modes; they are blocked only by the flag
		/// their tap handlers check.
		/// </summary>
		public void SetEnabled(bool isEnabled)
		{
			_isEnabledCtrl = isEnabled;
			valueEntry.IsEnabled = isEnabled;
			valueEditor.IsEnabled = isEnabled;
		}
	}

	/// <summary>
	/// A non-generic base that closes ModelBoundContentView over BaseViewModel for the partial
	/// class above.
	/// </summary>
	public abstract class DetailsFieldEditViewXaml : ModelBoundContentView<BaseViewModel> { }
}
