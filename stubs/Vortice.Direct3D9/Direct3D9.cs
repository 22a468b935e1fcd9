// Compile-only stand-in for the Vortice.Direct3D9 package (not served): the Direct3D 9Ex device that
// opens shared textures for WPF's D3DImage in the plug-in's panel (SyrarixD3DImageControl). Direct3D 9
// is a Windows device; nothing here renders, each call throws. Enum values are those of d3d9types.h.
using SharpGen.Runtime;

namespace Vortice.Direct3D9
{
    /// <summary>
    /// Only the two formats the plug-in names are declared; Direct3D 9 defines many more.
    /// </summary>
    public enum Format { A8R8G8B8 = 21, X8R8G8B8 = 22 }
    public enum SwapEffect { Discard = 1 }
    public enum DeviceType { Hardware = 1 }
    public enum Pool { Default = 0 }
    [Flags] public enum CreateFlags { Multithreaded = 0x4, HardwareVertexProcessing = 0x40 }
    [Flags] public enum Usage { RenderTarget = 0x1 }
    public enum PresentInterval : uint { Immediate = 0x80000000 }

    /// <summary>
    /// Holds seven of the fields of Direct3D 9's present parameters; back-buffer count,
    /// multisampling, depth-stencil, flags and refresh rate are left out.
    /// </summary>
    public struct PresentParameters
    {
        public uint BackBufferWidth;
        public uint BackBufferHeight;
        public Format BackBufferFormat;
        public SwapEffect SwapEffect;
        public IntPtr DeviceWindowHandle;
        public bool Windowed;
        public PresentInterval PresentationInterval;
    }

    public static class D3D9
    {
        public static IDirect3D9Ex Direct3DCreate9Ex() =>
            throw new PlatformNotSupportedException("Direct3D 9 runs on Windows only.");
    }

    public class IDirect3D9Ex : ComObject
    {
        public IDirect3D9Ex(IntPtr nativePtr) : base(nativePtr) { }
        public IDirect3DDevice9Ex CreateDeviceEx(uint adapter, DeviceType deviceType, IntPtr focusWindow, CreateFlags behaviorFlags, PresentParameters presentationParameters) =>
            throw new PlatformNotSupportedException();
    }

    public class IDirect3DDevice9Ex : ComObject
    {
        public IDirect3DDevice9Ex(IntPtr nativePtr) : base(nativePtr) { }
        public IDirect3DTexture9 CreateTexture(uint width, uint height, uint levels, Usage usage, Format format, Pool pool, ref IntPtr sharedHandle) =>
            throw new PlatformNotSupportedException();
    }

    public class IDirect3DTexture9 : ComObject
    {
        public IDirect3DTexture9(IntPtr nativePtr) : base(nativePtr) { }
        public IDirect3DSurface9 GetSurfaceLevel(uint level) => throw new PlatformNotSupportedException();
    }

    public class IDirect3DSurface9 : ComObject
    {
        public IDirect3DSurface9(IntPtr nativePtr) : base(nativePtr) { }
    }
}
