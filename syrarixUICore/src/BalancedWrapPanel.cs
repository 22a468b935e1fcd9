/*
 * Lays out the visible children in one horizontally centred row when their combined natural widths
 * fit the inner width. Otherwise it uses two centred rows, and the first row takes the larger
 * half. Measure decides the layout and stores it in _wrapped and _firstRowCount, and Arrange
 * reuses those fields, so Measure must run before Arrange with the same visible children.
 * ArrangeRow places one row and narrows the gaps below Spacing when the row is tight.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace syrarix.UI.Core;

public class BalancedWrapPanel : Panel
{
	public float Spacing { get; set; } = 0f;

	public float RowSpacing { get; set; } = 6f;

	/// <summary>
	/// Set by Measure and read by Arrange: whether two rows are used, and how many children go in
	/// the first one.
	/// </summary>
	private bool _wrapped = false;
	private int _firstRowCount = 0;

	public BalancedWrapPanel()
	{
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

		Padding shadow = GetShadowPadding();
		float innerW = availableSize.Width - Padding.Left - Padding.Right - shadow.Left - shadow.Right;

		// Measure children
		var visibleChildren = new List<Control>();
		foreach (Control child in Children)
		{
			if (child.Visible)
			{
				// Children get unbounded space unless they have a fixed size, so DesiredSize is
				// their natural size rather than one squeezed to the panel width.
				child.Measure(new SizeF(child.FixedWidth ?? float.PositiveInfinity, child.FixedHeight ?? float.PositiveInfinity));
				visibleChildren.Add(child);
			}
		}

		if (visibleChildren.Count == 0)
		{
			DesiredSize = new SizeF(Padding.Left + Padding.Right + shadow.Left + shadow.Right, Padding.Top + Padding.Bottom + shadow.Top + shadow.Bottom);
			return;
		}

		float totalW = 0f;
		float maxH = 0f;
		foreach (var child in visibleChildren)
		{
			float chW = child.FixedWidth ?? child.DesiredSize.Width;
			float chH = child.FixedHeight ?? child.DesiredSize.Height;
			totalW += chW;
			maxH = Math.Max(maxH, chH);
		}

		// The fit test adds no Spacing, and ArrangeRow later narrows the gaps so the row still
		// fits.
		if (totalW <= innerW)
		{
			_wrapped = false;
			_firstRowCount = visibleChildren.Count;

			float spacingNeeded = totalW + Spacing * (visibleChildren.Count - 1);
			float neededW = Padding.Left + Math.Min(spacingNeeded, innerW) + Padding.Right + shadow.Left + shadow.Right;
			float neededH = Padding.Top + maxH + Padding.Bottom + shadow.Top + shadow.Bottom;

			DesiredSize = new SizeF(neededW, neededH);
		}
		else
		{
			_wrapped = true;
			// Example: 5 visible children give Ceiling(2.5) = 3 in the first row and 2 in the
			// second.
			_firstRowCount = (int)Math.Ceiling(visibleChildren.Count / 2.0);

			float neededW = availableSize.Width;
			// Height is budgeted as two rows of the tallest child overall, while Arrange places
			// the second row below the tallest child of the first row only.
			float neededH = Padding.Top + maxH * 2f + RowSpacing + Padding.Bottom + shadow.Top + shadow.Bottom;

			DesiredSize = new SizeF(neededW, neededH);
		}
	}

	public override void Arrange(RectangleF finalRect)
	{
		if (!Visible) return;

		Bounds = finalRect;

		Padding shadow = GetShadowPadding();
		float innerW = Bounds.Width - Padding.Left - Padding.Right - shadow.Left - shadow.Right;

		var visibleChildren = new List<Control>();
		foreach (Control child in Children)
		{
			if (child.Visible)
				visibleChildren.Add(child);
		}

		if (visibleChildren.Count == 0)
			return;

		if (!_wrapped)
		{
			ArrangeRow(visibleChildren, 0, visibleChildren.Count, innerW, Padding.Top);
		}
		else
		{
			float maxFirstRowH = 0f;
			for (int i = 0; i < _firstRowCount; i++)
			{
				float chH = visibleChildren[i].FixedHeight ?? visibleChildren[i].DesiredSize.Height;
				maxFirstRowH = Math.Max(maxFirstRowH, chH);
			}

			ArrangeRow(visibleChildren, 0, _firstRowCount, innerW, Padding.Top);
			ArrangeRow(visibleChildren, _firstRowCount, visibleChildren.Count - _firstRowCount, innerW, Padding.Top + maxFirstRowH + RowSpacing);
		}
	}

	private void ArrangeRow(List<Control> children, int startIndex, int count, float innerW, float y)
	{
		if (count <= 0) return;

		float totalChildrenWidth = 0f;
		for (int i = startIndex; i < startIndex + count; i++)
		{
			totalChildrenWidth += children[i].FixedWidth ?? children[i].DesiredSize.Width;
		}

		float actualSpacing = Spacing;
		if (count > 1)
		{
			// The gap is the leftover width shared among the gaps, capped at Spacing. Example:
			// innerW 100, three 20-wide children and Spacing 10 give (100-60)/2 = 20, capped to
			// 10, so the group is 80 wide and x starts at Padding.Left + 10. If the children
			// exceed innerW, the gap goes negative and they overlap.
			actualSpacing = Math.Min((innerW - totalChildrenWidth) / (count - 1), Spacing);
		}

		float groupWidth = totalChildrenWidth + actualSpacing * (count - 1);
		float x = Padding.Left + (innerW - groupWidth) / 2.0f;

		for (int i = startIndex; i < startIndex + count; i++)
		{
			var child = children[i];
			float childW = child.FixedWidth ?? child.DesiredSize.Width;
			float childH = child.FixedHeight ?? child.DesiredSize.Height;

			child.Arrange(new RectangleF(x, y, childW, childH));
			x += childW + actualSpacing;
		}
	}
}
