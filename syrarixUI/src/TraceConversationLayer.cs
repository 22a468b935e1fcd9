/*
 * Hosts floating conversation windows over the whole area it is given and keeps them in a z-order
 * list whose last entry is topmost. Windows are added, raised and removed through this layer,
 * which keeps that list and the child collection in step and requests a new layout. Measure and
 * Arrange fit each window's requested size between its minimum and the available area less an
 * 8-unit margin per side. They then keep its position inside that margin and write the clamped
 * values back into the window.
 */
namespace syrarix.UI;

internal sealed class TraceConversationLayer : Core.Panel
{
    private const float Margin = 8f;
    /// <summary>
    /// Index 0 is the bottom window and the last entry is topmost; hit testing walks the list from
    /// the end.
    /// </summary>
    private readonly List<TraceConversationWindow> _windows = [];

    /// <summary>
    /// A new window goes on top at whatever Position it holds, which defaults to (0,0) until the
    /// next Arrange clamps it to (8,8).
    /// </summary>
    public void AddWindow(TraceConversationWindow window)
    {
        _windows.Add(window);
        AddChild(window);
        NeedsLayout?.Invoke();
        MarkDirty();
    }

    public void ClearWindows()
    {
        // Each removed window is disposed, and that also disposes its chat session.
        foreach (var window in _windows.ToArray())
        {
            Children.Remove(window);
            window.Dispose();
        }

        _windows.Clear();
        NeedsLayout?.Invoke();
        MarkDirty();
    }

    public void BringToFront(TraceConversationWindow window)
    {
        // Windows not in the list are ignored; otherwise the window moves to the end of both
        // lists, so it is drawn last and hit first.
        if (!_windows.Remove(window)) return;

        _windows.Add(window);
        Children.Remove(window);
        AddChild(window);
        MarkDirty();
    }

    public void RefreshTheme()
    {
        foreach (var window in _windows)
        {
            window.RefreshTheme();
        }

        MarkDirty();
    }

    public Core.Control? HitInteractive(System.Drawing.PointF localPoint)
    {
        if (!Visible) return null;
        if (localPoint.X < 0
            || localPoint.X >= Bounds.Width
            || localPoint.Y < 0
            || localPoint.Y >= Bounds.Height)
        {
            return null;
        }

        // The topmost window containing the point is tried first; if it yields no interactive
        // control, windows beneath it are still tried.
        for (var i = _windows.Count - 1; i >= 0; i--)
        {
            var window = _windows[i];
            if (!window.Visible) continue;
            if (localPoint.X < window.Bounds.Left
                || localPoint.X >= window.Bounds.Right
                || localPoint.Y < window.Bounds.Top
                || localPoint.Y >= window.Bounds.Bottom)
            {
                continue;
            }

            var childPoint = new System.Drawing.PointF(
                localPoint.X - window.Bounds.Left,
                localPoint.Y - window.Bounds.Top);
            var hit = window.HitInteractive(childPoint);
            if (hit is not null) return hit;
        }

        return null;
    }

    public override void Measure(System.Drawing.SizeF availableSize)
    {
        // The layer claims the full available size so windows can be placed anywhere inside it.
        DesiredSize = availableSize;
        foreach (var window in _windows)
        {
            var measuredSize = GetClampedSize(
                availableSize,
                window.WindowSize,
                window.MinWindowWidth,
                window.MinWindowHeight);
            window.Measure(measuredSize);
        }
    }

    public override void Arrange(System.Drawing.RectangleF finalRect)
    {
        Bounds = finalRect;
        foreach (var window in _windows)
        {
            var size = GetClampedSize(
                finalRect.Size,
                window.WindowSize,
                window.MinWindowWidth,
                window.MinWindowHeight);
            var position = ClampPosition(finalRect.Size, window.Position, size);
            window.Position = position;
            window.WindowSize = size;
            window.Arrange(new System.Drawing.RectangleF(position, size));
        }
    }

    private static System.Drawing.SizeF GetClampedSize(
        System.Drawing.SizeF availableSize,
        System.Drawing.SizeF requestedSize,
        float minWidth,
        float minHeight)
    {
        // Example: available width 300 and minimum 240 give max(240, 284) = 284, so a 320 request
        // clamps to 284. When the area is smaller than the minimum plus margins, the max falls
        // back to the minimum, so Math.Clamp never gets a max below its min.
        var maxWidth  = Math.Max(minWidth,  availableSize.Width  - (Margin * 2f));
        var maxHeight = Math.Max(minHeight, availableSize.Height - (Margin * 2f));
        return new System.Drawing.SizeF(
            Math.Clamp(requestedSize.Width,  minWidth,  maxWidth),
            Math.Clamp(requestedSize.Height, minHeight, maxHeight));
    }

    private static System.Drawing.PointF ClampPosition(
        System.Drawing.SizeF availableSize,
        System.Drawing.PointF requestedPosition,
        System.Drawing.SizeF size)
    {
        // Example: width 300 and window width 284 give maxX = max(8, 8) = 8, which pins X to 8.
        // Taking the max with Margin keeps the range valid when a window is wider than the area,
        // and it then sits at the left or top margin.
        var maxX = Math.Max(Margin, availableSize.Width  - size.Width  - Margin);
        var maxY = Math.Max(Margin, availableSize.Height - size.Height - Margin);
        return new System.Drawing.PointF(
            Math.Clamp(requestedPosition.X, Margin, maxX),
            Math.Clamp(requestedPosition.Y, Margin, maxY));
    }
}
