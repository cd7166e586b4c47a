/*
 * Describes one node in a folder tree, with its ids, name, type, counts, permissions and an
 * optional list of child folders.
 */
using System;
using System.Collections.Generic;
using QuabeRia.Apps.Common.Models.Enums;

namespace QuabeRia.Apps.Common.Models
{
	[Serializable]
	public class Folder
	{
		public string ParentBase64EntryId { get; set; }
		/// <summary>
		/// Defaults to "", while ParentBase64EntryId and SubFolders default to null.
		/// </summary>
		public string Base64EntryId { get; set; } = "";
		public string Name { get; set; }
		/// <summary>
		/// The display name always has the "QuabeRia - " prefix added.
		/// </summary>
		public string DisplayName => $"QuabeRia - {Name}";
		public ExchangeFolderType Type { get; set; }
		/// <summary>
		/// Set separately and not derived from SubFolders, so the two can disagree.
		/// </summary>
		public bool HasSubfolders { get; set; }
		public List<Folder> SubFolders { get; set; }

		public int ItemsCount { get; set; }
		public int UnreadCount { get; set; }

		public ExchangeFolderPermission FolderPermission { get; set; }
	}
}
