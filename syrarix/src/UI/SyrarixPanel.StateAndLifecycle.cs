/*
 * Hosts the dock panel's Skia control and ties the viewport HUD's lifetime to the panel's load
 * state, the active document and the theme. The constructor subscribes to load, unload,
 * session-switch, document and settings events, and most of them lead into RefreshHudWorld, which
 * tears the HUD down and rebuilds it only when it is missing or stale. An unload starts a grace
 * timer rather than tearing down at once, so a reload that comes soon enough keeps the HUD. Nearly
 * all state is static: one HUD and one set of windows are shared by whichever panel was last
 * constructed or loaded.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using Rhino;
using syrarix.AI;
using syrarix.Data;
using syrarix.SceneGeneration;
using syrarix.UI.Controls;
using syrarix.UI.Core;
using Panel = syrarix.UI.Core.Panel;

namespace syrarix.UI;

/// <summary>
/// The Syrarix dock panel. Rhino creates it through its registered type (whose GUID the toggle
/// command also uses); it hosts the main UI of syrarixUI in a Skia control and, while it is loaded, the
/// HUD over the viewport with the windowing of the edit, insights and assets windows.
/// </summary>
[System.Runtime.InteropServices.Guid("2b085761-a4ab-4ef0-b56e-e04d9ff738f9")]
public partial class SyrarixPanel : System.Windows.Controls.UserControl
{
    #region Keys and sizes
    /// <summary>
    /// Keys under which entries are registered with the HUD overlay panel; CloseTraceOverlay
    /// removes the trace entry by the same key ToggleTraceOverlay added it with.
    /// </summary>
    private const string HudSidebarKey = "hud.sidebar";
    private const string HudLegendKey = "hud.legend";
    private const string HudStatsKey = "hud.stats";
    private const string HudTutorialKey = "hud.tutorial";
    private const string HudTraceKey = "hud.trace";
    private const string HudWindowingHostKeyPrefix = "hud.windowing.host.";
    private const string HudWindowingPlaceholderKeyPrefix = "hud.windowing.placeholder.";
    private const string WindowingEditKey = "windowing.edit";
    private const string WindowingInsightsKey = "windowing.insights";
    private const string WindowingAssetsKey = "windowing.assets";

    private const float EditWindowDefaultWidth = 370f;
    private const float InsightsWindowDefaultWidth = 860f;
    private const float InsightsWindowMinWidth = 480f;
    private const float AssetsDefaultDockHeight = 200f;
    /// <summary>Share of a host's width or height, from its inward face, that stacks a drop beside it.</summary>
    private const float SideBySideStackFraction = 0.25f;
    /// <summary>Seconds the dock insets take to tween to a new layout.</summary>
    private const float WindowingInsetAnimDuration = 0.2f;
    private const float AssistantSpawnOffset = 12f;
    private const double HudStatsOffsetAnimationMilliseconds = 200d;
    private const int HudOverlayUpdateDebounceMilliseconds = 50;
    private const double DwmCompositionChangeDebounceMs = 500d;
    #endregion

    #region Panel instance and HUD world
    /// <summary>
    /// Set by the constructor and again on every load, so it names the panel that was constructed
    /// or loaded last.
    /// </summary>
    private static SyrarixPanel? _activePanelInstance;
    /// <summary>
    /// Static and replaced by each new panel, so RestoreAfterSessionUnlock acts on the control of
    /// the latest panel.
    /// </summary>
    private static SyrarixSkiaControl? _mainSkiaControl;
    /// <summary>
    /// RefreshHudWorld compares this and _hudBuildDarkMode with the active document serial and the
    /// current dark-mode setting; a mismatch forces a rebuild.
    /// </summary>
    private static uint _hudBuildDocSerial;
    private static bool _hudBuildDarkMode;
    private static bool _tearingDownHud;
    private static bool _creatingHudOverlay;
    private static bool _displaySettingsSubscribed;
    private static bool _gpuStackRebuildQueued;
    private static long _lastDwmCompositionChangeTicks;
    private static bool _suppressContextSwitch;
    /// <summary>
    /// Per instance: set on a session lock, it makes RefreshHudWorld return early until
    /// RestoreAfterSessionUnlock clears it.
    /// </summary>
    private bool _sessionLocked;
    private DispatcherTimer? _unloadTeardownTimer;
    /// <summary>
    /// Non-null once the window hook is added; OnPanelLoaded checks it so reloads do not add
    /// PanelWndProc a second time.
    /// </summary>
    private HwndSource? _hwndSource;

    /// <summary>
    /// Zero when no document is active, so a HUD built without a document counts as current until a
    /// document opens.
    /// </summary>
    private static uint ActiveDocSerial => RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0;
    private static bool ActiveViewIsLayout() => RhinoDoc.ActiveDoc?.Views.ActiveView is Rhino.Display.RhinoPageView;
    #endregion

    #region HUD overlay
    private static SyrarixPopup? _hudOverlay;
    private static HudOverlayPanel? _hudOverlayPanel;
    internal static Action<SyrarixPopup>? HudOverlayConstructedForTests;
    private static DesktopOverlayPanel? _desktopOverlayPanel;
    private static SyrarixPopup? _desktopOverlayPopup;
    private static Panel? _sideBarPanel;
    private static Panel? _hudLegendPanel;
    private static int _hudLegendTransitionVersion;
    private static TutorialHudOverlayPanel? _hudTutorialPanel;
    private static TutorialAnnotationsPanel? _tourAnnotationsPanel;
    private static BooleanBinding? _subscribedTutorialModeBinding;
    private static TraceOverlayPanel? _traceOverlayPanel;
    private static bool _hudOverlayUpdateQueued;
    private static bool _hudOverlayTransitionActive;
    private static DispatcherTimer? _hudOverlayUpdateTimer;
    private static int _hudRightEdgeHorizontalShift;
    internal static long ScreenTooltipShowCountForTests;
    internal static long ScreenTooltipHideCountForTests;
    #endregion

    #region HUD statistics
    private static Panel? _hudStatsPanel;
    private static int _hudStatsCurrentYOffset;
    private static int _hudStatsStartYOffset;
    private static int _hudStatsTargetYOffset;
    private static DateTime _hudStatsOffsetAnimationStartUtc;
    private static DispatcherTimer? _hudStatsOffsetAnimationTimer;
    private static Action? _hudStatsOffsetCompleted;
    private static int _hudStatsAvailabilityTransitionVersion;
    private static bool _hudStatsHiddenByAvailability;
    private static bool _hudStatsAvailabilityCollapseActive;

    private static BooleanBinding? _subscribedSunlightToggle;
    private static BooleanBinding? _subscribedDaylightToggle;
    private static BooleanBinding? _subscribedShadowMode;
    private static BooleanBinding? _subscribedWindToggle;
    private static BooleanBinding? _subscribedMicroclimateToggle;
    private static BooleanBinding? _subscribedSpeedupMode;
    private static BooleanBinding? _subscribedStreamlinesMode;
    private static BooleanBinding? _subscribedMultipleColorsMode;
    private static BooleanBinding? _subscribedEnergyMode;
    private static BooleanBinding? _subscribedPlantingMode;
    private static BooleanBinding? _subscribedStormwaterToggle;
    private static BooleanBinding? _subscribedStormwaterFlowlinesMode;
    private static BooleanBinding? _subscribedStormwaterVelocityMode;
    private static BooleanBinding? _subscribedEarthworksToggle;
    private static BooleanBinding? _subscribedViewsToggle;
    private static BooleanBinding? _subscribedViewsMultipleMode;
    private static BooleanBinding? _subscribedViewsLineOfSightMode;
    private static BooleanBinding? _subscribedWindComfortMode;
    private static BooleanBinding? _subscribedNenSafetyMode;
    private static BooleanBinding? _subscribedDisplayStatistics;
    private static NumericalBinding? _subscribedComfortStandard;
    private static NumericalBinding? _subscribedWindUtciMonth;
    private static NumericalBinding? _subscribedWindUtciDay;
    private static StringBinding? _subscribedActiveTabName;
    #endregion

    #region Edit, insights and assets windows
    private static DockablePanel? _editWindow;
    private static DockablePanel? _insightsWindow;
    private static DockablePanel? _assetsWindow;
    private static DockablePanel? _sculptBrushWindow;
    private static TerrainAdapter? _editTerrainAdapter;
    private static VegetationAdapter? _editVegetationAdapter;
    private static PointCloudAdapter? _editPointCloudAdapter;
    private static TerrainPanel? _editTerrainPanel;
    private static VegetationPanel? _editVegetationPanel;
    private static PointCloudPanel? _editPointCloudPanel;
    private static IDeferredInsightsUI? _insightsFlyoutContent;
    private static AssetsUI? _assetsUi;
    private static bool _selectionChangePending;
    private static bool _editWindowToggleSubscribed;
    private static bool _insightsSlideoutToggleSubscribed;
    private static bool _assetsWindowToggleSubscribed;
    private static bool _assetsSelectionSubscribed;
    private static bool _suppressEditWindowToggle;
    private static bool _suppressInsightsSlideoutToggleChanged;
    private static bool _suppressAssetsWindowToggle;

    private static bool _editHasRememberedDock;
    private static bool _editHasRememberedWidth;
    private static float _editLastFreeWidth;
    private static float _editLastFreeHeight;
    private static PointF _editLastFreeOrigin;
    private static bool _insightsHasRememberedDock;
    private static bool _insightsHasRememberedWidth;
    private static float _insightsLastFreeWidth;
    private static float _insightsLastFreeHeight;
    private static PointF _insightsLastFreeOrigin;
    private static bool _assetsHasRememberedPlacement;
    private static float _assetsLastFreeWidth;
    private static float _assetsLastFreeHeight;
    private static PointF _assetsLastFreeOrigin;
    #endregion

    #region Windowing
    private static HudOverlayPanel? _windowingFreePanel;
    private static SyrarixPopup? _windowingFreePopup;
    private static bool _freeOverlayTuckedUnderHud;
    private static int _windowingHostSerial;
    private static int _windowingPlaceholderSerial;
    private static bool _chromeInsetsFrozenForTests;

    private static float _windowingDispLeft, _windowingDispTop, _windowingDispRight, _windowingDispBottom;
    private static float _windowingInsetFromLeft, _windowingInsetFromTop, _windowingInsetFromRight, _windowingInsetFromBottom;
    private static float _windowingInsetToLeft, _windowingInsetToTop, _windowingInsetToRight, _windowingInsetToBottom;
    private static float _windowingInsetAnimT;
    private static bool _windowingInsetAnimating;
    private static DockablePanel? _chromeMorphPanel;
    private static float _chromeMorphFromLeft, _chromeMorphFromTop, _chromeMorphFromRight, _chromeMorphFromBottom;

    private static DockablePanel? _foldingHidePanel;
    private static float _foldSavedFreeWidth;
    private static float _foldSavedFreeHeight;
    private static float _foldSavedDockThickness;

    private static bool _windowingPresentationHandoffActive;
    private static SyrarixSkiaControl? _windowingHandoffDestination;
    private static EventHandler<SyrarixSkiaControl.FramePresentedEventArgs>? _windowingHandoffPresentedHandler;
    private static object? _windowingHandoffCompositionToken;
    private static DispatcherTimer? _windowingHandoffFailsafeTimer;
    #endregion

    public SyrarixPanel()
    {
        // Recorded before any load event, so code that runs before Loaded can already reach this
        // panel.
        _activePanelInstance = this;
        _mainSkiaControl = new SyrarixSkiaControl();
        Content = _mainSkiaControl;
        Loaded += OnPanelLoaded;
        Unloaded += OnPanelUnloaded;
        SystemEvents.SessionSwitch += OnSessionSwitch;
        // Document and settings changes route through RefreshHudWorld, which does nothing while
        // this panel is unloaded or the session is locked.
        RhinoDoc.EndOpenDocument += (_, _) => RefreshHudWorld();
        RhinoDoc.NewDocument += (_, _) => RefreshHudWorld();
        RhinoApp.AppSettingsChanged += (_, _) => RefreshHudWorld();
    }

    private void OnPanelLoaded(object sender, RoutedEventArgs e)
    {
        // Reasserted on load because another panel may have been constructed since this one.
        _activePanelInstance = this;
        // Stopping the pending teardown here is what lets a reload within the grace period keep
        // the existing HUD.
        _unloadTeardownTimer?.Stop();
        if (_hwndSource == null && PresentationSource.FromVisual(this) is HwndSource source)
        {
            _hwndSource = source;
            source.AddHook(PanelWndProc);
        }
        // Called after the hook is in place, so the HUD is built or checked on every load.
        RefreshHudWorld();
    }

    /// <summary>
    /// Docking moves the panel between hosts (an unload followed by a load); the HUD goes only when
    /// the panel stays unloaded past the grace period.
    /// </summary>
    private void OnPanelUnloaded(object sender, RoutedEventArgs e)
    {
        // One timer per panel; the handler is removed before it is added so repeated unloads
        // attach it only once, and Start restarts the countdown.
        _unloadTeardownTimer ??= new DispatcherTimer { Interval = PanelUnloadTeardownGrace };
        _unloadTeardownTimer.Tick -= OnUnloadTeardownTick;
        _unloadTeardownTimer.Tick += OnUnloadTeardownTick;
        _unloadTeardownTimer.Start();
    }

    private void OnUnloadTeardownTick(object? sender, EventArgs e)
    {
        _unloadTeardownTimer?.Stop();
        // A reload stops the timer, but IsLoaded is checked again in case the tick was already
        // queued when the panel came back.
        if (!IsLoaded)
            KillHUD();
    }

    /// <summary>(Re)builds the HUD when the panel is loaded and the HUD is missing or was built for another document or theme.</summary>
    private void RefreshHudWorld()
    {
        // Nothing is built while the panel is unloaded or the session is locked; the unlock path
        // clears the lock and rebuilds separately.
        if (!IsLoaded || _sessionLocked)
            return;
        // For example, switching Rhino from light to dark appearance makes the stored dark-mode
        // flag differ from the setting, so the HUD is rebuilt in the new theme.
        bool stale = _hudBuildDocSerial != ActiveDocSerial
            || _hudBuildDarkMode != Rhino.ApplicationSettings.AppearanceSettings.UsingDefaultDarkModeColors();
        // Keeps the HUD only when it is current, its panel exists and its popup is open; a null
        // popup counts as closed and forces a rebuild.
        if (!stale && _hudOverlayPanel != null && !(_hudOverlay?.IsClosed ?? true))
            return;
        // Teardown comes first so the old overlay is gone before ShowHUD creates the new one.
        KillHUD();
        ShowHUD();
    }

    private IntPtr PanelWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        const int WM_DWMCOMPOSITIONCHANGED = 0x031E;
        // 0x031E is WM_DWMCOMPOSITIONCHANGED, named by the local constant above.
        if (msg == WM_DWMCOMPOSITIONCHANGED)
            OnDwmCompositionChanged();
        // handled is left false, so the message still reaches the window's normal processing.
        return IntPtr.Zero;
    }

    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        // An unlock is acted on only after a lock was seen by this panel; other switch reasons are
        // ignored.
        if (e.Reason == SessionSwitchReason.SessionLock)
            _sessionLocked = true;
        else if (e.Reason == SessionSwitchReason.SessionUnlock && _sessionLocked)
            Dispatcher.BeginInvoke(new Action(RestoreAfterSessionUnlock), DispatcherPriority.Background);
    }

    /// <summary>Rebuilds the GPU presentation of the main control and the overlays (after a session unlock or a device loss).</summary>
    private void RestoreAfterSessionUnlock()
    {
        // Both flags are cleared before the IsLoaded check, so an unloaded panel still leaves the
        // locked state and can rebuild its HUD when it next loads.
        _sessionLocked = false;
        _gpuStackRebuildQueued = false;
        if (!IsLoaded)
            return;
        // The main control's GPU presentation is recreated before the overlay surfaces are
        // rebuilt.
        _mainSkiaControl?.RecreateGpuPresentation();
        RebuildOverlaySurfacesAfterPresentationFailure();
    }

    /// <summary>Keeps selection changes from switching the edit tab while a caller reselects objects.</summary>
    internal static void SuppressContextSwitch() => _suppressContextSwitch = true;

    internal static void ResumeContextSwitch() => _suppressContextSwitch = false;

    /// <summary>Shows or hides the trace overlay (draw and talk to the assistant over the viewport).</summary>
    internal static void ToggleTraceOverlay()
    {
        // A second toggle while the overlay exists closes it instead.
        if (_traceOverlayPanel != null)
        {
            CloseTraceOverlay();
            return;
        }
        // Makes sure the HUD overlay exists; if it still has no panel, nothing is shown and the
        // field stays null, so the next toggle tries again.
        EnsureHudOverlay();
        if (_hudOverlayPanel == null)
            return;
        _traceOverlayPanel = new TraceOverlayPanel(SyrarixAIService.Instance);
        // The overlay's own exit request goes through the same close path as a second toggle.
        _traceOverlayPanel.ExitRequested += CloseTraceOverlay;
        // The placement callbacks give the trace entry the whole viewport: origin at zero and the
        // viewport's width and height, on the main overlay layer.
        _hudOverlayPanel.SetEntry(
            HudTraceKey,
            _traceOverlayPanel,
            viewport => viewport,
            (viewport, _) => new RectangleF(0, 0, viewport.Width, viewport.Height),
            layer: HudOverlayLayer.MainOverlay);
    }

    private static void CloseTraceOverlay()
    {
        // Cleared first so ToggleTraceOverlay sees the overlay as closed even when no HUD panel
        // remains to remove the entry from.
        _traceOverlayPanel = null;
        _hudOverlayPanel?.RemoveEntry(HudTraceKey);
    }
}
