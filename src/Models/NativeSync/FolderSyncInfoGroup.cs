namespace QuabeRia.Apps.Common.Models.NativeSync
{
    /// <summary>
    /// A titled section of the native sync page holding switch, trigger, container and folder
    /// rows.
    /// </summary>
    public class FolderSyncInfoGroup : BatchObservableCollection<object>
    {
        public FolderSyncInfoGroup(string title)
        {
            Title = title;
        }

        public string Title { get; }
    }
}
