/*
 * Triangle corners numbered clockwise from LowerLeft, which is 0 and the default.
 */
namespace syrarix.UI.Core;

public enum TrianglePosition
{
    UpperLeft = 1,
    UpperRight = 2,
    LowerRight = 3,
    LowerLeft = 0
}
