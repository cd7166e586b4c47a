/*
 * Base class that binds the sign-in page to a SignInViewModel through ModelBoundContentPage.
 */
using QuabeRia.Apps.Common.Pages.Base;
using QuabeRia.Apps.Common.ViewModel.Soltenor;

namespace QuabeRia.Apps.Common.Pages.Soltenor
{
    public class SignInPageXaml : ModelBoundContentPage<SignInViewModel>
    {
        public SignInPageXaml() { }
    }
}
