/*
 * Holds the GL resources for a textured animated mesh: position and UV buffers, an index buffer, a
 * VAO, and one RGBA8 texture whose contents are written elsewhere. EnsureInteropTexture keeps the
 * texture while its size stays the same and reallocates it when the size changes.
 * UpdateFromRhinoMesh triangulates a Rhino mesh, builds a full set of new buffers, and replaces
 * the old ones only after all of them are built.
 */
using Rhino.Geometry;
using OpenGL;
using static OpenGL.GLWrapper;

namespace syrarix;

/// <summary>
/// An animated mesh surface: vertex + texture-coordinate buffers, plus an RGBA texture that is
/// reused while its size stays the same.
/// </summary>
internal class WindMeshBuffers : GLBuffersBase
{
    /// <summary>
    /// -1 means no texture is allocated, so any real size differs from it.
    /// </summary>
    private int _allocatedWidth = -1;
    private int _allocatedHeight = -1;

    public int AllocatedWidth => _allocatedWidth;
    public int AllocatedHeight => _allocatedHeight;

    /// <summary>
    /// Creates or resizes the interop texture.
    /// </summary>
    /// <returns>
    /// <see langword="true" /> when a new texture was created.
    /// </returns>
    public bool EnsureInteropTexture(int width, int height)
    {
        // A non-positive size frees the texture rather than keeping a stale one.
        if (width <= 0 || height <= 0)
        {
            CleanupTexture();
            return false;
        }

        // The same size reuses the texture and returns false, so callers only rebind or refill
        // when the result is true.
        if (TextureId != 0 && _allocatedWidth == width && _allocatedHeight == height)
            return false;

        // Resizing always deletes the texture and generates a new one instead of reallocating
        // storage in place.
        if (TextureId != 0)
        {
            GLWrapper.glDeleteTextures(1, [TextureId]);
            TextureId = 0;
        }
        if (TextureId == 0)
        {
            uint[] textures = new uint[1];
            GLWrapper.glGenTextures(1, textures);
            TextureId = textures[0];
        }
        // If no texture name was produced, the size fields go back to -1 so the next call tries
        // again.
        if (TextureId == 0)
        {
            _allocatedWidth = _allocatedHeight = -1;
            return false;
        }
        GLWrapper.glBindTexture(GL_TEXTURE_2D, TextureId);
        GLWrapper.glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_MIN_FILTER, GL_NEAREST);
        GLWrapper.glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_MAG_FILTER, GL_NEAREST);
        GLWrapper.glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_WRAP_S, GL_CLAMP_TO_EDGE);
        GLWrapper.glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_WRAP_T, GL_CLAMP_TO_EDGE);
        // Storage is allocated with a null data pointer, so the texel contents are undefined until
        // the caller writes them.
        GLWrapper.glTexImage2D(
            GL_TEXTURE_2D,
            0,
            GLWrapper.GL_RGBA8,
            width,
            height,
            0,
            GLWrapper.GL_RGBA,
            GLWrapper.GL_UNSIGNED_BYTE,
            IntPtr.Zero);
        GLWrapper.glBindTexture(GL_TEXTURE_2D, 0);
        _allocatedWidth = width;
        _allocatedHeight = height;
        return true;
    }

    /// <summary>
    /// Deletes only the handles that are non-zero. It is used to undo a partially built replacement
    /// mesh.
    /// </summary>
    private static void DeleteTemporaryMeshBuffers(
        uint vaoId,
        uint vboVertices,
        uint vboUvs,
        uint ibo)
    {
        if (vaoId != 0)
            GLWrapper.glDeleteVertexArrays(1, [vaoId]);
        if (ibo != 0)
            GLWrapper.glDeleteBuffers(1, [ibo]);
        if (vboUvs != 0)
            GLWrapper.glDeleteBuffers(1, [vboUvs]);
        if (vboVertices != 0)
            GLWrapper.glDeleteBuffers(1, [vboVertices]);
    }

    /// <summary>
    /// Returns false and keeps the current buffers when the mesh is null, invalid, empty, or lacks
    /// exactly one texture coordinate per vertex.
    /// </summary>
    public unsafe bool UpdateFromRhinoMesh(Mesh mesh)
    {
        if (mesh is null || !mesh.IsValid)
            return false;

        // A mesh with quads is copied before triangulation, so the caller's mesh is not modified.
        var src = mesh.Faces.QuadCount > 0 ? mesh.DuplicateMesh() : mesh;
        src.Faces.ConvertQuadsToTriangles();

        int vertCount = src.Vertices.Count;
        int faceCount = src.Faces.Count;
        if (vertCount <= 0 || faceCount <= 0 || src.TextureCoordinates.Count != vertCount)
            return false;

        float[] positions = new float[vertCount * 3];
        for (int i = 0; i < vertCount; i++)
        {
            var v = src.Vertices[i];
            positions[i * 3] = v.X;
            positions[i * 3 + 1] = v.Y;
            positions[i * 3 + 2] = v.Z;
        }

        float[] texcoords = new float[src.TextureCoordinates.Count * 2];
        for (int i = 0; i < src.TextureCoordinates.Count; i++)
        {
            var uv = src.TextureCoordinates[i];
            texcoords[i * 2] = uv.X;
            texcoords[i * 2 + 1] = uv.Y;
        }

        int[] indices = new int[faceCount * 3];
        for (int i = 0; i < faceCount; i++)
        {
            var face = src.Faces[i];
            indices[i * 3] = face.A;
            indices[i * 3 + 1] = face.B;
            indices[i * 3 + 2] = face.C;
        }

        uint newVao = 0;
        uint newVboVertices = 0;
        uint newVboUvs = 0;
        uint newIbo = 0;
        // All new GL objects are created first. If anything throws, they are deleted and the old
        // resources remain in use.
        try
        {
            // The replacement mesh is fully built before any old frame resource is deleted.
            GLWrapper.glGenBuffers(1, out uint[] vertexBuffer);
            newVboVertices = vertexBuffer[0];
            GLWrapper.glBindBuffer(GL_ARRAY_BUFFER, newVboVertices);
            fixed (float* pPos = positions)
                GLWrapper.glBufferData(GL_ARRAY_BUFFER, positions.Length * sizeof(float), (IntPtr)pPos, GL_STATIC_DRAW);

            GLWrapper.glGenBuffers(1, out uint[] texcoordBuffer);
            newVboUvs = texcoordBuffer[0];
            GLWrapper.glBindBuffer(GL_ARRAY_BUFFER, newVboUvs);
            fixed (float* pUv = texcoords)
                GLWrapper.glBufferData(GL_ARRAY_BUFFER, texcoords.Length * sizeof(float), (IntPtr)pUv, GL_STATIC_DRAW);

            GLWrapper.glGenBuffers(1, out uint[] indexBuffer);
            newIbo = indexBuffer[0];
            GLWrapper.glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, newIbo);
            fixed (int* pIdx = indices)
                GLWrapper.glBufferData(GL_ELEMENT_ARRAY_BUFFER, indices.Length * sizeof(int), (IntPtr)pIdx, GL_STATIC_DRAW);

            GLWrapper.glGenVertexArrays(1, out uint[] vertexArray);
            newVao = vertexArray[0];
            GLWrapper.glBindVertexArray(newVao);
            GLWrapper.glEnableClientState(GL_VERTEX_ARRAY);
            GLWrapper.glEnableClientState(GL_TEXTURE_COORD_ARRAY);
            GLWrapper.glBindBuffer(GL_ARRAY_BUFFER, newVboVertices);
            GLWrapper.glVertexPointer(3, GL_FLOAT, 0, IntPtr.Zero);
            GLWrapper.glBindBuffer(GL_ARRAY_BUFFER, newVboUvs);
            GLWrapper.glTexCoordPointer(2, GL_FLOAT, 0, IntPtr.Zero);
            GLWrapper.glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, newIbo);
            GLWrapper.glBindVertexArray(0);
            GLWrapper.glBindBuffer(GL_ARRAY_BUFFER, 0);
            GLWrapper.glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, 0);
        }
        catch
        {
            DeleteTemporaryMeshBuffers(newVao, newVboVertices, newVboUvs, newIbo);
            GLWrapper.glBindVertexArray(0);
            GLWrapper.glBindBuffer(GL_ARRAY_BUFFER, 0);
            GLWrapper.glBindBuffer(GL_ELEMENT_ARRAY_BUFFER, 0);
            return false;
        }

        // The old buffers are cleaned up only after the replacement is complete; then the new
        // handles are installed and the index count is set from the triangulated faces.
        CleanupMeshBuffers();
        VaoId = newVao;
        VboVertices = newVboVertices;
        VboUvs = newVboUvs;
        Ibo = newIbo;
        IndexCount = indices.Length;
        DrawIndices.SetFullIndices(indices, vertCount);
        return true;
    }

    /// <summary>
    /// The allocated size is reset along with the texture, so the next EnsureInteropTexture call
    /// always creates a new one.
    /// </summary>
    public override void CleanupTexture()
    {
        base.CleanupTexture();
        _allocatedWidth = _allocatedHeight = -1;
    }
}
