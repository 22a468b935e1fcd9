// Compile-only stand-in for the Vortice.DirectComposition package (not served): the DirectComposition
// device, target, visual and effect group the plug-in's GPU presenter (SyrarixDCompPresenter) calls.
// DirectComposition is a Windows service; nothing here composes, each call throws.
using System.Numerics;
using SharpGen.Runtime;
using Vortice.DXGI;

namespace Vortice.DirectComposition
{
    public enum BitmapInterpolationMode { NearestNeighbor = 0, Linear = 1 }

    public static class DComp
    {
        public static T DCompositionCreateDevice<T>(IDXGIDevice dxgiDevice) where T : ComObject =>
            throw new PlatformNotSupportedException("DirectComposition runs on Windows only.");
    }

    public class IDCompositionDevice : ComObject
    {
        public IDCompositionDevice(IntPtr nativePtr) : base(nativePtr) { }
        /// <summary>
        /// Each member here that is declared to return a Result throws instead, so a caller that
        /// checks the returned code never sees a failure code. In Vortice these calls return the
        /// native HRESULT as the Result.
        /// </summary>
        public Result CreateTargetForHwnd(IntPtr hwnd, bool topmost, out IDCompositionTarget target) => throw new PlatformNotSupportedException();
        public IDCompositionVisual CreateVisual() => throw new PlatformNotSupportedException();
        public IDCompositionEffectGroup CreateEffectGroup() => throw new PlatformNotSupportedException();
        public Result Commit() => throw new PlatformNotSupportedException();
    }

    public class IDCompositionTarget : ComObject
    {
        public IDCompositionTarget(IntPtr nativePtr) : base(nativePtr) { }
        public Result SetRoot(IDCompositionVisual visual) => throw new PlatformNotSupportedException();
    }

    public class IDCompositionEffect : ComObject
    {
        public IDCompositionEffect(IntPtr nativePtr) : base(nativePtr) { }
    }

    public class IDCompositionEffectGroup : IDCompositionEffect
    {
        public IDCompositionEffectGroup(IntPtr nativePtr) : base(nativePtr) { }
        public Result SetOpacity(float opacity) => throw new PlatformNotSupportedException();
    }

    public class IDCompositionVisual : ComObject
    {
        public IDCompositionVisual(IntPtr nativePtr) : base(nativePtr) { }
        public Result SetContent(ComObject content) => throw new PlatformNotSupportedException();
        public Result SetBitmapInterpolationMode(BitmapInterpolationMode mode) => throw new PlatformNotSupportedException();
        public Result SetEffect(IDCompositionEffect effect) => throw new PlatformNotSupportedException();
        public Result SetTransform(Matrix3x2 matrix) => throw new PlatformNotSupportedException();
    }
}
