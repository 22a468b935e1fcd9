/*
 * Adapts the range slider to month numbers 1 to 12, with wrapping so a range may cross from
 * December back to January. The labels show and accept month names instead of numbers. A range
 * whose start equals its end is drawn as a single marker instead of a bar.
 */
using System;
using System.Globalization;
using syrarix.Data;

namespace syrarix.UI.Core
{
    public sealed class MonthRangeSlider : SliderRange
    {
        /// <summary>
        /// A period of 12 lets the base class treat 12 and 1 as neighbours when wrapping.
        /// </summary>
        protected override double WrappingPeriod => 12d;

        public MonthRangeSlider(
            NumericalBinding start,
            NumericalBinding end)
            : base(
                start,
                end,
                new NumericalBinding { CurrentValue = 1d },
                new NumericalBinding { CurrentValue = 12d })
        {
            // Fixed whole-month steps with no decimals keep values on integer months.
            AllowCustomization = false;
            AllowWrapping = true;
            AutoAdjustIncrement = false;
            Increment = 1d;
            DecimalPlaces = 0;

            foreach (var label in new[] { StartValueLabel, EndValueLabel })
            {
                // Values outside 1 to 12, or non-finite values, show an empty label; other values
                // are rounded to the nearest month.
                label.NumericalFormatter = value =>
                    double.IsFinite(value) && value >= 1d && value <= 12d
                        ? CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(
                            (int)Math.Round(value))
                        : string.Empty;
                // Text that does not parse as a month yields null, which rejects the edit.
                label.NumericalParser = text => MonthSlider.TryParseMonth(text, out int month)
                    ? month
                    : null;
                label.RefreshValue();
            }

            TooltipText = "Select an inclusive month range from Jan to Dec. Ranges such as Dec–Feb cross New Year.";
        }

        protected override void DrawProgress(SkiaSharp.SKCanvas canvas)
        {
            // A collapsed range draws only a marker at the selected month.
            if (StartBinding.CurrentValue == EndBinding.CurrentValue)
            {
                // Month 1 maps to the left edge and month 12 to the right edge. On a 240 px track,
                // month 12 gives x = 240 and a 10 px halo, so the marker spans 230 to 240.
                var x = (float)((StartBinding.CurrentValue - 1d) / 11d) * Bounds.Width;
                var halo = Bounds.Width / 24f;
                using var paint = new SkiaSharp.SKPaint
                {
                    Color = _currentProgressColor,
                    IsAntialias = true,
                };
                canvas.DrawRoundRect(
                    new SkiaSharp.SKRect(
                        Math.Max(0f, x - halo),
                        0f,
                        Math.Min(Bounds.Width, x + halo),
                        Bounds.Height),
                    CornerRadius,
                    CornerRadius,
                    paint);
                return;
            }

            base.DrawProgress(canvas);
        }
    }
}
