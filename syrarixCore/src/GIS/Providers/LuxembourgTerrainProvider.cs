/*
 * Fetches a square of Luxembourg terrain heights around a WGS84 point from one remote GeoTIFF and
 * turns it into a single simplified mesh. FetchTerrainAsync projects the query box into EPSG:2169
 * and converts it to a pixel window. It then loads the file's tile offset and byte-count tables,
 * which are cached on disk and in static arrays. Next it range-reads each 128×128 tile that
 * overlaps the window, LZW-decodes it, and copies its float64 heights into a shared float grid. If
 * at least a quarter of the samples are valid, gaps are filled with their mean height and the
 * window's four corners are mapped into the caller's frame for simplification.
 * EnsureTileIndexAsync must succeed before any tile is blitted, because BlitInternalTileAsync
 * reads the static index arrays it publishes.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using syrarix.Core.GIS.CityGml;
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;

namespace syrarix.Core.GIS.Providers
{
    /// <summary>
    /// Luxembourg terrain from the ACT 2024 aerial-LiDAR DTM (0.5 m, LUREF/LUX Lambert, EPSG:2169,
    /// <c>download.data.public.lu</c> open data).
    /// </summary>
    /// <remarks>
    /// Each tile is decoded with both LZW code-width variants and the result whose size is
    /// nearest the expected 128×128 little-endian float64 block wins.
    /// </remarks>
    public class LuxembourgTerrainProvider : ITerrainProvider
    {
        /// <summary>
        /// Every HTTP request made here is a byte-range GET against this single file; nothing else
        /// is downloaded.
        /// </summary>
        internal const string CogUrl =
            "https://download.data.public.lu/resources/bd-l-lidar2024-releve-3d-du-territoire-luxembourgeois/"
            + "20241223-093912/MNT_Lidar2024.tif";

        internal const double TiepointEasting = 48880.5; // EPSG:2169 easting of the west edge
        internal const double TiepointNorthing = 138809.0; // EPSG:2169 northing of the north edge
        /// <summary>
        /// Metres per pixel on both axes. Columns grow eastward from TiepointEasting and rows grow
        /// southward from TiepointNorthing, so row 0 is the north edge.
        /// </summary>
        internal const double PixelSize = 0.5;
        /// <summary>
        /// Raster size in pixels, used only to clip the pixel window in TryPixelWindow.
        /// </summary>
        internal const int ImageWidth = 114617;
        internal const int ImageLength = 163687;

        private const int TileWidth = 128;
        private const int TileLength = 128;
        private const int TilesAcross = 896; // ceil(114617 / 128)
        /// <summary>
        /// 896 tiles across times 1279 tile rows, where 1279 is ceil(163687 / 128). This is the
        /// length of both index tables and the bound that tile indices are checked against.
        /// </summary>
        private const int TileCount = 1145984;
        // Byte positions of the tile tables inside the COG.
        private const long TileOffsetsFileOffset = 4484L;
        private const long TileByteCountsFileOffset = 9172356L;
        private const int MaxConcurrentTileReads = 8;
        /// <summary>
        /// Samples outside [NodataMin, NodataMax] are treated as missing. The same bounds are
        /// applied when blitting, counting and filling.
        /// </summary>
        private const float NodataMin = -50f;
        private const float NodataMax = 2000f;

        /// <summary>
        /// One client is shared by all instances and calls, so connections are reused across tile
        /// reads.
        /// </summary>
        private static readonly HttpClient Http = CreateClient();
        private static readonly object IndexLock = new object();
        /// <summary>
        /// Loaded once per process and then shared by every call. Both arrays are read and written
        /// only under IndexLock.
        /// </summary>
        private static long[] _tileOffsets;
        private static int[] _tileByteCounts;

        private static HttpClient CreateClient()
        {
            // Tile payloads are already compressed inside the TIFF; no transport decompression.
            var handler = new HttpClientHandler { AutomaticDecompression = System.Net.DecompressionMethods.None };
            // The two-minute timeout covers the large index-table downloads as well as the
            // single-tile reads.
            var c = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(2) };
            c.DefaultRequestHeaders.Add("User-Agent", "syrarix/1.0");
            return c;
        }

        public async Task<List<CoreMesh>> FetchTerrainAsync(double lat, double lon, double radiusMeters,
            CoordinateTransformer transformer, double metersToDoc, string cacheDir,
            Action<string> logger = null, Action<int, int> onProgress = null,
            CancellationToken ct = default)
        {
            // ---- 1. window ----
            EpsgCoordinateTransform crs = EpsgCoordinateTransform.Create(2169); // LUREF/LUX Lambert
            // A fixed 111319 m per degree approximates the box in degrees. For a 500 m radius,
            // dLat ≈ 0.00449°, and at latitude 49.6° (cos ≈ 0.648) dLon ≈ 0.00693°.
            double dLat = radiusMeters / 111319.0;
            double dLon = radiusMeters / (111319.0 * Math.Cos(lat * Math.PI / 180.0));
            // All four corners are projected because the Lambert grid is not aligned with lat/lon.
            // The window is their min/max envelope, so it slightly over-covers the requested
            // square.
            crs.FromWgs84(lon - dLon, lat - dLat, out double n00, out double e00);
            crs.FromWgs84(lon + dLon, lat - dLat, out double n10, out double e10);
            crs.FromWgs84(lon - dLon, lat + dLat, out double n01, out double e01);
            crs.FromWgs84(lon + dLon, lat + dLat, out double n11, out double e11);
            double nMin = Math.Min(Math.Min(n00, n10), Math.Min(n01, n11));
            double nMax = Math.Max(Math.Max(n00, n10), Math.Max(n01, n11));
            double eMin = Math.Min(Math.Min(e00, e10), Math.Min(e01, e11));
            double eMax = Math.Max(Math.Max(e00, e10), Math.Max(e01, e11));

            if (!TryPixelWindow(nMin, nMax, eMin, eMax, out int col0, out int col1, out int row0, out int row1))
            {
                logger?.Invoke("ACT terrain: query is outside the 2024 DTM");
                return new List<CoreMesh>();
            }
            // col1 and row1 are exclusive, so these are exact sample counts, and each is at least
            // 2 after TryPixelWindow.
            int width = col1 - col0, height = row1 - row0;

            // ---- 2. tile index (cached on disk; needed so we can range-read only our tiles) ----
            if (!await EnsureTileIndexAsync(cacheDir, logger, ct))
            {
                logger?.Invoke("ACT terrain: failed to read COG tile index");
                return new List<CoreMesh>();
            }

            // Inclusive tile range. For columns 54239..56238, gx0 = 54239/128 = 423 and gx1 =
            // 56238/128 = 439, which gives 17 tiles across.
            int gx0 = col0 / TileWidth, gy0 = row0 / TileLength;
            int gx1 = (col1 - 1) / TileWidth, gy1 = (row1 - 1) / TileLength;
            var needed = new List<(int tx, int ty)>();
            for (int ty = gy0; ty <= gy1; ty++)
                for (int tx = gx0; tx <= gx1; tx++)
                    needed.Add((tx, ty));
            logger?.Invoke($"ACT terrain: reading {needed.Count} LiDAR DTM tiles at 0.5 m");

            // ---- 3. fetch + decompress + blit (cached to disk, read from disk when present) ----
            float[] grid = new float[width * height];
            // Every tile task increments this counter, so it is advanced with Interlocked to keep
            // the progress count exact.
            int done = 0;
            // Caps concurrent range reads and decodes at eight. Each tile writes only its own
            // disjoint cells of grid, so the tasks need no further locking.
            using var gate = new SemaphoreSlim(MaxConcurrentTileReads);
            await Task.WhenAll(needed.ConvertAll(tile => Task.Run(async () =>
            {
                await gate.WaitAsync(ct);
                try { ct.ThrowIfCancellationRequested(); await BlitInternalTileAsync(tile.tx, tile.ty, grid, width, height, col0, row0, cacheDir, ct); }
                finally { gate.Release(); onProgress?.Invoke(Interlocked.Increment(ref done), needed.Count); }
            }, ct)));

            // ---- 4. validity ----
            int valid = 0; float zmin = float.MaxValue, zmax = float.MinValue;
            for (int i = 0; i < grid.Length; i++)
            {
                float v = grid[i];
                // Exact zero is counted as a gap, because cells whose tiles were skipped or
                // missing keep the array's default 0.
                if (!float.IsFinite(v) || v < NodataMin || v > NodataMax || v == 0f) continue;
                valid++;
                if (v < zmin) zmin = v;
                if (v > zmax) zmax = v;
            }
            // Less than a quarter of valid samples means an empty result. The count skips the gaps
            // (0, as in FillNodata) and runs before the fill, so the check judges real coverage.
            if (valid < grid.Length / 4)
            {
                logger?.Invoke("ACT terrain: DTM window had too few valid samples");
                return new List<CoreMesh>();
            }
            // Runs only after the coverage check, so at least a quarter of the cells are real
            // heights and the mean is taken from them.
            FillNodata(grid);
            logger?.Invoke(string.Format(CultureInfo.InvariantCulture, "ACT terrain: {0}×{1} grid at 0.5 m ({2:0.#}–{3:0.#} m)",
                width, height, zmin, zmax));

            // ---- 5. corners + frame ----
            PixelWindowCorners(col0, col1, row0, row1, out double nTop, out double nBot, out double eLeft, out double eRight);
            // The grid is north-up. Row0 maps to the top northing and col0 to the left easting, so
            // these four calls give the NW, NE, SW and SE corners of the sampled area.
            crs.ToWgs84(nTop, eLeft, out double nwLon, out double nwLat);   // pixel col0 = west, row0 = north (north-up DTM)
            crs.ToWgs84(nTop, eRight, out double neLon, out double neLat);
            crs.ToWgs84(nBot, eLeft, out double swLon, out double swLat);
            crs.ToWgs84(nBot, eRight, out double seLon, out double seLat);
            Vector3d nw = CoordinateTransformer.GeographicToUtm(nwLon, nwLat, transformer);
            Vector3d ne = CoordinateTransformer.GeographicToUtm(neLon, neLat, transformer);
            Vector3d sw = CoordinateTransformer.GeographicToUtm(swLon, swLat, transformer);
            Vector3d se = CoordinateTransformer.GeographicToUtm(seLon, seLat, transformer);
            // Corners are passed in NW, NE, SW, SE order as X/Y pairs in the caller's frame. The
            // order has to match the grid's row-major, north-first layout.
            double[] frame = { nw.X, nw.Y, ne.X, ne.Y, sw.X, sw.Y, se.X, se.Y };

            float maxError = TerrainSimplifySettings.MaxError;
            // Falls back to a 0.05 tolerance when the shared setting is zero or negative.
            if (maxError <= 0f) maxError = 0.05f;
            CoreMesh terrain = CoreMesh.SimplifyTerrainGrid(grid, width, height, frame, metersToDoc, maxError, true);
            if (terrain == null) return new List<CoreMesh>();

            CultureInfo inv = CultureInfo.InvariantCulture;
            // Corner coordinates and grid size are stored with the invariant culture, so they
            // parse the same way regardless of locale.
            terrain.Metadata["TerrainNwLon"] = nwLon.ToString(inv);
            terrain.Metadata["TerrainNwLat"] = nwLat.ToString(inv);
            terrain.Metadata["TerrainNeLon"] = neLon.ToString(inv);
            terrain.Metadata["TerrainNeLat"] = neLat.ToString(inv);
            terrain.Metadata["TerrainSwLon"] = swLon.ToString(inv);
            terrain.Metadata["TerrainSwLat"] = swLat.ToString(inv);
            terrain.Metadata["TerrainSeLon"] = seLon.ToString(inv);
            terrain.Metadata["TerrainSeLat"] = seLat.ToString(inv);
            terrain.Metadata["GridWidth"] = width.ToString(inv);
            terrain.Metadata["GridHeight"] = height.ToString(inv);
            return new List<CoreMesh> { terrain };
        }

        // ------------------------------------------------------------------ internal (testable)

        /// <summary>Projected Lambert coordinates → fractional (col, row) in DTM pixels.</summary>
        internal static void ProjectedToPixel(double northing, double easting, out double col, out double row)
        {
            // Inverse of PixelWindowCorners. Easting 48881.5 gives col 2.0, and northing 138808.0
            // gives row 2.0.
            col = (easting - TiepointEasting) / PixelSize;
            row = (TiepointNorthing - northing) / PixelSize;
        }

        /// <summary>Pixel grid covering a projected window, clipped to the raster.</summary>
        internal static bool TryPixelWindow(double nMin, double nMax, double eMin, double eMax,
            out int col0, out int col1, out int row0, out int row1)
        {
            // Floor on the low side and ceiling on the high side make the window cover the whole
            // envelope. Eastings 76000..77000 give columns 54239..56239, and northings
            // 75000..76000 give rows 125618..127618.
            col0 = (int)Math.Floor((eMin - TiepointEasting) / PixelSize);
            col1 = (int)Math.Ceiling((eMax - TiepointEasting) / PixelSize);
            row0 = (int)Math.Floor((TiepointNorthing - nMax) / PixelSize);
            row1 = (int)Math.Ceiling((TiepointNorthing - nMin) / PixelSize);
            // A window starting east of or south of the raster is rejected here. A window lying
            // wholly west or north clamps to a width or height of 1 and fails the final check
            // instead.
            if (col0 >= ImageWidth || row0 >= ImageLength) return false;
            // Start indices are clamped to leave room for at least two samples, and ends are
            // forced past the start. The result is always a grid of at least 2×2 when true is
            // returned.
            col0 = Math.Clamp(col0, 0, ImageWidth - 2);
            col1 = Math.Clamp(col1, col0 + 1, ImageWidth);
            row0 = Math.Clamp(row0, 0, ImageLength - 2);
            row1 = Math.Clamp(row1, row0 + 1, ImageLength);
            return col1 - col0 >= 2 && row1 - row0 >= 2;
        }

        /// <summary>Projected corners of a pixel window (col1/row1 exclusive).</summary>
        internal static void PixelWindowCorners(int col0, int col1, int row0, int row1,
            out double nTop, out double nBot, out double eLeft, out double eRight)
        {
            // Edges are pixel boundaries, not pixel centres. col1 and row1 are exclusive, so
            // eRight and nBot lie on the far edge of the last sampled pixel.
            eLeft = TiepointEasting + col0 * PixelSize;
            eRight = TiepointEasting + col1 * PixelSize;
            nTop = TiepointNorthing - row0 * PixelSize;
            nBot = TiepointNorthing - row1 * PixelSize;
        }

        // ------------------------------------------------------------------ tile index

        private static async Task<bool> EnsureTileIndexAsync(string cacheDir, Action<string> logger, CancellationToken ct)
        {
            // Fast path: once both tables are published, later calls skip all disk and network
            // work.
            lock (IndexLock) { if (_tileOffsets != null && _tileByteCounts != null) return true; }

            Directory.CreateDirectory(cacheDir);
            string offsetsPath = Path.Combine(cacheDir, "lu_mnt2024_offsets.bin");
            string countsPath = Path.Combine(cacheDir, "lu_mnt2024_counts.bin");
            // A cached file is reused only when it holds at least the full table, so a truncated
            // file triggers a fresh download.
            byte[] offsetBytes = TryReadFile(offsetsPath, TileCount * 8);
            byte[] countBytes = TryReadFile(countsPath, TileCount * 4);
            if (offsetBytes == null)
            {
                logger?.Invoke("ACT terrain: caching COG tile offsets");
                // The range end is inclusive, hence the -1L. The table holds TileCount
                // little-endian 64-bit offsets.
                offsetBytes = await FetchRangeAsync(TileOffsetsFileOffset, TileOffsetsFileOffset + TileCount * 8L - 1L, ct);
                // A short or failed read aborts without caching, so a partial table is never
                // written to disk.
                if (offsetBytes == null || offsetBytes.Length < TileCount * 8) return false;
                TryWriteFile(offsetsPath, offsetBytes);
            }
            if (countBytes == null)
            {
                logger?.Invoke("ACT terrain: caching COG tile byte counts");
                countBytes = await FetchRangeAsync(TileByteCountsFileOffset, TileByteCountsFileOffset + TileCount * 4L - 1L, ct);
                if (countBytes == null || countBytes.Length < TileCount * 4) return false;
                TryWriteFile(countsPath, countBytes);
            }

            var offsets = new long[TileCount];
            var counts = new int[TileCount];
            // Both tables are decoded before anything is published, so readers never see one table
            // without the other.
            for (int i = 0; i < TileCount; i++)
            {
                offsets[i] = BinaryPrimitives.ReadInt64LittleEndian(offsetBytes.AsSpan(i * 8));
                counts[i] = BinaryPrimitives.ReadInt32LittleEndian(countBytes.AsSpan(i * 4));
            }
            lock (IndexLock) { _tileOffsets = offsets; _tileByteCounts = counts; }
            return true;
        }

        // ------------------------------------------------------------------ tile blit

        private static async Task BlitInternalTileAsync(int tx, int ty, float[] grid, int width, int height,
            int col0, int row0, string cacheDir, CancellationToken ct)
        {
            // Tiles are numbered row-major. Tile (423, 980) is index 980 × 896 + 423.
            int ti = ty * TilesAcross + tx;
            if (ti < 0 || ti >= TileCount) return;
            long offset;
            int length;
            lock (IndexLock) { offset = _tileOffsets[ti]; length = _tileByteCounts[ti]; }
            // A zero offset or length marks a tile with no stored data. Its cells stay 0 and are
            // later counted as gaps and filled.
            if (length <= 0 || offset <= 0) return;

            string tileCache = Path.Combine(cacheDir, $"lu_mnt2024_{ti}.z");
            // A minimum length of 1 means any non-empty cached tile file is trusted as the raw
            // compressed bytes.
            byte[] data = TryReadFile(tileCache, 1);
            if (data == null)
            {
                data = await FetchRangeAsync(offset, offset + length - 1L, ct);
                if (data == null) return;
                TryWriteFile(tileCache, data);
            }

            // 128 × 128 × float64.
            const int expectedLength = TileWidth * TileLength * sizeof(double);
            // Both code-width variants are decoded because the stream may follow either
            // convention. The output whose length is nearer 131072 bytes is kept.
            byte[] exact = DecompressLzw(data, 0, data.Length, earlyChange: false);
            byte[] early = DecompressLzw(data, 0, data.Length, earlyChange: true);
            byte[] bytes = PickCloser(exact, early, expectedLength);
            if (bytes == null || bytes.Length < 8) return;

            int xOrigin = tx * TileWidth, yOrigin = ty * TileLength;
            // This clips the tile to the window. With col0 = 54239, tile 423 starts at 54144, so
            // tColStart = 95, tColEnd = min(128, 2095) = 128, and gColBase = 0.
            int tColStart = Math.Max(0, col0 - xOrigin), tRowStart = Math.Max(0, row0 - yOrigin);
            int tColEnd = Math.Min(TileWidth, col0 + width - xOrigin), tRowEnd = Math.Min(TileLength, row0 + height - yOrigin);
            if (tColStart >= tColEnd || tRowStart >= tRowEnd) return;
            int gColBase = xOrigin + tColStart - col0, gRowBase = yOrigin + tRowStart - row0;

            for (int tRow = tRowStart; tRow < tRowEnd; tRow++)
            {
                int gRow = gRowBase + (tRow - tRowStart);
                if ((uint)gRow >= (uint)height) continue;
                for (int tCol = tColStart; tCol < tColEnd; tCol++)
                {
                    int gCol = gColBase + (tCol - tColStart);
                    if ((uint)gCol >= (uint)width) continue;
                    int byteIndex = (tRow * TileWidth + tCol) * 8;
                    // A short decode leaves its trailing cells untouched rather than reading past
                    // the buffer.
                    if (byteIndex + 8 > bytes.Length) continue;
                    double v = BinaryPrimitives.ReadDoubleLittleEndian(bytes.AsSpan(byteIndex));
                    // Out-of-range values are skipped here. The cell keeps 0, so validity counting
                    // and FillNodata treat it as a gap.
                    if (!double.IsFinite(v) || v < NodataMin || v > NodataMax) continue;
                    grid[gRow * width + gCol] = (float)v;
                }
            }
        }

        /// <summary>Of the two codec decodings, keep the one whose size is nearer the expected block.</summary>
        private static byte[] PickCloser(byte[] a, byte[] b, int expected)
        {
            int da = a == null ? int.MaxValue : Math.Abs(a.Length - expected);
            int db = b == null ? int.MaxValue : Math.Abs(b.Length - expected);
            if (da == int.MaxValue && db == int.MaxValue) return null;
            // On a tie the first argument wins, which is the non-early-change decoding at its call
            // site.
            return da <= db ? a : b;
        }

        private static void FillNodata(float[] grid)
        {
            double sum = 0; int n = 0;
            for (int i = 0; i < grid.Length; i++)
            {
                float v = grid[i];
                // The gap test matches the validity count in FetchTerrainAsync, including zero.
                // The mean covers only genuine samples.
                if (!float.IsFinite(v) || v < NodataMin || v > NodataMax || v == 0f) continue;
                sum += v; n++;
            }
            // With no valid samples the grid is left unchanged.
            if (n == 0) return;
            float meanZ = (float)(sum / n);
            for (int i = 0; i < grid.Length; i++)
            {
                float v = grid[i];
                if (!float.IsFinite(v) || v < NodataMin || v > NodataMax || v == 0f) grid[i] = meanZ;
            }
        }

        private static async Task<byte[]> FetchRangeAsync(long from, long to, CancellationToken ct)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, CogUrl);
            request.Headers.Range = new RangeHeaderValue(from, to);
            using HttpResponseMessage response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            // 206 is accepted explicitly, and any other 2xx status is accepted through
            // IsSuccessStatusCode. Every other status yields null, which callers treat as a failed
            // read.
            if (response.StatusCode != System.Net.HttpStatusCode.PartialContent && !response.IsSuccessStatusCode) return null;
            return await response.Content.ReadAsByteArrayAsync(ct);
        }

        private static byte[] TryReadFile(string path, int minLength)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var fi = new FileInfo(path);
                // Files shorter than minLength count as a cache miss. Any I/O exception below also
                // becomes null, so the caller falls back to a download.
                if (fi.Length < minLength) return null;
                return File.ReadAllBytes(path);
            }
            catch
            {
                return null;
            }
        }

        private static void TryWriteFile(string path, byte[] data)
        {
            // A failed write only means the data is fetched again next time.
            try { File.WriteAllBytes(path, data); }
            catch { /* cache is best-effort */ }
        }

        // ------------------------------------------------------------------ TIFF LZW

        /// <summary>
        /// TIFF LZW decoder (MSB-first, variable-width codes from 9 to 12 bits).
        /// </summary>
        /// <remarks>With <paramref name="earlyChange"/> the code width grows one dictionary entry
        /// sooner, at <c>(1 &lt;&lt; n) - 1</c> instead of <c>1 &lt;&lt; n</c>.</remarks>
        private static byte[] DecompressLzw(byte[] input, int offset, int length, bool earlyChange)
        {
            if (input == null || offset < 0 || length <= 0 || offset + length > input.Length) return null;

            // Initial capacity is a guess of four output bytes per input byte. The list grows as
            // needed.
            var output = new List<byte>(length * 4);
            int bitPos = offset * 8;
            int bitsEnd = (offset + length) * 8;
            const int clearCode = 256, eoiCode = 257, firstCode = 258;
            int codeBits = 9;
            var dict = new List<byte[]>(4096);
            // Codes 0-255 are single bytes. 256 and 257 are the clear and end codes and get empty
            // placeholders, so new entries start at index 258.
            for (int i = 0; i < firstCode; i++)
                dict.Add(i < 256 ? new[] { (byte)i } : Array.Empty<byte>());
            byte[] prev = null;

            while (bitPos + codeBits <= bitsEnd)
            {
                int code = ReadBitsMsb(input, bitPos, codeBits);
                bitPos += codeBits;
                if (code == eoiCode) break;
                if (code == clearCode)
                {
                    // A clear code drops every learned entry, returns to 9-bit codes and forgets
                    // the previous string, so the next code must be a literal or fails.
                    dict.RemoveRange(firstCode, dict.Count - firstCode);
                    codeBits = 9;
                    prev = null;
                    continue;
                }

                byte[] entry;
                if (code < dict.Count) entry = dict[code];
                else if (code == dict.Count && prev != null)
                {
                    entry = new byte[prev.Length + 1];
                    Array.Copy(prev, entry, prev.Length);
                    entry[prev.Length] = prev[0];
                }
                else break; // corrupt stream

                output.AddRange(entry);
                // The dictionary stops growing at 4096 entries, which matches the 12-bit code
                // limit.
                if (prev != null && dict.Count < 4096)
                {
                    var combo = new byte[prev.Length + 1];
                    Array.Copy(prev, combo, prev.Length);
                    combo[prev.Length] = entry[0];
                    dict.Add(combo);

                    // Without early change, the width grows to 10 bits when the dictionary reaches
                    // 512 entries. With early change it grows at 511 entries, one code sooner.
                    int threshold = earlyChange ? (1 << codeBits) - 1 : (1 << codeBits);
                    if (dict.Count >= threshold && codeBits < 12) codeBits++;
                }
                prev = entry;
            }
            // Empty output returns null, which PickCloser scores as infinitely far from the
            // expected size.
            return output.Count > 0 ? output.ToArray() : null;
        }

        /// <summary>Reads an N-bit value MSB-first starting at an absolute bit offset.</summary>
        private static int ReadBitsMsb(byte[] data, int bitPos, int numBits)
        {
            int result = 0;
            for (int i = 0; i < numBits; i++)
            {
                int byteIndex = (bitPos + i) >> 3;
                // Bits are taken from the high end of each byte first. Starting at bitPos 3 with 9
                // bits reads bits 4..0 of byte 0 and then bits 7..4 of byte 1.
                int bitInByte = 7 - ((bitPos + i) & 7);
                // Bits past the end of data read as 0 rather than throwing.
                if (byteIndex < data.Length)
                    result = (result << 1) | ((data[byteIndex] >> bitInByte) & 1);
            }
            return result;
        }

        /// <summary>
        /// Declares this provider's identifier, terrain category, priority, country code and
        /// geographic bounding box for provider selection.
        /// </summary>
        public ProviderCoverage Coverage { get; } = new ProviderCoverage
        {
            ProviderId = "lu-act-terrain",
            DisplayName = "Luxembourg Terrain (ACT LiDAR 2024 0.5m)",
            Categories = GisDataCategory.Terrain,
            Priority = 100,
            CountryCodes = new[] { "LU" },
            BoundingBox = new BoundingBoxGeo(49.44, 5.73, 50.19, 6.53)
        };
    }
}
