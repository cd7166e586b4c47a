namespace QuabeRia.Apps.Common.Models.Data
{
    /// <summary>
    /// A photo to download into FileName: the user's profile photo, or the photo of contact
    /// ContactId in Folder.
    /// </summary>
    public class PhotoContactData
    {
        public string FileName { get; set; }
        public bool IsProfilePhoto { get; set; }
        public Folder Folder { get; set; }
        public string ContactId { get; set; }
    }
}
