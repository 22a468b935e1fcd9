/*
 * Four wait outcomes; an unset value reads as Signaled, not Failed.
 */
namespace syrarix.UI.Gpu;

internal enum GpuFenceWaitResult
{
    Signaled,
    Timeout,
    Failed,
    Unsupported
}
