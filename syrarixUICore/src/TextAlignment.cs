namespace syrarix.UI.Core;

/// <summary>
/// Horizontal text alignment for text within rectangular text columns.
/// </summary>
public enum TextAlignment
{
    /// <summary>
    /// Align text to the left edge of the column.
    /// </summary>
    Left,

    /// <summary>
    /// Center text horizontally within the column.
    /// </summary>
    Center,

    /// <summary>
    /// Align text to the right edge of the column.
    /// </summary>
    Right,

    // Other names callers use for the same alignments.
    Start = Left,
    Middle = Center,
    End = Right
}
