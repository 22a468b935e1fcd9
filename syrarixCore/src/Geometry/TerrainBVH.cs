using System;

namespace syrarix.Core.Geometry;

/// <summary>
/// Represents a native BVH acceleration structure over a terrain mesh,
/// used for spatial queries.
/// </summary>
public class TerrainBVH : IDisposable
{
    private IntPtr _handle;
    private bool _disposed;
    private readonly SculptSurface _surface;

    public IntPtr Handle => _handle;

    public TerrainBVH(CoreMesh terrainMesh)
    {
        if (terrainMesh == null) throw new ArgumentNullException(nameof(terrainMesh));
        // The handle may be zero if building fails; check IsValid before using Handle.
        _handle = NativeMethods.BuildTerrainBVH(terrainMesh.NativePtr);
        _surface = SculptSurface.FromMesh(terrainMesh);
    }

    /// <summary>
    /// Nearest hit of the ray on the terrain; <paramref name="hit"/> is left as it was on a miss.
    /// </summary>
    public bool TryRaycast(SculptPoint origin, SculptPoint direction, ref SculptHit hit)
    {
        if (!SculptSurface.Raycast(_surface.Positions, _surface.Indices, origin, direction, out var found))
            return false;
        hit = found;
        return true;
    }

    public bool IsValid => _handle != IntPtr.Zero;

    public void Dispose()
    {
        // Clearing the handle after destroy makes repeated Dispose and finalizer calls no-ops.
        if (!_disposed && _handle != IntPtr.Zero)
        {
            NativeMethods.DestroyTerrainBVH(_handle);
            _handle = IntPtr.Zero;
        }
        _disposed = true;
        GC.SuppressFinalize(this);
    }

    ~TerrainBVH()
    {
        Dispose();
    }
}
