/*
 * Records the outcome of one GPU frame attempt: flags for rendered, presented, skipped, retry
 * needed and dirty frame retained, plus the total time and the GPU-wait time. The constructor
 * stores each value unchanged and checks no combination of flags.
 */
namespace syrarix.UI.Gpu;

internal readonly struct GpuRenderFrameResult
{
    public GpuRenderFrameResult(
        bool rendered,
        bool presented,
        bool skipped,
        bool needsRetry,
        bool retainDirtyFrame,
        TimeSpan totalDuration,
        TimeSpan gpuWaitDuration)
    {
        Rendered = rendered;
        Presented = presented;
        Skipped = skipped;
        NeedsRetry = needsRetry;
        RetainDirtyFrame = retainDirtyFrame;
        TotalDuration = totalDuration;
        GpuWaitDuration = gpuWaitDuration;
    }

    public bool Rendered { get; }
    public bool Presented { get; }
    public bool Skipped { get; }
    public bool NeedsRetry { get; }
    public bool RetainDirtyFrame { get; }
    public TimeSpan TotalDuration { get; }
    public TimeSpan GpuWaitDuration { get; }
}
