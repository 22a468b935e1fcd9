/*
 * Creates offscreen Skia surfaces through an optional host-supplied factory and reports whether a
 * GPU pass is in progress.
 */
using System;
using SkiaSharp;

namespace syrarix.UI.Core
{
	public static class OffscreenSurfaces
	{
		public static Func<SKImageInfo, SKSurface>? Factory { get; set; }
		public static Func<bool>? GpuPassActive { get; set; }

		public static bool IsGpuPassActive => GpuPassActive?.Invoke() == true;

		public static SKSurface? Create(SKImageInfo info)
		{
			// A zero or negative size yields null; a null Factory or a null result from it falls
			// back to a raster surface.
			if (info.Width <= 0 || info.Height <= 0) return null;
			return Factory?.Invoke(info) ?? SKSurface.Create(info);
		}
	}
}
