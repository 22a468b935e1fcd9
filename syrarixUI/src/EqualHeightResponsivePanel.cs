/*
 * Lays out the visible children side by side when each can get at least MinChildWidth. In that
 * case they get equal widths and a shared height. Otherwise it stacks them at full width, each at
 * its desired height.
 */
using System;
using System.Drawing;
using System.Linq;
using syrarix.UI.Core;

namespace syrarix.UI
{
	internal sealed class EqualHeightResponsivePanel : ResponsivePanel
	{
		public override void Arrange(RectangleF finalRect)
		{
			if (!Visible)
			{
				return;
			}

			Bounds = finalRect;

			var shadow = GetShadowPadding();
			var availableWidth =
				Bounds.Width -
				Padding.Left -
				Padding.Right -
				shadow.Left -
				shadow.Right;

			var availableHeight =
				Bounds.Height -
				Padding.Top -
				Padding.Bottom -
				shadow.Top -
				shadow.Bottom;

			var children = Children
				.Where(c => c.Visible)
				.ToList();

			var count = children.Count;

			if (count == 0)
			{
				return;
			}

			var horizontalMinWidth =
				count * MinChildWidth +
				Math.Max(0, count - 1) * Spacing;

			// For example, three children with MinChildWidth 260 and Spacing 12 need 804. With 900
			// available, each gets (900 − 24) / 3 = 292.
			if (availableWidth >= horizontalMinWidth)
			{
				var childWidth =
					(availableWidth - (count - 1) * Spacing) / count;

				// Never less than the available height. A taller child raises it for all of them.
				var sharedHeight =
					Math.Max(availableHeight, children.Max(c => c.DesiredSize.Height));

				var x = Padding.Left + shadow.Left;

				foreach (var child in children)
				{
					child.Arrange(new RectangleF(
						x,
						Padding.Top + shadow.Top,
						childWidth,
						sharedHeight));

					x += childWidth + Spacing;
				}
			}
			else
			{
				var y = Padding.Top + shadow.Top;

				foreach (var child in children)
				{
					child.Arrange(new RectangleF(
						Padding.Left + shadow.Left,
						y,
						availableWidth,
						child.DesiredSize.Height));

					y += child.DesiredSize.Height + Spacing;
				}
			}
		}
	}
}
