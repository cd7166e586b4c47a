/*
 * Carries a folder with two flags for a sync event: whether the sync has started and whether a
 * pull to refresh triggered it.
 */
using Newtonsoft.Json;
using PropertyChanged;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Utils;

namespace QuabeRia.Apps.Common.Cache
{
    public class SyncUpdatedData
    {
        public Folder Folder
        {
            get;set;
        }

        public bool IsSyncStarted
        {
            get;set;
        }

        /// <summary>
        /// Triggered due to pull on refresh ?
        /// </summary>
        public bool IsPullToRefresh
        {
            get;set;
        }
    }
}
