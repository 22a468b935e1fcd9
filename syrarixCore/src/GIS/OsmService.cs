/*
 * Streams OpenStreetMap building and tree features for a square area around a point. It first
 * turns the radius into a grid of zoom-16 Web Mercator tiles, then fetches each tile (at most six
 * at a time) from a JSON file cache or from the Overpass API through OverpassSmartClient. Each
 * tile's elements become GeoJSON polygon or point features, which go to a callback tile by tile.
 * All tile tasks share one set of element ids under a lock, so an element returned by several
 * neighbouring tiles becomes a feature in only one of them. Polygon rings are rewound so outer
 * shells run counter-clockwise and holes run clockwise.
 */
using syrarix.Core.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace syrarix.Core.GIS
{
    public class OsmService
    {
        // Used Zoom 16 for optimal tile size and count. 
        // It minimizes I/O operations and manages the API rate limiter effectively, making it the perfect balanced configuration for most 3D printable models.
        private const int TileZoom = 16;
        /// <summary>
        /// Sets how many tiles a SemaphoreSlim in StreamBuildingsAsync lets fetch and parse at the
        /// same time.
        /// </summary>
        private const int MaxBatchSize = 6;
        private const double DegreesToRadians = Math.PI / 180.0;
        private const double RadiansToDegrees = 180.0 / Math.PI;

        public OsmService()
        {
        }

        /// <summary>
        /// onTileLoaded runs inside the semaphore, so up to MaxBatchSize calls can overlap on
        /// different threads, while onProgress calls are serialized by progressLock. Cancellation
        /// ends the whole run with OperationCanceledException, but any other per-tile failure is
        /// only logged and the remaining tiles continue.
        /// </summary>
        public async Task StreamBuildingsAsync(
            double lat,
            double lon,
            double radiusMeters,
            string cacheDir,
            Action<List<GeoJsonFeature>> onTileLoaded,
            Action<string> logger = null,
            Action<int, int> onProgress = null,
            CancellationToken cancellationToken = default)
        {
            var tiles = CalculateTileGrid(lat, lon, radiusMeters);
            int totalTiles = tiles.Count;
            int processedTiles = 0;
            object progressLock = new object();
            // Owned by this call and handed to every tile's parse step, which locks on it; it is
            // what removes duplicates across tile borders.
            var sharedProcessedIds = new HashSet<long>();
            var smartClient = new OverpassSmartClient();
            using var semaphore = new SemaphoreSlim(MaxBatchSize);

            // Select is lazy, so the tile lambdas only start when Task.WhenAll enumerates them,
            // and each one then waits for a semaphore slot.
            var tasks = tiles.Select(async tile =>
            {
                // The wait sits outside the try so a cancelled wait never reaches the finally
                // block and never releases a slot it did not take.
                await semaphore.WaitAsync(cancellationToken);
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var tileData = await FetchTileAsync(tile.x, tile.y, cacheDir, sharedProcessedIds, logger, smartClient, cancellationToken);
                    if (tileData != null && tileData.Count > 0)
                    {
                        onTileLoaded?.Invoke(tileData);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    logger?.Invoke($"Failed tile ({tile.x},{tile.y}): {ex.Message}");
                }
                finally
                {
                    // Progress is counted in finally, so failed and empty tiles still advance the
                    // counter toward totalTiles.
                    semaphore.Release();
                    lock (progressLock)
                    {
                        processedTiles++;
                        onProgress?.Invoke(processedTiles, totalTiles);
                    }
                }
            });

            await Task.WhenAll(tasks);
            logger?.Invoke($"Complete. Processed {totalTiles} tiles.");
        }

        /// <summary>
        /// Uses about 111132 metres per degree of latitude and shrinks longitude degrees by
        /// cos(lat). For example, a 1000 m radius at latitude 60 gives deltaLat ≈ 0.009 and
        /// deltaLon ≈ 0.018. The two corners are north-west and south-east, and every tile in the
        /// rectangle between them is listed row by row.
        /// </summary>
        private List<(int x, int y)> CalculateTileGrid(double lat, double lon, double radiusMeters)
        {
            double deltaLat = radiusMeters / 111132.0;
            double deltaLon = radiusMeters / (111132.0 * Math.Cos(lat * DegreesToRadians));

            // Tile Y grows southward, so the north-west corner normally gives the smaller y. The
            // swap below keeps the inner loop ascending in any case.
            WorldToTile(lon - deltaLon, lat + deltaLat, TileZoom, out int minX, out int minY);
            WorldToTile(lon + deltaLon, lat - deltaLat, TileZoom, out int maxX, out int maxY);
            // Swap likely needed due to WebMercator Y inversion logic in helpers relative to lat
            if (minY > maxY)
            {
                var t = minY;
                minY = maxY;
                maxY = t;
            }

            var list = new List<(int, int)>();
            for (int x = minX; x <= maxX; x++)
            {
                for (int y = minY; y <= maxY; y++)
                {
                    list.Add((x, y));
                }
            }

            return list;
        }

        /// <summary>
        /// Cached JSON is used unless it is missing, invalid or has an empty elements array. In
        /// those cases the API is asked again. A valid API answer replaces the cache, but an
        /// invalid one falls back to whatever the cache held, including an empty-elements result.
        /// The method returns null when no valid JSON remains.
        /// </summary>
        private async Task<List<GeoJsonFeature>> FetchTileAsync(int tx, int ty, string cacheDir, HashSet<long> processedIds, Action<string> logger, OverpassSmartClient client, CancellationToken ct)
        {
            string key = $"osm_z{TileZoom}_{tx}_{ty}";
            string cacheFile = Path.Combine(cacheDir, key + ".json");

            // 1. Try Cache
            string json = await LoadFromCacheAsync(cacheFile, logger);
            // Only checked for non-empty text, so a cache miss never reaches the regex.
            bool isCacheEmpty = !string.IsNullOrEmpty(json) && IsCacheEmptyFeatures(json);

            // Fetch from API if:
            // A) Cache missed (null)
            // B) Cache hit but completely empty features list (we force a refresh to double-check for hidden errors or rename contamination)
            if (string.IsNullOrEmpty(json) || isCacheEmpty)
            {
                string apiJson = await FetchFromApiAsync(tx, ty, logger, client, ct);
                
                // Only save to cache if valid. If API fails/invalid but we have an old cache, we use that.
                if (IsValidOverpassJson(apiJson))
                {
                    await SaveToCacheAsync(cacheFile, apiJson, cacheDir, logger);
                    json = apiJson;
                }
            }

            if (string.IsNullOrEmpty(json) || !IsValidOverpassJson(json))
            {
                return null;
            }

            return ParseTileJson(json, processedIds, logger);
        }

        /// <summary>
        /// Matches an "elements" key followed by an empty array with any whitespace between,
        /// anywhere in the text.
        /// </summary>
        private bool IsCacheEmptyFeatures(string json)
        {
             return System.Text.RegularExpressions.Regex.IsMatch(json, "\"elements\"\\s*:\\s*\\[\\s*\\]");
        }

        /// <summary>
        /// A missing file, a read error and content that fails validation all come back as null,
        /// which makes the caller fetch from the API.
        /// </summary>
        private async Task<string> LoadFromCacheAsync(string path, Action<string> logger)
        {
            if (!File.Exists(path)) return null;
            try
            {
                string j = await File.ReadAllTextAsync(path);
                // Validate cache file too, in case previous run saved an error
                return IsValidOverpassJson(j) ? j : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Write failures are swallowed. The freshly fetched JSON is still parsed from memory, and
        /// only the next run misses the cache.
        /// </summary>
        private async Task SaveToCacheAsync(string path, string json, string dir, Action<string> logger)
        {
            try
            {
                Directory.CreateDirectory(dir);
                await File.WriteAllTextAsync(path, json);
            }
            catch { }
        }

        /// <summary>
        /// Streams tokens with JsonTextReader instead of building a document. Text starting with
        /// '&lt;', any property named remark or error at any depth, and an unparsable
        /// timestamp_osm_base or one before 2023 all count as invalid. Malformed JSON throws inside
        /// the reader and also yields false.
        /// </summary>
        private bool IsValidOverpassJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return false;

            // Explicitly reject HTML/XML responses (common for Rate Limits/Maintenance)
            if (json.TrimStart().StartsWith("<")) return false;

            try
            {
                using (var sr = new System.IO.StringReader(json))
                using (var reader = new Newtonsoft.Json.JsonTextReader(sr))
                {
                    while (reader.Read())
                    {
                        if (reader.TokenType == Newtonsoft.Json.JsonToken.PropertyName)
                        {
                            string propName = reader.Value?.ToString();
                            if (propName == "remark" || propName == "error")
                            {
                                return false; 
                            }
                            if (propName == "timestamp_osm_base")
                            {
                                // ReadAsString advances the reader to the property's value, so the
                                // loop continues after it.
                                string dateStr = reader.ReadAsString();
                                if (!System.DateTime.TryParse(dateStr, out var dt)) return false;
                                if (dt.Year < 2023) return false;
                            }
                        }
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds an S,W,N,E bounding box for the tile and asks for building and building:part ways
        /// and relations plus tree nodes. Overpass "out geom" puts coordinates inline on ways and
        /// relation members, which is what the extract methods read. The request gets up to three
        /// attempts.
        /// </summary>
        private async Task<string> FetchFromApiAsync(int tx, int ty, Action<string> logger, OverpassSmartClient client, CancellationToken ct)
        {
           
            // Bounds for Overpass (S, W, N, E)
            TileToBBox(tx, ty, TileZoom, out double s, out double w, out double n, out double e);
            // Format with InvariantCulture to ensure '.' separator regardless of OS locale (e.g. avoid commas)
            string bbox = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", s, w, n, e);

            string query = $@"
                [out:json][timeout:60][bbox:{bbox}];
                (
                    // Buildings
                    way[""building""];
                    way[""building:part""];
                    relation[""building""];
                    relation[""building:part""];

                    // Trees
                    node[""natural""=""tree""];
                );
                out geom;";

            int maxRetries = 3;
            int attempt = 1;

            while (attempt <= maxRetries)
            {
                try
                {
                    // Smart Client handles Fallback & Balancing internally
                    var (json, successUrl) = await client.ExecuteQueryWithSmartBalancing(query, IsValidOverpassJson, null, ct);
                    
                    // FAILSAFE: Only fallback if we got absolute ZERO features.
                    // This ensures we don't trigger redundant server requests for empty oceans or forests.
                    if (IsCacheEmptyFeatures(json)) 
                    {
                        try 
                        {
                            // Repeats the query, passing the URL that gave the empty answer. The
                            // second result is used only when it contains elements, and otherwise
                            // the first empty result is returned.
                            var (fallbackJson, _) = await client.ExecuteQueryWithSmartBalancing(query, IsValidOverpassJson, successUrl, ct);
                            if (!IsCacheEmptyFeatures(fallbackJson)) return fallbackJson;
                        }
                        catch (OperationCanceledException) { throw; }
                        catch { }
                    }

                    return json;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // The third failure is logged and gives null, which lets FetchTileAsync fall
                    // back to the old cache content.
                    if (attempt == maxRetries)
                    {
                        logger?.Invoke($"Failed after {maxRetries} attempts ({tx},{ty}): {ex.Message}");
                        return null;
                    }

                    int waitMs = 2000 * attempt; // Linear backoff: 2s, then 4s
                    // Only a message containing "429" is reported as rate limiting; the wait time
                    // is the same either way.
                    string reason = ex.Message.Contains("429") ? "Rate Limit (429)" : "Connection/Server Error";
                    
                    logger?.Invoke($"Retry {attempt}/{maxRetries} for ({tx},{ty}). {waitMs/1000}s cooldown. Reason: {reason}");
                    await Task.Delay(waitMs, ct);
                }
                attempt++;
            }
            
            return null;
        }

        /// <summary>
        /// The lock stays held for the whole loop so the check and the add of each id happen
        /// together across concurrent tiles. An id is recorded only when a feature was actually
        /// built, so an element that fails to convert here can still be produced by another tile.
        /// On a parse error, features added before it are still returned.
        /// </summary>
        private List<GeoJsonFeature> ParseTileJson(string json, HashSet<long> processedIds, Action<string> logger)
        {
            var features = new List<GeoJsonFeature>();
            try
            {
                var root = JsonConvert.DeserializeObject<OsmRoot>(json);
                if (root?.Elements == null) return features;

                var relationMap = BuildRelationMap(root.Elements);

                lock (processedIds)
                {
                    foreach (var el in root.Elements)
                    {
                        if (processedIds.Contains(el.Id)) continue;

                        var feature = ConvertToFeature(el, relationMap);
                        if (feature != null)
                        {
                            processedIds.Add(el.Id);
                            features.Add(feature);
                        }
                    }
                }
            }
            catch (Exception ex) { logger?.Invoke("Parse error: " + ex.Message); }
            return features;
        }

        /// <summary>
        /// Maps each member id to the relations that list it, as (relation id, member role, the
        /// relation's "type" tag or an empty string). Only relations in the same tile response are
        /// seen.
        /// </summary>
        private Dictionary<long, List<(long ParentId, string Role, string RelType)>> BuildRelationMap(List<OsmElement> elements)
        {
            var map = new Dictionary<long, List<(long, string, string)>>();
            foreach (var rel in elements)
            {
                if (rel.Type == "relation" && rel.Members != null)
                {
                    string type = rel.Tags != null && rel.Tags.TryGetValue("type", out var t) ? t : "";
                    foreach (var m in rel.Members)
                    {
                        if (!map.ContainsKey(m.Ref)) map[m.Ref] = new List<(long, string, string)>();
                        map[m.Ref].Add((rel.Id, m.Role, type));
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// Nodes go straight to a point feature, ways and relations become Polygon features, and
        /// any other element type gives null. Tags are copied first, so a tag named "id" is
        /// overwritten by the element id.
        /// </summary>
        private GeoJsonFeature ConvertToFeature(OsmElement el, Dictionary<long, List<(long ParentId, string Role, string RelType)>> relationMap)
        {
            List<List<List<double>>> rings = null;
            if (el.Type == "way")
            {
                rings = ExtractWayGeometry(el);
            }
            else if (el.Type == "relation")
            {
                rings = ExtractRelationGeometry(el);
            }
            else if (el.Type == "node")
            {
                return ConvertNodeToFeature(el);
            }

            if (rings == null || rings.Count == 0) return null;

            var feature = new GeoJsonFeature { Type = "Feature", Properties = new Dictionary<string, object>() };
            if (el.Tags != null) foreach (var kv in el.Tags) feature.Properties[kv.Key] = kv.Value;
            feature.Properties["id"] = el.Id;

            if (relationMap != null && relationMap.TryGetValue(el.Id, out var parents))
                feature.Properties["parent_relations"] = parents.Select(r => r.ParentId).Distinct().ToList();

            JArray coords = new JArray();
            foreach (var ring in rings)
            {
                if (ring.Count == 0) continue;

                // Ensure closure: first node must equal last node
                var first = ring[0];
                var last = ring[ring.Count - 1];
                if (Math.Abs(first[0] - last[0]) > 1e-9 || Math.Abs(first[1] - last[1]) > 1e-9)
                {
                    ring.Add(new List<double> { first[0], first[1] });
                }

                // Produces GeoJSON order [ring][point][lon, lat].
                JArray coordArray = new JArray(ring.Select(p => new JArray(p[0], p[1])));
                coords.Add(coordArray);
            }
            feature.Geometry = new GeoJsonGeometry { Type = "Polygon", Coordinates = coords };
            return feature;
        }

        /// <summary>
        /// Nodes without both coordinates are dropped. The point is written as [lon, lat] to match
        /// GeoJSON order.
        /// </summary>
        private GeoJsonFeature ConvertNodeToFeature(OsmElement el)
        {
            if (el.Lat == null || el.Lon == null) return null;

            var feature = new GeoJsonFeature { Type = "Feature", Properties = new Dictionary<string, object>() };
            if (el.Tags != null) foreach (var kv in el.Tags) feature.Properties[kv.Key] = kv.Value;
            feature.Properties["id"] = el.Id;

            feature.Geometry = new GeoJsonGeometry
            {
                Type = "Point",
                Coordinates = new JArray(el.Lon.Value, el.Lat.Value)
            };
            return feature;
        }

        /// <summary>
        /// Returns one ring in lon/lat order, turned counter-clockwise when needed. Closing the
        /// ring is left to ConvertToFeature.
        /// </summary>
        private List<List<List<double>>> ExtractWayGeometry(OsmElement el)
        {
            // A universal geometry validation at the production source. 
            // If the way only has 2 nodes, it is an invalid footprint (e.g. invisible ghost edge, line). 
            if (el.Geometry == null || el.Geometry.Count < 3) return null;

            // Explicitly select only Lon and Lat, discarding Z (height) and M (measurement) if present to prevent precision issues.
            var ring = el.Geometry.Select(p => new List<double> { p.Lon, p.Lat }).ToList();

            // Ensure correct CCW winding for ways (Ways are solid shells / outers)
            if (IsClockwise(ring)) ring.Reverse();

            return new List<List<List<double>>> { ring };
        }

        /// <summary>
        /// Every member with at least three points becomes a ring whatever its role. A ring's depth
        /// is how many other rings contain it, and the rings are returned in ascending depth order.
        /// </summary>
        private List<List<List<double>>> ExtractRelationGeometry(OsmElement el)
        {
            if (el.Members == null) return null;

            // 1. Collect all valid member rings
            var rings = new List<List<List<double>>>();
            foreach (var m in el.Members)
            {
                // Only members with valid geometry
                if (m.Geometry != null && m.Geometry.Count >= 3)
                {
                    rings.Add(m.Geometry.Select(p => new List<double> { p.Lon, p.Lat }).ToList());
                }
            }

            if (rings.Count == 0) return null;

            // 2. Compute Nesting Depth
            var sortedRings = new List<List<List<double>>>();
            var depths = new int[rings.Count];
            
            // Compares every pair of rings, so the cost grows with the square of the member count.
            for (int i = 0; i < rings.Count; i++)
            {
                for (int j = 0; j < rings.Count; j++)
                {
                    if (i == j) continue;
                    if (PolyUtils.IsRingInsideRing(rings[i], rings[j]))
                    {
                        depths[i]++;
                    }
                }
            }

            // 3. Process in order of hierarchy (outermost first)
            var sortedIndices = Enumerable.Range(0, rings.Count).OrderBy(i => depths[i]).ToList();

            foreach (int idx in sortedIndices)
            {
                var r = rings[idx];
                bool isCw = IsClockwise(r);

                // If depth is even, it's an outer boundary (solid) -> should be CCW
                // If depth is odd, it's a hole (cavity) -> should be CW
                bool shouldBeCw = (depths[idx] % 2 != 0);

                if (isCw != shouldBeCw) r.Reverse();

                sortedRings.Add(r);
            }

            return sortedRings;
        }

        /// <summary>
        /// Sums (x2 − x1)(y2 + y1) over consecutive points, which covers the closing edge only when
        /// the last point repeats the first. For the closed square (0,0),(1,0),(1,1),(0,1),(0,0)
        /// the only non-zero term is (0 − 1)(1 + 1) = −2. The sum is negative, so the ring is not
        /// clockwise.
        /// </summary>
        private bool IsClockwise(List<List<double>> ring)
        {
            double sum = 0;
            for (int i = 0; i < ring.Count - 1; i++)
            {
                sum += (ring[i + 1][0] - ring[i][0]) * (ring[i + 1][1] + ring[i][1]);
            }
            // In OSRM/Screen coordinates (where Y is down), positive area is Clockwise.
            // In Map coordinates (where Y is up), positive area is Counter-Clockwise.
            // The library expects positive area for CCW (solid). 
            // So positive sum (CW) means it needs to be reversed.
            return sum > 0;
        }

        /// <summary>
        /// Standard slippy-map projection with n = 2^zoom, which is 65536 at zoom 16. Longitude 0
        /// and latitude 0 both map to floor(0.5 · 65536) = 32768.
        /// </summary>
        public static void WorldToTile(double lon, double lat, int zoom, out int tileX, out int tileY)
        {
            double n = Math.Pow(2, zoom);
            tileX = (int)Math.Floor((lon + 180.0) / 360.0 * n);
            tileY = (int)Math.Floor((1.0 - Math.Log(Math.Tan(lat * DegreesToRadians) + 1.0 / Math.Cos(lat * DegreesToRadians)) / Math.PI) / 2.0 * n);
        }

        /// <summary>
        /// The north edge comes from y and the south edge from y + 1, because tile rows increase
        /// southward.
        /// </summary>
        public static void TileToBBox(int x, int y, int zoom, out double s, out double w, out double n, out double e)
        {
            double n_val = Math.Pow(2, zoom);
            w = x / n_val * 360.0 - 180.0;
            e = (x + 1) / n_val * 360.0 - 180.0;
            n = TileToLat(y, n_val);
            s = TileToLat(y + 1, n_val);
        }

        private static double TileToLat(int y, double n)
        {
            // Atan of 0.5(e^arg − e^−arg), that is atan(sinh(arg)), is the inverse Mercator. Row y
            // = n/2 gives arg = 0 and latitude 0.
            double arg = Math.PI - 2.0 * Math.PI * y / n;
            return RadiansToDegrees * Math.Atan(0.5 * (Math.Exp(arg) - Math.Exp(-arg)));
        }
    }
}
