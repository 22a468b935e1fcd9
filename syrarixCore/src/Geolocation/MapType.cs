namespace syrarix.Core.Geolocation;

/// <summary>
/// Base map imagery type.
/// </summary>
public enum MapType
{
    /// <summary>
    /// Base map imagery styles.
    /// </summary>
    Satellite,
    Roads,
    Topo,
}
