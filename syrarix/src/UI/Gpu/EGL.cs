/*
 * Declares the native EGL entry points in libEGL.dll as private imports and exposes each through a
 * thin public wrapper that forwards its arguments and result unchanged. By the EGL standard, a
 * caller gets a display, initializes it, picks a config, creates a context and a pbuffer surface,
 * and binds them with MakeCurrent; teardown runs DestroySurface, DestroyContext and then
 * Terminate. Only GetD3D11Device and QueryString add logic. GetD3D11Device chains two extension
 * queries to reach the Direct3D 11 device. QueryString turns a native string pointer into a
 * managed string or null.
 */
using System.Runtime.InteropServices;

namespace syrarix.UI.Gpu;

/// <summary>
/// ANGLE bindings for creating a desktop OpenGL ES 2.0 context backed by Direct3D.
/// </summary>
internal static class EGL
{
    private const string LibEGL = "libEGL.dll";

    /// <summary>
    /// Every attribute list passed to ChooseConfig, CreateContext and the pbuffer calls must end
    /// with EGL_NONE, because EGL reads key/value pairs until it reaches this token.
    /// </summary>
    public const int EGL_NONE = 0x3038;
    public const int EGL_RED_SIZE = 0x3024;
    public const int EGL_GREEN_SIZE = 0x3023;
    public const int EGL_BLUE_SIZE = 0x3022;
    public const int EGL_ALPHA_SIZE = 0x3021;
    public const int EGL_DEPTH_SIZE = 0x3025;
    public const int EGL_STENCIL_SIZE = 0x3026;
    public const int EGL_SAMPLE_BUFFERS = 0x3032;
    public const int EGL_SAMPLES = 0x3031;
    public const int EGL_SURFACE_TYPE = 0x3033;
    /// <summary>
    /// A bitmask used as the value of EGL_SURFACE_TYPE, not as an attribute key.
    /// </summary>
    public const int EGL_PBUFFER_BIT = 0x0001;
    public const int EGL_RENDERABLE_TYPE = 0x3040;
    /// <summary>
    /// A bitmask used as the value of EGL_RENDERABLE_TYPE, not as an attribute key.
    /// </summary>
    public const int EGL_OPENGL_ES2_BIT = 0x0004;
    public const int EGL_CONTEXT_CLIENT_VERSION = 0x3098;
    public const int EGL_WIDTH = 0x3057;
    public const int EGL_HEIGHT = 0x3056;

    /// <summary>
    /// Extension tokens. GetD3D11Device uses EGL_DEVICE_EXT and EGL_D3D11_DEVICE_ANGLE, and the
    /// share-handle token is a buffer type for CreatePbufferFromClientBuffer.
    /// </summary>
    public const int EGL_DEVICE_EXT = 0x322C;
    public const int EGL_D3D11_DEVICE_ANGLE = 0x33A1;
    public const int EGL_D3D_TEXTURE_2D_SHARE_HANDLE_ANGLE = 0x3200;
    public const int EGL_TEXTURE_FORMAT = 0x3080;
    public const int EGL_TEXTURE_RGBA = 0x305E;
    public const int EGL_TEXTURE_TARGET = 0x3081;
    public const int EGL_TEXTURE_2D = 0x305F;
    public const int EGL_EXTENSIONS = 0x3055;

    [DllImport(LibEGL, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint eglGetDisplay(nint display_id);

    /// <summary>
    /// The bool return is marshalled as a 4-byte Win32 BOOL, which matches EGL's unsigned-int
    /// EGLBoolean; a false result means the error code can be read with GetError.
    /// </summary>
    [DllImport(LibEGL, CallingConvention = CallingConvention.Cdecl)]
    private static extern bool eglInitialize(nint dpy, out int major, out int minor);

    /// <summary>
    /// configs holds up to config_size handles, and num_config reports how many were actually
    /// written.
    /// </summary>
    [DllImport(LibEGL, CallingConvention = CallingConvention.Cdecl)]
    private static extern bool eglChooseConfig(
        nint dpy,
        int[] attrib_list,
        nint[] configs,
        int config_size,
        out int num_config);

    [DllImport(LibEGL, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint eglCreateContext(nint dpy, nint config, nint share_context, int[] attrib_list);

    [DllImport(LibEGL, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint eglCreatePbufferSurface(nint dpy, nint config, int[] attrib_list);

    [DllImport(LibEGL, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint eglCreatePbufferFromClientBuffer(
        nint dpy,
        int buftype,
        nint buffer,
        nint config,
        int[] attrib_list);

    [DllImport(LibEGL, CallingConvention = CallingConvention.Cdecl)]
    private static extern bool eglMakeCurrent(nint dpy, nint draw, nint read, nint ctx);

    /// <summary>
    /// The string is marshalled as ANSI, which is enough for the ASCII names of GL functions; the
    /// result is zero when the name is unknown.
    /// </summary>
    [DllImport(LibEGL, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint eglGetProcAddress(string procname);

    [DllImport(LibEGL, CallingConvention = CallingConvention.Cdecl)]
    private static extern bool eglQueryDisplayAttribEXT(nint dpy, int attribute, out nint value);

    [DllImport(LibEGL, CallingConvention = CallingConvention.Cdecl)]
    private static extern bool eglQueryDeviceAttribEXT(nint device, int attribute, out nint value);

    [DllImport(LibEGL, CallingConvention = CallingConvention.Cdecl)]
    private static extern bool eglDestroyContext(nint dpy, nint ctx);

    [DllImport(LibEGL, CallingConvention = CallingConvention.Cdecl)]
    private static extern bool eglDestroySurface(nint dpy, nint surface);

    [DllImport(LibEGL, CallingConvention = CallingConvention.Cdecl)]
    private static extern bool eglTerminate(nint dpy);

    /// <summary>
    /// EGL keeps the last error for each thread and resets it when it is read, so call GetError
    /// right after the call that failed, on the same thread.
    /// </summary>
    [DllImport(LibEGL, CallingConvention = CallingConvention.Cdecl)]
    private static extern int eglGetError();

    [DllImport(LibEGL, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint eglQueryString(nint dpy, int name);

    public static nint GetDisplay(nint displayId) => eglGetDisplay(displayId);

    public static bool Initialize(nint display, out int major, out int minor) =>
        eglInitialize(display, out major, out minor);

    public static bool ChooseConfig(
        nint display,
        int[] attribList,
        nint[] configs,
        int configSize,
        out int numConfig) => eglChooseConfig(display, attribList, configs, configSize, out numConfig);

    public static nint CreateContext(nint display, nint config, nint shareContext, int[] attribList) =>
        eglCreateContext(display, config, shareContext, attribList);

    public static nint CreatePbufferSurface(nint display, nint config, int[] attribList) =>
        eglCreatePbufferSurface(display, config, attribList);

    public static nint CreatePbufferFromClientBuffer(
        nint display,
        int buftype,
        nint buffer,
        nint config,
        int[] attribList) => eglCreatePbufferFromClientBuffer(display, buftype, buffer, config, attribList);

    public static bool MakeCurrent(nint display, nint draw, nint read, nint context) =>
        eglMakeCurrent(display, draw, read, context);

    public static nint GetProcAddress(string procName) => eglGetProcAddress(procName);

    /// <summary>
    /// Walks from the display to its EGL device, then from that device to ANGLE's Direct3D 11
    /// device pointer, and returns zero if either query reports failure.
    /// </summary>
    public static nint GetD3D11Device(nint display)
    {
        if (!eglQueryDisplayAttribEXT(display, EGL_DEVICE_EXT, out var eglDevice))
            return nint.Zero;

        return !eglQueryDeviceAttribEXT(eglDevice, EGL_D3D11_DEVICE_ANGLE, out var d3dDevice)
            ? nint.Zero
            : d3dDevice;
    }

    public static bool DestroyContext(nint display, nint context) => eglDestroyContext(display, context);

    public static bool DestroySurface(nint display, nint surface) => eglDestroySurface(display, surface);

    public static bool Terminate(nint display) => eglTerminate(display);

    public static int GetError() => eglGetError();

    public static string? QueryString(nint display, int name)
    {
        var value = eglQueryString(display, name);
        // The native string belongs to EGL; PtrToStringAnsi copies it into a managed string, and a
        // null pointer becomes null rather than an empty string.
        return value == nint.Zero ? null : Marshal.PtrToStringAnsi(value);
    }
}
