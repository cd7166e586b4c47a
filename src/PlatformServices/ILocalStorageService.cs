/*
 * A key-value store. It has string and bool getters, and a SetValue setter that accepts any
 * object.
 */
namespace QuabeRia.Apps.Common.PlatformServices
{
    public interface ILocalStorageService
    {
        string GetValue(string key);
        bool GetBool(string key);
        void SetValue(string key, object value);
        void SetBool(string key, bool value);
    }
}
