/*
 * Manages the heads-up overlays over the viewport and the full-desktop overlay window: a legend
 * widget, a statistics popup fed by the analysis managers, toasts, and an assistant widget
 * launched from the sidebar. Each subscribed statistics provider raises an event that is moved
 * onto the UI dispatcher and batched by a timer. UpdateHudOverlays then runs, GetHudOverlayTarget
 * builds a HudOverlayTarget snapshot, and ApplyHudStatsTarget turns it into update, show, collapse
 * or hide steps. Shared static fields hold the overlay panels, the popup's animated vertical
 * offset and a transition version counter that makes outdated collapse callbacks return early.
 * CreateHudLegend and CreateHudStats call EnsureHudOverlay and register size and placement
 * callbacks that the overlay panel runs at layout time.
 */
using syrarix.AI;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Data.Statistics;
using syrarix.Properties;
using syrarix.Services;
using syrarix.UI.Core;
using syrarix.Utils;
using Newtonsoft.Json.Linq;
using RhinoWindows.Controls;
using SkiaSharp;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Panel = syrarix.UI.Core.Panel;

namespace syrarix.UI
{
    /// <summary>
    /// Display the base plugin panel tab.
    /// </summary>
    public partial class SyrarixPanel : UserControl
    {
        /// <summary>
        /// Returns false without showing anything when the id is empty, the toast is null or the
        /// HUD is being torn down. Otherwise it first creates the display-settings subscription and
        /// the overlay if needed, and still returns false if that left no live panel or a closed
        /// window. The window is raised without taking activation before the panel's own ShowToast
        /// result is returned.
        /// </summary>
        internal static bool ShowHudToast(Guid id, ToastNotification toast)
        {
            if (id == Guid.Empty || toast == null || _tearingDownHud)
            {
                return false;
            }
            EnsureDisplaySettingsSubscription();
            EnsureHudOverlay();
            if (_hudOverlayPanel == null || _hudOverlayPanel.IsDisposed || (_hudOverlay?.IsClosed ?? false))
            {
                return false;
            }
            _hudOverlay?.BringToFrontNoActivate();
            return _hudOverlayPanel.ShowToast(id, toast);
        }

        /// <summary>
        /// Unlike ShowHudToast, this never creates the overlay: with no panel it just returns
        /// false.
        /// </summary>
        internal static bool HideHudToast(Guid id, bool animate)
        {
            if (id == Guid.Empty || _hudOverlayPanel == null)
            {
                return false;
            }
            return _hudOverlayPanel.HideToast(id, animate);
        }

        /// <summary>
        /// Returns false when the desktop overlay panel has not been created; otherwise passes on
        /// the panel's own result.
        /// </summary>
        internal static bool DismissScreenPopups(bool animate)
        {
            if (_desktopOverlayPanel == null)
            {
                return false;
            }
            return _desktopOverlayPanel.DismissOverlayPopups(animate);
        }

        /// <summary>
        /// True only when the desktop overlay popup is open, keyboard focus is inside its Skia
        /// content and the panel reports open overlay popups; a null popup or content counts as no
        /// focus.
        /// </summary>
        internal static bool HasDesktopOverlayKeyboardFocusWithin()
        {
            if (_desktopOverlayPopup?.IsClosed == false
                && (_desktopOverlayPopup.SkiaContent?.IsKeyboardFocusWithin ?? false))
            {
                return _desktopOverlayPanel?.HasOverlayPopups ?? false;
            }
            return false;
        }

        /// <summary>
        /// hudOverlaySourceBounds is relative to the HUD overlay window. It is moved to screen
        /// coordinates by adding the window's Left and Top, then to desktop-overlay coordinates by
        /// subtracting the virtual desktop origin. Example: window at (100, 50), source at (20, 30)
        /// and virtual origin (-1920, 0) give screen (120, 80) and overlay (2040, 80).
        /// </summary>
        private static void SpawnAssistantWidgetFromSidebar(RectangleF hudOverlaySourceBounds)
        {
            if (_hudOverlay == null || _hudOverlay.IsClosed || _hudOverlayPanel == null)
            {
                return;
            }
            // Forces a layout of the desktop overlay even when its bounds did not move, so the
            // panel has a size before an assistant is placed on it.
            EnsureDesktopOverlayHost(forceLayoutWhenUnchanged: true);
            if (_desktopOverlayPanel == null)
            {
                return;
            }
            // Activates the desktop overlay window and focuses its content, so keyboard input goes
            // to the overlay that will hold the assistant.
            _desktopOverlayPopup?.Activate();
            _desktopOverlayPopup?.SkiaContent?.Focus();
            RectangleF virtualBounds = GetVirtualDesktopBounds();
            RectangleF screenBounds = new RectangleF(
                (float)_hudOverlay.Left + hudOverlaySourceBounds.Left,
                (float)_hudOverlay.Top + hudOverlaySourceBounds.Top,
                hudOverlaySourceBounds.Width,
                hudOverlaySourceBounds.Height);
            RectangleF overlaySourceBounds = new RectangleF(
                screenBounds.Left - virtualBounds.Left,
                screenBounds.Top - virtualBounds.Top,
                screenBounds.Width,
                screenBounds.Height);
            // The spawn animation begins AssistantSpawnOffset units left of the sidebar source's
            // left edge, at the same top.
            PointF animationStartLocation = new PointF(
                overlaySourceBounds.Left - AssistantSpawnOffset,
                overlaySourceBounds.Top);
            SizeF virtualSize = new SizeF(virtualBounds.Width, virtualBounds.Height);
            // When TryActivateAssistantAtRightTop returns true, no new panel is built. Layout is
            // forced with the virtual desktop size on both paths.
            if (_desktopOverlayPanel.TryActivateAssistantAtRightTop(animationStartLocation, 2f))
            {
                _desktopOverlayPopup?.SkiaContent?.ForceLayout(virtualSize);
                return;
            }
            // The new panel receives the shared AI service, a freshly decoded icon bitmap and the
            // auth service, and it animates in from the sidebar's bounds.
            var assistantPanel = new AssistantWidgetPanel(SyrarixAIService.Instance, CreateAssistantWidgetIconBitmap(), SyrarixData.AuthService);
            _desktopOverlayPanel.AddAssistantFromSource(assistantPanel, overlaySourceBounds, animationStartLocation, animate: true);
            _desktopOverlayPopup?.SkiaContent?.ForceLayout(virtualSize);
        }

        /// <summary>
        /// Converts the physical overlay rectangle into device-independent units using the system
        /// DPI. A non-positive DPI is replaced by 1 so PhysicalToDip never receives zero or a
        /// negative value.
        /// </summary>
        private static RectangleF GetVirtualDesktopBounds()
        {
            Rectangle physicalBounds = GetPhysicalDesktopOverlayBounds();
            float dpi = Win32Helpers.SystemDpi;
            if (dpi <= 0)
            {
                dpi = 1;
            }
            return OverlayScreenBounds.PhysicalToDip(physicalBounds, dpi);
        }

        /// <summary>
        /// Takes the union of every monitor working area; if that union is empty, the virtual
        /// screen bounds are used instead.
        /// </summary>
        private static Rectangle GetPhysicalDesktopOverlayBounds()
        {
            Rectangle combinedPhysical = OverlayScreenBounds.Union(Win32Helpers.GetMonitorWorkingAreas());
            return combinedPhysical.IsEmpty ? Win32Helpers.GetVirtualScreenBounds() : combinedPhysical;
        }

        /// <summary>
        /// Sets the native window rectangle in physical pixels without activating it. Closed popups
        /// and empty or zero-sized rectangles are skipped. A zero handle means there is no native
        /// window to move, so nothing happens.
        /// </summary>
        private static void PinOverlayToPhysicalBounds(SyrarixPopup popup, Rectangle physical)
        {
            if (popup == null || popup.IsClosed || physical.IsEmpty || physical.Width < 1 || physical.Height < 1)
            {
                return;
            }
            popup.WindowState = WindowState.Normal;
            IntPtr handle = popup.Handle;
            if (handle == IntPtr.Zero)
            {
                return;
            }
            Win32Helpers.SetWindowBoundsNoActivate(handle, physical.X, physical.Y, physical.Width, physical.Height);
        }

        /// <summary>
        /// Uses panelIcon unchanged when Rhino runs the default dark-mode colors and the inverted
        /// icon otherwise. The icon is encoded as PNG into memory and decoded into a SkiaSharp
        /// bitmap. The stream is rewound to 0 because Save leaves it at the end. The GDI bitmap and
        /// stream are disposed here, and the returned SKBitmap goes to the caller.
        /// </summary>
        private static SKBitmap CreateAssistantWidgetIconBitmap()
        {
            using (Bitmap iconBitmap = (Rhino.ApplicationSettings.AppearanceSettings.UsingDefaultDarkModeColors()
                ? Properties.Resources.panelIcon
                : InvertIcon(Properties.Resources.panelIcon)).ToBitmap())
            using (var stream = new MemoryStream())
            {
                iconBitmap.Save(stream, ImageFormat.Png);
                stream.Position = 0;
                return SKBitmap.Decode(stream);
            }
        }

        /// <summary>
        /// Sizes the overlay panel to the virtual desktop in DIPs. The WPF window is moved only
        /// when some edge differs by more than half a unit: a Left of 0.3 against 0 is left alone,
        /// 1.0 is applied. The native window is then pinned to physical bounds. Layout is forced
        /// when bounds changed, when the caller asks, or when the panel has no positive size yet.
        /// </summary>
        private static void UpdateDesktopOverlayWindowBounds(bool forceLayoutWhenUnchanged = true)
        {
            if (_desktopOverlayPopup == null || _desktopOverlayPanel == null || _desktopOverlayPopup.IsClosed)
            {
                return;
            }
            RectangleF virtualBounds = GetVirtualDesktopBounds();
            // A degenerate virtual size leaves the window and panel as they are.
            if (virtualBounds.Width <= 0 || virtualBounds.Height <= 0)
            {
                return;
            }
            _desktopOverlayPanel.FixedWidth = virtualBounds.Width;
            _desktopOverlayPanel.FixedHeight = virtualBounds.Height;
            _desktopOverlayPopup.WindowState = WindowState.Normal;
            bool boundsChanged =
                Math.Abs(_desktopOverlayPopup.Left - virtualBounds.Left) > 0.5 ||
                Math.Abs(_desktopOverlayPopup.Top - virtualBounds.Top) > 0.5 ||
                Math.Abs(_desktopOverlayPopup.Width - virtualBounds.Width) > 0.5 ||
                Math.Abs(_desktopOverlayPopup.Height - virtualBounds.Height) > 0.5;
            if (boundsChanged)
            {
                _desktopOverlayPopup.Left = virtualBounds.Left;
                _desktopOverlayPopup.Top = virtualBounds.Top;
                _desktopOverlayPopup.Width = virtualBounds.Width;
                _desktopOverlayPopup.Height = virtualBounds.Height;
            }
            // Pinning runs on every call, including when the DIP bounds were within tolerance.
            PinOverlayToPhysicalBounds(_desktopOverlayPopup, GetPhysicalDesktopOverlayBounds());
            if (boundsChanged || forceLayoutWhenUnchanged
                || _desktopOverlayPanel.Bounds.Width <= 0
                || _desktopOverlayPanel.Bounds.Height <= 0)
            {
                _desktopOverlayPopup.SkiaContent?.ForceLayout(new SizeF(virtualBounds.Width, virtualBounds.Height));
            }
            UpdateWindowingFreeOverlayBounds();
        }

        /// <summary>
        /// Builds a fresh legend panel and registers it under HudLegendKey, replacing the previous
        /// entry. The entry is aligned bottom-right at the fixed widget size, its visibility
        /// follows HudLegend.IsVisible, and it has no hit-test callback. The old panel is disposed
        /// only after SetEntry has swapped it out, so the overlay never holds a disposed panel.
        /// </summary>
        private static void CreateHudLegend()
        {
            EnsureHudOverlay();
            if (_hudOverlayPanel == null)
            {
                return;
            }
            Panel oldLegend = _hudLegendPanel;
            _hudLegendPanel = HudLegend.Build(_panelPadding);
            _hudOverlayPanel.SetEntry(
                HudLegendKey,
                _hudLegendPanel,
                _ => new SizeF(HudLegend.GetWidgetWidth(_panelPadding), HudLegend.GetWidgetHeight(_panelPadding)),
                (viewport, desiredSize) => new RectangleF(
                    GetHudRightAlignedX(viewport, desiredSize.Width),
                    GetHudBottomAlignedY(viewport, desiredSize.Height),
                    desiredSize.Width,
                    desiredSize.Height),
                () => HudLegend.IsVisible,
                null,
                HudOverlayLayer.Highlight);
            oldLegend?.Dispose();
            // Re-position the stats popup (if already present) to match legend state.
            UpdateHudOverlays();
        }

        /// <summary>
        /// Rebuilds the statistics popup. Provider subscriptions are dropped first and added again
        /// after registration, so OnStatisticsUpdated is not attached twice. The offset state is
        /// reset to suit the current legend state. The new panel starts hidden, and
        /// UpdateHudStatsVisibility at the end decides whether it appears.
        /// </summary>
        private static void CreateHudStats()
        {
            EnsureHudOverlay();
            if (_hudOverlayPanel == null)
            {
                return;
            }
            UnsubscribeFromStatisticsProviders();
            float desiredWidth = HudLegend.GetWidgetWidth(_panelPadding);
            // Upper cap on the statistics HUD height.
            const float desiredMaxHeight = 640;
            // With a legend the offset also clears the legend height; see GetHudStatsYOffset for
            // the numbers.
            _hudStatsCurrentYOffset = GetHudStatsYOffset(GetActiveHudLegendGradient() != null);
            _hudStatsTargetYOffset = _hudStatsCurrentYOffset;
            // Raising the version makes any collapse callback captured for the previous popup
            // return without acting.
            _hudStatsAvailabilityTransitionVersion++;
            _hudStatsHiddenByAvailability = false;
            _hudStatsAvailabilityCollapseActive = false;
            Panel oldStats = _hudStatsPanel;
            _hudStatsPanel = HudStats.Build(
                _panelPadding,
                SyrarixData.GlobalSettings.DisplayStatistics,
                new WindowsClipboardService(),
                () => GetActiveHudStatsContext()?.Result);
            _hudStatsPanel.Visible = false;
            UpdateHudAreaUnitLabel();
            UnitBinding unitBinding = SyrarixData.GlobalSettings.UnitSystem;
            // Each rebuild adds one unit-change handler, and TrackDispose removes it when that
            // panel is disposed, so handlers do not pile up across rebuilds.
            var unitChanged = new System.ComponentModel.PropertyChangedEventHandler((_, _) => UpdateHudAreaUnitLabel());
            unitBinding.PropertyChanged += unitChanged;
            _hudStatsPanel.TrackDispose(() => unitBinding.PropertyChanged -= unitChanged);
            _hudOverlayPanel.SetEntry(
                HudStatsKey,
                _hudStatsPanel,
                viewport => new SizeF(desiredWidth, Math.Min(desiredMaxHeight, GetHudSideBarHeight(viewport))),
                (viewport, measured) =>
                {
                    // The popup's bottom sits _hudStatsCurrentYOffset (negative) above the
                    // viewport bottom, less any bottom dock inset plus 4 units of clearance when
                    // that inset exists, clamped at 0. Example: viewport height 800, offset -150,
                    // height 300, no inset gives y 350; with a 20 inset it gives 306.
                    float height = Math.Min(measured.Height, GetHudSideBarHeight(viewport));
                    var inset = GetDisplayedWindowingDockInsets();
                    float bottomClearance = inset.Item4 > 0 ? 4f : 0f;
                    return new RectangleF(
                        GetHudRightAlignedX(viewport, desiredWidth),
                        Math.Max(0, viewport.Height + _hudStatsCurrentYOffset - height - inset.Item4 - bottomClearance),
                        desiredWidth,
                        height);
                },
                () => _hudStatsPanel?.Visible ?? false,
                HudStats.ContainsInteractivePoint,
                HudOverlayLayer.Highlight);
            oldStats?.Dispose();
            SubscribeToStatisticsProviders();
            UpdateHudStatsVisibility();
        }

        /// <summary>
        /// Applies the current target at once, unless a queued or transitioning overlay update will
        /// apply it later.
        /// </summary>
        private static void UpdateHudStatsVisibility()
        {
            if (_hudStatsPanel == null)
            {
                return;
            }
            if (_hudOverlayUpdateQueued || _hudOverlayTransitionActive)
            {
                // While a snapshot update is pending, the cached result may be stale.
                // UpdateHudOverlays will refresh after the pending work settles.
                return;
            }
            ApplyHudStatsTarget(GetHudOverlayTarget());
        }

        /// <summary>
        /// Cases in order: a layout view resets the availability state and hides the popup. Fresh
        /// stats update the content and show it. A running analysis with no stats clears the
        /// content for the pending update and shows the popup. No analysis while visible starts a
        /// collapse whose callback may hide it later. No analysis while hidden hides.
        /// </summary>
        private static void ApplyHudStatsTarget(HudOverlayTarget target)
        {
            if (_hudStatsPanel == null)
            {
                return;
            }
            HudStatsContext result = target.StatsContext;
            // Decides at the end whether the popup is shown, either with stats or as a placeholder
            // while an analysis runs.
            bool analysisActive = result != null || target.HasActiveStatsAnalysis;
            bool restoreExpandedForAvailability = false;
            bool popupVisible = _hudStatsPanel.Visible;
            // Raising the version here stops an in-flight collapse callback from hiding or
            // refreshing after the switch to a layout view.
            if (target.ActiveViewIsLayout)
            {
                _hudStatsAvailabilityTransitionVersion++;
                _hudStatsHiddenByAvailability = false;
                _hudStatsAvailabilityCollapseActive = false;
                HideHudStatsPopup();
                return;
            }
            if (result != null)
            {
                _hudStatsAvailabilityTransitionVersion++;
                _hudStatsAvailabilityCollapseActive = false;
                if (popupVisible)
                {
                    // A visible popup is updated in place and expanded again in case a collapse
                    // for availability had started; the version bump above cancels that collapse's
                    // callback.
                    HudStats.UpdateStatistics(result.Result, result.HeaderLabel, result.CopyDocumentationId);
                    HudStats.ExpandForAvailability();
                }
                else
                {
                    // A popup that was hidden by availability while the statistics
                    // setting is on reopens collapsed and expands once it is shown.
                    restoreExpandedForAvailability = _hudStatsHiddenByAvailability
                        && SyrarixData.GlobalSettings.DisplayStatistics.Active;
                    if (restoreExpandedForAvailability)
                    {
                        HudStats.UpdateStatisticsCollapsedForAvailability(result.Result, result.HeaderLabel, result.CopyDocumentationId);
                    }
                    else
                    {
                        HudStats.UpdateStatisticsImmediately(result.Result, result.HeaderLabel, result.CopyDocumentationId);
                    }
                }
                _hudStatsHiddenByAvailability = false;
            }
            else if (target.HasActiveStatsAnalysis)
            {
                // When the popup is visible and waiting for replacement stats, the old figures
                // stay on screen until new ones arrive. Otherwise the content is cleared, animated
                // if visible and immediate if hidden.
                if (!target.AwaitingReplacementStats || !popupVisible)
                {
                    if (popupVisible)
                    {
                        HudStats.HideContentForPendingUpdate();
                    }
                    else
                    {
                        HudStats.HideContentImmediatelyForPendingUpdate();
                    }
                }
            }
            else if (popupVisible)
            {
                // Returning here skips the show and hide code below; hiding, if still needed,
                // happens in the collapse callback.
                CollapseHudStatsPopupForAvailability();
                return;
            }
            if (analysisActive)
            {
                if (!_hudStatsPanel.Visible)
                {
                    _hudStatsPanel.Visible = true;
                    // Only true when the popup was hidden and the collapsed update above was used,
                    // so it expands right after becoming visible.
                    if (restoreExpandedForAvailability)
                    {
                        HudStats.ExpandForAvailability();
                    }
                }
                _hudOverlayPanel?.RequestEntryLayout(HudStatsKey);
                return;
            }
            HideHudStatsPopup();
        }

        /// <summary>
        /// Requests a layout only when the popup actually changes from visible to hidden.
        /// </summary>
        private static void HideHudStatsPopup()
        {
            if (_hudStatsPanel?.Visible ?? false)
            {
                _hudStatsPanel.Visible = false;
                _hudOverlayPanel?.RequestEntryLayout(HudStatsKey);
            }
        }

        /// <summary>
        /// A second call while a collapse is running is ignored. The callback checks the version it
        /// captured, and any later increment (new stats, a layout view, a rebuild) makes it do
        /// nothing. Those paths also reset the active flag themselves. When the version still
        /// matches, the target is read again: if nothing is left to show, the popup is marked
        /// hidden-by-availability and hidden; otherwise the overlays are refreshed.
        /// </summary>
        private static void CollapseHudStatsPopupForAvailability()
        {
            if (_hudStatsPanel == null)
            {
                return;
            }
            if (_hudStatsAvailabilityCollapseActive)
            {
                return;
            }
            int transitionVersion = ++_hudStatsAvailabilityTransitionVersion;
            _hudStatsAvailabilityCollapseActive = true;
            HudStats.CollapseForAvailability(() =>
            {
                if (transitionVersion != _hudStatsAvailabilityTransitionVersion)
                {
                    return;
                }
                _hudStatsAvailabilityCollapseActive = false;
                var target = GetHudOverlayTarget();
                if (target.StatsContext == null && !target.HasActiveStatsAnalysis && !target.ActiveViewIsLayout)
                {
                    _hudStatsHiddenByAvailability = true;
                    HideHudStatsPopup();
                }
                else
                {
                    UpdateHudOverlays();
                }
            });
        }

        /// <summary>
        /// Returns a negative offset from the viewport bottom. Without a legend it is one gap. With
        /// a legend it is the legend height rounded up plus two gaps. Example: height 120.4 and gap
        /// 8 give -137; without the legend, -8.
        /// </summary>
        private static int GetHudStatsYOffset(bool legendVisible)
        {
            float legendHeight = HudLegend.GetWidgetHeight(_panelPadding);
            if (!legendVisible)
            {
                return -_panelGap;
            }
            return -(int)Math.Ceiling(legendHeight) - _panelGap * 2;
        }

        /// <summary>
        /// Uses a clearance of 4 when the right dock inset (Item3) is non-zero, otherwise the panel
        /// gap, and adds _hudRightEdgeHorizontalShift. Example: viewport 1000, shift 0, gap 8,
        /// width 240 gives 752; a 30 inset gives 726. The result is clamped at 0.
        /// </summary>
        private static float GetHudRightAlignedX(SizeF viewport, float desiredWidth)
        {
            var inset = GetDisplayedWindowingDockInsets();
            float rightClearance = inset.Item3 > 0
                ? 4f : _panelGap;
            return Math.Max(0, viewport.Width + _hudRightEdgeHorizontalShift - rightClearance - desiredWidth - inset.Item3);
        }

        /// <summary>
        /// Same rule for the bottom inset (Item4). Example: height 800, gap 8, widget 100, no inset
        /// gives 692; a 20 inset gives 676.
        /// </summary>
        private static float GetHudBottomAlignedY(SizeF viewport, float desiredHeight)
        {
            var inset = GetDisplayedWindowingDockInsets();
            float bottomClearance = inset.Item4 > 0
                ? 4f : _panelGap;
            return Math.Max(0, viewport.Height - bottomClearance - desiredHeight - inset.Item4);
        }

        /// <summary>
        /// The top inset (Item2) plus 4 when it is non-zero, otherwise just the panel gap: an inset
        /// of 24 gives 28.
        /// </summary>
        private static float GetHudTopOffset()
        {
            float legendRail = GetDisplayedWindowingDockInsets().Item2;
            return (legendRail > 0 ? 4f : _panelGap) + legendRail;
        }

        /// <summary>
        /// Without a panel, or when not animating or hidden, the offset jumps to the target and
        /// onComplete runs at once. If the same target is already animating, only the completion
        /// callback is replaced and the earlier one is not invoked. If the offset is already at the
        /// target, the callback runs immediately. Otherwise an animation starts.
        /// </summary>
        private static void UpdateHudStatsOffset(bool legendVisible, bool animate, Action onComplete = null)
        {
            int targetOffset = GetHudStatsYOffset(legendVisible);
            if (_hudStatsPanel == null)
            {
                _hudStatsCurrentYOffset = targetOffset;
                _hudStatsTargetYOffset = targetOffset;
                _hudStatsOffsetCompleted = null;
                onComplete?.Invoke();
                return;
            }
            if (!animate || !_hudStatsPanel.Visible)
            {
                _hudStatsOffsetAnimationTimer?.Stop();
                _hudStatsOffsetCompleted = null;
                _hudStatsCurrentYOffset = targetOffset;
                _hudStatsTargetYOffset = targetOffset;
                SetHudStatsOffsetY(targetOffset);
                onComplete?.Invoke();
                return;
            }
            if (_hudStatsTargetYOffset == targetOffset
                && (_hudStatsOffsetAnimationTimer?.IsEnabled ?? false))
            {
                _hudStatsOffsetCompleted = onComplete;
                return;
            }
            if (_hudStatsCurrentYOffset == targetOffset)
            {
                _hudStatsOffsetCompleted = null;
                onComplete?.Invoke();
                return;
            }
            // Starting from the current offset lets a target change mid-animation continue from
            // where the popup is drawn.
            _hudStatsStartYOffset = _hudStatsCurrentYOffset;
            _hudStatsTargetYOffset = targetOffset;
            _hudStatsOffsetAnimationStartUtc = DateTime.UtcNow;
            _hudStatsOffsetCompleted = onComplete;
            DispatcherTimer timer = GetHudStatsOffsetAnimationTimer();
            if (!timer.IsEnabled)
            {
                timer.Start();
            }
        }

        /// <summary>
        /// Creates one timer on first use at 16 ms intervals with Background priority and reuses it
        /// for later animations.
        /// </summary>
        private static DispatcherTimer GetHudStatsOffsetAnimationTimer()
        {
            if (_hudStatsOffsetAnimationTimer != null)
            {
                return _hudStatsOffsetAnimationTimer;
            }
            var timer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(16)
            };
            timer.Tick += OnHudStatsOffsetAnimationTick;
            _hudStatsOffsetAnimationTimer = timer;
            return timer;
        }

        /// <summary>
        /// Progress is elapsed time over HudStatsOffsetAnimationMilliseconds, clamped to 0..1 and
        /// eased as 1-(1-p)^3. Example: p 0.5 eases to 0.875, so going from -8 to -137 gives
        /// -120.875, rounded to -121. The final tick snaps to the exact target.
        /// </summary>
        private static void OnHudStatsOffsetAnimationTick(object sender, EventArgs e)
        {
            double progress = (DateTime.UtcNow - _hudStatsOffsetAnimationStartUtc).TotalMilliseconds
                / HudStatsOffsetAnimationMilliseconds;
            progress = Math.Clamp(progress, 0d, 1d);
            double easedProgress = 1d - Math.Pow(1d - progress, 3d); // Ease-out cubic — fast start, smooth slow down at the end.
            SetHudStatsOffsetY((int)Math.Round(_hudStatsStartYOffset + (_hudStatsTargetYOffset - _hudStatsStartYOffset) * easedProgress));
            if (progress >= 1d)
            {
                _hudStatsOffsetAnimationTimer?.Stop();
                SetHudStatsOffsetY(_hudStatsTargetYOffset);
                // The field is cleared before invoking the callback, so a callback that starts
                // another animation keeps its own completion callback.
                Action onComplete = _hudStatsOffsetCompleted;
                _hudStatsOffsetCompleted = null;
                onComplete?.Invoke();
            }
        }

        /// <summary>
        /// Only stores the offset and requests layout; the placement callback from CreateHudStats
        /// reads _hudStatsCurrentYOffset when layout runs.
        /// </summary>
        private static void SetHudStatsOffsetY(int y)
        {
            _hudStatsCurrentYOffset = y;
            _hudOverlayPanel?.RequestEntryLayout(HudStatsKey);
        }

        /// <summary>
        /// Subscribes to the six managers, including earthworks, which HasActiveHudStatsAnalysis
        /// does not consult.
        /// </summary>
        private static void SubscribeToStatisticsProviders()
        {
            AnalysisManagerCollection managers = SyrarixData.AnalysisManagerCollection;
            SubscribeToStatisticsProvider(managers.SunlightManager);
            SubscribeToStatisticsProvider(managers.DaylightManager);
            SubscribeToStatisticsProvider(managers.WindManager);
            SubscribeToStatisticsProvider(managers.EarthworksManager);
            SubscribeToStatisticsProvider(managers.StormwaterManager);
            SubscribeToStatisticsProvider(managers.ViewsManager);
        }

        /// <summary>
        /// The Contains check makes repeated subscription harmless, with one handler per provider.
        /// </summary>
        private static void SubscribeToStatisticsProvider(IAnalysisStatisticsProvider provider)
        {
            if (_subscribedStatisticsProviders.Contains(provider))
            {
                return;
            }
            provider.StatisticsUpdated += OnStatisticsUpdated;
            _subscribedStatisticsProviders.Add(provider);
        }

        /// <summary>
        /// Detaches the handler from every recorded provider and empties the list, so the next
        /// subscribe call attaches again.
        /// </summary>
        private static void UnsubscribeFromStatisticsProviders()
        {
            foreach (IAnalysisStatisticsProvider provider in _subscribedStatisticsProviders)
            {
                provider.StatisticsUpdated -= OnStatisticsUpdated;
            }
            _subscribedStatisticsProviders.Clear();
        }

        /// <summary>
        /// The event payload is ignored; the queued update reads every manager again.
        /// </summary>
        private static void OnStatisticsUpdated(object sender, AnalysisStatisticsResult e)
        {
            QueueHudOverlayUpdate();
        }

        /// <summary>
        /// Called off the dispatcher thread, it posts itself back at Background priority and
        /// returns. If neither the HUD nor the application has a dispatcher, it runs on the calling
        /// thread. Events arriving while the timer runs only set the flag again, so a burst yields
        /// one update on the next tick.
        /// </summary>
        private static void QueueHudOverlayUpdate()
        {
            Dispatcher dispatcher = _hudOverlay?.Dispatcher ?? Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke((Action)QueueHudOverlayUpdate, DispatcherPriority.Background);
                return;
            }

            DispatcherTimer timer = GetHudOverlayUpdateTimer();
            _hudOverlayUpdateQueued = true;
            if (!timer.IsEnabled)
            {
                timer.Start();
            }
        }

        private static DispatcherTimer GetHudOverlayUpdateTimer()
        {
            if (_hudOverlayUpdateTimer != null)
            {
                return _hudOverlayUpdateTimer;
            }
            var timer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(HudOverlayUpdateDebounceMilliseconds)
            };
            timer.Tick += OnHudOverlayUpdateTimerTick;
            _hudOverlayUpdateTimer = timer;
            return timer;
        }

        /// <summary>
        /// Stopping the timer makes each start fire once. The flag is cleared before
        /// UpdateHudOverlays, so visibility updates inside it are not skipped and events raised
        /// during it queue a new update.
        /// </summary>
        private static void OnHudOverlayUpdateTimerTick(object sender, EventArgs e)
        {
            _hudOverlayUpdateTimer?.Stop();
            if (!_hudOverlayUpdateQueued)
            {
                return;
            }
            _hudOverlayUpdateQueued = false;
            UpdateHudOverlays();
        }

        /// <summary>
        /// In a layout view everything except the layout flag is null or false. Example with wind
        /// off: sunlight stats keyed "sunlight:hours" after a switch to energy give no context,
        /// awaitingReplacementStats true and an active analysis, so a visible popup keeps its old
        /// figures.
        /// </summary>
        private static HudOverlayTarget GetHudOverlayTarget()
        {
            bool activeViewIsLayout = ActiveViewIsLayout();
            GradientBinding activeGradient = activeViewIsLayout ? null : GetActiveHudLegendGradient();
            HudStatsContext statsContext = activeViewIsLayout ? null : GetActiveHudStatsContext();
            bool awaitingReplacementStats = statsContext == null && !activeViewIsLayout && HasStaleHudStatsContext();
            bool hasActiveStatsAnalysis = awaitingReplacementStats
                || (statsContext == null && !activeViewIsLayout && HasActiveHudStatsAnalysis());
            return new HudOverlayTarget(
                statsContext,
                hasActiveStatsAnalysis,
                awaitingReplacementStats,
                activeGradient != null,
                activeGradient,
                activeViewIsLayout);
        }

        /// <summary>
        /// Returns true when the latest microclimate, wind or sunlight statistics
        /// were produced for a different variant than the one currently selected.
        /// </summary>
        private static bool HasStaleHudStatsContext()
        {
            // Only the first matching manager is compared, in the order microclimate, wind,
            // sunlight; later managers are never checked once one matches.
            SunlightManager sunlight = SyrarixData.AnalysisManagerCollection.SunlightManager;
            WindManager wind = SyrarixData.AnalysisManagerCollection.WindManager;
            if (wind.MicroclimateToggle.Active && wind.LatestStatistics != null)
            {
                return !string.Equals(wind.LatestStatistics.VariantKey, GetMicroclimateStatsVariantKey(), StringComparison.Ordinal);
            }
            if (wind.Toggle.Active && !wind.StreamlinesMode.Active && wind.LatestStatistics != null)
            {
                return !string.Equals(wind.LatestStatistics.VariantKey, GetWindStatsVariantKey(wind), StringComparison.Ordinal);
            }
            if (sunlight.Toggle.Active && sunlight.LatestStatistics != null)
            {
                return !string.Equals(sunlight.LatestStatistics.VariantKey, GetSunlightStatsVariantKey(sunlight), StringComparison.Ordinal);
            }
            return false;
        }

        /// <summary>
        /// Wind counts only while its simulation runs outside streamlines mode with microclimate or
        /// wind on. Views count only in multiple mode. Earthworks never counts.
        /// </summary>
        private static bool HasActiveHudStatsAnalysis()
        {
            SunlightManager sunlight = SyrarixData.AnalysisManagerCollection.SunlightManager;
            DaylightManager daylight = SyrarixData.AnalysisManagerCollection.DaylightManager;
            WindManager wind = SyrarixData.AnalysisManagerCollection.WindManager;
            StormwaterManager stormwater = SyrarixData.AnalysisManagerCollection.StormwaterManager;
            ViewsManager views = SyrarixData.AnalysisManagerCollection.ViewsManager;
            bool windActive = wind.IsSimulationRunning.Active
                && !wind.StreamlinesMode.Active
                && (wind.MicroclimateToggle.Active || wind.Toggle.Active);
            return windActive
                || (sunlight.Toggle.Active && sunlight.IsSimulationRunning.Active)
                || (daylight.Toggle.Active && daylight.IsAnalysisRunning)
                || (views.Toggle.Active && views.MultipleMode.Active && views.IsAnalysisRunning)
                || (stormwater.Toggle.Active && stormwater.IsSimulationRunning.Active);
        }

        /// <summary>
        /// The first match wins, in the order microclimate, wind, sunlight, daylight, views,
        /// earthworks, stormwater. The first three also require the stats' variant key to match the
        /// current settings; the rest only need stats. The second argument is the header unit label
        /// and the third the copy documentation id.
        /// </summary>
        private static HudStatsContext GetActiveHudStatsContext()
        {
            SunlightManager sunlight = SyrarixData.AnalysisManagerCollection.SunlightManager;
            DaylightManager daylight = SyrarixData.AnalysisManagerCollection.DaylightManager;
            WindManager wind = SyrarixData.AnalysisManagerCollection.WindManager;
            StormwaterManager stormwater = SyrarixData.AnalysisManagerCollection.StormwaterManager;
            EarthworksManager earthworks = SyrarixData.AnalysisManagerCollection.EarthworksManager;
            if (wind.MicroclimateToggle.Active && wind.LatestStatistics != null &&
                string.Equals(wind.LatestStatistics.VariantKey, GetMicroclimateStatsVariantKey(), StringComparison.Ordinal))
            {
                return new HudStatsContext(wind.LatestStatistics, "°C", "microclimate.expander.statistics.copy");
            }
            if (wind.Toggle.Active
                && !wind.StreamlinesMode.Active
                && wind.LatestStatistics != null
                && string.Equals(wind.LatestStatistics.VariantKey, GetWindStatsVariantKey(wind), StringComparison.Ordinal))
            {
                return new HudStatsContext(wind.LatestStatistics, GetWindStatsHeaderLabel(wind), "wind.expander.statistics.copy");
            }
            if (sunlight.Toggle.Active
                && sunlight.LatestStatistics != null
                && string.Equals(sunlight.LatestStatistics.VariantKey, GetSunlightStatsVariantKey(sunlight), StringComparison.Ordinal))
            {
                return new HudStatsContext(sunlight.LatestStatistics, GetSunlightStatsHeaderLabel(sunlight), "sunlight.statistics.copy");
            }
            if (daylight.Toggle.Active && daylight.LatestStatistics != null)
            {
                return new HudStatsContext(daylight.LatestStatistics, "%", "daylight.statistics.copy");
            }
            ViewsManager views = SyrarixData.AnalysisManagerCollection.ViewsManager;
            if (views.Toggle.Active && views.MultipleMode.Active && views.LatestStatistics != null)
            {
                return new HudStatsContext(
                    views.LatestStatistics,
                    views.LineOfSightMode.Active ? string.Empty : "%",
                    "views.statistics.copy");
            }
            if (earthworks.Toggle.Active && earthworks.LatestStatistics != null)
            {
                // The earthworks header is the current unit system's abbreviation with surrounding
                // whitespace trimmed.
                return new HudStatsContext(earthworks.LatestStatistics, Units.GetUnitAbbreviation(SyrarixData.GlobalSettings.UnitSystem.Unit).Trim(), "earthworks.expander.statistics.copy");
            }
            if (stormwater.Toggle.Active && stormwater.LatestStatistics != null)
            {
                return new HudStatsContext(stormwater.LatestStatistics, GetStormwaterStatsHeaderLabel(stormwater), "stormwater.statistics.copy");
            }
            return null;
        }

        /// <summary>
        /// Comfort mode shows no unit, speedup shows "x", and anything else shows "m/s".
        /// </summary>
        private static string GetWindStatsHeaderLabel(IWindManager manager)
        {
            return manager.WindComfortMode.Active ? string.Empty
                : (manager.SpeedupMode.Active ? "x" : "m/s");
        }

        private static string GetMicroclimateStatsVariantKey()
        {
            return "wind:utci";
        }

        /// <summary>
        /// Comfort mode wins over speedup. "wind:nen-safety" requires both the standard value 2 and
        /// NenSafetyMode; otherwise comfort gives "wind:comfort". Speedup also needs streamlines
        /// off, and every other case falls back to "wind:velocity".
        /// </summary>
        private static string GetWindStatsVariantKey(IWindManager manager)
        {
            if (manager.WindComfortMode.Active)
            {
                return (int)manager.ComfortStandardToggle.CurrentValue == 2 && manager.NenSafetyMode.Active
                    ? "wind:nen-safety"
                    : "wind:comfort";
            }
            if (manager.SpeedupMode.Active && !manager.StreamlinesMode.Active)
            {
                return "wind:speedup";
            }
            return "wind:velocity";
        }

        /// <summary>
        /// Shadow and planting modes show no unit. Otherwise hours are shown unless energy mode is
        /// on.
        /// </summary>
        private static string GetSunlightStatsHeaderLabel(ISunlightManager manager)
        {
            if (manager.ShadowMode.Active)
            {
                return string.Empty;
            }
            if (manager.PlantingMode.Active)
            {
                return string.Empty;
            }
            if (!manager.EnergyMode.Active)
            {
                return "hours";
            }
            return "kWh/m²";
        }

        /// <summary>
        /// Precedence is shadow, then planting, then season, then plain; season and plain split on
        /// energy mode. Example: season with energy gives "sunlight:season:energy".
        /// </summary>
        private static string GetSunlightStatsVariantKey(ISunlightManager manager)
        {
            if (manager.ShadowMode.Active)
            {
                return manager.MultipleColorsMode.Active ? "sunlight:shadow:dual" : "sunlight:shadow:single";
            }
            if (manager.PlantingMode.Active)
            {
                return "sunlight:planting";
            }
            if (manager.SeasonMode.Active)
            {
                return manager.EnergyMode.Active ? "sunlight:season:energy" : "sunlight:season:hours";
            }
            return manager.EnergyMode.Active ? "sunlight:energy" : "sunlight:hours";
        }

        /// <summary>
        /// Flowlines or velocity mode report "m/s"; any other stormwater mode reports "mm".
        /// </summary>
        private static string GetStormwaterStatsHeaderLabel(syrarix.StormwaterManager manager)
        {
            return manager.FlowlinesMode.Active || manager.VelocityMode.Active ? "m/s" : "mm";
        }
    }
}
