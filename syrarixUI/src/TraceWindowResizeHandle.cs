/*
 * A corner grip that resizes its window, following the same press, move and release cycle as the
 * drag handle. It raises ResizeStarted and Resized instead and shows the ResizeSE cursor on hover
 * and during a resize. When the pointer leaves without resizing, the cursor goes back to IBeam.
 * Deltas come from global positions, so the grip moving as the window grows does not distort them.
 */
using System.Drawing;
using SkiaSharp;

using syrarix.UI.Core;

namespace syrarix.UI;

internal sealed class TraceWindowResizeHandle : Core.Panel
{
    public event Action? ResizeStarted;
    public event Action<SizeF>? Resized;

    private bool _isDragging;
    private bool _isHovering;
    private PointF _lastGlobalPoint;

    protected override bool HandlesMouseDown => true;
    protected override bool HandlesMouseMove => true;
    protected override bool HandlesMouseUp => true;

    public TraceWindowResizeHandle()
    {
        BackgroundColor = SKColors.Transparent;

        MouseLeave.Subscribe(_ =>
        {
            if (_isDragging) return;

            // IBeam matches the cursor the window uses over its conversation area.
            if (_isHovering)
            {
                _isHovering = false;
                CursorChanged?.Invoke(Core.CursorType.IBeam);
            }
        });
    }

    protected override void OnMouseDown(MouseEvent e)
    {
        // Only the left button starts a resize; other buttons are left unhandled.
        if (e.Button != MouseButton.Left) return;

        _isDragging = true;
        _lastGlobalPoint = ToGlobal(e.Location);
        ResizeStarted?.Invoke();
        CursorChanged?.Invoke(Core.CursorType.ResizeSE);
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEvent e)
    {
        if (!_isHovering && !_isDragging)
        {
            _isHovering = true;
            CursorChanged?.Invoke(Core.CursorType.ResizeSE);
        }

        if (!_isDragging) return;

        var currentGlobalPoint = ToGlobal(e.Location);
        var delta = new SizeF(
            currentGlobalPoint.X - _lastGlobalPoint.X,
            currentGlobalPoint.Y - _lastGlobalPoint.Y);
        _lastGlobalPoint = currentGlobalPoint;

        // Changes of 0.1 or less on both axes are discarded while the reference point still moves
        // on, so they are lost rather than summed.
        if (Math.Abs(delta.Width) > 0.1f || Math.Abs(delta.Height) > 0.1f)
        {
            Resized?.Invoke(delta);
        }

        CursorChanged?.Invoke(Core.CursorType.ResizeSE);
        e.Handled = true;
    }

    protected override void OnMouseUp(MouseEvent e)
    {
        if (!_isDragging || e.Button != MouseButton.Left) return;

        _isDragging = false;
        ReleaseMouse();
        CursorChanged?.Invoke(Core.CursorType.ResizeSE);
        e.Handled = true;
    }

    public override void Draw(SKCanvas canvas)
    {
        if (!Visible) return;

        using var gripPaint = new SKPaint
        {
            Color = Core.StyleManager.GetColor(Core.ColorKey.TextSecondary).WithAlpha(230),
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.4f,
            StrokeCap = SKStrokeCap.Round
        };
        // The grip is drawn as three diagonal strokes from the bottom edge (y = height − 4) to the
        // right edge (x = width − 4). They span 6, 10 and 2 units and fill the corner of the 18×18
        // slot.
        canvas.DrawLine(Bounds.Width - 10f, Bounds.Height - 4f, Bounds.Width - 4f, Bounds.Height - 10f, gripPaint);
        canvas.DrawLine(Bounds.Width - 14f, Bounds.Height - 4f, Bounds.Width - 4f, Bounds.Height - 14f, gripPaint);
        canvas.DrawLine(Bounds.Width - 6f, Bounds.Height - 4f, Bounds.Width - 4f, Bounds.Height - 6f, gripPaint);

        IsDirty = false;
    }
}
