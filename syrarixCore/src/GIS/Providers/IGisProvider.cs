/*
 * Declares the contract a building source implements, along with plain data types that providers
 * use to state where they apply and how point-cloud downloads are bounded. Buildings arrive in
 * batches through a callback while the streaming call runs. Two default interface members supply
 * repair settings and a sea-level height basis unless a provider overrides them. Geographic boxes
 * take latitude before longitude, and projected boxes use x and y.
 */
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;

namespace syrarix.Core.GIS.Providers;

/// <summary>Provider that supplies 3D building meshes for a geographic area.</summary>
public interface IBuildingProvider
{
    /// <summary>
    /// States where the provider applies; HongKongTerrainProvider fills in the same type.
    /// </summary>
    ProviderCoverage Coverage { get; }

    /// <summary>
    /// Streams building mesh batches as records are parsed; onBatchReady is called for
    /// each chunk of meshes.
    /// </summary>
    Task StreamBuildingsAsync(
        double lat, double lon, double radiusMeters,
        CoordinateTransformer transformer, double metersToDoc,
        string cacheDir,
        Action<List<CoreMesh>> onBatchReady,
        Action<string>? logger = null,
        Action<int, int>? onProgress = null,
        CancellationToken ct = default);

    /// <summary>Mesh-repair parameters tuned for this provider's data.</summary>
    BuildingRepairProfile RepairProfile => BuildingRepairProfile.Full();

    /// <summary>True when the provider's mesh heights are above the ground, not above sea level.</summary>
    bool HeightsRelativeToGround => false;
}

/// <summary>
/// A null BoundingBox means no box was given.
/// </summary>
public class ProviderCoverage
{
    public string ProviderId { get; set; }
    public string DisplayName { get; set; }
    public GisDataCategory Categories { get; set; }
    public int Priority { get; set; }
    public string[] CountryCodes { get; set; }
    public BoundingBoxGeo? BoundingBox { get; set; }
}

public struct BoundingBoxGeo
{
    public double MinLat, MinLon, MaxLat, MaxLon;

    public BoundingBoxGeo(double minLat, double minLon, double maxLat, double maxLon)
    {
        MinLat = minLat; MinLon = minLon; MaxLat = maxLat; MaxLon = maxLon;
    }

    /// <summary>
    /// Bounds are inclusive on every edge, so a point exactly on MaxLat counts as inside.
    /// </summary>
    public bool Contains(double lat, double lon) =>
        lat >= MinLat && lat <= MaxLat && lon >= MinLon && lon <= MaxLon;

    /// <summary>
    /// Measured in square degrees, not metres: the Hong Kong coverage box gives 0.44 × 0.62 =
    /// 0.2728.
    /// </summary>
    public double Area => (MaxLat - MinLat) * (MaxLon - MinLon);
}

public sealed class PointCloudDownloadInfo
{
    public string ProviderName { get; set; }
    public string DatasetName { get; set; }
    public string? RequestedSizeLabel { get; set; }
    public long? RequestedBytes { get; set; }
    public string? TotalSizeLabel { get; set; }
    public long? TotalBytes { get; set; }

    /// <summary>The provider's declared CRS for raw downloads.</summary>
    public int? SourceProjectionEpsgCode { get; set; }

    /// <summary>
    /// Clip bounds can be given in projected and geographic form, and either may be null.
    /// </summary>
    public ProjectedBounds? ClipBounds { get; set; }

    public BoundingBoxGeo? GeographicClipBounds { get; set; }
}

public sealed class PointCloudProviderFile
{
    public string FilePath { get; set; }

    public int? SourceProjectionEpsgCode { get; set; }

    public ProjectedBounds? ClipBounds { get; set; }

    public BoundingBoxGeo? GeographicClipBounds { get; set; }
}

public readonly struct ProjectedBounds
{
    public ProjectedBounds(double minX, double minY, double maxX, double maxY)
    {
        MinX = minX;
        MinY = minY;
        MaxX = maxX;
        MaxY = maxY;
    }

    public double MinX { get; }
    public double MinY { get; }
    public double MaxX { get; }
    public double MaxY { get; }

    /// <summary>
    /// Inclusive on every edge, like BoundingBoxGeo.Contains.
    /// </summary>
    public bool Contains(double x, double y) => x >= MinX && x <= MaxX && y >= MinY && y <= MaxY;
}
