/*
 * Draws a horizontal progress bar as a rounded track, a vertically graded fill whose width follows
 * Progress, and an optional faint white gloss over the top of the fill. The track color follows
 * the theme's ButtonOff color through StyleManager.ColorChanged until TrackColor is set directly.
 * Each property setter calls MarkDirty so the next Draw reflects the change, and Dispose removes
 * the event subscription.
 */
using SkiaSharp;

namespace syrarix.UI.Core;

public class ProgressBar : Panel
{
    private float _progress;
    private SKColor _trackColor;
    /// <summary>
    /// Set only by the TrackColor setter, and nothing here clears it, so theme updates are ignored
    /// from then on.
    /// </summary>
    private bool _trackColorOverridden;
    private SKColor _fillStartColor = GreenLight;
    private SKColor _fillEndColor   = GreenDark;
    private bool _showHighlight = true;

    private static readonly SKColor GreenLight = new SKColor(0x34, 0xD3, 0x64);
    private static readonly SKColor GreenDark  = new SKColor(0x1C, 0xA0, 0x40);

    public ProgressBar()
    {
        CornerRadius        = 5f;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        FixedHeight         = 16f;
        _trackColor         = StyleManager.GetColor(ColorKey.ButtonOff);
        // This is a static event, so Dispose must remove the handler.
        StyleManager.ColorChanged += OnColorChanged;
    }

    private void OnColorChanged(ColorKey key)
    {
        if (key == ColorKey.ButtonOff && !_trackColorOverridden)
        {
            _trackColor = StyleManager.GetColor(key);
            MarkDirty();
        }
    }

    public float Progress
    {
        get => _progress;
        // Out-of-range values are clamped, so 1.3 becomes 1 and -0.2 becomes 0.
        set { _progress = Math.Clamp(value, 0f, 1f); MarkDirty(); }
    }

    public SKColor TrackColor
    {
        get => _trackColor;
        // Assigning the current color returns early and does not count as an override.
        set { if (_trackColor == value) return; _trackColor = value; _trackColorOverridden = true; MarkDirty(); }
    }

    public SKColor FillStartColor
    {
        get => _fillStartColor;
        set { if (_fillStartColor == value) return; _fillStartColor = value; MarkDirty(); }
    }

    public SKColor FillEndColor
    {
        get => _fillEndColor;
        set { if (_fillEndColor == value) return; _fillEndColor = value; MarkDirty(); }
    }

    public bool ShowHighlight
    {
        get => _showHighlight;
        set { if (_showHighlight == value) return; _showHighlight = value; MarkDirty(); }
    }

    public override void Draw(SKCanvas canvas)
    {
        var trackRect = new SKRect(0, 0, Bounds.Width, Bounds.Height);
        using var trackPaint = new SKPaint { Color = _trackColor, IsAntialias = true };
        canvas.DrawRoundRect(trackRect, CornerRadius, CornerRadius, trackPaint);

        if (_progress > 0f)
        {
            // For example, a 200-wide bar at 0.25 gets a 50-wide fill.
            float filledWidth = Bounds.Width * _progress;
            var fillRect = new SKRect(0, 0, filledWidth, Bounds.Height);

            using var fillPaint = new SKPaint { IsAntialias = true };
            fillPaint.Shader = SKShader.CreateLinearGradient(
                new SKPoint(0, 0),
                new SKPoint(0, Bounds.Height),
                new[] { FillStartColor, FillEndColor }, null, SKShaderTileMode.Clamp);
            canvas.DrawRoundRect(fillRect, CornerRadius, CornerRadius, fillPaint);

            // The rectangle is inset 2 on each side and covers the top 45% of the height.
            var hlRect = new SKRect(2, 2, filledWidth - 2, Bounds.Height * 0.45f);
            // The width is filledWidth minus 4, so the gloss appears only once the fill is wider
            // than 8.
            if (ShowHighlight && hlRect.Width > 4)
            {
                using var hlPaint = new SKPaint { IsAntialias = true };
                hlPaint.Shader = SKShader.CreateLinearGradient(
                    new SKPoint(0, hlRect.Top),
                    new SKPoint(0, hlRect.Bottom),
                    new[] { SKColors.White.WithAlpha(60), SKColors.White.WithAlpha(0) },
                    null, SKShaderTileMode.Clamp);
                // A corner radius 1 smaller keeps the gloss inside the fill's rounded ends.
                canvas.DrawRoundRect(hlRect, CornerRadius - 1f, CornerRadius - 1f, hlPaint);
            }
        }

        // Called last, so the Panel's own drawing lands on top of the bar.
        base.Draw(canvas);
    }

    public override void Dispose()
    {
        StyleManager.ColorChanged -= OnColorChanged;
        base.Dispose();
    }
}
