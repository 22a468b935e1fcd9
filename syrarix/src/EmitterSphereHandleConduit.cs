/*
 * Draws the wind manager's emitter grid overlays in Rhino viewports and lets the user hover and
 * pick resize or move grips on them. PostDrawObjects draws each overlay's dots and rectangle
 * outline. TryPick casts the mouse's frustum line against a two-sided rectangle mesh per overlay,
 * makes the nearest hit's overlay active and sorts the hit into a grip kind. SetHover and
 * ClearHover store the hovered point, axis and kind and start an eased progress animation toward 1
 * or 0, which DrawOverlay uses to size the connector line and the arrow or cross mesh. A
 * System.Timers.Timer ticks while that animation runs and sends progress updates and redraw
 * requests to the UI thread.
 */
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Diagnostics;
using System.Drawing;
using syrarix.Data;
using syrarix.UI.Core;
using syrarix.UI.Core.Common;
using syrarix.Utils;

namespace syrarix
{
    internal sealed class EmitterSphereHandleConduit : DisplayConduit
    {
        /// <summary>
        /// Normalized-offset threshold for edge grips: a hit more than 0.6 of the half-extent from
        /// the centre, sideways or vertically, picks a width or height grip instead of the centre
        /// grip.
        /// </summary>
        private const double EdgeCapFraction = 0.6;
        /// <summary>
        /// Pixel sizes are turned into world lengths by GetWorldSize, so grips keep a fixed size on
        /// screen at any zoom.
        /// </summary>
        private const double HandlePixelSize = 24.0;
        private const double MoveCrossPixelSize = 15.0;
        /// <summary>
        /// The connector's half-length is the handle's world size times this factor times the
        /// animation progress.
        /// </summary>
        private const double ConnectorLengthMultiplier = 2.0;
        /// <summary>
        /// A 0.16 s animation with a 33 ms timer gives about five timer ticks per grow or shrink.
        /// </summary>
        private const float HoverConnectorAnimationDurationSeconds = 0.16f;
        private const int HoverConnectorAnimationIntervalMs = 33;

        private bool _hovered;
        private Point3d _hoverPoint = Point3d.Unset;
        private Vector3d _hoverAxis = Vector3d.Unset;
        private EmitterSphereGripKind _hoveredKind = EmitterSphereGripKind.None;
        /// <summary>
        /// Progress runs from 0 (hidden) to 1 (full size); start, target and start time describe
        /// the animation that is running.
        /// </summary>
        private float _hoverConnectorProgress;
        private float _hoverConnectorStartProgress;
        private float _hoverConnectorTargetProgress;
        private double _hoverConnectorAnimationStartSeconds;
        private bool _hoverConnectorAnimationActive;
        /// <summary>
        /// Set while a UI-thread callback from the timer is pending, so ticks don't stack up
        /// callbacks.
        /// </summary>
        private bool _hoverConnectorRedrawQueued;
        /// <summary>
        /// Monotonic clock started at construction; animation start times are stored as its elapsed
        /// seconds.
        /// </summary>
        private readonly Stopwatch _hoverConnectorClock = Stopwatch.StartNew();
        /// <summary>
        /// Created lazily by EnsureHoverConnectorTimer and only started while an animation runs.
        /// </summary>
        private System.Timers.Timer _hoverConnectorTimer;

        internal void SetHover(Point3d hitPoint, Vector3d axis, EmitterSphereGripKind kind)
        {
            // An invalid point or the None kind ends the hover, just as ClearHover does.
            if (!hitPoint.IsValid || kind == EmitterSphereGripKind.None)
            {
                ClearHover();
                return;
            }

            var wasHovered = _hovered;
            _hovered = true;
            _hoverPoint = hitPoint;
            _hoverAxis = axis;
            _hoveredKind = kind;
            // The grow animation starts only when hover begins, so moving between grips keeps the
            // helpers at full size instead of restarting.
            if (!wasHovered)
                StartHoverConnectorAnimation(1f);
            AnalysisViewportUpdateScheduler.RequestOverlayRedraw();
        }

        internal void ClearHover()
        {
            // Returns early when not hovered, so repeated clears don't restart the shrink
            // animation.
            if (!_hovered)
                return;

            _hovered = false;
            _hoveredKind = EmitterSphereGripKind.None;
            // Point and axis are kept, so the shrinking connector is still drawn at the last hover
            // point until progress reaches 0.
            StartHoverConnectorAnimation(0f);
            AnalysisViewportUpdateScheduler.RequestOverlayRedraw();
        }

        internal void RefreshEnabled()
        {
            // The conduit is on only when the panel is visible, the wind analysis tab is active
            // and the manager reports an emitter grid overlay.
            var enabled = SyrarixData.IsSyrarixPanelVisible
                && SyrarixData.IsWindAnalysisTabActive()
                && GetWindManager()?.HasEmitterGridOverlay == true;
            // Turning off resets hover and progress at once, with no animation, and stops the
            // timer, so no stale grip appears when the conduit turns back on.
            if (!enabled)
            {
                _hovered = false;
                _hoveredKind = EmitterSphereGripKind.None;
                _hoverConnectorProgress = 0f;
                _hoverConnectorAnimationActive = false;
                UpdateHoverConnectorTimer(shouldAnimate: false);
            }

            Enabled = enabled;
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            var manager = GetWindManager();
            if (manager == null)
                return;

            // Every overlay's dots go into the conduit's bounding box so the viewport doesn't clip
            // them; an overlay with no dots gives an invalid box, which is skipped.
            foreach (var overlay in manager.GetEmitterGridOverlays())
            {
                var bounds = new BoundingBox(overlay.Dots);
                if (bounds.IsValid)
                    e.IncludeBoundingBox(bounds);
            }
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            var manager = GetWindManager();
            if (manager == null)
                return;

            var overlays = manager.GetEmitterGridOverlays();
            if (overlays.Count == 0)
                return;

            var display = e.Display;
            // Depth testing lets scene geometry hide the overlay, and with depth writing off the
            // overlay doesn't hide later drawing. The finally block pops both in reverse order so
            // the display stack stays balanced even if drawing throws.
            display.PushDepthTesting(true);
            display.PushDepthWriting(false);
            try
            {
                foreach (var overlay in overlays)
                {
                    if (overlay.Dots.Count > 0)
                        display.DrawPoints(overlay.Dots, PointStyle.RoundSimple, Color.White, Color.White, 0.5f, 0.5f, 0f, 0f, true, true);

                    var corners = GetRectangleCorners(overlay);
                    if (corners != null)
                    {
                        // A selected overlay gets a 2 px yellow outline, others a 1 px translucent
                        // white one.
                        if (overlay.Selected)
                            display.DrawPolyline(corners, Color.Yellow, 2);
                        else
                            display.DrawPolyline(corners, Color.FromArgb(140, 255, 255, 255), 1);
                    }
                }
            }
            finally
            {
                display.PopDepthWriting();
                display.PopDepthTesting();
            }
        }

        protected override void DrawOverlay(DrawEventArgs e)
        {
            // The animation is advanced first, so a finishing shrink reaches 0 and
            // TryBuildHoverInfo can stop drawing.
            UpdateHoverConnectorProgress();

            if (!TryBuildHoverInfo(out var info, out var overlay))
                return;

            var viewport = e.Viewport;
            var display = e.Display;
            if (viewport == null)
                return;

            // Connector and arrow are built independently; a Move hover has no connector but still
            // draws its cross mesh.
            var hasConnector = TryBuildConnector(overlay, viewport, out var connector);
            var arrowMesh = BuildDirectionArrow(viewport, overlay);
            if (!hasConnector && arrowMesh == null)
                return;

            display.PushDepthTesting(true);
            display.PushDepthWriting(false);
            try
            {
                if (hasConnector)
                    display.DrawLine(connector, Color.White, 3);
                if (arrowMesh != null)
                    display.DrawMeshFalseColors(arrowMesh);
            }
            finally
            {
                display.PopDepthWriting();
                display.PopDepthTesting();
            }
        }

        private Mesh BuildDirectionArrow(RhinoViewport viewport, WindManager.EmitterGridOverlay overlay)
        {
            if (_hoveredKind == EmitterSphereGripKind.Move)
                return BuildMoveCrossGrip(viewport, overlay);

            // The handle's world size is multiplied by the animation progress, so the arrow grows
            // and shrinks together with the connector.
            var handleWorldSize = GetWorldSize(viewport, _hoverPoint, HandlePixelSize) * GetHoverHelperScale();
            if (handleWorldSize <= RhinoMath.ZeroTolerance)
                return null;

            Vector3d direction;
            // Height grips point along world Z and width grips along the overlay's lateral axis.
            // Any other kind points along AlongAxis, negated when its dot product with the camera
            // direction is positive: AlongAxis (1,0,0) and camera direction (0.7,0,-0.7) give 0.7,
            // so the arrow points along (-1,0,0).
            switch (_hoveredKind)
            {
                case EmitterSphereGripKind.HeightTop:
                    direction = Vector3d.ZAxis;
                    break;
                case EmitterSphereGripKind.HeightBottom:
                    direction = -Vector3d.ZAxis;
                    break;
                case EmitterSphereGripKind.WidthRight:
                    direction = overlay.LateralAxis;
                    break;
                case EmitterSphereGripKind.WidthLeft:
                    direction = -overlay.LateralAxis;
                    break;
                default:
                    var toViewer = viewport.CameraDirection;
                    direction = toViewer.IsValid && overlay.AlongAxis * toViewer > 0 ? -overlay.AlongAxis : overlay.AlongAxis;
                    break;
            }

            // The arrow sits one handle size out from the hover point along its direction; a zero
            // direction fails Unitize and gives no arrow.
            return direction.Unitize()
                ? RuntimeAnalysisMeshHandleGeometry.CreateArrowMesh(_hoverPoint + direction * handleWorldSize, direction, handleWorldSize, viewport)
                : null;
        }

        private Mesh BuildMoveCrossGrip(RhinoViewport viewport, WindManager.EmitterGridOverlay overlay)
        {
            var scale = GetWorldSize(viewport, _hoverPoint, MoveCrossPixelSize) * GetHoverHelperScale();
            if (scale <= RhinoMath.ZeroTolerance)
                return null;

            var mesh = SyrarixSelector.CreateArrowCrossGripMesh(Color.White);
            if (mesh == null)
                return null;

            // The cross mesh is scaled about the origin first and then mapped from world XY to a
            // plane at the hover point whose X axis is world Z and Y axis is the lateral axis, so
            // the cross lies in the overlay's vertical rectangle.
            mesh.Transform(Transform.Scale(Point3d.Origin, scale));
            var lateral = overlay.LateralAxis;
            // A zero lateral axis falls back to world X so the target plane can still be built.
            if (!lateral.Unitize())
                lateral = Vector3d.XAxis;
            mesh.Transform(Transform.PlaneToPlane(Plane.WorldXY, new Plane(_hoverPoint, Vector3d.ZAxis, lateral)));
            return mesh;
        }

        internal bool TryPick(RhinoViewport viewport, System.Drawing.Point point, out EmitterSpherePick pick)
        {
            // The out value is set to a None pick first, so it is valid on every false return.
            pick = new EmitterSpherePick(EmitterSphereGripKind.None, Point3d.Unset, Vector3d.Unset);
            var manager = GetWindManager();
            if (!Enabled || viewport == null || manager == null || !viewport.GetFrustumLine(point.X, point.Y, out var line))
                return false;

            var bestDistance = double.PositiveInfinity;
            var bestPoint = Point3d.Unset;
            WindManager.EmitterGridOverlay bestOverlay = null;
            foreach (var overlay in manager.GetEmitterGridOverlays())
            {
                // A rectangle mesh is rebuilt for each overlay on every pick and matches the
                // outline drawn by PostDrawObjects.
                var mesh = CreateRectangleMesh(overlay);
                if (mesh == null)
                    continue;

                var intersections = Intersection.MeshLine(mesh, line);
                if (intersections == null)
                    continue;

                for (var i = 0; i < intersections.Length; i++)
                {
                    var p = intersections[i];
                    if (!p.IsValid) continue;
                    // The distance is measured from the near end, so the hit with the smallest
                    // distance is the one nearest the camera. This code keeps the smallest
                    // distance, which favours the front-most hit among overlapping grids.
                    var d = line.From.DistanceTo(p);
                    if (d >= bestDistance) continue;
                    bestDistance = d;
                    bestPoint = p;
                    bestOverlay = overlay;
                }
            }

            if (bestOverlay == null || !bestPoint.IsValid)
                return false;

            // Picking makes the hit overlay the active emitter before the grip kind is worked out.
            manager.SetActiveEmitter(bestOverlay.Id);
            // Half extents add half a spacing, as GetRectangleCorners does, and are floored at one
            // spacing so the division below never uses a tiny divisor.
            var halfHeight = Math.Max(bestOverlay.HalfHeight + bestOverlay.Spacing * 0.5, bestOverlay.Spacing);
            var halfWidth = Math.Max(bestOverlay.HalfWidth + bestOverlay.Spacing * 0.5, bestOverlay.Spacing);
            var lateral = bestOverlay.LateralAxis;
            lateral.Unitize();
            // Offsets are normalized so that ±1 is the rectangle edge. With HalfWidth 4 and
            // Spacing 2, halfWidth is 5, so a hit 4 units along the lateral axis gives 0.8.
            var lateralOffset = halfWidth > RhinoMath.ZeroTolerance ? (bestPoint - bestOverlay.Center) * lateral / halfWidth : 0.0;
            var verticalOffset = halfHeight > RhinoMath.ZeroTolerance ? (bestPoint.Z - bestOverlay.Center.Z) / halfHeight : 0.0;

            EmitterSphereGripKind kind;
            Vector3d axis;
            // The sideways test comes first and wins ties, so a corner hit with equal offsets
            // becomes a width grip. Hits inside both 0.6 bands pick the centre AlongAxis grip, and
            // TryPick never returns Move.
            if (Math.Abs(lateralOffset) > EdgeCapFraction && Math.Abs(lateralOffset) >= Math.Abs(verticalOffset))
            {
                kind = lateralOffset > 0.0 ? EmitterSphereGripKind.WidthRight : EmitterSphereGripKind.WidthLeft;
                axis = bestOverlay.LateralAxis;
            }
            else if (Math.Abs(verticalOffset) > EdgeCapFraction)
            {
                kind = verticalOffset > 0.0 ? EmitterSphereGripKind.HeightTop : EmitterSphereGripKind.HeightBottom;
                axis = Vector3d.ZAxis;
            }
            else
            {
                kind = EmitterSphereGripKind.AlongAxis;
                axis = bestOverlay.AlongAxis;
            }

            pick = new EmitterSpherePick(kind, bestPoint, axis);
            return true;
        }

        private bool TryBuildHoverInfo(out RuntimeAnalysisMeshHandleInfo info, out WindManager.EmitterGridOverlay overlay)
        {
            info = default;
            overlay = null;
            // Drawing goes on while hovered, while an animation runs, or while progress is above
            // 0.001, so the fade-out after ClearHover is still shown.
            if ((!_hovered && !_hoverConnectorAnimationActive && _hoverConnectorProgress <= 0.001f)
                || !_hoverPoint.IsValid || !_hoverAxis.IsValid)
            {
                return false;
            }

            var manager = GetWindManager();
            // The overlay comes from TryGetEmitterGridOverlay, not from the one TryPick hit.
            if (manager == null || !manager.TryGetEmitterGridOverlay(out overlay))
                return false;

            var corners = GetRectangleCorners(overlay);
            if (corners == null)
                return false;

            info = new RuntimeAnalysisMeshHandleInfo
            {
                Id = Guid.Empty,
                Center = overlay.Center,
                Axis = _hoverAxis,
                HalfExtentAlongAxis = Math.Max(overlay.HalfHeight, overlay.Spacing),
                Bounds = new BoundingBox(corners)
            };
            return true;
        }

        private bool TryBuildConnector(WindManager.EmitterGridOverlay overlay, RhinoViewport viewport, out Line connector)
        {
            connector = Line.Unset;
            if (_hoveredKind == EmitterSphereGripKind.Move)
                return false;

            var progress = Math.Min(1f, Math.Max(0f, _hoverConnectorProgress));
            if (progress <= 0.001f || !_hoverPoint.IsValid)
                return false;

            // The connector runs across the grip's direction: width grips get a vertical line and
            // all other kinds a line along the lateral axis.
            var axis = _hoveredKind == EmitterSphereGripKind.WidthLeft || _hoveredKind == EmitterSphereGripKind.WidthRight
                ? Vector3d.ZAxis
                : overlay.LateralAxis;
            if (!axis.Unitize())
                return false;

            // Unlike the arrow, this size isn't scaled by GetHoverHelperScale; progress scales the
            // length on the next line instead. At 12 px per world unit the handle is 2 units, so
            // at progress 0.5 the half-length is 2 × 2 × 0.5 = 2 and the line is 4 units long.
            var handleWorldSize = GetWorldSize(viewport, _hoverPoint, HandlePixelSize);
            var halfLength = handleWorldSize * ConnectorLengthMultiplier * progress;
            connector = new Line(_hoverPoint - axis * halfLength, _hoverPoint + axis * halfLength);
            return connector.IsValid && connector.Length > RhinoMath.ZeroTolerance;
        }

        private static double GetWorldSize(RhinoViewport viewport, Point3d referencePoint, double pixelSize)
        {
            if (viewport != null && referencePoint.IsValid)
            {
                // The scale is pixels per world unit at the reference point, so dividing the pixel
                // size by it gives a world length.
                viewport.GetWorldToScreenScale(referencePoint, out var worldToScreenScale);
                if (worldToScreenScale > RhinoMath.ZeroTolerance)
                    return pixelSize / worldToScreenScale;
            }

            // Fallback for no viewport, an invalid point or a near-zero scale: 24 px becomes 0.24
            // world units.
            return pixelSize * 0.01;
        }

        private static Point3d[] GetRectangleCorners(WindManager.EmitterGridOverlay overlay)
        {
            var lateral = overlay.LateralAxis;
            if (!lateral.Unitize())
                return null;
            var halfWidth = overlay.HalfWidth + overlay.Spacing * 0.5;
            var halfHeight = overlay.HalfHeight + overlay.Spacing * 0.5;
            var center = overlay.Center;
            var up = Vector3d.ZAxis;

            // Closed polyline of five points, with the first repeated: bottom-left, bottom-right,
            // top-right, top-left, in the vertical plane through the centre spanned by the lateral
            // axis and world Z.
            return new[]
            {
                center - lateral * halfWidth - up * halfHeight,
                center + lateral * halfWidth - up * halfHeight,
                center + lateral * halfWidth + up * halfHeight,
                center - lateral * halfWidth + up * halfHeight,
                center - lateral * halfWidth - up * halfHeight
            };
        }

        private static Mesh CreateRectangleMesh(WindManager.EmitterGridOverlay overlay)
        {
            var corners = GetRectangleCorners(overlay);
            if (corners == null)
                return null;

            var mesh = new Mesh();
            mesh.Vertices.Add(corners[0]);
            mesh.Vertices.Add(corners[1]);
            mesh.Vertices.Add(corners[2]);
            mesh.Vertices.Add(corners[3]);
            // The same quad is added twice with opposite winding so the frustum line hits it from
            // either side; when both faces report the same point, the >= test in TryPick keeps the
            // first.
            mesh.Faces.AddFace(0, 1, 2, 3);
            mesh.Faces.AddFace(0, 3, 2, 1);
            mesh.Normals.ComputeNormals();
            return mesh;
        }

        private float GetHoverHelperScale()
        {
            // Advances the animation before reading it; the 0.001 floor keeps the scale above
            // zero.
            UpdateHoverConnectorProgress();
            return Math.Max(0.001f, Math.Min(1f, _hoverConnectorProgress));
        }

        private void StartHoverConnectorAnimation(float targetProgress)
        {
            EnsureHoverConnectorTimer();
            targetProgress = Math.Max(0f, Math.Min(1f, targetProgress));
            // Progress is brought up to date before it becomes the start value, so a reversal
            // continues from where it is: a shrink begun at 0.4 runs 0.4 to 0 over the full 0.16
            // s.
            UpdateHoverConnectorProgress();
            // Already at the target: snap to it, mark the animation idle and stop the timer, with
            // no redraw.
            if (Math.Abs(_hoverConnectorProgress - targetProgress) <= 0.001f)
            {
                _hoverConnectorProgress = targetProgress;
                _hoverConnectorTargetProgress = targetProgress;
                _hoverConnectorAnimationActive = false;
                UpdateHoverConnectorTimer(shouldAnimate: false);
                return;
            }

            _hoverConnectorStartProgress = _hoverConnectorProgress;
            _hoverConnectorTargetProgress = targetProgress;
            _hoverConnectorAnimationStartSeconds = _hoverConnectorClock.Elapsed.TotalSeconds;
            _hoverConnectorAnimationActive = true;
            // During a simulation refresh the timer stays off, and progress then moves only when
            // DrawOverlay or GetHoverHelperScale runs.
            UpdateHoverConnectorTimer(shouldAnimate: !WindConduit.IsSimulationRefreshActive);
            AnalysisViewportUpdateScheduler.RequestOverlayRedraw();
        }

        private void UpdateHoverConnectorProgress()
        {
            if (!_hoverConnectorAnimationActive)
                return;

            // Elapsed time is clamped at zero, and normalized time is capped at 1 before easing.
            var elapsed = (float)Math.Max(0.0, _hoverConnectorClock.Elapsed.TotalSeconds - _hoverConnectorAnimationStartSeconds);
            var normalized = Math.Min(1f, elapsed / HoverConnectorAnimationDurationSeconds);
            var eased = Helpers.ApplyEasing(normalized, EasingType.EaseInOutCubic);
            _hoverConnectorProgress = _hoverConnectorStartProgress + (_hoverConnectorTargetProgress - _hoverConnectorStartProgress) * eased;
            // On the final step progress snaps exactly to the target and the timer stops.
            if (normalized >= 1f)
            {
                _hoverConnectorProgress = _hoverConnectorTargetProgress;
                _hoverConnectorAnimationActive = false;
                UpdateHoverConnectorTimer(shouldAnimate: false);
            }
        }

        private void EnsureHoverConnectorTimer()
        {
            if (_hoverConnectorTimer != null)
                return;

            // A System.Timers.Timer repeats by default and is created stopped;
            // UpdateHoverConnectorTimer starts and stops it.
            _hoverConnectorTimer = new System.Timers.Timer(HoverConnectorAnimationIntervalMs);
            _hoverConnectorTimer.Elapsed += OnHoverConnectorAnimationTimerElapsed;
        }

        private void UpdateHoverConnectorTimer(bool shouldAnimate)
        {
            EnsureHoverConnectorTimer();
            if (shouldAnimate)
            {
                if (!_hoverConnectorTimer.Enabled)
                    _hoverConnectorTimer.Start();
                return;
            }

            if (_hoverConnectorTimer.Enabled)
                _hoverConnectorTimer.Stop();
        }

        /// <summary>
        /// Runs on a thread-pool thread, so conduit state is changed only inside the UI-thread
        /// callback below.
        /// </summary>
        private void OnHoverConnectorAnimationTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // A simulation refresh stops the timer at once.
            if (WindConduit.IsSimulationRefreshActive)
            {
                UpdateHoverConnectorTimer(shouldAnimate: false);
                return;
            }

            // While a callback is still pending the tick is dropped, and once the animation has
            // ended the timer is stopped.
            if (_hoverConnectorRedrawQueued || !_hoverConnectorAnimationActive)
            {
                if (!_hoverConnectorAnimationActive)
                    UpdateHoverConnectorTimer(shouldAnimate: false);
                return;
            }

            _hoverConnectorRedrawQueued = true;
            Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                try
                {
                    UpdateHoverConnectorProgress();
                    AnalysisViewportUpdateScheduler.RequestOverlayRedraw();
                }
                finally
                {
                    // The flag is cleared in finally so an exception in the callback doesn't block
                    // later ticks.
                    _hoverConnectorRedrawQueued = false;
                }
            }));
        }

        private static WindManager GetWindManager()
        {
            // Returns null when the manager collection isn't initialized; every caller here checks
            // for that.
            return SyrarixData.InitializedAnalysisManagerCollection?.WindManager;
        }
    }
}
