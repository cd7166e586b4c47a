/*
 * Links a device item to an Exchange item and their folders, with short JSON names to keep the
 * stored data small.
 */
using System;
using Newtonsoft.Json;

namespace QuabeRia.Apps.Common.Models
{
	[Serializable]
	public class NativeItemMap
	{
		[JsonProperty(PropertyName = "dId")]
		public string DeviceItemId { get; set; }

		[JsonProperty(PropertyName = "eId")]
		public string ExchangeItemId { get; set; }

		[JsonProperty(PropertyName = "fId")]
		public string FolderEntryId { get; set; }

		[JsonProperty(PropertyName = "dgId")]
		public string DeviceFolderId { get; set; }

		[JsonProperty(PropertyName = "t")]
		public NativeItemMapType Type { get; set; }

		/// <summary>
		/// Has no JsonProperty, so Json.NET uses the name "Action".
		/// </summary>
		public NativeItemMapAction Action { get; set; }

		/// <summary>
		/// Two maps are equal when both item ids match; folder ids, Type and Action are ignored.
		/// </summary>
		public bool IsEqual(NativeItemMap map)
		{
			if (map == null)
				return false;

			return map.DeviceItemId == DeviceItemId && map.ExchangeItemId == ExchangeItemId;
		}
	}
}
