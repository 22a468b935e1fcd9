/*
 * Lets the user drag grips drawn by the emitter sphere handle conduit to edit the wind manager's
 * emitter grid: move it sideways or up, move one width or height edge, or slide it along.
 * Mouse-down asks the conduit for a grip and, on a hit, calls BeginDrag to record the start state
 * and cancels the event. Mouse-move either advances the drag once the pointer passes a pixel
 * threshold or refreshes the hover highlight. Mouse-up clears all drag state. Each drag turns the
 * cursor into a distance along a world axis and applies it as an offset from the values captured
 * at mouse-down. Holding Ctrl turns any grip into a Move grip.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using Rhino.UI.Gumball;
using System.Runtime.InteropServices;
using syrarix.Data;

namespace syrarix;

/// <summary>
/// Handles left-drag grip interaction (Move, width, height) and hover.
/// </summary>
internal sealed class EmitterSphereMouseCallback : MouseCallback
{
    /// <summary>
    /// A press becomes a drag only once the pointer has moved more than this many pixels
    /// (straight-line distance) from the mouse-down point; until then it stays a pending click.
    /// </summary>
    private const int DragThresholdPixels = 4;
    /// <summary>
    /// TryGetAxisParameter uses this to reject a view ray that is almost parallel to the drag axis,
    /// where no single closest point exists.
    /// </summary>
    private const double ParallelTolerance = 1e-8;
    /// <summary>
    /// Win32 virtual-key code of the Ctrl key, polled through GetAsyncKeyState.
    /// </summary>
    private const int VK_CONTROL = 0x11;

    /// <summary>
    /// Win32 id of the standard hand cursor, shown while hovering a grip.
    /// </summary>
    private const int IDC_HAND = 32649;

    // Axis switching uses a bias so near-diagonal motion stays on one axis.
    private const double MoveAxisSwitchBias = 1.5;

    /// <summary>Lateral axis used for the current Move drag.</summary>
    private Vector3d _moveLateralAxis = Vector3d.Unset;

    /// <summary>-1 unset, 0 lateral, 1 height. Selected by whichever axis dominates.</summary>
    private int _moveAxisIndex = -1;

    /// <summary>World grip axis being edited.</summary>
    private Vector3d _dragAxis = Vector3d.Unset;

    /// <summary>World anchor of the picked grip for the current drag.</summary>
    private Point3d _dragOrigin = Point3d.Unset;

    /// <summary>
    /// Win32 calls used to show the hand cursor and to read the Ctrl key state outside Rhino's
    /// event arguments.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr LoadCursor(IntPtr hInstance, int lpCursorName);

    [DllImport("user32.dll")]
    private static extern bool SetCursor(IntPtr hCursor);
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// Ctrl turns any picked grip into a Move grip.
    /// </summary>
    private static bool IsCtrlDown()
    {
        // The high bit of the result is set while the key is held down at the time of the call.
        return (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0;
    }

    /// <summary>
    /// Returns a None pick or a pick made without Ctrl unchanged; otherwise it keeps the anchor and
    /// axis and swaps only the kind to Move.
    /// </summary>
    private static EmitterSpherePick ResolveCtrl(EmitterSpherePick pick)
    {
        if (pick.Kind == EmitterSphereGripKind.None)
        {
            return pick;
        }

        if (!IsCtrlDown())
        {
            return pick;
        }

        return new EmitterSpherePick(EmitterSphereGripKind.Move, pick.Anchor, pick.Axis);
    }

    /// <summary>
    /// Start-of-drag snapshot. Each move event writes an absolute value built from these starts
    /// plus the total offset, so skipped or repeated events never compound.
    /// </summary>
    private double _startLateral;
    private double _moveLatStartParam = 0.0;
    private double _moveVertStartParam = 0.0;
    private bool _hasMoveLatStart = false;
    private bool _hasMoveVertStart = false;
    /// <summary>
    /// _dragActive is set by BeginDrag, _potentialDrag covers the span before the threshold is
    /// passed, and _dragging covers the span after it.
    /// </summary>
    private bool _dragActive;
    private EmitterSphereGripKind _dragKind;
    private double _startParameter;
    private double _startAlong;
    private double _startHeight;
    private double _startEdge;
    private bool _hasStartParameter;
    private System.Drawing.Point _startMouse;
    private bool _potentialDrag;
    private bool _dragging;

    protected override void OnMouseDown(MouseCallbackEventArgs e)
    {
        base.OnMouseDown(e);

        if (e.MouseButton != MouseButton.Left)
        {
            return;
        }

        // Gives way while the object grips callback is enabled or any Rhino command is running.
        if (SyrarixData.ObjectGripsMouseCallback?.Enabled == true || IsRhinoCommandActive())
        {
            return;
        }

        WindManager? windManager = GetWindManager();
        RhinoViewport? viewport = e.View?.ActiveViewport;
        EmitterSphereHandleConduit? conduit = SyrarixData.EmitterSphereHandleConduit;

        if (windManager == null || viewport == null || conduit == null)
        {
            return;
        }

        // Rhino's gumball wins when the click is over it.
        if (e.IsOverGumball() != GumballMode.None)
        {
            return;
        }

        // A miss or a None pick leaves the event to Rhino untouched.
        if (!conduit.TryPick(viewport, e.ViewportPoint, out var pick))
        {
            return;
        }

        if (pick.Kind == EmitterSphereGripKind.None)
        {
            return;
        }

        // Ctrl is resolved before SetHover so the highlight already shows the Move kind at the
        // moment of the press.
        pick = ResolveCtrl(pick);
        conduit.SetHover(pick.Anchor, pick.Axis, pick.Kind);
        BeginDrag(windManager, viewport, e.ViewportPoint, pick);
        // Cancelling keeps Rhino from handling this press as a normal click.
        e.Cancel = true;
    }

    protected override void OnMouseMove(MouseCallbackEventArgs e)
    {
        base.OnMouseMove(e);

        // Hover is not recomputed during a drag, so the highlight stays on the grabbed grip.
        if (_dragActive && (_potentialDrag || _dragging))
        {
            HandleDrag(e);
            return;
        }

        UpdateHover(e);
    }

    protected override void OnMouseUp(MouseCallbackEventArgs e)
    {
        base.OnMouseUp(e);

        if (e.MouseButton != MouseButton.Left)
        {
            return;
        }

        // Read before the reset, because a press released inside the threshold (_potentialDrag
        // still true) must also be swallowed.
        bool consumeClick = _dragging || _potentialDrag;
        ResetDragState();

        if (consumeClick)
        {
            e.Cancel = true;
        }
    }

    private void BeginDrag(
        WindManager windManager,
        RhinoViewport viewport,
        System.Drawing.Point startMouse,
        EmitterSpherePick pick)
    {
        _dragActive = true;
        _dragKind = pick.Kind;
        _dragAxis = pick.Axis;
        _dragOrigin = pick.Anchor;
        _startMouse = startMouse;
        _potentialDrag = true;
        _dragging = false;

        // Move stores the grid center and the lateral axis, then measures start parameters on both
        // the lateral axis and world Z. The drag can proceed if either measurement worked.
        if (pick.Kind == EmitterSphereGripKind.Move)
        {
            windManager.TryGetEmitterGridCenter(out _startAlong, out _startLateral, out _startHeight);
            windManager.TryGetEmitterGridAxes(out _, out _moveLateralAxis);
            _moveAxisIndex = -1;
            _hasMoveLatStart = TryGetAxisParameter(viewport, startMouse, _dragOrigin, _moveLateralAxis, out _moveLatStartParam);
            _hasMoveVertStart = TryGetAxisParameter(viewport, startMouse, _dragOrigin, Vector3d.ZAxis, out _moveVertStartParam);
            _hasStartParameter = _hasMoveLatStart || _hasMoveVertStart;
        }
        else
        {
            // Edge grips record the current edge on their side, so the drag sets that edge to
            // start edge plus offset.
            windManager.TryGetEmitterGridCoords(out _startAlong, out _startHeight);

            if (pick.Kind is EmitterSphereGripKind.WidthLeft
                or EmitterSphereGripKind.WidthRight)
            {
                if (windManager.TryGetEmitterGridWidthEdges(out double leftEdge, out double rightEdge))
                {
                    _startEdge = pick.Kind == EmitterSphereGripKind.WidthRight ? rightEdge : leftEdge;
                }
            }
            else if (pick.Kind is EmitterSphereGripKind.HeightTop
                     or EmitterSphereGripKind.HeightBottom)
            {
                if (windManager.TryGetEmitterGridHeightEdges(out double bottomEdge, out double topEdge))
                {
                    _startEdge = pick.Kind == EmitterSphereGripKind.HeightTop ? topEdge : bottomEdge;
                }
            }

            // The start parameter is measured along the picked axis from the pick anchor.
            // HandleDrag measures later positions the same way, so only the difference matters.
            _hasStartParameter = TryGetAxisParameter(viewport, startMouse, _dragOrigin, _dragAxis, out _startParameter);
        }
    }

    private void HandleDrag(MouseCallbackEventArgs e)
    {
        WindManager? windManager = GetWindManager();
        RhinoViewport? viewport = e.View?.ActiveViewport;

        if (windManager == null || viewport == null)
        {
            return;
        }

        // Example: dx=3, dy=3 gives about 4.24 pixels, which is over 4 and starts the drag. dx=2,
        // dy=2 gives about 2.83 pixels, so the press stays pending and nothing changes.
        if (!_dragging)
        {
            System.Drawing.Point mouse = e.ViewportPoint;
            int dx = mouse.X - _startMouse.X;
            int dy = mouse.Y - _startMouse.Y;
            if (Math.Sqrt(dx * dx + dy * dy) <= DragThresholdPixels)
            {
                return;
            }

            _dragging = true;
            _potentialDrag = false;
        }

        if (_dragKind == EmitterSphereGripKind.Move)
        {
            HandleMoveDrag(windManager, viewport, e);
            return;
        }

        // If either parameter is unavailable, for example because the axis lines up with the view
        // direction, the event is consumed without any edit.
        if (!_hasStartParameter ||
            !TryGetAxisParameter(viewport, e.ViewportPoint, _dragOrigin, _dragAxis, out double currentParameter))
        {
            e.Cancel = true;
            return;
        }

        // Both parameters lie on the unitized axis, so delta is a world-unit distance along it.
        double delta = currentParameter - _startParameter;
        double displayDelta = delta;

        switch (_dragKind)
        {
            case EmitterSphereGripKind.WidthRight:
            case EmitterSphereGripKind.WidthLeft:
                bool right = _dragKind == EmitterSphereGripKind.WidthRight;
                // The stored edges are read back instead of using the requested value, so the
                // hover marker sits where the edge actually ended up.
                windManager.SetEmitterGridWidthEdge(right, _startEdge + delta, true);

                if (windManager.TryGetEmitterGridWidthEdges(out double leftEdge, out double rightEdge))
                {
                    displayDelta = (right ? rightEdge : leftEdge) - _startEdge;
                }

                break;

            case EmitterSphereGripKind.HeightTop:
            case EmitterSphereGripKind.HeightBottom:
                bool top = _dragKind == EmitterSphereGripKind.HeightTop;
                windManager.SetEmitterGridHeightEdge(top, _startEdge + delta, true);

                if (windManager.TryGetEmitterGridHeightEdges(out double bottomEdge, out double topEdge))
                {
                    displayDelta = (top ? topEdge : bottomEdge) - _startEdge;
                }

                break;

            default:
                // Any kind that is not Move, width or height slides the grid along by the same
                // offset, again read back for display.
                windManager.SetEmitterGridAlong(_startAlong + delta, true);

                if (windManager.TryGetEmitterGridCoords(out double along, out _))
                {
                    displayDelta = along - _startAlong;
                }

                break;
        }

        // Moves the hover marker away from the original anchor by the applied offset along the
        // drag axis.
        SyrarixData.EmitterSphereHandleConduit?.SetHover(
            _dragOrigin + _dragAxis * displayDelta,
            _dragAxis,
            _dragKind);
        e.Cancel = true;
    }

    private void HandleMoveDrag(
        WindManager windManager,
        RhinoViewport viewport,
        MouseCallbackEventArgs e)
    {
        // Always measure both axes from the mouse-down start, then lock to whichever
        // direction dominates.
        double latParam = 0.0;
        double vertParam = 0.0;
        // Each offset stays 0 when its start parameter or its current parameter could not be
        // computed.
        if (_hasMoveLatStart && TryGetAxisParameter(viewport, e.ViewportPoint, _dragOrigin, _moveLateralAxis, out double p0))
        {
            latParam = p0 - _moveLatStartParam;
        }
        if (_hasMoveVertStart && TryGetAxisParameter(viewport, e.ViewportPoint, _dragOrigin, Vector3d.ZAxis, out double p1))
        {
            vertParam = p1 - _moveVertStartParam;
        }

        double latMag = Math.Abs(latParam);
        double vertMag = Math.Abs(vertParam);

        // Bias example: locked to lateral with lat=1.0, a vert of 1.4 keeps lateral (1.4 ≤ 1.5)
        // and a vert of 1.6 switches to height. The first decision goes to lateral on a tie.
        if (_moveAxisIndex < 0)
        {
            _moveAxisIndex = latMag >= vertMag ? 0 : 1;
        }
        else if (_moveAxisIndex == 0 && vertMag > latMag * MoveAxisSwitchBias)
        {
            _moveAxisIndex = 1;
        }
        else if (_moveAxisIndex == 1 && latMag > vertMag * MoveAxisSwitchBias)
        {
            _moveAxisIndex = 0;
        }

        // Only the locked axis moves, and the other axis is held at its start value. A switch of
        // lock therefore snaps the released axis back to its start.
        double newLat = _moveAxisIndex == 0 ? _startLateral + latParam : _startLateral;
        double newHeight = _moveAxisIndex == 1 ? _startHeight + vertParam : _startHeight;

        // Both values are written on every event; only the second call passes true for its final
        // argument, after both have been set.
        windManager.SetEmitterGridLateralMove(newLat, live: false);
        windManager.SetEmitterGridVerticalMove(newHeight, true);

        Vector3d displayAxis = _moveAxisIndex == 1 ? Vector3d.ZAxis : _moveLateralAxis;
        double displayDelta = 0.0;
        // The offset is read back from the stored center, so the marker reflects the value that
        // was kept. It stays 0 if the center can't be read.
        if (windManager.TryGetEmitterGridCenter(out double alongNow, out double latNow, out double hgtNow))
        {
            displayDelta = _moveAxisIndex == 1 ? (hgtNow - _startHeight) : (latNow - _startLateral);
        }

        SyrarixData.EmitterSphereHandleConduit?.SetHover(
            _dragOrigin + displayAxis * displayDelta,
            displayAxis,
            EmitterSphereGripKind.Move);

        e.Cancel = true;
    }

    /// <summary>
    /// Hover is cleared when there is no conduit or viewport, a command is running, the pointer is
    /// over the gumball, or no grip is hit.
    /// </summary>
    private void UpdateHover(MouseCallbackEventArgs e)
    {
        EmitterSphereHandleConduit? conduit = SyrarixData.EmitterSphereHandleConduit;
        RhinoViewport? viewport = e.View?.ActiveViewport;

        if (conduit == null || viewport == null || IsRhinoCommandActive())
        {
            conduit?.ClearHover();
            return;
        }

        if (e.IsOverGumball() != GumballMode.None)
        {
            conduit.ClearHover();
            return;
        }

        if (conduit.TryPick(viewport, e.ViewportPoint, out var pick) &&
            pick.Kind != EmitterSphereGripKind.None)
        {
            pick = ResolveCtrl(pick);
            conduit.SetHover(pick.Anchor, pick.Axis, pick.Kind);
            // Sets the hand cursor on every move event while a grip is hovered.
            SetCursor(LoadCursor(IntPtr.Zero, IDC_HAND));
        }
        else
        {
            conduit.ClearHover();
        }
    }

    /// <summary>
    /// Returns all drag flags to idle and the axis and origin to Unset, so the next mouse-move goes
    /// to hover handling.
    /// </summary>
    private void ResetDragState()
    {
        _dragActive = false;
        _dragKind = EmitterSphereGripKind.None;
        _dragAxis = Vector3d.Unset;
        _dragOrigin = Point3d.Unset;
        _startParameter = 0.0;
        _startAlong = 0.0;
        _startLateral = 0f;
        _startHeight = 0f;
        _moveAxisIndex = -1;
        _hasStartParameter = false;
        _potentialDrag = false;
        _dragging = false;
    }

    /// <summary>
    /// Returns the signed distance s along the unit axis from origin to the axis point nearest the
    /// mouse's view ray. With c = axis·ray and w = origin − rayFrom, s = (c(ray·w) − axis·w)/(1 −
    /// c²). Example: X axis through (0,0,0) and a ray from (2,0,10) pointing down gives c=0,
    /// axis·w=−2, so s=2.
    /// </summary>
    private static bool TryGetAxisParameter(
        RhinoViewport? viewport,
        System.Drawing.Point mouse,
        Point3d origin,
        Vector3d axis,
        out double parameter)
    {
        parameter = 0.0;

        if (viewport == null)
        {
            return false;
        }

        var axisUnit = axis;
        // An Unset or zero-length axis fails here, so no grip axis can produce a parameter.
        if (!axisUnit.IsValid || !axisUnit.Unitize())
        {
            return false;
        }

        // The line runs through the clicked pixel, from the near side of the view frustum to the
        // far side.
        Line ray = viewport.ClientToWorld(mouse);

        if (!ray.IsValid)
        {
            return false;
        }

        var rayDir = ray.To - ray.From;
        if (!rayDir.Unitize())
        {
            return false;
        }

        double axisRayDot = axisUnit * rayDir;
        double denom = 1.0 - axisRayDot * axisRayDot;
        // denom equals the squared sine of the angle between ray and axis, so it nears 0 as they
        // become parallel.
        if (Math.Abs(denom) <= ParallelTolerance)
        {
            return false;
        }

        Vector3d originFromRay = origin - ray.From;
        double axisOrigin = axisUnit * originFromRay;
        double rayOrigin = rayDir * originFromRay;
        parameter = (axisRayDot * rayOrigin - axisOrigin) / denom;
        // Rejects NaN or infinite results.
        return RhinoMath.IsValidDouble(parameter);
    }

    private static WindManager? GetWindManager()
    {
        // Null until the analysis manager collection is initialized; every caller then does
        // nothing.
        return SyrarixData.InitializedAnalysisManagerCollection?.WindManager;
    }

    private static bool IsRhinoCommandActive()
    {
        return Command.InCommand();
    }
}
