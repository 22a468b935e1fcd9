/*
 * A search-and-pick drop-down built on Button, where the face shows the chosen text and a rotated
 * arrow icon, and a click builds a panel holding a search box over a scrollable list of options.
 * Options are not stored here: each edit of the search text calls ItemsProvider again, and
 * IsItemSelected marks the rows to highlight. Picking a row, or pressing Enter for the first
 * selectable match, sets the face text, raises SelectionConfirmed and closes the panel. Escape
 * closes it as well, as does focus leaving both button and panel, which is checked after a short
 * delay so that clicks inside the panel are not lost.
 */
using SkiaSharp;
namespace syrarix.UI.Core;

public class SearchDropDown : Button
{
    private readonly Label _selectedLabel;

    /// <summary>
    /// Row colours are resolved once for the type, from the theme current when it is first used;
    /// the selected shade is lightened in dark mode and darkened otherwise, so it stands apart from
    /// the hover shade.
    /// </summary>
    private static readonly SKColor RowNormalColor = SKColors.Transparent;
    private static readonly SKColor RowHoverColor = StyleManager.GetColor(ColorKey.ButtonOffHover);
    private static readonly SKColor RowSelectedColor = StyleManager.CurrentTheme.IsDarkMode
        ? StyleManager.CurrentTheme.Lighten(StyleManager.GetColor(ColorKey.ButtonOffHover), 0.15f)
        : StyleManager.CurrentTheme.Darken(StyleManager.GetColor(ColorKey.ButtonOffHover), 0.1f);

    /// <summary>
    /// Holds the pending delayed close check so that a newer check, or Dispose, can cancel it.
    /// </summary>
    private CancellationTokenSource _focusLossCts;
    /// <summary>
    /// Set while the panel is open and cleared by HideDropDown, so the focus check only looks
    /// inside a live panel.
    /// </summary>
    private DropDownPanel _dropDownPanel;

    public Func<string, IEnumerable<SearchDropDownItem>> ItemsProvider { get; set; }
    public Func<SearchDropDownItem, bool> IsItemSelected { get; set; }
    public event EventHandler<SearchDropDownItem> SelectionConfirmed;
    public string SearchPlaceholderText { get; set; }
    public float RowHeight { get; set; }
    public int MaxVisibleOptions { get; set; }

    public override bool CanFocus
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// Time of the latest mouse-down inside the panel, read by the delayed close check to keep the
    /// panel open during a click.
    /// </summary>
    private DateTime _lastDropDownMouseDownUtc;

    /// <summary>
    /// A click opens or closes the search panel; as with <see cref="TextDropDown"/> the panel is
    /// not a toggle state of the button.
    /// </summary>
    public SearchDropDown() : base(CreateContent(out var selectedLabel))
    {
        _selectedLabel = selectedLabel;
        ((Control)this).DropDownContentFactory = CreateDropdownContent;
        Clicked.Subscribe(OnButtonClicked);
    }

    public void SetSelectedText(string text)
    {
        // A null text shows as empty.
        _selectedLabel.Text = text ?? string.Empty;
        MarkDirty();
    }

    private static StackPanel CreateContent(out Label selectedLabel)
    {
        selectedLabel = new Label(string.Empty)
        {
            IsEditable = false,
            Font = LabelFont.Default,
            Alignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Padding(0f),
        };

        var arrowIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.arrowtriangle.right.fill.svg");
        arrowIcon.FixedWidth = 8;
        arrowIcon.FixedHeight = 8;
        arrowIcon.Rotation = 90f;
        arrowIcon.VerticalAlignment = VerticalAlignment.Center;
        arrowIcon.HorizontalAlignment = HorizontalAlignment.Right;
        arrowIcon.TintColor = StyleManager.GetColor(ColorKey.IconColor);

        var contentRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Spacing = 0f,
        };

        contentRow.AddChild(selectedLabel);
        contentRow.AddChild(arrowIcon);

        return contentRow;
    }

    private Control CreateDropdownContent()
    {
        // The panel width is taken from the button's width at the moment it opens.
        var dropdownRoot = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 6f,
            Padding = new Padding(6f),
            FixedWidth = Bounds.Width,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        var searchRow = new StackPanel
        {
            FixedHeight = RowHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            BackgroundColor = StyleManager.GetColor(ColorKey.SearchBackground),
            CornerRadius = 4f,
            Padding = new Padding(0f),
            Orientation = Orientation.Vertical,
        };

        var searchBox = new TextBox
        {
            FixedHeight = RowHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Padding = new Padding(10f, 4f),
            Placeholder = SearchPlaceholderText,
            ShowPlaceholderWhileEditing = true,
            CenterContentVertically = true,
            MaxVisibleLines = 1,
        };

        // The height fits MaxVisibleOptions rows plus the 2-pixel spacing between them; e.g. 5
        // rows of 28 give 140 + 4*2 = 148. With 0 rows the spacing term is clamped to 0, and any
        // further options scroll.
        var optionsList = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 2f,
            Padding = new Padding(0f),
            FixedHeight = MaxVisibleOptions * RowHeight + Math.Max(0, (MaxVisibleOptions - 1) * 2),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsScrollable = true,
            AutoHideScrollbar = false,
        };

        // Mouse-downs on the list itself, not only on rows, are noted so the close check does not
        // fire while the scrollbar is dragged.
        optionsList.MouseDown.Subscribe(_ => NoteDropDownMouseDown());

        // Captured by the Enter handler below and replaced on every refresh.
        SearchDropDownItem firstSelectable = null;

        void RefreshOptions()
        {
            // Rows are rebuilt from scratch and the list scrolled back to the top for each new
            // search text.
            optionsList.Children.Clear();
            optionsList.VerticalScrollOffset = 0f;

            // A missing provider or a null result both give an empty list.
            var options = (ItemsProvider?.Invoke(searchBox.Text) ?? Array.Empty<SearchDropDownItem>()).ToList();
            firstSelectable = options.FirstOrDefault(option => option.IsSelectable);

            foreach (var option in options)
            {
                // Items that are neither headers nor selectable still get a normal row, but
                // ConfirmOption ignores clicks on them.
                optionsList.AddChild(option.IsHeader ? CreateHeaderRow(option.Label) : CreateOptionRow(option));
            }

            optionsList.MarkDirty();
            dropdownRoot.MarkDirty();
        }

        searchBox.TextChanged += (_, _) => RefreshOptions();
        searchBox.KeyDown += (_, e) =>
        {
            if (e.Key == ControlKey.Enter)
            {
                // Enter picks the first selectable option of the current results, not a hovered
                // row, and is marked handled even when nothing matches.
                if (firstSelectable != null)
                {
                    ConfirmOption(firstSelectable);
                }

                e.Handled = true;
                return;
            }

            if (e.Key == ControlKey.Escape)
            {
                HideDropDown();
                e.Handled = true;
            }
        };
        // When the search box stops editing, for example because a row was clicked, the panel is
        // not closed at once but only if focus has left it after the delay.
        searchBox.EditingEnded += (_, _) => ScheduleCloseIfFocusLeft();

        searchRow.AddChild(searchBox);
        dropdownRoot.AddChild(searchRow);
        dropdownRoot.AddChild(optionsList);

        // The first fill runs with the search box still empty, so the provider is asked for its
        // unfiltered results.
        RefreshOptions();

        _dropDownPanel = new SearchDropDownPanel(dropdownRoot, HideDropDown, NoteDropDownMouseDown)
        {
            AnimateResizing = false,
        };
        // Focus goes to the search box before the panel is returned, so typing filters straight
        // away.
        searchBox.SetFocus();
        searchBox.StartEditing();
        return _dropDownPanel;
    }

    private Control CreateHeaderRow(string text)
    {
        return new Label(text)
        {
            IsEditable = false,
            Font = LabelFont.SmallBold,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Padding(6f, 6f, 6f, 2f),
            OverrideTextColor = StyleManager.GetColor(ColorKey.Text).WithAlpha(160),
        };
    }

    private Control CreateOptionRow(SearchDropDownItem option)
    {
        // Selection state is read once when the row is built and captured by the hover handlers
        // below.
        bool isSelected = IsItemSelected?.Invoke(option) ?? false;

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            FixedHeight = RowHeight,
            Padding = new Padding(6f, 4f),
            CornerRadius = 2f,
            BackgroundColor = isSelected ? RowSelectedColor : RowNormalColor,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        var label = new Label(option.Label)
        {
            IsEditable = false,
            Font = LabelFont.Default,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Alignment = TextAlignment.Left,
            Padding = new Padding(0f),
        };

        row.AddChild(label);

        // Hover never overrides the selected colour, and leaving the row restores whichever base
        // colour it had.
        row.MouseEnter.Subscribe(_ => { if (!isSelected) { row.BackgroundColor = RowHoverColor; } });
        row.MouseLeave.Subscribe(_ => { row.BackgroundColor = isSelected ? RowSelectedColor : RowNormalColor; });
        // The mouse-down is noted before the click lands, keeping the panel open long enough for
        // MouseClick to confirm the option.
        row.MouseDown.Subscribe(_ => NoteDropDownMouseDown());
        row.MouseClick.Subscribe(_ => ConfirmOption(option));

        return row;
    }

    private void ConfirmOption(SearchDropDownItem option)
    {
        if (!option.IsSelectable)
        {
            return;
        }

        // The face text is set and listeners notified before the panel closes.
        SetSelectedText(option.Label);
        SelectionConfirmed?.Invoke(this, option);
        HideDropDown();
    }

    protected override bool HandlesMouseDown
    {
        get { return true; }
    }

    protected override bool HandlesKeyDown
    {
        get { return true; }
    }

    protected override void OnMouseDown(MouseEvent e)
    {
        // The button takes focus first, so a later focus loss schedules the close check.
        SetFocus();
        base.OnMouseDown(e);
    }

    protected override void OnKeyDown(KeyEvent e)
    {
        base.OnKeyDown(e);

        // Escape is only consumed while the panel is open; otherwise it is left unhandled.
        if (e.Key == ControlKey.Escape && _isDropDownVisible)
        {
            HideDropDown();
            e.Handled = true;
        }
    }

    protected override void OnLostFocus()
    {
        base.OnLostFocus();
        ScheduleCloseIfFocusLeft();
    }

    protected override void HideDropDown()
    {
        base.HideDropDown();
        _isDropDownVisible = false;
        _dropDownPanel = null;
    }

    private void NoteDropDownMouseDown()
    {
        _lastDropDownMouseDownUtc = DateTime.UtcNow;
    }

    private void ScheduleCloseIfFocusLeft()
    {
        // Any earlier pending check is cancelled, so only the latest one runs.
        _focusLossCts?.Cancel();
        _focusLossCts = new CancellationTokenSource();
        var token = _focusLossCts.Token;

        // After 100 ms the continuation runs on the captured synchronization context, so it can
        // touch controls. The panel stays open if focus is on the button or inside the panel, or
        // if a mouse-down in the panel happened under 250 ms ago.
        Task.Delay(100, token).ContinueWith(t =>
        {
            if (t.IsCanceled || !_isDropDownVisible)
            {
                return;
            }

            if (IsFocusedWithin(this) || (_dropDownPanel != null && IsFocusedWithin(_dropDownPanel)) || ((DateTime.UtcNow - _lastDropDownMouseDownUtc).TotalMilliseconds < 250))
            {
                return;
            }

            HideDropDown();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private static bool IsFocusedWithin(Control root)
    {
        // Walks up from the focused control through its parents; true if the root is reached.
        var current = FocusedControl;
        while (current != null)
        {
            if (ReferenceEquals(current, root))
            {
                return true;
            }

            current = current.Parent;
        }

        return false;
    }

    public override void Dispose()
    {
        // Cancelling stops a pending close check from acting on a disposed control.
        _focusLossCts?.Cancel();
        _focusLossCts?.Dispose();
        _focusLossCts = null;
        base.Dispose();
    }

    private void OnButtonClicked(System.Reactive.Unit _)
    {
        ToggleDropDown();
    }

    /// <summary>
    /// A drop-down panel that records its own mouse-downs through the supplied callback and closes
    /// on Escape even when no child handled the key; all other keys go to the base handling.
    /// </summary>
    private sealed class SearchDropDownPanel : DropDownPanel
    {
        private readonly Action _close;
        private readonly Action _noteMouseDown;

        public SearchDropDownPanel(Control content, Action close, Action noteMouseDown) : base(content)
        {
            _close = close;
            _noteMouseDown = noteMouseDown;
        }

        protected override void OnMouseDown(MouseEvent e)
        {
            _noteMouseDown();
            base.OnMouseDown(e);
        }

        public override bool TryHandleAmbientKeyDown(KeyEvent e)
        {
            if (e.Key != ControlKey.Escape)
            {
                return base.TryHandleAmbientKeyDown(e);
            }

            _close();
            e.Handled = true;
            return true;
        }
    }
}
