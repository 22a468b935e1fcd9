using syrarix.Core.Geometry;
using syrarix.Data;
using syrarix.SceneGeneration;
using syrarix.Utils;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.UI;
using Rhino.UI.Gumball;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Keys = System.Windows.Forms.Keys;
using Point = System.Drawing.Point;

namespace syrarix;

internal struct RuntimeAnalysisMeshHandleInfo
{
    /// <summary>
    /// The plane being dragged, its world bounds, and the axis it slides along. When
    /// ClampTranslation is set, the offset along the axis is limited to [MinimumTranslation,
    /// MaximumTranslation].
    /// </summary>
    public Guid Id { get; set; }
    public BoundingBox Bounds { get; set; }
    public Point3d Center { get; set; }
    public Vector3d Axis { get; set; }
    public double HalfExtentAlongAxis { get; set; }
    public bool ClampTranslation { get; set; }
    public double MinimumTranslation { get; set; }
    public double MaximumTranslation { get; set; }
}

internal sealed class RuntimeAnalysisMeshMouseCallback : MouseCallback
{
    /// <summary>
    /// The same 4-pixel move that separates a click from a drag in the grip callback.
    /// </summary>
    private const int DragThresholdPixels = 4;
    /// <summary>
    /// Model objects must be nearer than this before they win a pick, so an exact tie goes to the
    /// analysis plane.
    /// </summary>
    private const double PickDistanceTolerance = 1e-6;
    /// <summary>
    /// Below this value of 1 - (axis·ray)², the mouse ray counts as parallel to the drag axis and
    /// no axis position is computed.
    /// </summary>
    private const double ParallelTolerance = 1e-8;

    [DllImport("user32.dll")]
    private static extern nint LoadCursor(nint hInstance, int lpCursorName);

    [DllImport("user32.dll")]
    private static extern bool SetCursor(nint hCursor);

    /// <summary>
    /// A field keeps the delegate alive for as long as the hook exists. If only a temporary
    /// delegate were passed, it could be collected while native code still calls it.
    /// </summary>
    private readonly Win32Helpers.LowLevelKeyboardProc _keyboardProc;
    private nint _keyboardHook = nint.Zero;

    private Guid _selectedAnalysisMeshId = Guid.Empty;
    private Guid _dragAnalysisMeshId = Guid.Empty;
    private Point3d _dragHitPoint = Point3d.Unset;
    private Point _startMouse;
    private RuntimeAnalysisMeshHandleInfo _dragInfo;
    private Transform _lastPreviewTransform = Transform.Identity;
    private double _startAxisParameter;
    private bool _hasStartAxisParameter;
    private bool _selectOnMouseUp;
    private bool _potentialDrag;
    private bool _dragging;
    private readonly List<DisplayClipPlaneEquation> _clipPlaneScratch = new(6);

    internal bool IsDraggingAnalysisMesh => _dragging;

    internal RuntimeAnalysisMeshMouseCallback()
    {
        _keyboardProc = OnLowLevelKeyboard;
        // This is a global low-level hook on all threads, so it sees key presses for every window
        // until Dispose unhooks it.
        _keyboardHook = Win32Helpers.SetWindowsHookEx(Win32Helpers.WH_KEYBOARD_LL, _keyboardProc, nint.Zero, 0);
    }

    internal void Dispose()
    {
        if (_keyboardHook == nint.Zero)
            return;

        Win32Helpers.UnhookWindowsHookEx(_keyboardHook);
        _keyboardHook = nint.Zero;
    }

    internal void SyncSelectedRuntimeAnalysisMesh(Guid analysisMeshId)
    {
        // Outside selection changes are ignored during a drag so the plane being dragged keeps its
        // highlight.
        if (_dragging)
            return;

        _selectedAnalysisMeshId = analysisMeshId;
        SyrarixData.RuntimeAnalysisMeshHandleConduit?.SetSelected(analysisMeshId);
    }

    private nint OnLowLevelKeyboard(int nCode, nint wParam, nint lParam)
    {
        if (nCode == 0 &&
            wParam.ToInt32() == Win32Helpers.WM_KEYDOWN &&
            Enabled &&
            _selectedAnalysisMeshId != Guid.Empty)
        {
            var info = Marshal.PtrToStructure<Win32Helpers.KBDLLHOOKSTRUCT>(lParam);
            if (info.vkCode == (uint)Keys.Escape)
            {
                // The hook runs on the hook thread, so the clear is sent to the UI thread, and the
                // state is checked again there because it may have changed in between.
                RhinoApp.InvokeOnUiThread(() =>
                {
                    if (!Enabled || _selectedAnalysisMeshId == Guid.Empty)
                        return;

                    GetWindManager()?.SelectRuntimeAnalysisMesh(Guid.Empty);
                });
            }
        }

        // Every key, including Escape, is passed on down the hook chain and is never swallowed.
        return Win32Helpers.CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
    }

    protected override void OnMouseDown(MouseCallbackEventArgs e)
    {
        base.OnMouseDown(e);

        if (e.MouseButton != MouseButton.Left)
            return;
        // The grip callback goes first; when it is enabled this callback leaves presses alone so
        // the two never act on one click.
        if (SyrarixData.ObjectGripsMouseCallback?.Enabled == true)
            return;
        if (IsRhinoCommandActive())
            return;

        var windManager = GetWindManager();
        var viewport = e.View?.ActiveViewport;
        if (windManager == null || viewport == null)
            return;

        // The gumball takes the press, and hover is hidden without being cleared so it doesn't
        // flicker back.
        if (e.IsOverGumball() != GumballMode.None)
        {
            SyrarixData.RuntimeAnalysisMeshHandleConduit?.ClearHover();
            return;
        }

        var hitRhinoObject = TryPickRhinoModelObject(viewport, e.ViewportPoint, out var rhinoPickDistance);
        // In wireframe modes a model object hit always beats an analysis plane, whatever the
        // depth.
        var preferRhinoWirePick = AnalysisViewportHitTester.IsWireframeDisplayMode(viewport.DisplayMode);
        if (SyrarixData.RuntimeAnalysisMeshHandleConduit?.TryPick(
                viewport,
                e.ViewportPoint,
                out var handleAnalysisMeshId,
                out var handlePoint,
                out var handleDepth) == true &&
            windManager.TryGetRuntimeAnalysisMeshHandleInfo(handleAnalysisMeshId, false, out var handleInfo))
        {
            if (ShouldRhinoObjectWinPick(hitRhinoObject, rhinoPickDistance, handleDepth, preferRhinoWirePick))
            {
                ReleaseRuntimeSelectionForRhinoPick(windManager, e.View);
                return;
            }

            // Widening a vertical plane to the full domain can change its bounds, so the handle
            // info is read again. If that read fails, the drag is dropped but the press is not
            // cancelled.
            if (windManager.EnsureVerticalRuntimeAnalysisMeshFullDomainSpan(handleAnalysisMeshId) &&
                !windManager.TryGetRuntimeAnalysisMeshHandleInfo(handleAnalysisMeshId, false, out handleInfo))
            {
                ResetDragState();
                return;
            }

            windManager.SelectRuntimeAnalysisMesh(handleAnalysisMeshId);
            BeginPotentialDrag(handleAnalysisMeshId, handleInfo, viewport, e.ViewportPoint, selectOnMouseUp: false, hitPoint: handlePoint);
            e.Cancel = true;
            return;
        }

        var hitAnalysisMesh = windManager.TryPickRuntimeAnalysisMesh(
            viewport,
            e.ViewportPoint,
            out var analysisMeshId,
            out var analysisPickDistance,
            out var analysisHitPoint);
        // A plane hit only counts when it is the front-most analysis hit; a plane hidden behind
        // another one or outside clip planes loses.
        if (hitAnalysisMesh &&
            !IsRuntimeAnalysisMeshFrontMost(windManager, viewport, e.ViewportPoint, analysisMeshId))
            hitAnalysisMesh = false;

        if (hitRhinoObject)
        {
            if (!hitAnalysisMesh || ShouldRhinoObjectWinPick(hitRhinoObject, rhinoPickDistance, analysisPickDistance, preferRhinoWirePick))
            {
                ReleaseRuntimeSelectionForRhinoPick(windManager, e.View);
                return;
            }
        }

        if (hitAnalysisMesh)
        {
            // Document-backed planes can be selected but not dragged here, and the event is left
            // uncancelled so the app still handles the click.
            if (windManager.IsDocumentBackedRuntimeAnalysisMesh(analysisMeshId))
            {
                windManager.SelectRuntimeAnalysisMesh(analysisMeshId);
                ResetDragState();
                return;
            }

            windManager.SelectRuntimeAnalysisMesh(analysisMeshId);
            // The span is changed before handle info is read so the drag works on the widened
            // bounds.
            windManager.EnsureVerticalRuntimeAnalysisMeshFullDomainSpan(analysisMeshId);

            if (windManager.TryGetRuntimeAnalysisMeshHandleInfo(
                    analysisMeshId,
                    false,
                    out var info))
            {
                BeginPotentialDrag(analysisMeshId, info, viewport, e.ViewportPoint, selectOnMouseUp: false, hitPoint: analysisHitPoint);
            }
            else
            {
                ResetDragState();
            }

            e.Cancel = true;
            return;
        }

        // A click on empty space clears any selected plane.
        if (_selectedAnalysisMeshId != Guid.Empty)
        {
            windManager.SelectRuntimeAnalysisMesh(Guid.Empty);
            RhinoDoc.ActiveDoc?.RedrawFast();
        }
    }

    protected override void OnMouseMove(MouseCallbackEventArgs e)
    {
        base.OnMouseMove(e);

        if (_dragAnalysisMeshId == Guid.Empty)
        {
            UpdateHover(e);
            return;
        }

        if (!_dragging && !_potentialDrag)
        {
            UpdateHover(e);
            return;
        }

        if (!_dragging)
        {
            var deltaX = e.ViewportPoint.X - _startMouse.X;
            var deltaY = e.ViewportPoint.Y - _startMouse.Y;
            // Until the pointer leaves the 4-pixel radius, nothing is previewed and the event
            // passes through.
            if (Math.Sqrt(deltaX * deltaX + deltaY * deltaY) <= DragThresholdPixels)
                return;

            _dragging = true;
            _potentialDrag = false;
        }

        var windManager = GetWindManager();
        var viewport = e.View?.ActiveViewport;
        if (windManager == null || viewport == null)
            return;

        var distance = CalculateDragDistance(viewport, e.ViewportPoint);
        // The clamp applies to the world offset from the drag start, not to an absolute position.
        if (_dragInfo.ClampTranslation)
            distance = Math.Clamp(distance, _dragInfo.MinimumTranslation, _dragInfo.MaximumTranslation);

        var axis = _dragInfo.Axis;
        if (!axis.Unitize())
            return;

        var translationVector = axis * distance;
        // Tiny offsets become identity so that OnMouseUp sees them as no change and clears the
        // preview instead of committing.
        var transform = translationVector.Length <= RhinoMath.ZeroTolerance
            ? Transform.Identity
            : Transform.Translation(translationVector);

        _lastPreviewTransform = transform;
        windManager.PreviewRuntimeAnalysisMeshTransform(_dragAnalysisMeshId, transform);
        UpdateDragHandlePreview(transform);
        e.Cancel = true;
    }

    protected override void OnMouseUp(MouseCallbackEventArgs e)
    {
        base.OnMouseUp(e);

        if (e.MouseButton != MouseButton.Left)
            return;

        var windManager = GetWindManager();
        // Values are copied before ResetDragState clears the fields, because the commit below
        // needs them.
        var analysisMeshId = _dragAnalysisMeshId;
        var dragging = _dragging;
        var potentialDrag = _potentialDrag;
        var selectOnMouseUp = _selectOnMouseUp;
        var transform = _lastPreviewTransform;

        ResetDragState();

        if (analysisMeshId == Guid.Empty || windManager == null)
            return;

        if (dragging)
        {
            // Unset or identity means nothing was moved, so the preview is dropped and no commit
            // is made.
            if (transform != Transform.Identity && transform != Transform.Unset)
                windManager.CommitRuntimeAnalysisMeshTransform(analysisMeshId, transform, true);
            else
                windManager.ClearRuntimeAnalysisMeshPreviewTransform(analysisMeshId, false);

            e.Cancel = true;
            return;
        }

        if (potentialDrag && selectOnMouseUp)
        {
            windManager.SelectRuntimeAnalysisMesh(analysisMeshId);
            e.Cancel = true;
            return;
        }

        if (potentialDrag)
            e.Cancel = true;
    }

    private void BeginPotentialDrag(
        Guid analysisMeshId,
        RuntimeAnalysisMeshHandleInfo info,
        RhinoViewport viewport,
        Point startMouse,
        bool selectOnMouseUp,
        Point3d hitPoint = default)
    {
        _dragAnalysisMeshId = analysisMeshId;
        _dragInfo = info;
        _dragHitPoint = hitPoint.IsValid ? hitPoint : Point3d.Unset;
        _startMouse = startMouse;
        _lastPreviewTransform = Transform.Identity;
        _selectOnMouseUp = selectOnMouseUp;
        _potentialDrag = true;
        _dragging = false;
        // If the start position on the axis can't be found, for example because the view looks
        // down the axis, every move in this drag uses the screen-space projection.
        _hasStartAxisParameter = TryGetAxisParameterFromMouse(viewport, startMouse, info, out _startAxisParameter);
    }

    private void UpdateDragHandlePreview(Transform transform)
    {
        if (!_dragHitPoint.IsValid || _dragAnalysisMeshId == Guid.Empty)
            return;

        var displayPoint = _dragHitPoint;
        if (transform != Transform.Identity && transform != Transform.Unset)
            displayPoint.Transform(transform);

        string elevationLabel = null;
        GetWindManager()?.TryGetAnalysisObjectElevationLabel(_dragAnalysisMeshId, out elevationLabel);
        SyrarixData.RuntimeAnalysisMeshHandleConduit?.SetHover(_dragAnalysisMeshId, displayPoint, elevationLabel);
    }

    private void ResetDragState()
    {
        _dragAnalysisMeshId = Guid.Empty;
        _dragInfo = default;
        _dragHitPoint = Point3d.Unset;
        _lastPreviewTransform = Transform.Identity;
        _startAxisParameter = 0;
        _hasStartAxisParameter = false;
        _selectOnMouseUp = false;
        _potentialDrag = false;
        _dragging = false;
    }

    private double CalculateDragDistance(RhinoViewport viewport, Point currentMouse)
    {
        if (_hasStartAxisParameter &&
            TryGetAxisParameterFromMouse(viewport, currentMouse, _dragInfo, out var currentAxisParameter))
        {
            // The offset is the difference of the nearest-point positions along the axis. For
            // example, 12.5 at the start and 15.0 now gives a move of 2.5.
            return currentAxisParameter - _startAxisParameter;
        }

        return CalculateProjectedScreenDragDistance(viewport, currentMouse);
    }

    private static bool TryGetAxisParameterFromMouse(
        RhinoViewport viewport,
        Point mouse,
        RuntimeAnalysisMeshHandleInfo info,
        out double parameter)
    {
        parameter = 0;
        if (viewport == null || !info.Bounds.IsValid)
            return false;

        var axis = info.Axis;
        if (!axis.Unitize())
            return false;

        var mouseLine = viewport.ClientToWorld(mouse);
        if (!mouseLine.IsValid)
            return false;

        var rayDirection = mouseLine.To - mouseLine.From;
        if (!rayDirection.Unitize())
            return false;

        var axisRayDot = axis * rayDirection;
        // This is sin² of the angle between axis and ray. It is 0 when they are parallel, where
        // the closest-point system has no unique solution.
        var denominator = 1.0 - axisRayDot * axisRayDot;
        if (Math.Abs(denominator) <= ParallelTolerance)
            return false;

        var centerToMouse = info.Bounds.Center - mouseLine.From;
        var axisCenterDot = axis * centerToMouse;
        var rayCenterDot = rayDirection * centerToMouse;

        // This is the position along the axis, measured from the bounds center, of the point
        // closest to the mouse ray, found from the two-line closest-point equations with unit
        // directions.
        parameter = (axisRayDot * rayCenterDot - axisCenterDot) / denominator;
        return RhinoMath.IsValidDouble(parameter);
    }

    private double CalculateProjectedScreenDragDistance(RhinoViewport viewport, Point currentMouse)
    {
        if (viewport == null || !_dragInfo.Bounds.IsValid)
            return 0;

        var axis = _dragInfo.Axis;
        if (!axis.Unitize())
            return 0;

        var binCenter = _dragInfo.Bounds.Center;
        // The reference segment is a quarter of the diagonal, but at least 1 unit. For example, a
        // diagonal of 40 gives a segment of 10.
        var projectionLength = Math.Max(_dragInfo.Bounds.Diagonal.Length * 0.25, 1.0);
        var projectedBase = viewport.WorldToClient(binCenter);
        var projectedAxisPoint = viewport.WorldToClient(binCenter + axis * projectionLength);

        if (!projectedBase.IsValid || !projectedAxisPoint.IsValid)
            return 0;

        var axisX = projectedAxisPoint.X - projectedBase.X;
        var axisY = projectedAxisPoint.Y - projectedBase.Y;
        var axisLength = Math.Sqrt(axisX * axisX + axisY * axisY);
        if (axisLength <= RhinoMath.ZeroTolerance)
            return 0;

        axisX /= axisLength;
        axisY /= axisLength;

        var mouseX = currentMouse.X - _startMouse.X;
        var mouseY = currentMouse.Y - _startMouse.Y;
        var projectedPixels = mouseX * axisX + mouseY * axisY;
        // The signed pixels along the on-screen axis are turned into world units. For example, a
        // 10-unit segment spanning 50 px and a 20 px drag along it give a move of 4.
        return projectedPixels * (projectionLength / axisLength);
    }

    private void TrySetHandleCursor(MouseCallbackEventArgs e)
    {
        var viewport = e.View?.ActiveViewport;
        if (viewport == null)
            return;

        if (SyrarixData.RuntimeAnalysisMeshHandleConduit?.TryPick(viewport, e.ViewportPoint, out _) == true)
            SetCursor(LoadCursor(nint.Zero, 32649));
    }

    private void UpdateHover(MouseCallbackEventArgs e)
    {
        if (IsRhinoCommandActive())
        {
            SyrarixData.RuntimeAnalysisMeshHandleConduit?.ClearHover();
            return;
        }

        if (e.IsOverGumball() != GumballMode.None)
        {
            SyrarixData.RuntimeAnalysisMeshHandleConduit?.ClearHover();
            return;
        }

        TrySetHandleCursor(e);

        var windManager = GetWindManager();
        var viewport = e.View?.ActiveViewport;
        if (windManager == null || viewport == null)
        {
            SyrarixData.RuntimeAnalysisMeshHandleConduit?.ClearHover();
            return;
        }

        if (!RuntimeAnalysisMeshHandleConduit.CanShowGripHandlesInViewport(viewport))
        {
            SyrarixData.RuntimeAnalysisMeshHandleConduit?.ClearHover();
            return;
        }

        if (windManager.TryPickRuntimeAnalysisMesh(
                viewport,
                e.ViewportPoint,
                out var id,
                out _,
                out var hitPoint) &&
            IsRuntimeAnalysisMeshFrontMost(windManager, viewport, e.ViewportPoint, id) &&
            windManager.TryGetRuntimeAnalysisMeshHandleInfo(id, true, out _))
        {
            SyrarixData.RuntimeAnalysisMeshHandleConduit?.SetHover(id, hitPoint);
            SetCursor(LoadCursor(nint.Zero, 32649));
        }
        else
        {
            SyrarixData.RuntimeAnalysisMeshHandleConduit?.ClearHover();
        }
    }

    private bool IsRuntimeAnalysisMeshFrontMost(
        WindManager windManager,
        RhinoViewport viewport,
        Point point,
        Guid analysisMeshId)
    {
        if (windManager == null || viewport == null || analysisMeshId == Guid.Empty)
            return false;

        var pickLine = viewport.ClientToWorld(point);
        if (!pickLine.IsValid)
            return false;

        var doc = viewport.ParentView?.Document ?? RhinoDoc.ActiveDoc;
        // Active clip planes are passed on so that hits in clipped-away parts are not counted. The
        // scratch list is reused on every call.
        DisplayClipPlaneProvider.GetActiveClipPlanes(doc, viewport, _clipPlaneScratch);
        var preferWirePick = AnalysisViewportHitTester.IsWireframeDisplayMode(viewport.DisplayMode);
        if (!AnalysisViewportHitTester.TryGetFrontAnalysisHit(
                windManager,
                pickLine,
                preferWirePick,
                _clipPlaneScratch,
                out var hitMesh,
                out _,
                out _))
        {
            return false;
        }

        return hitMesh.Id == analysisMeshId;
    }

    private static bool TryPickRhinoModelObject(RhinoViewport viewport, Point point, out double pickDistance)
    {
        pickDistance = double.PositiveInfinity;

        var view = viewport?.ParentView;
        var doc = view?.Document ?? RhinoDoc.ActiveDoc;
        if (viewport == null || view == null || doc == null)
            return false;

        if (!viewport.GetFrustumLine(point.X, point.Y, out var pickLine))
            return false;

        var pickDistanceOrigin = GetPickDistanceOrigin(viewport, pickLine);
        var distanceToFrom = pickLine.From.DistanceTo(pickDistanceOrigin);
        var distanceToTo = pickLine.To.DistanceTo(pickDistanceOrigin);
        // The far end of the frustum line, seen from the near end, gives the ray direction used
        // for vegetation depth.
        var pickSideDirection = (distanceToFrom >= distanceToTo ? pickLine.From : pickLine.To) - pickDistanceOrigin;
        var hasPickRayDirection = pickSideDirection.Unitize();
        var pickRay = hasPickRayDirection
            ? new Ray3d(pickDistanceOrigin, pickSideDirection)
            : default;

        var pickContext = new Rhino.Input.Custom.PickContext
        {
            View = view,
            PickStyle = Rhino.Input.Custom.PickStyle.PointPick,
            PickGroupsEnabled = true,
            SubObjectSelectionEnabled = true
        };

        try
        {
            pickContext.SetPickTransform(viewport.GetPickTransform(point));
            pickContext.PickLine = pickLine;
            pickContext.UpdateClippingPlanes();

            var pickedObjects = doc.Objects.PickObjects(pickContext);
            if (pickedObjects == null || pickedObjects.Length == 0)
                return false;

            var hitSelectableObject = false;
            for (var i = 0; i < pickedObjects.Length; i++)
            {
                var rhinoObject = pickedObjects[i]?.Object();
                if (rhinoObject == null || !rhinoObject.IsSelectable())
                    continue;

                hitSelectableObject = true;
                var selectionPoint = pickedObjects[i].SelectionPoint();
                // The distance is measured from the near end of the pick line, so it can be
                // compared with the analysis pick distances. Objects without a valid selection
                // point fall back to vegetation depth; if neither applies the distance stays
                // infinite.
                if (selectionPoint.IsValid)
                    pickDistance = Math.Min(pickDistance, pickDistanceOrigin.DistanceTo(selectionPoint));
                else if (hasPickRayDirection &&
                         rhinoObject is VegetationElement vegetation &&
                         vegetation.TryGetWorldPickDepth(pickRay, out var visualDepth) &&
                         visualDepth >= 0)
                {
                    pickDistance = Math.Min(pickDistance, visualDepth);
                }
            }

            // A hit with no known distance still counts, and ShouldRhinoObjectWinPick then lets it
            // win.
            return hitSelectableObject;
        }
        finally
        {
            pickContext?.Dispose();
        }
    }

    private void ReleaseRuntimeSelectionForRhinoPick(WindManager windManager, RhinoView view)
    {
        if (_selectedAnalysisMeshId == Guid.Empty)
            return;

        windManager.SelectRuntimeAnalysisMesh(Guid.Empty);
        var redrawViews = RhinoDoc.ActiveDoc;
        redrawViews?.RedrawFast();
    }

    private static bool ShouldRhinoObjectWinPick(
        bool pickedRhinoObject,
        double rhinoPickDistance,
        double competingPickDistance,
        bool preferRhinoWirePick)
    {
        if (!pickedRhinoObject)
            return false;

        if (preferRhinoWirePick)
            return true;

        // A selectable object with no known depth is taken as the one in front.
        if (!HasKnownPickDistance(rhinoPickDistance))
            return true;

        return rhinoPickDistance < competingPickDistance - PickDistanceTolerance;
    }

    private static bool HasKnownPickDistance(double pickDistance)
    {
        return RhinoMath.IsValidDouble(pickDistance) && !double.IsInfinity(pickDistance);
    }

    private static Point3d GetPickDistanceOrigin(RhinoViewport viewport, Line pickLine)
    {
        if (viewport != null)
        {
            var cameraLocation = viewport.CameraLocation;
            if (cameraLocation.IsValid)
            {
                // Whichever end of the frustum line is nearer the camera is treated as the near
                // end, since the line's direction isn't relied on.
                return pickLine.From.DistanceTo(cameraLocation) <= pickLine.To.DistanceTo(cameraLocation)
                    ? pickLine.From
                    : pickLine.To;
            }
        }

        return pickLine.To;
    }

    private static WindManager GetWindManager()
    {
        return SyrarixData.InitializedAnalysisManagerCollection?.WindManager;
    }

    private static bool IsRhinoCommandActive()
    {
        return Rhino.Commands.Command.InCommand();
    }
}
