/*
 * Turns curves and meshes into tree placements, each made of an upright plane with a random yaw, a
 * scale inside a range, and the seed that produced both. FromCurve spaces points evenly along the
 * curve length and seeds them by sequence index. FromMeshGrid first asks the native projected
 * rasterizer for grid points; only if that yields none does it fall back to a UV-based
 * rasterization with jitter snapped to the mesh. Scale and yaw come from deterministic hashing of
 * the seed, so the same seed and inputs give the same layout. WithScaleRange rescales existing
 * placements without moving them.
 */
using syrarix.Core;
using syrarix.Core.Geometry;
using syrarix.Utils;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace syrarix.SceneGeneration
{
    internal static class VegetationPlacementFactory
    {
        public const double DefaultMinScale = 0.8;
        public const double DefaultMaxScale = 1.2;
        private const double MaxAreaJitterCellFraction = 0.5;
        private const double ProjectedGridNormalZThreshold = 0.2;
        /// <summary>
        /// Separate salts keep the scale draw and the yaw draw from the same seed independent of
        /// each other.
        /// </summary>
        private const uint ScaleSalt = 85622333u;
        private const uint YawSalt = 113830351u;

        /// <summary>
        /// Returns an empty array for a null curve, a non-positive spacing, or a curve with no
        /// valid length.
        /// </summary>
        public static VegetationPlacement[] FromCurve(
            Curve curve,
            double spacing,
            int distributionSeed = 0,
            double minScale = DefaultMinScale,
            double maxScale = DefaultMaxScale)
        {
            if (curve == null || spacing <= 0)
                return Array.Empty<VegetationPlacement>();

            double length;
            using (var _ = VegetationPerformanceLog.Measure("grid/line: curve length"))
                length = curve.GetLength();
            if (!RhinoMath.IsValidDouble(length) || length <= 0.0)
                return Array.Empty<VegetationPlacement>();

            var placements = new List<VegetationPlacement>();
            using (var _ = VegetationPerformanceLog.Measure("grid/line: create placements"))
            {
                // The tolerance lets a point land on the curve end when the length is an exact
                // multiple of the spacing; for a length of 10 and a spacing of 2.5, points fall at
                // 0, 2.5, 5, 7.5 and 10.
                for (double distance = 0;
                    distance <= length + RhinoMath.ZeroTolerance;
                    distance += spacing)
                {
                    // Clamping keeps the last step from asking for a distance past the end of the
                    // curve.
                    double clamped = Math.Min(distance, length);
                    if (!curve.LengthParameter(clamped, out double t))
                        continue;
                    var p = curve.PointAt(t);
                    if (!p.IsValid) continue;
                    // The index passed is the count of placements added so far, so points skipped
                    // above leave no gaps in the sequence.
                    placements.Add(CreateDistributedPlacement(p, placements.Count, distributionSeed, minScale, maxScale));
                }
            }

            VegetationPerformanceLog.SetMetric("placements", placements.Count);
            return placements.ToArray();
        }

        public static VegetationPlacement[] FromMeshGrid(
            Mesh mesh,
            double spacing,
            int distributionSeed = 0,
            double jitter = 1.0,
            double minScale = DefaultMinScale,
            double maxScale = DefaultMaxScale,
            CoreMesh sharedCoreMesh = null)
        {
            if (mesh == null || spacing <= 0)
                return Array.Empty<VegetationPlacement>();

            VegetationPlacement[] placements;
            using (var _ = VegetationPerformanceLog.Measure("grid/area: projected grid total"))
                placements = FromMeshProjectedGrid(mesh, spacing, distributionSeed, jitter, minScale, maxScale, sharedCoreMesh);
            // The UV fallback runs only when the projected grid returns nothing, so the two
            // methods never both contribute placements.
            if (placements.Length > 0)
                return placements;

            using (var _ = VegetationPerformanceLog.Measure("grid/area: uv fallback total"))
                return FromMeshUvGrid(mesh, spacing, distributionSeed, jitter, minScale, maxScale);
        }

        private static VegetationPlacement[] FromMeshUvGrid(
            Mesh mesh,
            double spacing,
            int distributionSeed,
            double jitter,
            double minScale,
            double maxScale)
        {
            float gridSpacing = (float)spacing;
            float uvPadding    = gridSpacing * 2.5f;
            int resolvedSeed = 0;
            int gridWidth = 0;
            syrarix.Core.Geometry.BoundingBox bounds = default;
            float originX = 0f;
            float originY = 0f;

            // The converted mesh is disposed once the placements have been built.
            using (var coreMesh = MeasureResult(
                "grid/uv: rhino mesh to UV core mesh",
                () => mesh.ToCoreMesh(uvPadding, true, 120f, gridSpacing)))
            {
                VegetationGridPoint[] gridPoints;
                using (var _ = VegetationPerformanceLog.Measure("grid/uv: native rasterize"))
                {
                    gridPoints = Helpers.RasterizeVegetationGridPoints(
                        coreMesh,
                        gridSpacing,
                        distributionSeed,
                        (float)jitter,
                        out resolvedSeed,
                        out gridWidth,
                        out bounds,
                        out originX,
                        out originY);
                }
                if (gridPoints.Length == 0)
                    return Array.Empty<VegetationPlacement>();

                var placements = new VegetationPlacement[gridPoints.Length];
                using (var _ = VegetationPerformanceLog.Measure("grid/uv: jitter and create placements"))
                {
                    for (int i = 0; i < gridPoints.Length; ++i)
                    {
                        VegetationGridPoint gridPoint = gridPoints[i];
                        var point = new Point3d(gridPoint.Point.X, gridPoint.Point.Y, gridPoint.Point.Z);
                        // Each grid point is shifted by up to half a cell times jitter and snapped
                        // back onto the mesh, using the point's own seed so the offset is
                        // repeatable.
                        point = ApplyAreaJitter(
                            mesh,
                            point,
                            spacing,
                            jitter,
                            gridPoint.Seed);
                        // The seed overload is used, so scale and yaw follow the grid point's seed
                        // rather than its position in the array.
                        placements[i] = CreateDistributedPlacement(point, gridPoint.Seed, minScale, maxScale);
                    }
                }
                VegetationPerformanceLog.SetMetric("placements", placements.Length);
                return placements;
            }
        }

        private static VegetationPlacement[] FromMeshProjectedGrid(
            Mesh mesh,
            double spacing,
            int distributionSeed,
            double jitter,
            double minScale,
            double maxScale,
            CoreMesh sharedCoreMesh)
        {
            if (mesh == null || spacing <= 0)
                return Array.Empty<VegetationPlacement>();

            // Jitter is clamped to 0..1 and the scale range is normalized before anything is
            // handed to native code.
            jitter = Math.Max(0.0, Math.Min(1.0, jitter));
            NormalizeScaleRange(ref minScale, ref maxScale);

            // A core mesh supplied by the caller is borrowed and left undisposed; only a mesh
            // converted here is disposed in the finally block.
            CoreMesh coreMesh = sharedCoreMesh;
            bool ownCore = false;
            if (coreMesh == null)
            {
                coreMesh = MeasureResult("grid/projected: rhino mesh to core mesh", () => mesh.ToCoreMesh());
                ownCore = true;
            }

            try
            {
                int count;
                int gridWidth;
                int originRow;
                int originColumn;
                using (var _ = VegetationPerformanceLog.Measure("grid/projected: native rasterize"))
                {
                    count = coreMesh.RasterizeProjectedVegetationGrid(
                        (float)spacing,
                        distributionSeed,
                        (float)jitter,
                        (float)ProjectedGridNormalZThreshold,
                        out originRow,
                        out originColumn,
                        out gridWidth);
                }
                // A zero count or width means nothing was rasterized, which sends FromMeshGrid to
                // the UV fallback.
                if (count <= 0 || gridWidth <= 0)
                    return Array.Empty<VegetationPlacement>();

                float[] points;
                int[] indices;
                using (var _ = VegetationPerformanceLog.Measure("grid/projected: copy native buffers"))
                {
                    points = coreMesh.GetValidPoints();
                    indices = coreMesh.GetValidIndices();
                }
                // The points buffer holds three floats per grid point and the indices buffer one
                // cell number each; any other length aborts with an exception rather than
                // misreading the buffers.
                if (points.Length != count * 3 || indices.Length != count)
                    throw new InvalidOperationException("Native vegetation rasterizer returned inconsistent grid data.");

                var placements = new VegetationPlacement[count];
                using (var _ = VegetationPerformanceLog.Measure("grid/projected: create placements"))
                {
                    for (int i = 0; i < count; ++i)
                    {
                        // Cell numbers are row-major within the rasterized window. With gridWidth
                        // 10, origin row 3, origin column 5 and cell 23, the point sits at row 5,
                        // column 8. Seeding from those offset row and column values makes the seed
                        // depend on the cell's grid position rather than its place in the output.
                        int cell = indices[i];
                        int row = originRow + cell / gridWidth;
                        int column = originColumn + cell % gridWidth;
                        int seed = Helpers.CreateVegetationGridCellSeed(distributionSeed, row, column);
                        var point = new Point3d(
                            points[i * 3],
                            points[i * 3 + 1],
                            points[i * 3 + 2]);
                        placements[i] = CreateDistributedPlacement(point, seed, minScale, maxScale);
                    }
                }
                VegetationPerformanceLog.SetMetric("placements", placements.Length);
                return placements;
            }
            finally
            {
                if (ownCore)
                    coreMesh?.Dispose();
            }
        }

        /// <summary>
        /// Returns the input point unchanged for invalid input, for zero jitter, or when no mesh
        /// point lies within two spacings of the shifted candidate.
        /// </summary>
        private static Point3d ApplyAreaJitter(Mesh mesh, Point3d point, double spacing, double jitter, int cellSeed)
        {
            if (mesh == null || !point.IsValid || spacing <= 0.0)
                return point;

            jitter = Math.Max(0.0, Math.Min(1.0, jitter));
            // With a spacing of 4 and a jitter of 1, the offset on each axis is at most 2, which
            // is half a cell.
            double maxOffset = spacing * MaxAreaJitterCellFraction * jitter;
            if (maxOffset <= RhinoMath.ZeroTolerance)
                return point;

            // Unit yields a value in 0..1, so doubling it and subtracting one gives a signed
            // offset in -maxOffset..maxOffset.
            double offsetX = (Unit(cellSeed, 0x9E3779B9u) * 2.0 - 1.0) * maxOffset;
            double offsetY = (Unit(cellSeed, 0x85EBCA6Bu) * 2.0 - 1.0) * maxOffset;
            var candidate = new Point3d(point.X + offsetX, point.Y + offsetY, point.Z);
            double searchDistance = Math.Max(spacing * 2.0, RhinoMath.SqrtEpsilon);
            // The candidate keeps the original Z, and the closest-point search pulls it back onto
            // the surface; ClosestPoint returns a negative face index when nothing is found within
            // the distance.
            if (mesh.ClosestPoint(candidate, out Point3d projected, searchDistance) < 0 || !projected.IsValid)
                return point;

            return projected;
        }

        private static VegetationPlacement CreateDistributedPlacement(
            Point3d point,
            int index,
            int distributionSeed,
            double minScale,
            double maxScale)
        {
            // Sequence hashing turns the running index into a per-placement seed.
            int seed = HashSequenceIndex(distributionSeed, index);
            return CreateDistributedPlacement(point, seed, minScale, maxScale);
        }

        private static VegetationPlacement CreateDistributedPlacement(
            Point3d point,
            int seed,
            double minScale,
            double maxScale)
        {
            NormalizeScaleRange(ref minScale, ref maxScale);
            // With the default range of 0.8 to 1.2 and a unit draw of 0.5, the scale is 1.0; the
            // yaw covers a full turn.
            double scale = minScale + Unit(seed, ScaleSalt) * (maxScale - minScale);
            double yaw = Unit(seed, YawSalt) * Math.PI * 2.0;
            return new VegetationPlacement(CreateUprightPlane(point, yaw), scale, seed);
        }

        /// <summary>
        /// Recomputes the scale from each stored seed with the same salt used at creation.
        /// Orientation and seed are kept, so the result matches what creation with the new range
        /// would produce.
        /// </summary>
        public static VegetationPlacement[] WithScaleRange(
            VegetationPlacement[] placements,
            double minScale,
            double maxScale)
        {
            NormalizeScaleRange(ref minScale, ref maxScale);
            var adjusted = new VegetationPlacement[placements.Length];
            for (int i = 0; i < placements.Length; ++i)
            {
                VegetationPlacement input = placements[i];
                double scale = minScale + Unit(input.Seed, ScaleSalt) * (maxScale - minScale);
                adjusted[i] = new VegetationPlacement(input.Orientation, scale, input.Seed);
            }
            return adjusted;
        }

        /// <summary>
        /// Invalid or non-positive bounds fall back to the defaults, both bounds are floored at
        /// 0.01, and reversed bounds are swapped; for example, 1.5 and 0 become 1.2 and 1.5.
        /// </summary>
        public static void NormalizeScaleRange(ref double minScale, ref double maxScale)
        {
            if (!RhinoMath.IsValidDouble(minScale) || minScale <= 0)
                minScale = DefaultMinScale;
            if (!RhinoMath.IsValidDouble(maxScale) || maxScale <= 0)
                maxScale = DefaultMaxScale;

            minScale = Math.Max(0.01, minScale);
            maxScale = Math.Max(0.01, maxScale);
            if (minScale > maxScale)
            {
                double temp = minScale;
                minScale = maxScale;
                maxScale = temp;
            }
        }

        /// <summary>
        /// Both axes lie in the world XY plane, so the plane's normal is world Z and only the
        /// heading varies.
        /// </summary>
        private static Plane CreateUprightPlane(Point3d point, double yaw)
        {
            var xAxis = new Vector3d(Math.Cos(yaw), Math.Sin(yaw), 0.0);
            var yAxis = new Vector3d(-Math.Sin(yaw), Math.Cos(yaw), 0.0);
            return new Plane(point, xAxis, yAxis);
        }

        private static double Unit(int seed, uint salt)
        {
            // Dividing the mixed 32-bit value by its maximum gives a number from 0 to 1 inclusive.
            return Mix((uint)seed ^ salt) / 4294967295.0;
        }

        public static int HashGuid(Guid id)
        {
            // The empty Guid maps to 0 without hashing.
            if (id == Guid.Empty)
                return 0;

            byte[] bytes = id.ToByteArray();
            int hash = 17;
            for (int i = 0; i < bytes.Length; ++i)
                hash = hash * 397 ^ bytes[i];
            return hash;
        }

        private static int HashSequenceIndex(int distributionSeed, int index)
        {
            // A zero distribution seed is replaced by a fixed nonzero value before it is combined
            // with the index.
            int seed = distributionSeed == 0 ? 1729 : distributionSeed;
            return seed * 397 ^ index;
        }

        private static uint Mix(uint value)
        {
            value ^= value >> 16;
            value *= 0x7FEB352Du;
            value ^= value >> 15;
            value *= 0x846CA68Bu;
            value ^= value >> 16;
            return value;
        }

        /// <summary>
        /// Times the factory call as a named step and returns its result.
        /// </summary>
        private static T MeasureResult<T>(string name, Func<T> factory)
        {
            using (VegetationPerformanceLog.Measure(name))
                return factory();
        }
    }
}
