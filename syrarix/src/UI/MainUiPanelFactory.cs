/*
 * Builds the application's main UI panel by handing MainUI.Build the shared settings,
 * authentication, AI, clipboard, geocoder, the seven analysis managers, logging, undo, usage and
 * update services, plus callbacks for opening the insights slideout, logging out and running work
 * on Rhino's UI thread. Build wraps the work in a stopwatch so the time spent is reported when
 * stutter tracing is on.
 */
using System.Diagnostics;
using syrarix.AI;
using syrarix.Data;
using syrarix.GIS;
using syrarix.Services;
using syrarix.Telemetry;
using Rhino;

namespace syrarix.UI
{
    internal static class MainUiPanelFactory
    {
        public static Core.Panel Build()
        {
            // The stopwatch covers only BuildCore, so the reported milliseconds are the cost of
            // building the panel and nothing else.
            Stopwatch stopwatch = Stopwatch.StartNew();
            Core.Panel panel = BuildCore();
            // The trace is emitted only when enabled, so normal runs pay only for the stopwatch.
            if (StutterTrace.Enabled)
                StutterTrace.Emit("docopen.mainUiBuild", stopwatch.Elapsed.TotalMilliseconds, null);
            return panel;
        }

        private static Core.Panel BuildCore()
        {
            var analysis = SyrarixData.AnalysisManagerCollection;
            // Logout is routed through Rhino's command line instead of being called directly, and
            // the last argument lets the UI hand actions to RhinoApp.InvokeOnUiThread.
            return MainUI.Build(
                SyrarixData.GlobalSettings,
                SyrarixData.AuthService,
                SyrarixAIService.Instance,
                new WindowsClipboardService(),
                SyrarixData.GlobalSettings.LocTime.GeocoderAdapter,
                new StartSiteHandler(),
                analysis.SunlightManager,
                analysis.DaylightManager,
                analysis.WindManager,
                analysis.MicroclimateManager,
                analysis.EarthworksManager,
                analysis.ViewsManager,
                analysis.StormwaterManager,
                new RhinoStackLogger(),
                new RhinoStackUndoService(),
                UsageLogger.Instance,
                SyrarixPanel.OpenInsightsSlideout,
                () => RhinoApp.RunScript("_syrarixLogout", false),
                SyrarixPackageUpdateService.Instance,
                action => RhinoApp.InvokeOnUiThread(action));
        }
    }
}
