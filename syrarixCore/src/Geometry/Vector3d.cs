/*
 * Mutable double-precision 3D vector with a sentinel constant that marks it as unset.
 */
namespace syrarix.Core.Geometry;

/// <summary>
/// Represents a 3D double vector.
/// </summary>
public struct Vector3d
{
    public const double UNSET_VALUE = -1.234321012343210E+308;

    public double X;
    public double Y;
    public double Z;

    /// <summary>
    /// Only X is compared with the sentinel, so Y and Z do not affect the result.
    /// </summary>
    public bool IsUnset => X == UNSET_VALUE;

    public static readonly Vector3d Zero = new Vector3d(0, 0, 0);

    public Vector3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public override string ToString()
    {
        return $"({X}, {Y}, {Z})";
    }
}
