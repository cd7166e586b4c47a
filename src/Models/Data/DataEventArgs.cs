using System;

namespace QuabeRia.Apps.Common.Models.Data
{
    /// <summary>
    /// Result of an edit, create, delete or photo load: the server reply (empty means OK) or a
    /// path, with the action and the item it concerns.
    /// </summary>
    public class DataEventArgs : EventArgs
    {
        public string Response { get; set; }
        public string ActionName { get; set; }
        public string ItemId { get; set; }
        public bool IsGoToCommonPage { get; set; }
        public bool IsEditPage { get; set; }
    }
}
