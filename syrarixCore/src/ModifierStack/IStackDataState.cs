namespace syrarix.Core.ModifierStack;

/// <summary>
/// Tagged immutable snapshot of scene geometry at a specific stage of the stack.
/// Each concrete type carries a unique DataSignature so downstream consumers
/// (modifiers, renderers) can identify compatible data without external registries.
/// </summary>
public interface IStackDataState
{
    /// <summary>
    /// Constant for each concrete type, not each instance; consumers compare it to check
    /// compatibility.
    /// </summary>
    Guid DataSignature { get; }
    /// <summary>
    /// Process depends on this copy, so it must not share mutable data with the source.
    /// </summary>
    IStackDataState Clone();
}
