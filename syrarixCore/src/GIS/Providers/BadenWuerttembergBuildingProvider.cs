/*
 * Streams LOD2 building meshes for a circle around a point in Baden-Württemberg. It downloads
 * Batched 3D Model (b3dm) tiles from one fixed tile level, converts them into document coordinates
 * and hands them to the caller in batches. StreamBuildingsAsync turns the center and radius into a
 * lat/lon box and widens it through a round trip via ETRS89 / UTM zone 32N. It then lists the
 * level-14 tile indices that cover that box. Each tile is fetched concurrently through a disk
 * cache keyed by the MD5 of its URL, then parsed, transformed with a matrix built from its RTC
 * center, split into per-building meshes and passed to onBatchReady. The only shared static state
 * is the lazily built UTM-to-WGS84 transformation used by the bounds helpers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace syrarix.Core.GIS.Providers;

public class BadenWuerttembergBuildingProvider : IBuildingProvider
{
    /// <summary>
    /// Built once on first use, and Lazy's default mode is thread-safe, so concurrent first calls
    /// produce a single transformation. It maps UTM 32N easting/northing to WGS84 lon/lat, and
    /// Wgs84ToUtm32n gets the reverse direction from it.
    /// </summary>
    private static readonly Lazy<ICoordinateTransformation> _utm32nToWgs84 = new(() =>
    {
        var csFactory = new CoordinateSystemFactory();
        var transformFactory = new CoordinateTransformationFactory();

        // The TOWGS84 shift of all zeros treats ETRS89 and WGS84 as the same datum, so the
        // transformation changes only the projection.
        const string utm32nWkt = "PROJCS[\"ETRS89 / UTM zone 32N\",GEOGCS[\"ETRS89\",DATUM[\"European_Terrestrial_Reference_System_1989\",SPHEROID[\"GRS 1980\",6378137,298.257222101],TOWGS84[0,0,0,0,0,0,0]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]],PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"latitude_of_origin\",0],PARAMETER[\"central_meridian\",9],PARAMETER[\"scale_factor\",0.9996],PARAMETER[\"false_easting\",500000],PARAMETER[\"false_northing\",0],UNIT[\"metre\",1]]";
        const string wgs84Wkt = "GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]]";

        var utm32nCs = csFactory.CreateFromWkt(utm32nWkt);
        var wgs84Cs = csFactory.CreateFromWkt(wgs84Wkt);

        return transformFactory.CreateFromCoordinateSystems(utm32nCs, wgs84Cs);
    });
    private const string TileBaseUrl = "https://3dweb.lgl-bw.de/bw3d-data/datasource-data/1196a651-560d-493f-bec6-9073cf86129f/";
    /// <summary>
    /// Tile URLs are built as level/X/Y.b3dm under the base URL, and ComputeTileIndices hard-codes
    /// the grid size for level 14, so the two must change together.
    /// </summary>
    private const int TileLevel = 14;
    /// <summary>
    /// Limits how many tiles are downloaded and processed at the same time through the semaphore in
    /// StreamBuildingsAsync.
    /// </summary>
    private const int MaxConcurrentDownloads = 8;

    public ProviderCoverage Coverage { get; } = new()
    {
        ProviderId = "de-bw-lgl-buildings",
        DisplayName = "Baden-Württemberg LOD2 Buildings",
        Categories = GisDataCategory.Buildings,
        Priority = 200,
        CountryCodes = new[] { "DE" },
        BoundingBox = new BoundingBoxGeo(47.53, 7.44, 49.80, 10.54)
    };

    public BuildingRepairProfile RepairProfile { get; } = BuildingRepairProfile.PreserveSourceWinding();

    /// <summary>
    /// Callbacks run on the worker tasks, so onBatchReady and onProgress can be called concurrently
    /// from up to MaxConcurrentDownloads tiles. Emitted meshes are not disposed here after the
    /// callback. Cancellation while waiting for a slot escapes through Task.WhenAll, but
    /// cancellation inside a tile's work is caught and only skips that tile.
    /// </summary>
    public async Task StreamBuildingsAsync(
        double lat,
        double lon,
        double radiusMeters,
        CoordinateTransformer transformer,
        double metersToDoc,
        string cacheDir,
        Action<List<CoreMesh>> onBatchReady,
        Action<string>? logger = null,
        Action<int, int>? onProgress = null,
        CancellationToken ct = default)
    {
        double latRad = lat * Math.PI / 180.0;
        // Uses 111111 m per degree of latitude, shrunk by cos(lat) for longitude. For example, a
        // radius of 1000 m at latitude 48.5 gives 0.0090 degrees of latitude and 1000 / (111111 *
        // 0.6626) ≈ 0.0136 degrees of longitude.
        double baseLatDiff = radiusMeters / 111111.0;
        double baseLonDiff = radiusMeters / (111111.0 * Math.Cos(latRad));

        // The helper takes longitude before latitude on input but returns latitude before
        // longitude.
        GetRequestBounds(
            lon - baseLonDiff,
            lat - baseLatDiff,
            lon + baseLonDiff,
            lat + baseLatDiff,
            out double minLat,
            out double minLon,
            out double maxLat,
            out double maxLon);

        var tiles = ComputeTileIndices(minLat, minLon, maxLat, maxLon);
        logger?.Invoke($"BW buildings: fetching {tiles.Count} tiles");

        // One client is shared by all tile tasks and is disposed only after Task.WhenAll has
        // finished.
        using var client = new HttpClient();
        client.Timeout = TimeSpan.FromSeconds(60);
        client.DefaultRequestHeaders.Add("User-Agent", "syrarix/1.0");

        int processed = 0;
        int emittedMeshes = 0;
        int total = tiles.Count;
        var semaphore = new SemaphoreSlim(MaxConcurrentDownloads);

        try
        {
            await Task.WhenAll(tiles.Select(async tile =>
            {
                // The wait happens before the try, so a cancelled wait never reaches the finally
                // and never releases a slot it did not take.
                await semaphore.WaitAsync(ct);
                try
                {
                    ct.ThrowIfCancellationRequested();

                    string url = $"{TileBaseUrl}{TileLevel}/{tile.X}/{tile.Y}.b3dm";

                    byte[] data = await FetchTileData(client, url, cacheDir);

                    // A b3dm header is 28 bytes, so anything shorter cannot be parsed. Null means
                    // the server returned 404 or every retry failed.
                    if (data == null || data.Length < 28)
                    {
                        logger?.Invoke($"BW tile {tile.X}/{tile.Y}: missing or invalid");
                        return;
                    }

                    var mesh = CoreMesh.ParseB3dm(data);
                    if (mesh == null || mesh.VertexCount == 0)
                    {
                        logger?.Invoke($"BW tile {tile.X}/{tile.Y}: parse empty");
                        return;
                    }

                    // The matrix depends on this tile's own RTC center, so it is rebuilt for every
                    // tile.
                    double[] transformMatrix = BuildTransformMatrix(mesh.RtcCenter, transformer, metersToDoc);
                    mesh.Transform(transformMatrix);

                    // One mesh per batch id is preferred. A result with zero or one piece is no
                    // real split, so those pieces are disposed and the mesh is split into
                    // connected components instead.
                    var emitted = mesh.SplitByBatchId();
                    if (emitted == null || emitted.Count <= 1)
                    {
                        DisposeMeshes(emitted);
                        emitted = mesh.SplitByConnectedComponents(4);
                    }

                    // Once pieces exist, the source mesh is no longer needed and is disposed. If
                    // neither split produced anything, the whole tile mesh is emitted undisposed.
                    if (emitted != null && emitted.Count > 0)
                    {
                        mesh.Dispose();
                    }
                    else
                    {
                        emitted = new List<CoreMesh> { mesh };
                    }

                    Interlocked.Add(ref emittedMeshes, emitted.Count);
                    onBatchReady?.Invoke(emitted);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    logger?.Invoke($"BW tile error: {ex.Message}");
                    return;
                }
                finally
                {
                    // Runs for every tile that got a slot, including failed and skipped ones, so
                    // progress counts them too. The slot is released last.
                    int current = Interlocked.Increment(ref processed);
                    onProgress?.Invoke(current, total);
                    semaphore.Release();
                }
            }));

            logger?.Invoke($"BW buildings complete. {processed}/{total} tiles, {emittedMeshes} mesh(es).");
        }
        finally
        {
            semaphore.Dispose();
        }
    }

    /// <summary>
    /// Tolerates both a null list and null entries, which covers a null result from SplitByBatchId.
    /// </summary>
    private static void DisposeMeshes(IEnumerable<CoreMesh>? meshes)
    {
        if (meshes == null)
        {
            return;
        }

        foreach (var mesh in meshes)
        {
            mesh?.Dispose();
        }
    }

    // === REQUEST BOUNDS === 

    private static void GetRequestBounds(double minLon, double minLat, double maxLon, double maxLat, out double requestMinLat, out double requestMinLon, out double requestMaxLat, out double requestMaxLon)
    {
        // The lat/lon corners are projected, the enclosing easting/northing rectangle is taken,
        // and its four corners are mapped back. Because UTM grid lines are not parallel to
        // meridians, this round trip can widen the box so that edge tiles are still requested.
        GetProjectedBounds(minLon, minLat, maxLon, maxLat, out double minEasting, out double minNorthing, out double maxEasting, out double maxNorthing);

        Span<(double lon, double lat)> corners = stackalloc[]
        {
            Utm32nToWgs84(minEasting, maxNorthing),
            Utm32nToWgs84(maxEasting, maxNorthing),
            Utm32nToWgs84(minEasting, minNorthing),
            Utm32nToWgs84(maxEasting, minNorthing)
        };

        requestMinLon = requestMaxLon = corners[0].lon;
        requestMinLat = requestMaxLat = corners[0].lat;
        for (int i = 1; i < corners.Length; i++)
        {
            requestMinLon = Math.Min(requestMinLon, corners[i].lon);
            requestMaxLon = Math.Max(requestMaxLon, corners[i].lon);
            requestMinLat = Math.Min(requestMinLat, corners[i].lat);
            requestMaxLat = Math.Max(requestMaxLat, corners[i].lat);
        }
    }

    private static void GetProjectedBounds(double minLon, double minLat, double maxLon, double maxLat, out double minEasting, out double minNorthing, out double maxEasting, out double maxNorthing)
    {
        // Taking the min and max over all four corners gives the axis-aligned projected rectangle
        // that contains them, however the projected corners are rotated.
        Span<(double easting, double northing)> corners = stackalloc[]
        {
            Wgs84ToUtm32n(minLon, minLat),
            Wgs84ToUtm32n(minLon, maxLat),
            Wgs84ToUtm32n(maxLon, minLat),
            Wgs84ToUtm32n(maxLon, maxLat)
        };

        minEasting = maxEasting = corners[0].easting;
        minNorthing = maxNorthing = corners[0].northing;
        for (int i = 1; i < corners.Length; i++)
        {
            minEasting = Math.Min(minEasting, corners[i].easting);
            maxEasting = Math.Max(maxEasting, corners[i].easting);
            minNorthing = Math.Min(minNorthing, corners[i].northing);
            maxNorthing = Math.Max(maxNorthing, corners[i].northing);
        }
    }

    private static (double easting, double northing) Wgs84ToUtm32n(double lon, double lat)
    {
        // ProjNet takes coordinates as x, y, so longitude goes in first and easting comes back
        // first. The inverse is requested from the shared forward transform on every call.
        var inverse = _utm32nToWgs84.Value.MathTransform.Inverse();
        double[] result = inverse.Transform(new double[] { lon, lat });
        return (result[0], result[1]);
    }

    private static (double lon, double lat) Utm32nToWgs84(double easting, double northing)
    {
        double[] result = _utm32nToWgs84.Value.MathTransform.Transform(new double[] { easting, northing });
        return (result[0], result[1]);
    }

    // === TILE COORDINATES ===

    private static List<(int X, int Y)> ComputeTileIndices(double minLat, double minLon, double maxLat, double maxLon)
    {
        // Cesium 3D Tiles implicit tiling level 14: 32768 columns by 16384 rows.
        // Columns spans longitude from -180 to 180.
        // Rows spans latitude from 90 to -90.
        const int levelWidthTiles = 32768;
        const int levelHeightTiles = 16384;
        const double tileWidthRad = (2 * Math.PI) / levelWidthTiles;
        const double tileHeightRad = Math.PI / levelHeightTiles;

        double minLonRad = minLon * Math.PI / 180.0;
        double maxLonRad = maxLon * Math.PI / 180.0;
        double minLatRad = minLat * Math.PI / 180.0;
        double maxLatRad = maxLat * Math.PI / 180.0;

        // For example, longitude 9.0 gives (9 + 180) / 360 * 32768 = 17203.2, so X = 17203. Rows
        // count down from the north pole, so maxLat yields minY: latitude 48.5 gives (90 - 48.5) /
        // 180 * 16384 ≈ 3777.4, so Y = 3777.
        int minX = (int)Math.Floor((minLonRad + Math.PI) / tileWidthRad);
        int maxX = (int)Math.Floor((maxLonRad + Math.PI) / tileWidthRad);
        
        int minY = (int)Math.Floor((Math.PI / 2.0 - maxLatRad) / tileHeightRad);
        int maxY = (int)Math.Floor((Math.PI / 2.0 - minLatRad) / tileHeightRad);

        // Add 1-tile padding just to be safe
        minX = Math.Clamp(minX - 1, 0, levelWidthTiles - 1);
        maxX = Math.Clamp(maxX + 1, 0, levelWidthTiles - 1);
        minY = Math.Clamp(minY - 1, 0, levelHeightTiles - 1);
        maxY = Math.Clamp(maxY + 1, 0, levelHeightTiles - 1);

        // Every X,Y pair in the padded rectangle is listed, so a single covering tile becomes 3 by
        // 3 = 9 requests. Tiles with no data come back as 404 and are skipped.
        var tiles = new List<(int X, int Y)>();
        for (int x = minX; x <= maxX; x++)
        {
            for (int y = minY; y <= maxY; y++)
            {
                tiles.Add((x, y));
            }
        }
        return tiles;
    }

    // === TILE FETCHING ===

    private static string GetTileCachePath(string url, string cacheDir)
    {
        // The lowercase hex MD5 of the full URL gives a fixed-length file name, so each level/X/Y
        // combination maps to its own cache file.
        string hash = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant();
        return Path.Combine(cacheDir, "bw_b3dm_" + hash + ".b3dm");
    }

    private static async Task<byte[]> FetchTileData(HttpClient client, string url, string cacheDir)
    {
        // Check local cache first
        string cachePath = GetTileCachePath(url, cacheDir);
        // A cached file of 28 bytes or fewer is deleted and fetched again instead of being
        // returned.
        if (File.Exists(cachePath))
        {
            var fi = new FileInfo(cachePath);
            if (fi.Length > 28)
            {
                return await File.ReadAllBytesAsync(cachePath);
            }

            fi.Delete();
        }

        // Try up to 3 times
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // The caller's cancellation token is not passed here. HttpClient's 60-second
                // timeout surfaces as TaskCanceledException and is retried below.
                var response = await client.GetAsync(url);
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    // No tile exists at this location - valid case
                    return null;
                }
                // Other non-success codes wait 500 ms and then 1000 ms before the second and third
                // tries, and the third failure returns null.
                if (!response.IsSuccessStatusCode)
                {
                    if (attempt < 2)
                    {
                        await Task.Delay(500 * (attempt + 1));
                        continue;
                    }
                    return null;
                }

                // Only successful bodies are written to the cache, so 404s and failures are
                // requested again on the next run.
                byte[] data = await response.Content.ReadAsByteArrayAsync();
                
                Directory.CreateDirectory(cacheDir);
                await File.WriteAllBytesAsync(cachePath, data);
                
                return data;
            }
            catch (TaskCanceledException)
            {
                // Timeout, retry
                if (attempt < 2)
                {
                    // Timeouts back off longer, waiting 1000 ms and then 2000 ms.
                    await Task.Delay(1000 * (attempt + 1));
                    continue;
                }
                return null;
            }
            catch
            {
                // Other error, retry
                if (attempt < 2)
                {
                    await Task.Delay(500);
                    continue;
                }
                return null;
            }
        }

        return null;
    }

    // === COORDINATE TRANSFORM MATRIX ===

    private static double[] BuildTransformMatrix(
        (double x, double y, double z)? rtcCenter, 
        CoordinateTransformer transformer, 
        double metersToDoc)
    {
        // With no RTC center, vertices are only scaled uniformly by metersToDoc.
        if (rtcCenter == null)
        {
            // Identity-ish with scaling
            return new double[]
            {
                metersToDoc, 0, 0, 0,
                0, metersToDoc, 0, 0,
                0, 0, metersToDoc, 0,
                0, 0, 0, 1
            };
        }

        // RTC center is Earth-Centered Earth-Fixed (ECEF)
        // Need to transform: ECEF -> WGS84 -> WorldToModel -> meters
        double ecefX = rtcCenter.Value.x;
        double ecefY = rtcCenter.Value.y;
        double ecefZ = rtcCenter.Value.z;

        // Compute center lat/lon/alt
        var (lat0, lon0, alt0) = EcefToGeodetic(ecefX, ecefY, ecefZ);
        
        // Compute transformed origin
        var origin = transformer.WorldToModel(new Vector3d(lon0, lat0, 0));
        
        // Offset each ECEF axis by one meter to get the basis vectors
        double dLat = 1.0;
        double dLon = 1.0;
        
        // The matrix is a linear approximation found by finite differences. Each ECEF axis is
        // offset one meter from the center, converted to geodetic coordinates and mapped through
        // WorldToModel, and the change from the center's model position becomes one column.
        // Positions are mapped with altitude 0, so the model Z row comes from geodetic altitude
        // differences instead.
        var (lat1, lon1, alt1) = EcefToGeodetic(ecefX + 1, ecefY, ecefZ);
        var northVec = transformer.WorldToModel(new Vector3d(lon1, lat1, 0));
        
        var (lat2, lon2, alt2) = EcefToGeodetic(ecefX, ecefY + 1, ecefZ);
        var eastVec = transformer.WorldToModel(new Vector3d(lon2, lat2, 0));
        
        var (lat3, lon3, alt3) = EcefToGeodetic(ecefX, ecefY, ecefZ + 1);
        var upVec = transformer.WorldToModel(new Vector3d(lon3, lat3, 0));

        // Basis vector differences per unit offset
        double ndx = (northVec.X - origin.X) / dLon;
        double nnx = (eastVec.X - origin.X) / dLat;
        double nux = (upVec.X - origin.X) / dLat;
        
        double ndy = (northVec.Y - origin.Y) / dLon;
        double nny = (eastVec.Y - origin.Y) / dLat;
        double nuy = (upVec.Y - origin.Y) / dLat;
        
        // For example, near latitude 48.5, offsetting ECEF Z by 1 m raises altitude by about
        // sin(48.5°) ≈ 0.75 m. That value lands in column 1 of the third row. Dividing by 1.0
        // leaves each difference unchanged.
        double nu_alt = (alt1 - alt0) / dLon;
        double nn_alt = (alt2 - alt0) / dLat;
        double ny_alt = (alt3 - alt0) / dLat;

        // Build row-major transform for CoreMesh (which applies as x' = A*x for each vertex)
        double m0 = ndx * metersToDoc;
        // Column 0 comes from the ECEF X offset, column 1 from the ECEF Z offset, and column 2
        // from the negated ECEF Y offset. So a local vertex (x, y, z) is placed at the ECEF offset
        // (x, -z, y) from the center.
        double m1 = nux * metersToDoc;
        double m2 = -nnx * metersToDoc; // Source is Y-up: source Z maps to negative ECEF Y
        // The translation column holds the center's model X and Y and its geodetic altitude, all
        // scaled to document units.
        double m3 = origin.X * metersToDoc;
        
        double m4 = ndy * metersToDoc;
        double m5 = nuy * metersToDoc;
        double m6 = -nny * metersToDoc;
        double m7 = origin.Y * metersToDoc;
        
        double m8 = nu_alt * metersToDoc;
        double m9 = ny_alt * metersToDoc;
        double m10 = -nn_alt * metersToDoc;
        double m11 = alt0 * metersToDoc;

        return new double[]
        {
            m0, m1, m2, m3,
            m4, m5, m6, m7,
            m8, m9, m10, m11,
            0, 0, 0, 1
        };
    }

    /// <summary>
    /// Converts ECEF meters on the WGS84 ellipsoid to latitude and longitude in degrees and height
    /// above the ellipsoid in meters. It uses one closed-form step through the parametric latitude
    /// theta, with no iteration.
    /// </summary>
    private static (double lat, double lon, double alt) EcefToGeodetic(double x, double y, double z)
    {
        // Bowring's method
        const double a = 6378137.0; // Semi-major axis
        const double f = 0.0033528106718309896; // Flattening, (a - b) / a
        const double e2 = f * (2 - f);
        const double ep2 = 0.006739496756586903; // Second eccentricity squared
        const double b = 6356752.3142; // Semi-minor axis

        double p = Math.Sqrt(x * x + y * y);
        
        // Longitude is undefined on the polar axis, so 0 is returned and height is measured from
        // the semi-minor axis. The Earth's center itself (z = 0) falls into the -90 branch.
        if (Math.Abs(p) < 1e-10)
        {
            // At pole or center
            return (z > 0 ? 90.0 : -90.0, 0.0, Math.Abs(z) - b);
        }

        double lon = Math.Atan2(y, x);
        // For example, a point on the equator at x = a, y = z = 0 gives p = a, lon = 0, theta = 0,
        // lat = atan2(0, a(1 - e2)) = 0, N = a and alt = 0.
        double theta = Math.Atan2(z * a, p * b);
        
        double lat = Math.Atan2(
            z + ep2 * b * Math.Pow(Math.Sin(theta), 3),
            p - e2 * a * Math.Pow(Math.Cos(theta), 3));

        double N = a / Math.Sqrt(1 - e2 * Math.Sin(lat) * Math.Sin(lat));
        // Height is measured along the ellipsoid normal. p / cos(lat) is the distance from the
        // polar axis along that normal, and N is the part of it inside the ellipsoid.
        double alt = p / Math.Cos(lat) - N;

        return (lat * 180.0 / Math.PI, lon * 180.0 / Math.PI, alt);
    }
}
