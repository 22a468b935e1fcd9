/*
 * Exposes windowing, HUD, popup, frame-clock and GPU-presentation internals to tests as static
 * members. Most members forward a single call to a test hook on SyrarixPanel or SyrarixPopup, or
 * to GpuDiagnostics, and keep no state of their own. Properties call through on every read, so
 * each value reflects the moment it is read. SetHostThickness and FailNextHudPresent run several
 * steps in sequence, and the counter properties read 64-bit fields with Interlocked.Read. Several
 * controls come in on/off pairs, such as Mark/Reset composition hosting, Freeze/Unfreeze insets
 * and the timer-pacing flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Threading;
using syrarix.Data;
using syrarix.UI.Core;
using syrarix.UI.Gpu;
namespace syrarix.UI;

/// <summary>
/// Test seam for the flexible windowing shell. Observation (free panel
/// identity) and mutation (spawn via the existing own-surface placeholder
/// contract, dock, merge, undock into a fresh host) go through these statics
/// so the registry integration test drives exactly the production paths.
/// </summary>
internal static class WindowingTestApi
{
    /// <summary>
    /// HRESULT codes for FailNextHudPresent. unchecked turns these hex values, which exceed
    /// int.MaxValue, into the negative ints that HRESULTs are stored as.
    /// </summary>
    public const int DxgiErrorDeviceRemoved = unchecked((int)0x887A0005);
    public const int DxgiErrorInvalidCall = unchecked((int)0x887A0001);
    /// <summary>
    /// Two distinct negative sentinels, so a pending probe and an unavailable one can be told apart
    /// in a TryCompleteGpuLagProbe result.
    /// </summary>
    public const double GpuLagProbePending = -1.0;
    public const double GpuLagProbeUnavailable = -2.0;

    /// <summary>
    /// Reads the feature flag on each access. None of the other members here consult it.
    /// </summary>
    public static bool IsEnabled => FeatureFlags.FlexibleWindowingEnabled;

    /// <summary>
    /// Each read calls into SyrarixPanel again rather than caching the list.
    /// </summary>
    public static IReadOnlyList<DockablePanel> FreePanels => SyrarixPanel.GetWindowingFreePanelsForTests();

    public static IReadOnlyList<DockHostPanel> HudHosts => SyrarixPanel.GetWindowingHudHostsForTests();

    /// <summary>
    /// Read from MainUI on each access.
    /// </summary>
    public static MainWindowingShell MainShell => MainUI.WindowingShell;

    public static DockablePanel SpawnFreePanel() => SyrarixPanel.SpawnWindowingPlaceholderForTests();

    /// <summary>
    /// Edge docks and merges commit through a separate SyrarixPanel hook for each target: HUD edge,
    /// HUD host merge, and main-window edge.
    /// </summary>
    public static void DockToHudEdge(DockablePanel panel, PlaceholderDock edge) =>
        SyrarixPanel.CommitWindowingHudEdgeForTests(panel, edge);

    /// <summary>
    /// insertIndex and orientation pass straight through, and their range is not checked here.
    /// </summary>
    public static void MergeIntoHudHost(
        DockablePanel panel,
        DockHostPanel host,
        int insertIndex,
        SplitOrientation orientation) =>
        SyrarixPanel.CommitWindowingHudMergeForTests(panel, host, insertIndex, orientation);

    public static void DockToMainEdge(DockablePanel panel, PlaceholderDock edge) =>
        SyrarixPanel.CommitWindowingMainEdgeForTests(panel, edge);

    /// <summary>
    /// Takes only the panel, so where it ends up is decided by SyrarixPanel.
    /// </summary>
    public static void Undock(DockablePanel panel) =>
        SyrarixPanel.ExtractWindowingAreaForTests(panel);

    /// <summary>
    /// Mutates a host's slot thickness as a grip drag does, then runs the same
    /// sync-and-layout path host-grip drag-end uses.
    /// </summary>
    public static void SetHostThickness(DockHostPanel host, float thickness)
    {
        // The host value is written first, and it is not clamped here.
        host.Thickness = thickness;
        // Copies the host's thickness into its docked area, so the layout requested next sees the
        // same value on both.
        host.SyncAreaDockThicknessFromHost();
        SyrarixPanel.RequestWindowingLayoutForTests();
    }

    public static SizeF GetHudViewportSize() => SyrarixPanel.GetHudViewportSizeForTests();

    /// <summary>
    /// Drop-zone hint visibility, plus separate hint lists for the main window and the HUD.
    /// </summary>
    public static bool DropZoneHintsVisible => SyrarixPanel.AreWindowingDropZoneHintsVisibleForTests();

    public static IReadOnlyList<DockDropZoneHint> MainDropZoneHints => SyrarixPanel.GetMainDropZoneHintsForTests();

    public static IReadOnlyList<DockDropZoneHint> HudDropZoneHints => SyrarixPanel.GetHudDropZoneHintsForTests();

    /// <summary>
    /// The same layout request that SetHostThickness ends with, without changing any value.
    /// </summary>
    public static void RequestLayout() => SyrarixPanel.RequestWindowingLayoutForTests();

    /// <summary>
    /// stepSeconds defaults to one 60 Hz frame, 1/60 ≈ 0.0167 s.
    /// </summary>
    public static void PumpAnimations(TimeSpan duration, float stepSeconds = 1f / 60f) =>
        SyrarixPanel.PumpWindowingAnimationsForTests(duration, stepSeconds);

    public static RectangleF GetHudSidebarBounds() => SyrarixPanel.GetHudSidebarBoundsForTests();

    /// <summary>Shell chrome insets currently being drawn.</summary>
    public static (float Top, float Left, float Right, float Bottom) GetDisplayedDockInsets() =>
        SyrarixPanel.GetDisplayedWindowingDockInsetsForTests();

    /// <summary>Committed shell chrome insets.</summary>
    public static (float Top, float Left, float Right, float Bottom) GetCommittedDockInsets() =>
        SyrarixPanel.GetCommittedWindowingDockInsetsForTests();

    /// <summary>Committed HUD sidebar x position.</summary>
    public static float GetHudSidebarCommittedX() => SyrarixPanel.GetHudSidebarCommittedXForTests();

    /// <summary>
    /// Reports whether an inset animation is currently in progress.
    /// </summary>
    public static bool IsInsetAnimating => SyrarixPanel.IsWindowingInsetAnimatingForTests();

    public static bool IsFoldHideActive => SyrarixPanel.IsFoldHideActiveForTests();

    /// <summary>
    /// Insights, Edit and Assets each have an open call, a close call, a window getter and a
    /// last-dock-surface getter, each forwarded one-to-one.
    /// </summary>
    public static DockablePanel InsightsWindow => SyrarixPanel.GetInsightsWindowForTests();

    /// <summary>Whether a HUD-local point hits interactive UI.</summary>
    public static bool HudContainsInteractivePoint(PointF point) => SyrarixPanel.HudContainsInteractivePointForTests(point);

    /// <summary>HUD presentation generation.</summary>
    public static long HudRenderedFrameVersion => SyrarixPanel.GetHudRenderedFrameVersionForTests();

    public static void OpenInsights() => SyrarixPanel.OpenInsightsForTests();

    public static void CloseInsights() => SyrarixPanel.CloseInsightsForTests();

    public static void OpenEdit() => SyrarixPanel.OpenEditForTests();

    public static void CloseEdit() => SyrarixPanel.CloseEditForTests();

    public static DockablePanel EditWindow => SyrarixPanel.GetEditWindowForTests();

    public static DockDropSurface EditLastDockSurface => SyrarixPanel.GetEditLastDockSurfaceForTests();

    public static DockDropSurface InsightsLastDockSurface => SyrarixPanel.GetInsightsLastDockSurfaceForTests();

    public static void OpenAssets() => SyrarixPanel.OpenAssetsForTests();

    public static void CloseAssets() => SyrarixPanel.CloseAssetsForTests();

    public static DockablePanel AssetsWindow => SyrarixPanel.GetAssetsWindowForTests();

    public static DockDropSurface AssetsLastDockSurface => SyrarixPanel.GetAssetsLastDockSurfaceForTests();

    /// <summary>
    /// The HUD fault toggles here, present suppression and dropped compositor publish, each take a
    /// bool, so passing false turns each one off again.
    /// </summary>
    public static void SetHudGpuPresentSuppressed(bool suppressed) =>
        SyrarixPanel.SetHudGpuPresentSuppressedForTests(suppressed);

    public static void ClearHudTestFaults() => SyrarixPanel.ClearHudTestFaultsForTests();

    public static void PulseRhinoMainWindowMoveSize() =>
        SyrarixPanel.PulseRhinoMainWindowMoveSizeForTests();

    public static void RecreateHudGpuPresentation() =>
        SyrarixPanel.RecreateHudGpuPresentationForTests();

    public static void SetHudCompositorPublishDropped(bool dropped) =>
        SyrarixPanel.SetHudCompositorPublishDroppedForTests(dropped);

    public static void FinishInsightsFoldHideNow() => SyrarixPanel.FinishInsightsFoldHideNowForTests();

    /// <summary>
    /// Frozen displayed insets stay frozen until UnfreezeDisplayedChromeInsets is called.
    /// </summary>
    public static void FreezeDisplayedChromeInsets() => SyrarixPanel.FreezeDisplayedChromeInsetsForTests();

    public static void UnfreezeDisplayedChromeInsets() => SyrarixPanel.UnfreezeDisplayedChromeInsetsForTests();

    public static bool HasPendingPresentationHandoff => SyrarixPanel.HasWindowingPresentationHandoffForTests();

    /// <summary>Restores a clean windowing state between probes.</summary>
    public static void ResetState() => SyrarixPanel.ResetWindowingStateForTests();

    // --- Z-order probes: which WPF Popup owns each surface ---

    public static SyrarixPopup HudOverlayPopup => SyrarixPanel.GetHudOverlayPopupForTests();

    /// <summary>
    /// Popup that hosts free windowing panels. Compare it with HudOverlayPopup and
    /// DesktopOverlayPopup when checking which popup owns a surface.
    /// </summary>
    public static SyrarixPopup FreeHostPopup => SyrarixPanel.GetWindowingFreePopupForTests();

    public static SyrarixPopup DesktopOverlayPopup => SyrarixPanel.GetDesktopOverlayPopupForTests();

    public static bool ShowScreenPopup() => SyrarixPanel.ShowScreenPopupForTests();

    /// <summary>
    /// Calls the production dismiss method directly with false, not a ForTests hook.
    /// </summary>
    public static void DismissScreenPopups() => SyrarixPanel.DismissScreenPopups(false);

    /// <summary>
    /// Read from a static property on SyrarixPopup.
    /// </summary>
    public static bool CompositionHostingAvailable =>
        SyrarixPopup.CompositionHostingAvailable;

    public static void RebuildOverlaySurfaces() => SyrarixPanel.RebuildOverlaySurfacesForTests();

    /// <summary>Restores composition hosting after MarkCompositionHostingFailed.</summary>
    public static void ResetCompositionHosting() => SyrarixPopup.ResetCompositionHostingForTests();

    /// <summary>
    /// Call ResetCompositionHosting afterwards to restore hosting for later probes.
    /// </summary>
    public static void MarkCompositionHostingFailed() =>
        SyrarixPopup.MarkCompositionHostingFailedForTests();

    /// <summary>
    /// Sets the presenter's failure code, for example DxgiErrorDeviceRemoved, then forces a layout
    /// of the HUD content at the popup's current size. With no popup, or a closed one, it returns
    /// before setting anything, so no fault is left set.
    /// </summary>
    public static void FailNextHudPresent(int hresult)
    {
        var popup = HudOverlayPopup;
        if (popup == null || popup.IsClosed)
        {
            return;
        }

        // The code is set before ForceLayout, so it is already in place for any present that the
        // layout leads to.
        SyrarixDCompPresenter.FailNextPresentWithCodeForTests = hresult;
        // ActualWidth and ActualHeight are WPF doubles, narrowed to float for SizeF.
        popup.SkiaContent.ForceLayout(new System.Drawing.SizeF(
            (float)popup.ActualWidth,
            (float)popup.ActualHeight));
    }

    public static void SimulateSessionUnlockRebuild() => SyrarixPanel.SimulateSessionUnlockRebuildForTests();

    /// <summary>
    /// When enabled, WaitForCompositorFrame skips both the compositor clock and DwmFlush and paces
    /// only with its 60 Hz sleep. The static flag stays set until it is set back to false.
    /// </summary>
    public static void SetFrameClockTimerPacing(bool enabled)
    {
        SkiaFrameClock.ForceTimerPacingForTests = enabled;
    }

    /// <summary>
    /// Interlocked.Read gives an untorn 64-bit read, even in a 32-bit process, while the frame
    /// clock increments these fields on other threads.
    /// </summary>
    public static long FrameClockTickCount => Interlocked.Read(ref SkiaFrameClock.TickCount);

    /// <summary>
    /// Counts pacer waits that went down the timer path: the composition waits failed, timed out,
    /// were skipped, or returned in under 1 ms.
    /// </summary>
    public static long FrameClockTimerPacedTickCount =>
        Interlocked.Read(ref SkiaFrameClock.TimerPacedTickCount);

    /// <summary>
    /// Presenter counters, read atomically in the same way as the frame-clock counters.
    /// </summary>
    public static long DCompSurfaceResizeCount => Interlocked.Read(ref SyrarixDCompPresenter.SurfaceResizeCount);

    public static long DCompRenderCount => Interlocked.Read(ref SyrarixDCompPresenter.RenderCount);

    public static long DCompPresentCount => Interlocked.Read(ref SyrarixDCompPresenter.PresentCount);

    public static long DCompPresentSkipCount => Interlocked.Read(ref SyrarixDCompPresenter.PresentSkipCount);

    public static long DCompPresentFailureCount => Interlocked.Read(ref SyrarixDCompPresenter.PresentFailureCount);

    public static long DCompSkippedRenderCount => Interlocked.Read(ref SyrarixDCompPresenter.SkippedRenderCount);

    public static long DCompStuckFenceCount => Interlocked.Read(ref SyrarixDCompPresenter.StuckFenceCount);

    public static long DCompPressureSkipCount => Interlocked.Read(ref SyrarixDCompPresenter.PressureSkipCount);

    /// <summary>
    /// A double property, read directly rather than through Interlocked.Read.
    /// </summary>
    public static double DCompObservedGpuLagMs => SyrarixDCompPresenter.ObservedGpuLagMs;

    public static long VideoMemoryHeadroomDeclineCount =>
        Interlocked.Read(ref GpuDiagnostics.HeadroomDeclineCount);

    /// <summary>Probe counters for the WPF hover contract.</summary>
    public static long ScreenTooltipShowCount => Interlocked.Read(ref SyrarixPanel.ScreenTooltipShowCountForTests);

    /// <summary>
    /// Show/hide and enter/leave counters come in pairs. Each is a separate field read atomically
    /// on its own, so the two reads of a pair are not taken at the same instant.
    /// </summary>
    public static long ScreenTooltipHideCount => Interlocked.Read(ref SyrarixPanel.ScreenTooltipHideCountForTests);

    public static long WpfMouseEnterCount => Interlocked.Read(ref SyrarixSkiaControl.WpfMouseEnterCountForTests);

    public static long WpfMouseLeaveCount => Interlocked.Read(ref SyrarixSkiaControl.WpfMouseLeaveCountForTests);

    public static GpuDiagnostics.VideoMemorySample? QueryVideoMemory() => GpuDiagnostics.TryQueryVideoMemory();

    /// <summary>
    /// BeginGpuLagProbe starts a probe, and TryCompleteGpuLagProbe reads its result, which can be
    /// compared against GpuLagProbePending and GpuLagProbeUnavailable.
    /// </summary>
    public static bool BeginGpuLagProbe() => GpuDiagnostics.BeginGpuLagProbe();

    public static double TryCompleteGpuLagProbe() => GpuDiagnostics.TryCompleteGpuLagProbe();
}
