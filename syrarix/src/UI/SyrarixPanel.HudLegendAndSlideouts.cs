/*
 * Keeps the panel's heads-up display (HUD) legend and stats in step with the analysis managers'
 * toggle bindings, and manages the Edit and Insights side windows. Static handlers on the manager
 * bindings either queue a HUD refresh, show or hide the stats, or reapply tree seasons. The stored
 * binding references let the same objects be detached later. A HUD refresh picks one legend
 * gradient by a fixed priority order and slides the legend and stats in or out, using a version
 * counter so callbacks from superseded animations do nothing. The Edit and Insights windows are
 * built hidden, torn down before being rebuilt, and kept in step with their boolean toggles
 * through suppress flags. Edit selection changes are batched into one refresh on Rhino's idle
 * event.
 */
using Eto.Drawing;
using Eto.Forms;
using syrarix.Data;
using syrarix.Services;
using syrarix.Utils;
using PdfSharp.Pdf.Advanced;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Eto.Wpf.Forms.Menu;
using Newtonsoft.Json.Linq;
using syrarix.Data.Interfaces;
using syrarix.Core.GIS;
using syrarix.AI;
using syrarix.Telemetry;
using Newtonsoft.Json;
using syrarix.UI.Controls;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Net.Http;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Linq;
using System.ComponentModel;
using SkiaSharp;
using Svg.Skia;
using syrarix.SceneGeneration;

namespace syrarix.UI
{
    public partial class SyrarixPanel : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Detaches every handler through the stored references rather than by reading the managers
        /// again, so it reaches the exact objects that were subscribed even if the collection now
        /// returns other binding objects.
        /// </summary>
        private static void UnsubscribeFromManagerToggles()
        {
            // Each field is null before the first subscription and after a previous unsubscribe,
            // so this method can be called any number of times.
            if (_subscribedSunlightToggle is not null)
                _subscribedSunlightToggle.PropertyChanged -= OnManagerToggleChanged;
            if (_subscribedDaylightToggle is not null)
                _subscribedDaylightToggle.PropertyChanged -= OnManagerToggleChanged;
            if (_subscribedShadowMode is not null)
                _subscribedShadowMode.PropertyChanged -= OnManagerToggleChanged;
            if (_subscribedWindToggle is not null)
                _subscribedWindToggle.PropertyChanged -= OnManagerToggleChanged;
            if (_subscribedMicroclimateToggle is not null)
                _subscribedMicroclimateToggle.PropertyChanged -= OnManagerToggleChanged;
            if (_subscribedSpeedupMode is not null)
                _subscribedSpeedupMode.PropertyChanged -= OnManagerToggleChanged;
            if (_subscribedStreamlinesMode is not null)
                _subscribedStreamlinesMode.PropertyChanged -= OnManagerToggleChanged;
            if (_subscribedMultipleColorsMode is not null)
                _subscribedMultipleColorsMode.PropertyChanged -= OnManagerToggleChanged;
            if (_subscribedEnergyMode is not null)
                _subscribedEnergyMode.PropertyChanged -= OnManagerToggleChanged;
            if (_subscribedPlantingMode is not null)
                _subscribedPlantingMode.PropertyChanged -= OnManagerToggleChanged;
            if (_subscribedStormwaterToggle is not null)
                _subscribedStormwaterToggle.PropertyChanged -= OnManagerToggleChanged;
            if (_subscribedStormwaterFlowlinesMode is not null)
                _subscribedStormwaterFlowlinesMode.PropertyChanged -= OnManagerToggleChanged;
            if (_subscribedStormwaterVelocityMode is not null)
                _subscribedStormwaterVelocityMode.PropertyChanged -= OnManagerToggleChanged;
            if (_subscribedEarthworksToggle is not null)
                _subscribedEarthworksToggle.PropertyChanged -= OnManagerToggleChanged;
            if (_subscribedViewsToggle is not null)
                _subscribedViewsToggle.PropertyChanged -= OnManagerToggleChanged;
            if (_subscribedViewsMultipleMode is not null)
                _subscribedViewsMultipleMode.PropertyChanged -= OnManagerToggleChanged;
            if (_subscribedViewsLineOfSightMode is not null)
                _subscribedViewsLineOfSightMode.PropertyChanged -= OnManagerToggleChanged;
            if (_subscribedWindComfortMode is not null)
                _subscribedWindComfortMode.PropertyChanged -= OnManagerToggleChanged;
            if (_subscribedNenSafetyMode is not null)
                _subscribedNenSafetyMode.PropertyChanged -= OnManagerToggleChanged;
            // The handler removed must match the one added in SubscribeToManagerToggles; removing
            // a different delegate does nothing and the old handler would stay attached.
            if (_subscribedComfortStandard is not null)
                _subscribedComfortStandard.PropertyChanged -= OnComfortStandardChanged;
            if (_subscribedDisplayStatistics is not null)
                _subscribedDisplayStatistics.PropertyChanged -= OnDisplayStatisticsChanged;
            if (_subscribedActiveTabName is not null)
                _subscribedActiveTabName.PropertyChanged -= OnSeasonInputChanged;
            if (_subscribedWindUtciMonth is not null)
                _subscribedWindUtciMonth.PropertyChanged -= OnSeasonInputChanged;
            if (_subscribedWindUtciDay is not null)
                _subscribedWindUtciDay.PropertyChanged -= OnSeasonInputChanged;

            // Clearing the fields releases the old bindings and makes a repeated unsubscribe a
            // no-op.
            _subscribedSunlightToggle = null;
            _subscribedDaylightToggle = null;
            _subscribedShadowMode = null;
            _subscribedMultipleColorsMode = null;
            _subscribedEnergyMode = null;
            _subscribedPlantingMode = null;
            _subscribedWindToggle = null;
            _subscribedMicroclimateToggle = null;
            _subscribedSpeedupMode = null;
            _subscribedStreamlinesMode = null;
            _subscribedStormwaterToggle = null;
            _subscribedStormwaterFlowlinesMode = null;
            _subscribedStormwaterVelocityMode = null;
            _subscribedEarthworksToggle = null;
            _subscribedViewsToggle = null;
            _subscribedViewsMultipleMode = null;
            _subscribedViewsLineOfSightMode = null;
            _subscribedWindComfortMode = null;
            _subscribedNenSafetyMode = null;
            _subscribedComfortStandard = null;
            _subscribedDisplayStatistics = null;
            _subscribedActiveTabName = null;
            _subscribedWindUtciMonth = null;
            _subscribedWindUtciDay = null;
        }

        /// <summary>
        /// Attaches the static handlers to the current manager bindings and records each binding so
        /// the matching unsubscribe can detach it later.
        /// </summary>
        private static void SubscribeToManagerToggles()
        {
            // Unsubscribing first prevents duplicate handlers; without it, a second call would
            // make each toggle change queue two HUD updates.
            UnsubscribeFromManagerToggles();

            var sunlight = SyrarixData.AnalysisManagerCollection.SunlightManager;
            var daylight = SyrarixData.AnalysisManagerCollection.DaylightManager;
            var wind = SyrarixData.AnalysisManagerCollection.WindManager;
            var stormwater = SyrarixData.AnalysisManagerCollection.StormwaterManager;
            var earthworks = SyrarixData.AnalysisManagerCollection.EarthworksManager;
            var viewsManager = SyrarixData.AnalysisManagerCollection.ViewsManager;

            // These references are what UnsubscribeFromManagerToggles detaches from, so they must
            // be stored before the handlers are added.
            _subscribedSunlightToggle = sunlight.Toggle;
            _subscribedDaylightToggle = daylight.Toggle;
            _subscribedShadowMode = sunlight.ShadowMode;
            _subscribedMultipleColorsMode = sunlight.MultipleColorsMode;
            _subscribedEnergyMode = sunlight.EnergyMode;
            _subscribedPlantingMode = sunlight.PlantingMode;
            _subscribedWindToggle = wind.Toggle;
            _subscribedMicroclimateToggle = wind.MicroclimateToggle;
            _subscribedSpeedupMode = wind.SpeedupMode;
            _subscribedStreamlinesMode = wind.StreamlinesMode;
            _subscribedStormwaterToggle = stormwater.Toggle;
            _subscribedStormwaterFlowlinesMode = stormwater.FlowlinesMode;
            _subscribedStormwaterVelocityMode = stormwater.VelocityMode;
            _subscribedEarthworksToggle = earthworks.Toggle;
            _subscribedViewsToggle = viewsManager.Toggle;
            _subscribedViewsMultipleMode = viewsManager.MultipleMode;
            _subscribedViewsLineOfSightMode = viewsManager.LineOfSightMode;

            _subscribedSunlightToggle.PropertyChanged += OnManagerToggleChanged;
            _subscribedDaylightToggle.PropertyChanged += OnManagerToggleChanged;
            _subscribedShadowMode.PropertyChanged += OnManagerToggleChanged;
            _subscribedMultipleColorsMode.PropertyChanged += OnManagerToggleChanged;
            _subscribedEnergyMode.PropertyChanged += OnManagerToggleChanged;
            _subscribedPlantingMode.PropertyChanged += OnManagerToggleChanged;
            _subscribedWindToggle.PropertyChanged += OnManagerToggleChanged;
            _subscribedMicroclimateToggle.PropertyChanged += OnManagerToggleChanged;
            _subscribedSpeedupMode.PropertyChanged += OnManagerToggleChanged;
            _subscribedStreamlinesMode.PropertyChanged += OnManagerToggleChanged;
            _subscribedStormwaterToggle.PropertyChanged += OnManagerToggleChanged;
            _subscribedStormwaterFlowlinesMode.PropertyChanged += OnManagerToggleChanged;
            _subscribedStormwaterVelocityMode.PropertyChanged += OnManagerToggleChanged;
            _subscribedEarthworksToggle.PropertyChanged += OnManagerToggleChanged;
            _subscribedViewsToggle.PropertyChanged += OnManagerToggleChanged;
            _subscribedViewsMultipleMode.PropertyChanged += OnManagerToggleChanged;
            _subscribedViewsLineOfSightMode.PropertyChanged += OnManagerToggleChanged;

            // The comfort standard is a numeric binding, so it gets OnComfortStandardChanged,
            // which listens for CurrentValue instead of Active.
            _subscribedWindComfortMode = wind.WindComfortMode;
            _subscribedNenSafetyMode = wind.NenSafetyMode;
            _subscribedNenSafetyMode.PropertyChanged += OnManagerToggleChanged;
            _subscribedComfortStandard = wind.ComfortStandardToggle;
            _subscribedWindComfortMode.PropertyChanged += OnManagerToggleChanged;
            _subscribedComfortStandard.PropertyChanged += OnComfortStandardChanged;

            // Display statistics only shows or hides the stats block and does not trigger a full
            // HUD overlay update.
            _subscribedDisplayStatistics = SyrarixData.GlobalSettings.DisplayStatistics;
            _subscribedDisplayStatistics.PropertyChanged += OnDisplayStatisticsChanged;
            // The active tab name and the UTCI month and day all feed the tree season, so a change
            // to any of them reapplies the season to all trees.
            _subscribedActiveTabName = SyrarixData.GlobalSettings.ActiveTabName;
            _subscribedActiveTabName.PropertyChanged += OnSeasonInputChanged;
            _subscribedWindUtciMonth = wind.UtciMonth;
            _subscribedWindUtciMonth.PropertyChanged += OnSeasonInputChanged;
            _subscribedWindUtciDay = wind.UtciDay;
            _subscribedWindUtciDay.PropertyChanged += OnSeasonInputChanged;
        }

        /// <summary>
        /// Ignores every property except Active, so other notifications from the binding cause no
        /// HUD work; the update is queued rather than run inline.
        /// </summary>
        private static void OnManagerToggleChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(BooleanBinding.Active))
            {
                QueueHudOverlayUpdate();
            }
        }

        /// <summary>
        /// Reacts only to Active and refreshes just the stats visibility.
        /// </summary>
        private static void OnDisplayStatisticsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(BooleanBinding.Active))
            {
                UpdateHudStatsVisibility();
            }
        }

        /// <summary>
        /// A change to the selected comfort standard can change the legend, so it queues the same
        /// HUD update as a toggle change.
        /// </summary>
        private static void OnComfortStandardChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(NumericalBinding.CurrentValue))
            {
                QueueHudOverlayUpdate();
            }
        }

        /// <summary>
        /// The sender is not checked, so either property name from any of the three subscribed
        /// bindings triggers the reapply: Text from the tab name or CurrentValue from the month and
        /// day.
        /// </summary>
        private static void OnSeasonInputChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(syrarix.Data.StringBinding.Text) || e.PropertyName == nameof(NumericalBinding.CurrentValue))
            {
                SeasonResolver.ApplyActiveSeasonToAllTrees();
            }
        }

        /// <summary>
        /// Returns the first gradient that matches in priority order: stormwater, microclimate,
        /// wind, sunlight with multiple colours, daylight, multiple views, earthworks, then plain
        /// sunlight. For example, with both stormwater and wind on, the stormwater gradient wins.
        /// It returns null for layout views, for planting mode, and when nothing matches, which the
        /// HUD target treats as no legend.
        /// </summary>
        private static GradientBinding? GetActiveHudLegendGradient()
        {
            if (ActiveViewIsLayout())
            {
                return null;
            }

            var sunlightManager = SyrarixData.AnalysisManagerCollection.SunlightManager;
            var daylightManager = SyrarixData.AnalysisManagerCollection.DaylightManager;
            var windManager = SyrarixData.AnalysisManagerCollection.WindManager;
            var stormwaterManager = SyrarixData.AnalysisManagerCollection.StormwaterManager;
            var earthworksManager = SyrarixData.AnalysisManagerCollection.EarthworksManager;
            bool sunlightActive = sunlightManager.Toggle.Active;
            bool daylightActive = daylightManager.Toggle.Active;
            bool shadowActive = sunlightManager.ShadowMode.Active;
            bool multipleActive = sunlightManager.MultipleColorsMode.Active;
            bool windActive = windManager.Toggle.Active;
            bool microclimateActive = windManager.MicroclimateToggle.Active;
            bool stormwaterActive = stormwaterManager.Toggle.Active;
            bool earthworksActive = earthworksManager.Toggle.Active;

            // Flowlines or velocity mode switches stormwater to its velocity gradient before the
            // plain stormwater gradient is considered.
            if (stormwaterActive && (stormwaterManager.FlowlinesMode.Active || stormwaterManager.VelocityMode.Active))
            {
                return stormwaterManager.VelocityGradient;
            }

            if (stormwaterActive)
            {
                return stormwaterManager.Gradient;
            }

            // Microclimate is checked without windActive, so it takes precedence even when the
            // main wind toggle is off.
            if (microclimateActive)
            {
                return windManager.UtciGradient;
            }

            if (windActive && windManager.WindComfortMode.Active)
            {
                return windManager.ComfortGradient;
            }

            // Speedup gets its own gradient only without streamlines; with both on, this test
            // fails and the plain wind gradient is returned below.
            if (windActive && windManager.SpeedupMode.Active && !windManager.StreamlinesMode.Active)
            {
                return windManager.SpeedupGradient;
            }

            if (windActive)
            {
                return windManager.Gradient;
            }

            // All three flags are required; shadow mode without multiple colours falls through
            // and, unless a later check matches, ends at null, because every sunlight branch below
            // requires shadow to be off.
            if (sunlightActive && shadowActive && multipleActive)
            {
                return sunlightManager.DualColorGradient;
            }

            if (daylightActive)
            {
                return daylightManager.GetActiveDisplayGradient();
            }

            // The views manager is read only here because multiple-views mode is the only views
            // case that has a legend.
            var viewsManager = SyrarixData.AnalysisManagerCollection.ViewsManager;
            if (viewsManager.Toggle.Active && viewsManager.MultipleMode.Active)
            {
                return viewsManager.GetActiveDisplayGradient();
            }

            if (earthworksActive)
            {
                return earthworksManager.Gradient;
            }

            // Planting mode deliberately yields no legend, and because it is tested before energy
            // mode it wins when both are on.
            if (sunlightActive && !shadowActive && sunlightManager.PlantingMode.Active)
            {
                return null;
            }

            if (sunlightActive && !shadowActive && sunlightManager.EnergyMode.Active)
            {
                return sunlightManager.EnergyGradient;
            }

            if (sunlightActive && !shadowActive)
            {
                return sunlightManager.Gradient;
            }

            return null;
        }

        /// <summary>
        /// Compares the wanted legend visibility with what is on screen and either starts an
        /// animated transition or, when they already match, cancels any pending transition and
        /// reasserts the current state directly.
        /// </summary>
        private static void UpdateHudOverlays()
        {
            var target = GetHudOverlayTarget();

            // Layout views never show the legend, so any running animation is cancelled and the
            // legend hidden, while the stats are still applied.
            if (target.ActiveViewIsLayout)
            {
                CancelHudOverlayTransition();
                HideHudLegendPopup();
                ApplyHudStatsTarget(target);
                return;
            }

            // The gradient is set before any slide-in so the legend appears with the new colours;
            // a null gradient leaves the previous one in place.
            if (target.LegendGradient is not null)
            {
                HudLegend.SetGradient(target.LegendGradient);
            }

            bool legendPresented = IsHudLegendPresented();
            if (target.LegendVisible != legendPresented)
            {
                StartHudLegendTransition(target);
            }
            else
            {
                // Cancelling bumps the version so callbacks from an animation still in flight
                // become no-ops before the state is set directly.
                CancelHudOverlayTransition();
                if (target.LegendVisible)
                {
                    StartHudLegendSlideIn();
                }
                else
                {
                    HideHudLegendPopup();
                }

                UpdateHudStatsOffset(target.LegendVisible, animate: true);
                ApplyHudStatsTarget(target);
            }
        }

        /// <summary>
        /// When showing, the stats move aside first and the legend then slides in. When hiding, the
        /// legend slides out first and the stats then move back. Each path ends in
        /// CompleteHudLegendTransition with the version captured here.
        /// </summary>
        private static void StartHudLegendTransition(HudOverlayTarget target)
        {
            // unchecked lets the counter wrap from int.MaxValue to int.MinValue instead of
            // throwing; only equality is compared, so wrapping is harmless.
            int transitionVersion = unchecked(++_hudLegendTransitionVersion);
            _hudOverlayTransitionActive = true;
            // Stats that have something to show are made visible up front so they move together
            // with the legend animation.
            if ((target.StatsContext is not null || target.HasActiveStatsAnalysis) && _hudStatsPanel?.Visible != true)
            {
                ApplyHudStatsTarget(target);
            }

            if (target.LegendVisible)
            {
                UpdateHudStatsOffset(true, animate: true, onComplete: () => StartHudLegendSlideIn(() => CompleteHudLegendTransition(transitionVersion)));
            }
            else if (IsHudLegendPresented())
            {
                HudLegend.SlideOut(() => UpdateHudStatsOffset(false, animate: true, onComplete: () => CompleteHudLegendTransition(transitionVersion)));
            }
            else
            {
                // The legend is already hidden, so only the stats offset needs animating back.
                UpdateHudStatsOffset(false, animate: true, onComplete: () => CompleteHudLegendTransition(transitionVersion));
            }
        }

        /// <summary>
        /// A callback counts only if a transition is still flagged active and no later start or
        /// cancel has bumped the version since it was captured.
        /// </summary>
        private static bool IsHudLegendTransitionCurrent(int transitionVersion)
            => _hudOverlayTransitionActive && transitionVersion == _hudLegendTransitionVersion;

        /// <summary>
        /// Reads the target again because toggles may have changed during the animation; if
        /// visibility no longer matches, the whole update runs again instead of applying stale
        /// stats.
        /// </summary>
        private static void CompleteHudLegendTransition(int transitionVersion)
        {
            if (!IsHudLegendTransitionCurrent(transitionVersion))
            {
                return;
            }

            _hudOverlayTransitionActive = false;
            var target = GetHudOverlayTarget();
            if (target.LegendVisible != IsHudLegendPresented())
            {
                UpdateHudOverlays();
                return;
            }

            ApplyHudStatsTarget(target);
        }

        /// <summary>
        /// Besides invalidating the current version, this drops the pending stats offset completion
        /// so it cannot fire later.
        /// </summary>
        private static void CancelHudOverlayTransition()
        {
            _hudOverlayTransitionActive = false;
            unchecked { _hudLegendTransitionVersion++; }
            _hudStatsOffsetCompleted = null;
        }

        /// <summary>
        /// The panel must exist, because HudLegend may report visible before the legend panel has
        /// been created.
        /// </summary>
        private static bool IsHudLegendPresented()
            => _hudLegendPanel is not null && HudLegend.IsVisible;

        /// <summary>
        /// Slides out with no completion callback and asks the overlay panel to lay out the legend
        /// entry again.
        /// </summary>
        private static void HideHudLegendPopup()
        {
            HudLegend.SlideOut(null);
            _hudOverlayPanel?.RequestEntryLayout(HudLegendKey);
        }

        /// <summary>
        /// Without a legend panel the completion still runs, so a transition chain waiting on it
        /// still reaches CompleteHudLegendTransition.
        /// </summary>
        private static void StartHudLegendSlideIn(Action? onComplete = null)
        {
            if (_hudLegendPanel is null)
            {
                onComplete?.Invoke();
                return;
            }

            HudLegend.SlideIn(onComplete);
            _hudOverlayPanel?.RequestEntryLayout(HudLegendKey);
        }

        /// <summary>
        /// Builds a fresh Edit window with new terrain, vegetation and point cloud adapters and
        /// panels, subscribes to selection and scene registry changes, and leaves the window hidden
        /// with its toggle set to active. When the user is logged out it closes everything,
        /// including clearing the toggle.
        /// </summary>
        private static void CreateEditSlideout()
        {
            if (!SyrarixData.AuthService.IsLoggedIn.Active)
            {
                CloseEditSlideout();
                return;
            }

            // resetExpanded false keeps the toggle as it is; the close also detaches the event
            // handlers so re-adding them below does not double them up.
            CloseEditSlideout(resetExpanded: false);

            _editTerrainAdapter = new SceneGeneration.TerrainAdapter();
            _editVegetationAdapter = new SceneGeneration.VegetationAdapter();
            _editPointCloudAdapter = new SceneGeneration.PointCloudAdapter();
            // Publishes the terrain adapter globally; CloseEditSlideout disposes this same
            // instance.
            SyrarixData.TerrainAdapter = _editTerrainAdapter;
            _editTerrainPanel = new TerrainPanel(
                _editTerrainAdapter,
                new RhinoStackLogger(),
                new RhinoStackUndoService(),
                SyrarixData.GlobalSettings);
            _editVegetationPanel = new VegetationPanel(_editVegetationAdapter, SyrarixData.GlobalSettings);
            _editPointCloudPanel = new PointCloudPanel(_editPointCloudAdapter, SyrarixData.GlobalSettings);

            var editPanel = EditUI.Build(
                SyrarixData.GlobalSettings,
                SyrarixData.AuthService,
                new RhinoStackLogger(),
                new RhinoStackUndoService(),
                _editTerrainPanel,
                _editVegetationPanel,
                _editPointCloudPanel);

            if (SyrarixData.ObjectEventManager != null)
            {
                SyrarixData.ObjectEventManager.SelectionChangedDirect += OnEditSelectionChanged;
            }

            if (SyrarixData.SceneElementManager is not null)
            {
                SyrarixData.SceneElementManager.RegistryChanged += OnEditSceneElementRegistryChanged;
            }

            // The remembered width is used for docking, and the free-floating width is at least
            // 400; for example, a remembered 320 gives a dock of 320 and a free width of 400.
            float editWidth = ResolveRememberedEditWidth();
            EnsureHudOverlay();
            _editWindow = CreateProductionWindow(WindowingEditKey, "Edit", editPanel,
                dockThickness: editWidth,
                freeWidth: Math.Max(400f, editWidth));
            _editWindow.TitleLeftInset = editPanel.Padding.Left;
            if (editPanel is EditContentPanel editHeader)
            {
                _editWindow.SetHeaderAccessory(editHeader.ChromeHeader);
            }
            // Closing from the window chrome goes through the binding so the toggle and window
            // stay in step.
            _editWindow.CloseRequested += () => SetEditWindowBinding(false);
            // The window is created hidden; showing it is left to the code that reacts to the
            // toggle.
            _editWindow.Visible = false;

            // The suppress flag is set around the assignment so code that checks
            // _suppressEditWindowToggle can ignore this change instead of reacting to it again.
            _suppressEditWindowToggle = true;
            _editWindowToggle.Active = true;
            _suppressEditWindowToggle = false;
        }

        private static void SyncEditSlideoutVisibility()
        {
            if (!SyrarixData.AuthService.IsLoggedIn.Active)
            {
                // resetExpanded false keeps _editWindowToggle as it is, so after a later login the
                // check below can recreate the window.
                CloseEditSlideout(resetExpanded: false);
                SetInsightsWindowBinding(false);
                HideProductionWindow(_assetsWindow);
                return;
            }

            // A disposed window is treated as missing so the null check below can recreate it.
            if (_editWindow is not null && _editWindow.IsDisposed)
            {
                _editWindow = null;
            }

            // Login and captured document context do not own Edit visibility.
            // Recreate only when the binding still asks for Edit and the window
            // was disposed during a mode/document lifecycle transition.
            if (_editWindowToggle.Active && _editWindow is null)
            {
                ShowEditWindow();
            }
        }

        /// <summary>
        /// Undoes CreateEditSlideout: detaches events, cancels any pending idle refresh, hides and
        /// disposes the window, disposes the terrain adapter, and drops the panel references.
        /// </summary>
        private static void CloseEditSlideout(bool resetExpanded = true)
        {
            if (SyrarixData._objectEventManager != null)
            {
                SyrarixData._objectEventManager.SelectionChangedDirect -= OnEditSelectionChanged;
            }

            if (SyrarixData.SceneElementManager is not null)
            {
                SyrarixData.SceneElementManager.RegistryChanged -= OnEditSceneElementRegistryChanged;
            }

            // Removing the pending idle handler stops a batched refresh from later touching panels
            // that are being released here.
            if (_selectionChangePending)
            {
                RhinoApp.Idle -= OnEditSelectionIdle;
                _selectionChangePending = false;
            }

            // The window is hidden before disposal, and KeepAlive is cleared so it is not held
            // open.
            HideProductionWindowForDisposal(_editWindow);
            if (_editWindow is not null)
            {
                _editWindow.KeepAlive = false;
                if (!_editWindow.IsDisposed)
                {
                    _editWindow.Dispose();
                }
                _editWindow = null;
            }
            _editTerrainPanel = null;
            _editTerrainAdapter?.Dispose();
            _editTerrainAdapter = null;
            _editVegetationPanel = null;
            _editPointCloudPanel = null;
            // The default clears the toggle under the suppress flag so the change does not trigger
            // window handling.
            if (resetExpanded)
            {
                _suppressEditWindowToggle = true;
                _editWindowToggle.Active = false;
                _suppressEditWindowToggle = false;
            }
        }

        /// <summary>
        /// Disposes any existing Insights window, then builds a new panel and window that start
        /// hidden.
        /// </summary>
        private static void CreateInsightsSlideout()
        {
            if (_insightsWindow is not null)
            {
                HideProductionWindowForDisposal(_insightsWindow);
                _insightsWindow.KeepAlive = false;
                if (!_insightsWindow.IsDisposed)
                {
                    _insightsWindow.Dispose();
                }
                _insightsWindow = null;
                _insightsFlyoutContent = null;
            }

            var insightsPanel = InsightsUI.Build(
                SyrarixData.GlobalSettings,
                SyrarixAIService.Instance,
                UsageLogger.Instance);
            // The as cast gives null when the panel does not implement IDeferredInsightsUI; the
            // header accessory is then null and QueueInsightsDetailsLoad returns early.
            _insightsFlyoutContent = insightsPanel as IDeferredInsightsUI;

            float insightsWidth = ResolveRememberedInsightsWidth();
            EnsureHudOverlay();
            // The free width never goes below InsightsWindowDefaultWidth, however narrow the
            // remembered width is.
            _insightsWindow = CreateProductionWindow(WindowingInsightsKey, Strings.Insights_Label, insightsPanel,
                dockThickness: insightsWidth,
                freeWidth: Math.Max(insightsWidth, InsightsWindowDefaultWidth));
            _insightsWindow.TitleLeftInset = insightsPanel.Padding.Left;
            _insightsWindow.SetHeaderAccessory(_insightsFlyoutContent?.ChromeHeader);
            _insightsWindow.CloseRequested += () => SetInsightsWindowBinding(false);
            _insightsWindow.Visible = false;
        }

        /// <summary>
        /// The flag makes this idempotent so the toggle handler is attached at most once.
        /// </summary>
        private static void EnsureInsightsSlideoutToggleBinding()
        {
            if (_insightsSlideoutToggleSubscribed)
            {
                return;
            }

            _insightsSlideoutToggle.PropertyChanged += OnInsightsSlideoutToggleChanged;
            _insightsSlideoutToggleSubscribed = true;
        }

        private static void OnInsightsSlideoutToggleChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Changes made through SetInsightsSlideoutToggle set the suppress flag, so they update
            // the binding without showing or hiding the window.
            if (e.PropertyName != nameof(BooleanBinding.Active) || _suppressInsightsSlideoutToggleChanged)
            {
                return;
            }

            if (_insightsSlideoutToggle.Active)
            {
                ShowInsightsWindow();
            }
            else
            {
                HideProductionWindow(_insightsWindow);
            }
        }

        /// <summary>
        /// Returns early when the value already matches so no change is raised; the finally block
        /// clears the flag even if a handler throws.
        /// </summary>
        private static void SetInsightsSlideoutToggle(bool active)
        {
            if (_insightsSlideoutToggle.Active == active)
            {
                return;
            }

            _suppressInsightsSlideoutToggleChanged = true;
            try
            {
                _insightsSlideoutToggle.Active = active;
            }
            finally
            {
                _suppressInsightsSlideoutToggleChanged = false;
            }
        }

        /// <summary>
        /// Does nothing while logged out; otherwise it flips the Edit binding.
        /// </summary>
        public static void ToggleEditSlideout()
        {
            if (!SyrarixData.AuthService.IsLoggedIn.Active)
            {
                return;
            }
            SetEditWindowBinding(!_editWindowToggle.Active);
        }

        public static void OpenInsightsSlideout()
        {
            EnsureInsightsSlideoutToggleBinding();
            // When the toggle is off, setting it raises the handler, which shows the window, so
            // returning avoids showing it twice; when it is already on, the window is shown
            // directly.
            if (!_insightsSlideoutToggle.Active)
            {
                _insightsSlideoutToggle.Active = true;
                return;
            }

            ShowInsightsWindow();
        }

        /// <summary>
        /// Only the binding is flipped; the toggle handler does the showing or hiding.
        /// </summary>
        public static void ToggleInsightsSlideout()
        {
            EnsureInsightsSlideoutToggleBinding();
            _insightsSlideoutToggle.Active = !_insightsSlideoutToggle.Active;
        }

        /// <summary>
        /// Defers loading the Insights details to background dispatcher priority so it runs after
        /// more urgent UI work. It does nothing if the content is missing or already loaded, and
        /// runs inline when no dispatcher is available.
        /// </summary>
        private static void QueueInsightsDetailsLoad()
        {
            if (_insightsFlyoutContent is null || _insightsFlyoutContent.IsDetailsLoaded)
            {
                return;
            }

            // Prefers the HUD overlay's dispatcher and falls back to the application's.
            var dispatcher = _hudOverlay?.Dispatcher
                ?? System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is not null)
            {
                dispatcher.BeginInvoke(new Action(LoadDetails), DispatcherPriority.Background);
            }
            else
            {
                LoadDetails();
            }

            void LoadDetails()
            {
                // Checked again when the work runs, because the window may have been hidden or the
                // toggle cleared between queuing and running.
                if (_insightsWindow?.Visible != true || !_insightsSlideoutToggle.Active)
                {
                    return;
                }

                _insightsFlyoutContent?.EnsureDetailsLoaded();
                _insightsWindow?.MarkDirty();
            }
        }

        /// <summary>
        /// Batches bursts of selection events: the first one arms the idle handler, and later ones
        /// are ignored until that handler runs and clears the flag.
        /// </summary>
        private static void OnEditSelectionChanged(object? sender, EventArgs e)
        {
            if (_suppressContextSwitch)
            {
                return;
            }

            if (!_selectionChangePending)
            {
                _selectionChangePending = true;
                RhinoApp.Idle += OnEditSelectionIdle;
            }
        }

        private static void OnEditSceneElementRegistryChanged(object? sender, EventArgs e)
        {
            RequestEditPanelRefresh();
        }

        /// <summary>
        /// Uses the same batching path as a selection change, so a registry change and a selection
        /// change together produce one refresh.
        /// </summary>
        internal static void RequestEditPanelRefresh()
        {
            OnEditSelectionChanged(null, EventArgs.Empty);
        }

        /// <summary>
        /// Refreshes immediately without clearing _selectionChangePending, so a pending idle
        /// refresh still runs afterwards; unlike the idle path it also requests an overlay layout.
        /// </summary>
        internal static void RefreshEditPanelNow()
        {
            if (_suppressContextSwitch)
            {
                return;
            }

            _editTerrainPanel?.RefreshUI();
            _editVegetationPanel?.RefreshUI();
            _editPointCloudPanel?.RefreshUI();
            ActivateEditTabForHomogeneousSceneSelection();
            _editWindow?.MarkDirty();
            _hudOverlayPanel?.RequestOverlayLayout();
        }

        /// <summary>
        /// Detaches itself first so each batch runs once; the flag is cleared before the suppress
        /// check so the next change can arm a new refresh even when this one is skipped.
        /// </summary>
        private static void OnEditSelectionIdle(object? sender, EventArgs e)
        {
            RhinoApp.Idle -= OnEditSelectionIdle;
            _selectionChangePending = false;

            if (_suppressContextSwitch)
            {
                return;
            }
            _editTerrainPanel?.RefreshUI();
            _editVegetationPanel?.RefreshUI();
            _editPointCloudPanel?.RefreshUI();
            ActivateEditTabForHomogeneousSceneSelection();
            _editWindow?.MarkDirty();
            // Redraws the document only when scene elements are being tracked.
            if (SyrarixData.SceneElementManager?.HasTrackedElements ?? false)
                RhinoDoc.ActiveDoc?.RedrawFast();
        }

        /// <summary>
        /// Switches the Edit window to the tab matching a selection made up of one scene kind; for
        /// any other result the current tab stays, and the vegetation tab name depends on the
        /// generators feature flag.
        /// </summary>
        private static void ActivateEditTabForHomogeneousSceneSelection()
        {
            switch (GetHomogeneousSceneSelectionKind())
            {
                case EditSceneTabKind.Terrain:
                    EditUI.ActivateTab(Strings.Terrain_Label);
                    break;
                case EditSceneTabKind.Vegetation:
                    EditUI.ActivateTab(FeatureFlags.VegetationGeneratorsEnabled ? "Vegetation" : "Tree");
                    break;
                case EditSceneTabKind.PointCloud:
                    EditUI.ActivateTab("Point Cloud");
                    break;
            }
        }
    }
}
