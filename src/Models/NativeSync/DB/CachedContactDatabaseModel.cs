using Realms;

namespace QuabeRia.Apps.Common.Models.NativeSync.DB
{
	/// <summary>
	/// One contact of a downloaded initial folder snapshot; Position keeps the download order.
	/// </summary>
	public class CachedContactDatabaseModel : RealmObject
	{
		public string FolderCacheGuid { get; set; }

		public int Position { get; set; }

		public ContactDatabaseModel Contact { get; set; }
	}
}
