/*
 * Vertical alignments; Middle and Fill alias Center and Stretch.
 */
namespace syrarix.UI.Core;

public enum VerticalAlignment
{
    Top,
    Center,
    Bottom,
    Stretch,
    Middle = Center,
    Fill = Stretch
}
