/*
 * Names the actions a handler can return: none, or ShowNativeSync.
 */
namespace QuabeRia.Apps.Services
{
    enum HandlerAction
    {
        None,
        ShowNativeSync
    }
}
