namespace syrarix.UI.Core;

/// <summary>
/// Dock mode for placeholders that float on map surfaces.
/// Top/Bottom span horizontally and are sized by their anchor fraction.
/// Left/Right span vertically and are sized by their anchor fraction.
/// </summary>
public enum PlaceholderDock
{
    /// <summary>Free-floating, positioned by PlaceholderPosition (Start/Center/End per axis). Default — backward compatible.</summary>
    Free,
    /// <summary>Top strip, horizontally filling the map. Height = anchor fraction.</summary>
    Top,
    /// <summary>Bottom strip, horizontally filling the map. Height = anchor fraction.</summary>
    Bottom,
    /// <summary>Left strip, vertically filling the map. Width = anchor fraction.</summary>
    Left,
    /// <summary>Right strip, vertically filling the map. Width = anchor fraction.</summary>
    Right,
    /// <summary>Another name for Free.</summary>
    None = Free
}
