/*
 * Declares the shared enums of the UI core: placement anchors, cursors, animation channels, color
 * slots, keys, docking, easing curves and layout options. Most enums list their distinct members
 * first, numbered from zero in declaration order, and then aliases that reuse those values. An
 * alias is equal to its target, so it reaches the target's switch case and cannot appear as a
 * second case label beside it. Because an aliased value carries several names, ToString may return
 * any one of them.
 */
using System.Net.Mime;
using SkiaSharp;
// ReSharper disable All
#pragma warning disable 1591

namespace syrarix.UI.Core;

/// <summary>
/// Since None equals BottomLeft, a test for None also matches an explicit BottomLeft placement, and
/// default(Anchor) is both.
/// </summary>
public enum Anchor { BottomLeft, BottomCenter, BottomRight, TopLeft, TopCenter, TopRight, Right, Left,
    /// <summary>Below the anchor, left edges aligned.</summary>
    BottomLeftAlignedBelow,
    // Other names callers use for the same placements. None is the zero value, an unset anchor.
    None = BottomLeft, Top = TopCenter, Above = TopCenter, North = TopCenter, Center = TopCenter,
    Bottom = BottomCenter, BelowCenter = BottomCenter, RightCenter = Right }
/// <summary>
/// Default is zero, so an unset cursor is the default one; Custom resolves to Pen.
/// </summary>
public enum CursorType { Default, Pen, IBeam, SizeNS, SizeWE, SizeNWSE, SizeNESW, Pointer, Grab, Grabbing, Crosshair, SizeAll,
    // Other names callers use for the same cursors.
    Arrow = Default, DefaultCursor = Default, Custom = Pen, Text = IBeam, Hand = Pointer,
    ResizeNS = SizeNS, VResize = SizeNS, ResizeVertical = SizeNS, ResizeUpDown = SizeNS, ResizeNorthSouth = SizeNS,
    ResizeEW = SizeWE, ResizeHorizontal = SizeWE, ResizeLeftRight = SizeWE,
    ResizeNWSE = SizeNWSE, ResizeDiagonalNwSe = SizeNWSE, ResizeSE = SizeNWSE, ResizeNESW = SizeNESW, ResizeDiagonalNeSw = SizeNESW,
    DragCopy = Grab, DragMove = Grabbing, Move = SizeAll }
/// <summary>
/// A dictionary keyed by AnimationKey holds at most three entries, because every alias folds into
/// Default or Expansion.
/// </summary>
public enum AnimationKey { Default, Rotation, Expansion,
    // Other names callers use: quick state changes share Default, panel motion shares Expansion.
    Generic = Default, Hover = Default, Image = Default,
    Medium = Expansion, Resize = Expansion, PanelShow = Expansion, PanelSlide = Expansion, SpatialVisibility = Expansion }
public enum AssetKind { Material, Object, Gradient }
/// <summary>
/// The 44 distinct slots run from 0 to 43 in declaration order, and SelectionHighlight is the
/// default. Inserting a slot mid-list renumbers every slot after it, which matters to anything that
/// stores or indexes by the integer; aliases follow their target by name.
/// </summary>
public enum ColorKey
{
    SelectionHighlight, TooltipBackground, ButtonOff, ButtonOn, ButtonOffHover, ButtonOnHover, PanelShadow,
    PanelScrollbarTrack, PanelScrollbarThumb, ToggleOffTrack, ToggleOnTrack, ToggleKnobOn, ToggleKnobOff, IconColor,
    Text, PanelBackground, DialogBackground, InputFieldBackground, HudBackground, OverlayCurtain, SearchBackground, TextOverridden,
    Focus, Accent, AccentHover, AccentMuted, AccentMutedHover, TextSecondary, Border, Border_Strong, Error, Warning, Teal,
    DialogStarPink, ErrorBarSecondaryTick, SurfaceDim, SurfaceSunken, PanelBackgroundAlt, BackgroundDark, BackgroundMedium,
    BackgroundLight, BackgroundAccent, MediumGray, SoftAccent,
    // Other names callers use for the slots above.
    Icon = IconColor, IconPrimary = IconColor, ButtonNormalIcon = IconColor, ChevronIcon = IconColor, HeaderForeground = IconColor,
    TextPrimary = Text, Text_Primary = Text, DefaultText = Text, bText = Text, InputText = Text, TitleText = Text,
    Text_Secondary = TextSecondary, SecondaryText = TextSecondary, bTextSubdued = TextSecondary, IconOff = TextSecondary,
    Background = PanelBackground, BackgroundPanel = PanelBackground, Pane_Background = PanelBackground,
    Container_Background = PanelBackground, SidebarBackground = PanelBackground, Panel = PanelBackground,
    Surface = PanelBackground, SurfacePrimary = PanelBackground, SoftBase = PanelBackground, EnvironmentBackground = PanelBackground,
    /// <summary>
    /// Bg2 and Bg5 resolve to different slots, PanelBackground and PanelBackgroundAlt.
    /// </summary>
    Bg2 = PanelBackground, Bg5 = PanelBackgroundAlt, BackgroundStepLow = PanelBackgroundAlt, SubUIBg = PanelBackgroundAlt, Header = PanelBackgroundAlt,
    DialogBg = DialogBackground, DialogPanelBackground = DialogBackground, FormBackground = DialogBackground, FormBg = DialogBackground,
    PopupBackground = DialogBackground, FlyoutBackground = DialogBackground, BackgroundPrimary = DialogBackground,
    SExWhite = DialogBackground, OverlayBar = DialogBackground,
    HUDWindow = HudBackground, HUDFooter = HudBackground, BackgroundWithAlpha = HudBackground,
    InputFill = InputFieldBackground, ControlBackground = InputFieldBackground,
    Main = ButtonOff, OverlayButton = ButtonOff, SubUIAltBg = ButtonOff, InteractiveEnabled = ButtonOn,
    MainHover = ButtonOffHover, ButtonHover = ButtonOffHover, Hover = ButtonOffHover,
    Accent_Primary = Accent, Primary = Accent, ControlColor = Accent, PressHighlight = Accent, ControlHover = AccentHover,
    Border_Default = Border, SubtleBorder = Border, Separator = Border,
    Shadow = PanelShadow, ShadowColor = PanelShadow, PopupShadow = PanelShadow,
    Scrim = OverlayCurtain, Highlight = SelectionHighlight, Slider = PanelScrollbarThumb, NeutralMid = MediumGray
}
/// <summary>
/// None is zero, so an unset key matches no real key; the Ctrl aliases carry only the letter, not
/// the modifier.
/// </summary>
public enum ControlKey { None, Enter, Escape, Backspace, Delete, ArrowLeft, ArrowRight, ArrowDown, ArrowUp, Home, End, Tab, A, C, V,
    // Other names callers use for the same keys.
    Return = Enter, Left = ArrowLeft, Right = ArrowRight, Up = ArrowUp, Down = ArrowDown, CtrlA = A, CtrlC = C, CtrlV = V }
public enum DaylightOpticalModel { Opaque, ThinGlass, DiffuseTransmitter }
/// <summary>
/// DockDropKind.Edge means EdgeStack here, whereas DockDropSurface.Edge is Hud; the two are
/// separate enum types.
/// </summary>
public enum DockDropKind { None, EdgeStack, MergeAreas, Edge = EdgeStack, DockToEdge = EdgeStack, Merge = MergeAreas }
/// <summary>
/// Every alias folds into one of two values, Hud (0) or Main (1), so a surface given as Edge, World
/// or Left cannot be told apart from Hud.
/// </summary>
public enum DockDropSurface { Hud, Main, World = Hud, Desktop = Hud, Nested = Main, Edge = Hud, Area = Main, Left = Hud }
/// <summary>
/// Helpers.ApplyEasing switches on these values, and Linear is the zero default.
/// </summary>
public enum EasingType { Linear, EaseInQuad, EaseOutQuad, EaseInOutQuad, EaseInCubic, EaseOutCubic,
    EaseInOutCubic, EaseOutBack, SineInOut, Smoothstep,
    // Other names callers use for the curves above.
    EaseOut = EaseOutQuad, QuadraticOut = EaseOutQuad, CubicInOut = EaseInOutCubic, Snappy = EaseOutCubic }
public enum GradientControlMode { Normal, HUD, Default = Normal, Thin = HUD }
public enum HeaderPlacement { Left, Right, Top, Bottom,
    /// <summary>Before the content like Left or Top, centred across the strip at its own size.</summary>
    Center }
/// <summary>
/// Fill equals Stretch, so code that handles Stretch also handles Fill.
/// </summary>
public enum HorizontalAlignment { Left, Center, Right, Stretch, Fill = Stretch }
