/*
 * Defines a callback that receives a vertical scroll change as float dy.
 */
namespace QuabeRia.Apps.Common.Views
{
    public delegate void VerticalScrollChangedDelegate(float dy);
}
