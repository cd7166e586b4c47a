using QuabeRia.Models;
using QuabeRia.Models.Services.Synchronisation;
using QuabeRia.Models.Services.Synchronisation.SyncOperationRequest;
using QuabeRia.RealmInternal;
using QuabeRia.Sync.Operation;
using Realms;
namespace QuabeRia.Apps.Services
{
    /// <summary>
    /// None is the default zero value, so unset actions show no native sync prompt.
    /// </summary>
    enum HandlerAction
    {
        None,
        ShowNativeSync
    }
}
