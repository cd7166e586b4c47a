using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using QuabeRia.Apps.Common.DI;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Enums;
using QuabeRia.Apps.Common.PlatformServices;
using QuabeRia.Apps.Common.Services.About;
using QuabeRia.Apps.Common.Utils;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.ViewModel
{
    #region SettingsViewModel
    public class SettingsViewModel : BaseViewModel
    {
        private readonly IDeviceHardwareService DeviceHardwareService;

        #region constructors

        public SettingsViewModel(IDeviceHardwareService deviceHardwareService)
        {
            DeviceHardwareService = deviceHardwareService;
            // Lazy means the service is asked for the version once, on the first read, and the
            // result is cached with a leading "v".
            BuildVersionLazy = new System.Lazy<string>(() => $"v{deviceHardwareService.GetAppVersion()}");
            _SendSupportFormCommand = new Command(OpenSupportRequestPage);
            // The onException callback receives any exception thrown by LoadAboutInfo, so nothing
            // is rethrown to the command's caller.
            _LoadAboutInfoCommand = new AsyncAwaitBestPractices.MVVM.AsyncCommand(LoadAboutInfo, onException: HandleLoadAboutInfoException);
        }

        #endregion constructors
        #region commands

        public readonly Command _SendSupportFormCommand;

        public Command SendSupportFormCommand => _SendSupportFormCommand;

        private readonly AsyncAwaitBestPractices.MVVM.AsyncCommand _LoadAboutInfoCommand;

        public AsyncAwaitBestPractices.MVVM.AsyncCommand LoadAboutInfoCommand => _LoadAboutInfoCommand;
        #endregion commands

        #region properties

        public bool IsSupportFormAvailable => false;

        private string _Copyright;
        public string Copyright
        {
            get => _Copyright;
            set
            {
                _Copyright = value;
                OnPropertyChanged();
            }
        }

        private string _Company;
        public string Company
        {
            get => _Company;
            set
            {
                _Company = value;
                OnPropertyChanged();
            }
        }

        private string _Address;
        public string Address
        {
            get => _Address;
            set
            {
                _Address = value;
                OnPropertyChanged();
            }
        }

        readonly System.Lazy<string> BuildVersionLazy;
        public string BuildVersion => BuildVersionLazy.Value;
        #endregion properties

        #region methods

        private async Task LoadAboutInfo()
        {
            // The repository is resolved on each load rather than injected through the
            // constructor.
            var repo = Common.DI.DIContainer.Shared.Resolve<IAboutRepository>();
            // The await resumes on the calling page's (main) thread, so the setters below raise
            // their change notifications there.
            var about = await repo.GetAbout(System.Threading.CancellationToken.None);
            // A null result leaves all three fields, and the values they show, unchanged.
            if (about != null)
            {
                Address = about.Address;
                Company = about.Company;
                Copyright = FormatCopyright(about.Copyright);
            }
        }

        private void HandleLoadAboutInfoException(System.Exception exception)
        {
        }

        private string FormatCopyright(string copyright) => copyright + System.Environment.NewLine + "https://api.quaberia.com/";

        private async void OpenSupportRequestPage()
        {
        }
        #endregion methods
    }
    #endregion SettingsViewModel

}
