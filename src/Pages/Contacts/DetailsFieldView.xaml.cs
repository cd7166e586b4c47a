/*
 * Shows one labelled contact field whose title and value are bindable properties, copied into two
 * labels whenever they change. When an action command is given, tapping the field plays a short
 * fade on its panel and then runs the command with the field and its section type. Repeat taps
 * that come too quickly are ignored.
 */
using System;
using System.Threading.Tasks;
using static QuabeRia.Apps.Common.Const;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuabeRia.Apps.Common.Pages.Contacts
{
    public partial class DetailsFieldView : ContentView
    {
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

        public static readonly BindableProperty TitleFieldProperty = BindableProperty.Create("TitleField", typeof(string), typeof(DetailsFieldView), "");
        public static readonly BindableProperty ValueFieldProperty = BindableProperty.Create("ValueField", typeof(string), typeof(DetailsFieldView), "");

        /// <summary>
        /// Optional; without it, taps do nothing.
        /// </summary>
        private Command<object[]> _actionCommand = null;
        private DetailsField _detailsField = null;
        private SectionType _sectionType = SectionType.Undefined;

        private DateTime _lastGestureDT = DateTime.Now;

        public DetailsFieldView(DetailsField detailsField, SectionType sectionType, Command<object[]> actionCommand = null)
        {
            InitializeComponent();

            _detailsField = detailsField;
            _sectionType = sectionType;
            _actionCommand = actionCommand;

            contentPanel.GestureRecognizers.Add(new TapGestureRecognizer() 
            {
                Command = new Command(async () =>
                {
                    try
                    {
                        if (_actionCommand != null)
                        {
                            // Taps within 500 ms of the last accepted one are ignored; a rejected
                            // tap does not move the timestamp.
                            TimeSpan intervalGesture = DateTime.Now - _lastGestureDT;
                            if (intervalGesture.TotalMilliseconds < 500)
                            {
                                return;
                            }
                            _lastGestureDT = DateTime.Now;
                            // The view stays disabled during the fade and the command; the finally
                            // block re-enables it on every path, including the debounce return and
                            // exceptions.
                            IsEnabled = false;
                            await FadePanel(contentPanel);
                            // The command receives a two-element array: the DetailsField passed to
                            // the constructor and the SectionType.
                            _actionCommand.Execute(new object[] { detailsField, _sectionType });
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, false);
                    }
                    finally
                    {
                        IsEnabled = true;
                    }
                })
            });
        }

        /// <summary>
        /// Copies each bindable value into its label when it changes, by matching the property name
        /// strings used in BindableProperty.Create.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
            switch (propertyName)
            {
                case "TitleField":
                    labelTitle.Text = TitleField;
                    break;
                case "ValueField":
                    labelValue.Text = ValueField;
                    break;
            }
        }
        /// <summary>
        /// Flashes the panel: it sets the fade background colour and opacity 0, fades back to full
        /// opacity over 150 ms, then sets a white background. A null panel skips the animation.
        /// </summary>
        private async Task<bool> FadePanel(VisualElement panel)
        {
            if (panel == null)
            {
                return false;
            }
            panel.BackgroundColor = _Const.APP_BUTTON_FADE_BACK_COLOR;
            panel.Opacity = 0;
            await panel.FadeTo(1, 150);
            panel.BackgroundColor = Color.White;
            return false;
        }
    }
}
