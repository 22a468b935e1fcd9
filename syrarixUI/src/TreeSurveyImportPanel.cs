/*
 * Lets the user set up the import of one or more delimited tree-survey files. Each file is read as
 * a capped sample, turned into a suggested TreeSurveyImportPlan, and kept in its own FileContext;
 * only one file, the active one, is shown at a time. RefreshAllSections pushes the active plan
 * into the dropdowns, sliders and attribute rows while _syncingUi is set, so their change handlers
 * do not write back. User edits flow the other way, through SetActive, BindConstant and the picker
 * handlers, into ActiveFile.Plan, and then RefreshStats runs. Attribute rows live only in the UI
 * until CommitActiveAttributes copies them into the plan, which happens before a file switch and
 * on Apply, which hands every plan to the callback once all of them validate.
 */
using System.ComponentModel;
using syrarix.Core.GIS;
using syrarix.Core.Geolocation;
using syrarix.Core.Tabular;
using syrarix.Data;
using syrarix.UI.Controls;
using syrarix.UI.Core;
using SkiaSharp;

namespace syrarix.UI;

public sealed class TreeSurveyImportPanel : StackPanel
{
    /// <summary>
    /// Per-file state: the sampled table, the file's full data-row count, the last read error and
    /// the plan being edited. A null Table marks a file that has never been read successfully.
    /// </summary>
    private sealed class FileContext
    {
        public DelimitedTable Table;
        public int TotalRowCount;
        public string Error;
        public TreeSurveyImportPlan Plan = new();
    }

    /// <summary>
    /// One attribute card: an editable output name, the source column it reads from, and a delete
    /// button. Picking a column replaces the name with that column's header, so a custom name must
    /// be typed after the column is chosen.
    /// </summary>
    private sealed class AttributeRow : StackPanel
    {
        private readonly Label _name;
        private readonly TextDropDown _column;
        private bool _syncingColumn;

        /// <summary>
        /// onChanged runs after a name edit ends and after every column selection. onDelete
        /// receives this row so the owner can remove it from its list.
        /// </summary>
        public AttributeRow(
            IReadOnlyList<string> columns, string name, int columnIndex, Action onChanged, Action<AttributeRow> onDelete)
        {
            Orientation = Orientation.Horizontal;
            ChildAlignment = LayoutAlignment.Start;
            Spacing = Settings.SpaceHalf;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            FixedHeight = AttributeCardHeight;
            BackgroundColor = StyleManager.GetColor(ColorKey.Surface).WithAlpha(120);
            CornerRadius = 4;
            Padding = new Padding(8, 0, 6, 0);

            _name = new Label(name)
            {
                IsEditable = true,
                Alignment = TextAlignment.Start,
                FixedWidth = 120,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Padding(0),
            };
            _name.EditingEnded += (_, _) => onChanged();

            _column = new TextDropDown {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FixedHeight = RowHeight,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _column.SetItems([.. columns]);
            // Clamps the starting column into range; for example, 7 with 5 columns gives 4. With
            // no columns, Math.Max(0, -1) gives 0. The handler below is attached only after this
            // assignment, so the initial selection cannot overwrite the supplied name through it.
            _column.SelectedIndex = Math.Clamp(columnIndex, 0, Math.Max(0, columns.Count - 1));
            // The bounds check skips the rename for a cleared selection (-1), but onChanged still
            // fires in every case.
            _column.SelectionChanged += (_, idx) => {
                if (!_syncingColumn && idx >= 0 && idx < columns.Count)
                    _name.Text = columns[idx];
                onChanged();
            };

            AddChild(_name);
            AddChild(_column);
            AddChild(CreateDeleteButton(() => onDelete(this)));
        }

        /// <summary>
        /// Builds the small tinted icon button; onClick runs on each Clicked event.
        /// </summary>
        private static Button CreateDeleteButton(Action onClick)
        {
            var icon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Modifier_Delete.svg");
            icon.FixedWidth = 8;
            icon.FixedHeight = 8;
            icon.TintColor = StyleManager.GetColor(ColorKey.Error);
            icon.VerticalAlignment = VerticalAlignment.Center;
            icon.HorizontalAlignment = HorizontalAlignment.Center;

            var button = new Button(icon) {
                FixedWidth = 20,
                FixedHeight = 20,
                VerticalAlignment = VerticalAlignment.Center,
                OffColor = SKColors.Transparent,
                Padding = new Padding(3),
                CornerRadius = 4,
            };
            button.Clicked.Subscribe(_ => onClick());
            return button;
        }

        /// <summary>
        /// Trimmed, and empty when the label text is null. CommitActiveAttributes drops rows whose
        /// name is blank.
        /// </summary>
        public string AttributeName => _name.Text?.Trim() ?? string.Empty;

        /// <summary>
        /// Never negative: a cleared dropdown (-1) reads as column 0.
        /// </summary>
        public int ColumnIndex => Math.Max(0, _column.SelectedIndex);
    }

    // Must match the Form's content width (820) so headers align with the dialog
    // divider line.
    private const float ContentWidth = 820f;
    /// <summary>
    /// Both the number of rows handed to the preview table and the cap on the "Showing N" figure in
    /// the stats line.
    /// </summary>
    private const int PreviewRowCount = 10;
    private const float AddButtonWidth = 130;
    private static readonly float RowHeight = Settings.SliderHeight;
    private const float AttributeCardHeight = 30;
    /// <summary>
    /// These labels double as identities: the picker's selection handlers tell the two
    /// non-projection options apart by comparing item.Label with these constants.
    /// </summary>
    private const string GeographicOptionLabel = "WGS84 latitude / longitude";
    private const string ModelOptionLabel = "Local coordinates";
    /// <summary>
    /// Always item 0 of the size dropdowns, so there dropdown index = column index + 1.
    /// </summary>
    private const string FixedValueLabel = "Fixed value";

    /// <summary>
    /// The array order is the delimiter dropdown's item order; OnDelimiterChanged and
    /// RefreshAllSections map between index and character through it.
    /// </summary>
    private static readonly (char Value, string Label)[] DelimiterOptions =
    [
        (',', "Comma"), (';', "Semicolon"), ('\t', "Tab"), ('|', "Pipe"), (' ', "Space"),
    ];

    private readonly double _siteLat;
    private readonly double _siteLon;
    /// <summary>
    /// Floored at 100 m in the constructor and passed to the preview computation.
    /// </summary>
    private readonly double _extentMeters;
    private readonly List<FileContext> _files = [];
    private readonly Action<List<TreeSurveyImportPlan>> _onApply;
    private readonly Action _onCancel;
    private readonly UnitBinding _meters = new() { Unit = Unit.Meter };
    /// <summary>
    /// Default sizes and slider ranges. RefreshAllSections overwrites CurrentValue with the active
    /// plan's constants whenever a file is shown.
    /// </summary>
    private readonly NumericalBinding _heightConstant = new() { CurrentValue = 12.0, MinValue = 0.5, MaxValue = 100, Unit = Unit.Meter };
    private readonly NumericalBinding _widthConstant = new() { CurrentValue = 7.2, MinValue = 0.5, MaxValue = 50, Unit = Unit.Meter };
    private readonly TextDropDown _delimiterDropDown;
    private readonly SearchDropDown _crsPicker;
    private readonly TableView _tableView;
    private readonly TextBlock _statsText;
    private readonly TextDropDown _xColumn;
    private readonly TextDropDown _yColumn;
    private readonly TextDropDown _heightColumn;
    private readonly TextDropDown _widthColumn;
    private readonly Slider _heightSlider;
    private readonly Slider _widthSlider;
    /// <summary>
    /// Holds the AttributeRow cards of the active file only; they are cleared and rebuilt from the
    /// plan on every full refresh.
    /// </summary>
    private readonly Draggable _attributes;
    /// <summary>
    /// Stays null when fewer than two files are loaded, since the selector is created only then.
    /// </summary>
    private readonly TextDropDown _fileDropDown;
    /// <summary>
    /// Index into _files. ActiveFile clamps it, so an out-of-range value still resolves to a file.
    /// </summary>
    private int _activeFileIndex;
    /// <summary>Wired by the form: recompute its size and re-center it after the content
    /// layout changes (file switched, attribute added or removed).</summary>
    public Action RequestResize { get; set; }

    /// <summary>
    /// True only while RefreshAllSections copies a plan into the controls; handlers test it so that
    /// programmatic changes are not taken as user edits.
    /// </summary>
    private bool _syncingUi;

    /// <summary>
    /// Files are loaded before any control exists, because the optional file selector needs their
    /// count and names. The controls are created empty and filled by RefreshAllSections at the end.
    /// </summary>
    public TreeSurveyImportPanel(
        IReadOnlyList<string> filePaths, double siteLat, double siteLon, double extentMeters,
        Action<List<TreeSurveyImportPlan>> onApply, Action onCancel)
    {
        _siteLat = siteLat;
        _siteLon = siteLon;
        // For example, an extent of 40 m is raised to 100 m.
        _extentMeters = Math.Max(extentMeters, 100.0);
        _onApply = onApply;
        _onCancel = onCancel;
        BackgroundColor = StyleManager.GetColor(ColorKey.Background);
        Orientation = Orientation.Vertical;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        Padding = new Padding(24, 18, 24, 18);
        Spacing = Settings.ContentSpacing;
        // The preview table and attribute rows can exceed the screen; the form
        // bounds this panel and scrolls instead of spilling past the dialog.
        IsScrollable = true;

        LoadFiles(filePaths);

        _delimiterDropDown = new TextDropDown { FixedHeight = RowHeight, FixedWidth = 150, VerticalAlignment = VerticalAlignment.Center };
        _delimiterDropDown.SetItems([.. DelimiterOptions.Select(o => o.Label)]);
        _delimiterDropDown.SelectionChanged += (_, index) => OnDelimiterChanged(index);

        _crsPicker = CreateCrsPicker();
        _crsPicker.FixedWidth = 330;
        _crsPicker.FixedHeight = RowHeight;
        _crsPicker.VerticalAlignment = VerticalAlignment.Center;

        var optionsRow = HorizontalRow();
        if (_files.Count > 1)
        {
            // One settings stack applies to every file dropped together; each
            // file previews and assigns its own columns independently.
            var fileDropDown = _fileDropDown = new TextDropDown { FixedHeight = RowHeight, FixedWidth = 220, VerticalAlignment = VerticalAlignment.Center };
            fileDropDown.SetItems([.. _files.Select(f => Path.GetFileName(f.Plan.FilePath))]);
            fileDropDown.SelectedIndex = 0;
            // Commits the current cards into the file being left before the index changes;
            // RefreshAllSections then rebuilds the cards from the new file's plan, and without the
            // commit unsaved edits would be lost. Reselecting the same file, or a change made
            // while syncing, does nothing.
            fileDropDown.SelectionChanged += (_, index) =>
            {
                if (_syncingUi || index == _activeFileIndex) return;
                CommitActiveAttributes();
                _activeFileIndex = index;
                RefreshAllSections();
            };
            optionsRow.AddChild(InlineLabel("File:", AttributeCardHeight));
            optionsRow.AddChild(fileDropDown);
            optionsRow.AddChild(new Panel { FixedWidth = 12 });
        }
        optionsRow.AddChild(InlineLabel("Delimiter:", 56));
        optionsRow.AddChild(_delimiterDropDown);
        optionsRow.AddChild(new Panel { FixedWidth = 12 });
        optionsRow.AddChild(InlineLabel("Coordinate system:", 110));
        optionsRow.AddChild(_crsPicker);
        AddChild(optionsRow);
        this.AddVerticalSpace(Settings.SpaceHalf);

        _tableView = new TableView { HorizontalAlignment = HorizontalAlignment.Stretch };
        AddChild(_tableView);

        _statsText = new TextBlock(string.Empty)
        {
            Font = LabelFont.Note,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            TextAlignment = TextAlignment.Start,
            LineHeightMultiplier = 1.3f,
        };
        AddChild(_statsText);

        this.AddVerticalSpace(Settings.SpaceSingle);
        this.AddHeaderSecondary("Location");
        _xColumn = CreateColumnDropDown();
        _yColumn = CreateColumnDropDown();
        // The selected index is stored directly as the column index, since these dropdowns list
        // only the headers.
        _xColumn.SelectionChanged += (_, idx) => SetActive(p => p.XColumn = idx);
        _yColumn.SelectionChanged += (_, idx) => SetActive(p => p.YColumn = idx);
        var locationRow = HorizontalRow();
        locationRow.AddChild(StandardLabel("X"));
        locationRow.AddChild(_xColumn);
        locationRow.AddChild(StandardLabel("Y"));
        locationRow.AddChild(_yColumn);
        AddChild(locationRow);

        this.AddVerticalSpace(Settings.SpaceSingle);
        this.AddHeaderSecondary("Size");
        _heightColumn = CreateSizeDropDown();
        _widthColumn = CreateSizeDropDown();
        _heightSlider = CreateConstantSlider(_heightConstant);
        _widthSlider = CreateConstantSlider(_widthConstant);
        // Index 0 ("Fixed value") or a cleared selection stores null, and index k stores column k
        // - 1. With headers [id, x, y, height], choosing "height" at index 4 stores HeightColumn =
        // 3.
        _heightColumn.SelectionChanged += (_, idx) =>
            OnSizeColumnChanged(idx, _heightSlider, p => p.HeightColumn = idx > 0 ? idx - 1 : null);
        _widthColumn.SelectionChanged += (_, idx) =>
            OnSizeColumnChanged(idx, _widthSlider, p => p.WidthColumn = idx > 0 ? idx - 1 : null);
        // Slider moves reach the plan through the binding's PropertyChanged event, not through the
        // slider.
        BindConstant(_heightConstant, p => p.HeightConstant = _heightConstant.CurrentValue);
        BindConstant(_widthConstant, p => p.WidthConstant = _widthConstant.CurrentValue);
        var sizeRow = HorizontalRow();
        sizeRow.AddChild(StandardLabel("Height"));
        sizeRow.AddChild(CreateSizeCell(_heightColumn, _heightSlider));
        sizeRow.AddChild(StandardLabel("Width"));
        sizeRow.AddChild(CreateSizeCell(_widthColumn, _widthSlider));
        AddChild(sizeRow);

        this.AddVerticalSpace(Settings.SpaceSingle);
        this.AddHeaderSecondary("Attributes");
        _attributes = new Draggable { HorizontalAlignment = HorizontalAlignment.Stretch, Spacing = Settings.ContentSpacing };
        AddChild(_attributes);
        var addButton = new Button("Add") {
            FixedWidth = AddButtonWidth,
            FixedHeight = RowHeight,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // A new card starts on column 0 and takes its header as its name.
        addButton.Clicked.Subscribe(_ => AddAttributeRow(0));
        AddChild(addButton);

        this.AddVerticalSpace(Settings.SpaceSingle);
        var footer = new StackPanel {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ChildAlignment = LayoutAlignment.End,
            Spacing = 8f,
        };
        var cancel = new Button("Cancel") {
            FixedWidth = 96,
            FixedHeight = AttributeCardHeight,
        };
        var apply = new Button("Import") {
            FixedWidth = 112,
            FixedHeight = AttributeCardHeight,
        };
        cancel.Clicked.Subscribe(_ => _onCancel?.Invoke());
        apply.Clicked.Subscribe(_ => Apply());
        footer.AddChild(cancel);
        footer.AddChild(apply);
        AddChild(footer);

        // Runs last because it writes into every control created above.
        RefreshAllSections();
    }

    /// <summary>The dialog content width; the form may widen within its minimum size.</summary>
    public static int PreferredDialogWidth => (int)ContentWidth + 48;

    /// <summary>
    /// Null only when no files were given.
    /// </summary>
    private FileContext ActiveFile => _files.Count > 0 ? _files[Math.Clamp(_activeFileIndex, 0, _files.Count - 1)] : null;

    /// <summary>
    /// A null path list is treated as empty. Every path gets a context even when its read fails, so
    /// the selector lists it and Apply stops on its error.
    /// </summary>
    private void LoadFiles(IReadOnlyList<string> filePaths)
    {
        foreach (var path in filePaths ?? [])
        {
            var file = new FileContext { Plan = new TreeSurveyImportPlan { FilePath = path } };
            LoadFile(file, path, null);
            _files.Add(file);
        }
    }

    /// <summary>
    /// A null delimiter lets the reader detect one; a given one forces it. A successful read
    /// replaces the plan with a fresh suggestion, so reloading discards earlier column, size and
    /// attribute edits for that file. On an exception only Error is set, and Table and Plan keep
    /// what they held; on a first load Table therefore stays null.
    /// </summary>
    private void LoadFile(FileContext context, string path, char? delimiter)
    {
        try
        {
            // The sample holds at most 200 rows, and the stats preview is computed over this
            // sample, not over the whole file.
            const int PreviewSampleCap = 200;
            context.Table = delimiter is { } d
                ? DelimitedTableReader.ReadSample(path, d, PreviewSampleCap)
                : DelimitedTableReader.ReadSample(path, PreviewSampleCap);
            context.Plan = TreeSurveyReader.CreateSuggestedPlan(context.Table, _siteLat, _siteLon);
            // ReadSample stops at the cap, so the read's own row count is not the
            // file total for anything larger than the cap.
            context.TotalRowCount = context.Table.SampleTruncated
                ? CountRows(path, context.Table.Delimiter, context.Table.HasHeaderRow)
                : context.Table.Rows.Count;
            context.Error = null;
        }
        catch (Exception ex) { context.Error = "Could not read file: " + ex.Message; }
    }

    /// <summary>Streams the file, counting data rows without holding them.</summary>
    private static int CountRows(string path, char delimiter, bool hasHeader)
    {
        try
        {
            int count = 0;
            foreach (var _ in DelimitedTableReader.ReadRows(path, delimiter, hasHeader))
                count++;
            return count;
        }
        catch { return 0; }
    }

    private static StackPanel HorizontalRow() => new() {
        Orientation = Orientation.Horizontal,
        ChildAlignment = LayoutAlignment.Start,
        Spacing = Settings.SpaceHalf,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        FixedHeight = RowHeight,
    };

    /// <summary>
    /// A cell label with a fixed width, vertically centered in the row built by
    /// HorizontalRow.
    /// </summary>
    private static Label InlineLabel(string text, float width) => new(text) {
        FixedWidth = width,
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        Alignment = TextAlignment.Start,
        IsEditable = false,
    };

    /// <summary>
    /// Uses the shared label width so the X/Y and Height/Width labels line up across rows.
    /// </summary>
    private static Label StandardLabel(string text) => InlineLabel(text, Settings.LabelWidth);

    /// <summary>A column picker: a dropdown of the file's headers.</summary>
    private static TextDropDown CreateColumnDropDown() => new() {
        HorizontalAlignment = HorizontalAlignment.Stretch,
        FixedHeight = RowHeight,
        VerticalAlignment = VerticalAlignment.Center,
        PlaceholderText = "Select column",
    };

    /// <summary>A size picker: the literal "Fixed value" plus the file's columns.</summary>
    private static TextDropDown CreateSizeDropDown() => new() {
        HorizontalAlignment = HorizontalAlignment.Stretch,
        FixedHeight = RowHeight,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>The constant-value editor that stands beside a size dropdown.</summary>
    private Slider CreateConstantSlider(NumericalBinding binding) => new(binding) {
        HorizontalAlignment = HorizontalAlignment.Stretch,
        FixedHeight = RowHeight,
        VerticalAlignment = VerticalAlignment.Center,
        DisplayUnit = _meters,
        AutoAdjustIncrement = false,
        Increment = 0.1f,
        DecimalPlaces = -1,
    };

    /// <summary>
    /// Places the size dropdown and its constant slider side by side; the slider is hidden while a
    /// column is chosen.
    /// </summary>
    private static StackPanel CreateSizeCell(Control dropdown, Control slider)
    {
        var cell = new StackPanel {
            Orientation = Orientation.Horizontal,
            ChildAlignment = LayoutAlignment.Start,
            Spacing = Settings.SpaceHalf,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FixedHeight = RowHeight,
        };
        cell.AddChild(dropdown);
        cell.AddChild(slider);
        return cell;
    }

    /// <summary>Applies an edit to the active import plan. Skipped while we are
    /// syncing the UI from the model, so populating a dropdown cannot read as the
    /// user having changed something and overwrite a good value with a bad one.</summary>
    private void SetActive(Action<TreeSurveyImportPlan> edit)
    {
        if (_syncingUi) return;
        var plan = ActiveFile?.Plan;
        if (plan == null) return;
        edit(plan);
        // Stats are recomputed after every plan edit, so preview errors and missing-coordinate
        // counts follow the latest choice.
        RefreshStats();
    }

    /// <summary>
    /// A size picker chose a column, or chose "Fixed value". The constant slider
    /// is shown only for "Fixed value".
    /// </summary>
    private void OnSizeColumnChanged(int idx, Slider slider, Action<TreeSurveyImportPlan> edit)
    {
        // idx <= 0 covers both "Fixed value" and a cleared selection. The layout request is
        // skipped while syncing because RefreshAllSections requests layout once at its end.
        slider.Visible = idx <= 0;
        if (!_syncingUi) slider.NeedsLayout?.Invoke();
        SetActive(edit);
    }

    /// <summary>Commits a constant-value slider to the plan. This must not feed back
    /// into the slider itself - it only reads the binding into the plan.</summary>
    private void BindConstant(NumericalBinding binding, Action<TreeSurveyImportPlan> edit)
    {
        // Reacts only to CurrentValue changes and ignores them while syncing, when
        // RefreshAllSections is itself setting the value from the plan. It does not refresh the
        // stats.
        PropertyChangedEventHandler handler = (_, e) =>
        {
            if (_syncingUi || e.PropertyName != nameof(NumericalBinding.CurrentValue)) return;
            var plan = ActiveFile?.Plan;
            if (plan != null) edit(plan);
        };
        binding.PropertyChanged += handler;
        // Removes the handler when the panel is disposed, so the binding stops calling into it.
        TrackDispose(() => binding.PropertyChanged -= handler);
    }

    /// <summary>
    /// Reloads only the active file with the chosen delimiter. The same-delimiter check matters
    /// because a reload replaces that file's plan with a new suggestion.
    /// </summary>
    private void OnDelimiterChanged(int optionIndex)
    {
        if (_syncingUi || optionIndex < 0 || optionIndex >= DelimiterOptions.Length) return;
        var file = ActiveFile;
        if (file == null) return;
        char newDelimiter = DelimiterOptions[optionIndex].Value;
        if (file.Table != null && file.Table.Delimiter == newDelimiter) return;
        LoadFile(file, file.Plan.FilePath, newDelimiter);
        RefreshAllSections();
    }

    // The picker offers a working set before anything is typed, then filters the full
    // catalog as the user types.
    private SearchDropDown CreateCrsPicker()
    {
        var picker = new SearchDropDown
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            RowHeight = Settings.SliderHeight,
            MaxVisibleOptions = 8,
            SearchPlaceholderText = "Search EPSG code or projection...",
            ItemsProvider = BuildCrsOptions,
            IsItemSelected = item =>
            {
                var plan = ActiveFile?.Plan;
                if (plan == null || !item.IsSelectable) return false;
                if (item.Data is CoordinateReferenceSystemInfo crs)
                    return plan.PositionMode == TreeSurveyPositionMode.ProjectedCrs
                        && plan.SourceCrsEpsgCode == crs.EpsgCode;
                if (item.Label == GeographicOptionLabel)
                    return plan.PositionMode == TreeSurveyPositionMode.GeographicColumns;
                return plan.PositionMode == TreeSurveyPositionMode.ModelCoordinates;
            },
        };
        // A CRS item sets projected mode and its EPSG code. The geographic option leaves any
        // stored EPSG code in place, while local coordinates clears it.
        picker.SelectionConfirmed += (_, item) =>
        {
            var plan = ActiveFile?.Plan;
            if (plan == null) return;
            if (item.Data is CoordinateReferenceSystemInfo crs)
            {
                plan.PositionMode = TreeSurveyPositionMode.ProjectedCrs;
                plan.SourceCrsEpsgCode = crs.EpsgCode;
            }
            else if (item.Label == GeographicOptionLabel)
            {
                plan.PositionMode = TreeSurveyPositionMode.GeographicColumns;
            }
            else
            {
                plan.PositionMode = TreeSurveyPositionMode.ModelCoordinates;
                plan.SourceCrsEpsgCode = null;
            }
            RefreshCrsSelection();
            RefreshStats();
        };
        return picker;
    }

    /// <summary>
    /// An empty query gives the two fixed options plus up to six suggested projected presets for
    /// the site. Typed text keeps the fixed options whose label contains it and appends catalog
    /// search results; the "No projections found" header appears only when nothing matched at all.
    /// </summary>
    private IEnumerable<SearchDropDownItem> BuildCrsOptions(string query)
    {
        var options = new List<SearchDropDownItem>();
        string q = query?.Trim() ?? string.Empty;
        if (q.Length == 0)
        {
            options.Add(SearchDropDownItem.Option(ModelOptionLabel));
            options.Add(SearchDropDownItem.Option(GeographicOptionLabel));
            // Keep the projected members only, one row per EPSG code.
            var recommended = CoordinateReferenceSystemCatalog.GetRecommendedPresets(_siteLat, _siteLon)
                .Where(crs => crs.IsProjected)
                .GroupBy(crs => crs.EpsgCode)
                .Select(group => group.First())
                .Take(6)
                .ToList();
            if (recommended.Count > 0)
            {
                options.Add(SearchDropDownItem.Header("Suggested"));
                options.AddRange(recommended.Select(ToCrsOption));
            }
            return options;
        }

        if (ModelOptionLabel.Contains(q, StringComparison.OrdinalIgnoreCase))
            options.Add(SearchDropDownItem.Option(ModelOptionLabel));
        // The extra alias string lets a query such as "4326" also match the geographic option.
        if (GeographicOptionLabel.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            "wgs84 4326".Contains(q, StringComparison.OrdinalIgnoreCase))
            options.Add(SearchDropDownItem.Option(GeographicOptionLabel));

        var results = CoordinateReferenceSystemCatalog.Search(q, _siteLat, _siteLon).ToList();
        if (results.Count > 0)
        {
            options.Add(SearchDropDownItem.Header("Search results"));
            options.AddRange(results.Select(ToCrsOption));
        }
        else if (options.Count == 0)
        {
            options.Add(SearchDropDownItem.Header("No projections found"));
        }
        return options;
    }

    /// <summary>
    /// The list shows the label with its region, while RefreshCrsSelection shows only DisplayLabel.
    /// The attached CRS object is what the handlers test to recognise projection items.
    /// </summary>
    private static SearchDropDownItem ToCrsOption(CoordinateReferenceSystemInfo crs) =>
        SearchDropDownItem.Option(crs.DisplayLabel + " | " + crs.Region, crs);

    /// <summary>
    /// Shows the active plan's mode in the picker. A projected plan whose EPSG code is null or
    /// absent from the catalog shows a prompt instead, and a missing file falls to the
    /// local-coordinates text.
    /// </summary>
    private void RefreshCrsSelection()
    {
        switch (ActiveFile?.Plan?.PositionMode)
        {
            case TreeSurveyPositionMode.GeographicColumns:
                _crsPicker.SetSelectedText(GeographicOptionLabel);
                break;
            case TreeSurveyPositionMode.ProjectedCrs:
                _crsPicker.SetSelectedText(
                    ActiveFile.Plan.SourceCrsEpsgCode is int epsg && CoordinateReferenceSystemCatalog.TryGetProjected(epsg, out var crs)
                        ? crs.DisplayLabel
                        : "Select coordinate system");
                break;
            default:
                _crsPicker.SetSelectedText(ModelOptionLabel);
                break;
        }
    }

    /// <summary>
    /// Does nothing when the active file has no table or no columns. The resize request is held
    /// back while syncing, because RefreshAllSections sends one at its end.
    /// </summary>
    private void AddAttributeRow(int defaultColumn, string name = null)
    {
        var file = ActiveFile;
        if (file?.Table == null || file.Table.ColumnCount == 0) return;
        int idx = Math.Clamp(defaultColumn, 0, file.Table.ColumnCount - 1);
        // Card edits only refresh the stats; they reach the plan's Attributes only through
        // CommitActiveAttributes.
        var row = new AttributeRow(file.Table.Headers, name ?? file.Table.Headers[idx], idx, RefreshStats, r =>
        {
            _attributes.Items.Remove(r);
            RefreshStats();
            NeedsLayout?.Invoke();
            RequestResize?.Invoke();
        });
        _attributes.Items.Add(row);
        NeedsLayout?.Invoke();
        MarkDirty();
        if (!_syncingUi)
            RequestResize?.Invoke();
    }

    /// <summary>
    /// Replaces the active plan's attributes with the current cards in list order, skipping cards
    /// with blank names.
    /// </summary>
    private void CommitActiveAttributes()
    {
        var file = ActiveFile;
        if (file == null) return;
        file.Plan.Attributes = _attributes.Items.OfType<AttributeRow>()
            .Where(r => !string.IsNullOrWhiteSpace(r.AttributeName))
            .Select(r => new TreeSurveyAttribute(r.AttributeName, r.ColumnIndex))
            .ToList();
    }

    /// <summary>
    /// Recreates one card per stored attribute, keeping its name and column.
    /// </summary>
    private void RebuildAttributeRows(FileContext file)
    {
        _attributes.Items.Clear();
        if (file.Table == null) return;
        foreach (var attr in file.Plan.Attributes)
            AddAttributeRow(attr.ColumnIndex, attr.Name);
    }

    /// <summary>
    /// Copies every value of the active plan into the controls with _syncingUi set, then clears it
    /// before refreshing the picker text and stats and requesting layout and resize.
    /// </summary>
    private void RefreshAllSections()
    {
        var file = ActiveFile;
        _syncingUi = true;
        if (file?.Table != null)
        {
            // Make sure the displayed delimiter reflects the detected one (if used for this file)
            int idx = Array.FindIndex(DelimiterOptions, o => o.Value == file.Table.Delimiter);
            // A delimiter that is not in DelimiterOptions gives -1, which shows as the first
            // option.
            _delimiterDropDown.SelectedIndex = Math.Max(0, idx);

            _tableView.SetData(file.Table.Headers, file.Table.Rows.Take(PreviewRowCount).ToList());
            var columns = file.Table.Headers.ToList();
            _xColumn.SetItems(columns);
            // A null column becomes -1, leaving the dropdown without a selection so its
            // placeholder shows.
            _xColumn.SelectedIndex = file.Plan.XColumn ?? -1;
            _yColumn.SetItems(columns);
            _yColumn.SelectedIndex = file.Plan.YColumn ?? -1;
            var sizeColumns = new List<string> { FixedValueLabel };
            sizeColumns.AddRange(columns);
            _heightColumn.SetItems(sizeColumns);
            // For example, HeightColumn = 2 selects index 3, and null selects "Fixed value".
            _heightColumn.SelectedIndex = file.Plan.HeightColumn is { } height ? height + 1 : 0;
            _widthColumn.SetItems(sizeColumns);
            _widthColumn.SelectedIndex = file.Plan.WidthColumn is { } width ? width + 1 : 0;
            // Set while syncing, so the BindConstant handlers ignore these assignments.
            _heightConstant.CurrentValue = file.Plan.HeightConstant;
            _widthConstant.CurrentValue = file.Plan.WidthConstant;
            _heightSlider.Visible = file.Plan.HeightColumn == null;
            _widthSlider.Visible = file.Plan.WidthColumn == null;
            RebuildAttributeRows(file);
        }
        else
        {
            // An unreadable file shows an empty table and no attribute cards.
            _tableView.SetData(Array.Empty<string>(), Array.Empty<string[]>());
            _attributes.Items.Clear();
        }
        _syncingUi = false;
        RefreshCrsSelection();
        RefreshStats();
        NeedsLayout?.Invoke();
        MarkDirty();
        RequestResize?.Invoke();
    }

    /// <summary>
    /// An unreadable file shows its stored read error. Otherwise the line reports row counts and
    /// the preview's first problem, which is either an error or the number of sampled rows without
    /// coordinates.
    /// </summary>
    private void RefreshStats()
    {
        var file = ActiveFile;
        if (file?.Table == null)
        {
            _statsText.Text = file?.Error ?? "File could not be read.";
            MarkDirty();
            return;
        }

        // For example, a 4-row file reads "Showing 4 out of 4 rows", and a 5000-row file "Showing
        // 10 out of 5000 rows."
        int previewRows = Math.Min(PreviewRowCount, file.TotalRowCount);
        var text = $"Showing {previewRows} out of {file.TotalRowCount} rows.";
        var preview = TreeSurveyReader.ComputePreview(file.Plan, file.Table.Rows, _siteLat, _siteLon, _extentMeters);
        if (!string.IsNullOrEmpty(preview.Error))
            text += " " + preview.Error;
        else if (preview.MissingPosition > 0)
            text += $" {preview.MissingPosition} of the first {preview.TotalRows} rows have no coordinates yet.";
        _statsText.Text = text;

        // Deliberately not calling NeedsLayout: a stats refresh can run on every
        // attribute-name edit, and only needs a redraw.
        MarkDirty();
    }

    /// <summary>
    /// Returns the first problem found, checking in this order: readable table, then X and Y
    /// columns, then a CRS for projected mode. Null means ready; geographic and local modes need
    /// only the X and Y columns.
    /// </summary>
    private static string ValidatePlan(FileContext file)
    {
        if (file.Table == null) return file.Error ?? "File could not be read.";
        var plan = file.Plan;
        if (plan.XColumn == null || plan.YColumn == null)
            return "Assign the X and Y location columns.";
        if (plan.PositionMode == TreeSurveyPositionMode.ProjectedCrs && plan.SourceCrsEpsgCode == null)
            return "Select the coordinate system the survey was saved in.";
        return null;
    }

    /// <summary>
    /// Commits the active cards first, so they count. Files are checked in order, and the first one
    /// that fails becomes the active file and stops the import; the callback runs only when every
    /// file passes.
    /// </summary>
    private void Apply()
    {
        CommitActiveAttributes();
        foreach (var file in _files)
        {
            if (ValidatePlan(file) != null)
            {
                // Jump to the first file that is not ready yet.
                if (_files.IndexOf(file) != _activeFileIndex)
                {
                    _activeFileIndex = _files.IndexOf(file);
                    // The index is updated first, so the selector's own handler sees an unchanged
                    // index and returns, instead of committing the current cards into the target
                    // file.
                    if (_fileDropDown != null) _fileDropDown.SelectedIndex = _activeFileIndex;
                    RefreshAllSections();
                }
                else
                    RefreshStats();
                return;
            }
        }
        // Hands over every file's plan in the order the files were given.
        _onApply?.Invoke(_files.Select(f => f.Plan).ToList());
    }
}
