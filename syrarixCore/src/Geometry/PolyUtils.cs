using System.Collections.Generic;
using System;

namespace syrarix.Core.Geometry
{
    public static class PolyUtils
    {
        // Ray-casting algorithm for point-in-polygon (2D, ignoring Z)
        public static bool IsPointInPolygon(List<List<double>> currPoly, List<double> pt)
        {
            bool inside = false;
            int n = currPoly.Count;
            int j = n - 1;

            double pX = pt[0];
            double pY = pt[1];

            for (int i = 0; i < n; i++)
            {
                double xi = currPoly[i][0];
                double yi = currPoly[i][1];
                double xj = currPoly[j][0];
                double yj = currPoly[j][1];

                // One end strictly below and the other at or above counts each vertex crossing
                // once; horizontal edges never pass, so yj - yi is never zero below.
                if (((yi < pY) && (yj >= pY)) || ((yj < pY) && (yi >= pY)))
                {
                    // Counts crossings strictly left of the point; points exactly on an edge may
                    // land either way, which is why IsPointOnEdge exists.
                    if (xi + (pY - yi) / (yj - yi) * (xj - xi) < pX)
                    {
                        inside = !inside;
                    }
                }
                j = i;
            }

            return inside;
        }

        // Check whether a 2D point lies on the outline of a polygon (within tolerance)
        public static bool IsPointOnEdge(List<List<double>> currPoly, List<double> pt, double tolerance = 1e-9)
        {
            int n = currPoly.Count;
            double pX = pt[0];
            double pY = pt[1];

            for (int i = 0; i < n; i++)
            {
                var p1 = currPoly[i];
                // The modulo closes the ring, so an implicitly closed polygon checks its last edge
                // too.
                var p2 = currPoly[(i + 1) % n];

                double x1 = p1[0], y1 = p1[1];
                double x2 = p2[0], y2 = p2[1];

                double distSq = (x2 - x1)*(x2 - x1) + (y2 - y1)*(y2 - y1);

                // The degenerate check compares a squared length against an unsquared tolerance,
                // while the distance test below squares it; the two thresholds are on different
                // scales.
                if (distSq < tolerance)
                {
                    // Degenerate segment - just a vertex
                    if (System.Math.Abs(pX - x1) < tolerance && System.Math.Abs(pY - y1) < tolerance)
                        return true;
                }
                else
                {
                    // Vector from p1 to p2
                    double segDx = x2 - x1;
                    double segDy = y2 - y1;

                    // Vector from p1 to P
                    double ptDx = pX - x1;
                    double ptDy = pY - y1;

                    // Project P onto line and clamp to [0, 1] range to get nearest point on segment
                    double t = (ptDx * segDx + ptDy * segDy) / distSq;
                    // Clamping keeps the nearest point on the segment, so points past an endpoint
                    // are measured to that endpoint.
                    if (t < 0.0) t = 0.0;
                    if (t > 1.0) t = 1.0;

                    // Nearest point on the segment
                    double nearestX = x1 + t * segDx;
                    double nearestY = y1 + t * segDy;

                    // Check actual point-to-segment squared distance
                    double actualDistSq = (pX - nearestX)*(pX - nearestX) + (pY - nearestY)*(pY - nearestY);

                    // To compare with tolerance*tolerance, we check actualDistSq < tolerance^2
                    if (actualDistSq < tolerance * tolerance)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        // Check whether the inner polygon ring is completely inside the outer polygon ring
        public static bool IsRingInsideRing(List<List<double>> inner, List<List<double>> outer)
        {
            // Empty or null rings return false rather than vacuously true.
            if (inner == null || inner.Count == 0 || outer == null || outer.Count == 0)
                return false;

            foreach (var v in inner)
            {
                // Only vertices are tested, so inner edges crossing the outer ring between
                // vertices are not detected; vertices on the outer outline count as inside.
                if (!IsPointInPolygon(outer, v) && !IsPointOnEdge(outer, v, 1e-9))
                    return false;
            }
            return true;
        }
    }
}
