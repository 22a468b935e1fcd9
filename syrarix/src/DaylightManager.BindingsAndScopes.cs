/*
 * Holds the daylight manager's bindings and the switching between its two analysis scopes: facade
 * (scope 0, vertical sky component) and interior (scope 1, daylight factor or spatial daylight
 * autonomy depending on InteriorMetric). Each scope keeps its own persisted list of analysis
 * object ids. Switching scope saves the outgoing list, clears the loaded meshes and rebuilds them
 * from the incoming list. Presets and restored state pass through normalization methods that clamp
 * bindings and reconfigure gradients before anything else reads them. Mesh removal prunes per-mesh
 * dictionaries and, outside a scope switch, the active scope's saved id list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Render;
using Rhino.UI;
using syrarix.Commands;
using syrarix.Core.Geometry;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Telemetry;
using syrarix.Utils;

namespace syrarix;

partial class DaylightManager : AnalysisManager, IDaylightManager
{
    private readonly object _contextLodLock = new object();
    private readonly Dictionary<Guid, ContextLod> _contextLods = new Dictionary<Guid, ContextLod>();
    /// <summary>
    /// Per-mesh float arrays keyed by analysis object id, guarded by _vscFilterStateLock; an entry
    /// is dropped when its mesh is removed.
    /// </summary>
    private readonly Dictionary<Guid, float[]> _vscFilterStateMaps = new Dictionary<Guid, float[]>();
    private readonly object _vscFilterStateLock = new object();
    /// <summary>
    /// Code here locks on this dictionary itself instead of a separate lock object; it is emptied
    /// when context is cleared, or when the last mesh is removed outside a scope switch.
    /// </summary>
    private readonly Dictionary<Guid, string> _failedInteriorGeometry = new Dictionary<Guid, string>();
    private readonly object _autonomyPauseLock = new object();
    private readonly object _hoverLock = new object();
    private string _hoverLabel = string.Empty;
    /// <summary>
    /// Hover bookkeeping shares _hoverLock; generation and reply version start at -1.
    /// </summary>
    private int _hoverGeneration = -1;
    private long _hoverReplyVersion = -1L;

    public NumericalBinding AutonomyProgress { get; } = new() { MinValue = 0, MaxValue = 100, CurrentValue = 0, Unit = Unit.Percent };

    public NumericalBinding AutonomyDuration { get; } = new() { MinValue = 0, MaxValue = 100, CurrentValue = 100, Unit = Unit.Percent };

    public BooleanBinding IsAutonomyPlaying { get; } = new();

    public BooleanBinding IsAutonomyRunning { get; } = new();

    [Persistable]
    [LogUsage("Daylight_Toggle")]
    public BooleanBinding Toggle { get; private set; } = new() { Active = false };

    /// <summary>
    /// 0 selects the facade scope and 1 the interior scope; RequestedScope rounds the value and
    /// maps anything other than 1 to 0.
    /// </summary>
    [Persistable]
    [LogUsage("Daylight_Scope")]
    public NumericalBinding Scope { get; private set; } = new() { Name = "Mode", MinValue = 0, MaxValue = 1, CurrentValue = 0, Increment = 1, Unit = Unit.None };

    /// <summary>
    /// Within this file this binding is read only by InitSpecificState, to recognise a legacy saved
    /// state.
    /// </summary>
    [Persistable]
    [LogUsage("Daylight_Metric")]
    public NumericalBinding Metric { get; private set; } = new() { Name = "Metric", MinValue = 0, MaxValue = 1, CurrentValue = 0, Increment = 1, Unit = Unit.None };

    /// <summary>
    /// 0 selects daylight factor and 1 spatial daylight autonomy, but only while the interior scope
    /// is active.
    /// </summary>
    [Persistable]
    [LogUsage("Daylight_InteriorMetric")]
    public NumericalBinding InteriorMetric { get; private set; } = new() { Name = "Metric", MinValue = 0, MaxValue = 1, CurrentValue = 0, Increment = 1, Unit = Unit.None };

    [Persistable]
    [LogUsage("Daylight_Resolution")]
    public NumericalBinding Resolution { get; private set; } = new() { Name = Strings.Resolution_Label, MinValue = 0.2, MaxValue = 5.0, CurrentValue = 1.0, Increment = 0.1, Unit = Unit.Meter };

    [Persistable]
    [LogUsage("Daylight_DoubleSidedAnalysis")]
    public BooleanBinding DoubleSidedAnalysis { get; private set; } = new() { Active = false };

    [Persistable]
    [LogUsage("Daylight_MinNormalAngle")]
    public NumericalBinding MinNormalAngle { get; private set; } = new() { Name = "Min angle", MinValue = 0, MaxValue = 180, CurrentValue = 0, Increment = 1, Unit = Unit.Degree };

    [Persistable]
    [LogUsage("Daylight_MaxNormalAngle")]
    public NumericalBinding MaxNormalAngle { get; private set; } = new() { Name = "Max angle", MinValue = 0, MaxValue = 180, CurrentValue = 110, Increment = 1, Unit = Unit.Degree };

    [Persistable]
    [LogUsage("Daylight_ReceiverCoverDistance")]
    public NumericalBinding ReceiverCoverDistance { get; private set; } = new() { Name = "Max gap", MinValue = 0.0, MaxValue = 5.0, CurrentValue = 1.0, Increment = 0.1, Unit = Unit.Meter };

    [Persistable]
    [LogUsage("Daylight_VscDirectionCount")]
    public NumericalBinding VscDirectionCount { get; private set; } = new() { Name = "Sky samples", MinValue = 64, MaxValue = 4096, CurrentValue = 512, Increment = 64, Unit = Unit.None };
    
    [Persistable]
    [LogUsage("Daylight_Bounces")]
    public NumericalBinding Bounces { get; private set; } = new() { Name = "Bounces", MinValue = 0, MaxValue = 64, CurrentValue = 24, Increment = 1, Unit = Unit.None };

    /// <summary>
    /// Only two values survive NormalizeTransportBindings: 256 stays as it is and any other value
    /// becomes 16384.
    /// </summary>
    [Persistable]
    public NumericalBinding InteriorSamples { get; private set; } = new() { Name = "Samples", MinValue = 256, MaxValue = 16384, CurrentValue = 16384, Increment = 256, Unit = Unit.None };

    /// <summary>
    /// Limits come from the SdaTargetLux constants, and NormalizeSdaTargetBinding re-applies them
    /// after a preset or a restore.
    /// </summary>
    [Persistable]
    [LogUsage("Daylight_SdaTargetIlluminance")]
    public NumericalBinding SdaTargetIlluminance { get; private set; } = new() { Name = "Target lux", MinValue = SdaTargetLuxMin, MaxValue = SdaTargetLuxMax, CurrentValue = 300.0, Increment = SdaTargetLuxIncrement, Unit = Unit.None };

    [Persistable]
    [LogUsage("Daylight_SdaTargetTime")]
    public NumericalBinding SdaTargetTime { get; private set; } = new() { Name = "Target time", MinValue = 1, MaxValue = 100, CurrentValue = 50, Increment = 1, Unit = Unit.Percent };

    /// <summary>
    /// Start and end hours each range over 0 to 23, defaulting to 8 and 18; nothing in this file
    /// requires the start to come before the end.
    /// </summary>
    [Persistable]
    [LogUsage("Daylight_SdaStartHour")]
    public NumericalBinding SdaStartHour { get; private set; } = new() { Name = Strings.Hours_Label, MinValue = 0, MaxValue = 23, CurrentValue = 8, Increment = 1, Unit = Unit.Hour };

    [Persistable]
    [LogUsage("Daylight_SdaEndHour")]
    public NumericalBinding SdaEndHour { get; private set; } = new() { Name = Strings.Hours_Label, MinValue = 0, MaxValue = 23, CurrentValue = 18, Increment = 1, Unit = Unit.Hour };

    [Persistable]
    [LogUsage("Daylight_TemporalResolution")]
    public NumericalBinding TemporalResolution { get; private set; } = new() { Name = Strings.TemporalResolution_Label, MinValue = 10, MaxValue = 60, CurrentValue = 60, Increment = 10, Unit = Unit.Minute };

    [Persistable]
    [LogUsage("Daylight_SdaPassFailMode")]
    public BooleanBinding SdaPassFailMode { get; private set; } = new() { Active = false };

    /// <summary>
    /// Saved id lists, one per scope, so switching scope can rebuild the other scope's meshes; both
    /// are forced non-null in InitSpecificState.
    /// </summary>
    [Persistable]
    Guid[] FacadeAnalysisObjectIds { get; set; } = Array.Empty<Guid>();

    [Persistable]
    Guid[] InteriorAnalysisObjectIds { get; set; } = Array.Empty<Guid>();

    [Persistable]
    [LogUsage("Daylight_Gradient")]
    public GradientBinding Gradient { get; private set; } = GradientDefaults.CreateDaylightVsc();

    /// <summary>
    /// Built for the default 50% target time; ConfigureSdaPassFailGradient re-applies it with the
    /// current SdaTargetTime value.
    /// </summary>
    [Persistable]
    [LogUsage("Daylight_SdaPassFailGradient")]
    public GradientBinding SdaPassFailGradient { get; private set; } = GradientDefaults.CreateSpatialDaylightAutonomyPassFail(50.0);

    [Persistable]
    [LogUsage("Daylight_StatisticsExpanded")]
    public BooleanBinding StatisticsExpanded { get; private set; } = new() { Active = false };

    /// <summary>
    /// Step name and elapsed milliseconds pairs from the last autonomy startup; empty until
    /// assigned.
    /// </summary>
    internal (string Step, double Ms)[] LastAutonomyStartup { get; private set; } = Array.Empty<(string, double)>();

    /// <summary>
    /// One entry per autonomy study: whether it was prepared, optional tile statistics, a detail
    /// string, per-step timings and optional tile schedules.
    /// </summary>
    internal (
        bool Prepared,
        DaylightTexelStatistics? TileStatistics,
        string Detail,
        (string Step, double Ms)[] Timings,
        DaylightCountTileSchedule[]? Schedules)[] LastAutonomyStudies { get; private set; } =
        Array.Empty<(bool, DaylightTexelStatistics?, string, (string Step, double Ms)[], DaylightCountTileSchedule[]?)>();

    /// <summary>
    /// Both counts hold the distinct length of the matching id list and are refreshed by
    /// UpdateDaylightAnalysisObjectCounts.
    /// </summary>
    public NumericalBinding FacadeAnalysisObjectCount { get; } = new() { CurrentValue = 0, MinValue = 0, MaxValue = 100000 };

    public NumericalBinding InteriorAnalysisObjectCount { get; } = new() { CurrentValue = 0, MinValue = 0, MaxValue = 100000 };

    private readonly object _sdaWeatherCacheLock = new object();
    private readonly object _presentationLock = new object();
    private readonly object _daylightDisplayPublicationLock = new object();
    private readonly Dictionary<(Guid, bool), long> _displayedDaylightFrames = new Dictionary<(Guid, bool), long>();
    private readonly object _deferredDaylightOpticsLock = new object();
    /// <summary>
    /// Entries keyed by mesh id; OnMeshesRemoved deletes the entries of removed meshes under
    /// _deferredDaylightOpticsLock.
    /// </summary>
    private readonly Dictionary<Guid, DeferredDaylightOptics> _deferredDaylightOptics = new Dictionary<Guid, DeferredDaylightOptics>();

    /// <summary>
    /// The lux target is clamped first and the pass-fail gradient is then built from the target
    /// time. The range sync reads the active metric. Ids are captured last so the counts reflect
    /// whatever meshes are loaded.
    /// </summary>
    public DaylightManager() : base()
    {
        _conduit = new DaylightConduit();

        NormalizeSdaTargetBinding();
        ConfigureSdaPassFailGradient();
        SyncGradientRange();
        CaptureActiveAnalysisIds();
    }

    #region Analysis

    [AiTool("Prompts the user to select surfaces for daylight analysis in the Rhino viewport. Interactive.")]
    public void SelectAnalysisObjects()
    {
        // Once the interactive command has run, the active scope's saved id list is refreshed to
        // match the new selection.
        ExtensionMethods.RunWithRhinoFocus(() => SyrarixAddAnalysisGeometry.Execute(this, false, allowPreselection: true, triggerAnalysis: true), true);
        CaptureActiveAnalysisIds();
    }

    [AiTool("Prompts the user to add surfaces to the current daylight analysis in the Rhino viewport. Interactive.")]
    public void AddAnalysisObjects()
    {
        ExtensionMethods.RunWithRhinoFocus(() => SyrarixAddAnalysisGeometry.Execute(this, appendMode: true, allowPreselection: true, triggerAnalysis: true), true);
        CaptureActiveAnalysisIds();
    }

    [AiTool("Prompts the user to remove selected surfaces from the current daylight analysis in the Rhino viewport. Interactive.")]
    public void RemoveAnalysisObjects()
    {
        ExtensionMethods.RunWithRhinoFocus(() => SyrarixRemoveGeometry.RemoveAnalysis(this), true);
        CaptureActiveAnalysisIds();
    }

    /// <summary>
    /// Clearing the meshes and then capturing saves an empty list for the active scope only; the
    /// other scope's saved list is left intact.
    /// </summary>
    public void ClearAnalysisObjects()
    {
        ClearAnalysisMeshDisplayOverrides();
        ClearAnalysisMeshes(true);
        CaptureActiveAnalysisIds();
        ClearStatistics();
        RefreshConduitEnabled(false, false);
    }

    [AiTool("Prompts the user to select obstruction context geometry for daylight analysis in the Rhino viewport. Interactive.")]
    public void SelectContextObjects()
    {
        ExtensionMethods.RunWithRhinoFocus(() => SyrarixAddContextGeometry.Execute(this, false, true), true);
    }

    [AiTool("Prompts the user to add obstruction context geometry to the current daylight analysis in the Rhino viewport. Interactive.")]
    public void AddContextObjects()
    {
        ExtensionMethods.RunWithRhinoFocus(() => SyrarixAddContextGeometry.Execute(this, true, true), true);
    }

    [AiTool("Prompts the user to remove selected obstruction context objects from the current daylight analysis in the Rhino viewport. Interactive.")]
    public void RemoveContextObjects()
    {
        ExtensionMethods.RunWithRhinoFocus(() => SyrarixRemoveGeometry.RemoveContext(this), true);
    }

    public void ClearContextObjects()
    {
        // Records whether any failed interior geometry existed, so analysis is re-triggered only
        // when clearing actually changed that set.
        bool failedGeometryChanged;
        lock (_failedInteriorGeometry)
        {
            failedGeometryChanged = _failedInteriorGeometry.Count > 0;
            _failedInteriorGeometry.Clear();
        }

        ClearBaseMeshes(true);
        ClearStatistics();
        RefreshConduitEnabled(false, false);
        if (failedGeometryChanged)
            TriggerAnalysis(new ObjectManagementEventArgs() { BaseMeshChanged = true });
    }

    public void SelectStatisticsArea()
    {
        ExtensionMethods.RunWithRhinoFocus(() => SyrarixSelectStatsArea.Execute(this), true);
    }

    public void ClearStatisticsSelection()
    {
        // Null stands for no statistics selection; statistics are recomputed immediately.
        StatisticsSelection = null;
        ComputeStatistics();
    }

    internal void UpdateStatisticsSelection(HashSet<Guid> guids)
    {
        StatisticsSelection = guids;
        ComputeStatistics();
    }

    /// <summary>
    /// Math.Round uses banker's rounding, so a value of 0.5 becomes 0 (facade) and 1.5 becomes 2,
    /// which also falls back to 0.
    /// </summary>
    int RequestedScope() => (int)Math.Round(Scope.CurrentValue) == 1 ? 1 : 0;
    int RequestedInteriorMetric() => (int)Math.Round(InteriorMetric.CurrentValue) == 1 ? 1 : 0;

    /// <summary>
    /// Scope helpers read _activeAnalysisScope, which tracks what is loaded, rather than the Scope
    /// binding, which is only a request until ActivateAnalysisScope runs.
    /// </summary>
    bool IsFacadeScopeActive() => _activeAnalysisScope == 0;

    bool IsDaylightFactorMetric() => _activeAnalysisScope == 1 && RequestedInteriorMetric() == 0;

    bool IsSpatialDaylightAutonomyMetric() => _activeAnalysisScope == 1 && RequestedInteriorMetric() == 1;

    void CaptureActiveAnalysisIds()
    {
        // During a switch, AnalysisMeshesIds holds a partial or empty set, and saving it would
        // overwrite the stored list of one of the scopes.
        if (_switchingAnalysisScope) return;

        // Distinct removes duplicate ids before the list is stored.
        var ids = AnalysisMeshesIds.Distinct().ToArray();
        if (_activeAnalysisScope == 1)
            InteriorAnalysisObjectIds = ids;
        else
            FacadeAnalysisObjectIds = ids;

        UpdateDaylightAnalysisObjectCounts();
    }

    void UpdateDaylightAnalysisObjectCounts()
    {
        FacadeAnalysisObjectCount.CurrentValue = FacadeAnalysisObjectIds?.Distinct().Count() ?? 0;
        InteriorAnalysisObjectCount.CurrentValue = InteriorAnalysisObjectIds?.Distinct().Count() ?? 0;
    }

    void ActivateAnalysisScope(int nextScope)
    {
        // Any value other than 1 is treated as facade; asking for the scope already active does
        // nothing.
        nextScope = nextScope == 1 ? 1 : 0;
        if (nextScope == _activeAnalysisScope) return;

        // The outgoing scope's ids are captured before any clearing, while the loaded meshes still
        // match that scope.
        _sdaCache = null;
        CaptureActiveAnalysisIds();
        ClearAnalysisMeshDisplayOverrides();
        ClearStatistics();
        // The flag stops CaptureActiveAnalysisIds and the id pruning in OnMeshesRemoved from
        // rewriting saved lists while meshes are cleared and re-added; the finally resets it even
        // if Add throws.
        _switchingAnalysisScope = true;
        try
        {
            ClearAnalysisMeshes(false);
            _activeAnalysisScope = nextScope;

            var ids = (_activeAnalysisScope == 1 ? InteriorAnalysisObjectIds : FacadeAnalysisObjectIds)?.Distinct().ToArray() ?? Array.Empty<Guid>();
            if (ids.Length > 0)
            {
                // Each saved id becomes a fresh AnalysisMesh at the current Spacing, added as one
                // batch.
                var meshes = ids.Select(id => new AnalysisMesh(id, Spacing)).Cast<BaseMesh>().ToArray();
                Add(meshes, false);
            }
        }
        finally
        {
            _switchingAnalysisScope = false;
        }

        RefreshDaylightVisibility();
        // A second capture stores the rebuilt set for the new scope and refreshes the counts.
        CaptureActiveAnalysisIds();
        ApplyDefaultGradientForMetric();
        RefreshConduitEnabled(false, false);
        RhinoDoc.ActiveDoc?.RedrawFast();

        // Analysis restarts only when the toggle is on and the new scope actually loaded meshes.
        if (Toggle.Active && (AnalysisMeshesCache?.Length ?? 0) > 0)
            TriggerAnalysis(new ObjectManagementEventArgs() { AnalysisMeshChanged = true });
    }

    void RefreshDaylightVisibility()
    {
        foreach (var mesh in BaseMeshes.Concat((AnalysisMeshesCache ?? Array.Empty<AnalysisMesh>()).Cast<BaseMesh>()))
        {
            // Meshes whose EngineId equals uint.MaxValue are skipped; every other base and
            // analysis mesh receives the mask GetOptixVisibilityMask computes for it.
            if (mesh.EngineId != uint.MaxValue)
                OptixManager.SetMeshVisibilityMask(mesh.EngineId, GetOptixVisibilityMask(mesh));
        }
    }

    void SyncGradientRange()
    {
        Gradient.MinValue.CurrentValue = 0;
        // Daylight factor uses 0 to 10% with one decimal; vertical sky component and autonomy use
        // 0 to 100% with no decimals.
        Gradient.MaxValue.CurrentValue = IsDaylightFactorMetric() ? 10.0 : 100.0;
        Gradient.Decimal.CurrentValue = IsDaylightFactorMetric() ? 1 : 0;
        Gradient.Unit = Unit.Percent;
    }
    #endregion

    protected override IEnumerable<string> GetPresetBindingNames(string scope)
    {
        // Toggle, Metric, VscDirectionCount, StatisticsExpanded and the saved id lists are left
        // out, so applying a preset never changes them; the scope argument is ignored.
        return new[]
        {
            nameof(Scope),
            nameof(InteriorMetric),
            nameof(Resolution),
            nameof(DoubleSidedAnalysis),
            nameof(MinNormalAngle),
            nameof(MaxNormalAngle),
            nameof(ReceiverCoverDistance),
            nameof(Bounces),
            nameof(InteriorSamples),
            nameof(SdaTargetIlluminance),
            nameof(SdaTargetTime),
            nameof(SdaStartHour),
            nameof(SdaEndHour),
            nameof(TemporalResolution),
            nameof(SdaPassFailMode),
            nameof(Gradient),
            nameof(SdaPassFailGradient)
        };
    }

    protected override void OnPresetApplied(string scope)
    {
        // A preset may carry out-of-range values, so the bindings are corrected and the gradients
        // rebuilt before the base class completes the apply.
        NormalizeTransportBindings();
        NormalizeSdaTargetBinding();
        ConfigureSdaPassFailGradient();
        SyncGradientRange();
        base.OnPresetApplied(scope);
    }

    protected override void InitSpecificState()
    {
        NormalizeTransportBindings();
        NormalizeSdaTargetBinding();
        ConfigureSdaPassFailGradient();

        // Ids of meshes already restored for the active scope; together with the saved lists, they
        // decide how the scope is reconstructed.
        var restoredActiveIds = AnalysisMeshesIds.Distinct().ToArray();
        bool hasSavedSides = (FacadeAnalysisObjectIds?.Length ?? 0) > 0 || (InteriorAnalysisObjectIds?.Length ?? 0) > 0;
        // A state is treated as legacy only when both saved lists are empty, meshes were restored
        // and the old Metric value rounds to 1.
        bool ambiguousLegacyInteriorState = !hasSavedSides &&
                                           restoredActiveIds.Length > 0 &&
                                           (int)Math.Round(Metric.CurrentValue) == 1;

        // Before FacadeAnalysisObjectIds/InteriorAnalysisObjectIds existed, only the active selection
        // was saved. A legacy state with Metric set to 1 is restored as an interior daylight-factor selection.
        if (ambiguousLegacyInteriorState)
        {
            _activeAnalysisScope = 1;
            Scope.CurrentValue = 1;
            InteriorMetric.CurrentValue = 0;
            InteriorAnalysisObjectIds = restoredActiveIds;
        }
        else
        {
            // Restored meshes take priority over the saved list for the requested scope; the saved
            // list is used only when nothing was restored.
            _activeAnalysisScope = RequestedScope();
            if (_activeAnalysisScope == 1)
                InteriorAnalysisObjectIds = restoredActiveIds.Length > 0 ? restoredActiveIds : (InteriorAnalysisObjectIds ?? Array.Empty<Guid>());
            else
                FacadeAnalysisObjectIds = restoredActiveIds.Length > 0 ? restoredActiveIds : (FacadeAnalysisObjectIds ?? Array.Empty<Guid>());
        }

        // Guarantees non-null lists, so later code can read them without handling null.
        FacadeAnalysisObjectIds ??= Array.Empty<Guid>();
        InteriorAnalysisObjectIds ??= Array.Empty<Guid>();
        RefreshDaylightVisibility();
        UpdateDaylightAnalysisObjectCounts();
        SyncGradientRange();
        // Restore ends with visibility masks, counts, gradient range and display prewarm all
        // derived from the settled scope.
        RequestDisplayPrewarm();
    }

    bool IsSdaPassFailDisplayActive()
    {
        // The pass-fail display requires both the interior autonomy metric and the pass-fail
        // toggle; otherwise the continuous Gradient is shown.
        return IsSpatialDaylightAutonomyMetric() && SdaPassFailMode.Active;
    }

    internal GradientBinding GetActiveDisplayGradient()
    {
        return IsSdaPassFailDisplayActive() ? SdaPassFailGradient : Gradient;
    }

    /// <summary>
    /// Values are formatted without decimals; with 300 lux, 50% target time and pass-fail on, the
    /// name reads "Spatial daylight autonomy 300 lux, 50% time".
    /// </summary>
    internal string ResultName =>
        IsDaylightFactorMetric()
            ? "Daylight factor"
            : IsSpatialDaylightAutonomyMetric()
                ? (IsSdaPassFailDisplayActive()
                    ? $"Spatial daylight autonomy {SdaTargetIlluminance.CurrentValue:0} lux, {SdaTargetTime.CurrentValue:0}% time"
                    : $"Spatial daylight autonomy {SdaTargetIlluminance.CurrentValue:0} lux")
                : "Vertical sky component";

    void NormalizeTransportBindings()
    {
        Bounces.MinValue = 0.0;
        Bounces.MaxValue = 64.0;
        Bounces.Increment = 1.0;
        // Clamping keeps bounces within 0 to 64, so a value of 80 becomes 64 and a value of -3
        // becomes 0.
        Bounces.CurrentValue = Math.Clamp(Bounces.CurrentValue, 0.0, 64.0);

        InteriorSamples.MinValue = 256.0;
        InteriorSamples.MaxValue = 16384.0;
        InteriorSamples.Increment = 256.0;
        // Snaps to two settings: 256 stays, while a value such as 4096 becomes 16384.
        if (InteriorSamples.CurrentValue != 256.0)
            InteriorSamples.CurrentValue = 16384.0;
    }

    void NormalizeSdaTargetBinding()
    {
        SdaTargetIlluminance.MinValue = SdaTargetLuxMin;
        SdaTargetIlluminance.MaxValue = SdaTargetLuxMax;
        SdaTargetIlluminance.Increment = SdaTargetLuxIncrement;

        // Out-of-range targets move to the nearest limit; an in-range value is left untouched
        // rather than snapped to the increment.
        if (SdaTargetIlluminance.CurrentValue < SdaTargetLuxMin)
            SdaTargetIlluminance.CurrentValue = SdaTargetLuxMin;
        else if (SdaTargetIlluminance.CurrentValue > SdaTargetLuxMax)
            SdaTargetIlluminance.CurrentValue = SdaTargetLuxMax;
    }

    void ConfigureSdaPassFailGradient()
    {
        // The flag is true only while the gradient is reconfigured, and the finally clears it even
        // if configuration throws.
        _updatingPassFailGradient = true;
        try
        {
            GradientDefaults.ConfigureSpatialDaylightAutonomyPassFail(SdaPassFailGradient, SdaTargetTime.CurrentValue);
        }
        finally
        {
            _updatingPassFailGradient = false;
        }
    }

    protected override void OnAnalysisTriggered(int generation)
    {
        // A pending display is published only for interior spatial daylight autonomy; other
        // metrics do nothing here.
        if (!IsFacadeScopeActive() && IsSpatialDaylightAutonomyMetric())
            PublishPendingDaylightDisplay(generation);
    }

    protected override void OnMeshesRemoved(IReadOnlyCollection<Guid>? ids)
    {
        // Hover queries and display publication are reset on every removal, including when ids is
        // null.
        ClearHoverQueries();
        ClearDaylightDisplayPublication(-1);

        if (ids != null)
        {
            lock (_deferredDaylightOpticsLock)
            {
                foreach (var id in ids)
                    _deferredDaylightOptics.Remove(id);
            }
        }

        // Failed interior geometry is forgotten once no meshes remain, but not during a scope
        // switch, where the emptiness is temporary.
        if (Count == 0 && !_switchingAnalysisScope)
        {
            lock (_failedInteriorGeometry)
                _failedInteriorGeometry.Clear();
        }

        // Nothing further is needed when no ids were given.
        if (ids == null || ids.Count == 0) return;

        var removed = ids.ToHashSet();
        lock (_vscFilterStateLock)
        {
            // Filter maps of removed meshes are dropped even during a scope switch, because the
            // rebuilt meshes start without them.
            foreach (var id in removed)
                _vscFilterStateMaps.Remove(id);
        }
        // During a switch, the saved lists must keep the outgoing scope's ids, so they are not
        // pruned.
        if (_switchingAnalysisScope) return;

        // Only the active scope's saved list loses the removed ids; an id stored in the other
        // scope's list stays there.
        if (_activeAnalysisScope == 1)
            InteriorAnalysisObjectIds = (InteriorAnalysisObjectIds ?? Array.Empty<Guid>()).Where(id => !removed.Contains(id)).ToArray();
        else
            FacadeAnalysisObjectIds = (FacadeAnalysisObjectIds ?? Array.Empty<Guid>()).Where(id => !removed.Contains(id)).ToArray();

        UpdateDaylightAnalysisObjectCounts();
    }

    void ApplyDefaultGradientForMetric()
    {
        // Replaces every gradient value with the defaults for the active metric, so any custom
        // gradient settings are overwritten each time this runs after a scope switch; the flag is
        // set only for the duration of the call.
        _updatingMetricGradient = true;
        try
        {
            Gradient.ReadAllValuesFromBinding(
                IsDaylightFactorMetric()
                    ? GradientDefaults.CreateDaylightFactor()
                    : IsSpatialDaylightAutonomyMetric()
                        ? GradientDefaults.CreateSpatialDaylightAutonomy()
                        : GradientDefaults.CreateDaylightVsc());
        }
        finally
        {
            _updatingMetricGradient = false;
        }
    }
}
