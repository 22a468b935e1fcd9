/*
 * Builds a bottom drawer that browses assets. A handle bar holds a chevron, a title, a search
 * field and swappable header actions. Below it, a split content area holds a subcategory outliner,
 * a thumbnail grid and a properties panel. Drawer height is a fraction between the collapsed
 * handle height and a user-resizable expanded height; the fraction is animated by toggling or set
 * directly by dragging the top edge, and FillHost mode skips the drawer and fills the host. The
 * chosen kind, subcategory, search text and selected asset decide which thumbnails show, and they
 * are copied into AssetCatalog.Session only after RestoreSession finishes. Custom gradients and
 * custom materials are rebuilt as extra tiles whenever their store or cache reports a change, with
 * the work posted back to the constructing thread.
 */
using System.Reactive;
using System.ComponentModel;
using System.Drawing;
using SkiaSharp;
using syrarix.Data;
using syrarix.UI.Core.Common;

namespace syrarix.UI.Core;

/// <summary>
/// Overrides Measure, Arrange, Draw and HitTest itself, so the handle bar and content area are laid
/// out and painted by this class rather than by the base panel.
/// </summary>
public class AssetsUI : Panel
{
    /// <summary>
    /// Header row; it is arranged at the top edge of the drawer, with the collapsed height as its
    /// height, and hidden in FillHost mode.
    /// </summary>
    private readonly StackPanel _handleBar;
    private readonly Icon _chevronIcon;
    private readonly AssetBrowserSplit _contentArea;
    private readonly AssetGridPanel _assetGrid;
    private readonly AssetPropertiesPanel _propertiesPanel;
    /// <summary>
    /// Holds every subcategory row from all three group expanders, in creation order, for
    /// highlighting and for search visibility.
    /// </summary>
    private readonly List<AssetOutlinerRow> _outlinerRows = new();
    private readonly Slider _sizeSlider;
    /// <summary>
    /// Drives the grid tile size within 40 to 120, starting at 64; restored from and saved to the
    /// session.
    /// </summary>
    private readonly NumericalBinding _sizeBinding;
    private readonly Expander _materialsExpander;
    private readonly Expander _objectsExpander;
    private readonly Expander _gradientsExpander;

    private const float TopCornerRadius = 8f;
    private const float HandleBorderThickness = 1.5f;

    private bool _fillHost;
    private bool _isExpanded;
    /// <summary>
    /// 0 means collapsed and 1 means expanded; GetEffectiveDrawerHeight interpolates the drawer
    /// height from this value.
    /// </summary>
    private float _currentFraction;
    /// <summary>
    /// Start and target of the running animation; UpdateAnimation interpolates between them from
    /// _animationStartTime.
    /// </summary>
    private float _startFraction;
    private float _targetFraction;
    private DateTime _animationStartTime;
    private bool _isAnimating;
    private bool _isDragging;
    /// <summary>
    /// When a drag begins on a collapsed drawer, the minimum drag height drops to the collapsed
    /// height instead of the expanded minimum.
    /// </summary>
    private bool _dragStartedCollapsed;
    private float _dragStartY;
    private float _dragStartHeight;
    /// <summary>
    /// Copied at drag start and written back when a collapse animation ends, so a drag-to-collapse
    /// does not leave a tiny expanded height for the next open.
    /// </summary>
    private float _expandedHeightBeforeDrag;
    /// <summary>
    /// Tracks whether the resize cursor is shown, so the cursor is only changed on transitions.
    /// </summary>
    private bool _isHoveringResizeZone;
    private readonly AssetSearchField _searchField;
    private readonly StackPanel _searchChrome;
    private readonly Panel _assignSpacer;
    private readonly Button _assignSelectionButton;
    private readonly Button _assignLayerButton;
    private bool _hasDocumentSelection;
    private AssetKind _selectedKind;
    private string? _selectedSubcategory;
    /// <summary>
    /// Stays false until RestoreSession finishes, which turns PersistSession into a no-op while the
    /// restored values are being applied.
    /// </summary>
    private bool _sessionReady;

    public const float OutlinerPaneInset = 6f;
    public const float LibraryInset = 16f;
    private const float MinAssignGap = 6f;
    public const float PaneCornerRadius = 6f;
    private const float CollapsedSearchWidth = 150f;

    /// <summary>
    /// Last bottom padding pushed to ContentBehind; changes under 1 px are ignored.
    /// </summary>
    private float _lastAppliedBottomPadding;
    private HeaderActionSwap _headerActions;
    private Button _gradientExportButton;
    private Button _gradientImportButton;
    private Button _newGradientButton;
    private readonly GradientPresetStore _gradientStore;
    /// <summary>
    /// Captured together with the thread id in InitializeGradientLibrary; change events from the
    /// gradient store or material cache on any other thread are posted back through this context.
    /// </summary>
    private System.Threading.SynchronizationContext? _gradientContext;
    private int _gradientThreadId;
    /// <summary>
    /// Nullable because ApplySearchFilter first runs, through RefreshCustomGradients, before
    /// InitializeMaterialLibrary assigns it.
    /// </summary>
    private Button? _newMaterialButton;
    private Button _materialExportButton;
    private Button _materialImportButton;
    private StackPanel _materialActions;

    public System.Action<string>? MaterialPropertiesChanged
    {
        get => _propertiesPanel.MaterialPropertiesChanged;
        set => _propertiesPanel.MaterialPropertiesChanged = value;
    }

    public Panel? ContentBehind { get; set; }

    /// <summary>
    /// Turning this on forces the drawer fully expanded, stops any animation or drag and hides the
    /// handle bar. Turning it off leaves the drawer expanded at fraction 1.
    /// </summary>
    public bool FillHost
    {
        get => _fillHost;
        set
        {
            if (_fillHost == value) return;
            _fillHost = value;
            _handleBar.Visible = !value;
            if (value)
            {
                _isExpanded = true;
                _currentFraction = 1f;
                _targetFraction = 1f;
                _isAnimating = false;
                _isDragging = false;
                AnimationManager.Unregister(this);
            }
            NeedsLayout?.Invoke();
            MarkDirty();
        }
    }

    public float OutlinerFraction
    {
        get => _contentArea.OutlinerFraction;
        set => _contentArea.SetOutlinerFraction(value);
    }

    public float PropertiesFraction
    {
        get => _contentArea.PropertiesFraction;
        set => _contentArea.SetPropertiesFraction(value);
    }

    public bool IsOutlinerExpanded => _contentArea.IsOutlinerExpanded;
    public bool IsPropertiesExpanded => _contentArea.IsPropertiesExpanded;
    public void ToggleOutliner() => _contentArea.ToggleOutliner();
    public void ToggleProperties() => _contentArea.ToggleProperties();

    public System.Action<ColorBinding>? RequestEditColor
    {
        get => _propertiesPanel.RequestEditColor;
        set => _propertiesPanel.RequestEditColor = value;
    }

    public System.Action? AssignToSelectionRequested { get; set; }
    public System.Action? AssignToLayerRequested { get; set; }
    public System.Func<bool>? QueryDocumentSelection { get; set; }

    /// <summary>
    /// Whether the host last reported a document selection. Refreshed from
    /// <c>QueryDocumentSelection</c> when it is set.
    /// </summary>
    public bool HasDocumentSelection
    {
        get => _hasDocumentSelection;
        set
        {
            _hasDocumentSelection = value;
            // Besides storing the value, this recomputes the enabled state of the assign, gradient
            // and material buttons; when QueryDocumentSelection is set, its answer replaces the
            // value just assigned.
            UpdateAssignButtonsEnabled();
        }
    }

    /// <summary>
    /// SelectedAssetName holds an entry Id, so this resolves it through FindAsset and yields the
    /// entry's Name only when the entry is a Material; gradients and objects give null.
    /// </summary>
    public string? SelectedMaterialName =>
        SelectedAssetName is { } id && FindAsset(id) is { Kind: AssetKind.Material } material
            ? material.Name
            : null;

    public AssetKind SelectedKind => _selectedKind;
    public string? SelectedSubcategory => _selectedSubcategory;
    internal AssetBrowserSplit BrowserSplit => _contentArea;
    internal AssetSearchField SearchField => _searchField;
    internal Button AssignToSelectionButton => _assignSelectionButton;
    internal Button AssignToLayerButton => _assignLayerButton;
    public Control ChromeHeader => _searchChrome;
    internal float AssetGridMaxScroll => _assetGrid.MaxScrollForTests;
    internal void SetTileSizeForTests(float tileSize) => _assetGrid.TileSize = tileSize;
    internal AssetPropertiesPanel PropertiesPanel => _propertiesPanel;
    /// <summary>
    /// Holds the catalog entry Id set by SelectAsset, not the display name.
    /// </summary>
    internal string? SelectedAssetName { get; private set; }

    /// <summary>
    /// Lists the asset names of visible thumbnails in grid order. The new-gradient and new-material
    /// buttons are not AssetThumbnail, so they never appear.
    /// </summary>
    internal IReadOnlyList<string> VisibleAssetNames
    {
        get
        {
            var names = new List<string>();
            foreach (var child in _assetGrid.Children)
            {
                if (child is AssetThumbnail { Visible: true } thumb)
                    names.Add(thumb.AssetName);
            }
            return names;
        }
    }
    /// <summary>
    /// Pixel height of the expanded drawer, changed by dragging; the fraction scales between
    /// _collapsedHeight and this.
    /// </summary>
    private float _expandedHeight = 500f;
    /// <summary>
    /// Lower bound while dragging an already-open drawer; releasing within 10 px of it collapses
    /// the drawer.
    /// </summary>
    private readonly float _minExpandedHeight = 90f;
    /// <summary>
    /// Caps the drawer at 70% of this control's height, both while dragging and when computing the
    /// effective height.
    /// </summary>
    private readonly float _maxHeightFraction = 0.7f;
    /// <summary>
    /// Recomputed in each drawer-mode Measure as the larger of the handle bar height and 32.
    /// </summary>
    private float _collapsedHeight = 32f;
    private string _searchQuery = string.Empty;
    /// <summary>
    /// One open creation popup per gradient category, keyed ordinally; a popup's OnClosed removes
    /// its entry.
    /// </summary>
    private readonly Dictionary<string, PopupRequestEventArgs> _gradientCreationEditors =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Custom gradient entries keyed by Id. FindAsset consults these before the static catalog.
    /// </summary>
    private readonly Dictionary<string, AssetCatalogEntry> _customGradients =
        new(StringComparer.Ordinal);

    public AssetsUI() : this(GradientPresetStore.Shared)
    {
    }

    /// <summary>
    /// Construction order matters. The header actions must exist before UpdateAssignButtonsEnabled
    /// touches their buttons, and both libraries are loaded before RestoreSession so a restored
    /// custom selection can be found.
    /// </summary>
    public AssetsUI(GradientPresetStore gradientStore)
    {
        _gradientStore = gradientStore;
        AnimationKey = AnimationKey.Expansion;

        _chevronIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.chevron.right.svg");
        _chevronIcon.TintColor = StyleManager.GetColor(ColorKey.IconColor);
        _chevronIcon.FixedWidth = 10;
        _chevronIcon.FixedHeight = 10;
        _chevronIcon.VerticalAlignment = VerticalAlignment.Center;
        // -90 is the collapsed orientation; the animation maps fraction 0..1 to -90..90 degrees.
        _chevronIcon.Rotation = -90f;

        var chevronButton = new Button(_chevronIcon)
        {
            FixedHeight = 22,
            FixedWidth = 22,
            Padding = new Padding(3),
            OffColor = SKColors.Transparent,
            VerticalAlignment = VerticalAlignment.Center,
        };
        chevronButton.Clicked.Subscribe(_ => Toggle());

        var titleLabel = new Label("ASSETS")
        {
            Font = LabelFont.Header2,
            IsEditable = false,
            VerticalAlignment = VerticalAlignment.Center
        };

        _handleBar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Padding = new Padding(10, 6, 10, 6),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };
        _searchField = new AssetSearchField
        {
            Placeholder = "Search",
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Every edit in the field re-runs the filter with the field's current text.
        _searchField.QueryChanged += (_, _) => ApplySearchFilter(_searchField.Text);
        _searchChrome = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            ChildAlignment = LayoutAlignment.Start,
            Spacing = 0
        };
        // Its width is reset by SyncAssignButtonsAlignment; 26 matches the outliner-open value for
        // the default grid padding.
        _assignSpacer = new Panel
        {
            FixedWidth = 26,
            FixedHeight = 1,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        _assignSelectionButton = CreateAssignButton(
            "syrarix.UI.Core.Icons.Assets_Selection.svg", "Assign to selection");
        _assignLayerButton = CreateAssignButton(
            "syrarix.UI.Core.Icons.Assets_Layer.svg", "Assign to layer");
        _assignSelectionButton.Clicked.Subscribe(_ => AssignToSelectionRequested?.Invoke());
        _assignLayerButton.Clicked.Subscribe(_ => AssignToLayerRequested?.Invoke());
        var assignButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            ChildAlignment = LayoutAlignment.Start,
        };
        assignButtons.AddChild(_assignSelectionButton);
        assignButtons.AddChild(_assignLayerButton);
        _searchChrome.AddChild(_searchField);
        _searchChrome.AddChild(_assignSpacer);
        // CreateGradientHeaderActions assigns the export, import and material-action fields, so it
        // must run before UpdateAssignButtonsEnabled on the next line dereferences them.
        _searchChrome.AddChild(CreateGradientHeaderActions(assignButtons));
        UpdateAssignButtonsEnabled();
        _handleBar.AddChild(chevronButton);
        _handleBar.AddChild(titleLabel);
        _handleBar.AddChild(_searchChrome);

        _assetGrid = new AssetGridPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            IsScrollable = true,
            AutoHideScrollbar = false,
            Padding = new Padding(LibraryInset, 4, LibraryInset, 8)
        };
        // A click on empty grid space drops the current selection.
        _assetGrid.BackgroundClicked += ClearSelection;
        // Adds one thumbnail per built-in catalog entry; custom gradient and material tiles are
        // appended later by the library refreshes.
        PopulateGrid(_assetGrid);
        _sizeBinding = new NumericalBinding
        {
            Name = "Size",
            CurrentValue = 64,
            MinValue = 40,
            MaxValue = 120,
            Increment = 1
        };
        // During RestoreSession the tile-size assignment also lands here, but PersistSession does
        // nothing until _sessionReady is set.
        _sizeBinding.PropertyChanged += (_, _) =>
        {
            _assetGrid.TileSize = (float)_sizeBinding.CurrentValue;
            PersistSession();
            NeedsLayout?.Invoke();
            MarkDirty();
        };
        _sizeSlider = new Slider(_sizeBinding.WithSliderSettingsLimits(
            40, double.PositiveInfinity, true))
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            FixedHeight = 8,
            ShowValue = false
        };
        float sliderPadding = 7f;
        var sliderRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Padding(
                LibraryInset,
                sliderPadding,
                LibraryInset,
                8),
            ChildAlignment = LayoutAlignment.Center
        };
        sliderRow.AddChild(_sizeSlider);

        var outlinerContent = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            IsScrollable = true,
            AutoHideScrollbar = false,
            Spacing = 2,
            Padding = new Padding(4, 0, 4, 6)
        };
        // Groups are stacked in fixed order: materials, objects, gradients.
        _materialsExpander = BuildGroupExpander(AssetKind.Material, outlinerContent);
        _objectsExpander = BuildGroupExpander(AssetKind.Object, outlinerContent);
        _gradientsExpander = BuildGroupExpander(AssetKind.Gradient, outlinerContent);

        var outlinerPane = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            BackgroundColor = StyleManager.GetColor(ColorKey.DialogBackground),
            CornerRadii = Radii(6, 0, 6, 6),
            Spacing = 0
        };
        outlinerPane.AddChild(outlinerContent);
        var gridPane = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Spacing = 0
        };
        gridPane.AddChild(sliderRow);
        gridPane.AddChild(_assetGrid);
        _propertiesPanel = new AssetPropertiesPanel();
        // Radii order is top-left, top-right, bottom-right, bottom-left, so the properties pane
        // has a square top-left corner while the outliner pane has a square top-right one.
        _propertiesPanel.CornerRadii = Radii(0, 6, 6, 6);
        _propertiesPanel.ThumbnailChanged += RefreshThumbnailPreview;
        _contentArea = new AssetBrowserSplit(outlinerPane, gridPane, _propertiesPanel)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // Moving or toggling a split changes the outliner's right edge, which the search field
        // width follows.
        _contentArea.SplitChanged = () =>
        {
            PersistSession();
            SyncSearchFieldWidth();
        };

        AddChild(_handleBar);
        AddChild(_contentArea);

        InitializeGradientLibrary();
        InitializeMaterialLibrary();
        // Applies the saved session last, after all tiles exist; this also marks the session
        // ready.
        RestoreSession();

        // Leaving the control while over the resize band restores the default cursor, since
        // HitTest and OnMouseMove no longer see the pointer.
        MouseLeave.Subscribe(_ =>
        {
            if (_isHoveringResizeZone)
            {
                _isHoveringResizeZone = false;
                CursorChanged?.Invoke(CursorType.Default);
            }
        });
    }

    /// <summary>
    /// Builds one collapsed group per kind. A header click either toggles expansion, when the press
    /// landed on the arrow, or selects the whole kind with no subcategory. The arrow test is taken
    /// at mouse down and read by the click handler.
    /// </summary>
    private Expander BuildGroupExpander(AssetKind kind, StackPanel parent)
    {
        var expander = new Expander(AssetCatalog.GroupLabel(kind), false)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ShowArrow = true,
        };
        expander.Header.Padding = new Padding(4, 4);
        expander.Header.OffColor = SKColors.Transparent;
        expander.Header.OffHoverColor = StyleManager.GetColor(ColorKey.ButtonOffHover);
        expander.Header.OnColor = SKColors.Transparent;
        expander.Header.OnHoverColor = StyleManager.GetColor(ColorKey.ButtonOffHover);
        expander.Content.ChildAlignment = LayoutAlignment.Start;
        expander.Content.HorizontalAlignment = HorizontalAlignment.Stretch;

        bool arrowClick = false;
        expander.Header.MouseDown.Subscribe(e => arrowClick = expander.IsArrowHit(e.Location));
        expander.Header.Clicked.Subscribe(_ =>
        {
            if (arrowClick)
            {
                expander.IsExpanded = !expander.IsExpanded;
                PersistSession();
            }
            else SelectAssetScope(kind, null);
        });
        // Any kind other than Material or Object takes the gradient group list.
        foreach (var subcategory in kind switch
        {
            AssetKind.Material => AssetCatalog.MaterialSubcategories,
            AssetKind.Object => AssetCatalog.ObjectSubcategories,
            _ => GradientAssetCatalog.Groups
        })
            AddOutlinerRow(expander, kind, subcategory);
        parent.AddChild(expander);
        return expander;
    }

    /// <summary>
    /// Each row selects its kind and subcategory when clicked and is tracked in _outlinerRows for
    /// highlighting and search.
    /// </summary>
    private void AddOutlinerRow(Expander expander, AssetKind kind, string subcategory)
    {
        var row = new AssetOutlinerRow(kind, subcategory);
        row.Button.Clicked.Subscribe(_ => SelectAssetScope(kind, subcategory));
        _outlinerRows.Add(row);
        expander.AddChild(row.Button);
    }

    private void PopulateGrid(AssetGridPanel grid)
    {
        foreach (var asset in AssetCatalog.All)
        {
            var thumb = new AssetThumbnail(asset);
            thumb.UpdatePreviewSize(grid.TileSize);
            thumb.Selected += SelectAsset;
            grid.AddChild(thumb);
        }
    }

    /// <summary>
    /// Ignores blank or unknown names; FindAsset checks custom gradients before the catalog.
    /// Gradient entries open the gradient view of the properties panel, and the other kinds open by
    /// name and kind. The assign buttons are then re-evaluated, because their enabled state depends
    /// on the selection.
    /// </summary>
    public void SelectAsset(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        var entry = FindAsset(name);
        if (entry is null) return;

        SelectedAssetName = entry.Id;
        // Tiles select by identity, names alone collide across sets.
        foreach (var child in _assetGrid.Children)
            if (child is AssetThumbnail tile)
                tile.IsSelected = string.Equals(
                    tile.AssetName, entry.Id, StringComparison.Ordinal);

        if (entry.Kind == AssetKind.Gradient)
            _propertiesPanel.ShowGradient(entry);
        else
            _propertiesPanel.ShowAsset(entry.Name, entry.Kind);

        UpdateAssignButtonsEnabled();
        PersistSession();
        NeedsLayout?.Invoke();
        MarkDirty();
    }

    /// <summary>
    /// Does nothing when nothing is selected, so repeated background clicks cost nothing. Otherwise
    /// it deselects every tile and empties the properties panel.
    /// </summary>
    public void ClearSelection()
    {
        if (SelectedAssetName is null) return;
        SelectedAssetName = null;
        foreach (var child in _assetGrid.Children)
            if (child is AssetThumbnail tile) tile.IsSelected = false;
        _propertiesPanel.Clear();
        UpdateAssignButtonsEnabled();
        PersistSession();
        NeedsLayout?.Invoke();
        MarkDirty();
    }

    /// <summary>
    /// Reloads only the first tile whose AssetName matches ordinally, then stops; it is wired to
    /// the properties panel's ThumbnailChanged event.
    /// </summary>
    private void RefreshThumbnailPreview(string name)
    {
        foreach (var child in _assetGrid.Children)
        {
            if (child is AssetThumbnail tile &&
                string.Equals(tile.AssetName, name, StringComparison.Ordinal))
            {
                tile.ReloadPreview();
                return;
            }
        }
    }

    /// <summary>
    /// A blank subcategory becomes null, meaning the whole kind. Only a concrete subcategory forces
    /// its group open. A row is lit only when both kind and subcategory match ordinally. The header
    /// swap and the filter are then refreshed for the new scope, using the current search text.
    /// </summary>
    public void SelectAssetScope(AssetKind kind, string? subcategory = null)
    {
        _selectedKind = kind;
        _selectedSubcategory = string.IsNullOrWhiteSpace(subcategory) ? null : subcategory;
        if (_selectedSubcategory is not null)
        {
            if (kind == AssetKind.Material) _materialsExpander.IsExpanded = true;
            else if (kind == AssetKind.Object) _objectsExpander.IsExpanded = true;
            else _gradientsExpander.IsExpanded = true;
        }
        foreach (var row in _outlinerRows)
        {
            bool selected = row.Kind == kind && string.Equals(
                row.Subcategory, _selectedSubcategory, StringComparison.Ordinal);
            row.Button.IsOn = selected;
        }
        UpdateGradientHeaderActions();
        ApplySearchFilter(_searchQuery);
        PersistSession();
    }

    /// <summary>
    /// Null clears the field; the filter is applied directly with whatever text the field holds
    /// afterwards.
    /// </summary>
    public void SetSearchQuery(string? query)
    {
        _searchField.SetText(query ?? string.Empty);
        ApplySearchFilter(_searchField.Text);
    }

    /// <summary>
    /// Has two modes. With a non-blank trimmed query, scope is ignored and any matching thumbnail
    /// of any kind shows. Without one, a thumbnail shows when its kind equals the selected kind and
    /// the subcategory is an all-subcategory or equal. The raw text is stored, but matching uses
    /// the trimmed form, so "  wood " is kept as typed and matched as "wood".
    /// </summary>
    private void ApplySearchFilter(string query)
    {
        _searchQuery = query ?? string.Empty;
        string normalized = _searchQuery.Trim();
        bool hasQuery = !string.IsNullOrEmpty(normalized);

        foreach (var child in _assetGrid.Children)
        {
            if (child is not AssetThumbnail thumb) continue;
            bool kindMatch = thumb.Kind == _selectedKind;
            bool subcategoryMatch = AssetCatalog.IsAllSubcategory(_selectedSubcategory) ||
                string.Equals(thumb.Subcategory, _selectedSubcategory, StringComparison.Ordinal);
            bool queryMatch = !hasQuery || thumb.MatchesSearch(normalized);
            thumb.Visible = hasQuery ? queryMatch : kindMatch && subcategoryMatch;
        }

        bool hasMatchingMaterial = false;
        bool hasMatchingObject = false;
        bool hasMatchingGradient = false;
        // Without a query every row shows. With one, a row shows only if some thumbnail of its
        // kind matches and falls in the row's subcategory, or the row is an all-subcategory row.
        // Groups with a matching row are expanded here and never collapsed.
        foreach (var row in _outlinerRows)
        {
            if (!hasQuery)
            {
                row.Button.Visible = true;
                continue;
            }

            bool matches = false;
            foreach (var child in _assetGrid.Children)
            {
                if (child is not AssetThumbnail thumb || thumb.Kind != row.Kind) continue;
                if (!thumb.MatchesSearch(normalized)) continue;
                if (!AssetCatalog.IsAllSubcategory(row.Subcategory) &&
                    !string.Equals(thumb.Subcategory, row.Subcategory, StringComparison.Ordinal)) continue;
                matches = true;
                break;
            }
            row.Button.Visible = matches;
            if (matches && row.Kind == AssetKind.Material) hasMatchingMaterial = true;
            if (matches && row.Kind == AssetKind.Object) hasMatchingObject = true;
            if (matches && row.Kind == AssetKind.Gradient) hasMatchingGradient = true;
        }

        if (hasQuery)
        {
            if (hasMatchingMaterial) _materialsExpander.IsExpanded = true;
            if (hasMatchingObject) _objectsExpander.IsExpanded = true;
            if (hasMatchingGradient) _gradientsExpander.IsExpanded = true;
        }

        // The create buttons appear only in their own scope and only when no query is active.
        _newGradientButton.Visible = _selectedKind == AssetKind.Gradient && !hasQuery;
        // Null on the first pass, which runs from the gradient library setup before the material
        // button exists.
        if (_newMaterialButton is not null)
            _newMaterialButton.Visible = _selectedKind == AssetKind.Material && !hasQuery;
        _assetGrid.MarkDirty();
        PersistSession();
        NeedsLayout?.Invoke();
        MarkDirty();
    }

    /// <summary>
    /// Restores splits, tile size and group expansion first, then the scope, then the query, and
    /// finally the selection, so each step filters against state already applied. Every
    /// PersistSession call along the way is skipped; the final call writes back the normalized
    /// state once.
    /// </summary>
    private void RestoreSession()
    {
        var session = AssetCatalog.Session;
        _contentArea.SetOutlinerFraction(session.OutlinerFraction);
        _contentArea.SetPropertiesFraction(session.PropertiesFraction);
        _contentArea.SetOutlinerExpanded(session.OutlinerExpanded, false);
        _contentArea.SetPropertiesExpanded(session.PropertiesExpanded, false);
        _sizeBinding.CurrentValue = session.TileSize;
        _materialsExpander.IsExpanded = session.MaterialsExpanded;
        _objectsExpander.IsExpanded = session.ObjectsExpanded;
        _gradientsExpander.IsExpanded = session.GradientsExpanded;
        SelectAssetScope(session.SelectedKind, session.SelectedSubcategory);
        if (!string.IsNullOrEmpty(session.SearchQuery)) SetSearchQuery(session.SearchQuery);
        if (!string.IsNullOrEmpty(session.SelectedAssetName))
            SelectAsset(session.SelectedAssetName);

        _sessionReady = true;
        PersistSession();
    }

    /// <summary>
    /// Copies the full UI state into the shared AssetCatalog.Session object on every call; it is a
    /// no-op until RestoreSession completes.
    /// </summary>
    private void PersistSession()
    {
        if (!_sessionReady) return;
        var session = AssetCatalog.Session;
        session.SelectedKind = _selectedKind;
        session.SelectedSubcategory = _selectedSubcategory;
        session.SelectedAssetName = SelectedAssetName;
        session.SearchQuery = _searchQuery;
        session.TileSize = _sizeBinding.CurrentValue;
        session.OutlinerFraction = _contentArea.OutlinerFraction;
        session.PropertiesFraction = _contentArea.PropertiesFraction;
        session.OutlinerExpanded = _contentArea.IsOutlinerExpanded;
        session.PropertiesExpanded = _contentArea.IsPropertiesExpanded;
        session.MaterialsExpanded = _materialsExpander.IsExpanded;
        session.ObjectsExpanded = _objectsExpander.IsExpanded;
        session.GradientsExpanded = _gradientsExpander.IsExpanded;
    }

    /// <summary>
    /// Starts from the current fraction, so toggling mid-animation reverses from where the drawer
    /// is. If the drawer already sits at the target, only a relayout is requested. For example,
    /// after dragging down to the collapsed height, _isExpanded is false with fraction 1; Toggle
    /// then targets 1, so nothing animates.
    /// </summary>
    public void Toggle()
    {
        _isExpanded = !_isExpanded;
        _targetFraction = _isExpanded ? 1f : 0f;
        _startFraction = _currentFraction;

        if (Math.Abs(_startFraction - _targetFraction) > 0.001f)
        {
            _animationStartTime = DateTime.Now;
            _isAnimating = true;
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
        }
        else
        {
            NeedsLayout?.Invoke();
            MarkDirty();
        }
    }

    /// <summary>
    /// Interpolates from collapsed to expanded height and clamps to the 70% cap. For example, with
    /// collapsed 32, expanded 500, fraction 0.5 and height 300, the interpolation gives 266, the
    /// cap gives 210, and the result is 210. The cap is never below the collapsed height, which
    /// keeps Math.Clamp's minimum at or under its maximum.
    /// </summary>
    private float GetEffectiveDrawerHeight()
    {
        float maxH = Math.Max(Bounds.Height * _maxHeightFraction, _collapsedHeight);
        return Math.Clamp(
            _collapsedHeight + (_currentFraction * (_expandedHeight - _collapsedHeight)),
            _collapsedHeight,
            maxH);
    }

    private float GetDrawerTop()
    {
        return Bounds.Height - GetEffectiveDrawerHeight();
    }

    /// <summary>
    /// In FillHost mode the content is measured only when both available dimensions are finite and
    /// positive, otherwise the desired size is 0. In drawer mode the handle bar is measured first
    /// so _collapsedHeight is current for Arrange, and the control claims the whole available size.
    /// </summary>
    public override void Measure(SizeF availableSize)
    {
        if (!Visible) { DesiredSize = SizeF.Empty; return; }
        if (_fillHost)
        {
            float fillWidth = IsFinitePositive(availableSize.Width) ? availableSize.Width : 0f;
            float fillHeight = IsFinitePositive(availableSize.Height) ? availableSize.Height : 0f;
            if (fillWidth > 0 && fillHeight > 0)
                _contentArea.Measure(new SizeF(fillWidth, fillHeight));
            DesiredSize = new SizeF(fillWidth, fillHeight);
            return;
        }

        _handleBar.Measure(new SizeF(availableSize.Width, float.PositiveInfinity));
        _collapsedHeight = Math.Max(_handleBar.DesiredSize.Height, 32f);
        _contentArea.Measure(new SizeF(availableSize.Width, float.PositiveInfinity));
        DesiredSize = availableSize;
    }

    /// <summary>
    /// FillHost re-measures the content at the final size and gives the handle bar an empty rect.
    /// Drawer mode stacks the handle at the drawer top and the content below it. For example, with
    /// height 800, drawer 210 and collapsed 32, the handle sits at y 590 and the content starts at
    /// 622 with height 178. The header syncs run after arranging because they read arranged bounds.
    /// </summary>
    public override void Arrange(RectangleF finalRect)
    {
        Bounds = finalRect;

        if (_fillHost)
        {
            _handleBar.Arrange(RectangleF.Empty);
            float fillWidth = Math.Max(0, Bounds.Width);
            float fillHeight = Math.Max(0, Bounds.Height);
            if (fillWidth > 0 && fillHeight > 0)
                _contentArea.Measure(new SizeF(fillWidth, fillHeight));
            _contentArea.Arrange(new RectangleF(0, 0, fillWidth, fillHeight));
            SyncSearchFieldWidth();
            SyncAssignButtonsAlignment();
            return;
        }

        float drawerHeight = GetEffectiveDrawerHeight();
        float drawerTop = Bounds.Height - drawerHeight;

        _handleBar.Arrange(new RectangleF(0, drawerTop, Bounds.Width, _collapsedHeight));

        float contentTop = drawerTop + _collapsedHeight;
        float contentHeight = Math.Max(0, drawerHeight - _collapsedHeight);
        _contentArea.Arrange(new RectangleF(
            0,
            contentTop,
            Bounds.Width,
            contentHeight));
        SyncSearchFieldWidth();
        SyncAssignButtonsAlignment();

        UpdateContentBehindPadding(drawerHeight);
    }

    /// <summary>
    /// Compares global X positions, so the result is the distance from the field's left edge to the
    /// outliner's right edge, floored at 0. Changes under half a pixel are dropped, so a settled
    /// layout does not keep requesting more passes.
    /// </summary>
    private void SyncSearchFieldWidth()
    {
        // With the outliner open, the field reaches the outliner's right edge.
        float width = CollapsedSearchWidth;
        if (_contentArea.IsOutlinerExpanded)
        {
            float assetsRight = ToGlobal(new PointF(
                _contentArea.Left.Bounds.Right, 0)).X;
            float fieldX = _searchField.ToGlobal(PointF.Empty).X;
            width = Math.Max(0, assetsRight - fieldX);
        }

        if (_searchField.FixedWidth is { } current &&
            Math.Abs(current - width) < 0.5f) return;
        _searchField.FixedWidth = width;
        NeedsLayout?.Invoke();
    }

    /// <summary>
    /// Shared factory for the 22 px header icon buttons, with the tooltip shown 5 px above; also
    /// used for the export and import buttons.
    /// </summary>
    private static Button CreateAssignButton(string iconResource, string tooltip)
    {
        var icon = Icon.FromEmbeddedResource(iconResource);
        icon.TintColor = StyleManager.GetColor(ColorKey.IconColor);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        return new Button(icon)
        {
            FixedHeight = 22,
            FixedWidth = 22,
            Padding = new Padding(3),
            VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = 4,
            TooltipText = tooltip,
            TooltipAnchor = syrarix.UI.Core.Anchor.TopCenter,
            TooltipOffset = new System.Drawing.SizeF(0f, -5f)
        };
    }

    /// <summary>
    /// Acts as the central enable refresh. The assign buttons need a non-gradient scope, a selected
    /// Material entry and a document selection. The gradient and material button states are
    /// recomputed on every call too.
    /// </summary>
    private void UpdateAssignButtonsEnabled()
    {
        if (QueryDocumentSelection is not null)
            _hasDocumentSelection = QueryDocumentSelection();
        bool canAssignMaterial = _selectedKind != AssetKind.Gradient &&
            SelectedMaterialName is not null && _hasDocumentSelection;
        _assignSelectionButton.IsEnabled = canAssignMaterial;
        _assignLayerButton.IsEnabled = canAssignMaterial;
        UpdateGradientButtonsEnabled();
        UpdateMaterialButtonsEnabled();
    }

    /// <summary>
    /// The gap is 6 when the outliner is closed. When open it is max(6, 10 + grid left padding),
    /// which is 26 with the default 16 px library inset.
    /// </summary>
    private void SyncAssignButtonsAlignment()
    {
        float gap = MinAssignGap;
        if (_contentArea.IsOutlinerExpanded)
        {
            float assetGridLeftPad = _assetGrid.Padding.Left;
            gap = Math.Max(MinAssignGap, 10f + assetGridLeftPad);
        }
        if (_assignSpacer.FixedWidth is { } current && Math.Abs(current - gap) < 0.5f) return;
        _assignSpacer.FixedWidth = gap;
        NeedsLayout?.Invoke();
    }

    /// <summary>
    /// Gives ContentBehind bottom padding equal to the drawer height, keeping its other sides.
    /// Changes under 1 px are skipped to avoid re-layout churn during animation.
    /// </summary>
    private void UpdateContentBehindPadding(float drawerHeight)
    {
        if (ContentBehind == null) return;
        float targetBottom = drawerHeight;
        if (Math.Abs(targetBottom - _lastAppliedBottomPadding) < 1f) return;
        _lastAppliedBottomPadding = targetBottom;

        var p = ContentBehind.Padding;
        ContentBehind.Padding = new Padding(p.Left, p.Top, p.Right, targetBottom);
    }

    /// <summary>
    /// FillHost draws only the content. Drawer mode clips everything to a rect with 8 px rounded
    /// top corners. It then draws an upward drop shadow from a 1 px strip at the drawer top and
    /// fills the body below the handle with the chrome color at alpha 220. Last come the handle
    /// fill, its rim stroke, the handle bar and, when the fraction is above 0.001, the content
    /// clipped to its bounds.
    /// </summary>
    public override void Draw(SKCanvas canvas)
    {
        if (!Visible) return;
        if (_fillHost)
        {
            canvas.Save();
            canvas.Translate(_contentArea.Bounds.X, _contentArea.Bounds.Y);
            _contentArea.Draw(canvas);
            canvas.Restore();
            return;
        }

        float drawerTop = GetDrawerTop();
        var chromeBase = StyleManager.GetColor(ColorKey.PanelBackground);
        // Dark themes lighten the panel color and light themes darken it, so the chrome stands
        // apart from the panel in both.
        var chrome = StyleManager.CurrentTheme.IsDarkMode
            ? StyleManager.CurrentTheme.Lighten(chromeBase, 0.12f)
            : StyleManager.CurrentTheme.Darken(chromeBase, 0.04f);
        var shadow = chrome.WithAlpha(220);
        var rim = StyleManager.CurrentTheme.IsDarkMode
            ? StyleManager.CurrentTheme.Lighten(chromeBase, 0.35f)
            : StyleManager.CurrentTheme.Darken(chromeBase, 0.15f);

        var totalRect = new SKRect(0, drawerTop, Bounds.Width, Bounds.Height);

        var clipPath = new SKRoundRect();
        clipPath.SetRectRadii(totalRect, new[]
        {
            new SKPoint(TopCornerRadius, TopCornerRadius), new SKPoint(TopCornerRadius, TopCornerRadius), new SKPoint(0, 0), new SKPoint(0, 0)
        });

        canvas.Save();
        canvas.ClipRoundRect(clipPath, SKClipOperation.Intersect, antialias: true);

        using (var shadowPaint = new SKPaint { IsAntialias = true })
        {
            shadowPaint.ImageFilter = SKImageFilter.CreateDropShadow(0f, -4f, 8f, 8f, new SKColor(0, 0, 0, 50));
            shadowPaint.Color = SKColors.Transparent;
            canvas.DrawRect(new SKRect(0, drawerTop, Bounds.Width, drawerTop + 1), shadowPaint);
        }

        using (var shadowPaint = new SKPaint { IsAntialias = true, Color = shadow })
        {
            canvas.DrawRect(new SKRect(0, drawerTop + _collapsedHeight, Bounds.Width, Bounds.Height), shadowPaint);
        }

        var handleRect = new SKRoundRect();
        handleRect.SetRectRadii(new SKRect(0, drawerTop, Bounds.Width, drawerTop + _collapsedHeight), new[]
        {
            new SKPoint(TopCornerRadius, TopCornerRadius), new SKPoint(TopCornerRadius, TopCornerRadius), new SKPoint(0, 0), new SKPoint(0, 0)
        });
        using (var handlePaint = new SKPaint { IsAntialias = true, Color = chrome })
        {
            canvas.DrawRoundRect(handleRect, handlePaint);
        }

        using (var rimPaint = new SKPaint
        {
            IsAntialias = true,
            Color = rim,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = HandleBorderThickness
        })
        {
            var rimRect = new SKRoundRect();
            rimRect.SetRectRadii(new SKRect(0, drawerTop, Bounds.Width, drawerTop + _collapsedHeight), new[]
            {
                new SKPoint(TopCornerRadius, TopCornerRadius), new SKPoint(TopCornerRadius, TopCornerRadius), new SKPoint(0, 0), new SKPoint(0, 0)
            });
            canvas.DrawRoundRect(rimRect, rimPaint);
        }

        canvas.Save();
        canvas.Translate(_handleBar.Bounds.X, _handleBar.Bounds.Y);
        _handleBar.Draw(canvas);
        canvas.Restore();

        if (_currentFraction > 0.001f)
        {
            canvas.Save();
            canvas.ClipRect(new SKRect(
                _contentArea.Bounds.X,
                _contentArea.Bounds.Y,
            _contentArea.Bounds.X + _contentArea.Bounds.Width,
                _contentArea.Bounds.Y + _contentArea.Bounds.Height), antialias: false);
            canvas.Translate(_contentArea.Bounds.X, _contentArea.Bounds.Y);
            _contentArea.Draw(canvas);
            canvas.Restore();
        }

        canvas.Restore();
    }

    /// <summary>
    /// Drawer-mode order matters. The 8 px band above the drawer top belongs to this control so a
    /// resize can start there. Points higher up pass through and reset the hover cursor. In the
    /// handle band, header controls take input except inside the resize zone. Below the handle,
    /// children are tested topmost first, and any point that none of them takes is still claimed so
    /// it does not fall through.
    /// </summary>
    protected internal override Control? HitTest(PointF localPoint)
    {
        if (!Visible) return null;

        if (_fillHost)
        {
            for (int i = Children.Count - 1; i >= 0; i--)
            {
                var child = Children[i];
                if (!child.Visible) continue;
                var childLocal = new PointF(
                    localPoint.X - child.Bounds.X,
                    localPoint.Y - child.Bounds.Y);
                var hit = child.HitTest(childLocal);
                if (hit != null) return hit;
            }
            return this;
        }

        float drawerTop = GetDrawerTop();

        if (localPoint.Y >= drawerTop - 8 && localPoint.Y < drawerTop)
            return this;

        if (localPoint.Y < drawerTop)
        {
            if (_isHoveringResizeZone)
            {
                _isHoveringResizeZone = false;
                CursorChanged?.Invoke(CursorType.Default);
            }
            return null;
        }

        if (localPoint.Y <= drawerTop + _collapsedHeight)
        {
            // Header controls (search field and action buttons) take their own input; the rest of
            // the handle toggles or resizes the drawer.
            if (!IsInResizeZone(localPoint.Y))
            {
                // Converts the point into search-chrome space by subtracting the handle bar offset
                // and then the chrome's offset inside it; a hit on the chrome's own background
                // falls back to this control.
                var chromeHit = _searchChrome.HitTest(new PointF(
                    localPoint.X - _handleBar.Bounds.X - _searchChrome.Bounds.X,
                    localPoint.Y - _handleBar.Bounds.Y - _searchChrome.Bounds.Y));
                if (chromeHit != null && chromeHit != _searchChrome) return chromeHit;
            }
            return this;
        }

        for (int i = Children.Count - 1; i >= 0; i--)
        {
            var child = Children[i];
            if (!child.Visible) continue;

            var childLocal = new PointF(
                localPoint.X - child.Bounds.X,
                localPoint.Y - child.Bounds.Y);
            var hit = child.HitTest(childLocal);
            if (hit != null) return hit;
        }

        return this;
    }

    /// <summary>
    /// Spans 8 px on each side of the drawer top, so with the top at 590 it covers 582 to 598. The
    /// top 8 px of the handle therefore resize rather than toggle.
    /// </summary>
    private bool IsInResizeZone(float y)
    {
        float drawerTop = GetDrawerTop();
        return y >= drawerTop - 8 && y <= drawerTop + 8;
    }

    protected override bool HandlesMouseDown => true;

    /// <summary>
    /// Only the left button in drawer mode. A press in the resize zone starts a captured drag from
    /// the effective height, which may be below _expandedHeight when capped. Any other press on the
    /// handle toggles the drawer.
    /// </summary>
    protected override void OnMouseDown(MouseEvent e)
    {
        if (_fillHost || e.Button != MouseButton.Left) return;

        if (IsInResizeZone(e.Location.Y))
        {
            _isDragging = true;
            _dragStartedCollapsed = !_isExpanded;
            _dragStartY = e.Location.Y;
            _dragStartHeight = GetEffectiveDrawerHeight();
            // Save current height so it can be restored after a collapse
            _expandedHeightBeforeDrag = _expandedHeight;
            CaptureMouse();
            e.Handled = true;
        }
        else
        {
            float drawerTop = GetDrawerTop();
            if (e.Location.Y <= drawerTop + _collapsedHeight)
            {
                Toggle();
                e.Handled = true;
            }
        }
    }

    protected override bool HandlesMouseMove => true;

    /// <summary>
    /// While dragging, moving up grows the drawer. For example, with a start height of 210 at y
    /// 590, moving to y 540 gives 260, then clamped to the minimum and the 70% cap. The fraction is
    /// pinned to 1 so the drawer height equals _expandedHeight directly. Without a drag, the only
    /// work is switching the cursor when crossing the resize zone.
    /// </summary>
    protected override void OnMouseMove(MouseEvent e)
    {
        if (_fillHost) return;
        if (_isDragging)
        {
            float deltaY = _dragStartY - e.Location.Y;
            float newHeight = _dragStartHeight + deltaY;
            float maxHeightPx = Bounds.Height * _maxHeightFraction;
            float minLimit = _dragStartedCollapsed ? _collapsedHeight : _minExpandedHeight;
            _expandedHeight = Math.Clamp(newHeight, minLimit, maxHeightPx);

            _currentFraction = 1f;
            _targetFraction = 1f;
            _isExpanded = _expandedHeight > _collapsedHeight + 1f;

            // With the fraction pinned to 1 this always sets 90 degrees, the expanded orientation.
            _chevronIcon.Rotation = -90f + (_currentFraction * 180f);

            NeedsLayout?.Invoke();
            MarkDirty();
            e.Handled = true;
        }
        else
        {
            bool isZone = IsInResizeZone(e.Location.Y);
            if (isZone != _isHoveringResizeZone)
            {
                _isHoveringResizeZone = isZone;
                CursorChanged?.Invoke(isZone ? CursorType.VResize : CursorType.Default);
            }
        }
    }

    protected override bool HandlesMouseUp => true;

    /// <summary>
    /// Ends the drag. A height at or below 100 (the 90 px minimum plus 10) starts a collapse
    /// animation from fraction 1. UpdateAnimation then restores the pre-drag height, so the next
    /// open returns to the earlier size.
    /// </summary>
    protected override void OnMouseUp(MouseEvent e)
    {
        if (_fillHost || !_isDragging) return;
        _isDragging = false;
        ReleaseMouse();
        e.Handled = true;

        if (_expandedHeight <= _minExpandedHeight + 10f)
        {
            _isExpanded = false;
            _targetFraction = 0f;
            _startFraction = _currentFraction;
            _animationStartTime = DateTime.Now;
            _isAnimating = true;
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
        }
    }

    protected override bool HandlesMouseWheel => true;

    /// <summary>
    /// In drawer mode wheel events are marked handled here; in FillHost mode they are left
    /// unhandled.
    /// </summary>
    protected override void OnMouseWheel(MouseEvent e)
    {
        if (!_fillHost) e.Handled = true;
    }

    /// <summary>
    /// Progress comes from wall-clock time since the animation started, divided by the effective
    /// duration and clamped to 0..1; a zero duration jumps straight to the end. For example, at 0.1
    /// s into a 0.25 s run the progress is 0.4, and the fraction becomes start + eased(0.4) ×
    /// (target − start). On completion a collapsed drawer with a near-minimum height gets its
    /// pre-drag height back.
    /// </summary>
    public override bool UpdateAnimation(float deltaTime)
    {
        bool needsMore = base.UpdateAnimation(deltaTime);
        if (!_isAnimating) return needsMore;

        double elapsed = (DateTime.Now - _animationStartTime).TotalSeconds;
        float duration = GetEffectiveDuration();
        float progress = duration > 0f ? (float)Math.Clamp(elapsed / duration, 0.0, 1.0) : 1f;

        float t = syrarix.UI.Core.Common.Helpers.ApplyEasing(progress, GetEffectiveEasing());
        _currentFraction = _startFraction + t * (_targetFraction - _startFraction);

        _chevronIcon.Rotation = -90f + (_currentFraction * 180f);
        _chevronIcon.MarkDirty();

        NeedsLayout?.Invoke();
        MarkDirty();

        bool thisNeedsMore = progress < 1.0f;
        if (!thisNeedsMore)
        {
            _isAnimating = false;
            if (!_isExpanded && _expandedHeight <= _minExpandedHeight + 10f)
                _expandedHeight = _expandedHeightBeforeDrag;
        }
        return needsMore || thisNeedsMore;
    }

    private static bool IsFinitePositive(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value) && value > 0f;
    }

    /// <summary>
    /// Corner order is top-left, top-right, bottom-right, bottom-left, with equal x and y radii.
    /// </summary>
    internal static SKPoint[] Radii(float topLeft, float topRight, float bottomRight, float bottomLeft) =>
    [
        new SKPoint(topLeft, topLeft),
        new SKPoint(topRight, topRight),
        new SKPoint(bottomRight, bottomRight),
        new SKPoint(bottomLeft, bottomLeft)
    ];

    /// <summary>
    /// Asks the host to hide each open gradient creation popup. If no handler takes a request, it
    /// disposes that editor and runs OnClosed itself, which removes the dictionary entry; hence the
    /// loop walks a ToArray snapshot. It then detaches from the store and cache events and the
    /// animation manager.
    /// </summary>
    public override void Dispose()
    {
        if (IsDisposed) return;
        foreach (var editor in _gradientCreationEditors.Values.ToArray())
        {
            var args = new PopupHideRequestEventArgs { Id = editor.Id };
            RaisePopupHideRequested(args);
            if (!args.Handled)
            {
                editor.Content.Dispose();
                editor.OnClosed?.Invoke();
            }
        }
        _gradientStore.Changed -= OnGradientLibraryChanged;
        AssetPresetCache.CustomMaterialsChanged -= OnCustomMaterialsChanged;
        AnimationManager.Unregister(this);
        base.Dispose();
    }

    public Func<string, string?>? RequestGradientExportPath { get; set; }
    public Func<IReadOnlyList<string>?>? RequestGradientImportPaths { get; set; }
    public Action<string>? GradientPresetError { get; set; }

    /// <summary>
    /// Builds both header action sets inside one swap panel. Index 0 holds the material set, which
    /// includes the assign buttons, and index 1 holds the gradient export and import pair. Export
    /// needs a selected gradient in gradient scope; the host callback supplies the path, and null
    /// cancels.
    /// </summary>
    private Control CreateGradientHeaderActions(StackPanel assignButtons)
    {
        _gradientExportButton = CreateAssignButton(
            "syrarix.UI.Core.Icons.Gradient_Export.svg", "Export");
        _gradientImportButton = CreateAssignButton(
            "syrarix.UI.Core.Icons.Gradient_Import.svg", "Import");
        _gradientExportButton.OffColor = SKColors.Transparent;
        _gradientImportButton.OffColor = SKColors.Transparent;
        _gradientExportButton.Clicked.Subscribe(_ =>
        {
            if (FindAsset(SelectedAssetName ?? "")?.Gradient is not { } gradient
                || !IsGradientScope) return;
            _gradientExportButton.CloseActivePopups();
            if (RequestGradientExportPath?.Invoke(gradient.Name) is { } path)
                ExportSelectedGradientPreset(path);
        });
        _gradientImportButton.Clicked.Subscribe(_ =>
        {
            if (!IsGradientScope) return;
            _gradientImportButton.CloseActivePopups();
            if (RequestGradientImportPaths?.Invoke() is { } paths)
                ImportGradientPresets(paths);
        });

        var gradientActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        gradientActions.AddChild(_gradientExportButton);
        gradientActions.AddChild(_gradientImportButton);

        _headerActions = new HeaderActionSwap(new BooleanBinding())
        {
            FixedWidth = 50,
            FixedHeight = 22,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        _headerActions.AddDefaultControl(CreateMaterialHeaderActions(assignButtons));
        _headerActions.AddOptionControl(gradientActions);
        return _headerActions;
    }

    private bool IsGradientScope => _selectedKind == AssetKind.Gradient;

    /// <summary>
    /// The selected subcategory normalized to a gradient group; new and imported gradients are
    /// saved into it.
    /// </summary>
    private string ActiveGradientCategory =>
        GradientAssetCatalog.NormalizeGroup(_selectedSubcategory);

    /// <summary>
    /// Closes popups owned by any header button, shows material export and import only in Material
    /// scope, and sizes the swap for four buttons (22 × 4 + 12 = 100) or two (22 × 2 + 6 = 50). It
    /// then switches to index 1 for gradients, else 0. Before the session is ready the swap is
    /// advanced with a one-second step and unregistered instead of being animated.
    /// </summary>
    private void UpdateGradientHeaderActions()
    {
        _assignSelectionButton.CloseActivePopups();
        _assignLayerButton.CloseActivePopups();
        _gradientExportButton.CloseActivePopups();
        _gradientImportButton.CloseActivePopups();
        _materialExportButton.CloseActivePopups();
        _materialImportButton.CloseActivePopups();
        _materialActions.Visible = _selectedKind == AssetKind.Material;
        _headerActions.FixedWidth = 22 *
            (_selectedKind == AssetKind.Material ? 4 : 2) +
            (_selectedKind == AssetKind.Material ? 12 : 6);
        _headerActions.NavigateTo(IsGradientScope ? 1 : 0);
        if (_headerActions.IsAnimating)
        {
            if (_sessionReady)
                AnimationManager.Register(_headerActions, true);
            else
            {
                _headerActions.UpdateAnimation(1f);
                AnimationManager.Unregister(_headerActions);
            }
        }
        UpdateAssignButtonsEnabled();
    }

    /// <summary>
    /// Export needs gradient scope and a selected gradient entry; import needs only gradient scope.
    /// </summary>
    private void UpdateGradientButtonsEnabled()
    {
        _gradientExportButton.IsEnabled = IsGradientScope &&
            FindAsset(SelectedAssetName ?? "") is { Kind: AssetKind.Gradient };
        _gradientImportButton.IsEnabled = IsGradientScope;
    }

    /// <summary>
    /// Returns false when disposed, outside gradient scope, or when the selection yields no
    /// gradient. IO, data-format and access errors are reported through GradientPresetError and
    /// also return false; other exceptions propagate.
    /// </summary>
    public bool ExportSelectedGradientPreset(string path)
    {
        if (IsDisposed || !IsGradientScope ||
            FindAsset(SelectedAssetName ?? "")?.CreateGradient() is not { } gradient)
            return false;
        try
        {
            GradientPresetStore.Export(path, gradient);
            return true;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException
            or UnauthorizedAccessException)
        {
            GradientPresetError?.Invoke(
                "Could not export gradient preset. " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// True only when the single path imported without error.
    /// </summary>
    public bool ImportGradientPreset(string path) =>
        ImportGradientPresets([path]) == 1;

    /// <summary>
    /// Saves each readable file into the active gradient category and collects failures per path.
    /// Only the last saved preset is selected afterwards. Returns the success count, so three paths
    /// with one failure return 2 and report "1 of 3". Outside gradient scope or after disposal it
    /// returns 0 without reading any files.
    /// </summary>
    public int ImportGradientPresets(IReadOnlyList<string> paths)
    {
        if (IsDisposed || !IsGradientScope) return 0;
        string category = ActiveGradientCategory;
        CustomGradientPreset? imported = null;
        var failures = new List<(string Path, string Message)>();
        foreach (string path in paths)
        {
            try { imported = _gradientStore.Save(GradientPresetStore.Import(path), category); }
            catch (Exception exception) when (exception is IOException or InvalidDataException
                or UnauthorizedAccessException) { failures.Add((path, exception.Message)); }
        }
        if (imported is not null) SelectSavedGradient(imported);
        if (failures.Count > 0)
            GradientPresetError?.Invoke(
                PresetImportError("gradient", paths.Count, failures));
        return paths.Count - failures.Count;
    }

    /// <summary>
    /// A single-path import reports just that failure's message. Otherwise it gives a count line
    /// followed by one "file name: message" line per failure, with directories stripped by
    /// Path.GetFileName.
    /// </summary>
    private static string PresetImportError(
        string kind, int total, List<(string Path, string Message)> failures)
    {
        if (total == 1)
            return $"Could not import {kind} preset. {failures[0].Message}";
        return $"Could not import {failures.Count} of {total} {kind} presets.{Environment.NewLine}" +
            string.Join(Environment.NewLine, failures.Select(failure =>
                Path.GetFileName(failure.Path) + ": " + failure.Message));
    }

    /// <summary>
    /// Clears the search first, so scope filtering rather than the query decides visibility. It
    /// then selects the preset's normalized category and the custom entry's Id.
    /// </summary>
    private void SelectSavedGradient(CustomGradientPreset preset)
    {
        if (IsDisposed) return;
        SetSearchQuery("");
        SelectAssetScope(AssetKind.Gradient,
            GradientAssetCatalog.NormalizeGroup(preset.Category));
        SelectAsset(GradientAssetCatalog.Custom(preset).Id);
    }

    /// <summary>
    /// The plus glyph follows theme icon-color changes; the handler is detached when the glyph is
    /// disposed. The button starts hidden, and the filter shows it only in gradient scope.
    /// </summary>
    private void InitializeNewGradientButton()
    {
        var glyph = new Icon(
            "<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 100 100'>" +
            "<path d='M25 50H75M50 25V75' fill='none' stroke='black' " +
            "stroke-width='5' stroke-linecap='round'/></svg>")
        {
            TintColor = StyleManager.GetColor(ColorKey.IconColor)
        };
        void updateIconColor(ColorKey key)
        {
            if (key == ColorKey.IconColor)
                glyph.TintColor = StyleManager.GetColor(key);
        }
        StyleManager.ColorChanged += updateIconColor;
        glyph.TrackDispose(() => StyleManager.ColorChanged -= updateIconColor);
        _newGradientButton = new Button(glyph)
        {
            OffColor = SKColors.Transparent,
            CornerRadius = 4,
            Padding = new Padding(4),
            TooltipText = "Create gradient",
            TooltipAnchor = Anchor.TopCenter,
            Visible = false
        };
        _newGradientButton.Clicked.Subscribe(_ => OpenNewGradientEditor());
        _assetGrid.AddChild(_newGradientButton);
    }

    /// <summary>
    /// Allows one creation editor per category. If one is already open, its request is raised again
    /// and the host's Handled answer is returned. Otherwise a new black-to-white editor selects
    /// whatever it saves and hides its own popup by id. The request is registered before raising
    /// and dropped, with the editor disposed, if no host handles it.
    /// </summary>
    public bool OpenNewGradientEditor()
    {
        if (IsDisposed || !IsGradientScope)
            return false;
        string category = ActiveGradientCategory;
        if (_gradientCreationEditors.TryGetValue(category, out var existing))
        {
            existing.Handled = false;
            RaisePopupRequested(existing);
            return existing.Handled;
        }

        var id = Guid.NewGuid();
        var gradient = new GradientBinding(new[]
        {
            new GradientStop(0, System.Drawing.Color.Black),
            new GradientStop(1, System.Drawing.Color.White)
        }, "", false);
        GradientEditorPanel? editor = null;
        editor = new GradientEditorPanel(gradient, _gradientStore, _ =>
        {
            if (editor?.SavedPreset is { } saved)
                SelectSavedGradient(saved);
        }, () => RaisePopupHideRequested(new PopupHideRequestEventArgs { Id = id }),
            category);

        var request = new PopupRequestEventArgs
        {
            Id = id,
            Content = editor,
            Resizable = true,
            Title = "Gradient Editor",
            DesiredWidth = 720,
            DesiredHeight = 196,
            RequestKeyboardFocus = true,
            Position = _newGradientButton.GetVisualPosition(),
            OnClosed = () => _gradientCreationEditors.Remove(category)
        };
        _gradientCreationEditors.Add(category, request);
        _newGradientButton.CloseActivePopups();
        RaisePopupRequested(request);
        if (!request.Handled)
        {
            _gradientCreationEditors.Remove(category);
            editor.Dispose();
        }
        return request.Handled;
    }

    /// <summary>
    /// Custom gradients take priority, then the static catalog; unknown ids give null.
    /// </summary>
    private AssetCatalogEntry? FindAsset(string id) =>
        _customGradients.GetValueOrDefault(id) ?? AssetCatalog.Find(id);

    /// <summary>
    /// Captures the thread and context before subscribing, so change events can be posted back
    /// here.
    /// </summary>
    private void InitializeGradientLibrary()
    {
        _gradientContext = System.Threading.SynchronizationContext.Current;
        _gradientThreadId = Environment.CurrentManagedThreadId;
        InitializeNewGradientButton();
        RefreshCustomGradients();
        _gradientStore.Changed += OnGradientLibraryChanged;
    }

    /// <summary>
    /// On another thread the refresh is posted to the captured context and checks disposal when it
    /// actually runs. On this thread, or with no captured context, it refreshes immediately.
    /// </summary>
    private void OnGradientLibraryChanged()
    {
        if (_gradientContext is not null && Environment.CurrentManagedThreadId != _gradientThreadId)
            _gradientContext.Post(_ =>
            {
                if (!IsDisposed) RefreshCustomGradients();
            }, null);
        else if (!IsDisposed) RefreshCustomGradients();
    }

    /// <summary>
    /// Store errors of the three handled types surface through GradientPresetError and give false.
    /// </summary>
    private bool RenameGradientPreset(Guid id, string name)
    {
        try { return _gradientStore.Rename(id, name); }
        catch (Exception exception) when (exception is IOException or InvalidDataException
                or UnauthorizedAccessException)
        {
            GradientPresetError?.Invoke("Could not rename gradient preset. " + exception.Message);
            return false;
        }
    }

    private void DeleteGradientPreset(Guid id)
    {
        try { _gradientStore.Delete(id); }
        catch (Exception exception) when (exception is IOException or InvalidDataException
                or UnauthorizedAccessException)
        {
            GradientPresetError?.Invoke("Could not delete gradient preset. " + exception.Message);
        }
    }

    /// <summary>
    /// Loads first; on a load error the existing tiles stay and the gradients group tooltip shows
    /// the message. Otherwise all old custom tiles are removed and disposed, and each preset gets a
    /// fresh entry and tile with rename and delete wired to its preset Id. Two presets mapping to
    /// one entry Id would make Add throw.
    /// </summary>
    private void RefreshCustomGradients()
    {
        IReadOnlyList<CustomGradientPreset> presets;
        try { presets = _gradientStore.Load(); }
        catch (Exception exception) when (exception is IOException or InvalidDataException
                or UnauthorizedAccessException)
        {
            _gradientsExpander.TooltipText = "Could not load custom gradients: " + exception.Message;
            return;
        }
        _gradientsExpander.TooltipText = null;
        // ToArray snapshots the matches before Children is modified inside the loop.
        foreach (var tile in _assetGrid.Children.OfType<AssetThumbnail>()
            .Where(tile => _customGradients.ContainsKey(tile.AssetName)).ToArray())
        {
            _assetGrid.Children.Remove(tile);
            tile.SetParent(null);
            tile.Dispose();
        }

        _customGradients.Clear();
        foreach (var preset in presets)
        {
            var entry = GradientAssetCatalog.Custom(preset);
            _customGradients.Add(entry.Id, entry);

            var tile = new AssetThumbnail(entry)
            {
                RenameRequested = name => RenameGradientPreset(preset.Id, name),
                DeleteRequested = () => DeleteGradientPreset(preset.Id)
            };
            tile.UpdatePreviewSize(_assetGrid.TileSize);
            tile.Selected += SelectAsset;
            _assetGrid.AddChild(tile);
        }

        // A selected custom gradient is reselected to refresh its properties if it still exists,
        // and cleared if it was removed.
        if (SelectedAssetName?.StartsWith(
                "gradient/custom/", StringComparison.Ordinal) == true)
        {
            if (_customGradients.ContainsKey(SelectedAssetName))
                SelectAsset(SelectedAssetName);
            else
                ClearSelection();
        }
        // Moves the create button to the end so it stays after the rebuilt tiles.
        _assetGrid.Children.Remove(_newGradientButton);
        _assetGrid.Children.Add(_newGradientButton);
        // Reapplying the filter sets visibility on the new tiles and on the create button.
        ApplySearchFilter(_searchQuery);
    }

    public Func<string, string?>? RequestMaterialExportPath { get; set; }
    public Func<IReadOnlyList<string>?>? RequestMaterialImportPaths { get; set; }
    public Action<string>? MaterialPresetError { get; set; }

    /// <summary>
    /// Mirrors the gradient setup. The refresh runs before the change subscription, and the
    /// button's visibility is set by the filter at the end of that refresh.
    /// </summary>
    private void InitializeMaterialLibrary()
    {
        var glyph = new Icon(
            "<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 100 100'>" +
            "<path d='M25 50H75M50 25V75' fill='none' stroke='black' " +
            "stroke-width='5' stroke-linecap='round'/></svg>")
        {
            TintColor = StyleManager.GetColor(ColorKey.IconColor)
        };
        void updateIconColor(ColorKey key)
        {
            if (key == ColorKey.IconColor)
                glyph.TintColor = StyleManager.GetColor(key);
        }
        StyleManager.ColorChanged += updateIconColor;
        glyph.TrackDispose(() => StyleManager.ColorChanged -= updateIconColor);
        _newMaterialButton = new Button(glyph)
        {
            OffColor = SKColors.Transparent,
            CornerRadius = 4,
            Padding = new Padding(4),
            TooltipText = "Create material",
            TooltipAnchor = Anchor.TopCenter
        };
        _newMaterialButton.Clicked.Subscribe(_ => AddCustomMaterial());
        _assetGrid.AddChild(_newMaterialButton);
        RefreshCustomMaterials();
        AssetPresetCache.CustomMaterialsChanged += OnCustomMaterialsChanged;
    }

    /// <summary>
    /// Reuses the context and thread captured by InitializeGradientLibrary, which the constructor
    /// runs first.
    /// </summary>
    private void OnCustomMaterialsChanged()
    {
        if (_gradientContext is not null && Environment.CurrentManagedThreadId != _gradientThreadId)
            _gradientContext.Post(_ =>
            {
                if (!IsDisposed) RefreshCustomMaterials();
            }, null);
        else if (!IsDisposed) RefreshCustomMaterials();
    }

    /// <summary>
    /// Rebuilds one tile per custom material from the cache, all under the "Custom" subcategory and
    /// named by material name. Rename and delete report the material's pre-change name through
    /// MaterialPropertiesChanged when the cache reports success. The create button is moved to the
    /// end, and a selected custom material is reselected or cleared.
    /// </summary>
    private void RefreshCustomMaterials()
    {
        foreach (var tile in _assetGrid.Children.OfType<AssetThumbnail>()
            .Where(tile => AssetPresetCache.IsCustomMaterialId(tile.AssetName)).ToArray())
        {
            _assetGrid.Children.Remove(tile);
            tile.SetParent(null);
            tile.Dispose();
        }
        foreach (var material in AssetPresetCache.Materials.Where(material => material.IsCustom))
        {
            var entry = new AssetCatalogEntry(
                material.Name, AssetKind.Material, "Custom", null);
            var tile = new AssetThumbnail(entry)
            {
                RenameRequested = name =>
                {
                    if (!AssetPresetCache.RenameCustomMaterial(material.Name, name)) return false;
                    MaterialPropertiesChanged?.Invoke(material.Name);
                    return true;
                },
                DeleteRequested = () =>
                {
                    if (AssetPresetCache.DeleteCustomMaterial(material.Name))
                        MaterialPropertiesChanged?.Invoke(material.Name);
                }
            };
            tile.UpdatePreviewSize(_assetGrid.TileSize);
            tile.Selected += SelectAsset;
            _assetGrid.AddChild(tile);
        }
        _assetGrid.Children.Remove(_newMaterialButton);
        _assetGrid.Children.Add(_newMaterialButton);
        if (AssetPresetCache.IsCustomMaterialId(SelectedAssetName))
        {
            if (AssetPresetCache.FindMaterial(SelectedAssetName) is not null)
                SelectAsset(SelectedAssetName!);
            else
                ClearSelection();
        }
        ApplySearchFilter(_searchQuery);
    }

    /// <summary>
    /// Returns null unless in Material scope; otherwise it creates the material through the cache
    /// and selects it.
    /// </summary>
    public MaterialPreset? AddCustomMaterial()
    {
        if (IsDisposed || _selectedKind != AssetKind.Material) return null;
        var material = AssetPresetCache.AddCustomMaterial();
        SelectCustomMaterial(material);
        return material;
    }

    /// <summary>
    /// Clears the search, switches to the "Custom" material subcategory, selects the material and
    /// notifies the host by name.
    /// </summary>
    private void SelectCustomMaterial(MaterialPreset material)
    {
        SetSearchQuery("");
        SelectAssetScope(AssetKind.Material, "Custom");
        SelectAsset(material.Name);
        MaterialPropertiesChanged?.Invoke(material.Name);
    }

    /// <summary>
    /// Groups the assign buttons with the material export and import pair; only the pair is hidden
    /// outside Material scope.
    /// </summary>
    private Control CreateMaterialHeaderActions(StackPanel assignButtons)
    {
        _materialExportButton = CreateAssignButton(
            "syrarix.UI.Core.Icons.Gradient_Export.svg", "Export material preset");
        _materialImportButton = CreateAssignButton(
            "syrarix.UI.Core.Icons.Gradient_Import.svg", "Import material preset");
        _materialExportButton.OffColor = _materialImportButton.OffColor = SKColors.Transparent;
        _materialExportButton.Clicked.Subscribe(_ =>
        {
            if (_selectedKind != AssetKind.Material ||
                AssetPresetCache.FindMaterial(SelectedMaterialName ?? "")
                    is not { } material) return;
            _materialExportButton.CloseActivePopups();
            if (RequestMaterialExportPath?.Invoke(material.DisplayName) is { } path)
                ExportSelectedMaterialPreset(path);
        });
        _materialImportButton.Clicked.Subscribe(_ =>
        {
            if (_selectedKind != AssetKind.Material) return;
            _materialImportButton.CloseActivePopups();
            if (RequestMaterialImportPaths?.Invoke() is { } paths)
                ImportMaterialPresets(paths);
        });
        _materialActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        _materialActions.AddChild(_materialExportButton);
        _materialActions.AddChild(_materialImportButton);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        actions.AddChild(assignButtons);
        actions.AddChild(_materialActions);
        return actions;
    }

    /// <summary>
    /// Export needs a selected material entry in Material scope; import needs only Material scope.
    /// </summary>
    private void UpdateMaterialButtonsEnabled()
    {
        _materialExportButton.IsEnabled = _selectedKind == AssetKind.Material &&
            SelectedMaterialName is not null;
        _materialImportButton.IsEnabled = _selectedKind == AssetKind.Material;
    }

    /// <summary>
    /// Looks up the material in the cache by the selected entry's name. The export button offers
    /// the material's DisplayName to the path callback.
    /// </summary>
    public bool ExportSelectedMaterialPreset(string path)
    {
        if (IsDisposed || _selectedKind != AssetKind.Material ||
            AssetPresetCache.FindMaterial(SelectedMaterialName ?? "") is not { } material)
            return false;
        try
        {
            MaterialPresetFile.Export(path, material);
            return true;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException
            or UnauthorizedAccessException)
        {
            MaterialPresetError?.Invoke(
                "Could not export material preset. " + exception.Message);
            return false;
        }
    }

    public bool ImportMaterialPreset(string path) =>
        ImportMaterialPresets([path]) == 1;

    /// <summary>
    /// Adds each readable file as a custom material under its stored custom name. Every import but
    /// the last is notified here, and the last is notified through SelectCustomMaterial, so each is
    /// notified once. For example, three files with one failure give 2 imports, the first notified
    /// directly and the second through selection, and a return of 2.
    /// </summary>
    public int ImportMaterialPresets(IReadOnlyList<string> paths)
    {
        if (IsDisposed || _selectedKind != AssetKind.Material) return 0;
        var imported = new List<MaterialPreset>();
        var failures = new List<(string Path, string Message)>();
        foreach (string path in paths)
        {
            try
            {
                var snapshot = MaterialPresetFile.Import(path);
                imported.Add(AssetPresetCache.AddCustomMaterial(snapshot.CustomName, snapshot));
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException
                or UnauthorizedAccessException) { failures.Add((path, exception.Message)); }
        }
        foreach (var material in imported.SkipLast(1))
            MaterialPropertiesChanged?.Invoke(material.Name);
        if (imported.Count > 0) SelectCustomMaterial(imported[^1]);
        if (failures.Count > 0)
            MaterialPresetError?.Invoke(
                PresetImportError("material", paths.Count, failures));
        return imported.Count;
    }

    /// <summary>
    /// While the swap animates, any point inside it hits the panel itself and mouse downs are
    /// swallowed, so buttons mid-transition cannot be pressed. Points outside its bounds return
    /// null.
    /// </summary>
    private sealed class HeaderActionSwap(BooleanBinding binding) : SwapPanel(binding)
    {
        protected internal override Control? HitTest(PointF point)
        {
            if (!Visible || !new RectangleF(PointF.Empty, Bounds.Size).Contains(point))
                return null;
            return IsAnimating ? this : base.HitTest(point);
        }

        protected override void OnMouseDown(MouseEvent e)
        {
            if (IsAnimating) e.Handled = true;
            else base.OnMouseDown(e);
        }
    }
}
