using System.ComponentModel;
using syrarix.Data;

namespace syrarix.Core.ModifierStack;

/// <summary>
/// A modifier in the stack. Takes a geometry state as input, returns a new
/// geometry state as output, leaving the input pristine. Each modifier
/// defines its own immutable geometry type.
/// Modifiers are chained in the stack's execution order.
/// </summary>
public interface IModifier : INotifyPropertyChanged
{
    /// <summary>
    /// Name can be changed and is not an identity, so two modifiers may share one.
    /// </summary>
    string             Name      { get; set; }

    // -------------------------------------------------------
    // Bindings
    // -------------------------------------------------------
    bool IsEnabled { get; set; }
    /// <summary>
    /// Binding that can drive IsEnabled from outside the modifier.
    /// </summary>
    BooleanBinding EnabledBinding { get; }

    // -------------------------------------------------------
    // Core operation
    // -------------------------------------------------------

    /// <summary>
    /// Applies this modifier's effect to a copy of the input geometry.
    /// The input must not be modified. Returns a new state of the same
    /// concrete geometry type as the input.
    /// </summary>
    IStackDataState Process(IStackDataState input);

    // -------------------------------------------------------
    // Serialization
    // -------------------------------------------------------
    string SerializeState();
    /// <summary>
    /// Must accept the string SerializeState produced; the pair round-trips modifier settings.
    /// </summary>
    void   RestoreState(string state);
}
