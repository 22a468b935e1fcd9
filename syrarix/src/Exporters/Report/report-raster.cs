using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Point = Rhino.Geometry.Point3d;
using SkiaSharp;
namespace syrarix.Exporters.Report
{
    /// <summary>
    /// One-call SkiaSharp raster progress indicator: draws <paramref name="fraction"/> (0–1) as a
    /// filled rounded-rect bar over a track of the same rounded outline (track color = rest of bar).
    /// </summary>
    static class ReportProgressBar
    {
        internal static void Draw(SKCanvas canvas, SKRect bounds, float cornerRadius, double fraction,
                                  SKColor fill, SKColor track)
        {
            using (var paint = new SKPaint { Color = track, IsAntialias = true })
            {
                canvas.DrawRoundRect(bounds, cornerRadius, cornerRadius, paint);
                // NaN and infinity draw as empty. Other values are clamped to 0–1.
                fraction = double.IsFinite(fraction) ? Math.Clamp(fraction, 0, 1) : 0;
                if (fraction <= 0) return;
                using var roundRect = new SKRoundRect(bounds, cornerRadius, cornerRadius);
                canvas.Save();
                // Clipping to the track's rounded outline keeps a short bar inside the rounded
                // ends.
                canvas.ClipRoundRect(roundRect, SKClipOperation.Intersect, true);
                paint.Color = fill;
                // For example, fraction 0.25 on a 200 px wide track gives a bar 50 px wide.
                var bar = new SKRect(bounds.Left, bounds.Top, bounds.Left + (float)(fraction * bounds.Width), bounds.Bottom);
                canvas.DrawRoundRect(bar, cornerRadius, cornerRadius, paint);
                canvas.Restore();
            }
        }
    }


    static class ReportRasterContext
    {
        /// <summary>
        /// The emitter currently rendering into skia, or <c>null</c> when none is active.
        /// Set (and cleared) by <see cref="ReportRasterScope"/>.
        /// </summary>
        public static ReportRasterEmitter Current { get; set; }
    }

    /// <summary>
    /// Scopes <c>ReportRasterContext.Current = emitter</c>; clears on <c>Dispose</c>.
    /// </summary>
    internal readonly struct ReportRasterScope : System.IDisposable
    {
        /// <summary>
        /// Dispose sets Current to null rather than restoring an outer emitter, so nested scopes
        /// leave none active.
        /// </summary>
        public ReportRasterScope(ReportRasterEmitter emitter) { ReportRasterContext.Current = emitter; }
        public void Dispose() { ReportRasterContext.Current = null; }
    }

    /// <summary>
    /// Rasterizes report primitives onto per-page SkiaSharp bitmaps, retrievable through
    /// <see cref="GetPageImage"/>. World-space points are in mm (Y-up) and are flipped into the
    /// page's Y-down pixel space. Coordinates stay in millimetres at the boundary and convert to
    /// pixels via <c>Dpi/25.4</c>.
    /// </summary>
    internal sealed class ReportRasterEmitter : System.IDisposable, IReportSink
    {
        private const double Epsilon = 0.001;
        /// <summary>
        /// Line pitch as a multiple of cap height.
        /// </summary>
        internal const double LeadingFactor = 1.7600000000000002;
        private readonly double _pageWmm, _pageHmm, _layoutHmm;
        private readonly int _gridCols;
        private readonly double _mmToPx;
        private readonly int _pageWpx, _pageHpx;

        /// <summary>Link areas registered for text runs that carry a URL: page index, page-local
        /// bounds in mm and the URL.</summary>
        internal List<ReportLinkArea> Hyperlinks { get; } = new();

        private readonly SortedDictionary<int, SKBitmap> _bitmaps = new();
        private readonly SortedDictionary<int, SKCanvas> _canvases = new();

        public ReportRasterEmitter(System.Drawing.Size pageSizeMm, System.Drawing.Size layoutSizeMm, int gridCols, int dpi)
        {
            _pageWmm = pageSizeMm.Width;
            _pageHmm = pageSizeMm.Height;
            _layoutHmm = layoutSizeMm.Height;
            _gridCols = Math.Max(1, gridCols);
            // For example, 300 dpi gives about 11.81 px per mm.
            _mmToPx = dpi / 25.4;
            // Page pixel sizes are at least 1 so a bitmap can always be allocated, even at tiny
            // sizes or low dpi.
            _pageWpx = Math.Max(1, (int)Math.Round(_pageWmm * _mmToPx));
            _pageHpx = Math.Max(1, (int)Math.Round(_pageHmm * _mmToPx));
        }

        /// <summary>
        /// Page-local conversion shared by geometry and text emitters: page index from the grid
        /// column/row, local X, and local Y measured down from the page's top edge.
        /// </summary>
        private (int idx, double localX, double localY) ToPageInner(Point w)
        {
            // Points left of the layout fall on column 0. Page index is row-major: row * _gridCols
            // + col.
            int col = Math.Max(0, (int)Math.Floor(w.X / _pageWmm + Epsilon));
            // Rows count downward from the top of the layout, because world Y is up. Epsilon (in
            // page units) stops a point lying exactly on a page edge from flooring into the
            // previous page. For example, with layout height 420 and page height 210, y = 210
            // gives row 1. Negative results are pinned to page 0.
            int row = Math.Max(0, (int)Math.Floor((_layoutHmm - w.Y) / _pageHmm + Epsilon));
            int idx = row * _gridCols + col;
            double pageLeft = col * _pageWmm;
            double pageTop = _layoutHmm - row * _pageHmm;
            // localY grows downward from the page's top edge, which matches Skia's pixel space.
            return (idx, w.X - pageLeft, pageTop - w.Y);
        }

        private float Px(double mm) => (float)(mm * _mmToPx);

        private SKCanvas Canvas(int idx)
        {
            // Pages are created lazily on first draw and start filled with white. Only pages that
            // something drew on exist.
            if (_canvases.TryGetValue(idx, out var c)) return c;
            var bmp = new SKBitmap(_pageWpx, _pageHpx, SKColorType.Bgra8888, SKAlphaType.Premul);
            var canvas = new SKCanvas(bmp);
            canvas.Clear(SKColors.White);
            _bitmaps[idx] = bmp;
            _canvases[idx] = canvas;
            return canvas;
        }

        /// <summary>
        /// Emits the color verbatim (raw RGBA components), never a palette/theme lookup.
        /// </summary>
        private static SKColor Col(Color c) => new(c.R, c.G, c.B, c.A);

        /// <summary>
        /// worldPt is the rectangle's top-left corner. Width and height extend right and down on
        /// the page.
        /// </summary>
        public void AddFilledRectangle(Point worldPt, double widthMm, double heightMm, Color fill)
        {
            var (idx, lx, py) = ToPageInner(worldPt);
            using var paint = new SKPaint { Color = Col(fill), IsAntialias = true, Style = SKPaintStyle.Fill };
            Canvas(idx).DrawRect(Px(lx), Px(py), Px(widthMm), Px(heightMm), paint);
        }

        public void AddFilledRoundedRectangle(Point worldPt, double widthMm, double heightMm,
            double cornerRadiusMm, bool roundTL, bool roundTR, bool roundBR, bool roundBL, Color fill)
        {
            var (idx, lx, py) = ToPageInner(worldPt);
            var x = Px(lx); var y = Px(py);
            var w = Px(widthMm); var h = Px(heightMm);
            var r = Px(cornerRadiusMm);
            using var path = new SKPath();
            using var paint = new SKPaint { Color = Col(fill), IsAntialias = true, Style = SKPaintStyle.Fill };
            // A corner that is not rounded gets radius 0, which gives a square corner with no arc
            // segment.
            var tl = roundTL ? r : 0; var tr = roundTR ? r : 0;
            var br = roundBR ? r : 0; var bl = roundBL ? r : 0;
            path.MoveTo(x + tl, y);
            path.LineTo(x + w - tr, y);
            // ArcTo with two tangent points rounds the corner between the current edge and the
            // next one.
            if (tr > 0) path.ArcTo(x + w, y, x + w, y + tr, tr);
            path.LineTo(x + w, y + h - br);
            if (br > 0) path.ArcTo(x + w, y + h, x + w - br, y + h, br);
            path.LineTo(x + bl, y + h);
            if (bl > 0) path.ArcTo(x, y + h, x, y + h - bl, bl);
            path.LineTo(x, y + tl);
            if (tl > 0) path.ArcTo(x, y, x + tl, y, tl);
            path.Close();
            Canvas(idx).DrawPath(path, paint);
        }

        public void AddOutlinedRectangle(Point worldPt, double widthMm, double heightMm, Color stroke)
        {
            var (idx, lx, py) = ToPageInner(worldPt);
            // The stroke is 0.2 mm but never thinner than 1 px, so outlines stay visible at low
            // dpi.
            using var paint = new SKPaint { Color = Col(stroke), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = Math.Max(1, Px(0.2)) };
            Canvas(idx).DrawRect(Px(lx), Px(py), Px(widthMm), Px(heightMm), paint);
        }

        public void AddLine(Point worldStart, Point worldEnd, Color color, double strokeWeightMm)
        {
            var (idx, lx1, py1) = ToPageInner(worldStart);
            // Only the start point's page is used. The end point is placed relative to its own
            // page's origin.
            var (_, lx2, py2) = ToPageInner(worldEnd);
            using var paint = new SKPaint { Color = Col(color), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = Math.Max(1, Px(strokeWeightMm)) };
            Canvas(idx).DrawLine(Px(lx1), Px(py1), Px(lx2), Px(py2), paint);
        }

        public void AddCircle(Point worldPt, double radiusMm, Color color)
        {
            var (idx, lx, py) = ToPageInner(worldPt);
            using var paint = new SKPaint { Color = Col(color), IsAntialias = true };
            Canvas(idx).DrawCircle(Px(lx), Px(py), Px(radiusMm), paint);
        }

        public void AddFilledRing(Point worldPt, double outerRadiusMm, double innerRadiusMm, Color color)
        {
            var (idx, lx, py) = ToPageInner(worldPt);
            var outer = Px(outerRadiusMm); var inner = Px(innerRadiusMm); var cx = Px(lx); var cy = Px(py);
            using var paint = new SKPaint { Color = Col(color), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = Math.Max(1, outer - inner) };
            // A stroke centred on the mean radius and as wide as the band fills the ring. For
            // example, outer 10 and inner 6 gives radius 8 and width 4.
            Canvas(idx).DrawCircle(cx, cy, (outer + inner) / 2, paint);
        }

        public void AddFilledQuarterRing(Point worldPt, double radiusMm, double thicknessMm, double startDeg, double endDeg, Color color)
        {
            var (idx, lx, py) = ToPageInner(worldPt);
            var cx = Px(lx); var cy = Px(py);
            var outer = Px(radiusMm);
            // Thickness larger than the radius clamps the inner edge to the centre, which gives a
            // pie slice.
            var inner = Px(Math.Max(0, radiusMm - thicknessMm));
            const int steps = 12;
            using var path = new SKPath();
            for (int i = 0; i <= steps; i++)
            {
                var a = (startDeg + (endDeg - startDeg) * i / steps) * Math.PI / 180.0;
                var x = cx + outer * (float)Math.Cos(a);
                // Sin is subtracted because Y points down, so angles run anti-clockwise as on a
                // math plot.
                var y = cy - outer * (float)Math.Sin(a);
                if (i == 0) path.MoveTo(x, y); else path.LineTo(x, y);
            }
            // The inner arc is walked in reverse so the outer and inner edges join into one closed
            // band.
            for (int i = steps; i >= 0; i--)
            {
                var a = (startDeg + (endDeg - startDeg) * i / steps) * Math.PI / 180.0;
                path.LineTo(cx + inner * (float)Math.Cos(a), cy - inner * (float)Math.Sin(a));
            }
            path.Close();
            using var paint = new SKPaint { Color = Col(color), IsAntialias = true, Style = SKPaintStyle.Fill };
            Canvas(idx).DrawPath(path, paint);
        }

        /// <summary>Text-free north icon (ring + one rotated hand).</summary>
        public void AddNorthIcon(Point worldPt, double radiusMm, double angleDeg, Color color)
        {
            var (idx, lx, py) = ToPageInner(worldPt);
            var canvas = Canvas(idx);
            DrawRing(canvas, Px(lx), Px(py), Px(radiusMm), Px(radiusMm * 0.9), Col(color));
            DrawHand(canvas, Px(lx), Px(py), Px(radiusMm * 1.1), Px(radiusMm * 0.15), angleDeg, Col(color));
        }

        /// <summary>Text-free clock icon (ring + hour/minute hands).</summary>
        public void AddClockIcon(Point worldPt, double radiusMm, double hourAngleDeg, double minuteAngleDeg, Color color)
        {
            var (idx, lx, py) = ToPageInner(worldPt);
            var canvas = Canvas(idx); var cx = Px(lx); var cy = Px(py);
            DrawRing(canvas, cx, cy, Px(radiusMm), Px(radiusMm * 0.85), Col(color));
            DrawHand(canvas, cx, cy, Px(radiusMm * 0.5), Px(radiusMm * 0.1), hourAngleDeg, Col(color));
            DrawHand(canvas, cx, cy, Px(radiusMm * 0.65), Px(radiusMm * 0.1), minuteAngleDeg, Col(color));
        }

        private static void DrawRing(SKCanvas c, float cx, float cy, float outerR, float innerR, SKColor color)
        {
            using var paint = new SKPaint { Color = color, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = Math.Max(1, outerR - innerR) };
            c.DrawCircle(cx, cy, (outerR + innerR) / 2, paint);
        }

        private static void DrawHand(SKCanvas c, float cx, float cy, float length, float width, double angleDeg, SKColor color)
        {
            using var paint = new SKPaint { Color = color, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = Math.Max(1, width), StrokeCap = SKStrokeCap.Round };
            // The 90° offset puts 0° at twelve o'clock, and angles increase clockwise on screen.
            var a = (angleDeg - 90) * Math.PI / 180.0;
            var tipX = cx + (float)(Math.Cos(a) * length);
            var tipY = cy + (float)(Math.Sin(a) * length);
            c.DrawLine(cx, cy, tipX, tipY, paint);
        }

        public void AddImage(Point worldPt, string sourceBitmapPath, double widthMm, double heightMm)
        {
            // Missing or unreadable images are skipped silently and create no page.
            if (string.IsNullOrEmpty(sourceBitmapPath) || !System.IO.File.Exists(sourceBitmapPath)) return;
            var (idx, lx, py) = ToPageInner(worldPt);
            using var img = SKImage.FromEncodedData(sourceBitmapPath);
            if (img == null) return;
            var dst = new SKRect(Px(lx), Px(py), Px(lx + widthMm), Px(py + heightMm));
            Canvas(idx).DrawImage(img, dst, new SKSamplingOptions(SKCubicResampler.Mitchell), null);
        }

        public void AddText(Point worldPt, string text, double textHeightMm, int rhinoJustification, string fontName,
                            double textWidthMm, Color color, double rotationDegrees = 0)
        {
            if (string.IsNullOrEmpty(text)) return;
            text = SanitizeText(text);
            if (string.IsNullOrEmpty(text)) return;

            var (idx, lx, py) = ToPageInner(worldPt);
            var targetCanvas = Canvas(idx);
            // In the justification bit flags, right wins over centre and bottom wins over middle.
            // With no flags set, the text is left- and top-aligned.
            bool hRight = (rhinoJustification & 4) != 0;
            bool hCenter = !hRight && (rhinoJustification & 2) != 0;
            bool vBottom = (rhinoJustification & 65536) != 0;
            bool vMid = !vBottom && (rhinoJustification & 131072) != 0;
            using var paint = new SKPaint { Color = Col(color), IsAntialias = true };

            var lines = ReportTypography.Lines(text, textHeightMm, fontName, textWidthMm);
            double blockTopDy = vBottom ? textHeightMm
                                : vMid ? textHeightMm / 2.0
                                : 0;
            // Because cap height equals textHeightMm, the first baseline sits one text height
            // below the block's top edge. Bottom justification lifts the block by a full height
            // and middle by half, so for one line the anchor lands on the baseline or the
            // cap-height centre.
            double currentY = py - blockTopDy + textHeightMm;
            float lineSpacingPx = Px(textHeightMm * LeadingFactor);
            float anchorX = Px(lx);
            // The save count is kept so RestoreToCount undoes only this rotation, whatever else is
            // pushed on the canvas.
            int rotCount = targetCanvas.Save();
            // Negated because the canvas is Y-down: a positive report angle turns anti-clockwise
            // on the page. The pivot is the anchor point, not the first baseline, so every line
            // swings around the same spot.
            if (Math.Abs(rotationDegrees) > Epsilon) targetCanvas.RotateDegrees(-(float)rotationDegrees, anchorX, Px(py)); // anti-clockwise around the anchor
            float startY = Px(currentY);

            foreach (var currentLine in lines)
            {
                // The line width is measured with the same run sizing as the drawing below, so
                // right and centre alignment match the drawn glyphs.
                double lineW = MeasureTextWidthMm(currentLine, textHeightMm, fontName);

                float linePx = Px(lineW);
                float dy = startY;

                float dx = 0;
                // A zero-width line keeps dx at 0 whatever the justification.
                if (linePx > 0)
                {
                    if (hRight) dx = -linePx;
                    else if (hCenter) dx = -linePx / 2;
                }

                var runs = ReportTypography.Runs(currentLine, fontName);
                var x = anchorX + dx;
                foreach (var (runText, runFont, runUrl) in runs)
                {
                    var typeface = ResolveTypeface(runFont);
                    using var font = new SKFont(typeface) { Size = 100 };
                    var y = dy;
                    // Probe at size 100, then rescale so the font's cap height equals textHeightMm
                    // in pixels. For example, cap height 70 at size 100 and 3 mm at 300 dpi (35.43
                    // px) gives size 35.43*100/70 ≈ 50.6. Abs is used because Skia reports cap
                    // height as a negative, upward distance.
                    font.Size = Px(textHeightMm) * 100 / Math.Abs(font.Metrics.CapHeight);
                    float widthPx = font.MeasureText(runText);
                    targetCanvas.DrawText(runText, new SKPoint(x, y), SKTextAlign.Left, font, paint);
                    if (runUrl != null)
                    {
                        // Link areas are page-local mm with a Y-down origin. The top is the
                        // baseline minus one text height, and the height is 1.2× the text height
                        // so the underline is included. These rectangles are not rotated with the
                        // text.
                        Hyperlinks.Add(new ReportLinkArea(idx, x / _mmToPx, y / _mmToPx - textHeightMm,
                            widthPx / _mmToPx, textHeightMm * 1.2, runUrl));
                        using var underlinePaint = new SKPaint
                        {
                            Color = Col(color),
                            IsAntialias = true,
                            StrokeWidth = Px(textHeightMm * 0.045),
                        };
                        // The underline sits 0.16 text heights below the baseline and is 0.045
                        // text heights thick.
                        targetCanvas.DrawLine(x, y + Px(textHeightMm * 0.16), x + widthPx, y + Px(textHeightMm * 0.16), underlinePaint);
                    }
                    x += widthPx;
                }

                // Lines advance by LeadingFactor text heights. At 3 mm that is about 5.28 mm per
                // line.
                startY += lineSpacingPx;
            }
            targetCanvas.RestoreToCount(rotCount);
        }

        /// <summary>Drops control characters (other than line feeds) before measuring and drawing.</summary>
        private static string SanitizeText(string text)
        {
            var sb = new System.Text.StringBuilder(text.Length);
            foreach (var ch in text)
                if (ch == '\n' || !char.IsControl(ch)) sb.Append(ch);
            return sb.ToString();
        }

        /// <summary>
        /// Counts the display lines the emitter will actually render for a given text string. Wrapping
        /// is delegated to <see cref="ReportTypography.Lines"/> — the same segmenter <see cref="AddText"/>
        /// uses, so fit math agrees with glyph placement. Always at least one line.
        /// </summary>
        public static int CountWrappedLines(string text, double textWidthMm, double textHeightMm, string fontName)
        {
            // Empty text still counts as one line.
            return Math.Max(1, ReportTypography.Lines(text, textHeightMm, fontName, textWidthMm).Count);
        }

        /// <summary>
        /// Report-line string width at the size <see cref="AddText"/> draws it: each run's font is
        /// sized so its cap height equals <paramref name="textHeightMm"/>, and the run widths are summed.
        /// No wrapping: measures the string as given.
        /// </summary>
        public static double MeasureTextWidthMm(string text, double textHeightMm, string fontName)
        {
            double width = 0;
            // Null text measures as 0 mm.
            foreach (var (runText, runFont, _) in ReportTypography.Runs(SanitizeText(text ?? ""), fontName))
            {
                var sizingTypeface = ResolveTypeface(runFont);
                using var font = new SKFont(sizingTypeface) { Size = 100 };
                font.Size = (float)(100 * textHeightMm / Math.Abs(font.Metrics.CapHeight));
                width += font.MeasureText(runText);
            }
            return width;
        }

        /// <summary>Font wiring shared by width measurement and drawing, so both see identical shaping.</summary>
        private static SKTypeface ResolveTypeface(string fontName) => FontResources.Typeface(fontName);

        public System.Drawing.Bitmap GetPageImage(int idx)
        {
            // Returns null for a page index that was never drawn on.
            if (!_bitmaps.TryGetValue(idx, out var bmp)) return null;
            // Encode to PNG and copy into a new Bitmap so the caller owns a clean, detached copy.
            using var image = SKImage.FromBitmap(bmp);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            using var stream = new System.IO.MemoryStream();
            data.SaveTo(stream);
            stream.Position = 0;
            using var decoded = new System.Drawing.Bitmap(stream);
            // Copied again so the returned bitmap does not depend on the disposed stream.
            return new System.Drawing.Bitmap(decoded);
        }

        public bool HasPage(int idx) => _bitmaps.ContainsKey(idx);

        public void Dispose()
        {
            // Canvases are disposed before the bitmaps they draw into.
            foreach (var c in _canvases.Values) c.Dispose();
            foreach (var b in _bitmaps.Values) b.Dispose();
            _canvases.Clear();
            _bitmaps.Clear();
        }
    }

    /// <summary>
    /// Composition of a rasterized page with a watermark tile: copies the page image, then draws
    /// the tile pattern over it at 14% opacity with ±1mm offset jitter, ±1% scale jitter and
    /// ±1° rotation jitter.
    /// </summary>
    internal static class ReportRasterizer
    {
        // The report underlay's single curated watermark opacity.
        private const float WatermarkOpacity = 0.14f;
        private const double PageWidthMm = 297; // A3 landscape; jitter scales with actual width
        private const double TileBakedDpi = 300; // tile body pixels encode this
        private const double OffsetJitterMm = 1.0;
        private const double ScaleJitter = 0.01;
        private const double RotateJitterDeg = 1.0;
        private static readonly System.Random _rng = new();

        /// <summary>
        /// Composes the rasterized page image and the tiled watermark. The tile pattern is
        /// rotated by <b>-1°..+1°</b> (jitter) and drawn with a uniform 14% alpha matrix over
        /// the base page.
        /// </summary>
        public static System.Drawing.Bitmap BurnWatermark(
            System.Drawing.Bitmap page, System.Drawing.Bitmap watermarkTile)
        {
            // The 24-bit output has no alpha, so the page is flattened onto white.
            var burned = new System.Drawing.Bitmap(page.Width, page.Height, PixelFormat.Format24bppRgb);
            using (var g = System.Drawing.Graphics.FromImage(burned))
            {
                g.Clear(System.Drawing.Color.White);
                // Base page.
                g.DrawImageUnscaled(page, 0, 0);

                if (watermarkTile != null)
                {
                    // Pixels per mm assume a 297 mm wide page, so jitter and tile scale follow the
                    // actual pixel width.
                    double pxPerMm = page.Width / PageWidthMm;
                    // Tile PNGs are baked at TileBakedDpi and drawn here at the page's DPI ratio.
                    double tileScale = pxPerMm / (TileBakedDpi / 25.4);
                    double s = tileScale * (1.0 + (_rng.NextDouble() * 2 - 1) * ScaleJitter);
                    double rotation = (_rng.NextDouble() * 2 - 1) * RotateJitterDeg;
                    float dx = (float)((_rng.NextDouble() * 2 - 1) * OffsetJitterMm * pxPerMm);
                    float dy = (float)((_rng.NextDouble() * 2 - 1) * OffsetJitterMm * pxPerMm);

                    // The tile is drawn on a separate transparent layer so the opacity applies to
                    // the tile pattern alone.
                    using var overlay = new System.Drawing.Bitmap(page.Width, page.Height, PixelFormat.Format32bppArgb);
                    using (var og = System.Drawing.Graphics.FromImage(overlay))
                    {
                        og.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        using (var brush = new TextureBrush(watermarkTile, WrapMode.Tile))
                        {
                            // Matrix calls prepend by default, so tile points are scaled first,
                            // then rotated, then shifted.
                            var m = new System.Drawing.Drawing2D.Matrix();
                            m.Translate(dx, dy);                  // random shift
                            m.Rotate((float)rotation);            // random rotation
                            m.Scale((float)s, (float)s);  // tile cell scaled to page px (jittered)
                            brush.Transform = m;
                            og.FillRectangle(brush, 0, 0, page.Width, page.Height);
                        }
                    }

                    // 14%-alpha draw of the overlay onto the page.
                    var cm = new System.Drawing.Imaging.ColorMatrix { Matrix33 = WatermarkOpacity };
                    using var ia = new System.Drawing.Imaging.ImageAttributes();
                    ia.SetColorMatrix(cm, System.Drawing.Imaging.ColorMatrixFlag.Default, System.Drawing.Imaging.ColorAdjustType.Bitmap);
                    g.DrawImage(overlay, new System.Drawing.Rectangle(0, 0, page.Width, page.Height),
                        0, 0, overlay.Width, overlay.Height, System.Drawing.GraphicsUnit.Pixel, ia);
                }
            }
            return burned;
        }
    }
}
