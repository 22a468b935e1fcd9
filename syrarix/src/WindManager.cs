/*
 * Holds the state and settings of the wind and microclimate analysis feature as one part of a
 * partial class. The settings are binding objects, each with a numeric range, a step and a
 * default. Runtime fields cover the solver, probes, emitters, recording, the comfort study and
 * debounced edits, and fixed constants sit alongside them. The constructor creates the conduit and
 * a repeating timer whose Elapsed event is wired to OnSimulationTick, sets the default ranges of
 * the velocity, UTCI and speedup gradients, then calls GenerateColors. The manager counts as
 * enabled whenever either the wind toggle or the microclimate toggle is active.
 */
using syrarix.Data;
using syrarix.Core.Geometry;
using syrarix.Telemetry;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using syrarix.Data.Interfaces;
using syrarix.Data.Statistics;
using Newtonsoft.Json;

namespace syrarix {
    internal partial class WindManager : AnalysisManager, IWindManager {
        /// <summary>
        /// Repeating System.Timers.Timer built in the constructor but not started there; unless a
        /// SynchronizingObject is set, its Elapsed event is raised on a thread-pool thread, so
        /// OnSimulationTick runs off the thread that created the manager.
        /// </summary>
        System.Timers.Timer _timer;

        /// <summary>
        /// Display conduit created in the constructor; the property is private with a private
        /// setter, so only code of this class can read or replace it.
        /// </summary>
        private WindConduit _conduit { get; set; }


        // Dynamics
        [Persistable]
        [LogUsage("Wind_AMRLevelCount")]
        public NumericalBinding AMRLevelCount { get; private set; } = new NumericalBinding {
            Name = "Steps",
            MinValue = 2,
            MaxValue = 4,
            CurrentValue = 3,
            Increment = 1,
            Unit = Unit.None
        };
        /// <summary>
        /// Lock objects, each named for the state it guards: resolution rebuilds, the solver
        /// reference, and the GPU-limit warning key below; CurrentIteration takes _solverLock
        /// before it reads _solver.
        /// </summary>
        private readonly object _resolutionRebuildLock = new object();
        private readonly object _solverLock = new object();
        private readonly object _windDomainGpuLimitWarningLock = new object();
        private string _lastWindDomainGpuLimitWarningKey = string.Empty;
        /// <summary>
        /// Starts at construction time in UTC rather than DateTime.MinValue, so any span measured
        /// from it before the first update is no longer than the manager's age.
        /// </summary>
        private DateTime _lastMetricTime = DateTime.UtcNow;

        // Inlets
        private readonly object _inletParamLock = new object();

        // Map colors
        private readonly object _gradientSampleCacheLock = new object();
        /// <summary>
        /// Sampled colours per gradient, with _gradientSampleCacheLock declared beside it; the
        /// dictionary uses GradientBinding's own equality, so whether two gradients share an entry
        /// depends on that type.
        /// </summary>
        private readonly Dictionary<GradientBinding, Color[]> _gradientSampleCache = new();
        /// <summary>
        /// A HashSet ignores repeated adds, so each gradient appears in it at most once.
        /// </summary>
        private readonly HashSet<GradientBinding> _gradientSampleSubscribed = new();

        // Maps
        private DateTime _recordingStartTimeUtc = DateTime.MinValue;
        /// <summary>
        /// Both iteration markers start at ulong.MaxValue instead of 0, so a stored 0 can still
        /// mean a real iteration 0.
        /// </summary>
        private ulong _recordingStartIteration = ulong.MaxValue;
        private ulong _lastCapturedIteration = ulong.MaxValue;
        /// <summary>
        /// Start as identity and 1.0, meaning no move and no scaling until they are set.
        /// </summary>
        private Transform _currentSimulationTransform = Transform.Identity;
        private double _currentScale = 1.0;
        private string _statsFieldVariantKey = string.Empty;
        /// <summary>
        /// Starts at -1, which differs from every non-negative refinement level.
        /// </summary>
        private int _surfaceProbeMaskRefinementLevel = -1;
        /// <summary>
        /// Transforms keyed by object id; the committed set below is a separate collection, so an
        /// id can have a transform here without being committed, or the reverse.
        /// </summary>
        private readonly Dictionary<Guid, Transform> _dynamicAnalysisMeshTransforms = new();
        private readonly HashSet<Guid> _committedDynamicAnalysisTransformIds = new();
        private readonly List<WindAnalysisSurfaceState> _analysisSurfaceStates = new();
        /// <summary>
        /// Runtime analysis meshes keyed by id; the selected ids are held in a separate set, and
        /// nothing in the types ties the two together.
        /// </summary>
        private readonly Dictionary<Guid, RuntimeAnalysisMeshState> _runtimeAnalysisMeshes = new();
        private readonly HashSet<Guid> _selectedRuntimeAnalysisMeshIds = new();
        /// <summary>
        /// The domain analysis mesh starts visible.
        /// </summary>
        private bool _runtimeDomainAnalysisMeshVisible = true;

        /// <summary>
        /// A list keeps emitter order and allows repeats, while the rectangle dictionary below
        /// holds at most one rectangle per id.
        /// </summary>
        private readonly List<Guid> _emitterIds = new();
        private readonly Dictionary<Guid, Rectangle3d> _emitterRects = new();
        /// <summary>
        /// Public mutable field rather than a property; Rectangle3d.Unset is not a valid rectangle,
        /// so IsValid stays false until a real one is assigned.
        /// </summary>
        public Rectangle3d EmitterRect = Rectangle3d.Unset;
        /// <summary>
        /// NaN is unequal to every double, itself included, so an equality test against it fails
        /// until an actual angle has been stored.
        /// </summary>
        private double _appliedEmitterRotationDegrees = double.NaN;
        private readonly List<EmitterGrid> _emitters = new();
        /// <summary>
        /// Both ids start at Guid.Empty; ActiveEmitter searches _emitters for _activeEmitterId, so
        /// it yields null unless some emitter carries that id.
        /// </summary>
        private Guid _activeEmitterId = Guid.Empty;
        private Guid _selectedEmitterId = Guid.Empty;
        /// <summary>
        /// One tuple per emitter grid: the grid id and the first and last particle index it owns.
        /// </summary>
        private readonly List<(Guid GridId, int FirstParticleIndex, int LastParticleIndex)> _emitterParticleRanges = new();
        /// <summary>
        /// volatile makes a newly assigned set visible to readers on other threads; it covers the
        /// reference only, not changes made inside the set.
        /// </summary>
        private volatile HashSet<Guid> _voxelizedContextIds = new();
        private readonly HashSet<Guid> _dynamicAnalysisIdsThisFrame = new();
        /// <summary>
        /// One probe computer for the domain plus one per surface id in
        /// _surfaceRadianceProbeComputers, with a lock object declared beside them.
        /// </summary>
        private readonly RadianceProbeComputer _radianceProbeComputer = new();
        private readonly object _radianceProbeLock = new object();
        private readonly Dictionary<Guid, RadianceProbeComputer> _surfaceRadianceProbeComputers = new();

        // Recording
        private readonly List<WindFrameSnapshot> _recordedFrames = new();
        /// <summary>
        /// These frame indices start at -1, which is below any list or timeline index.
        /// </summary>
        private int _lastDisplayedFrameIndex = -1;
        private long _displayedTimelineFrameIndex = -1;
        private long _lastManagedPresentationTimelineFrameIndex = -1;
        private long _recordedAverageAccumulatedTimelineFrameIndex = -1;
        /// <summary>
        /// Width and height start at -1, so they equal no real raster size until a first average is
        /// sized.
        /// </summary>
        private int _recordedAverageWidth = -1;
        private int _recordedAverageHeight = -1;
        /// <summary>
        /// Starting trail length of 100 and particle count of 10,000.
        /// </summary>
        private int _activeTrailLength = 100;
        private int _activeParticleCount = 10000;

        // --- Bindings (Visibles in Panel) ---

        [Persistable]
        [LogUsage("Wind_Toggle")]
        public BooleanBinding Toggle { get; private set; } = new() {
            Active = false
        };

        /// <summary>
        /// Off by default, like most toggles here; SurfaceFlowlines and IsLive start on.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_StreamlinesMode")]
        public BooleanBinding StreamlinesMode { get; private set; } = new() {
            Active = false
        };

        [Persistable]
        [LogUsage("Wind_AverageResults")]
        public BooleanBinding AverageResults { get; private set; } = new() {
            Active = false
        };

        [Persistable]
        [LogUsage("Wind_SurfaceFlowlines")]
        public BooleanBinding SurfaceFlowlines { get; private set; } = new() {
            Active = true
        };

        /// <summary>
        /// Percent from 1 to 100, default 50; SurfaceFlowlineSpeedPercentMax is also 100, so the
        /// default is 50 / 100 = 0.5 of the top speed.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_SurfaceFlowlineSpeed")]
        public NumericalBinding SurfaceFlowlineSpeed { get; private set; } = new() {
            Name = Strings.Velocity_Label,
            MinValue = 1,
            MaxValue = 100,
            CurrentValue = 50,
            Increment = 1,
            Unit = Unit.Percent
        };

        /// <summary>
        /// 1 to 25 m in steps of 0.1 gives (25 − 1) / 0.1 + 1 = 241 settable lengths.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_SurfaceFlowlineLength")]
        public NumericalBinding SurfaceFlowlineLength { get; private set; } = new() {
            Name = Strings.Length_Label,
            MinValue = 1,
            MaxValue = 25,
            CurrentValue = 10,
            Increment = 0.1,
            Unit = Unit.Meter
        };

        /// <summary>
        /// No unit; 0.5 to 3.0 in steps of 0.25 gives 11 values.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_SurfaceFlowlineThickness")]
        public NumericalBinding SurfaceFlowlineThickness { get; private set; } = new() {
            Name = Strings.Thickness_Label,
            MinValue = 0.5,
            MaxValue = 3.0,
            CurrentValue = 1.5,
            Increment = 0.25
        };

        /// <summary>
        /// 1,000 to 20,000 in steps of 100 gives 191 possible counts.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_SurfaceFlowlineCount")]
        public NumericalBinding SurfaceFlowlineCount { get; private set; } = new() {
            Name = Strings.Count_Label,
            MinValue = 1000,
            MaxValue = 20000,
            CurrentValue = 5000,
            Increment = 100
        };

        /// <summary>
        /// Off by default; AMRLevelCount above holds its step count, 2 to 4 with 3 as default.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_AMRMode")]
        public BooleanBinding AMRMode { get; private set; } = new() {
            Active = false
        };

        [Persistable]
        [LogUsage("Wind_ShowVoxels")]
        public BooleanBinding ShowVoxels { get; private set; } = new() {
            Active = false
        };

        /// <summary>
        /// Solid-voxel display is a separate switch from ShowVoxels, and both start off.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_ShowSolidVoxels")]
        public BooleanBinding ShowSolidVoxels { get; private set; } = new() {
            Active = false
        };

        // Wind Comfort Setting
        [Persistable]
        [LogUsage("Wind_WindComfortMode")]
        public BooleanBinding WindComfortMode { get; private set; } = new() {
            Active = false
        };

        /// <summary>
        /// Season mode starts off.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_WindComfortSeasonMode")]
        public BooleanBinding WindComfortSeasonMode { get; private set; } = new() {
            Active = false
        };

        /// <summary>
        /// Steps of 4 from 4 to 36 allow nine counts: 4, 8, 12 and so on up to 36.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_WindComfortDirections")]
        public NumericalBinding WindComfortDirections { get; private set; } = new() {
            Name = "Directions",
            MinValue = 4,
            MaxValue = 36,
            CurrentValue = 4,
            Increment = 4,
            Unit = Unit.None
        };

        /// <summary>
        /// Warmup of 1 to 10 hours, default 4; with the averaging default of 10 hours below, the
        /// two defaults add up to 14 hours.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_WindComfortWarmup")]
        public NumericalBinding WindComfortWarmup { get; private set; } = new() {
            Name = "Warmup",
            MinValue = 1,
            MaxValue = 10,
            CurrentValue = 4,
            Increment = 1,
            Unit = Unit.Hour
        };

        /// <summary>
        /// Averaging window of 5 to 20 hours, default 10.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_WindComfortAveraging")]
        public NumericalBinding WindComfortAveraging { get; private set; } = new() {
            Name = "Averaging",
            MinValue = 5,
            MaxValue = 20,
            CurrentValue = 10,
            Increment = 1,
            Unit = Unit.Hour
        };

        /// <summary>
        /// The default period runs from month 6 day 21 to month 9 day 22; in a 365-day year that is
        /// day 172 (151 + 21) to day 265 (243 + 22), 94 days inclusive.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_StartMonth")]
        public NumericalBinding StartMonth { get; private set; } = new() {
            Name = Strings.Month_Label,
            MinValue = 1,
            MaxValue = 12,
            CurrentValue = 6,
            Increment = 1
        };

        [Persistable]
        [LogUsage("Wind_StartDay")]
        public NumericalBinding StartDay { get; private set; } = new() {
            Name = Strings.Day_Label,
            MinValue = 1,
            MaxValue = 31,
            CurrentValue = 21,
            Increment = 1
        };

        /// <summary>
        /// Hour of day, 0 to 23, default 11.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_WindHour")]
        public NumericalBinding WindHour { get; private set; } = new() {
            Name = Strings.Hour_Label,
            MinValue = 0,
            MaxValue = 23,
            CurrentValue = 11,
            Increment = 1
        };

        [Persistable]
        [LogUsage("Wind_EndMonth")]
        public NumericalBinding EndMonth { get; private set; } = new() {
            Name = Strings.Month_Label,
            MinValue = 1,
            MaxValue = 12,
            CurrentValue = 9,
            Increment = 1
        };

        [Persistable]
        [LogUsage("Wind_EndDay")]
        public NumericalBinding EndDay { get; private set; } = new() {
            Name = Strings.Day_Label,
            MinValue = 1,
            MaxValue = 31,
            CurrentValue = 22,
            Increment = 1
        };

        /// <summary>
        /// Three choices, 0, 1 and 2; _previousComfortStandardIndex keeps an earlier choice, and
        /// there are three per-standard comfort gradients below.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_ComfortStandardToggle")]
        public NumericalBinding ComfortStandardToggle { get; private set; } = new()
        {
            Name = "Comfort Standard",
            MinValue = 0,
            MaxValue = 2,
            CurrentValue = 0,
            Increment = 1,
            Unit = Unit.None
        };

        /// <summary>
        /// Created without setting Active, so it keeps BooleanBinding's own default;
        /// IsNenSafetyDisplay needs both this and the NEN 8100 standard.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_NenSafetyMode")]
        public BooleanBinding NenSafetyMode { get; private set; } = new();

        /// <summary>
        /// Public gradient, initialised from the same factory as ComfortGradientLawson through a
        /// separate call.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_ComfortGradient")]
        public GradientBinding ComfortGradient { get; private set; } = GradientDefaults.CreateWindComfortLawson();

        /// <summary>
        /// Private but marked Persistable like the public settings, with no LogUsage attribute.
        /// </summary>
        [Persistable] private GradientBinding ComfortGradientLawson { get; set; } =
            GradientDefaults.CreateWindComfortLawson();

        [Persistable] private GradientBinding ComfortGradientLddc { get; set; } =
            GradientDefaults.CreateWindComfortLddc();

        /// <summary>
        /// NEN has two gradients, this comfort one and SafetyGradientNen.
        /// </summary>
        [Persistable] private GradientBinding ComfortGradientNen { get; set; } =
            GradientDefaults.CreateWindComfortNen();

        [Persistable] private GradientBinding SafetyGradientNen { get; set; } =
            GradientDefaults.CreateWindSafetyNen();

        // --- End Wind Comfort ---

        [Persistable]
        [LogUsage("Wind_Resolution")]
        public NumericalBinding Resolution { get; private set; } = new() {
            Name = Strings.Resolution_Label,
            MinValue = 0.01,
            MaxValue = 5.0,
            CurrentValue = 1.0,
            Increment = 0.1,
            Unit = Unit.Meter
        };

        /// <summary>
        /// 0 and 360 degrees are both allowed and give the same orientation.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_AnalysisMeshRotation")]
        public NumericalBinding AnalysisMeshRotation { get; private set; } = new() {
            Name = Strings.Rotation_Label,
            MinValue = 0,
            MaxValue = 360,
            CurrentValue = 0.0,
            Increment = 1,
            Unit = Unit.Degree
        };

        /// <summary>
        /// 0.5 to 20 m/s in steps of 0.5 gives 40 settable speeds, default 5.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_InletVelocity")]
        public NumericalBinding InletVelocity { get; private set; } = new() {
            Name = "Inlet Velocity",
            MinValue = 0.5,
            MaxValue = 20.0,
            CurrentValue = 5.0,
            Increment = 0.5,
            Unit = Unit.MeterPerSecond
        };

        [Persistable]
        [LogUsage("Wind_StreamlinesThickness")]
        public NumericalBinding StreamlinesThickness { get; private set; } = new() {
            Name = Strings.Thickness_Label,
            MinValue = 0.5,
            MaxValue = 5.0,
            CurrentValue = 2.5,
            Increment = 0.1
        };

        /// <summary>
        /// One to eight, default 3.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_StreamlinesCount")]
        public NumericalBinding StreamlinesCount { get; private set; } = new() {
            Name = Strings.Count_Label,
            MinValue = 1,
            MaxValue = 8,
            CurrentValue = 3,
            Increment = 1
        };

        /// <summary>
        /// 1 to 200 m in whole metres, default 50.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_StreamlinesLength")]
        public NumericalBinding StreamlinesLength { get; private set; } = new() {
            Name = Strings.Length_Label,
            MinValue = 1,
            MaxValue = 200,
            CurrentValue = 50,
            Increment = 1,
            Unit = Unit.Meter
        };

        /// <summary>
        /// Range 1 to 30, default 24; OFFLINE_PLAYBACK_FRAME_RATE is a separate constant that does
        /// not read this binding.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_FramesPerSecond")]
        public NumericalBinding FramesPerSecond { get; private set; } = new() {
            Name = Strings.FPS_Label,
            MinValue = 1,
            MaxValue = 30,
            CurrentValue = 24,
            Increment = 1,
            Unit = Unit.None
        };

        /// <summary>
        /// Percent from 0 to 100, default 25.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_Smoothing")]
        public NumericalBinding Smoothing { get; private set; } = new() {
            Name = Strings.Smoothing_Label,
            MinValue = 0,
            MaxValue = 100,
            CurrentValue = 25,
            Increment = 1,
            Unit = Unit.Percent
        };

        // --- Map Colors ---
        [Persistable]
        [LogUsage("Wind_Gradient")]
        public GradientBinding Gradient { get; private set; } = GradientDefaults.CreateWindVelocity();

        /// <summary>
        /// The defaults 0 and 15 m/s equal the range the constructor gives Gradient.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_MinVelocity")]
        public NumericalBinding MinVelocity { get; private set; } = new() {
            Name = Strings.MinVelocity_Label,
            MinValue = 0,
            MaxValue = 10.0,
            CurrentValue = 0,
            Increment = 0.1,
            Unit = Unit.MeterPerSecond
        };

        /// <summary>
        /// Allowed from 0 to 15 m/s, default 15.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_MaxVelocity")]
        public NumericalBinding MaxVelocity { get; private set; } = new() {
            Name = Strings.MaxVelocity_Label,
            MinValue = 0,
            MaxValue = 15.0,
            CurrentValue = 15.0,
            Increment = 0.1,
            Unit = Unit.MeterPerSecond
        };

        // --- Speedup ---
        [Persistable]
        [LogUsage("Wind_SpeedupMode")]
        public BooleanBinding SpeedupMode { get; private set; } = new() { Active = false };

        /// <summary>
        /// Unitless ratios; the defaults 0 and 2 equal the range the constructor gives
        /// SpeedupGradient.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_MinSpeedup")]
        public NumericalBinding MinSpeedup { get; private set; } = new() {
            Name = "Min Speedup",
            MinValue = 0,
            MaxValue = 3.0,
            CurrentValue = 0,
            Increment = 0.1,
            Unit = Unit.None
        };

        [Persistable]
        [LogUsage("Wind_MaxSpeedup")]
        public NumericalBinding MaxSpeedup { get; private set; } = new() {
            Name = "Max Speedup",
            MinValue = 0,
            MaxValue = 5.0,
            CurrentValue = 2.0,
            Increment = 0.1,
            Unit = Unit.None
        };

        /// <summary>
        /// Separate gradient for speedup, with its range set in the constructor.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_SpeedupGradient")]
        public GradientBinding SpeedupGradient { get; private set; } = GradientDefaults.CreateWindSpeedup();


        // UTCI
        [Persistable]
        [LogUsage("Wind_UtciMode")]
        public BooleanBinding UtciMode { get; private set; } = new() { Active = false };

        /// <summary>
        /// Air temperature from −40 to 60; the constructor sets UtciGradient to −40 to 55.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_UtciAirTemp")]
        public NumericalBinding UtciAirTemp { get; private set; } = new() {
            Name = "Air Temp", MinValue = -40, MaxValue = 60, CurrentValue = 20, Increment = 1, Unit = Unit.Degree
        };

        /// <summary>
        /// Percent from 0 to 100, default 50.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_UtciRelativeHumidity")]
        public NumericalBinding UtciRelativeHumidity { get; private set; } = new() {
            Name = "Humidity", MinValue = 0, MaxValue = 100, CurrentValue = 50, Increment = 1, Unit = Unit.Percent
        };

        /// <summary>
        /// 0 to 1,200 in steps of 10, default 500, with Unit.None.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_UtciDNI")]
        public NumericalBinding UtciDNI { get; private set; } = new() {
            Name = "DNI", MinValue = 0, MaxValue = 1200, CurrentValue = 500, Increment = 10, Unit = Unit.None
        };

        /// <summary>
        /// 0 to 600 in steps of 10, default 100.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_UtciDHI")]
        public NumericalBinding UtciDHI { get; private set; } = new() {
            Name = "DHI", MinValue = 0, MaxValue = 600, CurrentValue = 100, Increment = 10, Unit = Unit.None
        };

        /// <summary>
        /// Four values, 0 to 3, default 0.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_SkyCondition")]
        public NumericalBinding SkyCondition { get; private set; } = new() {
            Name = "Sky", MinValue = 0, MaxValue = 3, CurrentValue = 0, Increment = 1
        };

        /// <summary>
        /// Date and hour for the UTCI inputs default to month 6, day 21, hour 12.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_UtciMonth")]
        public NumericalBinding UtciMonth { get; private set; } = new() {
            Name = Strings.Month_Label, MinValue = 1, MaxValue = 12, CurrentValue = 6, Increment = 1
        };

        [Persistable]
        [LogUsage("Wind_UtciDay")]
        public NumericalBinding UtciDay { get; private set; } = new() {
            Name = Strings.Day_Label, MinValue = 1, MaxValue = 31, CurrentValue = 21, Increment = 1
        };

        [Persistable]
        [LogUsage("Wind_UtciHour")]
        public NumericalBinding UtciHour { get; private set; } = new() {
            Name = Strings.Hour_Label, MinValue = 0, MaxValue = 23, CurrentValue = 12, Increment = 1
        };

        /// <summary>
        /// Enabled is true when this or Toggle is active, so the microclimate switch alone enables
        /// the manager.
        /// </summary>
        [Persistable]
        [LogUsage("Microclimate_Toggle")]
        public BooleanBinding MicroclimateToggle { get; private set; } = new() { Active = false };

        [Persistable]
        [LogUsage("Microclimate_Gradient")]
        public GradientBinding UtciGradient { get; private set; } = GradientDefaults.CreateMicroclimateUtci();

        /// <summary>
        /// Overlay starts off; its colour below has alpha 180 of 255, about 71 percent opacity.
        /// </summary>
        [Persistable]
        [LogUsage("Microclimate_ShadowOverlay")]
        public BooleanBinding MicroclimateShadowOverlay { get; private set; } = new() { Active = false };

        [Persistable]
        [LogUsage("Microclimate_ShadowOverlayColor")]
        public ColorBinding MicroclimateShadowOverlayColor { get; private set; } = new(Color.FromArgb(180, 65, 65, 70));

        /// <summary>
        /// Get-only and not Persistable, like the runtime bindings that follow.
        /// </summary>
        public BooleanBinding MicroclimateFeature { get; } = new();


        /// <summary>
        /// These runtime bindings have only getters, so each instance stays fixed and only its
        /// values change.
        /// </summary>
        public BooleanBinding IsRecordingMode { get; } = new() { Active = false };

        public BooleanBinding IsSimulationRunning { get; } = new() { Active = false };
        public BooleanBinding IsPaused { get; } = new() { Active = false };

        /// <summary>
        /// LiveMetricLabel and LiveMetricUnit read this binding, giving "Iterations/s" and
        /// Unit.None.
        /// </summary>
        public NumericalBinding LiveMetric { get; } = new() {
            Name = "Iterations/s", MinValue = 0, MaxValue = 100000, CurrentValue = 0, Unit = Unit.None
        };

        /// <summary>
        /// MaxValue starts at 0, so the timeline's range is just the single value 0 until the
        /// maximum is raised.
        /// </summary>
        public NumericalBinding TimelinePosition { get; } = new() {
            Name = "Time", MinValue = 0, MaxValue = 0, CurrentValue = 0, Increment = 1, Unit = Unit.None
        };

        /// <summary>
        /// Starts on, so the timeline begins in live mode.
        /// </summary>
        public BooleanBinding IsLive { get; } = new() { Active = true };

        /// <summary>
        /// Duration also starts with a range of just 0.
        /// </summary>
        public NumericalBinding SimulationDuration { get; } = new() {
            Name = "Duration", MinValue = 0, MaxValue = 0, CurrentValue = 0, Increment = 1, Unit = Unit.None
        };

        /// <summary>
        /// MaxValue is positive infinity, so these two have no upper bound.
        /// </summary>
        public NumericalBinding PlaybackDuration { get; } = new() {
            Name = "Playback", MinValue = 0, MaxValue = double.PositiveInfinity, CurrentValue = 0, Increment = 1, Unit = Unit.None
        };

        public NumericalBinding RunElapsedTime { get; } = new() {
            Name = "Elapsed", MinValue = 0, MaxValue = double.PositiveInfinity, CurrentValue = 0, Increment = 1, Unit = Unit.None
        };

        /// <summary>
        /// BindingList raises ListChanged when entries are added, removed or replaced.
        /// </summary>
        public BindingList<SimulationRecordingEntry> Recordings { get; } = new();

        // Emitter Section
        public NumericalBinding EmitterObjectCount { get; } = new() {
            CurrentValue = 0,
            MinValue = 0,
            MaxValue = 100000
        };

        /// <summary>
        /// Width and height are percentages from 0 to 100, both defaulting to 22.5.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_EmitterGridWidth")]
        public NumericalBinding EmitterGridWidth { get; private set; } = new() {
            Name = "Width",
            MinValue = 0,
            MaxValue = 100,
            CurrentValue = 22.5,
            Increment = 1,
            Unit = Unit.Percent
        };

        [Persistable]
        [LogUsage("Wind_EmitterGridHeight")]
        public NumericalBinding EmitterGridHeight { get; private set; } = new() {
            Name = "Height",
            MinValue = 0,
            MaxValue = 100,
            CurrentValue = 22.5,
            Increment = 1,
            Unit = Unit.Percent
        };

        /// <summary>
        /// 0.1 to 1.0 m in steps of 0.01 gives 91 spacings, default 0.5.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_EmitterGridSpacing")]
        public NumericalBinding EmitterGridSpacing { get; private set; } = new() {
            Name = "Spacing",
            MinValue = 0.1,
            MaxValue = 1.0,
            CurrentValue = 0.5,
            Increment = 0.01,
            Unit = Unit.Meter
        };


        // Analysis Mesh Section
        public NumericalBinding DomainObjectCount { get; } = new() {
            CurrentValue = 0,
            MinValue = 0,
            MaxValue = 1
        };
        public StringBinding DomainLabel { get; } = new();

        /// <summary>
        /// The statistics section starts collapsed.
        /// </summary>
        [Persistable]
        [LogUsage("Wind_StatisticsExpanded")]
        public BooleanBinding StatisticsExpanded { get; private set; } = new() { Active = false };
        private readonly object _simulationLifecycleLock = new object();
        /// <summary>
        /// Stop stage, last stop error and start outcome are kept as text, starting as "idle", an
        /// empty string and "not-requested"; _stopTimings collects text entries.
        /// </summary>
        private string _stopStage = "idle";
        private string _stopError = string.Empty;
        private string _lastStartOutcome = "not-requested";
        private readonly List<string> _stopTimings = new();

        // Solver and run state
        private syrarix.Core.Geometry.LBMManager _solver;
        /// <summary>
        /// volatile makes each read see the latest write from any thread, but a read followed by a
        /// write is still not one atomic step.
        /// </summary>
        private volatile bool _isRunning;
        private volatile bool _isDisposed;
        private int _simulationTickActive;
        /// <summary>
        /// Grid size starts at 0 by 0.
        /// </summary>
        private int _gridWidth;
        private int _gridHeight;
        private float[] _colorTableFlat;
        /// <summary>
        /// Inverse transforms start as identity, so applying them before they are set leaves
        /// geometry where it is.
        /// </summary>
        private Transform _inverseTranslationXform = Transform.Identity;
        private Transform _inverseRotationXform = Transform.Identity;
        private ulong _lastIterationCount;
        private long _lastLivePresentationTicks;
        /// <summary>
        /// Starts at 0.0, below the 0.01 m minimum of Resolution.
        /// </summary>
        private double _lastAcceptedWindResolutionMeters;
        private bool _restoringResolutionAfterGpuLimit;

        // Stop and start lifecycle, guarded by _simulationLifecycleLock
        private int _stopInProgress;
        private int _stopGeneration;
        private int _pendingSimulationStart;
        /// <summary>
        /// Stop start and stage times held as long tick counts.
        /// </summary>
        private long _stopStartedTicks;
        private long _stopStageTicks;
        private double _lastStopElapsedMs;
        /// <summary>
        /// Its Task completes once a result is set; TrySetResult returns false on a second attempt,
        /// while SetResult throws.
        /// </summary>
        private TaskCompletionSource<bool> _simulationStopCompletion;

        // Probes on the analysis surfaces
        private float[] _probePositionsWorld;
        /// <summary>
        /// Probe data kept in flat arrays: positions and areas as floats, masks as bools, domain
        /// status as bytes.
        /// </summary>
        private float[] _probeAreaSqM;
        private bool[] _surfaceRasterProbeMask;
        private bool[] _surfaceProbeMask;
        private byte[] _probeDomainStatusBuffer;
        private float[] _previewPositions;
        private int[] _previewSurfaceIds;
        private float[] _statsFieldBuffer;
        private bool _surfaceFlowlinesActive;

        // Dynamic (dragged) analysis meshes
        private bool _dynamicAnalysisFrameDirty;
        /// <summary>
        /// Timestamps as long ticks, plus the cost of the last preview in milliseconds.
        /// </summary>
        private long _lastAnalysisObjectsChangedTicks;
        private long _lastDynamicAnalysisPreviewTicks;
        private long _lastDynamicPreviewEndTicks;
        private double _lastDynamicPreviewCostMs;
        /// <summary>
        /// Static, so one flag is shared by every WindManager instance in the process.
        /// </summary>
        private static bool _nativeGumballRefreshScheduled;
        /// <summary>
        /// Pending meshes kept as JSON text; Newtonsoft.Json is imported for that format.
        /// </summary>
        private string _pendingRuntimeAnalysisMeshesJson;

        // Emitters
        private double _emitterGridAlong;
        private double _emitterGridLateral;
        private double _emitterGridHeight;
        /// <summary>
        /// These flags start false.
        /// </summary>
        private bool _emitterGridInitialized;
        private bool _emittersDefaulted;
        private bool _suppressEmitterGridChange;
        private bool _isApplyingAutomaticEmitterEdit;

        // Recording and playback
        private bool _recordingCaptureEnabled;
        private bool _recordingEntryCreatedForCurrentRun;
        private SimulationRecordingEntry _activeRecordingEntry;
        /// <summary>
        /// Keeping the delegate allows a later -= with the same instance to detach it.
        /// </summary>
        private PropertyChangedEventHandler _activeRecordingPositionChanged;
        private SimulationRecordingFiles.WindSurfaceRecording _activePersistedWindRecording;
        private WindFrameSnapshot _displayedFrame;
        /// <summary>
        /// Running byte total of recorded frames, next to the 512 MiB cap defined below.
        /// </summary>
        private long _recordedFrameMemoryBytes;
        private long _nextRecordingSampleFrameIndex;
        private double _recordingSecondsPerIteration;
        private string _recordingSpillDirectory;
        private string _recordingSpillDataPath;
        private bool _deferInteropTextureResume;
        private bool _isScrubbing;
        private bool _isLiveFollowing;
        private bool _suppressPlaybackBindingHandlers;
        /// <summary>
        /// Average kept as a float accumulator, the resulting values and a long total weight.
        /// </summary>
        private float[] _recordedAverageAccumulator;
        private float[] _recordedAverageValues;
        private long _recordedAverageTotalWeight;
        /// <summary>
        /// The average starts as a velocity field.
        /// </summary>
        private RecordedFieldKind _recordedAverageKind = RecordedFieldKind.Velocity;
        private WindFrameSnapshot _lastManagedPresentationFrame;
        private int _lastManagedPresentationStateHash;
        /// <summary>
        /// Last presented pixels and a hash of the state they were made from.
        /// </summary>
        private byte[] _lastManagedPresentationPixels;

        // Wind comfort study
        private bool _windComfortStartPending;
        private bool _windComfortCompletionHandled;
        private bool _suppressWindComfortPeriodChange;
        private bool _changingComfortDisplay;
        private int _previousComfortStandardIndex;
        /// <summary>
        /// Jagged array: one float array per entry.
        /// </summary>
        private float[][] _cachedSpeedRatios;
        /// <summary>
        /// Three cached assessments and four value arrays; NEN has both comfort and safety values.
        /// </summary>
        private WindComfortAssessment _cachedLawson2001Assessment;
        private WindComfortAssessment _cachedLawsonLddcAssessment;
        private WindComfortAssessment _cachedNenAssessment;
        private float[] _cachedLawson2001Values;
        private float[] _cachedLawsonLddcValues;
        private float[] _cachedNenValues;
        private float[] _cachedNenSafetyValues;

        // Microclimate (UTCI) inputs
        private int _utciModeUpdateVersion;
        private int _radianceGeneration;
        private bool _opticalPropertiesRefreshPending;
        /// <summary>
        /// Sun vector and combined per-point arrays for the microclimate inputs.
        /// </summary>
        private syrarix.Core.Geometry.Vector3f _currentSunVector;
        private float[] _displayShadowFactors;
        private float[] _currentCombinedSvf;
        private float[] _currentCombinedSunlitFractions;
        private float[] _currentCombinedShadedFractions;
        private float[] _currentCombinedAlbedos;
        private float[] _currentCombinedEvaporativeFractions;
        private float[] _currentCombinedDirFactors;

        // Debounced edits
        private Timer _inletParamTimer;
        private bool _inletParamPending;
        private bool _inletParamDirectionChanged;
        private int _inletParamVersion;
        private Timer _resolutionRebuildTimer;
        private bool _resolutionRebuildPending;
        private int _resolutionRebuildVersion;
        private bool _resolutionEditActive;
        private bool _resolutionEditPending;
        /// <summary>
        /// Five UI debouncers, one each for statistics refresh, streamline count, surface-flow
        /// count, comfort directions and comfort period.
        /// </summary>
        private UiDebouncer _statsRefreshDebounce;
        private UiDebouncer _streamlineCountDebounce;
        private UiDebouncer _surfaceFlowCountDebounce;
        private UiDebouncer _comfortDirectionsDebounce;
        private UiDebouncer _comfortPeriodDebounce;

        // Colour table entries sent to the solver and the conduit (the GPU kernels' table size).
        private const int COLOR_TABLE_SIZE = 64;
        // Recorded playback runs at 24 frames per second.
        private const int OFFLINE_PLAYBACK_FRAME_RATE = 24;
        private const double OFFLINE_PLAYBACK_FRAMES_PER_SECOND = OFFLINE_PLAYBACK_FRAME_RATE;
        /// <summary>
        /// 1 / 24 ≈ 0.0417 seconds per recorded frame.
        /// </summary>
        private const double OFFLINE_PLAYBACK_FRAME_SECONDS = 1.0 / OFFLINE_PLAYBACK_FRAMES_PER_SECOND;
        /// <summary>
        /// 512 × 1024 × 1024 = 536,870,912 bytes, computed in long arithmetic because of the L
        /// suffixes.
        /// </summary>
        private const long MAX_RECORDED_FRAME_MEMORY_BYTES = 512L * 1024L * 1024L;
        // Bytes of GPU memory per lattice cell (two sets of distributions plus flags and fields).
        private const long LBM_BYTES_PER_CELL = 64L;
        /// <summary>
        /// 0.1 is a tenth of the total.
        /// </summary>
        private const double LBM_GPU_HEADROOM_TOTAL_FRACTION = 0.1;
        /// <summary>
        /// Inlet edits wait 250 ms, comfort restarts 500 ms.
        /// </summary>
        private const int INLET_PARAM_DEBOUNCE_MS = 250;
        private const int COMFORT_RESTART_DEBOUNCE_MS = 500;
        /// <summary>
        /// Ten buckets for continuous statistics.
        /// </summary>
        private const int CONTINUOUS_STATS_BUCKET_COUNT = 10;
        // Pinned streamline seeds never expire.
        private const float PERMANENT_LIFESPAN = float.MaxValue;
        /// <summary>
        /// 256 nodes at most per streamline.
        /// </summary>
        private const int StreamlinesMaxNodes = 256;
        /// <summary>
        /// At 24 frames per second, 120 frames span 5 seconds.
        /// </summary>
        private const float SurfaceFlowlineLifespanFrames = 120f;
        // Speeds and shares are given in percent, up to 100.
        private const double SurfaceFlowlineSpeedPercentMax = 100.0;
        /// <summary>
        /// Small float offsets, 0.001 and 0.0001.
        /// </summary>
        private const float SurfaceSunOcclusionStep = 1e-3f;
        private const float WindUvRasterHitMargin = 1e-4f;
        /// <summary>
        /// 4,096 is 64 × 64.
        /// </summary>
        private const int EmitterMaxTotalDots = 4096;
        // Pedestrian level: the automatic analysis surface sits 1.5 m above the terrain.
        private const double DomainAnalysisMeshOffsetMeters = 1.5;
        /// <summary>
        /// 1.0e7 is ten million model units.
        /// </summary>
        private const double MaxReasonableGeneratedMeshCoordinate = 1.0e7;
        /// <summary>
        /// 0.01 is one percent.
        /// </summary>
        private const double UtciRangeTrimFraction = 0.01;
        // The weather year of the comfort period (not a leap year, like the hourly data).
        private const int WindComfortDateYear = 2001;
        /// <summary>
        /// Text names for the kinds of runtime analysis mesh.
        /// </summary>
        private const string RuntimeAnalysisMeshKindDomainTerrainOffset = "DomainTerrainOffset";
        private const string RuntimeAnalysisMeshKindHorizontal = "Horizontal";
        private const string RuntimeAnalysisMeshKindVertical = "Vertical";
        private const string RuntimeAnalysisMeshKindCustom = "Custom";
        private const string RuntimeAnalysisMeshKindGrasshopper = "Grasshopper";
        /// <summary>
        /// Key texts for user strings; the solver voxel key has its own value text.
        /// </summary>
        private const string AutomaticEmitterUserStringKey = "SyrarixWindAutomaticEmitter";
        private const string DomainAnalysisMeshUserStringKey = "SyrarixWindDomainAnalysisMesh";
        private const string ImportedTerrainUserStringKey = "SyrarixImportedTerrain";
        private const string SolverVoxelDebugUserStringKey = "SyrarixWindSolverVoxels";
        private const string SolverVoxelDebugUserStringValue = "debug";
        /// <summary>
        /// Statistics variant keys share the "wind:" prefix.
        /// </summary>
        private const string VelocityStatisticsVariantKey = "wind:velocity";
        private const string SpeedupStatisticsVariantKey = "wind:speedup";
        private const string UtciStatisticsVariantKey = "wind:utci";
        /// <summary>
        /// Fixed labels for cells inside geometry and cells left out of analysis.
        /// </summary>
        private const string SolidCellLabel = "Inside geometry";
        private const string ExcludedFromAnalysisLabel = "Excluded from analysis";

        public override FeatureName FeatureName => FeatureName.Wind;

        /// <summary>
        /// True if either toggle is on, so microclimate alone keeps the manager enabled with the
        /// wind toggle off.
        /// </summary>
        public override bool Enabled => Toggle.Active || MicroclimateToggle.Active;

        /// <summary>
        /// Starts as BoundingBox.Empty, which is not a valid box.
        /// </summary>
        public BoundingBox SimulationDomain { get; set; } = BoundingBox.Empty;

        /// <summary>
        /// Null until statistics are first assigned.
        /// </summary>
        public AnalysisStatisticsResult LatestStatistics { get; private set; }
        public event EventHandler<AnalysisStatisticsResult> StatisticsUpdated;
        /// <summary>
        /// No initialiser, so it is null until assigned.
        /// </summary>
        public HashSet<Guid> StatisticsSelection { get; private set; }

        public string LiveMetricLabel => LiveMetric.Name;
        public Unit LiveMetricUnit => LiveMetric.Unit;
        // The timeline runs in simulated seconds.
        public double PlaybackTimeUnitScale => 1.0;
        /// <summary>
        /// Elapsed time shown as minutes and seconds.
        /// </summary>
        public SimulationElapsedTimeFormat ElapsedTimeFormat => SimulationElapsedTimeFormat.MinutesSeconds;

        /// <summary>
        /// Both return the same instances as the microclimate bindings, so a change through either
        /// name changes the one object.
        /// </summary>
        public BooleanBinding ShadowOverlay => MicroclimateShadowOverlay;
        public ColorBinding ShadowOverlayColor => MicroclimateShadowOverlayColor;

        /// <summary>
        /// Linear search on every access; List.Find returns null when no emitter has the active id.
        /// </summary>
        private EmitterGrid ActiveEmitter => _emitters.Find(e => e.Id == _activeEmitterId);

        // The NEN 8100 standard shows either its comfort classes or its safety classes.
        private bool IsNenSafetyDisplay => GetActiveStandard() == ComfortStandard.NEN8100 && NenSafetyMode.Active;

        /// <summary>
        /// False while no solver exists; reads _solver without taking _solverLock.
        /// </summary>
        internal bool IsSolverAtTargetResolution => _solver != null && _solver.IsAtTargetResolution;

        /// <summary>
        /// Returns 0 when there is no solver.
        /// </summary>
        internal ulong CurrentIteration
        {
            get
            {
                // Reads under _solverLock, so it waits for any other holder of that lock.
                lock (_solverLock)
                {
                    return _solver?.GetIteration() ?? 0UL;
                }
            }
        }

        // The study is complete once the solver finished every direction and the assessment of
        // the active standard is in.
        internal bool IsWindComfortStudyComplete => _windComfortCompletionHandled && GetActiveAssessment() != null;

        /// <summary>
        /// Falls back to 0 degrees when the settings, the ProjectNorth binding or either one's
        /// parent is null.
        /// </summary>
        private double ProjectNorthDegrees => SyrarixData.GlobalSettings?.ProjectNorth?.CurrentValue ?? 0;

        /// <summary>
        /// Builds the conduit and timer, sets three gradient ranges, then generates colours from
        /// them.
        /// </summary>
        public WindManager() {
            _conduit = new WindConduit();
            _timer = new System.Timers.Timer();
            // AutoReset true makes Elapsed fire after every interval until the timer is stopped.
            _timer.AutoReset = true;
            _timer.Elapsed += OnSimulationTick;

            // Velocity range: 0-15 m/s
            Gradient.MinValue.CurrentValue = 0;
            // Same 0 to 15 m/s span as the MinVelocity and MaxVelocity defaults.
            Gradient.MaxValue.CurrentValue = 15;

            // UTCI comfort default UTCI range: -40 to 55 deg
            UtciGradient.MinValue.CurrentValue = -40;
            // The upper end, 55, is below UtciAirTemp's maximum of 60.
            UtciGradient.MaxValue.CurrentValue = 55;

            SpeedupGradient.MinValue.CurrentValue = 0;
            // Same span as the MinSpeedup and MaxSpeedup defaults, 0 to 2.
            SpeedupGradient.MaxValue.CurrentValue = 2;

            // Runs after all three ranges are set.
            GenerateColors();
        }
    }
}
