/*
 * Edits a postal address as a bindable view, with five entries for street, city, state, zip and
 * country that mirror string properties in both directions, plus a tappable remove icon that
 * raises an event. Setting a property, whether from a binding or from ValueAddress, reaches
 * OnPropertyChanged, which copies the value into the matching entry. Typing in an entry raises
 * TextChanged, and its handler writes the text back to the property. SetEnabled switches the
 * entries and a flag that the remove tap checks before raising RemoveClicked.
 */
using System;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Pages.Interfaces;
using QuabeRia.Apps.Common.ViewModel;
using QuabeRia.Apps.Common.Views.Base;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views.Contacts
{
    public partial class DetailsAddressFieldEditView : DetailsAddressFieldEditViewXaml, IEnabledControl
    {
        /// <summary>
        /// Each property defaults to an empty string and binds two-way, so text pushed in by
        /// Entry_TextChanged flows back to a bound source.
        /// </summary>
        public static readonly BindableProperty TitleFieldProperty = BindableProperty.Create("TitleField", typeof(string), typeof(EditContactDataFieldView), "", BindingMode.TwoWay);
        public static readonly BindableProperty StreetFieldProperty = BindableProperty.Create("StreetField", typeof(string), typeof(EditContactDataFieldView), "", BindingMode.TwoWay);
        /// <summary>
        /// No OnPropertyChanged case or TextChanged handler reads Street2Field, so it only holds
        /// what is set or bound to it.
        /// </summary>
        public static readonly BindableProperty Street2FieldProperty = BindableProperty.Create("Street2Field", typeof(string), typeof(EditContactDataFieldView), "", BindingMode.TwoWay);
        public static readonly BindableProperty CityFieldProperty = BindableProperty.Create("CityField", typeof(string), typeof(EditContactDataFieldView), "", BindingMode.TwoWay);
        public static readonly BindableProperty StateFieldProperty = BindableProperty.Create("StateField", typeof(string), typeof(EditContactDataFieldView), "", BindingMode.TwoWay);
        public static readonly BindableProperty ZipFieldProperty = BindableProperty.Create("ZipField", typeof(string), typeof(EditContactDataFieldView), "", BindingMode.TwoWay);
        public static readonly BindableProperty CountryFieldProperty = BindableProperty.Create("CountryField", typeof(string), typeof(EditContactDataFieldView), "", BindingMode.TwoWay);

        public string TitleField
        {
            get { return (string) GetValue(TitleFieldProperty); }
            set { SetValue(TitleFieldProperty, value); }
        }

        public string StreetField
        {
            get { return (string) GetValue(StreetFieldProperty); }
            set { SetValue(StreetFieldProperty, value); }
        }

        public string Street2Field
        {
            get { return (string) GetValue(Street2FieldProperty); }
            set { SetValue(Street2FieldProperty, value); }
        }

        public string CityField
        {
            get { return (string) GetValue(CityFieldProperty); }
            set { SetValue(CityFieldProperty, value); }
        }

        public string StateField
        {
            get { return (string) GetValue(StateFieldProperty); }
            set { SetValue(StateFieldProperty, value); }
        }

        public string ZipField
        {
            get { return (string) GetValue(ZipFieldProperty); }
            set { SetValue(ZipFieldProperty, value); }
        }

        public string CountryField
        {
            get { return (string) GetValue(CountryFieldProperty); }
            set { SetValue(CountryFieldProperty, value); }
        }

        /// <summary>
        /// Holds only the reference; its values are copied into the field properties once on each
        /// set.
        /// </summary>
        private AddressData _valueAddress = null;

        public AddressData ValueAddress
        {
            get { return _valueAddress; }
            set
            {
                // A null value clears the reference but leaves the field properties and entries
                // showing the previous address; title and second street line are never filled from
                // it.
                _valueAddress = value;
                if (_valueAddress != null)
                {
                    // Each assignment raises OnPropertyChanged, which is what puts the value into
                    // the visible entry.
                    StreetField = _valueAddress.Street;
                    CityField = _valueAddress.City;
                    StateField = _valueAddress.State;
                    ZipField = _valueAddress.Code;
                    CountryField = _valueAddress.Country;
                }
            }
        }

        public string NameField { get; set; }

        #region pointer tap event
        /// <summary>
        /// Raised with null event args when the remove icon or its panel is tapped while the
        /// control is enabled.
        /// </summary>
        public event EventHandler RemoveClicked = null;

        #endregion

        public DetailsAddressFieldEditView()
        {
            InitializeComponent();

            // One recognizer is shared by the icon and the panel around it, so a tap on either
            // runs the same command.
            var tapGestureRecognizer = new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    // The flag is read at tap time, so after SetEnabled(false) taps do nothing
                    // even though the icons themselves are not disabled.
                    if (!_isEnabledCtrl) return;

                    RemoveClicked?.Invoke(this, null);
                })
            };

            removeImg.GestureRecognizers.Add(tapGestureRecognizer);
            removeImgPanel.GestureRecognizers.Add(tapGestureRecognizer);

            // These handlers cover the entry-to-property direction; OnPropertyChanged covers the
            // reverse.
            streetEntry.TextChanged += Entry_TextChanged;
            cityEntry.TextChanged += Entry_TextChanged;
            stateEntry.TextChanged += Entry_TextChanged;
            zipEntry.TextChanged += Entry_TextChanged;
            countryEntry.TextChanged += Entry_TextChanged;
        }

        /// <summary>
        /// Matches the sender by reference and copies its text into the matching property; the
        /// resulting OnPropertyChanged writes that same text back into the entry.
        /// </summary>
        private void Entry_TextChanged(object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
            if (sender == countryEntry)
            {
                CountryField = countryEntry.Text;
            }
            else if (sender == zipEntry)
            {
                ZipField = zipEntry.Text;
            }
            else if (sender == stateEntry)
            {
                StateField = stateEntry.Text;
            }
            else if (sender == cityEntry)
            {
                CityField = cityEntry.Text;
            }
            else if (sender == streetEntry)
            {
                StreetField = streetEntry.Text;
            }
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            // The base call raises PropertyChanged for listeners; the switch below only adds the
            // sync into the child controls.
            base.OnPropertyChanged(propertyName);

            // Case strings must equal the names given to BindableProperty.Create; for example, a
            // binding that sets CityField to "Paris" hits the "CityField" case and cityEntry shows
            // Paris.
            switch (propertyName)
            {
                case "TitleField":
                    titleLabel.Text = TitleField;
                    break;

                case "StreetField":
                    streetEntry.Text = StreetField;
                    break;

                case "CityField":
                    cityEntry.Text = CityField;
                    break;

                case "StateField":
                    stateEntry.Text = StateField;
                    break;

                case "ZipField":
                    zipEntry.Text = ZipField;
                    break;

                case "CountryField":
                    countryEntry.Text = CountryField;
                    break;
            }
        }

        /// <summary>
        /// Moves focus to the street entry, the first editable address field.
        /// </summary>
        public void SetFocus()
        {
            if (streetEntry != null)
            {
                streetEntry.Focus();
            }
        }

        /// <summary>
        /// Starts true, so the remove tap works until SetEnabled(false) is called.
        /// </summary>
        private bool _isEnabledCtrl = true;

        /// <summary>
        /// Only the five address entries change state; titleLabel and the remove icons keep theirs,
        /// and removal is blocked through _isEnabledCtrl instead.
        /// </summary>
        public void SetEnabled(bool isEnabled)
        {
            _isEnabledCtrl = isEnabled;

            if (streetEntry != null) streetEntry.IsEnabled = isEnabled;
            if (cityEntry != null) cityEntry.IsEnabled = isEnabled;
            if (stateEntry != null) stateEntry.IsEnabled = isEnabled;
            if (zipEntry != null) zipEntry.IsEnabled = isEnabled;
            if (countryEntry != null) countryEntry.IsEnabled = isEnabled;
        }
    }

    /// <summary>
    /// Empty abstract base that gives the partial view its content view parent bound to
    /// BaseViewModel.
    /// </summary>
    public abstract class DetailsAddressFieldEditViewXaml : ModelBoundContentView<BaseViewModel>
    {
    }
}
