/*
 * A public three-way dock choice; None is the zero default.
 */
namespace syrarix.UI;

public enum PopupDockTarget
{
    None,
    Viewport,
    MainWindowClient
}
