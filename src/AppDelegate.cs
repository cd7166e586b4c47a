/*
 * Supplies app-variant behavior behind an abstract base. CreateAppDelegate builds the one nested
 * subclass. That subclass decides whether sign-in is needed from the stored access token, builds
 * the sign-in page with a fresh view model, and signs out through the identity service on logout.
 */
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Pages.Soltenor;
using QuabeRia.Apps.Common.ViewModel.Soltenor;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common
{
    public abstract class AppDelegate
    {

        /// <summary>
        /// Held for subclasses, which reach the app's storage and identity services through it.
        /// </summary>
        protected readonly App App;

        /// <summary>
        /// Always returns the Soltenor delegate; the app variant is fixed here rather than chosen
        /// at run time.
        /// </summary>
        public static AppDelegate CreateAppDelegate(App app)
        {
            return new SoltenorAppDelegate(app);
        }

        protected AppDelegate(App app)
        {
            App = app;
        }
        public abstract ContentPage CreateSignInPage();

        public virtual Task OnLogout()
        {
            return Task.CompletedTask;
        }

        public abstract bool ShouldLogin();


        class SoltenorAppDelegate : AppDelegate
        {
            public SoltenorAppDelegate(App app) : base(app)
            { }

            public override ContentPage CreateSignInPage()
            {
                return new SignInPage()
                {
                    BindingContext = new SignInViewModel(),
                };
            }

            public override bool ShouldLogin()
            {
                // A missing, empty or whitespace-only access token means the user must sign in
                // again.
                return string.IsNullOrWhiteSpace(App.LocalStorageService.GetValue(Config.AccessTokenParam));
            }

            public override async Task OnLogout()
            {
                // Any sign-out exception is discarded, so the returned task always completes
                // without a fault.
                try
                {
                    await App.MicrosoftIdentityService.SignOut();
                }
                catch (System.Exception)
                {
                }
            }
        }
    }
}
