/*
 * A slider for whole months 1–12 that shows its value as an invariant-culture month name and
 * accepts typed month numbers or names. The constructor fixes steps at one month and gives the
 * value label the month formatter and parser. Arrange stores the width left for the label before
 * refreshing it, so FormatMonth can fall back to the abbreviated name when the full one does not
 * fit. Snap, NormalizeStepValue and ApplyFormatting keep values rounded and within 1–12, and
 * ValidateSettings rejects settings that leave that range.
 */
using System;
using System.Drawing;
using System.Globalization;
using syrarix.Data;

namespace syrarix.UI.Core;

public class MonthSlider : Slider
{
    /// <summary>
    /// Starts at infinity so that FormatMonth picks the full name until the first Arrange sets a
    /// real width.
    /// </summary>
    private float _labelWidth = float.PositiveInfinity;

    public MonthSlider(NumericalBinding binding) : base(binding)
    {
        AllowCustomization = false;
        AutoAdjustIncrement = false;
        Increment = 1;
        WheelIncrement = 1;
        DecimalPlaces = 0;
        ValueLabel.NumericalFormatter = FormatMonth;
        ValueLabel.NumericalParser = ParseMonth;
        // Redraws the current value through the month formatter just installed.
        ValueLabel.RefreshValue();
    }

    private string FormatMonth(double value)
    {
        if (!double.IsFinite(value) || value < 1 || value > 12)
        {
            return string.Empty;
        }

        // A value such as 2.6 rounds to month 3.
        var month = (int)Math.Round(value);
        var format = CultureInfo.InvariantCulture.DateTimeFormat;
        var name = format.GetMonthName(month);
        // Uses the full name only if it fits the width stored by Arrange, otherwise the
        // abbreviation.
        return ValueLabel.MeasureTextWidth(name) <= _labelWidth ? name : format.GetAbbreviatedMonthName(month);
    }

    private double? ParseMonth(string text)
    {
        // Returns null for unparsable text and for months outside the binding's minimum and
        // maximum.
        return !TryParseMonth(text, out var month) || month < Binding.MinValue || month > Binding.MaxValue
            ? null
            : month;
    }

    public static bool TryParseMonth(string text, out int month)
    {
        // Dropping a trailing period lets "Jan." match an abbreviation whose own period is trimmed
        // below.
        text = text.Trim().TrimEnd('.');
        // Only whole numbers 1–12 pass, so "3.5" fails here and falls through to name matching.
        if ((double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var number) ||
             double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) &&
            number is >= 1 and <= 12 &&
            number == Math.Truncate(number))
        {
            month = (int)number;
            return true;
        }

        // The current culture is tried first, so its names win over the invariant ones.
        foreach (var culture in new[] { CultureInfo.CurrentCulture, CultureInfo.InvariantCulture })
        {
            var format = culture.DateTimeFormat;
            for (var candidate = 1; candidate <= 12; candidate++)
            {
                if (culture.CompareInfo.Compare(text, format.GetMonthName(candidate), CompareOptions.IgnoreCase) == 0 ||
                    culture.CompareInfo.Compare(text, format.GetAbbreviatedMonthName(candidate).TrimEnd('.'), CompareOptions.IgnoreCase) == 0)
                {
                    month = candidate;
                    return true;
                }
            }
        }

        // "Sept" differs from the invariant abbreviation "Sep", so it is matched separately.
        if (string.Equals(text, "Sept", StringComparison.OrdinalIgnoreCase))
        {
            month = 9;
            return true;
        }

        month = 0;
        return false;
    }

    public override void Measure(SizeF availableSize)
    {
        base.Measure(availableSize);
        if (!Visible)
        {
            return;
        }

        var value = Binding.CurrentValue;
        if (!double.IsFinite(value) || value < 1 || value > 12)
        {
            return;
        }

        // Sizes from the full name, so the control asks for room for the unabbreviated form of the
        // current month.
        var text = CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName((int)Math.Round(value));
        DesiredSize = new SizeF(
            Math.Min(availableSize.Width, ValueLabel.MeasureTextWidth(text) + 40),
            DesiredSize.Height);
    }

    public override void Arrange(RectangleF finalRect)
    {
        // The 40 matches the allowance added in Measure, and the width is stored before
        // RefreshValue so the formatter sees it.
        _labelWidth = Math.Max(0, finalRect.Width - 40);
        if (!ValueLabel.IsEditing)
        {
            ValueLabel.RefreshValue();
        }
        _stack.Measure(new SizeF(
            Math.Max(0, finalRect.Width - Padding.Left - Padding.Right),
            Math.Max(0, finalRect.Height - Padding.Top - Padding.Bottom)));
        base.Arrange(finalRect);
    }

    /// <summary>
    /// Rounds half away from zero, then clamps: 12.5 becomes 13 and then 12, and 0.4 becomes 0 and
    /// then 1.
    /// </summary>
    protected override double NormalizeStepValue(double value) =>
        Math.Clamp(Math.Round(value, MidpointRounding.AwayFromZero), 1, 12);

    protected override double Snap(double value) => NormalizeStepValue(base.Snap(value));

    protected override void ApplyFormatting(UnitBinding unit, int decimalPlaces)
    {
        // Keeps the increment whole and at least 1, and forces zero decimal places whatever is
        // passed in.
        Increment = Math.Max(1, Math.Round(Increment));
        base.ApplyFormatting(unit, 0);
    }

    public override bool ValidateSettings(SliderSettings settings, out string? error)
    {
        if (!base.ValidateSettings(settings, out error))
        {
            return false;
        }

        // Passes only with no display unit, whole bounds inside 1–12, and whole increments when
        // given.
        if ((settings.DisplayUnit is null or Unit.None) &&
            settings.Minimum >= 1 &&
            settings.Maximum <= 12 &&
            settings.Minimum == Math.Truncate(settings.Minimum) &&
            settings.Maximum == Math.Truncate(settings.Maximum) &&
            (settings.Increment is null || settings.Increment == Math.Truncate(settings.Increment.Value)) &&
            (settings.WheelIncrement is null || settings.WheelIncrement == Math.Truncate(settings.WheelIncrement.Value)))
        {
            return true;
        }

        error = "Months must stay within 1–12, with whole-month increments.";
        return false;
    }
}
