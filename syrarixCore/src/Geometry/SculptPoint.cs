namespace syrarix.Core.Geometry;

/// <summary>
/// Double-precision point or direction used by the sculpt brush, kept apart from the host's
/// geometry types so the core stays platform free.
/// </summary>
public readonly record struct SculptPoint(double X, double Y, double Z)
{
    public static SculptPoint operator +(SculptPoint a, SculptPoint b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static SculptPoint operator -(SculptPoint a, SculptPoint b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static SculptPoint operator *(SculptPoint a, double s) => new(a.X * s, a.Y * s, a.Z * s);
}

/// <summary>
/// Surface hit of a ray: the point, the surface normal there and the distance along the ray.
/// </summary>
public readonly record struct SculptHit(SculptPoint Point, SculptPoint Normal, double Distance);
