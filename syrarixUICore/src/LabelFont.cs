/*
 * Named font presets for labels. Fourteen base presets each get their own value, and every other
 * member is an alias set equal to one of them, so an alias and its base compare equal.
 */
namespace syrarix.UI.Core;

/// <summary>
/// The type of font
/// </summary>
public enum LabelFont
{
    // font configurations from https://www.fluentui-blazor.net/Typography
    Default,
    /// <summary>
    /// Default is 0, so an unset LabelFont field reads as Default.
    /// </summary>
    Header1,
    Header2,
    ToolTip,
    Tutorial,
    Small,
    SmallBold,
    DefaultBold,
    Large,
    LargeBold,
    DisplayBold,
    EightPoint,
    Smaller,
    Italic,
    // Other names callers use for the presets above.
    Normal = Default, Custom = Default, Body = Default, Regular = Default, Standard = Default, Paragraph = Default, RelativeStandard = Default,
    Bold = DefaultBold, Bodybold = DefaultBold, Highlight = DefaultBold, ControlMediumBold = DefaultBold,
    Header = Header1, Heading = Header1,
    Heading2 = Header2, SubHeader = Header2, Medium = Header2, BoldMedium = Header2, Bodysemibold = Header2, SegmentedButton = Header2,
    Caption = Small, SmallCaption = Small, BodySmall = Small, Note = Small, RelativeSmall = Small,
    Smallbold = SmallBold, Smallsemibold = SmallBold, SmallHeader = SmallBold, SectorTitle = SmallBold, ControlSmallBold = SmallBold,
    Title = LargeBold, HeaderLarge = LargeBold,
    /// <summary>
    /// Because aliases share values, a switch cannot give Bold and DefaultBold separate cases, and
    /// ToString on a shared value may print either name.
    /// </summary>
    RegularPopup = ToolTip,
}
