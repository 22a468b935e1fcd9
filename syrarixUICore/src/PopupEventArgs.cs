using System;
using System.Drawing;

namespace syrarix.UI.Core;

/// <summary>
/// Specifies how a control is presented when opening popup.
/// </summary>
public enum PopupType
{
    /// <summary>Gets or sets the None member.</summary>
    None,
    /// <summary>Gets or sets the Flyout member.</summary>
    Flyout,
    /// <summary>Gets or sets the DropDown member.</summary>
    DropDown,
    /// <summary>Gets or sets the ContextMenu member.</summary>
    ContextMenu,
    /// <summary>Gets or sets the Tooltip member.</summary>
    Tooltip,
    /// <summary>Gets or sets the NotificationToast member.</summary>
    NotificationToast
}

/// <summary>
/// Provides PopupRequestEventArgs behavior for the Core UI.
/// </summary>
public class PopupRequestEventArgs : EventArgs
{
    /// <summary>
    /// Gets or sets the unique popup identifier.
    /// </summary>
    public Guid Id { get; set; }
    
    /// <summary>
    /// Gets or sets whether keyboard focus should move into the popup content.
    /// Defaults to <c>false</c>.
    /// </summary>
    public bool RequestKeyboardFocus { get; set; } = false;
    
    /// <summary>
    /// Gets or sets whether popup navigation should wrap around at either end.
    /// </summary>
    public bool WrapNavigation { get; set; } = false;
    
    /// <summary>
    /// Gets or sets the content of the popup.
    /// </summary>
    public Control Content { get; set; } = null!;

    /// <summary>
    /// Gets or sets the position of the popup relative to the requested owner.
    /// </summary>
    public PointF Position { get; set; }

    /// <summary>
    /// Gets the position adjusted by the host for containment and collisions.
    /// Owners should write this after their final presenter measurement.
    /// </summary>
    public PointF AppliedPosition { get; internal set; }

    /// <summary>
    /// Gets or sets whether the host placement preserved the anchor requested by the owner.
    /// </summary>
    public bool PreserveRequestedAnchor { get; internal set; }

    /// <summary>
    /// Gets or sets the width of the popup if needed.
    /// </summary>
    public float? DesiredWidth { get; set; }
    
    /// <summary>
    /// Gets or sets the height of the popup if needed.
    /// </summary>
    public float? DesiredHeight { get; set; }
    
    /// <summary>
    /// Gets or sets whether the event has been handled (did something with it).
    /// </summary>
    public bool Handled { get; set; }
    
    /// <summary>
    /// Gets or sets the callback to invoke when the popup is closed.
    /// </summary>
    public Action? OnClosed { get; set; }
}

/// <summary>
/// Provides PopupHideRequestEventArgs behavior for the Core UI.
/// </summary>
public class PopupHideRequestEventArgs : EventArgs
{
    /// <summary>
    /// Gets or sets the unique popup identifier.
    /// </summary>
    public Guid Id { get; set; }
    
    /// <summary>
    /// Gets or sets whether the event has been handled (did something with it).
    /// </summary>
    public bool Handled { get; set; }
}
