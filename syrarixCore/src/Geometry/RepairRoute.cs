namespace syrarix.Core.Geometry;

/// <summary>
/// The default zero value is FullRepair.
/// </summary>
public enum RepairRoute
{
    /// <summary>
    /// Mostly clean geometry — run the full repair pipeline.
    /// </summary>
    FullRepair = 0,

    /// <summary>
    /// Geometry that cannot be repaired.
    /// </summary>
    Unrepairable = 1,
}
