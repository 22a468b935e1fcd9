/*
 * Builds the legend and statistics annotation blocks that sit beside a baked analysis in model
 * space. CreateItems measures the target bounds and derives a scale that maps a 1280-unit layout
 * width onto the larger plan extent. It then opens a Layout for each block it needs. AddLegend and
 * AddStatistics draw in layout units, with x running right and y running down from the block's
 * top-left corner, using Layout.Text and Layout.Bar. Those helpers convert positions to world
 * points and append (geometry, colour, order) tuples to the block's Annotation. Bars are
 * rounded-rectangle boundaries turned into solid or gradient hatches.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;
using syrarix.Data;
using syrarix.Data.Statistics;
using syrarix.Utils;

namespace syrarix.Exporters;

internal static class AnalysisBakeAnnotations
{
    /// <summary>
    /// Returns zero, one or two annotations. It returns an empty list for invalid bounds or a zero
    /// or non-finite extent. The legend sits below the box, right-aligned to Max.X. Statistics sit
    /// to the right of the box, level with the legend when one exists and otherwise with the box's
    /// top.
    /// </summary>
    internal static List<AnalysisBakeAnnotation> CreateItems(BoundingBox bounds,
        AnalysisDescriptor descriptor, bool addLegend, bool addStats)
    {
        List<AnalysisBakeAnnotation> result = [ ];
        if (!bounds.IsValid) return result;

        // Uses the larger plan span. When both X and Y spans are zero, it falls back to the
        // diagonal, which is then the Z span.
        double extent = Math.Max(bounds.Max.X - bounds.Min.X, bounds.Max.Y - bounds.Min.Y);
        if (extent <= 0d) extent = bounds.Diagonal.Length;
        if (extent <= 0d || !double.IsFinite(extent)) return result;

        // Example: an extent of 128 gives a scale of 0.1 and a margin of 3.2. The 320-unit legend
        // is then 32 wide, a quarter of the extent.
        double scale = extent / 1280d;
        double margin = extent * 0.025;
        double top = bounds.Min.Y - margin;
        // The None variant, used for single-colour shadows, suppresses the legend block entirely.
        bool hasLegend = addLegend && descriptor.Variant != LegendVariant.None;

        if (hasLegend)
        {
            Layout legend = new("Legend", bounds.Max.X - 320d * scale, top, bounds.Max.Z, scale);
            AddLegend(legend, descriptor);
            result.Add(legend.Annotation);
        }

        // A null Stats makes the lifted comparison false, so no statistics block is made.
        if (addStats && descriptor.Stats?.Count > 0)
        {
            Layout statistics = new("Statistics", bounds.Max.X + margin,
                hasLegend ? top : bounds.Max.Y, bounds.Max.Z, scale);
            AddStatistics(statistics, descriptor);
            result.Add(statistics.Annotation);
        }

        return result;
    }

    /// <summary>
    /// Keeps end labels inside the 0–320 span: the first is left-justified, the last
    /// right-justified, and the rest centred. A single label gets TopLeft.
    /// </summary>
    private static TextJustification EdgeAlignment(int index, int count) =>
        index == 0 ? TextJustification.TopLeft
        : index == count - 1 ? TextJustification.TopRight
        : TextJustification.TopCenter;

    /// <summary>
    /// Uses luma weights of 0.299, 0.587 and 0.114 on the 0–255 channels. Pure red scores 76.2 and
    /// gets white text; yellow scores 225.9 and gets black text.
    /// </summary>
    private static Color Contrast(Color fill) =>
        fill.R * 0.299 + fill.G * 0.587 + fill.B * 0.114 < 140d ? Color.White : Color.Black;

    // Stepped swatches and stop-positioned numeric ticks must report the colour that is
    // actually drawn at that position, not the continuous gradient under its midpoint.
    private static Color SampleColor(AnalysisDescriptor d, float position) =>
        !d.Gradient.Stepped ? d.Gradient.GetColorAt(position)
        : d.Gradient.Stops.LastOrDefault(s => s.Position <= position)?.Color ?? Color.Gray;

    /// <summary>
    /// The legend layout puts the title at y 0, right-aligned at x 320. The 320×16 bar sits at y
    /// 22, in-bar labels at y 25, and captions beneath the bar at y 44.
    /// </summary>
    private static void AddLegend(Layout layout, AnalysisDescriptor d)
    {
        // A sorted copy, so stepped segments and labels run left to right whatever the stored stop
        // order.
        GradientStop[] stops = [ ..d.Gradient.Stops.OrderBy(s => s.Position) ];
        List<(string Text, double X, TextJustification Alignment)> bottomLabels = [ ];

        // Draws two 156-wide half bars with an 8-unit gap, filling 320 in total. Each is a fixed
        // white-to-colour gradient, and the descriptor's stops are not used.
        if (d.Variant == LegendVariant.ShadowTwoTone)
        {
            layout.Bar(0d, 22d, 156d, 16d, Color.White,
                [ new ColorStop(Color.White, 0d), new ColorStop(Color.FromArgb(121, 106, 177), 1d) ],
                4d);
            layout.Bar(164d, 22d, 156d, 16d, Color.White,
                [ new ColorStop(Color.White, 0d), new ColorStop(Color.FromArgb(230, 137, 131), 1d) ],
                4d);
            bottomLabels.Add(("Morning\nShadows", 0d, TextJustification.TopLeft));
            bottomLabels.Add(("Afternoon\nShadows", 320d, TextJustification.TopRight));
        }
        else
        {
            // Draws one solid segment per interval between consecutive stops. The first segment is
            // forced to start at 0 and the last to end at 1, and only the outer ends are rounded.
            // Example: stops at 0, 0.25, 0.5 and 1 give segments 0–80, 80–160 and 160–320,
            // coloured by the first three stops.
            if (d.Gradient.Stepped && stops.Length > 1)
            {
                for (int i = 0; i < stops.Length - 1; i++)
                {
                    double left = i == 0 ? 0f : Math.Clamp(stops[i].Position, 0f, 1f);
                    double right = i == stops.Length - 2
                        ? 1f : Math.Clamp(stops[i + 1].Position, 0f, 1f);
                    layout.Bar(left * 320d, 22d, (right - left) * 320d, 16d, stops[i].Color,
                        roundLeft: left == 0d, roundRight: right == 1d);
                }
            }
            else
            {
                // With two or more stops, this is one gradient bar. With a single stop it is a
                // solid bar in that colour, and with none it is gray.
                layout.Bar(0d, 22d, 320d, 16d, stops.FirstOrDefault()?.Color ?? Color.Gray,
                    stops.Length > 1
                        ? [ .. stops.Select(s => new ColorStop(s.Color, s.Position)) ]
                        : null,
                    radius: 4d);
            }

            if (d.Variant == LegendVariant.HardcodedSubLabels)
            {
                // The cell count is the rounded value range, clamped to 1–100. Each cell is
                // labelled with its index from 0, centred in the cell. Example: a range of 0–8
                // gives labels "0" to "7" at x 20, 60, …, 300.
                int count = Math.Clamp((int)Math.Round(d.Gradient.MaxValue.CurrentValue
                    - d.Gradient.MinValue.CurrentValue), 1, 100);
                for (int i = 0; i < count; i++)
                {
                    // Samples at the cell centre so the label contrasts with the colour actually
                    // drawn beneath it.
                    Color sample = SampleColor(d, (i + 0.5f) / count);
                    layout.Text(i.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        (i + 0.5) / count * 320d, 25d, 9d, TextJustification.TopCenter,
                        Contrast(sample));
                }

                // Spreads captions evenly from 0 to 320. Four labels land at 0, 106.7, 213.3 and
                // 320, and a single label lands at 0.
                string[] labels = d.HardcodedSubLabels ?? [ ];
                for (int i = 0; i < labels.Length; i++)
                    bottomLabels.Add((labels[i], 320d * i / Math.Max(1, labels.Length - 1),
                        EdgeAlignment(i, labels.Length)));
            }
            else if (d.Variant == LegendVariant.StatsCategorySubLabels)
            {
                // Labels every stop except the last, left-aligned 4 units inside the bar from the
                // stop position.
                for (int i = 0; i < stops.Length - 1; i++)
                    layout.Text(StopLabel(stops[i]), stops[i].Position * 320d + 4d, 25d, 9d,
                        TextJustification.TopLeft, Contrast(stops[i].Color));

                // Total rows are dropped so that each remaining category row can pair with one
                // stop interval.
                AnalysisStatistic[] rows = d.Stats?.Where(r => !r.IsTotalRow).ToArray();
                if (rows != null)
                {
                    for (int i = 0; i < rows.Length; i++)
                    {
                        // When there is exactly one more stop than there are rows, each caption
                        // centres on its stop interval; otherwise the rows divide the bar evenly.
                        // The first and last captions are then pinned to the bar ends to match
                        // their edge alignment.
                        double position = stops.Length == rows.Length + 1
                            ? (stops[i].Position + stops[i + 1].Position) / 2f
                            : (i + 0.5) / rows.Length;
                        double x = i == 0 ? 0d : i == rows.Length - 1 ? 320d : position * 320d;
                        bottomLabels.Add((ImageOverlayRenderer.FormatCategoryLabel(rows[i].Label),
                            x, EdgeAlignment(i, rows.Length)));
                    }
                }
            }
            else
            {
                // Labels every stop. Stops at 0 and 1 are inset 4 units and aligned inward; a stop
                // at 0.5, for example, is centred at x 160.
                foreach (GradientStop stop in stops)
                {
                    double position = Math.Clamp(stop.Position, 0f, 1f);
                    double x = position == 0d ? 4d : position == 1d ? 316d : position * 320d;
                    TextJustification alignment = position == 0d ? TextJustification.TopLeft
                        : position == 1d ? TextJustification.TopRight : TextJustification.TopCenter;
                    layout.Text(StopLabel(stop), x, 25d, 9d, alignment,
                        Contrast(SampleColor(d, (float)position)));
                }
            }

            // Prefers the stop's own label. Otherwise it interpolates between the gradient's
            // minimum and maximum and prints at most one decimal in invariant culture. Example:
            // with a range of 10–30, position 0.33 gives 16.6, printed as "16.6".
            string StopLabel(GradientStop stop) => !string.IsNullOrEmpty(stop.Label)
                ? stop.Label
                : (d.Gradient.MinValue.CurrentValue + (d.Gradient.MaxValue.CurrentValue
                    - d.Gradient.MinValue.CurrentValue) * stop.Position)
                    .ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Empty titles, as the shadow variants pass, are skipped inside Text.
        layout.Text(d.LegendTitle, 320d, 0d, 11d, TextJustification.TopRight);
        foreach ((string text, double x, TextJustification alignment) in bottomLabels)
            layout.Text(text, x, 44d, 9d, alignment);
    }

    /// <summary>
    /// Requires Stats to be non-empty, since Max throws on an empty sequence; CreateItems checks
    /// this first. Example: a name column of 100, an area column of 50 and a percent column of 30
    /// put barStart at 160. Width is max(320, 258) = 320, and the bar area is 320 − 30 − 8 − 160 =
    /// 122.
    /// </summary>
    private static void AddStatistics(Layout layout, AnalysisDescriptor d)
    {
        IReadOnlyList<AnalysisStatistic> rows = d.Stats;
        string unit = Units.GetAreaUnitLabel(SyrarixData.GlobalSettings.UnitSystem.Unit);
        double nameColumn = Math.Max(layout.TextWidth(d.ValueHeader, 10d),
            rows.Max(r => layout.TextWidth(r.Label, 11d))) + 8d;
        double areaColumn = Math.Max(layout.TextWidth(unit, 10d),
            rows.Max(r => layout.TextWidth(ImageOverlayRenderer.FormatArea(r.AreaSqM), 11d)));
        double barStart = nameColumn + areaColumn + 10d;
        double percentColumn = Math.Max(18d,
            rows.Max(r => layout.TextWidth(ImageOverlayRenderer.FormatPercentage(r.Percentage), 11d)));
        double width = Math.Max(320d, barStart + 60d + 8d + percentColumn);
        double barArea = width - percentColumn - 8d - barStart;

        layout.Text(d.ValueHeader, 0d, 0d, 10d);
        layout.Text(unit, nameColumn, 0d, 10d);
        layout.Text("%", width, 0d, 10d, TextJustification.TopRight);

        for (int i = 0; i < rows.Count; i++)
        {
            AnalysisStatistic row = rows[i];
            // Rows are 24 units apart, starting below the header line. Text and bars sit 4 units
            // lower within each row.
            double y = 18 + i * 24;
            layout.Text(row.Label, 0d, y + 4d, 11d);
            layout.Text(ImageOverlayRenderer.FormatArea(row.AreaSqM), nameColumn, y + 4d, 11d);
            layout.Text(ImageOverlayRenderer.FormatPercentage(row.Percentage), width, y + 4d, 11d,
                TextJustification.TopRight);

            // A total row gets a gray rule across its top instead of a bar.
            if (row.IsTotalRow)
            {
                layout.Annotation.Objects.Add((new LineCurve(layout.Point(0d, y),
                    layout.Point(width, y)), Color.Gray, 1));
                continue;
            }

            // A non-finite fraction counts as 0, and any other fraction is clamped to 0–1.
            double fraction = double.IsFinite(row.BarFraction) ? Math.Clamp(row.BarFraction, 0d, 1d) : 0d;
            double filled = barArea * fraction;
            // The gray track is drawn at order 1 only when the fill is partial. The coloured fill
            // at order 2 draws over it.
            if (fraction < 1d)
                layout.Bar(barStart, y + 4d, barArea, 14d, Color.FromArgb(225, 225, 225), radius: 3d);
            layout.Bar(barStart, y + 4d, filled, 14d, Color.FromArgb(row.ColorArgb), radius: 3d,
                order: 2, clipToWidth: barArea);
        }
    }

    /// <summary>
    /// Maps layout units to world points on a plane at a fixed Z, scaled by _scale. It collects
    /// everything drawn into one AnalysisBakeAnnotation.
    /// </summary>
    private sealed class Layout
    {
        private readonly double _left, _top, _z, _scale;
        public AnalysisBakeAnnotation Annotation { get; }

        public Layout(string name, double left, double top, double z, double scale)
        {
            Annotation = new(name);
            _left = left; _top = top; _z = z; _scale = scale;
        }

        /// <summary>
        /// Y is subtracted because layout y grows downward. Example: with left 100, top 50 and
        /// scale 0.1, the point (320, 44) maps to (132, 45.6, z).
        /// </summary>
        public Point3d Point(double x, double y) =>
            new(_left + x * _scale, _top - y * _scale, _z);

        /// <summary>
        /// Text height is converted to world units here. DimensionScale 1 leaves that height as
        /// set.
        /// </summary>
        private TextEntity CreateText(string text, double x, double y, double height,
            TextJustification alignment = TextJustification.TopLeft) => new()
            {
                PlainText = text ?? string.Empty,
                Plane = new Plane(Point(x, y), Vector3d.ZAxis),
                Font = new Rhino.DocObjects.Font("Segoe UI"),
                TextHeight = height * _scale,
                DimensionScale = 1d,
                Justification = alignment,
            };

        /// <summary>
        /// Measures a temporary entity at the origin and converts the width back to layout units.
        /// It returns 0 when the box is invalid.
        /// </summary>
        public double TextWidth(string text, double height)
        {
            using TextEntity entity = CreateText(text, 0d, 0d, height);
            BoundingBox bounds = entity.GetBoundingBox(true);
            return bounds.IsValid ? (bounds.Max.X - bounds.Min.X) / _scale : 0d;
        }

        public void Text(string text, double x, double y, double height,
            TextJustification alignment = TextJustification.TopLeft, Color? color = null)
        {
            // Null or empty text adds nothing.
            if (string.IsNullOrEmpty(text)) return;
            Annotation.Objects.Add((CreateText(text, x, y, height, alignment), color ?? Color.Black, 2));
        }

        public void Bar(double x, double y, double width, double height, Color color,
            ColorStop[] stops = null, double radius = 4d, bool roundLeft = true,
            bool roundRight = true, int order = 1, double? clipToWidth = null)
        {
            // Zero or negative sizes draw nothing, for example a fill whose fraction is 0.
            if (width <= 0d || height <= 0d) return;
            using PolyCurve boundary = CreateBarBoundary(width, height, radius, roundLeft, roundRight);
            // A fill narrower than twice the radius would round into a pill of its own.
            // Intersecting it with the full-track outline makes it follow the track's rounded left
            // end instead. Example: with radius 3, a fill 4 wide is clipped.
            if (clipToWidth is > 0d && width < clipToWidth.Value && width < 2d * radius)
            {
                using PolyCurve track = CreateBarBoundary(clipToWidth.Value, height, radius, true, true);
                Curve[] clipped = Curve.CreateBooleanIntersection(boundary, track, 1e-07);
                try
                {
                    foreach (Curve item in clipped) AddBarHatch(item, x, y, width, color, stops, order);
                }
                finally
                {
                    // Each intersection curve is hatched and then disposed, even if hatching
                    // throws.
                    foreach (Curve item in clipped) item.Dispose();
                }
                return;
            }

            AddBarHatch(boundary, x, y, width, color, stops, order);
        }

        private void AddBarHatch(Curve boundary, double x, double y, double width, Color color,
            ColorStop[] stops, int order)
        {
            // Scales the origin-based boundary into world size in place. The hatch plane's origin
            // then positions it at (x, y).
            boundary.Transform(Transform.Scale(Point3d.Origin, _scale));
            Hatch hatch = Hatch.Create(new Plane(Point(x, y), Vector3d.ZAxis), boundary, null, 0, 0d, 1d);
            // When Create returns null, nothing is added.
            if (hatch is null) return;

            // The gradient runs from the bar's left edge to its right edge, so stop positions are
            // fractions of the bar width.
            if (stops is { Length: > 1 })
            {
                ColorGradient gradient = new()
                {
                    GradientType = GradientType.Linear,
                    StartPoint = Point(x, y),
                    EndPoint = Point(x + width, y),
                };
                gradient.SetColorStops(stops);
                hatch.SetGradientFill(gradient);
            }

            Annotation.Objects.Add((hatch, color, order));
        }

        /// <summary>
        /// Clamps the radius to half the smaller side, and any square-ended side uses radius 0. The
        /// outline runs from the top-left: top edge, right edge and bottom edge, then back up the
        /// left, with y going negative downward and an arc at each rounded corner. Zero-length
        /// lines, such as the sides of a bar whose radius equals half its height, are skipped.
        /// </summary>
        private static PolyCurve CreateBarBoundary(double width, double height, double radius,
            bool roundLeft, bool roundRight)
        {
            radius = Math.Clamp(radius, 0d, Math.Min(width, height) / 2d);
            double left = roundLeft ? radius : 0d, right = roundRight ? radius : 0d;

            Point3d topLeft = new(left, 0d, 0d), topRight = new(width - right, 0d, 0d),
                topRightCorner = new(width, -right, 0d), bottomRightCorner = new(width, -height + right, 0d),
                bottomRight = new(width - right, -height, 0d), bottomLeft = new(left, -height, 0d),
                bottomLeftCorner = new(0d, -height + left, 0d), topLeftCorner = new(0d, -left, 0d);
            PolyCurve boundary = new();
            void AddLine(Point3d start, Point3d end)
            {
                if (start != end) boundary.Append(new Line(start, end));
            }

            AddLine(topLeft, topRight);
            if (right > 0d) boundary.Append(new Arc(topRight, Vector3d.XAxis, topRightCorner));
            AddLine(topRightCorner, bottomRightCorner);
            if (right > 0d) boundary.Append(new Arc(bottomRightCorner, -Vector3d.YAxis, bottomRight));
            AddLine(bottomRight, bottomLeft);
            if (left > 0d) boundary.Append(new Arc(bottomLeft, -Vector3d.XAxis, bottomLeftCorner));
            AddLine(bottomLeftCorner, topLeftCorner);
            if (left > 0d) boundary.Append(new Arc(topLeftCorner, Vector3d.YAxis, topLeft));
            return boundary;
        }
    }
}
