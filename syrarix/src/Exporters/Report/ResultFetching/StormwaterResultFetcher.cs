/*
 * Captures a stormwater analysis page. Capture first blocks in WaitForStability, which polls the
 * StormwaterManager until every requested stability condition holds or MaxWait passes. It then
 * writes the viewport image to a file and pairs it with the manager's latest statistics.
 * Cancellation is checked before waiting, on every poll, after a timeout and after the capture,
 * and surfaces as OperationCanceledException.
 */
using System;
using System.Threading;
using System.Windows;
using Rhino.Display;

namespace syrarix.Exporters.Report.ResultFetching;

/// <summary>
/// Mode-specific fetcher for stormwater. Waits until the configured stability criteria are met
/// (event complete, iteration advance past the capture's starting baseline, elapsed settle) or
/// the maximum wait passes, then captures the viewport and reads current statistics.
/// </summary>
internal sealed class StormwaterResultFetcher : IAnalysisResultFetcher
{
    private readonly StormwaterManager _storm;
    private readonly StabilityCriteria _stability;
    private readonly Func<bool>? _isCancellationRequested;

    internal StormwaterResultFetcher(
        StormwaterManager storm,
        StabilityCriteria stability,
        Func<bool>? isCancellationRequested = null)
    {
        _storm = storm;
        _stability = stability;
        _isCancellationRequested = isCancellationRequested;
    }

    public AnalysisPageResult Capture(CaptureRequest request)
    {
        ThrowIfCancellationRequested();
        WaitForStability();

        string viewportFile = ReportHelpers.ReportCaptureViewportToFile(request.View, default, request.ApplyWatermark);
        ThrowIfCancellationRequested();

        // If LatestStatistics is null, the page carries no statistics, and this fetcher never
        // supplies a value range.
        var statsBase = _storm.LatestStatistics;
        return new AnalysisPageResult(
            date: request.Date,
            duration: request.Duration,
            bitmapPath: viewportFile,
            eventName: request.EventName,
            statistics: statsBase?.Items,
            valueRange: null);
    }

    private void WaitForStability()
    {
        // Progress is measured against this snapshot, so MinFrames(5) with a baseline of 12 is met
        // once CurrentIteration reaches 17.
        int baselineIteration = _storm.CurrentIteration;
        var start = DateTime.UtcNow;
        var deadline = start + _stability.MaxWait;

        // A default StabilityCriteria has a zero MaxWait, so the loop body never runs and capture
        // proceeds at once.
        while (DateTime.UtcNow < deadline)
        {
            ThrowIfCancellationRequested();

            // An unset criterion counts as met, so with none set the first poll returns.
            bool converged = !_stability.RequireSolverConverged || _storm.IsEventComplete;
            bool frames = !_stability.MinIterations.HasValue
                || (_storm.CurrentIteration - baselineIteration) >= _stability.MinIterations.Value;
            bool settled = !_stability.MinElapsed.HasValue
                || (DateTime.UtcNow - start) >= _stability.MinElapsed.Value;

            if (converged && frames && settled)
            {
                return;
            }

            PumpAndSleep();
        }

        // Timed out — proceed with whatever state the manager currently holds.
        ThrowIfCancellationRequested();
    }
    private void ThrowIfCancellationRequested()
    {
        if (_isCancellationRequested?.Invoke() == true)
            throw new OperationCanceledException();
    }
    private static void PumpAndSleep()
    {
        // The empty delegate is queued at Background priority, so it waits behind higher-priority
        // UI work; without a WPF Application only the 50ms sleep runs.
        Application.Current?.Dispatcher.Invoke(static () => { }, System.Windows.Threading.DispatcherPriority.Background);
        Thread.Sleep(50);
    }
}
