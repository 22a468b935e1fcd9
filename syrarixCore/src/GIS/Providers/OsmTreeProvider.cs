/*
 * Gathers OpenStreetMap point features tagged as trees around a location and returns them as tree
 * parameters with projected positions, all scaled to document units. OsmService streams feature
 * batches into a callback, which filters, converts and scales each feature. The callback appends
 * to one shared list under a lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using syrarix.Core.Geometry;
using syrarix.Core.Geolocation;
using Newtonsoft.Json.Linq;

namespace syrarix.Core.GIS.Providers
{
    public class OsmTreeProvider : ITreeProvider
    {
        public ProviderCoverage Coverage { get; } = new ProviderCoverage
        {
            ProviderId = "osm-trees",
            DisplayName = "OpenStreetMap Trees",
            Categories = GisDataCategory.Trees,
            Priority = 0,
            CountryCodes = null
        };

        /// <summary>
        /// Each tuple holds the scaled parameters, the scaled UTM X and Y, and a third value that
        /// is always zero. For example, with metersToDoc 1000 a 12 m tree gets height 12000.
        /// </summary>
        public async Task<List<(TreeParameters, double, double, double)>> FetchTreesAsync(double lat, double lon, double radiusMeters, 
            CoordinateTransformer transformer, double metersToDoc,
            string cacheDir, Action<string>? logger = null, CancellationToken ct = default, Action<int, int>? onProgress = null)
        {
            var trees = new List<(TreeParameters, double, double, double)>();
            var osmService = new OsmService();

            await osmService.StreamBuildingsAsync(lat, lon, radiusMeters, cacheDir, features =>
            {
                foreach (var feature in features)
                {
                    // Only point features with properties can be trees; lines, polygons and bare
                    // features are skipped.
                    if (feature.Geometry?.Type != "Point" || feature.Properties == null) continue;
                    if (!feature.Properties.TryGetValue("natural", out var natural) || natural?.ToString() != "tree") continue;

                    var tp = OsmTreeProcessor.GetTreeParameters(feature);
                    // Features the processor cannot turn into parameters come back null and are
                    // dropped.
                    if (tp == null) continue;

                    // Convert [lon, lat] to UTM
                    var coords = feature.Geometry.CoordinatesAsArray;
                    // GeoJSON order is longitude first; features with fewer than two coordinates
                    // are skipped silently.
                    if (coords != null && coords.Count >= 2)
                    {
                        double fLon = (double)coords[0]!;
                        double fLat = (double)coords[1]!;
                        var utm = CoordinateTransformer.GeographicToUtm(fLon, fLat, transformer);
                        
                        // Copying the value lets the scaled height and width go into the tuple.
                        var p = tp.Value;
                        // Scale tree size to Document units
                        p.Height *= metersToDoc;
                        p.CrownWidth *= metersToDoc;

                        // Scale position to Document units. Tiles arrive on several threads at once.
                        lock (trees) trees.Add((p, utm.X * metersToDoc, utm.Y * metersToDoc, 0));
                    }
                }
            }, logger, onProgress, ct);

            return trees;
        }
    }
}
