/*
 * Central compile-time settings for hosts, storage keys, paging and the Microsoft sign-in request.
 * Only the two host properties can change at run time, through environment variables.
 */
namespace QuabeRia.Apps.Common
{
    public class Config
    {
        public const string AgentName = "QuabeRiaApp";


        public const string AppName = "QuabeRia";


        public const string ApiHost = "https://api.service.example/";

        /// <summary>
        /// Takes two positional placeholders, filled by string.Format in path order under mobile/.
        /// </summary>
        public const string ApiRouteFormat = "https://api.service.example/mobile/{0}/{1}";

        public const string MsSignInHost = "https://login.microsoftonline.com/";

        /// <summary>
        /// Settings from the environment: the QuabeRia API host and the Microsoft sign-in host,
        /// each ending in "/", defaulting to ApiHost and MsSignInHost.
        /// </summary>
        public static string ApiHostSetting => System.Environment.GetEnvironmentVariable("QUABERIA_API_HOST") ?? ApiHost;

        public static string SignInHost => System.Environment.GetEnvironmentVariable("QUABERIA_SIGNIN_HOST") ?? MsSignInHost;

        public const string MsClientId = "00000000-0000-0000-0000-000000000000";


        /// <summary>
        /// A static field rather than a const, so it can be reassigned at run time and is not
        /// inlined into callers when they compile.
        /// </summary>
        public static ulong RealmSchemaVersion = 12;


        public const string ApiVersion = "v1.6";

        public const string DashboardURI = "https://dashboard.service.example";

        public const double CACHE_VERSION_ACTUAL = 3.7;

        public const string SmtpParam = "smtp";
        /// <summary>
        /// Storage key whose value AppDelegate checks to decide whether sign-in is required.
        /// </summary>
        public const string AccessTokenParam = "accessToken";
        public const string AuthTicketParam = "authTicket";
        public const string PhotosDirectory = "QuabeRia/photos";
        public const string PhotosExtension = ".png";
        public const int PageSizeRequest = 20;

        public const string MobileAppSigninCallback = "quabeRiaPFAppSigninCallback://auth";

        /// <summary>
        /// Placeholder 0 takes the client id and 1 the state value. redirect_uri is the
        /// percent-encoded form of MobileAppSigninCallback, so both must change together.
        /// </summary>
        public const string SignInMS_Uri = "https://login.microsoftonline.com/common/oauth2/v2.0/authorize?scope=User.Read+EWS.AccessAsUser.All+offline_access+openid+profile"
            + "&response_type=code"
            + "&client_id={0}"
            + "&redirect_uri=quabeRiaPFAppSigninCallback%3A%2F%2Fauth"
            + "&prompt=select_account"
            + "&state={1}";
    }
}
