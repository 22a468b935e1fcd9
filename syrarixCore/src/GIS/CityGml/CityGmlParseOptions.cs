/*
 * Holds init-only settings that are fixed once the object is built: a source EPSG code, optional
 * projected bounds, a transformer, a flag, a scale factor and a logger.
 */
using System.IO.Compression;
using syrarix.Core.Geometry;
using syrarix.Core.Geolocation;

namespace syrarix.Core.GIS.CityGml;

internal sealed class CityGmlParseOptions
{
    public int SourceEpsg { get; init; }
    /// <summary>
    /// Null means no bounds were supplied.
    /// </summary>
    public (double minX, double minY, double maxX, double maxY)? QueryProjected { get; init; }
    public CoordinateTransformer Transformer { get; init; }
    public bool LuxembourgInspire3034 { get; init; }
    public double MetersToDoc { get; init; } = 1.0;
    public Action<string> Logger { get; init; }
}
