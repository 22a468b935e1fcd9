using System.Drawing;

namespace syrarix.Exporters.Report
{
    /// <summary>
    /// Computes page layout dimensions for field report PDFs at any page size.
    /// Supports different paper sizes and orientations.
    ///
    /// Vertical positions, gutters and font sizes scale with the page height
    /// relative to a 210 mm reference height.
    /// </summary>
    internal class ReportPageLayout
    {
        private const double BaseHeight = 210.0;  // Reference page height (mm) for font/size scaling

        // Print-typography constants
        public const double PtToMm = 0.3528;         // 1 pt = 0.3528 mm
        public const double FontCapHeightRatio = 0.7165; // Arial cap-height ratio

        // Page dimensions
        public double PageWidth { get; }
        public double PageHeight { get; }

        // Margins (mm)
        public double MarginLeft => 20;
        public double MarginRight => 20;
        public double MarginTop => 20;
        public double MarginBottom => 15;

        // Content area
        public double ContentWidth => PageWidth - MarginLeft - MarginRight;
        public double ContentHeight => PageHeight - MarginTop - MarginBottom;

        // Two-column grid (gutter scaled to page height)
        public double TwoColGutter => Scale(6);
        /// <summary>
        /// Example for a 297 × 210 page: (257 − 6) / 2 = 125.5 mm per column.
        /// </summary>
        public double TwoColWidth => (ContentWidth - TwoColGutter) / 2;
        public double TwoColLeftX => MarginLeft;
        public double TwoColRightX => MarginLeft + TwoColWidth + TwoColGutter;

        // Three-column grid (gutter scaled to page height)
        public double ThreeColGutter => Scale(10);
        public double ThreeColWidth => (ContentWidth - 2 * ThreeColGutter) / 3;
        /// <summary>
        /// col is expected to be 0, 1 or 2 and is not range-checked. Example for a 297 × 210 page:
        /// width (257 − 20) / 3 = 79, so the x positions are 20, 109 and 198.
        /// </summary>
        public double ThreeColX(int col) => MarginLeft + col * (ThreeColWidth + ThreeColGutter);

        // ── Cover page ────────────────────────────────────────────────────────────
        public double LargeTitleY => -Scale(30);
        public double TitleY => -Scale(26);
        public double FontSizeTitle => Pt(18);

        // Cover band; vertical values scaled to page height.
        public double CoverBandY => -Scale(26.25);
        public double CoverBandHeight => Scale(368 - 263);   // = 105 mm at reference height
        public double CoverTitleY => -Scale(161.9418275);
        public double CoverLocationY => -Scale(183.6650011);
        public double FontSizeCoverTitle => Pt(24);
        public double FontSizeCoverLocation => Pt(43);
        public double CoverLogoTopY => -Scale(171.62165);
        /// <summary>
        /// Horizontal cover values scale with the width, while vertical ones scale with the height,
        /// so the cover keeps its proportions only if both change together.
        /// </summary>
        public double CoverLogoWidth => CoverX(27.09825);
        public double CoverLogoHeight => Scale(16.66835);
        public double CoverLogoRightX => CoverX(282.66444);
        public double CoverRuleY => -Scale(194.91181);

        // Cover X: scales a horizontal value relative to a 297 mm wide page.
        public double CoverX(double mm) => mm * PageWidth / 297.0;

        // Section label (e.g. "Survey Area" / "Created By").
        public double SubtitleY => -Scale(57 - 22);          // = 35 mm at reference height
        public double FontSizeSectionLabel => Pt(9);

        // Date label.
        public double DateLabelY => -Scale(68 - 20);         // = 48 mm at reference height
        public double FontSizeDateLabel => Pt(9);            // 9pt → 9 × 0.3528 × 0.7165 ≈ 2.27 mm

        // Hours value.
        public double HoursLabelY => -Scale(52);
        public double FontSizeHours => Pt(9);

        // Image grid: top of first row.
        public double ImageGridTop => -Scale(57);

        // Image grid layout
        public double ImageGutter => 2.5;
        public double ImageColWidth => (ContentWidth - 2 * ImageGutter) / 3;
        public double ImageHeight => ImageColWidth;          // Square

        // Captions: offset below image.
        public double CaptionOffsetY => -Scale(3);
        public double FontSizeCaption => Pt(9);              // matches body
        public double FontSizeLegendSub => Pt(6);

        // Footer rule.
        public double FooterRuleY => -Scale(195);

        // Footer text: row pushed down via additive offset.
        public double FooterTextOffsetY => Scale(20 - 15);   // = +5 mm at reference height

        // Font sizes
        public double FontSizeFooter => Pt(7);
        public double FontSizeBody => Pt(9);
        public double FontSizeLargeTitle => Pt(28);          // 28pt → 28 × 0.3528 × 0.7165 ≈ 7.1 mm

        // ── Factory ───────────────────────────────────────────────────────────────

        /// <summary>
        /// Creates a ReportPageLayout for the given paper size and orientation.
        /// </summary>
        public static ReportPageLayout Create(PaperSize size, Orientation orientation)
        {
            var mm = PaperSizeHelper.GetSizeMM(size, orientation);
            return new ReportPageLayout(mm);
        }

        // ── Shared constructor ────────────────────────────────────────────────────

        public ReportPageLayout(Size pageSize)
        {
            PageWidth = pageSize.Width;
            PageHeight = pageSize.Height;
        }

        // ── Helpers ───────────────────────────────────────────────────────────────

        /// <summary>Scales a value relative to the base height.</summary>
        public double Scale(double value) => value * (PageHeight / BaseHeight);

        /// <summary>
        /// Converts points to mm of cap height, scaled to the page height.
        /// Growing the page increases all type proportionally so different page sizes
        /// look like scaled versions of the same report design.
        /// </summary>
        public double Pt(double points) =>
            Scale(points * PtToMm * FontCapHeightRatio);

        /// <summary>
        /// Converts mm of cap height to points (unscaled reverse of Pt).
        /// </summary>
        public static double PointsFromMmCapHeight(double mm) => mm / (PtToMm * FontCapHeightRatio);
    }
}
