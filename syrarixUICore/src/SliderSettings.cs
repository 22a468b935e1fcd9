/*
 * Immutable slider configuration record, set only through object initializers; nullable members
 * stay null when left out.
 */
using syrarix.Data;

namespace syrarix.UI.Core;

public sealed record SliderSettings
{
    public double Minimum
    {
        get;
        init;
    }

    public double Maximum
    {
        get;
        init;
    }

    public double? Increment
    {
        get;
        init;
    }

    public Unit? DisplayUnit
    {
        get;
        init;
    }

    public int? DecimalPlaces
    {
        get;
        init;
    }

    /// <summary>
    /// Defaults to true when an initializer omits it, unlike the nullable members.
    /// </summary>
    public bool ShowValue { get; init; } = true;

    public bool? AllowWrapping
    {
        get;
        init;
    }

    public double? DragUnitsPerPixel
    {
        get;
        init;
    }

    public double? WheelIncrement
    {
        get;
        init;
    }
}
