/*
 * Holds the GPU buffers for one terrain mesh: positions, normals and indices copied from the core
 * mesh's native arrays, plus an optional per-vertex RGBA color buffer. The colors come either from
 * supplied vertex colors or from an elevation gradient. UploadCoreMesh builds everything and wires
 * a vertex array object with ConfigureVAO. UpdateElevationColors swaps only the color buffer and
 * rebuilds the VAO. A process-wide version counter and cleared contour and slope caches tell other
 * code when the geometry changed. CleanupMeshBuffers queues buffer deletions rather than deleting
 * them directly.
 */
using System.Threading;
using syrarix.Core.Geometry;
using OpenGL;
using static OpenGL.GLWrapper;

namespace syrarix;

internal class TerrainMeshBuffers : GLBuffersBase
{
    /// <summary>
    /// Static and shared by all instances, so every version handed out is unique across all terrain
    /// meshes. Interlocked keeps it unique when incremented from several threads.
    /// </summary>
    private static long _nextContourGeometryVersion;
    internal long ContourGeometryVersion { get; private set; }

    /// <summary>
    /// Advances the contour geometry version when the mesh geometry changes (sculpting) and
    /// clears the cached contour sections.
    /// </summary>
    internal void MarkSculptGeometryChanged()
    {
        ContourGeometryVersion = Interlocked.Increment(ref _nextContourGeometryVersion);
        ContourSections.Clear();
    }

    /// <remarks>
    /// Sampled contour section data, kept together with the interval and density scale it was cut at.
    /// </remarks>
    internal sealed class SectionCache
    {
        /// <summary>
        /// Data is null when no section cache is valid; Clear drops the array but keeps Interval
        /// and DensityScale.
        /// </summary>
        public float[]? Data;
        public double Interval;
        public double DensityScale;
        public void Clear() => Data = null;
    }

    internal SectionCache ContourSections { get; } = new();
    internal syrarix.Core.Geometry.BoundingBox Bounds;
    public uint VboNormals;
    public uint VboColors;

    internal int VertexCount { get; private set; }

    /// <summary>
    /// Replaces all buffers with the given mesh. Vertex colors are used only when the array holds
    /// exactly four bytes per vertex; otherwise a non-empty gradient colors by elevation, and
    /// otherwise no color buffer is made. A mesh with no vertices or triangles, or with a null
    /// native pointer, leaves the buffers empty after cleanup.
    /// </summary>
    public void UploadCoreMesh(syrarix.Core.Geometry.CoreMesh mesh, syrarix.Data.GradientBinding? gradient = null, byte[]? vertexColorsRgba = null, (float Min, float Max)? elevationRange = null)
    {
        CleanupMeshBuffers();
        // A new version is taken even when the mesh turns out empty below, so cached contours for
        // the previous mesh never match again.
        ContourGeometryVersion = Interlocked.Increment(ref _nextContourGeometryVersion);
        Bounds = mesh.BoundingBoxWorld;
        int vertCount = mesh.VertexCount;
        VertexCount = vertCount;
        int triCount = mesh.TriangleCount;

        // VertexCount and Bounds are already set, but no GL objects exist and IndexCount stays at
        // whatever the base cleanup left.
        if (vertCount == 0 || triCount == 0)
            return;

        var verticesPtr = mesh.VertexPointer;   // already 3×float
        var normalsPtr = mesh.NormalPointer;    // already 3×float
        var trisPtr = mesh.TriangleIndexPointer; // already 3×int

        if (verticesPtr == IntPtr.Zero || normalsPtr == IntPtr.Zero || trisPtr == IntPtr.Zero)
            return;

        // 2. Upload vertices directly from pinned core buffer.
        GLWrapper.glGenBuffers(1, out uint[] vertBufs);
        VboVertices = vertBufs[0];
        GLWrapper.glBindBuffer(GL_ARRAY_BUFFER, VboVertices);
        GLWrapper.glBufferData(GL_ARRAY_BUFFER, vertCount * 3 * sizeof(float), verticesPtr, GL_DYNAMIC_DRAW);

        // 3. Upload normals directly from pinned core buffer.
        GLWrapper.glGenBuffers(1, out uint[] normalBufs);
        VboNormals = normalBufs[0];
        GLWrapper.glBindBuffer(GL_ARRAY_BUFFER, VboNormals);
        GLWrapper.glBufferData(GL_ARRAY_BUFFER, vertCount * 3 * sizeof(float), normalsPtr, GL_DYNAMIC_DRAW);

        // The length check stops a mismatched color array from being read past its end. For 1000
        // vertices exactly 4000 bytes are needed.
        if (vertexColorsRgba is not null && vertexColorsRgba.Length == vertCount * 4)
            UploadVertexColors(vertexColorsRgba, vertCount);
        else if (gradient is not null && gradient.Stops.Count > 0)
            UploadElevationColors(mesh, gradient, vertCount, elevationRange);

        // 5. Upload indices directly from pinned core buffer.
        IndexCount = triCount * 3;
        GLWrapper.glGenBuffers(1, out uint[] indBufs);
        Ibo = indBufs[0];
        GLWrapper.glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, Ibo);
        GLWrapper.glBufferData(GL_ELEMENT_ARRAY_BUFFER, IndexCount * sizeof(int), trisPtr, GL_DYNAMIC_DRAW);

        // 6. Configure the vertex array object.
        ConfigureVAO();
    }

    private void UploadVertexColors(byte[] colors, int vertCount)
    {
        GLWrapper.glGenBuffers(1, out uint[] colorBufs);
        VboColors = colorBufs[0];
        GLWrapper.glBindBuffer(GL_ARRAY_BUFFER, VboColors);
        unsafe
        {
            fixed (byte* ptr = colors)
                GLWrapper.glBufferData(GL_ARRAY_BUFFER, vertCount * 4, (IntPtr)ptr, GL_DYNAMIC_DRAW);
        }
    }

    /// <summary>
    /// Replaces the VAO's vertex colors with elevation-gradient ones (or with the package's vertex
    /// colors) while reusing the already-uploaded position/normal/index buffers — the recolor path.
    /// </summary>
    internal void UpdateElevationColors(syrarix.Core.Geometry.CoreMesh mesh, syrarix.Data.GradientBinding gradient, (float Min, float Max) range, byte[]? vertexColorsRgba = null)
    {
        // These are deleted immediately, not queued. The position, normal and index buffers are
        // kept, so only the color data and the VAO that refers to it are rebuilt.
        if (VaoId != 0u) { GLWrapper.glDeleteVertexArrays(1, new[] { VaoId }); VaoId = 0; }
        if (VboColors != 0u) { GLWrapper.glDeleteBuffers(1, new[] { VboColors }); VboColors = 0; }
        // If neither source gives colors, VboColors stays 0 and ConfigureVAO leaves the color
        // array disabled.
        if (vertexColorsRgba is not null && vertexColorsRgba.Length == mesh.VertexCount * 4)
            UploadVertexColors(vertexColorsRgba, mesh.VertexCount);
        else if (gradient is not null && gradient.Stops.Count > 0)
            UploadElevationColors(mesh, gradient, mesh.VertexCount, range);
        ConfigureVAO();
    }

    /// <summary>
    /// The palette has 256 entries, matching the 0..255 bucket range computed below.
    /// </summary>
    private const int GradientResolution = 256;

    private unsafe void UploadElevationColors(syrarix.Core.Geometry.CoreMesh mesh, syrarix.Data.GradientBinding gradient, int vertCount, (float Min, float Max)? elevationRange = null)
    {
        var ptr = (float*)mesh.VertexPointer; // xyz stride
        float minZ = float.MaxValue, maxZ = float.MinValue;
        // A caller-supplied range lets several meshes share one color scale. Without it, the range
        // is the min and max Z read from the native vertex array.
        if (elevationRange is { } range)
        {
            minZ = range.Min;
            maxZ = range.Max;
        }
        else
        {
            for (int i = 0; i < vertCount; i++)
            {
                float z = ptr[i * 3 + 2];
                if (z < minZ) minZ = z;
                if (z > maxZ) maxZ = z;
            }
        }

        // ToArray is asked for GradientResolution colors, and the bucket index reaches at most
        // 255.
        var palette = gradient.ToArray(GradientResolution);
        float range2 = maxZ - minZ;
        var colors = new byte[vertCount * 4];
        for (int i = 0; i < vertCount; i++)
        {
            // Normalized height times 255, truncated and clamped. With a range of 10..110, z = 60
            // maps to 0.5 * 255 = 127.5, giving bucket 127. Values outside a supplied range clamp
            // to the ends. A range of 1e-6 or less sends every vertex to bucket 0.
            int bucket = Math.Clamp((int)(((range2 > 1e-6f ? (ptr[i * 3 + 2] - minZ) / range2 : 0f)) * 255f), 0, 255);
            var c = palette[bucket];
            colors[i * 4] = c.R; colors[i * 4 + 1] = c.G; colors[i * 4 + 2] = c.B; colors[i * 4 + 3] = 255;
        }

        GLWrapper.glGenBuffers(1, out uint[] colorBufs);
        VboColors = colorBufs[0];
        GLWrapper.glBindBuffer(GL_ARRAY_BUFFER, VboColors);
        fixed (byte* cPtr = colors)
        {
            GLWrapper.glBufferData(GL_ARRAY_BUFFER, vertCount * 4, (IntPtr)cPtr, GL_DYNAMIC_DRAW);
        }
    }

    /// <summary>
    /// Records the fixed-function client arrays and buffer bindings in a new VAO. The caller must
    /// have created the vertex and normal buffers and the index buffer beforehand. A later draw
    /// then only binds VaoId.
    /// </summary>
    protected override void ConfigureVAO()
    {
        GLWrapper.glGenVertexArrays(1, out uint[] vaos);
        VaoId = vaos[0];
        GLWrapper.glBindVertexArray(VaoId);

        // Vertices
        GLWrapper.glEnableClientState(GL_VERTEX_ARRAY);
        GLWrapper.glBindBuffer(GL_ARRAY_BUFFER, VboVertices);
        GLWrapper.glVertexPointer(3, GL_FLOAT, 0, IntPtr.Zero);

        // Normals
        GLWrapper.glEnableClientState(GL_NORMAL_ARRAY);
        GLWrapper.glBindBuffer(GL_ARRAY_BUFFER, VboNormals);
        GLWrapper.glNormalPointer(GL_FLOAT, 0, IntPtr.Zero);

        // Per-vertex color (the gradient or the package's vertex colors)
        if (VboColors != 0)
        {
            // The color pointer reads four unsigned bytes per vertex as RGBA, matching the 4-byte
            // layout written by both color uploads.
            GLWrapper.glEnableClientState(GL_COLOR_ARRAY);
            GLWrapper.glBindBuffer(GL_ARRAY_BUFFER, VboColors);
            GLWrapper.glColorPointer(4, GL_UNSIGNED_BYTE, 0, IntPtr.Zero);
        }

        // Indices
        GLWrapper.glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, Ibo);

        // Unbind
        GLWrapper.glBindVertexArray(0);
        // The VAO is unbound before the element buffer is unbound. Unbinding
        // GL_ELEMENT_ARRAY_BUFFER while the VAO was still bound would clear the index binding
        // stored in it.
        GLWrapper.glBindBuffer(GL_ARRAY_BUFFER, 0);
        GLWrapper.glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, 0);
    }

    /// <summary>
    /// Resets the slope cache and contour cache together with the buffers, so no derived data
    /// outlives the geometry it was computed from. Deletions are queued through GLResourceManager.
    /// </summary>
    public override void CleanupMeshBuffers()
    {
        if (SlopeBuffer != 0)
            GLResourceManager.BuffersToDelete.Enqueue(SlopeBuffer);
        SlopeBuffer = 0;
        SlopeGeometryVersion = 0;
        VertexCount = 0;
        ContourSections.Clear();
        base.CleanupMeshBuffers();

        if (VboNormals != 0)
        {
            GLResourceManager.BuffersToDelete.Enqueue(VboNormals); VboNormals = 0;
        }

        if (VboColors != 0)
        {
            GLResourceManager.BuffersToDelete.Enqueue(VboColors); VboColors = 0;
        }
    }

    /// <summary>
    /// The slope buffer is owned here and released in CleanupMeshBuffers. SlopeGeometryVersion 0
    /// marks it as not yet computed for the current geometry.
    /// </summary>
    internal uint SlopeBuffer;
    internal long SlopeGeometryVersion;
}
