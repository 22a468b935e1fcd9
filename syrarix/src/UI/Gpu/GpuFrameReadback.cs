using SkiaSharp;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace syrarix.UI.Gpu;

internal static class GpuFrameReadback
{
    // Synchronous GPU->CPU readback of a rendered viewport frame (BGRA8).
    // Returns null on any failure.
    public static unsafe SKBitmap? Capture(ID3D11Device device, ID3D11Texture2D source, int width, int height)
    {
        if (device is null || source is null || width <= 0 || height <= 0)
            return null;

        try
        {
            // Staging texture (CPU-readable) matching the render target.
            var desc = new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging,
                BindFlags = BindFlags.None,
                CPUAccessFlags = CpuAccessFlags.Read,
                MiscFlags = ResourceOptionFlags.None,
            };

            // The source is copied into a staging texture because only Staging textures with CPU
            // read access can be mapped. The source must match the given size and BGRA8 format for
            // CopyResource to work.
            using var staging = device.CreateTexture2D(in desc);
            var ctx = device.ImmediateContext;
            ctx.CopyResource(staging, source);

            // Map blocks until the copy is done, which makes this call synchronous with the GPU.
            var mapped = ctx.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
            try
            {
                var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
                var srcPtr = (byte*)mapped.DataPointer;
                var dstPtr = (byte*)bitmap.GetPixels();
                // Source and destination strides are independent: the staging
                // copy's RowPitch may be padded by the GPU, and the bitmap has
                // its own RowBytes.
                var srcStride = (long)mapped.RowPitch;
                // For example, width 1000 copies 4000 bytes per row, even if RowPitch is padded to
                // 4096.
                var rowBytes = (long)width * 4;
                for (var y = 0; y < height; y++)
                {
                    Buffer.MemoryCopy(
                        srcPtr + y * srcStride,
                        dstPtr + y * bitmap.RowBytes,
                        bitmap.RowBytes,
                        rowBytes);
                }

                return bitmap;
            }
            finally
            {
                // Unmap also runs when bitmap creation or the copy throws, so the staging texture
                // is never left mapped.
                ctx.Unmap(staging, 0);
            }
        }
        catch (Exception)
        {
            return null;
        }
    }
}
