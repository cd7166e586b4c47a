using System.Collections.Generic;
using QuabeRia.Apps.Common.Models.Enums;

namespace QuabeRia.Apps.Common.Models
{
    /// <summary>
    /// Body of me/setfolder: the new sync source folder with its path from the root.
    /// </summary>
    public class SourceFolder
    {
        public List<string> Base64EntryIdPath { get; set; }
        public List<string> FolderNamePath { get; set; }
        public ExchangeFolderType ExchangeFolderType { get; set; }
    }
}
