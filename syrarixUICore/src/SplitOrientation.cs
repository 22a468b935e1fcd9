namespace syrarix.UI.Core;

/// <summary>
/// The orientation for splitting the panes
/// </summary>
public enum SplitOrientation
{
    /// <summary>
    /// The first pane spans the full width and the second pane spans the full width
    /// </summary>
    Rows,
    /// <summary>
    /// The first pane spans the full height and the second pane spans the full height
    /// </summary>
    Columns,
    Horizontal = Rows,
    Vertical = Columns
}
