/*
 * Runs an interactive brush session that edits one terrain's Sculpt modifier inside Rhino.
 * StartSculpt checks the terrain and modifier, evaluates the stack up to the modifier, subscribes
 * to document events and starts a 16 ms UI timer. PrepareSession then builds an edit session and
 * preview buffers on a background task and installs them on the UI thread only if the epoch, the
 * context and the modifier revision are unchanged. Mouse callbacks drive Pick and the stroke
 * methods, which push dabs into the session. Timer ticks run RefreshPreview, which passes the
 * session state through the rest of the stack for display. StopSculpt unsubscribes and disposes
 * everything.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using syrarix.Core.Geometry;
using syrarix.Core.ModifierStack;
using syrarix.Core.ModifierStack.Geometry;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.SceneGeneration;
using syrarix.Services;
using syrarix.UI;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Point = System.Drawing.Point;
using Timer = System.Windows.Forms.Timer;

namespace syrarix;

/// <summary>Interactive mouse tool for a discrete <see cref="SculptModifier"/>.</summary>
internal sealed class TerrainSculptTool : ISculptTool
{
    public SculptBrushSettings Brush { get; } = new();
    public string Status { get; private set; } = "Ready to sculpt";
    public event EventHandler? Changed;
    /// <summary>Display topology feeding the draw conduit.</summary>
    internal SculptPreviewBuffers? Preview { get; private set; }
    /// <summary>Preview returned by the terrain stack after the Sculpt.</summary>
    internal SculptPreviewBuffers? DisplayPreview => _finalPreview ?? Preview;
    /// <summary>Mesh state paired with <see cref="DisplayPreview"/>.</summary>
    internal MeshDataState? DisplayState => _finalState;
    internal double LastStackPreviewMilliseconds { get; private set; }
    internal Guid TerrainId => _terrain?.ElementId ?? Guid.Empty;
    /// <summary>
    /// Gates picking, raycasting and every stroke method: a session must be installed and no stack
    /// re-evaluation may be pending.
    /// </summary>
    internal bool Ready => _session is not null && !_pipelineDirty;
    internal bool StrokeActive { get; private set; }
    /// <summary>Display-space surface hit produced by ordinary cursor movement.</summary>
    internal SculptHit? Hover { get; private set; }
    /// <summary>Surface hit under the last cursor position, used to display the brush.</summary>
    internal SculptHit? BrushCursor { get; private set; }
    internal Guid ViewportId { get; private set; }
    /// <summary>
    /// Converts brush sizes given in metres to model units; a millimetre model gives 1000, so a 2 m
    /// radius becomes 2000 units.
    /// </summary>
    internal double UnitsPerMeter { get; private set; } = 1;
    internal double LastDabMilliseconds { get; private set; }
    internal double LastPickMilliseconds { get; private set; }
    internal double LastCommitMilliseconds { get; private set; }
    internal double PreparationMilliseconds { get; private set; }
    public object? ActiveModifier => _modifier;
    private TerrainElement? _terrain;
    private MeshDataState? _input;
    /// <summary>
    /// The terrain's LastInput object that _input was evaluated from; a different reference means
    /// the source changed and the input must be re-evaluated.
    /// </summary>
    private object? _source;
    private SculptModifier? _modifier;
    private SculptEditSession? _session;
    private SculptStrokeSampler? _sampler;
    /// <summary>
    /// Plane mode measures from the point and normal captured at stroke start; Grab drags from
    /// _lastDab, which is valid only while _hasLastDab is set.
    /// </summary>
    private SculptPoint _planePoint, _planeNormal, _lastDab;
    private bool _hasLastDab, _committing, _redraw, _pipelineDirty, _displayDirty;
    /// <summary>
    /// Modifier Revision that the current session reflects; any other value means the strokes
    /// changed outside this session and it must be rebuilt.
    /// </summary>
    private long _sessionRevision;
    private SculptPreviewBuffers? _finalPreview;
    private TerrainBVH? _finalPicker;
    private MeshDataState? _finalState;
    /// <summary>
    /// Bumped by each PrepareSession and StopSculpt so a background preparation that finishes late
    /// can tell it is stale.
    /// </summary>
    private long _epoch;
    private uint _document;
    private RhinoView? _view;
    private readonly Timer _timer;
    private readonly SculptMouseCallback _mouse;
    private readonly SculptBrushConduit _cursor;

    internal TerrainSculptTool()
    {
        _mouse = new(this);
        _cursor = new(this);
        // About sixty ticks per second, all on the UI thread, so ticks never overlap the mouse or
        // event handlers.
        _timer = new() { Interval = 16 };
        _timer.Tick += (_, _) => {
            if (!ValidContext())
            {
                StopSculpt();
                return;
            }
            RefreshPreview();
            // A stroke still active after the left button is released is committed here, so a
            // release the mouse callback did not turn into EndStroke still ends the stroke.
            if (StrokeActive && !SculptMouseCallback.LeftDown)
                EndStroke();
            // Handlers only set _redraw, so any number of changes within one tick cost a single
            // viewport redraw.
            if (_redraw)
            {
                _redraw = false;
                _view?.Redraw();
            }
        };
        // Brush edits made in the panel mark a redraw so the cursor shows the new radius,
        // strength, falloff or mode on the next tick.
        foreach (var binding in new[] { Brush.Radius, Brush.Strength, Brush.Falloff, Brush.Mode })
            binding.PropertyChanged += (_, _) => _redraw = true;
    }

    public void StartSculpt(Guid terrainId, object modifier)
    {
        // Ends any earlier session first, so its subscriptions, timer and buffers are released
        // before new state is assigned.
        StopSculpt();
        var doc = RhinoDoc.ActiveDoc;
        var terrain = SyrarixData.SceneElementManager?.GetElement<TerrainElement>(terrainId);
        if (doc is null || terrain is null || modifier is not SculptModifier sculpt
         || !sculpt.IsEnabled || !terrain.Stack.Contains(sculpt))
        {
            SetStatus("Select an enabled Sculpt modifier.");
            return;
        }
        if (SyrarixData.InitializedAnalysisManagerCollection?.IsActiveAnalysisMesh(terrainId) == true)
        {
            SetStatus("Turn off the active analysis display before sculpting.");
            return;
        }
        try
        {
            // Evaluates the stack ahead of the sculpt from the terrain's last input; a result that
            // is not a mesh state aborts before any subscription is made.
            _input = terrain.Stack.ExecuteBefore(sculpt, terrain.LastInput) as MeshDataState;
            if (_input is null)
            {
                SetStatus("Sculpt requires a terrain mesh.");
                return;
            }
            _terrain = terrain;
            _modifier = sculpt;
            _source = terrain.LastInput;
            _document = doc.RuntimeSerialNumber;
            UnitsPerMeter = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            _view = doc.Views.ActiveView;
            terrain.Stack.PipelineChanged += OnPipelineChanged;
            RhinoApp.EscapeKeyPressed += OnEscape;
            Command.BeginCommand += OnBeginCommand;
            SyrarixData.SceneElementManager!.RegistryChanged += OnRegistryChanged;
            // ValidContext requires a visible terrain, so a hidden one is shown here; otherwise
            // the first timer tick would stop the session.
            if (!terrain.Definition.IsVisible)
                SyrarixData.SceneElementManager.SetTerrainVisibility(terrainId, true);
            SetStatus("Preparing brush…");
            // The timer runs while preparation is in flight; RefreshPreview does no display work
            // until Ready becomes true.
            _timer.Start();
            PrepareSession();
        }
        catch (Exception ex)
        {
            // Any failure while wiring up is undone by StopSculpt, which removes subscriptions
            // already added.
            StopSculpt();
            SetStatus(ex.Message);
        }
    }

    private void PrepareSession()
    {
        var input = _input!;
        var sculpt = _modifier!;
        // Epoch and revision are captured now and compared in the continuation to reject results
        // that a later call or a modifier edit has made stale.
        var epoch = ++_epoch;
        var watch = Stopwatch.StartNew();
        var revision = sculpt.Revision;
        // The old session is dropped at once, but Preview stays on screen until the replacement is
        // installed, when it is disposed.
        _session?.Dispose();
        _session = null;
        StrokeActive = false;
        _sampler = null;
        // Render data for the input is built on the UI thread before the background task reads the
        // mesh.
        input.CoreMesh.EnsureRenderData();
        Task.Run(() =>
        {
            SculptEditSession? session = null;
            CoreMesh? display = null;
            try
            {
                // A faceless mesh faults the task, and the continuation reports the message and
                // stops the session.
                if (input.CoreMesh.TriangleCount == 0)
                    throw new InvalidOperationException("This terrain has no faces to sculpt.");
                session = sculpt.BeginSession(input);
                display = session.Snapshot();
                display.EnsureRenderData();
                var preview = new SculptPreviewBuffers(display, session.GetPositions(), session.GetNormals(),
                    null, Colors(input), ownsInitial: true);
                // Ownership of the snapshot has passed to the preview, so the local is cleared to
                // keep the catch block from disposing it.
                display = null;
                return (session, preview);
            }
            catch
            {
                display?.Dispose();
                session?.Dispose();
                throw;
            }
        }).ContinueWith(task => RhinoApp.InvokeOnUiThread((Action)(() =>
        {
            // Stale results are disposed rather than installed; a stale faulted task is ignored
            // without any status message.
            if (epoch != _epoch || !ValidContext() || revision != sculpt.Revision)
            {
                if (task.IsCompletedSuccessfully)
                {
                    task.Result.Item1.Dispose();
                    task.Result.Item2.Dispose();
                }
                return;
            }
            if (task.IsFaulted)
            {
                string message = task.Exception?.GetBaseException().Message ?? "The sculpt session could not be prepared.";
                StopSculpt();
                SetStatus($"Cannot start sculpt: {message}");
                return;
            }
            // The new session and buffers are installed before the old preview is disposed, so the
            // conduit never sees an empty Preview.
            var old = Preview;
            _session = task.Result.Item1;
            Preview = task.Result.Item2;
            PreparationMilliseconds = watch.Elapsed.TotalMilliseconds;
            _sessionRevision = revision;
            _displayDirty = true;
            old?.Dispose();
            // Input hooks and conduits are switched on only now, so no pick or stroke runs against
            // a missing session.
            _mouse.Enabled = true;
            _cursor.Enabled = true;
            SyrarixData.TerrainConduit.Enabled = true;
            RefreshPreview();
            SetStatus("Sculpting · Shift smooth · Ctrl reverse · Alt controls");
            _redraw = true;
            ShowBrushControls();
        })));
    }

    /// <summary>
    /// Supplies RGBA vertex colours only for land-cover states; every other state yields null.
    /// </summary>
    private static byte[]? Colors(MeshDataState input) =>
        input is LandCoverMeshState classified ? classified.BuildVertexColorsRgba() : null;
    /// <summary>
    /// Any failed check here makes the callers stop the whole session rather than continue on a
    /// changed document, terrain or modifier.
    /// </summary>
    private bool ValidContext() => _terrain is not null && _document == RhinoDoc.ActiveDoc?.RuntimeSerialNumber
        && SyrarixData.SceneElementManager?.GetElement<TerrainElement>(TerrainId) == _terrain
        && _terrain.Stack.Contains(_modifier!) && _modifier!.IsEnabled && _terrain.Definition.IsVisible;
    private void OnPipelineChanged(object? sender, EventArgs e)
    {
        if (!ValidContext())
            StopSculpt();
        else
        {
            // Commits and history restores made by this tool raise this event, and _committing
            // keeps them from forcing a rebuild.
            if (!_committing) _pipelineDirty = true;
            _redraw = true;
        }
    }
    private void OnRegistryChanged(object? sender, EventArgs e)
    {
        if (!ValidContext())
            StopSculpt();
        else if (_source != _terrain!.LastInput)
        {
            _pipelineDirty = true;
            _redraw = true;
        }
    }

    /// <summary>
    /// Runs in two phases: it re-evaluates the sculpt input when marked dirty, then rebuilds the
    /// final display from the current session state.
    /// </summary>
    internal void RefreshPreview()
    {
        if (_terrain is null || !ValidContext()) return;
        try
        {
            if (_pipelineDirty || _source != _terrain.LastInput)
            {
                _pipelineDirty = false;
                // An active stroke is committed before re-evaluation only while the session still
                // matches the modifier revision; otherwise its dabs are dropped with the session.
                if (StrokeActive && _sessionRevision == _modifier!.Revision) EndStroke();
                if (_terrain.Stack.ExecuteBefore(_modifier!, _terrain.LastInput) is not MeshDataState input)
                {
                    StopSculpt();
                    return;
                }
                _source = _terrain.LastInput;
                // A different data signature or revision means the session edits the wrong mesh,
                // so it is rebuilt; an equal signature only needs a display refresh.
                if (input.DataSignature != _input!.DataSignature || _sessionRevision != _modifier!.Revision)
                {
                    _input = input;
                    SetStatus("Updating sculpt input…");
                    PrepareSession();
                    return;
                }
                _displayDirty = true;
            }
            if (!Ready || !_displayDirty) return;
            _displayDirty = false;
            int index = _terrain.Stack.IndexOf(_modifier!);
            // When no enabled modifier precedes the sculpt, the final buffers are released and the
            // display falls back to the session preview.
            if (!_terrain.Stack.Take(index).Any(m => m.IsEnabled))
            {
                _finalPreview?.Dispose(); _finalPreview = null;
                _finalPicker?.Dispose(); _finalPicker = null;
                _finalState = null;
                LastStackPreviewMilliseconds = 0;
                return;
            }
            var watch = Stopwatch.StartNew();
            // With no uncommitted dabs the modifier's committed result is used; otherwise a
            // snapshot that includes the pending dabs is used.
            var state = _session!.PendingDabCount == 0
                ? (MeshDataState)_modifier!.Process(_input!)
                : _session.SnapshotState();
            var output = (MeshDataState)_terrain.Stack.ExecuteAfter(_modifier!, state);
            // If the stack hands back the same state object as before, the existing buffers and
            // picker are kept and nothing is copied.
            if (!ReferenceEquals(output, _finalState))
            {
                var mesh = output.CoreMesh;
                mesh.EnsureRenderData();
                // Three floats per vertex: a 10,000-vertex mesh gives two 30,000-float arrays for
                // positions and normals.
                var positions = new float[mesh.VertexCount * 3];
                var normals = new float[positions.Length];
                if (positions.Length > 0)
                {
                    System.Runtime.InteropServices.Marshal.Copy(mesh.VertexPointer, positions, 0, positions.Length);
                    System.Runtime.InteropServices.Marshal.Copy(mesh.NormalPointer, normals, 0, normals.Length);
                }
                // Picking runs against the final mesh, so the brush lands on the surface the user
                // sees rather than the pre-stack mesh.
                var picker = new TerrainBVH(mesh);
                // ownsInitial is false because the indices belong to the stack output mesh, which
                // _finalState keeps alive.
                var preview = new SculptPreviewBuffers(mesh, positions, normals, null, Colors(output), ownsInitial: false);
                // Old buffers are disposed only after the new ones are built, so an exception
                // leaves the previous display intact.
                _finalPreview?.Dispose();
                _finalPicker?.Dispose();
                _finalPreview = preview;
                _finalPicker = picker;
                _finalState = output;
            }
            LastStackPreviewMilliseconds = watch.Elapsed.TotalMilliseconds;
        }
        catch (Exception ex)
        {
            SetStatus($"Cannot update sculpt preview: {ex.Message}");
        }
    }
    private void OnBeginCommand(object? sender, CommandEventArgs e)
    {
        // Undo and Redo may run during a session so stroke history can be stepped; any other
        // command ends sculpting.
        if (!string.Equals(e.CommandEnglishName, "Undo", StringComparison.OrdinalIgnoreCase)
         && !string.Equals(e.CommandEnglishName, "Redo", StringComparison.OrdinalIgnoreCase))
            StopSculpt();
    }
    private void OnEscape(object? sender, EventArgs e)
    {
        // The first Escape cancels the current stroke; a second one, with no stroke active, ends
        // the session.
        if (StrokeActive) CancelStroke(); else StopSculpt();
    }
    private void SetStatus(string text) { Status = text; Changed?.Invoke(this, EventArgs.Empty); }
    internal void SetView(RhinoView view)
    {
        if (view is null) return;
        // Moving to another viewport mid-stroke commits the stroke before the tool retargets.
        if (_view is not null && view.ActiveViewport.Id != ViewportId && StrokeActive) EndStroke();
        _view = view;
        ViewportId = view.ActiveViewport.Id;
    }
    internal bool Pick(RhinoView view, Point point, out SculptHit hit)
    {
        hit = default;
        if (!Ready || !ValidContext()) return false;
        SetView(view);
        var ray = CameraRay(view.ActiveViewport, point);
        var watch = Stopwatch.StartNew();
        bool found = TryRaycast(P(ray.From), P(ray.Direction), out hit);
        LastPickMilliseconds = watch.Elapsed.TotalMilliseconds;
        Hover = found ? hit : null;
        if (found) BrushCursor = hit;
        else MoveBrushCursor(view, point);
        _redraw = true;
        return found;
    }
    internal void MoveBrushCursor(RhinoView view, Point point)
    {
        SetView(view);
        var ray = view.ActiveViewport.ClientToWorld(point);
        // The projection plane is tangent at the last cursor hit or, before any hit, the
        // viewport's construction plane.
        var ground = BrushCursor is SculptHit cursor
            ? new Plane(new Point3d(cursor.Point.X, cursor.Point.Y, cursor.Point.Z),
                new Vector3d(cursor.Normal.X, cursor.Normal.Y, cursor.Normal.Z))
            : view.ActiveViewport.GetConstructionPlane().Plane;
        if (!Intersection.LinePlane(ray, ground, out var parameter))
        {
            // A ray parallel to that plane falls back to a camera-facing plane through the same
            // origin, and the cursor stays put if that also fails.
            ground = new Plane(ground.Origin, view.ActiveViewport.CameraDirection);
            if (!Intersection.LinePlane(ray, ground, out parameter)) return;
        }
        BrushCursor = new SculptHit(P(ray.PointAt(parameter)), P(ground.Normal), parameter);
        _redraw = true;
    }
    internal bool TryRaycast(SculptPoint origin, SculptPoint direction, out SculptHit hit)
    {
        hit = default;
        if (!Ready) return false;
        // The final-mesh picker is preferred and the session's own raycast is used only when no
        // final picker exists.
        return _finalPicker?.TryRaycast(origin, direction, ref hit)
            ?? _session!.TryRaycast(origin, direction, out hit);
    }
    internal static Line CameraRay(RhinoViewport viewport, Point point)
    {
        var ray = viewport.ClientToWorld(point);
        // ClientToWorld may return the ray pointing toward the camera, so it is flipped to run
        // along the view direction.
        if (ray.Direction * viewport.CameraDirection < 0) ray.Flip();
        return ray;
    }
    internal void BeginStroke(SculptHit hit, bool shift, bool control)
    {
        if (!Ready || !ValidContext()) return;
        StrokeActive = true;
        _hasLastDab = false;
        _planePoint = hit.Point;
        _planeNormal = hit.Normal;
        // Dab spacing is 10% of the radius in model units, with a floor of 0.01 m: a 2 m radius in
        // a metre model spaces dabs 0.2 apart, while 0.05 m gives 0.005 and is raised to 0.01.
        _sampler = new(Math.Max(0.01 * UnitsPerMeter, Brush.Radius.CurrentValue * UnitsPerMeter * 0.1));
        ContinueStroke(hit, shift, control);
    }
    internal void ContinueStroke(SculptHit hit, bool shift, bool control)
    {
        if (!StrokeActive || !Ready) return;
        var watch = Stopwatch.StartNew();
        var mode = shift ? SculptBrushMode.Smooth : (SculptBrushMode)Brush.Mode.CurrentValue;
        double radius = Brush.Radius.CurrentValue * UnitsPerMeter;
        double strength = Brush.Strength.CurrentValue;
        // Zero strength only moves the cursor, so no dabs are sampled or queued.
        if (strength == 0)
        {
            BrushCursor = Hover = hit;
            _redraw = true;
            return;
        }
        var normal = mode == SculptBrushMode.Plane ? _planeNormal : hit.Normal;
        // Plane mode holds the stroke-start normal and passes the signed distance from the hit to
        // the start plane; starting at z = 5 and hitting z = 3 with normal +Z gives 2.
        double reference = mode == SculptBrushMode.Plane
            ? Dot(_planePoint - hit.Point, normal) : 0;
        var raw = new SculptDab(
            hit.Point, normal, radius,
            // Depth mode uses Strength as a persistent target height/depth. Its host surface remains authored.
            mode == SculptBrushMode.Depth ? strength : radius * strength * 0.1,
            mode,
            preserveBoundary: Brush.PreserveBoundary.Active,
            falloff: Brush.Falloff.CurrentValue,
            planeReference: reference);
        // Ctrl flips RemoveMaterial, so Ctrl while removing adds again; only Volume and
        // TerrainDetail dabs change sign.
        if ((control ^ Brush.RemoveMaterial.Active) && (mode == SculptBrushMode.Volume || mode == SculptBrushMode.TerrainDetail))
            raw.Strength = -raw.Strength;
        try
        {
            // The sampler may emit no dab or several for one move, spaced along the path from the
            // previous sample.
            foreach (var dab in _sampler!.Add(raw))
            {
                var applied = dab;
                // Grab centres each dab on the previous one and drags it to the new position; the
                // first dab of a stroke has no drag.
                if (applied.Mode == SculptBrushMode.Grab)
                {
                    applied.Centre = _hasLastDab ? _lastDab : applied.Centre;
                    applied.Drag = _hasLastDab ? (dab.Centre - _lastDab) : default;
                }
                _session!.Apply(applied);
                // Only the changed vertices are queued to the session preview, so the full stack
                // does not have to run for each dab.
                Preview!.Queue(_session.GetPreviewUpdates());
                _lastDab = dab.Centre;
                _hasLastDab = true;
            }
            BrushCursor = Hover = hit;
            _displayDirty = _redraw = true;
            LastDabMilliseconds = watch.Elapsed.TotalMilliseconds;
        }
        catch (Exception ex)
        {
            CancelStroke();
            SetStatus($"Stroke cancelled: {ex.Message}");
        }
    }
    internal void Miss()
    {
        Hover = null;
        // Breaking the sampler and clearing the last dab keeps the next hit from interpolating or
        // dragging across the gap.
        _sampler?.Break();
        _hasLastDab = false;
        _redraw = true;
    }
    internal void EndStroke()
    {
        if (!StrokeActive || !Ready) return;
        StrokeActive = false;
        _sampler = null;
        try
        {
            if (!ValidContext())
            {
                StopSculpt();
                return;
            }
            var watch = Stopwatch.StartNew();
            if (_session!.PendingDabCount > 0)
            {
                // The undo record is taken before the commit and only when dabs are pending, so
                // empty clicks add no undo steps.
                SculptStrokeUndoService.Record(TerrainId, _modifier!, "Sculpt stroke");
                _committing = true;
                try { _session.CommitStroke(_input!); }
                finally { _committing = false; }
                // Recording the new revision keeps RefreshPreview from treating this commit as an
                // outside change and rebuilding the session.
                _sessionRevision = _modifier!.Revision;
                RhinoDoc.ActiveDoc.Modified = true;
            }
            LastCommitMilliseconds = watch.Elapsed.TotalMilliseconds;
            SetStatus($"{_modifier!.StrokeCount} strokes · sculpting");
            _redraw = true;
        }
        catch (Exception ex)
        {
            StopSculpt();
            SetStatus(ex.Message);
        }
    }
    /// <summary>
    /// Rebuilding the session from the committed strokes discards uncommitted dabs; PrepareSession
    /// also clears StrokeActive.
    /// </summary>
    internal void CancelStroke()
    {
        if (_terrain is null) return;
        SetStatus("Restoring committed strokes…");
        PrepareSession();
    }
    public void UndoSculptStroke()
    {
        if (_modifier is null) return;
        if (StrokeActive)
        {
            CancelStroke();
            return;
        }
        if (_modifier.StrokeCount == 0) return;
        SculptStrokeUndoService.Record(TerrainId, _modifier, "Undo sculpt stroke");
        // RemoveAt returns a new array without the last stroke, and RestoreSculptHistory assigns
        // it back to the modifier.
        RestoreSculptHistory(_modifier, _modifier.Strokes.RemoveAt(_modifier.StrokeCount - 1));
        RhinoDoc.ActiveDoc.Modified = true;
    }
    internal void RestoreSculptHistory(SculptModifier sculpt, ImmutableArray<SculptStroke> history)
    {
        // Only the modifier being sculpted gets its session rebuilt; history for any other
        // modifier is just assigned.
        bool activeSession = ReferenceEquals(sculpt, _modifier) && ValidContext();
        _committing = activeSession;
        try { sculpt.Strokes = history; }
        finally { _committing = false; }
        if (activeSession)
        {
            SetStatus("Restoring sculpt stroke…");
            PrepareSession();
        }
    }
    public void ShowBrushControls()
    {
        if (_modifier is not null)
            SyrarixPanel.ShowSculptBrushControls(this);
    }
    public void StopSculpt()
    {
        // Bumping the epoch makes an in-flight preparation dispose its results instead of
        // installing them.
        _epoch++;
        _timer.Stop();
        _mouse.Enabled = _cursor.Enabled = false;
        _mouse.Reset();
        if (_terrain is not null) _terrain.Stack.PipelineChanged -= OnPipelineChanged;
        RhinoApp.EscapeKeyPressed -= OnEscape;
        Command.BeginCommand -= OnBeginCommand;
        if (SyrarixData._sceneElementManager is not null) SyrarixData._sceneElementManager.RegistryChanged -= OnRegistryChanged;
        _session?.Dispose(); _session = null;
        Preview?.Dispose(); Preview = null;
        _finalPreview?.Dispose(); _finalPreview = null;
        _finalPicker?.Dispose(); _finalPicker = null;
        _finalState = null;
        _pipelineDirty = _displayDirty = false;
        _terrain = null; _modifier = null; _input = null; _source = null;
        _sampler = null; BrushCursor = Hover = null; StrokeActive = false;
        SyrarixPanel.HideSculptBrushControls();
        // Redraws only when the document the session started in is still active, so another
        // document's view is not touched.
        if (RhinoDoc.ActiveDoc?.RuntimeSerialNumber == _document) _view?.Redraw();
        _view = null;
        SetStatus("Ready to sculpt");
    }
    /// <summary>
    /// Convert Rhino points and vectors to the sculpt core's point type component by component.
    /// </summary>
    internal static SculptPoint P(Point3d p) => new(p.X, p.Y, p.Z);
    internal static SculptPoint P(Vector3d p) => new(p.X, p.Y, p.Z);
    private static double Dot(SculptPoint a, SculptPoint b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
}
