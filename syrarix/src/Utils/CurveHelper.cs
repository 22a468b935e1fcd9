/*
 * Turns Rhino curves into flat coordinate arrays: closed curves become interleaved XY or XYZ float
 * rings, and any curve can become an XYZ double polyline with a closed flag. Each pair of
 * overloads either takes a curve directly or looks one up by id in the active document. Then, when
 * a non-identity transform is given, it samples a transformed duplicate and leaves the source
 * geometry unchanged. Sampling runs through ToPolyline with fixed tolerances and drops the
 * repeated closing vertex. A null result means the curve is missing, is open where a closed one is
 * required, or yields too few polyline vertices.
 */
using System;
using Rhino;
using Rhino.Geometry;

namespace syrarix.Utils
{
    internal static class CurveHelper
    {
        /// <summary>
        /// Returns null when there is no active document, no object with that id, or the object's
        /// geometry is not a curve.
        /// </summary>
        private static Curve? FindCurve(Guid curveId)
        {
            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            return doc?.Objects.FindId(curveId)?.Geometry as Curve;
        }

        /// <summary>
        /// Returns null rather than a copy when no transform applies, so callers fall back to the
        /// original curve with ?? and their using statement disposes only a duplicate this method
        /// created.
        /// </summary>
        private static Curve? CreateTransformedCopy(Curve curve, Transform? transform)
        {
            if (curve == null || transform == null || transform.Value == Transform.Identity)
                return null;

            Curve? copy = curve.DuplicateCurve();
            copy.Transform(transform.Value);
            return copy;
        }

        internal static float[]? SampleClosedCurveXY(Guid curveId, Transform? transform = null)
        {
            return SampleClosedCurveXY(FindCurve(curveId), transform);
        }

        /// <summary>
        /// Output is [x0,y0,x1,y1,...] with Z dropped after sampling, so a tilted curve is
        /// flattened onto XY. Example: a closed rectangle samples to 5 points with the start
        /// repeated, giving 4 vertices and an 8-float array.
        /// </summary>
        internal static float[]? SampleClosedCurveXY(Curve? curve, Transform? transform = null)
        {
            if (curve == null || !curve.IsClosed)
                return null;

            using Curve? transformedCurve = CreateTransformedCopy(curve, transform);
            curve = transformedCurve ?? curve;

            // A 10 degree angle tolerance keeps sharp corners as polyline vertices.
            using PolylineCurve? polyline = curve.ToPolyline(0.1, 10.0 * Math.PI / 180.0, 0.0, 0.0);
            Polyline? polygon = polyline?.ToPolyline();
            // Fewer than three vertices cannot bound an area, so null is returned instead of a
            // degenerate ring.
            if (polygon == null || polygon.Count < 3)
                return null;

            // Rhino closed polylines repeat the first vertex at the end; skip the seam
            // so every ring is a simple polygon with one vertex per corner.
            int count = polygon.IsClosed ? polygon.Count - 1 : polygon.Count;

            float[] ring = new float[count * 2];
            for (int i = 0; i < count; i++)
            {
                ring[i * 2]     = (float)polygon[i].X;
                ring[i * 2 + 1] = (float)polygon[i].Y;
            }

            return ring;
        }

        internal static double[]? SampleCurveXYZ(
            Guid curveId,
            Transform? transform,
            out bool closed)
        {
            return SampleCurveXYZ(FindCurve(curveId), transform, out closed);
        }

        internal static double[]? SampleCurveXYZ(
            Curve? curve,
            Transform? transform,
            out bool closed)
        {
            closed = false;
            if (curve == null)
                return null;

            using Curve? transformedCurve = CreateTransformedCopy(curve, transform);
            curve = transformedCurve ?? curve;

            // Tighter tolerances keep corners instead of rounding them away during
            // polyline conversion.
            using PolylineCurve? polyline = curve.ToPolyline(
                0.02, 5.0 * Math.PI / 180.0, 0.0, 0.0);
            Polyline? sampled = polyline?.ToPolyline();
            if (sampled == null || sampled.Count < 2)
                return null;

            // The flag needs at least four polyline points, meaning three distinct corners plus
            // the repeated start. A closed curve that samples to A,B,A is therefore reported as
            // open and keeps all three points.
            closed = curve.IsClosed && sampled.Count >= 4;

            // The seam vertex is dropped only when both the flag and the polyline are closed.
            // Otherwise the last point is kept, even when it coincides with the first.
            int count = closed && sampled.IsClosed ? sampled.Count - 1 : sampled.Count;
            double[] points = new double[count * 3];
            for (int i = 0; i < count; i++)
            {
                points[i * 3]     = sampled[i].X;
                points[i * 3 + 1] = sampled[i].Y;
                points[i * 3 + 2] = sampled[i].Z;
            }

            return points;
        }

        internal static float[]? SampleClosedCurveXYZ(
            Guid curveId,
            Transform? transform = null)
        {
            return SampleClosedCurveXYZ(FindCurve(curveId), transform);
        }

        /// <summary>
        /// Same sampling and vertex rules as the XY ring, but it keeps Z, so each vertex takes
        /// three floats.
        /// </summary>
        internal static float[]? SampleClosedCurveXYZ(
            Curve? curve,
            Transform? transform = null)
        {
            if (curve == null || !curve.IsClosed)
                return null;

            using Curve? transformedCurve = CreateTransformedCopy(curve, transform);
            curve = transformedCurve ?? curve;

            // A 10 degree angle tolerance keeps corners as polyline vertices.
            using PolylineCurve? polyline = curve.ToPolyline(
                0.1, 10.0 * Math.PI / 180.0, 0.0, 0.0);
            Polyline? polygon = polyline?.ToPolyline();
            if (polygon == null || polygon.Count < 3)
                return null;

            int count = polygon.IsClosed ? polygon.Count - 1 : polygon.Count;
            // Example: a closed triangle samples to 4 points, so count is 3 and the array holds 9
            // floats.
            float[] ring = new float[count * 3];
            for (int i = 0; i < count; i++)
            {
                ring[i * 3]     = (float)polygon[i].X;
                ring[i * 3 + 1] = (float)polygon[i].Y;
                ring[i * 3 + 2] = (float)polygon[i].Z;
            }

            return ring;
        }
    }
}
