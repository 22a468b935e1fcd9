using System;
using Drawing = System.Drawing;
using SkiaSharp;
using syrarix.UI.Core.Common;

namespace syrarix.UI.Core;

/// <summary>
/// A UI Toast notification component with support for icons, word wrap, and slide-in/out animations from the right.
/// </summary>
public class ToastNotification : StackPanel
{
	private float _slideOffset;
	private bool _isSlidingIn;
	private bool _isSlidingOut;
	private float _slideProgress;
	private Action _onSlideComplete;

	public ToastNotification(string message, Icon icon = null)
	{
		this.Orientation = Orientation.Horizontal;
		this.VerticalAlignment = VerticalAlignment.Center;
		this.ChildAlignment = LayoutAlignment.Center;
		this.BackgroundColor = StyleManager.GetColor(ColorKey.TooltipBackground);
		this.CornerRadius = 6f;
		this.Padding = new Padding(15f, 12f);
		this.Spacing = 12f;

		// Add drop shadow
		this.EnableDropShadow = true;
		this.ShadowDy = 4f;
		this.ShadowSigmaY = 4f;
		this.ShadowColor = SKColors.Black.WithAlpha(100);

		// Add icon if provided
		if (icon != null)
		{
			icon.FixedWidth = 24f;
			icon.FixedHeight = 24f;
			icon.TintColor = new SKColor(200, 200, 200); // Light-gray to contrast with the dark popup
			this.AddChild(icon);
		}

		// Create a vertical panel to support multiline messages
		StackPanel contentPanel = new StackPanel
		{
			Orientation = Orientation.Vertical,
			VerticalAlignment = VerticalAlignment.Center,
			HorizontalAlignment = syrarix.UI.Core.HorizontalAlignment.Stretch,
			Spacing = 2f
		};

		// Both CRLF and LF break lines; empty lines are kept as empty labels.
		var lines = message.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
		for (int i = 0; i < lines.Length; i++)
		{
			var label = new Label(lines[i])
			{
				Font = i == 0 ? LabelFont.DefaultBold : LabelFont.Default, // First line in bold
				VerticalAlignment = VerticalAlignment.Center,
				HorizontalAlignment = syrarix.UI.Core.HorizontalAlignment.Stretch,
				IsEditable = false
			};
			contentPanel.AddChild(label);
		}

		this.AddChild(contentPanel);

		// Subscribe to color changes for dynamic theming
		StyleManager.ColorChanged += OnColorChanged;
	}

	/// <summary>
	/// Updates the toast background colors on the fly when the global theme changes.
	/// </summary>
	private void OnColorChanged(ColorKey changedKey)
	{
		if (changedKey == ColorKey.TooltipBackground)
		{
			this.BackgroundColor = StyleManager.GetColor(ColorKey.TooltipBackground);
		}
	}

	public override void Dispose()
	{
		StyleManager.ColorChanged -= OnColorChanged;
		base.Dispose();
	}

	/// <summary>
	/// Starts the slide-in animation sliding the panel in from the right.
	/// </summary>
	public void StartSlideIn()
	{
		// Slide-in starts fully shifted right by the toast's width and eases back to zero.
		_slideOffset = GetSlideDistance();
		_slideProgress = 0f;
		_isSlidingIn = true;
		_isSlidingOut = false;
		this.AnimationManager.Register(this);
		NeedsAnimation?.Invoke();
	}

	/// <summary>
	/// Starts the slide-out animation sliding the panel out to the right.
	/// </summary>
	/// <param name="onComplete">Callback to execute when the slide-out animation completes.</param>
	public void StartSlideOut(Action onComplete)
	{
		_onSlideComplete = onComplete;
		_slideProgress = 0f;
		_isSlidingIn = false;
		_isSlidingOut = true;
		this.AnimationManager.Register(this);
		NeedsAnimation?.Invoke();
	}

	/// <summary>
	/// Updates the slide animation effort using delta time.
	/// </summary>
	/// <param name="deltaTime">Time in seconds since the last update.</param>
	/// <returns>True if animation is still active.</returns>
	public override bool UpdateAnimation(float deltaTime)
	{
		bool active = base.UpdateAnimation(deltaTime);

		bool isSliding = _isSlidingIn || _isSlidingOut;
		if (isSliding)
		{
			// Slide duration in seconds
			float animationDuration = 0.3f; 
			// Progress grows by deltaTime / 0.3, so at 60 frames a second the slide takes about 18
			// frames.
			_slideProgress += deltaTime / animationDuration;
			float easedProgress = Helpers.ApplyEasing(Math.Clamp(_slideProgress, 0f, 1f), EasingType.EaseOutCubic);

			float maxSlideDistance = GetSlideDistance();

			if (_isSlidingIn)
			{
				// Ease-out cubic makes most of the motion happen early, then settle into place.
				_slideOffset = maxSlideDistance * (1f - easedProgress);
				if (_slideProgress >= 1f)
				{
					_slideOffset = 0f;
					_isSlidingIn = false;
				}
			}
			else if (_isSlidingOut)
			{
				// After slide-out the offset stays at the full width, so the toast remains off to
				// the right until the callback removes it.
				_slideOffset = maxSlideDistance * easedProgress;
				if (_slideProgress >= 1f)
				{
					_isSlidingOut = false;
					// The callback runs once, on the frame where progress reaches 1, after the
					// sliding flag is cleared.
					_onSlideComplete?.Invoke();
				}
			}
			MarkDirty();
		}

		// The toast stays registered for animation while sliding or while the base class still
		// animates.
		return active || isSliding;
	}

	/// <summary>
	/// Draws the toast notification with an optional horizontal translation for the slide-in/out animation.
	/// </summary>
	/// <param name="canvas">The SKCanvas to draw on.</param>
	public override void Draw(SKCanvas canvas)
	{
		// Offsets below 0.1 are drawn without a transform to skip the save and restore.
		if (_slideOffset > 0.1f)
		{
			canvas.Save();
			canvas.Translate(_slideOffset, 0f);
		}

		base.Draw(canvas);

		if (_slideOffset > 0.1f)
		{
			canvas.Restore();
		}
	}

	private float GetSlideDistance()
	{
		// Before layout Bounds may be empty, so the measured size and then FixedWidth are used,
		// falling back to 0, which makes the slide invisible.
		if (Bounds.Width > 0f)
		{
			return Bounds.Width;
		}
		if (DesiredSize.Width > 0f)
		{
			return DesiredSize.Width;
		}
		return this.FixedWidth ?? 0f;
	}
}
