/*
 * Drives an update panel through observable bindings. A version check fetches the package versions
 * JSON, picks the highest version, compares it with the running one and sets the availability flag
 * and status text, while starting an update only opens Rhino's Package Manager. Both paths first
 * strip one retired feed from the package source list in Rhino's default settings XML, and they
 * fall back to the official feed if nothing else remains. Overlapping check calls share one
 * running task under a lock, binding changes are queued to Rhino's UI thread, and failures end as
 * status text, except that a cancelled check rethrows.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Rhino;
using syrarix.Data;
using syrarix.Data.Interfaces;

namespace syrarix.Services
{
    /// <summary>
    /// Checks the official Yak registry for a newer version and opens Rhino Package Manager for the update so Rhino
    /// handles download, install, and versioning.
    /// </summary>
    internal sealed class SyrarixPackageUpdateService : IAppUpdateService
    {
        static string VersionsEndpoint => Constants.PackageVersionsUrl;
        /// <summary>
        /// Becomes the only source when removing the retired feed would leave the list empty.
        /// </summary>
        const string OfficialPackageSource = "https://yak.rhino3d.com";
        /// <summary>
        /// The feed removed from Rhino's package source list, compared case-insensitively against
        /// each trimmed entry.
        /// </summary>
        const string RetiredPackageSource = "https://legacy-packages.example/yak/packages";
        /// <summary>
        /// Shared by all checks. A request running past ten seconds throws a cancellation
        /// exception, but the caller's token is not set, so it ends as the generic could-not-check
        /// status.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// _checkTask holds the latest check, and _checkSync guards reading and replacing it so
        /// that concurrent callers cannot start two checks.
        /// </summary>
        Task _checkTask;
        readonly object _checkSync = new object();

        public static SyrarixPackageUpdateService Instance { get; } = new SyrarixPackageUpdateService();

        public StringBinding CurrentVersion { get; } = new StringBinding(SyrarixVersion.Current);

        public StringBinding LatestVersion { get; } = new StringBinding(string.Empty);

        public StringBinding StatusText { get; } = new StringBinding("Checking for updates...");

        public BooleanBinding IsChecking { get; } = new BooleanBinding();

        public BooleanBinding IsUpdateAvailable { get; } = new BooleanBinding();

        public BooleanBinding IsUpdating { get; } = new BooleanBinding();

        SyrarixPackageUpdateService()
        {
        }

        /// <summary>
        /// While a check is still running, later callers await that same task and their own
        /// cancellation token has no effect; once it has completed, the next call starts a new
        /// check.
        /// </summary>
        public async Task CheckForUpdatesAsync(CancellationToken cancellationToken = default)
        {
            Task task;

            lock (_checkSync)
            {
                if (_checkTask != null && !_checkTask.IsCompleted)
                {
                    task = _checkTask;
                }
                else
                {
                    _checkTask = CheckForUpdatesCoreAsync(cancellationToken);
                    task = _checkTask;
                }
            }

            await task.ConfigureAwait(false);
        }

        public async Task StartUpdateAsync(CancellationToken cancellationToken = default)
        {
            // Returns at once while an update is in progress. The flag is raised through the UI
            // queue below and cleared in the finally block, whichever way the attempt ends.
            if (IsUpdating.Active)
            {
                return;
            }

            SetOnUiThread(() =>
            {
                IsUpdating.Active = true;
                StatusText.Text = "Opening Rhino Package Manager...";
            });

            try
            {
                // The token only stops the settings edit from starting, since
                // RemoveRetiredPackageSource cannot observe it, so cancellation is checked again
                // before the Package Manager opens.
                await Task.Run(RemoveRetiredPackageSource, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();

                // Awaited, unlike SetOnUiThread, so an exception thrown by RunScript on the UI
                // thread comes back here and lands in the general catch.
                await InvokeOnUiThreadAsync(() =>
                {
                    RhinoApp.RunScript("_PackageManager", false);
                }).ConfigureAwait(false);

                SetOnUiThread(() =>
                {
                    string version = LatestVersion.Text;

                    StatusText.Text = string.IsNullOrWhiteSpace(version)
                        ? "Package Manager opened. Update syrarix, then restart Rhino."
                        : "syrarix " + version + " is available. Update in Package Manager, then restart Rhino.";
                });
            }
            catch (OperationCanceledException)
            {
                SetOnUiThread(() =>
                {
                    StatusText.Text = "Update cancelled.";
                });
            }
            catch (Exception)
            {
                SetOnUiThread(() =>
                {
                    StatusText.Text = "Could not open Package Manager.";
                });
            }
            finally
            {
                SetOnUiThread(() =>
                {
                    IsUpdating.Active = false;
                });
            }
        }

        private async Task CheckForUpdatesCoreAsync(CancellationToken cancellationToken)
        {
            // Clears the availability flag first, so a stale available state does not show while
            // the check runs.
            SetOnUiThread(() =>
            {
                IsChecking.Active = true;
                IsUpdateAvailable.Active = false;
                StatusText.Text = "Checking for updates...";
            });

            try
            {
                await Task.Run(RemoveRetiredPackageSource, cancellationToken).ConfigureAwait(false);

                string json = await Http.GetStringAsync(VersionsEndpoint, cancellationToken).ConfigureAwait(false);
                // A body that is not valid JSON makes Parse throw, which ends in the general catch
                // with the could-not-check status.
                string latestVersion = ExtractLatestVersion(json);

                SetOnUiThread(() =>
                {
                    // A null version is stored as an empty string, so the binding never holds
                    // null.
                    LatestVersion.Text = latestVersion ?? string.Empty;

                    if (string.IsNullOrWhiteSpace(latestVersion))
                    {
                        IsUpdateAvailable.Active = false;
                        StatusText.Text = "Could not check for updates.";
                        return;
                    }

                    // Example: latest 1.4.0 against current 1.3.9 compares to 1, so an update is
                    // shown; an equal or older latest gives zero or less and reads as up to date.
                    bool updateAvailable = CompareYakVersions(latestVersion, CurrentVersion.Text) > 0;
                    IsUpdateAvailable.Active = updateAvailable;
                    StatusText.Text = updateAvailable
                        ? "syrarix " + latestVersion + " is available."
						: "Version " + CurrentVersion.Text + " is up to date";
                });
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Reached only when the caller's own token was cancelled, and the exception is
                // rethrown to every awaiting caller after the status is set.
                SetOnUiThread(() =>
                {
                    StatusText.Text = "Update check cancelled.";
                });
                throw;
            }
            catch (Exception)
            {
                SetOnUiThread(() =>
                {
                    IsUpdateAvailable.Active = false;
                    StatusText.Text = "Could not check for updates.";
                });
            }
            finally
            {
                SetOnUiThread(() =>
                {
                    IsChecking.Active = false;
                });
            }
        }

        /// <summary>
        /// Accepts either a single object or an array of objects, each read through its version
        /// property. In an array, entries without a usable version are skipped and the highest
        /// wins, so versions 1.2 and 1.10 yield 1.10. Any other root kind returns null.
        /// </summary>
        private static string ExtractLatestVersion(string json)
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;

            if (root.ValueKind == JsonValueKind.Object)
            {
                return ReadVersion(root);
            }

            if (root.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            string latest = null;

            foreach (JsonElement item in root.EnumerateArray())
            {
                string version = ReadVersion(item);

                if (string.IsNullOrWhiteSpace(version))
                {
                    continue;
                }

                if (latest == null || CompareYakVersions(version, latest) > 0)
                {
                    latest = version;
                }
            }

            return latest;
        }

        private static string ReadVersion(JsonElement item)
        {
            // A version property holding a number instead of a string makes GetString throw, and
            // the check's general catch turns that into the could-not-check status.
            return item.ValueKind == JsonValueKind.Object && item.TryGetProperty("version", out JsonElement version)
                ? version.GetString()
                : null;
        }

        /// <summary>
        /// Compares numerically when both strings parse, so 1.10 ranks above 1.9. If either string
        /// fails to parse, it falls back to a case-insensitive ordinal comparison, where 1.10 sorts
        /// below 1.9.
        /// </summary>
        private static int CompareYakVersions(string left, string right)
        {
            if (TryParseVersion(left, out Version leftVersion)
                && TryParseVersion(right, out Version rightVersion))
            {
                return leftVersion.CompareTo(rightVersion);
            }

            return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
        }

		private static bool TryParseVersion(string text, out Version version)
		{
			version = new Version(0, 0, 0, 0);

			if (string.IsNullOrWhiteSpace(text))
			{
				return false;
			}

			// Drops build metadata after '+' and a prerelease tag after '-' before splitting on
			// dots, so 1.2.3-beta+5 yields 1, 2 and 3 and compares equal to 1.2.3.
			string[] parts = text.Trim().Split('+')[0].Split('-')[0].Split('.');

			// More than four dot-separated parts cannot fit System.Version, so the string is
			// rejected.
			if (parts.Length == 0 || parts.Length > 4)
			{
				return false;
			}

			int[] values = new int[4];

			for (int i = 0; i < parts.Length; i++)
			{
				// Any part that is not a non-negative integer, such as the empty middle part of
				// 1..2, rejects the whole string.
				if (!int.TryParse(parts[i], out int value) || value < 0)
				{
					return false;
				}

				values[i] = value;
			}

			version = new Version(values[0], values[1], values[2], values[3]);

			return true;
		}

        /// <summary>
        /// Rewrites the semicolon-separated Sources entry of the Package Manager settings without
        /// the retired feed, so a list A;retired;B is saved as A;B. The file is left untouched when
        /// the entry is missing or blank or nothing matched, and every error is swallowed, so a
        /// locked or malformed file keeps its sources.
        /// </summary>
        private static void RemoveRetiredPackageSource()
        {
            try
            {
                string path = GetSettingsPath();

                if (path == null || !File.Exists(path))
                {
                    return;
                }

                XmlDocument document = new XmlDocument();
                document.Load(path);

                const string XPATH = "/settings/settings/child[@key='Options']/child[@key='PackageManager']/entry[@key='Sources']";

                XmlNode node = document.SelectSingleNode(XPATH);

                if (node == null || string.IsNullOrWhiteSpace(node.InnerText))
                {
                    return;
                }

                string[] sources = node.InnerText.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                var keepers = sources.Where(source => !string.Equals(source, RetiredPackageSource, StringComparison.OrdinalIgnoreCase)).ToList();

                // An equal count means nothing was removed, so the file is not rewritten.
                if (keepers.Count == sources.Length)
                {
                    return;
                }

                if (keepers.Count == 0)
                {
                    keepers.Add(OfficialPackageSource);
                }

                node.InnerText = string.Join(';', keepers);
                document.Save(path);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Looks only at the Rhino 8 default-scheme settings file under the roaming application
        /// data folder, and returns null when it does not exist.
        /// </summary>
        private static string GetSettingsPath()
        {
            string path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "McNeel",
                "Rhinoceros",
                "8.0",
                "settings",
                "settings-Scheme__Default.xml");

            return File.Exists(path) ? path : null;
        }

        private static Task InvokeOnUiThreadAsync(Action action)
        {
            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the UI
            // thread when SetResult is called there.
            TaskCompletionSource<object> tcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);

            try
            {
                // An exception from the action faults the task instead of escaping on the UI
                // thread, and a failure to queue the call faults it in the outer catch.
                RhinoApp.InvokeOnUiThread(() =>
                {
                    try
                    {
                        action();
                        tcs.SetResult(null);
                    }
                    catch (Exception ex)
                    {
                        tcs.SetException(ex);
                    }
                });
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }

            return tcs.Task;
        }

        /// <summary>
        /// Queues the action without waiting, so its effect may land after the caller moves on. If
        /// queuing throws, the action runs on the current thread instead.
        /// </summary>
        private static void SetOnUiThread(Action action)
        {
            try
            {
                RhinoApp.InvokeOnUiThread(action);
            }
            catch
            {
                action();
            }
        }
    }
}
