using System.Threading;
using System.Threading.Tasks;

namespace syrarix.Data.Interfaces;

/// <summary>
/// Checks for newer releases and updates the app.
/// </summary>
public interface IAppUpdateService
{
    /// <summary>
    /// Gets the current app version.
    /// </summary>
    StringBinding CurrentVersion { get; }

    /// <summary>
    /// Gets the latest available version.
    /// </summary>
    StringBinding LatestVersion { get; }

    /// <summary>
    /// Gets the localized update status text.
    /// </summary>
    StringBinding StatusText { get; }

    /// <summary>
    /// Gets whether a version check is currently running.
    /// </summary>
    BooleanBinding IsChecking { get; }

    /// <summary>
    /// Gets whether a newer release is available.
    /// </summary>
    BooleanBinding IsUpdateAvailable { get; }

    /// <summary>
    /// Gets whether an update is in progress.
    /// </summary>
    BooleanBinding IsUpdating { get; }

    /// <summary>
    /// Checks for updates.
    /// </summary>
    Task CheckForUpdatesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Starts the update.
    /// </summary>
    Task StartUpdateAsync(CancellationToken cancellationToken = default);
}
