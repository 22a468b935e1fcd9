namespace syrarix.UI.Core;

/// <summary>
/// A key press routed from the focused control up its parents, or through the tree when nothing
/// has focus; a handler that sets Handled stops it.
/// </summary>
public class KeyEvent
{
    public ControlKey Key { get; set; }
    public bool Shift { get; set; }
    public bool Control { get; set; }
    public bool Alt { get; set; }
    public bool Handled { get; set; }
}
