/*
 * The contract exposes only Close, so callers need no concrete dialog type.
 */
namespace syrarix.UI;

internal interface ILiveGpuDialog
{
    void Close();
}
