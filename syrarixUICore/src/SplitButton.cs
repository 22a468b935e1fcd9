/*
 * Extends Expander with a SplitButtonHeader header laid out vertically above a list of item
 * buttons. The constructor decides which header event toggles expansion: when the triangle is
 * shown, only the triangle toggles and the main area runs onMainClick; without a triangle, the
 * whole header either runs onMainClick or toggles. Size, padding and stretch settings are kept in
 * fields and pushed to the header and to every Button child of Content, and AddItem applies the
 * same values to new items. IsExpanded keeps its own state and drives the base target fraction and
 * animation.
 */
using SkiaSharp;
using System.Drawing;
using System.Reactive.Linq;
using syrarix.Data;

namespace syrarix.UI.Core;

public class SplitButton : Expander
{
	private int _itemSize = 32;
	private Padding _itemPadding = new(4);
	private int _contentSpacing = 2;
	private Padding _contentPadding = new(0, 2, 0, 0);
	private float _headerTriangleSize = 5;

	private TrianglePosition _trianglePosition;
	private bool _stretchItems;
	private bool _isExpanded = false;

	/// <summary>
	/// Forwarded to the header only when it is a SplitButtonHeader; any other header type keeps
	/// only the stored value.
	/// </summary>
	public TrianglePosition TrianglePosition
	{
		get => _trianglePosition;
		set
		{
			if (_trianglePosition == value)
			{
				return;
			}

			_trianglePosition = value;
			if (Header is SplitButtonHeader splitHeader)
			{
				splitHeader.TrianglePosition = value;
			}

			NeedsLayout?.Invoke();
			MarkDirty();
		}
	}

	/// <summary>
	/// Width follows the value only while items are not stretched; height always follows. Only
	/// Button children of Content are resized.
	/// </summary>
	public int ItemSize
	{
		get => _itemSize;
		set
		{
			if (_itemSize == value)
			{
				return;
			}

			_itemSize = value;
			if (!_stretchItems)
			{
				Header.FixedWidth = value;
			}

			Header.FixedHeight = value;

			// Apply to all content buttons
			foreach (var child in Content.Children)
			{
				if (child is Button button)
				{
					if (!_stretchItems)
					{
						button.FixedWidth = value;
					}

					button.FixedHeight = value;
				}
			}

			NeedsLayout?.Invoke();
			MarkDirty();
		}
	}

	/// <summary>
	/// Turning stretching on clears fixed widths on the header and the buttons. Turning it off
	/// leaves existing widths and alignment untouched; only later ItemSize changes and AddItem set
	/// fixed widths again.
	/// </summary>
	public bool StretchItems
	{
		get => _stretchItems;
		set
		{
			if (_stretchItems == value)
			{
				return;
			}

			_stretchItems = value;

			if (value)
			{
				Header.FixedWidth = null;
				Header.HorizontalAlignment = HorizontalAlignment.Stretch;

				foreach (var child in Content.Children)
				{
					if (child is Button button)
					{
						button.FixedWidth = null;
						button.HorizontalAlignment = HorizontalAlignment.Stretch;
					}
				}
			}

			NeedsLayout?.Invoke();
			MarkDirty();
		}
	}

	/// <summary>
	/// No equality check, so every assignment re-pads the header and all Button children and
	/// requests a new layout.
	/// </summary>
	public Padding ItemPadding
	{
		get => _itemPadding;
		set
		{
			_itemPadding = value;
			Header.Padding = value;
			foreach (var child in Content.Children)
			{
				if (child is Button button)
				{
					button.Padding = value;
				}
			}

			NeedsLayout?.Invoke();
			MarkDirty();
		}
	}

	public int ContentSpacing
	{
		get => _contentSpacing;
		set
		{
			if (_contentSpacing == value)
			{
				return;
			}

			_contentSpacing = value;
			Content.Spacing = value;
			NeedsLayout?.Invoke();
			MarkDirty();
		}
	}
	public Padding ContentPadding
	{
		get => _contentPadding;
		set
		{
			_contentPadding = value;
			Content.Padding = value;
			NeedsLayout?.Invoke();
			MarkDirty();
		}
	}

	public float HeaderTriangleSize
	{
		get => _headerTriangleSize;
		set
		{
			if (_headerTriangleSize == value)
			{
				return;
			}

			_headerTriangleSize = value;
			if (Header is SplitButtonHeader splitHeader)
			{
				splitHeader.TriangleSize = value;
			}

			NeedsLayout?.Invoke();
			MarkDirty();
		}
	}

	// --- Tooltip forwarding to Header ----------------------------------
	// Expander doesn't own these — the header does.

	public Anchor TooltipAnchor
	{
		get => Header.TooltipAnchor;
		set => Header.TooltipAnchor = value;
	}

	public int TooltipDelay
	{
		get => Header.TooltipDelay;
		set => Header.TooltipDelay = value;
	}

	public SizeF TooltipOffset
	{
		get => Header.TooltipOffset;
		set => Header.TooltipOffset = value;
	}

	public string? TooltipText
	{
		get => Header.TooltipText;
		set => Header.TooltipText = value;
	}

	public TooltipDefinition? TooltipDefinition
	{
		get => Header.TooltipDefinition;
		set => Header.TooltipDefinition = value;
	}

	/// <summary>
	/// The base class does not toggle on header clicks; the constructor's subscriptions decide what
	/// toggles, so a single click never toggles twice.
	/// </summary>
	protected override bool AutoToggleOnHeaderClick => false;

	// --- Constructor ---------------------------------------------------

	public SplitButton(
		Control mainHeaderContent,
		Action? onMainClick = null,
		bool showTriangle = true,
		BooleanBinding? binding = null) : base(mainHeaderContent)
	{
		if (Header is SplitButtonHeader splitHeader)
		{
			splitHeader.ShowTriangle = showTriangle;
			// The default triangle position and size are pushed here because the property setters
			// that would forward them were never called.
			splitHeader.TrianglePosition = _trianglePosition;
			splitHeader.TriangleSize = _headerTriangleSize;

			if (showTriangle)
			{
				if (onMainClick is not null)
				{
					splitHeader.Clicked.Subscribe(_ => onMainClick());
				}

				// Only TriangleClicked drives expand state
				splitHeader.TriangleClicked.Subscribe(_ => IsExpanded = !IsExpanded);
			}
			else if (onMainClick is not null)
			{
				splitHeader.Clicked.Subscribe(_ => onMainClick());
			}
			else
			{
				splitHeader.Clicked.Subscribe(_ => IsExpanded = !IsExpanded);
			}

			if (binding is not null)
			{
				splitHeader.SetBinding(binding);
			}
		}

		// Runs after header wiring and sets the vertical layout, top header and content spacing
		// and padding from the field values.
		InitializeDefaults();
	}

	protected override Button CreateHeaderButton(Control headerContent)
	{
		return new SplitButtonHeader(headerContent)
		{
			IsToggle = true,
			VerticalAlignment = VerticalAlignment.Top,
			HorizontalAlignment = HorizontalAlignment.Left,
			FixedWidth = _itemSize,
			FixedHeight = _itemSize,
			Padding = _itemPadding,
		};
	}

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

			// Only the base target fraction and animation are updated here; the visual expansion
			// follows through that animation.
			UpdateTargetFraction();
			StartAnimationIfNeeded();
		}
	}

	public void AddItem(Control itemContent, Action? onClick = null)
	{
		Button button;
		// A Button passed in is used as is, and anything else is wrapped in a new Button. In both
		// cases its height, padding and width rules are overwritten to match the current settings.
		if (itemContent is Button b)
		{
			button = b;
		}
		else
		{
			button = new Button(itemContent, binding: null);
		}

		// Wire per-item click if provided
		if (onClick is not null)
		{
			button.Clicked.Subscribe(_ => onClick());
		}

		button.FixedHeight = _itemSize;
		button.Padding = _itemPadding;
		button.VerticalAlignment = VerticalAlignment.Top;

		if (_stretchItems)
		{
			button.FixedWidth = null;
			button.HorizontalAlignment = HorizontalAlignment.Stretch;
		}
		else
		{
			button.FixedWidth = _itemSize;
			button.HorizontalAlignment = HorizontalAlignment.Left;
		}

		Content.AddChild(button);
		NeedsLayout?.Invoke();
		MarkDirty();
	}

	private void InitializeDefaults()
	{
		Orientation = Orientation.Vertical;
		HeaderPlacement = HeaderPlacement.Top;

		Content.Padding = _contentPadding;
		Content.Orientation = Orientation.Vertical;
		Content.Spacing = _contentSpacing;

		NeedsLayout?.Invoke();
		MarkDirty();
	}
}
