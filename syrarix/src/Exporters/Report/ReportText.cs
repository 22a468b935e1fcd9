using System.Globalization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace syrarix.Exporters.Report;

/// <summary>
/// Shared native-text helpers. Dynamic values are ordinary TextEntity objects, not one indivisible raster. Paragraph text,
/// right-aligned labels, scale, legends, compass labels, and street labels keep their own insertion points and render from
/// their own Rhino properties; multi-line body paragraphs remain one body-owned movable unit, including every later edit.
/// </summary>
internal static class ReportText
{
    internal const string ParagraphKey = "syrarix:report:paragraph";
    internal const string PartKey = "syrarix:report:part";

    /// <summary>
    /// Adds a wrapped native paragraph as adjacent single-line <see cref="TextEntity"/> objects with their ordered, body-owned
    /// keys. Every local fragment insertion point is computed first and then rotated about the anchor; the fragments of one
    /// paragraph are grouped together.
    /// </summary>
    internal static void AddParagraph(RhinoDoc doc, string text, Point3d anchor, double height, TextJustification justification, string fontName,
        double width, double rotationDegrees, ObjectAttributes attributes)
    {
        List<string> lines = ReportTypography.Lines(text, height, fontName, width);
        List<Guid> children = new();
        // One id is shared by every fragment, and the part counter numbers them in emission order,
        // so a paragraph can be found and reordered later.
        string paragraph = Guid.NewGuid().ToString("N");
        int part = 0;
        double lineStep = height * ReportTypography.LeadingFactor;
        int horizontal = (int)justification;
        // Fragments are created top-justified, so Bottom and Middle justification shift the first
        // baseline up by the full or half height.
        double baseline = (horizontal & (int)TextJustification.Bottom) != 0 ? height :
            (horizontal & (int)TextJustification.Middle) != 0 ? height / 2.0 : 0.0;
        // Offsets are laid out unrotated relative to the anchor, and every fragment is then
        // rotated about the anchor as a whole.
        Transform transform = Transform.Rotation(rotationDegrees * Math.PI / 180.0, Vector3d.ZAxis, anchor);
        for (int lineIndex = 0; lineIndex < lines.Count; lineIndex++)
        {
            string line = lines[lineIndex];
            double lineWidth = ReportRasterEmitter.MeasureTextWidthMm(line, height, fontName);
            // The horizontal inset is negative for Right or Center so the line ends at, or centres
            // on, the anchor.
            double inset = (horizontal & (int)TextJustification.Right) != 0 ? -lineWidth :
                (horizontal & (int)TextJustification.Center) != 0 ? -lineWidth / 2.0 : 0.0;
            (string Text, string FontName, string? Url)[] runs = ReportTypography.Runs(line, fontName).Where(run => run.Text.Length > 0).ToArray();
            // A line with several styled runs and no links becomes one rich-text entity. Links
            // need separate entities so each can carry its own URL attribute.
            if (runs.Length > 1 && runs.All(run => run.Url is null))
            {
                using TextEntity lineText = Create(string.Concat(runs.Select(run => run.Text)), Point3d.Origin, height,
                    TextJustification.Left | TextJustification.Top, fontName);
                lineText.RichText = RichText(runs.Select(run => (run.Text, run.FontName)).ToArray());
                // The inset uses Rhino's own width of the rich text instead of the Skia
                // measurement, because the two fonts may differ.
                double lineModelWidth = lineText.TextModelWidth;
                double richInset = (horizontal & (int)TextJustification.Right) != 0 ? -lineModelWidth :
                    (horizontal & (int)TextJustification.Center) != 0 ? -lineModelWidth / 2.0 : 0.0;
                lineText.Plane = new Plane(anchor + new Vector3d(richInset, baseline - lineIndex * lineStep, 0.0), Vector3d.ZAxis);
                lineText.Transform(transform);
                ObjectAttributes richAttributes = attributes.Duplicate();
                richAttributes.SetUserString(ParagraphKey, paragraph);
                richAttributes.SetUserString(PartKey, (part++).ToString(CultureInfo.InvariantCulture));
                children.Add(doc.Objects.AddText(lineText, richAttributes));
                continue;
            }
            // With links, or a single run, each run is placed at a running inset that advances by
            // its measured width.
            foreach ((string run, string runFont, string? url) in runs)
            {
                Point3d position = anchor + new Vector3d(inset, baseline - lineIndex * lineStep, 0.0);
                using TextEntity runText = Create(run, position, height,
                    TextJustification.Left | TextJustification.Top, runFont);
                runText.Transform(transform);
                ObjectAttributes runAttributes = attributes.Duplicate();
                runAttributes.SetUserString(ParagraphKey, paragraph);
                runAttributes.SetUserString(PartKey, (part++).ToString(CultureInfo.InvariantCulture));
                if (url is not null) runAttributes.Url = url;
                children.Add(doc.Objects.AddText(runText, runAttributes));
                double runWidth = ReportRasterEmitter.MeasureTextWidthMm(run, height, runFont);
                if (url is not null)
                {
                    // The underline sits 1.16 × height below the top-justified insertion point,
                    // with a plot weight of 0.045 × height; at height 2.5 that is 2.9 below,
                    // weight 0.1125.
                    Line underline = new(position - Vector3d.YAxis * height * 1.16,
                        position + Vector3d.XAxis * runWidth - Vector3d.YAxis * height * 1.16);
                    underline.Transform(transform);
                    runAttributes.PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromObject;
                    runAttributes.PlotWeight = height * 0.045;
                    children.Add(doc.Objects.AddLine(underline, runAttributes));
                }
                inset += runWidth;
            }
        }
        // Group the fragments so the paragraph moves as one unit.
        if (children.Count > 1) doc.Groups.Add(children);
    }

    /// <summary>Native-RTF inline emphasis: one font table entry per distinct run family.</summary>
    private static string RichText(IReadOnlyList<(string Text, string FontName)> runs)
    {
        static string Escape(string value)
        {
            System.Text.StringBuilder output = new();
            foreach (char character in value)
            {
                if (character is '\\' or '{' or '}') output.Append('\\').Append(character);
                else if (character > 127) output.Append("\\u").Append(((short)character).ToString(CultureInfo.InvariantCulture)).Append('?');
                else output.Append(character);
            }
            return output.ToString();
        }

        // Font table indices follow first appearance, and each run looks its family back up by
        // name in this table.
        string[] names = runs.Select(run => FontResources.CreateRhinoFont(run.FontName).RichTextFontName).Distinct().ToArray();
        System.Text.StringBuilder result = new(@"{\rtf1\ansi\deff0\uc1{\fonttbl");
        for (int index = 0; index < names.Length; index++)
            result.Append("{\\f").Append(index).Append(' ').Append(Escape(names[index])).Append(";}");
        result.Append(@"}\f0 ");
        foreach ((string text, string fontName) in runs)
        {
            int family = Array.IndexOf(names, FontResources.CreateRhinoFont(fontName).RichTextFontName);
            result.Append("{\\f").Append(family).Append(' ').Append(Escape(text)).Append('}');
        }
        return result.Append('}').ToString();
    }

    /// <summary>
    /// Keeps a date heading singular while still piping any event onto the same native line. Leading "|" characters of the
    /// suffix are dropped so exactly one separator is written.
    /// </summary>
    internal static string DateCaption(string date, string eventSuffix) =>
        date.TrimEnd() + (string.IsNullOrWhiteSpace(eventSuffix) ? "" : " **| " + eventSuffix.Trim().TrimStart('|').Trim() + "**");

    /// <summary>
    /// The model width of a text entity, measured on a duplicate placed on the world XY plane so its own placement does not
    /// affect the result.
    /// </summary>
    internal static double NativeLineWidth(TextEntity text)
    {
        using TextEntity measured = (TextEntity)text.Duplicate();
        measured.Plane = Plane.WorldXY;
        return measured.TextModelWidth;
    }

    /// <summary>
    /// A native text entity with the report font, height, plane and justification. A positive width turns on wrapping at
    /// that width.
    /// </summary>
    internal static TextEntity Create(string text, Point3d position, double height, TextJustification justification, string fontName,
        double width = 0.0, double rotationDegrees = 0.0)
    {
        Plane plane = new(position, Vector3d.ZAxis);
        // Rotation is applied to the plane about its own origin, the insertion point.
        if (rotationDegrees != 0.0) plane.Rotate(rotationDegrees * Math.PI / 180.0, Vector3d.ZAxis);
        TextEntity entity = new()
        {
            Font = FontResources.CreateRhinoFont(fontName),
            PlainText = text,
            TextHeight = height,
            Plane = plane,
            Justification = justification,
        };
        // A width of zero or less leaves the entity unwrapped.
        if (width > 0.0)
        {
            entity.FormatWidth = width;
            entity.TextIsWrapped = true;
        }
        return entity;
    }

    /// <summary>The measured width of a single line of text at the given height and font.</summary>
    internal static double Width(string text, double height, string fontName) => ReportRasterEmitter.MeasureTextWidthMm(text, height, fontName);

    /// <summary>Number of lines after wrapping, at least one.</summary>
    internal static int LineCount(string text, double height, string fontName, double width) =>
        Math.Max(1, ReportTypography.Lines(text, height, fontName, width).Count);
}
