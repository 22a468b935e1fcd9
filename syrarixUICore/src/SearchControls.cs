using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using syrarix.Data;

namespace syrarix.UI.Core;

/// <summary>
/// A control that sits inside a SplitPane container and acts as a draggable splitter.
/// </summary>
public sealed class ResizeHandleControl : Panel
{
	private bool _isDragging;
	private bool _isHovering;
	private float _startPointer;

	public ResizeHandleControl()
	{
		BackgroundColor = SKColors.Transparent;
		CornerRadius = 2.5f;
		ApplyOrientationMetrics();
	}

	public SplitOrientation Orientation { get; set; }

	public Action<float> OnDragDelta { get; set; }

	/// <summary>
	/// Whether to draw the visible grip pill. When false, the control is a plain
	/// drag handle with no visual.
	/// </summary>
	public bool ShowGrip { get; set; } = true;

	/// <summary>
	/// Call again after changing Orientation; the setter does not reapply these sizes.
	/// </summary>
	public void ApplyOrientationMetrics()
	{
		if (Orientation == SplitOrientation.Horizontal)
		{
			// Horizontal split needs a horizontal bar. We give it a fixed width for the pill
			// and a thin height, centred in the splitter gap.
			FixedHeight = 4;
			FixedWidth = 160;
			HorizontalAlignment = HorizontalAlignment.Center;
			VerticalAlignment = VerticalAlignment.Center;
			return;
		}

		FixedWidth = 4;
		FixedHeight = 160;
		HorizontalAlignment = HorizontalAlignment.Center;
		VerticalAlignment = VerticalAlignment.Center;
	}

	public override void Draw(SKCanvas canvas)
	{
		if (!Visible)
		{
			return;
		}

		if (!ShowGrip)
		{
			// Still cleared so the invisible handle is not redrawn on every frame.
			IsDirty = false;
			return;
		}

		SKColor gripColor = StyleManager.GetColor(ColorKey.PanelScrollbarThumb);

		// Grip pill dimensions — keep the pill always centred and a fixed size.
		float gripW, gripH;
		if (Orientation == SplitOrientation.Horizontal)
		{
			gripW = Math.Min(FixedWidth ?? 160f, (float)Bounds.Width);
			gripH = Math.Min(FixedHeight ?? 4f, (float)Bounds.Height);
		}
		else
		{
			gripW = Math.Min(FixedWidth ?? 4f, (float)Bounds.Width);
			gripH = Math.Min(FixedHeight ?? 160f, (float)Bounds.Height);
		}

		// Centres the pill; when the bounds are smaller than the fixed size, the Math.Min clamps
		// above make the offset zero rather than negative.
		float gripX = ((float)Bounds.Width - gripW) * 0.5f;
		float gripY = ((float)Bounds.Height - gripH) * 0.5f;

		using SKPaint paint = new()
		{
			Color = gripColor,
			IsAntialias = true,
			Style = SKPaintStyle.Fill
		};

		// Draw the pill
		canvas.DrawRoundRect(gripX, gripY, gripW, gripH, CornerRadius, CornerRadius, paint);

		IsDirty = false;
	}

	protected override bool HandlesMouseDown => true;
	protected override bool HandlesMouseMove => true;
	protected override bool HandlesMouseUp => true;

	protected override void OnMouseDown(MouseEvent e)
	{
		base.OnMouseDown(e);
		if (e.Button != MouseButton.Left)
		{
			return;
		}

		_isDragging = true;
		_startPointer = GetPointer(e);
		e.Handled = true;
		// Capture keeps move and up events coming here when the pointer leaves the thin handle
		// during a drag.
		CaptureMouse();
	}

	protected override void OnMouseEnter(MouseEvent e)
	{
		base.OnMouseEnter(e);
		ApplyHoverCursor();
	}

	protected override void OnMouseMove(MouseEvent e)
	{
		base.OnMouseMove(e);
		ApplyHoverCursor();

		e.Handled = true;
		if (!_isDragging)
		{
			return;
		}

		float current = GetPointer(e);
		float delta = current - _startPointer;

		// Movements of 0.1 or less are accumulated rather than reported, because the start point
		// only advances when a delta is sent.
		if (Math.Abs(delta) > 0.1f)
		{
			OnDragDelta?.Invoke(delta);
			// The start point moves with each report, so OnDragDelta receives increments, not the
			// total distance since mouse down.
			_startPointer = current;
		}
		e.Handled = true;
	}

	protected override void OnMouseUp(MouseEvent e)
	{
		base.OnMouseUp(e);
		if (!_isDragging || e.Button != MouseButton.Left)
		{
			return;
		}

		_isDragging = false;
		ReleaseMouse();
		e.Handled = true;
	}

	protected override void OnMouseLeave(MouseEvent e)
	{
		base.OnMouseLeave(e);
		if (_isHovering && !_isDragging)
		{
			// Mouse left the handle while hovering and not currently dragging — restore
			// the default cursor. (During an active drag we hold the horizontal/vertical
			// resize cursor through CaptureMouse so it doesn't blink off mid-drag.)
			_isHovering = false;
			CursorChanged?.Invoke(CursorType.Default);
		}
	}

	private void ApplyHoverCursor()
	{
		// The cursor is only raised once per hover, since this runs on every mouse move.
		if (_isHovering)
		{
			return;
		}

		_isHovering = true;
		// A horizontal split stacks areas top and bottom, so its divider drags vertically and uses
		// the north-south cursor.
		CursorChanged?.Invoke(Orientation == SplitOrientation.Horizontal ? CursorType.SizeNS : CursorType.SizeWE);
	}

	/// <summary>
	/// Global coordinates are used because the handle itself moves as the split resizes; local
	/// coordinates would shift under the pointer.
	/// </summary>
	private float GetPointer(MouseEvent e)
	{
		PointF global = ToGlobal(e.Location);
		return Orientation == SplitOrientation.Horizontal ? global.Y : global.X;
	}
}

/// <summary>
/// A Panel that arranges its immediate children in a responsive way.
/// It switches between horizontal (Row) and vertical (Column) orientation
/// based on whether its width is at least MinChildWidth per visible child
/// plus Spacing between them.
/// </summary>
public class ResponsivePanel : Panel
{
	public float MinChildWidth { get; set; } = 300f;
	public float Spacing { get; set; } = 10f;
	public bool IsHorizontal { get; private set; }

	public ResponsivePanel()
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

		Padding shadowPadding = GetShadowPadding();
		float availableWidth = availableSize.Width - Padding.Left - Padding.Right - shadowPadding.Left - shadowPadding.Right;
		float availableHeight = availableSize.Height - Padding.Top - Padding.Bottom - shadowPadding.Top - shadowPadding.Bottom;

		List<Control> visibleChildren = Children.Where(c => c.Visible).ToList();
		int count = visibleChildren.Count;

		if (count == 0)
		{
			DesiredSize = new SizeF(Padding.Left + Padding.Right + shadowPadding.Left + shadowPadding.Right, Padding.Top + Padding.Bottom + shadowPadding.Top + shadowPadding.Bottom);
			return;
		}

		float minRequiredWidth = (count * MinChildWidth) + ((count - 1) * Spacing);
		// Example: three children at 300 with spacing 10 need 920 units; at 919 the panel stacks
		// them.
		IsHorizontal = availableWidth >= minRequiredWidth;

		float totalContentHeight = 0;
		float totalContentWidth = 0;

		if (IsHorizontal)
		{
			// Slots share width equally after spacing; 1000 units for 3 children at spacing 10
			// gives 326.67 each.
			float slotWidth = (availableWidth - ((count - 1) * Spacing)) / count;
			float maxContentHeight = 0;
			foreach (Control child in visibleChildren)
			{
				child.Measure(new SizeF(slotWidth, availableHeight));
				maxContentHeight = Math.Max(maxContentHeight, child.DesiredSize.Height);
			}
			totalContentHeight = maxContentHeight;
			totalContentWidth = availableWidth;
		}
		else
		{
			foreach (Control child in visibleChildren)
			{
				// Stacked children get unlimited height so each reports its natural height.
				child.Measure(new SizeF(availableWidth, float.PositiveInfinity));
				totalContentHeight += child.DesiredSize.Height;
			}
			if (count > 1)
			{
				totalContentHeight += Spacing * (count - 1);
			}
			totalContentWidth = availableWidth; // Stretched to fill available width in vertical collapse
		}

		DesiredSize = new SizeF(
			Padding.Left + totalContentWidth + Padding.Right + shadowPadding.Left + shadowPadding.Right,
			Padding.Top + totalContentHeight + Padding.Bottom + shadowPadding.Top + shadowPadding.Bottom);
	}

	public override void Arrange(RectangleF finalRect)
	{
		if (!Visible)
		{
			return;
		}

		Bounds = finalRect;

		Padding shadowPadding = GetShadowPadding();
		float availableWidth = Bounds.Width - Padding.Left - Padding.Right - shadowPadding.Left - shadowPadding.Right;
		float availableHeight = Bounds.Height - Padding.Top - Padding.Bottom - shadowPadding.Top - shadowPadding.Bottom;

		List<Control> visibleChildren = Children.Where(c => c.Visible).ToList();
		int count = visibleChildren.Count;

		if (count == 0)
		{
			return;
		}

		float minRequiredWidth = (count * MinChildWidth) + ((count - 1) * Spacing);
		// Recomputed from the final bounds, so the layout can differ from the one Measure chose if
		// Arrange gets another width.
		IsHorizontal = availableWidth >= minRequiredWidth;

		if (IsHorizontal)
		{
			float slotWidth = (availableWidth - ((count - 1) * Spacing)) / count;
			float currentX = Padding.Left + shadowPadding.Left;
			foreach (Control child in visibleChildren)
			{
				// Each child keeps its own measured height; the row is top-aligned, not stretched
				// to the tallest child.
				RectangleF childRect = new RectangleF(currentX, Padding.Top + shadowPadding.Top, slotWidth, child.DesiredSize.Height);
				child.Arrange(childRect);
				currentX += slotWidth + Spacing;
			}
		}
		else
		{
			float currentY = Padding.Top + shadowPadding.Top;
			foreach (Control child in visibleChildren)
			{
				RectangleF childRect = new RectangleF(Padding.Left + shadowPadding.Left, currentY, availableWidth, child.DesiredSize.Height);
				child.Arrange(childRect);
				currentY += child.DesiredSize.Height + Spacing;
			}
		}
	}
}

/// <summary>
/// Represents a single result or menu item in a searching or dropdown menu.
/// </summary>
public class SearchResult
{
	/// <summary>
	/// Gets or sets the display label for the result.
	/// </summary>
	public string Label { get; set; } = string.Empty;

	/// <summary>
	/// Gets or sets the underlying model or data item associated with this result.
	/// </summary>
	public object Data { get; set; }
}

/// <summary>
/// A searchable selection control that displays a list of filtered results as you type.
/// </summary>
public class SearchControl : StackPanel
{
	private readonly Label _searchLabel;
	private CancellationTokenSource _searchCts;
	private const int SearchDelayMs = 300;
	public float MinControlWidth = 300;
	private SearchResultsList _resultsList;
	private bool _isPopupOpen;
	private Guid _popupId = Guid.NewGuid();
	private bool _suppressSearch;
	private string _lastSearchKey;
	private List<SearchResult> _currentResults = [];
	private CancellationTokenSource _focusLossCts;
	private StringBinding _textBinding;

	/// <summary>
	/// Gets or sets an optional binding that keeps the search text synchronized
	/// with the data model. The label is refreshed from the binding when the
	/// binding changes outside of editing and after editing ends.
	/// </summary>
	public StringBinding TextBinding
	{
		get => _textBinding;
		set
		{
			if (_textBinding != null)
			{
				// Unhooking the old binding first keeps a replaced binding from still driving this
				// control.
				_textBinding.PropertyChanged -= OnTextBindingChanged;
			}
			_textBinding = value;
			if (_textBinding != null)
			{
				_textBinding.PropertyChanged += OnTextBindingChanged;
				UpdateFromBinding();
			}
		}
	}

	/// <summary>
	/// Gets or sets the minimum number of characters required before triggering a search.
	/// </summary>
	public int MinimumSearchLength { get; set; } = 2;

	/// <summary>
	/// Gets or sets the placeholder text displayed when the search input is empty.
	/// </summary>
	public string PlaceholderText { get; set; } = "Search...";

	/// <summary>
	/// Gets or sets the handler that executes the asynchronous search operation.
	/// </summary>
	public Func<string, CancellationToken, Task<IEnumerable<SearchResult>>>? SearchHandler { get; set; }

	/// <summary>
	/// Occurs when a specific result is selected and confirmed.
	/// </summary>
	public event EventHandler<SearchResult> SelectionConfirmed;

	/// <summary>
	/// Occurs when the search control is disposed.
	/// </summary>
	public event EventHandler Disposed;

	/// <summary>
	/// Gets the current search or prompt input query.
	/// </summary>
	public string CurrentQuery => _searchLabel.Text;

	public SearchControl(string inputPrompt, bool startEditing = true)
	{
		BackgroundColor = StyleManager.GetColor(ColorKey.TooltipBackground);
		CornerRadius = 4;
		Padding = new Padding(6, 4);
		Orientation = Orientation.Horizontal;
		HorizontalAlignment = HorizontalAlignment.Stretch;

		_searchLabel = new Label(inputPrompt) // initialize with prompt text, not placeholder
		{
			IsEditable = true,
			Font = LabelFont.Default,
			HorizontalAlignment = HorizontalAlignment.Stretch,
			Alignment = TextAlignment.Left
		};
		_searchLabel.TextChanged += OnSearchTextChanged;
		_searchLabel.KeyDown += OnLabelKeyDown;
		_searchLabel.EditingEnded += OnEditingEnded;
		AddChild(_searchLabel);

		if (startEditing)
		{
			_searchLabel.StartEditing();
		}
	}

	public SearchControl(StringBinding binding, bool startEditing = true)
		: this(binding?.Text ?? string.Empty, startEditing)
	{
		TextBinding = binding;
	}

	/// <summary>
	/// Programmatically initiates input editing mode on the internal search label.
	/// </summary>
	public void StartEditing()
	{
		_searchLabel.StartEditing();
	}

	private void OnTextBindingChanged(object sender, PropertyChangedEventArgs e)
	{
		// While editing, outside changes are ignored so they do not overwrite typing;
		// OnEditingEnded refreshes from the binding afterwards.
		if (e.PropertyName == nameof(StringBinding.Text) && !_searchLabel.IsEditing)
		{
			UpdateFromBinding();
		}
	}

	private void UpdateFromBinding()
	{
		if (_textBinding == null)
		{
			return;
		}
		// An empty or null bound value shows the placeholder text in the label, so CurrentQuery
		// then returns the placeholder.
		string displayText = string.IsNullOrEmpty(_textBinding.Text) ? PlaceholderText : _textBinding.Text;
		if (_searchLabel.Text != displayText)
		{
			// Guarded so pushing bound text into the label does not start a search.
			_suppressSearch = true;
			_searchLabel.Text = displayText;
			_suppressSearch = false;
			MarkDirty();
		}
	}

	public override void Measure(SizeF availableSize)
	{
		base.Measure(availableSize);
		if (DesiredSize.Width < MinControlWidth)
		{
			DesiredSize = new SizeF(MinControlWidth, DesiredSize.Height);
		}
	}

	private void OnSearchTextChanged(object sender, EventArgs e)
	{
		if (_suppressSearch)
		{
			return;
		}

		_searchCts?.Cancel();

		string query = _searchLabel.Text?.Trim() ?? string.Empty;
		// Length is measured after trimming, so with the default minimum of 2, " a " does not
		// search.
		if (string.IsNullOrWhiteSpace(query) || query.Length < MinimumSearchLength)
		{
			// Clearing the key forces a fresh lookup once the text is long enough again, even if
			// it matches the previous query.
			_lastSearchKey = null;
			ClosePopup();
			return;
		}

		_searchCts = new CancellationTokenSource();
		CancellationToken token = _searchCts.Token;

		// DELAYED SEARCH: Wait 300ms before firing the query to throttle UI and search operations
		Task.Delay(SearchDelayMs, token).ContinueWith(async t =>
		{
			if (t.IsCanceled)
			{
				return;
			}
			// Runs only after the delay elapsed uncancelled; a newer keystroke cancels this token,
			// so a later query always replaces an earlier pending one.
			await PerformSearch(query, token);

		}, TaskScheduler.FromCurrentSynchronizationContext());
	}

	private async Task PerformSearch(string query, CancellationToken token)
	{
		try
		{
			if (SearchHandler == null)
			{
				return;
			}

			string searchKey = NormalizeSearchQuery(query);
			// Same normalized key as the last completed search: reuse the cached results instead
			// of calling the handler again. Example: "Foo  bar" and "foo bar" both normalize to
			// "foo bar".
			if (_lastSearchKey == searchKey)
			{
				if (_currentResults.Count > 0)
				{
					ShowResults(_currentResults.Select(r => r.Label));
				}
				return;
			}

			IEnumerable<SearchResult> newResults = await SearchHandler(query, token);
			// A result arriving after cancellation is dropped so a slow earlier query never
			// overwrites the list of a newer one.
			if (token.IsCancellationRequested)
			{
				return;
			}

			// The key is recorded only after a successful, uncancelled lookup, so a failed or
			// cancelled query is retried next time.
			_lastSearchKey = searchKey;
			_currentResults = newResults?.ToList() ?? [];

			if (_currentResults.Count == 0)
			{
				// The placeholder row has null Data; confirming it still raises SelectionConfirmed
				// with that label and null Data.
				_currentResults.Add(new SearchResult { Label = "No results found", Data = null });
			}
			ShowResults(_currentResults.Select(r => r.Label));
		}
		catch (OperationCanceledException)
		{
			// Ignore cancelled queries
		}
		catch (Exception ex)
		{
			// The error row is not cached under a key, and _lastSearchKey is cleared, so the
			// next query calls the handler again.
			_lastSearchKey = null;
			_currentResults = [new SearchResult { Label = $"Error: {ex.Message}", Data = null }];
			ShowResults(_currentResults.Select(r => r.Label));
		}
	}

	private void OnLabelKeyDown(object sender, KeyEvent e)
	{
		// With no open list, Enter confirms the typed text itself as a result with null Data.
		if (!_isPopupOpen || _resultsList == null)
		{
			if (e.Key == ControlKey.Enter)
			{
				SelectionConfirmed?.Invoke(this, new SearchResult { Label = _searchLabel.Text, Data = null });
				e.Handled = true;
			}
			return;
		}

		switch (e.Key)
		{
			case ControlKey.ArrowDown:
				_resultsList.SelectNext();
				e.Handled = true;
				break;

			case ControlKey.ArrowUp:
				_resultsList.SelectPrevious();
				e.Handled = true;
				break;

			case ControlKey.Enter:
				string selected = _resultsList.GetSelectedResult();
				if (selected != null)
				{
					ConfirmSelection(selected);
				}
				e.Handled = true;
				break;

			case ControlKey.Escape:
				ClosePopup();
				e.Handled = true;
				break;
		}
	}

	private void OnEditingEnded(object sender, EventArgs e)
	{
		// Cancel any pending focus-loss grace period from a prior commit.
		_focusLossCts?.Cancel();
		_focusLossCts = new CancellationTokenSource();
		CancellationToken token = _focusLossCts.Token;

		// Give the popup list a grace period for race conditions before closing
		// so that clicks on list items are properly captured.
		_ = Task.Delay(100, token).ContinueWith(t =>
		{
			if (t.IsCanceled)
			{
				return;
			}

			ClosePopup();
			UpdateFromBinding();
		}, TaskScheduler.FromCurrentSynchronizationContext());
	}

	private void ShowResults(IEnumerable<string> results)
	{
		if (_resultsList == null)
		{
			_resultsList = new SearchResultsList();
			_resultsList.ItemPicked += (s, result) => ConfirmSelection(result);
		}

		_resultsList.Populate(results);

		_resultsList.Measure(new SizeF(float.PositiveInfinity, float.PositiveInfinity));

		Padding resultsPadding = _resultsList.GetShadowPadding();
		Padding thisPadding = GetShadowPadding();

		// At least as wide as this control's visible area, adjusted so the list's shadow padding
		// sits outside that width.
		float desiredWidth = Math.Max(_resultsList.DesiredSize.Width, (float)Bounds.Width - thisPadding.Left - thisPadding.Right + resultsPadding.Left + resultsPadding.Right);
		PointF baseVisual = GetVisualPosition(new PointF(0, Bounds.Height - thisPadding.Bottom));
		PointF position = new PointF(
			baseVisual.X - resultsPadding.Left + thisPadding.Left,
			baseVisual.Y + 8 - resultsPadding.Top);

		// Captured locals pin this popup's identity for the OnClosed callback, since the fields
		// change when the popup is reopened or closed.
		Guid popupId = _popupId;
		SearchResultsList resultsList = _resultsList;

		PopupRequestEventArgs args = new PopupRequestEventArgs
		{
			Id = popupId,
			Content = _resultsList,
			DesiredWidth = desiredWidth,
			DesiredHeight = _resultsList.DesiredSize.Height,
			Position = position,
			OnClosed = () =>
			{
				// Guards against a stale close callback: ClosePopup or a later popup replaces
				// _popupId, so an old popup closing cannot reset state owned by a newer one.
				if (_popupId != popupId)
				{
					return;
				}

				_isPopupOpen = false;
				_popupId = Guid.NewGuid();
				// Only clear the list if it is still the one this popup showed; a newer list
				// created meanwhile must survive.
				if (ReferenceEquals(_resultsList, resultsList))
				{
					_resultsList = null;
				}
				HoldBackFieldTooltip(false);
			}
		};

		RaisePopupRequested(args);

		_isPopupOpen = true;
		HoldBackFieldTooltip(true);
	}

	private void ClosePopup()
	{
		if (_isPopupOpen)
		{
			RaisePopupHideRequested(new PopupHideRequestEventArgs
			{
				Id = _popupId
			});
			_isPopupOpen = false;
			// A fresh id makes any pending OnClosed from the popup just hidden return early.
			_popupId = Guid.NewGuid();
			_resultsList = null;
			HoldBackFieldTooltip(false);
		}
	}

	private void HoldBackFieldTooltip(bool holdBack)
	{
		_searchLabel.SuppressDocumentationTooltip = holdBack;
		if (holdBack)
		{
			_searchLabel.CloseActivePopups();
		}
	}

	private void ConfirmSelection(string resultText)
	{
		// Cancel any pending focus-loss grace-period so the deferred ClosePopup
		// cannot null _resultsList after the user has already confirmed a choice.
		_focusLossCts?.Cancel();
		// Nulling the source means a later OnEditingEnded starts a new grace period rather than
		// touching this cancelled one.
		_focusLossCts = null;

		_searchCts?.Cancel();

		// Matching is by label, so with duplicate labels the first result wins; an unmatched label
		// yields a result with null Data.
		SearchResult result = _currentResults.FirstOrDefault(r => r.Label == resultText) ?? new SearchResult { Label = resultText, Data = null };

		// Setting the text would otherwise fire OnSearchTextChanged and start a new search for the
		// chosen label.
		_suppressSearch = true;
		_searchLabel.Text = resultText;
		_suppressSearch = false;

		// Close before raising the event so handlers see the popup already closed and the state
		// reset.
		ClosePopup();
		SelectionConfirmed?.Invoke(this, result);
	}

	private static string NormalizeSearchQuery(string query)
	{
		return string.Join(" ",
			query.Trim().Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
			.ToLowerInvariant();
	}

	protected internal override Control? HitTest(PointF localPoint)
	{
		Control hit = base.HitTest(localPoint);
		if (hit == this)
		{
			// Clicks on the padding or background are routed to the label so the whole box acts as
			// the input.
			return _searchLabel;
		}
		return hit;
	}

	public override void Dispose()
	{
		// Cancelled before ClosePopup so a pending delayed search cannot reopen the popup during
		// disposal.
		if (_searchCts != null)
		{
			try { _searchCts.Cancel(); }
			catch (ObjectDisposedException) { }
			_searchCts.Dispose();
			_searchCts = null;
		}

		ClosePopup();

		if (_searchLabel != null)
		{
			_searchLabel.TextChanged -= OnSearchTextChanged;
			_searchLabel.KeyDown -= OnLabelKeyDown;
			_searchLabel.EditingEnded -= OnEditingEnded;
		}

		if (_textBinding != null)
		{
			_textBinding.PropertyChanged -= OnTextBindingChanged;
			_textBinding = null;
		}

		if (_focusLossCts != null)
		{
			try { _focusLossCts.Cancel(); }
			catch (ObjectDisposedException) { }
			_focusLossCts.Dispose();
			_focusLossCts = null;
		}

		// Raised before base disposal so listeners still see a usable control.
		Disposed?.Invoke(this, EventArgs.Empty);
		base.Dispose();
	}
}

/// <summary>
/// Represents an item within a search dropdown.
/// </summary>
public sealed class SearchDropDownItem
{
	private SearchDropDownItem(string label, object data, bool isHeader)
	{
		Label = label;
		Data = data;
		IsHeader = isHeader;
	}

	public string Label { get; }

	public object Data { get; }

	public bool IsHeader { get; }

	/// <summary>
	/// Headers are never selectable; they carry null Data by construction.
	/// </summary>
	public bool IsSelectable => !IsHeader;

	/// <summary>
	/// Creates a selectable option item.
	/// </summary>
	/// <param name="label">The label displayed for the item.</param>
	/// <param name="data">The associated data context.</param>
	public static SearchDropDownItem Option(string label, object? data = null)
	{
		return new SearchDropDownItem(label, data, false);
	}

	/// <summary>
	/// Creates a structural header item (not selectable).
	/// </summary>
	/// <param name="label">The header text.</param>
	public static SearchDropDownItem Header(string label)
	{
		return new SearchDropDownItem(label, null, true);
	}
}
