/*
 * Toggles StutterTrace over two runs. The first run enables the trace. The second run writes the
 * trace as a CSV file and a text report to the desktop, then disables the trace. BuildReport
 * gathers OS, process, Rhino and GPU driver details, presenter and D3DImage counters, popup
 * hosting policy, and lifecycle descriptions from the analysis managers. Counters that other
 * threads update are read through Volatile.Read or Interlocked.Read, so each value is read whole
 * rather than torn by a concurrent increment. Both files share one timestamp so they can be
 * matched up.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using syrarix.Core;
using syrarix.Data;
using syrarix.UI;
using syrarix.UI.Gpu;
using Rhino;
using Rhino.Commands;

namespace syrarix.Commands;

/// <summary>
/// Toggles syrarix's diagnostics trace.
/// First invocation starts the trace; the second dumps it and writes a report
/// to the desktop for support mails.
/// </summary>
public class SyrarixDiagnosticsCommand : Command
{
    public override string EnglishName => "syrarixDiagnostics";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!StutterTrace.Enabled)
        {
            StutterTrace.Enable();
            RhinoApp.WriteLine("syrarix diagnostics trace started. Reproduce the issue " +
                "(run the simulation, interact with the panel), then run syrarixDiagnostics again to save the report.");
            return Result.Success;
        }

        // If any step below throws, Disable is never reached. The trace then stays enabled, and
        // the next run attempts the save again.
        try
        {
            // The stamp has one-second resolution and is shared by the .txt and .csv names, which
            // pairs the two files of a single run.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var report = Path.Combine(desktop, $"syrarix-diagnostics-{stamp}.txt");
            var trace = Path.Combine(desktop, $"syrarix-diagnostics-{stamp}.csv");

            // The CSV is dumped while the trace is still enabled. The trace is disabled only after
            // both files have been written.
            StutterTrace.DumpCsv(trace);
            File.WriteAllText(report, BuildReport(), Encoding.UTF8);
            StutterTrace.Disable();

            RhinoApp.WriteLine($"syrarix diagnostics saved: {report}");
            RhinoApp.WriteLine($"syrarix diagnostics trace: {trace}");
            RhinoApp.WriteLine("Please attach both files to your support mail.");
            return Result.Success;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"syrarix diagnostics failed: {ex.Message}");
            return Result.Failure;
        }
    }

    /// <summary>
    /// Builds the report one line per subsystem. Only the GPU query is wrapped, so a driver lookup
    /// failure becomes a "gpu=unavailable" line. An exception from any other call propagates to
    /// RunCommand's catch, and no report is written.
    /// </summary>
    private static string BuildReport()
    {
        var report = new StringBuilder();
        report.AppendLine($"syrarix diagnostics {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        report.AppendLine($"os={Environment.OSVersion}, x64={Environment.Is64BitProcess}, " +
                           $"cpuCores={Environment.ProcessorCount}");
        report.AppendLine($"rhino={RhinoApp.Version}");

        try
        {
            var triage = NvidiaDriverRequirements.Evaluate(NvidiaDriverRequirements.MinimumRequiredVersion);
            var gpu = triage.LowestVersionGpu;
            // LowestVersionGpu can be null, for example when no GPU is found; the line then shows
            // "none".
            report.AppendLine($"gpu={gpu?.Name ?? "none"}, driver={triage.DetectedVersionText}, " +
                               $"hasNvidia={triage.HasNvidiaGpu}");
        }
        catch (Exception ex)
        {
            report.AppendLine($"gpu=unavailable ({ex.Message})");
        }

        report.AppendLine($"presenterPolicy: {SyrarixSkiaControl.DescribePresenterPolicy()}");
        // Interlocked.Read takes these counters by ref as 64-bit values, so each one is read
        // atomically while presenter threads may still be incrementing it.
        report.AppendLine("dcomp: " +
                           $"live={Volatile.Read(ref SyrarixDCompPresenter.LiveInstanceCount)}, " +
                           $"presents={Interlocked.Read(ref SyrarixDCompPresenter.PresentCount)}, " +
                           $"skips={Interlocked.Read(ref SyrarixDCompPresenter.PresentSkipCount)}, " +
                           $"failures={Interlocked.Read(ref SyrarixDCompPresenter.PresentFailureCount)}, " +
                           $"renders={Interlocked.Read(ref SyrarixDCompPresenter.RenderCount)}, " +
                           $"skippedRenders={Interlocked.Read(ref SyrarixDCompPresenter.SkippedRenderCount)}, " +
                           $"pressureSkips={Interlocked.Read(ref SyrarixDCompPresenter.PressureSkipCount)}, " +
                           $"stuckFences={Interlocked.Read(ref SyrarixDCompPresenter.StuckFenceCount)}, " +
                           $"surfaceResizes={Interlocked.Read(ref SyrarixDCompPresenter.SurfaceResizeCount)}, " +
                           $"headroomDeclines={Interlocked.Read(ref GpuDiagnostics.HeadroomDeclineCount)}, " +
                           $"gpuLagMs={SyrarixDCompPresenter.ObservedGpuLagMs:0}");
        report.AppendLine(GpuDiagnostics.DescribeVideoMemory());
        report.AppendLine("d3dimage: " +
                           $"live={Volatile.Read(ref SyrarixD3DImageControl.LiveInstanceCount)}, " +
                           $"publishes={Interlocked.Read(ref SyrarixD3DImageControl.PublishCount)}, " +
                           $"fenceTimeouts={Interlocked.Read(ref SyrarixD3DImageControl.FenceTimeoutCount)}");
        report.AppendLine(SyrarixPopup.DescribeCompositionHostingPolicy() +
                           $", dcompAlphaLive={Volatile.Read(ref SyrarixDCompPresenter.LiveAlphaInstanceCount)}");
        report.AppendLine($"simulationRefreshActive={WindConduit.IsSimulationRefreshActive}");

        // Each manager in the collection adds its own module lifecycle line. When the collection
        // is null, the loop and the wind section are both skipped.
        if (SyrarixData.AnalysisManagerCollection != null)
        {
            foreach (var manager in SyrarixData.AnalysisManagerCollection.Collection)
                report.AppendLine(manager.DescribeModuleLifecycle());
        }

        // The wind manager's simulation lifecycle is appended after the per-module lines, and only
        // when a wind manager exists.
        var wind = SyrarixData.AnalysisManagerCollection?.WindManager;
        if (wind != null)
            report.AppendLine(wind.DescribeSimulationLifecycle());

        return report.ToString();
    }
}
