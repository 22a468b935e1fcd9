/*
 * Imports site context around a geographic location into a Rhino document, either interactively
 * through RunCommand or from code through ExecuteProgrammatically. Both paths share the static
 * ImportGate, so only one import runs at a time, and a second request is turned away at once
 * instead of waiting. RunCommand collects options, sets the project origin and converts the model
 * centre to longitude and latitude. It then starts the import on a background task and returns
 * Success without waiting for it. ExecuteProgrammatically prepares on the UI through
 * SiteImportUi.InvokeAsync, then awaits the whole import before returning.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Services;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.UI;

namespace syrarix.Commands
{
    public partial class ImportSiteContextCommand : Command
    {
        private const double DefaultRadiusMeters = 200.0;
        /// <summary>
        /// RunCommand clamps the user's radius to this range after converting it to meters: for
        /// example 50 m becomes 100 m and 5000 m becomes 2000 m.
        /// </summary>
        private const double MinRadiusMeters = 100.0;
        private const double MaxRadiusMeters = 2000.0;
        private const double RayOriginHeight = 200000.0;
        private const double RayOriginOffset = 10000.0;
        private const double PrimaryTreeDuplicateToleranceMeters = 1.0;
        private const int PointCloudProxyPointLimit = 262144;
        /// <summary>
        /// Initial and maximum count are both 1, and every caller uses Wait(0), a non-blocking
        /// try-acquire, so holding the gate means an import is in progress.
        /// </summary>
        private static readonly SemaphoreSlim ImportGate = new SemaphoreSlim(1, 1);

        public override string EnglishName => "syrarixImportSiteContext";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            syrarix.Telemetry.UsageLogger.Instance.Log("Terrain_Import_Start");

            // Wait(0) returns false immediately when another import holds the gate, so the command
            // cancels rather than blocking Rhino.
            if (!ImportGate.Wait(0))
            {
                RhinoApp.WriteLine("Import is already in progress. Please wait.");
                return Result.Cancel;
            }

            // Decides who releases the gate: once the background task owns it, the outer finally
            // must skip its release. Releasing a SemaphoreSlim past its maximum count of 1 throws
            // SemaphoreFullException.
            bool importStarted = false;
            CancellationTokenSource importCancellation = null;
            try
            {
                var settings = syrarix.Data.SyrarixData.GlobalSettings;
                var transformer = InitializeTransformer(settings);

                // Factors between document units and meters: in a millimetre document docToMeters
                // is 0.001 and metersToDoc is 1000.
                double docToMeters = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
                double metersToDoc = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);

                var (centerLon, centerLat, radiusMeters) = GetDefaultLocation(doc, settings, docToMeters, transformer);
                var boundaryObj = syrarix.Commands.PickSitePlotOutlineCommand.GetBoundary(doc);
                Curve boundaryCurve = null;
                if (boundaryObj != null)
                {
                    boundaryCurve = boundaryObj.Geometry as Curve;
                }
                // The prompt works in document units, and GetUserOptions writes the user's edits
                // back through the ref arguments.
                double radiusInDocUnits = radiusMeters * metersToDoc;
                var importOptions = SiteContextImportOptions.Default;

                if (!GetUserOptions(doc, ref centerLon, ref centerLat, ref radiusInDocUnits, out var texMode, importOptions))
                {
                    RhinoApp.WriteLine("User options canceled.");
                    return Result.Cancel;
                }

                // Back to meters before clamping: in a millimetre document an entry of 50000 gives
                // 50 m, which is raised to 100 m.
                radiusMeters = radiusInDocUnits * docToMeters;

                if (radiusMeters < MinRadiusMeters)
                    radiusMeters = MinRadiusMeters;
                else if (radiusMeters > MaxRadiusMeters)
                    radiusMeters = MaxRadiusMeters;

                // A second transformer is built around the chosen centre, and that centre becomes
                // the project origin before any model point is converted.
                var originTransformer = InitializeTransformer(settings, centerLon, centerLat);
                SetProjectOrigin(originTransformer, centerLon, centerLat);

                // The import centre is the bounding-box centre of the picked plot outline when one
                // exists and its box is valid. Otherwise it is the active camera target, or the
                // model origin when there is no view.
                Point3d modelCenter = Point3d.Origin;
                if (boundaryCurve != null)
                {
                    var bbox = boundaryCurve.GetBoundingBox(true);
                    if (bbox.IsValid) modelCenter = bbox.Center;
                }
                else
                {
                    var view = doc.Views.ActiveView;
                    if (view != null)
                        modelCenter = view.ActiveViewport.CameraTarget;
                }

                // The model point is scaled to meters before ModelToWorld. Its X and Y are then
                // read as longitude and latitude, so the import location can differ from centerLon
                // and centerLat.
                var modelMeters = new syrarix.Core.Geometry.Vector3d(modelCenter.X * docToMeters, modelCenter.Y * docToMeters, modelCenter.Z * docToMeters);
                var geo = originTransformer.ModelToWorld(modelMeters);
                double importLon = geo.X;
                double importLat = geo.Y;

                // These three calls each receive the same importOptions instance, and the import
                // transformer is built from it and from the origin transformer.
                ApplyAutomaticLocalTerrainProjection(importOptions, RhinoApp.WriteLine);
                var importTransformer = InitializeImportTransformer(importOptions, originTransformer, RhinoApp.WriteLine);
                UpdateViewportMapProjection(importOptions);

                // The outline is handed over with both transformers and both unit factors so it
                // can be carried from the origin frame into the import frame.
                var importPlotBoundary = PreparePlotBoundaryForImport(
                    boundaryCurve,
                    originTransformer,
                    importTransformer,
                    docToMeters,
                    metersToDoc,
                    doc.ModelAbsoluteTolerance);

                // Layers are set up here on the command's thread before the background task
                // starts.
                syrarix.GIS.SiteContextBaker.InitializeLayers(doc, syrarix.GIS.SiteContextBaker.BakerMode.Composite);

                RhinoApp.WriteLine($"Starting Import Task: Composite (Texture: {texMode}) at Lat {importLat:F4}, Lon {importLon:F4}, Rad {radiusMeters:F0}m");

                // The source is registered with the job cancellation manager. Whichever side ends
                // up owning the gate stops and disposes it.
                importCancellation = new CancellationTokenSource();
                syrarix.Utils.JobCancellationManager.Register(importCancellation);

                // Fire-and-forget: RunCommand does not observe this task, so its own finally is
                // what guarantees cleanup and the gate release.
                _ = Task.Run(async () =>
                {
                    try
                    {
                    bool imported = await syrarix.GIS.SiteImportCoordinator.RunImportAsync(
                        doc,
                        importLat,
                        importLon,
                        importTransformer,
                        radiusMeters,
                        texMode,
                        importOptions,
                        importPlotBoundary,
                        RhinoApp.WriteLine,
                        importCancellation.Token);

                    if (imported)
                    {
                        // UI state is applied only when the coordinator reports success, and it is
                        // marshalled through SiteImportUi.InvokeAsync.
                        await syrarix.GIS.SiteImportUi.InvokeAsync(doc, () => syrarix.GIS.SiteContextApplication.ApplyImportedUiState(doc));
                    }
                    }
                    finally
                    {
                    syrarix.Utils.JobCancellationManager.Stop(importCancellation, true);
                    // Disposal of the source is posted to Rhino's UI thread through
                    // RhinoApp.InvokeAsync.
                    await RhinoApp.InvokeAsync(() => importCancellation.Dispose());
                    // The gate is released only after the import and the UI update have finished,
                    // including when either of them throws.
                    ImportGate.Release();
                    }
                });

                // Set only after Task.Run has returned, so any earlier exit leaves cleanup to the
                // outer finally.
                importStarted = true;
                return Result.Success;
            }
            catch (Exception ex)
            {
                // Any exception thrown before the task starts ends here, and the finally still
                // releases the gate because importStarted is false.
                syrarix.Telemetry.UsageLogger.Instance.Log("Terrain_Import_Failure");
                RhinoApp.WriteLine($"RunCommand Fatal Error: {ex}");
                return Result.Failure;
            }
            finally
            {
                if (!importStarted)
                {
                    syrarix.Utils.JobCancellationManager.Stop(importCancellation);
                    importCancellation?.Dispose();
                    ImportGate.Release();
                }
            }
        }

        /// <summary>
        /// Convenience overload that forwards with SiteContextImportOptions.Default.
        /// </summary>
        public static async Task<bool> ExecuteProgrammatically(
            RhinoDoc doc,
            double lat,
            double lon,
            double radiusMeters,
            syrarix.GIS.SiteContextFetcher.TextureMode textureMode,
            Action<string> logger = null,
            CancellationToken? token = default,
            Action<SiteContextImportProgress> importProgress = null)
        {
            return await ExecuteProgrammatically(doc, lat, lon, radiusMeters, textureMode, SiteContextImportOptions.Default, logger, token, importProgress);
        }

        public static async Task<bool> ExecuteProgrammatically(
            RhinoDoc doc,
            double lat,
            double lon,
            double radiusMeters,
            syrarix.GIS.SiteContextFetcher.TextureMode textureMode,
            SiteContextImportOptions options,
            Action<string> logger = null,
            CancellationToken? token = default,
            Action<SiteContextImportProgress> importProgress = null)
        {
            // A null options argument falls back to the defaults.
            options ??= SiteContextImportOptions.Default;

            // Same gate as RunCommand; a busy gate makes this method return false at once.
            if (!ImportGate.Wait(0))
            {
                logger?.Invoke("Import is already in progress. Aborting.");
                return false;
            }

            CancellationTokenSource importCancellation = null;
            try
            {
                // The linked source cancels when the caller's token does; a null token links to
                // CancellationToken.None.
                importCancellation = CancellationTokenSource.CreateLinkedTokenSource(token ?? CancellationToken.None);
                var ct = importCancellation.Token;
                syrarix.Utils.JobCancellationManager.Register(importCancellation);

                // Origin setup, camera movement and boundary lookup run on the UI and hand back a
                // tuple that the background step reads by position.
                var prepared = await syrarix.GIS.SiteImportUi.InvokeAsync(doc, () =>
                {
                    var settings = syrarix.Data.SyrarixData.GlobalSettings;
                    var transformer = InitializeTransformer(settings);

                    SetProjectOrigin(transformer, lat, lon);

                    var modelCenter = Point3d.Origin;
                    var view = doc.Views.ActiveView;
                    if (view != null)
                        modelCenter = view.ActiveViewport.CameraTarget;

                    // The camera moves to the requested location: its model position in meters,
                    // from the transformer whose origin was just set there, in document units.
                    var target = transformer.WorldToModel(new syrarix.Core.Geometry.Vector3d(lon, lat, 0));

                    double metersToDoc = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
                    // Only X and Y follow the new location; Z keeps the camera target's current
                    // height.
                    var movedLocation = new Vector3d(target.X * metersToDoc, target.Y * metersToDoc, modelCenter.Z);
                    if (view != null)
                        view.ActiveViewport.SetCameraTarget(new Point3d(movedLocation.X, movedLocation.Y, movedLocation.Z), true);

                    ApplyAutomaticLocalTerrainProjection(options);
                    var importTransformer = InitializeImportTransformer(options, transformer);
                    UpdateViewportMapProjection(options);
                    var existingPlotBoundary = syrarix.Commands.PickSitePlotOutlineCommand.GetBoundary(doc);
                    Curve existingPlotCurve = null;
                    if (existingPlotBoundary != null)
                    {
                        existingPlotCurve = existingPlotBoundary.Geometry as Curve;
                    }

                    return (lon, lat, importTransformer, radiusMeters, existingPlotCurve, options.BoundsStrategy.ToString());
                }, ct);

                // The plot outline is converted off the UI thread, using a reference transformer
                // rebuilt from the global settings and centred on the import location.
                var result = await Task.Run(async () =>
                {
                    double importLon = prepared.Item1;
                    double importLat = prepared.Item2;
                    var prepTransformer = prepared.Item3;
                    double prepRadius = prepared.Item4;
                    Curve prepPlotCurve = prepared.Item5;
                    double docToMeters = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
                    double metersToDoc = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
                    var referenceSettings = syrarix.Data.SyrarixData.GlobalSettings;
                    var referenceTransformer = InitializeTransformer(referenceSettings, importLon, importLat);

                    // Only this path forwards a progress callback to the coordinator.
                    return await syrarix.GIS.SiteImportCoordinator.RunImportAsync(
                        doc,
                        importLat,
                        importLon,
                        prepTransformer,
                        prepRadius,
                        textureMode,
                        options,
                        PreparePlotBoundaryForImport(prepPlotCurve, referenceTransformer, prepTransformer, docToMeters, metersToDoc, doc.ModelAbsoluteTolerance),
                        logger,
                        ct,
                        importProgress);
                }, ct);

                // UI state is applied only after a successful import, and it can still be
                // cancelled through ct.
                if (result)
                {
                    await syrarix.GIS.SiteImportUi.InvokeAsync(doc, () =>
                    {
                        syrarix.GIS.SiteContextApplication.ApplyImportedUiState(doc);
                    }, ct);
                }

                return result;
            }
            catch (System.OperationCanceledException)
            {
                return false;
            }
            finally
            {
                // This method awaits the whole import, so it always releases the gate itself,
                // unlike RunCommand, which leaves that to the background task.
                syrarix.Utils.JobCancellationManager.Stop(importCancellation, true);
                importCancellation?.Dispose();
                ImportGate.Release();
            }
        }
    }
}
