/*
 * Draws an equal-angle ring of slices. Each slice has a light-gray backing shape and a translucent
 * fill whose radial length follows a bound value clamped to 0..1. A binding change sets a new
 * target and registers the control with AnimationManager. UpdateAnimation then eases the current
 * values toward their targets on each tick, and Draw paints whatever the current values are. Hover
 * and click hit-testing rebuild the same slice geometry as Draw and publish slice indices through
 * the three subjects. Dispose must run, because it detaches the static StyleManager handler and
 * the per-binding handlers.
 */
using syrarix.Data;
using syrarix.UI.Core.Common;
using SkiaSharp;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reactive.Subjects;

namespace syrarix.UI.Core
{
	public class PieChart : Control
	{
		public int SliceCount
		{
			get => _sliceCount;
			set
			{
				if (_sliceCount != value)
				{
					// The comparison uses the raw value but the stored value is clamped, so
					// assigning 0 or a negative count leaves a single slice.
					_sliceCount = Math.Max(1, value);
					MarkDirty();
				}
			}
		}

		private int _sliceCount = 1;

		/// <summary>
		/// Bindings are compared by reference. Assigning null stores an empty array, and all three
		/// value arrays are resized to match. Every slot snaps to its clamped value with no
		/// animation; a binding at 1.7 starts, stays and ends at 1.0.
		/// </summary>
		public NumericalBinding[] FillBindings
		{
			get => _fillBindings;
			set
			{
				if (_fillBindings != value)
				{
					if (_fillBindings != null)
					{
						foreach (var binding in _fillBindings)
							binding.PropertyChanged -= OnBindingPropertyChanged;
					}

					_fillBindings = value ?? Array.Empty<NumericalBinding>();

					foreach (var binding in _fillBindings)
						binding.PropertyChanged += OnBindingPropertyChanged;

					int count = _fillBindings.Length;
					_currentPercs = new float[count];
					_startPercs = new float[count];
					_targetPercs = new float[count];

					for (int i = 0; i < count; i++)
					{
						float val = (float)Math.Clamp(_fillBindings[i].CurrentValue, 0.0, 1.0);
						_currentPercs[i] = _startPercs[i] = _targetPercs[i] = val;
					}

					MarkDirty();
				}
			}
		}

		/// <summary>
		/// The three value arrays always have one slot per binding. UpdateAnimation interpolates
		/// _currentPercs from _startPercs toward _targetPercs, and Draw only reads _currentPercs.
		/// </summary>
		private NumericalBinding[] _fillBindings = Array.Empty<NumericalBinding>();
		private float[] _currentPercs = Array.Empty<float>();
		private float[] _startPercs = Array.Empty<float>();
		private float[] _targetPercs = Array.Empty<float>();

		private void OnBindingPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(NumericalBinding.CurrentValue))
			{
				if (sender is NumericalBinding b)
				{
					// IndexOf returns the first matching slot, so a binding listed twice drives
					// only its first slice. The second handler call finds the target unchanged and
					// does nothing.
					int index = Array.IndexOf(_fillBindings, b);
					if (index >= 0)
					{
						float newTarget = (float)Math.Clamp(b.CurrentValue, 0.0, 1.0);
						// An unchanged target returns without restarting the timer, so repeated
						// identical notifications do not stall slices that are still animating.
						if (newTarget != _targetPercs[index])
						{
							// Restart all animations from the current values
							for (int i = 0; i < _fillBindings.Length; i++)
							{
								// Every slice is rebased, not just the changed one, because
								// restarting the shared clock would otherwise make in-flight
								// slices jump back to their old start values.
								_startPercs[i] = _currentPercs[i];
							}

							// Update this target
							_targetPercs[index] = newTarget;

							StartAnimation();
						}
					}
				}
			}
		}

		/// <summary>
		/// Neither setter calls MarkDirty, so a change here shows only when something else triggers
		/// a redraw.
		/// </summary>
		public float GapWidth { get; set; } = 0f;
		public float CornerRadius { get; set; } = 10f;

		/// <summary>
		/// -1 means no slice is hovered. It is compared against the slice loop index in Draw.
		/// </summary>
		private int _hoveredSlice = -1;
		private DateTime _animationStartTime;

		public Subject<int> SliceClicked { get; } = new();
		public Subject<int> SliceHoverEntered { get; } = new();
		public Subject<int> SliceHoverExited { get; } = new();

		public PieChart()
		{
			// StyleManager's event is static and holds this instance until Dispose removes the
			// handler.
			StyleManager.AnimationChanged += OnAnimationChanged;

			AnimationKey = AnimationKey.Default;
		}

		protected override bool HandlesSizeChanged => true;
		protected override bool HandlesMouseMove => true;
		protected override bool HandlesMouseClick => true;

		protected override void OnSizeChanged(SizeF size)
		{
			MarkDirty();
		}

		public override void Measure(SizeF availableSize)
		{
			if (!Visible)
			{
				DesiredSize = SizeF.Empty;
				return;
			}

			// The desired size is a square of the smaller available side; 300x200 gives 200x200.
			// Infinite or non-positive space falls back to 100x100.
			float size = Math.Min(availableSize.Width, availableSize.Height);

			if (float.IsInfinity(size) || size <= 0)
				size = 100f; // Default size

			DesiredSize = new SizeF(size, size);
		}

		public override void Arrange(RectangleF finalRect)
		{
			if (!Visible) return;
			Bounds = finalRect;
			MarkDirty();
		}

		/// <summary>
		/// The outline runs from the inner start point out along the start ray and rounds the outer
		/// corner with radius r. It follows the outer arc, rounds the second corner, returns along
		/// the end ray, and optionally rounds back across the inner end. An empty path is returned
		/// when no ring width remains, and it neither paints nor contains any point.
		/// </summary>
		private SKPath CreateSlicePath(SKPoint center, float radius, float startAngle, float sweep, float innerDistance, float innerCornerRadius)
		{
			if (radius <= innerDistance) return new SKPath();

			float startRad = startAngle * (float)Math.PI / 180f;
			float endRad = (startAngle + sweep) * (float)Math.PI / 180f;

			SKPoint C = new SKPoint((float)Math.Cos(startRad), (float)Math.Sin(startRad));
			SKPoint CP = new SKPoint((float)Math.Cos(endRad), (float)Math.Sin(endRad));

			SKPoint N = new SKPoint(-(float)Math.Sin(startRad), (float)Math.Cos(startRad));

			var path = new SKPath();

			// Example: CornerRadius 10 and radius 100 give alpha = atan(0.1), about 5.7 degrees.
			// The corners fit any sweep above about 11.4 degrees; at 64 slices (5.625 degrees
			// each) they drop to sharp points.
			float r = Math.Min(CornerRadius, radius - innerDistance);
			float alpha = (float)Math.Atan(r / radius) * 180f / (float)Math.PI;

			if (2 * alpha >= sweep)
			{
				r = 0f;
				alpha = 0f;
			}

			float ro = r;
			float ri = innerDistance > 0 ? innerCornerRadius : 0f;

			SKPoint IS = innerDistance > 0 ? new SKPoint(center.X + innerDistance * C.X, center.Y + innerDistance * C.Y) : center;
			SKPoint IE = innerDistance > 0 ? new SKPoint(center.X + innerDistance * CP.X, center.Y + innerDistance * CP.Y) : center;

			SKPoint OS = new SKPoint(center.X + (radius - ro) * C.X, center.Y + (radius - ro) * C.Y);
			SKPoint OE = new SKPoint(center.X + (radius - ro) * CP.X, center.Y + (radius - ro) * CP.Y);

			// N is the tangent at the start angle, so TS lies r past the outer start point. It
			// sits on a circle of radius sqrt(radius² + r²) at angle startAngle + alpha, where the
			// outer arc begins; with 100 and 10 that radius is about 100.5.
			SKPoint TS = new SKPoint(center.X + radius * C.X + r * N.X, center.Y + radius * C.Y + r * N.Y);

			float transRad = (float)Math.Sqrt(radius * radius + r * r);
			SKRect transRect = new SKRect(center.X - transRad, center.Y - transRad, center.X + transRad, center.Y + transRad);

			float innerSweep = 180f - sweep;

			path.MoveTo(IS);
			path.LineTo(OS);
			path.ArcTo(r, r, 0, SKPathArcSize.Small, SKPathDirection.Clockwise, TS.X, TS.Y);
			path.ArcTo(transRect, startAngle + alpha, sweep - 2f * alpha, false);
			path.ArcTo(r, r, 0, SKPathArcSize.Small, SKPathDirection.Clockwise, OE.X, OE.Y);
			path.LineTo(IE);

			if (ri > 0)
			{
				path.ArcTo(ri, ri, 0, innerSweep > 180f ? SKPathArcSize.Large : SKPathArcSize.Small, SKPathDirection.Clockwise, IS.X, IS.Y);
			}

			path.Close();
			return path;
		}

		private void DrawSlice(SKCanvas canvas, SKPoint center, float radius, float startAngle, float sweep, SKColor fillColor, float explodeDistance, float innerDistance = 0f, float innerCornerRadius = 0f, bool isStroke = false)
		{
			if (radius <= innerDistance) return;

			// Both objects are native-backed, so the using blocks release them after each call.
			using (var path = CreateSlicePath(center, radius, startAngle, sweep, innerDistance, innerCornerRadius))
			using (var paint = new SKPaint { Style = SKPaintStyle.Fill, Color = fillColor, IsAntialias = true })
			{
				SKPaint strokePaint = null;
				if (isStroke)
				{
					// A stroke width of 0 gives Skia's one-pixel hairline.
					strokePaint = new SKPaint
					{
						Color = SKColors.Black,
						Style = SKPaintStyle.Stroke,
						StrokeWidth = 0f,
						IsAntialias = true
					};
				}

				// The slice is shifted along its bisector by translating the canvas. Save and
				// Restore keep that offset from leaking into the next slice.
				if (explodeDistance > 0)
				{
					float midAngle = (startAngle + sweep / 2f) * (float)Math.PI / 180f;
					float tx = explodeDistance * (float)Math.Cos(midAngle);
					float ty = explodeDistance * (float)Math.Sin(midAngle);
					canvas.Save();
					canvas.Translate(tx, ty);
					canvas.DrawPath(path, paint);
					if (strokePaint != null)
					{
						canvas.DrawPath(path, strokePaint);
					}
					canvas.Restore();
				}
				else
				{
					canvas.DrawPath(path, paint);
					if (strokePaint != null)
					{
						canvas.DrawPath(path, strokePaint);
					}
				}
			}
		}

		/// <summary>
		/// Returns -1 for no hit. The geometry mirrors Draw, so hits only line up while both
		/// compute center, radius, offsets and angles identically. It tests the full backing shape,
		/// not the current fill.
		/// </summary>
		private int GetSliceUnderPoint(SKPoint pos)
		{
			if (!Visible || SliceCount < 1 || Bounds.Width <= 0 || Bounds.Height <= 0) return -1;

			float availW = Bounds.Width - Padding.Left - Padding.Right;
			float availH = Bounds.Height - Padding.Top - Padding.Bottom;

			if (availW <= 0 || availH <= 0) return -1;

			SKPoint center = new SKPoint(Padding.Left + availW / 2f, Padding.Top + availH / 2f);
			float radius = Math.Min(availW, availH) / 2f;

			float cornerRadius = Math.Min(CornerRadius, radius);
			float alpha = (180f - (360f / SliceCount)) / 2f * (float)Math.PI / 180f;
			float explodeDist = cornerRadius * (float)Math.Tan(alpha);
			explodeDist = Math.Min(explodeDist, radius - cornerRadius);
			explodeDist = Math.Max(0, explodeDist);

			float innerCornerRadius = cornerRadius;

			float gapPixels = 0f;
			if (GapWidth > 0f && SliceCount > 1)
			{
				float innerAngle = (360f / SliceCount) / 2f * (float)Math.PI / 180f;
				gapPixels = GapWidth / (2f * (float)Math.Sin(innerAngle));
			}

			// Walks backward so that, where shifted shapes overlap, the slice painted last in Draw
			// wins.
			for (int i = SliceCount - 1; i >= 0; i--)
			{
				float startAngle = i * (360f / SliceCount);
				float sweep = 360f / SliceCount;

				float midAngle = (startAngle + sweep / 2f) * (float)Math.PI / 180f;
				SKPoint sliceGapOffset = new SKPoint(gapPixels * (float)Math.Cos(midAngle), gapPixels * (float)Math.Sin(midAngle));

				// Instead of translating the path like DrawSlice does, the point is shifted the
				// opposite way along the bisector.
				SKPoint localPoint = new SKPoint(pos.X - sliceGapOffset.X, pos.Y - sliceGapOffset.Y);

				using (var path = CreateSlicePath(center, radius, startAngle, sweep, explodeDist, innerCornerRadius))
				{
					if (path.Contains(localPoint.X, localPoint.Y))
					{
						return i;
					}
				}
			}

			return -1;
		}

		protected override void OnMouseMove(MouseEvent e)
		{
			SKPoint pos = new SKPoint(e.Location.X, e.Location.Y);
			int hover = GetSliceUnderPoint(pos);

			if (hover != _hoveredSlice)
			{
				// Exit for the previous slice is published before entry for the new one. MarkDirty
				// repaints the hover highlight.
				if (_hoveredSlice != -1)
					SliceHoverExited.OnNext(_hoveredSlice);

				_hoveredSlice = hover;

				if (_hoveredSlice != -1)
					SliceHoverEntered.OnNext(_hoveredSlice);

				MarkDirty();
			}
		}

		protected override void OnMouseLeave(MouseEvent e)
		{
			if (_hoveredSlice != -1)
			{
				SliceHoverExited.OnNext(_hoveredSlice);
				_hoveredSlice = -1;
				MarkDirty();
			}
		}

		protected override void OnMouseClick(MouseEvent e)
		{
			if (e.Button == MouseButton.Left && !e.Handled)
			{
				SKPoint pos = new SKPoint(e.Location.X, e.Location.Y);
				int clicked = GetSliceUnderPoint(pos);
				// The event is marked handled only on a hit, so clicks in the center hole or
				// corners stay available to other handlers.
				if (clicked != -1)
				{
					SliceClicked.OnNext(clicked);
					e.Handled = true;
				}
			}
		}
		public override void Draw(SKCanvas canvas)
		{
			if (!Visible || SliceCount < 1 || Bounds.Width <= 0 || Bounds.Height <= 0)
				return;

			float availW = Bounds.Width - Padding.Left - Padding.Right;
			float availH = Bounds.Height - Padding.Top - Padding.Bottom;

			if (availW <= 0 || availH <= 0)
				return;

			SKPoint center = new SKPoint(Padding.Left + availW / 2f, Padding.Top + availH / 2f);
			float radius = Math.Min(availW, availH) / 2f;

			// Calculate explode offset based on corner radius
			float cornerRadius = Math.Min(CornerRadius, radius);
			// Example: with 4 slices, alpha = (180 - 90) / 2 = 45 degrees and tan = 1, so
			// CornerRadius 10 gives explodeDist 10. The clamps below keep it between 0 and radius
			// minus the corner radius.
			float alpha = (180f - (360f / SliceCount)) / 2f * (float)Math.PI / 180f;
			float explodeDist = cornerRadius * (float)Math.Tan(alpha);

			explodeDist = Math.Min(explodeDist, radius - cornerRadius);
			explodeDist = Math.Max(0, explodeDist);

			float innerCornerRadius = cornerRadius;

			// Calculate gap offset
			float gapPixels = 0f;
			if (GapWidth > 0f && SliceCount > 1)
			{
				// distance = width / (2 * sin(halfSlice))
				var innerAngle = (360f / SliceCount) / 2f * (float)Math.PI / 180f;
				// Each slice moves d along its bisector, which puts d·sin(half angle) between its
				// edge and the shared ray, so two neighbours end up GapWidth apart. With 4 slices
				// and GapWidth 4, d = 4 / 1.414 ≈ 2.83. A single slice is skipped because
				// sin(180°) is zero.
				gapPixels = GapWidth / (2f * (float)Math.Sin(innerAngle));
			}

			for (int i = 0; i < SliceCount; i++)
			{
				float startAngle = i * (360f / SliceCount);
				float sweep = 360f / SliceCount;

				// Draw background for this slice
				DrawSlice(canvas, center, radius, startAngle, sweep, SKColors.LightGray, gapPixels, explodeDist, innerCornerRadius, false);

				// Slices beyond the number of bindings read as 0 and show only their backing.
				float perc = i < _currentPercs.Length ? _currentPercs[i] : 0f;

				if (perc > 0)
				{
					// The fill grows outward from the inner distance. With radius 100, explodeDist
					// 10 and perc 0.5, it reaches 10 + 0.5·90 = 55.
					float currentSize = explodeDist + perc * (radius - explodeDist);

					SKColor targetColor = new SKColor(120, 120, 120, 68); // Slightly transparent lighter gray
					if (i == _hoveredSlice)
					{
						// Hover scales each channel by 1.2 (120 → 144) and keeps alpha 68.
						byte newR = (byte)Math.Clamp(targetColor.Red * 1.2f, 0, 255);
						byte newG = (byte)Math.Clamp(targetColor.Green * 1.2f, 0, 255);
						byte newB = (byte)Math.Clamp(targetColor.Blue * 1.2f, 0, 255);
						targetColor = new SKColor(newR, newG, newB, targetColor.Alpha);
					}

					DrawSlice(canvas, center, currentSize, startAngle, sweep, targetColor, gapPixels, explodeDist, innerCornerRadius, false);
				}
			}

			IsDirty = false;
		}

		private void StartAnimation()
		{
			// Progress is measured from wall-clock time, not from the summed deltaTime.
			_animationStartTime = DateTime.Now;
			AnimationManager.Register(this);
			NeedsAnimation?.Invoke();
		}

		public override bool UpdateAnimation(float deltaTime)
		{
			bool stillRunning = base.UpdateAnimation(deltaTime);

			double elapsedSeconds = (DateTime.Now - _animationStartTime).TotalSeconds;
			float totalDuration = GetEffectiveDuration();

			bool animationActive = false;

			if (totalDuration > 0)
			{
				// Example: duration 0.3 s and 0.15 s elapsed give t = 0.5 before easing. Once t
				// reaches 1, every slice snaps exactly to its target to remove easing round-off.
				float t = (float)Math.Clamp(elapsedSeconds / totalDuration, 0.0, 1.0);
				float easedPercent = Helpers.ApplyEasing(t, GetEffectiveEasing());

				for (int i = 0; i < _currentPercs.Length; i++)
				{
					_currentPercs[i] = _startPercs[i] + (_targetPercs[i] - _startPercs[i]) * easedPercent;
				}

				animationActive = t < 1.0f;

				if (!animationActive)
				{
					for (int i = 0; i < _currentPercs.Length; i++)
					{
						_currentPercs[i] = _targetPercs[i];
					}
				}
			}
			else
			{
				// A zero or negative effective duration skips interpolation and jumps straight to
				// the targets.
				for (int i = 0; i < _currentPercs.Length; i++)
				{
					_currentPercs[i] = _targetPercs[i];
				}
			}

			MarkDirty();

			// Animation continues while either the base class or the slice easing still needs
			// ticks.
			return stillRunning || animationActive;
		}

		private void OnAnimationChanged(AnimationKey changedKey)
		{
			// This only reacts when this control's key changed and no per-control override would
			// make the new style irrelevant. It rebases the starts so the restarted timer
			// continues from the values on screen.
			if (changedKey == AnimationKey && !OverrideDuration.HasValue && !OverrideEasing.HasValue)
			{
				for (int i = 0; i < _fillBindings.Length; i++)
				{
					_startPercs[i] = _currentPercs[i];
				}

				StartAnimation();
				MarkDirty();
			}
		}

		public override void Dispose()
		{
			// Event sources are detached and the control is unregistered before the subjects are
			// disposed, so no handler calls OnNext on a disposed subject, which would throw.
			StyleManager.AnimationChanged -= OnAnimationChanged;
			foreach (var binding in _fillBindings)
				binding.PropertyChanged -= OnBindingPropertyChanged;
			AnimationManager.Unregister(this);
			SliceClicked.Dispose();
			SliceHoverEntered.Dispose();
			SliceHoverExited.Dispose();
			base.Dispose();
		}
	}
}
