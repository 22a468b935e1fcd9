/*
 * Registers a set of small Rhino commands: sign-out, hidden switches that flip logging and
 * diagnostics flags, a wind voxel display, and a land-cover import. The switch commands read a
 * static flag, invert it and report the new state, so each run turns the feature on or off. The
 * voxel command looks up a wind manager from the shared analysis data and draws into the active
 * document. The import command asks for a radius around the stored site coordinates and starts a
 * terrain and land-cover import without waiting for it.
 */
using syrarix.Data;
using syrarix.Exporters;
using syrarix.Exporters.Report;
using syrarix.Exporters.Report.Chapters;
using syrarix.Exporters.Report.ResultFetching;
using syrarix.UI;
using syrarix.UI.Controls;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using SkiaSharp;
using System;
using System.Threading.Tasks;

namespace syrarix.Commands
{
    public partial class SyrarixExportAnalysis : Command
    {
        /// <summary>
        /// Three results a view-picking step can report, kept on the partial export command class.
        /// </summary>
        private enum ViewPickOutcome
        {
            Picked,
            RestoreDefault,
            Cancelled
        }
    }

    public class SyrarixLogout : Command
    {
        public override string EnglishName => "syrarixLogout";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            SyrarixData.AuthService.Logout();
            return Result.Success;
        }
    }
    
    [CommandStyle(Style.Hidden)]
    public class SyrarixLoggingGlobal : Command
    {
        public override string EnglishName => "syrarixEnableLogging";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The command takes no input; it inverts the current value, so running it twice
            // restores the original state.
            bool enableLogging = !SyrarixData.CommandLineLogging;
            SyrarixData.CommandLineLogging = enableLogging;

            string state = enableLogging ? "on" : "off";
            RhinoApp.WriteLine($"Command line logging is now {state}");
            return Result.Success;
        }
    }

    [CommandStyle(Style.Hidden)]
    public class SyrarixVegetationProfile : Command
    {
        public override string EnglishName => "syrarixVegetationProfile";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            bool enabled = !SceneGeneration.VegetationPerformanceLog.Enabled;
            SceneGeneration.VegetationPerformanceLog.Enabled = enabled;
            RhinoApp.WriteLine(
                $"Vegetation performance profiling is now {(enabled ? "on" : "off")}");
            return Result.Success;
        }
    }

    [CommandStyle(Style.Hidden)]
    public class SyrarixWindDiagnostics : Command
    {
        public override string EnglishName => "syrarixWindDiagnostics";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Toggle returns the new state, and the views are logged whichever way the switch
            // went.
            bool enabled = WindDiagnostics.Toggle();
            RhinoApp.WriteLine($"Wind diagnostics are now {(enabled ? "on" : "off")}");
            WindDiagnostics.LogDocumentViews(doc, "Command.Views");
            return Result.Success;
        }
    }

    [CommandStyle(Style.Hidden)]
    public class SyrarixWindShowSolidVoxels : Command
    {
        public override string EnglishName => "syrarixWindShowSolidVoxels";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The initialized collection's manager is preferred; the plain collection is used when
            // that collection or its manager is null.
            var wind = SyrarixData.InitializedAnalysisManagerCollection?.WindManager
                ?? SyrarixData.AnalysisManagerCollection.WindManager;
            if (wind == null)
            {
                RhinoApp.WriteLine("Wind voxel display failed: wind manager is not initialized.");
                return Result.Failure;
            }
            // The command result follows the boolean returned by the drawing call.
            return wind.AddSolverSolidVoxelsToViewport(doc)
                ? Result.Success
                : Result.Failure;
        }
    }

    public class ImportLandCoverCommand : Command
    {
        public override string EnglishName => "syrarixImportLandCover";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var settings = SyrarixData.GlobalSettings;
            if (settings == null)
            {
                RhinoApp.WriteLine("syrarix settings are not available.");
                return Result.Failure;
            }
            double lat = settings.Latitude;
            double lon = settings.Longitude;

            var gn = new GetNumber();
            gn.SetCommandPrompt("Import radius in meters");
            gn.SetDefaultNumber(500.0);
            // Passing false lets 100 itself be accepted, and likewise 1500 below.
            gn.SetLowerLimit(100.0, false);
            gn.SetUpperLimit(1500.0, false);
            // Escape or any non-numeric result ends the command as cancelled, with nothing
            // imported.
            if (gn.Get() != GetResult.Number) return Result.Cancel;

            double radius = gn.Number();

            // Only terrain and land cover are fetched, and land cover is brought in as modifiers.
            var options = new SiteContextImportOptions
            {
                ClimateData = false,
                Terrain = true,
                Buildings = false,
                Trees = false,
                PointClouds = false,
                LandCover = true,
                LandCoverAsModifiers = true
            };

            // Invariant formatting keeps a period as the decimal separator in every culture, so
            // 500 prints as "radius 500 m" and latitude with five decimals.
            RhinoApp.WriteLine(FormattableString.Invariant($"Importing terrain with land-cover layers around {lat:F5}, {lon:F5}, radius {radius:F0} m..."));
            // The task is discarded, so the command does not wait for the import. The continuation
            // runs on the thread-pool scheduler and reports only faults, showing the innermost
            // exception message.
            _ = ImportSiteContextCommand.ExecuteProgrammatically(
                doc, lat, lon, radius,
                syrarix.GIS.SiteContextFetcher.TextureMode.Satellite,
                options).ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        RhinoApp.WriteLine($"Land-cover import failed: {t.Exception?.GetBaseException().Message}");
                    }
                }, System.Threading.Tasks.TaskScheduler.Default);

            // Success here means the import was started, not that it finished or worked.
            return Result.Success;
        }
    }
}
