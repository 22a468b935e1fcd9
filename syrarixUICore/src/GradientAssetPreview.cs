/*
 * Draws a gradient swatch as a rounded rectangle, over a grey checkerboard when any stop has alpha
 * below 255. Draw builds the horizontal linear shader lazily from stops sorted by position and
 * rebuilds it only when the width changes. Stepped gradients get a repeated color at each stop so
 * colors change sharply. Dispose releases the shader and paint.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using syrarix.Data;
using SkiaSharp;

namespace syrarix.UI.Core;

internal sealed class GradientAssetPreview : Panel
{
    private GradientBinding _gradient;
    private readonly SKPaint _paint;
    private SKShader? _shader;
    private float _width;
    private readonly bool _hasTransparency;

    public GradientAssetPreview(GradientBinding gradient)
    {
        _gradient = gradient;
        _paint = new SKPaint { IsAntialias = true };
        // Worked out once here, so later edits to stop alpha do not change whether the
        // checkerboard draws.
        _hasTransparency = _gradient.Stops.Any(stop => stop.Color.A < 255);
    }

    public override void Draw(SKCanvas canvas)
    {
        if (!Visible || Bounds.Width <= 0 || Bounds.Height <= 0)
            return;

        var rect = new SKRect(0, 0, Bounds.Width, Bounds.Height);
        // The shader's end points are in pixels along the width, so only a width change needs a
        // rebuild.
        if (_shader is null || _width != Bounds.Width)
        {
            _shader?.Dispose();
            var colors = new List<SKColor>();
            var positions = new List<float>();
            var sortedStops = _gradient.Stops.OrderBy(stop => stop.Position).ToArray();
            for (int i = 0; i < sortedStops.Length; i++)
            {
                if (_gradient.Stepped && i > 0)
                {
                    var previous = sortedStops[i - 1].Color;
                    colors.Add(new(previous.R, previous.G, previous.B, previous.A));
                    positions.Add(sortedStops[i].Position);
                }
                var color = sortedStops[i].Color;
                colors.Add(new(color.R, color.G, color.B, color.A));
                positions.Add(sortedStops[i].Position);
            }
            // Clamp tile mode extends the first and last colors beyond the stop range.
            _shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(Bounds.Width, 0),
                colors.ToArray(), positions.ToArray(), SKShaderTileMode.Clamp);
            _width = Bounds.Width;
        }

        canvas.Save();
        using var round = new SKRoundRect(rect, 4);
        // Antialiased clip to a 4-pixel corner radius; both the checkerboard and the gradient are
        // clipped to it.
        canvas.ClipRoundRect(round, SKClipOperation.Intersect, true);
        _paint.Shader = null;
        if (_hasTransparency)
        {
            _paint.Color = new SKColor(105, 105, 105);
            canvas.DrawRect(rect, _paint);
            _paint.Color = new SKColor(135, 135, 135);
            // Light 8-pixel cells on a dark base; every other row is shifted by 8. Example: y = 8
            // starts x at 1 % 2 × 8 = 8, and y = 16 starts at 0.
            for (float y = 0; y < Bounds.Height; y += 8)
                for (float x = y / 8 % 2 * 8; x < Bounds.Width; x += 16)
                    canvas.DrawRect(x, y, 8, 8, _paint);
        }
        // Opaque white, so the paint's alpha does not fade the shader's colors.
        _paint.Color = SKColors.White;
        _paint.Shader = _shader;
        canvas.DrawRect(rect, _paint);
        // The shader is taken off the paint once drawn; it stays owned by _shader for reuse and
        // disposal.
        _paint.Shader = null;
        canvas.Restore();
    }

    public override void Dispose()
    {
        // Guards against a second Dispose freeing the shader and paint twice.
        if (IsDisposed)
            return;
        _shader?.Dispose();
        _paint.Dispose();
        base.Dispose();
    }
}
