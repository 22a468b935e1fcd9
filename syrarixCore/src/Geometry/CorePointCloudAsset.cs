/*
 * Wraps a native point-cloud asset handle to create, open and read page-based point-cloud files.
 * CreateGenerated and CreateFromXyzRgbClass write a file and return nothing, so reading it needs a
 * separate Open call, which owns the handle until Dispose. Each read first calls GetPageInfo,
 * which checks disposal and returns the page's point count. That count sizes the managed buffers
 * the native call fills, and the number of points written back is checked against it. Native
 * failures return zero or a negative count, and GetLastError turns the native message, or a
 * fallback text, into the exception text.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace syrarix.Core.Geometry;

public sealed class CorePointCloudAsset : IDisposable
{
    /// <summary>
    /// Nullable only because Dispose can release it; methods use it with ! after ThrowIfDisposed
    /// has confirmed it is non-null and valid.
    /// </summary>
    private NativeMethods.JpcAssetHandle? _handle;
    private bool _disposed;

    private CorePointCloudAsset(NativeMethods.JpcAssetHandle handle)
    {
        _handle = handle;
    }

    public static CorePointCloudAsset Open(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Point-cloud path is empty.", nameof(path));
        }

        // An invalid handle is disposed before the exception so the wrapper never holds it.
        var handle = NativeMethods.JpcOpenAsset(path);
        if (handle == null || handle.IsInvalid)
        {
            handle?.Dispose();
            throw new InvalidDataException(GetLastError("Failed to open point-cloud asset."));
        }

        return new CorePointCloudAsset(handle);
    }

    public static void CreateGenerated(
        string path,
        ulong pointCount,
        uint targetPointsPerPage = 131072,
        double spacing = 1.0,
        Guid assetGuid = default)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Point-cloud path is empty.", nameof(path));
        }

        var options = new NativeMethods.JpcGeneratedOptionsC
        {
            StructSize = (uint)Marshal.SizeOf<NativeMethods.JpcGeneratedOptionsC>(),
            TargetPointsPerPage = targetPointsPerPage,
            PointCount = pointCount,
            Spacing = spacing,
            AssetGuid = ToNativeGuid(assetGuid)
        };

        int ok = NativeMethods.JpcCreateGeneratedAsset(path, ref options);
        if (ok == 0)
        {
            throw new InvalidDataException(GetLastError("Failed to create point-cloud asset."));
        }
    }

    public static void CreateFromXyzRgbClass(
        string path,
        double[] positionsXyz,
        int[] colorRefs,
        double[] classValues,
        uint targetPointsPerPage = 131072,
        bool sortSpatially = true,
        Guid assetGuid = default)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Point-cloud path is empty.", nameof(path));
        }
        // Positions must be non-empty whole XYZ triples: for example, 30 doubles give 10 points,
        // and colorRefs and classValues must then each hold exactly 10 entries.
        if (positionsXyz == null || positionsXyz.Length == 0 || positionsXyz.Length % 3 != 0)
        {
            throw new ArgumentException("Point-cloud position array must contain XYZ triples.", nameof(positionsXyz));
        }

        int pointCount = positionsXyz.Length / 3;
        if (colorRefs == null || colorRefs.Length != pointCount)
        {
            throw new ArgumentException("Point-cloud color array length must match point count.", nameof(colorRefs));
        }
        if (classValues == null || classValues.Length != pointCount)
        {
            throw new ArgumentException("Point-cloud classification array length must match point count.", nameof(classValues));
        }

        var options = new NativeMethods.JpcArrayAssetOptionsC
        {
            StructSize = (uint)Marshal.SizeOf<NativeMethods.JpcArrayAssetOptionsC>(),
            TargetPointsPerPage = targetPointsPerPage,
            SortSpatially = (uint)(sortSpatially ? 1 : 0),
            PointCount = (ulong)pointCount,
            AssetGuid = ToNativeGuid(assetGuid)
        };

        int ok = NativeMethods.JpcCreateAssetFromXyzRgbClass(
            path,
            ref options,
            positionsXyz,
            colorRefs,
            classValues);
        if (ok == 0)
        {
            throw new InvalidDataException(GetLastError("Failed to create point-cloud asset."));
        }
    }

    public CorePointCloudAssetInfo GetInfo()
    {
        ThrowIfDisposed();
        // The native call fills a struct that is converted to managed types, with the GUID rebuilt
        // from its two 64-bit halves and the bounds copied field by field.
        if (NativeMethods.JpcGetAssetInfo(_handle!, out var info) == 0)
        {
            throw new InvalidDataException(GetLastError("Failed to read point-cloud asset info."));
        }

        return new CorePointCloudAssetInfo(
            ToGuid(info.AssetGuid),
            info.VersionMajor,
            info.VersionMinor,
            info.FeatureFlags,
            info.PointCount,
            info.PageCount,
            info.NodeCount,
            ToBounds(info.Bounds));
    }

    public CorePointCloudPageInfo GetPageInfo(ulong pageIndex)
    {
        ThrowIfDisposed();
        if (NativeMethods.JpcGetPageInfo(_handle!, pageIndex, out var info) == 0)
        {
            throw new InvalidDataException(GetLastError("Failed to read point-cloud page info."));
        }

        return new CorePointCloudPageInfo(
            info.PageId,
            info.NodeId,
            info.FirstPointId,
            info.PointCount,
            ToBounds(info.Bounds),
            new Vector3d(info.OriginX, info.OriginY, info.OriginZ),
            new Vector3d(info.ScaleX, info.ScaleY, info.ScaleZ),
            info.PositionStreamSize,
            info.PointIdStreamSize,
            info.VisualStreamSize,
            info.MinZ,
            info.MaxZ,
            info.LodLevel,
            info.GeometricError);
    }

    /// <summary>
    /// Disposal is checked inside GetPageInfo, which runs before the handle is used. The buffer
    /// holds three floats per point, and a read that succeeds but returns a count other than the
    /// page count is also an error.
    /// </summary>
    public float[] ReadPagePositionsF32(ulong pageIndex)
    {
        var page = GetPageInfo(pageIndex);
        var positions = new float[CheckedFloatCount(page.PointCount, 3)];
        long read = NativeMethods.JpcReadPagePositionsF32(
            _handle!,
            pageIndex,
            positions,
            (ulong)positions.Length);
        if (read < 0)
        {
            throw new InvalidDataException(GetLastError("Failed to read point-cloud positions."));
        }

        if (read != (long)page.PointCount)
        {
            throw new InvalidDataException("Point-cloud position stream returned an unexpected point count.");
        }

        return positions;
    }

    /// <summary>
    /// Works like ReadPagePositionsF32, with one 64-bit id per point.
    /// </summary>
    public ulong[] ReadPagePointIds(ulong pageIndex)
    {
        var page = GetPageInfo(pageIndex);
        var ids = new ulong[CheckedElementCount(page.PointCount)];
        long read = NativeMethods.JpcReadPagePointIdsU64(
            _handle!,
            pageIndex,
            ids,
            (ulong)ids.Length);
        if (read < 0)
        {
            throw new InvalidDataException(GetLastError("Failed to read point-cloud point ids."));
        }

        if (read != (long)page.PointCount)
        {
            throw new InvalidDataException("Point-cloud point id stream returned an unexpected point count.");
        }

        return ids;
    }

    /// <summary>
    /// Works like ReadPagePositionsF32, with one 32-bit value per point.
    /// </summary>
    public uint[] ReadPageVisualAttributes(ulong pageIndex)
    {
        var page = GetPageInfo(pageIndex);
        var values = new uint[CheckedElementCount(page.PointCount)];
        long read = NativeMethods.JpcReadPageVisualAttributes(
            _handle!,
            pageIndex,
            values,
            (ulong)values.Length);
        if (read < 0)
        {
            throw new InvalidDataException(GetLastError("Failed to read point-cloud visual attributes."));
        }

        if (read != (long)page.PointCount)
        {
            throw new InvalidDataException("Point-cloud visual stream returned an unexpected point count.");
        }

        return values;
    }

    public CorePointCloudPageData ReadPageF32RgbClass(ulong pageIndex, uint sampleStride = 1)
    {
        ThrowIfDisposed();
        var page = GetPageInfo(pageIndex);
        // A stride of 0 is raised to 1. The sample count is the rounded-up quotient, so 10 points
        // at stride 3 give (10 + 2) / 3 = 4 slots.
        sampleStride = Math.Max(sampleStride, 1u);
        var sampleCount = (page.PointCount + sampleStride - 1) / sampleStride;
        var outputCount = CheckedElementCount(sampleCount);
        var positions = new float[CheckedFloatCount(sampleCount, 3)];
        var visuals = new uint[outputCount];
        long pointCount = NativeMethods.JpcReadPageF32RgbClass(
            _handle!,
            pageIndex,
            sampleStride,
            positions,
            visuals,
            (ulong)visuals.Length);
        if (pointCount < 0)
        {
            throw new InvalidDataException(GetLastError("Failed to read sampled point-cloud page."));
        }

        // If the native call wrote fewer points than the buffers hold, both arrays are shrunk so
        // their lengths match the real count. The int cast happens before the multiply inside
        // checked, so an overflow throws.
        if (pointCount != visuals.Length)
        {
            Array.Resize(ref positions, checked((int)pointCount * 3));
            Array.Resize(ref visuals, checked((int)pointCount));
        }

        return new CorePointCloudPageData(
            pageIndex,
            page.PageId,
            page.QuantOrigin,
            positions,
            visuals);
    }

    /// <summary>
    /// Same sizing, trimming and error handling as ReadPageF32RgbClass; it differs only in the
    /// native entry point it calls.
    /// </summary>
    public CorePointCloudPageData ReadPageRenderF32RgbClass(
        ulong pageIndex,
        uint sampleStride = 1)
    {
        ThrowIfDisposed();
        var page = GetPageInfo(pageIndex);
        sampleStride = Math.Max(sampleStride, 1u);
        var sampleCount = (page.PointCount + sampleStride - 1) / sampleStride;
        var outputCount = CheckedElementCount(sampleCount);
        var positions = new float[CheckedFloatCount(sampleCount, 3)];
        var visuals = new uint[outputCount];
        long pointCount = NativeMethods.JpcReadPageRenderF32RgbClass(
            _handle!,
            pageIndex,
            sampleStride,
            positions,
            visuals,
            (ulong)visuals.Length);
        if (pointCount < 0)
        {
            throw new InvalidDataException(GetLastError("Failed to read render point-cloud page."));
        }
        if (pointCount != visuals.Length)
        {
            Array.Resize(ref positions, checked((int)pointCount * 3));
            Array.Resize(ref visuals, checked((int)pointCount));
        }

        return new CorePointCloudPageData(
            pageIndex,
            page.PageId,
            page.QuantOrigin,
            positions,
            visuals);
    }

    /// <summary>
    /// Safe to call more than once; later calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _handle?.Dispose();
        _disposed = true;
    }

    private static int CheckedElementCount(ulong count)
    {
        if (count > int.MaxValue)
        {
            throw new NotSupportedException("The requested point-cloud page is too large for a managed array.");
        }

        return (int)count;
    }

    /// <summary>
    /// Keeps count × components within int range. With 3 components the limit is 715827882 points,
    /// and one more throws.
    /// </summary>
    private static int CheckedFloatCount(ulong count, int components)
    {
        if (count > (ulong)(int.MaxValue / components))
        {
            throw new NotSupportedException("The requested point-cloud page is too large for a managed array.");
        }

        return (int)count * components;
    }

    /// <summary>
    /// Bytes 0 to 7 of ToByteArray become Lo and bytes 8 to 15 become Hi, read in the machine's
    /// byte order. ToGuid writes them back the same way, so a round trip on one machine keeps the
    /// value.
    /// </summary>
    internal static NativeMethods.JpcGuidC ToNativeGuid(Guid guid)
    {
        if (guid == Guid.Empty)
        {
            return default;
        }

        var bytes = guid.ToByteArray();
        return new NativeMethods.JpcGuidC
        {
            Lo = BitConverter.ToUInt64(bytes, 0),
            Hi = BitConverter.ToUInt64(bytes, 8)
        };
    }

    private static Guid ToGuid(NativeMethods.JpcGuidC guid)
    {
        Span<byte> bytes = stackalloc byte[16];
        BitConverter.TryWriteBytes(bytes[..8], guid.Lo);
        BitConverter.TryWriteBytes(bytes[8..], guid.Hi);
        return new Guid(bytes);
    }

    private static CorePointCloudBounds ToBounds(NativeMethods.JpcBoundsC bounds)
    {
        return new CorePointCloudBounds(
            bounds.MinX,
            bounds.MinY,
            bounds.MinZ,
            bounds.MaxX,
            bounds.MaxY,
            bounds.MaxZ);
    }

    /// <summary>
    /// Reads the native last-error string as UTF-8. A null pointer or a blank message falls back to
    /// the caller's text.
    /// </summary>
    internal static string GetLastError(string fallback)
    {
        nint ptr = NativeMethods.JpcGetLastError();
        string? error = ptr != nint.Zero ? Marshal.PtrToStringUTF8(ptr) : null;
        return string.IsNullOrWhiteSpace(error) ? fallback : error;
    }

    private void ThrowIfDisposed()
    {
        // A null or invalid handle counts as disposed as well, so a failed or released handle is
        // never passed to native code.
        if (_disposed || _handle == null || _handle.IsInvalid)
        {
            throw new ObjectDisposedException(nameof(CorePointCloudAsset));
        }
    }
}
