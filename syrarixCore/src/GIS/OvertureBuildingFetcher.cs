/*
 * Turns a centre point and radius into a latitude/longitude box, resolves the current Overture
 * data release, and gets that box's building records either from a JSON cache file or from
 * OvertureParquetBuildingClient, saving fresh results to the cache. The records then become
 * GeoJSON polygon features, handed to the caller in batches of 200. Progress goes out on a 0–100
 * scale: a fresh fetch uses 0–70 and conversion uses 70–100, while a cache hit gives conversion
 * the whole range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace syrarix.Core.GIS
{
    public static class OvertureBuildingFetcher
    {
        private const double DegreesToRadians = Math.PI / 180.0;

        public static async Task<bool> TryFetchBuildingFeaturesAsync(
            double lat, double lon, double radiusMeters,
            string cacheDir, Action<string>? logger, CancellationToken ct,
            Action<List<GeoJsonFeature>> onBatchReceived,
            Action<int, int>? onProgress = null)
        {
            // Convert radius to lat/lon bbox
            double latDeltaDeg = radiusMeters / 111132.0;
            // A degree of longitude shrinks with cos(latitude); for 1000 m at latitude 60 the
            // latitude delta is about 0.009° and the longitude delta about 0.018°.
            double lonDeltaDeg = radiusMeters / (111132.0 * Math.Cos(lat * DegreesToRadians));

            double south = lat - latDeltaDeg;
            double north = lat + latDeltaDeg;
            double west  = lon - lonDeltaDeg;
            double east  = lon + lonDeltaDeg;

            var overtureCache = Path.Combine(cacheDir, "OvertureData");
            Directory.CreateDirectory(overtureCache);

            var client = new OvertureParquetBuildingClient();
            string? dataRelease = await client.ResolveDataReleaseVersionAsync(logger, ct, overtureCache);
            // Returning false here signals failure, unlike an empty result, which returns true
            // further down.
            if (string.IsNullOrEmpty(dataRelease)) return false;

            string resultCacheKey = GetCacheKey(dataRelease, south, west, north, east);
            string resultCachePath = Path.Combine(overtureCache, resultCacheKey);

            List<OvertureBuildingRecord>? records = await TryLoadCacheAsync(resultCachePath, ct);
            // Kept to choose the progress range for the conversion loop.
            bool loadedFromCache = records != null;

            if (records != null)
            {
                logger?.Invoke($"Overture buildings: loaded {records.Count} buildings from cache");
            }
            else
            {
                records = await client.FetchBuildingsInBboxAsync(south, west, north, east, overtureCache, logger, ct,
                    (processed, total) =>
                    {
                        onProgress?.Invoke(ScaleProgress(processed, total, 0, 70), 100);
                    });
                // Null means the fetch failed; an empty list is a valid answer and is still
                // cached.
                if (records == null) return false;

                await SaveCacheAsync(resultCachePath, records, ct);
            }

            if (records.Count == 0) return true;

            // Convert to GeoJsonFeature AND immediately dispatch to the caller's session.
            const int batchSize = 200;
            int fetchOffset = loadedFromCache ? 0 : 70;
            int fetchSpan = loadedFromCache ? 100 : 30;
            // Ceiling division: 450 records give 3 batches; the floor of 1 avoids dividing by zero
            // in ScaleProgress.
            int toFeatureTotal = Math.Max((records.Count + batchSize - 1) / batchSize, 1);
            int toFeatureProcessed = 0;
            for (int i = 0; i < records.Count; i += batchSize)
            {
                ct.ThrowIfCancellationRequested();
                int end = Math.Min(i + batchSize, records.Count);
                var current = new List<GeoJsonFeature>(end - i);
                for (int j = i; j < end; j++)
                {
                    var f = RecordToGeoJsonFeature(records[j]);
                    if (f != null) current.Add(f);
                }
                // A batch whose records all fail conversion is not sent, but progress below still
                // advances.
                if (current.Count > 0)
                {
                    onBatchReceived?.Invoke(current);
                }
                toFeatureProcessed++;
                onProgress?.Invoke(ScaleProgress(toFeatureProcessed, toFeatureTotal, fetchOffset, fetchSpan), 100);
            }

            return true;
        }
        /// <summary>
        /// Maps processed/total into [offset, offset+span]; e.g. 3 of 4 with span 70 gives
        /// round(52.5), which Math.Round's default to-even rule makes 52. A total of zero or less
        /// reports the end of the range.
        /// </summary>
        private static int ScaleProgress(int processed, int total, int offset, int span)
        {
            if (total <= 0) return offset + span;
            int clamped = Math.Max(0, Math.Min(processed, total));
            return offset + (int)Math.Round((double)(clamped * span) / total);
        }

        /// <summary>
        /// Returns null when there are no rings or the exterior ring has fewer than three points;
        /// later rings are not checked.
        /// </summary>
        private static GeoJsonFeature? RecordToGeoJsonFeature(OvertureBuildingRecord record)
        {
            if (record.Rings == null || record.Rings.Count == 0) return null;

            // The exterior ring (first one) needs at least three points
            var ring = record.Rings[0];
            if (ring.Count < 3) return null;

            // Build the GeoJSON coordinates: JArray (Polygon: rings) -> JArray (ring) -> JArray (point).
            var rings = new JArray();
            foreach (var coords in record.Rings)
            {
                var ringArray = new JArray();
                foreach (var (lon, lat) in coords)
                {
                    // Points are written as [lon, lat], the order the record holds.
                    ringArray.Add(new JArray(lon, lat));
                }
                // Ensure closed loop
                if (coords.Count > 0)
                {
                    // Repeats the first point at the end, since a GeoJSON linear ring must start
                    // and end at the same position.
                    ringArray.Add(new JArray(coords[0].Lon, coords[0].Lat));
                }
                rings.Add(ringArray);
            }

            // Build properties dict from the record's fields.
            var props = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(record.Id)) props["id"] = record.Id;
            // Zero or negative numeric values count as missing and are left out; decimals are
            // written with the invariant culture so the separator is always a dot.
            if (record.Height > 0) props["height"] = record.Height.ToString(CultureInfo.InvariantCulture);
            if (record.NumFloors > 0) props["building:levels"] = record.NumFloors.ToString();
            if (record.MinHeight > 0) props["min_height"] = record.MinHeight.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(record.RoofShape)) props["roof:shape"] = record.RoofShape;
            if (record.RoofHeight > 0) props["roof:height"] = record.RoofHeight.ToString(CultureInfo.InvariantCulture);
            // Uses >= 0 so a roof direction of exactly 0 is kept, unlike the height fields.
            if (record.RoofDirection >= 0) props["roof:direction"] = record.RoofDirection.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(record.RoofOrientation)) props["roof:orientation"] = record.RoofOrientation;
            props["building"] = "yes";

            return new GeoJsonFeature
            {
                Type = "Feature",
                Geometry = new GeoJsonGeometry
                {
                    Type = "Polygon",
                    Coordinates = rings
                },
                Properties = props
            };
        }

        private static string GetCacheKey(string releaseVersion, double south, double west, double north, double east)
        {
            // Null becomes "unknown", and dots are swapped for underscores in the file name.
            string ver = (releaseVersion ?? "unknown").Replace(".", "_");
            // The cast truncates toward zero: 47.12345 becomes 47123 and -8.6789 becomes -8678, so
            // boxes that match to the thousandth of a degree share one cache file.
            int s = (int)(south * 1000);
            int w = (int)(west * 1000);
            int n = (int)(north * 1000);
            int e = (int)(east * 1000);
            return $"overture_buildings_{ver}_{s}_{w}_{n}_{e}.json";
        }

        /// <summary>
        /// A missing file or any read or parse error gives null, which makes the caller fetch
        /// again.
        /// </summary>
        private static async Task<List<OvertureBuildingRecord>?> TryLoadCacheAsync(string path, CancellationToken ct)
        {
            if (!File.Exists(path)) return null;
            try
            {
                var text = await File.ReadAllTextAsync(path, ct);
                return JsonConvert.DeserializeObject<List<OvertureBuildingRecord>>(text);
            }
            catch { return null; }
        }

        /// <summary>
        /// Write errors are swallowed, so a failed save never fails the fetch; the records are
        /// still returned.
        /// </summary>
        private static async Task SaveCacheAsync(string path, List<OvertureBuildingRecord> records, CancellationToken ct)
        {
            try
            {
                string json = JsonConvert.SerializeObject(records);
                await File.WriteAllTextAsync(path, json, ct);
            }
            catch { }
        }
    }
}
