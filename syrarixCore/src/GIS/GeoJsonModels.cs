/*
 * Holds GeoJSON feature collections as read by Newtonsoft.Json, and reads building dimensions and
 * roof tags from a feature's property bag. Height accessors try an explicit meter value first,
 * then a level count times 3 m, then the caller's default. Roof accessors return lower-cased text
 * or a bearing in degrees. Geometry coordinates stay untyped so that points, lines and polygons
 * share one model.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace syrarix.Core.GIS;

public class GeoJsonRoot
{
    [JsonProperty("type")]
    public string? Type { get; set; }

    /// <summary>
    /// Initialized so that a document with no features key yields an empty list.
    /// </summary>
    [JsonProperty("features")]
    public List<GeoJsonFeature> Features { get; set; } = new();
}

public class GeoJsonFeature
{
    public const float DefaultLevelHeightMeters = 3.0f;

    [JsonProperty("type")]
    public string? Type { get; set; }

    [JsonProperty("geometry")]
    public GeoJsonGeometry? Geometry { get; set; }

    [JsonProperty("properties")]
    public Dictionary<string, object>? Properties { get; set; }

    /// <summary>
    /// Strips unit text before parsing: every "meters" and then every "m" is removed, so "12 m" and
    /// "12meters" both parse as 12. Unparseable or blank text returns defaultValue.
    /// </summary>
    private float ParseDimension(object? val, float defaultValue = 0.0f)
    {
        if (val == null)
        {
            return defaultValue;
        }

        var str = val.ToString()!.Trim();
        if (string.IsNullOrEmpty(str))
        {
            return defaultValue;
        }

        str = str.Replace("meters", "").Replace("m", "").Trim();

        if (float.TryParse(str, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out float result))
        {
            return result;
        }
        return defaultValue;
    }

    public float GetHeight(float defaultHeight = 10.0f)
    {
        if (Properties == null)
        {
            return defaultHeight;
        }

        if (Properties.TryGetValue("height", out var hObj))
        {
            // A default of -1 marks a parse failure, so an explicit height of 0 is kept while
            // unparseable text falls through to the level tags.
            var h = ParseDimension(hObj, -1.0f);
            if (h >= 0)
            {
                return h;
            }
        }

        // building:levels takes precedence over levels, and 4 levels give 12 m; zero or negative
        // counts fall through to the default.
        if (Properties.TryGetValue("building:levels", out var lObj) || Properties.TryGetValue("levels", out lObj))
        {
            var l = ParseDimension(lObj, -1.0f);
            if (l > 0)
            {
                return l * DefaultLevelHeightMeters;
            }
        }

        return defaultHeight;
    }

    public float GetMinHeight(float defaultMin = 0.0f)
    {
        if (Properties == null)
        {
            return defaultMin;
        }

        if (Properties.TryGetValue("min_height", out var mhObj))
        {
            var mh = ParseDimension(mhObj, -1.0f);
            if (mh >= 0)
            {
                return mh;
            }
        }

        // Unlike the level count in GetHeight, a min level of 0 is accepted and gives 0 m.
        if (Properties.TryGetValue("min_level", out var lvlObj) || Properties.TryGetValue("building:min_level", out lvlObj))
        {
            var lvl = ParseDimension(lvlObj, -1.0f);
            if (lvl >= 0)
            {
                return lvl * DefaultLevelHeightMeters;
            }
        }

        return defaultMin;
    }

    public string GetRoofShape()
    {
        if (Properties == null)
        {
            return "flat";
        }

        if (Properties.TryGetValue("roof:shape", out var val) && val != null)
        {
            // Any roof:shape value is lower-cased as is; a missing or null value, or missing
            // properties, give flat.
            return val.ToString()!.ToLowerInvariant();
        }

        return "flat";
    }

    public float GetRoofHeight(float defaultHeight = 0.0f)
    {
        if (Properties == null)
        {
            return defaultHeight;
        }

        if (Properties.TryGetValue("roof:height", out var hObj))
        {
            // A parse failure returns defaultHeight, and any negative result, the default
            // included, becomes 0.
            var h = ParseDimension(hObj, defaultHeight);
            return h < 0 ? 0.0f : h;
        }

        return defaultHeight;
    }

    public float? GetRoofDirection()
    {
        if (Properties == null)
        {
            return null;
        }

        if (Properties.TryGetValue("roof:direction", out var dir) && dir != null)
        {
            // Numeric text is returned as degrees with no range normalization. Otherwise only the
            // single letters N, E, S and W map to 0, 90, 180 and 270, and anything else gives
            // null.
            if (float.TryParse(dir.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out float res))
            {
                return res;
            }

            var s = dir.ToString()!.ToUpperInvariant();
            if (s == "N")
            {
                return 0.0f;
            }

            if (s == "E")
            {
                return 90.0f;
            }

            if (s == "S")
            {
                return 180.0f;
            }

            if (s == "W")
            {
                return 270.0f;
            }
        }

        return null;
    }

    public string? GetRoofOrientation()
    {
        if (Properties == null)
        {
            return null;
        }

        if (Properties.TryGetValue("roof:orientation", out var ro) && ro != null)
        {
            return ro.ToString()!.ToLowerInvariant();
        }

        return null;
    }
}

public class GeoJsonGeometry
{
    public const string TypePoint = "Point";
    public const string TypeLineString = "LineString";
    public const string TypePolygon = "Polygon";
    public const string TypeMultiPolygon = "MultiPolygon";

    [JsonProperty("type")]
    public string? Type { get; set; }

    /// <summary>
    /// Left as object so that Newtonsoft keeps nested arrays of any depth as JSON tokens.
    /// </summary>
    [JsonProperty("coordinates")]
    public object? Coordinates { get; set; }

    /// <summary>
    /// Returns null when the coordinates are not a JArray; JsonIgnore keeps this view out of
    /// serialized output.
    /// </summary>
    [JsonIgnore]
    public JArray? CoordinatesAsArray => Coordinates as JArray;
}
