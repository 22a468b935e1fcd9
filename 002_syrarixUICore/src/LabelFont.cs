namespace syrarix.UI.Core;

/// <summary>
/// The type of font
/// </summary>
public enum LabelFont
{
    // font configurations from https://www.fluentui-blazor.net/Typography
    Default,
    /// <summary>
    /// Default is the zero value, so an unset LabelFont reads as Default.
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
    Custom,
    Caption,
    Normal = Default,
}
