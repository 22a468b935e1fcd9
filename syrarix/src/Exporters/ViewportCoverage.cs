using Rhino.Display;
using Rhino.Geometry;

namespace syrarix.Exporters;

/// <summary>The patch of a ground plane a viewport shows.</summary>
internal static class ViewportCoverage
{
    /// <summary>
    /// Casts the four corner rays of the viewport onto the horizontal plane at
    /// <paramref name="groundZ"/> and returns the centre and half extents of what they cover;
    /// false when a corner ray never reaches the plane.
    /// </summary>
    internal static bool GetGroundProjectedFraming(RhinoViewport viewport, double groundZ,
        out Point3d center, out double halfWidth, out double halfHeight)
    {
        center = Point3d.Unset;
        halfWidth = halfHeight = 0;
        var size = viewport.Size;
        var hits = new List<Point3d>(4);
        foreach (var (x, y) in new[] { (0, 0), (size.Width, 0), (size.Width, size.Height), (0, size.Height) })
        {
            var ray = viewport.ClientToWorld(new System.Drawing.Point(x, y));
            double dz = ray.To.Z - ray.From.Z;
            if (Math.Abs(dz) < 1e-12) return false;
            double t = (groundZ - ray.From.Z) / dz;
            // Behind the camera the ray never reaches the plane.
            if (t < 0 && !viewport.IsParallelProjection) return false;
            hits.Add(ray.PointAt(t));
        }
        var box = new BoundingBox(hits);
        center = box.Center;
        halfWidth = (box.Max.X - box.Min.X) / 2;
        halfHeight = (box.Max.Y - box.Min.Y) / 2;
        return true;
    }
}
