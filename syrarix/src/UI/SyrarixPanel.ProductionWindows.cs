/*
 * Shows, hides and remembers the placement of three dockable production windows (edit, insights,
 * assets), and runs a borderless popup spanning the virtual desktop that shows tooltips and popups
 * at screen points. Each window is created on demand, replaced when found disposed, and reopened
 * either free at its captured size and origin or docked at its captured edge and thickness. Toggle
 * objects drive showing and hiding through one-time PropertyChanged handlers, and a suppression
 * flag stops programmatic toggle changes from running the handler as well. All state is held in
 * static fields shared across the partial class. Screen coordinates are mapped into the overlay's
 * HUD space and back, and any failed conversion falls back to the requested point.
 */
using WinPoint = System.Windows.Point;
using UserControl = System.Windows.Controls.UserControl;
using Rhino;
using System;
using System.Drawing;
using System.Linq;
using syrarix;
using syrarix.Data;
using syrarix.UI.Core;

namespace syrarix.UI;

public partial class SyrarixPanel : UserControl
{
    /// <summary>
    /// Brings the edit window on screen unless it is already placed, and creates it if needed. The
    /// remembered width is applied before placing: DockThickness gets that width, and FreeWidth
    /// gets the larger of it and the default. When the captured placement was free, the window goes
    /// back to its captured free geometry; otherwise ResolveEditRestoreTarget picks the edge.
    /// </summary>
    private static void ShowEditWindow()
    {
        // A disposed window reference is dropped here so that it fails the placed check and the
        // slideout is built again instead of reusing a dead panel.
        if (_editWindow is not null && _editWindow.IsDisposed)
        {
            _editWindow = null;
        }

        if (IsProductionWindowPlaced(_editWindow))
        {
            return;
        }

        if (_editWindow is null)
        {
            CreateEditSlideout();
        }

        // CreateEditSlideout may leave the field unset, and every later step dereferences the
        // window.
        if (_editWindow is null)
        {
            return;
        }

        // The content is refreshed and road editing turned on before placement, so the window
        // shows current data. Hiding it turns road editing off again.
        RefreshEditPanelNow();
        _editTerrainAdapter?.SetRoadEditingVisible(true);

        var hudWidth = ResolveRememberedEditWidth();
        _editWindow.DockThickness = hudWidth;
        _editWindow.FreeWidth = Math.Max(hudWidth, EditWindowDefaultWidth);
        // This branch needs both a captured placement and a free dock (None). A window that has
        // never been captured falls through to the docked path, which defaults to the right edge.
        if (_editHasRememberedDock && _editLastDock == PlaceholderDock.None)
        {
            RestoreFreeProductionWindow(
                _editWindow,
                _editLastFreeWidth,
                _editLastFreeHeight,
                _editLastFreeOrigin);
            return;
        }

        var (dock, surface, thickness) = ResolveEditRestoreTarget(hudWidth);
        ShowProductionWindow(_editWindow, dock, thickness, surface);
    }

    /// <summary>
    /// Follows the same pattern as ShowEditWindow, without a content refresh. The details load is
    /// queued after both the free and the docked paths, so content loading runs after placement has
    /// been requested.
    /// </summary>
    private static void ShowInsightsWindow()
    {
        if (_insightsWindow is not null && _insightsWindow.IsDisposed)
        {
            _insightsWindow = null;
        }

        if (IsProductionWindowPlaced(_insightsWindow))
        {
            return;
        }

        if (_insightsWindow is null)
        {
            CreateInsightsSlideout();
        }

        if (_insightsWindow is null)
        {
            return;
        }

        var hudWidth = ResolveRememberedInsightsWidth();
        _insightsWindow.DockThickness = hudWidth;
        _insightsWindow.FreeWidth = Math.Max(hudWidth, InsightsWindowDefaultWidth);
        if (_insightsHasRememberedDock && _insightsLastDock == PlaceholderDock.None)
        {
            RestoreFreeProductionWindow(
                _insightsWindow,
                _insightsLastFreeWidth,
                _insightsLastFreeHeight,
                _insightsLastFreeOrigin);
            QueueInsightsDetailsLoad();
            return;
        }

        var (dock, surface, thickness) = ResolveInsightsRestoreTarget(hudWidth);
        ShowProductionWindow(_insightsWindow, dock, thickness, surface);
        QueueInsightsDetailsLoad();
    }

    /// <summary>
    /// Subscribes to the edit toggle only once, guarded by a flag, so repeated calls never stack
    /// handlers that would each show or hide the window.
    /// </summary>
    private static void EnsureEditWindowToggleBinding()
    {
        if (_editWindowToggleSubscribed)
        {
            return;
        }

        _editWindowToggle.PropertyChanged += (_, e) =>
        {
            // Changes made by SetEditWindowBinding are ignored here because that method shows or
            // hides the window itself. Without the flag check, that work would run twice.
            if (e.PropertyName != "Active" || _suppressEditWindowToggle)
            {
                return;
            }

            if (_editWindowToggle.Active)
            {
                ShowEditWindow();
            }
            else
            {
                _editTerrainAdapter?.SetRoadEditingVisible(false);
                HideProductionWindow(_editWindow);
            }
        };
        _editWindowToggleSubscribed = true;
    }

    /// <summary>
    /// Sets the edit toggle from code and applies the window change directly. If the toggle already
    /// holds the requested value nothing happens, so the window is not shown or hidden again.
    /// </summary>
    private static void SetEditWindowBinding(bool active)
    {
        if (_editWindowToggle.Active == active)
        {
            return;
        }

        _suppressEditWindowToggle = true;
        // The try/finally clears the suppression flag even if the setter throws. A flag left set
        // would make the toggle handler ignore every later user click.
        try
        {
            _editWindowToggle.Active = active;
        }
        finally
        {
            _suppressEditWindowToggle = false;
        }

        if (active)
        {
            ShowEditWindow();
        }
        else
        {
            _editTerrainAdapter?.SetRoadEditingVisible(false);
            HideProductionWindow(_editWindow);
        }
    }

    /// <summary>
    /// Unlike the edit and assets bindings, this one still shows or hides the window when the
    /// toggle already matches. A call with the current state therefore re-syncs a window whose
    /// placement has drifted from its toggle.
    /// </summary>
    private static void SetInsightsWindowBinding(bool active)
    {
        if (_insightsSlideoutToggle.Active == active)
        {
            if (active)
            {
                ShowInsightsWindow();
            }
            else
            {
                HideProductionWindow(_insightsWindow);
            }

            return;
        }

        // The window change is applied explicitly after the toggle update, whatever
        // SetInsightsSlideoutToggle itself does.
        SetInsightsSlideoutToggle(active);

        if (active)
        {
            ShowInsightsWindow();
        }
        else
        {
            HideProductionWindow(_insightsWindow);
        }
    }

    /// <summary>
    /// Records where the edit window sits so that ShowEditWindow can put it back there. Panels
    /// other than the edit window are ignored. Free geometry is first copied from the panel's
    /// stored values; when the panel is free and not animating, the measured HUD rectangle replaces
    /// them, because mid-animation sizes are intermediate.
    /// </summary>
    private static void CaptureEditWindowState(DockablePanel panel)
    {
        if (panel != _editWindow)
        {
            return;
        }

        CaptureProductionDockPlacement(panel, out var dock, out var surface, out var thickness);
        _editLastDock = dock;
        _editLastSurface = surface;
        _editHasRememberedDock = true;
        // Thicknesses under 100 are not stored, so a collapsed or unlaid-out panel keeps the last
        // usable thickness.
        if (thickness >= 100f)
        {
            _editLastThickness = thickness;
        }

        _editLastFreeWidth = panel.FreeWidth;
        _editLastFreeHeight = panel.FreeHeight;
        _editLastFreeOrigin = panel.FreeOrigin;

        if (dock == PlaceholderDock.None && !panel.IsLayoutAnimating)
        {
            var freeRect = GetProductionPanelHudRect(panel);
            if (freeRect.Width > 1f)
            {
                _editLastFreeWidth = freeRect.Width;
            }

            if (freeRect.Height > 1f)
            {
                _editLastFreeHeight = freeRect.Height;
            }
        }

        // For a left or right dock, the width is the docked thickness. In every other case it is
        // the laid-out width, or FreeWidth when bounds are 1 or less. For example, a right dock at
        // 340 gives 340, and a bottom dock with bounds 1200 wide gives 1200, which is later
        // clamped to 960.
        var width = dock is PlaceholderDock.Left or PlaceholderDock.Right
            ? thickness
            : panel.Bounds.Width > 1 ? panel.Bounds.Width : panel.FreeWidth;

        // Widths under 100 are dropped, and the flag stays as it was, so a tiny measured size
        // cannot become the remembered width.
        if (width < 100f)
        {
            return;
        }

        _editLastWidth = width;
        _editHasRememberedWidth = true;
    }

    /// <summary>
    /// Example: a remembered 1200 becomes 960. With nothing remembered, the default is used, also
    /// clamped to 100–960.
    /// </summary>
    private static float ResolveRememberedEditWidth() =>
        Math.Clamp(
            _editHasRememberedWidth
                ? _editLastWidth
                : EditWindowDefaultWidth,
            100f,
            960f);

    /// <summary>
    /// Does the same as CaptureEditWindowState for the insights window. The only difference is the
    /// width floor, which is InsightsWindowMinWidth instead of 100.
    /// </summary>
    private static void CaptureInsightsWindowState(DockablePanel panel)
    {
        if (panel != _insightsWindow)
        {
            return;
        }

        CaptureProductionDockPlacement(panel, out var dock, out var surface, out var thickness);
        _insightsLastDock = dock;
        _insightsLastSurface = surface;
        _insightsHasRememberedDock = true;
        if (thickness >= 100f)
        {
            _insightsLastThickness = thickness;
        }

        _insightsLastFreeWidth = panel.FreeWidth;
        _insightsLastFreeHeight = panel.FreeHeight;
        _insightsLastFreeOrigin = panel.FreeOrigin;

        if (dock == PlaceholderDock.None && !panel.IsLayoutAnimating)
        {
            var freeRect = GetProductionPanelHudRect(panel);
            if (freeRect.Width > 1f)
            {
                _insightsLastFreeWidth = freeRect.Width;
            }

            if (freeRect.Height > 1f)
            {
                _insightsLastFreeHeight = freeRect.Height;
            }
        }

        var width = dock is PlaceholderDock.Left or PlaceholderDock.Right
            ? thickness
            : panel.Bounds.Width > 1 ? panel.Bounds.Width : panel.FreeWidth;

        if (width < InsightsWindowMinWidth)
        {
            return;
        }

        _insightsLastWidth = width;
        _insightsHasRememberedWidth = true;
    }

    /// <summary>
    /// The lower bound matches the capture floor, so any stored width survives the clamp unless it
    /// exceeds 960.
    /// </summary>
    private static float ResolveRememberedInsightsWidth() =>
        Math.Clamp(
            _insightsHasRememberedWidth
                ? _insightsLastWidth
                : InsightsWindowDefaultWidth,
            InsightsWindowMinWidth,
            960f);

    /// <summary>
    /// Does the same as the edit and insights capture, but with no width tracking. A single flag,
    /// set at the end, marks dock, surface, thickness and free geometry as remembered together.
    /// </summary>
    private static void CaptureAssetsWindowState(DockablePanel panel)
    {
        if (panel != _assetsWindow)
        {
            return;
        }

        CaptureProductionDockPlacement(panel, out var dock, out var surface, out var thickness);
        _assetsLastDock = dock;
        _assetsLastSurface = surface;
        _assetsLastFreeWidth = panel.FreeWidth;
        _assetsLastFreeHeight = panel.FreeHeight;
        _assetsLastFreeOrigin = panel.FreeOrigin;
        if (thickness >= 100f)
        {
            _assetsLastThickness = thickness;
        }

        if (dock == PlaceholderDock.None && !panel.IsLayoutAnimating)
        {
            var freeRect = GetProductionPanelHudRect(panel);
            if (freeRect.Width > 1f)
            {
                _assetsLastFreeWidth = freeRect.Width;
            }

            if (freeRect.Height > 1f)
            {
                _assetsLastFreeHeight = freeRect.Height;
            }
        }

        _assetsHasRememberedPlacement = true;
    }

    /// <summary>
    /// Reads a panel's current placement. Only nested areas report their edge; any other panel
    /// counts as free (None). The surface is Nested when the panel sits on the main shell and
    /// Desktop otherwise.
    /// </summary>
    private static void CaptureProductionDockPlacement(
        DockablePanel panel,
        out PlaceholderDock dock,
        out DockDropSurface surface,
        out float thickness)
    {
        dock = panel.IsNestedArea ? panel.Dock : PlaceholderDock.None;
        surface = IsPanelOnMainShell(panel) ? DockDropSurface.Nested : DockDropSurface.Desktop;
        // Thickness is measured across the docked edge: height for top or bottom, width for left
        // or right. The stored DockThickness is used when bounds are not laid out (1 or less), and
        // always for free panels.
        if (dock is PlaceholderDock.Top or PlaceholderDock.Bottom)
        {
            thickness = panel.Bounds.Height > 1 ? panel.Bounds.Height : panel.DockThickness;
        }
        else if (dock is PlaceholderDock.Left or PlaceholderDock.Right)
        {
            thickness = panel.Bounds.Width > 1 ? panel.Bounds.Width : panel.DockThickness;
        }
        else
        {
            thickness = panel.DockThickness;
        }
    }

    /// <summary>
    /// A dock captured on the nested surface is restored exactly, with its captured thickness. Any
    /// other case is placed on the desktop surface at the remembered edge, or at the right edge if
    /// none is remembered, with the current HUD width as thickness. Example: a captured Left on
    /// Desktop gives (Left, Desktop, hudWidth).
    /// </summary>
    private static (PlaceholderDock dock, DockDropSurface surface, float thickness) ResolveInsightsRestoreTarget(float hudWidth)
    {
        if (_insightsHasRememberedDock
            && _insightsLastDock != PlaceholderDock.None
            && _insightsLastSurface == DockDropSurface.Nested)
        {
            return (_insightsLastDock, DockDropSurface.Nested, _insightsLastThickness);
        }

        var dock = _insightsHasRememberedDock && _insightsLastDock != PlaceholderDock.None
            ? _insightsLastDock
            : PlaceholderDock.Right;
        return (dock, DockDropSurface.Desktop, hudWidth);
    }

    /// <summary>
    /// Mirrors ResolveInsightsRestoreTarget using the edit window's captured fields.
    /// </summary>
    private static (PlaceholderDock dock, DockDropSurface surface, float thickness) ResolveEditRestoreTarget(float hudWidth)
    {
        if (_editHasRememberedDock
            && _editLastDock != PlaceholderDock.None
            && _editLastSurface == DockDropSurface.Nested)
        {
            return (_editLastDock, DockDropSurface.Nested, _editLastThickness);
        }

        var dock = _editHasRememberedDock && _editLastDock != PlaceholderDock.None
            ? _editLastDock
            : PlaceholderDock.Right;
        return (dock, DockDropSurface.Desktop, hudWidth);
    }

    /// <summary>
    /// Picks a dock thickness for the assets window. The remembered thickness is used when there is
    /// one, otherwise the panel's own. Example: a remembered 60 on Bottom becomes
    /// AssetsDefaultDockHeight, and on Left it falls back to panel.DockThickness. The result is
    /// then raised to at least 100.
    /// </summary>
    private static float ResolveRememberedAssetsThickness(DockablePanel panel, PlaceholderDock edge)
    {
        var thickness = _assetsHasRememberedPlacement ? _assetsLastThickness : panel.DockThickness;
        if (thickness < 100f)
        {
            thickness = edge is PlaceholderDock.Top or PlaceholderDock.Bottom
                ? AssetsDefaultDockHeight
                : panel.DockThickness;
        }

        return Math.Max(100f, thickness);
    }

    /// <summary>
    /// EnsureAssetsWindow sets the field whenever it returns, which is why the null-forgiving read
    /// follows. For a free restore, a bottom-edge thickness is passed so that a later docking
    /// starts from a usable height. With nothing remembered, the window docks at the bottom on the
    /// desktop surface.
    /// </summary>
    private static void RestoreAssetsWindow()
    {
        EnsureAssetsWindow();
        var w = _assetsWindow!;

        if (_assetsHasRememberedPlacement && _assetsLastDock == PlaceholderDock.None)
        {
            RestoreFreeProductionWindow(
                w,
                _assetsLastFreeWidth,
                _assetsLastFreeHeight,
                _assetsLastFreeOrigin,
                ResolveRememberedAssetsThickness(w, PlaceholderDock.Bottom));
            // Assign-button enablement is re-synced after both restore paths, because placement
            // can change which controls are live.
            SyncAssetsAssignEnablement();
            return;
        }

        var dock = _assetsHasRememberedPlacement && _assetsLastDock != PlaceholderDock.None
            ? _assetsLastDock
            : PlaceholderDock.Bottom;
        var surface = _assetsHasRememberedPlacement
            ? _assetsLastSurface
            : DockDropSurface.Desktop;

        ShowProductionWindow(w, dock, ResolveRememberedAssetsThickness(w, dock), surface);
        SyncAssetsAssignEnablement();
    }

    private static void ResetWindowingCursor(DockablePanel panel)
    {
        panel.CursorChanged?.Invoke(CursorType.DefaultCursor);
    }

    /// <summary>
    /// Follows the same set-toggle-under-suppression pattern as SetEditWindowBinding, restoring or
    /// hiding the assets window directly.
    /// </summary>
    private static void SetAssetsWindowBinding(bool active)
    {
        if (_assetsWindowToggle.Active == active)
        {
            return;
        }

        _suppressAssetsWindowToggle = true;
        try
        {
            _assetsWindowToggle.Active = active;
        }
        finally
        {
            _suppressAssetsWindowToggle = false;
        }

        if (active)
        {
            RestoreAssetsWindow();
        }
        else
        {
            HideProductionWindow(_assetsWindow);
        }
    }

    /// <summary>
    /// Subscribes to the assets toggle once. Toggle changes made under the suppression flag are
    /// skipped, because SetAssetsWindowBinding handles them.
    /// </summary>
    private static void EnsureAssetsWindowToggleBinding()
    {
        if (_assetsWindowToggleSubscribed)
        {
            return;
        }

        _assetsWindowToggle.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != "Active" || _suppressAssetsWindowToggle)
            {
                return;
            }

            if (_assetsWindowToggle.Active)
            {
                RestoreAssetsWindow();
            }
            else
            {
                HideProductionWindow(_assetsWindow);
            }
        };
        _assetsWindowToggleSubscribed = true;
    }

    /// <summary>
    /// Builds the assets drawer and its window, but only when there is none or the existing one is
    /// disposed. The drawer is kept in _assetsUi, which the selection sync and assign handlers
    /// read. Its callbacks and gradient dialogs are wired before it is wrapped in a production
    /// window.
    /// </summary>
    private static void EnsureAssetsWindow()
    {
        if (_assetsWindow is not null && _assetsWindow.IsDisposed)
        {
            _assetsWindow = null;
        }

        if (_assetsWindow is not null)
        {
            return;
        }

        var drawer = new AssetsUI
        {
            FillHost = true,
        };
        // The edit colour is read once, when the drawer is built, not on later setting changes.
        drawer.RequestEditColor = SyrarixData.GlobalSettings.EditColor;
        _assetsUi = drawer;

        WireAssetsAssignButtons(drawer);
        ConfigureGradientPresetDialogs(drawer);

        _assetsWindow = CreateProductionWindow(
            WindowingAssetsKey,
            "Assets",
            drawer,
            AssetsDefaultDockHeight,
            Math.Max(480f, 280f));
        _assetsWindow.TitleLeftInset = 6f;
        _assetsWindow.SetHeaderAccessory(drawer.ChromeHeader);
        // The close button goes through SetAssetsWindowBinding(false), so the toggle turns off
        // along with the window instead of staying active over a hidden panel.
        _assetsWindow.CloseRequested += () =>
        {
            SetAssetsWindowBinding(false);
        };
        _assetsWindow.PlacementChanged += SyncAssetsAssignEnablement;
        EnsureAssetsWindowToggleBinding();
    }

    private static void WireAssetsAssignButtons(AssetsUI drawer)
    {
        // Marks the document modified and collects the ids of objects affected by a material
        // change: objects whose stored "SyrarixMaterial" equals the name, and, for "Default", also
        // objects whose stored name the preset cache cannot resolve. Analysis managers are
        // notified, and the refresh is flushed so it runs immediately.
        drawer.MaterialPropertiesChanged = (name) =>
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is not null)
            {
                doc.Modified = true;
                var ids = doc.Objects
                    .Where(obj =>
                    {
                        var dict = obj.Attributes.UserDictionary;
                        var matName = dict.ContainsKey("SyrarixMaterial") ? dict.GetString("SyrarixMaterial") : null;
                        return matName == name || (name == "Default" && AssetPresetCache.FindMaterial(matName) == null);
                    })
                    .Select(obj => obj.Id)
                    .ToList();
                SyrarixData.AnalysisManagerCollection?.NotifyOpticalPropertiesChanged(ids);
                SyrarixData.AnalysisManagerCollection?.FlushPendingOpticalPropertiesRefresh();
            }
        };
        drawer.AssignToSelectionRequested = AssignAssetsMaterialToSelection;
        drawer.AssignToLayerRequested = AssignAssetsMaterialToLayer;
        // The query reads the live document selection each time it is called, not a cached value.
        drawer.QueryDocumentSelection = (() => SyrarixMaterialAssignment.HasSelection(RhinoDoc.ActiveDoc));

        // The first sync sets the buttons at creation time. Later changes arrive through the
        // selection subscription.
        SyncAssetsAssignEnablement();
        EnsureAssetsSelectionBinding();
    }

    /// <summary>
    /// The handler is a static method subscribed once, so recreating the assets window does not add
    /// more handlers.
    /// </summary>
    private static void EnsureAssetsSelectionBinding()
    {
        if (_assetsSelectionSubscribed)
        {
            return;
        }

        SyrarixData.ObjectEventManager.SelectionChangedDirect += OnAssetsSelectionChanged;
        _assetsSelectionSubscribed = true;
    }

    private static void OnAssetsSelectionChanged(object? sender, EventArgs e)
    {
        SyncAssetsAssignEnablement();
    }

    /// <summary>
    /// Returns without doing anything when the drawer is missing or disposed, so selection events
    /// can arrive before the window exists or after it closes.
    /// </summary>
    private static void SyncAssetsAssignEnablement()
    {
        if (_assetsUi is null || _assetsUi.IsDisposed)
        {
            return;
        }

        _assetsUi.HasDocumentSelection = SyrarixMaterialAssignment.HasSelection(RhinoDoc.ActiveDoc);
    }

    /// <summary>
    /// Returns silently when no material is selected or there is no active document. A message is
    /// written only when objects were changed, using the preset's display name if found. Example: 1
    /// gives "object", 3 gives "objects".
    /// </summary>
    private static void AssignAssetsMaterialToSelection()
    {
        var name = _assetsUi?.SelectedMaterialName;
        var doc = RhinoDoc.ActiveDoc;
        if (string.IsNullOrEmpty(name) || doc is null)
        {
            return;
        }

        var count = SyrarixMaterialAssignment.ApplyToSelection(doc, name);
        if (count > 0)
        {
            var label = AssetPresetCache.FindMaterial(name)?.DisplayName ?? name;
            RhinoApp.WriteLine($"Material '{label}' applied to {count} object{(count == 1 ? "" : "s")}.");
        }
    }

    /// <summary>
    /// Works like the selection variant but applies to the layers of the selection. Both "object"
    /// and "layer" take the plural suffix from the same count.
    /// </summary>
    private static void AssignAssetsMaterialToLayer()
    {
        var name = _assetsUi?.SelectedMaterialName;
        var doc = RhinoDoc.ActiveDoc;
        if (string.IsNullOrEmpty(name) || doc is null)
        {
            return;
        }

        var count = SyrarixMaterialAssignment.ApplyToLayersOfSelection(doc, name);
        if (count > 0)
        {
            var label = AssetPresetCache.FindMaterial(name)?.DisplayName ?? name;
            RhinoApp.WriteLine($"Material '{label}' applied to {count} object{(count == 1 ? "" : "s")} on the selected layer{(count == 1 ? "" : "s")}.");
        }
    }

    /// <summary>
    /// When the user is logged out, the window is hidden but the toggle is left as is, so the
    /// window comes back on the next call after login. A restore runs only when the window is not
    /// already placed, so repeated calls do not move it.
    /// </summary>
    private static void SyncAssetsWindowVisibility()
    {
        EnsureAssetsWindowToggleBinding();
        if (!SyrarixData.AuthService.IsLoggedIn.Active)
        {
            HideProductionWindow(_assetsWindow);
            return;
        }

        if (_assetsWindowToggle.Active)
        {
            if (!IsProductionWindowPlaced(_assetsWindow))
            {
                RestoreAssetsWindow();
            }
        }
        else
        {
            HideProductionWindow(_assetsWindow);
        }
    }

    /// <summary>
    /// Returns false for a null, disposed or invisible panel, and for the panel currently pending a
    /// fold-hide. A free panel counts as placed only when it is registered by id in the free-panel
    /// map; a nested one counts only when some host contains it.
    /// </summary>
    private static bool IsProductionWindowPlaced(DockablePanel? panel)
    {
        if (panel is null || panel.IsDisposed || !panel.Visible || ReferenceEquals(_foldingHidePanel, panel))
        {
            return false;
        }

        if (!panel.IsNestedArea)
        {
            return _windowingFreePanels.ContainsKey(panel.PanelId);
        }

        return FindWindowingHostForArea(panel) is not null;
    }

    /// <summary>
    /// Puts a panel back into free mode. Any pending fold-hide is cancelled first so that it cannot
    /// hide the panel again. Sizes are floored: a never-measured 0×0 becomes 280 wide and
    /// AssetsDefaultDockHeight tall. An existing map entry is kept rather than replaced. The panel
    /// is registered, then snapped into view, then placement listeners are notified.
    /// </summary>
    private static void RestoreFreeProductionWindow(
        DockablePanel panel,
        float freeWidth,
        float freeHeight,
        PointF freeOrigin,
        float? dockThickness = null)
    {
        CancelFoldHide(panel);
        panel.Visible = true;
        panel.ShowContentChrome();
        panel.IsNestedArea = false;
        panel.Dock = PlaceholderDock.None;
        panel.FreeWidth = Math.Max(280f, freeWidth);
        panel.FreeHeight = Math.Max(AssetsDefaultDockHeight, freeHeight);
        panel.FreeOrigin = freeOrigin;
        if (dockThickness.HasValue)
        {
            panel.DockThickness = dockThickness.Value;
        }

        if (!_windowingFreePanels.ContainsKey(panel.PanelId))
        {
            _windowingFreePanels[panel.PanelId] = panel;
        }

        BeginFreePanelRestoreMorph(panel);
        RegisterFreeWindowingPanel(panel, false);
        SnapStrandedFreePanelIntoView(panel);
        OnWindowingPlacementChanged();
    }

    /// <summary>
    /// Clamps a free panel back into the HUD viewport when its title bar lies
    /// entirely outside the inner visible area of the free host.
    /// </summary>
    private static void SnapStrandedFreePanelIntoView(DockablePanel panel)
    {
        // A viewport of 1 or less in either dimension is not laid out yet, so there is nothing to
        // clamp against.
        var viewport = GetHudViewportSize();
        if (viewport.Width <= 1f || viewport.Height <= 1f)
        {
            return;
        }

        // The free host popup must be open with a real size, and its rectangle must map into HUD
        // space.
        if (_windowingFreePopup is not { IsClosed: false, ActualWidth: > 1, ActualHeight: > 1 }
            || !TryMapFreeHostRectToHud(
                new RectangleF(0, 0, (float)_windowingFreePopup.ActualWidth, (float)_windowingFreePopup.ActualHeight),
                out var visibleInner))
        {
            return;
        }

        // Shrinks each side by 24. For example, an 800×600 area becomes 752×552, so a title bar
        // that only grazes the edge still counts as stranded.
        visibleInner.Inflate(-24f, -24f);
        if (visibleInner.Width <= 0f || visibleInner.Height <= 0f)
        {
            return;
        }

        // Only a 32-high strip at the origin stands for the title bar, because that is the part
        // the user needs in order to drag the panel.
        var panelRect = new RectangleF(
            panel.FreeOrigin.X,
            panel.FreeOrigin.Y,
            Math.Max(1f, panel.FreeWidth),
            32f);
        if (visibleInner.IntersectsWith(panelRect))
        {
            return;
        }

        // Example: with a viewport 1000 wide, a 400-wide panel at X 1200 moves to X 600. A panel
        // wider than the viewport is pinned at 0, because the upper bound is never negative.
        panel.FreeOrigin = new PointF(
            Math.Clamp(panel.FreeOrigin.X, 0f, Math.Max(0f, viewport.Width - panel.FreeWidth)),
            Math.Clamp(panel.FreeOrigin.Y, 0f, Math.Max(0f, viewport.Height - panel.FreeHeight)));
        RefreshWindowingFreeOverlayLayout();
    }

    /// <summary>
    /// Checks the registered windowing hosts by reference first, then the main shell. The result is
    /// null when neither contains the panel.
    /// </summary>
    private static DockHostPanel? FindWindowingHostForArea(DockablePanel panel)
    {
        foreach (var host in _windowingHosts.Values)
        {
            foreach (var area in host.EnumerateAreas())
            {
                if (ReferenceEquals(area, panel))
                {
                    return host;
                }
            }
        }

        var shellHost = MainUI.WindowingShell?.FindDockHostForArea(panel);
        if (shellHost is not null)
        {
            return shellHost;
        }

        return null;
    }

    /// <summary>
    /// Reuses an open overlay, refreshing its expert-mode binding and bounds and optionally
    /// activating and focusing it. Otherwise it builds a panel and popup sized to the virtual
    /// desktop. Hit testing is limited to interactive surfaces. Losing activation, at either popup
    /// or application level, dismisses overlay popups.
    /// </summary>
    private static void EnsureDesktopOverlayHost(bool activateOnShow = true, bool forceLayoutWhenUnchanged = true)
    {
        if (_desktopOverlayPopup is not null
            && !_desktopOverlayPopup.IsClosed
            && _desktopOverlayPanel is not null)
        {
            _desktopOverlayPanel.SetExpertModeBinding(SyrarixData.GlobalSettings.ExpertMode);
            UpdateDesktopOverlayWindowBounds(forceLayoutWhenUnchanged);
            if (activateOnShow)
            {
                _desktopOverlayPopup.Activate();
                _desktopOverlayPopup.SkiaContent?.Focus();
            }

            return;
        }

        var bounds = GetVirtualDesktopBounds();
        _desktopOverlayPanel = new DesktopOverlayPanel
        {
            FixedWidth = bounds.Width,
            FixedHeight = bounds.Height,
        };
        _desktopOverlayPanel.SetExpertModeBinding(SyrarixData.GlobalSettings.ExpertMode);
        _desktopOverlayPopup = new SyrarixPopup(
            _desktopOverlayPanel,
            bounds.Width,
            bounds.Height,
            activateOnShow,
            true)
        {
            Left = bounds.Left,
            Top = bounds.Top,
            Width = bounds.Width,
            Height = bounds.Height,
            DockTarget = PopupDockTarget.None,
            CloseOnDeactivate = false,
            AutoResizeToContentOnLayout = false,
            UseRhinoOwnerZOrder = true,
            Topmost = false,
        };
        _desktopOverlayPopup.HitTestFilter = _desktopOverlayPanel.ContainsInteractiveSurface;

        // The region closure captures a local copy because the Closed handler sets the field to
        // null.
        var desktopPanelForRegion = _desktopOverlayPanel;
        _desktopOverlayPopup.VisualRegionProvider = () => desktopPanelForRegion.GetVisualRegions();

        _desktopOverlayPopup.Deactivated += (_, _) => DismissDesktopOverlayPopups();
        var application = Eto.Forms.Application.Instance;
        EventHandler<EventArgs> activeChanged = (_, _) =>
        {
            if (!application.IsActive)
            {
                DismissDesktopOverlayPopups();
            }
        };
        application.IsActiveChanged += activeChanged;
        // On close, the application handler is removed so closed overlays do not pile up
        // subscriptions, and both fields are cleared so the next call builds a fresh overlay.
        _desktopOverlayPopup.Closed += (_, _) =>
        {
            application.IsActiveChanged -= activeChanged;
            _desktopOverlayPopup = null;
            _desktopOverlayPanel = null;
        };
        _desktopOverlayPopup.Show();
        // Topmost is set after Show rather than in the initializer, which sets it to false.
        _desktopOverlayPopup.Topmost = true;
        UpdateDesktopOverlayWindowBounds(forceLayoutWhenUnchanged: true);
    }

    private static void DismissDesktopOverlayPopups()
    {
        // Returns without doing anything when there is no panel or no open overlay popup, because
        // the comparison with true also covers null.
        if (_desktopOverlayPanel?.HasOverlayPopups != true)
        {
            return;
        }

        Control.ClearFocus();
        _desktopOverlayPanel.DismissOverlayPopups(animate: false);
    }

    /// <summary>
    /// Shows a tooltip at a screen point through the desktop overlay. The applied point starts as
    /// the requested one, so every false return leaves it unchanged. The host is ensured without
    /// activation or forced layout, so showing a tooltip does not take focus.
    /// </summary>
    internal static bool ShowScreenTooltip(
        Guid id,
        TooltipPresenter presenter,
        WinPoint requestedScreenPoint,
        out WinPoint appliedScreenPoint)
    {
        appliedScreenPoint = requestedScreenPoint;
        if (id == Guid.Empty || presenter is null)
        {
            return false;
        }

        EnsureDesktopOverlayHost(activateOnShow: false, forceLayoutWhenUnchanged: false);
        if (_desktopOverlayPopup is null
            || _desktopOverlayPopup.IsClosed
            || _desktopOverlayPanel is null)
        {
            return false;
        }

        _desktopOverlayPopup.BringToFrontNoActivate();
        WinPoint requestedHudPoint;
        try
        {
            // The screen-to-HUD conversion is wrapped because any exception it throws means the
            // tooltip cannot be positioned, and the method then returns false.
            requestedHudPoint = _desktopOverlayPopup.PointFromScreen(requestedScreenPoint);
        }
        catch
        {
            return false;
        }

        // The panel may move the tooltip, so the point it returns is converted back to screen
        // space. If that fails, the requested point is reported instead.
        var shownHudPoint = _desktopOverlayPanel.ShowOverlayTooltip(
            id,
            presenter,
            new PointF((float)requestedHudPoint.X, (float)requestedHudPoint.Y));

        try
        {
            appliedScreenPoint = _desktopOverlayPopup.PointToScreen(
                new WinPoint(shownHudPoint.X, shownHudPoint.Y));
        }
        catch
        {
            appliedScreenPoint = requestedScreenPoint;
        }

        // Incremented atomically so that tests reading the count see every show.
        System.Threading.Interlocked.Increment(ref ScreenTooltipShowCountForTests);
        if (StutterTrace.Enabled)
        {
            StutterTrace.Emit(
                "tooltip.show",
                shownHudPoint.Y,
                aux: $"{shownHudPoint.X:0},{shownHudPoint.Y:0}");
        }
        return true;
    }

    internal static bool HideScreenTooltip(Guid id, bool animate)
    {
        if (id == Guid.Empty || _desktopOverlayPanel is null)
        {
            return false;
        }

        // The hide counter and trace run only when a tooltip with this id was actually hidden.
        var hidden = _desktopOverlayPanel.HideOverlayTooltip(id, animate);
        if (hidden)
        {
            System.Threading.Interlocked.Increment(ref ScreenTooltipHideCountForTests);
            if (StutterTrace.Enabled)
            {
                StutterTrace.Emit(
                    "tooltip.hide",
                    0,
                    aux: animate ? "animate" : "instant");
            }
        }

        return hidden;
    }

    /// <summary>
    /// The desktop overlay popup, or null when it does not exist or is closed.
    /// </summary>
    internal static SyrarixPopup? DesktopOverlayWindow =>
        _desktopOverlayPopup is { IsClosed: false } ? _desktopOverlayPopup : null;

    /// <summary>
    /// Works like ShowScreenTooltip, but activation is the caller's choice and onClosed is passed
    /// on to the overlay panel. After a successful conversion it returns true whatever point the
    /// panel used.
    /// </summary>
    internal static bool ShowScreenPopup(
        Guid id,
        syrarix.UI.Core.Control content,
        WinPoint requestedScreenPoint,
        SizeF desiredSize,
        bool activateOnShow,
        Action? onClosed,
        out WinPoint appliedScreenPoint)
    {
        appliedScreenPoint = requestedScreenPoint;
        if (id == Guid.Empty || content is null)
        {
            return false;
        }

        EnsureDesktopOverlayHost(activateOnShow, forceLayoutWhenUnchanged: false);
        if (_desktopOverlayPopup is null
            || _desktopOverlayPopup.IsClosed
            || _desktopOverlayPanel is null)
        {
            return false;
        }

        _desktopOverlayPopup.BringToFrontNoActivate();
        if (activateOnShow)
        {
            _desktopOverlayPopup.Activate();
            _desktopOverlayPopup.SkiaContent?.Focus();
        }

        WinPoint requestedHudPoint;
        try
        {
            requestedHudPoint = _desktopOverlayPopup.PointFromScreen(requestedScreenPoint);
        }
        catch
        {
            return false;
        }

        var shown = _desktopOverlayPanel.ShowOverlayPopup(
            id,
            content,
            new PointF((float)requestedHudPoint.X, (float)requestedHudPoint.Y),
            desiredSize,
            onClosed);
        try
        {
            appliedScreenPoint = _desktopOverlayPopup.PointToScreen(
                new WinPoint(shown.X, shown.Y));
        }
        catch
        {
            appliedScreenPoint = requestedScreenPoint;
        }

        return true;
    }

    /// <summary>
    /// Returns false for an empty id or when no overlay panel exists. Otherwise the result is the
    /// panel's own.
    /// </summary>
    internal static bool HideScreenPopup(Guid id, bool animate)
    {
        if (id == Guid.Empty || _desktopOverlayPanel is null)
        {
            return false;
        }

        return _desktopOverlayPanel.HideOverlayPopup(id, animate);
    }
}
