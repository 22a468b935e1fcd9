/*
 * Provides the shared preview widgets. BuildPreviewPickColumn places a FramedPreviewPanel under a
 * header inside a hover tile that runs the pick action on click. FlattenOnWhite draws a bitmap
 * onto a new opaque white one. HoverFadePanel fades its opacity between 0 and 1 as the pointer
 * enters and leaves. With fitFrameToBitmap, the preview, its frame and the tile resize to each new
 * bitmap.
 */
using System;
using syrarix.UI.Core;
using SkiaSharp;
using Button = syrarix.UI.Core.Button;
using Control = syrarix.UI.Core.Control;
using Label = syrarix.UI.Core.Label;
using Panel = syrarix.UI.Core.Panel;
using StackPanel = syrarix.UI.Core.StackPanel;

namespace syrarix.Exporters
{
	public static partial class ExportAnalysisDialog
	{
		/// <summary>
		/// White makes the preview flatten every bitmap it receives onto white.
		/// </summary>
		private enum PreviewBackground
		{
			AsCaptured = 0,
			White = 1,
		}

		// A section header above a preview box that doubles as a "Pick view" button. With
		// fitFrameToBitmap the box follows the bitmap's aspect, capped at PreviewMaxHeight.
		static Panel BuildPreviewPickColumn(
			SKBitmap initialSnapshot, Action onPickView, float previewWidth, float previewHeight,
			PreviewBackground background, out FramedPreviewPanel previewOut, string header = "Preview",
			bool fitFrameToBitmap = false)
		{
			var container = new StackPanel
			{
				Orientation = Orientation.Vertical,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Spacing = 8f
			};
			container.AddChild(SectionHeader(header));
			var preview = new FramedPreviewPanel
			{
				FixedWidth = previewWidth,
				FixedHeight = previewHeight,
				HorizontalAlignment = HorizontalAlignment.Center,
				OnWhite = background == PreviewBackground.White
			};
			var previewFrame = new StackPanel
			{
				HorizontalAlignment = HorizontalAlignment.Center,
				FixedWidth = previewWidth,
				FixedHeight = previewHeight
			};
			previewFrame.AddChild(preview);
			var pickTile = BuildHoverPickTile(previewFrame, "Pick view", onPickView);
			container.AddChild(pickTile);
			if (fitFrameToBitmap)
			{
				preview.BitmapSizeChanged += (width, height) =>
				{
					// For example, with a width of 300 and a maximum height of 320, a 1600×900
					// bitmap gives scale min(0.1875, 0.356) = 0.1875, or 300×168.75. A 900×1600
					// bitmap gives 0.2, or 180×320. A cleared bitmap (0, 0) restores the original
					// box.
					float scale = width > 0 && height > 0
						? Math.Min(previewWidth / width, PreviewMaxHeight / height)
						: 0f;
					preview.FixedWidth = scale > 0f ? width * scale : previewWidth;
					preview.FixedHeight = scale > 0f ? height * scale : previewHeight;
					// The frame, the tile and the preview stay the same size, so the hover overlay
					// covers exactly the image.
					previewFrame.FixedWidth
						= pickTile.FixedWidth
						= preview.FixedWidth;
					previewFrame.FixedHeight
						= pickTile.FixedHeight
						= preview.FixedHeight;
					container.NeedsLayout?.Invoke();
					container.MarkDirty();
				};
			}
			if (initialSnapshot != null)
				preview.SetBitmap(initialSnapshot.Copy(), initialSnapshot.Width, initialSnapshot.Height, animate: false);
			previewOut = preview;
			return container;
		}
		static SKBitmap FlattenOnWhite(SKBitmap source) => FlattenOnWhite(source, source.Width, source.Height);
		static SKBitmap FlattenOnWhite(SKBitmap source, int width, int height)
		{
			// A new opaque bitmap of the given size with the source drawn at its origin. A larger
			// source is cropped and a smaller one leaves white margins. The caller owns the
			// result.
			var bitmap = new SKBitmap(width, height, source.ColorType, SKAlphaType.Opaque);
			using (var canvas = new SKCanvas(bitmap))
			{
				canvas.Clear(SKColors.White);
				canvas.DrawBitmap(source, 0, 0);
			}
			return bitmap;
		}

		// Wraps a preview frame in a button whose "Pick view" overlay fades in on hover.
		static Button BuildHoverPickTile(StackPanel previewFrame, string label, Action onPick)
		{
			var hoverOverlay = new HoverFadePanel
			{
				Orientation = Orientation.Vertical,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Stretch,
				ChildAlignment = LayoutAlignment.Center,
				BackgroundColor = new SKColor(28, 28, 28, 132)
			};
			hoverOverlay.AddChild(new Label(label)
			{
				Font = LabelFont.RelativeStandard,
				IsEditable = false,
				Alignment = TextAlignment.Middle,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				OverrideTextColor = SKColors.White
			});
			Control previewStack = new LayeredPanel
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Stretch
			};
			previewStack.AddChild(previewFrame);
			previewStack.AddChild(hoverOverlay);
			// Sized to the frame at build time; later resizing happens in the BitmapSizeChanged
			// handler.
			var tile = new Button(previewStack)
			{
				OffColor = SKColors.Transparent,
				OffHoverColor = SKColors.Transparent,
				Padding = new Padding(0),
				CornerRadius = 0,
				HorizontalAlignment = HorizontalAlignment.Center,
				FixedWidth = previewFrame.FixedWidth,
				FixedHeight = previewFrame.FixedHeight
			};
			tile.MouseEnter.Subscribe(_ => hoverOverlay.SetHovered(true));
			tile.MouseLeave.Subscribe(_ => hoverOverlay.SetHovered(false));
			// With a null pick action the tile still shows its hover overlay, but a click does
			// nothing.
			tile.Clicked.Subscribe(_ => onPick?.Invoke());
			return tile;
		}

		// Stack panel that is invisible until hovered, then fades in (and back out on leave).
		private sealed class HoverFadePanel : StackPanel
		{
			float _startOpacity;
			float _targetOpacity;
			float _elapsed;
			bool _isFading;

			public HoverFadePanel()
			{
				Opacity = 0f;
				AnimationKey = AnimationKey.Hover;
			}

			public void SetHovered(bool hovered)
			{
				// Nothing happens if it is already heading to the same target. Otherwise the fade
				// restarts from the current opacity, so reversing halfway has no jump.
				float target = hovered ? 1f : 0f;
				if (_targetOpacity == target)
					return;
				_startOpacity = Opacity;
				_targetOpacity = target;
				_elapsed = 0f;
				_isFading = true;
				AnimationManager.Register(this);
				NeedsAnimation?.Invoke();
			}

			public override bool UpdateAnimation(float deltaTime)
			{
				bool baseAnimating = base.UpdateAnimation(deltaTime);
				if (!_isFading)
					return baseAnimating;
				_elapsed += Math.Max(0f, deltaTime);
				float duration = GetEffectiveDuration();
				// A duration of 0 or less jumps straight to the target.
				float progress = duration <= 0f ? 1f : Math.Min(1f, _elapsed / duration);
				Opacity = UI.Core.Common.Helpers.Lerp(_startOpacity, _targetOpacity,
					UI.Core.Common.Helpers.ApplyEasing(progress, GetEffectiveEasing()));
				_isFading = progress < 1f;
				return baseAnimating || _isFading;
			}

			public override void Draw(SKCanvas canvas)
			{
				// At zero opacity nothing is drawn and the dirty flag is cleared.
				if (Opacity > 0f)
				{
					base.Draw(canvas);
					return;
				}
				IsDirty = false;
			}
		}
	}
}
