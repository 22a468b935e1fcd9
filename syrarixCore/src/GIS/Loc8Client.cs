/*
 * Plain data classes that Newtonsoft.Json fills from an OpenStreetMap-style JSON response: a root
 * with version, generator and an element list, where each element may carry coordinates, tags,
 * node references, inline geometry and relation members.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace syrarix.Core.GIS
{
    public class OsmRoot
    {
        [JsonProperty("version")]
        public double Version { get; set; }
        [JsonProperty("generator")]
        public string Generator { get; set; }
        /// <summary>
        /// The initializer keeps this list empty rather than null when the JSON has no "elements"
        /// key.
        /// </summary>
        [JsonProperty("elements")]
        public List<OsmElement> Elements { get; set; } = new List<OsmElement>();
    }

    public class OsmElement
    {
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("id")]
        public long Id { get; set; }
        /// <summary>
        /// Nullable, so an element whose JSON lacks coordinates reads as null rather than 0.
        /// </summary>
        [JsonProperty("lat")]
        public double? Lat { get; set; }
        [JsonProperty("lon")]
        public double? Lon { get; set; }
        /// <summary>
        /// Has no initializer, so it stays null when an element has no "tags" key.
        /// </summary>
        [JsonProperty("tags")]
        public Dictionary<string, string> Tags { get; set; }

        // IDs of referenced nodes - only present for ways
        [JsonProperty("nodes")]
        public List<long> Nodes { get; set; }

        // Only present when the geometry option is used
        [JsonProperty("geometry")]
        public List<OsmGeometryPoint> Geometry { get; set; }

        // For relations
        [JsonProperty("members")]
        public List<OsmMember> Members { get; set; }
    }

    /// <summary>
    /// Unlike OsmElement, these coordinates are not nullable, so a missing lat or lon reads as 0.
    /// </summary>
    public class OsmGeometryPoint
    {
        [JsonProperty("lat")]
        public double Lat { get; set; }
        [JsonProperty("lon")]
        public double Lon { get; set; }
    }

    public class OsmMember
    {
        [JsonProperty("type")]
        public string Type { get; set; }        // "node", "way" or "relation"
        [JsonProperty("ref")]
        public long Ref { get; set; }         // id of the referenced element
        [JsonProperty("role")]
        public string Role { get; set; }         // outer/inner for multipolygons
        [JsonProperty("geometry")]
        public List<OsmGeometryPoint> Geometry { get; set; }
    }
}
