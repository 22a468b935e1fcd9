using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Data.Statistics;
using syrarix.GIS;
using syrarix.SceneGeneration;
using syrarix.UI.Controls;
using syrarix.UI.Core;
using syrarix.Utils;

namespace syrarix.UI;

public partial class SyrarixPanel : System.Windows.Controls.UserControl
{
    #region HUD
    /// <summary>
    /// Returns the one kind shared by every selected object. It returns None when there is no
    /// document or no selection. It returns Mixed as soon as any object is unclassified or two
    /// kinds differ, so a single unclassified object also gives Mixed.
    /// </summary>
    private static EditSceneTabKind GetHomogeneousSceneSelectionKind()
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
            return EditSceneTabKind.None;

        EditSceneTabKind result = EditSceneTabKind.None;
        foreach (var obj in doc.Objects.GetSelectedObjects(false, false))
        {
            var kind = GetSceneTabKind(obj);
            if (kind == EditSceneTabKind.None)
                return EditSceneTabKind.Mixed;
            if (result == EditSceneTabKind.None)
                result = kind;
            else if (result != kind)
                return EditSceneTabKind.Mixed;
        }
        return result;
    }

    /// <summary>
    /// The first matching check wins, so an object that is both a VegetationElement and terrain or
    /// a point cloud reports Vegetation.
    /// </summary>
    private static EditSceneTabKind GetSceneTabKind(RhinoObject obj)
    {
        if (obj == null)
            return EditSceneTabKind.None;
        if (obj is VegetationElement)
            return EditSceneTabKind.Vegetation;
        if (TerrainElement.IsTerrainObject(obj))
            return EditSceneTabKind.Terrain;
        if (obj.Geometry is PointCloud)
            return EditSceneTabKind.PointCloud;
        return EditSceneTabKind.None;
    }

    private static void KillHUD()
    {
        // Teardown touches UI objects, so a call from another thread fails loudly instead of
        // racing the UI thread.
        if (Rhino.RhinoApp.InvokeRequired)
            throw new InvalidOperationException("HUD overlays must be closed on the Rhino UI thread.");

        // Safety valve: a HUD world reset (document swap / activation change /
        // restore-from-hidden) walks the full document-owned teardown, which also
        // closes this process's panel instance. The instance is the same shared
        // process singleton used across worlds, so that close would re-enter
        // KillHUD; the guard skips the nested cycle — the outer teardown already
        // owns animations, subscriptions, and host/popup cleanup.
        if (_tearingDownHud)
            return;

        // The flag is cleared in finally. If KillHudCore throws, a flag left set would make every
        // later KillHUD return without doing anything.
        _tearingDownHud = true;
        try
        {
            KillHudCore();
        }
        finally
        {
            _tearingDownHud = false;
        }
    }

    private static void KillHudCore()
    {
        _hudBuildDocSerial = 0;

        // A windowing handoff may still be retired to its external fallback. Restore,
        // release and dispose that exactly once before this world’s hosts disappear; an
        // orphaned retired panel would live outside the HUD and could no longer be rooted.
        RetireWindowingPresentationHandoff();
        UnsubscribeFromStatisticsProviders();

        _hudOverlayUpdateTimer?.Stop();
        _hudStatsOffsetAnimationTimer?.Stop();
        _hudOverlayUpdateQueued = false;
        _hudOverlayTransitionActive = false;
        _hudStatsOffsetCompleted = null;
        // The versions are bumped rather than reset, so they never equal a value captured before
        // this teardown.
        _hudLegendTransitionVersion++;
        _hudStatsAvailabilityTransitionVersion++;
        _hudStatsHiddenByAvailability = false;
        _hudStatsAvailabilityCollapseActive = false;
        _hudRightEdgeHorizontalShift = 0;
        _sideBarPanel = null;
        _hudLegendPanel = null;
        _hudStatsPanel = null;
        _chromeMorphPanel = null;

        // Close the desktop overlay popup (no-op when none is open).
        _desktopOverlayPopup?.Close();
        _desktopOverlayPopup = null;
        _desktopOverlayPanel = null;

        // Close the parked edit slideout.
        CloseEditSlideout(false);

        // Production windows are detached before disposal, and disposed before their shared
        // content. This order is deliberate: some editors/lists subscribe to global
        // settings/theme.
        HideProductionWindowForDisposal(_insightsWindow);

        // KeepAlive is cleared before Dispose, and the IsDisposed check keeps a window the user
        // already closed from being disposed twice.
        if (_insightsWindow != null)
        {
            _insightsWindow.KeepAlive = false;
            if (!_insightsWindow.IsDisposed)
                _insightsWindow.Dispose();
            _insightsWindow = null;
        }

        HideProductionWindowForDisposal(_assetsWindow);

        if (_assetsWindow != null)
        {
            _assetsWindow.KeepAlive = false;
            if (!_assetsWindow.IsDisposed)
                _assetsWindow.Dispose();
            _assetsWindow = null;
        }

        _assetsUi = null;
        if (_foldingHidePanel != null)
        {
            // The handler is detached before the reference is dropped, so a fold transition
            // finishing later cannot call back into a torn-down HUD.
            _foldingHidePanel.LayoutTransitionCompleted -= OnFoldHideCompleted;
            _foldingHidePanel = null;
        }
        _insightsFlyoutContent = null;

        // One-shot dialog hosts: discard them so the next open mints a new world-rooted popup.
        // The reap runs BEFORE the document HUD closes; the child dialogs were disposed, so
        // their hosts must be discarded rather than shown again with stale disposed content.
        foreach (string hostKey in _windowingHosts.Keys.ToList())
        {
            _windowingHosts.Remove(hostKey);
            _hudOverlayPanel?.RemoveEntryWithoutDispose(hostKey);
        }
        _windowingFreePanels.Clear();

        _windowingFreePopup?.Close();
        _windowingFreePopup = null;
        _windowingFreePanel = null;
        // The overlay closes last, after every host entry has been removed from its panel.
        _hudOverlay?.Close();
        _hudOverlay = null;
        _hudOverlayPanel = null;
    }
    #endregion

    #region floating dialogs (panel, folding hide)
    private static readonly Data.BooleanBinding _insightsSlideoutToggle = new Data.BooleanBinding();
    private static int _iconSize = 30;
    // Sidebar rhythm (logical px): padding = clear water line under each row at rest;
    // gap = shared panel separation between adjacent regions.
    private static int _panelPadding = 2;
    private static int _panelGap = 5;

    // Each dialog is dock-backend-owned FREE content: decoupled from the Dock/DockHide
    // vocabulary, never animated by the sidebar or the panel-dock fold, and free to overlap the
    // viewport, the toolbar area, and each other.
    private static readonly Dictionary<string, DockablePanel> _windowingFreePanels = new();
    private static readonly Dictionary<string, DockHostPanel> _windowingHosts = new();

    private static readonly Data.BooleanBinding _editWindowToggle = new Data.BooleanBinding();
    private static readonly Data.BooleanBinding _assetsWindowToggle = new Data.BooleanBinding();

    // Session memory for reopening: each window restores with the dock where you last put it
    // (the default lands that window on its own side, left/right), at its last extent along
    // that edge.
    // A free floater remembers only the latest edge and thickness. Its exact original
    // rectangle belongs to the world in which it was floated; applying that rectangle after
    // reopening into a different windowing world can produce an enormous or offscreen dialog.
    private static float _editLastWidth = 370f;     // floater width, across Top/Bottom
    private static float _insightsLastWidth = 860f; // floater width, across Top/Bottom
    private static PlaceholderDock _assetsLastDock = PlaceholderDock.Left;
    private static syrarix.UI.Core.DockDropSurface _assetsLastSurface =
        syrarix.UI.Core.DockDropSurface.Left;
    private static float _assetsLastThickness = 200f;
    private static PlaceholderDock _insightsLastDock = PlaceholderDock.Right;
    private static syrarix.UI.Core.DockDropSurface _insightsLastSurface =
        syrarix.UI.Core.DockDropSurface.Left;
    private static float _insightsLastThickness = 860f;
    private static PlaceholderDock _editLastDock = PlaceholderDock.Right;
    private static syrarix.UI.Core.DockDropSurface _editLastSurface = syrarix.UI.Core.DockDropSurface.Left;
    private static float _editLastThickness = 370f;

    private static readonly WindowingInsetAnimatable _windowingInsetAnimatable = new();

    #endregion

    #region HUD statistics

    // Statistics result acquired by the latest showing of either analysis panel, specific content,
    // plus the label of the providing panel (the statistics header, e.g. "Terrain statistics").
    private sealed record HudStatsContext(
        AnalysisStatisticsResult Result,
        string HeaderLabel,
        string CopyDocumentationId);

    private sealed record HudOverlayTarget(
        HudStatsContext StatsContext,
        bool HasActiveStatsAnalysis,
        bool AwaitingReplacementStats,
        bool LegendVisible,
        GradientBinding LegendGradient,
        bool ActiveViewIsLayout);

    private static readonly List<IAnalysisStatisticsProvider> _subscribedStatisticsProviders = new();
    private static readonly TimeSpan PanelUnloadTeardownGrace = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The site state is applied and the preview shown even with no active document; only the
    /// redraw needs one.
    /// </summary>
    private static Action<LocationResult> _selectionHandler = loc =>
    {
        syrarix.Data.SyrarixData.GlobalSettings.LocTime.SetLocation(loc);
        syrarix.Data.SyrarixData.GlobalSettings.SiteSelectionModeActive.Active = true;
        syrarix.Data.SyrarixData.GlobalSettings.DisplayViewportMap.Active = true;

        new StartSiteHandler().ShowSiteImportPreview();

        RhinoDoc doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;
        doc.RedrawFast();
    };

    private static readonly TimeSpan WindowingHandoffFailsafeTimeout = TimeSpan.FromSeconds(2);

    #endregion

    internal static void UpdateHudAreaUnitLabel()
    {
        // The engine owns source-unit conversion. Display-unit changes therefore relabel the
        // existing value without recomputation, and switching Rhino documents cannot truncate
        // a statistic through the global unit cache.
        HudStats.SetAreaUnitLabel(Units.GetAreaUnitLabel(
            syrarix.Data.SyrarixData.GlobalSettings.UnitSystem.Unit));
    }

    /// <summary>
    /// For example, with viewport height 600, stats offset -20 and bottom inset 100, the result is
    /// 600 - 20 - 100 - 4 = 476. With bottom inset 0 no strip is subtracted, and the result never
    /// drops below _iconSize (30).
    /// </summary>
    internal static float GetHudSideBarHeight(SizeF viewport)
    {
        // Span the available viewport height, shifted by the current stats offset and less the
        // displayed bottom dock inset plus a small strip beside it, but never below one icon.
        (float _, float _, float _, float bottom) = GetDisplayedWindowingDockInsets();
        float dockStrip = bottom > 0f ? 4f : 0f;
        return Math.Max(_iconSize, viewport.Height + _hudStatsCurrentYOffset - bottom - dockStrip);
    }

    private sealed class WindowingInsetAnimatable : IAnimatable
    {
        public bool UpdateAnimation(float deltaTime) => SyrarixPanel.TickWindowingInsetAnimation(deltaTime);
    }

    private sealed class GradientPresetDialogOwner : System.Windows.Forms.IWin32Window
    {
        private readonly IntPtr _handle;

        public GradientPresetDialogOwner(IntPtr handle)
        {
            _handle = handle;
        }

        public IntPtr Handle => _handle;
    }

    internal static DockablePanel ShowFloatingEditor(
        Guid id,
        string title,
        syrarix.UI.Core.Panel content,
        float width,
        float height,
        Action onClosed)
    {
        EnsureHudOverlay();
        // A popup-owned editor needs only positive desktop coordinates; no Rhino shell,
        // viewport, toolbar, or dock-layout mutation participates.
        SizeF viewport = GetHudViewportSize();
        // The "N" format gives the id as 32 hex digits without hyphens. Width is clamped to
        // 480..1600, and height gets 44 added before clamping to 220..1200. For example, a request
        // of 300 x 150 becomes 480 x 220, which matches MinimumFreeSize.
        var panel = new DockablePanel("editor-" + id.ToString("N"), title)
        {
            AllowBodyDrag = false,
            MinimumFreeSize = new SizeF(480, 220),
            FreeWidth = Math.Clamp(width, 480f, 1600f),
            FreeHeight = Math.Clamp(height + 44f, 220f, 1200f)
        };
        // The panel is centred in the viewport. A panel larger than the viewport is pinned at 0
        // instead of taking a negative origin. For example, a 1000 x 800 viewport with a 480 x 220
        // panel gives an origin of (260, 290).
        panel.FreeOrigin = new PointF(
            Math.Max(0, (viewport.Width - panel.FreeWidth) / 2),
            Math.Max(0, (viewport.Height - panel.FreeHeight) / 2));
        content.HorizontalAlignment = syrarix.UI.Core.HorizontalAlignment.Stretch;
        content.VerticalAlignment = syrarix.UI.Core.VerticalAlignment.Stretch;
        panel.SetContent(content);
        if (content is GradientEditorPanel gradientEditor)
        {
            // Keep the compact-to-expanded Position box fixed in the window background,
            // below the growing panel stack above it.
            gradientEditor.ConfigureFloatingPanel(panel);

            // Explorer owns its Windows dialog; its own Skia list has no window handle.
            ConfigureGradientPresetDialogs(gradientEditor);
        }
        // The title-bar close takes the same path as CloseFloatingEditor, so the panel is removed
        // from the free windowing set and not only hidden.
        panel.CloseRequested += () => CloseFloatingEditor(panel);
        panel.TrackDispose(onClosed);

        // Deliberately declines every drop target: a free dialog is never docked by the
        // drag/snap engine.
        panel.MapScreenPointToHudOverlay = MapScreenPointToHudOverlay;
        panel.ResolveDropTarget += (_, _, _, _) => DockDropTarget.None;
        // No Dock affordance. A free dialog is dragged/resized on its own popup and
        // is never docked by the drop/snap engine.
        panel.PlacementChanged += () => _windowingFreePanel?.RequestEntryLayout(panel.PanelId);

        // Focus acts on the free popup, so it runs after the panel is registered.
        RegisterFreeWindowingPanel(panel, false);
        FocusFloatingEditor(panel);
        return panel;
    }

    internal static void CloseFloatingEditor(DockablePanel panel)
        => CloseWindowingPanel(panel);

    internal static void FocusFloatingEditor(DockablePanel panel)
    {
        // A disposed panel is ignored, so a stale reference cannot raise or activate the popup.
        if (panel.IsDisposed) return;
        // The popup is brought forward without activation and then activated explicitly, and
        // keyboard focus goes to its Skia content.
        _windowingFreePopup?.BringToFrontNoActivate();
        _windowingFreePopup?.Activate();
        _windowingFreePopup?.SkiaContent.Focus();
    }

    private static void ConfigureGradientPresetDialogs(GradientEditorPanel editor)
    {
        editor.RequestExportPath = RequestGradientExportPath;
        editor.RequestImportPath = RequestGradientImportPath;
    }

    private static void ConfigureGradientPresetDialogs(AssetsUI assets)
    {
        assets.RequestGradientExportPath = RequestGradientExportPath;
        assets.RequestGradientImportPaths = () =>
            RequestPresetImportPaths("Import gradient presets", "Gradient preset (*.json)|*.json", true);
        assets.GradientPresetError = message =>
            System.Windows.Forms.MessageBox.Show(
                GradientPresetOwner(),
                message,
                "Gradient presets",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
        ConfigureMaterialPresetDialogs(assets);
    }

    // Preset dialogs are owned by the visible free-window popup, or by Rhino's main window
    // when no such popup is showing.
    private static System.Windows.Forms.IWin32Window GradientPresetOwner()
    {
        // The field is read once, so the visibility check and the Handle read use the same popup.
        SyrarixPopup popup = _windowingFreePopup;
        return new GradientPresetDialogOwner(
            popup != null && popup.IsVisible ? popup.Handle : RhinoApp.MainWindowHandle());
    }

    private static string? RequestGradientExportPath(string name)
    {
        // Characters invalid in file names become '_', and the result is trimmed and stripped of
        // trailing dots. For example, "Sun/Shade ." becomes "Sun_Shade". A name that ends up blank
        // falls back to "Gradient". A null name throws here.
        char[] invalid = System.IO.Path.GetInvalidFileNameChars();
        string safeName = string.Concat(name.Select(c => invalid.Contains(c) ? '_' : c))
            .Trim()
            .TrimEnd('.');
        using var dialog = new System.Windows.Forms.SaveFileDialog
        {
            Title = "Export gradient preset",
            Filter = "Gradient preset (*.json)|*.json",
            DefaultExt = "json",
            RestoreDirectory = true,
            AddExtension = true,
            OverwritePrompt = true,
            FileName = (string.IsNullOrWhiteSpace(safeName) ? "Gradient" : safeName) + ".json"
        };
        // Cancel returns null, which callers must treat as "no export".
        return dialog.ShowDialog(GradientPresetOwner()) == System.Windows.Forms.DialogResult.OK
            ? dialog.FileName
            : null;
    }

    /// <summary>
    /// With single selection FileNames holds exactly one path. A cancelled dialog yields null
    /// through the ?[0].
    /// </summary>
    private static string? RequestGradientImportPath()
        => RequestPresetImportPaths("Import gradient preset", "Gradient preset (*.json)|*.json", false)?[0];

    private static string[]? RequestPresetImportPaths(string title, string filter, bool multiselect)
    {
        using var dialog = new System.Windows.Forms.OpenFileDialog
        {
            Title = title,
            Filter = filter,
            DefaultExt = "json",
            RestoreDirectory = true,
            CheckFileExists = true,
            Multiselect = multiselect
        };
        // An array is returned even for a single selection, so the single and multi-select callers
        // share one dialog.
        return dialog.ShowDialog(GradientPresetOwner()) == System.Windows.Forms.DialogResult.OK
            ? dialog.FileNames
            : null;
    }

    private static void ConfigureMaterialPresetDialogs(AssetsUI assets)
    {
        // Names are sanitised the same way as gradient exports, with "Material" as the blank-name
        // fallback.
        assets.RequestMaterialExportPath = name =>
        {
            char[] invalid = System.IO.Path.GetInvalidFileNameChars();
            string safeName = string.Concat(name.Select(c => invalid.Contains(c) ? '_' : c))
                .Trim()
                .TrimEnd('.');
            using var dialog = new System.Windows.Forms.SaveFileDialog
            {
                Title = "Export material preset",
                Filter = "Material preset (*.json)|*.json",
                DefaultExt = "json",
                RestoreDirectory = true,
                AddExtension = true,
                OverwritePrompt = true,
                FileName = (string.IsNullOrWhiteSpace(safeName) ? "Material" : safeName) + ".json"
            };
            return dialog.ShowDialog(GradientPresetOwner()) == System.Windows.Forms.DialogResult.OK
                ? dialog.FileName
                : null;
        };
        assets.RequestMaterialImportPaths = () =>
            RequestPresetImportPaths("Import material presets", "Material preset (*.json)|*.json", true);
        // The message box uses the same owner as the file dialogs, so it stays above the free
        // popup when one is visible.
        assets.MaterialPresetError = message =>
            System.Windows.Forms.MessageBox.Show(
                GradientPresetOwner(),
                message,
                "Material presets",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
    }

    // One-shot dialog: the owning control disposes it on close and the sculpt session
    // re-shows it on the next stroke, so its placement outlives the window — the
    // last free placement and origin are replayed, falling back to the toolbar top-right.
    internal static void ShowSculptBrushControls(ISculptTool tool)
    {
        EnsureHudOverlay();

        // ISculptTool.Brush is the selected brush for the current engine session. Terrain and
        // Vegetation replay that same brush to each stroke, so the dialog cannot shadow that
        // value with a second settings.Brush reference.
        if (_sculptBrushWindow == null || _sculptBrushWindow.IsDisposed)
        {
            // The window is built only when none exists or the old one was disposed. While it is
            // open, later calls keep the brush and callbacks of the tool that created it.
            var ui = new SculptBrushUI(
                tool.Brush,
                tool.UndoSculptStroke,
                tool.StopSculpt);
            _sculptBrushWindow = CreateProductionWindow(
                "sculpt-brush",
                "Sculpt brush",
                ui,
                320,
                320);
            // Closing goes through HideSculptBrushControls, which disposes the window, so the next
            // show builds a fresh one.
            _sculptBrushWindow.CloseRequested += HideSculptBrushControls;
        }

        // An open dialog keeps the user’s (re)placement; only a first or closed one is replayed
        // from its kept rect or the sanctioned top-right placement.
        if (!IsProductionWindowPlaced(_sculptBrushWindow))
            RestoreFreeProductionWindow(_sculptBrushWindow, 320, 380, new PointF(32, 100));
    }

    internal static void HideSculptBrushControls()
    {
        if (_sculptBrushWindow == null)
            return;

        // The order matches KillHudCore: detach, clear KeepAlive, dispose once, drop the
        // reference.
        HideProductionWindowForDisposal(_sculptBrushWindow);
        _sculptBrushWindow.KeepAlive = false;
        if (!_sculptBrushWindow.IsDisposed)
            _sculptBrushWindow.Dispose();
        _sculptBrushWindow = null;
    }

    // Read-only window surface lets a user test catch a false-close regression at its
    // source: a world reset disposing the content and leaving a popup-owned zombie.
    internal static DockablePanel? SculptBrushWindowForTests => _sculptBrushWindow;
}
