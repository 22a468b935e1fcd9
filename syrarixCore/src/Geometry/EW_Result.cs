namespace syrarix.Core.Geometry;

/// <summary>
/// Result codes returned by native mesh operations.
/// </summary>
public enum EW_Result
{
    /// <summary>
    /// Native return codes: zero is success and every failure is negative.
    /// </summary>
    Success = 0,
    ErrorNullMesh = -1,
    ErrorInvalidUVs = -2,
    ErrorUnknown = -99
}
