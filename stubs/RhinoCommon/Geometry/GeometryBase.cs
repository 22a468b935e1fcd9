// Stand-in for Rhino's GeometryBase and the small geometry classes (RhinoCommon Rhino.Geometry).
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;

namespace Rhino.Geometry
{
    public abstract class GeometryBase : Runtime.CommonObject
    {
        public abstract ObjectType ObjectType { get; }

        public abstract BoundingBox GetBoundingBox(bool accurate);
        /// <summary>The box of the geometry after the transform.</summary>
        public BoundingBox GetBoundingBox(Transform xform)
        {
            var copy = DuplicateShallowCore();
            copy.Transform(xform);
            return copy.GetBoundingBox(true);
        }
        public abstract bool Transform(Transform xform);
        /// <summary>The box of the geometry in the plane's coordinates.</summary>
        public BoundingBox GetBoundingBox(Plane plane)
        {
            var toPlane = Geometry.Transform.PlaneToPlane(plane, Plane.WorldXY);
            return GetBoundingBox(toPlane);
        }
        public bool Translate(Vector3d translationVector) => Transform(Geometry.Transform.Translation(translationVector));
        public bool Translate(double x, double y, double z) => Transform(Geometry.Transform.Translation(x, y, z));
        public bool Rotate(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter) => Transform(Geometry.Transform.Rotation(angleRadians, rotationAxis, rotationCenter));
        public bool Scale(double scaleFactor) => Transform(Geometry.Transform.Scale(Point3d.Origin, scaleFactor));

        public GeometryBase Duplicate()
        {
            var copy = DuplicateShallowCore();
            copy.CopyUserDataFrom(this);
            return copy;
        }
        /// <summary>A deep copy of the geometry itself (user data is copied by <see cref="Duplicate"/>).</summary>
        protected abstract GeometryBase DuplicateShallowCore();
    }

    /// <summary>A point object.</summary>
    public class Point : GeometryBase
    {
        public Point(Point3d location) { Location = location; }
        public Point3d Location { get; set; }
        public override ObjectType ObjectType => ObjectType.Point;
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Location, Location);
        public override bool Transform(Transform xform) { Location = xform * Location; return true; }
        protected override GeometryBase DuplicateShallowCore() => new Point(Location);
    }

    public class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location) { Text = text; Point = location; }
        public string Text { get; set; }
        public Point3d Point { get; set; }
        public int FontHeight { get; set; } = 14;
        public override ObjectType ObjectType => ObjectType.TextDot;
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Point, Point);
        public override bool Transform(Transform xform) { Point = xform * Point; return true; }
        protected override GeometryBase DuplicateShallowCore() => new TextDot(Text, Point) { FontHeight = FontHeight };
    }

    public enum TextJustification
    {
        None = 0, Left = 1, Center = 2, Right = 4, Bottom = 65536, Middle = 131072, Top = 262144,
        BottomLeft = 65537, BottomCenter = 65538, BottomRight = 65540,
        MiddleLeft = 131073, MiddleCenter = 131074, MiddleRight = 131076,
        TopLeft = 262145, TopCenter = 262146, TopRight = 262148,
    }

    /// <summary>A text annotation. Its size is estimated from the text height (no font metrics here).</summary>
    public class TextEntity : GeometryBase
    {
        public Plane Plane { get; set; } = Plane.WorldXY;
        public string PlainText { get; set; } = "";
        /// <summary>
        /// Reading RichText gives the plain text in this stub, and setting it keeps only the
        /// characters left after StripRtf. In RhinoCommon the getter returns the text as an RTF
        /// string, and fonts, bold and other formatting survive.
        /// </summary>
        public string RichText { get => PlainText; set => PlainText = StripRtf(value); }
        public double TextHeight { get; set; } = 1.0;
        public double DimensionScale { get; set; } = 1.0;
        public Font Font { get; set; } = new Font("Arial");
        public TextJustification Justification { get; set; } = TextJustification.BottomLeft;
        public bool TextIsWrapped { get; set; }
        public double FormatWidth { get; set; }
        /// <summary>Width of the longest line: 0.6 of the text height per character.</summary>
        public double TextModelWidth => Lines().Max(l => l.Length) * 0.6 * TextHeight * DimensionScale;
        private double TextModelHeight => Lines().Length * TextHeight * DimensionScale * 1.2;
        private string[] Lines() => (PlainText ?? "").Split('\n');
        public override ObjectType ObjectType => ObjectType.Annotation;
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            double w = TextModelWidth, h = TextModelHeight;
            double x0 = (((int)Justification & 2) != 0) ? -w / 2 : (((int)Justification & 4) != 0) ? -w : 0;
            double y0 = (((int)Justification & 131072) != 0) ? -h / 2 : (((int)Justification & 262144) != 0) ? -h : 0;
            var p = Plane;
            return new BoundingBox(new[] { p.PointAt(x0, y0), p.PointAt(x0 + w, y0), p.PointAt(x0 + w, y0 + h), p.PointAt(x0, y0 + h) });
        }
        public override bool Transform(Transform xform) { var p = Plane; p.Transform(xform); Plane = p; return true; }
        protected override GeometryBase DuplicateShallowCore() => (TextEntity)MemberwiseClone();
        public new TextEntity Duplicate() => (TextEntity)base.Duplicate();

        private static string StripRtf(string rtf)
        {
            // Text that does not start with an RTF header is kept as given, and null becomes
            // empty. For RTF, braces and control words are dropped, \par becomes a newline, and a
            // backslash followed by a non-letter keeps that next character, so "{\rtf1 a\par b\}}"
            // gives "a", newline, "b}".
            if (string.IsNullOrEmpty(rtf) || !rtf.StartsWith("{\\rtf", StringComparison.Ordinal)) return rtf ?? "";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < rtf.Length; i++)
            {
                char c = rtf[i];
                if (c == '{' || c == '}') continue;
                if (c == '\\')
                {
                    int j = i + 1;
                    while (j < rtf.Length && char.IsLetter(rtf[j])) j++;
                    string word = rtf.Substring(i + 1, j - i - 1);
                    while (j < rtf.Length && (char.IsDigit(rtf[j]) || rtf[j] == '-')) j++;
                    if (j < rtf.Length && rtf[j] == ' ') j++;
                    if (word == "par") sb.Append('\n');
                    if (word.Length == 0 && j < rtf.Length) sb.Append(rtf[j++]);
                    i = j - 1;
                    continue;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
