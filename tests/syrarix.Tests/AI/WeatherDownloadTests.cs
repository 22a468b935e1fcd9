/*
 * Checks the weather download against one loopback server that plays both the weather API and the
 * file host. Constants.WeatherApiEndpoint points at that server for the length of the test. The
 * API's answer names a zip on the same server, and the service extracts the site's EPW into the
 * weather cache. A second call for the same coordinates asks the API again but finds the cached
 * file and fetches no archive.
 */
using System.IO.Compression;
using System.Text;
using syrarix.Data;
using syrarix.Tests.Core;

namespace syrarix.Tests.AI;

/// <summary>The weather file download LocTimeData falls back on: the weather API names an archive, the archive's EPW is kept in the cache.</summary>
public class WeatherDownloadTests
{
    [Fact]
    public async Task Download_extracts_the_sites_epw_and_reuses_the_cached_file()
    {
        string name = "site-" + Guid.NewGuid().ToString("N");
        string epw = "LOCATION,Test Site,,,,,50.50,3.98,1.0,100.0\n";
        using var memory = new MemoryStream();
        // leaveOpen keeps the memory stream readable after the archive is disposed, which is when
        // the entry is written into it.
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(archive.CreateEntry("climate/" + name + ".epw").Open()))
            writer.Write(epw);
        // The handler captures this variable, so the API's answer can name the server's own
        // address, which is known only once the server exists.
        string address = null!;
        // Every path other than /weather is answered with the zip.
        using var server = new LoopbackServer((request, _) => request.Url!.AbsolutePath == "/weather"
            ? (200, "application/json", Encoding.UTF8.GetBytes($"{{\"DownloadUrl\":\"{address}/files/{name}.zip\"}}"))
            : (200, "application/zip", memory.ToArray()));
        address = server.Address;
        string saved = Constants.WeatherApiEndpoint;
        Constants.WeatherApiEndpoint = server.Address + "/weather";
        try
        {
            var service = new WeatherDataService();
            string path = await service.DownloadAndExtractEpwAsync(50.5, 3.98);
            string again = await service.DownloadAndExtractEpwAsync(50.5, 3.98);

            // The cached file is named after the entry alone, without the archive's folder.
            Assert.Equal(Path.Combine(Constants.WeatherDataCache, name + ".epw"), path);
            Assert.Equal(epw, File.ReadAllText(path));
            Assert.Equal(path, again);
            // The lookup is made each time with invariant coordinates; the archive is fetched once.
            Assert.Equal(new[] { "/weather?lat=50.5&lon=3.98", $"/files/{name}.zip", "/weather?lat=50.5&lon=3.98" },
                server.Requests.Select(r => r.PathAndQuery));
            // Deleting the cached file makes the next run download it again.
            File.Delete(path);
        }
        finally { Constants.WeatherApiEndpoint = saved; }
    }
}
