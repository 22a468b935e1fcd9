/*
 * Draws a month-by-month weather chart with SkiaSharp. Daily temperature ranges or wind speeds
 * appear as bars, either around a circle with January at the top or along a horizontal timeline.
 * SetData turns DailyWeather rows into DailyVizData values and computes rounded scale bounds and
 * grid values. It keeps the previous values as "old" so that UpdateAnimation and Draw can tween
 * from old to target over _animationDuration. A second animation, _linearState, morphs between the
 * circular and linear layouts and also drives Measure. Draw then layers the data, the dotted grid,
 * the month labels, the hover readout and the colour legend, in that order.
 */
using System.Drawing;
using syrarix.Data;
using syrarix.UI.Core.Common;
using syrarix.UI.Core.Controls;
using SkiaSharp;

namespace syrarix.UI.Core;

public class WeatherRadial : Control
{
    /// <summary>
    /// Stored values stay metric (m/s and mm). These factors are applied only when text is
    /// formatted with UseImperialUnits on.
    /// </summary>
    private const float MetersPerSecondToMilesPerHour = 2.2369363f;
    private const float MillimetersToInches = 0.03937008f;

    /// <summary>
    /// The colour ramp for temperature bars and the legend, in °C and in ascending order. The first
    /// and last entries define the span of 50 units that the gradient and the legend cover.
    /// </summary>
    private static readonly (float Value, SKColor Color)[] TemperatureStops =
    {
        (-10f, SKColor.Parse("#283593")),
        (0f, SKColor.Parse("#42A5F5")),
        (10f, SKColor.Parse("#26A69A")),
        (20f, SKColor.Parse("#FFEE58")),
        (30f, SKColor.Parse("#FF7043")),
        (40f, SKColor.Parse("#B71C1C"))
    };

    /// <summary>
    /// Colours split out of TemperatureStops in the same order, so that they line up index for
    /// index with TemperaturePositions in SKShader.CreateLinearGradient.
    /// </summary>
    private static readonly SKColor[] TemperatureColors = TemperatureStops.Select(stop => stop.Color).ToArray();

    /// <summary>
    /// Normalises each stop to 0..1 over the first-to-last range. For -10..40 (span 50) this gives
    /// 0, 0.2, 0.4, 0.6, 0.8 and 1, which are the gradient positions SkiaSharp expects.
    /// </summary>
    private static readonly float[] TemperaturePositions = TemperatureStops.Select(stop =>
        (stop.Value - TemperatureStops[0].Value) /
        (TemperatureStops[^1].Value - TemperatureStops[0].Value)).ToArray();

    /// <summary>
    /// Values being animated towards. Null means no data, and DrawData, DrawPrecipitationRing,
    /// DrawHoverInfo and OnMouseMove then draw or hit-test nothing.
    /// </summary>
    private DailyVizData[]? _targetDailyTemps;
    /// <summary>
    /// Values being animated from. Entries are paired with _targetDailyTemps by index, and target
    /// days with no old counterpart are drawn at their target values at once.
    /// </summary>
    private DailyVizData[]? _oldDailyTemps;

    // Grid lines
    private float[] _targetGridTemps = { 0f, 15f, 30f };
    private float[] _oldGridTemps = { 0f, 15f, 30f };

    /// <summary>
    /// Scale endpoints for the circular layout. SetData rounds them to whole steps (15 for
    /// temperature, 5 for wind).
    /// </summary>
    private float _targetMinScale = -10f;
    private float _oldMinScale = -10f;
    private float _targetMaxScale = 35f;
    private float _oldMaxScale = 35f;

    /// <summary>
    /// Scale endpoints for the linear layout. They are never narrower than the circular ones
    /// because SetData widens them to the plain floor and ceiling step. Draw blends the two sets by
    /// the layout progress.
    /// </summary>
    private float _targetLinearMinScale = -10f;
    private float _oldLinearMinScale = -10f;
    private float _targetLinearMaxScale = 35f;
    private float _oldLinearMaxScale = 35f;

    /// <summary>
    /// Base bar thickness. DrawData uses Math.Max(0.5, StrokeWidth * 0.5 * VisualWeightScale), so
    /// the default of 2 gives a 1 px bar.
    /// </summary>
    private float _strokeWidth = 2f;

    /// <summary>
    /// Unlike the other setters, this one marks the control dirty even when the value is unchanged.
    /// </summary>
    public float StrokeWidth
    { 
        get => _strokeWidth; 
        set { _strokeWidth = value; MarkDirty(); } 
    }

    private float _visualWeightScale = 1f;

    /// <summary>
    /// Multiplies bar thickness and the precipitation dot radii in DrawData.
    /// </summary>
    public float VisualWeightScale
    {
        get => _visualWeightScale;
        set
        {
            // Values outside 0.25..8 are clamped. A change under 0.001 is ignored, so repeated
            // assignment does not force a redraw.
            var clamped = Math.Clamp(value, 0.25f, 8f);
            if (Math.Abs(_visualWeightScale - clamped) < 0.001f) return;
            _visualWeightScale = clamped;
            MarkDirty();
        }
    }

    private float _labelScale = 1f;

    /// <summary>
    /// Multiplies font sizes, dash spacing, margins and the legend geometry. It is clamped to
    /// 0.5..8 and ignores changes under 0.001, the same as VisualWeightScale.
    /// </summary>
    public float LabelScale
    {
        get => _labelScale;
        set
        {
            var clamped = Math.Clamp(value, 0.5f, 8f);
            if (Math.Abs(_labelScale - clamped) < 0.001f) return;
            _labelScale = clamped;
            MarkDirty();
        }
    }

    /// <summary>
    /// Space kept between the plot radius and the smaller half-extent of the chart so that month
    /// labels fit outside the rings. It is 26 px at scale 1 and 52 px at scale 2.
    /// </summary>
    private float LabelMargin => 26f * _labelScale;

    /// <summary>
    /// Height taken off the bottom of the content area for the legend before the chart centre is
    /// computed. It is 60 at scale 1 and 81 at scale 2. OnMouseMove and Draw both use it, so their
    /// centres agree.
    /// </summary>
    private float LegendReserved =>
        60f +
        21f * (_labelScale - 1f);

    public SKColor BarColor { get; set; } = SKColors.Gray;
    public SKColor GridColor { get; set; } = SKColors.Black;

    private bool _showPrecipitation = true;
    /// <summary>
    /// Only affects the rain dots drawn behind the bars in Temperature mode. Wind mode never draws
    /// them, and PrecipitationRing mode draws its own ring regardless of this flag.
    /// </summary>
    public bool ShowPrecipitation
    {
        get => _showPrecipitation;
        set { if (_showPrecipitation != value) { _showPrecipitation = value; MarkDirty(); } }
    }

    /// <summary>
    /// When set, it supplies the typeface for all text and replaces the computed legend rectangle
    /// with ReportChartStyle.LegendBounds.
    /// </summary>
    public ReportChartStyle? ReportStyle { get; set; }

    /// <summary>
    /// Length of the data-change tween in seconds. It is also the divisor in Draw, so it must stay
    /// above zero.
    /// </summary>
    private float _animationDuration = 0.8f;

    /// <summary>
    /// Index into _targetDailyTemps under the mouse, or -1 for none. SetData resets it because the
    /// index refers to the old array.
    /// </summary>
    private int _hoveredIndex = -1;

    private bool _useImperialUnits;
    /// <summary>
    /// Changes only formatted text. Stored values, scales and grid positions stay in °C or m/s, so
    /// a grid line at 15 °C is labelled "59°F".
    /// </summary>
    public bool UseImperialUnits
    {
        get => _useImperialUnits;
        set
        {
            if (_useImperialUnits == value) return;
            _useImperialUnits = value;
            MarkDirty();
        }
    }

    private WeatherRadialMode _visualizationMode = WeatherRadialMode.Temperature;
    /// <summary>
    /// Only triggers a redraw. The stored Min/Max values keep the meaning they had when SetData
    /// ran, so SetData must be called again after a switch between Temperature and Wind for the
    /// values to be re-derived.
    /// </summary>
    public WeatherRadialMode VisualizationMode
    {
        get => _visualizationMode;
        set
        {
            if (_visualizationMode != value)
            {
                _visualizationMode = value;
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Wind units carry a leading space and temperature units do not. DrawHoverInfo measures this
    /// string to offset the centred range text.
    /// </summary>
    public string Unit =>
        VisualizationMode == WeatherRadialMode.Wind
            ? UseImperialUnits ? " mph" : " m/s"
            : UseImperialUnits
                ? "°F"
                : "°C";

    private float _currentAnimationTime;
    private bool _isChangeAnimationRunning;
    private bool _isLinear;

    /// <summary>
    /// Assignment always animates the change, through SetLinearMode.
    /// </summary>
    public bool IsLinear
    {
        get => _isLinear;
        set => SetLinearMode(value, true);
    }

    /// <summary>
    /// Sets the layout target. With animate, UpdateAnimation moves _linearState towards it each
    /// frame. Without it, the state jumps to 0 or 1 at once.
    /// </summary>
    public void SetLinearMode(bool isLinear, bool animate = true)
    {
        // Returns early only when the flag and the state both already match. A reversal in
        // mid-transition, with _linearState at 0.4 for example, still goes through and the
        // animation heads back.
        if (_isLinear == isLinear && _linearState == (isLinear ? 1f : 0f)) return;

        _isLinear = isLinear;
        if (animate)
        {
            _isLinearAnimationRunning = true;
            // Registration is needed for UpdateAnimation to be called. It keeps ticking as long as
            // UpdateAnimation returns true.
            AnimationManager.Register(this); // Start animation loop
            NeedsAnimation?.Invoke();
        }
        else
        {
            _isLinearAnimationRunning = false;
            _linearState = isLinear ? 1f : 0f;
            // Measure depends on _linearState, so an instant switch needs a new layout pass to
            // change the desired height.
            NeedsLayout?.Invoke();
        }

        MarkDirty();
    }

    /// <summary>
    /// Eased with EaseInOutQuad before use. Measure, Draw and the hover hit test all depend on it.
    /// </summary>
    private float _linearState; // 0.0 = Circular, 1.0 = Linear
    private bool _isLinearAnimationRunning;

    public WeatherRadial()
    {
    }

    protected override bool HandlesMouseMove => true;

    /// <summary>
    /// Clears the highlight and redraws only when something was highlighted.
    /// </summary>
    protected override void OnMouseLeave(MouseEvent e)
    {
        if (_hoveredIndex != -1)
        {
            _hoveredIndex = -1;
            MarkDirty();
        }
    }

    protected override void OnMouseMove(MouseEvent e)
    {
        // With no data or a collapsed control there is nothing to hit. Any stale highlight is
        // cleared.
        if (_targetDailyTemps == null || _targetDailyTemps.Length == 0 || Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            if (_hoveredIndex != -1)
            {
                _hoveredIndex = -1;
                MarkDirty();
            }

            return;
        }

        // This layout repeats the width, chart height and centre calculation in Draw, so the hit
        // test lines up with what is drawn. A change to one must be mirrored in the other.
        float width = Bounds.Width - Padding.Left - Padding.Right;
        float height = Bounds.Height - Padding.Top - Padding.Bottom;
        float reservedHeight = LegendReserved;
        float chartHeight = height - reservedHeight;

        var center = new SKPoint(Padding.Left + width / 2, Padding.Top + chartHeight / 2);
        int count = _targetDailyTemps.Length;

        int index = -1;
        // Uses the raw state, not the eased one. The two agree at 0.5, which is also where Draw
        // switches layouts for the hover readout.
        if (_linearState > 0.5f)
        {
            // Linear – x position directly maps to index
            float hPadding = 20f;
            float plotWidth = width - 2 * hPadding;
            // Draw uses the same 20 px side padding as GetPlotPoint, so this start works out to
            // Padding.Left + 20.
            float plotStartX = center.X - width / 2 + hPadding;
            float relX = e.Location.X - plotStartX;
            if (relX >= 0 && relX <= plotWidth)
            {
                // Each day owns an equal slice of the plot width. With plotWidth 360 and 365 days,
                // relX 180 gives (int)(0.5 * 365) = 182.
                index = (int)(relX / plotWidth * count);
            }
        }
        else
        {
            float margin = LabelMargin;
            // Only the outer plot radius is checked, so the inner hole also counts as a hit and
            // resolves by angle alone.
            float plotRadius = Math.Min(width / 2, chartHeight / 2) - margin;
            float dx = e.Location.X - center.X;
            float dy = e.Location.Y - center.Y;
            float dist = (float)Math.Sqrt(dx * dx + dy * dy);
            if (dist <= plotRadius)
            {
                double angleRad = Math.Atan2(dy, dx); // -π … π, 0 = East
                // Shifts the Atan2 angle so that 0° is straight up and grows clockwise in Y-down
                // screen space, matching GetPlotPoint. Straight up gives -90 + 90 = 0, and up-left
                // gives -135 + 90 = -45, wrapped to 315.
                double angleDeg = angleRad * 180.0 / Math.PI + 90;
                if (angleDeg < 0) angleDeg += 360;
                double segmentAngle = 360.0 / count;
                // With 12 entries each segment is 30°, so 315° maps to index 10.
                index = (int)(angleDeg / segmentAngle);
            }
        }

        // Clamps the rounding edge cases, such as relX exactly equal to plotWidth or an angle of
        // exactly 360, onto the last entry.
        if (index >= count) index = count - 1;
        if (index < 0) index = -1;

        // Redraws only on an actual change of entry, so moving within one segment costs nothing.
        if (_hoveredIndex != index)
        {
            _hoveredIndex = index;
            MarkDirty();
        }
    }

    public void SetData(DailyWeather[] data)
    {
        // The current targets become the starting point of the new tween. In mid-animation this
        // starts from the previous target rather than from the values on screen.
        _oldGridTemps = _targetGridTemps;
        _oldMinScale = _targetMinScale;
        _oldMaxScale = _targetMaxScale;
        _oldLinearMinScale = _targetLinearMinScale;
        _oldLinearMaxScale = _targetLinearMaxScale;

        _oldDailyTemps = _targetDailyTemps;

        // Null or empty input resets the scale to -10..35 with grid lines at 0, 15 and 30. It
        // still runs the change animation, so the old bars fade towards nothing.
        if (data == null || data.Length == 0)
        {
            _targetDailyTemps = null;
            _targetGridTemps = [0f, 15f, 30f];
            _targetMinScale = -10f;
            _targetMaxScale = 35f;
            _targetLinearMinScale = _targetMinScale;
            _targetLinearMaxScale = _targetMaxScale;
        }
        else
        {
            // The values are built in the mode active at this moment. In Wind mode Min is 0 and
            // Max is the day's maximum wind speed, and in Temperature mode Direction is 0.
            _targetDailyTemps = new DailyVizData[data.Length];

            double dataMin = double.MaxValue;
            double dataMax = double.MinValue;

            // Compute raw data bounds
            for (int i = 0; i < data.Length; i++)
            {
                if (VisualizationMode == WeatherRadialMode.Wind)
                {
                    // For wind, min is always 0, max is max wind speed
                    float maxWind = (float)data[i].MaxWindSpeed;
                    _targetDailyTemps[i] = new DailyVizData
                    {
                        Min = 0f,
                        Max = maxWind,
                        Precipitation = (float)data[i].Precipitation,
                        Direction = (float)data[i].PredominantWindDirection
                    };

                    if (maxWind > dataMax) dataMax = maxWind;
                    // Wind bars always start at zero, so the lower scale bound is pinned at 0
                    // however small the speeds are.
                    dataMin = 0; // Enforce 0 baseline
                }
                else
                {
                    _targetDailyTemps[i] = new DailyVizData
                    {
                        Min = (float)data[i].MinTemp,
                        Max = (float)data[i].MaxTemp,
                        Precipitation = (float)data[i].Precipitation,
                        Direction = 0
                    };

                    if (data[i].MinTemp < dataMin) dataMin = data[i].MinTemp;
                    if (data[i].MaxTemp > dataMax) dataMax = data[i].MaxTemp;
                }
            }

            // Step 15 for Temp, 5 for Wind (m/s)
            double step = (VisualizationMode == WeatherRadialMode.Wind) ? 5.0 : 15.0;
            // If we are very close to a boundary (within 5 degrees C or 1 m/s), use the next boundary
            double closeThreshold =(VisualizationMode == WeatherRadialMode.Wind) ? 1.0 : 5.0;

            // Rounds the lower bound to a step, but snaps up to the next step when the data sits
            // within closeThreshold of it. For dataMin -3 (step 15, threshold 5): floorStep is -15
            // and the next step 0 is 3 away, so the minimum becomes 0 and the bar ends below 0
            // fall under the scale minimum.
            double floorStep = Math.Floor(dataMin / step) * step;
            double ceilHigherStep = floorStep + step;
            double minScaleBoundary =
                ceilHigherStep - dataMin <= closeThreshold ? ceilHigherStep : floorStep;

            // The mirror rule for the upper bound. For dataMax 28: ceilStep is 30 and 15 is 13
            // below the data, which is more than 5, so the maximum is 30. For dataMax 20: 20 - 15
            // = 5 <= 5, so the maximum snaps down to 15.
            double ceilStep = Math.Ceiling(dataMax / step) * step;
            double floorHigherStep = ceilStep - step;
            double maxScaleBoundary =
                dataMax - floorHigherStep <= closeThreshold ? floorHigherStep : ceilStep;

            // Ensure at least two steps spread between scale endpoints
            while (maxScaleBoundary - minScaleBoundary < 2 * step)
            {
                // Widens the scale a step at a time until it spans at least two steps. For data
                // 12..20 both bounds first land on 15. The mid-point 15 is below the data middle
                // of 16, so the top moves to 30. Then the minimum 15 lies above dataMin 12 with
                // the top covered, so the bottom moves to 0, giving 0..30.
                double midPt = (minScaleBoundary + maxScaleBoundary) / 2.0;
                double midData = (dataMin + dataMax) / 2.0;

                // Decide direction based on where our mid point is comparing to the data middle
                // The lower endpoint is never moved below -80
                double absoluteFloor = -80.0;

                // Once the lower bound is at or below -80 it is not extended further, and the loop
                // grows the upper bound instead. This guarantees the loop ends.
                bool moveMin = true;
                if (minScaleBoundary <= absoluteFloor)
                {
                    moveMin = false; // Lower limit reached, must expand the top
                }
                else if (minScaleBoundary > dataMin && maxScaleBoundary >= dataMax)
                {
                    moveMin = true; // Min does not cover the data, pull down
                }
                else if (maxScaleBoundary < dataMax && minScaleBoundary <= dataMin)
                {
                    moveMin = false; // Max does not cover the data, push up
                }
                else
                {
                    // When both ends cover the data, or both fail to, it grows on the side that
                    // recentres the scale on the data middle.
                    moveMin = midPt > midData;
                }

                if (moveMin) minScaleBoundary -= step;
                else maxScaleBoundary += step;
            }

            _targetMinScale = (float)minScaleBoundary;
            _targetMaxScale = (float)maxScaleBoundary;

            // The linear layout uses the plain floor and ceiling steps when they are wider. For
            // data -3..28 the circular scale is 0..30 and the linear one is -15..30.
            _targetLinearMinScale = (float)Math.Min(minScaleBoundary, floorStep);
            _targetLinearMaxScale = (float)Math.Max(maxScaleBoundary, ceilStep);

            // Generate grid values at each step within the new boundaries
            var gridTemps = new List<float>();
            // Grid values start one step above the minimum and include the maximum, with 0.01
            // tolerance for double accumulation. A scale of 0..30 with step 15 yields 15 and 30,
            // and wind 0..15 with step 5 yields 5, 10 and 15.
            for (double t = minScaleBoundary + step; t <= maxScaleBoundary + 0.01; t += step)
            {
                gridTemps.Add((float)t);
            }

            _targetGridTemps = gridTemps.ToArray();
        }

        // The old index could point past the end of the new array or at a different day.
        _hoveredIndex = -1;
        _currentAnimationTime = 0f;
        // Restarts the tween from zero even when a previous one is still running.
        _isChangeAnimationRunning = true;
        AnimationManager.Register(this); // Start animation loop
        NeedsAnimation?.Invoke();

        MarkDirty();
    }

    /// <summary>
    /// Advances both animations by deltaTime seconds. The return value tells the animation loop
    /// whether another frame is needed.
    /// </summary>
    public override bool UpdateAnimation(float deltaTime)
    {
        if (_isChangeAnimationRunning)
        {
            _currentAnimationTime += deltaTime;
            // Clamps at the full duration so Draw's progress never exceeds 1, then collapses old
            // onto target. Later frames and the next SetData then start from settled values.
            if (_currentAnimationTime >= _animationDuration)
            {
                _currentAnimationTime = _animationDuration;
                _isChangeAnimationRunning = false;

                // Animation finished, copy target to old to prepare for next change
                _oldGridTemps = _targetGridTemps;
                // The grid arrays are shared by reference here. That does not matter because
                // SetData always assigns fresh arrays.
                _oldMinScale = _targetMinScale;
                _oldMaxScale = _targetMaxScale;
                _oldLinearMinScale = _targetLinearMinScale;
                _oldLinearMaxScale = _targetLinearMaxScale;

                _oldDailyTemps = _targetDailyTemps;
            }

            MarkDirty();
        }

        if (_isLinearAnimationRunning)
        {
            // 0.5s transition for state change (2.0 * deltaTime)
            float transitionSpeed = 2.0f * deltaTime;
            // Moves the state by 2 * deltaTime, so a full switch takes 0.5 s at any frame rate.
            // The direction comes from _isLinear, so a reversal simply turns around from the
            // current value.
            if (_isLinear)
            {
                _linearState += transitionSpeed;
                if (_linearState >= 1f)
                {
                    _linearState = 1f;
                    _isLinearAnimationRunning = false;
                }
            }
            else
            {
                _linearState -= transitionSpeed;
                if (_linearState <= 0f)
                {
                    _linearState = 0f;
                    _isLinearAnimationRunning = false;
                }
            }

            // Measure depends on the state, so each frame of the morph also needs a new layout.
            NeedsLayout?.Invoke();
            MarkDirty();
        }

        // Keeps the loop alive while either animation is still running.
        return _isChangeAnimationRunning || _isLinearAnimationRunning;
    }

    /// <summary>
    /// Reports the full available width and a height that shrinks as the chart flattens. The legend
    /// allowance grows from 40 to 50 px at the same time.
    /// </summary>
    public override void Measure(SizeF availableSize)
    {
        if (!Visible)
        {
            DesiredSize = SizeF.Empty;
            return;
        }

        // Initial shape: Fit to the smaller side
        float width = availableSize.Width;
        // An unbounded or zero size falls back to a 300 px square.
        float initialDiameter = Math.Min(width, availableSize.Height);
        if (float.IsInfinity(initialDiameter) || initialDiameter <= 0) initialDiameter = 300;

        // Uses the same EaseInOutQuad easing as Draw, so the size and the drawing change at the
        // same pace.
        float t = Helpers.ApplyEasing(_linearState, EasingType.EaseInOutQuad);

        // Interpolate diameter
        // Linear is shorter, Circular is taller
        float circularRatio = 0.85f;
        float linearRatio = 0.4f;

        float circularDiameter = initialDiameter * circularRatio;
        float linearDiameter = initialDiameter * linearRatio;

        // For a 400 px square, the circular layout asks for 340 + 40 = 380 px of height and the
        // linear layout for 160 + 50 = 210 px.
        float targetDiameter = Helpers.Lerp(circularDiameter, linearDiameter, t);
        float legendExtra = Helpers.Lerp(40f,
            50f, t);
        DesiredSize = new SizeF(initialDiameter, targetDiameter + legendExtra);
    }

    /// <summary>
    /// Hidden controls keep their previous bounds.
    /// </summary>
    public override void Arrange(RectangleF finalRect)
    {
        if (!Visible) return;

        Bounds = finalRect;
        MarkDirty();
    }

    protected override void OnSizeChanged(SizeF size)
    {
        MarkDirty();
    }

    /// <summary>
    /// Computes the shared layout and the current scales once, then passes them to each layer. The
    /// later layers draw on top of the earlier ones. IsDirty is cleared only when the method
    /// reaches its end, not on the early returns.
    /// </summary>
    public override void Draw(SKCanvas canvas)
    {
        if (!Visible) return;
        if (Bounds.Width <= 0 || Bounds.Height <= 0) return;

        float width = Bounds.Width - Padding.Left - Padding.Right;
        float height = Bounds.Height - Padding.Top - Padding.Bottom;

        // Eased layout progress: 0 is fully circular and 1 is fully linear. It is passed down as
        // linearT.
        float t = Helpers.ApplyEasing(_linearState, EasingType.EaseInOutQuad);

        // Layout calculation
        float reservedHeight = LegendReserved;
        float chartHeight = height - reservedHeight;

        // The chart is centred in the content area above the reserved legend strip.
        var center = new SKPoint(Padding.Left + width / 2, Padding.Top + chartHeight / 2);

        // Updated Animation math for render 
        float contentT = _currentAnimationTime / _animationDuration;
        // Ease the transposition out
        float appliedT = _isChangeAnimationRunning ? Helpers.ApplyEasing(contentT, EasingType.EaseOutCubic) : 1f;

        // Calculate current scales (interpolate between Old and Target)
        float currentMinScale = Helpers.Lerp(_oldMinScale, _targetMinScale, appliedT);
        // Once the change tween has ended appliedT is fixed at 1, so the target scale is used
        // directly. During the tween EaseOutCubic makes the scale settle quickly.
        float currentMaxScale = Helpers.Lerp(_oldMaxScale, _targetMaxScale, appliedT);

        float currentLinearMinScale = Helpers.Lerp(_oldLinearMinScale, _targetLinearMinScale, appliedT);
        float currentLinearMaxScale = Helpers.Lerp(_oldLinearMaxScale, _targetLinearMaxScale, appliedT);

        // With no previous data, or a different number of days, the linear scale is never allowed
        // to be narrower than its target during the tween.
        if (_oldDailyTemps == null || _oldDailyTemps.Length != _targetDailyTemps?.Length)
        {
            currentLinearMinScale = Math.Min(currentLinearMinScale, _targetLinearMinScale);
            currentLinearMaxScale = Math.Max(currentLinearMaxScale, _targetLinearMaxScale);
        }

        // The circular and linear scale sets are blended by layout progress, so the rings stretch
        // smoothly into horizontal grid lines.
        currentMinScale = Helpers.Lerp(currentMinScale, currentLinearMinScale, t);
        currentMaxScale = Helpers.Lerp(currentMaxScale, currentLinearMaxScale, t);

        // 1. Draw Data
        DrawData(canvas, center, width, chartHeight, currentMinScale, currentMaxScale, appliedT, t);

        // 2. Draw Grid on top
        DrawGrid(canvas, center, width, chartHeight, currentMinScale, currentMaxScale, appliedT, t);

        // 3. Draw Labels (Month names)
        DrawLabels(canvas, center, width, chartHeight, currentMinScale, currentMaxScale, appliedT, t);

        // 4. Hover info
        if (_hoveredIndex != -1 && !_isChangeAnimationRunning && !_isLinearAnimationRunning)
        {
            // The readout shows target values, so it is drawn only once both animations have
            // stopped.
            DrawHoverInfo(canvas, center, width, chartHeight, _hoveredIndex, t);
        }

        // 5. Legend
        float spacingAdjustment = Helpers.Lerp(20f, 0f, t);
        // The precipitation ring has no value scale, so no colour legend is drawn for it.
        if (VisualizationMode != WeatherRadialMode.PrecipitationRing)
        {
            // Draw passes a yStart that starts 20 px below the chart in the circular layout and
            // moves up to the chart's bottom edge as the layout becomes linear.
            DrawLegend(canvas, width, chartHeight + spacingAdjustment + Padding.Top, t, Padding.Left);
        }

        IsDirty = false;
    }

    /// <summary>
    /// Maps a position (0..1 along the year) and a value to screen coordinates for any mix of the
    /// two layouts. In the circular layout the radius runs from 20% of the plot radius at minScale
    /// to the full plot radius at maxScale. In the linear layout x follows the position and y rises
    /// from the bottom of the plot.
    /// </summary>
    private SKPoint GetPlotPoint(float indexNormalized, float value, float minScale, float maxScale, SKPoint center,
        float width, float height, float linearT)
    {
        // -90 is Top (North)
        // Range: -90 to 270

        float margin = LabelMargin;
        float plotRadius = Math.Min(width / 2, height / 2) - margin;
        float outerRadius = plotRadius;

        // Normalised value. With plot radius 100 and scale 0..30, a value of 15 gives t = 0.5 and
        // a radius of 20 + 0.5 * 80 = 60. The value is not clamped, so values outside the scale
        // land inside the inner radius or beyond the outer one.
        float t = (value - minScale) / (maxScale - minScale);
        // Start drawing data radius at 20% of the outer radius to leave space for min labels and center identity
        float innerRadius = outerRadius * 0.2f;
        float rVal = innerRadius + t * (outerRadius - innerRadius);

        // Linear Layout calculations
        float hPadding = 20f;
        float vPadding = 5f;

        float plotHeight = height - 2 * vPadding;
        float plotWidth = width - 2 * hPadding;

        // The linear target: x spans the width less 20 px on each side, and y spans the height
        // less 5 px at top and bottom.
        float linearX = center.X - width / 2 + hPadding + indexNormalized * plotWidth;
        float linearY = center.Y + plotHeight / 2 - t * plotHeight; // Bottom-up

        // Interpolate the X center anchor for the "bottom" too
        float bottomX = center.X - width / 2 + hPadding;
        float bottomY = center.Y + plotHeight / 2 - t * plotHeight;

        // Fanning-out easing mapping
        float u = linearT;
        float fanOutFactor = 0.5f; // 50% of the index range

        // Calculate a delay based on index position. 
        // p = 0 at index 0, p = 1 at index 0.5 (180 deg)
        // delay = max(0, (u - p) / (1 - p))
        float delay = Math.Max(0f, (u - indexNormalized * fanOutFactor) / (1f - indexNormalized * fanOutFactor));
        delay = Math.Clamp(delay, 0f, 1f);
        float tt = Helpers.ApplyEasing(delay, EasingType.EaseInOutQuad);

        // Once the delay has fully eased in, the point is exactly on the linear layout and the
        // polar maths is skipped.
        if (tt < 1f)
        {
            // Synchronize the radius and center interpolations globally across circular->linear 
            // before the fan-out delay is applied to keep the tracks perfectly straight.
            float cX = Helpers.Lerp(center.X, bottomX, u);
            // The polar centre slides towards the left end of the linear baseline at the same
            // value height.
            float cY = Helpers.Lerp(center.Y, bottomY, u);
            float cR = Helpers.Lerp(rVal, outerRadius, u);

            // Angle interpolates from top (-90 deg) towards left (-180 deg)
            float phiStart = Helpers.Lerp(-90f, -180f, u);
            // The arc unrolls: its start turns from straight up (-90°) towards the left (-180°)
            // while the sweep shrinks from 360° to 0. At u = 0, position 0.25 sits at 0°, which is
            // to the right of centre.
            float angleSweep = 360f * (1f - u);
            float currentAngleDeg = phiStart + indexNormalized * angleSweep;

            float angleRad = currentAngleDeg * (float)Math.PI / 180f;
            // Polar point on the moving centre. It is then blended towards the linear point by the
            // delayed, eased factor tt.
            float polarX = cX + rVal * (float)Math.Cos(angleRad);
            float polarY = cY + rVal * (float)Math.Sin(angleRad);

            return new SKPoint(
                Helpers.Lerp(polarX, linearX, tt),
                Helpers.Lerp(polarY, linearY, tt)
            );
        }
        else
        {
            return new SKPoint(linearX, linearY);
        }
    }

    /// <summary>
    /// The same radius mapping as GetPlotPoint in the circular layout, with no layout blending.
    /// DrawGrid uses it to size label gaps and to convert pixels into value units.
    /// </summary>
    private float GetRadiusForTemp(float temp, float maxRadius, float minScale, float maxScale)
    {
        float t = (temp - minScale) / (maxScale - minScale);
        float innerRadius = maxRadius * 0.2f;
        return innerRadius + t * (maxRadius - innerRadius);
    }

    /// <summary>
    /// Draws the value rings or lines as dotted paths, with gaps where their labels sit, plus the
    /// month spokes. The t parameter is the eased change progress and is used to fade grid values
    /// in and out.
    /// </summary>
    private void DrawGrid(SKCanvas canvas, SKPoint center, float width, float height, float minScale, float maxScale, float t, float linearT)
    {
        // Shared Radial Range calculations
        float margin = LabelMargin;
        float plotRadius = Math.Min(width / 2, height / 2) - margin;

        // The precipitation ring has no value axis, so only a dotted outer circle at the plot
        // radius is drawn.
        if (VisualizationMode == WeatherRadialMode.PrecipitationRing)
        {
            float rNorm = plotRadius;
            // A zero-length dash with round caps and a 3 px gap produces a dotted line whose
            // spacing grows with LabelScale.
            using var strokePaint = new SKPaint()
            {
                Color = GridColor.WithAlpha(60),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1 * LabelScale,
                IsAntialias = true,
                StrokeCap = SKStrokeCap.Round,
                PathEffect = SKPathEffect.CreateDash(new[] { 0f, 3f * LabelScale }, 0)
            };
            canvas.DrawCircle(center, rNorm, strokePaint);
            return;
        }

        // 1. Grid Styles
        using var gridPaint = new SKPaint()
        {
            Color = GridColor.WithAlpha(60),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1 * LabelScale,
            StrokeCap = SKStrokeCap.Round,
            IsAntialias = true,
            PathEffect = SKPathEffect.CreateDash(new[] { 0f, 3f * LabelScale }, 0)
        };

        using var textPaint = new SKPaint()
        {
            Color = GridColor.WithAlpha(150),
            TextSize = 10 * LabelScale,
            Typeface = ReportStyle?.Typeface ?? StyleManager.GetTypeface(StyleManager.GetPreset(LabelFont.Default).Style),
            IsAntialias = true,
            TextAlign = SKTextAlign.Center
        };

        // The spokes use an unfaded copy of the grid paint, so they never fade with the grid
        // values.
        using var lineWhitePaint = gridPaint.Clone();

        // Union of Old and New grid temps to ensure continuity during animation, plus linear grid if needed
        var gridTempsSet = new HashSet<float>(_targetGridTemps);
        // Old and target values are drawn together so that values leaving the grid can fade out
        // while new ones fade in.
        if (_oldGridTemps != null)
        {
            foreach (var t2 in _oldGridTemps) gridTempsSet.Add(t2);
        }
        
        // Only a fully linear layout adds lines at every step across the current scale, because
        // the linear scale can extend past the circular grid values. These extra values are in
        // neither array and so get full alpha.
        if (linearT >= 1f)
        {
            float linearStep = VisualizationMode == WeatherRadialMode.Wind ? 5f : 15f;
            float start = MathF.Ceiling(minScale / linearStep) * linearStep;
            for (float t3 = start; t3 <= maxScale; t3 += linearStep)
            {
                gridTempsSet.Add(t3);
            }
        }

        const int gapSteps = 100;

        // Draw circular grid lines (with gaps)
        foreach (var temp in gridTempsSet)
        {
            // Membership is decided by exact float equality. This works because both arrays come
            // from the same step arithmetic.
            bool oldHas = _oldGridTemps != null && Array.IndexOf(_oldGridTemps, temp) >= 0;
            bool targetHas = Array.IndexOf(_targetGridTemps, temp) >= 0;

            // Values in both arrays stay solid, values only in the target fade in with t, and
            // values only in the old array fade out with 1 - t.
            float alphaMul = 1f;
            if (oldHas && targetHas) alphaMul = 1f;
            else if (targetHas) alphaMul = t;
            else if (oldHas) alphaMul = 1f - t;

            if (alphaMul <= 0.01f) continue;

            using var fadePaint = gridPaint.Clone();
            fadePaint.Color = gridPaint.Color.WithAlpha((byte)(gridPaint.Color.Alpha * alphaMul));

            string label = FormatGridLabel(temp);
            float textWidth = textPaint.MeasureText(label);
            // Ring radius used to turn the label width into a fraction of the circumference.
            float r = GetRadiusForTemp(temp, plotRadius, minScale, maxScale);
            
            // Calculate the gap as a fraction of the full circle
            float gapAngle = (textWidth + 10f * LabelScale) / (2f * MathF.PI * r) * 360f / 360f;
            
            // Gaps close as the layout becomes linear
            float globalGapCircular = Helpers.Lerp(gapAngle / 2f, 0f, linearT);
            // The gap is the label width plus 10 px, divided by the circumference. For a 20 px
            // label on a ring of radius 60 this is 30 / 377 ≈ 0.08, so the ring stops about 0.04
            // short of positions 0 and 0.5 on either side. Both gaps close to zero as linearT
            // reaches 1.
            float globalGapHalf = Helpers.Lerp(gapAngle / 2f, 0f, linearT);

            // Each ring is built as two polylines of 51 points through GetPlotPoint, so it bends
            // correctly at any point of the layout morph.
            using var path = new SKPath();

            // 0.0 to 0.5 (with gap at top)
            AddSegmentToPath(path, globalGapCircular, 0.5f - globalGapHalf, gapSteps / 2, temp, minScale, maxScale, center, width, height, linearT);

            // 0.5 to 1.0 (with gap at bottom)
            AddSegmentToPath(path, 0.5f + globalGapHalf, 1.0f - globalGapCircular, gapSteps / 2, temp, minScale, maxScale, center, width, height, linearT);

            canvas.DrawPath(path, fadePaint);

            using var textFade = textPaint.Clone();
            textFade.Color = textPaint.Color.WithAlpha((byte)(textPaint.Color.Alpha * alphaMul));

            // The label sits in the top gap (position 0). In the linear layout it moves 20 px
            // left, into the side padding, beside the line.
            var topPoint = GetPlotPoint(0f, temp, minScale, maxScale, center, width, height, linearT);
            if (linearT > 0.5f)
            {
                topPoint.X -= 20f;
                topPoint.Y += 4f;
            }
            else
            {
                topPoint.Y += 3.5f * LabelScale;
            }

            canvas.DrawText(label, topPoint.X, topPoint.Y, textFade);

            // A second copy sits in the bottom gap. It fades with the layout and is skipped from
            // 0.9 onwards, because both ends converge on the line in the linear layout.
            if (linearT < 0.9f)
            {
                using var mirrorTextPaint = textFade.Clone();
                mirrorTextPaint.Color =
                    mirrorTextPaint.Color.WithAlpha(
                        (byte)(mirrorTextPaint.Color.Alpha * (1f - linearT)));

                var bottomPoint = GetPlotPoint(0.5f, temp, minScale, maxScale, center, width, height, linearT);
                bottomPoint.Y += 3.5f * LabelScale; // Add ~half the font size to drop it cleanly below the line
                canvas.DrawText(label, bottomPoint.X, bottomPoint.Y, mirrorTextPaint);
            }
        }

        // Draw radial lines (spokes), one per month boundary
        for (int i = 0; i <= 12; i++)
        {
            // Thirteen spokes: 0 and 12 coincide in the circular layout and become the left and
            // right edges in the linear one.
            float degNorm = i / 12f;
            // Top, bottom and closing spokes pass through the label gaps, so while labels are
            // present they are split around each grid value.
            if (i == 0 || i == 6 || i == 12)
            {
                float tLabels = Helpers.Lerp(18f * LabelScale, 0f, linearT);

                // The gap size shrinks from 18 px with the layout. Once it falls below 1 px, the
                // spoke is drawn as one full line.
                if (tLabels < 1f)
                {
                    // Nearly linear: draw full lines
                    var innerPoint = GetPlotPoint(degNorm, minScale, minScale, maxScale, center, width, height, linearT);
                    var outerPoint = GetPlotPoint(degNorm, maxScale, minScale, maxScale, center, width, height, linearT);
                    canvas.DrawLine(innerPoint, outerPoint, lineWhitePaint);
                }
                else
                {
                    // Leave gaps around the grid labels
                    var intervals = gridTempsSet.ToList().OrderBy(x => x).ToList();
                    
                    // Walks the sorted grid values from the scale minimum, drawing each segment up
                    // to half a gap before the value and resuming half a gap after it.
                    float currentStart = minScale;
                    foreach (var gridTemp in intervals)
                    {
                        if (gridTemp > currentStart)
                        {
                            // Converts pixels to value units. With plot radius 100 and scale
                            // 0..30, the radius span is 80 px, so one pixel is 0.375 units and a 9
                            // px half gap is about 3.4 units.
                            var radPerValue = (maxScale - minScale) / (GetRadiusForTemp(maxScale, plotRadius, minScale, maxScale) - GetRadiusForTemp(minScale, plotRadius, minScale, maxScale));
                            var gapHalfValue = (tLabels / 2) * radPerValue;

                            float segmentEnd = gridTemp;
                            float actualEnd = segmentEnd - gapHalfValue;
                            
                            if (actualEnd > currentStart)
                            {
                                var p1 = GetPlotPoint(degNorm, currentStart, minScale, maxScale, center, width, height, linearT);
                                var p2 = GetPlotPoint(degNorm, actualEnd, minScale, maxScale, center, width, height, linearT);
                                canvas.DrawLine(p1, p2, lineWhitePaint);
                            }
                            // Values closer together than a gap leave no segment between them,
                            // because actualEnd then falls at or before currentStart.
                            currentStart = segmentEnd + gapHalfValue;
                        }
                    }

                    // The remaining stretch above the last grid value up to the scale maximum.
                    if (currentStart < maxScale)
                    {
                        var finalP1 = GetPlotPoint(degNorm, currentStart, minScale, maxScale, center, width, height, linearT);
                        var finalP2 = GetPlotPoint(degNorm, maxScale, minScale, maxScale, center, width, height, linearT);
                        canvas.DrawLine(finalP1, finalP2, lineWhitePaint);
                    }
                }
            }
            else
            {
                // Spokes for the other months run from the minimum ring to the maximum ring. The
                // grid spokes always divide the year into twelve, whatever the number of data
                // entries.
                var innerPoint = GetPlotPoint(degNorm, minScale, minScale, maxScale, center, width, height, linearT);
                var outerPoint = GetPlotPoint(degNorm, maxScale, minScale, maxScale, center, width, height, linearT);
                canvas.DrawLine(innerPoint, outerPoint, lineWhitePaint);
            }
        }
    }

    /// <summary>
    /// Appends a polyline of steps + 1 points of constant value between two year positions. It
    /// starts a new subpath, so the two halves of a ring are not joined.
    /// </summary>
    private void AddSegmentToPath(SKPath path, float startPct, float endPct, int steps, float val,
        float minScale, float maxScale, SKPoint center, float width, float height, float linearT)
    {
        // An inverted range, which happens when the gap exceeds the half circle, adds nothing.
        if (startPct > endPct) return;

        for (int s = 0; s <= steps; s++)
        {
            // Evenly spaces the samples between the two positions. The first sample becomes MoveTo
            // and the rest become LineTo.
            float pLocal = (float)s / steps;
            float pGlobal = startPct + pLocal * (endPct - startPct);

            var pt = GetPlotPoint(pGlobal, val, minScale, maxScale, center, width, height, linearT);
            if (s == 0) path.MoveTo(pt);
            else path.LineTo(pt);
        }
    }

    /// <summary>
    /// Draws the twelve month names. Names on arcs just outside the plot fade out towards the
    /// linear layout, and names under the timeline fade in.
    /// </summary>
    private void DrawLabels(SKCanvas canvas, SKPoint center, float width, float height, float minScale, float maxScale,
        float t, float linearT)
    {
        string[] months = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };

        // Font size
        float fontSize = 10f * LabelScale;

        //compute arc gap by pixels at largest radius
        float margin = LabelMargin;
        float plotRadius = Math.Min(width / 2, height / 2) - margin;
        float radMargin = 8f * LabelScale;
        // Arc labels sit 8 px (scaled) beyond the outermost ring.
        float labelRadius = plotRadius + radMargin; // Add some padding
        
        float hPadding = 20f;
        float plotWidth = width - 2 * hPadding;

        using var font = new SKFont(ReportStyle?.Typeface ?? StyleManager.GetTypeface(StyleManager.GetPreset(LabelFont.Default).Style), fontSize)
        {
            Subpixel = true,
            Hinting = SKFontHinting.Slight,
            Edging = SKFontEdging.Antialias
        };

        float mayWidth = font.MeasureText("May");
        float margX = 4f;
        // Every month is labelled under the timeline if a twelfth of the plot width fits "May"
        // plus 4 px. Otherwise only every other month, starting with January, is labelled.
        int skip = plotWidth / 12f >= mayWidth + margX ? 1 : 2;

        using var paint = new SKPaint
        {
            Color = GridColor.WithAlpha(150),
            IsAntialias = true,
            Style = SKPaintStyle.Fill
        };

        for (int i = 0; i < 12; i++)
        {
            string text = months[i];

            // Linear Position: Normalized index at the middle of the month
            float linearIndexNormalized = (i + 0.5f) / 12f;
            if (linearIndexNormalized >= 1f) linearIndexNormalized -= 1f;

            // Circular Angle: -90 at the top (Jan), 30 degrees per month, centered on the month
            float angleDeg = linearIndexNormalized * 360f - 90f;

            // Track vertical angle: 0 = Top (North), 180 = Bottom (South)
            float trackAngle = (angleDeg + 360) % 360;

            // Radial labels: visible in circular mode, hidden in Linear
            if (linearT < 0.99f)
            {
                // The arc spans the text width as an angle, plus 10%, so the glyphs do not run off
                // the end of the arc.
                float textWidth = font.MeasureText(text);
                // Tighter angular sampling to prevent acute fallback on sharp arcs
                float sweepAngle = (textWidth / (2 * MathF.PI * labelRadius)) * 360f * 1.1f;

                using var path = new SKPath();

                // Angles between 0° and 180° are below the centre in Y-down space, which covers
                // April (15°) through September (165°). There the arc is traced backwards on a
                // slightly larger circle so the text reads upright and clears the ring.
                bool isTextOnBottomHalf = trackAngle > 0 && trackAngle < 180;
                float hOffset = 0; // Initializer, will be set in if/else
                float vOffset = 0;

                if (isTextOnBottomHalf)
                {
                    // Bottom half: Add a visual gap by enlarging the radius and sweeping the other way
                    float visualRadius = labelRadius + fontSize;
                    var rect = SKRect.Create(center.X - visualRadius, center.Y - visualRadius,
                        visualRadius * 2, visualRadius * 2);
                    // In Skia Y-down, Clockwise is Positive Sweep
                    // So we go from (angle + sweep/2) to (angle - sweep/2) with negative sweepAngle
                    path.AddArc(rect, angleDeg + sweepAngle / 2, -sweepAngle);

                    // Centres the text on its arc by subtracting the text width from the arc
                    // length and halving. In the top half the arc is 1.1 times the text width, so
                    // the offset is 5% of the text width.
                    hOffset = ((float)(Math.PI * visualRadius * (sweepAngle / 180f)) - textWidth) / 2.0f;

                    // Nudge inward. Negative Y pulls UP (toward center)
                    vOffset = -fontSize * 0.2f;
                }
                else
                {
                    // Top half: Standard order
                    var rect = SKRect.Create(center.X - labelRadius, center.Y - labelRadius,
                        labelRadius * 2,
                        labelRadius * 2);
                    // Go from (angle - sweep/2) to (angle + sweep/2) with positive sweepAngle
                    path.AddArc(rect, angleDeg - sweepAngle / 2, sweepAngle);

                    hOffset = ((float)(Math.PI * labelRadius * (sweepAngle / 180f)) - textWidth) / 2.0f;
                }


                // Arc labels fade from alpha 150 to 0 over the layout morph.
                paint.Color = GridColor.WithAlpha((byte)Helpers.Lerp(150, 0, linearT));
                // Standard DrawTextOnPath aligns baseline to the path.
                // Use measure results to correctly center and rotate.
                canvas.DrawTextOnPath(text, path, hOffset, vOffset, font, paint);
            }

            // The month names below the linear plot
            if (linearT > 0.01f)
            {
                // Timeline labels are placed at the scale minimum in the fully linear geometry and
                // dropped 19 px below the baseline.
                if (i % skip == 0)
                {
                    float currentLinearExaggeration = minScale;

                    var phPoint = GetPlotPoint(linearIndexNormalized, currentLinearExaggeration, minScale, maxScale,
                        center, width, height, 1.0f);
                    float VOffset = 15.0f;
                    phPoint.Y += VOffset;

                    paint.Color = GridColor.WithAlpha((byte)Helpers.Lerp(0, 150, linearT));
                    paint.TextAlign = SKTextAlign.Center;
                    paint.TextSize = fontSize;
                    canvas.DrawText(text, phPoint.X, phPoint.Y + 4f, paint);
                }
            }
        }
    }

    private void DrawHoverInfo(SKCanvas canvas, SKPoint center, float width, float height, int index, float linearT)
    {
        // Writes a readout for one day at the centre of the circle, or at the lower left under the
        // timeline. It uses target values, not interpolated ones.
        if (_targetDailyTemps == null || index < 0 || index >= _targetDailyTemps.Length) return;

        var val = _targetDailyTemps[index];
        SKPoint drawPoint = center;

        // In Linear mode, move the info to the left (below the chart)
        if (linearT > 0.5f)
        {
            // Left inset and plot height match GetPlotPoint's linear padding. The extra 35 px
            // moves the text below the baseline.
            const float rightOffset = 20f;
            const float vPadding = 5f;
            float legendOffset = 35f;

            float plotHeight = height - 2 * vPadding;

            float x = center.X - width / 2 + rightOffset;
            float y = center.Y + plotHeight / 2 + legendOffset;
            drawPoint = new SKPoint(x, y);
        }

        var typeface =
            ReportStyle?.Typeface ?? StyleManager.GetTypeface(StyleManager.GetPreset(LabelFont.Default).Style);
        var textColor = GridColor.WithAlpha(150);

        // Wind mode shows the maximum speed and one of four compass names. The quadrants match
        // GetColorForWind.
        if (VisualizationMode == WeatherRadialMode.Wind)
        {
            string speedStr = FormatWindSpeed(val.Max);
            // Normalises negative or oversized angles. For example -30 becomes 330, which falls in
            // North.
            float dir = val.Direction % 360;
            if (dir < 0) dir += 360;

            string compass = "North";
            if (dir >= 45 && dir < 135) compass = "East";
            else if (dir >= 135 && dir < 225) compass = "South";
            else if (dir >= 225 && dir < 315) compass = "West";

            using var textPaint = new SKPaint
            {
                TextSize = 10,
                Color = textColor,
                IsAntialias = true,
                TextAlign = linearT > 0.5f ? SKTextAlign.Left : SKTextAlign.Center,
                Typeface = typeface
            };

            // The linear layout uses one left-aligned line. The circular layout uses two centred
            // lines straddling the centre.
            if (linearT > 0.5f)
            {
                // Horizontal layout: "0.0 m/s North" (baseline on one line)
                canvas.DrawText(speedStr + " " + compass, drawPoint.X, drawPoint.Y, textPaint);
            }
            else
            {
                // Circular layout: centered on separate lines (value above, direction below)
                var textY = drawPoint.Y - 2;
                canvas.DrawText(speedStr, drawPoint.X, textY, textPaint);

                var textYNext = drawPoint.Y + 10;
                canvas.DrawText(compass, drawPoint.X, textYNext, textPaint);
            }
        }
        else
        {
            // Temperature and PrecipitationRing modes show precipitation plus the Min–Max range,
            // formatted in the chosen units.
            string precipitationStr = FormatPrecipitation(val.Precipitation);

            using var precipitationPaint = new SKPaint
            {
                TextSize = 10,
                Color = textColor,
                IsAntialias = true,
                TextAlign = linearT > 0.5f ? SKTextAlign.Left : SKTextAlign.Center,
                Typeface = typeface
            };

            string rangeStr =
                $"{FormatTemperatureValue(val.Min)} – {FormatTemperatureValue(val.Max)}";

            using var rangePaint = new SKPaint
            {
                TextSize = 10,
                Color = textColor,
                IsAntialias = true,
                TextAlign = linearT > 0.5f ? SKTextAlign.Left : SKTextAlign.Center,
                Typeface = typeface
            };

            if (linearT > 0.5f)
            {
                // Linear layout: Precipitation left, then the temperature range
                canvas.DrawText(precipitationStr, drawPoint.X, drawPoint.Y, precipitationPaint);

                // The range follows the precipitation text with a 10 px gap.
                var precWidth = precipitationPaint.MeasureText(precipitationStr);
                canvas.DrawText(rangeStr, drawPoint.X + precWidth + 10f, drawPoint.Y, rangePaint);
            }
            else
            {
                // Circular layout: centered on separate lines
                const float gap = 10f;
                var doubledFontSize = 5f;
                var precipitationY = drawPoint.Y - doubledFontSize / 2;
                var rangeY = drawPoint.Y + doubledFontSize / 2 + gap;

                canvas.DrawText(precipitationStr, drawPoint.X, precipitationY, precipitationPaint);

                // The centred range is nudged right by half the width of Unit.
                float cw = rangePaint.MeasureText(Unit);
                canvas.DrawText(rangeStr, drawPoint.X + cw / 2, rangeY, rangePaint);
            }
        }
    }

    /// <summary>
    /// Draws one bar per entry from Min to Max, blending old and target values by contentT. In
    /// Temperature mode it first draws rain dots. In PrecipitationRing mode it hands off entirely
    /// to DrawPrecipitationRing.
    /// </summary>
    private void DrawData(SKCanvas canvas, SKPoint center, float width, float height, float minScale, float maxScale,
        float contentT, float linearT)
    {
        if (_targetDailyTemps == null || _targetDailyTemps.Length == 0) return;

        using var barPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = StrokeWidth,
            StrokeCap = SKStrokeCap.Butt,
            IsAntialias = true
        };

        int count = _targetDailyTemps.Length;

        if (VisualizationMode == WeatherRadialMode.PrecipitationRing)
        {
            DrawPrecipitationRing(canvas, center, width, height, contentT);
            return;
        }

        // 1. Precipitation Backgrounds (Only in Temperature mode)
        if (VisualizationMode != WeatherRadialMode.Wind && _showPrecipitation)
        {
            using var dropPaint = new SKPaint
            {
                Style = SKPaintStyle.Fill,
                Color = SKColor.Parse("#AEC6CF").WithAlpha(80), // Rain tint
                IsAntialias = true
            };

            // Rain dots come first so the bars are drawn over them.
            for (int i = 0; i < count; i++)
            {
                var val = _targetDailyTemps[i];
                float targetPrecip = val.Precipitation;
                // Days that have an old counterpart are tweened. New days appear at their target
                // value at once.
                if (_oldDailyTemps != null && i < _oldDailyTemps.Length)
                {
                    targetPrecip = Helpers.Lerp(_oldDailyTemps[i].Precipitation, val.Precipitation, contentT);
                }

                // Days with under 0.1 of precipitation draw no dot.
                if (targetPrecip > 0.1f)
                {
                    // Center of rain segment should be at Max Temp
                    float targetMax = val.Max;
                    if (_oldDailyTemps != null && i < _oldDailyTemps.Length)
                    {
                        targetMax = Helpers.Lerp(_oldDailyTemps[i].Max, val.Max, contentT);
                    }

                    // Each entry gets an equal share of the year, so 30 and 31 entries give
                    // slightly different positions and the tween only moves values, not slots.
                    float indexNormalized = (float)i / count;
                    var point = GetPlotPoint(indexNormalized, targetMax, minScale, maxScale, center, width, height, linearT);

                    // Radius based on precipitation
                    float dropRadius = targetPrecip * 0.8f * VisualWeightScale; // Scale factor
                    // The dot radius is 0.8 px per unit of precipitation, clamped to 1–15 px, all
                    // scaled by VisualWeightScale. For example 5 mm gives 4 px and 25 mm is capped
                    // at 15 px.
                    if (dropRadius > 15f * VisualWeightScale)
                        dropRadius = 15f * VisualWeightScale; // Cap

                    if (dropRadius < 1f * VisualWeightScale)
                        dropRadius = 1f * VisualWeightScale; // Min visibility

                    canvas.DrawCircle(point, dropRadius, dropPaint);
                }
            }
        }

        // 2. Data Lines (Temperature range or Wind)
        for (int i = 0; i < count; i++)
        {
            var val = _targetDailyTemps[i];

            float targetStart = val.Min;
            float targetEnd = val.Max;

            // Interpolate
            if (_oldDailyTemps != null && i < _oldDailyTemps.Length)
            {
                var old = _oldDailyTemps[i];
                targetStart = Helpers.Lerp(old.Min, val.Min, contentT);
                targetEnd = Helpers.Lerp(old.Max, val.Max, contentT);
            }

            // Calculate Normalized Index for this slot
            // i is index 0..count-1.
            // If count is dynamic (30 vs 31), i/count gives slightly different normalized pos.
            // The slot positions stay fixed; only the values (radius) are interpolated.

            float indexNormalized = (float)i / count;

            // Both ends of the bar share the same year position, so the bar runs along a spoke in
            // the circular layout and straight up in the linear one.
            var pStart = GetPlotPoint(indexNormalized, targetStart, minScale, maxScale, center, width, height, linearT);
            var pEnd = GetPlotPoint(indexNormalized, targetEnd, minScale, maxScale, center, width, height, linearT);

            // Draw Line
            barPaint.StrokeWidth = Math.Max(0.5f, StrokeWidth * 0.5f * VisualWeightScale);

            // Wind bars take a flat colour from the day's target direction. That colour is not
            // tweened.
            if (VisualizationMode == WeatherRadialMode.Wind)
            {
                barPaint.Color = GetColorForWind(val.Direction);
                canvas.DrawLine(pStart, pEnd, barPaint);
            }
            else
            {
                // Gradient for line
                var gradStart = GetPlotPoint(indexNormalized, TemperatureStops[0].Value,
                    minScale, maxScale, center, width, height, linearT);
                var gradEnd = GetPlotPoint(indexNormalized, TemperatureStops[^1].Value,
                    minScale, maxScale, center, width, height, linearT);

                // The gradient runs along the bar's own axis from the point for -10 to the point
                // for 40. A bar's colours therefore show absolute temperature, whatever part of
                // the scale it covers, and the ends clamp beyond the stops.
                using var lineShader =
                    SKShader.CreateLinearGradient(gradStart, gradEnd, TemperatureColors, TemperaturePositions,
                        SKShaderTileMode.Clamp);
                // Opaque white gives the paint full alpha while the shader supplies the colour.
                barPaint.Color = SKColors.White;
                barPaint.Shader = lineShader;
                canvas.DrawLine(pStart, pEnd, barPaint);
                // Clearing the shader matters because the paint is reused, and the next bar would
                // otherwise keep this one's gradient.
                barPaint.Shader = null;
            }
        }
    }

    /// <summary>
    /// Draws a faint circle at 62% of the plot radius with one dot per day at that day's angle. Dot
    /// size is relative to the largest target precipitation. This mode ignores the layout morph.
    /// </summary>
    private void DrawPrecipitationRing(SKCanvas canvas, SKPoint center, float width, float height, float contentT)
    {
        if (_targetDailyTemps == null || _targetDailyTemps.Length == 0) return;
        int count = _targetDailyTemps.Length;

        float margin = LabelMargin;
        float plotRadius = Math.Min(width / 2, height / 2) - margin;
        float baseRadius = plotRadius * 0.62f; // ring radius
        
        using var firstPaint = new SKPaint()
        {
            Style = SKPaintStyle.Stroke,
            Color = GridColor.WithAlpha(45),
            StrokeWidth = 1 * LabelScale,
            IsAntialias = true
        };
        canvas.DrawCircle(center, baseRadius, firstPaint);

        // The largest target value sets the scale for dot sizes. It is not tweened, while the
        // per-day values are.
        float maxPrecip = 0f;
        for (int i = 0; i < count; i++)
        {
            if (_targetDailyTemps[i].Precipitation > maxPrecip) maxPrecip = _targetDailyTemps[i].Precipitation;
        }

        // With no rain anywhere only the base circle is drawn, which also avoids a division by
        // zero below.
        if (maxPrecip <= 0) return;

        float maxDropRadius = plotRadius * 0.16f; // smaller drops fit the ring scale
        float minDropRadius = 1.5f;

        using var dropPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            Color = SKColor.Parse("#5B9BD5").WithAlpha(150),
            IsAntialias = true
        };

        for (int i = 0; i < count; i++)
        {
            float targetPrecip = _targetDailyTemps[i].Precipitation;
            if (_oldDailyTemps != null && i < _oldDailyTemps.Length)
            {
                targetPrecip = Helpers.Lerp(_oldDailyTemps[i].Precipitation, _targetDailyTemps[i].Precipitation, contentT);
            }

            if (targetPrecip <= 0.1f) continue;

            float indexNormalized = (float)i / count;
            // Same angle convention as the circular layout: position 0 straight up, increasing
            // clockwise.
            float angle = (-90f + indexNormalized * 360f) * (float)(Math.PI / 180f);

            float x = center.X + baseRadius * (float)Math.Cos(angle);
            float y = center.Y + baseRadius * (float)Math.Sin(angle);

            // Sizes range from 1.5 px to 16% of the plot radius. With plot radius 100, a day at
            // half the maximum gets 1.5 + 0.5 * 14.5 = 8.75 px.
            float ratio = Math.Clamp(targetPrecip / maxPrecip, 0f, 1f);
            float dropRadius = minDropRadius + ratio * (maxDropRadius - minDropRadius);

            canvas.DrawCircle(x, y, dropRadius, dropPaint);
        }
    }

    /// <summary>
    /// Buckets a direction into four 90° quadrants centred on north, east, south and west.
    /// DrawLegend repeats these colours in the same order.
    /// </summary>
    private SKColor GetColorForWind(float direction)
    {
        // Wraps into 0..360, so 370 becomes 10 (North) and -100 becomes 260 (West).
        float dir = direction % 360;
        if (dir < 0) dir += 360;

        // 4 quadrants: N (light blue), E (medium), S (darker), W (darkest)
        if (dir >= 315 || dir < 45) return SKColor.Parse("#90CAF9"); // N - Light Blue
        if (dir >= 45 && dir < 135) return SKColor.Parse("#42A5F5"); // E - Medium Blue
        if (dir >= 135 && dir < 225) return SKColor.Parse("#1976D2"); // S - Darker Blue
        return SKColor.Parse("#0D47A1"); // W - Darkest Blue
    }

    /// <summary>
    /// Draws either a four-colour direction key (Wind) or a gradient bar covering the temperature
    /// stops, with values underneath. Rounded caps are applied only to the outermost pieces.
    /// </summary>
    private void DrawLegend(SKCanvas canvas, float contentWidth, float yStart, float linearT, float paddingLeft)
    {
        // Layout Constants
        float scaledLS = _labelScale;
        const float baseRectHeight = 4f;
        float rectHeight = baseRectHeight * scaledLS;
        // The legend moves down 5 px (scaled) in the circular layout and 35 px in the linear one.
        float startY = yStart +
                       Helpers.Lerp(5f * scaledLS, 35f, linearT);
        float textOffset = rectHeight + 10f * scaledLS;
        float textPadding = 7f * scaledLS;

        using var paint = new SKPaint();
        paint.IsAntialias = true;
        paint.Style = SKPaintStyle.Fill;

        using var textPaint = new SKPaint
        {
            IsAntialias = true,
            TextSize = 9 * scaledLS,
            Color = GridColor.WithAlpha(180),
            Typeface = ReportStyle?.Typeface ?? StyleManager.GetTypeface(StyleManager.GetPreset(LabelFont.Default).Style)
        };
        string unitStr = UseImperialUnits ? "°F" : "°C";

        // Normally 90% of the width, centred. At larger label scales it is narrowed so the unit
        // text after the right end still fits.
        var legendWidth = contentWidth * 0.9f;
        if (scaledLS > 1f && VisualizationMode != WeatherRadialMode.Wind)
        {
            var unitWidth = textPaint.MeasureText(unitStr);
            legendWidth = Math.Min(legendWidth, contentWidth - 2 * (textPadding + unitWidth));
        }

        var legendStartX = paddingLeft + (contentWidth - legendWidth) / 2;

        // A report style overrides position, width and bar height with its own bounds and uses a
        // fixed 36 px gap to the text.
        if (ReportStyle != null)
        {
            var legend = ReportChartStyle.LegendBounds(new SKRect(
                Padding.Left,
                Padding.Top,
                Bounds.Width - Padding.Right,
                Bounds.Height - Padding.Bottom));
            legendStartX = legend.Left;
            legendWidth = legend.Width;
            startY = legend.Top;
            rectHeight = legend.Height;
            textOffset = rectHeight + 36f;
        }

        if (VisualizationMode == WeatherRadialMode.Wind)
        {
            string[] labels = { "North", "East", "South", "West" };
            SKColor[] colors =
            {
                SKColor.Parse("#90CAF9"), SKColor.Parse("#42A5F5"), SKColor.Parse("#1976D2"), SKColor.Parse("#0D47A1")
            };

            // Four equal boxes, each labelled at its left edge.
            float boxWidth = legendWidth / 4;

            for (int i = 0; i < 4; i++)
            {
                float x = legendStartX + i * boxWidth;

                paint.Shader = null;
                paint.Color = colors[i];

                // Rounded only on left/right ends
                var rect = SKRect.Create(x, startY, boxWidth, rectHeight);

                // SetRectRadii takes corners in the order upper-left, upper-right, lower-right,
                // lower-left. The first box rounds its left corners and the last box rounds its
                // right corners.
                if (i == 0 || i == 3)
                {
                    using var path = new SKPath();
                    var roundRect = new SKRoundRect();
                    float r = rectHeight / 2;

                    if (i == 0)
                        roundRect.SetRectRadii(rect,
                            new[] { new SKPoint(r, r), new SKPoint(0, 0), new SKPoint(0, 0), new SKPoint(r, r) });
                    else
                        roundRect.SetRectRadii(rect,
                            new[] { new SKPoint(0, 0), new SKPoint(r, r), new SKPoint(r, r), new SKPoint(0, 0) });

                    path.AddRoundRect(roundRect);
                    canvas.DrawPath(path, paint);
                }
                else
                {
                    canvas.DrawRect(rect, paint);
                }

                // Text at the box's left edge
                canvas.DrawText(labels[i], x, startY + textOffset, textPaint);
            }

            return;
        }

        // Temperature range
        var totalRange = TemperatureStops[^1].Value - TemperatureStops[0].Value;
        // Pixels per degree, so each segment's width is proportional to its value span. With 50
        // degrees between -10 and 40, each 10° segment takes a fifth of the width.
        var pixelsPerValue = legendWidth / totalRange;

        for (var i = 0; i < TemperatureStops.Length - 1; i++)
        {
            var value0 = TemperatureStops[i].Value;
            var value1 = TemperatureStops[i + 1].Value;

            var color0 = TemperatureStops[i].Color;
            var color1 = TemperatureStops[i + 1].Color;

            // Each segment draws its own two-colour gradient. Together the segments reproduce the
            // TemperatureStops ramp.
            var segmentWidth = (value1 - value0) * pixelsPerValue;
            var currentX = legendStartX + (value0 - TemperatureStops[0].Value) * pixelsPerValue;

            using var shader = SKShader.CreateLinearGradient(
                new SKPoint(currentX, startY),
                new SKPoint(currentX + segmentWidth, startY),
                new[] { color0, color1 },
                null,
                SKShaderTileMode.Clamp);

            paint.Shader = shader;

            var rect = SKRect.Create(currentX, startY, segmentWidth, rectHeight);
            
            // Only the first and last segments get rounded outer ends, in the same corner order as
            // the wind boxes.
            if (i == 0 || i == TemperatureStops.Length - 2)
            {
                using var path = new SKPath();
                var roundRect = new SKRoundRect();
                float r = rectHeight / 2;
                
                if (i == 0)
                    roundRect.SetRectRadii(rect, new[] { new SKPoint(r, r), new SKPoint(0, 0), new SKPoint(0, 0), new SKPoint(r, r) });
                else
                    roundRect.SetRectRadii(rect, new[] { new SKPoint(0, 0), new SKPoint(r, r), new SKPoint(r, r), new SKPoint(0, 0) });
                
                path.AddRoundRect(roundRect);
                canvas.DrawPath(path, paint);
            }
            else
            {
                canvas.DrawRect(rect, paint);
            }

            // Text
            canvas.DrawText(FormatLegendTemperature(value0), currentX, startY + textOffset, textPaint);
        }

        // Each segment labels its starting value. The final stop is labelled separately,
        // right-aligned to the end, and followed by the unit. In °F the labels read 14, 32, 50,
        // 68, 86 and 104.
        var lastValue = TemperatureStops[^1].Value;
        var endX = legendStartX + legendWidth;
        var endText = FormatLegendTemperature(lastValue);
        canvas.DrawText(endText, endX - textPaint.MeasureText(endText), startY + textOffset, textPaint);
        canvas.DrawText(unitStr, endX + textPadding, startY + textOffset, textPaint);
    }

    /// <summary>
    /// Grid labels use the active mode's units, so wind rings read "5.0 m/s" and temperature rings
    /// read "15°C".
    /// </summary>
    private string FormatGridLabel(float value)
    {
        return VisualizationMode == WeatherRadialMode.Wind
            ? FormatWindSpeed(value)
            : FormatTemperatureValue(value);
    }

    /// <summary>
    /// Rounds to whole degrees. For example 15 °C formats as "15°C", or "59°F" in imperial units.
    /// </summary>
    private string FormatTemperatureValue(float celsius)
    {
        if (!UseImperialUnits)
            return $"{celsius:F0}°C";

        return $"{CelsiusToFahrenheit(celsius):F0}°F";
    }

    /// <summary>
    /// Same conversion without the unit suffix, because the legend prints the unit once at its end.
    /// </summary>
    private string FormatLegendTemperature(float celsius)
    {
        var value = UseImperialUnits ? CelsiusToFahrenheit(celsius) : celsius;
        return $"{value:F0}";
    }

    /// <summary>
    /// One decimal place. 5 m/s becomes "5.0 m/s", or 11.18 → "11.2 mph".
    /// </summary>
    private string FormatWindSpeed(float metersPerSecond)
    {
        return UseImperialUnits
            ? $"{metersPerSecond * MetersPerSecondToMilesPerHour:F1} mph"
            : $"{metersPerSecond:F1} m/s";
    }

    /// <summary>
    /// Whole millimetres, or two decimals in inches. 12.7 mm gives "0.50 in".
    /// </summary>
    private string FormatPrecipitation(float millimeters)
    {
        return UseImperialUnits
            ? $"{millimeters * MillimetersToInches:F2} in"
            : $"{millimeters:F0} mm";
    }

    private static float CelsiusToFahrenheit(float celsius) => celsius * 9f / 5f + 32f;

    /// <summary>
    /// One entry per day as stored by SetData. Min and Max are °C, or 0 and wind speed in m/s in
    /// Wind mode. Direction is 0 in Temperature mode.
    /// </summary>
    private struct DailyVizData
    {
        public float Min;
        public float Max;
        public float Precipitation;
        public float Direction;
    }
}
