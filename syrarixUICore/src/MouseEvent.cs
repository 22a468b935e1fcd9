using System.Drawing;

namespace syrarix.UI.Core;

/// <summary>
/// A pointer event routed through a control tree. One instance bubbles from the hit control to
/// its ancestors: Location is rewritten to each receiver's local space, and a handler that sets
/// Handled stops the bubbling.
/// </summary>
public class MouseEvent
{
    public PointF Location { get; set; }
    /// <summary>
    /// Screen position when the host supplied one (HasScreenLocation), else the root position.
    /// </summary>
    public PointF ScreenLocation { get; set; }
    public bool HasScreenLocation { get; set; }
    public MouseButton Button { get; set; }
    public int ClickCount { get; set; }
    /// <summary>
    /// Wheel delta; positive scrolls up.
    /// </summary>
    public float Delta { get; set; }
    public bool Shift { get; set; }
    public bool Control { get; set; }
    public bool Alt { get; set; }
    public bool Handled { get; set; }
}
