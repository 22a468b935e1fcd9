/*
 * Compares proposed surfaces (the analysis meshes) against base terrain meshes and shows the
 * signed vertical gap between them as colour and as cut and fill statistics. PerformAnalysis sends
 * every analysis mesh to one batched GPU ray cast, which writes colours into each mesh's bitmap
 * and returns a per-pixel depth array stored as the mesh's LatentMap. Gradient edits recolour from
 * the stored depths on the device when possible and defer statistics to the next idle tick.
 * Max-depth or preset changes set a flag that ApplyPendingActions turns into a rerun.
 * ComputeStatistics bins depths by BinSize, trying device reductions first and host loops second,
 * and publishes the result on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Data.Statistics;
using syrarix.Telemetry;
using syrarix.Commands;
using syrarix.Utils;
using syrarix.Core.Geometry;
using Rhino;
using Rhino.Geometry;
using System.ComponentModel;


namespace syrarix
{
    /// <summary>
    /// Analysis manager for earthworks cut & fill analysis.
    /// </summary>
    class EarthworksManager : AnalysisManager, IEarthworksManager
    {
        /// <summary>
        /// A normal whose Z lies within plus or minus this value counts as neither upward nor
        /// downward when ShouldUseAbsoluteNormalProjection scans the sample normals.
        /// </summary>
        private const float AreaProjectionNormalZEpsilon = 0.00001f;

        // Live visualization conduit (no baking)
        private readonly EarthworksConduit _conduit;
        /// <summary>
        /// Set by preset application, max-depth changes and a failed device recolour.
        /// ApplyPendingActions consumes it and turns it into a full rerun.
        /// </summary>
        private bool _pendingRecolorize;
        /// <summary>
        /// True while ComputeDeferredStatistics is subscribed to RhinoApp.Idle. It keeps the
        /// handler from being added twice and tells Dispose whether there is a subscription to
        /// remove.
        /// </summary>
        private bool _deferredStatisticsPending;

        #region IAnalysisManager

        /// <inheritdoc/>
        public override FeatureName FeatureName => FeatureName.Earthworks;

        /// <inheritdoc/>
        public override bool Enabled => Toggle.Active;

        internal override bool UsesAnalysisMeshDisplayOverride => false;

        /// <inheritdoc/>
        public AnalysisStatisticsResult? LatestStatistics { get; private set; }

        /// <inheritdoc/>
        public event EventHandler<AnalysisStatisticsResult?>? StatisticsUpdated;

        /// <inheritdoc/>
        public HashSet<Guid>? StatisticsSelection { get; private set; }

        #endregion

        #region Commands

        /// <summary>
        /// Each interactive command below is run through RunWithRhinoFocus. The Select and Add
        /// variants call the same command and differ only in the boolean passed to it.
        /// </summary>
        [AiTool("Prompts the user to select proposed surfaces for cut & fill analysis in the Rhino viewport. Interactive.")]
        public void SelectAnalysisObjects()
        {
            ExtensionMethods.RunWithRhinoFocus(() => SyrarixAddAnalysisGeometry.Execute(this, false));
        }

        [AiTool("Prompts the user to add proposed surfaces to the current cut and fill analysis in the Rhino viewport. Interactive.")]
        public void AddAnalysisObjects()
        {
            ExtensionMethods.RunWithRhinoFocus(() => SyrarixAddAnalysisGeometry.Execute(this, true));
        }

        [AiTool("Prompts the user to remove selected proposed surfaces from the current cut and fill analysis in the Rhino viewport. Interactive.")]
        public void RemoveAnalysisObjects()
        {
            ExtensionMethods.RunWithRhinoFocus(() => SyrarixRemoveGeometry.RemoveAnalysis(this));
        }

        /// <summary>
        /// Display overrides are cleared while the meshes are still listed in AnalysisMeshes,
        /// because ClearAnalysisMeshDisplayOverrides walks that list. The conduit is then
        /// re-evaluated, and with no analysis meshes left it is switched off.
        /// </summary>
        public void ClearAnalysisObjects()
        {
            ClearAnalysisMeshDisplayOverrides();
            ClearAnalysisMeshes();
            RefreshConduitEnabled();
        }

        [AiTool("Prompts the user to select base terrain geometry for cut & fill analysis in the Rhino viewport. Interactive.")]
        public void SelectContextObjects()
        {
            ExtensionMethods.RunWithRhinoFocus(() => SyrarixAddContextGeometry.Execute(this, false));
        }

        [AiTool("Prompts the user to add base terrain context geometry to the current cut and fill analysis in the Rhino viewport. Interactive.")]
        public void AddContextObjects()
        {
            ExtensionMethods.RunWithRhinoFocus(() => SyrarixAddContextGeometry.Execute(this, true));
        }

        [AiTool("Prompts the user to remove selected base terrain context objects from the current cut and fill analysis in the Rhino viewport. Interactive.")]
        public void RemoveContextObjects()
        {
            ExtensionMethods.RunWithRhinoFocus(() => SyrarixRemoveGeometry.RemoveContext(this));
        }

        /// <summary>
        /// Depths in each LatentMap were measured against the terrain being removed, so they are
        /// dropped here. With no latent data, RefreshConduitEnabled disables the conduit unless
        /// point-cloud display is on. No analysis runs afterwards, so a redraw is requested
        /// explicitly.
        /// </summary>
        public void ClearContextObjects()
        {
            foreach (var mesh in AnalysisMeshesCache)
            {
                mesh.LatentMap = null;
                mesh.OverrideDisplayAttributes(false);
            }
            ClearBaseMeshes();
            RefreshConduitEnabled();
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        public void SelectStatisticsArea()
        {
            ExtensionMethods.RunWithRhinoFocus(() => SyrarixSelectStatsArea.Execute(this));
        }

        public void ClearStatisticsSelection()
        {
            // A null selection makes ComputeStatistics use every analysis mesh again.
            StatisticsSelection = null;
            ComputeStatistics();
        }

        /// <summary>
        /// The GUIDs are matched against each analysis mesh's Id. A set that matches no mesh,
        /// including an empty set, leaves no target meshes, and the statistics are then cleared
        /// rather than computed.
        /// </summary>
        internal void UpdateStatisticsSelection(HashSet<Guid> guids)
        {
            StatisticsSelection = guids;
            ComputeStatistics();
        }

        #endregion

        #region Data bindings

        [LogUsage("Earthworks_Toggle")]
        public BooleanBinding Toggle { get; private set; } = new BooleanBinding() { Active = false };

        /// <summary>
        /// The resolution value is copied into Spacing by Resolution_PropertyChanged. Spacing
        /// squared is also the grid-cell area handed to GetFallbackPixelArea when statistics are
        /// computed.
        /// </summary>
        [LogUsage("Earthworks_Resolution")]
        public NumericalBinding Resolution { get; private set; } = new NumericalBinding() { Name = Strings.Resolution_Label, MinValue = 0.2, MaxValue = 5.0, CurrentValue = 1.0, Increment = 0.1, Unit = Unit.None };

        /// <summary>
        /// The argument matches MaxDepth's default of 2.0. SyncGradientRange in the constructor
        /// sets the range from MaxDepth anyway.
        /// </summary>
        [LogUsage("Earthworks_Gradient")]
        public GradientBinding Gradient { get; private set; } = GradientDefaults.CreateEarthworksCutFill(2.0);

        /// <summary>
        /// Drives the gradient range as plus or minus this value, the ray-cast hit tolerance and
        /// the colour index of each statistics row.
        /// </summary>
        [LogUsage("Earthworks_MaxDepth")]
        public NumericalBinding MaxDepth { get; private set; } = new NumericalBinding() { Name = "Max depth", MinValue = 0.5, MaxValue = 10.0, CurrentValue = 2.0, Increment = 0.5, Unit = Unit.None };

        /// <summary>
        /// Width of each histogram bin in depth units. Changing it only re-bins the existing depths
        /// and never reruns the ray cast.
        /// </summary>
        [LogUsage("Earthworks_BinSize")]
        public NumericalBinding BinSize { get; private set; } = new NumericalBinding() { Name = "Bin size", MinValue = 0.1, MaxValue = 0.5, CurrentValue = 0.2, Increment = 0.1, Unit = Unit.None };

        /// <summary>
        /// This is the only binding here marked Persistable. It is also left out of the preset
        /// binding names.
        /// </summary>
        [Persistable]
        [LogUsage("Earthworks_StatisticsExpanded")]
        public BooleanBinding StatisticsExpanded { get; private set; } = new BooleanBinding() { Active = false };

        #endregion

        #region Constructor

        public EarthworksManager()
            : base()
        {
            // The conduit is created disabled-by-default from this class's point of view. Only
            // RefreshConduitEnabled and Dispose change its Enabled flag.
            _conduit = new EarthworksConduit();
            SyncGradientRange();
        }

        /// <summary>
        /// Syncs Gradient min/max from MaxDepth. Earthworks always has ±maxDepth range.
        /// </summary>
        private void SyncGradientRange()
        {
            // For example, MaxDepth 2.0 gives a gradient from -2.0 to 2.0, keeping zero depth at
            // the centre of the colour ramp. Decimal is reset to 1.0 on every sync.
            var d = MaxDepth.CurrentValue;
            Gradient.MinValue.CurrentValue = -d;
            Gradient.MaxValue.CurrentValue = d;
            Gradient.Decimal.CurrentValue = 1.0;
        }

        /// <summary>
        /// The scope argument is ignored, so every preset scope covers the same four bindings.
        /// Toggle and StatisticsExpanded are never part of a preset.
        /// </summary>
        protected override IEnumerable<string> GetPresetBindingNames(string scope)
        {
            return new[]
            {
                nameof(Resolution),
                nameof(Gradient),
                nameof(MaxDepth),
                nameof(BinSize)
            };
        }

        protected override void OnPresetApplied(string scope)
        {
            // The gradient range is resynced before the base class runs, so that anything it
            // triggers sees a range that matches the newly applied MaxDepth.
            SyncGradientRange();
            // The flag is not acted on here. The next ApplyPendingActions converts it into
            // _needsRerun.
            _pendingRecolorize = true;

            base.OnPresetApplied(scope);
        }

        #endregion

        #region Event Handlers

        protected override void InitializeEventHandlers()
        {
            // Every subscription here has a matching unsubscription in DisposeEventHandlers, and
            // the two lists must be kept in step.
            Toggle.PropertyChanged += Toggle_PropertyChanged;
            Gradient.PropertyChanged += Gradient_PropertyChanged;
            Resolution.PropertyChanged += Resolution_PropertyChanged;
            MaxDepth.PropertyChanged += MaxDepth_PropertyChanged;
            BinSize.PropertyChanged += BinSize_PropertyChanged;

            UsageLogger.Instance.Register(this);
        }

        protected override void DisposeEventHandlers()
        {
            Toggle.PropertyChanged -= Toggle_PropertyChanged;
            Gradient.PropertyChanged -= Gradient_PropertyChanged;
            Resolution.PropertyChanged -= Resolution_PropertyChanged;
            MaxDepth.PropertyChanged -= MaxDepth_PropertyChanged;
            BinSize.PropertyChanged -= BinSize_PropertyChanged;

            UsageLogger.Instance.Unregister(this);
        }

        public override void Dispose()
        {
            // An idle subscription left in place would call ComputeStatistics on a disposed
            // manager, so it is removed first.
            if (_deferredStatisticsPending)
            {
                RhinoApp.Idle -= ComputeDeferredStatistics;
                _deferredStatisticsPending = false;
            }

            // The conduit is switched off before base disposal, so it stops drawing the meshes
            // being released.
            _conduit.Enabled = false;
            base.Dispose();
        }

        private void Toggle_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Other Toggle property notifications are ignored.
            if (e.PropertyName == nameof(Toggle.Active))
            {
                // Overrides are cleared on both enabling and disabling. The conduit state and the
                // active-collection membership are then recomputed from the new Toggle value.
                ClearAnalysisMeshDisplayOverrides();
                RefreshConduitEnabled();
                SyrarixData.AnalysisManagerCollection.UpdateActiveCollection(this);
                if (Toggle.Active)
                {
                    // An analysis is only started when both proposed and base meshes exist, which
                    // mirrors the early returns in PerformAnalysis.
                    if (AnalysisMeshesCache is { Length: > 0 }
                            && BaseMeshesCache is { Length: > 0 })
                    {
                        TriggerAnalysis(new ObjectManagementEventArgs());
                    }
                }
            }
        }

        private void Gradient_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (!Toggle.Active) return;
            // OnAnalysisCompleted raises "Refresh" on the gradient itself. Handling it here would
            // recolour or rerun after every analysis and loop back.
            if (e.PropertyName == "Refresh") return; // Refresh signal from OnAnalysisCompleted
            // When the stored depths can be recoloured on the GPU, no ray cast is needed.
            // Statistics are deferred to idle so several rapid gradient edits produce one
            // computation.
            if (TryRecolorResultsOnDevice())
            {
                ScheduleDeferredStatistics();
                AnalysisViewportUpdateScheduler.RequestRedraw();
                return;
            }

            // This is the fallback when any mesh cannot be recoloured on the device: the analysis
            // is rerun so the new colours are applied during the ray cast.
            _pendingRecolorize = true;
            TriggerAnalysis(new ObjectManagementEventArgs());
        }

        /// <summary>
        /// Repeated calls before the next idle tick collapse into one pending computation.
        /// </summary>
        private void ScheduleDeferredStatistics()
        {
            if (_deferredStatisticsPending)
            {
                return;
            }

            _deferredStatisticsPending = true;
            RhinoApp.Idle += ComputeDeferredStatistics;
        }

        /// <summary>
        /// One-shot handler. It unsubscribes itself and clears the flag before computing, so a
        /// later gradient edit can schedule a fresh run.
        /// </summary>
        private void ComputeDeferredStatistics(object? sender, EventArgs e)
        {
            RhinoApp.Idle -= ComputeDeferredStatistics;
            _deferredStatisticsPending = false;
            ComputeStatistics();
        }

        private void Resolution_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Resolution.CurrentValue))
            {
                // For example, a resolution of 0.5 sets Spacing to 0.5, giving 0.25 as the
                // grid-cell area passed to GetFallbackPixelArea in statistics.
                Spacing = (float)Resolution.CurrentValue;
            }
        }

        private void MaxDepth_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MaxDepth.CurrentValue))
            {
                // The gradient range follows MaxDepth even while the feature is off, so enabling
                // it later starts with matching colours.
                SyncGradientRange();
                if (!Toggle.Active) return;
                // A new MaxDepth changes the hit tolerance passed to the ray cast, so the depths
                // themselves must be recomputed and not just recoloured.
                _pendingRecolorize = true;
                TriggerAnalysis(new ObjectManagementEventArgs());
            }
        }

        private void BinSize_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(BinSize.CurrentValue))
            {
                // This runs even when the toggle is off. ComputeStatistics depends only on the
                // cached meshes and their latent maps.
                ComputeStatistics();
            }
        }

        #endregion

        #region Data analysis

        protected override void PerformAnalysis(ObjectManagementEventArgs data)
        {
            // When the feature is not active, a message is printed and no ray cast is made.
            if (!Feature.Active)
            {
                RhinoApp.WriteLine("Earthworks feature locked!");
                return;
            }

            var meshes = AnalysisMeshesCache;
            var baseGeometry = BaseMeshesCache;

            // Both mesh sets are required, because depths are measured from the proposed surface
            // to the base terrain.
            if (meshes == null || meshes.Length == 0) return;
            if (baseGeometry == null || baseGeometry.Length == 0) return;

            // Collect engine IDs
            uint[] analysisEngineIds = new uint[meshes.Length];
            // Engine IDs are collected in the same order as the meshes, so the native call can
            // pair them by index.
            for (int i = 0; i < meshes.Length; i++)
                analysisEngineIds[i] = meshes[i].EngineId;

            // 1. Find max base Z across ALL base meshes
            float maxBaseZ = float.MinValue;
            // The highest point across all base meshes is found. A base mesh with a live,
            // non-identity transform is measured at its transformed position, so moved terrain is
            // judged where it currently sits.
            foreach (var baseMesh in baseGeometry)
            {
                var bbox = baseMesh.WorldBoundingBox;
                if (bbox.IsValid && baseMesh.LiveAnalysisXform != Transform.Identity)
                    bbox.Transform(baseMesh.LiveAnalysisXform);
                if (bbox.IsValid && bbox.Max.Z > maxBaseZ)
                    maxBaseZ = (float)bbox.Max.Z;
            }

            // If no base mesh has a valid bounding box, maxBaseZ keeps its sentinel and there is
            // no height to start rays from.
            if (maxBaseZ == float.MinValue) return;

            // 2. Ray origin: max base Z + 10m, then convert Rhino Z to scene Y
            float rayOriginZ = ToSceneZ(maxBaseZ) + 10.0f;

            // 3. Hit tolerance: max depth range
            float maxValue = (float)MaxDepth.CurrentValue;

            // 4. Allocate inactive buffers and register batch arrays
            int N = meshes.Length;
            // All batch arrays are indexed by mesh position. The native call reads entry i of each
            // array for meshes[i], so their order must match the meshes array.
            byte[][] batchPixelBuffers = new byte[N][];
            int[] batchWidths = new int[N];
            int[] batchHeights = new int[N];
            CoreMesh[] batchMeshes = new CoreMesh[N];
            // Per-mesh device buffer pointers (each mesh owns its own GPU memory)
            IntPtr[] deviceBitmaps = new IntPtr[N];
            IntPtr[] deviceSamplePoints = new IntPtr[N];
            IntPtr[] deviceValidIndices = new IntPtr[N];
            IntPtr[] deviceLatents = new IntPtr[N];

            for (int i = 0; i < N; i++)
            {
                var mesh = meshes[i];
                // The inactive half of the mesh's double buffer receives the new colours.
                // SwapBuffers later makes it visible.
                batchPixelBuffers[i] = mesh.GetInactiveBuffer();
                batchWidths[i] = mesh.BitmapWidth;
                batchHeights[i] = mesh.BitmapHeight;
                batchMeshes[i] = mesh.CoreMesh;
                deviceBitmaps[i] = mesh.DeviceBitmapPtr;
                deviceSamplePoints[i] = mesh.DeviceSamplePointsPtr;
                deviceValidIndices[i] = mesh.DeviceValidIndicesPtr;
                deviceLatents[i] = mesh.DeviceLatentPtr;
                // Invalidate stats areas — geometry may have changed
                mesh.InvalidateStatsAreas();
                // When the GPU bitmap can be shown directly, a null host buffer is passed so only
                // device memory is written. The mesh is marked pending and committed after the
                // call, instead of swapping host buffers.
                if (CanDisplayFromDeviceBitmap(mesh))
                {
                    // Geo-hotpath contract: keep the inactive host RGBA buffer stale during a GPU-write-only recolour.
                    batchPixelBuffers[i] = null!;
                    mesh.MarkDeviceBitmapDisplayPending();
                }
            }

            // Null when no mesh has a live transform. Otherwise there is one 3x4 transform per
            // mesh.
            float[]? sampleTransforms = CreateSampleTransforms(meshes);

            // 5. Build colors array with legend filter baked in
            var filteredColors = BuildFilteredGradientColors();

            // Unified batch launch — per-mesh device buffers allocated/freed by C++
            OptixManager.ColorizeCutFillBatched(
                batchMeshes, batchPixelBuffers, batchWidths, batchHeights,
                filteredColors, rayOriginZ, maxValue,
                deviceBitmaps, deviceSamplePoints, deviceValidIndices, deviceLatents,
                out uint[] validCounts, out float[] allLatent, analysisEngineIds,
                sampleTransforms);

            // Read back results
            int offset = 0;
            // allLatent holds every mesh's depths back to back, in mesh order. For meshes of
            // 100x50 and 20x20 pixels, the first 5000 floats belong to mesh 0 and the next 400
            // start at offset 5000.
            for (int i = 0; i < N; i++)
            {
                meshes[i].ValidPointCount = (int)validCounts[i];

                int pixCount = batchWidths[i] * batchHeights[i];
                // If the returned array is missing or too short, this mesh keeps its previous
                // LatentMap. The offset still advances, so later meshes stay aligned.
                if (pixCount > 0 && allLatent != null && allLatent.Length >= offset + pixCount)
                {
                    var meshLatent = new float[pixCount];
                    System.Array.Copy(allLatent, offset, meshLatent, 0, pixCount);
                    meshes[i].LatentMap = meshLatent;
                }
                offset += pixCount;
            }

            // Meshes recoloured on the device only need their pending display committed. Host-path
            // meshes swap in the freshly written buffer, mark the host copy as authoritative and
            // then commit.
            foreach (var mesh in meshes)
            {
                if (mesh.PendingDeviceBitmapDisplay)
                {
                    mesh.CommitDeviceBitmapDisplay();
                    continue;
                }

                mesh.SwapBuffers();
                mesh.MarkHostBitmapAuthoritative();
                mesh.CommitPendingUpdates(true);
            }
        }

        private static bool CanDisplayFromDeviceBitmap(AnalysisMesh mesh)
        {
            // Direct display requires bitmap interop and an allocated device bitmap. A mesh with a
            // pending geometry display update takes the host path.
            return OptixManager.BitmapInteropEnabled &&
                   mesh is not null &&
                   !mesh.HasPendingGeometryDisplayUpdate &&
                   mesh.DeviceBitmapPtr != IntPtr.Zero;
        }

        private Color[] BuildFilteredGradientColors()
        {
            // The colour table has 256 entries, and the filter fractions are mapped onto the same
            // index range.
            var arrayResolution = 256;
            var colors = Gradient.ToArray(arrayResolution);
            double filterStart = Gradient.FilterStart.CurrentValue;
            double filterEnd = Gradient.FilterEnd.CurrentValue;
            // Fractions within 0.001 of the ends count as no filter, so a full-range legend skips
            // the dimming loop.
            bool applyFilter = filterStart > 0.001 || filterEnd < 0.999;

            if (applyFilter)
            {
                var dimColor = Color.FromArgb(60, 128, 128, 128);
                // For example, filterStart 0.25 and filterEnd 0.75 give start 63 and end 191.
                // Entries 0 to 62 and 192 to 255 become translucent grey, and the rest keep the
                // gradient colour.
                int start = (int)(filterStart * (arrayResolution - 1));
                int end = (int)(filterEnd * (arrayResolution - 1));
                for (int i = 0; i < arrayResolution; i++)
                {
                    if (i < start || i > end)
                        colors[i] = dimColor;
                }
            }

            return colors;
        }

        /// <summary>
        /// Reuses each mesh's stored depths to rebuild its colours on the GPU without another ray
        /// cast. It returns false when there are no meshes, MaxDepth is not positive, no mesh has
        /// depths or any mesh with depths cannot be recoloured; the caller then reruns the
        /// analysis.
        /// </summary>
        private bool TryRecolorResultsOnDevice()
        {
            var meshes = AnalysisMeshesCache;
            if (meshes == null || meshes.Length == 0)
            {
                return false;
            }

            float maxRange = (float)MaxDepth.CurrentValue;
            if (maxRange <= 0)
            {
                return false;
            }

            bool profilingEnabled = SunlightProfiling.Enabled;
            long startedAt = profilingEnabled ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
            var colors = BuildFilteredGradientColors();
            Color noDataColor = Color.Black;
            bool recoloredOnDevice = false;
            foreach (var mesh in meshes)
            {
                // Meshes never analysed are skipped. If every mesh is skipped, recoloredOnDevice
                // stays false and the caller falls back to a rerun.
                if (mesh?.LatentMap is null)
                {
                    continue;
                }

                // The value range passed is minus to plus MaxDepth, matching the gradient range
                // set by SyncGradientRange. Meshes before a failing one have already been
                // committed when false is returned.
                if (!mesh.UsesDeviceBitmapDisplay ||
                    mesh.DeviceLatentPtr == IntPtr.Zero ||
                    mesh.DeviceBitmapPtr == IntPtr.Zero ||
                    !OptixManager.TryRecolorBitmapFromLatent(
                        mesh.DeviceLatentPtr,
                        mesh.DeviceBitmapPtr,
                        mesh.BitmapWidth,
                        mesh.BitmapHeight,
                        colors,
                        -maxRange,
                        maxRange,
                        false,
                        0,
                        0,
                        noDataColor,
                        noDataColor,
                        true))
                {
                    return false;
                }

                mesh.CommitDeviceBitmapDisplay();
                recoloredOnDevice = true;
            }

            // Timing is recorded only when profiling is enabled, which is why startedAt stays zero
            // otherwise.
            if (profilingEnabled)
            {
                SunlightProfiling.MarkElapsed(
                    "earthworks_device_recolor",
                    startedAt,
                    $"meshes={meshes.Length};device={recoloredOnDevice}");
            }

            return recoloredOnDevice;
        }

        /// <summary>
        /// Allocation is lazy: meshes with an identity live transform leave the result null. Once
        /// any mesh is moved, every mesh gets a 12-float slot. For three meshes where only mesh 1
        /// is moved, the array has 36 floats and floats 12 to 23 come from mesh 1.
        /// </summary>
        private static float[]? CreateSampleTransforms(AnalysisMesh[] meshes)
        {
            float[]? sampleTransforms = null;
            for (int i = 0; i < meshes.Length; i++)
            {
                AnalysisMesh mesh = meshes[i];
                if (mesh.LiveAnalysisXform == Transform.Identity)
                {
                    continue;
                }

                // The array starts as identity, so meshes without a live transform still sample
                // unmoved in a batch that carries transforms.
                sampleTransforms ??= CreateIdentitySampleTransforms(meshes.Length);
                float[] meshTransform = mesh.ToSceneTransform3x4(mesh.LiveAnalysisXform);
                Array.Copy(meshTransform, 0, sampleTransforms, i * 12, 12);
            }

            return sampleTransforms;
        }

        /// <summary>
        /// Each 12-float slot is a row-major 3x4 matrix. Indices 0, 5 and 10 are the diagonal, and
        /// the translation entries 3, 7 and 11 stay zero. The checked multiply throws
        /// OverflowException rather than wrapping on a huge count.
        /// </summary>
        private static float[] CreateIdentitySampleTransforms(int meshCount)
        {
            float[] transforms = new float[checked(meshCount * 12)];
            for (int i = 0; i < meshCount; i++)
            {
                int offset = i * 12;
                transforms[offset] = 1.0f;
                transforms[offset + 5] = 1.0f;
                transforms[offset + 10] = 1.0f;
            }

            return transforms;
        }

        #endregion

        #region Probe

        /// <summary>
        /// Returns a formatted Earthworks/cut-fill depth string at the given UV coordinate.
        /// Positive = fill, negative = cut.
        /// Returns empty string if no latent data is available (analysis not yet computed).
        /// </summary>
        public string LookupEarthworksValueAtUV(AnalysisMesh mesh, float u, float v)
        {
            // NaN marks a sample with no depth, which gives the empty string. Zero is labelled
            // Fill, so 0 reads "Fill: +0.00 m" and -0.5 reads "Cut: -0.50 m".
            float depth = mesh.LookupDepthAtUV(u, v);
            if (float.IsNaN(depth))
                return string.Empty;

            string type = depth >= 0 ? "Fill" : "Cut";
            return $"{type}: {depth:+0.00;-0.00} m";
        }

        #endregion

        #region Display (live visualization — no baking)

        /// <inheritdoc/>
        protected override void OnAnalysisCompleted()
        {
            // The base class completes first. The latent scan is done once and passed on with
            // knownLatentData true, so the conduit check does not scan the meshes again.
            base.OnAnalysisCompleted();
            var meshes = AnalysisMeshesCache;
            bool hasLatentData = meshes != null && meshes.Any(m => m.LatentMap != null);
            RefreshConduitEnabled(hasLatentData, knownLatentData: true);
            if (hasLatentData)
            {
                // Gradient listeners are told on the UI thread that colours changed.
                // Gradient_PropertyChanged ignores this "Refresh" name, so no recolour or rerun
                // follows.
                RhinoApp.InvokeOnUiThread((Action)(() =>
                    Gradient.InvokePropertyChange("Refresh")));
                ComputeStatistics();
            }
        }

        /// <summary>
        /// With the default arguments the latent state counts as unknown, and HasConduitDisplayWork
        /// scans the meshes itself.
        /// </summary>
        private void RefreshConduitEnabled(
            bool hasLatentData = false,
            bool knownLatentData = false)
        {
            _conduit.Enabled = Toggle.Active
                && HasConduitDisplayWork(hasLatentData, knownLatentData);
        }

        /// <summary>
        /// The conduit has work when the toggle is on, analysis meshes exist and either point-cloud
        /// display is on or some mesh has depth data.
        /// </summary>
        private bool HasConduitDisplayWork(
            bool hasLatentData = false,
            bool knownLatentData = false)
        {
            if (!Toggle.Active) return false;
            var meshes = AnalysisMeshesCache;
            if (meshes is not { Length: > 0 }) return false;

            // Conduit still owns dedicated point-cloud drawing even when the
            // main viewport display is active. Ordinary earthworks analysis
            // geometry is painted by AnalysisMeshDisplayBag instead.
            if (SyrarixData.GlobalSettings.DisplayPointCloud.Active)
            {
                return true;
            }

            // A caller that has already scanned passes its answer through hasLatentData. Otherwise
            // the meshes are checked here.
            return knownLatentData
                ? hasLatentData
                : meshes.Any(m => m.LatentMap != null);
        }

        private void ClearAnalysisMeshDisplayOverrides()
        {
            // This walks AnalysisMeshes rather than the cached array, so meshes still listed there
            // are reset.
            foreach (var mesh in AnalysisMeshes)
                mesh.OverrideDisplayAttributes(false);
        }

        #endregion

        #region Pending-region UI actions

        protected override void ApplyPendingActions()
        {
            // Base pending actions run first, and the recolour request is then turned into a rerun
            // by setting the base class's _needsRerun.
            base.ApplyPendingActions();

            if (_pendingRecolorize)
            {
                _pendingRecolorize = false;
                _needsRerun = true;
            }
        }
        #endregion

        #region Statistics

        private void ClearStatistics()
        {
            // Listeners receive null as the signal that there is nothing to show.
            LatestStatistics = null;
            RhinoApp.InvokeOnUiThread(() => StatisticsUpdated?.Invoke(this, null));
        }


        /// <summary>
        /// Builds the histogram and the cut and fill totals from the target meshes' depths.
        /// Population totals include samples hidden by the legend filter, while bins and min/max
        /// use only visible samples, so percentages stay relative to the whole selection. Device
        /// reductions are tried first, and each falls back to host loops over LatentMap.
        /// </summary>
        private void ComputeStatistics()
        {
            var meshes = AnalysisMeshesCache;
            if (meshes == null || meshes.Length == 0)
            {
                ClearStatistics();
                return;
            }

            // With a selection, only meshes whose Id is in the set are counted.
            var targetMeshes = StatisticsSelection != null
                ? meshes.Where(m => StatisticsSelection.Contains(m.Id)).ToArray()
                : meshes;

            if (targetMeshes.Length == 0)
            {
                ClearStatistics();
                return;
            }

            float binSize = (float)BinSize.CurrentValue;
            float maxRange = (float)MaxDepth.CurrentValue;
            bool filterActive = Gradient.IsFilterActive;
            string? notice = filterActive
                ? "Legend filter active. Percentages still refer to the full model."
                : null;

            int populationValidCount = 0;
            int visibleValidCount = 0;
            double populationArea = 0d;
            float minDepth = float.PositiveInfinity;
            float maxDepth = float.NegativeInfinity;

            // The device path writes to these refs only after every mesh succeeds. A false return
            // therefore leaves them at their initial values, and the host loop starts from zero.
            if (!TryAccumulateDepthRangeOnDevice(
                    targetMeshes,
                    filterActive,
                    ref populationValidCount,
                    ref visibleValidCount,
                    ref populationArea,
                    ref minDepth,
                    ref maxDepth))
            {
                foreach (var mesh in targetMeshes)
                {
                    var coreMesh = mesh.CoreMesh;
                    if (coreMesh == null) continue;

                    // Always use per-sample analysis areas so X/Y and Z contributions
                    // cancel correctly on slopes instead of using a flat grid pixel.
                    double fallbackPixelArea = AnalysisAreaWeights.GetFallbackPixelArea(mesh, Spacing * Spacing);
                    AccumulateEarthworksDepthRange(
                        mesh.LatentMap,
                        coreMesh.GetValidIndexSpan(),
                        coreMesh.GetValidAreaWeightSpan(),
                        coreMesh.GetValidNormalSpan(),
                        fallbackPixelArea,
                        filterActive,
                        ref populationValidCount,
                        ref visibleValidCount,
                        ref populationArea,
                        ref minDepth,
                        ref maxDepth);
                }
            }

            // No counted samples, or zero counted area, means there is nothing to bin or divide
            // by, so the statistics are cleared.
            if (populationValidCount == 0 || populationArea <= 0.0)
            {
                ClearStatistics();
                return;
            }

            var stats = new List<AnalysisStatistic>();
            int[] histogramBinCounts = Array.Empty<int>();
            int statsBinCount = 0;
            double totalCutAreaDbl = 0, totalCutVolDbl = 0;
            double totalFillAreaDbl = 0, totalFillVolDbl = 0;
            var legendPreviewColors = Gradient.ToArray(256);

            // When every sample is hidden by the filter, no bins are built and only the zeroed cut
            // and fill rows are published.
            if (visibleValidCount > 0)
            {
                // For example, minDepth -0.5, maxDepth 0.3 and binSize 0.2 give 3 negative and 2
                // positive bins. The five bins span -0.6 to 0.4 in steps of 0.2, with zero on the
                // boundary between index 2 and index 3.
                int negBins = minDepth < 0 ? (int)Math.Ceiling(-minDepth / binSize) : 0;
                int posBins = maxDepth > 0 ? (int)Math.Ceiling(maxDepth / binSize) : 0;
                statsBinCount = negBins + posBins;
                // When every visible depth is exactly zero both counts are zero, and one bin is
                // kept so the arrays are not empty.
                if (statsBinCount == 0) statsBinCount = 1;

                histogramBinCounts = new int[statsBinCount];

                var binAreas = new double[statsBinCount];
                var binVolumes = new double[statsBinCount];
                // As with the range pass, bin arrays are only added to when the whole device pass
                // succeeds, so the host fallback never double counts.
                if (!TryAccumulateBinsOnDevice(
                        targetMeshes,
                        binSize,
                        negBins,
                        posBins,
                        filterActive,
                        histogramBinCounts,
                        binAreas,
                        binVolumes))
                {
                    foreach (var mesh in targetMeshes)
                    {
                        var coreMesh = mesh.CoreMesh;
                        if (coreMesh == null) continue;

                        double fallbackPixelArea = AnalysisAreaWeights.GetFallbackPixelArea(mesh, Spacing * Spacing);
                        AccumulateEarthworksBins(
                            mesh.LatentMap,
                            coreMesh.GetValidIndexSpan(),
                            coreMesh.GetValidAreaWeightSpan(),
                            coreMesh.GetValidNormalSpan(),
                            fallbackPixelArea,
                            binSize,
                            negBins,
                            posBins,
                            filterActive,
                            histogramBinCounts,
                            binAreas,
                            binVolumes);
                    }
                }

                // The largest bin area scales each row's proportion, so the fullest bin gets 1.0.
                double maxBinArea = binAreas.Max();

                // Negative bins are labelled from the deepest cut upward. For index b below
                // negBins, band counts back from zero, so with 3 negative bins of 0.2, b = 0
                // covers -0.6 to -0.4.
                for (int b = 0; b < statsBinCount; b++)
                {
                    if (b < negBins)
                    {
                        int band = negBins - 1 - b;
                        float binMax = -band * binSize;
                        float binMin = binMax - binSize;
                        AppendStatistic(binMin, binMax, binAreas[b], binVolumes[b], maxBinArea);
                    }
                    else
                    {
                        int band = b - negBins;
                        float binMin = band * binSize;
                        float binMax = binMin + binSize;
                        AppendStatistic(binMin, binMax, binAreas[b], binVolumes[b], maxBinArea);
                    }
                }
            }

            string volumeUnit = Units.GetVolumeUnitLabel(SyrarixData.GlobalSettings.UnitSystem.Unit);
            // The cut and fill totals are filled in by AppendStatistic during the bin loop above,
            // so these rows must be added afterwards. Cut volume keeps its negative sign in the
            // label.
            stats.Add(new AnalysisStatistic(
                "Cut: " + FormatVolume(totalCutVolDbl) + " " + volumeUnit,
                totalCutAreaDbl,
                0,
                0,
                0,
                true));
            stats.Add(new AnalysisStatistic(
                "Fill: " + FormatVolume(totalFillVolDbl) + " " + volumeUnit,
                totalFillAreaDbl,
                0,
                0,
                0,
                true));

            // LatestStatistics is set before the UI-thread event fires, so a handler reading the
            // property sees the same result.
            var result = new AnalysisStatisticsResult(
                stats.AsReadOnly(), histogramBinCounts, populationValidCount,
                statsBinCount, notice);
            LatestStatistics = result;
            RhinoApp.InvokeOnUiThread(() => StatisticsUpdated?.Invoke(this, result));

            // Adds one histogram row and folds the bin into the cut or fill totals. Empty bins add
            // no row. A bin counts as cut only when its summed volume is negative, so a bin whose
            // depths are all zero counts as fill.
            void AppendStatistic(float minValue, float maxValue, double binArea, double binVolume, double maxArea)
            {
                if (binArea <= 0.0)
                {
                    return;
                }

                // The mean depth is area-weighted. With volume -0.3 over area 0.5, the mean is
                // -0.6.
                double meanDepth = binVolume / binArea;
                if (binVolume < 0.0)
                {
                    totalCutAreaDbl += binArea;
                    totalCutVolDbl += binVolume;
                }
                else
                {
                    totalFillAreaDbl += binArea;
                    totalFillVolDbl += binVolume;
                }

                double proportion = maxArea > 0.0 ? binArea / maxArea : 0.0;
                // Maps the mean depth from minus to plus maxRange onto colour index 0 to 255. A
                // mean of -1.0 with maxRange 2.0 gives (-0.5 + 1) * 0.5 = 0.25, which is index 63.
                int colorIndex = Math.Clamp((int)(Math.Clamp(((float)meanDepth / maxRange + 1.0f) * 0.5f, 0.0f, 1.0f) * 255), 0, 255);
                int legendColor = legendPreviewColors[colorIndex].ToArgb();
                // The percentage is taken over populationArea, which includes filtered-out
                // samples, as the filter notice tells the user.
                double percentage = (100.0 * binArea) / populationArea;

                // Bin bounds are written with explicit signs and thin spaces around the dash, for
                // example "-0.6 – -0.4".
                string binLabel = $"{minValue:+0.0;-0.0}\u2009–\u2009{maxValue:+0.0;-0.0}";
                stats.Add(new AnalysisStatistic(binLabel, binArea, percentage, proportion, legendColor));
            }
        }

        /// <summary>
        /// Per-sample areas are computed once on the host and uploaded for device statistics. The
        /// upload is reused while the sample count matches and a device pointer exists.
        /// InvalidateStatsAreas in PerformAnalysis forces a rebuild after geometry may have
        /// changed.
        /// </summary>
        private bool EnsureStatsAreasUploaded(AnalysisMesh mesh)
        {
            var coreMesh = mesh.CoreMesh;
            if (coreMesh == null)
            {
                return false;
            }

            ReadOnlySpan<int> validIndices = coreMesh.GetValidIndexSpan();
            int sampleCount = validIndices.Length;
            if (sampleCount <= 0)
            {
                return false;
            }

            if (mesh.StatsAreasSampleCount == sampleCount && mesh.DeviceStatsAreasPtr != IntPtr.Zero)
            {
                return true;
            }

            // The same fallback and projection rules as the host loops are applied here, so device
            // and host statistics use identical areas.
            double fallbackPixelArea = AnalysisAreaWeights.GetFallbackPixelArea(mesh, Spacing * Spacing);
            float fallback =
                fallbackPixelArea > 0.0 && fallbackPixelArea <= float.MaxValue
                    ? (float)fallbackPixelArea
                    : 0.0f;
            ReadOnlySpan<float> validAreaWeights = coreMesh.GetValidAreaWeightSpan();
            ReadOnlySpan<float> validNormals = coreMesh.GetValidNormalSpan();
            bool useAreaWeights = validAreaWeights.Length == sampleCount;
            bool useProjectedArea = validNormals.Length >= sampleCount * 3;
            bool useAbsoluteNormalProjection =
                useProjectedArea && ShouldUseAbsoluteNormalProjection(validNormals, sampleCount);
            var statsAreas = new float[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                float area = GetEarthworksSampleArea(
                    i,
                    validAreaWeights,
                    validNormals,
                    fallback,
                    useAreaWeights,
                    useProjectedArea,
                    useAbsoluteNormalProjection);
                // NaN, infinite or non-positive areas are stored as zero, so those samples add no
                // area on the device.
                statsAreas[i] = float.IsNaN(area) || float.IsInfinity(area) || area <= 0.0f ? 0.0f : area;
            }

            return mesh.TryUploadStatsAreas(statsAreas);
        }

        /// <summary>
        /// Sums population count and area, visible count and visible min/max over every mesh on the
        /// GPU. Totals are gathered locally and written to the refs only after all meshes succeed.
        /// Any mesh with depths but without device buffers or uploaded areas aborts the whole pass
        /// with false.
        /// </summary>
        private bool TryAccumulateDepthRangeOnDevice(
            AnalysisMesh[] populationMeshes,
            bool filterActive,
            ref int populationValidCount,
            ref int visibleValidCount,
            ref double populationArea,
            ref float minDepth,
            ref float maxDepth)
        {
            // The gradient range and filter fractions are passed so the device applies the same
            // legend filter as Gradient.IsValueInFilter on the host.
            float minimum = (float)Gradient.MinValue.CurrentValue;
            float maximum = (float)Gradient.MaxValue.CurrentValue;
            float filterStart = (float)Gradient.FilterStart.CurrentValue;
            float filterEnd = (float)Gradient.FilterEnd.CurrentValue;
            int populationTotal = 0;
            double populationArea_ = 0.0;
            int visibleTotal = 0;
            float meshMinDepth = float.PositiveInfinity;
            float meshMaxDepth = float.NegativeInfinity;

            foreach (var mesh in populationMeshes)
            {
                // Meshes without core geometry or depths are skipped rather than treated as
                // failures.
                if (mesh?.CoreMesh == null || mesh.LatentMap == null)
                {
                    continue;
                }

                if (mesh.DeviceLatentPtr == IntPtr.Zero ||
                    mesh.DeviceValidIndicesPtr == IntPtr.Zero ||
                    !EnsureStatsAreasUploaded(mesh))
                {
                    return false;
                }

                if (!OptixManager.TryComputeEarthworksDepthRange(
                        mesh.DeviceLatentPtr,
                        mesh.DeviceValidIndicesPtr,
                        mesh.DeviceStatsAreasPtr,
                        mesh.StatsAreasSampleCount,
                        mesh.BitmapWidth * mesh.BitmapHeight,
                        minimum,
                        maximum,
                        filterActive,
                        filterStart,
                        filterEnd,
                        out int meshPopulationCount,
                        out double meshPopulationArea,
                        out int meshVisibleCount,
                        out float localMin,
                        out float localMax))
                {
                    return false;
                }

                populationTotal += meshPopulationCount;
                populationArea_ += meshPopulationArea;
                visibleTotal += meshVisibleCount;
                // A mesh with no visible samples leaves min and max alone, so its returned
                // extremes are not mixed in.
                if (meshVisibleCount > 0)
                {
                    meshMinDepth = Math.Min(meshMinDepth, localMin);
                    meshMaxDepth = Math.Max(meshMaxDepth, localMax);
                }
            }

            populationValidCount += populationTotal;
            visibleValidCount += visibleTotal;
            populationArea += populationArea_;
            if (visibleTotal > 0)
            {
                minDepth = Math.Min(minDepth, meshMinDepth);
                maxDepth = Math.Max(maxDepth, meshMaxDepth);
            }

            return true;
        }

        /// <summary>
        /// Accumulates histogram counts, areas and signed volumes per bin on the GPU using the same
        /// bin layout as the host path. Per-mesh results are summed into local totals, and the
        /// caller's arrays are only touched once every mesh has succeeded.
        /// </summary>
        private bool TryAccumulateBinsOnDevice(
            AnalysisMesh[] populationMeshes,
            float binSize,
            int negBins,
            int posBins,
            bool filterActive,
            int[] binCounts,
            double[] binAreas,
            double[] binVolumes)
        {
            float minimum = (float)Gradient.MinValue.CurrentValue;
            float maximum = (float)Gradient.MaxValue.CurrentValue;
            float filterStart = (float)Gradient.FilterStart.CurrentValue;
            float filterEnd = (float)Gradient.FilterEnd.CurrentValue;
            int binTotal = binCounts.Length;
            int[] totalBinCounts = new int[binTotal];
            double[] totalBinAreas = new double[binTotal];
            double[] totalBinVolumes = new double[binTotal];
            var meshBinCounts = new int[binTotal];
            var meshBinAreas = new double[binTotal];
            var meshBinVolumes = new double[binTotal];

            foreach (var mesh in populationMeshes)
            {
                if (mesh?.CoreMesh == null || mesh.LatentMap == null)
                {
                    continue;
                }

                if (mesh.DeviceLatentPtr == IntPtr.Zero ||
                    mesh.DeviceValidIndicesPtr == IntPtr.Zero ||
                    !EnsureStatsAreasUploaded(mesh))
                {
                    return false;
                }

                if (!OptixManager.TryComputeEarthworksBins(
                        mesh.DeviceLatentPtr,
                        mesh.DeviceValidIndicesPtr,
                        mesh.DeviceStatsAreasPtr,
                        mesh.StatsAreasSampleCount,
                        mesh.BitmapWidth * mesh.BitmapHeight,
                        minimum,
                        maximum,
                        filterActive,
                        filterStart,
                        filterEnd,
                        binSize,
                        negBins,
                        posBins,
                        meshBinCounts,
                        meshBinAreas,
                        meshBinVolumes))
                {
                    return false;
                }

                // Each mesh's bins are folded into the running totals before the next mesh's call
                // reuses the scratch arrays.
                for (int i = 0; i < binTotal; i++)
                {
                    totalBinCounts[i] += meshBinCounts[i];
                    totalBinAreas[i] += meshBinAreas[i];
                    totalBinVolumes[i] += meshBinVolumes[i];
                }
            }

            for (int i = 0; i < binTotal; i++)
            {
                binCounts[i] += totalBinCounts[i];
                binAreas[i] += totalBinAreas[i];
                binVolumes[i] += totalBinVolumes[i];
            }

            return true;
        }

        /// <summary>
        /// Host version of the depth-range pass. A sample is skipped when its index lies outside
        /// the latent array, its depth is NaN or its area is not positive. Surviving samples count
        /// toward the population, and only those passing the legend filter also update the visible
        /// count and the min and max.
        /// </summary>
        private void AccumulateEarthworksDepthRange(
            float[]? latent,
            ReadOnlySpan<int> validIndices,
            ReadOnlySpan<float> areaWeights,
            ReadOnlySpan<float> validNormals,
            double fallbackArea,
            bool filterActive,
            ref int populationValidCount,
            ref int visibleValidCount,
            ref double populationArea,
            ref float minDepth,
            ref float maxDepth)
        {
            if (latent == null || latent.Length == 0 || validIndices.Length == 0)
            {
                return;
            }

            // A fallback area that is not positive or that exceeds float range becomes zero.
            // Samples relying on it then drop out through the area check below.
            float fallback =
                fallbackArea > 0.0 && fallbackArea <= float.MaxValue
                    ? (float)fallbackArea
                    : 0.0f;
            // Per-sample weights are used only when there is exactly one per valid index, and
            // projection only when every sample has a full XYZ normal.
            bool useAreaWeights = areaWeights.Length == validIndices.Length;
            bool useProjectedArea = validNormals.Length >= validIndices.Length * 3;
            bool useAbsoluteNormalProjection =
                useProjectedArea && ShouldUseAbsoluteNormalProjection(validNormals, validIndices.Length);

            for (int sampleOrdinal = 0; sampleOrdinal < validIndices.Length; sampleOrdinal++)
            {
                int idx = validIndices[sampleOrdinal];
                // The unsigned comparison rejects negative indices and indices past the end in one
                // test.
                if ((uint)idx >= (uint)latent.Length)
                {
                    continue;
                }

                float val = latent[idx];
                if (float.IsNaN(val))
                {
                    continue;
                }

                float area = GetEarthworksSampleArea(
                    sampleOrdinal,
                    areaWeights,
                    validNormals,
                    fallback,
                    useAreaWeights,
                    useProjectedArea,
                    useAbsoluteNormalProjection);
                if (float.IsNaN(area) || float.IsInfinity(area) || area <= 0.0f)
                {
                    continue;
                }

                // The population is counted before the filter test, so hidden samples still set
                // the percentage denominator.
                populationValidCount++;
                populationArea += area;
                if (filterActive && !Gradient.IsValueInFilter(val))
                {
                    continue;
                }

                visibleValidCount++;
                minDepth = Math.Min(minDepth, val);
                maxDepth = Math.Max(maxDepth, val);
            }
        }

        /// <summary>
        /// Host version of the binning pass. It skips the same samples as the range pass and adds
        /// count, area and area times depth to the matching bin, so each bin's volume keeps the
        /// depth's sign.
        /// </summary>
        private void AccumulateEarthworksBins(
            float[]? latent,
            ReadOnlySpan<int> validIndices,
            ReadOnlySpan<float> areaWeights,
            ReadOnlySpan<float> validNormals,
            double fallbackArea,
            float binSize,
            int negBins,
            int posBins,
            bool filterActive,
            int[] binCounts,
            double[] binAreas,
            double[] binVolumes)
        {
            if (latent == null || latent.Length == 0 || validIndices.Length == 0 ||
                binAreas == null || binVolumes == null)
            {
                return;
            }

            float fallback =
                fallbackArea > 0.0 && fallbackArea <= float.MaxValue
                    ? (float)fallbackArea
                    : 0.0f;
            bool useAreaWeights = areaWeights.Length == validIndices.Length;
            bool useProjectedArea = validNormals.Length >= validIndices.Length * 3;
            bool useAbsoluteNormalProjection =
                useProjectedArea && ShouldUseAbsoluteNormalProjection(validNormals, validIndices.Length);
            // binTotal comes from the arrays so the final clamp can never index past them.
            int binTotal = binAreas.Length;
            for (int sampleOrdinal = 0; sampleOrdinal < validIndices.Length; sampleOrdinal++)
            {
                int idx = validIndices[sampleOrdinal];
                if ((uint)idx >= (uint)latent.Length)
                {
                    continue;
                }

                float val = latent[idx];
                if (float.IsNaN(val))
                {
                    continue;
                }

                if (filterActive && !Gradient.IsValueInFilter(val))
                {
                    continue;
                }

                float area = GetEarthworksSampleArea(
                    sampleOrdinal,
                    areaWeights,
                    validNormals,
                    fallback,
                    useAreaWeights,
                    useProjectedArea,
                    useAbsoluteNormalProjection);
                if (float.IsNaN(area) || float.IsInfinity(area) || area <= 0.0f)
                {
                    continue;
                }

                int stBin;
                if (val < 0.0f && negBins > 0)
                {
                    // With binSize 0.2 and 3 negative bins, -0.5 gives (int)2.5 = 2 and bin 0,
                    // while -0.1 gives bin 2. Depths deeper than the range are capped into bin 0.
                    stBin = negBins - 1 - Math.Min((int)(-val / binSize), negBins - 1);
                }
                else if (val > 0.0f && posBins > 0)
                {
                    // With 3 negative and 2 positive bins, 0.3 gives (int)1.5 = 1 and bin 4.
                    // Larger depths are capped into the last bin.
                    stBin = negBins + Math.Min((int)(val / binSize), posBins - 1);
                }
                else
                {
                    // Exactly zero depth, or a sign with no bins on its side, lands in the first
                    // positive-side bin.
                    stBin = negBins;
                }

                stBin = Math.Clamp(stBin, 0, binTotal - 1);
                binCounts[stBin]++;
                binAreas[stBin] += area;
                binVolumes[stBin] += area * val;
            }
        }

        /// <summary>
        /// Returns true only when no sample normal points up and at least one points down, meaning
        /// the surface is consistently flipped. Near-horizontal and non-finite normals are ignored,
        /// and the scan stops at the first upward normal.
        /// </summary>
        private static bool ShouldUseAbsoluteNormalProjection(
            ReadOnlySpan<float> validNormals,
            int sampleCount)
        {
            bool sawUpwardNormal = false;
            bool sawDownwardNormal = false;
            // Only samples with a complete XYZ triple are examined.
            int available = Math.Min(sampleCount, validNormals.Length / 3);

            for (int sample = 0; sample < available; sample++)
            {
                float nz = validNormals[sample * 3 + 2];
                if (float.IsNaN(nz) || float.IsInfinity(nz))
                {
                    continue;
                }

                if (nz > AreaProjectionNormalZEpsilon)
                {
                    sawUpwardNormal = true;
                }
                else if (nz < -AreaProjectionNormalZEpsilon)
                {
                    sawDownwardNormal = true;
                }

                if (sawUpwardNormal)
                {
                    return false;
                }
            }

            return sawDownwardNormal;
        }

        /// <summary>
        /// Projects a sample's area onto the XY plane using its normal's Z. For example, area 0.04
        /// with nz 0.5 gives 0.02. Downward-facing samples give zero unless the whole surface was
        /// judged flipped, in which case the magnitude is used.
        /// </summary>
        private static float GetEarthworksSampleArea(
            int sampleOrdinal,
            ReadOnlySpan<float> areaWeights,
            ReadOnlySpan<float> validNormals,
            float fallbackArea,
            bool useAreaWeights,
            bool useProjectedArea,
            bool useAbsoluteNormalProjection)
        {
            // The fallback area is used when per-sample weights are unavailable.
            float baseArea = useAreaWeights ? areaWeights[sampleOrdinal] : fallbackArea;
            if (!useProjectedArea)
            {
                return baseArea;
            }

            float nz = validNormals[sampleOrdinal * 3 + 2];
            if (float.IsNaN(nz) || float.IsInfinity(nz))
            {
                // A sample with a non-finite normal gets zero area, so callers skip it.
                return 0.0f;
            }

            float projectedFactor = useAbsoluteNormalProjection ? Math.Abs(nz) : Math.Max(0.0f, nz);
            // The factor is capped at 1 so a normal longer than unit length cannot enlarge the
            // area.
            projectedFactor = Math.Min(1.0f, projectedFactor);
            return baseArea * projectedFactor;
        }

        /// <summary>
        /// Format cubic meter values for Earthworks statistics display.
        /// >= 1,000,000: "2.1M", >= 10,000: "12K", >= 1,000: "1.2K", below 1,000: "12.4"
        /// </summary>
        private static string FormatVolume(double vol)
        {
            // The thresholds compare the absolute value, but the sign is kept, so -15000 gives
            // "-15K". A value just below a threshold can round up, so 9999.9 gives "10.0K".
            double abs = Math.Abs(vol);
            if (abs >= 1_000_000) return $"{vol / 1_000_000.0:F1}M";
            if (abs >= 10_000) return $"{vol / 1_000.0:F0}K";
            if (abs >= 1_000) return $"{vol / 1_000.0:F1}K";
            return vol.ToString("F1");
        }
        #endregion
    }
}
