/*
 * Wraps a native session built from a base terrain mesh and a structure mesh, so that many terrain
 * variants can be produced from one setup. All four public update methods lead into TryUpdateCore.
 * The throwing variants call the Try variants and turn a failure into an exception. TryUpdateCore
 * copies the managed options into a native struct and calls one of two native entry points,
 * depending on whether a transform was given. It then wraps the returned pointer in a new
 * CoreMesh. Dispose releases the native session once, and the finalizer calls Dispose as a
 * fallback.
 */
using System;
using System.Text;

namespace syrarix.Core.Geometry;

/// <summary>
/// Persistent native session for embedding one structure into many terrain variants.
/// </summary>
public sealed class TerrainStructureEmbeddingSession : IDisposable
{
    private IntPtr _nativePtr;
    private bool _disposed;

    public TerrainStructureEmbeddingSession(CoreMesh baseMesh, CoreMesh structure)
    {
        if (baseMesh == null) throw new ArgumentNullException(nameof(baseMesh));
        if (structure == null) throw new ArgumentNullException(nameof(structure));
        // A zero NativePtr is treated as a disposed mesh, so the native create call never receives
        // a null handle.
        if (baseMesh.NativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(baseMesh));
        if (structure.NativePtr == IntPtr.Zero) throw new ObjectDisposedException(nameof(structure));
        _nativePtr = NativeMethods.CreateTerrainStructureEmbedSession(baseMesh.NativePtr, structure.NativePtr);
        // Native creation reports failure only by returning a zero pointer, with no status or
        // message, so the constructor throws rather than keep an unusable session.
        if (_nativePtr == IntPtr.Zero)
            throw new InvalidOperationException("Could not create the native terrain structure embedding session.");
    }

    /// <summary>Creates a terrain variant and returns a new CoreMesh owned by the caller.</summary>
    public CoreMesh Update(out bool topologyReused, TerrainStructureEmbeddingOptions options = null)
    {
        // On failure the native status and error text are put into the exception message.
        if (TryUpdate(out CoreMesh result, out var status, out var message, out topologyReused, options))
            return result;
        throw new InvalidOperationException($"Terrain structure embedding failed ({status}): {message}");
    }

    /// <summary>
    /// Calls the overload above and discards topologyReused.
    /// </summary>
    public CoreMesh Update(TerrainStructureEmbeddingOptions options = null)
        => Update(out _, options);

    /// <summary>
    /// Updates the terrain with a new world transform for the structure,
    /// given as a row-major 4x4 matrix of 16 values.
    /// </summary>
    public CoreMesh UpdateTransformed(double[] structureTransformRowMajor, out bool topologyReused,
        TerrainStructureEmbeddingOptions options = null, bool prepareTopology = true)
    {
        if (TryUpdateTransformed(structureTransformRowMajor, out CoreMesh result, out var status,
                out var message, out topologyReused, options, prepareTopology))
            return result;
        throw new InvalidOperationException($"Terrain structure embedding failed ({status}): {message}");
    }

    /// <summary>
    /// Calls the overload above and discards topologyReused.
    /// </summary>
    public CoreMesh UpdateTransformed(double[] structureTransformRowMajor,
        TerrainStructureEmbeddingOptions options = null, bool prepareTopology = true)
        => UpdateTransformed(structureTransformRowMajor, out _, options, prepareTopology);

    public bool TryUpdate(out CoreMesh result, out EmbedStructureStatus status,
        out string errorMessage, out bool topologyReused,
        TerrainStructureEmbeddingOptions options = null)
    {
        // A null transform makes TryUpdateCore use the untransformed native entry point.
        return TryUpdateCore(null, out result, out status, out errorMessage, out topologyReused, options);
    }

    public bool TryUpdateTransformed(double[] structureTransformRowMajor, out CoreMesh result,
        out EmbedStructureStatus status, out string errorMessage, out bool topologyReused,
        TerrainStructureEmbeddingOptions options = null, bool prepareTopology = true)
    {
        // A null or wrongly sized matrix throws here instead of returning false, so the Try form
        // covers only native failure.
        if (structureTransformRowMajor == null) throw new ArgumentNullException(nameof(structureTransformRowMajor));
        if (structureTransformRowMajor.Length != 16)
            throw new ArgumentException("A row-major 4x4 matrix requires exactly 16 values.", nameof(structureTransformRowMajor));
        return TryUpdateCore(structureTransformRowMajor, out result, out status,
            out errorMessage, out topologyReused, options, prepareTopology);
    }

    private bool TryUpdateCore(double[] structureTransformRowMajor, out CoreMesh result,
        out EmbedStructureStatus status, out string errorMessage, out bool topologyReused,
        TerrainStructureEmbeddingOptions options, bool prepareTopology = true)
    {
        // A disposed session throws here, before any native call.
        if (_disposed || _nativePtr == IntPtr.Zero)
            throw new ObjectDisposedException(nameof(TerrainStructureEmbeddingSession));
        // A null options argument falls back to a default-constructed options object.
        if (options == null) options = new TerrainStructureEmbeddingOptions();

        // The native struct takes flags as ints, so each bool is passed as 1 or 0.
        var nativeOptions = new NativeMethods.EmbedTerrainStructureOptions
        {
            CutAngleDegrees = options.CutAngleDegrees,
            FillAngleDegrees = options.FillAngleDegrees,
            SnapTolerance = options.SnapTolerance,
            CornerAngleStepDegrees = options.CornerAngleStepDegrees,
            MaxProjectionDistance = options.MaxProjectionDistance,
            Parallel = options.Parallel ? 1 : 0,
            FuseToe = options.FuseToe ? 1 : 0,
            FuseWidth = options.FuseWidth,
            FuseSegments = options.FuseSegments,
            FusePinch = options.FusePinch
        };

        // The capacity 2048 matches the size passed to native code as the most text it may write.
        var error = new StringBuilder(2048);
        int statusValue;
        int reused;
        IntPtr ptr;
        if (structureTransformRowMajor == null)
        {
            ptr = NativeMethods.UpdateTerrainStructureEmbedSession(
                _nativePtr, in nativeOptions, out statusValue, out reused, error, 2048);
        }
        else
        {
            ptr = NativeMethods.UpdateTerrainStructureEmbedSessionTransformed(
                _nativePtr, structureTransformRowMajor, prepareTopology ? 1 : 0,
                in nativeOptions, out statusValue, out reused, error, 2048);
        }
        // The int goes through byte before the enum cast, so only its low 8 bits survive; for
        // example, 259 becomes 3.
        status = (EmbedStructureStatus)(byte)statusValue;
        topologyReused = reused != 0;
        // The status, topologyReused and error text are set on success and on failure alike, so
        // callers can read them either way.
        errorMessage = error.ToString();
        // Success depends only on the pointer; the status value is not checked here.
        if (ptr == IntPtr.Zero)
        {
            result = null;
            return false;
        }
        result = new CoreMesh(ptr);
        return true;
    }

    public void Dispose()
    {
        // The pointer is cleared after destroy, so a second Dispose call or the finalizer skips
        // the native release.
        if (!_disposed && _nativePtr != IntPtr.Zero)
        {
            NativeMethods.DestroyTerrainStructureEmbedSession(_nativePtr);
            _nativePtr = IntPtr.Zero;
        }
        _disposed = true;
        GC.SuppressFinalize(this);
    }

    ~TerrainStructureEmbeddingSession() => Dispose();
}
