/*
 * Imports site context around a geographic anchor into the Rhino document: terrain from local
 * elevation files or downloaded point clouds, plus buildings, land cover, trees and climate data.
 * RunCommand is the interactive entry. It takes a static one-slot gate, gathers options, works out
 * the anchor and transformers, then starts ExecuteImportAsync in a background task that releases
 * the gate when it ends. ImportAsync does the same preparation inside a UI-thread callback and
 * awaits the import directly. ExecuteImportAsync fetches data on worker tasks, collects building
 * batches in concurrent queues, and bakes terrain and land cover in one UI-thread callback.
 * BakeBuildingMeshes repairs, filters and scales building meshes before baking them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.UI;
using syrarix.Core.Geolocation;
using syrarix.Data.Interfaces;
using syrarix.Utils;
using syrarix.SceneGeneration;
using syrarix.Data;
using syrarix.Exporters;
using syrarix.Core.Geometry;
using syrarix.Core.GIS;
using syrarix.Core.GIS.Providers;
using syrarix.Core.GIS.LandCover;
using syrarix.GIS;
using Rhino.Geometry.Intersect;

namespace syrarix.Commands
{
    public partial class ImportSiteContextCommand : Command
    {
        /// <summary>
        /// One-slot gate shared by every RunCommand call, so only one interactive import runs at a
        /// time. Each path out of RunCommand must release it exactly once: either directly on an
        /// early return or failure, or in the background task's finally block once a started import
        /// ends.
        /// </summary>
        private static readonly SemaphoreSlim ImportGate = new(1, 1);

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Wait(0) does not block. If another import holds the gate, this call fails at once
            // instead of queuing behind it.
            if (!ImportGate.Wait(0))
            {
                RhinoApp.WriteLine("An Import is already in progress. Please wait for it to finish or choose Cancel.");
                return Result.Failure;
            }

            try
            {
                // Without a stored import coordinate, the only step offered is editing the site
                // boundary. The gate is released, and the command ends as Cancel when the dialog
                // returns null and as Failure otherwise.
                var settings = SyrarixData.GlobalSettings;
                if (!HasImportCoordinate(settings.MapSettings, out var importLat, out var importLon))
                {
                    var selectedOptions = SiteContextImportDialog.EditSiteBoundaryOnly(doc);
                    ImportGate.Release();
                    return selectedOptions is null ? Result.Cancel : Result.Failure;
                }
                // The listed choice is mapped to a texture mode further down. Any other value,
                // including null from a dismissed list, keeps the Realistic default.
                var texColorChoice = Dialogs.ShowListBox("Site Context", "Select Basemap Source", new string[] {
                    "Realistic Textures", "Schematic Vectors", "AI Generated Style", "None"
                }) as string;

                SiteContextImportOptions? importOptions;

                // Scripted runs reuse the options saved in the map settings instead of showing the
                // dialog. A null result either way cancels the command and frees the gate.
                if (mode == RunMode.Interactive)
                {
                    importOptions = SiteContextImportDialog.EditSiteBoundaryOnly(doc);
                }
                else
                {
                    importOptions = SiteContextImportDialog.LoadSavedOptions(settings.MapSettings);
                }

                if (importOptions is null)
                {
                    ImportGate.Release();
                    return Result.Cancel;
                }

                // With no stored boundary, the user is asked to pick a plot outline, and its
                // object id is remembered for later runs. If nothing is picked, the id stays empty
                // and the import anchors on the project location.
                if (SyrarixData.SiteBoundaryId == Guid.Empty)
                {
                    Curve? selectedPlotBoundary = ElageoInputBootstrapper.SelectPlotBoundary(doc, settings.MapSettings);
                    if (selectedPlotBoundary is not null)
                        SyrarixData.SiteBoundaryId = selectedPlotBoundary.ObjectId;
                }
                ElageoInputBootstrapper.EnsureCommonInputContainers(doc);

                double radiusMeters = importOptions.RadiusMeters;

                SiteContextFetcher.TextureMode texMode = SiteContextFetcher.TextureMode.Realistic;

                if (texColorChoice == "Schematic Vectors")
                {
                    texMode = SiteContextFetcher.TextureMode.Schematic;
                }
                else if (texColorChoice == "AI Generated Style")
                {
                    // The stylized mode needs the key from the map settings. A blank or whitespace
                    // key falls back to Schematic instead of failing the command.
                    if (string.IsNullOrWhiteSpace(settings.MapSettings.ApiKey))
                    {
                        RhinoApp.WriteLine("Missing CLAUDE_API_KEY environment variable. Switching to Schematic Vectors.");
                        texMode = SiteContextFetcher.TextureMode.Schematic;
                    }
                    else
                    {
                        texMode = SiteContextFetcher.TextureMode.Stylized;
                    }
                }
                else if (texColorChoice == "None")
                {
                    texMode = SiteContextFetcher.TextureMode.None;
                }

                var transformer = InitializeTransformer(settings, importLat, importLon);

                // These two factors are reciprocal. For a model in millimeters, metersToDoc is
                // 1000 and docToMeters is 0.001.
                double metersToDoc = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
                double docToMeters = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);

                Curve? importPlotBoundary = null;
                // FindId returns null for an id whose object is gone, and a non-curve object gives
                // null from the cast. Either way the import proceeds as though no boundary were
                // set.
                if (SyrarixData.SiteBoundaryId != Guid.Empty)
                {
                    var boundaryObj = doc.Objects.FindId(SyrarixData.SiteBoundaryId);
                    importPlotBoundary = boundaryObj?.Geometry as Curve;
                }

                SetProjectOrigin(transformer, importLat, importLon);

                // The anchor is the center of the boundary's bounding box, or the model origin
                // when there is no usable boundary. The point is converted to meters before
                // ModelToWorld. Example: a mm-model center of (5000, 2000, 0) becomes (5, 2, 0) m.
                var anchorPt = Point3d.Origin;
                if (importPlotBoundary != null)
                {
                    var bbox = importPlotBoundary.GetBoundingBox(true);
                    if (bbox.IsValid) anchorPt = bbox.Center;
                }

                var anchorModel = new syrarix.Core.Geometry.Vector3d(anchorPt.X * docToMeters, anchorPt.Y * docToMeters, anchorPt.Z * docToMeters);
                var anchorWorld = transformer.ModelToWorld(anchorModel);
                // The world result puts longitude in X and latitude in Y. These replace the
                // project coordinate as the centre of every fetch that follows.
                importLon = anchorWorld.X;
                importLat = anchorWorld.Y;

                RhinoApp.WriteLine($"Import anchor: Lat {importLat:F6}, Lon {importLon:F6}, " +
                                   $"radius {radiusMeters:F0}m{(importPlotBoundary != null ? " (site outline center)" : " (project location)")}");

                // This step and UpdateViewportMapProjection may change the options and view
                // projection before the boundary is prepared. So the import transformer is built
                // between them, using the just-adjusted options.
                ApplyAutomaticLocalTerrainProjection(importOptions, text => RhinoApp.WriteLine(text));

                var importTransformer = InitializeImportTransformer(
                    importOptions,
                    transformer,
                    text => RhinoApp.WriteLine(text));
                UpdateViewportMapProjection(importOptions);
                // The boundary is converted with both the project transformer and the import
                // transformer. It stays null when no plot curve was found.
                var importBoundary = PreparePlotBoundaryForImport(
                    importPlotBoundary,
                    transformer,
                    importTransformer,
                    docToMeters,
                    metersToDoc,
                    doc.ModelAbsoluteTolerance);

                // The token source is created here but stopped and disposed only in the background
                // task's finally block, because the task keeps using its token after RunCommand
                // returns.
                var cts = JobCancellationManager.Start();

                // Layers are created before the background work starts, so later bake calls can
                // find them.
                SiteContextBaker.InitializeLayers(doc, SiteContextBaker.BakerMode.Composite);

                // Fire-and-forget: RunCommand returns Success as soon as the task is queued.
                // Errors from the import are only written to the command line, marshalled onto the
                // UI thread.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // No logger or progress callback is passed here. Messages go only through
                        // the ThrottledProgress inside ExecuteImportAsync. The location is saved
                        // and the diagram preview switched on only when the import returns true.
                        if (await ExecuteImportAsync(doc, importLat, importLon, radiusMeters, texMode, importTransformer, metersToDoc, importBoundary, settings.MapSettings.ApiKey, importOptions, null, cts.Token, null, (info, ct) => ConfirmPointCloudDownloadAsync(doc, info, ct)))
                        {
                            await SiteImportUi.InvokeAsync(doc, () =>
                            {
                                ReportProjectLocation.SaveImport(doc, importLat, importLon);
                                ActivateDiagramPreviewAfterImport(doc);
                            }, cts.Token);
                        }
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.InvokeOnUiThread(() => RhinoApp.WriteLine($"Async Import Error: {ex}"));
                    }
                    finally
                    {
                        JobCancellationManager.Stop(cts);
                        cts.Dispose();
                        // This is the gate release for the success path. The catch below covers
                        // failures that happen before the task is queued.
                        ImportGate.Release();
                    }
                });

                return Result.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"ImportSiteContext failed to start: {ex}");
                ImportGate.Release();
                return Result.Failure;
            }
        }

        /// <summary>
        /// Caller-driven entry point. Unlike RunCommand it does not take ImportGate, and it awaits
        /// the whole import before returning. Like RunCommand, it prepares the plot boundary through
        /// PreparePlotBoundaryForImport.
        /// </summary>
        public static async Task<bool> ImportAsync(RhinoDoc doc, double lat, double lon, double radiusMeters,
            SiteContextFetcher.TextureMode textureMode, SiteContextImportOptions options,
            Action<string>? logger = null, Action<SiteContextImportProgress>? importProgress = null)
        {
            // Unlike RunCommand, this path owns its token source for the whole awaited import and
            // frees it in the finally block, even on cancellation or error.
            var cts = JobCancellationManager.Start();
            try
            {
                CancellationToken ct = cts.Token;

                // All preparation, including the transformer and layer set-up, runs on the
                // UI thread. The values it computes are returned together as one tuple.
                (double importLat, double importLon, CoordinateTransformer localImportTransformer, double localMetersToDoc, Curve? localPreparedBoundary, string ApiKey) Prepare()
                {
                    // This repeats RunCommand's anchor and transformer preparation, starting from
                    // the given lat and lon instead of the stored import coordinate. Log text uses
                    // the invariant culture so decimals always print with a dot.
                    var localSettings = SyrarixData.GlobalSettings;
                    var localTransformer = InitializeTransformer(localSettings, lat, lon);
                    double localMetersToDoc = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
                    double localDocToMeters = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);

                    Curve? localPlotBoundary = null;
                    if (SyrarixData.SiteBoundaryId != Guid.Empty)
                    {
                        var boundaryObj = doc.Objects.FindId(SyrarixData.SiteBoundaryId);
                        localPlotBoundary = boundaryObj?.Geometry as Curve;
                    }

                    SetProjectOrigin(localTransformer, lat, lon);

                    var anchorPt = Point3d.Origin;
                    if (localPlotBoundary != null)
                    {
                        var bbox = localPlotBoundary.GetBoundingBox(true);
                        if (bbox.IsValid) anchorPt = bbox.Center;
                    }

                    var anchorModel = new syrarix.Core.Geometry.Vector3d(anchorPt.X * localDocToMeters, anchorPt.Y * localDocToMeters, anchorPt.Z * localDocToMeters);
                    var anchorWorld = localTransformer.ModelToWorld(anchorModel);
                    double importLon = anchorWorld.X;
                    double importLat = anchorWorld.Y;

                    logger?.Invoke(string.Format(CultureInfo.InvariantCulture,
                        "Import anchor: Lat {0:F6}, Lon {1:F6}, radius {2:F0}m{3}",
                        importLat, importLon, radiusMeters,
                        localPlotBoundary != null ? " (site outline center)" : " (project location)"));

                    ApplyAutomaticLocalTerrainProjection(options, logger);

                    var localImportTransformer = InitializeImportTransformer(
                        options,
                        localTransformer,
                        logger);
                    UpdateViewportMapProjection(options);

                    var localPreparedBoundary = PreparePlotBoundaryForImport(
                        localPlotBoundary,
                        localTransformer,
                        localImportTransformer,
                        localDocToMeters,
                        localMetersToDoc,
                        doc.ModelAbsoluteTolerance);

                    SiteContextBaker.InitializeLayers(doc, SiteContextBaker.BakerMode.Composite);

                    return (importLat, importLon, localImportTransformer, localMetersToDoc, localPreparedBoundary, localSettings.MapSettings.ApiKey);
                }

                // Starts as a default tuple, and the UI-thread callback overwrites it. The fields
                // are read only after InvokeAsync has been awaited.
                var prepared = default((double importLat, double importLon, CoordinateTransformer localImportTransformer, double localMetersToDoc, Curve? localPreparedBoundary, string ApiKey));
                await SiteImportUi.InvokeAsync(doc, () => { prepared = Prepare(); }, ct);

                // Task.Run unwraps the Task<bool> from ExecuteImportAsync. Its result is false
                // only if the import returns false; failures surface as exceptions to the caller.
                bool imported = await Task.Run(() => ExecuteImportAsync(
                    doc,
                    prepared.importLat,
                    prepared.importLon,
                    radiusMeters,
                    textureMode,
                    prepared.localImportTransformer,
                    prepared.localMetersToDoc,
                    prepared.localPreparedBoundary,
                    prepared.ApiKey,
                    options,
                    logger,
                    ct,
                    importProgress,
                    (info, cancellation) => ConfirmPointCloudDownloadAsync(doc, info, cancellation)), ct);

                if (imported)
                {
                    await SiteImportUi.InvokeAsync(doc, () =>
                    {
                        ReportProjectLocation.SaveImport(doc, prepared.importLat, prepared.importLon);
                        ActivateDiagramPreviewAfterImport(doc);
                    }, ct);
                }

                return imported;
            }
            finally
            {
                JobCancellationManager.Stop(cts);
                cts.Dispose();
            }
        }

        private static async Task<bool> ExecuteImportAsync(RhinoDoc doc, double lat, double lon, double radiusMeters,
            SiteContextFetcher.TextureMode textureMode, CoordinateTransformer transformer, double metersToDoc,
            Curve? plotBoundary, string apiKey, SiteContextImportOptions options,
            Action<string>? logger, CancellationToken token, Action<SiteContextImportProgress>? importProgress = null,
            Func<PointCloudDownloadInfo, CancellationToken, Task<bool>>? confirmPointCloudDownload = null)
        {
            // Wraps the optional progress callback, which may be null when called from RunCommand.
            // All phase, detail and log updates below go through this one instance.
            var progress = new ThrottledProgress(importProgress);

            // Sends each message both to the progress log and to the caller's logger, if any.
            Action<string> combinedLogger = message =>
            {
                progress.Log(message);
                logger?.Invoke(message);
            };

            // Point cloud download progress lines are shown only as the current detail text, so
            // they do not flood the log. All other download messages are logged normally.
            Action<string> importDownloadLogger = message =>
            {
                if (IsPointCloudDownloadProgressMessage(message))
                    progress.SetDetail(message);
                else
                    combinedLogger.Invoke(message);
            };

            // A local climate file takes priority over the ClimateData option. When neither is
            // set, any running weather pipeline is cancelled. The country code read afterwards
            // selects the building provider.
            bool hasLocalClimate = !string.IsNullOrWhiteSpace(options.LocalClimateFilePath);
            string? countryCode = await Task.Run(() =>
            {
                if (hasLocalClimate)
                {
                    SyrarixData.GlobalSettings?.LocTime?
                        .LoadWeatherDataFromEpw(options.LocalClimateFilePath);
                }
                else if (options.ClimateData)
                {
                    SyrarixData.GlobalSettings?.LocTime?
                        .EnsureWeatherPipelineForCurrentLocation(forceRefresh: true);
                }
                else
                {
                    SyrarixData.GlobalSettings?.LocTime?
                        .CancelWeatherPipeline(true, true, true);
                }

                return SyrarixData.GlobalSettings?.LocTime?.CountryCode;
            }, token);

            IPointCloudProvider pointCloudProvider = new AlertIrelandPointCloudProvider();
            ITerrainProvider terrainProvider = new IrishCatalogTerrainProvider();

            IBuildingProvider buildingProvider = CreateBuildingProvider(
                options.BuildingDataSource, countryCode);

            string terrainCache = Constants.TempTerrainCache;
            string buildingCache = Constants.TempBuildingCache;

            var terrainCoreMeshes = new List<CoreMesh>();
            var terrainMeshes = new List<Mesh>();
            TerrainElement? seededTerrain = null;
            LandCoverPartition? landCoverPartition = null;
            double landCoverCellSize = 0;
            List<TerrainPartitionResult>? landCoverResults = null;

            // Buildings stream from the pipeline on a worker queue,
            // guarded by the buildings checkbox.
            var buildingCoreBatches = new ConcurrentQueue<List<CoreMesh>>();

            // With buildings turned off, the candidate list is empty. That disables both the
            // fallback loop and the later retry loop.
            IReadOnlyList<IBuildingProvider> buildingCandidates = options.FetchBuildings
                ? BuildBuildingProviderCandidates(buildingProvider, options.BuildingDataSource, countryCode)
                : Array.Empty<IBuildingProvider>();

            // The first candidate that serves footprint features, or null when there is none. The
            // fallback task switches this variable to later candidates as each one comes back
            // empty.
            IBuildingProvider? footprintProvider =
                buildingCandidates.FirstOrDefault(IsFootprintBuildingProvider);
            var buildingGeoBatches = new ConcurrentQueue<List<GeoJsonFeature>>();
            // Index of the first candidate not yet tried by the fallback task. It stays 0 when
            // that task never runs.
            int nextBuildingCandidate = 0;

            Func<Point3d, double> heightProvider;

            bool hasTerrain;
            try
            {
                // Local elevation files take priority over downloading. The output EPSG code is
                // passed only when imported geometry is to be geolocated; otherwise null is
                // passed.
                if (options.LocalTerrainFilePaths is { Count: > 0 })
                {
                    terrainCoreMeshes = await Task.Run(() => LocalDemImporter.ReadAsCoreMeshes(
                        options.LocalTerrainFilePaths,
                        transformer,
                        metersToDoc,
                        options.GeolocateImportedGeometry ? options.OutputProjectionEpsgCode : null,
                        combinedLogger,
                        (processed, total) => progress.SetProgressForPhase(
                            "Importing Terrain", processed, total),
                        token), token);
                }
                else
                {
                    // The download confirmation callback lets the user decline a download. The
                    // returned files are cached for usage analysis before the terrain is built
                    // from the same cache folder.
                    var pointCloudFiles = await Task.Run(() => pointCloudProvider.FetchPointCloudFilesAsync(
                        lat,
                        lon,
                        radiusMeters,
                        terrainCache,
                        importDownloadLogger,
                        (processed, total) => progress.SetProgressForPhase(
                            "Downloading Point Cloud", processed, total),
                        token,
                        confirmPointCloudDownload), token);

                    // Share the cached point cloud files with discovery usage analysis.
                    SyrarixData.UsageAnalysisPointCloudFiles = pointCloudFiles;

                    terrainCoreMeshes = await Task.Run(() => terrainProvider.FetchTerrainAsync(
                        lat, lon, radiusMeters, transformer, metersToDoc,
                        terrainCache, combinedLogger,
                        (processed, total) => progress.SetProgressForPhase(
                            "Importing Terrain", processed, total),
                        token), token);
                }

                // With no terrain tiles, heights fall back to a constant 0, and land cover and
                // terrain baking are skipped further down.
                hasTerrain = terrainCoreMeshes.Count > 0;

                if (hasTerrain)
                {
                    heightProvider = CreateHeightProvider(terrainCoreMeshes);
                }
                else
                {
                    heightProvider = _ => 0.0;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Cancellation passes through unchanged. Any other terrain failure is wrapped and
                // ends the whole import, unlike the climate step below.
                throw new InvalidOperationException("Point cloud or terrain import failed.", ex);
            }

            try
            {
                await EnvironmentImporter.ImportODBClimateAsync(
                    lat, lon, doc, combinedLogger);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // A climate failure is only logged, and the import carries on.
                combinedLogger($"ODB Climate Import failed: {ex.Message}");
            }

            Task buildingStreamTask = Task.CompletedTask;
            Task buildingFallbackTask = Task.CompletedTask;

            // Both tasks write to concurrent queues and run alongside land cover, texturing and
            // trees. They are awaited together before any building is baked. Both report to the
            // same "Importing Buildings" phase, on the first half of its range.
            if (options.FetchBuildings && buildingProvider != null)
            {
                buildingStreamTask = Task.Run(() => buildingProvider.StreamBuildingsAsync(
                    lat, lon, radiusMeters, transformer, metersToDoc,
                    buildingCache, batch => buildingCoreBatches.Enqueue(batch), combinedLogger, (processed, total) =>
                    progress.SetProgressForPhase("Importing Buildings", processed, total, 0, 0.5), token), token);

                buildingFallbackTask = Task.Run(async () =>
                {
                    // Tries footprint providers in order and stops once any batch has arrived. It
                    // also stops when the list ends or the next candidate is not a footprint
                    // provider. Example: with candidates [A, B, C] where A and B serve footprints
                    // and C streams, an empty A moves on to B. An empty B stops before C and sets
                    // nextBuildingCandidate to 2.
                    int index = 0;
                    while (true)
                    {
                        try
                        {
                            await FetchFootprintBuildingFeaturesAsync(
                                footprintProvider!,
                                lat,
                                lon,
                                radiusMeters,
                                combinedLogger,
                                token,
                                (processed, total) =>
                                    progress.SetProgressForPhase(
                                        "Importing Buildings",
                                        processed,
                                        total,
                                        0,
                                        0.5),
                                batch =>
                                {
                                    buildingGeoBatches.Enqueue(batch);
                                });
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // One provider's failure is logged, and the loop still checks whether
                            // to fall back to the next candidate.
                            combinedLogger(
                                (footprintProvider?.Coverage.DisplayName ?? "Building download")
                                + " failed: " + ex.Message);
                        }

                        int next = index + 1;
                        if (!buildingGeoBatches.IsEmpty
                            || next >= buildingCandidates.Count
                            || !IsFootprintBuildingProvider(buildingCandidates[next]))
                        {
                            break;
                        }

                        combinedLogger(
                            $"No buildings from {footprintProvider?.Coverage.DisplayName}, " +
                            $"falling back to {buildingCandidates[next].Coverage.DisplayName}...");
                        index = next;
                        footprintProvider = buildingCandidates[next];
                    }
                    nextBuildingCandidate = index + 1;
                }, token);
            }

            // Land cover needs terrain, because the features are fitted onto the terrain tiles.
            if (options.FetchLandCover && hasTerrain)
            {
                List<LandCoverFeature> landCoverFeatures = await Task.Run(() =>
                    new OsmLandCoverProvider().FetchLandCoverAsync(
                        lat, lon, radiusMeters, transformer, metersToDoc,
                        Constants.TempOsmCache, combinedLogger, token), token);

                var compileOptions = new LandCoverCompileOptions
                {
                    OutputCrsEpsg = options.OutputProjectionEpsgCode,
                    IgnoreHoles = options.LandCoverIgnoreHoles,
                    FillSmallGaps = options.LandCoverFillSmallGaps,
                    MaxGapRunoff = options.LandCoverMaxGapRunoff,
                    MinimumFeatureArea = options.LandCoverMinimumFeatureArea,
                    ReserveCenterCircle = options.LandCoverReserveCenterCircle,
                    ExcludeChurchGrounds = options.LandCoverExcludeChurchGrounds,
                    OsmCacheFile = Constants.TempOsmCache,
                    IncludeRoadSegments = options.LandCoverIncludeRoadSegments,
                };

                landCoverPartition = await Task.Run(() => LandCoverPipeline.Compile(
                    terrainCoreMeshes,
                    landCoverFeatures,
                    compileOptions,
                    combinedLogger), token);

                // An empty compiled partition falls back to per-tile terrain partition results.
                // Otherwise the partition and its cell size are kept for stack seeding during
                // baking.
                if (landCoverPartition.IsEmpty)
                {
                    landCoverPartition = null;
                    landCoverResults = await Task.Run(() => LandCoverPipeline.PartitionTerrain(
                        terrainCoreMeshes,
                        landCoverFeatures,
                        compileOptions,
                        combinedLogger,
                        token), token);
                }
                else
                {
                    landCoverCellSize = landCoverPartition.CellSize;
                }
            }

            // Tiles are textured one at a time. Each tile's progress is reported as a fraction
            // within its index out of textureCount. A null visual is dropped, so terrainMeshes can
            // be shorter than terrainCoreMeshes.
            int textureCount = terrainCoreMeshes.Count;
            for (int textureIndex = 0; textureIndex < textureCount; textureIndex++)
            {
                var visual = await SiteContextFetcher.CreateTerrainMeshAsync(
                    terrainCoreMeshes[textureIndex],
                    textureMode,
                    apiKey,
                    transformer,
                    metersToDoc,
                    combinedLogger,
                    (processed, total) => progress.SetProgressWithinStep(
                        textureIndex, textureCount, processed, total),
                    token);

                if (visual != null)
                    terrainMeshes.Add(visual);
            }

            // Trees are baked straight away, before building batches are drained and before
            // terrain is baked.
            if (options.FetchTrees)
            {
                ITreeProvider capturedProvider = new OsmTreeProvider();
                var trees = await Task.Run(() => capturedProvider.FetchTreesAsync(
                    lat,
                    lon,
                    radiusMeters,
                    transformer,
                    metersToDoc,
                    Constants.TempOsmCache,
                    combinedLogger,
                    token,
                    (processed, total) => progress.SetProgressForPhase(
                        "Importing Trees", processed, total, 0, 0.7)), token);

                SiteContextBaker.BakeTrees(doc, trees);
            }

            // Both queues are only read after this point, so the retry loop below sees every batch
            // the two tasks produced.
            await Task.WhenAll(buildingStreamTask, buildingFallbackTask);

            // Tries the remaining candidates, starting after the last one the fallback task tried.
            // It stops as soon as either queue holds a batch. When the fallback task never ran, it
            // starts at index 0.
            for (int candidateIndex = nextBuildingCandidate;
                 candidateIndex < buildingCandidates.Count
                 && buildingCoreBatches.IsEmpty
                 && buildingGeoBatches.IsEmpty;
                 candidateIndex++)
            {
                var candidate = buildingCandidates[candidateIndex];
                if (IsFootprintBuildingProvider(candidate))
                {
                    await FetchFootprintBuildingFeaturesAsync(
                        candidate,
                        lat,
                        lon,
                        radiusMeters,
                        combinedLogger,
                        token,
                        (processed, total) => progress.SetProgressForPhase(
                            "Importing Buildings", processed, total, 0, 0.5),
                        batch => buildingGeoBatches.Enqueue(batch));
                }
                else
                {
                    await candidate.StreamBuildingsAsync(
                        lat, lon, radiusMeters, transformer, metersToDoc,
                        buildingCache, batch => buildingCoreBatches.Enqueue(batch), combinedLogger,
                        (processed, total) => progress.SetProgressForPhase(
                            "Importing Buildings", processed, total, 0, 0.5),
                        token);
                }
            }

            // Turns one batch of core meshes into Rhino meshes and bakes them. Submeshes with no
            // faces or fewer than 4 vertices are skipped. Vertex heights are sampled from the
            // terrain at each (x, y), or 0 when there is no terrain.
            void BakeBatch(List<CoreMesh> batch)
            {
                var batchMeshes = new List<Mesh>();
                foreach (var submesh in batch)
                {
                    if (submesh.Faces.Count == 0 || submesh.Vertices.Count < 4)
                        continue;

                    var m = SiteContextFetcher.ConvertToRhinoMesh(
                        submesh,
                        textureMode,
                        transformer,
                        metersToDoc,
                        (x, y) => heightProvider(new Point3d(x, y, 0)),
                        TimeAwareColorResolver.DefaultActiveHour);

                    if (m != null)
                        batchMeshes.Add(m);
                }

                BakeBuildingMeshes(doc, batchMeshes, combinedLogger);
            }

            // Footprint features are serialized to GeoJSON and parsed back into massing. All
            // meshes of all features are then flattened into a single BakeBatch call.
            void BakeGeoBatch(List<GeoJsonFeature> batch)
            {
                if (batch.Count == 0)
                    return;

                string geoJson = SyrarixModelExtension.SerializeGeoJsonFeatures(batch);
                var massing = SiteContextFetcher.ParseGeoJsonFeatures(
                    geoJson, transformer, metersToDoc);

                BakeBatch(massing.SelectMany(feature => feature.Meshes).ToList());
            }

            // Footprint batches are baked first, then streamed core batches. Each queue is drained
            // until empty.
            while (buildingGeoBatches.TryDequeue(out var geoBatch))
                BakeGeoBatch(geoBatch);

            while (buildingCoreBatches.TryDequeue(out var slabs))
                BakeBatch(slabs);

            // All terrain and land cover baking happens in this one callback. The chain picks
            // exactly one case: a seeded land-cover stack, per-tile land cover results, a terrain
            // split by the plot outline, or plain terrain.
            await SiteImportUi.InvokeAsync(doc, () =>
            {
                progress.FlushDirect();

                if (landCoverPartition != null && hasTerrain)
                {
                    try
                    {
                        // The plain terrain is baked first so the stack seeder gets the ids of the
                        // baked objects. A seeding failure is logged and does not end the import.
                        var terrainIds = SiteContextBaker.BakeTerrain(doc, terrainMeshes, false);
                        seededTerrain = LandCoverStackSeeder.Seed(
                            doc,
                            terrainIds,
                            landCoverPartition,
                            landCoverCellSize,
                            combinedLogger);
                    }
                    catch (Exception ex)
                    {
                        combinedLogger("Land cover: seeding the terrain stack failed: " + ex.Message);
                    }
                }
                else if (landCoverResults != null && hasTerrain)
                {
                    if (plotBoundary != null)
                    {
                        combinedLogger("Land cover: the plot outline split is skipped for land-cover terrain.");
                    }

                    int landCoverPartitions = 0;
                    for (int i = 0; i < landCoverResults.Count; i++)
                    {
                        var result = landCoverResults[i];
                        // Index i is looked up in both lists with bounds checks, giving null past
                        // either list's end. A tile with no land cover result is baked as plain
                        // terrain when it has a visual mesh.
                        var meta = i < terrainCoreMeshes.Count ? terrainCoreMeshes[i] : null;
                        var visual = i < terrainMeshes.Count ? terrainMeshes[i] : null;

                        if (result is null)
                        {
                            if (visual != null)
                                SiteContextBaker.BakeTerrain(doc, new List<Mesh> { visual }, false);
                            continue;
                        }

                        // Texture paths stored on the visual mesh are handed to the land cover
                        // baker. Each is null when the key is missing.
                        string? satellitePath =
                            visual is not null && visual.UserDictionary.ContainsKey("TexturePath_Satellite")
                            ? visual.UserDictionary.GetString("TexturePath_Satellite")
                            : null;
                        string? landUsePath =
                            visual is not null && visual.UserDictionary.ContainsKey("TexturePath_LandUse")
                            ? visual.UserDictionary.GetString("TexturePath_LandUse")
                            : null;

                        try
                        {
                            landCoverPartitions += LandCoverBaker.Bake(
                                doc, result, meta?.Metadata,
                                satellitePath, landUsePath,
                                textureMode, transformer, metersToDoc, combinedLogger).Count;
                        }
                        finally
                        {
                            // Each result is disposed right after its own bake, even when the bake
                            // throws.
                            result.Dispose();
                        }
                    }

                    combinedLogger($"Land cover: baked {landCoverPartitions} terrain meshes with dedicated materials.");
                }
                else if (plotBoundary != null && hasTerrain)
                {
                    // The plot outline divides the terrain into plot meshes and context meshes,
                    // and each group is baked with its own isPlot flag. Either group is skipped
                    // when it is empty.
                    var splitResults = SiteContextSplitter.SplitAndSort(
                        terrainMeshes,
                        plotBoundary,
                        doc.ModelAbsoluteTolerance,
                        false);

                    if (splitResults.PlotMeshes.Count > 0)
                        SiteContextBaker.BakeTerrain(doc, splitResults.PlotMeshes, isPlot: true);

                    if (splitResults.ContextMeshes.Count > 0)
                        SiteContextBaker.BakeTerrain(doc, splitResults.ContextMeshes, isPlot: false);
                }
                else if (hasTerrain)
                {
                    SiteContextBaker.BakeTerrain(doc, terrainMeshes, isPlot: false);
                }

                progress.FlushDirect();
                progress.SetComplete();
                progress.FlushDirect();
                doc.RedrawFast();
            }, token);

            // The stack mesh is built on a worker thread, and only publishing it returns to the UI
            // thread.
            if (seededTerrain != null)
            {
                var stackMesh = await Task.Run(() => seededTerrain.GenerateMesh(), token);
                await SiteImportUi.InvokeAsync(doc, () =>
                    LandCoverStackSeeder.Publish(seededTerrain, stackMesh, combinedLogger), token);
            }

            // Failures end the import by throwing, so when it completes normally the result is
            // true.
            return true;
        }

        /// <summary>
        /// Meshes are checked in parallel, so the counters are updated with Interlocked and
        /// accepted meshes go into a thread-safe bag. The order of baked meshes therefore need not
        /// match the input order.
        /// </summary>
        private static int BakeBuildingMeshes(RhinoDoc doc, List<Mesh> meshes, Action<string>? logger)
        {
            var batchMeshes = new ConcurrentBag<Mesh>();

            int repaired = 0;
            int invalid = 0;

            double scaleFactor = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);

            System.Threading.Tasks.Parallel.ForEach(meshes, m =>
            {
                if (m is null)
                    return;

                // An invalid mesh gets one repair pass: degenerate faces are removed, the mesh is
                // compacted and normals are recomputed. It is then validated again, and dropped if
                // it still fails.
                if (!m.IsValid)
                {
                    Interlocked.Increment(ref repaired);

                    m.Faces.CullDegenerateFaces();
                    m.Compact();
                    m.Normals.ComputeNormals();
                }

                if (!m.IsValidWithLog(out var log))
                {
                    // Increment returns the new count, so only the first 5 rejected meshes are
                    // logged individually. Each log line holds the mesh's OsmID and the first
                    // non-blank line of the validation log.
                    if (Interlocked.Increment(ref invalid) <= 5)
                    {
                        logger?.Invoke(
                            $"Skipping invalid building mesh {m.UserDictionary.GetString("OsmID")}: " +
                            log?.Split('\n')
                                .FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))
                                ?.Trim());
                    }

                    return;
                }

                batchMeshes.Add(ApplyScale(m, scaleFactor));
            });

            // The summary is written only when at least one mesh was repaired or skipped.
            if (repaired > 0 || invalid > 0)
                logger?.Invoke($"Buildings: repaired {repaired} meshes, skipped {invalid} invalid meshes.");

            return SiteContextBaker.BakeBuildings(doc, batchMeshes.ToList());
        }

        /// <summary>
        /// Scales by the meters-to-model factor. A factor within 1e-12 of 1 returns the same
        /// instance unchanged; otherwise a scaled duplicate is returned. Example: in a millimeter
        /// model the factor is 1000, so a vertex at (2, 3, 10) becomes (2000, 3000, 10000).
        /// </summary>
        private static Mesh ApplyScale(Mesh mesh, double scaleFactor)
        {
            if (Math.Abs(scaleFactor - 1.0) < 1e-12)
                return mesh;

            var scaled = mesh.DuplicateMesh();
            scaled.Vertices.ScaleAll(scaleFactor);
            return scaled;
        }
    }
}
