/*
 * Keeps one snapshot of a rendered subtree together with the logical size, scale and GPU context
 * it was made for. Draw reads the canvas scale and calls Prepare to reuse or rebuild the snapshot,
 * then draws it with optional opacity and blur. Prepare renders through the supplied callback onto
 * a GPU surface when the context allows it, and onto a CPU surface otherwise.
 */
using System;
using System.Drawing;
using SkiaSharp;

namespace syrarix.UI.Core;

/// <summary>
/// Caches a rendered control subtree as an image.
/// The cached image is re-rendered when the logical size, scale or render context changes.
/// </summary>
public sealed class ControlBitmapCache : IDisposable
{
	private SKImage? _image;
	private Size _pixelSize = Size.Empty;
	private SizeF _logicalSize = SizeF.Empty;
	private float _scale = 1f;
	private IntPtr _renderContextHandle = IntPtr.Zero;

	public bool Draw(SKCanvas canvas, SizeF logicalSize, Action<SKCanvas> render,
		SKRect destination, float opacity = 1f, float blur = 0f, bool highQuality = false)
	{
		// Near-zero opacity counts as drawn without touching the cache; false is returned only
		// when Prepare could not produce an image.
		if (opacity <= 0.01f)
			return true;

		float scale = GetCanvasScale(canvas);
		if (!Prepare(logicalSize, scale, render, canvas.Context))
			return false;

		SKSamplingOptions samplingOptions = highQuality
			? new SKSamplingOptions(SKCubicResampler.Mitchell)
			: SKSamplingOptions.Default;

		if (opacity >= 0.999f && blur <= 0.01f)
		{
			canvas.DrawImage(_image!, destination, samplingOptions);
			return true;
		}

		using var filter = blur > 0.01f
			? SKImageFilter.CreateBlur(blur, blur)
			: null;

		// Opacity becomes the paint alpha: 0.5 gives (byte)127.5 = 127.
		using var paint = new SKPaint
		{
			Color = SKColors.White.WithAlpha((byte)(255 * Math.Clamp(opacity, 0f, 1f))),
			ImageFilter = filter
		};

		if (blur <= 0.01f)
		{
			canvas.DrawImage(_image!, destination, samplingOptions, paint);
			return true;
		}

		// Naturally expand the filter's layer beyond the content bounds
		canvas.SaveLayer(destination, paint);
		canvas.DrawImage(_image!, destination, samplingOptions, null);
		canvas.Restore();
		return true;
	}

	public bool Prepare(SizeF logicalSize, float scale, Action<SKCanvas> render,
		GRRecordingContext? context = null)
	{
		IntPtr contextHandle = GetContextHandle(context);
		if (Matches(logicalSize, scale, context, contextHandle))
			return true;

		if (logicalSize.Width <= 0 || logicalSize.Height <= 0)
			return false;

		scale = NormalizeScale(scale);
		// Example: a logical size of 100.4 x 50 at scale 1.5 gives Ceiling(150.6) x 75 = 151 x 75
		// pixels, and each side is at least 1.
		Size pixelSize = GetPixelSize(logicalSize, scale);
		// The old image is released before the new surface is made, so a failed surface creation
		// leaves the cache empty.
		Invalidate();

		using var surface = CreateSurface(pixelSize, context);
		if (surface == null)
			return false;

		surface.Canvas.Clear(SKColors.Transparent);
		// Scaling the surface canvas lets the render callback draw in logical units while filling
		// the pixel-sized surface, and the clip keeps the drawing within the logical size.
		surface.Canvas.Scale(scale, scale);
		surface.Canvas.ClipRect(new SKRect(0, 0, logicalSize.Width, logicalSize.Height));
		render(surface.Canvas);

		_image = surface.Snapshot();
		_pixelSize = pixelSize;
		_logicalSize = logicalSize;
		_scale = scale;
		_renderContextHandle = contextHandle;
		return true;
	}

	private bool Matches(SizeF logicalSize, float scale, GRRecordingContext? context,
		IntPtr contextHandle)
	{
		// An image is reused only when the size matches, the scale is within 0.001, the context is
		// the same live one and the image is still valid for that context.
		return _image != null &&
			_logicalSize == logicalSize &&
			_pixelSize == GetPixelSize(logicalSize, scale) &&
			Math.Abs(_scale - NormalizeScale(scale)) <= 0.001f &&
			_renderContextHandle == contextHandle &&
			(context == null || _image.IsValid(context));
	}

	public void Invalidate()
	{
		_image?.Dispose();
		_image = null;
		_pixelSize = Size.Empty;
		_logicalSize = SizeF.Empty;
		_scale = 1f;
		_renderContextHandle = IntPtr.Zero;
	}

	public void Dispose() => Invalidate();

	/// <summary>
	/// A depth-first search that stops at the first dirty control, so callers can tell whether the
	/// cached image is stale.
	/// </summary>
	public static bool HasDirtyDescendant(Control control)
	{
		if (control.IsDirty)
			return true;

		foreach (var child in control.Children)
		{
			if (HasDirtyDescendant(child))
				return true;
		}

		return false;
	}

	internal static float GetCanvasScale(SKCanvas canvas)
	{
		var matrix = canvas.TotalMatrix;
		// Takes the larger absolute axis scale of the full transform, so the cache is rendered as
		// sharp as the denser axis needs.
		float scale = Math.Max(Math.Abs(matrix.ScaleX), Math.Abs(matrix.ScaleY));
		return NormalizeScale(scale);
	}

	private static SKSurface? CreateSurface(Size pixelSize, GRRecordingContext? context)
	{
		if (CanUseGpuSurface(pixelSize, context))
		{
			try
			{
				var gpuInfo = new SKImageInfo(
					pixelSize.Width,
					pixelSize.Height,
					SKColorType.Rgba8888,
					SKAlphaType.Premul);
				var gpuSurface = SKSurface.Create(context!, true, gpuInfo, 0, GRSurfaceOrigin.TopLeft);
				if (gpuSurface != null)
					return gpuSurface;
			}
			catch
			{
				// Some Skia GPU backends may reject large or unsuitable render targets.
				// CPU caching is still useful, so fall back instead of disabling the path.
			}
		}

		var cpuInfo = new SKImageInfo(
			pixelSize.Width,
			pixelSize.Height,
			SKColorType.Bgra8888,
			SKAlphaType.Premul);

		return SKSurface.Create(cpuInfo);
	}

	private static bool CanUseGpuSurface(Size pixelSize, GRRecordingContext? context)
	{
		if (context == null || context.IsAbandoned)
			return false;

		// The surface must fit both the texture limit and the render-target limit of the context,
		// so the smaller of the two bounds each side.
		int maxSize = Math.Min(context.MaxTextureSize, context.MaxRenderTargetSize);

		return maxSize > 0 &&
			pixelSize.Width > 0 &&
			pixelSize.Height > 0 &&
			pixelSize.Width <= maxSize &&
			pixelSize.Height <= maxSize;
	}

	private static IntPtr GetContextHandle(GRRecordingContext? context)
	{
		// An abandoned context maps to zero, which is the same key as CPU rendering.
		return context == null || context.IsAbandoned ? IntPtr.Zero : context.Handle;
	}

	private static Size GetPixelSize(SizeF logicalSize, float scale)
	{
		scale = NormalizeScale(scale);
		return new Size(
			Math.Max(1, (int)Math.Ceiling(logicalSize.Width * scale)),
			Math.Max(1, (int)Math.Ceiling(logicalSize.Height * scale)));
	}

	private static float NormalizeScale(float scale)
	{
		// A scale that is zero, negative, NaN or infinite falls back to 1, so pixel sizes stay
		// finite and positive.
		if (scale <= 0f || float.IsNaN(scale) || float.IsInfinity(scale))
			return 1f;

		return scale;
	}
}
