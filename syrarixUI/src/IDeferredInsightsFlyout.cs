/*
 * Lets callers check whether a flyout's details exist, and make them load.
 */
using syrarix.UI.Core;

namespace syrarix.UI;

public interface IDeferredInsightsFlyout
{
    bool IsDetailsLoaded { get; }
    void EnsureDetailsLoaded();
}
