using syrarix.Core.Geolocation;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Trees estimated from the global canopy height map: <see cref="MetaCanopyHeightReader"/> reads
/// the raster window around the site and <see cref="CanopyCrownSegmenter"/> finds the crowns in
/// it. The importer reconciles these estimates with mapped trees instead of adding them blindly.
/// </summary>
public class MetaCanopyTreeProvider : ITreeProvider
{
    public ProviderCoverage Coverage { get; } = new()
    {
        ProviderId = "meta-canopy-trees",
        DisplayName = "Global Canopy Height Trees (Meta / WRI)",
        Categories = GisDataCategory.Trees,
        Priority = 0,
        CountryCodes = null // Global coverage
    };

    public async Task<List<(TreeParameters Params, double X, double Y, double Z)>> FetchTreesAsync(
        double lat, double lon, double radiusMeters,
        CoordinateTransformer transformer, double metersToDoc, string cacheDir,
        Action<string>? logger = null, CancellationToken ct = default,
        Action<int, int>? onProgress = null)
    {
        var results = new List<(TreeParameters, double, double, double)>();
        var window = await MetaCanopyHeightReader.ReadWindowAsync(lat, lon, radiusMeters, cacheDir, logger, ct, onProgress);
        if (window == null)
            return results;

        foreach (var tree in CanopyCrownSegmenter.Segment(window, lat, logger))
        {
            // Sizes and positions are scaled to document units, like the other tree providers.
            var p = TreeParameters.Default;
            p.Height = tree.HeightMeters * metersToDoc;
            p.CrownWidth = tree.CrownWidthMeters * metersToDoc;
            p.Seed = tree.Seed;
            var utm = CoordinateTransformer.GeographicToUtm(tree.Lon, tree.Lat, transformer);
            results.Add((p, utm.X * metersToDoc, utm.Y * metersToDoc, 0));
        }

        return results;
    }
}
