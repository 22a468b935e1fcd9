using System;
using System.Collections.Generic;
using OpenGL;

namespace syrarix
{
    /// <summary>
    /// Adaptive decimation (render side).
    ///
    /// Holds the full triangle index buffer plus, when cull mode is on and scalars are
    /// present, a second element buffer that omits triangles whose three vertices all
    /// fall below the cull threshold. DrawElements switches between the two via the
    /// GLBuffersBase.DrawIbo / DrawIndexCount accessors, so vertex buffers and textures
    /// are untouched.
    /// </summary>
    internal sealed class AnalysisDrawIndexBuffer
    {
        // Full original triangle indices (3 per triangle), unmodified LOD mesh.
        private int[] _fullIndices = Array.Empty<int>();

        /// <summary>
        /// Every index must be below this count. Indices at or above it are treated as invalid.
        /// </summary>
        private int _vertexCount;

        // Filtered index buffer — reused across refills.
        private uint _filteredIbo;
        private int _filteredIndexCount;
        private bool _useFilteredIndices;

        // Stats from the last filter pass.
        private int _lastActiveVertexCount;
        private float _lastMaxScalar;
        private float _lastThreshold;

        /// <summary>Element buffer bound for drawing when cull is active. 0 = use full IBO.</summary>
        public uint FilteredIbo => _filteredIbo;

        /// <summary>Index count matching <see cref="FilteredIbo"/>.</summary>
        public int FilteredIndexCount => _filteredIndexCount;

        public int FullIndexCount => _fullIndices.Length;

        public bool UsingFilteredIndices => _useFilteredIndices;

        public int LastActiveVertexCount => _lastActiveVertexCount;
        public float LastMaxScalar => _lastMaxScalar;
        public float LastThreshold => _lastThreshold;

        public void SetFullIndices(int[] fullIndices, int vertexCount)
        {
            _fullIndices = fullIndices ?? Array.Empty<int>();
            _vertexCount = Math.Max(0, vertexCount);
            UseFull();
        }

        /// <summary>Draw from the complete (full-threshold) IBO.</summary>
        public void UseFull()
        {
            _useFilteredIndices = false;
            _filteredIndexCount = 0;
        }

        /// <summary>
        /// Rebuild the filtered index list from per-vertex scalars.
        /// A triangle is omitted when all three vertices are below threshold.
        /// If nothing would be removed, falls back to the full IBO.
        /// </summary>
        public void UpdateFromVertexScalars(float[] values, float activeThreshold)
        {
            // The stats are reset before any early exit, so they never describe an earlier pass.
            _lastThreshold = activeThreshold;
            _lastActiveVertexCount = 0;
            _lastMaxScalar = 0f;

            // If the scalars are too short to cover every vertex, filtering is abandoned and the
            // full buffer is used.
            if (values == null || values.Length < _vertexCount || _fullIndices.Length == 0)
            {
                UseFull();
                return;
            }

            for (int i = 0; i < _vertexCount; i++)
            {
                var v = values[i];
                if (v >= activeThreshold) _lastActiveVertexCount++;
                if (v > _lastMaxScalar) _lastMaxScalar = v;
            }

            // The initial capacity is capped so a huge mesh does not reserve its full size up
            // front.
            var keep = new List<int>(Math.Min(_fullIndices.Length, 65536));
            // Trailing indices that do not form a whole triangle are dropped here. When that
            // happens the counts differ, so the filtered buffer is used.
            for (int t = 0; t + 2 < _fullIndices.Length; t += 3)
            {
                int i0 = _fullIndices[t];
                int i1 = _fullIndices[t + 1];
                int i2 = _fullIndices[t + 2];

                bool valid = IsValidVertexIndex(i0) && IsValidVertexIndex(i1) && IsValidVertexIndex(i2);
                if (!valid)
                {
                    // Keep bad indices so existing VAO guards still apply; do not drop silently.
                    AddTriangle(keep, i0, i1, i2);
                    continue;
                }

                bool allCulled = values[i0] < activeThreshold
                              && values[i1] < activeThreshold
                              && values[i2] < activeThreshold;
                if (!allCulled)
                    AddTriangle(keep, i0, i1, i2);
            }

            ApplyFilteredIndices(keep);
        }

        public void Cleanup()
        {
            // Deletion is only queued here. The buffer itself is freed later by whoever drains
            // GLResourceManager.
            if (_filteredIbo != 0)
            {
                GLResourceManager.BuffersToDelete.Enqueue(_filteredIbo);
                _filteredIbo = 0;
            }
            _fullIndices = Array.Empty<int>();
            _vertexCount = 0;
            _filteredIndexCount = 0;
            _useFilteredIndices = false;
            _lastActiveVertexCount = 0;
            _lastMaxScalar = 0f;
            _lastThreshold = 0f;
        }

        private bool IsValidVertexIndex(int index)
            => index >= 0 && index < _vertexCount;

        private unsafe void ApplyFilteredIndices(List<int> indices)
        {
            // Equal counts mean nothing was culled, so no GL buffer is created or uploaded.
            if (indices.Count == _fullIndices.Length)
            {
                UseFull();
                return;
            }

            // The buffer id is created once and then reused. Each later pass replaces the contents
            // with glBufferData.
            if (_filteredIbo == 0)
            {
                GLWrapper.glGenBuffers(1, out var buffers);
                _filteredIbo = buffers[0];
            }

            _filteredIndexCount = indices.Count;
            _useFilteredIndices = true;

            GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, _filteredIbo);
            // When every triangle is culled, a zero-length buffer is uploaded and drawing uses a
            // count of 0.
            if (indices.Count == 0)
            {
                GLWrapper.glBufferData(
                    GLWrapper.GL_ELEMENT_ARRAY_BUFFER,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    GLWrapper.GL_STATIC_DRAW);
            }
            else
            {
                var arr = indices.ToArray();
                fixed (int* ptr = arr)
                {
                    GLWrapper.glBufferData(
                        GLWrapper.GL_ELEMENT_ARRAY_BUFFER,
                        new IntPtr(arr.Length * sizeof(int)),
                        (IntPtr)ptr,
                        GLWrapper.GL_STATIC_DRAW);
                }
            }
            GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, 0);
        }

        private static void AddTriangle(List<int> indices, int a, int b, int c)
        {
            indices.Add(a);
            indices.Add(b);
            indices.Add(c);
        }
    }
}
