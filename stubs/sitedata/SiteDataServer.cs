// Replacement for the GIS services the site import reaches (Overpass, the Esri elevation tiles,
// map tiles, Mapbox geocoding and its Photon fallback), answering for one site from the data
// files it ships: OSM elements (data/osm.json), one terrain raster (data/terrain.asc, an ESRI
// ASCII grid in degrees), one map tile (data/tile.png), the places geocoding finds
// (data/places.json) and a canopy height raster (data/canopy.asc, in the terrain's form, metres high).
// Requests are filtered as the real services would: Overpass by the query's bbox and element
// selectors, terrain and map tiles by their tile's extent, geocoding by name or nearest place, the
// canopy height map's files by quadkey (only the site's is served, by byte range). Anything else
// (Overture) answers 404.
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SiteData;

/// <summary>
/// Serves every request from data read once in the constructor, so answers never change while the
/// server runs. Each request runs on its own thread-pool task in Answer, which picks a route by
/// path, gives 404 when the route yields no body and 500 with the exception message when it throws.
/// The terrain raster drives both the elevation and the map tile routes through Overlaps and
/// Sample. The canopy raster becomes its one TIFF before the listener starts.
/// </summary>
public sealed class SiteDataServer : IDisposable
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly HttpListener _listener = new();
    private readonly JsonArray _elements;
    private readonly JsonArray _places;
    private readonly byte[] _tile;
    private readonly float[,] _terrain;
    private readonly double _west, _south, _cell;
    private readonly (string QuadKey, byte[] File) _canopy;

    public SiteDataServer(int port)
    {
        Address = $"http://127.0.0.1:{port}";
        _elements = (JsonArray)JsonNode.Parse(Resource("osm.json"))!["elements"]!;
        _places = (JsonArray)JsonNode.Parse(Resource("places.json"))!;
        _tile = ResourceBytes("tile.png");
        (_terrain, _west, _south, _cell) = ReadAsciiGrid(Resource("terrain.asc"));
        _canopy = CanopyFile(ReadAsciiGrid(Resource("canopy.asc")));
        _listener.Prefixes.Add(Address + "/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public string Address { get; }

    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0], Inv) : 5090;
        using var server = new SiteDataServer(port);
        Console.WriteLine($"site data on {server.Address} (Ctrl+C to stop)");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose() => _listener.Close();

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            string path = context.Request.Url!.AbsolutePath;
            var query = context.Request.QueryString;
            byte[]? body = null;
            string type = "application/json";
            int status = 200;
            Match m;
            if (path == "/overpass/api/status")
            {
                // Fixed text. The real Overpass status reports the caller's actual address, rate
                // limit and free slots, while this one always claims two free slots and no running
                // queries.
                body = Encoding.ASCII.GetBytes("Connected as: 127.0.0.1\nRate limit: 2\n2 slots available now.\nCurrently running queries:\n");
                type = "text/plain";
            }
            else if (path == "/overpass/api/interpreter")
            {
                using var reader = new StreamReader(context.Request.InputStream);
                string form = reader.ReadToEnd();
                string q = form.StartsWith("data=") ? WebUtility.UrlDecode(form[5..]) : query["data"] ?? form;
                body = Encoding.UTF8.GetBytes(Overpass(q));
            }
            else if ((m = Regex.Match(path, @"^/esri/tile/(\d+)/(\d+)/(\d+)$")).Success)
            {
                body = ElevationTile(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
                type = "application/octet-stream";
            }
            else if ((m = Regex.Match(path, @"^/tiles/(?:[a-z]+/)?(\d+)/(\d+)/(\d+)\.png$")).Success)
            {
                var (s, w, n, e) = TileBounds(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
                // Every tile that touches the terrain raster gets the same image, unlike a real
                // tile server, and any other tile gets 404.
                body = Overlaps(s, w, n, e) ? _tile : null;
                type = "image/png";
            }
            else if ((m = Regex.Match(path, @"^/mapbox/geocoding/v5/mapbox\.places/(.+)\.json$")).Success)
            {
                // The Mapbox access_token is never read, so a request without one succeeds here,
                // whereas Mapbox answers it with 401.
                body = Encoding.UTF8.GetBytes(Mapbox(WebUtility.UrlDecode(m.Groups[1].Value), Limit(query["limit"])));
            }
            else if (path == "/photon/api/" || path == "/photon/api")
            {
                body = Encoding.UTF8.GetBytes(Photon(Find(query["q"] ?? "", Limit(query["limit"]))));
            }
            else if (path == "/photon/reverse")
            {
                body = Encoding.UTF8.GetBytes(Photon(Nearest(double.Parse(query["lat"] ?? "0", Inv), double.Parse(query["lon"] ?? "0", Inv))));
            }
            else if (path == "/canopy/" + _canopy.QuadKey + ".tif")
            {
                body = _canopy.File;
                type = "image/tiff";
                // Only a closed "bytes=a-b" range is honoured. Open or suffix ranges such as
                // "bytes=100-", which HTTP allows, get the whole file with 200.
                var range = Regex.Match(context.Request.Headers["Range"] ?? "", @"^bytes=(\d+)-(\d+)$");
                if (range.Success)
                {
                    int from = int.Parse(range.Groups[1].Value), to = Math.Min(int.Parse(range.Groups[2].Value), body.Length - 1);
                    response.AddHeader("Content-Range", $"bytes {from}-{to}/{body.Length}");
                    body = body[from..(to + 1)];
                    status = 206;
                }
            }

            response.StatusCode = body == null ? 404 : status;
            response.ContentType = type;
            if (body != null) response.OutputStream.Write(body);
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            response.OutputStream.Write(Encoding.UTF8.GetBytes(ex.Message));
        }
        finally
        {
            response.Close();
        }
    }

    // ── Overpass ─────────────────────────────────────────────────────────────────────────────

    /// <summary>The elements a query selects inside its [bbox:s,w,n,e], as "out geom" gives them.</summary>
    private string Overpass(string q)
    {
        var bbox = Regex.Match(q, @"\[bbox:\s*([-\d.]+)\s*,\s*([-\d.]+)\s*,\s*([-\d.]+)\s*,\s*([-\d.]+)\s*\]");
        // A query with no global [bbox:...] fails here with a 500, where real Overpass accepts it.
        // Only the bbox and the type-and-tag selectors are read, so other statements, around
        // filters and the out mode are ignored and elements come back as stored.
        if (!bbox.Success) throw new InvalidDataException("the query names no bbox");
        double s = D(bbox.Groups[1]), w = D(bbox.Groups[2]), n = D(bbox.Groups[3]), e = D(bbox.Groups[4]);
        var selectors = Regex.Matches(q, @"\b(node|way|relation)((?:\[[^\]]*\])+)\s*;")
            .Select(x => (Type: x.Groups[1].Value, Filters: Regex.Matches(x.Groups[2].Value, @"\[""?([^""=\]]+)""?(?:=""?([^""\]]*)""?)?\]").Select(f => (Key: f.Groups[1].Value, Value: f.Groups[2].Success ? f.Groups[2].Value : null)).ToList()))
            .ToList();
        var result = new JsonArray();
        foreach (var el in _elements)
        {
            string elType = (string)el!["type"]!;
            var tags = el["tags"] as JsonObject;
            bool selected = selectors.Any(sel => sel.Type == elType && tags != null
                && sel.Filters.All(f => tags[f.Key] is JsonValue v && (f.Value == null || (string)v! == f.Value)));
            if (selected && Points(el).Any(p => p.Lat >= s && p.Lat <= n && p.Lon >= w && p.Lon <= e))
                result.Add(el.DeepClone());
        }
        return new JsonObject { ["version"] = 0.6, ["generator"] = "syrarix sitedata", ["elements"] = result }.ToJsonString();
    }

    private static IEnumerable<(double Lat, double Lon)> Points(JsonNode el)
    {
        if (el["lat"] != null) yield return ((double)el["lat"]!, (double)el["lon"]!);
        foreach (var g in el["geometry"] as JsonArray ?? new JsonArray())
            yield return ((double)g!["lat"]!, (double)g["lon"]!);
        foreach (var member in el["members"] as JsonArray ?? new JsonArray())
            foreach (var g in member!["geometry"] as JsonArray ?? new JsonArray())
                yield return ((double)g!["lat"]!, (double)g["lon"]!);
    }

    // ── Terrain and map tiles ────────────────────────────────────────────────────────────────

    /// <summary>A Web Mercator tile of the terrain raster as an uncompressed LERC blob, 33 samples a side.</summary>
    private byte[]? ElevationTile(int z, int row, int col)
    {
        var (s, w, n, e) = TileBounds(z, col, row);
        if (!Overlaps(s, w, n, e)) return null;
        const int size = 33;
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        bw.Write(Encoding.ASCII.GetBytes("CntZImage "));
        bw.Write(11); bw.Write(8); bw.Write(size); bw.Write(size); bw.Write(0.0);
        bw.Write(0); bw.Write(0); bw.Write(0); bw.Write(0f);                 // no mask: every pixel valid
        bw.Write(1); bw.Write(1); bw.Write(1 + 4 * size * size); bw.Write(0f); // one block
        bw.Write((byte)0);                                                    // raw floats
        for (int r = 0; r < size; r++)
            for (int c = 0; c < size; c++)
                bw.Write(Elevation(n + (s - n) * (r + 0.5) / size, w + (e - w) * (c + 0.5) / size));
        return ms.ToArray();
    }

    private float Elevation(double lat, double lon) => Sample((_terrain, _west, _south, _cell), lat, lon);

    /// <summary>Bilinear sample of a raster; outside it, the nearest edge value.</summary>
    private static float Sample((float[,] Grid, double West, double South, double Cell) r, double lat, double lon)
    {
        int rows = r.Grid.GetLength(0), cols = r.Grid.GetLength(1);
        double fx = Math.Clamp((lon - r.West) / r.Cell - 0.5, 0, cols - 1);
        double fy = Math.Clamp((r.South + rows * r.Cell - lat) / r.Cell - 0.5, 0, rows - 1);
        int x0 = (int)fx, y0 = (int)fy, x1 = Math.Min(x0 + 1, cols - 1), y1 = Math.Min(y0 + 1, rows - 1);
        double tx = fx - x0, ty = fy - y0;
        double top = r.Grid[y0, x0] * (1 - tx) + r.Grid[y0, x1] * tx;
        double bottom = r.Grid[y1, x0] * (1 - tx) + r.Grid[y1, x1] * tx;
        return (float)(top * (1 - ty) + bottom * ty);
    }

    private bool Overlaps(double s, double w, double n, double e)
    {
        double north = _south + _terrain.GetLength(0) * _cell, east = _west + _terrain.GetLength(1) * _cell;
        return s < north && n > _south && w < east && e > _west;
    }

    private static (double S, double W, double N, double E) TileBounds(int z, int x, int y)
    {
        double n = 1 << z;
        static double Lat(double t) => Math.Atan(Math.Sinh(Math.PI * (1 - 2 * t))) * 180 / Math.PI;
        return (Lat((y + 1) / n), x / n * 360 - 180, Lat(y / n), (x + 1) / n * 360 - 180);
    }

    private static (float[,], double, double, double) ReadAsciiGrid(string text)
    {
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var head = lines.Take(6).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToDictionary(p => p[0].ToLowerInvariant(), p => double.Parse(p[1], Inv));
        int cols = (int)head["ncols"], rows = (int)head["nrows"];
        var grid = new float[rows, cols];
        for (int r = 0; r < rows; r++)
        {
            var values = lines[6 + r].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (int c = 0; c < cols; c++) grid[r, c] = float.Parse(values[c], Inv);
        }
        return (grid, head["xllcorner"], head["yllcorner"], head["cellsize"]);
    }

    // ── Canopy heights ───────────────────────────────────────────────────────────────────────

    /// <summary>
    /// The canopy height map's file of the quadkey (zoom 10) the raster lies in: a classic
    /// little-endian TIFF of 32768 x 32768 one-byte heights (metres) on the zoom-25 Web Mercator
    /// pixel grid, in 256 px tiles, each deflated (zlib) on its own. Tiles the raster does not reach
    /// are left out (offset and byte count 0); a pixel takes the raster's height at its centre.
    /// </summary>
    private static (string, byte[]) CanopyFile((float[,] Grid, double West, double South, double Cell) r)
    {
        const int size = 32768, tile = 256, across = size / tile, tiles = across * across, head = 8 + 2 + 8 * 12 + 4;
        static (double X, double Y) Pixel(double lat, double lon) =>
            ((lon + 180) / 360 * (1 << 25), (1 - Math.Log(Math.Tan(Math.PI / 4 + lat * Math.PI / 360)) / Math.PI) / 2 * (1 << 25));
        var nw = Pixel(r.South + r.Grid.GetLength(0) * r.Cell, r.West);
        var se = Pixel(r.South, r.West + r.Grid.GetLength(1) * r.Cell);
        int qx = (int)((nw.X + se.X) / 2 / size), qy = (int)((nw.Y + se.Y) / 2 / size);
        var offsets = new uint[tiles];
        var counts = new uint[tiles];
        using var data = new MemoryStream();
        for (int ty = Math.Max(0, (int)(nw.Y - qy * size) / tile); ty <= Math.Min(across - 1, (int)(se.Y - qy * size) / tile); ty++)
            for (int tx = Math.Max(0, (int)(nw.X - qx * size) / tile); tx <= Math.Min(across - 1, (int)(se.X - qx * size) / tile); tx++)
            {
                var pixels = new byte[tile * tile];
                for (int y = 0; y < tile; y++)
                    for (int x = 0; x < tile; x++)
                    {
                        // The pixel's centre is the north-west corner of its zoom-26 child below and to the right.
                        var (_, west, north, _) = TileBounds(26, 2 * (qx * size + tx * tile + x) + 1, 2 * (qy * size + ty * tile + y) + 1);
                        pixels[y * tile + x] = (byte)Math.Clamp(Math.Round(Sample(r, north, west)), 0, 255);
                    }
                using var deflated = new MemoryStream();
                using (var z = new ZLibStream(deflated, CompressionLevel.Optimal, true)) z.Write(pixels);
                offsets[ty * across + tx] = (uint)(head + 8 * tiles + data.Length);
                counts[ty * across + tx] = (uint)deflated.Length;
                data.Write(deflated.ToArray());
            }
        using var file = new MemoryStream();
        using var w = new BinaryWriter(file);
        w.Write("II*\0"u8); w.Write(8u); w.Write((ushort)8);
        // Image width and length, bits per sample, compression (deflate), tile width and length, tile offsets and byte counts.
        foreach (var (tag, type, count, value) in new (ushort, ushort, uint, uint)[] { (256, 4, 1, size), (257, 4, 1, size), (258, 3, 1, 8), (259, 3, 1, 8),
                     (322, 3, 1, tile), (323, 3, 1, tile), (324, 4, tiles, head), (325, 4, tiles, head + 4 * tiles) })
        {
            w.Write(tag); w.Write(type); w.Write(count); w.Write(value);
        }
        w.Write(0u);
        foreach (uint v in offsets.Concat(counts)) w.Write(v);
        w.Write(data.ToArray());
        w.Flush();
        return (QuadKey(qx, qy), file.ToArray());
    }

    private static string QuadKey(int x, int y) =>
        new(Enumerable.Range(0, 10).Select(i => (char)('0' + ((x >> (9 - i)) & 1) + 2 * ((y >> (9 - i)) & 1))).ToArray());

    // ── Geocoding ────────────────────────────────────────────────────────────────────────────

    private static int Limit(string? text) => int.TryParse(text, out int n) && n > 0 ? n : 5;

    /// <summary>
    /// Forward search is a case-insensitive substring match on name or city, in file order, with
    /// none of the relevance ranking or typo tolerance that Mapbox and Photon give.
    /// </summary>
    private List<JsonNode> Find(string q, int limit) => _places
        .Where(p => ((string)p!["name"]!).Contains(q.Trim(), StringComparison.OrdinalIgnoreCase) || ((string)p["city"]!).Contains(q.Trim(), StringComparison.OrdinalIgnoreCase))
        .Take(limit).Select(p => p!).ToList();

    private List<JsonNode> Nearest(double lat, double lon) => _places
        .OrderBy(p => Math.Pow((double)p!["lat"]! - lat, 2) + Math.Pow((double)p["lon"]! - lon, 2)).Take(1).Select(p => p!).ToList();

    /// <summary>A forward search by name, or a reverse one when the query is "lon,lat".</summary>
    private string Mapbox(string q, int limit)
    {
        var parts = q.Split(',');
        var places = parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, Inv, out double lon) && double.TryParse(parts[1], NumberStyles.Float, Inv, out double lat)
            ? Nearest(lat, lon) : Find(q, limit);
        var features = new JsonArray();
        foreach (var p in places)
        {
            string name = (string)p["name"]!, city = (string)p["city"]!, country = (string)p["country"]!;
            features.Add(new JsonObject
            {
                ["id"] = "poi." + name.GetHashCode().ToString("x", Inv),
                ["text"] = name,
                ["place_name"] = $"{name}, {city}, {country}",
                ["center"] = new JsonArray((double)p["lon"]!, (double)p["lat"]!),
                ["context"] = new JsonArray(
                    new JsonObject { ["id"] = "place.1", ["text"] = city },
                    new JsonObject { ["id"] = "country.1", ["text"] = country, ["short_code"] = ((string)p["countrycode"]!).ToLowerInvariant() }),
            });
        }
        return new JsonObject { ["type"] = "FeatureCollection", ["features"] = features }.ToJsonString();
    }

    private static string Photon(List<JsonNode> places)
    {
        var features = new JsonArray();
        foreach (var p in places)
            features.Add(new JsonObject
            {
                ["type"] = "Feature",
                ["geometry"] = new JsonObject { ["type"] = "Point", ["coordinates"] = new JsonArray((double)p["lon"]!, (double)p["lat"]!) },
                ["properties"] = new JsonObject
                {
                    ["name"] = (string)p["name"]!, ["city"] = (string)p["city"]!, ["country"] = (string)p["country"]!,
                    ["countrycode"] = (string)p["countrycode"]!, ["osm_key"] = "place", ["osm_value"] = "square",
                },
            });
        return new JsonObject { ["type"] = "FeatureCollection", ["features"] = features }.ToJsonString();
    }

    private static double D(Group g) => double.Parse(g.Value, Inv);

    private static string Resource(string name) => Encoding.UTF8.GetString(ResourceBytes(name));

    private static byte[] ResourceBytes(string name)
    {
        using var s = typeof(SiteDataServer).Assembly.GetManifestResourceStream("SiteData." + name)!;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }
}
