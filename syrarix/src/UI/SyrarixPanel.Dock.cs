/*
 * Resolves and commits drag-and-drop docking for windowing panels that move between a HUD overlay
 * with its edge dock hosts, a free host, and the main window's docking shell. While a panel is
 * dragged, ResolveWindowingDropTarget picks a target, with the main shell taking precedence over
 * HUD stacking, HUD merging and empty-edge stacking. OnWindowingPlacementChanged then turns each
 * panel's PreviewDrop into insert previews, drop-zone hints and layout requests.
 * CommitWindowingDrop routes a finished drop to the main shell, a HUD host merge or a new edge
 * stack. All of this shares static state: the _windowingFreePanels and _windowingHosts
 * dictionaries, the HUD overlay window and panel, _mainSkiaControl and MainUI.WindowingShell.
 * Points move between surfaces through WPF screen coordinates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using syrarix.UI.Core;

namespace syrarix.UI;

public partial class SyrarixPanel
{
    /// <summary>
    /// True only when at least one registered free panel currently sits on the free host; an empty
    /// dictionary gives false.
    /// </summary>
    private static bool HasWindowingFreeHostPanels()
    {
        return _windowingFreePanels.Values.Any(IsFreePanelOnFreeHost);
    }

    /// <summary>
    /// Moves a panel being dragged inside the HUD onto the free host without a visual jump, then
    /// hands it the mouse capture last so the drag keeps going on the new host.
    /// </summary>
    private static void PromoteHudDragPanelToFreeHost(DockablePanel panel)
    {
        // The bounds are read before placement because placing the panel on the free host changes
        // them.
        var hudBounds = panel.Bounds;
        // Any running transition is finished first so the new transition starts from a settled
        // state.
        panel.CompleteLayoutTransition();
        PlaceFreeWindowingPanelOnFreeHost(panel);
        // The panel animates from its old HUD rectangle only when that rectangle maps into
        // free-host coordinates; otherwise it appears at its new place directly.
        if (TryMapHudRectToFreeHost(hudBounds, out var hostRect))
            panel.StartLayoutTransitionFrom(hostRect);
        TransferWindowingMouseCaptureToFreeHost(panel);
    }

    /// <summary>
    /// Uses the overlay panel's laid-out bounds when its width exceeds 1, else the open overlay
    /// window's actual size. Otherwise it returns an empty size, which callers treat as unusable.
    /// </summary>
    private static SizeF GetHudViewportSize()
    {
        if (_hudOverlayPanel is not null && _hudOverlayPanel.Bounds.Width > 1f)
            return _hudOverlayPanel.Bounds.Size;
        if (_hudOverlay is not null && !_hudOverlay.IsClosed)
            return new SizeF((float)_hudOverlay.ActualWidth, (float)_hudOverlay.ActualHeight);
        return SizeF.Empty;
    }

    /// <summary>
    /// A morph counts as active while the folding-hide panel is alive, or while the chrome morph
    /// panel is alive and is either animating its layout or morphing buttons.
    /// </summary>
    private static bool IsProductionButtonMorphActive()
    {
        if (_foldingHidePanel is not null && !_foldingHidePanel.IsDisposed)
            return true;
        return _chromeMorphPanel is not null &&
            !_chromeMorphPanel.IsDisposed &&
            (_chromeMorphPanel.IsLayoutAnimating || _chromeMorphPanel.IsButtonMorphing);
    }

    /// <summary>
    /// Central refresh after any placement or preview change. During a button morph it only syncs
    /// the inset animation and morph surface layout and returns, skipping previews, promotion and
    /// every layout request below.
    /// </summary>
    private static void OnWindowingPlacementChanged()
    {
        if (IsProductionButtonMorphActive())
        {
            SyncWindowingInsetAnimation();
            RequestButtonMorphSurfaceLayout();
            return;
        }

        // Previews are refreshed before promotion so the in-flight check below sees the current
        // PreviewDrop values.
        UpdateWindowingInsertPreviews();

        // Picks the first free panel still parented to the HUD overlay panel and not on the free
        // host that is either move-dragging or previewing a main-surface drop. Promoting it lets
        // the drag leave the HUD toward the main window.
        var inFlight = _windowingFreePanels.Values.FirstOrDefault(panel =>
            !IsFreePanelOnFreeHost(panel) &&
            ReferenceEquals(panel.Parent, _hudOverlayPanel) &&
            (panel.IsMoveDragging || panel.PreviewDrop.Surface == DockDropSurface.Main));
        if (inFlight is not null)
            PromoteHudDragPanelToFreeHost(inFlight);

        UpdateWindowingDropZoneHints();
        SyncWindowingInsetAnimation();

        _hudOverlayPanel?.RequestOverlayLayout();
        _hudOverlayPanel?.RequestEntryLayout(HudSidebarKey);
        _hudOverlayPanel?.RequestEntryLayout(HudLegendKey);
        _hudOverlayPanel?.RequestEntryLayout(HudStatsKey);
        // Each edge host is laid out under its edge key, after the fixed sidebar, legend and stats
        // entries.
        foreach (var edge in _windowingHosts.Keys)
            _hudOverlayPanel?.RequestEntryLayout(edge);
        RefreshWindowingFreeOverlayLayout();
        // Every free panel is requested on both overlays, except that the free overlay is skipped
        // while a presentation handoff is running.
        foreach (var panel in _windowingFreePanels.Values)
        {
            if (!_windowingPresentationHandoffActive)
                _windowingFreePanel?.RequestEntryLayout(panel.PanelId);
            _hudOverlayPanel?.RequestEntryLayout(panel.PanelId);
        }
    }

    /// <summary>
    /// Derives a single preview from the first free panel whose drop is a merge with a host or a
    /// main-surface edge drop; the loop stops there, so at most one preview shows. A merge preview
    /// goes to a HUD host when it targets the HUD and to a shell host when it targets main, and
    /// every other host is cleared.
    /// </summary>
    private static void UpdateWindowingInsertPreviews()
    {
        DockHostPanel? mergeHost = null;
        var insertIndex = 0;
        var orientation = SplitOrientation.Horizontal;
        var edgePreviewShell = PlaceholderDock.None;
        var mainDrop = false;

        foreach (var panel in _windowingFreePanels.Values)
        {
            var drop = panel.PreviewDrop;
            if (drop.Kind == DockDropKind.Merge && drop.MergeHost is not null)
            {
                mergeHost = drop.MergeHost;
                insertIndex = drop.InsertIndex;
                orientation = drop.MergeOrientation;
                if (drop.Surface == DockDropSurface.Main)
                    mainDrop = true;
                break;
            }

            if (drop.Kind == DockDropKind.Edge && drop.Surface == DockDropSurface.Main)
            {
                edgePreviewShell = drop.Edge;
                break;
            }
        }

        foreach (var host in _windowingHosts.Values)
        {
            if (mergeHost is not null && !mainDrop && ReferenceEquals(host, mergeHost))
                host.SetInsertPreview(insertIndex, orientation);
            else
                host.ClearInsertPreview(true);
        }

        var shell = MainUI.WindowingShell;
        if (shell is not null)
        {
            // An edge preview is drawn only for a main edge that has no dock host yet; an occupied
            // edge is shown through the merge insert preview instead.
            if (edgePreviewShell != PlaceholderDock.None && shell.GetDockHost(edgePreviewShell) is null)
                shell.SetEdgePreview(true, edgePreviewShell);
            else
                shell.ClearEdgePreview();

            foreach (var mainHost in shell.EnumerateDockHosts())
            {
                if (mainDrop && mergeHost is not null && ReferenceEquals(mainHost, mergeHost))
                    mainHost.SetInsertPreview(insertIndex, orientation);
                else
                    mainHost.ClearInsertPreview(true);
            }

            // Layout is requested and the shell marked dirty so the changed previews are
            // repainted.
            shell.NeedsLayout?.Invoke();
            shell.MarkDirty();
        }
    }

    /// <summary>
    /// The hints are recomputed from whichever panel is move-dragging right now.
    /// </summary>
    private static void OnWindowingDragStateChanged(bool visible)
    {
        UpdateWindowingDropZoneHints();
    }

    /// <summary>
    /// Shows shell hints with the dragged panel's preview, repainting the main control only when it
    /// is loaded. HUD hints are cleared when nothing drags, and otherwise rebuilt, laid out and
    /// repainted.
    /// </summary>
    private static void UpdateWindowingDropZoneHints()
    {
        var dragging = TryGetMoveDraggingWindowingPanel(out var dragging_panel);
        // The null-forgiving operator holds because the lookup returns true only after assigning a
        // non-null panel.
        var preview = dragging ? dragging_panel!.PreviewDrop : DockDropTarget.None;
        var shell = MainUI.WindowingShell;
        if (shell is not null)
        {
            shell.SetDropZoneHintsVisible(dragging, preview);
            if (_mainSkiaControl is not null && _mainSkiaControl.IsLoaded)
                _mainSkiaControl.InvalidateVisual();
        }

        if (_hudOverlayPanel is null)
            return;

        if (!dragging)
        {
            _hudOverlayPanel.ClearWindowingDropZoneHints();
            return;
        }

        _hudOverlayPanel.SetWindowingDropZoneHints(BuildHudDropZoneHints(preview));
        _hudOverlayPanel.RequestOverlayLayout();
        _hudOverlay?.SkiaContent?.InvalidateVisual();
    }

    /// <summary>
    /// Returns the first move-dragging panel in enumeration order: free panels, then HUD host
    /// areas, then areas docked in the main shell.
    /// </summary>
    private static bool TryGetMoveDraggingWindowingPanel(out DockablePanel? panel)
    {
        foreach (var candidate in EnumerateAllWindowingPanels())
        {
            if (candidate.IsMoveDragging)
            {
                panel = candidate;
                return true;
            }
        }

        panel = null;
        return false;
    }

    /// <summary>
    /// This is a lazy iterator, so panels are read as the caller advances. A missing shell ends the
    /// sequence after the HUD panels.
    /// </summary>
    private static IEnumerable<DockablePanel> EnumerateAllWindowingPanels()
    {
        foreach (var free in _windowingFreePanels.Values)
            yield return free;
        foreach (var host in _windowingHosts.Values)
            foreach (var area in host.EnumerateAreas())
                yield return area;

        var shell = MainUI.WindowingShell;
        if (shell is null)
            yield break;

        foreach (var docked in shell.EnumerateDockedAreas())
            yield return docked;
    }

    /// <summary>
    /// Produces one hint per edge, in the order Left, Right, Top, Bottom. A viewport under 8 in
    /// either dimension yields an empty list. The content inset is computed from the bounds of
    /// occupied hosts, and a hint is active only when a non-None HUD-surface preview names that
    /// edge.
    /// </summary>
    private static IReadOnlyList<DockDropZoneHint> BuildHudDropZoneHints(DockDropTarget preview)
    {
        var viewport = GetHudViewportSize();
        if (viewport.Width < 8f || viewport.Height < 8f)
            return Array.Empty<DockDropZoneHint>();

        PlaceholderDock[] edges =
        [
            PlaceholderDock.Left,
            PlaceholderDock.Right,
            PlaceholderDock.Top,
            PlaceholderDock.Bottom,
        ];

        var hints = new List<DockDropZoneHint>(edges.Length);
        var r = new RectangleF(0, 0, viewport.Width, viewport.Height);
        var leftHost = FindWindowingHostOnEdge(PlaceholderDock.Left);
        var rightHost = FindWindowingHostOnEdge(PlaceholderDock.Right);
        var topHost = FindWindowingHostOnEdge(PlaceholderDock.Top);
        var bottomHost = FindWindowingHostOnEdge(PlaceholderDock.Bottom);
        var contentInset = DockDropZoneOverlay.InsetForOccupiedEdges(
            r,
            HostHintBounds(leftHost),
            HostHintBounds(rightHost),
            HostHintBounds(topHost),
            HostHintBounds(bottomHost));

        foreach (var edge in edges)
        {
            var edgeHost = edge switch
            {
                PlaceholderDock.Left => leftHost,
                PlaceholderDock.Right => rightHost,
                PlaceholderDock.Top => topHost,
                PlaceholderDock.Bottom => bottomHost,
                _ => null,
            };
            var edgeOccupied = edgeHost is not null && !edgeHost.Bounds.IsEmpty;
            var active = preview.Kind != DockDropKind.None &&
                         preview.Surface == DockDropSurface.Hud &&
                         preview.Edge == edge;
            hints.Add(DockDropZoneOverlay.CreateHint(contentInset, edge, edgeOccupied, active));
        }

        return hints;
    }

    /// <summary>
    /// Returns the first host whose Edge matches; if several hosts share an edge, dictionary
    /// enumeration order decides which one.
    /// </summary>
    private static DockHostPanel? FindWindowingHostOnEdge(PlaceholderDock edge)
    {
        foreach (var host in _windowingHosts.Values)
        {
            if (host.Edge == edge)
                return host;
        }

        return null;
    }

    /// <summary>
    /// Yields null for a missing host or one with empty bounds, so that edge is treated as
    /// unoccupied when the inset is computed.
    /// </summary>
    private static RectangleF? HostHintBounds(DockHostPanel? host)
    {
        return host is not null && !host.Bounds.IsEmpty ? host.Bounds : null;
    }

    /// <summary>
    /// Precedence: main shell first, even when the pointer is over the HUD. Outside the HUD
    /// viewport the result is None. Next come the nearest inward side-by-side band (stack), a host
    /// containing the pointer (merge), a host's bounds grown by 28 (merge), and finally an empty
    /// viewport edge. The viewport argument is used only when the HUD size is unknown.
    /// </summary>
    private static DockDropTarget ResolveWindowingDropTarget(
        DockablePanel panel,
        PointF hudPointer,
        PointF? screenPointer,
        SizeF viewport)
    {
        var hudViewport = GetHudViewportSize();
        if (hudViewport.Width < 1f)
            hudViewport = viewport;

        var surfaceDrop = TryResolveMainWindowingDrop(hudPointer, screenPointer);
        if (surfaceDrop.Kind != DockDropKind.None)
            return surfaceDrop;

        // The viewport test includes its edges, so a pointer exactly at the width or height is
        // still inside.
        if (hudPointer.X < 0f || hudPointer.Y < 0f ||
            hudPointer.X > hudViewport.Width || hudPointer.Y > hudViewport.Height)
            return DockDropTarget.None;

        // The stack band is checked before merging, so a pointer near a host's inner face docks
        // beside that host rather than into it.
        var inwardSideHost = FindInwardSideBySideHost(hudPointer);
        if (inwardSideHost is not null)
            return DockDropTarget.EdgeStack(inwardSideHost.Edge);

        foreach (var host in _windowingHosts.Values)
        {
            if (host.Bounds.IsEmpty || !host.Bounds.Contains(hudPointer.X, hudPointer.Y))
                continue;

            var merge = TryBuildMergeDrop(host, hudPointer);
            if (merge.Kind == DockDropKind.Merge)
                return merge;
        }

        foreach (var host in _windowingHosts.Values)
        {
            if (host.Bounds.IsEmpty)
                continue;

            var zone = host.Bounds;
            // Inflate grows each side by 28: a host at (0,0) of size 200×300 becomes (-28,-28) of
            // size 256×356. Pointers in that margin but inside the side-by-side band are skipped,
            // because the band check above already covered them.
            zone.Inflate(28f, 28f);
            if (!zone.Contains(hudPointer.X, hudPointer.Y) ||
                IsInSideBySideStackZone(host, hudPointer))
                continue;

            var merge = TryBuildMergeDrop(host, hudPointer);
            if (merge.Kind == DockDropKind.Merge)
                return merge;
        }

        return ResolveEmptyEdgeStack(hudPointer, hudViewport);
    }

    /// <summary>
    /// Returns None when there is no shell, when the shell stays under 8 wide even after a forced
    /// layout, when the pointer cannot be mapped, or when the mapped point falls outside the main
    /// client. A screen pointer is preferred; otherwise the HUD point is mapped through screen
    /// space.
    /// </summary>
    private static DockDropTarget TryResolveMainWindowingDrop(
        PointF hudPointer,
        PointF? screenPointer)
    {
        var shell = MainUI.WindowingShell;
        if (shell is null)
            return DockDropTarget.None;

        // A width under 8 means the shell has not been laid out, so one forced layout is tried and
        // the width checked again.
        if (shell.Bounds.Width < 8f)
        {
            EnsureMainShellLayout();
            if (shell.Bounds.Width < 8f)
                return DockDropTarget.None;
        }

        PointF shellPoint;
        if (screenPointer is { } screen)
        {
            if (!TryMapScreenPointToMain(screen, out shellPoint))
                return DockDropTarget.None;
        }
        else if (!TryMapHudPointToMain(hudPointer, out shellPoint))
            return DockDropTarget.None;

        if (!IsInsideMainSkiaClient(shellPoint))
            return DockDropTarget.None;

        return shell.ResolveDrop(shellPoint);
    }

    /// <summary>
    /// Forces layout at the control's actual size. It does nothing when the control is not loaded
    /// or either dimension is under 8.
    /// </summary>
    private static void EnsureMainShellLayout()
    {
        if (_mainSkiaControl is null || !_mainSkiaControl.IsLoaded)
            return;
        var w = (float)_mainSkiaControl.ActualWidth;
        var h = (float)_mainSkiaControl.ActualHeight;
        if (w < 8f || h < 8f)
            return;
        _mainSkiaControl.ForceLayout(new SizeF(w, h));
    }

    /// <summary>
    /// Any exception from the WPF conversion, such as a visual not attached to a presentation
    /// source, yields false with a default point.
    /// </summary>
    private static bool TryMapScreenPointToMain(PointF screen, out PointF mainLocal)
    {
        mainLocal = default;
        try
        {
            if (_mainSkiaControl is null || !_mainSkiaControl.IsLoaded)
                return false;

            var wpf = _mainSkiaControl.PointFromScreen(
                new System.Windows.Point(screen.X, screen.Y));
            mainLocal = new PointF((float)wpf.X, (float)wpf.Y);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The bounds test includes its edges. When the control reports a size under 8, the shell
    /// bounds stand in, and a shell under 8 wide yields false.
    /// </summary>
    private static bool IsInsideMainSkiaClient(PointF mainLocal)
    {
        if (_mainSkiaControl is null || !_mainSkiaControl.IsLoaded)
            return false;
        var w = (float)_mainSkiaControl.ActualWidth;
        var h = (float)_mainSkiaControl.ActualHeight;
        if (w < 8f || h < 8f)
        {
            var shell = MainUI.WindowingShell;
            if (shell is null || shell.Bounds.Width < 8f)
                return false;
            w = shell.Bounds.Width;
            h = shell.Bounds.Height;
        }
        return mainLocal.X >= 0f && mainLocal.Y >= 0f &&
            mainLocal.X <= w && mainLocal.Y <= h;
    }

    /// <summary>
    /// Converts HUD-local to main-local through screen coordinates, using the Skia content host
    /// when it is loaded and the overlay window itself otherwise. Any exception yields false.
    /// </summary>
    private static bool TryMapHudPointToMain(PointF hudPoint, out PointF mainLocal)
    {
        mainLocal = default;
        try
        {
            if (_hudOverlay is null || _hudOverlay.IsClosed ||
                _mainSkiaControl is null || !_mainSkiaControl.IsLoaded)
                return false;

            var hudHost = _hudOverlay.SkiaContent;
            var screen = hudHost is not null && hudHost.IsLoaded
                ? hudHost.PointToScreen(new System.Windows.Point(hudPoint.X, hudPoint.Y))
                : _hudOverlay.PointToScreen(new System.Windows.Point(hudPoint.X, hudPoint.Y));
            var main = _mainSkiaControl.PointFromScreen(screen);
            mainLocal = new PointF((float)main.X, (float)main.Y);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Maps both rectangle corners through screen space, choosing the HUD reference element the
    /// same way as the point mapping. A result under 1 in width or height is rejected.
    /// </summary>
    private static bool TryMapMainRectToHud(RectangleF mainRect, out RectangleF hudRect)
    {
        hudRect = default;
        try
        {
            if (_hudOverlay is null || _hudOverlay.IsClosed ||
                _mainSkiaControl is null || !_mainSkiaControl.IsLoaded)
                return false;

            var ul = _mainSkiaControl.PointToScreen(new System.Windows.Point(mainRect.Left, mainRect.Top));
            var lr = _mainSkiaControl.PointToScreen(new System.Windows.Point(mainRect.Right, mainRect.Bottom));
            var hudHost = _hudOverlay.SkiaContent;
            var tl = hudHost is not null && hudHost.IsLoaded
                ? hudHost.PointFromScreen(ul)
                : _hudOverlay.PointFromScreen(ul);
            var br = hudHost is not null && hudHost.IsLoaded
                ? hudHost.PointFromScreen(lr)
                : _hudOverlay.PointFromScreen(lr);
            var w = (float)(br.X - tl.X);
            var h = (float)(br.Y - tl.Y);
            if (w < 1f || h < 1f)
                return false;

            hudRect = new RectangleF((float)tl.X, (float)tl.Y, w, h);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Among hosts whose stack band contains the point, returns the one whose inward face is
    /// closest. The strict comparison keeps the first-found host on ties.
    /// </summary>
    private static DockHostPanel? FindInwardSideBySideHost(PointF center)
    {
        DockHostPanel? best = null;
        var bestDistance = float.MaxValue;
        foreach (var host in _windowingHosts.Values)
        {
            if (host.Bounds.IsEmpty || !IsInSideBySideStackZone(host, center))
                continue;
            var d = DistanceFromInwardFace(host, center);
            if (d < bestDistance)
            {
                bestDistance = d;
                best = host;
            }
        }
        return best;
    }

    /// <summary>
    /// The band straddles the host's inward face, extending host thickness times
    /// SideBySideStackFraction to each side, and spans only the host's length. For example, a Left
    /// host with Right = 200 and Width = 200 accepts X within 200 × fraction of 200.
    /// </summary>
    private static bool IsInSideBySideStackZone(DockHostPanel host, PointF center)
    {
        var b = host.Bounds;
        if (b.Width < 1f || b.Height < 1f)
            return false;

        switch (host.Edge)
        {
            case PlaceholderDock.Left:
            {
                var band = b.Width * SideBySideStackFraction;
                return center.Y >= b.Top && center.Y <= b.Bottom &&
                    center.X >= b.Right - band && center.X <= b.Right + band;
            }
            case PlaceholderDock.Right:
            {
                var band = b.Width * SideBySideStackFraction;
                return center.Y >= b.Top && center.Y <= b.Bottom &&
                    center.X >= b.Left - band && center.X <= b.Left + band;
            }
            case PlaceholderDock.Bottom:
            {
                var band = b.Height * SideBySideStackFraction;
                return center.X >= b.Left && center.X <= b.Right &&
                    center.Y >= b.Top - band && center.Y <= b.Top + band;
            }
            case PlaceholderDock.Top:
            {
                var band = b.Height * SideBySideStackFraction;
                return center.X >= b.Left && center.X <= b.Right &&
                    center.Y >= b.Bottom - band && center.Y <= b.Bottom + band;
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// Distance is measured along the edge axis to the face that points into the viewport. An
    /// unknown edge gives MaxValue, so that host is never chosen.
    /// </summary>
    private static float DistanceFromInwardFace(DockHostPanel host, PointF center)
    {
        var b = host.Bounds;
        return host.Edge switch
        {
            PlaceholderDock.Left => Math.Abs(center.X - b.Right),
            PlaceholderDock.Right => Math.Abs(center.X - b.Left),
            PlaceholderDock.Bottom => Math.Abs(center.Y - b.Top),
            PlaceholderDock.Top => Math.Abs(center.Y - b.Bottom),
            _ => float.MaxValue,
        };
    }

    /// <summary>
    /// Delegates to the viewport edge resolver with 100 as its parameter and a filter that allows
    /// only edges with no HUD host.
    /// </summary>
    private static DockDropTarget ResolveEmptyEdgeStack(PointF center, SizeF viewport)
    {
        return DockablePanel.ResolveViewportEdgeDrop(
            center,
            viewport,
            100f,
            edge => !HasWindowingHostOnEdge(edge));
    }

    private static bool HasWindowingHostOnEdge(PlaceholderDock edge)
        => FindWindowingHostOnEdge(edge) is not null;

    /// <summary>
    /// Hosts under 8 in either dimension cannot take a merge. A split host must already stack in
    /// the orientation used for its edge, Horizontal for Left or Right and Vertical for Top or
    /// Bottom; a null StackOrientation passes.
    /// </summary>
    private static DockDropTarget TryBuildMergeDrop(DockHostPanel host, PointF center)
    {
        var b = host.Bounds;
        if (b.Width < 8f || b.Height < 8f)
            return DockDropTarget.None;

        SplitOrientation? stackOrientation = host.HasSplit ? host.StackOrientation : null;
        var edge = host.Edge;

        if (host.HasSplit)
        {
            if (edge is PlaceholderDock.Left or PlaceholderDock.Right)
            {
                if (stackOrientation is not null && stackOrientation != SplitOrientation.Horizontal)
                    return DockDropTarget.None;
            }
            else if (edge is PlaceholderDock.Top or PlaceholderDock.Bottom)
            {
                if (stackOrientation is not null && stackOrientation != SplitOrientation.Vertical)
                    return DockDropTarget.None;
            }
            else
                return DockDropTarget.None;
        }

        if (edge is PlaceholderDock.Left or PlaceholderDock.Right)
        {
            var insert = host.ComputeInsertIndex(center);
            return DockDropTarget.Merge(host, SplitOrientation.Horizontal, insert);
        }

        if (edge is PlaceholderDock.Top or PlaceholderDock.Bottom)
        {
            var insert = host.ComputeInsertIndex(center);
            // For an unsplit Top or Bottom host, the index instead comes from the pointer's
            // horizontal position across AreaCount + 1 slots. With width 400 at X 0 and one area,
            // X 300 gives 0.75 × 2 = 1.5, so slot 1; X 100 gives slot 0. The 0.999 cap keeps the
            // right edge from reaching AreaCount + 1.
            if (!host.HasSplit)
            {
                var nx = Math.Clamp((center.X - b.X) / Math.Max(1f, b.Width), 0f, 0.999f);
                insert = (int)Math.Floor(nx * (host.AreaCount + 1));
                insert = Math.Clamp(insert, 0, host.AreaCount);
            }

            return DockDropTarget.Merge(host, SplitOrientation.Vertical, insert);
        }

        return DockDropTarget.None;
    }

    /// <summary>
    /// A main-surface drop is checked first whatever its kind, then a HUD merge, then an edge
    /// stack. Any other drop only refreshes placement.
    /// </summary>
    private static void CommitWindowingDrop(DockablePanel panel, DockDropTarget drop)
    {
        if (drop.Surface == DockDropSurface.Main)
        {
            CommitDropOntoMain(panel, drop);
            return;
        }

        if (drop.Kind == DockDropKind.Merge && drop.MergeHost is not null)
        {
            CommitMergeIntoHost(panel, drop);
            return;
        }

        if (drop.Kind == DockDropKind.Edge)
        {
            CommitEdgeStack(panel, drop.Edge);
            return;
        }

        OnWindowingPlacementChanged();
    }

    /// <summary>
    /// True only when the panel's live preview has the same kind and surface plus the same edge for
    /// Edge, or the same host instance, orientation and index for Merge. Any other kind returns
    /// false.
    /// </summary>
    private static bool MatchesLiveWindowingPreview(DockablePanel panel, DockDropTarget drop)
    {
        var live = panel.PreviewDrop;
        if (live.Kind != drop.Kind || live.Surface != drop.Surface)
            return false;
        if (drop.Kind == DockDropKind.Edge)
            return live.Edge == drop.Edge;
        return drop.Kind == DockDropKind.Merge &&
            ReferenceEquals(live.MergeHost, drop.MergeHost) &&
            live.MergeOrientation == drop.MergeOrientation &&
            live.InsertIndex == drop.InsertIndex;
    }

    /// <summary>
    /// Docks a panel into the main shell. The edge comes from the merge host, else from the drop,
    /// with None falling back to Bottom. When the drop matches the live preview, the transition is
    /// finished and a presentation handoff begins, and no source rectangle is captured unless an
    /// existing dock is reused.
    /// </summary>
    private static void CommitDropOntoMain(
        DockablePanel panel,
        DockDropTarget drop,
        bool animateSettle = true)
    {
        var shell = MainUI.WindowingShell;
        if (shell is null)
            return;

        RectangleF? mainSource = null;
        var edge = drop.MergeHost?.Edge ?? drop.Edge;
        if (edge == PlaceholderDock.None)
            edge = PlaceholderDock.Bottom;

        var existingHost = shell.GetDockHost(edge);
        var reuseExistingDock = drop.Kind == DockDropKind.Merge &&
            existingHost is not null &&
            ReferenceEquals(existingHost, drop.MergeHost);
        var matchedLivePreview = MatchesLiveWindowingPreview(panel, drop);
        var captureOverlaySource = matchedLivePreview && !reuseExistingDock;
        if (matchedLivePreview)
        {
            panel.CompleteLayoutTransition();
            BeginWindowingPresentationHandoff(panel);
        }

        // The settle animation starts from the free-host bounds mapped to main. Failing that, it
        // starts from the HUD rectangle's corners mapped to main, with each size at least 1.
        if (animateSettle && !captureOverlaySource && panel.Bounds.Width > 1f &&
            IsFreePanelOnFreeHost(panel) &&
            TryMapFreeHostRectToMain(panel.Bounds, out var freeHostMain))
        {
            mainSource = freeHostMain;
        }
        else if (animateSettle && !captureOverlaySource)
        {
            var hudRect = CaptureFreePanelHudRect(panel);
            if (TryMapHudPointToMain(new PointF(hudRect.X, hudRect.Y), out var tl) &&
                TryMapHudPointToMain(new PointF(hudRect.Right, hudRect.Bottom), out var br))
            {
                mainSource = new RectangleF(
                    tl.X,
                    tl.Y,
                    Math.Max(1f, br.X - tl.X),
                    Math.Max(1f, br.Y - tl.Y));
            }
        }

        // The panel leaves the free registry and its overlay entry, keeping the control, before it
        // is marked nested and docked.
        _windowingFreePanels.Remove(panel.PanelId);
        DetachOverlayEntryKeepControl(panel.PanelId, panel);
        panel.IsNestedArea = true;
        panel.ClearPreviewDrop();
        panel.SeedDockThicknessForEdge(edge);
        // A new dock gets 32% of the shell height, at least 120. A height of 500 gives 160, while
        // 300 gives 96, raised to 120. A shell height of 1 or less falls back to the control
        // height or 600.
        if (!reuseExistingDock)
        {
            var viewportHeight = shell.Bounds.Height > 1f ? shell.Bounds.Height : (float)(_mainSkiaControl?.ActualHeight ?? 600);
            panel.DockThickness = Math.Max(120f, viewportHeight * 0.32f);
        }
        panel.Dock = edge;
        shell.CommitDock(panel, edge, drop.InsertIndex, mainSource);

        // The main panel's layout, redraw, animation and dirty-region callbacks are pushed down so
        // the newly docked subtree reports to the main control.
        _mainSkiaControl?.Panel?.PropagateNeedsLayout(_mainSkiaControl.Panel.NeedsLayout);
        _mainSkiaControl?.Panel?.PropagateAnimationHandlers(
            _mainSkiaControl.Panel.NeedsRedraw,
            _mainSkiaControl.Panel.NeedsAnimation);
        _mainSkiaControl?.Panel?.PropagateDirtyRegionHandler(_mainSkiaControl.Panel.NeedsRedrawRect);

        // Unsubscribing first keeps exactly one handler attached no matter how many drops commit
        // onto main.
        shell.Changed -= OnMainWindowingShellChanged;
        shell.Changed += OnMainWindowingShellChanged;

        shell.ClearEdgePreview();
        OnWindowingPlacementChanged();
        HideWindowingFreeOverlayIfEmpty();
        shell.NeedsLayout?.Invoke();
        shell.MarkDirty();
        // The main layout is forced only after the handoff is awaited, following the placement
        // refresh and the hiding of an empty free overlay.
        AwaitWindowingPresentationHandoff(_mainSkiaControl, ForceMainWindowingLayout);
    }

    /// <summary>
    /// Any shell change reruns the placement refresh, then re-lays out the shell and repaints the
    /// main control.
    /// </summary>
    private static void OnMainWindowingShellChanged()
    {
        OnWindowingPlacementChanged();
        MainUI.WindowingShell?.NeedsLayout?.Invoke();
        _mainSkiaControl?.InvalidateVisual();
    }
}
