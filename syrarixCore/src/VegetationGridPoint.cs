/*
 * An immutable value that pairs a 3D point with its integer U and V grid coordinates, the index of
 * its grid and an integer seed.
 */
using syrarix.Core.Geometry;

namespace syrarix.Core;

public readonly struct VegetationGridPoint
{
    public VegetationGridPoint(Vector3d point, int u, int v, int gridIndex, int seed)
    {
        Point = point;
        U = u;
        V = v;
        GridIndex = gridIndex;
        Seed = seed;
    }

    public Vector3d Point { get; }
    public int U { get; }
    public int V { get; }
    public int GridIndex { get; }
    public int Seed { get; }
}
