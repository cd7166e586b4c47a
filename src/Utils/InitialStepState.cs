using QuabeRia.Apps.Common.Models.Enums;

namespace QuabeRia.Apps.Common.Utils
{
    public enum InitialStepState
    {
        /// <summary>
        /// Complited marks a folder whose initial download has finished. Other states follow it in
        /// the order listed.
        /// </summary>
        Complited,
        
        /// <summary>
        /// default, pending for preapare step service
        /// </summary>
        Pending,
        
        /// <summary>
        /// 'Data is preparing on service'. Cache download command sended.
        /// initialStepInfo ~ "cache id"
        /// We have to wait or enable request timer to check if cache is prepared (started on server by request): 
        /// <see cref="QuabeRia.Apps.Common.Http.Services.INativeSyncService.GetInitFolderCache"/>
        /// </summary>
        Preparing,
        
        /// <summary>
        /// initialStepInfo ~ "cache id"
        /// </summary>
        ReadyForDownload,
        /// <summary>
        /// Snapshot data is stored locally but not yet applied to the address book.
        /// </summary>
        Downloaded
    }
}
