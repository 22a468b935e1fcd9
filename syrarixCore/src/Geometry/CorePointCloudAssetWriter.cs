/*
 * Streams points into a new native point-cloud asset without holding the whole set in one array.
 * The constructor opens the native writer, AddXyzRgbClass can be called repeatedly to append
 * chunks, and Finish completes the asset. Dispose releases the handle and does not call Finish, so
 * Finish has to come first.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace syrarix.Core.Geometry;

public sealed class CorePointCloudAssetWriter : IDisposable
{
    private NativeMethods.JpcAssetWriterHandle? _handle;
    private bool _finished;
    private bool _disposed;

    public CorePointCloudAssetWriter(
        string path,
        uint targetPointsPerPage = 131072,
        bool sortSpatially = true,
        Guid assetGuid = default)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Point-cloud path is empty.", nameof(path));
        }

        var options = new NativeMethods.JpcStreamWriterOptionsC
        {
            StructSize = (uint)Marshal.SizeOf<NativeMethods.JpcStreamWriterOptionsC>(),
            TargetPointsPerPage = targetPointsPerPage,
            SortSpatially = (uint)(sortSpatially ? 1 : 0),
            AssetGuid = CorePointCloudAsset.ToNativeGuid(assetGuid)
        };

        // On failure the handle is disposed before throwing, so a constructed writer always holds
        // a valid handle.
        _handle = NativeMethods.JpcCreateAssetStreamWriter(path, ref options);
        if (_handle == null || _handle.IsInvalid)
        {
            _handle?.Dispose();
            throw new InvalidDataException(CorePointCloudAsset.GetLastError("Failed to create point-cloud stream writer."));
        }
    }

    public void AddXyzRgbClass(
        double[] positionsXyz,
        int[] colorRefs,
        double[] classValues,
        int pointCount)
    {
        ThrowIfDisposed();
        // A zero or negative count is a silent no-op, so empty chunks need no special handling by
        // callers.
        if (pointCount <= 0)
        {
            return;
        }
        // The arrays may be longer than pointCount; only pointCount is passed to the native call
        // as the chunk size.
        if (positionsXyz == null || positionsXyz.Length < pointCount * 3)
        {
            throw new ArgumentException("Position array is too small for the requested point count.", nameof(positionsXyz));
        }
        if (colorRefs == null || colorRefs.Length < pointCount)
        {
            throw new ArgumentException("Color array is too small for the requested point count.", nameof(colorRefs));
        }
        if (classValues == null || classValues.Length < pointCount)
        {
            throw new ArgumentException("Classification array is too small for the requested point count.", nameof(classValues));
        }

        int ok = NativeMethods.JpcAssetStreamWriterAddXyzRgbClass(
            _handle!,
            positionsXyz,
            colorRefs,
            classValues,
            (ulong)pointCount);
        if (ok == 0)
        {
            throw new InvalidDataException(CorePointCloudAsset.GetLastError("Failed to append point-cloud stream chunk."));
        }
    }

    public void Finish()
    {
        ThrowIfDisposed();
        // Repeat calls return without touching native code. _finished is set only after native
        // success, so a failed Finish can be retried.
        if (_finished)
        {
            return;
        }

        int ok = NativeMethods.JpcFinishAssetStreamWriter(_handle!);
        if (ok == 0)
        {
            throw new InvalidDataException(CorePointCloudAsset.GetLastError("Failed to finish point-cloud stream writer."));
        }

        _finished = true;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _handle?.Dispose();
        _disposed = true;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed || _handle == null || _handle.IsInvalid)
        {
            throw new ObjectDisposedException(nameof(CorePointCloudAssetWriter));
        }
    }
}
