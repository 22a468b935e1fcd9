/*
 * Builds an expander whose header is a row holding a chevron button followed by the caller's
 * content, with only the chevron toggling. IsExpanded keeps its own flag and starts the base
 * class's fraction animation. Each animation tick then turns the chevron by CurrentFraction × 90
 * degrees, so 0.5 gives 45. DraggableExpanderHeader serves as the header button and passes hit
 * tests down to its children, so presses land on the chevron button or the content rather than the
 * header itself.
 */
using System.Drawing;
using System.Reactive;
using SkiaSharp;

namespace syrarix.UI.Core
{
	public class DraggableExpander : Expander
	{
		private bool _isExpanded;
		private readonly Button _chevronButton;
		private readonly Icon _chevronIcon;

		protected override bool AutoToggleOnHeaderClick => false;

		/// <summary>
		/// The caller's content sits after a chevron button, which alone toggles the expander.
		/// </summary>
		public DraggableExpander(Control headerContent)
			: base(BuildHeaderPanel(headerContent, out var chevronBtn, out var chevronIcon))
		{
			// The header is built in a static helper because the base constructor needs it
			// finished; the out values are kept here.
			_chevronButton = chevronBtn;
			_chevronIcon = chevronIcon;
			TrackDispose(_chevronButton.Clicked.Subscribe(OnChevronClicked));
		}

		/// <summary>
		/// Setting the current value does nothing; a change retargets the fraction and starts the
		/// animation.
		/// </summary>
		public override bool IsExpanded
		{
			get => _isExpanded;
			set
			{
				if (_isExpanded == value)
				{
					return;
				}
				_isExpanded = value;
				UpdateTargetFraction();
				StartAnimationIfNeeded();
			}
		}

		/// <summary>
		/// The header is a non-toggling button with every state colour transparent and no padding,
		/// so only the row inside it shows.
		/// </summary>
		protected override Button CreateHeaderButton(Control headerContent) => new DraggableExpanderHeader(headerContent)
		{
			IsToggle = false,
			HorizontalAlignment = HorizontalAlignment.Stretch,
			VerticalAlignment = VerticalAlignment.Top,
			OffColor = SKColors.Transparent, OffHoverColor = SKColors.Transparent,
			OnColor = SKColors.Transparent, OnHoverColor = SKColors.Transparent,
			Padding = new Padding(0f),
		};

		public override bool UpdateAnimation(float deltaTime)
		{
			bool changed = base.UpdateAnimation(deltaTime);
			// CurrentFraction drives rotation directly — no state check needed.
			_chevronIcon.Rotation = CurrentFraction * 90f;
			return changed;
		}

		private static StackPanel BuildHeaderPanel(Control callerContent,
			out Button chevronBtn, out Icon chevronIcon)
		{
			// chevron.right points right at 0°; rotates to point down at 90°.
			chevronIcon = Icon.FromEmbeddedResource(
				"syrarix.UI.Core.Icons.chevron.right.svg");

			chevronIcon.TintColor = StyleManager.GetColor(ColorKey.IconColor);
			chevronIcon.VerticalAlignment = VerticalAlignment.Center;
			chevronIcon.HorizontalAlignment = HorizontalAlignment.Center;

			chevronBtn = new Button(chevronIcon)
			{
				FixedWidth = 22,
				FixedHeight = 22,
				VerticalAlignment = VerticalAlignment.Center,
				OffColor = SKColors.Transparent,
				OffHoverColor = SKColors.Transparent,
				OnColor = SKColors.Transparent,
				OnHoverColor = SKColors.Transparent,
				Padding = new Padding(5f, 5f),
			};

			var panel = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Center,
				Spacing = 0f,	// no gap between chevron button and header content
			};
			panel.AddChild(chevronBtn);
			panel.AddChild(callerContent);
			return panel;
		}

		private void OnChevronClicked(Unit _)
		{
			IsExpanded = !IsExpanded;
		}
	}

	// Header button that forwards hit tests to its children.
	internal class DraggableExpanderHeader : Button
	{
		public DraggableExpanderHeader(Control content) : base(content) { }

		/// <summary>
		/// Children are tested from last to first; the first one that contains the point and
		/// reports a hit wins, given the point in its own coordinates. A point inside the header
		/// but on no child, or on a child that reports nothing, hits the header itself.
		/// </summary>
		protected internal override Control? HitTest(PointF localPoint)
		{
			if (!Visible)
			{
				return null;
			}
			// Bounds are half-open: a point at exactly the width or height misses.
			if (localPoint.X < 0f || localPoint.X >= Bounds.Width ||
				localPoint.Y < 0f || localPoint.Y >= Bounds.Height)
			{
				return null;
			}
			for (int i = Children.Count - 1; i >= 0; i--)
			{
				Control child = Children[i];
				if (localPoint.X >= child.Bounds.Left && localPoint.X < child.Bounds.Right &&
					localPoint.Y >= child.Bounds.Top && localPoint.Y < child.Bounds.Bottom)
				{
					var childLocalPoint = new PointF(
						localPoint.X - child.Bounds.Left,
						localPoint.Y - child.Bounds.Top);
					Control? hit = child.HitTest(childLocalPoint);
					if (hit != null)
					{
						return hit;
					}
				}
			}
			return this;
		}
	}
}
