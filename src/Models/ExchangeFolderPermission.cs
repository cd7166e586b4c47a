/*
 * Holds one folder's permission flags, referenced from Folder.FolderPermission; every flag
 * defaults to false until it is set.
 */
using System;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Enums;

namespace QuabeRia.Apps.Common.Models
{
	[Serializable]
	public class ExchangeFolderPermission
	{
		public bool CanReadItems { get; set; }
		public bool CanCreateItems { get; set; }
		public bool CanCreateSubFolders { get; set; }
		public bool CanEditItems { get; set; }
		public bool CanDeleteItems { get; set; }
		public bool IsFolderOwner { get; set; }
		public bool isFolderVisible { get; set; }
		public bool isFolderContact { get; set; }
	}
}
