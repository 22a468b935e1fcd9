/*
 * Draws a year of hourly values as one dot per value, either on rings around a centre or on a
 * day-by-hour grid, and animates between the two layouts. SetData stores the flat array and its
 * min and max. Draw splits each index into a day and an hour, scales the value to 0..1 according
 * to the mode, gets a position from GetPlotPoint and picks a size and colour. The raw layout
 * progress _linearState is moved by SetLinearMode and UpdateAnimation, then eased and read by
 * Measure, Draw and both label painters, so size, dots and labels change together.
 */
using System;
using System.Drawing;
using SkiaSharp;
using syrarix.UI.Core.Common;

namespace syrarix.UI.Core.Controls
{
    /// <summary>
    /// Yearly dot-matrix (365 days x 24 hours) visualization.
    /// Days run clockwise starting from the top; hours run from the inner radius to the outer radius.
    /// Can unwind into a linear day-by-hour layout.
    /// Has a configurable inner radius to leave out the 0..ratio range.
    /// </summary>
    public class YearlyDotRadial : Control
    {
        /// <summary>
        /// Flat hourly values, indexed as day * 24 + hour; only the first 8760 are drawn, and null
        /// means Draw paints nothing.
        /// </summary>
        private float[] _data;
        /// <summary>
        /// Optional array parallel to _data; indices past its end, or a null array, give a
        /// direction of 0.
        /// </summary>
        private float[] _directions;
        /// <summary>
        /// Set by SetData, but only the default mode's normalisation reads this range.
        /// </summary>
        private float _minValue;
        private float _maxValue;

        private YearlyDotRadialMode _visualizationMode;
        public YearlyDotRadialMode VisualizationMode
        {
            get => _visualizationMode;
            set
            {
                if (_visualizationMode != value)
                {
                    _visualizationMode = value;
                    // Marks the control dirty only on a real change, so setting the same mode
                    // again causes no redraw.
                    MarkDirty();
                }
            }
        }

        // Inner radius ratio (0.0 to 1.0). E.g. 0.2 means inner radius is 20% of outer radius
        public float InnerRadiusRatio { get; set; } = 0.2f;

        public float DotRadiusMin { get; set; } = 0.25f;

        public float DotRadiusMax { get; set; } = 1.0f;
        
        public SKColor LabelColor { get; set; } = SKColors.Gray;

        /// <summary>
        /// Raw layout progress from 0 (radial) to 1 (linear); it is eased before any layout use.
        /// </summary>
        private float _linearState;
        private bool _isLinearAnimationRunning;
        /// <summary>
        /// Target layout; while the animation runs, _linearState still lags behind it.
        /// </summary>
        private bool _isLinear;
        public bool IsLinear
        {
            get => _isLinear;
            // The setter always animates; call SetLinearMode with false to jump straight to the
            // end state.
            set => SetLinearMode(value, true);
        }

        public void SetLinearMode(bool isLinear, bool animate = true)
        {
            // Returns early only when the target and the progress already match, so a call made
            // during a transition toward the same target still snaps or restarts it.
            if (_isLinear == isLinear && _linearState == (isLinear ? 1.0f : 0.0f)) return;

            _isLinear = isLinear;
            if (animate)
            {
                _isLinearAnimationRunning = true;
                // Registration with AnimationManager is what gets UpdateAnimation called each
                // frame until it returns false.
                AnimationManager.Register(this);
                NeedsAnimation?.Invoke();
            }
            else
            {
                _isLinearAnimationRunning = false;
                // Snaps at once and asks for layout, because Measure's size depends on this state.
                _linearState = isLinear ? 1.0f : 0.0f;
                NeedsLayout?.Invoke();
            }
            MarkDirty();
        }

        public YearlyDotRadial()
        {
        }

        public void SetData(float[] data, float[] directions = null)
        {
            // Null or empty input clears both arrays, and Draw then returns early.
            if (data == null || data.Length == 0)
            {
                _data = null;
                _directions = null;
            }
            else
            {
                _data = data;
                _directions = directions;
                // Sentinels, so the first value sets both the min and the max.
                _minValue = float.MaxValue;
                _maxValue = float.MinValue;
                foreach (var v in data)
                {
                    if (v < _minValue) _minValue = v;
                    if (v > _maxValue) _maxValue = v;
                }

                // Guards flat data against a zero divisor in Draw: if every value is 5, the range
                // becomes 0..1 and 5 clamps to t = 1.
                if (Math.Abs(_maxValue - _minValue) < 0.0001f)
                {
                    _minValue = 0;
                    _maxValue = 1;
                }
            }
            MarkDirty();
        }

        public override bool UpdateAnimation(float deltaTime)
        {
            if (_isLinearAnimationRunning)
            {
                // At 2 units per second a full transition takes 0.5 s in either direction; at
                // deltaTime 0.016 the step is 0.032, about 16 frames.
                float speed = 2.0f * deltaTime;
                // The direction follows the current target, so a reversal mid-way continues from
                // the present progress.
                if (_isLinear)
                {
                    _linearState += speed;
                    if (_linearState >= 1.0f)
                    {
                        _linearState = 1.0f;
                        _isLinearAnimationRunning = false;
                    }
                }
                else
                {
                    _linearState -= speed;
                    if (_linearState <= 0.0f)
                    {
                        _linearState = 0.0f;
                        _isLinearAnimationRunning = false;
                    }
                }
                
                // Force relayout since height will be changing
                NeedsLayout?.Invoke();
                MarkDirty();
                // Returning true keeps the animation ticking; once the end is reached, the next
                // call returns false.
                return true;
            }
            return false;
        }

        public override void Measure(SizeF availableSize)
        {
            if (!Visible)
            {
                DesiredSize = SizeF.Empty;
                return;
            }

            // Uses the smaller side, so the radial layout is square; infinite or non-positive
            // space falls back to 300.
            float width = Math.Min(availableSize.Width, availableSize.Height);
            
            // Square-ish but extra height for text + Padding
            if (float.IsInfinity(width) || width <= 0)
                width = 300;

            // Eased the same way as in Draw, so the measured size matches what gets drawn.
            float linearT = Helpers.ApplyEasing(_linearState, EasingType.EaseInOutQuad);

            float radialWidth = width;
            // For an available size of 400x300, width is 300 and the linear width is min(400, 525)
            // = 400; at linearT 1 the height is 400 * 24/365 + 60 ≈ 86.3.
            float linearWidth = Math.Min(availableSize.Width, width * 1.75f);
            float w = Helpers.Lerp(radialWidth, linearWidth, linearT);

            float radialHeight = width;
            float linearHeight = w * (24.0f / 365.0f) + 60.0f; // Estimated total height (plot height + labels padding)
            float h = Helpers.Lerp(radialHeight, linearHeight, linearT);

            DesiredSize = new SizeF(w, h);
        }

        public override void Arrange(RectangleF finalRect)
        {
            // Keeps the full rectangle; Padding is subtracted later in Draw.
            Bounds = finalRect;
            MarkDirty();
        }

        public override void Draw(SKCanvas canvas)
        {
            if (!Visible || Bounds.Width <= 0 || Bounds.Height <= 0 || _data == null)
                return;

            float actualWidth = Bounds.Width - Padding.Left - Padding.Right;
            float actualHeight = Bounds.Height - Padding.Top - Padding.Bottom;

            float linearT = Helpers.ApplyEasing(_linearState, EasingType.EaseInOutQuad);

            // Height reserved for horizontal labels when linear (matched to measurement)
            float labelPaddingHeight = Helpers.Lerp(40f, 50f, linearT);
            // The label band grows from 40 to 50 as the layout turns linear, and the plot takes
            // the height that is left.
            float plotHeight = actualHeight - labelPaddingHeight;
            
            // Extra padding to ensure the outermost hour labels do not get cut off
            float plotOuterPadding = 26f;

            // The centre is that of the plot area above the label band, and the 26 pt inset leaves
            // room for the ring labels.
            var center = new SKPoint(Padding.Left + actualWidth / 2, Padding.Top + plotHeight / 2);
            float outerRadius = Math.Min(actualWidth, plotHeight) / 2 - plotOuterPadding;
            float innerRadius = outerRadius * InnerRadiusRatio;

            using var paint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            };

            int daysPerYear = 365;
            int hoursPerDay = 24;
            // Shorter data draws a partial year starting at day 0, and extra values are ignored.
            int totalValues = Math.Min(_data.Length, daysPerYear * hoursPerDay);

            for (int i = 0; i < totalValues; i++)
            {
                // For example, i = 50 gives day 2, hour 2.
                int day = i / hoursPerDay;   // 0 .. 364
                int hour = i % hoursPerDay;  // 0 .. 23

                float value = _data[i];
                float direction = (_directions != null && i < _directions.Length) ? _directions[i] : 0;

                // Normalize Value
                float t;
                // Wind and Precipitation use fixed divisors, so every value at or above the
                // divisor draws at full size; the default mode scales against the data's own
                // range.
                if (_visualizationMode == YearlyDotRadialMode.Wind)
                {
                    t = value / 6.0f; // Max 6 m/s
                    t = Math.Clamp(t, 0f, 1f);
                }
                else if (_visualizationMode == YearlyDotRadialMode.Precipitation)
                {
                    t = value / 800f;
                    t = Math.Clamp(t, 0f, 1f);
                }
                else
                {
                    // With min 10 and max 30, a value of 20 gives t = 0.5.
                    t = (value - _minValue) / (_maxValue - _minValue);
                    t = Math.Clamp(t, 0f, 1f);
                }

                // Map Coordinates
                // Day 0 is at top (-90 deg), going clock-wise.
                // Hour 0 is at inner radius, Hour 23 is at outer radius.
                var point = GetPlotPoint(day, hour, daysPerYear, hoursPerDay, center, actualWidth, plotHeight, innerRadius, outerRadius, linearT);
                
                // With the defaults 0.25 and 1.0, t = 0.5 gives a radius of 0.625.
                float currentRadius = DotRadiusMin + t * (DotRadiusMax - DotRadiusMin);
                
                // UTCI ignores t for size and colours from the raw value, so out-of-range readings
                // still get their own band.
                if (_visualizationMode == YearlyDotRadialMode.UTCI)
                {
                    currentRadius = DotRadiusMax; // Fixed size
                    paint.Color = GetColor(value, direction); // Use raw UTCI value for discrete banding
                }
                else
                {
                    paint.Color = GetColor(t, direction);
                }

                canvas.DrawCircle(point.X, point.Y, currentRadius, paint);
            }

            // --- Tick/Text Labels ---
            
            DrawMonthLabels(canvas, center, actualWidth, plotHeight, linearT);
            DrawHourLabels(canvas, center, actualWidth, plotHeight, innerRadius, outerRadius, linearT);
        }

        private SKPoint GetPlotPoint(int day, int hour, int totalDays, int totalHours, SKPoint center, float width, float height, float innerR, float outerR, float linearT)
        {
            // The day fraction is day / 365, so day 364 lands at about 0.997: the ring leaves a
            // gap, and on the grid that day sits at 364/365 of the plot width.
            float angleRatio = (float)day / totalDays;
            // Subtracting 90° puts day 0 at the top; because screen y grows downward, larger
            // angles run clockwise. Day 91 gives about -0.3°, almost due right.
            float angleRad = (angleRatio * 360f - 90f) * (float)Math.PI / 180f;

            // Dividing by 23 puts hour 0 on the inner radius and hour 23 exactly on the outer one.
            float hourRatio = (float)hour / (totalHours - 1);
            float r = innerR + hourRatio * (outerR - innerR);

            // Radial coordinates
            float xRadial = center.X + r * (float)Math.Cos(angleRad);
            float yRadial = center.Y + r * (float)Math.Sin(angleRad);

            // Below 0.01 the layout counts as fully radial, and the unwind maths is skipped.
            if (linearT < 0.01f) return new SKPoint(xRadial, yRadial);

            // Linear coordinates
            float plotHPadding = 20f;
            float plotVPadding = 5f;
            float plotWidth = width - 2 * plotHPadding;
            float plotHeight = height - 2 * plotVPadding;

            // X coordinate maps day 0 exactly to left edge of plot, day 364 to right edge
            float xLinear = center.X - width / 2f + plotHPadding + (angleRatio * plotWidth);
            // Hour 0 sits at the bottom of the grid and hour 23 at the top, inside 5 pt of
            // vertical padding.
            float yLinear = center.Y + plotHeight / 2f - hourRatio * plotHeight;

            // Unwinding progress:
            // Later days start bending later, so the unwind proceeds from left to right.
            float t_linear = linearT;
            float t_offset = 0.50f;
            
            // Normalized bending phase T proceeds from left-to-right
            float phaseT = Math.Max(0f, (t_linear - angleRatio * t_offset) / (1f - angleRatio * t_offset));
            phaseT = Math.Clamp(phaseT, 0f, 1f);

            // Easing on the bending phase gives a pleasant non-linear placement settle
            phaseT = Helpers.ApplyEasing(phaseT, EasingType.EaseInOutQuad);

            // Points whose phase is complete go straight to their grid position.
            if (phaseT >= 1.0f)
                return new SKPoint(xLinear, yLinear);

            // The starting radius r stays constant during the unwind.
            float yStart = center.Y;
            float xStart = center.X;

            // Center of the unwinded column
            float xColumn = center.X - width / 2f + plotHPadding;
            float yColumn = center.Y + plotHeight / 2f - hourRatio * plotHeight;

            // Rotation angle transitions from the starting angle towards -180 degrees
            float targetAngleDeg = 360f * (1f - t_linear);
            float currentAngleDeg = Helpers.Lerp(-90f, -180f, t_linear) + (angleRatio * targetAngleDeg);
            float currentAngleRad = currentAngleDeg * (float)Math.PI / 180f;

            float xUnwind = Helpers.Lerp(xStart, xColumn, t_linear) + r * (float)Math.Cos(currentAngleRad);
            float yUnwind = Helpers.Lerp(yStart, yColumn, t_linear) + r * (float)Math.Sin(currentAngleRad);

            // Blends the rolling-ring position into the final grid position by each day's own
            // phase.
            float xFinal = Helpers.Lerp(xUnwind, xLinear, phaseT);
            float yFinal = Helpers.Lerp(yUnwind, yLinear, phaseT);

            return new SKPoint(xFinal, yFinal);
        }

        private SKColor GetColor(float t, float dir)
        {
            // In this mode t carries the raw value. The bands are tested from high to low with
            // strict greater-than, so the first match wins and a value of exactly 26 falls to the
            // next band down.
            if (_visualizationMode == YearlyDotRadialMode.UTCI)
            {
                // Thermal stress bands on the raw UTCI value
                float utci = t;
                if (utci > 46f) return SKColor.Parse("#5c0000");
                if (utci > 38f) return SKColor.Parse("#d10000");
                if (utci > 32f) return SKColor.Parse("#ff5500");
                if (utci > 26f) return SKColor.Parse("#ffaa00");
                if (utci > 9f) return SKColor.Parse("#009900");
                if (utci > 0f) return SKColor.Parse("#00cccc");
                if (utci > -13f) return SKColor.Parse("#3399ff");
                if (utci > -27f) return SKColor.Parse("#0000ff");
                if (utci > -40f) return SKColor.Parse("#3300cc");
                return SKColor.Parse("#330066");
            }
            
            // In the non-UTCI modes a near-zero t draws as faint gray; in the default mode this
            // includes the data minimum, which always normalises to 0.
            if (t <= 0.001f) 
                return SKColors.Gray.WithAlpha(80); // No data / zero value

            if (_visualizationMode == YearlyDotRadialMode.Wind)
            {
                // t is already normalized (0 to 1) over 6 m/s range.
                
                float d = dir % 360;
                if (d < 0) d += 360;

                // Four 90° sectors centred on the compass points; the north sector wraps across 0.
                if (d >= 315 || d < 45) return SKColor.Parse("#90CAF9"); // N: Light Blue
                if (d >= 45 && d < 135) return SKColor.Parse("#42A5F5"); // E: Medium Blue
                if (d >= 135 && d < 225) return SKColor.Parse("#1976D2"); // S: Deep Blue
                return SKColor.Parse("#0D47A1"); // W: Dark Navy Blue
            }
            
            // Precipitation and the default mode share one colour, so there only dot size shows
            // magnitude.
            return SKColor.Parse("#FF9800"); // All remaining points display as orange
        }

        private void DrawMonthLabels(SKCanvas canvas, SKPoint center, float width, float height, float linearT)
        {
            string[] months = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
            // Month ticks are placed from -90deg clockwise
            float textSize = 10f;
            var typeface = StyleManager.GetTypeface(StyleManager.GetPreset(LabelFont.Default).Style);
            using var labelFont = new SKFont(typeface, textSize) { Subpixel = true, Hinting = SKFontHinting.Slight, Edging = SKFontEdging.Antialias };
            using var labelPaint = new SKPaint
            {
                Color = LabelColor.WithAlpha(150),
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            };

            // Repeats Draw's radius calculation (the same 26 pt inset), since only the plot size
            // is passed in; the ring labels sit 8 pt outside it.
            float outerRadius = Math.Min(width / 2f, height / 2f) - 26f;
            float circularLabelRadius = outerRadius + 8f;

            // Horizontal layout metrics
            float plotPadding = 20f;
            float plotWidth = width - 2 * plotPadding;
            float monthWidth = plotWidth / 12f;
            float textWidth = labelFont.MeasureText("May");
            
            // For linear mode we probably only want enough labels so they don't completely overlap
            int linearLabelStep = (monthWidth >= textWidth + 4f) ? 1 : 2; // Draw every month if there's space, else every 2nd

            for (int m = 0; m < 12; m++)
            {
                string name = months[m];
                // The mid-point assumes equal twelfths, not calendar month lengths: March (m = 2)
                // gives 0.2083, which is 75° - 90° = -15°.
                float dayMidPoint = (m / 12f + (1.0f / 24.0f)); // Mid-month in terms of 0..1 days

                // --- 1. Radial Coordinates (Circular text path)
                if (linearT < 0.99f)
                {
                    // This value is in degrees, which is what AddArc takes.
                    float angleRad = (dayMidPoint * 360f - 90f);
                    // Normalize angle for text path: text looks best when baseline goes counter clockwise
                    float normalizedAngle = (angleRad + 360f) % 360f;
                    // Between 0° and 180° lies the lower half of the screen; there the arc is
                    // reversed and placed on an oval one text size larger, so the text reads
                    // upright from outside.
                    bool drawUpright = normalizedAngle > 0 && normalizedAngle < 180;

                    float textPathSweep = labelFont.MeasureText(name);
                    // The sweep is the text's share of the circumference, times 1.1 for margin: 20
                    // pt of text at radius 100 gives 20/628.3 * 360 * 1.1 ≈ 12.6°.
                    float sweepAngleDeg = (textPathSweep / (2 * (float)Math.PI * circularLabelRadius)) * 360f * 1.1f;
                    
                    using var textPath = new SKPath();
                    float hOff = 0;
                    float vOff = 0;
                    if (drawUpright)
                    {
                        var oval = SKRect.Create(center.X - (circularLabelRadius + textSize), center.Y - (circularLabelRadius + textSize), (circularLabelRadius + textSize) * 2, (circularLabelRadius + textSize) * 2);
                        textPath.AddArc(oval, angleRad + sweepAngleDeg / 2f, -sweepAngleDeg);
                        // The offset is half the gap between the arc length (π r sweep / 180) and
                        // the text width, which centres the word on the arc.
                        hOff = (float)(Math.PI * (circularLabelRadius + textSize) * (sweepAngleDeg / 180f)) - textPathSweep;
                        hOff /= 2f;
                        vOff = -textSize * 0.2f;
                    }
                    else
                    {
                        var oval = SKRect.Create(center.X - circularLabelRadius, center.Y - circularLabelRadius, circularLabelRadius * 2, circularLabelRadius * 2);
                        textPath.AddArc(oval, angleRad - sweepAngleDeg / 2f, sweepAngleDeg);
                        hOff = (float)(Math.PI * circularLabelRadius * (sweepAngleDeg / 180f)) - textPathSweep;
                        hOff /= 2f;
                    }

                    // The ring labels fade out as the layout unwinds and stop drawing from 0.99.
                    byte alpha = (byte)(150f * (1.0f - linearT));
                    labelPaint.Color = LabelColor.WithAlpha(alpha);
                    canvas.DrawTextOnPath(name, textPath, hOff, vOff, labelFont, labelPaint);
                }

                // --- 2. Linear Coordinates (Horizontal under the columns)
                if (linearT > 0.01f && (m % linearLabelStep == 0))
                {
                    float lx = center.X - width / 2f + plotPadding + (dayMidPoint * plotWidth);
                    // The height passed in excludes the label band, so this baseline lands 5 pt
                    // into that band.
                    float ly = center.Y + height / 2f + 5f; // 5pt below the bottom of the plot

                    byte alpha = (byte)(150f * linearT);
                    labelPaint.Color = LabelColor.WithAlpha(alpha);
                    labelPaint.TextAlign = SKTextAlign.Center;
                    
                    // The grid labels use 0.6 of the size (6 pt), with a new font made for each
                    // label.
                    using var linearLabelFont = new SKFont(typeface, textSize * 0.6f) { Subpixel = true, Hinting = SKFontHinting.Slight, Edging = SKFontEdging.Antialias }; // Small font horizontally
                    
                    canvas.DrawText(name, lx, ly, linearLabelFont, labelPaint);
                }
            }
        }

        private void DrawHourLabels(SKCanvas canvas, SKPoint center, float width, float height, float innerR, float outerR, float linearT)
        {
            int[] hoursLabels = { 6, 12, 18 }; 
            float textSize = 9f;
            var typeface = StyleManager.GetTypeface(StyleManager.GetPreset(LabelFont.Default).Style);
            using var labelFont = new SKFont(typeface, textSize) { Subpixel = true, Hinting = SKFontHinting.Slight, Edging = SKFontEdging.Antialias };
            using var labelPaint = new SKPaint
            {
                Color = LabelColor.WithAlpha(180),
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
                TextAlign = SKTextAlign.Center
            };

            foreach (int h in hoursLabels)
            {
                // The ratio uses h - 1, so label h sits on the row that GetPlotPoint uses for hour
                // h - 1: 6 → 5/23 ≈ 0.217, 12 → 0.478, 18 → 0.739.
                float hourRatio = (h - 1) / 23f;

                // --- 1. Radial Coordinates (Circular)
                if (linearT < 0.99f)
                {
                    float r = innerR + hourRatio * (outerR - innerR);
                    string hLabel = h.ToString();
                    
                    byte alpha = (byte)(180f * (1.0f - linearT));
                    labelPaint.Color = LabelColor.WithAlpha(alpha);

                    // Label on the vertical line above the center
                    canvas.DrawText(hLabel, center.X, center.Y - r + textSize * 0.4f, labelFont, labelPaint);

                    // Label on the vertical line below the center
                    canvas.DrawText(hLabel, center.X, center.Y + r + textSize * 0.4f, labelFont, labelPaint);
                }

                // --- 2. Linear Coordinates (Vertical on the left side of the plot)
                if (linearT > 0.01f)
                {
                    float plotVPadding = 5f;
                    float plotHeight = height - 2 * plotVPadding;
                    // Uses the same padding and y formula as GetPlotPoint's grid, so each label
                    // lines up with its row of dots.
                    float ly = center.Y + plotHeight / 2f - hourRatio * plotHeight;

                    float plotHPadding = 20f; // align with day tick X margin
                    // Right-aligned, ending 4 pt left of the grid's left edge.
                    float lx = center.X - width / 2f + plotHPadding - 4f; // 4pt gap to the left edge of the plot

                    byte alpha = (byte)(180f * linearT);
                    labelPaint.Color = LabelColor.WithAlpha(alpha);
                    labelPaint.TextAlign = SKTextAlign.Right;
                    
                    using var linearLabelFont = new SKFont(typeface, textSize * 0.6f) { Subpixel = true, Hinting = SKFontHinting.Slight, Edging = SKFontEdging.Antialias };

                    // The baseline shift is scaled to the smaller 5.4 pt font, so the number
                    // centres on its row.
                    canvas.DrawText(h.ToString(), lx, ly + textSize * 0.6f * 0.4f, linearLabelFont, labelPaint);
                }
            }
        }
    }
}
