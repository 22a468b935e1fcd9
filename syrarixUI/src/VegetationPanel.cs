using System;
using System.Collections.Generic;
using System.Threading;
using syrarix.Core.GIS;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Controls;
using syrarix.UI.Core;
using Orientation = syrarix.UI.Core.Orientation;
using SkiaSharp;

namespace syrarix.UI
{
    /// <summary>
    /// Side panel that edits the selected vegetation. Edits reach the adapter through four paths:
    /// distribution (spacing, jitter, scale), runtime parameters (height, diameter, lift, bulge,
    /// complexity, seed), opacity, and a dynamic-preview path for point trees. Porosity applies at
    /// once. Each path keeps its own scheduled flag, dirty flag and interaction depth.
    /// </summary>
    public class VegetationPanel : StackPanel
    {
        private readonly IVegetationAdapter<TreeParameters, TreeSeason> _adapter;
        private bool _isRefreshing;
        private StackPanel _mainContainer;
        private bool _suppressBindingApply;
        private int _sliderInteractionDepth;
        private bool _dynamicPreviewActive;
        private bool _dynamicCommitScheduled;
        private bool _spacingCommitScheduled;
        private bool _distributionLivePreviewDirty;
        private int _distributionSliderInteractionDepth;
        private bool _runtimeParameterCommitScheduled;
        private bool _runtimeParameterLivePreviewDirty;
        private int _runtimeParameterSliderInteractionDepth;
        private bool _opacityCommitScheduled;
        private bool _opacityLivePreviewDirty;
        private int _opacitySliderInteractionDepth;
        private bool _seedEdited;
        private List<(Guid, TreeParameters)> _pendingDynamicCommitUpdates;
        private readonly SynchronizationContext _syncContext;
        private readonly System.Threading.Timer _dynamicCommitTimer;
        private const int DynamicDragCommitDelayMs = 60;
        private const int DynamicInstantCommitDelayMs = 180;
        private const int InstantInteractionThresholdMs = 50;
        private const int LargeRandomizeSeedPaletteSize = 128;
        private const float GeneratorListMinHeight = 78f;

        private readonly Label _titleLabel;
        private readonly StackPanel _emptyState;
        private readonly StackPanel _editState;
        private readonly StackPanel _generatorState;
        private readonly StackPanel _generatorList;
        private readonly StackPanel _generatorEmptyState;
        private readonly StackPanel _scaleVariationRow;
        private SliderRange _scaleVariationSlider;
        private Slider _spacingSlider;
        private Slider _jitterSlider;
        private readonly Label _countLabel;
        private readonly Panel _spacingRow;
        private readonly Panel _jitterRow;
        private readonly StackPanel _positionSection;
        private readonly Button _addBtn;
        private Button _unifyBtn;
        private StackPanel _unifyRow;
        private TextDropDown _shapeDropDown;
        private TextDropDown _seasonDropDown;
        private StackPanel _attributesSection;
        private StackPanel _attributesList;
        private const int SeasonAutoIndex = 0;
        private const int SeasonSummerIndex = 1;
        private const int SeasonWinterIndex = 2;
        private CrownStyle _currentCrownStyle;
        private bool _styleVarying;
        private TreeSeason _currentSeason;
        private bool _seasonVarying;
        private static List<string> ShapeNames
        {
            get
            {
                var list = new List<string>(AssetPresetCache.Trees.Count);
                foreach (var preset in AssetPresetCache.Trees)
                    list.Add(preset.Name);
                return list;
            }
        }

        // Index 0 = "Auto": use the live date's season. Indices 1 and 2 lock
        // the tree to Summer or Winter regardless of simulated date.
        private static List<string> SeasonNames { get => new() { "Auto", "Summer", "Winter" }; }
        private static string PanelTitle => FeatureFlags.VegetationGeneratorsEnabled ? "VEGETATION" : "TREE";

        private IReadOnlyList<VegetationSelectionInfo<TreeParameters>> _selectedVegetation =
            Array.Empty<VegetationSelectionInfo<TreeParameters>>();
        private readonly NumericalBinding _height = new NumericalBinding
        { MinAllowedValue = 0.5, MinValue = 0.5, MaxValue = 100, CurrentValue = 12, Unit = Unit.Meter };
        private readonly NumericalBinding _crownWidth = new NumericalBinding
        { MinAllowedValue = 0.5, MinValue = 0.5, MaxValue = 50, CurrentValue = 7.2, Unit = Unit.Meter };
        private readonly NumericalBinding _bulge = new NumericalBinding
        { MinAllowedValue = 0, MaxAllowedValue = 100, MinValue = 0, MaxValue = 100, CurrentValue = 55, Unit = Unit.Percent };
        private readonly NumericalBinding _complexity = new NumericalBinding
        { MinAllowedValue = 0, MaxAllowedValue = 100, MinValue = 0, MaxValue = 100, CurrentValue = 10, Unit = Unit.Percent };
        private readonly NumericalBinding _lift = new NumericalBinding
        { MinAllowedValue = 0, MaxAllowedValue = 100, MinValue = 0, MaxValue = 100, CurrentValue = 29, Unit = Unit.Percent };
        private readonly NumericalBinding _seed = new NumericalBinding
        { MinValue = 0, MaxValue = 99999, CurrentValue = 0 };
        private readonly NumericalBinding _porosity = new NumericalBinding
        { MinAllowedValue = 0, MaxAllowedValue = 100, MinValue = 0, MaxValue = 100, CurrentValue = 20, Unit = Unit.Percent };
        private readonly NumericalBinding _opacity = new NumericalBinding
        { MinAllowedValue = 0, MaxAllowedValue = 100, MinValue = 0, MaxValue = 100, CurrentValue = 100, Unit = Unit.Percent };
        private readonly NumericalBinding _spacing = new NumericalBinding
        { MinAllowedValue = 1, MinValue = 1, MaxValue = 50, CurrentValue = 7.2, Unit = Unit.Meter };
        private readonly NumericalBinding _jitter = new NumericalBinding
        { MinAllowedValue = 0, MaxAllowedValue = 100, MinValue = 0, MaxValue = 100, CurrentValue = 100, Unit = Unit.Percent };
        private readonly NumericalBinding _scaleMin = new NumericalBinding
        { MinAllowedValue = 40, MinValue = 40, MaxValue = 200, CurrentValue = 80, Unit = Unit.Percent };
        private readonly NumericalBinding _scaleMax = new NumericalBinding
        { MinAllowedValue = 40, MinValue = 40, MaxValue = 200, CurrentValue = 120, Unit = Unit.Percent };
        private readonly UnitBinding _meters = new UnitBinding { Unit = Unit.Meter };
        private readonly UnitBinding _percent = new UnitBinding { Unit = Unit.Percent };
        private Guid _stickyGeneratorId = Guid.Empty;
        private DateTime _sliderInteractionStartedAtUtc = DateTime.MinValue;
        private IReadOnlyList<VegetationSelectionInfo<TreeParameters>> _dynamicPreviewStart =
            Array.Empty<VegetationSelectionInfo<TreeParameters>>();
        private readonly List<Slider> _vegetationSliders = new List<Slider>();

        public VegetationPanel(IVegetationAdapter<TreeParameters, TreeSeason> adapter,
            IGlobalSettings settings)
        {
            _adapter = adapter;
            _syncContext = SynchronizationContext.Current;
            _mainContainer = this;
            _dynamicCommitTimer = new System.Threading.Timer(_ => PostDynamicCommit(), null,
                System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

            foreach (var binding in new[] {
                _height, _crownWidth, _bulge, _complexity, _lift, _seed, _porosity, _opacity,
                _spacing, _jitter, _scaleMin, _scaleMax })
            {
                binding.PropertyChanged += OnBindingChanged;
            }

            Orientation = Orientation.Vertical;
            Spacing = Settings.ContentSpacing;
            DocumentationModuleSlug = "tree";
            this.AddVerticalSpace(Settings.SpaceHalf);

            var titleRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                ChildAlignment = LayoutAlignment.Center
            };
            _titleLabel = new Label(PanelTitle)
            {
                Font = LabelFont.Header,
                IsEditable = false
            };
            titleRow.AddChild(_titleLabel);
            this.AddChild(titleRow);
            this.AddVerticalSpace(Settings.SpaceSingle);

            _addBtn = ButtonExtensions.CreateStandardButton("Add Vegetation",
                _ => _adapter.TriggerAddVegetationCommand());
            _addBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
            _addBtn.Visible = false;
            this.AddChild(_addBtn);
            this.AddVerticalSpace(Settings.SpaceSingle);

            _generatorState = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = Settings.SpaceHalf,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            _generatorState.AddHeaderSecondary("Ecosystems");

            _generatorList = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 2f,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                BackgroundColor = StyleManager.GetColor(ColorKey.SExWhite),
                CornerRadius = 4f,
                Padding = new Padding(2f, 4f, 2f, 4f),
                IsScrollable = true,
                AutoHideScrollbar = false,
                FixedHeight = GeneratorListMinHeight
            };

            _generatorEmptyState = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Visible = false,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            _generatorEmptyState.AddChild(new Label("No tree lines or areas yet.")
            { HorizontalAlignment = HorizontalAlignment.Center, Alignment = TextAlignment.Center,
                OverrideTextColor = StyleManager.CurrentTheme.IsDarkMode ? new SKColor(160, 160, 160) : SKColors.Gray,
                Padding = new Padding(0, 10, 0, 10) });
            var addBtnLabel = new Label("Add")
            { IsEditable = false, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, Alignment = TextAlignment.Center };
            SplitButton addGeneratorBtn = null;
            addGeneratorBtn = new SplitButton(
                addBtnLabel,
                new Action(() =>
                {
                    // When adding from the current selection fails, the menu toggles so the user
                    // can pick a generator type instead.
                    if (!_adapter.TryAddVegetationFromSelection())
                        addGeneratorBtn.IsExpanded = !addGeneratorBtn.IsExpanded;
                }),
                showTriangle: false)
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ItemSize = (int)Settings.SliderHeight,
                StretchItems = true,
                ContentSpacing = 2,
                ContentPadding = new Padding(0, 2, 0, 0)
            };
            addGeneratorBtn.WithDocumentationId("tree.actions.add-generator")
                .WithExtendedTooltip();
            void AddGeneratorOption(string text, VegetationMode mode)
            {
                var b = ButtonExtensions.CreateStandardButton(text,
                    _ =>
                    {
                        addGeneratorBtn.IsExpanded = false;
                        _adapter.TriggerAddVegetationCommand(mode);
                    });
                b.HorizontalAlignment = HorizontalAlignment.Stretch;
                addGeneratorBtn.AddItem(b);
            }
            AddGeneratorOption("Tree", VegetationMode.Point);
            AddGeneratorOption("Line", VegetationMode.Line);
            AddGeneratorOption("Area", VegetationMode.Area);
            AddGeneratorOption("Group", VegetationMode.Group);

            var generatorListResizeRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ChildAlignment = LayoutAlignment.End,
                Padding = new Padding(0f, 4f, 0f, 4f)
            };
            var generatorListResizeHandle = new ResizeHandleControl
            {
                OnDragY = delta =>
                {
                    // The list can grow without limit but never shrinks below 78.
                    var current = _generatorList.FixedHeight ?? GeneratorListMinHeight;
                    var next = current + delta;
                    _generatorList.FixedHeight = Math.Max(GeneratorListMinHeight, next);
                    _mainContainer?.NeedsLayout?.Invoke();
                }
            };
            generatorListResizeRow.AddChild(generatorListResizeHandle);

            _generatorState.AddChild(_generatorList);
            _generatorState.AddChild(addGeneratorBtn);
            _generatorState.AddChild(generatorListResizeRow);
            _generatorState.AddVerticalSpace(Settings.SpaceSingle);
            this.AddChild(_generatorState);

            _emptyState = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            _emptyState.AddChild(new Label("Select vegetation to edit its parameters.")
            { HorizontalAlignment = HorizontalAlignment.Center, Alignment = TextAlignment.Center,
                OverrideTextColor = StyleManager.CurrentTheme.IsDarkMode ? new SKColor(160, 160, 160) : SKColors.Gray,
                Padding = new Padding(0, 10, 0, 10) });
            this.AddChild(_emptyState);

            _editState = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = Settings.ContentSpacing,
                Visible = false
            };
            _countLabel = new Label("")
            { HorizontalAlignment = HorizontalAlignment.Center, Alignment = TextAlignment.Center,
                OverrideTextColor = StyleManager.CurrentTheme.IsDarkMode ? new SKColor(160, 160, 160) : SKColors.Gray,
                Padding = new Padding(0, 2, 0, 2), Visible = false };
            _editState.AddChild(_countLabel);
            _editState.AddVerticalSpace(Settings.SpaceSingle);

            _editState.AddHeaderSecondary("Size");

            _shapeDropDown = new TextDropDown()
            {
                ItemsProvider = () => ShapeNames,
                SelectedIndex = 0,
                PlaceholderText = "Mixed",
                FixedHeight = Settings.SliderHeight
            };
            _shapeDropDown.SelectionChanged += (_, idx) =>
            {
                if (_isRefreshing || idx < 0 || idx >= AssetPresetCache.Trees.Count) return;
                var preset = AssetPresetCache.Trees[idx];
                // An unknown preset style name falls back to Broadleave rather than failing.
                _currentCrownStyle = Enum.TryParse<CrownStyle>(preset.CrownStyle, out var cs) ? cs : CrownStyle.Blob;
                _styleVarying = false;

                // The preset loads bulge, lift and porosity in one go. Suppressing per-binding
                // applies avoids three separate batches, and the single Apply below commits them
                // together. The finally block keeps suppression from sticking if a setter throws.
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
                Apply();
            };
            _editState.AddDocumentedLabelAndControlsExtended("tree.parameters.shape", "Type", _shapeDropDown);

            _seasonDropDown = new TextDropDown()
            {
                ItemsProvider = () => SeasonNames,
                SelectedIndex = 0,
                PlaceholderText = "Mixed",
                FixedHeight = Settings.SliderHeight
            };
            _seasonDropDown.SelectionChanged += (_, idx) =>
            {
                if (_isRefreshing || idx < 0 || idx >= SeasonNames.Count) return;
                ApplySeasonOverride(idx);
            };

            _editState.AddDocumentedLabelAndSliderExtended("tree.parameters.height", "Height", _height, out var heightSlider,
                _meters, 0.1f, null, true);
            WireVegetationSlider(heightSlider);
            _editState.AddDocumentedLabelAndSliderExtended("tree.parameters.diameter", "Diameter", _crownWidth, out var diameterSlider,
                _meters, 0.1f, null, true);
            WireVegetationSlider(diameterSlider);

            // Per-tree size variation range.
            _scaleVariationRow = new StackPanel { Orientation = Orientation.Horizontal, ChildAlignment = LayoutAlignment.Start };
            _scaleVariationRow.AddChild(new Label("Scale") { FixedWidth = Settings.LabelWidth, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Alignment = TextAlignment.Left, IsEditable = false });
            var scaleMinBinding = new NumericalBinding { CurrentValue = 40, Unit = Unit.Percent };
            var scaleMaxBinding = new NumericalBinding { CurrentValue = 200, Unit = Unit.Percent };
            var scaleVariationSlider = new SliderRange(
                _scaleMin, _scaleMax, scaleMinBinding, scaleMaxBinding)
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FixedHeight = Settings.SliderHeight,
                DisplayUnit = _percent,
                AutoAdjustIncrement = false,
                AllowWrapping = false,
                Increment = 1.0,
                DecimalPlaces = 0,
                TooltipText = "Random size range for generated trees.",
                TooltipAnchor = Anchor.Right
            };
            _scaleVariationSlider = scaleVariationSlider;
            scaleVariationSlider.InteractionStarted += OnDistributionSliderInteractionStarted;
            scaleVariationSlider.InteractionEnded += OnDistributionSliderInteractionEnded;
            _scaleVariationRow.AddChild(scaleVariationSlider);
            _editState.AddChild(CreateCollapsibleSection(_distributionSwapState, _scaleVariationRow));
            _editState.AddVerticalSpace(Settings.SpaceSingle);

            _editState.AddHeaderSecondary("Shape");
            _editState.AddDocumentedLabelAndSliderExtended("tree.parameters.lift", "Lift", _lift, out var liftSlider,
                _percent, 1f, null, true);
            WireVegetationSlider(liftSlider);
            _editState.AddDocumentedLabelAndSliderExtended("tree.parameters.bulge", "Bulge", _bulge, out var bulgeSlider,
                _percent, 1f, null, true);
            WireVegetationSlider(bulgeSlider);

            _editState.AddVerticalSpace(Settings.SpaceSingle);
            _editState.AddHeaderSecondary("Appearance");
            _editState.AddDocumentedLabelAndSliderExtended("tree.appearance.opacity", "Opacity", _opacity, out var opacitySlider,
                _percent, 1f, null, true);
            WireVegetationSlider(opacitySlider);

            // Distribution rows live only for line and polygon generators.
            _positionSection = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Spacing = Settings.ContentSpacing
            };
            _positionSection.AddVerticalSpace(Settings.SpaceSingle);
            _positionSection.AddHeaderSecondary("Position");
            _spacingRow = new StackPanel { Orientation = Orientation.Horizontal, ChildAlignment = LayoutAlignment.Start };
            _spacingRow.AddChild(new Label("Spacing") { FixedWidth = Settings.LabelWidth, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Alignment = TextAlignment.Left, IsEditable = false });
            var spacingSlider = new Slider(_spacing)
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FixedHeight = Settings.SliderHeight,
                DisplayUnit = _meters,
                AutoAdjustIncrement = false,
                Increment = 0.1f,
                DecimalPlaces = -1,
                TooltipText = "Distance between generated trees.",
                TooltipAnchor = Anchor.Right
            };
            _spacingSlider = spacingSlider;
            spacingSlider.InteractionStarted += OnDistributionSliderInteractionStarted;
            spacingSlider.InteractionEnded += OnDistributionSliderInteractionEnded;
            _spacingRow.AddChild(spacingSlider);
            _positionSection.AddChild(_spacingRow);

            _jitterRow = new StackPanel { Orientation = Orientation.Horizontal, ChildAlignment = LayoutAlignment.Start };
            _jitterRow.AddChild(new Label("Jitter") { FixedWidth = Settings.LabelWidth, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Alignment = TextAlignment.Left, IsEditable = false });
            var jitterSlider = new Slider(_jitter)
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FixedHeight = Settings.SliderHeight,
                DisplayUnit = _percent,
                AutoAdjustIncrement = false,
                Increment = 1.0,
                DecimalPlaces = 0,
                TooltipText = "Random offset inside each grid cell.",
                TooltipAnchor = Anchor.Right
            };
            _jitterSlider = jitterSlider;
            jitterSlider.InteractionStarted += OnDistributionSliderInteractionStarted;
            jitterSlider.InteractionEnded += OnDistributionSliderInteractionEnded;
            _jitterRow.AddChild(jitterSlider);
            _positionSection.AddChild(CreateCollapsibleSection(_jitterSwapState, _jitterRow));
            _editState.AddChild(CreateCollapsibleSection(_distributionSwapState, _positionSection));
            _editState.AddVerticalSpace(Settings.SpaceSingle);

            var randomizeBtn = ButtonExtensions.CreateStandardButton(
                "Randomize", _ =>
            {
                // With one item or none, Randomize only sets a new seed through the binding, which
                // commits it through the normal path.
                if (_selectedVegetation.Count <= 1)
                {
                    _seedEdited = true;
                    _seed.CurrentValue = new Random().Next(0, 99999);
                    return;
                }

                var rng = new Random();
                var selection = _selectedVegetation;
                // Seeds come from a palette of at most 128 values, reused by index modulo its
                // size. Example: 300 trees use seeds[i % 128], so tree 130 shares a seed with tree
                // 2.
                var paletteSeeds = CreateRandomizeSeedPalette(rng, selection.Count);
                var updates = new List<(Guid, TreeParameters)>(selection.Count);
                for (int i = 0; i < selection.Count; i++)
                {
                    var id = selection[i].Id;
                    var old = selection[i].Params;
                    updates.Add((id, new TreeParameters {
                        Height = _height.IsVarying ? old.Height : _height.CurrentValue,
                        CrownWidth = _crownWidth.IsVarying ? old.CrownWidth : _crownWidth.CurrentValue,
                        Lift = _lift.IsVarying ? old.Lift : PctToLift(_lift.CurrentValue),
                        Bulge = _bulge.IsVarying ? old.Bulge : PctToBulge(_bulge.CurrentValue),
                        Complexity = _complexity.IsVarying ? old.Complexity : PctToComplexity(_complexity.CurrentValue),
                        Seed = paletteSeeds[i % paletteSeeds.Length],
                        CrownStyle = _styleVarying ? old.CrownStyle : _currentCrownStyle,
                        Porosity = _porosity.IsVarying ? old.Porosity : PctToPorosity(_porosity.CurrentValue),
                        Transparency = _opacity.IsVarying ? old.Transparency : PctToTransparency(_opacity.CurrentValue),
                        Season = _seasonVarying ? old.Season : _currentSeason
                    }));
                }
                _adapter.ApplyBatch(updates);
                _selectedVegetation = GetEditableVegetation();
            }).
            WithDocumentationId("tree.actions.randomize").
            WithExtendedTooltip();
            randomizeBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
            var randomizeRow = new StackPanel { Orientation = Orientation.Horizontal, ChildAlignment = LayoutAlignment.Start };
            randomizeRow.AddChild(new Label("") { FixedWidth = Settings.LabelWidth, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Alignment = TextAlignment.Left, IsEditable = false });
            randomizeRow.AddChild(randomizeBtn);
            _editState.AddChild(randomizeRow);

            _attributesSection = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = Settings.ContentSpacing,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Visible = false
            };
            _attributesSection.AddVerticalSpace(Settings.SpaceSingle);
            _attributesSection.AddHeaderSecondary("Attributes");
            _attributesList = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = Settings.ContentSpacing,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            _attributesSection.AddChild(_attributesList);
            _editState.AddChild(_attributesSection);

            _unifyBtn = ButtonExtensions.CreateStandardButton(
                "Unify", _ =>
                {
                    var updates = new List<(Guid, TreeParameters)>(_selectedVegetation.Count);
                    // Unify keeps the first item's seed unless the user edited it. Varying fields
                    // are overwritten too, unlike BuildUpdates.
                    var unifiedSeed = _seedEdited ? (int)_seed.CurrentValue : _selectedVegetation[0].Params.Seed;
                    var p = new TreeParameters
                    {
                        Height = _height.CurrentValue,
                        CrownWidth = _crownWidth.CurrentValue,
                        Lift = PctToLift(_lift.CurrentValue),
                        Bulge = PctToBulge(_bulge.CurrentValue),
                        Complexity = PctToComplexity(_complexity.CurrentValue),
                        Seed = unifiedSeed,
                        CrownStyle = _currentCrownStyle,
                        Porosity = PctToPorosity(_porosity.CurrentValue),
                        Transparency = PctToTransparency(_opacity.CurrentValue),
                        Season = _currentSeason
                    };
                    foreach (var info in _selectedVegetation)
                        updates.Add((info.Id, p));
                    _adapter.ApplyBatch(updates);
                    _selectedVegetation = GetEditableVegetation();
                }).
                WithDocumentationId("tree.actions.unify");
            _unifyBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
            _unifyBtn.Visible = true;
            _unifyRow = new StackPanel { Orientation = Orientation.Horizontal, ChildAlignment = LayoutAlignment.Start, Visible = false };
            _unifyRow.AddChild(new Label("") { FixedWidth = Settings.LabelWidth, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Alignment = TextAlignment.Left, IsEditable = false });
            _unifyRow.AddChild(_unifyBtn);
            _editState.AddChild(_unifyRow);

            var expertSection = new ExpertSection(settings.ExpertMode, section =>
            {
                section.AddVerticalSpace(Settings.SpaceDouble);
                section.AddHeaderSecondary("Advanced Settings");
                section.AddDocumentedLabelAndSliderExtended("tree.parameters.complexity", "Complexity", _complexity, out var complexitySlider,
                    _percent, 1f, null, true);
                WireVegetationSlider(complexitySlider);
                section.AddDocumentedLabelAndSliderExtended("tree.advanced.porosity", "Porosity", _porosity, out var porositySlider,
                    _percent, 1f, null, true);
                if (_seasonDropDown != null) {
                    section.AddDocumentedLabelAndControlsExtended("tree.advanced.season", "Season", _seasonDropDown);
                }
            });
            _editState.AddChild(expertSection);
            this.AddChild(_editState);
        }

        private readonly BooleanBinding _distributionSwapState = new BooleanBinding();
        private readonly BooleanBinding _jitterSwapState = new BooleanBinding();

        /// <summary>
        /// The section opens when the state turns active. It hides only after the closing
        /// transition (index 0) finishes, so the collapse animation can play before layout drops
        /// it.
        /// </summary>
        private static SwapPanel CreateCollapsibleSection(BooleanBinding state, Control content)
        {
            var swap = new SwapPanel(state, Settings.ContentSpacing)
            {
                Visible = state.Active
            };
            swap.AddOptionControl(content);
            swap.TransitionCompleted += index =>
            {
                if (index != 0)
                    return;

                swap.Visible = false;
                swap.Parent?.NeedsLayout?.Invoke();
            };
            state.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(BooleanBinding.Active))
                    return;

                if (state.Active && !swap.Visible)
                {
                    swap.Visible = true;
                    swap.Parent?.NeedsLayout?.Invoke();
                }
            };

            return swap;
        }

        public void RefreshUI()
        {
            // When generators are disabled, only point trees are edited.
            var selectedVegetation = _adapter.GetSelectedVegetation();
            if (!FeatureFlags.VegetationGeneratorsEnabled)
                selectedVegetation = FilterPointVegetation(selectedVegetation);

            var keepPointGeneratorSelected = false;
            // A selection containing a generator remembers it. When nothing is selected, the
            // remembered generator stays in the panel as if it were selected.
            if (FeatureFlags.VegetationGeneratorsEnabled && selectedVegetation.Count > 0)
            {
                UpdateStickyGenerator(selectedVegetation);
            }
            else if (FeatureFlags.VegetationGeneratorsEnabled &&
                TryResolveStickyGenerator(out var stickySelection))
            {
                selectedVegetation = new[] { stickySelection };
                keepPointGeneratorSelected = true;
            }

            // Pending commits are dropped before the selection is cleared. Otherwise a timer could
            // fire against an empty or new selection.
            if (selectedVegetation.Count == 0)
            {
                CancelPendingDynamicCommit();
                CancelPendingSpacingCommit();
                CancelPendingRuntimeParameterCommit();
                CancelPendingOpacityCommit();
                EndDynamicPreviewState();
                _selectedVegetation = Array.Empty<VegetationSelectionInfo<TreeParameters>>();
                _titleLabel.Text = PanelTitle;
                _distributionSwapState.Active = false;
                _jitterSwapState.Active = false;
                _countLabel.Visible = false;
                _addBtn.Visible = false;
                _emptyState.Visible = true;
                _generatorState.Visible = FeatureFlags.VegetationGeneratorsEnabled;
                _editState.Visible = false;
                if (_generatorState.Visible)
                    RefreshGeneratorList(selectedVegetation);
            }
            else
            {
                _selectedVegetation = selectedVegetation;
                var firstInfo = selectedVegetation[0];
                var p = firstInfo.Params;
                var firstMode = firstInfo.Mode;
                var isDistributed = false;
                var placementCount = 0;
                for (int i = 0; i < selectedVegetation.Count; i++)
                {
                    if (selectedVegetation[i].Mode != firstMode)
                        isDistributed = true;
                    // An entry with a count of 0 still counts as one placement.
                    placementCount += Math.Max(1, selectedVegetation[i].Count);
                }

                _titleLabel.Text = PanelTitle;

                // The summary is hidden for a uniform line or area selection, and for a single
                // item with at most one placement. It shows for point multi-selections and mixed
                // modes.
                if (!isDistributed && firstMode != VegetationMode.Point ||
                    selectedVegetation.Count == 1 && placementCount <= 1)
                {
                    _countLabel.Visible = false;
                }
                else
                {
                    _countLabel.Text = BuildSelectionSummary(
                        selectedVegetation.Count,
                        placementCount,
                        firstMode,
                        isDistributed);
                    _countLabel.Visible = true;
                }

                // While this flag is set, OnBindingChanged and the dropdown handlers ignore
                // changes. Loading values into the bindings then does not write them back to the
                // model. It must be cleared before the visibility updates below.
                _isRefreshing = true;
                _styleVarying = false;
                _seasonVarying = false;
                _height.CurrentValue = p.Height;
                _crownWidth.CurrentValue = p.CrownWidth;
                _lift.CurrentValue = LiftToPct(p.Lift);
                _bulge.CurrentValue = BulgeToPct(p.Bulge);
                _currentCrownStyle = p.CrownStyle;
                if (_shapeDropDown != null)
                {
                    _shapeDropDown.SelectedIndex = CrownStyleToPresetIndex(p.CrownStyle);
                }
                _currentSeason = p.Season;
                if (_seasonDropDown != null)
                {
                    _seasonDropDown.SelectedIndex = ResolveSeasonOverrideDropdownIndex(selectedVegetation);
                }
                _complexity.CurrentValue = ComplexityToPct(p.Complexity);
                // The unsigned cast maps negative seeds into 0..99998 before they reach the seed
                // binding. Example: -1 becomes 4294967295, and 4294967295 % 99999 is 42984.
                _seed.CurrentValue = (uint)p.Seed % 99999;
                // Reset after the seed binding is set, because refresh writes go through
                // _isRefreshing and must not count as user edits.
                _seedEdited = false;
                _porosity.CurrentValue = PorosityToPct(p.Porosity);
                _opacity.CurrentValue = TransparencyToPct(p.Transparency);
                // A spacing of zero or less falls back to the crown width, as in "7.2 m spacing
                // for 7.2 m crowns".
                _spacing.CurrentValue = firstInfo.Spacing > 0 ? firstInfo.Spacing : p.CrownWidth;
                _spacing.IsVarying = false;
                _jitter.CurrentValue = firstInfo.Jitter * 100.0;
                _jitter.IsVarying = false;
                // Stored as fractions in the model; the sliders work in %,
                // so convert at this boundary and keep the model in fractions.
                _scaleMin.CurrentValue = firstInfo.ScaleMin * 100.0;
                _scaleMin.IsVarying = false;
                _scaleMax.CurrentValue = firstInfo.ScaleMax * 100.0;
                _scaleMax.IsVarying = false;
                _height.IsVarying = false;
                _crownWidth.IsVarying = false;
                _lift.IsVarying = false;
                _bulge.IsVarying = false;
                _complexity.IsVarying = false;
                _seed.IsVarying = false;
                _porosity.IsVarying = false;
                _opacity.IsVarying = false;

                // With several items selected, each binding is marked varying if any item differs
                // from the first. Doubles compare with a 1e-6 tolerance, and integer fields
                // compare exactly. Varying fields keep their per-item values on later writes.
                if (selectedVegetation.Count > 1)
                {
                    bool styleVarying = false;
                    bool seasonVarying = false;
                    for (int i = 1; i < selectedVegetation.Count; i++)
                    {
                        var s = selectedVegetation[i].Params;
                        if (Math.Abs(s.Height - p.Height) > 1e-6) _height.IsVarying = true;
                        if (Math.Abs(s.CrownWidth - p.CrownWidth) > 1e-6) _crownWidth.IsVarying = true;
                        if (Math.Abs(s.Lift - p.Lift) > 1e-6) _lift.IsVarying = true;
                        if (Math.Abs(s.Bulge - p.Bulge) > 1e-6) _bulge.IsVarying = true;
                        if (s.Complexity != p.Complexity) _complexity.IsVarying = true;
                        if (s.Seed != p.Seed) _seed.IsVarying = true;
                        if (Math.Abs(s.Porosity - p.Porosity) > 1e-6) _porosity.IsVarying = true;
                        if (Math.Abs(s.Transparency - p.Transparency) > 1e-6) _opacity.IsVarying = true;
                        if (Math.Abs(selectedVegetation[i].Spacing - selectedVegetation[0].Spacing) > 1e-6) _spacing.IsVarying = true;
                        if (Math.Abs(selectedVegetation[i].Jitter - selectedVegetation[0].Jitter) > 1e-6) _jitter.IsVarying = true;
                        if (Math.Abs(selectedVegetation[i].ScaleMin - selectedVegetation[0].ScaleMin) > 1e-6) _scaleMin.IsVarying = true;
                        if (Math.Abs(selectedVegetation[i].ScaleMax - selectedVegetation[0].ScaleMax) > 1e-6) _scaleMax.IsVarying = true;
                        if (s.CrownStyle != p.CrownStyle) { styleVarying = true; }
                        if (s.Season != p.Season) seasonVarying = true;
                    }
                    _styleVarying = styleVarying;
                    // Index -1 shows the "Mixed" placeholder.
                    if (styleVarying && _shapeDropDown != null) _shapeDropDown.SelectedIndex = -1;
                    _seasonVarying = seasonVarying;
                }
                _isRefreshing = false;

                // Distribution rows show only when every selected item is a line or polygon
                // generator. Jitter shows only for polygons.
                _distributionSwapState.Active = !isDistributed && (firstMode == VegetationMode.Line || firstMode == VegetationMode.Area);
                _jitterSwapState.Active = !isDistributed && firstMode == VegetationMode.Area;

                if (_unifyRow != null)
                    _unifyRow.Visible = selectedVegetation.Count > 1;

                _addBtn.Visible = false;
                _emptyState.Visible = false;
                _generatorState.Visible = FeatureFlags.VegetationGeneratorsEnabled;
                if (_generatorState.Visible)
                    RefreshGeneratorList(selectedVegetation);
                _editState.Visible = true;

                // Reassigned after the list refresh so the edit target stays the remembered
                // generator.
                if (keepPointGeneratorSelected)
                    _selectedVegetation = selectedVegetation;
            }

            RefreshAttributes();
            MarkDirty();
            NeedsLayout?.Invoke();
        }

        private void RefreshAttributes()
        {
            if (_attributesSection == null || _attributesList == null)
                return;

            _attributesList.Children.Clear();
            // Attributes always come from the first selected item only.
            var attributes = _selectedVegetation.Count > 0
                ? _adapter.GetAttributes(_selectedVegetation[0].Id)
                : (IReadOnlyList<KeyValuePair<string, string>>)Array.Empty<KeyValuePair<string, string>>();

            if (attributes.Count == 0)
            {
                _attributesSection.Visible = false;
                return;
            }

            foreach (var attribute in attributes)
            {
                _attributesList.AddChild(CreateAttributeRow(attribute.Key, attribute.Value));
            }

            _attributesSection.Visible = true;
        }

        private static StackPanel CreateAttributeRow(string name, string value)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                ChildAlignment = LayoutAlignment.Start,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FixedHeight = Settings.SliderHeight
            };
            row.AddChild(new Label(name)
            {
                FixedWidth = Settings.LabelWidth,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Alignment = TextAlignment.Left,
                IsEditable = false
            });
            row.AddChild(new Label(value)
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                Alignment = TextAlignment.Left,
                IsEditable = false
            });
            return row;
        }

        /// <summary>
        /// Handlers are unhooked and pending commits cancelled before the timer is disposed.
        /// EndDynamicPreviewState then tells the adapter the preview has ended.
        /// </summary>
        public override void Dispose()
        {
            foreach (var binding in new[] {
                _height, _crownWidth, _bulge, _complexity, _lift, _seed, _porosity, _opacity,
                _spacing, _jitter, _scaleMin, _scaleMax })
            {
                binding.PropertyChanged -= OnBindingChanged;
            }

            foreach (var slider in _vegetationSliders)
            {
                slider.InteractionStarted -= OnSliderInteractionStarted;
                slider.InteractionEnded -= OnSliderInteractionEnded;
                slider.LabelEditCommitted -= OnSliderLabelEditCommitted;
            }

            if (_scaleVariationSlider != null)
            {
                _scaleVariationSlider.InteractionStarted -= OnDistributionSliderInteractionStarted;
                _scaleVariationSlider.InteractionEnded -= OnDistributionSliderInteractionEnded;
            }
            if (_spacingSlider != null)
            {
                _spacingSlider.InteractionStarted -= OnDistributionSliderInteractionStarted;
                _spacingSlider.InteractionEnded -= OnDistributionSliderInteractionEnded;
            }
            if (_jitterSlider != null)
            {
                _jitterSlider.InteractionStarted -= OnDistributionSliderInteractionStarted;
                _jitterSlider.InteractionEnded -= OnDistributionSliderInteractionEnded;
            }

            CancelPendingDynamicCommit();
            CancelPendingSpacingCommit();
            CancelPendingRuntimeParameterCommit();
            CancelPendingOpacityCommit();
            _dynamicCommitTimer.Dispose();
            EndDynamicPreviewState();
            base.Dispose();
        }

        private void OnBindingChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
                return;

            if (_isRefreshing)
                return;

            if (_suppressBindingApply)
                return;

            // Distribution bindings go to ApplyDistribution, not ApplyBatch, and they are handled
            // before any other category.
            if (sender == _spacing || sender == _jitter ||
                sender == _scaleMin || sender == _scaleMax)
            {
                ScheduleSpacingCommit();
                return;
            }

            // Seed edits are flagged here and then fall through to the runtime-parameter path
            // below.
            if (sender == _seed)
            {
                _seedEdited = true;
            }

            if (sender == _porosity)
            {
                ApplyPorosity();
                return;
            }

            if (sender == _opacity)
            {
                ScheduleOpacityCommit();
                return;
            }

            if (IsRuntimeParameterBinding(sender))
            {
                ScheduleRuntimeParameterCommit();
                return;
            }

            // A change during an active interaction or preview only previews. When a preview is
            // active but no slider is held (keyboard or label entry), a delayed commit closes it.
            if (_sliderInteractionDepth > 0 || _dynamicPreviewActive)
            {
                PreviewDynamic();
                if (_dynamicPreviewActive && _sliderInteractionDepth == 0)
                    ScheduleDynamicCommit(DynamicInstantCommitDelayMs);
            }
            else
            {
                Apply();
            }
        }

        private static IReadOnlyList<VegetationSelectionInfo<TreeParameters>> FilterPointVegetation(
            IReadOnlyList<VegetationSelectionInfo<TreeParameters>> selection)
        {
            if (selection == null || selection.Count == 0)
                return Array.Empty<VegetationSelectionInfo<TreeParameters>>();

            var filtered = new List<VegetationSelectionInfo<TreeParameters>>(selection.Count);
            for (int i = 0; i < selection.Count; i++)
            {
                if (selection[i].Mode == VegetationMode.Point)
                    filtered.Add(selection[i]);
            }

            return filtered;
        }

        private void UpdateStickyGenerator(IReadOnlyList<VegetationSelectionInfo<TreeParameters>> selection)
        {
            for (int i = 0; i < selection.Count; i++)
            {
                if (selection[i].Mode != VegetationMode.Point)
                {
                    _stickyGeneratorId = selection[i].Id;
                    return;
                }
            }

            _stickyGeneratorId = Guid.Empty;
        }

        private bool TryResolveStickyGenerator(
            out VegetationSelectionInfo<TreeParameters> selection)
        {
            selection = default;
            if (_stickyGeneratorId == Guid.Empty)
                return false;

            var generators = _adapter.GetVegetationGenerators();
            for (int i = 0; i < generators.Count; i++)
            {
                var generator = generators[i];
                if (generator.Id != _stickyGeneratorId)
                    continue;

                selection = new VegetationSelectionInfo<TreeParameters>(
                    generator.Id,
                    generator.Params,
                    generator.Mode,
                    generator.Spacing,
                    generator.Jitter,
                    generator.ScaleMin,
                    generator.ScaleMax,
                    generator.Count);
                return true;
            }

            _stickyGeneratorId = Guid.Empty;
            return false;
        }

        private IReadOnlyList<VegetationSelectionInfo<TreeParameters>> GetEditableVegetation()
        {
            var selectedVegetation = _adapter.GetSelectedVegetation();
            if (!FeatureFlags.VegetationGeneratorsEnabled)
                return FilterPointVegetation(selectedVegetation);

            if (selectedVegetation.Count > 0)
                return selectedVegetation;

            return TryResolveStickyGenerator(out var stickySelection)
                ? new[] { stickySelection } : Array.Empty<VegetationSelectionInfo<TreeParameters>>();
        }

        private void RefreshGeneratorList(
            IReadOnlyList<VegetationSelectionInfo<TreeParameters>> selection)
        {
            var selectedDistributionIds = new HashSet<Guid>();
            if (selection != null)
            {
                for (int i = 0; i < selection.Count; i++)
                {
                    if (selection[i].Mode != VegetationMode.Point)
                        selectedDistributionIds.Add(selection[i].Id);
                }
            }

            // Existing item controls are matched by generator id and reused, so their state
            // survives a refresh. Controls for removed generators are disposed below.
            var existingByGeneratorId = new List<VegetationGeneratorItemControl>();
            for (int i = 0; i < _generatorList.Children.Count; i++)
                if (_generatorList.Children[i] is VegetationGeneratorItemControl item)
                    existingByGeneratorId.Add(item);

            _generatorList.Children.Clear();

            var generators = _adapter.GetVegetationGenerators();
            for (int i = 0; i < generators.Count; i++)
            {
                var g = generators[i];
                var matched = existingByGeneratorId.Find(c => c.State.Id == g.Id);
                if (matched != null)
                {
                    matched.RefreshState(
                        g.Name,
                        g.Mode,
                        g.Count,
                        g.IsVisible,
                        selectedDistributionIds.Contains(g.Id),
                        g.SourceMissing);
                    _generatorList.AddChild(matched);
                }
                else
                {
                    _generatorList.AddChild(new VegetationGeneratorItemControl(
                        new VegetationGeneratorState(
                            g.Id,
                            g.Name,
                            g.Mode,
                            g.Count,
                            g.IsVisible,
                            selectedDistributionIds.Contains(g.Id),
                            g.SourceMissing))
                    {
                        OnSelectClicked = state =>
                        {
                            _stickyGeneratorId = state.Id;
                            _adapter.SelectVegetation(state.Id);
                            RefreshUI();
                        },
                        OnFindClicked = state =>
                        {
                            _stickyGeneratorId = state.Id;
                            _adapter.SelectVegetation(state.Id);
                            _adapter.ZoomVegetation(state.Id);
                            RefreshUI();
                        },
                        OnVisibilityToggled = state =>
                            _adapter.SetVegetationVisibility(state.Id, state.IsVisible.Active),
                        OnDeleteClicked = state =>
                        {
                            // Deleting the remembered generator clears it, so RefreshUI does not
                            // try to restore it.
                            if (_stickyGeneratorId == state.Id)
                                _stickyGeneratorId = Guid.Empty;

                            _adapter.DeleteVegetation(state.Id);
                            RefreshUI();
                        },
                        OnRenamed = (state, name) =>
                        {
                            _adapter.RenameVegetation(state.Id, name);
                            RefreshUI();
                        }
                    });
                }
            }

            // Dispose controls for generators that no longer exist
            for (int i = 0; i < existingByGeneratorId.Count; i++)
            {
                var ctrl = existingByGeneratorId[i];
                bool found = false;
                for (int j = 0; j < generators.Count; j++)
                    if (generators[j].Id == ctrl.State.Id) { found = true; break; }
                if (!found)
                    ctrl.Dispose();
            }

            if (generators.Count == 0)
            {
                _generatorList.AddChild(_generatorEmptyState);
                _generatorEmptyState.Visible = true;
            }
            else
            {
                _generatorEmptyState.Visible = false;
            }

            // Scroll to the first selected generator in list order.
            if (selectedDistributionIds.Count > 0)
            {
                for (int i = 0; i < _generatorList.Children.Count; i++)
                {
                    if (_generatorList.Children[i] is VegetationGeneratorItemControl control &&
                        selectedDistributionIds.Contains(control.State.Id))
                    {
                        _generatorList.ScrollToControl(control);
                        break;
                    }
                }
            }
        }

        #region Dynamic Preview

        private void WireVegetationSlider(Slider slider)
        {
            _vegetationSliders.Add(slider);
            slider.InteractionStarted += OnSliderInteractionStarted;
            slider.InteractionEnded += OnSliderInteractionEnded;
            slider.LabelEditCommitted += OnSliderLabelEditCommitted;
        }

        private void OnSliderInteractionStarted(object sender, EventArgs e)
        {
            if (_isRefreshing)
                return;

            if (IsDistributionSlider(sender))
            {
                OnDistributionSliderInteractionStarted(sender, e);
                return;
            }

            if (IsRuntimeParameterSlider(sender))
            {
                OnRuntimeParameterSliderInteractionStarted(sender, e);
                return;
            }

            if (IsOpacitySlider(sender))
            {
                OnOpacitySliderInteractionStarted(sender, e);
                return;
            }

            if (!CanUseDynamicPreview())
                return;

            // Starting a new interaction cancels any queued commit. The preview then continues
            // from the same start snapshot instead of committing halfway.
            CancelPendingDynamicCommit();
            _sliderInteractionStartedAtUtc = DateTime.UtcNow;

            _sliderInteractionDepth++;
            // Only the outermost interaction opens a preview, and an already active preview is
            // reused. The depth counter lets overlapping interactions share one begin/end pair.
            if (_sliderInteractionDepth > 1 || _dynamicPreviewActive)
                return;

            // The snapshot taken here is what every preview and the final commit build from. Later
            // refreshes of _selectedVegetation do not change it.
            _dynamicPreviewStart = _selectedVegetation.Count > 0
                ? _selectedVegetation
                : _adapter.GetSelectedVegetation();

            if (_dynamicPreviewStart.Count == 0)
                return;
            _adapter.BeginDynamicPreview(_dynamicPreviewStart);
            _dynamicPreviewActive = true;
        }

        private void OnSliderInteractionEnded(object sender, EventArgs e)
        {
            if (IsDistributionSlider(sender))
            {
                OnDistributionSliderInteractionEnded(sender, e);
                return;
            }

            if (IsRuntimeParameterSlider(sender))
            {
                OnRuntimeParameterSliderInteractionEnded(sender, e);
                return;
            }

            if (IsOpacitySlider(sender))
            {
                OnOpacitySliderInteractionEnded(sender, e);
                return;
            }

            // The depth never goes below zero, even if an end event arrives without its start.
            if (_sliderInteractionDepth > 0)
                _sliderInteractionDepth--;

            if (_sliderInteractionDepth > 0 || !_dynamicPreviewActive)
                return;

            var interactionDuration = DateTime.UtcNow - _sliderInteractionStartedAtUtc;
            // A short interaction (50 ms or less, a click rather than a drag) waits 180 ms before
            // committing. Follow-up clicks then merge into one batch. A drag commits after 60 ms.
            ScheduleDynamicCommit(interactionDuration.TotalMilliseconds <=
                InstantInteractionThresholdMs
                ? DynamicInstantCommitDelayMs
                : DynamicDragCommitDelayMs);
        }

        private void OnSliderLabelEditCommitted(object sender, SliderLabelEditCommittedEventArgs e)
        {
            if (_isRefreshing)
                return;

            if (IsDistributionSlider(sender))
            {
                if (!e.ValueChanged)
                {
                    CancelPendingSpacingCommit();
                    return;
                }

                // A typed value commits immediately, with no interaction end to wait for. The flag
                // is set first because the commit method returns early without it.
                _spacingCommitScheduled = true;
                CommitPendingSpacing();
                return;
            }

            if (IsRuntimeParameterSlider(sender))
            {
                if (!e.ValueChanged)
                {
                    CancelPendingRuntimeParameterCommit();
                    return;
                }

                _runtimeParameterCommitScheduled = true;
                CommitPendingRuntimeParameters(force: true);
                return;
            }

            if (IsOpacitySlider(sender))
            {
                if (!e.ValueChanged)
                {
                    CancelPendingOpacityCommit();
                    return;
                }

                _opacityCommitScheduled = true;
                CommitPendingOpacity();
                return;
            }

            // A label edit replaces any pending timer commit. An unchanged value just closes the
            // preview.
            CancelPendingDynamicCommit();

            if (!e.ValueChanged)
            {
                EndDynamicPreviewState();
                return;
            }

            if (_dynamicPreviewActive)
            {
                _dynamicCommitScheduled = true;
                CommitPendingDynamicPreview();
            }
            else
            {
                Apply();
            }
        }

        private bool IsDistributionSlider(object sender)
        {
            return sender is Slider slider &&
                (slider.Binding == _spacing ||
                 slider.Binding == _jitter ||
                 slider.Binding == _scaleMin ||
                 slider.Binding == _scaleMax);
        }

        private bool IsRuntimeParameterSlider(object sender)
        {
            return sender is Slider slider && IsRuntimeParameterBinding(slider.Binding);
        }

        private bool IsRuntimeParameterBinding(object sender)
        {
            return sender == _height ||
                sender == _crownWidth ||
                sender == _lift ||
                sender == _bulge ||
                sender == _complexity ||
                sender == _seed;
        }

        private bool IsOpacitySlider(object sender)
        {
            return sender is Slider slider && slider.Binding == _opacity;
        }

        private bool HasDistributedVegetationSelected()
        {
            for (int i = 0; i < _selectedVegetation.Count; i++)
            {
                if (_selectedVegetation[i].Mode != VegetationMode.Point)
                    return true;
            }

            return false;
        }

        private void OnDistributionSliderInteractionStarted(object sender, EventArgs e)
        {
            if (_isRefreshing)
                return;

            _distributionSliderInteractionDepth++;
        }

        private void OnDistributionSliderInteractionEnded(object sender, EventArgs e)
        {
            if (_distributionSliderInteractionDepth > 0)
                _distributionSliderInteractionDepth--;

            if (_distributionSliderInteractionDepth != 0)
                return;

            // The final commit forces undo and persistence, so a drag leaves one undo entry rather
            // than one per step.
            if (_distributionLivePreviewDirty)
            {
                _distributionLivePreviewDirty = false;
                _spacingCommitScheduled = true;
                CommitPendingSpacing(recordUndo: true, force: true);
                return;
            }

            if (_spacingCommitScheduled)
                CommitPendingSpacing();
        }

        private void OnRuntimeParameterSliderInteractionStarted(object sender, EventArgs e)
        {
            if (_isRefreshing)
                return;

            _runtimeParameterSliderInteractionDepth++;
        }

        private void OnRuntimeParameterSliderInteractionEnded(object sender, EventArgs e)
        {
            if (_runtimeParameterSliderInteractionDepth > 0)
                _runtimeParameterSliderInteractionDepth--;

            if (_runtimeParameterSliderInteractionDepth != 0)
                return;

            if (_runtimeParameterLivePreviewDirty)
            {
                _runtimeParameterLivePreviewDirty = false;
                _runtimeParameterCommitScheduled = true;
                CommitPendingRuntimeParameters(recordUndo: true, force: true);
                return;
            }

            if (_runtimeParameterCommitScheduled)
                CommitPendingRuntimeParameters();
        }

        private void ScheduleDynamicCommit(int delayMs)
        {
            // Updates are captured now, from the slider state at scheduling time, so later binding
            // changes before the timer fires do not alter this commit.
            _pendingDynamicCommitUpdates = _dynamicPreviewStart.Count > 0
                ? BuildUpdates(_dynamicPreviewStart) : null;
            _dynamicCommitScheduled = true;
            _dynamicCommitTimer.Change(delayMs, System.Threading.Timeout.Infinite);
        }

        private void CancelPendingDynamicCommit()
        {
            _dynamicCommitScheduled = false;
            _pendingDynamicCommitUpdates = null;
            _dynamicCommitTimer.Change(System.Threading.Timeout.Infinite,
                System.Threading.Timeout.Infinite);
        }

        private void ScheduleSpacingCommit()
        {
            if (_selectedVegetation.Count == 0)
                return;

            _spacingCommitScheduled = true;
            // While dragging, distribution changes are applied live without undo or persistence.
            // The dirty flag makes the interaction end write one undoable, persisted commit.
            if (_distributionSliderInteractionDepth > 0)
            {
                CommitPendingSpacing(recordUndo: false,
                    commitPersistentData: false, force: true);
                _distributionLivePreviewDirty = true;
                return;
            }

            CommitPendingSpacing();
        }

        private void ScheduleRuntimeParameterCommit()
        {
            if (_selectedVegetation.Count == 0)
                return;

            _runtimeParameterCommitScheduled = true;
            // While dragging, runtime parameters preview without undo or persistence. The release
            // commits once with force.
            if (_runtimeParameterSliderInteractionDepth > 0)
            {
                CommitPendingRuntimeParameters(recordUndo: false,
                    commitPersistentData: false);
                _runtimeParameterLivePreviewDirty = true;
                return;
            }

            CommitPendingRuntimeParameters();
        }

        /// <summary>
        /// Clearing the depth as well keeps a selection change mid-drag from leaving a counter
        /// stuck above zero, which would block later commits.
        /// </summary>
        private void CancelPendingSpacingCommit()
        {
            _spacingCommitScheduled = false;
            _distributionLivePreviewDirty = false;
            _distributionSliderInteractionDepth = 0;
        }

        private void CancelPendingRuntimeParameterCommit()
        {
            _runtimeParameterCommitScheduled = false;
            _runtimeParameterLivePreviewDirty = false;
            _runtimeParameterSliderInteractionDepth = 0;
        }

        private void OnOpacitySliderInteractionStarted(object sender, EventArgs e)
        {
            if (_isRefreshing)
                return;

            _opacitySliderInteractionDepth++;
        }

        private void OnOpacitySliderInteractionEnded(object sender, EventArgs e)
        {
            if (_opacitySliderInteractionDepth > 0)
                _opacitySliderInteractionDepth--;

            if (_opacitySliderInteractionDepth != 0)
                return;

            if (_opacityLivePreviewDirty)
            {
                _opacityLivePreviewDirty = false;
                _opacityCommitScheduled = true;
                CommitPendingOpacity();
                return;
            }

            if (_opacityCommitScheduled)
                CommitPendingOpacity();
        }

        private void ScheduleOpacityCommit()
        {
            if (_selectedVegetation.Count == 0)
                return;

            _opacityCommitScheduled = true;
            // Opacity follows the same pattern: live application while dragging, then one
            // committed batch at release.
            if (_opacitySliderInteractionDepth > 0)
            {
                CommitPendingOpacity(recordUndo: false,
                    commitPersistentData: false);
                _opacityLivePreviewDirty = true;
                return;
            }

            CommitPendingOpacity();
        }

        private void CancelPendingOpacityCommit()
        {
            _opacityCommitScheduled = false;
            _opacityLivePreviewDirty = false;
            _opacitySliderInteractionDepth = 0;
        }

        private void CommitPendingOpacity(
            bool recordUndo = true,
            bool commitPersistentData = true)
        {
            if (!_opacityCommitScheduled || _isRefreshing)
                return;

            _opacityCommitScheduled = false;
            if (_selectedVegetation.Count == 0)
                return;

            double transparency = PctToTransparency(_opacity.CurrentValue);
            var updates = new List<(Guid, double)>(_selectedVegetation.Count);
            for (int i = 0; i < _selectedVegetation.Count; i++)
            {
                updates.Add((_selectedVegetation[i].Id, transparency));
            }
            _adapter.ApplyTransparencyBatch(updates,
                recordUndo, commitPersistentData);
            // Re-read the selection only after a persisted or undoable write. Live previews keep
            // the current list, so the selection is not fetched again on every drag step.
            if (recordUndo || commitPersistentData)
                _selectedVegetation = GetEditableVegetation();
        }

        /// <summary>
        /// The timer callback runs on a pool thread, so the commit is marshalled back to the
        /// context captured at construction. With no context it runs inline on the timer thread.
        /// </summary>
        private void PostDynamicCommit()
        {
            var context = _syncContext;
            if (context != null)
                context.Post(_ => CommitPendingDynamicPreview(), null);
            else
                CommitPendingDynamicPreview();
        }

        private void CommitPendingDynamicPreview()
        {
            // A new drag may have started after the timer was armed. In that case the commit is
            // skipped, and the next interaction end schedules it again.
            if (!_dynamicCommitScheduled || _sliderInteractionDepth > 0)
                return;

            _dynamicCommitScheduled = false;
            // Prefer the updates captured when the commit was scheduled. Rebuilding from the
            // preview start is the fallback when none were captured.
            var updates = _pendingDynamicCommitUpdates ?? (_dynamicPreviewStart.Count > 0
                ? BuildUpdates(_dynamicPreviewStart) : null);
            _pendingDynamicCommitUpdates = null;
            // Nothing to commit still ends the preview, so the adapter never stays in preview
            // mode.
            if (updates == null || updates.Count == 0)
            {
                EndDynamicPreviewState();
                return;
            }

            // The preview ends even if ApplyBatch throws, so no stale preview state is left
            // behind.
            try
            {
                _adapter.ApplyBatch(updates);
                _selectedVegetation = GetEditableVegetation();
            }
            finally
            {
                EndDynamicPreviewState();
            }
        }

        private void CommitPendingSpacing(bool recordUndo = true,
            bool commitPersistentData = true, bool force = false)
        {
            if (!_spacingCommitScheduled || _isRefreshing)
                return;

            _spacingCommitScheduled = false;
            ApplySpacing(recordUndo, commitPersistentData, force);
        }

        private void CommitPendingRuntimeParameters(
            bool recordUndo = true,
            bool commitPersistentData = true,
            bool force = false)
        {
            if (!_runtimeParameterCommitScheduled || _isRefreshing)
                return;

            _runtimeParameterCommitScheduled = false;
            var updates = BuildUpdates(_selectedVegetation);
            _adapter.ApplyBatch(updates, redraw: true,
                recordUndo, commitPersistentData, force);
            // Same rule as opacity: only persisted or undoable writes refresh the cached
            // selection.
            if (recordUndo || commitPersistentData)
                _selectedVegetation = GetEditableVegetation();
        }

        private void EndDynamicPreviewState()
        {
            _adapter.EndDynamicPreview();
            _dynamicPreviewActive = false;
            _dynamicPreviewStart = Array.Empty<VegetationSelectionInfo<TreeParameters>>();
        }

        private void PreviewDynamic()
        {
            if (!_dynamicPreviewActive || _dynamicPreviewStart.Count == 0)
                return;

            _adapter.PreviewDynamicBatch(BuildUpdates(_dynamicPreviewStart));
        }

        /// <summary>
        /// Dynamic preview applies only when every selected item is a point tree.
        /// </summary>
        private bool CanUseDynamicPreview()
        {
            if (_selectedVegetation.Count == 0)
                return false;

            for (int i = 0; i < _selectedVegetation.Count; i++)
            {
                // Distributed modes skip the dynamic preview.
                if (_selectedVegetation[i].Mode != VegetationMode.Point)
                    return false;
            }

            return true;
        }

        #endregion

        /// <summary>
        /// Complexity 48..192 maps to 0..100%. Example: 120 gives 50%.
        /// </summary>
        private static double ComplexityToPct(double complexity) => ((complexity - 48.0) / 144.0) * 100.0;

        private static int PctToComplexity(double pct) => (int)Math.Round(48.0 + pct / 100.0 * 144.0);

        /// <summary>
        /// Lift 0..0.7 maps to 0..100%. Example: 0.35 gives 50%.
        /// </summary>
        private static double LiftToPct(double lift) => (lift / 0.7) * 100.0;

        private static double PctToLift(double pct) => pct / 100.0 * 0.7;

        private static double BulgeToPct(double bulge) => bulge * 100.0;

        private static double PctToBulge(double pct) => pct / 100.0;

        private static double PorosityToPct(double porosity) => porosity * 100.0;

        private static double PctToPorosity(double pct) => pct / 100.0;

        /// <summary>
        /// Opacity is the inverse of stored transparency. Example: transparency 0.25 gives 75%.
        /// </summary>
        private static double TransparencyToPct(double transparency) => (1.0 - transparency) * 100.0;

        private static double PctToTransparency(double pct) => 1.0 - (pct / 100.0);

        /// <summary>
        /// Returns the first preset whose name matches the style, or 0 when none matches.
        /// </summary>
        private static int CrownStyleToPresetIndex(CrownStyle style)
        {
            var name = style.ToString();
            for (int i = 0; i < AssetPresetCache.Trees.Count; i++)
                if (AssetPresetCache.Trees[i].CrownStyle == name) return i;
            return 0;
        }

        private static string BuildSelectionSummary(
            int objectCount,
            int placementCount,
            VegetationMode mode,
            bool mixedModes)
        {
            if (mixedModes)
                return $"{objectCount} Vegetation Objects Selected";

            if (mode == VegetationMode.Point)
                return $"{objectCount} Tree{(objectCount == 1 ? string.Empty : "s")} Selected";

            var modeLabel = mode == VegetationMode.Line ? "line" : "area";
            return $"{placementCount} Trees in {objectCount} {modeLabel}{(objectCount == 1 ? string.Empty : "s")}";
        }

        // All selected vegetation gets the same season override.
        private void ApplySeasonOverride(int idx)
        {
            // Any index other than 1 or 2 means Auto, sent as a null override.
            TreeSeason? mode = idx switch
            {
                SeasonSummerIndex => TreeSeason.Summer,
                SeasonWinterIndex => TreeSeason.Winter,
                _ => null
            };
            if (_selectedVegetation.Count == 0) return;
            var ids = new List<Guid>(_selectedVegetation.Count);
            for (int i = 0; i < _selectedVegetation.Count; i++)
                ids.Add(_selectedVegetation[i].Id);
            _adapter.SetSeasonOverride(ids, mode);
            _seasonVarying = false;
        }

        // Returns the per-tree combo index: uniform override -> matching
        // index, uniform auto -> 0 ("Auto"), mixed overrides -> -1 ("Mixed").
        private int ResolveSeasonOverrideDropdownIndex(
            IReadOnlyList<VegetationSelectionInfo<TreeParameters>> vegetation)
        {
            // An empty selection, or no overrides returned, shows Auto.
            if (vegetation.Count == 0) return 0;
            var ids = new List<Guid>(vegetation.Count);
            for (int i = 0; i < vegetation.Count; i++)
                ids.Add(vegetation[i].Id);
            var modes = _adapter.GetSeasonOverrides(ids);
            if (modes.Count == 0) return 0;
            var first = modes[0];
            for (int i = 1; i < modes.Count; i++)
                if (modes[i] != first) return -1;
            return OverrideToDropdownIndex(first);
        }

        private static int OverrideToDropdownIndex(TreeSeason? value) => value switch
        {
            TreeSeason.Summer => SeasonSummerIndex,
            TreeSeason.Winter => SeasonWinterIndex,
            _ => SeasonAutoIndex
        };

        private void Apply()
        {
            if (_selectedVegetation.Count == 0) return;

            // During a preview, edits go through the preview commit, so the preview start snapshot
            // is what gets updated.
            if (_dynamicPreviewActive)
            {
                _dynamicCommitScheduled = true;
                CommitPendingDynamicPreview();
                return;
            }

            var updates = BuildUpdates(_selectedVegetation);
            _adapter.ApplyBatch(updates);
            _selectedVegetation = GetEditableVegetation();
        }

        private void ApplyPorosity()
        {
            if (_selectedVegetation.Count == 0) return;

            double porosity = PctToPorosity(_porosity.CurrentValue);
            var updates = new List<(Guid, double)>(_selectedVegetation.Count);
            for (int i = 0; i < _selectedVegetation.Count; i++)
                updates.Add((_selectedVegetation[i].Id, porosity));
            _adapter.ApplyPorosityBatch(updates);
            _selectedVegetation = GetEditableVegetation();
        }

        private void ApplySpacing(bool recordUndo = true,
            bool commitPersistentData = true,
            bool force = false)
        {
            if (_selectedVegetation.Count == 0) return;

            double sliderSpacing = _spacing.CurrentValue;
            double jitter = _jitter.CurrentValue / 100.0;
            // % -> fraction is a model-boundary conversion, like jitter.
            double scaleMin = _scaleMin.CurrentValue / 100.0;
            double scaleMax = _scaleMax.CurrentValue / 100.0;
            // The range slider can deliver min greater than max, so the two are swapped. Example:
            // 150% and 90% become 0.9 and 1.5.
            if (scaleMin > scaleMax)
            {
                double tmp = scaleMin;
                scaleMin = scaleMax;
                scaleMax = tmp;
            }
            bool anyEditable = false;
            // Only the last non-point generator in the selection gets keepFocus. Applying
            // distribution to several generators then focuses exactly one.
            int lastEditableIndex = -1;
            for (int i = 0; i < _selectedVegetation.Count; i++)
                if (_selectedVegetation[i].Mode != VegetationMode.Point)
                    lastEditableIndex = i;
            for (int i = 0; i < _selectedVegetation.Count; i++)
            {
                var info = _selectedVegetation[i];
                // Point trees have no distribution, so they are skipped.
                if (info.Mode == VegetationMode.Point)
                {
                    // Single tree: spacing/jitter don't apply.
                    continue;
                }

                bool keepFocus = (i == lastEditableIndex);
                _adapter.ApplyDistribution(info.Id, sliderSpacing, jitter,
                    scaleMin, scaleMax,
                    keepFocus,
                    recordUndo, commitPersistentData, force);
                anyEditable = true;
            }

            if (!anyEditable)
                return;

            // Same rule: only persisted or undoable writes refresh the cached selection.
            if (recordUndo || commitPersistentData)
                _selectedVegetation = GetEditableVegetation();
        }

        private List<(Guid, TreeParameters)> BuildUpdates(
            IReadOnlyList<VegetationSelectionInfo<TreeParameters>> trees)
        {
            bool hV = _height.IsVarying, cwV = _crownWidth.IsVarying, liftV = _lift.IsVarying;
            // A seed the user never touched counts as varying, so each tree keeps its own seed.
            // Without this, every edit would stamp the first tree's seed onto the whole selection.
            bool bulgeV = _bulge.IsVarying, complexV = _complexity.IsVarying, seedV = _seed.IsVarying || !_seedEdited;
            bool porV = _porosity.IsVarying, opacV = _opacity.IsVarying;
            bool seasonV = _seasonVarying;

            double hP = _height.CurrentValue, cwP = _crownWidth.CurrentValue;
            double liftP = PctToLift(_lift.CurrentValue);
            double bulgeP = PctToBulge(_bulge.CurrentValue);
            double porP = PctToPorosity(_porosity.CurrentValue);
            double opacP = PctToTransparency(_opacity.CurrentValue);
            int complexP = PctToComplexity(_complexity.CurrentValue);
            int seedP = (int)_seed.CurrentValue;
            var crownStyleP = _currentCrownStyle;
            bool crownStyleV = _styleVarying;
            var seasonP = _currentSeason;

            var updates = new List<(Guid, TreeParameters)>(trees.Count);
            for (int i = 0; i < trees.Count; i++)
            {
                var id = trees[i].Id;
                var old = trees[i].Params;
                updates.Add((id, new TreeParameters
                {
                    Height = hV ? old.Height : hP,
                    CrownWidth = cwV ? old.CrownWidth : cwP,
                    Lift = liftV ? old.Lift : liftP,
                    Bulge = bulgeV ? old.Bulge : bulgeP,
                    Complexity = complexV ? old.Complexity : complexP,
                    Seed = seedV ? old.Seed : seedP,
                    CrownStyle = crownStyleV ? old.CrownStyle : crownStyleP,
                    Porosity = porV ? old.Porosity : porP,
                    Transparency = opacV ? old.Transparency : opacP,
                    Season = seasonV ? old.Season : seasonP
                }));
            }
            return updates;
        }

        /// <summary>
        /// The palette has at least one entry and at most 128. Each seed is in 0..99998.
        /// </summary>
        private static int[] CreateRandomizeSeedPalette(Random rng, int treeCount)
        {
            int paletteSize = treeCount > LargeRandomizeSeedPaletteSize
                ? LargeRandomizeSeedPaletteSize
                : Math.Max(1, treeCount);
            var seeds = new int[paletteSize];
            for (int i = 0; i < seeds.Length; i++)
            {
                seeds[i] = rng.Next(0, 99999);
            }

            return seeds;
        }

        private class ResizeHandleControl : syrarix.UI.Core.Panel
        {
            public Action<float> OnDragY { get; set; }

            private bool _isDragging;
            private float _startScreenY;
            private bool _isHovering;

            public ResizeHandleControl()
            {
                FixedHeight = 4f;
                FixedWidth = 160f;
                BackgroundColor = syrarix.UI.Core.StyleManager.GetColor(syrarix.UI.Core.ColorKey.NeutralMid);
                CornerRadius = 2.5f;
                HorizontalAlignment = syrarix.UI.Core.HorizontalAlignment.Center;

                MouseLeave.Subscribe(_ =>
                {
                    if (_isHovering)
                    {
                        _isHovering = false;
                        CursorChanged?.Invoke(syrarix.UI.Core.CursorType.Default);
                    }
                });
            }

            protected override bool HandlesMouseDown => true;
            protected override bool HandlesMouseMove => true;
            protected override bool HandlesMouseUp => true;

            protected override void OnMouseDown(syrarix.UI.Core.MouseEvent e)
            {
                base.OnMouseDown(e);
                if (e.Button == syrarix.UI.Core.MouseButton.Left)
                {
                    _isDragging = true;
                    _startScreenY = GetPointerY(e);
                    e.Handled = true;
                    // Capturing the mouse keeps move and up events arriving after the pointer
                    // leaves the 4 px handle.
                    CaptureMouse();
                }
            }

            protected override void OnMouseMove(syrarix.UI.Core.MouseEvent e)
            {
                base.OnMouseMove(e);

                if (!_isHovering)
                {
                    _isHovering = true;
                    CursorChanged?.Invoke(syrarix.UI.Core.CursorType.ResizeNorthSouth);
                }

                if (_isDragging)
                {
                    float currentScreenY = GetPointerY(e);
                    float deltaScreenY = currentScreenY - _startScreenY;
                    // Movement of 0.1 px or less is ignored. The reference point moves with each
                    // reported delta, so deltas do not build up twice.
                    if (Math.Abs(deltaScreenY) > 0.1f)
                    {
                        OnDragY?.Invoke(deltaScreenY);
                        _startScreenY = currentScreenY;
                    }
                    e.Handled = true;
                }
            }

            private float GetPointerY(syrarix.UI.Core.MouseEvent e)
            {
                // Screen coordinates are preferred. The list grows while dragging, which moves
                // this control, so local coordinates would drift.
                return e.HasScreenLocation ? e.ScreenLocation.Y : ToGlobal(e.Location).Y;
            }

            protected override void OnMouseUp(syrarix.UI.Core.MouseEvent e)
            {
                base.OnMouseUp(e);
                if (_isDragging && e.Button == syrarix.UI.Core.MouseButton.Left)
                {
                    _isDragging = false;
                    ReleaseMouse();
                    e.Handled = true;
                }
            }
        }
    }
}
