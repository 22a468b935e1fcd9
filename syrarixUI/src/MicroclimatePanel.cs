/*
 * Builds the vertical settings panel for microclimate (UTCI) analysis and binds each control to
 * values on an IMicroclimateManager or on the global settings. The constructor creates the
 * controls, subscribes to binding changes, and pairs each subscription with a TrackDispose
 * callback that removes it. It then adds the controls to the panel in display order. Moving the
 * month, day or hour drives UpdateWeatherFromSlider, which reads one entry of the hourly weather
 * array and writes air temperature, humidity, wind direction and radiation back into the manager.
 * The Coldest and Hottest buttons come from a scan of that same array for its lowest and highest
 * UTCI hours.
 */
using syrarix.Core;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Data.Statistics;
using syrarix.UI.Controls;
using syrarix.UI.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using SkiaSharp;

namespace syrarix.UI
{
    /// <summary>
    /// Settings panel for Microclimate analysis showing only the controls relevant to UTCI comfort mapping
    /// </summary>
    public class MicroclimatePanel : StackPanel
    {
        /// <summary>
        /// Vertical gap between rows of the analysis object list.
        /// </summary>
        private const float AnalysisObjectListRowSpacing = 2f;
        /// <summary>
        /// Serves as both the initial FixedHeight of the analysis object list and the lower bound
        /// that the resize handle clamps to, so the list can never be dragged shorter than this.
        /// </summary>
        private static readonly float AnalysisObjectListMinHeight = Settings.SliderHeight * 2 + 2 + 8;

        /// <summary>
        /// Source of every microclimate binding and action the panel reads or invokes; the
        /// constructor also casts it to ISimulationControllable and IRecordingLibraryCapable.
        /// </summary>
        private readonly IMicroclimateManager _manager;
        private readonly IGlobalSettings _settings;
        
        /// <summary>
        /// Holds the advanced resolution and solar radiation sliders; its build callback assigns
        /// dniSlider and dhiSlider, which stay null until that callback runs.
        /// </summary>
        private readonly ExpertSection _expertSection;

        /// <summary>
        /// Everything is wired inside the constructor through local functions that capture the
        /// controls, so handlers added here can reach any control created in this scope.
        /// </summary>
        public MicroclimatePanel(IGlobalSettings globalSettings, IMicroclimateManager manager, IClipboardService clipboardService)
        {
            _settings = globalSettings;
            _manager = manager;

            // Ties the panel to the "microclimate" documentation module; the WithDocumentationId
            // calls below use ids under this prefix.
            DocumentationModuleSlug = "microclimate";

            Orientation = Orientation.Vertical;
            Spacing = Settings.ContentSpacing;

            // --- Geometry & Domain ---
            var domainButton = new SelectionButton("domain")
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ObjectCount = manager.DomainObjectCount,
                EmptyLabelText = Strings.Domain_Action_Set,
                PopulatedLabelText = "Domain set",
                PopulatedLabelBinding = manager.DomainLabel,
                RemoveLabelText = "Set",
                AddLabelText = "Edit",
                ClearLabelText = Strings.Clear_Cmd_Option,
                TooltipAnchor = Anchor.Bottom,
                TooltipOffset = new SizeF(0, -5),
                TooltipText = Strings.Domain_Action_Set,
                RemoveTooltipText = Strings.Domain_Action_Set,
                AddTooltipText = "Edit domain",
                ClearTooltipText = "Clear domain"
            }.WithDocumentationId("microclimate.selection.domain").WithExtendedTooltip();

            // The button's Remove slot is labelled "Set" and always starts a fresh domain
            // selection.
            domainButton.RemoveClicked.Subscribe(unit => _manager.SetDomain());
            // The Add slot, labelled "Edit", picks its action from the current domain count: with
            // one or more domain objects it edits them, otherwise it falls back to setting a new
            // domain.
            domainButton.AddClicked.Subscribe(unit =>
            {
                if (_manager.DomainObjectCount.CurrentValue > 0)
                {
                    _manager.EditDomain();
                }
                else
                {
                    _manager.SetDomain();
                }
            });
            // Clearing the domain changes DomainObjectCount, which fires
            // domainObjectCountChangedHandler and hides the analysis outliner through hasDomain.
            domainButton.ClearClicked.Subscribe(unit => _manager.ClearDomain());

            // Drives the swappable section that shows the analysis outliner only while a domain
            // exists; domainObjectCountChangedHandler keeps it in step after this initial value.
            var hasDomain = new BooleanBinding { Active = manager.DomainObjectCount.CurrentValue > 0 };

            // Custom list for multiple analysis objects
            var analysisObjectList = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = AnalysisObjectListRowSpacing,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                BackgroundColor = StyleManager.GetColor(ColorKey.ErrorBarSecondaryTick),
                CornerRadius = 4,
                Padding = new Padding(2, 4, 2, 4),
                IsScrollable = true,
                AutoHideScrollbar = false,
                FixedHeight = AnalysisObjectListMinHeight
            };

            // Placeholder shown inside the list when the manager has no analysis objects;
            // RefreshAnalysisList adds it back after each clear and toggles its visibility.
            var analysisObjectEmptyState = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Visible = false,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // The placeholder text colour follows the theme at construction time: a light grey in
            // dark mode, the standard gray otherwise.
            analysisObjectEmptyState.AddChild(new Label("No analysis objects yet.")
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Alignment = TextAlignment.Center,
                OverrideTextColor = StyleManager.CurrentTheme.IsDarkMode
                    ? new SKColor(160, 160, 160)
                    : SKColors.Gray,
                Padding = new Padding(0, 10, 0, 10)
            });

            // Not editable, so the label acts only as the split button's caption.
            var addButtonLabel = new Label("Add")
            {
                IsEditable = false,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Alignment = TextAlignment.Center
            };

            // Split button for adding analysis objects
            SplitButton addAnalysisButton = null;
            // Declared first as null so that the click lambda can refer to the button itself. The
            // main click only flips IsExpanded to show or hide the mode items.
            addAnalysisButton = new SplitButton(addButtonLabel, () =>
            {
                // Toggles rather than opens, so a second click collapses the item list.
                addAnalysisButton.IsExpanded = !addAnalysisButton.IsExpanded;
            })
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ItemSize = (int)Settings.SliderHeight,
                StretchItems = true,
                ContentSpacing = 2,
                ContentPadding = new Padding(0, 2, 0, 0)
            }.WithDocumentationId("microclimate.selection.analysis").WithExtendedTooltip();

            // Adds one dropdown entry per analysis mode. Choosing an entry collapses the split
            // button, asks the manager to create an object of that mode, and rebuilds the list so
            // the new row appears.
            void AddAnalysisItem(string text, WindAnalysisObjectMode mode)
            {
                // RefreshAnalysisList is a local function declared further down; C# allows calling
                // it here because local functions are visible throughout their enclosing scope.
                var btn = ButtonExtensions.CreateStandardButton(text, unit =>
                {
                    addAnalysisButton.IsExpanded = false;
                    _manager.AddAnalysisObject(mode);
                    RefreshAnalysisList();
                });
                btn.HorizontalAlignment = HorizontalAlignment.Stretch;
                addAnalysisButton.AddItem(btn);
            }

            // Entries appear in this order; each maps one label to one WindAnalysisObjectMode
            // value.
            AddAnalysisItem("Pedestrian level", WindAnalysisObjectMode.PedestrianLevel);
            AddAnalysisItem("Horizontal", WindAnalysisObjectMode.Horizontal);
            AddAnalysisItem("Vertical", WindAnalysisObjectMode.Vertical);
            AddAnalysisItem("Custom", WindAnalysisObjectMode.Custom);

            // Resize handle at the bottom
            var resizeHandleContainer = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ChildAlignment = LayoutAlignment.Center,
                Padding = new Padding(0, 4, 0, 4)
            };
            // The handle reports vertical drag distance in pixels. A positive delta (dragging
            // down) grows the list and a negative delta shrinks it.
            resizeHandleContainer.AddChild(new ResizeHandleControl
            {
                OnDragY = delta =>
                {
                    // Falls back to the minimum height if FixedHeight has been unset.
                    var h = analysisObjectList.FixedHeight ?? AnalysisObjectListMinHeight;
                    // Example: at a height of 60 px a drag of -100 would give -40, so Math.Max
                    // returns AnalysisObjectListMinHeight instead. NeedsLayout then asks for a
                    // relayout so the taller or shorter list pushes the controls below it.
                    analysisObjectList.FixedHeight = Math.Max(AnalysisObjectListMinHeight, h + delta);
                    NeedsLayout?.Invoke();
                }
            });

            // Groups the list, the Add split button and the resize handle so the swappable domain
            // section can insert them as one child.
            var analysisOutliner = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = Settings.SpaceHalf,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            analysisOutliner.AddChild(analysisObjectList);
            analysisOutliner.AddChild(addAnalysisButton);
            analysisOutliner.AddChild(resizeHandleContainer);

            // Rebuilds the list rows from manager.GetAnalysisObjects() while keeping existing row
            // controls whose State.Id still matches an object, so rows are not recreated on every
            // change. Every row callback ends by calling this again, so the list always mirrors
            // the manager after a select, find, visibility or delete action.
            void RefreshAnalysisList()
            {
                // Re-use existing item controls when possible.
                var existingControls = new List<WindAnalysisObjectItemControl>();
                // Collects only the row controls; the empty-state panel is also a child but is not
                // a WindAnalysisObjectItemControl, so it is skipped here.
                for (int i = 0; i < analysisObjectList.Children.Count; i++)
                {
                    if (analysisObjectList.Children[i] is WindAnalysisObjectItemControl c)
                    {
                        existingControls.Add(c);
                    }
                }
                // Every child, including the empty-state placeholder, is detached here and
                // re-added below only if still needed.
                analysisObjectList.Children.Clear();
                // The manager's order sets the row order, since rows are appended in this
                // sequence.
                var objects = manager.GetAnalysisObjects();
                for (int i = 0; i < objects.Count; i++)
                {
                    var obj = objects[i];
                    var ctrl = (WindAnalysisObjectItemControl)null;
                    // Linear search by Id. Duplicate Ids would make every matching object reuse
                    // the first control found.
                    for (int j = 0; j < existingControls.Count; j++)
                    {
                        if (existingControls[j].State.Id == obj.Id) { ctrl = existingControls[j]; break; }
                    }

                    if (ctrl != null)
                    {
                        // A reused row gets its name, mode, visibility and selection refreshed
                        // from the manager object before it is re-added.
                        ctrl.RefreshState(obj.Name, obj.Mode, obj.IsVisible, obj.IsSelected, null, Unit.None);
                        analysisObjectList.AddChild(ctrl);
                    }
                    else
                    {
                        // New rows take their state from the manager object; each callback acts on
                        // the row's own state Id and then triggers a full rebuild.
                        var state = new WindAnalysisObjectState(obj.Id, obj.Name, obj.Mode, obj.IsVisible, obj.IsSelected);
                        // Find both selects the object and zooms to it; the visibility toggle
                        // passes the state's already flipped IsVisible value to the manager.
                        var newCtrl = new WindAnalysisObjectItemControl(state)
                        {
                            OnSelectClicked = s => { _manager.SelectAnalysisObject(s.Id); RefreshAnalysisList(); },
                            OnFindClicked = s => { _manager.SelectAnalysisObject(s.Id); _manager.ZoomAnalysisObject(s.Id); RefreshAnalysisList(); },
                            OnVisibilityToggled = s => { _manager.SetAnalysisObjectVisibility(s.Id, s.IsVisible.Active); RefreshAnalysisList(); },
                            OnDeleteClicked = s => { _manager.DeleteAnalysisObject(s.Id); RefreshAnalysisList(); }
                        };
                        analysisObjectList.AddChild(newCtrl);
                    }
                }

                // Dispose controls that were not reused.
                foreach (var c in existingControls)
                {
                    // A control is disposed only if no current object has its Id, so reused rows
                    // survive the rebuild. Controls for deleted objects are released here.
                    var reused = false;
                    for (int i = 0; i < objects.Count; i++)
                    {
                        if (objects[i].Id == c.State.Id) { reused = true; break; }
                    }
                    if (!reused) c.Dispose();
                }

                // With zero objects the placeholder becomes the only child of the list; otherwise
                // it stays detached and hidden.
                if (objects.Count == 0)
                {
                    analysisObjectList.AddChild(analysisObjectEmptyState);
                    analysisObjectEmptyState.Visible = true;
                }
                else
                {
                    analysisObjectEmptyState.Visible = false;
                }

                // Scrolls to the first selected row only. If no row is selected the scroll
                // position is left unchanged.
                for (int i = 0; i < analysisObjectList.Children.Count; i++)
                {
                    if (analysisObjectList.Children[i] is WindAnalysisObjectItemControl ctrl && ctrl.State.IsSelected.Active)
                    {
                        analysisObjectList.ScrollToControl(ctrl);
                        break;
                    }
                }

                // Marks the panel for repaint and asks the host for a new layout, since the row
                // count and list contents may have changed.
                MarkDirty();
                NeedsLayout?.Invoke();
            }

            // Initial population, so the list reflects objects the manager already holds when the
            // panel opens.
            RefreshAnalysisList();

            // Left clicks on the list that no row has already handled select Guid.Empty, then
            // rebuild so row highlights update.
            analysisObjectList.MouseClick.Subscribe(e =>
            {
                // Rows mark their clicks handled, and this check keeps such clicks from also
                // reaching the deselect below.
                if (e.Button != MouseButton.Left || e.Handled) return;
                _manager.SelectAnalysisObject(Guid.Empty);

                RefreshAnalysisList();
            });

            // Reacts only to CurrentValue changes of the domain count. It updates hasDomain first
            // and then rebuilds the list.
            PropertyChangedEventHandler domainObjectCountChangedHandler = (_, e) =>
            {
                if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
                {
                    return;
                }

                // Example: a count going from 0 to 3 turns hasDomain on, which reveals the
                // analysis outliner.
                hasDomain.Active = manager.DomainObjectCount.CurrentValue > 0;

                RefreshAnalysisList();
            };
            // Any change in the analysis object count, whether from this panel or elsewhere,
            // rebuilds the rows.
            PropertyChangedEventHandler analysisObjectListChangedHandler = (_, e) =>
            {
                if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
                {
                    return;
                }

                RefreshAnalysisList();
            };
            // The manager bindings can live longer than this panel, so each handler added here has
            // a matching removal registered with TrackDispose below.
            manager.DomainObjectCount.PropertyChanged += domainObjectCountChangedHandler;
            manager.AnalysisObjectCount.PropertyChanged += analysisObjectListChangedHandler;
            TrackDispose(() => manager.DomainObjectCount.PropertyChanged -= domainObjectCountChangedHandler);
            TrackDispose(() => manager.AnalysisObjectCount.PropertyChanged -= analysisObjectListChangedHandler);

            // --- Results Toggle ---
            var modeToggle = new SegmentedToggle
            {
                Binding = manager.AverageResults,
                FixedHeight = Settings.SliderHeight,
                LeftContent = new Label(Strings.Instant_Label) { Font = LabelFont.Default, IsEditable = false },
                RightContent = new Label(Strings.Average_Label) { Font = LabelFont.Default, IsEditable = false }
            }.WithDocumentationId("microclimate.toggle.average").WithExtendedTooltip();

            // Switches between Direction and Comfort display through manager.WindComfortMode; it
            // is the first control added to the panel.
            var windComfortToggle = new SegmentedToggle
            {
                Binding = manager.WindComfortMode,
                FixedHeight = Settings.SliderHeight,
                LeftContent = new Label(Strings.Direction_Label) { Font = LabelFont.Bold, IsEditable = false },
                RightContent = new Label(Strings.Comfort_Label) { Font = LabelFont.Bold, IsEditable = false }
            }.WithDocumentationId("microclimate.toggle.wind-comfort").WithExtendedTooltip();

            var shadowsToggle = new SegmentedToggle
            {
                Binding = manager.ShadowOverlay,
                FixedHeight = Settings.SliderHeight,
                LeftContent = new Label(Strings.Hidden_Label) { Font = LabelFont.Default, IsEditable = false },
                RightContent = new Label(Strings.Visible_Label) { Font = LabelFont.Default, IsEditable = false }
            }.WithDocumentationId("microclimate.button-row.shadows").WithExtendedTooltip();

            // Shown only while ShadowOverlay is on, through the swappable section near the end of
            // the constructor.
            var shadowColor = new SolidColor(manager.ShadowOverlayColor)
            {
                FixedHeight = Settings.SliderHeight,
                CornerRadius = 4,
                OnRequestEdit = globalSettings.EditColor,
                PresetProvider = ColorPresets.GetShadowPresets
            };

            // Colour stops are edited through the global settings' colour editor; presets come
            // from GradientPresets.GetMicroclimatePresets.
            var utciGradient = new GradientControl(manager.Gradient)
            {
                FixedHeight = Settings.SliderHeight,
                CornerRadius = 4,
                OnRequestEdit = stop => globalSettings.EditColor(stop),
                PresetProvider = GradientPresets.GetMicroclimatePresets
            };

            // --- Time & Sky ---
            var coldestPreset = UtciExtremaPreset.Empty;
            // Both presets start as Empty, which is not IsAvailable (month 0), so the buttons
            // match nothing until RefreshUtciExtremaPresets computes real values.
            var hottestPreset = UtciExtremaPreset.Empty;

            // Both buttons are toggles whose IsOn state is driven by UpdateDateHighlight, not by
            // clicks alone.
            var coldestButton = CreateUtciPresetButton("Coldest", "microclimate.button-row.date.coldest");
            var hottestButton = CreateUtciPresetButton("Hottest", "microclimate.button-row.date.hottest");
            coldestButton.IsToggle = true;
            hottestButton.IsToggle = true;

            // Recomputes the coldest and hottest hours from the hourly weather data and the
            // current sun and wind blocking scenario. With keepSelectedPreset true, a preset that
            // matched the current month, day and hour before recomputing is reapplied afterwards,
            // so a selected Coldest or Hottest follows the new extreme hour.
            void RefreshUtciExtremaPresets(bool keepSelectedPreset = false)
            {
                // The match has to be checked before the presets are replaced, because afterwards
                // coldestPreset and hottestPreset hold the new values.
                var wasColdestSelected = keepSelectedPreset && coldestPreset.Matches(
                    (int)_manager.UtciMonth.CurrentValue,
                    (int)_manager.UtciDay.CurrentValue,
                    (int)_manager.UtciHour.CurrentValue);
                var wasHottestSelected = keepSelectedPreset && hottestPreset.Matches(
                    (int)_manager.UtciMonth.CurrentValue,
                    (int)_manager.UtciDay.CurrentValue,
                    (int)_manager.UtciHour.CurrentValue);

                // Blocked sun or wind in the global settings removes that factor from the UTCI
                // scan, so the extreme hours can move when either toggle changes.
                var extremaPresets = CalculateUtciExtremaPresets(
                    _settings.HourlyWeatherData,
                    includeSun: !_settings.UtciSunBlocked.Active,
                    includeWind: !_settings.UtciWindBlocked.Active);

                // Item1 is the coldest and Item2 the hottest, matching the named tuple returned by
                // CalculateUtciExtremaPresets.
                coldestPreset = extremaPresets.Item1;
                hottestPreset = extremaPresets.Item2;

                coldestButton.TooltipText = FormatUtciExtremaPresetTooltip("Coldest UTCI hour", coldestPreset);
                hottestButton.TooltipText = FormatUtciExtremaPresetTooltip("Hottest UTCI hour", hottestPreset);

                // Coldest wins when both presets matched the same hour. If neither matched, only
                // the highlight is refreshed and the date is left alone.
                if (wasColdestSelected)
                {
                    ApplyUtciExtremaPreset(coldestPreset);
                }
                else if (wasHottestSelected)
                {
                    ApplyUtciExtremaPreset(hottestPreset);
                }
                else
                {
                    UpdateDateHighlight();
                }
            }

            // Lights a preset button only when its month, day and hour all equal the current
            // slider values. Any other date leaves both buttons off.
            void UpdateDateHighlight()
            {
                int m = (int)_manager.UtciMonth.CurrentValue;
                int d = (int)_manager.UtciDay.CurrentValue;
                int h = (int)_manager.UtciHour.CurrentValue;
                // Unavailable presets never match, so both buttons stay off while there is no
                // weather data.
                coldestButton.IsOn = coldestPreset.Matches(m, d, h);
                hottestButton.IsOn = hottestPreset.Matches(m, d, h);
            }

            // Moves the date sliders to the preset's hour and switches the sky to index 3,
            // "Historical" in skyConditions, so radiation comes from the recorded data.
            void ApplyUtciExtremaPreset(UtciExtremaPreset preset)
            {
                // An Empty or invalid preset changes no values and only refreshes the highlight.
                if (!preset.IsAvailable)
                {
                    UpdateDateHighlight();
                    return;
                }

                // Each assignment fires the month, day or hour handlers. The month handler sets a
                // seasonal sky condition, which the SkyCondition assignment below then overrides.
                _manager.UtciMonth.CurrentValue = preset.Month;
                _manager.UtciDay.CurrentValue = preset.Day;
                _manager.UtciHour.CurrentValue = preset.Hour;
                // Setting the sky after the month, day and hour matters, because
                // UpdateSkyConditionForSeason runs on the month change and would otherwise leave a
                // seasonal sky in place.
                _manager.SkyCondition.CurrentValue = 3;

                UpdateDateHighlight();
            }

            // The handlers read the captured variables at click time, so they use whatever presets
            // the latest refresh produced.
            coldestButton.Clicked.Subscribe(_ => ApplyUtciExtremaPreset(coldestPreset));
            hottestButton.Clicked.Subscribe(_ => ApplyUtciExtremaPreset(hottestPreset));
            // Sets the initial button state; both stay off here because the presets are still
            // Empty.
            UpdateDateHighlight();

            // Also update highlight when global sliders move
            PropertyChangedEventHandler updateDateHighlightHandler = (_, e) => { if (e.PropertyName == nameof(NumericalBinding.CurrentValue)) UpdateDateHighlight(); };
            // One shared handler keeps the highlight in sync whenever month, day or hour changes
            // from any source.
            _manager.UtciMonth.PropertyChanged += updateDateHighlightHandler;
            _manager.UtciDay.PropertyChanged += updateDateHighlightHandler;
            _manager.UtciHour.PropertyChanged += updateDateHighlightHandler;

            // Removes the shared handler from all three bindings together.
            TrackDispose(() =>
            {
                _manager.UtciMonth.PropertyChanged -= updateDateHighlightHandler;
                _manager.UtciDay.PropertyChanged -= updateDateHighlightHandler;
                _manager.UtciHour.PropertyChanged -= updateDateHighlightHandler;
            });

            // Fires only on Active changes of the sun or wind blocking toggles, and recomputes the
            // presets while keeping a selected preset applied.
            PropertyChangedEventHandler utciScenarioChangedHandler = (_, e) =>
            {
                if (e.PropertyName != nameof(BooleanBinding.Active))
                {
                    return;
                }

                RefreshUtciExtremaPresets(keepSelectedPreset: true);
            };
            // These bindings belong to the global settings, which can outlive this panel, so
            // TrackDispose removes the handler below.
            _settings.UtciSunBlocked.PropertyChanged += utciScenarioChangedHandler;
            _settings.UtciWindBlocked.PropertyChanged += utciScenarioChangedHandler;
            TrackDispose(() =>
            {
                _settings.UtciSunBlocked.PropertyChanged -= utciScenarioChangedHandler;
                _settings.UtciWindBlocked.PropertyChanged -= utciScenarioChangedHandler;
            });

            // --- Assembly ---
            this.AddHeader(Strings.Microclimate_Label.ToUpperInvariant())
                .AddVerticalSpace(Settings.SpaceDouble);

            // Assembly starts here, and the order of the AddChild and Add calls below is the
            // on-screen order.
            AddChild(windComfortToggle);

            this.AddVerticalSpace(Settings.SpaceDouble)
                .AddHeaderSecondary(Strings.Geometry_Label);

            AddChild(domainButton);

            // Shows the analysis outliner only while hasDomain is active; the first callback adds
            // nothing, so the slot stays empty without a domain.
            this.AddSwappableSection(hasDomain, _ => { }, p =>
            {
                p.AddVerticalSpace(Settings.SpaceHalf);
                p.AddChild(analysisOutliner);
            });

            // --- Results ---
            // Load recordings for the active document
            var recordingLibrary = _manager as IRecordingLibraryCapable;
            // Loads recordings before ComputeHasAnySimData runs, so the saved-recording count it
            // reads is current. Both steps are skipped when the manager does not implement
            // IRecordingLibraryCapable.
            recordingLibrary?.LoadRecordingsForActiveDocument();

            // True when any of these holds: a simulation is running, statistics exist, analysis
            // objects exist, or at least one recording is saved.
            bool ComputeHasAnySimData()
            {
                // This is a direct cast, so a manager that does not implement
                // ISimulationControllable throws InvalidCastException here and at each later use.
                return ((ISimulationControllable)_manager).IsSimulationRunning.Active
                    || _manager.LatestStatistics != null
                    || _manager.AnalysisObjectCount.CurrentValue > 0
                    || (recordingLibrary?.Recordings.Count ?? 0) > 0;
            }

            // Controls whether the Simulation section is shown. Simulation state, analysis count,
            // recording list and statistics events all recompute it.
            var hasSimData = new BooleanBinding { Active = ComputeHasAnySimData() };

            void RefreshHasSimData()
            {
                hasSimData.Active = ComputeHasAnySimData();
            }

            // Reacts only to the Active property of IsSimulationRunning.
            PropertyChangedEventHandler simulationRunningChangedHandler = (_, e) =>
            {
                if (e.PropertyName == nameof(BooleanBinding.Active)) RefreshHasSimData();
            };
            PropertyChangedEventHandler analysisObjectCountChangedHandler = (_, e) =>
            {
                if (e.PropertyName == nameof(NumericalBinding.CurrentValue)) RefreshHasSimData();
            };
            ((ISimulationControllable)_manager).IsSimulationRunning.PropertyChanged += simulationRunningChangedHandler;
            // This is a second subscription on AnalysisObjectCount, separate from the list rebuild
            // handler, and updates only the sim-data flag.
            _manager.AnalysisObjectCount.PropertyChanged += analysisObjectCountChangedHandler;

            // Subscribe to shared recording list changes (e.g., when Wind panel saves a recording)
            System.ComponentModel.ListChangedEventHandler recordingsChangedHandler = (_, _) => RefreshHasSimData();
            // Without a recording library no list handler is attached, and the matching
            // TrackDispose below checks for null as well.
            if (recordingLibrary != null)
            {
                recordingLibrary.Recordings.ListChanged += recordingsChangedHandler;
            }
            TrackDispose(() => ((ISimulationControllable)_manager).IsSimulationRunning.PropertyChanged -= simulationRunningChangedHandler);
            TrackDispose(() => _manager.AnalysisObjectCount.PropertyChanged -= analysisObjectCountChangedHandler);
            // Mirrors the conditional subscription above.
            TrackDispose(() =>
            {
                if (recordingLibrary != null)
                {
                    recordingLibrary.Recordings.ListChanged -= recordingsChangedHandler;
                }
            });

            // The Simulation section and its control panel exist only while hasSimData is active.
            // The manager is passed for both of its first two parameters.
            this.AddSwappableSection(hasSimData, _ => { }, p =>
            {
                p.AddVerticalSpace(Settings.SpaceSingle)
                    .AddHeaderSecondary("Simulation");
                p.AddChild(new SimulationControlPanel(_manager, _manager, recordingModeDocumentationId: "microclimate.toggle.live-recording"));
            });

            // Year, preset buttons, month, day and hour rows. The month, day and hour sliders
            // write the same manager bindings that the presets and weather lookup use.
            this
                .AddVerticalSpace(Settings.SpaceSingle)
                .AddHeaderSecondary(Strings.DateTime_Label)
                .AddDocumentedLabelAndSliderExtended("microclimate.settings.design-year", "Year", globalSettings.ProjectionYear, null, 1, null, false)
                .AddDocumentedLabelAndControlsExtended("microclimate.button-row.date", "Preset", coldestButton, hottestButton)
                .AddDocumentedLabelAndMonthSliderExtended("microclimate.slider.month", Strings.Month_Label, manager.UtciMonth)
                .AddDocumentedLabelAndSliderExtended("microclimate.slider.day", Strings.Day_Label, manager.UtciDay, null, -1, null, false)
                .AddDocumentedLabelAndSliderExtended("microclimate.slider.hour", Strings.Hour_Label, manager.UtciHour, null, 1, null, false);

            // The list order defines the SkyCondition values: 0 Sunny, 1 Overcast, 2 Cloudy, 3
            // Historical. UpdateWeatherFromSlider and UpdateSkyConditionForSeason rely on these
            // indices.
            var skyConditions = new List<string>
            {
                "Sunny",
                "Overcast",
                "Cloudy",
                "Historical"
            };

            // The initial selection is taken from the binding, read as an integer index.
            var skyDropDown = new TextDropDown
            {
                ItemsProvider = () => skyConditions,
                SelectedIndex = (int)manager.SkyCondition.CurrentValue,
                FixedHeight = Settings.SliderHeight
            };
            // Two-way sync: dropdown changes write the binding, and skyConditionChangedHandler
            // below writes binding changes back to the dropdown.
            skyDropDown.SelectionChanged += (s, idx) => 
            {
                _manager.SkyCondition.CurrentValue = idx;
            };

            // Keeps the dropdown showing the sky value that presets or the seasonal rule set in
            // code.
            PropertyChangedEventHandler skyConditionChangedHandler = (_, e) =>
            {
                if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
                {
                    return;
                }

                skyDropDown.SelectedIndex = (int)manager.SkyCondition.CurrentValue;
            };
            // Removal is tracked so the manager binding does not keep the dropdown alive.
            manager.SkyCondition.PropertyChanged += skyConditionChangedHandler;
            TrackDispose(() => manager.SkyCondition.PropertyChanged -= skyConditionChangedHandler);

            this
                .AddVerticalSpace(Settings.SpaceSingle)
                .AddHeaderSecondary(Strings.Settings_Label)
                .AddDocumentedLabelAndControlsExtended("microclimate.dropdown.sky", Strings.Sky_Label, skyDropDown)
                .AddDocumentedLabelAndSliderExtended("microclimate.slider.air-temp", Strings.AirTemp_Label, manager.UtciAirTemp.WithSliderSettingsLimits(-273.15, double.PositiveInfinity, false), out var airTempSlider, new UnitBinding { Unit = Unit.Degree }, increment: 1, allowCustomization: true)
                .AddDocumentedLabelAndSliderExtended("microclimate.slider.humidity", Strings.Humidity_Label, manager.UtciRelativeHumidity.WithSliderSettingsLimits(0, 100, true), out var humiditySlider, new UnitBinding { Unit = Unit.Percent }, increment: 1, allowCustomization: true);

            this
                .AddVerticalSpace(Settings.SpaceSingle)
                .AddHeaderSecondary(Strings.Wind_Label)
                .AddDocumentedLabelAndSliderExtended("microclimate.slider.direction", Strings.Direction_Label, manager.AnalysisMeshRotation.WithSliderSettingsLimits(0, 360, true), out var windDirectionSlider, new UnitBinding { Unit = Unit.Degree }, increment: 1, allowCustomization: true)
                .AddDocumentedLabelAndControlsExtended("microclimate.toggle.average", Strings.Results_Label, modeToggle);

            this
                .AddVerticalSpace(Settings.SpaceSingle)
                .AddHeaderSecondary(Strings.Appearance_Label)
                .AddDocumentedLabelAndControlsExtended("microclimate.gradient.utci", Strings.UTCI_Label, utciGradient)
                .AddDocumentedLabelAndControlsExtended("microclimate.button-row.shadows", Strings.Shadows_Label, shadowsToggle);

            // The shadow colour row appears only while ShadowOverlay is on.
            this.AddSwappableSection(manager.ShadowOverlay, _ => { }, p =>
            {
                p.AddDocumentedLabelAndControls("microclimate.color.shadow", Strings.Shadow_Label, shadowColor);
            });

            // Subscribe to statistics updates to enable/disable results section
            System.EventHandler<AnalysisStatisticsResult> statisticsUpdatedHandler = (_, __) => RefreshHasSimData();
            // New statistics can switch hasSimData on, which reveals the Simulation section.
            _manager.StatisticsUpdated += statisticsUpdatedHandler;
            TrackDispose(() => _manager.StatisticsUpdated -= statisticsUpdatedHandler);

            // Assigned only inside the ExpertSection callback; UpdateWeatherFromSlider checks both
            // for null before touching them.
            Slider dniSlider = null;
            Slider dhiSlider = null;

            // Chooses a sky index from the month and hemisphere: summer gives 0 (Sunny), winter
            // gives 2 (Cloudy), other months give 1 (Overcast).
            void UpdateSkyConditionForSeason()
            {
                var month = (int)_manager.UtciMonth.CurrentValue;
                var isSouthern = _settings.IsSouthernHemisphere;
                // Example: month 7 is summer in the north and gives 0, but in the south it falls
                // in 6 to 8, so it is winter and gives 2. Month 4 is neither and gives 1.
                var isSummer = isSouthern ? month == 12 || month == 1 || month == 2 : month >= 6 && month <= 8;
                var isWinter = isSouthern ? month >= 6 && month <= 8 : month == 12 || month == 1 || month == 2;
                // This overwrites any sky the user picked whenever the month changes, including
                // Historical.
                _manager.SkyCondition.CurrentValue = isSummer ? 0 : isWinter ? 2 : 1;
            }

            // On a month change the sky is set first, so the weather lookup that follows uses the
            // new sky index for radiation.
            PropertyChangedEventHandler monthWeatherChangedHandler = (_, e) =>
            {
                if (e.PropertyName == nameof(NumericalBinding.CurrentValue))
                {
                    UpdateSkyConditionForSeason();
                    UpdateWeatherFromSlider();
                }
            };
            // Every change of month, day, hour or sky, and every weather data change, re-reads the
            // weather for the selected hour.
            _manager.UtciMonth.PropertyChanged += monthWeatherChangedHandler;
            TrackDispose(() => _manager.UtciMonth.PropertyChanged -= monthWeatherChangedHandler);

            // A day change only re-reads the weather; the sky is left as is.
            PropertyChangedEventHandler dayWeatherChangedHandler = (_, e) =>
            {
                if (e.PropertyName == nameof(NumericalBinding.CurrentValue)) UpdateWeatherFromSlider();
            };
            _manager.UtciDay.PropertyChanged += dayWeatherChangedHandler;
            TrackDispose(() => _manager.UtciDay.PropertyChanged -= dayWeatherChangedHandler);

            PropertyChangedEventHandler hourWeatherChangedHandler = (_, e) =>
            {
                if (e.PropertyName == nameof(NumericalBinding.CurrentValue))
                {
                    UpdateWeatherFromSlider();
                }
            };
            _manager.UtciHour.PropertyChanged += hourWeatherChangedHandler;
            TrackDispose(() => _manager.UtciHour.PropertyChanged -= hourWeatherChangedHandler);

            PropertyChangedEventHandler skyWeatherChangedHandler = (_, e) =>
            {
                if (e.PropertyName == nameof(NumericalBinding.CurrentValue)) UpdateWeatherFromSlider();
            };
            _manager.SkyCondition.PropertyChanged += skyWeatherChangedHandler;
            TrackDispose(() => _manager.SkyCondition.PropertyChanged -= skyWeatherChangedHandler);

            // New weather data can move the extreme hours, so the presets are recomputed, with a
            // selected one kept, before the sliders are refreshed.
            var weatherDataChangedHandler = (Action)(() =>
            {
                RefreshUtciExtremaPresets(keepSelectedPreset: true);
                UpdateWeatherFromSlider();
            });
            globalSettings.WeatherDataChanged += weatherDataChangedHandler;
            TrackDispose(() => globalSettings.WeatherDataChanged -= weatherDataChangedHandler);

            // The radiation sliders are created inside this callback and assigned through the
            // captured dniSlider and dhiSlider variables.
            _expertSection = new ExpertSection(_settings.ExpertMode, section =>
            {
                section
                    .AddVerticalSpace(Settings.SpaceDouble)
                    .AddHeaderSecondary(Strings.AdvancedSettings_Label)
                    .AddDocumentedLabelAndSliderExtended("microclimate.slider.resolution", Strings.Resolution_Label, manager.Resolution.WithSliderSettingsLimits(0.01, double.PositiveInfinity, true), globalSettings.UnitSystem, increment: -1, allowCustomization: true)
                    .AddVerticalSpace(Settings.SpaceSingle)
                    .AddHeaderSecondary(Strings.SolarRadiation_Label);
                // One unit binding is shared by the DNI and DHI sliders.
                var radiationUnitBinding = new UnitBinding { Unit = Unit.WattPerMeterSq };
                section.AddDocumentedLabelAndSliderExtended("microclimate.slider.dni", Strings.DNI_Label, manager.UtciDNI.WithSliderSettingsLimits(0, double.PositiveInfinity, true), out dniSlider, radiationUnitBinding, increment: 10, allowCustomization: true);
                section.AddDocumentedLabelAndSliderExtended("microclimate.slider.dhi", Strings.DHI_Label, manager.UtciDHI.WithSliderSettingsLimits(0, double.PositiveInfinity, true), out dhiSlider, radiationUnitBinding, increment: 10, allowCustomization: true);
            });

            // The expert section is the last child, below Appearance.
            AddChild(_expertSection);

            // Apply initial presets
            RefreshUtciExtremaPresets(false);
            // Initial weather fill, so the temperature, humidity, wind and radiation sliders show
            // values for the starting date.
            UpdateWeatherFromSlider();

            // Looks up the hourly record for the current month, day and hour and writes its values
            // into the manager bindings and the slider reference markers. It returns without
            // changes when fewer than 8760 records exist or the index falls outside the array.
            void UpdateWeatherFromSlider()
            {
                var hourlyData = _settings.HourlyWeatherData;
                // 8760 is 365 days times 24 hours; data shorter than a full year leaves every
                // value as it is.
                if (hourlyData == null || hourlyData.Length < 8760) return;

                var month = (int)_manager.UtciMonth.CurrentValue;
                var day = (int)_manager.UtciDay.CurrentValue;
                var hour = (int)_manager.UtciHour.CurrentValue;

                // 2001 is not a leap year, so February has 28 days and the year has 8760 hours.
                // DateTime.DaysInMonth throws for a month outside 1 to 12.
                var daysInMonth = DateTime.DaysInMonth(2001, month);
                if (day > daysInMonth) day = daysInMonth;

                // Days past the end of the month are clamped: day 31 in April becomes 30. Example:
                // March 1 at hour 12 gives day of year 60 and index 59 * 24 + 12 = 1428.
                var date = new DateTime(2001, month, day);
                var dayOfYear = date.DayOfYear;
                
                // Index: (dayOfYear - 1) * 24 + hour
                var index = (dayOfYear - 1) * 24 + hour;
                // An hour outside 0 to 23 could push the index past the array, and this check
                // stops that lookup.
                if (index < 0 || index >= hourlyData.Length) return;

                // Records are in hour-of-year order from January 1 at hour 0.
                var data = hourlyData[index];

                // Temperature and humidity are always overwritten from the record; the reference
                // markers show the recorded value on each slider.
                _manager.UtciAirTemp.CurrentValue = data.DryBulbTemperature;
                _manager.UtciRelativeHumidity.CurrentValue = data.RelativeHumidity;
                airTempSlider.ReferenceValue = data.DryBulbTemperature;
                humiditySlider.ReferenceValue = data.RelativeHumidity;

                // A valid direction rotates the analysis mesh. An invalid one leaves the rotation
                // as it was and only clears the slider's reference marker.
                if (TryNormalizeWindDirection(data.WindDirection, out var formattedWindDirection))
                {
                    _manager.AnalysisMeshRotation.CurrentValue = formattedWindDirection;
                    windDirectionSlider.ReferenceValue = formattedWindDirection;
                }
                else
                {
                    windDirectionSlider.ReferenceValue = null;
                }

                // Sky index 3 (Historical) copies recorded radiation; indices 0 to 2 estimate it
                // from the sun position instead.
                var skyCondition = (int)_manager.SkyCondition.CurrentValue;
                // Any index other than 3 takes the estimating branch.
                if (skyCondition == 3)
                {
                    _manager.UtciDNI.CurrentValue = data.DirectNormalRadiation;
                    _manager.UtciDHI.CurrentValue = data.DiffuseHorizontalRadiation;

                    if (dniSlider != null)
                    {
                        dniSlider.ReferenceValue = data.DirectNormalRadiation;
                    }

                    if (dhiSlider != null)
                    {
                        dhiSlider.ReferenceValue = data.DiffuseHorizontalRadiation;
                    }
                }
                else
                {
                    // Calculate estimated solar radiation based on sky condition
                    var sunVec = Helpers.GenerateSunVectorAtTime(_settings.Latitude, _settings.Longitude, month, day, hour, SolarTimeMode.LocalStandardTime);
                    // The Z component of the sun vector is used as the sine of solar altitude.
                    var sinAlt = sunVec.Z;
                    
                    // At or below the horizon both radiation values are zero.
                    if (sinAlt <= 0)
                    {
                        _manager.UtciDNI.CurrentValue = 0;
                        _manager.UtciDHI.CurrentValue = 0;
                        if (dniSlider != null) dniSlider.ReferenceValue = 0;
                        if (dhiSlider != null) dhiSlider.ReferenceValue = 0;
                    }
                    else
                    {
                        // Sunny, Overcast and Cloudy map to 0.7, 0.35 and 0.15. Any other index
                        // uses 0.15, though index 3 never reaches this branch.
                        var turbidity = (int)_manager.SkyCondition.CurrentValue switch
                        {
                            0 => 0.7,  // Sunny
                            1 => 0.35, // Overcast
                            2 => 0.15, // Cloudy
                            _ => 0.15
                        };

                        // The clear-sky GHI is computed from solar altitude, day of year and this
                        // sky factor.
                        var GHI = Helpers.ComputeClearSkyGHI(sinAlt, dayOfYear, turbidity);

                        // R is the share of GHI taken as diffuse, computed piecewise from the sky
                        // factor.
                        double R;
                        if (turbidity <= 0.22)
                        {
                            // Example: Cloudy (0.15) gives R = 1 - 0.0135 = 0.9865, so almost all
                            // radiation is diffuse.
                            R = 1.0 - 0.09 * turbidity;
                        }
                        else if (turbidity <= 0.8)
                        {
                            // Example: Overcast (0.35) gives R of about 0.904, and Sunny (0.7)
                            // gives about 0.244, leaving most radiation as direct.
                            R = 0.9511 - 0.1604 * turbidity + 4.388 * turbidity * turbidity - 16.638 * turbidity * turbidity * turbidity + 12.336 * turbidity * turbidity * turbidity * turbidity;
                        }
                        else
                        {
                            // Values above 0.8 use a constant; the three values mapped above never
                            // reach this branch.
                            R = 0.165;
                        }

                        // Example: with GHI 500 and Sunny R 0.244, DHI is 122.
                        var DHI = R * GHI;
                        // The direct component divides by the altitude sine, and dividing by a
                        // sine at or below 0.087 is skipped with DNI set to 0. Example: with GHI
                        // 500, DHI 122 and sinAlt 0.5, DNI is 378 / 0.5 = 756.
                        var DNI = sinAlt > 0.087 ? (GHI - DHI) / sinAlt : 0;

                        // Clamped to zero in case the GHI calculation ever gives a negative
                        // remainder.
                        _manager.UtciDNI.CurrentValue = Math.Max(0, DNI);
                        _manager.UtciDHI.CurrentValue = Math.Max(0, DHI);

                        if (dniSlider != null) dniSlider.ReferenceValue = Math.Max(0, DNI);
                        if (dhiSlider != null) dhiSlider.ReferenceValue = Math.Max(0, DHI);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the Coldest or Hottest button. Its tooltip starts with a waiting message until
        /// RefreshUtciExtremaPresets replaces it.
        /// </summary>
        private static Button CreateUtciPresetButton(string text, string documentationId)
        {
            return new Button(text)
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                TooltipAnchor = Anchor.Bottom,
                TooltipOffset = new SizeF(0, -5),
                TooltipText = "Waiting for hourly weather data",
                DocumentationId = documentationId
            };
        }

        /// <summary>
        /// One hour of the year given as month, day and hour. A preset counts as usable only when
        /// IsAvailable holds.
        /// </summary>
        private readonly struct UtciExtremaPreset
        {
            /// <summary>
            /// With month 0 and day 0 this preset fails IsAvailable, so it stands for "no data" and
            /// never matches any date.
            /// </summary>
            public static readonly UtciExtremaPreset Empty = new UtciExtremaPreset(0, 0, 0);

            public UtciExtremaPreset(int month, int day, int hour)
            {
                Month = month;
                Day = day;
                Hour = hour;
            }

            public int Month { get; }

            public int Day { get; }

            public int Hour { get; }

            /// <summary>
            /// Day is checked only for being 1 or more, since presets built by
            /// CreateUtciExtremaPreset always come from a real calendar date.
            /// </summary>
            public bool IsAvailable => Month is >= 1 and <= 12 && Day >= 1 && Hour is >= 0 and <= 23;

            /// <summary>
            /// An unavailable preset never matches, even when the given values equal its own
            /// fields.
            /// </summary>
            public bool Matches(int month, int day, int hour)
            {
                return IsAvailable && Month == month && Day == day && Hour == hour;
            }
        }

        /// <summary>
        /// A thin bar that turns vertical pointer drags into incremental height changes reported
        /// through OnDragY.
        /// </summary>
        private class ResizeHandleControl : Panel
        {
            /// <summary>
            /// Set on left button down and cleared on left button up. Moves are reported only in
            /// between.
            /// </summary>
            private bool _isDragging;
            private bool _isHovering;
            /// <summary>
            /// Pointer Y at the last reported move. It is reset after each report, so each delta is
            /// relative to the previous one rather than to the drag start.
            /// </summary>
            private float _startScreenY;

            /// <summary>
            /// Receives the Y change in pixels since the last report; the panel adds it to the list
            /// height.
            /// </summary>
            public Action<float> OnDragY { get; set; }

            /// <summary>
            /// Fixed to 4 px by 160 px and centred in its container.
            /// </summary>
            public ResizeHandleControl()
            {
                FixedHeight = 4;
                FixedWidth = 160;
                BackgroundColor = StyleManager.GetColor(ColorKey.Separator);
                CornerRadius = 2.5f;
                HorizontalAlignment = HorizontalAlignment.Center;

                // Restores the default cursor only if the hover cursor was set, which avoids
                // repeated cursor changes.
                MouseLeave.Subscribe(_ =>
                {
                    if (_isHovering)
                    {
                        _isHovering = false;
                        CursorChanged?.Invoke(CursorType.Default);
                    }
                });
            }

            /// <summary>
            /// The three overrides opt this control into down, move and up events.
            /// </summary>
            protected override bool HandlesMouseDown => true;

            protected override bool HandlesMouseMove => true;

            protected override bool HandlesMouseUp => true;

            /// <summary>
            /// Only the left button starts a drag. The event is marked handled, so the list's click
            /// handler does not also deselect.
            /// </summary>
            protected override void OnMouseDown(MouseEvent e)
            {
                base.OnMouseDown(e);
                if (e.Button != MouseButton.Left)
                {
                    return;
                }

                _isDragging = true;
                _startScreenY = GetPointerY(e);
                e.Handled = true;
                // Captures the mouse for the drag; OnMouseUp releases it.
                CaptureMouse();
            }

            /// <summary>
            /// Every move sets the resize cursor on first hover. While dragging, it reports
            /// movement larger than 0.1 px.
            /// </summary>
            protected override void OnMouseMove(MouseEvent e)
            {
                base.OnMouseMove(e);
                if (!_isHovering)
                {
                    _isHovering = true;
                    CursorChanged?.Invoke(CursorType.ResizeVertical);
                }

                if (!_isDragging)
                {
                    return;
                }

                var pointerY = GetPointerY(e);
                var delta = pointerY - _startScreenY;
                // Moves of 0.1 px or less are not reported, and because the start point is not
                // reset, they add up until they pass the threshold.
                if (Math.Abs(delta) > 0.1f)
                {
                    OnDragY?.Invoke(delta);
                    // Resetting the start point after each report keeps the deltas from adding up
                    // twice across calls.
                    _startScreenY = pointerY;
                }

                e.Handled = true;
            }

            /// <summary>
            /// Ends the drag only on a left button up during a drag; other buttons leave the drag
            /// active.
            /// </summary>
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

            /// <summary>
            /// Prefers the event's screen location and otherwise converts the local location to
            /// global coordinates, so start and current positions use the same space.
            /// </summary>
            private float GetPointerY(MouseEvent e)
            {
                if (!e.HasScreenLocation)
                {
                    return ToGlobal(e.Location).Y;
                }

                return e.ScreenLocation.Y;
            }
        }

        /// <summary>
        /// Scans up to the first 8760 hourly records and returns the hours with the lowest and
        /// highest UTCI as presets. Both results are Empty when there is no data.
        /// </summary>
        private static (UtciExtremaPreset Coldest, UtciExtremaPreset Hottest) CalculateUtciExtremaPresets(
            HourlyWeatherData[] hourlyData,
            bool includeSun,
            bool includeWind)
        {
            // Null or empty data gives two Empty presets, so the buttons keep their waiting
            // tooltip.
            if (hourlyData == null || hourlyData.Length == 0)
            {
                return (UtciExtremaPreset.Empty, UtciExtremaPreset.Empty);
            }

            // Only the first year of data is scanned; any records past 8760 are ignored.
            var count = Math.Min(hourlyData.Length, 8760);
            var coldest = float.PositiveInfinity;
            var hottest = float.NegativeInfinity;
            var coldestIndex = -1;
            var hottestIndex = -1;

            // Strict comparisons keep the earliest hour on ties. A NaN value is never less or
            // greater, so it is never chosen, and all-NaN data leaves both indices at -1.
            for (var i = 0; i < count; i++)
            {
                // Sun and wind can each be left out of the calculation through the flags.
                var value = UtciWeatherEvaluator.CalculateValue(hourlyData[i], includeSun, includeWind, 0.2);
                if (value < coldest)
                {
                    coldest = value;
                    coldestIndex = i;
                }

                if (value > hottest)
                {
                    hottest = value;
                    hottestIndex = i;
                }
            }

            // Indices are turned into calendar dates by CreateUtciExtremaPreset.
            return (CreateUtciExtremaPreset(coldestIndex), CreateUtciExtremaPreset(hottestIndex));
        }

        /// <summary>
        /// Converts an hour-of-year index into a month, day and hour in the non-leap year 2001.
        /// </summary>
        private static UtciExtremaPreset CreateUtciExtremaPreset(int index)
        {
            // -1 means no hour was chosen, which gives Empty.
            if (index < 0)
            {
                return UtciExtremaPreset.Empty;
            }

            // Example: index 4380 gives day offset 182 and hour 0, which is July 2 at 00:00. The
            // clamp keeps the offset within the 365 days of 2001.
            var date = new DateTime(2001, 1, 1).AddDays(Math.Clamp(index / 24, 0, 364));
            return new UtciExtremaPreset(date.Month, date.Day, Math.Clamp(index % 24, 0, 23));
        }

        /// <summary>
        /// Formats the preset as label, month name, day and zero-padded hour. An unavailable preset
        /// gives the waiting message instead.
        /// </summary>
        private static string FormatUtciExtremaPresetTooltip(string label, UtciExtremaPreset preset)
        {
            if (!preset.IsAvailable)
            {
                return "Waiting for hourly weather data";
            }

            // The invariant culture gives English month names whatever the user's locale is.
            // Example: month 1, day 15, hour 7 gives "January 15, 07:00".
            var monthName = CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(preset.Month);
            return $"{label}: {monthName} {preset.Day}, {preset.Hour:00}:00";
        }

        /// <summary>
        /// Accepts finite directions from 0 to 360 inclusive. Anything else returns false with
        /// direction set to 0.
        /// </summary>
        private static bool TryNormalizeWindDirection(double rawDirection, out double direction)
        {
            direction = 0;
            // NaN, infinities, negatives and values above 360 are rejected.
            if (!double.IsFinite(rawDirection) || rawDirection < 0 || rawDirection > 360)
            {
                return false;
            }

            // 360 is folded to 0, so the output is always in the range 0 up to but not including
            // 360.
            direction = rawDirection >= 360 ? 0 : rawDirection;
            return true;
        }
    }
}
