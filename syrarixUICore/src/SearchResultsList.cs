/*
 * A styled vertical list of strings that can be browsed with the keyboard or picked with the
 * mouse. Populate replaces all rows and clears the selection; _itemControls mirrors the rows in
 * order, so _selectedIndex indexes both. SelectNext and SelectPrevious move the highlight with
 * wrap-around, and GetSelectedResult reads back the highlighted row's text. A mouse click raises
 * ItemPicked with the row's text directly, without changing the keyboard selection.
 */
using SkiaSharp;
namespace syrarix.UI.Core;

public class SearchResultsList : StackPanel
{
    public event EventHandler<string> ItemPicked;

    /// <summary>
    /// -1 means no row is selected.
    /// </summary>
    private int _selectedIndex = -1;
    private List<Panel> _itemControls = new List<Panel>();

    private readonly SKColor _hoverColor = StyleManager.GetColor(ColorKey.ButtonOffHover);
    private readonly SKColor _selectedColor = StyleManager.CurrentTheme.IsDarkMode
        ? StyleManager.CurrentTheme.Lighten(StyleManager.GetColor(ColorKey.ButtonOffHover), 0.15f)
        : StyleManager.CurrentTheme.Darken(StyleManager.GetColor(ColorKey.ButtonOffHover), 0.1f);

    private readonly SKColor _normalColor = SKColors.Transparent;

    public SearchResultsList()
    {
        Orientation = Orientation.Vertical;
        BackgroundColor = StyleManager.GetColor(ColorKey.TooltipBackground);
        Padding = new Padding(4);
        Spacing = 2;
        CornerRadius = 4;
        EnableDropShadow = true;
        HorizontalAlignment = HorizontalAlignment.Stretch;
    }

    public void Populate(IEnumerable<string> items)
    {
        Children.Clear();
        _itemControls.Clear();
        _selectedIndex = -1;

        foreach (var text in items)
        {
            var itemPanel = CreateItemPanel(text);
            AddChild(itemPanel);
            _itemControls.Add(itemPanel);
        }

        MarkDirty();
    }

    private Panel CreateItemPanel(string text)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Padding = new Padding(6, 4),
            CornerRadius = 2,
            BackgroundColor = _normalColor,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        var label = new Label(text)
        {
            IsEditable = false,
            Font = LabelFont.Default,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        panel.AddChild(label);

        // Hover colouring skips the selected row so its highlight stays visible; the index is
        // looked up at event time because the selection can change after the row is built.
        panel.MouseEnter.Subscribe(_ => { if (_itemControls.IndexOf(panel) != _selectedIndex) panel.BackgroundColor = _hoverColor; });
        panel.MouseLeave.Subscribe(_ => { if (_itemControls.IndexOf(panel) != _selectedIndex) panel.BackgroundColor = _normalColor; });
        panel.MouseClick.Subscribe(_ => ItemPicked?.Invoke(this, text));

        return panel;
    }

    public void SelectNext()
    {
        if (_itemControls.Count == 0) return;
        // From -1 this selects row 0; from the last row it wraps, e.g. with 3 rows index 2 goes to
        // 0.
        SetSelectedIndex((_selectedIndex + 1) % _itemControls.Count);
    }

    public void SelectPrevious()
    {
        if (_itemControls.Count == 0) return;
        var index = _selectedIndex - 1;
        // From -1 or 0 it wraps to the last row, e.g. with 3 rows -1 becomes -2 and then 2.
        if (index < 0) index = _itemControls.Count - 1;
        SetSelectedIndex(index);
    }

    public string GetSelectedResult()
    {
        if (_selectedIndex >= 0 && _selectedIndex < _itemControls.Count)
        {
            // The text comes from the row's first child, which CreateItemPanel makes a Label;
            // otherwise null.
            return (_itemControls[_selectedIndex].Children.FirstOrDefault() as Label)?.Text;
        }
        return null;
    }

    private void SetSelectedIndex(int index)
    {
        // The old row goes back to the normal colour before the new one is highlighted, so at most
        // one row shows as selected.
        if (_selectedIndex >= 0 && _selectedIndex < _itemControls.Count)
        {
            _itemControls[_selectedIndex].BackgroundColor = _normalColor;
        }

        _selectedIndex = index;

        if (_selectedIndex >= 0 && _selectedIndex < _itemControls.Count)
        {
            _itemControls[_selectedIndex].BackgroundColor = _selectedColor;
        }

        MarkDirty();
    }
}
