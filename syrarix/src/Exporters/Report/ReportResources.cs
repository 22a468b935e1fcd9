/*
 * Reads images embedded in the assembly by their manifest resource name and makes them usable for
 * report output. ExtractToTemp writes a resource to a file in the temp directory. LoadBitmap and
 * LoadSkBitmap return in-memory GDI+ or SkiaSharp bitmaps. All three rasterize SVG resources
 * through RasterizeSvg first. ExtractToTemp also rewrites the year chart through
 * RenderYearChartWithoutFrameRules. Intervention icons and texts are looked up by integer id
 * through a fixed catalogue.
 */
namespace syrarix.Exporters.Report;

using System.Drawing;
using System.IO;
using System.Drawing.Imaging;
using Svg.Skia;

/// <summary>
/// Embedded report images by resource name: scheme/map/chart bitmaps, indicator
/// glyphs (C_temp, C_wind, C_humid, C_rain), plan-intervention icons plus legend text,
/// QR code, cover branding, watermark tile, and method and comfort icons.
/// </summary>
internal static class ReportResources
{
    /// <summary>
    /// Each constant is a full manifest resource name. ExtractToTemp names its temp file after the
    /// last two dot-separated parts, so "...Resources.sankey_a.png" becomes "sankey_a.png".
    /// </summary>
    public const string SankeyA = "syrarix.Exporters.Report.Resources.sankey_a.png";
    public const string SankeyB = "syrarix.Exporters.Report.Resources.sankey_b.png";
    public const string GuideA  = "syrarix.Exporters.Report.Resources.guide_a.png";
    public const string GuideB  = "syrarix.Exporters.Report.Resources.guide_b.png";
    public const string IconCTemp  = "syrarix.Exporters.Report.Resources.icon_ctemp.png";
    public const string IconCWind  = "syrarix.Exporters.Report.Resources.icon_cwind.png";
    public const string IconCHumid = "syrarix.Exporters.Report.Resources.icon_chumid.png";
    public const string IconCRain  = "syrarix.Exporters.Report.Resources.icon_crain.png";
    public const string SunSchemeA             = "syrarix.Exporters.Report.Resources.sun_scheme_a.png";
    public const string SunSchemeB             = "syrarix.Exporters.Report.Resources.sun_scheme_b.png";
    public const string WindSchemeA            = "syrarix.Exporters.Report.Resources.wind_scheme_a.png";
    public const string WindSchemeB            = "syrarix.Exporters.Report.Resources.wind_scheme_b.png";
    public const string MicroclimateSchemeA    = "syrarix.Exporters.Report.Resources.microclimate_scheme_a.png";
    public const string MicroclimateSchemeB    = "syrarix.Exporters.Report.Resources.microclimate_scheme_b.png";
    public const string StormwaterSchemeA      = "syrarix.Exporters.Report.Resources.stormwater_scheme_a.png";
    public const string StormwaterSchemeB      = "syrarix.Exporters.Report.Resources.stormwater_scheme_b.png";
    public const string MapTempChart           = "syrarix.Exporters.Report.Resources.map_temp_chart.png";
    public const string QrCode                 = "syrarix.Exporters.Report.Resources.qrcode.png";
    /// <summary>
    /// The only SVG among these constants. Each loader rasterizes it before use, and ExtractToTemp
    /// writes it out as "syrarix_logo.png".
    /// </summary>
    public const string DefaultCoverLogo       = "syrarix.Exporters.Report.Resources.syrarix_logo.svg";
    public const string WatermarkTile          = "syrarix.Exporters.Report.Resources.syrarix_watermark_tile.png";
    public const string IconDataSources      = "syrarix.Exporters.Report.Resources.icon_data_src.png";
    public const string IconMethodSun        = "syrarix.Exporters.Report.Resources.icon_method_sun.png";
    public const string IconMethodWind       = "syrarix.Exporters.Report.Resources.icon_method_wind.png";
    public const string IconMethodMicroclimate = "syrarix.Exporters.Report.Resources.icon_method_microclimate.png";
    public const string IconMethodEarthworks = "syrarix.Exporters.Report.Resources.icon_method_earthworks.png";
    public const string IconMethodStormwater = "syrarix.Exporters.Report.Resources.icon_method_stormwater.png";
    // White-on-transparent variants of the five above plus biodiversity, for chips painted in a method colour.
    public const string IconMethodSunWhite          = "syrarix.Exporters.Report.Resources.icon_method_sun_white.png";
    public const string IconMethodWindWhite         = "syrarix.Exporters.Report.Resources.icon_method_wind_white.png";
    public const string IconMethodMicroclimateWhite = "syrarix.Exporters.Report.Resources.icon_method_microclimate_white.png";
    public const string IconMethodEarthworksWhite   = "syrarix.Exporters.Report.Resources.icon_method_earthworks_white.png";
    public const string IconMethodStormwaterWhite   = "syrarix.Exporters.Report.Resources.icon_method_stormwater_white.png";
    public const string IconMethodBiodiversityWhite = "syrarix.Exporters.Report.Resources.icon_method_biodiversity_white.png";
    public const string IconComfortSitting      = "syrarix.Exporters.Report.Resources.icon_comfort_sitting.png";
    public const string IconComfortStanding     = "syrarix.Exporters.Report.Resources.icon_comfort_standing.png";
    public const string IconComfortWalking      = "syrarix.Exporters.Report.Resources.icon_comfort_walking.png";
    public const string IconComfortWalkingFast  = "syrarix.Exporters.Report.Resources.icon_comfort_walking_fast.png";
    public const string IconComfortUncomfortable= "syrarix.Exporters.Report.Resources.icon_comfort_uncomfortable.png";
    public const string IconComfortUnsafe       = "syrarix.Exporters.Report.Resources.icon_comfort_unsafe.png";
    public const string IconCmaBaseline             = "syrarix.Exporters.Report.Resources.icon_cma_baseline.png";
    public const string IconCmaNoSun                = "syrarix.Exporters.Report.Resources.icon_cma_no_sun.png";
    public const string IconCmaNoWind               = "syrarix.Exporters.Report.Resources.icon_cma_no_wind.png";
    public const string IconCmaFullProtection       = "syrarix.Exporters.Report.Resources.icon_cma_full_protection.png";
    public const string WindInfoSpeedupDiagram  = "syrarix.Exporters.Report.Resources.wind_info_speedup.png";
    public const string WindInfoVelocityDiagram = "syrarix.Exporters.Report.Resources.wind_info_velocity.png";
    /// <summary>
    /// ExtractToTemp does not copy this resource byte for byte. It writes the output of
    /// RenderYearChartWithoutFrameRules instead.
    /// </summary>
    public const string BwYearChart             = "syrarix.Exporters.Report.Resources.bw_year_chart.png";
    public const string BwSimView               = "syrarix.Exporters.Report.Resources.bw_sim_view.png";
    public const string BwRoseChart             = "syrarix.Exporters.Report.Resources.bw_rose_chart.png";
    public const string BwInterventions         = "syrarix.Exporters.Report.Resources.bw_interventions.png";

    /// <summary>
    /// Returned by InterventionText for any id that has no catalogue entry.
    /// </summary>
    private const string MissingInterventionText = "Intervention description unavailable.";

    /// <summary>
    /// Builds the name only and never checks that the resource exists. For example, id 12 gives
    /// "...Resources.interventions.12.png". An id with no embedded icon fails only when the name is
    /// loaded, with an InvalidOperationException.
    /// </summary>
    public static string InterventionIcon(int id) => $"syrarix.Exporters.Report.Resources.interventions.{id}.png";
    /// <summary>
    /// Read-only view of the same dictionary that InterventionText uses, keyed by ids 1 through 33.
    /// </summary>
    public static IReadOnlyDictionary<int, string> InterventionCatalogue => InterventionTexts;

    /// <summary>
    /// Unknown ids, including zero and negative values, return the placeholder sentence rather than
    /// throwing.
    /// </summary>
    public static string InterventionText(int id) =>
        InterventionTexts.TryGetValue(id, out var text) ? text : MissingInterventionText;

    /// <summary>
    /// Ids run 1 to 33 with no gaps. Several entries come in opposing pairs, such as 9/10 and
    /// 12/13, and choosing between them is left to the caller.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, string> InterventionTexts = new Dictionary<int, string>
    {
        [1] = "Offset buildings along parallel streets to prevent wind speeding up in the gaps between them.",
        [2] = "Fully enclose courtyards with building volume to create calm, still conditions inside.",
        [3] = "Use dark, heat-absorbing ground surfaces to retain warmth in public spaces during cold periods.",
        [4] = "Use light-colored, reflective surfaces on the ground and facades to reduce heat buildup.",
        [5] = "Place the tallest buildings where they provide the most shade over public spaces during the hottest hours.",
        [6] = "Place the tallest buildings where they cast the fewest shadows onto public spaces and neighboring properties.",
        [7] = "Step down building heights toward the sunny side to let sunlight reach courtyards and ground-level spaces.",
        [8] = "Step up building heights toward the sunny side to cast shade over courtyards and ground-level spaces.",
        [9] = "Direct openings away from the sun to keep passages shaded and cool.",
        [10] = "Direct openings toward the sun to bring direct sunlight deep into the block interior.",
        [11] = "Round or soften building corners to reduce wind gusts and turbulence at exposed edges.",
        [12] = "Turn openings and passages away from the prevailing wind direction to create sheltered pedestrian routes.",
        [13] = "Align openings and passages with the prevailing wind direction to create cooling ventilation corridors.",
        [14] = "Face the open side of U- or L-shaped buildings toward the prevailing breeze to catch natural ventilation.",
        [15] = "Face the open side of U- or L-shaped buildings away from cold prevailing winds to create a sheltered enclosure.",
        [16] = "Close off the ground-floor edge with solid walls to block wind and sun at pedestrian level.",
        [17] = "Raise buildings on open ground floors to let wind and light pass underneath.",
        [18] = "Align buildings along parallel streets to funnel breeze through the site for natural ventilation.",
        [19] = "Break the building wall open facing into the prevailing wind to let air flow through the site.",
        [20] = "Form a continuous building wall facing into the prevailing wind to create a calm, sheltered zone behind it.",
        [21] = "Place trees close to sun-exposed facades to intercept solar heat before it reaches the building.",
        [22] = "Add planted walls on sun-exposed facades to reduce heat buildup on the building skin.",
        [23] = "Add planted roofs to cool building surfaces through natural evaporation.",
        [24] = "Plant dense evergreen trees and hedges to block wind year-round.",
        [25] = "Plant deciduous trees that let sunlight through in winter when leaves drop.",
        [26] = "Group trees in dense clusters to create cool, shaded pockets within the site.",
        [27] = "Plant deciduous trees that provide dense shade in summer.",
        [28] = "Keep trees away from facades that need sunlight to avoid unwanted shading.",
        [29] = "Add fountains or misting elements for localized cooling through water evaporation.",
        [30] = "Add pools, water channels, or rain gardens that absorb heat swings and cool the surrounding air.",
        [31] = "Use porous or moisture-retaining ground surfaces that cool down through natural evaporation.",
        [32] = "Install fixed shade structures (canopies, deep overhangs, pergolas) over sun-exposed public spaces.",
        [33] = "Install adjustable or seasonal shade structures that can be opened for sun access or closed for protection.",
    };

    /// <summary>Writes an embedded resource to the temp directory, rasterizing SVGs to PNG.</summary>
    public static string ExtractToTemp(string resourceName)
    {
        // Only the final two segments are kept. "...Resources.interventions.7.png" becomes
        // "7.png", so the folder-like part of the name is not carried into the temp path.
        var segments = resourceName.Split('.');
        var fileName = segments[^2] + "." + segments[^1];
        // SVGs are stored as PNG on disk, so the extension is swapped to match the bytes that get
        // written.
        var isSvg = resourceName.EndsWith(".svg", StringComparison.OrdinalIgnoreCase);
        if (isSvg) fileName = Path.ChangeExtension(fileName, ".png");
        var path = Path.Combine(syrarix.Data.Constants.TempDirectoryPath, fileName);

        // The resource stream is opened before the file is created, so a missing resource throws
        // before any temp file appears.
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Embedded resource not found: {resourceName}");
        // File.Create truncates an existing file, so extracting again with the same file name
        // overwrites the earlier copy.
        using var file = File.Create(path);
        // The year-chart check runs first; the year chart is a PNG, so the SVG branch never
        // applies to it.
        if (resourceName == BwYearChart)
            file.Write(RenderYearChartWithoutFrameRules(stream));
        else if (isSvg) file.Write(RasterizeSvg(stream));
        else stream.CopyTo(file);
        return path;
    }

    /// <summary>Loads a 32-bit ARGB copy of an embedded bitmap so callers can dispose the source stream.</summary>
    public static Bitmap LoadBitmap(string resourceName)
    {
        // The stream and image are disposed on return. Copying the pixels into a new bitmap is
        // what keeps the returned Bitmap valid afterwards.
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Embedded resource not found: {resourceName}");
        // For non-SVG resources this is null, and using on null is allowed. FromStream then reads
        // the original stream directly.
        using var svg = resourceName.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) ? new MemoryStream(RasterizeSvg(stream)) : null;
        using var image = System.Drawing.Image.FromStream(svg ?? stream);
        // Drawing into a fresh 32-bit ARGB bitmap normalizes indexed or 24-bit sources to one
        // pixel format and keeps alpha.
        var copy = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(copy);
        g.DrawImage(image, 0, 0, image.Width, image.Height);
        return copy;
    }

    /// <summary>Returns the embedded raster graphic without relying on Windows GDI+ image decoders.</summary>
    internal static SkiaSharp.SKBitmap LoadSkBitmap(string resourceName)
    {
        using var stream = typeof(ReportResources).Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Embedded resource not found: {resourceName}");
        // SKBitmap.Decode is given PNG bytes for SVGs and the raw stream for every other resource.
        return resourceName.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)
            ? SkiaSharp.SKBitmap.Decode(RasterizeSvg(stream))
            : SkiaSharp.SKBitmap.Decode(stream);
    }

    // Clears the frame rules of the embedded year chart after decoding and backs
    // the cleared pixels with white.
    internal static byte[] RenderYearChartWithoutFrameRules(Stream source)
    {
        using var bitmap = SkiaSharp.SKBitmap.Decode(source);
        // The mask rectangles below are absolute pixel positions, so any other image size is
        // refused instead of having the wrong pixels cleared.
        if (bitmap.Width != 3067 || bitmap.Height != 1466)
            throw new InvalidOperationException("Update the year-chart frame masks for the replacement asset.");
        using (var canvas = new SkiaSharp.SKCanvas(bitmap))
        {
            // The Clear blend mode makes each pixel in the drawn rectangles fully transparent
            // instead of painting over it.
            using var mask = new SkiaSharp.SKPaint { BlendMode = SkiaSharp.SKBlendMode.Clear };
            canvas.DrawRect(70, 29, 5, 1059, mask);
            canvas.DrawRect(133, 1162, 2924, 5, mask);
            // DstOver paints white only beneath existing pixels. The cleared rectangles, and any
            // transparent background, end up white while opaque content stays as it was.
            canvas.DrawColor(SkiaSharp.SKColors.White, SkiaSharp.SKBlendMode.DstOver);
        }
        using var image = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        return image.ToArray();
    }

    private static byte[] RasterizeSvg(Stream source)
    {
        using var svg = new SKSvg();
        var picture = svg.Load(source) ?? throw new InvalidOperationException("Invalid embedded SVG.");
        var bounds = picture.CullRect;
        // Width is fixed at 1800 pixels and height keeps the aspect ratio. A 200 by 100 cull rect
        // gives ceil(1800 * 100 / 200) = 900 pixels of height and a scale factor of 9.
        var height = (int)Math.Ceiling(1800f * bounds.Height / bounds.Width);
        using var bitmap = new SkiaSharp.SKBitmap(1800, height);
        using (var canvas = new SkiaSharp.SKCanvas(bitmap))
        {
            // Starts from transparent so areas the SVG leaves empty keep alpha 0 in the PNG.
            canvas.Clear(SkiaSharp.SKColors.Transparent);
            // Scale is applied before Translate, so the translation is in picture units. The cull
            // rect's top-left corner lands at the bitmap origin and is then scaled to 1800 pixels
            // wide.
            canvas.Scale(1800f / bounds.Width);
            canvas.Translate(-bounds.Left, -bounds.Top);
            canvas.DrawPicture(picture);
        }
        using var image = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        return image.ToArray();
    }
}
