/*
 * Recovers the panel's overlay and GPU surfaces after presentation failures, and exposes static
 * hooks that let tests drive and inspect docking. A DWM composition change is debounced and then
 * rebuilds the overlays: the HUD is torn down and shown again on a later dispatcher pass, and the
 * edit, insights and assets windows that were open are reopened. A GPU device loss queues one
 * background restore. Commit paths move a free-floating panel into a new edge-stack host or into
 * an existing host, sharing the `_windowingFreePanels` and `_windowingHosts` dictionaries with the
 * overlay. The rest are test hooks that reset state, force layout, pump animations and set
 * simulated GPU faults.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using syrarix.Data;
using syrarix.UI.Core;
using Microsoft.Win32;
using Rhino;
using Rhino.UI;

namespace syrarix.UI
{
	public partial class SyrarixPanel
	{
		internal static void RebuildOverlaySurfacesAfterPresentationFailure() {

			// Everything works on the static active panel, so nothing is rebuilt when no panel is
			// registered or it has not loaded.
			var panel = _activePanelInstance;
			if (panel == null || !panel.IsLoaded) {

				return;
			}

			// The toggle states are read before teardown, and the deferred callback reopens
			// windows from this snapshot rather than reading the toggles again later.
			bool editOpen = _editWindowToggle.Active;
			bool insightsOpen = _insightsSlideoutToggle.Active;
			bool assetsOpen = _assetsWindowToggle.Active;

			if (StutterTrace.Enabled) {
				StutterTrace.Emit("panel.overlayRebuild");
			}
			KillHUD();
			// ContextIdle runs after pending layout and render work, so the HUD is shown again
			// only after the teardown has been processed. The callback gives up if the panel
			// unloaded or another panel became active in the meantime.
			panel.Dispatcher.BeginInvoke(new Action(() => {

				if (!panel.IsLoaded || !ReferenceEquals(_activePanelInstance, panel)) {

					return;
				}

				// The HUD is restored before the windows that dock onto it are rebound.
				ShowHUD();
				if (editOpen) {

					SetEditWindowBinding(true);
				}

				if (insightsOpen) {

					SetInsightsWindowBinding(true);
				}

				if (assetsOpen) {

					SetAssetsWindowBinding(true);
				}

			}), System.Windows.Threading.DispatcherPriority.ContextIdle);
		}

		internal static void RebuildOverlaySurfacesForTests() {
			RebuildOverlaySurfacesAfterPresentationFailure();
		}

		internal static void RebuildGpuStackAfterDeviceLoss() {
			var panel = _activePanelInstance;
			// `_gpuStackRebuildQueued` drops repeated device-loss calls while a restore is
			// pending. It is set here and is not cleared in this method.
			if (panel == null || _gpuStackRebuildQueued) {
				return;
			}
			_gpuStackRebuildQueued = true;
			if (StutterTrace.Enabled) {
				StutterTrace.Emit("panel.gpuStackRebuild");
			}
			// Background priority places the restore behind input and render work.
			panel.Dispatcher.BeginInvoke(
				new Action(panel.RestoreAfterSessionUnlock),
				System.Windows.Threading.DispatcherPriority.Background);
		}

		internal static void OnDwmCompositionChanged() {
			// Debounce: the first call (stored ticks 0) counts as infinitely late and passes. For
			// example, with a frequency of 10,000,000 a tick gap of 2,000,000 gives 200 ms. The
			// timestamp is updated even for suppressed calls, so a steady burst stays suppressed
			// until a quiet gap reaches `DwmCompositionChangeDebounceMs`.
			var now = Stopwatch.GetTimestamp();
			var elapsedMs = _lastDwmCompositionChangeTicks == 0
				? double.PositiveInfinity
				: (now - _lastDwmCompositionChangeTicks) * 1000.0 / Stopwatch.Frequency;
			_lastDwmCompositionChangeTicks = now;
			if (elapsedMs < DwmCompositionChangeDebounceMs) {
				return;
			}

			var panel = _activePanelInstance;
			// No rebuild while the session is locked.
			if (panel == null || !panel.IsLoaded || panel._sessionLocked) {
				return;
			}

			if (StutterTrace.Enabled) {
				StutterTrace.Emit("panel.dwmCompositionChanged");
			}
			// Popup composition hosting is re-armed before the overlays are rebuilt on top of it.
			SyrarixPopup.ReArmCompositionHosting();
			RebuildOverlaySurfacesAfterPresentationFailure();
		}

		internal static void SimulateSessionUnlockRebuildForTests() {
			_activePanelInstance?.RestoreAfterSessionUnlock();
		}

		/// <summary>
		/// Returns all windowing statics to their defaults. It retires any handoff, detaches the
		/// fold-hide handler, hides and unbinds the three windows, and restores remembered
		/// geometry. It then closes free panels, disposes HUD hosts and main-shell areas, and
		/// finishes with a forced layout.
		/// </summary>
		internal static void ResetWindowingStateForTests() {
			RetireWindowingPresentationHandoff();
			if (_foldingHidePanel != null) {
				_foldingHidePanel.LayoutTransitionCompleted -= OnFoldHideCompleted;
				_foldingHidePanel = null;
			}
			HideProductionWindowImmediate(_editWindow);
			HideProductionWindowImmediate(_insightsWindow);
			HideProductionWindowImmediate(_assetsWindow);
			SetEditWindowBinding(false);
			SetInsightsWindowBinding(false);
			SetAssetsWindowBinding(false);
			_editHasRememberedWidth = false;
			_editLastWidth = EditWindowDefaultWidth;
			_editHasRememberedDock = false;
			_editLastDock = PlaceholderDock.Right;
			_editLastSurface = DockDropSurface.Edge;
			_editLastThickness = EditWindowDefaultWidth;
			_insightsHasRememberedWidth = false;
			_insightsLastWidth = InsightsWindowDefaultWidth;
			_insightsHasRememberedDock = false;
			_insightsLastDock = PlaceholderDock.Right;
			_insightsLastSurface = DockDropSurface.Edge;
			_insightsLastThickness = InsightsWindowDefaultWidth;
			_assetsHasRememberedPlacement = false;
			_assetsLastDock = PlaceholderDock.Top;
			_assetsLastSurface = DockDropSurface.Edge;
			_assetsLastThickness = AssetsDefaultDockHeight;
			_editLastFreeWidth = 0f;
			_editLastFreeHeight = 0f;
			_editLastFreeOrigin = PointF.Empty;
			_insightsLastFreeWidth = 0f;
			_insightsLastFreeHeight = 0f;
			_insightsLastFreeOrigin = PointF.Empty;
			// The keys are copied first so that entries can be removed while looping without
			// breaking the dictionary enumerator.
			foreach (var id in _windowingFreePanels.Keys.ToList()) {
				CloseWindowingFreePanel(id);
			}
			foreach (var id in _windowingHosts.Keys.ToList()) {
				if (_windowingHosts.TryGetValue(id, out var host)) {
					_windowingHosts.Remove(id);
					// The overlay entry is removed without disposing it, and the host is disposed
					// here unless it already is.
					_hudOverlayPanel?.RemoveEntryWithoutDispose(id);
					if (!host.IsDisposed) {
						host.Dispose();
					}
				}
			}
			var shell = MainUI.WindowingShell;
			if (shell != null) {
				// The docked areas are snapshotted because extracting each area changes what the
				// shell enumerates.
				foreach (var area in shell.EnumerateDockedAreas().ToList()) {
					shell.ExtractArea(area, false);
					if (!area.IsDisposed) {
						area.Dispose();
					}
				}
				shell.ClearEdgePreview();
				shell.SetDropZoneHintsVisible(false);
				shell.NeedsLayout?.Invoke();
				shell.MarkDirty();
			}
			_hudOverlayPanel?.ClearWindowingDropZoneHints();
			HideWindowingFreeOverlayIfEmpty();
			RequestWindowingLayoutForTests();
		}

		/// <summary>
		/// Moves a free panel into a new HUD edge-stack host. The float rect is captured first. If
		/// the live preview already shows this edge, the transition is finished and a presentation
		/// handoff starts. The panel is then detached from the free set, docked to the edge and
		/// wrapped in a host under a fresh serial key. That host is registered with measure and
		/// arrange callbacks, and the method waits for the handoff before forcing HUD layout.
		/// </summary>
		static void CommitEdgeStack(DockablePanel panel, PlaceholderDock edge) {
			if (_hudOverlayPanel == null || edge == PlaceholderDock.None) {
				return;
			}

			// Captured before `Dock`, `PreviewDrop` and the overlay entry change, because the
			// capture reads all of them.
			var hostRectBeforeCommit = CaptureFreePanelHudRect(panel);
			var handoff = MatchesLiveWindowingPreview(panel, DockDropTarget.EdgeStack(edge));
			if (handoff) {
				panel.CompleteLayoutTransition();
				BeginWindowingPresentationHandoff(panel);
			}

			_windowingFreePanels.Remove(panel.PanelId);
			DetachOverlayEntryKeepControl(panel.PanelId, panel);
			// Panels marked `KeepAlive` keep their existing thickness, and only the others are
			// seeded for the edge.
			if (!panel.KeepAlive) {
				panel.SeedDockThicknessForEdge(edge);
			}
			panel.Dock = edge;
			panel.IsNestedArea = true;
			AssignHostStackOrder(panel, edge);

			// The serial is post-incremented, so a serial of 3 yields the prefix plus "3" and
			// leaves 4 for the next host.
			var key = HudWindowingHostKeyPrefix + (_windowingHostSerial++);
			var host = new DockHostPanel(key) {
				Edge = edge,
				StackOrder = panel.DockStackOrder,
				Thickness = panel.GetLayoutThickness()
			};
			// With a handoff the host gets no start rect, and otherwise it gets the float rect
			// captured before the commit.
			host.SetSingle(panel, handoff ? (RectangleF?)null : hostRectBeforeCommit);
			host.Changed += OnWindowingPlacementChanged;
			_windowingHosts[key] = host;
			_hudOverlayPanel?.SetEntry(
				key,
				host,
				measureAvailable: viewport => MeasureWindowingHost(host, viewport),
				arrange: (viewport, size) => ArrangeWindowingHost(host, viewport, size));
			panel.ClearPreviewDrop();
			OnWindowingPlacementChanged();
			AwaitWindowingPresentationHandoff(_hudOverlay?.SkiaContent, ForceHudWindowingLayout);
		}

		/// <summary>
		/// Merges a free panel into an existing host at the drop's index and orientation. `Dock`
		/// becomes None because the host now places it. Unlike the edge commit, the captured float
		/// rect is always passed along, handoff or not.
		/// </summary>
		static void CommitMergeIntoHost(DockablePanel panel, DockDropTarget drop) {
			var host = drop.MergeHost;
			if (host == null || _hudOverlayPanel == null) {
				return;
			}

			var floatingRect = CaptureFreePanelHudRect(panel);
			if (MatchesLiveWindowingPreview(panel, drop)) {
				panel.CompleteLayoutTransition();
				BeginWindowingPresentationHandoff(panel);
			}
			_windowingFreePanels.Remove(panel.PanelId);
			DetachOverlayEntryKeepControl(panel.PanelId, panel);
			panel.IsNestedArea = true;
			panel.Dock = PlaceholderDock.None;
			host.MergeAreaAt(panel, drop.InsertIndex, drop.MergeOrientation, floatingRect);
			panel.ClearPreviewDrop();
			OnWindowingPlacementChanged();
			AwaitWindowingPresentationHandoff(_hudOverlay?.SkiaContent, ForceHudWindowingLayout);
		}

		/// <summary>
		/// Current free-floating HUD position and size for <paramref name="panel"/>, mapped from its live
		/// WPF geometry onto the overlay. A panel docked on the main viewport chrome carries stale
		/// <see cref="DockablePanel.FreeOrigin"/>; map when the host is the free-floating viewport so merge/edge
		/// commits use the float rect, not the last chrome placement.
		/// </summary>
		static RectangleF CaptureFreePanelHudRect(DockablePanel panel) {
			// For an edge-surface edge-stack preview, the result is the strip the panel would take
			// at the next stack order on that edge. It is used only if both sides exceed 1 px.
			if (panel.PreviewDrop.Kind == DockDropKind.EdgeStack
				&& panel.PreviewDrop.Surface == DockDropSurface.Edge) {
				var edge = panel.PreviewDrop.Edge;
				var previewSize = MeasureWindowingFreePanel(panel, GetHudViewportSize());
				var edgeStats = ComputeEdgeStripRect(edge, GetNextHostStackOrder(edge), previewSize, GetHudViewportSize(), null);
				if (edgeStats.Width > 1f && edgeStats.Height > 1f) {
					return edgeStats;
				}
			}

			// Live bounds over 1 px are used directly for panels off the free host. Panels on the
			// free host are mapped to HUD space, and if that mapping fails they fall through to
			// the stored free origin.
			if (panel.Bounds.Width > 1f && panel.Bounds.Height > 1f) {
				if (IsFreePanelOnFreeHost(panel)
					&& TryMapFreeHostRectToHud(panel.Bounds, out var floatLive)) {
					return floatLive;
				}
				if (!IsFreePanelOnFreeHost(panel)) {
					return panel.Bounds;
				}
			}
			// Last resort is the stored free geometry, with each size clamped to at least 1, so a
			// `FreeWidth` of 0 yields width 1.
			return new RectangleF(
				panel.FreeOrigin.X,
				panel.FreeOrigin.Y,
				Math.Max(1f, panel.FreeWidth),
				Math.Max(1f, panel.FreeHeight));
		}

		/// <summary>
		/// Map a rect from the free-floating host popup (screen space) into HUD overlay coordinates.
		/// </summary>
		static bool TryMapFreeHostRectToHud(RectangleF freeHostRect, out RectangleF hudRect) {
			// Both corners go through screen space and back, so differing DPI or window offsets
			// are absorbed. For example, (10,20) and (110,70) mapping to (5,5) and (105,55) gives
			// a 100×50 rect. The HUD window itself is used when its Skia content is not loaded.
			// Rects under 1 px, and any exception such as a visual without a presentation source,
			// return false.
			hudRect = default;
			try {
				if (_windowingFreePopup == null || _windowingFreePopup.IsClosed
					|| _hudOverlay == null || _hudOverlay.IsClosed) {
					return false;
				}
				var freeSkia = _windowingFreePopup.SkiaContent;
				var hudSkia = _hudOverlay.SkiaContent;
				if (freeSkia == null || !freeSkia.IsLoaded) {
					return false;
				}
				var pts = freeSkia.PointToScreen(new System.Windows.Point(freeHostRect.Left, freeHostRect.Top));
				var ptb = freeSkia.PointToScreen(new System.Windows.Point(freeHostRect.Right, freeHostRect.Bottom));
				System.Windows.Point tl, br;
				if (hudSkia != null && hudSkia.IsLoaded) {
					tl = hudSkia.PointFromScreen(pts);
					br = hudSkia.PointFromScreen(ptb);
				} else {
					tl = _hudOverlay.PointFromScreen(pts);
					br = _hudOverlay.PointFromScreen(ptb);
				}
				var hx = (float)(br.X - tl.X);
				var hy = (float)(br.Y - tl.Y);
				if (hx < 1f || hy < 1f) {
					return false;
				}
				hudRect = new RectangleF((float)tl.X, (float)tl.Y, hx, hy);
				return true;
			} catch {
				return false;
			}
		}

		/// <summary>Map free-panel host screen rect to main skiaControl coordinates.</summary>
		static bool TryMapFreeHostRectToMain(RectangleF freeHostRect, out RectangleF mainRect) {
			// Same screen-space round trip as the HUD mapping, but the target is the main Skia
			// control with no fallback surface.
			mainRect = default;
			try {
				if (_windowingFreePopup == null || _windowingFreePopup.IsClosed
					|| _mainSkiaControl == null || !_mainSkiaControl.IsLoaded) {
					return false;
				}
				var freeSkia = _windowingFreePopup.SkiaContent;
				if (freeSkia == null) {
					return false;
				}
				var pts = freeSkia.PointToScreen(new System.Windows.Point(freeHostRect.Left, freeHostRect.Top));
				var ptb = freeSkia.PointToScreen(new System.Windows.Point(freeHostRect.Right, freeHostRect.Bottom));
				var tl = _mainSkiaControl.PointFromScreen(pts);
				var br = _mainSkiaControl.PointFromScreen(ptb);
				var mx = (float)(br.X - tl.X);
				var my = (float)(br.Y - tl.Y);
				if (mx < 1f || my < 1f) {
					return false;
				}
				mainRect = new RectangleF((float)tl.X, (float)tl.Y, mx, my);
				return true;
			} catch {
				return false;
			}
		}

		/// <summary>
		/// Each test getter returns a new list, so callers can hold it while the dictionaries
		/// change.
		/// </summary>
		internal static IReadOnlyList<DockablePanel> GetWindowingFreePanelsForTests() =>
			_windowingFreePanels.Values.ToList();

		internal static IReadOnlyList<DockHostPanel> GetWindowingHudHostsForTests() =>
			_windowingHosts.Values.ToList();

		internal static SyrarixPopup GetHudOverlayPopupForTests() =>
			_hudOverlay == null || _hudOverlay.IsClosed ? null : _hudOverlay;

		internal static SyrarixPopup GetDesktopOverlayPopupForTests() =>
			_desktopOverlayPopup == null || _desktopOverlayPopup.IsClosed ? null : _desktopOverlayPopup;

		internal static void EnsureDesktopOverlayHostForTests() {
			EnsureDesktopOverlayHost(false, true);
		}

		internal static SyrarixPopup GetWindowingFreePopupForTests() {
			// There is no free card until a port is torn out.
			if (!HasWindowingFreeHostPanels() && !_windowingPresentationHandoffActive) {
				return null;
			}

			// Reached only while free panels or a handoff exist, so the popup is created only when
			// something needs it.
			EnsureWindowingFreeOverlay();
			return _windowingFreePopup == null || _windowingFreePopup.IsClosed ? null : _windowingFreePopup;
		}

		internal static System.Drawing.SizeF GetHudViewportSizeForTests() => GetHudViewportSize();
		internal static bool AreWindowingDropZoneHintsVisibleForTests() =>
			MainUI.WindowingShell?.DropZoneHintsVisible == true
			|| _hudOverlayPanel?.WindowingDropZoneHintsVisible == true;

		internal static IReadOnlyList<DockDropZoneHint> GetMainDropZoneHintsForTests() =>
			MainUI.WindowingShell?.GetDropZoneHints() ?? Array.Empty<DockDropZoneHint>();

		internal static IReadOnlyList<DockDropZoneHint> GetHudDropZoneHintsForTests() =>
			_hudOverlayPanel?.WindowingDropZoneHints ?? Array.Empty<DockDropZoneHint>();

		internal static DockablePanel SpawnWindowingPlaceholderForTests() {
			EnsureHudOverlay();
			// The key is built from the serial before spawning, and the lookup throws if the
			// placeholder is not stored under that key.
			var key = HudWindowingPlaceholderKeyPrefix + _windowingPlaceholderSerial;
			SpawnWindowingPlaceholderOnHud();
			RefreshWindowingFreeOverlayLayout();
			return _windowingFreePanels[key];
		}

		internal static bool HasWindowingPresentationHandoffForTests() =>
			_windowingPresentationHandoffActive;

		internal static void CommitWindowingHudEdgeForTests(DockablePanel panel, PlaceholderDock edge) {
			// The preview is set first so that the commit's live-preview match can take the
			// handoff path, with layout forced before and after.
			panel.SetPreviewDropForTests(DockDropTarget.EdgeStack(edge));
			RequestWindowingLayoutForTests();
			CommitEdgeStack(panel, edge);
			RequestWindowingLayoutForTests();
		}

		internal static void CommitWindowingHudMergeForTests(
			DockablePanel panel,
			DockHostPanel host,
			int insertIndex,
			SplitOrientation orientation) {
			var drop = DockDropTarget.Merge(host, orientation, insertIndex);
			panel.SetPreviewDropForTests(drop);
			RequestWindowingLayoutForTests();
			CommitMergeIntoHost(panel, drop);
			RequestWindowingLayoutForTests();
		}

		internal static void CommitWindowingMainEdgeForTests(
			DockablePanel panel,
			PlaceholderDock edge) {
			// Main-shell side edges collapse to Right, so Left becomes Right, while Top and Bottom
			// pass through.
			if (edge == PlaceholderDock.Left || edge == PlaceholderDock.Right) {
				edge = PlaceholderDock.Right;
			}

			var drop = DockDropTarget.MainEdgeStack(edge);
			panel.SetPreviewDropForTests(drop);
			var shell = MainUI.WindowingShell;
			shell?.SetEdgePreview(true, edge);
			EnsureMainShellLayout();
			RequestWindowingLayoutForTests();
			CommitDropOntoMain(panel, drop, true);
			shell?.ClearEdgePreview();
			RequestWindowingLayoutForTests();
		}

		internal static void ExtractWindowingAreaForTests(DockablePanel panel) {
			// Only panels already nested in a host can be extracted, and others are ignored.
			if (!panel.IsNestedArea) {
				return;
			}

			ExtractWindowingAreaFromHost(panel);
			RequestWindowingLayoutForTests();
		}

		/// <summary>Force every chrome surface to sync after a test-driven layout change.</summary>
		internal static void RequestWindowingLayoutForTests() {
			OnWindowingPlacementChanged();
			_hudOverlayPanel?.RequestOverlayLayout();
			RefreshWindowingFreeOverlayLayout();
			if (_hudOverlay?.SkiaContent != null && _hudOverlay.SkiaContent.IsLoaded) {
				// An overlay whose size is still 1 px or less is laid out at 800×600 instead.
				var w = (float)(_hudOverlay.ActualWidth > 1 ? _hudOverlay.ActualWidth : 800);
				var h = (float)(_hudOverlay.ActualHeight > 1 ? _hudOverlay.ActualHeight : 600);
				_hudOverlay.SkiaContent.ForceLayout(new System.Drawing.SizeF(w, h));
				_hudOverlay.SkiaContent.InvalidateVisual();
			}
			var shell = MainUI.WindowingShell;
			shell?.NeedsLayout?.Invoke();
			shell?.MarkDirty();
			if (_mainSkiaControl != null && _mainSkiaControl.IsLoaded) {
				_mainSkiaControl.ForceLayout(new System.Drawing.SizeF(
					(float)_mainSkiaControl.ActualWidth,
					(float)_mainSkiaControl.ActualHeight));
				_mainSkiaControl.InvalidateVisual();
			}
		}

		/// <summary>Advance active dock/inset animations for harness time budgets.</summary>
		internal static void PumpWindowingAnimationsForTests(TimeSpan duration, float stepSeconds) {
			// The step is clamped to 1/120–0.1 s and the total to at least 0.01 s, and each tick
			// is followed by a full layout. The last step may overshoot: 0.5 s at 0.05 s runs
			// about 10 ticks, and a 0.001 s step is raised to 1/120, giving about 60 ticks.
			var elapsed = 0f;
			var totalSeconds = (float)Math.Max(0.01, duration.TotalSeconds);
			stepSeconds = Math.Clamp(stepSeconds, 1f / 120f, 0.1f);
			while (elapsed < totalSeconds) {
				AnimationManager.Instance.Tick(stepSeconds);
				RequestWindowingLayoutForTests();
				elapsed += stepSeconds;
			}
		}

		internal static RectangleF GetHudSidebarBoundsForTests() {
			if (_hudOverlayPanel != null
				&& _hudOverlayPanel.TryGetEntryBounds(HudSidebarKey, out var b)) {
				return b;
			}

			return RectangleF.Empty;
		}

		internal static (float Left, float Top, float Right, float Bottom) GetDisplayedWindowingDockInsetsForTests() =>
			GetDisplayedWindowingDockInsets();

		internal static (float Left, float Top, float Right, float Bottom) GetCommittedWindowingDockInsetsForTests() =>
			GetCommittedWindowingDockInsets();

		internal static bool IsWindowingInsetAnimatingForTests() => _windowingInsetAnimating;

		internal static bool IsFoldHideActiveForTests() => _foldingHidePanel != null;

		internal static DockablePanel GetInsightsWindowForTests() => _insightsWindow;

		internal static bool HudContainsInteractivePointForTests(System.Drawing.PointF point) =>
			_hudOverlayPanel?.ContainsInteractiveSurface(point) == true;

		/// <summary>
		/// X = max(0, viewport width − offset − sidebar width − right inset). The offset is 4 when
		/// a right inset exists, else `_panelGap`. For example, 1000 − 4 − 48 − 300 = 648. Without
		/// measured bounds the width falls back to the icon size plus twice the padding.
		/// </summary>
		internal static float GetHudSidebarCommittedXForTests() {
			var viewport = GetHudViewportSize();
			var sb = GetHudSidebarBoundsForTests();
			var w = sb.Width > 1f ? sb.Width : _iconSize + 2 * _panelPadding;
			var r = GetCommittedWindowingDockInsets().Right;
			var xOffset = r > 0 ? 4f : _panelGap;
			return Math.Max(0, viewport.Width - xOffset - w - r);
		}

		/// <summary>
		/// The top inset, when present, replaces the gap with a 4 px offset, so a top inset of 40
		/// gives 44.
		/// </summary>
		internal static float GetHudSidebarCommittedYForTests() {
			var t = GetCommittedWindowingDockInsets().Top;
			var yOffset = t > 0 ? 4f : _panelGap;
			return yOffset + t;
		}


        internal static void OpenInsightsForTests() {
            // The toggle binding is ensured before the window is bound, and the edit and assets
            // hooks follow the same order.
            EnsureInsightsSlideoutToggleBinding();
            SetInsightsWindowBinding(true);
        }

        internal static void CloseInsightsForTests() => SetInsightsWindowBinding(false);

        internal static void OpenEditForTests() {
            EnsureEditWindowToggleBinding();
            SetEditWindowBinding(true);
        }

        internal static void CloseEditForTests() => SetEditWindowBinding(false);

        internal static DockablePanel GetEditWindowForTests() => _editWindow;

        internal static DockDropSurface GetEditLastDockSurfaceForTests() => _editLastSurface;

        internal static DockDropSurface GetInsightsLastDockSurfaceForTests() => _insightsLastSurface;

        internal static void OpenAssetsForTests() {
            EnsureAssetsWindowToggleBinding();
            SetAssetsWindowBinding(true);
        }

        internal static void CloseAssetsForTests() => SetAssetsWindowBinding(false);

        internal static DockablePanel GetAssetsWindowForTests() => _assetsWindow;

        internal static DockDropSurface GetAssetsLastDockSurfaceForTests() => _assetsLastSurface;

		internal static bool HasDesktopOverlayPopupsForTests() =>
			_desktopOverlayPanel?.HasOverlayPopups == true;

		/// <summary>
		/// Shows a fixed 120×80 stack panel at (200,200) under a new id, and the out value is
		/// discarded.
		/// </summary>
		internal static bool ShowScreenPopupForTests() =>
			ShowScreenPopup(
				Guid.NewGuid(),
				new StackPanel { FixedWidth = 120f, FixedHeight = 80f },
				new System.Windows.Point(200, 200),
				new SizeF(120f, 80f),
				false,
				null,
				out _);

		internal static long GetHudRenderedFrameVersionForTests() =>
			_hudOverlay?.SkiaContent?.RenderedFrameVersion ?? 0L;

		internal static void SetHudGpuPresentSuppressedForTests(bool suppressed) {
			SyrarixSkiaControl.SuppressGpuPresentForTests = suppressed;
		}

		internal static void ClearHudTestFaultsForTests() {
			// Clears all three simulated GPU fault flags and unfreezes chrome insets.
			SyrarixSkiaControl.SuppressGpuPresentForTests = false;
			SyrarixSkiaControl.PretendPresentsSucceededForTests = false;
			SyrarixSkiaControl.SimulateBusyGpuZeroTimeoutForTests = false;
			_chromeInsetsFrozenForTests = false;
		}

		internal static void SetHudCompositorPublishDroppedForTests(bool dropped) {
			SyrarixSkiaControl.PretendPresentsSucceededForTests = dropped;
		}

		internal static void FinishInsightsFoldHideNowForTests() {
			var panel = _foldingHidePanel;
			if (panel == null) {
				return;
			}

			// The handler is removed before the transition is forced to finish, so this method
			// alone restores the size and hides the panel.
			panel.LayoutTransitionCompleted -= OnFoldHideCompleted;
			panel.CompleteLayoutTransition();
			_foldingHidePanel = null;
			RestoreFoldedPanelSize(panel);
			HideProductionWindowImmediate(panel);
		}

		internal static void FreezeDisplayedChromeInsetsForTests() {
			_chromeInsetsFrozenForTests = true;
		}

		internal static void UnfreezeDisplayedChromeInsetsForTests() {
			_chromeInsetsFrozenForTests = false;
			// If no inset animation is running, one starts at t = 0, from the displayed insets to
			// the committed ones, and is registered. A running animation is left alone.
			if (!_windowingInsetAnimating) {
				var (l, t, r, b) = GetCommittedWindowingDockInsets();
				_windowingInsetFromLeft = _windowingDispLeft;
				_windowingInsetFromTop = _windowingDispTop;
				_windowingInsetFromRight = _windowingDispRight;
				_windowingInsetFromBottom = _windowingDispBottom;
				_windowingInsetToLeft = l;
				_windowingInsetToTop = t;
				_windowingInsetToRight = r;
				_windowingInsetToBottom = b;
				_windowingInsetAnimT = 0f;
				_windowingInsetAnimating = true;
				AnimationManager.Instance.Register(_windowingInsetAnimatable);
			}

			// Asks the HUD panel for animation frames so the inset change is drawn.
			_hudOverlay?.SkiaContent?.Panel?.NeedsAnimation?.Invoke();
		}

		internal static void PulseRhinoMainWindowMoveSizeForTests() {
			// Nothing is posted when Rhino reports no main window handle.
			var main = Rhino.RhinoApp.MainWindowHandle();
			if (main == IntPtr.Zero) {
				return;
			}

			const uint WmMove = 0x0003;
			const uint WmSize = 0x0005;
			// `PostMessage` queues the messages without waiting, so their effects show only after
			// the message loop runs.
			syrarix.Utils.Win32Helpers.PostMessage(main, WmMove, IntPtr.Zero, IntPtr.Zero);
			syrarix.Utils.Win32Helpers.PostMessage(main, WmSize, IntPtr.Zero, IntPtr.Zero);
		}

		internal static void RecreateHudGpuPresentationForTests() {
			_hudOverlay?.SkiaContent?.RecreateGpuPresentation();
		}
	}

		
}
