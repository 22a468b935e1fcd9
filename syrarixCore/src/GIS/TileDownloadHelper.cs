using System.Net.Http;

namespace syrarix.Core.GIS;

/// <summary>Downloads raster tiles once and keeps them in a disk cache.</summary>
public static class TileDownloadHelper
{
    /// <summary>
    /// Returns the cached bytes when <paramref name="cachePath"/> holds a non-empty file that passes
    /// <paramref name="validateContent"/>; otherwise downloads <paramref name="url"/>. A failed
    /// status, a response refused by <paramref name="validateResponse"/>, content refused by
    /// <paramref name="validateContent"/> or a network error gives null, logged under
    /// <paramref name="label"/>; only good downloads are cached. Cancellation propagates.
    /// </summary>
    public static async Task<byte[]?> FetchWithCacheAsync(
        HttpClient client,
        string url,
        string cachePath,
        Action<string>? logger = null,
        Func<HttpResponseMessage, Task<bool>>? validateResponse = null,
        Func<byte[], bool>? validateContent = null,
        string label = "tile",
        CancellationToken ct = default)
    {
        if (File.Exists(cachePath))
        {
            try
            {
                byte[] cached = await File.ReadAllBytesAsync(cachePath, ct);
                if (cached.Length > 0 && (validateContent == null || validateContent(cached)))
                    return cached;
            }
            catch (IOException) { }
            // An empty or unreadable cache entry is dropped and fetched again.
            TryDeleteFile(cachePath);
        }

        try
        {
            using var response = await client.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode)
            {
                logger?.Invoke($"{label}: HTTP {(int)response.StatusCode} for {url}");
                return null;
            }
            if (validateResponse != null && !await validateResponse(response))
            {
                logger?.Invoke($"{label}: unusable response for {url}");
                return null;
            }

            byte[] data = await response.Content.ReadAsByteArrayAsync(ct);
            if (data.Length == 0 || (validateContent != null && !validateContent(data)))
            {
                logger?.Invoke($"{label}: unusable content for {url}");
                return null;
            }

            try
            {
                string? dir = Path.GetDirectoryName(cachePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Written to a temporary file and moved into place, so a write that stops partway
                // never leaves a truncated tile in the cache.
                string tempPath = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try { await File.WriteAllBytesAsync(tempPath, data, ct); File.Move(tempPath, cachePath, true); }
                finally { TryDeleteFile(tempPath); }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger?.Invoke($"{label}: could not cache tile ({ex.Message})");
            }
            return data;
        }
        catch (HttpRequestException ex)
        {
            logger?.Invoke($"{label}: download failed ({ex.Message})");
            return null;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            logger?.Invoke($"{label}: download timed out for {url}");
            return null;
        }
    }

    /// <summary>True for little- ("II*\0") or big-endian ("MM\0*") TIFF, BigTIFF included.</summary>
    public static bool LooksLikeTiff(byte[] data)
    {
        return data != null && data.Length >= 4
            && ((data[0] == 'I' && data[1] == 'I' && (data[2] == 42 || data[2] == 43) && data[3] == 0)
             || (data[0] == 'M' && data[1] == 'M' && data[2] == 0 && (data[3] == 42 || data[3] == 43)));
    }

    public static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
