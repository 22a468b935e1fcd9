/*
 * Immutable summary of a point cloud asset's identity, version, feature bits, element counts and
 * bounds.
 */
namespace syrarix.Core.Geometry;

public readonly record struct CorePointCloudAssetInfo(
    Guid AssetGuid,
    uint VersionMajor,
    uint VersionMinor,
    ulong FeatureFlags,
    ulong PointCount,
    ulong PageCount,
    ulong NodeCount,
    CorePointCloudBounds Bounds);
