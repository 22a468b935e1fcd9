/*
 * Shows and edits the intersection and transition markers of a terrain's enabled corridor
 * modifiers in Rhino viewports. On idle, when marked dirty and no drag is running, it rebuilds the
 * marker array from each modifier's RefreshIntersections; the Handles conduit draws the markers
 * and the Mouse callback picks, selects or drags them. During a drag a preview value is kept apart
 * from the marker until mouse up, then undo is recorded with the stack serialized at drag start
 * and the corner radius or blend length is written through UpdateIntersection. Rhino selection
 * events keep the adapter's road selection in step, and the Valid check gates drawing, picking,
 * rebuilding and committing.
 */
using syrarix.Core.Geometry;
using syrarix.Core.ModifierStack.Geometry;
using syrarix.Data;
using syrarix.Services;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.UI;
using Point = System.Drawing.Point;

namespace syrarix.SceneGeneration
{
    internal sealed class RoadIntersectionTool : IDisposable
    {
        /// <summary>
        /// For a transition, Value is the blend-length override or else the junction's
        /// TransitionLength, and EffectiveTransitionLength holds that TransitionLength; for a
        /// junction, Value is the corner radius.
        /// </summary>
        internal sealed record Marker(
            Guid ModifierId,
            ulong JunctionId,
            Point3d Center,
            double Value,
            string Label,
            bool IsTransition = false,
            Vector3d Direction = default,
            double EffectiveTransitionLength = 0);

        private readonly TerrainAdapter _adapter;
        private readonly Handles _conduit;
        private readonly Mouse _mouse;
        private TerrainElement? _terrain;
        /// <summary>
        /// Runtime serial number of the document that was active when the terrain was set, or 0
        /// when there was none; events from other documents are ignored.
        /// </summary>
        private uint _document;
        /// <summary>
        /// Set to ask the next idle pass to rebuild the markers.
        /// </summary>
        private bool _dirty;
        private bool _disposed;
        private Marker[] _markers = Array.Empty<Marker>();
        internal IReadOnlyList<Marker> Markers => _markers;

        /// <summary>
        /// The marker being dragged, compared by reference in Value; while it is set, idle rebuilds
        /// are skipped so this instance stays in the array.
        /// </summary>
        private Marker? _drag;
        private double _dragValue;
        /// <summary>
        /// Stack serialized at drag start, handed to the undo record on commit.
        /// </summary>
        private string? _beforeDrag;
        /// <summary>
        /// Moves reported in any other viewport are ignored.
        /// </summary>
        private Guid _dragViewport;

        /// <summary>
        /// Event subscriptions made here are removed only in Dispose; the conduit and mouse
        /// callback are enabled by SetTerrain.
        /// </summary>
        internal RoadIntersectionTool(TerrainAdapter adapter)
        {
            _adapter = adapter;
            _conduit = new Handles(this);
            _mouse = new Mouse(this);
            RhinoApp.Idle += OnIdle;
            RhinoApp.EscapeKeyPressed += OnEscape;
            RhinoDoc.CloseDocument += OnCloseDocument;
            RhinoDoc.SelectObjects += OnSelectObjects;
            RhinoDoc.DeselectObjects += OnDeselectObjects;
            RhinoDoc.DeselectAllObjects += OnDeselectAllObjects;
        }

        /// <summary>
        /// Passing the current terrain only marks the markers dirty; a different terrain moves the
        /// PipelineChanged subscription, drops any drag and the old markers, records the active
        /// document and enables drawing and mouse input only when a terrain is set.
        /// </summary>
        internal void SetTerrain(TerrainElement? terrain)
        {
            if (ReferenceEquals(_terrain, terrain))
            {
                Invalidate();
                return;
            }

            if (_terrain != null)
            {
                // Unhooks the old stack so its changes no longer invalidate this tool.
                _terrain.Stack.PipelineChanged -= OnChanged;
            }

            _drag = null;
            _terrain = terrain;
            _document = RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0;
            if (_terrain != null)
            {
                _terrain.Stack.PipelineChanged += OnChanged;
            }
            _markers = Array.Empty<Marker>();
            _conduit.Enabled = _mouse.Enabled = _terrain != null;
            Invalidate();
        }

        internal void Invalidate()
        {
            _dirty = true;
        }

        internal void CancelPreview()
        {
            _drag = null;
            Invalidate();
        }

        /// <summary>
        /// A pipeline change drops any drag without committing; the later EndDrag then returns at
        /// once because _drag is null.
        /// </summary>
        private void OnChanged(object? sender, EventArgs e)
        {
            _drag = null;
            Invalidate();
        }

        /// <summary>
        /// With no drag, Escape clears the road selection; during a drag it discards the preview
        /// value and redraws to remove it.
        /// </summary>
        private void OnEscape(object? sender, EventArgs e)
        {
            if (_drag is null)
            {
                _adapter.ClearRoadSelection();
                return;
            }

            CancelPreview();
            var document = RhinoDoc.ActiveDoc;
            document?.Views.Redraw();
        }

        private void OnCloseDocument(object? sender, DocumentEventArgs e)
        {
            if (e.Document.RuntimeSerialNumber == _document)
            {
                SetTerrain(null);
            }
        }

        /// <summary>
        /// The first selected object that maps to a tracked corridor modifier becomes the road
        /// selection; a selection with none clears it.
        /// </summary>
        private void OnSelectObjects(object? sender, Rhino.DocObjects.RhinoObjectSelectionEventArgs e)
        {
            if (!Valid || e.Document.RuntimeSerialNumber != _document)
            {
                return;
            }

            foreach (var selected in e.RhinoObjects)
            {
                if (_terrain!.GetTrackedModifier(selected.Id) is CorridorModifier modifier)
                {
                    _adapter.SynchronizeRoadSelection(modifier.Id, selected.Id);
                    return;
                }
            }
            _adapter.ClearRoadSelection();
        }

        private void OnDeselectObjects(object? sender, Rhino.DocObjects.RhinoObjectSelectionEventArgs e)
        {
            ClearDeselectedRoad(e.Document);
        }

        private void OnDeselectAllObjects(object? sender, Rhino.DocObjects.RhinoDeselectAllObjectsEventArgs e)
        {
            ClearDeselectedRoad(e.Document);
        }

        /// <summary>
        /// The road selection is cleared only when its curve is no longer selected; a curve that
        /// cannot be found counts as not selected.
        /// </summary>
        private void ClearDeselectedRoad(RhinoDoc document)
        {
            if (!Valid || document.RuntimeSerialNumber != _document
                || _adapter.SelectedRoadCurveId == Guid.Empty)
            {
                return;
            }

            var curve = document.Objects.FindId(_adapter.SelectedRoadCurveId);
            if ((curve?.IsSelected(false) ?? 0) != 0)
            {
                return;
            }

            _adapter.ClearRoadSelection();
        }

        /// <summary>
        /// Also requires that the element manager still returns this exact terrain instance, so a
        /// replaced or removed terrain stops the tool.
        /// </summary>
        private bool Valid =>
            !_disposed
            && _adapter.RoadEditingVisible
            && _terrain != null
            && RhinoDoc.ActiveDoc?.RuntimeSerialNumber == _document
            && _terrain.Definition.IsVisible
            && SyrarixData.SceneElementManager?.GetElement<TerrainElement>(_terrain.ElementId)
                == _terrain;

        /// <summary>
        /// When invalid, markers are emptied and left dirty so a full rebuild happens once the tool
        /// is valid again.
        /// </summary>
        private void OnIdle(object? sender, EventArgs e)
        {
            if (!Valid)
            {
                _markers = Array.Empty<Marker>();
                _dirty = true;
                return;
            }
            if (!_dirty || _drag != null)
            {
                return;
            }

            _dirty = false;
            var markers = new List<Marker>();
            foreach (var modifier in _terrain!.Stack.OfType<CorridorModifier>()
                .Where(m => m.IsEnabled))
            {
                try
                {
                    foreach (var j in modifier.RefreshIntersections())
                    {
                        var direction = new Vector3d(j.DirectionX, j.DirectionY, 0);
                        // A zero-length direction falls back to the X axis so transition grips and
                        // drawing still have an axis.
                        if (!direction.Unitize()) direction = Vector3d.XAxis;
                        // Example: a transition with a blend override of 5 and TransitionLength 3
                        // gives Value 5 and EffectiveTransitionLength 3, which the conduit reports
                        // as limited to 3.
                        markers.Add(new Marker(modifier.Id, j.Id, new Point3d(j.X, j.Y, j.Z),
                            j.IsTransition
                                ? modifier.GetIntersectionOverride(j.Id)?.BlendLength ?? j.TransitionLength
                                : modifier.IntersectionCornerRadius(j.Id),
                            j.IsTransition ? "Transition length" : $"{j.ArmCount}-way intersection",
                            j.IsTransition, direction, j.TransitionLength));
                    }
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or DllNotFoundException or EntryPointNotFoundException)
                {
                    // A modifier whose intersections fail is skipped; markers from the other
                    // modifiers are still built.
                    continue;
                }
            }
            _markers = markers.ToArray();
            // If the selected intersection no longer has a marker, the selection is cleared.
            if (_adapter.SelectedIntersectionId is ulong id
                && !_markers.Any(m => m.ModifierId == _adapter.SelectedRoadModifierId && m.JunctionId == id))
                _adapter.ClearRoadSelection();
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        private bool Selected(Marker marker) =>
            marker.ModifierId == _adapter.SelectedRoadModifierId
            && marker.JunctionId == _adapter.SelectedIntersectionId;

        /// <summary>
        /// The dragged marker reports its preview value; every other marker reports its stored one.
        /// </summary>
        internal double Value(Marker marker) =>
            ReferenceEquals(marker, _drag) ? _dragValue : marker.Value;

        /// <summary>
        /// Offsets along the transition direction or along +X for a junction, at least 0.25 so a
        /// zero radius keeps the grip off the center; a radius of 0 puts the grip 0.25 along X.
        /// </summary>
        internal Point3d Grip(Marker marker) =>
            marker.Center
                + (marker.IsTransition ? marker.Direction : Vector3d.XAxis)
                    * Math.Max(.25, Value(marker));

        /// <summary>
        /// Returns the squared pixel distance, or infinity for points outside the view so they
        /// never win a pick.
        /// </summary>
        private static double ScreenDistance(RhinoViewport viewport, Point3d world, Point point)
        {
            if (!viewport.IsVisible(world))
                return double.PositiveInfinity;
            var client = viewport.WorldToClient(world);
            var dx = client.X - point.X;
            var dy = client.Y - point.Y;
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// The starting best of 144 is a squared distance, so only hits within 12 pixels count. The
        /// grip is tested only for the selected marker and must be strictly closer than the center,
        /// and on equal distances the earlier marker wins.
        /// </summary>
        internal bool Pick(RhinoViewport? viewport, Point point,
            out Marker? marker, out bool grip)
        {
            marker = null;
            grip = false;
            if (!Valid || viewport == null) return false;
            var best = 144d;
            foreach (var candidate in _markers)
            {
                var center = ScreenDistance(viewport, candidate.Center, point);
                if (center < best)
                {
                    best = center;
                    marker = candidate;
                    grip = false;
                }
                if (!Selected(candidate)) continue;
                var handle = ScreenDistance(viewport, Grip(candidate), point);
                if (handle < best)
                {
                    best = handle;
                    marker = candidate;
                    grip = true;
                }
            }
            return marker != null;
        }

        /// <summary>
        /// Callers reach this through Pick, whose Valid check guarantees a terrain for the
        /// snapshot.
        /// </summary>
        internal void BeginDrag(Marker marker, RhinoViewport viewport)
        {
            _drag = marker;
            _dragValue = marker.Value;
            _dragViewport = viewport.Id;
            _beforeDrag = _terrain!.Stack.SerializeStack();
        }

        /// <summary>
        /// Projects the mouse ray onto the horizontal plane through the marker center and turns the
        /// hit into a value.
        /// </summary>
        internal void MoveDrag(RhinoViewport viewport, Point point)
        {
            if (_drag == null || viewport.Id != _dragViewport || !Valid)
                return;
            if (!viewport.GetFrustumLine(point.X, point.Y, out var ray))
                return;
            var plane = new Plane(_drag.Center, Vector3d.ZAxis);
            if (!Intersection.LinePlane(ray, plane, out var enter))
                return;
            var hit = ray.PointAt(enter);
            // Transitions use the signed projection onto the direction, junctions the plain
            // distance; with direction +X and a hit at center plus (-3, 4, 0), a transition gets
            // -3, clamped to 0.01, and a junction gets 5.
            var value = _drag.IsTransition
                ? (hit - _drag.Center) * _drag.Direction
                : hit.DistanceTo(_drag.Center);
            if (!double.IsFinite(value)) return;
            _dragValue = Math.Clamp(value, _drag.IsTransition ? .01 : 0, 1000);
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        internal void EndDrag()
        {
            if (_drag == null) return;
            var marker = _drag;
            var committed = _dragValue;
            // Writes the committed value into the array at once so the released handle shows it
            // before the next idle rebuild; changes under 1e-6 count as no edit.
            if (Valid && Math.Abs(marker.Value - committed) >= .000001)
                _markers = _markers.Select(m =>
                    m.ModifierId == marker.ModifierId && m.JunctionId == marker.JunctionId
                        ? m with { Value = committed }
                        : m).ToArray();
            _drag = null;
            // An invalid tool or an unchanged value records no undo and writes nothing.
            if (!Valid || Math.Abs(marker.Value - committed) < .000001)
                return;
            var modifier = _adapter.FindRoadModifier(marker.ModifierId);
            if (modifier == null)
                return;

            // Undo is recorded before the update with the snapshot from BeginDrag, so undoing
            // restores the stack as it was before the drag.
            var undo = new RhinoStackUndoService { MeshId = _terrain!.ElementId };
            undo.Attach(_terrain.Stack);
            undo.RecordUndo(marker.IsTransition
                ? "Edit road transition length"
                : "Edit intersection radius", _beforeDrag);
            // Reuses any existing override so only the dragged field changes and the other one is
            // kept.
            var data = modifier.GetIntersectionOverride(marker.JunctionId)
                ?? new CorridorIntersectionData { JunctionId = marker.JunctionId };
            if (marker.IsTransition) data.BlendLength = committed;
            else data.CornerRadius = committed;
            modifier.UpdateIntersection(data);
            _adapter.SelectIntersection(marker.ModifierId, marker.JunctionId);
            Invalidate();
        }

        /// <summary>
        /// A second call does nothing; SetTerrain(null) runs first to unhook the stack and clear
        /// the markers.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            SetTerrain(null);
            _disposed = true;
            RhinoApp.Idle -= OnIdle;
            RhinoApp.EscapeKeyPressed -= OnEscape;
            RhinoDoc.CloseDocument -= OnCloseDocument;
            RhinoDoc.SelectObjects -= OnSelectObjects;
            RhinoDoc.DeselectObjects -= OnDeselectObjects;
            RhinoDoc.DeselectAllObjects -= OnDeselectAllObjects;
            _conduit.Enabled = _mouse.Enabled = false;
        }

        /// <summary>
        /// Draws markers on top of the scene with depth testing and writing off; the finally block
        /// pops both so the display state stays balanced.
        /// </summary>
        private sealed class Handles(RoadIntersectionTool tool) : DisplayConduit
        {
            protected override void DrawForeground(DrawEventArgs e)
            {
                if (!tool.Valid) return;
                e.Display.PushDepthTesting(false);
                e.Display.PushDepthWriting(false);
                try
                {
                    foreach (var marker in tool._markers)
                    {
                        if (!e.Viewport.IsVisible(marker.Center)) continue;
                        var selected = tool.Selected(marker);
                        var color = selected
                            ? System.Drawing.Color.FromArgb(30, 205, 245)
                            : System.Drawing.Color.FromArgb(245, 190, 65);
                        e.Display.DrawPoint(marker.Center, PointStyle.ActivePoint,
                            selected ? 10 : 7, color);
                        if (selected)
                        {
                            // Uses the same 0.25 minimum as Grip so the drawn handle lines up with
                            // what Pick tests.
                            var radius = Math.Max(.25, tool.Value(marker));
                            if (marker.IsTransition)
                            {
                                // The transition bar runs from one radius behind the center to the
                                // grip, two radii in all, matching the each-side wording, with end
                                // ticks of half-width radius times 0.1 capped at 1.
                                var loopStart = marker.Center
                                    - marker.Direction * radius;
                                var grip = tool.Grip(marker);
                                var side = new Vector3d(-marker.Direction.Y,
                                    marker.Direction.X, 0) * Math.Min(1, radius * .1);
                                e.Display.DrawLine(loopStart, grip, color, 2);
                                e.Display.DrawLine(loopStart - side,
                                    loopStart + side, color, 2);
                                e.Display.DrawLine(grip - side, grip + side,
                                    color, 2);
                            }
                            else
                            {
                                e.Display.DrawCircle(
                                    new Circle(new Plane(marker.Center,
                                        Vector3d.ZAxis), radius), color, 2);
                                e.Display.DrawLine(marker.Center,
                                    tool.Grip(marker), color);
                            }
                            var gripClient = e.Viewport.WorldToClient(tool.Grip(marker));
                            e.Display.DrawPoint(tool.Grip(marker), PointStyle.ActivePoint, 8,
                                System.Drawing.Color.White);
                            var text = marker.IsTransition
                                ? $"Transition length {tool.Value(marker):0.##} each side  ·  drag to edit"
                                : $"{marker.Label}  ·  R {tool.Value(marker):0.##}  ·  drag to edit";
                            // The limit note is shown only for current markers outside a drag,
                            // when the approaches allow less than the set length.
                            if (marker.IsTransition
                                && tool._drag == null
                                && !tool._dirty
                                && marker.EffectiveTransitionLength < marker.Value - .000001)
                                text += $"  ·  limited to {marker.EffectiveTransitionLength:0.##} by approaches";
                            e.Display.Draw2dText(text, color,
                                new Point2d(gripClient.X + 14, gripClient.Y - 20), false, 13);
                        }
                    }
                }
                finally
                {
                    e.Display.PopDepthWriting();
                    e.Display.PopDepthTesting();
                }
            }
        }

        /// <summary>
        /// Reacts only to plain left clicks outside Rhino commands and while the sculpt tool has no
        /// active modifier; clicks that miss every marker pass through to Rhino.
        /// </summary>
        private sealed class Mouse(RoadIntersectionTool tool) : MouseCallback
        {
            private bool _consumed;
            protected override void OnMouseDown(MouseCallbackEventArgs e)
            {
                if (e.MouseButton != MouseButton.Left || Command.InCommand()
                    || SyrarixData.InitializedSculptTool?.ActiveModifier != null
                    || e.ShiftKeyDown || e.CtrlKeyDown
                    || !tool.Pick(e.View?.ActiveViewport, e.ViewportPoint,
                        out var marker, out var grip))
                    return;
                if (grip)
                    tool.BeginDrag(marker!, e.View!.ActiveViewport);
                else
                    tool._adapter.SelectIntersection(marker!.ModifierId, marker.JunctionId);
                // Marks the press as handled so the matching mouse up ends the drag and is also
                // cancelled.
                _consumed = e.Cancel = true;
            }
            protected override void OnMouseMove(MouseCallbackEventArgs e)
            {
                if (tool._drag == null) return;
                tool.MoveDrag(e.View.ActiveViewport, e.ViewportPoint);
                e.Cancel = true;
            }
            protected override void OnMouseUp(MouseCallbackEventArgs e)
            {
                // After a plain selection click this still calls EndDrag, which returns at once
                // because no drag began.
                if (e.MouseButton != MouseButton.Left || !_consumed) return;
                tool.EndDrag();
                _consumed = false;
                e.Cancel = true;
            }
        }
    }
}
