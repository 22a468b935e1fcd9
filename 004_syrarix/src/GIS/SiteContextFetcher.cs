using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using syrarix.Core.GIS;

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
            int osmFeatureCount = 0;

            try
            {
                var osmService = new OsmService();
                await osmService.StreamBuildingsAsync(
                    lat, lon, radiusMeters,
                    cachePath,
                    (tileFeatures) =>
                    {
                        if (tileFeatures == null || !tileFeatures.Any()) return;

                        // Interlocked is used here because tile callbacks may run concurrently.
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
                logger?.Invoke($"OSM Overpass failed: {ex.Message}");
            }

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
                        // A plain increment, unlike the OSM counter, so this assumes batches are
                        // delivered one at a time.
                        overtureAdded += batch.Count;
                        onBatchReceived?.Invoke(batch);
                    },
                    tileProgress);
                if (added && overtureAdded > 0)
                    logger?.Invoke($"Overture: added {overtureAdded} buildings (OSM had none)");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                logger?.Invoke($"Overture fallback failed: {ex.Message}");
            }
        }
    }
}
