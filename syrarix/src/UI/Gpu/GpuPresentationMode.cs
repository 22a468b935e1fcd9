/*
 * Two presentation paths; an unset field defaults to D3DImage.
 */
namespace syrarix.UI.Gpu;

internal enum GpuPresentationMode
{
    D3DImage,
    ReadbackBitmap
}
