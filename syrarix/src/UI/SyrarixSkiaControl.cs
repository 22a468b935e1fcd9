/*
 * Hosts a retained-mode Skia panel tree inside a WPF UserControl and drives its layout, rendering,
 * presentation and input. The constructor builds or takes a Core.Panel and wires its redraw,
 * layout, animation, cursor, popup and drag callbacks back into this control. Those callbacks set
 * the _needsLayout and _needsRender flags and hook a shared frame clock, whose OnFrameClockTick
 * runs any pending layout and then RenderIfNeeded. RenderIfNeeded asks the active presenter
 * (DComp, D3DImage or CPU readback) to rasterize through Render, optionally limited to merged
 * dirty pixel rectangles, and tracks frame versions so RequestPresentationCommit callers learn
 * through FramePresented when a frame reaches the screen. Process-wide flags demote the presenter
 * choice after failures, and while a simulation refresh runs, non-interactive presents are batched
 * on a shared one-second timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using syrarix.Data;
using syrarix.UI.Core;
using syrarix.UI.Gpu;
using Rhino;
using SkiaSharp;
using HudOverlayPanel = syrarix.UI.HudOverlayPanel;
using Point = System.Windows.Point;
using Color = System.Drawing.Color;
using Brushes = System.Windows.Media.Brushes;
using MouseButton = syrarix.UI.Core.MouseButton;
using CursorType = syrarix.UI.Core.CursorType;
using GradientStop = syrarix.Data.GradientStop;

namespace syrarix.UI;

/// <summary>
/// Owns one Panel at a time, replaceable through ReplacePanel and disposed on teardown, and one
/// presenter at a time. Most entry points re-post themselves to the dispatcher when called from
/// another thread, so instance fields are read and written on the UI thread. The static presenter
/// flags are ints touched only through Interlocked, which lets presenter failure events raised on
/// other threads update them.
/// </summary>
public class SyrarixSkiaControl : UserControl
{
    /// <summary>
    /// Set once D3DImage presentation has failed; later controls start on the readback path.
    /// </summary>
    private static int _d3dImagePresentationDisabledForProcess;
    /// <summary>
    /// Set to 1 by OnGpuPresentationFailed once _dcompPresentationFailureCount reaches 2. From then
    /// on CanUseDCompPresenter returns false for every control in the process, and
    /// IsCompositionOverlayHostingAvailable reports false.
    /// </summary>
    private static int _dcompPresentationDisabledForProcess;
    /// <summary>
    /// Counts DComp presentation failures that happened outside a composition host, summed over all
    /// controls. Only ResetCompositionPresentationForTests sets it back to zero.
    /// </summary>
    private static int _dcompPresentationFailureCount;
    /// <summary>
    /// Set by HandleCompositionHostFailure when a composition host cannot be served; it makes
    /// IsCompositionOverlayHostingAvailable false but does not by itself stop DComp for ordinary
    /// windows.
    /// </summary>
    private static int _compositionOverlayHostingDisabledForProcess;

    /// <summary>
    /// The presenter cast to FrameworkElement and placed in Content; null between disposing one
    /// presenter and creating the next.
    /// </summary>
    private FrameworkElement? _skControl;
    /// <summary>
    /// Active presenter, or null before OnLoaded succeeds, after teardown, or when every presenter
    /// kind failed to construct. Many paths check it to decide between rendering now and only
    /// clearing the render flag.
    /// </summary>
    private ISyrarixGpuPresenter? _gpuRenderControl;
    /// <summary>
    /// Set after this control's DComp presenter fails outside a composition host, so the next
    /// TryInitializePreferredPresenter skips DComp for this control even while the process-wide
    /// count is still below 2.
    /// </summary>
    private bool _dcompDisabledForThisControl;

    /// <summary>
    /// Incremented once for each RenderFrame result that reports Rendered; exposed as
    /// RenderedFrameVersion.
    /// </summary>
    private long _renderedFrameVersion;
    /// <summary>
    /// Version of the newest rasterized frame that has not yet been reported as presented; 0 means
    /// nothing is waiting. A present consumes it and fires FramePresented with that number.
    /// </summary>
    private long _unpublishedFrameVersion;
    /// <summary>
    /// Highest frame version a RequestPresentationCommit caller is waiting for. Example: with
    /// _renderedFrameVersion at 5, a request raises this to 6; the commit stays pending until frame
    /// 6 is rendered and presented, which lifts _lastCommittedPresentedVersion to 6.
    /// </summary>
    private long _presentationCommitUntilVersion;
    /// <summary>
    /// Only grows (updated with Math.Max), so a present of an older version cannot make an earlier
    /// commit look pending again.
    /// </summary>
    private long _lastCommittedPresentedVersion;
    public event EventHandler<FramePresentedEventArgs>? FramePresented;

    /// <summary>
    /// True while this control is registered with SkiaFrameClock; every Hook and Unhook call pairs
    /// with a change of this flag.
    /// </summary>
    private bool _isRenderingHooked;
    private readonly DispatcherTimer _resizeDebounceTimer;

    /// <summary>
    /// Set on a left button down that falls within the system double-click time and distance of the
    /// previous click; the matching button up then reports a double click instead of a click.
    /// </summary>
    private bool _pendingDoubleClick;
    private Point _lastDownPosition;
    private int _lastUpTimestamp;

    /// <summary>
    /// One cached delegate, so the instance handed to the panel through PropagateNeedsLayout is the
    /// same one RequestLayout re-posts from other threads.
    /// </summary>
    private Action? _layoutAction;
    /// <summary>
    /// True only while Panel.Measure and Panel.Arrange run inside LayoutUpdate. During that window
    /// InvalidateSkiaVisual only records dirty rectangles and RequestLayout is ignored, so layout
    /// cannot schedule itself again.
    /// </summary>
    private bool _isInLayout;
    /// <summary>
    /// Starts true so the first frame is drawn in full. RequestFullRender sets it and
    /// TakeDirtyPixelRects clears it when the frame's dirty set is consumed.
    /// </summary>
    private bool _fullRenderRequested = true;
    /// <summary>
    /// Dirty areas in device-independent units, already inflated and clipped by TrackDirtyRect.
    /// More than 64 entries collapse into a full render.
    /// </summary>
    private readonly List<RectangleF> _dirtyLogicalRects = new();
    /// <summary>
    /// Kept so a presenter created later by TryInitializeGpuControl gets the same opacity.
    /// </summary>
    private double _presentationOpacity = 1.0;

    private bool _needsLayout;
    /// <summary>
    /// A render is owed. Only one Background-priority RenderIfNeeded is posted per false-to-true
    /// change, so repeated invalidations coalesce into one frame.
    /// </summary>
    private bool _needsRender;
    /// <summary>
    /// Content changed and must be rasterized again, as opposed to only re-presenting the last
    /// frame; it becomes the hadDirtyContent argument of RenderFrame.
    /// </summary>
    private bool _renderContentDirty;
    /// <summary>
    /// With _syncedHostBackground, caches the last color SyncHostBackground applied so unchanged
    /// colors skip brush creation and full renders. Clearing it forces the next sync to reapply.
    /// </summary>
    private bool _hasSyncedHostBackground;
    private SKColor _syncedHostBackground;
    /// <summary>
    /// Re-runs RenderIfNeeded after a presenter reports NeedsRetry or RetainDirtyFrame. Background
    /// priority keeps these retries behind input and layout work.
    /// </summary>
    private readonly DispatcherTimer _renderRetryTimer;

    /// <summary>
    /// Floating editors keyed by popup id. The id lets a repeated request focus the existing
    /// editor, and a hide request close it.
    /// </summary>
    private readonly Dictionary<Guid, DockablePanel> _resizableEditors = new();

    /// <summary>
    /// Gradient drags carry only a random token under this format, and the preset stays in the
    /// static field below. A drop is accepted only when its token equals _gradientDragToken, so
    /// data from outside this process or from an earlier drag is rejected.
    /// </summary>
    private const string GradientDragFormat = "syrarix.GradientPreset";
    private static string? _gradientDragToken;
    private static GradientBinding? _gradientDragPreset;

    /// <summary>
    /// Returns the system double-click interval in milliseconds, compared against
    /// MouseButtonEventArgs.Timestamp differences.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetDoubleClickTime")]
    private static extern uint GetDoubleClickTime();

    [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
    private static extern int GetSystemMetrics(int nIndex);

    /// <summary>
    /// Translates a virtual key and keyboard state into text for the active keyboard layout; a
    /// negative return marks a dead key.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "ToUnicode")]
    private static extern int ToUnicode(uint wVirtKey, uint wScanCode, byte[] lpKeyState, [Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pwszBuff, int cchBuff, uint wFlags);

    [DllImport("user32.dll", EntryPoint = "GetKeyboardState")]
    private static extern bool GetKeyboardState(byte[] lpKeyState);

    /// <summary>
    /// Used with map type 0 to turn a virtual key into the scan code ToUnicode expects.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "MapVirtualKey")]
    private static extern uint MapVirtualKey(uint uCode, uint uMapType);

    /// <summary>
    /// Win32 metric indexes for the width and height of the double-click rectangle;
    /// OnMouseLeftButtonDown halves them to get the allowed distance either way.
    /// </summary>
    private const int SM_CXDOUBLECLK = 36;
    private const int SM_CYDOUBLECLK = 37;
    /// <summary>
    /// Dirty pixel rectangles closer than 8 pixels are merged. Otherwise they merge only when their
    /// bounding union is at most 15% larger than their summed areas; see ShouldMergeDirtyRects for
    /// a worked case.
    /// </summary>
    private const int DirtyRectMergePaddingPixels = 8;
    private const double DirtyRectMergeAreaRatio = 1.15;
    /// <summary>
    /// Read once when the type is initialized, so changing the environment variable later in the
    /// process has no effect.
    /// </summary>
    private static readonly bool DCompDisabledByEnvironment = IsDCompDisabledByEnvironment();

    /// <summary>
    /// Reported false when DComp is disabled by environment or process flag, or after a composition
    /// host failure.
    /// </summary>
    internal static bool IsCompositionOverlayHostingAvailable =>
        !DCompDisabledByEnvironment &&
        Interlocked.CompareExchange(ref _dcompPresentationDisabledForProcess, 0, 0) == 0 &&
        Interlocked.CompareExchange(ref _compositionOverlayHostingDisabledForProcess, 0, 0) == 0;

    internal static bool IsDCompPresenterAvailableForTests =>
        !DCompDisabledByEnvironment &&
        Interlocked.CompareExchange(ref _dcompPresentationDisabledForProcess, 0, 0) == 0;

    /// <summary>
    /// Returns all process-wide composition state to its starting values. The D3DImage flag is not
    /// touched here.
    /// </summary>
    internal static void ResetCompositionPresentationForTests()
    {
        Interlocked.Exchange(ref _compositionOverlayHostingDisabledForProcess, 0);
        Interlocked.Exchange(ref _dcompPresentationDisabledForProcess, 0);
        Interlocked.Exchange(ref _dcompPresentationFailureCount, 0);

        // Clear the presenter's fault-injection flag too so it cannot leak into later tests.
        SyrarixDCompPresenter.FailPresentationInitForTests = false;
    }

    /// <summary>
    /// "d3dimage" or "legacy", in any letter case, turns DComp off; any other value, or no
    /// variable, leaves it available.
    /// </summary>
    private static bool IsDCompDisabledByEnvironment()
    {
        var presenterPolicy = Environment.GetEnvironmentVariable("SYRARIX_PANEL_PRESENTER");
        return string.Equals(presenterPolicy, "d3dimage", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(presenterPolicy, "legacy", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// When set, CanUseDCompPresenter returns false unless a composition host is present, which is
    /// checked earlier in that method.
    /// </summary>
    internal static bool ForceLegacyPresenterForTests { get; set; }

    internal bool UsesHwndPresenterForTests => _gpuRenderControl is SyrarixDCompPresenter;
    internal SyrarixDCompPresenter? DCompPresenterForTests =>
        _gpuRenderControl as SyrarixDCompPresenter;

    /// <summary>
    /// Type name of the active presenter, or "none".
    /// </summary>
    internal string PresenterKindForTests => _gpuRenderControl?.GetType().Name ?? "none";
    internal int PresenterInstanceIdForTests =>
        _gpuRenderControl is null ? 0 : RuntimeHelpers.GetHashCode(_gpuRenderControl);

    internal bool PresentsWithAlphaForTests =>
        _gpuRenderControl is SyrarixDCompPresenter presenter && presenter.PresentsWithAlpha;
    internal bool IsPresenterResizePendingForTests =>
        _gpuRenderControl is SyrarixDCompPresenter presenter &&
        presenter.IsResizePendingForTests;

    /// <summary>
    /// Returns false with a null bitmap when there is no presenter; otherwise the presenter's
    /// capture decides.
    /// </summary>
    internal bool TryCapturePresentedFrame(out SKBitmap? bitmap)
    {
        bitmap = null;
        return _gpuRenderControl is { } presenter && presenter.TryCaptureFrame(out bitmap);
    }

    /// <summary>
    /// One-line summary of every flag that steers presenter selection, including whether the
    /// session is remote.
    /// </summary>
    internal static string DescribePresenterPolicy() =>
        $"dcompEnvDisabled={DCompDisabledByEnvironment}, " +
        $"dcompProcessDisabled={Interlocked.CompareExchange(ref _dcompPresentationDisabledForProcess, 0, 0) != 0}, " +
        $"dcompFailures={Interlocked.CompareExchange(ref _dcompPresentationFailureCount, 0, 0)}, " +
        $"overlayHostingDisabled={Interlocked.CompareExchange(ref _compositionOverlayHostingDisabledForProcess, 0, 0) != 0}, " +
        $"d3dImageProcessDisabled={IsD3DImagePresentationDisabledForProcess()}, " +
        $"remoteSession={System.Windows.Forms.SystemInformation.TerminalServerSession}";

    /// <summary>
    /// Suppress without Pretend makes RenderIfNeeded return at once. Pretend makes every call
    /// behave as a successful present without touching the presenter.
    /// </summary>
    internal static bool SuppressGpuPresentForTests { get; set; }
    internal static bool PretendPresentsSucceededForTests { get; set; }

    internal static bool SimulateBusyGpuZeroTimeoutForTests
    {
        get => SyrarixD3DImageControl.SimulateBusyGpuZeroTimeoutForTests;
        set => SyrarixD3DImageControl.SimulateBusyGpuZeroTimeoutForTests = value;
    }

    /// <summary>
    /// Null only after teardown and until OnLoaded rebuilds it from MainUiPanelFactory.
    /// </summary>
    public Core.Panel? Panel { get; private set; }

    /// <summary>
    /// Takes a caller-supplied panel or builds the default one, then connects every panel callback
    /// to this control before the first layout. The OffscreenSurfaces hooks are installed only when
    /// unset, so the first control created in the process supplies them and later controls leave
    /// them alone.
    /// </summary>
    public SyrarixSkiaControl(Core.Panel? customPanel = null)
    {
        if (OffscreenSurfaces.Factory == null)
            OffscreenSurfaces.Factory = SkiaGpuContext.CreateCompatibleOffscreen;
        if (OffscreenSurfaces.GpuPassActive == null)
            OffscreenSurfaces.GpuPassActive = () => SkiaGpuContext.IsRenderPassActive;

        Panel = customPanel ?? MainUiPanelFactory.Build();

        Background = Brushes.Transparent;
        Focusable = true;
        FocusVisualStyle = null;

        // Each SizeChanged restarts this 100 ms timer, so a drag-resize lays out once, 100 ms
        // after the last size change.
        _resizeDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.1) };
        _resizeDebounceTimer.Tick += OnResizeTimerElapsed;
        // Starts at 16 ms. ScheduleRenderRetry switches it to 33 ms while AnimationManager reports
        // degraded rendering.
        _renderRetryTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _renderRetryTimer.Tick += OnRenderRetryTimerTick;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        SizeChanged += OnSizeChanged;
        AllowDrop = true;
        MouseMove += OnMouseMove;
        MouseEnter += OnMouseEnter;
        MouseLeave += OnMouseLeave;
        MouseLeftButtonDown += OnMouseLeftButtonDown;
        MouseLeftButtonUp += OnMouseLeftButtonUp;
        MouseRightButtonUp += OnMouseRightButtonUp;
        MouseWheel += OnMouseWheel;
        KeyDown += OnKeyDown;
        TextInput += OnTextInput;
        LostFocus += OnNativeControlLostFocus;
        LostKeyboardFocus += OnNativeControlLostKeyboardFocus;
        IsKeyboardFocusWithinChanged += OnKeyboardFocusWithinChanged;
        LostMouseCapture += OnNativeControlLostMouseCapture;

        // Both redraw callbacks route into InvalidateSkiaVisual: the parameterless one means the
        // whole surface, the rectangle one a dirty region.
        Panel.PopupRequested += OnPopupRequested;
        Panel.PopupHideRequested += OnPopupHideRequested;
        Panel.NeedsRedraw = InvalidateSkiaVisual;
        Panel.NeedsRedrawRect = InvalidateSkiaVisual;
        Panel.NeedsAnimation = HookRenderingIfNeeded;
        Panel.PropagateAnimationHandlers(InvalidateSkiaVisual, HookRenderingIfNeeded);
        Panel.PropagateDirtyRegionHandler(InvalidateSkiaVisual);
        Panel.PropagateCursorChanged(OnCursorChanged);
        Panel.PropagateAssetDragStarted(OnAssetDragStarted);
        // Created before PropagateNeedsLayout so the panel tree gets the same instance
        // RequestLayout re-posts.
        _layoutAction = GetLayoutAction();
        Panel.PropagateNeedsLayout(_layoutAction);
        // Applies the panel's background to the WPF Background right away, before any presenter
        // exists.
        SyncHostBackground();
    }

    /// <summary>
    /// Off by default; while false, every invalidation becomes a full render and
    /// TakeDirtyPixelRects returns null.
    /// </summary>
    public bool EnableDirtyRectRendering { get; set; }

    /// <summary>
    /// Asks for the next frame to be rendered in full and published with the short interaction
    /// timeout, and keeps the frame clock running until a frame at least one version newer than the
    /// current one has been presented. Calls from other threads are re-posted unless the dispatcher
    /// is shutting down.
    /// </summary>
    public void RequestPresentationCommit()
    {
        if (!Dispatcher.CheckAccess())
        {
            if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                Dispatcher.BeginInvoke(RequestPresentationCommit);
            return;
        }

        RequestFullRender();
        _needsRender = true;
        _renderContentDirty = true;
        // Math.Max keeps an earlier, higher target when requests overlap, so a new request can
        // only extend the wait.
        _presentationCommitUntilVersion = Math.Max(
            _presentationCommitUntilVersion,
            _renderedFrameVersion + 1);
        HookRenderingIfNeeded();
    }

    /// <summary>
    /// True from a RequestPresentationCommit until a presented frame reaches the requested version;
    /// it shortens the present timeout, overrides simulation deferral and keeps the frame clock
    /// hooked.
    /// </summary>
    private bool HasPendingPresentationCommit =>
        _presentationCommitUntilVersion > _lastCommittedPresentedVersion;

    /// <summary>
    /// Lays out synchronously with the actual size or the given override. With a presenter it then
    /// renders in full right away; without one there is nothing to draw into, so the render flag is
    /// dropped.
    /// </summary>
    public void ForceLayout(SizeF? sizeOverride = null)
    {
        LayoutUpdate(sizeOverride);

        if (_gpuRenderControl is not null)
        {
            RequestFullRender();
            _needsRender = true;
            _renderContentDirty = true;
            RenderIfNeeded();
        }
        else
        {
            _needsRender = false;
            InvalidateSkiaVisual();
        }
    }

    /// <summary>
    /// WPF raises Loaded again after rehosting, so this resets the teardown state and stops any
    /// pending teardown. It rebuilds a panel if teardown removed it and creates a presenter if
    /// Content was cleared. A rebuilt panel comes from MainUiPanelFactory, not from the panel
    /// passed to the constructor.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (StutterTrace.Enabled)
            StutterTrace.Emit("skia.loaded", 0, _gpuRenderControl?.GetType().Name ?? "none");
        _tornDown = false;
        CancelTeardownGrace();
        // Loaded normally means "rebind to the panel and rebuild if needed".
        try
        {
            if (Panel is null)
                ReplacePanel(MainUiPanelFactory.Build());
            if (Content is null)
            {
                // When no presenter kind can be created, Content stays null and layout is skipped;
                // the next Loaded tries again.
                if (!TryInitializePreferredPresenter())
                    return;

                Content = _skControl;
                SyncHostBackground();
            }
            // Lays out and renders in full at the current size.
            ForceLayout();
        }
        catch (Exception ex)
        {
            // Leave whatever state we have; the user can toggle the panel to retry.
            if (StutterTrace.Enabled)
                StutterTrace.Emit("load.error", 0, $"SyrarixSkiaControl {ex.GetType().Name}: {ex.Message}");
            RhinoApp.WriteLine($"syrarix: panel content restore failed ({ex.GetType().Name}: {ex.Message}). Toggle the panel to retry.");
        }
    }

    /// <summary>
    /// Does not tear down at once: Unloaded also fires when the control is moved between hosts. A
    /// one-second grace timer is started, and OnTeardownGraceElapsed tears down only if the control
    /// is still disconnected when it fires.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (StutterTrace.Enabled)
            StutterTrace.Emit("skia.unloaded", 0, _gpuRenderControl?.GetType().Name ?? "none");
        if (_tornDown)
            return;
        // Restarting the grace period replaces any timer still running so only one can fire.
        CancelTeardownGrace();
        _teardownGraceTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = UnloadTeardownGrace,
        };
        _teardownGraceTimer.Tick += OnTeardownGraceElapsed;
        _teardownGraceTimer.Start();
    }

    /// <summary>
    /// Unsubscribes the Tick handler as well as stopping the timer, so a dropped timer cannot call
    /// back into this control.
    /// </summary>
    private void CancelTeardownGrace()
    {
        if (_teardownGraceTimer is null)
            return;
        _teardownGraceTimer.Stop();
        _teardownGraceTimer.Tick -= OnTeardownGraceElapsed;
        _teardownGraceTimer = null;
    }

    /// <summary>
    /// Stops the timer before deciding, so this handler runs at most once per grace period.
    /// </summary>
    private void OnTeardownGraceElapsed(object? sender, EventArgs e)
    {
        CancelTeardownGrace();
        if (_tornDown)
            return;

        // The control was re-loaded or rehosted. Never tear down; the GPU path is still alive.
        if (IsLoaded || PresentationSource.FromVisual(this) is not null)
        {
            if (StutterTrace.Enabled)
                StutterTrace.Emit("skia.unloadSpurious", 0, IsLoaded ? "loaded" : "sourceConnected");
            return;
        }

        if (StutterTrace.Enabled)
            StutterTrace.Emit("skia.teardown", 0, null);
        TeardownAfterUnload();
    }

    /// <summary>
    /// Immediate teardown, without waiting out the unload grace period.
    /// </summary>
    internal void TeardownNow()
    {
        // Cancels the grace timer first so it cannot fire later against a control that is already
        // torn down.
        CancelTeardownGrace();
        if (StutterTrace.Enabled)
            StutterTrace.Emit("skia.teardown", 0, "immediate");
        TeardownAfterUnload();
    }

    /// <summary>
    /// Releases everything tied to display: frame clock, presenter, retry timer, content, panel
    /// subscriptions and the panel itself. The failure handler is detached before Dispose so a
    /// failure raised during disposal cannot start a recreate. The panel gets ForceMouseLeave while
    /// still subscribed, then is disposed and set to null; OnLoaded builds a new one if the control
    /// is shown again.
    /// </summary>
    private void TeardownAfterUnload()
    {
        if (_tornDown)
            return;
        // Set before any release step so nested or repeated calls return at the guard above.
        _tornDown = true;

        if (_isRenderingHooked)
        {
            SkiaFrameClock.Unhook(this);
            _isRenderingHooked = false;
        }

        if (_gpuRenderControl is not null)
        {
            _gpuRenderControl.PresentationFailed -= OnGpuPresentationFailed;
            _gpuRenderControl.Dispose();
            _gpuRenderControl = null;
        }

        _renderRetryTimer.Stop();
        _skControl = null;
        Content = null;
        Panel?.ForceMouseLeave();
        UnsubscribeFromPanel();
        Panel?.Dispose();
        Panel = null;
    }

    /// <summary>
    /// All three focus-loss paths funnel into one deferred check, because any one of them can fire
    /// without the others.
    /// </summary>
    private void OnNativeControlLostFocus(object sender, RoutedEventArgs e) =>
        QueueSkiaInputFocusClear();

    private void OnNativeControlLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) =>
        QueueSkiaInputFocusClear();

    /// <summary>
    /// Only the transition to "no keyboard focus within" matters; gaining focus needs no work.
    /// </summary>
    private void OnKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true)
            return;
        QueueSkiaInputFocusClear();
    }

    /// <summary>
    /// Defers the clear to Input priority so the focus change has settled. The deferred check skips
    /// the clear when focus has come back inside this control or into a desktop overlay, so moving
    /// focus between them keeps the Skia field focused.
    /// </summary>
    private void QueueSkiaInputFocusClear()
    {
        if (_tornDown)
            return;

        if (!Dispatcher.CheckAccess())
        {
            if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                Dispatcher.BeginInvoke(
                    DispatcherPriority.Input,
                    new Action(QueueSkiaInputFocusClear));
            return;
        }

        // Queued even on the UI thread, so the focus check reads state after the current event has
        // finished.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            if (_tornDown)
                return;
            if (IsKeyboardFocusWithin || SyrarixPanel.HasDesktopOverlayKeyboardFocusWithin())
                return;
            ClearSkiaInputFocus();
        }));
    }

    /// <summary>
    /// With a panel, calls the root-scoped capture and focus clears for this panel; with no panel,
    /// falls back to the unscoped ClearFocus. A redraw follows so the focus visuals update.
    /// </summary>
    private void ClearSkiaInputFocus()
    {
        if (_tornDown)
            return;

        if (Panel is not { } panel)
        {
            Core.Control.ClearFocus();
        }
        else
        {
            Core.Control.ClearMouseCaptureIfRoot(panel);
            Core.Control.ClearFocusIfRoot(panel);
        }
        InvalidateSkiaVisual();
    }

    /// <summary>
    /// Keeps the panel's own capture state in step when WPF takes capture away, for example when
    /// another window activates.
    /// </summary>
    private void OnNativeControlLostMouseCapture(object sender, MouseEventArgs e)
    {
        if (Panel is not null)
            Core.Control.ClearMouseCaptureIfRoot(Panel);
    }

    /// <summary>
    /// Tries presenters in order: DComp when allowed; then, if the window is a composition host, no
    /// fallback at all, because the host is notified and overlay hosting is disabled for the
    /// process; otherwise readback for remote sessions or after D3DImage failed, else D3DImage,
    /// with readback as a last resort. Returns false when none could be built.
    /// </summary>
    private bool TryInitializePreferredPresenter()
    {
        if (CanUseDCompPresenter() && TryInitializeGpuControl(PresenterKind.DComp))
            return true;

        if (GetCompositionPresentationHost() is { } nativeHost)
        {
            HandleCompositionHostFailure(nativeHost);
            return false;
        }

        var fallback = ShouldUseGpuReadbackPresentation()
            ? PresenterKind.Readback
            : PresenterKind.D3DImage;
        if (TryInitializeGpuControl(fallback))
            return true;

        // When readback was already the first fallback, it is not tried a second time.
        return fallback != PresenterKind.Readback && TryInitializeGpuControl(PresenterKind.Readback);
    }

    /// <summary>
    /// Checks run in priority order: environment, this control's flag, the process flag, then a
    /// composition host, which returns true before the transparency checks. An explicit
    /// PresentationHost that is not a composition host rules DComp out. A transparent clear color
    /// rules it out too: a panel with rounded corners clears to alpha 0, and 0 is not 255.
    /// </summary>
    private bool CanUseDCompPresenter()
    {
        if (DCompDisabledByEnvironment || _dcompDisabledForThisControl)
            return false;
        if (Interlocked.CompareExchange(ref _dcompPresentationDisabledForProcess, 0, 0) != 0)
            return false;
        if (GetCompositionPresentationHost() is not null)
            return true;
        if (PresentationHost is { IsCompositionPresentationHost: false })
            return false;
        if (ForceLegacyPresenterForTests)
            return false;
        var clearColor = GetSurfaceClearColor();
        if (clearColor.Alpha != 255)
            return false;
        // A control not yet in a window gets no transparency veto.
        var window = Window.GetWindow(this);
        return window is null || !window.AllowsTransparency;
    }

    /// <summary>
    /// Explicit presentation host; when unset, the hosting window is queried instead.
    /// </summary>
    internal ICompositionPresentationHost? PresentationHost { get; set; }

    /// <summary>
    /// Opacity applied to the composition presenter; other presenters ignore it.
    /// </summary>
    internal void SetPresentationOpacity(double opacity)
    {
        // Clamped to 0..1, so 1.5 is stored as 1. The stored value also reaches presenters created
        // later.
        _presentationOpacity = Math.Clamp(opacity, 0d, 1d);
        if (_gpuRenderControl is SyrarixDCompPresenter dcomp)
            dcomp.SetOpacity((float)_presentationOpacity);
    }

    /// <summary>
    /// An explicit PresentationHost takes precedence; when it is set but not a composition host,
    /// null is returned without looking at the window.
    /// </summary>
    private ICompositionPresentationHost? GetCompositionPresentationHost()
    {
        if (PresentationHost is not null)
            return PresentationHost.IsCompositionPresentationHost ? PresentationHost : null;
        return Window.GetWindow(this) is ICompositionPresentationHost host &&
               host.IsCompositionPresentationHost
            ? host
            : null;
    }

    /// <summary>
    /// Static because it changes process-wide state; after this,
    /// IsCompositionOverlayHostingAvailable reports false for every control, and the host is told
    /// to stop relying on composition.
    /// </summary>
    private static void HandleCompositionHostFailure(ICompositionPresentationHost host)
    {
        Interlocked.Exchange(ref _compositionOverlayHostingDisabledForProcess, 1);
        if (StutterTrace.Enabled)
            StutterTrace.Emit("skia.overlayHostFailed", 0, null);
        host.OnCompositionPresentationFailed();
    }

    /// <summary>
    /// Builds the presenter for the given kind and makes it the active one. A constructor exception
    /// leaves _gpuRenderControl null and returns false. Readback presenters are not subscribed to
    /// PresentationFailed, so a failure there does not lead to another switch.
    /// </summary>
    private bool TryInitializeGpuControl(PresenterKind kind)
    {
        try
        {
            ISyrarixGpuPresenter presenter = kind switch
            {
                PresenterKind.DComp => new SyrarixDCompPresenter(),
                PresenterKind.Readback => new SyrarixD3DImageControl(GpuPresentationMode.ReadbackBitmap),
                _ => new SyrarixD3DImageControl(GpuPresentationMode.D3DImage)
            };
            presenter.ClearColor = GetSurfaceClearColor();
            if (kind is not PresenterKind.Readback)
                presenter.PresentationFailed += OnGpuPresentationFailed;
            // Applied only below 1.0, so new presenters keep their own default when the control is
            // fully opaque.
            if (presenter is SyrarixDCompPresenter dcomp && _presentationOpacity < 1.0)
                dcomp.SetOpacity((float)_presentationOpacity);
            _gpuRenderControl = presenter;
            _skControl = (FrameworkElement)presenter;
            return true;
        }
        catch
        {
            _gpuRenderControl = null;
            return false;
        }
    }

    /// <summary>
    /// A composition-hosted DComp failure is handled in three ways. Device loss rebuilds the whole
    /// GPU stack. Otherwise the presenter is recreated at most once per 60 s, and a second failure
    /// inside that window gives up on composition hosting. Example: the first failure finds no
    /// stored tick, so elapsed is infinity and it recreates; a failure 30 s later gives 30 000 ms,
    /// under 60 000, and ends hosting.
    /// </summary>
    private void HandleCompositionHostPresentFailure(
        ICompositionPresentationHost host,
        SyrarixDCompPresenter failedPresenter)
    {
        if (failedPresenter.LastFailureWasDeviceLoss)
        {
            if (StutterTrace.Enabled)
                StutterTrace.Emit("skia.overlayDeviceLost", failedPresenter.LastFailureCode, null);
            SyrarixPanel.RebuildGpuStackAfterDeviceLoss();
            return;
        }

        // Converts Stopwatch ticks to milliseconds by scaling with 1000 / Stopwatch.Frequency.
        var now = Stopwatch.GetTimestamp();
        var elapsed = _lastCompositionHostRecreateTicks == 0
            ? double.PositiveInfinity
            : (now - _lastCompositionHostRecreateTicks) * 1000.0 / Stopwatch.Frequency;
        if (elapsed > CompositionHostRecreateWindowMs)
        {
            _lastCompositionHostRecreateTicks = now;
            if (StutterTrace.Enabled)
                StutterTrace.Emit("skia.overlayPresenterRecreate", failedPresenter.LastFailureCode, null);
            RecreateGpuPresentation();
            return;
        }

        HandleCompositionHostFailure(host);
    }

    /// <summary>
    /// May be raised off the UI thread, so recreation work is marshalled. A DComp failure inside a
    /// composition host goes to the host-specific handling. Outside one, DComp is disabled for this
    /// control and counted: the first failure anywhere affects only this control, and the second
    /// turns DComp off process-wide. Any other sender is a D3DImage presenter, whose failure
    /// switches every later control in the process to readback.
    /// </summary>
    private void OnGpuPresentationFailed(object? sender, EventArgs e)
    {
        if (sender is SyrarixDCompPresenter failedPresenter)
        {
            if (GetCompositionPresentationHost() is { } compositionHost)
            {
                if (Dispatcher.CheckAccess())
                    HandleCompositionHostPresentFailure(compositionHost, failedPresenter);
                else
                    _ = Dispatcher.BeginInvoke(() =>
                        HandleCompositionHostPresentFailure(compositionHost, failedPresenter));
                return;
            }

            _dcompDisabledForThisControl = true;
            if (Interlocked.Increment(ref _dcompPresentationFailureCount) >= 2)
                Interlocked.Exchange(ref _dcompPresentationDisabledForProcess, 1);
            if (Dispatcher.CheckAccess())
                RecreateGpuPresentation();
            else
                _ = Dispatcher.BeginInvoke(RecreateGpuPresentation);
            return;
        }

        Interlocked.Exchange(ref _d3dImagePresentationDisabledForProcess, 1);
        SwitchToGpuReadbackRenderPath();
    }

    /// <summary>
    /// Disposes the current presenter and replaces it with a readback presenter, then lays out and
    /// renders in full. The failure handler is detached and Content cleared before Dispose, so the
    /// visual tree no longer holds the failing element while it is released.
    /// </summary>
    private void SwitchToGpuReadbackRenderPath()
    {
        void SwitchCore()
        {
            if (_gpuRenderControl is not null)
            {
                _gpuRenderControl.PresentationFailed -= OnGpuPresentationFailed;
                var disposable = _gpuRenderControl;
                _gpuRenderControl = null;
                _skControl = null;
                Content = null;
                disposable.Dispose();
            }

            TryInitializeGpuControl(PresenterKind.Readback);
            Content = _skControl;
            SyncHostBackground();
            LayoutUpdate();
            // Called after LayoutUpdate so dirty rectangles recorded during layout are discarded
            // in favor of a full frame.
            RequestFullRender();
            _needsRender = true;
            _renderContentDirty = true;
            RenderIfNeeded();
        }

        if (Dispatcher.CheckAccess())
        {
            SwitchCore();
        }
        else
        {
            Dispatcher.BeginInvoke(SwitchCore);
        }
    }

    /// <summary>
    /// Replaces the presenter using the current preference order, which now reflects any flags set
    /// by the failure that led here. _hasSyncedHostBackground is reset so the new presenter
    /// receives ClearColor and the background brush even when the color has not changed. Returns
    /// with Content cleared if no presenter can be built.
    /// </summary>
    public void RecreateGpuPresentation()
    {
        if (_gpuRenderControl is not null)
        {
            _gpuRenderControl.PresentationFailed -= OnGpuPresentationFailed;
            var disposable = _gpuRenderControl;
            _gpuRenderControl = null;
            _skControl = null;
            Content = null;
            disposable.Dispose();
        }

        if (!TryInitializePreferredPresenter())
            return;

        Content = _skControl;
        _hasSyncedHostBackground = false;
        SyncHostBackground();
        LayoutUpdate();
        RequestFullRender();
        _needsRender = true;
        _renderContentDirty = true;
        RenderIfNeeded();
    }

    /// <summary>
    /// Prefers the presenter's own scale; otherwise reads the device transform of the visual's
    /// composition target, for example 1.5 at 150%. Before the control is connected to a
    /// presentation source, 1 is used.
    /// </summary>
    private float GetDpiScale()
    {
        if (_gpuRenderControl is not null)
            return _gpuRenderControl.DpiScale;

        var source = PresentationSource.FromVisual(this);
        if (source?.CompositionTarget is not null)
            return (float)source.CompositionTarget.TransformToDevice.M11;
        return 1f;
    }

    /// <summary>
    /// A null rectangle means the whole surface.
    /// </summary>
    private void InvalidateSkiaVisual() => InvalidateSkiaVisual(null);

    private void InvalidateSkiaVisual(RectangleF dirtyRect) => InvalidateSkiaVisual((RectangleF?)dirtyRect);

    /// <summary>
    /// Records what to redraw and schedules a render. When the frame clock is hooked, its next tick
    /// renders; otherwise one Background-priority RenderIfNeeded is posted, and further
    /// invalidations before it runs only add dirty areas. Without a presenter it does nothing on
    /// the UI thread.
    /// </summary>
    private void InvalidateSkiaVisual(RectangleF? dirtyRect)
    {
        if (!Dispatcher.CheckAccess())
        {
            if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
            {
                // The rectangle is copied into a local before the post so the posted lambda
                // carries a value.
                if (dirtyRect is { } captured)
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => InvalidateSkiaVisual(captured)));
                else
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(InvalidateSkiaVisual));
            }
            return;
        }

        // Layout callers schedule their own render afterwards, so here only the rectangle is kept;
        // a whole-surface request is dropped, and the later full-render decision covers it.
        if (_isInLayout)
        {
            if (EnableDirtyRectRendering && dirtyRect is not null)
                TrackDirtyRect(dirtyRect);
            return;
        }

        if (_gpuRenderControl is not null)
        {
            TrackDirtyRect(dirtyRect);
            _renderContentDirty = true;
            if (!_needsRender)
            {
                _needsRender = true;
                if (!_isRenderingHooked)
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(RenderIfNeeded));
            }
        }
    }

    /// <summary>
    /// Grows each rectangle by 2 units on every side and clips it to the control. Example: (-5, 10,
    /// 20, 20) in a 100 by 100 control becomes (-7, 8, 24, 24), then (0, 8, 17, 24). A rectangle
    /// fully outside is dropped, while a zero-size control or a whole-surface request forces a full
    /// render.
    /// </summary>
    private void TrackDirtyRect(RectangleF? dirtyRect)
    {
        if (!EnableDirtyRectRendering || dirtyRect is null)
        {
            RequestFullRender();
            return;
        }

        var width = (float)ActualWidth;
        var height = (float)ActualHeight;
        if (width <= 0f || height <= 0f)
        {
            RequestFullRender();
            return;
        }

        var rect = dirtyRect.Value;
        rect.Inflate(2f, 2f);
        var clipped = RectangleF.Intersect(rect, new RectangleF(0, 0, width, height));
        if (clipped.IsEmpty || clipped.Width <= 0f || clipped.Height <= 0f)
            return;

        _dirtyLogicalRects.Add(clipped);
        // Past 64 rectangles the list is cleared and the frame drawn in full, which caps the merge
        // work later.
        if (_dirtyLogicalRects.Count > 64)
            RequestFullRender();
    }

    /// <summary>
    /// Clearing the list keeps the two states exclusive: either a full frame or a list of
    /// rectangles.
    /// </summary>
    private void RequestFullRender()
    {
        _fullRenderRequested = true;
        _dirtyLogicalRects.Clear();
    }

    /// <summary>
    /// Central render step on the UI thread. It waits for pending layout, can defer to the
    /// simulation batch, then hands Render to the presenter with the chosen dirty rectangles and
    /// timeout. It updates frame versions and raises FramePresented after a present, and on a skip
    /// or retry restores the dirty state and starts the retry timer.
    /// </summary>
    private void RenderIfNeeded()
    {
        if (SuppressGpuPresentForTests && !PretendPresentsSucceededForTests)
            return;

        if (!Dispatcher.CheckAccess())
        {
            if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(RenderIfNeeded));
            return;
        }

        // Consumes the dirty state as a real frame would, but keeps the render flags up while a
        // commit is pending, because frame versions are not advanced in this mode.
        if (PretendPresentsSucceededForTests)
        {
            _renderRetryTimer.Stop();
            TakeDirtyPixelRects();
            if (HasPendingPresentationCommit)
            {
                RequestFullRender();
                _needsRender = true;
                _renderContentDirty = true;
                return;
            }
            _needsRender = false;
            _renderContentDirty = false;
            return;
        }

        // Layout must run before drawing; the frame clock's tick lays out and then calls back
        // here.
        if (_needsLayout)
        {
            HookRenderingIfNeeded();
            return;
        }
        if (!_needsRender)
            return;

        // While the simulation refresh loop is converging, defer this non-interactive present
        // onto the shared flush tick rather than presenting on our own timer.
        if (ShouldDeferPresentForSimulation())
        {
            if (StutterTrace.Enabled)
                StutterTrace.Emit("skia.deferred", 0, null);
            EnqueueSimGatedPresent(this);
            return;
        }

        _renderRetryTimer.Stop();

        // Flags are read and cleared before RenderFrame, so an invalidation raised while Render
        // runs sets them again and gets its own frame.
        var hadDirtyContent = _renderContentDirty;
        RectangleF[]? requestedDirtyLogical = null;
        // Copy of the logical rectangles taken before TakeDirtyPixelRects clears them, so a
        // skipped present can restore the same areas.
        if (hadDirtyContent && EnableDirtyRectRendering && !_fullRenderRequested && _dirtyLogicalRects.Count > 0)
            requestedDirtyLogical = _dirtyLogicalRects.ToArray();
        // With no content change, no rectangles are taken and the presenter is told the content is
        // unchanged.
        IReadOnlyList<Int32Rect>? dirtyPixelRects = hadDirtyContent ? TakeDirtyPixelRects() : null;
        _needsRender = false;
        _renderContentDirty = false;

        if (_gpuRenderControl is null)
            return;

        // Shortest wait wins by priority: a pending commit gets 8 ms even during a simulation
        // flush, the flush itself gets 20 ms, recent pointer input during simulation gets 4 ms,
        // and anything else gets zero.
        var presentTimeout = HasPendingPresentationCommit
            ? InteractionPublishTimeout
            : _simPresentFlushInProgress ? SimFlushPublishTimeout
            : IsSimInputBypassActive() ? PointerMotionPublishTimeout
            : TimeSpan.Zero;
        var result = _gpuRenderControl.RenderFrame((info, canvas) =>
        {
            Render(info, canvas, dirtyPixelRects);
        }, hadDirtyContent, dirtyPixelRects, presentTimeout);
        if (StutterTrace.Enabled)
            StutterTrace.Emit(
                "skia.render",
                result.TotalDuration.TotalMilliseconds,
                result.Skipped ? "skipped" : result.Presented ? "presented" : "queued");
        // Report health only for frames RenderFrame actually rasterized — a skipped present returns
        // a near-zero duration and would dilute the EMA with fake "fast" samples.
        AnimationManager.Instance.ReportRenderHealth(result.TotalDuration, result.Skipped);
        // Versions count rasterized frames, not presents; a frame can be rendered now and
        // presented on a later call.
        if (result.Rendered)
        {
            _renderedFrameVersion++;
            _unpublishedFrameVersion = _renderedFrameVersion;
        }

        // Publishes the newest unpublished version once a present succeeds. The HUD panel records
        // its interactive bounds for exactly the frame now on screen, and the event runs after the
        // commit bookkeeping, so handlers see HasPendingPresentationCommit already updated.
        if (result.Presented && _unpublishedFrameVersion > 0)
        {
            var presentedVersion = _unpublishedFrameVersion;
            _unpublishedFrameVersion = 0;
            _lastCommittedPresentedVersion = Math.Max(
                _lastCommittedPresentedVersion,
                presentedVersion);
            if (Panel is HudOverlayPanel hudPanel)
                hudPanel.CapturePresentedInteractiveBounds();
            FramePresented?.Invoke(this, new FramePresentedEventArgs(presentedVersion));
        }

        // A present that needs neither a retry nor a retained frame ends the work for this call.
        if (!result.NeedsRetry && !result.RetainDirtyFrame)
            return;

        _needsRender = true;
        // When the presenter skipped without rasterizing, the same logical rectangles are put back
        // so the retry redraws only those areas. The list limit still applies to them.
        if (result.Skipped && !result.Rendered && requestedDirtyLogical is not null && !_fullRenderRequested)
        {
            _dirtyLogicalRects.AddRange(requestedDirtyLogical);
            if (_dirtyLogicalRects.Count > 64)
                RequestFullRender();
            _renderContentDirty = true;
        }
        else
        {
            // Otherwise the retry redraws everything, and content stays dirty if the presenter
            // asked to keep the frame.
            if (result.RetainDirtyFrame || result.NeedsRetry)
            {
                RequestFullRender();
            }
            _renderContentDirty = _renderContentDirty || result.RetainDirtyFrame;
        }

        ScheduleRenderRetry();
    }

    /// <summary>
    /// A non-interactive present defers while the simulation refresh is active, so the
    /// simulation's own updates render first.
    /// </summary>
    private bool ShouldDeferPresentForSimulation()
    {
        // Presenters that support ungated presents are never batched.
        if (_gpuRenderControl?.SupportsUngatedPresents == true)
            return false;
        // A present issued by the shared flush itself must go through.
        if (_simPresentFlushInProgress)
            return false;
        if (!WindConduit.IsSimulationRefreshActive)
            return false;
        // A queued commit is presented right away.
        if (HasPendingPresentationCommit)
            return false;
        // Input within 1500 ms keeps presents immediate; input 1000 ms ago gives 1000, under 1500,
        // so nothing is deferred.
        var stamp = Volatile.Read(ref _lastUserInputTicks);
        if (stamp != 0 &&
            (Stopwatch.GetTimestamp() - stamp) * 1000.0 / Stopwatch.Frequency < SimInteractionBypassMs)
            return false;
        return true;
    }

    /// <summary>
    /// Batching tick — presents every control deferred this interval in one pass.
    /// </summary>
    private const int SimPresentPeriodMs = 1000;

    /// <summary>
    /// Length of the grace period OnUnloaded waits before tearing down.
    /// </summary>
    private static readonly TimeSpan UnloadTeardownGrace = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Present timeouts handed to RenderFrame; see the selection in RenderIfNeeded.
    /// </summary>
    private static readonly TimeSpan InteractionPublishTimeout = TimeSpan.FromMilliseconds(8);
    private static readonly TimeSpan SimFlushPublishTimeout = TimeSpan.FromMilliseconds(20);
    private static readonly TimeSpan PointerMotionPublishTimeout = TimeSpan.FromMilliseconds(4);
    /// <summary>
    /// Shared by all controls and used only on the dispatcher thread. Each control appears at most
    /// once.
    /// </summary>
    private static readonly List<SyrarixSkiaControl> _simPresentPending = new();
    /// <summary>
    /// Created on the first deferral and reused afterwards.
    /// </summary>
    private static DispatcherTimer? _simPresentFlushTimer;
    private DispatcherTimer? _teardownGraceTimer;

    /// <summary>
    /// Interaction-priority bypasses the batching for this long after user input
    /// so navigation stays responsive.
    /// </summary>
    private const int SimInteractionBypassMs = 1500;
    private bool _tornDown;
    /// <summary>
    /// Stopwatch timestamp of the latest input, 0 before any. Written and read with Volatile
    /// because ShouldDeferPresentForSimulation and IsSimInputBypassActive compare it against the
    /// current time.
    /// </summary>
    private long _lastUserInputTicks;
    /// <summary>
    /// Stopwatch timestamp of the last composition presenter recreate; 0 means none yet, which the
    /// window check treats as infinitely long ago.
    /// </summary>
    private long _lastCompositionHostRecreateTicks;
    /// <summary>
    /// 60 000 ms, one minute, between allowed recreates in HandleCompositionHostPresentFailure.
    /// </summary>
    private const double CompositionHostRecreateWindowMs = 60_000;
    /// <summary>
    /// Set only by FlushSimGatedPresents around its RenderIfNeeded call, so that call is not
    /// deferred again and uses the flush timeout.
    /// </summary>
    private bool _simPresentFlushInProgress;

    /// <summary>
    /// Test counter: number of WPF mouse-enter events this control type has received.
    /// </summary>
    internal static long WpfMouseEnterCountForTests;

    /// <summary>Mouse-leave twin of <see cref="WpfMouseEnterCountForTests"/>.</summary>
    internal static long WpfMouseLeaveCountForTests;

    /// <summary>
    /// Besides stamping the input time, asks for a presentation commit, so the frame answering a
    /// click, wheel or key is published with the interaction timeout.
    /// </summary>
    internal void NoteUserInput()
    {
        Volatile.Write(ref _lastUserInputTicks, Stopwatch.GetTimestamp());
        RequestPresentationCommit();
    }

    /// <summary>
    /// Records pointer motion for the simulation input bypass without requesting a
    /// presentation commit.
    /// </summary>
    private void NotePointerMotion() =>
        Volatile.Write(ref _lastUserInputTicks, Stopwatch.GetTimestamp());

    /// <summary>
    /// Pointer motion only refreshes the timestamp, so moving the mouse does not force full renders
    /// the way button and key input do.
    /// </summary>
    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        NotePointerMotion();
        base.OnPreviewMouseMove(e);
    }

    /// <summary>
    /// Preview overrides run before the bubbling handlers, so the commit is requested before the
    /// panel reacts to the input.
    /// </summary>
    protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
    {
        NoteUserInput();
        base.OnPreviewMouseDown(e);
    }

    protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
    {
        NoteUserInput();
        base.OnPreviewMouseUp(e);
    }

    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
    {
        NoteUserInput();
        base.OnPreviewMouseWheel(e);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        NoteUserInput();
        base.OnPreviewKeyDown(e);
    }

    protected override void OnPreviewTextInput(TextCompositionEventArgs e)
    {
        NoteUserInput();
        base.OnPreviewTextInput(e);
    }

    /// <summary>
    /// Register this control for batched gated presents and (re)start the coalescing tick.
    /// </summary>
    private static void EnqueueSimGatedPresent(SyrarixSkiaControl control)
    {
        // The Contains check keeps one entry per control, however often it defers within the
        // interval.
        if (!_simPresentPending.Contains(control))
            _simPresentPending.Add(control);

        // A single shared timer picks up every control deferred in the interval.
        if (_simPresentFlushTimer is null)
        {
            // Render priority lets the batched presents run ahead of Background work such as the
            // retry timer.
            _simPresentFlushTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(SimPresentPeriodMs),
            };
            _simPresentFlushTimer.Tick += (_, _) => FlushSimGatedPresents();
        }
        // A timer that is already running is left alone, so the first deferral sets the deadline
        // and later ones wait at most one second from it.
        if (!_simPresentFlushTimer.IsEnabled)
            _simPresentFlushTimer.Start();
    }

    /// <summary>
    /// Stops the timer, then snapshots and clears the queue before rendering, so a control that
    /// defers again during this flush lands in the next batch. Each control's flush flag is reset
    /// in finally even if its render throws.
    /// </summary>
    private static void FlushSimGatedPresents()
    {
        _simPresentFlushTimer?.Stop();
        if (_simPresentPending.Count == 0)
            return;

        var batch = _simPresentPending.ToArray();
        _simPresentPending.Clear();
        if (StutterTrace.Enabled)
            StutterTrace.Emit("skia.flush", batch.Length, null);
        foreach (var control in batch)
        {
            control._simPresentFlushInProgress = true;
            try
            {
                control.RenderIfNeeded();
            }
            finally
            {
                control._simPresentFlushInProgress = false;
            }
        }
    }

    /// <summary>
    /// Interaction-priority bypass: a present inside a short window after user input is allowed
    /// straight through even while the simulation is converging.
    /// </summary>
    private bool IsSimInputBypassActive()
    {
        if (_gpuRenderControl?.SupportsUngatedPresents == true)
            return false;
        if (!WindConduit.IsSimulationRefreshActive)
            return false;
        var stamp = Volatile.Read(ref _lastUserInputTicks);
        if (stamp == 0)
            return false;
        return (Stopwatch.GetTimestamp() - stamp) * 1000.0 / Stopwatch.Frequency < SimInteractionBypassMs;
    }

    /// <summary>
    /// Turns the logical dirty list into pixel rectangles or returns null for a full frame, and
    /// clears the dirty state either way. Edges are floored and ceiled with a 1-pixel margin and
    /// clamped to the surface. Example at scale 1.5: logical (10, 10, 20, 20) gives left
    /// floor(15)-1 = 14 and right ceil(45)+1 = 46, so the result is (14, 14, 32, 32).
    /// </summary>
    private IReadOnlyList<Int32Rect>? TakeDirtyPixelRects()
    {
        if (!EnableDirtyRectRendering || _fullRenderRequested || _dirtyLogicalRects.Count == 0)
        {
            _fullRenderRequested = false;
            _dirtyLogicalRects.Clear();
            return null;
        }

        var scale = GetDpiScale();
        // A zero, negative, NaN or infinite scale falls back to 1 so the pixel math stays finite.
        if (scale <= 0f || float.IsNaN(scale) || float.IsInfinity(scale))
            scale = 1f;

        // At least 1 pixel per side, so the surface area used for the 65% test cannot be zero.
        var maxWidth = Math.Max(1, (int)Math.Ceiling(ActualWidth * scale));
        var maxHeight = Math.Max(1, (int)Math.Ceiling(ActualHeight * scale));
        var surfaceArea = (double)maxWidth * maxHeight;
        var rects = new List<Int32Rect>();
        var requestedArea = 0.0;

        foreach (var logical in _dirtyLogicalRects)
        {
            var left = Math.Max(0, (int)Math.Floor(logical.Left * scale) - 1);
            var top = Math.Max(0, (int)Math.Floor(logical.Top * scale) - 1);
            var right = Math.Min(maxWidth, (int)Math.Ceiling(logical.Right * scale) + 1);
            var bottom = Math.Min(maxHeight, (int)Math.Ceiling(logical.Bottom * scale) + 1);

            // Rectangles that collapse after clamping to the surface are skipped.
            if (right <= left || bottom <= top)
                continue;

            var rect = new Int32Rect(left, top, right - left, bottom - top);
            rects.Add(rect);
            requestedArea += (double)rect.Width * rect.Height;
        }

        _dirtyLogicalRects.Clear();
        _fullRenderRequested = false;

        rects = MergeDirtyPixelRects(rects);
        // Recomputed after merging because a union can cover more than the sum of its parts.
        requestedArea = GetDirtyArea(rects);

        // Null means full frame: nothing left, more than 32 pieces, or over 65% of the surface,
        // where one full redraw costs less than many clipped ones.
        if (rects.Count == 0 || rects.Count > 32 || requestedArea > surfaceArea * 0.65)
            return null;

        return rects;
    }

    /// <summary>
    /// Merges in place until a whole pass finds nothing more to merge. After folding j into i, j is
    /// stepped back so the element shifted into j is checked against the grown rectangle. The outer
    /// loop repeats because a grown rectangle may now qualify against ones it was already compared
    /// with.
    /// </summary>
    private static List<Int32Rect> MergeDirtyPixelRects(List<Int32Rect> rects)
    {
        if (rects.Count < 2)
            return rects;

        var changed = true;
        while (changed)
        {
            changed = false;
            for (var i = 0; i < rects.Count; i++)
            {
                for (var j = i + 1; j < rects.Count; j++)
                {
                    if (!ShouldMergeDirtyRects(rects[i], rects[j]))
                        continue;

                    rects[i] = UnionDirtyRects(rects[i], rects[j]);
                    rects.RemoveAt(j);
                    changed = true;
                    j--;
                }
            }
        }

        return rects;
    }

    /// <summary>
    /// Example: a = (0, 0, 100, 10) and b = (0, 30, 100, 10). Padded a spans y -8..18, which misses
    /// b at 30..40. Their union is 100 by 40 = 4000, and the summed area is 2000, so 4000 &gt; 2300
    /// and they stay apart. With b at y 15, the padded test already merges them.
    /// </summary>
    private static bool ShouldMergeDirtyRects(Int32Rect a, Int32Rect b)
    {
        if (Intersects(
            new Int32Rect(
                a.X - DirtyRectMergePaddingPixels,
                a.Y - DirtyRectMergePaddingPixels,
                a.Width + (DirtyRectMergePaddingPixels * 2),
                a.Height + (DirtyRectMergePaddingPixels * 2)),
            b))
        {
            return true;
        }

        var union = UnionDirtyRects(a, b);
        var unionArea = (double)union.Width * union.Height;
        var combinedArea = GetDirtyArea(a) + GetDirtyArea(b);
        return unionArea <= combinedArea * DirtyRectMergeAreaRatio;
    }

    /// <summary>
    /// Strict comparisons, so rectangles that only share an edge do not intersect; the 8-pixel
    /// padding in ShouldMergeDirtyRects covers touching neighbours.
    /// </summary>
    private static bool Intersects(Int32Rect a, Int32Rect b) =>
        a.X < b.X + b.Width &&
        a.X + a.Width > b.X &&
        a.Y < b.Y + b.Height &&
        a.Y + a.Height > b.Y;

    private static Int32Rect UnionDirtyRects(Int32Rect a, Int32Rect b)
    {
        var left = Math.Min(a.X, b.X);
        var top = Math.Min(a.Y, b.Y);
        var right = Math.Max(a.X + a.Width, b.X + b.Width);
        var bottom = Math.Max(a.Y + a.Height, b.Y + b.Height);
        return new Int32Rect(left, top, right - left, bottom - top);
    }

    private static double GetDirtyArea(IReadOnlyList<Int32Rect> rects)
    {
        var area = 0.0;
        foreach (var rect in rects)
        {
            area += GetDirtyArea(rect);
        }

        return area;
    }

    /// <summary>
    /// Degenerate rectangles count as zero area instead of a negative or meaningless product.
    /// </summary>
    private static double GetDirtyArea(Int32Rect rect) =>
        rect.Width <= 0 || rect.Height <= 0 ? 0 : (double)rect.Width * rect.Height;

    /// <summary>
    /// A running timer is not restarted, so repeated failures do not keep pushing the retry back.
    /// The interval is chosen when the timer starts: 33 ms while rendering is degraded, else 16 ms.
    /// </summary>
    private void ScheduleRenderRetry()
    {
        if (_renderRetryTimer.IsEnabled)
            return;

        _renderRetryTimer.Interval = AnimationManager.Instance.IsDegraded
            ? TimeSpan.FromMilliseconds(33)
            : TimeSpan.FromMilliseconds(16);
        _renderRetryTimer.Start();
    }

    private void OnRenderRetryTimerTick(object? sender, EventArgs e)
    {
        _renderRetryTimer.Stop();
        RenderIfNeeded();
    }

    private void Render(SKImageInfo info, SKCanvas canvas)
    {
        Render(info, canvas, null);
    }

    /// <summary>
    /// Scale is surface pixels per layout unit, for example 150 px over 100 units gives 1.5.
    /// Without usable dirty rectangles the canvas is cleared and the whole panel drawn scaled.
    /// Otherwise each rectangle is handled in turn: it is clipped in pixel space and repainted with
    /// the clear color, then clipped again in logical space, and the whole panel tree is drawn into
    /// that clip, so Panel.Draw runs once per rectangle.
    /// </summary>
    private void Render(
        SKImageInfo info,
        SKCanvas canvas,
        IReadOnlyList<Int32Rect>? dirtyPixelRects)
    {
        if (info.Width <= 0 || info.Height <= 0 || Panel is null)
            return;

        var scale = ActualWidth > 0 ? info.Width / (float)ActualWidth : 1f;
        if (float.IsNaN(scale) || float.IsInfinity(scale) || scale <= 0)
            scale = 1f;

        var clearColor = GetSurfaceClearColor();
        if (!EnableDirtyRectRendering || dirtyPixelRects is null || dirtyPixelRects.Count == 0)
        {
            canvas.Clear(clearColor);

            canvas.Save();
            canvas.Scale(scale, scale);
            Panel.Draw(canvas);
            canvas.Restore();
            return;
        }

        // Src blend replaces the pixel values, alpha included, so a transparent clear color really
        // erases old content instead of blending over it.
        using var clearPaint = new SKPaint
        {
            Color = clearColor,
            BlendMode = SKBlendMode.Src,
            Style = SKPaintStyle.Fill
        };

        foreach (var dirty in dirtyPixelRects)
        {
            if (dirty.Width <= 0 || dirty.Height <= 0)
                continue;

            var physicalClip = new SKRect(
                dirty.X,
                dirty.Y,
                dirty.X + dirty.Width,
                dirty.Y + dirty.Height);
            // The second, logical clip follows the Scale call, so it uses the same area divided by
            // scale.
            var logicalClip = new SKRect(
                dirty.X / scale,
                dirty.Y / scale,
                (dirty.X + dirty.Width) / scale,
                (dirty.Y + dirty.Height) / scale);

            canvas.Save();
            canvas.ClipRect(physicalClip, SKClipOperation.Intersect);
            canvas.DrawRect(physicalClip, clearPaint);
            canvas.Scale(scale, scale);
            canvas.ClipRect(logicalClip, SKClipOperation.Intersect);
            Panel.Draw(canvas);
            canvas.Restore();
        }
    }

    /// <summary>
    /// Makes the WPF background, the presenter's clear color and the presenter element's background
    /// all match the panel's surface color. Does nothing when the color is unchanged since the last
    /// sync. A change also requests a full render, because dirty-rect rendering would leave old
    /// background pixels outside the rectangles.
    /// </summary>
    public void SyncHostBackground()
    {
        var clearColor = GetSurfaceClearColor();
        if (_hasSyncedHostBackground && _syncedHostBackground == clearColor)
            return;

        _hasSyncedHostBackground = true;
        _syncedHostBackground = clearColor;
        RequestFullRender();

        var hostBrush = new SolidColorBrush(
            System.Windows.Media.Color.FromArgb(
                clearColor.Alpha,
                clearColor.Red,
                clearColor.Green,
                clearColor.Blue));

        Background = hostBrush;
        if (_gpuRenderControl is not null)
            _gpuRenderControl.ClearColor = clearColor;
        if (_skControl is System.Windows.Controls.Control control)
            control.Background = hostBrush;
    }

    /// <summary>
    /// Panels with rounded corners, drop shadows, background bitmaps or gradients clear to
    /// transparent so their shapes can show what lies behind; other panels clear to their solid
    /// BackgroundColor. This result also feeds the alpha test in CanUseDCompPresenter.
    /// </summary>
    private SKColor GetSurfaceClearColor()
    {
        if (Panel is not { } panel)
            return SKColors.Transparent;

        var needsLayeredOutput =
            panel.CornerRadius > 0 ||
            panel.CornerRadii is not null ||
            panel.EnableDropShadow ||
            panel.BackgroundBitmap is not null ||
            panel.BackgroundGradientType != Core.Panel.GradientType.None ||
            panel.GradientConfigs.Count > 0;

        return needsLayeredOutput ? SKColors.Transparent : panel.BackgroundColor;
    }

    /// <summary>
    /// Sends the panel the position in layout units plus the screen position from PointToScreen,
    /// which WPF gives in device pixels, for hit tests that span windows.
    /// </summary>
    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (Panel is not { } panel)
            return;

        var windowsPos = e.GetPosition(this);
        var screenPos = PointToScreen(windowsPos);

        var isAlt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        var isCtrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var isShift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

        panel.ProcessMouseMove(
            new PointF((float)windowsPos.X, (float)windowsPos.Y),
            isShift, isCtrl, isAlt,
            new PointF((float)screenPos.X, (float)screenPos.Y));

        e.Handled = true;
    }

    /// <summary>
    /// Pushes the entry into the panel's MouseEnter stream and hooks the frame clock so hover
    /// animations get frames.
    /// </summary>
    private void OnMouseEnter(object sender, MouseEventArgs e)
    {
        Interlocked.Increment(ref WpfMouseEnterCountForTests);
        if (StutterTrace.Enabled)
            StutterTrace.Emit("wpf.enter", 0, Panel?.GetType().Name ?? "none");
        if (Panel is not { } panel)
            return;

        var windowsPos = e.GetPosition(this);
        panel.MouseEnter.OnNext(new MouseEvent { Location = new PointF((float)windowsPos.X, (float)windowsPos.Y) });
        HookRenderingIfNeeded();
    }

    /// <summary>
    /// Reports the leave with its position, then ForceMouseLeave also clears hover state held
    /// elsewhere in the panel tree.
    /// </summary>
    private void OnMouseLeave(object sender, MouseEventArgs e)
    {
        Interlocked.Increment(ref WpfMouseLeaveCountForTests);
        if (StutterTrace.Enabled)
            StutterTrace.Emit("wpf.leave", 0, Panel?.GetType().Name ?? "none");
        if (Panel is not { } panel)
            return;

        var windowsPos = e.GetPosition(this);
        var isAlt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        var isCtrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var isShift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        panel.ProcessMouseLeave(new PointF((float)windowsPos.X, (float)windowsPos.Y), isShift, isCtrl, isAlt);

        panel.ForceMouseLeave();
        HookRenderingIfNeeded();
    }

    /// <summary>
    /// Takes keyboard focus first so key events reach OnKeyDown. A click outside an open overlay
    /// popup only dismisses it. Otherwise the mouse is captured so a drag keeps reporting outside
    /// the control, and the press is matched against the previous click. Example: with a 500 ms
    /// double-click time, a down 300 ms after the last up is within time; if the system width
    /// metric is 4, the x offset from the previous down must be at most 2.
    /// </summary>
    private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (Panel is not { } panel)
            return;

        Focus();

        var windowsPos = e.GetPosition(this);
        var screenPos = PointToScreen(windowsPos);
        var p = new PointF((float)windowsPos.X, (float)windowsPos.Y);
        var desktopScreenPos = new PointF((float)screenPos.X, (float)screenPos.Y);
        var isAlt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        var isCtrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var isShift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

        // A click outside an open overlay popup dismisses the popup instead of acting on
        // whatever the canvas shows beneath it.
        if (panel is DesktopOverlayPanel overlay &&
            overlay.TryDismissOverlayPopupsAt(p, false))
        {
            Core.Control.ClearFocus();
            // The dismissing click does not count toward a later double click.
            _pendingDoubleClick = false;
            HookRenderingIfNeeded();
            e.Handled = true;
            return;
        }

        CaptureMouse();
        panel.ProcessMouseDown(p, MouseButton.Left, isShift, isCtrl, isAlt, desktopScreenPos);

        _pendingDoubleClick = false;
        if (_lastUpTimestamp != 0)
        {
            var timeDiff = e.Timestamp - _lastUpTimestamp;
            var maxTime = (int)GetDoubleClickTime();
            if (timeDiff > 0 && timeDiff <= maxTime)
            {
                var dx = Math.Abs(windowsPos.X - _lastDownPosition.X);
                var dy = Math.Abs(windowsPos.Y - _lastDownPosition.Y);
                int cx = GetSystemMetrics(SM_CXDOUBLECLK) / 2;
                int cy = GetSystemMetrics(SM_CYDOUBLECLK) / 2;

                if (dx <= cx && dy <= cy)
                {
                    _pendingDoubleClick = true;
                }
            }
        }

        // Updated after the comparison, so each press is measured against the one before it.
        _lastDownPosition = windowsPos;

        HookRenderingIfNeeded();
        e.Handled = true;
    }

    /// <summary>
    /// The panel sees the release before capture is let go. Then exactly one of double click or
    /// click is reported, so the second press of a double click does not also produce a single
    /// click. The timestamp stored here is what the next button down compares against.
    /// </summary>
    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (Panel is not { } panel)
            return;

        var windowsPos = e.GetPosition(this);
        var p = new PointF((float)windowsPos.X, (float)windowsPos.Y);
        var isAlt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        var isCtrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var isShift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        var screenPos = PointToScreen(windowsPos);
        var desktopScreenPos = new PointF((float)screenPos.X, (float)screenPos.Y);

        panel.ProcessMouseUp(p, MouseButton.Left, isShift, isCtrl, isAlt, desktopScreenPos);

        ReleaseMouseCapture();

        if (_pendingDoubleClick)
        {
            panel.ProcessMouseDoubleClick(p, MouseButton.Left, isShift, isCtrl, isAlt);
            _pendingDoubleClick = false;
        }
        else
        {
            panel.ProcessMouseClick(p, MouseButton.Left, isShift, isCtrl, isAlt);
        }

        _lastUpTimestamp = e.Timestamp;

        HookRenderingIfNeeded();
        e.Handled = true;
    }

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Panel is not { } panel)
            return;

        var windowsPos = e.GetPosition(this);
        // One standard wheel notch is 120, so a notch gives 1.0 and high-resolution wheels give
        // fractions.
        var delta = e.Delta / 120f;
        panel.ProcessMouseWheel(new PointF((float)windowsPos.X, (float)windowsPos.Y), delta);
        e.Handled = true;
    }

    /// <summary>
    /// When the panel opens a context menu, the double-click state is reset so the next left click
    /// cannot pair with a click made before the menu.
    /// </summary>
    private void OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (Panel is not { } panel)
            return;

        var windowsPos = e.GetPosition(this);
        if (panel.ProcessContextMenu(new PointF((float)windowsPos.X, (float)windowsPos.Y)))
        {
            _pendingDoubleClick = false;
            _lastUpTimestamp = 0;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Requests another handler already served are ignored. Resizable panel content opens a
    /// floating editor, tooltips try a screen tooltip, and everything else becomes a screen popup.
    /// A tooltip whose screen display fails reaches TryShowScreenPopup, which refuses tooltips, so
    /// it stays unhandled.
    /// </summary>
    private void OnPopupRequested(object? sender, PopupRequestEventArgs args)
    {
        if (args.Handled)
            return;

        if (args.Resizable && args.Content is Core.Panel contentPanel)
        {
            ShowResizableEditor(args, contentPanel);
        }
        else if (args.Content.PopupType == PopupType.Tooltip &&
                 args.Content is TooltipPresenter tooltipPresenter &&
                 TryShowScreenTooltip(args, tooltipPresenter))
        {
            return;
        }
        else
        {
            TryShowScreenPopup(args);
        }
    }

    /// <summary>
    /// Converts the canvas position to the screen and back for the position actually applied.
    /// PointToScreen throws when the control has no presentation source, so that case returns
    /// false. If the return conversion fails, the requested position is reported as applied.
    /// </summary>
    private bool TryShowScreenTooltip(PopupRequestEventArgs args,
                                      TooltipPresenter presenter)
    {
        Point screenPosition;
        try
        {
            // `Position` is a canvas-relative top-left.
            screenPosition = PointToScreen(new Point(args.Position.X, args.Position.Y));
        }
        catch
        {
            return false;
        }

        if (!SyrarixPanel.ShowScreenTooltip(args.Id, presenter, screenPosition,
                out var applied))
            return false;

        try
        {
            var appliedCanvasPosition = PointFromScreen(applied);
            args.AppliedPosition = new System.Drawing.PointF(
                (float)appliedCanvasPosition.X,
                (float)appliedCanvasPosition.Y);
        }
        catch
        {
            args.AppliedPosition = args.Position;
        }

        args.Content.ContainingPopupId = args.Id;
        args.Handled = true;
        return true;
    }

    /// <summary>
    /// Uses the requested size, else the content's measured size. When either is missing,
    /// non-finite or non-positive, the content is measured against unbounded space once and the
    /// values are read again. Keyboard focus goes to the popup when asked, and for search controls
    /// and dialogs. The applied screen position is converted back to canvas units for the caller.
    /// </summary>
    private bool TryShowScreenPopup(PopupRequestEventArgs args)
    {
        if (args.Content.PopupType == PopupType.Tooltip)
        {
            return false;
        }

        Point screenPosition;
        System.Drawing.SizeF desired;
        try
        {
            var desiredWidth = args.DesiredWidth > 0 ? args.DesiredWidth : args.Content.DesiredSize.Width;
            var desiredHeight = args.DesiredHeight > 0 ? args.DesiredHeight : args.Content.DesiredSize.Height;
            if (desiredWidth <= 0 || desiredHeight <= 0 ||
                float.IsNaN(desiredWidth) || float.IsNaN(desiredHeight) ||
                float.IsInfinity(desiredWidth) || float.IsInfinity(desiredHeight))
            {
                args.Content.Measure(new System.Drawing.SizeF(float.PositiveInfinity, float.PositiveInfinity));
                desiredWidth = args.DesiredWidth > 0 ? args.DesiredWidth : args.Content.DesiredSize.Width;
                desiredHeight = args.DesiredHeight > 0 ? args.DesiredHeight : args.Content.DesiredSize.Height;
            }

            desired = new System.Drawing.SizeF(desiredWidth, desiredHeight);
            screenPosition = PointToScreen(new Point(args.Position.X, args.Position.Y));
        }
        catch
        {
            return false;
        }

        var takesFocus = args.RequestKeyboardFocus || args.Content is SearchControl ||
                         args.Content.PopupType == PopupType.Dialog;
        if (!SyrarixPanel.ShowScreenPopup(args.Id, args.Content, screenPosition, desired,
                takesFocus, args.OnClosed, out var applied))
            return false;

        try
        {
            var appliedCanvasPosition = PointFromScreen(applied);
            args.AppliedPosition = new System.Drawing.PointF((float)appliedCanvasPosition.X, (float)appliedCanvasPosition.Y);
        }
        catch
        {
            args.AppliedPosition = args.Position;
        }
        args.Content.ContainingPopupId = args.Id;
        args.Handled = true;
        return true;
    }

    /// <summary>
    /// Looks for the id in order: this control's floating editors, then screen tooltips, then
    /// screen popups. Animations are skipped while rendering is degraded. The request is marked
    /// handled once the popup step has run.
    /// </summary>
    private void OnPopupHideRequested(object? sender, PopupHideRequestEventArgs args)
    {
        if (args.Handled)
            return;

        if (_resizableEditors.TryGetValue(args.Id, out var floatingEditor))
        {
            SyrarixPanel.CloseFloatingEditor(floatingEditor);
            args.Handled = true;
            return;
        }

        if (SyrarixPanel.HideScreenTooltip(args.Id,
                !AnimationManager.Instance.IsDegraded))
        {
            args.Handled = true;
            return;
        }

        SyrarixPanel.HideScreenPopup(args.Id,
            !AnimationManager.Instance.IsDegraded);
        args.Handled = true;
    }

    private void OnTextInput(object sender, TextCompositionEventArgs e)
    {
        Panel.ProcessTextInput(e.Text);
        e.Handled = true;
    }

    /// <summary>
    /// Maps editing and navigation keys to ControlKey, and Ctrl+A/C/V to shortcuts. Ctrl+Z, Ctrl+Y
    /// and Ctrl+Shift+Z run undo or redo when no field has focus. Other keys typed into a focused
    /// field are turned into text with the current keyboard layout and state, so characters that
    /// WPF TextInput may not deliver still reach the panel.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        var modifiers = Keyboard.Modifiers;
        var isCtrl = modifiers.HasFlag(ModifierKeys.Control);
        var isAlt = modifiers.HasFlag(ModifierKeys.Alt);
        var isShift = modifiers.HasFlag(ModifierKeys.Shift);

        var key = ControlKey.None;

        switch (e.Key)
        {
            case Key.Back: key = ControlKey.Backspace; break;
            case Key.Delete: key = ControlKey.Delete; break;
            case Key.End: key = ControlKey.End; break;
            case Key.Enter: key = ControlKey.Enter; break;
            case Key.Escape: key = ControlKey.Escape; break;
            case Key.Home: key = ControlKey.Home; break;
            case Key.Left: key = ControlKey.Left; break;
            case Key.Right: key = ControlKey.Right; break;
            case Key.Tab: key = ControlKey.Tab; break;
            case Key.Up: key = ControlKey.Up; break;
            case Key.Down: key = ControlKey.Down; break;
        }

        if (key == ControlKey.None && isCtrl)
        {
            switch (e.Key)
            {
                case Key.A: key = ControlKey.CtrlA; break;
                case Key.C: key = ControlKey.CtrlC; break;
                case Key.V: key = ControlKey.CtrlV; break;
                case Key.Z:
                case Key.Y:
                    // While a field has focus, ctrl+Z/Y is left to it; otherwise it drives the
                    // Rhino document undo.
                    if (!Core.Control.HasActiveFocus)
                    {
                        // Ctrl+Y or Ctrl+Shift+Z redoes; plain Ctrl+Z undoes.
                        var command = e.Key == Key.Y || isShift ? "_Redo" : "_Undo";
                        RhinoApp.RunScript(command, echo: false);
                        e.Handled = true;
                        return;
                    }
                    break;
            }
        }

        if (key != ControlKey.None)
        {
            Panel.ProcessKeyDown(key, isShift, isCtrl, isAlt);
            // Escape also closes every screen popup, without animation.
            if (key == ControlKey.Escape) SyrarixPanel.DismissScreenPopups(false);
            e.Handled = true;
        }
        else if (Core.Control.HasActiveFocus)
        {
            // For IME-processed and system keys, e.Key holds a placeholder, so the real key comes
            // from ImeProcessedKey or SystemKey.
            var virtualKey = KeyInterop.VirtualKeyFromKey(
                e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key == Key.System ? e.SystemKey : e.Key);

            // ToUnicode needs the full 256-entry state so Shift, AltGr and caps lock affect the
            // produced character.
            byte[] keyboardState = new byte[256];
            GetKeyboardState(keyboardState);

            uint scanCode = MapVirtualKey((uint)virtualKey, 0); // MAPVK_VK_TO_VSC

            // Eight characters is enough for what one key press produces, including a dead key
            // combined with a following letter.
            var builder = new System.Text.StringBuilder(8);
            int result = ToUnicode((uint)virtualKey, scanCode, keyboardState, builder, builder.Capacity, 0);

            if (result > 0)
            {
                var text = builder.ToString(0, result);
                // Control characters such as those from Ctrl combinations are dropped here;
                // editing keys reach the panel through ProcessKeyDown.
                if (!char.IsControl(text[0]))
                {
                    Panel.ProcessTextInput(text);
                }
            }
            else if (result < 0)
            {
                // Clear dead key states
                builder.Clear();
                // A negative result leaves a pending dead key in the keyboard state; the repeated
                // call consumes it so it cannot combine with the next key typed.
                ToUnicode((uint)virtualKey, scanCode, keyboardState, builder, builder.Capacity, 0);
            }

            // Marked handled whenever a field has focus, even when no text resulted, so the key
            // does not travel further up the tree.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Raised after each deferred layout completes in PerformPendingLayout, including when nothing
    /// needed redrawing.
    /// </summary>
    public event EventHandler? AutoLayoutCompleted;

    public long RenderedFrameVersion => _renderedFrameVersion;

    internal long LastCommittedPresentedVersionForTests => _lastCommittedPresentedVersion;

    /// <summary>
    /// Carries the frame version that reached the screen; compare it with the version a commit was
    /// requested against.
    /// </summary>
    public sealed class FramePresentedEventArgs : EventArgs
    {
        internal FramePresentedEventArgs(long frameVersion)
        {
            FrameVersion = frameVersion;
        }

        public long FrameVersion { get; }
    }

    /// <summary>
    /// Declared in the order TryInitializePreferredPresenter tries them.
    /// </summary>
    private enum PresenterKind
    {
        DComp = 0,
        D3DImage = 1,
        Readback = 2,
    }

    private Action GetLayoutAction()
    {
        return () => RequestLayout();
    }

    /// <summary>
    /// Off-thread calls re-post the cached layout action at Render priority. Requests raised while
    /// Measure or Arrange run are ignored, because that layout is already under way. Otherwise the
    /// flag is set and the frame clock hooked, so layout happens on the next tick.
    /// </summary>
    private void RequestLayout()
    {
        if (!Dispatcher.CheckAccess())
        {
            if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                Dispatcher.BeginInvoke(DispatcherPriority.Render, _layoutAction);
            return;
        }

        if (_isInLayout)
            return;

        _needsLayout = true;
        HookRenderingIfNeeded();
    }

    /// <summary>
    /// Runs from OnFrameClockTick before the render step. The flag is cleared before the size
    /// check, so a request made while the control has no size is dropped; the debounced resize
    /// handler lays out once a size arrives.
    /// </summary>
    private void PerformPendingLayout()
    {
        if (!_needsLayout || _isInLayout)
            return;

        _needsLayout = false;
        if (Panel is null || ActualWidth <= 0 || ActualHeight <= 0)
            return;

        LayoutUpdate();

        // Without dirty rectangles the whole panel is marked dirty after layout.
        if (!EnableDirtyRectRendering)
            Panel.MarkDirty();

        if (_gpuRenderControl is not null)
        {
            if (!EnableDirtyRectRendering)
                RequestFullRender();

            // With dirty rectangles on and nothing recorded during layout, nothing changed
            // visually, so no render is scheduled, but listeners are still told layout finished.
            if (EnableDirtyRectRendering && !_fullRenderRequested && _dirtyLogicalRects.Count == 0)
            {
                AutoLayoutCompleted?.Invoke(this, EventArgs.Empty);
                return;
            }

            _needsRender = true;
            _renderContentDirty = true;
            // When the clock is hooked, OnFrameClockTick calls RenderIfNeeded right after this
            // method.
            if (!_isRenderingHooked)
                RenderIfNeeded();
        }
        else
        {
            _needsRender = false;
            InvalidateSkiaVisual();
        }

        AutoLayoutCompleted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reconnects a replacement panel's popup, animation, dirty-region, cursor, drag and layout
    /// callbacks to this control.
    /// </summary>
    private void SubscribeToPanel()
    {
        if (Panel is null)
            return;

        Panel.PopupRequested += OnPopupRequested;
        Panel.PopupHideRequested += OnPopupHideRequested;
        Panel.PropagateAnimationHandlers(InvalidateSkiaVisual, HookRenderingIfNeeded);
        Panel.PropagateDirtyRegionHandler(InvalidateSkiaVisual);
        Panel.PropagateCursorChanged(OnCursorChanged);
        Panel.PropagateAssetDragStarted(OnAssetDragStarted);
        Panel.PropagateNeedsLayout(_layoutAction);
    }

    /// <summary>
    /// Closes floating editors first, over a copy, because each close callback removes its entry
    /// from the dictionary. Then detaches popup events and clears the redraw and animation
    /// delegates, so a disposed or replaced panel no longer drives this control.
    /// </summary>
    private void UnsubscribeFromPanel()
    {
        foreach (var editor in _resizableEditors.Values.ToArray())
            SyrarixPanel.CloseFloatingEditor(editor);

        if (Panel is null)
            return;

        Panel.PopupRequested -= OnPopupRequested;
        Panel.PopupHideRequested -= OnPopupHideRequested;
        Panel.NeedsRedraw = null;
        Panel.NeedsRedrawRect = null;
        Panel.NeedsAnimation = null;
        Panel.PropagateDirtyRegionHandler(null);
    }

    /// <summary>
    /// The drag starts from a posted callback, after the current mouse handler has returned. Mouse
    /// capture is released in both WPF and the panel so the drag-and-drop loop receives the mouse.
    /// DoDragDrop blocks until the drop ends, and the gradient token and preset are cleared in
    /// finally so a later drop cannot use them. Other assets travel as named data formats.
    /// </summary>
    private void OnAssetDragStarted(AssetDragData data)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var dataObj = new System.Windows.DataObject();
            if (!IsLoaded || Panel is null || Panel.IsDisposed)
                return;
            ReleaseMouseCapture();
            Core.Control.ClearMouseCaptureIfRoot(Panel);
            if (data.Gradient is not null)
            {
                var token = Guid.NewGuid().ToString("N");
                _gradientDragToken = token;
                _gradientDragPreset = data.Gradient;
                dataObj.SetData(GradientDragFormat, token);
                try
                {
                    DragDrop.DoDragDrop(this, dataObj, System.Windows.DragDropEffects.Copy);
                }
                finally
                {
                    _gradientDragToken = null;
                    _gradientDragPreset = null;
                }
                return;
            }

            dataObj.SetData("SyrarixAsset", true);
            dataObj.SetData("AssetName", data.AssetName);
            dataObj.SetData("AssetCategory", data.AssetCategory);

            DragDrop.DoDragDrop(this, dataObj, System.Windows.DragDropEffects.Copy);
        }));
    }

    /// <summary>
    /// Posted to the dispatcher so callers on any thread can change it. Cursor kinds without an
    /// entry fall back to Arrow.
    /// </summary>
    private void OnCursorChanged(CursorType cursorType)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            this.Cursor = cursorType switch
            {
                CursorType.Custom => System.Windows.Input.Cursors.Pen,
                CursorType.Text => System.Windows.Input.Cursors.IBeam,
                CursorType.ResizeNS => System.Windows.Input.Cursors.SizeNS,
                CursorType.ResizeEW => System.Windows.Input.Cursors.SizeWE,
                CursorType.ResizeNWSE => System.Windows.Input.Cursors.SizeNWSE,
                CursorType.ResizeNESW => System.Windows.Input.Cursors.SizeNESW,
                CursorType.SizeAll => System.Windows.Input.Cursors.Hand,
                CursorType.DragMove => System.Windows.Input.Cursors.Hand,
                CursorType.DragCopy => System.Windows.Input.Cursors.Hand,
                _ => System.Windows.Input.Cursors.Arrow
            };
        }));
    }

    /// <summary>
    /// A no-op for the current panel. Otherwise the old panel is unsubscribed and disposed before
    /// the new one is attached, and the background is resynced even if its color matches. The
    /// render flags are set for the next RenderIfNeeded call; this method does not schedule one
    /// itself.
    /// </summary>
    public void ReplacePanel(Core.Panel newPanel)
    {
        if (Panel == newPanel)
            return;

        UnsubscribeFromPanel();
        Panel?.Dispose();

        Panel = newPanel;
        if (Panel is not null)
            SubscribeToPanel();

        _hasSyncedHostBackground = false;
        SyncHostBackground();
        LayoutUpdate();
        RequestFullRender();
        _needsRender = true;
        _renderContentDirty = true;
    }

    /// <summary>
    /// Background sync runs first, even when the size is still zero. An override replaces the
    /// actual size, as ForceLayout passes it. The in-layout flag is reset in finally so an
    /// exception in Measure or Arrange cannot leave invalidations suppressed.
    /// </summary>
    private void LayoutUpdate(SizeF? sizeOverride = null)
    {
        SyncHostBackground();

        var w = sizeOverride?.Width ?? (float)ActualWidth;
        var h = sizeOverride?.Height ?? (float)ActualHeight;

        if (w <= 0 || h <= 0)
            return;

        if (Panel is null)
            return;

        _needsLayout = false;
        var size = new SizeF(w, h);
        _isInLayout = true;
        try
        {
            Panel.Measure(size);
            Panel.Arrange(new RectangleF(0, 0, size.Width, size.Height));
        }
        finally
        {
            _isInLayout = false;
        }
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        _resizeDebounceTimer.Stop();
        _resizeDebounceTimer.Start();
    }

    /// <summary>
    /// After the debounce, lays out at the new size and renders in full immediately, because the
    /// surface size changed and old dirty rectangles no longer apply.
    /// </summary>
    private void OnResizeTimerElapsed(object? sender, EventArgs e)
    {
        _resizeDebounceTimer.Stop();
        LayoutUpdate();

        if (_gpuRenderControl is not null)
        {
            RequestFullRender();
            _needsRender = true;
            _renderContentDirty = true;
            RenderIfNeeded();
        }
        else
        {
            _needsRender = false;
            InvalidateSkiaVisual();
        }
    }

    /// <summary>
    /// Off-thread calls re-post at Render priority. The flag makes hooking idempotent, so every
    /// call site can ask freely.
    /// </summary>
    private void HookRenderingIfNeeded()
    {
        if (!Dispatcher.CheckAccess())
        {
            if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(HookRenderingIfNeeded));
            return;
        }

        if (_isRenderingHooked)
            return;
        SkiaFrameClock.Hook(this);
        _isRenderingHooked = true;
    }

    /// <summary>
    /// Remote sessions use readback directly, as does any process where a D3DImage presenter has
    /// failed before.
    /// </summary>
    private bool ShouldUseGpuReadbackPresentation() =>
        System.Windows.Forms.SystemInformation.TerminalServerSession || IsD3DImagePresentationDisabledForProcess();

    private static bool IsD3DImagePresentationDisabledForProcess() =>
        Interlocked.CompareExchange(ref _d3dImagePresentationDisabledForProcess, 0, 0) != 0;

    /// <summary>
    /// One frame-clock step: layout, then render. A commit still pending after the render keeps the
    /// render flags up, so the next tick tries again. The control unhooks itself only when no
    /// animation runs and nothing is pending, and any later request hooks it again.
    /// </summary>
    internal void OnFrameClockTick()
    {
        if (!_isRenderingHooked)
            return;

        PerformPendingLayout();
        RenderIfNeeded();
        if (HasPendingPresentationCommit)
        {
            RequestFullRender();
            _needsRender = true;
            _renderContentDirty = true;
        }

        if (!AnimationManager.Instance.HasAnyActive && !_needsLayout && !_needsRender && !HasPendingPresentationCommit && _isRenderingHooked)
        {
            SkiaFrameClock.Unhook(this);
            _isRenderingHooked = false;
        }
    }

    /// <summary>
    /// Returns a target only while this process has a gradient drag in progress, the drag data
    /// carries the matching token, and the panel is live. The target is found by hit-testing the
    /// panel at the drag position in layout units.
    /// </summary>
    private IGradientPresetDropTarget? GradientDropTarget(System.Windows.DragEventArgs e)
    {
        if (!IsLoaded || Panel is null || Panel.IsDisposed ||
            _gradientDragPreset is null || _gradientDragToken is null)
            return null;
        if (!e.Data.GetDataPresent(GradientDragFormat, false) ||
            e.Data.GetData(GradientDragFormat, false) as string != _gradientDragToken)
            return null;
        var point = e.GetPosition(this);
        return GradientPresetDrop.FindTarget(Panel, new PointF((float)point.X,
            (float)point.Y));
    }

    protected override void OnPreviewDragEnter(System.Windows.DragEventArgs e)
    {
        base.OnPreviewDragEnter(e);
        UpdateGradientDropFeedback(e);
    }

    protected override void OnPreviewDragOver(System.Windows.DragEventArgs e)
    {
        base.OnPreviewDragOver(e);
        UpdateGradientDropFeedback(e);
    }

    /// <summary>
    /// Shows Copy only over a valid gradient target and None elsewhere; marking the event handled
    /// stops other handlers from overriding the effect.
    /// </summary>
    private void UpdateGradientDropFeedback(System.Windows.DragEventArgs e)
    {
        e.Effects = GradientDropTarget(e) is not null
            ? System.Windows.DragDropEffects.Copy
            : System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Copy is reported only when the target accepted the preset; a refused drop reports None.
    /// </summary>
    protected override void OnPreviewDrop(System.Windows.DragEventArgs e)
    {
        base.OnPreviewDrop(e);
        var target = GradientDropTarget(e);
        e.Effects = target is not null && _gradientDragPreset is not null &&
            target.ApplyGradientPreset(_gradientDragPreset)
            ? System.Windows.DragDropEffects.Copy
            : System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// A second request for an id already open focuses that editor. Gradient editors get the
    /// color-dialog callback for their stops. The close callback removes the dictionary entry and
    /// forwards OnClosed, and the editor is added after ShowFloatingEditor returns. A gradient
    /// editor also gets keyboard focus on its canvas.
    /// </summary>
    private void ShowResizableEditor(PopupRequestEventArgs args, Core.Panel content)
    {
        if (_resizableEditors.TryGetValue(args.Id, out var existingEditor))
        {
            SyrarixPanel.FocusFloatingEditor(existingEditor);
            args.Handled = true;
            return;
        }

        GradientEditorPanel? gradientEditor = content as GradientEditorPanel;
        if (gradientEditor is not null)
            gradientEditor.EditColorStop = EditGradientStopColor;

        content.ContainingPopupId = args.Id;

        var floatingEditor = SyrarixPanel.ShowFloatingEditor(args.Id, args.Title ?? "Editor", content,
            args.DesiredWidth, args.DesiredHeight,
            () =>
            {
                _resizableEditors.Remove(args.Id);
                args.OnClosed?.Invoke();
            });
        _resizableEditors.Add(args.Id, floatingEditor);
        args.Handled = true;
        if (gradientEditor is not null)
            gradientEditor.Canvas.SetFocus();
    }

    /// <summary>
    /// The dialog's preview callback writes each color to the stop for live feedback. Accepting
    /// keeps the final color, cancelling restores the original, and an exception also restores it
    /// before rethrowing.
    /// </summary>
    private static void EditGradientStopColor(GradientStop stop)
    {
        var original = stop.Color;
        var color = new Rhino.Display.Color4f(original);
        try
        {
            var accepted = Rhino.UI.Dialogs.ShowColorDialog(null, ref color, true,
                preview => stop.Color = ToColor(preview));
            stop.Color = accepted ? ToColor(color) : original;
        }
        catch
        {
            stop.Color = original;
            throw;
        }
    }

    /// <summary>
    /// Each channel is clamped to 0..1, scaled by 255 and truncated, so 0.5 becomes 127 and 1.2
    /// becomes 255.
    /// </summary>
    internal static Color ToColor(Rhino.Display.Color4f value) =>
        Color.FromArgb(
            (int)(Math.Clamp(value.A, 0f, 1f) * 255f),
            (int)(Math.Clamp(value.R, 0f, 1f) * 255f),
            (int)(Math.Clamp(value.G, 0f, 1f) * 255f),
            (int)(Math.Clamp(value.B, 0f, 1f) * 255f));
}
