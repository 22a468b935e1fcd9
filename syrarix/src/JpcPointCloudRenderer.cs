/*
 * Streams the pages of a point-cloud asset to the GPU on demand and hands back the pages that are
 * ready to draw in a viewport. Each GetDrawPages call opens the asset once, uploads a bounded
 * number of pages that background tasks have already read, culls pages against the viewport and
 * sorts them nearest first. It then schedules reads for visible pages and returns those with
 * drawable buffers. Background reads pass data back only through a concurrent queue, and all GL
 * work runs in the calling thread's upload step. The asset is shared with running reads, so a lock
 * and an in-flight counter keep Dispose from closing it until the last read has finished.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using syrarix.Core;
using syrarix.Core.Geometry;
using Rhino.Display;
using Rhino.Geometry;
using static OpenGL.GLWrapper;

namespace syrarix
{
    internal sealed class JpcPointCloudRenderer : GLBuffersBase, IDisposable
    {
        /// <summary>
        /// Bounds upload work per GetDrawPages call; payloads left in the queue wait for later
        /// calls, and a redraw is requested so those calls happen.
        /// </summary>
        private const int MaxUploadsPerFrame = 6;
        /// <summary>
        /// When this many pages are loading, SchedulePageRead returns without queuing; the page is
        /// tried again on a later frame because every visible page is rescheduled on each call.
        /// </summary>
        private const int MaxConcurrentReads = 4;
        /// <summary>
        /// Pages above this count are read with a stride, e.g. 300000 points gives stride
        /// ceil(300000 / 131072) = 3, about 100000 uploaded points.
        /// </summary>
        private const ulong MaxUploadedPointsPerPage = 131072;
        /// <summary>
        /// Exponent in GetKeepProbability: the keep probability scales with the square of the
        /// spacing ratio, treating points as spread over a surface.
        /// </summary>
        private const int SurfaceSamplingDimension = 2;
        /// <summary>
        /// The page spacing taken at 40% of the total weight, where each page is weighted by its
        /// uploaded point count.
        /// </summary>
        private const double SpacingEstimateQuantile = 0.4;

        private readonly string _assetPath;
        private CorePointCloudAsset? _asset;
        private CorePointCloudAssetInfo _info;
        private PageEntry[] _pages = Array.Empty<PageEntry>();
        /// <summary>
        /// Keyed by page index and touched only from the thread that calls GetDrawPages and
        /// Dispose.
        /// </summary>
        private readonly Dictionary<ulong, JpcPointCloudPageBuffers> _gpuPages = new();
        /// <summary>
        /// Written by background reads and drained by UploadReadyPages; this is the only handoff
        /// from the read tasks to the GL thread.
        /// </summary>
        private readonly ConcurrentQueue<PagePayload> _readyPages = new();
        /// <summary>
        /// Guarded by _loadingLock: its count caps concurrent reads, and membership stops a second
        /// read of the same page.
        /// </summary>
        private readonly HashSet<ulong> _loadingPages = new();
        /// <summary>
        /// Both lists are reused on every call, so a returned list is only valid until the next
        /// GetDrawPages.
        /// </summary>
        private readonly List<PageEntry> _visiblePages = new();
        private readonly List<JpcPointCloudPageBuffers> _drawPages = new();
        private readonly object _loadingLock = new();
        /// <summary>
        /// Guards _asset and _inflightReads together with the _disposed check, so the asset is not
        /// disposed while a read still holds it.
        /// </summary>
        private readonly object _assetLifetimeLock = new();
        private readonly CancellationTokenSource _readCancellation = new();
        private int _frame;
        private int _inflightReads;
        /// <summary>
        /// Sticky: once set, EnsureOpen never tries to open the file again.
        /// </summary>
        private bool _openFailed;
        private bool _disposed;
        /// <summary>
        /// Estimated spacing of the points after striding, in model units; it stays 1.0 until the
        /// asset opens.
        /// </summary>
        private double _uploadedEstimatedSpacing = 1.0;

        /// <summary>
        /// -1 means nothing is uploaded; CleanupTexture resets it so the next UpdateGradientTexture
        /// uploads again.
        /// </summary>
        public int UploadedGradientVersion { get; private set; } = -1;

        public JpcPointCloudRenderer(string assetPath)
        {
            // A null path becomes empty, which EnsureOpen treats as a failed open.
            _assetPath = assetPath ?? string.Empty;
        }

        public string AssetPath => _assetPath;

        public Action? RequestRedraw { get; set; }

        public CorePointCloudAssetInfo Info => _info;

        public bool IsOpen => _asset is not null && !_openFailed;

        /// <summary>
        /// Opens lazily on the first call and caches the page table and spacing estimate; later
        /// calls return at once.
        /// </summary>
        public bool EnsureOpen()
        {
            if (_disposed || _openFailed)
                return false;
            if (_asset is not null)
                return true;
            if (string.IsNullOrWhiteSpace(_assetPath) || !File.Exists(_assetPath))
            {
                _openFailed = true;
                return false;
            }

            try
            {
                _asset = CorePointCloudAsset.Open(_assetPath);
                _info = _asset.GetInfo();
                // The page table is an int-indexed array, so larger counts are rejected and fall
                // into the catch below.
                if (_info.PageCount > int.MaxValue)
                    throw new NotSupportedException("Point-cloud asset has too many pages for this renderer.");
                _pages = new PageEntry[(int)_info.PageCount];
                var pageSpacingSamples = new List<SpacingSample>(_pages.Length);
                var estimatedUploadedPointCount = 0.0;
                for (ulong i = 0; i < _info.PageCount; ++i)
                {
                    var page = _asset.GetPageInfo(i);
                    _pages[i] = new PageEntry(i, page, ToBoundingBox(page.Bounds));
                    // e.g. 500000 points at stride 4 counts as ceil(500000 / 4) = 125000 uploaded
                    // points.
                    var stride = ComputeUploadStride(page);
                    var uploadedPointCount = Math.Ceiling(page.PointCount / (double)Math.Max(stride, 1u));
                    estimatedUploadedPointCount += uploadedPointCount;
                    AddSpacingSample(pageSpacingSamples, page.Bounds, uploadedPointCount);
                }
                // The total is clamped to at least 1 so an empty asset does not divide by zero.
                _uploadedEstimatedSpacing = EstimateUploadedSpacing(
                    _info.Bounds,
                    Math.Max(estimatedUploadedPointCount, 1.0),
                    pageSpacingSamples);

                return true;
            }
            catch
            {
                // Any failure while opening or reading page info lands here; _asset may already be
                // set, but EnsureOpen checks _openFailed first, so it is never used.
                _openFailed = true;
                return false;
            }
        }

        /// <summary>
        /// pixels are RGBA bytes, four per texel, uploaded as one row of pixels.Length / 4 texels
        /// on texture unit 0; repeating a version is a no-op.
        /// </summary>
        public void UpdateGradientTexture(byte[] pixels, int gradientVersion)
        {
            if (pixels is not { Length: > 0 } || UploadedGradientVersion == gradientVersion)
                return;
            glActiveTexture(GL_TEXTURE0);
            UpdateTexturePixels(pixels, pixels.Length / 4, 1);
            UploadedGradientVersion = gradientVersion;
        }

        public IReadOnlyList<JpcPointCloudPageBuffers> GetDrawPages(RhinoViewport viewport)
        {
            if (!EnsureOpen())
                return Array.Empty<JpcPointCloudPageBuffers>();

            ++_frame;
            // Uploading before selection lets pages read since the last frame be drawn in this
            // one.
            UploadReadyPages();
            var visible = SelectVisiblePages(viewport);
            if (visible.Count == 0)
                return Array.Empty<JpcPointCloudPageBuffers>();

            _drawPages.Clear();
            foreach (var page in visible)
            {
                // Because pages arrive nearest first, nearer pages take the limited read slots
                // first.
                SchedulePageRead(page, ComputeUploadStride(page.Info));
                // A page with no VAO or no points has not finished uploading and is skipped but
                // stays scheduled.
                if (_gpuPages.TryGetValue(page.PageIndex, out var gpu) && gpu.VaoId != 0 && gpu.PointCount > 0)
                {
                    gpu.LastUsedFrame = _frame;
                    _drawPages.Add(gpu);
                }
            }

            return _drawPages;
        }

        /// <summary>
        /// e.g. uploaded spacing 0.01 and requested spacing 0.05 give ratio 0.2 and keep
        /// probability 0.04; the result never falls below 0.0005.
        /// </summary>
        public float GetKeepProbability(double precisionSpacing)
        {
            if (!double.IsFinite(precisionSpacing) || precisionSpacing <= 0.0 || precisionSpacing <= _uploadedEstimatedSpacing)
                return 1f;

            var ratio = Math.Clamp(_uploadedEstimatedSpacing / precisionSpacing, 0.0, 1.0);
            return (float)Math.Clamp(Math.Pow(ratio, SurfaceSamplingDimension), 0.0005, 1.0);
        }

        public override void CleanupTexture()
        {
            base.CleanupTexture();
            UploadedGradientVersion = -1;
        }

        /// <summary>
        /// GPU buffers and queued payloads are released first; the asset is closed here only if no
        /// read is running, otherwise the last read closes it.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            foreach (var page in _gpuPages.Values)
                page.Cleanup();
            _gpuPages.Clear();
            while (_readyPages.TryDequeue(out _)) { }
            CleanupTexture();
            _disposed = true;
            _readCancellation.Cancel();
            DisposeAssetIfIdle();
        }

        private List<PageEntry> SelectVisiblePages(RhinoViewport viewport)
        {
            _visiblePages.Clear();
            // With no viewport, the camera is taken as the origin and every page counts as
            // visible.
            var camera = viewport?.CameraLocation ?? Point3d.Origin;

            for (int i = 0; i < _pages.Length; ++i)
            {
                var page = _pages[i];
                if (viewport is null || viewport.IsVisible(page.BoundingBox))
                    _visiblePages.Add(page);
            }

            // The sort key is the squared distance from the camera to each page box, zero for a
            // box that contains the camera.
            _visiblePages.Sort((a, b) =>
            {
                var da = DistanceSquaredToBounds(camera, a.Info.Bounds);
                var db = DistanceSquaredToBounds(camera, b.Info.Bounds);
                return da.CompareTo(db);
            });
            return _visiblePages;
        }

        private void SchedulePageRead(PageEntry page, uint sampleStride)
        {
            if (_disposed)
                return;
            // Skips pages already on the GPU at the same or a finer stride (a smaller stride keeps
            // more points).
            if (_gpuPages.TryGetValue(page.PageIndex, out var existingGpu)
                && existingGpu.SampleStride <= sampleStride
                && existingGpu.PointCount > 0)
                return;

            var pageIndex = page.PageIndex;
            // The limit check and the Add happen under one lock, so concurrent calls cannot exceed
            // the cap or duplicate a page.
            lock (_loadingLock)
            {
                if (_loadingPages.Count >= MaxConcurrentReads)
                    return;
                if (!_loadingPages.Add(pageIndex))
                    return;
            }

            CorePointCloudAsset asset;
            CancellationToken cancellationToken;
            // The asset is captured and the counter raised under the lifetime lock, so Dispose
            // cannot close this asset until the finally block lowers the counter.
            lock (_assetLifetimeLock)
            {
                if (_disposed || _asset is null)
                {
                    RemoveLoadingPage(pageIndex);
                    return;
                }

                asset = _asset;
                cancellationToken = _readCancellation.Token;
                ++_inflightReads;
            }

            _ = Task.Run(() =>
            {
                try
                {
                    if (cancellationToken.IsCancellationRequested)
                        return;
                    var data = asset.ReadPageRenderF32RgbClass(pageIndex, sampleStride);
                    // Checked again after the read, so no payload is queued once disposal has
                    // begun.
                    if (_disposed || cancellationToken.IsCancellationRequested)
                        return;
                    _readyPages.Enqueue(new PagePayload(page.Info, data, sampleStride));
                    RequestViewportRedraw();
                }
                catch
                {
                    // A dropped page read only leaves this page without samples this frame.
                }
                finally
                {
                    // The slot is freed first, then the counter is lowered, so a read that ends
                    // after Dispose can close the asset when it is the last one.
                    RemoveLoadingPage(pageIndex);
                    lock (_assetLifetimeLock)
                        _inflightReads = Math.Max(0, _inflightReads - 1);
                    if (!_disposed)
                        RequestViewportRedraw();
                    if (_disposed)
                        DisposeAssetIfIdle();
                }
            });
        }

        /// <summary>
        /// Runs on the GL thread and drains at most MaxUploadsPerFrame payloads per call.
        /// </summary>
        private void UploadReadyPages()
        {
            if (_disposed)
                return;
            int uploaded = 0;
            while (uploaded < MaxUploadsPerFrame && _readyPages.TryDequeue(out var payload))
            {
                if (_disposed)
                    return;
                if (!_gpuPages.TryGetValue(payload.Data.PageIndex, out var gpu))
                {
                    gpu = new JpcPointCloudPageBuffers();
                    _gpuPages[payload.Data.PageIndex] = gpu;
                }
                else if (gpu.PointCount > 0 && gpu.SampleStride <= payload.SampleStride)
                {
                    gpu.LastUsedFrame = _frame;
                    ++uploaded;
                    continue;
                }

                gpu.Upload(payload.Page, payload.Data, payload.SampleStride);
                gpu.LastUsedFrame = _frame;
                ++uploaded;
            }

            // Leftover payloads ask for another frame so the queue keeps draining without user
            // input.
            if (!_readyPages.IsEmpty)
                RequestViewportRedraw();
        }

        private void RemoveLoadingPage(ulong pageIndex)
        {
            lock (_loadingLock)
                _loadingPages.Remove(pageIndex);
        }

        /// <summary>
        /// Swaps the asset out under the lock and disposes it outside; setting _asset to null means
        /// it is disposed only once.
        /// </summary>
        private void DisposeAssetIfIdle()
        {
            CorePointCloudAsset? asset = null;
            lock (_assetLifetimeLock)
            {
                if (!_disposed || _inflightReads > 0 || _asset is null)
                    return;

                asset = _asset;
                _asset = null;
            }

            asset.Dispose();
        }

        private void RequestViewportRedraw()
        {
            if (_disposed || RequestRedraw is null)
                return;
            RequestRedraw();
        }

        private static BoundingBox ToBoundingBox(CorePointCloudBounds bounds)
            => new(
                new Point3d(bounds.MinX, bounds.MinY, bounds.MinZ),
                new Point3d(bounds.MaxX, bounds.MaxY, bounds.MaxZ));

        /// <summary>
        /// e.g. point (5,0,0) against a box with x from 0 to 2 and the point inside in y and z
        /// gives dx = 3 and a result of 9.
        /// </summary>
        private static double DistanceSquaredToBounds(Point3d point, CorePointCloudBounds bounds)
        {
            var dx = DistanceToInterval(point.X, bounds.MinX, bounds.MaxX);
            var dy = DistanceToInterval(point.Y, bounds.MinY, bounds.MaxY);
            var dz = DistanceToInterval(point.Z, bounds.MinZ, bounds.MaxZ);
            return dx * dx + dy * dy + dz * dz;
        }

        private static double DistanceToInterval(double value, double min, double max)
        {
            if (value < min)
                return min - value;
            if (value > max)
                return value - max;
            return 0.0;
        }

        /// <summary>
        /// Returns 1 for pages within the limit, otherwise the smallest stride that brings the page
        /// under MaxUploadedPointsPerPage.
        /// </summary>
        private static uint ComputeUploadStride(CorePointCloudPageInfo page)
        {
            if (page.PointCount <= MaxUploadedPointsPerPage)
                return 1;
            return (uint)Math.Clamp(Math.Ceiling(page.PointCount / (double)MaxUploadedPointsPerPage), 1.0, uint.MaxValue);
        }

        private static void AddSpacingSample(List<SpacingSample> samples, CorePointCloudBounds bounds, double pointCount)
        {
            var spacing = EstimateProjectedSpacing(bounds, pointCount);
            // Samples with non-finite or non-positive spacing or count are left out and do not
            // affect the quantile.
            if (double.IsFinite(spacing) && spacing > 0.0 && double.IsFinite(pointCount) && pointCount > 0.0)
                samples.Add(new SpacingSample(spacing, pointCount));
        }

        /// <summary>
        /// Takes the smaller of the whole-cloud estimate and the page quantile; if one is unusable
        /// it returns the other, and 1.0 if neither is usable.
        /// </summary>
        private static double EstimateUploadedSpacing(
            CorePointCloudBounds bounds,
            double uploadedPointCount,
            List<SpacingSample> pageSpacingSamples)
        {
            var globalSpacing = EstimateProjectedSpacing(bounds, uploadedPointCount);
            var splitSpacing = EstimateWeightedSpacingQuantile(pageSpacingSamples, SpacingEstimateQuantile);
            if (!double.IsFinite(globalSpacing) || globalSpacing <= 0.0)
                return double.IsFinite(splitSpacing) && splitSpacing > 0.0 ? splitSpacing : 1.0;
            if (!double.IsFinite(splitSpacing) || splitSpacing <= 0.0)
                return globalSpacing;

            return Math.Min(globalSpacing, splitSpacing);
        }

        /// <summary>
        /// Spacing is sqrt(area / count), e.g. a 100 by 50 footprint with 5000 points gives sqrt(1)
        /// = 1.
        /// </summary>
        private static double EstimateProjectedSpacing(CorePointCloudBounds bounds, double pointCount)
        {
            if (pointCount <= 0.0)
                return 1.0;

            var projectedArea = EstimateProjectedSupportArea(bounds);
            var spacing = Math.Sqrt(projectedArea / pointCount);
            if (!double.IsFinite(spacing) || spacing <= 0.0)
                return 1.0;
            return spacing;
        }

        /// <summary>
        /// Uses the largest face of the box; a flat or line-like box falls back to its longest side
        /// squared, and then to 1e-9.
        /// </summary>
        private static double EstimateProjectedSupportArea(CorePointCloudBounds bounds)
        {
            var dx = Math.Max(bounds.MaxX - bounds.MinX, 0.0);
            var dy = Math.Max(bounds.MaxY - bounds.MinY, 0.0);
            var dz = Math.Max(bounds.MaxZ - bounds.MinZ, 0.0);
            var area = Math.Max(dx * dy, Math.Max(dx * dz, dy * dz));
            if (double.IsFinite(area) && area > 1e-9)
                return area;

            var side = Math.Max(dx, Math.Max(dy, dz));
            return double.IsFinite(side) && side > 1e-9 ? side * side : 1e-9;
        }

        /// <summary>
        /// Sorts the list in place; e.g. spacings 0.1, 0.2, 0.5 with weights 1, 3, 1 give total 5
        /// and target 2, and the running weight 1, 4 first reaches 2 at spacing 0.2.
        /// </summary>
        private static double EstimateWeightedSpacingQuantile(List<SpacingSample> samples, double quantile)
        {
            if (samples is not { Count: > 0 })
                return double.NaN;

            samples.Sort((left, right) => left.Spacing.CompareTo(right.Spacing));

            double totalWeight = 0.0;
            foreach (var sample in samples)
                totalWeight += Math.Max(sample.Weight, 0.0);
            if (!double.IsFinite(totalWeight) || totalWeight <= 0.0)
                return double.NaN;

            var target = totalWeight * Math.Clamp(quantile, 0.0, 1.0);
            double cumulativeWeight = 0.0;
            foreach (var sample in samples)
            {
                cumulativeWeight += Math.Max(sample.Weight, 0.0);
                if (cumulativeWeight >= target)
                    return sample.Spacing;
            }

            // Reached only if rounding leaves the running weight just below the target.
            return samples[^1].Spacing;
        }

        private readonly record struct PageEntry(ulong PageIndex, CorePointCloudPageInfo Info, BoundingBox BoundingBox);
        private readonly record struct PagePayload(CorePointCloudPageInfo Page, CorePointCloudPageData Data, uint SampleStride);
        private readonly record struct SpacingSample(double Spacing, double Weight);
    }
}
