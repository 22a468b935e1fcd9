// Stand-in for Rhino's PDF writer and SVG reader (RhinoCommon Rhino.FileIO). The PDF holds one blank page
// per captured view at its media size (there are no pixels to print); the SVG reader adds the drawing's
// lines, polylines, polygons, rectangles, circles, ellipses and paths as curves (y up).
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    public class FilePdf
    {
        private readonly List<(double W, double H)> _pages = new List<(double, double)>();
        private FilePdf() { }
        public static FilePdf Create() => new FilePdf();
        public int AddPage(Display.ViewCaptureSettings settings)
        {
            double dpi = settings.Resolution > 0 ? settings.Resolution : 72;
            _pages.Add((settings.MediaSize.Width / dpi * 72, settings.MediaSize.Height / dpi * 72));
            return _pages.Count - 1;
        }
        public int AddPage(int widthInDots, int heightInDots, int dotsPerInch)
        {
            _pages.Add((widthInDots / (double)dotsPerInch * 72, heightInDots / (double)dotsPerInch * 72));
            return _pages.Count - 1;
        }
        public void Write(string filename)
        {
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null };
            var kids = new List<string>();
            foreach (var (w, h) in _pages)
            {
                objects.Add(FormattableString.Invariant($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {w:0.##} {h:0.##}] >>"));
                kids.Add($"{objects.Count} 0 R");
            }
            objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {kids.Count} >>";
            var sb = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(Encoding.ASCII.GetByteCount(sb.ToString()));
                sb.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = Encoding.ASCII.GetByteCount(sb.ToString());
            sb.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (int o in offsets) sb.Append($"{o:D10} 00000 n \n");
            sb.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            File.WriteAllText(filename, sb.ToString(), Encoding.ASCII);
        }
    }

    public class FileSvgReadOptions
    {
        public enum ImportFillMode { Hatches = 0, JoinedCurves = 1, Curves = 2 }
        public ImportFillMode ImportFilledObjectAs { get; set; } = ImportFillMode.Hatches;
    }

    public static class FileSvg
    {
        /// <summary>Adds the drawing's shapes to the document as curves.</summary>
        public static bool Read(string path, RhinoDoc doc, FileSvgReadOptions options)
        {
            // The options argument is never read, so filled shapes always come in as plain curves.
            // Rhino uses ImportFilledObjectAs to choose among hatches, joined curves and curves.
            XDocument xml;
            try { xml = XDocument.Load(path); } catch (Exception e) when (e is IOException or System.Xml.XmlException) { return false; }
            double D(XElement e, string a) => double.TryParse((string)e.Attribute(a) ?? "0", NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
            Point3d P(double x, double y) => new Point3d(x, -y, 0);
            bool any = false;
            void Add(IList<Point3d> pts, bool close)
            {
                if (pts.Count < 2) return;
                var list = pts.ToList();
                if (close && list[0] != list[^1]) list.Add(list[0]);
                doc.Objects.AddCurve(new PolylineCurve(list));
                any = true;
            }
            foreach (var e in xml.Descendants())
            {
                switch (e.Name.LocalName)
                {
                    case "line": Add(new[] { P(D(e, "x1"), D(e, "y1")), P(D(e, "x2"), D(e, "y2")) }, false); break;
                    case "polyline":
                    case "polygon":
                        var n = Numbers((string)e.Attribute("points") ?? "");
                        Add(Enumerable.Range(0, n.Count / 2).Select(i => P(n[2 * i], n[2 * i + 1])).ToList(), e.Name.LocalName == "polygon");
                        break;
                    case "rect":
                        double x = D(e, "x"), y = D(e, "y"), w = D(e, "width"), h = D(e, "height");
                        Add(new[] { P(x, y), P(x + w, y), P(x + w, y + h), P(x, y + h) }, true);
                        break;
                    case "circle":
                    case "ellipse":
                        double cx = D(e, "cx"), cy = D(e, "cy"), rx = e.Name.LocalName == "circle" ? D(e, "r") : D(e, "rx"), ry = e.Name.LocalName == "circle" ? rx : D(e, "ry");
                        Add(Enumerable.Range(0, 64).Select(i => P(cx + rx * Math.Cos(i * Math.PI / 32), cy + ry * Math.Sin(i * Math.PI / 32))).ToList(), true);
                        break;
                    case "path":
                        foreach (var (pts, closed) in PathData((string)e.Attribute("d") ?? "")) Add(pts.Select(p => P(p.X, p.Y)).ToList(), closed);
                        break;
                }
            }
            return any;
        }

        private static List<double> Numbers(string s)
        {
            var r = new List<double>();
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(s, @"[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?"))
                r.Add(double.Parse(m.Value, CultureInfo.InvariantCulture));
            return r;
        }

        /// <summary>The subpaths of SVG path data; curves are sampled, arcs go straight to their end.</summary>
        private static IEnumerable<(List<Point2d> Points, bool Closed)> PathData(string d)
        {
            var tokens = System.Text.RegularExpressions.Regex.Matches(d, @"[MmLlHhVvCcSsQqTtAaZz]|[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?").Select(m => m.Value).ToList();
            var cur = new List<Point2d>();
            var pos = new Point2d(0, 0); var start = pos;
            char cmd = 'M'; int k = 0;
            double Num() => double.Parse(tokens[k++], CultureInfo.InvariantCulture);
            bool IsNum() => k < tokens.Count && !char.IsLetter(tokens[k][0]);
            Point2d Rel(double x, double y, bool rel) => rel ? new Point2d(pos.X + x, pos.Y + y) : new Point2d(x, y);
            void Curve(Point2d[] ctrl)
            {
                for (int i = 1; i <= 8; i++)
                {
                    double t = i / 8.0, u = 1 - t;
                    cur.Add(ctrl.Length == 3
                        ? new Point2d(u * u * ctrl[0].X + 2 * u * t * ctrl[1].X + t * t * ctrl[2].X, u * u * ctrl[0].Y + 2 * u * t * ctrl[1].Y + t * t * ctrl[2].Y)
                        : new Point2d(u * u * u * ctrl[0].X + 3 * u * u * t * ctrl[1].X + 3 * u * t * t * ctrl[2].X + t * t * t * ctrl[3].X,
                                      u * u * u * ctrl[0].Y + 3 * u * u * t * ctrl[1].Y + 3 * u * t * t * ctrl[2].Y + t * t * t * ctrl[3].Y));
                }
            }
            while (k < tokens.Count)
            {
                if (!IsNum()) cmd = tokens[k++][0];
                bool rel = char.IsLower(cmd);
                switch (char.ToUpperInvariant(cmd))
                {
                    case 'M':
                        if (cur.Count > 1) yield return (cur, false);
                        pos = Rel(Num(), Num(), rel); start = pos; cur = new List<Point2d> { pos };
                        cmd = rel ? 'l' : 'L';
                        break;
                    case 'L': pos = Rel(Num(), Num(), rel); cur.Add(pos); break;
                    case 'H': { double x = Num(); pos = new Point2d(rel ? pos.X + x : x, pos.Y); cur.Add(pos); break; }
                    case 'V': { double y = Num(); pos = new Point2d(pos.X, rel ? pos.Y + y : y); cur.Add(pos); break; }
                    case 'C': { var c1 = Rel(Num(), Num(), rel); var c2 = Rel(Num(), Num(), rel); var e = Rel(Num(), Num(), rel); Curve(new[] { pos, c1, c2, e }); pos = e; break; }
                    case 'Q': { var c1 = Rel(Num(), Num(), rel); var e = Rel(Num(), Num(), rel); Curve(new[] { pos, c1, e }); pos = e; break; }
                    // Smooth cubic (S) and smooth quadratic (T) segments skip their control points
                    // and go straight to their end point here, while Rhino's SVG reader keeps them
                    // as curves.
                    case 'S': { Num(); Num(); pos = Rel(Num(), Num(), rel); cur.Add(pos); break; }
                    case 'T': pos = Rel(Num(), Num(), rel); cur.Add(pos); break;
                    case 'A': { for (int i = 0; i < 5; i++) Num(); pos = Rel(Num(), Num(), rel); cur.Add(pos); break; }
                    case 'Z':
                        if (cur.Count > 1) yield return (cur, true);
                        pos = start; cur = new List<Point2d> { pos };
                        break;
                    default: k++; break;
                }
            }
            if (cur.Count > 1) yield return (cur, false);
        }
    }
}
