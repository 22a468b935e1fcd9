namespace syrarix.Core.Geolocation;

/// <summary>
/// Epsg covers projected systems whose unit may not be metres, so convert before scaling.
/// </summary>
public enum CoordinateSystem
{
    WGS84,      // Geographic coordinates (Lat/Lon)
    UTM,        // Universal Transverse Mercator (X/Y meters), EPSG:326xx/327xx
    Projected        // Any other projected CRS by EPSG code (X/Y, unit per CRS — not assumed meters)
}
