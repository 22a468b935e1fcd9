/*
 * Builds one row of a wind-analysis object list, with a name label on the left and, on the right,
 * an editable elevation label plus find, visibility and delete buttons. The row holds a
 * WindAnalysisObjectState and sends each user action to a callback property the owner assigns,
 * passing that state back. The background tint follows the state's IsSelected binding through its
 * change event, while hover is tracked inside the control. RefreshState pushes the owner's values
 * into the state and the labels, and Dispose detaches the handlers the constructor attached.
 */
using System;
using System.ComponentModel;
using SkiaSharp;
using syrarix.Data;
using syrarix.UI.Core;

namespace syrarix.UI.Controls;

public sealed class WindAnalysisObjectItemControl : StackPanel
{
    private readonly SKColor _defaultBgColor = SKColors.Transparent;
    private readonly Label _elevationLabel;
    private readonly NumericalBinding _elevationBinding;
    /// <summary>
    /// The hover and selected tints are translucent overlays picked once, from the theme active
    /// when the row is built, so a later theme switch leaves an existing row's tints unchanged; the
    /// selected alpha (20 or 28) is stronger than the hover alpha (12 or 16).
    /// </summary>
    private readonly SKColor _hoveredBgColor = StyleManager.CurrentTheme.IsDarkMode ? new SKColor(255, 255, 255, 12) : new SKColor(0, 0, 0, 16);
    private readonly Label _nameLabel;

    private readonly SKColor _selectedBgColor = StyleManager.CurrentTheme.IsDarkMode ? new SKColor(255, 255, 255, 20) : new SKColor(0, 0, 0, 28);
    private readonly WindAnalysisObjectState _state;
    /// <summary>
    /// Written only by OnMouseEnter and OnMouseLeave; UpdateBackground lets selection override it.
    /// </summary>
    private bool _isHovered;

    public WindAnalysisObjectItemControl(WindAnalysisObjectState state)
    {
        // Fails at construction because every handler, callback and label below reads the state.
        _state = state ?? throw new ArgumentNullException(nameof(state));
        FixedHeight = Settings.SliderHeight;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;

        ChildAlignment = LayoutAlignment.SpaceBetween;
        CornerRadius = 4f;
        BackgroundColor = _defaultBgColor;
        Padding = new Padding(12, 0, 4, 0);
        _nameLabel = new Label(_state.Name) { IsEditable = false, VerticalAlignment = VerticalAlignment.Center, OverrideTextColor = StyleManager.GetColor(ColorKey.Text) };
        AddChild(_nameLabel);
        StackPanel right = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 2 };

        // A missing elevation is stored as 0.0 in the binding, but ShouldShowElevation hides the
        // label in that case, so the placeholder is never displayed.
        _elevationBinding = new NumericalBinding
        {
            CurrentValue = _state.Elevation ?? 0.0,
            Unit = _state.ElevationUnit
        };

        _elevationLabel = new Label(_elevationBinding)
        {
            IsEditable = true,
            Visible = ShouldShowElevation(),
            Alignment = TextAlignment.Right,
            DecimalPlaces = 2,
            DisplayUnit = new UnitBinding { Unit = _state.ElevationUnit },
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Padding(0, 0, 4, 0),
            OverrideTextColor = StyleManager.GetColor(ColorKey.Text)
        };
        // The edited number reaches the owner only through OnElevationEditingEnded; Dispose
        // detaches this handler again.
        _elevationLabel.EditingEnded += OnElevationEditingEnded;
        right.AddChild(_elevationLabel);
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

        // The lambda reads OnFindClicked at click time, not at construction, so the owner may
        // assign the callback after the row is built.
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
        // The button is given the state's own IsVisible binding object, so RefreshState's write to
        // IsVisible.Active targets the same object the toggle uses.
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

        // This subscription lets the state's binding hold a reference to this row until Dispose
        // removes it; the UpdateBackground call after it tints a row whose state starts selected.
        _state.IsSelected.PropertyChanged += OnSelectionChanged;
        UpdateBackground();
    }

    public WindAnalysisObjectState State => _state;

    // Callbacks set by the parent/outliner control.
    public Action<WindAnalysisObjectState> OnSelectClicked { get; set; }
    public Action<WindAnalysisObjectState> OnFindClicked { get; set; }
    public Action<WindAnalysisObjectState> OnVisibilityToggled { get; set; }
    public Action<WindAnalysisObjectState> OnDeleteClicked { get; set; }
    public Action<WindAnalysisObjectState, double> OnElevationEdited { get; set; }

    /// <summary>
    /// Copies the owner's values into the state, then mirrors them onto the labels, updating the
    /// unit in both the value binding and the display unit. Example: mode PedestrianLevel with
    /// elevation 12.5 shows the label with 12.5. A null elevation hides the label and leaves the
    /// binding's previous number in place.
    /// </summary>
    public void RefreshState(
        string name,
        WindAnalysisObjectMode mode,
        bool isVisible,
        bool isSelected,
        double? elevation = null, Unit elevationUnit = Unit.Meter)
    {
        _state.Name = name;
        _state.Mode = mode;
        _state.IsVisible.Active = isVisible;
        _state.IsSelected.Active = isSelected;
        _state.Elevation = elevation;
        _state.ElevationUnit = elevationUnit;
        _nameLabel.Text = _state.Name;
        _elevationBinding.Unit = elevationUnit;
        _elevationLabel.DisplayUnit = new UnitBinding { Unit = elevationUnit };
        // Skipping the write while the user is editing keeps a refresh from replacing the number
        // being typed; that value is reported later through OnElevationEdited.
        if (elevation.HasValue && !_elevationLabel.IsEditing)
        {
            _elevationBinding.CurrentValue = elevation.Value;
        }
        _elevationLabel.Visible = ShouldShowElevation();
        MarkDirty();
    }

    /// <summary>
    /// Both conditions must hold, so any other mode, or a null elevation, hides the label whatever
    /// the binding contains.
    /// </summary>
    private bool ShouldShowElevation()
    {
        return _state.Mode == WindAnalysisObjectMode.PedestrianLevel && _state.Elevation.HasValue;
    }

    private void OnElevationEditingEnded(object sender, EventArgs e)
    {
        // Only reports the binding's value; _state.Elevation is not changed here, so the state
        // takes the new number only if the owner writes it back, for example through RefreshState.
        OnElevationEdited?.Invoke(_state, _elevationBinding.CurrentValue);
    }
    
    public override void Dispose()
    {
        // Without these removals the state's IsSelected binding would keep calling
        // UpdateBackground on a disposed row.
        _state.IsSelected.PropertyChanged -= OnSelectionChanged;
        _elevationLabel.EditingEnded -= OnElevationEditingEnded;
        base.Dispose();
    }

    private void OnSelectionChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only changes to Active affect the tint; other property notifications are ignored.
        if (e.PropertyName == nameof(BooleanBinding.Active)) UpdateBackground();
    }

    private void UpdateBackground()
    {
        // The order is selected, then hovered, then default. A selected row under the mouse stays
        // at the selected tint, and an unselected hovered row drops back to transparent on leave.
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
        // Only left clicks not already marked handled select the row, and the event is marked
        // handled before the base call sees it.
        if (e.Button == MouseButton.Left && !e.Handled)
        {
            OnSelectClicked?.Invoke(_state);
            e.Handled = true;
        }

        base.OnMouseClick(e);
    }
}
