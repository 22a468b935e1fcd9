/*
 * Axis-aligned 3D bounds of a point cloud or page.
 */
namespace syrarix.Core.Geometry;

public readonly record struct CorePointCloudBounds(
    double MinX,
    double MinY,
    double MinZ,
    double MaxX,
    double MaxY,
    double MaxZ);
