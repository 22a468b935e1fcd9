using System;
using System.Collections.Generic;
using System.Drawing;
using syrarix.UI.Core;
using SkiaSharp;

namespace syrarix.UI;

/// <summary>
/// Drawing vocabulary for the tutorial: the hand-drawn ink (one colour, slight imperfection,
/// ~2 dp strokes), the dim scrim with soft cut-outs, and the annotation card. Everything is
/// computed procedurally from a master fade and per-element animation phases, so the overlay
/// is pure presentation over live layout.
/// </summary>
internal static class TutorialSketch
{
    public const float OutlineStrokeWidth = 1.5f;
    public const float ArrowStrokeWidth = 2.25f;

    /// <summary>Scrim fade-in after activation — deliberately quicker than the element motion.</summary>
    public const float ScrimFadeSeconds = 0.35f;
    public const float PopSeconds = 0.45f;
    public const float ArrowDrawSeconds = 0.55f;
    public const float OutlineTraceSeconds = 0.8f;
    public const float HideSeconds = 0.2f;

    /// <summary>Stagger between successive highlights / callouts.</summary>
    public const float StaggerSeconds = 0.12f;

    /// <summary>Everything has finished appearing by this time after the tour (re)starts.</summary>
    public const float EntrySettleSeconds = 2.0f;

    /// <summary>Inner padding of an annotation card.</summary>
    public const float CardPadding = 8f;
    public const float CardLineGap = 4f;

    public static SKColor Ink(float opacity) =>
        (StyleManager.CurrentTheme.IsDarkMode ? SKColors.White : new SKColor(40, 40, 40)).WithAlpha((byte)Math.Clamp(opacity * 255, 0, 255));

    public static SKColor ScrimColor(float alphaScale)
    {
        var c = StyleManager.GetColor(ColorKey.Scrim);
        // The theme's own alpha is scaled rather than replaced, so alphaScale 0.85 on an alpha of
        // 200 gives 170; the clamp keeps scales above 1 from wrapping the byte.
        return c.WithAlpha((byte)Math.Clamp(c.Alpha * alphaScale, 0, 255));
    }

    /// <summary>Ease-out cubic over a 0..1 progress.</summary>
    public static float EaseOutCubic(float t)
    {
        // Clamping makes negative progress (an element still in its delay) read as 0 and overshoot
        // read as 1; t = 0.5 gives 0.875.
        t = Math.Clamp(t, 0f, 1f);
        var u = 1 - t;
        return 1 - u * u * u;
    }

    /// <summary>Master scrim alpha progress: fast ease-out fade-in after activation.</summary>
    public static float ScrimFade(float elapsed)
        => EaseOutCubic(elapsed / ScrimFadeSeconds);

    /// <summary>Draw-in progress for an element whose animation starts at <paramref name="delay"/>.</summary>
    public static float Draw(float elapsed, float delay, float duration)
        => EaseOutCubic((elapsed - delay) / duration);

    /// <summary>
    /// The soft "pop" used to introduce callouts and block annotations: a card grows from the
    /// boundary of the element it describes and settles at its full size. 0..1 progress, eased
    /// so the overshoot never exceeds full size.
    /// </summary>
    public static float Pop(float elapsed, float delay)
        => EaseOutCubic((elapsed - delay) / PopSeconds);

    public static void DrawOutline(SKCanvas canvas, RectangleF rect, float trim, float opacity)
    {
        // Outlines under 16 units on either side are skipped, which keeps the 6-unit corner radius
        // from collapsing the shape.
        if (trim <= 0f || opacity <= 0f || rect.Width < 16f || rect.Height < 16f) return;

        using var paint = new SKPaint
        {
            Color = Ink(0.7f * opacity),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = OutlineStrokeWidth,
            IsAntialias = true,
        };
        using var path = new SKPath();
        path.AddRoundRect(new SKRoundRect(ToSKRect(rect), 6f, 6f));
        if (trim < 1f)
        {
            // Trim is a fraction of path length from the start, so the outline appears to trace
            // itself as trim rises from 0 to 1.
            using var effect = SKPathEffect.CreateTrim(0f, trim);
            paint.PathEffect = effect;
        }
        canvas.DrawPath(path, paint);
    }

    /// <summary>
    /// Slightly-bowed ink arrow from <paramref name="start"/> to <paramref name="tip"/>,
    /// trimming in along its length. The caller orients it so it points at the target.
    /// </summary>
    public static void DrawFullArrow(SKCanvas canvas, PointF start, PointF tip, float elapsed, float delay, float opacity)
    {
        if (opacity <= 0f) return;
        var bx = tip.X - start.X;
        // Arrows pointing left or less than 24 units to the right are skipped entirely, so callers
        // must put the start left of the tip.
        if (bx < 24f) return; // not horizontal enough to read as an arrow
        var t = Draw(elapsed, delay, ArrowDrawSeconds);
        if (t <= 0f) return;

        var by = tip.Y - start.Y;
        // Control points bow the arrow into a gentle "C" so it isn't a dead-straight line.
        var bow = Math.Clamp(bx * 0.2f, 8f, 26f);
        // Height-independent numbers: with start (0,0), tip (100,40) the bow is 20, so c1 is
        // (35,-16) and the shaft lifts above the start before curving down.
        var c1 = new PointF(start.X + bx * 0.35f, start.Y - bow + by * 0.10f);
        // The vertical weight here reuses ArrowDrawSeconds (0.55) as a plain factor, so changing
        // the draw duration also reshapes the curve.
        var c2 = new PointF(start.X + bx * 0.72f, start.Y + by * ArrowDrawSeconds);

        using var path = new SKPath();
        path.MoveTo(start.X, start.Y);
        path.CubicTo(c1.X, c1.Y, c2.X, c2.Y, tip.X, tip.Y);

        var ink = Ink(0.85f * opacity);
        DrawSketchPath(canvas, path, ArrowStrokeWidth, ink, t);

        // Arrowhead: a small V at the tip, drawn in once the shaft has finished.
        var headT = Draw(elapsed, delay + ArrowDrawSeconds, ArrowDrawSeconds);
        if (headT > 0f)
        {
            // The head is aligned to the tangent at the tip, which for a cubic runs from the
            // second control point to the end point, not along start-to-tip.
            var angle = Math.Atan2(tip.Y - c2.Y, tip.X - c2.X) * 180 / Math.PI;
            canvas.Save();
            canvas.Translate(tip.X, tip.Y);
            canvas.RotateDegrees((float)angle);
            using var head = new SKPath();
            head.MoveTo(0, 0);
            head.LineTo(-11, -6);
            head.MoveTo(0, 0);
            head.LineTo(-9, 7);
            DrawSketchPath(canvas, head, ArrowStrokeWidth, ink, headT);
            canvas.Restore();
        }
    }

    private static void DrawSketchPath(SKCanvas canvas, SKPath path, float strokeWidth, SKColor ink, float trim)
    {
        if (trim <= 0f) return;
        using var shadow = SKImageFilter.CreateDropShadow(
            0f,
            1f,
            OutlineStrokeWidth,
            OutlineStrokeWidth,
            SKColors.Black.WithAlpha(90));
        using var paint = new SKPaint
        {
            Color = ink,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = strokeWidth,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            IsAntialias = true,
            ImageFilter = shadow,
        };
        // At trim 1 or more no path effect is attached, so the full path is drawn as is.
        if (trim < 1f)
        {
            using var effect = SKPathEffect.CreateTrim(0f, trim);
            paint.PathEffect = effect;
            canvas.DrawPath(path, paint);
            return;
        }
        canvas.DrawPath(path, paint);
    }

    /// <summary>
    /// Dim everything in <paramref name="size"/> except the given rounded-rect holes, which stay
    /// at full strength so the app underneath remains readable.
    /// </summary>
    public static void DrawScrim(SKCanvas canvas, SizeF size, IReadOnlyList<RectangleF> holes, float alphaScale)
    {
        canvas.Save();
        foreach (var hole in holes)
        {
            // Degenerate holes are skipped so an empty rect never touches the clip.
            if (hole.Width <= 0f || hole.Height <= 0f) continue;
            // Each hole is removed from the clip before the fill, so the scrim never paints inside
            // a hole; the Save/Restore pair keeps these clips from leaking to later drawing.
            canvas.ClipRoundRect(new SKRoundRect(ToSKRect(hole), 6f, 6f), SKClipOperation.Difference, antialias: true);
        }

        using var paint = new SKPaint
        {
            Color = ScrimColor(alphaScale),
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
        };
        canvas.DrawRect(new SKRect(0, 0, size.Width, size.Height), paint);
        canvas.Restore();
    }

    public static SKFont CreateFont(LabelFont preset, float sizeDelta = 0f)
    {
        var p = StyleManager.GetPreset(preset);
        return new SKFont(StyleManager.GetTypeface(preset, p.Style), p.Size + sizeDelta)
        {
            Subpixel = true,
            Hinting = SKFontHinting.Slight,
            Edging = SKFontEdging.Antialias,
        };
    }

    /// <summary>Greedy word-wrap to <paramref name="maxWidth"/>; explicit but cheap.</summary>
    public static List<string> WrapText(SKFont font, string text, float maxWidth)
    {
        var lines = new List<string>();
        // Null, empty or whitespace-only text yields no lines, so the card shows only its title.
        if (string.IsNullOrWhiteSpace(text)) return lines;

        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var current = string.Empty;
        foreach (var word in words)
        {
            var candidate = current.Length == 0 ? word : current + " " + word;
            // A single word wider than maxWidth is still placed on its own line rather than split,
            // so lines can exceed the width.
            if (current.Length > 0 && font.MeasureText(candidate) > maxWidth)
            {
                lines.Add(current);
                current = word;
            }
            else
            {
                current = candidate;
            }
        }
        if (current.Length > 0) lines.Add(current);
        return lines;
    }

    /// <summary>
    /// Card panel background + outline, title and wrapped body copy.
    /// </summary>
    public static void DrawCard(SKCanvas canvas, RectangleF rect, string title,
        IReadOnlyList<string> bodyLines, SKFont titleFont, SKFont bodyFont, float elapsed, float delay, float opacity)
    {
        var pop = Pop(elapsed, delay);
        var alpha = pop * opacity;
        if (alpha <= 0f) return;

        canvas.Save();
        // Scale about the card's centre and let it rise slightly into place.
        var rise = (1f - pop) * 10f;
        var scale = 0.97f + 0.03f * pop;
        canvas.Translate(rect.Left + rect.Width / 2f, rect.Top + rect.Height / 2f + rise);
        canvas.Scale(scale);
        // The second translate moves the origin back to the card's top-left, so the drawing below
        // uses local 0..width, 0..height coordinates.
        canvas.Translate(-rect.Width / 2f, -rect.Height / 2f);

        var surface = (StyleManager.GetColor(ColorKey.Surface));
        // 242 of 255 leaves the background slightly translucent even at full alpha.
        using (var bg = new SKPaint { Color = surface.WithAlpha((byte)(242 * alpha)), Style = SKPaintStyle.Fill, IsAntialias = true })
            canvas.DrawRoundRect(new SKRect(0, 0, rect.Width, rect.Height), 6f, 6f, bg);

        using (var border = new SKPaint { Color = Ink(0.7f * alpha), Style = SKPaintStyle.Stroke, StrokeWidth = OutlineStrokeWidth, IsAntialias = true })
            canvas.DrawRoundRect(new SKRect(0, 0, rect.Width, rect.Height), 6f, 6f, border);

        var textColor = StyleManager.GetColor(ColorKey.Text);
        using var text = new SKPaint
        {
            Color = textColor.WithAlpha((byte)(textColor.Alpha * alpha)),
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
        };
        var x = CardPadding;
        // Text is drawn on its baseline, so the first baseline sits one font size below the
        // padding.
        var y = CardPadding + titleFont.Size;

        canvas.DrawText(title, x, y, SKTextAlign.Left, titleFont, text);
        foreach (var line in bodyLines)
        {
            y += bodyFont.Size + CardLineGap;
            canvas.DrawText(line, x, y, SKTextAlign.Left, bodyFont, text);
        }
        canvas.Restore();
    }

    /// <summary>Natural size of a card holding <paramref name="title"/> and wrapped body text.</summary>
    public static SizeF MeasureCard(SKFont titleFont, SKFont bodyFont, string title, IReadOnlyList<string> bodyLines)
    {
        var widest = titleFont.MeasureText(title);
        foreach (var line in bodyLines)
            widest = Math.Max(widest, bodyFont.MeasureText(line));
        // This must mirror the baseline stepping in DrawCard; one title and two body lines at
        // 12/10 with gap 4 give 12 + 2*14 = 40, plus 16 padding and 2 spare = 58.
        var height = titleFont.Size + bodyLines.Count * (bodyFont.Size + CardLineGap);
        return new SizeF(widest + CardPadding * 2, height + CardPadding * 2 + 2f);
    }

    public static SKRect ToSKRect(RectangleF rect)
        => new(rect.Left, rect.Top, rect.Right, rect.Bottom);
}
