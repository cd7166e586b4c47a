using Realms;

namespace QuabeRia.Apps.Common.Models.NativeSync.DB
{
	/// <summary>
	/// A stored diff page of a folder, keyed by folder and the watermark it was requested with;
	/// its items are DiffFolderContactItemDatabaseObject records with the same key.
	/// </summary>
	public class ContactFolderDiffChunkDatabaseObject : RealmObject
	{
		public string FolderId { get; set; }

		public string Watermark { get; set; }

		public bool MoreAvaliable { get; set; }

		public string NextWatermark { get; set; }

		public int LastProcessedIndex { get; set; }

		public string LastProcessedId { get; set; }
	}
}
