using System;
using SkiaSharp;

namespace syrarix.UI.Core;

/// <summary>
/// Mouse wheel latching state shared by the input routing of all control trees.
/// </summary>
public partial class Control
{
    /// <summary>
    /// Wheel events this close together continue to the previous handler.
    /// </summary>
    private const long WheelLatchMilliseconds = 500;
    static Control? _wheelLatchTarget;
    static long _lastWheelTicks;
    /// <summary>
    /// Replaceable clock, so latch timing can be tested without real delays.
    /// </summary>
    internal static Func<long> WheelClock { get; set; } = () => Environment.TickCount64;
}
