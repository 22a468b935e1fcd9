using System.Net.Mime;
using SkiaSharp;
// ReSharper disable All
#pragma warning disable 1591

namespace syrarix.UI.Core;

/// <summary>
/// Enum members take their integer values from declaration order, so inserting or reordering
/// members changes any stored or cast numeric value.
/// </summary>
public enum Anchor { BottomLeft, BottomCenter, BottomRight, TopLeft, TopCenter, TopRight, Right, Left }
public enum CursorType { Default, Pen, IBeam, SizeNS, SizeWE, SizeNWSE, SizeNESW, Pointer, Grab, Grabbing,
    Arrow = Default, ResizeNS = SizeNS, VResize = SizeNS, Crosshair }
public enum AnimationKey { Default, Rotation, Expansion }
public enum AssetKind { Material, Object, Gradient }
/// <summary>
/// Each member names a theme colour slot. Append new slots at the end to keep existing numeric
/// values stable.
/// </summary>
public enum ColorKey
{
    SelectionHighlight, TooltipBackground, ButtonOff, ButtonOn, ButtonOffHover, ButtonOnHover, PanelShadow,
    PanelScrollbarTrack, PanelScrollbarThumb, ToggleOffTrack, ToggleOnTrack, ToggleKnobOn, ToggleKnobOff, IconColor,
    Text, PanelBackground, DialogBackground, InputFieldBackground, HudBackground, OverlayCurtain, SearchBackground, TextOverridden,
    Focus
}
/// <summary>
/// None is 0, so a default ControlKey means no key. Letters A, C and V sit beside the editing keys
/// for shortcut handling.
/// </summary>
public enum ControlKey { None, Enter, Escape, Backspace, Delete, ArrowLeft, ArrowRight, ArrowDown, ArrowUp, Home, End, Tab, A, C, V, Return = Enter }
public enum DaylightOpticalModel { Opaque, ThinGlass, DiffuseTransmitter }
public enum DockDropKind { None, EdgeStack, MergeAreas }
public enum DockDropSurface { Hud, Main }
/// <summary>
/// Each member corresponds to one case in Helpers.ApplyEasing. A member without a case there falls
/// back to linear.
/// </summary>
public enum EasingType { Linear, EaseInQuad, EaseOutQuad, EaseInOutQuad, EaseInCubic, EaseOutCubic }
public enum GradientControlMode { Normal, HUD, Default = Normal }
public enum HeaderPlacement { Left, Right, Top, Bottom }
public enum HorizontalAlignment { Left, Center, Right, Stretch }
