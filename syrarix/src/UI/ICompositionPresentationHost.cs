namespace syrarix.UI;

/// <summary>
/// Dialog-like hosts that know how to recover inside the active analysis shell. Keeping this as
/// an interface avoids syrarix.UI.Report depending on a concrete live dialog type.
/// </summary>
internal interface ICompositionPresentationHost
{
    /// <summary>
    /// Lets callers check whether this object hosts composition presentation before they rely on
    /// the recovery callback.
    /// </summary>
    bool IsCompositionPresentationHost { get; }
    /// <summary>
    /// Called when presentation fails, so the host can recover inside the active analysis shell
    /// instead of the report UI handling it.
    /// </summary>
    void OnCompositionPresentationFailed();
}
