/*
 * Hosts a child window whose content is a DirectComposition visual showing a flip-model swapchain,
 * and draws frames into it with Skia on an ANGLE-backed shared texture. RenderFrame is the entry
 * point. It moves work to the UI thread, makes sure the intermediate surface and swapchain match
 * the requested pixel size, gates new work on fence-tracked frames in flight and observed GPU lag,
 * runs the caller's drawing callback, then copies the damaged regions into the current back buffer
 * and presents without waiting. Layout events only record a target size and scale the visual, so
 * the old buffer stretches until a throttled render reallocates. Presents that cannot run yet are
 * retried by a timer, and a failed present or repeated resize failures mark the device lost.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using syrarix.Data;
using SharpGen.Runtime;
using Vortice;
using Vortice.Direct3D11;
using Vortice.DirectComposition;
using Vortice.DXGI;
using Vortice.Mathematics;
using SkiaSharp;

namespace syrarix.UI.Gpu;

/// <summary>
/// Swapchain-backed composition presenter. Renders each frame through Skia/ANGLE into a shared
/// texture, then copies it into a flip-model swapchain back buffer bound to DirectComposition.
/// </summary>
internal sealed class SyrarixDCompPresenter : HwndHost, ISyrarixGpuPresenter
{
    /// <summary>
    /// Used both as the swapchain's buffer count and as the length of the per-buffer damage array;
    /// back-buffer indices are wrapped modulo this value.
    /// </summary>
    private const int SwapChainBufferCount = 2;
    /// <summary>
    /// When a buffer's accumulated dirty list grows past this many entries it is replaced by null,
    /// which means full-frame damage, so the lists stay bounded.
    /// </summary>
    private const int MaxAccumulatedDamageRects = 64;

    /// <summary>How many submitted frames may be in flight before new renders are skipped.</summary>
    internal const int MaxFramesInFlight = 2;

    /// <summary>Fence wait budget for a single retirement attempt.</summary>
    private const double StuckFenceTimeoutMs = 2000;

    /// <summary>Minimum interval between in-drag resize renders (10 Hz).</summary>
    private const int ResizeRenderThrottleMs = 100;
    /// <summary>
    /// Counted by NoteResizeFailure; the third consecutive failed resize attempt marks presentation
    /// as failed instead of retrying.
    /// </summary>
    private const int MaxConsecutiveResizeFailures = 3;

    /// <summary>GPU lag at or above this counts as pressure.</summary>
    internal const double HighPressureLagMs = 250;

    /// <summary>Render-request floor (4 Hz) under pressure.</summary>
    internal const double PressureRenderIntervalMs = 250;

    /// <summary>
    /// Observed GPU lag, stored as the bit pattern of a double so readers always see a
    /// complete value.
    /// </summary>
    private static long _observedGpuLagBits;
    /// <summary>
    /// Holds the lag published by the most recent RetireCompletedFrames call on any instance;
    /// Interlocked.Read keeps the 64-bit read whole even in a 32-bit process.
    /// </summary>
    internal static double ObservedGpuLagMs =>
        BitConverter.Int64BitsToDouble(Interlocked.Read(ref _observedGpuLagBits));

    /// <summary>
    /// Opt-out kill switch: SYRARIX_DCOMP_BACKPRESSURE=0 (or off) disables fences, submit limits,
    /// and pressure gating entirely.
    /// </summary>
    internal static readonly bool BackPressureDisabledByEnvironment = IsBackPressureDisabledByEnvironment();

    /// <summary>
    /// Evaluated once during type initialization, so changing the variable later in the process has
    /// no effect.
    /// </summary>
    private static bool IsBackPressureDisabledByEnvironment()
    {
        // Matching is case-insensitive, so "OFF" also disables back pressure; an unset variable or
        // any other value leaves it on.
        var value = Environment.GetEnvironmentVariable("SYRARIX_DCOMP_BACKPRESSURE");
        return string.Equals(value, "0", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "off", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Incremented each time IsUnderGpuPressure turns away a new frame in RenderFrameCore.
    /// </summary>
    internal static long PressureSkipCount;

    /// <summary>Diagnostic counters.</summary>
    internal static long PresentCount;
    /// <summary>
    /// Counts deferrals made by DeferPresent, not dropped frames; the deferred present is retried
    /// by the timer.
    /// </summary>
    internal static long PresentSkipCount;
    /// <summary>
    /// Incremented by every HandlePresentFailure call, including failures reached through resize
    /// errors.
    /// </summary>
    internal static long PresentFailureCount;
    /// <summary>
    /// Incremented in the constructor and decremented once in Dispose.
    /// </summary>
    internal static int LiveInstanceCount;
    /// <summary>
    /// Changed only through SetSwapChainAlphaMode, so it counts instances whose current swapchain
    /// uses premultiplied alpha; teardown sets the mode back to false.
    /// </summary>
    internal static int LiveAlphaInstanceCount;
    /// <summary>
    /// Incremented once a resize passes all admission checks and before any allocation, so it also
    /// counts attempts that later fail.
    /// </summary>
    internal static long SurfaceResizeCount;
    internal static long RenderCount;
    /// <summary>
    /// Covers frames turned away by the in-flight cap and resizes that could not be applied, but
    /// not pressure skips, which have their own counter.
    /// </summary>
    internal static long SkippedRenderCount;
    /// <summary>
    /// Counts fences abandoned by RetireCompletedFrames after StuckFenceTimeoutMs.
    /// </summary>
    internal static long StuckFenceCount;

    /// <summary>
    /// When set, TryInitializePresentation throws before touching the device, driving its
    /// teardown-and-return-false path.
    /// </summary>
    internal static bool FailPresentationInitForTests { get; set; }
    /// <summary>
    /// A non-zero value is consumed by the next TryPresent after its real present call: it is reset
    /// to 0 and passed to HandlePresentFailure as the failure code.
    /// </summary>
    internal static int FailNextPresentWithCodeForTests { get; set; }
    /// <summary>
    /// When the hook returns a value, Present uses it as the result instead of calling Present1;
    /// returning null lets the real swapchain present.
    /// </summary>
    internal Func<PresentFlags, int?>? PresentResultForTests { get; set; }

    /// <summary>
    /// Zero when the failure carried no code, as with exceptions and exhausted resize retries.
    /// </summary>
    internal int LastFailureCode => _lastFailureCode;
    private int _lastFailureCode;

    private const int DxgiErrorDeviceRemoved = unchecked((int)0x887A0005);
    /// <summary>
    /// Treated as "try again later" rather than a failure: the present slot is kept and the present
    /// is deferred.
    /// </summary>
    private const int DxgiErrorStillDrawing = unchecked((int)0x887A000A);
    /// <summary>
    /// Both the retry timer interval and the delay DeferPresent stamps into
    /// _presentRetryNotBeforeTicks.
    /// </summary>
    private const double PresentRetryMs = 16.0;

    /// <summary>
    /// True for codes that mean the device is gone (removed/hung/reset) or the driver
    /// failed internally.
    /// </summary>
    internal bool LastFailureWasDeviceLoss =>
        _lastFailureCode == DxgiErrorDeviceRemoved
        || _lastFailureCode == DxgiErrorDeviceHung
        || _lastFailureCode == DxgiErrorDeviceReset
        || _lastFailureCode == DxgiErrorDriverInternalError;

    /// <summary>
    /// Together with DxgiErrorDeviceRemoved, these are the codes LastFailureWasDeviceLoss checks.
    /// </summary>
    private const int DxgiErrorDeviceHung = unchecked((int)0x887A0006);
    private const int DxgiErrorDeviceReset = unchecked((int)0x887A0007);
    private const int DxgiErrorDriverInternalError = unchecked((int)0x887A0020);

    /// <summary>One in-flight frame: its GPU fence and the submit timestamp.</summary>
    private readonly struct PendingFrame
    {
        /// <summary>
        /// The fence is an ANGLE fence handle deleted on retirement; submittedTicks is a Stopwatch
        /// timestamp used to measure how long the frame has been pending.
        /// </summary>
        public PendingFrame(nint fence, long submittedTicks)
        {
            Fence = fence;
            SubmittedTicks = submittedTicks;
        }

        public nint Fence { get; }
        public long SubmittedTicks { get; }
    }

    /// <summary>Number of GPU frames submitted but not yet retired by a fence.</summary>
    internal int FramesInFlightForTests => _framesInFlight.Count;

    /// <summary>True while a resize request is recorded but not yet applied to the surfaces.</summary>
    internal bool IsResizePendingForTests => _resizePending;
    /// <summary>
    /// Acquired in the constructor and disposed last in Dispose; it supplies the D3D11 device, the
    /// EGL render surfaces and the fences used here.
    /// </summary>
    private readonly AngleContext _angleContext;
    /// <summary>
    /// Acquired from SkiaGpuContext in the constructor and handed back through
    /// SkiaGpuContext.Release in Dispose.
    /// </summary>
    private readonly GRContext _grContext;
    /// <summary>
    /// Background priority, so present retries yield to input and layout work.
    /// </summary>
    private readonly DispatcherTimer _presentRetryTimer;
    /// <summary>
    /// One-shot in practice: each tick stops it, and it is re-armed only while a resize is still
    /// pending.
    /// </summary>
    private readonly DispatcherTimer _resizeRenderTimer;
    /// <summary>
    /// Kept in submit order, so retirement can stop at the first unsignaled fence without looking
    /// at newer ones.
    /// </summary>
    private readonly Queue<PendingFrame> _framesInFlight = new();

    /// <summary>
    /// Skia draws into this texture and TryPresent copies from it; it, _renderTarget, _skSurface
    /// and _renderSurface are created together in TryApplyPendingResize and freed together in
    /// CleanupIntermediateSurface.
    /// </summary>
    private ID3D11Texture2D? _sharedTexture;
    private GRBackendRenderTarget? _renderTarget;
    private SKSurface? _skSurface;
    /// <summary>
    /// Taken from the device and never disposed here; it is only set back to null in teardown.
    /// </summary>
    private ID3D11DeviceContext? _immediateContext;

    private IDXGISwapChain1? _swapChain;
    /// <summary>
    /// Needed for MaximumFrameLatency and the frame-latency waitable handle.
    /// </summary>
    private IDXGISwapChain2? _swapChain2;
    /// <summary>
    /// May be null when the interface is not available; back-buffer indices then come from
    /// _fallbackBackBufferIndex.
    /// </summary>
    private IDXGISwapChain3? _swapChain3;
    /// <summary>
    /// Closed with CloseHandle in TearDownPresentation.
    /// </summary>
    private nint _frameLatencyWaitable = nint.Zero;
    /// <summary>
    /// True once the latency waitable has been consumed but no present has used the slot yet; a
    /// DxgiErrorStillDrawing result sets it back to true so the slot is not lost.
    /// </summary>
    private bool _presentSlotAcquired;
    /// <summary>
    /// Stopwatch timestamp before which TryPresent refuses to run; 0 means no hold.
    /// </summary>
    private long _presentRetryNotBeforeTicks;

    private IDCompositionDevice? _dcompDevice;
    private IDCompositionTarget? _dcompTarget;
    private IDCompositionVisual? _dcompVisual;
    /// <summary>
    /// Exists only while opacity is below 0.999; ApplyOpacityLocked disposes it when the visual
    /// becomes fully opaque.
    /// </summary>
    private IDCompositionEffectGroup? _opacityEffect;
    private float _opacity = 1.0f;

    /// <summary>
    /// Current swapchain buffer size; zero after teardown, which also turns off any stretch.
    /// </summary>
    private int _swapChainWidth;
    private int _swapChainHeight;
    /// <summary>
    /// True while a non-identity scale transform is set on the visual.
    /// </summary>
    private bool _stretchApplied;
    /// <summary>
    /// Set when a new target size arrives while already stretched; the transform update waits for
    /// the throttled resize tick instead of committing on every layout pass.
    /// </summary>
    private bool _stretchDirty;
    /// <summary>
    /// Zero until the first render; IsUnderGpuPressure treats zero as "never rendered" and so never
    /// reports pressure.
    /// </summary>
    private long _lastRenderTicks;
    /// <summary>
    /// Set after a successful resize so the next RenderFrameCore forces a full redraw with the last
    /// content callback.
    /// </summary>
    private bool _surfacesRecreated;
    private bool _swapChainUsesPremultipliedAlpha;

    /// <summary>
    /// True when the swapchain presents with premultiplied alpha (translucent clear color).
    /// </summary>
    internal bool PresentsWithAlpha => _swapChainUsesPremultipliedAlpha;
    private SKColor _clearColor = SKColors.Transparent;
    /// <summary>
    /// EGL surface wrapping _sharedTexture; nint.Zero while no intermediate surface exists.
    /// </summary>
    private nint _renderSurface = nint.Zero;

    /// <summary>
    /// Per back buffer: null means the whole buffer needs copying, an empty list means it already
    /// matches the shared texture, and a non-empty list holds the rectangles still to copy. The
    /// buffers are tracked apart because the flip model alternates between them.
    /// </summary>
    private readonly List<Int32Rect>?[] _bufferDamage = new List<Int32Rect>?[SwapChainBufferCount];

    /// <summary>
    /// True when some back buffer still has damage to publish; TryPresent does nothing while it is
    /// false.
    /// </summary>
    private bool _hasPendingPresent;
    /// <summary>
    /// Guess at the next back-buffer index, advanced after each successful present and used only
    /// when _swapChain3 is null.
    /// </summary>
    private int _fallbackBackBufferIndex;

    private nint _childHwnd = nint.Zero;
    /// <summary>
    /// Size of the intermediate Skia surface, which can lag behind _targetWidth and _targetHeight
    /// until a pending resize is applied.
    /// </summary>
    private int _pixelWidth;
    private int _pixelHeight;
    /// <summary>
    /// Latest size requested by layout; surfaces are reallocated to it lazily on the next render.
    /// </summary>
    private int _targetWidth;
    private int _targetHeight;
    private bool _resizePending;
    private int _consecutiveResizeFailures;
    private bool _isInitialized;
    private bool _disposed;
    private bool _deviceLost;
    /// <summary>
    /// Set once per instance so PresentationFailed is raised at most once.
    /// </summary>
    private bool _presentationFailureRaised;
    /// <summary>
    /// Replayed after a resize, an alpha-mode rebuild or a recreated host window so those frames
    /// show content rather than a bare clear.
    /// </summary>
    private Action<SKImageInfo, SKCanvas>? _lastRenderCallback;
    /// <summary>
    /// Used when no content callback has been seen yet; RenderFrameCore never stores it as
    /// _lastRenderCallback.
    /// </summary>
    private readonly Action<SKImageInfo, SKCanvas> _clearOnlyCallback;

    /// <summary>Background/clear color for the intermediate surface and forwarded SKWindow.</summary>
    public SKColor ClearColor
    {
        get => _clearColor;
        set
        {
            // The rebuild happens only when the color crosses between opaque and translucent,
            // because the alpha mode is fixed at swapchain creation. Going from alpha 255 to 128
            // rebuilds; going from 128 to 0 does not. Without a swapchain or window, the new color
            // simply takes effect at the next initialization.
            var alphaModeChanged = WantsPremultipliedAlpha(value) != WantsPremultipliedAlpha(_clearColor);
            _clearColor = value;
            if (alphaModeChanged && _swapChain is not null && _childHwnd != nint.Zero)
                RecreatePresentationForAlphaChange();
        }
    }

    /// <summary>True when this presenter can accept resize requests without gating them to present cadence.</summary>
    public bool SupportsUngatedPresents => true;

    /// <summary>Raised after initialization once presentation fails permanently.</summary>
    public event EventHandler? PresentationFailed;

    public SyrarixDCompPresenter()
    {
        // The ANGLE context is acquired first; if acquiring the Skia context throws, it is
        // disposed before the exception is rethrown, so it is not held by a half-built instance.
        _angleContext = AngleContext.Acquire();
        try
        {
            _grContext = SkiaGpuContext.Acquire();
        }
        catch
        {
            _angleContext.Dispose();
            throw;
        }
        Focusable = false;
        _clearOnlyCallback = ClearOnly;
        // Both timers are created stopped; they start only from DeferPresent and
        // StartResizeRenderThrottle.
        _presentRetryTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(PresentRetryMs)
        };
        _presentRetryTimer.Tick += OnPresentRetryTick;
        _resizeRenderTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(ResizeRenderThrottleMs)
        };
        _resizeRenderTimer.Tick += OnResizeRenderTick;
        // Loaded records the first size and sets _isInitialized; until then RenderFrameCore and
        // OnSizeChanged do no work.
        Loaded += OnLoaded;
        SizeChanged += OnSizeChanged;
        Interlocked.Increment(ref LiveInstanceCount);
    }

    /// <summary>Horizontal device scale of the hosting presentation source.</summary>
    public float DpiScale
    {
        get
        {
            // Uses the horizontal factor M11 only; returns 1 when the control is not connected to
            // a presentation source.
            var source = PresentationSource.FromVisual(this);
            if (source?.CompositionTarget is not null)
                return (float)source.CompositionTarget.TransformToDevice.M11;
            return 1.0f;
        }
    }

    /// <summary>
    /// Any alpha below 255 selects premultiplied presentation; only fully opaque colors use
    /// AlphaMode.Ignore.
    /// </summary>
    private static bool WantsPremultipliedAlpha(SKColor clearColor) => clearColor.Alpha != 255;

    /// <summary>Tears down and rebuilds the presentation pipeline, preserving the WPF window.</summary>
    private void RecreatePresentationForAlphaChange()
    {
        // Teardown leaves the intermediate Skia surfaces in place; TryInitializePresentation then
        // flags a resize if they no longer match the new swapchain.
        TearDownPresentation();
        if (!TryInitializePresentation())
        {
            RaisePresentationFailure();
            return;
        }
        if (_isInitialized && _lastRenderCallback is not null)
            RenderFrame(_lastRenderCallback);
    }

    // ── HwndHost ──

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        // A plain child "static" window with WS_EX_NOREDIRECTIONBITMAP, so it has no GDI
        // redirection surface under the composition content; it starts at 1x1 and layout sizes it.
        _childHwnd = NativeMethods.CreateWindowExW(
            NativeMethods.WS_EX_NOREDIRECTIONBITMAP,
            "static", string.Empty,
            NativeMethods.WS_CHILD | NativeMethods.WS_VISIBLE,
            0, 0, 1, 1,
            hwndParent.Handle, nint.Zero, NativeMethods.GetModuleHandleW(null), nint.Zero);

        if (_childHwnd == nint.Zero)
            throw new InvalidOperationException("Failed to create DComp host window");

        // A failed setup does not throw: the window handle is still returned and the failure
        // reaches callers through PresentationFailed.
        if (!TryInitializePresentation())
        {
            RaisePresentationFailure();
        }
        else if (_isInitialized && _lastRenderCallback is not null)
        {
            // Publish one more frame once the new host window is ready.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                // The state is checked again because the presenter can be disposed, or lose its
                // device, before this queued callback runs.
                if (!_disposed && _isInitialized && _lastRenderCallback is not null)
                    RenderFrame(_lastRenderCallback);
            }));
        }

        return new HandleRef(this, _childHwnd);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        // The composition target bound to this window, and the swapchain it shows, are released
        // before the window itself is destroyed.
        TearDownPresentation();

        if (hwnd.Handle != nint.Zero)
            NativeMethods.DestroyWindow(hwnd.Handle);
        _childHwnd = nint.Zero;
    }

    protected override nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Returning HTTRANSPARENT sends mouse hit-testing through to the parent window, so input
        // reaches the WPF elements instead of this child.
        if (msg == NativeMethods.WM_NCHITTEST)
        {
            handled = true;
            return new nint(NativeMethods.HTTRANSPARENT);
        }
        return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
    }

    // ── Lifecycle ──

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The size is recorded before _isInitialized is set; a zero size is skipped and left for a
        // later SizeChanged.
        var (w, h) = GetPixelSize();
        if (w > 0 && h > 0)
            RequestSurfaceSize(w, h);
        _isInitialized = true;
        // When there is no content callback yet but a resize is pending, the throttle timer
        // renders a cleared frame instead.
        if (_lastRenderCallback is not null)
            RenderFrame(_lastRenderCallback);
        else if (_resizePending)
            StartResizeRenderThrottle();
    }

    /// <summary>
    /// Records the target surface size and updates the stretch transform. The actual surface
    /// reallocation runs the next time a frame is rendered (EnsureResources/TryApplyPendingResize).
    /// </summary>
    private void RequestSurfaceSize(int w, int h)
    {
        // Example: intermediate and swapchain at 800x600 and a request for 1000x600 make the
        // resize pending; a request for 800x600 clears the flag. A missing intermediate surface
        // always makes it pending.
        _targetWidth = w;
        _targetHeight = h;
        bool intermediateExists = _skSurface is not null && _renderSurface != nint.Zero && _sharedTexture is not null;
        _resizePending = !intermediateExists || w != _pixelWidth || h != _pixelHeight ||
                         (_swapChain is not null && (w != _swapChainWidth || h != _swapChainHeight));
        // When not yet stretched, or when nothing is pending, the transform is updated now: a
        // scale for a new size, or the identity once the sizes match again.
        if (!_resizePending || !_stretchApplied)
        {
            UpdateStretchTransform();
            return;
        }
        // Already stretched: defer the visual update to the throttled resize render.
        _stretchDirty = true;
    }

    private void StartResizeRenderThrottle()
    {
        // Starting only when stopped keeps a single tick outstanding however many size changes
        // arrive.
        if (!_resizeRenderTimer.IsEnabled)
            _resizeRenderTimer.Start();
    }

    /// <summary>Throttled resize-clear tick: renders a cleared frame at most ~10 Hz.</summary>
    private void OnResizeRenderTick(object? sender, EventArgs e)
    {
        // Stopped first so each arming yields one tick; it is re-armed below only while the resize
        // is still pending.
        _resizeRenderTimer.Stop();
        if (_disposed || !_isInitialized || !_resizePending || _deviceLost)
            return;

        // Prefers the last content callback so the resized frame shows content; falls back to a
        // plain clear.
        RenderFrame(_lastRenderCallback ?? _clearOnlyCallback);

        // Skips keep the timer armed so a full-speed drag cannot go stale mid-resize.
        if (_resizePending && !_deviceLost)
        {
            if (_stretchDirty) UpdateStretchTransform();
            StartResizeRenderThrottle();
        }
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Size changes before Loaded are ignored, and zero sizes such as a collapsed control keep
        // the existing surfaces.
        if (!_isInitialized) return;
        var (w, h) = GetPixelSize();
        if (w <= 0 || h <= 0) return;

        RequestSurfaceSize(w, h);
        if (!_resizePending) return;

        // With back pressure disabled, each size change renders at once instead of going through
        // the 10 Hz throttle.
        if (BackPressureDisabledByEnvironment)
            RenderFrame(_lastRenderCallback ?? _clearOnlyCallback);
        else
            StartResizeRenderThrottle();
    }

    private void ClearOnly(SKImageInfo info, SKCanvas canvas)
    {
        canvas.Clear(_clearColor);
    }

    private (int w, int h) GetPixelSize()
    {
        var source = PresentationSource.FromVisual(this);
        double dpiScaleX = 1.0, dpiScaleY = 1.0;
        if (source?.CompositionTarget is not null)
        {
            var transform = source.CompositionTarget.TransformToDevice;
            dpiScaleX = transform.M11; dpiScaleY = transform.M22;
        }
        // Rounded up so partial device pixels are covered: 100.5 DIPs at scale 1.25 is 125.625,
        // giving 126.
        int w = (int)Math.Ceiling(ActualWidth * dpiScaleX);
        int h = (int)Math.Ceiling(ActualHeight * dpiScaleY);
        return (w, h);
    }

    private bool TryInitializePresentation()
    {
        try
        {
            if (FailPresentationInitForTests)
                throw new InvalidOperationException("Composition swapchain creation failed (headed-test fault).");

            var device = _angleContext.GetDevice();
            // Nothing has been created yet at this point, so returning false needs no teardown.
            if (device is null) return false;
            _immediateContext = device.ImmediateContext;

            var (w, h) = GetPixelSize();
            // Clamped to 1 so a control that has not been laid out yet still gets a 1x1 swapchain;
            // the real size arrives later through RequestSurfaceSize.
            w = Math.Max(1, w);
            h = Math.Max(1, h);

            // The factory comes from the device's own adapter, so the swapchain is created on the
            // same adapter as the rendering device.
            using var dxgiDevice = device.QueryInterface<IDXGIDevice>();
            using var adapter = dxgiDevice.GetAdapter();
            using var factory = ((IDXGIObject)adapter).GetParent<IDXGIFactory2>();

            bool wantsPremultipliedAlpha = WantsPremultipliedAlpha(_clearColor);

            var desc = new SwapChainDescription1
            {
                Width = (uint)w,
                Height = (uint)h,
                Format = Format.B8G8R8A8_UNorm,
                Stereo = false,
                SampleDescription = new SampleDescription(1, 0),
                BufferUsage = Vortice.DXGI.Usage.RenderTargetOutput,
                BufferCount = (uint)SwapChainBufferCount,
                Scaling = Scaling.Stretch,
                // Maximum frame latency explicitly caps queued frames at one.
                SwapEffect = SwapEffect.FlipSequential,
                AlphaMode = wantsPremultipliedAlpha ? AlphaMode.Premultiplied : AlphaMode.Ignore,
                Flags = SwapChainFlags.FrameLatencyWaitableObject
            };

            // A composition swapchain is not tied to a window; it becomes visible only through the
            // visual content set below.
            _swapChain = factory.CreateSwapChainForComposition(device, desc);
            // Keeps _swapChainUsesPremultipliedAlpha and the live alpha counter in step with the
            // mode just used for creation.
            SetSwapChainAlphaMode(wantsPremultipliedAlpha);

            _swapChain2 = _swapChain.QueryInterface<IDXGISwapChain2>();
            // With a latency of one, the waitable handle signals when another frame may be queued;
            // TryAcquirePresentSlot polls it.
            _swapChain2.MaximumFrameLatency = 1;
            _frameLatencyWaitable = _swapChain2.FrameLatencyWaitableObject;
            // Any slot held earlier belonged to the previous swapchain and its waitable.
            _presentSlotAcquired = false;
            _swapChain3 = _swapChain.QueryInterfaceOrNull<IDXGISwapChain3>();

            _swapChainWidth = w;
            _swapChainHeight = h;

            _dcompDevice = DComp.DCompositionCreateDevice<IDCompositionDevice>(dxgiDevice);
            _dcompDevice.CreateTargetForHwnd(_childHwnd, true, out _dcompTarget).CheckError();

            _dcompVisual = _dcompDevice.CreateVisual();
            _dcompVisual.SetContent(_swapChain).CheckError();
            // Linear filtering applies while the stretch transform scales the swapchain between a
            // layout change and the matching reallocation.
            _dcompVisual.SetBitmapInterpolationMode(BitmapInterpolationMode.Linear).CheckError();

            _dcompTarget.SetRoot(_dcompVisual).CheckError();
            _stretchApplied = false;
            // Re-applies the stored opacity to the new visual; the Commit below publishes the
            // content, root and effect changes together.
            ApplyOpacityLocked();
            _dcompDevice.Commit().CheckError();

            // The new buffers hold no content, so every buffer is marked for a full copy.
            ResetDamageToFull();

            _deviceLost = false;

            // Publish an initial cleared buffer before layout has run.
            PresentClearFrame(device);

            // If the intermediate surface is missing or its size differs from the new swapchain, a
            // resize is flagged; the target falls back to the swapchain size when layout has not
            // requested one yet.
            bool sizeMismatch = _pixelWidth != _swapChainWidth || _pixelHeight != _swapChainHeight
                                || _skSurface is null;
            if (sizeMismatch)
            {
                if (_targetWidth <= 0 || _targetHeight <= 0)
                {
                    _targetWidth = w;
                    _targetHeight = h;
                }
                _resizePending = true;
            }

            // Runs after the pending flag is settled, so the visual is scaled whenever the
            // requested size differs from the swapchain.
            UpdateStretchTransform();

            return true;
        }
        catch (Exception)
        {
            // Any failure part-way through releases whatever was created, and the caller reports
            // the failure.
            TearDownPresentation();
            return false;
        }
    }

    /// <summary>Presents a single clear frame on a DXGI composition swapchain.</summary>
    private void PresentClearFrame(ID3D11Device device)
    {
        // Best effort: it returns quietly when the swapchain is missing, no present slot is free,
        // the present fails or an exception is thrown.
        if (_swapChain is null || _immediateContext is null)
            return;
        try
        {
            if (!TryAcquirePresentSlot()) return;

            // Clears buffer 0, the same buffer index TryPresent uses for its copies.
            using var backBuffer = _swapChain.GetBuffer<ID3D11Texture2D>(0);
            using var rtv = device.CreateRenderTargetView(backBuffer);
            // Premultiplied alpha requires scaling the RGB components by alpha; for opaque we keep alpha at 1.
            float alpha = _swapChainUsesPremultipliedAlpha ? _clearColor.Alpha / 255f : 1f;
            _immediateContext.ClearRenderTargetView(rtv,
                new Color4(_clearColor.Red / 255f * alpha, _clearColor.Green / 255f * alpha, _clearColor.Blue / 255f * alpha, alpha));
            var result = Present(PresentFlags.DoNotWait);
            // A present consumes the slot; on DxgiErrorStillDrawing nothing was queued, so the
            // slot is kept for the next attempt.
            _presentSlotAcquired = false;
            if (result.Code == DxgiErrorStillDrawing)
            {
                _presentSlotAcquired = true;
                return;
            }
            if (result.Failure)
                return;

            // Keep render and hit-test callers aligned with the swapchain's active back buffer.
            _fallbackBackBufferIndex = _swapChain3 is not null
                ? checked((int)_swapChain3.CurrentBackBufferIndex)
                : (_fallbackBackBufferIndex + 1) % SwapChainBufferCount;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Only real transitions touch the counter, so repeated calls with the same value do not count
    /// twice.
    /// </summary>
    private void SetSwapChainAlphaMode(bool usesAlpha)
    {
        if (_swapChainUsesPremultipliedAlpha == usesAlpha)
            return;
        _swapChainUsesPremultipliedAlpha = usesAlpha;
        if (usesAlpha)
            Interlocked.Increment(ref LiveAlphaInstanceCount);
        else
            Interlocked.Decrement(ref LiveAlphaInstanceCount);
    }

    public void SetOpacity(float opacity)
    {
        // Out-of-range values are clamped, and changes under 0.001 are ignored to avoid needless
        // commits: going from 1.0 to 0.9995 does nothing.
        opacity = Math.Clamp(opacity, 0.0f, 1.0f);
        if (Math.Abs(opacity - _opacity) < 0.001f) return;
        _opacity = opacity;

        // Before the visual exists, only the value is stored; TryInitializePresentation applies it
        // later through ApplyOpacityLocked.
        if (_dcompDevice is null || _dcompVisual is null) return;
        try
        {
            ApplyOpacityLocked();
            _dcompDevice.Commit().CheckError();
        }
        catch (Exception)
        {
        }
    }

    private void ApplyOpacityLocked()
    {
        // Does not commit; callers call Commit afterwards so the effect change is published with
        // their other changes.
        if (_dcompDevice is null || _dcompVisual is null) return;

        // At 0.999 or above, the effect is removed and disposed instead of being set to a near-1
        // opacity.
        if (_opacity >= 0.999f)
        {
            _dcompVisual.SetEffect(null).CheckError();
            _opacityEffect?.Dispose();
            _opacityEffect = null;
            return;
        }

        if (_opacityEffect is null)
            _opacityEffect = _dcompDevice.CreateEffectGroup();
        _opacityEffect.SetOpacity(_opacity).CheckError();
        _dcompVisual.SetEffect(_opacityEffect).CheckError();
    }

    private void UpdateStretchTransform()
    {
        if (_dcompDevice is null || _dcompVisual is null) return;

        // A stretch is needed only while a resize is pending and the target differs from the
        // swapchain. Example: swapchain 800x600 and target 1000x750 give a scale of 1.25 by 1.25.
        bool shouldStretch = _resizePending
                             && _swapChainWidth > 0 && _swapChainHeight > 0
                             && _targetWidth > 0 && _targetHeight > 0
                             && (_targetWidth != _swapChainWidth || _targetHeight != _swapChainHeight);
        _stretchDirty = false;

        // When no stretch is needed and none is applied, there is nothing to change and no Commit
        // is made.
        if (!shouldStretch && !_stretchApplied)
            return;

        try
        {
            if (shouldStretch)
            {
                float sx = (float)_targetWidth / _swapChainWidth;
                float sy = (float)_targetHeight / _swapChainHeight;
                _dcompVisual.SetTransform(System.Numerics.Matrix3x2.CreateScale(sx, sy)).CheckError();
                _stretchApplied = true;
            }
            else
            {
                // Once the swapchain matches, or no resize is pending, the identity transform is
                // restored and _stretchApplied is cleared.
                _dcompVisual.SetTransform(System.Numerics.Matrix3x2.Identity).CheckError();
                _stretchApplied = false;
            }
            _dcompDevice.Commit().CheckError();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Reads back the shared render target into a bitmap (UI thread only).</summary>
    public bool TryCaptureFrame(out SKBitmap? bitmap)
    {
        bitmap = null;
        // Returns false before initialization, after disposal or without a shared texture.
        if (_disposed || _sharedTexture is null || !_isInitialized)
            return false;
        // Calls from other threads get false instead of touching the device context.
        if (!Dispatcher.CheckAccess()) return false;

        // Reads back at the intermediate size (_pixelWidth by _pixelHeight), which can differ from
        // the swapchain size during a resize.
        bitmap = GpuFrameReadback.Capture(_angleContext.GetDevice()!, _sharedTexture, _pixelWidth, _pixelHeight);
        return bitmap is not null;
    }

    /// <summary>
    /// Releases only the composition and swapchain side; the intermediate Skia surfaces and tracked
    /// fences are released separately in Dispose.
    /// </summary>
    private void TearDownPresentation()
    {
        _presentRetryTimer.Stop();
        _presentRetryNotBeforeTicks = 0;
        // Resetting the alpha mode here keeps LiveAlphaInstanceCount accurate while no swapchain
        // exists.
        SetSwapChainAlphaMode(false);
        _opacityEffect?.Dispose();
        _opacityEffect = null;
        // Composition objects are released before the swapchain they show.
        _dcompVisual?.Dispose(); _dcompVisual = null;
        _dcompTarget?.Dispose(); _dcompTarget = null;
        _dcompDevice?.Dispose(); _dcompDevice = null;
        _stretchApplied = false;
        if (_frameLatencyWaitable != nint.Zero)
        {
            _ = NativeMethods.CloseHandle(_frameLatencyWaitable);
            _frameLatencyWaitable = nint.Zero;
        }
        _presentSlotAcquired = false;
        _swapChain3?.Dispose(); _swapChain3 = null;
        _swapChain2?.Dispose(); _swapChain2 = null;
        _swapChain?.Dispose(); _swapChain = null;
        _immediateContext = null;
        // Zero sizes ensure the next initialization or resize treats the swapchain as new.
        _swapChainWidth = 0; _swapChainHeight = 0;
        _hasPendingPresent = false;
        _fallbackBackBufferIndex = 0;
    }

    /// <summary>
    /// Retires finished frames oldest-first, non-blocking. A frame still unsignaled after
    /// the stuck timeout is treated as a hung fence; its tracking is dropped so the submit
    /// cap cannot hang the app.
    /// </summary>
    private void RetireCompletedFrames()
    {
        // Lag is the age of the oldest unsignaled frame, or 0 when every tracked frame has
        // retired.
        double maxLagMs = 0.0;
        while (_framesInFlight.Count > 0)
        {
            var oldest = _framesInFlight.Peek();
            // A zero timeout makes this a poll, so the UI thread never blocks on the GPU here.
            var fenceResult = _angleContext.WaitForFence(oldest.Fence, System.TimeSpan.Zero, false);
            if (fenceResult == GpuFenceWaitResult.Timeout)
            {
                double elapsedMs = (Stopwatch.GetTimestamp() - oldest.SubmittedTicks) * 1000.0
                    / Stopwatch.Frequency;
                // Example: an unsignaled frame submitted 300 ms ago sets the lag to 300, at or
                // above HighPressureLagMs, and stops the loop. One submitted 2100 ms ago is
                // counted as stuck, dropped, and the loop goes on to the next frame.
                if (elapsedMs < StuckFenceTimeoutMs)
                {
                    // Sample the live frame's age so the pressure gate sees a stall even
                    // while it waits on the GPU.
                    maxLagMs = elapsedMs;
                    break;
                }

                Interlocked.Increment(ref StuckFenceCount);
                if (StutterTrace.Enabled)
                    StutterTrace.Emit("dcomp.fenceStuck", elapsedMs);
            }

            // Any result other than a pending timeout retires the frame, so the in-flight
            // budget cannot get stuck behind a dead context.
            _angleContext.DeleteFence(oldest.Fence);
            _framesInFlight.Dequeue();
        }

        // Publish the current lag atomically; 0 at steady state lets the gate admit a
        // render right after the last fence retires.
        Interlocked.Exchange(ref _observedGpuLagBits,
            BitConverter.DoubleToInt64Bits(maxLagMs));
    }

    /// <summary>
    /// GPU lag judged at render time: a lag spike together with a recent (&lt;250 ms since
    /// last render) render means the GPU queue is backed up, so renders get skipped while
    /// pressure lasts.
    /// </summary>
    private bool IsUnderGpuPressure(out double lagMs)
    {
        // Pressure needs both high lag and a recent render. With 300 ms lag and a render 100 ms
        // ago the frame is skipped; with the last render 400 ms ago it is admitted, so a frame
        // still gets through roughly every 250 ms under sustained lag.
        lagMs = ObservedGpuLagMs;
        if (BackPressureDisabledByEnvironment || lagMs < HighPressureLagMs) return false;

        double msSinceRender = _lastRenderTicks == 0
            ? double.PositiveInfinity
            : (Stopwatch.GetTimestamp() - _lastRenderTicks) * 1000.0 / Stopwatch.Frequency;
        return msSinceRender < HighPressureLagMs;
    }

    /// <summary>
    /// Retirement, then the admission decision: a new frame is admitted while fewer than
    /// MaxFramesInFlight frames are unsignaled.
    /// </summary>
    private bool CanSubmitFrame()
    {
        // Retirement runs first so frames finished since the last check free their slots before
        // the count is compared.
        RetireCompletedFrames();
        return BackPressureDisabledByEnvironment || _framesInFlight.Count < MaxFramesInFlight;
    }

    /// <summary>Fences the just-submitted frame so retirement frees a submit slot.</summary>
    private void TrackSubmittedFrame()
    {
        // Called after the present, so the fence follows the copy and present work for this frame.
        var fence = _angleContext.CreateFence();
        // When no fence can be created the frame is not counted, so it does not use up the
        // in-flight budget.
        if (fence == nint.Zero)
            return; // Without a fence the frame is not tracked.
        // Flushing submits the fence command so the GPU can signal it; an unsubmitted fence would
        // be reported as pending and eventually as stuck.
        _angleContext.FlushGpu();
        _framesInFlight.Enqueue(new PendingFrame(fence, Stopwatch.GetTimestamp()));
    }

    private void ReleaseTrackedFrames()
    {
        // Deletes the fences without waiting for them to signal.
        while (_framesInFlight.Count > 0)
            _angleContext.DeleteFence(_framesInFlight.Dequeue().Fence);
    }

    /// <summary>Counts a skipped render for diagnostics and the stutter trace.</summary>
    private void NoteSkippedRender()
    {
        Interlocked.Increment(ref SkippedRenderCount);
        if (StutterTrace.Enabled)
            StutterTrace.Emit("dcomp.renderSkip", _framesInFlight.Count);
    }

    private bool TryApplyPendingResize()
    {
        // Returns true only when nothing is pending; a pending resize blocked by disposal or
        // device loss returns false.
        if (!_resizePending || _disposed || _deviceLost) return !_resizePending;
        if (_swapChain is null || _childHwnd == nint.Zero) return false;
        if (_targetWidth <= 0 || _targetHeight <= 0) return false;
        // Skipped while throttled so a full-speed drag cannot create pending swapchain
        // buffers.
        if (!CanSubmitFrame()) return false;
        // A slot acquired here stays held in _presentSlotAcquired and is used by the present that
        // follows the resize.
        if (!BackPressureDisabledByEnvironment && !TryAcquirePresentSlot())
            return false;
        // Skipped when video memory headroom is low; the resize stays pending and the request is
        // retried later.
        if (!BackPressureDisabledByEnvironment && !GpuDiagnostics.HasVideoMemoryHeadroom())
            return false;

        // Capture the target up front: all early returns precede it, so a successful
        // pass always runs with the stamped size.
        var targetWidth = _targetWidth;
        var targetHeight = _targetHeight;

        Interlocked.Increment(ref SurfaceResizeCount);
        if (StutterTrace.Enabled)
            StutterTrace.Emit("dcomp.resize", targetWidth, $"{targetHeight}");

        try
        {
            // The old surfaces are freed before the new ones are allocated.
            CleanupIntermediateSurface();

            _sharedTexture = _angleContext.CreateSharedTexture(targetWidth, targetHeight);
            if (_sharedTexture is null)
                return NoteResizeFailure("Failed to create intermediate texture");

            _renderSurface = _angleContext.CreateSurfaceForTexture(_sharedTexture, targetWidth, targetHeight);
            if (_renderSurface == nint.Zero)
                return NoteResizeFailure("Failed to create EGL render surface");

            if (!_angleContext.MakeSurfaceCurrent(_renderSurface))
                return NoteResizeFailure("Failed to make EGL render surface current");

            // Resetting every state bit tells Skia that the GL state may have changed after a
            // different EGL surface was made current.
            _grContext.ResetContext(unchecked((GRBackendState)(-1)));

            // Framebuffer 0 of the current EGL surface, no multisampling and an 8-bit stencil,
            // drawn top-left origin as RGBA8888.
            var fbInfo = new GRGlFramebufferInfo(0, SkiaExtensions.ToGlSizedFormat(SKColorType.Rgba8888));
            _renderTarget = new GRBackendRenderTarget(targetWidth, targetHeight, 0, 8, fbInfo);
            _skSurface = SKSurface.Create(_grContext, _renderTarget, GRSurfaceOrigin.TopLeft, SKColorType.Rgba8888);
            if (_skSurface is null)
                return NoteResizeFailure("Failed to create SKSurface");

            // The swapchain is resized only when its size differs; for example, a swapchain just
            // created at the target size keeps its buffers.
            if (targetWidth != _swapChainWidth || targetHeight != _swapChainHeight)
            {
                var rc = _swapChain.ResizeBuffers(
                    (uint)SwapChainBufferCount, (uint)targetWidth, (uint)targetHeight,
                    Format.B8G8R8A8_UNorm, SwapChainFlags.FrameLatencyWaitableObject);
                // A failed buffer resize is treated at once as a presentation failure, without the
                // three-strike count, and the new intermediate surfaces are freed.
                if (rc.Failure)
                {
                    CleanupIntermediateSurface();
                    HandlePresentFailure(rc.Code);
                    return false;
                }
                _swapChainWidth = targetWidth;
                _swapChainHeight = targetHeight;
                // After ResizeBuffers the fallback index restarts at 0.
                _fallbackBackBufferIndex = 0;
            }

            _pixelWidth = targetWidth;
            _pixelHeight = targetHeight;
            // Clearing the flag and the failure streak only after every step succeeded means a
            // partial failure leaves the resize pending for the next render.
            _resizePending = false;
            _consecutiveResizeFailures = 0;
            _surfacesRecreated = true;
            // Back buffer contents are undefined after a resize; the next present copies full frames.
            ResetDamageToFull();

            return true;
        }
        catch (Exception ex)
        {
            CleanupIntermediateSurface();
            // An exception counts as one failed attempt, the same as a null allocation.
            return NoteResizeFailure($"ResizeSurfaces error: {ex.Message}");
        }
    }

    /// <summary>
    /// Abandons resource creation for this attempt. After repeated failures the presenter
    /// reports a presentation failure instead of retrying forever.
    /// </summary>
    private bool NoteResizeFailure(string message)
    {
        CleanupIntermediateSurface();
        // Example: the first two failures just free the surfaces; the third calls
        // HandlePresentFailure with code 0, marking the device lost and raising
        // PresentationFailed.
        if (++_consecutiveResizeFailures >= MaxConsecutiveResizeFailures)
        {
            HandlePresentFailure();
        }
        return false;
    }

    private static GpuRenderFrameResult CreateRenderResult(
        Stopwatch stopwatch,
        bool rendered,
        bool presented,
        bool skipped,
        bool needsRetry,
        bool retainDirtyFrame)
    {
        // Stops the caller's stopwatch so the result carries the time spent in this pass; the last
        // TimeSpan argument is always zero here.
        stopwatch.Stop();
        return new GpuRenderFrameResult(rendered, presented, skipped, needsRetry, retainDirtyFrame,
            stopwatch.Elapsed, TimeSpan.Zero);
    }

    /// <summary>
    /// Renders a frame through the GPU pipeline:
    /// 1. MakeSurfaceCurrent - set draw surface for Skia
    /// 2. Skia drawing → ANGLE/D3D11 renders to shared texture
    /// 3. Copy shared texture → swapchain back buffer via D3D11
    /// 4. Present via flip model
    /// </summary>
    public GpuRenderFrameResult RenderFrame(
        Action<SKImageInfo, SKCanvas> renderCallback,
        bool renderNewFrame = true,
        IReadOnlyList<Int32Rect>? dirtyRects = null,
        TimeSpan publishTimeout = default)
    {
        // ExitRenderPass runs in the finally block, so the pass is closed even when rendering
        // throws.
        SkiaGpuContext.EnterRenderPass();
        try { return RenderFrameCore(renderCallback, renderNewFrame, dirtyRects); }
        finally { SkiaGpuContext.ExitRenderPass(); }
    }

    private GpuRenderFrameResult RenderFrameCore(
        Action<SKImageInfo, SKCanvas> renderCallback,
        bool renderNewFrame,
        IReadOnlyList<Int32Rect>? dirtyRects)
    {
        var stopwatch = Stopwatch.StartNew();

        // Only full-frame requests replace the remembered callback; partial dirty-rect requests
        // leave the previous one in place.
        if (dirtyRects is null || dirtyRects.Count == 0)
        {
            // Don't overwrite the content callback with the clear-only callback from resize
            if (renderCallback != _clearOnlyCallback)
                _lastRenderCallback = renderCallback;
        }
        if (_disposed)
            return CreateRenderResult(stopwatch, false, false, true, false, renderNewFrame);
        // Calls from other threads are re-queued on the UI thread at Background priority, and this
        // call reports skipped with needsRetry true.
        if (!Dispatcher.CheckAccess())
        {
            if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    RenderFrame(renderCallback, renderNewFrame, dirtyRects)));
            }
            return CreateRenderResult(stopwatch, false, false, true, true, renderNewFrame);
        }
        // Before initialization the caller is asked to retry; after device loss it is not.
        if (!_isInitialized || _deviceLost)
            return CreateRenderResult(stopwatch, false, false, true, !_deviceLost, renderNewFrame);

        // When resources cannot be readied, the timer is stopped and the skip is counted only if a
        // resize is what blocked the render.
        if (!EnsureResources())
        {
            _resizeRenderTimer.Stop();
            if (_resizePending && !_deviceLost)
                NoteSkippedRender();
            return CreateRenderResult(stopwatch, false, false, true, !_deviceLost, renderNewFrame);
        }
        _resizeRenderTimer.Stop();

        // Freshly recreated surfaces hold undefined content, so the frame is fully redrawn with
        // the last content callback and any dirty rectangles are dropped.
        if (_surfacesRecreated)
        {
            _surfacesRecreated = false;
            renderNewFrame = true;
            dirtyRects = null;
            if (_lastRenderCallback is not null)
                renderCallback = _lastRenderCallback;
        }

        try
        {
            // When renderNewFrame is false, no drawing happens and only a pending present of the
            // existing shared texture is attempted.
            if (renderNewFrame)
            {
                // The in-flight cap is checked before GPU pressure; both skips keep the request
                // dirty and ask for a retry.
                if (!CanSubmitFrame())
                {
                    NoteSkippedRender();
                    return CreateRenderResult(stopwatch, false, false, skipped: true, needsRetry: true,
                        retainDirtyFrame: true);
                }

                if (IsUnderGpuPressure(out var lagMs))
                {
                    Interlocked.Increment(ref PressureSkipCount);
                    if (StutterTrace.Enabled)
                        StutterTrace.Emit("dcomp.pressureSkip", lagMs);
                    // Retain the request (dirty or clear) so a later render lands once
                    // pressure subsides.
                    return CreateRenderResult(stopwatch, false, false, skipped: true, needsRetry: true,
                        retainDirtyFrame: true);
                }

                // Making the render surface current can fail; the frame is then skipped and
                // retried.
                if (!_angleContext.MakeSurfaceCurrent(_renderSurface))
                    return CreateRenderResult(stopwatch, false, false, true, true, renderNewFrame);

                // Done after MakeSurfaceCurrent, as in TryApplyPendingResize, so Skia does not
                // rely on GL state cached before the switch.
                _grContext.ResetContext(unchecked((GRBackendState)(-1)));

                var canvas = _skSurface!.Canvas;
                var imageInfo = new SKImageInfo(_pixelWidth, _pixelHeight,
                    SKColorType.Rgba8888, SKAlphaType.Premul);

                renderCallback(imageInfo, canvas);
                // Flush this surface, then the context, then submit to the GPU.
                canvas.Flush();
                _grContext.Flush();
                _angleContext.FlushGpu();

                Interlocked.Increment(ref RenderCount);
                _lastRenderTicks = Stopwatch.GetTimestamp();
                // Damage is recorded only after drawing succeeds, so a failed or skipped draw
                // leaves earlier damage unchanged.
                AccumulateDamage(dirtyRects);
            }

            // A fence is tracked for every newly drawn frame whether or not the present succeeded;
            // a retry is requested only when a present is still pending, as after a deferral.
            bool presented = TryPresent();
            if (renderNewFrame) TrackSubmittedFrame();
            return CreateRenderResult(stopwatch, renderNewFrame, presented, false, !presented && _hasPendingPresent, false);
        }
        catch (Exception)
        {
            // Exceptions from the drawing callback or the GPU calls are reported as a skipped
            // frame that keeps its dirty state and asks for a retry.
            return CreateRenderResult(stopwatch, false, false, true, true, renderNewFrame);
        }
    }

    private bool EnsureResources()
    {
        if (_deviceLost) return false;

        // When the intermediate surface is missing, a resize is forced if a target size is known;
        // with no target there is nothing to allocate.
        bool compositionBufferedSizeStillMatches = _skSurface is not null && _renderSurface != nint.Zero && _sharedTexture is not null;
        if (!compositionBufferedSizeStillMatches && !_resizePending)
        {
            if (_targetWidth <= 0 || _targetHeight <= 0)
                return false;
            _resizePending = true;
        }

        // A pending resize that cannot be applied yet blocks the render instead of drawing into
        // stale surfaces.
        if (_resizePending && !TryApplyPendingResize())
            return false;

        return _skSurface is not null
               && _renderSurface != nint.Zero
               && _sharedTexture is not null
               && _swapChain is not null;
    }

    /// <summary>
    /// Marks every back buffer for a full copy.
    /// </summary>
    private void ResetDamageToFull()
    {
        for (int i = 0; i < SwapChainBufferCount; i++)
            _bufferDamage[i] = null;

        // A present is pending only when there is something to show: a content callback or an
        // existing intermediate surface.
        _hasPendingPresent = _lastRenderCallback is not null || _skSurface is not null;
    }

    private void AccumulateDamage(IReadOnlyList<Int32Rect>? dirtyRects)
    {
        // A request without dirty rectangles marks every buffer for a full copy.
        if (dirtyRects is null || dirtyRects.Count == 0)
        {
            for (int i = 0; i < SwapChainBufferCount; i++)
                _bufferDamage[i] = null;  // Full-frame damage
            _hasPendingPresent = true;
            return;
        }

        // Example: buffer 0 was just presented (empty list) and buffer 1 is null. Dirty rectangle
        // (10, 10, 50, 50) is appended to buffer 0, while buffer 1 stays null because it already
        // needs a full copy.
        bool anyDamaged = false;
        for (int i = 0; i < SwapChainBufferCount; i++)
        {
            var existing = _bufferDamage[i];
            if (existing is null)
            {
                // A buffer already needing a full copy still counts as damaged so a present stays
                // pending.
                anyDamaged = true;
                continue;
            }

            foreach (var dr in dirtyRects)
            {
                var clipped = ClipDamageRect(dr);
                if (!clipped.IsEmpty)
                {
                    existing.Add(clipped);
                    anyDamaged = true;
                }
            }

            if (existing.Count > MaxAccumulatedDamageRects)
                _bufferDamage[i] = null;
        }

        if (anyDamaged)
            _hasPendingPresent = true;
    }

    private Int32Rect ClipDamageRect(Int32Rect rect)
    {
        // Example: (-10, 5, 30, 20) on a 100x100 surface clips to (0, 5, 20, 20); a rectangle
        // wholly outside returns Empty and is not recorded.
        int left = Math.Max(0, rect.X);
        int top = Math.Max(0, rect.Y);
        int right = Math.Min(_pixelWidth, rect.X + rect.Width);
        int bottom = Math.Min(_pixelHeight, rect.Y + rect.Height);
        return (right > left && bottom > top)
            ? new Int32Rect(left, top, right - left, bottom - top)
            : Int32Rect.Empty;
    }

    /// <summary>
    /// Non-blocking check of the frame-latency waitable; true when a present slot is held.
    /// </summary>
    private bool TryAcquirePresentSlot()
    {
        // A slot held from an earlier check is reused without polling again; with no waitable, as
        // after teardown, no slot can be acquired.
        if (_presentSlotAcquired)
            return true;
        if (_frameLatencyWaitable == nint.Zero)
            return false;

        const uint waitObject0 = 0;
        // A zero timeout makes this a non-blocking poll; any result other than a signaled handle
        // means no slot yet.
        if (NativeMethods.WaitForSingleObject(_frameLatencyWaitable, 0) != waitObject0)
            return false;

        _presentSlotAcquired = true;
        return true;
    }

    private bool TryPresent()
    {
        if (_disposed || _deviceLost || !_hasPendingPresent) return false;
        if (_swapChain is null || _immediateContext is null || _sharedTexture is null) return false;
        // During a deferral, calls before the retry time return at once and leave the present
        // pending.
        if (Stopwatch.GetTimestamp() < _presentRetryNotBeforeTicks) return false;

        // Without IDXGISwapChain3 the tracked guess is used, and an out-of-range index is forced
        // to 0.
        int backBufferIndex = _swapChain3 is not null
            ? checked((int)_swapChain3.CurrentBackBufferIndex)
            : _fallbackBackBufferIndex;
        if (backBufferIndex < 0 || backBufferIndex >= SwapChainBufferCount)
            backBufferIndex = 0;

        var damage = _bufferDamage[backBufferIndex];
        // An empty list means this back buffer already matches the shared texture, so nothing is
        // presented and the pending flag and retry timer are cleared.
        if (damage is { Count: 0 })
        {
            _hasPendingPresent = false;
            _presentRetryTimer.Stop();
            return false;
        }

        // Without a slot the present is deferred and retried by the timer instead of blocking.
        if (!TryAcquirePresentSlot())
        {
            DeferPresent();
            return false;
        }

        try
        {
            // Always buffer 0, the same index PresentClearFrame uses; the damage bookkeeping is
            // keyed by backBufferIndex.
            using var backBuffer = _swapChain.GetBuffer<ID3D11Texture2D>(0);

            Result result;
            if (damage is null)
            {
                // Full damage: copy entire intermediate then full present
                _immediateContext.CopySubresourceRegion(
                    backBuffer, 0, 0, 0, 0,
                    _sharedTexture, 0, null);
                result = Present(PresentFlags.DoNotWait);
            }
            else
            {
                // Each rectangle is copied at the same position, and the same rectangles are
                // passed to Present1 as its dirty regions.
                var rects = new RawRect[damage.Count];
                for (int i = 0; i < damage.Count; i++)
                {
                    var rect = damage[i];
                    // The box runs from the rectangle's left, top and front 0 to its right, bottom
                    // and back 1, one depth slice.
                    var box = new Box(
                        rect.X,
                        rect.Y,
                        0,
                        rect.X + rect.Width,
                        rect.Y + rect.Height,
                        1);

                    _immediateContext.CopySubresourceRegion(
                        backBuffer,
                        0,
                        (uint)rect.X,
                        (uint)rect.Y,
                        0,
                        _sharedTexture,
                        0,
                        box);

                    rects[i] = new RawRect(rect.X, rect.Y, rect.X + rect.Width, rect.Y + rect.Height);
                }

                result = Present(PresentFlags.DoNotWait, new PresentParameters { DirtyRectangles = rects });
            }
            // The present call used up the slot whatever its result; the StillDrawing branch below
            // takes it back.
            _presentSlotAcquired = false;
            // The injected failure is applied after a real present, so the failure path is
            // exercised with the swapchain in a normal state.
            if (FailNextPresentWithCodeForTests != 0)
            {
                var failureCode = FailNextPresentWithCodeForTests;
                FailNextPresentWithCodeForTests = 0;
                HandlePresentFailure(failureCode);
                return false;
            }

            // On DxgiErrorStillDrawing the damage list is kept, so the retry copies the same
            // regions again.
            if (result.Code == DxgiErrorStillDrawing)
            {
                _presentSlotAcquired = true;
                DeferPresent();
                return false;
            }
            if (result.Failure)
            {
                HandlePresentFailure(result.Code);
                return false;
            }

            // The presented buffer now matches the shared texture; later frames append their
            // damage to this empty list.
            _bufferDamage[backBufferIndex] = new List<Int32Rect>();  // Cleared for next accumulation
            _fallbackBackBufferIndex = (backBufferIndex + 1) % SwapChainBufferCount;
            _hasPendingPresent = false;
            _presentRetryTimer.Stop();
            _presentRetryNotBeforeTicks = 0;
            Interlocked.Increment(ref PresentCount);
            // Re-sync the stretch transform with the presented buffer size.
            if (_stretchApplied)
                UpdateStretchTransform();
            return true;
        }
        catch (Exception)
        {
            HandlePresentFailure();
            return false;
        }
    }

    private Result Present(PresentFlags flags, PresentParameters parameters = default)
    {
        var trace = StutterTrace.Enabled ? Stopwatch.GetTimestamp() : 0L;
        var injected = PresentResultForTests?.Invoke(flags);
        // Presents with sync interval 0 and the caller's flags unless the test hook supplies a
        // result.
        var result = injected.HasValue ? new Result(injected.Value) : _swapChain!.Present1(0, flags, parameters);
        if (trace != 0)
        {
            // Records the present duration in milliseconds and the HRESULT in hexadecimal.
            StutterTrace.Emit("dcomp.present",
                (Stopwatch.GetTimestamp() - trace) * 1000.0 / Stopwatch.Frequency, result.Code.ToString("X8"));
        }
        return result;
    }

    private void DeferPresent()
    {
        Interlocked.Increment(ref PresentSkipCount);
        // Example: with a Stopwatch frequency of 10,000,000 ticks per second, 16 ms adds 160,000
        // ticks.
        _presentRetryNotBeforeTicks = Stopwatch.GetTimestamp()
            + (long)(PresentRetryMs * Stopwatch.Frequency / 1000.0);
        if (!_presentRetryTimer.IsEnabled)
            _presentRetryTimer.Start();
    }

    private void OnPresentRetryTick(object? sender, EventArgs e)
    {
        // The timer stops itself once there is nothing to present or presenting can no longer
        // succeed; otherwise TryPresent stops it after a successful present.
        if (_disposed || !_hasPendingPresent || _deviceLost)
        {
            _presentRetryTimer.Stop();
            return;
        }

        TryPresent();
    }

    private void HandlePresentFailure(int code = 0)
    {
        Interlocked.Increment(ref PresentFailureCount);
        _lastFailureCode = code;
        // Device-lost state makes later RenderFrame calls return skipped without a retry request
        // and blocks further presents and resizes.
        _deviceLost = true;
        _presentRetryTimer.Stop();
        _resizeRenderTimer.Stop();
        RaisePresentationFailure();
    }

    private void RaisePresentationFailure()
    {
        // Raised at most once per instance and queued on the dispatcher, so handlers run after the
        // current render returns and are skipped if the presenter is disposed meanwhile.
        if (_presentationFailureRaised) return;
        _presentationFailureRaised = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_disposed)
                PresentationFailed?.Invoke(this, EventArgs.Empty);
        }));
    }

    private void CleanupIntermediateSurface()
    {
        _skSurface?.Dispose(); _skSurface = null;
        _renderTarget?.Dispose(); _renderTarget = null;
        if (_renderSurface != nint.Zero)
        {
            // A dummy surface is made current first, so the surface being destroyed is no longer
            // current.
            _angleContext.MakeDummyCurrent();
            _angleContext.DestroySurface(_renderSurface);
            _renderSurface = nint.Zero;
        }
        _sharedTexture?.Dispose(); _sharedTexture = null;
    }

    protected override void Dispose(bool disposing)
    {
        // Only the first disposing call releases resources; later calls only reach the base
        // implementation.
        if (!_disposed && disposing)
        {
            _disposed = true;
            Interlocked.Decrement(ref LiveInstanceCount);
            Loaded -= OnLoaded;
            SizeChanged -= OnSizeChanged;
            _presentRetryTimer.Stop();
            _presentRetryTimer.Tick -= OnPresentRetryTick;
            _resizeRenderTimer.Stop();
            _resizeRenderTimer.Tick -= OnResizeRenderTick;
            // Fences are deleted, presentation is torn down and the intermediate surfaces are
            // freed while the ANGLE context is still alive; the Skia context is handed back next,
            // and the ANGLE context is disposed last.
            ReleaseTrackedFrames();
            TearDownPresentation();
            CleanupIntermediateSurface();
            SkiaGpuContext.Release();
            _angleContext.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Win32 entry points and constants for the child window and the frame-latency waitable.
    /// </summary>
    private static class NativeMethods
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern nint CreateWindowExW(
            int dwExStyle, string lpClassName, string lpWindowName, int dwStyle,
            int x, int y, int nWidth, int nHeight,
            nint hWndParent, nint hMenu, nint hInstance, nint lpParam);

        [DllImport("user32.dll")]
        public static extern bool DestroyWindow(nint hWnd);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern nint GetModuleHandleW(string? lpModuleName);

        [DllImport("kernel32.dll")]
        public static extern uint WaitForSingleObject(nint hHandle, uint dwMilliseconds);

        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(nint hObject);

        public const int WS_CHILD = 0x40000000;
        public const int WS_VISIBLE = 0x10000000;
        public const int WS_EX_NOREDIRECTIONBITMAP = 0x00200000;
        public const int WM_NCHITTEST = 0x0084;
        public const int HTTRANSPARENT = -1;
        public const uint WAIT_OBJECT_0 = 0;
    }
}
