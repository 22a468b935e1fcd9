/*
 * A clickable panel that hosts one content control, by default a centred Label, and paints an
 * animated background colour chosen from its on, off and hover states. A click toggles IsOn when
 * IsToggle is set and then emits on Clicked. IsOn also drives any flyout or drop-down and stays in
 * sync with an optional BooleanBinding in both directions. Colour changes start a timed blend that
 * AnimationManager advances through UpdateAnimation, and StyleManager events refresh any theme
 * colour that was not set directly. Dispose detaches the button from StyleManager and
 * AnimationManager.
 */
using System;
using System.Drawing;
using SkiaSharp;
using syrarix.Data;
using syrarix.UI.Core.Common;
using System.Reactive.Subjects;
using System.Reactive;
using Unit = System.Reactive.Unit;

namespace syrarix.UI.Core;

public class Button : Panel
{
	bool _isOn;
	SKColor _offColor;
	SKColor _onColor;
	SKColor _offHoverColor;
	SKColor _onHoverColor;

	/// <summary>
	/// Set once a colour property is assigned, so later theme changes in OnColorChanged leave that
	/// colour alone.
	/// </summary>
	bool _offColorOverridden;
	bool _onColorOverridden;
	bool _offHoverColorOverridden;
	bool _onHoverColorOverridden;

	readonly Control _content;
	public bool IsToggle { get; set; }

	private bool _isEnabled = true;
	public bool IsEnabled
	{
		get => _isEnabled;
		set
		{
			bool stateChanged = _isEnabled != value;
			_isEnabled = value;
			// We use a dimmed opacity to indicate "has no effect" effectively for the whole button
			Opacity = value ? 1.0f : 0.4f;

			if (stateChanged)
			{
				// Disabling the button while it is hovered drops the hover look at once instead of
				// animating it away.
				if (!value && _isHover)
				{
					_isHover = false;
					UpdateTargetColor();
					_currentColor = GetTargetColor();
				}
				MarkDirty();
			}
		}
	}

	/// <summary>Another name for IsOn.</summary>
	public bool State { get => IsOn; set => IsOn = value; }

	public bool IsOn
	{
		get => _isOn;
		set
		{
			if (_isOn != value)
			{
				_isOn = value;

				if (FlyoutContentFactory != null)
				{
					if (_isOn)
					{
						HideTooltip();
						ShowFlyout();
					}
					else
					{
						HideFlyout();
					}
				}

				if (DropDownContentFactory != null)
				{
					ToggleDropDown();
					if (_isOn) HideTooltip();
				}

				UpdateTargetColor();
				// Only start animation if we're in the visual tree (Bounds has size)
				if (Bounds.IsEmpty)
				{
					_currentColor = _targetColor;
				}
				else
				{
					StartAnimation();
				}
				MarkDirty();
			}
			// The binding is written back on every assignment, even when IsOn did not change.
			if (_binding != null)
			{
				_binding.Active = _isOn;
			}
		}
	}

	public SKColor OffColor
	{
		get => _offColor;
		// Changing a base colour snaps the current colour to the new target with no animation,
		// while the hover setters below only move the target.
		set { if (_offColor != value) { _offColor = value; _offColorOverridden = true; UpdateTargetColor(); _currentColor = GetTargetColor(); MarkDirty(); } }
	}

	public SKColor OnColor
	{
		get => _onColor;
		set { if (_onColor != value) { _onColor = value; _onColorOverridden = true; UpdateTargetColor(); _currentColor = GetTargetColor(); MarkDirty(); } }
	}

	public SKColor OffHoverColor
	{
		get => _offHoverColor;
		set { if (_offHoverColor != value) { _offHoverColor = value; _offHoverColorOverridden = true; UpdateTargetColor(); MarkDirty(); } }
	}

	public SKColor OnHoverColor
	{
		get => _onHoverColor;
		set { if (_onHoverColor != value) { _onHoverColor = value; _onHoverColorOverridden = true; UpdateTargetColor(); MarkDirty(); } }
	}

	public Subject<Unit> Clicked { get; } = new();

	/// <summary>
	/// Text, Font and TextAlignment work only while the content is a Label. With any other content
	/// the setters do nothing and the getters fall back to defaults.
	/// </summary>
	public string Text
	{
		get => ((_content as Label)?.Text) ?? "";
		set
		{
			if (_content is Label label)
			{
				label.Text = value;
				MarkDirty();
			}
		}
	}

	public LabelFont Font
	{
		get => ((_content as Label)?.Font) ?? LabelFont.Default;
		set
		{
			if (_content is Label label)
			{
				label.Font = value;
			}
		}
	}

	public TextAlignment TextAlignment
	{
		get => ((_content as Label)?.Alignment) ?? TextAlignment.Center;
		set
		{
			if (_content is Label label)
			{
				label.Alignment = value;
				MarkDirty();
			}
		}
	}

	public Control Content => _content;

	/// <summary>Looks a button can take on top of its background colours.</summary>
	public enum Style
	{
		Default,
		/// <summary>An outline in the border colour, in the accent colour while on.</summary>
		Bordered
	}

	public Style VisualStyle { get; set; }

	public Button(string text = "", BooleanBinding? binding = null) : this(CreateLabelContent(text), binding) { }

	public Button(Control content, BooleanBinding? binding = null)
	{
		_content = content;
		AddChild(_content);
		Padding = new Padding(8, 4);
		CornerRadius = 4;
		EnableDropShadow = false;

		_offColor = StyleManager.GetColor(ColorKey.ButtonOff);
		_onColor = StyleManager.GetColor(ColorKey.ButtonOn);
		_offHoverColor = StyleManager.GetColor(ColorKey.ButtonOffHover);
		_onHoverColor = StyleManager.GetColor(ColorKey.ButtonOnHover);
		_currentColor = GetTargetColor();
		_targetColor = _currentColor;

		StyleManager.ColorChanged += OnColorChanged;
		StyleManager.AnimationChanged += OnAnimationChanged;
		AnimationKey = AnimationKey.Default;

		SetBinding(binding);
	}

	private static Label CreateLabelContent(string text) => new(text)
	{
		IsEditable = false,
		Alignment = TextAlignment.Center,
		Padding = new Padding(0)
	};

	/// <summary>
	/// A replaced binding is unhooked first. A non-null binding makes the button a toggle and
	/// copies its Active value into IsOn before subscribing, while passing null leaves IsToggle and
	/// IsOn as they are.
	/// </summary>
	public void SetBinding(BooleanBinding? binding)
	{
		if (_binding != null)
		{
			_binding.PropertyChanged -= OnBindingChanged;
		}
		_binding = binding;
		if (_binding != null)
		{
			IsToggle = true;
			IsOn = _binding.Active;
			_binding.PropertyChanged += OnBindingChanged;
		}
	}

	private BooleanBinding? _binding;

	private SKColor _currentColor;
	private SKColor _startColor;
	private SKColor _targetColor;
	bool _isHover;
	DateTime _animationStartTime;
	protected override void OnMouseEnter(MouseEvent e)
	{
		base.OnMouseEnter(e);
		if (!IsEnabled) return;
		_isHover = true;
		UpdateTargetColor();
		StartAnimation();
		MarkDirty();
	}

	protected override void OnMouseLeave(MouseEvent e)
	{
		base.OnMouseLeave(e);
		_isHover = false;
		UpdateTargetColor();
		StartAnimation();
		MarkDirty();
	}

	protected override bool HandlesMouseClick => true;

	protected override void OnMouseClick(MouseEvent e)
	{
		// Only unhandled left clicks count, and the event is marked handled even when the button
		// is disabled, so it is consumed either way.
		if (e.Button != MouseButton.Left || e.Handled) return;
		e.Handled = true;
		if (!IsEnabled) return;

		// IsOn flips before Clicked fires, so subscribers already see the new state.
		if (IsToggle)
			IsOn = !IsOn;
		
		Clicked.OnNext(default);
	}

	private void StartAnimation()
	{
		_startColor = _currentColor;
		_targetColor = GetTargetColor();

		// Handle transition from fully transparent (e.g. OffColor=Transparent)
		// Interpolating (0,0,0,0) to (R,G,B,255) causes a muddy dark transition.
		// Instead, keep the visible color and interpolate only the alpha.
		if (_startColor.Alpha == 0 && _targetColor.Alpha > 0)
		{
			_startColor = _targetColor.WithAlpha(0);
		}
		else if (_targetColor.Alpha == 0 && _startColor.Alpha > 0)
		{
			_targetColor = _startColor.WithAlpha(0);
		}

		// The blend always starts from the colour currently shown, so a change in the middle of an
		// animation carries on from where it was.
		_animationStartTime = DateTime.Now;
		AnimationManager.Register(this);
		RequestAnimationLoop();
	}

	/// <summary>
	/// Walks up from this control to the first Panel that has a NeedsAnimation handler and invokes
	/// only that one.
	/// </summary>
	void RequestAnimationLoop()
	{
		var control = this as Control;
		while (control != null)
		{
			if (control is Panel panel && panel.NeedsAnimation != null)
			{
				panel.NeedsAnimation?.Invoke();
				return;
			}
			control = control.Parent;
		}
	}

	public override bool UpdateAnimation(float deltaTime)
	{
		bool baseAnimating = base.UpdateAnimation(deltaTime);

		var elapsed = (DateTime.Now - _animationStartTime).TotalSeconds;
		float duration = GetEffectiveDuration();
		// Progress is the wall-clock time since StartAnimation divided by the effective duration,
		// clamped to 0..1. For example, 0.1 s into a 0.2 s animation gives t = 0.5 before easing.
		float t = (float)Math.Clamp(elapsed / duration, 0, 1);

		float easedT = Helpers.ApplyEasing(t, GetEffectiveEasing());
		_currentColor = Helpers.LerpColor(_startColor, _targetColor, easedT);

		bool stillAnimating = t < 1.0f;
		if (!stillAnimating)
			_currentColor = _targetColor;

		IsDirty = false; // Force Paint update, but let MarkDirty handle tree up-propagation
		MarkDirty();
		// Returns true while this colour blend or any base animation is still running.
		return baseAnimating | stillAnimating;
	}

	private void OnAnimationChanged(AnimationKey changedKey)
	{
		// A change to the shared animation settings restarts the blend only when it matches this
		// button's AnimationKey and the button has no duration or easing override of its own.
		if (changedKey == AnimationKey && OverrideDuration == null && OverrideEasing == null)
		{
			StartAnimation();
			MarkDirty();
		}
	}

	private SKColor GetTargetColor()
	{
		// On colours apply only to toggle buttons, so a button that is not a toggle still shows
		// its off colours when IsOn is set.
		bool isOn = IsToggle && IsOn;

		if (_isHover)
		{
			return isOn ? OnHoverColor : OffHoverColor;
		}
		else
		{
			return isOn ? OnColor : OffColor;
		}
	}

	private void UpdateTargetColor()
	{
		_targetColor = GetTargetColor();
	}

	public override void Measure(SizeF availableSize)
	{
		if (!Visible) { DesiredSize = SizeF.Empty; return; }

		// Measure our child content based on available space minus padding
		float availWidth = FixedWidth.HasValue ? Math.Min(FixedWidth.Value, availableSize.Width) : availableSize.Width;
		float availHeight = FixedHeight.HasValue ? Math.Min(FixedHeight.Value, availableSize.Height) : availableSize.Height;

		SizeF innerAvailable = new SizeF(
			availWidth - Padding.Left - Padding.Right,
			availHeight - Padding.Top - Padding.Bottom
		);

		// The content is offered the available size, capped by any fixed size. Example: FixedWidth
		// 80 with 200 available leaves 80 minus the horizontal padding.
		_content.Measure(innerAvailable);
		SizeF contentSize = _content.DesiredSize;

		// Desired size is our content size + our padding
		DesiredSize = new SizeF(
			FixedWidth ?? Math.Min(contentSize.Width + Padding.Left + Padding.Right, availableSize.Width),
			FixedHeight ?? Math.Min(contentSize.Height + Padding.Top + Padding.Bottom, availableSize.Height)
		);
	}

	public override void Arrange(RectangleF finalRect)
	{
		if (!Visible) return;

		Bounds = finalRect;

		// Arrange content inside our padded area
		RectangleF innerRect = new RectangleF(
			Padding.Left,
			Padding.Top,
			Bounds.Width - Padding.Left - Padding.Right,
			Bounds.Height - Padding.Top - Padding.Bottom
		);

		_content.Arrange(innerRect);
	}

	/// <summary>
	/// The animated colour is written into BackgroundColor on every draw, so a BackgroundColor set
	/// from outside is replaced by the state colour.
	/// </summary>
	public override void Draw(SKCanvas canvas)
	{
		// Draw our own background
		BackgroundColor = _currentColor;
		base.Draw(canvas);
		if (VisualStyle == Style.Bordered && Visible)
		{
			using var border = new SKPaint
			{
				Style = SKPaintStyle.Stroke,
				StrokeWidth = 1f,
				IsAntialias = true,
				Color = StyleManager.GetColor(IsOn ? ColorKey.Accent : ColorKey.Border)
			};
			var shadow = GetShadowPadding();
			var rect = new SKRect(shadow.Left, shadow.Top, Bounds.Width - shadow.Right, Bounds.Height - shadow.Bottom);
			// The outline sits inside the shadow padding and is pulled in by half a pixel, so the
			// 1-pixel stroke stays within the bounds instead of being half clipped.
			rect.Inflate(-0.5f, -0.5f);
			canvas.DrawRoundRect(rect, CornerRadius, CornerRadius, border);
		}
	}

	internal protected override Control? HitTest(PointF localPoint)
	{
		if (!Visible) return null;
		// Coordinates are local to the button; the range includes 0 and excludes Width and Height.
		if (localPoint.X >= 0 && localPoint.X < Bounds.Width &&
			localPoint.Y >= 0 && localPoint.Y < Bounds.Height)
		{
			// Don't delegate to _content.HitTest; the button itself receives the clicks.
			return this;
		}
		return null;
	}

	private void OnColorChanged(ColorKey changedKey)
	{
		bool shouldUpdate = false;

		// Only the four button colour keys are handled, and each only while its colour has not
		// been set directly.
		switch (changedKey)
		{
			case ColorKey.ButtonOff:
				if (!_offColorOverridden)
				{
					_offColor = StyleManager.GetColor(changedKey);
					shouldUpdate = true;
				}
				break;
			case ColorKey.ButtonOn:
				if (!_onColorOverridden)
				{
					_onColor = StyleManager.GetColor(changedKey);
					shouldUpdate = true;
				}
				break;
			case ColorKey.ButtonOffHover:
				if (!_offHoverColorOverridden)
				{
					_offHoverColor = StyleManager.GetColor(changedKey);
					shouldUpdate = true;
				}
				break;
			case ColorKey.ButtonOnHover:
				if (!_onHoverColorOverridden)
				{
					_onHoverColor = StyleManager.GetColor(changedKey);
					shouldUpdate = true;
				}
				break;
		}

		if (shouldUpdate)
		{
			UpdateTargetColor();
			StartAnimation();
			MarkDirty();
		}
	}

	private void OnBindingChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(BooleanBinding.Active))
		{
			IsOn = _binding!.Active;
		}
	}

	public override void Dispose()
	{
		// StyleManager and AnimationManager still hold this button through its handlers and
		// registration, and these calls release it.
		if (_binding != null) _binding.PropertyChanged -= OnBindingChanged;
		StyleManager.ColorChanged -= OnColorChanged;
		StyleManager.AnimationChanged -= OnAnimationChanged;
		AnimationManager.Unregister(this);
		Clicked.Dispose();
		base.Dispose();
	}

	public new Func<Control>? FlyoutContentFactory
	{
		get => base.FlyoutContentFactory;
		set
		{
			// Any non-null factory turns the button into a toggle, so clicks flip IsOn, which
			// opens and closes the flyout. Clearing the factory leaves IsToggle set.
			if (value != null) IsToggle = true;
			base.FlyoutContentFactory = value;
		}
	}

	public new Func<Control>? DropDownContentFactory
	{
		get => base.DropDownContentFactory;
		set
		{
			base.DropDownContentFactory = value;
			if (value != null) IsToggle = true;
		}
	}
}
