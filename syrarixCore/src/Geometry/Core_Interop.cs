/*
 * Ray-hit structs: RayHit keeps native sequential field order, and HitResults holds a point and an
 * ID.
 */
using System.Runtime.InteropServices;

namespace syrarix.Core.Geometry;

[StructLayout(LayoutKind.Sequential)]
public struct RayHit
{
    /// <summary>
    /// Marshalled as one byte rather than the default four-byte bool.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public bool hit;
    public uint meshId;
    public uint faceId;
    public float u;
    public float v;
    public float tfar;
}

public struct HitResults
{
    public double X, Y, Z; 
    public int ID;
}
