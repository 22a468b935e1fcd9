/*
 * Downloads a URL's response body into a local file.
 */
using System.Threading.Tasks;

namespace syrarix.Core.FileIO;

public class RemoteServer
{
    public static async Task DownloadFileAsync(string fileUrl, string localPath)
    {
        var client = new System.Net.Http.HttpClient();

        var response = await client.GetAsync(fileUrl); // GET 요청
        // Throws on a non-success status before the file is opened, leaving any existing file
        // untouched.
        response.EnsureSuccessStatusCode();

        using var fs = new FileStream(localPath, FileMode.Create);
        await response.Content.CopyToAsync(fs);        // 📦 바이트 직접 복사
    }
}
