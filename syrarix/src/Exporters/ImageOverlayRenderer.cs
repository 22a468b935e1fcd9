/*
 * Composites a captured image with an optional statistics panel to its right and an optional
 * colour-ramp legend below it, returning a new bitmap the caller owns. Render and GetOutputSize
 * use the same size arithmetic: the capture width plus the stats column, and the taller of the
 * capture-plus-legend band or the stats panel plus margins. Each overlay block is drawn by
 * DrawSupersampled, which renders the block into an enlarged offscreen surface and downsamples it
 * into place. The legend dispatches on the descriptor's Variant to one of four drawing routines
 * that share DrawTitle, DrawGradientStrip and DrawMultilineText. ComputeLegendHeight and
 * ComputeStatsHeight size the canvas, so they must agree with what the drawing routines lay out.
 * RenderPreview shrinks both the capture and the overlays to a bounded size, and RenderLegendPanel
 * draws the legend on its own.
 */
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using SkiaSharp;
using syrarix.Data.Statistics;

namespace syrarix.Exporters;

internal static class ImageOverlayRenderer
{
    /// <summary>
    /// Margin subtracted from MaxPreviewDimension in RenderPreview, so the longest side of a
    /// preview stays below the cap by this amount.
    /// </summary>
    private const int Pad = 16;
    /// <summary>
    /// Base width of the stats column added to the right of the capture. Like every size here it is
    /// multiplied by overlayScale and rounded before use.
    /// </summary>
    private const int StatsPanelW = 320;
    /// <summary>
    /// Base legend width. Render and RenderLegendPanel cap it to the capture width minus one margin
    /// cell on each side.
    /// </summary>
    private const int LegendW = 320;
    /// <summary>
    /// Default factor by which overlay blocks are enlarged offscreen before being downsampled into
    /// the output.
    /// </summary>
    private const float OverlaySupersample = 2.0f;

    /// <summary>
    /// Also used as the margin unit ("cell") around both panels once it is scaled and rounded. For
    /// example, overlayScale 1.5 gives a 24 px cell.
    /// </summary>
    private const float LegendCellHeight = 16f;
    private const float LegendTitleSize = 11f;
    private const float LegendNumberSize = 9f;
    private const float LegendSubSize = 9f;
    private const float LegendTitleGap = 6f;
    private const float LegendLabelGap = 6f;
    /// <summary>
    /// ComputeStatsHeight sums the header height, the row heights and the gaps between rows. Three
    /// rows at scale 1 give 18 + 3·22 + 2·2 = 88.
    /// </summary>
    private const float StatsRowHeight = 22f;
    private const float StatsRowSpacing = 2f;
    private const float StatsHeaderHeight = 18f;
    private const float StatsLabelSize = 11f;
    private const float StatsBarCornerRadius = 3f;
    private const float StatsBarVPad = 4f;
    private const float StatsBarGap = 4f;
    private const float StatsColumnGap = 6f;

    // Shadow Hours colour ramps.
    private static readonly SKColor ShadowMorningColor = new SKColor(121, 106, 177);
    /// <summary>
    /// Both shadow ramps start from white and step toward their colour in DrawLegendShadowTwoTone.
    /// </summary>
    private static readonly SKColor ShadowAfternoonColor = new SKColor(230, 137, 131);

    /// <summary>
    /// The longest side of a preview is kept at or below 1536 − Pad = 1520 px.
    /// </summary>
    internal const int MaxPreviewDimension = 1536;

    /// <summary>
    /// Returns a render that fits the preview cap, and reports through captureWidth/captureHeight
    /// how large the capture region is inside it. Previews are always rendered with a supersample
    /// factor of 1.
    /// </summary>
    internal static SKBitmap RenderPreview(SKBitmap capture, bool addStats, bool addLegend,
        bool transparentBackground, AnalysisDescriptor descriptor, float overlayScale,
        out int captureWidth, out int captureHeight)
    {
        var full = GetOutputSize(capture, addStats, addLegend, descriptor, overlayScale);
        // Scales by the full output size, panels included, and never enlarges. For example, a
        // 3040×2000 full output gives 1520/3040 = 0.5.
        var previewScale = System.Math.Min(1f,
            (MaxPreviewDimension - Pad) / (float)System.Math.Max(full.width, full.height));
        // Floored, then clamped to at least 1, so a very small scale never produces a zero-sized
        // bitmap.
        captureWidth = System.Math.Max(1, (int)System.Math.Floor(capture.Width * previewScale));
        captureHeight = System.Math.Max(1, (int)System.Math.Floor(capture.Height * previewScale));
        // With no reduction needed, the reported size equals the original capture and the original
        // bitmap is rendered directly.
        if (previewScale >= 1f)
        {
            return Render(capture, addStats, addLegend, transparentBackground, descriptor, overlayScale, 1f);
        }

        // Resamples with the Mitchell cubic filter. A null result means the allocation failed and
        // is turned into an exception.
        var previewCapture = capture.Resize(
            new SKImageInfo(captureWidth, captureHeight, capture.ColorType, capture.AlphaType),
            new SKSamplingOptions(SKCubicResampler.Mitchell));
        if (previewCapture == null) throw new System.InvalidOperationException("Could not allocate image preview.");
        // Render draws the resized bitmap into its own output, or copies it, so the temporary can
        // be disposed as soon as Render returns.
        using (previewCapture)
        {
            // The overlay scale is multiplied by the same factor as the capture, so the panels
            // shrink in proportion to the image.
            return Render(previewCapture, addStats, addLegend, transparentBackground, descriptor,
                overlayScale * previewScale, 1f);
        }
    }

    /// <summary>
    /// Places the capture at the origin. The legend sits under the capture, right-aligned with a
    /// one-cell margin. The stats panel sits in the extra column to the right, with its bottom
    /// aligned to the capture's bottom edge when the capture is tall enough.
    /// </summary>
    public static SKBitmap Render(
        SKBitmap capture,
        bool addStats,
        bool addLegend,
        bool transparentBackground,
        AnalysisDescriptor d,
        float overlayScale = 1f,
        float overlaySupersample = OverlaySupersample)
    {
        // With neither overlay requested, the result is a plain copy with no extra space added.
        if (!addStats && !addLegend)
        {
            return capture.Copy();
        }

        var w = capture.Width;
        var h = capture.Height;
        var cell = (int)System.Math.Round(LegendCellHeight * overlayScale);
        var localStatsW = (int)System.Math.Round(StatsPanelW * overlayScale);
        var localLegendW = (int)System.Math.Round(LegendW * overlayScale);
        // An empty or null stats list counts as no stats, even when addStats is true, so it adds
        // no column.
        var hasStats = addStats && d.Stats != null && d.Stats.Count > 0;
        var hasLegend = addLegend && HasAnyLegend(d);

        var statsW = hasStats ? localStatsW : 0;
        // The legend is capped so that, with the right margin, it starts at least one cell in from
        // the capture's left edge.
        var legendW = hasLegend ? System.Math.Min(localLegendW, w - 2 * cell) : 0;
        var legendH = hasLegend ? ComputeLegendHeight(d, overlayScale) : 0;

        var outW = w + statsW;
        // Worked example: an 800×600 capture with legendH 40 and cell 16 gives 600 + 72 = 672.
        // Five stats rows give 136 + 32 = 168. The output height is therefore 672.
        var outH = System.Math.Max(
            h + (hasLegend ? legendH + cell * 2 : 0),
            hasStats ? (int)System.Math.Ceiling(ComputeStatsHeight(d, overlayScale)) + cell * 2 : 0);

        // The background is filled with white unless it is transparent, so an opaque alpha type is
        // enough in that case.
        var alpha = transparentBackground ? SKAlphaType.Premul : SKAlphaType.Opaque;
        var output = new SKBitmap(outW, outH, capture.ColorType, alpha);

        using var canvas = new SKCanvas(output);
        // The background is cleared first so the panel areas outside the capture get the chosen
        // fill.
        canvas.Clear(transparentBackground ? SKColors.Transparent : SKColors.White);
        canvas.DrawBitmap(capture, 0, 0);

        if (hasStats)
        {
            // Despite its name, statsTop is the panel's bottom edge. It is the capture's bottom,
            // or statsH + cell when the panel is taller than the capture, which keeps a one-cell
            // margin above it. With h = 600 and statsH = 136 the panel spans y 464–600. With h =
            // 100 it spans y 16–152.
            var statsH = ComputeStatsHeight(d, overlayScale);
            var statsTop = System.Math.Max(h, statsH + cell);
            var statsBottom = statsTop - statsH;
            // Leaves one cell of margin on each side of the stats column, so the drawable width is
            // statsW − 2·cell (288 at scale 1).
            var statsRect = new SKRect(
                w + cell,
                (float)statsBottom,
                outW - cell,
                (float)statsTop);
            DrawSupersampled(canvas, statsRect, (c, r) => DrawStats(c, r, d, overlayScale), overlaySupersample);
        }

        if (hasLegend)
        {
            // Placed one cell below the capture and one cell in from its right edge. Its height
            // matches the legendH + 2·cell band reserved in outH.
            var legendRect = new SKRect(
                w - cell - legendW,
                h + cell,
                w - cell,
                h + cell + legendH);
            // The drawing routines receive a local rect starting at (0,0). DrawSupersampled maps
            // it onto legendRect.
            DrawSupersampled(canvas, legendRect, (c, r) => DrawLegend(c, r, d, overlayScale), overlaySupersample);
        }

        return output;
    }

    // Returns the legend rendered alone (no capture, no stats) as premultiplied BGRA
    // on a transparent background, sized to fit within the capture width minus padding.
    public static SKBitmap RenderLegendPanel(AnalysisDescriptor d, int captureWidth, out int pad,
        float overlayScale = 1f, float overlaySupersample = OverlaySupersample)
    {
        // pad is assigned before any early return, so callers receive the margin even when the
        // result is null.
        var cell = (int)System.Math.Round(LegendCellHeight * overlayScale);
        pad = cell;
        // Returns null when there is no legend variant, when the capture is too narrow to fit two
        // margins, or when the computed size is not positive.
        if (!HasAnyLegend(d)) return null;
        var available = captureWidth - 2 * pad;
        if (available <= 0) return null;
        var legendW = System.Math.Min((int)System.Math.Round(LegendW * overlayScale), available);
        var legendH = ComputeLegendHeight(d, overlayScale);
        if (legendW <= 0 || legendH <= 0) return null;
        // Unlike Render, which reuses the capture's colour type, this always allocates a 32-bit
        // BGRA premultiplied bitmap.
        var output = new SKBitmap(new SKImageInfo(legendW, legendH, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(output);
        canvas.Clear(SKColors.Transparent);
        var rect = new SKRect(0, 0, legendW, legendH);
        DrawSupersampled(canvas, rect, (c, r) => DrawLegend(c, r, d, overlayScale), overlaySupersample);
        return output;
    }

    /// <summary>
    /// Repeats Render's size arithmetic without drawing anything. RenderPreview relies on the two
    /// staying in step. The legend never changes the width, so legendW is not computed here.
    /// </summary>
    public static (int width, int height) GetOutputSize(SKBitmap capture, bool addStats, bool addLegend, AnalysisDescriptor d,
        float overlayScale = 1f)
    {
        var w = capture.Width;
        var h = capture.Height;
        var cell = (int)System.Math.Round(LegendCellHeight * overlayScale);
        var localStatsW = (int)System.Math.Round(StatsPanelW * overlayScale);
        var hasStats = addStats && d.Stats != null && d.Stats.Count > 0;
        var hasLegend = addLegend && HasAnyLegend(d);
        var statsW = hasStats ? localStatsW : 0;
        var legendH = hasLegend ? ComputeLegendHeight(d, overlayScale) : 0;
        var outW = w + statsW;
        var outH = System.Math.Max(
            h + (hasLegend ? legendH + cell * 2 : 0),
            hasStats ? (int)System.Math.Ceiling(ComputeStatsHeight(d, overlayScale)) + cell * 2 : 0);
        return (outW, outH);
    }

    // Renders an overlay block into an offscreen surface enlarged by the supersample
    // factor, then downsamples with Mitchell for anti-aliased strokes and text.
    private static void DrawSupersampled(SKCanvas target, SKRect dstRect, System.Action<SKCanvas, SKRect> content, float overlaySupersample)
    {
        // Factors below 1 are raised to 1, so the offscreen surface is never smaller than the
        // destination.
        var s = System.Math.Max(1f, overlaySupersample);
        // Both dimensions are rounded up and clamped to at least one pixel, so an empty rect still
        // yields a valid surface.
        var sw = System.Math.Max(1, (int)System.Math.Ceiling(dstRect.Width * s));
        var sh = System.Math.Max(1, (int)System.Math.Ceiling(dstRect.Height * s));
        using var surface = SKSurface.Create(new SKImageInfo(sw, sh, SKColorType.Rgba8888, SKAlphaType.Premul));
        var hi = surface.Canvas;
        hi.Clear(SKColors.Transparent);
        hi.Save();
        // The content callback draws in unscaled local coordinates, and this scale does the
        // enlargement. Save/Restore keeps the scale from leaking past the callback.
        hi.Scale(s, s);
        var localRect = new SKRect(0f, 0f, dstRect.Width, dstRect.Height);
        content(hi, localRect);
        hi.Restore();
        using var snap = surface.Snapshot();
        // The snapshot is stretched into dstRect with cubic resampling and blended over whatever
        // is already on the target canvas.
        target.DrawImage(snap, dstRect, new SKSamplingOptions(SKCubicResampler.Mitchell));
    }

    /// <summary>
    /// Returns the panel height in scaled pixels, or 0 for a null or empty list. No spacing is
    /// counted after the last row, which matches DrawStats: it only requires that each row's own
    /// height fits.
    /// </summary>
    private static float ComputeStatsHeight(AnalysisDescriptor d, float scale)
    {
        var rows = d.Stats?.Count ?? 0;
        if (rows == 0) return 0;
        return (StatsHeaderHeight + rows * StatsRowHeight + (rows - 1) * StatsRowSpacing) * scale;
    }

    /// <summary>
    /// Only the None variant disables the legend.
    /// </summary>
    private static bool HasAnyLegend(AnalysisDescriptor d) => d.Variant != LegendVariant.None;

    /// <summary>
    /// Returns the title band (if there is a title), one strip cell, and a sub-label area of gap
    /// plus maxLines·lineH, plus 4 px of slack, rounded up. With a title at scale 1, two label
    /// lines and line height L, this gives ceil(17 + 16 + 6 + 2L) + 4.
    /// </summary>
    private static int ComputeLegendHeight(AnalysisDescriptor d, float scale)
    {
        using var f = new SKFont(SKTypeface.Default, LegendNumberSize * scale);
        var lineH = f.Metrics.Descent - f.Metrics.Ascent;
        var titleH = string.IsNullOrEmpty(d.LegendTitle) ? 0f : (LegendTitleSize + LegendTitleGap) * scale;
        // Numeric ticks draw inside the strip and need no lines below it. The shadow legend always
        // draws two-line labels. Any other variant reserves one line.
        var maxLines = d.Variant switch
        {
            LegendVariant.NumericTicksFromStops => 0,
            LegendVariant.HardcodedSubLabels => MaxLines(d.HardcodedSubLabels),
            LegendVariant.StatsCategorySubLabels => MaxLinesFromStats(d.Stats),
            LegendVariant.ShadowTwoTone => 2,
            _ => 1
        };
        var subH = maxLines == 0 ? 0f : (LegendLabelGap * scale + maxLines * lineH);
        return (int)System.Math.Ceiling(titleH + LegendCellHeight * scale + subH) + 4;
    }

    /// <summary>
    /// Returns 0 for a null or empty array, otherwise at least 1. A null entry counts as one line.
    /// </summary>
    private static int MaxLines(string[] labels)
    {
        if (labels == null || labels.Length == 0) return 0;
        var m = 1;
        foreach (var l in labels) m = System.Math.Max(m, (l ?? string.Empty).Split('\n').Length);
        return m;
    }

    /// <summary>
    /// Ignores total rows, so a list that holds only total rows gives 0. Through
    /// FormatCategoryLabel, "M – Open Space" becomes "Open\nSpace" and counts as 2 lines.
    /// </summary>
    private static int MaxLinesFromStats(IReadOnlyList<AnalysisStatistic> stats)
    {
        if (stats == null) return 0;
        var m = 0;
        foreach (var r in stats)
        {
            if (r.IsTotalRow) continue;
            // This counts the lines of the result of FormatCategoryLabel, which the
            // category legend actually draws.
            var lines = FormatCategoryLabel(r.Label ?? string.Empty).Split('\n').Length;
            if (lines > m) m = lines;
        }
        return m;
    }

    private static void DrawLegend(SKCanvas canvas, SKRect rect, AnalysisDescriptor d, float scale)
    {
        // Any variant not named here, including HardcodedSubLabels, uses the hardcoded sub-label
        // layout.
        switch (d.Variant)
        {
            case LegendVariant.ShadowTwoTone:
                DrawLegendShadowTwoTone(canvas, rect, d, scale);
                break;
            case LegendVariant.NumericTicksFromStops:
                DrawLegendNumericTicks(canvas, rect, d, scale);
                break;
            case LegendVariant.StatsCategorySubLabels:
                DrawLegendStatsCategories(canvas, rect, d, scale);
                break;
            default:
                DrawLegendHardcoded(canvas, rect, d, scale);
                break;
        }
    }

    // Outputs the y-coordinate where the gradient cell starts (after the title + gap).
    private static void DrawTitle(SKCanvas canvas, SKRect rect, string title, SKFont titleFont, SKPaint textPaint, float scale, out float stripTop)
    {
        // With no title, the strip starts at the rect top, which matches the zero title band in
        // ComputeLegendHeight.
        if (string.IsNullOrEmpty(title))
        {
            stripTop = rect.Top;
            return;
        }
        // The title baseline sits one title size below the top, and the text is right-aligned to
        // the legend's right edge.
        var titleY = rect.Top + LegendTitleSize * scale;
        canvas.DrawText(title, rect.Right, titleY, SKTextAlign.Right, titleFont, textPaint);
        stripTop = titleY + LegendTitleGap * scale;
    }

    /// <summary>
    /// Sorts the stops by position, builds the shader arrays, and draws a rounded strip one cell
    /// high across the full rect width. It returns the strip edges and a sampler that reproduces
    /// the shader colours, so callers can choose a readable text colour for each point.
    /// </summary>
    private static (float x0, float x1, float y0, float y1, System.Func<float, SKColor> sample) DrawGradientStrip(
        SKCanvas canvas, SKRect rect, AnalysisDescriptor d, float stripTop, float scale)
    {

        var stops = d.Gradient.Stops.OrderBy(s => s.Position).ToList();
        SKColor[] shaderColors;
        float[] shaderPositions;
        if (d.Gradient.Stepped && stops.Count > 1)
        {
            // For a stepped gradient, the shader's constant-color segments must span from
            // stop[i].Position to stop[i+1].Position. We synthesize two entries per segment:
            //   (stops[i].Color, stops[i].Position), (stops[i].Color, stops[i+1].Position)
            // yielding a shader where position p samples stops[i].Color for p in [stops[i].Position, stops[i+1].Position).
            var colorsList = new List<SKColor>();
            var positionsList = new List<float>();
            for (int i = 0; i < stops.Count - 1; i++)
            {
                var c = stops[i];
                var next = stops[i + 1];
                var segColor = new SKColor(c.Color.R, c.Color.G, c.Color.B, c.Color.A);
                colorsList.Add(segColor); positionsList.Add(c.Position);
                colorsList.Add(segColor); positionsList.Add(next.Position);
            }
            shaderColors = colorsList.ToArray();
            shaderPositions = positionsList.ToArray();
        }
        else
        {
            shaderColors = stops.Select(s => new SKColor(s.Color.R, s.Color.G, s.Color.B, s.Color.A)).ToArray();
            shaderPositions = stops.Select(s => s.Position).ToArray();
        }

        var x0 = rect.Left;
        var x1 = rect.Right;
        var cellH = LegendCellHeight * scale;
        var y0 = stripTop;
        var y1 = stripTop + cellH;
        var cellRadius = cellH / 4f;   // ~25% → quarter-rounded corners

        // The gradient runs horizontally across the strip. Clamp mode extends the end colours
        // beyond the first and last positions. The opaque white paint colour leaves the shader
        // colours unchanged.
        using var shader = SKShader.CreateLinearGradient(new SKPoint(x0, 0), new SKPoint(x1, 0),
            shaderColors, shaderPositions, SKShaderTileMode.Clamp);
        using var paint = new SKPaint { Shader = shader, Color = SKColors.White, IsAntialias = true, Style = SKPaintStyle.Fill };
        var stripRect = new SKRect(x0, y0, x1, y1);
        canvas.DrawRoundRect(stripRect, cellRadius, cellRadius, paint);

        // Sample the gradient at arbitrary t (lerping between adjacent stops).
        SKColor Sample(float t) => SampleShader(shaderColors, shaderPositions, System.Math.Clamp(t, 0f, 1f));

        return (x0, x1, y0, y1, Sample);
    }

    // Sample the same colors/positions arrays we passed to the shader, computing
    // the SKColor at position t by piecewise lerp between adjacent stops.
    private static SKColor SampleShader(SKColor[] colors, float[] positions, float t)
    {
        // Returns transparent for no colours. Below the first position it returns the first
        // colour, and above the last position it returns the last colour. Otherwise it
        // interpolates between the first position at or past t and its predecessor.
        if (colors.Length == 0) return SKColors.Transparent;
        if (colors.Length == 1 || t <= positions[0]) return colors[0];
        if (t >= positions[positions.Length - 1]) return colors[colors.Length - 1];
        for (int i = 1; i < positions.Length; i++)
        {
            if (t <= positions[i])
            {
                var pA = positions[i - 1];
                var pB = positions[i];
                // The equality check avoids dividing by zero for coincident positions. In the
                // stepped example, t = 0.5 stops at the first segment and returns red, while t =
                // 0.6 reaches the green/green pair and returns green.
                var span = pB == pA ? 0f : (t - pA) / (pB - pA);
                var a = colors[i - 1];
                var b = colors[i];
                // Channel values are truncated by the byte cast. For example, halfway between 0
                // and 255 gives 127.
                return new SKColor(
                    (byte)(a.Red + (b.Red - a.Red) * span),
                    (byte)(a.Green + (b.Green - a.Green) * span),
                    (byte)(a.Blue + (b.Blue - a.Blue) * span),
                    (byte)(a.Alpha + (b.Alpha - a.Alpha) * span));
            }
        }
        return colors[colors.Length - 1];
    }

    // ---------- Variant: Hardcoded sub-labels ------------------------------

    private static void DrawLegendHardcoded(SKCanvas canvas, SKRect rect, AnalysisDescriptor d, float scale)
    {
        // Draws integer cells 0…n−1 inside the strip and up to four sub-labels beneath it.
        using var titleFont = new SKFont(SKTypeface.Default, LegendTitleSize * scale) { Edging = SKFontEdging.Antialias };
        using var numberFont = new SKFont(SKTypeface.Default, LegendNumberSize * scale) { Edging = SKFontEdging.Antialias };
        using var subFont = new SKFont(SKTypeface.Default, LegendSubSize * scale) { Edging = SKFontEdging.Antialias };
        using var textPaint = new SKPaint { Color = SKColors.Black, IsAntialias = true };

        DrawTitle(canvas, rect, d.LegendTitle, titleFont, textPaint, scale, out var stripTop);
        var (x0, x1, y0, y1, sample) = DrawGradientStrip(canvas, rect, d, stripTop, scale);
        var w = x1 - x0;
        var stripCenterY = (stripTop + y1) / 2f;

        // Numbers: one cell per unit of the gradient's value range, evenly distributed across the strip.
        var maxValue = System.Math.Max(1, (int)System.Math.Round(d.Gradient.MaxValue.CurrentValue - d.Gradient.MinValue.CurrentValue));
        var stepW = w / maxValue;
        for (int i = 0; i < maxValue; i++)
        {
            var nx = x0 + i * stepW + stepW / 2f;
            // Sample the gradient at the cell's centre.
            var t = (i + 0.5f) / maxValue;
            var bg = sample(t);
            // White text on dark cells, black elsewhere.
            var contrast = (0.299f * bg.Red + 0.587f * bg.Green + 0.114f * bg.Blue);
            var color = contrast < 140 ? SKColors.White : SKColors.Black;
            using var p = new SKPaint { Color = color, IsAntialias = true };
            // Adding half the cap height to the strip centre centres the digits vertically on the
            // baseline.
            var ny = stripCenterY + numberFont.Metrics.CapHeight / 2f;
            canvas.DrawText(i.ToString(CultureInfo.InvariantCulture), nx, ny, SKTextAlign.Center, numberFont, p);
        }

        // Sub-labels under specific landmark cells.
        var labels = d.HardcodedSubLabels;
        // Indices past the end of the array, and null entries, become empty strings, which
        // DrawMultilineText skips. Entries beyond the fourth are never drawn.
        string LabelAt(int idx) => (labels != null && idx < labels.Length) ? (labels[idx] ?? string.Empty) : string.Empty;

        if (labels != null && labels.Length > 0)
        {
            // Skia's ascent is negative, so subtracting it moves the first line's baseline down by
            // the font's ascent below the gap.
            var subTop = y1 + LegendLabelGap * scale - subFont.Metrics.Ascent;
            var lineH = subFont.Metrics.Descent - subFont.Metrics.Ascent;

            // Labels are anchored at the left edge, at one third, at two thirds and at the right
            // edge. The outer labels are aligned inward so they stay inside the strip.
            DrawMultilineText(canvas, LabelAt(0), x0, subTop, SKTextAlign.Left, subFont, textPaint, lineH);
            DrawMultilineText(canvas, LabelAt(1), x0 + w * (1f / 3f), subTop, SKTextAlign.Center, subFont, textPaint, lineH);
            DrawMultilineText(canvas, LabelAt(2), x0 + w * (2f / 3f), subTop, SKTextAlign.Center, subFont, textPaint, lineH);
            DrawMultilineText(canvas, LabelAt(3), x1, subTop, SKTextAlign.Right, subFont, textPaint, lineH);
        }
    }

    // ---------- Variant: numeric tick labels from gradient stops ---------

    private static void DrawLegendNumericTicks(SKCanvas canvas, SKRect rect, AnalysisDescriptor d, float scale)
    {
        using var titleFont = new SKFont(SKTypeface.Default, LegendTitleSize * scale) { Edging = SKFontEdging.Antialias };
        using var subFont = new SKFont(SKTypeface.Default, LegendNumberSize * scale) { Edging = SKFontEdging.Antialias };
        using var textPaint = new SKPaint { Color = SKColors.Black, IsAntialias = true };

        DrawTitle(canvas, rect, d.LegendTitle, titleFont, textPaint, scale, out var stripTop);
        var (x0, x1, y0, y1, sample) = DrawGradientStrip(canvas, rect, d, stripTop, scale);
        var w = x1 - x0;
        var centerY = (stripTop + y1) / 2f;

        // Fallback tick value at position t: linear interpolation between the
        // gradient's min and max values.
        var minV = d.Gradient.MinValue.CurrentValue;
        var maxV = d.Gradient.MaxValue.CurrentValue;

        // ---- Per-stop tick labels ----------------------------------------
        // Each stop's Label is rendered at the stop's position x. End ticks anchor
        // inward so they don't clip at the strip's ends.
        var tickPadding = 4f * scale;
        // Stops are visited in stored order; this is harmless because each label is placed by
        // absolute position.
        var stopsForTicks = d.Gradient.Stops;
        if (stopsForTicks != null && stopsForTicks.Count > 0)
        {
            foreach (var stop in stopsForTicks)
            {
                var t = System.Math.Clamp(stop.Position, 0f, 1f);
                float tickX;
                SKTextAlign align;
                // Ticks exactly at 0 or 1 are inset by tickPadding and aligned inward. All other
                // ticks are centred on their position.
                if (t == 0f) { tickX = x0 + tickPadding; align = SKTextAlign.Left; }
                else if (t == 1f) { tickX = x1 - tickPadding; align = SKTextAlign.Right; }
                else { tickX = x0 + t * w; align = SKTextAlign.Center; }

                var bg = sample(t);
                var contrast = 0.299f * bg.Red + 0.587f * bg.Green + 0.114f * bg.Blue;
                var inkColor = contrast < 140 ? SKColors.White : SKColors.Black;
                using var p = new SKPaint { Color = inkColor, IsAntialias = true };
                // A stop without a label shows the value interpolated linearly between MinValue
                // and MaxValue. With min 0, max 50 and position 0.3, it shows "15".
                var label = !string.IsNullOrEmpty(stop.Label) ? stop.Label : FormatStopValue(minV + (maxV - minV) * t);
                var ny = centerY + subFont.Metrics.CapHeight / 2f;
                canvas.DrawText(label, tickX, ny, align, subFont, p);
            }
        }
    }

    // Integer when within 1e-6 of an integer or magnitude ≥ 10; otherwise one
    // decimal.
    private static string FormatStopValue(double v)
    {
        // Examples: 12.4 gives "12", −12.6 gives "−13", 2.4 gives "2.4", and 0.04 gives "0",
        // because the "0.#" format drops a zero decimal.
        if (System.Math.Abs(v) >= 10 || System.Math.Abs(v - System.Math.Round(v)) < 1e-6)
            return ((int)System.Math.Round(v)).ToString(CultureInfo.InvariantCulture);
        return v.ToString("0.#", CultureInfo.InvariantCulture);
    }

    // ---------- Variant: Stats-category sub-labels ------------------------

    private static void DrawLegendStatsCategories(SKCanvas canvas, SKRect rect, AnalysisDescriptor d, float scale)
    {
        // Draws a tick label for each stop except the last, then one category name per non-total
        // stats row below the strip.
        using var titleFont = new SKFont(SKTypeface.Default, LegendTitleSize * scale) { Edging = SKFontEdging.Antialias };
        using var subFont = new SKFont(SKTypeface.Default, LegendNumberSize * scale) { Edging = SKFontEdging.Antialias };
        using var twoFont = new SKFont(SKTypeface.Default, LegendSubSize * scale) { Edging = SKFontEdging.Antialias };
        using var textPaint = new SKPaint { Color = SKColors.Black, IsAntialias = true };

        DrawTitle(canvas, rect, d.LegendTitle, titleFont, textPaint, scale, out var stripTop);
        var (x0, x1, y0, y1, sample) = DrawGradientStrip(canvas, rect, d, stripTop, scale);
        var w = x1 - x0;

        var stops = d.Gradient.Stops;
        double minV = d.Gradient.MinValue.CurrentValue;
        double maxV = d.Gradient.MaxValue.CurrentValue;

        // Per-stop tick uses the stop's own Label so this variant carries as much
        // information as DrawLegendNumericTicks, with category names below.
        if (stops != null && stops.Count > 1)
        {
            // Per-stop tick: each stop's own Label rendered at the stop's position x.
            var ordered = stops.OrderBy(s => s.Position).ToList();
            var tickPadding = 4f * scale;
            // The last stop is skipped, so each label marks the start of a segment and is drawn
            // left-aligned just to the right of its stop.
            for (int i = 0; i < ordered.Count - 1; i++)
            {
                var s = ordered[i];
                var label = !string.IsNullOrEmpty(s.Label)
                    ? s.Label
                    : FormatStopValue(minV + (maxV - minV) * System.Math.Clamp(s.Position, 0f, 1f));
                if (string.IsNullOrEmpty(label)) continue;
                var pos = System.Math.Clamp(s.Position, 0f, 1f);
                var x = x0 + pos * w + tickPadding;
                // Samples slightly past the stop. At an exact stepped boundary SampleShader
                // returns the left segment's colour, whereas the label sits on the right segment.
                var bgPos = System.Math.Min(1f, pos + 0.001f);
                var bg = sample(bgPos);
                var contrast = 0.299f * bg.Red + 0.587f * bg.Green + 0.114f * bg.Blue;
                var ink = contrast < 140 ? SKColors.White : SKColors.Black;
                using var p = new SKPaint { Color = ink, IsAntialias = true };
                canvas.DrawText(label, x, (y0 + y1) / 2f + subFont.Metrics.CapHeight / 2f, SKTextAlign.Left, subFont, p);
            }
        }

        // Section names below the strip (one per stat row).
        var rows = d.Stats?.Where(r => !r.IsTotalRow).Select(r => FormatCategoryLabel(r.Label ?? string.Empty)).ToList();
        if (rows == null || rows.Count == 0) return;

        var subTop = y1 + 6f * scale - twoFont.Metrics.Ascent;
        var lineH = twoFont.Metrics.Descent - twoFont.Metrics.Ascent;

        var rowCenters = new float[rows.Count];
        // When there is exactly one more stop than there are rows, each name is centred between
        // consecutive sorted stops. Stops at 0, 0.2, 0.6 and 1 put the middle of three names at
        // 0.4 of the width. In every other case the names are spaced evenly.
        if (stops != null && stops.Count >= 2 && stops.Count - 1 == rows.Count)
        {
            var ordered = stops.OrderBy(s => s.Position).ToList();
            for (int i = 0; i < rows.Count; i++)
            {
                float a = System.Math.Clamp(ordered[i].Position, 0f, 1f);
                float b = System.Math.Clamp(ordered[i + 1].Position, 0f, 1f);
                float pos = (a + b) / 2f;
                rowCenters[i] = x0 + pos * w;
            }
        }
        else
        {
            float stepW = w / rows.Count;
            for (int i = 0; i < rows.Count; i++) rowCenters[i] = x0 + stepW * (i + 0.5f);
        }

        for (int i = 0; i < rows.Count; i++)
        {
            SKTextAlign align;
            float cx;
            // The first and last names are pinned to the strip ends and aligned inward. Only the
            // middle names use the computed centres. A single row is left-aligned, because the
            // first check wins.
            if (i == 0) { align = SKTextAlign.Left; cx = x0; }
            else if (i == rows.Count - 1) { align = SKTextAlign.Right; cx = x1; }
            else { align = SKTextAlign.Center; cx = rowCenters[i]; }
            DrawMultilineText(canvas, rows[i], cx, subTop, align, twoFont, textPaint, lineH);
        }
    }

    // Map category names to a shorter display label before line-wrapping. Strips
    // a one-letter analysis-sub-type prefix ("M – Name" → "Name") and wraps at the
    // first space.
    internal static string FormatCategoryLabel(string label)
    {
        // Null and empty labels are returned unchanged.
        if (string.IsNullOrEmpty(label)) return label;

        var display = label;
        // "M – " analysis-type prefix → drop it.
        if (display.Length >= 3 && char.IsLetter(display[0]) && display[1] == ' ')
        {
            var sep = display[2];
            if ((sep == '–' || sep == '-') && display.Length >= 4 && display[3] == ' ')
                display = display.Substring(4);
        }

        // Insert a line break at the first space so multi-word names fit on two lines
        // instead of stretching the legend wider than the panel.
        var firstSpace = display.IndexOf(' ');
        // Only the first space becomes a line break, and a leading space does not, so "Open Space
        // Area" becomes "Open\nSpace Area".
        if (firstSpace > 0)
            display = display.Substring(0, firstSpace) + "\n" + display.Substring(firstSpace + 1);

        return display;
    }

    // ---------- Variant: Shadow Hours two-tone ----------------------------

    private static void DrawLegendShadowTwoTone(SKCanvas canvas, SKRect rect, AnalysisDescriptor d, float scale)
    {
        using var subFont = new SKFont(SKTypeface.Default, LegendNumberSize * scale) { Edging = SKFontEdging.Antialias };
        using var textPaint = new SKPaint { Color = SKColors.Black, IsAntialias = true };

        var stripTop = rect.Top;
        if (!string.IsNullOrEmpty(d.LegendTitle))
        {
            using var titleFont = new SKFont(SKTypeface.Default, LegendTitleSize * scale) { Edging = SKFontEdging.Antialias };
            DrawTitle(canvas, rect, d.LegendTitle, titleFont, textPaint, scale, out stripTop);
        }

        var x0 = rect.Left;
        var x1 = rect.Right;
        var w = x1 - x0;
        var cellH = LegendCellHeight * scale;
        var stripBottom = stripTop + cellH;
        var cellRadius = cellH / 4f;
        var halfW = w / 2f;
        var segW = halfW / 6f;

        // First half: six morning cells stepping from near-white to violet; only the outer cell is rounded.
        for (int i = 0; i < 6; i++)
        {
            // The step starts at 1/6, so even the first cell is partly tinted. The sixth cell
            // reaches the full colour.
            float t = (i + 1) / 6f;
            var col = LerpColor(SKColors.White, ShadowMorningColor, t);
            var segRect = new SKRect(x0 + i * segW, stripTop, x0 + (i + 1) * segW, stripBottom);
            using var p = new SKPaint { Color = col, IsAntialias = true, Style = SKPaintStyle.Fill };
            if (i == 0)
            {
                using var path = BuildRoundedCellPath(segRect, cellRadius, roundTL: true, roundTR: false, roundBR: false, roundBL: true);
                canvas.DrawPath(path, p);
            }
            else
            {
                canvas.DrawRect(segRect, p);
            }
        }

        // Second half: six afternoon cells stepping from near-white to salmon; only the outer cell is rounded.
        for (int i = 0; i < 6; i++)
        {
            float t = (i + 1) / 6f;
            var col = LerpColor(SKColors.White, ShadowAfternoonColor, t);
            var segRect = new SKRect(x0 + halfW + i * segW, stripTop, x0 + halfW + (i + 1) * segW, stripBottom);
            using var p = new SKPaint { Color = col, IsAntialias = true, Style = SKPaintStyle.Fill };
            if (i == 5)
            {
                using var path = BuildRoundedCellPath(segRect, cellRadius, roundTL: false, roundTR: true, roundBR: true, roundBL: false);
                canvas.DrawPath(path, p);
            }
            else
            {
                canvas.DrawRect(segRect, p);
            }
        }

        var subTop = stripBottom + 6f * scale - subFont.Metrics.Ascent;
        var lineH = subFont.Metrics.Descent - subFont.Metrics.Ascent;
        DrawMultilineText(canvas, "Morning\nShadows", x0, subTop, SKTextAlign.Left, subFont, textPaint, lineH);
        DrawMultilineText(canvas, "Afternoon\nShadows", x1, subTop, SKTextAlign.Right, subFont, textPaint, lineH);
    }

    /// <summary>
    /// Clamps t to [0, 1] and truncates each channel, like SampleShader.
    /// </summary>
    private static SKColor LerpColor(SKColor a, SKColor b, float t)
    {
        t = System.Math.Clamp(t, 0f, 1f);
        return new SKColor(
            (byte)(a.Red + (b.Red - a.Red) * t),
            (byte)(a.Green + (b.Green - a.Green) * t),
            (byte)(a.Blue + (b.Blue - a.Blue) * t),
            (byte)(a.Alpha + (b.Alpha - a.Alpha) * t));
    }

    /// <summary>
    /// y is the baseline of the first line. Each following line is lineH lower and uses the same x
    /// and alignment. Null or empty text draws nothing.
    /// </summary>
    private static void DrawMultilineText(SKCanvas canvas, string text, float x, float y,
        SKTextAlign align, SKFont font, SKPaint paint, float lineH)
    {
        if (string.IsNullOrEmpty(text)) return;
        var lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            canvas.DrawText(lines[i], x, y + i * lineH, align, font, paint);
        }
    }

    // Builds a rectangular path with selectively-rounded corners. Unlike DrawRoundRect (which
    // is all-or-nothing), this lets only the leftmost/rightmost cells of a multi-cell strip
    // acquire rounded outer corners — interior cells must stay flush against their neighbors.
    private static SKPath BuildRoundedCellPath(SKRect r, float cr, bool roundTL, bool roundTR, bool roundBR, bool roundBL)
    {
        // Traced clockwise from the top-left. Each arc joins the current point because forceMoveTo
        // is false. Skia measures angles clockwise from +x, so −90 is the top of an arc. The
        // caller disposes the returned path.
        var path = new SKPath();
        // Start at top-left, after the rounded corner if applicable.
        path.MoveTo(r.Left + (roundTL ? cr : 0), r.Top);
        // Top edge.
        path.LineTo(r.Right - (roundTR ? cr : 0), r.Top);
        if (roundTR)
            path.ArcTo(new SKRect(r.Right - 2 * cr, r.Top, r.Right, r.Top + 2 * cr),
                       -90, 90, false);
        // Right edge.
        path.LineTo(r.Right, r.Bottom - (roundBR ? cr : 0));
        if (roundBR)
            path.ArcTo(new SKRect(r.Right - 2 * cr, r.Bottom - 2 * cr, r.Right, r.Bottom),
                       0, 90, false);
        // Bottom edge.
        path.LineTo(r.Left + (roundBL ? cr : 0), r.Bottom);
        if (roundBL)
            path.ArcTo(new SKRect(r.Left, r.Bottom - 2 * cr, r.Left + 2 * cr, r.Bottom),
                       90, 90, false);
        // Left edge back to start.
        path.LineTo(r.Left, r.Top + (roundTL ? cr : 0));
        if (roundTL)
            path.ArcTo(new SKRect(r.Left, r.Top, r.Left + 2 * cr, r.Top + 2 * cr),
                       180, 90, false);
        path.Close();
        return path;
    }

    // ---------- Stats panel ------------------------------------------------

    private static void DrawStats(SKCanvas canvas, SKRect rect, AnalysisDescriptor d, float scale)
    {
        var stats = d.Stats;
        var rowH = StatsRowHeight * scale;
        var rowGap = StatsRowSpacing * scale;
        var headerH = StatsHeaderHeight * scale;
        var barCorner = StatsBarCornerRadius * scale;
        var barVPad = StatsBarVPad * scale;
        var barGap = StatsBarGap * scale;
        var colGap = StatsColumnGap * scale;

        using var labelFont = new SKFont(SKTypeface.Default, StatsLabelSize * scale) { Edging = SKFontEdging.Antialias };
        using var bodyFont = new SKFont(SKTypeface.Default, 10f * scale) { Edging = SKFontEdging.Antialias };
        using var textPaint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        using var valueHeaderPaint = new SKPaint { Color = SKColors.Black.WithAlpha(140), IsAntialias = true };
        using var barTrackPaint = new SKPaint { Color = SKColors.Black.WithAlpha(30), IsAntialias = true };

        // Column widths are measured over every row, total rows included, so all rows share the
        // same column positions.
        var maxLabelW = MeasureWidestLabel(stats, labelFont);
        var maxAreaW = MeasureWidestArea(stats, labelFont);
        var maxPctW = MeasureWidestPct(stats, labelFont);

        var leftEdge = rect.Left;
        var rightEdge = rect.Left + rect.Width;
        var topY = rect.Top;

        // The area column starts at leftEdge + maxLabelW + colGap, and the bar starts barGap past
        // the area column plus its trailing gap.
        var valueColumnRightX = leftEdge + maxLabelW + colGap + maxAreaW + colGap;
        var barStartX = valueColumnRightX + barGap;
        // Room is reserved on the right for the widest percentage. If the panel is too narrow,
        // barWidth is 0 and no bars are drawn.
        var barEndX = rightEdge - maxPctW - colGap - barGap;
        var barWidth = System.Math.Max(0, barEndX - barStartX);

        // Header row, with the Area column carrying the unit-system-aware unit label
        // so the panel is never ambiguous.
        var headerY = topY + headerH - 4 * scale;
        canvas.DrawText(d.ValueHeader ?? string.Empty, leftEdge, headerY, SKTextAlign.Left, bodyFont, valueHeaderPaint);
        canvas.DrawText(Data.Units.GetAreaUnitLabel(Data.SyrarixData.GlobalSettings.UnitSystem.Unit),
            leftEdge + maxLabelW + colGap, headerY, SKTextAlign.Left, bodyFont, valueHeaderPaint);
        canvas.DrawText("%", rightEdge, headerY, SKTextAlign.Right, bodyFont, valueHeaderPaint);

        var rowTop = topY + headerH;
        foreach (var row in stats)
        {
            if (rowTop + rowH > rect.Bottom) break;

            // The baseline is placed so that capital letters are centred vertically in the row.
            var rowCenterY = rowTop + rowH * 0.5f + labelFont.Metrics.CapHeight / 2f;

            // A total row gets a thin divider across its top and, further down, no bar.
            if (row.IsTotalRow)
            {
                using var divider = new SKPaint { Color = SKColors.Black.WithAlpha(40), StrokeWidth = scale, IsAntialias = true };
                canvas.DrawLine(leftEdge, rowTop + scale, rightEdge, rowTop + scale, divider);
            }

            // Label
            canvas.DrawText(row.Label, leftEdge, rowCenterY, SKTextAlign.Left, labelFont, textPaint);
            // Area
            canvas.DrawText(FormatArea(row.AreaSqM), leftEdge + maxLabelW + colGap, rowCenterY, SKTextAlign.Left, labelFont, textPaint);

            // Bar track + fill (only for non-total rows)
            if (!row.IsTotalRow && barWidth > 0)
            {
                var trackRect = new SKRect(barStartX, rowTop + barVPad, barEndX, rowTop + rowH - barVPad);
                canvas.DrawRoundRect(trackRect, barCorner, barCorner, barTrackPaint);

                // Fractions are clamped to [0, 1]. Fractions at or below 0.001 draw no fill. Any
                // larger fraction fills at least 2 scaled px, capped at the track end.
                var clampedFraction = (float)System.Math.Clamp(row.BarFraction, 0.0, 1.0);
                if (clampedFraction > 0.001f)
                {
                    var fillW = System.Math.Max(2f * scale, barWidth * clampedFraction);
                    var fillRect = new SKRect(barStartX, rowTop + barVPad, System.Math.Min(barStartX + fillW, barEndX), rowTop + rowH - barVPad);
                    var argb = row.ColorArgb;
                    // ColorArgb is unpacked in AARRGGBB order: alpha in the top byte, then red,
                    // green and blue.
                    var color = new SKColor(
                        (byte)((argb >> 16) & 0xFF),
                        (byte)((argb >> 8) & 0xFF),
                        (byte)(argb & 0xFF),
                        (byte)((argb >> 24) & 0xFF));
                    using var fillPaint = new SKPaint { Color = color, IsAntialias = true };
                    using var clipPath = new SKRoundRect(trackRect, barCorner, barCorner);
                    // The fill is clipped to the track's rounded rect, so its left corners follow
                    // the track's rounding. Save/Restore removes the clip before the next row.
                    canvas.Save();
                    canvas.ClipRoundRect(clipPath, SKClipOperation.Intersect, antialias: true);
                    canvas.DrawRoundRect(fillRect, barCorner, barCorner, fillPaint);
                    canvas.Restore();
                }
            }

            // Percentage (right-aligned, no trailing '%' sign — the header carries the meaning)
            canvas.DrawText(FormatPercentage(row.Percentage), rightEdge, rowCenterY, SKTextAlign.Right, labelFont, textPaint);

            // The row gap is added after every row, including the last, but the bottom check only
            // needs the row's own height to fit.
            rowTop += rowH + rowGap;
        }
    }

    private static float MeasureWidestLabel(IReadOnlyList<AnalysisStatistic> stats, SKFont font)
    {
        float max = 0;
        foreach (var s in stats)
        {
            var w = font.MeasureText(s.Label);
            if (w > max) max = w;
        }
        return max;
    }

    private static float MeasureWidestArea(IReadOnlyList<AnalysisStatistic> stats, SKFont font)
    {
        float max = 0;
        foreach (var s in stats)
        {
            var w = font.MeasureText(FormatArea(s.AreaSqM));
            if (w > max) max = w;
        }
        return max;
    }

    private static float MeasureWidestPct(IReadOnlyList<AnalysisStatistic> stats, SKFont font)
    {
        float max = 0;
        foreach (var s in stats)
        {
            var w = font.MeasureText(FormatPercentage(s.Percentage));
            if (w > max) max = w;
        }
        return max;
    }

    // Rounds to whole percent.
    internal static string FormatPercentage(double percentage)
    {
        // The "0" format rounds to a whole number in the invariant culture, so 12.6 gives "13". No
        // percent sign is added.
        return percentage.ToString("0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Values of 10000 and above are divided by 1000, rounded and suffixed with "k": 12345 gives
    /// "12k". From 100 upward the value is rounded to an integer, so 456.7 gives "457" and 9999.6
    /// gives "10000" without a suffix. Smaller values, negatives included, keep one decimal: 7.5
    /// gives "7.5".
    /// </summary>
    internal static string FormatArea(double sqm)
    {
        if (sqm >= 10000) return ((int)System.Math.Round(sqm / 1000.0)).ToString(CultureInfo.InvariantCulture) + "k";
        if (sqm >= 100) return ((int)System.Math.Round(sqm)).ToString(CultureInfo.InvariantCulture);
        return sqm.ToString("0.0", CultureInfo.InvariantCulture);
    }
}
