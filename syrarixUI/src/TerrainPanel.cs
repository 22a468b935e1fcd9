/*
 * Builds the terrain side panel: a list of terrain meshes, a modifier stack editor and appearance
 * controls for one selected mesh, all driven by an ITerrainAdapter. The constructor subscribes to
 * adapter events, Build creates every control once, and UpdateUIState then reads the viewport
 * selection and mesh lists to decide which sections show. UpdateUIState also caches one
 * TerrainState per mesh id, with property-change handlers that push edits back to the adapter.
 * SwitchToMesh rebinds the shared appearance controls to the chosen state and replaces the
 * StackUiAdapter that fills the modifier list. Build must run before UpdateUIState, which does
 * nothing while _geometryContainer is null.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Reactive.Linq;
using SkiaSharp;
using syrarix.UI.Controls;
using syrarix.UI.Core;
using syrarix.UI.Adapters;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Core.ModifierStack.Geometry;

namespace syrarix.UI
{
    /// <summary>
    /// A single set of appearance and stack controls is shared by all meshes and rebound on
    /// selection, while the mesh list holds one TerrainItemControl per mesh that is kept across
    /// rebuilds.
    /// </summary>
    public class TerrainPanel : StackPanel
    {
        private readonly ITerrainAdapter _terrainAdapter;
        private readonly IGlobalSettings? _settings;
        /// <summary>
        /// Holds the contour toggle and its swappable settings; BuildContourControls empties and
        /// refills it.
        /// </summary>
        private StackPanel? _contourContainer;
        /// <summary>
        /// The state whose wireframe-color and contour controls are currently built, so
        /// BuildContourControls can skip rebuilding for the same state.
        /// </summary>
        private TerrainState? _contourState;
        /// <summary>
        /// Cache of per-mesh bindings keyed by mesh id. Entries are created in UpdateUIState with
        /// their change handlers attached once, and are removed only on delete or Dispose.
        /// </summary>
        private readonly Dictionary<Guid, TerrainState> _terrainStates = new();
        private readonly IStackLogService _logger;
        private readonly IStackUndoService _undoService;
        /// <summary>
        /// Adapter that shows the selected mesh's modifier stack in _dragList; SwitchToMesh
        /// detaches and replaces it when the mesh changes.
        /// </summary>
        private StackUiAdapter? _adapter;
        /// <summary>
        /// Guid.Empty means no mesh is selected; SwitchToMesh mirrors every change to
        /// _terrainAdapter.SelectedMeshId.
        /// </summary>
        private Guid _selectedMeshId = Guid.Empty;
        public Guid SelectedMeshId => _selectedMeshId;

        /// <summary>
        /// Stored on the terrain adapter; the getter returns null when the pending value is not a
        /// CutHoleModifier.
        /// </summary>
        public CutHoleModifier? PendingCutModifier
        {
            get => _terrainAdapter.PendingCutModifier as CutHoleModifier;
            set => _terrainAdapter.PendingCutModifier = value;
        }

        public EmbedStructureModifier? PendingStructureModifier
        {
            get => _terrainAdapter.PendingStructureModifier as EmbedStructureModifier;
            set => _terrainAdapter.PendingStructureModifier = value;
        }
        
        /// <summary>
        /// Reset on every UpdateUIState pass and then set to the last selected valid id that is not
        /// in the mesh list.
        /// </summary>
        private Guid _singleUnregisteredMeshId = Guid.Empty;

        /// <summary>
        /// Set to this panel in Build; the resize handle asks it for a new layout.
        /// </summary>
        private StackPanel _mainContainer;
        private Panel _emptyStateContainer;
        private StackPanel _editStateContainer;
        private StackPanel _multiStateContainer;
        private StackPanel _geometryContainer;
        private TextDropDown _modifiersDropDown;
        private GradientControl? _appearanceGradientControl;
        private GradientControl? _slopeGradientControl;
        private StackPanel? _analysisContainer;
        private StackPanel? _elevationContainer;
        private StackPanel? _slopeContainer;
        private SegmentedToggle? _analysisToggle;
        /// <summary>
        /// True while UpdateUIState copies stored mesh data into the bindings, so the appearance
        /// handlers do not write those same values back to the adapter.
        /// </summary>
        private bool _readingAppearance;
        private SegmentedToggle? _wireframeToggle;
        private StackPanel? _wireframeColorContainer;
        private SolidColor? _wireframeColorControl;
        private SegmentedToggle? _displayToggle;
        /// <summary>
        /// Host for the modifier views; handed to each new StackUiAdapter.
        /// </summary>
        private Draggable? _dragList;

        /// <summary>
        /// Build must come before the first UpdateUIState call, because UpdateUIState returns at
        /// once while _geometryContainer is still null. The two event subscriptions made here are
        /// removed in Dispose.
        /// </summary>
        public TerrainPanel(ITerrainAdapter terrainAdapter, IStackLogService logger, IStackUndoService undoService, IGlobalSettings? settings = null)
        {
            _terrainAdapter = terrainAdapter;
            _settings = settings;
            _logger = logger;
            _undoService = undoService;

            _terrainAdapter.UIRefreshRequested += OnUIRefreshRequested;
            _terrainAdapter.ActiveInputChanged += OnActiveInputChanged;

            Orientation = Orientation.Vertical;
            Spacing = Settings.ContentSpacing;

            DocumentationModuleSlug = "terrain";

            Build();
            UpdateUIState(null, EventArgs.Empty);
        }

        /// <summary>
        /// Runs the same steps as RefreshUI except the final MarkDirty and layout request. Calling
        /// SwitchToMesh again with an unchanged id keeps the existing StackUiAdapter, so this
        /// second call only rebinds the appearance controls.
        /// </summary>
        private void OnUIRefreshRequested(object? sender, EventArgs e)
        {
            UpdateUIState(null, EventArgs.Empty);
            if (_selectedMeshId != Guid.Empty && _editStateContainer != null && _editStateContainer.Visible)
            {
                SwitchToMesh(_selectedMeshId);
            }
        }

        /// <summary>
        /// Passes the new input to the current stack adapter only when it is an IStackDataState;
        /// any other value is ignored, and so is a call made while there is no adapter.
        /// </summary>
        private void OnActiveInputChanged(object? sender, object? input)
        {
            if (input is syrarix.Core.ModifierStack.IStackDataState state)
            {
                _adapter?.SetInput(state);
            }
        }

        /// <summary>
        /// Creates the whole control tree once. The AddChild order is the visual order: header,
        /// mesh list with Add button and resize handle, modifier stack section, then appearance
        /// section. Both lower sections start hidden and are shown by UpdateUIState.
        /// </summary>
        private void Build()
        {
            _mainContainer = this;

            this.AddVerticalSpace(Settings.SpaceHalf);

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                ChildAlignment = LayoutAlignment.Fill
            };
            header.AddChild(new Label(Strings.Terrain_Label.ToUpperInvariant())
            {
                Font = LabelFont.SmallHeader,
                IsEditable = false
            });
            AddChild(header);

            this.AddVerticalSpace(Settings.SpaceDouble).AddHeaderSecondary(Strings.Geometry_Label);

            var geomRow = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = Settings.SpaceHalf,
                HorizontalAlignment = HorizontalAlignment.Fill
            };

            // Scrollable mesh list. Its 78 height is the floor the resize handle clamps to and the
            // height UpdateUIState restores when there are three or fewer meshes.
            _geometryContainer = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 2f,
                HorizontalAlignment = HorizontalAlignment.Fill,
                BackgroundColor = StyleManager.GetColor(ColorKey.PanelBackgroundAlt),
                CornerRadius = 4f,
                Padding = new Padding(2, 4, 2, 4),
                IsScrollable = true,
                AutoHideScrollbar = false,
                FixedHeight = 78f
            };

            // --- Resize Handle ---
            var resizeContainer = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Fill,
                ChildAlignment = LayoutAlignment.Center,
                Padding = new Padding(0, 4, 0, 4)
            };
            
            var handleControl = new ResizeHandleControl
            {
                OnDragY = delta =>
                {
                    // A null FixedHeight counts as 78. Example: at 78 a drag of -10 gives 68,
                    // which is clamped back to 78; a drag of +20 gives 98.
                    var currentH = _geometryContainer.FixedHeight ?? 78f;
                    var newH = currentH + delta;
                    _geometryContainer.FixedHeight = Math.Max(78f, newH);
                    _mainContainer?.NeedsLayout?.Invoke();
                }
            };
            
            resizeContainer.AddChild(handleControl);
            // --------------------

            var addBtn = ButtonExtensions.CreateStandardButton("Add", _ => _terrainAdapter.TriggerAddTerrainCommand())
                .WithDocumentationId("terrain.actions.add")
                .WithExtendedTooltip();
            addBtn.HorizontalAlignment = HorizontalAlignment.Fill;

            // Not added to the tree here; UpdateUIState places it inside the mesh list only when
            // there are no meshes.
            _emptyStateContainer = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Visible = false,
                VerticalAlignment = VerticalAlignment.Fill,
                HorizontalAlignment = HorizontalAlignment.Fill
            };

            var emptyLabel = new Label("Select a mesh to create or edit terrain layout.")
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Fill,
                Alignment = TextAlignment.Center,
                OverrideTextColor = StyleManager.CurrentTheme.IsDarkMode ? new SKColor(160, 160, 160) : SKColors.Gray,
                Padding = new Padding(0, 10, 0, 10)
            };
            _emptyStateContainer.AddChild(emptyLabel);

            // Add geometry container, Add button and resize handle
            geomRow.AddChild(_geometryContainer);
            geomRow.AddChild(addBtn);
            geomRow.AddChild(resizeContainer);

            AddChild(geomRow);

            // Set Edit Stack sub-panel
            _editStateContainer = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Visible = false
            };
            _editStateContainer.AddVerticalSpace(Settings.SpaceSingle).AddHeaderSecondary("Modifier Stack");

            var stackButtonsRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5f,
                FixedHeight = 40f
            };

            _modifiersDropDown = new TextDropDown
            {
                PlaceholderText = "Add Modifier...",
                ItemsProvider = () => new List<string> { "Remesh", "Cut Hole", "Embed Structure", "Roads", "Sculpt" },
                FixedHeight = Settings.SliderHeight,
                HorizontalAlignment = HorizontalAlignment.Fill
            }.WithDocumentationId("terrain.modifiers.add").WithExtendedTooltip();
            // The index follows the ItemsProvider order. Cut Hole and Embed Structure add the
            // modifier, store it as pending and then start a viewport pick. Roads reuses or
            // creates the road network instead of calling AddModifier. Nothing is added while
            // there is no stack adapter.
            _modifiersDropDown.SelectionChanged += (_, idx) =>
            {
                if (_adapter != null)
                {
                    if (idx == 0)
                    {
                        _adapter.AddModifier(new RemeshModifier());
                    }
                    else if (idx == 1)
                    {
                        var mod = new CutHoleModifier();
                        _adapter.AddModifier(mod);
                        PendingCutModifier = mod;
                        _terrainAdapter.PickCutCurve();
                    }
                    else if (idx == 2)
                    {
                        var mod = new EmbedStructureModifier();
                        _adapter.AddModifier(mod);
                        PendingStructureModifier = mod;
                        _terrainAdapter.PickStructureMesh();
                    }
                    else if (idx == 3)
                    {
                        var roadMod = _adapter.GetOrCreateRoadNetwork();
                        _terrainAdapter.PendingCorridorModifier = roadMod;
                        _terrainAdapter.PickRoadCurves();
                    }
                    else if (idx == 4)
                    {
                        _adapter.AddModifier(new SculptModifier());
                    }
                }
                if (_modifiersDropDown != null)
                {
                    // Clears the choice after every selection. If this raises SelectionChanged
                    // again with -1, no branch matches, so nothing more is added.
                    _modifiersDropDown.SelectedIndex = -1;
                }
            };
            stackButtonsRow.AddChild(_modifiersDropDown);

            _dragList = new Draggable
            {
                Spacing = 2f,
                HorizontalAlignment = HorizontalAlignment.Fill
            };

            _editStateContainer.AddChild(stackButtonsRow);
            _editStateContainer.AddChild(_dragList);

            AddChild(_editStateContainer);

            // Multi/No Selection Sub-panel
            _multiStateContainer = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = Settings.ContentSpacing,
                Visible = false
            };

            _multiStateContainer.AddVerticalSpace(Settings.SpaceSingle).AddHeaderSecondary(Strings.Appearance_Label);

            _wireframeToggle = new SegmentedToggle
            {
                FixedHeight = Settings.SliderHeight,
                VerticalAlignment = VerticalAlignment.Top,
                LeftContent = new Label("Hidden") { Font = LabelFont.Small, IsEditable = false },
                RightContent = new Label("Visible") { Font = LabelFont.Small, IsEditable = false }
            };
            _multiStateContainer.AddDocumentedLabelAndControlsExtended("terrain.appearance.wireframe", "Wireframe", _wireframeToggle);

            // Filled by BuildContourControls with a swappable wireframe color row for the selected
            // mesh.
            _wireframeColorContainer = new StackPanel { Spacing = Settings.ContentSpacing };
            _multiStateContainer.AddChild(_wireframeColorContainer);

            _contourContainer = new StackPanel { Spacing = Settings.ContentSpacing };
            _multiStateContainer.AddChild(_contourContainer);

            _displayToggle = new SegmentedToggle
            {
                FixedHeight = Settings.SliderHeight,
                VerticalAlignment = VerticalAlignment.Top,
                LeftContent = new Label("Material") { Font = LabelFont.Small, IsEditable = false },
                RightContent = new Label("Analysis") { Font = LabelFont.Small, IsEditable = false }
            };
            _multiStateContainer.AddDocumentedLabelAndControlsExtended("terrain.appearance.display", "Display", _displayToggle);

            // Hidden until the selected state's Analysis flag is active;
            // UpdateAppearanceVisibility sets this.
            _analysisContainer = new StackPanel
            {
                Spacing = Settings.ContentSpacing,
                Visible = false
            };

            // Bound to state.Slope in SwitchToMesh, so its active side means slope analysis and
            // the other side means elevation.
            _analysisToggle = new SegmentedToggle
            {
                FixedHeight = Settings.SliderHeight,
                LeftContent = new Label("Elevation") { IsEditable = false },
                RightContent = new Label("Slope") { IsEditable = false }
            };
            _analysisContainer.AddLabelAndControls("Analysis", _analysisToggle);

            // Elevation sub-panel
            _elevationContainer = new StackPanel();
            _appearanceGradientControl = new GradientControl
            {
                FixedHeight = Settings.SliderHeight,
                CornerRadius = 4f,
                PresetProvider = GradientPresets.GetTerrainElevationPresets,
                OnRequestEdit = color => _settings?.EditColor(color)
            };
            _elevationContainer.AddDocumentedLabelAndControlsExtended("terrain.appearance.elevation", "Elevation", _appearanceGradientControl);
            _analysisContainer.AddChild(_elevationContainer);

            // Slope sub-panel
            _slopeContainer = new StackPanel();
            _slopeGradientControl = new GradientControl
            {
                FixedHeight = Settings.SliderHeight,
                CornerRadius = 4f,
                PresetProvider = GradientPresets.GetTerrainSlopePresets,
                OnRequestEdit = color => _settings?.EditColor(color),
                TooltipText = "Triangle slope in degrees from horizontal (0° flat, 90° vertical)."
            };
            _slopeContainer.AddLabelAndControls("Slope", _slopeGradientControl);
            _analysisContainer.AddChild(_slopeContainer);

            _multiStateContainer.AddChild(_analysisContainer);

            AddChild(_multiStateContainer);
        }

        /// <summary>
        /// Public refresh: rebuilds the list, rebinds the selected mesh, then marks the panel dirty
        /// and requests layout.
        /// </summary>
        public void RefreshUI()
        {
            UpdateUIState(null, EventArgs.Empty);
            if (_selectedMeshId != Guid.Empty && _editStateContainer != null && _editStateContainer.Visible)
            {
                SwitchToMesh(_selectedMeshId);
            }
            MarkDirty();
            NeedsLayout?.Invoke();
        }

        /// <summary>
        /// Reconciles the panel with the adapter. It picks the selected mesh and which sections
        /// show, rebuilds the list rows while reusing existing controls, and creates cached states
        /// and handlers for meshes seen for the first time.
        /// </summary>
        private void UpdateUIState(object? sender, EventArgs e)
        {
            if (_geometryContainer == null) return;

            // validMeshIds are selected ids the adapter reports as valid; the loop below splits
            // them into ids that are in the mesh list and ids that are not.
            var (selectionCount, validMeshIds) = _terrainAdapter.GetSelectionState();

            var meshIds = _terrainAdapter.GetMeshIds();
            var meshNames = _terrainAdapter.GetMeshNames();

            int validMeshCount = 0;
            Guid singleValidMeshId = Guid.Empty;
            _singleUnregisteredMeshId = Guid.Empty;

            // Example: validMeshIds [A, X] with meshIds [A, B] gives validMeshCount 1,
            // singleValidMeshId A and _singleUnregisteredMeshId X. With several matches, the last
            // one wins in each variable.
            foreach (var vId in validMeshIds)
            {
                if (meshIds.Contains(vId))
                {
                    validMeshCount++;
                    singleValidMeshId = vId;
                }
                else
                {
                    _singleUnregisteredMeshId = vId;
                }
            }

            int totalCount = validMeshIds.Length;

            _editStateContainer.Visible = false;
            _multiStateContainer.Visible = false;
            
            // No selection, or a selection with no valid meshes, keeps the current mesh. Exactly
            // one selected mesh that is in the list is edited. Anything else clears the choice.
            // Example: one selected id that is valid but not in the list gives totalCount 1 and
            // validMeshCount 0, so it falls through to the final else branch.
            if (selectionCount == 0 || (totalCount == 0 && selectionCount > 0))
            {
                // The adapter's own selected mesh takes precedence over the panel's previous
                // choice, but only while that mesh is still in the list.
                if (meshIds.Contains(_terrainAdapter.SelectedMeshId))
                {
                    _selectedMeshId = _terrainAdapter.SelectedMeshId;
                }

                if (_selectedMeshId != Guid.Empty && meshIds.Contains(_selectedMeshId))
                {
                    _editStateContainer.Visible = true;
                    _multiStateContainer.Visible = true;
                    SwitchToMesh(_selectedMeshId);
                }
                else
                {
                    _selectedMeshId = Guid.Empty;
                    SwitchToMesh(Guid.Empty);
                }
            }
            else if (validMeshCount == 1 && totalCount == 1 && selectionCount == 1)
            {
                _editStateContainer.Visible = true;
                _multiStateContainer.Visible = true;
                // Skips the switch when the mesh is already selected; the selected mesh is rebound
                // again near the end of this method either way.
                if (_selectedMeshId != singleValidMeshId)
                {
                    SwitchToMesh(singleValidMeshId);
                }
            }
            else
            {
                _selectedMeshId = Guid.Empty;
                SwitchToMesh(Guid.Empty);
            }

            // Existing rows are collected before the list is cleared, so rows for meshes that
            // remain are added back rather than recreated. Clearing also removes the empty-state
            // label if it was present.
            var currentTerrainItemControls = _geometryContainer.Children.OfType<TerrainItemControl>().ToList();
            _geometryContainer.Children.Clear();

            for (int i = 0; i < meshIds.Count; i++)
            {
                var meshId = meshIds[i];
                // The names list may be shorter than the id list; a missing name counts as empty.
                var meshName = i < meshNames.Count ? meshNames[i] : string.Empty;
                var meshData = _terrainAdapter.GetTerrainStateData(meshId);

                // The name comes from stored mesh data first, then the adapter's mesh name, then
                // "Terrain #n" with a 1-based index. Example: the third mesh with no name becomes
                // "Terrain #3", and that name is written back into its data.
                string resolvedName;
                if (meshData != null && !string.IsNullOrEmpty(meshData.Name))
                {
                    resolvedName = meshData.Name;
                }
                else if (!string.IsNullOrEmpty(meshName))
                {
                    resolvedName = meshName;
                }
                else
                {
                    resolvedName = $"Terrain #{i + 1}";
                    if (meshData != null) meshData.Name = resolvedName;
                }

                if (!_terrainStates.TryGetValue(meshId, out var state))
                {
                    var stackInfo = _terrainAdapter.GetStackForMesh(meshId);
                    // A mesh without an IModifierStack gets no state and no row on this pass.
                    if (stackInfo == null || stackInfo.Value.Item1 is not IModifierStack stack) continue;

                    var elevationGradient = meshData?.ElevationGradient;
                    // A missing gradient or one with no stops is replaced by the default elevation
                    // gradient.
                    if (elevationGradient == null || elevationGradient.Stops.Count == 0)
                        elevationGradient = CreateDefaultElevationGradient();

                    state = new TerrainState(meshId, resolvedName, stack, elevationGradient, meshData?.SlopeGradient);
                    _terrainStates[meshId] = state;

                    // Initial values are copied before any handler is attached, so these
                    // assignments do not call back into the adapter.
                    if (meshData != null)
                    {
                        state.IsVisible.Active = meshData.IsVisible;
                        state.Wireframe.Active = meshData.ShowWireframe;
                        state.WireframeColor.Color = Color.FromArgb(meshData.WireframeColorArgb);
                        state.Analysis.Active = meshData.DisplayMode == TerrainDisplayMode.Analysis;
                        state.Slope.Active = meshData.AnalysisMode == TerrainAnalysisMode.Slope;
                        // A null contour style is replaced by a default TerrainContourStyle.
                        state.ReadContours(meshData.Contours ?? new TerrainContourStyle());
                    }

                    var contourState = state;
                    // One handler is shared by every contour binding. On an Active, CurrentValue
                    // or Color change it pushes the whole ContourStyle to the adapter, so a change
                    // to any single setting resends all of them.
                    System.ComponentModel.PropertyChangedEventHandler contourChanged = (_, args) =>
                    {
                        if (args.PropertyName is "Active" or "CurrentValue" or "Color")
                            _terrainAdapter.SetMeshContours(contourState.MeshId, contourState.ContourStyle);
                    };
                    state.Contours.PropertyChanged += contourChanged;
                    state.ContourLabels.PropertyChanged += contourChanged;
                    // WithSliderSettingsLimits returns the binding, so the lower bounds (0.05,
                    // 0.1, 1, 0.1) are applied with no upper bound before subscribing.
                    // BuildContourControls applies the same limits again.
                    state.ContourInterval.WithSliderSettingsLimits(0.05, double.PositiveInfinity).PropertyChanged += contourChanged;
                    state.ContourThickness.WithSliderSettingsLimits(0.1, double.PositiveInfinity).PropertyChanged += contourChanged;
                    state.ContourLabelSpacing.WithSliderSettingsLimits(1, double.PositiveInfinity).PropertyChanged += contourChanged;
                    state.ContourLabelSize.WithSliderSettingsLimits(0.1, double.PositiveInfinity).PropertyChanged += contourChanged;
                    state.ContourColor.PropertyChanged += contourChanged;

                    // The wireframe and color handlers capture this iteration's mesh id and state.
                    var wireframeMeshId = meshId;
                    var wireframeState = state;
                    // Sends the new wireframe flag to the adapter and, when this mesh is selected,
                    // updates which appearance sub-panels show.
                    state.Wireframe.PropertyChanged += (_, args) =>
                    {
                        if (!_readingAppearance && args.PropertyName == "Active")
                        {
                            _terrainAdapter.SetMeshWireframe(wireframeMeshId, wireframeState.Wireframe.Active);
                            if (_selectedMeshId == wireframeMeshId)
                                UpdateAppearanceVisibility(wireframeState);
                        }
                    };
                    state.WireframeColor.PropertyChanged += (_, args) =>
                    {
                        if (!_readingAppearance && args.PropertyName == "Color")
                            _terrainAdapter.SetMeshWireframeColor(wireframeMeshId, wireframeState.WireframeColor.Color.ToArgb());
                    };

                    var displayMeshId = meshId;
                    var displayState = state;
                    // Active maps to the Analysis display mode and inactive maps to Material.
                    state.Analysis.PropertyChanged += (_, args) =>
                    {
                        if (!_readingAppearance && args.PropertyName == "Active")
                        {
                            _terrainAdapter.SetMeshDisplayMode(displayMeshId,
                                displayState.Analysis.Active ? TerrainDisplayMode.Analysis : TerrainDisplayMode.Material);
                            if (_selectedMeshId == displayMeshId)
                                UpdateAppearanceVisibility(displayState);
                        }
                    };
                    // Active maps to the Slope analysis mode and inactive maps to Elevation.
                    state.Slope.PropertyChanged += (_, args) =>
                    {
                        if (!_readingAppearance && args.PropertyName == "Active")
                        {
                            _terrainAdapter.SetMeshAnalysisMode(displayMeshId,
                                displayState.Slope.Active ? TerrainAnalysisMode.Slope : TerrainAnalysisMode.Elevation);
                            if (_selectedMeshId == displayMeshId)
                                UpdateAppearanceVisibility(displayState);
                        }
                    };
                }

                // Stored appearance is re-read on every pass, so changes made outside the panel
                // show up. The flag mutes the handlers above, and finally clears it even if a
                // setter throws.
                if (meshData != null)
                {
                    _readingAppearance = true;
                    try
                    {
                        state.Wireframe.Active = meshData.ShowWireframe;
                        state.WireframeColor.Color = Color.FromArgb(meshData.WireframeColorArgb);
                        state.Analysis.Active = meshData.DisplayMode == TerrainDisplayMode.Analysis;
                        state.Slope.Active = meshData.AnalysisMode == TerrainAnalysisMode.Slope;
                    }
                    finally
                    {
                        _readingAppearance = false;
                    }
                }

                state.Name = resolvedName;
                // IsSelected marks the panel's chosen mesh, and IsViewportSelected marks every
                // valid selected id; a row can have both flags.
                state.IsSelected.Active = _selectedMeshId == meshId;
                state.IsViewportSelected.Active = validMeshIds.Contains(meshId);

                // A row is matched by mesh id, so a reused row keeps its own callbacks and bound
                // state.
                var control = currentTerrainItemControls.FirstOrDefault(c => c.TerrainState.MeshId == meshId);
                if (control != null)
                {
                    _geometryContainer.AddChild(control);
                }
                else
                {
                    // Select and Find switch the panel first, then select the mesh in the adapter,
                    // then run a full refresh. Delete also drops the cached state, so a mesh that
                    // comes back with the same id is rebuilt with fresh bindings.
                    control = new TerrainItemControl(state)
                    {
                        OnSelectClicked = s =>
                        {
                            SwitchToMesh(s.MeshId);
                            _terrainAdapter.SelectSpecificMesh(s.MeshId);
                            RefreshUI();
                        },
                        OnFindClicked = s =>
                        {
                            SwitchToMesh(s.MeshId);
                            _terrainAdapter.SelectSpecificMesh(s.MeshId);
                            _terrainAdapter.ZoomExtentsMesh(s.MeshId);
                            RefreshUI();
                        },
                        OnVisibilityToggled = s =>
                        {
                            _terrainAdapter.SetMeshVisibility(s.MeshId, s.IsVisible.Active);
                        },
                        OnDeleteClicked = s =>
                        {
                            _terrainAdapter.RemoveMesh(s.MeshId);
                            _terrainStates.Remove(s.MeshId);
                            RefreshUI();
                        }
                    };
                    _geometryContainer.AddChild(control);
                }
            }

            // Disposes rows whose mesh left the list; rows for remaining meshes were already added
            // back above.
            foreach (var control in currentTerrainItemControls)
            {
                if (!meshIds.Contains(control.TerrainState.MeshId))
                {
                    control.Dispose();
                }
            }

            // With no meshes, the empty-state label shows inside the list itself.
            if (meshIds.Count == 0)
            {
                _geometryContainer.AddChild(_emptyStateContainer);
                _emptyStateContainer.Visible = true;
            }
            else
            {
                _emptyStateContainer.Visible = false;
            }

            // With three or fewer meshes the list goes back to 78 and drops any user resize; with
            // more, the dragged height is kept.
            if (meshIds.Count <= 3)
            {
                _geometryContainer.FixedHeight = 78f;
            }

            // Rebinds the selected mesh, which keeps its adapter because the id is unchanged, and
            // scrolls its row into view.
            if (_selectedMeshId != Guid.Empty && meshIds.Contains(_selectedMeshId))
            {
                SwitchToMesh(_selectedMeshId);
                var selectedControl = _geometryContainer.Children.OfType<TerrainItemControl>().FirstOrDefault(c => c.TerrainState.MeshId == _selectedMeshId);
                if (selectedControl != null)
                {
                    _geometryContainer.ScrollToControl(selectedControl);
                }
            }

            NeedsLayout?.Invoke();
        }

        /// <summary>
        /// Rebinds the shared controls to the mesh's cached state, then recreates the stack adapter
        /// unless the same non-empty mesh is already loaded. Example: calling twice with the same
        /// id rebuilds the adapter only the first time. Guid.Empty detaches the adapter and leaves
        /// the control bindings as they were.
        /// </summary>
        public void SwitchToMesh(Guid meshId)
        {
            // Computed before _selectedMeshId is overwritten, because the check compares against
            // the previous selection.
            bool reuseAdapter = _selectedMeshId == meshId && _adapter != null && meshId != Guid.Empty;
            _selectedMeshId = meshId;
            _terrainAdapter.SelectedMeshId = meshId;

            // A mesh with no cached state skips the rebinding but can still get a stack adapter
            // below.
            if (meshId != Guid.Empty && _terrainStates.TryGetValue(meshId, out var state))
            {
                BuildContourControls(state);
                if (_appearanceGradientControl != null && _appearanceGradientControl.Binding != state.AppearanceGradient)
                    _appearanceGradientControl.Binding = state.AppearanceGradient;
                if (_wireframeToggle != null && _wireframeToggle.Binding != state.Wireframe)
                    _wireframeToggle.Binding = state.Wireframe;
                _displayToggle!.Binding = state.Analysis;
                _analysisToggle!.Binding = state.Slope;
                _wireframeColorControl!.Binding = state.WireframeColor;
                _slopeGradientControl!.Binding = state.SlopeGradient;
                UpdateAppearanceVisibility(state);
            }

            // Same mesh with a live adapter: only the bindings above needed updating.
            if (reuseAdapter) return;

            // The old adapter is detached before it is dropped, so it stops driving _dragList.
            _adapter?.Detach();
            _adapter = null;

            if (meshId == Guid.Empty || _dragList == null) return;

            var stackInfo = _terrainAdapter.GetStackForMesh(meshId);
            if (stackInfo == null) return;

            var (stackObj, dataObj) = stackInfo.Value;

            // Needs the concrete ModifierStack and an IStackDataState; otherwise the panel is left
            // without a stack adapter.
            var modifierStack = stackObj as syrarix.Core.ModifierStack.ModifierStack;
            var dataState = dataObj as syrarix.Core.ModifierStack.IStackDataState;
            if (modifierStack == null || dataState == null) return;

            _adapter = new StackUiAdapter(
                modifierStack,
                _dragList,
                dataState,
                _logger,
                _undoService,
                _terrainAdapter,
                cutMod =>
                {
                    _terrainAdapter.PendingCutModifier = cutMod;
                    _terrainAdapter.PickCutCurve();
                },
                slopeMod =>
                {
                    _terrainAdapter.PendingCutModifier = slopeMod;
                    _terrainAdapter.PickSlopeCutCurve();
                },
                embedMod =>
                {
                    _terrainAdapter.PendingStructureModifier = embedMod;
                    _terrainAdapter.PickStructureMesh();
                },
                landCoverMod =>
                {
                    _terrainAdapter.PendingLandCoverModifier = landCoverMod;
                    _terrainAdapter.PickLandCoverCurves();
                }
            );

            // Fills _dragList with views for the current stack.
            _adapter.RebuildViews();
        }

        /// <summary>
        /// The analysis block follows Analysis, and within it exactly one of elevation or slope
        /// shows. Example: Analysis off with Slope on hides the whole block while the slope
        /// sub-panel stays marked visible inside it.
        /// </summary>
        private void UpdateAppearanceVisibility(TerrainState state)
        {
            _analysisContainer!.Visible = state.Analysis.Active;
            _elevationContainer!.Visible = !state.Slope.Active;
            _slopeContainer!.Visible = state.Slope.Active;
            MarkDirty();
            NeedsLayout?.Invoke();
        }

        /// <summary>
        /// Rebuilds the wireframe-color and contour controls for a new state, since the color
        /// controls are constructed around that state's bindings. Calling it again with the same
        /// state does nothing.
        /// </summary>
        private void BuildContourControls(TerrainState state)
        {
            if (_contourState == state) return;

            // Old children are disposed before the container is cleared.
            foreach (var c in _wireframeColorContainer!.Children.ToArray())
                c.Dispose();
            _wireframeColorContainer!.Children.Clear();
            // The section content swaps with state.Wireframe: one builder adds nothing and the
            // other adds the color row and assigns _wireframeColorControl.
            _wireframeColorContainer!.AddSwappableSection(
                state.Wireframe,
                _ => { },
                p =>
                {
                    _wireframeColorControl = new SolidColor(state.WireframeColor)
                    {
                        FixedHeight = Settings.SliderHeight,
                        CornerRadius = 4f,
                        OnRequestEdit = color => _settings?.EditColor(color),
                        PresetProvider = ColorPresets.GetContourPresets
                    };
                    p.AddLabelAndControls("Color", _wireframeColorControl);
                    p.AddVerticalSpace(Settings.SpaceHalf);
                });

            foreach (var c in _contourContainer!.Children.ToArray())
                c.Dispose();
            _contourContainer!.Children.Clear();
            // Recorded only after both containers are cleared, so the early return above matches
            // the controls now present.
            _contourState = state;

            // The contour on/off toggle; its settings appear in the swappable section below.
            _contourContainer!.AddLabelAndControls("Contours", le(state.Contours));

            _contourContainer!.AddSwappableSection(
                state.Contours,
                _ => { },
                p =>
                {
                    // The interval shows two decimal places. Thickness passes null where the
                    // others pass the unit system, and its tooltip gives it in screen pixels.
                    p.AddLabelAndSlider("Interval", state.ContourInterval.WithSliderSettingsLimits(0.05, double.PositiveInfinity), out var intervalSlider, _settings?.UnitSystem, 0.01f,
                        "Elevation difference between contour lines.");
                    intervalSlider.DecimalPlaces = 2;
                    p.AddLabelAndSlider("Thickness", state.ContourThickness.WithSliderSettingsLimits(0.1, double.PositiveInfinity), null, 0.1f,
                        "Line thickness in screen pixels.");
                    p.AddLabelAndControls("Color", new SolidColor(state.ContourColor)
                    {
                        FixedHeight = Settings.SliderHeight,
                        CornerRadius = 4f,
                        OnRequestEdit = color => _settings?.EditColor(color),
                        PresetProvider = ColorPresets.GetContourPresets
                    });
                    p.AddVerticalSpace(Settings.SpaceHalf);

                    p.AddLabelAndControls("Labels", le(state.ContourLabels));
                    // Label spacing and size appear only in one ContourLabels state, nested inside
                    // the contour section.
                    p.AddSwappableSection(
                        state.ContourLabels,
                        _ => { },
                        q =>
                        {
                            q.AddLabelAndSlider("Spacing", state.ContourLabelSpacing.WithSliderSettingsLimits(1, double.PositiveInfinity),
                                _settings?.UnitSystem, 0.1f,
                                "Distance measured along each connected contour. Closed loops distribute labels evenly; short contours receive one label.");
                            q.AddLabelAndSlider("Size", state.ContourLabelSize.WithSliderSettingsLimits(0.1, double.PositiveInfinity),
                                _settings?.UnitSystem, 0.01f,
                                "Text height in model space. Labels too small to read are hidden as you zoom out.");
                        });
                    p.AddVerticalSpace(Settings.SpaceHalf);
                });

            NeedsLayout?.Invoke();
        }

        /// <summary>
        /// Returns a new two-segment toggle labelled Hidden and Visible, bound to the given boolean
        /// and sized to the slider height; used for the contour and label switches.
        /// </summary>
        internal static SegmentedToggle le(BooleanBinding binding)
        {
            return new SegmentedToggle
            {
                Binding = binding,
                FixedHeight = Settings.SliderHeight,
                LeftContent = new Label("Hidden") { IsEditable = false },
                RightContent = new Label("Visible") { IsEditable = false }
            };
        }

        /// <summary>
        /// Fallback used when a mesh has no elevation gradient or one with no stops.
        /// </summary>
        private static GradientBinding CreateDefaultElevationGradient()
        {
            return GradientDefaults.CreateTerrainElevation();
        }

        /// <summary>
        /// Unsubscribes from the adapter so its events no longer reach this panel, detaches the
        /// stack adapter and drops all cached states before base disposal.
        /// </summary>
        public override void Dispose()
        {
            _terrainAdapter.UIRefreshRequested -= OnUIRefreshRequested;
            _terrainAdapter.ActiveInputChanged -= OnActiveInputChanged;
            _adapter?.Detach();
            _adapter = null;
            _terrainStates.Clear();
            base.Dispose();
        }

        /// <summary>
        /// A thin bar that reports vertical drag steps in screen coordinates to OnDragY; the owner
        /// applies each step to the list height.
        /// </summary>
        private class ResizeHandleControl : Panel
        {
            private bool _isDragging;
            private float _startScreenY;
            private bool _isHovering;

            public Action<float>? OnDragY { get; set; }

            public ResizeHandleControl()
            {
                FixedHeight = 4f;
                FixedWidth = 160f;
                BackgroundColor = StyleManager.GetColor(ColorKey.SubtleBorder);
                CornerRadius = 2.5f;
                HorizontalAlignment = HorizontalAlignment.Center;

                // Resets the cursor on leave only if a hover had set it.
                MouseLeave.Subscribe(_ =>
                {
                    if (_isHovering)
                    {
                        _isHovering = false;
                        CursorChanged?.Invoke(CursorType.Default);
                    }
                });
            }

            protected override bool HandlesMouseDown => true;
            protected override bool HandlesMouseMove => true;
            protected override bool HandlesMouseUp => true;

            /// <summary>
            /// A left press starts the drag and captures the mouse so moves keep arriving when the
            /// pointer leaves the bar.
            /// </summary>
            protected override void OnMouseDown(MouseEvent e)
            {
                base.OnMouseDown(e);
                if (e.Button == MouseButton.Left)
                {
                    _isDragging = true;
                    _startScreenY = GetPointerY(e);
                    e.Handled = true;
                    CaptureMouse();
                }
            }

            protected override void OnMouseMove(MouseEvent e)
            {
                base.OnMouseMove(e);
                
                if (!_isHovering)
                {
                    _isHovering = true;
                    CursorChanged?.Invoke(CursorType.ResizeUpDown);
                }

                // Each step is measured from the last reported point, not from the press point.
                // Example: moving from 100 to 103 reports 3 and the start becomes 103. A move of
                // 0.05 is not reported, and since the start stays put it adds to the next step.
                if (_isDragging)
                {
                    float currentScreenY = GetPointerY(e);
                    float deltaY = currentScreenY - _startScreenY;

                    if (Math.Abs(deltaY) > 0.1f)
                    {
                        OnDragY?.Invoke(deltaY);
                        _startScreenY = currentScreenY;
                    }

                    e.Handled = true;
                }
            }

            /// <summary>
            /// Screen coordinates are used because the bar sits below the list it resizes and
            /// shifts as that list grows; local coordinates are converted to global when no screen
            /// location is given.
            /// </summary>
            private float GetPointerY(MouseEvent e)
            {
                if (e.HasScreenLocation)
                    return e.ScreenLocation.Y;

                return ToGlobal(e.Location).Y;
            }

            /// <summary>
            /// Only a left-button release ends the drag and releases the capture.
            /// </summary>
            protected override void OnMouseUp(MouseEvent e)
            {
                base.OnMouseUp(e);
                if (_isDragging && e.Button == MouseButton.Left)
                {
                    _isDragging = false;
                    ReleaseMouse();
                    e.Handled = true;
                }
            }
        }
    }
}
