/*
 * A public three-way choice: Point, Line or Area; an unset value is Point.
 */
namespace syrarix.SceneGeneration;

public enum VegetationPlacementMode
{
    Point,
    Line,
    Area
}
