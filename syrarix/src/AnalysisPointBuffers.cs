/*
 * Uploads tightly packed xyz float positions into one vertex buffer and wraps it in a vertex array
 * holding only a position pointer. Upload first calls CleanupMeshBuffers, which queues the old GL
 * objects for deletion and zeroes PointCount, so a null pointer or non-positive count leaves
 * nothing allocated.
 */
using System;
using OpenGL;

namespace syrarix
{
    /// <summary>
    /// OpenGL vertex buffers for low-density analysis point display.
    /// </summary>
    internal sealed class AnalysisPointBuffers : GLBuffersBase
    {
        public int PointCount { get; private set; }

        public override void CleanupMeshBuffers()
        {
            base.CleanupMeshBuffers();
            PointCount = 0;
        }

        public void Upload(IntPtr scenePoints, int pointCount)
        {
            CleanupMeshBuffers();
            if (scenePoints == IntPtr.Zero || pointCount <= 0) return;

            PointCount = pointCount;
            GLWrapper.glGenBuffers(1, out var buffers);
            VboVertices = buffers[0];
            GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, VboVertices);
            // The size is a long product, so large counts cannot overflow int: 1,000 points take
            // 1000 × 3 × 4 = 12,000 bytes.
            GLWrapper.glBufferData(
                GLWrapper.GL_ARRAY_BUFFER,
                new IntPtr(pointCount * 3L * sizeof(float)),
                scenePoints,
                GLWrapper.GL_STATIC_DRAW);
            ConfigureVAO();
        }

        /// <summary>
        /// Replaces the base layout, which also binds UVs and the index buffer; this VAO records
        /// only the position buffer.
        /// </summary>
        protected override void ConfigureVAO()
        {
            GLWrapper.glGenVertexArrays(1, out var vaos);
            VaoId = vaos[0];
            GLWrapper.glBindVertexArray(VaoId);
            GLWrapper.glEnableClientState(GLWrapper.GL_VERTEX_ARRAY);
            GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, VboVertices);
            GLWrapper.glVertexPointer(3, GLWrapper.GL_FLOAT, 0, IntPtr.Zero);
            GLWrapper.glBindVertexArray(0);
            GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, 0);
        }
    }
}
