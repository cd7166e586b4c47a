/*
 * Replays native item map records in order to find the maps still present on the device.
 */
using System;
using System.Collections.Generic;
using QuabeRia.Apps.Common.Models;

namespace QuabeRia.Apps.Common.Services.NativeSync
{
    public class ItemMapsUtils
    {
        ItemMapsUtils()
        {

        }

        /// <summary>
        /// Any record that is not an Add removes every earlier map with the same DeviceItemId: Add
        /// A, Add B, Remove A yields only B, and a later Add A would bring A back.
        /// </summary>
        public static IReadOnlyList<NativeItemMap> FilterOnlyNotRemovedContacts(IReadOnlyList<NativeItemMap> itemMaps)
        {
            var result = new List<NativeItemMap>();
            foreach (var item in itemMaps)
            {
                if(item.Action == NativeItemMapAction.Add)
                {
                    result.Add(item);
                }
                else
                {
                    result.RemoveAll(it => it.DeviceItemId == item.DeviceItemId);
                }
            }
            return result;
        }
    }
}
