/*
 * Owns the OpenGL buffers, vertex array and textures that draw one analysis mesh (MeshBuffers) or
 * one point cloud (PointCloudBuffers). Buffers released by cleanup are queued on GLResourceManager
 * rather than deleted at once. Each mesh texture has two modes. An interop mode allocates an empty
 * texture with red and blue swizzled and tracks a device bitmap version. A host mode fills the
 * texture from the mesh's bitmap pixels. Moving to host upload discards the interop texture and
 * resets its version. Version fields use -1 to mean nothing has been uploaded, so comparing them
 * with the source version shows whether an upload is needed.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using syrarix.Core.Geometry;
using syrarix.Utils;
using OpenGL;
using Rhino.Geometry;

namespace syrarix;

class MeshBuffers : GLBuffersBase
{
    /// <summary>
    /// On cleanup this id is queued for deletion and reset to 0.
    /// </summary>
    public uint VboNormals;

    /// <summary>
    /// Set from DisplayGeometryVersion by AddMesh and reset to -1 by CleanupMeshBuffers. A mismatch
    /// with the mesh's current version means the buffers are stale.
    /// </summary>
    public int UploadedDisplayGeometryVersion { get; private set; } = -1;
    /// <summary>
    /// Reset to -1 whenever the front texture's interop state is released, so a stored device
    /// version never matches a texture that was replaced.
    /// </summary>
    public int UploadedDeviceBitmapVersion { get; set; } = -1;
    public int UploadedBackDeviceBitmapVersion { get; set; } = -1;

    public UpdateType MeshUpdate = UpdateType.Deep;
    public UpdateType TextureUpdate = UpdateType.Deep;

    /// <summary>
    /// The stored size decides whether an update can overwrite pixels in place or must reallocate.
    /// </summary>
    public int TextureWidth { get; private set; }
    public int TextureHeight { get; private set; }
    public uint BackTextureId;
    public int BackTextureWidth { get; private set; }
    public int BackTextureHeight { get; private set; }
    public bool CoordinatedUpdate;
    /// <summary>
    /// True only while TextureId is the swizzled texture made by EnsureInteropTexture; it is
    /// cleared once that texture is released.
    /// </summary>
    public bool TextureUsesInteropSwizzle { get; private set; }

    /// <summary>
    /// Returns false and leaves everything as is when an interop texture of the same size exists.
    /// Otherwise it unregisters and frees the old texture and allocates an empty one. It returns
    /// true because the id is new. For example, a 512x256 interop texture asked for 512x256 returns
    /// false, but asked for 1024x256 it is rebuilt.
    /// </summary>
    public bool EnsureInteropTexture(int width, int height)
    {
        if (TextureId != 0 && TextureWidth == width && TextureHeight == height && TextureUsesInteropSwizzle)
            return false;

        ReleaseInteropTextureState();
        CleanupTexture(ref TextureId);
        TextureId = AllocateTexture(null, width, height);
        GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, TextureId);
        // With this swizzle, sampling returns the stored blue channel as red and the stored red
        // channel as blue.
        GLWrapper.glTexParameteri(GLWrapper.GL_TEXTURE_2D, GLWrapper.GL_TEXTURE_SWIZZLE_R, GLWrapper.GL_BLUE);
        GLWrapper.glTexParameteri(GLWrapper.GL_TEXTURE_2D, GLWrapper.GL_TEXTURE_SWIZZLE_B, GLWrapper.GL_RED);
        GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, 0);

        TextureWidth = width;
        TextureHeight = height;
        TextureUsesInteropSwizzle = true;
        return true;
    }

    /// <summary>
    /// Unregisters from OptixManager only a nonzero interop texture. It always clears the flag and
    /// the device version, but leaves deleting the texture to the caller.
    /// </summary>
    void ReleaseInteropTextureState()
    {
        if (TextureUsesInteropSwizzle && TextureId != 0)
            OptixManager.UnregisterGLBitmapTexture(TextureId);

        TextureUsesInteropSwizzle = false;
        UploadedDeviceBitmapVersion = -1;
    }

    /// <summary>
    /// Host textures are left alone. An interop texture is unregistered and freed, so the swizzled
    /// texture isn't reused for host pixels.
    /// </summary>
    void PrepareFrontTextureForHostUpload()
    {
        if (!TextureUsesInteropSwizzle)
            return;

        ReleaseInteropTextureState();
        CleanupTexture(ref TextureId);
    }

    public bool BackTextureUsesInteropSwizzle { get; private set; }

    /// <summary>
    /// Mirrors EnsureInteropTexture for the back texture, with its own id, size, flag and device
    /// version.
    /// </summary>
    public bool EnsureInteropBackTexture(int width, int height)
    {
        if (BackTextureId != 0 && BackTextureWidth == width && BackTextureHeight == height && BackTextureUsesInteropSwizzle)
            return false;

        ReleaseInteropBackTextureState();
        CleanupTexture(ref BackTextureId);
        BackTextureId = AllocateTexture(null, width, height);
        GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, BackTextureId);
        GLWrapper.glTexParameteri(GLWrapper.GL_TEXTURE_2D, GLWrapper.GL_TEXTURE_SWIZZLE_R, GLWrapper.GL_BLUE);
        GLWrapper.glTexParameteri(GLWrapper.GL_TEXTURE_2D, GLWrapper.GL_TEXTURE_SWIZZLE_B, GLWrapper.GL_RED);
        GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, 0);

        BackTextureWidth = width;
        BackTextureHeight = height;
        BackTextureUsesInteropSwizzle = true;
        return true;
    }

    void ReleaseInteropBackTextureState()
    {
        if (BackTextureUsesInteropSwizzle && BackTextureId != 0)
            OptixManager.UnregisterGLBitmapTexture(BackTextureId);

        BackTextureUsesInteropSwizzle = false;
        UploadedBackDeviceBitmapVersion = -1;
    }

    void PrepareBackTextureForHostUpload()
    {
        if (!BackTextureUsesInteropSwizzle)
            return;

        ReleaseInteropBackTextureState();
        CleanupTexture(ref BackTextureId);
    }

    /// <summary>
    /// Resetting the version to -1 makes the next version check see the geometry as missing.
    /// </summary>
    public override void CleanupMeshBuffers()
    {
        base.CleanupMeshBuffers();
        UploadedDisplayGeometryVersion = -1;
        if (VboNormals != 0)
        {
            GLResourceManager.BuffersToDelete.Enqueue(VboNormals);
            VboNormals = 0;
        }
    }

    /// <summary>
    /// Interop state is released first, while TextureId still holds the id OptixManager must
    /// unregister. Clearing the front texture also clears the back one.
    /// </summary>
    public override void CleanupTexture()
    {
        ReleaseInteropTextureState();
        base.CleanupTexture();
        TextureWidth = 0;
        TextureHeight = 0;
        CleanupBackTexture();
    }

    public void CleanupBackTexture()
    {
        // Returns early when nothing is held, so an empty back texture keeps its device version
        // untouched.
        if (BackTextureId == 0 && BackTextureWidth == 0 && BackTextureHeight == 0)
            return;

        ReleaseInteropBackTextureState();
        CleanupTexture(ref BackTextureId);
        BackTextureWidth = 0;
        BackTextureHeight = 0;
    }

    /// <summary>
    /// Builds three new buffers from DisplayMesh: positions at 3 floats per vertex, UVs at 2
    /// floats, and a triangle index list. It then configures the vertex array and records the
    /// geometry version.
    /// </summary>
    public unsafe void AddMesh(AnalysisMesh analysisMesh)
    {
        bool profilingEnabled = SunlightProfiling.Enabled;
        long profileStart = profilingEnabled ? Stopwatch.GetTimestamp() : 0L;

        Mesh displayMesh = analysisMesh.DisplayMesh;
        #region Vertices Buffer
        GLWrapper.glGenBuffers(1, out uint[] vbo);
        VboVertices = vbo[0];
        GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, VboVertices);
        // The byte size assumes tightly packed float XYZ, so 100 vertices give 1200 bytes.
        GLWrapper.glBufferData(GLWrapper.GL_ARRAY_BUFFER, displayMesh.Vertices.Count * 3 * sizeof(float), displayMesh.GetVertexArrayPointer(), GLWrapper.GL_STATIC_DRAW);
        #endregion

        #region UVs Buffer
        GLWrapper.glGenBuffers(1, out vbo);
        VboUvs = vbo[0];
        GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, VboUvs);
        GLWrapper.glBufferData(GLWrapper.GL_ARRAY_BUFFER, displayMesh.TextureCoordinates.Count * 2 * sizeof(float), displayMesh.GetUVsArrayPointer(), GLWrapper.GL_STATIC_DRAW);
        #endregion

        #region Indexes Buffer
        // Passing true asks for triangles, so each quad becomes two triangles. Two quads give 12
        // indices, or 48 bytes.
        int[] indices = displayMesh.Faces.ToIntArray(true);
        IndexCount = indices.Length;
        GLWrapper.glGenBuffers(1, out vbo);
        Ibo = vbo[0];
        GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, Ibo);
        // The array is pinned so the GC cannot move it while GL copies from the pointer.
        fixed (int* indicesPtr = indices)
        {
            GLWrapper.glBufferData(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, indices.Length * sizeof(int), (IntPtr)indicesPtr, GLWrapper.GL_STATIC_DRAW);
        }
        #endregion

        ConfigureVAO();
        UploadedDisplayGeometryVersion = analysisMesh.DisplayGeometryVersion;
        if (profilingEnabled)
            SunlightProfiling.MarkElapsed("mesh_buffers_add_mesh", profileStart, $"id={analysisMesh.Id};vertices={displayMesh.Vertices.Count};faces={displayMesh.Faces.Count};indices={indices.Length}");
    }

    /// <summary>
    /// Always reallocates from the host bitmap, so any interop texture is dropped first. hadTexture
    /// is used only for the profiling record.
    /// </summary>
    public void CreateTexture(AnalysisMesh analysisMesh)
    {
        bool profilingEnabled = SunlightProfiling.Enabled;
        bool hadTexture = TextureId != 0;
        long profileStart = profilingEnabled ? Stopwatch.GetTimestamp() : 0L;
        PrepareFrontTextureForHostUpload();
        ReallocateTexture(ref TextureId, analysisMesh.BitmapPixels, analysisMesh.BitmapWidth, analysisMesh.BitmapHeight);
        TextureWidth = analysisMesh.BitmapWidth;
        TextureHeight = analysisMesh.BitmapHeight;
        if (profilingEnabled)
        {
            SunlightProfiling.MarkElapsed(
                "mesh_buffers_create_texture_upload",
                profileStart,
                $"id={analysisMesh.Id};hadTexture={hadTexture};bytes={analysisMesh.BitmapPixels?.Length ?? 0};bitmap={analysisMesh.BitmapWidth}x{analysisMesh.BitmapHeight}");
        }
    }

    public void CreateBackTexture(AnalysisMesh analysisMesh)
    {
        bool profilingEnabled = SunlightProfiling.Enabled;
        bool hadTexture = BackTextureId != 0;
        long profileStart = profilingEnabled ? Stopwatch.GetTimestamp() : 0L;
        PrepareBackTextureForHostUpload();
        ReallocateTexture(ref BackTextureId, analysisMesh.BackBitmapPixels, analysisMesh.BitmapWidth, analysisMesh.BitmapHeight);
        BackTextureWidth = analysisMesh.BitmapWidth;
        BackTextureHeight = analysisMesh.BitmapHeight;
        if (profilingEnabled)
        {
            SunlightProfiling.MarkElapsed(
                "mesh_buffers_create_back_texture_upload",
                profileStart,
                $"id={analysisMesh.Id};hadTexture={hadTexture};bytes={analysisMesh.BackBitmapPixels?.Length ?? 0};bitmap={analysisMesh.BitmapWidth}x{analysisMesh.BitmapHeight}");
        }
    }

    /// <summary>
    /// Rebuilds all geometry when either buffer is missing. Otherwise it overwrites the UV buffer
    /// in place from offset 0, so the new UV data must fit within the size AddMesh allocated.
    /// </summary>
    public void UpdateMeshUvs(AnalysisMesh analysisMesh)
    {
        bool profilingEnabled = SunlightProfiling.Enabled;
        long profileStart = profilingEnabled ? Stopwatch.GetTimestamp() : 0L;
        if (VboVertices == 0 || VboUvs == 0)
        {
            AddMesh(analysisMesh);
            if (profilingEnabled)
                SunlightProfiling.MarkElapsed("mesh_buffers_update_uvs_add_mesh", profileStart, $"id={analysisMesh.Id}");
        }
        else
        {
            Mesh displayMesh = analysisMesh.DisplayMesh;
            GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, VboUvs);
            GLWrapper.glBufferSubData(GLWrapper.GL_ARRAY_BUFFER, IntPtr.Zero, displayMesh.TextureCoordinates.Count * 2 * sizeof(float), displayMesh.GetUVsArrayPointer());
            GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, 0);
            if (profilingEnabled)
                SunlightProfiling.MarkElapsed("mesh_buffers_update_uvs", profileStart, $"id={analysisMesh.Id};uvs={displayMesh.TextureCoordinates.Count}");
        }
    }

    /// <summary>
    /// Reallocates when there is no texture or the bitmap size changed, and otherwise overwrites
    /// the existing pixels. A 256x256 texture given a 512x256 bitmap is reallocated, while a second
    /// 256x256 bitmap is only rewritten.
    /// </summary>
    public void UpdateTexturePixels(AnalysisMesh analysisMesh)
    {
        bool profilingEnabled = SunlightProfiling.Enabled;
        long profileStart = profilingEnabled ? Stopwatch.GetTimestamp() : 0L;
        PrepareFrontTextureForHostUpload();
        if (TextureId == 0 || TextureWidth != analysisMesh.BitmapWidth || TextureHeight != analysisMesh.BitmapHeight)
        {
            ReallocateTexture(ref TextureId, analysisMesh.BitmapPixels, analysisMesh.BitmapWidth, analysisMesh.BitmapHeight);
        }
        else
        {
            UpdateTexturePixels(analysisMesh.BitmapPixels, analysisMesh.BitmapWidth, analysisMesh.BitmapHeight);
        }
        TextureWidth = analysisMesh.BitmapWidth;
        TextureHeight = analysisMesh.BitmapHeight;
        if (profilingEnabled)
        {
            SunlightProfiling.MarkElapsed(
                "mesh_buffers_update_texture_upload",
                profileStart,
                $"id={analysisMesh.Id};bytes={analysisMesh.BitmapPixels?.Length ?? 0};bitmap={analysisMesh.BitmapWidth}x{analysisMesh.BitmapHeight}");
        }
    }

    /// <summary>
    /// Same reallocate-or-overwrite choice as the front texture, but with the back bitmap pixels.
    /// </summary>
    public void UpdateBackTexturePixels(AnalysisMesh analysisMesh)
    {
        bool profilingEnabled = SunlightProfiling.Enabled;
        // Without back results any back texture is freed. The profiling mark is still recorded
        // when nothing was held.
        if (!analysisMesh.HasBackResults)
        {
            bool hadBackTexture = BackTextureId != 0 || BackTextureWidth != 0 || BackTextureHeight != 0;
            long cleanupStart = profilingEnabled ? Stopwatch.GetTimestamp() : 0L;
            if (hadBackTexture)
                CleanupBackTexture();
            if (profilingEnabled)
                SunlightProfiling.MarkElapsed("mesh_buffers_update_back_texture_cleanup", cleanupStart, $"id={analysisMesh.Id}");
            return;
        }

        long profileStart = profilingEnabled ? Stopwatch.GetTimestamp() : 0L;
        PrepareBackTextureForHostUpload();
        if (BackTextureId == 0 || BackTextureWidth != analysisMesh.BitmapWidth || BackTextureHeight != analysisMesh.BitmapHeight)
        {
            ReallocateTexture(ref BackTextureId, analysisMesh.BackBitmapPixels, analysisMesh.BitmapWidth, analysisMesh.BitmapHeight);
        }
        else
        {
            UpdateTexturePixels(ref BackTextureId, analysisMesh.BackBitmapPixels, analysisMesh.BitmapWidth, analysisMesh.BitmapHeight);
        }
        BackTextureWidth = analysisMesh.BitmapWidth;
        BackTextureHeight = analysisMesh.BitmapHeight;
        if (profilingEnabled)
        {
            SunlightProfiling.MarkElapsed(
                "mesh_buffers_update_back_texture_upload",
                profileStart,
                $"id={analysisMesh.Id};bytes={analysisMesh.BackBitmapPixels?.Length ?? 0};bitmap={analysisMesh.BitmapWidth}x{analysisMesh.BitmapHeight}");
        }
    }
}

/// <summary>
/// Uploads a point cloud as recentred float positions plus 4-byte colors. It also derives the Z
/// range, bounds and an estimated point spacing, which GetKeepProbability uses to thin points.
/// </summary>
internal sealed class PointCloudBuffers : GLBuffersBase
{
    /// <summary>
    /// Holds 4 bytes per point: the RGB color and a sampled point value in the fourth byte.
    /// </summary>
    private uint _vboColors;

    public int PointCount { get; private set; }
    public int UploadedGradientVersion { get; private set; } = -1;
    /// <summary>
    /// Zero after cleanup or before any upload; set from the caller's serial number on Upload.
    /// </summary>
    public uint UploadedRuntimeSerialNumber { get; private set; }
    public Point3d Origin { get; private set; } = Point3d.Origin;
    public double MinZ { get; private set; }
    public double MaxZ { get; private set; }
    /// <summary>
    /// These defaults are restored whenever the bounds are invalid or no points were uploaded.
    /// </summary>
    public double EstimatedSpacing { get; private set; } = 1.0;
    public int EstimatedDimension { get; private set; } = 3;
    public BoundingBox BoundingBox { get; private set; } = BoundingBox.Empty;
    private Color _uploadedFallbackColor = Color.Empty;
    public Color UploadedFallbackColor => _uploadedFallbackColor;

    public override void CleanupMeshBuffers()
    {
        base.CleanupMeshBuffers();
        if (_vboColors != 0)
        {
            GLResourceManager.BuffersToDelete.Enqueue(_vboColors);
            _vboColors = 0;
        }

        PointCount = 0;
        UploadedRuntimeSerialNumber = 0;
        Origin = Point3d.Origin;
        MinZ = 0.0;
        MaxZ = 0.0;
        EstimatedSpacing = 1.0;
        EstimatedDimension = 3;
        BoundingBox = BoundingBox.Empty;
        _uploadedFallbackColor = Color.Empty;
    }

    /// <summary>
    /// Cleanup runs first, so null, empty or unreadable input leaves an empty state with PointCount
    /// 0.
    /// </summary>
    public unsafe void Upload(PointCloud pointCloud, uint runtimeSerialNumber, Color fallbackColor)
    {
        CleanupMeshBuffers();
        if (pointCloud == null || pointCloud.Count == 0)
            return;

        PointCount = pointCloud.Count;
        UploadedRuntimeSerialNumber = runtimeSerialNumber;
        // A fallback color with alpha 0 is made fully opaque and keeps its RGB values.
        _uploadedFallbackColor = fallbackColor.A == 0
            ? Color.FromArgb(255, fallbackColor.R, fallbackColor.G, fallbackColor.B)
            : fallbackColor;
        BoundingBox actualBounds = pointCloud.GetBoundingBox(false);
        // Positions are stored relative to the bounds center as floats, which keeps precision for
        // large coordinates. A point at X=1000000.25 with center X=1000000 is stored as 0.25.
        Origin = actualBounds.IsValid ? actualBounds.Center : Point3d.Origin;

        float[] vertices = new float[PointCount * 3];
        byte[] colors = new byte[PointCount * 4];
        double minZ = double.PositiveInfinity;
        double maxZ = double.NegativeInfinity;

        // Released in the finally block, so the native arrays are let go on every path, including
        // the early return.
        var unsafeLock = pointCloud.GetUnsafeLock(false);
        try
        {
            var pointArray = unsafeLock.PointArray(out int pointCount);
            if (pointArray == null || pointCount <= 0)
            {
                PointCount = 0;
                return;
            }

            // Capping at PointCount keeps every index inside the vertices and colors arrays, which
            // were sized from PointCount.
            int safePointCount = Math.Min(pointCount, PointCount);
            int valueCount = 0;
            double* valueArray = pointCloud.ContainsPointValues
                ? unsafeLock.ValueArray(out valueCount)
                : null;
            int colorCount = 0;
            int* colorArray = pointCloud.ContainsColors
                ? unsafeLock.ColorArray(ref colorCount)
                : null;

            for (int i = 0; i < safePointCount; i++)
            {
                Point3d point = pointArray[i];
                int baseIndex = i * 3;
                vertices[baseIndex] = (float)(point.X - Origin.X);
                vertices[baseIndex + 1] = (float)(point.Y - Origin.Y);
                vertices[baseIndex + 2] = (float)(point.Z - Origin.Z);

                byte sampledValue = 0;
                // The value is rounded, using Math.Round's default to-even rule, then clamped to
                // 0..255. So 12.5 becomes 12 and 300.7 becomes 255. Missing and non-finite values
                // become 0.
                if (valueArray != null && i < valueCount && double.IsFinite(valueArray[i]))
                    sampledValue = (byte)Math.Clamp(Math.Round(valueArray[i]), 0.0, 255.0);

                int colorBase = i * 4;
                // A point without its own color takes the fallback.
                int argb = colorArray != null && i < colorCount ? colorArray[i] : _uploadedFallbackColor.ToArgb();
                // The bytes stored are red, green and blue from ARGB bits 16-23, 8-15 and 0-7, so
                // 0xFF336699 gives 0x33, 0x66, 0x99. The source alpha is dropped and replaced by
                // the sampled value.
                colors[colorBase] = (byte)((argb >> 16) & 0xFF);
                colors[colorBase + 1] = (byte)((argb >> 8) & 0xFF);
                colors[colorBase + 2] = (byte)(argb & 0xFF);
                colors[colorBase + 3] = sampledValue;

                minZ = Math.Min(minZ, point.Z);
                maxZ = Math.Max(maxZ, point.Z);
            }

            PointCount = safePointCount;
        }
        finally
        {
            unsafeLock.Release();
        }

        GLWrapper.glGenBuffers(1, out uint[] vbos);
        VboVertices = vbos[0];
        GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, VboVertices);
        fixed (float* verticesPtr = vertices)
        {
            GLWrapper.glBufferData(GLWrapper.GL_ARRAY_BUFFER, PointCount * 3 * sizeof(float), (IntPtr)verticesPtr, GLWrapper.GL_STATIC_DRAW);
        }

        GLWrapper.glGenBuffers(1, out vbos);
        _vboColors = vbos[0];
        GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, _vboColors);
        fixed (byte* colorsPtr = colors)
        {
            GLWrapper.glBufferData(GLWrapper.GL_ARRAY_BUFFER, PointCount * 4, (IntPtr)colorsPtr, GLWrapper.GL_STATIC_DRAW);
        }

        ConfigureVAO();
        // If no points were visited, minZ is still infinite and becomes 0, and MaxZ falls back to
        // MinZ.
        MinZ = double.IsFinite(minZ) ? minZ : 0.0;
        MaxZ = double.IsFinite(maxZ) ? maxZ : MinZ;
        // X and Y come from the cloud's bounds, or collapse to Origin when those are invalid; Z
        // comes from the range measured in the loop.
        BoundingBox = new BoundingBox(
            new Point3d(actualBounds.IsValid ? actualBounds.Min.X : Origin.X,
                        actualBounds.IsValid ? actualBounds.Min.Y : Origin.Y,
                        MinZ),
            new Point3d(actualBounds.IsValid ? actualBounds.Max.X : Origin.X,
                        actualBounds.IsValid ? actualBounds.Max.Y : Origin.Y,
                        MaxZ));
        // This must run after BoundingBox and PointCount are final, because the estimate is
        // derived from both.
        UpdateEstimatedSpacing();
    }

    /// <summary>
    /// Ignores null or empty input. The gradient is a one-row texture 4 bytes per texel wide, so
    /// 1024 bytes give 256x1. It is written on texture unit 0.
    /// </summary>
    public void UpdateGradientTexture(byte[] pixels, int gradientVersion)
    {
        if (pixels == null || pixels.Length == 0)
            return;

        GLWrapper.glActiveTexture(GLWrapper.GL_TEXTURE0);
        UpdateTexturePixels(pixels, pixels.Length / 4, 1);
        UploadedGradientVersion = gradientVersion;
    }

    /// <summary>
    /// Returns 1 when the requested spacing is invalid or no coarser than the estimate. Otherwise
    /// it returns (estimated/requested)^dimension, clamped to [0.0005, 1]. With an estimate of 0.1
    /// and a request of 0.2, that gives 0.25 in 2D and 0.125 in 3D. Very sparse requests bottom out
    /// at 0.0005.
    /// </summary>
    public float GetKeepProbability(double precisionSpacing)
    {
        if (!double.IsFinite(precisionSpacing) || precisionSpacing <= 0.0 || precisionSpacing <= EstimatedSpacing)
            return 1.0f;

        var ratio = Math.Clamp(EstimatedSpacing / precisionSpacing, 0.0, 1.0);
        return (float)Math.Clamp(Math.Pow(ratio, Math.Max(1, EstimatedDimension)), 0.0005, 1.0);
    }

    /// <summary>
    /// Records the fixed-function vertex and color array pointers in a new vertex array. Colors are
    /// read as 4 unsigned bytes, so the sampled value arrives as the color's fourth component.
    /// </summary>
    protected override void ConfigureVAO()
    {
        GLWrapper.glGenVertexArrays(1, out uint[] vaos);
        VaoId = vaos[0];
        GLWrapper.glBindVertexArray(VaoId);

        GLWrapper.glEnableClientState(GLWrapper.GL_VERTEX_ARRAY);
        GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, VboVertices);
        GLWrapper.glVertexPointer(3, GLWrapper.GL_FLOAT, 0, IntPtr.Zero);

        GLWrapper.glEnableClientState(GLWrapper.GL_COLOR_ARRAY);
        GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, _vboColors);
        GLWrapper.glColorPointer(4, GLWrapper.GL_UNSIGNED_BYTE, 0, IntPtr.Zero);

        // Unbinding the vertex array before the buffer keeps the later binding change out of its
        // recorded state.
        GLWrapper.glBindVertexArray(0);
        GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, 0);
    }

    /// <summary>
    /// Each extent is floored at 1e-9. A cloud whose Z extent is within 2% of its larger horizontal
    /// extent counts as flat and uses sqrt(area/N). Otherwise it uses the cube root of volume/N.
    /// For 100x50x1 with 5000 points, the tolerance is 2, so the cloud is flat and spacing is
    /// sqrt(5000/5000) = 1. For 10x10x10 with 1000 points, spacing is 1 in 3D.
    /// </summary>
    private void UpdateEstimatedSpacing()
    {
        if (!BoundingBox.IsValid || PointCount <= 0)
        {
            EstimatedSpacing = 1.0;
            EstimatedDimension = 3;
            return;
        }

        double dx = Math.Max(BoundingBox.Max.X - BoundingBox.Min.X, 1e-9);
        double dy = Math.Max(BoundingBox.Max.Y - BoundingBox.Min.Y, 1e-9);
        double dz = Math.Max(BoundingBox.Max.Z - BoundingBox.Min.Z, 1e-9);

        double nominalArea = Math.Max(dx * dy, 1e-9);
        double nominalVolume = Math.Max(dx * dy * dz, 1e-9);
        double flatTolerance = Math.Max(dx, dy) * 0.02;

        if (dz <= flatTolerance)
        {
            EstimatedDimension = 2;
            EstimatedSpacing = Math.Sqrt(nominalArea / PointCount);
        }
        else
        {
            EstimatedDimension = 3;
            EstimatedSpacing = Math.Pow(nominalVolume / PointCount, 1.0 / 3.0);
        }
        // Non-finite or non-positive results fall back to a spacing of 1.
        if (!double.IsFinite(EstimatedSpacing) || EstimatedSpacing <= 0.0)
            EstimatedSpacing = 1.0;
    }
}
