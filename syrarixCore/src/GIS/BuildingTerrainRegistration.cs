/*
 * Aligns building meshes vertically with a terrain height function that takes and returns meters,
 * while mesh coordinates are in document units scaled by metersToDoc. EstimateVerticalOffset takes
 * a median of per-mesh offsets from TryEstimateMeshOffset, which samples terrain under each mesh's
 * low vertices, and reports whether one shared shift should be applied. CorrectBuriedOutliers and
 * CorrectBuriedOutlier lift single meshes whose base lies well below the median terrain under
 * their footprint. PlaceGroundRelativeBuilding seats ground-relative meshes on the lowest terrain
 * under them. Each path that moves a mesh ends in ApplyVerticalOffset, which translates it along
 * Z.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using syrarix.Core.Geometry;

namespace syrarix.Core.GIS;

public static class BuildingTerrainRegistration
{
    /// <summary>
    /// EstimateVerticalOffset reports not-applied when fewer per-mesh estimates than this succeed.
    /// </summary>
    private const int MinRegisteredMeshes = 3;
    /// <summary>
    /// Cap on terrain samples per mesh in TryEstimateMeshOffset; the candidate base vertices are
    /// strided so the samples spread across all of them.
    /// </summary>
    private const int MaxSamplesPerMesh = 16;
    /// <summary>
    /// Band of shift magnitudes in meters: a median under 0.75 is not applied, and anything above
    /// 150 is rejected, whether a single sample, a per-mesh median, the shared median or a burial
    /// correction.
    /// </summary>
    private const double MinAppliedOffsetMeters = 0.75;
    private const double MaxAppliedOffsetMeters = 150.0;

    /// <summary>
    /// Each offset is terrain height minus model base height in meters, so a positive value means
    /// the buildings must move up. Null input or a non-positive metersToDoc returns None.
    /// </summary>
    public static BuildingTerrainRegistrationResult EstimateVerticalOffset(
        IEnumerable<CoreMesh> meshes,
        Func<double, double, double> terrainHeightMeters,
        double metersToDoc)
    {
        if (meshes == null || terrainHeightMeters == null || metersToDoc <= 0.0)
        {
            return BuildingTerrainRegistrationResult.None;
        }

        var offsets = new List<double>();
        var sampleCount = 0;

        foreach (var mesh in meshes)
        {
            if (TryEstimateMeshOffset(mesh, terrainHeightMeters, metersToDoc, out var offset, out var meshSamples))
            {
                offsets.Add(offset);
                sampleCount += meshSamples;
            }
        }

        if (offsets.Count < MinRegisteredMeshes)
        {
            // Too few meshes gives no shift, a zero offset and a NaN spread, but the mesh and
            // sample counts are still reported.
            return new BuildingTerrainRegistrationResult(false, 0.0, offsets.Count, sampleCount, double.NaN);
        }

        // The median absolute deviation of the per-mesh offsets is only reported as the spread;
        // the decision below uses a wider tolerance.
        var median = Median(offsets);
        var abs = offsets.Select(x => Math.Abs(x - median)).ToList();
        var medianAbs = Median(abs);
        // Tolerance is 3 m or 35% of the median, whichever is larger. Example: offsets 10, 11, 12
        // and 40 give median 11.5 and tolerance 4.025, so 10, 11 and 12 are inliers; ceil(4 * 0.6)
        // = 3 are required, and 11.5 m is applied.
        var inlierTolerance = Math.Max(3.0, Math.Abs(median) * 0.35);
        var inliers = offsets.Count(x => Math.Abs(x - median) <= inlierTolerance);
        // At least 60% of meshes must agree with the median, and its magnitude must lie in the
        // 0.75 to 150 m band; otherwise the returned offset is zero.
        var applied = inliers >= Math.Ceiling(offsets.Count * 0.6)
            && Math.Abs(median) >= MinAppliedOffsetMeters
            && Math.Abs(median) <= MaxAppliedOffsetMeters;

        return new BuildingTerrainRegistrationResult(
            applied,
            applied ? median : 0.0,
            offsets.Count,
            sampleCount,
            medianAbs);
    }

    /// <summary>
    /// Moves the mesh along Z by offsetMeters converted to document units. Offsets of 1e-6 document
    /// units or less, and non-finite ones, leave the mesh untouched.
    /// </summary>
    public static void ApplyVerticalOffset(CoreMesh mesh, double offsetMeters, double metersToDoc)
    {
        if (mesh == null || metersToDoc <= 0.0)
        {
            return;
        }

        var offsetDocUnits = offsetMeters * metersToDoc;
        if (!double.IsFinite(offsetDocUnits) || Math.Abs(offsetDocUnits) <= 0.000001)
        {
            return;
        }

        // Identity matrix with offsetDocUnits at index 11, which is the Z translation of a
        // row-major 4x4 matrix.
        mesh.Transform(new[]
        {
            1.0, 0.0, 0.0, 0.0,
            0.0, 1.0, 0.0, 0.0,
            0.0, 0.0, 1.0, offsetDocUnits,
            0.0, 0.0, 0.0, 1.0,
        });
    }

    // Lifts a whole mesh whose base sits below the terrain sampled under its footprint.
    public const double DefaultBurialThresholdMeters = 1.5;
    /// <summary>
    /// Used as the percentile of sorted vertex Z taken as a mesh's base in CorrectBuriedOutlier,
    /// and as the fraction of bounding-box height that forms the base band in
    /// TryEstimateMeshOffset.
    /// </summary>
    private const double BaseElevationPercentile = 0.05;

    /// <summary>
    /// Runs CorrectBuriedOutlier on every mesh and returns how many were lifted; the logger is
    /// called only when at least one was.
    /// </summary>
    public static int CorrectBuriedOutliers(
        IEnumerable<CoreMesh> meshes,
        Func<double, double, double> terrainHeightMeters,
        double metersToDoc,
        double burialThresholdMeters = DefaultBurialThresholdMeters,
        Action<string> logger = null)
    {
        if (meshes == null || terrainHeightMeters == null || metersToDoc <= 0.0)
        {
            return 0;
        }

        var corrected = 0;
        foreach (var mesh in meshes)
        {
            if (CorrectBuriedOutlier(mesh, terrainHeightMeters, metersToDoc, burialThresholdMeters))
            {
                corrected++;
            }
        }

        if (corrected > 0)
        {
            logger?.Invoke($"Buildings: lifted {corrected} buried outlier{(corrected == 1 ? "" : "s")} to terrain.");
        }

        return corrected;
    }

    /// <summary>
    /// Samples terrain at the footprint center and at the four points halfway between the center
    /// and each corner. Example: X 0..8 and Y 0..4 give (4,2), (2,1), (6,1), (2,3) and (6,3).
    /// Document coordinates are divided by metersToDoc before lookup, and NaN is returned when no
    /// sample is finite.
    /// </summary>
    private static double SampleFootprintTerrainMeters(
        double minXDoc,
        double maxXDoc,
        double minYDoc,
        double maxYDoc,
        Func<double, double, double> terrainHeightMeters,
        double metersToDoc)
    {
        var cxDoc = (minXDoc + maxXDoc) * 0.5;
        var cyDoc = (minYDoc + maxYDoc) * 0.5;
        var qxDoc = (cxDoc + minXDoc) * 0.5;
        var qzDoc = (cxDoc + maxXDoc) * 0.5;
        var qyDoc = (cyDoc + minYDoc) * 0.5;
        var qyMaxDoc = (cyDoc + maxYDoc) * 0.5;
        var xsDoc = new[] { cxDoc, qxDoc, qzDoc, qxDoc, qzDoc };
        var ysDoc = new[] { cyDoc, qyDoc, qyDoc, qyMaxDoc, qyMaxDoc };

        // Median, not the absolute low: one wrong sample would condemn a whole
        // building to be lifted onto the street.
        var values = new List<double>(xsDoc.Length);
        for (var i = 0; i < xsDoc.Length; i++)
        {
            var y = terrainHeightMeters(xsDoc[i] / metersToDoc, ysDoc[i] / metersToDoc);
            if (double.IsFinite(y))
            {
                values.Add(y);
            }
        }
        return Median(values);
    }

    /// <summary>
    /// Lifts the mesh by terrain minus base when that exceeds the threshold, and returns true only
    /// when it moved the mesh. Meshes sitting above the terrain, or buried by more than 150 m, are
    /// left as they are.
    /// </summary>
    public static bool CorrectBuriedOutlier(
        CoreMesh mesh,
        Func<double, double, double> terrainHeightMeters,
        double metersToDoc,
        double burialThresholdMeters = DefaultBurialThresholdMeters)
    {
        if (mesh == null || terrainHeightMeters == null || metersToDoc <= 0.0)
        {
            return false;
        }

        // A negative or non-finite threshold makes the method return false without touching the
        // mesh.
        if (!double.IsFinite(burialThresholdMeters) || burialThresholdMeters < 0.0)
        {
            return false;
        }

        if (mesh.VertexCount <= 0 || mesh.VertexPointer == IntPtr.Zero)
        {
            return false;
        }

        var vertexCount = mesh.VertexCount;
        var vertices = new float[checked(vertexCount * 3)];
        // Copies the native vertex buffer as packed x, y, z floats; checked makes an overflowing
        // count throw instead of sizing the array wrongly.
        Marshal.Copy(mesh.VertexPointer, vertices, 0, vertices.Length);

        var minX = double.MaxValue;
        var maxX = double.MinValue;
        var minY = double.MaxValue;
        var maxY = double.MinValue;
        var zValues = new double[vertexCount];
        for (var i = 0; i < vertexCount; i++)
        {
            var x = (double)vertices[i * 3];
            var y = (double)vertices[i * 3 + 1];
            if (x < minX) minX = x;
            if (x > maxX) maxX = x;
            if (y < minY) minY = y;
            if (y > maxY) maxY = y;
            zValues[i] = vertices[i * 3 + 2];
        }

        // NaN coordinates fail every comparison above, so if all X or all Y values are NaN the
        // bounds stay at MaxValue and MinValue and the min > max test rejects the mesh.
        if (!double.IsFinite(minX) || !double.IsFinite(maxX)
            || !double.IsFinite(minY) || !double.IsFinite(maxY)
            || minX > maxX || minY > maxY)
        {
            return false;
        }

        Array.Sort(zValues);
        // Takes roughly the 5th percentile of Z rather than the minimum, so a few stray low
        // vertices do not set the base. Example: 100 vertices give index floor(99 * 0.05) = 4, the
        // fifth lowest; with fewer than 21 vertices it is the lowest.
        var percentileIndex = (int)Math.Floor((vertexCount - 1) * BaseElevationPercentile);
        var baseZMeters = zValues[percentileIndex] / metersToDoc;
        if (!double.IsFinite(baseZMeters))
        {
            return false;
        }

        var terrainY = SampleFootprintTerrainMeters(minX, maxX, minY, maxY, terrainHeightMeters, metersToDoc);
        if (!double.IsFinite(terrainY))
        {
            return false;
        }

        // Example: terrain 12 m and base 9 m give 3 m, which is above the 1.5 m default, so the
        // mesh is raised 3 m.
        var correctionMeters = terrainY - baseZMeters;

        if (correctionMeters <= burialThresholdMeters)
        {
            return false;
        }

        if (correctionMeters > MaxAppliedOffsetMeters)
        {
            return false;
        }

        ApplyVerticalOffset(mesh, correctionMeters, metersToDoc);
        return true;
    }

    /// <summary>
    /// Estimates one mesh's offset as the median of terrain minus vertex Z over up to 16 low
    /// vertices. The out values are set even when it returns false for a median beyond 150 m.
    /// </summary>
    private static bool TryEstimateMeshOffset(
        CoreMesh mesh,
        Func<double, double, double> terrainHeightMeters,
        double metersToDoc,
        out double offsetMeters,
        out int sampleCount)
    {
        offsetMeters = 0.0;
        sampleCount = 0;

        if (mesh == null || mesh.VertexCount <= 0 || mesh.VertexPointer == IntPtr.Zero)
        {
            return false;
        }

        var bbox = mesh.BoundingBoxWorld;
        if (!IsFiniteBoundingBox(bbox))
        {
            return false;
        }

        var vertexCount = mesh.VertexCount;
        var vertices = new float[checked(vertexCount * 3)];
        Marshal.Copy(mesh.VertexPointer, vertices, 0, vertices.Length);

        var heightMeters = (bbox.Max.Z - bbox.Min.Z);
        // The base band is 5% of the bounding box Z extent, clamped to 0.35 to 2.0 times
        // metersToDoc. Example with metersToDoc 1: extent 20 gives 1.0, extent 100 gives 2.0 and
        // extent 4 gives 0.35.
        var offsetBand = Math.Max(0.35 * metersToDoc, Math.Min(2.0 * metersToDoc, heightMeters * BaseElevationPercentile));
        var baseMaxZ = bbox.Min.Z + offsetBand;

        var offsets = new List<double>();
        var candidateVertexIndices = new List<int>();

        for (var i = 0; i < vertices.Length; i += 3)
        {
            if (vertices[i + 2] <= baseMaxZ)
            {
                // Stores the array index of the vertex's x, a multiple of 3, which is what
                // AddOffsetSample expects.
                candidateVertexIndices.Add(i);
            }
        }

        // The stride spreads samples over all candidates: 40 candidates give stride 3 and samples
        // at 0, 3, ..., 39, 14 in all.
        var stride = Math.Max(1, (int)Math.Ceiling(candidateVertexIndices.Count / (double)MaxSamplesPerMesh));
        for (var candidateIndex = 0; candidateIndex < candidateVertexIndices.Count && offsets.Count < MaxSamplesPerMesh; candidateIndex += stride)
        {
            AddOffsetSample(candidateVertexIndices[candidateIndex], vertices, terrainHeightMeters, metersToDoc, offsets);
        }

        // When no base vertex yields a usable sample, one sample is taken at the bounding box
        // center against the box's lowest Z; this one is not checked against the 150 m limit until
        // the return.
        if (offsets.Count == 0)
        {
            var centerX = (bbox.Min.X + bbox.Max.X) * 0.5 / metersToDoc;
            var centerY = (bbox.Min.Y + bbox.Max.Y) * 0.5 / metersToDoc;
            var terrainY = terrainHeightMeters(centerX, centerY);
            if (double.IsFinite(terrainY))
            {
                var modelY = bbox.Min.Z / metersToDoc;
                offsets.Add(terrainY - modelY);
            }
        }

        if (offsets.Count == 0)
        {
            return false;
        }

        offsetMeters = Median(offsets);
        sampleCount = offsets.Count;
        return Math.Abs(offsetMeters) <= MaxAppliedOffsetMeters;
    }

    /// <summary>
    /// Appends terrain minus vertex Z in meters for the vertex whose x sits at vertexIndex;
    /// non-finite terrain and offsets beyond 150 m add nothing.
    /// </summary>
    private static void AddOffsetSample(
        int vertexIndex,
        float[] vertices,
        Func<double, double, double> terrainHeightMeters,
        double metersToDoc,
        List<double> offsets)
    {
        var localXMeters = vertices[vertexIndex] / metersToDoc;
        var localYMeters = vertices[vertexIndex + 1] / metersToDoc;
        var modelYMeters = vertices[vertexIndex + 2] / metersToDoc;
        var terrainYMeters = terrainHeightMeters(localXMeters, localYMeters);
        if (!double.IsFinite(terrainYMeters))
        {
            return;
        }

        var offset = terrainYMeters - modelYMeters;
        if (Math.Abs(offset) <= MaxAppliedOffsetMeters)
        {
            offsets.Add(offset);
        }
    }

    /// <summary>
    /// Sorts a copy, so the caller's list keeps its order. An even count averages the two middle
    /// values, so 1, 3, 4, 10 gives 3.5. Null or empty input gives NaN, which CorrectBuriedOutlier
    /// checks after footprint sampling.
    /// </summary>
    private static double Median(IList<double> values)
    {
        if (values == null || values.Count == 0)
        {
            return double.NaN;
        }

        var ordered = values.OrderBy(x => x).ToArray();
        var mid = ordered.Length / 2;
        return ordered.Length % 2 == 1
            ? ordered[mid]
            : (ordered[mid - 1] + ordered[mid]) * 0.5;
    }

    /// <summary>
    /// Requires every corner coordinate to be finite and min not above max on each axis; a flat box
    /// with equal Z values is accepted.
    /// </summary>
    private static bool IsFiniteBoundingBox(BoundingBox bbox)
    {
        return double.IsFinite(bbox.Min.X)
            && double.IsFinite(bbox.Min.Y)
            && double.IsFinite(bbox.Min.Z)
            && double.IsFinite(bbox.Max.X)
            && double.IsFinite(bbox.Max.Y)
            && double.IsFinite(bbox.Max.Z)
            && bbox.Min.X <= bbox.Max.X
            && bbox.Min.Y <= bbox.Max.Y
            && bbox.Min.Z <= bbox.Max.Z;
    }

    /// <summary>
    /// Seats a mesh whose heights are relative to the ground: it is lifted by the lowest terrain
    /// height under its vertices. False, and the mesh left as it is, when no vertex has terrain.
    /// </summary>
    public static bool PlaceGroundRelativeBuilding(CoreMesh mesh, Func<double, double, double> terrainHeightMeters, double metersToDoc)
    {
        if (mesh == null || terrainHeightMeters == null || metersToDoc <= 0.0 || mesh.VertexCount <= 0 || mesh.VertexPointer == IntPtr.Zero)
            return false;
        // Samples terrain under every vertex, so cost grows with vertex count; the minimum finite
        // height, in meters, becomes the lift.
        var vertices = new float[checked(mesh.VertexCount * 3)];
        Marshal.Copy(mesh.VertexPointer, vertices, 0, vertices.Length);
        var ground = double.PositiveInfinity;
        for (var i = 0; i < vertices.Length; i += 3)
        {
            var h = terrainHeightMeters(vertices[i] / metersToDoc, vertices[i + 1] / metersToDoc);
            if (double.IsFinite(h)) ground = Math.Min(ground, h);
        }
        if (double.IsPositiveInfinity(ground))
            return false;
        // Returns true even when ApplyVerticalOffset skips a near-zero ground height.
        ApplyVerticalOffset(mesh, ground, metersToDoc);
        return true;
    }
}
