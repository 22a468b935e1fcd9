using System;
using System.Drawing;
using syrarix.Data;
using syrarix.UI.Core.Common;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using SkiaSharp;

namespace syrarix.UI.Core
{
    /// <summary>
    /// A control that displays data in a radar (spider) chart format.
    /// </summary>
    public class RadarChart : Control
    {
        private bool _isDisposed;

        /// <summary>
        /// Occurs when the control is disposed.
        /// </summary>
        public event Action? OnDisposed;

        #region Events and Observables
        
        /// <summary>
        /// Observable that triggers when an axis is clicked. The integer payload is the index of the axis.
        /// </summary>
        public Subject<int> AxisClicked { get; } = new Subject<int>();

        /// <summary>
        /// Observable that triggers when the mouse enters an axis region (hover start).
        /// The integer payload is the index of the axis.
        /// </summary>
        public Subject<int> AxisHoverEntered { get; } = new Subject<int>();

        /// <summary>
        /// Observable that triggers when the mouse exits an axis region (hover end).
        /// The integer payload is the index of the axis.
        /// </summary>
        public Subject<int> AxisHoverExited { get; } = new Subject<int>();

        #endregion

        #region Animation State

        private NumericalBinding[] _fillBindings = Array.Empty<NumericalBinding>();
        private string[] _axisLabels = Array.Empty<string>();

        private float[] _currentValues = Array.Empty<float>();
        private float[] _startValues = Array.Empty<float>();
        private float[] _targetValues = Array.Empty<float>();
		private float[] _labelHoverProgress = Array.Empty<float>();

		private int _displayHoverIndex = -1;

        private int _hoveredIndex = -1;
        private float _hoverAlpha = 0f;       // 0 when not hovered, 1 when fully hovered
        private float _hoverStartAlpha = 0f;
        private float _hoverTargetAlpha = 0f;

        private DateTime _valueAnimationStartTime;
        private DateTime _hoverAnimationStartTime;

        #endregion

        #region Rendering Resources

        private SKPaint? _labelPaint;
        private SKFont? _labelFont;
        private SKRuntimeEffect? _distortEffect;
		private LabelFont _font = LabelFont.Caption;
        private SKPaint? _centerValuePaint;       // Paint for the interior text (e.g., "50%")
        private SKFont? _centerValueFontObj;      // Font for the interior text
        private SKPaint? _percentSignPaint;       // Paint for the superscript '%' sign
        private SKFont? _percentSignFontObj;      // Font for the superscript '%' sign

        private float _hoverValueOpacity = 0f;
        private float _hoverValueTargetOpacity = 0f;
        private float _hoverValueStartOpacity = 0f;

        #endregion

		#region Public Properties

		/// <summary>
		/// Gets or sets the color used for axis labels.
		/// </summary>
		public SKColor LabelColor { get => _labelColor; set { if (_labelColor == value) return; _labelColor = value; UpdateLabelResources(); MarkDirty(); } }

		/// <summary>
		/// Gets or sets the color of the labels on the hovered segment.
		/// </summary>
		public SKColor HoverLabelColor { get => _hoverLabelColor; set { if (_hoverLabelColor == value) return; _hoverLabelColor = value; MarkDirty(); } }

		private SKColor _labelColor = SKColors.White;
        private SKColor _hoverLabelColor = SKColors.Cyan;
		private float _labelFontSize = 12f;

		/// <summary>
		/// Gets or sets the font size used for axis labels.
		/// </summary>
		public float LabelFontSize { get => _labelFontSize; set { if (_labelFontSize == value) return; _labelFontSize = value; UpdateLabelResources(); MarkDirty(); } }

		/// <summary>
		/// Gets or sets the font used for drawing the axis labels.
		/// </summary>
		public LabelFont Font { get => _font; set { if (_font == value) return; _font = value; UpdateLabelResources(); MarkDirty(); } }

		private bool _showCenterValue = true;
		private float _centerValueFontSize = 24f;
		private LabelFont _centerValueFont = LabelFont.Header1;

		/// <summary>
		/// Gets or sets whether to display the average percentage in the center.
		/// </summary>
		public bool ShowCenterValue { get => _showCenterValue; set { if (_showCenterValue == value) return; _showCenterValue = value; MarkDirty(); } }

		/// <summary>
		/// Gets or sets the font size for the center percentage text.
		/// </summary>
		public float CenterValueFontSize { get => _centerValueFontSize; set { if (_centerValueFontSize == value) return; _centerValueFontSize = value; UpdateCenterValueResources(); MarkDirty(); } }

		/// <summary>
		/// Gets or sets the font used for drawing the center percentage value.
		/// </summary>
		public LabelFont CenterValueFont { get => _centerValueFont; set { if (_centerValueFont == value) return; _centerValueFont = value; UpdateCenterValueResources(); MarkDirty(); } }

		private bool _showHoverValue = true;
		private float _hoverValueFontSize = 14f;
        private SKColor _hoverValueColor = StyleManager.GetColor(ColorKey.Text);

		/// <summary>
		/// Gets or sets whether to display the value when hovering over an axis.
		/// </summary>
		public bool ShowHoverValue { get => _showHoverValue; set { if (_showHoverValue == value) return; _showHoverValue = value; MarkDirty(); } }

		/// <summary>
		/// Gets or sets the color of the value displayed when hovering.
		/// </summary>
		public SKColor HoverValueColor { get => _hoverValueColor; set { if (_hoverValueColor == value) return; _hoverValueColor = value; MarkDirty(); } }

		/// <summary>
		/// Gets or sets the font size for the value displayed when hovering.
		/// </summary>
		public float HoverValueFontSize { get => _hoverValueFontSize; set { if (_hoverValueFontSize == value) return; _hoverValueFontSize = value; MarkDirty(); } }

		/// <summary>
		/// Gets or sets the collection of bindings that drive the radar chart values.
		/// Each binding corresponds to an axis on the chart.
		/// </summary>
		public NumericalBinding[] FillBindings
        {
            get => _fillBindings;
            set
            {
                if (_fillBindings == value) return;
				// Handlers are detached from the old bindings before replacing them, so a dropped
				// binding can no longer push values into this chart.
				if (_fillBindings != null)
				{
					foreach (var b in _fillBindings)
						b.PropertyChanged -= OnBindingPropertyChanged;
				}

				// A null assignment becomes an empty array, so the rest of the class never has to
				// handle a null binding list.
				_fillBindings = value ?? Array.Empty<NumericalBinding>();

				foreach (var b in _fillBindings)
				{
					b.PropertyChanged += OnBindingPropertyChanged;
				}

                // All per-axis arrays are reallocated together here; the drawing and hit-test code
                // index them by the length of _currentValues and expect them to match.
                int count = _fillBindings.Length;
                _currentValues = new float[count];
                _startValues = new float[count];
                _targetValues = new float[count];
				_labelHoverProgress = new float[count];

				for (int i = 0; i < count; i++)
                {
                    // Values are clamped to [0, MaxValue] and placed without animation, so a new
                    // binding set appears at once instead of growing from zero.
                    float v = (float)Math.Clamp(_fillBindings[i].CurrentValue, 0, MaxValue);
                    _currentValues[i] = _startValues[i] = _targetValues[i] = v;
					_labelHoverProgress[i] = 0f;
                }
                MarkDirty();
            }
        }

        /// <summary>
        /// Gets or sets the list of labels for each axis. The count should match <see cref="FillBindings"/>.
        /// </summary>
        public string[] AxisLabels { get => _axisLabels; set { _axisLabels = value; MarkDirty(); } }

        /// <summary>
        /// Gets or sets the stroke width of the data outline.
        /// </summary>
        public float LineWidth { get; set; } = 3f;

        /// <summary>
        /// Gets or sets the corner radius used for the hover highlight.
        /// </summary>
        public float CornerRadius { get; set; } = 10f;

        /// <summary>
        /// Gets or sets the tension for the outer polygon: 0 = straight polygon; higher values push outward.
        /// </summary>
        public float SmoothTension { get; set; } = 0.2f;

        /// <summary>
        /// Gets or sets the maximum value allowed on the axis.
        /// </summary>
        public float MaxValue { get; set; } = 100f;

        /// <summary>
        /// Gets or sets the maximum size (diameter) of the chart. Default is infinity (fill space).
        /// </summary>
        public float MaxSize { get; set; } = float.PositiveInfinity;

        /// <summary>
        /// Gets or sets the number of concentric grid lines.
        /// </summary>
        public int GridSteps { get; set; } = 4;

        /// <summary>
        /// Gets or sets the distance from the max radius to the labels.
        /// </summary>
        public float LabelOffset { get; set; } = 20f;

        /// <summary>
        /// Gets or sets the color of the grid lines.
        /// </summary>
        public SKColor GridColor { get; set; } = SKColors.LightGray.WithAlpha(200);

        /// <summary>
        /// Gets or sets the color of the hover highlight.
        /// </summary>
		public SKColor HoverColor { get; set; } = SKColors.White.WithAlpha(125);

        #endregion

        protected override bool HandlesSizeChanged => true;

        protected override bool HandlesMouseMove => true;

        protected override bool HandlesMouseClick => true;

        public RadarChart()
        {
            // Subscribe for style changes
            StyleManager.AnimationChanged += OnAnimationChanged;
            StyleManager.FontPresetChanged += OnFontPresetChanged;

            // Default animation timing
            AnimationKey = Core.AnimationKey.Default;
			// Both resource sets are created before any property setter or draw can use them; the
			// null checks in the draw methods rebuild them if they are ever missing.
			UpdateCenterValueResources();
			UpdateLabelResources();
        }

        #region Lifecycle

        /// <summary>
        /// Releases resources used by the radar chart, including SKPaint, SKFont, and event subscriptions.
        /// </summary>
        public override void Dispose()
        {
            // A second Dispose call returns here, so resources are not freed twice and the
            // subscribers are not notified twice.
            if (_isDisposed)
                return;

            _isDisposed = true;

            // Subscribers are notified before any resource is released.
            OnDisposed?.Invoke();

            // 1. Dispose SkiaSharp Resources
            _distortEffect?.Dispose();
			_distortEffect = null;
			_labelPaint?.Dispose();
			_centerValuePaint?.Dispose();
            _centerValueFontObj?.Dispose();
			_percentSignPaint?.Dispose();
            _percentSignFontObj?.Dispose();
            _labelFont?.Dispose();

            // 2. Unsubscribe from Static Events (Critical for Garbage Collection)
            StyleManager.FontPresetChanged -= OnFontPresetChanged;
            StyleManager.AnimationChanged -= OnAnimationChanged;

            // 3. Unregister from Animation Manager
            AnimationManager.Unregister(this);

            // 4. Dispose owned Subjects
            AxisClicked.Dispose();
            AxisHoverEntered.Dispose();
            AxisHoverExited.Dispose();

            if (_fillBindings != null)
            {
                foreach (var b in _fillBindings)
                {
                    b.PropertyChanged -= OnBindingPropertyChanged;
                }
            }

            base.Dispose();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Marks the control as dirty when the size changes.
        /// </summary>
        /// <param name="size">The new size of the control.</param>
        protected override void OnSizeChanged(SizeF size)
        {
            MarkDirty();
        }

        /// <summary>
        /// Determines the desired size of the radar chart based on available space and MaxSize.
        /// Ensures the chart is square (width == height) and does not exceed MaxSize.
        /// </summary>
        /// <param name="availableSize">The available space.</param>
        public override void Measure(SizeF availableSize)
        {
            if (!Visible) { DesiredSize = SizeF.Empty; return; }

            // The radar chart is square. Find the limiting dimension.
            float constraint = Math.Min(availableSize.Width, availableSize.Height);

            if (float.IsInfinity(constraint) || constraint <= 0)
                constraint = 300;

            // Apply MaxSize constraint if set
            if (!float.IsInfinity(MaxSize) && MaxSize > 0)
            {
                constraint = Math.Min(constraint, MaxSize);
            }

            DesiredSize = new SizeF(constraint, constraint);
        }

        /// <summary>
        /// Arranges the control within the specified bounds.
        /// </summary>
        /// <param name="finalRect">The final layout rectangle.</param>
        public override void Arrange(RectangleF finalRect)
        {
            if (!Visible) return;
            Bounds = finalRect;
            MarkDirty();
        }

        /// <summary>
        /// Simulates a mouse hover over a specific axis index.
        /// </summary>
        /// <param name="index">The zero-based index of the axis to hover, or -1 to stop all hovering.</param>
        public void SimulateHover(int index)
        {
            if (_isDisposed) return;

            // Ignore redundant calls
            if (index == _hoveredIndex) return;

            // 1. Trigger Hover Exit on previous index if it exists
            if (_hoveredIndex != -1)
            {
                AxisHoverExited.OnNext(_hoveredIndex);
            }

            // 2. Update state to new index
            _hoveredIndex = index;

            // 3. Trigger Hover Enter on new index if valid
            if (_hoveredIndex != -1)
            {
                // An out-of-range index behaves like "no hover", but any previous axis has already
                // received its exit event above.
                if (_hoveredIndex >= 0 && _hoveredIndex < _currentValues.Length)
                {
                    AxisHoverEntered.OnNext(_hoveredIndex);
                    // _displayHoverIndex is left unchanged on fade out, so the highlight keeps
                    // drawing on the last axis while its alpha falls toward 0.
                    _displayHoverIndex = _hoveredIndex;

                    // FADE IN
                    _hoverTargetAlpha = 1f;
                    // Fades restart from the current opacity, so reversing direction mid-fade does
                    // not jump.
                    _hoverValueStartOpacity = _hoverValueOpacity; // Start from current
                    _hoverValueTargetOpacity = 1f;
                }
                else
                {
                    _hoveredIndex = -1;
                    _hoverTargetAlpha = 0f;
                }
            }
            else
            {
                // FADE OUT
                _hoverTargetAlpha = 0f;
                _hoverValueStartOpacity = _hoverValueOpacity;
                _hoverValueTargetOpacity = 0f;
            }

            StartCombinedAnimation();
            MarkDirty();
        }

        /// <summary>
        /// Calculates the index of the axis segment under the given point (mouse location).
        /// </summary>
        /// <param name="mouseLoc">The location to check.</param>
        /// <returns>The index of the axis, or -1 if the point is outside the chart.</returns>
        private int GetIndexUnderPoint(SKPoint mouseLoc)
        {
            if (!Visible || _currentValues.Length < 3 || Bounds.Width <= 0 || Bounds.Height <= 0)
                return -1;

            float availableWidth = Bounds.Width - Padding.Left - Padding.Right;
            float availableHeight = Bounds.Height - Padding.Top - Padding.Bottom;

            var center = new SKPoint(Padding.Left + availableWidth / 2f, Padding.Top + availableHeight / 2f);

            float labelReservation = (_axisLabels.Length > 0)
                 ? LabelOffset + (LabelFontSize * 1.5f)
                 : 0f;

            // This must stay identical to the radius computed in Draw, or hover wedges and drawn
            // spokes would disagree. Example: 300x300 with no padding, LabelOffset 20 and font 12
            // gives 150 - (20 + 18) = 112.
            float maxRadius = (Math.Min(availableWidth, availableHeight) / 2f) - labelReservation;
            float dx = mouseLoc.X - center.X;
            float dy = mouseLoc.Y - center.Y;
            float distance = (float)Math.Sqrt(dx * dx + dy * dy);

            // Check if inside radar chart boundaries
            if (distance > maxRadius + LabelOffset) return -1;

            // Calculate angle
            double angle = Math.Atan2(dy, dx) + Math.PI / 2;
            if (angle < 0) angle += 2 * Math.PI;

            int count = _currentValues.Length;
            double step = (2 * Math.PI) / count;

            // Atan2 measures from +X, and adding PI/2 puts angle 0 at the top like axis 0 in Draw.
            // Rounding picks the nearest spoke, so each axis owns a wedge centred on its spoke;
            // the modulo folds an angle just short of 2*PI back onto axis 0. Example: 5 axes give
            // step 72 degrees, so a pointer at 100 degrees rounds to 1.39 -> axis 1.
            return (int)Math.Round(angle / step) % count;
        }

        /// <summary>
        /// Handles mouse move events to detect hovering over chart segments.
        /// </summary>
        /// <param name="e">The mouse event arguments.</param>
        protected override void OnMouseMove(MouseEvent e)
        {
            if (_isDisposed) return;

            var loc = new SKPoint(e.Location.X, e.Location.Y);
            int index = GetIndexUnderPoint(loc);
            SimulateHover(index);
        }

        /// <summary>
        /// Handles the mouse leaving the control area to clear hover states.
        /// </summary>
        /// <param name="e">The mouse event arguments.</param>
        protected override void OnMouseLeave(MouseEvent e)
        {
            if (_isDisposed) return;
            SimulateHover(-1);
        }

        /// <summary>
        /// Handles mouse click events to emit the <see cref="AxisClicked"/> observable.
        /// </summary>
        /// <param name="e">The mouse event arguments.</param>
        protected override void OnMouseClick(MouseEvent e)
        {
            if (_isDisposed) return;
            if (e.Button != MouseButton.Left || e.Handled) return;

            var loc = new SKPoint(e.Location.X, e.Location.Y);
            int index = GetIndexUnderPoint(loc);

            if (index != -1)
            {
                AxisClicked.OnNext(index);
                e.Handled = true;
            }
        }

        private void OnBindingPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
                return;

            if (sender is not NumericalBinding binding)
                return;

            int index = Array.IndexOf(_fillBindings, binding);
            if (index < 0)
                return;

            float newValue = (float)Math.Clamp(binding.CurrentValue, 0d, MaxValue);

            // Only animate if it's a meaningful change
            if (newValue != _targetValues[index])
            {
                // Capture current state as new start point so we animate from "wherever we are"
                for (int i = 0; i < _fillBindings.Length; i++)
                    _startValues[i] = _currentValues[i];

                _targetValues[index] = newValue;
                StartValueAnimation();
            }
        }

        private void StartValueAnimation()
        {
            _valueAnimationStartTime = DateTime.Now;
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
        }

        private void StartCombinedAnimation()
        {
			// Hover alpha restarts from its current value for the same reason; the shared start
			// time is reset for both alpha and hover-value opacity.
			_hoverStartAlpha = _hoverAlpha;
            _hoverAnimationStartTime = DateTime.Now;
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
        }

        private void OnAnimationChanged(AnimationKey changedKey)
        {
            // Ignore if this change doesn't affect us
            if (changedKey != AnimationKey)
                return;

            // Ignore if animation is overridden
            if (OverrideDuration != null || OverrideEasing != null)
                return;

            // Sync start values to prevent jumps if we are mid-animation
            for (int i = 0; i < _fillBindings.Length; i++)
                _startValues[i] = _currentValues[i];

            StartValueAnimation();

            // This repeats the assignment StartCombinedAnimation makes, so removing either one
            // leaves the result the same.
            _hoverStartAlpha = _hoverAlpha;

            StartCombinedAnimation();

            MarkDirty();
        }

        /// <summary>
        /// Updates the animation state for this frame.
        /// Handles value transitions and hover highlights.
        /// </summary>
        /// <param name="deltaTime">Time elapsed since last frame in seconds.</param>
        /// <returns>True if animation should continue; false if complete.</returns>
        public override bool UpdateAnimation(float deltaTime)
        {
            var baseRunning = base.UpdateAnimation(deltaTime);
            var now = DateTime.Now;
            float duration = GetEffectiveDuration();
            var easing = GetEffectiveEasing();

            // --- 1. Value Animation (Axis Growth) ---
            bool valuesAnimating = false;

            // Once a run has finished, t stays clamped at 1, so later frames just rewrite the
            // target values; only restarting with a new start time animates again.
            double valueElapsed = (now - _valueAnimationStartTime).TotalSeconds;
            if (duration > 0)
            {
                float t = (float)Math.Clamp(valueElapsed / duration, 0, 1f);
                float curveT = syrarix.UI.Core.Common.Helpers.ApplyEasing(t, easing);

                for (int i = 0; i < _currentValues.Length; i++)
                {
                    _currentValues[i] = _startValues[i] + (_targetValues[i] - _startValues[i]) * curveT;
                }
                valuesAnimating = t < 1f;

                // Snap at end
                if (!valuesAnimating)
                {
                    for (int i = 0; i < _currentValues.Length; i++)
                        _currentValues[i] = _targetValues[i];
                }
            }
            else
            {
                // Instant
                for (int i = 0; i < _currentValues.Length; i++)
                    _currentValues[i] = _targetValues[i];
            }

            // --- 2. Hover Animation (Highlight + Value) ---
            bool hoverAnimating = false;
			// 1. Define a "local" default for 0 duration.
			// We use 50% of the main animation duration, but ensure a floor of 0.1s to prevent division by zero.
			double hoverDuration = duration * 0.5f;
			// With zero duration the hover still fades over 0.1 s, and the division below can
			// never be by zero.
			if (hoverDuration <= 0) hoverDuration = 0.1f;

			// 2. Simply query the time
			double hoverElapsed = (now - _hoverAnimationStartTime).TotalSeconds;

			// 3. Normalize (0.0 to 1.0) and apply easing
			float hoverT = (float)Math.Clamp(hoverElapsed / hoverDuration, 0, 1);
			float hoverCurveT = syrarix.UI.Core.Common.Helpers.ApplyEasing(hoverT, easing);

			// 4. Interpolate Alpha
			_hoverAlpha = _hoverStartAlpha + (_hoverTargetAlpha - _hoverStartAlpha) * hoverCurveT;


			// Main animation logic
			if (hoverT < 1f)
            {
                hoverAnimating = true;
            }
            else
            {
                _hoverAlpha = _hoverTargetAlpha;
            }

            // Update Center Value Opacity
            _hoverValueOpacity = _hoverValueStartOpacity + (_hoverValueTargetOpacity - _hoverValueStartOpacity) * hoverCurveT;
			
			if (hoverT >= 1f) _hoverValueOpacity = _hoverValueTargetOpacity;

            // --- 2.5 Label Animation (Per Axis) ---
            bool labelsAnimating = false;
            // This animation is driven by frame time rather than wall-clock time: at 6 units per
            // second a label goes fully 0 -> 1 in about 0.167 s, whatever the global duration.
            float labelSpeed = 6.0f; // units per second (full transition in ~167ms)

            // Re-allocate if needed (defensive)
            if (_labelHoverProgress.Length != _currentValues.Length)
            {
                Array.Resize(ref _labelHoverProgress, _currentValues.Length);
            }

            for (int i = 0; i < _labelHoverProgress.Length; i++)
            {
                float target = (i == _hoveredIndex) ? 1f : 0f;
                float current = _labelHoverProgress[i];

                // Within 0.001 the value snaps to the target and stops counting as animating;
                // otherwise the loop could keep requesting frames forever.
                if (Math.Abs(current - target) > 0.001f)
                {
                    float step = deltaTime * labelSpeed;
                    if (current < target)
                    {
                        current += step;
                        if (current > target) current = target;
                    }
                    else
                    {
                        current -= step;
                        if (current < target) current = target;
                    }
                    _labelHoverProgress[i] = current;
                    labelsAnimating = true;
                }
                else
                {
                    _labelHoverProgress[i] = target;
                }
            }

            // --- 3. Finalize ---
            MarkDirty();
            // Returning true keeps this control registered with the animation loop; it stops only
            // when the base, the values, the hover fade and every label have settled.
            return baseRunning || valuesAnimating || hoverAnimating || labelsAnimating;
        }

        /// <summary>
        /// Draws the radar chart, including grid, data shape, hover highlights, and labels.
        /// </summary>
        /// <param name="canvas">The SkiaSharp canvas to draw on.</param>
        public override void Draw(SKCanvas canvas)
        {
            if (!Visible || _currentValues.Length < 3 || Bounds.Width <= 0 || Bounds.Height <= 0)
                return;

            float availableWidth = Bounds.Width - Padding.Left - Padding.Right;
            float availableHeight = Bounds.Height - Padding.Top - Padding.Bottom;

            var center = new SKPoint(Padding.Left + availableWidth / 2f, Padding.Top + availableHeight / 2f);

            float labelReservation = (_axisLabels.Length > 0)
                 ? LabelOffset + (LabelFontSize * 1.5f)
                 : 0f;

            float maxRadius = (Math.Min(availableWidth, availableHeight) / 2f) - labelReservation;

            // When labels take up more than half the smaller side the radius becomes negative, and
            // nothing is drawn.
            if (maxRadius <= 0) return;

            // 1. Draw Data Shape (Bottom Layer - Fills only)
            DrawDataShape(canvas, center, maxRadius);

            // 2. Draw Grid
            DrawGrid(canvas, center, maxRadius);

            // 3. Draw Hover Highlight (If State > 0)
            if (_hoverAlpha > 0.01f && _displayHoverIndex >= 0)
            {
                DrawHoverHighlight(canvas, center, maxRadius, _displayHoverIndex, _hoverAlpha);
            }

            // 3.5 Draw Labels (Inscribed in the circle)
            if (_axisLabels.Length > 0)
            {
                DrawLabels(canvas, center, maxRadius);
            }

            // 5. Draw Center Value (if enabled)
            if (_showCenterValue)
            {
                DrawCenterValue(canvas, center);
            }

            // 6. Draw Hover Value Label (if enabled)
            if (_showHoverValue && _hoverValueOpacity > 0.01f && _displayHoverIndex >= 0)
            {
                DrawHoverValue(canvas, center, maxRadius, _displayHoverIndex);
            }

            // The dirty flag is cleared only after a full draw; the early returns above leave it
            // set.
            IsDirty = false;
        }

        private void DrawGrid(SKCanvas canvas, SKPoint center, float maxRadius)
        {
            using var paint = new SKPaint
            {
                Color = GridColor.WithAlpha(60),
                Style = SKPaintStyle.Stroke,
				StrokeWidth = 1,
				StrokeCap = SKStrokeCap.Round,
				IsAntialias = true,
				PathEffect = SKPathEffect.CreateDash(new float[] { 0, 3 }, 0)
			};

            // Concentric Circles
            for (int i = 1; i <= GridSteps; i++)
            {
                // Rings are evenly spaced: GridSteps 4 gives 25%, 50%, 75% and 100% of maxRadius.
                // A GridSteps of 0 or less draws no ring.
                float r = maxRadius * ((float)i / GridSteps);
                canvas.DrawCircle(center, r, paint);
            }

            // Axis Lines (Spokes)
            int count = _currentValues.Length;
            if (count == 0) return;

            float angleStep = (float)(2 * Math.PI / count);
            // Spokes start at 7.5% of the radius so they leave a clear area around the centre
            // text.
            float innerRadius = maxRadius * 0.075f; // Spokes stop at 7.5% radius

            for (int i = 0; i < count; i++)
            {
                // Subtracting PI/2 puts axis 0 at the top; axes then go clockwise because screen Y
                // points down.
                float angle = (i * angleStep) - (float)(Math.PI / 2);
                float cos = (float)Math.Cos(angle);
                float sin = (float)Math.Sin(angle);

                var pStart = new SKPoint(center.X + innerRadius * cos, center.Y + innerRadius * sin);
                var pEnd = new SKPoint(center.X + maxRadius * cos, center.Y + maxRadius * sin);

                canvas.DrawLine(pStart, pEnd, paint);
            }
        }

        private void DrawDataShape(SKCanvas canvas, SKPoint center, float maxRadius)
        {
            int count = _currentValues.Length;
            if (count < 3) return;

            var points = new SKPoint[count];
            var tangents = new SKPoint[count];
            float angleStep = (float)(2 * Math.PI / count);

            // Calculate Points and Tangents
            float maxActualRadius = 0f; // Track the actual largest radius

            for (int i = 0; i < count; i++)
            {
                // The fill assumes values already lie in [0, MaxValue]; a MaxValue of 0 would
                // divide by zero here.
                float value = _currentValues[i] / MaxValue;
                float r = maxRadius * value;
                if (r > maxActualRadius) maxActualRadius = r; // Track it

                float angle = (i * angleStep) - (float)(Math.PI / 2);
                points[i] = new SKPoint(
                    center.X + r * (float)Math.Cos(angle),
                    center.Y + r * (float)Math.Sin(angle)
                );
                // Store the tangential unit vector (perpendicular to the radius) in screen space:
                // Tangent Unit Vector = (-sin(angle), cos(angle))
                tangents[i] = new SKPoint((float)-Math.Sin(angle), (float)Math.Cos(angle));
            }

            using var path = new SKPath();
            path.MoveTo(points[0]);

            // Tension at or below 0.01 draws plain straight edges; Close below supplies the last
            // edge back to point 0.
            if (SmoothTension <= 0.01f)
            {
                // Straight polygon mode (Legacy)
                for (int i = 1; i < count; i++)
                    path.LineTo(points[i]);
            }
            else
            {
                for (int i = 0; i < count; i++)
                {
                    // The modulo makes the last segment curve back to point 0, closing the smooth
                    // loop.
                    int nextIdx = (i + 1) % count;
                    var p1 = points[i];
                    var p2 = points[nextIdx];

                    // Using the angular tangents forces tangential pointing:
                    var n1 = tangents[i];
                    var n2 = tangents[nextIdx];

                    float segmentLength = SKPoint.Distance(p1, p2);

                    var cp1 = new SKPoint(
                        p1.X + (n1.X * segmentLength * SmoothTension),
                        p1.Y + (n1.Y * segmentLength * SmoothTension)
                    );

                    var cp2 = new SKPoint(
                        p2.X - (n2.X * segmentLength * SmoothTension),
                        p2.Y - (n2.Y * segmentLength * SmoothTension)
                    );

                    path.CubicTo(cp1, cp2, p2);
                }
            }

            path.Close();

            // Base Color Shader
            using var baseShader = SKShader.CreateRadialGradient(
				center,
				(maxActualRadius * 1.15f),
				new SKColor[] { SKColors.LightGray.WithAlpha(100), new SKColor(240, 177, 57) }, // LightGray or Yellow
				new float[] { 0.0f, 0.95f }, // the inner gradient goes up to 95% outer radius
				SKShaderTileMode.Clamp);

            // Wrap it with Distortion (bounds are approximate for the shader scaling)
            using var distortedShader = CreateDistortedShader(baseShader,
				SKRect.Create(center.X - maxRadius, center.Y - maxRadius, maxRadius * 2, maxRadius * 2));

            using var paint = new SKPaint
			{
				Style = SKPaintStyle.Fill,
				IsAntialias = true,
				Shader = distortedShader
			};

			canvas.DrawPath(path, paint);
        }

        private void DrawLabels(SKCanvas canvas, SKPoint center, float maxRadius)
        {
            if (_labelPaint == null || _labelFont == null) UpdateLabelResources();

            int count = _currentValues.Length;
            int labelsCount = Math.Min(count, _axisLabels.Length);

            float step = (float)(2 * Math.PI / count);

            float radius = maxRadius + LabelOffset;

            // Ensure arrays are sufficiently large for our loop
            if (_labelHoverProgress.Length != count) return; // Should have been resized in the bindings setter or UpdateAnimation already, but purely safe check.

            for (int i = 0; i < labelsCount; i++)
            {
                string text = _axisLabels[i];
                if (string.IsNullOrEmpty(text)) continue;

                float progress = _labelHoverProgress[i];

                // Interpolate color based on axis-specific progress
                if (progress > 0f)
                {
                    _labelPaint!.Color = Helpers.LerpColor(LabelColor, HoverLabelColor, progress);
                }
                else
                {
                    _labelPaint!.Color = LabelColor;
                }

                // Measure text width to determine how much path space it needs
                float textWidth = _labelFont!.MeasureText(text);

                // Calculate a suitable angular span for the text curve based on radius
                float arcSpan = (textWidth / (2f * (float)Math.PI * radius)) * 360f * 1.1f; // 1.1 multiplier for padding space

                // Calculate start angle in degrees for our data point
                float centerAngle = (i * step - (float)(Math.PI / 2)) * 180f / (float)Math.PI;

                // Normalize center angle to [0, 360)
                float normalCenterAngle = (centerAngle + 360f) % 360f;

                using var textPath = new SKPath();

                // Decide whether to draw text clockwise or counter-clockwise.
                // Angles 0 to 180 degrees (lower half on screen) -> counter-clockwise so text reads left-to-right.
                // Angles 180 to 360 degrees (upper half on screen) -> clockwise so text reads left-to-right.
                bool isUpperHalf = normalCenterAngle > 0f && normalCenterAngle < 180f;

                // To compensate for ascender/descender visual weight, shift text radius slightly
                float radialOffset = 0f;
                float textOffset = 0f;

                if (isUpperHalf)
                {
                    // Use CCW for angles 0 to 180 degrees (bottom of the circle)
                    // We want to center the text along the arc.
                    float drawRadius = radius + _labelFont.Size;
                    var oval = SKRect.Create(center.X - drawRadius, center.Y - drawRadius, drawRadius * 2, drawRadius * 2);

                    // start at centered boundary + arcSpan/2, and sweep backwards by arcSpan
                    textPath.AddArc(oval, centerAngle + arcSpan / 2f, -arcSpan);

                    // Text path starts at the exact angular boundary.
                    // To center it over the line, we offset the path start by half the remaining arc length.
                    // Note: Since path goes counter-clockwise (angles decrease), the distance traveled is positive.
                    textOffset = ((float)(Math.PI * drawRadius * (arcSpan / 180.0)) - textWidth) / 2f;

                    // Add slight inward offset so ascenders don't touch the bounding shape
                    radialOffset = -_labelFont.Size * 0.2f;
                }
                else
                {
                    // Use CW for angles 180 to 360 degrees (top of the circle)
                    var oval = SKRect.Create(center.X - radius, center.Y - radius, radius * 2, radius * 2);

                    // start at centered boundary - arcSpan/2, and sweep forwards by arcSpan
                    textPath.AddArc(oval, centerAngle - arcSpan / 2f, arcSpan);

                    textOffset = ((float)(Math.PI * radius * (arcSpan / 180.0)) - textWidth) / 2f;
                }

                // Draw text along the curve
                canvas.DrawTextOnPath(text, textPath, textOffset, radialOffset, _labelFont, _labelPaint);
            }
        }

        private void DrawHoverHighlight(SKCanvas canvas, SKPoint center, float maxRadius, int index, float alpha)
        {
            int count = _currentValues.Length;
            if (count == 0) return;

            // Each slice is centred on its spoke: with 4 axes, slice 0 covers -135 to -45 degrees.
            float sweep = 360f / count;

            // Calculate start angle for bisection:
            // "Zero" Axis is at -90 degrees (Top).
            // We want the slice centered on the Axis. 
            // Index 0 center is at -90.
            // Slice 0 spans from (-90 - step/2) to (-90 + step/2).
            float startAngle = (index * sweep) - 90f - (sweep / 2f);

            // Limit corner radius so it doesn't exceed the slice height
            float effectiveRadius = Math.Min(CornerRadius, maxRadius);

            // Calculate a fixed inner distance so that the corner chords are tangent to the center hole
            // when the corner radius is at its maximum (half of the annulus thickness at 45 degrees).
            // This guarantees NO bulging when expanding/contracting.
            float gapAngleRad = ((180f - sweep) / 2f) * (float)Math.PI / 180f;
            // The inner cut-off grows as tan((180 - sweep) / 2): with 6 axes, the 60-degree slices
            // give tan(60 degrees) ≈ 1.73 times the corner radius. The clamps below keep it
            // between 0 and maxRadius minus that radius.
            float fixedInnerDistance = effectiveRadius * (float)Math.Tan(gapAngleRad);

            // Ensure the inner edge never crosses the outer edge
            fixedInnerDistance = Math.Min(fixedInnerDistance, maxRadius - effectiveRadius);
            fixedInnerDistance = Math.Max(0f, fixedInnerDistance);

            using var path = CreateSlicePath(
                 center,
                 maxRadius,
                 startAngle,
                 sweep,
                 fixedInnerDistance,
                 effectiveRadius
            );

            using var paint = new SKPaint
            {
                Color = HoverColor,
                Style = SKPaintStyle.Fill,
                IsAntialias = true
            };

            canvas.DrawPath(path, paint);
        }

        /// <summary>
        /// Creates an SKPath for a pie slice defined by angles and radii with rounded tips.
        /// </summary>
        /// <param name="center">Center of the arc.</param>
        /// <param name="radius">Outer radius (target).</param>
        /// <param name="startAngle">Start angle in degrees.</param>
        /// <param name="sweep">Sweep angle in degrees.</param>
        /// <param name="innerDistance">Distance from center to the inner edge (0 = sharp corner to center).</param>
        /// <param name="innerCornerRadius">Radius for the inner corners (gap).</param>
        private SKPath CreateSlicePath(SKPoint center, float radius, float startAngle, float sweep, float innerDistance, float innerCornerRadius)
        {
            // Fallback for insufficient space
            if (radius <= innerDistance)
                return new SKPath();

            float startRad = startAngle * (float)Math.PI / 180f;
            float endRad = (startAngle + sweep) * (float)Math.PI / 180f;

            // Unit vectors for radial lines
            var uStart = new SKPoint((float)Math.Cos(startRad), (float)Math.Sin(startRad));
            var uEnd = new SKPoint((float)Math.Cos(endRad), (float)Math.Sin(endRad));
            var tStart = new SKPoint(-(float)Math.Sin(startRad), (float)Math.Cos(startRad));

            var path = new SKPath();

            // --- 1. Corner Radii (Outer Gap Filter) ---
            float cornerR = Math.Min(CornerRadius, radius - innerDistance);
            // This converts the corner radius into the angle it takes up on the outer arc. If the
            // two corners together would take up the whole sweep, rounding is dropped and the
            // outer corners become sharp.
            float cornerR_Angle = (float)Math.Atan(cornerR / radius) * 180f / (float)Math.PI;

            if (2 * cornerR_Angle >= sweep)
            {
                cornerR = 0;
                cornerR_Angle = 0;
            }

            float innerCornerR = innerDistance > 0 ? innerCornerRadius : 0f;

            // --- 2. Critical Points (Radii/Sides) ---
            // Inner Start/End Points
            var innerStart = innerDistance > 0 ? new SKPoint(center.X + innerDistance * uStart.X, center.Y + innerDistance * uStart.Y) : center;
            var innerEnd = innerDistance > 0 ? new SKPoint(center.X + innerDistance * uEnd.X, center.Y + innerDistance * uEnd.Y) : center;

            // Corner Radius Points (Sides)
            var p_sideStart = new SKPoint(center.X + (radius - cornerR) * uStart.X, center.Y + (radius - cornerR) * uStart.Y);
            var p_sideEnd = new SKPoint(center.X + (radius - cornerR) * uEnd.X, center.Y + (radius - cornerR) * uEnd.Y);

            // --- 3. Points on Actual Curve (Arc Boundaries) ---
            var p_arcStart = new SKPoint(center.X + radius * uStart.X + cornerR * tStart.X, center.Y + radius * uStart.Y + cornerR * tStart.Y);

            // 5. Outer Arc Bounding Rect (Base Circle)
            float baseArcRadius = (float)Math.Sqrt(radius * radius + cornerR * cornerR);
            var outerBaseRect = new SKRect(center.X - baseArcRadius, center.Y - baseArcRadius, center.X + baseArcRadius, center.Y + baseArcRadius);

            float innerArcSweep = 180f - sweep;

            // --- Path Construction ---
            path.MoveTo(innerStart);

            // 1. Outer Corner (Radius, p_sideStart -> p_arcStart)
            path.LineTo(p_sideStart);
            path.ArcTo(cornerR, cornerR, 0f, SKPathArcSize.Small, SKPathDirection.Clockwise, p_arcStart.X, p_arcStart.Y);

            // 2. Outer Arc
            path.ArcTo(outerBaseRect, startAngle + cornerR_Angle, sweep - 2 * cornerR_Angle, false);

            // 3. Outer Corner (Radius, arc end -> p_sideEnd)
            path.ArcTo(cornerR, cornerR, 0f, SKPathArcSize.Small, SKPathDirection.Clockwise, p_sideEnd.X, p_sideEnd.Y);

            // 5. Inner Closure (Side End)
            path.LineTo(innerEnd);

            // 4. Inner Corner (Inverse Radius, innerEnd -> innerStart)
            if (innerCornerR > 0)
            {
                float angleDeg = innerArcSweep;
                var largeArc = angleDeg > 180f ? SKPathArcSize.Large : SKPathArcSize.Small;
                // This arc runs from the inner end back to the inner start around the centre,
                // forming the inner edge of the slice.
                path.ArcTo(innerCornerR, innerCornerR, 0f, largeArc, SKPathDirection.Clockwise, innerStart.X, innerStart.Y);
            }
            // path.Close() connects the last point back to innerStart.
            path.Close();

            return path;
        }

        private void OnFontPresetChanged(LabelFont changedFont)
        {
            // Only a change to the label preset rebuilds resources here; a change to the
            // centre-value preset is not handled by this method.
            if (changedFont == this.Font)
            {
                UpdateLabelResources();
                MarkDirty();
            }
        }

        /// <summary>
        /// Updates the SKPaint and SKFont resources used for drawing axis labels.
        /// Call when LabelFontSize, LabelColor, or Font changes.
        /// </summary>
        private void UpdateLabelResources()
        {
			// Dispose old resources
			_labelPaint?.Dispose();
			_labelFont?.Dispose();

			// Get the font preset
			var preset = StyleManager.GetPreset(Font);
			SKTypeface typeface = StyleManager.GetTypeface(preset.Style);

			// Create new label font
			_labelFont = new SKFont(typeface, LabelFontSize)
			{
				Subpixel = true,
				Hinting = SKFontHinting.Slight,
				Edging = SKFontEdging.Antialias
			};

			// Create new label paint
			_labelPaint = new SKPaint
			{
				Color = LabelColor,
				IsAntialias = true,
				Style = SKPaintStyle.Fill
			};
		}

        /// <summary>
        /// Updates the SKPaint and SKFont resources used for the center value.
        /// Call when CenterValueFontSize, LabelColor, or CenterValueFont changes.
        /// </summary>
        private void UpdateCenterValueResources()
        {
            // Dispose old resources
            _centerValuePaint?.Dispose();
            _centerValueFontObj?.Dispose();
            _percentSignPaint?.Dispose();
            _percentSignFontObj?.Dispose();

            var preset = StyleManager.GetPreset(_centerValueFont);
            SKTypeface typeface = StyleManager.GetTypeface(preset.Style);

            _centerValueFontObj = new SKFont(typeface, _centerValueFontSize)
            {
                Subpixel = true,
                Hinting = SKFontHinting.Slight,
                Edging = SKFontEdging.Antialias
            };

            _centerValuePaint = new SKPaint
            {
                Color = LabelColor,
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            };

            // Percent Sign Font (60% of main font size for superscript effect)
            float pctSize = _centerValueFontSize * 0.6f;
            _percentSignFontObj = new SKFont(typeface, pctSize)
            {
                Subpixel = true,
                Hinting = SKFontHinting.Slight,
                Edging = SKFontEdging.Antialias
            };

            _percentSignPaint = new SKPaint
            {
                Color = LabelColor, // Will be overwritten by hover state
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            };
        }

        /// <summary>
        /// Draws the average of all axis values as a percentage in the center of the chart.
        /// </summary>
        private void DrawCenterValue(SKCanvas canvas, SKPoint center)
        {
            if (_centerValuePaint == null || _centerValueFontObj == null) UpdateCenterValueResources();

            // Calculate Average
            if (_currentValues.Length == 0) return;
            float sum = 0;
            for (int i = 0; i < _currentValues.Length; i++)
            {
                sum += _currentValues[i];
            }
            float avg = sum / _currentValues.Length;

            // Format as Integer Percentage Text
            int percentInt = (int)Math.Round(avg / MaxValue * 100f);
            string mainNumber = $"{percentInt}";
            string percentSign = "%";

            // Measure width of the main number to center it
            float mainWidth = _centerValueFontObj!.MeasureText(mainNumber);
            float spacing = 2.0f; // Spacing between 98 and %

            // Position Main Number (Centered horizontally, vertically shifted down)
            float x = center.X - (mainWidth / 2f);
            // FontSize/3 approximates the vertical centering correction for the baseline.
            float y = center.Y + (_centerValueFontSize / 3f);

            // Position Percent Sign (Right of main number, raised)
            float pctX = x + mainWidth + spacing;
            // Shift up: Main Y - 15% of font size
            float percentY = y - (_centerValueFontSize * 0.15f);

            // Interpolate color
            var currentTextColor = Helpers.LerpColor(LabelColor, HoverLabelColor, _hoverAlpha);

            _centerValuePaint!.Color = currentTextColor;
            _percentSignPaint!.Color = currentTextColor;

            // Draw Main Number
            canvas.DrawText(mainNumber, x, y, _centerValueFontObj, _centerValuePaint);

            // Draw Percent Sign
            canvas.DrawText(percentSign, pctX, percentY, _percentSignFontObj, _percentSignPaint);
        }

        private void DrawHoverValue(SKCanvas canvas, SKPoint center, float maxRadius, int index)
        {
            if (index < 0 || index >= _currentValues.Length) return;

            // Calculate value percentage string
            float val = _currentValues[index] / MaxValue;
            // P0 multiplies by 100 and uses the current culture, so a ratio of 0.5 shows as 50 %
            // or 50% depending on locale.
            string valText = $"{val:P0}"; // Formats as "50%" if MaxValue=100

            // Calculate position
            // Center of the axis, but positioned inside the chart
            int count = _currentValues.Length;
            float step = (float)(2 * Math.PI / count);
            float angle = (index * step) - (float)(Math.PI / 2); // Starts at top

            // Place at 75% of radius
            float x = center.X + (maxRadius * 0.75f) * (float)Math.Cos(angle);
            float y = center.Y + (maxRadius * 0.75f) * (float)Math.Sin(angle);

            // A font and paint are created and disposed on every draw while hovering; they are not
            // cached like the label resources.
            using var font = new SKFont(StyleManager.GetTypeface(StyleManager.GetPreset(LabelFont.Header2).Style), _hoverValueFontSize)
            {
                Subpixel = true,
                Hinting = SKFontHinting.Slight,
                Edging = SKFontEdging.Antialias
            };
            using var paint = new SKPaint
            {
                Color = _hoverValueColor.WithAlpha((byte)(255 * _hoverValueOpacity)), // Use animated opacity
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            };

            float textWidth = font.MeasureText(valText);
            // Center horizontally using actual width, position vertically at y
            float textX = x - (textWidth / 2f);

            // Adjust vertical position to center the text block roughly at the calculated Y
            float textY = y + (_hoverValueFontSize / 3f);

            canvas.DrawText(valText, textX, textY, font, paint);
        }

        /// <summary>
        /// Wraps the given shader with a cloud-like distortion effect based on layered value noise.
        /// </summary>
        private SKShader CreateDistortedShader(SKShader baseShader, SKRect rect)
        {
            // 1. Compile the effect once and cache it
            if (_distortEffect == null)
            {
                string sksl = @"
uniform float distortionAmount;
uniform float distortionScale;
uniform float resolutionX;
uniform float resolutionY;
uniform shader baseShader;
float hash(float2 p) { return fract(sin(dot(p, float2(127.1, 311.7))) * 43758.5453123); }
float noise(float2 p) {
    float2 i = floor(p); float2 f = fract(p);
    float a = hash(i + float2(0,0)); float b = hash(i + float2(1,0));
    float c = hash(i + float2(0,1)); float d = hash(i + float2(1,1));
    float2 u = f * f * (3.0 - 2.0 * f);
    return mix(a, b, u.x) + (c - a) * u.y * (1.0 - u.x) + (d - b) * u.x * u.y;
}
float fbm(float2 p) {
    float value = 0.0; float amplitude = 0.5;
    for (int i = 0; i < 4; i++) { value += amplitude * noise(p); p *= 2.0; amplitude *= 0.5; }
    return value;
}
half4 main(float2 coord) {
    float2 uv = coord / float2(resolutionX, resolutionY);
    float n = fbm(uv * distortionScale);
    float2 distortedUV = uv + float2(n - 0.5, n - 0.5) * distortionAmount;
    return baseShader.eval(distortedUV * float2(resolutionX, resolutionY));
}
";
                _distortEffect = SKRuntimeEffect.CreateShader(sksl, out string error);
                // If compilation fails, the undistorted shader is returned and compilation is
                // tried again on the next draw. The error text is not used.
                if (_distortEffect == null)
                {
                    // If compilation fails, fall back to plain shader
                    return baseShader;
                }
            }

            // 2. Configure Uniforms
            var uniforms = new SKRuntimeEffectUniforms(_distortEffect);
            // The offset is in units of the bounds: 0.15 shifts the sample by up to 7.5% of the
            // width either way, since n - 0.5 lies within ±0.5.
            uniforms.Add("distortionAmount", 0.15f); // Max offset relative to the bounds
            uniforms.Add("distortionScale", 1.0f);  // Controls "zoom" of noise
            uniforms.Add("resolutionX", rect.Width);
            uniforms.Add("resolutionY", rect.Height);

            // 3. Configure Children (The base shader we built above)
            var childrenUniforms = new SKRuntimeEffectChildren(_distortEffect);
            childrenUniforms.Add("baseShader", baseShader);

            // 4. Return the new distorted shader
            return _distortEffect.ToShader(uniforms, childrenUniforms);
        }

		#endregion
}
}
