/*
 * Finds USGS 3DEP lidar coverage around a point and downloads the matching LAZ chunks into a local
 * cache. FetchPointCloudFilesAsync drives the flow: it turns the centre and radius into a
 * geographic box, picks one STAC catalog feature that overlaps it, reads that source's EPT
 * metadata, projects the box into the source CRS, walks the EPT octree breadth-first to collect
 * overlapping nodes, asks the optional callback to confirm the estimated size, then downloads the
 * nodes in parallel. Catalog, metadata, hierarchy and data files are each written through a
 * temporary file and reused on later calls when a non-empty copy exists. A shared
 * DownloadProgressState adds up bytes across workers and throttles progress reports.
 */
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace syrarix.Core.GIS.Providers
{
    /// <summary>
    /// USGS 3DEP point-cloud provider using the AWS open-data EPT catalog.
    /// The provider keeps downloads bounded by selecting only EPT nodes that
    /// intersect the requested scene bounds, and reuses cached files where
    /// possible.
    /// </summary>
    public class UsgsPointCloudProvider : IPointCloudProvider
    {
        /// <summary>
        /// Catalog read by FindBestFeatureAsync; it is downloaded once and afterwards read from the
        /// provider cache folder.
        /// </summary>
        private const string StacCatalogUrl = "https://usgs-lidar-stac.s3-us-west-2.amazonaws.com/ept/item_collection.json";
        private const int WebMercatorEpsgCode = 3857;
        /// <summary>
        /// Upper bound on nodes collected by SelectIntersectingNodesAsync; reaching it ends the
        /// octree walk early.
        /// </summary>
        private const int MaxDownloadNodes = 20000;
        /// <summary>
        /// Used both as the worker count in DownloadNodesAsync and as the per-server connection
        /// limit of the HTTP handler.
        /// </summary>
        private const int MaxParallelNodeDownloads = 12;
        /// <summary>
        /// Bytes per point used only for the pre-download size estimate and the progress ratio.
        /// </summary>
        private const long EstimatedCompressedBytesPerPoint = 12;

        /// <summary>
        /// The envelope is passed as (minLat, minLon, maxLat, maxLon), the same order
        /// CreateGeographicBounds uses, so it spans latitudes 18 to 72 and longitudes -179.5 to
        /// -64.
        /// </summary>
        public ProviderCoverage Coverage { get; } = new()
        {
            ProviderId = "us-usgs-3dep-pointcloud",
            DisplayName = "USGS 3DEP Point Cloud",
            Categories = GisDataCategory.PointClouds,
            Priority = 100,
            CountryCodes = ["US"],
            BoundingBox = new BoundingBoxGeo(18, -179.5, 72, -64)
        };

        /// <summary>
        /// Returns an empty list, after logging why, when no catalog feature overlaps, the metadata
        /// is not LAZ, no node intersects, or the confirmation callback declines; otherwise one
        /// entry per downloaded or cached chunk, each tagged with the source EPSG code and the
        /// projected clip box. Progress is reported on a 0..10000 scale.
        /// </summary>
        public async Task<List<PointCloudProviderFile>> FetchPointCloudFilesAsync(
            double lat,
            double lon,
            double radiusMeters,
            string cacheDir,
            Action<string>? logger = null,
            Action<int, int>? onProgress = null,
            System.Threading.CancellationToken ct = default,
            Func<PointCloudDownloadInfo, System.Threading.CancellationToken, Task<bool>>? confirmDownload = null)
        {
            var geographicBounds = CreateGeographicBounds(lat, lon, radiusMeters);
            var providerCache = Path.Combine(cacheDir, "PointClouds", "USGS");
            Directory.CreateDirectory(providerCache);

            // The connection limit matches the number of download workers so each parallel request
            // can hold its own connection to the same host.
            using var handler = new SocketsHttpHandler
            {
                MaxConnectionsPerServer = MaxParallelNodeDownloads
            };
            using var client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMinutes(30)
            };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("syrarix/1.0");

            logger?.Invoke("USGS point cloud: searching 3DEP EPT catalog...");
            var feature = await FindBestFeatureAsync(client, providerCache, geographicBounds, logger, ct);
            if (feature is null)
            {
                logger?.Invoke("USGS point cloud: no 3DEP point-cloud coverage found for this location.");
                return [];
            }

            logger?.Invoke($"USGS point cloud: selected {feature.Id}.");
            // Each source gets its own folder, named from its id with invalid file-name characters
            // replaced, so metadata, hierarchy and chunks of different sources are kept apart.
            var featureCache = Path.Combine(providerCache, SanitizeFileName(feature.Id));
            Directory.CreateDirectory(featureCache);

            var ept = await LoadEptMetadataAsync(client, feature, featureCache, logger, ct);
            // Only LASzip EPT data is accepted, since nodes are downloaded as .laz files; the
            // comparison ignores case.
            if (ept is null || !string.Equals(ept.DataType, "laszip", StringComparison.OrdinalIgnoreCase))
            {
                logger?.Invoke("USGS point cloud: selected 3DEP source is not available as LAZ EPT data.");
                return [];
            }

            // A source without a readable horizontal EPSG code is treated as Web Mercator,
            // matching the message logged when the metadata was loaded.
            var sourceBounds = ProjectToSourceBounds(geographicBounds, ept.HorizontalEpsgCode ?? WebMercatorEpsgCode);
            logger?.Invoke(string.Format(CultureInfo.InvariantCulture, "USGS point cloud: selecting EPT nodes [{0:F0},{1:F0}]-[{2:F0},{3:F0}].", sourceBounds.MinX, sourceBounds.MinY, sourceBounds.MaxX, sourceBounds.MaxY));

            var nodes = await SelectIntersectingNodesAsync(client, ept, featureCache, sourceBounds, logger, ct);
            if (nodes.Count == 0)
            {
                logger?.Invoke("USGS point cloud: no EPT nodes intersect the selected area.");
                return [];
            }

            // Negative counts are treated as zero, and each count is widened to long so summing
            // many large counts cannot overflow int.
            var totalPointCount = nodes.Sum(node => (long)Math.Max(0, node.PointCount));
            var estimatedBytes = EstimateCompressedBytes(totalPointCount);
            var downloadInfo = new PointCloudDownloadInfo
            {
                ProviderName = Coverage.DisplayName,
                DatasetName = "USGS 3DEP lidar point-cloud data",
                RequestedSizeLabel = $"about {FormatBytes(estimatedBytes)} ({nodes.Count:n0} LAZ chunks)",
                RequestedBytes = estimatedBytes,
                SourceProjectionEpsgCode = ept.HorizontalEpsgCode,
                GeographicClipBounds = geographicBounds
            };
            // The callback sees the estimate before any chunk is fetched; returning false stops
            // here with nothing downloaded, while a null callback skips confirmation.
            if (confirmDownload is not null && !await confirmDownload(downloadInfo, ct))
            {
                logger?.Invoke("USGS point cloud: download canceled by user.");
                return [];
            }

            // Progress is bracketed at 0 and full here, with the shared progress state filling in
            // the values between.
            onProgress?.Invoke(0, 10000);
            var downloadPaths = await DownloadNodesAsync(client, nodes, featureCache, estimatedBytes, logger, onProgress, ct);
            onProgress?.Invoke(10000, 10000);

            // ClipBounds is the query box in source CRS units, not the node extent; a node can
            // reach beyond it, so its file may hold points outside the requested area.
            return downloadPaths
                .Select(path => new PointCloudProviderFile
                {
                    FilePath = path,
                    SourceProjectionEpsgCode = ept.HorizontalEpsgCode,
                    ClipBounds = sourceBounds
                })
                .ToList();
        }

        /// <summary>
        /// Approximates a square around the point using about 111,319 metres per degree; longitude
        /// degrees shrink by cos(lat), floored at 0.01 so the divisor never reaches zero near the
        /// poles. Example: lat 40 and radius 1000 m give about 0.0090° of latitude and 0.0117° of
        /// longitude either side. Results are clamped to ±85° latitude and ±180° longitude, with no
        /// wrap across the antimeridian.
        /// </summary>
        private static BoundingBoxGeo CreateGeographicBounds(double lat, double lon, double radiusMeters)
        {
            var latOffset = radiusMeters / 111_319.0;
            var lonOffset = radiusMeters / (111_319.0 * Math.Max(0.01, Math.Abs(Math.Cos(lat * Math.PI / 180.0))));
            return new BoundingBoxGeo(
                Math.Max(-85, lat - latOffset),
                Math.Max(-180, lon - lonOffset),
                Math.Min(85, lat + latOffset),
                Math.Min(180, lon + lonOffset));
        }

        /// <summary>
        /// Keeps catalog features that have a bbox, overlap the query, link an ept.json asset and
        /// have a non-blank id. The winner has the lowest GetFeatureRank value, ties broken by the
        /// newest year, with unknown years sorting as 0 and so last. Returns null when the catalog
        /// has no features array or nothing matches.
        /// </summary>
        private static async Task<StacFeature?> FindBestFeatureAsync(
            HttpClient client,
            string providerCache,
            BoundingBoxGeo bounds,
            Action<string>? logger,
            System.Threading.CancellationToken ct)
        {
            var catalogPath = Path.Combine(providerCache, "usgs_lidar_stac_item_collection.json");
            var catalogText = await ReadCachedTextAsync(client, StacCatalogUrl, catalogPath, ct);
            var matches = new List<StacFeature>();

            using var document = JsonDocument.Parse(catalogText);
            if (!document.RootElement.TryGetProperty("features", out var features) || features.ValueKind != JsonValueKind.Array)
                return null;

            foreach (var feature in features.EnumerateArray())
            {
                ct.ThrowIfCancellationRequested();
                if (!TryReadFeatureBounds(feature, out var featureBounds))
                    continue;
                if (!Intersects(featureBounds, bounds))
                    continue;
                if (!TryReadEptJsonUrl(feature, out var url))
                    continue;

                var id = feature.TryGetProperty("id", out var idElement) ? idElement.GetString() : null;
                if (string.IsNullOrWhiteSpace(id))
                    continue;

                matches.Add(new StacFeature
                {
                    Id = id,
                    EptJsonUrl = url,
                    Bounds = featureBounds,
                    Year = TryReadYear(feature, id)
                });
            }

            logger?.Invoke($"USGS point cloud: found {matches.Count} intersecting 3DEP EPT sources.");
            return matches
                .OrderBy(feature => GetFeatureRank(feature))
                .ThenByDescending(feature => feature.Year ?? 0)
                .FirstOrDefault();
        }

        /// <summary>
        /// Rank is the bounding-box area floored at 1e-6, multiplied by 1.25 for ids not starting
        /// with USGS and by a further 1.5 for ids containing legacy or ARRA; lower is preferred.
        /// Example: a legacy source of area 0.2 whose id does not start with USGS ranks 0.2 × 1.25
        /// × 1.5 = 0.375, behind a plain USGS source of area 0.3.
        /// </summary>
        private static double GetFeatureRank(StacFeature feature)
        {
            var area = Math.Max(1e-6, feature.Bounds.Area);
            if (!feature.Id.StartsWith("USGS", StringComparison.OrdinalIgnoreCase))
                area *= 1.25;
            if (feature.Id.IndexOf("legacy", StringComparison.OrdinalIgnoreCase) >= 0 ||
                feature.Id.IndexOf("ARRA", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                area *= 1.50;
            }
            return area;
        }

        /// <summary>
        /// STAC bbox lists longitude before latitude, so indices are reordered into the (minLat,
        /// minLon, maxLat, maxLon) order the constructor takes.
        /// </summary>
        private static bool TryReadFeatureBounds(JsonElement feature, out BoundingBoxGeo bounds)
        {
            bounds = default;
            if (!feature.TryGetProperty("bbox", out var bbox) ||
                bbox.ValueKind != JsonValueKind.Array ||
                bbox.GetArrayLength() < 4)
            {
                return false;
            }

            bounds = new BoundingBoxGeo(bbox[1].GetDouble(), bbox[0].GetDouble(), bbox[3].GetDouble(), bbox[2].GetDouble());
            return true;
        }

        /// <summary>
        /// Succeeds only when assets, ept.json and href all exist and href is non-blank; url is
        /// empty on failure.
        /// </summary>
        private static bool TryReadEptJsonUrl(JsonElement feature, out string url)
        {
            url = string.Empty;
            if (!feature.TryGetProperty("assets", out var assets) ||
                !assets.TryGetProperty("ept.json", out var ept) ||
                !ept.TryGetProperty("href", out var href))
            {
                return false;
            }

            url = href.GetString() ?? string.Empty;
            return !string.IsNullOrWhiteSpace(url);
        }

        /// <summary>
        /// Takes the year of the first of datetime, created and updated that parses as a date, read
        /// as UTC when no offset is given.
        /// </summary>
        private static int? TryReadYear(JsonElement feature, string id)
        {
            if (feature.TryGetProperty("properties", out var properties))
            {
                foreach (var key in (string[])["datetime", "created", "updated"])
                {
                    if (properties.TryGetProperty(key, out var value) &&
                        DateTime.TryParse(value.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dt))
                    {
                        return dt.Year;
                    }
                }
            }

            // The fallback scans the id for digit runs, building each run's value digit by digit
            // and remembering the last value that falls in 1900..2100; a non-digit resets the run.
            // Example: USGS_LPC_CA_2019_B20 gives 2019, since the run 20 never reaches the range.
            // When two years appear, the later one wins.
            int year = 0;
            int? best = null;
            foreach (var ch in id)
            {
                if (char.IsDigit(ch))
                {
                    year = year * 10 + (ch - '0');
                    if (year is >= 1900 and <= 2100)
                        best = year;
                }
                else
                {
                    year = 0;
                }
            }

            return best;
        }

        /// <summary>
        /// Returns null when the metadata lacks a bounds array of at least six numbers; the caller
        /// treats that like a non-LAZ source. Bounds are read in EPT order minX, minY, minZ, maxX,
        /// maxY, maxZ, matching the EptBounds constructor.
        /// </summary>
        private static async Task<EptMetadata?> LoadEptMetadataAsync(
            HttpClient client,
            StacFeature feature,
            string featureCache,
            Action<string>? logger,
            System.Threading.CancellationToken ct)
        {
            var cachePath = Path.Combine(featureCache, "ept.json");
            var text = await ReadCachedTextAsync(client, feature.EptJsonUrl, cachePath, ct);
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;

            if (!root.TryGetProperty("bounds", out var boundsArray) ||
                boundsArray.ValueKind != JsonValueKind.Array ||
                boundsArray.GetArrayLength() < 6)
            {
                return null;
            }

            var horizontalEpsg = TryReadHorizontalEpsg(root);
            logger?.Invoke(horizontalEpsg is null
                ? "USGS point cloud: EPT CRS is missing; assuming EPSG:3857."
                : $"USGS point cloud: EPT CRS EPSG:{horizontalEpsg}.");

            var baseUrl = feature.EptJsonUrl[..feature.EptJsonUrl.LastIndexOf("/", StringComparison.Ordinal)];
            return new EptMetadata
            {
                BaseUrl = baseUrl,
                DataType = root.TryGetProperty("dataType", out var dataType) ? dataType.GetString() : null,
                HorizontalEpsgCode = horizontalEpsg,
                Bounds = new EptBounds(
                    boundsArray[0].GetDouble(),
                    boundsArray[1].GetDouble(),
                    boundsArray[2].GetDouble(),
                    boundsArray[3].GetDouble(),
                    boundsArray[4].GetDouble(),
                    boundsArray[5].GetDouble())
            };
        }

        /// <summary>
        /// Accepts srs.horizontal as either a JSON integer or a numeric string; anything else
        /// yields null.
        /// </summary>
        private static int? TryReadHorizontalEpsg(JsonElement root)
        {
            if (!root.TryGetProperty("srs", out var srs) ||
                !srs.TryGetProperty("horizontal", out var horizontal))
            {
                return null;
            }

            if (horizontal.ValueKind == JsonValueKind.Number && horizontal.TryGetInt32(out var number))
                return number;
            if (horizontal.ValueKind == JsonValueKind.String && int.TryParse(horizontal.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                return parsed;
            return null;
        }

        /// <summary>
        /// Projects all four corners and keeps their extremes, because in a non-Mercator CRS the
        /// edges of a lat/lon box are not axis-aligned and any corner can hold a minimum or
        /// maximum.
        /// </summary>
        private static ProjectedBounds ProjectToSourceBounds(BoundingBoxGeo bounds, int epsgCode)
        {
            var corners = new[]
            {
                ProjectToSource(bounds.MinLon, bounds.MinLat, epsgCode),
                ProjectToSource(bounds.MaxLon, bounds.MinLat, epsgCode),
                ProjectToSource(bounds.MinLon, bounds.MaxLat, epsgCode),
                ProjectToSource(bounds.MaxLon, bounds.MaxLat, epsgCode)
            };

            return new ProjectedBounds(
                corners.Min(point => point.X),
                corners.Min(point => point.Y),
                corners.Max(point => point.X),
                corners.Max(point => point.Y));
        }

        /// <summary>
        /// Web Mercator is computed inline with the WGS84 equatorial radius and latitude clamped to
        /// the projection's usual ±85.05112878° limit; for example lon 1° gives x ≈ 111,319 m.
        /// Other codes go through the projected CRS catalog and throw if the code is unknown there.
        /// </summary>
        private static Vector3d ProjectToSource(double lon, double lat, int epsgCode)
        {
            if (epsgCode == WebMercatorEpsgCode)
            {
                var clampedLat = Math.Max(-85.05112878, Math.Min(85.05112878, lat));
                var x = 6378137.0 * lon * Math.PI / 180.0;
                var y = 6378137.0 * Math.Log(Math.Tan((Math.PI / 4.0) + (clampedLat * Math.PI / 360.0)));
                return new Vector3d(x, y, 0);
            }

            if (!CoordinateReferenceSystemCatalog.TryGetProjected(epsgCode, out var crs))
                throw new InvalidOperationException($"Could not load EPSG:{epsgCode}.");

            var transformer = new CoordinateTransformer();
            transformer.UpdateCoordinateReferenceSystem(crs);
            return transformer.WorldToProjected(new Vector3d(lon, lat, 0));
        }

        /// <summary>
        /// Breadth-first walk of the EPT octree from the root. A node is kept only when its
        /// hierarchy count is positive and its horizontal extent overlaps the query box; only kept
        /// nodes have their children queued, and only children listed in the hierarchy, so subtrees
        /// outside the query are not expanded. Since the walk is breadth-first, hitting the cap
        /// keeps the shallower nodes.
        /// </summary>
        private static async Task<List<EptNode>> SelectIntersectingNodesAsync(
            HttpClient client,
            EptMetadata ept,
            string featureCache,
            ProjectedBounds queryBounds,
            Action<string>? logger,
            System.Threading.CancellationToken ct)
        {
            var hierarchyCache = Path.Combine(featureCache, "ept-hierarchy");
            Directory.CreateDirectory(hierarchyCache);

            // Shared map from D-X-Y-Z key text to point count, filled by LoadHierarchyAsync; a
            // negative value marks a node whose subtree is described in a separate hierarchy file.
            var hierarchy = new Dictionary<string, int>(StringComparer.Ordinal);
            await LoadHierarchyAsync(client, ept, hierarchyCache, EptKey.Root, hierarchy, ct);

            var selected = new List<EptNode>();
            var queue = new Queue<EptKey>();
            // The root is always available after the call above (a missing root
            // would have thrown), so it can be enqueued unconditionally.
            queue.Enqueue(EptKey.Root);
            while (queue.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                var key = queue.Dequeue();
                var (hasCount, pointCount) = await TryGetNodePointCountAsync(client, ept, hierarchyCache, hierarchy, key, ct);
                if (!hasCount || pointCount <= 0)
                    continue;

                var nodeBounds = GetNodeBounds(ept.Bounds, key);
                if (!Intersects(nodeBounds, queryBounds))
                    continue;

                selected.Add(new EptNode
                {
                    Key = key,
                    PointCount = pointCount,
                    DataUrl = $"{ept.BaseUrl}/ept-data/{key}.laz"
                });

                // Breaking here leaves queued nodes unvisited, so the result is a partial
                // selection of at most MaxDownloadNodes nodes.
                if (selected.Count >= MaxDownloadNodes)
                {
                    logger?.Invoke($"USGS point cloud: stopped at {MaxDownloadNodes:n0} EPT nodes; reduce the site extent for a smaller download.");
                    break;
                }

                foreach (var child in key.Children())
                {
                    // Children absent from the loaded hierarchy are not queued; a child listed
                    // with a negative count is still queued and resolved when it is dequeued.
                    if (hierarchy.ContainsKey(child.ToString()))
                        queue.Enqueue(child);
                }
            }

            logger?.Invoke($"USGS point cloud: selected {selected.Count:n0} LAZ nodes ({selected.Sum(node => (long)node.PointCount):n0} source points before clipping).");
            return selected;
        }

        /// <summary>
        /// Resolves the point count for a node. A node missing from the
        /// in-memory <paramref name="hierarchy"/> dictionary is reported as not
        /// present. A negative count (the EPT convention for a node whose
        /// hierarchy continues in its own file) causes that hierarchy file to be
        /// fetched before the count is read again. Returns a (present, count) tuple.
        /// </summary>
        private static async Task<(bool present, int pointCount)> TryGetNodePointCountAsync(
            HttpClient client,
            EptMetadata ept,
            string hierarchyCache,
            Dictionary<string, int> hierarchy,
            EptKey key,
            System.Threading.CancellationToken ct)
        {
            var keyText = key.ToString();
            if (!hierarchy.TryGetValue(keyText, out var cached))
                return (false, 0);

            if (cached >= 0)
                return (true, cached);

            // If the node's own hierarchy file lists this key with a non-negative count, that
            // count is returned; otherwise the node is reported as absent.
            await LoadHierarchyAsync(client, ept, hierarchyCache, key, hierarchy, ct);
            return hierarchy.TryGetValue(keyText, out cached) && cached >= 0
                ? (true, cached)
                : (false, 0);
        }

        /// <summary>
        /// Fetches ept-hierarchy/{key}.json, cached on disk under the same name, and merges its
        /// entries into the dictionary, overwriting existing keys. Non-numeric values are skipped
        /// and counts above int.MaxValue are clamped to it.
        /// </summary>
        private static async Task LoadHierarchyAsync(
            HttpClient client,
            EptMetadata ept,
            string hierarchyCache,
            EptKey key,
            Dictionary<string, int> hierarchy,
            System.Threading.CancellationToken ct)
        {
            var keyText = key.ToString();
            var url = $"{ept.BaseUrl}/ept-hierarchy/{keyText}.json";
            var cachePath = Path.Combine(hierarchyCache, $"{keyText}.json");
            var text = await ReadCachedTextAsync(client, url, cachePath, ct);

            using var document = JsonDocument.Parse(text);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (property.Value.ValueKind != JsonValueKind.Number)
                    continue;

                var value = property.Value.GetInt64();
                hierarchy[property.Name] = value > int.MaxValue ? int.MaxValue : (int)value;
            }
        }

        /// <summary>
        /// Splits the root extent into 2^depth cells per axis and returns the cell at X and Y; Z is
        /// ignored because selection is horizontal only. Example: root MinX 0 and Width 1000 with
        /// key 2-3-1-0 give an X range of 750..1000.
        /// </summary>
        private static ProjectedBounds GetNodeBounds(EptBounds root, EptKey key)
        {
            var power = Math.Pow(2, key.Depth);
            var minX = root.MinX + root.Width * key.X / power;
            var maxX = root.MinX + root.Width * (key.X + 1) / power;
            var minY = root.MinY + root.Height * key.Y / power;
            var maxY = root.MinY + root.Height * (key.Y + 1) / power;
            return new ProjectedBounds(minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Runs up to MaxParallelNodeDownloads workers that claim node indices from a shared
        /// counter, so each node is handled by exactly one worker. Results are stored by index,
        /// keeping the returned order equal to the node order. A failed download faults
        /// Task.WhenAll and the exception reaches the caller.
        /// </summary>
        private static async Task<List<string>> DownloadNodesAsync(
            HttpClient client,
            IReadOnlyList<EptNode> nodes,
            string featureCache,
            long? expectedBytes,
            Action<string>? logger,
            Action<int, int>? onProgress,
            System.Threading.CancellationToken ct)
        {
            var dataCache = Path.Combine(featureCache, "ept-data");
            Directory.CreateDirectory(dataCache);

            var paths = new string[nodes.Count];
            var progressState = new DownloadProgressState(expectedBytes);
            // Starts at -1 so the first Interlocked.Increment hands out index 0.
            var nextIndex = -1;
            var completedCount = 0;
            // At least one worker runs even for an empty list; it exits on its first claim.
            var workerCount = Math.Min(MaxParallelNodeDownloads, Math.Max(1, nodes.Count));

            var tasks = Enumerable.Range(0, workerCount).Select(async _ =>
            {
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    var index = Interlocked.Increment(ref nextIndex);
                    if (index >= nodes.Count)
                        break;

                    var node = nodes[index];
                    var fileName = $"{node.Key}.laz";
                    var targetPath = Path.Combine(dataCache, fileName);
                    node.CachePath = targetPath;
                    // A zero-length file counts as missing and is downloaded again; a cached
                    // file's size is added to progress so the ratio against the estimate still
                    // advances.
                    if (File.Exists(targetPath) && new FileInfo(targetPath).Length > 0)
                    {
                        var cachedBytes = new FileInfo(targetPath).Length;
                        progressState.AddDownloaded(cachedBytes);
                        paths[index] = targetPath;
                        progressState.Report(logger, onProgress, force: false);
                        Interlocked.Increment(ref completedCount);
                        continue;
                    }

                    await DownloadNodeAsync(client, node, targetPath, progressState, logger, onProgress, ct);
                    paths[index] = targetPath;
                    Interlocked.Increment(ref completedCount);
                }
            }).ToArray();

            logger?.Invoke($"USGS point cloud: downloading {nodes.Count:n0} LAZ chunks with {workerCount:n0} parallel requests...");
            await Task.WhenAll(tasks);

            // The forced final report sets progress to full and shows the actual total in place of
            // the estimate.
            progressState.Report(logger, onProgress, force: true, complete: true);

            // Drops any index that never received a path.
            var readyPaths = paths.Where(path => !string.IsNullOrWhiteSpace(path)).ToList();
            logger?.Invoke($"USGS point cloud: {readyPaths.Count:n0} LAZ chunks ready.");
            return readyPaths;
        }

        /// <summary>
        /// Streams the response into targetPath plus .tmp and renames it only after the body is
        /// fully read, so an interrupted download leaves no non-empty file at the cache path for
        /// DownloadNodesAsync to take as a finished chunk. A leftover temporary file is deleted
        /// first. A non-success status throws with the status code and up to 240 characters of the
        /// body.
        /// </summary>
        private static async Task DownloadNodeAsync(
            HttpClient client,
            EptNode node,
            string targetPath,
            DownloadProgressState progressState,
            Action<string>? logger,
            Action<int, int>? onProgress,
            System.Threading.CancellationToken ct)
        {
            var tempPath = targetPath + ".tmp";
            if (File.Exists(tempPath))
                File.Delete(tempPath);

            // ResponseHeadersRead returns once headers arrive, so the body is streamed in 1 MiB
            // reads instead of being buffered whole in memory.
            using var response = await client.GetAsync(node.DataUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
            {
                var detail = await ReadErrorDetailAsync(response, ct);
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(detail)
                    ? $"USGS point cloud node returned {(int)response.StatusCode}."
                    : $"USGS point cloud node returned {(int)response.StatusCode}: {detail}");
            }

            var contentLength = response.Content.Headers.ContentLength;
            // Only a positive Content-Length is recorded on the node; progress counts the bytes
            // actually read.
            if (contentLength.HasValue && contentLength.Value > 0)
                node.SizeBytes = contentLength;

            var buffer = new byte[1024 * 1024];
            await using (var source = await response.Content.ReadAsStreamAsync(ct))
            await using (var destination = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.Read, buffer.Length, useAsync: true))
            {
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    var read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), ct);
                    if (read <= 0)
                        break;

                    await destination.WriteAsync(buffer.AsMemory(0, read), ct);
                    // Each block adds to the shared byte total before a throttled report, so
                    // progress reflects all workers combined.
                    progressState.AddDownloaded(read);
                    progressState.Report(logger, onProgress, force: false);
                }
            }

            File.Move(tempPath, targetPath, overwrite: true);
            progressState.Report(logger, onProgress, force: false);
        }

        /// <summary>
        /// Returns the cached file when it exists and is non-empty; otherwise downloads the text,
        /// writes it through a temporary file and moves it into place, so a partial write is not
        /// read back as a cache hit. Cached files have no expiry and are reused on each later call.
        /// </summary>
        private static async Task<string> ReadCachedTextAsync(HttpClient client, string url, string cachePath, System.Threading.CancellationToken ct)
        {
            if (File.Exists(cachePath) && new FileInfo(cachePath).Length > 0)
                return await File.ReadAllTextAsync(cachePath, ct);

            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
            var tempPath = cachePath + ".tmp";
            if (File.Exists(tempPath))
                File.Delete(tempPath);

            var text = await client.GetStringAsync(url, ct);
            await File.WriteAllTextAsync(tempPath, text, Encoding.UTF8, ct);
            File.Move(tempPath, cachePath, overwrite: true);
            return text;
        }

        /// <summary>
        /// Builds a body snippet for an error message: line breaks become spaces and the text is
        /// cut to 240 characters; any failure reading the body yields null so the status-code error
        /// is still thrown.
        /// </summary>
        private static async Task<string?> ReadErrorDetailAsync(HttpResponseMessage response, System.Threading.CancellationToken ct)
        {
            try
            {
                var text = await response.Content.ReadAsStringAsync(ct);
                if (string.IsNullOrWhiteSpace(text))
                    return null;
                text = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
                return text.Length <= 240 ? text : text[..240];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Inclusive overlap test, so boxes that only touch along an edge count as intersecting.
        /// </summary>
        private static bool Intersects(BoundingBoxGeo a, BoundingBoxGeo b)
        {
            return a.MinLat <= b.MaxLat && a.MaxLat >= b.MinLat && a.MinLon <= b.MaxLon && a.MaxLon >= b.MinLon;
        }

        private static bool Intersects(ProjectedBounds a, ProjectedBounds b)
        {
            return a.MinX <= b.MaxX && a.MaxX >= b.MinX && a.MinY <= b.MaxY && a.MaxY >= b.MinY;
        }

        /// <summary>
        /// Replaces each character invalid in a file name with an underscore and trims; a blank
        /// input or blank result becomes source.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "source";

            var invalid = Path.GetInvalidFileNameChars();
            var builder = new StringBuilder(value.Length);
            foreach (var ch in value)
                builder.Append(invalid.Contains(ch) ? '_' : ch);
            var safe = builder.ToString().Trim();
            return safe.Length == 0 ? "source" : safe;
        }

        /// <summary>
        /// Rough size at 12 bytes per point with a floor of one point, e.g. 1,000,000 points give
        /// 12,000,000 bytes (about 11.4 MB); an empty selection still yields a positive 12 bytes.
        /// </summary>
        private static long EstimateCompressedBytes(long pointCount)
        {
            return Math.Max(1, pointCount) * EstimatedCompressedBytesPerPoint;
        }

        /// <summary>
        /// Thread-safe byte counter shared by all download workers. Reports are throttled to about
        /// one per second: a worker reports only if a second has passed since the last report and
        /// it wins the compare-exchange on the last-report time, so concurrent workers do not
        /// report the same interval twice.
        /// </summary>
        private sealed class DownloadProgressState
        {
            private readonly long? _expectedBytes;
            private long _downloadedBytes;
            private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
            private long _lastReportedMs;

            public DownloadProgressState(long? expectedBytes)
            {
                _expectedBytes = expectedBytes;
            }

            public void AddDownloaded(long bytes)
            {
                if (bytes > 0)
                    Interlocked.Add(ref _downloadedBytes, bytes);
            }

            public void Report(
                Action<string>? logger,
                Action<int, int>? onProgress,
                bool force = false,
                bool complete = false)
            {
                var elapsedMs = Math.Max(1, _stopwatch.ElapsedMilliseconds);
                if (!force)
                {
                    var previous = Interlocked.Read(ref _lastReportedMs);
                    if (elapsedMs - previous < 1000)
                        return;

                    // A lost compare-exchange means another worker has just claimed this report
                    // slot, so this one returns without reporting.
                    if (Interlocked.CompareExchange(ref _lastReportedMs, elapsedMs, previous) != previous)
                        return;
                }
                else
                {
                    Interlocked.Exchange(ref _lastReportedMs, elapsedMs);
                }

                var downloaded = Interlocked.Read(ref _downloadedBytes);
                // Speed is the average since the state was created, not the recent rate.
                var speedBytesPerSecond = (long)Math.Round(downloaded / Math.Max(0.001, _stopwatch.Elapsed.TotalSeconds));
                var speed = FormatBytes(speedBytesPerSecond) + "/s";
                if (_expectedBytes.HasValue && _expectedBytes.Value > 0)
                {
                    // While running, the ratio divides by the larger of estimate and actual bytes
                    // and is capped at 0.995, so progress never shows full before the forced final
                    // report. Example: with an estimate of 100 MB, 50 MB done gives 5000, and 120
                    // MB done gives 1.0 capped to 9950.
                    var baseline = complete ? Math.Max(1L, downloaded) : Math.Max(_expectedBytes.Value, downloaded);
                    var ratio = complete ? 1.0 : Math.Min((double)downloaded / baseline, 0.995);
                    onProgress?.Invoke((int)Math.Round(10000 * ratio), 10000);

                    var expectedLabel = complete
                        ? FormatBytes(downloaded)
                        : $"about {FormatBytes(_expectedBytes.Value)}";
                    logger?.Invoke($"USGS point cloud: downloaded {FormatBytes(downloaded)} / {expectedLabel} at {speed}");
                }
                else
                {
                    // Without a positive estimate no ratio can be formed, so progress stays at 0
                    // and only bytes and speed are logged.
                    onProgress?.Invoke(0, 10000);
                    logger?.Invoke($"USGS point cloud: downloaded {FormatBytes(downloaded)} at {speed}");
                }
            }
        }

        /// <summary>
        /// Divides by 1024 up to TB; plain bytes show no decimals and larger units one. Example:
        /// 1536 gives 1.5 KB and 500 gives 500 B; negatives print as 0 B.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 0)
                bytes = 0;

            string[] units = ["B", "KB", "MB", "GB", "TB"];
            double value = bytes;
            var unitIndex = 0;
            while (value >= 1024 && unitIndex < units.Length - 1)
            {
                value /= 1024;
                unitIndex++;
            }

            return unitIndex == 0
                ? $"{value:0} {units[unitIndex]}"
                : $"{value:0.0} {units[unitIndex]}";
        }

        /// <summary>
        /// One catalog entry that passed the filters in FindBestFeatureAsync; Year is null when
        /// neither the properties nor the id yield one.
        /// </summary>
        private sealed class StacFeature
        {
            public string Id { get; init; } = string.Empty;
            public string EptJsonUrl { get; init; } = string.Empty;
            public BoundingBoxGeo Bounds { get; init; }
            public int? Year { get; init; }
        }

        /// <summary>
        /// Values read from ept.json; BaseUrl is the folder holding it and is used to build
        /// hierarchy and data URLs.
        /// </summary>
        private sealed class EptMetadata
        {
            public string BaseUrl { get; init; } = string.Empty;
            public string? DataType { get; init; }
            public int? HorizontalEpsgCode { get; init; }
            public EptBounds Bounds { get; init; }
        }

        /// <summary>
        /// Root extent of the EPT source in its own CRS units; only the horizontal Width and Height
        /// are used to place nodes.
        /// </summary>
        private readonly struct EptBounds
        {
            public EptBounds(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
            {
                MinX = minX;
                MinY = minY;
                MinZ = minZ;
                MaxX = maxX;
                MaxY = maxY;
                MaxZ = maxZ;
            }

            public double MinX { get; }
            public double MinY { get; }
            public double MinZ { get; }
            public double MaxX { get; }
            public double MaxY { get; }
            public double MaxZ { get; }
            public double Width => MaxX - MinX;
            public double Height => MaxY - MinY;
        }

        /// <summary>
        /// Octree node address: a depth plus cell indices along each axis at that depth, with the
        /// root at 0-0-0-0.
        /// </summary>
        private readonly struct EptKey
        {
            public static readonly EptKey Root = new(0, 0, 0, 0);

            public EptKey(int depth, int x, int y, int z)
            {
                Depth = depth;
                X = x;
                Y = y;
                Z = z;
            }

            public int Depth { get; }
            public int X { get; }
            public int Y { get; }
            public int Z { get; }

            /// <summary>
            /// Yields the eight cells one level down; each index doubles and adds 0 or 1, e.g.
            /// 1-1-0-1 yields 2-2-0-2 through 2-3-1-3.
            /// </summary>
            public IEnumerable<EptKey> Children()
            {
                var childDepth = Depth + 1;
                for (int x = 0; x < 2; x++)
                {
                    for (int y = 0; y < 2; y++)
                    {
                        for (int z = 0; z < 2; z++)
                        {
                            yield return new EptKey(childDepth, X * 2 + x, Y * 2 + y, Z * 2 + z);
                        }
                    }
                }
            }

            /// <summary>
            /// D-X-Y-Z text formatted with the invariant culture; it is the hierarchy dictionary
            /// key and the base of the hierarchy and data file names and URLs.
            /// </summary>
            public override string ToString()
            {
                return $"{Depth.ToString(CultureInfo.InvariantCulture)}-{X.ToString(CultureInfo.InvariantCulture)}-{Y.ToString(CultureInfo.InvariantCulture)}-{Z.ToString(CultureInfo.InvariantCulture)}";
            }
        }

        /// <summary>
        /// A selected node with its key, expected point count and data URL; CachePath and SizeBytes
        /// are filled in during download.
        /// </summary>
        private sealed class EptNode
        {
            public EptKey Key { get; init; }
            public int PointCount { get; init; }
            public string DataUrl { get; init; } = string.Empty;
            public string? CachePath { get; set; }
            /// <summary>
            /// Compressed size reported by the server's <c>Content-Length</c>
            /// header on the download response, when it is greater than zero.
            /// </summary>
            public long? SizeBytes { get; set; }
        }
    }
}
