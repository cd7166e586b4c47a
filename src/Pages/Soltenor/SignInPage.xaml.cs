/*
 * Sign-in page bound to SignInViewModel. While the page is on screen, it shows the view model's
 * sign-in errors as alerts and can open HttpErrorDetails from them. A click handler opens an OAuth
 * 2.0 authorize URL in WebPageX.
 */
using System;
using QuabeRia.Apps.Common.ViewModel.Soltenor;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Pages.Soltenor
{
    public partial class SignInPage : SignInPageXaml
	{
        public SignInPage()
        {
            InitializeComponent();

            Title = (Device.RuntimePlatform != Device.Android) ? "Sign In" : "";
            NavigationPage.SetBackButtonTitle(this, "Cancel");
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Behaviors in Xamarin.Forms do not inherit the page's binding context, so the view
            // model is passed to longPressBehavior each time the context changes.
            longPressBehavior.BindingContext = ViewModel;
        }

        private async void Test_Clicked(object sender, EventArgs e)
        {
            var webPage = new WebPageX();
            // The URL is built from Config.SignInHost and Config.MsClientId plus fixed query
            // parameters for an authorization-code request with an S256 code challenge.
            webPage.urlstr = Config.SignInHost + @"common/oauth2/v2.0/authorize?scope=User.Read+EWS.AccessAsUser.All+offline_access+openid+profile&response_type=code&client_id=" + Config.MsClientId + @"&redirect_uri=quabeRiaPFAppSigninCallback%3A%2F%2Fauth&prompt=select_account&code_challenge=xeEihedt0rZtPg_w-D58pqF7Tf4m1OtuENNe80rM8NY&code_challenge_method=S256&state=4cccbc7a-9659-495f-b54c-104fc3b141929a098c7e-9ded-4413-bb86-8aa361c74511";
            await Navigation.PushAsync(webPage);
        }

        #region Sign In Error handling
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Subscribing here and unsubscribing in OnDisappearing keeps one handler attached at a
            // time and shows errors only while the page is visible.
            ViewModel.SignInError += ShowError;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            ViewModel.SignInError -= ShowError;
        }

        private async void ShowError(bool showDetails, string message, Exception ex)
        {
            if (showDetails)
            {
                // DisplayAlert returns true for the first button, Details, which opens the
                // exception page.
                var result = await DisplayAlert("Oops! The error occurred", message, "Details", "Ok");
                if (result)
                {
                    await Navigation.PushAsync(new HttpErrorDetails(ex));
                }
            }
            else
            {
                await DisplayAlert("Oops! The error occurred", message, "Ok");
            }
        }
        #endregion
    }
}
