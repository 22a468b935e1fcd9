/*
 * Hosts a Skia GPU drawing surface inside WPF. Each control has Skia draw through a GRContext into
 * a D3D11 texture that is wrapped as an ANGLE render surface. The frame is then shown in one of
 * two ways: a D3D9 surface opened from the texture's shared handle becomes the D3DImage back
 * buffer, or the pixels are read back into a WriteableBitmap. Load, size and front-buffer events
 * call ResizeRenderTarget, which tears down and rebuilds the whole per-surface chain, draws a
 * first frame and publishes it. RenderFrame draws on the dispatcher thread under a static GPU lock
 * and inserts a fence. It publishes only if that fence signals within the caller's time budget;
 * otherwise the frame stays pending for a later call. One reference-counted D3D9Ex device serves
 * every D3DImage-mode instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;
using Vortice.Direct3D11;
using Vortice.Direct3D9;

namespace syrarix.UI.Gpu;

/// <summary>
/// WPF UserControl hosting the syrarix Skia GPU surface through D3DImage.
/// Uses Vortice.Direct3D9, Vortice.Direct3D11, and SkiaSharp GRContext
/// with an ANGLE OpenGL ES context.
/// </summary>
internal class SyrarixD3DImageControl : UserControl, ISyrarixGpuPresenter, IDisposable
{
    // Static D3D9 device and interface shared across all controls
    private static IDirect3D9Ex _sharedD3d9Interface;
    /// <summary>
    /// Created lazily by the first D3DImage-mode constructor. _sharedD3d9RefCount counts the live
    /// D3DImage-mode instances, and the last Dispose releases both the device and the interface.
    /// </summary>
    private static IDirect3DDevice9Ex _sharedD3d9Device;
    private static int _sharedD3d9RefCount;
    /// <summary>
    /// Guards only the shared D3D9 interface, device and ref count. Drawing and resource swaps use
    /// _gpuAccessLock instead.
    /// </summary>
    private static readonly object _sharedLock = new();

    // Single GPU access lock shared across all controls
    private static readonly object _gpuAccessLock = new();
    /// <summary>
    /// Static totals across all instances, updated with Interlocked. FenceTimeoutCount rises on
    /// each fence wait that times out, and PublishCount rises on each published frame.
    /// </summary>
    internal static long FenceTimeoutCount;
    internal static long PublishCount;
    /// <summary>
    /// Incremented in the constructor and decremented once in Dispose.
    /// </summary>
    internal static int LiveInstanceCount;
    /// <summary>
    /// When true and the publish budget is zero or negative, TryPublishPendingFrame reports the
    /// frame as still pending without touching the fence.
    /// </summary>
    internal static bool SimulateBusyGpuZeroTimeoutForTests { get; set; }

    // Per-surface rendering resources
    private readonly AngleContext _angleContext;
    /// <summary>
    /// Obtained from SkiaGpuContext.Acquire. It is balanced by SkiaGpuContext.Release in Dispose,
    /// or in the constructor if the D3D9 device cannot be created.
    /// </summary>
    private readonly GRContext _grContext;
    /// <summary>
    /// DXGI shared handle of _sharedTexture. CreateD3D9Resources passes it by ref, so the D3D9Ex
    /// texture opens the same memory instead of allocating new memory.
    /// </summary>
    private nint _sharedHandle = IntPtr.Zero;
    private ID3D11Texture2D _sharedTexture;
    private IDirect3DTexture9 _d3d9Texture;
    private IDirect3DSurface9 _d3d9Surface;
    /// <summary>
    /// Fixed at construction. It decides which presentation resources are built and which update
    /// path every publish takes.
    /// </summary>
    private readonly GpuPresentationMode _presentationMode;
    private readonly Image _imageControl;
    private readonly D3DImage _d3dImage;
    private WriteableBitmap _writeableBitmap;
    /// <summary>
    /// Native handle of the render surface created over _sharedTexture. Zero means there is no
    /// surface.
    /// </summary>
    private nint _renderSurface = IntPtr.Zero;
    private GRBackendRenderTarget _renderTarget;
    private SKSurface _skSurface;
    /// <summary>
    /// Device-pixel size of the current resources. It starts at 1 so the first real size forces a
    /// build, and RecreateSurfacesAfterFrontBufferRestore sets it to 0 to force a rebuild.
    /// </summary>
    private int _pixelWidth = 1;
    private int _pixelHeight = 1;
    private bool _isInitialized;
    private bool _isLoaded;
    private bool _disposed;
    /// <summary>
    /// The last full-frame callback. It is replayed after load, resize and front-buffer restore,
    /// and during priming, so a rebuilt surface repaints without new input from the caller.
    /// </summary>
    private Action<SKImageInfo, SKCanvas> _lastRenderCallback;
    private int _renderSuccessCount;
    private int _presentationUpdateCount;
    private int _frontBufferChangeCount;
    /// <summary>
    /// Counts publishes made while the front buffer is unavailable and is reset to 0 once it is
    /// available again. MaybeRaisePresentationFailure treats 3 or more as a sustained loss.
    /// </summary>
    private int _frontBufferUnavailableUpdateCount;
    /// <summary>
    /// DateTime.MinValue means no frame has rendered successfully yet.
    /// </summary>
    private DateTime _firstSuccessfulRenderUtc = DateTime.MinValue;
    private SKColor _clearColor = SKColors.Transparent;

    public event EventHandler PresentationFailed;

    /// <summary>
    /// Used only by PrimeRenderSurface, when no render callback has been stored.
    /// </summary>
    public SKColor ClearColor
    {
        get => _clearColor;
        set => _clearColor = value;
    }
    /// <summary>
    /// Fence inserted after the last drawn frame. It is non-zero while that frame's commands may
    /// still be running, and it is deleted once waited on or abandoned.
    /// </summary>
    private nint _pendingFrameFence = IntPtr.Zero;
    /// <summary>
    /// Tracks whether _d3d9Surface is currently set as the D3DImage back buffer, so the back buffer
    /// is set only once per attachment.
    /// </summary>
    private bool _isBackBufferAttached;
    /// <summary>
    /// True from the moment a frame is drawn until it is published. Cleanup also clears it.
    /// </summary>
    private bool _hasUnpublishedFrame;
    /// <summary>
    /// Merged dirty regions of frames not yet published. Null means the whole surface must be
    /// published.
    /// </summary>
    private List<Int32Rect> _pendingFrameDirtyRects;
    /// <summary>
    /// Keeps PresentationFailed to at most one raise per instance.
    /// </summary>
    private bool _presentationFailureRaised;

    public bool SupportsUngatedPresents => false;

    /// <summary>
    /// Acquires the ANGLE context, the GRContext and, in D3DImage mode, the shared D3D9 device, in
    /// that order. A failure at any step releases the earlier acquisitions before throwing.
    /// </summary>
    public SyrarixD3DImageControl(GpuPresentationMode presentationMode = GpuPresentationMode.D3DImage)
    {
        _presentationMode = presentationMode;
        _angleContext = AngleContext.Acquire();

        try
        {
            _grContext = SkiaGpuContext.Acquire();
        }
        catch (Exception)
        {
            _angleContext.Dispose();
            throw;
        }

        lock (_sharedLock)
        {
            // Only D3DImage mode creates and counts the shared device. This matches Dispose, which
            // decrements the count only in that mode.
            if (_presentationMode == GpuPresentationMode.D3DImage)
            {
                if (_sharedD3d9Device == null)
                {
                    if (!InitializeSharedD3D9())
                    {
                        SkiaGpuContext.Release();
                        _angleContext.Dispose();
                        throw new InvalidOperationException("Failed to create shared D3D9 device");
                    }
                }

                // The count rises only after the device exists, so a constructor that throws
                // leaves the count unchanged.
                _sharedD3d9RefCount++;
            }
        }

        _imageControl = new Image();
        // The bitmap is sized in whole device pixels, rounded up by GetPixelSize. Fill stretch
        // maps it back onto the control's layout size.
        RenderOptions.SetBitmapScalingMode(_imageControl, BitmapScalingMode.HighQuality);
        RenderOptions.SetEdgeMode(_imageControl, EdgeMode.Aliased);
        _imageControl.Stretch = System.Windows.Media.Stretch.Fill;
        _imageControl.ClipToBounds = true;
        _imageControl.SnapsToDevicePixels = true;
        _imageControl.UseLayoutRounding = true;

        // In ReadbackBitmap mode no D3DImage exists, and EnsureReadbackBitmap sets Source once a
        // bitmap has been created.
        if (_presentationMode == GpuPresentationMode.D3DImage)
        {
            _d3dImage = new D3DImage();
            _d3dImage.IsFrontBufferAvailableChanged += OnFrontBufferAvailableChanged;
            _imageControl.Source = _d3dImage;
        }

        Content = _imageControl;
        Background = System.Windows.Media.Brushes.Transparent;
        IsHitTestVisible = true;
        // No GPU surface is built here. OnLoaded builds it once the control has a presentation
        // source and a size.
        Loaded += OnLoaded;
        SizeChanged += OnSizeChanged;

        Interlocked.Increment(ref LiveInstanceCount);
    }

    /// <summary>
    /// If the build fails, _isInitialized stays false, and a later RenderFrame retries the build
    /// through EnsureResources.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _isLoaded = true;
        if (!InitializePerSurfaceResources())
        {
            return;
        }

        _isInitialized = true;

        if (_lastRenderCallback != null)
        {
            RenderFrame(_lastRenderCallback);
        }
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A resize before load is ignored because OnLoaded builds at the current size. A
        // zero-sized layout keeps the existing resources.
        if (!_isLoaded)
        {
            return;
        }

        var (newWidth, newHeight) = GetPixelSize();
        if (newWidth > 0 && newHeight > 0)
        {
            ResizeRenderTarget(newWidth, newHeight);
            if (_isInitialized && _lastRenderCallback != null)
            {
                RenderFrame(_lastRenderCallback);
            }
        }
    }

    /// <summary>
    /// Converts the DIP layout size to device pixels with the composition transform and rounds up.
    /// For example, 100.5 x 40 DIPs at 1.5 scale gives ceil(150.75) = 151 by 60. With no
    /// presentation source the scale is 1.
    /// </summary>
    private (int Width, int Height) GetPixelSize()
    {
        var source = PresentationSource.FromVisual(this);
        double dpiScaleX = 1.0;
        double dpiScaleY = 1.0;

        if (source?.CompositionTarget != null)
        {
            var transform = source.CompositionTarget.TransformToDevice;
            dpiScaleX = transform.M11;
            dpiScaleY = transform.M22;
        }

        int width = (int)Math.Ceiling(ActualWidth * dpiScaleX);
        int height = (int)Math.Ceiling(ActualHeight * dpiScaleY);
        return (width, height);
    }

    /// <summary>
    /// Reports only the horizontal scale (M11), and 1.0 when the control is not connected to a
    /// presentation source.
    /// </summary>
    public float DpiScale
    {
        get
        {
            var source = PresentationSource.FromVisual(this);
            if (source?.CompositionTarget != null)
            {
                return (float)source.CompositionTarget.TransformToDevice.M11;
            }
            return 1.0f;
        }
    }

    /// <summary>
    /// Succeeds only when the whole resource chain exists. A zero-size layout skips the resize and
    /// therefore returns false, unless resources already exist.
    /// </summary>
    private bool InitializePerSurfaceResources()
    {
        try
        {
            var (width, height) = GetPixelSize();
            if (width > 0 && height > 0)
            {
                ResizeRenderTarget(width, height);
            }

            return _skSurface != null
                && _renderTarget != null
                && _renderSurface != IntPtr.Zero
                && _sharedTexture != null
                && (_presentationMode == GpuPresentationMode.D3DImage
                    ? _d3d9Surface != null
                    : _writeableBitmap != null);
        }
        catch (Exception)
        {
            return false;
        }
    }
    
    /// <summary>
    /// Creates a D3D9Ex device with a windowless 1x1 back buffer. In this class the device is only
    /// used to create shared textures. The Multithreaded flag makes D3D9 serialize calls on this
    /// device, which every instance shares.
    /// </summary>
    static bool InitializeSharedD3D9()
    {
        try
        {
            _sharedD3d9Interface = D3D9.Direct3DCreate9Ex();

            var presentParams = new PresentParameters
            {
                Windowed = true,
                SwapEffect = SwapEffect.Discard,
                DeviceWindowHandle = IntPtr.Zero,
                BackBufferFormat = Format.X8R8G8B8,
                BackBufferWidth = 1,
                BackBufferHeight = 1,
                PresentationInterval = PresentInterval.Immediate
            };

            _sharedD3d9Device = _sharedD3d9Interface.CreateDeviceEx(
                0,
                DeviceType.Hardware,
                IntPtr.Zero,
                CreateFlags.HardwareVertexProcessing | CreateFlags.Multithreaded,
                presentParams);

            return _sharedD3d9Device != null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Rebuilds the chain in dependency order: D3D11 texture, shared handle, ANGLE surface, Skia
    /// render target and SKSurface, then the D3D9 surface or readback bitmap. Any failure cleans
    /// up, leaving HasValidResources false so EnsureResources retries later.
    /// </summary>
    private void ResizeRenderTarget(int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            return;
        }

        lock (_gpuAccessLock)
        {
            if (_disposed)
            {
                return;
            }

            // For example, a 300x200 resize on a control already at 300x200 with valid resources
            // returns at once. After a failed build the same size is rebuilt.
            if (width == _pixelWidth && height == _pixelHeight && HasValidResources())
            {
                return;
            }

            // The size is stored before the attempt, so a failed build is retried at this size by
            // EnsureResources.
            _pixelWidth = width;
            _pixelHeight = height;

            try
            {
                _isInitialized = false;
                CleanupPerSurfaceResources();

                _sharedTexture = _angleContext.CreateSharedTexture(width, height);
                if (_sharedTexture == null)
                {
                    return;
                }

                // The DXGI resource interface is only needed to read the shared handle, and the
                // using block releases it afterwards.
                using (var dxgiResource = _sharedTexture.QueryInterface<Vortice.DXGI.IDXGIResource>())
                {
                    _sharedHandle = dxgiResource.SharedHandle;
                    
                    _renderSurface = _angleContext.CreateSurfaceForTexture(_sharedTexture, width, height);
                    if (_renderSurface == IntPtr.Zero)
                    {
                        CleanupPerSurfaceResources();
                        return;
                    }

                    if (!_angleContext.MakeSurfaceCurrent(_renderSurface))
                    {
                        CleanupPerSurfaceResources();
                        return;
                    }

                    // ResetContext tells Skia that GL state changed outside its control after the
                    // surface switch, so Skia does not rely on cached state.
                    _grContext.ResetContext();

                    // Framebuffer 0 is the default framebuffer of the now-current surface, with an
                    // RGBA8 sized format.
                    var framebufferInfo = new GRGlFramebufferInfo(
                        0,
                        SkiaSharp.SkiaExtensions.ToGlSizedFormat(SKColorType.Rgba8888));
                    // The arguments mean 0 samples and 8 stencil bits, over the surface's default
                    // framebuffer.
                    _renderTarget = new GRBackendRenderTarget(
                        width,
                        height,
                        0,
                        8,
                        framebufferInfo);

                    // TopLeft origin makes Skia's row 0 the top row of the shared texture.
                    _skSurface = SKSurface.Create(
                        _grContext,
                        _renderTarget,
                        GRSurfaceOrigin.TopLeft,
                        SKColorType.Rgba8888);

                    if (_skSurface == null)
                    {
                        CleanupPerSurfaceResources();
                        return;
                    }

                    if (_presentationMode == GpuPresentationMode.D3DImage)
                    {
                        if (!CreateD3D9Resources(width, height))
                        {
                            CleanupPerSurfaceResources();
                            return;
                        }
                    }
                    else if (!EnsureReadbackBitmap(width, height))
                    {
                        CleanupPerSurfaceResources();
                        return;
                    }

                    // The first frame is drawn with the stored callback or ClearColor and
                    // published directly, without the fence path.
                    _isInitialized = true;
                    PrimeRenderSurface();
                    PublishCurrentSurface();
                }
            }
            catch (Exception)
            {
                CleanupPerSurfaceResources();
            }
        }
    }

    /// <summary>
    /// Because _sharedHandle is non-zero, D3D9Ex opens the existing shared resource instead of
    /// creating new memory. The format, size, single level and RenderTarget usage are the
    /// parameters passed for that open.
    /// </summary>
    private bool CreateD3D9Resources(int width, int height)
    {
        if (_presentationMode != GpuPresentationMode.D3DImage || _sharedD3d9Device == null || _d3dImage == null)
        {
            return false;
        }

        try
        {
            _d3d9Texture = _sharedD3d9Device.CreateTexture(
                (uint)width,
                (uint)height,
                1,
                Usage.RenderTarget,
                Format.A8R8G8B8,
                Pool.Default,
                ref _sharedHandle);

            if (_d3d9Texture == null)
            {
                return false;
            }

            // Level 0 of the texture is the surface that AttachBackBuffer hands to D3DImage.
            _d3d9Surface = _d3d9Texture.GetSurfaceLevel(0);
            if (_d3d9Surface == null)
            {
                return false;
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Bitmap DPI is 96 times the device scale, so its DIP size equals the layout size. For
    /// example, at 1.5 scale the bitmap is 144 DPI. A bitmap of matching size is reused.
    /// </summary>
    private bool EnsureReadbackBitmap(int width, int height)
    {
        try
        {
            double dpiX = 96.0;
            double dpiY = 96.0;
            var source = PresentationSource.FromVisual(this);
            if (source?.CompositionTarget != null)
            {
                var transform = source.CompositionTarget.TransformToDevice;
                dpiX *= transform.M11;
                dpiY *= transform.M22;
            }

            if (_writeableBitmap != null
                && _writeableBitmap.PixelWidth == width
                && _writeableBitmap.PixelHeight == height)
            {
                return true;
            }

            _writeableBitmap = new WriteableBitmap(
                width,
                height,
                dpiX,
                dpiY,
                PixelFormats.Pbgra32,
                null);
            _imageControl.Source = _writeableBitmap;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The same checks as InitializePerSurfaceResources, without attempting a build.
    /// </summary>
    private bool HasValidResources()
    {
        if (_skSurface == null
            || _renderTarget == null
            || _renderSurface == IntPtr.Zero
            || _sharedTexture == null)
        {
            return false;
        }

        return _presentationMode == GpuPresentationMode.D3DImage
            ? _d3d9Surface != null
            : _writeableBitmap != null;
    }

    /// <summary>
    /// Rebuilds at the last known size when the chain is incomplete. It returns false without
    /// trying when the size is 0, as set by a front-buffer restore in progress.
    /// </summary>
    private bool EnsureResources()
    {
        if (HasValidResources())
        {
            return true;
        }

        if (_pixelWidth <= 0 || _pixelHeight <= 0)
        {
            return false;
        }

        ResizeRenderTarget(_pixelWidth, _pixelHeight);
        return HasValidResources();
    }

    /// <summary>
    /// Any exception while drawing is swallowed, so the rebuild still publishes whatever the
    /// surface holds.
    /// </summary>
    private void PrimeRenderSurface()
    {
        if (_skSurface == null || _renderSurface == IntPtr.Zero)
        {
            return;
        }

        try
        {
            if (!_angleContext.MakeSurfaceCurrent(_renderSurface))
            {
                return;
            }

            _grContext.ResetContext();
            var canvas = _skSurface.Canvas;
            var imageInfo = new SKImageInfo(_pixelWidth, _pixelHeight, SKColorType.Rgba8888, SKAlphaType.Premul);

            // Enter and exit are paired through finally, so a throwing callback still leaves the
            // render pass.
            SkiaGpuContext.EnterRenderPass();
            try
            {
                if (_lastRenderCallback != null)
                {
                    _lastRenderCallback(imageInfo, canvas);
                }
                else
                {
                    canvas.Clear(_clearColor);
                }
            }
            finally
            {
                SkiaGpuContext.ExitRenderPass();
            }

            // Flushes the canvas, then Skia's GL work, then the ANGLE device, so the commands
            // reach the GPU before the caller publishes.
            canvas.Flush();
            _grContext.Flush();
            _angleContext.FlushGpu();
        }
        catch (Exception)
        {
        }
    }

    private void PublishCurrentSurface()
    {
        // A null _pendingFrameDirtyRects publishes the full surface.
        if (_presentationMode == GpuPresentationMode.D3DImage)
        {
            UpdateD3DImage(_pendingFrameDirtyRects);
        }
        else
        {
            UpdateReadbackBitmap(_pendingFrameDirtyRects);
        }
    }

    /// <summary>
    /// Runs only on the dispatcher thread, under the GPU lock, and only when the surface is
    /// initialized. It reads the shared D3D11 texture through GpuFrameReadback.
    /// </summary>
    public bool TryCaptureFrame(out SKBitmap bitmap)
    {
        bitmap = null;
        if (_disposed || !Dispatcher.CheckAccess())
        {
            return false;
        }

        lock (_gpuAccessLock)
        {
            if (_disposed || _sharedTexture == null || !_isInitialized)
            {
                return false;
            }

            bitmap = GpuFrameReadback.Capture(
                _angleContext.GetDevice(),
                _sharedTexture,
                _pixelWidth,
                _pixelHeight);
            return bitmap != null;
        }
    }

    public GpuRenderFrameResult RenderFrame(
        Action<SKImageInfo, SKCanvas> renderCallback,
        bool renderNewFrame = true,
        IReadOnlyList<Int32Rect> dirtyRects = null,
        TimeSpan publishTimeout = default)
    {
        // RenderFrameCore runs inside a paired render pass, so every enter is matched even on an
        // early return.
        SkiaGpuContext.EnterRenderPass();
        try
        {
            return RenderFrameCore(renderCallback, renderNewFrame, dirtyRects, publishTimeout);
        }
        finally
        {
            SkiaGpuContext.ExitRenderPass();
        }
    }

    private GpuRenderFrameResult RenderFrameCore(
        Action<SKImageInfo, SKCanvas> renderCallback,
        bool renderNewFrame,
        IReadOnlyList<Int32Rect> dirtyRects,
        TimeSpan publishTimeout)
    {
        var totalWatch = Stopwatch.StartNew();

        // Only calls without dirty rects replace the stored callback, so later replays redraw and
        // publish the full frame.
        if (dirtyRects == null || dirtyRects.Count == 0)
        {
            _lastRenderCallback = renderCallback;
        }
        if (_disposed)
        {
            // The flags are rendered, presented, skipped, needsRetry and retainDirtyFrame. A
            // disposed control reports skipped with no retry.
            return CreateRenderResult(totalWatch, false, false, true, false, renderNewFrame, TimeSpan.Zero);
        }
        // A call from another thread re-posts itself at Background priority and reports skipped
        // with a retry. Nothing is posted once dispatcher shutdown has begun.
        if (!Dispatcher.CheckAccess())
        {
            if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
            {
                Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() => RenderFrame(renderCallback, renderNewFrame, dirtyRects, publishTimeout)));
            }
            return CreateRenderResult(totalWatch, false, false, true, true, renderNewFrame, TimeSpan.Zero);
        }

        if (!_isLoaded || !EnsureResources())
        {
            return CreateRenderResult(totalWatch, false, false, true, true, renderNewFrame, TimeSpan.Zero);
        }

        bool gpuLocked = false;
        // The lock wait is capped between 0 and 50 ms. A default budget gives 0, so TryEnter does
        // not block, and a 200 ms budget waits at most 50 ms.
        int maxWaitMs = (int)Math.Clamp(publishTimeout.TotalMilliseconds, 0, 50);
        try
        {
            Monitor.TryEnter(_gpuAccessLock, maxWaitMs, ref gpuLocked);
            if (!gpuLocked)
            {
                return CreateRenderResult(totalWatch, false, false, true, true, renderNewFrame, TimeSpan.Zero);
            }

            // Checked again under the lock, because Dispose or a rebuild may have run in the
            // meantime.
            if (_disposed || !HasValidResources())
            {
                return CreateRenderResult(totalWatch, false, false, true, true, renderNewFrame, TimeSpan.Zero);
            }

            if (!_angleContext.MakeSurfaceCurrent(_renderSurface))
            {
                return CreateRenderResult(totalWatch, false, false, true, true, renderNewFrame, TimeSpan.Zero);
            }

            _grContext.ResetContext();
            var gpuWaitDuration = TimeSpan.Zero;
            // First tries to publish the previous frame within the full budget. It returns true
            // when that frame was published or nothing was pending.
            bool renderedFramePresented = TryPublishPendingFrame(publishTimeout, out var renderedFramePublished, out var pendingWaitDuration);
            gpuWaitDuration += pendingWaitDuration;
            // A call that does not draw only attempts the publish. It reports presented when a
            // frame was actually published, and asks for a retry while the previous frame is still
            // pending.
            if (!renderNewFrame)
            {
                return renderedFramePresented
                    ? CreateRenderResult(totalWatch, false, renderedFramePublished, false, false, false, gpuWaitDuration)
                    : CreateRenderResult(totalWatch, false, false, true, true, renderNewFrame, gpuWaitDuration);
            }

            bool invalidateRetainedFrame = false;
            List<Int32Rect> incrementalDirtyRects = null;
            // The previous frame missed its budget, so its fence is dropped and the new frame
            // draws over it. Its dirty rects are carried over so its changes still publish, and a
            // null set forces a full publish.
            if (!renderedFramePresented)
            {
                if (_pendingFrameFence != IntPtr.Zero)
                {
                    _angleContext.DeleteFence(_pendingFrameFence);
                    _pendingFrameFence = IntPtr.Zero;
                }
                incrementalDirtyRects = _pendingFrameDirtyRects;
                invalidateRetainedFrame = incrementalDirtyRects == null;
            }

            var canvas = _skSurface.Canvas;
            var imageInfo = new SKImageInfo(_pixelWidth, _pixelHeight, SKColorType.Rgba8888, SKAlphaType.Premul);
            renderCallback(imageInfo, canvas);

            canvas.Flush();
            _grContext.Flush();

            // Dirty-rect merge: a forced full publish or no new rects gives null, meaning full; no
            // carried rects gives just the new ones; otherwise the new rects are appended. For
            // example, 60 carried plus 5 new gives 65, which exceeds 64 and falls back to full.
            var publishedDirtyRects = CloneDirtyRects(dirtyRects);
            List<Int32Rect> pendingDirtyRects;
            if (invalidateRetainedFrame || publishedDirtyRects == null)
            {
                pendingDirtyRects = null;
            }
            else if (incrementalDirtyRects == null)
            {
                pendingDirtyRects = publishedDirtyRects;
            }
            else
            {
                incrementalDirtyRects.AddRange(publishedDirtyRects);
                pendingDirtyRects = incrementalDirtyRects.Count <= 64 ? incrementalDirtyRects : null;
            }

            // The fence marks the end of this frame's commands, and FlushGpu submits them so the
            // fence can signal.
            _pendingFrameFence = _angleContext.CreateFence();
            _pendingFrameDirtyRects = pendingDirtyRects;
            _hasUnpublishedFrame = true;
            _angleContext.FlushGpu();

            _renderSuccessCount++;
            if (_renderSuccessCount == 1)
            {
                _firstSuccessfulRenderUtc = DateTime.UtcNow;
            }

            // The time already spent waiting is subtracted from the budget. For example, a 16 ms
            // budget with 10 ms spent on the previous fence leaves 6 ms, and a negative remainder
            // becomes 0.
            var remainingWaitBudget = publishTimeout - gpuWaitDuration;
            if (remainingWaitBudget < TimeSpan.Zero)
            {
                remainingWaitBudget = TimeSpan.Zero;
            }
            // If the fence has not signalled, the frame stays pending and the result asks for a
            // retry, so a later call can publish it.
            bool completedFramePresented = TryPublishPendingFrame(remainingWaitBudget, out _, out var currentWaitDuration);
            gpuWaitDuration += currentWaitDuration;
            return CreateRenderResult(
                totalWatch,
                true,
                completedFramePresented,
                false,
                !completedFramePresented,
                false,
                gpuWaitDuration);
        }
        catch (Exception)
        {
            // Any exception reports skipped with a retry. The finally block releases the lock only
            // if TryEnter took it.
            return CreateRenderResult(totalWatch, false, false, true, true, renderNewFrame, TimeSpan.Zero);
        }
        finally
        {
            if (gpuLocked)
            {
                Monitor.Exit(_gpuAccessLock);
            }
        }
    }

    private GpuRenderFrameResult CreateRenderResult(
        Stopwatch stopwatch,
        bool rendered,
        bool presented,
        bool skipped,
        bool needsRetry,
        bool retainDirtyFrame,
        TimeSpan gpuWaitDuration)
    {
        // Stopping the watch here makes the elapsed time cover the whole call, including lock and
        // fence waits.
        stopwatch.Stop();
        return new GpuRenderFrameResult(rendered, presented, skipped, needsRetry, retainDirtyFrame, stopwatch.Elapsed, gpuWaitDuration);
    }

    /// <summary>
    /// Returns true when nothing is left pending, and sets presented only when this call published.
    /// A zero timeout still checks the fence once unless the test flag is set.
    /// </summary>
    private bool TryPublishPendingFrame(TimeSpan timeout, out bool presented, out TimeSpan gpuWaitDuration)
    {
        presented = false;
        gpuWaitDuration = TimeSpan.Zero;
        if (!_hasUnpublishedFrame)
        {
            return true;
        }

        if (SimulateBusyGpuZeroTimeoutForTests && timeout <= TimeSpan.Zero)
        {
            return false;
        }

        // Without a fence the frame is published at once, with no wait.
        if (_pendingFrameFence != IntPtr.Zero)
        {
            var waitStopwatch = Stopwatch.StartNew();
            var waitResult = _angleContext.WaitForFence(_pendingFrameFence, timeout, false);
            waitStopwatch.Stop();
            gpuWaitDuration = waitStopwatch.Elapsed;
            if (waitResult == GpuFenceWaitResult.Timeout)
            {
                Interlocked.Increment(ref FenceTimeoutCount);
                return false;
            }

            _angleContext.DeleteFence(_pendingFrameFence);
            _pendingFrameFence = IntPtr.Zero;
        }

        // The pending state and dirty rects are cleared only after the publish call returns.
        PublishCurrentSurface();
        Interlocked.Increment(ref PublishCount);
        presented = true;
        _hasUnpublishedFrame = false;
        _pendingFrameDirtyRects = null;
        return true;
    }

    /// <summary>
    /// With the front buffer present, attaches the back buffer once and marks the dirty rects
    /// between Lock and Unlock, as D3DImage requires. Without it, counts the lost update, possibly
    /// raises the failure event and detaches. Exceptions are swallowed.
    /// </summary>
    private void UpdateD3DImage(IReadOnlyList<Int32Rect> dirtyRects)
    {
        try
        {
            if (_d3dImage == null || _d3d9Surface == null)
            {
                return;
            }

            if (_d3dImage.IsFrontBufferAvailable)
            {
                _frontBufferUnavailableUpdateCount = 0;
                if (!_isBackBufferAttached)
                {
                    AttachBackBuffer();
                }

                if (!_isBackBufferAttached)
                {
                    return;
                }

                _d3dImage.Lock();
                AddDirtyRectsToD3DImage(dirtyRects);
                _d3dImage.Unlock();
                _presentationUpdateCount++;
            }
            else
            {
                _frontBufferUnavailableUpdateCount++;
                MaybeRaisePresentationFailure();
                DetachBackBuffer();
            }
        }
        catch (Exception)
        {
        }
    }

    private void UpdateReadbackBitmap(IReadOnlyList<Int32Rect> dirtyRects)
    {
        if (_writeableBitmap == null || _skSurface == null)
        {
            return;
        }

        try
        {
            _writeableBitmap.Lock();
            try
            {
                // Null or empty dirty rects copy the whole surface; otherwise only the clipped
                // regions are copied. The bitmap stays locked for the copy.
                bool updated = dirtyRects == null || dirtyRects.Count == 0
                    ? ReadbackFullBitmap()
                    : ReadbackDirtyBitmapRegions(dirtyRects);
                if (updated)
                {
                    _presentationUpdateCount++;
                }
            }
            finally
            {
                _writeableBitmap.Unlock();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// ReadPixels converts the RGBA surface to premultiplied BGRA, which matches the Pbgra32
    /// layout, and writes it straight into the locked back buffer.
    /// </summary>
    private bool ReadbackFullBitmap()
    {
        if (_writeableBitmap == null || _skSurface == null)
        {
            return false;
        }

        var imageInfo = new SKImageInfo(_pixelWidth, _pixelHeight, SKColorType.Bgra8888, SKAlphaType.Premul);
        if (!_skSurface.ReadPixels(imageInfo, _writeableBitmap.BackBuffer, _writeableBitmap.BackBufferStride, 0, 0))
        {
            return false;
        }

        _writeableBitmap.AddDirtyRect(new Int32Rect(0, 0, _pixelWidth, _pixelHeight));
        return true;
    }

    /// <summary>
    /// Copies each clipped rect straight into the bitmap's back buffer. The result is true if at
    /// least one region was copied.
    /// </summary>
    private bool ReadbackDirtyBitmapRegions(IReadOnlyList<Int32Rect> dirtyRects)
    {
        if (_writeableBitmap == null || _skSurface == null)
        {
            return false;
        }

        bool updated = false;
        foreach (var rect in dirtyRects)
        {
            var clipped = ClipDirtyRect(rect);
            if (clipped.IsEmpty)
            {
                continue;
            }

            // The offset is the row times the stride plus the column times 4 bytes. For example,
            // (10,5) with a 4000-byte stride is 5*4000 + 40 = 20040. The full stride is passed so
            // each row of the copy lands on its own bitmap row.
            var destination = IntPtr.Add(
                _writeableBitmap.BackBuffer,
                clipped.Y * _writeableBitmap.BackBufferStride + clipped.X * 4);
            var imageInfo = new SKImageInfo(clipped.Width, clipped.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            if (_skSurface.ReadPixels(imageInfo, destination, _writeableBitmap.BackBufferStride, clipped.X, clipped.Y))
            {
                _writeableBitmap.AddDirtyRect(clipped);
                updated = true;
            }
        }

        return updated;
    }

    private void AddDirtyRectsToD3DImage(IReadOnlyList<Int32Rect> dirtyRects)
    {
        if (_d3dImage == null)
        {
            return;
        }

        // Null or empty dirty rects mark the whole surface dirty.
        if (dirtyRects == null || dirtyRects.Count == 0)
        {
            _d3dImage.AddDirtyRect(new Int32Rect(0, 0, _pixelWidth, _pixelHeight));
            return;
        }

        foreach (var rect in dirtyRects)
        {
            var clipped = ClipDirtyRect(rect);
            if (!clipped.IsEmpty)
            {
                _d3dImage.AddDirtyRect(clipped);
            }
        }
    }

    /// <summary>
    /// Intersects the rect with the surface. For example, on a 100x50 surface, (90,-10,30,20)
    /// becomes left 90, top 0, right min(100,120)=100, bottom min(50,10)=10, giving (90,0,10,10). A
    /// rect fully outside returns Empty.
    /// </summary>
    private Int32Rect ClipDirtyRect(Int32Rect rect)
    {
        int left = Math.Max(0, rect.X);
        int top = Math.Max(0, rect.Y);
        int right = Math.Min(_pixelWidth, rect.X + rect.Width);
        int bottom = Math.Min(_pixelHeight, rect.Y + rect.Height);
        return right > left && bottom > top
            ? new Int32Rect(left, top, right - left, bottom - top)
            : Int32Rect.Empty;
    }

    /// <summary>
    /// Copies the caller's list, which the merge in RenderFrameCore may later append to, and drops
    /// rects with zero or negative size. An empty result becomes null, meaning a full publish.
    /// </summary>
    private static List<Int32Rect> CloneDirtyRects(IReadOnlyList<Int32Rect> dirtyRects)
    {
        if (dirtyRects == null || dirtyRects.Count == 0)
        {
            return null;
        }
        var cloned = new List<Int32Rect>(dirtyRects.Count);
        foreach (var rect in dirtyRects)
        {
            if (rect.Width > 0 && rect.Height > 0)
            {
                cloned.Add(rect);
            }
        }
        return cloned.Count > 0 ? cloned : null;
    }

    /// <summary>
    /// SetBackBuffer runs under Lock, and the locked flag makes sure Unlock runs only if Lock
    /// succeeded. Exceptions pass up to UpdateD3DImage's catch.
    /// </summary>
    private void AttachBackBuffer()
    {
        if (_d3dImage == null || _d3d9Surface == null)
        {
            return;
        }

        var locked = false;
        try
        {
            _d3dImage.Lock();
            locked = true;
            _d3dImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, _d3d9Surface.NativePointer);
            _isBackBufferAttached = true;
        }
        finally
        {
            if (locked)
            {
                _d3dImage.Unlock();
            }
        }
    }

    /// <summary>
    /// Clears the back buffer on the dispatcher thread and waits synchronously when called from
    /// elsewhere. The attached flag is cleared even if the detach throws, so the next publish
    /// attaches again.
    /// </summary>
    private void DetachBackBuffer()
    {
        void Detach()
        {
            try
            {
                _d3dImage.Lock();
                _d3dImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, IntPtr.Zero);
                _d3dImage.Unlock();
                _isBackBufferAttached = false;
            }
            catch (Exception)
            {
                _isBackBufferAttached = false;
            }
        }

        if (_d3dImage == null)
        {
            _isBackBufferAttached = false;
            return;
        }

        if (Dispatcher.CheckAccess())
        {
            Detach();
        }
        else
        {
            Dispatcher.Invoke(Detach, System.Windows.Threading.DispatcherPriority.Normal);
        }
    }

    /// <summary>
    /// Loss of the front buffer records at least one unavailable update, checks whether to raise
    /// the failure event and detaches. Restore rebuilds the surfaces. Both run on the dispatcher
    /// thread.
    /// </summary>
    private void OnFrontBufferAvailableChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        void HandleFrontBuffer()
        {
            _frontBufferChangeCount++;
            if (!_d3dImage.IsFrontBufferAvailable)
            {
                _frontBufferUnavailableUpdateCount = Math.Max(1, _frontBufferUnavailableUpdateCount);
                MaybeRaisePresentationFailure();
                DetachBackBuffer();
            }
            else
            {
                _frontBufferUnavailableUpdateCount = 0;
                RecreateSurfacesAfterFrontBufferRestore();
            }
        }

        if (_d3dImage == null)
        {
            return;
        }

        try
        {
            if (Dispatcher.CheckAccess())
            {
                HandleFrontBuffer();
            }
            else
            {
                Dispatcher.Invoke(HandleFrontBuffer, System.Windows.Threading.DispatcherPriority.Normal);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Setting the size to 0 under the lock defeats the same-size shortcut in ResizeRenderTarget,
    /// forcing a full rebuild, which then stores the size again. Nothing happens if the size is
    /// already 0.
    /// </summary>
    private void RecreateSurfacesAfterFrontBufferRestore()
    {
        int width = _pixelWidth;
        int height = _pixelHeight;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        lock (_gpuAccessLock)
        {
            _pixelWidth = 0;
            _pixelHeight = 0;
        }
        ResizeRenderTarget(width, height);
        if (_isInitialized && _lastRenderCallback != null)
        {
            RenderFrame(_lastRenderCallback);
        }
    }

    /// <summary>
    /// Raises at most once, only in D3DImage mode, after at least one successful render, and while
    /// the front buffer is unavailable. It fires within 5 seconds of the first render, either in a
    /// remote session or after 3 or more unavailable updates. For example, a third lost update 2 s
    /// after the first render raises it, but one at 6 s never does.
    /// </summary>
    private void MaybeRaisePresentationFailure()
    {
        if (_presentationMode != GpuPresentationMode.D3DImage
            || _presentationFailureRaised
            || _renderSuccessCount <= 0
            || _d3dImage == null
            || _d3dImage.IsFrontBufferAvailable)
        {
            return;
        }

        bool terminalSession = System.Windows.Forms.SystemInformation.TerminalServerSession;
        bool afterTransition = _firstSuccessfulRenderUtc != DateTime.MinValue
            && DateTime.UtcNow - _firstSuccessfulRenderUtc <= TimeSpan.FromSeconds(5);
        bool sustainedUnavailable = _frontBufferUnavailableUpdateCount >= 3;

        if (!(terminalSession && afterTransition) && !(afterTransition && sustainedUnavailable))
        {
            return;
        }

        _presentationFailureRaised = true;
        PresentationFailed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Detaches before taking the GPU lock, since DetachBackBuffer may block on Dispatcher.Invoke.
    /// Under the lock it flushes, waits up to 2 ms for a pending fence, then disposes dependents
    /// before their owners. The dirty rects are left as they were.
    /// </summary>
    private void CleanupPerSurfaceResources()
    {
        _isInitialized = false;
        if (_presentationMode == GpuPresentationMode.D3DImage)
        {
            DetachBackBuffer();
        }

        lock (_gpuAccessLock)
        {
            if (_renderSurface != IntPtr.Zero && _angleContext.MakeSurfaceCurrent(_renderSurface))
            {
                _grContext.Flush();
                if (_pendingFrameFence != IntPtr.Zero)
                {
                    _angleContext.WaitForFence(_pendingFrameFence, TimeSpan.FromMilliseconds(2), true);
                }
                else
                {
                    _angleContext.FlushGpu();
                }
            }

            if (_pendingFrameFence != IntPtr.Zero)
            {
                _angleContext.DeleteFence(_pendingFrameFence);
                _pendingFrameFence = IntPtr.Zero;
            }
            _hasUnpublishedFrame = false;

            _skSurface?.Dispose();
            _skSurface = null;

            _renderTarget?.Dispose();
            _renderTarget = null;

            _d3d9Surface?.Dispose();
            _d3d9Surface = null;

            _d3d9Texture?.Dispose();
            _d3d9Texture = null;

            if (_renderSurface != IntPtr.Zero)
            {
                // The dummy surface is made current first, so the surface being destroyed is not
                // the current one.
                _angleContext.MakeDummyCurrent();
                _angleContext.DestroySurface(_renderSurface);
                _renderSurface = IntPtr.Zero;
            }

            _sharedTexture?.Dispose();
            _sharedTexture = null;
        }

        _sharedHandle = IntPtr.Zero;
        _writeableBitmap = null;
        // In readback mode the Image loses its source, so the previous bitmap is no longer shown.
        if (_presentationMode == GpuPresentationMode.ReadbackBitmap)
        {
            _imageControl.Source = null;
        }
    }

    /// <summary>
    /// A repeated call returns at once. Teardown reverses the constructor: unhook events, free
    /// per-surface resources, release the shared D3D9 device if this is the last user, then the
    /// GRContext and finally the ANGLE context.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        Interlocked.Decrement(ref LiveInstanceCount);

        if (_d3dImage != null)
        {
            _d3dImage.IsFrontBufferAvailableChanged -= OnFrontBufferAvailableChanged;
        }

        Loaded -= OnLoaded;
        SizeChanged -= OnSizeChanged;

        CleanupPerSurfaceResources();

        lock (_sharedLock)
        {
            if (_presentationMode == GpuPresentationMode.D3DImage)
            {
                _sharedD3d9RefCount--;
                // Testing for <= 0 and resetting the count to 0 keeps it from going negative.
                if (_sharedD3d9RefCount <= 0)
                {
                    _sharedD3d9Device?.Dispose();
                    _sharedD3d9Device = null;
                    _sharedD3d9Interface?.Dispose();
                    _sharedD3d9Interface = null;
                    _sharedD3d9RefCount = 0;
                }
            }
        }

        SkiaGpuContext.Release();
        _angleContext.Dispose();
    }
}
