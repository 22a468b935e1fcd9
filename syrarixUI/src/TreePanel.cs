/*
 * Edits the parameters of the trees selected through an adapter and writes them back in batches.
 * RefreshUI loads the first selected tree into the bindings and marks each field as varying when
 * any other tree differs from it. Binding changes reach OnBindingChanged, which applies at once
 * or, while a wired slider is in use, sends live previews and later commits them through a
 * one-shot timer. BuildUpdates merges the two sources: fields marked varying keep each tree's own
 * value, and the rest take the panel's value. _selectedTrees is re-read from the adapter after
 * every batch, so later merges start from the stored values.
 */
using System.ComponentModel;
using System.Reactive;
using Unit = syrarix.Data.Unit;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Core.GIS;
using syrarix.UI.Core;
using SkiaSharp;

namespace syrarix.UI;

/// <summary>
/// UI panel for editing GIS tree parameters (Height, Crown Width, Lift, Bulge, Complexity, Seed).
/// </summary>
public class TreePanel : StackPanel
{
    /// <summary>
    /// Every read and write of tree data in this panel goes through this adapter; the panel keeps
    /// only snapshots.
    /// </summary>
    private readonly ITreeAdapter _adapter;

    /// <summary>
    /// Set while RefreshUI writes bindings and dropdowns, so that the binding, slider and dropdown
    /// handlers ignore those programmatic changes instead of writing them back to the trees.
    /// </summary>
    private bool _isRefreshing = false;
    /// <summary>
    /// Set by the shape handler while it writes three bindings, so that they produce one Apply
    /// after the last write instead of one per binding.
    /// </summary>
    private bool _suppressBindingApply;
    /// <summary>
    /// Counts slider interactions that have started and not yet ended. A commit waits until it is
    /// zero, and it is only decremented while positive, so it never goes below zero.
    /// </summary>
    private int _sliderInteractionDepth;
    /// <summary>
    /// True from BeginDynamicPreview until EndDynamicPreviewState. While set, Apply and the label
    /// edit both route through the commit path.
    /// </summary>
    private bool _dynamicPreviewActive;
    /// <summary>
    /// Checked by CommitPendingDynamicPreview. Clearing it on cancel makes a timer callback that is
    /// already queued do nothing.
    /// </summary>
    private bool _dynamicCommitScheduled;
    /// <summary>
    /// Captured on the constructing thread. The timer fires on another thread, so commits are
    /// posted back here; when it is null the commit runs directly on the timer thread.
    /// </summary>
    private readonly SynchronizationContext? _syncContext;
    /// <summary>
    /// Created disarmed (due time and period both Infinite). Each Change arms it for a single
    /// firing.
    /// </summary>
    private readonly Timer _dynamicCommitTimer;
    /// <summary>
    /// Commit delay after an ordinary drag. For example, a 400 ms drag ends, and the batch is
    /// applied 60 ms later.
    /// </summary>
    private const int DynamicDragCommitDelayMs = 60;
    /// <summary>
    /// Longer wait used after a short press or a change with no slider held. This gives a quick
    /// follow-up interaction time to cancel the commit and extend the same preview.
    /// </summary>
    private const int DynamicInstantCommitDelayMs = 180;
    /// <summary>
    /// An interaction that ends within 50 ms of its start counts as instant. For example, a 30 ms
    /// click gets the 180 ms delay.
    /// </summary>
    private const int InstantInteractionThresholdMs = 50;

    /// <summary>
    /// Selection snapshot: ids with the parameters last read from the adapter. Varying fields copy
    /// their per-tree values from here.
    /// </summary>
    private IReadOnlyList<(Guid Id, TreeParameters Params)> _selectedTrees = Array.Empty<(Guid, TreeParameters)>();

    // Settings
    private readonly NumericalBinding _height = new() { MinValue = 0.5, MaxValue = 100, CurrentValue = 12, Unit = Unit.Meter };           // 0.5–100 m
    private readonly NumericalBinding _crownWidth = new() { MinValue = 0.5, MaxValue = 50, CurrentValue = 7.2, Unit = Unit.Meter };       // 0.5–50 m
    private readonly NumericalBinding _bulge = new() { MinValue = 0.0, MaxValue = 100, CurrentValue = 55, Unit = Unit.Percent };             // 0–100% (internal 0–1)
    private readonly NumericalBinding _complexity = new() { MinValue = 0.0, MaxValue = 100, CurrentValue = 10, Unit = Unit.Percent };        // 0–100% (internal 48–192)
    private readonly NumericalBinding _lift = new() { MinValue = 0.0, MaxValue = 100, CurrentValue = 29, Unit = Unit.Percent };              // 0–100% (internal 0–0.7)
    private readonly NumericalBinding _seed = new() { MinValue = 0, MaxValue = 99999, CurrentValue = 0 };              // Random seed
    private readonly NumericalBinding _porosity = new() { MinValue = 0.0, MaxValue = 100, CurrentValue = 20, Unit = Unit.Percent };         // 0–100% (internal 0–1)

    /// <summary>
    /// Display-unit bindings handed to the slider rows, one for metre values and one for percent
    /// values.
    /// </summary>
    private readonly UnitBinding _meters = new() { Unit = Unit.Meter };
    private readonly UnitBinding _percent = new() { Unit = Unit.Percent };
    /// <summary>
    /// Time of the most recent interaction start. OnSliderInteractionEnded uses it to choose the
    /// commit delay.
    /// </summary>
    private DateTime _sliderInteractionStartedAtUtc = DateTime.MinValue;
    /// <summary>
    /// Parameters as they were when the preview began. Every preview and the final commit are built
    /// from this list, so varying fields keep their values from before the drag.
    /// </summary>
    private IReadOnlyList<(Guid Id, TreeParameters Params)> _dynamicPreviewStart = Array.Empty<(Guid, TreeParameters)>();

    private readonly StackPanel _emptyState;
    private readonly StackPanel _editState;
    private readonly Label _countLabel;
    /// <summary>
    /// Hidden until SetMultiContextMode(true).
    /// </summary>
    private readonly Button _nextContextBtn;

    private Button? _unifyBtn;
    private TextDropDown? _shapeDropDown;
    private TextDropDown? _seasonDropDown;
    /// <summary>
    /// Crown style is held outside the numeric bindings and reaches trees only through
    /// BuildUpdates, Randomize or Unify.
    /// </summary>
    private CrownStyle _currentCrownStyle = CrownStyle.Conical;
    /// <summary>
    /// When true, each tree keeps its own crown style in merges. The shape dropdown clears it once
    /// a preset is chosen.
    /// </summary>
    private bool _styleVarying;
    // Per-selection season override in the dropdown's three-entry vocabulary:
    // 0 = Auto (clear override), 1 = Summer, 2 = Winter.
    private TreeSeason _currentSeason;
    /// <summary>
    /// True when the selected trees' Params.Season values differ, in which case merges keep each
    /// tree's season.
    /// </summary>
    private bool _seasonVarying;
    private const int SeasonAutoIndex = 0;
    private const int SeasonSummerIndex = 1;
    private const int SeasonWinterIndex = 2;

    /// <summary>
    /// Sliders wired by WireTreeSlider, kept so that Dispose can unhook the same handlers.
    /// </summary>
    private readonly List<Slider> _treeSliders = new();

    /// <summary>
    /// Builds a new list on every read, in AssetPresetCache.Trees order. Dropdown index i therefore
    /// means Trees[i], and both the shape handler and CrownStyleToPresetIndex rely on that.
    /// </summary>
    private static List<string> ShapeNames
    {
        get
        {
            var names = new List<string>(AssetPresetCache.Trees.Count);
            foreach (var preset in AssetPresetCache.Trees)
            {
                names.Add(preset.Name);
            }
            return names;
        }
    }

    /// <summary>
    /// Order must match SeasonAutoIndex, SeasonSummerIndex and SeasonWinterIndex.
    /// </summary>
    private static List<string> SeasonNames => ["Auto", "Summer", "Winter"];

    /// <summary>
    /// Invoked by RefreshUI whenever a non-empty selection is loaded.
    /// </summary>
    public Action? RequestActivate { get; set; }
    /// <summary>
    /// Invoked when the chevron button in the title row is clicked.
    /// </summary>
    public Action? RequestNextContext { get; set; }

    /// <summary>
    /// Shows or hides the next-context chevron, then marks the panel for redraw.
    /// </summary>
    public void SetMultiContextMode(bool active)
    {
        _nextContextBtn.Visible = active;
        MarkDirty();
    }

    /// <summary>
    /// Hooks the binding handler first, then builds the layout: title row, empty state, and an edit
    /// state with basic rows, buttons and the expert section. RefreshUI chooses which state is
    /// visible.
    /// </summary>
    public TreePanel(ITreeAdapter adapter, IGlobalSettings settings)
    {
        _adapter = adapter;
        // Read before anything else so that the timer callback can post commits back to the thread
        // that built the panel.
        _syncContext = SynchronizationContext.Current;
        _dynamicCommitTimer = new Timer(_ => PostDynamicCommit(), null, Timeout.Infinite, Timeout.Infinite);

        // All seven bindings share one handler. Porosity is told apart inside it by reference.
        foreach (NumericalBinding var in new[] { _height, _crownWidth, _bulge, _complexity, _lift, _seed, _porosity })
        {
            var.PropertyChanged += OnBindingChanged;
        }

        Orientation = Core.Orientation.Vertical;
        Spacing = Settings.ContentSpacing;
        DocumentationModuleSlug = "tree";

        this.AddVerticalSpace(Settings.SpaceHalf);

        var titleRow = new StackPanel { Orientation = Core.Orientation.Horizontal, ChildAlignment = Core.LayoutAlignment.Center };
        titleRow.AddChild(new Label("TREE") { Font = LabelFont.Bold, IsEditable = false });

        var nextContextIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.chevron.right.svg");
        nextContextIcon.TintColor = StyleManager.GetColor(ColorKey.ChevronIcon);
        nextContextIcon.FixedWidth = 10;
        nextContextIcon.FixedHeight = 10;
        nextContextIcon.VerticalAlignment = VerticalAlignment.Center;

        // Transparent 22×22 icon button that stays invisible until multi-context mode is switched
        // on.
        _nextContextBtn = new Button(nextContextIcon, null)
        {
            FixedHeight = 22,
            FixedWidth = 22,
            Padding = new Padding(3),
            OffColor = SKColors.Transparent,
            Visible = false
        };
        _nextContextBtn.Clicked.Subscribe(_ => RequestNextContext?.Invoke());
        titleRow.AddChild(_nextContextBtn);

        AddChild(titleRow);
        this.AddVerticalSpace(Settings.SpaceSingle);
        // Shown only when RefreshUI finds no selection; _editState is shown otherwise.
        _emptyState = new StackPanel { Orientation = Core.Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Center };
        _emptyState.AddChild(new Label("Select a tree to edit its parameters.")
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Alignment = TextAlignment.Left,
            OverrideTextColor = StyleManager.CurrentTheme.IsDarkMode ? new SKColor(160, 160, 160) : SKColors.Gray,
            Padding = new Padding(0, 10, 0, 10)
        });
        AddChild(_emptyState);

        _editState = new StackPanel { Orientation = Core.Orientation.Vertical, Spacing = Settings.ContentSpacing, Visible = false };

        _countLabel = new Label("")
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Alignment = TextAlignment.Left,
            OverrideTextColor = StyleManager.CurrentTheme.IsDarkMode ? new SKColor(160, 160, 160) : SKColors.Gray,
            Padding = new Padding(0, 2, 0, 2),
            Visible = false
        };
        _editState.AddChild(_countLabel);
        _editState.AddVerticalSpace(Settings.SpaceSingle);

        _editState.AddHeaderSecondary("Parameters");

        // ── Shape preset ─────────────────────────────────────────────────────
        _shapeDropDown = new TextDropDown
        {
            ItemsProvider = () => ShapeNames,
            SelectedIndex = 0,
            PlaceholderText = "Mixed",
            FixedHeight = Settings.SliderHeight
        };
        // Choosing a preset sets the crown style and copies the preset's bulge, lift and porosity
        // into the bindings, then applies once. For example, a preset bulge of 0.55 becomes 55%.
        // Porosity reaches the trees here through Apply's full batch, not through ApplyPorosity.
        _shapeDropDown.SelectionChanged += (_, idx) =>
        {
            // Skips programmatic changes made during refresh, and the -1 placeholder used for
            // mixed styles.
            if (_isRefreshing || idx < 0 || idx >= AssetPresetCache.Trees.Count) return;
            var preset = AssetPresetCache.Trees[idx];
            // A preset style string that does not parse as a CrownStyle falls back to Conical.
            _currentCrownStyle = Enum.TryParse<CrownStyle>(preset.CrownStyle, out CrownStyle s) ? s : CrownStyle.Conical;
            _styleVarying = false;
            _suppressBindingApply = true;
            try
            {
                _bulge.CurrentValue = BulgeToPct(preset.Bulge);
                _lift.CurrentValue = LiftToPct(preset.Lift);
                _porosity.CurrentValue = PorosityToPct(preset.Porosity);
            }
            finally
            {
                _suppressBindingApply = false;
            }
            // If a preview is still active, this commits it from its start snapshot instead of
            // applying to _selectedTrees.
            Apply();
        };
        _editState.AddDocumentedLabelAndControlsExtended("tree.parameters.shape", "Shape", _shapeDropDown);

        // ── Season override ─────────────────────────────────────────────────
        // Three-entry dropdown of the form {Auto, Summer, Winter}. Selecting
        // "Auto" clears any override on the selected tree(s); "Summer" and
        // "Winter" set a leaf-state override.
        _seasonDropDown = new TextDropDown
        {
            ItemsProvider = () => SeasonNames,
            SelectedIndex = 0,
            PlaceholderText = "Mixed",
            FixedHeight = Settings.SliderHeight
        };
        // Season choices go straight to SetSeasonOverride rather than through BuildUpdates, and
        // are ignored during refresh.
        _seasonDropDown.SelectionChanged += (_, idx) =>
        {
            if (_isRefreshing || idx < 0 || idx >= SeasonNames.Count) return;
            ApplySeasonOverride(idx);
        };
        // Height, Diameter, Lift, Bulge, Complexity are BASIC parameters
        // that sit above the foldable EXPERT section. Porosity and Season live
        // under the EXPERT section (placed at the bottom of _editState).
        _editState.AddDocumentedLabelAndSliderExtended("tree.parameters.height", "Height", _height, out Slider heightSlider, _meters, 0.1f);
        // Wiring gives each basic slider the preview-then-commit behaviour; see
        // OnSliderInteractionStarted.
        WireTreeSlider(heightSlider);

        _editState.AddDocumentedLabelAndSliderExtended("tree.parameters.diameter", "Diameter", _crownWidth, out Slider widthSlider, _meters, 0.1f);
        WireTreeSlider(widthSlider);
        _editState.AddDocumentedLabelAndSliderExtended("tree.parameters.lift", "Lift", _lift, out Slider liftSlider, _percent, 1f);
        WireTreeSlider(liftSlider);
        _editState.AddDocumentedLabelAndSliderExtended("tree.parameters.bulge", "Bulge", _bulge, out Slider bulgeSlider, _percent, 1f);
        WireTreeSlider(bulgeSlider);
        _editState.AddDocumentedLabelAndSliderExtended("tree.parameters.complexity", "Complexity", _complexity, out Slider complexitySlider, _percent, 1f);
        WireTreeSlider(complexitySlider);
        _editState.AddVerticalSpace(Settings.SpaceHalf);

        // With one tree or none, only the seed binding changes, and the binding handler applies
        // it. With several trees, each gets its own seed in a single batch, while the other fields
        // follow the same keep-or-replace rule as BuildUpdates.
        Button randomBtn = ButtonExtensions.CreateStandardButton("Randomize", _ =>
        {
            if (_selectedTrees.Count <= 1)
            {
                // The upper bound is exclusive, so the seed falls in 0–99998.
                _seed.CurrentValue = new Random().Next(0, 99999);
            }
            else
            {
                // A single generator is used for the whole loop, so the trees draw successive
                // values from one sequence.
                Random rng = new Random();
                IReadOnlyList<(Guid Id, TreeParameters Params)> selected = _selectedTrees;
                List<(Guid Id, TreeParameters Params)> updates = new List<(Guid Id, TreeParameters Params)>(selected.Count);
                for (int i = 0; i < selected.Count; i++)
                {
                    var selectedTree = selected[i];
                    Guid id = selectedTree.Item1;
                    TreeParameters p = selectedTree.Item2;

                    var randomized = new TreeParameters
                    {
                        Height = _height.IsVarying ? p.Height : _height.CurrentValue,
                        CrownWidth = _crownWidth.IsVarying ? p.CrownWidth : _crownWidth.CurrentValue,
                        Lift = _lift.IsVarying ? p.Lift : PctToLift(_lift.CurrentValue),
                        Bulge = _bulge.IsVarying ? p.Bulge : PctToBulge(_bulge.CurrentValue),
                        Complexity = _complexity.IsVarying ? p.Complexity : PctToComplexity(_complexity.CurrentValue),
                        Seed = rng.Next(0, 99999),
                        CrownStyle = _styleVarying ? p.CrownStyle : _currentCrownStyle,
                        Porosity = _porosity.IsVarying ? p.Porosity : PctToPorosity(_porosity.CurrentValue),
                        Season = _seasonVarying ? p.Season : _currentSeason
                    };
                    updates.Add((id, randomized));
                }
                // One batch for all trees, then the snapshot is refreshed so later merges see the
                // new seeds.
                _adapter.ApplyBatch(updates);
                _selectedTrees = _adapter.GetSelectedTrees();
                // The seeds now differ, so later batches keep each tree's own.
                _seed.IsVarying = true;
            }
        }).WithDocumentationId("tree.actions.randomize").WithExtendedTooltip();
        randomBtn.HorizontalAlignment = HorizontalAlignment.Center;
        _editState.AddChild(randomBtn);

        // Writes one template built from the panel's current values to every selected tree,
        // varying fields included, so all selected trees end up with identical parameters.
        _unifyBtn = ButtonExtensions.CreateStandardButton("Unify", _ =>
        {
            TreeParameters template = new TreeParameters
            {
                Height = _height.CurrentValue,
                CrownWidth = _crownWidth.CurrentValue,
                Lift = PctToLift(_lift.CurrentValue),
                Bulge = PctToBulge(_bulge.CurrentValue),
                Complexity = PctToComplexity(_complexity.CurrentValue),
                Seed = (int)_seed.CurrentValue,
                CrownStyle = _currentCrownStyle,
                Porosity = PctToPorosity(_porosity.CurrentValue),
                Season = _currentSeason
            };
            IReadOnlyList<(Guid Id, TreeParameters Params)> selected = _selectedTrees;
            List<(Guid Id, TreeParameters Params)> updates = new List<(Guid Id, TreeParameters Params)>(selected.Count);
            for (int i = 0; i < selected.Count; i++)
            {
                (Guid Id, TreeParameters Params) selectedTree = selected[i];
                updates.Add((selectedTree.Id, template));
            }
            _adapter.ApplyBatch(updates);
            _selectedTrees = _adapter.GetSelectedTrees();
        }).WithDocumentationId("tree.actions.unify");
        _unifyBtn.HorizontalAlignment = HorizontalAlignment.Center;
        // RefreshUI shows this button only when more than one tree is selected.
        _unifyBtn.Visible = false;
        _editState.AddChild(_unifyBtn);

        // ── Expert Settings foldable section ───────────────────────────────────
        // Porosity and Season live here. This sits below Height, Diameter, Lift,
        // Bulge, and Complexity rows.
        ExpertSection expertSection = new ExpertSection(settings.ExpertMode, section =>
        {
            section.AddVerticalSpace(Settings.SpaceDouble);
            section.AddHeaderSecondary("Advanced Settings");

            section.AddDocumentedLabelAndSliderExtended("tree.advanced.porosity", "Porosity", _porosity, out Slider poroSlider, _percent, 1f);

            // The dropdown was assigned earlier in this constructor, so this check passes here.
            if (_seasonDropDown != null)
            {
                section.AddDocumentedLabelAndControlsExtended("tree.advanced.season", "Season", _seasonDropDown);
            }
        });
        _editState.AddChild(expertSection);

        AddChild(_editState);
    }

    /// <summary>
    /// Re-reads the selection. If it is empty, only the empty state is shown. Otherwise the first
    /// tree's values are loaded and each other tree is compared with it. Float fields count as
    /// differing above 1e-6, while complexity, seed, style and season must match exactly.
    /// </summary>
    public void RefreshUI()
    {
        IReadOnlyList<(Guid Id, TreeParameters Params)> selected = _adapter.GetSelectedTrees();

        if (selected.Count == 0)
        {
            _selectedTrees = Array.Empty<(Guid, TreeParameters)>();
            _emptyState.Visible = true;
            _editState.Visible = false;
        }
        else
        {
            _selectedTrees = selected;
            TreeParameters first = selected[0].Params;

            if (selected.Count == 1)
            {
                _countLabel.Visible = false;
            }
            else
            {
                _countLabel.Text = $"{selected.Count} Trees Selected";
                _countLabel.Visible = true;
            }

            // Every binding and dropdown write below would otherwise reach the handlers and be
            // applied back to the trees.
            _isRefreshing = true;

            _styleVarying = false;
            _seasonVarying = false;
            _height.CurrentValue = first.Height;
            _crownWidth.CurrentValue = first.CrownWidth;
            _lift.CurrentValue = LiftToPct(first.Lift);
            _bulge.CurrentValue = BulgeToPct(first.Bulge);
            _currentCrownStyle = first.CrownStyle;
            if (_shapeDropDown != null)
            {
                // Shows the first preset whose style name matches, or preset 0 when none does. The
                // -1 set later overrides this for mixed styles.
                _shapeDropDown.SelectedIndex = CrownStyleToPresetIndex(first.CrownStyle);
            }
            _currentSeason = first.Season;
            if (_seasonDropDown != null)
            {
                // The dropdown reflects the adapter's override state, while _currentSeason holds
                // Params.Season; the two are read separately.
                _seasonDropDown.SelectedIndex = ResolveSeasonOverrideDropdownIndex(selected);
            }
            _complexity.CurrentValue = ComplexityToPct(first.Complexity);
            // The cast to uint before the modulo keeps the displayed seed inside 0–99998. For
            // example, a seed of -1 becomes 4294967295, which shows as 10245, and 100000 shows as
            // 1.
            _seed.CurrentValue = (uint)first.Seed % 99999u;
            _porosity.CurrentValue = PorosityToPct(first.Porosity);
            // Cleared before the comparison loop, which only ever sets them.
            _height.IsVarying = false;
            _crownWidth.IsVarying = false;
            _lift.IsVarying = false;
            _bulge.IsVarying = false;
            _complexity.IsVarying = false;
            _seed.IsVarying = false;
            _porosity.IsVarying = false;

            if (selected.Count > 1)
            {
                bool anyVaryingStyle = false;
                bool anyVaryingSeason = false;

                // Starts at 1 because every tree is compared with the first.
                for (int i = 1; i < selected.Count; i++)
                {
                    TreeParameters p = selected[i].Params;
                    if (Math.Abs(p.Height - first.Height) > 0.000001) _height.IsVarying = true;
                    if (Math.Abs(p.CrownWidth - first.CrownWidth) > 0.000001) _crownWidth.IsVarying = true;
                    if (Math.Abs(p.Lift - first.Lift) > 0.000001) _lift.IsVarying = true;
                    if (Math.Abs(p.Bulge - first.Bulge) > 0.000001) _bulge.IsVarying = true;
                    if (p.Complexity != first.Complexity) _complexity.IsVarying = true;
                    if (p.Seed != first.Seed) _seed.IsVarying = true;
                    if (Math.Abs(p.Porosity - first.Porosity) > 0.000001) _porosity.IsVarying = true;
                    if (p.CrownStyle != first.CrownStyle) anyVaryingStyle = true;
                    if (p.Season != first.Season) anyVaryingSeason = true;
                }

                _styleVarying = anyVaryingStyle;
                if (anyVaryingStyle && _shapeDropDown != null)
                {
                    // -1 makes the dropdown show its "Mixed" placeholder.
                    _shapeDropDown.SelectedIndex = -1;
                }

                // Only Params.Season is compared here; the dropdown's mixed state comes from the
                // overrides.
                _seasonVarying = anyVaryingSeason;
            }

            _isRefreshing = false;

            if (_unifyBtn != null)
            {
                _unifyBtn.Visible = selected.Count > 1;
            }

            _emptyState.Visible = false;
            _editState.Visible = true;
            RequestActivate?.Invoke();
        }

        // Runs for both empty and non-empty selections, so the panel redraws and relayouts after
        // either change.
        MarkDirty();
        NeedsLayout?.Invoke();
    }

    /// <summary>
    /// Unhooks every handler added in the constructor and in WireTreeSlider, stops and disposes the
    /// timer, and ends any preview before the base dispose.
    /// </summary>
    public override void Dispose()
    {
        foreach (NumericalBinding var in new[] { _height, _crownWidth, _bulge, _complexity, _lift, _seed, _porosity })
        {
            var.PropertyChanged -= OnBindingChanged;
        }

        foreach (Slider slider in _treeSliders)
        {
            slider.InteractionStarted -= OnSliderInteractionStarted;
            slider.InteractionEnded -= OnSliderInteractionEnded;
            slider.LabelEditCommitted -= OnSliderLabelEditCommitted;
        }

        CancelPendingDynamicCommit();
        _dynamicCommitTimer.Dispose();
        EndDynamicPreviewState();

        base.Dispose();
    }

    /// <summary>
    /// Only CurrentValue changes count. Refresh writes and preset writes are ignored; porosity is
    /// applied on its own; other changes preview while a slider is held or a preview is open;
    /// everything else is applied at once.
    /// </summary>
    private void OnBindingChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
        {
            return;
        }

        if (_isRefreshing)
        {
            return;
        }

        if (_suppressBindingApply)
        {
            return;
        }

        // Porosity sends only its own field, so it never enters the preview path.
        if (ReferenceEquals(sender, _porosity))
        {
            ApplyPorosity();
            return;
        }

        if (_sliderInteractionDepth > 0 || _dynamicPreviewActive)
        {
            PreviewDynamic();
            // A change with no slider held but a preview still open, such as one arriving after
            // release, schedules the longer commit delay.
            if (_dynamicPreviewActive && _sliderInteractionDepth == 0)
            {
                ScheduleDynamicCommit(DynamicInstantCommitDelayMs);
            }
            return;
        }

        Apply();
    }

    /// <summary>
    /// Registers the slider for unhooking in Dispose and attaches the three interaction handlers.
    /// </summary>
    private void WireTreeSlider(Slider slider)
    {
        _treeSliders.Add(slider);
        slider.InteractionStarted += OnSliderInteractionStarted;
        slider.InteractionEnded += OnSliderInteractionEnded;
        slider.LabelEditCommitted += OnSliderLabelEditCommitted;
    }

    /// <summary>
    /// Any start cancels a pending commit, so a quick second drag continues the same preview. Only
    /// the first start at depth zero with no open preview begins a new one.
    /// </summary>
    private void OnSliderInteractionStarted(object? sender, EventArgs e)
    {
        if (_isRefreshing)
        {
            return;
        }

        CancelPendingDynamicCommit();
        _sliderInteractionStartedAtUtc = DateTime.UtcNow;
        _sliderInteractionDepth++;
        if (_sliderInteractionDepth > 1)
        {
            return;
        }

        // Reusing the open preview keeps the original start snapshot, so the eventual commit still
        // builds from the values before the first drag.
        if (_dynamicPreviewActive)
        {
            return;
        }

        // Uses the cached selection when there is one, falling back to asking the adapter.
        _dynamicPreviewStart = _selectedTrees.Count > 0 ? _selectedTrees : _adapter.GetSelectedTrees();
        // With nothing selected, no preview starts and later changes simply call Apply.
        if (_dynamicPreviewStart.Count == 0)
        {
            return;
        }

        _adapter.BeginDynamicPreview(_dynamicPreviewStart);
        _dynamicPreviewActive = true;
    }

    /// <summary>
    /// When the last held slider is released with a preview open, the commit is scheduled. The
    /// delay depends on how long ago the latest interaction started.
    /// </summary>
    private void OnSliderInteractionEnded(object? sender, EventArgs e)
    {
        if (_sliderInteractionDepth > 0)
        {
            _sliderInteractionDepth--;
        }
        if (_sliderInteractionDepth > 0 || !_dynamicPreviewActive)
        {
            return;
        }

        double elapsed = (DateTime.UtcNow - _sliderInteractionStartedAtUtc).TotalMilliseconds;
        ScheduleDynamicCommit(elapsed <= InstantInteractionThresholdMs ? DynamicInstantCommitDelayMs : DynamicDragCommitDelayMs);
    }

    /// <summary>
    /// An edit typed into a slider label commits immediately. An unchanged value ends the preview
    /// without applying anything, and a changed one with no preview takes the normal Apply path.
    /// </summary>
    private void OnSliderLabelEditCommitted(object? sender, SliderLabelEditCommittedEventArgs e)
    {
        if (_isRefreshing)
        {
            return;
        }

        CancelPendingDynamicCommit();
        if (!e.ValueChanged)
        {
            EndDynamicPreviewState();
            return;
        }

        if (_dynamicPreviewActive)
        {
            // Sets the flag that CommitPendingDynamicPreview requires, because
            // CancelPendingDynamicCommit just cleared it.
            _dynamicCommitScheduled = true;
            CommitPendingDynamicPreview();
            return;
        }

        Apply();
    }

    /// <summary>
    /// Re-arming replaces any earlier due time, so only the latest schedule fires.
    /// </summary>
    private void ScheduleDynamicCommit(int delayMs)
    {
        _dynamicCommitScheduled = true;
        _dynamicCommitTimer.Change(delayMs, Timeout.Infinite);
    }

    private void CancelPendingDynamicCommit()
    {
        _dynamicCommitScheduled = false;
        _dynamicCommitTimer.Change(Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>
    /// Runs on a timer thread; see _syncContext.
    /// </summary>
    private void PostDynamicCommit()
    {
        SynchronizationContext? syncContext = _syncContext;
        if (syncContext is not null)
        {
            syncContext.Post(_ => CommitPendingDynamicPreview(), null);
            return;
        }

        CommitPendingDynamicPreview();
    }

    /// <summary>
    /// Does nothing if the commit was cancelled, a slider is still held, or no preview is open.
    /// When it does run, the preview ends even if ApplyBatch throws.
    /// </summary>
    private void CommitPendingDynamicPreview()
    {
        if (!_dynamicCommitScheduled || _sliderInteractionDepth > 0 || !_dynamicPreviewActive)
        {
            return;
        }

        // Cleared before applying so that a second queued callback finds nothing to do.
        _dynamicCommitScheduled = false;
        // Built from the start snapshot, not from _selectedTrees.
        List<(Guid Id, TreeParameters Params)> updates = BuildUpdates(_dynamicPreviewStart);
        try
        {
            _adapter.ApplyBatch(updates);
            _selectedTrees = _adapter.GetSelectedTrees();
        }
        finally
        {
            EndDynamicPreviewState();
        }
    }

    /// <summary>
    /// Always calls the adapter's EndDynamicPreview, then resets the local preview state.
    /// </summary>
    private void EndDynamicPreviewState()
    {
        _adapter.EndDynamicPreview();
        _dynamicPreviewActive = false;
        _dynamicPreviewStart = Array.Empty<(Guid, TreeParameters)>();
    }

    /// <summary>
    /// Sends the merged values to the adapter as a preview; only CommitPendingDynamicPreview
    /// applies them.
    /// </summary>
    private void PreviewDynamic()
    {
        if (!_dynamicPreviewActive || _dynamicPreviewStart.Count == 0)
        {
            return;
        }

        _adapter.PreviewDynamicBatch(BuildUpdates(_dynamicPreviewStart));
    }

    // Value mappings:
    // Complexity (internal): 48 to 192  → UI 0 to 100%
    // Lift (internal):       0.0 to 0.7 → UI 0 to 100%
    // Bulge (internal):      0.0 to 1.0 → UI 0 to 100%
    // Porosity (internal):   0.0 to 1.0 → UI 0 to 100%

    private static double ComplexityToPct(double complexity) => (complexity - 48.0) / 144.0 * 100.0;
    /// <summary>
    /// Rounds to the nearest integer, so round trips are not exact. For example, 10% gives 48 +
    /// 14.4 = 62.4, stored as 62, which reads back as about 9.72%.
    /// </summary>
    private static int PctToComplexity(double pct) => (int)Math.Round(48.0 + pct / 100.0 * 144.0);

    /// <summary>
    /// Scales 0–0.7 to 0–100%, so the default 29% stores a lift of 0.203.
    /// </summary>
    private static double LiftToPct(double lift) => lift / 0.7 * 100.0;
    private static double PctToLift(double pct) => pct / 100.0 * 0.7;

    /// <summary>
    /// Bulge is stored as a 0–1 fraction and shown as a percentage.
    /// </summary>
    private static double BulgeToPct(double bulge) => bulge * 100.0;
    private static double PctToBulge(double pct) => pct / 100.0;

    /// <summary>
    /// Porosity uses the same fraction-to-percent scaling as bulge.
    /// </summary>
    private static double PorosityToPct(double porosity) => porosity * 100.0;
    private static double PctToPorosity(double pct) => pct / 100.0;

    /// <summary>
    /// Compares the enum's name with each preset's CrownStyle string and returns the first match,
    /// or 0 when no preset matches.
    /// </summary>
    private static int CrownStyleToPresetIndex(CrownStyle style)
    {
        string styleName = style.ToString();
        for (int i = 0; i < AssetPresetCache.Trees.Count; i++)
        {
            if (AssetPresetCache.Trees[i].CrownStyle == styleName) return i;
        }
        return 0;
    }

    // Translates the three-entry dropdown selection (Auto/Summer/Winter) into
    // the nullable TreeSeason? override expected by the adapter, then pushes
    // the override onto every selected tree.
    private void ApplySeasonOverride(int idx)
    {
        // Any index other than Summer or Winter, including Auto, clears the override.
        TreeSeason? overrideValue = idx switch
        {
            SeasonSummerIndex => TreeSeason.Summer,    // Summer
            SeasonWinterIndex => TreeSeason.Winter,    // Winter
            _ => (TreeSeason?)null                     // Auto → clear override
        };

        // With no selection there are no ids, so nothing is sent to the adapter.
        if (_selectedTrees.Count == 0) return;

        List<Guid> ids = new List<Guid>(_selectedTrees.Count);
        for (int i = 0; i < _selectedTrees.Count; i++) ids.Add(_selectedTrees[i].Id);
        _adapter.SetSeasonOverride(ids, overrideValue);
    }

    // Reads the per-tree season overrides and translates them back into the
    // dropdown vocabulary.
    // Returns -1 (placeholder) when trees disagree, 0 (Auto) when all are unset,
    // 1 (Summer) when all are Summer, 2 (Winter) when all are Winter.
    private int ResolveSeasonOverrideDropdownIndex(IReadOnlyList<(Guid Id, TreeParameters Params)> trees)
    {
        // An empty selection, or an empty override list, shows Auto.
        if (trees.Count == 0) return SeasonAutoIndex;

        List<Guid> ids = new List<Guid>(trees.Count);
        for (int i = 0; i < trees.Count; i++) ids.Add(trees[i].Id);

        IReadOnlyList<TreeSeason?> overrides = _adapter.GetSeasonOverrides(ids);
        if (overrides.Count == 0) return SeasonAutoIndex;

        TreeSeason? first = overrides[0];
        for (int i = 1; i < overrides.Count; i++)
        {
            // Both null = Auto; both Summer = Summer; both Winter = Winter; otherwise mixed.
            if (overrides[i] != first) return -1;
        }
        // All overrides are equal at this point, so the first one decides the index.
        return OverrideToDropdownIndex(first);
    }

    /// <summary>
    /// Null, and any season other than Summer or Winter, map to Auto.
    /// </summary>
    private static int OverrideToDropdownIndex(TreeSeason? value) => value switch
    {
        TreeSeason.Summer => SeasonSummerIndex,
        TreeSeason.Winter => SeasonWinterIndex,
        _ => SeasonAutoIndex
    };

    /// <summary>
    /// Writes the merged panel values to every selected tree, then refreshes the snapshot.
    /// </summary>
    private void Apply()
    {
        if (_selectedTrees.Count == 0)
        {
            return;
        }

        // An open preview is committed instead, so the batch is built from the values before the
        // drag and the preview is closed.
        if (_dynamicPreviewActive)
        {
            _dynamicCommitScheduled = true;
            CommitPendingDynamicPreview();
            return;
        }

        List<(Guid Id, TreeParameters Params)> updates = BuildUpdates(_selectedTrees);

        _adapter.ApplyBatch(updates);
        _selectedTrees = _adapter.GetSelectedTrees();
    }

    /// <summary>
    /// Every selected tree gets the same porosity regardless of the porosity varying flag, and no
    /// other field is sent.
    /// </summary>
    private void ApplyPorosity()
    {
        if (_selectedTrees.Count == 0)
        {
            return;
        }

        double porosity = PctToPorosity(_porosity.CurrentValue);
        List<(Guid Id, double Porosity)> updates = new List<(Guid Id, double Porosity)>(_selectedTrees.Count);
        for (int i = 0; i < _selectedTrees.Count; i++)
        {
            updates.Add((_selectedTrees[i].Id, porosity));
        }

        _adapter.ApplyPorosityBatch(updates);
        _selectedTrees = _adapter.GetSelectedTrees();
    }

    /// <summary>
    /// Reads every flag and template value once before the loop. For example, with two trees of
    /// heights 10 and 14 (height varying) and lift set to 50%, both keep their own heights and both
    /// get lift 0.35.
    /// </summary>
    private List<(Guid Id, TreeParameters Params)> BuildUpdates(IReadOnlyList<(Guid Id, TreeParameters Params)> trees)
    {
        bool isHeightVarying = _height.IsVarying;
        bool isWidthVarying = _crownWidth.IsVarying;
        bool isLiftVarying = _lift.IsVarying;
        bool isBulgeVarying = _bulge.IsVarying;
        bool isComplexVarying = _complexity.IsVarying;
        bool isSeedVarying = _seed.IsVarying;
        bool isPoroVarying = _porosity.IsVarying;
        bool isSeasonVarying = _seasonVarying;

        double templateHeight = _height.CurrentValue;
        double templateWidth = _crownWidth.CurrentValue;
        double templateLift = PctToLift(_lift.CurrentValue);
        double templateBulge = PctToBulge(_bulge.CurrentValue);
        double templatePoro = PctToPorosity(_porosity.CurrentValue);
        int templateComplex = PctToComplexity(_complexity.CurrentValue);
        int templateSeed = (int)_seed.CurrentValue;
        CrownStyle templateStyle = _currentCrownStyle;
        // The style flag comes from the dropdown state, not from a binding.
        bool styleVarying = _styleVarying;
        TreeSeason templateSeason = _currentSeason;

        List<(Guid Id, TreeParameters Params)> updates = new List<(Guid Id, TreeParameters Params)>(trees.Count);
        for (int i = 0; i < trees.Count; i++)
        {
            (Guid Id, TreeParameters Params) selectedTree = trees[i];
            Guid id = selectedTree.Id;
            TreeParameters p = selectedTree.Params;
            updates.Add((id, new TreeParameters
            {
                Height = isHeightVarying ? p.Height : templateHeight,
                CrownWidth = isWidthVarying ? p.CrownWidth : templateWidth,
                Lift = isLiftVarying ? p.Lift : templateLift,
                Bulge = isBulgeVarying ? p.Bulge : templateBulge,
                Complexity = isComplexVarying ? p.Complexity : templateComplex,
                Seed = isSeedVarying ? p.Seed : templateSeed,
                CrownStyle = styleVarying ? p.CrownStyle : templateStyle,
                Porosity = isPoroVarying ? p.Porosity : templatePoro,
                Season = isSeasonVarying ? p.Season : templateSeason
            }));
        }

        // One entry per input tree, in the same order as the input list.
        return updates;
    }
}
