using syrarix.UI.Core;

namespace syrarix.UI;

/// <summary>
/// Implemented by insights screens whose details section is loaded on demand.
/// </summary>
public interface IDeferredInsightsUI
{
	/// <summary>Whether the details section has been loaded.</summary>
	bool IsDetailsLoaded { get; }

	/// <summary>Loads the details section.</summary>
	void EnsureDetailsLoaded();

    /// <summary>
    /// Control comes from syrarix.UI.Core; implementers expose their header here independently of
    /// whether details are loaded.
    /// </summary>
    Control ChromeHeader { get; }
}
