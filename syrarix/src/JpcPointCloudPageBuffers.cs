/*
 * Uploads one page of point-cloud data as an OpenGL position buffer and an RGBA colour buffer
 * bound into a VAO, and estimates how densely the page is sampled. Upload clears the previous
 * state, unpacks packed colours into bytes, fills both buffers, then calls ConfigureVAO and
 * UpdateEstimatedSpacing. That estimate of spacing and dimension is what GetKeepProbability uses
 * to decide what fraction of points to keep at a coarser requested spacing. Freed GL ids go to
 * GLResourceManager queues rather than being deleted directly.
 */
using syrarix.Core.Geometry;
using OpenGL;
using Rhino.Geometry;
using System;

namespace syrarix;

internal sealed class JpcPointCloudPageBuffers : GLBuffersBase
{
    private uint _vboColors;

    public ulong PageIndex { get; private set; }
    public uint SampleStride { get; private set; } = 1;
    public int PointCount { get; private set; }
    public Point3d Origin { get; private set; } = Point3d.Origin;
    public double EstimatedSpacing { get; private set; } = 1.0;
    public int EstimatedDimension { get; private set; } = 3;
    public int LastUsedFrame { get; set; } = 0;

    /// <summary>
    /// Resetting every property means that after a skipped Upload, GetKeepProbability works from
    /// the defaults of spacing 1.0 and dimension 3.
    /// </summary>
    public override void CleanupMeshBuffers()
    {
        base.CleanupMeshBuffers();

        if (_vboColors != 0)
        {
            GLResourceManager.BuffersToDelete.Enqueue(_vboColors);
            _vboColors = 0;
        }

        PageIndex = 0;
        SampleStride = 1;
        PointCount = 0;
        Origin = Point3d.Origin;
        EstimatedSpacing = 1.0;
        EstimatedDimension = 3;
        LastUsedFrame = 0;
    }

    public unsafe void Upload(
        CorePointCloudPageInfo pageInfo,
        CorePointCloudPageData pageData,
        uint sampleStride)
    {
        CleanupMeshBuffers();

        // A page with no points, positions or colours leaves no buffers and only the defaults.
        if (pageData.PointCount == 0 || pageData.Positions == null || pageData.VisualAttributes == null)
            return;

        PageIndex = pageData.PageIndex;
        // A stride of 0 is stored as 1.
        SampleStride = Math.Max(sampleStride, 1u);
        PointCount = pageData.PointCount;
        Origin = new Point3d(
            pageData.Origin.X,
            pageData.Origin.Y,
            pageData.Origin.Z);

        byte[] rgbaBytes = new byte[PointCount * 4];
        for (int i = 0; i < PointCount; i++)
        {
            // The low byte becomes the first component, so a value packed as 0xAABBGGRR yields R,
            // G, B, A. glColorPointer reads these as four unsigned bytes per point.
            uint packedColor = pageData.VisualAttributes[i];
            int offset = i * 4;
            rgbaBytes[offset + 0] = (byte)(packedColor & 0x000000FFu);
            rgbaBytes[offset + 1] = (byte)((packedColor >> 8) & 0x000000FFu);
            rgbaBytes[offset + 2] = (byte)((packedColor >> 16) & 0x000000FFu);
            rgbaBytes[offset + 3] = (byte)((packedColor >> 24) & 0x000000FFu);
        }

        GLWrapper.glGenBuffers(1, out var vertices);
        VboVertices = vertices[0];
        GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, VboVertices);
        fixed (float* ptr = pageData.Positions)
        {
            GLWrapper.glBufferData(GLWrapper.GL_ARRAY_BUFFER, PointCount * 3 * sizeof(float), (nint)ptr, GLWrapper.GL_STATIC_DRAW);
        }

        GLWrapper.glGenBuffers(1, out var colors);
        _vboColors = colors[0];
        GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, _vboColors);
        fixed (byte* ptr = rgbaBytes)
        {
            // One byte per component and four per point, so the size is PointCount * 4.
            GLWrapper.glBufferData(GLWrapper.GL_ARRAY_BUFFER, PointCount * 4, (nint)ptr, GLWrapper.GL_STATIC_DRAW);
        }

        ConfigureVAO();
        UpdateEstimatedSpacing(pageInfo, PointCount);
    }

    public float GetKeepProbability(double precisionSpacing)
    {
        // No thinning applies when the requested spacing is invalid or no coarser than the page's
        // own spacing.
        if (!double.IsFinite(precisionSpacing) ||
            precisionSpacing <= 0 ||
            precisionSpacing <= EstimatedSpacing)
        {
            return 1.0f;
        }

        // The kept fraction is the spacing ratio raised to the dimension. With spacing 0.1 and
        // precision 0.2, this gives 0.25 in 2D and 0.125 in 3D.
        double probability = Math.Pow(
            Math.Clamp(EstimatedSpacing / precisionSpacing, 0.0, 1.0),
            Math.Max(1, EstimatedDimension));

        // The floor keeps a few points at very coarse spacings: a ratio of 0.01 in 3D gives 1e-6,
        // which is raised to 0.0005.
        return (float)Math.Clamp(probability, 0.0005, 1.0);
    }

    protected override void ConfigureVAO()
    {
        GLWrapper.glGenVertexArrays(1, out var vaos);
        VaoId = vaos[0];
        GLWrapper.glBindVertexArray(VaoId);

        GLWrapper.glEnableClientState(GLWrapper.GL_VERTEX_ARRAY);
        GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, VboVertices);
        // The pointer records the buffer bound at call time, so unbinding GL_ARRAY_BUFFER
        // afterwards does not detach it.
        GLWrapper.glVertexPointer(3, GLWrapper.GL_FLOAT, 0, IntPtr.Zero);

        GLWrapper.glEnableClientState(GLWrapper.GL_COLOR_ARRAY);
        GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, _vboColors);
        GLWrapper.glColorPointer(4, GLWrapper.GL_UNSIGNED_BYTE, 0, IntPtr.Zero);

        GLWrapper.glBindVertexArray(0);
        GLWrapper.glBindBuffer(GLWrapper.GL_ARRAY_BUFFER, 0);
    }

    private void UpdateEstimatedSpacing(
        CorePointCloudPageInfo pageInfo,
        int uploadedPointCount)
    {
        if (uploadedPointCount <= 0)
        {
            EstimatedSpacing = 1.0;
            EstimatedDimension = 3;
            return;
        }

        var bounds = pageInfo.Bounds;
        double pageSpacing = EstimateSpacing(
            bounds,
            Math.Max((double)uploadedPointCount, 1.0));

        EstimatedDimension = EstimateDimension(bounds);
        EstimatedSpacing = pageSpacing;
        // Falls back to 1.0 for any non-finite or non-positive result.
        if (!double.IsFinite(EstimatedSpacing) || EstimatedSpacing <= 0)
            EstimatedSpacing = 1.0;
    }

    private static int EstimateDimension(CorePointCloudBounds bounds)
    {
        // Extents are floored at 1e-9, so flat or single-point bounds never produce a zero extent.
        double dx = Math.Max(bounds.MaxX - bounds.MinX, 1e-9);
        double dy = Math.Max(bounds.MaxY - bounds.MinY, 1e-9);
        double dz = Math.Max(bounds.MaxZ - bounds.MinZ, 1e-9);
        double maxHorizontal = Math.Max(dx, dy);
        // A page counts as flat when its Z extent is at most 2% of the larger horizontal extent.
        // For example, 100 by 50 by 1 gives 2.
        if (dz <= maxHorizontal * 0.02)
            return 2;

        return 3;
    }

    private static double EstimateSpacing(CorePointCloudBounds bounds, double pointCount)
    {
        if (pointCount <= 0)
            return 1.0;

        double dx = Math.Max(bounds.MaxX - bounds.MinX, 1e-9);
        double dy = Math.Max(bounds.MaxY - bounds.MinY, 1e-9);
        double dz = Math.Max(bounds.MaxZ - bounds.MinZ, 1e-9);

        double spacing;
        int dimension = EstimateDimension(bounds);
        // Flat pages use sqrt(area / n): 100 by 50 with 5000 points gives 1. Other pages use the
        // cube root of volume / n: 10 by 10 by 10 with 1000 points gives 1.
        if (dimension == 2)
            spacing = Math.Sqrt(Math.Max(dx * dy, 1e-9) / pointCount);
        else
            spacing = Math.Pow(Math.Max(dx * dy * dz, 1e-9) / pointCount, 1.0 / 3.0);

        if (!double.IsFinite(spacing) || spacing <= 0)
            return 1.0;

        return spacing;
    }
}
