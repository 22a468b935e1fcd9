/*
 * Turns the site radius into a range of zoom-16 Web Mercator tiles. For each tile it downloads a
 * LERC elevation grid through the disk cache, replaces no-data samples with the tile's mean
 * height, and meshes the grid between the tile's four corners projected to UTM. Tiles that fail to
 * download, decode or mesh are skipped, so the list can hold fewer meshes than tiles. Each mesh
 * records its geographic corners and grid size as metadata.
 */
using System.Net.Http;
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Worldwide terrain from the ArcGIS World Elevation 3D tile service: LERC2 Float32 tiles in Web
/// Mercator at zoom 16, one simplified terrain mesh per tile. The fallback when no national
/// source covers the site.
/// </summary>
public class EsriTerrainProvider : ITerrainProvider
{
    /// <summary>The tile service ({level}/{row}/{column} is appended): a setting, pointing at this machine's site-data server unless changed.</summary>
    public static string BaseAddress { get; set; } = "http://127.0.0.1:5090/esri/tile/";
    /// <summary>
    /// At this zoom the world is 65536 tiles wide and 65536 tiles tall.
    /// </summary>
    private const int EsriZoom = 16;
    /// <summary>
    /// Samples below this value, or NaN, count as no-data.
    /// </summary>
    private const float NoDataBelow = -1000f;

    private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(60) };

    public ProviderCoverage Coverage { get; } = new ProviderCoverage
    {
        ProviderId = "esri-world-elevation",
        DisplayName = "World Terrain (Esri World Elevation)",
        Categories = GisDataCategory.Terrain,
        Priority = 0,
        CountryCodes = Array.Empty<string>()
    };

    public async Task<List<CoreMesh>> FetchTerrainAsync(double lat, double lon, double radiusMeters, CoordinateTransformer transformer, double metersToDoc, string cacheDir, Action<string>? logger = null, Action<int, int>? onProgress = null, CancellationToken ct = default)
    {
        // Flat approximation: about 111320 m per degree, longitude widened by 1/cos(lat).
        double dLat = radiusMeters / 111320.0;
        double dLon = radiusMeters / (111320.0 * Math.Cos(lat * Math.PI / 180.0));
        // Tile rows grow southwards, so the north-west corner gives the minimum x and y and the
        // south-east corner gives the maximum. Both loop ranges are inclusive.
        var (xMin, yMin) = WorldToTile(lon - dLon, lat + dLat);
        var (xMax, yMax) = WorldToTile(lon + dLon, lat - dLat);

        string tileCache = Path.Combine(cacheDir, "EsriTerrain");
        var tiles = new List<(int X, int Y)>();
        for (int y = yMin; y <= yMax; y++)
            for (int x = xMin; x <= xMax; x++)
                tiles.Add((x, y));

        // A setting of zero or less falls back to 0.05 as the simplification tolerance.
        float maxError = TerrainSimplifySettings.MaxError > 0f ? TerrainSimplifySettings.MaxError : 0.05f;
        var meshes = new List<CoreMesh>();
        int done = 0;
        foreach (var (x, y) in tiles)
        {
            ct.ThrowIfCancellationRequested();
            // The path order is level, row, column, so y comes before x, while the cache file is
            // keyed by zoom, x and y.
            byte[]? data = await TileDownloadHelper.FetchWithCacheAsync(
                _httpClient, $"{BaseAddress}{EsriZoom}/{y}/{x}", Path.Combine(tileCache, $"esri_{EsriZoom}_{x}_{y}.lerc"),
                logger, label: "Esri terrain", ct: ct);
            // Progress counts the tile before it is decoded, so tiles that fail still advance it.
            onProgress?.Invoke(++done, tiles.Count);
            if (data == null) continue;

            LercDecoder.LercHeader header;
            // Only these decode errors are logged and skipped; any other exception ends the whole
            // fetch.
            try { header = LercDecoder.Decode(data); }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or EndOfStreamException or ArgumentException)
            {
                logger?.Invoke($"Esri terrain: tile {x}/{y} could not be decoded ({ex.Message})");
                continue;
            }
            float[] grid = header.Pixels?.ResultPixels;
            // At least 2×2 samples are needed to form a single grid cell.
            if (grid == null || header.Width < 2 || header.Height < 2) continue;
            if (!FillNoData(grid)) continue;

            TileBounds(x, y, out double south, out double west, out double north, out double east);
            // Each geographic corner is projected on its own, and the corners array passes x,y
            // pairs in NW, NE, SW, SE order.
            var nw = CoordinateTransformer.GeographicToUtm(west, north, transformer);
            var ne = CoordinateTransformer.GeographicToUtm(east, north, transformer);
            var sw = CoordinateTransformer.GeographicToUtm(west, south, transformer);
            var se = CoordinateTransformer.GeographicToUtm(east, south, transformer);
            double[] corners = { nw.X, nw.Y, ne.X, ne.Y, sw.X, sw.Y, se.X, se.Y };

            var mesh = CoreMesh.SimplifyTerrainGrid(grid, header.Width, header.Height, corners, metersToDoc, maxError, true);
            if (mesh == null) continue;
            // The tile's corners and grid size, as the regional providers store them, let the
            // import texture the tile.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Invariant culture keeps a decimal point in these strings whatever the machine's
            // locale.
            mesh.Metadata["TerrainNwLon"] = west.ToString(inv); mesh.Metadata["TerrainNwLat"] = north.ToString(inv);
            mesh.Metadata["TerrainNeLon"] = east.ToString(inv); mesh.Metadata["TerrainNeLat"] = north.ToString(inv);
            mesh.Metadata["TerrainSwLon"] = west.ToString(inv); mesh.Metadata["TerrainSwLat"] = south.ToString(inv);
            mesh.Metadata["TerrainSeLon"] = east.ToString(inv); mesh.Metadata["TerrainSeLat"] = south.ToString(inv);
            mesh.Metadata["GridWidth"] = header.Width.ToString(inv);
            mesh.Metadata["GridHeight"] = header.Height.ToString(inv);
            meshes.Add(mesh);
        }

        logger?.Invoke($"Esri terrain: {meshes.Count} of {tiles.Count} tiles meshed");
        return meshes;
    }

    /// <summary>Replaces no-data samples with the mean of the valid ones; false when none is valid.</summary>
    private static bool FillNoData(float[] grid)
    {
        // Example: samples 10, 20, NaN and -5000 give a mean of 15 from the two valid ones, and
        // both invalid samples become 15.
        double sum = 0;
        int valid = 0;
        foreach (float z in grid)
        {
            if (float.IsNaN(z) || z < NoDataBelow) continue;
            sum += z;
            valid++;
        }
        // The caller drops a tile that has no valid sample instead of filling it.
        if (valid == 0) return false;
        float mean = (float)(sum / valid);
        for (int i = 0; i < grid.Length; i++)
            if (float.IsNaN(grid[i]) || grid[i] < NoDataBelow) grid[i] = mean;
        return true;
    }

    private static (int x, int y) WorldToTile(double lon, double lat)
    {
        int n = 1 << EsriZoom;
        // Example: lon 0 and lat 0 map to x = y = 32768, the tile whose north-west corner is at
        // the origin. The clamp keeps positions beyond the map edges on the grid.
        int x = (int)Math.Floor((lon + 180.0) / 360.0 * n);
        double latRad = lat * Math.PI / 180.0;
        int y = (int)Math.Floor((1.0 - Math.Log(Math.Tan(latRad) + 1.0 / Math.Cos(latRad)) / Math.PI) / 2.0 * n);
        return (Math.Clamp(x, 0, n - 1), Math.Clamp(y, 0, n - 1));
    }

    private static void TileBounds(int x, int y, out double south, out double west, out double north, out double east)
    {
        int n = 1 << EsriZoom;
        west = (double)x / n * 360.0 - 180.0;
        east = (double)(x + 1) / n * 360.0 - 180.0;
        // This is the inverse Mercator. For y = 32768, north = atan(sinh(0)) = 0, and south lies
        // one tile row lower, just below the equator.
        north = Math.Atan(Math.Sinh(Math.PI * (1.0 - 2.0 * y / n))) * 180.0 / Math.PI;
        south = Math.Atan(Math.Sinh(Math.PI * (1.0 - 2.0 * (y + 1) / n))) * 180.0 / Math.PI;
    }
}
