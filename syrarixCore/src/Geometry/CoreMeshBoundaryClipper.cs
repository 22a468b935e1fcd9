/*
 * Decides how much of a mesh to keep against a 2D boundary polygon given as a flat X,Y float
 * array. ClipToBoundary cleans each ring with NormalizeBoundary, keeps only the one with the
 * largest area, and tests the mesh's bounding-box footprint against it. If the box is wholly
 * inside, the input mesh comes back unchanged; if wholly outside, the result is null. Otherwise
 * the mode decides: grid sampling keeps or drops the whole mesh, and cutting builds a new mesh
 * with the source metadata copied onto it. The private helpers supply the point-in-polygon,
 * segment and area tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace syrarix.Core.Geometry;

public static class CoreMeshBoundaryClipper
{
    /// <summary>
    /// Returns the input instance, null, or a new mesh from CutMesh; only the Cut path creates a
    /// new object, and a degenerate new mesh is disposed here before null is returned.
    /// </summary>
    public static CoreMesh? ClipToBoundary(
        CoreMesh mesh,
        IReadOnlyList<float[]> boundaries,
        float tolerance = 0.001f,
        BoundaryClipMode mode = BoundaryClipMode.Cut)
    {
        // A null mesh with any boundaries returns null, and an empty or null boundary list returns
        // the mesh untouched.
        if (mesh == null || boundaries == null || boundaries.Count == 0)
        {
            return mesh;
        }

        // Each ring is normalized, rings that end with fewer than three points are dropped, and
        // the rest are sorted by absolute shoelace area so the largest comes first.
        var normalizedBoundaries = boundaries
            .Select(b => NormalizeBoundary(b, tolerance))
            .Where(b => b != null && b.Length >= 6)
            .OrderByDescending(PolygonAreaAbs)
            .ToArray();
        // Only the largest ring is used from here on; the other rings are not consulted.
        var boundary = normalizedBoundaries.FirstOrDefault();
        if (boundary == null)
        {
            return mesh;
        }

        // Only the X and Y of the box are read below, so the tests work on the footprint of the
        // box in the plane.
        var bbox = mesh.BoundingBoxWorld;

        if (IsBoxFullyInsideBoundary(bbox, boundary, tolerance))
        {
            return mesh;
        }

        if (IsBoxFullyOutsideBoundary(bbox, boundary, tolerance))
        {
            return null;
        }

        if (mode == BoundaryClipMode.KeepWholeByCenter)
        {
            int insideSamples = 0;
            int sampleCount = 0;
            // Samples sit at cell centres of a 5x5 grid, at 0.1, 0.3, 0.5, 0.7 and 0.9 of the
            // width and height, which gives 25 points.
            const int sampleAxis = 5;
            for (int ix = 0; ix < sampleAxis; ix++)
            {
                float x = bbox.Min.X + (bbox.Max.X - bbox.Min.X) * (ix + 0.5f) / sampleAxis;
                for (int iy = 0; iy < sampleAxis; iy++)
                {
                    float y = bbox.Min.Y + (bbox.Max.Y - bbox.Min.Y) * (iy + 0.5f) / sampleAxis;
                    sampleCount++;
                    if (IsPointInsideOrOnBoundary(boundary, x, y, tolerance))
                    {
                        insideSamples++;
                    }
                }
            }

            // With 25 samples the threshold is 20, so 20 inside points keep the mesh and 19 drop
            // it.
            return insideSamples >= sampleCount * 0.8f ? mesh : null;
        }

        // The cut result is a separate mesh, and it only reaches the caller if it has at least
        // three vertices and one triangle.
        var result = mesh.CutMesh(boundary, true);
        if (result == null || result.VertexCount < 3 || result.TriangleCount < 1)
        {
            result?.Dispose();
            return null;
        }

        CopyMetadata(mesh, result);
        return result;
    }

    /// <summary>
    /// Drops a closing point that repeats the first one within tolerance and copies the rest. For
    /// example, a closed square of 5 points (10 floats) becomes 4 points. An odd trailing float is
    /// ignored because the count is Length / 2.
    /// </summary>
    private static float[]? NormalizeBoundary(float[] boundary, float tolerance)
    {
        if (boundary == null || boundary.Length < 6)
        {
            return null;
        }

        int pointCount = boundary.Length / 2;
        if (pointCount < 3)
        {
            return null;
        }

        float firstX = boundary[0];
        float firstY = boundary[1];
        float lastX = boundary[(pointCount - 1) * 2];
        float lastY = boundary[(pointCount - 1) * 2 + 1];
        if (DistanceSquared(firstX, firstY, lastX, lastY) <= tolerance * tolerance)
        {
            pointCount--;
        }

        // A closed triangle given as 3 points (the last repeating the first) drops to 2 points and
        // is rejected here.
        if (pointCount < 3)
        {
            return null;
        }

        var normalized = new float[pointCount * 2];
        Array.Copy(boundary, normalized, normalized.Length);
        return normalized;
    }

    /// <summary>
    /// Entries are written through the target's indexer, so keys that already exist on the target
    /// take the source value.
    /// </summary>
    private static void CopyMetadata(CoreMesh source, CoreMesh target)
    {
        if (source?.Metadata == null || target == null)
        {
            return;
        }

        foreach (var entry in source.Metadata)
        {
            target.Metadata[entry.Key] = entry.Value;
        }
    }

    private static bool IsBoxFullyInsideBoundary(BoundingBox bbox, float[] boundary, float tolerance)
    {
        foreach (var corner in BoxCorners2D(bbox))
        {
            if (!IsPointInsideOrOnBoundary(boundary, corner.X, corner.Y, tolerance))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Three tests must all fail before the box counts as outside: no box corner is in or on the
    /// ring, no ring vertex lies in the box grown by tolerance, and no ring edge touches a box
    /// edge. This catches a ring lying wholly inside the box or slicing through it.
    /// </summary>
    private static bool IsBoxFullyOutsideBoundary(BoundingBox bbox, float[] boundary, float tolerance)
    {
        foreach (var corner in BoxCorners2D(bbox))
        {
            if (IsPointInsideOrOnBoundary(boundary, corner.X, corner.Y, tolerance))
            {
                return false;
            }
        }

        int boundaryCount = boundary.Length / 2;
        for (int i = 0; i < boundaryCount; i++)
        {
            float x = boundary[i * 2];
            float y = boundary[i * 2 + 1];
            if (x >= bbox.Min.X - tolerance && x <= bbox.Max.X + tolerance &&
                y >= bbox.Min.Y - tolerance && y <= bbox.Max.Y + tolerance)
            {
                return false;
            }
        }

        var corners = BoxCorners2D(bbox).ToArray();
        var boxEdges = new[]
        {
            (corners[0], corners[1]),
            (corners[1], corners[2]),
            (corners[2], corners[3]),
            (corners[3], corners[0])
        };

        for (int i = 0; i < boundaryCount; i++)
        {
            // The modulo wraps the last vertex back to the first, so the closing edge is tested
            // too. NormalizeBoundary removed a duplicate closing point, so that edge is never
            // zero-length.
            int next = (i + 1) % boundaryCount;
            var a = (X: boundary[i * 2], Y: boundary[i * 2 + 1]);
            var b = (X: boundary[next * 2], Y: boundary[next * 2 + 1]);
            foreach (var edge in boxEdges)
            {
                if (SegmentsIntersect(edge.Item1, edge.Item2, a, b, tolerance))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// The corners follow the box perimeter in order, so each consecutive pair, plus last-to-first,
    /// forms one box edge as used in IsBoxFullyOutsideBoundary.
    /// </summary>
    private static IEnumerable<(float X, float Y)> BoxCorners2D(BoundingBox bbox)
    {
        yield return (bbox.Min.X, bbox.Min.Y);
        yield return (bbox.Max.X, bbox.Min.Y);
        yield return (bbox.Max.X, bbox.Max.Y);
        yield return (bbox.Min.X, bbox.Max.Y);
    }

    /// <summary>
    /// If Polygon2D.ContainsPoint misses a point, it still counts as inside when it lies within
    /// tolerance of any ring edge, so points on the border are kept.
    /// </summary>
    private static bool IsPointInsideOrOnBoundary(float[] boundary, float x, float y, float tolerance)
    {
        int pointCount = boundary.Length / 2;
        if (Polygon2D.ContainsPoint(boundary, pointCount, x, y))
        {
            return true;
        }

        for (int i = 0; i < pointCount; i++)
        {
            int next = (i + 1) % pointCount;
            if (PointOnSegment(x, y,
                boundary[i * 2], boundary[i * 2 + 1],
                boundary[next * 2], boundary[next * 2 + 1],
                tolerance))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Projects the point onto segment a to b and compares its distance to tolerance. Example:
    /// a=(0,0), b=(10,0), p=(5,0.0005), tolerance 0.001 gives lenSq 100, t 0.5, projection (5,0),
    /// distance squared 2.5e-7, which is at most 1e-6, so true. When t falls outside 0 to 1 the
    /// result is false without any tolerance past the ends.
    /// </summary>
    private static bool PointOnSegment(float px, float py, float ax, float ay, float bx, float by, float tolerance)
    {
        float dx = bx - ax;
        float dy = by - ay;
        float lenSq = dx * dx + dy * dy;
        // A segment shorter than tolerance is treated as the single point a.
        if (lenSq <= tolerance * tolerance)
        {
            return DistanceSquared(px, py, ax, ay) <= tolerance * tolerance;
        }

        float t = ((px - ax) * dx + (py - ay) * dy) / lenSq;
        if (t < 0 || t > 1)
        {
            return false;
        }

        float projX = ax + t * dx;
        float projY = ay + t * dy;
        return DistanceSquared(px, py, projX, projY) <= tolerance * tolerance;
    }

    /// <summary>
    /// The first four checks accept touching and collinear overlap. Each orientation value is a raw
    /// cross product, so it is compared with tolerance in squared-length units rather than as a
    /// distance. Otherwise the segments must strictly straddle each other, and a zero orientation
    /// counts as not positive.
    /// </summary>
    private static bool SegmentsIntersect(
        (float X, float Y) a,
        (float X, float Y) b,
        (float X, float Y) c,
        (float X, float Y) d,
        float tolerance)
    {
        float o1 = Orientation(a, b, c);
        float o2 = Orientation(a, b, d);
        float o3 = Orientation(c, d, a);
        float o4 = Orientation(c, d, b);

        if (Math.Abs(o1) <= tolerance && PointOnSegment(c.X, c.Y, a.X, a.Y, b.X, b.Y, tolerance)) return true;
        if (Math.Abs(o2) <= tolerance && PointOnSegment(d.X, d.Y, a.X, a.Y, b.X, b.Y, tolerance)) return true;
        if (Math.Abs(o3) <= tolerance && PointOnSegment(a.X, a.Y, c.X, c.Y, d.X, d.Y, tolerance)) return true;
        if (Math.Abs(o4) <= tolerance && PointOnSegment(b.X, b.Y, c.X, c.Y, d.X, d.Y, tolerance)) return true;

        return (o1 > 0) != (o2 > 0) && (o3 > 0) != (o4 > 0);
    }

    /// <summary>
    /// Twice the signed area of triangle a, b, c; the value is positive when c lies to the left of
    /// the direction from a to b with Y pointing up.
    /// </summary>
    private static float Orientation((float X, float Y) a, (float X, float Y) b, (float X, float Y) c)
    {
        return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
    }

    private static float DistanceSquared(float ax, float ay, float bx, float by)
    {
        float dx = ax - bx;
        float dy = ay - by;
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// Shoelace formula. For the unit square (0,0),(1,0),(1,1),(0,1) the terms are 0, 1, 1 and 0,
    /// so the sum is 2 and the area is 1.
    /// </summary>
    private static float PolygonAreaAbs(float[] boundary)
    {
        int pointCount = boundary.Length / 2;
        float area = 0f;

        for (int i = 0; i < pointCount; i++)
        {
            int next = (i + 1) % pointCount;
            area += boundary[i * 2] * boundary[next * 2 + 1];
            area -= boundary[next * 2] * boundary[i * 2 + 1];
        }

        return Math.Abs(area) * 0.5f;
    }
}
