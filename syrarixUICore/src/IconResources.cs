/*
 * Holds the embedded-resource names of the SVG icons as string constants. Each name is the
 * namespace prefix, an Icons folder segment and the file name, joined by dots in the way .NET
 * names embedded files. .NET manifest resource lookups match the full name case-sensitively, so
 * each value must reproduce its file's exact casing. As C# constants the values are copied into
 * calling assemblies at compile time, so renaming an icon means editing its constant and
 * rebuilding those callers.
 */
namespace syrarix.UI.Core;

/// <summary>
/// Logical resource names for SVG icons.
/// </summary>
public static class IconResources
{
    /// <summary>
    /// Prefix casing differs within the HUD group: the first seven use HUD_ and later ones use
    /// Hud_, so the prefix cannot be assumed from the constant's name.
    /// </summary>
    public const string HudAssets = "syrarix.UI.Core.Icons.HUD_Assets.svg";
    public const string HudStats = "syrarix.UI.Core.Icons.HUD_Stats.svg";
    public const string HudExport = "syrarix.UI.Core.Icons.HUD_Export.svg";
    public const string HudInsights= "syrarix.UI.Core.Icons.HUD_Insights.svg";
    public const string HudEdit = "syrarix.UI.Core.Icons.HUD_Edit.svg";
    public const string HudMessage = "syrarix.UI.Core.Icons.HUD_Message.svg";
    public const string HudMic = "syrarix.UI.Core.Icons.HUD_Mic.svg";
    public const string HudLocation = "syrarix.UI.Core.Icons.Hud_Location.svg";
    public const string HudSearchlocation = "syrarix.UI.Core.Icons.Hud_SearchLocation.svg";
    /// <summary>
    /// Dots inside a file name become part of the resource name, so these three keep their
    /// lowercase dotted form in full.
    /// </summary>
    public const string ArrowtriangleDownFill = "syrarix.UI.Core.Icons.arrowtriangle.down.fill.svg";
    public const string ArrowtriangleRightFill = "syrarix.UI.Core.Icons.arrowtriangle.right.fill.svg";
    public const string ChevronRight = "syrarix.UI.Core.Icons.chevron.right.svg";
    public const string HudAdjustlocation = "syrarix.UI.Core.Icons.Hud_AdjustLocation.svg";
    public const string LockClosed = "syrarix.UI.Core.Icons.Lock_Closed.svg";
    /// <summary>
    /// Constant names drop underscores and lowercase the later words, so HudInspectgeometry refers
    /// to Hud_InspectGeometry.
    /// </summary>
    public const string HudInspectgeometry = "syrarix.UI.Core.Icons.Hud_InspectGeometry.svg";
    public const string HudInspectresult = "syrarix.UI.Core.Icons.Hud_InspectResult.svg";
    public const string HudExpertmode = "syrarix.UI.Core.Icons.Hud_ExpertMode.svg";
    public const string HudShowsamplepoints = "syrarix.UI.Core.Icons.Hud_ShowSamplePoints.svg";
    public const string HudTutorial = "syrarix.UI.Core.Icons.Hud_Tutorial.svg";
    public const string HudOpacity = "syrarix.UI.Core.Icons.Hud_Opacity.svg";
    public const string AssetsLayer = "syrarix.UI.Core.Icons.Assets_Layer.svg";
    public const string AssetsSelection = "syrarix.UI.Core.Icons.Assets_Selection.svg";
    public const string MainSun = "syrarix.UI.Core.Icons.Main_Sun.svg";
    public const string MainTerrain = "syrarix.UI.Core.Icons.Main_Terrain.svg";
    public const string MainDaylight = "syrarix.UI.Core.Icons.Main_Daylight.svg";
    public const string MainMicroclimate = "syrarix.UI.Core.Icons.Main_Microclimate.svg";
    public const string MainStormwater = "syrarix.UI.Core.Icons.Main_Stormwater.svg";
    public const string MainCarbon = "syrarix.UI.Core.Icons.Main_Carbon.svg";
    public const string MainNoise = "syrarix.UI.Core.Icons.Main_Noise.svg";
    public const string MainCutfill = "syrarix.UI.Core.Icons.Main_CutFill.svg";
    public const string MainBiodiversity = "syrarix.UI.Core.Icons.Main_Biodiversity.svg";
    public const string MainWind = "syrarix.UI.Core.Icons.Main_Wind.svg";
    public const string MainViews = "syrarix.UI.Core.Icons.Main_Views.svg";
    public const string MainStart = "syrarix.UI.Core.Icons.Main_Start.svg";
    /// <summary>
    /// TrashBin and ModifierDelete name separate files, not aliases of one icon.
    /// </summary>
    public const string TrashBin = "syrarix.UI.Core.Icons.Trash_Bin.svg";
    public const string ModifierDelete = "syrarix.UI.Core.Icons.Modifier_Delete.svg";
    public const string ModifierEye = "syrarix.UI.Core.Icons.Modifier_Eye.svg";
    public const string GradientImport = "syrarix.UI.Core.Icons.Gradient_Import.svg";
    public const string GradientExport = "syrarix.UI.Core.Icons.Gradient_Export.svg";
    public const string ArrowCounterclockwise = "syrarix.UI.Core.Icons.Arrow_Counterclockwise.svg";
    public const string PlaybackSettings = "syrarix.UI.Core.Icons.Playback_Settings.svg";
    public const string XmarkCircle = "syrarix.UI.Core.Icons.Xmark_Circle.svg";
    public const string RecordCircle = "syrarix.UI.Core.Icons.Record_Circle.svg";
    public const string PlaybackPause = "syrarix.UI.Core.Icons.Playback_Pause.svg";
    public const string StopSquare = "syrarix.UI.Core.Icons.Stop_Square.svg";
    public const string AuthLogin = "syrarix.UI.Core.Icons.Auth_Login.svg";
    /// <summary>
    /// File names with several underscores keep every underscore in the value, even where the
    /// constant name joins the words.
    /// </summary>
    public const string AuthLimitReached = "syrarix.UI.Core.Icons.Auth_Limit_Reached.svg";

}
