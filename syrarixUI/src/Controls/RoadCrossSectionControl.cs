/*
 * Draws a schematic road cross-section viewed along the centreline, with a crown point, left and
 * right slopes, a filled band beneath them, a width scale and text labels. The public properties
 * are read only when Draw runs, so they can be set in any order before a repaint. Measure reports
 * a fixed height of 112 and takes whatever finite width is offered. Sizes come from the left and
 * right widths, and the slope heights come from the crossfall multiplied by an exaggerated
 * vertical scale.
 */
using System;
using System.Drawing;
using syrarix.UI.Core;
using SkiaSharp;

namespace syrarix.UI.Controls;

public sealed class RoadCrossSectionControl : Core.Control
{
	public double Crossfall { get; set; }

	public double LeftWidth { get; set; } = 3.0;

	public double RightWidth { get; set; } = 3.0;

	public double ElevationOffset { get; set; }

	public syrarix.Data.Unit LengthUnit { get; set; }

	public RoadCrossSectionControl()
	{
		FixedHeight = 112;
		HorizontalAlignment = HorizontalAlignment.Stretch;
		TooltipText = "Looking along the centreline. Positive crown slopes down from the centre. Vertical relief is exaggerated.";
	}

	public override void Measure (SizeF availableSize)
	{
		// An unbounded width such as infinity falls back to 280 px. FixedHeight is set in the
		// constructor, so the null-forgiving read relies on that value staying set.
		DesiredSize = Visible
			? new SizeF(float.IsFinite(availableSize.Width) ? availableSize.Width : 280, FixedHeight!.Value)
			: SizeF.Empty;
	}

	public override void Draw (SKCanvas canvas)
	{
		// Each side keeps a 16 px margin, so a width of 32 or less leaves nothing to draw.
		if (!Visible || Bounds.Width <= 32 || Bounds.Height <= 0) return;

		var w = Bounds.Width;
		var h = Bounds.Height;
		using var panel = new SKPaint { Color = StyleManager.GetColor(ColorKey.ControlBackground), IsAntialias = true };
		using var grid = new SKPaint { Color = StyleManager.GetColor(ColorKey.Border).WithAlpha(110), IsAntialias = true, StrokeWidth = 1 };
		using var line = new SKPaint { Color = new SKColor(80, 173, 211), IsAntialias = true, StrokeWidth = 2, Style = SKPaintStyle.Stroke };
		using var fill = new SKPaint { Color = new SKColor(80, 173, 211, 40), IsAntialias = true };
		using var text = new SKPaint { Color = StyleManager.GetColor(ColorKey.Border), IsAntialias = true };
		using var font = new SKFont(SKTypeface.Default, 11);

		canvas.DrawRoundRect(new SKRect(0, 0, w, h), 5, 5, panel);
		// The 1e-9 floor stops a division by zero when both widths are 0. In that case the axis
		// sits at the left margin.
		var total = Math.Max(1e-9, LeftWidth + RightWidth);
		var axisX = 16f + (float)(LeftWidth / total) * (w - 32);
		const float baseY = 47f;
		// The vertical scale is five times the horizontal pixels-per-unit. For example, with w=232
		// and widths 3 and 3, the axis lands at x=116 and the scale is about 166.7.
		var scale = (w - 32) / total * 5.0;
		// A crossfall of 0.02 gives 3*0.02*166.7, which is 10 px, so leftY is 57. Positive values
		// move the edges lower on screen, and the ±22 px clamp keeps steep slopes inside the
		// panel.
		var leftY = baseY + (float)Math.Clamp(LeftWidth * Crossfall * scale, -22, 22);
		var rightY = baseY + (float)Math.Clamp(RightWidth * Crossfall * scale, -22, 22);

		canvas.DrawLine(axisX, 20, axisX, h - 30, grid);
		using var profile = new SKPath();
		profile.MoveTo(16, leftY);
		profile.LineTo(axisX, baseY);
		profile.LineTo(w - 16, rightY);
		using var area = new SKPath(profile);
		area.LineTo(w - 16, h - 34); area.LineTo(16, h - 34); area.Close();
		canvas.DrawPath(area, fill);
		canvas.DrawPath(profile, line);
		canvas.DrawCircle(axisX, baseY, 3, line);
		canvas.DrawLine(16, h - 25, w - 16, h - 25, grid);
		canvas.DrawLine(16, h - 29, 16, h - 21, grid);
		canvas.DrawLine(w - 16, h - 29, w - 16, h - 21, grid);
		canvas.DrawLine(axisX, h - 29, axisX, h - 21, grid);

		// Unit.None shows the word "units" rather than an abbreviation.
		var unit = LengthUnit == syrarix.Data.Unit.None ? "units" : syrarix.Data.Units.GetUnitAbbreviation(LengthUnit).Trim();
		canvas.DrawText($"L {LeftWidth:0.##} {unit}", 16, h - 8, font, text);
		var rightText = $"R {RightWidth:0.##} {unit}";
		canvas.DrawText(rightText, w - 16 - font.MeasureText(rightText), h - 8, font, text);
		// The Z format always shows a sign for non-zero offsets and prints a plain 0 for zero.
		canvas.DrawText($"Crown {Crossfall * 100:0.#}%   ·   Z {ElevationOffset:+0.##;-0.##;0} {unit}", 12, 16, font, grid);
	}
}
