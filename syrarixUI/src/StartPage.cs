using syrarix.Core.Geolocation;

namespace syrarix.UI;

/// <summary>
/// Work the start page can do before it is first shown.
/// </summary>
internal static class StartPage
{
    /// <summary>
    /// Loads the projection catalogue behind the start page's projection picker on a worker
    /// thread, so building the page later does not wait for it.
    /// </summary>
    public static void PreloadStartElement() =>
        Task.Run(() => CoordinateReferenceSystemCatalog.All);
}
