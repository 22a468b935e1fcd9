using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Rhino;
using Rhino.UI.Controls;
using syrarix.Data;
using syrarix.UI.Core;

namespace syrarix.UI;

/// <summary>
/// One WPF render tick per DWM composition. The compositor clock paces the
/// loop at the real composition rate; DwmFlush and a 60 Hz timer are the
/// fallbacks.
/// </summary>
internal static class SkiaFrameClock
{
    /// <summary>
    /// Read and written on the dispatcher thread only; TickCore iterates a snapshot so a control
    /// may unhook itself during its own tick.
    /// </summary>
    private static readonly List<SyrarixSkiaControl> _hooked = new();
    private static readonly List<System.Action> _afterNextTick = new();
    private static TimeSpan? _lastTickTime;
    private static readonly Stopwatch _clock = Stopwatch.StartNew();
    private static System.Windows.Threading.Dispatcher? _dispatcher;
    /// <summary>
    /// Bumped on every start and stop, so a pacer thread or queued tick from an earlier run sees a
    /// mismatch and does nothing.
    /// </summary>
    private static int _generation;

    /// <summary>
    /// Generation of the tick posted to the dispatcher and not yet finished;
    /// zero while no tick is pending.
    /// </summary>
    private static int _tickPending;
    private static volatile bool _running;

    /// <summary>
    /// Reset to true on every start, so a clock that failed once is tried again after the loop
    /// restarts.
    /// </summary>
    private static volatile bool _compositorClockAvailable = true;
    private static int _consecutiveClockTimeouts;
    /// <summary>
    /// The BeginInvoke handed to the dispatcher each DWM frame, kept so a frame
    /// starved past its edge can be promoted.
    /// </summary>
    private static System.Windows.Threading.DispatcherOperation? _queuedTick;
    /// <summary>
    /// Stamped when every tick finishes, even one that threw; promotion measures starvation from
    /// this point.
    /// </summary>
    private static long _lastTickEndTimestamp;
    /// <summary>
    /// A pending tick counts as starved once this long has passed since the last tick ended, about
    /// one and a half frames at 60 Hz.
    /// </summary>
    private const double StarvedTickPromotionMs = 25.0;
    private const double TimerPacingMs = 1000.0 / 60.0;
    /// <summary>
    /// A composition wait that returns faster than this is treated as not blocking at all, and the
    /// timer takes over pacing.
    /// </summary>
    private const double NonBlockingReturnMs = 1.0;
    /// <summary>
    /// Timeouts are normal while the screen is idle, so only three in a row end use of the
    /// compositor clock.
    /// </summary>
    private const int ClockTimeoutsBeforeFallback = 3;

    /// <summary>Ticks delivered.</summary>
    internal static long TickCount;
    internal static long TimerPacedTickCount;
    internal static volatile bool ForceTimerPacingForTests;

    internal static bool IsRunning => _running;

    internal static int HookedCount => _hooked.Count;

    public static void Hook(SyrarixSkiaControl control)
    {
        if (!_hooked.Contains(control))
        {
            _hooked.Add(control);
        }
        EnsureRunning(control.Dispatcher);
    }

    public static void Unhook(SyrarixSkiaControl control)
    {
        // The running pacer notices an empty hook list on its next tick,
        // so the thread needs no explicit signal.
        _hooked.Remove(control);
    }

    /// <summary>
    /// Schedules <paramref name="action"/> to run once after the next rendered
    /// frame, waking the loop if necessary.
    /// </summary>
    public static void AfterNextTick(System.Action action, System.Windows.Threading.Dispatcher dispatcher)
    {
        _afterNextTick.Add(action);
        EnsureRunning(dispatcher);
    }

    public static bool IsHooked(SyrarixSkiaControl control)
    {
        return _hooked.Contains(control);
    }

    private static void EnsureRunning(System.Windows.Threading.Dispatcher dispatcher)
    {
        // The latest dispatcher always wins, even when the loop is already running.
        _dispatcher = dispatcher;
        if (_running)
        {
            return;
        }
        _running = true;
        _compositorClockAvailable = true;
        _consecutiveClockTimeouts = 0;
        // The new thread captures this generation; Stop and later starts bump it, so an older
        // thread cannot keep posting ticks.
        var generation = Interlocked.Increment(ref _generation);
        var thread = new Thread(() => PacerLoop(generation))
        {
            IsBackground = true,
            Name = "syrarix Skia frame clock",
            Priority = ThreadPriority.AboveNormal
        };
        thread.Start();
    }

    private static void Stop()
    {
        _running = false;
        Interlocked.Increment(ref _generation);
        _lastTickTime = null;
    }

    /// <summary>
    /// Runs on its own thread. Each pass waits for a frame, then posts at most one tick; a loop
    /// whose generation is out of date exits without posting.
    /// </summary>
    private static void PacerLoop(int generation)
    {
        var lastWake = Stopwatch.GetTimestamp();
        while (_running && generation == Volatile.Read(ref _generation))
        {
            WaitForCompositorFrame(ref lastWake);
            if (!_running || generation != Volatile.Read(ref _generation))
            {
                break;
            }
            // A starved tick still holds the dispatcher: posting a second one only
            // gives it a duplicate competitor, so the pending frame is promoted
            // instead and runs at Render.
            if (Interlocked.CompareExchange(ref _tickPending, generation, 0) != 0)
            {
                PromoteStarvedTick();
                continue;
            }
            var dispatcher = _dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted)
            {
                // Clears the pending slot only if this generation claimed it, so a newer run's
                // claim is left alone.
                Interlocked.CompareExchange(ref _tickPending, 0, generation);
                _running = false;
                break;
            }
            try
            {
                // Background priority: input and layout work run ahead of the tick.
                _queuedTick = dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new System.Action(() => Tick(generation)));
            }
            catch (Exception)
            {
                Interlocked.CompareExchange(ref _tickPending, 0, generation);
                _running = false;
                break;
            }
        }
    }

    /// <summary>
    /// Paces the loop to the DWM composition rate when it can, and falls back to
    /// a plain 60 Hz timer when it cannot. The compositor clock wait returns once
    /// per composition tick; DwmFlush is the fallback while the clock is unavailable.
    /// </summary>
    private static void WaitForCompositorFrame(ref long lastWake)
    {
        var started = Stopwatch.GetTimestamp();
        var clockAccepted = false;
        if (!ForceTimerPacingForTests && _compositorClockAvailable)
        {
            try
            {
                // A count of zero with no handles waits only on the compositor clock, for up to
                // 100 ms.
                var wait = NativeMethods.DCompositionWaitForCompositorClock(0, IntPtr.Zero, 100);
                if (wait == NativeMethods.WAIT_OBJECT_0)
                {
                    _consecutiveClockTimeouts = 0;
                    clockAccepted = true;
                }
                else if (wait == NativeMethods.WAIT_TIMEOUT)
                {
                    // No composition inside the window: normal while idle.
                    // A stuck clock still falls back after a few in a row.
                    if (++_consecutiveClockTimeouts >= ClockTimeoutsBeforeFallback)
                    {
                        _compositorClockAvailable = false;
                    }
                }
                else
                {
                    _compositorClockAvailable = false;
                }
            }
            catch (Exception)
            {
                _compositorClockAvailable = false;
            }
        }
        // DwmFlush is used only when no timeout is in progress, so an idle screen is paced by the
        // timer instead of a flush that might block.
        if (!clockAccepted && !ForceTimerPacingForTests && _consecutiveClockTimeouts == 0)
        {
            try
            {
                NativeMethods.DwmFlush();
                clockAccepted = true;
            }
            catch (Exception) { }
        }
        var waitedMs = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
        var sinceWakeMs = (Stopwatch.GetTimestamp() - lastWake) * 1000.0 / Stopwatch.Frequency;
        // Worked number: the composition wait returns in 0.3 ms and 4 ms have passed since the
        // last wake, so the thread sleeps ceil(16.67 - 4) = 13 ms.
        if (!clockAccepted || waitedMs < NonBlockingReturnMs)
        {
            // The composition waits failed or returned at once: keep the
            // 60 Hz cap with a timer.
            var remainingMs = TimerPacingMs - sinceWakeMs;
            // Sleeps of half a millisecond or less are skipped, since Sleep works in whole
            // milliseconds.
            if (remainingMs > 0.5)
            {
                Thread.Sleep((int)Math.Ceiling(remainingMs));
            }
            Interlocked.Increment(ref TimerPacedTickCount);
        }
        lastWake = Stopwatch.GetTimestamp();
    }

    private static void Tick(int generation)
    {
        try
        {
            if (_running && generation == Volatile.Read(ref _generation))
            {
                TickCore();
            }
        }
        finally
        {
            Volatile.Write(ref _lastTickEndTimestamp, Stopwatch.GetTimestamp());
            // Releases the slot only if it still holds this tick's generation, so the pacer can
            // post the next one.
            Interlocked.CompareExchange(ref _tickPending, 0, generation);
        }
    }

    /// <summary>
    /// Raises the still-queued frame tick ahead of starved Background work.
    /// Status guards the race where the dispatcher opened the tick between the
    /// check in the pacer loop and here.
    /// </summary>
    private static void PromoteStarvedTick()
    {
        var op = _queuedTick;
        // Only a tick still queued at Background priority is raised. Once it is running or has
        // already been promoted, changing it has no effect.
        if (op == null
            || op.Status != System.Windows.Threading.DispatcherOperationStatus.Pending
            || op.Priority != System.Windows.Threading.DispatcherPriority.Background)
        {
            return;
        }
        var sinceTickEndMs = (Stopwatch.GetTimestamp()
            - Volatile.Read(ref _lastTickEndTimestamp)) * 1000.0 / Stopwatch.Frequency;
        if (sinceTickEndMs < StarvedTickPromotionMs)
        {
            return;
        }
        op.Priority = System.Windows.Threading.DispatcherPriority.Render;
        if (StutterTrace.Enabled)
        {
            StutterTrace.Emit("clock.promote", sinceTickEndMs, null);
        }
    }

    private static void TickCore()
    {
        Interlocked.Increment(ref TickCount);
        var now = _clock.Elapsed;
        // The first tick after a start reports a zero delta, so time spent stopped never shows up
        // as one long animation step.
        var delta = _lastTickTime.HasValue ? (float)(now - _lastTickTime.Value).TotalSeconds : 0f;
        if (delta < 0f)
        {
            delta = 0f;
        }
        _lastTickTime = now;

        if (StutterTrace.Enabled)
        {
            StutterTrace.Emit("clock.tick", delta * 1000.0, _hooked.Count.ToString());
        }

        // Zero-length frames are not reported as cadence, but animations still tick with a delta
        // of zero.
        if (delta > 0f)
        {
            AnimationManager.Instance.ReportFrameCadence(TimeSpan.FromSeconds(delta));
        }
        AnimationManager.Instance.Tick(delta);

        foreach (var control in _hooked.ToArray())
        {
            control.OnFrameClockTick();
        }

        // One-shot callbacks run after this frame's controls have rendered.
        if (_afterNextTick.Count > 0)
        {
            // The callbacks are copied and the list cleared first, so a callback that schedules
            // another runs it after the next frame, not in this loop.
            var callbacks = _afterNextTick.ToArray();
            _afterNextTick.Clear();
            foreach (var callback in callbacks)
            {
                try
                {
                    callback();
                }
                catch (Exception)
                {
                }
            }
        }

        // The loop stops only when no control is hooked and no callback is waiting; Hook or
        // AfterNextTick starts it again.
        if (_hooked.Count == 0 && _afterNextTick.Count == 0)
        {
            Stop();
        }
    }

    private static class NativeMethods
    {
        public const uint WAIT_OBJECT_0 = 0;
        public const uint WAIT_TIMEOUT = 0x00000102;

        [DllImport("dcomp.dll", ExactSpelling = true)]
        public static extern uint DCompositionWaitForCompositorClock(
            uint count,
            IntPtr handles,
            uint timeoutInMs);

        [DllImport("dwmapi.dll", ExactSpelling = true)]
        public static extern int DwmFlush();
    }
}
