/*
 * Turns daylight sensor scores into colored bitmap frames for analysis meshes, publishes them as a
 * generation-tagged snapshot, and later copies those frames into mesh display buffers on a
 * throttled pull. PublishDaylightDisplayFramesCore builds frames outside any lock, then merges
 * them into _latestDaylightDisplay under _daylightDisplayPublicationLock;
 * PullLatestDaylightDisplay reads that snapshot and swaps buffers for each mesh side. For the
 * spatial metric, ApplySpatialSdaResults fills unsolved sensors from a display owner chosen by a
 * DaylightSpatialSamplePlan, whose connectivity comes from a union-find over edge-sharing
 * triangles, cached per mesh. Optical property changes are queued in a locked dictionary and
 * applied later by a flush that drains it.
 */
using syrarix.Core;
using syrarix.Core.Geometry;
using syrarix.Data.Interfaces;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using SkiaSharp;
using System.Drawing;

namespace syrarix;

partial class DaylightManager
{
    internal sealed partial record DaylightSpatialDisplayProgress(
        int Stride, int LevelIndex, int TotalLevels, int CompletedWholeGridLevel,
        int Samples, int BounceCap, bool BackSide,
        int CompletedWeather, int TotalWeather,
        double ProcessedDuration, double TotalDuration,
        int CompletedFrontSensors, int TotalFrontSensors,
        int CompletedBackSensors, int TotalBackSensors)
    {
        public DateTime? LastWeatherIntervalStart { get; init; }
        public int LastWeatherDurationMinutes { get; init; }
        public int ComputedSensors => CompletedFrontSensors + CompletedBackSensors;
        public int TotalSensors => TotalFrontSensors + TotalBackSensors;
        /// <summary>
        /// Uses exact double equality, so the tile year counts as complete only when the processed
        /// duration has reached exactly the total duration, with no tolerance.
        /// </summary>
        public bool IsTileYearComplete => CompletedWeather == TotalWeather
            && ProcessedDuration == TotalDuration;
        public bool HasUncomputedSensors => ComputedSensors < TotalSensors;
    }

    /// <summary>
    /// Holds the connectivity labels for one mesh; they are reused only while the core mesh
    /// reference, the display geometry version and the sensor face ids all still match.
    /// </summary>
    private sealed class SpatialComponentEntry(
        CoreMesh core, int geometryVersion, uint[] faceIds, int[] components)
    {
        public CoreMesh Core { get; } = core;
        public int GeometryVersion { get; } = geometryVersion;
        public uint[] FaceIds { get; } = faceIds;
        public int[] Components { get; } = components;
    }

    /// <summary>
    /// Keyed weakly by mesh, so an entry lasts only as long as its AnalysisMesh is reachable
    /// elsewhere.
    /// </summary>
    private static readonly
        System.Runtime.CompilerServices.ConditionalWeakTable<AnalysisMesh, SpatialComponentEntry>
        SpatialComponentCache = new();

    /// <summary>
    /// Scores, counts, indices and pending are flat arrays covering every mesh in order: mesh m
    /// owns the next counts[m] entries starting at localIndex. Each sensor score is scaled, clamped
    /// to 0..100 and written to both the latent map and a BGRA bitmap.
    /// </summary>
    private void PublishDaylightDisplayFramesCore(
        AnalysisMesh[] meshes,
        float[] scores,
        uint[] counts,
        uint[] indices,
        bool backSide,
        float scoreScale,
        int generation,
        float[]? previewScores,
        bool[]? pending = null)
    {
        // Stops early so no frames are built for a generation that has already been superseded.
        if (!IsDaylightDisplayGenerationCurrent(generation)) return;
        int appearanceVersion = Volatile.Read(in _daylightAppearanceVersion);
        var frames = new List<DaylightDisplayFrame>(meshes.Length);
        int localIndex = 0;
        var quality = LastDaylightProgressive;
        // Samples and bounces fall back to the current settings when no progressive quality has
        // been recorded; the spatial metric overrides both with its own progress.
        int reportedSamples = quality?.Samples ?? (int)InteriorSamples.CurrentValue;
        int reportedBounces = quality?.Bounces ?? (int)Math.Round(Bounces.CurrentValue);
        bool spatialMetric = IsSpatialDaylightAutonomyMetric();
        if (spatialMetric && LatestDaylightSpatialProgress is { } spatialProgress)
        {
            reportedSamples = spatialProgress.Samples;
            reportedBounces = spatialProgress.BounceCap;
        }
        var gradient = GetActiveDisplayGradient();
        Color[] swatch = gradient.ToArray(256);
        bool filtered = gradient.IsFilterActive;
        for (int m = 0; m < meshes.Length; m++)
        {
            var mesh = meshes[m];
            // A missing counts array, or one shorter than meshes, gives the mesh zero sensors, so
            // its frame holds only NaN latents and excluded pixels.
            int count = counts is not null && m < counts.Length ? checked((int)counts[m]) : 0;
            int pixels = checked(mesh.BitmapWidth * mesh.BitmapHeight);
            float[] latent = new float[pixels];
            // NaN marks texels that carry no result; only sensors that map to the bitmap overwrite
            // it.
            Array.Fill(latent, float.NaN);
            float[]? previewLatent = previewScores is null ? null : new float[pixels];
            previewLatent?.AsSpan().Fill(float.NaN);
            bool[]? previewResolved = previewScores is null ? null : new bool[pixels];
            var pixelsBytes = new byte[checked(pixels * 4)];
            FillExcludedDisplayPixels(pixelsBytes);
            int resolvedSensors = 0;
            for (int k = 0; k < count && localIndex + k < scores.Length; k++)
            {
                int validIndex = indices is not null && localIndex + k < indices.Length
                    ? checked((int)indices[localIndex + k]) : -1;
                if (TryMapValidIndexToBitmap(mesh, validIndex, out int bitmapIndex))
                {
                    // Math.Clamp lets NaN through, so an unsolved sensor stays NaN and is handled
                    // by the non-finite branch below.
                    float sda = Math.Clamp(scores[localIndex + k] * scoreScale, 0f, 100f);
                    latent[validIndex] = sda;
                    if (previewResolved is not null) previewResolved[validIndex] = true;
                    if (float.IsFinite(sda)) resolvedSensors++;
                    if (previewLatent is not null)
                    {
                        float previewSda = Math.Clamp(previewScores![localIndex + k] * scoreScale, 0f, 100f);
                        previewLatent[validIndex] = previewSda;
                    }
                    if (!float.IsFinite(sda))
                    {
                        // Unsolved sensors flagged as pending get a distinct pending paint; other
                        // non-finite sensors keep the excluded fill.
                        if (pending is not null && localIndex + k < pending.Length
                            && pending[localIndex + k])
                            PaintPendingDisplayPixel(pixelsBytes, bitmapIndex);
                        continue;
                    }
                    // When a gradient filter is active, values outside it are drawn as translucent
                    // grey (alpha 60) rather than coloured.
                    Color color = filtered && !gradient.IsValueInFilter(sda)
                        ? Color.FromArgb(60, 128, 128, 128)
                        : SampleGradientColor(gradient, swatch, sda);
                    // Four bytes per pixel, written in B, G, R, A order.
                    int rgba = bitmapIndex * 4;
                    pixelsBytes[rgba + 0] = color.B; pixelsBytes[rgba + 1] = color.G;
                    pixelsBytes[rgba + 2] = color.R; pixelsBytes[rgba + 3] = color.A;
                }
            }
            // Advances past this mesh's whole slice, even when some entries were skipped, so the
            // next mesh starts at its own offset.
            localIndex += count;
            frames.Add(new DaylightDisplayFrame(
                mesh, backSide, latent, pixelsBytes, count, appearanceVersion,
                Interlocked.Increment(ref _daylightDisplaySequence),
                new DaylightDisplayQuality(reportedSamples, reportedBounces,
                    resolvedSensors, count, spatialMetric),
                previewLatent, previewResolved));
        }
        lock (_daylightDisplayPublicationLock)
        {
            // Checked again under the lock, since the generation may have changed while the frames
            // were being built.
            if (!IsDaylightDisplayGenerationCurrent(generation)) return;
            var previous = Volatile.Read(in _latestDaylightDisplay);
            // Frames from the same generation are merged by (mesh id, side), so a partial publish
            // replaces only its own meshes; a new generation starts from an empty set.
            var combined = previous is not null && previous.Generation == generation
                ? previous.Frames.ToDictionary(frame => (frame.Mesh.Id, frame.BackSide))
                : [];
            foreach (var frame in frames)
            {
                combined[(frame.Mesh.Id, frame.BackSide)] = frame;
                // This mutation is protected by the same publication lock as the snapshot
                // write.
                if (frame.BackSide)
                {
                    // Cloned so the mesh and the published frame never share one latent array.
                    frame.Mesh.BackLatentMap = (float[])frame.Latent.Clone();
                    frame.Mesh.BackResultsEnabled = true;
                }
                else
                {
                    frame.Mesh.LatentMap = (float[])frame.Latent.Clone();
                    frame.Mesh.ValidPointCount = frame.ValidCount;
                }
            }
            // Aggregate quality reports the weakest sample and bounce counts across frames, summed
            // sensor totals, and a whole-year flag only if every frame has one.
            var combinedQuality = new DaylightDisplayQuality(
                combined.Values.Min(frame => frame.Quality.Samples),
                combined.Values.Min(frame => frame.Quality.BounceCap),
                combined.Values.Sum(frame => frame.Quality.ResolvedSensors),
                combined.Values.Sum(frame => frame.Quality.TotalSensors),
                combined.Values.All(frame => frame.Quality.WholeYearPerResolvedSensor));
            Volatile.Write(ref _latestDaylightDisplay,
                new DaylightDisplaySnapshot(
                    generation,
                    Interlocked.Increment(ref _daylightDisplaySequence),
                    combined.Values.ToArray(), combinedQuality,
                    previous is not null && previous.Generation == generation
                        ? previous.SpatialProgress
                        : null));
        }
        QueueDaylightPresentation(generation, hasPreview: true);
    }

    /// <summary>
    /// Copies each frame that has not yet been shown into its mesh's inactive buffer and swaps
    /// buffers. Without force it runs at most once per 33 ms, about 30 pulls per second.
    /// </summary>
    internal void PullLatestDaylightDisplay(bool force = false)
    {
        var snapshot = Volatile.Read(in _latestDaylightDisplay);
        if (snapshot is null || snapshot.Sequence == _displayedDaylightSequence
            || !IsDaylightDisplayGenerationCurrent(snapshot.Generation)) return;

        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        // Converts the tick difference to milliseconds; for example, with a frequency of
        // 10,000,000 ticks per second, 200,000 ticks is 20 ms, which is under 33, so the pull is
        // skipped.
        if (!force && _lastDaylightDisplayTicks != 0
            && (now - _lastDaylightDisplayTicks) * 1000.0
                / System.Diagnostics.Stopwatch.Frequency < 33.0) return;

        bool complete = true;
        foreach (var frame in snapshot.Frames)
        {
            var key = (frame.Mesh.Id, frame.BackSide);
            // A per-key sequence keeps a frame from being copied twice when a later snapshot
            // repeats it.
            if (_displayedDaylightFrames.TryGetValue(key, out long displayed)
                && displayed >= frame.Sequence) continue;
            // Frames for a replaced or resized mesh are skipped without blocking completion,
            // because they can never be shown.
            if (!ReferenceEquals(GetAnalysisMesh(frame.Mesh.Id), frame.Mesh)
                || frame.Mesh.BitmapWidth != frame.Width
                || frame.Mesh.BitmapHeight != frame.Height)
                continue;
            byte[]? inactive = frame.BackSide
                ? frame.Mesh.GetInactiveBackBuffer()
                : frame.Mesh.GetInactiveBuffer();
            // A missing or mismatched buffer leaves the snapshot incomplete, so the next pull
            // retries it.
            if (inactive is null || inactive.Length != frame.Pixels.Length)
            {
                complete = false;
                continue;
            }
            // Precomputed pixels are valid only if the appearance has not changed since publish;
            // otherwise the latent values are recoloured, preferring preview values.
            if (frame.AppearanceVersion == Volatile.Read(in _daylightAppearanceVersion))
            {
                frame.Pixels.CopyTo(inactive, 0);
                if (frame.BackSide) frame.Mesh.SwapBackBuffers(); else frame.Mesh.SwapBuffers();
            }
            else
            {
                RecolorExistingDaylightResult(frame.Mesh, frame.BackSide,
                    frame.PreviewLatent ?? frame.Latent);
            }
            frame.Mesh.CommitPendingUpdates(true);
            _displayedDaylightFrames[key] = frame.Sequence;
        }
        _lastDaylightDisplayTicks = now;
        // The snapshot counts as displayed only when no frame was held back by a buffer problem.
        if (complete) _displayedDaylightSequence = snapshot.Sequence;
    }

    /// <summary>
    /// Queues new optical properties for affected meshes instead of applying them now, and returns
    /// true on every path.
    /// </summary>
    protected override bool TryDeferOpticalPropertiesRefresh(IReadOnlyList<Guid> ids)
    {
        if (_daylightDisposed) return true;
        var deferred = new Dictionary<Guid, DeferredDaylightOptics>();
        foreach (var id in ids)
        {
            if (!UsesObjectOpticalProperties(id)
                || !TryGetMesh(id, out var mesh))
                continue;
            var material = ResolveDaylightMaterial(id);
            // A material that fails validation with an out-of-range error is replaced by a zero
            // diffuse material.
            try { material.Validate(); }
            catch (ArgumentOutOfRangeException) { material = syrarix.Core.Geometry.DaylightMaterial.Diffuse(0f); }
            deferred[id] = new DeferredDaylightOptics(
                mesh,
                ResolveSurfaceAlbedo(id),
                ResolveSurfaceEvaporativeFraction(id),
                material);
        }
        // Nothing to queue means there is no cache to drop and no analysis to restart.
        if (deferred.Count == 0) return true;
        lock (_deferredDaylightOpticsLock)
        {
            foreach (var pair in deferred) _deferredDaylightOptics[pair.Key] = pair.Value;
        }
        // Dropping the cached SDA results forces them to be recomputed with the new optics.
        _sdaCache = null;
        if (Toggle.Active) TriggerAnalysis(new ObjectManagementEventArgs());
        else CancelQueuedAnalysisWork();
        return true;
    }

    private void FlushDeferredDaylightOpticalProperties()
    {
        if (_daylightDisposed) return;
        KeyValuePair<Guid, DeferredDaylightOptics>[] deferred;
        lock (_deferredDaylightOpticsLock)
        {
            // Drained under the lock and applied outside it, so applying properties never holds
            // _deferredDaylightOpticsLock.
            deferred = _deferredDaylightOptics.ToArray();
            _deferredDaylightOptics.Clear();
        }
        foreach (var pair in deferred)
        {
            var optics = pair.Value;
            ApplyDeferredOpticalProperties(pair.Key, optics.Mesh, optics.Albedo,
                optics.EvaporativeFraction,
                engineId => OptixManager.SetDaylightMaterial(engineId, optics.Material));
        }
    }

    /// <summary>
    /// Solved sensors keep their exact value; each unsolved sensor copies the finite exact value of
    /// its display owner, or gets NaN if no owner is found or the owner's value is not finite.
    /// </summary>
    internal static float[] BuildSpatialPreviewValues(
        DaylightSpatialSamplePlan plan,
        int stride,
        bool[] solved,
        float[] exact)
    {
        // All three inputs must cover the full sensor grid, since owner indices point into exact.
        if (plan.SensorCount != exact.Length || solved.Length != exact.Length)
            throw new ArgumentException(
                "Spatial display inputs must describe the complete original sensor grid.");

        var preview = (float[])exact.Clone();
        for (int index = 0; index < preview.Length; index++)
        {
            if (solved[index])
                continue;

            int owner = plan.GetDisplayOwner(index, stride, solved);
            preview[index] = owner >= 0 && float.IsFinite(exact[owner])
                ? exact[owner]
                : float.NaN;
        }
        return preview;
    }

    internal static DaylightSpatialSamplePlan CreateSpatialDisplayPlan(
        AnalysisMesh[] meshes, OptixManager.DaylightSensors sensors)
        => DaylightSpatialSamplePlan.Create(
            sensors.MeshCounts,
            sensors.ValidIndices,
            meshes.Select(mesh => mesh.BitmapWidth).ToArray(),
            meshes.Select(mesh => mesh.BitmapHeight).ToArray(),
            CaptureSpatialComponents(meshes, sensors));

    /// <summary>
    /// Returns one component label per sensor across all meshes, -1 where none could be verified.
    /// Meshes with no sensors, or whose valid point count disagrees with the sensor count, keep -1.
    /// </summary>
    private static int[] CaptureSpatialComponents(
        AnalysisMesh[] meshes, OptixManager.DaylightSensors sensors)
    {
        var components = Enumerable.Repeat(-1, sensors.Points.Length).ToArray();
        int offset = 0;
        for (int m = 0; m < meshes.Length; m++)
        {
            int count = checked((int)sensors.MeshCounts[m]);
            if (count == 0) continue;
            var faceIds = sensors.FaceIds.AsSpan(offset, count);
            // The cache is reused only if the core mesh, geometry version and face ids all match,
            // so any geometry or sensor change triggers a rebuild.
            if (SpatialComponentCache.TryGetValue(meshes[m], out var cached)
                && ReferenceEquals(cached.Core, meshes[m].CoreMesh)
                && cached.GeometryVersion == meshes[m].DisplayGeometryVersion
                && faceIds.SequenceEqual(cached.FaceIds))
            {
                cached.Components.CopyTo(components, offset);
                offset += count;
                continue;
            }

            int[] triangles;
            float[] vertices;
            float[] points;
            CoreMesh core;
            int geometryVersion;
            // Core mesh, version, geometry and points are read together under the device buffer
            // lock so they describe one consistent state.
            lock (meshes[m].DeviceBufferSync)
            {
                core = meshes[m].CoreMesh;
                geometryVersion = meshes[m].DisplayGeometryVersion;
                var (posXyz, rawIndices) = core.CopyPackedGeometry();
                triangles = Array.ConvertAll(rawIndices, static index => checked((int)index));
                vertices = posXyz;
                points = core.GetValidPoints();
            }
            if (points.Length == count * 3)
            {
                var meshComponents = BuildVerifiedSpatialComponents(
                    triangles, vertices, points, [.. faceIds]);
                meshComponents.CopyTo(components, offset);
                SpatialComponentCache.AddOrUpdate(
                    meshes[m],
                    new SpatialComponentEntry(
                        core, geometryVersion, [.. faceIds], meshComponents));
            }
            offset += count;
        }
        return components;
    }

    /// <summary>
    /// Labels each sensor row with the union-find root of its face's connected triangle group.
    /// Triangles are joined when they share an edge by exact vertex position, in either direction,
    /// not by vertex index.
    /// </summary>
    internal static int[] BuildVerifiedSpatialComponents(
        int[] triangles, float[] xyz, float[] points, uint[] faceIds)
    {
        var components = Enumerable.Repeat(-1, faceIds.Length).ToArray();
        int triangleCount = triangles.Length / 3;
        int vertexCount = xyz.Length / 3;
        // Any malformed input returns all -1: triangle or coordinate arrays not a multiple of
        // three, a point count that does not match the face ids, an out-of-range vertex index, or
        // a non-finite coordinate.
        if (triangles.Length % 3 != 0 || xyz.Length % 3 != 0 || points.Length != faceIds.Length * 3
            || !triangles.All(index => unchecked((uint)index) < (uint)vertexCount)
            || !xyz.All(float.IsFinite))
            return components;

        var parents = Enumerable.Range(0, triangleCount).ToArray();
        // Path halving: each step points a node at its grandparent, keeping the trees shallow.
        int Find(int index)
        {
            while (parents[index] != index) index = parents[index] = parents[parents[index]];
            return index;
        }
        var edges = new Dictionary<
            (SpatialVertex Start, SpatialVertex End), int>();
        SpatialVertex Vertex(int index) => new(
            xyz[index * 3], xyz[index * 3 + 1], xyz[index * 3 + 2]);
        for (int triangle = 0; triangle < triangleCount; triangle++)
            for (int edge = 0; edge < 3; edge++)
            {
                var start = Vertex(triangles[triangle * 3 + edge]);
                var end = Vertex(triangles[triangle * 3 + (edge + 1) % 3]);
                // An edge already seen joins this triangle's group to the group of the triangle
                // that recorded it; the first occurrence is stored.
                if (edges.TryGetValue((start, end), out int opposite)
                    || edges.TryGetValue((end, start), out opposite))
                    parents[Find(triangle)] = Find(opposite);
                else
                    edges.Add((start, end), triangle);
            }

        for (int row = 0; row < faceIds.Length; row++)
        {
            uint raw = faceIds[row];
            // A face id beyond the triangle count leaves that row at -1.
            if (raw >= triangleCount)
                continue;
            int triangle = (int)raw;
            var point = new SpatialVertex(
                points[row * 3], points[row * 3 + 1], points[row * 3 + 2]);
            // The row gets a label only if its point really lies on the named triangle, which
            // guards against stale face ids.
            if (PointMatchesSpatialTriangle(point,
                Vertex(triangles[3 * triangle]),
                Vertex(triangles[3 * triangle + 1]),
                Vertex(triangles[3 * triangle + 2])))
                components[row] = Find(triangle);
        }
        return components;
    }

    /// <summary>
    /// Solves for barycentric weights v and w through the Gram matrix of the two edges, then
    /// measures how far the point lies from the triangle's plane.
    /// </summary>
    private static bool PointMatchesSpatialTriangle(
        SpatialVertex point, SpatialVertex a, SpatialVertex b, SpatialVertex c)
    {
        double abX = (double)b.X - a.X, abY = (double)b.Y - a.Y, abZ = (double)b.Z - a.Z;
        double acX = (double)c.X - a.X, acY = (double)c.Y - a.Y, acZ = (double)c.Z - a.Z;
        double apX = (double)point.X - a.X, apY = (double)point.Y - a.Y, apZ = (double)point.Z - a.Z;
        double d00 = abX * abX + abY * abY + abZ * abZ;
        double d11 = acX * acX + acY * acY + acZ * acZ;
        double d01 = abX * acX + abY * acY + abZ * acZ;
        double d20 = apX * abX + apY * abY + apZ * abZ;
        double d21 = apX * acX + apY * acY + apZ * acZ;
        double det = d00 * d11 - d01 * d01;
        // Written as !(det > 0) so NaN is rejected too; a degenerate triangle with zero area never
        // matches.
        if (!(det > 0.0) || !double.IsFinite(det)) return false;
        double v = (d20 * d11 - d21 * d01) / det;
        double w = (d21 * d00 - d20 * d01) / det;
        double resX = apX - v * abX - w * acX;
        double resY = apY - v * abY - w * acY;
        double resZ = apZ - v * abZ - w * acZ;
        const double coplanarity = 1e-5;
        double residual2 = resX * resX + resY * resY + resZ * resZ;
        // The off-plane distance may be at most 1e-5 of the longer edge: an edge of length 2 gives
        // scale2 = 4, so residual2 must be at most 4e-10, a distance of 2e-5.
        double scale2 = Math.Max(1e-12, Math.Max(d00, d11));
        return v >= -coplanarity && w >= -coplanarity && v + w <= 1 + coplanarity
            && residual2 <= 1e-10 * scale2;
    }

    /// <summary>
    /// Resets the chosen side's latent maps to NaN under the publication lock, so no earlier result
    /// shows through.
    /// </summary>
    private void InitializeSpatialExactLatents(
        AnalysisMesh[] meshes, bool backSide, int generation)
    {
        lock (_daylightDisplayPublicationLock)
        {
            if (!IsDaylightDisplayGenerationCurrent(generation)) return;
            foreach (var mesh in meshes)
            {
                var latent = new float[checked(mesh.BitmapWidth * mesh.BitmapHeight)];
                Array.Fill(latent, float.NaN);
                if (backSide) { mesh.BackLatentMap = latent; mesh.BackResultsEnabled = true; }
                else mesh.LatentMap = latent;
            }
        }
    }

    private void ApplySpatialSdaResults(
        AnalysisMesh[] meshes,
        int[] counts,
        bool[] solved,
        int totalMinutes,
        OptixManager.DaylightSensors sensors,
        DaylightSpatialSamplePlan plan,
        int stride,
        bool backSide,
        int generation)
    {
        // Unsolved sensors are set to NaN so only solved ones count as exact.
        var exact = BuildSdaScores(counts, totalMinutes);
        for (int index = 0; index < exact.Length; index++)
            if (!solved[index])
                exact[index] = float.NaN;
        var preview = BuildSpatialPreviewValues(plan, stride, solved, exact);
        // Scores are already percentages, so the scale is 1; every unsolved sensor is marked
        // pending.
        PublishDaylightDisplayFramesCore(meshes, exact, sensors.MeshCounts, sensors.ValidIndices,
            backSide, 1f, generation, preview, [.. solved.Select(value => !value)]);
    }
}
