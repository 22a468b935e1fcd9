/*
 * Collects report drawing calls into per-page lists of InDesign XML elements and later writes them
 * out as a zipped IDML package. Each Add method maps its world point through ToPageInner to a page
 * index and page-local millimetres, gets or creates that page's PageItems, and appends elements
 * whose positions PageInnerToSpread has turned into points. Text also adds a separate story
 * document, images record a file to copy, and colours register swatches in a shared palette. Save
 * then copies linked images and fonts beside the output and builds the package: spreads grouped
 * from the pages, their stories, the master spread, style, swatch, font and preference resources,
 * and the designmap that references them. One IdGen instance numbers the generated Self ids in
 * both phases, so they stay distinct within a package.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace syrarix.Exporters.Report.Idml
{
    /// <summary>
    /// Buffers report content and writes an .idml package (InDesign
    /// interchange) from it. <see cref="AddText"/> stories are editable
    /// InDesign text frames, vector marks are native path items, and images
    /// are rectangles linked to files copied into a Links folder next to the
    /// .idml. There is one InDesign page per report grid cell, with cells
    /// placed left-to-right and rows top-to-bottom. World y points up from a
    /// cell's lower edge while InDesign's y points down from the page's top,
    /// so this emitter inverts y when mapping world mm onto a page.
    /// </summary>
    internal sealed class IdmlEmitter : IReportSink
    {
        /// <summary>
        /// Page width and height in millimetres; every page and spread size in points is derived
        /// from these through MmToPt, e.g. 210 mm becomes 595.28 pt.
        /// </summary>
        private readonly double _pageWmm;
        private readonly double _pageHmm;
        /// <summary>
        /// Full layout height in mm; ToPageInner measures rows down from this top edge, because
        /// world y grows upward from the layout's bottom.
        /// </summary>
        private readonly double _layoutHmm;
        /// <summary>
        /// Number of page cells per grid row; a page index is row * _gridCols + column.
        /// </summary>
        private readonly int _gridCols;
        /// <summary>
        /// 72 points per inch divided by 25.4 mm per inch, about 2.8346 pt per mm.
        /// </summary>
        private const double MmToPt = 72.0 / 25.4;
        /// <summary>
        /// Tolerance added before flooring in ToPageInner, so a point lying on a cell edge, or a
        /// hair short of it through rounding, falls into the following cell.
        /// </summary>
        private const double Epsilon = 0.001;
        /// <summary>
        /// Multiplier on the text height used both for story leading and for the extra height each
        /// additional line adds to a text frame, so the two stay in step.
        /// </summary>
        private const double LeadingFactor = 1.7600000000000002;
        /// <summary>
        /// Ids of the single master spread and its page, taken from _ids in the constructor; every
        /// document page applies _masterSelf, and _masterPageSelf stands in as the section's first
        /// page when no content page exists.
        /// </summary>
        private readonly string _masterSelf;
        private readonly string _masterPageSelf;
        /// <summary>
        /// Written on every package root by WrapPackage and on the designmap Document element.
        /// </summary>
        private const string DOMVersion = "17.0";
        /// <summary>
        /// Namespace for the packaging root elements and for the designmap's references to the
        /// other parts.
        /// </summary>
        private const string IdPkgNs = "http://ns.adobe.com/AdobeInDesign/idml/1.0/packaging";
        /// <summary>
        /// The one layer that each emitted page item names; BuildLayer defines it and the designmap
        /// marks it active.
        /// </summary>
        private const string LayerSelf = "uLayer1";
        private const string SectionSelf = "uSection1";
        /// <summary>
        /// Reference used for an absent fill or stroke; BuildGraphic emits the matching Swatch
        /// element.
        /// </summary>
        private const string SwatchNone = "Swatch/None";
        /// <summary>
        /// In points: the vertical gap between stacked spreads in WriteIdmlPackage and the
        /// pasteboard margin written by BuildPreferences.
        /// </summary>
        private const double PasteboardSpaceMinPt = 36.0;

        /// <summary>
        /// System.Drawing.Size holds integers, so page and layout sizes arrive as whole
        /// millimetres; of the layout size only the height is kept.
        /// </summary>
        public IdmlEmitter(Size pageSizeMm, Size layoutSizeMm, int gridCols)
        {
            _pageWmm = pageSizeMm.Width;
            _pageHmm = pageSizeMm.Height;
            _layoutHmm = layoutSizeMm.Height;
            // A column count below one is raised to one, so the row * columns + column arithmetic
            // always has at least one column.
            _gridCols = Math.Max(1, gridCols);
            // The first two ids go to the master spread and master page, so with IdGen's starting
            // value these are u1000 and u1001.
            _masterSelf = _ids.Next();
            _masterPageSelf = _ids.Next();
        }

        /// <summary>
        /// Adds one text frame to the page holding worldPt plus the story that fills it; the two
        /// are tied through storySelf, which the frame names as its ParentStory.
        /// </summary>
        public void AddText(
            Rhino.Geometry.Point3d worldPt,
            string text,
            double textHeightMm,
            int rhinoJustification,
            string fontName,
            double textWidthMm,
            Color color,
            double rotationDegrees = 0.0)
        {
            // The check runs on the raw text, before wrapping.
            if (string.IsNullOrEmpty(text))
            {
                // InDesign doesn't permit empty stories.
                return;
            }

            (int pageIdx, double xInner, double yInner) = ToPageInner(worldPt);
            PageItems page = EnsurePage(pageIdx);

            // The text is replaced by the lines ReportTypography.Lines returns for this height,
            // font and width, rejoined with newlines, so the line count and frame height below
            // follow those lines.
            text = string.Join("\n", ReportTypography.Lines(text, textHeightMm, fontName, textWidthMm));
            string[] lines = text.Split('\n');
            // Rhino auto-sizes a 0-width TextEntity to its text; InDesign's closest
            // equivalent is an auto-sizing HeightAndWidth frame (grow in all
            // directions, line breaks respected). A non-zero width wraps text to that
            // width, so the frame is fixed-sized at the stated width.
            bool autoSized = textWidthMm <= 0.0;
            // Split always yields at least one element, so Max always has input; the widest
            // measured line sets the auto-sized frame width.
            double maxLineWidthMm = lines.Max(line => ReportRasterEmitter.MeasureTextWidthMm(line, textHeightMm, fontName));
            // An auto-sized frame gets 20% of the text height as padding and is at least 0.1 mm
            // wide; e.g. a 40 mm widest line at 3 mm text height gives 40.6 mm.
            double frameWidthMm = autoSized
                ? Math.Max(0.1, maxLineWidthMm + (textHeightMm * 0.2))
                : textWidthMm;
            // One line takes 1.4 text heights and each further line adds LeadingFactor text
            // heights: 3 mm text with two lines gives 3 * (1.4 + 1.76) = 9.48 mm.
            double frameHeightMm = textHeightMm * (1.4 + (LeadingFactor * (lines.Length - 1)));

            (double frameXmm, double frameYmm, string justification, string anchor) = ResolveAnchor(
                rhinoJustification,
                xInner,
                yInner,
                frameWidthMm,
                frameHeightMm,
                textHeightMm);

            // A fixed-width frame only grows in height, so wrapped text keeps the stated width.
            string autoSizingType = autoSized ? "HeightAndWidth" : "HeightOnly";
            // Only a frame that grows in both directions ignores line breaks
            // while auto-sizing.
            bool ignoreLineBreaksOnAutoSize = autoSized;

            // The frame rotates about the original anchor point (xInner, yInner), not about the
            // shifted frame corner, so rotated text stays pinned where the report placed it.
            string frameItemTransform = BuildFrameTransform(frameXmm, frameYmm, xInner, yInner, rotationDegrees);

            // The story id is drawn right after the frame id; it also names the story's own part
            // file when the package is written.
            string frameSelf = _ids.Next();
            string storySelf = _ids.Next();
            page.Items.Add(BuildTextFrame(
                frameSelf,
                storySelf,
                frameWidthMm,
                frameHeightMm,
                frameItemTransform,
                autoSizingType,
                anchor,
                ignoreLineBreaksOnAutoSize));
            // The story is kept apart from the page items because WriteIdmlPackage writes each
            // story as its own Stories/ part.
            var storyDoc = BuildTextStory(storySelf, text, textHeightMm, fontName, justification, color);
            page.Stories.Add((storySelf, storyDoc));
        }

        /// <summary>
        /// Places a linked image rectangle of widthMm by heightMm whose top-left corner, in page
        /// terms, is worldPt's page position; an empty path adds nothing.
        /// </summary>
        public void AddImage(
            Rhino.Geometry.Point3d worldPt,
            string sourceBitmapPath,
            double widthMm,
            double heightMm)
        {
            if (string.IsNullOrEmpty(sourceBitmapPath))
            {
                return;
            }

            (int pageIdx, double xMm, double yInner) = ToPageInner(worldPt);
            PageItems page = EnsurePage(pageIdx);

            // Three ids: the frame rectangle, the Image inside it, and the Link that points at the
            // copied file.
            string rectSelf = _ids.Next();
            string imageSelf = _ids.Next();
            string linkSelf = _ids.Next();

            // Each distinct source file gets its own `Links/` entry, keyed off
            // the source file's own name (same name when unique).
            string linkFileName = MintLinkFileName(sourceBitmapPath);
            // One entry is recorded per call, even for a repeated source; CopyLinkedImages then
            // copies that file again, with overwrite, to the same link name.
            _linkedImages.Add(new LinkedImage(sourceBitmapPath, linkFileName));
            // The URI is relative, so the package expects the Links folder beside the .idml, which
            // CopyLinkedImages creates.
            string linkUri = "file:Links/" + linkFileName;

            using Image bmp = Image.FromFile(sourceBitmapPath);
            // A resolution of zero or less falls back to 72 dpi, at which one pixel is one point.
            double dpiX = bmp.HorizontalResolution > 0 ? bmp.HorizontalResolution : 72.0;
            double dpiY = bmp.VerticalResolution > 0 ? bmp.VerticalResolution : 72.0;

            page.Items.Add(BuildImageRectangle(
                rectSelf,
                imageSelf,
                linkSelf,
                linkUri,
                xMm,
                yInner,
                widthMm,
                heightMm,
                bmp.Width,
                bmp.Height,
                dpiX,
                dpiY));
        }

        /// <summary>
        /// Fill only, with the None swatch as stroke; the page-local point becomes the rectangle's
        /// top-left corner.
        /// </summary>
        public void AddFilledRectangle(Rhino.Geometry.Point3d worldPt, double widthMm, double heightMm, Color fill)
        {
            (int pageIdx, double xMm, double yInner) = ToPageInner(worldPt);
            PageItems page = EnsurePage(pageIdx);

            string self = _ids.Next();
            page.Items.Add(BuildRectangle(
                self,
                xMm,
                yInner,
                widthMm,
                heightMm,
                SwatchRef(fill),
                SwatchNone));
        }

        /// <summary>
        /// The corner flags choose which corners BuildRectangle rounds; with no flag set, or a zero
        /// radius, a plain rectangle results.
        /// </summary>
        public void AddFilledRoundedRectangle(
            Rhino.Geometry.Point3d worldPt,
            double widthMm,
            double heightMm,
            double cornerRadiusMm,
            bool roundTL,
            bool roundTR,
            bool roundBR,
            bool roundBL,
            Color fill)
        {
            (int pageIdx, double xMm, double yInner) = ToPageInner(worldPt);
            PageItems page = EnsurePage(pageIdx);

            string self = _ids.Next();
            page.Items.Add(BuildRectangle(
                self,
                xMm,
                yInner,
                widthMm,
                heightMm,
                SwatchRef(fill),
                SwatchNone,
                cornerRadiusMm,
                roundTL,
                roundTR,
                roundBR,
                roundBL));
        }

        /// <summary>
        /// Stroke only, with the fill set to None; no stroke weight attribute is written for it.
        /// </summary>
        public void AddOutlinedRectangle(Rhino.Geometry.Point3d worldPt, double widthMm, double heightMm, Color stroke)
        {
            (int pageIdx, double xMm, double yInner) = ToPageInner(worldPt);
            PageItems page = EnsurePage(pageIdx);

            string self = _ids.Next();
            page.Items.Add(BuildRectangle(
                self,
                xMm,
                yInner,
                widthMm,
                heightMm,
                SwatchNone,
                SwatchRef(stroke)));
        }

        /// <summary>
        /// Both ends are mapped separately, but the line goes onto the start point's page and the
        /// end point's page index is discarded.
        /// </summary>
        public void AddLine(Rhino.Geometry.Point3d worldStart, Rhino.Geometry.Point3d worldEnd, Color color, double strokeWeightMm)
        {
            (int startPageIdx, double x1Mm, double y1Inner) = ToPageInner(worldStart);
            (_, double x2Mm, double y2Inner) = ToPageInner(worldEnd);
            PageItems page = EnsurePage(startPageIdx);

            string self = _ids.Next();
            // The stroke weight is converted from mm to points here, because BuildLine takes
            // points.
            page.Items.Add(BuildLine(self, x1Mm, y1Inner, x2Mm, y2Inner, SwatchRef(color), strokeWeightMm * MmToPt));
        }

        /// <summary>
        /// A filled disc with no stroke; passing a weight of 0 makes BuildOval leave out the stroke
        /// attributes.
        /// </summary>
        public void AddCircle(Rhino.Geometry.Point3d worldPt, double radiusMm, Color color)
        {
            (int pageIdx, double cxMm, double cyInner) = ToPageInner(worldPt);
            PageItems page = EnsurePage(pageIdx);

            string self = _ids.Next();
            page.Items.Add(BuildOval(self, cxMm, cyInner, radiusMm, SwatchRef(color), SwatchNone, 0.0));
        }

        /// <summary>
        /// A ring from radiusMm in to 0.9 * radiusMm plus one needle 1.1 * radiusMm long and 0.15 *
        /// radiusMm wide, so the needle reaches past the ring; BuildHand treats 0 degrees as
        /// straight up on the page.
        /// </summary>
        public void AddNorthIcon(Rhino.Geometry.Point3d worldPt, double radiusMm, double angleDeg, Color color)
        {
            (int pageIdx, double cxMm, double cyInner) = ToPageInner(worldPt);
            PageItems page = EnsurePage(pageIdx);
            string swatch = SwatchRef(color);
            page.Items.Add(BuildRing(_ids.Next(), cxMm, cyInner, radiusMm, radiusMm * 0.9, swatch));
            page.Items.Add(BuildHand(_ids.Next(), cxMm, cyInner, radiusMm * 1.1, radiusMm * 0.15, angleDeg, swatch));
        }

        /// <summary>
        /// A ring from radiusMm in to 0.85 * radiusMm plus hour and minute hands of 0.5 and 0.65
        /// radii, both 0.1 radius wide; the hands follow the ring in the page's item order.
        /// </summary>
        public void AddClockIcon(Rhino.Geometry.Point3d worldPt, double radiusMm, double hourAngleDeg, double minuteAngleDeg, Color color)
        {
            (int pageIdx, double cxMm, double cyInner) = ToPageInner(worldPt);
            PageItems page = EnsurePage(pageIdx);
            string swatch = SwatchRef(color);
            page.Items.Add(BuildRing(_ids.Next(), cxMm, cyInner, radiusMm, radiusMm * 0.85, swatch));
            page.Items.Add(BuildHand(_ids.Next(), cxMm, cyInner, radiusMm * 0.5, radiusMm * 0.1, hourAngleDeg, swatch));
            page.Items.Add(BuildHand(_ids.Next(), cxMm, cyInner, radiusMm * 0.65, radiusMm * 0.1, minuteAngleDeg, swatch));
        }

        /// <summary>
        /// Drawn by BuildRing as a stroked circle, so the band is the stroke rather than a filled
        /// shape.
        /// </summary>
        public void AddFilledRing(Rhino.Geometry.Point3d worldPt, double outerRadiusMm, double innerRadiusMm, Color color)
        {
            (int pageIdx, double cxMm, double cyInner) = ToPageInner(worldPt);
            PageItems page = EnsurePage(pageIdx);
            page.Items.Add(BuildRing(_ids.Next(), cxMm, cyInner, outerRadiusMm, innerRadiusMm, SwatchRef(color)));
        }

        /// <summary>
        /// An arc band drawn as one open Bezier segment, stroked thicknessMm wide along the band's
        /// centre radius; angles are degrees counterclockwise from the positive x axis as seen on
        /// the page.
        /// </summary>
        public void AddFilledQuarterRing(
            Rhino.Geometry.Point3d worldPt,
            double radiusMm,
            double thicknessMm,
            double startDeg,
            double endDeg,
            Color color)
        {
            (int pageIdx, double cxMm, double cyInner) = ToPageInner(worldPt);
            PageItems page = EnsurePage(pageIdx);

            (double cxPt, double cyPt) = PageInnerToSpread(cxMm, cyInner);
            // The path follows the middle of the band; a stroke centred on it spans radiusMm -
            // thicknessMm out to radiusMm. E.g. radius 10 mm and thickness 2 mm give a path radius
            // of 9 mm, about 25.51 pt.
            double radPt = (radiusMm - (thicknessMm / 2.0)) * MmToPt;
            double startRad = startDeg * Math.PI / 180.0;
            double endRad = endDeg * Math.PI / 180.0;

            // Cubic Bezier approximation of a circular arc: K = (4/3)*tan(span/4).
            double control = (4.0 / 3.0) * Math.Tan((endRad - startRad) / 4.0);

            // y is negated because page y points down: start 0 and end 90 degrees at 25.51 pt give
            // start (25.51, 0) and end (0, -25.51), directly above the centre.
            double startX = radPt * Math.Cos(startRad);
            double startY = -radPt * Math.Sin(startRad);
            double endX = radPt * Math.Cos(endRad);
            double endY = -radPt * Math.Sin(endRad);

            // The ItemTransform translates to the arc centre, so path points and bounds are
            // relative to it, and the bounds come from the two end points. Each end's handle lies
            // on the circle's tangent, control * radPt long: leaving the start toward increasing
            // angle and reaching the end from the opposite side.
            page.Items.Add(new XElement(
                "GraphicLine",
                new XAttribute("Self", _ids.Next()),
                new XAttribute("ItemLayer", LayerSelf),
                new XAttribute("FillColor", SwatchNone),
                new XAttribute("StrokeColor", SwatchRef(color)),
                new XAttribute("StrokeWeight", Inv("{0}", thicknessMm * MmToPt)),
                new XAttribute("EndCap", "ButtEndCap"),
                new XAttribute("ItemTransform", Inv("1 0 0 1 {0} {1}", cxPt, cyPt)),
                new XAttribute("GeometricBounds", Inv(
                    "{0} {1} {2} {3}",
                    Math.Min(startY, endY),
                    Math.Min(startX, endX),
                    Math.Max(startY, endY),
                    Math.Max(startX, endX))),
                new XElement(
                    "Properties",
                    new XElement(
                        "PathGeometry",
                        new XElement(
                            "GeometryPathType",
                            new XAttribute("PathOpen", "true"),
                            new XElement(
                                "PathPointArray",
                                BuildPathPoint(startX, startY, startX, startY, startX - (control * radPt * Math.Sin(startRad)), startY - (control * radPt * Math.Cos(startRad))),
                                BuildPathPoint(
                                    endX,
                                    endY,
                                    endX + (control * radPt * Math.Sin(endRad)),
                                    endY + (control * radPt * Math.Cos(endRad)),
                                    endX,
                                    endY)))))));
        }

        /// <summary>
        /// Writes the Links and Document fonts folders beside outputPath and then the package,
        /// built from everything buffered by the Add calls so far.
        /// </summary>
        public void Save(string outputPath)
        {
            // Linked images and document fonts are placed next to the .idml
            // before the package itself is written.
            CopyLinkedImages(outputPath);
            CopyDocumentFonts(outputPath);
            // Copy failures from IO or access errors are logged and skipped in both helpers, so
            // the package is still written after them.
            WriteIdmlPackage(outputPath);
        }

        /// <summary>
        /// Copies the embedded report fonts and the Lato licence notice into
        /// InDesign's "Document fonts" folder next to <paramref name="outputPath"/>,
        /// so the document renders with the intended faces where they are not
        /// installed.
        /// </summary>
        private void CopyDocumentFonts(string outputPath)
        {
            // A path with no directory part falls back to the current directory.
            string fontsDir = Path.Combine(Path.GetDirectoryName(outputPath) ?? ".", "Document fonts");
            Directory.CreateDirectory(fontsDir);

            // The licence text resource is appended to the font list so it is copied in the same
            // loop.
            foreach (string resource in FontResources.TtfResources.Concat(new[] { "syrarix.Exporters.Report.Resources.LATO_LICENSE.txt" }))
            {
                try
                {
                    // Each resource is extracted with FontResources.ExtractToTemp and copied under
                    // that file's own name, replacing an earlier copy.
                    string source = FontResources.ExtractToTemp(resource);
                    string dest = Path.Combine(fontsDir, Path.GetFileName(source));
                    File.Copy(source, dest, overwrite: true);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // IO and access failures skip only this resource and are reported on the Rhino
                    // command line; any other exception ends Save before the package is written.
                    Rhino.RhinoApp.WriteLine($"IDML font copy skipped ({resource}): {ex.Message}");
                }
            }
        }

        private void CopyLinkedImages(string outputPath)
        {
            // Links folder beside the output, matching the file:Links/ URIs set in AddImage; a
            // path with no directory part uses the current directory.
            string linksDir = Path.Combine(Path.GetDirectoryName(outputPath) ?? ".", "Links");
            Directory.CreateDirectory(linksDir);

            foreach (LinkedImage li in _linkedImages)
            {
                string dest = Path.Combine(linksDir, li.LinkFileName);
                try
                {
                    // When the source already is the destination, as when report images sit in
                    // that Links folder, nothing is copied; both paths are fully resolved and
                    // compared ignoring case.
                    if (string.Equals(Path.GetFullPath(li.SourcePath), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Overwrite replaces a file left by an earlier export or an earlier entry for
                    // the same source.
                    File.Copy(li.SourcePath, dest, overwrite: true);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Rhino.RhinoApp.WriteLine($"IDML link copy skipped ({li.LinkFileName}): {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Creates the zip at outputPath, replacing any existing file, and writes the mimetype
        /// entry first, then each spread with its stories, then the shared resources, and last
        /// designmap.xml, which lists the spread and story parts gathered on the way.
        /// </summary>
        private void WriteIdmlPackage(string outputPath)
        {
            using FileStream fs = File.Create(outputPath);
            using ZipArchive zip = new(fs, ZipArchiveMode.Create);

            WriteMimetypeStored(zip);

            // Page count is the highest used index plus one, so gaps still yield consecutive
            // pages; e.g. content only on pages 0 and 3 gives four pages.
            int pageCount = _pages.Count == 0 ? 0 : _pages.Keys.Max() + 1;
            for (int gi = 0; gi < pageCount; gi++)
            {
                // Gaps get empty PageItems, so the lookups by index below find an entry and blank
                // pages are still emitted.
                EnsurePage(gi);
            }

            // The first page stands alone on its own spread; every following
            // pair of pages shares one spread, left page then right page,
            // with no gap between them.
            List<string> spreadFiles = new();
            List<string> storyFiles = new();
            List<string> storySelfs = new();
            string? firstPageSelf = null;
            // Each spread sits one page height plus the pasteboard gap below the one before, e.g.
            // 297 mm pages give 841.89 + 36 = 877.89 pt per step.
            double spreadStepPt = _pageHmm * MmToPt + PasteboardSpaceMinPt;
            double pageWidthPt = _pageWmm * MmToPt;

            // Counts the spreads already handled; it sets each spread's vertical offset.
            int originalPageIdx = 0;
            List<List<int>> spreads = new();
            int nextPage = 0;
            // Page 0 always gets a spread of its own.
            if (nextPage < pageCount)
            {
                spreads.Add(new List<int> { nextPage++ });
            }

            // Remaining pages are paired and an odd last page stands alone: five pages give
            // spreads [0], [1, 2], [3, 4]; four pages give [0], [1, 2], [3].
            while (nextPage < pageCount)
            {
                int left = nextPage;
                int right = nextPage + 1;
                spreads.Add(right < pageCount ? new List<int> { left, right } : new List<int> { left });
                nextPage += right < pageCount ? 2 : 1;
            }

            foreach (List<int> spreadPages in spreads)
            {
                // Spread and page ids are drawn here, after the content ids, so they come after
                // every id issued by the Add methods.
                string spreadSelf = _ids.Next();
                double spreadYOffsetPt = originalPageIdx * spreadStepPt;
                string spreadFile = "Spreads/Spread_" + spreadSelf + ".xml";

                List<object> spreadContents = new();
                int pageCountHere;
                int bindingLocation;

                // A single page keeps its items where they are, with the page at x offset 0 and
                // binding location 0.
                if (spreadPages.Count == 1)
                {
                    string pageSelf = _ids.Next();
                    // The first page written, on the first spread, becomes the section's starting
                    // page.
                    if (firstPageSelf == null)
                    {
                        firstPageSelf = pageSelf;
                    }

                    PageItems po = _pages[spreadPages[0]];
                    spreadContents.Add(BuildPage(pageSelf, "", _masterSelf));
                    spreadContents.Add(po.Items);
                    pageCountHere = 1;
                    bindingLocation = 0;
                }
                else
                {
                    string leftPageSelf = _ids.Next();
                    string rightPageSelf = _ids.Next();
                    if (firstPageSelf == null)
                    {
                        firstPageSelf = leftPageSelf;
                    }

                    // The left-hand page's items shift back by one page width
                    // so they land on the left page of the spread.
                    PageItems leftPageItems = _pages[spreadPages[0]];
                    PageItems rightPageItems = _pages[spreadPages[1]];
                    // This changes the stored elements themselves rather than copies of them.
                    foreach (XElement item in leftPageItems.Items)
                    {
                        ShiftItemTransformX(item, -pageWidthPt);
                    }

                    // The left page spans -pageWidthPt to 0 and the right page 0 to pageWidthPt,
                    // so the pages meet at x 0, and binding location 1 places the binding after
                    // the first page of the spread.
                    spreadContents.Add(BuildPage(leftPageSelf, "", _masterSelf, -pageWidthPt));
                    spreadContents.Add(BuildPage(rightPageSelf, "", _masterSelf, 0.0));
                    spreadContents.Add(leftPageItems.Items);
                    spreadContents.Add(rightPageItems.Items);
                    pageCountHere = 2;
                    bindingLocation = 1;
                }

                // Page items follow the Page elements inside the Spread, and the spread's
                // ItemTransform only moves it down by its offset.
                XDocument spreadDoc = WrapPackage(
                    "Spread",
                    new XElement(
                        "Spread",
                        new XAttribute("Self", spreadSelf),
                        new XAttribute("PageCount", pageCountHere.ToString()),
                        new XAttribute("BindingLocation", bindingLocation.ToString()),
                        new XAttribute("ItemTransform", Inv("1 0 0 1 0 {0}", spreadYOffsetPt)),
                        spreadContents));
                WriteEntry(zip, spreadFile, spreadDoc);
                spreadFiles.Add(spreadFile);

                // Stories are written in spread order, so StoryList and the designmap's Story
                // references follow page order.
                foreach (int gi in spreadPages)
                {
                    PageItems po = _pages[gi];
                    foreach ((string storySelf, XDocument storyDoc) in po.Stories)
                    {
                        string storyFile = "Stories/Story_" + storySelf + ".xml";
                        WriteEntry(zip, storyFile, storyDoc);
                        storyFiles.Add(storyFile);
                        storySelfs.Add(storySelf);
                    }
                }

                originalPageIdx++;
            }

            // With no pages at all, the section points at the master page so PageStart still names
            // a page that exists.
            firstPageSelf ??= _masterPageSelf;

            WriteEntry(zip, "MasterSpreads/MasterSpread_" + _masterSelf + ".xml", BuildEmptyMaster());
            WriteEntry(zip, "Resources/Styles.xml", BuildStyles());
            // The palette holds every colour SwatchRef registered during the Add calls, so each
            // FillColor and StrokeColor reference written earlier has a swatch.
            WriteEntry(zip, "Resources/Graphic.xml", BuildGraphic(_swatchPalette));
            WriteEntry(zip, "Resources/Fonts.xml", BuildFonts());
            WriteEntry(zip, "Resources/Preferences.xml", BuildPreferences());
            WriteEntry(zip, "META-INF/container.xml", BuildContainer());
            // Built last because it needs the spread and story lists and the first page id
            // gathered above.
            WriteEntry(zip, "designmap.xml", BuildDesignmap(spreadFiles, storyFiles, storySelfs, firstPageSelf, pageCount));
        }

        /// <summary>
        /// Buffered content for one page: Items go inline into the spread XML, and Stories become
        /// separate story parts paired with their ids.
        /// </summary>
        private sealed class PageItems
        {
            public List<XElement> Items = new List<XElement>();
            public List<(string Self, XDocument Doc)> Stories = new List<(string Self, XDocument Doc)>();
        }

        /// <summary>
        /// Pairs a source image path with the file name it receives under Links.
        /// </summary>
        private sealed class LinkedImage
        {
            public LinkedImage(string sourcePath, string linkFileName)
            {
                SourcePath = sourcePath;
                LinkFileName = linkFileName;
            }

            public string SourcePath { get; }
            public string LinkFileName { get; }
        }

        /// <summary>
        /// Keyed by page index (row * _gridCols + column); entries are created on first use through
        /// EnsurePage.
        /// </summary>
        private readonly SortedDictionary<int, PageItems> _pages = new SortedDictionary<int, PageItems>();
        private readonly List<LinkedImage> _linkedImages = new List<LinkedImage>();
        /// <summary>
        /// Hyperlink destinations and hyperlinks made by BuildTextStory, appended to the designmap
        /// Document.
        /// </summary>
        private readonly List<XElement> _hyperlinks = new List<XElement>();
        /// <summary>
        /// Shared by the constructor, the Add methods and package writing, so each id it issues is
        /// distinct within one emitter.
        /// </summary>
        private readonly IdGen _ids = new IdGen();
        /// <summary>
        /// Case-insensitive, so paths or names differing only in letter case share one link name.
        /// </summary>
        private readonly Dictionary<string, string> _linkNameBySource = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _usedLinkNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Opaque ARGB value to swatch reference, filled by SwatchRef and read by BuildGraphic.
        /// </summary>
        private readonly Dictionary<int, string> _swatchPalette = new Dictionary<int, string>();

        /// <summary>
        /// Finds the grid cell holding a world point and returns its page index and the point
        /// relative to that page's top-left corner, with y measured downward. E.g. 210 by 297 mm
        /// pages, layout height 594 and two columns: world (250, 100) gives column 1, row floor(494
        /// / 297) = 1, page 3, and inner (40, 197).
        /// </summary>
        private (int PageIdx, double XInner, double YInner) ToPageInner(Rhino.Geometry.Point3d worldPt)
        {
            int gridCol = (int)Math.Floor((worldPt.X / _pageWmm) + Epsilon);
            int gridRow = (int)Math.Floor(((_layoutHmm - worldPt.Y) / _pageHmm) + Epsilon);
            // Points left of or above the layout clamp to the first column or row, and their inner
            // coordinate then comes out negative.
            gridCol = Math.Max(0, gridCol);
            gridRow = Math.Max(0, gridRow);

            int pageIdx = (gridRow * _gridCols) + gridCol;
            double xInner = worldPt.X - (gridCol * _pageWmm);
            // The top of row gridRow lies at _layoutHmm - gridRow * _pageHmm in world terms;
            // subtracting the world y from it flips the axis to point down.
            double yInner = (_layoutHmm - (gridRow * _pageHmm)) - worldPt.Y;
            return (pageIdx, xInner, yInner);
        }

        /// <summary>
        /// Returns the page's buffer, creating and storing an empty one on first request.
        /// </summary>
        private PageItems EnsurePage(int idx)
        {
            if (!_pages.TryGetValue(idx, out PageItems? po))
            {
                po = new PageItems();
                _pages[idx] = po;
            }

            return po;
        }

        /// <summary>
        /// Maps Rhino's horizontal/vertical text alignment bits (Center = 2;
        /// Right = 4; TopOfTop = 65536; MiddleOfTop = 131072; OR'd together as
        /// ints) onto an InDesign text frame position, justification and
        /// auto-sizing anchor.
        /// </summary>
        private static (double FrameXmm, double FrameYmm, string Justification, string Anchor) ResolveAnchor(
            int rhinoJust,
            double anchorX,
            double anchorY,
            double w,
            double h,
            double textHeightMm)
        {
            // Right wins if both horizontal bits are set; with neither, text is left-aligned at
            // the anchor.
            bool right = (rhinoJust & 4) != 0;
            bool center = !right && (rhinoJust & 2) != 0;

            // TopOfTop wins over MiddleOfTop; with neither, the frame top sits at the anchor's y.
            bool topOfTop = (rhinoJust & 65536) != 0;
            bool middleOfTop = !topOfTop && (rhinoJust & 131072) != 0;

            // Top alignment lifts the frame by one text height, middle
            // alignment by half of one.
            double extraVertical = topOfTop ? textHeightMm : (middleOfTop ? textHeightMm / 2.0 : 0.0);

            // The frame's left edge moves by the whole or half frame width: a 20 mm frame
            // right-aligned to x 100 starts at 80, centred it starts at 90.
            double frameX = right ? anchorX - w : (center ? anchorX - (w / 2.0) : anchorX);
            // Page y grows downward, so subtracting raises the frame: anchor y 50 with 3 mm text
            // gives frame top 47 for TopOfTop and 48.5 for MiddleOfTop.
            double frameY = anchorY - extraVertical;

            string justification = right ? "RightAlign" : (center ? "CenterAlign" : "LeftAlign");
            // The auto-sizing reference point sits on the same side as the justification, so the
            // aligned edge is the one that is kept while the frame grows.
            string anchor = right ? "TopRightPoint" : (center ? "TopCenterPoint" : "TopLeftPoint");
            return (frameX, frameY, justification, anchor);
        }

        /// <summary>
        /// Gives each source path one Links file name: a repeated path gets its earlier name, and a
        /// clashing base name gets _1, _2 and so on, e.g. a\logo.png and b\logo.png become logo.png
        /// and logo_1.png.
        /// </summary>
        private string MintLinkFileName(string sourcePath)
        {
            if (_linkNameBySource.TryGetValue(sourcePath, out string existing))
            {
                return existing;
            }

            string ext = Path.GetExtension(sourcePath);
            // A path with no extension is given .png, matching the PNG link format that
            // BuildImageRectangle declares.
            if (string.IsNullOrEmpty(ext))
            {
                ext = ".png";
            }

            string baseName = Path.GetFileNameWithoutExtension(sourcePath);
            string candidate = baseName + ext;
            int suffix = 1;
            // Used names are compared ignoring case, so Logo.png and logo.png also clash.
            while (_usedLinkNames.Contains(candidate))
            {
                candidate = $"{baseName}_{suffix}{ext}";
                suffix++;
            }

            _usedLinkNames.Add(candidate);
            _linkNameBySource[sourcePath] = candidate;
            return candidate;
        }

        /// <summary>
        /// Returns the swatch reference for a colour, registering it in _swatchPalette on first
        /// use; e.g. Color.FromArgb(128, 10, 20, 30) and an opaque (10, 20, 30) both give
        /// Color/syrarix_10_20_30.
        /// </summary>
        private string SwatchRef(Color c)
        {
            // Colours are cached by RGB with alpha set opaque, so every use of the same RGB shares
            // one swatch. The swatch name and value carry only R, G and B.
            int argb = c.ToArgb() | unchecked((int)0xFF000000);
            if (_swatchPalette.TryGetValue(argb, out string? existing))
            {
                return existing;
            }

            // The name holds only the decimal RGB components, so distinct RGB values get distinct
            // names.
            string self = $"syrarix_{c.R}_{c.G}_{c.B}";
            string fullSelf = "Color/" + self;
            _swatchPalette[argb] = fullSelf;
            return fullSelf;
        }

        /// <summary>
        /// The master spread has one page and no items; its page applies 'n' as its master and
        /// carries the prefix A.
        /// </summary>
        private XDocument BuildEmptyMaster()
        {
            XElement master = new XElement(
                "MasterSpread",
                new XAttribute("Self", _masterSelf),
                new XAttribute("Name", "A-Parent"),
                new XAttribute("NamePrefix", "A"),
                new XAttribute("BaseName", "Parent"),
                new XAttribute("PageCount", "1"),
                new XAttribute("ItemTransform", "1 0 0 1 0 0"),
                BuildPage(_masterPageSelf, "A", "n"));
            return WrapPackage("MasterSpread", master);
        }

        /// <summary>
        /// One InDesign page; <paramref name="xOffsetPt"/> shifts the page
        /// horizontally within its spread.
        /// </summary>
        private XElement BuildPage(string pageSelf, string name, string appliedMaster, double xOffsetPt = 0.0)
        {
            // Page size comes from the page dimensions, not the layout.
            double w = _pageWmm * MmToPt;
            double h = _pageHmm * MmToPt;
            // The ItemTransform moves the page up by half its height, so in spread coordinates it
            // spans -h/2 to h/2; PageInnerToSpread subtracts the same half height so page-local y
            // 0 lands on the page top.
            return new XElement(
                "Page",
                new XAttribute("Self", pageSelf),
                new XAttribute("Name", name),
                new XAttribute("AppliedMaster", appliedMaster),
                new XAttribute("MasterPageTransform", "1 0 0 1 0 0"),
                new XAttribute("ItemTransform", Inv("1 0 0 1 {0} {1}", xOffsetPt, -h / 2.0)),
                new XAttribute("GeometricBounds", Inv("0 0 {0} {1}", h, w)));
        }

        /// <summary>
        /// Shifts one emitted item's x translation by <paramref name="dxPt"/>.
        /// Only a six-component <c>ItemTransform</c> attribute is touched;
        /// <c>GeometricBounds</c> stays in item-local space.
        /// </summary>
        private static void ShiftItemTransformX(XElement item, double dxPt)
        {
            // Items with no transform, or with one that is not six numbers, are left alone.
            XAttribute? attr = item.Attribute("ItemTransform");
            if (attr == null)
            {
                return;
            }

            string[] parts = attr.Value.Split(' ');
            if (parts.Length != 6)
            {
                return;
            }

            // Component 4 of 'a b c d tx ty' is the x translation; a value that does not parse
            // leaves the item unchanged, and the R format writes the sum in round-trip form.
            if (double.TryParse(parts[4], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double tx))
            {
                parts[4] = (tx + dxPt).ToString("R", CultureInfo.InvariantCulture);
                attr.Value = string.Join(" ", parts);
            }
        }

        /// <summary>
        /// Makes a package part: the root is qualified with the idPkg prefix and carries
        /// DOMVersion, while the content elements stay in no namespace. Content may include lists,
        /// whose elements are added one by one.
        /// </summary>
        private static XDocument WrapPackage(string packageRootName, params object[] content)
        {
            XElement root = new XElement(
                (XNamespace)IdPkgNs + packageRootName,
                new XAttribute(XNamespace.Xmlns + "idPkg", IdPkgNs),
                new XAttribute("DOMVersion", DOMVersion));
            foreach (object c in content)
            {
                root.Add(c);
            }

            return new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root);
        }

        /// <summary>
        /// Converts page-local mm to spread points: x only scales, y scales and shifts up by half
        /// the page height. On a 297 mm page, y 0 becomes -420.94 pt and y 148.5 becomes 0. Left
        /// pages are shifted later in WriteIdmlPackage.
        /// </summary>
        private (double X, double Y) PageInnerToSpread(double xmm, double ymm)
        {
            double spreadHPt = _pageHmm * MmToPt;
            double xPt = xmm * MmToPt;
            double yPt = (ymm * MmToPt) - (spreadHPt / 2.0);
            return (xPt, yPt);
        }

        /// <summary>
        /// Computes the frame <c>ItemTransform</c>: the frame origin rotated
        /// around the text's anchor point by the negated Rhino rotation.
        /// </summary>
        private string BuildFrameTransform(
            double frameXmm,
            double frameYmm,
            double anchorXmm,
            double anchorYmm,
            double rhinoRotationDegrees)
        {
            (double frameXpt, double frameYpt) = PageInnerToSpread(frameXmm, frameYmm);
            (double pivotXpt, double pivotYpt) = PageInnerToSpread(anchorXmm, anchorYmm);

            // Negating the angle accounts for page y pointing down; the transform's a b c d
            // entries are cos, sin, -sin, cos of it.
            double theta = (-rhinoRotationDegrees) * Math.PI / 180.0;
            double m00 = Math.Cos(theta);
            double m01 = Math.Sin(theta);
            double m10 = -Math.Sin(theta);
            double m11 = Math.Cos(theta);

            // The frame origin is rotated about the pivot: origin = pivot + M * (frame - pivot).
            // With no rotation this is the frame origin; at 90 degrees a frame corner 10 pt left
            // of the pivot ends 10 pt below it.
            double translateX = frameXpt - pivotXpt;
            double translateY = frameYpt - pivotYpt;
            double tx = pivotXpt + (m00 * translateX) - (m01 * translateY);
            double ty = pivotYpt + (m01 * translateX) + (m11 * translateY);

            return Inv(
                "{0} {1} {2} {3} {4} {5}",
                m00,
                m01,
                m10,
                m11,
                tx,
                ty);
        }

        /// <summary>
        /// The frame's bounds and rectangular path are local, from 0, 0 to width and height in
        /// points, so placement and rotation come only from itemTransform; it is a single frame
        /// with no previous or next frame.
        /// </summary>
        private XElement BuildTextFrame(
            string frameSelf,
            string storySelf,
            double wmm,
            double hmm,
            string itemTransform,
            string autoSizingType,
            string autoSizingRefPoint,
            bool ignoreLineBreaksOnAutoSize)
        {
            double wpt = wmm * MmToPt;
            double hpt = hmm * MmToPt;
            return new XElement(
                "TextFrame",
                new XAttribute("Self", frameSelf),
                new XAttribute("ParentStory", storySelf),
                new XAttribute("PreviousTextFrame", "n"),
                new XAttribute("NextTextFrame", "n"),
                new XAttribute("ContentType", "TextType"),
                new XAttribute("ItemLayer", LayerSelf),
                new XAttribute("ItemTransform", itemTransform),
                new XAttribute("GeometricBounds", Inv("0 0 {0} {1}", hpt, wpt)),
                BuildRectanglePathProperties(wpt, hpt),
                new XElement(
                    "TextFramePreference",
                    new XAttribute("FirstBaselineOffset", "CapHeight"),
                    new XAttribute("AutoSizingReferencePoint", autoSizingRefPoint),
                    new XAttribute("AutoSizingType", autoSizingType),
                    new XAttribute("UseMinimumHeightForAutoSizing", "false"),
                    new XAttribute("UseMinimumWidthForAutoSizing", "false"),
                    new XAttribute("UseNoLineBreaksForAutoSizing", ignoreLineBreaksOnAutoSize ? "true" : "false")));
        }

        /// <summary>
        /// Builds a plain Rectangle, or turns it into a Polygon with rounded corners when the
        /// radius is positive and at least one corner flag is set; the top-left corner sits at the
        /// page-local point.
        /// </summary>
        private XElement BuildRectangle(
            string self,
            double xmm,
            double ymm,
            double wmm,
            double hmm,
            string fillColorRef,
            string strokeColorRef,
            double cornerRadiusMm = 0.0,
            bool cornerMaskTL = false,
            bool cornerMaskTR = false,
            bool cornerMaskBR = false,
            bool cornerMaskBL = false)
        {
            (double xPt, double yPt) = PageInnerToSpread(xmm, ymm);
            double wPt = wmm * MmToPt;
            double hPt = hmm * MmToPt;

            double radiusPt = cornerRadiusMm * MmToPt;
            // The radius is capped at half the shorter side: a 20 by 10 pt rectangle with an 8 pt
            // radius gets r = 5, so rounded corners on one side meet but do not overlap.
            double r = Math.Min(radiusPt, Math.Min(wPt, hPt) / 2.0);
            bool roundedCorner = r > 0 && (cornerMaskTL || cornerMaskTR || cornerMaskBR || cornerMaskBL);

            XElement rect = new XElement(
                "Rectangle",
                new XAttribute("Self", self),
                new XAttribute("ContentType", "Unassigned"),
                new XAttribute("FillColor", fillColorRef),
                new XAttribute("StrokeColor", strokeColorRef),
                new XAttribute("ItemLayer", LayerSelf),
                new XAttribute("ItemTransform", Inv("1 0 0 1 {0} {1}", xPt, yPt)),
                new XAttribute("GeometricBounds", Inv("0 0 {0} {1}", hPt, wPt)),
                BuildRectanglePathProperties(wPt, hPt));

            if (roundedCorner)
            {
                // Renaming keeps every attribute already set, including the bounds and
                // ItemTransform.
                rect.Name = "Polygon";

                // Handles are r * Kappa long, so each rounded corner is one cubic segment between
                // two anchors; Kappa equals (4/3) * tan(22.5 degrees), the same factor the quarter
                // ring computes for 90 degrees.
                const double Kappa = 0.5522847498307933;
                double p = r * Kappa;

                var points = new List<XElement>();
                // Points run clockwise on the page from the top-left corner: a rounded corner adds
                // two anchors whose handles point into the corner, a square corner adds one plain
                // anchor.
                if (cornerMaskTL)
                {
                    points.Add(BuildPathPoint(0, r, 0, r, 0, r - p));
                    points.Add(BuildPathPoint(r, 0, r - p, 0, r, 0));
                }
                else
                {
                    points.Add(BuildPathPoint(0, 0));
                }

                if (cornerMaskTR)
                {
                    points.Add(BuildPathPoint(wPt - r, 0, wPt - r, 0, wPt - r + p, 0));
                    points.Add(BuildPathPoint(wPt, r, wPt, r - p, wPt, r));
                }
                else
                {
                    points.Add(BuildPathPoint(wPt, 0));
                }

                if (cornerMaskBR)
                {
                    points.Add(BuildPathPoint(wPt, hPt - r, wPt, hPt - r, wPt, hPt - r + p));
                    points.Add(BuildPathPoint(wPt - r, hPt, wPt - r + p, hPt, wPt - r, hPt));
                }
                else
                {
                    points.Add(BuildPathPoint(wPt, hPt));
                }

                if (cornerMaskBL)
                {
                    points.Add(BuildPathPoint(r, hPt, r, hPt, r - p, hPt));
                    points.Add(BuildPathPoint(0, hPt - r, 0, hPt - r + p, 0, hPt - r));
                }
                else
                {
                    points.Add(BuildPathPoint(0, hPt));
                }

                // Replaces the four-corner path from BuildRectanglePathProperties with the rounded
                // outline; the closed path joins the last anchor back to the first.
                rect.Element("Properties").ReplaceWith(
                    new XElement(
                        "Properties",
                        new XElement(
                            "PathGeometry",
                            new XElement(
                                "GeometryPathType",
                                new XAttribute("PathOpen", "false"),
                                new XElement(
                                    "PathPointArray",
                                    points)))));
            }

            return rect;
        }

        /// <summary>
        /// Translates to the start point and draws a two-point open path to the end offset, all in
        /// points.
        /// </summary>
        private XElement BuildLine(string self, double x1mm, double y1mm, double x2mm, double y2mm, string strokeColorRef, double strokeWeightPt)
        {
            (double x1Pt, double y1Pt) = PageInnerToSpread(x1mm, y1mm);
            double dx = (x2mm - x1mm) * MmToPt;
            double dy = (y2mm - y1mm) * MmToPt;

            return new XElement(
                "GraphicLine",
                new XAttribute("Self", self),
                new XAttribute("StrokeWeight", Inv("{0}", strokeWeightPt)),
                new XAttribute("StrokeColor", strokeColorRef),
                new XAttribute("ItemLayer", LayerSelf),
                new XAttribute("ItemTransform", Inv("1 0 0 1 {0} {1}", x1Pt, y1Pt)),
                new XAttribute("GeometricBounds", Inv("0 0 {0} {1}", dy, dx)),
                new XElement(
                    "Properties",
                    new XElement(
                        "PathGeometry",
                        new XElement(
                            "GeometryPathType",
                            new XAttribute("PathOpen", "true"),
                            new XElement(
                                "PathPointArray",
                                BuildPathPoint(0, 0),
                                BuildPathPoint(dx, dy))))));
        }

        /// <summary>
        /// A frame of the requested size whose Image is scaled so its intrinsic size fills the
        /// frame, with fitting options and a Link to the copied file.
        /// </summary>
        private XElement BuildImageRectangle(
            string rectSelf,
            string imageSelf,
            string linkSelf,
            string linkUri,
            double xmm,
            double ymm,
            double wmm,
            double hmm,
            int pixelWidth,
            int pixelHeight,
            double dpiX,
            double dpiY)
        {
            (double xPt, double yPt) = PageInnerToSpread(xmm, ymm);
            double wPt = wmm * MmToPt;
            double hPt = hmm * MmToPt;

            // The image's intrinsic size in points (not frame size) is what
            // InDesign's ItemTransform scale is relative to: 72 points per
            // inch, and intrinsic points = pixels / (pixels per inch).
            double intrinsicWPt = pixelWidth * 72.0 / dpiX;
            double intrinsicHPt = pixelHeight * 72.0 / dpiY;
            double scaleX = wPt / intrinsicWPt;
            double scaleY = hPt / intrinsicHPt;

            // EffectivePpi is pixels per inch at the frame size: 600 pixels across 25.4 mm give
            // 600 ppi. The link format is declared as PNG whatever the file's extension.
            return new XElement(
                "Rectangle",
                new XAttribute("Self", rectSelf),
                new XAttribute("ContentType", "GraphicType"),
                new XAttribute("FillColor", SwatchNone),
                new XAttribute("StrokeColor", SwatchNone),
                new XAttribute("ItemLayer", LayerSelf),
                new XAttribute("ItemTransform", Inv("1 0 0 1 {0} {1}", xPt, yPt)),
                new XAttribute("GeometricBounds", Inv("0 0 {0} {1}", hPt, wPt)),
                BuildRectanglePathProperties(wPt, hPt),
                new XElement(
                    "FrameFittingOption",
                    new XAttribute("AutoFit", "true"),
                    new XAttribute("FittingAlignment", "CenterAnchor"),
                    new XAttribute("FittingOnEmptyFrame", "ContentToFrame"),
                    new XAttribute("LeftCrop", "0"),
                    new XAttribute("TopCrop", "0"),
                    new XAttribute("RightCrop", "0"),
                    new XAttribute("BottomCrop", "0")),
                new XElement(
                    "Image",
                    new XAttribute("Self", imageSelf),
                    new XAttribute("Space", "$ID/#Links_RGB"),
                    new XAttribute("ActualPpi", Inv("{0} {1}", dpiX, dpiY)),
                    new XAttribute("EffectivePpi", Inv("{0} {1}", pixelWidth * 25.4 / wmm, pixelHeight * 25.4 / hmm)),
                    new XAttribute("ItemTransform", Inv("{0} 0 0 {1} 0 0", scaleX, scaleY)),
                    new XElement(
                        "Properties",
                        new XElement(
                            "GraphicBounds",
                            new XAttribute("Left", "0"),
                            new XAttribute("Top", "0"),
                            new XAttribute("Right", Inv("{0}", intrinsicWPt)),
                            new XAttribute("Bottom", Inv("{0}", intrinsicHPt)))),
                    new XElement(
                        "Link",
                        new XAttribute("Self", linkSelf),
                        new XAttribute("LinkResourceURI", linkUri),
                        new XAttribute("LinkResourceFormat", "$ID/Portable Network Graphics (PNG)"),
                        new XAttribute("StoredState", "Normal"))));
        }

        /// <summary>
        /// A closed four-point path for a w by h box in local points: top-left, bottom-left,
        /// bottom-right, top-right.
        /// </summary>
        private static XElement BuildRectanglePathProperties(double wpt, double hpt)
        {
            return new XElement(
                "Properties",
                new XElement(
                    "PathGeometry",
                    new XElement(
                        "GeometryPathType",
                        new XAttribute("PathOpen", "false"),
                        new XElement(
                            "PathPointArray",
                            BuildPathPoint(0, 0),
                            BuildPathPoint(0, hpt),
                            BuildPathPoint(wpt, hpt),
                            BuildPathPoint(wpt, 0)))));
        }

        /// <summary>
        /// A corner point: both handles sit on the anchor, so the segments on either side are
        /// straight.
        /// </summary>
        private static XElement BuildPathPoint(double ax, double ay)
            => BuildPathPoint(ax, ay, ax, ay, ax, ay);

        /// <summary>
        /// Anchor and handles are item-local points written as 'x y' in the invariant culture.
        /// </summary>
        private static XElement BuildPathPoint(double ax, double ay, double lx, double ly, double rx, double ry)
        {
            return new XElement(
                "PathPointType",
                new XAttribute("Anchor", Inv("{0} {1}", ax, ay)),
                new XAttribute("LeftDirection", Inv("{0} {1}", lx, ly)),
                new XAttribute("RightDirection", Inv("{0} {1}", rx, ry)));
        }

        /// <summary>
        /// The transform puts the bounding square's top-left at centre minus radius; the path has
        /// anchors at right, bottom, left and top with handles radius * CIRCLE long, the same
        /// factor as Kappa.
        /// </summary>
        private XElement BuildOval(string self, double cxMm, double cyMm, double radiusMm, string fillColorRef, string strokeColorRef, double strokeWeightPt)
        {
            (double cxPt, double cyPt) = PageInnerToSpread(cxMm - radiusMm, cyMm - radiusMm);
            double diameter = 2.0 * radiusMm * MmToPt;
            double radiusPt = radiusMm * MmToPt;
            const double CIRCLE = 0.5522847498307933;
            double o = radiusPt * CIRCLE;

            XElement oval = new XElement(
                "Oval",
                new XAttribute("Self", self),
                new XAttribute("ContentType", "Unassigned"),
                new XAttribute("FillColor", fillColorRef),
                new XAttribute("StrokeColor", strokeColorRef),
                new XAttribute("ItemLayer", LayerSelf),
                new XAttribute("ItemTransform", Inv("1 0 0 1 {0} {1}", cxPt, cyPt)),
                new XAttribute("GeometricBounds", Inv("0 0 {0} {0}", diameter)));

            // Stroke attributes are added only for a positive weight; centre alignment puts half
            // the stroke on each side of the path, which BuildRing depends on.
            if (strokeWeightPt > 0.0)
            {
                oval.Add(new XAttribute("StrokeWeight", Inv("{0}", strokeWeightPt)));
                oval.Add(new XAttribute("StrokeAlignment", "CenterAlignment"));
            }

            oval.Add(new XElement(
                "Properties",
                new XElement(
                    "PathGeometry",
                    new XElement(
                        "GeometryPathType",
                        new XAttribute("PathOpen", "false"),
                        new XElement(
                            "PathPointArray",
                            BuildPathPoint(diameter, radiusPt, diameter, radiusPt - o, diameter, radiusPt + o),
                            BuildPathPoint(radiusPt, diameter, radiusPt + o, diameter, radiusPt - o, diameter),
                            BuildPathPoint(0, radiusPt, 0, radiusPt + o, 0, radiusPt - o),
                            BuildPathPoint(radiusPt, 0, radiusPt - o, 0, radiusPt + o, 0))))));

            return oval;
        }

        /// <summary>
        /// Outer 10 mm and inner 9 mm give a path radius of 9.5 mm and a 1 mm (2.83 pt) stroke
        /// reaching from 9 to 10 mm from the centre; the fill is None.
        /// </summary>
        private XElement BuildRing(string self, double cxMm, double cyMm, double outerRmm, double innerRmm, string strokeColorRef)
        {
            double midRmm = (outerRmm + innerRmm) / 2.0;
            double bandMm = outerRmm - innerRmm;
            return BuildOval(
                self,
                cxMm,
                cyMm,
                midRmm,
                SwatchNone,
                strokeColorRef,
                bandMm * MmToPt);
        }

        /// <summary>
        /// A hand as a filled four-point polygon of the given width, running
        /// from the centre out to the given length along the given angle.
        /// </summary>
        private XElement BuildHand(string self, double cxMm, double cyMm, double lengthMm, double widthMm, double angleDeg, string fillColorRef)
        {
            // An angle of 0 points straight up on the page and angles grow clockwise: (ta, tb) =
            // (sin, -cos) is the hand's direction and (nx, ny) is perpendicular to it.
            double angle = angleDeg * Math.PI / 180.0;
            double ta = Math.Sin(angle);
            double tb = -Math.Cos(angle);
            double nx = tb;
            double ny = -ta;
            // Half the width, offset to each side of the hand's axis.
            double i = widthMm / 2.0;

            // p0 and p1 are the base corners at the centre, p2 and p3 the tip corners. At 90
            // degrees, width 1 and length L: base (0, 0.5) and (0, -0.5), tip (L, -0.5) and (L,
            // 0.5), a bar pointing right.
            double p0x = -nx * i;
            double p0y = -ny * i;
            double p1x = nx * i;
            double p1y = ny * i;

            double p2x = (ta * lengthMm) + (nx * i);
            double p2y = (tb * lengthMm) + (ny * i);
            double p3x = (ta * lengthMm) - (nx * i);
            double p3y = (tb * lengthMm) - (ny * i);

            (double cxPt, double cyPt) = PageInnerToSpread(cxMm, cyMm);
            (double X, double Y) Arm(double xMm, double yMm) => (cxPt + (xMm * MmToPt), cyPt + (yMm * MmToPt));

            (double a0x, double a0y) = Arm(p0x, p0y);
            (double a1x, double a1y) = Arm(p1x, p1y);
            (double a2x, double a2y) = Arm(p2x, p2y);
            (double a3x, double a3y) = Arm(p3x, p3y);

            // The bounding box of the four corners becomes the ItemTransform origin, and the path
            // points are stored relative to it.
            double minX = Math.Min(Math.Min(a0x, a1x), Math.Min(a2x, a3x));
            double minY = Math.Min(Math.Min(a0y, a1y), Math.Min(a2y, a3y));
            double maxX = Math.Max(Math.Max(a0x, a1x), Math.Max(a2x, a3x));
            double maxY = Math.Max(Math.Max(a0y, a1y), Math.Max(a2y, a3y));

            return new XElement(
                "Polygon",
                new XAttribute("Self", self),
                new XAttribute("ContentType", "Unassigned"),
                new XAttribute("FillColor", fillColorRef),
                new XAttribute("StrokeColor", SwatchNone),
                new XAttribute("ItemLayer", LayerSelf),
                new XAttribute("ItemTransform", Inv("1 0 0 1 {0} {1}", minX, minY)),
                new XAttribute("GeometricBounds", Inv("0 0 {0} {1}", maxY - minY, maxX - minX)),
                new XElement(
                    "Properties",
                    new XElement(
                        "PathGeometry",
                        new XElement(
                            "GeometryPathType",
                            new XAttribute("PathOpen", "false"),
                            new XElement(
                                "PathPointArray",
                                BuildPathPoint(a0x - minX, a0y - minY),
                                BuildPathPoint(a1x - minX, a1y - minY),
                                BuildPathPoint(a2x - minX, a2y - minY),
                                BuildPathPoint(a3x - minX, a3y - minY))))));
        }

        /// <summary>
        /// Builds the story part: one ParagraphStyleRange holding a CharacterStyleRange per run
        /// from ReportTypography.Runs, with Br elements between the lines. Runs with a URL also add
        /// hyperlink objects to _hyperlinks.
        /// </summary>
        private XDocument BuildTextStory(string storySelf, string text, double textHeightMm, string fontName, string justification, Color color)
        {
            double pointSize = ReportPageLayout.PointsFromMmCapHeight(textHeightMm);
            string fillRef = SwatchRef(color);
            // The family comes from the whole fontName, while each run's style comes from that
            // run's own font name.
            string itsFamily = ParseFont(fontName).Family;

            XElement paragraphStyle = new XElement(
                "ParagraphStyleRange",
                new XAttribute("AppliedParagraphStyle", "ParagraphStyle/$ID/NormalParagraphStyle"),
                new XAttribute("Justification", justification),
                new XAttribute("Hyphenation", "false"));

            // Splits on the same newlines AddText inserted; null text becomes one empty line.
            string[] physicalLines = (text ?? string.Empty).Split('\n');
            for (int i = 0; i < physicalLines.Length; i++)
            {
                foreach ((string runText, string runFont, string urlTarget) in ReportTypography.Runs(physicalLines[i], fontName))
                {
                    object content = new XElement("Content", runText);
                    // A linked run is wrapped in a HyperlinkTextSource; the matching destination
                    // and Hyperlink, tied together through sourceSelf and destSelf, are kept for
                    // the designmap. Each linked run takes three ids.
                    if (urlTarget != null)
                    {
                        string sourceSelf = _ids.Next();
                        string destSelf = _ids.Next();
                        content = new XElement(
                            "HyperlinkTextSource",
                            new XAttribute("Self", sourceSelf),
                            new XAttribute("Name", sourceSelf),
                            new XAttribute("Hidden", "false"),
                            new XAttribute("AppliedCharacterStyle", "n"),
                            content);
                        _hyperlinks.Add(new XElement(
                            "HyperlinkURLDestination",
                            new XAttribute("Self", destSelf),
                            new XAttribute("Name", destSelf),
                            new XAttribute("DestinationURL", urlTarget),
                            new XAttribute("Hidden", "false")));
                        _hyperlinks.Add(new XElement(
                            "Hyperlink",
                            new XAttribute("Self", _ids.Next()),
                            new XAttribute("Name", sourceSelf),
                            new XAttribute("Source", sourceSelf),
                            new XAttribute("Visible", "false"),
                            new XAttribute("Highlight", "None"),
                            new XAttribute("Width", "Thin"),
                            new XAttribute("BorderStyle", "Solid"),
                            new XAttribute("Hidden", "false"),
                            new XElement(
                                "Properties",
                                new XElement(
                                    "Destination",
                                    new XAttribute("type", "object"),
                                    destSelf))));
                    }

                    // Every run repeats size, colour, font and leading; the leading is
                    // textHeightMm * LeadingFactor in points, e.g. 3 mm gives 5.28 mm, about 14.97
                    // pt. Linked runs are underlined.
                    paragraphStyle.Add(new XElement(
                        "CharacterStyleRange",
                        new XAttribute("AppliedCharacterStyle", "CharacterStyle/$ID/[No character style]"),
                        new XAttribute("PointSize", Inv("{0}", pointSize)),
                        new XAttribute("FontStyle", ParseFont(runFont).Style),
                        new XAttribute("FillColor", fillRef),
                        new XAttribute("Underline", urlTarget != null ? "true" : "false"),
                        new XElement(
                            "Properties",
                            new XElement(
                                "AppliedFont",
                                new XAttribute("type", "string"),
                                itsFamily),
                            new XElement(
                                "Leading",
                                new XAttribute("type", "unit"),
                                Inv("{0}", textHeightMm * LeadingFactor * MmToPt))),
                        content));
                }

                // The Br goes inside the paragraph's last character range, the current line's
                // final run, and none follows the last line.
                if (i < physicalLines.Length - 1)
                {
                    paragraphStyle.Elements().Last().Add(new XElement("Br"));
                }
            }

            return WrapPackage(
                "Story",
                new XElement(
                    "Story",
                    new XAttribute("Self", storySelf),
                    new XAttribute("AppliedTOCStyle", "n"),
                    new XAttribute("TrackChanges", "false"),
                    new XAttribute("StoryTitle", "$ID/"),
                    new XAttribute("AppliedNamedGrid", "n"),
                    new XElement(
                        "StoryPreference",
                        new XAttribute("OpticalMarginAlignment", "false"),
                        new XAttribute("FrameType", "TextFrameType"),
                        new XAttribute("StoryOrientation", "Horizontal"),
                        new XAttribute("StoryDirection", "LeftToRightDirection")),
                    paragraphStyle));
        }

        /// <summary>
        /// Splits a font name into family and style: names containing "Lato"
        /// map to the Lato family with the remaining suffix as style; any
        /// other name is used as the family with the Regular style.
        /// </summary>
        private static (string Family, string Style) ParseFont(string fontName)
        {
            if (string.IsNullOrEmpty(fontName))
            {
                return ("Lato", "Regular");
            }

            // Examples: 'Lato Bold' gives Lato and Bold, 'Lato' gives Lato and Regular, and
            // 'Arial' gives Arial and Regular; the search ignores case.
            int latoIdx = fontName.IndexOf("Lato", StringComparison.OrdinalIgnoreCase);
            if (latoIdx < 0)
            {
                return (fontName, "Regular");
            }

            string suffix = fontName.Substring(latoIdx + "Lato".Length).Trim();
            string style = string.IsNullOrEmpty(suffix) ? "Regular" : suffix;
            return ("Lato", style);
        }

        /// <summary>
        /// Defines the root style groups and the style ids BuildTextStory applies:
        /// NormalParagraphStyle and [No character style].
        /// </summary>
        private static XDocument BuildStyles()
        {
            return WrapPackage(
                "Styles",
                new XElement(
                    "RootCharacterStyleGroup",
                    new XAttribute("Self", "u_charRoot"),
                    new XElement(
                        "CharacterStyle",
                        new XAttribute("Self", "CharacterStyle/$ID/[No character style]"),
                        new XAttribute("Name", "$ID/[No character style]"),
                        new XAttribute("Imported", "false"))),
                new XElement(
                    "RootParagraphStyleGroup",
                    new XAttribute("Self", "u_paraRoot"),
                    new XElement(
                        "ParagraphStyle",
                        new XAttribute("Self", "ParagraphStyle/$ID/[No paragraph style]"),
                        new XAttribute("Name", "$ID/[No paragraph style]"),
                        new XAttribute("Imported", "false")),
                    new XElement(
                        "ParagraphStyle",
                        new XAttribute("Self", "ParagraphStyle/$ID/NormalParagraphStyle"),
                        new XAttribute("Name", "$ID/NormalParagraphStyle"),
                        new XAttribute("Imported", "false"))),
                new XElement(
                    "RootObjectStyleGroup",
                    new XAttribute("Self", "u_objRoot"),
                    new XElement(
                        "ObjectStyle",
                        new XAttribute("Self", "ObjectStyle/$ID/[None]"),
                        new XAttribute("Name", "$ID/[None]"))),
                new XElement("RootTableStyleGroup", new XAttribute("Self", "u_tblRoot")),
                new XElement("RootCellStyleGroup", new XAttribute("Self", "u_cellRoot")));
        }

        /// <summary>
        /// Fixed swatches first (Black/Paper/Registration/None), then one RGB
        /// process-colour swatch per colour used in the report.
        /// </summary>
        private static XDocument BuildGraphic(Dictionary<int, string> palette)
        {
            var swatches = new List<object>
            {
                StaticColor("Color/Black", "Process", "CMYK", "0 0 0 100", "Black", false, false, null),
                StaticColor("Color/Paper", "Process", "CMYK", "0 0 0 0", "Paper", true, false, "Specialpaper"),
                StaticColor("Color/Registration", "Registration", "CMYK", "100 100 100 100", "Registration", false, false, "Specialregistration"),
                new XElement(
                    "Swatch",
                    new XAttribute("Self", SwatchNone),
                    new XAttribute("Name", "None"),
                    new XAttribute("ColorEditable", "false"),
                    new XAttribute("ColorRemovable", "false"))
            };

            // The colour is rebuilt from the opaque ARGB key, and the Name is the reference
            // without its Color/ prefix.
            foreach ((int argb, string selfRef) in palette)
            {
                Color c = Color.FromArgb(argb);
                string name = selfRef.StartsWith("Color/") ? selfRef.Substring("Color/".Length) : selfRef;
                swatches.Add(new XElement(
                    "Color",
                    new XAttribute("Self", selfRef),
                    new XAttribute("Model", "Process"),
                    new XAttribute("Space", "RGB"),
                    new XAttribute("ColorValue", $"{c.R} {c.G} {c.B}"),
                    new XAttribute("Name", name),
                    new XAttribute("ColorEditable", "true"),
                    new XAttribute("ColorRemovable", "true"),
                    new XAttribute("Visible", "true")));
            }

            return WrapPackage("Graphic", swatches.ToArray());
        }

        /// <summary>
        /// A fixed Color element; ColorOverride is written only when overrideKind is given.
        /// </summary>
        private static XElement StaticColor(
            string self,
            string model,
            string space,
            string value,
            string name,
            bool editable,
            bool removable,
            string? overrideKind)
        {
            XElement color = new XElement(
                "Color",
                new XAttribute("Self", self),
                new XAttribute("Model", model),
                new XAttribute("Space", space),
                new XAttribute("ColorValue", value),
                new XAttribute("Name", name),
                new XAttribute("ColorEditable", editable ? "true" : "false"),
                new XAttribute("ColorRemovable", removable ? "true" : "false"),
                new XAttribute("Visible", "true"));
            if (overrideKind != null)
            {
                color.Add(new XAttribute("ColorOverride", overrideKind));
            }

            return color;
        }

        /// <summary>
        /// Declares the Lato family with five weights, Regular, Light, Medium, ExtraLight and Bold,
        /// each with a PostScript name of the form Lato-Weight.
        /// </summary>
        private static XDocument BuildFonts()
        {
            var fonts = new[] { "Regular", "Light", "Medium", "ExtraLight", "Bold" }
                .Select(weight => new XElement(
                    "Font",
                    new XAttribute("Self", "u_familyLatoFontnLato" + weight),
                    new XAttribute("FontFamily", "Lato"),
                    new XAttribute("Name", "Lato " + weight),
                    new XAttribute("FontStyleName", weight),
                    new XAttribute("FontType", "TrueType"),
                    new XAttribute("Status", "Installed"),
                    new XAttribute("PostScriptName", "Lato-" + weight)));
            return WrapPackage(
                "Fonts",
                new XElement(
                    "FontFamily",
                    new XAttribute("Self", "u_familyLato"),
                    new XAttribute("Name", "Lato"),
                    fonts));
        }

        /// <summary>
        /// Page size in points matches BuildPage, facing pages fit the paired spreads built in
        /// WriteIdmlPackage, and the pasteboard value equals the gap used there between spreads.
        /// </summary>
        private XDocument BuildPreferences()
        {
            double pageH = _pageHmm * MmToPt;
            double pageW = _pageWmm * MmToPt;
            string pad = Inv("{0} {0}", PasteboardSpaceMinPt);
            return WrapPackage(
                "Preferences",
                new XElement(
                    "DocumentPreference",
                    new XAttribute("PageHeight", Inv("{0}", pageH)),
                    new XAttribute("PageWidth", Inv("{0}", pageW)),
                    new XAttribute("FacingPages", "true"),
                    new XAttribute("PageBinding", "LeftToRight"),
                    new XAttribute("AllowPageShuffle", "true"),
                    new XAttribute("PreserveLayoutWhenShuffling", "true"),
                    new XAttribute("Intent", "PrintIntent")),
                new XElement(
                    "PasteboardPreference",
                    new XAttribute("PasteboardMargins", pad),
                    new XAttribute("MinimumSpaceAboveAndBelow", Inv("{0}", PasteboardSpaceMinPt))));
        }

        /// <summary>
        /// Names designmap.xml as the package's root file.
        /// </summary>
        private static XDocument BuildContainer()
        {
            XNamespace ns = "urn:oasis:names:tc:opendocument:xmlns:container";
            return new XDocument(
                new XDeclaration("1.0", "UTF-8", "yes"),
                new XElement(
                    ns + "container",
                    new XAttribute("version", "1.0"),
                    new XElement(
                        ns + "rootfiles",
                        new XElement(
                            ns + "rootfile",
                            new XAttribute("full-path", "designmap.xml"),
                            new XAttribute("media-type", "text/xml")))));
        }

        /// <summary>
        /// The Document lists story ids in StoryList and then references the resources, the layer,
        /// the master spread, each spread in order, the section, each story and finally the
        /// hyperlink objects gathered from stories.
        /// </summary>
        private XDocument BuildDesignmap(
            List<string> spreadFiles,
            List<string> storyFiles,
            List<string> storySelfs,
            string firstPageSelf,
            int pageCount)
        {
            XNamespace ns = IdPkgNs;
            var doc = new XDocument(
                new XDeclaration("1.0", "UTF-8", "yes"),
                new XProcessingInstruction("aid", "style=\"50\" type=\"document\" readerVersion=\"6.0\" featureSet=\"257\" product=\"17.0(0)\" "),
                new XElement(
                    "Document",
                    new XAttribute(XNamespace.Xmlns + "idPkg", IdPkgNs),
                    new XAttribute("DOMVersion", DOMVersion),
                    new XAttribute("Self", "d"),
                    new XAttribute("StoryList", string.Join(" ", storySelfs)),
                    new XAttribute("ActiveLayer", LayerSelf),
                    new XAttribute("Name", "syrarix_report.idml"),
                    new XElement(
                        "Language",
                        new XAttribute("Self", "Language/$ID/English%3a USA"),
                        new XAttribute("Name", "$ID/English: USA"),
                        new XAttribute("SingleQuotes", "‘’"),
                        new XAttribute("DoubleQuotes", "“”"),
                        new XAttribute("Id", "269")),
                    new XElement(ns + "Graphic", new XAttribute("src", "Resources/Graphic.xml")),
                    new XElement(ns + "Fonts", new XAttribute("src", "Resources/Fonts.xml")),
                    new XElement(ns + "Styles", new XAttribute("src", "Resources/Styles.xml")),
                    new XElement(ns + "Preferences", new XAttribute("src", "Resources/Preferences.xml")),
                    BuildLayer(),
                    new XElement(ns + "MasterSpread", new XAttribute("src", "MasterSpreads/MasterSpread_" + _masterSelf + ".xml"))));

            XElement root = doc.Root!;
            foreach (string spreadFile in spreadFiles)
            {
                root.Add(new XElement(ns + "Spread", new XAttribute("src", spreadFile)));
            }

            // The section starts at the first written page and covers pageCount pages, blank gap
            // pages included.
            root.Add(BuildSection(firstPageSelf, pageCount));
            foreach (string storyFile in storyFiles)
            {
                root.Add(new XElement(ns + "Story", new XAttribute("src", storyFile)));
            }

            foreach (XElement hyperlink in _hyperlinks)
            {
                root.Add(hyperlink);
            }

            return doc;
        }

        private static XElement BuildLayer()
        {
            return new XElement(
                "Layer",
                new XAttribute("Self", LayerSelf),
                new XAttribute("Name", "Layer 1"),
                new XAttribute("Visible", "true"),
                new XAttribute("Locked", "false"),
                new XAttribute("IgnoreWrap", "false"),
                new XAttribute("ShowGuides", "true"),
                new XAttribute("LockGuides", "false"),
                new XAttribute("UI", "true"),
                new XAttribute("Expendable", "true"),
                new XAttribute("Printable", "true"),
                new XElement(
                    "Properties",
                    new XElement(
                        "LayerColor",
                        new XAttribute("type", "enumeration"),
                        "LightBlue")));
        }

        private static XElement BuildSection(string firstPageSelf, int pageCount)
        {
            return new XElement(
                "Section",
                new XAttribute("Self", SectionSelf),
                new XAttribute("Length", Inv("{0}", pageCount)),
                new XAttribute("Name", ""),
                new XAttribute("ContinueNumbering", "true"),
                new XAttribute("IncludeSectionPrefix", "false"),
                new XAttribute("Marker", ""),
                new XAttribute("PageStart", firstPageSelf),
                new XAttribute("SectionPrefix", ""),
                new XElement(
                    "Properties",
                    new XElement(
                        "PageNumberStyle",
                        new XAttribute("type", "enumeration"),
                        "Arabic")));
        }

        /// <summary>
        /// The first zip member must be a stored (uncompressed) entry named
        /// "mimetype" holding the package's media type.
        /// </summary>
        private static void WriteMimetypeStored(ZipArchive zip)
        {
            ZipArchiveEntry entry = zip.CreateEntry("mimetype", CompressionLevel.NoCompression);
            using Stream stream = entry.Open();
            // ASCII bytes with no line ending; WriteIdmlPackage calls this before creating any
            // other entry.
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes("application/vnd.adobe.indesign-idml-package");
            stream.Write(bytes, 0, bytes.Length);
        }

        // Each part is written with its own XML declaration
        // (XDeclaration("1.0", "UTF-8", "yes")), UTF-8 without a byte order mark.
        private static void WriteEntry(ZipArchive zip, string name, XDocument doc)
        {
            // Parts are compressed; the writer is declared after the stream, so it is disposed and
            // flushed before the entry stream closes.
            ZipArchiveEntry entry = zip.CreateEntry(name, CompressionLevel.Optimal);
            using Stream stream = entry.Open();

            var settings = new XmlWriterSettings
            {
                OmitXmlDeclaration = false,
                Indent = false,
                Encoding = new UTF8Encoding(false)
            };
            using XmlWriter writer = XmlWriter.Create(stream, settings);
            doc.Save(writer);
        }

        /// <summary>
        /// Formats with the invariant culture so decimals always use a dot, e.g. 2.5 stays '2.5'
        /// even under a culture that writes '2,5'.
        /// </summary>
        private static string Inv(string fmt, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, fmt, args);
        }

        /// <summary>
        /// Produces u1000, u1001, ... u100a, u100b in lowercase hexadecimal, counting up from
        /// 0x1000 and never reusing a value.
        /// </summary>
        private sealed class IdGen
        {
            private int _next = 0x1000;

            public string Next()
            {
                return "u" + (_next++).ToString("x", CultureInfo.InvariantCulture);
            }
        }
    }
}
