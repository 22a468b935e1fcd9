/*
 * Draws an owned SKBitmap scaled to fit inside the panel with its aspect ratio kept, centred on
 * the spare axis. When the fit shrinks the image, a pre-resampled copy is cached for the current
 * Bounds size, and enlargements are drawn straight from the source each frame. Setting Bitmap, a
 * size change in Arrange and Dispose all clear that cache.
 */
using System;
using System.Drawing;
using SkiaSharp;

namespace syrarix.UI.Core;

public class BitmapPanel : Panel
{
	SKBitmap? _bitmap;
	SKBitmap? _cachedBitmap;
	SKImage? _cachedImage;
	SizeF _cachedSize;

	public SKBitmap? Bitmap
	{
		get => _bitmap;
		set
		{
			// The panel owns its bitmap: a replaced one is disposed, but assigning the same
			// instance again keeps it alive.
			if (!ReferenceEquals(_bitmap, value))
			{
				_bitmap?.Dispose();
			}
			_bitmap = value;
			InvalidateCache();
			MarkDirty();
		}
	}

	void InvalidateCache()
	{
		_cachedImage?.Dispose();
		_cachedImage = null;
		_cachedBitmap?.Dispose();
		_cachedBitmap = null;
		_cachedSize = SizeF.Empty;
	}

	public override void Arrange(RectangleF finalRect)
	{
		if (Bounds.Size != finalRect.Size)
		{
			InvalidateCache();
		}
		base.Arrange(finalRect);
	}

	public override void Draw(SKCanvas canvas)
	{
		if (_bitmap == null || Bounds.Width <= 0 || Bounds.Height <= 0)
		{
			base.Draw(canvas);
			return;
		}

		// Calculate contain rect (fit inside Bounds, preserving aspect ratio)
		float imgAspect = (float)_bitmap.Width / _bitmap.Height;
		float boundsAspect = Bounds.Width / Bounds.Height;

		SKRect destRect;
		// Example: a 200x100 image (aspect 2) in 100x100 bounds is limited by width, so destRect
		// is 100x50 and spans y 25 to 75.
		if (imgAspect > boundsAspect)
		{
			float w = Bounds.Width;
			float h = w / imgAspect;
			destRect = new SKRect(0, (Bounds.Height - h) / 2, w, (Bounds.Height + h) / 2);
		}
		else
		{
			float h = Bounds.Height;
			float w = h * imgAspect;
			destRect = new SKRect((Bounds.Width - w) / 2, 0, (Bounds.Width + w) / 2, h);
		}

		float scaleX = destRect.Width / _bitmap.Width;
		float scaleY = destRect.Height / _bitmap.Height;

		if (Math.Min(scaleX, scaleY) >= 1.0f)
		{
			using var fullImg = SKImage.FromBitmap(_bitmap);
			canvas.DrawImage(fullImg, destRect, new SKSamplingOptions(SKCubicResampler.Mitchell));
		}
		else
		{
			if (_cachedImage == null || _cachedSize != Bounds.Size)
			{
				InvalidateCache();

				// The cache is built at twice the destination size, so the final draw only halves
				// it; the 200x100 image above fills a 200x100 cache for a 100x50 rect.
				int cacheW = (int)(destRect.Width * 2.0f);
				int cacheH = (int)(destRect.Height * 2.0f);

				if (cacheW > 0 && cacheH > 0)
				{
					_cachedBitmap = new SKBitmap(cacheW, cacheH, isOpaque: false);
					using var tempCanvas = new SKCanvas(_cachedBitmap);
					tempCanvas.Clear(SKColors.Transparent);

					var destLocalBounds = new SKRect(0, 0, cacheW, cacheH);

					using (var img = SKImage.FromBitmap(_bitmap))
					{
						tempCanvas.DrawImage(img, destLocalBounds, new SKSamplingOptions(SKCubicResampler.Mitchell));
						_cachedImage = SKImage.FromBitmap(_cachedBitmap);
						_cachedSize = Bounds.Size;
					}
				}
			}

			if (_cachedImage != null)
			{
				canvas.DrawImage(_cachedImage, destRect, new SKSamplingOptions(SKCubicResampler.Mitchell));
			}
		}

		base.Draw(canvas);
	}

	public override void Dispose()
	{
		InvalidateCache();
		_bitmap?.Dispose();
		_bitmap = null;
		base.Dispose();
	}
}
