/*
 * Runs a complete site-context import around one latitude/longitude and radius: it resolves data
 * providers for the location, starts terrain, land-cover, building, tree and point-cloud downloads
 * on the thread pool, then awaits them and bakes the results into the Rhino document in a fixed
 * order. The order is terrain (with textures and land cover), then the clipping boundary,
 * buildings, trees and finally point clouds; buildings and trees depend on the terrain height
 * provider and boundary produced earlier. Background downloads hand building data back through two
 * concurrent queues that are drained only after the download task is awaited. A single
 * ThrottledProgress carries phase and progress state across all stages. The static terrain
 * simplification tolerance is overridden for the import and restored in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Collections.Concurrent;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using syrarix.Core.GIS;
using syrarix.Core.GIS.Providers;
using syrarix.Core.GIS.LandCover;
using syrarix.Core.Geometry;
using syrarix.Core.Geolocation;
using syrarix.Data;
using syrarix.GIS;
using syrarix.UI;
namespace syrarix.Commands
{
    /// <summary>
    /// Rhino command to import Terrain and Climate Data by address.
    /// </summary>
    public partial class ImportSiteContextCommand : Command
    {
        /// <summary>
        /// Returns true when the import reaches the summary message. It returns false when the
        /// import is cancelled, when any stage throws, or when downloaded terrain yields no
        /// boundary. The two optional callbacks report progress to the caller and ask the caller to
        /// confirm point-cloud downloads.
        /// </summary>
        internal static async Task<bool> ExecuteImportAsync(
            RhinoDoc doc,
            double lat,
            double lon,
            double radiusMeters,
            syrarix.GIS.SiteContextFetcher.TextureMode textureMode,
            CoordinateTransformer transformer,
            double metersToDoc,
            Curve plotBoundary,
            string apiKey,
            SiteContextImportOptions options,
            Action<string> logger,
            CancellationToken token,
            Action<SiteContextImportProgress>? importProgress = null,
            Func<PointCloudDownloadInfo, CancellationToken, Task<bool>>? confirmPointCloudDownload = null)
        {
            // A null options object falls back to the defaults, so the many property reads below
            // never dereference null.
            options ??= SiteContextImportOptions.Default;

            // Every phase change and progress step in this method goes through this wrapper around
            // the optional caller callback.
            var progress = new ThrottledProgress(importProgress);

            // Push the configured terrain simplification tolerance to the
            // terrain pipeline for the duration of this import.
            float previousTerrainMaxError = TerrainSimplifySettings.MaxError;
            // The previous value was saved on the line above and is restored in the finally block
            // whether the import succeeds, is cancelled or throws. Only the clamped option value
            // is written here.
            TerrainSimplifySettings.MaxError = (float)options.ClampedTerrainSimplificationMaxErrorMeters;

            // Wrap the logger so trim/repair diagnostics from the geometry layer
            // (CropDegenerateTriangles, RepairDegenerateAndPinchedEdges) also
            // reach the GIS import console window, which captures only this
            // logger and not Rhino's command-line output.
            Action<string> combinedLogger = (msg) =>
            {
                // A null logger is tolerated because the call is conditional.
                logger?.Invoke(msg);
                // These two static loggers are set from inside the lambda, so they only point at
                // this import's logger once combinedLogger has been called at least once.
                syrarix.Core.GIS.GisOperations.MeshTrim.Logger = logger;
                syrarix.Core.GIS.GisOperations.MeshRepair.Logger = logger;
            };

            try
            {
                // Both terrain lists start empty, so the Count checks and the final summary work
                // even when no terrain is fetched.
                List<Mesh> terrainMeshes = new List<Mesh>();
                List<CoreMesh> terrainCoreMeshes = new List<CoreMesh>();
                bool hasTerrain = false;
                // Any non-blank path counts as local climate data; it is only used for logging in
                // this method.
                bool hasLocalClimate = !string.IsNullOrWhiteSpace(options.LocalClimateFilePath);
                // Each local flag needs a non-null list with at least one entry.
                bool hasLocalTerrain = options.LocalTerrainFilePaths != null && options.LocalTerrainFilePaths.Count > 0;
                bool hasLocalBuildings = options.LocalBuildingFilePaths != null && options.LocalBuildingFilePaths.Count > 0;
                bool hasLocalTrees = options.LocalTreeFilePaths != null && options.LocalTreeFilePaths.Count > 0;
                bool hasLocalPointClouds = options.PointCloudFilePaths != null && options.PointCloudFilePaths.Count > 0;
                // Local files switch a category on even when its online option is off. Point
                // clouds are not combined this way; options.PointClouds alone gates that stage.
                bool importTerrain = options.Terrain || hasLocalTerrain;
                bool importBuildings = options.Buildings || hasLocalBuildings;
                bool importTrees = options.Trees || hasLocalTrees;

                // The ISO country code drives provider resolution and the choice of cache folders
                // below. The lookup is marshalled through SiteImportUi.Invoke with the
                // cancellation token.
                string iso = SiteImportUi.Invoke(doc, () => GeoUtils.GetCountryCode(lat, lon), token);

                // Consult the provider registry for the coordinates and pick
                // the best terrain, building, tree and point-cloud providers.
                var gisRegistry = new GisProviderRegistry();
                // The registry must be filled from the catalog before any Resolve call, or every
                // candidate list would come back empty.
                DataSourceCatalog.RegisterAll(gisRegistry);
                // Candidates come back in registry order. Index 0 becomes the primary provider,
                // and the rest stay available for the terrain fallback loop after the download.
                var terrainCandidates = gisRegistry.ResolveAllTerrainProviders(lat, lon, iso);
                // No online terrain provider is chosen when local DEM files are given, because the
                // local files replace the download.
                ITerrainProvider? terrainProvider = options.Terrain && !hasLocalTerrain && terrainCandidates.Count > 0
                    ? terrainCandidates[0] : null;
                var buildingCandidates = gisRegistry.ResolveAllBuildingProviders(lat, lon, iso);
                // Unlike terrain, the online building provider is chosen even when local building
                // files exist. Local files are imported on top of it further down, and their count
                // is added to the total.
                IBuildingProvider? buildingProvider = options.Buildings && buildingCandidates.Count > 0
                    ? buildingCandidates[0] : null;
                // Every tree candidate is fetched, not just the first; the results are merged and
                // deduplicated later.
                var treeCandidates = gisRegistry.ResolveAllTreeProviders(lat, lon, iso);
                var pointCloudCandidates = gisRegistry.ResolveAllPointCloudProviders(lat, lon, iso);
                // Local point-cloud files suppress the download, just as local DEM files do for
                // terrain.
                IPointCloudProvider? pointCloudProvider = options.PointClouds && !hasLocalPointClouds && pointCloudCandidates.Count > 0
                    ? pointCloudCandidates[0] : null;

                // Only one terrain source is logged, because local DEM files take precedence over
                // any provider.
                if (hasLocalTerrain)
                    combinedLogger($"Local DEM files: {options.LocalTerrainFilePaths!.Count}");
                else if (terrainProvider != null)
                    combinedLogger($"Terrain provider: {terrainProvider.Coverage.DisplayName}");

                if (buildingProvider != null)
                    combinedLogger($"Building provider: {buildingProvider.Coverage.DisplayName}");

                // The tree providers are listed only when online trees are requested and at least
                // one was resolved.
                if (options.Trees && treeCandidates.Count > 0)
                    combinedLogger("Tree providers: " + string.Join(", ",
                        treeCandidates.Select(p => p.Coverage.DisplayName)));

                if (hasLocalBuildings)
                    combinedLogger($"Local building files: {options.LocalBuildingFilePaths!.Count}");
                if (hasLocalTrees)
                    combinedLogger($"Local tree point files: {options.LocalTreeFilePaths!.Count}");
                if (hasLocalPointClouds)
                    combinedLogger($"Local point-cloud files: {options.PointCloudFilePaths!.Count}");
                else if (pointCloudProvider != null)
                    combinedLogger($"Point-cloud provider: {pointCloudProvider.Coverage.DisplayName}");

                if (hasLocalClimate)
                    combinedLogger("Climate data: " + Path.GetFileName(options.LocalClimateFilePath));
                else if (!options.ClimateData)
                    combinedLogger("Skipping climate data.");

                if (!importTerrain)
                    combinedLogger("Skipping terrain.");
                if (!importBuildings)
                    combinedLogger("Skipping buildings.");
                if (!importTrees)
                    combinedLogger("Skipping trees.");
                // When point clouds are requested but there are neither local files nor a
                // provider, the user is told twice: once in the log and once in a toast on the UI
                // thread.
                if (!options.PointClouds)
                    combinedLogger("Skipping point clouds.");
                else if (!hasLocalPointClouds && pointCloudProvider == null)
                {
                    combinedLogger("Point-cloud downloads are not available for this location yet. No point cloud will be downloaded.");
                    SiteImportUi.Invoke(doc, () => ToastManager.Show("Point cloud not available\nPoint-cloud downloads are not available for this location yet. No point cloud will be downloaded.", null, 8000), token);
                }

                // The cache folder is chosen by a case-insensitive match on the country code: CH,
                // DK and DE each get their own folder, and any other code uses the Esri cache. For
                // example, "dk" selects TempDanishCache.
                string terrainCache = string.Equals(iso, "CH", StringComparison.OrdinalIgnoreCase)
                    ? Constants.TempSwissCache
                    : string.Equals(iso, "DK", StringComparison.OrdinalIgnoreCase)
                        ? Constants.TempDanishCache
                        : string.Equals(iso, "DE", StringComparison.OrdinalIgnoreCase)
                            ? Constants.TempGermanCache
                            : Constants.TempEsriCache;
                // This flag selects between the two building pipelines: footprint providers buffer
                // GeoJSON features, while the others stream ready meshes.
                bool isFootprintBuildings = options.Buildings && IsFootprintBuildingProvider(buildingProvider);
                string? buildingCache = null;
                // The cache folder is needed only for the streaming path. Here DK falls through to
                // the Esri cache, unlike the terrain choice above.
                if (!isFootprintBuildings)
                {
                    buildingCache = string.Equals(iso, "CH", StringComparison.OrdinalIgnoreCase)
                        ? Constants.TempSwissCache
                        : string.Equals(iso, "DE", StringComparison.OrdinalIgnoreCase)
                            ? Constants.TempGermanCache
                            : Constants.TempEsriCache;
                }

                // Initialise and Show Progress
                progress.SetPhase(importTerrain ? "Importing Terrain"
                    : importBuildings ? "Importing Buildings"
                    : importTrees ? "Importing Trees"
                    : options.PointClouds ? (hasLocalPointClouds ? "Processing Point Cloud" : "Downloading Point Cloud")
                    : "Preparing Context");

                // --- Parallel Data Fetching ---

                Action<string> pointCloudDownloadLogger = (message) => combinedLogger(message);
                // When no download is needed, an already-completed task holding an empty list
                // stands in, so the later await needs no null check.
                Task<List<PointCloudProviderFile>> pointCloudDownloadTask = options.PointClouds && !hasLocalPointClouds && pointCloudProvider != null
                    ? Task.Run(() => DownloadPointCloudFilesAsync(
                        pointCloudProvider!,
                        lat,
                        lon,
                        radiusMeters,
                        confirmPointCloudDownload,
                        pointCloudDownloadLogger,
                        token), token)
                    : Task.FromResult(new List<PointCloudProviderFile>());

                // Local DEM files win over the provider. If neither applies, a completed task with
                // an empty list is used. Passing the token to Task.Run cancels a task that has not
                // started yet, and that cancellation surfaces at the await.
                Task<List<CoreMesh>>? terrainDownloadTask = hasLocalTerrain
                    ? Task.Run(() => SiteContextAdapter.ImportLocalTerrainFiles(
                        options.LocalTerrainFilePaths!,
                        transformer,
                        metersToDoc,
                        combinedLogger,
                        token), token)
                    : options.Terrain && terrainProvider != null
                        ? Task.Run(() => terrainProvider!.FetchTerrainAsync(
                            lat, lon, radiusMeters, transformer, metersToDoc, terrainCache,
                            combinedLogger, OnTerrainTileComplete, token), token)
                        : Task.FromResult(new List<CoreMesh>());

                // Land cover is fetched only when it is requested and terrain is being imported. A
                // null task means skip, which the land-cover stage checks together with
                // hasTerrain.
                Task<List<LandCoverFeature>>? landCoverTask = options.LandCover && importTerrain
                    ? Task.Run(() => syrarix.GIS.SiteContextFetcher.FetchLandCoverAsync(
                        lat, lon, radiusMeters, transformer, metersToDoc,
                        combinedLogger, token), token)
                    : null;

                // Buffer parsed buildings without touching Rhino geometry.
                ConcurrentQueue<List<CoreMesh>> buildingCoreBatches = new ConcurrentQueue<List<CoreMesh>>();
                // Concurrent queues are needed because the download tasks enqueue batches from
                // pool threads while this method continues. Nothing is dequeued until the download
                // task has been awaited.
                ConcurrentQueue<List<GeoJsonFeature>> buildingGeoBatches = new ConcurrentQueue<List<GeoJsonFeature>>();

                // All three tile callbacks feed the same progress bar. While downloads overlap,
                // the bar shows whichever stage reported last.
                void OnTerrainTileComplete(int done, int total) => progress.SetProgress(done, total);
                void OnBuildingTileComplete(int done, int total) => progress.SetProgress(done, total);
                void OnTreeProviderComplete(int done, int total) => progress.SetProgress(done, total);
                void OnBuildingCoreBatch(List<CoreMesh> batch) => buildingCoreBatches.Enqueue(batch);
                void OnBuildingGeoBatch(List<GeoJsonFeature> batch) => buildingGeoBatches.Enqueue(batch);

                // A completed task by default, so awaiting it when buildings are off does nothing.
                Task buildingDownloadTask = Task.CompletedTask;
                // Index 0 is the primary provider already started below, so the fallback walk
                // begins at candidate 1.
                int nextBuildingCandidate = 1;
                // A copy of the primary provider is kept for the footprint path. After the
                // download, buildingProvider is set back to this copy when footprints are in use.
                IBuildingProvider? footprintProvider = buildingProvider;
                if (options.Buildings && !isFootprintBuildings)
                {
                    // Stream building batches from the provider into the
                    // buffer as each district / tile arrives.
                    buildingDownloadTask = Task.Run(() => buildingProvider!.StreamBuildingsAsync(
                        lat, lon, radiusMeters, transformer, metersToDoc, buildingCache!,
                        OnBuildingCoreBatch, combinedLogger, OnBuildingTileComplete, token), token);
                }
                else if (options.Buildings)
                {
                    // The footprint path reports parsed features through OnBuildingGeoBatch into
                    // the GeoJSON queue instead of the mesh queue.
                    buildingDownloadTask = Task.Run(() => FetchFootprintBuildingFeaturesAsync(
                        footprintProvider!,
                        lat,
                        lon,
                        radiusMeters,
                        combinedLogger,
                        token,
                        OnBuildingTileComplete,
                        OnBuildingGeoBatch), token);
                }

                // Tree tasks are split into two lists, because canopy-derived results are later
                // reconciled against mapped trees instead of being baked independently.
                var primaryTreeDownloadTasks = new List<(ITreeProvider Provider, Task<List<(TreeParameters Params, double X, double Y, double Z)>> Task)>();
                var canopyTreeDownloadTasks = new List<(ITreeProvider Provider, Task<List<(TreeParameters Params, double X, double Y, double Z)>> Task)>();
                if (options.Trees)
                {
                    foreach (var provider in treeCandidates)
                    {
                        // A per-iteration copy is captured by the lambda, and null entries in the
                        // candidate list are skipped.
                        var capturedProvider = provider;
                        if (capturedProvider == null) continue;
                        var task = Task.Run(
                            () => capturedProvider.FetchTreesAsync(
                                lat, lon, radiusMeters,
                                transformer, metersToDoc, Constants.TempOsmCache,
                                combinedLogger, token, OnTreeProviderComplete), token);
                        // Each provider's classification decides which of the two lists its task
                        // joins; both kinds start downloading at once.
                        if (IsCanopyDerivedTreeProvider(capturedProvider))
                            canopyTreeDownloadTasks.Add((capturedProvider, task));
                        else
                            primaryTreeDownloadTasks.Add((capturedProvider, task));
                    }
                }

                // Join produced data and prepare downloaded surface meshes for baking.
                terrainCoreMeshes = await terrainDownloadTask;
                // The fallback applies only to online terrain; an empty result from local DEM
                // files is not retried.
                if (options.Terrain && !hasLocalTerrain)
                {
                    // When the primary terrain provider returns no tiles, walk
                    // the resolved candidate list; the first non-empty result wins.
                    if ((terrainCoreMeshes == null || terrainCoreMeshes.Count == 0)
                        && terrainCandidates.Count > 1)
                    {
                        // Fallbacks run one at a time and are awaited inline, with a cancellation
                        // check before each attempt. Given three candidates, indices 1 and 2 are
                        // tried in order, and the loop stops at the first non-empty result.
                        for (int fi = 1; fi < terrainCandidates.Count; fi++)
                        {
                            token.ThrowIfCancellationRequested();
                            var fallback = terrainCandidates[fi];
                            combinedLogger($"Terrain fallback: trying {fallback.Coverage.DisplayName}…");
                            terrainCoreMeshes = await fallback.FetchTerrainAsync(
                                lat, lon, radiusMeters, transformer, metersToDoc, terrainCache,
                                combinedLogger, OnTerrainTileComplete, token);
                            if (terrainCoreMeshes != null && terrainCoreMeshes.Count > 0)
                            {
                                // Recording the winner keeps terrainProvider in step with the
                                // meshes actually used.
                                terrainProvider = fallback;
                                combinedLogger($"Terrain provider: {fallback.Coverage.DisplayName}");
                                break;
                            }
                        }
                    }
                }
                // hasTerrain depends on the converted Rhino meshes, not on the core meshes.
                terrainMeshes = SiteContextAdapter.CoreMeshesToRhino(terrainCoreMeshes);
                hasTerrain = terrainMeshes.Count > 0;

                // The terrain phase is closed even if nothing arrived, so the progress UI can move
                // on.
                if (importTerrain)
                {
                    // Terrain done.
                    progress.SetComplete();
                }

                if (importTerrain && hasTerrain)
                {
                    // --- Texture Acquisition ---
                    progress.SetPhase("Fetching Textures");
                    var texService = new TextureService();
                    string texCache = Constants.TempMapTilesCache;

                    // Only tiles within the paired prefix of both lists that carry "TerrainNwLon"
                    // metadata are counted. For example, with 4 core meshes, 3 Rhino meshes and
                    // the key on 2 of the first 3, textureCount is 2.
                    int textureCount = terrainCoreMeshes.Take(Math.Min(terrainCoreMeshes.Count, terrainMeshes.Count))
                        .Count(cm => cm.Metadata.TryGetValue("TerrainNwLon", out _));
                    int textureIndex = 0;

                    // The callback ignores its own arguments and reports the outer tile counter,
                    // so the bar advances per terrain tile, not per inner texture request.
                    void OnTextureComplete(int done, int total) => progress.SetProgress(textureIndex, textureCount);

                    // Core and Rhino meshes are paired by index, and the loop stops at the shorter
                    // list.
                    for (int index = 0; index < terrainCoreMeshes.Count && index < terrainMeshes.Count; index++)
                    {
                        var cm = terrainCoreMeshes[index];
                        var rm = terrainMeshes[index];
                        // Only the presence of the key matters here; tiles without it are not
                        // textured and do not advance textureIndex.
                        if (!cm.Metadata.TryGetValue("TerrainNwLon", out string? nwLonStr)) continue;

                        await ApplyCompositeTextureAsync(
                            cm, rm, texService, texCache, textureMode, apiKey, combinedLogger, token,
                            OnTextureComplete);
                        // The pre-increment makes the first finished tile report 1 of
                        // textureCount.
                        progress.SetProgress(++textureIndex, textureCount);
                    }

                    // With no texturable tiles, the loop never reports progress, so the phase has
                    // to be closed explicitly.
                    if (textureCount == 0)
                    {
                        // No textures fetched at all - still transition to done phase.
                        progress.SetComplete();
                    }
                }

                // --- Land Cover Actions ---
                List<TerrainPartitionResult>? landCoverResults = null;
                LandCoverPartition? landCoverPartition = null;
                CoreMesh? seededTerrain = null;
                // The cell size is 150 m converted to document units. For a millimetre document
                // (metersToDoc = 1000) it is 150000; it is passed to BakeLandCoverStack.
                double landCoverCellSize = 150.0 * metersToDoc;
                // If terrain came back empty, the land-cover task is never awaited and its result
                // is dropped.
                if (landCoverTask != null && hasTerrain)
                {
                    progress.SetPhase("Importing Land Cover");
                    try
                    {
                        var landCoverFeatures = await landCoverTask;
                        var compileOptions = LandCoverPipeline.OptionsForModelUnits(metersToDoc);
                        // Modifier mode builds a layered partition that is later evaluated on the
                        // baked terrain. The other mode partitions the terrain directly.
                        if (options.LandCoverAsModifiers)
                        {
                            landCoverPartition = await Task.Run(
                                () => LandCoverPipeline.BuildPartition(landCoverFeatures, compileOptions), token);
                            // A partition with no layers is treated as no land cover, so the
                            // modifier stack below is skipped.
                            if (landCoverPartition.Layers.Count == 0) landCoverPartition = null;
                        }
                        else
                        {
                            landCoverResults = await Task.Run(
                                () => LandCoverPipeline.PartitionTerrain(landCoverFeatures, compileOptions), token);
                            // A result list in which every entry is null is treated the same way
                            // as no result.
                            if (landCoverResults.TrueForAll(r => r == null)) landCoverResults = null;
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // Any failure other than cancellation downgrades the import to plain
                        // terrain instead of aborting it.
                        combinedLogger($"Land cover failed, baking plain terrain instead: {ex.Message}");
                        landCoverResults = null;
                    }
                    progress.SetComplete();
                }

                // Terrain bake: one cancellable document action.
                if (importTerrain)
                {
                    // The bake runs whenever terrain was requested, even with no meshes, so the
                    // warning below is logged after it.
                    progress.SetPhase("Adding Terrain to Drawing");
                    combinedLogger("Adding terrain to drawing, please wait...");
                    AtomicTerrainBake? atomicBake = null;
                    // The bake object must be created and used inside SiteImportUi.Invoke. It is
                    // kept in an outer variable because the land-cover stack later bakes through
                    // the same instance. BakeTerrain returns the seeded core mesh that serves as
                    // the base of the land-cover stack.
                    SiteImportUi.Invoke(doc, () =>
                    {
                        atomicBake = new AtomicTerrainBake(doc, progress, combinedLogger);
                        seededTerrain = atomicBake.BakeTerrain(salvageMeshesAfter: terrainMeshes);
                    }, token);

                    if (!hasTerrain)
                    {
                        combinedLogger(hasLocalTerrain
                            ? "Warning: No terrain imported from local DEM files."
                            : "Warning: No terrain fetched.");
                    }

                    // Only modifier mode reaches this block; landCoverPartition is null otherwise.
                    if (landCoverPartition != null && hasTerrain)
                    {
                        if (seededTerrain != null)
                        {
                            progress.SetPhase("Importing Land Cover");
                            combinedLogger("Land cover: evaluating the terrain modifier stack...");
                            CoreMesh? stackMesh = null;
                            var evaluation = Stopwatch.StartNew();
                            try
                            {
                                // Stack evaluation runs on the thread pool. If it fails with
                                // anything other than cancellation, stackMesh stays null and is
                                // still handed to BakeLandCoverStack.
                                stackMesh = await Task.Run(
                                    () => ApplyLandCoverPartitionToMesh(
                                        seededTerrain, landCoverPartition!, lat, lon, transformer, metersToDoc,
                                        combinedLogger, token), token);
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception ex)
                            {
                                combinedLogger($"Land cover: stack evaluation failed: {ex.Message}");
                            }
                            // The elapsed time is logged whether the evaluation succeeded or
                            // failed.
                            combinedLogger($"Land cover: stack evaluated in {evaluation.Elapsed.TotalSeconds:F1} s.");
                            // atomicBake was assigned inside the earlier Invoke call, which is why
                            // it is dereferenced with the null-forgiving operator.
                            SiteImportUi.Invoke(doc, () => atomicBake!.BakeLandCoverStack(
                                stackMesh, seededTerrain, landCoverCellSize), token);
                            progress.SetComplete();
                        }
                        else
                        {
                            combinedLogger("Land cover: the terrain stack could not be seeded; plain terrain was baked.");
                        }
                    }
                }

                // Cancellation is checked once more before the boundary, building, tree and
                // point-cloud stages start changing the document.
                token.ThrowIfCancellationRequested();

                // Buildings and trees are placed at terrain heights through this function.
                Func<Point3d, double>? heightProvider = CreateHeightProvider(hasTerrain, terrainMeshes, metersToDoc);

                List<Curve>? clippingBoundariesDoc = null;
                List<Curve>? clippingBoundariesMeters = null;
                List<float[]>? coreClippingBoundariesDoc = null;
                if (hasTerrain)
                {
                    progress.SetPhase("Calculating Boundary");
                    // The document-unit boundary of the baked terrain is used later to clip
                    // buildings.
                    clippingBoundariesDoc = GetUnifiedTerrainBoundary(terrainMeshes, terrainCoreMeshes, metersToDoc, false);
                    if (clippingBoundariesDoc == null || clippingBoundariesDoc.Count == 0)
                    {
                        // Terrain that yields no boundary aborts the rest of the import. Terrain
                        // already baked stays in the document, and the method returns false.
                        progress.Hide("Error: Terrain has no boundary. Aborting.");
                        return false;
                    }
                    // With several boundary loops, only the longest is kept. For example, loops of
                    // length 1200 and 300 leave just the 1200 loop.
                    if (clippingBoundariesDoc.Count > 1)
                    {
                        combinedLogger($"Warning: Terrain has {clippingBoundariesDoc.Count} boundaries, using largest.");
                        clippingBoundariesDoc.Sort((a, b) => b.GetLength().CompareTo(a.GetLength()));
                        clippingBoundariesDoc = new List<Curve> { clippingBoundariesDoc[0] };
                    }

                    // A metre-space copy is made by scaling with 1/metersToDoc, which is 0.001 for
                    // a millimetre document. It stays null when metersToDoc is not positive. The
                    // footprint bake path uses this copy.
                    clippingBoundariesMeters = metersToDoc > 0 ? DuplicateAndScaleBoundaries(clippingBoundariesDoc, 1.0 / metersToDoc) : null;
                    // The float-array form of the boundary, built with the model tolerance, is
                    // what the registry bake path consumes.
                    coreClippingBoundariesDoc = CreateCoreClipBoundaries(clippingBoundariesDoc, doc.ModelAbsoluteTolerance);
                    progress.SetComplete();
                }

                int buildingCount = 0;

                if (options.Buildings)
                {
                    progress.SetPhase("Importing Buildings");

                    try
                    {
                        // Download errors are only logged. Whatever batches were buffered before
                        // the failure are still baked below.
                        await buildingDownloadTask;
                    }
                    catch (OperationCanceledException)
                    {
                        // Keep propagating so a half-streamed batch is not
                        // baked into the document.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        combinedLogger($"Building download failed: {ex.Message}");
                    }

                    if (isFootprintBuildings && footprintProvider != null)
                    {
                        // The footprint path restores the saved primary so it is used when logging
                        // and choosing providers below.
                        buildingProvider = footprintProvider;
                    }

                    // Fallback runs only when neither queue received anything and untried
                    // candidates remain past the primary.
                    if (buildingCoreBatches.IsEmpty
                        && buildingGeoBatches.IsEmpty
                        && buildingCandidates.Count > nextBuildingCandidate)
                    {
                        // Walk the remaining registry-ordered candidates; the
                        // first candidate that yields buildings wins.
                        for (int fi = nextBuildingCandidate; fi < buildingCandidates.Count; fi++)
                        {
                            var fallback = buildingCandidates[fi];
                            // buildingProvider changes only on success, after which the loop
                            // breaks, so this message always names the provider that was active
                            // when the loop started.
                            combinedLogger(
                                $"No buildings from {buildingProvider!.Coverage.DisplayName}, " +
                                $"falling back to {fallback.Coverage.DisplayName}...");
                            try
                            {
                                // A footprint fallback that finds nothing moves on to the next
                                // candidate. One that succeeds switches the bake to the footprint
                                // path by setting isFootprintBuildings.
                                if (IsFootprintBuildingProvider(fallback))
                                {
                                    await FetchFootprintBuildingFeaturesAsync(
                                        fallback, lat, lon, radiusMeters, combinedLogger, token,
                                        OnBuildingTileComplete, OnBuildingGeoBatch);
                                    if (buildingGeoBatches.IsEmpty) continue;
                                    isFootprintBuildings = true;
                                    buildingProvider = fallback;
                                    break;
                                }
                                // Streaming fallbacks always use the Esri cache, whatever the
                                // country.
                                await fallback.StreamBuildingsAsync(
                                    lat, lon, radiusMeters, transformer, metersToDoc,
                                    Constants.TempEsriCache,
                                    OnBuildingCoreBatch, combinedLogger, OnBuildingTileComplete, token);
                                if (!buildingCoreBatches.IsEmpty)
                                {
                                    buildingProvider = fallback;
                                    break;
                                }
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception ex)
                            {
                                combinedLogger(
                                    $"Fallback '{fallback.Coverage.DisplayName}' failed: {ex.Message}");
                            }
                        }
                    }

                    // Bake path: registry providers buffered meshes, footprint
                    // providers buffered GeoJSON features.
                    if (!isFootprintBuildings)
                    {
                        // The height function wraps heightProvider as an (x, y) lookup at z = 0,
                        // and is null when there is no terrain. Both boundary forms and the plot
                        // boundary are passed so buildings can be clipped.
                        buildingCount = ProcessBufferedRegistryBuildings(
                            doc, buildingCoreBatches, buildingProvider,
                            clippingBoundariesDoc, coreClippingBoundariesDoc, plotBoundary,
                            progress, combinedLogger, metersToDoc, token, radiusMeters,
                            hasTerrain ? (lx, ly) => heightProvider!(new Point3d(lx, ly, 0)) : null);
                    }
                    else
                    {
                        // The footprint path receives the metre-space boundaries computed above,
                        // which are null when there is no terrain.
                        buildingCount = ProcessBufferedOsmBuildings(
                            doc, buildingGeoBatches, transformer, metersToDoc,
                            heightProvider, clippingBoundariesMeters, plotBoundary,
                            progress, combinedLogger, token);
                    }
                }

                if (options.Buildings && buildingProvider != null)
                {
                    // The provider that ends up active is logged even when it produced zero
                    // buildings.
                    combinedLogger("Buildings imported from provider: " + buildingProvider.Coverage.ProviderId);
                }

                if (hasLocalBuildings)
                {
                    progress.SetPhase("Importing Buildings");
                    // Local building files are imported whether or not online buildings ran, and
                    // their count is added to the same total.
                    buildingCount += ImportLocalBuildingFiles(doc, options.LocalBuildingFilePaths!, progress, combinedLogger, token);
                }

                // Tree import runs after buildings so trees can be checked
                // against the baked building footprints.
                int treeCount = 0;
                if (options.Trees)
                {
                    progress.SetPhase("Importing Trees");
                    // Mapped trees are awaited and merged first, because their presence decides
                    // how the canopy results are used.
                    var primaryTreeProviderResults = await AwaitTreeProviderResultsAsync(
                        primaryTreeDownloadTasks, combinedLogger);
                    List<(TreeParameters Params, double X, double Y, double Z)>? primaryTreeData =
                        MergeAndDeduplicateTrees(primaryTreeProviderResults, metersToDoc, combinedLogger);
                    bool hasMappedTrees = primaryTreeData != null && primaryTreeData.Count > 0;
                    // The footprint index is read from the already-baked document, which is why
                    // trees come after buildings. It is built only when there are trees to test;
                    // otherwise the empty index is used.
                    BuildingFootprintIndex? buildingFootprints = hasMappedTrees || canopyTreeDownloadTasks.Count > 0
                        ? BuildBuildingFootprintIndex(doc, combinedLogger, token)
                        : BuildingFootprintIndex.Empty;
                    if (canopyTreeDownloadTasks.Count > 0)
                    {
                        combinedLogger(hasMappedTrees
                            ? "Measuring mapped trees against the global canopy height map..."
                            : "No mapped trees available; using the global canopy height map...");
                        var canopyTreeProviderResults = await AwaitTreeProviderResultsAsync(canopyTreeDownloadTasks, combinedLogger);
                        var canopyTreeData = MergeAndDeduplicateTrees(canopyTreeProviderResults, metersToDoc, combinedLogger);

                        if (hasMappedTrees)
                        {
                            // Canopy trees are reconciled against the mapped trees, and the mapped
                            // trees are then baked before the canopy remainder.
                            canopyTreeData = ReconcileCanopyWithMappedTrees(
                                primaryTreeData!,
                                canopyTreeData,
                                MappedTreeDimensionsAreInferred(primaryTreeProviderResults),
                                metersToDoc,
                                combinedLogger);
                            treeCount += ProcessAndBakeTrees(
                                doc, primaryTreeData, metersToDoc, heightProvider,
                                plotBoundary, progress,
                                GetTreeSeason(options), buildingFootprints, combinedLogger, token);
                        }

                        // When reconciliation or merging leaves no canopy trees, the phase is
                        // closed here, because no canopy bake call will do it.
                        if (canopyTreeData != null && canopyTreeData.Count > 0)
                        {
                            treeCount += ProcessAndBakeTrees(
                                doc, canopyTreeData, metersToDoc, heightProvider,
                                plotBoundary, progress,
                                GetTreeSeason(options), buildingFootprints, combinedLogger, token);
                        }
                        else
                        {
                            progress.SetComplete();
                        }
                    }
                    else if (hasMappedTrees)
                    {
                        // Without canopy providers, mapped trees are baked on their own, using the
                        // same footprint index.
                        treeCount += ProcessAndBakeTrees(
                            doc, primaryTreeData!, metersToDoc, heightProvider,
                            plotBoundary, progress,
                            GetTreeSeason(options), buildingFootprints, combinedLogger, token);
                    }
                    else
                    {
                        // Trees were requested but no provider produced any, so the phase is
                        // closed directly.
                        progress.SetComplete();
                    }
                }

                if (hasLocalTrees)
                {
                    progress.SetPhase("Importing Trees");
                    // Survey plans are keyed by file path, ignoring case. Plans with blank paths
                    // are dropped, and duplicates keep the first plan, so "A.csv" and "a.csv" map
                    // to a single entry.
                    var surveyPlansByPath = (options.TreeSurveyPlans ?? new List<TreeSurveyImportPlan>())
                        .Where(plan => !string.IsNullOrWhiteSpace(plan?.FilePath))
                        .GroupBy(plan => plan.FilePath, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
                    var fallbackTreePointFiles = new List<string>();
                    var surveyRecords = new List<TreeSurveyRecord>();
                    foreach (var path in options.LocalTreeFilePaths!)
                    {
                        // Files with a survey plan are read as surveys, and all other files are
                        // treated as plain tree point files.
                        if (surveyPlansByPath.TryGetValue(path, out var plan))
                        {
                            try
                            {
                                surveyRecords.AddRange(TreeSurveyReader.ReadTrees(
                                    plan, transformer, metersToDoc, combinedLogger, token));
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception ex)
                            {
                                // A failing survey file is logged and skipped, so the remaining
                                // files are still imported.
                                combinedLogger($"Tree survey '{Path.GetFileName(path)}' failed: {ex.Message}");
                            }
                        }
                        else
                        {
                            fallbackTreePointFiles.Add(path);
                        }
                    }

                    if (surveyRecords.Count > 0)
                    {
                        treeCount += ProcessAndBakeSurveyTrees(
                            doc,
                            surveyRecords,
                            metersToDoc,
                            heightProvider,
                            plotBoundary,
                            progress,
                            GetTreeSeason(options),
                            token);
                    }

                    if (fallbackTreePointFiles.Count > 0)
                    {
                        var localTreeData = ReadLocalTreePointFiles(
                            fallbackTreePointFiles, transformer, metersToDoc, combinedLogger, token);
                        // Local tree points are baked without a building footprint index, unlike
                        // the online trees.
                        treeCount += ProcessAndBakeTrees(
                            doc, localTreeData, metersToDoc, heightProvider,
                            plotBoundary, progress,
                            GetTreeSeason(options), buildingFootprints: null,
                            logger: combinedLogger, token: token);
                    }

                    // When there was nothing to bake, the phase is closed here. That includes the
                    // case where every survey file failed and no plain point files were given.
                    if (surveyRecords.Count == 0 && fallbackTreePointFiles.Count == 0)
                    {
                        progress.SetComplete();
                    }
                }

                // Point clouds are processed last.
                int pointCloudCount = 0;
                if (options.PointClouds)
                {
                    if (hasLocalPointClouds)
                    {
                        progress.SetPhase("Processing Point Cloud");
                        // The EPSG code is passed only when geolocated output is requested;
                        // otherwise null is passed.
                        pointCloudCount = ProcessAndBakePointClouds(
                            doc,
                            options.PointCloudFilePaths!,
                            transformer,
                            metersToDoc,
                            options.GeolocateImportedGeometry ? options.OutputProjectionEpsgCode : null,
                            progress, combinedLogger, token);
                    }
                    else if (pointCloudProvider != null)
                    {
                        progress.SetPhase("Downloading Point Cloud");
                        List<PointCloudProviderFile>? providerFiles = null;
                        // A failed download is logged and providerFiles stays null, but the
                        // processing call below still runs with it.
                        try { providerFiles = await pointCloudDownloadTask; }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex) { combinedLogger("Point-cloud download failed: " + ex.Message); }
                        progress.SetPhase("Processing Point Cloud");
                        pointCloudCount = ProcessAndBakePointCloudFiles(
                            doc,
                            providerFiles!,
                            transformer,
                            metersToDoc,
                            options.GeolocateImportedGeometry ? options.OutputProjectionEpsgCode : null,
                            progress, combinedLogger, token, 0.0, 1.0);
                    }
                    else
                    {
                        progress.SetComplete();
                    }
                }

                // The summary counts terrain tiles from the converted mesh list and the running
                // totals from each stage.
                progress.Hide($"Import Complete. {terrainMeshes.Count} terrain, {buildingCount} buildings, {treeCount} trees, {pointCloudCount} point clouds.");
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation at any stage ends here. Anything already baked stays in the
                // document, and the method returns false.
                progress.Hide("Import Aborted.");
                return false;
            }
            catch (Exception ex)
            {
                // Any other exception is shown in the progress UI instead of being rethrown, and
                // the method returns false.
                progress.Hide("Error: " + ex.Message);
                return false;
            }
            finally
            {
                // The process-wide tolerance is restored on every exit path, including the early
                // return after a missing boundary.
                TerrainSimplifySettings.MaxError = previousTerrainMaxError;
            }
        }
    }
}
