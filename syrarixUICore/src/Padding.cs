namespace syrarix.UI.Core;

/// <summary>
/// Space on the four sides of a rectangle. default(Padding) is zero on every side.
/// </summary>
public readonly record struct Padding(float Left, float Top, float Right, float Bottom)
{
    public Padding(float all) : this(all, all, all, all) { }

    public Padding(float horizontal, float vertical) : this(horizontal, vertical, horizontal, vertical) { }
}
