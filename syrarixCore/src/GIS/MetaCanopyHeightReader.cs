using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace syrarix.Core.GIS;

/// <summary>
/// A square window of the canopy height raster around a point.
/// Heights are in metres, 0-255; pixels without data read as 0.
/// <see cref="VegetatedFraction"/> is the share of the window with a height of at least 1 m.
/// </summary>
public sealed class CanopyHeightWindow
{
    public byte[] Heights = null!;
    public int Width;
    public int Height;
    /// <summary>Global Mercator pixel (zoom 25 coordinates) of the window origin.</summary>
    public long GlobalPixelX;
    public long GlobalPixelY;
    /// <summary>Mercator metres per pixel of the raster.</summary>
    public double MercatorMetersPerPixel;
    public double VegetatedFraction;

    /// <summary>
    /// Row-major, one byte per pixel. The long product avoids int overflow on large windows.
    /// </summary>
    public byte this[int x, int y] => Heights[(long)y * Width + x];
}

/// <summary>
/// Reads the Data for Good Global Canopy Height Map by HTTP range requests
/// straight against the tiles in S3:
///
///   https://dataforgood-fb-data.s3.amazonaws.com/forests/v2/global/
///       dinov3_global_chm_v2_ml3/chm/{quadkey}.tif        (classic TIFF)
///
/// The dataset is a 2^25 x 2^25 pixel world raster (Web Mercator), cut on a
/// z=10 quadkey grid into files of 32768 x 32768 px, 8-bit, internally tiled
/// and deflate-compressed.
///
/// The reader fetches the file header with the tile directory and then only
/// the internal tiles overlapping the query window, caches headers and tiles
/// on disk, and decodes the tiles in parallel. Missing files or tiles read as 0.
/// </summary>
public static class MetaCanopyHeightReader
{
	/// <summary>The canopy height tiles: a setting, pointing at this machine's site-data server unless changed.</summary>
	public static string BaseUrl { get; set; } = "http://127.0.0.1:5090/canopy/";

	/// <summary>Quadkey zoom of the file grid: 2^10 x 2^10 files covering the world.</summary>
	private const int QuadKeyZoom = 10;
	/// <summary>Pixels per side of one quadkey file (2^15).</summary>
	private const int QuadTilePixels = 32768;
	/// <summary>Global Mercator pixel zoom of the raster (2^25 px world).</summary>
	private const int GlobalPixelZoom = 25;
	private const long GlobalPixelSpan = 1L << GlobalPixelZoom;
	/// <summary>World circumference in Mercator metres.</summary>
	private const double EarthCircumferenceMeters = 40075016.685578488;
	/// <summary>
	/// Mercator metres per pixel of this raster: the world circumference divided by 2^25.
	/// </summary>
	public const double MercatorMetersPerPixel = 1.194328566955879;
	/// <summary>Bytes read from the start of a file to get the TIFF header and directory.</summary>
	private const int HeaderProbeBytes = 98304;
	private const int MaxParallelTileReads = 8;
	private const double DegreesToRadians = Math.PI / 180;

	static readonly HttpClient _httpClient = CreateClient();
	static readonly Dictionary<string, TiffDirectory> _directoryCache = new();
	static readonly SemaphoreSlim _directoryLock = new(1, 1);

	private static HttpClient CreateClient()
	{
		var handler = new HttpClientHandler
		{
			// Raw fetch - no transport decompression on the ranged body.
			AutomaticDecompression = DecompressionMethods.None,
		};
		return new HttpClient(handler)
		{
			Timeout = TimeSpan.FromSeconds(60),
			DefaultRequestHeaders = { { "User-Agent", "syrarix/1.0" } },
		};
	}

	/// <summary>
	/// Reads every raster pixel within the radius (metres) around the point.
	/// Returns null when the area has no coverage at all.
	/// </summary>
	public static async Task<CanopyHeightWindow?> ReadWindowAsync(
		double centerLat, double centerLon, double radiusMeters,
		string cacheDir, Action<string>? logger = null, CancellationToken ct = default,
		Action<int, int>? onProgress = null)
	{
		if (radiusMeters <= 0)
			return null;

		var (centerPx, centerPy) = LonLatToGlobalPixel(centerLon, centerLat);
		// One ground metre at latitude phi spans 1/Cos(phi) Mercator metres.
		double halfWidthPx = radiusMeters / Math.Cos(centerLat * DegreesToRadians) / MercatorMetersPerPixel;

		// Bounds are clamped to the raster, so a window near the map edge comes out smaller than
		// requested rather than wrapping.
		long x0 = Math.Max(0, (long)Math.Floor(centerPx - halfWidthPx));
		long y0 = Math.Max(0, (long)Math.Floor(centerPy - halfWidthPx));
		long x1 = Math.Min(GlobalPixelSpan, (long)Math.Ceiling(centerPx + halfWidthPx));
		long y1 = Math.Min(GlobalPixelSpan, (long)Math.Ceiling(centerPy + halfWidthPx));
		int width = (int)(x1 - x0);
		int height = (int)(y1 - y0);
		if (width <= 0 || height <= 0)
			return null;

		var window = new CanopyHeightWindow
		{
			Heights = new byte[(long)width * height],
			Width = width,
			Height = height,
			GlobalPixelX = x0,
			GlobalPixelY = y0,
			MercatorMetersPerPixel = MercatorMetersPerPixel,
		};

		int qtx0 = (int)(x0 / QuadTilePixels);
		int qty0 = (int)(y0 / QuadTilePixels);
		// x1 and y1 are exclusive, so the last covered pixel is x1 - 1. Without the - 1, a window
		// ending exactly on a file border would pull in an extra file.
		int qtx1 = (int)((x1 - 1) / QuadTilePixels);
		int qty1 = (int)((y1 - 1) / QuadTilePixels);

		var canopyCache = Path.Combine(cacheDir ?? Path.GetTempPath(), "MetaCanopy");
		Directory.CreateDirectory(canopyCache);

		int quadTileCount = (qtx1 - qtx0 + 1) * (qty1 - qty0 + 1);
		int filled = 0;
		int covered = 0;
		for (int qty = qty0; qty <= qty1; qty++)
		{
			for (int qtx = qtx0; qtx <= qtx1; qtx++)
			{
				ct.ThrowIfCancellationRequested();
				// Per-quadkey-tile progress: the overall bar advances inside a
				// quadkey tile, not just between tiles.
				if (await FillFromQuadTileAsync(window, qtx, qty, canopyCache, logger, ct,
					(done, total) => onProgress?.Invoke(
						(int)(((filled + (double)done / Math.Max(total, 1)) / quadTileCount) * 100), 100)))
					covered++;
				filled++;
			}
		}

		// A window with no file at all returns null instead of an all-zero grid, so callers can
		// tell "no data" from "no trees".
		if (covered == 0)
		{
			logger?.Invoke("Canopy height map: no coverage for this location.");
			return null;
		}

		long vegetated = 0;
		for (long i = 0; i < window.Heights.Length; i++)
		{
			if (window.Heights[i] >= 1)
				vegetated++;
		}
		// Heights.Length is width * height and is never 0 here, because empty windows returned
		// earlier.
		window.VegetatedFraction = (double)vegetated / window.Heights.Length;
		onProgress?.Invoke(100, 100);
		return window;
	}

	/// <summary>Inverse slippy/Mercator projection of a z=25 global pixel onto lon/lat degrees.</summary>
	public static (double Lon, double Lat) GlobalPixelToLonLat(double px, double py)
	{
		double lon = px / GlobalPixelSpan * 360 - 180;
		double n = Math.PI - 2 * Math.PI * py / GlobalPixelSpan;
		double lat = 180 / Math.PI * Math.Atan(Math.Sinh(n));
		return (lon, lat);
	}

	/// <summary>Standard Web Mercator projection onto the raster's z=25 pixel grid.</summary>
	public static (double X, double Y) LonLatToGlobalPixel(double lon, double lat)
	{
		double sinLat = Math.Sin(lat * DegreesToRadians);
		// Clamping keeps the log finite at the poles, where sinLat = ±1 would divide by zero or
		// take log(0).
		sinLat = Math.Max(-0.9999, Math.Min(0.9999, sinLat));
		double x = (lon + 180) / 360 * GlobalPixelSpan;
		double y = (0.5 - Math.Log((1 + sinLat) / (1 - sinLat)) / (4 * Math.PI)) * GlobalPixelSpan;
		return (x, y);
	}

	/// <summary>Standard quadkey of a tile at the given zoom (Bing convention, also used for the S3 file names).</summary>
	public static string QuadKey(int tileX, int tileY, int zoom)
	{
		var chars = new char[zoom];
		// Bits are taken from the highest down, one digit each: x adds 1 and y adds 2. For
		// example, x=3, y=5, zoom 3 gives "213".
		for (int i = zoom; i > 0; i--)
		{
			int digit = 0;
			int mask = 1 << (i - 1);
			if ((tileX & mask) != 0) digit += 1;
			if ((tileY & mask) != 0) digit += 2;
			chars[zoom - i] = (char)('0' + digit);
		}
		return new string(chars);
	}

	private static async Task<bool> FillFromQuadTileAsync(
		CanopyHeightWindow window, int qtx, int qty, string cacheDir,
		Action<string>? logger, CancellationToken ct, Action<int, int>? onProgress)
	{
		string quadKey = QuadKey(qtx, qty, QuadKeyZoom);
		string url = BaseUrl + quadKey + ".tif";
		var tiff = await GetDirectoryAsync(quadKey, url, cacheDir, logger, ct);
		if (tiff == null)
			return false;

		long tileOriginX = (long)qtx * QuadTilePixels;
		long tileOriginY = (long)qty * QuadTilePixels;

		// Intersection of the tile with the window, in raster tile indices.
		long wx0 = Math.Max(window.GlobalPixelX, tileOriginX);
		long wy0 = Math.Max(window.GlobalPixelY, tileOriginY);
		long wx1 = Math.Min(window.GlobalPixelX + window.Width, tileOriginX + tiff.ImageWidth);
		long wy1 = Math.Min(window.GlobalPixelY + window.Height, tileOriginY + tiff.ImageLength);
		if (wx0 >= wx1 || wy0 >= wy1)
			return false;

		int tx0 = (int)((wx0 - tileOriginX) / tiff.TileWidth);
		int ty0 = (int)((wy0 - tileOriginY) / tiff.TileLength);
		int tx1 = (int)((wx1 - 1 - tileOriginX) / tiff.TileWidth);
		int ty1 = (int)((wy1 - 1 - tileOriginY) / tiff.TileLength);
		// The row stride of the tile grid rounds up, so partial tiles at the right edge still get
		// an index.
		int tilesAcross = (tiff.ImageWidth + tiff.TileWidth - 1) / tiff.TileWidth;

		// Internal tiles overlapping the window.
		var needed = new List<(int TileX, int TileY)>();
		for (int ty = ty0; ty <= ty1; ty++)
			for (int tx = tx0; tx <= tx1; tx++)
				needed.Add((tx, ty));

		logger?.Invoke($"Canopy height map {quadKey}: reading {needed.Count} internal tiles.");
		int done = 0;
		using var gate = new SemaphoreSlim(MaxParallelTileReads);
		var tasks = new List<Task>(needed.Count);
		foreach (var (tileX, tileY) in needed)
		{
			// Each internal tile covers its own pixel rectangle, so the parallel blits write
			// disjoint parts of Heights and need no lock.
			tasks.Add(Task.Run(async () =>
			{
				await gate.WaitAsync(ct);
				try
				{
					int index = tileY * tilesAcross + tileX;
					var pixels = await GetInternalTileAsync(quadKey, url, tiff, index, cacheDir, ct);
					if (pixels != null)
					{
						long tileGlobalX = tileOriginX + (long)tileX * tiff.TileWidth;
						long tileGlobalY = tileOriginY + (long)tileY * tiff.TileLength;
						BlitTile(window, pixels, tiff, tileGlobalX, tileGlobalY);
					}
				}
				finally
				{
					gate.Release();
					// Progress is reported in finally, so failed or missing tiles still advance
					// the count to needed.Count.
					onProgress?.Invoke(Interlocked.Increment(ref done), needed.Count);
				}
			}, ct));
		}
		await Task.WhenAll(tasks);
		return true;
	}

	private static void BlitTile(CanopyHeightWindow window, byte[] pixels, TiffDirectory tiff, long tileGlobalX, long tileGlobalY)
	{
		// Intersection of this one tile with the window, raster-aligned.
		long ox0 = Math.Max(window.GlobalPixelX, tileGlobalX);
		long oy0 = Math.Max(window.GlobalPixelY, tileGlobalY);
		long ox1 = Math.Min(window.GlobalPixelX + window.Width, tileGlobalX + tiff.TileWidth);
		long oy1 = Math.Min(window.GlobalPixelY + window.Height, tileGlobalY + tiff.TileLength);
		if (ox0 >= ox1 || oy0 >= oy1)
			return;

		int bytesPerRow = (int)(ox1 - ox0);
		for (long y = oy0; y < oy1; y++)
		{
			// The source stride is always TileWidth, because a decoded tile is full size even at
			// the image edge.
			long srcIndex = (y - tileGlobalY) * tiff.TileWidth + (ox0 - tileGlobalX);
			long dstIndex = (y - window.GlobalPixelY) * window.Width + (ox0 - window.GlobalPixelX);
			Array.Copy(pixels, srcIndex, window.Heights, dstIndex, bytesPerRow);
		}
	}

	/// <summary>
	/// Fetches and decodes one internally tiled TIFF tile to raw 8-bit pixels.
	/// Missing tiles return null. The compressed bytes of each tile are cached
	/// on disk in their own file.
	/// </summary>
	private static async Task<byte[]?> GetInternalTileAsync(string quadKey, string url, TiffDirectory tiff, int index, string cacheDir, CancellationToken ct)
	{
		if (index < 0 || index >= tiff.TileOffsets.Length)
			return null;
		long offset = tiff.TileOffsets[index];
		long count = tiff.TileByteCounts[index];
		if (count <= 0)
			return null;

		// Each tile has its own cache file keyed by quadkey and index. The compressed bytes are
		// stored and inflated again on every read.
		string cachePath = Path.Combine(cacheDir, $"{quadKey}_{index}.z");
		byte[]? compressed = TryReadCache(cachePath);
		if (compressed == null)
		{
			// HTTP range ends are inclusive, hence the - 1.
			compressed = await FetchRangeAsync(url, offset, offset + count - 1, ct);
			if (compressed == null)
				return null;
			TryWriteCache(cachePath, compressed);
		}

		// Decoding expects exactly TileWidth * TileLength bytes, one byte per pixel. Shorter
		// output is rejected.
		var pixels = Inflate(compressed, tiff.TileWidth * tiff.TileLength);
		if (pixels == null)
			return null;
		// Predictor 2 stores horizontal differences and must be undone after inflating. Tiles with
		// any other value are used as inflated.
		if (tiff.Predictor == 2)
			ApplyHorizontalPredictor(pixels, tiff.TileWidth, tiff.TileLength);
		return pixels;
	}

	/// <summary>
	/// Decodes a deflate-compressed tile: zlib-wrapped first, raw deflate as fallback.
	/// </summary>
	private static byte[]? Inflate(byte[] compressed, int expectedLength)
	{
		return TryInflate(compressed, expectedLength, zlibWrapper: true)
			?? TryInflate(compressed, expectedLength, zlibWrapper: false);
	}

	private static byte[]? TryInflate(byte[] compressed, int expectedLength, bool zlibWrapper)
	{
		try
		{
			byte[] output = new byte[expectedLength];
			using var ms = new MemoryStream(compressed, writable: false);
			using Stream inflater = zlibWrapper
				? new ZLibStream(ms, CompressionMode.Decompress)
				: new DeflateStream(ms, CompressionMode.Decompress);
			int filled = 0;
			while (filled < expectedLength)
			{
				int read = inflater.Read(output, filled, expectedLength - filled);
				if (read <= 0) break;
				filled += read;
			}
			// Any short stream or decoder exception yields null, which lets Inflate fall back to
			// raw deflate.
			return filled == expectedLength ? output : null;
		}
		catch
		{
			return null;
		}
	}

	private static void ApplyHorizontalPredictor(byte[] pixels, int width, int height)
	{
		for (int row = 0; row < height; row++)
		{
			int offset = row * width;
			for (int col = 1; col < width; col++)
				pixels[offset + col] = (byte)(pixels[offset + col] + pixels[offset + col - 1]);
		}
	}

	private static async Task<TiffDirectory?> GetDirectoryAsync(
		string quadKey, string url, string cacheDir, Action<string>? logger, CancellationToken ct)
	{
		// The lock guards only the dictionary. Fetching happens outside it, so two callers may
		// both load one header, and the last write wins with equal contents.
		await _directoryLock.WaitAsync(ct);
		try
		{
			if (_directoryCache.TryGetValue(quadKey, out var cached))
				return cached;
		}
		finally
		{
			_directoryLock.Release();
		}

		string headerPath = Path.Combine(cacheDir, quadKey + ".hdr");
		byte[]? header = TryReadCache(headerPath);
		if (header == null)
		{
			// Only the first HeaderProbeBytes are fetched. The directory must start inside them,
			// and a tile index lying beyond them is range-read separately.
			header = await FetchRangeAsync(url, 0, HeaderProbeBytes - 1, ct);
			if (header == null)
			{
				// A 404 or any failed read is treated as an uncovered area, not an error.
				logger?.Invoke($"Canopy height map: no tile {quadKey} (uncovered area).");
				return null;
			}
			TryWriteCache(headerPath, header);
		}

		TiffDirectory directory;
		try
		{
			directory = ParseDirectory(header, out var offsetsRef, out var countsRef);
			directory.TileOffsets = await ReadLongArrayAsync(header, offsetsRef, url, ct);
			directory.TileByteCounts = await ReadLongArrayAsync(header, countsRef, url, ct);
		}
		catch (Exception ex)
		{
			logger?.Invoke($"Canopy height map {quadKey}: unreadable header ({ex.Message}).");
			return null;
		}

		await _directoryLock.WaitAsync(ct);
		try { _directoryCache[quadKey] = directory; }
		finally { _directoryLock.Release(); }
		return directory;
	}

	/// <summary>Minimal classic-TIFF IFD reader: just what one tile decode needs.</summary>
	private static TiffDirectory ParseDirectory(byte[] header, out ArrayRef tileOffsets, out ArrayRef tileByteCounts)
	{
		if (header.Length < 8)
			throw new InvalidDataException("header too short");
		bool littleEndian = header[0] == 'I' && header[1] == 'I';
		if (!littleEndian)
			throw new InvalidDataException("expected little-endian TIFF");
		int version = BitConverter.ToUInt16(header, 2);
		if (version != 42)
			throw new InvalidDataException($"expected classic TIFF, got version {version}");

		long ifdOffset = BitConverter.ToUInt32(header, 4);
		if (ifdOffset + 2 > header.Length)
			throw new InvalidDataException("IFD outside header probe");
		int entryCount = BitConverter.ToUInt16(header, (int)ifdOffset);

		// Predictor 1 means no prediction and is the TIFF default.
		var directory = new TiffDirectory { Predictor = 1 };
		// Defaults apply when a tag is absent: 8-bit samples and deflate.
		int bitsPerSample = 8, compression = 8;
		long tileOffsetsPos = 0, tileByteCountsPos = 0;
		long tileOffsetsLen = 0, tileByteCountsLen = 0;
		int tileOffsetsType = 0, tileByteCountsType = 0;

		for (int i = 0; i < entryCount; i++)
		{
			int entry = (int)ifdOffset + 2 + i * 12;
			if (entry + 12 > header.Length)
				throw new InvalidDataException("IFD truncated");
			int tag = BitConverter.ToUInt16(header, entry);
			int type = BitConverter.ToUInt16(header, entry + 2);
			long count = BitConverter.ToUInt32(header, entry + 4);
			long valueOrOffset = BitConverter.ToUInt32(header, entry + 8);
			// Per classic TIFF, a value of at most 4 bytes sits in the entry itself; otherwise the
			// field holds a file offset.
			bool inline = TypeSize(type) * count <= 4;
			long scalar = inline ? ReadScalar(header, entry + 8, type) : 0;

			switch (tag)
			{
				case 256: directory.ImageWidth = (int)scalar; break;
				case 257: directory.ImageLength = (int)scalar; break;
				case 258: bitsPerSample = (int)scalar; break;
				case 259: compression = (int)scalar; break;
				case 317: directory.Predictor = (int)scalar; break;
				case 322: directory.TileWidth = (int)scalar; break;
				case 323: directory.TileLength = (int)scalar; break;
				case 324:
					tileOffsetsPos = inline ? entry + 8 : valueOrOffset;
					tileOffsetsLen = count;
					tileOffsetsType = type;
					break;
				case 325:
					tileByteCountsPos = inline ? entry + 8 : valueOrOffset;
					tileByteCountsLen = count;
					tileByteCountsType = type;
					break;
			}
		}

		if (bitsPerSample != 8)
			throw new InvalidDataException($"expected 8-bit samples, got {bitsPerSample}");
		if (compression != 8 && compression != 32946) // Adobe deflate, old-style deflate
			throw new InvalidDataException($"unsupported compression {compression}");
		if (directory.TileWidth <= 0 || directory.TileLength <= 0)
			throw new InvalidDataException("not an internally tiled TIFF");
		if (tileOffsetsLen == 0 || tileByteCountsLen == 0)
			throw new InvalidDataException("missing tile index");
		// Every file must be exactly QuadTilePixels square, because the pixel origin of a file is
		// derived from its quadkey position alone.
		if (directory.ImageWidth != QuadTilePixels || directory.ImageLength != QuadTilePixels)
			throw new InvalidDataException($"expected {QuadTilePixels} px tiles, got {directory.ImageWidth}x{directory.ImageLength}");

		tileOffsets = new ArrayRef(tileOffsetsPos, tileOffsetsLen, tileOffsetsType);
		tileByteCounts = new ArrayRef(tileByteCountsPos, tileByteCountsLen, tileByteCountsType);
		return directory;
	}

	private static async Task<long[]> ReadLongArrayAsync(byte[] header, ArrayRef array, string url, CancellationToken ct)
	{
		int elementSize = TypeSize(array.Type);
		long byteLength = elementSize * array.Count;
		byte[] source = header;
		long position = array.Position;
		// Offsets are absolute file positions, so a separately fetched array is read from position
		// 0 of its own buffer.
		if (array.Position + byteLength > header.Length)
		{
			// The tile index lies past the header probe, so range-read just it.
			source = await FetchRangeAsync(url, array.Position, array.Position + byteLength - 1, ct)
				?? throw new InvalidDataException("could not read tile index");
			position = 0;
		}

		var values = new long[array.Count];
		for (long i = 0; i < array.Count; i++)
		{
			// Positions are cast to int. This works because both the probe buffer and a fetched
			// index array are single byte arrays.
			int at = (int)(position + i * elementSize);
			values[i] = array.Type switch
			{
				3 => BitConverter.ToUInt16(source, at),
				4 => BitConverter.ToUInt32(source, at),
				16 => (long)BitConverter.ToUInt64(source, at),
				_ => throw new InvalidDataException($"unsupported tile index type {array.Type}"),
			};
		}
		return values;
	}

	private static long ReadScalar(byte[] buffer, int at, int type) => type switch
	{
		1 => buffer[at],
		3 => BitConverter.ToUInt16(buffer, at),
		4 => BitConverter.ToUInt32(buffer, at),
		_ => 0,
	};

	/// <summary>
	/// Sizes follow the TIFF field types. Unknown types count as 1 byte.
	/// </summary>
	private static int TypeSize(int type) => type switch
	{
		1 or 2 or 6 or 7 => 1,
		3 or 8 => 2,
		4 or 9 or 11 => 4,
		5 or 10 or 12 or 16 or 17 or 18 => 8,
		_ => 1,
	};

	private static async Task<byte[]?> FetchRangeAsync(string url, long from, long to, CancellationToken ct)
	{
		using var request = new HttpRequestMessage(HttpMethod.Get, url);
		request.Headers.Range = new RangeHeaderValue(from, to);
		// ResponseContentRead buffers the whole ranged body before returning.
		using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct);
		// 404 and 416 mean the file or range does not exist. Like other failures, they return null
		// so callers treat the area as empty.
		if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
			return null;
		if (!response.IsSuccessStatusCode)
			return null;
		return await response.Content.ReadAsByteArrayAsync(ct);
	}

	private static byte[]? TryReadCache(string path)
	{
		try
		{
			return File.Exists(path) ? File.ReadAllBytes(path) : null;
		}
		catch
		{
			return null;
		}
	}

	private static void TryWriteCache(string path, byte[] data)
	{
		try
		{
			string tmp = path + ".tmp";
			// Writing to a temp file and then moving it keeps a partly written file from being
			// read back as a valid cache entry.
			File.WriteAllBytes(tmp, data);
			File.Move(tmp, path, overwrite: true);
		}
		catch
		{
			// Cache is best-effort.
		}
	}

	/// <summary>Parsed classic TIFF directory of one raster file.</summary>
	private sealed class TiffDirectory
	{
		public int ImageWidth, ImageLength;
		public int TileWidth, TileLength;
		public int Predictor;
		public long[] TileOffsets = null!;
		public long[] TileByteCounts = null!;
	}

	private readonly struct ArrayRef
	{
		public readonly long Position;
		public readonly long Count;
		public readonly int Type;
		public ArrayRef(long position, long count, int type) { Position = position; Count = count; Type = type; }
	}
}
