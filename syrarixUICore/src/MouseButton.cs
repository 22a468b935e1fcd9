namespace syrarix.UI.Core;

/// <summary>
/// Represents the mouse buttons that can be used for interaction.
/// Maps to System.Windows.Input.MouseButton for WPF integration.
/// </summary>
public enum MouseButton
{
    /// <summary>
    /// No mouse button.
    /// </summary>
    None,

    /// <summary>
    /// The left mouse button.
    /// </summary>
    Left,

    /// <summary>
    /// The right mouse button.
    /// </summary>
    Right,

    /// <summary>
    /// The middle mouse button.
    /// </summary>
    Middle,

    /// <summary>
    /// The XButton1 mouse button (also known as Mouse Button 4 or Back button).
    /// </summary>
    XButton1,

    /// <summary>
    /// The XButton2 mouse button (also known as Mouse Button 5 or Forward button).
    /// </summary>
    XButton2
}
