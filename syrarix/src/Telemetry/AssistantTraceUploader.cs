/*
 * Queues local .jsonl assistant trace files and uploads each one gzip-compressed, together with
 * session and license details. RegisterTraceFile records a path in memory and in a pending JSON
 * manifest under the app-data trace folder. UploadPendingTracesAsync later merges both sources,
 * builds one package per file through TryCreatePackage, and sends it through the auth service. A
 * second manifest keeps SHA-256 hashes of uploaded content so that content already sent is
 * skipped. Every manifest read-modify-write runs under one lock, and most failures are swallowed
 * rather than thrown.
 */
using System.IO;
using syrarix.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace syrarix.Telemetry;

internal static class AssistantTraceUploader
{
    /// <summary>
    /// Files over 5 MiB are dropped from the queue before they are read, and payloads over 1 MiB
    /// after gzip are dropped too.
    /// </summary>
    private const long MaxRawBytes = 5 * 1024 * 1024;
    private const int MaxCompressedBytes = 1024 * 1024;
    /// <summary>
    /// The pending manifest keeps its newest 50 paths and the completed manifest its newest 200
    /// hashes; TakeLast discards older entries.
    /// </summary>
    private const int MaxTrackedPaths = 50;
    private const int MaxCompletedHashes = 200;
    /// <summary>
    /// Guards each read-modify-write of the two manifest files and of _registeredTraceFiles within
    /// this process.
    /// </summary>
    private static readonly object _manifestLock = new();
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false
    };
    /// <summary>
    /// Paths registered during this process. RemovePending only edits the manifest and never prunes
    /// this set, so these paths are checked again on every upload call in the process.
    /// </summary>
    private static readonly HashSet<string> _registeredTraceFiles =
        new(StringComparer.OrdinalIgnoreCase);

    private static string TraceRoot =>
        Path.Combine(Constants.LocalAppDataPath, "assistant-traces");

    private static string PendingManifestPath => Path.Combine(TraceRoot, "upload-pending.json");
    private static string CompletedManifestPath => Path.Combine(TraceRoot, "upload-completed.json");

    /// <summary>
    /// Blank paths are ignored. Otherwise the absolute path joins the in-memory set at once and is
    /// appended to the pending manifest unless it is already listed, matching case-insensitively.
    /// Any exception is swallowed, including a failed manifest write, so the path may then live
    /// only in memory.
    /// </summary>
    public static void RegisterTraceFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            var full = Path.GetFullPath(path);
            lock (_manifestLock)
            {
                _registeredTraceFiles.Add(full);
                var pending = ReadStringList(PendingManifestPath);
                if (pending.Contains(full, StringComparer.OrdinalIgnoreCase)) return;
                pending.Add(full);
                // With 50 paths already pending, adding a 51st keeps the last 50, so the oldest
                // registration drops out.
                pending = pending.Distinct(StringComparer.OrdinalIgnoreCase).TakeLast(MaxTrackedPaths).ToList();
                WriteStringList(PendingManifestPath, pending);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Does nothing without a session. Paths are snapshotted under the lock and then processed
    /// outside it, so network calls never hold the lock.
    /// </summary>
    public static async Task UploadPendingTracesAsync(SessionInfo session, CancellationToken cancellationToken = default)
    {
        if (session == null) return;

        List<string> paths;
        HashSet<string> completed;
        lock (_manifestLock)
        {
            // Merges the persisted queue with this process's registrations and normalizes each to
            // a full path. Paths that GetFullPath rejects become empty and are dropped, and
            // case-insensitive duplicates are removed.
            paths = ReadStringList(PendingManifestPath)
                .Concat(_registeredTraceFiles)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => SafeFullPath(path))
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            completed = new HashSet<string>(ReadStringList(CompletedManifestPath), StringComparer.OrdinalIgnoreCase);
        }

        foreach (var path in paths)
        {
            // Cancellation is checked only between files and sits outside the try, so it ends the
            // method with OperationCanceledException.
            cancellationToken.ThrowIfCancellationRequested();
            // A file that cannot be packaged leaves the queue only when TryCreatePackage sets
            // removePending; otherwise it stays pending for a later call.
            if (!TryCreatePackage(path, session, out var package, out var removePending))
            {
                if (removePending) RemovePending(path);
                continue;
            }

            // Content whose hash is already recorded is dequeued without being sent again, even
            // when it sits under a different path.
            if (completed.Contains(package!.Sha256))
            {
                RemovePending(path);
                continue;
            }

            try
            {
                await SyrarixData.AuthService.UploadAssistantTraceAsync(package, cancellationToken).ConfigureAwait(false);
                // Marking the hash before dequeuing means a stop between the two leaves a path
                // whose hash is known, so the next run skips it instead of resending.
                MarkCompleted(package.Sha256);
                RemovePending(path);
            }
            catch (Exception)
            {
                // Any upload failure ends the whole run, and this file and all later ones stay
                // pending for the next call.
                return;
            }
        }
    }

    /// <summary>
    /// Reads, checks and compresses one trace. removePending is set when the file is missing, has
    /// an extension other than .jsonl, exceeds the raw cap, has no "t" events, or compresses to
    /// zero bytes or past the cap. An empty file or any exception returns false with removePending
    /// still false, so the path stays queued.
    /// </summary>
    internal static bool TryCreatePackage(
        string path,
        SessionInfo session,
        out AssistantTraceUploadPackage? package,
        out bool removePending)
    {
        package = null;
        removePending = false;
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                removePending = true;
                return false;
            }

            var fileInfo = new FileInfo(path);
            if (!fileInfo.Extension.Equals(".jsonl", StringComparison.OrdinalIgnoreCase))
            {
                removePending = true;
                return false;
            }
            if (fileInfo.Length <= 0) return false;
            if (fileInfo.Length > MaxRawBytes)
            {
                removePending = true;
                return false;
            }

            var raw = ReadAllBytesShared(fileInfo.FullName);
            var metadata = AnalyzeJsonl(raw);
            if (metadata.TurnCount <= 0)
            {
                removePending = true;
                return false;
            }

            var compressed = Compress(raw);
            if (compressed.Length == 0 || compressed.Length > MaxCompressedBytes)
            {
                removePending = true;
                return false;
            }

            // The hash covers the uncompressed bytes, so the completed-manifest check depends on
            // file content, not on gzip output.
            var hash = Convert.ToHexString(SHA256.HashData(raw)).ToLowerInvariant();
            // FileName joins the trace id with the first 12 hex digits of the hash; for example, a
            // trace id of "run_1" gives "run_1-" + hash[..12] + ".jsonl.gz".
            var traceId = BuildTraceId(fileInfo);
            package = new AssistantTraceUploadPackage
            {
                TraceId = traceId,
                SessionUuid = session.SessionId.ToString(),
                UserEmail = session.UserEmail ?? string.Empty,
                LicenseId = session.LicenseId ?? string.Empty,
                LicenseType = session.LicenseType ?? string.Empty,
                HardwareId = session.HardwareId ?? string.Empty,
                PluginVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)
                                ?? string.Empty,
                RhinoVersion = GetRhinoVersion(),
                Model = metadata.Model,
                RawBytes = raw.Length,
                Sha256 = hash,
                TurnCount = metadata.TurnCount,
                EventCounts = metadata.EventCounts,
                Truncated = false,
                FileName = traceId + "-" + hash[..12] + ".jsonl.gz",
                Payload = compressed
            };
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static byte[] ReadAllBytesShared(string path)
    {
        // ReadWrite and Delete sharing let the trace be read while another handle still has it
        // open for writing or deletion.
        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>
    /// Yields an empty string when the Rhino version cannot be read, so packaging does not fail on
    /// it.
    /// </summary>
    private static string GetRhinoVersion()
    {
        try { return Rhino.RhinoApp.Version.ToString(); }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Parses each non-blank line as its own JSON object and counts the string value of its "e"
    /// property. Lines that are invalid JSON or lack a non-empty string "e" are skipped. The last
    /// "s" line with a string "model" sets Model. For example, lines with e = s, t, t, x give
    /// counts {s:1, t:2, x:1} and a TurnCount of 2.
    /// </summary>
    private static AssistantTraceMetadata AnalyzeJsonl(byte[] raw)
    {
        var eventCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        var model = string.Empty;
        using var memory = new MemoryStream(raw, writable: false);
        using var reader = new StreamReader(memory, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                using var doc = JsonDocument.Parse(line);
                if (!doc.RootElement.TryGetProperty("e", out var eventElement) ||
                    eventElement.ValueKind != JsonValueKind.String)
                    continue;
                var eventName = eventElement.GetString() ?? string.Empty;
                if (eventName.Length == 0) continue;
                eventCounts[eventName] = eventCounts.TryGetValue(eventName, out var count) ? count + 1 : 1;
                if (eventName == "s" &&
                    doc.RootElement.TryGetProperty("model", out var modelElement) &&
                    modelElement.ValueKind == JsonValueKind.String)
                {
                    model = modelElement.GetString() ?? string.Empty;
                }
            }
            catch (JsonException)
            {
            }
        }

        // A missing "t" leaves turns at 0, which TryCreatePackage treats as nothing to upload.
        eventCounts.TryGetValue("t", out var turns);
        return new AssistantTraceMetadata(turns, model, eventCounts);
    }

    /// <summary>
    /// The gzip stream is disposed before ToArray so that its final block and footer reach output;
    /// leaveOpen keeps output usable after that.
    /// </summary>
    private static byte[] Compress(byte[] raw)
    {
        using var output = new MemoryStream();
        using (var gzip = new System.IO.Compression.GZipStream(output, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
        {
            gzip.Write(raw, 0, raw.Length);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Keeps only letters, digits, '-', '_' and '.' from the name without its extension. For
    /// example, "my trace#1.jsonl" gives "mytrace1", and a name with none of these characters falls
    /// back to "assistant-trace".
    /// </summary>
    private static string BuildTraceId(FileInfo fileInfo)
    {
        var stem = Path.GetFileNameWithoutExtension(fileInfo.Name);
        var safe = new StringBuilder(stem.Length);
        foreach (var c in stem)
        {
            if (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.')
                safe.Append(c);
        }
        return safe.Length > 0 ? safe.ToString() : "assistant-trace";
    }

    /// <summary>
    /// Returns an empty string instead of throwing for a path GetFullPath rejects, so callers can
    /// filter it out.
    /// </summary>
    private static string SafeFullPath(string path)
    {
        try { return Path.GetFullPath(path); }
        catch { return string.Empty; }
    }

    /// <summary>
    /// A missing, unreadable or malformed manifest reads as an empty list, so a damaged file simply
    /// restarts that list.
    /// </summary>
    private static List<string> ReadStringList(string path)
    {
        try
        {
            if (!File.Exists(path)) return new List<string>();
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<List<string>>(json, JsonOptions) ?? new List<string>();
        }
        catch
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Creates the trace folder on first write. Exceptions here are not caught and reach the
    /// caller.
    /// </summary>
    private static void WriteStringList(string path, List<string> values)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        File.WriteAllText(path, JsonSerializer.Serialize(values, JsonOptions));
    }

    /// <summary>
    /// Removes every entry whose full path matches case-insensitively, and rewrites the manifest
    /// only when something was removed.
    /// </summary>
    private static void RemovePending(string path)
    {
        lock (_manifestLock)
        {
            var pending = ReadStringList(PendingManifestPath);
            if (pending.RemoveAll(value => string.Equals(SafeFullPath(value), SafeFullPath(path), StringComparison.OrdinalIgnoreCase)) > 0)
                WriteStringList(PendingManifestPath, pending);
        }
    }

    /// <summary>
    /// Blank hashes are ignored. A new hash is appended and the list is trimmed to the newest 200.
    /// </summary>
    private static void MarkCompleted(string sha256)
    {
        if (string.IsNullOrWhiteSpace(sha256)) return;
        lock (_manifestLock)
        {
            var completed = ReadStringList(CompletedManifestPath);
            if (completed.Contains(sha256, StringComparer.OrdinalIgnoreCase)) return;
            completed.Add(sha256);
            completed = completed.Distinct(StringComparer.OrdinalIgnoreCase).TakeLast(MaxCompletedHashes).ToList();
            WriteStringList(CompletedManifestPath, completed);
        }
    }

    private sealed record AssistantTraceMetadata(int TurnCount, string Model, Dictionary<string, int> EventCounts);
}
