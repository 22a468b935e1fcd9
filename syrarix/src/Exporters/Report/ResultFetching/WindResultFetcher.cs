using System;
using System.Threading;
using System.Windows;
using syrarix.Data.Statistics;
using Rhino.Display;

namespace syrarix.Exporters.Report.ResultFetching;

/// <summary>
/// Mode-specific fetcher for wind analyses. Wind-comfort and pedestrian-wind solves use different
/// completion states, so the shared <see cref="StabilityCriteria"/> contract parameterises both.
///
/// Between polls the fetcher pumps a nested DispatcherFrame on the UI thread for 20ms so pending
/// UI callbacks get drained while waiting.
/// </summary>
internal sealed class WindResultFetcher : IAnalysisResultFetcher
{
    private readonly WindManager _wind;
    private readonly WindCaptureMode _mode;
    private readonly StabilityCriteria _stability;
    private readonly Func<bool>? _isCancellationRequested;

    internal WindResultFetcher(WindManager wind, WindCaptureMode mode, StabilityCriteria stability, Func<bool>? isCancellationRequested = null)
    {
        _wind = wind;
        _mode = mode;
        _stability = stability;
        _isCancellationRequested = isCancellationRequested;
    }

    public AnalysisPageResult Capture(CaptureRequest request)
    {
        ThrowIfCancellationRequested();
        WaitForStability();

        string viewportFile = ReportHelpers.ReportCaptureViewportToFile(request.View, default, request.ApplyWatermark);
        ThrowIfCancellationRequested();

        var statsBase = _wind.LatestStatistics;
        (double, double)? range = null;
        // Trimmed bounds take precedence; the raw min and max are used only when a trimmed bound
        // is missing, and the range stays null when neither pair is complete.
        if (statsBase?.TrimmedMinValue is double trimmedLo && statsBase.TrimmedMaxValue is double trimmedHi)
            range = (trimmedLo, trimmedHi);
        else if (statsBase?.MinValue is double lo && statsBase.MaxValue is double hi)
            range = (lo, hi);

        return new AnalysisPageResult(
            date: request.Date,
            duration: request.Duration,
            bitmapPath: viewportFile,
            eventName: request.EventName,
            statistics: statsBase?.Items,
            valueRange: range);
    }
    private void WaitForStability()
    {
        // Counter is unsigned, so the subtraction below wraps to a huge value if the iteration
        // count falls below the baseline, which satisfies the frame floor at once.
        ulong tBaselineIteration = _wind.CurrentIteration;
        var tStart = DateTime.UtcNow;
        var tDeadline = tStart + _stability.MaxWait;

        while (DateTime.UtcNow < tDeadline)
        {
            ThrowIfCancellationRequested();
            // Comfort mode needs the comfort study to finish; every other mode waits for the
            // solver to reach its target resolution.
            bool tConverged = !_stability.RequireSolverConverged || IsExpectedModeConverged();
            bool tFrames = !_stability.MinIterations.HasValue
                || (_wind.CurrentIteration - tBaselineIteration) >= (ulong)_stability.MinIterations.Value;
            bool tSettled = !_stability.MinElapsed.HasValue
                || (DateTime.UtcNow - tStart) >= _stability.MinElapsed.Value;

            if (tConverged && tFrames && tSettled)
            {
                return;
            }

            PumpAndSleep();
        }

        // Timed out — proceed with whatever state the manager currently holds.
        ThrowIfCancellationRequested();
    }
    private bool IsExpectedModeConverged()
    {
        // Any mode other than WindComfort falls through to the resolution check.
        if (_mode == WindCaptureMode.WindComfort)
        {
            return _wind.IsWindComfortStudyComplete;
        }
        return _wind.IsSolverAtTargetResolution;
    }
    private void ThrowIfCancellationRequested()
    {
        if (_isCancellationRequested?.Invoke() == true)
            throw new OperationCanceledException();
    }

    /// <summary>
    /// Pushes a nested DispatcherFrame on the UI thread that a one-shot 20ms timer ends, then
    /// sleeps 20ms on the caller's thread. Without a UI dispatcher only the sleep runs.
    /// </summary>
    internal static void PumpAndSleep()
    {
        System.Windows.Threading.Dispatcher? tUiDispatcher = Application.Current?.Dispatcher;
        if (tUiDispatcher == null)
        {
            Thread.Sleep(20);
            return;
        }

        // Invoke is synchronous, so the calling thread blocks for the full nested frame before its
        // own sleep, giving about 40ms per poll.
        tUiDispatcher.Invoke(() =>
        {
            var tFrame = new System.Windows.Threading.DispatcherFrame();
            // The timer fires on a pool thread; setting Continue to false there is what ends
            // PushFrame.
            using (new System.Threading.Timer(_ => tFrame.Continue = false,
                null, TimeSpan.FromMilliseconds(20), System.Threading.Timeout.InfiniteTimeSpan))
            {
                // Block here until the timer fires — that pumps the UI thread's message loop
                // for 20ms.
                System.Windows.Threading.Dispatcher.PushFrame(tFrame);
            }
        });
        // Brief inter-poll spacing on the caller's thread.
        Thread.Sleep(20);
    }
}
