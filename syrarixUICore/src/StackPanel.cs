/*
 * Lays out visible children one after another along a vertical or horizontal main axis with
 * Spacing between them, and can bring a child into view when the panel scrolls vertically. Measure
 * offers each child unbounded main-axis space (or its fixed size) plus the inner cross-axis space,
 * then sums main-axis sizes and takes the largest cross-axis size. Arrange reuses those desired
 * sizes: children stretching on the main axis share the leftover space, otherwise ChildAlignment
 * shifts the whole run or widens the gaps. Arrange also records the content extent in
 * _contentHeight and clamps the scroll offset, which ScrollToControl also clamps to.
 */
using System.Drawing;
using SkiaSharp;

namespace syrarix.UI.Core;

public class StackPanel : Panel
{
    public Orientation Orientation { get; set; }
    public float Spacing { get; set; }
    public LayoutAlignment ChildAlignment { get; set; }

    /// <summary>
    /// New panels fill the width their parent offers and sit at the top vertically.
    /// </summary>
    public StackPanel()
    {
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Top;
    }

    public override void Measure(SizeF availableSize)
    {
        if (!Visible) return;

        Padding shadowPadding = GetShadowPadding();
        // Inner space excludes Padding and shadow padding on each side; it is the cross-axis room
        // children may use.
        float availableInnerWidth = availableSize.Width - Padding.Left - Padding.Right - shadowPadding.Left - shadowPadding.Right;
        float availableInnerHeight = availableSize.Height - Padding.Top - Padding.Bottom - shadowPadding.Top - shadowPadding.Bottom;

        float totalMainAxisSize = 0;
        float maxCrossAxisSizeInStretchedItems = 0;
        int childrenCountForSpacing = 0;

        foreach (Control child in Children)
        {
            if (!child.Visible) continue;

            float? fixedMainAxisSize = Orientation == Orientation.Vertical ? child.FixedHeight : child.FixedWidth;
            // On the main axis a child gets its fixed size or unbounded space, so its desired size
            // reflects its content rather than the panel's length.
            float childMainAxisAvailableSize = fixedMainAxisSize ?? float.PositiveInfinity;

            float? fixedCrossAxisSize = Orientation == Orientation.Vertical ? child.FixedWidth : child.FixedHeight;
            bool isChildCrossAxisStretching = Orientation == Orientation.Vertical ?
                                              child.HorizontalAlignment == HorizontalAlignment.Stretch :
                                              child.VerticalAlignment == VerticalAlignment.Stretch;

            float parentCrossAxisAvailableSize = (Orientation == Orientation.Vertical) ? availableInnerWidth : availableInnerHeight;

            // A fixed cross size caps the offered cross space only for non-stretching children; a
            // stretching child is offered the full inner cross size even when it has a fixed one.
            if (fixedCrossAxisSize.HasValue && !isChildCrossAxisStretching)
            {
                parentCrossAxisAvailableSize = Math.Min(fixedCrossAxisSize.Value, parentCrossAxisAvailableSize);
            }

            SizeF childAvailableSize = (Orientation == Orientation.Vertical)
                ? new SizeF(parentCrossAxisAvailableSize, childMainAxisAvailableSize)
                : new SizeF(childMainAxisAvailableSize, parentCrossAxisAvailableSize);

            child.Measure(childAvailableSize);

            // A fixed main size overrides whatever the child reported.
            float currentChildMainAxisDesiredSize = fixedMainAxisSize ?? (Orientation == Orientation.Vertical ? child.DesiredSize.Height : child.DesiredSize.Width);
            totalMainAxisSize += currentChildMainAxisDesiredSize;
            // Only children with a positive main size count toward gaps, so zero-size children add
            // no spacing. Example: vertical heights 20, 0 and 30 with Spacing 5 give two counted
            // children and a total of 20 + 0 + 30 + 5 = 55.
            if (currentChildMainAxisDesiredSize > 0) childrenCountForSpacing++;

            float currentChildCrossAxisDesiredSize = (Orientation == Orientation.Vertical) ? child.DesiredSize.Width : child.DesiredSize.Height;
            if (!isChildCrossAxisStretching && fixedCrossAxisSize.HasValue)
            {
                currentChildCrossAxisDesiredSize = fixedCrossAxisSize.Value;
            }
            // The maximum runs over every visible child, stretching or not; non-stretching
            // children with a fixed cross size contribute that fixed size.
            maxCrossAxisSizeInStretchedItems = Math.Max(maxCrossAxisSizeInStretchedItems, currentChildCrossAxisDesiredSize);
        }

        if (childrenCountForSpacing > 1)
        {
            totalMainAxisSize += Spacing * (childrenCountForSpacing - 1);
        }

        // The cross-axis size is capped at the inner space offered but the main-axis size is not,
        // so a long stack can ask for more than it was given. Continuing the example with Padding
        // 2 on each side and no shadow: desired height 2 + 55 + 2 = 59.
        if (Orientation == Orientation.Vertical)
        {
            DesiredSize = new SizeF(
                Padding.Left + Math.Min(maxCrossAxisSizeInStretchedItems, availableInnerWidth) + Padding.Right + shadowPadding.Left + shadowPadding.Right,
                Padding.Top + totalMainAxisSize + Padding.Bottom + shadowPadding.Top + shadowPadding.Bottom);
        }
        else
        {
            DesiredSize = new SizeF(
                Padding.Left + totalMainAxisSize + Padding.Right + shadowPadding.Left + shadowPadding.Right,
                Padding.Top + Math.Min(maxCrossAxisSizeInStretchedItems, availableInnerHeight) + Padding.Bottom + shadowPadding.Top + shadowPadding.Bottom);
        }
    }

    public override void Arrange(RectangleF finalRect)
    {
        if (!Visible) return;
        // Arrange relies on DesiredSize from the preceding Measure; it never measures children
        // itself.
        Bounds = finalRect;

        Padding shadowPadding = GetShadowPadding();
        float innerWidth = Bounds.Width - Padding.Left - Padding.Right - shadowPadding.Left - shadowPadding.Right;
        float innerHeight = Bounds.Height - Padding.Top - Padding.Bottom - shadowPadding.Top - shadowPadding.Bottom;

        float innerMainAxisSize, innerCrossAxisSize;

        if (Orientation == Orientation.Horizontal)
        {
            innerMainAxisSize = innerWidth;
            innerCrossAxisSize = innerHeight;
        }
        else
        {
            innerMainAxisSize = innerHeight;
            innerCrossAxisSize = innerWidth;
        }

        int stretchChildrenCount = 0;
        int visibleChildrenCount = 0;
        float totalMainAxisRequested = 0;
        float stretchChildrenCalculatedMainAxis = 0;
        float nonStretchChildrenRequestedMainAxis = 0;

        // First pass: totals requested main sizes (fixed when set, desired otherwise) and splits
        // children into main-axis stretchers and the rest.
        foreach (Control child in Children)
        {
            if (!child.Visible) continue;

            float? childFixedMainAxisSize = Orientation == Orientation.Horizontal ? child.FixedWidth : child.FixedHeight;
            float childDesiredMainAxisSize = Orientation == Orientation.Horizontal ? child.DesiredSize.Width : child.DesiredSize.Height;
            float requestedMainSize = childFixedMainAxisSize ?? childDesiredMainAxisSize;

            totalMainAxisRequested += requestedMainSize;

            bool childWillStretchMain = (Orientation == Orientation.Horizontal && child.HorizontalAlignment == HorizontalAlignment.Stretch) ||
                                    (Orientation == Orientation.Vertical && child.VerticalAlignment == VerticalAlignment.Stretch);

            // Count children that will actually have space allocated
            if (childWillStretchMain || requestedMainSize > 0)
            {
                visibleChildrenCount++;
            }

            if (childWillStretchMain)
            {
                stretchChildrenCount++;
                // Stretchers are all sized from the largest request among them, not from their
                // own.
                stretchChildrenCalculatedMainAxis = Math.Max(stretchChildrenCalculatedMainAxis, requestedMainSize);
            }
            else
            {
                nonStretchChildrenRequestedMainAxis += requestedMainSize;
            }
        }

        float actualSpacing = Spacing;
        float initialMainPosition = Orientation == Orientation.Horizontal ? Padding.Left : Padding.Top;
        float mainSizeForStretch = 0;

        // With any stretcher present, ChildAlignment is ignored. Each stretcher gets the largest
        // stretcher request plus an equal share of what remains after non-stretchers, gaps and
        // those base sizes. Example: inner width 200, Spacing 10, one non-stretcher of 50,
        // stretchers requesting 20 and 30: gaps 20, base 60, remaining 70, so each stretcher is 30
        // + 35 = 65, and 50 + 65 + 65 plus two gaps fills 200. A negative remainder shrinks
        // stretchers below the largest request.
        if (stretchChildrenCount > 0)
        {
            float totalStretchBaseSize = stretchChildrenCalculatedMainAxis * stretchChildrenCount;
            float totalFixedMainSize = nonStretchChildrenRequestedMainAxis + (Spacing * (visibleChildrenCount > 0 ? visibleChildrenCount - 1 : 0));
            float remainingSpaceForStretch = innerMainAxisSize - totalFixedMainSize - totalStretchBaseSize;
            float distributedSpaceForStretchers = stretchChildrenCount > 0 ? remainingSpaceForStretch / stretchChildrenCount : 0;
            mainSizeForStretch = stretchChildrenCalculatedMainAxis + distributedSpaceForStretchers;
        }
        else if (visibleChildrenCount > 0)
        {
            // Without stretchers the run is the sum of requests plus nominal gaps; any
            // ChildAlignment not handled below leaves the run at the start with Spacing gaps.
            float totalVisibleSize = totalMainAxisRequested + (Spacing * (visibleChildrenCount - 1));
            switch (ChildAlignment)
            {
                case LayoutAlignment.Center:
                    initialMainPosition += (innerMainAxisSize - totalVisibleSize) / 2;
                    break;
                case LayoutAlignment.End:
                    initialMainPosition += (innerMainAxisSize - totalVisibleSize);
                    break;
                case LayoutAlignment.SpaceBetween:
                    // SpaceBetween keeps the run at the start and spreads the leftover into the
                    // gaps; a single child keeps Spacing.
                    if (visibleChildrenCount > 1)
                        actualSpacing = (innerMainAxisSize - totalMainAxisRequested) / (visibleChildrenCount - 1);
                    break;
                case LayoutAlignment.SpaceAround:
                    // SpaceAround splits the leftover into n + 1 equal shares for n children, one
                    // before the first child and one in each gap, which leaves one share after the
                    // last.
                    float spaceAround = (innerMainAxisSize - totalMainAxisRequested) / (visibleChildrenCount + 1);
                    actualSpacing = spaceAround;
                    initialMainPosition += spaceAround;
                    break;
                // CenterMaxSpacing uses Spacing unless the children would overflow, then shrinks
                // the gaps to the leftover divided among them, and centres the run. Example: inner
                // 100, requests totalling 70, three children: Spacing 20 gives gaps of 15 and
                // offset 0; Spacing 10 keeps gaps of 10, a run of 90, starting 5 in.
                case LayoutAlignment.CenterMaxSpacing:
                    // Calculate maximum possible spacing
                    actualSpacing = Math.Min(
                        visibleChildrenCount > 1 ? (innerMainAxisSize - totalMainAxisRequested) / (visibleChildrenCount - 1) : 0,
                        Spacing);

                    // Recalculate total size with new spacing and center
                    float centeredTotalSize = totalMainAxisRequested + (actualSpacing * (visibleChildrenCount - 1));
                    initialMainPosition += (innerMainAxisSize - centeredTotalSize) / 2;
                    break;
            }
        }

        // Second pass places children in order, starting at the padding edge plus any alignment
        // offset.
        float currentMainPosition = initialMainPosition;
        float lastContentEdge = 0;
        float currentMainSize = 0;

        foreach (Control child in Children)
        {
            if (!child.Visible) continue;

            float? childFixedMainAxisSize = Orientation == Orientation.Horizontal ? child.FixedWidth : child.FixedHeight;
            float childDesiredMainAxisSize = Orientation == Orientation.Horizontal ? child.DesiredSize.Width : child.DesiredSize.Height;
            float calculatedChildMainAxisSize = childFixedMainAxisSize ?? childDesiredMainAxisSize;

            bool childWillStretchMain = (Orientation == Orientation.Horizontal && child.HorizontalAlignment == HorizontalAlignment.Stretch) ||
                                      (Orientation == Orientation.Vertical && child.VerticalAlignment == VerticalAlignment.Stretch);

            // Only stretchers take the shared size; every other child gets its fixed or desired
            // size.
            float finalMainSize = (stretchChildrenCount > 0 && childWillStretchMain) ? mainSizeForStretch : calculatedChildMainAxisSize;

            float childCrossSize = 0;
            float childCrossPosition = 0;

            System.Nullable<float> childFixedCrossAxisSize = Orientation == Orientation.Horizontal ? child.FixedHeight : child.FixedWidth;
            float childDesiredCrossAxisSize = Orientation == Orientation.Horizontal ? child.DesiredSize.Height : child.DesiredSize.Width;
            // A child stretching on the cross axis fills the inner cross size; otherwise its fixed
            // or desired cross size is used and then placed by its own alignment.
            childCrossSize = (Orientation == Orientation.Horizontal ? child.VerticalAlignment == VerticalAlignment.Stretch :
                                                                     child.HorizontalAlignment == HorizontalAlignment.Stretch) ?
                            innerCrossAxisSize : (childFixedCrossAxisSize ?? childDesiredCrossAxisSize);

            if (Orientation == Orientation.Horizontal)
            {
                // Center and Bottom offset within the inner height; Top, Stretch and any other
                // value sit at the top.
                childCrossPosition = child.VerticalAlignment switch
                {
                    VerticalAlignment.Center => (innerHeight - childCrossSize) / 2,
                    VerticalAlignment.Bottom => innerHeight - childCrossSize,
                    _ => 0
                };

                // The cross position adds Padding here, while the main position already includes
                // it from the start value.
                var childBounds = new RectangleF(currentMainPosition, Padding.Top + childCrossPosition, finalMainSize, childCrossSize);
                child.Arrange(childBounds);
            }
            else
            {
                childCrossPosition = child.HorizontalAlignment switch
                {
                    HorizontalAlignment.Center => (innerWidth - childCrossSize) / 2,
                    HorizontalAlignment.Right => innerWidth - childCrossSize,
                    _ => 0
                };

                var childBounds = new RectangleF(Padding.Left + childCrossPosition, currentMainPosition, childCrossSize, finalMainSize);
                child.Arrange(childBounds);
            }

            currentMainPosition += finalMainSize;
            // A gap follows only children with a positive main size, matching the first pass; the
            // last gap added stays in currentMainSize so it can be taken off the extent below.
            currentMainSize = finalMainSize > 0 ? actualSpacing : 0;
            currentMainPosition += currentMainSize;
            // lastContentEdge reads the child's Bounds after its Arrange call.
            lastContentEdge = Math.Max(lastContentEdge, child.Bounds.Bottom);
        }

        // Vertical: extent from the run's start to the last child's end, minus the trailing gap.
        // Horizontal: the tallest child's bottom measured from Padding.Top.
        if (Orientation == Orientation.Vertical)
            _contentHeight = currentMainPosition - initialMainPosition - currentMainSize;
        else
            _contentHeight = lastContentEdge - Padding.Top;

        // This runs after _contentHeight is recorded for the current layout.
        if (IsScrollable)
        {
            // Adjust VerticalScrollOffset if it's now out of bounds
            VerticalScrollOffset = Math.Clamp(
                VerticalScrollOffset,
                0,
                GetMaxVerticalScroll());
        }
    }

    /// <summary>
    /// Scrolls the least distance that shows a direct child fully, only for scrollable vertical
    /// panels; other calls return unchanged. A child above the viewport is aligned to its top, one
    /// below to its bottom. Example: viewport 100, offset 0, child from 150 to 180: offset becomes
    /// 80.
    /// </summary>
    public void ScrollToControl(Control child)
    {
        if (!IsScrollable || !Children.Contains(child) || Orientation != Orientation.Vertical) return;

        // Calculate the top and bottom position of the child relative to the start of the content
        float childTop = 0;
        float childBottom = 0;

        // A zero-height child counts as not yet arranged. Its place is estimated by stacking
        // visible children from Padding.Top at fixed or desired heights with plain Spacing,
        // without regard to alignment or stretching.
        if (child.Bounds.Height == 0)
        {
            var position = Padding.Top;
            foreach (var c in Children)
            {
                if (c.Visible)
                {
                    float itemheight = c.FixedHeight ?? c.DesiredSize.Height;
                    if (c == child)
                    {
                        childTop = position;
                        childBottom = position + itemheight;
                        break;
                    }
                    position += itemheight + Spacing;
                }
            }
        }
        else
        {
            childTop = child.Bounds.Top;
            childBottom = child.Bounds.Bottom;
        }

        // Determine the visible area's height
        var viewportHeight = Bounds.Height - Padding.Top - Padding.Bottom;

        // Adjust VerticalScrollOffset to bring the child into view
        if (childTop < VerticalScrollOffset)
        {
            // Child is above the visible area, scroll up
            VerticalScrollOffset = childTop;
        }
        else if (childBottom > VerticalScrollOffset + viewportHeight)
        {
            // Child is below the visible area, scroll down
            VerticalScrollOffset = childBottom - viewportHeight;
        }

        // Clamp the scroll offset to valid bounds
        VerticalScrollOffset = Math.Clamp(VerticalScrollOffset, 0, GetMaxVerticalScroll());

        // Mark the control as dirty to trigger a UI update
        MarkDirty();
    }
}
