/*
 * Builds the fixed parts of a regular-grid water mesh: per-vertex UVs at cell centres and a
 * triangle list that drops masked cells and triangles crossing building edges. The grid also gets
 * a texture and a vertex buffer sized to it. InitializeGrid runs first; it clears earlier buffers,
 * records the grid size and uploads the UV and index buffers. EnsureInteropTexture and
 * EnsureVertexBuffer reallocate only when the size changes and return whether they did. A new
 * vertex buffer rebuilds the VAO, which needs the UV and index buffers in place. Draw indices
 * switch between the full list and one filtered by a per-vertex depth threshold.
 */
namespace syrarix
{
    /// <summary>
    /// GPU storage for stormwater grid rendering.
    /// Per-node state is written by the GPU solver; filtered draw batches are revision-owned.
    /// </summary>
    internal class StormwaterMeshBuffers : GLBuffersBase
    {
        private int _gridWidth;
        private int _gridHeight;
        /// <summary>
        /// A value of -1 means nothing is allocated, so any size comparison fails and forces
        /// allocation.
        /// </summary>
        private int _allocatedWidth = -1;
        private int _allocatedHeight = -1;
        private int _allocatedVboWidth = -1;
        private int _allocatedVboHeight = -1;

        private const byte SurfaceTypeBuilding = 2;

        public int GridWidth => _gridWidth;
        public int GridHeight => _gridHeight;
        public int AllocatedWidth => _allocatedWidth;
        public int AllocatedHeight => _allocatedHeight;
        /// <summary>
        /// These expose the base class's draw-filter state under stormwater names.
        /// </summary>
        public bool UsingSparseResultIndices => UsingFilteredDrawIndices;
        public int LastWetVertexCount => LastActiveDrawVertexCount;
        public float LastMaxDepth => LastDrawMaxScalar;
        public float LastWetThreshold => LastDrawThreshold;

        public unsafe void InitializeGrid(
            int width,
            int height,
            float cellSize,
            bool[]? validCells = null,
            float[]? terrain = null,
            byte[]? surfaceTypes = null)
        {
            // The override below also resets the grid size and the vertex-buffer size markers.
            CleanupMeshBuffers();

            _gridWidth = width;
            _gridHeight = height;
            _allocatedVboWidth = -1;
            _allocatedVboHeight = -1;

            int vertexCount = width * height;
            var uvs = new float[vertexCount * 2];

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int vertexIndex = y * width + x;
                    // UVs sit at cell centres: for width 4, x = 0 gives 0.125 and x = 3 gives
                    // 0.875.
                    uvs[vertexIndex * 2] = (x + 0.5f) / width;
                    uvs[vertexIndex * 2 + 1] = (y + 0.5f) / height;
                }
            }

            // An optional array shorter than the grid is ignored entirely rather than indexed.
            bool hasCellMask = validCells != null && validCells.Length >= vertexCount;
            bool hasSurfaces = surfaceTypes != null && surfaceTypes.Length >= vertexCount;
            bool hasTerrain = terrain != null && terrain.Length >= vertexCount;
            // Sized for two triangles per quad across the (width - 1) by (height - 1) quads.
            var indices = new List<int>((width - 1) * (height - 1) * 6);

            for (int yCell = 0; yCell < height - 1; yCell++)
            {
                for (int xCell = 0; xCell < width - 1; xCell++)
                {
                    // a is the quad's corner, b its x neighbour, c the next row, and d the
                    // diagonal corner.
                    int a = yCell * width + xCell;
                    int b = a + 1;
                    int c = a + width;
                    int d = c + 1;

                    bool validA = !hasCellMask || validCells![a];
                    bool validB = !hasCellMask || validCells![b];
                    bool validC = !hasCellMask || validCells![c];
                    bool validD = !hasCellMask || validCells![d];

                    // Both triangles share the a-d diagonal; each is kept only if all three
                    // corners are valid and CanDrawTriangle accepts it.
                    if (validA && validB && validD && CanDrawTriangle(a, b, d, hasSurfaces, surfaceTypes, hasTerrain, terrain, cellSize))
                    {
                        indices.Add(a);
                        indices.Add(b);
                        indices.Add(d);
                    }

                    if (validA && validD && validC && CanDrawTriangle(a, d, c, hasSurfaces, surfaceTypes, hasTerrain, terrain, cellSize))
                    {
                        indices.Add(a);
                        indices.Add(d);
                        indices.Add(c);
                    }
                }
            }

            int[] indexArray = indices.ToArray();
            IndexCount = indexArray.Length;
            // The full list goes to DrawIndices with the vertex count, and drawing starts from
            // that unfiltered list.
            DrawIndices.SetFullIndices(indexArray, vertexCount);
            UseFullResultIndexBuffer();

            uint[] buffers1;
            OpenGL.GLWrapper.glGenBuffers(1, out buffers1);
            VboUvs = buffers1[0];

            OpenGL.GLWrapper.glBindBuffer(OpenGL.GLWrapper.GL_ARRAY_BUFFER, VboUvs);
            fixed (float* pUvs = uvs)
            {
                OpenGL.GLWrapper.glBufferData(
                    OpenGL.GLWrapper.GL_ARRAY_BUFFER,
                    (IntPtr)(uvs.Length * sizeof(float)),
                    (IntPtr)pUvs,
                    OpenGL.GLWrapper.GL_STATIC_DRAW);
            }

            uint[] buffers2;
            OpenGL.GLWrapper.glGenBuffers(1, out buffers2);
            Ibo = buffers2[0];
            OpenGL.GLWrapper.glBindBuffer(OpenGL.GLWrapper.GL_ELEMENT_ARRAY_BUFFER, Ibo);
            fixed (int* pIndices = indexArray)
            {
                OpenGL.GLWrapper.glBufferData(
                    OpenGL.GLWrapper.GL_ELEMENT_ARRAY_BUFFER,
                    (IntPtr)(indexArray.Length * sizeof(int)),
                    (IntPtr)pIndices,
                    OpenGL.GLWrapper.GL_STATIC_DRAW);
            }
        }

        public void UseFullResultIndexBuffer()
        {
            DrawIndices.UseFull();
        }

        public void UpdateResultIndexBuffer(float[] waterDepth, float wetThreshold)
        {
            // Passes per-vertex water depth and the threshold to DrawIndices to build the filtered
            // draw set.
            DrawIndices.UpdateFromVertexScalars(waterDepth, wetThreshold);
        }

        /// <summary>
        /// With no surface data, every triangle is drawn. A mix of building and non-building
        /// corners is dropped. Non-building triangles, and building triangles without terrain, are
        /// drawn. All-building triangles are drawn only if their height spread is at most max(1, 2
        /// * cellSize). With cellSize 2 the limit is 4, so heights 10, 12 and 15 (spread 5) are
        /// dropped.
        /// </summary>
        private static bool CanDrawTriangle(
            int a,
            int b,
            int c,
            bool hasSurfaces,
            byte[]? surfaceTypes,
            bool hasTerrain,
            float[]? terrain,
            float cellSize)
        {
            if (!hasSurfaces)
                return true;

            bool anyBuilding = surfaceTypes![a] == SurfaceTypeBuilding
                || surfaceTypes[b] == SurfaceTypeBuilding
                || surfaceTypes[c] == SurfaceTypeBuilding;
            bool allBuilding = surfaceTypes[a] == SurfaceTypeBuilding
                && surfaceTypes[b] == SurfaceTypeBuilding
                && surfaceTypes[c] == SurfaceTypeBuilding;

            if (anyBuilding && !allBuilding)
                return false;

            if (!allBuilding || !hasTerrain)
                return true;

            float minTerrain = Math.Min(terrain![a], Math.Min(terrain[b], terrain[c]));
            float maxTerrain = Math.Max(terrain[a], Math.Max(terrain[b], terrain[c]));
            float localGround = Math.Max(1.0f, cellSize * 2.0f);
            return maxTerrain - minTerrain <= localGround;
        }

        public bool EnsureInteropTexture(int width, int height)
        {
            // Returns false when a texture of this size already exists and true after creating an
            // RGBA8 texture with no initial contents.
            if (TextureId != 0 && _allocatedWidth == width && _allocatedHeight == height)
                return false;

            if (TextureId != 0)
            {
                // The old texture is deleted here at once, while the old vertex buffer below goes
                // to the deletion queue.
                OpenGL.GLWrapper.glDeleteTextures(1, new uint[] { TextureId });
                TextureId = 0;
            }

            uint[] textureBuffer = new uint[1];
            OpenGL.GLWrapper.glGenTextures(1, textureBuffer);
            TextureId = textureBuffer[0];

            OpenGL.GLWrapper.glBindTexture(OpenGL.GLWrapper.GL_TEXTURE_2D, TextureId);
            // Nearest filtering and clamped edges keep samples from blending neighbouring texels
            // or wrapping around the edges.
            OpenGL.GLWrapper.glTexParameteri(OpenGL.GLWrapper.GL_TEXTURE_2D, OpenGL.GLWrapper.GL_TEXTURE_MIN_FILTER, OpenGL.GLWrapper.GL_NEAREST);
            OpenGL.GLWrapper.glTexParameteri(OpenGL.GLWrapper.GL_TEXTURE_2D, OpenGL.GLWrapper.GL_TEXTURE_MAG_FILTER, OpenGL.GLWrapper.GL_NEAREST);
            OpenGL.GLWrapper.glTexParameteri(OpenGL.GLWrapper.GL_TEXTURE_2D, OpenGL.GLWrapper.GL_TEXTURE_WRAP_S, OpenGL.GLWrapper.GL_CLAMP);
            OpenGL.GLWrapper.glTexParameteri(OpenGL.GLWrapper.GL_TEXTURE_2D, OpenGL.GLWrapper.GL_TEXTURE_WRAP_T, OpenGL.GLWrapper.GL_CLAMP);
            OpenGL.GLWrapper.glTexImage2D(
                OpenGL.GLWrapper.GL_TEXTURE_2D,
                0,
                OpenGL.GLWrapper.GL_RGBA8,
                width,
                height,
                0,
                OpenGL.GLWrapper.GL_RGBA,
                OpenGL.GLWrapper.GL_UNSIGNED_BYTE,
                IntPtr.Zero);
            OpenGL.GLWrapper.glBindTexture(OpenGL.GLWrapper.GL_TEXTURE_2D, 0);

            _allocatedWidth = width;
            _allocatedHeight = height;
            return true;
        }

        public bool EnsureVertexBuffer(int width, int height)
        {
            // Returns false when a buffer of this size already exists.
            if (VboVertices != 0 && _allocatedVboWidth == width && _allocatedVboHeight == height)
                return false;

            if (VboVertices != 0)
            {
                GLResourceManager.BuffersToDelete.Enqueue(VboVertices);
                VboVertices = 0;
            }

            // Three floats per vertex: a 100 by 100 grid needs 120,000 bytes.
            int byteCount = width * height * 3 * sizeof(float);
            uint[] buffers;
            OpenGL.GLWrapper.glGenBuffers(1, out buffers);
            VboVertices = buffers[0];
            OpenGL.GLWrapper.glBindBuffer(OpenGL.GLWrapper.GL_ARRAY_BUFFER, VboVertices);
            // Allocated without contents; dynamic usage suits data that is rewritten often.
            OpenGL.GLWrapper.glBufferData(
                OpenGL.GLWrapper.GL_ARRAY_BUFFER,
                byteCount,
                IntPtr.Zero,
                OpenGL.GLWrapper.GL_DYNAMIC_DRAW);
            OpenGL.GLWrapper.glBindBuffer(OpenGL.GLWrapper.GL_ARRAY_BUFFER, 0);

            _allocatedVboWidth = width;
            _allocatedVboHeight = height;
            // The VAO has to be rebuilt so it refers to the new vertex buffer.
            RebuildVAO();
            return true;
        }

        private void RebuildVAO()
        {
            if (VaoId != 0)
            {
                GLResourceManager.VaosToDelete.Enqueue(VaoId);
                VaoId = 0;
            }

            // The VAO is configured only when the vertex, UV and index buffers all exist;
            // otherwise VaoId stays 0.
            if (VboVertices != 0 && VboUvs != 0 && Ibo != 0)
                ConfigureVAO();
        }

        public override void CleanupTexture()
        {
            base.CleanupTexture();
            // Resetting to -1 makes the next EnsureInteropTexture call allocate again.
            _allocatedWidth = -1;
            _allocatedHeight = -1;
        }

        public override void CleanupMeshBuffers()
        {
            base.CleanupMeshBuffers();
            // Zero grid size and -1 markers leave the object ready for a new InitializeGrid and
            // force EnsureVertexBuffer to reallocate.
            _gridWidth = 0;
            _gridHeight = 0;
            _allocatedVboWidth = -1;
            _allocatedVboHeight = -1;
        }
    }
}
