/*
 * Drops building shell features that are mostly covered by separate building-part features, and
 * returns the remaining shells followed by every part. Features count as parts through the
 * building:part property. The outer rings of parts are projected once with GeographicToUtm into
 * PartInfo records. Each shell is then projected and tested against every part, either through an
 * id relation in parent_relations or through vertex and centroid containment. The shell is
 * discarded when suppressing parts cover too much of its area. Each returned feature is tagged
 * with ResolvedKey, which IsStructureResolved later checks.
 */
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
namespace syrarix.Core.GIS
{
    public static class BuildingStructureResolver
    {
        /// <summary>
        /// Parts whose projected area is 0.5 or less are not used for suppression, but they still
        /// appear in the output.
        /// </summary>
        private const double MinPartArea = 0.5;
        /// <summary>
        /// Shells below this projected area, or without a usable outer ring, are left out of the
        /// output.
        /// </summary>
        private const double MinShellArea = 0.1;
        /// <summary>
        /// A shell is dropped when suppressing parts sum to more than 95% of its area. Overlapping
        /// parts are counted twice, so the ratio can exceed 1.
        /// </summary>
        private const double CoverageRatioThreshold = 0.95;
        private const float MinPartHeightSuppressor = 1.0f;
        private const float PartTopThreshold = 1.0f;
        /// <summary>
        /// Used both as a minimum shell top and as a fraction: a part whose top is below 10% of the
        /// shell's top does not suppress that shell.
        /// </summary>
        private const float ShellTopSuppressionLimit = 0.1f;
        /// <summary>
        /// Parts starting below this height count toward the ground coverage ratio, which drops a
        /// shell above 0.6.
        /// </summary>
        private const float GroundPartHeightLimit = 0.5f;

        public static List<GeoJsonFeature> ResolveBatch(List<GeoJsonFeature> features, CoordinateTransformer transformer)
        {
            List<GeoJsonFeature> shells = new List<GeoJsonFeature>();
            List<GeoJsonFeature> parts = new List<GeoJsonFeature>();
            foreach (GeoJsonFeature tf in features)
            {
                if (IsBuildingPart(tf))
                    parts.Add(tf);
                else
                    shells.Add(tf);
            }
            List<PartInfo> preprocessedParts = PreprocessParts(parts, transformer);
            List<GeoJsonFeature> keptShells = new List<GeoJsonFeature>();
            foreach (GeoJsonFeature current in shells)
                ProcessShell(current, preprocessedParts, transformer, keptShells);
            List<GeoJsonFeature> list = new List<GeoJsonFeature>();
            list.AddRange(keptShells);
            // Shells come first, then all parts in input order, including small parts and parts
            // with unusable geometry.
            list.AddRange(parts);
            foreach (var f in list)
                (f.Properties ??= new Dictionary<string, object>())[ResolvedKey] = true;
            return list;
        }

        private static bool IsBuildingPart(GeoJsonFeature f)
        {
            if (f.Properties == null)
                return false;
            if (!f.Properties.TryGetValue("building:part", out object value))
                return false;
            // Only a value of "no", case-insensitive, or null counts as not a part. Any other
            // value, such as "yes", marks the feature as a part.
            return value != null && value.ToString().ToLowerInvariant() != "no";
        }

        private static void ProcessShell(GeoJsonFeature shell, List<PartInfo> parts, CoordinateTransformer transformer, List<GeoJsonFeature> shellsToKeep)
        {
            List<(double, double)> polygon = GetOuterPolygon(shell, transformer);
            if (polygon == null || polygon.Count < 3)
                return;
            double shellArea = Math.Abs(PolygonArea(polygon));
            if (shellArea < MinShellArea)
                return;
            double suppressedArea = 0;
            double suppressedAreaBelowHeightLimit = 0;
            // Each shell scans every preprocessed part, so the cost is shells × parts polygon
            // tests.
            foreach (PartInfo part in parts)
            {
                if (IsSuppressing(shell, polygon, shellArea, part))
                {
                    suppressedArea += part.Area;
                    if (part.MinHeight < GroundPartHeightLimit)
                        suppressedAreaBelowHeightLimit += part.Area;
                }
            }
            double coverageRatio = shellArea > 0.0 ? suppressedArea / shellArea : 0.0;
            double groundCoverageRatio = shellArea > 0.0 ? suppressedAreaBelowHeightLimit / shellArea : 0;
            // Example: a shell of area 100 with suppressing parts of area 70, 50 of them starting
            // near the ground. The coverage is 0.7, which is not above 0.95, but the ground
            // coverage of 0.5 is also not above 0.6, so the shell is kept.
            if (!(coverageRatio > CoverageRatioThreshold) && !(groundCoverageRatio > 0.6))
                shellsToKeep.Add(shell);
        }

        private static bool IsSuppressing(GeoJsonFeature shell, List<(double, double)> shellPoly, double shellArea, PartInfo part)
        {
            if (CheckIdRelation(shell, part.Feature))
                return part.MinHeight + part.Height >= MinPartHeightSuppressor;
            if (!BBoxOverlap(shellPoly, part.Polygon))
                return false;
            // Measured as the fraction of the part's vertices, plus its centroid, that fall inside
            // the shell.
            double overlapRatio = ComputeOverlapRatio(shellPoly, part.Polygon);
            if (overlapRatio > 0.9)
            {
                float partTopHeight = part.MinHeight + part.Height;
                if (partTopHeight < MinPartHeightSuppressor)
                    return false;
                float shellTopHeight = shell.GetMinHeight(0.0f) + shell.GetHeight(0.0f);
                // Example: a shell top of 50 and a part top of 4. Since 4 is below 5, the part
                // does not suppress the shell. A shell with zero height never triggers this rule.
                if (shellTopHeight > ShellTopSuppressionLimit && partTopHeight < shellTopHeight * ShellTopSuppressionLimit)
                    return false;
                return true;
            }
            return false;
        }

        private static double ComputeOverlapRatio(List<(double, double)> outer, List<(double, double)> inner)
        {
            if (inner.Count < 3)
                return 0.0;
            int inside = 0;
            int total = inner.Count;
            foreach (var (x, y) in inner)
            {
                if (PointInPolygon(outer, x, y))
                    inside++;
            }
            double cx = 0;
            double cy = 0;
            foreach (var (x, y) in inner)
            {
                cx += x;
                cy += y;
            }
            cx /= inner.Count;
            cy /= inner.Count;
            // The centroid is the plain vertex average, added as one extra sample. For a quad this
            // means all 4 vertices and the centroid must be inside (5/5) to exceed 0.9, since 4/5
            // = 0.8. For a 10-vertex part, one outside vertex still gives 10/11 ≈ 0.91.
            if (PointInPolygon(outer, cx, cy))
                inside++;
            total++;
            return inside / (double)total;
        }

        private static bool CheckIdRelation(GeoJsonFeature shell, GeoJsonFeature part)
        {
            if (part.Properties == null || !part.Properties.ContainsKey("parent_relations"))
                return false;
            if (shell.Properties == null || !shell.Properties.TryGetValue("id", out object shellIdVal))
                return false;
            // Compares ids as strings on both sides, so a numeric id and its string form match.
            string shellId = shellIdVal?.ToString();
            if (string.IsNullOrEmpty(shellId))
                return false;
            object relations = part.Properties["parent_relations"];
            // JArray is checked first, so each token is compared through its ToString. Other
            // enumerables are compared element by element below.
            if (relations is Newtonsoft.Json.Linq.JArray arr)
                return arr.Any((Newtonsoft.Json.Linq.JToken p) => p.ToString() == shellId);
            if (relations is System.Collections.IEnumerable enumerable)
            {
                foreach (object o in enumerable)
                {
                    if (o?.ToString() == shellId)
                        return true;
                }
            }
            return false;
        }

        private static List<PartInfo> PreprocessParts(List<GeoJsonFeature> parts, CoordinateTransformer transformer)
        {
            List<PartInfo> list = new List<PartInfo>(parts.Count);
            foreach (GeoJsonFeature feat in parts)
            {
                List<(double, double)> poly = GetOuterPolygon(feat, transformer);
                if (poly == null || poly.Count < 3)
                    continue;
                double area = Math.Abs(PolygonArea(poly));
                // The comparison is strict, so a part of exactly 0.5 is excluded.
                if (area > MinPartArea)
                {
                    list.Add(new PartInfo
                    {
                        Feature = feat,
                        Polygon = poly,
                        Area = area,
                        MinHeight = feat.GetMinHeight(0.0f),
                        Height = feat.GetHeight(0.0f)
                    });
                }
            }
            return list;
        }

        private static List<(double, double)> GetOuterPolygon(GeoJsonFeature f, CoordinateTransformer transformer)
        {
            if (f.Geometry?.CoordinatesAsArray == null) return null;
            
            string type = f.Geometry.Type;
            Newtonsoft.Json.Linq.JToken outerRing = null;
            
            // Only the first ring is read, which is the outer boundary. Holes are ignored, and for
            // a MultiPolygon only its first polygon is used.
            if (type == "Polygon")
            {
                var coords = f.Geometry.CoordinatesAsArray;
                if (coords != null && coords.HasValues)
                    outerRing = coords[0];
            }
            else if (type == "MultiPolygon")
            {
                var coords = f.Geometry.CoordinatesAsArray;
                if (coords != null && coords.HasValues && coords[0] != null && coords[0].HasValues)
                    outerRing = coords[0][0];
            }
            
            if (outerRing == null) return null;
            
            var raw = new List<(double, double)>();
            foreach (Newtonsoft.Json.Linq.JToken pt in outerRing)
            {
                double lon = (double)pt[0];
                double lat = (double)pt[1];
                // Each [lon, lat] position is projected, and only X and Y are kept. Areas and
                // thresholds are therefore in the projected units.
                Vector3d utm = CoordinateTransformer.GeographicToUtm(lon, lat, transformer);
                raw.Add((utm.X, utm.Y));
            }
            if (raw.Count > 1)
            {
                var (fx, fy) = raw[0];
                var (lx, ly) = raw[raw.Count - 1];
                // Removes the repeated closing position of a GeoJSON ring, so the closing edge is
                // implied. Otherwise the centroid in ComputeOverlapRatio would be biased.
                if (Math.Abs(fx - lx) < 1E-06 && Math.Abs(fy - ly) < 1E-06)
                    raw.RemoveAt(raw.Count - 1);
            }
            return raw.Count < 3 ? null : raw;
        }

        private static double PolygonArea(List<(double, double)> poly)
        {
            double area = 0.0;
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                // Shoelace sum with wrap-around to index 0. The sign depends on winding, and
                // callers take the absolute value. The square (0,0),(1,0),(1,1),(0,1) gives 2/2 =
                // 1.
                area += poly[i].Item1 * poly[j].Item2 - poly[j].Item1 * poly[i].Item2;
            }
            return area / 2.0;
        }

        private static bool PointInPolygon(List<(double, double)> polygon, double px, double py)
        {
            bool inside = false;
            int j = polygon.Count - 1;
            for (int i = 0; i < polygon.Count; i++)
            {
                double xi = polygon[i].Item1, yi = polygon[i].Item2;
                double xj = polygon[j].Item1, yj = polygon[j].Item2;
                // Even-odd ray cast toward +x. The division is reached only when the edge
                // straddles py, so yj - yi is never zero there. Points exactly on an edge may land
                // on either side.
                if (yi > py != yj > py && px < (xj - xi) * (py - yi) / (yj - yi) + xi)
                    inside = !inside;
                j = i;
            }
            return inside;
        }

        private static bool BBoxOverlap(List<(double, double)> a, List<(double, double)> b)
        {
            double ax1 = double.MaxValue, ay1 = double.MaxValue, ax2 = double.MinValue, ay2 = double.MinValue;
            foreach (var p in a) { if (p.Item1 < ax1) ax1 = p.Item1; if (p.Item1 > ax2) ax2 = p.Item1; if (p.Item2 < ay1) ay1 = p.Item2; if (p.Item2 > ay2) ay2 = p.Item2; }
            double bx1 = double.MaxValue, by1 = double.MaxValue, bx2 = double.MinValue, by2 = double.MinValue;
            foreach (var p in b) { if (p.Item1 < bx1) bx1 = p.Item1; if (p.Item1 > bx2) bx2 = p.Item1; if (p.Item2 < by1) by1 = p.Item2; if (p.Item2 > by2) by2 = p.Item2; }
            // Touching boxes count as overlapping.
            return ax1 <= bx2 && ax2 >= bx1 && ay1 <= by2 && ay2 >= by1;
        }

        /// <summary>Property ResolveBatch sets on every feature it returns.</summary>
        public const string ResolvedKey = "syrarix:structure_resolved";

        public static bool IsStructureResolved(GeoJsonFeature f) => f?.Properties?.ContainsKey(ResolvedKey) == true;

        private class PartInfo
        {
            public GeoJsonFeature Feature;
            public List<(double, double)> Polygon;
            public double Area;
            public float MinHeight;
            public float Height;
        }
    }
}
