/*
 * Value records for one point cloud page: its metadata, quantization frame and stream sizes, and
 * its decoded positions and per-point visual attributes.
 */
namespace syrarix.Core.Geometry;

public readonly record struct CorePointCloudPageInfo(
    ulong PageId,
    ulong NodeId,
    ulong FirstPointId,
    ulong PointCount,
    CorePointCloudBounds Bounds,
    Vector3d QuantOrigin,
    Vector3d QuantScale,
    ulong PositionStreamSize,
    ulong PointIdStreamSize,
    ulong VisualStreamSize,
    double MinZ,
    double MaxZ,
    uint LodLevel,
    float GeometricError);

public readonly record struct CorePointCloudPageData(
    ulong PageIndex,
    ulong PageId,
    Vector3d Origin,
    float[] Positions,
    uint[] VisualAttributes)
{
    /// <summary>
    /// The count comes only from the visual attributes, so a null array gives zero whatever
    /// Positions holds.
    /// </summary>
    public int PointCount => VisualAttributes?.Length ?? 0;
}
