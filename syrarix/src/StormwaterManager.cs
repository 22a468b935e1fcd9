/*
 * Runs a shallow-water stormwater simulation on a grid inside Rhino. It samples the chosen terrain
 * meshes into a height grid, gives that grid (converted to meters) to a native GPU solver, and
 * then steps the solver from a timer. Each step either colours the water surface or advects
 * flowlines for a display conduit. Setting bindings feed rain, depth, velocity and colour values
 * into the solver through change handlers, and _solverLock guards the solver and the grid buffers
 * that the timer thread and the UI thread share. In recording mode the solver keeps depth and
 * momentum snapshots, which the timeline scrubs through. When a recording stops it can be saved as
 * an entry and later reloaded into a fresh solver for playback. Statistics sort per-cell depth
 * (mm) or speed (m/s) into ten legend-aligned buckets, on the device when the solver allows it and
 * otherwise from host copies.
 */
using syrarix.Commands;
using syrarix.Core.Geometry;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Data.Statistics;
using syrarix.Telemetry;
using syrarix.Utils;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace syrarix;

/// <summary>
/// Stormwater/flood simulation analysis manager.
/// Uses shallow water equations to simulate flow across terrain.
/// </summary>
class StormwaterManager : AnalysisManager, IStormwaterManager, IAnalysisStatisticsProvider, IRecordingLibraryCapable
{
    /// <summary>
    /// Native solver for the current run or loaded recording; null when neither exists. It is
    /// created, replaced and disposed only while _solverLock is held, and the handlers check it for
    /// null before use.
    /// </summary>
    private Core.Geometry.StormwaterManager _solver;
    /// <summary>
    /// Serializes the timer tick (thread pool), UI-thread binding handlers, statistics, baking and
    /// cursor lookups. C# locks are re-entrant, so handlers that fire synchronously from inside a
    /// locked section on the same thread can take it again.
    /// </summary>
    private readonly object _solverLock = new object();
    /// <summary>
    /// Holds the stop that is in progress, so that a second QueueModuleStop call returns the same
    /// task instead of starting another teardown. It starts as an already-completed task.
    /// </summary>
    private Task _moduleStopTask = Task.CompletedTask;
    /// <summary>
    /// System.Timers.Timer raises Elapsed on thread-pool threads, so OnSimulationTick never runs on
    /// the UI thread. The interval is 33 ms live, or 1000/24 ≈ 41.7 ms while recording.
    /// </summary>
    private System.Timers.Timer _timer;
    /// <summary>
    /// Volatile because UI handlers write it while timer threads read it, and the tick reads it
    /// once outside the lock before requesting a redraw.
    /// </summary>
    private volatile bool _isRunning;
    /// <summary>
    /// Set to 1 with Interlocked.Exchange on entering a tick and back to 0 in its finally block.
    /// Timer callbacks that overlap a slow tick return at once instead of queuing behind the lock.
    /// </summary>
    private int _simulationTickActive;

    /// <summary>
    /// The one conduit for the manager's lifetime. Runs give it the solver, grid dimensions,
    /// surface data, bounding box and display transform, and it draws either the water mesh or the
    /// flowlines.
    /// </summary>
    private StormwaterConduit _conduit;

    // Grid metadata
    private float _domainOriginX;
    /// <summary>
    /// Grid origin in model units, taken from the minimum X and Y of the sampling bounds. Cell (x,
    /// y) sits at origin + (x, y) × _cellSize, and lookups, baking and the display transform all
    /// rely on this.
    /// </summary>
    private float _domainOriginY;
    /// <summary>
    /// Top of the sampling bounds, passed to TrySampleStormwaterSurface as the height above which
    /// sampling starts.
    /// </summary>
    private float _domainMaxZ;
    /// <summary>
    /// Per-cell elevations in model units, row-major with index y × width + x. Cells without a hit
    /// hold STORMWATER_NATIVE_NO_DATA. The solver receives a separate copy converted to meters.
    /// </summary>
    private float[] _terrain;
    /// <summary>
    /// True where the elevation is usable; null means every cell counts as valid in
    /// IsTerrainCellValid.
    /// </summary>
    private bool[] _terrainMask;
    /// <summary>
    /// True for cells whose sampled hit belongs to a tracked context (building) mesh.
    /// </summary>
    private bool[] _buildingMask;
    /// <summary>
    /// One StormwaterSurfaceType byte per cell. It is sent to the solver, used by statistics and
    /// triangle filtering, and saved with recordings.
    /// </summary>
    private byte[] _surfaceTypes;
    /// <summary>
    /// Grid dimensions in cells. They are 0 after ClearSampledTerrainState, and the guards that
    /// compute width × height use that zero to bail out.
    /// </summary>
    private int _gridWidth;
    private int _gridHeight;
    /// <summary>
    /// Cell edge in model units, computed as Resolution (meters) / meters-per-unit: 1 m in a
    /// millimeter model gives 1000.
    /// </summary>
    private float _cellSize;
    /// <summary>
    /// Same cell edge in meters, as handed to the solver and to vertex generation: 1000 × 0.001 =
    /// 1.
    /// </summary>
    private float _cellSizeMeters;
    /// <summary>
    /// Solver steps launched per timer tick; the solver's Step call takes this as its batch size.
    /// </summary>
    private const int STEPS_PER_TICK = 50;
    /// <summary>
    /// Fill value for cells without valid terrain. It is passed to the heightfield sampler, written
    /// into the meter terrain for invalid cells, and rejected by IsValidTerrainElevation.
    /// </summary>
    private const float STORMWATER_NATIVE_NO_DATA = -9999f;

    // Tick counter for periodic display updates
    private int _tickCount;
    /// <summary>
    /// Wall-clock and simulation time at the last speed sample. The tick publishes speed = Δsim /
    /// Δwall once at least 0.5 s of wall time has passed: 30 s simulated over 0.5 s reads as 60×.
    /// </summary>
    private DateTime _lastMetricTime = DateTime.UtcNow;
    private double _lastMetricSimTime;
    /// <summary>
    /// Throttle state that AnalysisViewportUpdateScheduler updates by reference. It decides which
    /// ticks recolour the surface or move flowlines.
    /// </summary>
    private long _lastLivePresentationTicks;
    /// <summary>
    /// Set when meshes change or move during a run. The next tick clears it and resamples before
    /// taking the lock.
    /// </summary>
    private volatile bool _terrainNeedsUpdate;

    // Timeline / scrub state
    private bool _isScrubbing;
    /// <summary>
    /// Guard set around programmatic TimelinePosition or IsLive writes so their change handlers
    /// ignore them. Without it, snapping the timeline to the latest snapshot would be read as a
    /// user scrub.
    /// </summary>
    private bool _isLiveFollowing;
    /// <summary>
    /// Host depth (meters) and momentum of the frame shown while scrubbing. Statistics, lookup and
    /// baking read these instead of the GPU whenever _isScrubbing is set.
    /// </summary>
    private float[] _scrubDepthBuffer;
    /// <summary>
    /// Copy of the live GPU state saved when scrubbing begins. The tick uploads it before every
    /// step and reads it back afterwards, so the run keeps advancing; returning to live uploads it
    /// one last time and drops it.
    /// </summary>
    private float[] _liveDepthBuffer;
    private float[] _scrubMomentumQx;
    private float[] _scrubMomentumQy;
    private float[] _liveMomentumQx;
    private float[] _liveMomentumQy;
    /// <summary>
    /// Target run length in seconds, set when snapshot recording starts (hours × 3600).
    /// </summary>
    private double _targetDurationSeconds;
    /// <summary>
    /// True while the solver holds a snapshot buffer for this run. The timeline handlers and the
    /// tick use it to decide whether snapshots exist.
    /// </summary>
    private bool _snapshotRecordingActive;
    /// <summary>
    /// Index of the frame last shown; -1 forces the next timeline event to redraw even when it
    /// resolves to the same index.
    /// </summary>
    private int _lastDisplayedSnapshotIndex = -1;
    /// <summary>
    /// Recording frame rate. It sets the timer interval to 1000/24 ≈ 41.7 ms and the 1/24 s floor
    /// for playback durations.
    /// </summary>
    private const double RECORDING_FRAME_RATE = 24.0;

    // Recording library state
    private bool _recordingEntryCreatedForCurrentRun;
    /// <summary>
    /// True only when a start was requested as a recording while recording mode was on and
    /// flowlines were off. IsRecordingSurfaceMode depends on it.
    /// </summary>
    private bool _recordingCaptureEnabled;
    /// <summary>
    /// Entry whose timeline currently drives TimelinePosition, together with the handler that must
    /// be removed from it on detach.
    /// </summary>
    private SimulationRecordingEntry _activeRecordingEntry;
    private PropertyChangedEventHandler _activeRecordingPositionChanged;
    /// <summary>
    /// Open saved recording being played back; non-null means timeline changes read frames from it
    /// instead of from live snapshots.
    /// </summary>
    private SimulationRecordingFiles.StormwaterSurfaceRecording _activePersistedRecording;

    // Cached live result buffers (statistics and value lookup)
    private float[] _cachedDepth;
    /// <summary>
    /// Host copies of live depth and momentum, refreshed every LABEL_CACHE_INTERVAL ticks or on
    /// demand. They feed cursor lookups and CPU statistics; StopSimulation clears them.
    /// </summary>
    private float[] _cachedMomentumQx;
    private float[] _cachedMomentumQy;
    /// <summary>
    /// Tick period for refreshing cached buffers and statistics: 15 ticks × 33 ms ≈ 0.5 s while
    /// live.
    /// </summary>
    private const int LABEL_CACHE_INTERVAL = 15;
    /// <summary>
    /// Whether the solver already has the per-cell statistics mask. It is reset whenever the solver
    /// or the surface types change, so the next device statistics call uploads it again.
    /// </summary>
    private bool _statisticsMaskUploaded;
    /// <summary>
    /// Value returned when the lookup cannot take the solver lock without waiting.
    /// </summary>
    private string _lastLookupValue = "N/A";

    /// <summary>
    /// Grey at alpha 60, applied by GradientBinding.ApplyFilter to colour entries outside the
    /// legend filter.
    /// </summary>
    private static readonly System.Drawing.Color _mutedColor = System.Drawing.Color.FromArgb(60, 128, 128, 128);

    /// <summary>
    /// Master switch. Enabled reads it, and its handler starts sampling or deactivates the module.
    /// </summary>
    [Persistable]
    [LogUsage("Stormwater_Toggle")]
    public BooleanBinding Toggle { get; private set; } = new() { Active = false };

    /// <summary>
    /// Rain rate in mm/h passed directly to the solver's SetRainRate, both at start and on change
    /// while running.
    /// </summary>
    [Persistable]
    [LogUsage("Stormwater_RainIntensity")]
    public NumericalBinding RainIntensity { get; private set; } = new()
    {
        Name = "Rain Intensity",
        MinValue = 0,
        MaxValue = 200,
        CurrentValue = 50,
        Increment = 5,
        Unit = Unit.MillimeterPerHour
    };

    /// <summary>
    /// Depth legend in millimeters. The constructor sets it to 0–500, and its maximum is kept equal
    /// to MaxDepth in both directions.
    /// </summary>
    [Persistable]
    [LogUsage("Stormwater_Gradient")]
    public GradientBinding Gradient { get; private set; } = GradientDefaults.CreateStormwaterDepth();

    /// <summary>
    /// Depth colour range in mm; the solver receives it in meters (/1000), so 500 becomes 0.5.
    /// </summary>
    [Persistable]
    [LogUsage("Stormwater_MaxDepth")]
    public NumericalBinding MaxDepth { get; private set; } = new()
    {
        Name = "Max Depth",
        MinValue = 10,       // 10mm minimum
        MaxValue = 1000,      // 1000mm = 1.0m maximum
        CurrentValue = 500, // 500mm = 0.5m default range
        Increment = 10, // 10mm increments
        Unit = Unit.Millimeter
    };

    // --- Velocity visualization ---

    [Persistable]
    [LogUsage("Stormwater_VelocityMode")]
    public BooleanBinding VelocityMode { get; private set; } = new() { Active = false };

    /// <summary>
    /// Velocity legend in m/s; its maximum is kept equal to MaxVelocity. It also colours flowlines.
    /// </summary>
    [Persistable]
    [LogUsage("Stormwater_VelocityGradient")]
    public GradientBinding VelocityGradient { get; private set; } = GradientDefaults.CreateStormwaterVelocity();

    /// <summary>
    /// Velocity colour range in m/s, passed unchanged to the solver and to the conduit's flowline
    /// range.
    /// </summary>
    [Persistable]
    [LogUsage("Stormwater_MaxVelocity")]
    public NumericalBinding MaxVelocity { get; private set; } = new()
    {
        Name = "Max Velocity",
        MinValue = 0.1,
        MaxValue = 10,
        CurrentValue = 2,
        Increment = 0.1,
        Unit = Unit.MeterPerSecond
    };

    /// <summary>
    /// When active, the conduit draws particle trails instead of the water mesh. Recording mode
    /// forces it off.
    /// </summary>
    [Persistable]
    [LogUsage("Stormwater_FlowlinesMode")]
    public BooleanBinding FlowlinesMode { get; private set; } = new() { Active = false };

    // Velocity color table CPU arrays (flat RGBA, 64 entries each)
    private float[] _colorTableFlat;
    /// <summary>
    /// Flat RGBA velocity table for the solver, plus a separate flowline copy built from the same
    /// gradient for the conduit.
    /// </summary>
    private float[] _velocityColorTableFlat;
    private float[] _flowlineColors;

    // Color table size (must match CUDA COLOR_TABLE_SIZE define)
    private const int COLOR_TABLE_SIZE = 64;

    // Flowline state
    private int _activeParticleCount;
    // Flowline visual tail length.
    private const int TRAIL_LENGTH_MULTIPLIER = 5;
    /// <summary>
    /// Trail length in samples handed to the solver and conduit; GetActiveFlowlineTrailLength
    /// recomputes it before each use.
    /// </summary>
    private int _activeTrailLength = 250;

    // How long one advection step should move through the scene.
    private const float FLOWLINE_ADVECTION_STEP_SECONDS = 2f;
    /// <summary>
    /// Count and length changes wait 120 ms of quiet before the flowline buffers are resized, so a
    /// slider drag resizes once.
    /// </summary>
    private const int FLOWLINE_LAYOUT_DEBOUNCE_MS = 120;
    /// <summary>
    /// Guards the debounce timer, the version counter and the pending flag, which the UI thread and
    /// timer callbacks share.
    /// </summary>
    private readonly object _flowlineLayoutLock = new object();
    private Timer _flowlineLayoutTimer;
    /// <summary>
    /// Incremented on every schedule or cancel. A debounced apply runs only if the version it
    /// captured is still current.
    /// </summary>
    private int _flowlineLayoutVersion;
    private bool _flowlineLayoutPending;

    /// <summary>
    /// Particle count handed to the solver when flowlines are enabled or resized.
    /// </summary>
    [Persistable]
    [LogUsage("Stormwater_FlowlinesCount")]
    public NumericalBinding FlowlinesCount { get; private set; } = new()
    {
        Name = "Count",
        MinValue = 1000,
        MaxValue = 20000,
        CurrentValue = 5000,
        Increment = 500
    };

    /// <summary>
    /// Trail length in meters; it is converted to trail samples through Resolution.
    /// </summary>
    [Persistable]
    [LogUsage("Stormwater_FlowlinesLength")]
    public NumericalBinding FlowlinesLength { get; private set; } = new()
    {
        Name = "Length",
        MinValue = 5,
        MaxValue = 100,
        CurrentValue = 50,
        Increment = 1,
        Unit = Unit.Meter
    };

    /// <summary>
    /// Line width passed to the conduit's SetLineThickness.
    /// </summary>
    [Persistable]
    [LogUsage("Stormwater_FlowlinesThickness")]
    public NumericalBinding FlowlinesThickness { get; private set; } = new()
    {
        Name = "Thickness",
        MinValue = 0.5,
        MaxValue = 5,
        CurrentValue = 2.5,
        Increment = 0.5
    };

    /// <summary>
    /// Run length in hours: 4 h gives a TargetDurationSeconds of 14400, which also sets the
    /// snapshot interval.
    /// </summary>
    [Persistable]
    [LogUsage("Stormwater_SimulationDuration")]
    public NumericalBinding SimulationDuration { get; private set; } = new() 
    { 
        Name = "Duration", 
        MinValue = 0.5,
        MaxValue = 24,
        CurrentValue = 4,
        Increment = 0.5,
        Unit = Unit.Hour 
    };

    /// <summary>
    /// Timeline in minutes. Its maximum grows as snapshots arrive. A change that is not marked as
    /// live-following triggers a scrub or a recorded-frame display.
    /// </summary>
    public NumericalBinding TimelinePosition { get; private set; } = new()
    {
        Name = "Time",
        MinValue = 0,
        MaxValue = 0,
        CurrentValue = 0,
        Increment = 1,
        Unit = Unit.Minute
    };

    /// <summary>
    /// Mirrors _isRunning for the UI. It is written on the UI thread wherever the tick or stop runs
    /// off it.
    /// </summary>
    public BooleanBinding IsSimulationRunning { get; private set; } = new() { Active = false };
    /// <summary>
    /// True while the display follows the running solver; turning it off enters scrubbing when
    /// snapshots exist.
    /// </summary>
    public BooleanBinding IsLive { get; private set; } = new() { Active = true };

    /// <summary>
    /// UI state for the statistics panel, stored with other persisted settings.
    /// </summary>
    [Persistable]
    [LogUsage("Stormwater_StatisticsExpanded")]
    public BooleanBinding StatisticsExpanded { get; private set; } = new() { Active = false };
    /// <summary>
    /// Recording mode. It changes the timer rate, forces flowlines off and stops any run so that
    /// recording starts clean.
    /// </summary>
    public BooleanBinding IsRecordingMode { get; } = new() { Active = false };
    /// <summary>
    /// Set by PauseSimulation and cleared on resume or stop.
    /// </summary>
    public BooleanBinding IsPaused { get; } = new() { Active = false };

    /// <summary>
    /// Simulated seconds per wall second, published from the tick about every 0.5 s.
    /// </summary>
    public NumericalBinding LiveMetric { get; } = new()
    {
        Name = "Speed",
        MinValue = 0,
        MaxValue = 1000,
        CurrentValue = 0,
        Unit = Unit.Multiplier
    };

    public string LiveMetricLabel => "real-time";
    public Unit LiveMetricUnit => Unit.Multiplier;
    /// <summary>
    /// Timeline minutes × 60 gives the seconds stored in recordings.
    /// </summary>
    public double PlaybackTimeUnitScale => 60.0;
    public SimulationElapsedTimeFormat ElapsedTimeFormat => SimulationElapsedTimeFormat.HoursMinutesSeconds;
    /// <summary>
    /// Zero when no solver exists.
    /// </summary>
    public int CurrentIteration => _solver?.Iteration ?? 0;
    public double CurrentSimulationSeconds => _solver?.SimulationTime ?? 0.0;
    /// <summary>
    /// Hours to seconds: 0.5 h gives 1800.
    /// </summary>
    public double TargetDurationSeconds => SimulationDuration.CurrentValue * 3600.0;
    /// <summary>
    /// False without a solver; true once simulated time reaches the requested duration.
    /// </summary>
    public bool IsEventComplete => _solver is not null && _solver.SimulationTime >= TargetDurationSeconds;

    /// <summary>
    /// Wall-clock seconds the recording took. It grows from the tick while recording and is
    /// restored from entries for playback.
    /// </summary>
    public NumericalBinding PlaybackDuration { get; } = new()
    {
        Name = "Playback",
        MinValue = 0,
        MaxValue = double.PositiveInfinity,
        CurrentValue = 0,
        Increment = 1,
        Unit = Unit.Seconds
    };

    /// <summary>
    /// Simulated seconds, updated on the UI thread with the speed metric.
    /// </summary>
    public NumericalBinding RunElapsedTime { get; } = new()
    {
        Name = "Elapsed",
        MinValue = 0,
        MaxValue = double.PositiveInfinity,
        CurrentValue = 0,
        Increment = 1,
        Unit = Unit.Seconds
    };

    /// <summary>
    /// Wall-clock start of snapshot recording; MinValue means there is no active measurement.
    /// </summary>
    DateTime _recordingStartTimeUtc = DateTime.MinValue;

    /// <summary>
    /// Saved recordings, newest first, because new entries are inserted at index 0.
    /// </summary>
    public BindingList<SimulationRecordingEntry> Recordings { get; } = new();

    /// <summary>
    /// Cell size in meters. TryGetResolutionCellSizeInModelUnits converts it to model units, and
    /// changing it resamples a running analysis.
    /// </summary>
    [Persistable]
    [LogUsage("Stormwater_Resolution")]
    public NumericalBinding Resolution { get; private set; } = new()
    {
        Name = "Resolution",
        MinValue = 0.2,
        MaxValue = 2,
        CurrentValue = 1,
        Increment = 0.1,
        Unit = Unit.Meter
    };

    /// <summary>
    /// The base class treats the module as enabled exactly when the toggle is on.
    /// </summary>
    public override bool Enabled => Toggle.Active;

    /// <summary>
    /// Exposes the single conduit to the base class.
    /// </summary>
    protected override DisplayConduit AnalysisConduit => _conduit;

    /// <summary>
    /// Opts out of the base class's analysis-mesh display override.
    /// </summary>
    internal override bool UsesAnalysisMeshDisplayOverride => false;

    public override FeatureName FeatureName => FeatureName.Stormwater;

    /// <summary>
    /// Last published statistics; null means none. It is set on the calling thread, while
    /// StatisticsUpdated is raised on the UI thread.
    /// </summary>
    public AnalysisStatisticsResult LatestStatistics { get; private set; }

    /// <summary>
    /// Raised with null when statistics are cleared.
    /// </summary>
    public event EventHandler<AnalysisStatisticsResult> StatisticsUpdated;

    /// <summary>
    /// Only ClearStatisticsSelection writes it, setting it to null; statistics always cover the
    /// whole grid.
    /// </summary>
    public HashSet<Guid> StatisticsSelection { get; private set; }

    /// <summary>
    /// The legend ranges set here (0–500 mm, 0–2 m/s) equal the MaxDepth and MaxVelocity defaults,
    /// so the two-way sync handlers start out balanced. The colour tables are built now so they
    /// exist before any solver does.
    /// </summary>
    public StormwaterManager()
    {
        _conduit = new StormwaterConduit();
        _timer = new System.Timers.Timer();
        _timer.Interval = 33.0;
        _timer.Elapsed += OnSimulationTick;

        Gradient.MinValue.CurrentValue = 0;
        Gradient.MaxValue.CurrentValue = 500;
        VelocityGradient.MinValue.CurrentValue = 0;
        VelocityGradient.MaxValue.CurrentValue = 2;

        GenerateColors();
        GenerateVelocityColors();
    }

    protected override IEnumerable<string> GetPresetBindingNames(string scope)
    {
        // Names of the settings captured in presets. Toggle, statistics panel state and runtime
        // bindings are left out so applying a preset does not start or stop a run.
        return new[]
        {
            nameof(RainIntensity),
            nameof(Gradient),
            nameof(MaxDepth),
            nameof(VelocityMode),
            nameof(VelocityGradient),
            nameof(MaxVelocity),
            nameof(FlowlinesMode),
            nameof(FlowlinesCount),
            nameof(FlowlinesLength),
            nameof(FlowlinesThickness),
            nameof(SimulationDuration),
            nameof(Resolution)
        };
    }

    protected override void OnPresetApplied(string scope)
    {
        // Runtime state is applied before the base handler so that solver and conduit already
        // match the new values when the base reacts.
        ApplyPresetRuntimeState();
        base.OnPresetApplied(scope);
    }

    /// <summary>
    /// Re-applies all settings after a preset. It syncs legend maxima to the range settings,
    /// rebuilds colour tables and updates conduit flags, then either only sizes the conduit's
    /// flowline state (no solver) or pushes rain, ranges, colours and flowline layout into the
    /// running solver.
    /// </summary>
    private void ApplyPresetRuntimeState()
    {
        // Assigning through the binding raises the gradient handlers, which sync back; the
        // inequality check keeps that from firing when nothing changed.
        if (Gradient.MaxValue.CurrentValue != MaxDepth.CurrentValue)
            Gradient.MaxValue.CurrentValue = MaxDepth.CurrentValue;

        if (VelocityGradient.MaxValue.CurrentValue != MaxVelocity.CurrentValue)
            VelocityGradient.MaxValue.CurrentValue = MaxVelocity.CurrentValue;

        GenerateColors();
        GenerateVelocityColors();

        if (_conduit is not null)
        {
            _conduit.DrawMesh = !FlowlinesMode.Active;
            _conduit.DrawFlowlines = FlowlinesMode.Active;
            _conduit.SetLineThickness((float)FlowlinesThickness.CurrentValue);
            _conduit.SetVelocityRange(0.0f, (float)MaxVelocity.CurrentValue);
        }

        lock (_solverLock)
        {
            // Without a solver only the conduit learns the particle count and trail length, so a
            // later start draws consistently.
            if (_solver is null)
            {
                _activeParticleCount = FlowlinesMode.Active ? (int)FlowlinesCount.CurrentValue : 0;
                _activeTrailLength = GetActiveFlowlineTrailLength();
                _conduit?.SetSimulationState(_activeParticleCount, FlowlinesMode.Active ? _activeTrailLength : 0);
            }
            else
            {
                // Depth range in meters: 500 mm becomes 0.5.
                _solver.SetRainRate((float)RainIntensity.CurrentValue);
                _solver.SetDepthRange((float)MaxDepth.CurrentValue / 1000.0f);
                _solver.SetVelocityRange((float)MaxVelocity.CurrentValue);
                PushActiveColorTable();

                // EnableFlowlines reallocates particles, so switching on through a preset resets
                // them; switching off releases them and zeroes the conduit's counts.
                if (FlowlinesMode.Active)
                {
                    _activeParticleCount = (int)FlowlinesCount.CurrentValue;
                    _activeTrailLength = GetActiveFlowlineTrailLength();
                    _solver.EnableFlowlines(_activeParticleCount, _activeTrailLength);
                    GenerateFlowlineColors();
                    _conduit?.SetSimulationState(_activeParticleCount, _activeTrailLength);
                    _conduit?.SetColors(_flowlineColors);
                }
                else
                {
                    _solver.DisableFlowlines();
                    _activeParticleCount = 0;
                    _conduit?.SetSimulationState(0, 0);
                }
            }
        }

        // RedrawFast on the active document, if any, shows the new settings immediately.
        RhinoDoc.ActiveDoc?.RedrawFast();
    }

    /// <summary>
    /// Every subscription here has a matching removal in DisposeEventHandlers; keep the two lists
    /// in step or handlers leak or fire on a disposed manager.
    /// </summary>
    protected override void InitializeEventHandlers()
    {
        Toggle.PropertyChanged += Toggle_PropertyChanged;
        RainIntensity.PropertyChanged += RainIntensity_PropertyChanged;
        Gradient.PropertyChanged += Gradient_PropertyChanged;
        Gradient.FilterStart.PropertyChanged += GradientFilter_PropertyChanged;
        Gradient.FilterEnd.PropertyChanged += GradientFilter_PropertyChanged;
        MaxDepth.PropertyChanged += DepthRange_PropertyChanged;
        VelocityMode.PropertyChanged += VelocityMode_PropertyChanged;
        VelocityGradient.PropertyChanged += VelocityGradient_PropertyChanged;
        VelocityGradient.FilterStart.PropertyChanged += VelocityGradientFilter_PropertyChanged;
        VelocityGradient.FilterEnd.PropertyChanged += VelocityGradientFilter_PropertyChanged;
        MaxVelocity.PropertyChanged += VelocityRange_PropertyChanged;
        FlowlinesMode.PropertyChanged += FlowlinesMode_PropertyChanged;
        FlowlinesCount.PropertyChanged += FlowlinesCount_PropertyChanged;
        FlowlinesLength.PropertyChanged += FlowlinesLength_PropertyChanged;
        FlowlinesThickness.PropertyChanged += FlowlinesThickness_PropertyChanged;
        TimelinePosition.PropertyChanged += TimelinePosition_PropertyChanged;
        IsLive.PropertyChanged += IsLive_PropertyChanged;
        IsRecordingMode.PropertyChanged += IsRecordingMode_PropertyChanged;
        Resolution.PropertyChanged += Resolution_PropertyChanged;
        // The global point-cloud setting toggles the conduit's wireframe, which the tick also
        // checks before recomputing vertices in flowline mode.
        SyrarixData.GlobalSettings.DisplayPointCloud.PropertyChanged += DisplayPointCloud_PropertyChanged;
        UsageLogger.Instance.Register(this);
    }

    protected override void DisposeEventHandlers()
    {
        Toggle.PropertyChanged -= Toggle_PropertyChanged;
        RainIntensity.PropertyChanged -= RainIntensity_PropertyChanged;
        Gradient.PropertyChanged -= Gradient_PropertyChanged;
        Gradient.FilterStart.PropertyChanged -= GradientFilter_PropertyChanged;
        Gradient.FilterEnd.PropertyChanged -= GradientFilter_PropertyChanged;
        MaxDepth.PropertyChanged -= DepthRange_PropertyChanged;
        VelocityMode.PropertyChanged -= VelocityMode_PropertyChanged;
        VelocityGradient.PropertyChanged -= VelocityGradient_PropertyChanged;
        VelocityGradient.FilterStart.PropertyChanged -= VelocityGradientFilter_PropertyChanged;
        VelocityGradient.FilterEnd.PropertyChanged -= VelocityGradientFilter_PropertyChanged;
        MaxVelocity.PropertyChanged -= VelocityRange_PropertyChanged;
        FlowlinesMode.PropertyChanged -= FlowlinesMode_PropertyChanged;
        FlowlinesCount.PropertyChanged -= FlowlinesCount_PropertyChanged;
        FlowlinesLength.PropertyChanged -= FlowlinesLength_PropertyChanged;
        FlowlinesThickness.PropertyChanged -= FlowlinesThickness_PropertyChanged;
        TimelinePosition.PropertyChanged -= TimelinePosition_PropertyChanged;
        IsLive.PropertyChanged -= IsLive_PropertyChanged;
        IsRecordingMode.PropertyChanged -= IsRecordingMode_PropertyChanged;
        Resolution.PropertyChanged -= Resolution_PropertyChanged;
        SyrarixData.GlobalSettings.DisplayPointCloud.PropertyChanged -= DisplayPointCloud_PropertyChanged;
        UsageLogger.Instance.Unregister(this);
    }

    /// <summary>
    /// Brings solver-independent display state in line with loaded settings.
    /// </summary>
    protected override void InitSpecificState()
    {
        ApplyPresetRuntimeState();
    }

    public override void Dispose()
    {
        // The debounce timer is cancelled first so no flowline resize is posted to the UI thread
        // after disposal.
        CancelPendingFlowlineLayoutUpdate();

        // A pending idle subscription must be removed, or RhinoApp.Idle would keep calling into a
        // disposed manager.
        if (_deferredStatisticsPending)
        {
            RhinoApp.Idle -= ComputeDeferredStatistics;
            _deferredStatisticsPending = false;
        }

        // StopSimulation disposes the solver and posts the conduit cleanup to the UI thread before
        // the base class tears down.
        StopSimulation();
        base.Dispose();
    }

    /// <summary>
    /// Surface recording needs a run started as a recording, recording mode still on, and flowlines
    /// off.
    /// </summary>
    private bool IsRecordingSurfaceMode => _recordingCaptureEnabled && IsRecordingMode.Active && !FlowlinesMode.Active;

    private void UpdateTimerInterval()
    {
        // Ticks come at 24 per second while recording surfaces and every 33 ms otherwise.
        _timer.Interval = IsRecordingSurfaceMode
            ? 1000.0 / RECORDING_FRAME_RATE
            : 33.0;
    }

    private void ResetPlaybackBindings()
    {
        // Wrapped in _isLiveFollowing so that resetting CurrentValue to 0 does not look like a
        // user scrub to TimelinePosition_PropertyChanged.
        _isLiveFollowing = true;
        TimelinePosition.MinValue = 0;
        TimelinePosition.MaxValue = 0;
        TimelinePosition.CurrentValue = 0;
        PlaybackDuration.MinValue = 0;
        PlaybackDuration.MaxValue = 0;
        PlaybackDuration.CurrentValue = 0;
        _isLiveFollowing = false;
    }

    /// <summary>
    /// Sets up native snapshot capture for a new run; the caller must hold _solverLock. It sizes
    /// the host scrub buffers to the grid and starts the wall clock. Any failure, including the
    /// checked overflow of width × height, logs, destroys the native buffer and returns false so
    /// the run continues without recording.
    /// </summary>
    private bool TryInitializeSnapshotRecordingLocked(int width, int height)
    {
        if (_solver is null || width <= 0 || height <= 0)
            return false;

        try
        {
            _targetDurationSeconds = SimulationDuration.CurrentValue * 3600.0;
            // About 300 snapshots per run with at least 1 s between them: 4 h → 14400 / 300 = 48 s
            // per snapshot; 0.5 h → 6 s.
            var snapshotInterval = Math.Max(1.0, _targetDurationSeconds / 300.0);
            // Twice the target duration in seconds is passed as the buffer capacity: 4 h gives
            // 28800.
            var capacity = _targetDurationSeconds * 2.0;

            _solver.CreateSnapshotBuffer(snapshotInterval, capacity);
            // Zero snapshots right after creation is treated as a failed buffer, because playback
            // needs at least the first frame.
            if (_solver.SnapshotCount == 0)
                throw new InvalidOperationException("Initial snapshot frame is unavailable.");

            var count = checked(width * height);
            _scrubDepthBuffer = new float[count];
            _scrubMomentumQx = new float[count];
            _scrubMomentumQy = new float[count];

            // -1 makes the first scrub event display its frame.
            _lastDisplayedSnapshotIndex = -1;
            _isScrubbing = false;
            _snapshotRecordingActive = true;
            _recordingStartTimeUtc = DateTime.UtcNow;
            return true;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("Stormwater recording disabled: " + ex.Message);
            ClearSnapshotRecordingStateLocked(destroyNative: true);
            return false;
        }
    }

    /// <summary>
    /// Resets all scrub and live snapshot buffers and flags; the caller must hold _solverLock.
    /// destroyNative is false where the solver is new or absent, so no native buffer exists to
    /// free.
    /// </summary>
    private void ClearSnapshotRecordingStateLocked(bool destroyNative)
    {
        if (destroyNative)
        {
            try
            {
                _solver?.DestroySnapshotBuffer();
            }
            catch
            {
                // Ignore native cleanup failures during teardown.
            }
        }

        _snapshotRecordingActive = false;
        _recordingStartTimeUtc = DateTime.MinValue;
        _scrubDepthBuffer = null;
        _liveDepthBuffer = null;
        _scrubMomentumQx = null;
        _scrubMomentumQy = null;
        _liveMomentumQx = null;
        _liveMomentumQy = null;
        _isScrubbing = false;
        _isLiveFollowing = false;
        _lastDisplayedSnapshotIndex = -1;
    }

    /// <summary>
    /// Recorded playback needs surface-recording mode, an active snapshot buffer, a solver and at
    /// least one snapshot.
    /// </summary>
    private bool HasRecordedSnapshotPlaybackLocked()
    {
        return IsRecordingSurfaceMode
            && _snapshotRecordingActive
            && _solver is not null
            && _solver.SnapshotCount > 0;
    }

    /// <summary>
    /// While recording, duration is the wall time since recording began; after that it falls back
    /// to the stored binding. Both are floored at one frame (1/24 s).
    /// </summary>
    private double ResolveRecordedPlaybackDurationSeconds()
    {
        const double fallbackFrameSeconds = 1.0 / RECORDING_FRAME_RATE;
        if (_recordingStartTimeUtc != DateTime.MinValue)
        {
            return Math.Max(
                fallbackFrameSeconds,
                (DateTime.UtcNow - _recordingStartTimeUtc).TotalSeconds);
        }

        return Math.Max(fallbackFrameSeconds, PlaybackDuration.CurrentValue);
    }

    /// <summary>
    /// Keeps the solver and its snapshots after a stop so the run can be scrubbed; the caller must
    /// hold _solverLock. It reports the last snapshot time in minutes and the recording's wall
    /// duration, switches the conduit to a static surface mesh and recolours the current GPU state.
    /// </summary>
    private bool PreserveRecordedSnapshotPlaybackLocked(out double latestTimeMin, out double playbackDurationSeconds)
    {
        latestTimeMin = 0;
        playbackDurationSeconds = 0;

        if (!HasRecordedSnapshotPlaybackLocked())
            return false;

        var snapshotCount = _solver.SnapshotCount;
        // Snapshot times are seconds: a last snapshot at 7200 s gives 120 minutes.
        latestTimeMin = _solver.GetSnapshotTime(snapshotCount - 1) / 60.0;
        playbackDurationSeconds = ResolveRecordedPlaybackDurationSeconds();

        // Clearing the start time freezes the playback duration at the value just computed.
        _recordingStartTimeUtc = DateTime.MinValue;
        _isScrubbing = false;
        _isLiveFollowing = false;
        _lastDisplayedSnapshotIndex = -1;

        _activeParticleCount = 0;
        _conduit.DrawMesh = true;
        _conduit.DrawFlowlines = false;
        _conduit.SetSimulationState(0, 0);
        _conduit.SetResultStreaming(false);
        _conduit.Enabled = true;

        // Colours whatever state is currently on the GPU so the preserved mesh is not left with
        // stale colours.
        if (VelocityMode.Active)
            _solver.ColorizeVelocityOnGPU();
        else
            _solver.ColorizeDepthOnGPU();

        ComputeSurfaceVerticesLocked();
        MarkSurfaceDisplayDirty();
        // Reads fresh host buffers, because the GPU state may have moved since the last cached
        // refresh.
        RefreshCurrentStatisticsLocked(readLiveBuffers: true);

        return true;
    }

    /// <summary>
    /// Saves the preserved snapshots as a numbered recording at most once per run, then activates
    /// it. It runs on the UI thread from StopSimulation; a save failure is logged and leaves the
    /// list unchanged.
    /// </summary>
    private void RegisterRecordingEntryIfNeeded(double latestTimeMin, double playbackDurationSeconds)
    {
        // A run with a latest time of 0 minutes has nothing worth saving.
        if (_recordingEntryCreatedForCurrentRun || latestTimeMin <= 0)
            return;

        try
        {
            // The next number follows the highest existing one: entries 1 and 3 give 4.
            var number = Recordings.Count == 0
                ? 1
                : Recordings.Max(entry => entry.Number) + 1;

            int snapshotCount;
            // Snapshot count is read under the lock; the save afterwards reads frames through
            // callbacks.
            lock (_solverLock)
            {
                snapshotCount = _solver?.SnapshotCount ?? 0;
            }

            if (_terrain is null || _solver is null || snapshotCount <= 0)
                return;

            // The 0 is the timeline start, the time unit is minutes and the scale turns minutes
            // into seconds; terrain, grid geometry and surface types go in so playback can rebuild
            // the solver without resampling.
            var entry = SimulationRecordingFiles.SaveStormwaterSurfaceRecording(
                number,
                0,
                latestTimeMin,
                Unit.Minute,
                PlaybackTimeUnitScale,
                playbackDurationSeconds,
                _terrain,
                _gridWidth,
                _gridHeight,
                _cellSize,
                _domainOriginX,
                _domainOriginY,
                snapshotCount,
                index =>
                {
                    // Each callback takes the lock for a single read, so the tick or handlers can
                    // run between frames while the save is in progress.
                    lock (_solverLock)
                        return _solver.GetSnapshotTime(index);
                },
                index =>
                {
                    lock (_solverLock)
                        return _solver.GetSnapshotDepth(index);
                },
                (index, qx, qy) =>
                {
                    lock (_solverLock)
                        _solver.GetSnapshotMomentum(index, qx, qy);
                },
                _surfaceTypes);

            // Newest first. Activating it can replace the preserved solver with one rebuilt from
            // the saved file when the entry reports persisted frames.
            Recordings.Insert(0, entry);
            ActivateRecording(entry);
            entry.IsExpanded.Active = true;
            // Set only after a successful save, so a failed save may be attempted again on a later
            // stop of the same run.
            _recordingEntryCreatedForCurrentRun = true;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("Stormwater recording save failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Unhooks the active entry's timeline handler and clears the link. The collection is refreshed
    /// only when an entry was actually attached.
    /// </summary>
    private void DetachActiveRecording()
    {
        var documentChanged = _activeRecordingEntry is not null;

        if (_activeRecordingEntry is not null && _activeRecordingPositionChanged is not null)
            _activeRecordingEntry.TimelinePosition.PropertyChanged -= _activeRecordingPositionChanged;

        _activeRecordingEntry = null;
        _activeRecordingPositionChanged = null;

        if (documentChanged)
            SyrarixData.AnalysisManagerCollection.UpdateActiveCollection(this);
    }

    /// <summary>
    /// Replaces any running or preserved solver with a new one built from a saved recording's
    /// terrain, grid and surface types. It then rebuilds the conduit around it, shows the frame at
    /// the current timeline position, and returns false after logging if anything fails.
    /// </summary>
    private bool TryPreparePersistedRecordingPlayback(SimulationRecordingEntry entry)
    {
        if (!SimulationRecordingFiles.TryOpenStormwaterSurfaceRecording(entry, out var recording))
            return false;

        try
        {
            // File reads happen before taking the lock so the solver is not held while the
            // recording is read.
            var terrain = recording.ReadTerrain();
            var gridWidth = recording.GridWidth;
            var gridHeight = recording.GridHeight;
            // Overflow throws here and lands in the catch block, before any state has been
            // replaced.
            var count = checked(gridWidth * gridHeight);

            lock (_solverLock)
            {
                // The timer is stopped inside the lock so no tick can step the solver that is
                // about to be disposed.
                _timer.Stop();
                _isRunning = false;
                IsSimulationRunning.Active = false;
                IsPaused.Active = false;

                ClearSnapshotRecordingStateLocked(destroyNative: true);
                _solver?.Dispose();
                _solver = null;

                // Assigned first so that timeline handlers firing during the rest of setup already
                // see recorded playback.
                _activePersistedRecording = recording;
                _terrain = terrain;
                _gridWidth = gridWidth;
                _gridHeight = gridHeight;
                _cellSize = recording.CellSize;
                _cellSizeMeters = ConvertModelLengthToMeters(_cellSize);
                _domainOriginX = recording.OriginX;
                _domainOriginY = recording.OriginY;

                // Surface types saved with the recording are preferred; without them every valid
                // cell becomes terrain and no building cells exist.
                if (!TryBuildMasksFromSurfaceTypes(
                    recording.ReadSurfaceTypes(),
                    _terrain,
                    count,
                    out _terrainMask,
                    out _buildingMask,
                    out _surfaceTypes))
                {
                    TryBuildTerrainMask(_terrain, count, out _terrainMask);
                    _buildingMask = new bool[count];
                    _surfaceTypes = BuildSurfaceTypes(_terrainMask, _buildingMask, count);
                }

                // Uses the same 0.01 and 30 that StartSimulationCore receives as its timestep and
                // roughness defaults. Playback never steps the solver; it only uploads frames,
                // colours them and builds vertices.
                _solver = new Core.Geometry.StormwaterManager(
                    CreateSolverTerrainInMeters(_terrain),
                    _gridWidth,
                    _gridHeight,
                    _cellSizeMeters,
                    0.01f,
                    30f);
                // A new solver has no statistics mask, so the flag is reset and the next device
                // statistics call uploads one.
                _solver.SetSurfaceTypes(_surfaceTypes);
                _statisticsMaskUploaded = false;

                _conduit.SetSolver(_solver);
                _conduit.SetGridDimensions(_gridWidth, _gridHeight, _cellSize);
                _conduit.SetSurfaceData(_terrainMask, _terrain, _surfaceTypes);
                // Streaming off: the conduit shows whatever frame was last pushed rather than
                // expecting live updates.
                _conduit.SetResultStreaming(false);

                // Z range over masked cells only, so no-data sentinels do not stretch the bounding
                // box downward.
                var minZ = float.MaxValue;
                var maxZ = float.MinValue;
                for (int i = 0; i < count; i++)
                {
                    if (_terrainMask is null || _terrainMask[i])
                    {
                        if (_terrain[i] < minZ) minZ = _terrain[i];
                        if (_terrain[i] > maxZ) maxZ = _terrain[i];
                    }
                }

                // XY extent is grid size × cell size from the origin; the top adds depth padding
                // so raised water is not culled.
                _conduit.SetBoundingBox(new BoundingBox(
                    _domainOriginX,
                    _domainOriginY,
                    minZ,
                    _domainOriginX + _gridWidth * _cellSize,
                    _domainOriginY + _gridHeight * _cellSize,
                    maxZ + GetStormwaterDisplayDepthPadding()));
                _conduit.DisplayTransform = CreateStormwaterDisplayTransform(
                    _domainOriginX,
                    _domainOriginY);
                _conduit.DrawMesh = true;
                _conduit.DrawFlowlines = false;
                _conduit.SetSimulationState(0, 0);
                _conduit.Enabled = true;

                _solver.SetRainRate((float)RainIntensity.CurrentValue);
                _solver.SetDepthRange((float)MaxDepth.CurrentValue / 1000.0f);
                _solver.SetVelocityRange((float)MaxVelocity.CurrentValue);
                GenerateColors();
                GenerateVelocityColors();
                PushActiveColorTable();

                // Scrub buffers match the grid, and _isScrubbing is set so statistics and lookups
                // read the displayed frame, not GPU readbacks.
                _scrubDepthBuffer = new float[count];
                _scrubMomentumQx = new float[count];
                _scrubMomentumQy = new float[count];
                _lastDisplayedSnapshotIndex = -1;
                _isScrubbing = true;
                _isLiveFollowing = false;
                _snapshotRecordingActive = false;

                // Timeline minutes × 60 gives seconds; force ensures the first frame is drawn even
                // if its index matches the previous one.
                DisplayPersistedRecordingFrameLocked(TimelinePosition.CurrentValue * 60.0, force: true);
                RefreshCurrentStatisticsLocked(readLiveBuffers: false);
            }

            RhinoDoc.ActiveDoc?.RedrawFast();
            return true;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("Stormwater recording load failed: " + ex.Message);
            // Only the playback reference is cleared; the solver and conduit state built so far
            // stay as they are.
            lock (_solverLock)
            {
                _activePersistedRecording = null;
            }
            return false;
        }
    }

    /// <summary>
    /// Shows the recorded frame nearest targetTimeSeconds; the caller must hold _solverLock. It
    /// reads depth and momentum into the scrub buffers, uploads them, colours by the active mode,
    /// rebuilds vertices and statistics, and returns whether a new frame was drawn.
    /// </summary>
    private bool DisplayPersistedRecordingFrameLocked(double targetTimeSeconds, bool force)
    {
        if (_activePersistedRecording is null || _solver is null || _scrubDepthBuffer is null)
            return false;

        if (_activePersistedRecording.FrameCount <= 0)
            return false;

        var frameIndex = FindPersistedFrameIndex(targetTimeSeconds);
        // Repeated timeline events that resolve to the same frame skip the read and upload unless
        // forced.
        if (!force && frameIndex == _lastDisplayedSnapshotIndex)
            return false;

        _lastDisplayedSnapshotIndex = frameIndex;
        _activePersistedRecording.ReadFrame(
            frameIndex,
            _scrubDepthBuffer,
            _scrubMomentumQx!,
            _scrubMomentumQy!);

        // Uploading both fields lets velocity colouring and flowlines use the frame's momentum,
        // not just its depth.
        _solver.UploadWaterDepth(_scrubDepthBuffer);
        _solver.UploadWaterMomentum(_scrubMomentumQx!, _scrubMomentumQy!);

        if (VelocityMode.Active)
            _solver.ColorizeVelocityOnGPU();
        else
            _solver.ColorizeDepthOnGPU();

        ComputeSurfaceVerticesLocked();
        MarkSurfaceDisplayDirty();
        RefreshCurrentStatisticsLocked(readLiveBuffers: false);
        return true;
    }

    /// <summary>
    /// Binary search over ascending frame times for the last frame before the target, then a step
    /// to the next frame if that one is closer. With times 0, 60, 120 and a target of 100, the
    /// lower frame is index 1 (60) and 120 is closer (20 &lt; 40), so the result is 2; a target
    /// before the first frame returns 0.
    /// </summary>
    private int FindPersistedFrameIndex(double targetTimeSeconds)
    {
        var frameCount = _activePersistedRecording?.FrameCount ?? 0;
        // With zero or one frame there is nothing to search; index 0 is returned.
        if (frameCount <= 1)
            return 0;

        var left = 0;
        var right = frameCount - 1;
        var lower = 0;

        while (left <= right)
        {
            var mid = (left + right) / 2;
            var value = _activePersistedRecording!.GetFrameTimeSeconds(mid);

            if (value < targetTimeSeconds)
            {
                lower = mid;
                left = mid + 1;
            }
            else if (value > targetTimeSeconds)
            {
                right = mid - 1;
            }
            else
            {
                return mid;
            }
        }

        // After the search, `lower` is the last frame earlier than the target (or 0); only its
        // right-hand neighbour can be closer.
        if (lower + 1 < frameCount)
        {
            var lowerValue = _activePersistedRecording!.GetFrameTimeSeconds(lower);
            var upperValue = _activePersistedRecording.GetFrameTimeSeconds(lower + 1);
            if (Math.Abs(upperValue - targetTimeSeconds) < Math.Abs(lowerValue - targetTimeSeconds))
                lower++;
        }

        return lower;
    }

    /// <summary>
    /// Detaches first so no handler stays hooked to an entry from the previous document before the
    /// list is reloaded.
    /// </summary>
    public void LoadRecordingsForActiveDocument()
    {
        DetachActiveRecording();
        SimulationRecordingFiles.LoadEntries("Stormwater", Recordings);
    }

    /// <summary>
    /// Makes a recording drive the timeline: it copies its duration limits, forces the display out
    /// of live mode, loads its saved frames when it has any, and mirrors the entry's timeline
    /// position into TimelinePosition from then on.
    /// </summary>
    public void ActivateRecording(SimulationRecordingEntry entry)
    {
        if (entry is null)
            return;

        // A running simulation would fight over the solver, so it is stopped before saved frames
        // are loaded.
        if (entry.HasPersistedFrames && _isRunning)
            StopSimulation();

        DetachActiveRecording();

        _activeRecordingEntry = entry;
        TimelinePosition.MinValue = 0;
        TimelinePosition.MaxValue = entry.TotalDuration.CurrentValue;
        TimelinePosition.Unit = entry.TimelinePosition.Unit;
        // The maximum is floored at one frame so a zero-length recording still gives the binding a
        // positive range.
        PlaybackDuration.MaxValue = Math.Max(entry.PlaybackDurationSeconds, 1.0 / RECORDING_FRAME_RATE);
        PlaybackDuration.CurrentValue = entry.PlaybackDurationSeconds;
        // Turning live off here runs IsLive_PropertyChanged before the persisted recording is set
        // up.
        IsLive.Active = false;

        // Entries without saved frames clear the playback reference, so the timeline falls back to
        // in-memory snapshots, if any.
        if (entry.HasPersistedFrames)
            TryPreparePersistedRecordingPlayback(entry);
        else
            _activePersistedRecording = null;

        // Only CurrentValue changes are mirrored; each one drives
        // TimelinePosition_PropertyChanged, which displays the matching frame.
        _activeRecordingPositionChanged = (_, e) =>
        {
            if (e.PropertyName == nameof(NumericalBinding.CurrentValue))
                TimelinePosition.CurrentValue = entry.TimelinePosition.CurrentValue;
        };

        entry.TimelinePosition.PropertyChanged += _activeRecordingPositionChanged;
        // Initial sync so the display starts at the entry's own position.
        TimelinePosition.CurrentValue = entry.TimelinePosition.CurrentValue;
        SyrarixData.AnalysisManagerCollection.UpdateActiveCollection(this);
    }

    /// <summary>
    /// Deletes the entry's file and removes it from the list. A failed file delete is logged, but
    /// the entry is still detached and removed.
    /// </summary>
    public void DeleteRecording(SimulationRecordingEntry entry)
    {
        if (entry is null)
            return;

        try
        {
            SimulationRecordingFiles.DeleteEntryFile(entry);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("Stormwater recording delete failed: " + ex.Message);
        }

        if (_activeRecordingEntry == entry)
            DetachActiveRecording();

        if (Recordings.Contains(entry))
            Recordings.Remove(entry);
    }

    /// <summary>
    /// Switching flowlines off goes through the binding, so FlowlinesMode_PropertyChanged restores
    /// mesh drawing.
    /// </summary>
    private void DisableFlowlinesMode(string reason = null)
    {
        if (!FlowlinesMode.Active)
            return;

        if (!string.IsNullOrWhiteSpace(reason))
            RhinoApp.WriteLine(reason);

        FlowlinesMode.Active = false;
    }

    /// <summary>
    /// Stormwater statistics cover the full simulation domain.
    /// </summary>
    public void SelectStatisticsArea()
    {
        RhinoApp.WriteLine("Stormwater statistics currently use the full simulated wet surface.");
    }

    /// <summary>
    /// Statistics always cover the whole grid, so clearing the selection only recomputes with fresh
    /// readbacks.
    /// </summary>
    public void ClearStatisticsSelection()
    {
        StatisticsSelection = null;

        lock (_solverLock)
        {
            RefreshCurrentStatisticsLocked(readLiveBuffers: true);
        }
    }

    private void ClearStatistics()
    {
        // No event is raised when statistics are already clear, which avoids redundant UI
        // refreshes.
        if (LatestStatistics is null)
            return;

        LatestStatistics = null;
        // Listeners are UI code, so the event is marshalled to the UI thread; LatestStatistics
        // itself changes at once on the calling thread.
        RhinoApp.InvokeOnUiThread(() => StatisticsUpdated?.Invoke(this, null));
    }

    private void PublishStatistics(AnalysisStatisticsResult result)
    {
        LatestStatistics = result;
        RhinoApp.InvokeOnUiThread(() => StatisticsUpdated?.Invoke(this, result));
    }

    /// <summary>
    /// Flowlines are coloured by speed, so statistics switch to velocity whenever either velocity
    /// view is on.
    /// </summary>
    private bool UseVelocityStatistics
        => VelocityMode.Active || FlowlinesMode.Active;

    /// <summary>
    /// Reads live depth and momentum from the solver into the host cache; the caller must hold
    /// _solverLock. Depth takes the array the solver returns, while the momentum arrays are reused
    /// and only reallocated when missing or shorter than the grid.
    /// </summary>
    private void RefreshLiveResultBuffersLocked()
    {
        var count = _gridWidth * _gridHeight;
        if (_solver is null || count <= 0)
            return;

        _cachedDepth = _solver.GetWaterDepth();

        if (_cachedMomentumQx is null)
            _cachedMomentumQx = new float[count];
        if (_cachedMomentumQy is null)
            _cachedMomentumQy = new float[count];
        if (_cachedMomentumQx.Length < count)
            _cachedMomentumQx = new float[count];
        if (_cachedMomentumQy.Length < count)
            _cachedMomentumQy = new float[count];

        _solver.GetWaterMomentum(_cachedMomentumQx, _cachedMomentumQy);
    }

    /// <summary>
    /// Recomputes and publishes statistics for what is on screen; the caller must hold _solverLock.
    /// The order is: device histogram when not scrubbing; otherwise host buffers, the scrub frame
    /// while scrubbing or the live cache (refreshed when asked or stale). Any missing input clears
    /// the published statistics instead of publishing partial data.
    /// </summary>
    private void RefreshCurrentStatisticsLocked(bool readLiveBuffers)
    {
        var count = _gridWidth * _gridHeight;
        // Any missing grid, mask or cell size means nothing meaningful can be counted.
        if (_solver is null || _terrainMask is null || _terrainMask.Length < count || count <= 0 || _cellSizeMeters <= 0f)
        {
            ClearStatistics();
            return;
        }

        var velocityMode = UseVelocityStatistics;

        // Device statistics are skipped while scrubbing because the tick uploads the saved live
        // state before each step, so the GPU can hold a different state from the frame shown.
        if (!_isScrubbing
            && TryBuildStormwaterStatisticsOnDevice(velocityMode, count, out var gpuResult))
        {
            // The device ran but found no cell deep enough, which clears rather than publishing an
            // empty table.
            if (gpuResult is null)
                ClearStatistics();
            else
                PublishStatistics(gpuResult);
            return;
        }

        float[] depth;
        float[] qx = null;
        float[] qy = null;

        // The scrub frame is used only if it covers the whole grid; otherwise the live cache
        // serves.
        if (_isScrubbing && _scrubDepthBuffer is not null && _scrubDepthBuffer.Length >= count)
        {
            depth = _scrubDepthBuffer;
            if (velocityMode)
            {
                qx = _scrubMomentumQx;
                qy = _scrubMomentumQy;
            }
        }
        else
        {
            // A forced read, or a cache too short for the grid (or missing momentum in velocity
            // mode), triggers a fresh readback.
            if (readLiveBuffers ||
                _cachedDepth is null ||
                _cachedDepth.Length < count ||
                (velocityMode &&
                 (
                     _cachedMomentumQx is null ||
                     _cachedMomentumQx.Length < count ||
                     _cachedMomentumQy is null ||
                     _cachedMomentumQy.Length < count)))
            {
                RefreshLiveResultBuffersLocked();
            }

            depth = _cachedDepth;
            if (velocityMode)
            {
                qx = _cachedMomentumQx;
                qy = _cachedMomentumQy;
            }
        }

        // Final length checks protect the per-cell loop from short arrays when readbacks failed.
        if (depth is null || depth.Length < count)
        {
            ClearStatistics();
            return;
        }

        if (velocityMode && (qx is null || qy is null || qx.Length < count || qy.Length < count))
        {
            ClearStatistics();
            return;
        }

        // A null result means no cell passed the depth threshold.
        var result = BuildStormwaterStatistics(depth, qx, qy, count, velocityMode);
        if (result is null)
        {
            ClearStatistics();
            return;
        }

        PublishStatistics(result);
    }

    /// <summary>
    /// CPU histogram of the displayed metric over valid cells at least 1 mm deep. Speed is |q| /
    /// depth: qx 0.3, qy 0.4, depth 0.5 gives 1.0 m/s. Depth is shown in mm. Cells that fail the
    /// legend filter still count in the population but not in any bucket, so percentages stay
    /// relative to the whole wet area.
    /// </summary>
    private AnalysisStatisticsResult BuildStormwaterStatistics(
        float[] depth,
        float[] qx,
        float[] qy,
        int count,
        bool velocityMode)
    {
        var gradient = velocityMode ? VelocityGradient : Gradient;
        ResolveStormwaterBucketLayout(gradient, out var legendMin, out var legendMax, out var bucketWidth);

        // Bucket counts match STORMWATER_STATS_BUCKET_COUNT, the same size the device path fills.
        var bucketCounts = new int[STORMWATER_STATS_BUCKET_COUNT];
        var statisticsPopulationCount = 0;
        var filterActive = gradient.IsFilterActive;

        for (int i = 0; i < count; i++)
        {
            if (!IsStormwaterStatisticsCellValid(i, count))
                continue;

            var d = depth[i];
            // The 1 mm floor keeps dry cells out, and also guards the speed division from tiny
            // depths.
            if (float.IsNaN(d) || float.IsInfinity(d) || d < STORMWATER_STATS_MIN_DEPTH_METERS)
                continue;

            float metric;
            if (velocityMode)
                metric = MathF.Sqrt(qx[i] * qx[i] + qy[i] * qy[i]) / d;
            else
                metric = d * 1000f;

            if (float.IsNaN(metric) || float.IsInfinity(metric))
                continue;

            // Population is counted before filtering; it is the denominator for every percentage.
            statisticsPopulationCount++;

            if (filterActive && !gradient.IsValueInFilter(metric))
                continue;

            // With a 0–500 mm legend the bucket width is 50, so 120 mm → floor(2.4) = bucket 2.
            // Values above the maximum clamp into the last bucket and values below the minimum
            // into the first.
            var bucketIndex = (int)Math.Floor((metric - legendMin) / bucketWidth);
            bucketIndex = Math.Clamp(bucketIndex, 0, STORMWATER_STATS_BUCKET_COUNT - 1);
            bucketCounts[bucketIndex]++;
        }

        return BuildStormwaterStatisticsFromHistogram(
            bucketCounts,
            statisticsPopulationCount,
            velocityMode,
            legendMin,
            legendMax,
            bucketWidth,
            filterActive);
    }

    /// <summary>
    /// Bucket count is shared by the CPU loop, the device call and the result object.
    /// </summary>
    private const int STORMWATER_STATS_BUCKET_COUNT = 10;
    /// <summary>
    /// Depths under 1 mm count as dry for statistics and baking.
    /// </summary>
    private const float STORMWATER_STATS_MIN_DEPTH_METERS = 0.001f;

    /// <summary>
    /// Turns the gradient's legend range into ten equal buckets. An inverted or equal range becomes
    /// min to min+1, so min = max = 5 gives width 0.1; a non-finite width falls back to 1.
    /// </summary>
    private static void ResolveStormwaterBucketLayout(
        GradientBinding gradient,
        out float legendMin,
        out float legendMax,
        out float bucketWidth)
    {
        legendMin = (float)gradient.MinValue.CurrentValue;
        legendMax = (float)gradient.MaxValue.CurrentValue;

        if (legendMax <= legendMin)
            legendMax = legendMin + 1f;

        bucketWidth = (legendMax - legendMin) / STORMWATER_STATS_BUCKET_COUNT;
        if (bucketWidth <= 0f || float.IsNaN(bucketWidth) || float.IsInfinity(bucketWidth))
            bucketWidth = 1f;
    }

    /// <summary>
    /// Turns a bucket histogram into display rows. Area per bucket is count × cell area in square
    /// model units, each row's percentage is relative to the whole population, and bar length is
    /// relative to the largest shown bucket. A final Total row is appended. Returns null when the
    /// population is empty.
    /// </summary>
    private AnalysisStatisticsResult BuildStormwaterStatisticsFromHistogram(
        int[] histogram,
        int populationValidCount,
        bool velocityMode,
        float legendMin,
        float legendMax,
        float bucketWidth,
        bool filterActive)
    {
        var cellArea = (double)_cellSize * (double)_cellSize;
        var totalPopulationAreaSquareModelUnits = populationValidCount * cellArea;
        // An empty population, or a zero cell size, gives no meaningful percentages, so no result
        // is built.
        if (populationValidCount == 0 || totalPopulationAreaSquareModelUnits <= 0)
            return null;

        var renderedCount = 0;
        for (int i = 0; i < histogram.Length; i++)
            renderedCount += histogram[i];

        var renderedAreaSquareModelUnits = renderedCount * cellArea;
        var gradient = velocityMode ? VelocityGradient : Gradient;
        // Only an active filter trims empty edge buckets; otherwise all ten rows are considered,
        // and empty ones are skipped below.
        ResolveStormwaterDisplayRange(histogram, filterActive, out var displayStartIndex, out var displayEndIndex);
        // 256 samples give finer colour matching than the 64-entry tables; row colours are picked
        // at each bucket's centre.
        var gradientSamples = gradient.ToArray(256);
        var buckets = new List<AnalysisStatistic>(Math.Max(1, displayEndIndex - displayStartIndex) + 1);

        // The largest shown bucket sets full bar length; it stays 0 when all are empty, which
        // keeps bar fractions at 0.
        var maxBucketArea = 0d;
        for (int i = displayStartIndex; i < displayEndIndex; i++)
            maxBucketArea = Math.Max(maxBucketArea, histogram[i] * cellArea);

        var usagePercentSum = 0d;
        for (int i = displayStartIndex; i < displayEndIndex; i++)
        {
            var bucketArea = histogram[i] * cellArea;
            if (bucketArea <= 0)
                continue;

            usagePercentSum += bucketArea;

            // Example: 200 cells in a bucket out of 800 in the population gives 25%, whatever cell
            // size is used.
            var usagePercent = 100.0 * bucketArea / totalPopulationAreaSquareModelUnits;
            var barFraction = maxBucketArea > 0 ? bucketArea / maxBucketArea : 0.0;
            var bucketStart = legendMin + bucketWidth * i;
            var bucketEnd = bucketStart + bucketWidth;
            // Bucket centre normalized to the legend: bucket 2 of 0–500 mm has centre 125 → 0.25 →
            // sample index (int)(0.25 × 255) = 63.
            var normalized = (bucketStart + bucketWidth * 0.5f - legendMin) / (legendMax - legendMin);
            buckets.Add(new AnalysisStatistic(
                $"{FormatStormwaterStatValue(bucketStart, velocityMode)}\u2009–\u2009{FormatStormwaterStatValue(bucketEnd, velocityMode)}",
                bucketArea,
                usagePercent,
                barFraction,
                SampleStormwaterGradientColor(gradientSamples, normalized)));
        }

        // Share of the population that landed in any bucket; below 100% only when the legend
        // filter excluded cells.
        var rangePercentOfTotal = 100.0 * renderedAreaSquareModelUnits / totalPopulationAreaSquareModelUnits;
        buckets.Add(new AnalysisStatistic(
            "Total",
            usagePercentSum,
            rangePercentOfTotal,
            0,
            0,
            isTotalRow: true));

        // The note tells users that filtered-out cells still count in the denominator.
        var note = filterActive
            ? "Legend filter active. Percentages still refer to the full model."
            : null;

        return new AnalysisStatisticsResult(
            buckets.AsReadOnly(),
            histogram,
            populationValidCount,
            STORMWATER_STATS_BUCKET_COUNT,
            note);
    }

    /// <summary>
    /// Uploads, once per solver or surface change, a byte mask with 1 for cells that statistics may
    /// count. Returns false when there is no solver or mask or the solver rejects it, which sends
    /// statistics down the CPU path.
    /// </summary>
    private bool EnsureStatisticsMaskUploaded(int count)
    {
        if (_statisticsMaskUploaded)
            return true;

        if (_solver is null || _terrainMask is null || _terrainMask.Length < count)
            return false;

        // The same validity rule as the CPU loop, so both paths count the same cells.
        var maskBytes = new byte[count];
        for (int i = 0; i < count; i++)
            maskBytes[i] = (byte)(IsStormwaterStatisticsCellValid(i, count) ? 1 : 0);

        if (!_solver.TrySetStatisticsMask(maskBytes))
            return false;

        _statisticsMaskUploaded = true;
        return true;
    }

    /// <summary>
    /// Asks the solver for the histogram and population count and builds rows from them. It returns
    /// false when the device path is unavailable, so the caller falls back to the CPU. A true
    /// return with a null result means the device found no population.
    /// </summary>
    private bool TryBuildStormwaterStatisticsOnDevice(
        bool velocityMode,
        int count,
        out AnalysisStatisticsResult result)
    {
        result = null;

        if (_solver is null || !EnsureStatisticsMaskUploaded(count))
            return false;

        var gradient = velocityMode ? VelocityGradient : Gradient;
        // The raw legend range is passed alongside the adjusted bucket layout; the solver takes
        // both.
        var legendMin = (float)gradient.MinValue.CurrentValue;
        var legendMax = (float)gradient.MaxValue.CurrentValue;
        ResolveStormwaterBucketLayout(gradient, out var statsLegendMin, out var statsLegendMax, out var bucketWidth);
        var filterActive = gradient.IsFilterActive;

        var bucketCounts = new int[STORMWATER_STATS_BUCKET_COUNT];
        // The filter bounds are always passed, and filterActive tells the device whether to apply
        // them.
        if (!_solver.TryComputeStatistics(
            velocityMode,
            STORMWATER_STATS_MIN_DEPTH_METERS,
            statsLegendMin,
            bucketWidth,
            STORMWATER_STATS_BUCKET_COUNT,
            legendMin,
            legendMax,
            filterActive,
            (float)gradient.FilterStart.CurrentValue,
            (float)gradient.FilterEnd.CurrentValue,
            bucketCounts,
            out var statisticsPopulationCount))
            return false;

        result = BuildStormwaterStatisticsFromHistogram(
            bucketCounts,
            statisticsPopulationCount,
            velocityMode,
            statsLegendMin,
            statsLegendMax,
            bucketWidth,
            filterActive);
        return true;
    }

    /// <summary>
    /// A cell counts when it is inside the grid, marked valid in the terrain mask and not typed
    /// NoData. Missing or short surface types do not exclude a valid cell.
    /// </summary>
    private bool IsStormwaterStatisticsCellValid(int index, int count)
    {
        if (index < 0 || index >= count)
            return false;

        if (_terrainMask is null || index >= _terrainMask.Length || !_terrainMask[index])
            return false;

        return _surfaceTypes is null
            || index >= _surfaceTypes.Length
            || _surfaceTypes[index] != (byte)StormwaterSurfaceType.NoData;
    }

    /// <summary>
    /// Finds the span from the first to the last non-empty bucket when trimming:
    /// [0,0,3,5,0,1,0,0,0,0] gives start 2 and end 6 (exclusive). If every bucket is empty the span
    /// is empty, so only the Total row is produced.
    /// </summary>
    private static void ResolveStormwaterDisplayRange(
        int[] histogram,
        bool trimEdges,
        out int startIndex,
        out int endIndexExclusive)
    {
        startIndex = 0;
        endIndexExclusive = histogram is not null ? histogram.Length : 0;

        // Without trimming the full histogram span is kept.
        if (!trimEdges || histogram is null || histogram.Length == 0)
            return;

        var first = -1;
        var last = -1;

        for (int i = 0; i < histogram.Length; i++)
        {
            if (histogram[i] > 0)
            {
                first = i;
                break;
            }
        }

        for (int i = histogram.Length - 1; i >= 0; i--)
        {
            if (histogram[i] > 0)
            {
                last = i;
                break;
            }
        }

        if (first < 0 || last < 0)
        {
            startIndex = 0;
            endIndexExclusive = 0;
            return;
        }

        startIndex = first;
        endIndexExclusive = last + 1;
    }

    /// <summary>
    /// Maps 0–1 onto the sample array with clamping; no samples returns 0.
    /// </summary>
    private static int SampleStormwaterGradientColor(System.Drawing.Color[] samples, float normalized)
    {
        if (samples is null || samples.Length == 0)
            return 0;

        var index = Math.Clamp(
            (int)(Math.Clamp(normalized, 0f, 1f) * (samples.Length - 1)),
            0,
            samples.Length - 1);
        return samples[index].ToArgb();
    }

    /// <summary>
    /// Speed shows two decimals. Depth shows a whole number when within 0.001 of one (50 → "50")
    /// and otherwise one decimal (12.5 → "12.5").
    /// </summary>
    private static string FormatStormwaterStatValue(float value, bool velocityMode)
    {
        if (velocityMode)
            return value.ToString("0.00");

        if (Math.Abs(value - MathF.Round(value)) < 0.001f)
            return MathF.Round(value).ToString("0");

        return value.ToString("0.#");
    }

    /// <summary>
    /// Returns depth for baking. The scrub frame is copied so the bake never shares the array the
    /// display keeps updating; otherwise the solver's live depth is read.
    /// </summary>
    private float[] GetCurrentDepthBuffer(int count)
    {
        if (_isScrubbing && _scrubDepthBuffer is not null && _scrubDepthBuffer.Length >= count)
        {
            var bakeDepth = new float[count];
            Array.Copy(_scrubDepthBuffer, bakeDepth, count);
            return bakeDepth;
        }

        return _solver.GetWaterDepth();
    }

    /// <summary>
    /// Builds a static mesh of the water surface. There is one vertex per cell at origin + index ×
    /// cell size, raised by the depth converted to model units (negative depths count as 0).
    /// Texture coordinates sit at pixel centres, so each cell maps to one pixel of the bake
    /// texture.
    /// </summary>
    private Mesh CreateBakeMesh(float[] depth, int count)
    {
        var bakeMesh = new Mesh();
        for (int y = 0; y < _gridHeight; y++)
        {
            for (int x = 0; x < _gridWidth; x++)
            {
                var i = y * _gridWidth + x;
                // Depth is in meters and terrain in model units, so depth is converted before
                // adding.
                var t = i < count ? ConvertMetersToModelLength(Math.Max(0.0f, depth[i])) : 0.0f;
                var z = _terrain[i] + t;
                bakeMesh.Vertices.Add(_domainOriginX + x * _cellSize, _domainOriginY + y * _cellSize, z);
                // Pixel-centre coordinates: with width 4, x = 0 maps to 0.125 and x = 3 to 0.875.
                bakeMesh.TextureCoordinates.Add((x + 0.5f) / _gridWidth, (y + 0.5f) / _gridHeight);
            }
        }

        // Each grid square gives up to two triangles (bl-br-tr and bl-tr-tl), each only when all
        // its corners are valid and the triangle passes the building checks.
        for (int y = 0; y < _gridHeight - 1; y++)
        {
            for (int x = 0; x < _gridWidth - 1; x++)
            {
                var bl = y * _gridWidth + x;
                var br = bl + 1;
                var tl = bl + _gridWidth;
                var tr = tl + 1;

                var blValid = IsTerrainCellValid(bl);
                var brValid = IsTerrainCellValid(br);
                var tlValid = IsTerrainCellValid(tl);
                var trValid = IsTerrainCellValid(tr);

                if (blValid && brValid && trValid && CanDrawStormwaterTriangle(bl, br, tr))
                    bakeMesh.Faces.AddFace(bl, br, tr);

                if (blValid && trValid && tlValid && CanDrawStormwaterTriangle(bl, tr, tl))
                    bakeMesh.Faces.AddFace(bl, tr, tl);
            }
        }

        // Compact removes vertices that no face uses, which drops invalid cells added above.
        bakeMesh.Normals.ComputeNormals();
        bakeMesh.Compact();
        return bakeMesh;
    }

    /// <summary>
    /// Rejects triangles that would cast a long vertical "beam" across a building
    /// facade:
    ///
    /// 1. Mixed-surface triangles (some vertices terrain, some building).
    /// 2. Building-only triangles whose Z relief exceeds 2 × cell size
    ///    (at least 1 model unit).
    /// </summary>
    private bool CanDrawStormwaterTriangle(int a, int b, int c)
    {
        // Without full surface-type data for all three corners the triangle is kept.
        if (_surfaceTypes is null ||
            a >= _surfaceTypes.Length ||
            b >= _surfaceTypes.Length ||
            c >= _surfaceTypes.Length)
        {
            return true;
        }

        var aBld = _surfaceTypes[a] == (byte)StormwaterSurfaceType.Building;
        var bBld = _surfaceTypes[b] == (byte)StormwaterSurfaceType.Building;
        var cBld = _surfaceTypes[c] == (byte)StormwaterSurfaceType.Building;

        var anyBuilding = aBld || bBld || cBld;
        var allBuilding = aBld && bBld && cBld;

        // Mixed building and terrain triangles are dropped.
        if (anyBuilding && !allBuilding)
            return false;

        // Terrain-only triangles are always kept; only all-building triangles get the relief test.
        if (!allBuilding || _terrain is null || _terrain.Length <= Math.Max(a, Math.Max(b, c)))
            return true;

        var minZ = Math.Min(_terrain[a], Math.Min(_terrain[b], _terrain[c]));
        var maxZ = Math.Max(_terrain[a], Math.Max(_terrain[b], _terrain[c]));
        // Allowed relief is twice the cell size but at least 1 model unit: cell 0.2 → 1, cell 2 →
        // 4.
        var maxAllowedRelief = Math.Max(1f, _cellSize * 2f);
        return maxZ - minZ <= maxAllowedRelief;
    }

    /// <summary>
    /// Colours one RGBA pixel per cell from the active gradient, with filtered entries muted, for
    /// the bake texture. Invalid cells and cells under 1 mm stay all zero.
    /// </summary>
    private byte[] CreateBakePixels(float[] depth, float[] qx, float[] qy, int count, bool velocityMode)
    {
        var gradient = velocityMode ? VelocityGradient : Gradient;
        var colors = gradient.ToArray(COLOR_TABLE_SIZE);
        // Bake colours use the same filtered 64-entry table the GPU colouring uses, so the bake
        // matches the viewport.
        GradientBinding.ApplyFilter(colors, gradient.FilterStart.CurrentValue, gradient.FilterEnd.CurrentValue, _mutedColor);

        var pixels = new byte[count * 4];
        if (colors.Length == 0)
            return pixels;

        // Ranges are floored at 0.0001 so the normalizing divisions below never divide by zero.
        var depthRange = Math.Max(0.0001f, (float)MaxDepth.CurrentValue / 1000.0f);
        var velocityRange = Math.Max(0.0001f, (float)MaxVelocity.CurrentValue);
        // Without momentum arrays the bake falls back to depth colouring.
        velocityMode = velocityMode && qx is not null && qy is not null;

        for (int i = 0; i < count; i++)
        {
            if (!IsTerrainCellValid(i))
                continue;

            var d = depth[i];
            // Shallower than 1 mm stays transparent.
            if (d < STORMWATER_STATS_MIN_DEPTH_METERS)
                continue;

            float normalized;
            if (velocityMode)
            {
                var velocity = MathF.Sqrt(qx[i] * qx[i] + qy[i] * qy[i]) / d;
                normalized = Math.Clamp(velocity / velocityRange, 0.0f, 1.0f);
            }
            else
            {
                // Depth uses a square-root curve: range 0.5 m and depth 0.125 m gives sqrt(0.25) =
                // 0.5, so shallow water gets more of the colour ramp.
                normalized = Math.Clamp(MathF.Sqrt(d / depthRange), 0.0f, 1.0f);
            }

            // 0.5 × 63 → index 31 in the 64-entry table.
            var colorIndex = Math.Clamp((int)(normalized * (colors.Length - 1)), 0, colors.Length - 1);
            var color = colors[colorIndex];

            var offset = i * 4;
            pixels[offset] = color.R;
            pixels[offset + 1] = color.G;
            pixels[offset + 2] = color.B;
            pixels[offset + 3] = color.A;
        }

        return pixels;
    }

    /// <summary>
    /// Filter start or end changes take the same path as other gradient changes.
    /// </summary>
    private void GradientFilter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        => Gradient_PropertyChanged(sender, e);

    /// <summary>
    /// MaxDepth changes feed the legend maximum, update the solver's depth range in meters and
    /// recolour the current surface when depth is displayed. Statistics are queued for idle when
    /// they show depth.
    /// </summary>
    private void DepthRange_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Sync Gradient.MaxValue to match MaxDepth
        if (Gradient.MaxValue.CurrentValue != MaxDepth.CurrentValue)
            Gradient.MaxValue.CurrentValue = MaxDepth.CurrentValue;

        // The lock is taken after the gradient sync; the nested gradient handler, if it fires,
        // takes the lock by itself first.
        lock (_solverLock)
        {
            if (_solver is not null)
            {
                _solver.SetDepthRange((float)MaxDepth.CurrentValue / 1000.0f);
                // Rescale already-mapped depths through the new range on GPU so the
                // whole surface is recoloured, not only cells processed in future frames.
                if (!VelocityMode.Active)
                    RefreshDisplayedSurfaceColorsLocked();
            }
        }
        // Velocity statistics do not depend on the depth range, so they are not recomputed here.
        if (!UseVelocityStatistics)
            ScheduleDeferredStatistics();
        AnalysisViewportUpdateScheduler.RequestRedraw();
    }

    /// <summary>
    /// True while a ComputeDeferredStatistics subscription to RhinoApp.Idle is pending.
    /// </summary>
    private bool _deferredStatisticsPending;

    /// <summary>
    /// Schedule statistics work for the next idle tick, so a flurry of change
    /// events coalesces into a single scan.
    /// </summary>
    private void ScheduleDeferredStatistics()
    {
        // A second request while one is pending is dropped; the single idle pass reads current
        // state anyway.
        if (_deferredStatisticsPending)
            return;
        _deferredStatisticsPending = true;
        RhinoApp.Idle += ComputeDeferredStatistics;
    }

    /// <summary>
    /// Runs once on idle: it unsubscribes first so it does not repeat, then recomputes from fresh
    /// readbacks if a solver exists.
    /// </summary>
    private void ComputeDeferredStatistics(object sender, EventArgs e)
    {
        RhinoApp.Idle -= ComputeDeferredStatistics;
        _deferredStatisticsPending = false;
        lock (_solverLock)
        {
            if (_solver is not null)
                RefreshCurrentStatisticsLocked(readLiveBuffers: true);
        }
    }

    /// <summary>
    /// Builds the depth colour table as 64 entries × 4 floats (256 values) in 0–1, with entries
    /// outside the legend filter replaced by the muted grey.
    /// </summary>
    private void GenerateColors()
    {
        var colors = Gradient.ToArray(COLOR_TABLE_SIZE);
        GradientBinding.ApplyFilter(colors, Gradient.FilterStart.CurrentValue, Gradient.FilterEnd.CurrentValue, _mutedColor);

        // The solver receives this flat layout with COLOR_TABLE_SIZE as the entry count.
        _colorTableFlat = new float[colors.Length * 4];
        for (int i = 0; i < colors.Length; i++)
        {
            _colorTableFlat[i * 4] = colors[i].R / 255.0f;
            _colorTableFlat[i * 4 + 1] = colors[i].G / 255.0f;
            _colorTableFlat[i * 4 + 2] = colors[i].B / 255.0f;
            _colorTableFlat[i * 4 + 3] = colors[i].A / 255.0f;
        }
    }

    /// <summary>
    /// Same layout for the velocity gradient; only the active one is pushed to the solver.
    /// </summary>
    private void GenerateVelocityColors()
    {
        var colors = VelocityGradient.ToArray(COLOR_TABLE_SIZE);
        GradientBinding.ApplyFilter(colors, VelocityGradient.FilterStart.CurrentValue, VelocityGradient.FilterEnd.CurrentValue, _mutedColor);

        _velocityColorTableFlat = new float[colors.Length * 4];
        for (int i = 0; i < colors.Length; i++)
        {
            _velocityColorTableFlat[i * 4] = colors[i].R / 255.0f;
            _velocityColorTableFlat[i * 4 + 1] = colors[i].G / 255.0f;
            _velocityColorTableFlat[i * 4 + 2] = colors[i].B / 255.0f;
            _velocityColorTableFlat[i * 4 + 3] = colors[i].A / 255.0f;
        }
    }

    /// <summary>
    /// Sends the table that matches the current colour mode; without a solver the tables wait for
    /// the next start.
    /// </summary>
    private void PushActiveColorTable()
    {
        if (_solver is null)
            return;

        var flat = VelocityMode.Active ? _velocityColorTableFlat : _colorTableFlat;
        if (flat is not null)
            _solver.SetColorTable(flat, COLOR_TABLE_SIZE);
    }

    /// <summary>
    /// Recolours the surface on screen with the current table and range; the caller must hold
    /// _solverLock. In flowline mode only the table is pushed, because the mesh is not drawn.
    /// </summary>
    private void RefreshDisplayedSurfaceColorsLocked()
    {
        if (_solver is null)
            return;

        PushActiveColorTable();

        // Flowlines take their colours through the conduit, not GPU surface colouring.
        if (FlowlinesMode.Active)
            return;

        if (VelocityMode.Active)
            _solver.ColorizeVelocityOnGPU();
        else
            _solver.ColorizeDepthOnGPU();

        ComputeSurfaceVerticesLocked();
        MarkSurfaceDisplayDirty();
    }

    /// <summary>
    /// Dirty flags tell the conduit to fetch new results on its next draw.
    /// </summary>
    private void MarkSurfaceDisplayDirty()
    {
        _conduit?.MarkSurfaceResultsDirty();
    }

    private void MarkFlowlineDisplayDirty()
    {
        _conduit?.MarkFlowlineResultsDirty();
    }

    /// <summary>
    /// Only the buffer being drawn is marked, based on flowline mode.
    /// </summary>
    private void MarkCurrentDisplayDirty()
    {
        if (FlowlinesMode.Active)
        {
            MarkFlowlineDisplayDirty();
            return;
        }

        MarkSurfaceDisplayDirty();
    }

    /// <summary>
    /// Switching colour mode recolours with the other table and recomputes statistics for the other
    /// metric from fresh readbacks.
    /// </summary>
    private void VelocityMode_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        lock (_solverLock)
        {
            RefreshDisplayedSurfaceColorsLocked();
            RefreshCurrentStatisticsLocked(readLiveBuffers: true);
        }

        RhinoDoc.ActiveDoc?.RedrawFast();
    }

    /// <summary>
    /// Builds one baked mesh-and-texture item from the displayed state, and hands statistics for
    /// the same buffers to the optional callback. The lock is held throughout so depth, momentum
    /// and colours come from the same frame. An empty list means there was no usable grid.
    /// </summary>
    internal List<AnalysisBakeItem> CreateBakeItems(bool? velocityModeOverride = null, Action<AnalysisStatisticsResult> onStatistics = null)
    {
        lock (_solverLock)
        {
            var items = new List<AnalysisBakeItem>();
            var count = _gridWidth * _gridHeight;
            // Baking needs at least a 2 × 2 grid to form any face, and a positive cell size.
            if (_solver is null || _terrain is null || _terrain.Length < count || _gridWidth < 2 || _gridHeight < 2 || _cellSize <= 0.0f)
                return items;

            var depth = GetCurrentDepthBuffer(count);
            if (depth is null || depth.Length < count)
                return items;

            // The override lets callers bake the other metric without changing the view.
            var velocityMode = velocityModeOverride ?? VelocityMode.Active;
            float[] qx = null;
            float[] qy = null;
            if (velocityMode)
            {
                qx = new float[count];
                qy = new float[count];
                // While scrubbing, use the scrub momentum buffer so the baked
                // velocity colours match the displayed frame.
                if (_isScrubbing && _scrubMomentumQx is not null && _scrubMomentumQy is not null
                    && _scrubMomentumQx.Length >= count && _scrubMomentumQy.Length >= count)
                {
                    Array.Copy(_scrubMomentumQx, qx, count);
                    Array.Copy(_scrubMomentumQy, qy, count);
                }
                else
                {
                    _solver.GetWaterMomentum(qx, qy);
                }
            }

            // Mesh and pixels share one depth array, so texture and geometry come from the same
            // frame.
            var bakeMesh = CreateBakeMesh(depth, count);
            var pixels = CreateBakePixels(depth, qx, qy, count, velocityMode);
            // The texture is grid-sized, one pixel per cell, matching the mesh's texture
            // coordinates.
            var texture = new AnalysisBakeTexture(Guid.NewGuid(), pixels, _gridWidth, _gridHeight, AnalysisBakePixelOrder.Rgba32);
            items.Add(new AnalysisBakeItem(Guid.Empty, bakeMesh, texture, velocityMode ? "syrarix Stormwater Velocity" : "syrarix Stormwater Depth"));

            // Statistics come from the baked buffers rather than from the latest live state.
            onStatistics?.Invoke(BuildStormwaterStatistics(depth, qx, qy, count, velocityMode));

            return items;
        }
    }

    /// <summary>
    /// Public starts differ only in whether snapshots are recorded.
    /// </summary>
    public void StartSimulation()
    {
        StartSimulation(false);
    }

    public void StartRecording()
    {
        StartSimulation(true);
    }

    private void StartSimulation(bool recordingRequested)
    {
        // With no terrain meshes any old run and sampled grid are cleared instead.
        if (!AnalysisMeshesIds.Any())
        {
            StopSimulation();
            ClearSampledTerrainState();
            return;
        }

        // The mode is not reset to live, so recording mode survives into the new run.
        SampleTerrainAndStart(resetModeToLive: false, recordingRequested: recordingRequested);
    }

    /// <summary>
    /// Starts the simulation with pre-loaded terrain data and grid parameters.
    /// </summary>
    public void StartSimulation(
        float[] terrain,
        int width,
        int height,
        float cellSize,
        float timestep = 0.01f,
        float roughness = 30f,
        float originX = 0,
        float originY = 0)
    {
        // When DeferUntilModuleActivated returns true, it has been given a lambda that repeats
        // this exact call, and this call returns without starting.
        if (DeferUntilModuleActivated(() => StartSimulation(
            terrain,
            width,
            height,
            cellSize,
            timestep,
            roughness,
            originX,
            originY)))
        {
            return;
        }

        // Pre-sampled input carries no masks; the core builds them from the terrain.
        StartSimulationCore(terrain, width, height, cellSize, timestep, roughness, originX, originY);
    }

    /// <summary>
    /// Creates and starts a solver from a sampled grid. It stops any previous run, fills in missing
    /// masks and surface types, rejects grids without valid elevation, builds the solver in meters,
    /// configures conduit, colours, flowlines and snapshot recording, and starts the timer. Any
    /// exception is logged and leaves no solver.
    /// </summary>
    private void StartSimulationCore(
        float[] terrain,
        int width,
        int height,
        float cellSize,
        float timestep = 0.01f,
        float roughness = 30f,
        float originX = 0,
        float originY = 0,
        bool recordingRequested = false,
        bool[] terrainMask = null,
        bool[] buildingMask = null,
        byte[] surfaceTypes = null)
    {
        // StopSimulation takes the lock itself and posts conduit cleanup to the UI thread, so it
        // runs before this method takes the lock.
        StopSimulation();
        // Recomputed below, after flowlines may have been switched off for recording.
        _recordingCaptureEnabled = recordingRequested && IsRecordingMode.Active && !FlowlinesMode.Active;
        _recordingEntryCreatedForCurrentRun = false;
        RunElapsedTime.CurrentValue = 0;

        lock (_solverLock)
        {
            try
            {
                // Missing or short masks are derived: validity from elevations, no buildings, and
                // surface types from both.
                var count = width * height;
                if (terrainMask is null || terrainMask.Length < count)
                    TryBuildTerrainMask(terrain, count, out terrainMask);
                if (buildingMask is null || buildingMask.Length < count)
                    buildingMask = new bool[count];
                if (surfaceTypes is null || surfaceTypes.Length < count)
                    surfaceTypes = BuildSurfaceTypes(terrainMask, buildingMask, count);

                // A grid without any valid elevation clears the sampled state, and no solver is
                // created.
                if (!TryGetValidTerrainZRange(terrain, terrainMask, count, out var minZ, out var maxZ))
                {
                    ClearSampledTerrainState();
                    return;
                }

                // Grid fields are written only once the terrain is known to be usable, so a
                // rejected grid leaves the previous values to ClearSampledTerrainState.
                _terrain = terrain;
                _terrainMask = terrainMask;
                _buildingMask = buildingMask;
                _surfaceTypes = surfaceTypes;
                _gridWidth = width;
                _gridHeight = height;
                _cellSize = cellSize;
                // Example: cell 1000 model units in a millimeter model gives 1 m for the solver.
                _cellSizeMeters = ConvertModelLengthToMeters(cellSize);

                // Create GPU manager
                _solver = new Core.Geometry.StormwaterManager(
                    CreateSolverTerrainInMeters(terrain),
                    width, height, _cellSizeMeters, timestep, roughness);
                // The solver gets the surface types before any step, and the statistics mask flag
                // is reset for the new solver.
                _solver.SetSurfaceTypes(_surfaceTypes);
                _statisticsMaskUploaded = false;
                // Subscribe conduit to GPU-computed vertices (surface mode reads directly from GPU)
                _conduit.SetSolver(_solver);
                // The conduit gets the grid in model units; the display transform maps the
                // solver's meter vertices back to them.
                _conduit.SetGridDimensions(width, height, cellSize);
                _conduit.SetSurfaceData(_terrainMask, _terrain, _surfaceTypes);
                // Streaming on: the conduit expects results that keep changing every frame.
                _conduit.SetResultStreaming(true);
                // Z range comes from valid cells only, padded on top so rising water stays inside
                // the box.
                _conduit.SetBoundingBox(new BoundingBox(
                    originX, originY, minZ,
                    originX + width * cellSize, originY + height * cellSize, maxZ + GetStormwaterDisplayDepthPadding()));
                // The transform scales meters to model units and places the grid at its origin.
                _conduit.DisplayTransform = CreateStormwaterDisplayTransform(originX, originY);

                // Apply settings
                _solver.SetRainRate((float)RainIntensity.CurrentValue);
                // Settings are pushed before the first tick so the first batch already uses them.
                _solver.SetDepthRange((float)MaxDepth.CurrentValue / 1000.0f);
                _solver.SetVelocityRange((float)MaxVelocity.CurrentValue);

                // Generate and push color tables
                GenerateColors();
                // Both tables are rebuilt so that switching modes mid-run needs no rebuild.
                GenerateVelocityColors();
                PushActiveColorTable();

                // Recording supports surface playback only, so flowlines are switched off before
                // the capture flag is decided.
                if (IsRecordingMode.Active)
                {
                    DisableFlowlinesMode(
                        "Stormwater recording currently supports surface playback only. Switching flowlines off.");
                }

                // Evaluated again because DisableFlowlinesMode may have just turned flowlines off.
                _recordingCaptureEnabled = recordingRequested && IsRecordingMode.Active && !FlowlinesMode.Active;

                // Initialize flowlines if enabled
                if (FlowlinesMode.Active && !IsRecordingMode.Active)
                {
                    // The particle count and trail length given to the solver are also kept for
                    // the conduit and later resizes.
                    _activeParticleCount = (int)FlowlinesCount.CurrentValue;
                    _activeTrailLength = GetActiveFlowlineTrailLength();
                    _solver.EnableFlowlines(_activeParticleCount, _activeTrailLength);

                    // Update conduit for flowline rendering
                    _conduit.DrawMesh = false;
                    _conduit.DrawFlowlines = true;
                    _conduit.SetSimulationState(_activeParticleCount, _activeTrailLength);
                    _conduit.SetLineThickness((float)FlowlinesThickness.CurrentValue);

                    // Generate and push flowline colors
                    GenerateFlowlineColors();
                    _conduit.SetColors(_flowlineColors);
                    _conduit.SetVelocityRange(0.0f, (float)MaxVelocity.CurrentValue);
                }

                // Timeline and playback bindings start at zero for every run, recorded or not.
                ResetPlaybackBindings();
                // No native buffer exists yet on the new solver, so only host state is cleared.
                ClearSnapshotRecordingStateLocked(destroyNative: false);
                // If snapshot setup fails the run continues live: recording mode is switched off
                // and the timer returns to 33 ms.
                if (IsRecordingSurfaceMode && !TryInitializeSnapshotRecordingLocked(width, height))
                {
                    _recordingCaptureEnabled = false;
                    IsRecordingMode.Active = false;
                    UpdateTimerInterval();
                }

                // Start in live mode
                IsLive.Active = true;

                // Metric baselines are reset so the first speed reading measures this run only.
                IsSimulationRunning.Active = true;
                _lastMetricSimTime = 0;
                _lastMetricTime = DateTime.UtcNow;
                _lastLivePresentationTicks = 0;
                _conduit.Enabled = true;
                // _isRunning is set last, so a tick never sees a half-configured solver.
                _isRunning = true;

                // Start timer
                UpdateTimerInterval();
                // Called just before the timer starts, ahead of the first step.
                GpuSchedulingHint.MaybeShowOnce();
                _timer.Start();
            }
            catch (Exception ex)
            {
                // The exception type and message go to the Rhino command line; partial snapshot
                // state and the solver are released so later calls see no solver.
                RhinoApp.WriteLine($"Stormwater initialization failed: {ex.GetType().Name}: {ex.Message}");
                // Don't rethrow; report the failure and reset the simulation state.
                ClearSnapshotRecordingStateLocked(destroyNative: true);
                _recordingCaptureEnabled = false;
                _solver?.Dispose();
                _solver = null;
                _isRunning = false;
                IsSimulationRunning.Active = false;
            }
        }
    }

    public void PauseSimulation()
    {
        if (!_isRunning)
            return;

        // Stop the timer FIRST so no new ticks are queued while we flip the pause flag.
        _timer.Stop();
        // With the timer stopped no tick can step the solver; the GPU keeps its state for resume.
        IsPaused.Active = true;
        // Streaming off plus a dirty mark makes the conduit draw the paused frame once.
        _conduit.SetResultStreaming(false);
        MarkCurrentDisplayDirty();
    }

    /// <summary>
    /// Resumes only a run that was paused rather than stopped; the interval is reapplied in case
    /// recording mode changed meanwhile.
    /// </summary>
    public void ResumeSimulation()
    {
        if (!_isRunning)
            return;

        IsPaused.Active = false;
        _conduit.SetResultStreaming(true);
        UpdateTimerInterval();
        _timer.Start();
    }

    public void CancelSimulation()
    {
        // A start waiting for module activation is cancelled too, so it cannot start after the
        // cancel.
        CancelPendingModuleActivation();
        // Cancel keeps recorded snapshots for playback; the returned task is not awaited.
        _ = QueueModuleStop(preserveRecording: true);
    }

    /// <summary>
    /// A module stop discards any recorded playback.
    /// </summary>
    protected override Task StopModuleResourcesAsync()
    {
        return QueueModuleStop(preserveRecording: false);
    }

    /// <summary>
    /// Stops a run in two stages. Timer and conduit stop at once on the caller's thread; disposal
    /// runs on the thread pool, and the returned task completes when StopSimulation's UI-thread
    /// cleanup reports back. A call made while a stop is still pending returns the same task.
    /// </summary>
    private Task QueueModuleStop(bool preserveRecording)
    {
        if (!_moduleStopTask.IsCompleted)
            return _moduleStopTask;

        // Stopping the timer first keeps new ticks from stepping the solver while disposal is
        // queued.
        _timer.Stop();
        _isRunning = false;
        _conduit.Enabled = false;
        _conduit.SetResultStreaming(false);
        CancelPendingFlowlineLayoutUpdate();

        // RunContinuationsAsynchronously keeps awaiters from running inside the UI-thread cleanup
        // callback.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _moduleStopTask = completion.Task;

        Task.Run(() =>
        {
            try
            {
                bool hasRecordedPlayback;
                // Whether there is anything to preserve is decided under the lock, against the
                // current snapshot state.
                lock (_solverLock)
                    hasRecordedPlayback = preserveRecording && HasRecordedSnapshotPlaybackLocked();

                // The callback fires from the UI-thread part of StopSimulation with null or the
                // cleanup error.
                StopSimulation(hasRecordedPlayback, error =>
                {
                    if (error is null)
                        completion.TrySetResult();
                    else
                        completion.TrySetException(error);
                });
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        });

        return _moduleStopTask;
    }

    /// <summary>
    /// Stops the timer, then either keeps the solver for recorded playback or disposes it, and
    /// clears run caches; all of this under the lock. Binding, conduit and recording-entry updates
    /// are posted to the UI thread, and onStopped is called from there with any error.
    /// </summary>
    public void StopSimulation(
        bool preserveRecordedPlayback = false,
        Action<Exception> onStopped = null)
    {
        // The timer and flag are cleared before waiting on the lock, so a waiting tick returns
        // once it gets in.
        _timer.Stop();
        _isRunning = false;

        var preservedPlayback = false;
        var latestTimeMin = 0.0;
        var playbackDurationSeconds = 0.0;

        lock (_solverLock)
        {
            // Preservation can still fail, for example with no snapshots, and then the solver is
            // disposed like a normal stop.
            if (preserveRecordedPlayback)
                preservedPlayback = PreserveRecordedSnapshotPlaybackLocked(out latestTimeMin, out playbackDurationSeconds);

            // A plain stop also ends any loaded recording playback.
            if (!preservedPlayback)
            {
                _activePersistedRecording = null;
            }

            // The native snapshot buffer is destroyed while the solver still exists, then
            // flowlines are disabled, then the solver is disposed.
            if (!preservedPlayback && _solver is not null)
            {
                ClearSnapshotRecordingStateLocked(destroyNative: true);

                if (FlowlinesMode.Active)
                    _solver.DisableFlowlines();

                _solver.Dispose();
                _solver = null;
            }
            else if (!preservedPlayback)
            {
                // No solver: only host snapshot state is reset.
                ClearSnapshotRecordingStateLocked(destroyNative: false);
            }

            // Caches are cleared so lookups report "N/A" instead of values from a finished run.
            _activeParticleCount = 0;
            _cachedDepth = null;
            _cachedMomentumQx = null;
            _cachedMomentumQy = null;
            _terrainNeedsUpdate = false;
        }

        // Bindings and conduit belong to the UI thread. This part runs after the lock is released,
        // so a later call could change state between the two parts.
        RhinoApp.InvokeOnUiThread(() =>
        {
            Exception stopError = null;
            try
            {
                // A preserved run keeps its conduit data so the final frame stays visible.
                if (!preservedPlayback && _conduit is not null)
                {
                    _conduit.DisplayTransform = Transform.Identity;
                    _conduit.ClearData();
                    _conduit.Enabled = false;
                }

                IsPaused.Active = false;
                IsSimulationRunning.Active = false;

                // Playback bindings get the recorded duration, and the timeline jumps to the last
                // snapshot under the live-following guard so no scrub fires.
                if (preservedPlayback)
                {
                    PlaybackDuration.MaxValue = Math.Max(playbackDurationSeconds, 1.0 / RECORDING_FRAME_RATE);
                    PlaybackDuration.CurrentValue = playbackDurationSeconds;
                    _isLiveFollowing = true;
                    TimelinePosition.MaxValue = Math.Max(TimelinePosition.MaxValue, latestTimeMin);
                    TimelinePosition.CurrentValue = latestTimeMin;
                    _isLiveFollowing = false;

                    // Turning live off here makes IsLive_PropertyChanged enter scrubbing. When
                    // live was already off, the scrub flag is set directly and the timeline event
                    // is replayed with the index reset, which redraws the current frame.
                    if (IsLive.Active)
                    {
                        IsLive.Active = false;
                    }
                    else
                    {
                        _isScrubbing = true;
                        _lastDisplayedSnapshotIndex = -1;
                        TimelinePosition.InvokePropertyChange(nameof(NumericalBinding.CurrentValue));
                    }

                    // Saves and activates the recording once the bindings are set up.
                    RegisterRecordingEntryIfNeeded(latestTimeMin, playbackDurationSeconds);
                    RhinoDoc.ActiveDoc?.RedrawFast();
                }
                else
                {
                    // A normal stop returns to live mode and clears the timeline; statistics are
                    // cleared directly because this already runs on the UI thread.
                    IsLive.Active = true;
                    ResetPlaybackBindings();
                    if (LatestStatistics is not null)
                    {
                        LatestStatistics = null;
                        StatisticsUpdated?.Invoke(this, null);
                    }
                }
                // The recording request ends with the run in either branch.
                _recordingCaptureEnabled = false;
            }
            catch (Exception ex)
            {
                stopError = ex;
                // With a callback the error is handed over instead of printed.
                if (onStopped is null) RhinoApp.WriteLine("Stormwater cleanup failed: " + ex.Message);
            }
            finally
            {
                // onStopped runs even if cleanup failed, so QueueModuleStop's task always
                // completes.
                onStopped?.Invoke(stopError);
            }
        });
    }

    /// <summary>
    /// Forgets the sampled grid so later lookups, statistics and bakes find nothing to read. It
    /// does not touch the solver; callers stop the run first when needed.
    /// </summary>
    private void ClearSampledTerrainState()
    {
        lock (_solverLock)
        {
            _terrain = null;
            _gridWidth = 0;
            _gridHeight = 0;
            _cellSize = 0.0f;
            _cellSizeMeters = 0.0f;
            _terrainMask = null;
            _buildingMask = null;
            _surfaceTypes = null;
            _statisticsMaskUploaded = false;
            _domainOriginX = 0.0f;
            _domainOriginY = 0.0f;
            _domainMaxZ = 0.0f;
            _terrainNeedsUpdate = false;
        }
        ClearStatistics();
    }

    /// <summary>
    /// Rejects the no-data fill value and non-finite elevations.
    /// </summary>
    private static bool IsValidTerrainElevation(float elevation)
    {
        return elevation != STORMWATER_NATIVE_NO_DATA
            && !float.IsNaN(elevation)
            && !float.IsInfinity(elevation);
    }

    /// <summary>
    /// Builds the validity mask from elevations and returns whether any cell is valid. The mask is
    /// still returned when none are, and callers read the false result as unusable terrain.
    /// </summary>
    private static bool TryBuildTerrainMask(float[] terrain, int count, out bool[] terrainMask)
    {
        terrainMask = null;
        if (terrain is null || terrain.Length < count || count <= 0)
            return false;

        terrainMask = new bool[count];
        var hasValidTerrain = false;
        for (int i = 0; i < count; i++)
        {
            var isValid = IsValidTerrainElevation(terrain[i]);
            terrainMask[i] = isValid;
            hasValidTerrain |= isValid;
        }

        return hasValidTerrain;
    }

    /// <summary>
    /// Z range over cells that are both masked valid and finite; false when none qualify, leaving
    /// min and max at their extremes.
    /// </summary>
    private static bool TryGetValidTerrainZRange(
        float[] terrain,
        bool[] terrainMask,
        int count,
        out float minZ,
        out float maxZ)
    {
        minZ = float.MaxValue;
        maxZ = float.MinValue;

        if (terrain is null || terrain.Length < count || count <= 0)
            return false;

        var hasValidTerrain = false;
        for (int i = 0; i < count; i++)
        {
            // A null mask means every cell is checked, but elevation validity is still enforced.
            if (terrainMask is not null && (i >= terrainMask.Length || !terrainMask[i]))
                continue;

            var elevation = terrain[i];
            if (!IsValidTerrainElevation(elevation))
                continue;

            minZ = Math.Min(minZ, elevation);
            maxZ = Math.Max(maxZ, elevation);
            hasValidTerrain = true;
        }

        return hasValidTerrain;
    }

    /// <summary>
    /// Byte codes shared with the solver and with saved recordings; changing their values changes
    /// how existing recordings and solver inputs are read.
    /// </summary>
    private enum StormwaterSurfaceType : byte
    {
        NoData = 0,
        Terrain = 1,
        Building = 2
    }

    /// <summary>
    /// Types every cell from the two masks: invalid terrain → NoData, building → Building, anything
    /// else → Terrain. A null terrain mask treats all cells as valid.
    /// </summary>
    private static byte[] BuildSurfaceTypes(bool[] terrainMask, bool[] buildingMask, int count)
    {
        var surfaceTypes = new byte[count];
        for (int i = 0; i < count; i++)
        {
            // Cells beyond a short mask are NoData rather than assumed valid.
            if (terrainMask is not null && (i >= terrainMask.Length || !terrainMask[i]))
            {
                surfaceTypes[i] = (byte)StormwaterSurfaceType.NoData;
                continue;
            }

            surfaceTypes[i] = buildingMask is not null && i < buildingMask.Length && buildingMask[i]
                ? (byte)StormwaterSurfaceType.Building
                : (byte)StormwaterSurfaceType.Terrain;
        }

        return surfaceTypes;
    }

    /// <summary>
    /// Rebuilds masks from saved surface types, normalizing each cell. NoData or an invalid
    /// elevation → NoData, Building stays Building, any other code becomes Terrain. Returns false
    /// when inputs are short or no valid cell remains, so the caller can fall back to
    /// elevation-only masks.
    /// </summary>
    private static bool TryBuildMasksFromSurfaceTypes(
        byte[] surfaceTypes,
        float[] terrain,
        int count,
        out bool[] terrainMask,
        out bool[] buildingMask,
        out byte[] normalizedSurfaceTypes)
    {
        terrainMask = null;
        buildingMask = null;
        normalizedSurfaceTypes = null;
        // All inputs must cover the grid; otherwise the caller uses the fallback path.
        if (surfaceTypes is null || surfaceTypes.Length < count || terrain is null || terrain.Length < count || count <= 0)
            return false;

        terrainMask = new bool[count];
        buildingMask = new bool[count];
        normalizedSurfaceTypes = new byte[count];
        var hasValidTerrain = false;
        for (int i = 0; i < count; i++)
        {
            // An invalid elevation overrides a saved type, so the solver never gets a typed cell
            // without terrain.
            var isValid = surfaceTypes[i] != (byte)StormwaterSurfaceType.NoData && IsValidTerrainElevation(terrain[i]);
            terrainMask[i] = isValid;
            if (!isValid)
            {
                normalizedSurfaceTypes[i] = (byte)StormwaterSurfaceType.NoData;
                continue;
            }

            var isBuilding = surfaceTypes[i] == (byte)StormwaterSurfaceType.Building;
            buildingMask[i] = isBuilding;
            normalizedSurfaceTypes[i] = isBuilding
                ? (byte)StormwaterSurfaceType.Building
                : (byte)StormwaterSurfaceType.Terrain;
            hasValidTerrain = true;
        }

        return hasValidTerrain;
    }

    /// <summary>
    /// Marks valid cells whose sampled hit came from a tracked context mesh, by matching each
    /// cell's source id against the engine ids of those meshes. With no context meshes, ids or
    /// trackable engine ids, every cell is non-building.
    /// </summary>
    private bool[] BuildBuildingMask(uint[] sourceIds, bool[] terrainMask, int count)
    {
        var buildingMask = new bool[count];
        if (sourceIds is null || sourceIds.Length < count || !BaseMeshesIds.Any())
            return buildingMask;

        // uint.MaxValue is left out of the set, so that value never marks a cell as building.
        var trackedBuildingIds = new HashSet<uint>(
            BaseMeshes
                .Select(mesh => mesh.EngineId)
                .Where(engineId => engineId != uint.MaxValue));

        if (trackedBuildingIds.Count == 0)
            return buildingMask;

        for (int i = 0; i < count; i++)
        {
            // Invalid cells are never buildings, which matches BuildSurfaceTypes typing them
            // NoData.
            if (terrainMask is not null && (i >= terrainMask.Length || !terrainMask[i]))
                continue;

            buildingMask[i] = trackedBuildingIds.Contains(sourceIds[i]);
        }

        return buildingMask;
    }

    /// <summary>
    /// Prefers the tracked mesh's cached world box and falls back to the Rhino object's accurate
    /// geometry box; false when neither gives a valid box.
    /// </summary>
    private bool TryGetTrackedWorldBoundingBox(Guid objectId, out BoundingBox boundingBox)
    {
        // Analysis meshes are looked up before base meshes.
        var trackedMesh = GetAnalysisMesh(objectId) ?? GetBaseMesh(objectId);
        if (trackedMesh is not null && trackedMesh.WorldBoundingBox.IsValid)
        {
            boundingBox = trackedMesh.WorldBoundingBox;
            return true;
        }

        var rhinoObject = RhinoDoc.ActiveDoc?.Objects.Find(objectId);
        if (rhinoObject is not null)
        {
            boundingBox = rhinoObject.Geometry.GetBoundingBox(accurate: true);
            return boundingBox.IsValid;
        }

        boundingBox = BoundingBox.Empty;
        return false;
    }

    /// <summary>
    /// XY bounds come from terrain (analysis) meshes only, so context buildings outside the terrain
    /// do not widen the grid. Max Z also includes context meshes so sampling starts above rooftops.
    /// True only when the XY extent is positive on both axes.
    /// </summary>
    private bool TryGetStormwaterSamplingBounds(
        out float minX,
        out float minY,
        out float maxX,
        out float maxY,
        out float maxZ)
    {
        minX = float.MaxValue;
        minY = float.MaxValue;
        maxX = float.MinValue;
        maxY = float.MinValue;
        maxZ = float.MinValue;

        var hasGeometry = false;

        // ToArray copies the id set before iterating.
        foreach (var id in AnalysisMeshesIds.ToArray())
        {
            if (!TryGetTrackedWorldBoundingBox(id, out var bbox))
                continue;

            minX = Math.Min(minX, (float)bbox.Min.X);
            minY = Math.Min(minY, (float)bbox.Min.Y);
            maxX = Math.Max(maxX, (float)bbox.Max.X);
            maxY = Math.Max(maxY, (float)bbox.Max.Y);
            maxZ = Math.Max(maxZ, (float)bbox.Max.Z);
            hasGeometry = true;
        }

        // Without a terrain box there is no grid, regardless of context meshes.
        if (!hasGeometry)
            return false;

        // Context meshes can only raise the ceiling, never move the footprint.
        foreach (var id in BaseMeshesIds.ToArray())
        {
            if (!TryGetTrackedWorldBoundingBox(id, out var bbox))
                continue;

            maxZ = Math.Max(maxZ, (float)bbox.Max.Z);
        }

        // A flat footprint (zero width or depth) cannot form a grid.
        return minX < maxX && minY < maxY;
    }

    /// <summary>
    /// Meters per model unit from the active document, 1 when no document is open; false when the
    /// value is not a positive finite number.
    /// </summary>
    private static bool TryGetMetersPerModelUnit(out double metersPerUnit)
    {
        metersPerUnit = 1.0;
        if (RhinoDoc.ActiveDoc is not null)
            metersPerUnit = RhinoMath.MetersPerUnit(RhinoDoc.ActiveDoc.ModelUnitSystem);

        // 1 mm units give 0.001, feet 0.3048.
        return !double.IsNaN(metersPerUnit) && !double.IsInfinity(metersPerUnit) && metersPerUnit > 0.0;
    }

    private static double GetMetersPerModelUnitOrDefault()
    {
        return TryGetMetersPerModelUnit(out var metersPerUnit) ? metersPerUnit : 1.0;
    }

    /// <summary>
    /// Scales model length to meters, returning the input unchanged when the product is not a
    /// usable positive float: 500 mm → 0.5.
    /// </summary>
    private static float ConvertModelLengthToMeters(float lengthInModelUnits)
    {
        var meters = lengthInModelUnits * GetMetersPerModelUnitOrDefault();
        return double.IsNaN(meters) || double.IsInfinity(meters) || meters <= 0.0 || meters > float.MaxValue
            ? lengthInModelUnits
            : (float)meters;
    }

    /// <summary>
    /// Inverse of the above: 0.5 m in a millimeter model gives 500; a non-finite or out-of-range
    /// result returns the input unchanged.
    /// </summary>
    private static float ConvertMetersToModelLength(float lengthMeters)
    {
        var modelLengthDouble = lengthMeters / GetMetersPerModelUnitOrDefault();
        return double.IsNaN(modelLengthDouble) || double.IsInfinity(modelLengthDouble)
            || modelLengthDouble > float.MaxValue || modelLengthDouble < -float.MaxValue
            ? lengthMeters
            : (float)modelLengthDouble;
    }

    /// <summary>
    /// One meter in model units, but at least 1 unit: 1000 in millimeters, 1 in meters, 3.28 in
    /// feet.
    /// </summary>
    private static float GetStormwaterDisplayDepthPadding()
    {
        return Math.Max(1.0f, ConvertMetersToModelLength(1.0f));
    }

    /// <summary>
    /// The solver produces vertices in meters relative to the grid origin. This transform scales
    /// them by 1/meters-per-unit and moves them to the origin in XY, so in a millimeter model a 1 m
    /// offset lands 1000 units from the origin. Z is only scaled, never shifted.
    /// </summary>
    private static Transform CreateStormwaterDisplayTransform(float originX, float originY)
    {
        var scale = 1.0 / GetMetersPerModelUnitOrDefault();
        var transform = Transform.Identity;
        transform[0, 0] = scale;
        transform[1, 1] = scale;
        transform[2, 2] = scale;
        // No Z translation: solver heights come from terrain that already carries world Z.
        transform[0, 3] = originX;
        transform[1, 3] = originY;
        return transform;
    }

    /// <summary>
    /// Copies the terrain into meters for the solver. Invalid cells and values that overflow a
    /// float become the no-data fill value, so the solver sees one marker for every unusable cell.
    /// </summary>
    private static float[] CreateSolverTerrainInMeters(float[] terrainInModelUnits)
    {
        if (terrainInModelUnits is null)
            return null;

        var metersPerUnit = GetMetersPerModelUnitOrDefault();
        var terrainInMeters = new float[terrainInModelUnits.Length];
        for (int i = 0; i < terrainInModelUnits.Length; i++)
        {
            var elevation = terrainInModelUnits[i];
            // Cells that are no-data on input stay no-data, so they are never scaled into
            // valid-looking heights.
            if (!IsValidTerrainElevation(elevation))
            {
                terrainInMeters[i] = STORMWATER_NATIVE_NO_DATA;
                continue;
            }

            var meters = elevation * metersPerUnit;
            // Example: elevation 12000 in millimeters → 12 m.
            terrainInMeters[i] = double.IsNaN(meters) || double.IsInfinity(meters) || meters > float.MaxValue || meters < -float.MaxValue
                ? STORMWATER_NATIVE_NO_DATA
                : (float)meters;
        }

        return terrainInMeters;
    }

    /// <summary>
    /// Builds the display vertices on the GPU with the cell size in meters, recomputing it from
    /// model units if the cached value is unset.
    /// </summary>
    private void ComputeSurfaceVerticesLocked()
    {
        var cellSizeMeters = _cellSizeMeters > 0.0f ? _cellSizeMeters : ConvertModelLengthToMeters(_cellSize);
        _solver?.ComputeVerticesOnGPU(cellSizeMeters);
    }

    /// <summary>
    /// Trail samples = ceil(length / Resolution × 5), at least 2: 50 m at resolution 1 gives 250
    /// (the field default), and 5 m at 2 gives ceil(12.5) = 13. Non-positive or non-finite inputs
    /// fall back to the binding minimum or 1.
    /// </summary>
    private int GetActiveFlowlineTrailLength()
    {
        var lengthMeters = FlowlinesLength.CurrentValue;
        var resolutionModelUnits = Resolution.CurrentValue;

        if (double.IsNaN(lengthMeters) || double.IsInfinity(lengthMeters) || lengthMeters <= 0.0)
            lengthMeters = Math.Max(1.0, FlowlinesLength.MinValue);
        if (double.IsNaN(resolutionModelUnits) || double.IsInfinity(resolutionModelUnits) || resolutionModelUnits <= 0.0)
            resolutionModelUnits = 1.0;

        // A finer resolution means more samples for the same physical length.
        var trailLengthCells = Math.Ceiling(lengthMeters / resolutionModelUnits * TRAIL_LENGTH_MULTIPLIER);
        if (double.IsNaN(trailLengthCells) || double.IsInfinity(trailLengthCells))
            return TRAIL_LENGTH_MULTIPLIER;
        if (trailLengthCells > int.MaxValue)
            return int.MaxValue;

        // The floor of 2 keeps at least one drawable segment.
        return Math.Max(2, (int)trailLengthCells);
    }

    /// <summary>
    /// Converts the Resolution setting (meters) into a cell size in model units by dividing by
    /// meters per unit: 0.5 m in a millimeter model gives 500. Logs and returns false for
    /// non-positive or non-finite values.
    /// </summary>
    private bool TryGetResolutionCellSizeInModelUnits(out float cellSize)
    {
        cellSize = 0.0f;

        var cellSizeInModelUnits = Resolution.CurrentValue;
        if (double.IsNaN(cellSizeInModelUnits) || double.IsInfinity(cellSizeInModelUnits) || cellSizeInModelUnits <= 0.0 ||
            !TryGetMetersPerModelUnit(out var metersPerUnit))
        {
            RhinoApp.WriteLine("Stormwater surface sampling failed: resolution and model unit scale must be positive.");
            return false;
        }

        // Division by meters per unit turns meters into model units.
        var resolutionInMeters = cellSizeInModelUnits / metersPerUnit;
        if (double.IsNaN(resolutionInMeters) || double.IsInfinity(resolutionInMeters) || resolutionInMeters <= 0.0 || resolutionInMeters > float.MaxValue)
        {
            RhinoApp.WriteLine("Stormwater surface sampling failed: converted cell size is invalid.");
            return false;
        }

        cellSize = (float)resolutionInMeters;
        return true;
    }

    /// <summary>
    /// Cells needed to cover an extent, rounded up: 0 to 10.3 with cell 1 gives 11. Non-positive
    /// extents or cell sizes, and counts that overflow int, fail.
    /// </summary>
    private static bool TryComputeStormwaterGridDimension(float min, float max, float cellSize, out int cells)
    {
        cells = 0;

        var extent = (double)max - (double)min;
        if (extent <= 0.0 || cellSize <= 0.0f)
            return false;

        // Rounding up makes the last column or row reach past the bounds instead of stopping
        // short.
        var requestedCells = Math.Ceiling(extent / cellSize);
        if (double.IsNaN(requestedCells) || double.IsInfinity(requestedCells) || requestedCells < 1.0 || requestedCells > int.MaxValue)
            return false;

        cells = Math.Max(1, (int)requestedCells);
        return true;
    }

    /// <summary>
    /// Samples terrain heights and source-mesh ids on the GPU over a width × height grid, copies
    /// both to host memory, and lifts heights into world Z. It then derives the validity, building
    /// and surface-type arrays. The two device buffers are freed in finally whether sampling
    /// succeeds or fails.
    /// </summary>
    private bool TrySampleStormwaterSurface(
        float minX,
        float minY,
        int width,
        int height,
        float cellSize,
        float maxZ,
        out float[] terrain,
        out bool[] terrainMask,
        out bool[] buildingMask,
        out byte[] surfaceTypes)
    {
        terrain = null;
        terrainMask = null;
        buildingMask = null;
        surfaceTypes = null;

        // The product is taken in long so that oversized grids are rejected before allocation
        // instead of wrapping around.
        var totalCellsLong = (long)width * height;
        if (totalCellsLong <= 0 || totalCellsLong > int.MaxValue)
        {
            RhinoApp.WriteLine($"Stormwater surface sampling failed: grid is too large ({width} x {height}).");
            return false;
        }

        // Cells without a hit are filled with the same value the validity checks reject.
        const float NO_DATA = STORMWATER_NATIVE_NO_DATA;
        OptixManager.HeightfieldSample sample = default;

        try
        {
            // Coordinates are converted to scene space; the ceiling is 10 scene units above the
            // highest mesh so the tallest surface is below the sampling start.
            sample = OptixManager.SampleHeightfieldWithSourceIds(
                ToSceneX(minX),
                ToSceneY(minY),
                width,
                height,
                cellSize,
                ToSceneZ(maxZ) + 10f,
                NO_DATA);

            var totalCells = (int)totalCellsLong;
            terrain = new float[totalCells];
            var sourceIds = new uint[totalCells];

            // Both buffers are copied before any processing so that finally can free the device
            // memory.
            OptixManager.CopyDeviceBufferToHost(sample.TerrainDevicePtr, terrain);
            OptixManager.CopyDeviceBufferToHost(sample.SourceIdsDevicePtr, sourceIds);
            // Sampled heights are relative to the scene origin; this adds its world Z so they
            // match model coordinates.
            OffsetTerrainToWorldZ(terrain);

            if (!TryBuildTerrainMask(terrain, totalCells, out terrainMask))
                return false;

            // Building detection needs the per-cell source ids, which exist only during sampling.
            buildingMask = BuildBuildingMask(sourceIds, terrainMask, totalCells);
            surfaceTypes = BuildSurfaceTypes(terrainMask, buildingMask, totalCells);
            return true;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("Stormwater surface sampling failed: " + ex.GetType().Name + ": " + ex.Message);
            terrain = null;
            terrainMask = null;
            buildingMask = null;
            surfaceTypes = null;
            return false;
        }
        finally
        {
            // These also run when sampling threw, with sample still holding its default value.
            OptixManager.FreeDeviceBuffer(sample.TerrainDevicePtr);
            OptixManager.FreeDeviceBuffer(sample.SourceIdsDevicePtr);
        }
    }

    /// <summary>
    /// A null mask treats every cell as valid; otherwise the index must be inside the mask and
    /// marked true.
    /// </summary>
    private bool IsTerrainCellValid(int index)
    {
        return _terrainMask is null || (index >= 0 && index < _terrainMask.Length && _terrainMask[index]);
    }

    /// <summary>
    /// Lets water leave at the grid edges. It throws without a solver, so callers must check for
    /// one first.
    /// </summary>
    public void SetOpenBoundaries()
    {
        lock (_solverLock)
        {
            if (_solver is null) throw new InvalidOperationException("Solver is not running.");
            _solver.SetOpenBoundaries();
        }
    }

    // --- IStormwaterManager members ---
    public NumericalBinding TerrainObjectCount => AnalysisObjectCount;
    /// <summary>
    /// Context (base) meshes play the role of buildings here.
    /// </summary>
    public NumericalBinding BuildingObjectCount => ContextObjectCount;
    /// <summary>
    /// Selection replaces the terrain set, while Add appends; both resample and restart when the
    /// command succeeds.
    /// </summary>
    public void SelectTerrainMesh() => SelectTerrainObjects(appendMode: false);
    public void AddTerrainMesh()
    {
        SelectTerrainObjects(appendMode: true);
    }

    /// <summary>
    /// Runs the add-geometry command with Rhino focused, cancelling any active command. On success
    /// with terrain present, it resamples and forces live mode.
    /// </summary>
    private void SelectTerrainObjects(bool appendMode)
    {
        ExtensionMethods.RunWithRhinoFocus(
            () =>
            {
                // The boolean arguments are passed through unchanged to the command.
                if (SyrarixAddAnalysisGeometry.Execute(this, appendMode, true, false) == Result.Success &&
                    AnalysisMeshesIds.Any())
                {
                    SampleTerrainAndStart(resetModeToLive: true);
                }
            },
            cancelActiveCommand: true);
    }

    /// <summary>
    /// Removal goes through the command, so mesh-removal callbacks handle stopping or resampling.
    /// </summary>
    public void RemoveTerrainMesh()
    {
        ExtensionMethods.RunWithRhinoFocus(
            () => SyrarixRemoveGeometry.RemoveAnalysis(this),
            cancelActiveCommand: true);
    }
    /// <summary>
    /// The run is stopped before the meshes are cleared so the tick cannot resample during the
    /// clear.
    /// </summary>
    public void ClearTerrainMesh()
    {
        StopSimulation();
        ClearAnalysisMeshes(triggerAnalysis: true);
    }
    /// <summary>
    /// Buildings change the sampled surface types once the analysis reruns.
    /// </summary>
    public void AddBuildingObjects() => ExtensionMethods.RunWithRhinoFocus(
        () => SyrarixAddContextGeometry.Execute(this, appendMode: true, allowPreselection: true),
        cancelActiveCommand: true);
    public void RemoveBuildingObjects() => ExtensionMethods.RunWithRhinoFocus(
        () => SyrarixRemoveGeometry.RemoveContext(this),
        cancelActiveCommand: true);
    /// <summary>
    /// triggerAnalysis asks the base class to rerun after clearing.
    /// </summary>
    public void ClearBuildingObjects() => ClearBaseMeshes(triggerAnalysis: true);
    /// <summary>
    /// Sets the rain rate directly on the running solver, without changing the RainIntensity
    /// binding.
    /// </summary>
    public void SetRainRate(float rateMillimetersPerHour)
    {
        lock (_solverLock)
        {
            if (_solver is null) throw new InvalidOperationException("Solver is not running.");
            _solver.SetRainRate(rateMillimetersPerHour);
        }
    }

    /// <summary>
    /// Runs the whole start pipeline: it defers until the module is active, turns the Resolution
    /// setting into a cell size, bounds the terrain meshes, sizes the grid, samples it and starts a
    /// solver. Any failed step stops the run and clears the sampled grid. Afterwards it turns the
    /// toggle on and opens boundaries with the current rain.
    /// </summary>
    private void SampleTerrainAndStart(bool resetModeToLive = false, bool recordingRequested = false)
    {
        // When DeferUntilModuleActivated returns true it was given a lambda that repeats this call
        // with the same arguments, and this call returns.
        if (DeferUntilModuleActivated(() => SampleTerrainAndStart(resetModeToLive, recordingRequested)))
            return;

        if (!AnalysisMeshesIds.Any())
            return;

        // Selecting new terrain drops recording mode, so the new run starts live.
        if (resetModeToLive)
        {
            _recordingCaptureEnabled = false;
            IsRecordingMode.Active = false;
            IsLive.Active = true;
        }

        // Failures from here on also clear the old grid, so no stale terrain survives a failed
        // resample.
        if (!TryGetResolutionCellSizeInModelUnits(out float cellSize))
        {
            StopSimulation();
            ClearSampledTerrainState();
            return;
        }

        // Get bounding box from the analysis terrain meshes only.
        if (!TryGetStormwaterSamplingBounds(out var minX, out var minY, out var maxX, out var maxY, out var maxZ))
        {
            StopSimulation();
            ClearSampledTerrainState();
            return;
        }

        // Compute grid dimensions from world bounds
        if (!TryComputeStormwaterGridDimension(minX, maxX, cellSize, out var width) ||
            !TryComputeStormwaterGridDimension(minY, maxY, cellSize, out var height))
        {
            RhinoApp.WriteLine("Stormwater surface sampling failed: requested grid dimensions are invalid.");
            StopSimulation();
            ClearSampledTerrainState();
            return;
        }

        // The origin is stored before sampling because sampling reads it back through these
        // fields.
        _domainOriginX = minX;
        _domainOriginY = minY;
        _domainMaxZ = maxZ;

        // Sampling uses the grid dimensions just computed; the solver later receives the same
        // dimensions.
        if (!TrySampleStormwaterSurface(_domainOriginX, _domainOriginY, width, height, cellSize, _domainMaxZ,
            out var terrain, out var terrainMask, out var buildingMask, out var surfaceTypes))
        {
            StopSimulation();
            ClearSampledTerrainState();
            return;
        }

        // The 0.01 and 30 go to StartSimulationCore's timestep and roughness parameters; the
        // sampled masks are passed so the core does not rebuild them.
        StartSimulationCore(terrain, width, height,
            cellSize, 0.01f, 30f, _domainOriginX, _domainOriginY,
            recordingRequested,
            terrainMask: terrainMask, buildingMask: buildingMask, surfaceTypes: surfaceTypes);

        // Ensure Toggle.Active is true whenever a solver exists.
        if (!Toggle.Active && _solver is not null)
            Toggle.Active = true;

        // These calls throw when no solver exists. StartSimulationCore may have returned early
        // without creating one, so they run only when a solver exists.
        if (_solver is not null)
        {
            // Called only after a solver exists, because both throw without one.
            SetOpenBoundaries();
            SetRainRate((float)RainIntensity.CurrentValue);
        }
    }

    /// <summary>
    /// Adds the scene origin's Z to every valid sampled height; no-data cells stay unchanged so
    /// they remain recognizable.
    /// </summary>
    private void OffsetTerrainToWorldZ(float[] terrain)
    {
        if (!HasSceneOrigin || terrain is null)
            return;

        // With no scene origin heights are left as sampled.
        var originZ = (float)SceneOriginWorld.Z;
        for (int i = 0; i < terrain.Length; i++)
        {
            if (!IsValidTerrainElevation(terrain[i]))
                continue;

            terrain[i] += originZ;
        }
    }

    /// <summary>
    /// One simulation tick on a timer thread. It resamples moved terrain if flagged, then under the
    /// lock restores live state when scrubbing and launches a batch of steps. It updates the speed
    /// metric, refreshes saved live buffers, colours or advects for display, and refreshes
    /// statistics periodically. Timeline and redraw updates are posted after the lock is released.
    /// </summary>
    private void OnSimulationTick(object sender, System.Timers.ElapsedEventArgs e)
    {
        // A tick still running makes this one return immediately instead of queuing on the lock.
        if (Interlocked.Exchange(ref _simulationTickActive, 1) != 0)
            return;

        try
        {
        // Handle terrain update on main thread (before lock to avoid deadlock)
        if (_terrainNeedsUpdate)
        {
            // The flag is cleared before resampling, so a move during the resample flags another
            // one.
            _terrainNeedsUpdate = false;
            ResampleAndUpdateTerrain();
        }

        // Gathered under the lock and applied later on the UI thread, so binding setters never run
        // while the solver lock is held.
        var needsRedraw = false;
        double newMaxTimeMin = -1; // -1 = no update needed
        double newCurrentTimeMin = -1; // -1 = no update needed
        double newPlaybackDurationSeconds = -1; // -1 = no update needed
        lock (_solverLock)
        {
            // A stop or pause can land between the timer firing and the lock being taken; both
            // checks are repeated here.
            if (!_isRunning || _solver is null) return;

            // Skip if previous batch still running
            if (!_solver.IsStepBatchComplete)
                return;

            try
            {
                // When scrubbing, push the saved live state back to the GPU
                // before the next batch launch.
                if (_isScrubbing && _liveDepthBuffer is not null)
                {
                    _solver.UploadWaterDepth(_liveDepthBuffer);
                    if (_liveMomentumQx is not null)
                        _solver.UploadWaterMomentum(_liveMomentumQx, _liveMomentumQy);
                }

                // Async launch + harvest previous batch
                _solver.Step(STEPS_PER_TICK);
                // Tick count drives the periodic statistics refresh below.
                _tickCount++;

                // Read after Step, so the metric and timeline reflect the batch just launched.
                var simTime = _solver.SimulationTime;

                // Compute real-time metric
                var now = DateTime.UtcNow;
                // Speed is sampled over at least half a second of wall time to smooth out tick
                // jitter.
                var wallDeltaSeconds = (now - _lastMetricTime).TotalSeconds;
                if (wallDeltaSeconds >= 0.5)
                {
                    var simDelta = simTime - _lastMetricSimTime;
                    double speed = simDelta / wallDeltaSeconds;
                    _lastMetricSimTime = simTime;
                    _lastMetricTime = now;
                    // simTime is copied into a local before the UI lambda captures it.
                    var capturedSimTime = simTime;
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        LiveMetric.CurrentValue = speed;
                        RunElapsedTime.CurrentValue = capturedSimTime;
                    });
                }

                // Keep scrub buffers alive for statistics
                if (_isScrubbing)
                {
                    // After the step, the advanced live state is saved again; the next tick
                    // uploads it, so the run continues even while an old frame is shown.
                    _liveDepthBuffer = _solver.GetWaterDepth();
                    if (_liveMomentumQx is null)
                        _liveMomentumQx = new float[_gridWidth * _gridHeight];
                    if (_liveMomentumQy is null)
                        _liveMomentumQy = new float[_gridWidth * _gridHeight];
                    _solver.GetWaterMomentum(_liveMomentumQx, _liveMomentumQy);
                }

                // Query snapshot state
                var snapshotCount = _snapshotRecordingActive ? _solver.SnapshotCount : 0;

                // Query timeline update (defer to UI thread; bindable setters are synchronous)
                if (snapshotCount > 0)
                {
                    // Newest snapshot time in minutes; the timeline maximum only grows.
                    var maxTimeMin = _solver.GetSnapshotTime(snapshotCount - 1) / 60.0;
                    if (maxTimeMin > TimelinePosition.MaxValue)
                        newMaxTimeMin = maxTimeMin;
                    // Update elapsed wall-clock playback duration
                    if (_recordingStartTimeUtc != DateTime.MinValue)
                    {
                        // Playback duration tracks the wall time spent recording, at least one
                        // frame long.
                        newPlaybackDurationSeconds = Math.Max(1.0 / RECORDING_FRAME_RATE,
                            (now - _recordingStartTimeUtc).TotalSeconds);
                    }
                }

                // While scrubbing, the GPU holds live state but the screen shows the old frame, so
                // no live colouring, statistics or timeline following happen.
                if (!_isScrubbing)
                {
                    // The scheduler decides, from the shared tick counter, whether this tick
                    // redraws; skipped ticks still step the solver.
                    var shouldPresentLive = AnalysisViewportUpdateScheduler.ShouldRunAnalysisPresentation(
                        ref _lastLivePresentationTicks,
                        24);

                    // Live rendering: colorize final surface or advect/generate flowlines.
                    if (shouldPresentLive)
                    {
                        // Surface mode colours the GPU surface and rebuilds vertices; flowline
                        // mode moves particles 2 s of simulated flow per presentation and rebuilds
                        // trails.
                        if (!FlowlinesMode.Active)
                        {
                            if (VelocityMode.Active)
                                _solver.ColorizeVelocityOnGPU();
                            else
                                _solver.ColorizeDepthOnGPU();

                            ComputeSurfaceVerticesLocked();
                            MarkSurfaceDisplayDirty();
                        }
                        else
                        {
                            // FLOWLINE_ADVECTION_STEP_SECONDS is the time each advection moves
                            // particles through the flow field.
                            _solver.AdvectFlowlines(FLOWLINE_ADVECTION_STEP_SECONDS);
                            _solver.GenerateFlowlineTrails();
                            MarkFlowlineDisplayDirty();

                            // The wireframe overlay needs the surface vertices even while
                            // flowlines are drawn.
                            if (_conduit.DrawWireframe)
                            {
                                ComputeSurfaceVerticesLocked();
                                MarkSurfaceDisplayDirty();
                            }
                        }
                    }

                    // Statistics and legend refresh (every LABEL_CACHE_INTERVAL ticks)
                    if (_tickCount % LABEL_CACHE_INTERVAL == 0)
                    {
                            // Every 15 ticks the host cache is refreshed and statistics rebuilt
                            // from it without a second readback.
                            RefreshLiveResultBuffersLocked();
                        RefreshCurrentStatisticsLocked(readLiveBuffers: false);
                    }

                    // Query timeline position
                    if (snapshotCount > 0)
                    {
                        // While live, the timeline follows the newest snapshot.
                        newCurrentTimeMin = _solver.GetSnapshotTime(snapshotCount - 1) / 60.0;
                    }

                    // Redraw is requested only when this tick changed what is drawn.
                    needsRedraw = shouldPresentLive;
                }
            }
            catch
            {
                // Any solver error stops the run. The UI-bound flags are cleared on the UI thread,
                // while the solver itself stays until the next stop or start disposes it.
                _timer.Stop();
                _isRunning = false;
                RhinoApp.InvokeOnUiThread(() =>
                {
                    IsSimulationRunning.Active = false;
                    IsPaused.Active = false;
                });
                return;
            }
        }

        // Apply timeline updates outside lock (synchronous setters)
        if (newMaxTimeMin >= 0 || newCurrentTimeMin >= 0 || newPlaybackDurationSeconds >= 0)
        {
            // All timeline changes go to the UI thread together; CurrentValue is set under the
            // live-following guard so the handler does not treat it as a scrub.
            RhinoApp.InvokeOnUiThread(() =>
            {
                if (newMaxTimeMin >= 0)
                    TimelinePosition.MaxValue = newMaxTimeMin;
                if (newPlaybackDurationSeconds >= 0)
                {
                    PlaybackDuration.MaxValue = Math.Max(newPlaybackDurationSeconds, 1.0 / RECORDING_FRAME_RATE);
                    PlaybackDuration.CurrentValue = newPlaybackDurationSeconds;
                }
                if (newCurrentTimeMin >= 0)
                {
                    // Guarded so following the newest snapshot does not leave live mode.
                    _isLiveFollowing = true;
                    TimelinePosition.CurrentValue = newCurrentTimeMin;
                    _isLiveFollowing = false;
                }
            });
        }

        // _isRunning is checked again because a stop may have happened since the lock was
        // released.
        if (needsRedraw && _isRunning)
        {
            RequestViewportRedraw();
        }
        }
        finally
        {
            // Cleared in finally so early returns and exceptions still let the next tick run.
            Interlocked.Exchange(ref _simulationTickActive, 0);
        }
    }

    /// <summary>
    /// Rain changes reach the solver only during a run; a new run reads the binding itself.
    /// </summary>
    private void RainIntensity_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        lock (_solverLock)
        {
            if (_isRunning && _solver is not null)
            {
                _solver.SetRainRate((float)RainIntensity.CurrentValue);
            }
        }
    }

    /// <summary>
    /// Two-way sync with MaxDepth. A legend-maximum change only copies the value into MaxDepth and
    /// returns, because the MaxDepth handler does the recolouring. Any other gradient change
    /// rebuilds the depth table and recolours when depth is shown, and queues depth statistics
    /// since bucket edges and colours may have moved.
    /// </summary>
    private void Gradient_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Sync MaxDepth ← Gradient.MaxValue (bidirectional)
        if (e.PropertyName == "MaxValue" || e.PropertyName == nameof(Gradient.MaxValue))
        {
            // Setting MaxDepth raises DepthRange_PropertyChanged, which finds the values equal and
            // skips writing back, so the two never loop.
            MaxDepth.CurrentValue = Gradient.MaxValue.CurrentValue;
            return;
        }
        else if (Gradient.MaxValue.CurrentValue != MaxDepth.CurrentValue)
        {
            MaxDepth.CurrentValue = Gradient.MaxValue.CurrentValue;
        }

        // The table is rebuilt even without a solver so the next start pushes current colours.
        GenerateColors();

        // Recolouring is skipped in velocity mode because the depth table is not on screen.
        lock (_solverLock)
        {
            if (_solver is not null && !VelocityMode.Active)
                RefreshDisplayedSurfaceColorsLocked();
        }
        // Gradient endpoint / interpolation / filter changes alter bucket
        // thresholds and assignment, so cached results no longer reflect
        // what the viewport is showing.
        if (!UseVelocityStatistics)
            ScheduleDeferredStatistics();
        AnalysisViewportUpdateScheduler.RequestRedraw();
    }

    // --- Velocity visualization ---

    private void VelocityGradient_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Sync MaxVelocity ← VelocityGradient.MaxValue (bidirectional)
        if (e.PropertyName == "MaxValue" || e.PropertyName == nameof(VelocityGradient.MaxValue))
        {
            // Same loop guard as the depth pair: MaxVelocity's handler finds the values equal and
            // does not write back.
            MaxVelocity.CurrentValue = VelocityGradient.MaxValue.CurrentValue;
            return;
        }
        else if (VelocityGradient.MaxValue.CurrentValue != MaxVelocity.CurrentValue)
        {
            MaxVelocity.CurrentValue = VelocityGradient.MaxValue.CurrentValue;
        }

        // Rebuilt always; only pushed and recoloured when velocity colouring is shown.
        GenerateVelocityColors();

        // Statistics are queued because bucket colours and filters follow this gradient.
        if (VelocityMode.Active)
        {
            lock (_solverLock)
            {
                if (_solver is not null)
                    RefreshDisplayedSurfaceColorsLocked();
            }
            ScheduleDeferredStatistics();
        }

        // Flowlines take colours from the same gradient, so their table is rebuilt and sent to the
        // conduit.
        if (FlowlinesMode.Active)
        {
            GenerateFlowlineColors();
            _conduit.SetColors(_flowlineColors);
            ScheduleDeferredStatistics();
        }

        // Redraw is requested even when nothing was recoloured, so legend changes appear.
        AnalysisViewportUpdateScheduler.RequestRedraw();
    }

    /// <summary>
    /// Filter start or end changes follow the same path as other velocity gradient changes.
    /// </summary>
    private void VelocityGradientFilter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        => VelocityGradient_PropertyChanged(sender, e);

    /// <summary>
    /// MaxVelocity changes feed the legend maximum, the solver's velocity range and, in flowline
    /// mode, the conduit's range. Velocity statistics are queued for idle.
    /// </summary>
    private void VelocityRange_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Sync VelocityGradient.MaxValue to match MaxVelocity
        if (VelocityGradient.MaxValue.CurrentValue != MaxVelocity.CurrentValue)
            VelocityGradient.MaxValue.CurrentValue = MaxVelocity.CurrentValue;

        lock (_solverLock)
        {
            if (_solver is not null)
            {
                _solver.SetVelocityRange((float)MaxVelocity.CurrentValue);
                // Rescale already-mapped cells through the new velocity range so a
                // Max-Vel slider drag after a sim is in progress recolours the whole
                // surface, not just cells processed in future frames. Refreshes the
                // surface vertices + dirty flags via ComputeSurfaceVerticesLocked.
                if (VelocityMode.Active)
                    RefreshDisplayedSurfaceColorsLocked();
            }
        }
        // Speed buckets depend on this range only when velocity statistics are shown.
        if (UseVelocityStatistics)
            ScheduleDeferredStatistics();

        // The conduit uses its own range for flowline colours, separate from the solver's.
        if (FlowlinesMode.Active)
            _conduit.SetVelocityRange(0.0f, (float)MaxVelocity.CurrentValue);

        AnalysisViewportUpdateScheduler.RequestRedraw();
    }

    /// <summary>
    /// Recording mode changes the timer rate and forces flowlines off. Switching it on during a run
    /// stops the run so recording starts clean, while switching it off discards snapshots and
    /// returns to live.
    /// </summary>
    private void IsRecordingMode_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only the Active property matters; other notifications are ignored.
        if (e.PropertyName != nameof(BooleanBinding.Active)) return;

        if (IsRecordingMode.Active)
        {
            DisableFlowlinesMode(
                "Stormwater recording currently supports surface playback only. Switching flowlines off.");
        }

        // Capture is off until a new start is requested as a recording.
        _recordingCaptureEnabled = false;
        var hasSolver = false;

        // The timer interval and snapshot state change under the lock so a tick cannot see a
        // half-switched mode.
        lock (_solverLock)
        {
            UpdateTimerInterval();
            if (IsRecordingMode.Active)
            {
                if (_solver is not null)
                    hasSolver = true;
                else
                    ResetPlaybackBindings();
            }
            else
            {
                ClearSnapshotRecordingStateLocked(destroyNative: true);
                ResetPlaybackBindings();
                IsLive.Active = true;
            }
        }

        // StopSimulation takes the lock itself, so the stop happens after this method's lock is
        // released.
        if (hasSolver)
        {
            StopSimulation();
            RhinoApp.WriteLine("Stormwater recording mode selected. Press Start to begin recording from a clean simulation.");
        }

        RhinoDoc.ActiveDoc?.RedrawFast();
    }

    /// <summary>
    /// Switches between flowline and surface drawing on the running solver. Recording mode refuses
    /// flowlines, and without a solver only statistics are cleared. A pending debounced resize is
    /// cancelled either way, since enabling allocates the current layout directly.
    /// </summary>
    private void FlowlinesMode_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // DisableFlowlinesMode sets the binding back to false, which re-enters this handler and
        // takes the surface path.
        if (FlowlinesMode.Active && IsRecordingMode.Active)
        {
            DisableFlowlinesMode(
                "Stormwater recording currently supports surface playback only. Switching flowlines off.");
            return;
        }

        // Statistics are cleared without a solver because the metric they describe just changed.
        lock (_solverLock)
        {
            if (_solver is null)
            {
                ClearStatistics();
                return;
            }

            // EnableFlowlines allocates particles at the current count and trail length; the
            // conduit gets matching sizes and colours.
            if (FlowlinesMode.Active)
            {
                CancelPendingFlowlineLayoutUpdate();
                _activeParticleCount = (int)FlowlinesCount.CurrentValue;
                _activeTrailLength = GetActiveFlowlineTrailLength();
                _solver.EnableFlowlines(_activeParticleCount, _activeTrailLength);

                // Update conduit
                _conduit.DrawMesh = false;
                _conduit.DrawFlowlines = true;
                _conduit.SetSimulationState(_activeParticleCount, _activeTrailLength);
                _conduit.SetLineThickness((float)FlowlinesThickness.CurrentValue);
                MarkFlowlineDisplayDirty();

                // Generate and push flowline colors
                GenerateFlowlineColors();
                _conduit.SetColors(_flowlineColors);
                _conduit.SetVelocityRange(0.0f, (float)MaxVelocity.CurrentValue);
            }
            else
            {
                // Flowline buffers are released on the solver, and the conduit returns to drawing
                // the mesh.
                CancelPendingFlowlineLayoutUpdate();
                _solver.DisableFlowlines();
                _activeParticleCount = 0;

                // Restore mesh mode
                _conduit.DrawMesh = true;
                _conduit.DrawFlowlines = false;
                _conduit.SetSimulationState(0, 0);
                MarkSurfaceDisplayDirty();
            }

            // While scrubbing, the timeline event is replayed with the index reset so the shown
            // frame is redrawn in the new mode.
            if (_isScrubbing)
            {
                _lastDisplayedSnapshotIndex = -1;
                TimelinePosition.InvokePropertyChange(nameof(NumericalBinding.CurrentValue));
            }
            else
            {
                // Live statistics switch metric, so fresh buffers are read.
                RefreshCurrentStatisticsLocked(readLiveBuffers: true);
            }
        }

        RhinoDoc.ActiveDoc?.RedrawFast();
    }

    /// <summary>
    /// Count and length changes share one debounce, so changing both quickly resizes once.
    /// </summary>
    private void FlowlinesCount_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        ScheduleFlowlineLayoutUpdate();
    }

    private void FlowlinesLength_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        ScheduleFlowlineLayoutUpdate();
    }

    /// <summary>
    /// Debounces flowline resizes. Each change marks work pending, bumps the version and restarts a
    /// 120 ms one-shot timer, created on first use. Only the last change in a burst is applied.
    /// </summary>
    private void ScheduleFlowlineLayoutUpdate()
    {
        lock (_flowlineLayoutLock)
        {
            // The version lets an apply that is already queued see that it is stale.
            _flowlineLayoutPending = true;
            _flowlineLayoutVersion++;

            // The timer is created with an infinite period, so it fires only once per Change.
            if (_flowlineLayoutTimer is null)
            {
                _flowlineLayoutTimer = new Timer(
                    OnFlowlineLayoutTimerElapsed,
                    null,
                    FLOWLINE_LAYOUT_DEBOUNCE_MS,
                    Timeout.Infinite);
                return;
            }

            // Pushing the due time forward restarts the wait from this change.
            _flowlineLayoutTimer.Change(FLOWLINE_LAYOUT_DEBOUNCE_MS, Timeout.Infinite);
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread. It captures the current version and posts the apply to the UI
    /// thread, where bindings and the solver lock are used.
    /// </summary>
    private void OnFlowlineLayoutTimerElapsed(object state)
    {
        int version;
        lock (_flowlineLayoutLock)
        {
            if (!_flowlineLayoutPending)
                return;

            version = _flowlineLayoutVersion;
        }

        // The captured version travels with the post so a newer change or cancel can invalidate
        // it.
        RhinoApp.InvokeOnUiThread(() => ApplyPendingFlowlineLayoutUpdate(version));
    }

    /// <summary>
    /// Applies the resize only if no change or cancel happened since the timer fired; clearing the
    /// pending flag first stops a second post from applying again.
    /// </summary>
    private void ApplyPendingFlowlineLayoutUpdate(int version)
    {
        lock (_flowlineLayoutLock)
        {
            // A mismatch means a newer change rescheduled or a cancel cleared the work.
            if (version != _flowlineLayoutVersion || !_flowlineLayoutPending)
                return;

            _flowlineLayoutPending = false;
        }

        ApplyFlowlineLayoutNow();
    }

    /// <summary>
    /// Drops any pending resize: the version bump stales work already posted, and the timer is
    /// stopped and disposed so it cannot fire again.
    /// </summary>
    private void CancelPendingFlowlineLayoutUpdate()
    {
        lock (_flowlineLayoutLock)
        {
            _flowlineLayoutPending = false;
            // The version is bumped even with nothing pending, to stale an apply that is already
            // queued.
            _flowlineLayoutVersion++;
            _flowlineLayoutTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            _flowlineLayoutTimer?.Dispose();
            _flowlineLayoutTimer = null;
        }
    }

    /// <summary>
    /// Resizes the existing flowline buffers to the current count and trail length, without
    /// re-enabling, and resizes the conduit to match. While scrubbing, the frame is redrawn through
    /// the timeline handler.
    /// </summary>
    private void ApplyFlowlineLayoutNow()
    {
        lock (_solverLock)
        {
            if (_solver is null || !FlowlinesMode.Active)
                return;

            _activeParticleCount = (int)FlowlinesCount.CurrentValue;
            _activeTrailLength = GetActiveFlowlineTrailLength();
            // ResizeFlowlines and SetFlowlineTrailLength change the existing flowline state
            // instead of calling EnableFlowlines again.
            _solver.ResizeFlowlines(_activeParticleCount);
            _solver.SetFlowlineTrailLength(_activeTrailLength);
            _conduit.SetSimulationState(_activeParticleCount, _activeTrailLength);
            MarkFlowlineDisplayDirty();

            // Resetting the index forces the replayed timeline event to redraw even though the
            // frame is the same.
            if (_isScrubbing)
            {
                _lastDisplayedSnapshotIndex = -1;
                TimelinePosition.InvokePropertyChange(nameof(NumericalBinding.CurrentValue));
            }
        }

        AnalysisViewportUpdateScheduler.RequestRedraw();
    }

    /// <summary>
    /// Thickness only affects drawing, so the solver is untouched.
    /// </summary>
    private void FlowlinesThickness_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _conduit.SetLineThickness((float)FlowlinesThickness.CurrentValue);
        AnalysisViewportUpdateScheduler.RequestRedraw();
    }

    /// <summary>
    /// The point-cloud setting controls the conduit's wireframe overlay.
    /// </summary>
    private void DisplayPointCloud_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _conduit.DrawWireframe = SyrarixData.GlobalSettings.DisplayPointCloud.Active;
        RhinoDoc.ActiveDoc?.RedrawFast();
    }

    /// <summary>
    /// Builds the conduit's flowline colour table from the velocity gradient in the same 64 × RGBA
    /// float layout, with entries outside the legend filter muted.
    /// </summary>
    private void GenerateFlowlineColors()
    {
        var colors = VelocityGradient.ToArray(COLOR_TABLE_SIZE);
        GradientBinding.ApplyFilter(colors, VelocityGradient.FilterStart.CurrentValue, VelocityGradient.FilterEnd.CurrentValue, _mutedColor);

        // Kept apart from the velocity table because it goes to the conduit, not the solver.
        _flowlineColors = new float[colors.Length * 4];
        for (int i = 0; i < colors.Length; i++)
        {
            _flowlineColors[i * 4] = colors[i].R / 255.0f;
            _flowlineColors[i * 4 + 1] = colors[i].G / 255.0f;
            _flowlineColors[i * 4 + 2] = colors[i].B / 255.0f;
            _flowlineColors[i * 4 + 3] = colors[i].A / 255.0f;
        }
    }

    /// <summary>
    /// Looks up the stormwater display value at a world coordinate.
    /// Converts world XY to grid indices using the domain origin and cell size stored
    /// when the simulation was last started, then reads from the cached GPU depth buffer.
    /// Velocity mode displays m/s; depth mode displays mm.
    /// </summary>
    public string LookupStormwaterValue(Point3d worldPoint)
    {
        // Don't block the Rhino main thread waiting for the solver lock —
        // simulation tick can hold it for tens of ms and stutter cursor reads.
        // Returning the last cached string is fine: the conduit redraws every
        // tick while the simulation runs, so the value label gets refreshed
        // from the running tick's read moments later.
        if (!Monitor.TryEnter(_solverLock))
            return _lastLookupValue;

        string value;
        // The cached string changes only when the lock was taken, so a busy lock returns the last
        // successful value.
        try { _lastLookupValue = value = LookupStormwaterValueLocked(worldPoint); }
        finally { Monitor.Exit(_solverLock); }
        return value;
    }

    /// <summary>
    /// Reads the value under the cursor from host buffers only: the scrub frame while scrubbing,
    /// otherwise the cached live buffers, which exist only during a run. Example: origin (100,
    /// 200), cell 2 and point (105, 203) give grid (2.5, 1.5), cell (2, 1), index width + 2.
    /// </summary>
    private string LookupStormwaterValueLocked(Point3d worldPoint)
    {
        // Scrub buffers count only when allocated; otherwise lookups use the live cache.
        bool isScrub = _isScrubbing && _scrubDepthBuffer is not null;
        float[] depthArr = isScrub ? _scrubDepthBuffer : _cachedDepth;
        float[] mqxArr = isScrub ? _scrubMomentumQx : _cachedMomentumQx;
        float[] mqyArr = isScrub ? _scrubMomentumQy : _cachedMomentumQy;

        // Live values are reported only during a run, because the cache may lag after a stop.
        if (depthArr is null || (!isScrub && !_isRunning)) return "N/A";

        float gridX = (float)(worldPoint.X - _domainOriginX) / _cellSize;
        float gridY = (float)(worldPoint.Y - _domainOriginY) / _cellSize;

        // Casting truncates to the containing cell for points inside the grid.
        int gx = (int)gridX;
        int gy = (int)gridY;


        if (gx < 0 || gx >= _gridWidth || gy < 0 || gy >= _gridHeight)
            return "N/A";

        int idx = gy * _gridWidth + gx;
        if (idx < 0 || idx >= depthArr.Length) return "N/A";

        // Depth is in meters; speed is |q| / depth, and depth becomes mm for display.
        float depth = depthArr[idx];
        // Flowlines show speed, matching the statistics metric.
        if (VelocityMode.Active || FlowlinesMode.Active)
        {
            float velocity = 0f;
            // Depths of 0.0001 m or less report 0 m/s, keeping the division away from near-zero
            // depths.
            if (mqxArr is not null && mqyArr is not null && idx < mqxArr.Length && idx < mqyArr.Length && depth > 0.0001f)
            {
                float vx = mqxArr[idx] / depth;
                float vy = mqyArr[idx] / depth;
                velocity = (float)Math.Sqrt(vx * vx + vy * vy);
            }
            return $"{velocity:0.00} m/s";
        }

        // 0.0345 m → "34.5 mm".
        float depthMm = depth * 1000.0f;
        return $"{depthMm:0.0} mm";
    }

    /// <summary>
    /// Redraw requests go through the scheduler as value-label refreshes.
    /// </summary>
    private void RequestViewportRedraw()
    {
        AnalysisViewportUpdateScheduler.RequestValueLabelRefresh();
    }

    /// <summary>
    /// Responds to user timeline moves. With a loaded recording it shows the nearest saved frame.
    /// During a run with snapshots it finds the nearest snapshot. Moving back from the newest while
    /// live leaves live mode, and while scrubbing it uploads and shows that snapshot. Programmatic
    /// moves, marked by _isLiveFollowing, are ignored.
    /// </summary>
    private void TimelinePosition_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only CurrentValue changes count; range changes and guarded writes are skipped.
        if (e.PropertyName != nameof(NumericalBinding.CurrentValue) || _isLiveFollowing)
            return;

        var displayed = false;
        var usingRecordedPlayback = false;
        // The recorded-playback check takes its own lock section, so drawing and the redraw
        // request stay separate.
        lock (_solverLock)
        {
            if (_activePersistedRecording is not null)
            {
                usingRecordedPlayback = true;
                displayed = DisplayPersistedRecordingFrameLocked(TimelinePosition.CurrentValue * 60.0, false);
            }
        }

        // A recording, once loaded, handles every timeline move; live snapshots are not consulted.
        if (usingRecordedPlayback)
        {
            if (displayed)
                RequestViewportRedraw();
            return;
        }

        // From here the live solver's snapshots are used; there must be an active snapshot buffer
        // and a scrub buffer.
        lock (_solverLock)
        {
            // Without snapshot recording the timeline has nothing to show.
            if (_solver is null || !_snapshotRecordingActive || _scrubDepthBuffer is null)
                return;

            var snapshotCount = _solver.SnapshotCount;
            if (snapshotCount == 0)
                return;

            // Timeline minutes to snapshot seconds: 12.5 min → 750 s.
            var targetTime = TimelinePosition.CurrentValue * 60.0;

            // Binary search for nearest snapshot
            int lo = 0, hi = snapshotCount - 1, best = 0;
            // Same search as FindPersistedFrameIndex: last snapshot before the target, or an exact
            // match.
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                double t = _solver.GetSnapshotTime(mid);
                if (t < targetTime) { best = mid; lo = mid + 1; }
                else if (t > targetTime) { hi = mid - 1; }
                else { best = mid; break; }
            }

            // Check whether the next snapshot is closer (best is the lower bound)
            if (best + 1 < snapshotCount)
            {
                // Picks the nearer neighbour: with snapshots at 720 s and 768 s and a target of
                // 750 s, 768 is closer (18 < 30), so it is chosen.
                double tLow = _solver.GetSnapshotTime(best);
                double tHigh = _solver.GetSnapshotTime(best + 1);
                if (Math.Abs(tHigh - targetTime) < Math.Abs(tLow - targetTime))
                    best++;
            }

            // Skip if same snapshot index
            if (best == _lastDisplayedSnapshotIndex)
                return;
            // Stored before the checks below, so a repeated move to the same snapshot is ignored.
            _lastDisplayedSnapshotIndex = best;

            // Moving the timeline before the latest snapshot leaves live mode.
            if (!_isScrubbing && best < snapshotCount - 1)
            {
                // Turning live off runs IsLive_PropertyChanged on this thread (re-entering the
                // lock). That handler saves live state, enters scrubbing, resets the index and
                // replays this event, which then shows the chosen snapshot.
                IsLive.Active = false;
                return;
            }

            // While live, following the newest snapshot needs no upload.
            if (!_isScrubbing)
                return;

            // Scrub: display this snapshot
            try
            {
                // The snapshot's depth array replaces the scrub buffer and is uploaded so
                // colouring, vertices and flowlines use that moment.
                _scrubDepthBuffer = _solver.GetSnapshotDepth(best);
                _solver.UploadWaterDepth(_scrubDepthBuffer);

                // Momentum is read into the existing scrub arrays; velocity colouring and
                // flowlines need it.
                _solver.GetSnapshotMomentum(best, _scrubMomentumQx, _scrubMomentumQy);
                _solver.UploadWaterMomentum(_scrubMomentumQx, _scrubMomentumQy);

                // Flowlines are respawned and advected 20 times at 2 s each so trails show this
                // snapshot's flow instead of particles from another time.
                if (FlowlinesMode.Active)
                {
                    // Re-advect 20 steps from this snapshot's fluid state.
                    _solver.RespawnFlowlines();
                    for (int i = 0; i < 20; i++)
                        _solver.AdvectFlowlines(FLOWLINE_ADVECTION_STEP_SECONDS);

                    _solver.GenerateFlowlineTrails();
                    MarkFlowlineDisplayDirty();
                    RefreshCurrentStatisticsLocked(readLiveBuffers: false);
                }
                else
                {
                    if (VelocityMode.Active)
                        _solver.ColorizeVelocityOnGPU();
                    else
                        _solver.ColorizeDepthOnGPU();

                    ComputeSurfaceVerticesLocked();
                    MarkSurfaceDisplayDirty();
                    RefreshCurrentStatisticsLocked(readLiveBuffers: false);
                }
            }
            catch
            {
                // Snapshot memory may be invalidated while the timer stops.
                // Skip this scrub frame; timer teardown will clean up.
                return;
            }
        }

        RequestViewportRedraw();
    }

    /// <summary>
    /// Switching live on restores the saved live GPU state, redraws in the current mode and snaps
    /// the timeline to the newest snapshot; with a loaded recording it refuses and turns live back
    /// off. Switching live off enters scrubbing: with a recording or snapshots it saves live state
    /// and replays the timeline event, and without snapshots it bounces back to live.
    /// </summary>
    private void IsLive_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        lock (_solverLock)
        {
            // The nested writes to IsLive below re-enter this handler; the guard and the persisted
            // or snapshot checks make the nested call stop.
            if (IsLive.Active)
            {
                // A loaded recording has no live state, so live is switched back off under the
                // guard.
                if (_activePersistedRecording is not null)
                {
                    _isLiveFollowing = true;
                    IsLive.Active = false;
                    _isLiveFollowing = false;
                    return;
                }

                // Clearing scrubbing first keeps the tick from uploading the saved buffer again
                // after this restore.
                _isScrubbing = false;
                _lastDisplayedSnapshotIndex = -1;

                // Restore live buffers on GPU
                if (_solver is not null)
                {
                    // The saved buffers are uploaded once and released; from now on the GPU state
                    // is the live run.
                    if (_liveDepthBuffer is not null)
                    {
                        _solver.UploadWaterDepth(_liveDepthBuffer);
                        _liveDepthBuffer = null;
                    }

                    if (_liveMomentumQx is not null)
                    {
                        _solver.UploadWaterMomentum(_liveMomentumQx, _liveMomentumQy);
                        _liveMomentumQx = null;
                        _liveMomentumQy = null;
                    }

                    // Flowline particles are reseeded and advanced 20 steps so trails match the
                    // restored state instead of the scrubbed frame.
                    if (FlowlinesMode.Active)
                    {
                        // Respawn + advect so flowlines react to current water state
                        _solver.RespawnFlowlines();
                        for (int i = 0; i < 20; i++)
                            _solver.AdvectFlowlines(FLOWLINE_ADVECTION_STEP_SECONDS);

                        _solver.GenerateFlowlineTrails();
                        MarkFlowlineDisplayDirty();
                        RefreshCurrentStatisticsLocked(readLiveBuffers: true);
                    }
                    else
                    {
                        if (VelocityMode.Active)
                            _solver.ColorizeVelocityOnGPU();
                        else
                            _solver.ColorizeDepthOnGPU();

                        ComputeSurfaceVerticesLocked();
                        MarkSurfaceDisplayDirty();
                        RefreshCurrentStatisticsLocked(readLiveBuffers: true);
                    }

                    // Snap timeline to end
                    var snapshotCount = _snapshotRecordingActive ? _solver.SnapshotCount : 0;
                    // Snapping under the guard keeps the handler from treating the jump as a
                    // scrub.
                    if (snapshotCount > 0)
                    {
                        var maxTime = _solver.GetSnapshotTime(snapshotCount - 1) / 60.0;
                        _isLiveFollowing = true;
                        TimelinePosition.CurrentValue = maxTime;
                        _isLiveFollowing = false;
                    }
                }
            }
            else
            {
                // Recorded playback: frames come from the file, so entering scrub only needs a
                // redraw at the current position.
                if (_activePersistedRecording is not null)
                {
                    _isScrubbing = true;
                    _lastDisplayedSnapshotIndex = -1;
                    TimelinePosition.InvokePropertyChange(nameof(NumericalBinding.CurrentValue));
                    return;
                }

                // No snapshot buffer → fall back to live mode
                if (!_snapshotRecordingActive)
                {
                    _isLiveFollowing = true;
                    IsLive.Active = true;
                    _isLiveFollowing = false;
                    return;
                }

                // Enter scrub: save live buffer
                if (_solver is not null)
                {
                    // Live state is saved before any snapshot is uploaded; the tick re-uploads it
                    // before each step so the run continues underneath.
                    _liveDepthBuffer = _solver.GetWaterDepth();
                    _liveMomentumQx = new float[_gridWidth * _gridHeight];
                    _liveMomentumQy = new float[_gridWidth * _gridHeight];
                    _solver.GetWaterMomentum(_liveMomentumQx, _liveMomentumQy);
                }

                // The replayed timeline event with index -1 displays the snapshot at the current
                // position.
                _isScrubbing = true;
                _lastDisplayedSnapshotIndex = -1;
                TimelinePosition.InvokePropertyChange(nameof(NumericalBinding.CurrentValue));
            }
        }
    }

    /// <summary>
    /// A new resolution changes the grid, so a running, enabled analysis outside recording mode is
    /// resampled and restarted.
    /// </summary>
    private void Resolution_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
            return;

        // Recording mode keeps its current grid so the recorded run stays consistent.
        if (AnalysisMeshesIds.Any() && Toggle.Active && !IsRecordingMode.Active)
            SampleTerrainAndStart();
    }

    /// <summary>
    /// Turning on in recording mode activates the expanded or last recording instead of simulating.
    /// Otherwise it starts sampling when terrain exists and no solver does, or enables the conduit
    /// if there is something to draw. Turning off deactivates the module without waiting.
    /// </summary>
    private void Toggle_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // The active collection is refreshed before the mode-specific work runs.
        SyrarixData.AnalysisManagerCollection.UpdateActiveCollection(this);

        if (Toggle.Active)
        {
            // Recording mode shows saved recordings on enable; a new recording needs an explicit
            // start.
            if (IsRecordingMode.Active)
            {
                ActivateExpandedRecordingIfNeeded();
                RhinoDoc.ActiveDoc?.RedrawFast();
                return;
            }

            // An existing solver, running or preserved, is reused instead of resampled.
            if (AnalysisMeshesIds.Any() && _solver is null)
            {
                SampleTerrainAndStart();
                return;
            }

            // The conduit is enabled only when a solver or loaded recording gives it something to
            // draw.
            _conduit.Enabled = HasConduitDisplayWork();
        }
        else
        {
            // Deactivation is not awaited; the redraw right after it may still show old content
            // until the stop completes.
            _ = DeactivateAsync();
            RhinoDoc.ActiveDoc?.RedrawFast();
        }
    }

    /// <summary>
    /// Picks the recording to show when the module is enabled in recording mode: the first expanded
    /// entry, else the last active one. Nothing changes while a run or capture is active, or when a
    /// recording is already loaded.
    /// </summary>
    private void ActivateExpandedRecordingIfNeeded()
    {
        // A running or capturing simulation keeps the display; activation would replace its
        // solver.
        if (_isRunning || _recordingCaptureEnabled)
            return;

        if (_activeRecordingEntry is not null && _activePersistedRecording is not null)
            return;

        // An expanded entry in the list wins over the previously active one.
        var expandedEntry = Recordings
            .FirstOrDefault(recording => recording.IsExpanded.Active)
            ?? _activeRecordingEntry;

        if (expandedEntry is not null)
            ActivateRecording(expandedEntry);
    }

    /// <summary>
    /// Reacts to base-class analysis requests by starting a run when none is active; in recording
    /// mode it leaves the current state alone.
    /// </summary>
    protected override void PerformAnalysis(ObjectManagementEventArgs data)
    {
        if (!Toggle.Active || !AnalysisMeshesIds.Any())
            return;

        // Recording mode never restarts from geometry changes, so a recorded run is not replaced.
        if (IsRecordingMode.Active)
            return;

        // A preserved, stopped solver also leads to resampling, which replaces it.
        if (_solver is null || !_isRunning)
            SampleTerrainAndStart();
    }

    // When the analysis mesh moves, flag terrain for re-sampling at the next tick.
    protected override void OnAnalysisCompleted()
    {
        // Resampling is left to the next tick, which runs it before taking the solver lock.
        if (_solver is not null && _isRunning)
            _terrainNeedsUpdate = true;

        base.OnAnalysisCompleted();
    }

    /// <summary>
    /// Something to draw requires the toggle plus a solver or a loaded recording.
    /// </summary>
    private bool HasConduitDisplayWork()
    {
        return Toggle.Active && (_solver is not null || _activePersistedRecording is not null);
    }

    /// <summary>
    /// Removing all terrain ends the run and forgets the grid. If terrain remains, a running
    /// simulation resamples on its next tick, while a stopped one just forgets its grid so the next
    /// start samples afresh.
    /// </summary>
    protected override void OnMeshesRemoved(IReadOnlyCollection<Guid> ids)
    {
        // Only terrain (analysis) meshes decide this; removing buildings alone keeps the run.
        if (!AnalysisMeshesIds.Any())
        {
            StopSimulation();
            ClearSampledTerrainState();
            return;
        }

        // Resampling is deferred to the tick so it happens off the UI thread.
        if (_isRunning)
            _terrainNeedsUpdate = true;
        else
            ClearSampledTerrainState();
    }

    /// <summary>
    /// Resamples terrain during a run from the tick, outside the lock. If the grid dimensions
    /// changed it falls back to a full restart. Otherwise it swaps terrain, masks and surface types
    /// into the existing solver and conduit. Failures stop the run and clear the grid, except
    /// exceptions, which are only logged.
    /// </summary>
    private void ResampleAndUpdateTerrain()
    {
        try
        {
            // Missing bounds leave the current terrain as it is.
            if (!TryGetStormwaterSamplingBounds(out var minX, out var minY, out var maxX, out var maxY, out var maxZ))
                return;

            float cellSize;
            // An invalid resolution cannot produce any grid, so the run is stopped and the grid
            // cleared.
            if (!TryGetResolutionCellSizeInModelUnits(out cellSize))
            {
                StopSimulation();
                ClearSampledTerrainState();
                return;
            }

            if (!TryComputeStormwaterGridDimension(minX, maxX, cellSize, out var width) ||
                !TryComputeStormwaterGridDimension(minY, maxY, cellSize, out var height))
            {
                StopSimulation();
                ClearSampledTerrainState();
                return;
            }

            // A new size needs new solver buffers, so a full sample-and-start replaces the solver.
            if (width != _gridWidth || height != _gridHeight)
            {
                SampleTerrainAndStart();
                return;
            }

            // The origin may have moved even when the size did not; sampling reads the updated
            // fields.
            _domainOriginX = minX;
            _domainOriginY = minY;
            _domainMaxZ = maxZ;

            // The Z range check treats a grid with no valid cell as a failed resample.
            if (!TrySampleStormwaterSurface(
                    _domainOriginX, _domainOriginY,
                    _gridWidth, _gridHeight,
                    cellSize, _domainMaxZ,
                    out var terrain, out var terrainMask, out var buildingMask, out var surfaceTypes)
                || !TryGetValidTerrainZRange(terrain, terrainMask, terrain.Length, out var minZ, out var bboxMaxZ))
            {
                StopSimulation();
                ClearSampledTerrainState();
                return;
            }

            // Terrain and solver inputs are swapped under the lock so no tick steps with
            // mismatched terrain and surface types.
            lock (_solverLock)
            {
                _terrain = terrain;
                _terrainMask = terrainMask;
                _buildingMask = buildingMask;
                _surfaceTypes = surfaceTypes;
                _cellSize = cellSize;
                _cellSizeMeters = ConvertModelLengthToMeters(cellSize);
                // The solver gets the new terrain in meters and new surface types in place; the
                // statistics mask is flagged for upload again.
                _solver?.UpdateTerrain(CreateSolverTerrainInMeters(terrain));
                _solver?.SetSurfaceTypes(_surfaceTypes);
                // Surface types may have changed, so the device statistics mask is marked stale.
                _statisticsMaskUploaded = false;

                // Reseed flowline particles against the new terrain so they
                // stay on screen instead of sliding into holes after the move.
                if (FlowlinesMode.Active && _solver is not null)
                {
                    _solver.RespawnFlowlines();
                    for (int i = 0; i < 20; i++)
                        _solver.AdvectFlowlines(FLOWLINE_ADVECTION_STEP_SECONDS);
                    _solver.GenerateFlowlineTrails();
                    // Trail buffers are now from the new terrain — tell the renderer.
                    MarkFlowlineDisplayDirty();
                }
            }

            // Conduit geometry is updated after the lock is released: the transform follows the
            // moved origin, and the surface data and bounding box follow the new terrain.
            _conduit.DisplayTransform = CreateStormwaterDisplayTransform(_domainOriginX, _domainOriginY);
            _conduit.SetSurfaceData(terrainMask, terrain, surfaceTypes);
            MarkSurfaceDisplayDirty();
            // The bounding box uses the new Z range, padded on top as at start.
            _conduit.SetBoundingBox(new BoundingBox(
                _domainOriginX, _domainOriginY, minZ,
                _domainOriginX + _gridWidth * cellSize,
                _domainOriginY + _gridHeight * cellSize,
                bboxMaxZ + GetStormwaterDisplayDepthPadding()));
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("Stormwater terrain update failed: " + ex.Message);
        }
    }
}
