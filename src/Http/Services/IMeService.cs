/*
 * Declares the current-user calls. These cover the profile, the profile photo, the source folder
 * choice, sync start and progress, error feedback and push token registration.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Models;

namespace QuabeRia.Apps.Common.Http.Services
{
    public interface IMeService
    {
        Task<User> Me(CancellationToken cancelToken);
        /// <summary>
        /// Width and height default to 200 each, so a call without them requests a 200 by 200
        /// photo.
        /// </summary>
        Task<Stream> PhotoStream(CancellationToken cancelToken, int width = 200, int height = 200);
        Task<User> SetSourceFolder(SourceFolder sourceFolder, CancellationToken cancelToken);
        Task<SyncProgress> SyncStart(CancellationToken cancelToken);
        Task<SyncProgress> GetSyncProgress(CancellationToken cancelToken);
        /// <summary>
        /// The isCrash flag has no default, so callers must state whether the feedback describes a
        /// crash.
        /// </summary>
        Task SendErrorFeedback(Feedback feedback, CancellationToken cancelToken, bool isCrash);
        Task<string> RegisterPushToken(string token, CancellationToken cancelToken);
    }
}
