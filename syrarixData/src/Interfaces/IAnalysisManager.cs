namespace syrarix.Data.Interfaces;

/// <summary>
/// Abstracts an analysis manager to decouple domain classes from the UI.
/// </summary>
public interface IAnalysisManager : IAnalysisPresetManager, IAnalysisModuleLifecycle
{
    /// <summary>
    /// Gets the binding of the feature state.
    /// </summary>
    BooleanBinding Feature { get; }

    /// <summary>
    /// Gets whether this is enabled.
    /// </summary>
    bool Enabled { get; }

    /// <summary>
    /// Gets or sets the spacing.
    /// </summary>
    float Spacing { get; set; }

    /// <summary>
    /// Gets the underlying analysis engine.
    /// </summary>
    AnalysisEngine AnalysisEngine { get; }
}
