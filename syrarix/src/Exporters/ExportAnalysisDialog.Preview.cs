/*
 * Holds two preview widgets. BuildNamedViewsExpander builds a collapsible gallery of named-view
 * thumbnails with a size slider and reports a clicked tile by its index. FramedPreviewPanel fits a
 * bitmap into its bounds; the bitmap may hold a captured area plus legend or statistics bands to
 * its right or below it. SetBitmap takes ownership of each bitmap. When the layout changes it
 * keeps the old bitmap and animates the capture rectangle and the bands, then disposes the old
 * one. PreviewBitmap pairs a bitmap with its SKImage and capture size, and PreviewLayout holds the
 * rectangles computed for each draw.
 */
using System;
using System.Collections.Generic;
using syrarix.Data;
using syrarix.UI.Core;
using SkiaSharp;
using Label = syrarix.UI.Core.Label;
using Panel = syrarix.UI.Core.Panel;
using StackPanel = syrarix.UI.Core.StackPanel;

namespace syrarix.Exporters
{
	public static partial class ExportAnalysisDialog
	{
		// Named views — a tile gallery of the document's saved views. Selecting a tile
		// hands its index to onPick; a slider zooms the tile size.
		// imageAspect = width/height of the preview box, for framing each thumbnail.
		static Expander BuildNamedViewsExpander(IReadOnlyList<(string name, SKBitmap thumbnail)> items,
			float imageAspect, float columnWidth, int selectedIndex, Action<int> onPick,
			bool initiallyExpanded,
			float? initialTileWidth,
			string emptyText,
			out Expander expanderOut, out AssetGridPanel gridOut)
		{
			// Starts open while the content is added; the requested open state is applied at the
			// end.
			var expanderControl = new Expander("Named views")
			{
				IsExpanded = true,
				ShowArrow = true,
				HorizontalAlignment = HorizontalAlignment.Stretch
			};
			var content = new StackPanel
			{
				Orientation = Orientation.Vertical,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Padding = new Padding(0, 8, 0, 8),
				Spacing = 8f,
			};
			// Keeps each tile at the preview box's aspect ratio, so thumbnails are framed like the
			// preview.
			var gridControl = new AssetGridPanel
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				IsScrollable = true,
				AutoHideScrollbar = false,
				ScrollGutter = SiteInfoScrollGutter,
				TileHeightForWidth = w => ImageThumbnail.HeightForWidth(w, imageAspect)
			};
			if (items.Count == 0)
			{
				content.AddChild(new Label(emptyText)
				{
					Font = LabelFont.Standard,
					IsEditable = false,
					HorizontalAlignment = HorizontalAlignment.Stretch,
					Alignment = TextAlignment.Middle,
					OverrideTextColor = StyleManager.GetColor(ColorKey.DefaultText).WithAlpha(140)
				});
			}
			else
			{
				// The scrollbar appears past six views, so the grid is narrowed by its gutter.
				bool scrolling = items.Count > 6;
				float scrollInset = scrolling ? SiteInfoScrollGutter : 0f;
				float gridWidth = columnWidth - scrollInset;
				// The default tile fits three columns. The single-column maximum always subtracts
				// the gutter, because a tile that large makes the grid scroll.
				float defaultTile = gridControl.TileSizeForColumns(NamedViewColumns, gridWidth);
				float oneColumnTile = gridControl.TileSizeForColumns(1, columnWidth - SiteInfoScrollGutter);
				// The zoom spans from the minimum tile width up to single-column tiles; a
				// remembered width is clamped into that range.
				float minimumTile = Math.Min(NamedViewMinTileWidth, defaultTile);
				float maximumTile = oneColumnTile;
				// Four views give min(2, ceil(4/3)) = 2 rows, and two views give 1. The height is
				// set for the default tile size and does not change with zoom.
				int rows = Math.Min(NamedViewRows, (int)Math.Ceiling(items.Count / (double)NamedViewColumns));
				gridControl.FixedHeight = gridControl.HeightForRows(rows, defaultTile);
				gridControl.TileSize = Math.Clamp(initialTileWidth ?? defaultTile, minimumTile, maximumTile);
				var tiles = new List<ImageThumbnail>(items.Count);
				for (int i = 0; i < items.Count; i++)
				{
					// A per-iteration copy, so each click handler reports its own tile's index.
					int index = i;
					// The thumbnails are drawn onto white copies; a null thumbnail stays null.
					var thumbnailImage = items[i].thumbnail == null ? null : FlattenOnWhite(items[i].thumbnail);
					var tile = new ImageThumbnail(items[i].name, thumbnailImage)
					{
						IsSelected = i == selectedIndex
					};
					// Selection is updated here, so onPick may be null and the highlight still
					// moves.
					tile.Clicked += () =>
					{
						foreach (var other in tiles)
							other.IsSelected = ReferenceEquals(other, tile);
						onPick?.Invoke(index);
					};

					tiles.Add(tile);
					gridControl.AddChild(tile);
				}
				var zoomBinding = new NumericalBinding
				{
					Name = "Size",
					MinValue = minimumTile,
					MaxValue = maximumTile,
					CurrentValue = gridControl.TileSize,
					Increment = 1
				};
				zoomBinding.PropertyChanged += (_, e) =>
				{
					if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
						return;
					gridControl.TileSize = (float)zoomBinding.CurrentValue;
					gridControl.NeedsLayout?.Invoke();
					gridControl.MarkDirty();
				};
				var zoomSlider = new Slider(zoomBinding.WithSliderSettingsLimits(minimumTile))
				{
					HorizontalAlignment = HorizontalAlignment.Stretch,
					VerticalAlignment = VerticalAlignment.Center,
					FixedHeight = 8,
					ShowValue = false,
				};

				// Slider first, above the grid.
				content.AddChild(zoomSlider);
				content.AddChild(gridControl);
			}
			expanderControl.AddChild(content);
			expanderControl.IsExpanded = initiallyExpanded;
			expanderOut = expanderControl;
			gridOut = gridControl;
			return expanderControl;
		}

		// Preview box that fits a captured bitmap into its bounds. The bitmap may carry an
		// overlay band (legend/statistics) to the right of or below the captured area; when the
		// bitmap changes shape the capture rectangle animates and the overlay bands slide in or out.
		private sealed class FramedPreviewPanel : Panel
		{
			/// <summary>
			/// _current is shown; _previous is kept only while a transition runs.
			/// _transitionFraction is the eased progress from 0 to 1.
			/// </summary>
			PreviewBitmap _current;
			PreviewBitmap _previous;
			DateTime _imageTransitionStartTime;
			bool _isImageTransitioning;
			float _transitionFraction = 1f;

			/// <summary>
			/// When set, every incoming bitmap is replaced by a copy on an opaque white background.
			/// </summary>
			public bool OnWhite { get; set; }
			public bool SquareCropGuide { get; set; }
			/// <summary>
			/// Sends the full bitmap size when it differs from the previous one, and (0, 0) when a
			/// shown image is cleared.
			/// </summary>
			public event Action<int, int> BitmapSizeChanged;

			public FramedPreviewPanel()
			{
				AnimationKey = AnimationKey.Image;
				OverrideDuration = 0.2f;
			}

			public void SetBitmap(SKBitmap bitmap, int captureWidth, int captureHeight, bool animate = true)
			{
				// A transition still running is dropped, and its old bitmap disposed, before the
				// new bitmap is handled.
				DisposePreviousImage();
				if (bitmap != null && OnWhite)
				{
					var flattened = FlattenOnWhite(bitmap);
					// The caller's bitmap is owned here, so it is disposed once the flattened copy
					// replaces it.
					bitmap.Dispose();
					bitmap = flattened;
				}
				if (bitmap == null)
				{
					bool hadImage = _current != null;
					DisposeCurrentImage();
					if (hadImage)
						BitmapSizeChanged?.Invoke(0, 0);
					_transitionFraction = 1f;
					_isImageTransitioning = false;
					InvalidatePreview();
					return;
				}

				var incoming = new PreviewBitmap(bitmap, captureWidth, captureHeight);
				var outgoing = _current;
				// The size notice looks only at the full size. The transition also compares the
				// capture size, so an equal-size bitmap with a different capture still animates.
				// For example, going from 1000×600 to 1300×600 with a 1000×600 capture brings in a
				// 300-wide right band.
				bool sizeChanged = outgoing == null || outgoing.Width != incoming.Width || outgoing.Height != incoming.Height;
				bool crossfade = animate && outgoing != null && !HasSameGeometry(outgoing, incoming);
				_previous = crossfade ? outgoing : null;
				// Without a transition the outgoing bitmap is disposed at once.
				if (!crossfade)
					outgoing?.Dispose();
				_current = incoming;
				if (sizeChanged)
					BitmapSizeChanged?.Invoke(incoming.Width, incoming.Height);

				_isImageTransitioning = _previous != null;
				_transitionFraction = _isImageTransitioning ? 0f : 1f;
				_imageTransitionStartTime = DateTime.Now;
				if (_isImageTransitioning)
					RegisterForAnimation();
				InvalidatePreview();
			}

			/// <summary>
			/// Keeps animating while either the base animation or the bitmap transition still runs.
			/// </summary>
			public override bool UpdateAnimation(float deltaTime)
			{
				bool baseAnimating = base.UpdateAnimation(deltaTime);
				bool transitionChanged = UpdateImageTransition();
				if (transitionChanged)
					InvalidatePreview();
				return baseAnimating || transitionChanged;
			}

			public override void Draw(SKCanvas canvas)
			{
				if (_current == null || Bounds.Width <= 0f || Bounds.Height <= 0f)
				{
					base.Draw(canvas);
					return;
				}

				canvas.Save();
				// Clipped, so the sliding bands cannot draw outside the box.
				canvas.ClipRect(new SKRect(0f, 0f, Bounds.Width, Bounds.Height), SKClipOperation.Intersect, false);
				var currentLayout = CreateLayout(_current);
				if (_previous != null && _transitionFraction < 1f)
				{
					var previousLayout = CreateLayout(_previous);
					// During a transition the capture is always drawn from the new bitmap, in a
					// rectangle blended between the old and new positions.
					var animatedCapture = Lerp(previousLayout.CaptureDst, currentLayout.CaptureDst, _transitionFraction);
					DrawCapture(canvas, _current, animatedCapture);
					DrawOverlayTransition(canvas, _previous, _current, previousLayout, currentLayout, animatedCapture, _transitionFraction, rightOverlay: true);
					DrawOverlayTransition(canvas, _previous, _current, previousLayout, currentLayout, animatedCapture, _transitionFraction, rightOverlay: false);
					if (SquareCropGuide)
						DrawSquareCropGuide(canvas, animatedCapture);
				}
				else
				{
					DrawCapture(canvas, _current, currentLayout.CaptureDst);
					DrawOverlay(canvas, _current, currentLayout);
					if (SquareCropGuide)
						DrawSquareCropGuide(canvas, currentLayout.CaptureDst);
				}
				canvas.Restore();
				base.Draw(canvas);
			}

			// Darkens the parts of the capture that fall outside the centred square crop.
			static void DrawSquareCropGuide(SKCanvas canvas, SKRect capture)
			{
				// For example, a 300×200 capture gives a side of 200, with 50 shaded on the left
				// and right. Margins of half a unit or less are skipped.
				float side = Math.Min(capture.Width, capture.Height);
				float sideMargin = (capture.Width - side) / 2f;
				float topMargin = (capture.Height - side) / 2f;
				using var shade = new SKPaint
				{
					Color = new SKColor(40, 40, 40, 77),
					Style = SKPaintStyle.Fill
				};
				if (sideMargin > 0.5f)
				{
					canvas.DrawRect(SKRect.Create(capture.Left, capture.Top, sideMargin, capture.Height), shade);
					canvas.DrawRect(SKRect.Create(capture.Right - sideMargin, capture.Top, sideMargin, capture.Height), shade);
				}
				if (topMargin > 0.5f)
				{
					canvas.DrawRect(SKRect.Create(capture.Left, capture.Top, capture.Width, topMargin), shade);
					canvas.DrawRect(SKRect.Create(capture.Left, capture.Bottom - topMargin, capture.Width, topMargin), shade);
				}
			}

			public override void Dispose()
			{
				// Unregistered first, so no animation update reaches the disposed bitmaps.
				AnimationManager.Unregister(this);
				DisposePreviousImage();
				DisposeCurrentImage();
				base.Dispose();
			}

			bool UpdateImageTransition()
			{
				if (!_isImageTransitioning)
					return false;
				// Progress follows wall-clock time from the start stamp. When it reaches 1, the
				// old bitmap is disposed and true is returned once more, so the final frame is
				// drawn.
				float progress = AnimationProgress(_imageTransitionStartTime);
				_transitionFraction = UI.Core.Common.Helpers.ApplyEasing(progress, GetEffectiveEasing());
				if (progress < 1f)
					return true;
				_transitionFraction = 1f;
				_isImageTransitioning = false;
				DisposePreviousImage();
				return true;
			}

			float AnimationProgress(DateTime startTime)
			{
				// The duration is never shorter than 0.01 s, which keeps the division finite when
				// the effective duration is 0.
				double duration = Math.Max(0.01, GetEffectiveDuration());
				return (float)Math.Clamp((DateTime.Now - startTime).TotalSeconds / duration, 0.0, 1.0);
			}

			void RegisterForAnimation()
			{
				AnimationManager.Register(this);
				NeedsAnimation?.Invoke();
			}

			void InvalidatePreview()
			{
				IsDirty = false;
				MarkDirty();
			}

			// Fits the whole bitmap into the bounds and locates the captured area inside it.
			PreviewLayout CreateLayout(PreviewBitmap bitmap)
			{
				// For example, bounds of 300×200 and a 1300×600 bitmap with a 1000×600 capture
				// give scale = min(300/1300, 200/600) ≈ 0.2308. The bitmap is drawn 300×138.5 at
				// top ≈ 30.8, with the capture 230.8 wide.
				float scale = Math.Min(Bounds.Width / Math.Max(1f, bitmap.Width), Bounds.Height / Math.Max(1f, bitmap.Height));
				float drawWidth = bitmap.Width * scale;
				float drawHeight = bitmap.Height * scale;
				float left = (Bounds.Width - drawWidth) * 0.5f;
				float top = (Bounds.Height - drawHeight) * 0.5f;
				var full = new SKRect(left, top, left + drawWidth, top + drawHeight);
				var capture = new SKRect(full.Left, full.Top, full.Left + bitmap.CaptureWidth * scale, full.Top + bitmap.CaptureHeight * scale);
				return new PreviewLayout(full, capture);
			}

			static SKRect Lerp(SKRect from, SKRect to, float t)
				=> new SKRect(
					from.Left + (to.Left - from.Left) * t,
					from.Top + (to.Top - from.Top) * t,
					from.Right + (to.Right - from.Right) * t,
					from.Bottom + (to.Bottom - from.Bottom) * t);

			/// <summary>
			/// A new band starts fading in at 42% of the transition; an old band fades out only in
			/// the last 28% while it slides away.
			/// </summary>
			static float FadeOverlayIn(float t) => SmoothRamp(t, 0.42f, 1f);

			static float FadeOverlayOut(float t) => 1f - SmoothRamp(t, 0.72f, 1f);

			static bool HasSameGeometry(PreviewBitmap first, PreviewBitmap second)
				=> first.Width == second.Width && first.Height == second.Height
				   && first.CaptureWidth == second.CaptureWidth && first.CaptureHeight == second.CaptureHeight;

			/// <summary>
			/// A smoothstep curve; e.g. 0.86 between 0.72 and 1 gives x = 0.5, which returns 0.5.
			/// </summary>
			static float SmoothRamp(float value, float start, float end)
			{
				if (value <= start)
					return 0f;
				if (value >= end)
					return 1f;
				float x = (value - start) / Math.Max(0.001f, end - start);
				return x * x * (3f - 2f * x);
			}

			static void DrawCapture(SKCanvas canvas, PreviewBitmap bitmap, SKRect dst)
			{
				var captureSrc = new SKRect(0f, 0f, bitmap.CaptureWidth, bitmap.CaptureHeight);
				DrawImageRegion(canvas, bitmap.Image, captureSrc, dst, 1f);
			}

			static void DrawOverlay(SKCanvas canvas, PreviewBitmap bitmap, PreviewLayout layout)
			{
				if (bitmap.HasRightOverlay)
					DrawImageRegion(canvas, bitmap.Image, RightOverlaySrc(bitmap), RightOverlayDst(layout), 1f);
				if (bitmap.HasBottomOverlay)
					DrawImageRegion(canvas, bitmap.Image, BottomOverlaySrc(bitmap), BottomOverlayDst(layout), 1f);
			}

			// One overlay band during a transition: moves when both bitmaps have it, slides out
			// when only the old one has it, and fades in on the area the capture uncovers when
			// only the new one has it.
			static void DrawOverlayTransition(SKCanvas canvas, PreviewBitmap previous, PreviewBitmap current,
				PreviewLayout previousLayout, PreviewLayout currentLayout, SKRect animatedCaptureDst, float t, bool rightOverlay)
			{
				bool previousHas = rightOverlay ? previous.HasRightOverlay : previous.HasBottomOverlay;
				bool currentHas = rightOverlay ? current.HasRightOverlay : current.HasBottomOverlay;
				// A band in both bitmaps is drawn from the new bitmap along the blended rectangle.
				// A band in the old one only slides outward by its own width. A band in the new
				// one only appears where the moving capture has uncovered it.
				if (previousHas && currentHas)
				{
					var fromDst = rightOverlay ? RightOverlayDst(previousLayout) : BottomOverlayDst(previousLayout);
					var toDst = rightOverlay ? RightOverlayDst(currentLayout) : BottomOverlayDst(currentLayout);
					var src = rightOverlay ? RightOverlaySrc(current) : BottomOverlaySrc(current);
					DrawImageRegion(canvas, current.Image, src, Lerp(fromDst, toDst, t), 1f);
					return;
				}
				if (previousHas)
				{
					var src = rightOverlay ? RightOverlaySrc(previous) : BottomOverlaySrc(previous);
					var startDst = rightOverlay ? RightOverlayDst(previousLayout) : BottomOverlayDst(previousLayout);
					var endDst = PushOverlayOut(startDst, rightOverlay);
					DrawImageRegion(canvas, previous.Image, src, Lerp(startDst, endDst, t), FadeOverlayOut(t));
					return;
				}
				if (currentHas)
				{
					var src = rightOverlay ? RightOverlaySrc(current) : BottomOverlaySrc(current);
					var dst = rightOverlay ? RightOverlayDst(currentLayout) : BottomOverlayDst(currentLayout);
					// Only the part beyond the animated capture edge is drawn, so the band is
					// revealed as the capture shrinks.
					var exposed = ExposedOverlayDst(dst, animatedCaptureDst, rightOverlay);
					if (exposed.Width <= 0f || exposed.Height <= 0f)
						return;
					// An opaque bitmap's band gets a white base, so the area behind it does not
					// show through while it is still faint.
					if (current.HasOpaqueBackground)
					{
						using var background = new SKPaint
						{
							Color = SKColors.White,
							Style = SKPaintStyle.Fill
						};
						canvas.DrawRect(exposed, background);
					}
					canvas.Save();
					canvas.ClipRect(exposed, SKClipOperation.Intersect, false);
					DrawImageRegion(canvas, current.Image, src, dst, FadeOverlayIn(t));
					canvas.Restore();
				}
			}

			/// <summary>
			/// The right band spans the full height, and the bottom band only the capture's width.
			/// For example, a 1300×800 bitmap with a 1000×600 capture gives a right band of x
			/// 1000–1300, y 0–800 and a bottom band of x 0–1000, y 600–800.
			/// </summary>
			static SKRect RightOverlaySrc(PreviewBitmap bitmap)
				=> new SKRect(bitmap.CaptureWidth, 0f, bitmap.Width, bitmap.Height);

			static SKRect BottomOverlaySrc(PreviewBitmap bitmap)
				=> new SKRect(0f, bitmap.CaptureHeight, bitmap.CaptureWidth, bitmap.Height);

			static SKRect RightOverlayDst(PreviewLayout layout)
				=> new SKRect(layout.CaptureDst.Right, layout.FullDst.Top, layout.FullDst.Right, layout.FullDst.Bottom);

			static SKRect BottomOverlayDst(PreviewLayout layout)
				=> new SKRect(layout.FullDst.Left, layout.CaptureDst.Bottom, layout.CaptureDst.Right, layout.FullDst.Bottom);

			static SKRect PushOverlayOut(SKRect rect, bool rightOverlay)
				=> rightOverlay
					? new SKRect(rect.Left + rect.Width, rect.Top, rect.Right + rect.Width, rect.Bottom)
					: new SKRect(rect.Left, rect.Top + rect.Height, rect.Right, rect.Bottom + rect.Height);

			static SKRect ExposedOverlayDst(SKRect overlayDst, SKRect captureDst, bool rightOverlay)
			{
				if (rightOverlay)
					return new SKRect(Math.Max(overlayDst.Left, captureDst.Right), overlayDst.Top, overlayDst.Right, overlayDst.Bottom);
				float top = Math.Max(overlayDst.Top, captureDst.Bottom);
				return new SKRect(overlayDst.Left, top, overlayDst.Right, overlayDst.Bottom);
			}

			/// <summary>
			/// Nearly invisible or empty regions are skipped. Partial opacity is applied through a
			/// white paint's alpha, e.g. 0.5 gives 128.
			/// </summary>
			static void DrawImageRegion(SKCanvas canvas, SKImage image, SKRect src, SKRect dst, float opacity)
			{
				if (opacity <= 0.001f || src.Width <= 0f || src.Height <= 0f || dst.Width <= 0f || dst.Height <= 0f)
					return;
				var sampling = new SKSamplingOptions(SKCubicResampler.Mitchell);
				if (opacity >= 0.999f)
				{
					canvas.DrawImage(image, src, dst, sampling, null);
					return;
				}
				using var paint = new SKPaint
				{
					Color = SKColors.White.WithAlpha((byte)Math.Clamp((int)Math.Round(255f * opacity), 0, 255))
				};
				canvas.DrawImage(image, src, dst, sampling, paint);
			}

			void DisposeCurrentImage()
			{
				_current?.Dispose();
				_current = null;
			}

			void DisposePreviousImage()
			{
				_previous?.Dispose();
				_previous = null;
			}

			/// <summary>
			/// Owns both the bitmap and the image made from it and disposes both. A capture size of
			/// 0 or less means the whole bitmap; any other value is clamped between 1 and the
			/// bitmap size.
			/// </summary>
			private sealed class PreviewBitmap : IDisposable
			{
				readonly SKBitmap _bitmap;

				public PreviewBitmap(SKBitmap bitmap, int captureWidth, int captureHeight)
				{
					_bitmap = bitmap;
					Image = SKImage.FromBitmap(bitmap);
					Width = bitmap.Width;
					Height = bitmap.Height;
					CaptureWidth = Math.Clamp(captureWidth > 0 ? captureWidth : bitmap.Width, 1, Math.Max(1, bitmap.Width));
					CaptureHeight = Math.Clamp(captureHeight > 0 ? captureHeight : bitmap.Height, 1, Math.Max(1, bitmap.Height));
					HasOpaqueBackground = bitmap.AlphaType == SKAlphaType.Opaque;
				}

				public SKImage Image { get; }
				public int CaptureWidth { get; }
				public int CaptureHeight { get; }
				public int Width { get; }
				public int Height { get; }
				public bool HasRightOverlay => Width > CaptureWidth;
				public bool HasBottomOverlay => Height > CaptureHeight;
				public bool HasOpaqueBackground { get; }

				public void Dispose()
				{
					Image.Dispose();
					_bitmap.Dispose();
				}
			}

			private readonly struct PreviewLayout
			{
				public PreviewLayout(SKRect fullDst, SKRect captureDst)
				{
					FullDst = fullDst;
					CaptureDst = captureDst;
				}

				public SKRect FullDst { get; }
				public SKRect CaptureDst { get; }
			}
		}
	}
}
