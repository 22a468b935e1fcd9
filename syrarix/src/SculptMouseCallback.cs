using System;
using System.Runtime.InteropServices;
using syrarix.Core.Geometry;
using Rhino;
using Rhino.Display;
using Rhino.UI;

namespace syrarix;

/// <summary>
/// Mouse input for the sculpt tools. Click-drag paints; moving without a drag hovers, letting the brush footprint
/// follow the cursor over the surface. Alt-dragging scales the radius exponentially and shifts the strength linearly
/// instead. Clicks are always cancelled, so Rhino's rubber band never bobs behind an editor and opens its properties
/// panel; a hover without a stroke is left to Rhino.
/// </summary>
internal sealed class SculptMouseCallback : MouseCallback
{
    /// <summary>Whether the left button is down, asked of the system because the callback does not say.</summary>
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    /// <summary>
    /// The high bit of the returned state is set while the key is held.
    /// </summary>
    internal static bool LeftDown => (GetAsyncKeyState(0x01) & 0x8000) != 0;

    private static bool AltDown => (GetAsyncKeyState(0x12) & 0x8000) != 0;

    private readonly TerrainSculptTool _tool;
    private bool _adjusting;
    private System.Drawing.Point _previous;
    private System.Drawing.Point _adjustStart;
    private double _radius;
    private double _strength;

    internal SculptMouseCallback(TerrainSculptTool tool) => _tool = tool;

    /// <summary>Forgets a pending Alt adjustment, for when the gesture it belonged to is handed back to Rhino.</summary>
    internal void Reset() => _adjusting = false;

    protected override void OnMouseDown(MouseCallbackEventArgs e)
    {
        if (e.MouseButton != MouseButton.Left || _tool.ActiveModifier == null) return;
        _previous = e.ViewportPoint;
        _tool.SetView(e.View);

        if (AltDown)
        {
            // Alt-dragging like Photoshop's bracket keys: the drag scales the radius exponentially from where it
            // began, so it stays multiplicative after a negative excursion, and shifts the strength linearly.
            // No pick, no stroke; the brush tracks the cursor underneath.
            // The click also lands on the grid, so the cursor is described before the panel is shown: the panel
            // opening under a stationary mouse never fires a move, and the footprint would keep to the start point.
            _tool.MoveBrushCursor(e.View, e.ViewportPoint);
            _adjusting = true;
            // Deltas are measured from the press, not the previous move, so returning the cursor
            // to its start restores the original values.
            _adjustStart = e.ViewportPoint;
            // The starting values are captured once; each move recomputes from them rather than
            // compounding on the last result.
            _radius = _tool.Brush.Radius.CurrentValue;
            _strength = _tool.Brush.Strength.CurrentValue;
            _tool.ShowBrushControls();
            e.Cancel = true;
            return;
        }

        // Held before the grid finishes building, or while no point can be unprojected, the click is absorbed here
        // rather than handed to Rhino, which would start a rubber-band selection with a properties panel bobbing
        // behind the sculpt editor.
        if (!_tool.Ready)
        {
            e.Cancel = true;
            return;
        }

        if (_tool.Pick(e.View, e.ViewportPoint, out SculptHit hit))
            _tool.BeginStroke(hit, e.ShiftKeyDown, e.CtrlKeyDown);
        else
            _tool.Miss();       // between the viewports; the cursor disc hides until the mouse comes back
        e.Cancel = true;
    }

    protected override void OnMouseMove(MouseCallbackEventArgs e)
    {
        // Mouse down bails out on the same condition, so no stroke or adjustment can be live here.
        if (_tool.ActiveModifier == null) return;       // a move that outlived the drag, from the overlay's side

        if (_adjusting)
        {
            // The pointer may have left the viewport without its release reaching here, so the held button is
            // asked of the system: still held, a drag that wandered out of the window; released outside it, over
            // Rhino's panel or off the application, when the release that ended the adjustment never arrived.
            // Either way the adjustment is over.
            if (!LeftDown)
            {
                _adjusting = false;
                return;
            }
            // Radius scales by e^(dx/100) from the value captured at the press, so 100 px right
            // multiplies it by about 2.72 and 100 px left divides by the same; the result stays
            // positive for any drag.
            _tool.Brush.Radius.CurrentValue = _radius * Math.Exp((e.ViewportPoint.X - _adjustStart.X) * 0.01);
            // Screen Y grows downward, so dragging up raises the strength: 200 px up adds 1.0 to
            // the value captured at the press.
            _tool.Brush.Strength.CurrentValue = _strength - (e.ViewportPoint.Y - _adjustStart.Y) * 0.005;
            e.Cancel = true;
            return;
        }

        if (!_tool.Ready)
        {
            // Between the grid's deployment and any dome: no pick yet, but the footprint should still track the
            // cursor rather than sit where it first appeared, shown on nothing until the next move.
            _tool.MoveBrushCursor(e.View, e.ViewportPoint);
            return;
        }
        // Stationary reports during a stroke sample nothing; the surface is unchanged.
        if (e.ViewportPoint == _previous && _tool.StrokeActive)
        {
            e.Cancel = true;
            return;
        }
        _previous = e.ViewportPoint;
        if (_tool.Pick(e.View, e.ViewportPoint, out SculptHit hit))
        {
            if (_tool.StrokeActive) _tool.ContinueStroke(hit, e.ShiftKeyDown, e.CtrlKeyDown);
        }
        else
            _tool.Miss();
        // Cancelled only while a stroke runs, so a plain hover still reaches Rhino.
        if (_tool.StrokeActive) e.Cancel = true;    // a stroke owns the cursor; hovering lets it go to Rhino
    }

    protected override void OnMouseUp(MouseCallbackEventArgs e)
    {
        if (e.MouseButton != MouseButton.Left) return;
        // Read before the flags are cleared and the stroke ended, or the release that finished a
        // drag would never be cancelled.
        bool claimed = _adjusting || _tool.StrokeActive;
        _adjusting = false;
        // Called on every left release, including one with no stroke, since a stroke may have
        // begun elsewhere.
        _tool.EndStroke();
        // A release that ends no gesture of ours is left to Rhino.
        if (claimed) e.Cancel = true;
    }
}
