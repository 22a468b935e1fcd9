/*
 * Handles left-button pressing, dragging and hovering in Rhino viewports over the selectors in
 * SyrarixData.ObjectSelectors. A press on a grip of a selected selector, or on the collision mesh
 * of an unselected one, stores that selector in _current and arms a possible click. Moving more
 * than 4 pixels turns the press into a drag. Each later move turns mouse travel into world
 * offsets, which are applied through the pressed grip or the hovered face. Without a drag, a move
 * only updates hover state and the cursor. A release notifies the selector, clears the drag state,
 * and then either selects the clicked object or clears the document selection.
 */
using syrarix.Data;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.UI;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Point = System.Drawing.Point;

namespace syrarix;

/// <summary>
/// The fields hold the state of one press, move and release cycle, and OnMouseUp clears it at the
/// end.
/// </summary>
internal class ObjectGripsMouseCallback : MouseCallback
{
    /// <summary>
    /// Win32 calls used to change the cursor while hovering; LoadCursor with a zero instance loads
    /// a system cursor by its numeric id.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint LoadCursor(nint hInstance, int lpCursorName);

    [DllImport("user32.dll")]
    private static extern bool SetCursor(nint hCursor);

    private enum DragMode
    {
        None,
        Resize,
        TranslateXY,
        Rotate,
        Height,
        TranslateZ
    }

    private SyrarixSelector _current;
    private Point _startMouse;
    private Point _lastMouse;
    /// <summary>
    /// True from a press on a selector until the mouse moves more than 4 pixels or the button is
    /// released; a release while it is still true counts as a click.
    /// </summary>
    private bool _potentialClick;
    /// <summary>
    /// Set once a press becomes a drag; only OnMouseUp clears it.
    /// </summary>
    private bool _dragging;
    private DragMode _dragMode;

    protected override void OnMouseMove(MouseCallbackEventArgs e)
    {
        base.OnMouseMove(e);

        // Ignores events from a view whose main viewport is not the document's active viewport.
        if (e.View.MainViewport.Id != e.View.Document.Views.ActiveView.ActiveViewportID)
            return;

        if (_potentialClick)
        {
            // Straight-line pixel distance from the press point; for example, a move of 3 by 3
            // pixels gives about 4.24, which starts a drag. The move that starts the drag applies
            // no offset, because _lastMouse is reset to it.
            int deltaX = Math.Abs(e.ViewportPoint.X - _startMouse.X);
            int deltaY = Math.Abs(e.ViewportPoint.Y - _startMouse.Y);
            double distance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);

            if (distance > 4)
            {
                _dragging = true;
                _potentialClick = false;
                _lastMouse = e.ViewportPoint;
                e.Cancel = true;
                return;
            }
        }

        if (_dragging && _current != null)
        {
            var viewport = e.View.ActiveViewport;
            // Mouse rays at the previous and current positions, so offsets are measured move by
            // move rather than from the press point.
            var fromNearLine = viewport.ClientToWorld(_lastMouse);
            var toNearLine = viewport.ClientToWorld(e.ViewportPoint);

            // s is the world offset between the points where the two rays meet the horizontal
            // plane through the selector's center; if either ray misses the plane, s stays zero.
            var worldXY = new Plane(_current.Center, Vector3d.ZAxis);
            var s = new Vector3d();
            if (Intersection.LinePlane(fromNearLine, worldXY, out var a) && Intersection.LinePlane(toNearLine, worldXY, out var b))
                s = toNearLine.PointAt(b) - fromNearLine.PointAt(a);

            // zMove is the same offset measured on the plane through the camera target, normal to
            // the view direction; the cases below project it onto CameraUp.
            var view = new Plane(viewport.CameraTarget, viewport.CameraDirection);

            var zMove = new Vector3d();
            if (Intersection.LinePlane(fromNearLine, view, out var c) && Intersection.LinePlane(toNearLine, view, out var d))
                zMove = toNearLine.PointAt(d) - fromNearLine.PointAt(c);

            // A selected selector responds through the grip picked at press time: grips 0 to 3
            // move one side, 4 moves horizontally, 6 changes the height and 7 moves vertically;
            // any other grip does nothing.
            if (_current.Selected)
            {
                switch (_current.SelectedGripIndex)
                {
                    case 0:
                    case 1:
                    case 2:
                    case 3:
                        _current.SetSide(s, _current.SelectedGripIndex);
                        break;
                    case 4:
                        _current.SetPosition(s.X, s.Y, 0);
                        break;
                    case 6:
                        // Only the part of the camera-plane travel along the camera up direction
                        // counts, with its sign. For example, 10 units of camera-plane travel with
                        // the mouse moving straight up gives +10.
                        _current.SetHeight(zMove * viewport.CameraUp);
                        break;
                    case 7:
                        _current.SetPosition(0, 0, zMove * viewport.CameraUp);
                        break;
                }
                _lastMouse = e.ViewportPoint;
                e.Cancel = true;
                return;
            }

            // An unselected selector responds through the face recorded while hovering; vertical
            // changes also add up in DragVector, which OnMouseUp resets to zero.
            int face = _current.HitFace;
            switch (face)
            {
                case 0:
                    _current.SetPosition(0, 0, zMove * viewport.CameraUp);
                    _current.DragVector += new Vector3d(0, 0, zMove * viewport.CameraUp);
                    break;
                case 1:
                    _current.SetHeight(zMove * viewport.CameraUp);
                    _current.DragVector += new Vector3d(0, 0, zMove * viewport.CameraUp);
                    break;
                case 2:
                case 3:
                case 4:
                case 5:
                    // Side faces 2, 3, 4 and 5 map to sides 3, 0, 1 and 2 through (face + 1) % 4,
                    // and only while no corner is hovered.
                    if (_current.HoveredCorner == 0)
                        _current.SetSide(s, (face + 1) % 4);
                    break;
            }

            _lastMouse = e.ViewportPoint;
            e.Cancel = true;
            return;
        }

        // Hover pass, reached only when no drag is active.
        var line = e.View.ActiveViewport.ClientToWorld(e.ViewportPoint);

        foreach (var selector in SyrarixData.ObjectSelectors)
        {
            if (selector.Selected)
            {
                for (int i = 0; i < selector.Grips.Length; i++)
                {
                    // Grip 5 is never hovered here, though a press can still pick it. HitGripIndex
                    // ends as the first grip hit, or -1 if none is hit.
                    if (i == 5) continue;

                    if (Intersection.MeshLine(selector.Grips[i], line).Length > 0)
                    {
                        selector.HitGripIndex = i;
                        SetCursor(LoadCursor(nint.Zero, 32649));
                        break;
                    }
                    selector.HitGripIndex = -1;
                }
                continue;
            }

            // The last point and face returned become the hit. The loop returns at the first
            // hovered selector, so later selectors keep their previous hover state.
            var points = Intersection.MeshLine(selector.CollisionMesh, line, out var faceIndices);
            if (points.Length > 0)
            {
                selector.Hovered = true;
                selector.SetHitFromCollisionFace(faceIndices.Last(), points.Last());
                selector.PickSideAction();
                SetCursor(LoadCursor(nint.Zero, 32649));
                return;
            }
            selector.Hovered = false;
            selector.HitPoint = Point3d.Unset;
        }
    }

    protected override void OnMouseDown(MouseCallbackEventArgs e)
    {
        base.OnMouseDown(e);

        if (e.MouseButton != MouseButton.Left) return;

        var line = e.View.ActiveViewport.ClientToWorld(e.ViewportPoint);

        foreach (var selector in SyrarixData.ObjectSelectors)
        {
            if (selector.Selected)
            {
                for (int i = 0; i < selector.Grips.Length; i++)
                {
                    // The break ends only the grip loop; scanning continues with later selectors,
                    // which can replace _current.
                    if (Intersection.MeshLine(selector.Grips[i], line).Length > 0)
                    {
                        _current = selector;
                        _current.SelectedGripIndex = i;
                        _potentialClick = true;
                        _startMouse = e.ViewportPoint;
                        _lastMouse = e.ViewportPoint;
                        e.Cancel = true;
                        break;
                    }
                }
                continue;
            }

            // For an unselected selector, any hit on its collision mesh arms a click and ends the
            // scan.
            var x = Intersection.MeshLine(selector.CollisionMesh, line);
            if (x.Length > 0)
            {
                _current = selector;
                _potentialClick = true;
                _startMouse = e.ViewportPoint;
                _lastMouse = e.ViewportPoint;
                e.Cancel = true;
                return;
            }
        }
    }

    protected override void OnMouseUp(MouseCallbackEventArgs e)
    {
        base.OnMouseUp(e);

        if (e.MouseButton != MouseButton.Left) return;

        // Runs on every left release that follows a press on a selector, whether it was a click or
        // a drag.
        _current?.TriggerChange();

        if (_dragging)
        {
            if (_current != null) _current.DragVector = Vector3d.Zero;
            _dragging = false;
            e.Cancel = true;
        }
        else
        {
            // A release that ends no drag clears the document selection; a click on a selector
            // then selects only its object below.
            RhinoDoc.ActiveDoc?.Objects.UnselectAll();
        }

        if (_potentialClick && _current != null)
        {
            RhinoDoc.ActiveDoc?.Objects.Select(_current.Id);
            _potentialClick = false;
            e.Cancel = true;
        }

        // Ends the cycle; the next press looks up the selector again.
        _current = null;
    }
}
