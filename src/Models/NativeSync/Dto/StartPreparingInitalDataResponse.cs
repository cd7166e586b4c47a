namespace QuabeRia.Apps.Common.Models.NativeSync.Dto
{
    /// <summary>
    /// Reply of nativesync/startInitFolder: the id of the folder snapshot the server prepares,
    /// and whether it can already be downloaded.
    /// </summary>
    public class StartPreparingInitalDataResponse
    {
        public string FolderStateUid { get; set; }
        public bool IsReady { get; set; }
        /// <summary>The folder's watermark when the snapshot was taken; the diffs go on from it.</summary>
        public string WaterMark { get; set; }
    }
}
