/*
 * Holds a UI color palette and derives lighter, darker or complementary shades by adjusting HSL
 * values.
 */
using SkiaSharp;
using System;

namespace syrarix.UI.Core
{
	public class Theme
	{
		public bool IsDarkMode { get; set; } = false;
		public SKColor Primary { get; set; } = SKColors.DodgerBlue;
		public SKColor Secondary { get; set; } = SKColors.LightGray;
		public SKColor Accent { get; set; } = SKColors.RoyalBlue;
		public SKColor Icon { get; set; } = new SKColor(80, 80, 80);
		public SKColor Text { get; set; } = new SKColor(40, 40, 40);

		public SKColor Lighten(SKColor color, float amount = 0.2f)
		{
			color.ToHsl(out var h, out var s, out var l);
			// Scales lightness, which runs 0..100, by a fraction of itself: 50 with 0.2 becomes
			// 60, and Darken gives 40.
			l = Math.Clamp(l + (l * amount), 0f, 100f);
			return SKColor.FromHsl(h, s, l, color.Alpha);
		}

		public SKColor Darken(SKColor color, float amount = 0.2f)
		{
			color.ToHsl(out var h, out var s, out var l);
			l = Math.Clamp(l - (l * amount), 0f, 100f);
			return SKColor.FromHsl(h, s, l, color.Alpha);
		}

		public SKColor Complementary(SKColor color)
		{
			color.ToHsl(out var h, out var s, out var l);
			// Rotates hue halfway round the wheel: 300 becomes 120. Alpha is forced to opaque,
			// unlike Lighten and Darken.
			h = (h + 180f) % 360f;
			return SKColor.FromHsl(h, s, l, 255);
		}
	}
}
