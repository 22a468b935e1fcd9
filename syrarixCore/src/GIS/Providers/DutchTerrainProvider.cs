/*
 * Builds one terrain mesh for a square area around a WGS84 point in the Netherlands. The area's
 * corners are converted to RD New (EPSG:28992) metres, and 500 m AHN GeoTIFF tiles are downloaded
 * from a WCS service while zoom-16 Web Mercator elevation tiles are fetched from ESRI at the same
 * time. The AHN tiles are decoded and stitched into one 0.5 m grid clipped to the area, and
 * invalid pixels are replaced with ESRI samples; gaps that remain are then filled, smoothed, and
 * large ones lowered. The grid corners go back through WGS84 to UTM for the mesh simplifier, and
 * their coordinates are stored as mesh metadata. Every RD New conversion shares one lazily built
 * ProjNet transformation.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace syrarix.Core.GIS.Providers
{
    /// <summary>
    /// Provides high-resolution terrain data for the Netherlands using the AHN dataset
    /// via the PDOK WCS endpoint.
    /// </summary>
    public class DutchTerrainProvider : ITerrainProvider
    {
        /// <summary>
        /// Static description of what this provider serves; the box numbers bracket the Dutch
        /// latitude range (50.73 to 53.56) and longitude range (3.20 to 7.27).
        /// </summary>
        public ProviderCoverage Coverage { get; } = new()
        {
            ProviderId = "nl-ahn-terrain",
            DisplayName = "Dutch Terrain (AHN 0.5m)",
            Categories = GisDataCategory.Terrain,
            Priority = 100,
            CountryCodes = new[] { "NL" },
            BoundingBox = new BoundingBoxGeo(50.73, 3.20, 53.56, 7.27)
        };

        /// <summary>
        /// Lazy so the WKT parsing and transformation building run once, on the first conversion,
        /// under Lazy's default thread-safe initialisation. The same instance serves both
        /// RdNewToWgs84 (forward) and Wgs84ToRdNew (through its inverse).
        /// </summary>
        private static readonly Lazy<ICoordinateTransformation> _rdNewToWgs84 = new(() =>
        {
            // RD New (EPSG:28992): Amersfoort / RD New in Netherlands
            // x0=155000, y0=463000, k0=0.9999079
            // Bessel 1841 ellipsoid: a=6377397.155, rf=299.1528128
            // WGS84: a=6378137.0, rf=298.257223563
            var csFactory = new CoordinateSystemFactory();
            var ctFactory = new CoordinateTransformationFactory();

            // The TOWGS84 clause carries a seven-parameter datum shift, so conversions change the
            // datum as well as undoing the oblique stereographic projection.
            string rdWkt = @"PROJCS[""Amersfoort / RD New"",GEOGCS[""Amersfoort"",DATUM[""Amersfoort"",SPHEROID[""Bessel 1841"",6377397.155,299.1528128],TOWGS84[565.2369,50.0087,465.658,-0.406857,0.350733,-1.87035,4.0812]],PRIMEM[""Greenwich"",0],UNIT[""degree"",0.0174532925199433]],PROJECTION[""Oblique_Stereographic""],PARAMETER[""latitude_of_origin"",52.1561605555556],PARAMETER[""central_meridian"",5.38763888888889],PARAMETER[""scale_factor"",0.9999079],PARAMETER[""false_easting"",155000],PARAMETER[""false_northing"",463000],UNIT[""metre"",1]]";

            // Target is geographic WGS84 in degrees; the transform's input and output arrays are
            // ordered (x, y), which for this system means (lon, lat).
            string wgs84Wkt = @"GEOGCS[""WGS 84"",DATUM[""WGS_1984"",SPHEROID[""WGS 84"",6378137,298.257223563]],PRIMEM[""Greenwich"",0],UNIT[""degree"",0.0174532925199433]]";

            var rdCs = csFactory.CreateFromWkt(rdWkt);
            var wgs84Cs = csFactory.CreateFromWkt(wgs84Wkt);
            // Only the RD New to WGS84 direction is built here; the opposite direction is derived
            // by inverting this transform when needed.
            return ctFactory.CreateFromCoordinateSystems(rdCs, wgs84Cs);
        });

        /// <summary>
        /// The WCS 1.0.0 GetCoverage endpoint queried by BuildWcsUrl.
        /// </summary>
        private const string WcsBaseUrl = "https://service.pdok.nl/rws/ahn/wcs/v1_0";
        private const string CoverageName = "dtm_05m";
        /// <summary>
        /// Tile edge length in RD New metres; GenerateTileGrid snaps tiles to multiples of this
        /// value.
        /// </summary>
        private const double TileSizeMeters = 500.0;
        /// <summary>
        /// Ground size of one AHN pixel; every index calculation in the merge divides RD New
        /// distances by this value.
        /// </summary>
        private const double PixelResolution = 0.5;
        /// <summary>
        /// 500 m / 0.5 m = 1000 pixels per tile side; this is requested as WIDTH and HEIGHT and
        /// used to clamp local pixel windows.
        /// </summary>
        private const int TilePixels = 1000;

        // ArcGIS ESRI World Elevation 3D — REST tile endpoint.
        // Returns LERC2-encoded Float32 tiles. Used as fallback for Dutch nodata pixels.
        private const string EsriBaseUrl = "https://elevation3d.arcgis.com/" +
            "arcgis/rest/services/WorldElevation3D/Terrain3D/ImageServer/tile/";
        /// <summary>
        /// At zoom 16 there are 65536 tiles per axis, so one tile spans 360/65536 ≈ 0.0055° of
        /// longitude, roughly 376 m at 52°N.
        /// </summary>
        private const int EsriZoom = 16;

        /// <summary>
        /// Fetches AHN terrain data for the area around <paramref name="lat"/>/<paramref name="lon"/>
        /// using PDOK's WCS endpoint + ESRI fallback for nodata regions.
        /// </summary>
        public async Task<List<CoreMesh>> FetchTerrainAsync(
            double lat, double lon, double radiusMeters,
            CoordinateTransformer? transformer,
            double metersToDoc, string cacheDir,
            Action<string>? logger = null,
            Action<int, int>? onProgress = null,
            CancellationToken ct = default)
        {
            // Compute bounding box in WGS84 then convert corners to RD New
            double latDelta = radiusMeters / 111319.0;
            // Metres are turned into degrees with about 111319 m per degree, shrinking longitude
            // degrees by cos(lat). Example: radius 1000 m at lat 52 gives latDelta ≈ 0.00898° and
            // lonDelta ≈ 0.01459°.
            double lonDelta = radiusMeters / (111319.0 * Math.Cos(lat * Math.PI / 180.0));
            var minLon = lon - lonDelta;
            var maxLon = lon + lonDelta;
            var minLat = lat - latDelta;
            var maxLat = lat + latDelta;

            // Convert WGS84 bbox corners to RD New
            Wgs84ToRdNew(minLon, minLat, out double clipEMin, out double clipNMin);
            // Only the south-west and north-east corners are projected. The swaps below guarantee
            // min < max on each RD New axis before tiling.
            Wgs84ToRdNew(maxLon, maxLat, out double clipEMax, out double clipNMax);
            if (clipEMin > clipEMax) (clipEMin, clipEMax) = (clipEMax, clipEMin);
            if (clipNMin > clipNMax) (clipNMin, clipNMax) = (clipNMax, clipNMin);

            // Generate tile grid covering clip area
            var tiles = GenerateTileGrid(clipEMin, clipNMin, clipEMax, clipNMax);
            // An empty tile list means the clip box has no extent after snapping, so nothing is
            // downloaded.
            if (tiles.Count == 0)
            {
                logger?.Invoke("Dutch terrain: no tiles for this area");
                return [];
            }

            logger?.Invoke($"Dutch terrain: fetching {tiles.Count} AHN tiles + ESRI fallback");

            // One client serves every AHN and ESRI request of this call, with a 60 s timeout per
            // request. It is disposed when the method returns, after all downloads have been
            // awaited.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            client.DefaultRequestHeaders.Add("User-Agent", "syrarix/1.0");

            // totalTileCount and downloadedCount feed onProgress; the counter is only changed
            // through Interlocked because tile lambdas can finish on different threads.
            var totalTileCount = tiles.Count;
            var downloadedCount = 0;

            // Start AHN tile fetch and ESRI fallback download in parallel
            var ahnTask = Task.WhenAll(tiles.Select(async tile =>
            {
                // Cancellation is checked before each tile's request begins.
                ct.ThrowIfCancellationRequested();
                var url = BuildWcsUrl(tile);
                // A failed download yields null or an empty array; such tiles are dropped by the
                // filter after both downloads finish.
                var data = await FetchTileData(client, url, cacheDir, logger);
                var dlNow = Interlocked.Increment(ref downloadedCount);
                // Progress reports (completed, total) counts of AHN tiles only; ESRI tiles are not
                // counted.
                onProgress?.Invoke(dlNow, totalTileCount);
                return (Tile: tile, Data: data);
            }));

            // The ESRI range is computed from the WGS84 box, not the RD New clip box, so it may
            // cover a slightly different area.
            var esriTask = FetchEsriTilesAsync(
                client, minLat, minLon, maxLat, maxLon, cacheDir, ct);

            // Waiting on both tasks together lets the two downloads overlap; an exception or
            // cancellation from either surfaces here.
            await Task.WhenAll(ahnTask, esriTask);

            // Both tasks have already completed, so reading Result does not block.
            var downloaded = ahnTask.Result;
            var esriTiles = esriTask.Result;

            // Keeps only tiles whose data is non-null and non-empty.
            var validTiles = downloaded.Where(d => d.Data is { Length: > 0 }).ToList();
            if (validTiles.Count == 0)
            {
                logger?.Invoke("Dutch terrain: all tile downloads failed");
                return [];
            }

            // Compute the actual overall extent (union of valid tile extents)
            double unionMinE = double.MaxValue, unionMaxE = double.MinValue;
            // The union starts inverted (Max/Min sentinels) so the first overlapping tile sets it
            // directly.
            double unionMinN = double.MaxValue, unionMaxN = double.MinValue;
            // Each tile is intersected with the clip box, and only non-empty intersections widen
            // the union.
            foreach (var (tile, _) in validTiles)
            {
                var eMin = Math.Max(tile.MinEasting, clipEMin);
                var eMax = Math.Min(tile.MaxEasting, clipEMax);
                var nMin = Math.Max(tile.MinNorthing, clipNMin);
                var nMax = Math.Min(tile.MaxNorthing, clipNMax);
                if (eMin < eMax && nMin < nMax)
                {
                    unionMinE = Math.Min(unionMinE, eMin);
                    unionMaxE = Math.Max(unionMaxE, eMax);
                    unionMinN = Math.Min(unionMinN, nMin);
                    unionMaxN = Math.Max(unionMaxN, nMax);
                }
            }

            // No tile overlaps the clip box, so no grid can be formed.
            if (unionMinE >= unionMaxE || unionMinN >= unionMaxN)
                return [];

            // Compute grid dimensions for the union area at 0.5m
            var gridMinE = validTiles[0].Tile.MinEasting;
            // The merged grid's pixel lattice is anchored at the first valid tile's top-left
            // corner. Since tiles sit on a 500 m lattice and 0.5 divides 500, every tile shares
            // this lattice. colStart or rowStart can be negative when another tile lies west or
            // north of the first one; only differences between indices matter.
            var gridMaxN = validTiles[0].Tile.MaxNorthing;
            // Example: unionMinE 120340.2, unionMaxE 121210.7 and gridMinE 120000 give colStart =
            // floor(680.4) = 680, colEnd = ceil(2421.4) = 2422, so gW = 1742.
            int colStart = (int)Math.Floor((unionMinE - gridMinE) / PixelResolution);
            int colEnd = (int)Math.Ceiling((unionMaxE - gridMinE) / PixelResolution);
            // Rows count downward from the anchor's north edge, so the union's max northing gives
            // the first row.
            int rowStart = (int)Math.Floor((gridMaxN - unionMaxN) / PixelResolution);
            int rowEnd = (int)Math.Ceiling((gridMaxN - unionMinN) / PixelResolution);
            int gW = colEnd - colStart;
            int gH = rowEnd - rowStart;

            // At least 2×2 samples are needed to form one grid cell; anything thinner returns no
            // mesh.
            if (gW < 2 || gH < 2)
                return [];

            logger?.Invoke($"Dutch terrain: merging {validTiles.Count} tiles into {gW}x{gH} grid");

            // Build merged grid
            var mergedGrid = new float[gW * gH];
            // NaN marks cells no tile writes to; the ESRI pass and FillNodata both treat NaN as
            // nodata.
            Array.Fill(mergedGrid, float.NaN);

            for (int i = 0; i < validTiles.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Tiles are decoded one at a time here, after all downloads, so only one decoded
                // tile array exists at once.
                var (tile, data) = validTiles[i];

                // Clip intersection in RD New
                var ceMin = Math.Max(tile.MinEasting, clipEMin);
                var ceMax = Math.Min(tile.MaxEasting, clipEMax);
                var cnMin = Math.Max(tile.MinNorthing, clipNMin);
                var cnMax = Math.Min(tile.MaxNorthing, clipNMax);
                if (ceMin >= ceMax || cnMin >= cnMax)
                    continue;

                // Local window in the tile's own pixel indices, rows counted from its north edge.
                // Example: MaxNorthing 463500 and cnMax 463250.3 give localRowStart = floor(249.7
                // / 0.5) = 499.
                int localColStart = (int)Math.Floor((ceMin - tile.MinEasting) / PixelResolution);
                int localColEnd = (int)Math.Ceiling((ceMax - tile.MinEasting) / PixelResolution);
                int localRowStart = (int)Math.Floor((tile.MaxNorthing - cnMax) / PixelResolution);
                int localRowEnd = (int)Math.Ceiling((tile.MaxNorthing - cnMin) / PixelResolution);
                // Clamped to the nominal 0..1000 pixel range requested from the WCS.
                localColStart = Math.Clamp(localColStart, 0, TilePixels);
                localColEnd = Math.Clamp(localColEnd, 0, TilePixels);
                localRowStart = Math.Clamp(localRowStart, 0, TilePixels);
                localRowEnd = Math.Clamp(localRowEnd, 0, TilePixels);

                // Returns null for unsupported or malformed GeoTIFFs, which skips the tile; dWidth
                // and dHeight are the image's real size.
                var tileGrid = DecodeGeoTiffManaged(data, out var dWidth, out var dHeight);
                if (tileGrid == null) continue;

                // A second clamp against the decoded size keeps the row copies inside tileGrid
                // even if the image is not 1000×1000.
                int srcRowStart = Math.Clamp(localRowStart, 0, dHeight);
                int srcRowEnd = Math.Clamp(localRowEnd, 0, dHeight);
                int srcColStart = Math.Clamp(localColStart, 0, dWidth);
                int srcColEnd = Math.Clamp(localColEnd, 0, dWidth);

                int localW = srcColEnd - srcColStart;
                int localH = srcRowEnd - srcRowStart;
                if (localW < 1 || localH < 1) continue;

                // ── Extract the clipped window from the tile (rows top-down) ──
                float[] csv = new float[localW * localH];
                // Rows are packed contiguously, localW samples each, so the window becomes its own
                // row-major array.
                for (int r = 0; r < localH; r++)
                    Array.Copy(tileGrid, (srcRowStart + r) * dWidth + srcColStart, csv, r * localW, localW);

                // The window origin is reset to the clamped start so the placement below matches
                // exactly what was copied.
                localColStart = srcColStart;
                localRowStart = srcRowStart;

                // RD New coordinates of the top-left corner of the window's first pixel.
                double localE = tile.MinEasting + localColStart * PixelResolution;
                double localN = tile.MaxNorthing - localRowStart * PixelResolution;

                // Where this data sits in the merged grid
                int destC = (int)Math.Round((localE - gridMinE) / PixelResolution) - colStart;
                // Rounding absorbs floating error in the division, and subtracting
                // colStart/rowStart turns lattice indices into merged-grid indices. Example:
                // localE 120340 gives 680 - 680 = 0.
                int destR = (int)Math.Round((gridMaxN - localN) / PixelResolution) - rowStart;

                // Clip to merged grid bounds
                int copyW = Math.Min(localW, gW - destC);
                // Trims the copy so a window never runs past the merged grid's right or bottom
                // edge.
                int copyH = Math.Min(localH, gH - destR);

                // Copy rows from local tile window into merged grid
                for (int r = 0; r < copyH; r++)
                {
                    // srcOffset walks the packed window; destOffset is the same row in the merged
                    // grid.
                    int srcOffset = r * localW;
                    int destOffset = (destR + r) * gW + destC;
                    // Rows outside the merged grid, and windows that would start left of it, are
                    // not copied.
                    if (destR + r >= 0 && destR + r < gH && destC >= 0)
                    {
                        var copyLen = Math.Min(copyW, gW - Math.Max(0, destC));
                        if (copyLen > 0)
                        {
                            // Where windows overlap, the tile copied later overwrites earlier
                            // values.
                            Array.Copy(csv, srcOffset, mergedGrid, destOffset, copyLen);
                        }
                    }
                }
            }

            // Grid extent in RD New
            double fromEMin = gridMinE + colStart * PixelResolution;
            // Edges of the merged grid in RD New; pixel positions below are fromEMin + c·0.5 and
            // fromNMax − r·0.5, the top-left corner of each pixel.
            double fromNMax = gridMaxN - rowStart * PixelResolution;
            double fromEMax = gridMinE + colEnd * PixelResolution;
            double fromNMin = gridMaxN - rowEnd * PixelResolution;

            // ── ESRI fallback: fill nodata pixels with ESRI elevation ──
            // Dutch AHN WCS returns -9999 for North Sea areas, river channels,
            // and large reservoir areas. Fill these from ESRI's bathymetry data.
            var nodataFilled = 0;
            // Skipped entirely when no ESRI tile could be downloaded and decoded.
            if (esriTiles.Count > 0)
            {
                for (int r = 0; r < gH; r++)
                {
                    for (int c = 0; c < gW; c++)
                    {
                        int idx = r * gW + c;
                        // Valid AHN elevations must lie strictly between -50 and 400; NaN and
                        // anything outside that range are replaced when ESRI has a value.
                        float ahnElev = mergedGrid[idx];
                        // Only fill pixels that are invalid (nodata or out of range)
                        if (!float.IsNaN(ahnElev) && ahnElev > -50f && ahnElev < 400f) continue;

                        // Convert RD New pixel position to WGS84 and sample ESRI
                        double easting = fromEMin + c * PixelResolution;
                        double northing = fromNMax - r * PixelResolution;
                        // Each invalid pixel is converted separately through the shared ProjNet
                        // transform.
                        RdNewToWgs84(easting, northing, out double wgsLon, out double wgsLat);
                        // NaN means no ESRI tile covers the point or ESRI itself has no value
                        // there; the pixel is then left for FillNodata.
                        float esriElev = SampleEsriElevation(esriTiles, wgsLon, wgsLat);
                        if (!float.IsNaN(esriElev))
                        {
                            mergedGrid[idx] = esriElev;
                            nodataFilled++;
                        }
                    }
                }
                logger?.Invoke($"Dutch terrain: filled {nodataFilled} nodata pixels from ESRI");
            }

            // ── Fill remaining nodata by neighbor-fill + smooth ──
            FillNodata(mergedGrid, gW, gH, smoothIterations: 2, logger);

            // All four corners are converted separately because RD New axes are not parallel to
            // meridians and parallels, so the corners do not form a lat/lon rectangle.
            RdNewToWgs84(fromEMin, fromNMax, out double nwLon, out double nwLat);
            RdNewToWgs84(fromEMax, fromNMax, out double neLon, out double neLat);
            RdNewToWgs84(fromEMin, fromNMin, out double swLon, out double swLat);
            RdNewToWgs84(fromEMax, fromNMin, out double seLon, out double seLat);

            // Corners are converted to UTM through the shared CoordinateTransformer helper,
            // passing the optional transformer along.
            var nwUtm = CoordinateTransformer.GeographicToUtm(nwLon, nwLat, transformer);
            var neUtm = CoordinateTransformer.GeographicToUtm(neLon, neLat, transformer);
            var swUtm = CoordinateTransformer.GeographicToUtm(swLon, swLat, transformer);
            var seUtm = CoordinateTransformer.GeographicToUtm(seLon, seLat, transformer);

            // Corner X,Y pairs are packed in NW, NE, SW, SE order.
            var corners = new double[] { nwUtm.X, nwUtm.Y, neUtm.X, neUtm.Y, swUtm.X, swUtm.Y, seUtm.X, seUtm.Y };

            var terrainMaxError = TerrainSimplifySettings.MaxError;
            // A non-positive configured tolerance falls back to 0.05.
            if (terrainMaxError <= 0) terrainMaxError = 0.05f;
            var mesh = CoreMesh.SimplifyTerrainGrid(mergedGrid, gW, gH, corners, metersToDoc, terrainMaxError, true);

            // A null mesh from the simplifier results in an empty list.
            if (mesh == null)
                return [];

            // Metadata for sun rose ground projections
            var inv = CultureInfo.InvariantCulture;
            // Invariant culture keeps '.' as the decimal separator whatever the machine's locale
            // is.
            mesh.Metadata["TerrainNwLon"] = nwLon.ToString(inv);
            mesh.Metadata["TerrainNwLat"] = nwLat.ToString(inv);
            mesh.Metadata["TerrainNeLon"] = neLon.ToString(inv);
            mesh.Metadata["TerrainNeLat"] = neLat.ToString(inv);
            mesh.Metadata["TerrainSwLon"] = swLon.ToString(inv);
            mesh.Metadata["TerrainSwLat"] = swLat.ToString(inv);
            mesh.Metadata["TerrainSeLon"] = seLon.ToString(inv);
            mesh.Metadata["TerrainSeLat"] = seLat.ToString(inv);
            // Grid dimensions are stored with the corners, so a reader can map mesh positions back
            // to sample indices.
            mesh.Metadata["GridWidth"] = gW.ToString(inv);
            mesh.Metadata["GridHeight"] = gH.ToString(inv);

            // The result list holds exactly one mesh for the whole area.
            return [mesh];
        }

        // ─── ESRI fallback for Dutch nodata pixels ──────────────────────

        private class EsriElevTile
        {
            /// <summary>
            /// Row-major decoded samples, Width by Height, first row at the tile's north edge.
            /// </summary>
            public float[] Elevations = null!;
            public int Width, Height;
            /// <summary>
            /// Tile edges in WGS84 degrees from EsriTileBounds, used to map a lon/lat onto a pixel.
            /// </summary>
            public double South, West, North, East;
        }

        /// <summary>
        /// Every zoom-16 tile touching the box is downloaded and decoded on thread-pool tasks. Only
        /// successes are returned, keyed by tile (x, y); a failed download, empty decode or decode
        /// exception leaves that key out, and SampleEsriElevation reads a missing key as no data.
        /// </summary>
        private static async Task<Dictionary<(int x, int y), EsriElevTile>> FetchEsriTilesAsync(
            HttpClient client,
            double minLat, double minLon, double maxLat, double maxLon,
            string cacheDir, CancellationToken ct)
        {
            var result = new Dictionary<(int x, int y), EsriElevTile>();

            // Compute tile range covering bbox at zoom 16
            var (txMin, tyMin) = EsriWorldToTile(minLon, maxLat, EsriZoom);
            // The north-west corner gives the smallest x and y (y grows southward) and the
            // south-east corner the largest; the min/max below also guard the order. A ±1000 m box
            // at 52°N spans about 6 to 7 tiles per side.
            var (txMax, tyMax) = EsriWorldToTile(maxLon, minLat, EsriZoom);

            int xMin = Math.Min(txMin, txMax);
            int xMax = Math.Max(txMin, txMax);
            int yMin = Math.Min(tyMin, tyMax);
            int yMax = Math.Max(tyMin, tyMax);

            var tasks = new List<Task<((int, int), EsriElevTile?)>>();
            for (int x = xMin; x <= xMax; x++)
            {
                for (int y = yMin; y <= yMax; y++)
                {
                    // The for-loop variables are single variables shared by all iterations, so
                    // each lambda needs its own copies.
                    int cx = x, cy = y;
                    tasks.Add(Task.Run(async () =>
                    {
                        ct.ThrowIfCancellationRequested();
                        // Cache files are named by zoom and tile indices, so a tile already on
                        // disk is reused by any later call.
                        var path = Path.Combine(cacheDir, $"esri_{EsriZoom}_{cx}_{cy}.lerc");
                        // The service's path order is zoom/row/column, so y comes before x.
                        var url = $"{EsriBaseUrl}{EsriZoom}/{cy}/{cx}";

                        var data = await TileDownloadHelper.FetchWithCacheAsync(
                            client, url, path, logger: null, label: "Dutch ESRI fallback", ct: ct);
                        // A null from the download helper is treated as a missing tile.
                        if (data == null) return ((cx, cy), (EsriElevTile?)null);

                        try
                        {
                            // LERC decoding runs inside the Task.Run lambda, so the CPU work stays
                            // off the caller's thread.
                            var header = LercDecoder.Decode(data);
                            // A header without decoded pixels is treated as a missing tile.
                            if (header?.Pixels?.ResultPixels == null)
                                return ((cx, cy), (EsriElevTile?)null);

                            EsriTileBounds(cx, cy, EsriZoom,
                                out var s, out var w, out var n, out var e);

                            return ((cx, cy), (EsriElevTile?)new EsriElevTile
                            {
                                Elevations = header.Pixels.ResultPixels,
                                Width = header.Width,
                                Height = header.Height,
                                South = s,
                                West = w,
                                North = n,
                                East = e,
                            });
                        }
                        catch
                        {
                            // Any decode or bounds exception drops just this tile, so the others
                            // stay usable.
                            return ((cx, cy), (EsriElevTile?)null);
                        }
                    }));
                }
            }

            // An exception from a cancellation check inside a task surfaces here and stops the
            // whole fetch.
            var results = await Task.WhenAll(tasks);
            foreach (var ((x, y), elevTile) in results)
            {
                // Only successful tiles are stored, so a missing key always means no usable data.
                if (elevTile != null) result[(x, y)] = elevTile;
            }
            return result;
        }

        /// <summary>
        /// Sample ESRI elevation at the given WGS84 lon/lat position.
        /// </summary>
        private static float SampleEsriElevation(
            Dictionary<(int x, int y), EsriElevTile> tiles, double lon, double lat)
        {
            // Uses the same tile math as FetchEsriTilesAsync, so the lookup key matches the stored
            // tile.
            var (tx, ty) = EsriWorldToTile(lon, lat, EsriZoom);
            // A point outside every fetched tile yields NaN, which the caller leaves unfilled.
            if (!tiles.TryGetValue((tx, ty), out var tileData))
                return float.NaN;

            // Position within the tile as fractions 0..1, measured from the west and north edges,
            // linear in both longitude and latitude.
            double uNorm = (lon - tileData.West) / (tileData.East - tileData.West);
            double vNorm = (tileData.North - lat) / (tileData.North - tileData.South);
            // Nearest-pixel lookup without interpolation; the clamp keeps points on the east or
            // south edge inside the array. Example: uNorm 0.5 on a tile W pixels wide gives px =
            // floor(W/2).
            int px = Math.Clamp((int)(uNorm * tileData.Width), 0, tileData.Width - 1);
            int py = Math.Clamp((int)(vNorm * tileData.Height), 0, tileData.Height - 1);
            var elev = tileData.Elevations[py * tileData.Width + px];
            // Filter ESRI's own nodata values
            if (elev < -1000f || float.IsNaN(elev))
                return float.NaN;
            // Elevations of -1000 or above are returned as they are.
            return elev;
        }

        // ─── ESRI tile math ───────────────────────────────────────────────

        // Web Mercator tile conversion (lon/lat → tile x/y)
        private static (int x, int y) EsriWorldToTile(double lon, double lat, int zoom)
        {
            // 2^zoom tiles per axis, 65536 at zoom 16.
            int n = 1 << zoom;
            // Example: lon 5.0 gives (185 / 360) · 65536 ≈ 33678.2, so x = 33678.
            int x = (int)Math.Floor((lon + 180.0) / 360.0 * n);
            double latRad = lat * Math.PI / 180.0;
            // Standard Web Mercator row: y is 0 at the northern limit and grows southward.
            int y = (int)Math.Floor((1.0 - Math.Log(Math.Tan(latRad) +
                1.0 / Math.Cos(latRad)) / Math.PI) / 2.0 * n);
            // The clamp keeps points at or beyond the map edges on a valid tile index.
            return (Math.Clamp(x, 0, n - 1), Math.Clamp(y, 0, n - 1));
        }

        // Tile bounds in WGS84 degrees
        private static void EsriTileBounds(int x, int y, int zoom,
            out double south, out double west, out double north, out double east)
        {
            // Inverse of EsriWorldToTile: the west and north edges come from index x and y, the
            // east and south edges from x+1 and y+1.
            int n = 1 << zoom;
            west = ((double)x / n) * 360.0 - 180.0;
            east = ((double)(x + 1) / n) * 360.0 - 180.0;
            // The inverse Mercator gives latitude as atan(sinh(π·(1 − 2y/n))) in degrees.
            north = Math.Atan(Math.Sinh(Math.PI * (1.0 - 2.0 * y / n))) * 180.0 / Math.PI;
            south = Math.Atan(Math.Sinh(Math.PI * (1.0 - 2.0 * (y + 1) / n))) * 180.0 / Math.PI;
        }

        // ─── Internal helpers ───────────────────────────────────────────

        /// <summary>
        /// Level order fill NoData pixels from the outside in (robust, no scan-order bias).
        /// Uses BFS from valid pixels to synchronize propagation.
        /// </summary>
        private static void FillNodata(float[] grid, int width, int height, int smoothIterations,
            Action<string>? logger)
        {
            int total = grid.Length;
            var isNoData = new bool[total];
            int noDataCount = 0;

            // Normalises the input: every NaN or value outside -50..400 becomes NaN and is
            // flagged, so later steps only test isNoData.
            for (int i = 0; i < total; i++)
            {
                float v = grid[i];
                if (float.IsNaN(v) || v < -50f || v > 400f)
                {
                    isNoData[i] = true;
                    grid[i] = float.NaN;
                    noDataCount++;
                }
            }

            // Nothing invalid, so the grid is returned unchanged.
            if (noDataCount == 0) return;
            // With no valid pixel to spread from, the whole grid becomes a flat 0.
            if (noDataCount == total) { Array.Fill(grid, 0f); return; }

            logger?.Invoke($"Dutch terrain: filling {noDataCount} nodata pixels " +
                $"({100.0 * noDataCount / total:F1}%)");

            // Eight neighbour offsets, clockwise from north; diagonal neighbours weigh 1/√2 ≈
            // 0.7071 against 1 for edge neighbours.
            var dx = new[] { 0, 1, 1, 1, 0, -1, -1, -1 };
            var dy = new[] { -1, -1, 0, 1, 1, 1, 0, -1 };
            var weights = new[] { 1.0f, 0.7071068f, 1f, 0.7071068f, 1f, 0.7071068f, 1f, 0.7071068f };

            // Track ID channel pixels (contiguous nodata regions >= 50px) before they're filled.
            // We use this to detect and dip them below the filled area (channel detection).
            var isIdChannel = new bool[total];
            // Snapshot of the nodata mask before filling clears isNoData; region detection and
            // smoothing later use this copy.
            Array.Copy(isNoData, isIdChannel, total);
            int filledCount = 0;

            // --- BFS level-order fill from valid pixels ---
            var inWavefront = new bool[total];
            // Current ring of pixels to fill; inWavefront makes sure no pixel is queued twice.
            var wavefrontA = new List<int>();

            // Seed: nodata pixels adjacent to valid pixels
            for (int r = 0; r < height; r++)
            {
                for (int c = 0; c < width; c++)
                {
                    int idx = r * width + c;
                    if (!isNoData[idx]) continue;
                    for (int d = 0; d < 8; d++)
                    {
                        int nc = c + dx[d], nr = r + dy[d];
                        if (nc >= 0 && nc < width && nr >= 0 && nr < height)
                        {
                            if (!isNoData[nr * width + nc])
                            {
                                // Break after the first valid neighbour so each seed is added
                                // once.
                                wavefrontA.Add(idx);
                                inWavefront[idx] = true;
                                break;
                            }
                        }
                    }
                }
            }

            // Caps the number of rings; with 8-neighbour steps, max(width, height) rings span the
            // whole grid.
            int maxLevels = Math.Max(width, height);
            for (int level = 0; level < maxLevels && wavefrontA.Count > 0; level++)
            {
                // The next ring is collected separately, so pixels queued now are filled on the
                // next level, not in this pass.
                var wavefrontB = new List<int>();
                foreach (int idx in wavefrontA)
                {
                    // Row and column are recovered from the flat index.
                    int r = idx / width, c = idx % width;
                    float wSum = 0f, vSum = 0f;
                    for (int d = 0; d < 8; d++)
                    {
                        int nc = c + dx[d], nr = r + dy[d];
                        if (nc < 0 || nc >= width || nr < 0 || nr >= height) continue;
                        int nIdx = nr * width + nc;
                        if (!isNoData[nIdx])
                        {
                            float w = weights[d];
                            wSum += w;
                            vSum += w * grid[nIdx];
                        }
                    }
                    // Every queued pixel touches a valid or already-filled pixel, so the weight
                    // sum is positive here.
                    if (wSum > 0f)
                    {
                        // Weighted mean of valid neighbours. Example: edge neighbours 2 and 4 plus
                        // one diagonal 10 give (2 + 4 + 7.071) / 2.7071 ≈ 4.83.
                        grid[idx] = vSum / wSum;
                        // Marking the pixel valid at once lets later pixels in this ring and the
                        // next one use its new value.
                        isNoData[idx] = false;
                        filledCount++;
                        // Push unfilled neighbors to wavefront B
                        for (int d = 0; d < 8; d++)
                        {
                            int nc = c + dx[d], nr = r + dy[d];
                            if (nc >= 0 && nc < width && nr >= 0 && nr < height)
                            {
                                int nIdx = nr * width + nc;
                                if (isNoData[nIdx] && !inWavefront[nIdx])
                                {
                                    wavefrontB.Add(nIdx);
                                    inWavefront[nIdx] = true;
                                }
                            }
                        }
                    }
                }
                wavefrontA = wavefrontB;
            }

            // ── Safety fallback: any remaining unfilled pixels ──
            if (filledCount < noDataCount)
            {
                // Leftover pixels get the first valid value in scan order; one exists because not
                // every pixel was nodata.
                float fallback = 0f;
                for (int i = 0; i < total; i++)
                {
                    if (!isNoData[i]) { fallback = grid[i]; break; }
                }
                for (int i = 0; i < total; i++)
                    if (isNoData[i]) grid[i] = fallback;
            }

            // Identify channel regions from the original nodata pixels.
            int idChannelRegions = 0;
            {
                // Finds 8-connected regions of the original nodata mask by breadth-first search;
                // visitedId makes sure each pixel joins one region only.
                var visitedId = new bool[total];
                for (int idx = 0; idx < total; idx++)
                {
                    if (!isIdChannel[idx] || visitedId[idx]) continue;
                    var region = new List<int>();
                    var queue = new Queue<int>();
                    queue.Enqueue(idx);
                    // Marking on enqueue rather than dequeue keeps a pixel from entering the queue
                    // twice.
                    visitedId[idx] = true;
                    while (queue.Count > 0)
                    {
                        int cur = queue.Dequeue();
                        region.Add(cur);
                        int r = cur / width, c = cur % width;
                        for (int d = 0; d < 8; d++)
                        {
                            int nc = c + dx[d], nr = r + dy[d];
                            if (nc < 0 || nc >= width || nr < 0 || nr >= height) continue;
                            int nIdx = nr * width + nc;
                            if (isIdChannel[nIdx] && !visitedId[nIdx])
                            {
                                visitedId[nIdx] = true;
                                queue.Enqueue(nIdx);
                            }
                        }
                    }

                    // Dip channel pixels below the filled terrain around them
                    const int minChannelSize = 50;
                    // Regions of at least 50 pixels are lowered by 1.5 elevation units below their
                    // filled values.
                    const float dipAmount = 1.5f;
                    // Smaller regions keep their filled values and stay flagged, so only they are
                    // smoothed below.
                    if (region.Count >= minChannelSize)
                    {
                        foreach (int chIdx in region)
                        {
                            grid[chIdx] -= dipAmount;
                            // Clearing the flag keeps dipped pixels out of smoothing, so the dip
                            // is not averaged away.
                            isIdChannel[chIdx] = false; // exclude from smoothing
                        }
                        // Counts pixels, not regions, despite being logged as channels.
                        idChannelRegions += region.Count;
                    }
                }
            }

            // --- Smoothing pass (protects dipped channel pixels) ---
            for (int iter = 0; iter < smoothIterations; iter++)
            {
                // Each pass reads from a snapshot, so values smoothed earlier in the same pass do
                // not feed into their neighbours.
                var smoothed = new float[total];
                Array.Copy(grid, smoothed, total);
                for (int i = 0; i < total; i++)
                {
                    // Only original nodata pixels from small regions are smoothed; measured and
                    // dipped pixels are left as they are but still act as neighbours.
                    if (!isIdChannel[i]) continue;
                    int r = i / width, c = i % width;
                    float wSum = 1f;
                    float vSum = smoothed[i];
                    for (int d = 0; d < 8; d++)
                    {
                        int nc = c + dx[d], nr = r + dy[d];
                        if (nc >= 0 && nc < width && nr >= 0 && nr < height)
                        {
                            wSum += weights[d];
                            vSum += weights[d] * smoothed[nr * width + nc];
                        }
                    }
                    // Centre weight 1 plus neighbour weights. Example: centre 3 with all
                    // neighbours 5 gives (3 + 20 + 14.142) / 7.828 ≈ 4.74.
                    grid[i] = vSum / wSum;
                }
            }

            if (logger != null)
            {
                // Reports how many pixels the wavefront filled and how many were lowered as
                // channels.
                logger.Invoke($"Dutch terrain: filled {filledCount}/{noDataCount} nodata, " +
                    $"{idChannelRegions} as water channels");
            }
        }

        /// <summary>
        /// Snaps the clip box outward to the 500 m lattice and lists every tile inside it. Example:
        /// eMin 120340.2 and eMax 121210.7 give 120000 to 121500, so 3 columns of tiles.
        /// </summary>
        private static List<AhnTile> GenerateTileGrid(double eMin, double nMin, double eMax, double nMax)
        {
            double alignedEMin = Math.Floor(eMin / TileSizeMeters) * TileSizeMeters;
            double alignedNMin = Math.Floor(nMin / TileSizeMeters) * TileSizeMeters;

            // Exclusive bounds: bbox edge exactly on a tile line should NOT trigger
            // an unnecessary extra tile download.
            double alignedEMax = Math.Ceiling(eMax / TileSizeMeters) * TileSizeMeters;
            double alignedNMax = Math.Ceiling(nMax / TileSizeMeters) * TileSizeMeters;

            var tiles = new List<AhnTile>();
            // Stepping by 500 is exact in double arithmetic, so the loop bounds compare cleanly.
            for (double easting = alignedEMin; easting < alignedEMax; easting += TileSizeMeters)
            {
                for (double northing = alignedNMin; northing < alignedNMax; northing += TileSizeMeters)
                {
                    tiles.Add(new AhnTile
                    {
                        MinEasting = easting,
                        MinNorthing = northing,
                        MaxEasting = easting + TileSizeMeters,
                        MaxNorthing = northing + TileSizeMeters
                    });
                }
            }
            return tiles;
        }

        /// <summary>
        /// Requests one tile as a GeoTIFF at 1000×1000 pixels, giving 0.5 m pixels over the 500 m
        /// box; coordinates use one decimal and invariant culture.
        /// </summary>
        private static string BuildWcsUrl(AhnTile tile)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "{0}?SERVICE=WCS&VERSION=1.0.0&REQUEST=GetCoverage" +
                "&COVERAGE={1}&CRS=EPSG:28992" +
                "&BBOX={2:F1},{3:F1},{4:F1},{5:F1}" +
                "&WIDTH={6}&HEIGHT={7}&FORMAT=GEOTIFF",
                WcsBaseUrl, CoverageName,
                tile.MinEasting, tile.MinNorthing, tile.MaxEasting, tile.MaxNorthing,
                TilePixels, TilePixels);
        }

        private static async Task<byte[]?> FetchTileData(HttpClient client, string url, string cacheDir, Action<string>? logger)
        {
            // An MD5 of the URL is used only as a stable cache file name, so the same tile box
            // always maps to the same file.
            var cacheHash = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant();
            var cachePath = Path.Combine(cacheDir, $"dutch_ahn_{cacheHash}.tif");

            // The XML check passed as validateResponse rejects WCS error replies before they are
            // cached as tiles.
            return await TileDownloadHelper.FetchWithCacheAsync(
                client, url, cachePath, logger, validateResponse: WcsXmlErrorCheck, label: "Dutch terrain");
        }

        /// <summary>
        /// Check if a WCS response is valid (not an XML error page).
        /// </summary>
        private static async Task<bool> WcsXmlErrorCheck(HttpResponseMessage response)
        {
            // Here ct is the response's media type, not a cancellation token; a missing header
            // gives an empty string, which is accepted.
            var ct = response.Content.Headers.ContentType?.MediaType ?? "";
            // Any media type containing "xml" is taken as an error document, because a real tile
            // is binary GeoTIFF.
            if (ct.Contains("xml", StringComparison.OrdinalIgnoreCase))
            {
                // WCS error XML response — treat as invalid
                return false;
            }
            return true;
        }

        // ─── Coordinate conversion (Bessel 1841 official TOWGS84) ──────

        private static void RdNewToWgs84(double easting, double northing, out double lon, out double lat)
        {
            // Input is (easting, northing) and output is (lon, lat), matching the WKT axis order.
            double[] res = _rdNewToWgs84.Value.MathTransform.Transform(new[] { easting, northing });
            lon = res[0];
            lat = res[1];
        }

        private static void Wgs84ToRdNew(double lon, double lat, out double easting, out double northing)
        {
            // Builds the inverse of the shared transform on each call and feeds it (lon, lat).
            double[] res = _rdNewToWgs84.Value.MathTransform.Inverse().Transform(new[] { lon, lat });
            easting = res[0];
            northing = res[1];
        }

        // ─── Raw GeoTIFF decoder ───────────────────────────────────────

        private static float[]? DecodeGeoTiffManaged(byte[] tiff, out int width, out int height)
        {
            // The outputs stay 0 on every early null return.
            width = height = 0;
            if (tiff == null || tiff.Length < 8) return null;

            // TIFF byte order: "II" (0x49) is little-endian; anything else is read as big-endian.
            bool le = tiff[0] == 0x49;
            // The first IFD's offset is stored at byte 4 of the header.
            int ifdOff = le
                ? BinaryPrimitives.ReadInt32LittleEndian(tiff.AsSpan(4))
                : BinaryPrimitives.ReadInt32BigEndian(tiff.AsSpan(4));
            // The IFD begins with a 2-byte entry count.
            int entries = ReadU16(tiff, ifdOff, le);

            // Defaults when a tag is absent: no compression, no predictor, and 32-bit IEEE float
            // samples.
            int w = 0, h = 0, rowsPerStrip = 0, compression = 1, predictor = 1;
            int bitsPerSample = 32, sampleFormat = 3;
            long[] stripOffsets = null!, stripByteCounts = null!;

            for (int i = 0; i < entries; i++)
            {
                // Each IFD entry is 12 bytes: tag (2), type (2), count (4), then a value or an
                // offset (4).
                int entryOff = ifdOff + 2 + i * 12;
                int tag = ReadU16(tiff, entryOff, le);
                int type = ReadU16(tiff, entryOff + 2, le);
                int count = ReadI32(tiff, entryOff + 4, le);
                int valOff = entryOff + 8;

                // Standard TIFF tags: 256 width, 257 height, 258 bits per sample, 259 compression,
                // 278 rows per strip, 317 predictor, 339 sample format, 273 strip offsets, 279
                // strip byte counts.
                switch (tag)
                {
                    case 256: w = ReadTagScalar(tiff, valOff, type, le); break;
                    case 257: h = ReadTagScalar(tiff, valOff, type, le); break;
                    case 258: bitsPerSample = ReadTagScalar(tiff, valOff, type, le); break;
                    case 259: compression = ReadTagScalar(tiff, valOff, type, le); break;
                    case 278: rowsPerStrip = ReadTagScalar(tiff, valOff, type, le); break;
                    case 317: predictor = ReadTagScalar(tiff, valOff, type, le); break;
                    case 339: sampleFormat = ReadTagScalar(tiff, valOff, type, le); break;
                    case 273: stripOffsets = ReadTagArray(tiff, valOff, type, count, le); break;
                    case 279: stripByteCounts = ReadTagArray(tiff, valOff, type, count, le); break;
                }
            }

            // Without size or strip tables the image cannot be read.
            if (w == 0 || h == 0 || stripOffsets == null || stripByteCounts == null) return null;
            // Only 32-bit floating-point samples are decoded.
            if (bitsPerSample != 32 || sampleFormat != 3) return null;
            // Without RowsPerStrip, TIFF treats the whole image as one strip.
            if (rowsPerStrip <= 0) rowsPerStrip = h;

            width = w; height = h;
            var grid = new float[w * h];
            // filled counts samples written so far; each strip continues where the last one
            // stopped.
            int filled = 0;

            for (int s = 0; s < stripOffsets.Length; s++)
            {
                long off = stripOffsets[s], byteCount = stripByteCounts[s];
                // Strips pointing outside the buffer are skipped.
                if (off < 0 || off + byteCount > tiff.Length) continue;

                byte[] stripData;
                // 8 and 32946 are both Deflate codes in TIFF; the data is zlib-wrapped, so
                // ZLibStream decodes it.
                if (compression == 8 || compression == 32946)
                {
                    using var ms = new MemoryStream(tiff, (int)off, (int)byteCount);
                    using var z = new ZLibStream(ms, CompressionMode.Decompress);
                    using var o = new MemoryStream();
                    z.CopyTo(o);
                    stripData = o.ToArray();
                }
                else if (compression == 1)
                {
                    // Uncompressed strips are copied out, so the predictor step can change them
                    // without touching the source buffer.
                    stripData = new byte[byteCount];
                    Array.Copy(tiff, off, stripData, 0, (int)byteCount);
                }
                else
                {
                    // Any other compression makes the whole image unreadable.
                    return null;
                }

                // The last strip may hold fewer rows. Example: h 1000 with 16 rows per strip gives
                // 62 full strips (992 rows) and a final strip of 8.
                int stripRows = Math.Min(rowsPerStrip, h - filled / w);
                int rowStride = w * 4;

                // TIFF floating-point predictor: bytes are difference-coded across each row, and
                // each row stores the floats as byte planes, most significant plane first.
                if (predictor == 3)
                {
                    for (int r = 0; r < stripRows; r++)
                    {
                        int rowOff = r * rowStride;
                        // Running byte sum, wrapping at 256, undoes the horizontal differencing
                        // over the whole row.
                        for (int c = 1; c < rowStride; c++)
                            stripData[rowOff + c] = (byte)(stripData[rowOff + c] + stripData[rowOff + c - 1]);
                        // The row is copied first because the reordering reads bytes from across
                        // the row while overwriting it.
                        byte[] div = new byte[rowStride];
                        Array.Copy(stripData, rowOff, div, 0, rowStride);
                        for (int c = 0; c < w; c++)
                        {
                            // Plane 0 (most significant) goes to byte 3, so each float ends up in
                            // little-endian order for the read below.
                            stripData[rowOff + c * 4] = div[3 * w + c];
                            stripData[rowOff + c * 4 + 1] = div[2 * w + c];
                            stripData[rowOff + c * 4 + 2] = div[w + c];
                            stripData[rowOff + c * 4 + 3] = div[c];
                        }
                    }
                }

                int stripSamples = stripRows * w;
                int destRemain = w * h - filled;
                // Never writes past w·h, even if the strips hold more samples.
                int samplesToCopy = Math.Min(stripSamples, destRemain);
                for (int i = 0; i < samplesToCopy; i++)
                    grid[filled + i] = BinaryPrimitives.ReadSingleLittleEndian(stripData.AsSpan(i * 4));
                filled += samplesToCopy;
            }
            return grid;
        }

        private static int ReadU16(byte[] b, int off, bool le) =>
            le ? BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(off)) : BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(off));

        private static int ReadI32(byte[] b, int off, bool le) =>
            le ? BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(off)) : BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(off));

        /// <summary>
        /// Type 3 (SHORT) is read as 16 bits; any other type is read as a 32-bit integer.
        /// </summary>
        private static int ReadTagScalar(byte[] b, int valOff, int type, bool le) =>
            type == 3 ? ReadU16(b, valOff, le) : ReadI32(b, valOff, le);

        private static long[] ReadTagArray(byte[] b, int valOff, int type, int count, bool le)
        {
            // If count · size fits in the 4-byte field, values sit inside the entry; otherwise the
            // field holds an offset. Example: 63 LONG offsets need 252 bytes, so they are read
            // from that offset.
            int entrySize = type == 3 ? 2 : 4;
            int dataOff = count * entrySize <= 4 ? valOff : ReadI32(b, valOff, le);
            var arr = new long[count];
            for (int i = 0; i < count; i++)
                arr[i] = type == 3 ? (long)ReadU16(b, dataOff + i * 2, le) : (uint)ReadI32(b, dataOff + i * 4, le);
            return arr;
        }

        /// <summary>
        /// One tile rectangle in RD New metres; GenerateTileGrid puts its edges on the 500 m
        /// lattice.
        /// </summary>
        private class AhnTile
        {
            public double MinEasting { get; set; }
            public double MinNorthing { get; set; }
            public double MaxEasting { get; set; }
            public double MaxNorthing { get; set; }
        }
    }
}
