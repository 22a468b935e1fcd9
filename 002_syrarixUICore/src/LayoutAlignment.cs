namespace syrarix.UI.Core;

/// <summary>
/// Start is the zero value and so the default alignment.
/// </summary>
public enum LayoutAlignment
{
    Start,
    Center,
    End,
    SpaceBetween,
    SpaceAround,
    CenterMaxSpacing
}
