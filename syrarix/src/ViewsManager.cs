/*
 * Runs a views analysis inside Rhino in one of two modes, chosen by MultipleMode. With
 * MultipleMode off, each point or curve source casts a fan of rays across an angular arc, and the
 * hit distances become an isovist triangle mesh that is tinted by a small solid-color bitmap. With
 * MultipleMode on, area-weighted samples on the focus geometry go to OptixManager in batches of
 * 64. The per-sample solid-angle results are written into each analysis mesh's latent map and
 * pixel buffers and colored through the gradient palette, and statistics are binned from those
 * latent maps. Binding change handlers decide whether to rerun, recolor or re-bin. Source and
 * focus ids are read as snapshots taken under their own locks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using Rhino;
using syrarix.Commands;
using syrarix.Core.Geometry;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Data.Statistics;
using syrarix.Telemetry;
using syrarix.Utils;
using Mesh = Rhino.Geometry.Mesh;
using Point3d = Rhino.Geometry.Point3d;

namespace syrarix
{
    using Vector3f = syrarix.Core.Geometry.Vector3f;
    /// <summary>
    /// Connects the Views feature's settings and its source and focus sets to AnalysisManager's run
    /// pipeline. The PerformAnalysis overrides choose between isovist and view-score work, and
    /// OnAnalysisCompleted refreshes the conduit and statistics. View-score results live on the
    /// AnalysisMesh objects supplied by the base class caches.
    /// </summary>
    internal class ViewsManager : AnalysisManager, IViewsManager
    {
        #region Constants & Resources
        /// <summary>
        /// Side length of the isovist tint bitmap. RefreshIsovistColor fills 16 pixels, which is
        /// this value squared.
        /// </summary>
        internal const int IsovistBitmapSize = 4;
        /// <summary>
        /// Angular spacing between isovist rays. A full 360° arc gives 360 / 0.5 = 720 rays per
        /// origin. A 90° arc gives 181 rays, because an open arc keeps both end rays.
        /// </summary>
        private const double RayStepDegrees = 0.5;
        /// <summary>
        /// Number of focus-surface samples requested from TryBuildFocusSamples. With the batch size
        /// below, a run takes 512 / 64 = 8 batches.
        /// </summary>
        private const int ViewScoreTargetSampleCount = 512;
        /// <summary>
        /// Samples sent to OptixManager per call. Each batch is followed by a generation check, a
        /// results update and a progress step.
        /// </summary>
        private const int ViewScoreBatchSize = 64;
        /// <summary>
        /// Upper clamp on every solid-angle value that ApplyViewScoreResults writes into a latent
        /// map.
        /// </summary>
        private const float TwoPi = 2f * MathF.PI;
        /// <summary>
        /// Lower end of the logarithmic scale in PerceptualViewScore. Values at or below it score
        /// 0%.
        /// </summary>
        private const float MinPerceptibleSolidAngle = 0.00006f;
        /// <summary>
        /// Upper end of the logarithmic scale in PerceptualViewScore. Values at or above it are
        /// clamped to 100%.
        /// </summary>
        private const float FullViewSolidAngle = 0.842f;
        /// <summary>
        /// Variant key attached to the gradient-binned statistics result. The line-of-sight key
        /// below marks the two-bin result.
        /// </summary>
        private const string ExtentStatsVariantKey = "views:extent";
        private const string LineOfSightStatsVariantKey = "views:lineofsight";
        #endregion

        #region Fields & Properties

        /// <summary>
        /// Guards _sourceIds and _liveSourceDrags. Callers copy the ids out under the lock and do
        /// document lookups after releasing it.
        /// </summary>
        private readonly object _sourceLock = new();
        /// <summary>
        /// Source ids in insertion order. The first one becomes EmitterId in SyncSourceState.
        /// </summary>
        private readonly List<Guid> _sourceIds = new();
        /// <summary>
        /// Per-source drag state keyed by source id. While an entry exists, ResolveSourceOrigins
        /// and GetCurveSourceMarkers take points from it instead of sampling the document object.
        /// </summary>
        private readonly Dictionary<Guid, LiveSourceDrag> _liveSourceDrags = new();
        private readonly ViewsConduit _conduit;

        /// <summary>
        /// Set around programmatic writes to Gradient.MaxValue. While it is set,
        /// Gradient_PropertyChanged returns at once instead of recoloring and recomputing
        /// statistics a second time.
        /// </summary>
        private bool _suppressGradientRecolor;
        /// <summary>
        /// Replaced as a whole by ComputeIsovist, and set to null whenever inputs are missing or
        /// the ray query fails. It is volatile, so the IsovistResult getter reads the latest
        /// reference.
        /// </summary>
        private volatile IsovistDisplayResult _isovistResult;
        /// <summary>
        /// Incremented for each new IsovistDisplayResult, so successive results carry different
        /// geometry versions.
        /// </summary>
        private int _isovistGeometryVersion;
        /// <summary>
        /// Incremented by RefreshIsovistColor through Interlocked and read with Volatile.Read
        /// through IsovistColorVersion.
        /// </summary>
        private int _isovistColorVersion;
        /// <summary>
        /// Host copy of the 4×4 BGRA tint. It is null until the first RefreshIsovistColor call, and
        /// ComputeIsovist uses that null as its first-run test.
        /// </summary>
        private volatile byte[] _isovistColorPixels;
        /// <summary>
        /// Device buffer for the tint. It is allocated once when bitmap interop is enabled and
        /// released in Dispose; IntPtr.Zero means no buffer.
        /// </summary>
        private nint _isovistDeviceBitmap;

        /// <summary>
        /// Guards _focusIds. Readers take array copies under the lock.
        /// </summary>
        private readonly object _focusLock = new();
        /// <summary>
        /// Ids of focus geometry. Being a HashSet, repeated ids collapse. Only ids that ContainsKey
        /// finds among this manager's meshes yield samples or counts.
        /// </summary>
        private readonly HashSet<Guid> _focusIds = new();

        public override FeatureName FeatureName => FeatureName.Views;
        public override bool Enabled => Toggle.Active;
        protected override Rhino.Display.DisplayConduit AnalysisConduit => _conduit;

        /// <summary>
        /// Last statistics published through StatisticsUpdated. It is null after ClearStatistics.
        /// </summary>
        public AnalysisStatisticsResult LatestStatistics { get; private set; }
        public event EventHandler<AnalysisStatisticsResult> StatisticsUpdated;

        /// <summary>
        /// Mesh ids that limit ComputeStatistics. Null means every analysis mesh is counted.
        /// </summary>
        public HashSet<Guid> StatisticsSelection { get; private set; }

        #endregion

        #region Persistence Properties

        /// <summary>
        /// Master switch. Turning it on while sources and base meshes exist starts an analysis. The
        /// other handlers check it before rerunning anything.
        /// </summary>
        [LogUsage("Views_Toggle")]
        public BooleanBinding Toggle { get; private set; } = new BooleanBinding { Active = false };

        /// <summary>
        /// Chooses the mode. Off runs the isovist from sources; on runs the view-score analysis
        /// over the analysis meshes.
        /// </summary>
        [LogUsage("Views_MultipleMode")]
        public BooleanBinding MultipleMode { get; private set; } = new BooleanBinding { Active = false };

        /// <summary>
        /// Sample spacing in meters. Its handler copies the value into Spacing, which
        /// ComputeStatistics also uses for the fallback pixel area (Spacing squared).
        /// </summary>
        [LogUsage("Views_Resolution")]
        public NumericalBinding Resolution { get; private set; } = new NumericalBinding
        {
            Name = Strings.Resolution_Label,
            MinValue = 0.2, MaxValue = 5.0, CurrentValue = 1.0, Increment = 0.1,
            Unit = Unit.Meter
        };

        /// <summary>
        /// Isovist ray length in meters, converted to document units in ComputeIsovist. A
        /// non-positive converted length clears the isovist.
        /// </summary>
        [LogUsage("Views_Distance")]
        public NumericalBinding Distance { get; private set; } = new NumericalBinding
        {
            Name = Strings.Distance_Label,
            MinValue = 50, MaxValue = 500, CurrentValue = 250, Increment = 10,
            Unit = Unit.Meter
        };

        /// <summary>
        /// Maximum view distance in meters for view-score rays, converted to document units before
        /// each run.
        /// </summary>
        [LogUsage("Views_MaxViewDistance")]
        public NumericalBinding MaxViewDistance { get; private set; } = new NumericalBinding
        {
            Name = Strings.Distance_Label,
            MinValue = 50, MaxValue = 2000, CurrentValue = 500, Increment = 50,
            Unit = Unit.Meter
        };

        /// <summary>
        /// Its value is copied into Gradient.MaxValue, so it sets the top of the legend range used
        /// for both coloring and statistics bins.
        /// </summary>
        [LogUsage("Views_MaxViewScore")]
        public NumericalBinding MaxViewScore { get; private set; } = new NumericalBinding
        {
            Name = "Range",
            MinValue = 5, MaxValue = 100, CurrentValue = 100, Increment = 5,
            Unit = Unit.Percent
        };

        /// <summary>
        /// When on, meshes that support two-sided results also get back-side scores. When off, each
        /// run clears back results on every mesh.
        /// </summary>
        [LogUsage("Views_DoubleSidedAnalysis")]
        public BooleanBinding DoubleSidedAnalysis { get; private set; } = new BooleanBinding { Active = false };

        /// <summary>
        /// Start of the isovist arc in degrees. BuildArcDirections adds project north before
        /// converting to radians.
        /// </summary>
        [LogUsage("Views_AngleStart")]
        public NumericalBinding AngleStart { get; private set; } = new NumericalBinding
        {
            Name = Strings.Angle_Label,
            MinValue = 0, MaxValue = 360, CurrentValue = 0, Increment = 1,
            Unit = Unit.Degree
        };

        /// <summary>
        /// End of the isovist arc. An end at or before the start wraps around by 360°, and equal
        /// start and end give a full circle.
        /// </summary>
        [LogUsage("Views_AngleEnd")]
        public NumericalBinding AngleEnd { get; private set; } = new NumericalBinding
        {
            Name = Strings.Angle_Label,
            MinValue = 0, MaxValue = 360, CurrentValue = 360, Increment = 1,
            Unit = Unit.Degree
        };

        /// <summary>
        /// Ray elevation in degrees. It is converted to radians and becomes the z component
        /// sin(tilt), with the horizontal part scaled by cos(tilt).
        /// </summary>
        [LogUsage("Views_Tilt")]
        public NumericalBinding Tilt { get; private set; } = new NumericalBinding
        {
            Name = Strings.Tilt_Label,
            MinValue = -90, MaxValue = 90, CurrentValue = 0, Increment = 1,
            Unit = Unit.Degree
        };

        /// <summary>
        /// Percentage applied to the solid color's alpha in RefreshIsovistColor. For example, 50%
        /// of alpha 255 gives 128.
        /// </summary>
        [LogUsage("Views_Opacity")]
        public NumericalBinding Opacity { get; private set; } = new NumericalBinding
        {
            Name = Strings.Opacity_Label,
            MinValue = 0, MaxValue = 100, CurrentValue = 100, Increment = 5,
            Unit = Unit.Percent
        };

        /// <summary>
        /// Position along curve sources as a percentage of length: 0 picks the start of the curve
        /// and 100 the end.
        /// </summary>
        [LogUsage("Views_CurvePosition")]
        public NumericalBinding CurvePosition { get; private set; } = new NumericalBinding
        {
            Name = "Position",
            MinValue = 0, MaxValue = 100, CurrentValue = 0, Increment = 1,
            Unit = Unit.Percent
        };

        /// <summary>
        /// Derived rather than user-set. UpdateHasCurveSources turns it on when any source id
        /// resolves to a curve in the active document.
        /// </summary>
        public BooleanBinding HasCurveSources { get; } = new BooleanBinding { Active = false };

        [LogUsage("Views_SolidColor")]
        public ColorBinding SolidColor { get; private set; } = new ColorBinding(Color.FromArgb(255, 214, 168, 48));

        [LogUsage("Views_Gradient")]
        public GradientBinding Gradient { get; private set; } = GradientDefaults.CreateViews();

        /// <summary>
        /// Replaces the gradient with two colors: positive values are shown as sight line and
        /// non-positive values as no sight line.
        /// </summary>
        [LogUsage("Views_LineOfSightMode")]
        public BooleanBinding LineOfSightMode { get; private set; } = new BooleanBinding { Active = false };

        /// <summary>
        /// Its first stop color is used for no sight line and its last stop color for sight line.
        /// Fixed fallback colors apply when stops are missing.
        /// </summary>
        [LogUsage("Views_LineOfSightGradient")]
        public GradientBinding LineOfSightGradient { get; private set; } = GradientDefaults.CreateViewsLineOfSight();

        [Persistable]
        [LogUsage("Views_StatisticsExpanded")]
        public BooleanBinding StatisticsExpanded { get; private set; } = new BooleanBinding { Active = false };

        /// <summary>
        /// Mirrors _sourceIds.Count and is updated in SyncSourceState.
        /// </summary>
        public NumericalBinding SourceObjectCount { get; } =
            new NumericalBinding { CurrentValue = 0, MinValue = 0, MaxValue = 100000 };

        /// <summary>
        /// Number of focus ids present in this manager, set by UpdateObjectCounts.
        /// </summary>
        public NumericalBinding FocusObjectCount { get; } =
            new NumericalBinding { CurrentValue = 0, MinValue = 0, MaxValue = 100000 };

        #endregion

        #region Constructor and Setup

        public ViewsManager() : base()
        {
            // The conduit starts with nothing to draw. RefreshConduitEnabled turns it on once the
            // active mode has results.
            _conduit = new ViewsConduit();
        }

        /// <summary>
        /// Subscribes each binding to its handler. The ray parameters share one handler that reruns
        /// whichever mode is active; project north joins them when global settings exist.
        /// </summary>
        protected override void InitializeEventHandlers()
        {
            Toggle.PropertyChanged += IsViewsActive_PropertyChanged;
            MultipleMode.PropertyChanged += MultipleMode_PropertyChanged;
            Resolution.PropertyChanged += Resolution_PropertyChanged;
            MaxViewDistance.PropertyChanged += MaxViewDistance_PropertyChanged;
            MaxViewScore.PropertyChanged += MaxViewScore_PropertyChanged;
            DoubleSidedAnalysis.PropertyChanged += DoubleSidedAnalysis_PropertyChanged;
            LineOfSightMode.PropertyChanged += ScoreDisplayMode_PropertyChanged;
            LineOfSightGradient.PropertyChanged += ScoreDisplayMode_PropertyChanged;
            Distance.PropertyChanged += RayParameter_PropertyChanged;
            AngleStart.PropertyChanged += RayParameter_PropertyChanged;
            AngleEnd.PropertyChanged += RayParameter_PropertyChanged;
            Tilt.PropertyChanged += RayParameter_PropertyChanged;
            CurvePosition.PropertyChanged += RayParameter_PropertyChanged;
            // Project north is optional. When it exists, rotating it reruns the analysis just like
            // changing an arc parameter.
            if (SyrarixData.GlobalSettings?.ProjectNorth != null)
            {
                SyrarixData.GlobalSettings.ProjectNorth.PropertyChanged += RayParameter_PropertyChanged;
            }
            Opacity.PropertyChanged += SolidColor_PropertyChanged;
            SolidColor.PropertyChanged += SolidColor_PropertyChanged;
            Gradient.PropertyChanged += Gradient_PropertyChanged;

            UsageLogger.Instance.Register(this);
        }

        /// <summary>
        /// Removes exactly the handlers added in InitializeEventHandlers, then unregisters usage
        /// logging.
        /// </summary>
        protected override void DisposeEventHandlers()
        {
            Toggle.PropertyChanged -= IsViewsActive_PropertyChanged;
            MultipleMode.PropertyChanged -= MultipleMode_PropertyChanged;
            Resolution.PropertyChanged -= Resolution_PropertyChanged;
            MaxViewDistance.PropertyChanged -= MaxViewDistance_PropertyChanged;
            MaxViewScore.PropertyChanged -= MaxViewScore_PropertyChanged;
            DoubleSidedAnalysis.PropertyChanged -= DoubleSidedAnalysis_PropertyChanged;
            LineOfSightMode.PropertyChanged -= ScoreDisplayMode_PropertyChanged;
            LineOfSightGradient.PropertyChanged -= ScoreDisplayMode_PropertyChanged;
            Distance.PropertyChanged -= RayParameter_PropertyChanged;
            AngleStart.PropertyChanged -= RayParameter_PropertyChanged;
            AngleEnd.PropertyChanged -= RayParameter_PropertyChanged;
            Tilt.PropertyChanged -= RayParameter_PropertyChanged;
            CurvePosition.PropertyChanged -= RayParameter_PropertyChanged;
            if (SyrarixData.GlobalSettings?.ProjectNorth != null)
            {
                SyrarixData.GlobalSettings.ProjectNorth.PropertyChanged -= RayParameter_PropertyChanged;
            }
            Opacity.PropertyChanged -= SolidColor_PropertyChanged;
            SolidColor.PropertyChanged -= SolidColor_PropertyChanged;
            Gradient.PropertyChanged -= Gradient_PropertyChanged;

            UsageLogger.Instance.Unregister(this);
        }

        /// <summary>
        /// Drawing is turned off first. The device tint buffer is then released and the pointer
        /// reset, so a repeated Dispose skips the release, and base disposal runs last.
        /// </summary>
        public override void Dispose()
        {
            _conduit.Enabled = false;
            if (_isovistDeviceBitmap != IntPtr.Zero)
            {
                OptixManager.ReleaseDeviceBuffer(_isovistDeviceBitmap);
                _isovistDeviceBitmap = IntPtr.Zero;
            }

            base.Dispose();
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Reacts to the master switch by updating conduit state, the active-manager collection and
        /// the curve flag. It starts a run only when HasIsovistInputs is true.
        /// </summary>
        private void IsViewsActive_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Active") return;

            RefreshConduitEnabled();
            SyrarixData.AnalysisManagerCollection.UpdateActiveCollection(this);
            UpdateHasCurveSources();

            if (Toggle.Active && HasIsovistInputs)
                TriggerAnalysis(new ObjectManagementEventArgs());
        }

        /// <summary>
        /// Switching mode changes what the conduit needs to draw, so enablement is recomputed
        /// before the rerun in the new mode.
        /// </summary>
        private void MultipleMode_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Active") return;

            RefreshConduitEnabled();

            if (Toggle.Active)
                TriggerAnalysis(new ObjectManagementEventArgs());
        }

        /// <summary>
        /// Spacing is updated even while the feature is off, so the value is already in place for
        /// the next run. Only view-score mode reruns on this change.
        /// </summary>
        private void Resolution_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "CurrentValue") return;

            Spacing = (float)Resolution.CurrentValue;

            if (Toggle.Active && MultipleMode.Active)
                TriggerAnalysis(new ObjectManagementEventArgs());
        }

        private void MaxViewDistance_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "CurrentValue") return;
            if (Toggle.Active && MultipleMode.Active)
                TriggerAnalysis(new ObjectManagementEventArgs());
        }

        /// <summary>
        /// Toggling double-sided analysis reruns only in view-score mode, where back-side buffers
        /// are built.
        /// </summary>
        private void DoubleSidedAnalysis_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Active") return;
            if (Toggle.Active && MultipleMode.Active)
                TriggerAnalysis(new ObjectManagementEventArgs());
        }

        /// <summary>
        /// Line-of-sight mode and its gradient change only colors and bins. Stored latent maps are
        /// therefore recolored and statistics rebuilt without rerunning the analysis. Refresh
        /// notifications are skipped.
        /// </summary>
        private void ScoreDisplayMode_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Refresh") return;
            RecolorViewScoreResults();
            ComputeStatistics();
        }

        /// <summary>
        /// Shared by arc, tilt, distance, curve position and project north changes. Any of them
        /// reruns the active mode while the switch is on.
        /// </summary>
        private void RayParameter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "CurrentValue") return;
            if (Toggle.Active)
                TriggerAnalysis(new ObjectManagementEventArgs());
        }

        /// <summary>
        /// Color and opacity changes only rebuild the tint pixels and request a redraw; the isovist
        /// geometry is untouched.
        /// </summary>
        private void SolidColor_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RefreshIsovistColor();
            AnalysisViewportUpdateScheduler.RequestRedraw();
        }

        /// <summary>
        /// Keeps Gradient.MaxValue pinned to MaxViewScore. If an edit moves it, the value is
        /// written back under the suppress flag, and then results are recolored and statistics
        /// rebuilt. Refresh notifications, which PublishViewScoreProgress raises on Gradient during
        /// a run, are skipped so progress updates do not trigger recoloring.
        /// </summary>
        private void Gradient_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_suppressGradientRecolor)
                return;
            if (e.PropertyName == "Refresh")
                return;
            if (Math.Abs(Gradient.MaxValue.CurrentValue - MaxViewScore.CurrentValue) > 0.000001)
            {
                _suppressGradientRecolor = true;
                Gradient.MaxValue.CurrentValue = MaxViewScore.CurrentValue;
                _suppressGradientRecolor = false;
            }
            RecolorViewScoreResults();
            ComputeStatistics();
        }

        /// <summary>
        /// Writes the new range into the gradient with the suppress flag set, so this handler
        /// performs the single recolor and statistics pass.
        /// </summary>
        private void MaxViewScore_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "CurrentValue")
                return;

            _suppressGradientRecolor = true;
            Gradient.MaxValue.CurrentValue = MaxViewScore.CurrentValue;
            _suppressGradientRecolor = false;
            RecolorViewScoreResults();
            ComputeStatistics();
        }

        #endregion

        #region Analysis Completion

        /// <summary>
        /// True only when at least one source id exists and the base mesh cache is non-empty. The
        /// lock covers just the source count.
        /// </summary>
        private bool HasIsovistInputs
        {
            get
            {
                lock (_sourceLock)
                {
                    if (_sourceIds.Count == 0)
                        return false;
                }

                var baseMeshes = BaseMeshesCache;
                return baseMeshes != null && baseMeshes.Length > 0;
            }
        }

        /// <summary>
        /// After a run, the conduit is re-evaluated first. Statistics are computed only in
        /// view-score mode with at least one latent map present; otherwise they are cleared.
        /// </summary>
        protected override void OnAnalysisCompleted()
        {
            RefreshConduitEnabled();
            base.OnAnalysisCompleted();

            if (MultipleMode.Active && HasViewScoreResults())
                ComputeStatistics();
            else
                ClearStatistics();
        }

        /// <summary>
        /// In view-score mode the conduit draws when any analysis mesh has a latent map. In isovist
        /// mode it draws when an isovist result exists. With the toggle off it is disabled in both
        /// modes.
        /// </summary>
        private void RefreshConduitEnabled()
        {
            _conduit.Enabled = Toggle.Active && (MultipleMode.Active ? HasViewScoreResults() : _isovistResult != null);
        }

        /// <summary>
        /// A non-null LatentMap marks a mesh holding results from ApplyViewScoreResults.
        /// ClearViewScoreResults resets it to null.
        /// </summary>
        private bool HasViewScoreResults()
        {
            foreach (var mesh in AnalysisMeshesCache)
            {
                if (mesh.LatentMap != null)
                    return true;
            }

            return false;
        }

        #endregion

        #region Execution
        /// <summary>
        /// The overload without a generation only ever computes the isovist. View-score runs need
        /// the generation for their cancellation checks.
        /// </summary>
        protected override void PerformAnalysis(ObjectManagementEventArgs data)
        {
            if (!Feature.Active) { Rhino.RhinoApp.WriteLine("Views feature locked!"); return; }

            if (!MultipleMode.Active)
                ComputeIsovist();
        }

        /// <summary>
        /// Both overloads print a message and do nothing when the feature is locked.
        /// </summary>
        protected override void PerformAnalysis(ObjectManagementEventArgs data, int generation)
        {
            if (!Feature.Active) { Rhino.RhinoApp.WriteLine("Views feature locked!"); return; }

            if (MultipleMode.Active)
                PerformViewScoreAnalysis(generation);
            else
                ComputeIsovist();
        }

        /// <summary>
        /// Builds one triangle fan per source origin. Each origin adds an apex vertex followed by
        /// one vertex per ray at its hit distance, and each pair of neighboring ray vertices forms
        /// a triangle with the apex. Any missing input leaves _isovistResult null, which
        /// RefreshConduitEnabled reads as nothing to draw.
        /// </summary>
        private void ComputeIsovist()
        {
            // The id list is copied under the lock, so sampling and ray casting run without
            // holding it.
            Guid[] sourceIds;
            lock (_sourceLock)
            {
                sourceIds = _sourceIds.ToArray();
            }

            var baseMeshes = BaseMeshesCache;
            if (sourceIds.Length == 0 || baseMeshes == null || baseMeshes.Length == 0)
            {
                _isovistResult = null;
                return;
            }

            float[] origins = ResolveSourceOrigins(sourceIds);
            if (origins == null || origins.Length == 0)
            {
                _isovistResult = null;
                return;
            }

            float ray = (float)ConvertMetersToDocumentUnitsOrDefault(Distance.CurrentValue);
            if (ray <= 0f)
            {
                _isovistResult = null;
                return;
            }

            // Without global settings or a project north binding, north is taken as 0°.
            double projectNorthDegrees = SyrarixData.GlobalSettings?.ProjectNorth?.CurrentValue ?? 0d;
            float[] dirs = BuildArcDirections(AngleStart.CurrentValue, AngleEnd.CurrentValue,
                Tilt.CurrentValue * Math.PI / 180.0, projectNorthDegrees, out bool closedArc);
            // Directions and origins are flat xyz arrays holding three floats per entry.
            int numDirs = dirs.Length / 3;
            int numOrigins = origins.Length / 3;

            // Distances are stored origin by origin: the entry for origin o and direction d sits
            // at o * numDirs + d.
            float[] dist = new float[numOrigins * numDirs];
            if (!OptixManager.ComputeRayDistances(ToScenePositions(origins), numOrigins, dirs, numDirs, 0f, ray, dist))
            {
                _isovistResult = null;
                return;
            }

            // A closed arc has as many triangles as rays, because the last ray connects back to
            // the first; an open arc has one fewer. For example, 720 closed rays give 720
            // triangles per origin, and 181 open rays give 180.
            int stripsPerOrigin = closedArc ? numDirs : numDirs - 1;
            // Each origin needs one apex plus numDirs ray ends, three floats each.
            float[] positions = new float[numOrigins * (numDirs + 1) * 3];
            int[] indices = new int[numOrigins * stripsPerOrigin * 3];
            var bounds = Rhino.Geometry.BoundingBox.Empty;
            int p = 0, t = 0;

            for (int o = 0; o < numOrigins; o++)
            {
                // Vertex index of this origin's apex, which is the shared corner of all its fan
                // triangles.
                int vBase = p / 3;
                float ox = origins[o * 3 + 0];
                float oy = origins[o * 3 + 1];
                float oz = origins[o * 3 + 2];

                positions[p++] = ox;
                positions[p++] = oy;
                positions[p++] = oz;
                bounds.Union(new Point3d(ox, oy, oz));

                for (int d = 0; d < numDirs; d++)
                {
                    // A non-positive distance, or one beyond the ray length, is drawn at the full
                    // ray length, so a ray with no hit reaches the limit of the arc.
                    float hit = dist[o * numDirs + d];
                    if (hit <= 0f || hit > ray)
                        hit = ray;

                    float x = ox + dirs[d * 3 + 0] * hit;
                    float y = oy + dirs[d * 3 + 1] * hit;
                    float z = oz + dirs[d * 3 + 2] * hit;
                    positions[p++] = x;
                    positions[p++] = y;
                    positions[p++] = z;
                    bounds.Union(new Point3d(x, y, z));
                }

                for (int s = 0; s < stripsPerOrigin; s++)
                {
                    indices[t++] = vBase;
                    indices[t++] = vBase + 1 + s;
                    // The modulo only wraps in a closed arc. For the last strip, s = numDirs - 1,
                    // it returns 0 and joins the final ray to the first. In an open arc, s + 1
                    // stays below numDirs.
                    indices[t++] = vBase + 1 + (s + 1) % numDirs;
                }
            }

            // First isovist — upload the solid color/opacity tint once.
            // Edits after that go through RefreshIsovistColor.
            if (_isovistColorPixels == null)
                RefreshIsovistColor();

            // The result is assigned only after every array is filled, and it carries a new
            // geometry version.
            _isovistResult = new IsovistDisplayResult(positions, indices, bounds, ++_isovistGeometryVersion);
        }

        /// <summary>
        /// Runs the view-score analysis in batches. It prepares device buffers and valid samples,
        /// then builds focus samples. For each batch it asks OptixManager for solid-angle partials
        /// and writes them into mesh pixels and latent maps, front side first and back side when
        /// enabled. After each long step it checks IsAnalysisRunCurrent and returns early if the
        /// run is stale, leaving the last applied batch in place.
        /// </summary>
        private void PerformViewScoreAnalysis(int generation)
        {
            var meshes = AnalysisMeshesCache;
            // With no analysis meshes, earlier results are cleared and the conduit is re-evaluated
            // on the UI thread.
            if (meshes.Length == 0)
            {
                ClearViewScoreResults(meshes);
                InvokeConduitRefreshAndRedraw();
                return;
            }

            // Resets sample filters and refreshes device buffers. The returned total sizes the
            // front partials array.
            int totalSamples = PrepareViewAnalysisMeshes(meshes);
            if (!IsAnalysisRunCurrent(generation))
                return;

            if (totalSamples == 0)
            {
                ClearViewScoreResults(meshes);
                InvokeConduitRefreshAndRedraw();
                return;
            }

            // Without usable focus geometry there is nothing to measure views toward, so results
            // are cleared.
            if (!TryBuildFocusSamples(ViewScoreTargetSampleCount,
                    out Vector3f[] sourcePoints,
                    out Vector3f[] sourceNormals,
                    out float sampleWeight))
            {
                ClearViewScoreResults(meshes);
                InvokeConduitRefreshAndRedraw();
                return;
            }

            // Gathers the per-mesh arrays OptixManager takes, in the same mesh order later used to
            // read meshValidCounts.
            BuildViewScoreInputs(meshes,
                out CoreMesh[] coreMeshes,
                out var deviceValidPoints,
                out var deviceValidIndices,
                out uint[] instanceIds,
                out float[] sampleTransforms);

            // Back-side buffers are created lazily — single-sided mode (the
            // default) must not pay for a second bitmap per mesh.
            var backAnalysisMeshes = DoubleSidedAnalysis.Active
                ? meshes.Where(m => m.SupportsTwoSidedResults).ToArray()
                : Array.Empty<AnalysisMesh>();

            // In single-sided mode, back results left over from an earlier double-sided run are
            // dropped.
            if (!DoubleSidedAnalysis.Active)
            {
                foreach (var m in meshes)
                    m.ClearBackResults();
            }

            CoreMesh[] backCoreMeshes = Array.Empty<CoreMesh>();
            nint[] backDeviceValidPoints = Array.Empty<nint>();
            nint[] backDeviceValidIndices = Array.Empty<nint>();
            uint[] backInstanceIds = Array.Empty<uint>();
            float[] backSampleTransforms = null;
            int backTotalSamples = 0;
            if (backAnalysisMeshes.Length > 0)
            {
                BuildViewScoreInputs(backAnalysisMeshes,
                    out backCoreMeshes,
                    out backDeviceValidPoints,
                    out backDeviceValidIndices,
                    out backInstanceIds,
                    out backSampleTransforms);

                // Negative ValidPointCount values count as zero when sizing the back partials
                // array.
                foreach (var m in backAnalysisMeshes)
                    backTotalSamples += Math.Max(0, m.ValidPointCount);
            }

            // Meters per document unit, or 1 when there is no active document.
            float modelUnitsMultiplier = GetModelUnitsMultiplier();
            float maximumDistanceModelUnits = (float)ConvertMetersToDocumentUnitsOrDefault(MaxViewDistance.CurrentValue);
            int numSamples = sourcePoints.Length;
            // Rounding up keeps a final short batch. For example, 512 samples give 8 full batches,
            // and 500 give 8 batches with 52 samples in the last.
            int batchCount = (int)Math.Ceiling(numSamples / (double)ViewScoreBatchSize);
            // Each partials array is allocated once and passed to every batch call. It is sized by
            // the total valid samples on its side.
            var partialFornt = new float[totalSamples];
            var partialBack = backTotalSamples > 0 ? new float[backTotalSamples] : Array.Empty<float>();
            uint[] meshValidCounts = null;
            uint[] validIndicesOut = null;
            uint[] backMeshValidCounts = null;
            uint[] backValidIndicesOut = null;

            // The progress meter is shown on the UI thread. The finally block hides it on every
            // exit path, including the early returns for a stale generation.
            ShowViewScoreProgress();
            try
            {
                for (int batchIndex = 0; batchIndex < batchCount; batchIndex++)
                {
                    if (!IsAnalysisRunCurrent(generation))
                        return;

                    int start = batchIndex * ViewScoreBatchSize;
                    // Example: with 500 samples, the last batch starts at 448 and gets 500 - 448 =
                    // 52 samples; with 512 it gets 64.
                    int count = Math.Min(ViewScoreBatchSize, numSamples - start);
                    var batchPoints = CreateSampleBatch(sourcePoints, start, count);
                    var batchNormals = CreateSampleBatch(sourceNormals, start, count);

                    // Core returns only scalar solid-angle partials in sparse
                    // order. ViewsManager remains the sole owner of analysis
                    // filtering, palette conversion, bitmap layout and display.
                    OptixManager.ComputeViewScoreBatched(
                        coreMeshes,
                        batchPoints,
                        batchNormals,
                        sampleWeight,
                        deviceValidPoints,
                        deviceValidIndices,
                        instanceIds,
                        modelUnitsMultiplier,
                        maximumDistanceModelUnits,
                        false,
                        partialFornt,
                        out meshValidCounts,
                        out validIndicesOut,
                        sampleTransforms: sampleTransforms);

                    // Results from a superseded run are never written to the meshes.
                    if (!IsAnalysisRunCurrent(generation))
                        return;

                    // Samples covered so far. ApplyViewScoreResults uses it to scale values: after
                    // the first of 8 batches it is 64, giving a weight of 512 / 64 = 8.
                    int processed = start + count;
                    ApplyViewScoreResults(meshes,
                        partialFornt,
                        processed,
                        numSamples,
                        meshValidCounts,
                        validIndicesOut,
                        backSide: false);

                    if (backAnalysisMeshes.Length > 0)
                    {
                        // The back-side call covers only meshes that support two-sided results,
                        // and passes true for the side flag.
                        OptixManager.ComputeViewScoreBatched(
                            backCoreMeshes,
                            batchPoints,
                            batchNormals,
                            sampleWeight,
                            backDeviceValidPoints,
                            backDeviceValidIndices,
                            backInstanceIds,
                            modelUnitsMultiplier,
                            maximumDistanceModelUnits,
                            true,
                            partialBack,
                            out backMeshValidCounts,
                            out backValidIndicesOut,
                            sampleTransforms: backSampleTransforms);

                        if (!IsAnalysisRunCurrent(generation))
                            return;

                        ApplyViewScoreResults(backAnalysisMeshes,
                            partialBack,
                            processed,
                            numSamples,
                            backMeshValidCounts,
                            backValidIndicesOut,
                            backSide: true);
                    }

                    // Percentage of batches finished; for example, 4 of 8 gives 50.
                    int percent = batchCount > 0
                        ? (int)Math.Round(100.0 * (batchIndex + 1) / batchCount)
                        : 100;
                    PublishViewScoreProgress(percent);
                }
            }
            finally
            {
                HideViewScoreProgress();
            }
        }

        /// <summary>
        /// For each mesh, this resets the valid-sample filters and stores the valid count. Meshes
        /// with an engine id then get their four device pointers refreshed from
        /// UpdateDeviceBuffers. Meshes whose EngineId is uint.MaxValue keep their old pointers but
        /// still add their count. Returns the sum of the valid counts.
        /// </summary>
        private int PrepareViewAnalysisMeshes(AnalysisMesh[] analysisMeshes)
        {
            int totalSamples = 0;
            foreach (var mesh in analysisMeshes)
            {
                int validCount = mesh.ResetValidSampleFilters();
                mesh.ValidPointCount = validCount;
                totalSamples += validCount;

                if (mesh.EngineId != uint.MaxValue)
                {
                    (mesh.DeviceSamplePointsPtr, mesh.DeviceValidIndicesPtr, mesh.DeviceBitmapPtr, mesh.DeviceLatentPtr) =
                        OptixManager.UpdateDeviceBuffers(mesh.CoreMesh, mesh.BitmapWidth, mesh.BitmapHeight,
                            mesh.DeviceSamplePointsPtr, mesh.DeviceValidIndicesPtr, mesh.DeviceBitmapPtr,
                            mesh.DeviceLatentPtr);
                }
            }

            return totalSamples;
        }

        /// <summary>
        /// Builds parallel arrays indexed by mesh position. sampleTransforms stays null when every
        /// mesh's live transform is Identity. Otherwise it holds 12 floats per mesh: an identity
        /// block for meshes that are not moving and the scene-space live transform for those that
        /// are.
        /// </summary>
        private static void BuildViewScoreInputs(AnalysisMesh[] analysisMeshes,
            out CoreMesh[] coreMeshes,
            out nint[] deviceValidPoints,
            out nint[] deviceValidIndices,
            out uint[] instanceIds,
            out float[] sampleTransforms)
        {
            int numMeshes = analysisMeshes.Length;
            coreMeshes = new CoreMesh[numMeshes];
            deviceValidPoints = new nint[numMeshes];
            deviceValidIndices = new nint[numMeshes];
            instanceIds = new uint[numMeshes];
            sampleTransforms = null;

            for (int i = 0; i < numMeshes; i++)
            {
                var mesh = analysisMeshes[i];
                coreMeshes[i] = mesh.CoreMesh;
                deviceValidPoints[i] = mesh.DeviceSamplePointsPtr;
                deviceValidIndices[i] = mesh.DeviceValidIndicesPtr;
                instanceIds[i] = mesh.EngineId;

                // A mesh at Identity keeps the identity block written by
                // CreateIdentitySampleTransforms, even if it comes before the first moving mesh.
                if (mesh.LiveAnalysisXform == Rhino.Geometry.Transform.Identity)
                    continue;

                // Allocate the per-mesh matrix array only for batches that
                // actually contain a dragged mesh; meshes whose transform is
                // Identity never enter this branch.
                sampleTransforms ??= CreateIdentitySampleTransforms(numMeshes);

                var xform = mesh.ToSceneTransform3x4(mesh.LiveAnalysisXform);
                // Each mesh owns the 12-float block that starts at i * 12.
                Array.Copy(xform, 0, sampleTransforms, i * 12, 12);
            }
        }

        /// <summary>
        /// Sets 1 at offsets 0, 5 and 10 of each 12-float block. These are the diagonal of a
        /// three-row, four-column matrix stored row by row, with zero translation.
        /// </summary>
        private static float[] CreateIdentitySampleTransforms(int numMeshes)
        {
            float[] transforms = new float[numMeshes * 12];
            for (int i = 0; i < numMeshes; i++)
            {
                transforms[i * 12 + 0] = 1f;
                transforms[i * 12 + 5] = 1f;
                transforms[i * 12 + 10] = 1f;
            }

            return transforms;
        }

        /// <summary>
        /// Scatters sampleCount points over all focus triangles in proportion to their area.
        /// Triangles are listed in order with their areas, and sample k targets the cumulative-area
        /// position (k + 0.5) × totalArea / sampleCount. A point inside the chosen triangle is then
        /// picked from two fractional sequences. Returns false when no focus mesh yields a triangle
        /// with area; sampleWeight is the area each sample represents.
        /// </summary>
        private bool TryBuildFocusSamples(int sampleCount,
            out Vector3f[] points,
            out Vector3f[] normals,
            out float sampleWeight)
        {
            points = null;
            normals = null;
            sampleWeight = 0f;

            Guid[] focusIds;
            lock (_focusLock)
            {
                // Snapshot the focus selection; it is rebuilt on every
                // multi-mode run.
                focusIds = _focusIds.ToArray();
            }

            var triangles = new List<(Point3d A, Point3d B, Point3d C, double Area, Rhino.Geometry.Vector3d Normal)>();
            double totalArea = 0d;

            foreach (var id in focusIds)
            {
                // Focus ids that are not base meshes of this manager are skipped.
                if (!ContainsKey(id))
                    continue;

                var baseMesh = this[id];
                var sourceMesh = baseMesh.DuplicateSceneMesh();
                if (sourceMesh == null || sourceMesh.Faces.Count == 0)
                    continue;

                // Focus meshes being dragged are moved by their applied live transform. Identity
                // and Unset leave the scene mesh unchanged.
                var xform = baseMesh.AppliedLiveAnalysisXform;
                if (xform != Rhino.Geometry.Transform.Identity && xform != Rhino.Geometry.Transform.Unset)
                    sourceMesh.Transform(baseMesh.ToSceneTransform(xform));

                // Quads are split so every face can be read through A, B and C alone.
                sourceMesh.Faces.ConvertQuadsToTriangles();

                for (int i = 0; i < sourceMesh.Faces.Count; i++)
                {
                    var face = sourceMesh.Faces[i];
                    Point3d p0 = sourceMesh.Vertices[face.A];
                    Point3d p1 = sourceMesh.Vertices[face.B];
                    Point3d p2 = sourceMesh.Vertices[face.C];
                    var cross = Rhino.Geometry.Vector3d.CrossProduct(p1 - p0, p2 - p0);
                    double area = 0.5 * cross.Length;
                    // Degenerate faces are dropped, so they neither receive samples nor add to the
                    // total area.
                    if (area <= 1e-12)
                        continue;

                    cross.Unitize();
                    triangles.Add((p0, p1, p2, area, cross));
                    totalArea += area;
                }
            }

            if (triangles.Count == 0 || totalArea <= 1e-12)
                return false;

            int targetSampleCount = Math.Max(1, sampleCount);
            points = new Vector3f[targetSampleCount];
            normals = new Vector3f[targetSampleCount];

            // Example: two triangles of area 3 and 1 with 4 samples give a stride of 1 and targets
            // 0.5, 1.5, 2.5 and 3.5. The first three land in the first triangle (cumulative area
            // 3) and the last in the second (cumulative area 4).
            double stride = totalArea / targetSampleCount;
            double offset = stride * 0.5;
            int triangleIndex = 0;
            double cumulativeArea = triangles[0].Area;

            for (int sampleIndex = 0; sampleIndex < targetSampleCount; sampleIndex++)
            {
                // The index never passes the last triangle, so floating error in the running sum
                // cannot run off the end of the list.
                while (offset > cumulativeArea && triangleIndex < triangles.Count - 1)
                {
                    triangleIndex++;
                    cumulativeArea += triangles[triangleIndex].Area;
                }

                var triangle = triangles[triangleIndex];
                // u and v are the fractional parts of sampleIndex times two fixed constants. Both
                // lie in [0, 1) and change with each sample index.
                double u = Fract(sampleIndex * 0.7548776662466927);
                double v = Fract(sampleIndex * 0.5698402909980532);
                // Taking the square root of u makes the barycentric weights wA, wB and wC, which
                // always sum to 1, spread points evenly over the triangle instead of bunching them
                // near vertex A.
                double sqrtU = Math.Sqrt(Math.Max(0d, u));
                double wA = 1d - sqrtU;
                double wB = sqrtU * (1d - v);
                double wC = sqrtU * v;

                points[sampleIndex] = new Vector3f(
                    (float)(triangle.A.X * wA + triangle.B.X * wB + triangle.C.X * wC),
                    (float)(triangle.A.Y * wA + triangle.B.Y * wB + triangle.C.Y * wC),
                    (float)(triangle.A.Z * wA + triangle.B.Z * wB + triangle.C.Z * wC));
                // Every sample takes the unit face normal of its triangle.
                normals[sampleIndex] = new Vector3f(
                    (float)triangle.Normal.X,
                    (float)triangle.Normal.Y,
                    (float)triangle.Normal.Z);

                offset += stride;
            }

            // Samples are reordered after generation so each batch of 64 covers the whole surface.
            // sampleWeight is total area divided by sample count; for example, 64 m² over 512
            // samples gives 0.125.
            InterleaveSamples(points, normals);
            sampleWeight = (float)(totalArea / targetSampleCount);
            return true;
        }

        private static double Fract(double value) => value - Math.Floor(value);

        /// <summary>
        /// Reorders both arrays in place with the same permutation. With stride s =
        /// round(sqrt(count)), indices are taken as 0, s, 2s, … and then 1, s+1, and so on. For 9
        /// samples the order is 0, 3, 6, 1, 4, 7, 2, 5, 8, and for 512 samples s is 23. Every index
        /// falls in exactly one phase, so no sample is lost or repeated.
        /// </summary>
        private static void InterleaveSamples(Vector3f[] points, Vector3f[] normals)
        {
            int count = points.Length;
            if (count <= 1)
                return;

            int stride = Math.Max(1, (int)Math.Round(Math.Sqrt(count)));
            var interleavedPoints = new Vector3f[count];
            var interleavedNormals = new Vector3f[count];
            int outIndex = 0;

            for (int phase = 0; phase < stride; phase++)
            {
                for (int sourceIndex = phase; sourceIndex < count; sourceIndex += stride)
                {
                    interleavedPoints[outIndex] = points[sourceIndex];
                    interleavedNormals[outIndex] = normals[sourceIndex];
                    outIndex++;
                }
            }

            Array.Copy(interleavedPoints, points, count);
            Array.Copy(interleavedNormals, normals, count);
        }

        /// <summary>
        /// Copies one batch out, so each OptixManager call receives an array of exactly count
        /// samples.
        /// </summary>
        private static Vector3f[] CreateSampleBatch(Vector3f[] source, int start, int count)
        {
            var result = new Vector3f[count];
            Array.Copy(source, start, result, 0, count);
            return result;
        }

        /// <summary>
        /// Walks the sparse results mesh by mesh; meshValidCounts[i] says how many consecutive
        /// entries of solidAngles and validIndicesOut belong to mesh i. Each value is scaled and
        /// clamped to [0, 2π], then stored at its valid index in a NaN-filled latent map. It is
        /// also colored into the inactive pixel buffer, which is then swapped in. Pixels and latent
        /// entries without a result stay cleared or NaN.
        /// </summary>
        private void ApplyViewScoreResults(AnalysisMesh[] analysisMeshes,
            float[] solidAngles,
            int samplesProcessed,
            int sampleTotal,
            uint[] meshValidCounts,
            uint[] validIndicesOut,
            bool backSide)
        {
            var palette = BuildViewScorePalette();
            // Scales partial sums up to the full sample count. With 512 samples, 128 processed
            // gives a weight of 4; once all are processed the weight is 1.
            float weight = samplesProcessed > 0 ? sampleTotal / (float)samplesProcessed : 1f;

            int runningScoreIndex = 0;
            for (int meshIndex = 0; meshIndex < analysisMeshes.Length; meshIndex++)
            {
                var mesh = analysisMeshes[meshIndex];
                byte[] pixelData = backSide ? mesh.GetInactiveBackBuffer() : mesh.GetInactiveBuffer();
                if (pixelData != null)
                    Array.Clear(pixelData, 0, pixelData.Length);

                // Each pass starts a fresh latent map. NaN marks samples with no value, which
                // recoloring, tooltips and statistics all skip.
                var latentMap = new float[mesh.BitmapWidth * mesh.BitmapHeight];
                Array.Fill(latentMap, float.NaN);

                // A mesh missing from meshValidCounts is treated as having no results, and
                // runningScoreIndex does not advance for it.
                int validCountForMesh = meshValidCounts != null && meshIndex < meshValidCounts.Length
                    ? (int)meshValidCounts[meshIndex]
                    : 0;

                // The second condition stops reading once solidAngles runs out, whatever the
                // counts say.
                for (int localSample = 0; localSample < validCountForMesh && runningScoreIndex + localSample < solidAngles.Length; localSample++)
                {
                    int validIndex = validIndicesOut != null && (runningScoreIndex + localSample) < validIndicesOut.Length
                        ? (int)validIndicesOut[runningScoreIndex + localSample]
                        : -1;

                    // Indices that fall outside the bitmap are skipped for both the latent map and
                    // the pixels.
                    if (!TryMapValidIndexToBitmap(mesh, validIndex, out int bitmapIndex))
                        continue;

                    float value = MathF.Min(TwoPi, Math.Clamp(solidAngles[runningScoreIndex + localSample] * weight, 0f, TwoPi));
                    if (validIndex >= 0 && validIndex < latentMap.Length)
                        latentMap[validIndex] = value;

                    if (pixelData == null)
                        continue;

                    var color = ResolveViewScoreColor(value, in palette);
                    // Pixels are written four bytes each, in B, G, R, A order.
                    int pixelOffset = bitmapIndex * 4;
                    pixelData[pixelOffset + 0] = color.B;
                    pixelData[pixelOffset + 1] = color.G;
                    pixelData[pixelOffset + 2] = color.R;
                    pixelData[pixelOffset + 3] = color.A;
                }

                runningScoreIndex += validCountForMesh;

                // Front and back sides keep separate latent maps and buffers. Only the front side
                // updates ValidPointCount.
                if (backSide)
                {
                    mesh.BackLatentMap = latentMap;
                    mesh.BackResultsEnabled = true;
                    mesh.SwapBackBuffers();
                }
                else
                {
                    mesh.ValidPointCount = validCountForMesh;
                    mesh.LatentMap = latentMap;
                    mesh.SwapBuffers();
                }
                mesh.CommitPendingUpdates(true);
            }
        }

        /// <summary>
        /// Recolors every mesh from its stored latent maps with the current palette, without
        /// rerunning the analysis. Meshes lacking a latent map or an inactive buffer are left
        /// alone, and a redraw is requested only if some mesh changed.
        /// </summary>
        private void RecolorViewScoreResults()
        {
            var meshes = AnalysisMeshesCache;
            if (meshes.Length == 0)
                return;

            var palette = BuildViewScorePalette();
            bool changed = false;
            foreach (var mesh in meshes)
            {
                bool changedMesh = RecolorViewScoreSide(mesh, mesh.LatentMap, backSide: false, in palette);
                if (mesh.HasBackResults)
                    changedMesh |= RecolorViewScoreSide(mesh, mesh.BackLatentMap, backSide: true, in palette);
                if (!changedMesh)
                    continue;

                mesh.CommitPendingUpdates(true);
                changed = true;
            }

            if (changed)
                AnalysisViewportUpdateScheduler.RequestRedraw();
        }

        /// <summary>
        /// Rebuilds one side's inactive buffer from its latent map and swaps it in. Returns false,
        /// without swapping, when there is no latent map or no buffer.
        /// </summary>
        private bool RecolorViewScoreSide(AnalysisMesh mesh,
            float[] latent,
            bool backSide,
            in ViewScorePalette palette)
        {
            if (latent == null)
                return false;

            var pixelData = backSide ? mesh.GetInactiveBackBuffer() : mesh.GetInactiveBuffer();
            if (pixelData == null)
                return false;

            Array.Clear(pixelData, 0, pixelData.Length);
            // Entries beyond the bitmap size are ignored, even if the latent map is longer.
            int sampleCount = Math.Min(latent.Length, mesh.BitmapWidth * mesh.BitmapHeight);
            for (int validIndex = 0; validIndex < sampleCount; validIndex++)
            {
                float value = latent[validIndex];
                if (float.IsNaN(value))
                    continue;
                if (!TryMapValidIndexToBitmap(mesh, validIndex, out int bitmapIndex))
                    continue;

                var color = ResolveViewScoreColor(value, in palette);
                int pixelOffset = bitmapIndex * 4;
                pixelData[pixelOffset + 0] = color.B;
                pixelData[pixelOffset + 1] = color.G;
                pixelData[pixelOffset + 2] = color.R;
                pixelData[pixelOffset + 3] = color.A;
            }

            if (backSide)
                mesh.SwapBackBuffers();
            else
                mesh.SwapBuffers();

            return true;
        }

        public string LookupViewsValueAtUV(AnalysisMesh mesh, float u, float v)
            => LookupViewsValueAtUV(mesh, u, v, backSide: false);

        /// <summary>
        /// Returns tooltip text for a UV on a mesh, or an empty string for a null mesh or an
        /// unsampled location. The back side falls back to the front latent map when the mesh has
        /// no back map.
        /// </summary>
        public string LookupViewsValueAtUV(AnalysisMesh mesh, float u, float v, bool backSide)
        {
            if (mesh == null)
                return string.Empty;
            var latent = backSide && mesh.BackLatentMap != null ? mesh.BackLatentMap : mesh.LatentMap;
            float value = mesh.LookupLatentValueAtUV(latent, u, v);
            if (float.IsNaN(value))
                return string.Empty;

            // Line-of-sight mode reports only whether the value is positive, matching the
            // two-color palette.
            if (LineOfSightMode.Active)
                return value > 0f ? "Line of sight: visible" : "Line of sight: none";

            // Display the perceptually mapped value so the tooltip and
            // statistics always match the legend colors.
            return $"View: {PerceptualViewScore(value):0.#}%";
        }

        /// <summary>
        /// Clears the front pixels and latent map and drops back results, then swaps and commits
        /// the cleared buffer.
        /// </summary>
        private void ClearViewScoreResults(AnalysisMesh[] analysisMeshes)
        {
            foreach (var mesh in analysisMeshes)
            {
                var pixelData = mesh.GetInactiveBuffer();
                if (pixelData != null)
                    Array.Clear(pixelData, 0, pixelData.Length);

                mesh.LatentMap = null;
                mesh.ValidPointCount = 0;
                mesh.ClearBackResults();
                mesh.SwapBuffers();
                mesh.CommitPendingUpdates(true);
            }
        }

        /// <summary>
        /// Snapshot of the coloring settings, taken once per pass so every pixel in that pass uses
        /// the same colors. Colors holds 256 samples of the gradient.
        /// </summary>
        private readonly struct ViewScorePalette
        {
            public ViewScorePalette(Color[] colors,
                bool filterActive,
                Color muted,
                bool lineOfSight,
                Color noSightLine,
                Color sightLine)
            {
                Colors = colors;
                FilterActive = filterActive;
                Muted = muted;
                LineOfSight = lineOfSight;
                NoSightLine = noSightLine;
                SightLine = sightLine;
            }

            public Color[] Colors { get; }
            public bool FilterActive { get; }
            public Color Muted { get; }
            public bool LineOfSight { get; }
            public Color NoSightLine { get; }
            public Color SightLine { get; }
        }

        /// <summary>
        /// Converts a sample index, which runs down each column first, into a row-major bitmap
        /// index with the rows flipped. Example: width 4, height 3 and index 5 give column 1, row
        /// 2, flipped row 0 and bitmap index 1. Negative indices and columns at or beyond the width
        /// return false.
        /// </summary>
        private static bool TryMapValidIndexToBitmap(AnalysisMesh mesh, int validIndex, out int bitmapIndex)
        {
            bitmapIndex = -1;
            if (validIndex < 0)
                return false;

            int column = validIndex / mesh.BitmapHeight;
            int row = validIndex % mesh.BitmapHeight;
            if ((uint)column >= (uint)mesh.BitmapWidth)
                return false;
            int flippedRow = mesh.BitmapHeight - 1 - row;
            bitmapIndex = checked((flippedRow * mesh.BitmapWidth) + column);
            return true;
        }

        /// <summary>
        /// Line-of-sight colors come from the first and last stops of LineOfSightGradient, with
        /// fixed fallbacks when there are too few stops. Values removed by the filter use a mid
        /// grey.
        /// </summary>
        private ViewScorePalette BuildViewScorePalette()
        {
            var lineOfSightStops = LineOfSightGradient.Stops;
            var noSightLine = lineOfSightStops.Count > 0 ? lineOfSightStops[0].Color : Color.FromArgb(197, 83, 49);
            var sightLine = lineOfSightStops.Count > 1 ? lineOfSightStops[^1].Color : Color.FromArgb(35, 166, 143);

            return new ViewScorePalette(
                Gradient.ToArray(256),
                Gradient.IsFilterActive,
                Color.FromArgb(255, 128, 128, 128),
                LineOfSightMode.Active,
                noSightLine,
                sightLine);
        }

        /// <summary>
        /// In line-of-sight mode any positive value is a sight line. Otherwise the value passes
        /// through PerceptualViewScore, and the muted grey is used when an active legend filter
        /// excludes it.
        /// </summary>
        private Color ResolveViewScoreColor(float value, in ViewScorePalette palette)
        {
            if (palette.LineOfSight)
                return value > 0f ? palette.SightLine : palette.NoSightLine;

            float normalized = PerceptualViewScore(value);
            return !palette.FilterActive || Gradient.IsValueInFilter(normalized)
                ? SampleGradientColor(Gradient, palette.Colors, normalized)
                : palette.Muted;
        }

        /// <summary>
        /// Returns the gradient the legend shows: LineOfSightGradient in line-of-sight mode and
        /// Gradient otherwise.
        /// </summary>
        internal GradientBinding GetActiveDisplayGradient() =>
            !LineOfSightMode.Active ? Gradient : LineOfSightGradient;
        #endregion

        #region Statistics
        /// <summary>
        /// Publishes null through StatisticsUpdated on the UI thread, so listeners see that no
        /// statistics exist.
        /// </summary>
        private void ClearStatistics()
        {
            LatestStatistics = null;
            RhinoApp.InvokeOnUiThread(() => StatisticsUpdated?.Invoke(this, null));
        }

        /// <summary>
        /// Bins every non-NaN latent value on both sides of the selected meshes, weighted by its
        /// cell area. In gradient mode the bins are the legend's ranges of the perceptual score; in
        /// line-of-sight mode there are two bins. Percentages divide by the area of all valid
        /// samples, so with the legend filter on they refer to the whole model and the Total row
        /// can fall below 100%. Results are published on the UI thread.
        /// </summary>
        private void ComputeStatistics()
        {
            var allMeshes = AnalysisMeshesCache;
            if (!MultipleMode.Active || allMeshes == null || allMeshes.Length == 0)
            {
                ClearStatistics();
                return;
            }

            var meshes = StatisticsSelection != null
                ? allMeshes.Where(mesh => StatisticsSelection.Contains(mesh.Id)).ToArray()
                : allMeshes;

            // A selection that matches none of the analysis meshes clears the statistics.
            if (meshes.Length == 0)
            {
                ClearStatistics();
                return;
            }

            bool lineOfSight = LineOfSightMode.Active;
            bool legendFilter = !lineOfSight && Gradient.IsFilterActive;
            string note = legendFilter ? "Legend filter active. Percentages still refer to the full model." : null;
            float[] thresholds = Array.Empty<float>();
            string[] labels;
            float[] representativeValues = Array.Empty<float>();
            if (lineOfSight)
                labels = new[] { "No sight line", "Sight line" };
            else
                BuildGradientStatisticsBins(Gradient, out thresholds, out labels, out representativeValues);

            int validPointCount = 0;
            double totalArea = 0;
            double statedArea = 0;
            var statedCounts = new int[labels.Length];
            var statedAreas = new double[labels.Length];
            foreach (var mesh in meshes)
            {
                // Area used for a pixel that has no per-pixel area entry, computed from the mesh
                // and Spacing squared.
                double fallbackArea = AnalysisAreaWeights.GetFallbackPixelArea(mesh, Spacing * Spacing);
                for (int side = 0; side < 2; side++)
                {
                    var latentMap = side == 0 ? mesh.LatentMap : (mesh.HasBackResults ? mesh.BackLatentMap : null);
                    if (latentMap == null)
                        continue;

                    var pixelAreaMap = mesh.PixelAreaMap;
                    for (int i = 0; i < latentMap.Length; i++)
                    {
                        float value = latentMap[i];
                        if (float.IsNaN(value))
                            continue;

                        // Weight each valid sample by its own cell area.
                        double area = AnalysisAreaWeights.GetPixelArea(pixelAreaMap, i, fallbackArea);
                        // Zero-area cells are neither counted nor binned.
                        if (area <= 0)
                            continue;

                        validPointCount++;
                        totalArea += area;

                        float legendScore = PerceptualViewScore(value);
                        if (!legendFilter || Gradient.IsValueInFilter(legendScore))
                        {
                            // Bin stated pixels by boundaries formatted like
                            // the legend, then sum the real cell areas.
                            int bin = lineOfSight
                                ? (value > 0f ? 1 : 0)
                                : GetThresholdBin(legendScore, thresholds);
                            statedCounts[bin]++;
                            statedAreas[bin] += area;
                            statedArea += area;
                        }
                    }
                }
            }

            if (validPointCount == 0 || totalArea <= 0)
            {
                ClearStatistics();
                return;
            }

            int[] colors;
            if (lineOfSight)
            {
                var stops = LineOfSightGradient.Stops;
                var negativeColor = stops.Count > 0 ? stops[0].Color : Color.FromArgb(197, 83, 49);
                var positiveColor = stops.Count > 1 ? stops[^1].Color : Color.FromArgb(35, 166, 143);
                colors = new[] { negativeColor.ToArgb(), positiveColor.ToArgb() };
            }
            else
            {
                var gradColors = Gradient.ToArray(256);
                colors = representativeValues.Select(value => SampleGradientColor(Gradient, gradColors, value).ToArgb()).ToArray();
            }

            var items = new List<AnalysisStatistic>();
            // Bar lengths are relative to the largest bin, so the biggest bin gets a full bar.
            double maxStatedArea = statedAreas.Length > 0 ? statedAreas.Max() : 0;
            for (int i = 0; i < labels.Length; i++)
            {
                // Empty bins produce no row. The colors array stays aligned with the labels
                // because both are indexed by bin rather than by row.
                if (statedAreas[i] <= 0)
                    continue;

                double percent = 100f * statedAreas[i] / totalArea;
                double barFraction = maxStatedArea > 0 ? statedAreas[i] / maxStatedArea : 0;
                items.Add(new AnalysisStatistic(labels[i], statedAreas[i], percent, barFraction, colors[i]));
            }

            double statedPercent = totalArea > 0 ? 100f * statedArea / totalArea : 0;
            items.Add(new AnalysisStatistic("Total", statedArea, statedPercent, 0, 0, isTotalRow: true));

            var result = new AnalysisStatisticsResult(items.AsReadOnly(), statedCounts, validPointCount, labels.Length, note,
                lineOfSight ? LineOfSightStatsVariantKey : ExtentStatsVariantKey);
            LatestStatistics = result;
            RhinoApp.InvokeOnUiThread(() => StatisticsUpdated?.Invoke(this, result));
        }

        /// <summary>
        /// Returns the index of the first threshold the score is below, or the threshold count if
        /// there is none. With thresholds 25 and 50, a score of 10 gives 0, 25 gives 1 and 60 gives
        /// 2.
        /// </summary>
        private static int GetThresholdBin(float score, float[] thresholds)
        {
            for (int i = 0; i < thresholds.Length; i++)
            {
                if (score < thresholds[i])
                    return i;
            }
            return thresholds.Length;
        }

        /// <summary>
        /// Turns gradient stop positions into bin boundaries. Each position is mapped into [min,
        /// max] and rounded to the gradient's decimals, and only distinct interior values are kept,
        /// sorted. Example: min 0, max 100, decimals 0 and stops at 0, 0.25, 0.5 and 1 give
        /// thresholds 25 and 50. The labels are 0 – 25, 25 – 50 and 50 – 100, with representative
        /// values 12.5, 37.5 and 75.
        /// </summary>
        private static void BuildGradientStatisticsBins(GradientBinding gradient, out float[] thresholds, out string[] labels, out float[] representativeValues)
        {
            float min = (float)gradient.MinValue.CurrentValue;
            float max = (float)gradient.MaxValue.CurrentValue;
            int decimals = Math.Max(0, (int)gradient.Decimal.CurrentValue);
            thresholds = gradient.Stops
                .Select(stop => (float)Math.Round(min + (max - min) * stop.Position, decimals))
                .Where(value => value > min && value < max)
                .Distinct()
                .OrderBy(value => value)
                .ToArray();

            var allBounds = new float[thresholds.Length + 2];
            allBounds[0] = min;
            Array.Copy(thresholds, 0, allBounds, 1, thresholds.Length);
            allBounds[^1] = max;

            // The label format follows the gradient's decimals; for example, 2 decimals give the
            // pattern 0.## and 0 decimals give 0.
            string format = decimals > 0 ? "0." + new string('#', decimals) : "0";
            labels = new string[thresholds.Length + 1];
            representativeValues = new float[thresholds.Length + 1];
            for (int i = 0; i < labels.Length; i++)
            {
                labels[i] = allBounds[i].ToString(format) + " – " + allBounds[i + 1].ToString(format);
                representativeValues[i] = (allBounds[i] + allBounds[i + 1]) * 0.5f;
            }
        }

        /// <summary>
        /// Maps a solid angle to 0–100 on a logarithmic scale between MinPerceptibleSolidAngle and
        /// FullViewSolidAngle. The geometric mean of the two, about 0.0071, maps to 50.
        /// </summary>
        private static float PerceptualViewScore(float solidAngle)
        {
            if (solidAngle <= MinPerceptibleSolidAngle)
                return 0f;

            return Math.Clamp(MathF.Log(solidAngle / MinPerceptibleSolidAngle) / MathF.Log(FullViewSolidAngle / MinPerceptibleSolidAngle), 0f, 1f) * 100f;
        }

        /// <summary>
        /// Picks the nearest sampled color for a value inside the gradient's range; values outside
        /// the range clamp to the end colors. With range 0–100 and 256 colors, 50 maps to index 128
        /// (127.5 rounded to even). A span below 1e-6 is raised to 1e-6 so the division never
        /// divides by zero.
        /// </summary>
        private static Color SampleGradientColor(GradientBinding gradient, Color[] colors, float value)
        {
            double min = gradient.MinValue.CurrentValue;
            double max = gradient.MaxValue.CurrentValue;
            double span = Math.Max(1e-6, max - min);
            int index = (int)Math.Round(Math.Clamp((value - min) / span, 0.0, 1.0) * (colors.Length - 1));
            return colors[Math.Clamp(index, 0, colors.Length - 1)];
        }

        #endregion

        #region Helpers
        /// <summary>
        /// Returns meters per document unit for the active document, for example 0.001 for
        /// millimeters and 1 for meters.
        /// </summary>
        private static float GetModelUnitsMultiplier()
        {
            if (Rhino.RhinoDoc.ActiveDoc == null)
                return 1f;

            return (float)Rhino.RhinoMath.MetersPerUnit(Rhino.RhinoDoc.ActiveDoc.ModelUnitSystem);
        }

        /// <summary>
        /// Moves the conduit refresh and a fast redraw onto the UI thread.
        /// </summary>
        private void InvokeConduitRefreshAndRedraw()
        {
            RhinoApp.InvokeOnUiThread(() =>
            {
                RefreshConduitEnabled();
                Rhino.RhinoDoc.ActiveDoc?.RedrawFast();
            });
        }

        private static void ShowViewScoreProgress()
        {
            RhinoApp.InvokeOnUiThread(() =>
            {
                Rhino.UI.StatusBar.ShowProgressMeter(0, 100, "View quality", true, false);
            });
        }

        /// <summary>
        /// Called after each batch. It refreshes the conduit, raises a Refresh notification on
        /// Gradient (which the Gradient handler ignores) and redraws, so partial results appear
        /// while the run continues.
        /// </summary>
        private void PublishViewScoreProgress(int percent)
        {
            RhinoApp.InvokeOnUiThread(() =>
            {
                RefreshConduitEnabled();
                Gradient.InvokePropertyChange("Refresh");
                Rhino.RhinoDoc.ActiveDoc?.RedrawFast();
                Rhino.UI.StatusBar.UpdateProgressMeter($"View quality {percent}%", percent, true);
            });
        }

        private static void HideViewScoreProgress()
        {
            RhinoApp.InvokeOnUiThread(() =>
            {
                Rhino.UI.StatusBar.HideProgressMeter();
                Rhino.UI.StatusBar.ClearMessagePane();
            });
        }

        /// <summary>
        /// Collects the origin points of all sources into a flat xyz float array, or returns null
        /// when no source yields a point. Points resolve to their location and curves to one point
        /// at CurvePosition. Sources with a live drag entry take their points from that entry
        /// instead.
        /// </summary>
        private float[] ResolveSourceOrigins(Guid[] sourceIds)
        {
            var origins = new List<Point3d>();
            foreach (var id in sourceIds)
            {
                Point3d[] basePoints = null;
                var xform = Rhino.Geometry.Transform.Identity;
                lock (_sourceLock)
                {
                    // The drag entry is read under the lock. The document is sampled only when no
                    // entry exists.
                    if (_liveSourceDrags.TryGetValue(id, out var drag))
                    {
                        basePoints = drag.BasePoints;
                        xform = drag.Xform;
                    }
                }

                if (basePoints != null)
                {
                    foreach (var point in basePoints)
                    {
                        point.Transform(xform);
                        origins.Add(point);
                    }

                    continue;
                }

                var sampled = SampleSourcePoints(id);
                if (sampled != null)
                    origins.AddRange(sampled);
            }

            if (origins.Count == 0)
                return null;

            var result = new float[origins.Count * 3];
            for (int i = 0; i < origins.Count; i++)
            {
                result[i * 3 + 0] = (float)origins[i].X;
                result[i * 3 + 1] = (float)origins[i].Y;
                result[i * 3 + 2] = (float)origins[i].Z;
            }

            return result;
        }

        /// <summary>
        /// Document-space marker points for every curve source.
        /// </summary>
        internal List<Point3d> GetCurveSourceMarkers()
        {
            var markers = new List<Point3d>();
            Guid[] sourceIds;
            lock (_sourceLock)
            {
                sourceIds = _sourceIds.ToArray();
            }

            foreach (var id in sourceIds)
            {
                // Only curve sources get markers; points and ids not found in the document are
                // skipped.
                if (Rhino.RhinoDoc.ActiveDoc?.Objects.FindId(id)?.Geometry is not Rhino.Geometry.Curve)
                    continue;

                Point3d[] basePoints = null;
                var xform = Rhino.Geometry.Transform.Identity;
                lock (_sourceLock)
                {
                    if (_liveSourceDrags.TryGetValue(id, out var drag))
                    {
                        basePoints = drag.BasePoints;
                        xform = drag.Xform;
                    }
                }

                if (basePoints != null)
                {
                    foreach (var point in basePoints)
                    {
                        point.Transform(xform);
                        markers.Add(point);
                    }

                    continue;
                }

                var sampled = SampleSourcePoints(id);
                if (sampled != null)
                    markers.AddRange(sampled);
            }

            return markers;
        }

        /// <summary>
        /// Returns one point for a point or curve source. Returns null for a zero-length curve,
        /// other geometry, or an id not found in the active document.
        /// </summary>
        private Point3d[] SampleSourcePoints(Guid id)
        {
            var geometry = Rhino.RhinoDoc.ActiveDoc?.Objects.FindId(id)?.Geometry;

            if (geometry is Rhino.Geometry.Point point)
                return new[] { point.Location };

            if (geometry is Rhino.Geometry.Curve curve)
            {
                if (curve.GetLength() <= RhinoMath.ZeroTolerance)
                    return null;

                // Slider position 0..100 maps to the curve's normalized
                // length parameter.
                double normalized = Math.Clamp(CurvePosition.CurrentValue / 100.0, 0.0, 1.0);
                // If no length parameter can be found, the same fraction of the curve's domain is
                // used instead.
                if (!curve.NormalizedLengthParameter(normalized, out double t))
                    t = curve.Domain.ParameterAt(normalized);

                return new[] { curve.PointAt(t) };
            }

            return null;
        }

        /// <summary>
        /// Builds unit ray directions every RayStepDegrees across the arc. Azimuth 0 points along
        /// +Y and 90 along +X, both shifted by project north; tilt raises the ray by sin(tilt) and
        /// scales the horizontal part by cos(tilt). Example: start 90 and end 180 give a sweep of
        /// 90, 180 steps and 181 directions. Start 200 and end 100 sweep 260, and equal start and
        /// end give a closed 360° arc of 720 directions.
        /// </summary>
        private static float[] BuildArcDirections(
            double startDegrees,
            double endDegrees,
            double tiltRadians,
            double projectNorthDegrees,
            out bool closedArc)
        {
            double swept = endDegrees - startDegrees;
            if (swept <= 0d) swept += 360d;

            // The tolerance lets a sweep that reaches 360° only through floating error still count
            // as closed.
            closedArc = swept >= 360d - 1e-9;
            if (closedArc) swept = 360d;

            // At least one step is used, so even a very small sweep yields two rays.
            int numSteps = Math.Max(1, (int)Math.Round(swept / RayStepDegrees));
            int numDirs = closedArc ? numSteps : numSteps + 1;
            var dirs = new float[numDirs * 3];

            float sinT = (float)Math.Sin(tiltRadians);
            float cosT = (float)Math.Cos(tiltRadians);
            for (int i = 0; i < numDirs; i++)
            {
                double azimuth = (startDegrees + i * RayStepDegrees + projectNorthDegrees) * Math.PI / 180.0;
                dirs[i * 3 + 0] = (float)Math.Sin(azimuth) * cosT;
                dirs[i * 3 + 1] = (float)Math.Cos(azimuth) * cosT;
                dirs[i * 3 + 2] = sinT;
            }
            return dirs;
        }

        /// <summary>
        /// Fills the 4×4 tint with the solid color and the opacity-scaled alpha, then stores it as
        /// the host copy. It copies the tint to the device buffer when one exists and increments
        /// the color version last.
        /// </summary>
        private void RefreshIsovistColor()
        {
            var colorBinding = SolidColor.Color;
            double opacity = Math.Clamp(Opacity.CurrentValue, 0d, 100d) / 100d;
            byte alpha = (byte)Math.Round(colorBinding.A * opacity);

            var pixels = new byte[16 * 4];
            for (int i = 0; i < pixels.Length; i += 4)
            {
                pixels[i + 0] = colorBinding.B;
                pixels[i + 1] = colorBinding.G;
                pixels[i + 2] = colorBinding.R;
                pixels[i + 3] = alpha;
            }

            _isovistColorPixels = pixels;

            if (_isovistDeviceBitmap == IntPtr.Zero && OptixManager.BitmapInteropEnabled)
                _isovistDeviceBitmap = OptixManager.AllocDeviceBuffer(pixels.Length);

            if (_isovistDeviceBitmap != IntPtr.Zero)
            {
                // The managed array is pinned so its address stays fixed during the host-to-device
                // copy. The handle is freed even if the copy throws.
                var handle = System.Runtime.InteropServices.GCHandle.Alloc(pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
                try
                {
                    OptixManager.TryCopyHostBufferToDevice(handle.AddrOfPinnedObject(), _isovistDeviceBitmap, pixels.Length);
                }
                finally
                {
                    handle.Free();
                }
            }
            Interlocked.Increment(ref _isovistColorVersion);
        }

        #endregion

        #region ViewsMeta
        /// <summary>
        /// Accessors for the isovist state. IsovistColorVersion uses Volatile.Read to match the
        /// Interlocked increment in RefreshIsovistColor.
        /// </summary>
        internal IsovistDisplayResult IsovistResult => _isovistResult;
        internal nint IsovistDeviceBitmap => _isovistDeviceBitmap;
        internal int IsovistColorVersion => Volatile.Read(ref _isovistColorVersion);
        internal byte[] IsovistColorPixels => _isovistColorPixels;

        /// <summary>
        /// Persisted source ids. The setter drops Guid.Empty entries, then updates EmitterId, the
        /// count and the curve flag; it does not start an analysis.
        /// </summary>
        [Persistable]
        public Guid[] SourceObjectIds
        {
            get
            {
                lock (_sourceLock)
                {
                    return _sourceIds.ToArray();
                }
            }
            set
            {
                lock (_sourceLock)
                {
                    _sourceIds.Clear();
                    if (value != null)
                    {
                        _sourceIds.AddRange(value.Where(id => id != Guid.Empty));
                    }
                }

                SyncSourceState();
            }
        }

        /// <summary>
        /// Persisted focus ids. The setter drops Guid.Empty, merges repeated ids and refreshes
        /// counts, without starting an analysis.
        /// </summary>
        [Persistable]
        public Guid[] FocusObjectIds
        {
            get
            {
                lock (_focusLock)
                {
                    return _focusIds.ToArray();
                }
            }
            set
            {
                lock (_focusLock)
                {
                    _focusIds.Clear();
                    if (value != null)
                        _focusIds.UnionWith(value.Where(id => id != Guid.Empty));
                }

                UpdateObjectCounts();
            }
        }

        /// <summary>
        /// Binding names included in presets. Toggle and StatisticsExpanded are not among them.
        /// </summary>
        protected override IEnumerable<string> GetPresetBindingNames(string scope) =>
            new[]
            {
                nameof(MultipleMode),
                nameof(Resolution),
                nameof(Distance),
                nameof(MaxViewDistance),
                nameof(MaxViewScore),
                nameof(DoubleSidedAnalysis),
                nameof(LineOfSightMode),
                nameof(LineOfSightGradient),
                nameof(AngleStart),
                nameof(AngleEnd),
                nameof(Tilt),
                nameof(Opacity),
                nameof(SolidColor),
                nameof(Gradient)
            };

        #endregion

        [syrarix.Data.AiTool("Prompts the user to select surfaces for views analysis in the Rhino viewport. Interactive.")]
        public void SelectAnalysisObjects() => ExtensionMethods.RunWithRhinoFocus(() => SyrarixAddAnalysisGeometry.Execute(this));

        [syrarix.Data.AiTool("Prompts the user to add surfaces to the current views analysis in the Rhino viewport. Interactive.")]
        public void AddAnalysisObjects() => ExtensionMethods.RunWithRhinoFocus(() => SyrarixAddAnalysisGeometry.Execute(this, appendMode: true));

        [syrarix.Data.AiTool("Prompts the user to remove selected surfaces from the current views analysis in the Rhino viewport. Interactive.")]
        public void RemoveAnalysisObjects() => ExtensionMethods.RunWithRhinoFocus(() => SyrarixRemoveGeometry.RemoveAnalysis(this));

        /// <summary>
        /// Restores each mesh's display attributes before the meshes are cleared, then clears
        /// statistics.
        /// </summary>
        public void ClearAnalysisObjects()
        {
            foreach (var mesh in AnalysisMeshes)
                mesh.OverrideDisplayAttributes(false);

            ClearAnalysisMeshes();
            ClearStatistics();
        }

        public void SelectStatisticsArea() => ExtensionMethods.RunWithRhinoFocus(() => SyrarixSelectStatsArea.Execute(this));

        /// <summary>
        /// A null selection makes the next statistics pass count every mesh.
        /// </summary>
        public void ClearStatisticsSelection()
        {
            StatisticsSelection = null;
            ComputeStatistics();
        }

        internal void UpdateStatisticsSelection(HashSet<Guid> guids)
        {
            StatisticsSelection = guids;
            ComputeStatistics();
        }

        [syrarix.Data.AiTool("Prompts the user to select context geometry for views analysis in the Rhino viewport. Interactive.")]
        public void SelectContextObjects() => ExtensionMethods.RunWithRhinoFocus(() => SyrarixAddContextGeometry.Execute(this));

        [syrarix.Data.AiTool("Prompts the user to add context geometry to the current views analysis in the Rhino viewport. Interactive.")]
        public void AddContextObjects() => ExtensionMethods.RunWithRhinoFocus(() => SyrarixAddContextGeometry.Execute(this, appendMode: true));

        [syrarix.Data.AiTool("Prompts the user to remove selected context objects from the current views analysis in the Rhino viewport. Interactive.")]
        public void RemoveContextObjects() => ExtensionMethods.RunWithRhinoFocus(() => SyrarixRemoveGeometry.RemoveContext(this));

        /// <summary>
        /// Focus geometry is stored among the base meshes, so clearing context removes only base
        /// mesh ids that are not focus ids. With no focus ids, every base mesh is cleared.
        /// </summary>
        public void ClearContextObjects()
        {
            HashSet<Guid> focus;
            lock (_focusLock)
            {
                focus = new HashSet<Guid>(_focusIds);
            }

            if (focus.Count == 0)
            {
                ClearBaseMeshes();
                return;
            }

            var contextIds = BaseMeshesIds.Where(id => !focus.Contains(id)).ToList();
            if (contextIds.Count > 0)
                Remove(contextIds);
        }

        [syrarix.Data.AiTool("Prompts the user to select focus (target) geometry to test view visibility toward. Interactive.")]
        public void SelectFocusObjects() => ExtensionMethods.RunWithRhinoFocus(() => SyrarixAddViewFocus.Execute(this));

        [syrarix.Data.AiTool("Prompts the user to add focus (target) geometry for the views analysis in the Rhino viewport. Interactive.")]
        public void AddFocusObjects() => ExtensionMethods.RunWithRhinoFocus(() => SyrarixAddViewFocus.Execute(this, appendMode: true));

        [syrarix.Data.AiTool("Prompts the user to remove selected focus objects from the current views analysis in the Rhino viewport. Interactive.")]
        public void RemoveFocusObjects() => ExtensionMethods.RunWithRhinoFocus(() => SyrarixRemoveGeometry.RemoveFocus(this));

        public void ClearFocusObjects()
        {
            RemoveFocusGeometry(GetFocusSelectionGuids().ToList());
        }

        /// <summary>
        /// Removes the ids from the focus set, then removes those that are also base meshes. When
        /// none of them are, counts are refreshed directly.
        /// </summary>
        internal void RemoveFocusGeometry(IReadOnlyList<Guid> ids)
        {
            if (ids == null || ids.Count == 0)
                return;

            lock (_focusLock)
            {
                foreach (var id in ids)
                    _focusIds.Remove(id);
            }

            var existing = ids.Where(ContainsKey).ToList();
            if (existing.Count > 0)
                Remove(existing);
            else
                UpdateObjectCounts();
        }

        public IEnumerable<Guid> GetFocusSelectionGuids()
        {
            lock (_focusLock)
            {
                return _focusIds.ToArray();
            }
        }

        /// <summary>
        /// Replaces the focus set and refreshes counts. The view-score analysis reruns when the
        /// feature and multiple mode are both on.
        /// </summary>
        public void UpdateFocusSelection(IEnumerable<Guid> newSelection)
        {
            lock (_focusLock)
            {
                _focusIds.Clear();
                if (newSelection != null)
                    _focusIds.UnionWith(newSelection.Where(id => id != Guid.Empty));
            }

            UpdateObjectCounts();

            if (Toggle.Active && MultipleMode.Active)
                TriggerAnalysis(new ObjectManagementEventArgs());
        }

        /// <summary>
        /// Focus ids that are base meshes are subtracted from the context count, floored at zero,
        /// and reported as the focus count instead. For example, 10 context objects of which 3 are
        /// focus give 7 context and 3 focus.
        /// </summary>
        protected override void UpdateObjectCounts()
        {
            base.UpdateObjectCounts();
            int focusCount;
            lock (_focusLock)
            {
                focusCount = _focusIds.Count(ContainsKey);
            }

            ContextObjectCount.CurrentValue = Math.Max(0, (int)ContextObjectCount.CurrentValue - focusCount);
            FocusObjectCount.CurrentValue = focusCount;
        }

        #region View Source

        [syrarix.Data.AiTool("Prompts the user to select points or curves as view sources in the Rhino viewport. Interactive.")]
        public void SelectSourceObjects() => ExtensionMethods.RunWithRhinoFocus(() => SyrarixAddViewSource.Execute(this));

        [syrarix.Data.AiTool("Prompts the user to add points or curves to the current view sources in the Rhino viewport. Interactive.")]
        public void AddSourceObjects() => ExtensionMethods.RunWithRhinoFocus(() => SyrarixAddViewSource.Execute(this, appendMode: true));

        [syrarix.Data.AiTool("Prompts the user to remove selected view sources in the Rhino viewport. Interactive.")]
        public void RemoveSourceObjects() => ExtensionMethods.RunWithRhinoFocus(() => SyrarixRemoveGeometry.RemoveSources(this));

        /// <summary>
        /// Clearing sources triggers a run with EmitterChanged set, then empties the isovist
        /// because no sources remain.
        /// </summary>
        public void ClearSourceObjects()
        {
            lock (_sourceLock)
            {
                _sourceIds.Clear();
            }

            SyncSourceState();
            TriggerAnalysis(new ObjectManagementEventArgs { EmitterChanged = true });
            ClearIsovistIfEmpty();
        }

        /// <summary>
        /// Replaces or appends sources. Appending skips ids already present, and Guid.Empty is
        /// never added.
        /// </summary>
        internal void SetSourceObjects(IReadOnlyList<Guid> ids, bool appendMode)
        {
            lock (_sourceLock)
            {
                if (!appendMode)
                    _sourceIds.Clear();

                foreach (var id in ids)
                {
                    if (id != Guid.Empty && !_sourceIds.Contains(id))
                        _sourceIds.Add(id);
                }
            }

            SyncSourceState();
            TriggerAnalysis(new ObjectManagementEventArgs { EmitterChanged = true });
        }

        /// <summary>
        /// Nothing further happens unless at least one id was actually removed.
        /// </summary>
        internal void RemoveSources(IEnumerable<Guid> ids)
        {
            bool removed = false;
            lock (_sourceLock)
            {
                foreach (var id in ids)
                    removed |= _sourceIds.Remove(id);
            }

            if (!removed)
                return;

            SyncSourceState();
            TriggerAnalysis(new ObjectManagementEventArgs { EmitterChanged = true });
            ClearIsovistIfEmpty();
        }

        public override IEnumerable<Guid> GetEmitterIds()
        {
            lock (_sourceLock)
            {
                return _sourceIds.ToArray();
            }
        }

        public override bool ContainsEmitter(Guid id)
        {
            lock (_sourceLock)
            {
                return _sourceIds.Contains(id);
            }
        }

        /// <summary>
        /// Removes one source and resyncs state without triggering an analysis.
        /// </summary>
        public override bool RemoveEmitter(Guid id)
        {
            bool removed;
            lock (_sourceLock)
            {
                removed = _sourceIds.Remove(id);
            }

            if (removed)
                SyncSourceState();

            return removed;
        }

        #endregion

        #region Live Geometry Transform

        /// <summary>
        /// Starts or updates a live drag for a source. An existing entry only has its transform
        /// replaced, so base points are sampled once per drag. The document is sampled outside the
        /// lock, and a source that yields no points gets no entry.
        /// </summary>
        internal void SetLiveSourceTransform(Guid id, Rhino.Geometry.Transform xform)
        {
            lock (_sourceLock)
            {
                if (_liveSourceDrags.TryGetValue(id, out var existing))
                {
                    existing.Xform = xform;
                    return;
                }
            }

            var sampleBase = SampleSourcePoints(id);
            if (sampleBase == null || sampleBase.Length == 0)
                return;

            lock (_sourceLock)
            {
                _liveSourceDrags[id] = new LiveSourceDrag { BasePoints = sampleBase, Xform = xform };
            }
        }

        /// <summary>
        /// Ends the drag, so later runs sample the document object again.
        /// </summary>
        internal void ClearLiveSourceTransform(Guid id)
        {
            lock (_sourceLock)
            {
                _liveSourceDrags.Remove(id);
            }
        }
        #endregion

        #region Source Helpers
        /// <summary>
        /// The first source id becomes EmitterId, or Guid.Empty when there are no sources.
        /// </summary>
        private void SyncSourceState()
        {
            lock (_sourceLock)
            {
                EmitterId = _sourceIds.Count > 0 ? _sourceIds[0] : Guid.Empty;
                SourceObjectCount.CurrentValue = _sourceIds.Count;
            }

            UpdateHasCurveSources();
        }

        private void UpdateHasCurveSources()
        {
            Guid[] ids;
            lock (_sourceLock)
            {
                ids = _sourceIds.ToArray();
            }

            bool hasCurve = false;
            var objectTable = Rhino.RhinoDoc.ActiveDoc?.Objects;
            if (objectTable != null)
            {
                foreach (var id in ids)
                {
                    if (objectTable.FindId(id)?.Geometry is Rhino.Geometry.Curve)
                    {
                        hasCurve = true;
                        break;
                    }
                }
            }

            HasCurveSources.Active = hasCurve;
        }

        /// <summary>
        /// Drops the isovist and requests a redraw only when no sources remain.
        /// </summary>
        private void ClearIsovistIfEmpty()
        {
            lock (_sourceLock)
            {
                if (_sourceIds.Count > 0)
                    return;
            }

            _isovistResult = null;
            RefreshConduitEnabled();
            AnalysisViewportUpdateScheduler.RequestRedraw();
        }
        #endregion

        /// <summary>
        /// Points sampled when a drag began, together with the latest drag transform.
        /// </summary>
        private sealed class LiveSourceDrag
        {
            public Rhino.Geometry.Point3d[] BasePoints;
            public Rhino.Geometry.Transform Xform;
        }
    }
}
