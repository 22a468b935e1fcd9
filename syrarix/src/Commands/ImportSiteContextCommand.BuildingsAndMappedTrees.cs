/*
 * Imports building meshes and mapped trees into a Rhino document during a site-context import, and
 * also shows the point-cloud download confirmation and sets the viewports after import. Registry
 * buildings arrive as queued batches of core meshes. Each batch is filtered for oversized
 * coarse-LOD slabs, clipped in memory, repaired in metre space, converted to Rhino meshes and
 * baked on the UI thread through SiteImportUi.Invoke. OSM footprint batches go through the
 * structure resolver and geometry processor instead. Both drain loops report to a shared
 * ThrottledProgress whose total is fixed from the queue contents when draining starts. Tree lists
 * from several providers are awaited, ordered by provider and merged with a grid-based duplicate
 * check.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using syrarix.Core.Geolocation;
using syrarix.Core.GIS;
using syrarix.Core.GIS.Providers;
using syrarix.Core.Geometry;
using syrarix.Data;
using syrarix.GIS;
using syrarix.Utils;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using CoreMesh = syrarix.Core.Geometry.CoreMesh;
using CoreMeshBoundaryClipper = syrarix.Core.Geometry.CoreMeshBoundaryClipper;

namespace syrarix.Commands
{
    public partial class ImportSiteContextCommand : Command
    {
        /// <summary>
        /// Leaves the modal import on the Diagram tab at the newly imported extents.
        /// </summary>
        internal static void ActivateDiagramPreviewAfterImport(RhinoDoc doc)
        {
            // A null document returns before any settings or views are touched.
            if (doc == null) return;

            // The zoom comes before the redraw at the end, so the single redraw already shows the
            // imported extents.
            ZoomExtentsInAllModelViewports(doc);

            var syrarixSettings = Data.SyrarixData.GlobalSettings;
            // Map display, site-selection mode and the custom display mode are switched off only
            // while the active tab's label equals Start_Label under ordinal comparison. A null tab
            // name fails the comparison, so those settings are left as they are.
            if (string.Equals(syrarixSettings.ActiveTabName?.Text, Strings.Start_Label, StringComparison.Ordinal))
            {
                syrarixSettings.DisplayViewportMap.Active = false;
                syrarixSettings.SiteSelectionModeActive.Active = false;
                syrarixSettings.EnableSyrarixViewportDisplayMode(false);
            }

            doc.Views.Redraw();
        }

        private static void ZoomExtentsInAllModelViewports(RhinoDoc doc)
        {
            // Only model views are zoomed, each in its own active viewport. Null views or views
            // without an active viewport are skipped.
            foreach (var view in doc.Views.GetViewList(ViewTypeFilter.Model))
            {
                if (view?.ActiveViewport != null)
                    view.ActiveViewport.ZoomExtents();
            }
        }

        internal static Task<bool> ConfirmPointCloudDownloadAsync(
            RhinoDoc doc,
            PointCloudDownloadInfo info,
            CancellationToken token)
        {
            // The dialog runs through SiteImportUi.InvokeAsync on the document's UI context. The
            // task's result is true only when the user pressed Download.
            return SiteImportUi.InvokeAsync(doc, () => ShowPointCloudDownloadDialog(info), token);
        }

        private static bool IsPointCloudDownloadProgressMessage(string message)
        {
            // Null or whitespace messages are never treated as progress.
            if (string.IsNullOrWhiteSpace(message))
                return false;

            // Only Danish and USGS point-cloud messages qualify, and the prefix test ignores case.
            if (!message.StartsWith("Danish point cloud:", StringComparison.OrdinalIgnoreCase)
                && !message.StartsWith("USGS point cloud:", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // For example, "USGS point cloud: downloaded 12 / 40 tiles" has the prefix, ":
            // downloaded " and " / ", so it returns true. "USGS point cloud: finished" returns
            // false.
            return message.Contains(": downloaded ", StringComparison.OrdinalIgnoreCase)
                && (message.Contains(" / ", StringComparison.Ordinal)
                    || message.Contains(" at ", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("LAZ chunks", StringComparison.OrdinalIgnoreCase));
        }

        private static bool ShowPointCloudDownloadDialog(PointCloudDownloadInfo info)
        {
            // Captured by the Download callback. It stays false when the dialog closes any other
            // way.
            bool confirmed = false;
            // Declared before the content is built so that both button callbacks can close it; the
            // callbacks only fire after ShowDialog has started.
            syrarix.UI.SyrarixSkiaModalDialog dialog = null;
            var content = BuildPointCloudDownloadDialogContent(
                info,
                () => dialog?.Close(),
                () =>
                {
                    confirmed = true;
                    dialog?.Close();
                });

            // Measuring at the fixed 440 width with unbounded height gives the height that the
            // wrapped text and buttons need. That height is rounded up and passed to the dialog.
            content.Measure(new System.Drawing.SizeF(440f, float.PositiveInfinity));
            var height = Math.Ceiling(content.DesiredSize.Height);
            dialog = new syrarix.UI.SyrarixSkiaModalDialog(content, "Download Point Cloud", 440, height, height, 360);
            dialog.ShowDialog();
            return confirmed;
        }

        private static syrarix.UI.Core.Panel BuildPointCloudDownloadDialogContent(
            PointCloudDownloadInfo info,
            Action onCancel,
            Action onConfirm)
        {
            // Each missing label gets a fallback. For example, RequestedSizeLabel "1.2 GB" with no
            // total and no dataset name gives "This will download 1.2 GB of point-cloud data."
            // followed by the long-download note.
            var requested = string.IsNullOrWhiteSpace(info?.RequestedSizeLabel)
                ? "an unknown amount of data"
                : info.RequestedSizeLabel;
            var available = string.IsNullOrWhiteSpace(info?.TotalSizeLabel)
                ? null
                : info.TotalSizeLabel;
            var provider = string.IsNullOrWhiteSpace(info?.DatasetName) ? "point-cloud data" : info.DatasetName;
            var message = $"This will download {requested} of {provider}.";
            // The provider limit sentence is added only when a total size label exists.
            if (!string.IsNullOrWhiteSpace(available))
                message += $" The upper limit for this data provider is {available} per point-cloud download.";
            message += "\n\nLarge point clouds may take a while to download and process.";

            var stack = new syrarix.UI.Core.StackPanel
            {
                BackgroundColor = syrarix.UI.Core.StyleManager.GetColor(syrarix.UI.Core.ColorKey.DialogPanelBackground),
                Orientation = syrarix.UI.Core.Orientation.Vertical,
                Padding = new syrarix.UI.Core.Padding(24f, 20f, 24f, 20f),
                Spacing = 16f
            };

            var text = new syrarix.UI.Controls.TextBlock(message)
            {
                Font = syrarix.UI.Core.LabelFont.Medium,
                HorizontalAlignment = syrarix.UI.Core.HorizontalAlignment.Stretch,
                TextAlignment = syrarix.UI.Core.TextAlignment.Left,
                LineHeightMultiplier = 1.35f,
                IsSelectable = true
            };

            var footer = new syrarix.UI.Core.StackPanel
            {
                Orientation = syrarix.UI.Core.Orientation.Horizontal,
                HorizontalAlignment = syrarix.UI.Core.HorizontalAlignment.Stretch,
                ChildAlignment = syrarix.UI.Core.LayoutAlignment.End,
                Spacing = 8f
            };
            var cancel = new syrarix.UI.Core.Button("Cancel")
            {
                FixedWidth = 96f,
                FixedHeight = 30f
            };
            // The buttons only call the supplied actions; closing the window and recording the
            // choice are left to the caller.
            cancel.Clicked.Subscribe(_ => onCancel());
            footer.AddChild(cancel);

            var confirm = new syrarix.UI.Core.Button("Download")
            {
                FixedWidth = 112f,
                FixedHeight = 30f
            };
            confirm.Clicked.Subscribe(_ => onConfirm());
            footer.AddChild(confirm);

            // The text comes first and the footer below it. The footer aligns its children to the
            // end, with Cancel placed before Download.
            stack.AddChild(text);
            stack.AddChild(footer);
            return stack;
        }

        /// <summary>
        /// Counts queued mesh items (not batch lists). Used for progress "total" so ratios stay consistent
        /// with per-feature increments (logging can be overwritten with a list count while progress stays per item).
        /// </summary>
        private static int CountQueuedItems<T>(ConcurrentQueue<List<T>> batchQueue)
        {
            // Sums the items across all batches, and a null batch counts as zero. For example,
            // batches of 3, null and 5 give 8. An empty queue gives 1, so the progress total is
            // never zero.
            var n = 0;
            foreach (var batch in batchQueue)
                n += batch?.Count ?? 0;
            return Math.Max(n, 1);
        }

        /// <summary>
        /// Drains and processes all queued mesh batches (each batch is one or more <c>CoreMesh</c> values).
        /// Baking is marshalled to the UI thread via <see cref="SiteImportUi.Invoke"/> to avoid cross-thread mutation of the RhinoDoc.
        /// </summary>
        private static int ProcessBufferedRegistryBuildings(
            RhinoDoc doc,
            ConcurrentQueue<List<CoreMesh>> batchQueue,
            IBuildingProvider provider,
            List<Curve> clippingBoundaries,
            List<float[]> coreClippingBoundaries,
            Curve plotBoundary,
            ThrottledProgress progress,
            Action<string> logger,
            double metersToDoc = 1.0,
            CancellationToken token = default,
            double radiusMeters = 0d,
            Func<double, double, double> terrainHeightMeters = null)
        {
            // Counts meshes handed to baking after clipping, not input features.
            int totalImported = 0;

            // The total is taken once, before draining, from the batches queued at that moment.
            var totalFeatures = CountQueuedItems(batchQueue);
            var processedFeatures = 0;
            // When core boundaries exist, the MeshClipper pass further down is skipped for every
            // batch.
            bool coreClippingActive = coreClippingBoundaries != null && coreClippingBoundaries.Count > 0;
            progress.SetProgress(0, totalFeatures, 0.5, 0.5);

            // Tile-averaged LODs (heightmap: coarse averaging + boundary-skirt walls) leak flattened
            // half-extent "blanket" blobs whose XY diagonal doesn't fit the requested clip radius.
            // Drop them up front — they have no real polygon to clip to, and the terrain already
            // provides the ground under the area. Only applied when the host requested a finite radius.
            double maxObjectXYDiagonalM = radiusMeters > 0d ? 2.0 * radiusMeters * metersToDoc : double.MaxValue;
            // Example for the threshold above: with radiusMeters 500 and metersToDoc 1000, the
            // limit is 1,000,000 document units. A mesh spanning 1,200,000 units diagonally is
            // dropped and logged as 1200m.
            int droppedBlanked = 0;

            // Each dequeued item is one batch list, and the loop ends once the queue is found
            // empty.
            while (batchQueue.TryDequeue(out var meshes))
            {
                var processedMeshes = new List<Mesh>();

                // Core-level clip: chop off any triangles that fall outside the boundary in our own memory.

                var corePreparedMeshes = new List<Rhino.Geometry.Mesh>();
                var coreMeshes = new List<CoreMesh>();

                foreach (var core in meshes)
                {
                    // Cancellation is checked before each mesh, and the exception leaves the whole
                    // method.
                    token.ThrowIfCancellationRequested();

                    // Measured in document units on the unclipped mesh, using its vertex extents
                    // only.
                    double meshXYDiagM = ComputeVertexDiagonalXY(core);
                    if (meshXYDiagM > maxObjectXYDiagonalM)
                    {
                        droppedBlanked++;
                        logger?.Invoke(
                            $"Dropping blanket object: XY diagonal {meshXYDiagM / Math.Max(metersToDoc, 1e-9):F0}m " +
                            $"exceeds the import diameter {2.0 * radiusMeters:F0}m (coarse-LOD leftover).");
                        // A dropped mesh is disposed and still counted as processed, so progress
                        // keeps advancing towards the total.
                        core.Dispose();
                        progress.SetProgress(++processedFeatures, totalFeatures, 0.5, 0.5);
                        continue;
                    }

                    // The clipper leaves the dequeued mesh to this method: it is disposed here when
                    // the clipper made a new mesh or dropped it, and below when it passed through.
                    var coreMesh = CoreMeshBoundaryClipper.ClipToBoundary(core, coreClippingBoundaries, (float)Math.Max(doc.ModelAbsoluteTolerance, 0.001), BoundaryClipMode.Cut);
                    // Progress advances once per input mesh, whether the clipper kept, replaced or
                    // discarded it.
                    progress.SetProgress(++processedFeatures, totalFeatures, 0.5, 0.5);
                    // Reference equality tells a passed-through mesh from a new one. The input is
                    // disposed only when it is not the mesh kept for further use.
                    if (!ReferenceEquals(coreMesh, core))
                        core.Dispose();

                    // A null result means the clipper discarded the mesh, so there is nothing left
                    // to dispose or prepare.
                    if (coreMesh != null)
                    {
                        // Terrain placement and repair run on the clipped mesh, before its
                        // conversion to Rhino geometry.
                        PrepareRegistryBuilding(coreMesh, provider, metersToDoc, terrainHeightMeters, logger);
                        // The kept mesh, new or the dequeued one passed through, is this method's
                        // and is disposed below.
                        coreMeshes.Add(coreMesh);
                    }
                }

                // Convert CoreMesh to Rhino.Mesh lazily just before processing
                foreach (var coreMesh in coreMeshes)
                {
                    try
                    {
                        // Conversion happens only after the whole batch is clipped and prepared.
                        // The finally block disposes each core mesh even when conversion returns
                        // null or throws.
                        var rhinoMesh = coreMesh.ToRhinoMesh();
                        if (rhinoMesh == null)
                            continue;

                        // Meshes that are invalid, have fewer than three vertices or have no faces
                        // are dropped without a log message.
                        if (rhinoMesh.IsValid && rhinoMesh.Vertices.Count >= 3 && rhinoMesh.Faces.Count > 0)
                        {
                            rhinoMesh.Compact(); // Clean up any empty face holes generated by boundary clipping
                            corePreparedMeshes.Add(rhinoMesh);
                        }
                    }
                    finally
                    {
                        coreMesh.Dispose();
                    }
                }

                // Clip & Cap via MeshClipper when core-level clipping is not active
                if (!coreClippingActive && clippingBoundaries != null && clippingBoundaries.Count > 0)
                {
                    try
                    {
                        // If ClipAndCap throws, the failure is logged and processedMeshes stays
                        // empty, so nothing from this batch is baked and it adds zero to the
                        // total.
                        var results = MeshClipper.ClipAndCap(corePreparedMeshes, clippingBoundaries, doc.ModelAbsoluteTolerance);
                        foreach (var m in results)
                        {
                            if (m != null && m.IsValid)
                                processedMeshes.Add(m);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger?.Invoke("MeshClipper failed: " + ex.Message);
                    }
                }
                else
                {
                    // Reached when core clipping already ran or there are no Rhino boundaries;
                    // non-null meshes pass straight through.
                    foreach (var m in corePreparedMeshes)
                    {
                        if (m != null) processedMeshes.Add(m);
                    }
                }

                // Captured before baking, so a mesh split between plot and context still counts
                // once here.
                int count = processedMeshes.Count;

                // Bake to target layer (explicitly yield to UI thread)
                SiteImportUi.Invoke(doc, () =>
                {
                    // With a plot boundary, meshes are split and sorted. Plot meshes are baked
                    // with the flag true and context meshes with false. Without a plot boundary
                    // every mesh is baked with false.
                    if (plotBoundary != null && processedMeshes.Count > 0)
                    {
                        var splitResult = SiteContextSplitter.SplitAndSort(processedMeshes, plotBoundary, doc.ModelAbsoluteTolerance, true);
                        if (splitResult.PlotMeshes.Count > 0)
                            SiteContextBaker.BakeBuildings(doc, splitResult.PlotMeshes, true, token);
                        if (splitResult.ContextMeshes.Count > 0)
                            SiteContextBaker.BakeBuildings(doc, splitResult.ContextMeshes, false, token);
                    }
                    else
                    {
                        SiteContextBaker.BakeBuildings(doc, processedMeshes, false, token);
                    }
                    // Flushing progress and redrawing after each batch lets buildings appear while
                    // later batches are still queued.
                    progress.FlushDirect();
                    doc.RedrawFast();
                }, token);

                totalImported += count;
            }

            // A single summary after the loop, pluralised by count.
            if (droppedBlanked > 0)
                logger?.Invoke($"Dropped {droppedBlanked} coarse-LOD blanket object{(droppedBlanked == 1 ? "" : "s")}.");

            // Progress is marked complete even when the queue held no batches.
            progress.SetComplete();
            return totalImported;
        }

        /// <summary>
        /// Sets ground-relative buildings onto the terrain in document units, then runs the repair
        /// pipeline in metres and scales back. For example, with metersToDoc 1000 the mesh is
        /// scaled by 0.001, repaired, then scaled by 1000. The finally block restores the document
        /// scale even if repair throws.
        /// </summary>
        internal static void PrepareRegistryBuilding(
            CoreMesh mesh,
            IBuildingProvider provider,
            double metersToDoc,
            Func<double, double, double> terrainHeightMeters,
            Action<string> logger = null)
        {
            // Source-service repairs must run in the service's native metre CRS. The
            // repairer can strip legitimate short facets, so applying its one-metre
            // tolerance after scaling to decimetres over-simplifies tile-to-tile
            // boundaries and opens gaps between adjacent repaired shells.
            static void Scale(CoreMesh mesh, double value)
            {
                // A uniform scale matrix with no translation, so scaling is about the origin and
                // scaling by a value and then its reciprocal returns vertices to their positions
                // up to float rounding.
                mesh.Transform(new[]
                {
                    value, 0.0, 0.0, 0.0,
                    0.0, value, 0.0, 0.0,
                    0.0, 0.0, value, 0.0,
                    0.0, 0.0, 0.0, 1.0
                });
            }

            // Rejects NaN, infinity, zero and negatives before 1/metersToDoc is taken.
            if (!double.IsFinite(metersToDoc) || metersToDoc <= 0d)
                throw new ArgumentOutOfRangeException(nameof(metersToDoc));

            // Placement runs only when the provider reports ground-relative heights and a terrain
            // sampler is supplied. A false return means no terrain under the building, so it keeps
            // its source heights and a message is logged. A null provider skips placement.
            if (provider?.HeightsRelativeToGround == true && terrainHeightMeters != null &&
                !BuildingTerrainRegistration.PlaceGroundRelativeBuilding(
                    mesh, terrainHeightMeters, metersToDoc))
                logger?.Invoke("Building has no terrain coverage; retaining source relative height.");

            // An exact factor of 1 means the mesh is already in metres, so both scalings are
            // skipped.
            if (metersToDoc != 1d)
                Scale(mesh, 1d / metersToDoc);

            try
            {
                // A null provider or a null repair profile falls back to the full profile.
                var profile = provider?.RepairProfile ?? BuildingRepairProfile.Full();
                BuildingRepairPipeline.Run(mesh, profile);
            }
            finally
            {
                if (metersToDoc != 1d)
                    Scale(mesh, metersToDoc);
            }
        }

        /// <summary>
        /// XY-plane diagonal of the mesh's vertex bounding box. Used by the post-stream filter to
        /// drop leftover coarse-LOD slabs that don't fit the requested clip radius.
        /// </summary>
        private static unsafe double ComputeVertexDiagonalXY(CoreMesh mesh)
        {
            // Vertices are read as packed float triples of x, y and z, and only x and y are used.
            // A mesh with no vertices or a null buffer gives 0, so the diagonal filter never drops
            // it.
            int vc = mesh.VertexCount;
            if (vc <= 0 || mesh.VertexPointer == IntPtr.Zero)
                return 0.0;

            float minX = float.MaxValue, maxX = float.MinValue;
            float minY = float.MaxValue, maxY = float.MinValue;
            var vp = (float*)mesh.VertexPointer;
            for (int i = 0; i < vc; i++)
            {
                float x = vp[i * 3 + 0];
                float y = vp[i * 3 + 1];
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }

            // The extents are widened to double before squaring. For example, x from 0 to 30 and y
            // from 0 to 40 gives a diagonal of 50.
            double dx = maxX - minX;
            double dy = maxY - minY;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Drains OSM building feature batches (<see cref="GeoJsonFeature"/> lists), builds their geometry via
        /// <see cref="OsmGeometryProcessor"/> together with <see cref="ResidualBuilding"/> carriers, clips to the
        /// boundary and bakes. Redraws are marshalled to the UI thread via <see cref="SiteImportUi.Invoke"/>.
        /// </summary>
        private static int ProcessBufferedOsmBuildings(
            RhinoDoc doc,
            ConcurrentQueue<List<GeoJsonFeature>> batchQueue,
            CoordinateTransformer transformer,
            double scaleFactor,
            Func<Point3d, double> heightProvider,
            List<Curve> clippingBoundaries,
            Curve plotBoundary,
            ThrottledProgress progress,
            Action<string> logger,
            CancellationToken token = default)
        {
            // Counts raw input features per batch, whatever number of meshes they produce.
            int totalImported = 0;

            // The total is fixed from the feature lists queued before draining.
            var totalFeatures2 = CountQueuedItems(batchQueue);
            var processedFeatures2 = 0;
            progress.SetProgress(0, totalFeatures2, 0.5, 0.5);

            while (batchQueue.TryDequeue(out var rawFeatures))
            {
                // This call builds, splits and bakes the batch. Its callback advances progress
                // once for each resolved feature and once for each residual carrier.
                ProcessBuildingBatch(
                    doc, rawFeatures, transformer, scaleFactor, heightProvider,
                    clippingBoundaries, plotBoundary, logger,
                    onFeatureProcessed: () => progress.SetProgress(++processedFeatures2, totalFeatures2, 0.5, 0.5),
                    token: token);

                // Adds the batch's raw feature count, not the number of resolved features or
                // meshes.
                totalImported += rawFeatures.Count;

                // Yield to UI thread for real-time update
                SiteImportUi.Invoke(doc, () =>
                {
                    // Only the progress flush and redraw are marshalled here; baking already
                    // happened inside the batch call.
                    progress.FlushDirect();
                    doc.RedrawFast();
                }, token);
            }

            progress.SetComplete();
            return totalImported;
        }

        /// <summary>
        /// Resolves multipart grouping and residual striping (via <see cref="OsmBuildingStructureResolver"/>), then builds each
        /// feature's geometry with <see cref="OsmGeometryProcessor.ProcessFeatureOnTerrain"/>.
        /// </summary>
        private static void ProcessBuildingBatch(
            RhinoDoc doc,
            List<GeoJsonFeature> batch,
            CoordinateTransformer transformer,
            double scaleFactor,
            Func<Point3d, double> heightProvider,
            List<Curve> clippingBoundaries,
            Curve plotBoundary,
            Action<string> logger = null,
            Action onFeatureProcessed = null,
            CancellationToken token = default)
        {
            // Thread-safe collection to avoid races in the parallel terrain projection
            var batchMeshes = new System.Collections.Concurrent.ConcurrentBag<Mesh>();

            // ── OSM structural intelligence pass ─────────────────────────
            // Merges same-building multipart fragments and normalises residual
            // facade stripes into synthetic rectangular volumes before the
            // geometry processor sees the data.
            var (resolved, residuals) = OsmBuildingStructureResolver.ResolveBatch(
                batch, transformer, doc.ModelAbsoluteTolerance);

            long invalid = 0, repaired = 0;
            // Null fragments are ignored. The concurrent bag accepts adds from any thread that the
            // geometry processor calls back on.
            void CollectFragment(Mesh mesh)
            {
                if (mesh != null)
                    batchMeshes.Add(mesh);
            }
            // One delegate instance collects fragments from both the feature pass and the residual
            // pass.
            Action<Mesh> onFragmentBake = CollectFragment;

            // Resolved features are handled in order, with cancellation checked before each one.
            foreach (var feature in resolved)
            {
                token.ThrowIfCancellationRequested();
                // Fragments are collected through the callback and baked together after both
                // passes, not one at a time.
                OsmGeometryProcessor.ProcessFeatureOnTerrain(
                    doc.ModelAbsoluteTolerance,
                    feature,
                    1d,
                    transformer,
                    null,
                    heightProvider,
                    clippingBoundaries,
                    onFragmentBake);

                onFeatureProcessed?.Invoke();
            }

            // Pass 2: residual building carriers from facade-stripe normalisation.
            foreach (var residual in residuals)
            {
                // Residual carriers get the same cancellation check and progress callback as
                // resolved features.
                token.ThrowIfCancellationRequested();
                OsmGeometryProcessor.ProcessResidualOnTerrain(
                    doc.ModelAbsoluteTolerance,
                    residual,
                    1d,
                    heightProvider,
                    clippingBoundaries,
                    onFragmentBake);

                onFeatureProcessed?.Invoke();
            }

            if (repaired > 0)
                logger?.Invoke($"Repaired {repaired} building mesh(es) with degenerate faces.");

            // Baking is skipped entirely when neither pass produced a mesh.
            if (!batchMeshes.IsEmpty)
            {
                // The same plot/context split as for registry buildings: plot meshes are baked
                // with true and context meshes with false.
                if (plotBoundary != null)
                {
                    var splitResult = SiteContextSplitter.SplitAndSort(batchMeshes, plotBoundary, doc.ModelAbsoluteTolerance, true);
                    if (splitResult.PlotMeshes.Count > 0)
                        SiteContextBaker.BakeBuildings(doc, splitResult.PlotMeshes, true, token);
                    if (splitResult.ContextMeshes.Count > 0)
                        SiteContextBaker.BakeBuildings(doc, splitResult.ContextMeshes, false, token);
                }
                else
                {
                    SiteContextBaker.BakeBuildings(doc, batchMeshes, false, token);
                }
            }
        }

        /// <summary>
        /// Matched only by provider id, ignoring case, and a null provider or coverage gives false.
        /// </summary>
        private static bool IsCanopyDerivedTreeProvider(ITreeProvider provider) =>
            string.Equals(provider?.Coverage?.ProviderId, "meta-canopy-trees", StringComparison.OrdinalIgnoreCase);

        /// <summary>F4map, Overture and OSM footprint building providers (a missing provider counts as one).</summary>
        private static bool IsFootprintBuildingProvider(IBuildingProvider provider)
        {
            // Any provider id other than the three listed returns false.
            if (provider == null) return true;
            var id = provider.Coverage?.ProviderId;
            return string.Equals(id, "f4map-global", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(id, "overture-buildings", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(id, "osm-global", StringComparison.OrdinalIgnoreCase);
        }

        private static Task FetchFootprintBuildingFeaturesAsync(
            IBuildingProvider provider,
            double lat,
            double lon,
            double radiusMeters,
            Action<string> logger,
            CancellationToken ct,
            Action<int, int> tileProgress,
            Action<List<GeoJsonFeature>> onBatchReceived)
        {
            // F4map is chosen by type and Overture by provider id. Every other case, including a
            // null provider, goes to SiteContextFetcher. All three fetchers share the same cache
            // folder, but the progress and batch callbacks are passed in a different order for
            // F4map and Overture.
            if (provider is F4mapBuildingProvider f4map)
            {
                return f4map.FetchBuildingFeaturesAsync(lat, lon, radiusMeters, Constants.TempOsmCache, logger, ct, onBatchReceived, tileProgress);
            }
            else if (provider != null && string.Equals(provider.Coverage?.ProviderId, "overture-buildings", StringComparison.OrdinalIgnoreCase))
            {
                return OvertureBuildingFetcher.TryFetchBuildingFeaturesAsync(lat, lon, radiusMeters, Constants.TempOsmCache, logger, ct, onBatchReceived, tileProgress);
            }

            return SiteContextFetcher.FetchBuildingFeaturesAsync(lat, lon, radiusMeters, Constants.TempOsmCache, logger, ct, tileProgress, onBatchReceived);
        }

        private static async Task<List<(ITreeProvider Provider, List<(TreeParameters Params, double X, double Y, double Z)> Trees)>>
            AwaitTreeProviderResultsAsync(List<(ITreeProvider, Task<List<(TreeParameters, double, double, double)>>)> treeDownloadTasks, Action<string> logger)
        {
            // Holds only providers whose task returned at least one tree.
            var treeProviderResults = new List<(ITreeProvider Provider, List<(TreeParameters, double, double, double)> Trees)>();

            if (treeDownloadTasks == null || treeDownloadTasks.Count == 0)
                return treeProviderResults;

            // Tasks are awaited one at a time in list order.
            foreach (var (provider, task) in treeDownloadTasks)
            {
                try
                {
                    var trees = await task;
                    if (trees != null && trees.Count > 0)
                    {
                        treeProviderResults.Add((provider, trees));
                        logger?.Invoke($"{provider.Coverage.DisplayName}: {trees.Count} trees");
                    }
                    else
                    {
                        logger?.Invoke($"No trees from {provider.Coverage.DisplayName}.");
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown and stops collection of all remaining providers.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and that provider is left out, while the rest
                    // are still awaited.
                    logger?.Invoke($"Tree provider '{provider?.Coverage?.ProviderId}' failed: {ex.Message}");
                }
            }

            return treeProviderResults;
        }

        private static List<(TreeParameters Params, double X, double Y, double Z)> MergeAndDeduplicateTrees(
            List<(ITreeProvider Provider, List<(TreeParameters Params, double X, double Y, double Z)> Trees)> providerResults,
            double metersToDoc,
            Action<string> logger)
        {
            // Returns an empty list for null or empty input.
            if (providerResults == null || providerResults.Count == 0)
                return new List<(TreeParameters, double, double, double)>();

            // Sort providers: canopy-derived providers last, otherwise higher priority first.
            var sortedProviders = providerResults
                .Where(r => r.Provider != null && r.Trees != null && r.Trees.Count > 0)
                .OrderBy(r => IsCanopyDerivedTreeProvider(r.Provider) ? 1 : 0)
                .ThenByDescending(r => r.Provider.Coverage.Priority)
                .ToList();
            // The duplicate radius is one metre in document units, with a floor of 1e-6. For
            // example, with metersToDoc 100 the radius is 100 and its square is 10,000.
            double dedupRadiusDoc = Math.Max(Math.Abs(metersToDoc) * 1.0, 0.000001);
            double dedupRadiusSq = dedupRadiusDoc * dedupRadiusDoc;

            // Maps grid cells to indices into mergedTrees. It is filled only by
            // AddTreeToSpatialIndex and read by HasDuplicateTree, both given the same radius.
            var spatialGrid = new Dictionary<(long X, long Y), List<int>>();
            var mergedTrees = new List<(TreeParameters Params, double X, double Y, double Z)>();
            int totalInput = 0;
            int totalDuped = 0;

            // Because of the sort, trees from higher-priority providers are kept first, and nearby
            // trees from later providers count as duplicates. Canopy-derived providers always come
            // last, whatever their priority.
            foreach (var providerPair in sortedProviders)
            {
                foreach (var tree in providerPair.Trees)
                {
                    totalInput++;

                    if (HasDuplicateTree(spatialGrid, mergedTrees, tree, dedupRadiusDoc, dedupRadiusSq))
                    {
                        totalDuped++;
                        continue;
                    }

                    // The index is taken before the add so that the grid entry points at this
                    // tree's position in the list.
                    int newIndex = mergedTrees.Count;
                    mergedTrees.Add(tree);
                    AddTreeToSpatialIndex(spatialGrid, tree, newIndex, dedupRadiusDoc);
                }
            }

            // The merge summary is logged only when more than one provider contributed trees.
            if (sortedProviders.Count > 1 && logger != null)
            {
                logger($"Trees: merged {mergedTrees.Count} unique trees from {totalInput} source records, removed {totalDuped} duplicates.");
            }

            return mergedTrees;
        }

        /// <summary>
        /// True when every tree in the merged result came from a provider whose per-tree
        /// <see cref="TreeParameters"/> are estimated (no species/height/crown data in the source),
        /// i.e. the caller may run in-plot clustering while still using global Overture points.
        /// </summary>
        private static bool MappedTreeDimensionsAreInferred(
            List<(ITreeProvider Provider, List<(TreeParameters Params, double X, double Y, double Z)> Trees)> providerResults)
        {
            // Null or empty input gives false.
            if (providerResults == null || providerResults.Count == 0)
                return false;

            foreach (var (provider, _) in providerResults)
            {
                // A single provider with any id other than overture-trees, or a null provider,
                // makes the result false. This applies to every listed provider, including any
                // with an empty tree list.
                if (!string.Equals(provider?.Coverage?.ProviderId, "overture-trees", StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            return true;
        }
    }
}
