using System;
using Rhino.Display;

namespace syrarix.Exporters.Report.ResultFetching;

/// <summary>
/// Mode-specific fetcher for sunlight analyses. Drives the manager's time bindings to the
/// target per-page inputs, then waits for the manager to become idle
/// (<see cref="SunlightManager.WaitUntilIdle"/>) before capturing the viewport.
/// </summary>
internal sealed class SunlightResultFetcher : IAnalysisResultFetcher
{
    private readonly SunlightManager _sun;
    private readonly SunlightCaptureMode _mode;
    private readonly int _waitTimeoutMs;
    private readonly Func<bool>? _isCancellationRequested;

    internal SunlightResultFetcher(
        SunlightManager sun,
        SunlightCaptureMode mode,
        int waitTimeoutMs = 10_000,
        Func<bool>? isCancellationRequested = null)
    {
        _sun = sun;
        _mode = mode;
        _waitTimeoutMs = waitTimeoutMs;
        _isCancellationRequested = isCancellationRequested;
    }

    public AnalysisPageResult Capture(CaptureRequest request)
    {
        ThrowIfCancellationRequested();
        ApplyDateBindings(request.Date, request.Duration);

        // Let the manager settle at the new bindings before capture.
        _sun.WaitUntilIdle(_waitTimeoutMs);
        ThrowIfCancellationRequested();

        string viewportFile = ReportHelpers.ReportCaptureViewportToFile(request.View, default, request.ApplyWatermark);
        ThrowIfCancellationRequested();

        return new AnalysisPageResult(
            date: request.Date,
            duration: request.Duration,
            bitmapPath: viewportFile,
            eventName: request.EventName,
            statistics: _sun.LatestStatistics?.Items,
            valueRange: null);
    }
    private void ThrowIfCancellationRequested()
    {
        if (_isCancellationRequested?.Invoke() == true)
            throw new OperationCanceledException();
    }
    private void ApplyDateBindings(DateTime date, int duration)
    {
        switch (_mode)
        {
            case SunlightCaptureMode.SingleShadowHour:
                // Only the shadow hour is set; the start and end hour bindings keep their earlier
                // values in this mode.
                _sun.StartMonth.CurrentValue = date.Month;
                _sun.StartDay.CurrentValue = date.Day;
                _sun.ShadowHour.CurrentValue = date.Hour;
                break;

            default:
                // Start month/day/hour from the page date, end hour advanced by the page's duration.
                _sun.StartMonth.CurrentValue = date.Month;
                _sun.StartDay.CurrentValue = date.Day;
                _sun.StartHour.CurrentValue = date.Hour;
                // Not wrapped at midnight: date.Hour 20 with duration 6 gives an end hour of 26.
                _sun.EndHour.CurrentValue = date.Hour + duration;
                break;
        }
    }
}
