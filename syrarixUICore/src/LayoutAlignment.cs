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
    CenterMaxSpacing,
    // Other names callers use. Stretching children take the free space, so the group starts at Start.
    Left = Start,
    Right = End,
    Stretch = Start,
    Fill = Start
}
