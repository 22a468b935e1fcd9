using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Vienna's building bodies (Stadt Wien, Flächen-Mehrzweckkarte Baukörpermodell) from the city's
/// open-data WFS: one footprint per body with its absolute top and bottom heights and the terrain
/// height beneath it.
/// </summary>
public class ViennaBuildingProvider : IBuildingProvider
{
    private const string WfsUrl = "https://data.wien.gv.at/daten/geo";
    private const string TypeName = "ogdwien:FMZKBKMOGD";

    public ProviderCoverage Coverage { get; } = new()
    {
        ProviderId = "at-wien",
        DisplayName = "Vienna Building Model (Stadt Wien)",
        Categories = GisDataCategory.Buildings,
        Priority = 100,
        CountryCodes = new[] { "AT" },
        BoundingBox = new BoundingBoxGeo(48.11, 16.18, 48.33, 16.58)
    };

    public Task StreamBuildingsAsync(
        double lat, double lon, double radiusMeters,
        CoordinateTransformer transformer, double metersToDoc, string cacheDir,
        Action<List<CoreMesh>> onBatchReady, Action<string>? logger = null,
        Action<int, int>? onProgress = null, CancellationToken ct = default)
    {
        var box = CityBuildingSource.QueryBox(lat, lon, radiusMeters);
        return CityBuildingSource.StreamGeoJsonAsync("Vienna buildings", CityBuildingSource.WfsUrl(WfsUrl, TypeName, box), cacheDir,
            props =>
            {
                // Top and bottom are heights above the Adriatic; the terrain height under the body
                // makes them heights above ground, so raised bodies keep their gap.
                double? top = CityBuildingSource.Number(props, 1, "O_KOTE");
                double? bottom = CityBuildingSource.Number(props, 1, "U_KOTE");
                double? ground = CityBuildingSource.Number(props, 1, "HOEHE_DGM") ?? bottom;
                return top is null || ground is null ? null : (top.Value - ground.Value, Math.Max(0, (bottom ?? ground.Value) - ground.Value));
            },
            transformer, metersToDoc, onBatchReady, logger, onProgress, ct);
    }
}
