using System;
using System.Diagnostics;
using System.Threading;
using syrarix.Data;
using syrarix.UI.Core;
using Rhino;

namespace syrarix.Utils;

/// <summary>
/// Coalesces viewport redraw requests and rate-limits them. Always marshals through
/// <see cref="RhinoApp.InvokeOnUiThread"/>.
/// </summary>
internal static class AnalysisViewportUpdateScheduler
{
    /// <summary>
    /// About 30 fps between redraws in normal mode.
    /// </summary>
    private const int NormalRedrawIntervalMs = 33;
    private const int UiIdlePollMs = 8;

    private static readonly object _sync = new();
    private static long _lastRedrawTicks;
    private static bool _redrawQueued;
    private static Action? _pendingBeforeRedraw;
    private static Timer? _redrawTimer;
    private static bool _valueLabelRefreshQueued;
    // Monotonic timestamp set when a redraw is queued; the UI continuation reads it back
    // so we can report the dispatch delay in the stutter trace.
    private static long _redrawQueuedTicks;

    /// <summary>
    /// When true, the UI progression animations are stale or actively dragging. Expensive
    /// analysis work should keep the viewport display conduits current, then yield the
    /// compositor slot so UI animation keeps at least its degraded frame rate.
    /// </summary>
    public static bool IsUiPriorityActive
    {
        get
        {
            AnimationManager animationManager = AnimationManager.Instance;
            return animationManager.HasActive || animationManager.IsDegraded;
        }
    }

    /// <summary>
    /// Rate-gates analysis-side Rhino presentation. The default path keeps analysis at
    /// 24 fps; while UI animation is stale it drops to ~10 fps.
    /// </summary>
    public static bool ShouldRunAnalysisPresentation(
        ref long lastPresentationTicks,
        int normalFps = 24)
    {
        const int UiPriorityPresentationFps = 10;
        // A caller's normalFps is ignored while UI priority is active; the value is clamped to at
        // least 1.
        int fps = IsUiPriorityActive ? UiPriorityPresentationFps : Math.Max(1, normalFps);
        long now = Stopwatch.GetTimestamp();
        long last = Volatile.Read(ref lastPresentationTicks);
        if (last != 0)
        {
            double sinceMs = (now - last) * 1000.0 / Stopwatch.Frequency;
            // Passes at 75% of the frame interval, so jittery callers are not dropped; at 24 fps
            // anything at or after 31.25 ms passes.
            if (sinceMs < 0.75 * (1000.0 / fps))
            {
                if (StutterTrace.Enabled)
                    StutterTrace.Emit("present.skip", sinceMs, fps.ToString());
                return false;
            }

            if (StutterTrace.Enabled)
                StutterTrace.Emit("present.pass", sinceMs, fps.ToString());
        }

        Volatile.Write(ref lastPresentationTicks, now);
        return true;
    }

    /// <summary>
    /// Rate-gates progressive grid conduit publishes to the same UI-priority presentation
    /// budget as Rhino overlays.
    /// </summary>
    public static bool ShouldPublishProgressiveDisplay(ref long lastPublishTicks, bool force = false)
    {
        if (force)
        {
            // A forced publish still stamps the time, so the next unforced publish is measured
            // from it.
            Volatile.Write(ref lastPublishTicks, Stopwatch.GetTimestamp());
            return true;
        }

        return ShouldRunAnalysisPresentation(ref lastPublishTicks);
    }

    /// <summary>
    /// Brief polling wait while UI animations are active. Returns once they settle, the
    /// token is cancelled or the timeout elapses.
    /// </summary>
    public static void WaitForUiIdleOrTimeout(CancellationToken token, int timeoutMs = 140)
    {
        if (!IsUiPriorityActive)
            return;

        Stopwatch sw = Stopwatch.StartNew();
        while (!token.IsCancellationRequested &&
               IsUiPriorityActive &&
               sw.ElapsedMilliseconds < timeoutMs)
        {
            Thread.Sleep(UiIdlePollMs);
        }
    }

    public static void RequestRedraw(Action? beforeRedraw = null, bool force = false, bool refreshValueLabel = false)
    {
        lock (_sync)
        {
            // The flags and callbacks are merged before the queued check, so requests made while a
            // redraw is pending still ride along with it.
            _valueLabelRefreshQueued |= refreshValueLabel;
            if (beforeRedraw != null)
                _pendingBeforeRedraw += beforeRedraw;

            if (_redrawQueued)
                return;

            _redrawQueued = true;
            // A forced request dispatches at once only when no redraw is already queued; it cannot
            // speed up a pending timer.
            int delayMs = force ? 0 : GetRedrawDelayMsLocked();
            if (delayMs > 0)
            {
                _redrawTimer?.Dispose();
                _redrawTimer = new Timer(_ => QueueRedrawOnUiThread(), null, delayMs, Timeout.Infinite);
                return;
            }
        }

        QueueRedrawOnUiThread();
    }

    public static bool IsLiveDisplayLoopActive =>
        WindConduit.IsSimulationRefreshActive || (SyrarixData.InspectConduit?.IsAnimating ?? false);

    /// <summary>
    /// Coalesce value-label updates into the next viewport redraw. While a live
    /// display loop is running, the queued refresh is left to that loop unless forced.
    /// </summary>
    public static void RequestValueLabelRefresh(bool force = false)
    {
        lock (_sync)
        {
            // Returns early when a refresh is already pending, which means a later forced call
            // will not trigger a redraw.
            if (_valueLabelRefreshQueued)
                return;

            _valueLabelRefreshQueued = true;
        }

        // While a live loop runs, the loop is expected to call ConsumePendingValueLabelRefresh
        // itself.
        if (!force && IsLiveDisplayLoopActive)
            return;

        RequestRedraw(null, force);
    }

    public static void ConsumePendingValueLabelRefresh()
    {
        bool refresh;

        lock (_sync)
        {
            refresh = _valueLabelRefreshQueued;
            if (refresh)
                _valueLabelRefreshQueued = false;
        }

        if (refresh)
            InvokeValueLabelRefresh();
    }

    private static void InvokeValueLabelRefresh()
    {
        ValueLabelMouseCallback? callback = SyrarixData.MouseCallback;
        if (callback is { Enabled: true })
            callback.UpdateLabel();
    }

    /// <summary>
    /// Overlay-only scheduler path. During a live display loop, run the callback directly
    /// and skip the redraw; the loop presents the overlay.
    /// </summary>
    public static void RequestOverlayRedraw(Action? beforeRedraw = null, bool force = false)
    {
        // Calls beforeRedraw straight away on the caller's thread, not on the UI thread.
        if (IsLiveDisplayLoopActive)
        {
            beforeRedraw?.Invoke();
            return;
        }

        RequestRedraw(beforeRedraw, force);
    }

    private static int GetRedrawDelayMsLocked()
    {
        const int UiPriorityRedrawIntervalMs = 100; // 10 fps while UI animation is active

        int intervalMs = IsUiPriorityActive
            ? UiPriorityRedrawIntervalMs
            : NormalRedrawIntervalMs;
        long last = _lastRedrawTicks;
        if (last == 0)
            return 0;

        double elapsedMs = (Stopwatch.GetTimestamp() - last) * 1000.0 / Stopwatch.Frequency;
        // Returns the time left in the interval; for example 33 ms minus 20 ms elapsed gives a 13
        // ms delay, and 0 when overdue.
        return Math.Max(0, intervalMs - (int)elapsedMs);
    }

    private static void QueueRedrawOnUiThread()
    {
        Volatile.Write(ref _redrawQueuedTicks, Stopwatch.GetTimestamp());
        RhinoApp.InvokeOnUiThread(FlushRedraw);
    }

    private static void FlushRedraw()
    {
        if (StutterTrace.Enabled)
        {
            long queued = Volatile.Read(ref _redrawQueuedTicks);
            if (queued != 0)
            {
                StutterTrace.Emit(
                    "redraw.dispatch",
                    (Stopwatch.GetTimestamp() - queued) * 1000.0 / Stopwatch.Frequency);
            }
        }

        Action? beforeRedraw;
        lock (_sync)
        {
            // State is reset under the lock before the callbacks run, so requests made during the
            // callbacks queue a new redraw instead of being lost.
            _redrawTimer?.Dispose();
            _redrawTimer = null;
            _redrawQueued = false;
            _lastRedrawTicks = Stopwatch.GetTimestamp();
            beforeRedraw = _pendingBeforeRedraw;
            _pendingBeforeRedraw = null;
        }

        long start = StutterTrace.Enabled ? Stopwatch.GetTimestamp() : 0;

        beforeRedraw?.Invoke();
        ConsumePendingValueLabelRefresh();
        RhinoDoc.ActiveDoc?.RedrawFast();

        if (StutterTrace.Enabled)
        {
            StutterTrace.Emit("redraw.fast", (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency);
        }
    }
}
