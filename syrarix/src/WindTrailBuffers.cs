/*
 * Owns the GPU buffers used to draw wind particle trails as line segments: a per-frame vertex
 * buffer, an index buffer that joins consecutive trail points, and a progress buffer holding each
 * point's position along its trail from 0 to 1. The layout counts stay −1 until a valid rebuild
 * records them, and return to −1 on cleanup or invalid input. Buffer ids are released by queueing
 * them on GLResourceManager rather than deleting them on the spot.
 */
using OpenGL;

namespace syrarix;

/// <summary>
/// Per-layout GPU buffers for wind trail polyline rendering. EBO stores index pairs for line
/// segments (dense polyline per layout); VBOs stay in trail-index space, shared across layouts.
/// </summary>
internal class WindTrailBuffers : GLBuffersBase
{
    /// <summary>
    /// GL id of the progress buffer; 0 means none is allocated.
    /// </summary>
    public uint VboProgress;

    public int LayoutParticleCount { get; private set; } = -1;
    public int LayoutTrailLength { get; private set; } = -1;

    public override void CleanupMeshBuffers()
    {
        base.CleanupMeshBuffers();

        if (VboProgress != 0)
        {
            GLResourceManager.BuffersToDelete.Enqueue(VboProgress);
            VboProgress = 0;
        }

        LayoutParticleCount = -1;
        LayoutTrailLength = -1;
    }

    public void EnsureTrailCapacity(int particleCount, int trailLength)
    {
        if (VboVertices == 0)
        {
            GLWrapper.glGenBuffers(1, out uint[] ids0); VboVertices = ids0[0];
        }

        GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, VboVertices);
        // Room for four floats per trail point. Example: 1000 particles × 32 points × 16 bytes =
        // 512,000 bytes. Computed in long so large layouts cannot overflow int. Passing a null
        // pointer allocates storage without filling it.
        long vertexBytes = (long)particleCount * trailLength * 4L * sizeof(float);
        // STREAM_DRAW: data rewritten every frame.
        GLWrapper.glBufferData(GLWrapper.GL_ARRAY_BUFFER, (nint)vertexBytes, IntPtr.Zero, GLWrapper.GL_STREAM_DRAW);
        GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, 0);
    }

    /// <summary>
    /// Builds a dense polyline EBO for one layout plus trail-index progress VBO (shared across layouts).
    /// </summary>
    public unsafe void RebuildStaticBuffers(int particleCount, int trailLength)
    {
        // Fewer than two points form no segment. The GPU buffers are left as they are and only the
        // layout is marked unset.
        if (particleCount <= 0 || trailLength < 2)
        {
            LayoutParticleCount = -1;
            LayoutTrailLength = -1;
            return;
        }

        // Example: trailLength 4 gives 3 segments and the indices 0,1, 1,2, 2,3. The next particle
        // starts at vertex 4, so no segment joins two particles.
        int pairsPerParticle = (trailLength - 1) * 2;
        uint[] indices = new uint[particleCount * pairsPerParticle];
        int writeIdx = 0;
        for (int p = 0; p < particleCount; p++)
        {
            int baseVertex = p * trailLength;
            for (int t = 0; t < trailLength - 1; t++)
            {
                indices[writeIdx++] = (uint)(baseVertex + t);
                indices[writeIdx++] = (uint)(baseVertex + t + 1);
            }
        }

        if (Ibo == 0)
        {
            GLWrapper.glGenBuffers(1, out uint[] iboIds); Ibo = iboIds[0];
        }

        GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, Ibo);

        fixed (uint* pIdx = indices)
        {
            GLWrapper.glBufferData(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, indices.Length * sizeof(uint), (nint)pIdx, GLWrapper.GL_STATIC_DRAW);
        }

        GLWrapper.glBindBuffer(GLWrapper.GL_ELEMENT_ARRAY_BUFFER, 0);

        float[] progress = new float[particleCount * trailLength];
        // lastT is a float, so the division is fractional. Example: trailLength 5 gives progress
        // 0, 0.25, 0.5, 0.75, 1.
        float lastT = trailLength - 1;
        for (int p = 0; p < particleCount; p++)
        {
            int baseVertex = p * trailLength;
            for (int t = 0; t < trailLength; t++)
            {
                progress[baseVertex + t] = t / lastT;
            }
        }

        if (VboProgress == 0)
        {
            GLWrapper.glGenBuffers(1, out uint[] progressIds); VboProgress = progressIds[0];
        }

        GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, VboProgress);

        fixed (float* pProg = progress)
        {
            GLWrapper.glBufferData(GLWrapper.GL_ARRAY_BUFFER, progress.Length * sizeof(float), (nint)pProg, GLWrapper.GL_STATIC_DRAW);
        }

        GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, 0);

        // Recorded only after both buffers are uploaded, so the counts always describe the buffers
        // in place.
        LayoutParticleCount = particleCount;
        LayoutTrailLength = trailLength;
    }
}
