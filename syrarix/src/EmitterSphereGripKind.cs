/*
 * Grip kinds with zero as None: axis, height and width ends, and move.
 */
namespace syrarix
{
    enum EmitterSphereGripKind
    {
        None = 0,
        AlongAxis = 1,
        HeightTop = 2,
        HeightBottom = 3,
        WidthLeft = 4,
        WidthRight = 5,
        Move = 6,
    }
}
