// Stand-in for the Copernicus climate data store's retrieve API as the plug-in's Era5LandClient uses
// it, on a loopback port. It holds no reanalysis: a request for the ERA5-Land point time series
// (POST /api/retrieve/v1/processes/reanalysis-era5-land-timeseries/execution) is answered at once
// (200) with the link of a zip of hourly CSV files for the requested variables, location and dates,
// computed from a plain climate of the latitude: clear-sky sun from the solar position, a seasonal
// and daily temperature wave, steady pressure and wind, a shower every fourth day. Columns follow
// the variable pairs the client reads: dew point and temperature, pressure and precipitation, solar
// and thermal radiation, wind u and v, each file named after its pair.
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CdsStandIn;

public sealed class CdsServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _results = new();

    private CdsServer(int port)
    {
        Address = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Address.ToString());
    }

    public Uri Address { get; }

    /// <summary>The retrieve API's base address, as the client's setting takes it.</summary>
    public string ApiAddress => Address + "api/retrieve/v1";

    public event Action<string>? RequestAnswered;

    /// <summary>Port 0 takes a free one.</summary>
    public static CdsServer Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        var server = new CdsServer(port);
        server._listener.Start();
        _ = Task.Run(server.ServeAsync);
        return server;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            string path = context.Request.Url!.AbsolutePath;
            if (context.Request.HttpMethod == "POST" && path == "/api/retrieve/v1/processes/reanalysis-era5-land-timeseries/execution")
            {
                string body = await new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
                var inputs = JsonNode.Parse(body)!["inputs"]!;
                var id = Guid.NewGuid().ToString("N");
                var zip = Era5LandTimeSeries.Zip(inputs);
                lock (_results) _results[id] = zip;
                RequestAnswered?.Invoke(inputs.ToJsonString());
                var href = $"{Address}download/{id}.zip";
                await WriteAsync(response, "application/json", Encoding.UTF8.GetBytes(new JsonObject
                {
                    ["jobID"] = id,
                    ["status"] = "successful",
                    ["asset"] = new JsonObject { ["value"] = new JsonObject { ["href"] = href, ["type"] = "application/zip" } },
                }.ToJsonString()));
            }
            else if (context.Request.HttpMethod == "GET" && path.StartsWith("/download/") && path.EndsWith(".zip"))
            {
                byte[]? zip;
                lock (_results) _results.TryGetValue(path["/download/".Length..^".zip".Length], out zip);
                if (zip == null) { response.StatusCode = 404; await WriteAsync(response, "text/plain", Encoding.UTF8.GetBytes("No such result")); }
                else await WriteAsync(response, "application/zip", zip);
            }
            else
            {
                response.StatusCode = 404;
                await WriteAsync(response, "application/json", Encoding.UTF8.GetBytes("{\"message\":\"No route for " + context.Request.HttpMethod + " " + path + "\"}"));
            }
        }
        catch (Exception ex)
        {
            response.StatusCode = 400;
            await WriteAsync(response, "application/json", Encoding.UTF8.GetBytes(new JsonObject { ["message"] = ex.Message }.ToJsonString()));
        }
    }

    private static async Task WriteAsync(HttpListenerResponse response, string contentType, byte[] bytes)
    {
        response.ContentType = contentType;
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch (ObjectDisposedException) { }
    }
}

public static class Era5LandTimeSeries
{
    // Each file holds one pair of variables, in the order of its columns, under the short names
    // ERA5-Land gives them.
    private static readonly (string File, string[] Variables, string[] Columns)[] Pairs =
    {
        ("2m_dewpoint_temperature-2m_temperature", new[] { "2m_dewpoint_temperature", "2m_temperature" }, new[] { "d2m", "t2m" }),
        ("surface_pressure-total_precipitation", new[] { "surface_pressure", "total_precipitation" }, new[] { "sp", "tp" }),
        ("surface_solar_radiation_downwards-surface_thermal_radiation_downwards", new[] { "surface_solar_radiation_downwards", "surface_thermal_radiation_downwards" }, new[] { "ssrd", "strd" }),
        ("10m_u_component_of_wind-10m_v_component_of_wind", new[] { "10m_u_component_of_wind", "10m_v_component_of_wind" }, new[] { "u10", "v10" }),
    };

    /// <summary>
    /// A zip with one CSV per variable pair the request asks for in full, one row per UTC hour of
    /// the inclusive date range.
    /// </summary>
    public static byte[] Zip(JsonNode inputs)
    {
        var variables = inputs["variable"]!.AsArray().Select(v => v!.GetValue<string>()).ToHashSet();
        double lat = inputs["location"]!["latitude"]!.GetValue<double>();
        double lon = inputs["location"]!["longitude"]!.GetValue<double>();
        var range = inputs["date"]!.AsArray()[0]!.GetValue<string>().Split('/');
        var start = DateTime.ParseExact(range[0], "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var end = DateTime.ParseExact(range[1], "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(1);

        using var memory = new MemoryStream();
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (file, pair, columns) in Pairs.Where(p => p.Variables.All(variables.Contains)))
            {
                using var writer = new StreamWriter(archive.CreateEntry(file + ".csv").Open(), Encoding.ASCII);
                writer.WriteLine("valid_time," + string.Join(",", columns) + ",latitude,longitude");
                for (var t = start; t < end; t = t.AddHours(1))
                {
                    var values = pair.Select(v => Value(v, lat, lon, t).ToString("R", CultureInfo.InvariantCulture));
                    writer.WriteLine(t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "," + string.Join(",", values)
                        + "," + lat.ToString(CultureInfo.InvariantCulture) + "," + lon.ToString(CultureInfo.InvariantCulture));
                }
            }
        }
        return memory.ToArray();
    }

    /// <summary>
    /// The value of a variable at a place and UTC hour: kelvin, pascal, metres of water and joules
    /// per square metre over the hour, metres per second.
    /// </summary>
    public static double Value(string variable, double lat, double lon, DateTime utc)
    {
        int day = utc.DayOfYear;
        double solarHour = utc.Hour + 0.5 + lon / 15.0;
        double declination = 23.44 * Math.PI / 180 * Math.Sin(2 * Math.PI * (284 + day) / 365.0);
        double phi = lat * Math.PI / 180;
        double hourAngle = (solarHour - 12) * 15 * Math.PI / 180;
        double sunHeight = Math.Sin(phi) * Math.Sin(declination) + Math.Cos(phi) * Math.Cos(declination) * Math.Cos(hourAngle);

        // Warmest about 20 days after the solstice of the hemisphere, daily peak mid-afternoon.
        double season = Math.Cos(2 * Math.PI * (day - (lat >= 0 ? 192 : 9)) / 365.0);
        double daily = Math.Cos(2 * Math.PI * (solarHour - 15) / 24.0);
        double temperature = 273.15 + 27 - 0.4 * Math.Abs(lat) + 0.25 * Math.Abs(lat) * season + 4 * daily;

        return variable switch
        {
            "2m_temperature" => temperature,
            "2m_dewpoint_temperature" => temperature - 5 - 2 * daily,
            "surface_pressure" => 101325,
            "total_precipitation" => day % 4 == 0 && utc.Hour is >= 14 and < 17 ? 0.001 : 0,
            "surface_solar_radiation_downwards" => 3600 * 1000 * 0.75 * Math.Max(0, sunHeight),
            "surface_thermal_radiation_downwards" => 3600 * 0.8 * 5.670374419e-8 * Math.Pow(temperature, 4),
            "10m_u_component_of_wind" => 3 + Math.Sin(2 * Math.PI * day / 365.0),
            "10m_v_component_of_wind" => 1 + 0.5 * daily,
            _ => 0,
        };
    }
}
