/*
 * Defines a callback reporting top, right and left padding, in that order.
 */
namespace QuabeRia.Apps.Common.Views
{
    public delegate void PaddingChangedDelegate(double paddingTop, double paddingRight, double paddingLeft);
}
