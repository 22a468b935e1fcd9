/*
 * Keeps an analysis module's scene geometry registered with the OptixManager engine and schedules
 * background analysis runs over that geometry. Context meshes and analysis meshes live in two
 * dictionaries. Each mesh is attached to the engine under a uint engine id, and uint.MaxValue
 * marks a mesh that is not attached. Coordinates are shifted by a scene origin, which is moved
 * when geometry strays too far from it. While an analysis task runs, mesh changes, spacing changes
 * and live transforms are queued under _lock and replayed in the task's continuation, which may
 * then start the next run. A generation counter lets runs and deferred work detect that they were
 * superseded. Seasonal vegetation keeps one engine instance per season, and settings persist
 * through presets and a binary archive.
 */
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.UI;
using Newtonsoft.Json.Linq;
using syrarix.Core.Geometry;
using syrarix.Core.GIS;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.GIS;
using syrarix.SceneGeneration;
using syrarix.UI;
using syrarix.UI.Core;
using syrarix.Utils;
using System.Collections;
using System.Diagnostics;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace syrarix
{
    /// <summary>
    /// Subclasses must supply FeatureName and PerformAnalysis(data). Many of the other virtual
    /// members are hooks with empty or default bodies. They let a module validate, react to or veto
    /// steps of mesh registration, spacing changes, preset handling, serialization and run
    /// completion without re-implementing the queueing logic kept here.
    /// </summary>
    internal abstract class AnalysisManager : IAnalysisManager, IAnalysisPresetManager, IAnalysisModuleLifecycle, IEnumerable<KeyValuePair<Guid, BaseMesh>>, IDisposable, IBinarySerializable
    {
        /// <summary>
        /// _gridSpacing is the spacing in model units and _gridSpacingMeters is the value given in
        /// meters. The two are related by RhinoMath.MetersPerUnit of the document's unit system.
        /// For example, 0.5 m in a millimetre document gives 0.5 / 0.001 = 500 model units.
        /// </summary>
        private float _gridSpacing;
        private float _gridSpacingMeters;
        /// <summary>
        /// Set when spacing was applied with no active document, in which case a factor of 1 was
        /// used. The Spacing getter then redoes the conversion once a document exists.
        /// </summary>
        private bool _needsUnitConversion;

        /// <summary>
        /// Largest allowed distance, in meters, between the scene origin and any side of the scene
        /// bounding box. RequiresSceneRecentering converts it to document units and moves the
        /// origin when the distance is exceeded.
        /// </summary>
        private const double SceneOriginMaxOffsetMeters = 20000.0;

        private readonly float _defaultGridSpacing = 1f;

        /// <summary>
        /// Owns the engine for the lifetime of the manager. Dispose releases it after the event
        /// handlers are detached.
        /// </summary>
        private readonly OptixManager _optixManager = new OptixManager();
        /// <summary>
        /// Maps each engine id registered for a managed object back to the object's Guid.
        /// TryGetObjectId and TryGetAnalysisEngineMesh resolve engine results through this map. The
        /// season-variant ids created for trees are not added by the attach paths, so only the
        /// instance that currently represents an object resolves.
        /// </summary>
        private readonly Dictionary<uint, Guid> _engineIds = new();
        private readonly Dictionary<Guid, BaseMesh> _baseMeshes = new();
        private readonly Dictionary<Guid, AnalysisMesh> _analysisMeshes = new();
        /// <summary>
        /// _seasonalTreeBvh tracks per-season engine ids for context vegetation meshes.
        /// _seasonalAnalysisTreeBvh keeps one AnalysisMesh per season for vegetation used as
        /// analysis geometry, so a season switch can swap instances instead of rebuilding them.
        /// </summary>
        private readonly Dictionary<Guid, SeasonalTreeBvhState> _seasonalTreeBvh = new();
        private readonly Dictionary<Guid, SeasonalAnalysisTreeState> _seasonalAnalysisTreeBvh = new();
        /// <summary>
        /// Guards the task flags, the pending queues, the spacing slot and the generation counter.
        /// ApplyPendingActions calls public methods that take this lock again while it already
        /// holds it. This works because C# lock is re-entrant for the owning thread.
        /// </summary>
        protected readonly object _lock = new();

        /// <summary>
        /// Lazily built filtered arrays. Null means stale. Each path that changes membership,
        /// visibility or engine ids resets the matching field to null.
        /// </summary>
        private AnalysisMesh[] _analysisMeshesCache;
        private BaseMesh[] _baseMeshesCache;

        /// <summary>
        /// Accumulates the change description for the next run. TriggerAnalysis ORs flags into it
        /// and unions ids, and StartAnalysisIfNeeded takes it and installs a fresh instance when a
        /// run starts.
        /// </summary>
        private ObjectManagementEventArgs _pendingAnalysisData = new ObjectManagementEventArgs(); // target of cross modification
        /// <summary>
        /// Live transforms received while a run was in flight. They are keyed by object id, so
        /// ApplyPendingActions applies only the latest transform per object.
        /// </summary>
        private readonly Dictionary<Guid, Transform> _pendingLiveTransforms = new();
        /// <summary>
        /// Deferred mesh operations, at most one per object id. A later request for the same id
        /// overwrites the earlier one, so an Add followed by a Remove during one run leaves only
        /// the Remove to replay.
        /// </summary>
        private readonly Dictionary<Guid, PendingMeshAction> _pendingMeshActions = new();

        /// <summary>
        /// Reference-counted engine entry for a shared season prototype. Each tree instance that
        /// borrows the entry adds one to RefCount, and ReleaseSeasonalTreeEngineId detaches the
        /// entry when the count reaches zero.
        /// </summary>
        private sealed class SharedVariantGasEntry
        {
            public uint EngineId;
            public int RefCount;
        }

        /// <summary>
        /// Two-way lookup for shared prototypes: prototype mesh to entry, and engine id back to
        /// prototype. This lets a release that only knows an engine id find and decrement the right
        /// entry.
        /// </summary>
        private readonly Dictionary<Mesh, SharedVariantGasEntry> _sharedVariantGas = new();
        private readonly Dictionary<uint, Mesh> _sharedVariantGasMesh = new();

        /// <summary>
        /// Non-null while a run is in flight. Every mutator checks it under _lock and queues a
        /// PendingMeshAction instead of touching the engine.
        /// </summary>
        protected Task _currentTask = null; // target of cross modification
        /// <summary>
        /// _analysisPipelineCompletion is the continuation of the latest run, which DeactivateAsync
        /// waits for. _moduleDeactivation records the last shutdown task. _moduleActivation is the
        /// readiness task that RunAnalysisAsync awaits before doing any work.
        /// </summary>
        private Task _analysisPipelineCompletion = Task.CompletedTask;
        private Task _moduleDeactivation = Task.CompletedTask;
        private volatile Task _moduleActivation = Task.CompletedTask;
        protected bool _needsRerun = false; // target of cross modification
        /// <summary>
        /// Incremented whenever running or queued work becomes stale. A run captures the value at
        /// start and compares it through IsAnalysisRunCurrent.
        /// </summary>
        private int _analysisGeneration; // target of cross modification
        protected bool _isApplyingPendingActions = false; // target of cross modification
        private bool _spacingChangeInProgress = false; // target of cross modification
        private float? _pendingSpacing = null; // target of cross modification
        /// <summary>
        /// _activationVersion is bumped by CancelPendingModuleActivation. _deferredStartVersion is
        /// bumped by each DeferUntilModuleActivated call, so only the newest deferred start may
        /// run.
        /// </summary>
        private int _activationVersion;
        private int _deferredStartVersion;

        /// <summary>
        /// World position subtracted from coordinates before they reach the engine. It is only used
        /// while _hasSceneOrigin is true; otherwise scene and world coordinates are identical.
        /// </summary>
        private Point3d _sceneOriginWorld = Point3d.Origin;
        private bool _hasSceneOrigin;

        /// <summary>
        /// Mirrors the analysis mesh count for binding. UpdateObjectCounts refreshes it after each
        /// membership change.
        /// </summary>
        public NumericalBinding AnalysisObjectCount { get; } = new NumericalBinding
        {
            CurrentValue = 0,
            MinValue = 0,
            MaxValue = 100000
        };

        public NumericalBinding ContextObjectCount { get; } = new NumericalBinding
        {
            CurrentValue = 0,
            MinValue = 0,
            MaxValue = 100000
        };

        public Guid Id { get; private set; }
        /// <summary>
        /// Feature toggle binding, which starts inactive.
        /// </summary>
        public BooleanBinding Feature { get; private set; } = new(){ Active = false };
        public virtual bool Enabled { get; set; }
        public abstract FeatureName FeatureName { get; }
        protected virtual DisplayConduit AnalysisConduit => null;
        internal virtual bool UsesAnalysisMeshDisplayOverride => true;

        /// <summary>
        /// The default accepts any non-null document object. Modules override this to restrict
        /// which objects may become analysis meshes.
        /// </summary>
        internal virtual bool CanUseAsAnalysisMesh(RhinoObject rhinoObject) =>
            rhinoObject != null;

        /// <summary>
        /// When true, OnAnalysisCompleted is skipped for a run whose generation was superseded or
        /// whose panel was hidden. With the default of false it is called after every run.
        /// </summary>
        protected virtual bool SuppressSupersededCompletion => false;
        /// <summary>
        /// When set, the indexer stores new meshes without attaching them, so their EngineId is
        /// left as it was.
        /// </summary>
        public bool IgnoreBVH { get; set; }
        public virtual AnalysisEngine AnalysisEngine => AnalysisEngine.Optix;
        public virtual AnalysisHandlingFlags AnalysisHandlingFlags => AnalysisHandlingFlags.Default;

        public OptixManager OptixManager => _optixManager;
        public IEnumerable<Guid> BaseMeshesIds => _baseMeshes.Keys;
        public IEnumerable<Guid> AnalysisMeshesIds => _analysisMeshes.Keys;
        public IEnumerable<BaseMesh> BaseMeshes => _baseMeshes.Values;
        public IEnumerable<AnalysisMesh> AnalysisMeshes => _analysisMeshes.Values;

        /// <summary>
        /// Meshes carrying the uint.MaxValue sentinel or hidden from analysis are left out. The
        /// array is built on first access after an invalidation and reused until a mutation clears
        /// the field.
        /// </summary>
        public BaseMesh[] BaseMeshesCache =>
            _baseMeshesCache ??= _baseMeshes.Values
                .Where(e => e.EngineId != uint.MaxValue && e.IsVisibleInAnalysis)
                .ToArray();

        public AnalysisMesh[] AnalysisMeshesCache =>
            _analysisMeshesCache ??= _analysisMeshes.Values
                .Where(e => e.EngineId != uint.MaxValue && e.IsVisibleInAnalysis)
                .ToArray();

        /// <summary>
        /// Total of both dictionaries. Add rejects ids already present in either, so an object is
        /// counted once.
        /// </summary>
        public int Count => _baseMeshes.Count + _analysisMeshes.Count;
        protected Point3d SceneOriginWorld => _sceneOriginWorld;
        protected bool HasSceneOrigin => _hasSceneOrigin;

        /// <summary>
        /// ApplySpacingChange runs before any mesh exists, so it only records the default meters
        /// value and its model-unit conversion. Event handlers are subscribed afterwards.
        /// </summary>
        public AnalysisManager()
        {
            Id = Guid.NewGuid();
            ApplySpacingChange(_defaultGridSpacing);
            InitializeEventHandlers();
        }

        /// <summary>
        /// Handlers are detached first so no callback reaches the engine while it is being
        /// disposed.
        /// </summary>
        public virtual void Dispose()
        {
            DisposeEventHandlers();
            _optixManager.Dispose();
        }

        /// <summary>
        /// Analysis count comes from the analysis dictionary and context count from the base
        /// dictionary. Subclasses may override this to report other figures.
        /// </summary>
        protected virtual void UpdateObjectCounts()
        {
            AnalysisObjectCount.CurrentValue = _analysisMeshes.Count;
            ContextObjectCount.CurrentValue = _baseMeshes.Count;
        }

        /// <summary>
        /// Busy means a task runs, a rerun is queued, pending actions are being replayed, or a
        /// spacing change is in progress. All four flags are read under _lock so they are seen
        /// together.
        /// </summary>
        public bool IsAnalysisRunning
        {
            get
            {
                lock (_lock)
                    return _currentTask != null || _needsRerun || _isApplyingPendingActions || _spacingChangeInProgress;
            }
        }

        /// <summary>
        /// Polls every 10 ms until idle or until timeoutMs passes. Each round it pumps the WPF
        /// dispatcher at Background priority so that UI-thread work the pipeline is waiting on can
        /// run. The caller is not told whether the wait timed out.
        /// </summary>
        public void WaitUntilIdle(int timeoutMs = 5000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (IsAnalysisRunning && DateTime.UtcNow < end)
            {
                System.Windows.Application.Current?.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Prefers the document object's own description and falls back to the bare id when the
        /// object is gone. A null mesh yields a generic label.
        /// </summary>
        private static string DescribeMeshForLogging(BaseMesh mesh)
        {
            if (mesh == null)
                return "unknown mesh";

            Rhino.DocObjects.RhinoObject rhinoObject = Rhino.RhinoDoc.ActiveDoc?.Objects.FindId(mesh.Id);
            if (rhinoObject == null)
                return $"object {mesh.Id}";

            return BaseMesh.DescribeRhinoObject(rhinoObject);
        }

        /// <summary>
        /// The message is built on the calling thread and written on the UI thread, because
        /// registration can fail on a background path.
        /// </summary>
        private static void LogMeshRegistrationFailure(BaseMesh mesh, Exception ex)
        {
            string message = $"[syrarix] Skipping {DescribeMeshForLogging(mesh)} during analysis registration: {ex.GetType().Name}: {ex.Message}";
            RhinoApp.InvokeOnUiThread(() => RhinoApp.WriteLine(message));
        }

        /// <summary>
        /// The default only logs. Overrides can record the failure, and the calling loop still
        /// continues unless ShouldCancelMeshRegistrationBatch says otherwise.
        /// </summary>
        protected virtual void HandleMeshRegistrationFailure(BaseMesh mesh, Exception ex)
        {
            LogMeshRegistrationFailure(mesh, ex);
        }

        /// <summary>
        /// Returning true makes the batch Add remove the meshes it had already added and stop. The
        /// default keeps going past failures.
        /// </summary>
        protected virtual bool ShouldCancelMeshRegistrationBatch(Exception ex)
        {
            return false;
        }

        protected virtual void OnMeshRegistrationStarting()
        {
        }

        /// <summary>
        /// Shifts a world point into engine space. Example: with origin (1000, 2000, 0), the world
        /// point (1005, 1990, 3) becomes (5, -10, 3). Without an origin the point is returned
        /// unchanged.
        /// </summary>
        internal Point3d ToScenePoint(Point3d worldPoint)
        {
            if (!_hasSceneOrigin)
                return worldPoint;

            return new Point3d(
                worldPoint.X - _sceneOriginWorld.X,
                worldPoint.Y - _sceneOriginWorld.Y,
                worldPoint.Z - _sceneOriginWorld.Z);
        }

        /// <summary>
        /// Inverse of ToScenePoint. With the same origin, the scene point (5, -10, 3) maps back to
        /// (1005, 1990, 3).
        /// </summary>
        internal Point3d ToWorldPoint(Point3d scenePoint)
        {
            if (!_hasSceneOrigin)
                return scenePoint;

            return new Point3d(
                scenePoint.X + _sceneOriginWorld.X,
                scenePoint.Y + _sceneOriginWorld.Y,
                scenePoint.Z + _sceneOriginWorld.Z);
        }

        /// <summary>
        /// The subtraction happens in double before narrowing to float. Large world coordinates
        /// therefore lose precision only after they have been reduced to small offsets from the
        /// origin.
        /// </summary>
        protected float ToSceneX(double worldX) => (float)(_hasSceneOrigin ? worldX - _sceneOriginWorld.X : worldX);
        protected float ToSceneY(double worldY) => (float)(_hasSceneOrigin ? worldY - _sceneOriginWorld.Y : worldY);
        protected float ToSceneZ(double worldZ) => (float)(_hasSceneOrigin ? worldZ - _sceneOriginWorld.Z : worldZ);

        internal syrarix.Core.Geometry.Vector3f ToSceneCoreVectorf(Point3d worldPoint) =>
            ToScenePoint(worldPoint).ToCoreVectorf();

        /// <summary>
        /// A translation by the origin maps engine results back to world space. Identity is
        /// returned when no origin is set.
        /// </summary>
        protected Transform GetSceneToWorldTransform()
        {
            if (!_hasSceneOrigin)
                return Transform.Identity;

            return Transform.Translation(_sceneOriginWorld.X, _sceneOriginWorld.Y, _sceneOriginWorld.Z);
        }

        internal Transform SceneToWorldTransform => GetSceneToWorldTransform();

        /// <summary>
        /// Input is a flat array of x, y, z triples. The result is always a separate array, even
        /// when no shift applies, so callers may modify it without touching the input. A null input
        /// stays null.
        /// </summary>
        protected float[] ToScenePositions(float[] worldPositions)
        {
            if (worldPositions == null)
                return null;

            if (!_hasSceneOrigin || worldPositions.Length == 0)
                return (float[])worldPositions.Clone();

            float[] scenePositions = new float[worldPositions.Length];
            for (int i = 0; i < worldPositions.Length; i += 3)
            {
                scenePositions[i] = (float)(worldPositions[i] - _sceneOriginWorld.X);
                scenePositions[i + 1] = (float)(worldPositions[i + 1] - _sceneOriginWorld.Y);
                scenePositions[i + 2] = (float)(worldPositions[i + 2] - _sceneOriginWorld.Z);
            }

            return scenePositions;
        }

        /// <summary>
        /// Set by Read to the base and analysis mesh ids found in the archive, keyed by type.
        /// InitializeReadData clears it once those ids have been consumed.
        /// </summary>
        internal Dictionary<Type, Guid[]> ReadIds { get; private set; }
        internal int ReadIdsCount { get; private set; }

        public Guid EmitterId { get; set; }
        /// <summary>
        /// Yields nothing when no emitter is set and one id otherwise. Modules with several
        /// emitters override this together with ContainsEmitter and RemoveEmitter.
        /// </summary>
        public virtual IEnumerable<Guid> GetEmitterIds()
        {
            if (EmitterId != Guid.Empty) yield return EmitterId;
        }

        public virtual bool ContainsEmitter(Guid id) => EmitterId == id;

        /// <summary>
        /// Returns false when the id is not the current emitter, leaving EmitterId unchanged.
        /// </summary>
        public virtual bool RemoveEmitter(Guid id)
        {
            if (EmitterId != id)
                return false;

            EmitterId = Guid.Empty;
            return true;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Yields context meshes first and then analysis meshes, with the analysis entries upcast
        /// to BaseMesh.
        /// </summary>
        public IEnumerator<KeyValuePair<Guid, BaseMesh>> GetEnumerator()
        {
            foreach (var kvp in _baseMeshes)
                yield return kvp;
            foreach (var kvp in _analysisMeshes)
                yield return new KeyValuePair<Guid, BaseMesh>(kvp.Key, kvp.Value);
        }

        /// <summary>
        /// Falls back to the default spacing whenever the stored meters value is zero or negative.
        /// </summary>
        internal float SpacingMeters => _gridSpacingMeters > 0 ? _gridSpacingMeters : _defaultGridSpacing;

        /// <summary>
        /// Takes and returns different units: the setter expects meters, while the getter returns
        /// model units.
        /// </summary>
        public float Spacing
        {
            get
            {
                // If spacing was applied before any document existed, conversion is redone now
                // that one is present. This getter can therefore rebuild UVs and device buffers
                // for every analysis mesh.
                if (_needsUnitConversion && RhinoDoc.ActiveDoc is not null)
                {
                    ApplySpacingChange(_gridSpacingMeters);
                }
                return _gridSpacing;
            }
            set
            {
                SunlightProfiling.Mark("spacing_set_enter", $"value={value:R};current={_gridSpacing:R}");
                // Example: in a millimetre document MetersPerUnit is 0.001, so a value of 2 m
                // scales to 2000 model units. With no document the factor stays 1.
                double unitConversionFactor = 1.0;
                if (RhinoDoc.ActiveDoc is RhinoDoc doc)
                {
                    unitConversionFactor = RhinoMath.MetersPerUnit(doc.ModelUnitSystem);
                }
                float scaledSpacing = value / (float)unitConversionFactor;
                // Changes smaller than 0.0001 model units are treated as no change, so setting the
                // same value again does nothing and queues no work.
                bool scaledChanged = Math.Abs(_gridSpacing - scaledSpacing) >= 0.0001f;

                if (!scaledChanged)
                {
                    SunlightProfiling.Mark("spacing_set_noop", $"value={value:R};scaled={scaledSpacing:R}");
                    return;
                }

                lock (_lock)
                {
                    // While anything else owns the pipeline, only the latest requested value is
                    // kept. Setting 2 and then 0.5 during one run applies only 0.5 afterwards.
                    if (_currentTask != null || _isApplyingPendingActions || _spacingChangeInProgress)
                    {
                        _pendingSpacing = value;
                        // A rerun is requested only for an enabled module. A disabled one just
                        // records the pending spacing.
                        if (Enabled)
                        {
                            _analysisGeneration++;
                            _needsRerun = true;
                        }
                        SunlightProfiling.Mark("spacing_set_queued", $"value={value:R};running={_currentTask != null};pendingActions={_isApplyingPendingActions};spacingActive={_spacingChangeInProgress}");
                        OnSpacingChangeQueued(value);
                        return;
                    }

                    // Claims the spacing slot under the lock so that concurrent setters queue
                    // instead of applying in parallel. ApplySpacingChangeExclusive releases the
                    // slot.
                    _spacingChangeInProgress = true;
                }

                ApplySpacingChangeExclusive(value, true);
            }
        }

        /// <summary>
        /// Reapplies the stored meters value under the current document units, for example after
        /// the model unit system changes. Nothing runs when no meters value is set or validation
        /// rejects the value. Analysis is retriggered only for an enabled module with analysis
        /// meshes.
        /// </summary>
        public void ReconvertSpacing()
        {
            if (_gridSpacingMeters <= 0)
                return;

            if (!TryApplySpacingChange(_gridSpacingMeters))
                return;

            if (Enabled && _analysisMeshes.Count > 0)
                TriggerAnalysis(new ObjectManagementEventArgs());
        }

        public event EventHandler<string> PresetsChanged;

        public IReadOnlyList<string> GetPresetNames(string scope) =>
            AnalysisPresetStore.GetPresetNames(scope);

        /// <summary>
        /// The prompt runs inside RunWithRhinoFocus so the command line can take input. A blank
        /// name cancels. PreparePresetForSave runs before the values are read, and any failure is
        /// reported on the command line instead of being thrown.
        /// </summary>
        public void SaveCurrentSettingsAsPreset(string scope)
        {
            syrarix.Utils.ExtensionMethods.RunWithRhinoFocus(() =>
            {
                string name = PromptForPresetName(scope);
                if (string.IsNullOrWhiteSpace(name)) return;
                try
                {
                    PreparePresetForSave(scope);
                    string savedName = AnalysisPresetStore.Save(scope, name, GetPresetValues(scope));
                    RhinoApp.WriteLine($"Saved {scope} preset '{savedName}'.");
                    PresetsChanged?.Invoke(this, scope);
                }
                catch (Exception e)
                {
                    RhinoApp.WriteLine($"Unable to save {scope} preset: {e.Message}");
                }
            }, true);
        }

        /// <summary>
        /// Handlers are detached while bindings are overwritten and restored in finally, even when
        /// applying fails. OnPresetApplied and the PresetsChanged event run only after a successful
        /// apply. Errors, including an unknown preset, are written to the command line.
        /// </summary>
        public void LoadPreset(string scope, string presetName)
        {
            if (string.IsNullOrWhiteSpace(presetName)) return;
            try
            {
                JObject bindings = AnalysisPresetStore.LoadBindings(scope, presetName);
                DisposeEventHandlers();
                try
                {
                    ApplyPresetValues(bindings, GetPresetBindingNames(scope));
                }
                finally
                {
                    InitializeEventHandlers();
                }
                OnPresetApplied(scope);
                RhinoApp.WriteLine($"Loaded {scope} preset '{presetName}'.");
                PresetsChanged?.Invoke(this, scope);
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine($"Unable to load {scope} preset '{presetName}': {e.Message}");
            }
        }

        /// <summary>
        /// Names the properties that belong to a preset scope. With the default empty list, saved
        /// presets carry no values and loading changes nothing.
        /// </summary>
        protected virtual IEnumerable<string> GetPresetBindingNames(string scope) => Array.Empty<string>();

        protected virtual void PreparePresetForSave(string scope)
        {
        }

        /// <summary>
        /// A Resolution binding, when present, is pushed through Spacing. That may queue the change
        /// if a run is active. A full rerun is then requested and the viewport redrawn.
        /// </summary>
        protected virtual void OnPresetApplied(string scope)
        {
            if (TryGetPresetProperty("Resolution", out PropertyInfo resolutionProperty) &&
                resolutionProperty.GetValue(this) is NumericalBinding resolution)
            {
                Spacing = (float)resolution.CurrentValue;
            }

            TriggerAnalysis(new ObjectManagementEventArgs());
            if (RhinoDoc.ActiveDoc is not null)
                ExtensionMethods.RedrawFast(RhinoDoc.ActiveDoc);
        }

        /// <summary>
        /// Returns the trimmed input, or an empty string when the user escapes or gives anything
        /// other than a string.
        /// </summary>
        private static string PromptForPresetName(string scope)
        {
            Rhino.Input.Custom.GetString gs = new();
            gs.SetCommandPrompt($"{scope} preset name");
            gs.AcceptNothing(false);
            if (gs.Get() != Rhino.Input.GetResult.String)
                return string.Empty;
            return (gs.StringResult() ?? string.Empty).Trim();
        }

        /// <summary>
        /// Evaluated lazily as the store enumerates it. Duplicate names are dropped, unknown or
        /// unreadable properties are skipped, and null values are omitted.
        /// </summary>
        private IEnumerable<KeyValuePair<string, object>> GetPresetValues(string scope)
        {
            foreach (string name in GetPresetBindingNames(scope).Distinct())
            {
                if (!TryGetPresetProperty(name, out PropertyInfo property))
                    continue;

                object value = property.GetValue(this);
                if (value != null)
                    yield return new KeyValuePair<string, object>(name, value);
            }
        }

        /// <summary>
        /// Keys missing from the preset and properties without a setter are skipped. Each token is
        /// deserialized to the property's declared type with the store's serializer.
        /// </summary>
        private void ApplyPresetValues(JObject bindings, IEnumerable<string> propertyNames)
        {
            Newtonsoft.Json.JsonSerializer serializer = AnalysisPresetStore.CreateSerializer();
            foreach (string name in propertyNames.Distinct())
            {
                if (!bindings.TryGetValue(name, out JToken token))
                    continue;
                if (!TryGetPresetProperty(name, out PropertyInfo property) || !property.CanWrite)
                    continue;

                object value = token.ToObject(property.PropertyType, serializer);
                ApplyPresetValue(property, value);
            }
        }

        /// <summary>
        /// Searches the runtime type, including non-public instance properties, so modules can
        /// expose preset values without making them public. A property is only accepted if it can
        /// be read.
        /// </summary>
        private bool TryGetPresetProperty(string propertyName, out PropertyInfo property)
        {
            property = GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return property != null && property.CanRead;
        }

        /// <summary>
        /// Known binding types are updated in place so that controls bound to the existing objects
        /// keep working. Any other type is replaced by assigning the new value.
        /// </summary>
        private void ApplyPresetValue(PropertyInfo property, object value)
        {
            object current = property.GetValue(this);
            if (current is BooleanBinding currentBoolean && value is BooleanBinding loadedBoolean)
            {
                currentBoolean.Active = loadedBoolean.Active;
                return;
            }
            if (current is NumericalBinding currentNumeric && value is NumericalBinding loadedNumeric)
            {
                currentNumeric.ReadAllValuesFromBinding(loadedNumeric);
                return;
            }
            if (current is ColorBinding currentColor && value is ColorBinding loadedColor)
            {
                currentColor.ReadAllValuesFromBinding(loadedColor);
                return;
            }
            if (current is GradientBinding currentGradient && value is GradientBinding loadedGradient)
            {
                currentGradient.ReadAllValuesFromBinding(loadedGradient);
                return;
            }
            property.SetValue(this, value);
        }

        /// <summary>
        /// Records the meters value, converts it to model units and, when analysis meshes exist,
        /// rebuilds each mesh's UV packing and device buffers for the new grid. Per-mesh failures
        /// are reported and skipped so that one oversized mesh does not stop the rest.
        /// </summary>
        private void ApplySpacingChange(float value)
        {
            Stopwatch totalWatch = Stopwatch.StartNew();
            SunlightProfiling.Mark("apply_spacing_start", $"value={value:R};meshCount={_analysisMeshes.Count}");

            // Stored first, so the meters value survives even if the conversion below has to wait
            // for a document.
            _gridSpacingMeters = value;

            double unitConversionFactor = 1.0;
            // Without a document the factor stays 1 and _needsUnitConversion makes the Spacing
            // getter redo this later.
            if (RhinoDoc.ActiveDoc is RhinoDoc doc)
            {
                unitConversionFactor = RhinoMath.MetersPerUnit(doc.ModelUnitSystem);
                _needsUnitConversion = false;
            }
            else
            {
                _needsUnitConversion = true;
            }
            _gridSpacing = value / (float)unitConversionFactor;

            if (_analysisMeshes.Count > 0)
            {
                int numberOfMeshes = _analysisMeshes.Count;
                int statusBarCounter = -1;
                int meshIndex = 0;
                long packTicks = 0;
                long prepareTicks = 0;
                long uvTicks = 0;
                long gpuTicks = 0;
                long progressTicks = 0;
                // Cached inactive-season tree meshes are not in _analysisMeshes, so this loop
                // would not update them. Releasing them avoids keeping grids built at the old
                // spacing; they are rebuilt on demand.
                ClearSeasonalAnalysisTreeCachesPreservingActive();

                Stopwatch progressWatch = Stopwatch.StartNew();
                SunlightProfiling.Mark("apply_spacing_progress_before", $"meshCount={numberOfMeshes}");
                StatusBar.ShowProgressMeter(0, 100, "Updating analysis resolution", true, false);
                ExtensionMethods.StatusBarUpdatePercentage(-1, numberOfMeshes, ref statusBarCounter, "Updating analysis resolution");
                System.Threading.Thread.Sleep(50); // Ensure progress bar is visible, before the old (temporary) mesh gets removed
                RhinoApp.Wait(); // Ensure progress bar is visible, before the old (temporary) mesh gets removed
                progressWatch.Stop();
                progressTicks += progressWatch.ElapsedTicks;
                SunlightProfiling.Mark("apply_spacing_progress_after", $"elapsedMs={progressWatch.Elapsed.TotalMilliseconds:0.000}");
                try
                {
                    foreach (AnalysisMesh analysisMesh in _analysisMeshes.Values)
                    {
                        Stopwatch meshWatch = Stopwatch.StartNew();
                        try
                        {
                            // The device pointers are swapped while this lock is held, so other
                            // code that locks the same object never sees a half-updated set.
                            lock (analysisMesh.DeviceBufferSync)
                            {
                                // update UVs to match new grid spacing
                                Stopwatch phaseWatch = Stopwatch.StartNew();
                                // The order matters: UVs are packed at the new spacing, then the
                                // mesh is prepared, the UV transform updated, and finally the
                                // device buffers are resized from the resulting bitmap size.
                                analysisMesh.PackUVs(_gridSpacing);
                                phaseWatch.Stop();
                                packTicks += phaseWatch.ElapsedTicks;
                                phaseWatch.Restart();
                                PrepareAnalysisMeshForBvh(analysisMesh);
                                phaseWatch.Stop();
                                prepareTicks += phaseWatch.ElapsedTicks;
                                phaseWatch.Restart();
                                analysisMesh.UpdateUVXForm();
                                phaseWatch.Stop();
                                uvTicks += phaseWatch.ElapsedTicks;
                                phaseWatch.Restart();
                                (analysisMesh.DeviceSamplePointsPtr, analysisMesh.DeviceValidIndicesPtr, analysisMesh.DeviceBitmapPtr, analysisMesh.DeviceLatentPtr) =
                                    OptixManager.UpdateDeviceBuffers(
                                        analysisMesh.CoreMesh,
                                        analysisMesh.BitmapWidth,
                                        analysisMesh.BitmapHeight,
                                        analysisMesh.DeviceSamplePointsPtr,
                                        analysisMesh.DeviceValidIndicesPtr,
                                        analysisMesh.DeviceBitmapPtr,
                                        analysisMesh.DeviceLatentPtr);
                                phaseWatch.Stop();
                                gpuTicks += phaseWatch.ElapsedTicks;
                            }
                        }
                        catch (AnalysisGridTooDenseException ex)
                        {
                            ResetGpuBuffers(analysisMesh);
                            HandleMeshRegistrationFailure(analysisMesh, ex);
                        }
                        catch (ExternalException ex)
                        {
                            // Update failed (typically GPU out of memory). Free the
                            // previous device buffers and let the subclass react.
                            lock (analysisMesh.DeviceBufferSync)
                            {
                                // The update threw before its result was assigned, so the mesh
                                // still holds the previous pointers. They are freed explicitly
                                // here, and ResetGpuBuffers then zeroes them.
                                OptixManager.FreeDeviceBuffer(analysisMesh.DeviceSamplePointsPtr);
                                OptixManager.FreeDeviceBuffer(analysisMesh.DeviceValidIndicesPtr);
                                OptixManager.FreeDeviceBuffer(analysisMesh.DeviceBitmapPtr);
                                OptixManager.FreeDeviceBuffer(analysisMesh.DeviceLatentPtr);
                                ResetGpuBuffers(analysisMesh);
                            }
                            RhinoApp.WriteLine("Analysis GPU buffer update failed: " + ex.Message);
                            HandleDeviceBufferUpdateFailure(analysisMesh);
                        }
                        finally
                        {
                            meshWatch.Stop();
                            if (SunlightProfiling.Enabled && meshWatch.ElapsedMilliseconds >= 250)
                            {
                                SunlightProfiling.Mark("apply_spacing_mesh_slow", $"index={meshIndex};id={analysisMesh.Id};elapsedMs={meshWatch.Elapsed.TotalMilliseconds:0.000};bitmap={analysisMesh.BitmapWidth}x{analysisMesh.BitmapHeight};valid={analysisMesh.ValidPointCount}");
                            }
                            // Runs in finally so failed meshes also advance the progress meter and
                            // the index used in slow-mesh reports.
                            progressWatch.Restart();
                            ExtensionMethods.StatusBarUpdatePercentage(meshIndex, numberOfMeshes, ref statusBarCounter, "Updating analysis resolution");
                            progressWatch.Stop();
                            progressTicks += progressWatch.ElapsedTicks;
                            meshIndex++;
                        }
                    }
                }
                finally
                {
                    // The meter is hidden even if the loop throws, so the status bar is not left
                    // showing progress.
                    StatusBar.HideProgressMeter();
                    StatusBar.ClearMessagePane();
                }

                SunlightProfiling.Mark("apply_spacing_totals", $"meshes={numberOfMeshes};packMs={TicksToMs(packTicks):0.000};prepareMs={TicksToMs(prepareTicks):0.000};uvMs={TicksToMs(uvTicks):0.000};gpuMs={TicksToMs(gpuTicks):0.000};progressMs={TicksToMs(progressTicks):0.000};totalMs={totalWatch.Elapsed.TotalMilliseconds:0.000}");
            }

            totalWatch.Stop();
            SunlightProfiling.Mark("apply_spacing_end", $"value={value:R};elapsedMs={totalWatch.Elapsed.TotalMilliseconds:0.000}");
        }

        /// <summary>
        /// Example: with a Stopwatch.Frequency of 10,000,000, 25,000,000 ticks give 2500 ms.
        /// </summary>
        private static double TicksToMs(long ticks)
        {
            return ticks * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Rejected values leave spacing untouched and go to OnSpacingChangeRejected. The caller
        /// learns from the return value whether anything changed.
        /// </summary>
        private bool TryApplySpacingChange(float value)
        {
            if (!TryValidateSpacingChange(value, out string failureMessage))
            {
                OnSpacingChangeRejected(failureMessage);
                return false;
            }

            ApplySpacingChange(value);
            return true;
        }

        /// <summary>
        /// Applies the value, then keeps applying any spacing queued meanwhile until none is left.
        /// Example: while 2 is being applied a setter queues 0.5; the loop then applies 0.5 before
        /// releasing the slot. The caller must have set _spacingChangeInProgress.
        /// </summary>
        private void ApplySpacingChangeExclusive(float value, bool triggerAnalysis)
        {
            bool completed = false;
            bool changed = false;
            float currentValue = value;
            try
            {
                while (true)
                {
                    SunlightProfiling.Mark("spacing_set_starting_hook_before", $"value={currentValue:R}");
                    OnSpacingChangeStarting(currentValue);
                    SunlightProfiling.Mark("spacing_set_starting_hook_after", $"value={currentValue:R}");

                    SunlightProfiling.Mark("spacing_set_apply_before", $"value={currentValue:R}");
                    if (TryApplySpacingChange(currentValue))
                    {
                        changed = true;
                        SunlightProfiling.Mark("spacing_set_apply_after", $"value={currentValue:R}");
                        OnSpacingChangeApplied(currentValue);
                    }
                    else
                    {
                        SunlightProfiling.Mark("spacing_set_apply_failed", $"value={currentValue:R}");
                    }

                    // The pending check and the clearing of _spacingChangeInProgress share one
                    // critical section. A concurrent setter therefore either sees the flag and
                    // queues its value, which is then picked up here, or finds the slot free and
                    // starts its own change.
                    lock (_lock)
                    {
                        if (_pendingSpacing.HasValue)
                        {
                            currentValue = _pendingSpacing.Value;
                            _pendingSpacing = null;
                            continue;
                        }

                        _spacingChangeInProgress = false;
                        completed = true;
                        break;
                    }
                }
            }
            finally
            {
                // Reached only when an exception escaped. The slot is released so later spacing
                // changes and runs are not blocked.
                if (!completed)
                {
                    lock (_lock)
                    {
                        _spacingChangeInProgress = false;
                    }
                }
            }

            // A changed spacing requests a full rerun when asked to. Otherwise
            // StartAnalysisIfNeeded still runs, so reruns requested while the slot was held are
            // started.
            if (changed && triggerAnalysis)
            {
                SunlightProfiling.Mark("spacing_set_trigger_analysis", $"value={currentValue:R}");
                TriggerAnalysis(new ObjectManagementEventArgs());
            }
            else
            {
                StartAnalysisIfNeeded();
            }
        }

        /// <summary>
        /// Hook for rejecting a spacing before any mesh is touched. The default accepts everything.
        /// </summary>
        protected virtual bool TryValidateSpacingChange(float value, out string failureMessage)
        {
            failureMessage = null;
            return true;
        }

        /// <summary>
        /// Blank messages are not written. The write is marshalled to the UI thread.
        /// </summary>
        protected virtual void OnSpacingChangeRejected(string failureMessage)
        {
            if (!string.IsNullOrWhiteSpace(failureMessage))
                RhinoApp.InvokeOnUiThread(() => RhinoApp.WriteLine(failureMessage));
        }
        protected virtual void OnSpacingChangeQueued(float value)
        {
        }

        protected virtual void OnSpacingChangeStarting(float value)
        {
        }

        protected virtual void OnSpacingChangeApplied(float value)
        {
        }

        /// <summary>
        /// Default reaction after the mesh's device buffers were freed. The mesh stays registered,
        /// without GPU buffers.
        /// </summary>
        protected virtual void HandleDeviceBufferUpdateFailure(AnalysisMesh analysisMesh)
        {
            RhinoApp.WriteLine("[Analysis] GPU out of memory while updating mesh buffers. Try reducing the resolution.");
        }

        /// <summary>
        /// Only two seasons are handled: Summer maps to Winter, and every other value maps to
        /// Summer.
        /// </summary>
        private static TreeSeason OtherSeason(TreeSeason season)
        {
            return season == TreeSeason.Summer ? TreeSeason.Winter : TreeSeason.Summer;
        }

        /// <summary>
        /// Engine state of one context vegetation mesh: one engine id slot and one dirty flag per
        /// season. uint.MaxValue marks an empty slot.
        /// </summary>
        private sealed class SeasonalTreeBvhState
        {
            public uint SummerEngineId = uint.MaxValue;
            public uint WinterEngineId = uint.MaxValue;
            public bool SummerDirty;
            public bool WinterDirty;
            /// <summary>
            /// CoreSeason is the season the mesh's CoreMesh was last refreshed for. ActiveSeason is
            /// the season last applied to the engine.
            /// </summary>
            public TreeSeason CoreSeason;
            public TreeSeason ActiveSeason;
            /// <summary>
            /// Set when the active season borrows a shared prototype entry. PlacementToWorld is
            /// then the prototype's placement, used to build the instance transform.
            /// </summary>
            public bool UsesSharedVariantGas;
            public Transform PlacementToWorld = Transform.Unset;
        }

        /// <summary>
        /// Analysis meshes built per season for one vegetation object. One of them is normally the
        /// instance stored in _analysisMeshes.
        /// </summary>
        private sealed class SeasonalAnalysisTreeState
        {
            public AnalysisMesh SummerMesh;
            public AnalysisMesh WinterMesh;
        }

        /// <summary>
        /// Looks the id up in the active document and succeeds only if that object is a
        /// VegetationElement.
        /// </summary>
        private static bool TryGetVegetationElement(Guid id, out VegetationElement tree)
        {
            tree = Rhino.RhinoDoc.ActiveDoc?.Objects.FindId(id) as VegetationElement;
            return tree != null;
        }

        /// <summary>
        /// Analysis meshes are excluded here, so only context meshes receive per-season engine
        /// instances. TryGetTree below accepts both kinds.
        /// </summary>
        private bool TryGetSeasonalTree(BaseMesh mesh, out VegetationElement tree)
        {
            tree = null;
            return mesh != null
                && mesh is not AnalysisMesh
                && TryGetVegetationElement(mesh.Id, out tree);
        }

        private static bool TryGetTree(BaseMesh mesh, out VegetationElement tree)
        {
            tree = null;
            return mesh != null && TryGetVegetationElement(mesh.Id, out tree);
        }

        /// <summary>
        /// The ref returns let callers assign to the chosen field. For example,
        /// SeasonEngineId(state, TreeSeason.Summer) = 5 writes SummerEngineId.
        /// </summary>
        private static ref uint SeasonEngineId(SeasonalTreeBvhState state, TreeSeason season)
        {
            return ref (season == TreeSeason.Summer ? ref state.SummerEngineId : ref state.WinterEngineId);
        }

        private static ref bool SeasonDirty(SeasonalTreeBvhState state, TreeSeason season)
        {
            return ref (season == TreeSeason.Summer ? ref state.SummerDirty : ref state.WinterDirty);
        }

        private static ref AnalysisMesh SeasonAnalysisMesh(SeasonalAnalysisTreeState state, TreeSeason season)
        {
            return ref (season == TreeSeason.Summer ? ref state.SummerMesh : ref state.WinterMesh);
        }

        /// <summary>
        /// Returns null when the tree has no mesh for that season or the mesh has no faces.
        /// Otherwise the mesh is triangulated and shifted by the negative scene origin before
        /// conversion, so it lands in scene coordinates.
        /// </summary>
        private CoreMesh CreateTreeSeasonCoreMesh(VegetationElement tree, TreeSeason season)
        {
            if (tree == null || !tree.TryGetSeasonMesh(season, out Mesh rhinoMesh) || rhinoMesh == null)
                return null;

            if (rhinoMesh.Faces.Count == 0)
                return null;

            rhinoMesh.Faces.ConvertQuadsToTriangles();
            rhinoMesh.Transform(Transform.Translation(
                -_sceneOriginWorld.X,
                -_sceneOriginWorld.Y,
                -_sceneOriginWorld.Z));
            return rhinoMesh.ToCoreMesh();
        }

        /// <summary>
        /// The core mesh is attached with the mask chosen by visibility, then material and
        /// transform are applied. A null core mesh yields the uint.MaxValue sentinel.
        /// </summary>
        private uint AttachTreeCoreMesh(BaseMesh mesh, CoreMesh coreMesh, bool visible)
        {
            if (coreMesh == null)
                return uint.MaxValue;

            uint engineId = _optixManager.AttachTriangleMesh(coreMesh);
            _optixManager.SetMeshVisibilityMask(engineId, visible ? GetOptixVisibilityMask(mesh) : (byte)0);
            ApplyOptixAlbedo(mesh, engineId);
            ApplyOptixTransform(mesh, engineId);
            return engineId;
        }

        /// <summary>
        /// A shared prototype entry is used when the tree provides one. Otherwise a unique mesh is
        /// built for this season; its CoreMesh is disposed by the using statement once attached.
        /// </summary>
        private uint AttachTreeSeasonVariant(BaseMesh mesh, VegetationElement tree, TreeSeason season, bool visible)
        {
            if (tree.TryGetBvhInstanceSource(season, out Mesh rhinoMesh, out _))
            {
                uint sharedEngineId = AcquireSharedVariantGas(rhinoMesh);
                if (sharedEngineId != uint.MaxValue)
                    return sharedEngineId;
            }

            using CoreMesh coreMesh = CreateTreeSeasonCoreMesh(tree, season);
            return AttachTreeCoreMesh(mesh, coreMesh, visible);
        }

        /// <summary>
        /// The first request for a prototype attaches a hidden engine entry from a duplicate and
        /// starts its count at 1. Later requests return the same id and add one. The prototype is
        /// not shifted by the scene origin; each instance transform supplies that shift.
        /// </summary>
        private uint AcquireSharedVariantGas(Mesh prototype)
        {
            if (prototype == null)
                return uint.MaxValue;

            if (_sharedVariantGas.TryGetValue(prototype, out SharedVariantGasEntry existing))
            {
                existing.RefCount++;
                return existing.EngineId;
            }

            // Triangulation runs on a duplicate so the prototype mesh owned by the tree is left
            // unchanged.
            Mesh instanceMesh = prototype.DuplicateMesh();
            instanceMesh.Faces.ConvertQuadsToTriangles();
            using CoreMesh coreMesh = instanceMesh.ToCoreMesh();
            if (coreMesh == null)
                return uint.MaxValue;

            uint engineId = _optixManager.AttachTriangleMesh(coreMesh);
            if (engineId == uint.MaxValue)
                return uint.MaxValue;

            // Mask 0 keeps the shared entry itself out of results. It is only used as a geometry
            // source for instances.
            _optixManager.SetMeshVisibilityMask(engineId, 0);
            _sharedVariantGas[prototype] = new SharedVariantGasEntry { EngineId = engineId, RefCount = 1 };
            _sharedVariantGasMesh[engineId] = prototype;
            return engineId;
        }

        private bool IsSharedVariantGas(uint engineId) => _sharedVariantGasMesh.ContainsKey(engineId);

        /// <summary>
        /// For a shared entry the count is decremented, and the entry is detached only when the
        /// count reaches zero. Example: two trees share a prototype at count 2; the first release
        /// leaves 1 and returns, the second removes both map entries and detaches. Ids that are not
        /// shared are detached at once.
        /// </summary>
        private void ReleaseSeasonalTreeEngineId(uint engineId)
        {
            if (_sharedVariantGasMesh.TryGetValue(engineId, out Mesh prototype))
            {
                if (_sharedVariantGas.TryGetValue(prototype, out SharedVariantGasEntry entry)
                    && --entry.RefCount > 0)
                {
                    return;
                }

                _sharedVariantGas.Remove(prototype);
                _sharedVariantGasMesh.Remove(engineId);
            }
            _optixManager.DetachMesh(engineId);
        }

        /// <summary>
        /// Builds a single-triangle mesh that is attached as the tree's own engine instance.
        /// TryAttachSeasonalTreeToBvh then gives it the shared entry as geometry source and a
        /// placement transform.
        /// </summary>
        private static CoreMesh CreateProxyInstanceCoreMesh()
        {
            var mesh = new Mesh();
            mesh.Vertices.Add(0.0, 0.0, 0.0);
            mesh.Vertices.Add(0.001, 0.0, 0.0);
            mesh.Vertices.Add(0.0, 0.001, 0.0);
            mesh.Faces.AddFace(0, 1, 2);
            mesh.Normals.ComputeNormals();
            return mesh.ToCoreMesh();
        }

        /// <summary>
        /// Composes the instance transform from the prototype's placement, then the live transform,
        /// then the shift by the negative scene origin. Example: a placement that translates x by
        /// 10 with origin x = 4 and no live transform gives x translation 6.
        /// </summary>
        private float[] ToPrototypeSlotTransform3x4(BaseMesh mesh, Transform placementToWorld)
        {
            var dynamicXform = mesh.LiveAnalysisXform == Transform.Unset
                ? Transform.Identity
                : mesh.LiveAnalysisXform;
            Transform localToPrototype = Transform.Translation(
                    -_sceneOriginWorld.X,
                    -_sceneOriginWorld.Y,
                    -_sceneOriginWorld.Z) *
                dynamicXform *
                placementToWorld;
            // Emits the first three rows of the 4x4 matrix row by row, as 12 floats.
            return new[]
            {
                (float)localToPrototype[0, 0], (float)localToPrototype[0, 1], (float)localToPrototype[0, 2], (float)localToPrototype[0, 3],
                (float)localToPrototype[1, 0], (float)localToPrototype[1, 1], (float)localToPrototype[1, 2], (float)localToPrototype[1, 3],
                (float)localToPrototype[2, 0], (float)localToPrototype[2, 1], (float)localToPrototype[2, 2], (float)localToPrototype[2, 3]
            };
        }

        /// <summary>
        /// Attaches a context vegetation mesh with engine slots for both seasons. The active season
        /// is attached visible, preferring a proxy instance over a shared prototype. The inactive
        /// season is attached hidden. Returns false for non-vegetation meshes so the caller falls
        /// back to plain attachment.
        /// </summary>
        private bool TryAttachSeasonalTreeToBvh(BaseMesh mesh, out uint engineId)
        {
            engineId = uint.MaxValue;
            if (!TryGetSeasonalTree(mesh, out VegetationElement tree))
                return false;

            TreeSeason activeSeason = tree.ActiveSeason;
            TreeSeason inactiveSeason = OtherSeason(activeSeason);
            var state = new SeasonalTreeBvhState();
            uint activeEngineId = uint.MaxValue;
            // Shared path: the proxy becomes the visible instance. The shared id is stored in the
            // active season's slot so a later release drops the reference.
            if (tree.TryGetBvhInstanceSource(activeSeason, out Mesh prototype, out Transform placementToWorld))
            {
                uint sharedEngineId = AcquireSharedVariantGas(prototype);
                if (sharedEngineId != uint.MaxValue)
                {
                    using CoreMesh proxyMesh = CreateProxyInstanceCoreMesh();
                    uint proxyEngineId = proxyMesh == null ? uint.MaxValue : _optixManager.AttachTriangleMesh(proxyMesh);
                    if (proxyEngineId != uint.MaxValue)
                    {
                        _optixManager.SetMeshVisibilityMask(proxyEngineId, GetOptixVisibilityMask(mesh));
                        ApplyOptixAlbedo(mesh, proxyEngineId);
                        _optixManager.SetMeshGasSource(proxyEngineId, sharedEngineId);
                        _optixManager.SetMeshTransform(proxyEngineId, ToPrototypeSlotTransform3x4(mesh, placementToWorld));
                        state.UsesSharedVariantGas = true;
                        state.PlacementToWorld = placementToWorld;
                        SeasonEngineId(state, activeSeason) = sharedEngineId;
                        activeEngineId = proxyEngineId;
                    }
                    else
                    {
                        // Without a proxy the shared reference is returned at once and the
                        // unique-mesh path below takes over.
                        ReleaseSeasonalTreeEngineId(sharedEngineId);
                    }
                }
            }

            // Unique path: the mesh's own CoreMesh is attached and set as its own geometry source,
            // and its id fills the active slot.
            if (activeEngineId == uint.MaxValue)
            {
                activeEngineId = AttachTreeCoreMesh(mesh, mesh.CoreMesh, true);
                if (activeEngineId == uint.MaxValue)
                    return false;

                SeasonEngineId(state, activeSeason) = activeEngineId;
                _optixManager.SetMeshGasSource(activeEngineId, activeEngineId);
            }

            SeasonDirty(state, activeSeason) = false;
            state.CoreSeason = activeSeason;
            state.ActiveSeason = activeSeason;

            // The inactive season is attached hidden so a later switch only has to change
            // visibility and geometry source.
            uint inactiveEngineId = AttachTreeSeasonVariant(mesh, tree, inactiveSeason, false);
            if (inactiveEngineId != uint.MaxValue)
            {
                SeasonEngineId(state, inactiveSeason) = inactiveEngineId;
                SeasonDirty(state, inactiveSeason) = false;
                _optixManager.SetMeshVisibilityMask(inactiveEngineId, 0);
            }
            else
            {
                // Marked dirty so EnsureTreeSeasonVariantAttached retries the attachment when that
                // season becomes active.
                SeasonDirty(state, inactiveSeason) = true;
            }

            _seasonalTreeBvh[mesh.Id] = state;
            engineId = activeEngineId;
            return true;
        }

        /// <summary>
        /// Builds a fresh AnalysisMesh for another season with the same id, spacing and transform
        /// state as the template. Null is returned when the season mesh is missing or has no faces.
        /// </summary>
        private AnalysisMesh CreateAnalysisTreeSeasonMesh(AnalysisMesh template, VegetationElement tree, TreeSeason season)
        {
            if (template == null || tree == null)
                return null;

            if (!tree.TryGetSeasonMesh(season, out Mesh rhinoMesh) || rhinoMesh == null || rhinoMesh.Faces.Count == 0)
                return null;

            var analysisMesh = new AnalysisMesh(template.Id, template.GridSpacing)
            {
                IsDynamic = template.IsDynamic,
                DynamicXform = template.DynamicXform,
                LiveAnalysisXform = template.LiveAnalysisXform,
                AppliedLiveAnalysisXform = template.AppliedLiveAnalysisXform
            };
            analysisMesh.InitializeForScene(_sceneOriginWorld, rhinoMesh, season);
            return analysisMesh;
        }

        /// <summary>
        /// Records activeMesh in its season's slot and, when asked, builds and attaches the other
        /// season hidden. Returns false only for non-vegetation meshes. A season mesh that cannot
        /// be built still returns true and leaves the slot empty.
        /// </summary>
        private bool TryCreateSeasonalAnalysisTreeCache(AnalysisMesh activeMesh, bool buildInactiveSeason)
        {
            if (activeMesh == null || !TryGetTree(activeMesh, out VegetationElement tree))
                return false;

            // The season the mesh was built from takes precedence. The tree's current season is
            // used only when the mesh does not record one.
            TreeSeason activeSeason = activeMesh.SourceTreeSeason ?? tree.ActiveSeason;
            if (!_seasonalAnalysisTreeBvh.TryGetValue(activeMesh.Id, out SeasonalAnalysisTreeState state))
            {
                state = new SeasonalAnalysisTreeState();
                _seasonalAnalysisTreeBvh[activeMesh.Id] = state;
            }
            SeasonAnalysisMesh(state, activeSeason) = activeMesh;

            if (!buildInactiveSeason)
                return true;

            TreeSeason inactiveSeason = OtherSeason(activeSeason);
            // An existing inactive entry is reused, so repeated calls do not rebuild it.
            if (SeasonAnalysisMesh(state, inactiveSeason) != null)
                return true;

            bool timingEnabled = SunlightProfiling.Enabled;
            long startTime = timingEnabled ? Stopwatch.GetTimestamp() : 0;
            AnalysisMesh inactiveMesh = CreateAnalysisTreeSeasonMesh(activeMesh, tree, inactiveSeason);
            if (inactiveMesh == null)
                return true;

            // If attaching fails, the half-built mesh's GPU and display resources are released
            // before the exception propagates.
            try
            {
                AttachAnalysisMeshToBvh(inactiveMesh, false);
                SeasonAnalysisMesh(state, inactiveSeason) = inactiveMesh;
                if (timingEnabled)
                {
                    SunlightProfiling.MarkElapsed(
                        "analysis_tree_season_cache_create_inactive",
                        startTime,
                        $"id={activeMesh.Id};season={inactiveSeason};bitmap={inactiveMesh.BitmapWidth}x{inactiveMesh.BitmapHeight};valid={inactiveMesh.ValidPointCount}");
                }
            }
            catch
            {
                ReleaseAnalysisMeshResources(inactiveMesh, true);
                throw;
            }

            return true;
        }

        /// <summary>
        /// The mesh is prepared and validated before any GPU allocation. A rejected grid throws
        /// AnalysisGridTooDenseException with the bitmap size. The new engine id and device buffer
        /// pointers are stored on the mesh under its DeviceBufferSync lock.
        /// </summary>
        private uint AttachAnalysisMeshToBvh(AnalysisMesh analysisMesh, bool visible)
        {
            PrepareAnalysisMeshForBvh(analysisMesh);
            if (!TryValidateAnalysisMeshRegistration(analysisMesh, out string failureMessage))
            {
                throw new AnalysisGridTooDenseException(
                    failureMessage,
                    analysisMesh.BitmapWidth,
                    analysisMesh.BitmapHeight,
                    null);
            }

            uint id;
            lock (analysisMesh.DeviceBufferSync)
            {
                id = _optixManager.AttachTriangleMesh(
                    analysisMesh.CoreMesh,
                    analysisMesh.BitmapWidth,
                    analysisMesh.BitmapHeight,
                    out IntPtr deviceSamplePointsPtr,
                    out IntPtr deviceValidIndicesPtr,
                    out IntPtr deviceBitmapPtr,
                    out IntPtr deviceLatentPtr);
                analysisMesh.EngineId = id;
                analysisMesh.DeviceBitmapPtr = deviceBitmapPtr;
                analysisMesh.DeviceSamplePointsPtr = deviceSamplePointsPtr;
                analysisMesh.DeviceValidIndicesPtr = deviceValidIndicesPtr;
                analysisMesh.DeviceLatentPtr = deviceLatentPtr;
            }
            // Mask 0 is used for hidden season caches. Material and transform are applied either
            // way so the mesh is complete when it is shown.
            _optixManager.SetMeshVisibilityMask(id, visible ? GetOptixVisibilityMask(analysisMesh) : (byte)0);
            ApplyOptixAlbedo(analysisMesh, id);
            ApplyOptixTransform(analysisMesh, id);
            return id;
        }

        /// <summary>
        /// Every attach path goes through here so OnMeshAttached sees the final engine id,
        /// including the sentinel on failure.
        /// </summary>
        private uint AttachToBvh(BaseMesh mesh, bool cacheInactiveAnalysisTreeSeason = true)
        {
            uint engineId = AttachToBvhCore(mesh, cacheInactiveAnalysisTreeSeason);
            OnMeshAttached(mesh, engineId);
            return engineId;
        }

        protected virtual void OnMeshAttached(BaseMesh mesh, uint engineId)
        {
        }

        /// <summary>
        /// Hook fired just before <paramref name="mesh"/> is removed from the BVH.
        /// No-op by default.
        /// </summary>
        protected virtual void OnMeshDetaching(BaseMesh mesh)
        {
        }

        /// <summary>
        /// True if <paramref name="mesh"/> is a seasonal tree whose season
        /// variants are tracked by the manager.
        /// </summary>
        protected bool HasManagedGasSource(BaseMesh mesh) =>
            mesh != null && _seasonalTreeBvh.ContainsKey(mesh.Id);

        /// <summary>
        /// Analysis meshes are attached with GPU buffers and may cache their inactive season.
        /// Vegetation context meshes take the seasonal path. Anything else is attached plainly with
        /// mask, material and transform.
        /// </summary>
        private uint AttachToBvhCore(BaseMesh mesh, bool cacheInactiveAnalysisTreeSeason)
        {
            if (mesh is AnalysisMesh analysisMesh)
            {
                uint activeEngineId = AttachAnalysisMeshToBvh(analysisMesh, true);
                if (cacheInactiveAnalysisTreeSeason)
                    TryCreateSeasonalAnalysisTreeCache(analysisMesh, true);
                return activeEngineId;
            }

            if (TryAttachSeasonalTreeToBvh(mesh, out uint seasonalEngineId))
                return seasonalEngineId;

            uint engineId = _optixManager.AttachTriangleMesh(mesh.CoreMesh);
            ApplyOptixVisibilityMask(mesh, engineId);
            ApplyOptixAlbedo(mesh, engineId);
            ApplyOptixTransform(mesh, engineId);
            return engineId;
        }

        /// <summary>
        /// The same mask is set for every visible attachment. Hiding writes 0 instead.
        /// </summary>
        protected virtual byte GetOptixVisibilityMask(BaseMesh mesh) => 255;

        private void ApplyOptixVisibilityMask(BaseMesh mesh, uint engineId)
        {
            if (mesh == null || engineId == uint.MaxValue)
                return;

            byte visibilityMask = GetOptixVisibilityMask(mesh);
            _optixManager.SetMeshVisibilityMask(engineId, visibilityMask);
        }

        /// <summary>
        /// Pushes albedo, then evaporative fraction, then the daylight hook. A null mesh or
        /// sentinel id is ignored.
        /// </summary>
        private void ApplyOptixAlbedo(BaseMesh mesh, uint engineId)
        {
            if (mesh == null || engineId == uint.MaxValue)
                return;

            _optixManager.SetMeshAlbedo(engineId, ResolveSurfaceAlbedo(mesh.Id));
            _optixManager.SetMeshEvaporativeFraction(engineId, ResolveSurfaceEvaporativeFraction(mesh.Id));
            ApplyOptixDaylightMaterial(mesh, engineId);
        }

        /// <summary>
        /// Modules that compute daylight override this to push the surface daylight
        /// material onto <paramref name="engineId"/>. No-op by default.
        /// </summary>
        protected virtual void ApplyOptixDaylightMaterial(BaseMesh mesh, uint engineId)
        {
        }

        /// <summary>
        /// Clamped to the range 0 to 1. An albedo of 1.3 from a preset reaches the engine as 1.0,
        /// and -0.2 as 0.
        /// </summary>
        internal float ResolveSurfaceAlbedo(Guid objectId) =>
            (float)Math.Clamp(GetObjectProperties(objectId).Albedo, 0.0, 1.0);

        internal float ResolveSurfaceEvaporativeFraction(Guid objectId) =>
            (float)Math.Clamp(GetObjectProperties(objectId).EvaporativeFraction, 0.0, 1.0);

        /// <summary>
        /// Starts from ObjectProperties.Default and overlays the preset named "Default" when the
        /// cache has one.
        /// </summary>
        internal static ObjectProperties DefaultMaterialProperties
        {
            get
            {
                ObjectProperties props = ObjectProperties.Default;
                ApplyMaterialPreset(ref props, AssetPresetCache.FindMaterial("Default"));
                return props;
            }
        }

        /// <summary>
        /// A null preset leaves the properties as they were. Only the optical and runoff fields
        /// listed are copied.
        /// </summary>
        private static void ApplyMaterialPreset(ref ObjectProperties props, MaterialPreset preset)
        {
            if (preset is null)
                return;

            props.Albedo = preset.Albedo;
            props.EvaporativeFraction = preset.EvaporativeFraction;
            props.RunoffCoefficient = preset.RunoffCoefficient;
            props.Reflectivity = preset.Reflectivity;
            props.Opacity = preset.Opacity;
            props.VisibleTransmittance = preset.VisibleTransmittance;
            props.DaylightModel = preset.DaylightModel;
        }

        internal void RefreshObjectOpticalProperties(Guid id)
        {
            RefreshObjectOpticalProperties([id]);
        }

        /// <summary>
        /// Empty or null input does nothing. A subclass may take over the whole batch through
        /// TryDeferOpticalPropertiesRefresh. Otherwise each eligible id is refreshed on the engine,
        /// but OnOpticalPropertiesChanged is called once, with the first eligible id. For ids [a,
        /// b] that both qualify, the hook receives only a.
        /// </summary>
        internal void RefreshObjectOpticalProperties(IReadOnlyList<Guid> ids)
        {
            if (ids == null || ids.Count == 0)
                return;

            if (TryDeferOpticalPropertiesRefresh(ids))
                return;

            Guid? changedModule = null;
            foreach (Guid id in ids)
            {
                if (UsesObjectOpticalProperties(id))
                {
                    ApplyOpticalPropertiesToInstances(id);
                    changedModule ??= id;
                }
            }

            if (changedModule.HasValue)
                OnOpticalPropertiesChanged(changedModule.Value);
        }

        /// <summary>
        /// Returning true means the subclass handles these ids later, for example through
        /// ApplyDeferredOpticalProperties, and nothing is applied here.
        /// </summary>
        protected virtual bool TryDeferOpticalPropertiesRefresh(IReadOnlyList<Guid> ids) => false;

        /// <summary>
        /// Applies precomputed material values to the mesh's instance and to its distinct season
        /// slots. The identity check skips the work when the mesh under this id was replaced after
        /// the values were computed.
        /// </summary>
        protected void ApplyDeferredOpticalProperties(
            Guid id,
            BaseMesh expectedMesh,
            float albedo,
            float evaporativeFraction,
            Action<uint> applyDaylightMaterial)
        {
            void Apply(uint engineId)
            {
                if (engineId == uint.MaxValue)
                    return;

                _optixManager.SetMeshAlbedo(engineId, albedo);
                _optixManager.SetMeshEvaporativeFraction(engineId, evaporativeFraction);
                applyDaylightMaterial(engineId);
            }

            if (!TryGetMesh(id, out BaseMesh mesh) || !ReferenceEquals(mesh, expectedMesh))
                return;

            Apply(mesh.EngineId);
            if (_seasonalTreeBvh.TryGetValue(id, out SeasonalTreeBvhState state))
            {
                if (state.SummerEngineId != mesh.EngineId)
                    Apply(state.SummerEngineId);
                if (state.WinterEngineId != mesh.EngineId)
                    Apply(state.WinterEngineId);
            }
        }

        protected virtual bool UsesObjectOpticalProperties(Guid id) => true;

        internal virtual void FlushPendingOpticalPropertiesRefresh()
        {
        }

        /// <summary>
        /// Unattached meshes are skipped. Season slots that repeat the main engine id are not
        /// written twice.
        /// </summary>
        private void ApplyOpticalPropertiesToInstances(Guid id)
        {
            if (!TryGetMesh(id, out BaseMesh mesh) || mesh.EngineId == uint.MaxValue)
                return;

            ApplyOptixAlbedo(mesh, mesh.EngineId);
            if (_seasonalTreeBvh.TryGetValue(id, out SeasonalTreeBvhState state))
            {
                if (state.SummerEngineId != uint.MaxValue && state.SummerEngineId != mesh.EngineId)
                    ApplyOptixAlbedo(mesh, state.SummerEngineId);
                if (state.WinterEngineId != uint.MaxValue && state.WinterEngineId != mesh.EngineId)
                    ApplyOptixAlbedo(mesh, state.WinterEngineId);
            }
        }

        protected virtual void OnOpticalPropertiesChanged(Guid id)
        {
        }

        /// <summary>
        /// Pushes the mesh's live transform to one engine id. Only when the id is the mesh's main
        /// id is AppliedLiveAnalysisXform updated, so it reflects what the primary instance shows.
        /// </summary>
        private void ApplyOptixTransform(BaseMesh mesh, uint engineId)
        {
            if (mesh == null || engineId == uint.MaxValue)
                return;

            Transform currentXform = mesh.LiveAnalysisXform == Transform.Unset
                ? Transform.Identity
                : mesh.LiveAnalysisXform;

            // Shared-prototype trees need the composed prototype transform, not the plain live
            // transform, because their geometry is in prototype space.
            if (engineId == mesh.EngineId &&
                _seasonalTreeBvh.TryGetValue(mesh.Id, out SeasonalTreeBvhState seasonalState) &&
                seasonalState.UsesSharedVariantGas &&
                seasonalState.PlacementToWorld != Transform.Unset)
            {
                _optixManager.SetMeshTransform(
                    engineId,
                    ToPrototypeSlotTransform3x4(mesh, seasonalState.PlacementToWorld));
                mesh.AppliedLiveAnalysisXform = currentXform;
                return;
            }

            // Null is passed for identity, so the engine receives no transform at all in that
            // case.
            _optixManager.SetMeshTransform(
                engineId,
                currentXform == Transform.Identity ? null : mesh.ToSceneTransform3x4(currentXform));
            if (engineId == mesh.EngineId)
                mesh.AppliedLiveAnalysisXform = currentXform;
        }

        /// <summary>
        /// The transform is always stored on the mesh. During a run it is queued and a rerun is
        /// requested; otherwise it goes to the engine immediately. Returns false only when the id
        /// is not managed.
        /// </summary>
        public bool SetLiveDynamicTransformInBvhOrQueue(Guid id, Transform currentXform)
        {
            lock (_lock)
            {
                if (!ContainsKey(id))
                    return false;

                BaseMesh mesh = this[id];
                mesh.LiveAnalysisXform = currentXform;
                if (_currentTask != null || _isApplyingPendingActions)
                {
                    _pendingLiveTransforms[id] = currentXform;
                    _analysisGeneration++;
                    _needsRerun = true;
                    return true;
                }

                _pendingLiveTransforms.Remove(id);
                ApplyOptixTransform(mesh, mesh.EngineId);
                return true;
            }
        }

        /// <summary>
        /// Drops any queued transform and resets both live-transform fields to identity.
        /// RefreshAndReplaceInBVHCore and RevertToDocMesh call this before rebuilding geometry.
        /// </summary>
        private void RetirePendingLiveDynamicTransform(Guid id)
        {
            _pendingLiveTransforms.Remove(id);
            if (TryGetMesh(id, out BaseMesh mesh) && mesh is not null)
            {
                mesh.LiveAnalysisXform = Transform.Identity;
                mesh.AppliedLiveAnalysisXform = Transform.Identity;
            }
        }

        /// <summary>
        /// Hook that can reject an analysis mesh before GPU allocation. A false result becomes
        /// AnalysisGridTooDenseException in AttachAnalysisMeshToBvh.
        /// </summary>
        protected virtual bool TryValidateAnalysisMeshRegistration(AnalysisMesh analysisMesh, out string failureMessage)
        {
            failureMessage = null;
            return true;
        }

        protected virtual void PrepareAnalysisMeshForBvh(AnalysisMesh analysisMesh)
        {
        }

        /// <summary>
        /// Checks the context mesh first, then the analysis mesh, then the document object. This
        /// lets ids not yet stored here still contribute. An invalid box counts as not found.
        /// </summary>
        private bool TryGetWorldBoundingBox(Guid id, out BoundingBox bbox)
        {
            if (_baseMeshes.TryGetValue(id, out BaseMesh baseMesh) && baseMesh.WorldBoundingBox.IsValid)
            {
                bbox = baseMesh.WorldBoundingBox;
                return true;
            }

            if (_analysisMeshes.TryGetValue(id, out AnalysisMesh analysisMesh) && analysisMesh.WorldBoundingBox.IsValid)
            {
                bbox = analysisMesh.WorldBoundingBox;
                return true;
            }

            RhinoObject rhinoObject = Rhino.RhinoDoc.ActiveDoc?.Objects.FindId(id);
            if (rhinoObject != null)
            {
                bbox = rhinoObject.Geometry.GetBoundingBox(true);
                return bbox.IsValid;
            }

            bbox = BoundingBox.Empty;
            return false;
        }

        private bool TryGetSceneWorldBoundingBox(
            IEnumerable<Guid> extraIds,
            out BoundingBox bbox)
        {
            return TryGetSceneWorldBoundingBox(extraIds, null, out bbox);
        }

        /// <summary>
        /// Unions the boxes of all managed ids, the extra ids, and the source boxes of extra
        /// meshes. Duplicate ids are counted once. Returns false when no valid box was found.
        /// </summary>
        private bool TryGetSceneWorldBoundingBox(
            IEnumerable<Guid> extraIds,
            IEnumerable<BaseMesh> extraMeshes,
            out BoundingBox bbox)
        {
            bbox = BoundingBox.Empty;
            bool hasBbox = false;

            IEnumerable<Guid> ids = _baseMeshes.Keys
                .Concat(_analysisMeshes.Keys);
            if (extraIds != null)
                ids = ids.Concat(extraIds);

            foreach (Guid id in ids.Distinct())
            {
                if (TryGetWorldBoundingBox(id, out BoundingBox meshBBox))
                {
                    if (!meshBBox.IsValid)
                        continue;

                    if (!hasBbox)
                    {
                        bbox = meshBBox;
                        hasBbox = true;
                    }
                    else
                    {
                        bbox.Union(meshBBox);
                    }
                }
            }

            if (extraMeshes != null)
            {
                foreach (BaseMesh mesh in extraMeshes)
                {
                    if (mesh == null)
                        continue;

                    BoundingBox meshBBox = mesh.SourceWorldBoundingBox;
                    if (!meshBBox.IsValid)
                        continue;

                    if (!hasBbox)
                    {
                        bbox = meshBBox;
                        hasBbox = true;
                    }
                    else
                    {
                        bbox.Union(meshBBox);
                    }
                }
            }

            return hasBbox;
        }

        /// <summary>
        /// Finds the largest distance from the origin to any side of the box on each axis. Example
        /// in a meters document: origin x = 0 and box max x = 25000 gives 25000, which exceeds
        /// 20000 and asks for a recentre. Returns false while no origin exists.
        /// </summary>
        private bool RequiresSceneRecentering(BoundingBox bbox)
        {
            if (!_hasSceneOrigin)
                return false;

            double maxOffsetDocumentUnits = ConvertMetersToDocumentUnitsOrDefault(SceneOriginMaxOffsetMeters);

            double maxOffset = Math.Max(
                Math.Max(
                    Math.Max(Math.Abs(bbox.Min.X - _sceneOriginWorld.X), Math.Abs(bbox.Max.X - _sceneOriginWorld.X)),
                    Math.Max(Math.Abs(bbox.Min.Y - _sceneOriginWorld.Y), Math.Abs(bbox.Max.Y - _sceneOriginWorld.Y))),
                Math.Max(Math.Abs(bbox.Min.Z - _sceneOriginWorld.Z), Math.Abs(bbox.Max.Z - _sceneOriginWorld.Z)));

            return maxOffset > maxOffsetDocumentUnits;
        }

        protected static double ConvertMetersToDocumentUnitsOrDefault(double meters) =>
            ExtensionMethods.ConvertMetersToDocumentUnitsOrDefault(meters);

        private void ResetSceneOrigin()
        {
            _sceneOriginWorld = Point3d.Origin;
            _hasSceneOrigin = false;
        }

        /// <summary>
        /// The origin is fixed, or moved, using both the stored meshes and the new ones before each
        /// new mesh is initialized against it. Mesh initialization therefore sees the final origin.
        /// </summary>
        private void PrepareMeshesForScene(IEnumerable<BaseMesh> meshes)
        {
            BaseMesh[] preparedMeshes = (meshes ?? Enumerable.Empty<BaseMesh>()).ToArray();
            if (preparedMeshes.Length == 0)
                return;

            EnsureSceneOrigin(preparedMeshes.Select(m => m.Id), preparedMeshes);

            foreach (BaseMesh mesh in preparedMeshes)
                mesh.InitializeForScene(_sceneOriginWorld);
        }

        /// <summary>
        /// Detaches every attached mesh, moves the origin, recentres every mesh, attached or not,
        /// and clears both caches. It then reattaches only the meshes that were attached,
        /// re-registering their engine ids and calling OnEngineIdChanged for each.
        /// </summary>
        private void RecenterScene(Point3d newOrigin)
        {
            BaseMesh[] allMeshes = _baseMeshes.Values.Cast<BaseMesh>()
                .Concat(_analysisMeshes.Values.Cast<BaseMesh>())
                .ToArray();
            BaseMesh[] attachedMeshes = allMeshes.Where(m => m.EngineId != uint.MaxValue).ToArray();

            foreach (BaseMesh mesh in attachedMeshes)
            {
                _engineIds.Remove(mesh.EngineId);
                DetachFromBvh(mesh);
                mesh.EngineId = uint.MaxValue;
            }

            _sceneOriginWorld = newOrigin;
            _hasSceneOrigin = true;

            foreach (BaseMesh mesh in allMeshes)
                mesh.RecenterForScene(_sceneOriginWorld);

            _analysisMeshesCache = null;
            _baseMeshesCache = null;

            foreach (BaseMesh mesh in attachedMeshes)
            {
                mesh.EngineId = AttachToBvh(mesh);
                _engineIds.Add(mesh.EngineId, mesh.Id);
                OnEngineIdChanged(mesh.Id);
            }
        }

        /// <summary>
        /// Returns true only when a recentre happened. The first valid box sets the origin to its
        /// centre without recentring. When nothing has a box and no meshes or extra ids exist, the
        /// origin is cleared.
        /// </summary>
        private bool EnsureSceneOrigin(IEnumerable<Guid> extraIds = null, IEnumerable<BaseMesh> extraMeshes = null)
        {
            if (!TryGetSceneWorldBoundingBox(extraIds, extraMeshes, out BoundingBox bbox))
            {
                if (Count == 0 && (extraIds == null || !extraIds.Any()))
                    ResetSceneOrigin();

                return false;
            }

            if (!_hasSceneOrigin)
            {
                _sceneOriginWorld = bbox.Center;
                _hasSceneOrigin = true;
                return false;
            }

            if (!RequiresSceneRecentering(bbox))
                return false;

            RecenterScene(bbox.Center);
            return true;
        }

        /// <summary>
        /// Each distinct engine id is released exactly once. The main id goes first, and each
        /// season slot is skipped when it repeats an id already released. In the unique path the
        /// active slot equals the main id, so only the other season is released in addition.
        /// </summary>
        private bool TryDetachSeasonalTreeFromBvh(BaseMesh mesh)
        {
            if (mesh == null || !_seasonalTreeBvh.TryGetValue(mesh.Id, out SeasonalTreeBvhState state))
                return false;

            DetachUniqueSeasonalTreeMesh(mesh.EngineId, uint.MaxValue, uint.MaxValue);
            DetachUniqueSeasonalTreeMesh(state.SummerEngineId, mesh.EngineId, uint.MaxValue);
            DetachUniqueSeasonalTreeMesh(state.WinterEngineId, mesh.EngineId, state.SummerEngineId);

            _seasonalTreeBvh.Remove(mesh.Id);
            return true;
        }

        /// <summary>
        /// The mesh being detached keeps its CoreMesh and display data so it can be attached again.
        /// Other cached season meshes are fully released. The same mesh object in both slots is
        /// released once.
        /// </summary>
        private bool TryDetachSeasonalAnalysisTreeFromBvh(AnalysisMesh mesh)
        {
            if (mesh == null || !_seasonalAnalysisTreeBvh.TryGetValue(mesh.Id, out SeasonalAnalysisTreeState state))
                return false;

            ReleaseSeasonalAnalysisTreeMesh(state.SummerMesh, ReferenceEquals(state.SummerMesh, mesh));
            if (!ReferenceEquals(state.WinterMesh, state.SummerMesh))
                ReleaseSeasonalAnalysisTreeMesh(state.WinterMesh, ReferenceEquals(state.WinterMesh, mesh));

            _seasonalAnalysisTreeBvh.Remove(mesh.Id);
            return true;
        }

        /// <summary>
        /// Ids are copied first because each call removes its own entry from the dictionary.
        /// </summary>
        private void ClearSeasonalAnalysisTreeCachesPreservingActive()
        {
            if (_seasonalAnalysisTreeBvh.Count == 0)
                return;

            foreach (Guid id in _seasonalAnalysisTreeBvh.Keys.ToArray())
                ClearSeasonalAnalysisTreeCachePreservingActive(id);
        }

        /// <summary>
        /// Releases every cached season mesh except the one currently stored in _analysisMeshes,
        /// then forgets the cache for this id. The active mesh stays attached.
        /// </summary>
        private void ClearSeasonalAnalysisTreeCachePreservingActive(Guid id)
        {
            if (!_seasonalAnalysisTreeBvh.TryGetValue(id, out SeasonalAnalysisTreeState state))
                return;

            _analysisMeshes.TryGetValue(id, out AnalysisMesh activeMesh);

            if (!ReferenceEquals(state.SummerMesh, activeMesh))
                ReleaseSeasonalAnalysisTreeMesh(state.SummerMesh, false);
            if (!ReferenceEquals(state.WinterMesh, state.SummerMesh) &&
                !ReferenceEquals(state.WinterMesh, activeMesh))
            {
                ReleaseSeasonalAnalysisTreeMesh(state.WinterMesh, false);
            }

            _seasonalAnalysisTreeBvh.Remove(id);
        }


        private void ReleaseSeasonalAnalysisTreeMesh(AnalysisMesh mesh, bool preserveCoreAndDisplay)
        {
            if (mesh == null)
                return;

            ReleaseAnalysisMeshResources(mesh, true, preserveCoreAndDisplay);
        }

        /// <summary>
        /// Detaches with the mesh's device buffers and zeroes the pointers under DeviceBufferSync,
        /// then marks the mesh unattached. Unless asked to preserve them, it also frees display
        /// buffers, textures, display points and the CoreMesh.
        /// </summary>
        private void ReleaseAnalysisMeshResources(AnalysisMesh mesh, bool detachBvh, bool preserveCoreAndDisplay = false)
        {
            if (mesh == null)
                return;

            lock (mesh.DeviceBufferSync)
            {
                if (detachBvh && mesh.EngineId != uint.MaxValue)
                {
                    _optixManager.DetachMesh(
                        mesh.EngineId,
                        mesh.DeviceSamplePointsPtr,
                        mesh.DeviceValidIndicesPtr,
                        mesh.DeviceBitmapPtr,
                        mesh.DeviceLatentPtr);
                }
                ResetGpuBuffers(mesh);
            }

            mesh.EngineId = uint.MaxValue;
            if (preserveCoreAndDisplay)
                return;

            mesh.MeshBuffers?.CleanupMeshBuffers();
            mesh.MeshBuffers?.CleanupTexture();
            lock (mesh.DeviceBufferSync)
            {
                mesh.ReleaseDisplayPointBuffers();
                mesh.CoreMesh?.Dispose();
            }
        }

        /// <summary>
        /// Skips the sentinel and the ids given as already released, so DetachFromBvh never
        /// releases one engine id twice.
        /// </summary>
        private void DetachUniqueSeasonalTreeMesh(uint engineId, uint alreadyDetachedA, uint alreadyDetachedB)
        {
            if (engineId == uint.MaxValue || engineId == alreadyDetachedA || engineId == alreadyDetachedB)
                return;

            ReleaseSeasonalTreeEngineId(engineId);
        }

        /// <summary>
        /// The hook runs first, then the seasonal tree path, then the seasonal analysis path. An
        /// unattached analysis mesh only has its buffers reset. The remaining meshes are detached,
        /// analysis meshes together with their device buffers.
        /// </summary>
        private void DetachFromBvh(BaseMesh mesh)
        {
            OnMeshDetaching(mesh);

            if (TryDetachSeasonalTreeFromBvh(mesh))
                return;
            if (mesh is AnalysisMesh analysisMeshResource && TryDetachSeasonalAnalysisTreeFromBvh(analysisMeshResource))
                return;

            if (mesh.EngineId == uint.MaxValue)
            {
                if (mesh is AnalysisMesh analysisMesh)
                    ResetGpuBuffers(analysisMesh);
                return;
            }

            if (mesh is AnalysisMesh analysisMeshToDetach)
            {
                lock (analysisMeshToDetach.DeviceBufferSync)
                {
                    _optixManager.DetachMesh(
                        analysisMeshToDetach.EngineId,
                        analysisMeshToDetach.DeviceSamplePointsPtr,
                        analysisMeshToDetach.DeviceValidIndicesPtr,
                        analysisMeshToDetach.DeviceBitmapPtr,
                        analysisMeshToDetach.DeviceLatentPtr);
                    ResetGpuBuffers(analysisMeshToDetach);
                }
            }
            else
            {
                _optixManager.DetachMesh(mesh.EngineId);
            }
        }

        /// <summary>
        /// Zeroes the device pointers after the engine has released them, and drops the mesh's
        /// display and statistics state that depended on them.
        /// </summary>
        private static void ResetGpuBuffers(AnalysisMesh analysisMesh)
        {
            analysisMesh.ResetDeviceBitmapDisplay();
            analysisMesh.ReleaseBackDeviceDisplayBuffers();
            analysisMesh.ReleaseStatsAreas();
            analysisMesh.DeviceBitmapPtr = IntPtr.Zero;
            analysisMesh.DeviceSamplePointsPtr = IntPtr.Zero;
            analysisMesh.DeviceValidIndicesPtr = IntPtr.Zero;
            analysisMesh.DeviceLatentPtr = IntPtr.Zero;
        }

        /// <summary>
        /// The getter looks in context meshes first and throws KeyNotFoundException from the
        /// analysis dictionary when neither has the key. The setter reattaches an existing id, or
        /// attaches a new one unless IgnoreBVH is set, and tags the document object with this
        /// manager's id.
        /// </summary>
        public BaseMesh this[Guid key]
        {
            get => _baseMeshes.TryGetValue(key, out BaseMesh val) ? val : _analysisMeshes[key];
            private set
            {
                if (ContainsKey(key))
                {
                    ReplaceInBVH(key, clearCache: true);
                }
                else if (!IgnoreBVH)
                {
                    value.EngineId = AttachToBvh(value);
                    _engineIds.Add(value.EngineId, key);
                }
                if (value is AnalysisMesh analysisMesh)
                {
                    value.AddUserData(Id, isBaseMesh: false);
                    _analysisMeshes[key] = analysisMesh;
                }
                else
                {
                    value.AddUserData(Id, isBaseMesh: true);
                    _baseMeshes[key] = value;
                }
            }
        }

        /// <summary>
        /// During a run the mesh is queued and nothing else happens. Otherwise it is prepared for
        /// the scene and stored, and a registration failure is reported and leaves the mesh out
        /// without triggering analysis. Ids already managed are ignored.
        /// </summary>
        public void Add(BaseMesh mesh, bool triggerAnalysis = true)
        {
            if (ContainsKey(mesh.Id))
                return;

            lock (_lock)
            {
                if (_currentTask != null)
                {
                    _pendingMeshActions[mesh.Id] = new PendingMeshAction
                    {
                        Id = mesh.Id,
                        Mesh = mesh,
                        Action = PendingActionType.AddMesh
                    };
                    return;
                }
            }

            // Try to register the mesh with the BVH. Meshes that fail to
            // register are skipped instead of aborting.
            try
            {
                OnMeshRegistrationStarting();
                // This can recentre the whole scene when the new mesh lies far from the current
                // origin.
                PrepareMeshesForScene(new[] { mesh });
                this[mesh.Id] = mesh;
            }
            catch (Exception ex)
            {
                HandleMeshRegistrationFailure(mesh, ex);
                return;
            }

            bool isAnalysisMesh = false;
            if (mesh is AnalysisMesh analysisMesh)
            {
                // Only the cache of the dictionary that received the mesh is invalidated.
                _analysisMeshesCache = null;
                isAnalysisMesh = true;
                if (Enabled && UsesAnalysisMeshDisplayOverride)
                    analysisMesh.OverrideDisplayAttributes(enable: true);
            }
            else
            {
                _baseMeshesCache = null;
            }

            UpdateObjectCounts();

            if (triggerAnalysis)
                TriggerAnalysis(new ObjectManagementEventArgs { BaseMeshChanged = !isAnalysisMesh, AnalysisMeshChanged = isAnalysisMesh, ChangedObjectIds = new[] { mesh.Id } });
        }

        /// <summary>
        /// Duplicate ids in the input and ids already managed are dropped first. During a run the
        /// remaining meshes are queued. Otherwise they are registered one by one; each failure is
        /// reported and either skipped or, if the subclass asks, ends the batch after removing what
        /// was added.
        /// </summary>
        public void Add(IEnumerable<BaseMesh> items, bool triggerAnalysis = true)
        {
            List<BaseMesh> newItems = new();
            foreach (var newMesh in items.DistinctBy(m => m.Id))
                if (!ContainsKey(newMesh.Id))
                    newItems.Add(newMesh);

            if (newItems.Count == 0)
                return;

            lock (_lock)
            {
                if (_currentTask != null)
                {
                    foreach (var item in newItems)
                    {
                        _pendingMeshActions[item.Id] = new PendingMeshAction
                        {
                            Id = item.Id,
                            Mesh = item,
                            Action = PendingActionType.AddMesh
                        };
                    }
                    return;
                }
            }

            bool baseMeshAdded = false;
            bool analysisMeshAdded = false;
            bool added = false;
            List<Guid> addedIds = new();
            OnMeshRegistrationStarting();
            // The new meshes are not stored yet, so their bounding boxes come from the document
            // objects with those ids.
            EnsureSceneOrigin(newItems.Select(m => m.Id));

            foreach (var mesh in newItems)
            {
                try
                {
                    mesh.InitializeForScene(_sceneOriginWorld);
                    this[mesh.Id] = mesh;
                    if (mesh is AnalysisMesh newAnalysisMesh)
                    {
                        analysisMeshAdded = true;
                        if (Enabled && UsesAnalysisMeshDisplayOverride)
                            newAnalysisMesh.OverrideDisplayAttributes(enable: true);
                    }
                    else
                    {
                        baseMeshAdded = true;
                    }
                    added = true;
                    addedIds.Add(mesh.Id);
                }
                catch (Exception ex)
                {
                    HandleMeshRegistrationFailure(mesh, ex);
                    if (ShouldCancelMeshRegistrationBatch(ex))
                    {
                        // Rollback removes the meshes without triggering analysis, so a cancelled
                        // batch leaves no trace and starts no run.
                        if (addedIds.Count > 0)
                            Remove(addedIds, triggerAnalysis: false);
                        return;
                    }
                }
            }

            if (!added)
                return;

            if (analysisMeshAdded)
                _analysisMeshesCache = null;
            if (baseMeshAdded)
                _baseMeshesCache = null;

            UpdateObjectCounts();
            // One combined trigger covers the whole batch, carrying only the ids that were
            // actually added.
            TriggerMeshChangeAnalysisIfNeeded(triggerAnalysis, baseMeshAdded, analysisMeshAdded, changedObjectIds: addedIds);
        }

        /// <summary>
        /// Removes one mesh, or queues the removal during a run. Outside a run an id that is not
        /// present is ignored.
        /// </summary>
        public void Remove(Guid id, bool triggerAnalysis = true)
        {
            lock (_lock)
            {
                if (_currentTask != null)
                {
                    _pendingMeshActions[id] = new PendingMeshAction
                    {
                        Id = id,
                        Action = PendingActionType.RemoveMesh
                    };
                    return;
                }
            }

            if (!ContainsKey(id))
                return;

            // The kind is taken before the mesh leaves its dictionary, so the trigger reports the
            // right change flag.
            bool isAnalysisMesh = this[id] is AnalysisMesh;

            // Only attached meshes are detached and unregistered. Meshes that are not attached
            // skip straight to removal.
            if (this[id].EngineId != uint.MaxValue)
            {
                _engineIds.Remove(this[id].EngineId);
                DetachFromBvh(this[id]);
                this[id].EngineId = uint.MaxValue;
            }

            this[id].RemoveUserData();

            if (this[id] is AnalysisMesh)
            {
                _analysisMeshes.Remove(id);
                _analysisMeshesCache = null;
            }
            else
            {
                _baseMeshes.Remove(id);
                _baseMeshesCache = null;
            }

            // When the last mesh goes, the origin is cleared so the next mesh sets a new one from
            // its own bounding box.
            OnMeshesRemoved(new[] { id });
            UpdateObjectCounts();
            if (Count == 0)
                ResetSceneOrigin();

            TriggerMeshChangeAnalysisIfNeeded(triggerAnalysis, !isAnalysisMesh, isAnalysisMesh, deletedObjectIds: new[] { id });
        }

        /// <summary>
        /// Unlike the single-id overload, ids not present are filtered out before anything is
        /// queued. The change flags are computed before removal, while the meshes can still be
        /// classified.
        /// </summary>
        public void Remove(IEnumerable<Guid> ids, bool triggerAnalysis = true)
        {
            Guid[] uniqueIds = ids?.Distinct()
                .Where(ContainsKey)
                .ToArray() ?? Array.Empty<Guid>();

            if (uniqueIds.Length == 0)
                return;

            bool removingBaseMeshes = uniqueIds.Any(id => _baseMeshes.ContainsKey(id));
            bool removingAnalysisMeshes = uniqueIds.Any(id => _analysisMeshes.ContainsKey(id));

            lock (_lock)
            {
                if (_currentTask != null)
                {
                    foreach (Guid id in uniqueIds)
                    {
                        _pendingMeshActions[id] = new PendingMeshAction
                        {
                            Id = id,
                            Action = PendingActionType.RemoveMesh
                        };
                    }
                    return;
                }
            }

            // Each id is removed without its own trigger, so the batch raises at most one analysis
            // request.
            foreach (var id in uniqueIds)
                Remove(id, false);

            if (removingAnalysisMeshes)
                _analysisMeshesCache = null;
            if (removingBaseMeshes)
                _baseMeshesCache = null;

            if (Count == 0)
                ResetSceneOrigin();

            TriggerMeshChangeAnalysisIfNeeded(triggerAnalysis, removingBaseMeshes, removingAnalysisMeshes, deletedObjectIds: uniqueIds);
        }

        /// <summary>
        /// During a run a removal is queued for every registered engine id. Otherwise all meshes
        /// are detached, every dictionary and season state is emptied, and the origin is cleared.
        /// </summary>
        public void Clear(bool triggerAnalysis = true)
        {
            bool clearingBaseMeshes = _baseMeshes.Count > 0;
            bool clearingAnalysisMeshes = _analysisMeshes.Count > 0;

            lock (_lock)
            {
                if (_currentTask != null)
                {
                    foreach (KeyValuePair<uint, Guid> item in _engineIds)
                    {
                        _pendingMeshActions[item.Value] = new PendingMeshAction
                        {
                            Id = item.Value,
                            Action = PendingActionType.RemoveMesh
                        };
                    }
                    return;
                }
            }

            // The ids reported as removed are the ones registered in _engineIds.
            Guid[] removedIds = _engineIds.Values.ToArray();
            foreach (KeyValuePair<uint, Guid> item in _engineIds)
            {
                DetachFromBvh(this[item.Value]);
                this[item.Value].EngineId = uint.MaxValue;
            }
            _engineIds.Clear();
            _seasonalTreeBvh.Clear();
            _seasonalAnalysisTreeBvh.Clear();
            _baseMeshes.Clear();
            _analysisMeshes.Clear();
            _baseMeshesCache = null;
            _analysisMeshesCache = null;
            OnMeshesRemoved(removedIds);
            UpdateObjectCounts();
            ResetSceneOrigin();
            TriggerMeshChangeAnalysisIfNeeded(triggerAnalysis, clearingBaseMeshes, clearingAnalysisMeshes, deletedObjectIds: removedIds);
        }

        /// <summary>
        /// Season engine state is only kept for context meshes, since TryGetSeasonalTree excludes
        /// analysis meshes, so it is cleared together with them.
        /// </summary>
        public void ClearBaseMeshes(bool triggerAnalysis = true)
        {
            bool clearingBaseMeshes = _baseMeshes.Count > 0;

            lock (_lock)
            {
                if (_currentTask != null)
                {
                    foreach (var key in _baseMeshes.Keys)
                    {
                        _pendingMeshActions[key] = new PendingMeshAction
                        {
                            Id = key,
                            Action = PendingActionType.RemoveMesh
                        };
                    }
                    return;
                }
            }

            Guid[] removedIds = _baseMeshes.Keys.ToArray();
            foreach (var mesh in _baseMeshes.Values)
            {
                _engineIds.Remove(mesh.EngineId);
                DetachFromBvh(mesh);
                mesh.EngineId = uint.MaxValue;
            }

            _baseMeshes.Clear();
            _seasonalTreeBvh.Clear();
            _baseMeshesCache = null;
            OnMeshesRemoved(removedIds);
            UpdateObjectCounts();
            if (Count == 0)
                ResetSceneOrigin();
            TriggerMeshChangeAnalysisIfNeeded(triggerAnalysis, clearingBaseMeshes, false, deletedObjectIds: removedIds);
        }

        /// <summary>
        /// Analysis meshes are detached through DetachFromBvh, which also releases their seasonal
        /// caches. Context meshes are left as they are.
        /// </summary>
        public void ClearAnalysisMeshes(bool triggerAnalysis = true)
        {
            bool clearingAnalysisMeshes = _analysisMeshes.Count > 0;

            lock (_lock)
            {
                if (_currentTask != null)
                {
                    foreach (var key in _analysisMeshes.Keys)
                    {
                        _pendingMeshActions[key] = new PendingMeshAction
                        {
                            Id = key,
                            Action = PendingActionType.RemoveMesh
                        };
                    }
                    return;
                }
            }

            Guid[] removedIds = _analysisMeshes.Keys.ToArray();
            foreach (var mesh in _analysisMeshes.Values)
            {
                _engineIds.Remove(mesh.EngineId);
                DetachFromBvh(mesh);
                mesh.EngineId = uint.MaxValue;
            }

            _analysisMeshes.Clear();
            _analysisMeshesCache = null;
            OnMeshesRemoved(removedIds);
            UpdateObjectCounts();
            if (Count == 0)
                ResetSceneOrigin();
            TriggerMeshChangeAnalysisIfNeeded(triggerAnalysis, false, clearingAnalysisMeshes, deletedObjectIds: removedIds);
        }

        public bool ContainsKey(Guid id)
        {
            return _baseMeshes.ContainsKey(id) || _analysisMeshes.ContainsKey(id);
        }

        public bool BaseMeshesContainsKey(Guid id)
        {
            return _baseMeshes.ContainsKey(id);
        }

        public bool AnalysisMeshesContainsKey(Guid id)
        {
            return _analysisMeshes.ContainsKey(id);
        }

        public BaseMesh GetBaseMesh(Guid id)
        {
            return _baseMeshes.TryGetValue(id, out BaseMesh mesh) ? mesh : null;
        }

        public AnalysisMesh GetAnalysisMesh(Guid id)
        {
            return _analysisMeshes.TryGetValue(id, out AnalysisMesh mesh) ? mesh : null;
        }

        /// <summary>
        /// Context meshes are searched first and the analysis mesh is upcast. On failure the out
        /// value is null.
        /// </summary>
        public bool TryGetMesh(Guid id, out BaseMesh mesh)
        {
            if (_baseMeshes.TryGetValue(id, out mesh))
                return true;
            if (_analysisMeshes.TryGetValue(id, out AnalysisMesh analysisMesh))
            {
                mesh = analysisMesh;
                return true;
            }
            mesh = null;
            return false;
        }

        public bool TryGetAnalysisMesh(Guid id, out AnalysisMesh analysisMesh)
        {
            return _analysisMeshes.TryGetValue(id, out analysisMesh);
        }

        /// <summary>
        /// Drops any live transform first, even when the rebuild itself has to be queued. Outside a
        /// run the mesh is rebuilt from its document geometry and, for an enabled module, a
        /// context-change rerun is requested.
        /// </summary>
        internal void RevertToDocMesh(Guid id)
        {
            bool shouldTriggerBaseMeshAnalysis = false;
            lock (_lock)
            {
                if (!ContainsKey(id))
                    return;

                RetirePendingLiveDynamicTransform(id);

                if (_currentTask != null)
                {
                    _pendingMeshActions[id] = new PendingMeshAction
                    {
                        Id = id,
                        Action = PendingActionType.RefreshAndReplaceInBVH,
                        ClearCache = true
                    };
                    return;
                }

                RefreshAndReplaceInBVHCore(id, deferAnalysisMeshDisplayUpdate: false, clearCache: true);
                shouldTriggerBaseMeshAnalysis = Enabled;
            }

            if (shouldTriggerBaseMeshAnalysis)
                TriggerAnalysis(new ObjectManagementEventArgs { BaseMeshChanged = true });
        }

        /// <summary>
        /// A null mesh is ignored. During a run the new CoreMesh is queued with the action.
        /// Otherwise the core step runs under the lock and analysis is triggered after the lock is
        /// released.
        /// </summary>
        internal void NotifyGeneratedMeshChanged(Guid id, Core.Geometry.CoreMesh mesh)
        {
            if (mesh is null)
                return;

            bool shouldTriggerBaseMeshAnalysis = false;
            lock (_lock)
            {
                if (!ContainsKey(id))
                    return;

                if (_currentTask != null)
                {
                    _pendingMeshActions[id] = new PendingMeshAction
                    {
                        Id = id,
                        Action = PendingActionType.GeneratedMeshChanged,
                        GeneratedCoreMesh = mesh
                    };
                    return;
                }

                shouldTriggerBaseMeshAnalysis = NotifyGeneratedMeshChangedCore(id, mesh);
            }

            if (shouldTriggerBaseMeshAnalysis)
                TriggerAnalysis(new ObjectManagementEventArgs { BaseMeshChanged = true });
        }

        /// <summary>
        /// Converts the generated mesh, skipping empty results, and makes it the mesh's world
        /// geometry. The mesh is reattached only if it was attached. Returns Enabled so the caller
        /// decides whether to trigger.
        /// </summary>
        private bool NotifyGeneratedMeshChangedCore(Guid id, Core.Geometry.CoreMesh mesh)
        {
            if (mesh is null || !TryGetMesh(id, out BaseMesh baseMesh) || baseMesh is null)
                return false;

            Mesh rhinoMesh = mesh.ToRhinoMesh();
            if (rhinoMesh is null || rhinoMesh.Faces.Count == 0)
                return false;

            baseMesh.OverrideWorldMesh(rhinoMesh);
            if (baseMesh.EngineId != uint.MaxValue)
                ReplaceInBVHCore(id, clearCache: true, cacheInactiveAnalysisTreeSeason: false);

            if (baseMesh is AnalysisMesh)
                _analysisMeshesCache = null;
            else
                _baseMeshesCache = null;

            return Enabled;
        }

        /// <summary>
        /// Bypasses the running-task check, removing the mesh now and dropping any queued action
        /// for it. Subclasses use this where waiting for the run to end is not wanted.
        /// </summary>
        protected void RemoveManagedMeshImmediately(Guid id, bool triggerAnalysis = false)
        {
            if (!TryGetMesh(id, out BaseMesh mesh) || mesh is null)
                return;

            bool wasAnalysisMesh = mesh is AnalysisMesh;

            lock (_lock)
            {
                _pendingMeshActions.Remove(id);
            }

            if (mesh.EngineId != uint.MaxValue)
            {
                _engineIds.Remove(mesh.EngineId);
                DetachFromBvh(mesh);
                mesh.EngineId = uint.MaxValue;
            }

            mesh.RemoveUserData();

            if (wasAnalysisMesh)
            {
                _analysisMeshes.Remove(id);
                _analysisMeshesCache = null;
            }
            else
            {
                _baseMeshes.Remove(id);
                _baseMeshesCache = null;
            }

            OnMeshesRemoved([id]);
            UpdateObjectCounts();
            if (Count == 0)
                ResetSceneOrigin();

            TriggerMeshChangeAnalysisIfNeeded(triggerAnalysis, !wasAnalysisMesh, wasAnalysisMesh, deletedObjectIds: [id]);
        }

        /// <summary>
        /// The ids are copied before the loop because each removal edits the dictionary. Per-mesh
        /// triggers are suppressed in favour of one at the end.
        /// </summary>
        protected void ClearBaseMeshesImmediately(bool triggerAnalysis = false)
        {
            Guid[] removedIds = _baseMeshes.Keys.ToArray();
            if (removedIds.Length == 0)
                return;

            foreach (Guid id in removedIds)
                RemoveManagedMeshImmediately(id);

            TriggerMeshChangeAnalysisIfNeeded(triggerAnalysis, true, false, deletedObjectIds: removedIds);
        }

        /// <summary>
        /// Trees report porosity and skip material lookup. Other objects get the terrain flag and
        /// the material preset named in the "SyrarixMaterial" user key. When the document object
        /// cannot be found, the defaults are returned.
        /// </summary>
        protected virtual ObjectProperties GetObjectProperties(Guid objectId)
        {
            ObjectProperties props = DefaultMaterialProperties;

            RhinoObject rhinoObject = Rhino.RhinoDoc.ActiveDoc?.Objects.Find(objectId);
            if (rhinoObject is null)
                return props;

            if (VegetationElement.TryGetUserData(rhinoObject, out VegetationUserData vegetationData))
            {
                props.IsTree = true;
                props.Porosity = vegetationData.Params.Porosity;
                return props;
            }

            if (VegetationElement.TryGetLegacyUserData(rhinoObject, out TreeUserData treeData))
            {
                props.IsTree = true;
                props.Porosity = treeData.Params.Porosity;
                return props;
            }

            if (SiteContextBaker.IsImportedTerrainObject(Rhino.RhinoDoc.ActiveDoc, rhinoObject))
                props.IsTerrain = true;

            Rhino.Collections.ArchivableDictionary userKeys = rhinoObject.Attributes.UserDictionary;
            if (userKeys.ContainsKey("SyrarixMaterial"))
            {
                var materialPreset = AssetPresetCache.FindMaterial(userKeys.GetString("SyrarixMaterial"));
                if (materialPreset is not null)
                {
                    props.HasMaterial = true;
                    ApplyMaterialPreset(ref props, materialPreset);
                }
            }

            return props;
        }

        /// <summary>
        /// Read with Volatile so background continuations see increments made on other threads.
        /// </summary>
        public int ActivationVersion => Volatile.Read(ref _activationVersion);

        protected void CancelPendingModuleActivation()
        {
            Interlocked.Increment(ref _activationVersion);
        }

        /// <summary>
        /// RunAnalysisAsync awaits this task before every run, and DeferUntilModuleActivated
        /// compares against it to detect a replacement.
        /// </summary>
        public void PrepareActivation(Task ready)
        {
            _moduleActivation = ready;
        }

        internal string DescribeModuleLifecycle()
        {
            return $"{GetType().Name}: enabled={Enabled}, activation={_moduleActivation.Status}, cleanup={_moduleDeactivation.Status}, pipeline={_analysisPipelineCompletion.Status}, activationVersion={ActivationVersion}";
        }

        /// <summary>
        /// Returns false when activation already finished successfully, so the caller runs start
        /// itself. Otherwise start is scheduled on the UI thread after activation. It runs only if
        /// the module is still enabled and visible, the same activation task is current, activation
        /// was not cancelled, and no newer deferral was requested. Faulted or cancelled activation
        /// drops the start.
        /// </summary>
        protected bool DeferUntilModuleActivated(Action start)
        {
            int request = Interlocked.Increment(ref _deferredStartVersion);
            Task ready = _moduleActivation;

            if (ready.IsCompletedSuccessfully)
                return false;

            int activationVersion = ActivationVersion;
            _ = ReleaseOnActivationAsync();
            return true;

            async Task ReleaseOnActivationAsync()
            {
                try
                {
                    await ready.ConfigureAwait(false);
                }
                catch
                {
                    return;
                }

                RhinoApp.InvokeOnUiThread(() =>
                {
                    if (Enabled &&
                        SyrarixData.IsSyrarixPanelVisible &&
                        ReferenceEquals(ready, _moduleActivation) &&
                        activationVersion == ActivationVersion &&
                        request == Volatile.Read(ref _deferredStartVersion))
                    {
                        start();
                    }
                });
            }
        }

        /// <summary>
        /// Cancels activation and queued runs and hides the conduit at once. It then waits for the
        /// current pipeline before hiding the conduit again on the UI thread, while module
        /// resources stop in parallel.
        /// </summary>
        public Task DeactivateAsync()
        {
            CancelPendingModuleActivation();
            CancelQueuedAnalysisWork();
            DisableAnalysisConduitForHiddenPanel();

            Task pipeline;
            lock (_lock)
            {
                pipeline = _analysisPipelineCompletion;
            }

            return _moduleDeactivation = Task.WhenAll(
                DrainPresentationAsync(pipeline),
                StopModuleResourcesAsync());
        }

        protected virtual Task StopModuleResourcesAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// RunContinuationsAsynchronously keeps the code after the await from running inline on the
        /// UI thread when the result is set there.
        /// </summary>
        private async Task DrainPresentationAsync(Task pipeline)
        {
            await pipeline.ConfigureAwait(false);

            // Once the pipeline has drained, disable the conduit on the UI thread.
            var disableCompletion = new System.Threading.Tasks.TaskCompletionSource(
                System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            RhinoApp.InvokeOnUiThread(() =>
            {
                try
                {
                    DisableAnalysisConduitForHiddenPanel();
                    disableCompletion.TrySetResult();
                }
                catch (Exception ex)
                {
                    disableCompletion.TrySetException(ex);
                }
            });
            await disableCompletion.Task.ConfigureAwait(false);
        }

        /// <summary>
        /// Passes generation through so modules can check IsAnalysisRunCurrent during long work.
        /// The default overload ignores it.
        /// </summary>
        protected virtual void PerformAnalysis(ObjectManagementEventArgs data, int generation)
        {
            // Entry point for modules that do not consume the generation explicitly.
            PerformAnalysis(data);
        }

        protected abstract void PerformAnalysis(ObjectManagementEventArgs data);

        /// <summary>
        /// Makes the running pass non-current without queueing a rerun.
        /// </summary>
        protected void InvalidateCurrentAnalysisRun()
        {
            lock (_lock)
            {
                _analysisGeneration++;
            }
        }

        /// <summary>
        /// Bumps the generation so the running pass sees itself as stale. It also drops any queued
        /// rerun and accumulated change data.
        /// </summary>
        internal void CancelQueuedAnalysisWork()
        {
            lock (_lock)
            {
                _analysisGeneration++;
                _needsRerun = false;
                _pendingAnalysisData = new ObjectManagementEventArgs();
            }
        }

        internal void DisableAnalysisConduitForHiddenPanel()
        {
            if (AnalysisConduit != null)
                AnalysisConduit.Enabled = false;
        }

        /// <summary>
        /// A run stays current only while the panel is visible and no newer generation has been
        /// issued.
        /// </summary>
        protected bool IsAnalysisRunCurrent(int generation)
        {
            lock (_lock)
                return SyrarixData.IsSyrarixPanelVisible && generation == _analysisGeneration;
        }

        /// <summary>
        /// Stales the current pass and asks for a new one. The run's continuation starts it through
        /// StartAnalysisIfNeeded.
        /// </summary>
        protected void MarkAnalysisRerunPending()
        {
            lock (_lock)
            {
                _analysisGeneration++;
                _needsRerun = true;
            }
        }

        /// <summary>
        /// Drops a queued rerun and its data without touching the generation.
        /// </summary>
        protected void ClearPendingAnalysisRerun()
        {
            lock (_lock)
            {
                _needsRerun = false;
                _pendingAnalysisData = new ObjectManagementEventArgs();
            }
        }

        /// <summary>
        /// A disabled module or hidden panel discards queued work instead of queueing more.
        /// Otherwise each call gets a new generation, so an older run in flight becomes stale, and
        /// its data is merged into what the next run will see.
        /// </summary>
        public void TriggerAnalysis(ObjectManagementEventArgs data)
        {
            if (!Enabled || !SyrarixData.IsSyrarixPanelVisible)
            {
                CancelQueuedAnalysisWork();
                DisableAnalysisConduitForHiddenPanel();
                return;
            }

            int generation;
            lock (_lock)
            {
                generation = ++_analysisGeneration;
                _needsRerun = true;
                MergePendingAnalysisData(data);
            }

            OnAnalysisTriggered(generation);
            StartAnalysisIfNeeded();
        }

        protected virtual void OnAnalysisTriggered(int generation)
        {
        }

        /// <summary>
        /// Flags are ORed and id lists unioned. For example, a context change followed by an
        /// analysis change before the run starts yields one run with both flags set.
        /// </summary>
        private void MergePendingAnalysisData(ObjectManagementEventArgs data)
        {
            if (data == null)
                return;

            _pendingAnalysisData.BaseMeshChanged |= data.BaseMeshChanged;
            _pendingAnalysisData.AnalysisMeshChanged |= data.AnalysisMeshChanged;
            _pendingAnalysisData.EmitterChanged |= data.EmitterChanged;
            _pendingAnalysisData.DomainChanged |= data.DomainChanged;
            _pendingAnalysisData.DynamicTransformChanged |= data.DynamicTransformChanged;
            _pendingAnalysisData.ChangedObjectIds = MergeIds(_pendingAnalysisData.ChangedObjectIds, data.ChangedObjectIds);
            _pendingAnalysisData.DeletedObjectIds = MergeIds(_pendingAnalysisData.DeletedObjectIds, data.DeletedObjectIds);
        }

        /// <summary>
        /// Example: existing [a, b] and new [b, c] give [a, b, c]. When both lists are empty the
        /// result is an empty array, not null.
        /// </summary>
        private static Guid[] MergeIds(Guid[] existingIds, Guid[] newIds)
        {
            if (newIds == null || newIds.Length == 0)
                return existingIds ?? Array.Empty<Guid>();
            if (existingIds == null || existingIds.Length == 0)
                return newIds.Distinct().ToArray();
            return existingIds.Concat(newIds).Distinct().ToArray();
        }

        /// <summary>
        /// Takes the accumulated data and installs a fresh instance, so triggers arriving after
        /// this point go into the next run.
        /// </summary>
        private ObjectManagementEventArgs ConsumePendingAnalysisData()
        {
            ObjectManagementEventArgs data = _pendingAnalysisData;
            _pendingAnalysisData = new ObjectManagementEventArgs();
            return data;
        }

        /// <summary>
        /// Triggers only when asked and when at least one kind of mesh changed. Null id lists
        /// become empty arrays.
        /// </summary>
        private void TriggerMeshChangeAnalysisIfNeeded(
            bool triggerAnalysis,
            bool baseMeshChanged,
            bool analysisMeshChanged,
            IEnumerable<Guid> changedObjectIds = null,
            IEnumerable<Guid> deletedObjectIds = null)
        {
            if (!triggerAnalysis || (!baseMeshChanged && !analysisMeshChanged))
                return;

            TriggerAnalysis(
                new ObjectManagementEventArgs
                {
                    BaseMeshChanged = baseMeshChanged,
                    AnalysisMeshChanged = analysisMeshChanged,
                    ChangedObjectIds = changedObjectIds?.Distinct().ToArray() ?? Array.Empty<Guid>(),
                    DeletedObjectIds = deletedObjectIds?.Distinct().ToArray() ?? Array.Empty<Guid>()
                });
        }

        /// <summary>
        /// Starts at most one run at a time and only when a rerun is wanted and no pending actions
        /// or spacing change are active. The continuation clears _currentTask, replays queued
        /// actions, and calls itself again so work queued during the run starts next.
        /// </summary>
        private void StartAnalysisIfNeeded()
        {
            lock (_lock)
            {
                if (!SyrarixData.IsSyrarixPanelVisible)
                {
                    _needsRerun = false;
                    _pendingAnalysisData = new ObjectManagementEventArgs();
                    DisableAnalysisConduitForHiddenPanel();
                    return;
                }

                if (!_needsRerun || _currentTask != null || _isApplyingPendingActions || _spacingChangeInProgress)
                    return;

                _needsRerun = false;
                ObjectManagementEventArgs data = ConsumePendingAnalysisData();
                int generation = _analysisGeneration;
                _currentTask = RunAnalysisAsync(data, generation);
                // _currentTask is cleared before ApplyPendingActions so the replayed calls take
                // effect directly instead of queueing again. _isApplyingPendingActions keeps the
                // pipeline reported as busy in the meantime.
                _analysisPipelineCompletion = _currentTask.ContinueWith(_ =>
                {
                    lock (_lock)
                    {
                        _currentTask = null;
                        _isApplyingPendingActions = true;
                    }

                    try
                    {
                        ApplyPendingActions();
                        if (!SuppressSupersededCompletion || IsAnalysisRunCurrent(generation))
                            OnAnalysisCompleted();
                    }
                    finally
                    {
                        lock (_lock)
                        {
                            _isApplyingPendingActions = false;
                        }
                    }

                    // If the panel was hidden while the analysis was running, disable the
                    // conduit again.
                    if (!SyrarixData.IsSyrarixPanelVisible)
                    {
                        DisableAnalysisConduitForHiddenPanel();
                    }

                    StartAnalysisIfNeeded();

                    // Once the analysis pipeline is idle, request a value label refresh.
                    if (!IsAnalysisRunning)
                    {
                        syrarix.Utils.AnalysisViewportUpdateScheduler.RequestValueLabelRefresh();
                    }
                });
            }
        }

        /// <summary>
        /// A faulted or cancelled activation ends the run quietly. A run that became stale or
        /// disabled while waiting does no work. PerformAnalysis itself runs on the thread pool.
        /// </summary>
        private async Task RunAnalysisAsync(ObjectManagementEventArgs data, int generation)
        {
            try
            {
                await _moduleActivation.ConfigureAwait(false);
            }
            catch
            {
                return;
            }

            if (!Enabled || !IsAnalysisRunCurrent(generation))
            {
                return;
            }

            await Task.Run(() => PerformAnalysis(data, generation));
        }

        /// <summary>
        /// Returns true once all four busy flags are clear, and false after timeoutMs. It waits on
        /// the task in 20 ms slices, logs a failed task without throwing, and pumps Rhino between
        /// checks so UI-thread continuations can complete.
        /// </summary>
        internal bool WaitForAnalysisIdle(int timeoutMs = 60000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                Task task;
                lock (_lock)
                {
                    if (_currentTask == null && !_needsRerun && !_isApplyingPendingActions && !_spacingChangeInProgress)
                        return true;
                    task = _currentTask;
                }

                if (watch.ElapsedMilliseconds > timeoutMs)
                {
                    RhinoApp.WriteLine("syrarix analysis: timed out waiting for analysis to finish.");
                    return false;
                }

                if (task != null)
                {
                    try
                    {
                        task.Wait(20);
                    }
                    catch (AggregateException ex)
                    {
                        RhinoApp.WriteLine("syrarix analysis: background analysis failed. " + ex.GetBaseException().Message);
                    }
                }

                RhinoApp.Wait();
                System.Threading.Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Redraws the active document. Nothing happens when there is no document.
        /// </summary>
        protected virtual void OnAnalysisCompleted()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return;

            ExtensionMethods.RedrawFast(doc);
        }

        protected virtual void OnEngineIdChanged(Guid id)
        {
        }

        protected virtual void OnMeshesRemoved(IReadOnlyCollection<Guid> ids)
        {
        }

        /// <summary>
        /// Replays queued actions in dictionary order, then any pending spacing, then live
        /// transforms, all under _lock. A rerun is requested when something was queued, except when
        /// only tree-season switches were queued and a rerun was already wanted.
        /// </summary>
        protected virtual void ApplyPendingActions()
        {
            lock (_lock)
            {
                bool hasPendingTransform = _pendingMeshActions.Count > 0 ||
                    _pendingSpacing != null || _pendingLiveTransforms.Count > 0;
                bool needsRerun = _needsRerun;
                // Example: a single queued season switch, with no spacing or transforms queued and
                // a rerun already wanted, does not bump the generation a second time.
                bool onlyActiveTreeSeasonChanges =
                    _pendingMeshActions.Count > 0 &&
                    _pendingSpacing == null &&
                    _pendingLiveTransforms.Count == 0 &&
                    _pendingMeshActions.Values.All(action =>
                        action.Action == PendingActionType.ApplyActiveTreeSeasonInBVH);

                foreach (KeyValuePair<Guid, PendingMeshAction> item in _pendingMeshActions)
                {
                    PendingMeshAction action = item.Value;
                    switch (action.Action)
                    {
                        case PendingActionType.AddMesh:
                            Add(action.Mesh, false);
                            break;
                        case PendingActionType.RemoveMesh:
                            Remove(action.Id, false);
                            break;
                        case PendingActionType.AddToBVH:
                            AddToBVH(action.Id, false);
                            break;
                        case PendingActionType.RemoveFromBVH:
                            RemoveFromBVH(action.Id, false);
                            break;
                        case PendingActionType.ReplaceInBVH:
                            ReplaceInBVH(action.Id, false);
                            break;
                        case PendingActionType.RefreshAndReplaceInBVH:
                            RefreshAndReplaceInBVHCore(action.Id, action.DeferAnalysisMeshDisplayUpdate, action.ClearCache);
                            break;
                        case PendingActionType.GeneratedMeshChanged:
                            NotifyGeneratedMeshChangedCore(action.Id, action.GeneratedCoreMesh);
                            break;
                        case PendingActionType.ApplyActiveTreeSeasonInBVH:
                            ApplyActiveTreeSeasonInBVH(action.Id, action.ClearCache);
                            break;
                    }
                }

                _pendingMeshActions.Clear();

                // The slot is claimed here because ApplySpacingChangeExclusive expects it to be
                // held. Analysis is not triggered from inside because the rerun flag below covers
                // it.
                if (_pendingSpacing.HasValue)
                {
                    float value = _pendingSpacing.Value;
                    _pendingSpacing = null;
                    _spacingChangeInProgress = true;
                    ApplySpacingChangeExclusive(value, false);
                }

                // The latest transform per mesh is written to the mesh and pushed to the engine.
                // Ids removed meanwhile are skipped.
                foreach (var item in _pendingLiveTransforms)
                {
                    if (TryGetMesh(item.Key, out BaseMesh mesh) && mesh != null)
                    {
                        mesh.LiveAnalysisXform = item.Value;
                        ApplyOptixTransform(mesh, mesh.EngineId);
                    }
                }
                _pendingLiveTransforms.Clear();

                if (hasPendingTransform && !(onlyActiveTreeSeasonChanges && needsRerun))
                {
                    _analysisGeneration++;
                    _needsRerun = true;
                }
            }
        }

        /// <summary>
        /// Returns null for ids that are not analysis meshes. It first checks whether the display
        /// mesh or a device bitmap needs uploading, then returns early when neither mesh nor
        /// texture is flagged. Otherwise it performs the mesh upload and then the texture upload,
        /// clearing each flag.
        /// </summary>
        public MeshBuffers GetMeshBuffers(Guid id)
        {
            if (!_analysisMeshes.TryGetValue(id, out AnalysisMesh analysisMesh))
                return null;

            MeshBuffers buffers = analysisMesh.MeshBuffers;
            EnsureDisplayMeshUploadCurrent(analysisMesh, buffers);
            UpdateDeviceBitmapDisplay(analysisMesh, buffers);
            if (buffers.MeshUpdate == UpdateType.None && buffers.TextureUpdate == UpdateType.None)
                return buffers;

            bool timingEnabled = SunlightProfiling.Enabled;
            long totalStart = timingEnabled ? Stopwatch.GetTimestamp() : 0;
            long meshUploadTicks = 0;
            long textureUploadTicks = 0;
            if (timingEnabled)
            {
                SunlightProfiling.Mark(
                    "get_mesh_buffers_start",
                    $"id={id};mesh={buffers.MeshUpdate};texture={buffers.TextureUpdate};coordinated={buffers.CoordinatedUpdate};bitmap={analysisMesh.BitmapWidth}x{analysisMesh.BitmapHeight};valid={analysisMesh.ValidPointCount}");
            }

            // Deep rebuilds the GL mesh buffers from the mesh, while Shallow only rewrites the
            // UVs.
            switch (buffers.MeshUpdate)
            {
                case UpdateType.Deep:
                    {
                        long stageStart = timingEnabled ? Stopwatch.GetTimestamp() : 0;
                        buffers.CleanupMeshBuffers();
                        buffers.AddMesh(analysisMesh);
                        if (timingEnabled)
                            meshUploadTicks += Stopwatch.GetTimestamp() - stageStart;
                        break;
                    }
                case UpdateType.Shallow:
                    {
                        long stageStart = timingEnabled ? Stopwatch.GetTimestamp() : 0;
                        buffers.UpdateMeshUvs(analysisMesh);
                        if (timingEnabled)
                            meshUploadTicks += Stopwatch.GetTimestamp() - stageStart;
                        break;
                    }
                case UpdateType.None:
                    break;
            }

            buffers.MeshUpdate = UpdateType.None;

            long textureUploadStart = timingEnabled ? Stopwatch.GetTimestamp() : 0;
            switch (buffers.TextureUpdate)
            {
                case UpdateType.Deep:
                    // A coordinated update re-uploads the mesh together with the texture, so
                    // geometry and bitmap of the same version appear together.
                    if (buffers.CoordinatedUpdate)
                    {
                        long coordinatedMeshStart = timingEnabled ? Stopwatch.GetTimestamp() : 0;
                        buffers.CleanupMeshBuffers();
                        buffers.AddMesh(analysisMesh);
                        if (timingEnabled)
                            meshUploadTicks += Stopwatch.GetTimestamp() - coordinatedMeshStart;
                        buffers.CoordinatedUpdate = false;
                    }

                    buffers.CreateTexture(analysisMesh);
                    // The back texture follows whether the mesh currently has back-face results.
                    // Otherwise it is cleaned up.
                    if (analysisMesh.HasBackResults)
                        buffers.CreateBackTexture(analysisMesh);
                    else
                        buffers.CleanupBackTexture();
                    break;
                case UpdateType.Shallow:
                    buffers.UpdateTexturePixels(analysisMesh);
                    buffers.UpdateBackTexturePixels(analysisMesh);
                    break;
                case UpdateType.None:
                    break;
            }
            if (timingEnabled)
                textureUploadTicks += Stopwatch.GetTimestamp() - textureUploadStart;

            buffers.TextureUpdate = UpdateType.None;
            if (timingEnabled)
            {
                SunlightProfiling.Mark(
                    "get_mesh_buffers_end",
                    $"id={id};meshMs={SunlightProfiling.TicksToMs(meshUploadTicks):0.000};textureMs={SunlightProfiling.TicksToMs(textureUploadTicks):0.000};totalMs={SunlightProfiling.TicksToMs(Stopwatch.GetTimestamp() - totalStart):0.000}");
            }
            return buffers;
        }

        /// <summary>
        /// Copies the device bitmap straight into the GL texture when interop is on. The copy is
        /// skipped when the uploaded version already matches. If interop stops working during the
        /// copy, the host bitmaps are refreshed and a Shallow texture update is scheduled instead.
        /// </summary>
        private static void UpdateDeviceBitmapDisplay(AnalysisMesh analysisMesh, MeshBuffers buffers)
        {
            if (!analysisMesh.UsesDeviceBitmapDisplay || !OptixManager.BitmapInteropEnabled)
                return;

            lock (analysisMesh.DeviceBufferSync)
            {
                int width = analysisMesh.BitmapWidth;
                int height = analysisMesh.BitmapHeight;
                IntPtr devicePtr = analysisMesh.DeviceBitmapPtr;
                if (devicePtr == IntPtr.Zero || width <= 0 || height <= 0)
                    return;

                // Versions let repeated draws reuse a texture already uploaded. Only the back
                // texture is checked in that case.
                int deviceVersion = analysisMesh.DeviceBitmapVersion;
                if (buffers.UploadedDeviceBitmapVersion == deviceVersion)
                {
                    UpdateBackDeviceBitmapDisplay(analysisMesh, buffers, width, height);
                    return;
                }

                buffers.EnsureInteropTexture(width, height);
                if (buffers.TextureId == 0)
                    return;

                if (OptixManager.TryCopyDeviceBitmapToGLTexture(
                        devicePtr,
                        buffers.TextureId,
                        width,
                        height))
                {
                    buffers.UploadedDeviceBitmapVersion = deviceVersion;
                    buffers.TextureUpdate = UpdateType.None;
                }
                else if (!OptixManager.BitmapInteropEnabled)
                {
                    // Interop is no longer available; fall back to the host bitmaps.
                    analysisMesh.EnsureHostBitmapCurrent();
                    analysisMesh.EnsureHostBackBitmapCurrent();
                    analysisMesh.ResetDeviceBitmapDisplay();
                    buffers.TextureUpdate = UpdateType.Shallow;
                    return;
                }

                UpdateBackDeviceBitmapDisplay(analysisMesh, buffers, width, height);
            }
        }

        /// <summary>
        /// Same version check and GL copy for the back-face bitmap. It does nothing unless back
        /// results are enabled and use a device bitmap.
        /// </summary>
        private static void UpdateBackDeviceBitmapDisplay(
            AnalysisMesh analysisMesh,
            MeshBuffers buffers,
            int width,
            int height)
        {
            if (!analysisMesh.UsesBackDeviceBitmapDisplay || !analysisMesh.BackResultsEnabled)
                return;

            IntPtr devicePtr = analysisMesh.BackDeviceBitmapPtr;
            if (devicePtr == IntPtr.Zero)
                return;

            int deviceVersion = analysisMesh.BackDeviceBitmapVersion;
            if (buffers.UploadedBackDeviceBitmapVersion == deviceVersion)
                return;

            buffers.EnsureInteropBackTexture(width, height);
            if (buffers.BackTextureId == 0)
                return;

            if (OptixManager.TryCopyDeviceBitmapToGLTexture(
                    devicePtr,
                    buffers.BackTextureId,
                    width,
                    height))
            {
                buffers.UploadedBackDeviceBitmapVersion = deviceVersion;
            }
        }

        /// <summary>
        /// Schedules a Deep mesh upload when the uploaded index count or geometry version no longer
        /// matches the display mesh. Buffers that were never uploaded are left alone, as are meshes
        /// whose deferred texture rebuilds the buffers itself. Coordinated updates only force a
        /// Deep texture update.
        /// </summary>
        private static
        void EnsureDisplayMeshUploadCurrent(AnalysisMesh analysisMesh, MeshBuffers buffers)
        {
            if (analysisMesh?.DisplayMesh == null ||
                buffers == null ||
                buffers.VaoId == 0 ||
                buffers.IndexCount == 0)
            {
                return;
            }

            // A deferred display texture rebuilds the mesh buffers itself.
            if (analysisMesh.HasDeferredDisplayTexture)
                return;

            if (buffers.CoordinatedUpdate)
            {
                // The bitmap upload has to stay paired with a fresh mesh upload.
                if (buffers.TextureUpdate != UpdateType.Deep)
                    buffers.TextureUpdate = UpdateType.Deep;
                return;
            }

            // Triangles use three indices each, so a display mesh with 200 faces needs 600
            // indices.
            int indexCount = analysisMesh.DisplayMesh.Faces.Count * 3;
            if (indexCount <= 0)
                return;

            if (buffers.IndexCount == indexCount &&
                buffers.UploadedDisplayGeometryVersion == analysisMesh.DisplayGeometryVersion)
            {
                return;
            }

            buffers.MeshUpdate = UpdateType.Deep;
        }

        /// <summary>
        /// Always stores the visibility on the document object. Returns true only when the engine
        /// state has to change. Showing an unattached mesh attaches it, showing an attached one
        /// restores its mask and material, and hiding sets the mask to 0. During a run the engine
        /// change is queued.
        /// </summary>
        internal bool SetAnalysisObjectVisible(Guid id, bool visible)
        {
            if (!TryGetMesh(id, out BaseMesh mesh))
                return false;

            bool isVisibleInBvh = mesh.IsVisibleInAnalysis && mesh.EngineId != uint.MaxValue;
            if (isVisibleInBvh == visible)
            {
                mesh.SetUserDataVisibility(visible);
                return false;
            }

            mesh.SetUserDataVisibility(visible);
            lock (_lock)
            {
                if (_currentTask != null)
                {
                    _pendingMeshActions[id] = new PendingMeshAction
                    {
                        Id = id,
                        Action = visible ? PendingActionType.AddToBVH : PendingActionType.RemoveFromBVH
                    };
                    return true;
                }

                if (visible)
                {
                    // A mesh that is not attached to the BVH is re-attached.
                    if (mesh.EngineId == uint.MaxValue)
                        AddToBVH(id);
                    else
                    {
                        ApplyOptixVisibilityMask(mesh, mesh.EngineId);

                        // When activating, the surface material may not have been passed to the BVH yet.
                        ApplyOptixAlbedo(mesh, mesh.EngineId);
                    }
                }
                else if (mesh.EngineId != uint.MaxValue)
                {
                    _optixManager.SetMeshVisibilityMask(mesh.EngineId, 0);
                }

                _baseMeshesCache = null;
                _analysisMeshesCache = null;
            }
            return true;
        }

        /// <summary>
        /// During a run the attach is queued. Otherwise the mesh is attached and its new id
        /// registered. An id that is not managed throws from the indexer.
        /// </summary>
        public void AddToBVH(Guid id, bool clearCache = true)
        {
            lock (_lock)
            {
                if (_currentTask != null)
                {
                    _pendingMeshActions[id] = new PendingMeshAction
                    {
                        Id = id,
                        Action = PendingActionType.AddToBVH
                    };
                    return;
                }

                this[id].EngineId = AttachToBvh(this[id]);
                if (clearCache)
                {
                    if (this[id] is AnalysisMesh)
                        _analysisMeshesCache = null;
                    else
                        _baseMeshesCache = null;
                }
                _engineIds.Add(this[id].EngineId, id);
                OnEngineIdChanged(id);
            }
        }

        /// <summary>
        /// During a run the detach is queued. Otherwise the engine id is unregistered, the mesh
        /// detached and marked with the sentinel; its dictionary entry is kept.
        /// </summary>
        public void RemoveFromBVH(Guid id, bool clearCache = true)
        {
            lock (_lock)
            {
                if (_currentTask != null)
                {
                    _pendingMeshActions[id] = new PendingMeshAction
                    {
                        Id = id,
                        Action = PendingActionType.RemoveFromBVH
                    };
                    return;
                }

                _engineIds.Remove(this[id].EngineId);
                DetachFromBvh(this[id]);
                if (clearCache)
                {
                    if (this[id] is AnalysisMesh)
                        _analysisMeshesCache = null;
                    else
                        _baseMeshesCache = null;
                }
                this[id].EngineId = uint.MaxValue;
            }
        }

        /// <summary>
        /// preservedInstanceId names the mesh's own instance id, which stays attached even when it
        /// fills this slot. Other ids are unregistered and released, and the slot is emptied.
        /// </summary>
        private void DetachTreeSeasonVariant(SeasonalTreeBvhState state, TreeSeason season, uint preservedInstanceId = uint.MaxValue)
        {
            uint engineId = SeasonEngineId(state, season);
            if (engineId == uint.MaxValue)
                return;

            if (engineId != preservedInstanceId)
            {
                _engineIds.Remove(engineId);
                ReleaseSeasonalTreeEngineId(engineId);
            }
            SeasonEngineId(state, season) = uint.MaxValue;
        }

        /// <summary>
        /// A slot that is filled and not dirty is reused and only has its mask set; shared entries
        /// keep mask 0. Otherwise the slot is rebuilt. Returns false, with the slot marked dirty,
        /// when the rebuild fails.
        /// </summary>
        private bool EnsureTreeSeasonVariantAttached(BaseMesh mesh, VegetationElement tree, SeasonalTreeBvhState state, TreeSeason season, bool visible)
        {
            uint engineId = SeasonEngineId(state, season);
            if (engineId != uint.MaxValue && !SeasonDirty(state, season))
            {
                if (!IsSharedVariantGas(engineId))
                    _optixManager.SetMeshVisibilityMask(engineId, visible ? GetOptixVisibilityMask(mesh) : (byte)0);
                return true;
            }

            DetachTreeSeasonVariant(state, season, mesh.EngineId);
            uint attachedEngineId = AttachTreeSeasonVariant(mesh, tree, season, visible);
            if (attachedEngineId == uint.MaxValue)
            {
                SeasonDirty(state, season) = true;
                return false;
            }

            SeasonEngineId(state, season) = attachedEngineId;
            SeasonDirty(state, season) = false;
            return true;
        }

        /// <summary>
        /// Returns false when the id is not a vegetation context mesh. Without season state the
        /// mesh is fully reattached. Otherwise the active season's variant is made the geometry
        /// source of the mesh's own instance, the other ids are hidden, and a real season change
        /// marks voxel geometry dirty. If the variant cannot be attached, the mesh is rebuilt
        /// instead.
        /// </summary>
        private bool TryApplyActiveTreeSeasonInBVHCore(Guid id, bool clearCache)
        {
            if (!_baseMeshes.TryGetValue(id, out BaseMesh mesh) || !TryGetSeasonalTree(mesh, out VegetationElement tree))
                return false;

            if (!_seasonalTreeBvh.TryGetValue(id, out SeasonalTreeBvhState state))
            {
                if (mesh.EngineId == uint.MaxValue)
                    return true;
                _engineIds.Remove(mesh.EngineId);
                DetachFromBvh(mesh);
                mesh.EngineId = AttachToBvh(mesh);
                if (mesh.EngineId != uint.MaxValue)
                {
                    _engineIds[mesh.EngineId] = id;
                    OnEngineIdChanged(id);
                }
                return true;
            }

            TreeSeason activeSeason = tree.ActiveSeason;
            TreeSeason inactiveSeason = OtherSeason(activeSeason);

            if (!EnsureTreeSeasonVariantAttached(mesh, tree, state, activeSeason, false))
            {
                RefreshAndReplaceInBVHCore(id, false, clearCache);
                return true;
            }

            uint activeEngineId = mesh.EngineId;
            uint previousActiveEngineId = SeasonEngineId(state, activeSeason);
            uint inactiveEngineId = SeasonEngineId(state, inactiveSeason);
            if (activeEngineId == uint.MaxValue)
                return true;

            _optixManager.SetMeshVisibilityMask(activeEngineId, GetOptixVisibilityMask(mesh));
            _optixManager.SetMeshGasSource(activeEngineId, previousActiveEngineId);
            if (previousActiveEngineId != activeEngineId)
                _optixManager.SetMeshVisibilityMask(previousActiveEngineId, 0);
            if (inactiveEngineId != uint.MaxValue && inactiveEngineId != activeEngineId)
                _optixManager.SetMeshVisibilityMask(inactiveEngineId, 0);
            if (state.UsesSharedVariantGas &&
                tree.TryGetBvhInstanceSource(activeSeason, out _, out Transform placementToWorld))
            {
                state.PlacementToWorld = placementToWorld;
                _optixManager.SetMeshTransform(
                    activeEngineId,
                    ToPrototypeSlotTransform3x4(mesh, placementToWorld));
            }
            if (state.ActiveSeason != activeSeason)
                mesh.VoxelizationGeometryDirty = true;
            state.ActiveSeason = activeSeason;
            if (clearCache)
                _baseMeshesCache = null;
            return true;
        }

        /// <summary>
        /// When the core already matches the season, or the mesh has no render transform, one
        /// refresh is enough. Otherwise the mesh is refreshed untransformed for the new season.
        /// Dynamic meshes then get their transform back and are refreshed a second time.
        /// </summary>
        private static void RefreshSeasonalTreeMesh(BaseMesh mesh, SeasonalTreeBvhState state, TreeSeason activeSeason)
        {
            if (state.CoreSeason == activeSeason || mesh.Xform == Transform.Unset)
            {
                mesh.Refresh();
                state.CoreSeason = activeSeason;
                return;
            }

            Transform renderTransform = mesh.Xform;
            mesh.Xform = Transform.Unset;
            mesh.Refresh();
            state.CoreSeason = activeSeason;
            if (!mesh.IsDynamic)
                return;

            mesh.Xform = renderTransform;
            mesh.Refresh();
        }

        /// <summary>
        /// Rebuilds the geometry slot for the tree's current season while the mesh keeps its own
        /// instance id. The new slot becomes the instance's geometry source, the previous slot id
        /// is released, and the other season's variant is released and marked dirty so it is
        /// rebuilt when needed. Returns false for meshes that are not seasonal or not attached.
        /// </summary>
        private bool TryRefreshSeasonalTreeInBVHCore(Guid id, bool clearCache)
        {
            if (!_baseMeshes.TryGetValue(id, out BaseMesh mesh) || !TryGetSeasonalTree(mesh, out VegetationElement tree))
                return false;
            if (!_seasonalTreeBvh.TryGetValue(id, out SeasonalTreeBvhState state) || mesh.EngineId == uint.MaxValue)
                return false;

            TreeSeason previousActiveSeason = tree.ActiveSeason;
            TreeSeason nextActiveSeason = OtherSeason(previousActiveSeason);
            uint previousActiveEngineId = mesh.EngineId;
            uint oldActiveSlotEngineId = SeasonEngineId(state, previousActiveSeason);
            bool replacementUsesSharedVariant = false;
            uint engineId = uint.MaxValue;

            // A tree that can no longer borrow a shared prototype falls back to a unique mesh and
            // loses its placement transform.
            if (state.UsesSharedVariantGas)
            {
                if (tree.TryGetBvhInstanceSource(previousActiveSeason, out Mesh prototype, out Transform placementToWorld))
                {
                    engineId = AcquireSharedVariantGas(prototype);
                    replacementUsesSharedVariant = engineId != uint.MaxValue;
                    if (replacementUsesSharedVariant)
                    {
                        state.PlacementToWorld = placementToWorld;
                        _optixManager.SetMeshTransform(
                            previousActiveEngineId,
                            ToPrototypeSlotTransform3x4(mesh, placementToWorld));
                    }
                }

                if (!replacementUsesSharedVariant)
                {
                    state.UsesSharedVariantGas = false;
                    state.PlacementToWorld = Transform.Unset;
                }
            }

            if (engineId == uint.MaxValue)
            {
                RefreshSeasonalTreeMesh(mesh, state, previousActiveSeason);
                engineId = AttachTreeCoreMesh(mesh, mesh.CoreMesh, false);
                if (engineId != uint.MaxValue)
                    ApplyOptixTransform(mesh, previousActiveEngineId);
            }
            // When no engine entry could be built, the slot is marked dirty and true is returned,
            // so the caller does not also run a full rebuild.
            if (engineId == uint.MaxValue)
            {
                SeasonDirty(state, previousActiveSeason) = true;
                return true;
            }

            _optixManager.SetMeshVisibilityMask(previousActiveEngineId, GetOptixVisibilityMask(mesh));
            _optixManager.SetMeshGasSource(previousActiveEngineId, engineId);
            _optixManager.SetMeshVisibilityMask(engineId, 0);
            if (oldActiveSlotEngineId != uint.MaxValue && oldActiveSlotEngineId != previousActiveEngineId)
            {
                _engineIds.Remove(oldActiveSlotEngineId);
                ReleaseSeasonalTreeEngineId(oldActiveSlotEngineId);
            }
            SeasonEngineId(state, previousActiveSeason) = engineId;
            SeasonDirty(state, previousActiveSeason) = false;
            state.ActiveSeason = previousActiveSeason;
            DetachTreeSeasonVariant(state, nextActiveSeason, previousActiveEngineId);
            SeasonDirty(state, nextActiveSeason) = true;
            if (clearCache)
                _baseMeshesCache = null;
            return true;
        }

        /// <summary>
        /// Current means the active season was the last one applied, its slot is filled and not
        /// dirty, and the mesh is attached. A tree without season state is never current.
        /// </summary>
        private bool IsBaseTreeSeasonCurrent(Guid id, BaseMesh mesh, VegetationElement tree)
        {
            if (!_seasonalTreeBvh.TryGetValue(id, out SeasonalTreeBvhState state))
                return false;

            TreeSeason activeSeason = tree.ActiveSeason;
            uint previousActiveEngineId = SeasonEngineId(state, activeSeason);
            return state.ActiveSeason == activeSeason &&
                previousActiveEngineId != uint.MaxValue &&
                !SeasonDirty(state, activeSeason) &&
                mesh.EngineId != uint.MaxValue;
        }

        /// <summary>
        /// For vegetation analysis meshes, swaps the instance stored in _analysisMeshes for the one
        /// built for the tree's current season, building it when missing. The previous instance is
        /// hidden and unregistered but stays attached in the cache. Transform state is copied to
        /// the new instance. Returns false when no season mesh can be produced.
        /// </summary>
        private bool TryApplyActiveAnalysisTreeSeasonInBVHCore(Guid id)
        {
            if (!_analysisMeshes.TryGetValue(id, out AnalysisMesh activeMesh) || !TryGetTree(activeMesh, out VegetationElement tree))
                return false;

            TreeSeason activeSeason = tree.ActiveSeason;
            if (activeMesh.SourceTreeSeason.HasValue &&
                activeMesh.SourceTreeSeason.Value == activeSeason &&
                activeMesh.EngineId != uint.MaxValue)
            {
                // Register the active mesh only; the inactive season cache is not built here.
                TryCreateSeasonalAnalysisTreeCache(activeMesh, false);
                _optixManager.SetMeshVisibilityMask(activeMesh.EngineId, GetOptixVisibilityMask(activeMesh));
                return true;
            }

            if (!_seasonalAnalysisTreeBvh.TryGetValue(id, out SeasonalAnalysisTreeState state))
            {
                TryCreateSeasonalAnalysisTreeCache(activeMesh, false);
                _seasonalAnalysisTreeBvh.TryGetValue(id, out state);
            }
            if (state == null)
                return false;

            AnalysisMesh replacement = SeasonAnalysisMesh(state, activeSeason);
            if (replacement == null || replacement.EngineId == uint.MaxValue)
            {
                bool shouldTime = SunlightProfiling.Enabled;
                long start = shouldTime ? Stopwatch.GetTimestamp() : 0;
                replacement = CreateAnalysisTreeSeasonMesh(activeMesh, tree, activeSeason);
                if (replacement == null)
                    return false;

                try
                {
                    AttachAnalysisMeshToBvh(replacement, false);
                    SeasonAnalysisMesh(state, activeSeason) = replacement;
                    if (shouldTime)
                    {
                        SunlightProfiling.MarkElapsed(
                            "analysis_tree_season_cache_build_missing",
                            start,
                            $"id={id};season={activeSeason};bitmap={replacement.BitmapWidth}x{replacement.BitmapHeight};valid={replacement.ValidPointCount}");
                    }
                }
                catch
                {
                    ReleaseAnalysisMeshResources(replacement, true);
                    throw;
                }
            }

            if (ReferenceEquals(activeMesh, replacement))
                return true;

            replacement.IsDynamic = activeMesh.IsDynamic;
            replacement.DynamicXform = activeMesh.DynamicXform;
            replacement.LiveAnalysisXform = activeMesh.LiveAnalysisXform;
            replacement.AppliedLiveAnalysisXform = activeMesh.AppliedLiveAnalysisXform;
            ApplyOptixTransform(replacement, replacement.EngineId);

            uint hiddenEngineId = activeMesh.EngineId;
            if (hiddenEngineId != uint.MaxValue)
            {
                _engineIds.Remove(hiddenEngineId);
                _optixManager.SetMeshVisibilityMask(hiddenEngineId, 0);
            }

            _optixManager.SetMeshVisibilityMask(replacement.EngineId, GetOptixVisibilityMask(replacement));
            _engineIds[replacement.EngineId] = id;
            _analysisMeshes[id] = replacement;
            _analysisMeshesCache = null;
            OnEngineIdChanged(id);
            return true;
        }

        /// <summary>
        /// Checks every attached vegetation mesh against its tree's current season and updates
        /// those that differ. Where a switch is not possible the mesh is rebuilt. Returns null when
        /// nothing changed, otherwise event data listing the changed ids and kinds.
        /// </summary>
        protected ObjectManagementEventArgs EnsureActiveTreeSeasonsCurrent(
            bool deferAnalysisMeshDisplayUpdate,
            bool clearCache = false)
        {
            lock (_lock)
            {
                bool baseMeshChanged = false;
                bool analysisMeshChanged = false;
                List<Guid> changedIds = null;

                foreach (KeyValuePair<Guid, BaseMesh> item in _baseMeshes)
                {
                    Guid id = item.Key;
                    BaseMesh mesh = item.Value;
                    if (mesh.EngineId == uint.MaxValue || !TryGetSeasonalTree(mesh, out VegetationElement tree))
                        continue;

                    if (!IsBaseTreeSeasonCurrent(id, mesh, tree))
                    {
                        if (!TryApplyActiveTreeSeasonInBVHCore(id, clearCache))
                            RefreshAndReplaceInBVHCore(id, false, clearCache);
                        baseMeshChanged = true;
                        (changedIds ??= new List<Guid>()).Add(id);
                    }
                }

                foreach (KeyValuePair<Guid, AnalysisMesh> item in _analysisMeshes)
                {
                    Guid id = item.Key;
                    AnalysisMesh mesh = item.Value;
                    if (mesh.EngineId == uint.MaxValue || !TryGetTree(mesh, out VegetationElement tree))
                        continue;
                    if (mesh.SourceTreeSeason.HasValue &&
                        mesh.SourceTreeSeason.Value == tree.ActiveSeason)
                    {
                        continue;
                    }

                    if (!TryApplyActiveAnalysisTreeSeasonInBVHCore(id))
                        RefreshAndReplaceInBVHCore(id, deferAnalysisMeshDisplayUpdate, clearCache);
                    analysisMeshChanged = true;
                    (changedIds ??= new List<Guid>()).Add(id);
                }

                if (!baseMeshChanged && !analysisMeshChanged)
                    return null;

                return new ObjectManagementEventArgs
                {
                    BaseMeshChanged = baseMeshChanged,
                    AnalysisMeshChanged = analysisMeshChanged,
                    ChangedObjectIds = changedIds?.ToArray() ?? Array.Empty<Guid>()
                };
            }
        }

        /// <summary>
        /// Tries the context-mesh switch, then the analysis-mesh switch, and falls back to a full
        /// rebuild. During a run the request is queued with its clearCache flag.
        /// </summary>
        public void ApplyActiveTreeSeasonInBVH(Guid id, bool clearCache = true)
        {
            lock (_lock)
            {
                if (!ContainsKey(id))
                    return;

                if (_currentTask != null)
                {
                    _pendingMeshActions[id] = new PendingMeshAction
                    {
                        Id = id,
                        Action = PendingActionType.ApplyActiveTreeSeasonInBVH,
                        ClearCache = clearCache
                    };
                    return;
                }

                if (!TryApplyActiveTreeSeasonInBVHCore(id, clearCache) &&
                    !TryApplyActiveAnalysisTreeSeasonInBVHCore(id))
                    RefreshAndReplaceInBVHCore(id, false, clearCache);
            }
        }

        public void ReplaceInBVH(Guid id, bool clearCache = true)
        {
            lock (_lock)
            {
                if (_currentTask != null)
                {
                    _pendingMeshActions[id] = new PendingMeshAction
                    {
                        Id = id,
                        Action = PendingActionType.ReplaceInBVH
                    };
                    return;
                }

                ReplaceInBVHCore(id, clearCache);
            }
        }

        // Caller must already hold _lock.
        private void ReplaceInBVHCore(
            Guid id,
            bool clearCache,
            bool cacheInactiveAnalysisTreeSeason = true)
        {
            // Only meshes registered in _engineIds are reattached. An unattached mesh stays
            // unattached, and its cache is not cleared.
            if (!ContainsKey(id))
                return;

            BaseMesh mesh = this[id];
            if (!_engineIds.Remove(mesh.EngineId))
                return;
            DetachFromBvh(mesh);
            mesh.EngineId = AttachToBvh(mesh, cacheInactiveAnalysisTreeSeason);
            if (clearCache)
            {
                if (mesh is AnalysisMesh)
                    _analysisMeshesCache = null;
                else
                    _baseMeshesCache = null;
            }
            _engineIds.Add(mesh.EngineId, id);
            OnEngineIdChanged(id);
        }

        /// <summary>
        /// During a run the rebuild is queued along with both flags. Otherwise it runs now, and a
        /// grid that is too dense is reported rather than thrown.
        /// </summary>
        public void RefreshAndReplaceInBVH(
            Guid id,
            bool deferAnalysisMeshDisplayUpdate = false,
            bool clearCache = true)
        {
            lock (_lock)
            {
                if (!ContainsKey(id))
                    return;

                if (_currentTask != null)
                {
                    _pendingMeshActions[id] = new PendingMeshAction
                    {
                        Id = id,
                        Action = PendingActionType.RefreshAndReplaceInBVH,
                        DeferAnalysisMeshDisplayUpdate = deferAnalysisMeshDisplayUpdate,
                        ClearCache = clearCache
                    };
                    return;
                }

                TryRefreshAndReplaceInBVHCore(id, deferAnalysisMeshDisplayUpdate, clearCache);
            }
        }

        /// <summary>
        /// Unlike RefreshAndReplaceInBVH, this never queues. It returns false when a run or a
        /// pending-action replay is active, when the id is not managed, or when the rebuild failed.
        /// </summary>
        public bool TryRefreshAndReplaceInBVHNow(
            Guid id,
            bool deferAnalysisMeshDisplayUpdate = false,
            bool clearCache = true)
        {
            lock (_lock)
            {
                if (!ContainsKey(id))
                    return false;

                if (_currentTask != null || _isApplyingPendingActions)
                    return false;

                return TryRefreshAndReplaceInBVHCore(
                    id,
                    deferAnalysisMeshDisplayUpdate,
                    clearCache);
            }
        }

        /// <summary>
        /// A too-dense grid marks the mesh as having pending changes and reports it, returning
        /// false. The exception is rethrown only if the mesh disappeared meanwhile.
        /// </summary>
        private bool TryRefreshAndReplaceInBVHCore(Guid id, bool deferAnalysisMeshDisplayUpdate, bool clearCache)
        {
            try
            {
                RefreshAndReplaceInBVHCore(id, deferAnalysisMeshDisplayUpdate, clearCache);
                return true;
            }
            catch (AnalysisGridTooDenseException ex)
            {
                if (ContainsKey(id))
                {
                    BaseMesh mesh = this[id];
                    mesh.HasPendingChanges = true;
                    HandleMeshRegistrationFailure(mesh, ex);
                    return false;
                }
                throw;
            }
        }

        // Caller must already hold _lock.
        private void RefreshAndReplaceInBVHCore(
            Guid id,
            bool deferAnalysisMeshDisplayUpdate,
            bool clearCache)
        {
            // Live transforms are dropped because the refreshed geometry replaces them. The
            // seasonal fast path is skipped when the display update is deferred. Otherwise the
            // mesh is refreshed and reattached without building an inactive season cache.
            if (!ContainsKey(id))
                return;

            BaseMesh mesh = this[id];
            RetirePendingLiveDynamicTransform(id);

            if (deferAnalysisMeshDisplayUpdate && mesh is AnalysisMesh analysisMesh)
                analysisMesh.DeferNextGeometryDisplayUpdate();

            if (!deferAnalysisMeshDisplayUpdate && TryRefreshSeasonalTreeInBVHCore(id, clearCache))
            {
                if (mesh.Xform != Transform.Unset)
                    mesh.Refresh();
                mesh.VoxelizationGeometryDirty = true;
                return;
            }

            mesh.Refresh();
            ReplaceInBVHCore(id, clearCache, false);
        }

        /// <summary>
        /// Resolves an engine id from a ray hit back to the object. Hidden season instances are not
        /// registered and do not resolve.
        /// </summary>
        public bool TryGetObjectId(uint engineId, out Guid objectId)
        {
            return _engineIds.TryGetValue(engineId, out objectId);
        }

        /// <summary>
        /// Succeeds only when the engine id belongs to an analysis mesh. Context meshes yield
        /// false.
        /// </summary>
        public bool TryGetAnalysisEngineMesh(uint engineId, out AnalysisMesh mesh)
        {
            if (_engineIds.TryGetValue(engineId, out Guid id) &&
                _analysisMeshes.TryGetValue(id, out mesh))
                return mesh != null;

            mesh = null;
            return false;
        }

        protected virtual void WriteSpecificState(BinaryArchiveWriter archive)
        {
        }

        protected virtual void ReadSpecificState(BinaryArchiveReader archive)
        {
        }

        protected virtual void InitSpecificState()
        {
        }

        /// <summary>
        /// Filters the analysis-mesh id list written during serialization. Override to
        /// exclude meshes that must not be persisted.
        /// </summary>
        protected virtual bool ShouldWriteAnalysisMeshId(Guid id) => true;

        /// <summary>
        /// Sorting by name gives Write a stable order. Read looks properties up by name anyway.
        /// </summary>
        private List<PropertyInfo> GetSerializableProperties()
        {
            return GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(p => p.GetCustomAttribute<PersistableAttribute>() != null)
                .OrderBy(p => p.Name)
                .ToList();
        }

        /// <summary>
        /// Layout: spacing in model units, context ids, filtered analysis ids, module state,
        /// property count, then name and JSON value pairs. Read consumes the same sequence.
        /// </summary>
        public void Write(BinaryArchiveWriter archive)
        {
            archive.WriteDouble(_gridSpacing);
            archive.WriteGuidArray(_baseMeshes.Keys);
            archive.WriteGuidArray(_analysisMeshes.Keys.Where(ShouldWriteAnalysisMeshId));
            WriteSpecificState(archive);
            var serializableProperties = GetSerializableProperties();
            archive.WriteInt(serializableProperties.Count);
            foreach (var property in serializableProperties)
            {
                archive.WriteString(property.Name);
                var propertyValue = property.GetValue(this);
                archive.WriteJson(propertyValue);
            }
        }

        /// <summary>
        /// A missing or non-positive spacing resets to the default. Ids are parked in ReadIds for
        /// later resolution. Properties are matched by name, and bindings are updated in place. The
        /// first failing property stops the loop, so any properties after it keep their current
        /// values. Spacing is then re-derived from the restored Resolution binding.
        /// </summary>
        public void Read(BinaryArchiveReader archive)
        {
            _gridSpacing = (float)archive.ReadDouble();
            _needsUnitConversion = false;

            // Handle missing or invalid spacing value - reset to default
            if (_gridSpacing <= 0)
            {
                ApplySpacingChange(_defaultGridSpacing);
            }

            ReadIds = new()
            {
                { typeof(BaseMesh), archive.ReadGuidArray() },
                { typeof(AnalysisMesh), archive.ReadGuidArray() }
            };
            ReadIdsCount = ReadIds.Values.Sum(a => a.Length);
            ReadSpecificState(archive);

            // Dispose old event handlers before overwriting properties.
            DisposeEventHandlers();

            int propertyCount = archive.ReadInt();
            for (int i = 0; i < propertyCount; i++)
            {
                try
                {
                    string propertyName = archive.ReadString();
                    PropertyInfo property = GetType().GetProperty(propertyName,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                    if (property != null && property.CanWrite && property.GetCustomAttribute<PersistableAttribute>() != null)
                    {
                        // ReadJson is generic, so it is closed over each property's type at
                        // runtime through reflection.
                        var method = typeof(BinaryArchiveExtensions).GetMethod("ReadJson")!.MakeGenericMethod(property.PropertyType);
                        object value = method!.Invoke(null, new object[] { archive });

                        // Update existing bindings in place so that references to them stay valid.
                        object oldValue = property.GetValue(this);
                        if (oldValue is BooleanBinding oldBool && value is BooleanBinding newBool)
                            oldBool.Active = newBool.Active;
                        else if (oldValue is NumericalBinding oldNum && value is NumericalBinding newNum)
                            oldNum.ReadAllValuesFromBinding(newNum);
                        else if (oldValue is ColorBinding oldCol && value is ColorBinding newCol)
                            oldCol.ReadAllValuesFromBinding(newCol);
                        else if (oldValue is GradientBinding oldGrad && value is GradientBinding newGrad)
                            oldGrad.ReadAllValuesFromBinding(newGrad);
                        else
                            property.SetValue(this, value);
                    }
                    else
                    {
                        archive.ReadString(); // just read off the value to keep the reader aligned
                    }
                }
                catch
                {
                    break;
                }
            }

            ApplySpacingFromPersistedResolution();

            // Re-subscribe event handlers on restored binding objects.
            InitializeEventHandlers();
        }

        /// <summary>
        /// Does nothing for modules without a NumericalBinding named Resolution. A rejected value
        /// goes to OnSpacingChangeRejected and the archived spacing stays.
        /// </summary>
        private void ApplySpacingFromPersistedResolution()
        {
            if (!TryGetPresetProperty("Resolution", out PropertyInfo resolutionProperty) ||
                resolutionProperty.GetValue(this) is not NumericalBinding resolution)
            {
                return;
            }

            TryApplySpacingChange((float)resolution.CurrentValue);
        }

        /// <summary>
        /// Run after the meshes named in ReadIds are registered. It clears them, refreshes counts
        /// and module state, and then either shows the conduit and starts a run or hides it,
        /// depending on Enabled and panel visibility.
        /// </summary>
        public void InitializeReadData()
        {
            ReadIds = null;
            ReadIdsCount = 0;

            UpdateObjectCounts();

            InitSpecificState();

            SyrarixData.AnalysisManagerCollection.UpdateActiveCollection(this);
            if (Enabled && SyrarixData.IsSyrarixPanelVisible)
            {
                if (AnalysisConduit != null)
                    AnalysisConduit.Enabled = true;
                TriggerAnalysis(new ObjectManagementEventArgs());
            }
            else
            {
                DisableAnalysisConduitForHiddenPanel();
            }
        }

        /// <summary>
        /// Modules subscribe here to their binding objects. Read and LoadPreset call it again after
        /// replacing or updating those objects.
        /// </summary>
        protected virtual void InitializeEventHandlers()
        {

        }

        protected virtual void DisposeEventHandlers()
        {

        }

        /// <summary>
        /// Operation kinds that can be queued while a run is in flight. ApplyPendingActions maps
        /// each one back to the matching immediate method.
        /// </summary>
        private enum PendingActionType
        {
            AddMesh,
            RemoveMesh,
            AddToBVH,
            RemoveFromBVH,
            ReplaceInBVH,
            RefreshAndReplaceInBVH,
            GeneratedMeshChanged,
            ApplyActiveTreeSeasonInBVH
        }

        /// <summary>
        /// One queued operation. Mesh is set only for additions and GeneratedCoreMesh only for
        /// generated-mesh changes. The two flags carry the options of the call they were queued
        /// from.
        /// </summary>
        private struct PendingMeshAction
        {
            public Guid Id;
            public BaseMesh Mesh;
            public PendingActionType Action;
            public bool DeferAnalysisMeshDisplayUpdate;
            public bool ClearCache;
            public Core.Geometry.CoreMesh GeneratedCoreMesh;
        }
    }
}
