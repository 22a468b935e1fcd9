using syrarix.Data;
using System.Runtime.CompilerServices;
namespace syrarix.UI.Core;
///<summary>Parameter restrictions on ranges that can be configured via the settings UI for sliders bound to NumericalBinding.</summary>
public static class SliderSettingsLimits
    {

    /// <summary>
    /// Keyed weakly so a binding's limits never keep it alive; the entry goes away together with
    /// the binding.
    /// </summary>
    private static readonly ConditionalWeakTable<NumericalBinding, Limits> Parameters = new();

    private sealed record Limits(double Minimum, double Maximum, bool AllowUnitConversion);

    public static NumericalBinding WithSliderSettingsLimits(this NumericalBinding binding, double minimum = double.NegativeInfinity, double maximum = double.PositiveInfinity,
        bool allowUnitConversion = true)
        {

        // NaN limits and empty or inverted ranges are rejected; equal bounds count as inverted.
        if ((double.IsNaN(minimum) || double.IsNaN(maximum)) || minimum >= maximum)
            throw new ArgumentOutOfRangeException(nameof(minimum));
        // Calling this again replaces earlier limits, because Add throws on a key that is already
        // present.
        Parameters.Remove(binding);
        Parameters.Add(binding, new Limits(minimum, maximum, allowUnitConversion));
        return binding;
        }

    ///<summary>Checks whether the settings satisfy the limits, excluding the units as they may be incompatible but convertible.</summary>
    internal static bool AllowsRange(NumericalBinding binding, SliderSettings settings)
        {

        // A binding with no registered limits allows any range.
        return !Parameters.TryGetValue(binding, out Limits? limits)
            || (settings.Minimum >= limits.Minimum && settings.Maximum <= limits.Maximum);
        }

    ///<summary>Checks whether the settings are allowed to be converted to another compatible unit.</summary>
    internal static bool AllowsUnitConversion(NumericalBinding binding)
        {

        return !Parameters.TryGetValue(binding, out Limits? limits) || limits.AllowUnitConversion;
        }

    internal static (double Minimum, double Maximum) GetRange(NumericalBinding binding)
        {

        // MinValue and MaxValue on the binding mean unbounded and become infinities, so they
        // combine with the registered limits by Max and Min.
        double minimum = binding.MinAllowedValue == double.MinValue ? double.NegativeInfinity : binding.MinAllowedValue;
        double maximum = binding.MaxAllowedValue == double.MaxValue ? double.PositiveInfinity : binding.MaxAllowedValue;
        if (binding.NonNegative)
            minimum = Math.Max(0, minimum);
        // The registered limits can only narrow the binding's own range. For example, a binding
        // range of 0..100 with limits of 10..infinity gives 10..100.
        if (Parameters.TryGetValue(binding, out Limits? limits))
            {
            minimum = Math.Max(minimum, limits.Minimum);
            maximum = Math.Min(maximum, limits.Maximum);
            }
        return (minimum, maximum);
        }
    }
