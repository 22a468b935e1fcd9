// Replacement for the GIS services the site import reaches (Overpass, the Esri elevation tiles,
// map tiles, Mapbox geocoding and its Photon fallback), answering for one site from the data
// files it ships: OSM elements (data/osm.json), one terrain raster (data/terrain.asc, an ESRI
// ASCII grid in degrees), one map tile (data/tile.png) and the places geocoding finds
// (data/places.json). Requests are filtered as the real services would: Overpass by the query's
// bbox and element selectors, terrain and map tiles by their tile's extent, geocoding by name or
// nearest place. Anything else (Overture, canopy heights) answers 404.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SiteData;

public sealed class SiteDataServer : IDisposable
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly HttpListener _listener = new();
    private readonly JsonArray _elements;
    private readonly JsonArray _places;
    private readonly byte[] _tile;
    private readonly float[,] _terrain;
    private readonly double _west, _south, _cell;

    public SiteDataServer(int port)
    {
        Address = $"http://127.0.0.1:{port}";
        _elements = (JsonArray)JsonNode.Parse(Resource("osm.json"))!["elements"]!;
        _places = (JsonArray)JsonNode.Parse(Resource("places.json"))!;
        _tile = ResourceBytes("tile.png");
        (_terrain, _west, _south, _cell) = ReadAsciiGrid(Resource("terrain.asc"));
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
            Match m;
            if (path == "/overpass/api/status")
            {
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
                body = Overlaps(s, w, n, e) ? _tile : null;
                type = "image/png";
            }
            else if ((m = Regex.Match(path, @"^/mapbox/geocoding/v5/mapbox\.places/(.+)\.json$")).Success)
            {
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

            response.StatusCode = body == null ? 404 : 200;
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

    /// <summary>Bilinear sample of the raster; outside it, the nearest edge value.</summary>
    private float Elevation(double lat, double lon)
    {
        int rows = _terrain.GetLength(0), cols = _terrain.GetLength(1);
        double fx = Math.Clamp((lon - _west) / _cell - 0.5, 0, cols - 1);
        double fy = Math.Clamp((_south + rows * _cell - lat) / _cell - 0.5, 0, rows - 1);
        int x0 = (int)fx, y0 = (int)fy, x1 = Math.Min(x0 + 1, cols - 1), y1 = Math.Min(y0 + 1, rows - 1);
        double tx = fx - x0, ty = fy - y0;
        double top = _terrain[y0, x0] * (1 - tx) + _terrain[y0, x1] * tx;
        double bottom = _terrain[y1, x0] * (1 - tx) + _terrain[y1, x1] * tx;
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

    // ── Geocoding ────────────────────────────────────────────────────────────────────────────

    private static int Limit(string? text) => int.TryParse(text, out int n) && n > 0 ? n : 5;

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
