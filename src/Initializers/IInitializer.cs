/*
 * A single parameterless, synchronous Init method for startup initialization steps.
 */
namespace QuabeRia.Apps.Common.Initializers
{
    public interface IInitializer
    {
        void Init();
    }
}
