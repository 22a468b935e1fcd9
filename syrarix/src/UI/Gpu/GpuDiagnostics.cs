using System.Diagnostics;
using Vortice.DXGI;

namespace syrarix.UI.Gpu;

/// <summary>
/// Diagnostics for the GPU viewport: D3D adapter video-memory counters, a
/// rate-limited video-memory headroom check and a GPU lag probe.
/// </summary>
internal static class GpuDiagnostics
{
    /// <summary>
    /// A snapshot of the process-exclusive Local and NonLocal VRAM segments.
    /// </summary>
    internal readonly record struct VideoMemorySample(
        long LocalUsage,
        long LocalBudget,
        long NonLocalUsage,
        long NonLocalBudget)
    {
        public override string ToString() =>
            $"local={LocalUsage >> 20} MB of {LocalBudget >> 20} MB budget, " +
            $"nonLocal={NonLocalUsage >> 20} MB of {NonLocalBudget >> 20} MB budget";
    }

    /// <summary>
    /// Query the shared GPU context adapter's Local (dedicated VRAM,
    /// segment group 0) and NonLocal (shared system memory, segment group 1)
    /// counters. Falls back to the first enumerated adapter when the shared
    /// adapter is unknown. <c>null</c> when no adapter is found, the adapter
    /// does not expose IDXGIAdapter3, or the query fails.
    /// Budget is the OS-granted ceiling.
    /// </summary>
    public static VideoMemorySample? TryQueryVideoMemory()
    {
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            var sharedLuid = AngleContext.SharedAdapterLuid;
            IDXGIAdapter1? adapter = null;
            // Takes the first adapter as a fallback. If a later one matches the shared LUID, it
            // replaces the fallback and the loop stops; every adapter not kept is disposed.
            for (uint i = 0; ; i++)
            {
                var status = factory.EnumAdapters1(i, out var candidate);
                if (!status.Success)
                    break;

                // Stays false when no shared LUID is known, so only the first adapter is kept.
                var isShared = sharedLuid is { } luid && candidate.Description1.Luid.Equals(luid);
                if (adapter is null || isShared)
                {
                    adapter?.Dispose();
                    adapter = candidate;
                    if (isShared)
                        break;
                }
                else
                {
                    candidate.Dispose();
                }
            }

            if (adapter is null)
                return null;

            using (adapter)
            {
                // Adapters without IDXGIAdapter3 cannot report budgets, so the result is null
                // rather than zeros.
                using var adapter3 = adapter.QueryInterfaceOrNull<IDXGIAdapter3>();
                if (adapter3 is null)
                    return null;
                // Node 0 is the only node queried, so on a linked-node adapter the other nodes are
                // not counted.
                var local = adapter3.QueryVideoMemoryInfo(0, MemorySegmentGroup.Local);
                var nonLocal = adapter3.QueryVideoMemoryInfo(0, MemorySegmentGroup.NonLocal);
                return new VideoMemorySample(
                    (long)local.CurrentUsage,
                    (long)local.Budget,
                    (long)nonLocal.CurrentUsage,
                    (long)nonLocal.Budget);
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static string DescribeVideoMemory()
    {
        var memory = TryQueryVideoMemory();
        return memory is null
            ? "videoMemory: unavailable"
            : $"videoMemory: {memory.Value}";
    }

    // Budget-headroom gate: reports whether Local usage stays below a fraction
    // of the OS budget. The adapter is queried at most once per sample interval;
    // in between, the last result is reused.
    private const double HeadroomBudgetFraction = 0.85;
    private const double HeadroomSampleIntervalMs = 500.0;
    private static long _headroomSampledTicks;
    private static bool _headroomLastResult = true;
    private static readonly object _headroomGate = new();
    internal static long HeadroomDeclineCount; // observability: declines since startup

    public static bool HasVideoMemoryHeadroom()
    {
        lock (_headroomGate)
        {
            var now = Stopwatch.GetTimestamp();
            // A stored tick of zero means "never sampled", so the first call always queries the
            // adapter.
            if ((_headroomSampledTicks == 0
                    ? double.PositiveInfinity
                    : (now - _headroomSampledTicks) * 1000.0 / Stopwatch.Frequency) < HeadroomSampleIntervalMs)
            {
                return _headroomLastResult; // rate-limited: reuse the last query
            }

            _headroomSampledTicks = now;
            var memory = TryQueryVideoMemory();
            // No budget/query available: don't constrain.
            _headroomLastResult = memory is not { LocalBudget: > 0 } ||
                                  memory.Value.LocalUsage < memory.Value.LocalBudget * HeadroomBudgetFraction;
            if (!_headroomLastResult)
                Interlocked.Increment(ref HeadroomDeclineCount);
            return _headroomLastResult;
        }
    }

    /// <summary>
    /// GPU lag probe fence. Inserted on the shared ANGLE context and later
    /// polled to measure how long the GPU takes to drain the prior work.
    /// The GL/EGL calls are not cross-thread safe, so the probe must be used
    /// from the thread that renders the GPU viewport.
    /// </summary>
    private static nint _lagFence;
    private static long _lagFenceStartTicks;

    /// <summary>Probe returned while the fence is still pending.</summary>
    public const double LagProbePending = -1.0;
    /// <summary>Probe returned when no shared ANGLE context / fence is active.</summary>
    public const double LagProbeUnavailable = -2.0;

    /// <summary>
    /// Insert a fence on the shared ANGLE context, flush prior work, and record
    /// the start time. Stores the fence and returns true on success. Same-thread only.
    /// </summary>
    public static bool BeginGpuLagProbe()
    {
        var context = AngleContext.TryGetShared();
        if (context is null)
            return false;

        // Only one probe runs at a time: a fence still pending from an earlier begin is dropped
        // and its timing discarded.
        if (_lagFence != nint.Zero)
        {
            context.DeleteFence(_lagFence);
            _lagFence = nint.Zero;
        }

        var fence = context.CreateFence();
        if (fence == nint.Zero)
            return false;

        // The flush sends the fence to the GPU. Without it a later zero-timeout poll could stay
        // pending forever.
        context.FlushGpu();
        _lagFence = fence;
        _lagFenceStartTicks = Stopwatch.GetTimestamp();
        return true;
    }

    /// <summary>
    /// Poll the stored fence (nonblocking, timeout 0). Returns
    /// <see cref="LagProbePending"/> if still pending, or the elapsed
    /// milliseconds and deletes the fence once it completes.
    /// Same-thread only.
    /// </summary>
    public static double TryCompleteGpuLagProbe()
    {
        var context = AngleContext.TryGetShared();
        if (context is null || _lagFence == nint.Zero)
            return LagProbeUnavailable;

        var result = context.WaitForFence(_lagFence, TimeSpan.Zero, flushCommands: false);
        // Only Timeout keeps the fence. Failed and Unsupported also delete it and report
        // unavailable rather than a time.
        if (result == GpuFenceWaitResult.Timeout)
            return LagProbePending;

        // The time is taken at the poll that sees the signal, so the result includes the delay
        // between polls and is an upper bound.
        var ms = (Stopwatch.GetTimestamp() - _lagFenceStartTicks) * 1000.0 / Stopwatch.Frequency;
        context.DeleteFence(_lagFence);
        _lagFence = nint.Zero;
        return result == GpuFenceWaitResult.Signaled ? ms : LagProbeUnavailable;
    }
}
