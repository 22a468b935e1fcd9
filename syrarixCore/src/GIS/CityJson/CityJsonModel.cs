using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace syrarix.Core.GIS.CityJson;

/// <summary>The parts of a CityJSON (v1.x) document that <see cref="CityJsonParser"/> reads.</summary>
public class CityJsonRoot
{
    [JsonProperty("type")] public string Type { get; set; }
    [JsonProperty("version")] public string Version { get; set; }
    [JsonProperty("transform")] public CityJsonTransform Transform { get; set; }
    [JsonProperty("CityObjects")] public Dictionary<string, CityObject> CityObjects { get; set; }
    /// <summary>Vertices as stored: quantized integers when a transform is present.</summary>
    [JsonProperty("vertices")] public List<double[]> Vertices { get; set; }
}

public class CityJsonTransform
{
    [JsonProperty("scale")] public double[] Scale { get; set; }
    [JsonProperty("translate")] public double[] Translate { get; set; }
}

public class CityObject
{
    [JsonProperty("type")] public string Type { get; set; }
    [JsonProperty("attributes")] public Dictionary<string, object> Attributes { get; set; }
    [JsonProperty("geometry")] public List<CityGeometry> Geometry { get; set; }
    [JsonProperty("children")] public List<string> Children { get; set; }
    [JsonProperty("parents")] public List<string> Parents { get; set; }
}

public class CityGeometry
{
    [JsonProperty("type")] public string Type { get; set; }
    [JsonProperty("lod")] public string Lod { get; set; }
    /// <summary>Nested arrays of vertex indices; their depth depends on <see cref="Type"/>.</summary>
    [JsonProperty("boundaries")] public JArray Boundaries { get; set; }
}
