using System.Drawing;
using syrarix.UI.Core;
using SkiaSharp;

namespace syrarix.UI
{
    /// <summary>
    /// The Windows close glyph (the caption bar's X) drawn centred at a given size, for close and
    /// remove buttons in the plug-in's dialogs.
    /// </summary>
    public sealed class DialogCloseGlyph : Control
    {
        private const string CloseGlyph = "\uE8BB";

        private readonly SKFont _font;
        private readonly SKPaint _paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        private SKColor? _glyphColor;

        public DialogCloseGlyph(float glyphSize)
        {
            _font = new SKFont(ResolveTypeface(), glyphSize) { Subpixel = true, Edging = SKFontEdging.Antialias };
        }

        /// <summary>The glyph colour; the theme's primary text colour when unset.</summary>
        public SKColor GlyphColor
        {
            get => _glyphColor ?? StyleManager.GetColor(ColorKey.TextPrimary);
            set { _glyphColor = value; MarkDirty(); }
        }

        /// <summary>The Windows icon font that holds the glyph, or the default typeface where it is missing.</summary>
        public static SKTypeface ResolveTypeface() =>
            SKTypeface.FromFamilyName("Segoe Fluent Icons") is { } fluent && fluent.FamilyName == "Segoe Fluent Icons"
                ? fluent
                : SKTypeface.FromFamilyName("Segoe MDL2 Assets") ?? SKTypeface.Default;

        public override void Measure(SizeF availableSize)
        {
            float size = _font.Size * 2f;
            DesiredSize = Visible
                ? new SizeF(FixedWidth.GetValueOrDefault(size), FixedHeight.GetValueOrDefault(size))
                : SizeF.Empty;
        }

        public override void Draw(SKCanvas canvas)
        {
            if (!Visible)
                return;
            _paint.Color = GlyphColor;
            float width = _font.MeasureText(CloseGlyph, (SKPaint)null);
            SKFontMetrics metrics = _font.Metrics;
            canvas.DrawText(CloseGlyph, (Bounds.Width - width) * 0.5f,
                (Bounds.Height - metrics.Ascent - metrics.Descent) * 0.5f, _font, _paint);
            IsDirty = false;
        }

        public override void Dispose()
        {
            _font.Dispose();
            _paint.Dispose();
            base.Dispose();
        }
    }
}
