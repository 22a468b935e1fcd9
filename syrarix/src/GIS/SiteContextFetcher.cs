/*
 * Fetches site context from OpenStreetMap. Building features stream in tile batches through
 * OsmService, and Overture Maps is tried only when OSM yields none. Land cover comes from a single
 * Overpass query whose tagged areas and lines become classified polygons in document units. Area
 * tags are tested before line tags, so a way that matches both becomes an area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using Newtonsoft.Json.Linq;
using syrarix.Core.Geolocation;
using syrarix.Core.GIS;
using syrarix.Core.GIS.LandCover;
using syrarix.Data.LandCover;

namespace syrarix.GIS
{
    public static class SiteContextFetcher
    {
        public enum TextureMode { LandUse, Satellite }

        /// <summary>
        /// Fetches building features from OSM Overpass streaming, falling back to Overture Maps when
        /// OSM returns no buildings at all.
        /// <paramref name="onBatchReceived"/> is called with each incremental feature list so the
        /// caller can bake meshes as tiles arrive.
        /// </summary>
        public static async Task FetchBuildingFeaturesAsync(
            double lat,
            double lon,
            double radiusMeters,
            string cachePath,
            Action<string>? logger,
            CancellationToken ct,
            Action<int, int>? tileProgress = null,
            Action<List<GeoJsonFeature>>? onBatchReceived = null)
        {
            // Counts OSM features across tiles and is updated atomically; this count alone decides
            // whether the Overture fallback runs.
            int osmFeatureCount = 0;

            try
            {
                var osmService = new OsmService();
                await osmService.StreamBuildingsAsync(
                    lat, lon, radiusMeters,
                    cachePath,
                    (tileFeatures) =>
                    {
                        // Empty tiles are neither counted nor forwarded.
                        if (tileFeatures == null || !tileFeatures.Any()) return;

                        System.Threading.Interlocked.Add(ref osmFeatureCount, tileFeatures.Count);
                        onBatchReceived?.Invoke(tileFeatures);
                    },
                    msg => logger?.Invoke(msg),
                    (completed, total) => tileProgress?.Invoke(completed, total),
                    ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Cancellation propagates, but any other OSM failure is only logged, so the
                // fallback decision below still runs, and features forwarded before the failure
                // still count.
                logger?.Invoke($"OSM Overpass failed: {ex.Message}");
            }

            // Any OSM building, even from a partly failed run, suppresses Overture.
            if (osmFeatureCount > 0)
            {
                logger?.Invoke("Overture: skipped (OSM already returned buildings)");
                return;
            }

            // OSM had no buildings — try Overture as a fallback.
            try
            {
                int overtureAdded = 0;
                var added = await OvertureBuildingFetcher.TryFetchBuildingFeaturesAsync(
                    lat, lon, radiusMeters, cachePath, logger, ct,
                    batch =>
                    {
                        if (batch is not { Count: > 0 }) return;
                        overtureAdded += batch.Count;
                        onBatchReceived?.Invoke(batch);
                    },
                    tileProgress);
                // The success log needs both a true result and at least one non-empty batch;
                // Overture failures other than cancellation are only logged.
                if (added && overtureAdded > 0)
                    logger?.Invoke($"Overture: added {overtureAdded} buildings (OSM had none)");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                logger?.Invoke($"Overture fallback failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Land cover of the site from OpenStreetMap: mapped areas (landuse, natural, leisure,
        /// parking) as polygons and mapped lines (roads, paths, cycleways, rails) as strips of
        /// their class's width, each classified and carried into model space (document units).
        /// </summary>
        public static async Task<List<LandCoverFeature>> FetchLandCoverAsync(
            double lat,
            double lon,
            double radiusMeters,
            CoordinateTransformer transformer,
            double metersToDoc,
            Action<string>? logger,
            CancellationToken ct)
        {
            // The radius becomes degree offsets; the longitude offset is divided by cos(lat)
            // because longitude degrees shrink with latitude, so at 60° dLon is twice dLat.
            double dLat = radiusMeters / 111132.0;
            double dLon = radiusMeters / (111132.0 * Math.Cos(lat * Math.PI / 180.0));
            var inv = CultureInfo.InvariantCulture;
            // The invariant culture keeps a decimal point in the bbox, which Overpass reads as
            // south,west,north,east.
            string bbox = string.Format(inv, "{0},{1},{2},{3}", lat - dLat, lon - dLon, lat + dLat, lon + dLon);
            string query = $@"[out:json][timeout:60][bbox:{bbox}];
(
  way[""landuse""]; relation[""landuse""];
  way[""natural""]; relation[""natural""];
  way[""leisure""]; relation[""leisure""];
  way[""amenity""=""parking""];
  way[""highway""]; way[""railway""];
);
out geom;";
            // Only the response text is used, and the second tuple value is discarded.
            var (json, _) = await new OverpassSmartClient().ExecuteQueryWithSmartBalancing(query, null, null, ct);

            // Projects Overpass points, passing lon then lat to the transformer, scales them by
            // metersToDoc and returns interleaved x,y floats; a missing geometry gives an empty
            // array.
            float[] Ring(JToken? geometry)
            {
                var xy = new List<float>();
                foreach (var p in geometry ?? new JArray())
                {
                    var m = transformer.WorldToModel(new syrarix.Core.Geometry.Vector3d((double)p["lon"]!, (double)p["lat"]!, 0));
                    xy.Add((float)(m.X * metersToDoc));
                    xy.Add((float)(m.Y * metersToDoc));
                }
                // the closing point repeats the first one
                if (xy.Count >= 4 && xy[0] == xy[^2] && xy[1] == xy[^1]) xy.RemoveRange(xy.Count - 2, 2);
                return xy.ToArray();
            }

            var features = new List<LandCoverFeature>();
            foreach (var el in JObject.Parse(json)["elements"] ?? new JArray())
            {
                ct.ThrowIfCancellationRequested();
                var tags = el["tags"] as JObject;
                // Elements without tags can't be classified and are skipped.
                if (tags == null) continue;
                string id = $"{el["type"]}/{el["id"]}";
                if (ClassifyArea(tags) is { } area)
                {
                    if ((string?)el["type"] == "way")
                    {
                        var outer = Ring(el["geometry"]);
                        // A length of 6 means three vertices, the fewest a polygon can have once
                        // the closing point is removed.
                        if (outer.Length >= 6) features.Add(new LandCoverFeature { Class = area, Outer = outer, SourceId = id });
                    }
                    else
                    {
                        var members = el["members"] ?? new JArray();
                        // Every inner ring of a relation is attached to each of its outer rings,
                        // so a relation with several outers repeats the same hole list on each
                        // feature.
                        var holes = members.Where(m => (string?)m["role"] == "inner").Select(m => Ring(m["geometry"])).Where(r => r.Length >= 6).ToList();
                        foreach (var m in members.Where(m => (string?)m["role"] == "outer"))
                        {
                            var outer = Ring(m["geometry"]);
                            if (outer.Length >= 6) features.Add(new LandCoverFeature { Class = area, Outer = outer, Holes = holes, SourceId = id });
                        }
                    }
                }
                else if ((string?)el["type"] == "way" && ClassifyLine(tags) is { } line)
                {
                    var points = Ring(el["geometry"]);
                    float half = (float)(line.WidthMeters * metersToDoc / 2);
                    // Each segment becomes its own quad, offset by half the class width along the
                    // segment normal; for example, (0,0)-(10,0) at 6 m with metersToDoc 1 gives a
                    // half width of 3, the normal (0,3), and the quad (0,3),(0,-3),(10,-3),(10,3).
                    for (int i = 0; i + 3 < points.Length; i += 2)
                    {
                        float x0 = points[i], y0 = points[i + 1], x1 = points[i + 2], y1 = points[i + 3];
                        float len = MathF.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
                        // Zero-length segments from repeated points would divide by zero.
                        if (len <= 0) continue;
                        float nx = -(y1 - y0) / len * half, ny = (x1 - x0) / len * half;
                        features.Add(new LandCoverFeature
                        {
                            Class = line.Class,
                            Outer = new[] { x0 + nx, y0 + ny, x0 - nx, y0 - ny, x1 - nx, y1 - ny, x1 + nx, y1 + ny },
                            SourceId = id,
                        });
                    }
                }
            }
            logger?.Invoke($"Land cover: {features.Count} areas from OpenStreetMap.");
            return features;
        }

        /// <summary>
        /// Checks run in order and the first match wins: parking, then natural, leisure and
        /// landuse, and finally pedestrian areas, so natural=wood on residential landuse gives
        /// Forest.
        /// </summary>
        private static LandCoverClass? ClassifyArea(JObject tags)
        {
            string? Tag(string key) => (string?)tags[key];
            if (Tag("amenity") == "parking") return LandCoverClass.Parking;
            switch (Tag("natural"))
            {
                case "wood": return LandCoverClass.Forest;
                case "water": return LandCoverClass.Water;
                case "grassland" or "scrub" or "heath" or "wetland": return LandCoverClass.Green;
                case "sand" or "beach" or "bare_rock" or "scree" or "shingle": return LandCoverClass.Bare;
            }
            switch (Tag("leisure"))
            {
                case "pitch" or "sports_centre" or "track" or "stadium": return LandCoverClass.Sports;
                case "park" or "garden" or "playground" or "golf_course": return LandCoverClass.Green;
            }
            switch (Tag("landuse"))
            {
                case "forest": return LandCoverClass.Forest;
                case "grass" or "meadow" or "village_green" or "recreation_ground" or "farmland" or "orchard" or "vineyard" or "cemetery" or "allotments": return LandCoverClass.Green;
                case "reservoir" or "basin": return LandCoverClass.Water;
                case "residential" or "commercial" or "industrial" or "retail" or "construction": return LandCoverClass.Zoning;
            }
            // A pedestrian highway counts as an area only with area=yes; otherwise it falls
            // through to ClassifyLine as a path strip.
            if (Tag("highway") == "pedestrian" && Tag("area") == "yes") return LandCoverClass.Pedestrian;
            return null;
        }

        /// <summary>
        /// Rail types take precedence over any highway tag, and widths are in meters, so secondary
        /// gives an 8 m road; tags outside these lists give null and the way is skipped.
        /// </summary>
        private static (LandCoverClass Class, double WidthMeters)? ClassifyLine(JObject tags)
        {
            string? highway = (string?)tags["highway"], railway = (string?)tags["railway"];
            if (railway is "rail" or "tram" or "light_rail" or "subway" or "narrow_gauge") return (LandCoverClass.Rail, 3.0);
            return highway switch
            {
                null => null,
                "footway" or "path" or "pedestrian" or "steps" or "living_street" => (LandCoverClass.Pedestrian, 2.5),
                "cycleway" => (LandCoverClass.Cycleway, 2.0),
                "motorway" or "trunk" or "primary" => (LandCoverClass.Road, 10.0),
                "secondary" or "tertiary" => (LandCoverClass.Road, 8.0),
                "residential" or "unclassified" or "service" or "motorway_link" or "trunk_link" or "primary_link" or "secondary_link" or "tertiary_link" or "road" => (LandCoverClass.Road, 6.0),
                _ => null,
            };
        }
    }
}
