/*
 * Owns one process-wide ANGLE EGL display and OpenGL ES context, reference-counted through Acquire
 * and Dispose under a single lock, plus the D3D11 device that ANGLE renders with. The first
 * Acquire builds the context and makes it current on a 1×1 pbuffer on the calling thread. Later
 * callers share it until the count returns to zero, and then Cleanup tears everything down. A
 * caller creates a shared B8G8R8A8 D3D11 texture, wraps its share handle in an EGL pbuffer with
 * CreateSurfaceForTexture, and makes that surface current to draw into it with GL. The fence,
 * flush and finish helpers order that GL work. GetDevice lazily wraps ANGLE's device and records
 * its adapter LUID for the DComp side.
 */
using System;
using System.Runtime.InteropServices;
using syrarix.UI;
using Vortice;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace syrarix.UI.Gpu;

internal class AngleContext : IDisposable
{
    /// <summary>
    /// The single shared instance. It is null before the first successful Acquire and after the
    /// last Dispose, and it is read and written only under _lock.
    /// </summary>
    private static AngleContext _instance;
    /// <summary>
    /// Number of Acquire calls not yet balanced by a Dispose; the shared instance is torn down when
    /// this reaches zero.
    /// </summary>
    private static int _refCount;
    private static readonly object _lock = new();

    /// <summary>
    /// Lazily created wrapper around ANGLE's own device, holding one extra COM reference taken in
    /// GetDevice.
    /// </summary>
    private ID3D11Device _d3d11Device;
    private bool _isInitialized;
    private IntPtr _eglDisplay = IntPtr.Zero;
    private IntPtr _eglContext = IntPtr.Zero;
    private IntPtr _eglDummySurface = IntPtr.Zero;
    private IntPtr _eglConfig = IntPtr.Zero;

    private AngleContext() { }

    /// <summary>
    /// Returns the shared instance only if it exists and finished Initialize. It takes no
    /// reference, so the result does not extend the instance's lifetime; use Acquire when the
    /// caller must keep it alive.
    /// </summary>
    public static AngleContext TryGetShared()
    {
        lock (_lock)
        {
            return _instance != null && _instance._isInitialized ? _instance : null;
        }
    }

    /// <summary>
    /// Adapter of ANGLE's D3D11 device. Feeds the DComp device so the HUD and
    /// the shared D3D textures land on one adapter.
    /// </summary>
    public static Luid? SharedAdapterLuid { get; private set; }

    /// <summary>
    /// The first caller creates and initializes the instance. If Initialize fails, the slot is
    /// cleared and the count is left untouched, so a later Acquire retries from scratch. Each
    /// successful call adds one reference, and one Dispose must release it.
    /// </summary>
    public static AngleContext Acquire()
    {
        lock (_lock)
        {
            if (_instance == null)
            {
                _instance = new AngleContext();
                if (!_instance.Initialize())
                {
                    _instance = null;
                    throw new InvalidOperationException("Failed to initialize ANGLE context");
                }
            }
            _refCount++;
            return _instance;
        }
    }

    /// <summary>
    /// Releases one reference on the shared instance, whichever object this is called on. At zero
    /// or below it runs Cleanup, clears the slot and resets the count to zero. With no instance it
    /// does nothing.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            if (_instance == null) return;
            _refCount--;
            if (_refCount <= 0)
            {
                _instance.Cleanup();
                _instance = null;
                _refCount = 0;
            }
        }
    }

    /// <summary>
    /// GL.Finish blocks until every submitted GL command has completed, while GL.Flush below only
    /// submits pending commands.
    /// </summary>
    public void WaitForGpu() => GL.Finish();

    public void FlushGpu() => GL.Flush();

    /// <summary>
    /// The returned sync handle goes to WaitForFence and is released with DeleteFence.
    /// </summary>
    public IntPtr CreateFence() => GL.FenceSync();

    /// <summary>
    /// Converts the timeout to nanoseconds for ClientWaitSync. Zero or negative gives 0, which
    /// polls without blocking, and 2 ms gives 2,000,000. Math.Min caps the double at ulong.MaxValue
    /// before the cast, and flushCommands is passed through unchanged.
    /// </summary>
    public GpuFenceWaitResult WaitForFence(IntPtr fence, TimeSpan timeout, bool flushCommands = false)
    {
        ulong nanoseconds = timeout <= TimeSpan.Zero
            ? 0
            : (ulong)Math.Min(timeout.TotalMilliseconds * 1000000.0, ulong.MaxValue);
        return GL.ClientWaitSync(fence, flushCommands, nanoseconds);
    }

    public void DeleteFence(IntPtr fence) => GL.DeleteSync(fence);


    private bool Initialize()
    {
        // Shared failure exit: Cleanup releases whatever the steps below had already created, so
        // each early return leaves no partial EGL state behind.
        bool FailInit(string message)
        {
            Cleanup();
            return false;
        }

        try
        {
            // IntPtr.Zero requests the default display.
            _eglDisplay = EGL.GetDisplay(IntPtr.Zero);
            if (_eglDisplay == IntPtr.Zero) return FailInit("Failed to get EGL display");

            if (!EGL.Initialize(_eglDisplay, out _, out _)) return FailInit("Failed to initialize EGL");

            // Asks for 8-bit RGBA, no depth buffer, an 8-bit stencil, no multisampling, pbuffer
            // support and ES 2 renderability. This one config is reused for the context, the dummy
            // surface and every texture pbuffer.
            var configAttribs = new int[] {
                EGL.EGL_RED_SIZE, 8, EGL.EGL_GREEN_SIZE, 8, EGL.EGL_BLUE_SIZE, 8, EGL.EGL_ALPHA_SIZE, 8,
                EGL.EGL_DEPTH_SIZE, 0, EGL.EGL_STENCIL_SIZE, 8,
                EGL.EGL_SAMPLE_BUFFERS, 0, EGL.EGL_SAMPLES, 0,
                EGL.EGL_SURFACE_TYPE, EGL.EGL_PBUFFER_BIT,
                EGL.EGL_RENDERABLE_TYPE, EGL.EGL_OPENGL_ES2_BIT, EGL.EGL_NONE
            };
            // Only the first matching config is requested, and a numConfig of zero means nothing
            // matched.
            var configs = new IntPtr[1];
            if (!EGL.ChooseConfig(_eglDisplay, configAttribs, configs, 1, out int numConfig) || numConfig == 0) 
                return FailInit("Failed to choose EGL config");
            _eglConfig = configs[0];

            // Client version 3 requests an OpenGL ES 3 context.
            var contextAttribs = new int[] { EGL.EGL_CONTEXT_CLIENT_VERSION, 3, EGL.EGL_NONE };
            _eglContext = EGL.CreateContext(_eglDisplay, _eglConfig, IntPtr.Zero, contextAttribs);
            if (_eglContext == IntPtr.Zero) return FailInit("Failed to create EGL context");

            // A 1×1 pbuffer lets the context be made current with no window or texture surface
            // bound.
            var surfAttribs = new int[] { EGL.EGL_WIDTH, 1, EGL.EGL_HEIGHT, 1, EGL.EGL_NONE };
            _eglDummySurface = EGL.CreatePbufferSurface(_eglDisplay, _eglConfig, surfAttribs);
            if (_eglDummySurface == IntPtr.Zero) return FailInit("Failed to create EGL dummy surface");

            // EGL binds the context to the calling thread only.
            if (!EGL.MakeCurrent(_eglDisplay, _eglDummySurface, _eglDummySurface, _eglContext)) 
                return FailInit("Failed to make EGL context current");

            _isInitialized = true;
            return true;
        }
        catch (Exception) { Cleanup(); return false; }
    }

    /// <summary>
    /// Works on partly initialized state, because each handle is released only if it is set. It
    /// unbinds the context first so nothing current gets destroyed, then releases resources in
    /// reverse order of creation and zeroes every field so the instance reads as uninitialized.
    /// </summary>
    private void Cleanup()
    {
        if (_eglDisplay != IntPtr.Zero) EGL.MakeCurrent(_eglDisplay, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        // Releases the extra reference taken in GetDevice. Errors are swallowed so the EGL
        // teardown below still runs.
        try { _d3d11Device?.Dispose(); } catch (Exception) { }
        _d3d11Device = null;
        if (_eglDummySurface != IntPtr.Zero && _eglDisplay != IntPtr.Zero) EGL.DestroySurface(_eglDisplay, _eglDummySurface);
        _eglDummySurface = IntPtr.Zero;
        if (_eglContext != IntPtr.Zero && _eglDisplay != IntPtr.Zero) EGL.DestroyContext(_eglDisplay, _eglContext);
        _eglContext = IntPtr.Zero;
        if (_eglDisplay != IntPtr.Zero) EGL.Terminate(_eglDisplay);
        _eglDisplay = IntPtr.Zero;
        _eglConfig = IntPtr.Zero;
        _d3d11Device = null;
        _isInitialized = false;
    }

    /// <summary>
    /// Returns null before initialization. On the first call it asks ANGLE for its D3D11 device; a
    /// zero pointer leaves the field null, so a later call asks again.
    /// </summary>
    public ID3D11Device GetDevice()
    {
        if (!_isInitialized) return null;

        if (_d3d11Device == null)
        {
            IntPtr displayDevice = EGL.GetD3D11Device(_eglDisplay);
            if (displayDevice != IntPtr.Zero)
            {
                // ANGLE hands out an unowned pointer: hold our own reference so
                // it stays valid while we use it. Dispose releases ours.
                Marshal.AddRef(displayDevice);
                _d3d11Device = new ID3D11Device(displayDevice);
                try
                {
                    // Reads the adapter LUID through the DXGI device. Any failure here is
                    // swallowed, leaving SharedAdapterLuid unchanged while the device is still
                    // returned.
                    using (var dxgiDevice = _d3d11Device.QueryInterface<IDXGIDevice>())
                    using (var adapter = dxgiDevice.GetAdapter())
                    {
                        SharedAdapterLuid = adapter.Description.Luid;
                    }
                }
                catch (Exception) { }
            }
        }

        return _d3d11Device;
    }

    /// <summary>
    /// Creates a single-mip, non-multisampled B8G8R8A8 texture usable as a render target and shader
    /// input. The Shared flag is what lets CreateSurfaceForTexture fetch a share handle for it.
    /// Returns null when the context is uninitialized, when there is no device, or when creation
    /// throws.
    /// </summary>
    public ID3D11Texture2D CreateSharedTexture(int width, int height)
    {
        if (!_isInitialized) return null;
        try
        {
            var device = GetDevice();
            if (device == null) return null;
            var desc = new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.None,
                MiscFlags = ResourceOptionFlags.Shared
            };
            return _d3d11Device.CreateTexture2D(ref desc);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Wraps the texture's share handle in an EGL pbuffer, using ANGLE's share-handle client buffer
    /// type and the context's config, so GL drawing to that surface writes into the D3D texture.
    /// Returns IntPtr.Zero for an uninitialized context, a null texture, a missing handle or any
    /// failure; the caller releases a surface with DestroySurface.
    /// </summary>
    public IntPtr CreateSurfaceForTexture(ID3D11Texture2D texture, int width, int height)
    {
        if (!_isInitialized || texture == null) return IntPtr.Zero;
        try
        {
            using (var dxgiResource = texture.QueryInterface<IDXGIResource>())
            {
                IntPtr nt = dxgiResource.SharedHandle;
                if (nt == IntPtr.Zero) return IntPtr.Zero;

                var pbufferAttribs = new int[] {
                    EGL.EGL_WIDTH, width, EGL.EGL_HEIGHT, height,
                    EGL.EGL_TEXTURE_FORMAT, EGL.EGL_TEXTURE_RGBA,
                    EGL.EGL_TEXTURE_TARGET, EGL.EGL_TEXTURE_2D,
                    EGL.EGL_NONE
                };

                IntPtr surface = EGL.CreatePbufferFromClientBuffer(
                    _eglDisplay, EGL.EGL_D3D_TEXTURE_2D_SHARE_HANDLE_ANGLE,
                    nt, _eglConfig, pbufferAttribs);

                if (surface == IntPtr.Zero)
                {
                    // Reading the error clears EGL's per-thread error state, so it does not show
                    // up at a later call.
                    EGL.GetError();
                    return IntPtr.Zero;
                }

                return surface;
            }
        }
        catch (Exception) { return IntPtr.Zero; }
    }
    /// <summary>
    /// Binds the context to the given surface on the calling thread. Returns false for an
    /// uninitialized context, a zero surface, or a failed MakeCurrent.
    /// </summary>
    public bool MakeSurfaceCurrent(IntPtr surface)
    {
        if (!_isInitialized || surface == IntPtr.Zero || _eglDisplay == IntPtr.Zero || _eglContext == IntPtr.Zero)
            return false;

        if (!EGL.MakeCurrent(_eglDisplay, surface, surface, _eglContext))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Rebinds the context to the 1×1 dummy pbuffer, keeping it current with no texture surface
    /// bound.
    /// </summary>
    public bool MakeDummyCurrent()
    {
        if (!_isInitialized || _eglDisplay == IntPtr.Zero || _eglContext == IntPtr.Zero || _eglDummySurface == IntPtr.Zero)
            return false;

        if (!EGL.MakeCurrent(_eglDisplay, _eglDummySurface, _eglDummySurface, _eglContext))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Zero handles are ignored.
    /// </summary>
    public void DestroySurface(IntPtr surface) { if (surface != IntPtr.Zero && _eglDisplay != IntPtr.Zero) EGL.DestroySurface(_eglDisplay, surface); }
    /// <summary>
    /// Static, so GL entry points can be resolved without holding an instance.
    /// </summary>
    public static IntPtr GetProcAddress(string name) => EGL.GetProcAddress(name);
}
