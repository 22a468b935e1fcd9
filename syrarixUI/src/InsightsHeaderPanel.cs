/*
 * Measures and arranges one header row whose width is shared out from the right. The trailing
 * child keeps its full width at the right edge, the middle child shrinks to fit beside the leading
 * child, and the leading child takes what remains. Measure takes the tallest of all visible
 * children as the row height, while only the first three visible children are ever arranged.
 */
using System;
using System.Drawing;
using System.Linq;
using syrarix.UI.Core;

namespace syrarix.UI;

/// <summary>
/// Lays out up to three visible children on one row: a leading element, an optional
/// middle element that follows it, and an optional trailing element pinned to the right.
/// All children are centred vertically.
/// </summary>
internal sealed class InsightsHeaderPanel : Panel
{
    /// <summary>
    /// Gap between adjacent children; it is also subtracted from the room left for the middle and
    /// leading children.
    /// </summary>
    public float Spacing { get; set; } = 10f;

    public override void Measure(SizeF availableSize)
    {
        if (!Visible)
        {
            DesiredSize = SizeF.Empty;
            return;
        }

        var shadowPadding = this.GetShadowPadding();
        var contentWidth = availableSize.Width - Padding.Left - Padding.Right - shadowPadding.Left - shadowPadding.Right;
        var contentHeight = 0f;
        var childrenWidth = 0f;
        var visibleCount = 0;

        for (var i = 0; i < Children.Count; i++)
        {
            var child = Children[i];
            if (!child.Visible)
                continue;

            // Each child gets the content width (never negative) and an unbounded height unless it
            // has a FixedHeight.
            child.Measure(new SizeF(Math.Max(0f, contentWidth), child.FixedHeight ?? float.PositiveInfinity));
            contentHeight = Math.Max(contentHeight, child.FixedHeight ?? child.DesiredSize.Height);
            // Only the first three visible children add width, with Spacing before each one after
            // the first. Widths 100, 40 and 60 with Spacing 10 give 100 + 10 + 40 + 10 + 60 = 220.
            if (visibleCount < 3)
                childrenWidth += (visibleCount > 0 ? Spacing : 0f) + (child.FixedWidth ?? child.DesiredSize.Width);
            visibleCount++;
        }

        // With an unbounded width, the panel reports the width of its laid-out children plus padding
        // (at least zero) instead of infinity.
        DesiredSize = new SizeF(
            float.IsInfinity(availableSize.Width)
                ? Math.Max(0f, childrenWidth + Padding.Left + Padding.Right + shadowPadding.Left + shadowPadding.Right)
                : availableSize.Width,
            Padding.Top + contentHeight + Padding.Bottom + shadowPadding.Top + shadowPadding.Bottom);
    }

    public override void Arrange(RectangleF finalRect)
    {
        if (!Visible)
            return;

        Bounds = finalRect;

        var shadowPadding = this.GetShadowPadding();
        var left = Padding.Left + shadowPadding.Left;
        var top = Padding.Top + shadowPadding.Top;
        var width = Math.Max(0f, Bounds.Width - Padding.Left - Padding.Right - shadowPadding.Left - shadowPadding.Right);
        var height = Math.Max(0f, Bounds.Height - Padding.Top - Padding.Bottom - shadowPadding.Top - shadowPadding.Bottom);

        // Roles go by position among the visible children, so hiding the first child makes the
        // second one leading.
        var visibleChildren = Children.Where(child => child.Visible).ToList();
        if (visibleChildren.Count == 0)
            return;

        var leading = visibleChildren[0];
        var middle = visibleChildren.Count > 1 ? visibleChildren[1] : null;
        var trailing = visibleChildren.Count > 2 ? visibleChildren[2] : null;

        var trailingWidth = trailing != null ? trailing.FixedWidth ?? trailing.DesiredSize.Width : 0f;
        var trailingHeight = trailing != null ? trailing.FixedHeight ?? trailing.DesiredSize.Height : 0f;
        var trailingLeft = left + width - trailingWidth;
        if (trailing != null)
        {
            // Vertical centring is clamped at zero, so a child taller than the content area is
            // top-aligned and extends past the bottom.
            trailing.Arrange(new RectangleF(trailingLeft, top + Math.Max(0f, (height - trailingHeight) * 0.5f),
                trailingWidth, trailingHeight));
        }

        var right = trailing == null ? left + width : trailingLeft - Spacing;
        var middleWidth = 0f;
        var middleHeight = 0f;
        if (middle != null)
        {
            // The middle child gives way first. With content width 500, a trailing child of 60 and
            // Spacing 10, right is 430. A leading child of 300 then leaves 430 - 300 - 10 = 120
            // for a middle child that wanted 200.
            var availableMiddleWidth = Math.Max(0f, right - left - leading.DesiredSize.Width - Spacing);
            middleWidth = Math.Min(middle.FixedWidth ?? middle.DesiredSize.Width, availableMiddleWidth);
            middleHeight = middle.FixedHeight ?? middle.DesiredSize.Height;
            right -= middleWidth + Spacing;
        }

        // The leading child uses its desired width, ignoring FixedWidth, clipped to what is left.
        // In the example above right - left is 300, so it keeps all 300 and the middle child
        // starts at 310.
        var leadingWidth = Math.Max(0f, Math.Min(leading.DesiredSize.Width, right - left));
        var leadingHeight = leading.FixedHeight ?? leading.DesiredSize.Height;
        leading.Arrange(new RectangleF(left, top + Math.Max(0f, (height - leadingHeight) * 0.5f),
            leadingWidth, leadingHeight));

        if (middle != null)
        {
            var middleLeft = left + leadingWidth + Spacing;
            middle.Arrange(new RectangleF(middleLeft, top + Math.Max(0f, (height - middleHeight) * 0.5f),
                middleWidth, middleHeight));
        }
    }
}
