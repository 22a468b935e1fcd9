/*
 * Defines the per-row data for a wind-emitter list and the control that draws one row, with a name
 * label on the left and find, visibility and delete buttons on the right. WindEmitterObjectState
 * carries an id, a name and two boolean bindings that the row and its owner share. Clicks go to
 * callbacks the owner assigns, each receiving that state. The selection tint follows the
 * IsSelected binding's change events, and hover is tracked in the control. Dispose detaches the
 * selection handler.
 */
using System;
using SkiaSharp;
using syrarix.Data;
using syrarix.UI.Core;

namespace syrarix.UI.Controls;

/// <summary>
/// Id is fixed at construction, while Name and the Active value of both bindings can change
/// afterwards.
/// </summary>
public sealed class WindEmitterObjectState
{
    public WindEmitterObjectState(
        Guid id,
        string name,
        bool isVisible,
        bool isSelected)
    {
        Id = id;
        Name = name;
        // Property initializers run before this body, so IsVisible's default of true is always
        // overwritten by the isVisible argument here.
        IsVisible.Active = isVisible;
        IsSelected.Active = isSelected;
    }

    public Guid Id { get; }
    public string Name { get; set; }
    public BooleanBinding IsVisible { get; } = new() { Active = true };
    public BooleanBinding IsSelected { get; } = new();
}

public sealed class WindEmitterObjectItemControl : StackPanel
{
    private readonly SKColor _defaultBgColor = SKColors.Transparent;
    /// <summary>
    /// Both tints are fixed from the theme active at construction; the selected alpha (20 or 28) is
    /// stronger than the hover alpha (12 or 16).
    /// </summary>
    private readonly SKColor _hoveredBgColor = StyleManager.CurrentTheme.IsDarkMode ? new SKColor(255, 255, 255, 12) : new SKColor(0, 0, 0, 16);
    private readonly Label _nameLabel;

    private readonly SKColor _selectedBgColor = StyleManager.CurrentTheme.IsDarkMode ? new SKColor(255, 255, 255, 20) : new SKColor(0, 0, 0, 28);
    private readonly WindEmitterObjectState _state;
    private bool _isHovered;

    public WindEmitterObjectItemControl(WindEmitterObjectState state)
    {
        // Fails early because the handlers, callbacks and name label all read the state.
        _state = state ?? throw new ArgumentNullException(nameof(state));
        FixedHeight = Settings.SliderHeight;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;

        ChildAlignment = LayoutAlignment.SpaceBetween;
        CornerRadius = 4f;
        BackgroundColor = _defaultBgColor;
        Padding = new Padding(12, 0, 4, 0);
        _nameLabel = new Label(_state.Name) { IsEditable = false, VerticalAlignment = VerticalAlignment.Center, OverrideTextColor = StyleManager.GetColor(ColorKey.Text)  };
        AddChild(_nameLabel);
        StackPanel right = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 2 };
        Icon findIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Hud_SearchLocation.svg");
        findIcon.FixedWidth = 10;
        findIcon.FixedHeight = 10;
        findIcon.TintColor = StyleManager.GetColor(ColorKey.IconOff);
        findIcon.VerticalAlignment = VerticalAlignment.Center;
        findIcon.HorizontalAlignment = HorizontalAlignment.Center;
        Button findButton = new Button(findIcon)
        {
            FixedWidth = 20,
            FixedHeight = 20,
            VerticalAlignment = VerticalAlignment.Center,
            OffColor = SKColors.Transparent,
            Padding = new Padding(3),
            CornerRadius = 4
        }.WithDocumentationId("terrain.item.find").WithOutlinerRowColors();

        // The callback property is read at click time, so it may be assigned after the row is
        // built.
        findButton.Clicked.Subscribe(_ => OnFindClicked?.Invoke(_state));

        Icon visibilityIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Modifier_Eye.svg");
        visibilityIcon.FixedWidth = 10;
        visibilityIcon.FixedHeight = 10;
        visibilityIcon.TintColor = StyleManager.GetColor(ColorKey.IconOff);
        visibilityIcon.VerticalAlignment = VerticalAlignment.Center;
        visibilityIcon.HorizontalAlignment = HorizontalAlignment.Center;

        Button visibilityButton = new Button(visibilityIcon)
        {
            IsToggle = true,
            FixedWidth = 20,
            FixedHeight = 20,
            VerticalAlignment = VerticalAlignment.Center,
            OffColor = SKColors.Transparent,
            Padding = new Padding(3),
            CornerRadius = 4
        }.WithDocumentationId("terrain.item.visibility").WithOutlinerRowColors();
        // The toggle uses the state's IsVisible binding object itself, the same object
        // RefreshState writes to.
        visibilityButton.SetBinding(_state.IsVisible);
        visibilityButton.Clicked.Subscribe(_ => OnVisibilityToggled?.Invoke(_state));

        Icon deleteIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Modifier_Delete.svg");
        deleteIcon.FixedWidth = 8;
        deleteIcon.FixedHeight = 8;
        deleteIcon.TintColor = StyleManager.GetColor(ColorKey.IconOff);
        deleteIcon.VerticalAlignment = VerticalAlignment.Center;
        deleteIcon.HorizontalAlignment = HorizontalAlignment.Center;

        Button deleteButton = new Button(deleteIcon)
        {
            FixedWidth = 20,
            FixedHeight = 20,
            VerticalAlignment = VerticalAlignment.Center,
            OffColor = SKColors.Transparent,
            Padding = new Padding(3),
            CornerRadius = 4
        }.WithDocumentationId("terrain.item.delete").WithOutlinerRowColors();

        deleteButton.Clicked.Subscribe(_ => OnDeleteClicked?.Invoke(_state));
        
        right.AddChild(findButton);
        right.AddChild(visibilityButton);
        right.AddChild(deleteButton);
        AddChild(right);

        // Links the row to the state's binding until Dispose unsubscribes; the UpdateBackground
        // call then tints a row whose state starts selected.
        _state.IsSelected.PropertyChanged += OnSelectionChanged;
        UpdateBackground();
    }

    public WindEmitterObjectState State => _state;

    // Callbacks set by the parent/outliner control.
    public Action<WindEmitterObjectState> OnSelectClicked { get; set; }
    public Action<WindEmitterObjectState> OnFindClicked { get; set; }
    public Action<WindEmitterObjectState> OnVisibilityToggled { get; set; }
    public Action<WindEmitterObjectState> OnDeleteClicked { get; set; }

    /// <summary>
    /// Only the name label is updated directly. The background changes through OnSelectionChanged
    /// when IsSelected reports a change to Active, and the visibility toggle shares the IsVisible
    /// binding.
    /// </summary>
    public void RefreshState(
        string name,
        bool isVisible,
        bool isSelected)
    {
        _state.Name = name;
        _state.IsVisible.Active = isVisible;
        _state.IsSelected.Active = isSelected;
        _nameLabel.Text = _state.Name;
        MarkDirty();
    }

    public override void Dispose()
    {
        // Without this the binding would keep calling UpdateBackground on a disposed row.
        _state.IsSelected.PropertyChanged -= OnSelectionChanged;
        base.Dispose();
    }

    private void OnSelectionChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Notifications for properties other than Active are ignored.
        if (e.PropertyName == nameof(BooleanBinding.Active)) UpdateBackground();
    }

    private void UpdateBackground()
    {
        // Selection outranks hover, so a selected row under the mouse shows the selected tint, and
        // an unselected row goes back to transparent when the mouse leaves.
        BackgroundColor = _state.IsSelected.Active ? _selectedBgColor : _isHovered ? _hoveredBgColor : _defaultBgColor;
        MarkDirty();
    }

    protected override void OnMouseEnter(MouseEvent e)
    {
        base.OnMouseEnter(e);
        _isHovered = true;
        UpdateBackground();
    }

    protected override void OnMouseLeave(MouseEvent e)
    {
        base.OnMouseLeave(e);
        _isHovered = false;
        UpdateBackground();
    }

    protected override bool HandlesMouseClick => true;

    protected override void OnMouseClick(MouseEvent e)
    {
        // Left clicks not yet marked handled select the row and are marked handled before the base
        // call.
        if (e.Button == MouseButton.Left && !e.Handled)
        {
            OnSelectClicked?.Invoke(_state);
            e.Handled = true;
        }

        base.OnMouseClick(e);
    }
}
