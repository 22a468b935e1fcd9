/*
 * Holds longitude and latitude bounds plus Rhino corner points, with no logic.
 */
using Rhino.Geometry;

namespace syrarix.Geolocation;

public class TileCoordinates
{
    public double LonMin { get; set; }
    public double LonMax { get; set; }
    public double LatMin { get; set; }
    public double LatMax { get; set; }
    public Point3d[] RhinoCorners { get; set; }

    public TileCoordinates()
    {
    }
}
