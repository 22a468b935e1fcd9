/*
 * A small pill the user drags to move its window. A left press starts a drag and captures the
 * mouse, each move reports the change in global position since the previous event, and a left
 * release ends the drag. Deltas are measured in global coordinates so they stay correct while the
 * window, and this handle with it, moves under the cursor. The cursor switches between Grab on
 * hover, Move while dragging, and IBeam once hovering ends.
 */
using System.Drawing;
using SkiaSharp;

using syrarix.UI.Core;

namespace syrarix.UI;

internal sealed class TraceWindowDragHandle : Core.Panel
{
    public event Action? DragStarted;
    public event Action<SizeF>? Dragged;

    private bool _isDragging;
    private bool _isHovering;
    private PointF _lastGlobalPoint;

    protected override bool HandlesMouseDown => true;
    protected override bool HandlesMouseMove => true;
    protected override bool HandlesMouseUp => true;

    public TraceWindowDragHandle()
    {
        BackgroundColor = SKColors.Transparent;

        MouseLeave.Subscribe(_ =>
        {
            // During a drag, leaving the handle does not reset the cursor or the hover state.
            if (_isDragging) return;

            if (_isHovering)
            {
                _isHovering = false;
                CursorChanged?.Invoke(Core.CursorType.IBeam);
            }
        });
    }

    protected override void OnMouseDown(MouseEvent e)
    {
        if (e.Button != MouseButton.Left) return;

        _isDragging = true;
        _lastGlobalPoint = ToGlobal(e.Location);
        DragStarted?.Invoke();
        CursorChanged?.Invoke(Core.CursorType.Move);
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEvent e)
    {
        if (!_isHovering && !_isDragging)
        {
            _isHovering = true;
            CursorChanged?.Invoke(Core.CursorType.Grab);
        }

        if (!_isDragging) return;

        var currentGlobalPoint = ToGlobal(e.Location);
        var delta = new SizeF(
            currentGlobalPoint.X - _lastGlobalPoint.X,
            currentGlobalPoint.Y - _lastGlobalPoint.Y);
        _lastGlobalPoint = currentGlobalPoint;

        // Moves of 0.1 or less on both axes are not reported, but _lastGlobalPoint still advances,
        // so they are dropped rather than accumulated.
        if (Math.Abs(delta.Width) > 0.1f || Math.Abs(delta.Height) > 0.1f)
        {
            Dragged?.Invoke(delta);
        }

        CursorChanged?.Invoke(Core.CursorType.Move);
        e.Handled = true;
    }

    protected override void OnMouseUp(MouseEvent e)
    {
        // A release is ignored unless a drag started here and it is the left button.
        if (!_isDragging || e.Button != MouseButton.Left) return;

        _isDragging = false;
        ReleaseMouse();
        CursorChanged?.Invoke(Core.CursorType.Grab);
        e.Handled = true;
    }

    public override void Draw(SKCanvas canvas)
    {
        if (!Visible) return;

        using var handlePaint = new SKPaint
        {
            Color = Core.StyleManager.GetColor(Core.ColorKey.TextSecondary).WithAlpha(210),
            IsAntialias = true,
            Style = SKPaintStyle.Fill
        };
        // A corner radius of half the height makes both ends fully round; at the 12-unit height
        // the window gives it, the radius is 6.
        canvas.DrawRoundRect(
            new SKRect(0f, 0f, Bounds.Width, Bounds.Height),
            Bounds.Height * 0.5f,
            Bounds.Height * 0.5f,
            handlePaint);

        IsDirty = false;
    }
}
