namespace syrarix.Core.Geometry;

/// <summary>
/// CIE Standard Sky type enumeration.
/// Values must match the C++ CIESkyType enum exactly.
/// </summary>
public enum CieSkyType : int
{
    /// <summary>
    /// Numbers must match the native sky type enum; add new sky types with explicit values.
    /// </summary>
    StandardOvercast = 0,
}
