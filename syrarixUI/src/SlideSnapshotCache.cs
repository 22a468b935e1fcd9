using System;
using System.Drawing;
using SkiaSharp;
using syrarix.UI.Core;

namespace syrarix.UI;

// Caches rendered content as an image rasterized at the ambient canvas scale and
// replays it while the scale and logical size stay the same. When content changes
// while an image is cached, the cache is dropped and caching stays off until Arm
// is called.
internal sealed class SlideSnapshotCache : IDisposable
{
    /// <summary>
    /// Linear filtering smooths the small gap between the rounded-up pixel size and the exact
    /// logical rectangle.
    /// </summary>
    private static readonly SKSamplingOptions Sampling = new(SKFilterMode.Linear);

    private SKImage? _image;
    private Size _pixelSize = Size.Empty;
    private SizeF _logicalSize = SizeF.Empty;
    private float _scale = 1f;
    private bool _disabled;

    // Re-enable caching after a content change turned it off.
    public void Arm() => _disabled = false;

    // Replays the cached image when the canvas scale is unchanged from the prepared
    // image, rasterizing it first if needed. Returns false when the caller must
    // render the content itself.
    public bool TryDraw(SKCanvas canvas, float originX, float originY, SizeF logicalSize,
        bool contentDirty, Action<SKCanvas> render)
    {
        if (_disabled) return false;

        // Dirty content with a cached image drops the image and turns caching off until Arm. Dirty
        // content with no image still rasterizes.
        if (_image is not null && contentDirty)
        {
            Invalidate();
            _disabled = true;
            return false;
        }

        if (!EnsureImage(GetCanvasScale(canvas), logicalSize, render))
            return false;

        SKRect rect = new(originX, originY, originX + _logicalSize.Width, originY + _logicalSize.Height);
        canvas.DrawImage(_image!, rect, Sampling);
        return true;
    }

    public void Invalidate()
    {
        _image?.Dispose();
        _image = null;
        _pixelSize = Size.Empty;
        _logicalSize = SizeF.Empty;
        _scale = 1f;
    }

    public void Dispose() => Invalidate();

    private bool EnsureImage(float scale, SizeF logicalSize, Action<SKCanvas> render)
    {
        // An empty or negative size never caches; the caller renders directly.
        if (logicalSize.Width <= 0f || logicalSize.Height <= 0f)
            return false;

        // Rounded up and at least 1 pixel. For example, 100.2×50 logical at scale 2 gives 201×100
        // pixels.
        Size pixelSize = new(
            Math.Max(1, (int)Math.Ceiling(logicalSize.Width * scale)),
            Math.Max(1, (int)Math.Ceiling(logicalSize.Height * scale)));

        if (_image is not null &&
            _pixelSize == pixelSize &&
            _logicalSize == logicalSize &&
            Math.Abs(_scale - scale) <= 0.001f)
        {
            return true;
        }

        // The old image is dropped before the new surface is made, so a failed allocation leaves
        // nothing cached.
        Invalidate();

        using var surface = OffscreenSurfaces.Create(new SKImageInfo(
            pixelSize.Width,
            pixelSize.Height,
            SKColorType.Bgra8888,
            SKAlphaType.Premul));
        if (surface is null)
            return false;

        surface.Canvas.Clear(SKColors.Transparent);
        // The scale is applied here so render draws in logical units while the image holds device
        // pixels.
        surface.Canvas.Scale(scale, scale);
        render(surface.Canvas);
        _image = surface.Snapshot();
        if (_image is null)
            return false;

        _pixelSize = pixelSize;
        _logicalSize = logicalSize;
        _scale = scale;
        return true;
    }

    private static float GetCanvasScale(SKCanvas canvas)
    {
        SKMatrix matrix = canvas.TotalMatrix;
        float scaleX = Math.Abs(matrix.ScaleX);
        float scaleY = Math.Abs(matrix.ScaleY);
        float maxScale = Math.Max(scaleX, scaleY);
        // A degenerate or non-finite matrix falls back to scale 1. Rotation or skew is not
        // accounted for, only the larger axis scale.
        return maxScale <= 0f || float.IsNaN(maxScale) || float.IsInfinity(maxScale)
            ? 1f
            : maxScale;
    }
}
