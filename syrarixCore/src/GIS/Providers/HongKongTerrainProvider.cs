/*
 * Builds one terrain mesh for a square around a lat/lon from Hong Kong bare-earth GeoTIFF tiles.
 * FetchTerrainAsync projects the square into EPSG:2326, asks the tile index which tiles intersect
 * it, and loads them four at a time, each from a local .tif cache or by downloading and unpacking
 * a zip. Each tile is placed by reading its own TIFF tags. The tiles are blitted into one
 * NaN-initialised float grid snapped to the pixel size, and gaps are filled with the mean height.
 * The grid's corners are then converted to the caller's metres for CoreMesh.SimplifyTerrainGrid.
 * Empty coverage, undecodable tiles, mixed pixel sizes and sparse data all end in an empty list
 * rather than an exception.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;
using syrarix.Core.GIS.CityGml;
using Newtonsoft.Json.Linq;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Hong Kong bare-earth terrain from the 2020 LiDAR Digital Terrain Model: CEDD GeoTIFF
/// tiles at 0.5 m in EPSG:2326 (Hong Kong 1980 Grid), heights in HKPD used directly.
///
/// The tile index is a public ArcGIS query; each tile is fetched once as a zip of its
/// GeoTIFF, cached, mosaicked into one float grid and meshed through the shared
/// <see cref="CoreMesh.SimplifyTerrainGrid"/> path.
/// </summary>
public class HongKongTerrainProvider : ITerrainProvider
{
    /// <summary>
    /// Base endpoint of the tile index; BuildTileQueryUrl appends the envelope and field parameters
    /// to it.
    /// </summary>
    internal const string TileIndexUrl =
        "https://services3.arcgis.com/6j1KwZfY2fZrfNMR/arcgis/rest/services/" +
        "Digital_Terrain_Model_from_2020_LiDAR_Survey/FeatureServer/0/query";

    /// <summary>
    /// Size of the semaphore in FetchTerrainAsync, so at most this many tile loads (cache read, or
    /// download and unzip) run at once.
    /// </summary>
    private const int MaxConcurrentDownloads = 4;

    // Samples outside this HKPD range (metres) are treated as nodata.
    private const float NodataMin = -20f;
    /// <summary>
    /// The same inclusive range is applied when blitting, when counting valid samples and when
    /// filling, so all three agree on what counts as nodata.
    /// </summary>
    private const float NodataMax = 1200f;

    /// <summary>
    /// TIFF and GeoTIFF tag numbers that TryReadPlacement looks for in the first image file
    /// directory.
    /// </summary>
    private const ushort TagImageWidth = 256;
    private const ushort TagImageLength = 257;
    private const ushort TagModelPixelScale = 33550;
    private const ushort TagModelTiepoint = 33922;

    /// <summary>
    /// One shared client with a two-minute timeout serves both the index query and the tile
    /// downloads.
    /// </summary>
    private static HttpClient CreateClient() => new()
    {
        Timeout = TimeSpan.FromMinutes(2),
        DefaultRequestHeaders = { { "User-Agent", "syrarix/1.0" } },
    };

    private static readonly HttpClient Http = CreateClient();

    /// <summary>
    /// BoundingBoxGeo takes minLat, minLon, maxLat, maxLon, so this box spans 22.13–22.57 N and
    /// 113.82–114.44 E.
    /// </summary>
    public ProviderCoverage Coverage { get; } = new()
    {
        ProviderId = "hk-cedd-terrain",
        DisplayName = "Hong Kong Terrain (CEDD LiDAR 2020 0.5m)",
        Categories = GisDataCategory.Terrain,
        Priority = 100,
        CountryCodes = new[] { "HK" },
        BoundingBox = new BoundingBoxGeo(22.13, 113.82, 22.57, 114.44),
    };

    public async Task<List<CoreMesh>> FetchTerrainAsync(
        double lat, double lon, double radiusMeters, CoordinateTransformer transformer, double metersToDoc,
        string cacheDir, Action<string>? logger = null, Action<int, int>? onProgress = null, CancellationToken ct = default)
    {
        // The analysis square's lat/lon corners, projected into EPSG:2326 for the grid extent.
        var crs = EpsgCoordinateTransform.Create(2326);
        // Half-side of the square in degrees: a degree of latitude has a fixed length, while a
        // degree of longitude shrinks with cos(lat). For a radius of 1000 m at 22.3° N, dLat ≈
        // 0.00898° and dLon ≈ 0.00971°.
        var dLat = radiusMeters / 111319.0;
        var dLon = radiusMeters / (111319.0 * Math.Cos(lat * Math.PI / 180.0));
        double minLon = lon - dLon, maxLon = lon + dLon, minLat = lat - dLat, maxLat = lat + dLat;
        // All four corners are projected and the min/max taken, because a lat/lon rectangle is not
        // axis-aligned in the projected grid and two corners alone could cut part of it off.
        crs.FromWgs84(minLon, minLat, out var swE, out var swN);
        crs.FromWgs84(maxLon, minLat, out var seE, out var seN);
        crs.FromWgs84(minLon, maxLat, out var nwE, out var nwN);
        crs.FromWgs84(maxLon, maxLat, out var neE, out var neN);
        double minE = Math.Min(Math.Min(swE, seE), Math.Min(nwE, neE));
        double maxE = Math.Max(Math.Max(swE, seE), Math.Max(nwE, neE));
        double minN = Math.Min(Math.Min(swN, seN), Math.Min(nwN, neN));
        double maxN = Math.Max(Math.Max(swN, seN), Math.Max(nwN, neN));

        // The index is queried with the geographic box, not the projected one.
        var tiles = await QueryTilesAsync(minLon, minLat, maxLon, maxLat, logger, ct);
        if (tiles.Count == 0)
        {
            logger?.Invoke("HK LiDAR DTM: tile index returned no coverage");
            return new List<CoreMesh>();
        }
        logger?.Invoke($"HK LiDAR DTM: reading {tiles.Count} CEDD 0.5 m tiles");
        Directory.CreateDirectory(cacheDir);

        // List<T> is not thread-safe, so the parallel loaders add to it under a lock on the list
        // itself.
        var loaded = new List<TileRaster>(tiles.Count);
        int done = 0;
        using var gate = new SemaphoreSlim(MaxConcurrentDownloads);
        // Each tile runs on its own task but waits on the gate first. Progress is reported in
        // finally, so the count still reaches tiles.Count when tiles fail to load. Cancellation
        // surfaces as an exception from WhenAll.
        await Task.WhenAll(tiles.ConvertAll(tile => Task.Run(async () =>
        {
            await gate.WaitAsync(ct);
            try
            {
                ct.ThrowIfCancellationRequested();
                var raster = await LoadTileAsync(tile, cacheDir, ct);
                if (raster != null) { lock (loaded) loaded.Add(raster); }
            }
            finally { gate.Release(); onProgress?.Invoke(Interlocked.Increment(ref done), tiles.Count); }
        }, ct)));
        if (loaded.Count == 0)
        {
            logger?.Invoke("HK LiDAR DTM: no tiles decoded");
            return new List<CoreMesh>();
        }

        // Mosaic onto one grid. Tile origins are top-left; nodata samples are skipped by
        // blitting and covered by the fill below.
        double pixelSize = loaded[0].PixelSize;
        // The mosaic uses the first decoded tile's pixel size, and any tile that differs from it
        // by more than 1e-6 m aborts the whole fetch.
        foreach (var tile in loaded)
        {
            if (Math.Abs(tile.PixelSize - pixelSize) > 1e-6) { logger?.Invoke("HK LiDAR DTM: mixed pixel sizes, aborting"); return new List<CoreMesh>(); }
        }
        // Columns count eastward and rows count southward, so northing is negated before snapping;
        // floor on the minimum and ceiling on the maximum widen the window outward to whole
        // pixels. With 0.5 m pixels, minE 830000.2 and maxE 830010.0 give columns 1660000 to
        // 1660020, a width of 20; maxN 820000.3 gives row -1640001 and originN 820000.5.
        int minIe = (int)Math.Floor(minE / pixelSize), maxIe = (int)Math.Ceiling(maxE / pixelSize);
        int minIn = (int)Math.Floor(-maxN / pixelSize), maxIn = (int)Math.Ceiling(-minN / pixelSize);
        double originE = minIe * pixelSize;
        double originN = -minIn * pixelSize;
        int width = maxIe - minIe, height = maxIn - minIn;
        if (width < 2 || height < 2) return new List<CoreMesh>();

        // NaN marks cells that no tile reached. Where tiles overlap, a tile later in loaded
        // overwrites an earlier one, and loaded holds tiles in the order their loads finished.
        var grid = new float[width * height];
        Array.Fill(grid, float.NaN);
        foreach (var tile in loaded)
        {
            BlitTile(tile, grid, width, height, originE, originN, pixelSize);
        }
        // Filling runs after counting, so the count below sees only real samples and the
        // quarter-valid check judges actual coverage.

        int valid = 0; float minZ = float.MaxValue, maxZ = float.MinValue;
        for (int i = 0; i < grid.Length; i++)
        {
            float z = grid[i];
            if (float.IsNaN(z) || z < NodataMin || z > NodataMax) continue;
            valid++; if (z < minZ) minZ = z;
            if (z > maxZ) maxZ = z;
        }
        // For a 100×100 grid, at least 2500 of the 10000 cells must hold real heights or the
        // window is dropped; integer division rounds the threshold down.
        if (valid < grid.Length / 4) { logger?.Invoke("HK LiDAR DTM: window had too few valid samples"); return new List<CoreMesh>(); }
        // Because valid is at least 1 here, every NaN or out-of-range cell gets replaced, and the
        // simplifier receives a fully finite grid.
        FillNodata(grid);
        logger?.Invoke(string.Format(CultureInfo.InvariantCulture, "HK LiDAR DTM: {0}×{1} grid at {2:0.#} m ({3:0.#}–{4:0.#} m HKPD)", width, height, pixelSize, minZ, maxZ));

        // Grid corners -> WGS84 -> metres.
        double eMin = originE, eMax = originE + width * pixelSize;
        double nTop = originN, nBottom = originN - height * pixelSize;
        crs.ToWgs84(eMin, nTop, out var nwLon, out var nwLat);
        crs.ToWgs84(eMax, nTop, out var neLon, out var neLat);
        crs.ToWgs84(eMin, nBottom, out var swLon, out var swLat);
        crs.ToWgs84(eMax, nBottom, out var seLon, out var seLat);
        var nw = CoordinateTransformer.GeographicToUtm(nwLon, nwLat, transformer);
        var ne = CoordinateTransformer.GeographicToUtm(neLon, neLat, transformer);
        var sw = CoordinateTransformer.GeographicToUtm(swLon, swLat, transformer);
        var se = CoordinateTransformer.GeographicToUtm(seLon, seLat, transformer);
        // Corners are packed as x,y pairs in the order NW, NE, SW, SE, matching the grid's rows
        // from top to bottom.
        var corners = new double[] { nw.X, nw.Y, ne.X, ne.Y, sw.X, sw.Y, se.X, se.Y };

        // A non-positive configured error falls back to 0.05 m.
        float tol = TerrainSimplifySettings.MaxError;
        if (tol <= 0f) tol = 0.05f;
        var mesh = CoreMesh.SimplifyTerrainGrid(grid, width, height, corners, metersToDoc, tol, true);
        if (mesh == null) return new List<CoreMesh>();
        var inv = CultureInfo.InvariantCulture;
        // Corner coordinates and grid size are stored as invariant-culture strings, so they read
        // back the same under any locale.
        mesh.Metadata["TerrainNwLon"] = nwLon.ToString(inv); mesh.Metadata["TerrainNwLat"] = nwLat.ToString(inv);
        mesh.Metadata["TerrainNeLon"] = neLon.ToString(inv); mesh.Metadata["TerrainNeLat"] = neLat.ToString(inv);
        mesh.Metadata["TerrainSwLon"] = swLon.ToString(inv); mesh.Metadata["TerrainSwLat"] = swLat.ToString(inv);
        mesh.Metadata["TerrainSeLon"] = seLon.ToString(inv); mesh.Metadata["TerrainSeLat"] = seLat.ToString(inv);
        mesh.Metadata["GridWidth"] = width.ToString(inv);
        mesh.Metadata["GridHeight"] = height.ToString(inv);
        return new List<CoreMesh> { mesh };
    }

    /// <summary>Tile-index query URL for an ArcGIS envelope (WGS84 lon/lat order).</summary>
    internal static string BuildTileQueryUrl(double minLon, double minLat, double maxLon, double maxLat)
    {
        // The envelope order is xmin,ymin,xmax,ymax, so longitude comes before latitude. The
        // invariant culture keeps decimal points and the escaping encodes the commas. With
        // inSR=4326 the service reads the envelope as WGS84, and returnGeometry=false limits the
        // reply to attributes.
        var envelope = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", minLon, minLat, maxLon, maxLat);
        return TileIndexUrl + "?geometry=" + Uri.EscapeDataString(envelope) +
               "&geometryType=esriGeometryEnvelope&inSR=4326&spatialRel=esriSpatialRelIntersects" +
               "&outFields=TILE_NAME,FILENAME,URL&returnGeometry=false&f=json";
    }

    /// <summary>
    /// A network error or a non-JSON body is logged and gives an empty list, as does a reply with
    /// no features array; FetchTerrainAsync reports any empty list as no coverage. Features lacking
    /// TILE_NAME or URL are skipped.
    /// </summary>
    private async Task<List<TileRef>> QueryTilesAsync(double minLon, double minLat, double maxLon, double maxLat, Action<string>? logger, CancellationToken ct)
    {
        var url = BuildTileQueryUrl(minLon, minLat, maxLon, maxLat);
        string json;
        try { json = await Http.GetStringAsync(url, ct); }
        catch (Exception ex) { logger?.Invoke("HK LiDAR DTM: tile index failed (" + ex.Message + ")"); return new List<TileRef>(); }
        JObject doc;
        try { doc = JObject.Parse(json); }
        catch { logger?.Invoke("HK LiDAR DTM: tile index was not JSON"); return new List<TileRef>(); }
        if (doc["features"] is not JArray features) return new List<TileRef>();
        var tiles = new List<TileRef>();
        foreach (var feature in features)
        {
            var attrs = feature["attributes"];
            var name = (string?)attrs?["TILE_NAME"];
            var href = (string?)attrs?["URL"];
            if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(href))
                tiles.Add(new TileRef(name, href));
        }
        return tiles;
    }

    /// <summary>
    /// Name feeds the cache file names; Url is where the tile's zip is downloaded from.
    /// </summary>
    private readonly record struct TileRef(string Name, string Url);

    /// <summary>One decoded CEDD tile: placement in HK80 (metres) and its float grid.</summary>
    private sealed class TileRaster
    {
        /// <summary>
        /// OriginE/OriginN are the tile's top-left corner in metres. Elevations is row-major with
        /// Width columns, and row 0 is the northern edge, as BlitTile reads it.
        /// </summary>
        public TileRaster(double originE, double originN, double pixelSize, int width, int height, float[] elevations)
        {
            OriginE = originE; OriginN = originN; PixelSize = pixelSize; Width = width; Height = height; Elevations = elevations;
        }

        public double OriginE { get; }
        public double OriginN { get; }
        public double PixelSize { get; }
        public int Width { get; }
        public int Height { get; }
        public float[] Elevations { get; }
    }

    /// <summary>
    /// Returns null when the download, unzip, tag read or decode fails, or when the decoded size
    /// disagrees with the tagged size; FetchTerrainAsync then leaves that tile out.
    /// </summary>
    private static async Task<TileRaster?> LoadTileAsync(TileRef tile, string cacheDir, CancellationToken ct)
    {
        // Use the cached tif when present; otherwise download the zip (cached as well)
        // and unpack it.
        var tifPath = Path.Combine(cacheDir, "hk_cedd_" + Sanitize(tile.Name) + ".tif");
        byte[]? tiff;
        // Cached files of 1024 bytes or less are treated as absent and rebuilt from the zip.
        if (File.Exists(tifPath) && new FileInfo(tifPath).Length > 1024)
        {
            tiff = await File.ReadAllBytesAsync(tifPath, ct);
        }
        else
        {
            var zipPath = Path.Combine(cacheDir, "hk_cedd_" + Sanitize(tile.Name) + ".zip");
            var zip = await TileDownloadHelper.FetchWithCacheAsync(Http, tile.Url, zipPath, null, null, null, "HK LiDAR DTM", ct);
            // Bodies under 64 bytes are rejected without trying to unzip them.
            if (zip == null || zip.Length < 64) return null;
            tiff = ExtractTiff(zip);
            if (tiff == null) return null;
            // A failed cache write is ignored; the tile still loads from memory this time.
            // The bytes go to a temporary file first and are moved into place only when complete.
            var tmpPath = tifPath + ".tmp";
            // File.Move with overwrite set to true replaces any existing tif at the final path.
            try { await File.WriteAllBytesAsync(tmpPath, tiff, ct); File.Move(tmpPath, tifPath, true); }
            catch { try { File.Delete(tmpPath); } catch { } }
        }
        // Placement comes from the TIFF tags and the heights from DecodeGeoTiffElevations, and
        // both must agree on width and height.
        if (!TryReadPlacement(tiff, out var width, out var height, out var originE, out var originN, out var pixelSize))
            return null;
        var elevations = CoreMesh.DecodeGeoTiffElevations(tiff, out var decW, out var decH);
        if (elevations == null || decW != width || decH != height) return null;
        return new TileRaster(originE, originN, pixelSize, width, height, elevations);
    }

    /// <summary>Copy one tile's decodable pixels into the mosaic grid.</summary>
    private static void BlitTile(TileRaster tile, float[] grid, int width, int height, double originE, double originN, double pixelSize)
    {
        // Each source pixel is mapped by its centre, half a pixel in from the tile edge, so floor
        // lands it in a single grid cell instead of wavering on a shared edge.
        for (int ky = 0; ky < tile.Height; ky++)
        {
            double north = tile.OriginN - (ky + 0.5) * tile.PixelSize;
            int gy = (int)Math.Floor((originN - north) / pixelSize);
            // Casting to uint turns a negative index into a huge one, so one comparison rejects
            // both sides of the grid.
            if ((uint)gy >= (uint)height) continue;
            for (int kx = 0; kx < tile.Width; kx++)
            {
                double east = tile.OriginE + (kx + 0.5) * tile.PixelSize;
                int gx = (int)Math.Floor((east - originE) / pixelSize);
                if ((uint)gx >= (uint)width) continue;
                float v = tile.Elevations[ky * tile.Width + kx];
                // Nodata pixels are skipped and leave the cell as it was, either NaN or an earlier
                // tile's height.
                if (float.IsNaN(v) || v < NodataMin || v > NodataMax) continue;
                grid[gy * width + gx] = v;
            }
        }
    }

    /// <summary>Replace every nodata sample with the mean of the valid samples.</summary>
    private static void FillNodata(float[] grid)
    {
        // Two passes: the first sums the valid samples, and the second writes their mean into
        // every other cell. With heights 10 and 20 and two NaN cells, the grid becomes 10, 20, 15,
        // 15.
        double sum = 0;
        int count = 0;
        for (int i = 0; i < grid.Length; i++)
        {
            float v = grid[i];
            if (float.IsFinite(v) && v >= NodataMin && v <= NodataMax) { sum += v; count++; }
        }
        // With no valid samples the grid is left untouched.
        if (count == 0) return;
        float mean = (float)(sum / count);
        for (int i = 0; i < grid.Length; i++)
        {
            float v = grid[i];
            if (!float.IsFinite(v) || v < NodataMin || v > NodataMax) grid[i] = mean;
        }
    }

    /// <summary>Find ZIP's first .tif member and return its bytes.</summary>
    private static byte[]? ExtractTiff(byte[] zipBytes)
    {
        try
        {
            // With leaveOpen set to false, disposing the archive also disposes its memory stream.
            using var archive = new ZipArchive(new MemoryStream(zipBytes, writable: false), ZipArchiveMode.Read, leaveOpen: false);
            foreach (var entry in archive.Entries)
            {
                // Entries are tried in archive order, and the first name ending in .tif or .tiff,
                // in any case, wins.
                if (!entry.FullName.EndsWith(".tif", StringComparison.OrdinalIgnoreCase) &&
                    !entry.FullName.EndsWith(".tiff", StringComparison.OrdinalIgnoreCase))
                    continue;
                using var stream = entry.Open();
                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }
        catch { return null; }
        return null;
    }

    /// <summary>
    /// Little-endian TIFF IFD scan: image dimensions, the ModelTiepoint origin and the
    /// ModelPixelScale pixel size. Returns false on anything that is not a plain
    /// little-endian TIFF with positive pixel scales.
    /// </summary>
    internal static bool TryReadPlacement(byte[] tiff, out int width, out int height, out double originE,
        out double originN, out double pixelSize)
    {
        width = height = 0; originE = originN = pixelSize = 0;
        if (tiff == null || tiff.Length < 8) return false;
        // Requires the "II" little-endian byte order mark followed by the TIFF value 42, so
        // big-endian files return false.
        if (tiff[0] != (byte)'I' || tiff[1] != (byte)'I') return false;
        if (BinaryPrimitives.ReadUInt16LittleEndian(tiff.AsSpan(2)) != 42) return false;
        // Bytes 4–7 hold the offset of the first image file directory, which starts with a 16-bit
        // entry count; only this first directory is scanned.
        int ifd = (int)BinaryPrimitives.ReadUInt32LittleEndian(tiff.AsSpan(4));
        if (ifd < 0 || ifd + 2 > tiff.Length) return false;
        int count = BinaryPrimitives.ReadUInt16LittleEndian(tiff.AsSpan(ifd));
        int pos = ifd + 2;
        double sx = 0, sy = 0, tx = 0, ty = 0;
        bool hasScale = false, hasTie = false;
        for (int i = 0; i < count; i++)
        {
            // Each entry is 12 bytes: tag, field type, value count, and a 4-byte value or an
            // offset to the values.
            if (pos + 12 > tiff.Length) return false;
            ushort tag = BinaryPrimitives.ReadUInt16LittleEndian(tiff.AsSpan(pos));
            ushort type = BinaryPrimitives.ReadUInt16LittleEndian(tiff.AsSpan(pos + 2));
            uint cnt = BinaryPrimitives.ReadUInt32LittleEndian(tiff.AsSpan(pos + 4));
            uint val = BinaryPrimitives.ReadUInt32LittleEndian(tiff.AsSpan(pos + 8));
            pos += 12;
            if (tag == TagImageWidth) width = ReadShortOrLong(tiff, type, val);
            else if (tag == TagImageLength) height = ReadShortOrLong(tiff, type, val);
            else if (tag == TagModelPixelScale && type == 12 && cnt >= 2)
            {
                int o = (int)val;
                if (o + 16 > tiff.Length) return false;
                sx = BitConverter.ToDouble(tiff, o); sy = BitConverter.ToDouble(tiff, o + 8); hasScale = true;
            }
            else if (tag == TagModelTiepoint && type == 12 && cnt >= 6)
            {
                // A tie point is six doubles, raster I, J, K followed by model X, Y, Z. Bytes 24
                // and 32 from the offset are model X and Y, which are taken here as the tile's
                // top-left corner.
                int o = (int)val;
                if (o + 48 > tiff.Length) return false;
                tx = BitConverter.ToDouble(tiff, o + 24); ty = BitConverter.ToDouble(tiff, o + 32); hasTie = true;
            }
        }
        if (width < 2 || height < 2 || !hasScale || !hasTie) return false;
        // Writing !(x > 0) also rejects NaN. Only the X scale becomes pixelSize; the Y scale is
        // checked but not used further.
        if (!(sx > 0) || !(sy > 0)) return false;
        originE = tx; originN = ty; pixelSize = sx;
        return true;
    }

    private static int ReadShortOrLong(byte[] tiff, ushort type, uint value)
    {
        // In a little-endian file a single SHORT sits in the low 16 bits of the value field; any
        // other type returns the raw 32-bit field.
        if (type == 3) return (int)(value & 0xFFFF); // SHORT, single value packed in Value
        return (int)value;
    }

    private static string Sanitize(string name)
    {
        // Each character that is invalid in a file name on this platform becomes '_', so "a/b"
        // becomes "a_b" in the cache name.
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name;
    }
}
