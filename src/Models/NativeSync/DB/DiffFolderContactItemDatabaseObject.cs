using Realms;

namespace QuabeRia.Apps.Common.Models.NativeSync.DB
{
	/// <summary>
	/// One item of a stored diff page; Position keeps the page order.
	/// </summary>
	public class DiffFolderContactItemDatabaseObject : RealmObject
	{
		public string FolderId { get; set; }

		public string Watermark { get; set; }

		public int Position { get; set; }

		public string UniqueId { get; set; }

		public int Action { get; set; }

		public ContactDatabaseModel Contact { get; set; }
	}
}
