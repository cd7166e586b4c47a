using System.Linq;
using QuabeRia.Apps.Common.Models.Enums;
using QuabeRia.Apps.Common.Pages.Base;
using QuabeRia.Apps.Common.Pages.Folders;
using QuabeRia.Apps.Common.Pages.Interfaces;
using QuabeRia.Apps.Common.ViewModel;
using QuabeRia.Apps.Common.ViewModel.MailList;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Pages
{
    /// <summary>
    /// A mail folder's list: search, pull to sync, swipe to toggle read, tap for details. Opened in
    /// place of a FolderDataPage, it goes back to that folder's subfolders.
    /// </summary>
    public partial class MailPage : MailPageXaml, IPopNavigationHandler
    {
        readonly PageOpenContext _openContext;
        bool _isFirstAppearing = true;

        public MailPage(MailListViewModel viewModel, PageOpenContext openContext)
        {
            InitializeComponent();
            BindingContext = viewModel;
            _openContext = openContext;
            Title = viewModel.Folder?.Name;
            if (viewModel.HasSubfolders)
            {
                ToolbarItems.Add(new ToolbarItem { Text = "Subfolders", Command = new Command(ShowSubfolders) });
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The cached mails are shown by the view model's constructor; the first appearance syncs.
            if (_isFirstAppearing)
            {
                _isFirstAppearing = false;
                ViewModel.ReloadCommand.Execute(null);
            }
        }

        protected override void OnDisappearing()
        {
            // Under the details page the list stays subscribed, so the read mark made there reaches it.
            // Popped, it is still the top page while it disappears, and unsubscribes.
            if (Navigation.NavigationStack.LastOrDefault() == this || !Navigation.NavigationStack.Contains(this))
                base.OnDisappearing();
        }

        protected override bool OnBackButtonPressed()
        {
            if (_openContext != PageOpenContext.FromSubfolders)
                return base.OnBackButtonPressed();
            ShowSubfolders();
            return true;
        }

        void ShowSubfolders()
        {
            ViewModel.OnLeaveView();
            CurrentApp.Replace(new FolderDataPage(ViewModel.Folder, ViewDataPage.ViewSubfolders), true);
        }

        void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            ViewModel.SearchCommand.Execute(e.NewTextValue ?? "");
        }

        void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item is MailPresentationModel model)
                ViewModel.ShowMailDetails(model);
        }

        void ListView_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            if (e.Item == ViewModel.DataSource.LastOrDefault())
                ViewModel.LoadAllData();
        }

        public void OnLeaveView()
        {
            ViewModel.OnLeaveView();
        }
    }

    public abstract class MailPageXaml : ModelBoundContentPage<MailListViewModel> { }
}
