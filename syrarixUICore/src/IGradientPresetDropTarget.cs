using syrarix.Data;

namespace syrarix.UI.Core;

/// <summary>Surface that can receive a library gradient dropped from the HUD (e.g., control bar).</summary>
public interface IGradientPresetDropTarget
{
    /// <summary>
    /// Checked before a drop is offered, so a surface can refuse presets without
    /// ApplyGradientPreset being called.
    /// </summary>
    bool CanAcceptGradientPreset { get; }
    
    /// <summary>
    /// Returns whether the preset was applied.
    /// </summary>
    bool ApplyGradientPreset(GradientBinding preset);
}
