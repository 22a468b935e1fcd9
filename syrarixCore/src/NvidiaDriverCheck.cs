/*
 * Finds NVIDIA display adapters and their driver versions, checks the oldest driver against a
 * required minimum, remembers a passed check on disk, and looks up the latest driver download.
 * Detection asks WMI first and reads the display adapter registry class key only when the WMI
 * query throws. Both paths keep adapters whose name contains "NVIDIA" and convert the Windows
 * driver version with ConvertToNvidiaVersion. The remembered check is JSON encrypted with DPAPI
 * for the current user under local application data, and IsVerificationCached reads it back and
 * tests it against the requirement.
 */
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace syrarix.Core
{
    public sealed record NvidiaGpuInfo(string Name, string WindowsDriverVersion, Version NvidiaVersion);

    public sealed record NvidiaDriverVerificationState(string VerifiedDriverVersion, string MinimumRequiredVersion, DateTimeOffset VerifiedAtUtc)
    {
        /// <summary>
        /// Both the stored detected version and the stored minimum must reach the requested
        /// minimum, so a record written under a lower requirement fails once the requirement rises.
        /// For example, a stored "581.80" tested against 582.0 returns false. Unparseable stored
        /// text also returns false.
        /// </summary>
        public bool Meets(Version minimumRequiredVersion)
        {
            if (!NvidiaDriverRequirements.TryParseVersion(VerifiedDriverVersion, out var detectedVersion))
            {
                return false;
            }

            if (!NvidiaDriverRequirements.TryParseVersion(MinimumRequiredVersion, out var minimumVersion))
            {
                return false;
            }

            return detectedVersion >= minimumRequiredVersion && minimumVersion >= minimumRequiredVersion;
        }
    }

    public sealed record NvidiaDriverCheckResult(
        IReadOnlyList<NvidiaGpuInfo> Gpus,
        NvidiaGpuInfo? LowestVersionGpu,
        Version MinimumRequiredVersion)
    {
        public bool HasNvidiaGpu => Gpus.Count > 0;
        /// <summary>
        /// False when no NVIDIA adapter was found, because LowestVersionGpu is then null.
        /// </summary>
        public bool MeetsMinimum => LowestVersionGpu != null && LowestVersionGpu.NvidiaVersion >= MinimumRequiredVersion;
        /// <summary>
        /// With no adapter this reports "0.00".
        /// </summary>
        public string DetectedVersionText => LowestVersionGpu == null ? FormatVersion(new Version(0, 0)) : FormatVersion(LowestVersionGpu.NvidiaVersion);
        public string MinimumRequiredVersionText => FormatVersion(MinimumRequiredVersion);

        private static string FormatVersion(Version version) => NvidiaDriverRequirements.FormatVersion(version);
    }

    public sealed record NvidiaDriverDownloadInfo(string DownloadUrl, string? DriverVersion);

    public static class NvidiaDriverRequirements
    {
        /// <summary>
        /// Expressed in the major.minor form produced by ConvertToNvidiaVersion, not in the
        /// four-part Windows driver form.
        /// </summary>
        public static readonly Version MinimumRequiredVersion = new(581, 80);

        /// <summary>
        /// This is the display adapter device class key, and each numbered subkey under it
        /// describes one installed adapter.
        /// </summary>
        private const string DisplayAdapterClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
        private const string VerificationFileName = "gpu-driver";
        private const string FileExtension = ".dat";
        private const string NvidiaDriverApiUrl =
            "https://gfwsl.geforce.com/services_toolkit/services/com/nvidia/services/AjaxDriverService.php" +
            "?func=DriverManualLookup" +
            "&pfid=929" +
            "&osID=57" +
            "&dch=1" +
            "&upCRD=0";
        private const string NvidiaManualDownloadPage = "https://www.nvidia.com/Download/index.aspx";

        public static string ManualDownloadPageUrl => NvidiaManualDownloadPage;

        public static NvidiaDriverCheckResult Evaluate(Version? minimumRequiredVersion = null)
        {
            var requiredVersion = minimumRequiredVersion ?? MinimumRequiredVersion;
            var gpus = DetectNvidiaGpus();
            // The lowest version decides the result, so every NVIDIA adapter must meet the
            // minimum. OrderBy is stable, so on a tie the first detected adapter is chosen.
            var lowestVersionGpu = gpus.Count == 0
                ? null
                : gpus.OrderBy(g => g.NvidiaVersion).First();

            return new NvidiaDriverCheckResult(gpus, lowestVersionGpu, requiredVersion);
        }

        public static List<NvidiaGpuInfo> DetectNvidiaGpus()
        {
            // The registry fallback runs only when the WMI query throws. A successful query with
            // no NVIDIA adapters returns its empty list, and the registry is not consulted.
            if (TryDetectNvidiaGpusFromWmi(out var gpus))
            {
                return gpus;
            }

            return DetectNvidiaGpusFromRegistry();
        }

        private static bool TryDetectNvidiaGpusFromWmi(out List<NvidiaGpuInfo> gpus)
        {
            gpus = new List<NvidiaGpuInfo>();

            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name, DriverVersion FROM Win32_VideoController");
                using var collection = searcher.Get();

                foreach (ManagementBaseObject obj in collection)
                {
                    // Each management object is disposed after its properties are read.
                    using var current = obj;
                    var name = current["Name"] as string;
                    var driverVersion = current["DriverVersion"] as string;

                    if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(driverVersion))
                    {
                        continue;
                    }

                    if (!name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    gpus.Add(new NvidiaGpuInfo(name, driverVersion, ConvertToNvidiaVersion(driverVersion)));
                }

                return true;
            }
            catch
            {
                // Drops adapters added before the failure, so the caller gets only the registry
                // result and not a mix of both sources.
                gpus.Clear();
                return false;
            }
        }

        private static List<NvidiaGpuInfo> DetectNvidiaGpusFromRegistry()
        {
            var gpus = new List<NvidiaGpuInfo>();

            try
            {
                using var classKey = Registry.LocalMachine.OpenSubKey(DisplayAdapterClassKey);
                if (classKey == null)
                {
                    return gpus;
                }

                foreach (var subKeyName in classKey.GetSubKeyNames())
                {
                    // The per-subkey catch skips an unreadable adapter key without ending the
                    // scan. The outer catch returns whatever was collected before a failure on the
                    // class key itself.
                    try
                    {
                        using var adapterKey = classKey.OpenSubKey(subKeyName);
                        if (adapterKey == null)
                        {
                            continue;
                        }

                        var name = adapterKey.GetValue("DriverDesc") as string;
                        var driverVersion = adapterKey.GetValue("DriverVersion") as string;

                        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(driverVersion))
                        {
                            continue;
                        }

                        if (!name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        gpus.Add(new NvidiaGpuInfo(name, driverVersion, ConvertToNvidiaVersion(driverVersion)));
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return gpus;
        }

        /// <summary>
        /// Builds the NVIDIA version from the last five digits of the third and fourth segments
        /// joined together. The first three digits become the major and the last two the minor. For
        /// example, "32.0.15.8180" joins to "158180", keeps "58180", and gives 581.80. Input with
        /// fewer than four segments, fewer than five digits or non-numeric digits yields 0.0.
        /// </summary>
        public static Version ConvertToNvidiaVersion(string windowsDriverVersion)
        {
            if (string.IsNullOrWhiteSpace(windowsDriverVersion))
            {
                return new Version(0, 0);
            }

            var segments = windowsDriverVersion.Split('.');
            if (segments.Length < 4)
            {
                return new Version(0, 0);
            }

            var digits = segments[2] + segments[3];
            if (digits.Length < 5)
            {
                return new Version(0, 0);
            }

            var encoded = digits[^5..];
            if (!int.TryParse(encoded[..3], out var major) || !int.TryParse(encoded[3..], out var minor))
            {
                return new Version(0, 0);
            }

            return new Version(major, minor);
        }

        /// <summary>
        /// The minor is padded to two digits, so 581.8 becomes "581.08". Version.TryParse reads
        /// that back as 581.8, so a round trip keeps the value.
        /// </summary>
        public static string FormatVersion(Version version) => $"{version.Major}.{version.Minor:D2}";

        public static bool TryParseVersion(string? versionText, out Version version)
        {
            // On failure the caller receives 0.0.
            version = new Version(0, 0);
            if (string.IsNullOrWhiteSpace(versionText))
            {
                return false;
            }

            if (!Version.TryParse(versionText, out var parsed) || parsed == null)
            {
                return false;
            }

            version = parsed;
            return true;
        }

        /// <summary>
        /// The state is returned even when it does not meet the requirement, so callers can see
        /// what was stored.
        /// </summary>
        public static bool IsVerificationCached(Version? minimumRequiredVersion, out NvidiaDriverVerificationState? state)
        {
            state = ReadVerifiedState();
            var requiredVersion = minimumRequiredVersion ?? MinimumRequiredVersion;
            return state != null && state.Meets(requiredVersion);
        }

        public static NvidiaDriverVerificationState? ReadVerifiedState()
        {
            var path = GetVerificationPath();
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                var encrypted = File.ReadAllBytes(path);
                // With the CurrentUser scope, only the same Windows user account can decrypt the
                // file. A copied file, a file from another user, or corrupt content ends in the
                // catch and returns null.
                var clear = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                return JsonSerializer.Deserialize<NvidiaDriverVerificationState>(Encoding.UTF8.GetString(clear));
            }
            catch
            {
                return null;
            }
        }

        public static void WriteVerifiedState(Version detectedDriverVersion, Version? minimumRequiredVersion = null)
        {
            // Versions are stored as formatted text, which Meets later parses back with
            // TryParseVersion.
            var state = new NvidiaDriverVerificationState(
                FormatVersion(detectedDriverVersion),
                FormatVersion(minimumRequiredVersion ?? MinimumRequiredVersion),
                DateTimeOffset.UtcNow);

            var json = JsonSerializer.Serialize(state);
            // There is no try here, so encryption and file errors propagate to the caller, unlike
            // on the read path.
            var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(GetVerificationPath(), encrypted);
        }

        public static void ClearVerifiedState()
        {
            var path = GetVerificationPath();
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Every failure returns null, including timeouts, cancellation through the token, non-JSON
        /// replies and missing properties, because the catch swallows all exceptions.
        /// </summary>
        public static async Task<NvidiaDriverDownloadInfo?> GetLatestDriverDownloadInfoAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // A new client is created per call, and a response slower than 15 seconds is
                // cancelled and reported as null.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");

                var json = await http.GetStringAsync(NvidiaDriverApiUrl, cancellationToken).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // Success must be the JSON string "1". A non-string value makes GetString throw,
                // which the catch also turns into null.
                if (!root.TryGetProperty("Success", out var success) || success.GetString() != "1")
                {
                    return null;
                }

                if (!root.TryGetProperty("IDS", out var ids) || ids.GetArrayLength() == 0)
                {
                    return null;
                }

                // Only the first entry of IDS is used. A missing downloadInfo property throws and
                // ends as null.
                var downloadInfo = ids[0].GetProperty("downloadInfo");
                var version = downloadInfo.TryGetProperty("Version", out var versionProp)
                    ? versionProp.GetString()
                    : null;
                // The version is optional in the result, but the URL is required.
                var downloadUrl = downloadInfo.TryGetProperty("DownloadURL", out var urlProp)
                    ? urlProp.GetString()
                    : null;

                if (string.IsNullOrWhiteSpace(downloadUrl))
                {
                    return null;
                }

                var normalizedUrl = NormalizeDownloadUrl(downloadUrl);
                return new NvidiaDriverDownloadInfo(normalizedUrl, version);
            }
            catch
            {
                return null;
            }
        }

        private static string GetVerificationPath()
        {
            // Calling this creates the folder as a side effect, even when only reading or
            // deleting.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "syrarix");
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            return Path.Combine(folder, VerificationFileName + FileExtension);
        }

        private static string NormalizeDownloadUrl(string rawUrl)
        {
            var probe = new Uri(rawUrl);
            var normalized = "https://international.download.nvidia.com" + probe.AbsolutePath;
            return normalized;
        }
    }
}
