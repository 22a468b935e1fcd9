/*
 * Builds a stop's display text: its explicit label, or its position mapped into the binding's
 * min–max range.
 */
using System.Globalization;
using syrarix.Data;

namespace syrarix.UI.Core;

internal static class GradientLabelFormatter
{
	internal static string Format(GradientBinding binding, GradientStop stop)
	{
		if (stop.Label != null) return stop.Label;
		var value = binding.MinValue.CurrentValue + (binding.MaxValue.CurrentValue -
			binding.MinValue.CurrentValue) * stop.Position;
		var decimals = (int)binding.Decimal.CurrentValue;
		// With zero decimals, values of magnitude 100 or more round to tens: 237 becomes 240.
		if (decimals == 0 && Math.Abs(value) >= 100)
			value = Math.Round(value / 10) * 10;
		return value.ToString($"F{decimals}", CultureInfo.CurrentCulture);
	}
}
