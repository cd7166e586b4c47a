/*
 * Sync actions stored as a byte and numbered from 1. Delete is 3 and ReadStatusChanged is 4.
 */
namespace QuabeRia.Apps.Common.Models.Cache
{
    public enum SyncActionType : byte
    {
        Create = 1,
        Update,
        Delete,
        ReadStatusChanged
    }
}
