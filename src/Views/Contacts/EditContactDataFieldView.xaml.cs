/*
 * Shows one contact-data field row that edits its value either as free text in an entry or, when
 * IsSelectable is true, by picking from AvailableFields on a separate selection page. ValueField
 * is the shared state: entry text changes and the selection command both write it, and
 * OnPropertyChanged copies it into the entry and the label.
 */
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Pages.Contacts;
using QuabeRia.Apps.Common.Pages.Interfaces;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.Views.Base;
using QuabeRia.Apps.Common.ViewModel;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuabeRia.Apps.Common.Views.Contacts
{
	public partial class EditContactDataFieldView : EditContactDataFieldViewXaml, IEnabledControl
	{
		public static readonly BindableProperty TitleFieldProperty = BindableProperty.Create(nameof(TitleField), typeof(string), typeof(EditContactDataFieldView),
			string.Empty, BindingMode.TwoWay);
		public static readonly BindableProperty ValueFieldProperty = BindableProperty.Create(nameof(ValueField), typeof(string), typeof(EditContactDataFieldView),
			string.Empty, BindingMode.TwoWay);
		public static readonly BindableProperty IsSelectableProperty = BindableProperty.Create(nameof(IsSelectable), typeof(bool), typeof(EditContactDataFieldView), false, BindingMode.TwoWay);
		public string TitleField
		{
			get => (string)GetValue(TitleFieldProperty);
			set => SetValue(TitleFieldProperty, value);
		}
		public string ValueField
		{
			get => (string)GetValue(ValueFieldProperty);
			set => SetValue(ValueFieldProperty, value);
		}
		public bool IsSelectable
		{
			get => (bool)GetValue(IsSelectableProperty);
			set => SetValue(IsSelectableProperty, value);
		}

		public string NameField { get; set; }

		private Command<DetailsField> _selectItemCommand = null;
		/// <summary>
		/// Created on first access and reused afterwards, so every selection page gets the same
		/// command instance.
		/// </summary>
		public Command<DetailsField> SelectItemCommand => _selectItemCommand ??
			(_selectItemCommand = new Command<DetailsField>(SelectItemCommandExecute));
		private List<DetailsField> _availableFields = new List<DetailsField>();
		/// <summary>
		/// May be replaced or set to null. A null list makes the selection tap do nothing.
		/// </summary>
		public List<DetailsField> AvailableFields
		{
			get { return _availableFields; }
			set { _availableFields = value; }
		}

		public EditContactDataFieldView()
		{
			InitializeComponent();

			// Hidden at start because IsSelectable defaults to false, and setting it to false
			// raises no change, so UpdateControls would not run.
			selectCtrl.IsVisible = false;
			selectCtrl.GestureRecognizers.Add(
				new TapGestureRecognizer()
				{
					Command = new Command(async () =>
					{
						try
						{
							if (!selectCtrl.IsEnabled)
								return;

							if (AvailableFields != null)
							{
								// The item whose Name equals the current value, or null when none
								// matches. It is handed to the page only after the push completes.
								DetailsField selField = AvailableFields.FirstOrDefault(x => x.Name == ValueField);
								var selectItemPage = new SelectItemPage(
									"FileAsType",
									AvailableFields,
									this.SelectItemCommand,
									false,
									true);
								await CurrentApp.PushAsync(selectItemPage);
								selectItemPage.SelectedField = selField;
							}
						}
						catch (Exception ex)
						{
							Log.Error(ex);
						}
						finally
						{
							// Runs whether or not the page was pushed or the push threw: it clears
							// the view model's busy flag and re-enables the whole view.
							ViewModel.IsBusy = false;
							this.IsEnabled = true;
						}
					})
				}
			);

			valueEntry.TextChanged += ValueEntry_TextChanged;
		}

		public void SetEnabled(bool isEnabled)
		{
			if (valueEntry != null) valueEntry.IsEnabled = isEnabled;
			if (selectCtrl != null) selectCtrl.IsEnabled = isEnabled;
		}

		private void ValueEntry_TextChanged(object sender, TextChangedEventArgs e)
		{
			ValueField = valueEntry.Text;
		}

		private void UpdateControls()
		{
			selectCtrl.IsVisible = IsSelectable;
			valueEntry.IsVisible = !IsSelectable;
		}

		protected override void OnPropertyChanged(string propertyName)
		{
			base.OnPropertyChanged(propertyName);

			if (propertyName == nameof(EditContactDataFieldView.ValueField))
			{
				// Both the entry and the label receive the value. The entry's own echo sets an
				// equal value, which is ignored, so ValueEntry_TextChanged does not loop.
				valueEntry.Text = valueLabel.Text = ValueField;
			}
			else if (propertyName == nameof(EditContactDataFieldView.IsSelectable))
			{
				UpdateControls();
			}
		}

		private void SelectItemCommandExecute(DetailsField selField)
		{
			if (AvailableFields != null && selField != null)
			{
				// The chosen item is looked up again by Name, so only a name present in
				// AvailableFields is written. A null or unmatched selection leaves ValueField as
				// it was.
				DetailsField selFld = AvailableFields.FirstOrDefault(x => x.Name == selField.Name);
				if (selFld != null)
				{
					ValueField = selFld.Name;
				}
			}
		}
	}

	public abstract class EditContactDataFieldViewXaml : ModelBoundContentView<BaseViewModel> { }
}
