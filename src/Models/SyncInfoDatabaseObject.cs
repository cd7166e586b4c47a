/*
 * Stores sync state for one folder in Realm: the linked folder and its id, cache and watermark
 * values, a synced contact count, a status and the last sync time. Each property reads and writes
 * the Realm object when IsManaged is true, and otherwise uses a private backing field and raises
 * PropertyChanged. When an instance is added to a Realm, RealmHelper.CopyToRealm moves the backing
 * field values into the managed properties. Copy creates a new unmanaged instance from the current
 * values.
 */
using QuabeRia.Apps.Common.Utils;
using Realms;

namespace QuabeRia.Apps.Common.Models
{
	[Preserve(AllMembers = true)]
	[WovenAttribute(typeof(SyncInfoDatabaseObject.RealmHelper))]
	public class SyncInfoDatabaseObject : RealmObject
	{
		/// <summary>
		/// Managed reads go through GetValue and cast via RealmObjectBase, and managed writes wrap
		/// the value as a RealmValue; every property below follows the same pattern.
		/// </summary>
		[PreserveAttribute]
		[WovenPropertyAttribute]
		[PropertyChanged.DoNotNotifyAttribute]
		public FolderDatabaseObject Folder
		{
			get
			{
				if (IsManaged) return (FolderDatabaseObject)(RealmObjectBase)base.GetValue("Folder");
				return this._folder;
			}
			set
			{
				// Only the unmanaged branch raises PropertyChanged here; the managed branch relies
				// on SetValue.
				if (!IsManaged)
				{
					this._folder = value;
					base.RaisePropertyChanged("Folder");
				}
				else base.SetValue("Folder", (RealmValue)(RealmObjectBase)value);
			}
		}

		/// <summary>
		/// Stored separately from Folder; Copy and CopyToRealm set the two independently.
		/// </summary>
		[PreserveAttribute]
		[WovenPropertyAttribute]
		[PropertyChanged.DoNotNotifyAttribute]
		public string FolderId
		{
			get
			{
				if (IsManaged) return ((string)base.GetValue("FolderId"));
				return this._folderId;
			}
			set
			{
				if (!IsManaged)
				{
					this._folderId = value;
					base.RaisePropertyChanged("FolderId");
				}
				else base.SetValue("FolderId", (RealmValue)value);
			}
		}

		[PreserveAttribute]
		[WovenPropertyAttribute]
		[PropertyChanged.DoNotNotifyAttribute]
		public string InitialCacheGuid
		{
			get
			{
				if (IsManaged) return ((string)base.GetValue("InitialCacheGuid"));
				return this._initialCacheGuid;
			}
			set
			{
				if (!IsManaged)
				{
					this._initialCacheGuid = value;
					base.RaisePropertyChanged("InitialCacheGuid");
				}
				else base.SetValue("InitialCacheGuid", (RealmValue)value);
			}
		}

		[PreserveAttribute]
		[WovenPropertyAttribute]
		[PropertyChanged.DoNotNotifyAttribute]
		public long InitialState
		{
			get
			{
				if (IsManaged) return ((long)base.GetValue("InitialState"));
				return this._initialState;
			}
			set
			{
				if (!IsManaged)
				{
					this._initialState = value;
					base.RaisePropertyChanged("InitialState");
				}
				else base.SetValue("InitialState", (RealmValue)value);
			}
		}

		[PreserveAttribute]
		[WovenPropertyAttribute]
		[PropertyChanged.DoNotNotifyAttribute]
		public string LastWatermark
		{
			get
			{
				if (IsManaged) return ((string)base.GetValue("LastWatermark"));
				return this._lastWatermark;
			}
			set
			{
				if (!IsManaged)
				{
					this._lastWatermark = value;
					base.RaisePropertyChanged("LastWatermark");
				}
				else base.SetValue("LastWatermark", (RealmValue)value);
			}
		}

		[PreserveAttribute]
		[WovenPropertyAttribute]
		[PropertyChanged.DoNotNotifyAttribute]
		public int ContactsSynced
		{
			get
			{
				if (IsManaged) return ((int)base.GetValue("ContactsSynced"));
				return this._contactsSynced;
			}
			set
			{
				if (!IsManaged)
				{
					this._contactsSynced = value;
					base.RaisePropertyChanged("ContactsSynced");
				}
				else base.SetValue("ContactsSynced", (RealmValue)value);
			}
		}

		[PreserveAttribute]
		[WovenPropertyAttribute]
		[PropertyChanged.DoNotNotifyAttribute]
		public long Status
		{
			get
			{
				if (IsManaged) return ((long)base.GetValue("Status"));
				return this._status;
			}
			set
			{
				if (!IsManaged)
				{
					this._status = value;
					base.RaisePropertyChanged("Status");
				}
				else base.SetValue("Status", (RealmValue)value);
			}
		}

		/// <summary>
		/// Unlike the other properties, it is always written by CopyToRealm, even when it still has
		/// its default value.
		/// </summary>
		[PreserveAttribute]
		[WovenPropertyAttribute]
		[PropertyChanged.DoNotNotifyAttribute]
		public System.DateTimeOffset LastSynced
		{
			get
			{
				if (IsManaged) return ((System.DateTimeOffset)base.GetValue("LastSynced"));
				return this._lastSynced;
			}
			set
			{
				if (!IsManaged)
				{
					this._lastSynced = value;
					base.RaisePropertyChanged("LastSynced");
				}
				else base.SetValue("LastSynced", (RealmValue)value);
			}
		}

		/// <summary>
		/// The copy is unmanaged, and its values are read through the getters, so a managed source
		/// gives its stored values. The Folder reference is shared, not duplicated.
		/// </summary>
		public SyncInfoDatabaseObject Copy()
		{
			return new SyncInfoDatabaseObject { Folder = this.Folder, FolderId = this.FolderId, InitialCacheGuid = this.InitialCacheGuid, InitialState = this.InitialState, LastWatermark = this.LastWatermark, ContactsSynced = this.ContactsSynced, Status = this.Status, LastSynced = this.LastSynced };
		}

		/// <summary>
		/// CreateInstance in RealmHelper relies on this parameterless constructor.
		/// </summary>
		[PreserveAttribute]
		public SyncInfoDatabaseObject()
		{
		}

		#region Realm object implementation
		/// <summary>
		/// The backing fields hold values only while the object is unmanaged; once it is managed,
		/// the getters read from Realm instead.
		/// </summary>
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private FolderDatabaseObject _folder;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private string _folderId;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private string _initialCacheGuid;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private long _initialState;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private string _lastWatermark;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private int _contactsSynced;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private long _status;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private System.DateTimeOffset _lastSynced;

		/// <summary>
		/// Helper that Realm uses to create instances of this type and to copy their unmanaged
		/// values into storage.
		/// </summary>
		private class RealmHelper : Realms.Weaving.IRealmObjectHelper
		{
			public Realms.RealmObjectBase CreateInstance() => new SyncInfoDatabaseObject();

			[PreserveAttribute]
			public void CopyToRealm(Realms.RealmObjectBase instance, bool update, bool skipDefaults)
			{
				// The method uses target.Realm, so the instance is already attached to a Realm
				// when this runs, and the setters below take their managed branch.
				var target = (SyncInfoDatabaseObject)instance;

				// The linked folder is added first, passing the same update flag, so the link
				// refers to a stored object.
				if (target._folder != null) target.Realm.Add(target._folder, update);

				// Folder is always assigned, including null.
				target.Folder = target._folder;
				// With skipDefaults true, values still at null or 0 are not written; for example,
				// _status 0 leaves Status as stored.
				if (!skipDefaults || target._folderId != null) target.FolderId = target._folderId;
				if (!skipDefaults || target._initialCacheGuid != null) target.InitialCacheGuid = target._initialCacheGuid;
				if (!skipDefaults || target._initialState != 0L) target.InitialState = target._initialState;
				if (!skipDefaults || target._lastWatermark != null) target.LastWatermark = target._lastWatermark;
				if (!skipDefaults || target._contactsSynced != 0) target.ContactsSynced = target._contactsSynced;
				if (!skipDefaults || target._status != 0L) target.Status = target._status;
				// LastSynced is always written, regardless of skipDefaults.
				target.LastSynced = target._lastSynced;
			}

			/// <summary>
			/// Reports no primary key value for this type.
			/// </summary>
			[PreserveAttribute]
			public bool TryGetPrimaryKeyValue(RealmObject instance, out object value)
			{
				value = null;
				return false;
			}

			[PreserveAttribute]
			public RealmHelper()
			{
			}
		}
		#endregion
	}
}
