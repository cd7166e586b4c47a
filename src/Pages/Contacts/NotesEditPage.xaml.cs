/*
 * Lets the user edit notes text and reports the result through a Command<string> supplied by the
 * caller. Confirm with non-empty text pops the page without animation and then executes the
 * command with the text. Leaving the page any other way makes OnDisappearing execute it with null,
 * which SelectItemPage treats as a cancel. The _isDoneItemClicked flag keeps the two paths apart.
 */
using System;
using QuabeRia.Apps.Common.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuabeRia.Apps.Common.Pages.Contacts
{
    public partial class NotesEditPage : NotesEditPageXaml
    {
        private string _notesValue = "";
        private Command<string> _okCommand = null;
        private bool _isDoneItemClicked = false;

        public NotesEditPage(string notesValue, Command<string> okCommand)
        {
            this.InitializeComponent();
            BindingContext = new BaseViewModel();

            Title = "Notes";
            _notesValue = notesValue;
            valueEditor.Text = (!string.IsNullOrEmpty(_notesValue)) ? _notesValue : "";
            _okCommand = okCommand;


            var saveItem = new ToolbarItem
            {
                Text = "Confirm",
                Command = new Command(DoneItemClicked)
            };
            ToolbarItems.Add(saveItem);


            NavigationPage.SetBackButtonTitle(this, "Cancel");
        }

        protected override void OnAppearing ()
		{
			base.OnAppearing ();
			valueEditor.Focus ();
		}

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // DoneItemClicked sets the flag before its pop, so a confirmed exit does not also send
            // the null cancel signal.
            if(!_isDoneItemClicked && _okCommand != null)
            {
                _okCommand.Execute(null);
            }
        }

        private async void DoneItemClicked()
        {
            // Empty text shows an alert and keeps the page open, and nothing is sent to the
            // command.
            if (string.IsNullOrEmpty(valueEditor.Text))
            {
                await CurrentApp.MainPage.DisplayAlert("Confirm!", "Notes field is empty. You need to fill this field!", "OK");
                return;
            }
            _isDoneItemClicked = true;
            await CurrentApp.PopAsync(false);
            if (_okCommand != null)
            {
                _okCommand.Execute(valueEditor.Text);
            }
        }
    }
}
