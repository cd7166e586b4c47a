/*
 * Shows a title followed by a comma-separated list of tappable email addresses. Setting any of the
 * three bindable properties triggers the shared change callback, which rebuilds every span of the
 * label. Tapping an address runs EmailSelectedCommand with that address as its parameter.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuabeRia.Apps.Common.Views
{
    public partial class MailContactLabel : ContentView
    {
        public static readonly BindableProperty TitleProperty =
            BindableProperty.Create(
                "Title",
                typeof(string),
                typeof(MailContactLabel),
                "",
                propertyChanged: OnPropertyChanged);

        public string Title
        {
            get => (string) GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public static readonly BindableProperty EmailsProperty =
            BindableProperty.Create(
                "Emails",
                typeof(List<string>),
                typeof(MailContactLabel),
                new List<string>(),
                propertyChanged: OnPropertyChanged);

        public List<string> Emails
        {
            get => (List<string>) GetValue(EmailsProperty);
            set => SetValue(EmailsProperty, value);
        }

        public static readonly BindableProperty EmailSelectedCommandProperty =
            BindableProperty.Create(
                "EmailSelectedCommand", 
                typeof(Command<string>), 
                typeof(MailContactLabel),
                null,
                propertyChanged: OnPropertyChanged);

        public Command<string> EmailSelectedCommand
        {
            get => (Command<string>) GetValue(EmailSelectedCommandProperty);
            set => SetValue(EmailSelectedCommandProperty, value);
        }

        public MailContactLabel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Replaces the formatted text instead of editing it, so stale spans and recognizers never
        /// survive a change. A null Emails clears the label, title included, while an empty list
        /// leaves only the title span.
        /// </summary>
        void ConfigureLabel()
        {
            if (Emails == null)
            {
                underlyingLabel.FormattedText = null;
                return;
            }

            underlyingLabel.FormattedText = new FormattedString();
            // The trailing space separates the title from the first address.
            underlyingLabel.FormattedText.Spans.Add(new Span
            {
                Text = $"{Title} "
            });

            var index = 0;
            foreach (var mail in Emails)
            {
                // The comparison reads index before it is incremented, so with three addresses
                // only the third gets no ", " suffix.
                var isLastMail = index++ == Emails.Count - 1;
                var span = new Span
                {
                    Text = $"{mail}{(isLastMail ? "" : ", ")}",
                    TextColor = Constants.APP_MAIN_COLOR
                };
                // Each recognizer keeps the command assigned at build time, which stays current
                // because changing EmailSelectedCommand also rebuilds the label.
                var recognizer = new TapGestureRecognizer
                {
                    Command = EmailSelectedCommand,
                    CommandParameter = mail
                };
                span.GestureRecognizers.Add(recognizer);
                underlyingLabel.FormattedText.Spans.Add(span);
            }
        }

        /// <summary>
        /// One static callback serves all three properties, so each of them refreshes the same way.
        /// </summary>
        static void OnPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is MailContactLabel label)
            {
                label.ConfigureLabel();
            }
        }
    }
}
