/*
 * Fetches a terrain mesh for a circle around a WGS84 point, built from 0.25 m elevation GeoTIFFs
 * that are served in 2×2 km ZIP archives. FetchTerrainAsync turns the radius into a UTM zone 32N
 * rectangle and lists the 1 km sub-tiles that cover it. DownloadSubTiles then fetches each needed
 * ZIP once and extracts the GeoTIFFs, caching both under cacheDir. Each GeoTIFF is decoded by the
 * built-in reader (DecodeGeoTiffManaged with its LZW, Deflate and float-predictor helpers),
 * cropped to the rectangle and copied into one merged height grid. SimplifyFullResolutionTiles
 * cuts that grid into overlapping blocks, simplifies each, rewrites their UVs against the whole
 * grid, joins them into one mesh and records its corners as metadata; the only shared state is the
 * lazily built UTM 32N to WGS84 transformation.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using syrarix.Core.Geometry;
using syrarix.Core.Geolocation;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace syrarix.Core.GIS.Providers
{
    /// <summary>
    /// Terrain provider for Baden-Württemberg using DGM 0.25m from LGL-BW OpenData.
    /// Downloads 2×2 km ZIP tiles, extracts 1 km×1 km GeoTIFF sub-tiles, merges them, and constructs a mesh.
    /// </summary>
    public class BadenWuerttembergTerrainProvider : ITerrainProvider
    {
        /// <summary>
        /// Static description of this provider: its id, display name, data category, selection
        /// priority, country and geographic extent.
        /// </summary>
        public ProviderCoverage Coverage { get; } = new ProviderCoverage
        {
            ProviderId = "de-bw-lgl-terrain",
            DisplayName = "Baden-Württemberg Terrain (DGM 0.25m)",
            Categories = GisDataCategory.Terrain,
            Priority = 200,
            CountryCodes = new[] { "DE" },
            BoundingBox = new BoundingBoxGeo(47.53, 7.44, 49.80, 10.54),
        };

        // DGM 0.25m is served as 2×2 km catalog ZIP tiles. Each ZIP contains four
        // 1 km×1 km GeoTIFF sub-tiles named dgm025_32_{subE}_{subN}_1_bw_{date}.tif.
        private const string DownloadBaseUrl = "https://opengeodata.lgl-bw.de/data/dgm025/";
        /// <summary>
        /// Sub-tile spacing in metres. Dividing an easting or northing by it and flooring gives the
        /// kilometre index used in tile and file names.
        /// </summary>
        private const double SubTileSizeMeters = 1000.0;
        /// <summary>
        /// Metres per height sample. Every conversion below between projected metres and pixel rows
        /// or columns multiplies or divides by this value.
        /// </summary>
        private const double PixelResolution = 0.25; // 0.25m = quarter meter
        private const int SubTilePixels = 4000; // 1000m / 0.25m = 4000

        /// <summary>
        /// Built once on first use and shared by both transform helpers; Lazy's default mode gives
        /// concurrent first callers a single instance. The ETRS89 datum has a zero TOWGS84 shift,
        /// so the transform treats it as identical to WGS84 and only undoes the projection.
        /// </summary>
        private static readonly Lazy<ICoordinateTransformation> _utm32nToWgs84 = new(() =>
        {
            var factory = new CoordinateSystemFactory();
            var transformFactory = new CoordinateTransformationFactory();

            const string utm32nWkt = "PROJCS[\"ETRS89 / UTM zone 32N\",GEOGCS[\"ETRS89\",DATUM[\"European_Terrestrial_Reference_System_1989\",SPHEROID[\"GRS 1980\",6378137,298.257222101],TOWGS84[0,0,0,0,0,0,0]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]],PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"latitude_of_origin\",0],PARAMETER[\"central_meridian\",9],PARAMETER[\"scale_factor\",0.9996],PARAMETER[\"false_easting\",500000],PARAMETER[\"false_northing\",0],UNIT[\"metre\",1]]";
            const string wgs84Wkt = "GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]]";

            var utmCs = factory.CreateFromWkt(utm32nWkt);
            var wgs84Cs = factory.CreateFromWkt(wgs84Wkt);
            return transformFactory.CreateFromCoordinateSystems(utmCs, wgs84Cs);
        });

        /// <summary>
        /// Returns an empty list when no sub-tile is needed, every download fails, the clipped area
        /// is empty or the merged grid has fewer than 2×2 samples. Otherwise it returns what
        /// SimplifyFullResolutionTiles yields, which holds at most one mesh.
        /// </summary>
        public async Task<List<CoreMesh>> FetchTerrainAsync(
            double lat, double lon, double radiusMeters,
            CoordinateTransformer transformer, double metersToDoc,
            string cacheDir, Action<string> logger = null,
            Action<int, int> onProgress = null, CancellationToken ct = default)
        {
            // 1. Compute WGS84 bbox
            double rLat = radiusMeters / 111319.0;
            // Along a parallel, degrees per metre grow with latitude, so the longitude half-width
            // is divided by cos(lat). Example: radiusMeters 500 at lat 48.7 gives rLat ≈ 0.00449°
            // and rLon ≈ 500 / (111319 × 0.660) ≈ 0.00681°.
            double rLon = radiusMeters / (111319.0 * Math.Cos(lat * Math.PI / 180));
            double minLon = lon - rLon, maxLon = lon + rLon;
            double minLat = lat - rLat, maxLat = lat + rLat;

            // 2. Convert WGS84 bbox to projected meters covering the 1 km sub-tiles.
            GetProjectedBounds(minLon, minLat, maxLon, maxLat,
                out double clipEMin, out double clipNMin, out double clipEMax, out double clipNMax);

            // 3. Determine DGM025 1km×1km tiles (derived from Easting/Northing in meters)
            var subTiles = GetSubTiles(clipEMin, clipNMin, clipEMax, clipNMax);
            if (subTiles.Count == 0)
            {
                logger?.Invoke("BW terrain: no tiles for this area");
                return new List<CoreMesh>();
            }
            logger?.Invoke($"BW terrain: need {subTiles.Count} DGM025 sub-tiles");

            // 4. Download + extract all sub-tiles
            using var client = new HttpClient();
            // A single ZIP can take minutes to stream, so the default request timeout is raised.
            // The client is disposed when the method returns.
            client.Timeout = TimeSpan.FromMinutes(5);
            client.DefaultRequestHeaders.Add("User-Agent", "syrarix/1.0");

            // Sub-tiles whose extraction failed come back with null data and are dropped here, so
            // later steps see only tiles that have bytes to decode.
            var tifDatas = (await DownloadSubTiles(client, subTiles, cacheDir, logger, onProgress, ct))
                .Where(d => d.Item2 != null && d.Item2.Length > 0).ToList();
            if (tifDatas.Count == 0)
            {
                logger?.Invoke("BW terrain: all tile downloads failed");
                return new List<CoreMesh>();
            }

            // 5. Merge GeoTIFFs into one grid
            double finalMinX = double.MaxValue, finalMaxX = double.MinValue;
            double finalMinY = double.MaxValue, finalMaxY = double.MinValue;
            // First pass: builds the union of each tile's overlap with the clip rectangle, which
            // is the extent in metres the merged grid must cover. Tiles entirely outside the
            // rectangle add nothing.
            foreach (var d in tifDatas)
            {
                double overlapMinX = Math.Max(d.Item1.MinEasting, clipEMin);
                double overlapMaxX = Math.Min(d.Item1.MaxEasting, clipEMax);
                double overlapMinY = Math.Max(d.Item1.MinNorthing, clipNMin);
                double overlapMaxY = Math.Min(d.Item1.MaxNorthing, clipNMax);
                if (overlapMinX >= overlapMaxX || overlapMinY >= overlapMaxY)
                    continue;
                finalMinX = Math.Min(finalMinX, overlapMinX);
                finalMaxX = Math.Max(finalMaxX, overlapMaxX);
                finalMinY = Math.Min(finalMinY, overlapMinY);
                finalMaxY = Math.Max(finalMaxY, overlapMaxY);
            }
            // No tile overlapped the clip rectangle, so the sentinels were never replaced or the
            // union is empty.
            if (finalMinX >= finalMaxX || finalMinY >= finalMaxY)
                return new List<CoreMesh>();

            // The first remaining tile's north-west corner anchors a shared pixel grid, with rows
            // growing southward. Every tile and the merged extent are expressed as column and row
            // offsets from it, and these offsets may be negative for areas west or north of that
            // tile.
            var tile0Min = tifDatas[0].Item1;
            double worldOriginX = tile0Min.MinEasting;
            double worldOriginY = tile0Min.MaxNorthing; // top-left of world grid

            // Floor on the low side and ceiling on the high side so the merged grid fully contains
            // the extent. Example: origin easting 512000, finalMinX 512300.4 and finalMaxX 513700
            // give columns 1201 to 6800, a width of 5599.
            int mergedCol0 = (int)Math.Floor((finalMinX - worldOriginX) / PixelResolution);
            int mergedCol1 = (int)Math.Ceiling((finalMaxX - worldOriginX) / PixelResolution);
            int mergedRow0 = (int)Math.Floor((worldOriginY - finalMaxY) / PixelResolution);
            int mergedRow1 = (int)Math.Ceiling((worldOriginY - finalMinY) / PixelResolution);
            int mergedW = mergedCol1 - mergedCol0;
            int mergedH = mergedRow1 - mergedRow0;
            // The simplifier needs at least two samples per axis to form a cell, so smaller grids
            // produce no mesh.
            if (mergedW < 2 || mergedH < 2)
                return new List<CoreMesh>();

            logger?.Invoke($"BW terrain: merging {tifDatas.Count} tiles into {mergedW}x{mergedH} grid");

            // Zero-initialised, so cells that no tile writes below keep height 0.
            var mergedGrid = new float[mergedW * mergedH];
            int mergedTilesLoaded = 0;

            foreach (var tileData in tifDatas)
            {
                // Cancellation is checked once per tile, before the costly decode.
                ct.ThrowIfCancellationRequested();
                var tile = tileData.Item1;
                var tifData = tileData.Item2;

                double overlapMinX = Math.Max(tile.MinEasting, clipEMin);
                double overlapMaxX = Math.Min(tile.MaxEasting, clipEMax);
                double overlapMinY = Math.Max(tile.MinNorthing, clipNMin);
                double overlapMaxY = Math.Min(tile.MaxNorthing, clipNMax);
                if (overlapMinX >= overlapMaxX || overlapMinY >= overlapMaxY)
                {
                    mergedTilesLoaded++;
                    continue;
                }

                // Only overlapping tiles are decoded. A tile whose GeoTIFF cannot be parsed is
                // skipped, which leaves its area at zero in the merged grid.
                var grid = DecodeGeoTiffManaged(tifData, out int tifW, out int tifH);
                if (grid == null) { mergedTilesLoaded++; continue; }

                // Crop window in this tile's own pixel grid, with rows counted from its north
                // edge. Clamping to the decoded size keeps indexing inside the raster even if its
                // size differs from the nominal 1 km. Example: an overlap west edge of 512300.4 in
                // a tile starting at 512000 gives gc0 = floor(1201.6) = 1201.
                int gc0 = Math.Clamp((int)Math.Floor((overlapMinX - tile.MinEasting) / PixelResolution), 0, tifW);
                int gc1 = Math.Clamp((int)Math.Ceiling((overlapMaxX - tile.MinEasting) / PixelResolution), 0, tifW);
                int gr0 = Math.Clamp((int)Math.Floor((tile.MaxNorthing - overlapMaxY) / PixelResolution), 0, tifH);
                int gr1 = Math.Clamp((int)Math.Ceiling((tile.MaxNorthing - overlapMinY) / PixelResolution), 0, tifH);

                int cropW = gc1 - gc0;
                int cropH = gr1 - gr0;
                if (cropW < 1 || cropH < 1) { mergedTilesLoaded++; continue; }

                var cropped = new float[cropW * cropH];
                // Copies row by row because the crop is a rectangle inside a row-major array of
                // width tifW.
                for (int r = 0; r < cropH; r++)
                    Array.Copy(grid, (gr0 + r) * tifW + gc0, cropped, r * cropW, cropW);

                // Map original crop edges to world grid pixel coords (no smoothing).
                double cropWest = tile.MinEasting + gc0 * PixelResolution;
                double cropNorth = tile.MaxNorthing - gr0 * PixelResolution;
                // Places the crop's west and north edges in the merged grid as offsets from the
                // world origin, minus the merged grid's own first column and row. Rounding absorbs
                // floating error, since these edges lie on multiples of 0.25 m.
                int dstCol0 = (int)Math.Round((cropWest - worldOriginX) / PixelResolution) - mergedCol0;
                int dstRow0 = (int)Math.Round((worldOriginY - cropNorth) / PixelResolution) - mergedRow0;

                // Limits the copy to what fits east and south of the destination start, so writes
                // stay inside the merged array.
                int blitW = Math.Min(cropW, mergedW - dstCol0);
                int blitH = Math.Min(cropH, mergedH - dstRow0);
                for (int r = 0; r < blitH; r++)
                {
                    int srcOff = r * cropW;
                    int dstOff = (dstRow0 + r) * mergedW + dstCol0;
                    // Rows that fall outside the merged grid are skipped, and so is a crop that
                    // starts west of it; neither is partially copied.
                    if (dstRow0 + r < 0 || dstRow0 + r >= mergedH || dstCol0 < 0)
                        continue;
                    var copyLen = Math.Min(blitW, mergedW - Math.Max(0, dstCol0));
                    if (copyLen <= 0)
                        continue;
                    Array.Copy(cropped, srcOff, mergedGrid, dstOff, copyLen);
                }

                mergedTilesLoaded++;
            }

            // Converts the merged grid's first column and row back to metres, giving its west and
            // top edges in UTM 32N. The simplifier step places every block from these two values.
            double cornerWestEasting = worldOriginX + mergedCol0 * PixelResolution;
            // The northing of the merged grid's top edge.
            double cornerNorthing = worldOriginY - mergedRow0 * PixelResolution;
            return await SimplifyFullResolutionTiles(
                mergedGrid, mergedW, mergedH,
                cornerWestEasting, cornerNorthing,
                transformer, metersToDoc, logger, ct);
        }

        /// <summary>
        /// Splits the merged grid into blocks no wider or taller than the native simplifier's
        /// limit, simplifies each block on a long-running task and joins the results. Neighbouring
        /// blocks share their boundary row or column, so their meshes meet along identical sample
        /// edges that MergeTerrainTiles later welds. Returns an empty list for a null or too-small
        /// grid, or when no block yields a mesh.
        /// </summary>
        private static async Task<List<CoreMesh>> SimplifyFullResolutionTiles(
            float[] grid,
            int gridW,
            int gridH,
            double westEasting,
            double northing,
            CoordinateTransformer transformer,
            double metersToDoc,
            Action<string> logger,
            CancellationToken ct)
        {
            var result = new List<CoreMesh>();
            if (grid == null || gridW < 2 || gridH < 2)
                return result;

            // A non-positive configured tolerance falls back to 0.05, which the log line reports
            // in metres.
            float maxError = TerrainSimplifySettings.MaxError;
            if (maxError <= 0f)
                maxError = 0.05f;

            int nativeMax = TerrainSimplifySettings.MaxNativeSimplifierTileEdgeLength();
            // Stepping by the edge length minus one makes each block end on the row or column
            // where the next one starts. int.MaxValue means no limit, and one block then spans the
            // whole grid.
            int tileStep = nativeMax == int.MaxValue ? int.MaxValue : Math.Max(1, nativeMax - 1);
            var tiles = new List<(int Row0, int Row1, int Col0, int Col1)>();

            // Each pass starts at the previous block's last row. Example: a limit of 1025 gives
            // step 1024, and gridH 3000 yields row ranges 0–1024, 1024–2048 and 2048–2999. The
            // breaks stop the loops once the last row or column is reached.
            for (int row0 = 0; row0 < gridH - 1; row0 = tileStep == int.MaxValue ? gridH - 1 : Math.Min(gridH - 1, row0 + tileStep))
            {
                int row1 = tileStep == int.MaxValue ? gridH - 1 : Math.Min(gridH - 1, row0 + tileStep);
                for (int col0 = 0; col0 < gridW - 1; col0 = tileStep == int.MaxValue ? gridW - 1 : Math.Min(gridW - 1, col0 + tileStep))
                {
                    int col1 = tileStep == int.MaxValue ? gridW - 1 : Math.Min(gridW - 1, col0 + tileStep);
                    tiles.Add((row0, row1, col0, col1));
                    if (col1 >= gridW - 1) break;
                }

                if (row1 >= gridH - 1) break;
            }

            if (tiles.Count <= 1)
                logger?.Invoke($"BW terrain: simplifying {gridW}x{gridH} grid (maxError={maxError}m)...");
            else
                logger?.Invoke($"BW terrain: simplifying {gridW}x{gridH} grid as {tiles.Count} full-resolution tiles (maxError={maxError}m)...");
            for (int i = 0; i < tiles.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var tile = tiles[i];

                // Block bounds are inclusive, so each sample count is end minus start plus one.
                int tileW = tile.Col1 - tile.Col0 + 1;
                int tileH = tile.Row1 - tile.Row0 + 1;
                // A positive sample cap is enforced per block. A block above it is skipped with a
                // log line, so its area is missing from the final mesh instead of the whole
                // request failing.
                if (TerrainSimplifySettings.MaxNativeSimplifierSamples > 0 &&
                    (long)tileW * tileH > TerrainSimplifySettings.MaxNativeSimplifierSamples)
                {
                    logger?.Invoke($"BW terrain: skipped oversized simplifier tile {tileW}x{tileH}");
                    continue;
                }

                // The block is copied out so the simplifier receives a compact row-major array of
                // tileW × tileH samples.
                float[] tileGrid = CopyGridTile(grid, gridW, tile.Row0, tile.Row1, tile.Col0, tile.Col1);
                // Block edges are measured between sample centres, so N samples span (N − 1) ×
                // 0.25 m. That is why the east and south edges use Col1 and Row1 rather than one
                // past them.
                double tileWest = westEasting + tile.Col0 * PixelResolution;
                double tileEast = westEasting + tile.Col1 * PixelResolution;
                double tileNorth = northing - tile.Row0 * PixelResolution;
                double tileSouth = northing - tile.Row1 * PixelResolution;

                // The returned array holds the corners as X/Y pairs in the order NW, NE, SW, SE.
                // The lon/lat outputs are not needed here.
                double[] cornersXY = BuildTerrainCorners(tileWest, tileEast, tileNorth, tileSouth, transformer,
                    out double nwLon, out double nwLat, out double neLon, out double neLat,
                    out double swLon, out double swLat, out double seLon, out double seLat);

                // LongRunning asks the default scheduler for a dedicated thread, which keeps a
                // long blocking simplification off the shared pool. The token only prevents the
                // task from starting; it does not stop a simplification already running.
                var simplified = await Task.Factory.StartNew(
                    () => CoreMesh.SimplifyTerrainGrid(tileGrid, tileW, tileH, cornersXY, metersToDoc, maxError, true),
                    ct, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                
                if (simplified != null)
                {
                    // The simplifier produces UVs local to the block. Rewriting them against the
                    // whole grid lets a single texture generated from the full grid cover every
                    // block.
                    RemapTileUvsToGlobal(simplified, tile.Row0, tile.Col0, tileW, tileH, gridW, gridH);
                    result.Add(simplified);
                }
            }

            if (result.Count == 0)
                return result;

            // Merging appends all blocks into the first mesh, and corner metadata for the entire
            // grid is then written onto it.
            var merged = MergeTerrainTiles(result, metersToDoc);
            SetGlobalTerrainMetadata(merged, gridW, gridH, westEasting, northing, transformer, metersToDoc);
            logger?.Invoke($"BW terrain: simplify complete ({result.Count} tile(s), {merged.VertexCount} verts)");
            return new List<CoreMesh> { merged };
        }

        /// <summary>
        /// Projects all four corners of the lon/lat box and keeps their extremes. Lines of constant
        /// latitude and longitude are not axis-aligned in UTM, so the projected box must enclose
        /// every corner.
        /// </summary>
        private static void GetProjectedBounds(
            double minLon, double minLat, double maxLon, double maxLat,
            out double minEasting, out double minNorthing, out double maxEasting, out double maxNorthing)
        {
            Span<(double Easting, double Northing)> corners = stackalloc (double, double)[4];
            Wgs84ToUtm32n(minLon, minLat, out corners[0].Easting, out corners[0].Northing);
            Wgs84ToUtm32n(minLon, maxLat, out corners[1].Easting, out corners[1].Northing);
            Wgs84ToUtm32n(maxLon, minLat, out corners[2].Easting, out corners[2].Northing);
            Wgs84ToUtm32n(maxLon, maxLat, out corners[3].Easting, out corners[3].Northing);

            minEasting = maxEasting = corners[0].Easting;
            minNorthing = maxNorthing = corners[0].Northing;
            for (int i = 1; i < corners.Length; i++)
            {
                minEasting = Math.Min(minEasting, corners[i].Easting);
                maxEasting = Math.Max(maxEasting, corners[i].Easting);
                minNorthing = Math.Min(minNorthing, corners[i].Northing);
                maxNorthing = Math.Max(maxNorthing, corners[i].Northing);
            }
        }

        /// <summary>
        /// Copies the inclusive row/column window out of a row-major grid of width sourceW into a
        /// new dense array.
        /// </summary>
        private static float[] CopyGridTile(float[] source, int sourceW, int row0, int row1, int col0, int col1)
        {
            int tileW = col1 - col0 + 1;
            int tileH = row1 - row0 + 1;
            var copy = new float[tileW * tileH];
            for (int r = 0; r < tileH; r++)
                Array.Copy(source, (row0 + r) * sourceW + col0, copy, r * tileW, tileW);
            return copy;
        }

        /// <summary>
        /// Each block corner is converted from UTM 32N to WGS84 through the shared ProjNet
        /// transform, then into the caller's coordinate space through
        /// CoordinateTransformer.GeographicToUtm with the given transformer. The lon/lat values
        /// come back through the out parameters, and the projected X/Y are returned as NW, NE, SW,
        /// SE pairs.
        /// </summary>
        private static double[] BuildTerrainCorners(
            double westEasting,
            double eastEasting,
            double northing,
            double southing,
            CoordinateTransformer transformer,
            out double nwLon,
            out double nwLat,
            out double neLon,
            out double neLat,
            out double swLon,
            out double swLat,
            out double seLon,
            out double seLat)
        {
            Utm32nToWgs84(westEasting, northing, out nwLon, out nwLat);
            Utm32nToWgs84(eastEasting, northing, out neLon, out neLat);
            Utm32nToWgs84(westEasting, southing, out swLon, out swLat);
            Utm32nToWgs84(eastEasting, southing, out seLon, out seLat);

            var nw = CoordinateTransformer.GeographicToUtm(nwLon, nwLat, transformer);
            var ne = CoordinateTransformer.GeographicToUtm(neLon, neLat, transformer);
            var sw = CoordinateTransformer.GeographicToUtm(swLon, swLat, transformer);
            var se = CoordinateTransformer.GeographicToUtm(seLon, seLat, transformer);
            return new double[] { nw.X, nw.Y, ne.X, ne.Y, sw.X, sw.Y, se.X, se.Y };
        }

        /// <summary>
        /// Remaps UVs so the terrain texture is generated from the full original height grid.
        /// </summary>
        private static void RemapTileUvsToGlobal(CoreMesh mesh, int tileRow0, int tileCol0, int tileW, int tileH, int globalW, int globalH)
        {
            // Degenerate sizes would make the denominators below zero, so the mesh is returned
            // unchanged.
            if (mesh == null || globalW < 2 || globalH < 2 || tileW < 2 || tileH < 2)
                return;

            IntPtr uvPtr = mesh.UVPointer;
            int uvCount = mesh.UVCount;
            // Remapping needs exactly one UV per vertex in native memory; otherwise the mesh keeps
            // its UVs.
            if (uvPtr == IntPtr.Zero || uvCount != mesh.VertexCount)
                return;

            // Copies the native UV buffer into managed memory, edits it in place and writes it
            // back through SetUVs.
            var uvs = new float[uvCount * 2];
            Marshal.Copy(uvPtr, uvs, 0, uvs.Length);

            double tileDenomW = tileW - 1;
            double tileDenomH = tileH - 1;
            double globalDenomW = globalW - 1;
            double globalDenomH = globalH - 1;

            // u is read as a fraction of the block's column span and v as one minus a fraction of
            // its row span; the same conventions are then applied against the full grid. Example:
            // a block starting at column 1024 with width 1025 in a 3000-wide grid has u = 0.5 at
            // local column 512, which is global column 1536, so the new u = 1536 / 2999 ≈ 0.512.
            for (int v = 0; v < uvCount; v++)
            {
                double localCol = uvs[v * 2];
                double localV = uvs[v * 2 + 1];
                double localRow = (1.0 - localV) * tileDenomH;
                double globalCol = localCol * tileDenomW;
                double globalRow = tileRow0 + localRow;

                uvs[v * 2] = (float)((tileCol0 + globalCol) / globalDenomW);
                uvs[v * 2 + 1] = (float)(1.0 - (globalRow / globalDenomH));
            }

            mesh.SetUVs(uvs);
        }

        /// <summary>
        /// Mutates and returns tiles[0]. Every other mesh is appended into it and then disposed, so
        /// the caller must not use the list's later entries afterwards.
        /// </summary>
        private static CoreMesh MergeTerrainTiles(List<CoreMesh> tiles, double metersToDoc)
        {
            var merged = tiles[0];
            for (int i = 1; i < tiles.Count; i++)
            {
                merged.Append(tiles[i]);
                tiles[i].Dispose();
            }

            // Weld shared edges as a cleanup pass. UVs now live on the original
            // global grid, so this does not expand the terrain texture.
            if (tiles.Count > 1)
            {
                // The weld tolerance is 1 mm converted to document units, floored at 1e-6 so a
                // zero or tiny scale still gives a positive distance; for example, metersToDoc
                // 1000 gives 1.0. Normals are recomputed because welding changes which triangles
                // share vertices.
                float weldMeters = (float)Math.Max(1e-6, 0.001 * metersToDoc);
                merged.WeldVertices(weldMeters);
                merged.ComputeNormals();
            }

            return merged;
        }

        private static void SetGlobalTerrainMetadata(
            CoreMesh mesh,
            int gridW,
            int gridH,
            double westEasting,
            double northing,
            CoordinateTransformer transformer,
            double metersToDoc)
        {
            // The east and south edges are the last sample centres, matching the (N − 1) × 0.25 m
            // spans used per block. The recorded corners therefore enclose the same area the
            // merged mesh covers.
            double eastEasting = westEasting + (gridW - 1) * PixelResolution;
            double southing = northing - (gridH - 1) * PixelResolution;

            double[] cornersXY = BuildTerrainCorners(westEasting, eastEasting, northing, southing, transformer,
                out double nwLon, out double nwLat, out double neLon, out double neLat,
                out double swLon, out double swLat, out double seLon, out double seLat);
            // Invariant culture keeps '.' as the decimal separator whatever the machine locale, so
            // the strings parse back consistently.
            var inv = CultureInfo.InvariantCulture;
            mesh.Metadata["TerrainNwLon"] = nwLon.ToString(inv);
            mesh.Metadata["TerrainNwLat"] = nwLat.ToString(inv);
            mesh.Metadata["TerrainNeLon"] = neLon.ToString(inv);
            mesh.Metadata["TerrainNeLat"] = neLat.ToString(inv);
            mesh.Metadata["TerrainSwLon"] = swLon.ToString(inv);
            mesh.Metadata["TerrainSwLat"] = swLat.ToString(inv);
            mesh.Metadata["TerrainSeLon"] = seLon.ToString(inv);
            mesh.Metadata["TerrainSeLat"] = seLat.ToString(inv);
            mesh.Metadata["GridWidth"] = gridW.ToString(inv);
            mesh.Metadata["GridHeight"] = gridH.ToString(inv);

            // Model corners are the projected corner X/Y multiplied by metersToDoc, in the NW, NE,
            // SW, SE order from BuildTerrainCorners.
            mesh.Metadata["TerrainModelTlX"] = (cornersXY[0] * metersToDoc).ToString(inv);
            mesh.Metadata["TerrainModelTlY"] = (cornersXY[1] * metersToDoc).ToString(inv);
            mesh.Metadata["TerrainModelTrX"] = (cornersXY[2] * metersToDoc).ToString(inv);
            mesh.Metadata["TerrainModelTrY"] = (cornersXY[3] * metersToDoc).ToString(inv);
            mesh.Metadata["TerrainModelBlX"] = (cornersXY[4] * metersToDoc).ToString(inv);
            mesh.Metadata["TerrainModelBlY"] = (cornersXY[5] * metersToDoc).ToString(inv);
            mesh.Metadata["TerrainModelBrX"] = (cornersXY[6] * metersToDoc).ToString(inv);
            mesh.Metadata["TerrainModelBrY"] = (cornersXY[7] * metersToDoc).ToString(inv);
        }

        // ── GeoTIFF decoder ──────────────────────────────────────────────────
        private static float[] DecodeGeoTiffManaged(byte[] tiff, out int width, out int height)
        {
            // Reads only the first image directory of the TIFF. Returns a row-major width × height
            // height array, or null when the header, size, layout or compression cannot be used.
            // Every sample is read as a 32-bit float, stepping through the data by bitsPerSample /
            // 8 bytes.
            width = height = 0;
            if (tiff == null || tiff.Length < 8) return null;

            // Byte 0 equal to 0x49 marks a little-endian file; any other value is treated as
            // big-endian. Bytes 4–7 hold the first directory's offset.
            bool le = tiff[0] == 0x49;
            int ifdOff = ReadI32(tiff, 4, le);
            if (ifdOff < 0 || ifdOff > tiff.Length - 2) return null;
            int entryCount = ReadU16(tiff, ifdOff, le);

            int imgW = 0, imgH = 0, comp = 1, predictor = 1, bitsPerSample = 0, sampleFormat = 1;
            int rowsPerStrip = 0, tileW = 0, tileH = 0;
            long[] stripOffsets = null, stripByteCounts = null;
            long[] tileOffsets = null, tileByteCounts = null;

            // Each 12-byte directory entry holds a tag, a field type, a value count and either the
            // value itself or an offset to it. The recognised tags use TIFF numbering: width,
            // length, bits per sample, compression, strip offsets, rows per strip, strip byte
            // counts, predictor, tile width, tile length, tile offsets, tile byte counts and
            // sample format. All other tags are ignored.
            for (int i = 0; i < entryCount; i++)
            {
                int eOff = ifdOff + 2 + i * 12;
                if (eOff > tiff.Length - 12) break;
                int tag = ReadU16(tiff, eOff, le);
                int type = ReadU16(tiff, eOff + 2, le);
                int count = ReadI32(tiff, eOff + 4, le);
                int valOff = eOff + 8;
                switch (tag)
                {
                    case 256: imgW = ReadTagScalar(tiff, valOff, type, le); break;
                    case 257: imgH = ReadTagScalar(tiff, valOff, type, le); break;
                    case 258: bitsPerSample = ReadTagScalar(tiff, valOff, type, le); break;
                    case 259: comp = ReadTagScalar(tiff, valOff, type, le); break;
                    case 273: stripOffsets = ReadTagArray(tiff, valOff, type, count, le); break;
                    case 278: rowsPerStrip = ReadTagScalar(tiff, valOff, type, le); break;
                    case 279: stripByteCounts = ReadTagArray(tiff, valOff, type, count, le); break;
                    case 317: predictor = ReadTagScalar(tiff, valOff, type, le); break;
                    case 322: tileW = ReadTagScalar(tiff, valOff, type, le); break;
                    case 323: tileH = ReadTagScalar(tiff, valOff, type, le); break;
                    case 324: tileOffsets = ReadTagArray(tiff, valOff, type, count, le); break;
                    case 325: tileByteCounts = ReadTagArray(tiff, valOff, type, count, le); break;
                    case 339: sampleFormat = ReadTagScalar(tiff, valOff, type, le); break;
                }
            }

            if (imgW <= 0 || imgH <= 0) return null;

            int bytesPerSample = bitsPerSample / 8;
            if (bytesPerSample <= 0) return null;
            // Rejects images whose byte size would exceed the largest array .NET allows.
            if ((long)imgW * imgH * bytesPerSample > Array.MaxLength) return null;
            
            width = imgW; height = imgH;
            var dem = new float[imgW * imgH];

            // A tiled layout is used when tile geometry and both tile tables are present;
            // otherwise the strip tables are used.
            if (tileW > 0 && tileH > 0 && tileOffsets != null && tileByteCounts != null)
            {
                if ((long)tileW * tileH * bytesPerSample > Array.MaxLength) return null;
                int tileCount = Math.Min(tileOffsets.Length, tileByteCounts.Length);
                if (tileCount == 0) return null;
                int tilesAcross = (int)(((long)imgW + tileW - 1) / tileW);
                int tilesDown = (int)(((long)imgH + tileH - 1) / tileH);
                int expectedLzwSize = tileW * tileH * bytesPerSample;
                bool earlyChange = false;

                // LZW streams differ in whether the code width grows one code early, and the
                // header does not say which. The first tile is decoded both ways, and the variant
                // whose output length is closest to tileW × tileH × bytesPerSample is kept for all
                // tiles, with a tie keeping the non-early variant. Example: 256×256 float tiles
                // target 262144 bytes.
                if (comp == 5)
                {
                    var d1 = DecompressTile(tiff, (int)tileOffsets[0], (int)tileByteCounts[0], comp, false);
                    var d2 = DecompressTile(tiff, (int)tileOffsets[0], (int)tileByteCounts[0], comp, true);
                    int diff1 = Math.Abs((d1?.Length ?? 0) - expectedLzwSize);
                    int diff2 = Math.Abs((d2?.Length ?? 0) - expectedLzwSize);
                    earlyChange = diff2 < diff1;
                }

                // Tiles are stored row-major across the image. Edge tiles are padded to the full
                // tile width, so the source stride is always tileW, while only the cwCur × chCur
                // part inside the image is copied.
                for (int t = 0; t < tileCount; t++)
                {
                    int tileCol = t % tilesAcross;
                    int tileRow = t / tilesAcross;
                    if (tileRow >= tilesDown) break;
                    int xOff = tileCol * tileW;
                    int yOff = tileRow * tileH;
                    int cwCur = Math.Min(tileW, imgW - xOff);
                    int chCur = Math.Min(tileH, imgH - yOff);

                    var tileRaw = DecompressTile(tiff, (int)tileOffsets[t], (int)tileByteCounts[t], comp, earlyChange);
                    if (tileRaw == null) continue;

                    // The number of complete padded rows actually decompressed, so the predictor
                    // never runs past the data.
                    int rowW = tileRaw.Length / (tileW * bytesPerSample);
                    UndoFloatPredictor(tileRaw, tileW, rowW, predictor);

                    for (int r = 0; r < chCur; r++)
                    {
                        for (int c = 0; c < cwCur; c++)
                        {
                            float val = ReadFloat32(tileRaw, (r * tileW + c) * bytesPerSample, le);
                            dem[(yOff + r) * imgW + xOff + c] = val;
                        }
                    }
                }
                return dem;
            }
            else if (stripOffsets != null && stripByteCounts != null)
            {
                // A missing rows-per-strip value means the whole image is one strip.
                if (rowsPerStrip <= 0) rowsPerStrip = imgH;
                // pos counts pixels already filled, so pos / imgW is the next row to fill. A strip
                // that fails to decompress still advances pos by its rows, leaving those rows at
                // zero.
                int pos = 0;
                int stripCount = Math.Min(stripOffsets.Length, stripByteCounts.Length);
                for (int s = 0; s < stripCount; s++)
                {
                    if (pos >= imgW * imgH) break;
                    int stripH = Math.Min(rowsPerStrip, imgH - pos / imgW);
                    // Strips always use the early-change LZW variant; the probing done for tiles
                    // is not applied here.
                    var rawSlice = DecompressTile(tiff, (int)stripOffsets[s], (int)stripByteCounts[s], comp, true);
                    if (rawSlice == null) { pos += stripH * imgW; continue; }

                    UndoFloatPredictor(rawSlice, imgW, stripH, predictor);

                    int copyPixels = Math.Min(stripH * imgW, imgW * imgH - pos);
                    for (int j = 0; j < copyPixels; j++)
                    {
                        int rIdx = j * bytesPerSample;
                        if (rIdx + bytesPerSample > rawSlice.Length) break;
                        float val = ReadFloat32(rawSlice, rIdx, le);
                        dem[pos + j] = val;
                    }
                    pos += copyPixels;
                }
                return dem;
            }

            return null;
        }

        /// <summary>
        /// Returns the segment's bytes as stored (compression 1), LZW-decoded (5) or zlib-inflated
        /// (8 and 32946). Any other scheme, or a segment outside the file, yields null. The bounds
        /// test compares the offset with the file length minus the segment length, so the check
        /// cannot overflow.
        /// </summary>
        private static byte[] DecompressTile(byte[] tiff, int offset, int length, int compression, bool earlyChange)
        {
            if (offset < 0 || length < 0 || offset > tiff.Length - length) return null;
            switch (compression)
            {
                case 1:
                    var raw = new byte[length];
                    Array.Copy(tiff, offset, raw, 0, length);
                    return raw;
                case 5:
                    return DecompressLzw(tiff, offset, length, earlyChange);
                case 8:
                case 32946:
                    using (var ms = new MemoryStream(tiff, offset, length))
                    using (var z = new ZLibStream(ms, CompressionMode.Decompress))
                    using (var outMs = new MemoryStream())
                    {
                        z.CopyTo(outMs);
                        return outMs.ToArray();
                    }
                default:
                    return null;
            }
        }

        /// <summary>Reverses PREDICTOR=3 (floating point predictor) on a strip.</summary>
        private static void UndoFloatPredictor(byte[] raw, int rowWidth, int numRows, int predictor)
        {
            // Only predictor 3, the TIFF floating-point predictor, is undone; other values leave
            // the bytes untouched. Each row holds rowWidth four-byte samples.
            if (predictor != 3) return;
            int rowBytes = rowWidth * 4;
            for (int r = 0; r < numRows; r++)
            {
                int rowBase = r * rowBytes;
                if (rowBase + rowBytes > raw.Length) break;
                // Pass 1 – byte-level horizontal accumulation
                for (int i = 1; i < rowBytes; i++)
                    raw[rowBase + i] = (byte)(raw[rowBase + i] + raw[rowBase + i - 1]);
                // Pass 2 – de-interleave the byte planes into 4-byte samples
                int[] planeStarts = { rowWidth * 3, rowWidth * 2, rowWidth, 0 };
                // Example with rowWidth 2: after pass 1 the row is [A0 A1 B0 B1 C0 C1 D0 D1], four
                // planes of two bytes. Sample 0 becomes [D0 C0 B0 A0], so the last plane lands in
                // the first byte of each sample.
                var tmp = new byte[rowBytes];
                Array.Copy(raw, rowBase, tmp, 0, rowBytes);
                for (int p = 0; p < 4; p++)
                {
                    int ps = planeStarts[p];
                    for (int i = 0; i < rowWidth; i++)
                        raw[rowBase + i * 4 + p] = tmp[ps + i];
                }
            }
        }

        /// <summary>
        /// Bytes past the end read as 0 instead of throwing, which lets short decompressed segments
        /// still fill the grid.
        /// </summary>
        private static float ReadFloat32(byte[] raw, int off, bool le)
        {
            if (off + 4 > raw.Length) return 0f;
            return le
                ? System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(raw.AsSpan(off))
                : System.Buffers.Binary.BinaryPrimitives.ReadSingleBigEndian(raw.AsSpan(off));
        }

        /// <summary>
        /// Decodes TIFF-style LZW. Codes are read most-significant bit first and start at 9 bits,
        /// growing to at most 12; code 256 resets the table and 257 ends the stream. Running out of
        /// input, an unknown code or the end code returns whatever was decoded so far.
        /// </summary>
        private static byte[] DecompressLzw(byte[] input, int offset, int length, bool earlyChange)
        {
            const int CLEAR = 256, EOI = 257;
            var output = new List<byte>(length * 3);
            int bitPos = offset * 8, bitEnd = (offset + length) * 8;
            int codeWidth = 9;
            var table = new List<byte[]>(4096);
            // Entries 0–255 are single bytes, and 256 and 257 are placeholders, so new strings
            // start at index 258.
            for (int i = 0; i < 258; i++)
                table.Add(i < 256 ? new[] { (byte)i } : Array.Empty<byte>());
            byte[] prev = null;

            while (bitPos + codeWidth <= bitEnd)
            {
                int code = ReadBitsMsb(input, bitPos, codeWidth);
                bitPos += codeWidth;
                if (code == EOI) break;
                if (code == CLEAR)
                {
                    table.RemoveRange(258, table.Count - 258);
                    codeWidth = 9; prev = null; continue;
                }
                // A code one past the table end refers to the string being defined by this very
                // step. It equals the previous string plus its own first byte.
                byte[] entry;
                if (code < table.Count) entry = table[code];
                else if (code == table.Count && prev != null)
                {
                    entry = new byte[prev.Length + 1];
                    Array.Copy(prev, entry, prev.Length); entry[prev.Length] = prev[0];
                }
                else break;
                output.AddRange(entry);
                // Each code after the first adds the previous string plus the first byte of the
                // current one, up to 4096 entries. The width grows once the table reaches 512,
                // 1024 or 2048 entries, or one entry earlier when earlyChange is set.
                if (prev != null && table.Count < 4096)
                {
                    var ne = new byte[prev.Length + 1];
                    Array.Copy(prev, ne, prev.Length); ne[prev.Length] = entry[0];
                    table.Add(ne);
                    int threshold = earlyChange ? (1 << codeWidth) - 1 : (1 << codeWidth);
                    if (table.Count >= threshold && codeWidth < 12) codeWidth++;
                }
                prev = entry;
            }
            return output.ToArray();
        }

        /// <summary>
        /// Reads numBits bits from a bit offset, taking each byte's most significant bit first.
        /// Positions past the array end are skipped entirely, with no shift.
        /// </summary>
        private static int ReadBitsMsb(byte[] data, int bitPos, int numBits)
        {
            int v = 0;
            for (int i = 0; i < numBits; i++)
            {
                int b = (bitPos + i) >> 3, bit = 7 - ((bitPos + i) & 7);
                if (b < data.Length) v = (v << 1) | ((data[b] >> bit) & 1);
            }
            return v;
        }

        private static int ReadU16(byte[] b, int off, bool le) =>
            le ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(off))
               : System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(off));

        private static int ReadI32(byte[] b, int off, bool le) =>
            le ? System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(off))
               : System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(off));

        /// <summary>
        /// Field type 3 (SHORT) is read as 16 bits; every other type is read as a 32-bit integer
        /// from the entry's value slot.
        /// </summary>
        private static int ReadTagScalar(byte[] b, int valOff, int type, bool le) =>
            type == 3 ? ReadU16(b, valOff, le) : ReadI32(b, valOff, le);

        /// <summary>
        /// Values totalling at most four bytes sit inside the entry itself; larger arrays are read
        /// from the offset stored there. Example: four LONG strip offsets take 16 bytes, so they
        /// are read from the pointed-to location. Values are widened through uint, and out-of-range
        /// counts or offsets give null.
        /// </summary>
        private static long[] ReadTagArray(byte[] b, int valOff, int type, int count, bool le)
        {
            int es = type == 3 ? 2 : 4;
            if (count < 0 || (long)count * es > b.Length) return null;
            int dat = count * es <= 4 ? valOff : ReadI32(b, valOff, le);
            if (dat < 0 || (long)dat + (long)count * es > b.Length) return null;
            var a = new long[count];
            for (int i = 0; i < count; i++)
                a[i] = type == 3 ? (uint)ReadU16(b, dat + i * 2, le) : (uint)ReadI32(b, dat + i * 4, le);
            return a;
        }

        // ── Sub-tile math ─────────────────────────────────────────────────────

        private class BwSubTile
        {
            /// <summary>
            /// Kilometre indices of the sub-tile and of its enclosing ZIP, followed by the
            /// sub-tile's extent in metres.
            /// </summary>
            public int SubEastingKm { get; set; }
            public int SubNorthingKm { get; set; }
            public int ZipEastingKm { get; set; }
            public int ZipNorthingKm { get; set; }
            public double MinEasting { get; set; }
            public double MinNorthing { get; set; }
            public double MaxEasting { get; set; }
            public double MaxNorthing { get; set; }
        }

        /// <summary>
        /// Lists every 1 km square whose index range covers the rectangle, inclusive at both ends,
        /// and works out which 2×2 km ZIP holds each one. An odd easting index or an even northing
        /// index is kept as is; otherwise one is subtracted. Example: eastings 512300–513700 give
        /// sub-eastings 512 and 513 with ZIP eastings 511 and 513, and northings 5393200–5394500
        /// give 5393 and 5394 with ZIP northings 5392 and 5394.
        /// </summary>
        private static List<BwSubTile> GetSubTiles(double eMin, double nMin, double eMax, double nMax)
        {
            int startSubE = (int)Math.Floor(eMin / SubTileSizeMeters);
            int endSubE   = (int)Math.Floor(eMax / SubTileSizeMeters);
            int startSubN = (int)Math.Floor(nMin / SubTileSizeMeters);
            int endSubN   = (int)Math.Floor(nMax / SubTileSizeMeters);

            var tiles = new List<BwSubTile>();
            for (int subE = startSubE; subE <= endSubE; subE++)
            {
                for (int subN = startSubN; subN <= endSubN; subN++)
                {
                    int zipE = subE % 2 == 1 ? subE : subE - 1;
                    int zipN = subN % 2 == 0 ? subN : subN - 1;
                    tiles.Add(new BwSubTile
                    {
                        SubEastingKm = subE,
                        SubNorthingKm = subN,
                        ZipEastingKm = zipE,
                        ZipNorthingKm = zipN,
                        MinEasting = subE * SubTileSizeMeters,
                        MinNorthing = subN * SubTileSizeMeters,
                        MaxEasting = (subE + 1) * SubTileSizeMeters,
                        MaxNorthing = (subN + 1) * SubTileSizeMeters
                    });
                }
            }
            return tiles;
        }

        // ── Download ──────────────────────────────────────────────────────────

        private async Task<List<(BwSubTile, byte[])>> DownloadSubTiles(
            HttpClient client, List<BwSubTile> subTiles, string cacheDir, Action<string> logger,
            Action<int, int> onProgress, CancellationToken ct)
        {
            // Returns one entry for each sub-tile of every ZIP that is cached or downloaded, with
            // null data where extraction failed. Sub-tiles of a ZIP whose download failed get no
            // entry.
            var result = new List<(BwSubTile, byte[])>();
            // Both ZIPs and extracted GeoTIFFs live in this folder, which is created if missing.
            Directory.CreateDirectory(cacheDir);

            // Group by ZIP tile to avoid redundant downloads
            var tileGroups = subTiles.GroupBy(t => (t.ZipEastingKm, t.ZipNorthingKm)).ToList();

            int totalZips = tileGroups.Count;
            int completedZips = 0;

            foreach (var group in tileGroups)
            {
                ct.ThrowIfCancellationRequested();
                int zipE = group.Key.Item1;
                int zipN = group.Key.Item2;

                int zipIndex = completedZips;
                string zipCachePath = Path.Combine(cacheDir, $"bw_dgm025_{zipE}_{zipN}.zip");

                // An existing file at the cache path is reused without downloading it again.
                if (!File.Exists(zipCachePath))
                {
                    string downloadUrl = $"{DownloadBaseUrl}dgm025_32_{zipE}_{zipN}_2_bw.zip";
                    logger?.Invoke($"BW terrain: downloading ZIP {zipE}_{zipN} ({zipIndex + 1}/{totalZips})");

                    try
                    {
                        // ResponseHeadersRead lets the body stream to disk instead of being
                        // buffered in memory.
                        using var response = await client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
                        if (!response.IsSuccessStatusCode)
                        {
                            logger?.Invoke($"BW terrain: ZIP download failed ({(int)response.StatusCode})");
                            continue;
                        }

                        long totalBytes = response.Content.Headers.ContentLength ?? -1L;
                        using var contentStream = await response.Content.ReadAsStreamAsync();
                        using var fileStream = File.Create(zipCachePath);

                        // With a known length, the body is copied in 80 KB chunks, and progress is
                        // reported about every 256 KB as the share of all ZIPs done. Example: the
                        // second of four ZIPs (zipIndex 1), half downloaded, gives (1.5 × 100) / 4
                        // = 37.
                        if (totalBytes > 0)
                        {
                            var buffer = new byte[81920];
                            long bytesRead = 0;
                            long nextReport = 262144; // report every ~256KB
                            int read;
                            while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                            {
                                await fileStream.WriteAsync(buffer, 0, read, ct);
                                bytesRead += read;
                                if (bytesRead >= nextReport)
                                {
                                    nextReport = bytesRead + 262144;
                                    double perZip = (double)bytesRead / totalBytes;
                                    int overall = (int)(((zipIndex + perZip) * 100.0) / totalZips);
                                    onProgress?.Invoke(overall, 100);
                                }
                            }
                        }
                        else
                        {
                            await contentStream.CopyToAsync(fileStream, ct);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger?.Invoke($"BW terrain: ZIP download failed: {ex.Message}");
                        // The partial file is deleted so a later run does not treat it as a
                        // complete cached ZIP. Cancellation during the transfer also lands here;
                        // the cancellation check in the next loop pass then throws.
                        if (File.Exists(zipCachePath)) try { File.Delete(zipCachePath); } catch { }
                        continue;
                    }
                }

                // Progress advances only for ZIPs that are available.
                completedZips++;
                onProgress?.Invoke(completedZips * 100 / totalZips, 100);

                foreach (var tile in group)
                {
                    ct.ThrowIfCancellationRequested();
                    var tifData = await ExtractSubTile(zipCachePath, tile, cacheDir, logger);
                    result.Add((tile, tifData));
                }
            }

            return result;
        }

        /// <summary>
        /// Returns a sub-tile's GeoTIFF bytes from its own cache file when present; otherwise
        /// extracts them from the ZIP and writes them to that cache. The entry is matched by prefix
        /// and .tif suffix because the rest of its name varies, and the first match wins. Any
        /// failure is logged and yields null.
        /// </summary>
        private static async Task<byte[]> ExtractSubTile(string zipPath, BwSubTile tile, string cacheDir, Action<string> logger)
        {
            string tifCachePath = Path.Combine(cacheDir,
                $"bw_dgm025_{tile.SubEastingKm}_{tile.SubNorthingKm}.tif");

            if (File.Exists(tifCachePath))
                return await File.ReadAllBytesAsync(tifCachePath);

            try
            {
                string prefix = $"dgm025_32_{tile.SubEastingKm}_{tile.SubNorthingKm}_1_bw_";
                using var zip = ZipFile.OpenRead(zipPath);
                var entry = zip.Entries.FirstOrDefault(e =>
                    e.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                    e.Name.EndsWith(".tif", StringComparison.OrdinalIgnoreCase));

                if (entry == null)
                {
                    logger?.Invoke($"BW terrain: sub-tile {tile.SubEastingKm}_{tile.SubNorthingKm} not found in ZIP");
                    return null;
                }

                using var entryStream = entry.Open();
                using var ms = new MemoryStream();
                await entryStream.CopyToAsync(ms);
                var data = ms.ToArray();
                await File.WriteAllBytesAsync(tifCachePath, data);
                return data;
            }
            catch (Exception ex)
            {
                logger?.Invoke($"BW terrain: extraction failed: {ex.Message}");
                return null;
            }
        }

        // ── Coordinate transforms ─────────────────────────────────────────────

        private static void Utm32nToWgs84(double easting, double northing, out double lon, out double lat)
        {
            // Input and output arrays use axis order easting, northing in and longitude, latitude
            // out.
            var result = _utm32nToWgs84.Value.MathTransform.Transform(new[] { easting, northing });
            lon = result[0];
            lat = result[1];
        }

        /// <summary>
        /// Runs the shared UTM to WGS84 transform in reverse. The input is longitude, latitude, and
        /// the output is easting, northing in metres.
        /// </summary>
        private static void Wgs84ToUtm32n(double lon, double lat, out double easting, out double northing)
        {
            var result = _utm32nToWgs84.Value.MathTransform.Inverse().Transform(new[] { lon, lat });
            easting = result[0];
            northing = result[1];
        }

    }
}
