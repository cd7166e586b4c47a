/*
 * Lists the three shape kinds: box, circle and circle indicator.
 */
namespace QuabeRia.Apps.Common.Views.Shapes
{
    public enum ShapeType
    {
        Box,
        Circle,
        CircleIndicator
    }
}
