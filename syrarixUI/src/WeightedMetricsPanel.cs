/*
 * Lays out the visible children in a single row when the inner width covers all their minimum
 * widths plus spacing, handing out the leftover width by weight. Otherwise it stacks them
 * vertically at full inner width. Measure and Arrange repeat the same width test, and Arrange uses
 * the child heights that Measure left in DesiredSize. Weights and minimum widths are indexed by
 * position among visible children only.
 */
using syrarix.UI.Core;
using System;
using System.Drawing;
using System.Linq;

namespace syrarix.UI;

internal sealed class WeightedMetricsPanel : Panel
{
    /// <summary>
    /// Missing entries default to a weight of 1 and a minimum width of 150. Given weights are
    /// floored at 0.001 and minimum widths at 1.
    /// </summary>
    private readonly float[] _weights;
    private readonly float[] _minWidths;

    public float Spacing { get; set; } = 8;

    public WeightedMetricsPanel(float[] weights, float[] minWidths)
    {
        _weights = weights;
        _minWidths = minWidths;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Top;
    }

    public override void Measure(SizeF availableSize)
    {
        if (!Visible)
        {
            DesiredSize = SizeF.Empty;
            return;
        }

        var shadowPadding = GetShadowPadding();
        var innerW = availableSize.Width - Padding.Left - Padding.Right - shadowPadding.Left - shadowPadding.Right;
        var innerH = availableSize.Height - Padding.Top - Padding.Bottom - shadowPadding.Top - shadowPadding.Bottom;

        var visible = Children.Where(c => c.Visible).ToList();
        int count = visible.Count;

        if (count == 0)
        {
            DesiredSize = new SizeF(
                Padding.Left + Padding.Right + shadowPadding.Left + shadowPadding.Right,
                Padding.Top + Padding.Bottom + shadowPadding.Top + shadowPadding.Bottom);
            return;
        }

        var required = GetRequiredWidth(count);

        // In row mode each child is measured at its allotted width and the full inner height. The
        // panel's content height is the tallest child.
        if (innerW >= required)
        {
            var widths = GetChildWidths(innerW, count);
            var maxHeight = 0f;
            for (int i = 0; i < count; i++)
            {
                visible[i].Measure(new SizeF(widths[i], innerH));
                maxHeight = Math.Max(maxHeight, visible[i].DesiredSize.Height);
            }

            // Both modes report the full available width rather than the sum of the children's
            // widths.
            DesiredSize = new SizeF(
                Padding.Left + innerW + Padding.Right + shadowPadding.Left + shadowPadding.Right,
                Padding.Top + maxHeight + Padding.Bottom + shadowPadding.Top + shadowPadding.Bottom);
            return;
        }

        // In stack mode children get unlimited height, and Spacing is added between them but not
        // after the last one.
        var totalHeight = 0f;
        foreach (var child in visible)
        {
            child.Measure(new SizeF(innerW, float.PositiveInfinity));
            totalHeight += child.DesiredSize.Height;
        }

        if (count > 1)
            totalHeight += Spacing * (count - 1);

        DesiredSize = new SizeF(
            Padding.Left + innerW + Padding.Right + shadowPadding.Left + shadowPadding.Right,
            Padding.Top + totalHeight + Padding.Bottom + shadowPadding.Top + shadowPadding.Bottom);
    }

    public override void Arrange(RectangleF finalRect)
    {
        if (!Visible)
            return;

        Bounds = finalRect;

        var shadowPadding = GetShadowPadding();
        var innerW = Bounds.Width - Padding.Left - Padding.Right - shadowPadding.Left - shadowPadding.Right;
        var innerH = Bounds.Height - Padding.Top - Padding.Bottom - shadowPadding.Top - shadowPadding.Bottom;

        var visible = Children.Where(c => c.Visible).ToList();
        int count = visible.Count;

        if (count == 0)
            return;

        var required = GetRequiredWidth(count);

        if (innerW >= required)
        {
            var widths = GetChildWidths(innerW, count);
            // Every cell is stretched to at least the inner height, so shorter children share the
            // row height.
            var rowHeight = Math.Max(innerH, visible.Max(c => c.DesiredSize.Height));
            var offsetX = Padding.Left + shadowPadding.Left;
            for (int i = 0; i < count; i++)
            {
                visible[i].Arrange(new RectangleF(
                    offsetX,
                    Padding.Top + shadowPadding.Top,
                    widths[i],
                    rowHeight));
                offsetX += widths[i] + Spacing;
            }

            return;
        }

        // Stacked children keep the heights they reported during Measure.
        var offsetY = Padding.Top + shadowPadding.Top;
        foreach (var child in visible)
        {
            child.Arrange(new RectangleF(
                Padding.Left + shadowPadding.Left,
                offsetY,
                innerW,
                child.DesiredSize.Height));

            offsetY += child.DesiredSize.Height + Spacing;
        }
    }

    /// <summary>
    /// For example, three children with minimum widths 100, 100 and 150 and spacing 8 need 350 + 16
    /// = 366.
    /// </summary>
    private float GetRequiredWidth(int count)
    {
        var width = 0f;
        for (int i = 0; i < count; i++)
            width += GetMinWidth(i);

        if (count > 1)
            width += Spacing * (count - 1);

        return width;
    }

    /// <summary>
    /// For example, innerW 400 with two children, minimums 100 and 150, weights 1 and 3, and
    /// spacing 8: available width is 392 and extra is 142. That gives widths of 100 + 35.5 = 135.5
    /// and 150 + 106.5 = 256.5, which fill 392 exactly.
    /// </summary>
    private float[] GetChildWidths(float innerW, int count)
    {
        var widths = new float[count];
        var gapTotal = Spacing * Math.Max(0, count - 1);
        var availableW = Math.Max(0f, innerW - gapTotal);

        var totalMin = 0f;
        var totalWeight = 0f;
        for (int i = 0; i < count; i++)
        {
            totalMin += GetMinWidth(i);
            totalWeight += GetWeight(i);
        }

        var extra = Math.Max(0f, availableW - totalMin);
        for (int i = 0; i < count; i++)
        {
            widths[i] = GetMinWidth(i) + extra * (GetWeight(i) / Math.Max(0.001f, totalWeight));
        }

        return widths;
    }

    private float GetWeight(int index)
    {
        if (index < 0 || index >= _weights.Length)
            return 1f;

        return Math.Max(0.001f, _weights[index]);
    }

    private float GetMinWidth(int index)
    {
        if (index < 0 || index >= _minWidths.Length)
            return 150f;

        return Math.Max(1f, _minWidths[index]);
    }
}
