/*
 * Draws a color swatch that fills its bounds with one color, optionally with rounded corners, and
 * keeps that color in step with a ColorBinding in both directions. Clicking the swatch toggles a
 * dropdown of named preset colors: a single list, or tabs over a SwapPanel when there are several
 * categories. Picking a preset writes it into the binding. Clicking the small icon at the right
 * edge passes the binding to OnRequestEdit instead. Hovering fades that icon in or out, and color
 * changes that come from the binding crossfade from the old color; both animations are advanced in
 * UpdateAnimation after registering with AnimationManager, and Draw renders them.
 */
using SkiaSharp;
using System.Drawing;
using System.Reactive.Linq;
using syrarix.Data;
using syrarix.UI.Core.Common;
using static syrarix.UI.Core.Common.Helpers;

namespace syrarix.UI.Core;

public class SolidColor : Control
{
	/// <summary>
	/// Side length of the square edit icon and of its click region, used by GetIconRect.
	/// </summary>
	private const float HitTargetSize = 16f;

	private Icon? _editIcon;
	/// <summary>
	/// Icon fade state: the opacity Draw uses, plus the start and target of the current fade, both
	/// set by StartAnimation.
	/// </summary>
	private float _currentIconOpacity;
	private float _startIconOpacity;
	private float _targetIconOpacity;
	private bool _isHovering;
	private DateTime _animationStartTime;

	private SKColor _previousColor;
	/// <summary>
	/// 1 means no color transition is running; below 1, Draw blends from _previousColor toward
	/// _color by this eased weight.
	/// </summary>
	private float _colorTransitionFraction = 1f;
	private DateTime _colorTransitionStartTime;
	/// <summary>
	/// Holds the pending delayed hide started by OnLostFocus; it is replaced on each focus loss and
	/// cancelled by tab clicks so that switching tabs does not close the dropdown.
	/// </summary>
	private CancellationTokenSource? _focusLossCts;

	/// <summary>
	/// Preset list layout constants, used by BuildColorList for its height and by Measure for the
	/// default height.
	/// </summary>
	private const float PresetRowHeight = 24f;
	private const float PresetRowSpacing = 4f;
	private const float PresetListPadding = 4f;
	private const float MaxPresetListHeight = 260f;

	public Action<ColorBinding>? OnRequestEdit { get; set; }

	/// <summary>
	/// When set, supplies the categories and per-category colors each time the dropdown is built,
	/// in place of ColorPresets.
	/// </summary>
	public Func<(IEnumerable<PresetCategory> categories, Func<PresetCategory, List<(string Name, Color Color)>> colorsForCategory)>? PresetProvider
	{ get; set; }

	public bool AnimateColorChanges { get; set; } = true;

	/// <summary>
	/// Tab index remembered across dropdown openings; it is clamped to the current category count
	/// when the dropdown is rebuilt.
	/// </summary>
	private int _lastSelectedCategory;

	public SolidColor()
	{
		HorizontalAlignment = HorizontalAlignment.Stretch;
		VerticalAlignment = VerticalAlignment.Stretch;
		DropDownContentFactory = CreateColorDropdown;
		DropDownAnchor = Anchor.BottomCenter;
		AnimationKey = AnimationKey.Default;
	}

	public SolidColor(
		ColorBinding binding) : this() => Binding = binding;

	/// <summary>
	/// The fade starts from the current opacity, so reversing hover halfway through continues from
	/// the partial value instead of jumping.
	/// </summary>
	private void StartAnimation()
	{
		_startIconOpacity = _currentIconOpacity;
		_targetIconOpacity = _isHovering ? 1 : 0;
		_animationStartTime = DateTime.Now;
		AnimationManager.Register(this);
		NeedsAnimation?.Invoke();
	}

	public override bool UpdateAnimation(float deltaTime)
	{
		var baseNeedsMore = base.UpdateAnimation(deltaTime);

		// Timing uses wall-clock time, not deltaTime: the fade lasts 0.2 s, so 0.1 s elapsed gives
		// a linear fraction of 0.5 before easing.
		var elapsed = (DateTime.Now - _animationStartTime).TotalSeconds;
		var linearFraction = Math.Clamp(elapsed / 0.2, 0.0, 1.0);
		var easedFraction = ApplyEasing((float)linearFraction, EasingType.EaseOutQuad);

		_currentIconOpacity = _startIconOpacity + (_targetIconOpacity - _startIconOpacity) * easedFraction;

		var iconNeedsMore = linearFraction < 1.0;
		if (!iconNeedsMore)
		{
			_currentIconOpacity = _targetIconOpacity;
		}

		var needsMore = Math.Abs(_currentIconOpacity - _targetIconOpacity) > 0.001f;

		var colorNeedsMore = false;
		// The color transition takes its duration and easing from the base class settings; the
		// eased value is stored, so Draw's linear blend already follows the easing curve.
		if (_colorTransitionFraction < 1f)
		{
			var colorElapsed = (DateTime.Now - _colorTransitionStartTime).TotalSeconds;
			var duration = GetEffectiveDuration();
			var colorLinear = Math.Clamp(colorElapsed / duration, 0.0, 1.0);
			_colorTransitionFraction = ApplyEasing((float)colorLinear, GetEffectiveEasing());
			colorNeedsMore = colorLinear < 1.0;
			MarkDirty();
		}

		if (needsMore)
		{
			NeedsLayout?.Invoke();
			MarkDirty();
		}

		// Keeps the control registered while the base animation, the icon fade or the color
		// transition still has frames left.
		return baseNeedsMore || iconNeedsMore || needsMore || colorNeedsMore;
	}

	protected override bool HandlesKeyDown => true;
	protected override bool HandlesMouseDown => true;
	protected override bool HandlesMouseMove => true;
	protected override bool HandlesMouseUp => true;
	protected override bool HandlesMouseClick => true;

	protected override void OnLostFocus()
	{
		base.OnLostFocus();

		// Any earlier pending hide is cancelled, so only the most recent focus loss can close the
		// dropdown, 100 ms later, on the captured synchronization context.
		_focusLossCts?.Cancel();
		_focusLossCts = new CancellationTokenSource();

		var token = _focusLossCts.Token;
		Task.Delay(100, token).ContinueWith(t =>
		{
			if (t.IsCanceled)
			{
				return;
			}

			HideDropDown();
		}, TaskScheduler.FromCurrentSynchronizationContext());
	}

	protected override void HideDropDown()
	{
		base.HideDropDown();
		_isDropDownVisible = false;
	}

	/// <summary>
	/// Icon square in local coordinates, right-aligned with a 6 px margin and centred vertically;
	/// for a 100x24 swatch this gives left 78, top 4, right 94, bottom 20.
	/// </summary>
	private SKRect GetIconRect()
	{
		var size = HitTargetSize;
		var margin = 6f;
		var top = (Bounds.Height - size) / 2f;

		return new SKRect(
			Bounds.Width - size - margin,
			top,
			Bounds.Width - margin,
			top + size);
	}

	protected override void OnMouseEnter(MouseEvent e)
	{
		_isHovering = true;
		StartAnimation();
		MarkDirty();
		base.OnMouseEnter(e);
	}

	protected override void OnMouseLeave(MouseEvent e)
	{
		_isHovering = false;
		StartAnimation();
		MarkDirty();
		base.OnMouseLeave(e);
	}

	/// <summary>
	/// Focus is taken before anything else. Without a binding nothing more happens. A hit on the
	/// icon closes any open dropdown and raises OnRequestEdit; a hit anywhere else toggles the
	/// dropdown.
	/// </summary>
	protected override void OnMouseDown(MouseEvent e)
	{
		SetFocus();
		base.OnMouseDown(e);

		if (Binding is null)
		{
			return;
		}

		var iconRect = GetIconRect();
		if (iconRect.Contains(new SKPoint(e.Location.X, e.Location.Y)))
		{
			if (_isDropDownVisible)
			{
				HideDropDown();
			}

			OnRequestEdit?.Invoke(Binding);
			e.Handled = true;
			return;
		}

		ToggleDropDown();
		e.Handled = true;
	}

	private void OnBindingChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		// Only changes to the Color property are acted on; other property notifications are
		// ignored.
		if (e.PropertyName == nameof(ColorBinding.Color))
		{
			UpdateColorFromBinding();
			MarkDirty();
		}
	}

	/// <summary>
	/// Sets the color at once, dropping any running crossfade. The binding is written only if it
	/// differs, and the PropertyChanged that follows finds _color already equal, so it does not
	/// start a new transition.
	/// </summary>
	public void SnapToColor(SKColor color)
	{
		CancelColorTransition();
		_color = color;

		if (Binding is not null)
		{
			// SKColor channels are repacked into ARGB order for System.Drawing.Color.
			var drawingColor = System.Drawing.Color.FromArgb(color.Alpha, color.Red, color.Green, color.Blue);
			if (Binding.Color != drawingColor)
			{
				Binding.Color = drawingColor;
			}
		}

		MarkDirty();
	}

	internal bool IsColorTransitioning => _colorTransitionFraction < 1f;

	private void CancelColorTransition()
	{
		// A default (transparent black) previous color is what Draw reads as no transition.
		_previousColor = default;
		_colorTransitionFraction = 1f;
	}

	/// <summary>
	/// A crossfade starts only when AnimateColorChanges is on, the new color differs, and a current
	/// color exists. When _color is still default, for example on the first binding, the color is
	/// snapped instead; a real transparent-black color is treated the same way.
	/// </summary>
	private void UpdateColorFromBinding()
	{
		if (Binding is not null)
		{
			var c = Binding.Color;
			var newColor = new SKColor(c.R, c.G, c.B, c.A);
			if (AnimateColorChanges && _color != newColor)
			{
				if (_color != default)
				{
					_previousColor = _color;
					_colorTransitionFraction = 0f;
					_colorTransitionStartTime = DateTime.Now;
					AnimationManager.Register(this);
					NeedsAnimation?.Invoke();
				}
				else
				{
					CancelColorTransition();
				}
			}
			else
			{
				CancelColorTransition();
			}
			_color = newColor;
		}
	}

	/// <summary>
	/// Assigning the same instance does nothing. Otherwise the handler moves from the old binding
	/// to the new one and pulls its color. Assigning null keeps the last drawn color.
	/// </summary>
	public ColorBinding? Binding
	{
		get => _binding;
		set
		{
			if (!ReferenceEquals(_binding, value))
			{
				if (_binding is not null)
				{
					_binding.PropertyChanged -= OnBindingChanged;
				}

				_binding = value;

				if (_binding is not null)
				{
					_binding.PropertyChanged += OnBindingChanged;
					UpdateColorFromBinding();
				}
			}
		}
	}

	/// <summary>
	/// A local set cancels any crossfade and writes back to the binding. The resulting
	/// PropertyChanged reaches UpdateColorFromBinding with an equal color, so it only re-confirms
	/// the snap.
	/// </summary>
	public SKColor Color
	{
		get => _color;
		set
		{
			if (_color != value)
			{
				CancelColorTransition();
				_color = value;

				if (_binding is not null)
				{
					var drawingColor = System.Drawing.Color.FromArgb(_color.Alpha, _color.Red, _color.Green, _color.Blue);
					if (_binding.Color != drawingColor)
					{
						_binding.Color = drawingColor;
					}
				}

				MarkDirty();
			}
		}
	}

	public float CornerRadius
	{
		get => _cornerRadius;
		set
		{
			if (_cornerRadius != value)
			{
				_cornerRadius = value;
				MarkDirty();
			}
		}
	}

	private ColorBinding? _binding;
	private SKColor _color;
	private float _cornerRadius;
	private SKPaint? _paint;

	// --- Measure -------------------------------------------------------

	public override void Measure(SizeF availableSize)
	{
		// With no FixedWidth the desired width is 0, so the width comes from the Stretch
		// alignment. Height defaults to one preset row (24). Fixed sizes are capped to the
		// available size.
		var normalWidth = this.FixedWidth is null
			? 0
			: Math.Min(this.FixedWidth.Value, availableSize.Width);

		var normalHeight = this.FixedHeight is null
			? PresetRowHeight
			: Math.Min(this.FixedHeight.Value, availableSize.Height);

		DesiredSize = new SizeF(normalWidth, normalHeight);
	}

	// --- Dropdown content ----------------------------------------------

	private Control CreateColorDropdown()
	{
		IEnumerable<PresetCategory> categories;
		Func<PresetCategory, List<(string Name, Color Color)>> colorsForCategory;

		if (PresetProvider is not null)
		{
			(categories, colorsForCategory) = PresetProvider();
		}
		else
		{
			categories = ColorPresets.AllCategories();
			colorsForCategory = ColorPresets.GetByCategory;
		}

		// The categories are materialized once, so the count and indexing below do not
		// re-enumerate the provider's sequence.
		var categoryList = categories.ToList();

		// Root panel sized to match the swatch
		var root = new StackPanel
		{
			Spacing = 0,
			Padding = new Padding(0),
			// key: match the control's width, don't let content grow it
			FixedWidth = Bounds.Width
		};

		// With zero categories the else branch runs and builds an empty tab bar and a SwapPanel
		// with no content.
		if (categoryList.Count == 1)
		{
			// Single category - just the list, no tab bar or binding overhead
			root.AddChild(BuildColorList(colorsForCategory(categoryList[0])));
		}
		else
		{
			// For example, a remembered index of 5 with three categories is clamped to 2.
			var selectedIndex = categoryList.Count > 0
				? Math.Clamp(_lastSelectedCategory, 0, categoryList.Count - 1)
				: 0;
			_lastSelectedCategory = selectedIndex;

			var categoryBinding = new NumericalBinding
			{
				CurrentValue = selectedIndex,
				MinValue = 0,
				MaxValue = categoryList.Count - 1
			};

			// Tab bar
			var tabBar = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 4,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				ChildAlignment = LayoutAlignment.SpaceBetween,
				FixedHeight = 28,
				Padding = new Padding(4, 4, 4, 2)
			};

			var tabButtons = new List<Button>();

			for (var i = 0; i < categoryList.Count; i++)
			{
				var category = categoryList[i];
				// The for-loop variable is shared across iterations, so each click handler needs
				// its own copy of the index.
				var capturedIndex = i;
				var tabButton = new Button(
					ColorPresets.GetCategoryName(category),
					binding: null)
				{
					HorizontalAlignment = HorizontalAlignment.Stretch,
					VerticalAlignment = VerticalAlignment.Stretch,
					Padding = new Padding(8, 2),
					CornerRadius = 4,
					IsToggle = true,
					IsOn = i == selectedIndex,
					Font = LabelFont.Default
				};

				// A tab click cancels the pending focus-loss hide, moves categoryBinding (which
				// drives the SwapPanel), and turns on only the clicked tab.
				tabButton.MouseClick.Subscribe(e =>
				{
					_focusLossCts?.Cancel();

					categoryBinding.CurrentValue = capturedIndex;
					_lastSelectedCategory = capturedIndex;

					for (var j = 0; j < tabButtons.Count; j++)
					{
						tabButtons[j].IsOn = j == capturedIndex;
					}

					e.Handled = true;
				});

				tabButtons.Add(tabButton);
				tabBar.AddChild(tabButton);
			}

			root.AddChild(tabBar);

			// Swap panel
			var swapPanel = new SwapPanel(
				categoryBinding,
				0f,
				categoryList.Count);

			for (var i = 0; i < categoryList.Count; i++)
			{
				// Panel i shows category i; the SwapPanel switches between them through
				// categoryBinding.
				swapPanel.AddPanelContent(i, BuildColorList(colorsForCategory(categoryList[i])));
			}

			root.AddChild(swapPanel);
		}

		var result = new DropDownPanel(root)
		{
			AnimateResizing = false
		};

		return result;
	}

	private StackPanel BuildColorList(List<(string Name, Color Color)> colors)
	{
		// The content height is rows plus gaps plus top and bottom padding. For 5 colors: 5*24 +
		// 4*4 + 8 = 144. The viewport is clamped to 32..260, so 11 colors (312) scroll inside a
		// 260-high list, and an empty list is 32 high.
		var totalContentHeight = colors.Count * PresetRowHeight
			+ (Math.Max(0, colors.Count - 1) * PresetRowSpacing)
			+ (PresetListPadding * 2);

		var viewportHeight = Math.Min(MaxPresetListHeight, Math.Max(32, totalContentHeight));

		var list = new StackPanel
		{
			Spacing = PresetRowSpacing,
			Padding = new Padding(PresetListPadding),
			IsScrollable = true,
			FixedHeight = viewportHeight,
			HorizontalAlignment = HorizontalAlignment.Stretch
		};

		foreach (var (name, preset) in colors)
		{
			var row = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				FixedHeight = PresetRowHeight,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				CornerRadius = 4
			};

			// Each row's background is its preset color, and the label uses a text color that
			// contrasts with it.
			var rowBg = new SKColor(preset.R, preset.G, preset.B, preset.A);
			row.BackgroundColor = rowBg;
			var rowTextColor = StyleManager.GetContrastingTextColor(rowBg);

			var label = new Label(name)
			{
				Font = LabelFont.Default,
				Alignment = TextAlignment.Left,
				Padding = new Padding(8, 0, 0, 0),
				VerticalAlignment = VerticalAlignment.Center,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				IsEditable = false,
				OverrideTextColor = rowTextColor,
			};

			row.AddChild(label);

			var capturedPreset = preset;
			// Clicking a row writes the preset into the binding, which crossfades the swatch
			// through OnBindingChanged, then closes the dropdown. Without a binding the row only
			// closes the dropdown.
			row.MouseClick.Subscribe(_ =>
			{
				if (Binding is not null)
				{
					Binding.Color = capturedPreset;
				}

				HideDropDown();
			});

			list.AddChild(row);
		}

		return list;
	}

	public override void Draw(SKCanvas canvas)
	{
		if (!Visible)
		{
			return;
		}

		_paint ??= new SKPaint { Style = SKPaintStyle.Fill };

		SKColor color;
		// Each channel is blended linearly and truncated to a byte. With red going from 200 to 100
		// at fraction 0.25: 200 + (-100)*0.25 = 175.
		if (_colorTransitionFraction < 1.0f && _previousColor != default)
		{
			// Interpolate linearly between previous and target
			var r = (byte)(_previousColor.Red + (_color.Red - _previousColor.Red) * _colorTransitionFraction);
			var g = (byte)(_previousColor.Green + (_color.Green - _previousColor.Green) * _colorTransitionFraction);
			var b = (byte)(_previousColor.Blue + (_color.Blue - _previousColor.Blue) * _colorTransitionFraction);
			var a = (byte)(_previousColor.Alpha + (_color.Alpha - _previousColor.Alpha) * _colorTransitionFraction);
			color = new SKColor(r, g, b, a);
		}
		else
		{
			color = _color;
		}

		_paint.Color = color;
		// Antialiasing is enabled only for rounded corners; square edges need none.
		_paint.IsAntialias = CornerRadius > 0;

		if (CornerRadius > 0)
		{
			var rect = new SKRect(0, 0, Bounds.Width, Bounds.Height);
			canvas.DrawRoundRect(rect, CornerRadius, CornerRadius, _paint);
		}
		else
		{
			canvas.DrawRect(0, 0, Bounds.Width, Bounds.Height, _paint);
		}

		// The dirty flag is cleared before the icon is drawn. The icon is skipped once its opacity
		// is nearly zero.
		IsDirty = false;

		if (_currentIconOpacity > 0.01f)
		{
			DrawEditIcon(canvas, _currentIconOpacity);
		}
	}

	private void DrawEditIcon(SKCanvas canvas, float opacity)
	{
		if (opacity < 0.01f)
		{
			return;
		}

		// The icon is loaded once and reused. Its tint contrasts with the target _color, not with
		// the blended color shown during a crossfade.
		_editIcon ??= Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Hud_ExpertMode.svg");

		var iconRect = GetIconRect();

		var contrastColor = StyleManager.GetContrastingTextColor(_color);
		_editIcon.TintColor = contrastColor;
		_editIcon.Opacity = opacity;

		// The icon is arranged at the origin and placed by translating the canvas; Save and
		// Restore keep that translation from affecting later drawing.
		_editIcon.Arrange(new RectangleF(0, 0, iconRect.Width, iconRect.Height));

		canvas.Save();
		canvas.Translate(iconRect.Left, iconRect.Top);

		_editIcon.Draw(canvas);

		canvas.Restore();
	}

	/// <summary>
	/// Unhooking from the binding stops later color changes from calling into this control after
	/// disposal. Cancelling the token drops any delayed hide that is still waiting.
	/// </summary>
	public override void Dispose()
	{
		if (_binding is not null)
		{
			_binding.PropertyChanged -= OnBindingChanged;
		}

		_paint?.Dispose();
		_paint = null;

		_focusLossCts?.Cancel();
		_focusLossCts?.Dispose();
		_focusLossCts = null;

		base.Dispose();
	}
}
