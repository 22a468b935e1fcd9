/*
 * Draws a hover helper over a runtime analysis mesh in Rhino viewports and lets callers pick it.
 * The helper is made of grip handle meshes, a white connector line and an elevation label. Callers
 * drive it through SetSelected, SetHover and ClearHover, and hover state is split across three
 * id/point pairs: the hover the caller asked for, the connector target actually drawn, and a
 * pending target that waits for the current connector to fade out. A 0..1 progress value, eased
 * over 0.16 seconds, scales the handles and the connector, while a timer that ticks every 33 ms
 * marshals progress updates and overlay redraws to the UI thread. Drawing and picking both rebuild
 * handle geometry from the wind manager's handle info at the connector point, so what is picked
 * matches what is drawn at the current animated scale.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using syrarix.Core.Geometry;
using syrarix.Data;
using syrarix.Utils;

namespace syrarix
{
    /// <summary>
    /// Enabled only while there is something to draw; see RefreshEnabled, which every state change
    /// calls.
    /// </summary>
    internal sealed class RuntimeAnalysisMeshHandleConduit : DisplayConduit
    {
        /// <summary>
        /// Set by SetSelected and reset by Clear.
        /// </summary>
        private Guid _selectedAnalysisMeshId = Guid.Empty;
        /// <summary>
        /// Latest hover the caller requested; during a fade-out between meshes it already holds the
        /// new mesh while the connector fields still hold the old one.
        /// </summary>
        private Guid _hoveredAnalysisMeshId = Guid.Empty;
        private Point3d _hoverPoint = Point3d.Unset;
        /// <summary>
        /// Target that handles, connector, label and picking are actually built from; it lags the
        /// requested hover while a fade-out is in progress.
        /// </summary>
        private Guid _hoverConnectorAnalysisMeshId = Guid.Empty;
        private Point3d _hoverConnectorPoint = Point3d.Unset;
        /// <summary>
        /// Queued target adopted by CompleteHoverConnectorFadeOut once the current connector has
        /// shrunk to zero.
        /// </summary>
        private Guid _pendingHoverAnalysisMeshId = Guid.Empty;
        private Point3d _pendingHoverPoint = Point3d.Unset;
        /// <summary>
        /// A null or empty value suppresses the label, and ClearHover resets it to null.
        /// </summary>
        private string _hoverElevationText;
        private const float HoverConnectorAnimationDurationSeconds = 0.16f;
        /// <summary>
        /// A 33 ms tick gives roughly 30 redraw requests per second while animating.
        /// </summary>
        private const int HoverConnectorAnimationIntervalMs = 33;
        /// <summary>
        /// Base pixel offset at 100% scaling, multiplied by the DPI scale in
        /// GetValueLabelAvoidanceYOffset.
        /// </summary>
        private const int HoverHandleValueLabelYOffset = 44;
        /// <summary>
        /// A scene hit must be nearer than the handle by more than this to block a pick, so equal
        /// depths let the handle win.
        /// </summary>
        private const double PickDepthTolerance = 1e-6;
        /// <summary>
        /// Parallel views whose unit camera direction has an axis dot product at or above this
        /// count as standard axis views and hide the handles.
        /// </summary>
        private const double StandardParallelViewDotTolerance = 0.999;
        /// <summary>
        /// Reused by every occlusion test so that picking does not allocate a new clip plane list
        /// each time.
        /// </summary>
        private readonly List<DisplayClipPlaneEquation> _clipPlaneScratch = new List<DisplayClipPlaneEquation>(6);
        /// <summary>
        /// Current animated value in 0..1. It interpolates from the start progress to the target
        /// progress over the animation duration.
        /// </summary>
        private float _hoverConnectorProgress;
        private float _hoverConnectorStartProgress;
        private float _hoverConnectorTargetProgress;
        /// <summary>
        /// Clock reading, in seconds, taken when the current animation began; progress is computed
        /// from elapsed time rather than from timer ticks.
        /// </summary>
        private double _hoverConnectorAnimationStartSeconds;
        private bool _hoverConnectorAnimationActive;
        /// <summary>
        /// Set while a UI-thread callback is queued, so that slow UI processing cannot pile up
        /// callbacks.
        /// </summary>
        private bool _hoverConnectorRedrawQueued;
        /// <summary>
        /// Monotonic clock started at construction, used only for animation timing.
        /// </summary>
        private readonly Stopwatch _hoverConnectorClock = Stopwatch.StartNew();
        /// <summary>
        /// Created lazily by EnsureHoverConnectorTimer.
        /// </summary>
        private System.Timers.Timer _hoverConnectorTimer;

        /// <summary>
        /// Returns early for the same id, which avoids redundant refreshes and redraws.
        /// </summary>
        internal void SetSelected(Guid analysisMeshId)
        {
            if (_selectedAnalysisMeshId == analysisMeshId)
            {
                return;
            }

            _selectedAnalysisMeshId = analysisMeshId;
            RefreshEnabled();
            AnalysisViewportUpdateScheduler.RequestOverlayRedraw();
        }

        /// <summary>
        /// Returns 0 when no handles are shown, so labels only move out of the way while the helper
        /// is visible. DPI scales below 1 are clamped, so for example 1.5 gives ceil(44 × 1.5) = 66
        /// and 0.8 gives 44.
        /// </summary>
        internal int GetValueLabelAvoidanceYOffset(float dpiScale)
        {
            if (!CanDrawHoverHandles())
            {
                return 0;
            }

            dpiScale = Math.Max(1f, dpiScale);
            return (int)Math.Ceiling(HoverHandleValueLabelYOffset * dpiScale);
        }

        /// <summary>
        /// An empty id or an invalid point falls through to a non-immediate ClearHover, which fades
        /// the helper out instead of dropping it.
        /// </summary>
        internal void SetHover(Guid analysisMeshId, Point3d hitPoint, string elevationText = null)
        {
            if (analysisMeshId == Guid.Empty || !hitPoint.IsValid)
            {
                ClearHover();
                return;
            }

            _hoverElevationText = elevationText;

            // This flag only decides whether a redraw is requested; the stored hover is updated
            // either way, and any point movement larger than the threshold counts as a change.
            bool changed = _hoveredAnalysisMeshId != analysisMeshId
                || !_hoverPoint.IsValid
                || _hoverPoint.DistanceToSquared(hitPoint) > 5.421010862427522e-20;

            _hoveredAnalysisMeshId = analysisMeshId;
            _hoverPoint = hitPoint;

            // When another mesh's connector is still visible, the new target is queued and the
            // current connector fades to zero. CompleteHoverConnectorFadeOut then promotes the
            // queued target and grows it back to full size.
            if (IsAnimatingToDifferentHoverTarget(analysisMeshId))
            {
                _pendingHoverAnalysisMeshId = analysisMeshId;
                _pendingHoverPoint = hitPoint;
                StartHoverConnectorAnimation(0f);
                RefreshEnabled();
                if (changed)
                {
                    AnalysisViewportUpdateScheduler.RequestOverlayRedraw();
                }

                return;
            }

            // Same mesh, or nothing visible: the connector is retargeted directly, so moving along
            // one mesh relocates the helper without fading it.
            _pendingHoverAnalysisMeshId = Guid.Empty;
            _pendingHoverPoint = Point3d.Unset;
            _hoverConnectorAnalysisMeshId = analysisMeshId;
            _hoverConnectorPoint = hitPoint;
            StartHoverConnectorAnimation(1f);
            RefreshEnabled();
            if (changed)
            {
                AnalysisViewportUpdateScheduler.RequestOverlayRedraw();
            }
        }

        /// <summary>
        /// Exits early when there is no hover, pending target or connector, so repeated clears
        /// cause no redraws.
        /// </summary>
        internal void ClearHover(bool immediate = false)
        {
            if (_hoveredAnalysisMeshId == Guid.Empty
                && !_hoverPoint.IsValid
                && _pendingHoverAnalysisMeshId == Guid.Empty
                && _hoverConnectorAnalysisMeshId == Guid.Empty)
            {
                return;
            }

            _hoveredAnalysisMeshId = Guid.Empty;
            _hoverPoint = Point3d.Unset;
            _pendingHoverAnalysisMeshId = Guid.Empty;
            _pendingHoverPoint = Point3d.Unset;
            _hoverElevationText = null;
            // Immediate mode drops the connector and stops the timer at once, with no fade-out.
            if (immediate)
            {
                _hoverConnectorAnalysisMeshId = Guid.Empty;
                _hoverConnectorPoint = Point3d.Unset;
                _hoverConnectorProgress = 0f;
                _hoverConnectorStartProgress = 0f;
                _hoverConnectorTargetProgress = 0f;
                _hoverConnectorAnimationActive = false;
                UpdateHoverConnectorTimer(false);
                RefreshEnabled();
                AnalysisViewportUpdateScheduler.RequestOverlayRedraw();
                return;
            }

            // The connector id and point are kept until the fade finishes, so the helper shrinks
            // in place at its last location.
            StartHoverConnectorAnimation(0f);
            RefreshEnabled();
            AnalysisViewportUpdateScheduler.RequestOverlayRedraw();
        }

        /// <summary>
        /// Clears only when the id matches any of the three hover roles, so calls for unrelated
        /// meshes leave the current hover untouched.
        /// </summary>
        internal void ClearHoverFor(Guid analysisMeshId, bool immediate = false)
        {
            if (analysisMeshId == Guid.Empty)
            {
                return;
            }

            if (_hoveredAnalysisMeshId == analysisMeshId
                || _hoverConnectorAnalysisMeshId == analysisMeshId
                || _pendingHoverAnalysisMeshId == analysisMeshId)
            {
                ClearHover(immediate);
            }
        }

        /// <summary>
        /// Resets selection and all hover and animation state without fading, then stops the timer.
        /// </summary>
        internal void Clear()
        {
            _selectedAnalysisMeshId = Guid.Empty;
            _hoveredAnalysisMeshId = Guid.Empty;
            _hoverPoint = Point3d.Unset;
            _hoverConnectorAnalysisMeshId = Guid.Empty;
            _hoverConnectorPoint = Point3d.Unset;
            _pendingHoverAnalysisMeshId = Guid.Empty;
            _pendingHoverPoint = Point3d.Unset;
            _hoverConnectorProgress = 0f;
            _hoverConnectorStartProgress = 0f;
            _hoverConnectorTargetProgress = 0f;
            _hoverConnectorAnimationActive = false;
            UpdateHoverConnectorTimer(false);
            RefreshEnabled();
            AnalysisViewportUpdateScheduler.RequestOverlayRedraw();
        }

        /// <summary>
        /// Also gates TryPick, which refuses to pick while the conduit is disabled.
        /// </summary>
        internal void RefreshEnabled()
        {
            Enabled = SyrarixData.IsSyrarixPanelVisible
                && SyrarixData.IsWindAnalysisTabActive()
                && (CanDrawHoverHandles() || CanDrawHoverConnector());
        }

        /// <summary>
        /// Perspective views always allow handles. A parallel view is rejected when it looks along
        /// a world axis: a top view direction of (0,0,-1) has a Z dot of 1 ≥ 0.999, so it is
        /// rejected, while the isometric direction (1,1,-1)/√3 gives about 0.577 on each axis, so
        /// it is allowed. A zero-length direction fails Unitize and is rejected.
        /// </summary>
        internal static bool CanShowGripHandlesInViewport(RhinoViewport viewport)
        {
            if (viewport == null)
            {
                return false;
            }

            if (!viewport.IsParallelProjection)
            {
                return true;
            }

            var cameraDirection = viewport.CameraDirection;
            if (!cameraDirection.Unitize())
            {
                return false;
            }

            var largestDot = Math.Max(
                Math.Abs(cameraDirection * Vector3d.XAxis),
                Math.Max(
                    Math.Abs(cameraDirection * Vector3d.YAxis),
                    Math.Abs(cameraDirection * Vector3d.ZAxis)));
            return largestDot < StandardParallelViewDotTolerance;
        }

        internal bool TryPick(RhinoViewport viewport, System.Drawing.Point point, out Guid analysisMeshId)
        {
            Point3d anchorPoint;
            return TryPick(viewport, point, out analysisMeshId, out anchorPoint);
        }

        /// <summary>
        /// Overloads that discard the outputs they do not expose.
        /// </summary>
        internal bool TryPick(RhinoViewport viewport, System.Drawing.Point point, out Guid analysisMeshId, out Point3d anchorPoint)
        {
            double pickDistance;
            return TryPick(viewport, point, out analysisMeshId, out anchorPoint, out pickDistance);
        }

        /// <summary>
        /// On failure the outputs stay at empty id, unset point and positive infinity.
        /// </summary>
        internal bool TryPick(RhinoViewport viewport, System.Drawing.Point point, out Guid analysisMeshId, out Point3d anchorPoint, out double pickDistance)
        {
            analysisMeshId = Guid.Empty;
            anchorPoint = Point3d.Unset;
            pickDistance = double.PositiveInfinity;

            // Picking uses the connector target rather than the requested hover, so during a fade
            // it hits the handles still on screen.
            if (!Enabled
                || !CanShowGripHandlesInViewport(viewport)
                || _hoverConnectorAnalysisMeshId == Guid.Empty
                || !_hoverConnectorPoint.IsValid)
            {
                return false;
            }

            var windManager = GetWindManager();
            if (windManager == null
                || !windManager.IsRuntimeAnalysisMeshVisibleForHitTesting(_hoverConnectorAnalysisMeshId)
                || !windManager.TryGetRuntimeAnalysisMeshHandleInfo(_hoverConnectorAnalysisMeshId, true, out var handleInfo)
                || !viewport.GetFrustumLine(point.X, point.Y, out var frustumLine))
            {
                return false;
            }

            // Handles are rebuilt at the current helper scale, so mid-animation picks match the
            // drawn size.
            var handles = RuntimeAnalysisMeshHandleGeometry.CreateHoverHandleMeshes(
                handleInfo,
                viewport,
                _hoverConnectorPoint,
                GetHoverHelperScale());
            // The nearest handle hit is measured from the To end of the frustum line, and the
            // scene test below measures from the To end of the client-to-world line.
            if (!TryGetNearestHandlePickDistance(handles, frustumLine, out var handlePickDistance))
            {
                return false;
            }

            // Handles hidden behind visible scene geometry are not pickable.
            if (IsSceneHitBeforeDistance(windManager, viewport, point, handlePickDistance))
            {
                return false;
            }

            analysisMeshId = handleInfo.Id;
            anchorPoint = _hoverConnectorPoint;
            pickDistance = handlePickDistance;
            return true;
        }

        /// <summary>
        /// Including the handles and connector keeps them inside the viewport's depth range during
        /// drawing.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            var handles = TryCreateHoverHandles(e.Viewport);
            IncludeHandlesBoundingBox(e, handles);

            if (TryCreateHoverConnector(e.Viewport, out var connector))
            {
                e.IncludeBoundingBox(new BoundingBox(connector.From, connector.To));
            }
        }

        /// <summary>
        /// Depth testing lets scene geometry hide parts of the helper, and disabling depth writing
        /// keeps the overlay from occluding later drawing. The finally block keeps the pipeline's
        /// push/pop stacks balanced even if drawing throws. The label is drawn after the pops as 2D
        /// text.
        /// </summary>
        protected override void DrawOverlay(DrawEventArgs e)
        {
            var handles = TryCreateHoverHandles(e.Viewport);
            var connector = Line.Unset;
            var drawConnector = TryCreateHoverConnector(e.Viewport, out connector);
            if (handles.Length == 0 && !drawConnector)
            {
                return;
            }

            var display = e.Display;
            display.PushDepthTesting(true);
            display.PushDepthWriting(false);
            try
            {
                if (drawConnector)
                {
                    display.DrawLine(connector, System.Drawing.Color.White, 3);
                }

                DrawHandles(display, handles);
            }
            finally
            {
                display.PopDepthWriting();
                display.PopDepthTesting();
            }

            DrawElevationLabel(e);
        }

        /// <summary>
        /// Needs non-empty text, a connector point and a label anchor from the geometry helper;
        /// otherwise nothing is drawn.
        /// </summary>
        private void DrawElevationLabel(DrawEventArgs e)
        {
            if (string.IsNullOrEmpty(_hoverElevationText) || !_hoverConnectorPoint.IsValid)
            {
                return;
            }

            var viewport = e.Viewport;
            var windManager = GetWindManager();
            if (viewport == null || windManager == null)
            {
                return;
            }

            if (!windManager.TryGetRuntimeAnalysisMeshHandleInfo(_hoverConnectorAnalysisMeshId, true, out var handleInfo)
                || !RuntimeAnalysisMeshHandleGeometry.TryGetHoverArrowLabelAnchor(
                    handleInfo,
                    viewport,
                    _hoverConnectorPoint,
                    GetHoverHelperScale(),
                    out var valueAnchor,
                    out var arrowUnit))
            {
                return;
            }

            var anchor = viewport.WorldToClient(valueAnchor);
            if (!anchor.IsValid)
            {
                return;
            }

            // The text height follows the arrow size with a floor of 8 pixels. With an arrowUnit
            // of 5, the height is 8 and the text is placed 4.5 px right of and 6.4 px above the
            // anchor; with an arrowUnit of 20, the height is 20 with offsets of 18 and 16.
            var labelHeight = (int)Math.Round(Math.Max(arrowUnit, 8d));
            var location = new Point2d(anchor.X + (arrowUnit * 0.9d), anchor.Y - (labelHeight * 0.8d));
            DrawBoldText(e.Display, _hoverElevationText, System.Drawing.Color.White, location, labelHeight);
        }

        /// <summary>
        /// Drawing the text four times, shifted one pixel right, down and diagonally, thickens the
        /// strokes into a bold look.
        /// </summary>
        private static void DrawBoldText(DisplayPipeline display, string text, System.Drawing.Color color, Point2d anchor, int height)
        {
            display.Draw2dText(text, color, anchor, false, height, "Arial");
            display.Draw2dText(text, color, new Point2d(anchor.X + 1d, anchor.Y), false, height, "Arial");
            display.Draw2dText(text, color, new Point2d(anchor.X, anchor.Y + 1d), false, height, "Arial");
            display.Draw2dText(text, color, new Point2d(anchor.X + 1d, anchor.Y + 1d), false, height, "Arial");
        }

        /// <summary>
        /// Returns an empty array rather than null, so DrawOverlay, CalculateBoundingBox and
        /// DrawHandles can loop without null checks.
        /// </summary>
        private Mesh[] TryCreateHoverHandles(RhinoViewport viewport)
        {
            var windManager = GetWindManager();
            if (viewport == null
                || !CanShowGripHandlesInViewport(viewport)
                || windManager == null
                || !CanDrawHoverHandles()
                || !windManager.IsRuntimeAnalysisMeshVisibleForHitTesting(_hoverConnectorAnalysisMeshId)
                || !windManager.TryGetRuntimeAnalysisMeshHandleInfo(_hoverConnectorAnalysisMeshId, true, out var handleInfo))
            {
                return Array.Empty<Mesh>();
            }

            return RuntimeAnalysisMeshHandleGeometry.CreateHoverHandleMeshes(
                handleInfo,
                viewport,
                _hoverConnectorPoint,
                GetHoverHelperScale());
        }

        /// <summary>
        /// Progress is advanced before the line is built, so the connector length reflects the
        /// current eased progress.
        /// </summary>
        private bool TryCreateHoverConnector(RhinoViewport viewport, out Line connector)
        {
            connector = Line.Unset;
            var windManager = GetWindManager();
            if ((object)viewport == null
                || !CanShowGripHandlesInViewport(viewport)
                || windManager == null
                || !CanDrawHoverConnector()
                || !windManager.IsRuntimeAnalysisMeshVisibleForHitTesting(_hoverConnectorAnalysisMeshId)
                || !windManager.TryGetRuntimeAnalysisMeshHandleInfo(_hoverConnectorAnalysisMeshId, true, out var handleInfo))
            {
                return false;
            }

            UpdateHoverConnectorProgress();
            return RuntimeAnalysisMeshHandleGeometry.TryCreateHoverConnector(handleInfo, viewport, _hoverConnectorPoint, _hoverConnectorProgress, out connector);
        }

        /// <summary>
        /// The helper counts as visible while animating or while progress is above 0.001. Because
        /// this also advances progress, a call may finish a fade-out and clear or promote the
        /// connector target as a side effect.
        /// </summary>
        private bool CanDrawHoverHandles()
        {
            UpdateHoverConnectorProgress();
            var windManager = GetWindManager();
            return _hoverConnectorAnalysisMeshId != Guid.Empty
                && _hoverConnectorPoint.IsValid
                && (_hoverConnectorAnimationActive || _hoverConnectorProgress > 0.001f)
                && windManager?.IsRuntimeAnalysisMeshVisibleForHitTesting(_hoverConnectorAnalysisMeshId) == true
                && windManager.TryGetRuntimeAnalysisMeshHandleInfo(_hoverConnectorAnalysisMeshId, true, out _);
        }

        /// <summary>
        /// Applies the same conditions as the handle check; both feed RefreshEnabled.
        /// </summary>
        private bool CanDrawHoverConnector()
        {
            UpdateHoverConnectorProgress();
            var windManager = GetWindManager();
            return _hoverConnectorAnalysisMeshId != Guid.Empty
                && _hoverConnectorPoint.IsValid
                && (_hoverConnectorAnimationActive || _hoverConnectorProgress > 0.001f)
                && windManager?.IsRuntimeAnalysisMeshVisibleForHitTesting(_hoverConnectorAnalysisMeshId) == true
                && windManager.TryGetRuntimeAnalysisMeshHandleInfo(_hoverConnectorAnalysisMeshId, true, out _);
        }

        /// <summary>
        /// The scale is clamped to [0.001, 1], so handle geometry never collapses to zero size at
        /// the start of a grow or the end of a fade.
        /// </summary>
        private float GetHoverHelperScale()
        {
            UpdateHoverConnectorProgress();
            return Math.Max(0.001f, Math.Min(1f, _hoverConnectorProgress));
        }

        /// <summary>
        /// True only when a different mesh's connector is still visible, either still animating or
        /// with nonzero progress.
        /// </summary>
        private bool IsAnimatingToDifferentHoverTarget(Guid analysisMeshId)
        {
            return _hoverConnectorAnalysisMeshId != Guid.Empty
                && _hoverConnectorAnalysisMeshId != analysisMeshId
                && (_hoverConnectorAnimationActive || _hoverConnectorProgress > 0.001f);
        }

        /// <summary>
        /// The target is clamped to 0..1. A repeated request for the same target while animating is
        /// ignored, so streams of SetHover calls do not restart the clock. A new animation starts
        /// from the current progress, so reversing mid-fade continues smoothly rather than jumping.
        /// </summary>
        private void StartHoverConnectorAnimation(float targetProgress)
        {
            EnsureHoverConnectorTimer();

            targetProgress = Math.Max(0f, Math.Min(1f, targetProgress));
            UpdateHoverConnectorProgress();

            if (Math.Abs(_hoverConnectorTargetProgress - targetProgress) <= 0.001f && _hoverConnectorAnimationActive)
            {
                return;
            }

            // When progress is already within 0.001 of the target, it is snapped and no animation
            // runs; a zero target then completes the fade-out at once, which may promote a pending
            // hover.
            if (Math.Abs(_hoverConnectorProgress - targetProgress) <= 0.001f)
            {
                _hoverConnectorProgress = targetProgress;
                _hoverConnectorTargetProgress = targetProgress;
                _hoverConnectorAnimationActive = false;
                if (targetProgress <= 0.001f)
                {
                    CompleteHoverConnectorFadeOut();
                    return;
                }

                UpdateHoverConnectorTimer(false);
                return;
            }

            _hoverConnectorStartProgress = _hoverConnectorProgress;
            _hoverConnectorTargetProgress = targetProgress;
            _hoverConnectorAnimationStartSeconds = _hoverConnectorClock.Elapsed.TotalSeconds;
            _hoverConnectorAnimationActive = true;

            // The timer runs only when no simulation refresh is active; otherwise progress
            // advances only when it is read during drawing.
            UpdateHoverConnectorTimer(!WindConduit.IsSimulationRefreshActive);
            AnalysisViewportUpdateScheduler.RequestOverlayRedraw();
        }

        /// <summary>
        /// Time-based interpolation: for example, going from 0 to 1 with 0.08 s elapsed gives
        /// normalized 0.5 before easing, and at 0.16 s or later normalized clamps to 1 and progress
        /// snaps to the target.
        /// </summary>
        private void UpdateHoverConnectorProgress()
        {
            if (!_hoverConnectorAnimationActive)
            {
                return;
            }

            var elapsed = (float)Math.Max(0d, _hoverConnectorClock.Elapsed.TotalSeconds - _hoverConnectorAnimationStartSeconds);
            var normalized = Math.Min(1f, elapsed / HoverConnectorAnimationDurationSeconds);
            var eased = UI.Core.Common.Helpers.ApplyEasing(normalized, UI.Core.EasingType.QuadraticOut);
            _hoverConnectorProgress = _hoverConnectorStartProgress + ((_hoverConnectorTargetProgress - _hoverConnectorStartProgress) * eased);

            // A completed fade to zero hands off to CompleteHoverConnectorFadeOut, while a
            // completed grow simply stops the timer.
            if (normalized >= 1f)
            {
                _hoverConnectorProgress = _hoverConnectorTargetProgress;
                _hoverConnectorAnimationActive = false;
                if (_hoverConnectorTargetProgress <= 0.001f)
                {
                    CompleteHoverConnectorFadeOut();
                    return;
                }

                UpdateHoverConnectorTimer(false);
                return;
            }

            UpdateHoverConnectorTimer(!WindConduit.IsSimulationRefreshActive);
        }

        /// <summary>
        /// Resets progress, then either promotes the pending hover and animates it in from zero, or
        /// clears the connector target so that nothing is drawn.
        /// </summary>
        private void CompleteHoverConnectorFadeOut()
        {
            _hoverConnectorProgress = 0f;
            _hoverConnectorStartProgress = 0f;
            _hoverConnectorTargetProgress = 0f;
            _hoverConnectorAnimationActive = false;

            if (_pendingHoverAnalysisMeshId != Guid.Empty && _pendingHoverPoint.IsValid)
            {
                _hoveredAnalysisMeshId = _pendingHoverAnalysisMeshId;
                _hoverPoint = _pendingHoverPoint;
                _hoverConnectorAnalysisMeshId = _pendingHoverAnalysisMeshId;
                _hoverConnectorPoint = _pendingHoverPoint;
                _pendingHoverAnalysisMeshId = Guid.Empty;
                _pendingHoverPoint = Point3d.Unset;
                // The timer is stopped first; StartHoverConnectorAnimation restarts it when a grow
                // animation begins.
                UpdateHoverConnectorTimer(false);
                StartHoverConnectorAnimation(1f);
                return;
            }

            _hoverConnectorAnalysisMeshId = Guid.Empty;
            _hoverConnectorPoint = Point3d.Unset;
            UpdateHoverConnectorTimer(false);
        }

        /// <summary>
        /// The handler is attached only once, when the timer is first created.
        /// </summary>
        private void EnsureHoverConnectorTimer()
        {
            if (_hoverConnectorTimer != null)
            {
                return;
            }

            _hoverConnectorTimer = new System.Timers.Timer(HoverConnectorAnimationIntervalMs);
            _hoverConnectorTimer.Elapsed += OnHoverConnectorAnimationTimerElapsed;
        }

        /// <summary>
        /// Calls are idempotent: an already running timer is not restarted and a stopped one is not
        /// stopped again.
        /// </summary>
        private void UpdateHoverConnectorTimer(bool shouldAnimate)
        {
            EnsureHoverConnectorTimer();

            if (shouldAnimate)
            {
                if (!_hoverConnectorTimer.Enabled)
                {
                    _hoverConnectorTimer.Start();
                }

                return;
            }

            if (_hoverConnectorTimer.Enabled)
            {
                _hoverConnectorTimer.Stop();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so progress and redraw work is marshalled to the UI
        /// thread. The timer stops itself during simulation refreshes or once the animation has
        /// ended.
        /// </summary>
        private void OnHoverConnectorAnimationTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (WindConduit.IsSimulationRefreshActive)
            {
                UpdateHoverConnectorTimer(false);
                return;
            }

            if (_hoverConnectorRedrawQueued)
            {
                return;
            }

            if (!_hoverConnectorAnimationActive)
            {
                UpdateHoverConnectorTimer(false);
                return;
            }

            _hoverConnectorRedrawQueued = true;
            // The queued flag is cleared in finally, so an exception in the callback cannot block
            // later ticks.
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                try
                {
                    UpdateHoverConnectorProgress();
                    AnalysisViewportUpdateScheduler.RequestOverlayRedraw();
                }
                finally
                {
                    _hoverConnectorRedrawQueued = false;
                }
            }));
        }

        /// <summary>
        /// Null meshes and invalid boxes are skipped, so they cannot widen the box.
        /// </summary>
        private static void IncludeHandlesBoundingBox(CalculateBoundingBoxEventArgs e, Mesh[] handles)
        {
            for (int i = 0; i < handles.Length; i++)
            {
                var bbox = handles[i]?.GetBoundingBox(false) ?? BoundingBox.Empty;
                if (bbox.IsValid)
                {
                    e.IncludeBoundingBox(bbox);
                }
            }
        }

        /// <summary>
        /// Returns the smallest distance over all valid hits on all handles, and false when no
        /// handle is hit.
        /// </summary>
        private static bool TryGetNearestHandlePickDistance(Mesh[] handles, Line frustumLine, out double distance)
        {
            distance = double.PositiveInfinity;
            if (handles == null)
            {
                return false;
            }

            for (int i = 0; i < handles.Length; i++)
            {
                Mesh handle = handles[i];
                if (handle == null)
                {
                    continue;
                }

                var intersections = Intersection.MeshLine(handle, frustumLine);
                if (intersections == null || intersections.Length == 0)
                {
                    continue;
                }

                for (int j = 0; j < intersections.Length; j++)
                {
                    var hit = intersections[j];
                    if (!hit.IsValid)
                    {
                        continue;
                    }

                    distance = Math.Min(distance, frustumLine.To.DistanceTo(hit));
                }
            }

            return distance < double.PositiveInfinity;
        }

        /// <summary>
        /// Invalid input or an invalid world line counts as not blocked, so the handle pick
        /// proceeds.
        /// </summary>
        private bool IsSceneHitBeforeDistance(WindManager windManager, RhinoViewport viewport, System.Drawing.Point point, double distance)
        {
            if (windManager == null
                || (object)viewport == null
                || !RhinoMath.IsValidDouble(distance))
            {
                return false;
            }

            var worldLine = viewport.ClientToWorld(point);
            if (!worldLine.IsValid)
            {
                return false;
            }

            // Active clip planes are collected so that clipped-away geometry cannot block handles;
            // the active document is used when the viewport has no parent view document.
            DisplayClipPlaneProvider.GetActiveClipPlanes(viewport.ParentView?.Document ?? RhinoDoc.ActiveDoc, viewport, _clipPlaneScratch);
            // Wireframe display modes use a different visible-hit test than shaded modes.
            var useWireframePicking = AnalysisViewportHitTester.IsWireframeDisplayMode(viewport.DisplayMode);
            var sceneHit = AnalysisViewportHitTester.IntersectVisibleHit(windManager, worldLine, useWireframePicking, _clipPlaneScratch);
            if (!sceneHit.hit)
            {
                return false;
            }

            var sceneHitPoint = AnalysisViewportHitTester.GetHitPoint(worldLine, sceneHit);
            return sceneHitPoint.IsValid && worldLine.To.DistanceTo(sceneHitPoint) < distance - PickDepthTolerance;
        }

        /// <summary>
        /// Meshes are drawn with their vertex colors; null entries are skipped.
        /// </summary>
        private static void DrawHandles(DisplayPipeline display, Mesh[] handles)
        {
            for (int i = 0; i < handles.Length; i++)
            {
                Mesh handle = handles[i];
                if (handle != null)
                {
                    display.DrawMeshFalseColors(handle);
                }
            }
        }

        /// <summary>
        /// Returns null until the analysis manager collection exists, and callers treat null as
        /// nothing to draw or pick.
        /// </summary>
        private static WindManager GetWindManager()
        {
            return SyrarixData.InitializedAnalysisManagerCollection?.WindManager;
        }
    }
}
