/*
 * Fetches Danish DHM terrain for a square around a WGS84 point and turns it into one simplified
 * mesh. FetchTerrainAsync projects the center into ETRS89 / UTM zone 32N and covers the square
 * with 500 m tiles from GenerateTileGrid. It downloads each tile as a GeoTIFF through
 * FetchTileData, which uses a disk cache keyed by a hash of the URL, and decodes only each tile's
 * clipped window into one merged float grid. That grid goes to CoreMesh.SimplifyTerrainGrid with
 * corner positions in the caller's projection, and the WGS84 corners and grid size are written
 * into the mesh metadata. If any tile fails to download or decode, the result is an empty list
 * rather than a partial mesh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using syrarix.Core.Geometry;
using syrarix.Core.Geolocation;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Terrain provider using Danish DHM (Digital Elevation Model) LiDAR data.
/// API: WCS via Dataforsyningen at 0.4 m/pixel in EPSG:25832 (ETRS89 / UTM 32N).
/// Data delivered as GeoTIFF tiles. Requires API token.
///
/// Pipeline: pre-fetch tiles → merge → SimplifyTerrainGrid → position by metadata.
/// </summary>
public class DanishTerrainProvider : ITerrainProvider
{
    private const string WcsBaseUrl = "https://api.dataforsyningen.dk/dhm_wcs_DAF";
    private const string CoverageName = "dhm_terraen";

    // Terrain grid uses 0.4m pixels over 500m blocks
    private const double TileSizeMeters = 500.0;
    private const double PixelResolution = 0.4;
    /// <summary>
    /// 500 / 0.4 gives 1250 samples per tile side. This value is sent as the WCS WIDTH and HEIGHT
    /// and is the upper clamp for crop indices.
    /// </summary>
    private const int TilePixels = (int)(TileSizeMeters / PixelResolution); // 1250

    /// <summary>
    /// One client is shared by every call and every instance, and its 60 second timeout applies to
    /// each request.
    /// </summary>
    private static readonly HttpClient _httpClient = CreateClient();
    /// <summary>
    /// Capacity of the semaphore that limits how many tile requests run at once.
    /// </summary>
    private const int MaxParallelDownloads = 4;

    // Lazy UTM32N↔WGS84 transformation (ETRS89 / UTM zone 32N, EPSG:25832)
    private static readonly Lazy<ICoordinateTransformation> _utm32nToWgs84 = new(() =>
    {
        // Built once, on the first coordinate conversion. Both directions use this single
        // transform, and WGS84 to UTM uses its Inverse.
        var csFactory = new CoordinateSystemFactory();
        var ctFactory = new CoordinateTransformationFactory();

        const string utm32nWkt = "PROJCS[\"ETRS89 / UTM zone 32N\",GEOGCS[\"ETRS89\",DATUM[\"European_Terrestrial_Reference_System_1989\",SPHEROID[\"GRS 1980\",6378137,298.257222101],TOWGS84[0,0,0,0,0,0,0]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]],PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"latitude_of_origin\",0],PARAMETER[\"central_meridian\",9],PARAMETER[\"scale_factor\",0.9996],PARAMETER[\"false_easting\",500000],PARAMETER[\"false_northing\",0],UNIT[\"metre\",1]]";
        const string wgs84Wkt = "GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]]";

        var utm32n = csFactory.CreateFromWkt(utm32nWkt);
        var wgs84 = csFactory.CreateFromWkt(wgs84Wkt);
        return ctFactory.CreateFromCoordinateSystems(utm32n, wgs84);
    });

    private static HttpClient CreateClient()
    {
        return new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(60),
            DefaultRequestHeaders = { { "User-Agent", "syrarix/1.0" } }
        };
    }

    public async Task<List<CoreMesh>> FetchTerrainAsync(
        double lat, double lon, double radiusMeters,
        CoordinateTransformer transformer, double metersToDoc,
        string cacheDir,
        Action<string>? logger = null,
        Action<int, int>? onProgress = null,
        CancellationToken ct = default)
    {
        // Convert WGS84 clip bounds to UTM32N (ETRS89 / UTM zone 32N, EPSG:25832)
        Wgs84ToUtm32n(lon, lat, out var centerE, out var centerN);
        // The clip window is a square of side 2 × radius in UTM metres, so radius 400 gives 800 m
        // × 800 m around the projected center.
        var clipEMin = centerE - radiusMeters;
        var clipEMax = centerE + radiusMeters;
        var clipNMin = centerN - radiusMeters;
        var clipNMax = centerN + radiusMeters;

        // ─── Step 1: Generate 500m tile grid covering the clip bounds ───
        var tiles = GenerateTileGrid(clipEMin, clipNMin, clipEMax, clipNMax);
        // This happens when the bounds collapse onto a 500 m grid line. For example, radius 0 with
        // easting exactly 512000 makes floor and ceiling both 512000, so the tile loop never runs.
        if (tiles.Count == 0)
        {
            logger?.Invoke("Danish terrain: no tiles for this area");
            return [];
        }

        logger?.Invoke($"Danish terrain: fetching {tiles.Count} DHM tiles");

        // ─── Step 2: Download tiles in parallel, limited to MaxParallelDownloads at a time ───
        var client = _httpClient;
        int totalTiles = tiles.Count;
        int downloadedCount = 0;
        using var throttle = new SemaphoreSlim(MaxParallelDownloads);

        var downloads = await Task.WhenAll(tiles.Select(async tile =>
        {
            // WaitAsync sits outside the try so that Release runs only after a slot was actually
            // taken. A cancellation while waiting therefore never releases a slot it did not hold.
            await throttle.WaitAsync(ct);
            try
            {
                var url = BuildWcsUrl(tile);
                var data = await FetchTileData(client, url, cacheDir, logger, ct);
                // Up to four downloads finish concurrently, so the counter is bumped atomically.
                // The reported count is in completion order, not tile order.
                int done = Interlocked.Increment(ref downloadedCount);
                onProgress?.Invoke(done, totalTiles);
                return (Tile: tile, Data: data);
            }
            finally
            {
                throttle.Release();
            }
        }));

        // Retry failed tiles once, sequentially, unless every tile failed
        var failedIndices = Enumerable.Range(0, downloads.Length)
            .Where(i => downloads[i].Data == null || downloads[i].Data!.Length == 0)
            .ToList();
        // Failed tiles get one sequential retry, without the semaphore, only when some but not all
        // tiles failed. If every tile failed, the code goes straight to the error log below.
        if (failedIndices.Count > 0 && failedIndices.Count < downloads.Length)
        {
            logger?.Invoke($"Danish terrain: retrying {failedIndices.Count} failed tile(s)");
            foreach (var index in failedIndices)
            {
                ct.ThrowIfCancellationRequested();
                var retryUrl = BuildWcsUrl(downloads[index].Tile);
                // downloads is an array of value tuples, so this assignment updates the stored
                // element in place.
                downloads[index].Data = await FetchTileData(client, retryUrl, cacheDir, logger, ct);
            }
        }

        // Any tile still missing after the retry aborts the whole fetch with an empty list, so a
        // grid with holes is never built.
        int failedCount = downloads.Count(d => d.Data == null || d.Data.Length == 0);
        if (failedCount > 0)
        {
            logger?.Invoke(failedCount == totalTiles
                ? "Danish terrain: all tile downloads failed"
                : $"Danish terrain: {failedCount} of {totalTiles} tiles unavailable; trying another terrain provider");
            return [];
        }

        var validTiles = downloads.ToList();

        // ─── Step 3: Merge all tiles into one contiguous elevation grid ───
        var validClipEMin = double.MaxValue;
        var validClipEMax = double.MinValue;
        var validClipNMin = double.MaxValue;
        var validClipNMax = double.MinValue;
        // Builds the union of each tile's overlap with the clip square, which is the world extent
        // the merged grid must cover.
        foreach (var (tile, _) in validTiles)
        {
            var tileClipEMin = Math.Max(tile.MinEasting, clipEMin);
            var tileClipEMax = Math.Min(tile.MaxEasting, clipEMax);
            var tileClipNMin = Math.Max(tile.MinNorthing, clipNMin);
            var tileClipNMax = Math.Min(tile.MaxNorthing, clipNMax);
            if (tileClipEMin >= tileClipEMax || tileClipNMin >= tileClipNMax)
                continue;
            validClipEMin = Math.Min(validClipEMin, tileClipEMin);
            validClipEMax = Math.Max(validClipEMax, tileClipEMax);
            validClipNMin = Math.Min(validClipNMin, tileClipNMin);
            validClipNMax = Math.Max(validClipNMax, tileClipNMax);
        }
        if (validClipEMin >= validClipEMax || validClipNMin >= validClipNMax)
            return [];

        // Both values come from the first tile, which GenerateTileGrid emits at the lowest easting
        // and lowest northing. They act only as a shared origin, so gridHeight can come out
        // negative; the grid size and destination offsets use differences from it.
        var globalMinE = validTiles[0].Tile.MinEasting;
        var globalMaxN = validTiles[0].Tile.MaxNorthing;

        // Compute output grid dimensions at PixelResolution spacing
        int gridWidth = (int)Math.Floor((validClipEMin - globalMinE) / PixelResolution);
        int gridWidthMax = (int)Math.Ceiling((validClipEMax - globalMinE) / PixelResolution);
        int gridHeight = (int)Math.Floor((globalMaxN - validClipNMax) / PixelResolution);
        int gridHeightMax = (int)Math.Ceiling((globalMaxN - validClipNMin) / PixelResolution);
        // Example: clip easting 512300 to 513100 with origin 512000 gives floor(300 / 0.4) = 750
        // and ceil(1100 / 0.4) = 2750, so W = 2000 samples for 800 m.
        int W = gridWidthMax - gridWidth;
        int H = gridHeightMax - gridHeight;
        // Returns empty when the merged grid has fewer than two samples in either direction.
        if (W < 2 || H < 2) return [];

        logger?.Invoke($"Danish terrain: merging {validTiles.Count} tiles into {W}x{H} grid");

        // Decode each tile into the merged grid, copying only each tile's exact
        // clipped world window so adjacent tile origins cannot shift local texture space.
        var merged = new float[W * H];
        int mergedOk = 0;
        int decodeFailures = 0;

        foreach (var (tile, tileData) in validTiles)
        {
            ct.ThrowIfCancellationRequested();

            var clippedMinEasting = Math.Max(tile.MinEasting, clipEMin);
            var clippedMaxEasting = Math.Min(tile.MaxEasting, clipEMax);
            var clippedMinNorthing = Math.Max(tile.MinNorthing, clipNMin);
            var clippedMaxNorthing = Math.Min(tile.MaxNorthing, clipNMax);
            // A tile with no overlap contributes nothing and is skipped.
            if (clippedMinEasting >= clippedMaxEasting || clippedMinNorthing >= clippedMaxNorthing)
            {
                mergedOk++;
                continue;
            }

            // Floor for the start and ceiling for the end keep partly covered pixels. Example:
            // tile 512000–512500 clipped to 512300–512500 gives columns 750 to 1250.
            var subColumnStart = (int)Math.Floor((clippedMinEasting - tile.MinEasting) / PixelResolution);
            var subColumnEnd = (int)Math.Ceiling((clippedMaxEasting - tile.MinEasting) / PixelResolution);
            var subRowStart = (int)Math.Floor((tile.MaxNorthing - clippedMaxNorthing) / PixelResolution);
            var subRowEnd = (int)Math.Ceiling((tile.MaxNorthing - clippedMinNorthing) / PixelResolution);
            // Indices are clamped to 0..1250 so the crop never asks for rows or columns beyond one
            // tile.
            subColumnStart = Math.Clamp(subColumnStart, 0, TilePixels);
            subColumnEnd = Math.Clamp(subColumnEnd, 0, TilePixels);
            subRowStart = Math.Clamp(subRowStart, 0, TilePixels);
            subRowEnd = Math.Clamp(subRowEnd, 0, TilePixels);

            // Decodes just the requested pixel window and reports its real size in subW and subH;
            // null means decoding failed.
            float[]? sub = CoreMesh.DecodeGeoTiffElevationsCropped(
                tileData!, subRowStart, subRowEnd, subColumnStart, subColumnEnd,
                out int subW, out int subH);
            if (sub == null)
            {
                // Bad cached/blank data can otherwise poison every retry with a
                // partially flat grid. Fall back cleanly instead.
                TileDownloadHelper.TryDeleteFile(GetTileCachePath(cacheDir, BuildWcsUrl(tile)));
                decodeFailures++;
                mergedOk++;
                continue;
            }

            // Source local pixel (0,0) corresponds to tile.MinEasting,tile.MaxNorthing.
            // Preserve the requested world offset instead of using the returned WCS extent.
            var worldStartEasting = tile.MinEasting + subColumnStart * PixelResolution;
            var worldStartNorthing = tile.MaxNorthing - subRowStart * PixelResolution;
            // Example: with origin 512000 and gridWidth 750, a window starting at 512300 lands at
            // column 0. The next tile, starting at 512500, lands at column 1250 − 750 = 500.
            int destCol = (int)Math.Round((worldStartEasting - globalMinE) / PixelResolution) - gridWidth;
            int destRow = (int)Math.Round((globalMaxN - worldStartNorthing) / PixelResolution) - gridHeight;
            // Copy width and height are cut to what fits inside the merged grid. Destination rows
            // outside 0..H−1 are skipped one by one.
            int copyW = Math.Min(subW, W - destCol);
            int copyH = Math.Min(subH, H - destRow);
            for (int row = 0; row < copyH; row++)
            {
                int srcOff = row * subW;
                int dstOff = (destRow + row) * W + destCol;
                if (destRow + row >= 0 && destRow + row < H && destCol >= 0)
                {
                    int copyCount = Math.Min(copyW, W - Math.Max(0, destCol));
                    if (copyCount > 0)
                        Array.Copy(sub, srcOff, merged, dstOff, copyCount);
                }
            }
            mergedOk++;
        }

        // Decode failures are counted through the whole loop, so every bad cache file is deleted
        // before the fetch returns empty.
        if (decodeFailures > 0)
        {
            logger?.Invoke($"Danish terrain: {decodeFailures} of {totalTiles} tiles failed to decode; trying another terrain provider");
            return [];
        }

        // ─── Step 4: SimplifyTerrainGrid → clip to polygon → UTM32N→DOC ───
        // Compute output WGS84 bounds from merged grid
        var mergedMinE = globalMinE + gridWidth * PixelResolution;
        // The merged extent is snapped to whole pixels from the origin, so it can be slightly
        // larger than the clip square.
        var mergedMaxN = globalMaxN - gridHeight * PixelResolution;
        var mergedMaxE = globalMinE + gridWidthMax * PixelResolution;
        var mergedMinN = globalMaxN - gridHeightMax * PixelResolution;
        // The corners are computed in NW, NE, SW, SE order, and the same order is used for
        // clipCorners and the metadata.
        Utm32nToWgs84(mergedMinE, mergedMaxN, out var outNwLon, out var outNwLat);
        Utm32nToWgs84(mergedMaxE, mergedMaxN, out var outNeLon, out var outNeLat);
        Utm32nToWgs84(mergedMinE, mergedMinN, out var outSwLon, out var outSwLat);
        Utm32nToWgs84(mergedMaxE, mergedMinN, out var outSeLon, out var outSeLat);

        // World coordinates for simplification polygon
        var nwUtm = CoordinateTransformer.GeographicToUtm(outNwLon, outNwLat, transformer);
        var neUtm = CoordinateTransformer.GeographicToUtm(outNeLon, outNeLat, transformer);
        var swUtm = CoordinateTransformer.GeographicToUtm(outSwLon, outSwLat, transformer);
        var seUtm = CoordinateTransformer.GeographicToUtm(outSeLon, outSeLat, transformer);
        double[] clipCorners = [nwUtm.X, nwUtm.Y, neUtm.X, neUtm.Y, swUtm.X, swUtm.Y, seUtm.X, seUtm.Y];

        var terrainMaxError = TerrainSimplifySettings.MaxError;
        // A non-positive configured error falls back to 0.05.
        if (terrainMaxError <= 0f) terrainMaxError = 0.05f;

        var result = CoreMesh.SimplifyTerrainGrid(
            merged, W, H, clipCorners, metersToDoc, terrainMaxError, true);
        if (result == null)
            return [];

        // Inject corner WGS84 metadata so caller can compute world-space offset
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        result.Metadata["TerrainNwLon"] = outNwLon.ToString(inv);
        result.Metadata["TerrainNwLat"] = outNwLat.ToString(inv);
        result.Metadata["TerrainNeLon"] = outNeLon.ToString(inv);
        result.Metadata["TerrainNeLat"] = outNeLat.ToString(inv);
        result.Metadata["TerrainSwLon"] = outSwLon.ToString(inv);
        result.Metadata["TerrainSwLat"] = outSwLat.ToString(inv);
        result.Metadata["TerrainSeLon"] = outSeLon.ToString(inv);
        result.Metadata["TerrainSeLat"] = outSeLat.ToString(inv);
        result.Metadata["GridWidth"] = W.ToString(inv);
        result.Metadata["GridHeight"] = H.ToString(inv);

        return [result];

    }

    /// <summary>
    /// Generates a 500m tile grid covering the given UTM32N extent.
    /// Each tile is exactly 500x500m at 0.4m resolution (1250x1250 pixels).
    /// Tiles are snapped to the 500m grid.
    /// </summary>
    private static List<DhmTile> GenerateTileGrid(
        double eMin, double nMin, double eMax, double nMax)
    {
        // Snap to 500m grid
        double tileEMin = Math.Floor(eMin / TileSizeMeters) * TileSizeMeters;
        // Bounds are widened outward to multiples of 500. For example, easting 512300 to 513100
        // becomes 512000 to 513500, which is three tile columns.
        double tileNMin = Math.Floor(nMin / TileSizeMeters) * TileSizeMeters;
        double tileEMax = Math.Ceiling(eMax / TileSizeMeters) * TileSizeMeters;
        double tileNMax = Math.Ceiling(nMax / TileSizeMeters) * TileSizeMeters;

        var tiles = new List<DhmTile>();
        // Easting is the outer loop and northing the inner one, so the first tile is always the
        // lowest-easting, lowest-northing one, which FetchTerrainAsync uses as its origin.
        for (double te = tileEMin; te < tileEMax; te += TileSizeMeters)
        {
            for (double tn = tileNMin; tn < tileNMax; tn += TileSizeMeters)
            {
                tiles.Add(new DhmTile
                {
                    MinEasting = te,
                    MinNorthing = tn,
                    MaxEasting = te + TileSizeMeters,
                    MaxNorthing = tn + TileSizeMeters
                });
            }
        }
        return tiles;
    }

    /// <summary>
    /// Converts WGS84 lon/lat to UTM32N (ETRS89 / UTM zone 32N, EPSG:25832) easting/northing.
    /// </summary>
    private static void Wgs84ToUtm32n(double lon, double lat, out double easting, out double northing)
    {
        // Uses the inverse of the UTM→WGS84 transform. Input order is longitude then latitude.
        var result = _utm32nToWgs84.Value.MathTransform.Inverse().Transform(new double[] { lon, lat });
        easting = result[0];
        northing = result[1];
    }

    /// <summary>
    /// Converts UTM32N (ETRS89 / UTM zone 32N, EPSG:25832) easting/northing to WGS84 lon/lat.
    /// </summary>
    private static void Utm32nToWgs84(double easting, double northing, out double lon, out double lat)
    {
        var result = _utm32nToWgs84.Value.MathTransform.Transform(new double[] { easting, northing });
        lon = result[0];
        lat = result[1];
    }

    /// <summary>
    /// Builds a WCS GetCoverage URL for a 500m DHM tile at 0.4m resolution.
    /// </summary>
    private static string BuildWcsUrl(DhmTile tile)
    {
        // The BBOX is formatted invariantly to one decimal, and the fixed 1250 × 1250 size keeps
        // pixels at 0.4 m. Because the token is part of the URL, it also becomes part of the cache
        // key.
        return FormattableString.Invariant($"{WcsBaseUrl}?SERVICE=WCS&VERSION=1.0.0&REQUEST=GetCoverage&COVERAGE={CoverageName}&CRS=EPSG:25832&BBOX={tile.MinEasting:F1},{tile.MinNorthing:F1},{tile.MaxEasting:F1},{tile.MaxNorthing:F1}&WIDTH={TilePixels}&HEIGHT={TilePixels}&FORMAT=GTiff&token={WcsToken}");
    }

    /// <summary>
    /// Sent as the token query parameter on every WCS request.
    /// </summary>
    internal static readonly string WcsToken = "YOUR_DATAFORSYNINGEN_TOKEN";

    // ─── Tile Helpers ───

    /// <summary>Fetches raw GeoTIFF bytes for a DHM tile, using the disk cache when available.</summary>
    private static async Task<byte[]?> FetchTileData(HttpClient client, string url, string cacheDir, Action<string>? logger, CancellationToken ct)
    {
        // Hands the shared helper a response check, which returns false and logs for XML content
        // types, and a TIFF content check.
        return await TileDownloadHelper.FetchWithCacheAsync(
            client, url, GetTileCachePath(cacheDir, url), logger,
            async response =>
            {
                bool hasXmlError = await WcsXmlErrorCheck(response);
                if (!hasXmlError)
                    logger?.Invoke("Danish terrain: server returned an error document for a tile");
                return hasXmlError;
            },
            TileDownloadHelper.LooksLikeTiff, "Danish terrain", ct);
    }

    private static string GetTileCachePath(string cacheDir, string url)
    {
        // The file name is the lowercase MD5 hex of the full URL, so the same tile and token
        // always map to the same file. The decode-failure cleanup depends on this.
        var hash = Convert.ToHexString(MD5.HashData(System.Text.Encoding.UTF8.GetBytes(url))).ToLowerInvariant();
        return Path.Combine(cacheDir, $"danish_dhm_{hash}.tif");
    }

    /// <summary>Checks whether a successful response contains an XML error document instead of a GeoTIFF.</summary>
    private static async Task<bool> WcsXmlErrorCheck(HttpResponseMessage response)
    {
        // A missing content type becomes an empty string, so the response is accepted.
        var contentType = response.Content.Headers.ContentType?.MediaType ?? "";
        if (contentType.Contains("xml", StringComparison.OrdinalIgnoreCase))
            return false;
        return true;
    }

    /// <summary>
    /// Bounds of one 500 m square tile in UTM32N metres.
    /// </summary>
    private class DhmTile
    {
        public double MinEasting { get; set; }
        public double MinNorthing { get; set; }
        public double MaxEasting { get; set; }
        public double MaxNorthing { get; set; }
    }

    /// <summary>
    /// Describes this provider as terrain data for country code DK, inside the given geographic
    /// bounding box.
    /// </summary>
    public ProviderCoverage Coverage { get; } = new ProviderCoverage
    {
        ProviderId = "dk-dhm-terrain",
        DisplayName = "Danish Terrain (DHM 0.4m)",
        Categories = GisDataCategory.Terrain,
        Priority = 100,
        CountryCodes = ["DK"],
        BoundingBox = new BoundingBoxGeo(54.5, 8.0, 57.8, 15.2)
    };
}
