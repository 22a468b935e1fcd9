/*
 * Draws a table of statistic rows under a header line, where each row shows a label, a compacted
 * area, a rounded bar filled to BarFraction and a right-aligned percentage. Assigning Rows
 * rebuilds parallel start, current and target arrays of bar fractions and colours and works out
 * the new height. When animation applies, the control registers with AnimationManager, and
 * UpdateAnimation eases the current values and the height toward their targets, asking for layout
 * on each tick while the height moves. Measure reports the animated height, and Draw reads the
 * current arrays. Column widths come from measured text, so Measure and Draw first create the
 * fonts and paints lazily; Dispose releases them.
 */
using System.Drawing;
using syrarix.Data.Statistics;
using SkiaSharp;
using syrarix.UI.Core.Common;

namespace syrarix.UI.Core;

/// <summary>
/// Every row takes RowHeight + RowSpacing = 22 px below an 18 px header, so five rows need 18 + 5 ×
/// 22 = 128 px of height.
/// </summary>
public class HistogramControl : Control
{
    private IReadOnlyList<AnalysisStatistic>? _rows;

    private const float RowHeight = 20f;
    private const float RowSpacing = 2f;
    private const float MinAreaColumnWidth = 45f;
    private const float MinPercentColumnWidth = 30f;
    /// <summary>
    /// Besides the minimum bar span, Draw also uses this 10 px as the offset from a row's top to
    /// its text baseline.
    /// </summary>
    private const float MinBarAreaWidth = 10f;
    private const float ColumnTextPadding = 6f;
    private const float BarGap = 4f;
    private const float BarCornerRadius = 3f;
    private const float HeaderHeight = 18f;
    /// <summary>
    /// Units match deltaTime in UpdateAnimation; with deltaTime of 1/60 per tick, progress reaches
    /// 1 after 18 ticks.
    /// </summary>
    private const float AnimDuration = 0.3f;

    private SKFont? _font;
    private SKFont? _headerFont;
    private SKPaint? _textPaint;
    private SKPaint? _headerPaint;
    private SKPaint? _barBackgroundPaint;
    /// <summary>
    /// Guards EnsureResources so the fonts and paints are built once and then reused until Dispose.
    /// </summary>
    private bool _resourcesInitialized;

    private float _startHeight;
    private float _targetHeight;
    /// <summary>
    /// Height reported by Measure while an animation runs, interpolated from _startHeight to
    /// _targetHeight.
    /// </summary>
    private float _animatedHeight;
    private bool _isAnimating;
    /// <summary>
    /// _isAnimating covers any running animation, while this flag is set only when the height
    /// itself moves; values can animate at a constant height.
    /// </summary>
    private bool _isHeightAnimating;

    /// <summary>
    /// Thresholds use the absolute value so negative areas compact too: 2,500,000 gives "2.5M",
    /// 12,345 gives "12K", 1,234 gives "1.2K", and 999.6 rounds to "1000"; the digits use the
    /// current culture.
    /// </summary>
    private static string FormatArea(double areaSqM)
    {
        double absArea = Math.Abs(areaSqM);
        if (absArea >= 1_000_000)
            return (areaSqM / 1_000_000).ToString("F1") + "M";
        if (absArea >= 10_000)
            return (areaSqM / 1_000).ToString("F0") + "K";
        if (absArea >= 1_000)
            return (areaSqM / 1_000).ToString("F1") + "K";
        return ((int)Math.Round(areaSqM)).ToString();
    }

    private static string FormatPercentage(double percentage)
    {
        // Rounds to a whole number with no decimals, for example 37.4 gives "37".
        return percentage.ToString("0", System.Globalization.CultureInfo.CurrentCulture);
    }

    private string _headerLabel = "hours";
    private string _headerArea = "m²";
    private string _headerPercent = "%";

    public IReadOnlyList<AnalysisStatistic>? Rows
    {
        get => _rows;
        set
        {
            // Whether bars already existed; on the first assignment nothing is on screen to
            // animate from, so values appear at their targets at once.
            bool hadValues = _currentFractions.Length > 0;
            int oldCount = _rows?.Count ?? 0;
            _rows = value;
            int newCount = _rows?.Count ?? 0;

            // During an animation the height on screen is the old height, so a new assignment
            // continues from there and does not jump.
            float oldH = _isAnimating ? _animatedHeight : (oldCount > 0 ? HeaderHeight + oldCount * (RowHeight + RowSpacing) : 0f);
            float newH = newCount > 0 ? HeaderHeight + newCount * (RowHeight + RowSpacing) : 0f;
            // Differences of half a pixel or less count as unchanged, so no height animation or
            // parent layout is triggered.
            bool heightChanged = Math.Abs(newH - oldH) > 0.5f;
            bool shouldAnimateHeight = AnimateHeight && heightChanged;
            bool shouldAnimateValues = AnimateValues && hadValues;

            if (newCount > 0 && hadValues)
            {
                var rows = _rows!;
                // Only indexes below the previous count can animate from old values; going from 3
                // to 5 rows, rows 3 and 4 start at their targets.
                int previousCount = _currentFractions.Length;
                float[] previousFractions = _currentFractions;
                SKColor[] previousColors = _currentColors;

                _startFractions = new float[newCount];
                _startColors = new SKColor[newCount];
                _targetFractions = new float[newCount];
                _targetColors = new SKColor[newCount];
                _currentFractions = new float[newCount];
                _currentColors = new SKColor[newCount];

                for (int i = 0; i < newCount; i++)
                {
                    float target = (float)rows[i].BarFraction;
                    var targetColor = ArgbToSKColor(rows[i].ColorArgb);
                    _targetFractions[i] = target;
                    _targetColors[i] = targetColor;
                    _startFractions[i] = shouldAnimateValues && i < previousCount
                        ? previousFractions[i]
                        : target;
                    _startColors[i] = shouldAnimateValues && i < previousCount
                        ? previousColors[i]
                        : targetColor;
                    _currentFractions[i] = _startFractions[i];
                    _currentColors[i] = _startColors[i];
                }

                // Without height animation the start equals the target, so the interpolation in
                // UpdateAnimation yields a constant height.
                _startHeight = shouldAnimateHeight ? oldH : newH;
                _targetHeight = newH;
                _animatedHeight = _startHeight;
                _isHeightAnimating = shouldAnimateHeight;
                _isAnimating = shouldAnimateValues || shouldAnimateHeight;
                // Progress restarts from 0 on every assignment that animates, even when an earlier
                // animation was still running.
                _animProgress = _isAnimating ? 0f : 1f;
                if (_isAnimating)
                {
                    // Registering is what makes UpdateAnimation tick for this control;
                    // NeedsAnimation tells the host a frame loop is needed.
                    AnimationManager.Register(this);
                    NeedsAnimation?.Invoke();
                }
            }
            else if (newCount > 0)
            {
                var rows = _rows!;
                _currentFractions = new float[newCount];
                _currentColors = new SKColor[newCount];
                _targetFractions = new float[newCount];
                _targetColors = new SKColor[newCount];
                for (int i = 0; i < newCount; i++)
                {
                    float target = (float)rows[i].BarFraction;
                    var targetColor = ArgbToSKColor(rows[i].ColorArgb);
                    _currentFractions[i] = target;
                    _currentColors[i] = targetColor;
                    _targetFractions[i] = target;
                    _targetColors[i] = targetColor;
                }
                // Start arrays are copies of the targets, so the start, current and target arrays
                // all have the row count that Draw and UpdateAnimation index by.
                _startFractions = (float[])_currentFractions.Clone();
                _startColors = (SKColor[])_currentColors.Clone();
                _animatedHeight = newH;
                _targetHeight = newH;
                _isAnimating = false;
                _isHeightAnimating = false;
            }
            else
            {
                // Null or empty rows clear all arrays and the height, and Measure then reports an
                // empty size.
                _currentFractions = Array.Empty<float>();
                _currentColors = Array.Empty<SKColor>();
                _targetFractions = Array.Empty<float>();
                _targetColors = Array.Empty<SKColor>();
                _startFractions = Array.Empty<float>();
                _startColors = Array.Empty<SKColor>();
                _animatedHeight = 0f;
                _targetHeight = 0f;
                _isAnimating = false;
                _isHeightAnimating = false;
            }

            MarkDirty();
            // Only a change of height affects the parent's arrangement, so only then is the parent
            // asked to lay out again.
            if (heightChanged)
                Parent?.NeedsLayout?.Invoke();
        }
    }

    public string HeaderLabel
    {
        get => _headerLabel;
        set
        {
            // Header text feeds the column widths, so a real change needs layout as well as a
            // redraw, while an equal value does nothing.
            if (_headerLabel == value) return;
            _headerLabel = value;
            NeedsLayout?.Invoke();
            MarkDirty();
        }
    }

    public string HeaderArea
    {
        get => _headerArea;
        set
        {
            if (_headerArea == value) return;
            _headerArea = value;
            NeedsLayout?.Invoke();
            MarkDirty();
        }
    }

    public string HeaderPercent
    {
        get => _headerPercent;
        set
        {
            if (_headerPercent == value) return;
            _headerPercent = value;
            NeedsLayout?.Invoke();
            MarkDirty();
        }
    }

    /// <summary>
    /// Parallel to _rows by index; UpdateAnimation interpolates current between start and target.
    /// </summary>
    private float[] _startFractions = Array.Empty<float>();
    private float[] _currentFractions = Array.Empty<float>();
    private float[] _targetFractions = Array.Empty<float>();
    private SKColor[] _startColors = Array.Empty<SKColor>();
    private SKColor[] _currentColors = Array.Empty<SKColor>();
    private SKColor[] _targetColors = Array.Empty<SKColor>();
    private float _animProgress = 1f;

    /// <summary>
    /// AnimateHeight and AnimateValues are read only when Rows is assigned, so changing them
    /// affects the next assignment, not one in progress.
    /// </summary>
    public bool AnimateHeight { get; set; } = true;
    public bool AnimateValues { get; set; } = true;
    /// <summary>
    /// Floor for the label column; longer labels or header text widen it in GetLabelColumnWidth.
    /// </summary>
    public float LabelColumnWidth { get; set; } = 40f;

    public override bool UpdateAnimation(float deltaTime)
    {
        bool baseResult = base.UpdateAnimation(deltaTime);

        if (_isAnimating)
        {
            _animProgress += deltaTime / AnimDuration;
            // Progress is clamped to [0, 1] before EaseOutCubic, so an overshooting tick still
            // yields exactly the target.
            float t = Common.Helpers.ApplyEasing(Math.Clamp(_animProgress, 0f, 1f), EasingType.EaseOutCubic);
            for (int i = 0; i < _currentFractions.Length; i++)
            {
                _currentFractions[i] = _startFractions[i] + (_targetFractions[i] - _startFractions[i]) * t;
                _currentColors[i] = Common.Helpers.LerpColor(_startColors[i], _targetColors[i], t);
            }
            _animatedHeight = _isHeightAnimating
                ? _startHeight + (_targetHeight - _startHeight) * t
                : _targetHeight;
            // Captured before the completion block clears the flag, so the final tick still
            // requests layout at the target height.
            bool heightWasAnimating = _isHeightAnimating;

            if (_animProgress >= 1f)
            {
                _isAnimating = false;
                _isHeightAnimating = false;
                // Copying the targets at completion leaves exact final values rather than the last
                // eased approximation.
                Array.Copy(_targetFractions, _currentFractions, _currentFractions.Length);
                Array.Copy(_targetColors, _currentColors, _currentColors.Length);
                _animatedHeight = _targetHeight;
            }

            // Keep the parent layout in sync with _animatedHeight so
            // the rest of the panel reflows in lockstep with the
            // content size — otherwise (e.g. landuse → building) the
            // deactivating child keeps its old slot next to its new
            // sibling for several frames, producing the overlap
            // users saw during the swap. The framework batches the
            // layout pass, so per-tick invalidation is cheap.
            if (heightWasAnimating)
                NeedsLayout?.Invoke();

            MarkDirty();
        }

        // Returns true while either the base control or this control still has animation pending.
        return baseResult || _isAnimating;
    }

    private void EnsureResources()
    {
        if (_resourcesInitialized) return;
        _resourcesInitialized = true;

        // Header text uses the same typeface one size smaller at alpha 140, and the bar track uses
        // the text colour at alpha 30.
        var preset = StyleManager.GetPreset(LabelFont.Small);
        var typeface = StyleManager.GetTypeface(preset.Style);
        var textColor = StyleManager.GetColor(ColorKey.Text);
        var headerColor = textColor.WithAlpha(140);

        _font = new SKFont(typeface, preset.Size) { Subpixel = true, Edging = SKFontEdging.SubpixelAntialias };
        _headerFont = new SKFont(typeface, preset.Size - 1) { Subpixel = true, Edging = SKFontEdging.SubpixelAntialias };
        _textPaint = new SKPaint { Color = textColor, IsAntialias = true, Style = SKPaintStyle.Fill };
        _headerPaint = new SKPaint { Color = headerColor, IsAntialias = true, Style = SKPaintStyle.Fill };
        _barBackgroundPaint = new SKPaint { Color = textColor.WithAlpha(30), IsAntialias = true, Style = SKPaintStyle.Fill };
    }

    public override void Measure(SizeF availableSize)
    {
        if (!Visible || _rows == null || _rows.Count == 0)
        {
            DesiredSize = SizeF.Empty;
            return;
        }

        EnsureResources();
        // An unbounded width resolves to 250 px or the minimum content width, whichever is larger.
        float w = float.IsInfinity(availableSize.Width) ? Math.Max(250f, GetMinimumContentWidth()) : availableSize.Width;
        // While animating, the eased height is reported, so the parent reflows along with the
        // animation.
        float h = _isAnimating ? _animatedHeight : HeaderHeight + _rows.Count * (RowHeight + RowSpacing);
        DesiredSize = new SizeF(w, h);
    }

    public override void Arrange(RectangleF finalRect)
    {
        // A hidden control keeps its previous bounds.
        if (!Visible) return;
        Bounds = finalRect;
        MarkDirty();
    }

    public override void Draw(SKCanvas canvas)
    {
        if (!Visible || _rows == null || _rows.Count == 0 || Bounds.Width <= 0 || Bounds.Height <= 0) return;
        EnsureResources();

        // Rows are drawn for the full row count even while the animated height is shorter, so
        // drawing is clipped to the bounds until the animation ends.
        if (_isAnimating)
        {
            canvas.Save();
            canvas.ClipRect(new SKRect(0, 0, Bounds.Width, Bounds.Height), SKClipOperation.Intersect);
        }

        float xPadding = Padding.Left;
        float yOffset = Padding.Top;
        float availableWidth = Bounds.Width - Padding.Left - Padding.Right;

        float labelColW = GetLabelColumnWidth();
        float areaColW = GetAreaColumnWidth();
        float percentColW = GetPercentColumnWidth();
        // With a width of 300, no padding and columns of 40, 45 and 30, barLeft = 40 + 45 + 4 = 89
        // and barRight = 300 − 30 − 4 = 266, giving a 177 px bar.
        float barLeft = xPadding + labelColW + areaColW + BarGap;
        float barRight = xPadding + availableWidth - percentColW - BarGap;
        float barWidth = Math.Max(0f, barRight - barLeft);

        // Header baseline sits 4 px above the bottom of the header band.
        float headerTextY = yOffset + HeaderHeight - 4f;

        canvas.DrawText(_headerLabel, xPadding, headerTextY, _headerFont!, _headerPaint!);
        canvas.DrawText(_headerArea, xPadding + labelColW, headerTextY, _headerFont!, _headerPaint!);
        float pw = _headerFont!.MeasureText(_headerPercent);
        canvas.DrawText(_headerPercent, xPadding + availableWidth - pw, headerTextY, _headerFont!, _headerPaint!);

        float y = yOffset + HeaderHeight;
        for (int i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            // Row text baseline is the row top plus 10 px, plus the font descent, plus 1.
            float textY = y + MinBarAreaWidth + _font!.Metrics.Descent + 1f;

            if (row.IsTotalRow)
            {
                // Color-agnostic rule so the strip stays a tonal
                // pickup of the rows above it — see matching comment
                // in DataGridControl.Draw for rationale.
                using var separatorPaint = new SKPaint
                {
                    Color = _textPaint!.Color.WithAlpha(40),
                    StrokeWidth = 1f,
                    IsAntialias = true,
                };
                canvas.DrawLine(xPadding, y + 1f, xPadding + availableWidth, y + 1f, separatorPaint);
            }

            canvas.DrawText(row.Label, xPadding, textY, _font!, _textPaint!);

            string areaText = FormatArea(row.AreaSqM);
            canvas.DrawText(areaText, xPadding + labelColW, textY, _font!, _textPaint!);

            if (!row.IsTotalRow && barWidth > 0)
            {
                float barHeight = RowHeight - 6f;
                float barCy = y + (RowHeight - barHeight) / 2f;

                var bgRect = new SKRect(barLeft, barCy, barRight, barCy + barHeight);
                canvas.DrawRoundRect(bgRect, BarCornerRadius, BarCornerRadius, _barBackgroundPaint!);

                // Falls back to the row's own BarFraction whenever the animation arrays are
                // shorter than the row list.
                float fraction = (i < _currentFractions.Length) ? _currentFractions[i] : (float)row.BarFraction;
                // Fractions of 0.001 or less draw only the empty track.
                if (fraction > 0.001f)
                {
                    float fillWidth = barWidth * fraction;
                    // Any visible fill is at least 2 px wide: 0.005 × 177 ≈ 0.9 px becomes 2 px.
                    fillWidth = Math.Max(2f, fillWidth);
                    // Capping at barRight keeps fractions above 1 inside the track.
                    var fillRect = new SKRect(barLeft, barCy, Math.Min(barLeft + fillWidth, barRight), barCy + barHeight);

                    var fillColor = (i < _currentColors.Length) ? _currentColors[i] : ArgbToSKColor(row.ColorArgb);
                    if (fillRect.Width > 0)
                    {
                        using var fillPaint = new SKPaint { Color = fillColor, IsAntialias = true, Style = SKPaintStyle.Fill };
                        using var clipRR = new SKRoundRect(bgRect, BarCornerRadius, BarCornerRadius);
                        canvas.Save();
                        // Clipping to the track's rounded rectangle makes a short fill follow the
                        // track's rounded left end.
                        canvas.ClipRoundRect(clipRR, SKClipOperation.Intersect, antialias: true);
                        canvas.DrawRoundRect(fillRect, BarCornerRadius, BarCornerRadius, fillPaint);
                        canvas.Restore();
                    }
                }
            }

            string pctText = FormatPercentage(row.Percentage);
            float pw2 = _font!.MeasureText(pctText);
            canvas.DrawText(pctText, xPadding + availableWidth - pw2, textY, _font!, _textPaint!);

            y += RowHeight + RowSpacing;
        }

        if (_isAnimating)
        {
            canvas.Restore();
        }

        // Cleared only after a full draw; the early return at the top leaves the flag as it was.
        IsDirty = false;
    }

    private float GetMinimumContentWidth()
    {
        // Includes two bar gaps and the 10 px minimum bar; with no padding and columns of 40, 45
        // and 30, the result is 40 + 45 + 8 + 10 + 30 = 133.
        return Padding.Left + GetLabelColumnWidth() + GetAreaColumnWidth() + 2 * BarGap + MinBarAreaWidth + GetPercentColumnWidth() + Padding.Right;
    }

    private float GetLabelColumnWidth()
    {
        // Width is the largest of the configured floor, the header text plus 6 px and each label
        // plus 6 px; before fonts exist, only the floor is returned.
        float width = LabelColumnWidth;
        if (_headerFont != null)
            width = Math.Max(width, _headerFont.MeasureText(_headerLabel) + ColumnTextPadding);
        if (_rows == null || _font == null)
            return width;

        for (int i = 0; i < _rows.Count; i++)
        {
            float rowWidth = _font.MeasureText(_rows[i].Label) + ColumnTextPadding;
            if (rowWidth > width)
                width = rowWidth;
        }
        return width;
    }

    private float GetAreaColumnWidth()
    {
        float width = MinAreaColumnWidth;
        if (_headerFont != null)
            width = Math.Max(width, _headerFont.MeasureText(_headerArea) + ColumnTextPadding);
        if (_rows == null || _font == null)
            return width;

        for (int i = 0; i < _rows.Count; i++)
        {
            // Measures the same FormatArea output that Draw renders, so the column fits the widest
            // compacted value.
            float rowWidth = _font.MeasureText(FormatArea(_rows[i].AreaSqM)) + ColumnTextPadding;
            if (rowWidth > width)
                width = rowWidth;
        }
        return width;
    }

    private float GetPercentColumnWidth()
    {
        float width = MinPercentColumnWidth;
        if (_headerFont != null)
            width = Math.Max(width, _headerFont.MeasureText(_headerPercent) + ColumnTextPadding);
        if (_rows == null || _font == null)
            return width;

        for (int i = 0; i < _rows.Count; i++)
        {
            // Measures the same rounded text that Draw renders, right-aligned in this column.
            float rowWidth = _font.MeasureText(FormatPercentage(_rows[i].Percentage)) + ColumnTextPadding;
            if (rowWidth > width)
                width = rowWidth;
        }
        return width;
    }

    private static SKColor ArgbToSKColor(int argb)
    {
        // Unpacks a 0xAARRGGBB value: 0x80FF0000 gives red 255, green 0, blue 0, alpha 128;
        // masking after the shift keeps negative ints correct.
        return new SKColor(
            (byte)((argb >> 16) & 0xFF),
            (byte)((argb >> 8) & 0xFF),
            (byte)(argb & 0xFF),
            (byte)((argb >> 24) & 0xFF));
    }

    public override void Dispose()
    {
        // Releases only the lazily created Skia objects; the null checks cover controls that never
        // measured or drew.
        _font?.Dispose();
        _headerFont?.Dispose();
        _textPaint?.Dispose();
        _headerPaint?.Dispose();
        _barBackgroundPaint?.Dispose();
        base.Dispose();
    }
}
