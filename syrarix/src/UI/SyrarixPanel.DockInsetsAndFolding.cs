/*
 * Works out how much of each screen edge the docked windowing hosts and previewed free docks take
 * up, and animates the displayed insets toward those values. It also shows, hides and closes the
 * edit, insights and assets windows, including a fold that shrinks a window into its HUD toggle
 * button. Shared static state links the steps: the host and free-panel maps, the displayed, from
 * and to inset fields, the chrome morph panel, and the single folding panel with its saved sizes.
 * SyncWindowingInsetAnimation sets new targets and TickWindowingInsetAnimation advances them each
 * frame. BeginFoldHideToButton subscribes OnFoldHideCompleted, which finishes the hide and then
 * restores the saved sizes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using syrarix.UI.Core;
using syrarix.UI.Core.Common;
using Rhino.Display;
using SkiaSharp;

namespace syrarix.UI
{
    public partial class SyrarixPanel : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Fits every right-edge host into the sidebar budget and returns this host's share.
        /// Example: right hosts prefer 300, 250 and 200 (total 750). With 6 spacing each (18) and a
        /// max occupancy of 618, the budget is 600 and the deficit is 150. If the insights host is
        /// the 250 one, it alone drops to 100. A host that is not on the right edge gets its
        /// preferred thickness back.
        /// </summary>
        static float ResolveFittedRightHostThickness(DockHostPanel host, SizeF viewport)
        {
            var preferred = PreferredHostThickness(host);

            var rightHosts = new List<DockHostPanel>();
            foreach (var h in _windowingHosts.Values)
            {
                if (h.Edge == PlaceholderDock.Right)
                    rightHosts.Add(h);
            }

            // No right hosts at all means nothing competes for the budget.
            if (rightHosts.Count == 0)
                return preferred;

            // Sorting by stack order lets Shrink take space from the last-stacked host first.
            rightHosts.Sort((a, b) => a.StackOrder.CompareTo(b.StackOrder));
            var preferred2 = new float[rightHosts.Count];
            var total = 0f;
            for (var i = 0; i < rightHosts.Count; i++)
            {
                preferred2[i] = PreferredHostThickness(rightHosts[i]);
                total += preferred2[i];
            }

            // The 6 per host matches the per-host spacing that GetWindowingDockInsets adds. The
            // budget never falls below 100.
            var spacing = rightHosts.Count * 6f;
            var budget = Math.Max(100f, GetMaxRightDockOccupancyForSidebar(viewport) - spacing);
            // The half-pixel slack keeps rounding noise from setting off a shrink.
            if (total <= budget + 0.5f)
                return preferred;

            var fitted = (float[])preferred2.Clone();
            var deficit = total - budget;

            // Walks from the last-stacked host back to the first. Each host matching the pass is
            // cut by as much of the remaining deficit as it has above 100, and the walk stops once
            // the deficit is gone.
            void Shrink(bool insightsOnly)
            {
                for (var i = rightHosts.Count - 1; i >= 0 && deficit > 0.5f; i--)
                {
                    var isInsights = HostContainsPanel(rightHosts[i], _insightsWindow);
                    if (insightsOnly != isInsights)
                        continue;
                    var avail = fitted[i] - 100f;
                    if (avail <= 0f) continue;
                    var cut = Math.Min(avail, deficit);
                    fitted[i] -= cut;
                    deficit -= cut;
                }
            }

            // The insights host gives up space first. Other hosts shrink only for what is left. If
            // every host is already at 100, the leftover deficit stays and the total can still
            // exceed the budget.
            Shrink(insightsOnly: true);
            Shrink(insightsOnly: false);

            // Matches by reference, so only the very host object passed in picks up a fitted
            // value.
            for (var i = 0; i < rightHosts.Count; i++)
            {
                if (ReferenceEquals(rightHosts[i], host))
                    return Math.Max(100f, fitted[i]);
            }

            return preferred;
        }

        /// <summary>
        /// Offset from the edge for a host at stackOrder: a leading 6, plus thickness + 6 for each
        /// host on the same edge with a lower stack order. Example: hosts at orders 0 (200) and 1
        /// (150) give 6 + 206 + 156 = 368 for order 2. A null excludeHostId skips nothing.
        /// </summary>
        static float GetWindowingHostStackOffsetOutside(PlaceholderDock edge, int stackOrder, string excludeHostId)
        {
            const float margin = 6f;
            var offset = margin;
            foreach (var h in _windowingHosts.Values)
            {
                if (excludeHostId != null && h.HostId == excludeHostId)
                    continue;
                if (h.Edge != edge || h.StackOrder >= stackOrder)
                    continue;
                offset += h.Thickness + margin;
            }

            return offset;
        }

        /// <summary>Primary inset strips plus nested free-edge previews (tool cursor, HUD heights).</summary>
        static (float Left, float Top, float Right, float Bottom) GetWindowingDockInsets(bool includeFreeEdgePreviews = true)
        {
            var left = 0f;
            var top = 0f;
            var right = 0f;
            var bottom = 0f;
            var leftCount = 0;
            var topCount = 0;
            var rightCount = 0;
            var bottomCount = 0;

            // Each host's thickness is clamped to at least 100 and written back, so this getter
            // also changes the hosts.
            foreach (var host in _windowingHosts.Values)
            {
                var t = Math.Max(100f, host.Thickness);
                host.Thickness = t;
                switch (host.Edge)
                {
                    case PlaceholderDock.Left:
                        left += t;
                        leftCount++;
                        break;
                    case PlaceholderDock.Top:
                        top += t;
                        topCount++;
                        break;
                    case PlaceholderDock.Right:
                        right += t;
                        rightCount++;
                        break;
                    case PlaceholderDock.Bottom:
                        bottom += t;
                        bottomCount++;
                        break;
                }
            }

            // Free panels being dragged with a DockToEdge preview count as if they were already
            // docked, at their layout thickness.
            if (includeFreeEdgePreviews)
            {
                foreach (var panel in _windowingFreePanels.Values)
                {
                    if (panel.PreviewDrop.Kind != DockDropKind.DockToEdge)
                        continue;
                    var t = panel.GetLayoutThickness();
                    switch (panel.PreviewDrop.Edge)
                    {
                        case PlaceholderDock.Left:
                            left += t;
                            leftCount++;
                            break;
                        case PlaceholderDock.Top:
                            top += t;
                            topCount++;
                            break;
                        case PlaceholderDock.Right:
                            right += t;
                            rightCount++;
                            break;
                        case PlaceholderDock.Bottom:
                            bottom += t;
                            bottomCount++;
                            break;
                    }
                }
            }

            // Each edge that has something on it gets 6 per contributor on top of the thicknesses;
            // an empty edge is 0. Example: left hosts of 200 and 150 give 350 + 12 = 362.
            return (
                leftCount > 0 ? left + leftCount * 6f : 0f,
                topCount > 0 ? top + topCount * 6f : 0f,
                rightCount > 0 ? right + rightCount * 6f : 0f,
                bottomCount > 0 ? bottom + bottomCount * 6f : 0f);
        }

        /// <summary>Committed hosts + committed free docks only — no folding previews.</summary>
        static (float Left, float Top, float Right, float Bottom) GetCommittedWindowingDockInsets() =>
            GetWindowingDockInsets(includeFreeEdgePreviews: false);

        /// <summary>
        /// These are the values drawn this frame, which may be partway through an animation, unlike
        /// the committed ones.
        /// </summary>
        static (float Left, float Top, float Right, float Bottom) GetDisplayedWindowingDockInsets() =>
            (_windowingDispLeft, _windowingDispTop, _windowingDispRight, _windowingDispBottom);

        /// <summary>
        /// Saves the current displayed insets as the start of a morph tied to this panel's own
        /// layout animation. It stops the separate inset animation, so that
        /// SyncWindowingInsetAnimation follows the panel's eased progress instead.
        /// </summary>
        static void BeginChromeMorph(DockablePanel panel)
        {
            _chromeMorphPanel = panel;
            _chromeMorphFromLeft = _windowingDispLeft;
            _chromeMorphFromTop = _windowingDispTop;
            _chromeMorphFromRight = _windowingDispRight;
            _chromeMorphFromBottom = _windowingDispBottom;
            _windowingInsetAnimating = false;
        }

        static void SyncWindowingInsetAnimation()
        {
            // While frozen for tests, the displayed insets are left exactly as they are.
            if (_chromeInsetsFrozenForTests)
                return;

            var (left, top, right, bottom) = GetCommittedWindowingDockInsets();
            // While the morph panel is animating, the displayed insets follow its eased progress
            // from the snapshot. The to-fields are kept current as well, so that when the morph
            // ends no change is detected and no second animation starts.
            if (_chromeMorphPanel != null && !_chromeMorphPanel.IsDisposed)
            {
                if (_chromeMorphPanel.IsLayoutAnimating || _chromeMorphPanel.IsButtonMorphing)
                {
                    var t = _chromeMorphPanel.LayoutAnimEasedProgress;
                    _windowingInsetToLeft = left;
                    _windowingInsetToTop = top;
                    _windowingInsetToRight = right;
                    _windowingInsetToBottom = bottom;
                    _windowingDispLeft = Helpers.Lerp(_chromeMorphFromLeft, left, t);
                    _windowingDispTop = Helpers.Lerp(_chromeMorphFromTop, top, t);
                    _windowingDispRight = Helpers.Lerp(_chromeMorphFromRight, right, t);
                    _windowingDispBottom = Helpers.Lerp(_chromeMorphFromBottom, bottom, t);
                    return;
                }
            }

            // The morph is over, or its panel is disposed, so the insets fall back to their own
            // animation.
            _chromeMorphPanel = null;

            var insetsChanged = Math.Abs(left - _windowingInsetToLeft) > 0.5f ||
                                Math.Abs(top - _windowingInsetToTop) > 0.5f ||
                                Math.Abs(right - _windowingInsetToRight) > 0.5f ||
                                Math.Abs(bottom - _windowingInsetToBottom) > 0.5f;

            // Nothing changed and nothing is running, so the displayed insets snap to the
            // committed ones.
            if (!insetsChanged && !_windowingInsetAnimating)
            {
                _windowingDispLeft = left;
                _windowingDispTop = top;
                _windowingDispRight = right;
                _windowingDispBottom = bottom;
                return;
            }

            // A new target restarts from the current displayed position, so a change in the middle
            // of an animation carries on without a jump. If there is no change but an animation is
            // running, the tick carries it on.
            if (insetsChanged)
            {
                _windowingInsetFromLeft = _windowingDispLeft;
                _windowingInsetFromTop = _windowingDispTop;
                _windowingInsetFromRight = _windowingDispRight;
                _windowingInsetFromBottom = _windowingDispBottom;
                _windowingInsetToLeft = left;
                _windowingInsetToTop = top;
                _windowingInsetToRight = right;
                _windowingInsetToBottom = bottom;
                _windowingInsetAnimT = 0f;
                _windowingInsetAnimating = true;
                // Registering with the animation manager and asking the HUD panel for animation
                // makes sure ticks arrive to drive the new animation.
                AnimationManager.Instance.Register(_windowingInsetAnimatable);
                _hudOverlay?.SkiaContent?.Panel?.NeedsAnimation?.Invoke();
            }
        }

        /// <summary>
        /// Returns whether another frame is needed; when frozen for tests it always asks for more.
        /// </summary>
        static bool TickWindowingInsetAnimation(float deltaTime)
        {
            if (_chromeInsetsFrozenForTests)
                return true;
            if (!_windowingInsetAnimating)
                return false;

            // A degraded animation manager, or the test present flag, jumps straight to the end in
            // one tick.
            if (AnimationManager.Instance.IsDegraded || SyrarixSkiaControl.PretendPresentsSucceededForTests)
                _windowingInsetAnimT = 1f;
            else
                _windowingInsetAnimT += deltaTime / WindowingInsetAnimDuration;
            // Progress grows by deltaTime / WindowingInsetAnimDuration and is clamped to 0..1
            // before easing.
            var t = Helpers.ApplyEasing(Math.Clamp(_windowingInsetAnimT, 0f, 1f), EasingType.EaseOutBack);

            _windowingDispLeft = Helpers.Lerp(_windowingInsetFromLeft, _windowingInsetToLeft, t);
            _windowingDispTop = Helpers.Lerp(_windowingInsetFromTop, _windowingInsetToTop, t);
            _windowingDispRight = Helpers.Lerp(_windowingInsetFromRight, _windowingInsetToRight, t);
            _windowingDispBottom = Helpers.Lerp(_windowingInsetFromBottom, _windowingInsetToBottom, t);

            // At the end, the displayed insets are set exactly to the targets so no easing residue
            // remains, and the final state is committed for presentation.
            if (_windowingInsetAnimT >= 1f)
            {
                _windowingInsetAnimT = 1f;
                _windowingInsetAnimating = false;
                _windowingDispLeft = _windowingInsetToLeft;
                _windowingDispTop = _windowingInsetToTop;
                _windowingDispRight = _windowingInsetToRight;
                _windowingDispBottom = _windowingInsetToBottom;
                RequestHudPresentationCommit();
            }

            // Every tick, including the last one, relays out the HUD entries whose placement
            // depends on the insets: sidebar, legend, stats and each host.
            _hudOverlayPanel?.RequestOverlayLayout();
            _hudOverlayPanel?.RequestEntryLayout(HudSidebarKey);
            _hudOverlayPanel?.RequestEntryLayout(HudLegendKey);
            _hudOverlayPanel?.RequestEntryLayout(HudStatsKey);
            foreach (var hostId in _windowingHosts.Keys)
                _hudOverlayPanel?.RequestEntryLayout(hostId);

            return _windowingInsetAnimating;
        }

        static void RequestHudPresentationCommit()
        {
            _hudOverlay?.SkiaContent?.RequestPresentationCommit();
        }

        static void RequestButtonMorphSurfaceLayout()
        {
            // A panel being fold-hidden takes priority over the chrome morph panel. If it lives on
            // the free host, only its own entry there needs layout.
            var morphPanel = _foldingHidePanel ?? _chromeMorphPanel;
            if (morphPanel != null && IsFreePanelOnFreeHost(morphPanel))
            {
                _windowingFreePanel?.RequestEntryLayout(morphPanel.PanelId);
                return;
            }

            _hudOverlayPanel?.RequestOverlayLayout();
            _hudOverlayPanel?.RequestEntryLayout(HudSidebarKey);
            foreach (var hostId in _windowingHosts.Keys)
                _hudOverlayPanel?.RequestEntryLayout(hostId);
            foreach (var freePanel in _windowingFreePanels.Values)
                _hudOverlayPanel?.RequestEntryLayout(freePanel.PanelId);
            RequestHudPresentationCommit();
        }

        /// <summary>
        /// Null or disposed panels are ignored. KeepAlive panels are only unbound, not disposed.
        /// Nested areas are pulled out of the main shell or their host, and a host is removed and
        /// disposed when ExtractArea returns 0. Any other panel goes through the free-panel close.
        /// </summary>
        static void CloseWindowingPanel(DockablePanel panel)
        {
            if (panel == null || panel.IsDisposed)
                return;

            if (panel.KeepAlive)
            {
                HideProductionPanelBinding(panel);
                return;
            }

            if (panel.IsNestedArea)
            {
                if (IsPanelOnMainShell(panel))
                {
                    MainUI.WindowingShell?.ExtractArea(panel, false);
                }
                else
                {
                    var host = FindWindowingHostForArea(panel);
                    if (host != null && host.ExtractArea(panel) == 0)
                    {
                        _windowingHosts.Remove(host.HostId);
                        _hudOverlayPanel?.RemoveEntryWithoutDispose(host.HostId);
                        if (!host.IsDisposed)
                            host.Dispose();
                    }
                }

                if (!panel.IsDisposed)
                    panel.Dispose();
                OnWindowingPlacementChanged();
                MainUI.WindowingShell?.NeedsLayout?.Invoke();
                // Forcing a layout at the control's current size makes the removal show up right
                // away.
                _mainSkiaControl?.ForceLayout(new SizeF((float)_mainSkiaControl.ActualWidth, (float)_mainSkiaControl.ActualHeight));
                return;
            }

            CloseWindowingFreePanel(panel.PanelId);
        }

        static void CloseWindowingFreePanel(string key)
        {
            if (string.IsNullOrEmpty(key))
                return;

            // The key is removed even if it was never present, so a repeat close is harmless.
            _windowingFreePanels.TryGetValue(key, out var panel);
            _windowingFreePanels.Remove(key);

            // A KeepAlive panel is only detached from both surfaces and hidden. Any other panel
            // gets RemoveEntry on the free surface, not the WithoutDispose variant.
            if (panel != null && panel.KeepAlive)
            {
                _windowingFreePanel?.RemoveEntryWithoutDispose(key);
                _hudOverlayPanel?.RemoveEntryWithoutDispose(key);
                panel.Visible = false;
                HideProductionPanelBinding(panel);
            }
            else
            {
                _windowingFreePanel?.RemoveEntry(key);
                _hudOverlayPanel?.RemoveEntryWithoutDispose(key);
            }

            OnWindowingPlacementChanged();
            HideWindowingFreeOverlayIfEmpty();
        }

        static void HideProductionPanelBinding(DockablePanel panel)
        {
            // Matches by reference. A panel that is none of the three production windows is left
            // alone.
            if (ReferenceEquals(panel, _editWindow))
                SetEditWindowBinding(false);
            else if (ReferenceEquals(panel, _insightsWindow))
                SetInsightsWindowBinding(false);
            else if (ReferenceEquals(panel, _assetsWindow))
                SetAssetsWindowBinding(false);
        }

        /// <summary>
        /// Production windows are KeepAlive, so closing them hides and unbinds them instead of
        /// disposing. Their content is stretched to fill, and their free-panel events are wired up
        /// before the window is returned.
        /// </summary>
        static DockablePanel CreateProductionWindow(string key, string title, Panel content, float dockThickness, float freeWidth)
        {
            var win = new DockablePanel(key, title)
            {
                KeepAlive = true,
                AllowBodyDrag = false,
                DockThickness = dockThickness,
                FreeWidth = freeWidth,
                FreeHeight = Math.Max(160f, 360f),
            };
            content.HorizontalAlignment = Core.HorizontalAlignment.Stretch;
            content.VerticalAlignment = Core.VerticalAlignment.Stretch;
            win.SetContent(content);
            WireWindowingFreePanelEvents(win);
            return win;
        }

        static void ShowProductionWindow(DockablePanel panel, PlaceholderDock edge, float thickness,
            DockDropSurface surface = DockDropSurface.World)
        {
            EnsureHudOverlay();
            // Cancelling a pending fold on this panel puts back its pre-fold sizes before the new
            // thickness is applied.
            CancelFoldHide(panel);
            panel.Visible = true;
            // The main surface takes only Top or Bottom; any other edge becomes Bottom.
            if (surface == DockDropSurface.Main)
                edge = NormalizeMainDockEdge(edge);
            if (ReferenceEquals(panel, _assetsWindow))
            {
                // The assets window uses its remembered thickness for this edge instead of the
                // argument. It copies that value to FreeHeight for top and bottom edges and to
                // FreeWidth for side edges.
                var assetsThickness = ResolveRememberedAssetsThickness(panel, edge);
                panel.DockThickness = assetsThickness;
                thickness = assetsThickness;
                if (edge is PlaceholderDock.Top or PlaceholderDock.Bottom)
                    panel.FreeHeight = assetsThickness;
                else if (edge is PlaceholderDock.Left or PlaceholderDock.Right)
                    panel.FreeWidth = assetsThickness;
            }
            else
            {
                // Other windows only grow. Example: current 320 with 280 requested stays 320.
                panel.DockThickness = Math.Max(panel.DockThickness, thickness);
            }

            // A nested flag with no host and no main-shell placement is out of date, so the panel
            // is reset to an undocked free panel.
            if (panel.IsNestedArea && FindWindowingHostForArea(panel) == null && !IsPanelOnMainShell(panel))
            {
                panel.IsNestedArea = false;
                panel.Dock = PlaceholderDock.None;
            }

            // Still nested means it is already placed, so only the placement change is announced.
            if (panel.IsNestedArea)
            {
                OnWindowingPlacementChanged();
                return;
            }

            if (!_windowingFreePanels.ContainsKey(panel.PanelId))
                _windowingFreePanels[panel.PanelId] = panel;

            // The insets are snapshotted before the commit so they morph along with the panel. The
            // button morph makes the panel grow out of its toggle.
            BeginChromeMorph(panel);

            ArmProductionWindowButtonMorph(panel, revealContentOnComplete: true);
            if (surface == DockDropSurface.Main)
            {
                // On the main surface, any running transition is finished first. The panel is then
                // committed to the main edge stack without a settle animation, and the strip
                // thickness is applied afterward.
                panel.CompleteLayoutTransition();
                EnsureMainShellLayout();
                CommitDropOntoMain(
                    panel,
                    DockDropTarget.MainEdgeStack(edge),
                    animateSettle: false);
                ApplyMainStripThickness(panel, thickness);
            }
            else
            {
                CommitEdgeStack(panel, edge);
            }
            SyncProductionRightStackOrders();
            OnWindowingPlacementChanged();
        }

        static PlaceholderDock NormalizeMainDockEdge(PlaceholderDock edge)
            => edge is PlaceholderDock.Top or PlaceholderDock.Bottom
                ? edge
                : PlaceholderDock.Bottom;

        static void ApplyMainStripThickness(DockablePanel panel, float thickness)
        {
            // Does nothing when the panel has no main-shell host or the thickness is under 100.
            // Otherwise the host takes the thickness first, then its areas and the panel.
            var shell = MainUI.WindowingShell;
            var host = shell?.FindDockHostForArea(panel);
            if (host == null || thickness < 100f)
                return;

            host.Thickness = thickness;
            host.SyncAreaDockThicknessFromHost();
            panel.DockThickness = thickness;
            EnsureMainShellLayout();
            shell?.NeedsLayout?.Invoke();
        }

        static void HideProductionWindow(DockablePanel panel)
        {
            if (panel == null)
                return;
            // A repeat call while this same panel is folding is ignored.
            if (ReferenceEquals(_foldingHidePanel, panel))
                return;

            // Another window still folding is finished first, so its saved sizes stay its own.
            var pendingFold = _foldingHidePanel;
            if (pendingFold != null)
            {
                CancelFoldHide(pendingFold);
                HideProductionWindowImmediate(pendingFold);
            }

            // A window that isn't placed has nothing to fold from.
            if (!IsProductionWindowPlaced(panel))
            {
                HideProductionWindowImmediate(panel);
                return;
            }

            // Sizes are captured while the window is still in place, before the fold moves and
            // resizes it.
            CaptureAssetsWindowState(panel);
            CaptureInsightsWindowState(panel);
            CaptureEditWindowState(panel);

            ResetWindowingCursor(panel);

            // The fold only runs when the toggle rect is larger than 1 in both dimensions and
            // BeginFoldHideToButton accepts. Otherwise the window hides at once.
            if (TryGetProductionHudButtonRect(panel, out var buttonHud) &&
                buttonHud.Width > 1f &&
                buttonHud.Height > 1f &&
                BeginFoldHideToButton(panel, buttonHud))
            {
                return;
            }

            HideProductionWindowImmediate(panel);
        }

        static void HideProductionWindowForDisposal(DockablePanel panel)
        {
            // Used on disposal: state is captured only when placed, and there is never a fold
            // animation.
            if (panel == null)
                return;
            if (IsProductionWindowPlaced(panel))
            {
                CaptureAssetsWindowState(panel);
                CaptureInsightsWindowState(panel);
                CaptureEditWindowState(panel);
            }

            HideProductionWindowImmediate(panel);
        }

        static void HideProductionWindowImmediate(DockablePanel panel)
        {
            if (panel == null)
                return;

            // CancelFoldHide acts only if this panel is the one folding, and then restores its
            // saved sizes before it is detached.
            CancelFoldHide(panel);
            panel.CompleteLayoutTransition();
            ResetWindowingCursor(panel);

            if (panel.IsNestedArea)
                ExtractWindowingAreaFromHost(panel);

            _windowingFreePanels.Remove(panel.PanelId);
            _windowingFreePanel?.RemoveEntryWithoutDispose(panel.PanelId);
            _hudOverlayPanel?.RemoveEntryWithoutDispose(panel.PanelId);
            panel.Visible = false;
            panel.IsNestedArea = false;
            panel.Dock = PlaceholderDock.None;

            OnWindowingPlacementChanged();
            HideWindowingFreeOverlayIfEmpty();
            RequestHudPresentationCommit();
        }

        /// <summary>
        /// Needs a start rect of at least 8 in both dimensions; otherwise it returns false and the
        /// caller hides at once. It detaches a nested panel, saves its sizes, sets its free
        /// geometry to the predicted toggle rect and starts a transition from the old rect, so the
        /// panel shrinks into the button.
        /// </summary>
        static bool BeginFoldHideToButton(DockablePanel panel, RectangleF buttonHud)
        {
            var fromMain = IsPanelOnMainShell(panel);
            if (!TryGetFoldHideStartRect(panel, fromMain, out var fromRect) ||
                fromRect.Width < 8f ||
                fromRect.Height < 8f)
                return false;

            ArmProductionWindowButtonMorph(panel, revealContentOnComplete: false);
            BeginChromeMorph(panel);

            if (panel.IsNestedArea)
            {
                var host = FindWindowingHostForArea(panel);
                // The main-shell extract here passes true, while CloseWindowingPanel passes false.
                if (fromMain)
                    MainUI.WindowingShell?.ExtractArea(panel, true);
                else if (host != null && host.ExtractArea(panel) == 0)
                {
                    _windowingHosts.Remove(host.HostId);
                    _hudOverlayPanel?.RemoveEntryWithoutDispose(host.HostId);
                    if (!host.IsDisposed)
                        host.Dispose();
                }

                panel.IsNestedArea = false;
                panel.Dock = PlaceholderDock.None;
                panel.ClearPreviewDrop();
            }

            panel.Visible = true;
            // The saved sizes live in shared static fields, so only one fold can run at a time.
            // That is why HideProductionWindow finishes any other pending fold first.
            _foldSavedFreeWidth = panel.FreeWidth;
            _foldSavedFreeHeight = panel.FreeHeight;
            _foldSavedDockThickness = panel.DockThickness;

            var toggleHud = PredictRestingToggleHudRect(buttonHud);
            panel.FreeOrigin = toggleHud.Location;
            panel.FreeWidth = Math.Max(1f, toggleHud.Width);
            panel.FreeHeight = Math.Max(1f, toggleHud.Height);
            _windowingFreePanels[panel.PanelId] = panel;
            panel.StartLayoutTransitionFrom(fromRect);

            // A panel coming from the main shell moves onto the free host popup. The popup is laid
            // out at its actual size, or 800×600 when the size isn't known yet.
            if (fromMain)
            {
                PlaceFreeWindowingPanelOnFreeHost(panel);
                var freeSkia = _windowingFreePopup?.SkiaContent;
                if (freeSkia != null && freeSkia.IsLoaded)
                {
                    var w = (float)(_windowingFreePopup.ActualWidth > 1d
                        ? _windowingFreePopup.ActualWidth
                        : 800d);
                    var h = (float)(_windowingFreePopup.ActualHeight > 1d
                        ? _windowingFreePopup.ActualHeight
                        : 600d);
                    freeSkia.ForceLayout(new SizeF(w, h));
                }

                RevealFreeOverlayAfterMorphArrange();
            }
            else
            {
                PlaceFreeWindowingPanelOnHudDragLayer(panel);
            }

            _foldingHidePanel = panel;
            // Unsubscribing before subscribing keeps exactly one handler attached even on a repeat
            // call.
            panel.LayoutTransitionCompleted -= OnFoldHideCompleted;
            panel.LayoutTransitionCompleted += OnFoldHideCompleted;
            OnWindowingPlacementChanged();
            return true;
        }

        /// <summary>
        /// For a panel off the main shell, its HUD rect is used as is. For a main-shell panel, its
        /// main Skia rect is mapped into free-host space, retrying once after a forced layout at
        /// the popup size or 800×600.
        /// </summary>
        static bool TryGetFoldHideStartRect(DockablePanel panel, bool fromMain, out RectangleF fromRect)
        {
            fromRect = default;

            if (!fromMain)
            {
                fromRect = GetProductionPanelHudRect(panel);
                return fromRect.Width > 1f &&
                       fromRect.Height > 1f;
            }

            if (!TryGetNestedPanelMainSkiaRect(panel, out var mainRect))
                return false;

            // Free host must be on HUD popups + Skia HUD matrix before mapping (hidden/stale on first fold).
            EnsureWindowingFreeOverlay();
            TuckFreeOverlayUnderHudChrome();
            UpdateWindowingFreeOverlayBounds();
            if (TryMapMainRectToFreeHost(mainRect, out fromRect) &&
                fromRect.Width > 1f &&
                fromRect.Height > 1f)
                return true;

            var w = (float)(_windowingFreePopup?.ActualWidth > 1d
                ? _windowingFreePopup!.ActualWidth
                : 800d);
            var h = (float)(_windowingFreePopup?.ActualHeight > 1d
                ? _windowingFreePopup!.ActualHeight
                : 600d);
            _windowingFreePopup?.SkiaContent?.ForceLayout(new SizeF(w, h));
            return TryMapMainRectToFreeHost(mainRect, out fromRect) &&
                   fromRect.Width > 1f &&
                   fromRect.Height > 1f;
        }

        /// <summary>Main-rhino Skia rect for a nested area — prefers live shell/host bounds over stale <see cref="DockablePanel.FreeOrigin"/>.</summary>
        static bool TryGetNestedPanelMainSkiaRect(DockablePanel panel, out RectangleF mainRect)
        {
            // Panel bounds are relative to the host and host bounds to the shell, so the offsets
            // add up. Example: shell at (0,40), host at (800,0) and panel at (0,120) sized 300×200
            // give (800,160,300,200).
            mainRect = default;
            var host = FindWindowingHostForArea(panel);
            if (host == null || host.Bounds.Width <= 1f ||
                panel.Bounds.Width <= 1f)
                return false;

            var skiaRect = new RectangleF(
                host.Bounds.X + panel.Bounds.X,
                host.Bounds.Y + panel.Bounds.Y,
                panel.Bounds.Width,
                panel.Bounds.Height);

            var shell = MainUI.WindowingShell;
            mainRect = shell == null
                ? skiaRect
                : new RectangleF(
                    shell.Bounds.X + skiaRect.X,
                    shell.Bounds.Y + skiaRect.Y,
                    skiaRect.Width,
                    skiaRect.Height);
            return mainRect.Width > 1f &&
                   mainRect.Height > 1f;
        }

        static void OnFoldHideCompleted()
        {
            // The handler is ignored while the panel is still animating.
            var panel = _foldingHidePanel;
            if (panel == null || panel.IsLayoutAnimating)
                return;

            // Fold state is cleared before the hide, so HideProductionWindowImmediate's
            // CancelFoldHide call finds no fold and returns. The saved sizes are then restored so
            // the hidden window reopens at its pre-fold size.
            _foldingHidePanel = null;
            panel.LayoutTransitionCompleted -= OnFoldHideCompleted;
            MainUI.WindowingShell?.ReleaseReservedEdge();
            HideProductionWindowImmediate(panel);
            RestoreFoldedPanelSize(panel);
        }

        static void CancelFoldHide(DockablePanel panel)
        {
            // Only the panel currently folding is affected. Its transition jumps to the end, its
            // sizes come back and the reserved edge is released.
            if (!ReferenceEquals(_foldingHidePanel, panel))
                return;

            panel.LayoutTransitionCompleted -= OnFoldHideCompleted;
            panel.CompleteLayoutTransition();
            RestoreFoldedPanelSize(panel);
            MainUI.WindowingShell?.ReleaseReservedEdge();
            _foldingHidePanel = null;
        }

        static void RestoreFoldedPanelSize(DockablePanel panel)
        {
            // Values of 1 or less are skipped. The saved fields are not reset here, so they keep
            // the last fold's values.
            if (_foldSavedFreeWidth > 1f)
                panel.FreeWidth = _foldSavedFreeWidth;
            if (_foldSavedFreeHeight > 1f)
                panel.FreeHeight = _foldSavedFreeHeight;
            if (_foldSavedDockThickness > 1f)
                panel.DockThickness = _foldSavedDockThickness;
        }

        static RectangleF GetProductionPanelHudRect(DockablePanel panel)
        {
            // The order of preference is: the free-host rect mapped to HUD, then host-relative
            // bounds, then raw bounds for panels off the free host. A free-host panel whose
            // mapping fails falls back to the FreeOrigin rect.
            if (panel.Bounds.Width > 1f &&
                panel.Bounds.Height > 1f)
            {
                if (IsFreePanelOnFreeHost(panel) &&
                    TryMapFreeHostRectToHud(panel.Bounds, out var freeHud))
                    return freeHud;

                var host = FindWindowingHostForArea(panel);
                if (host != null && host.Bounds.Width > 1f)
                {
                    return new RectangleF(
                        host.Bounds.X + panel.Bounds.X,
                        host.Bounds.Y + panel.Bounds.Y,
                        panel.Bounds.Width,
                        panel.Bounds.Height);
                }

                if (!IsFreePanelOnFreeHost(panel))
                    return panel.Bounds;
            }

            return new RectangleF(
                panel.FreeOrigin.X,
                panel.FreeOrigin.Y,
                Math.Max(1f, panel.FreeWidth),
                Math.Max(1f, panel.FreeHeight));
        }

        /// <summary>Committed toggle rect in HUD space (edit / insights / assets buttons).</summary>
        static bool TryGetProductionHudButtonRect(DockablePanel panel, out RectangleF bounds)
        {
            // Any panel other than the three production windows leaves the bounds Empty and
            // returns false.
            bounds = RectangleF.Empty;
            if (ReferenceEquals(panel, _editWindow))
                return HudSideBar.TryGetEditHudBounds(out bounds);
            if (ReferenceEquals(panel, _insightsWindow))
                return HudSideBar.TryGetInsightsHudBounds(out bounds);
            if (ReferenceEquals(panel, _assetsWindow))
                return HudSideBar.TryGetAssetsHudBounds(out bounds);
            return false;
        }

        static void ArmProductionWindowButtonMorph(DockablePanel panel, bool revealContentOnComplete)
        {
            // A missing toggle, or one smaller than 1 in either dimension, arms nothing.
            if (!TryGetProductionHudButtonRect(panel, out var buttonHud) ||
                buttonHud.Width < 1f ||
                buttonHud.Height < 1f)
                return;

            // When showing, the bounds start at the button so the window grows out of it. When
            // hiding, the current bounds are kept.
            if (revealContentOnComplete)
                panel.Bounds = buttonHud;
            panel.ArmButtonMorph(revealContentOnComplete);
        }

        /// <summary>HUD → free morph for a window whose toggle is already visible (header × closed panel).</summary>
        static void BeginFreePanelRestoreMorph(DockablePanel panel)
        {
            // Makes sure the free overlay exists and is laid out, maps the predicted resting
            // toggle rect into free-host space and starts the transition from there. If any step
            // fails, the panel appears with no morph.
            if (!TryGetProductionHudButtonRect(panel, out var buttonHud) ||
                buttonHud.Width < 1f ||
                buttonHud.Height < 1f)
                return;

            EnsureWindowingFreeOverlay();
            UpdateWindowingFreeOverlayBounds();
            var fw = (float)(_windowingFreePopup?.ActualWidth > 1d
                ? _windowingFreePopup!.ActualWidth
                : 800d);
            var fh = (float)(_windowingFreePopup?.ActualHeight > 1d
                ? _windowingFreePopup!.ActualHeight
                : 600d);
            _windowingFreePopup?.SkiaContent?.ForceLayout(new SizeF(fw, fh));

            if (!TryMapHudRectToFreeHost(PredictRestingToggleHudRect(buttonHud), out var buttonFree) ||
                buttonFree.Width < 1f ||
                buttonFree.Height < 1f)
                return;

            panel.ArmButtonMorph(revealContentOnComplete: true);
            panel.StartLayoutTransitionFrom(buttonFree);
        }

        /// <summary>Where this toggle button will rest after the next HUD dock/close relayout.</summary>
        static RectangleF PredictRestingToggleHudRect(RectangleF currentButton)
        {
            // Shifts the button by how far the sidebar will move to its committed position.
            // Example: sidebar at x 500 committed to 460 gives dx = -40, so a button at (520,100)
            // rests at (480,100). A sidebar narrower than 1 returns the button unchanged.
            var sidebar = GetHudSidebarBoundsForTests();
            if (sidebar.Width < 1f)
                return currentButton;

            var dx = GetHudSidebarCommittedXForTests() - sidebar.X;
            var dy = GetHudSidebarCommittedYForTests() - sidebar.Y;
            return new RectangleF(
                currentButton.X + dx,
                currentButton.Y + dy,
                currentButton.Width,
                currentButton.Height);
        }
    }
}
