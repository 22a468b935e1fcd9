/*
 * Runs Core's wrappers over the native libraries end to end: building and sampling a terrain mesh,
 * ray and heightfield queries through OptixManager, a wind comfort run in LBMManager, stormwater
 * stepping with snapshots and statistics, and a paged point cloud asset written to disk and read
 * back. The first two tests share the 3 x 3 grid built from Elevations and Corners. Each test owns
 * its native objects through using. Order matters within a test: UVs are generated before
 * rasterising, a mesh is attached before it is queried, and device buffers are copied before they
 * are freed.
 */
using syrarix.Core;
using syrarix.Core.Geometry;

namespace syrarix.Tests.Native;

// The plug-in (syrarix) has a StormwaterManager of its own, visible to the tests.
using StormwaterManager = syrarix.Core.Geometry.StormwaterManager;

/// <summary>
/// The jobs that run on the product's native libraries, through Core's own wrappers, on the native
/// stand-in (stubs/native).
/// </summary>
public class NativeTests
{
    // A 3 x 3 grid over 2 x 2 model units, row 0 along the north edge (y = 2): the plane
    // z = 0.6 - 0.3 y + 0.1 x.
    private static readonly float[] Elevations = { 0, 0.1f, 0.2f, 0.3f, 0.4f, 0.5f, 0.6f, 0.7f, 0.8f };
    /// <summary>
    /// Four x,y corners, (0,2), (2,2), (0,0), (2,0): north-west, north-east, south-west,
    /// south-east. This order puts vertex 0 at (0, 2, 0) and vertex 8 at (2, 0, 0.8).
    /// </summary>
    private static readonly float[] Corners = { 0, 2, 2, 2, 0, 0, 2, 0 };

    /// <summary>
    /// Copies count floats out of native memory into a new array; the caller gives the count, for
    /// example 27 for nine xyz vertices.
    /// </summary>
    private static float[] Copy(IntPtr ptr, int count)
    {
        var values = new float[count];
        System.Runtime.InteropServices.Marshal.Copy(ptr, values, 0, count);
        return values;
    }

    [Fact]
    public void CoreMesh_KeepsItsGeometryAndRastersSamplePoints()
    {
        using var terrain = CoreMesh.CreateTerrainGrid(Elevations, 3, 3, Corners)!;
        Assert.Equal(9, terrain.VertexCount);
        // The 2 x 2 cells are split into two triangles each, which gives 8.
        Assert.Equal(8, terrain.TriangleCount);
        // Nine vertices of three floats each give 27 values.
        float[] vertices = Copy(terrain.VertexPointer, 27);
        Assert.Equal(new[] { 0f, 2f, 0f }, vertices[..3]);
        // Vertex 8 is the south-east corner: 0.6 - 0.3 * 0 + 0.1 * 2 = 0.8, the plane's highest
        // point.
        Assert.Equal(new[] { 2f, 0f, 0.8f }, vertices[24..]);
        Assert.Equal(0.8f, terrain.BoundingBoxWorld.Max.Z);

        // A copy moved up by 10 leaves the original where it was.
        using var moved = terrain.Duplicate();
        // The matrix is row-major, so element 11 (row 2, last column) is the z translation of 10.
        moved.Transform(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 10, 0, 0, 0, 1 });
        Assert.Equal(10.8f, moved.BoundingBoxWorld.Max.Z, 5);
        Assert.Equal(0.8f, terrain.BoundingBoxWorld.Max.Z);

        // Half-unit samples over the 2 x 2 UV layout: four by four land on the mesh.
        terrain.GenerateUVs(0f);
        // With samples 0.5 apart across 2 units, four land along each axis, which gives 16 hits.
        int hits = Helpers.RasterizeGridPoints(terrain, 0.5f, out int uCount, out int vCount, out _, out _, out _);
        Assert.Equal(16, hits);
        // 16 valid points of three floats each give 48.
        Assert.Equal(48, terrain.GetValidPoints().Length);
        Assert.All(terrain.GetValidIndices(), i => Assert.InRange(i, 0, uCount * vCount - 1));
        // Every third normal component is z; all of them are positive, so every sample faces up.
        Assert.All(terrain.GetValidNormals().Where((_, i) => i % 3 == 2), nz => Assert.True(nz > 0));

        // The plane leans 17.5° from up: a 10° filter drops every sample, and a reset brings them back.
        Assert.Equal(0, terrain.ApplyValidSampleFilters(0f, 10f, null!));
        // The reset returns the count that rasterising found, 16.
        Assert.Equal(16, terrain.ResetValidSampleFilters());
    }

    [Fact]
    public void OptixManager_AttachesMeshesAndAnswersRayAndHeightQueries()
    {
        Assert.True(OptixManager.IsSupported(out _));
        // Besides success, the test requires free memory above zero and a total at least as large
        // as the free amount.
        Assert.True(OptixManager.TryGetCudaMemoryInfo(out ulong free, out ulong total) && free > 0 && total >= free);

        using var terrain = CoreMesh.CreateTerrainGrid(Elevations, 3, 3, Corners)!;
        terrain.GenerateUVs(0f);
        int samples = Helpers.RasterizeGridPoints(terrain, 0.5f, out int width, out int height, out _, out _, out _);

        using var optix = new OptixManager();
        // Keep the id and the four out handles: DetachMesh needs all of them back at the end.
        uint id = optix.AttachTriangleMesh(terrain, width, height, out var points, out var indices, out var bitmap, out var latent);
        // One shadow factor comes back for each rasterised sample.
        float[] shadows = optix.ComputeShadowFactors(terrain.GetValidPoints(), samples, new Vector3f(0, 0, 1), 0.001f, id);
        Assert.Equal(samples, shadows.Length);

        // Straight down onto the middle vertex (z = 0.4) from z = 100.
        RayHit hit = optix.IntersectSingle(new Vector3f(1, 1, 100), new Vector3f(0, 0, -1));
        Assert.True(hit.hit);
        Assert.Equal(id, hit.meshId);
        // The middle vertex (1, 1) sits at 0.6 - 0.3 + 0.1 = 0.4, so a ray starting at z = 100
        // travels 99.6.
        Assert.Equal(99.6f, hit.tfar, 3);

        // One-unit cells centred on (0.5, 0.5), (1.5, 0.5), ...: the grid's heights, tagged with the mesh.
        var sample = optix.SampleHeightfieldWithSourceIds(0, 0, 2, 2, 1, 100);
        // A 2 x 2 area at a cell size of 1 gives four cells, x first and then y: (0.5, 0.5) gives
        // 0.6 - 0.15 + 0.05 = 0.5, and (1.5, 0.5) gives 0.6.
        var heights = new float[4];
        var sources = new uint[4];
        OptixManager.CopyDeviceBufferToHost(sample.TerrainDevicePtr, heights);
        OptixManager.CopyDeviceBufferToHost(sample.SourceIdsDevicePtr, sources);
        // The caller owns the device buffers and frees them only after copying; freeing them first
        // would leave nothing to read.
        OptixManager.FreeDeviceBuffer(sample.TerrainDevicePtr);
        OptixManager.FreeDeviceBuffer(sample.SourceIdsDevicePtr);
        Assert.Equal(new[] { 0.5, 0.6, 0.2, 0.3 }, heights.Select(h => Math.Round(h, 5)));
        Assert.All(sources, s => Assert.Equal(id, s));

        // The query box from (-1, -1) to (3, 3) covers the whole mesh, so the range spans the
        // grid's lowest and highest elevations.
        Assert.True(optix.TryComputeVerticalRange(-1, -1, 3, 3, out float minZ, out float maxZ));
        Assert.Equal((0f, 0.8f), (minZ, maxZ));
        optix.DetachMesh(id, points, indices, bitmap, latent);
        // After detaching, the same downward ray no longer hits anything.
        Assert.False(optix.IntersectSingle(new Vector3f(1, 1, 100), new Vector3f(0, 0, -1)).hit);
    }

    [Fact]
    public void LBMManager_RunsAWindComfortStudyToCompletion()
    {
        // At 0.5 cells per metre the 20 x 10 x 5 extent gives 10 x 5 cells, and the 2.5 height
        // cells round up to 3; each cell is 1 / 0.5 = 2 m.
        using var solver = new LBMManager(20, 10, 5, cellsPerMeter: 0.5);
        Assert.Equal((10, 5, 3), (solver.GridWidth, solver.GridDepth, solver.GridHeight));
        Assert.Equal(2f, solver.CellSizeMeters);
        // One flag per cell: 10 * 5 * 3 = 150.
        Assert.Equal(10 * 5 * 3, solver.GetCellFlags().Length);

        // Four xyz points, with the count given separately.
        solver.SetSelectedPoints(new float[] { 1, 1, 1, 2, 2, 1, 3, 3, 1, 4, 4, 1 }, 4);
        solver.SetInletVelocity(5f);
        var progress = new List<(int, int)>();
        solver.SetWindComfortProgressCallback((done, total) => progress.Add((done, total)));
        solver.StartSimulation();

        // Three directions weighted 0.5, 0.25 and 0.25. The call returns null, and the run is
        // already complete when it returns, with the callback fired once per direction.
        Assert.Null(solver.StartWindComfort(3, 100, 100, new float[] { 0.5f, 0.25f, 0.25f }, true));
        Assert.True(solver.IsWindComfortComplete);
        Assert.Equal(new[] { (1, 3), (2, 3), (3, 3) }, progress);
        // Three directions times four selected points give 12 speeds.
        Assert.Equal(12, solver.GetAllDirectionSpeeds()!.Length);
        var ratios = solver.GetSpeedRatios()!;
        Assert.Equal(3, ratios.Length);
        Assert.All(ratios, r => Assert.Equal(4, r.Length));
        Assert.Equal(4, solver.GetComfortResults(4)!.Length);

        solver.StopSimulation();
    }

    [Fact]
    public void StormwaterManager_StepsAndRecordsSnapshotsOfItsGrids()
    {
        const int width = 4, height = 3;
        // The terrain is a ramp whose cell i has height i, from 0 to 11.
        var terrain = Enumerable.Range(0, width * height).Select(i => (float)i).ToArray();
        using var solver = new StormwaterManager(terrain, width, height, 1f, 0.01f, 30f);
        solver.SetSurfaceTypes(new byte[width * height]);
        solver.SetRainRate(50f);
        // The ten 0.01 s steps below produce snapshots at 0, 0.05 and 0.1 s.
        solver.CreateSnapshotBuffer(0.05, 1.0);

        // Even-numbered cells start 0.2 deep and odd ones dry.
        var depth = Enumerable.Range(0, width * height).Select(i => i % 2 == 0 ? 0.2f : 0f).ToArray();
        solver.UploadWaterDepth(depth);
        solver.Step(10);
        Assert.True(solver.IsStepBatchComplete);
        Assert.Equal(10, solver.Iteration);
        // Ten steps give 0.1 s of simulated time.
        Assert.Equal(0.1, solver.SimulationTime, 6);
        // The test expects the uploaded depths unchanged after the steps, both as current and as
        // maximum depth.
        Assert.Equal(depth, solver.GetWaterDepth());
        Assert.Equal(depth, solver.GetMaxWaterDepth());

        // Snapshots at 0, 0.05 and 0.1 s; the first holds the grid before the upload.
        Assert.Equal(3, solver.SnapshotCount);
        Assert.Equal(0.05, solver.GetSnapshotTime(1), 6);
        Assert.All(solver.GetSnapshotDepth(0), d => Assert.Equal(0f, d));
        Assert.Equal(depth, solver.GetSnapshotDepth(2));

        // Depth histogram in 0.1 m buckets over the masked cells: the wet cells of the first row.
        var mask = new byte[width * height];
        // The mask covers cells 0 to 3, the first row, in which cells 0 and 2 are wet.
        mask[0] = mask[1] = mask[2] = mask[3] = 1;
        Assert.True(solver.TrySetStatisticsMask(mask));
        var histogram = new int[5];
        // Only the two wet masked cells are counted; 0.2 m falls in bucket 0.2 / 0.1 = 2.
        Assert.True(solver.TryComputeStatistics(false, 0.01f, 0f, 0.1f, 5, 0f, 1f, false, 0f, 0f, histogram, out int population));
        Assert.Equal(2, population);
        Assert.Equal(new[] { 0, 0, 2, 0, 0 }, histogram);
    }

    [Fact]
    public void PointCloudAsset_WrittenInChunksReadsBackPageByPage()
    {
        // A unique temporary path, deleted in the finally block.
        string path = Path.Combine(Path.GetTempPath(), $"syrarix-{Guid.NewGuid():N}.jpc");
        var guid = Guid.NewGuid();
        // Ten points: x runs from 1000 to 1009, y from 2000 down to 1991, and z from 0 to 4.5,
        // which matches the bounds checked below.
        var positions = Enumerable.Range(0, 10).SelectMany(i => new double[] { 1000 + i, 2000 - i, i * 0.5 }).ToArray();
        var colors = Enumerable.Range(0, 10).Select(i => 0x010203 * i).ToArray();
        var classes = Enumerable.Range(0, 10).Select(i => (double)(i % 3)).ToArray();
        try
        {
            using (var writer = new CorePointCloudAssetWriter(path, targetPointsPerPage: 4, assetGuid: guid))
            {
                // The first chunk holds points 0 to 5.
                writer.AddXyzRgbClass(positions, colors, classes, 6);
                // positions[18..] starts at point 6 (3 * 6 = 18), so this chunk adds the last four
                // points.
                writer.AddXyzRgbClass(positions[18..], colors[6..], classes[6..], 4);
                writer.Finish();
            }

            using var asset = CorePointCloudAsset.Open(path);
            var info = asset.GetInfo();
            Assert.Equal(guid, info.AssetGuid);
            Assert.Equal(10ul, info.PointCount);
            // Ten points at four per page give three pages of 4, 4 and 2.
            Assert.Equal(3ul, info.PageCount);
            Assert.Equal(new CorePointCloudBounds(1000, 1991, 0, 1009, 2000, 4.5), info.Bounds);

            for (ulong p = 0; p < info.PageCount; p++)
            {
                var page = asset.ReadPageF32RgbClass(p);
                var ids = asset.ReadPagePointIds(p);
                Assert.Equal(ids.Length, page.PointCount);
                for (int i = 0; i < page.PointCount; i++)
                {
                    // Page order need not match input order, so each point id maps back to its
                    // input index. Positions are rebuilt by adding the page origin, with
                    // four-decimal tolerance.
                    int n = (int)ids[i];
                    Assert.Equal(positions[3 * n], page.Origin.X + page.Positions[3 * i], 4);
                    Assert.Equal(positions[3 * n + 1], page.Origin.Y + page.Positions[3 * i + 1], 4);
                    Assert.Equal(positions[3 * n + 2], page.Origin.Z + page.Positions[3 * i + 2], 4);
                    // The colour fills the low 24 bits and the class the top byte; << binds
                    // tighter than |. For point 5 that is 0x050A0F | 2 << 24 = 0x02050A0F.
                    Assert.Equal((uint)colors[n] | (uint)classes[n] << 24, page.VisualAttributes[i]);
                }
            }

            // Every second point of the last page (points 8 and 9).
            Assert.Equal(1, asset.ReadPageRenderF32RgbClass(2, 2).PointCount);
        }
        finally
        {
            File.Delete(path);
        }
        // Once the file is deleted, opening it throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => CorePointCloudAsset.Open(path));
    }
}
