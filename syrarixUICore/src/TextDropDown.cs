using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Drawing = System.Drawing;
using SkiaSharp;

namespace syrarix.UI.Core;

public class TextDropDown : Button
{
	private readonly Label _textLabel;
	private readonly Icon _arrowIcon;
	private CancellationTokenSource _focusLossCts;
	private SKColor? _chromeBackgroundColor;
	private string _placeholderText;

	public override bool CanFocus => true;

	public SKColor? DropDownBackgroundColor
	{
		get;
		set;
	}

	public SKColor? ChromeBackgroundColor
	{
		get => _chromeBackgroundColor;
		set
		{
			_chromeBackgroundColor = value;
			ApplyChromeColors();
		}
	}

	public float DropDownHorizontalInset
	{
		get;
		set;
	}

	public int? MaxVisibleItems
	{
		get;
		set;
	}

	public event EventHandler<int> SelectionChanged;

	public string PlaceholderText
	{
		get => _placeholderText;
		set
		{
			if (_placeholderText != value)
			{
				_placeholderText = value;
				UpdateDisplayText();
			}
		}
	}

	public Func<List<string>> ItemsProvider
	{
		get;
		set;
	}

	public Func<string, string> ItemTooltipProvider
	{
		get;
		set;
	}

	public Func<int, string> ItemGroupProvider
	{
		get;
		set;
	}

	public Drawing.SizeF TextOffset
	{
		get => _textOffset;
		set
		{
			if (_textOffset != value)
			{
				_textOffset = value;
				MarkDirty();
			}
		}
	}

	public Drawing.SizeF ArrowOffset
	{
		get => _arrowOffset;
		set
		{
			if (_arrowOffset != value)
			{
				_arrowOffset = value;
				MarkDirty();
			}
		}
	}

	// --- DropDown Properties ---
	public int SelectedIndex
	{
		get => _selectedIndex;
		set
		{
			// The list is loaded from the provider on demand so an index set before the first open
			// resolves to a real item.
			if (_items.Count == 0 && ItemsProvider != null)
			{
				_items = ItemsProvider();
			}
			// The value is not range-checked; an out-of-range index makes SelectedItem null and
			// shows the placeholder.
			_selectedIndex = value;
			UpdateDisplayText();
		}
	}

	public string SelectedItem
	{
		get
		{
			if (_selectedIndex >= 0 && _selectedIndex < _items.Count)
			{
				return _items[_selectedIndex];
			}
			return null;
		}
	}

	private List<string> _items;
	private int _selectedIndex;
	private Drawing.SizeF _textOffset;
	private Drawing.SizeF _arrowOffset;

	/// <summary>
	/// A click opens or closes the item list; the list is not a toggle state of the button, so
	/// its factory is set on the control rather than through the button.
	/// </summary>
	public TextDropDown() : base(CreateContent(out var textLabel, out var arrowIcon))
	{
		_textLabel = textLabel;
		_arrowIcon = arrowIcon;
		_items = new List<string>();
		((Control)this).DropDownContentFactory = CreateDropdownContent;
		Clicked.Subscribe(OnToggleRequested);
		StyleManager.ColorChanged += OnDropDownColorChanged;
		ApplyChromeColors();
		UpdateDisplayText();
	}

	private static StackPanel CreateContent(out Label textLabel, out Icon arrowIcon)
	{
		// 1. Create Label
		textLabel = new Label("")
		{
			IsEditable = false,
			Font = LabelFont.Default,
			Alignment = syrarix.UI.Core.TextAlignment.Left,
			HorizontalAlignment = syrarix.UI.Core.HorizontalAlignment.Stretch,
			VerticalAlignment = VerticalAlignment.Center,
			Padding = new Padding(0)
		};
		// Default Color takes from Label

		// 2. Create Icon
		arrowIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.arrowtriangle.right.fill.svg");
		arrowIcon.FixedWidth = 8f;
		arrowIcon.FixedHeight = 8f;
		arrowIcon.Rotation = 90f;
		arrowIcon.VerticalAlignment = VerticalAlignment.Center;
		arrowIcon.HorizontalAlignment = syrarix.UI.Core.HorizontalAlignment.Right;
		arrowIcon.TintColor = StyleManager.GetColor(ColorKey.IconColor);

		// 3. Create StackPanel
		StackPanel stackPanel = new StackPanel();
		stackPanel.Orientation = Orientation.Horizontal;
		stackPanel.HorizontalAlignment = syrarix.UI.Core.HorizontalAlignment.Stretch;
		stackPanel.Spacing = 0;

		stackPanel.AddChild(textLabel);
		stackPanel.AddChild(arrowIcon);
		return stackPanel;
	}

	private Control CreateDropdownContent()
	{
		// Refresh the items from ItemsProvider if one is set
		if (ItemsProvider != null)
		{
			// Items are fetched again on each open, so the list shows the provider's current
			// contents.
			_items = ItemsProvider();
		}

		StackPanel stackPanel = new StackPanel();
		stackPanel.Orientation = Orientation.Vertical;
		stackPanel.Spacing = 2f;
		stackPanel.Padding = new Padding(4f);
		stackPanel.FixedWidth = GetDropDownBodyWidth();

		string currentGroup = null;

		for (int i = 0; i < _items.Count; i++)
		{
			// Create a local variable for the closure to capture the correct index
			int capturedIndex = i;
			string s = _items[i];

			// Insert group header label when the group changes
			string group = ItemGroupProvider?.Invoke(i);
			// A header is added only when a non-empty group differs from the previous row's group,
			// so consecutive rows sharing a group get one header.
			if (!string.IsNullOrEmpty(group) && group != currentGroup)
			{
				// Separator line between groups (not before the first one)
				if (stackPanel.Children.Count > 0)
				{
					stackPanel.AddChild(new Panel
					{
						FixedHeight = 1f,
						BackgroundColor = StyleManager.GetColor(ColorKey.Text).WithAlpha(28),
						HorizontalAlignment = syrarix.UI.Core.HorizontalAlignment.Stretch
					});
				}
				stackPanel.AddChild(new Label(group)
				{
					IsEditable = false,
					Font = LabelFont.DefaultBold,
					Padding = new Padding(6f, 4f),
					HorizontalAlignment = syrarix.UI.Core.HorizontalAlignment.Stretch
				});
			}
			// A null or empty group still becomes currentGroup, so a group that comes back after
			// ungrouped rows gets its header again.
			currentGroup = group;

			// Create a row panel that will handle the hover and touch events.
			StackPanel rowPanel = new StackPanel();
			rowPanel.Orientation = Orientation.Horizontal;
			rowPanel.Padding = new Padding(6f, 4f);
			rowPanel.CornerRadius = 2f;
			rowPanel.BackgroundColor = NormalColor;
			rowPanel.HorizontalAlignment = syrarix.UI.Core.HorizontalAlignment.Stretch;

			Label label = new Label(s);
			label.IsEditable = false;
			label.Font = LabelFont.Default;
			label.HorizontalAlignment = syrarix.UI.Core.HorizontalAlignment.Left;
			rowPanel.AddChild(label);
			// Optional explanatory tooltip. Shown only while mouse is over the row.
			string itemTooltip = ItemTooltipProvider?.Invoke(s);
			if (!string.IsNullOrWhiteSpace(itemTooltip))
			{
				rowPanel.TooltipText = itemTooltip;
				rowPanel.TooltipAnchor = syrarix.UI.Core.Anchor.Right;
				rowPanel.TooltipOffset = new Drawing.SizeF(8f, 0f);
			}

			// Wire up events
			rowPanel.MouseEnter.Subscribe(_ =>
			{
				rowPanel.BackgroundColor = StyleManager.GetColor(ColorKey.ButtonOffHover);
			});

			rowPanel.MouseLeave.Subscribe(_ =>
			{
				rowPanel.BackgroundColor = NormalColor;
			});

			rowPanel.MouseClick.Subscribe(_ =>
						{
							// 1. Update the state using the captured variable
							int newIndex = capturedIndex;
							// Clicking the row already selected raises no SelectionChanged; the
							// list still closes.
							if (newIndex >= 0 && newIndex != _selectedIndex)
							{
								_selectedIndex = newIndex;
								UpdateDisplayText();

								// 2. Fire the event (Use 'this' as sender or your preferred logic)
								SelectionChanged?.Invoke(this, newIndex);
							}

							// 3. Close the drop-down
							HideDropDown();
						});

			stackPanel.AddChild(rowPanel);
		}

		// Cap the dropdown height so only MaxVisibleItems rows are shown at once.
		if (MaxVisibleItems is > 0 and var maxVisibleItems && _items.Count > maxVisibleItems)
		{
			int visibleChildCount = 0;
			int visibleItemCount = 0;
			foreach (Control child in stackPanel.Children)
			{
				if (visibleItemCount == maxVisibleItems)
				{
					break;
				}
				visibleChildCount++;
				// Rows are StackPanels; separators are Panels and headers are Labels, so only rows
				// raise the item count.
				if (child is StackPanel)
				{
					visibleItemCount++;
				}
			}

			stackPanel.Measure(new Drawing.SizeF(GetDropDownBodyWidth(), float.PositiveInfinity));
			// Only the first visibleChildCount children (rows plus any group headers and
			// separators before the cut) count, so the box fits exactly maxVisibleItems rows.
			float visibleContentHeight = stackPanel.Children.Take(visibleChildCount).Sum(child => child.DesiredSize.Height);
			if (visibleContentHeight > 0f)
			{
				// Example: 3 rows of 20 high, spacing 2, padding 4+4 gives 4+4+60+2*2 = 72.
				stackPanel.FixedHeight = stackPanel.Padding.Top + stackPanel.Padding.Bottom + visibleContentHeight + (visibleChildCount - 1) * stackPanel.Spacing;
				stackPanel.IsScrollable = true;
				stackPanel.AutoHideScrollbar = false;
				// The wider right padding keeps row text clear of the scrollbar that is now always
				// shown.
				stackPanel.Padding = new Padding(4f, 4f, 12f, 4f);
			}
		}

		DropDownPanel dropDownContent = new DropDownPanel(stackPanel);
		dropDownContent.AnimateResizing = false;
		if (DropDownBackgroundColor != null)
		{
			dropDownContent.BackgroundColor = DropDownBackgroundColor.Value;
		}
		return dropDownContent;
	}

	protected override void ShowDropDown()
	{
		if (DropDownHorizontalInset > 0f)
		{
			// Drop-down body will be narrower than the combobox by this amount (to the left and right of it).
			DropDownMinWidth = GetDropDownBodyWidth();
		}

		base.ShowDropDown();
	}

	private float GetDropDownBodyWidth()
	{
		// The body is never narrower than 1, even when the inset exceeds half the control width.
		return MathF.Max(1f, Bounds.Width - DropDownHorizontalInset * 2f);
	}

	private static readonly SKColor NormalColor = SKColors.Transparent;

	public void SetItems(List<string> items)
	{
		_items = items ?? new List<string>();
		// Shrinking the list below the current index selects the first item, or -1 when the list
		// is empty.
		if (_selectedIndex >= _items.Count)
		{
			_selectedIndex = (_items.Count > 0) ? 0 : -1;
		}
		UpdateDisplayText();
	}

	private void UpdateDisplayText()
	{
		// If nothing selected we fall back to a substitute text
		_textLabel.Text = SelectedItem ?? PlaceholderText ?? "";
		MarkDirty();
	}

	protected override bool HandlesMouseDown => true;
	protected override bool HandlesKeyDown => true;

	public override void Arrange(System.Drawing.RectangleF finalRect)
	{
		base.Arrange(finalRect);
		// Offsets shift the children after the normal layout pass, so they move the text and arrow
		// without changing the measured size.
		if (_textOffset != Drawing.SizeF.Empty)
		{
			_textLabel.Arrange(new Drawing.RectangleF(_textLabel.Bounds.X + _textOffset.Width, _textLabel.Bounds.Y + _textOffset.Height, _textLabel.Bounds.Width, _textLabel.Bounds.Height));
		}
		if (_arrowOffset != Drawing.SizeF.Empty)
		{
			_arrowIcon.Arrange(new Drawing.RectangleF(_arrowIcon.Bounds.X + _arrowOffset.Width, _arrowIcon.Bounds.Y + _arrowOffset.Height, _arrowIcon.Bounds.Width, _arrowIcon.Bounds.Height));
		}
	}

	protected override void OnMouseDown(MouseEvent e)
	{
		SetFocus();
		base.OnMouseDown(e);
	}

	protected override void OnKeyDown(KeyEvent e)
	{
		base.OnKeyDown(e);

		// Wenn Escape gedrückt wird und das Menü geöffnet ist
		if (e.Key == ControlKey.Escape && _isDropDownVisible)
		{
			HideDropDown();
			e.Handled = true;
		}
	}

	private void OnToggleRequested(Unit _)
	{
		ToggleDropDown();
	}

	protected override void OnLostFocus()
	{
		base.OnLostFocus();

		// 1. Wir stornieren zuerst jedes noch laufende Timeout für das Schließen
		_focusLossCts?.Cancel();

		// 2. Nur wenn die Liste wirklich aktiv auf dem Schirm ist,
		// setzen wir ein winziges Delay (100ms) als Sicherheitsnetz.
		if (_isDropDownVisible)
		{
			_focusLossCts = new CancellationTokenSource();
			var token = _focusLossCts.Token;

			// The 100 ms wait lets focus return to this control, for example on a click in the
			// list, which cancels the close; the continuation runs on the UI synchronization
			// context.
			Task.Delay(100, token).ContinueWith(t =>
			{
				// Wenn das Delay NICHT vorzeitig abgebrochen wurde 
				// (was passiert, wenn wir den Fokus selbst zurückgeholt haben),
				// dann schließen wir das Menü.
				if (!t.IsCanceled)
				{
					HideDropDown();
				}
			}, TaskScheduler.FromCurrentSynchronizationContext());
		}
	}

	private void ApplyChromeColors()
	{
		// All four button states use one color, so the chrome does not change on hover or toggle.
		SKColor chromeColor = ChromeBackgroundColor ?? StyleManager.GetColor(ColorKey.DialogBackground);
		OffColor = chromeColor;
		OnColor = chromeColor;
		OffHoverColor = chromeColor;
		OnHoverColor = chromeColor;
		_arrowIcon.TintColor = StyleManager.GetColor(ColorKey.IconColor);
	}

	private void OnDropDownColorChanged(ColorKey changedKey)
	{
		// Only the keys that ApplyChromeColors reads trigger a refresh.
		if (changedKey == ColorKey.DialogBackground || changedKey == ColorKey.IconColor)
		{
			ApplyChromeColors();
		}
	}

	public override void Dispose()
	{
		StyleManager.ColorChanged -= OnDropDownColorChanged;
		base.Dispose();
	}
}
