/*
 * Two layout directions; Vertical is 0, so it is the default.
 */
namespace syrarix.UI.Core;

public enum Orientation
{
    Vertical,
    Horizontal
}
