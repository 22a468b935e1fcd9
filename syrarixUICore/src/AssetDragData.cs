using syrarix.Data;

namespace syrarix.UI.Core;

/// <summary>
/// What an asset thumbnail hands to the host when a drag starts: the asset's name and category,
/// and for gradient swatches a copy of the gradient.
/// </summary>
public class AssetDragData
{
    public string AssetName { get; set; }
    public string AssetCategory { get; set; }
    public GradientBinding? Gradient { get; set; }
}
