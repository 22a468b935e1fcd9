/*
 * Draws a read-only grid of string cells under a bold header row and scrolls it sideways when the
 * columns are wider than the control. SetData and font preset changes run RecomputeLayout, which
 * fills _columnWidths, _columnIsNumeric and _totalContentWidth; Measure, Draw and the mouse
 * handlers then read those values. _horizontalOffset is shared state: Draw shifts columns by it,
 * the wheel and scrollbar drag change it, and Arrange clamps it to GetMaxHorizontalOffset after
 * bounds change. A scrollbar drag holds mouse capture until mouse up or capture loss.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Globalization;

namespace syrarix.UI.Core;

/// <summary>
/// Horizontal table that can exceed control's bounds and be scrolled using scrollbar below table
/// by definition, minimum width of column should cover header text. Columns should not react on width change
/// </summary>
public sealed class TableView : Control
{
    #region constants

    private const float HeaderRowHeight = 28f;
    private const float DataRowHeight = 26f;
    private const float CellPaddingX = 8f;
    /// <summary>
    /// Column width is clamped to 56..220 after padding is added, so a header wider than the
    /// maximum is cut off with an ellipsis like any other cell.
    /// </summary>
    private const float MinColumnWidth = 56f;
    private const float MaxColumnWidth = 220f;
    private const float ScrollbarHeight = 6f;
    private const float ScrollbarMargin = 3f;
    private const float BorderRadius = 4f;

    #endregion

    #region inputs

    /// <summary>
    /// The header count sets the column count; a row with fewer cells draws blanks for the rest,
    /// and cells past the header count are ignored.
    /// </summary>
    private IReadOnlyList<string> _headers = Array.Empty<string>();
    private IReadOnlyList<string[]> _rows = Array.Empty<string[]>();

    /// <summary>
    /// Sum of _columnWidths, cached so Measure and the scroll math need not add them up again.
    /// </summary>
    private float _totalContentWidth;
    /// <summary>
    /// Pixels of content scrolled off the left edge, kept within 0 to GetMaxHorizontalOffset().
    /// </summary>
    private float _horizontalOffset;
    private bool _isDraggingScrollbar;
    /// <summary>
    /// Pointer X and offset captured on mouse down; each drag move is computed from these rather
    /// than added step by step.
    /// </summary>
    private float _dragStartX;
    private float _dragStartOffset;

    // array contains width of every column
    private float[] _columnWidths = Array.Empty<float>();
    // array contains bool flag, is every column numeric
    private bool[] _columnIsNumeric = Array.Empty<bool>();

    #endregion

    #region Init and SetData

    public TableView()
    {
        HorizontalAlignment = HorizontalAlignment.Stretch;
        // The events are static, so the subscription keeps this control reachable until Dispose
        // removes the handlers.
        StyleManager.ColorChanged += OnColorChanged;
        StyleManager.FontPresetChanged += OnFontPresetChanged;
    }

    /// <summary>Sets headers and rows, recompute layout.</summary>
    public void SetData(IReadOnlyList<string> headers, IReadOnlyList<string[]> rows)
    {
        // A null argument falls back to an empty list, so later loops never see null.
        _headers = headers ?? Array.Empty<string>();
        _rows = rows ?? Array.Empty<string[]>();
        // New data starts scrolled to the first column.
        _horizontalOffset = 0f;
        // Must run before NeedsLayout, because Measure reads the _totalContentWidth that this
        // recomputes.
        RecomputeLayout();
        NeedsLayout?.Invoke();
        MarkDirty();
    }

    /// <summary>Data rows count</summary>
    public int RowCount => _rows.Count;

    #endregion

    #region Measure/Arrange

    public override void Measure(SizeF availableSize)
    {
        if (!Visible)
        {
            DesiredSize = SizeF.Empty;
            return;
        }

        // With an unbounded or non-positive width the table asks for its full content width;
        // otherwise it takes all the width offered.
        float width = float.IsInfinity(availableSize.Width) || availableSize.Width <= 0
            ? _totalContentWidth
            : availableSize.Width;

        // Room for the scrollbar is always reserved, even when it is hidden; for 3 rows: 28 + 3*26
        // + 2*3 + 6 = 118.
        float height = HeaderRowHeight + _rows.Count * DataRowHeight + 2*ScrollbarMargin + ScrollbarHeight;
        DesiredSize = new SizeF(width, height);
    }

    public override void Arrange(RectangleF finalRect)
    {
        if (!Visible)
            return;

        Bounds = finalRect;
        // A wider control lowers the maximum offset: content 500 in width 300 allows 200, but
        // after widening to 450 only 50, so the offset is pulled back.
        ClampHorizontalOffset();
        MarkDirty();
    }

    #endregion

    #region drawing

    public override void Draw(SkiaSharp.SKCanvas canvas)
    {
        // With no headers nothing is drawn, not even the border or scrollbar.
        if ( _headers.Count == 0)
        {
            return;
        }

        // font for data cells
        using var font = CreateFont(LabelFont.Small);
        // font for header cells
        using var boldFont = CreateFont(LabelFont.SmallBold);

        // colors
        var textColor = StyleManager.GetColor(ColorKey.Text);
        var inputBg = StyleManager.GetColor(ColorKey.InputFieldBackground);
        var buttonOffColor = StyleManager.GetColor(ColorKey.ButtonOff);
        var gridLineColor = textColor.WithAlpha(40);
        var borderColor = textColor.WithAlpha(70);
        float totalHeight = HeaderRowHeight + _rows.Count * DataRowHeight;

        // background rectangle
        var outerRect = new SkiaSharp.SKRect(0, 0, Bounds.Width, totalHeight);
        using var bgPaint = new SkiaSharp.SKPaint { IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Fill };
        using var gridPaint = new SkiaSharp.SKPaint { Color = gridLineColor, StrokeWidth = 1f, Style = SkiaSharp.SKPaintStyle.Stroke, IsAntialias = false };
        using var textPaint = new SkiaSharp.SKPaint { Color = textColor, IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Fill };

        // Everything up to the matching Restore is clipped to the rounded table rectangle.
        canvas.Save();
        {
            // set clipping rectangle with rounded corners in its full height
            canvas.ClipRoundRect(new SkiaSharp.SKRoundRect(outerRect, BorderRadius), SkiaSharp.SKClipOperation.Intersect, antialias: true);

            // lign color
            bgPaint.Color = inputBg;
            canvas.DrawRect(outerRect, bgPaint);

            // Header row background
            bgPaint.Color = buttonOffColor;
            canvas.DrawRect(new SkiaSharp.SKRect(0, 0, Bounds.Width, HeaderRowHeight), bgPaint);

            canvas.Save();
            // Columns are drawn in content coordinates; the shift makes the visible window start
            // at _horizontalOffset.
            canvas.Translate(-_horizontalOffset, 0);

            // column content and grid
            float x = 0f;
            for (int col = 0; col < _headers.Count; col++)
            {
                float w = _columnWidths[col];
                // Columns fully outside the view are skipped but still advance x; with offset 100
                // and width 300, a column spanning 20..80 or starting past 400 is not drawn.
                if (x + w < _horizontalOffset || x > _horizontalOffset + Bounds.Width)
                {
                    x += w;
                    continue;
                }

                bool isNumericCol = _columnIsNumeric[col];

                // header cell
                DrawCellText(canvas, _headers[col], x, 0f, w, HeaderRowHeight, boldFont, textPaint, false);

                // data cell
                for (int row = 0; row < _rows.Count; row++)
                {
                    var cells = _rows[row];
                    var cellText = col < cells.Length ? cells[col] : string.Empty;
                    if (cellText.Length == 0)
                    {
                        continue;
                    }
                    DrawCellText(canvas, cellText, x, HeaderRowHeight + row * DataRowHeight, w, DataRowHeight, font, textPaint, isNumericCol);
                }

                // vertical grid line
                canvas.DrawLine(x + w, 0, x + w, totalHeight, gridPaint);
                x += w;
            }
            // Drops the shift, so the horizontal grid lines span the visible width instead of
            // scrolling.
            canvas.Restore();

            // horizontal grid
            for (int row = 0; row <= _rows.Count; row++)
            {
                float y = HeaderRowHeight + row * DataRowHeight;
                canvas.DrawLine(0, y, Bounds.Width, y, gridPaint);
            }
        }
        // Drops the clip so the border and the scrollbar, which lies below totalHeight, are not
        // cut off.
        canvas.Restore();

        // border
        using var borderPaint = new SkiaSharp.SKPaint { Color = borderColor, StrokeWidth = 1f, Style = SkiaSharp.SKPaintStyle.Stroke, IsAntialias = true };
        canvas.DrawRoundRect(outerRect, BorderRadius, BorderRadius, borderPaint);

        // draw scrollbar, if needed
        DrawHorizontalScrollbar(canvas, totalHeight, textColor);
    }

    /// <summary>Draws cell text with truncation and right alignment for numeric columns.</summary>
    private static void DrawCellText(SkiaSharp.SKCanvas canvas, string text, float cellX, float cellY, float cellWidth, float cellHeight, SkiaSharp.SKFont font, SkiaSharp.SKPaint paint, bool alignRight)
    {
        // Padding applies on both sides; text is skipped when 4px or less of space remains.
        float maxTextWidth = cellWidth - 2*CellPaddingX;
        if (maxTextWidth <= 4f)
        {
            return;
        }

        string displayText = TruncateToWidth(text, font, maxTextWidth);
        // Measured after truncation so right alignment uses the width actually drawn.
        float textWidth = font.MeasureText(displayText);

        // align right or left
        float textX = alignRight ? cellX + cellWidth - CellPaddingX - textWidth : cellX + CellPaddingX;

        // vertically centered
        float textY = cellY + cellHeight / 2f - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;

        // In Skia the ascent is negative, so the baseline sits below the centre by half the glyph
        // height; ascent -10 and descent 3 put it 3.5px below the middle of the cell.
        canvas.DrawText(displayText, textX, textY, font, paint);

    }

    /// <summary>
    /// Draws scrollbar under the table.
    /// Thumb size is proportional to the visible fraction of the content width;
    /// thumb position reflects the current horizontal offset.
    /// </summary>
    private void DrawHorizontalScrollbar(SkiaSharp.SKCanvas canvas, float tableBottom, SkiaSharp.SKColor textColor)
    {
        float maxOffset = GetMaxHorizontalOffset();
        if (maxOffset <= 0f)
            return; // no need in scrollbar - content fits completely

        // draw scrollbar rectangle
        float trackY = tableBottom + ScrollbarMargin;
        float trackWidth = Bounds.Width;
        // Thumb length is the visible share of the content, at least 24px: width 300 over content
        // 600 gives 150.
        float thumbWidth = Math.Max(24f, trackWidth * (Bounds.Width / _totalContentWidth));
        // The offset fraction maps onto the free track: offset 150 of max 300 with a 150px thumb
        // on a 300px track gives thumbX 75.
        float thumbX = (trackWidth - thumbWidth) * (_horizontalOffset / maxOffset);

        using var trackPaint = new SkiaSharp.SKPaint { Color = StyleManager.GetColor(ColorKey.PanelScrollbarTrack), IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Fill };
        using var thumbPaint = new SkiaSharp.SKPaint { Color = StyleManager.GetColor(ColorKey.PanelScrollbarThumb), IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Fill };

        var trackRect = new SkiaSharp.SKRect(0, trackY, trackWidth, trackY + ScrollbarHeight);
        var thumbRect = new SkiaSharp.SKRect(thumbX, trackY, thumbX + thumbWidth, trackY + ScrollbarHeight);
        canvas.DrawRoundRect(trackRect, ScrollbarHeight / 2, ScrollbarHeight / 2, trackPaint);
        canvas.DrawRoundRect(thumbRect, ScrollbarHeight / 2, ScrollbarHeight / 2, thumbPaint);
    }

    #endregion

    #region mouse events

    protected override bool HandlesMouseDown => true;

    protected override bool HandlesMouseUp => true;

    protected override bool HandlesMouseMove => true;

    protected override bool HandlesMouseWheel => true;

    /// <summary>
    /// Wheel handler: horizontal scroll.
    /// </summary>
    protected override void OnMouseWheel(MouseEvent e)
    {
        float maxOffset = GetMaxHorizontalOffset();
        if (maxOffset <= 0)
            return;

        // A positive delta moves toward the first column, 40px per delta unit.
        _horizontalOffset = Math.Clamp(_horizontalOffset - e.Delta * 40f, 0f, maxOffset);
        e.Handled = true;
        MarkDirty();
    }

    /// <summary>
    /// Drag initiation: user pressed mouse over the scrollbar area.
    /// </summary>
    protected override void OnMouseDown(MouseEvent e)
    {
        float maxOffset = GetMaxHorizontalOffset();
        
        // scrollbar Y range
        float trackY = HeaderRowHeight + _rows.Count * DataRowHeight + ScrollbarMargin;

        // The hit band is the track height plus 4px above and below, across the full width; a
        // click there starts a drag from the current offset and does not jump the thumb.
        if (maxOffset > 0 && e.Location.Y >= (trackY - 4f) && e.Location.Y <= trackY + ScrollbarHeight + 4f)
        {
            _isDraggingScrollbar = true;
            _dragStartX = e.Location.X;
            _dragStartOffset = _horizontalOffset;
            CaptureMouse();
            e.Handled = true;
        }

        // The base handler runs whether or not a drag started.
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEvent e)
    {
        if (_isDraggingScrollbar)
        {
            float maxOffset = GetMaxHorizontalOffset();
            if (maxOffset > 0)
            {
                float trackWidth = Bounds.Width;
                float thumbWidth = Math.Max(24f, trackWidth * (Bounds.Width / _totalContentWidth));
                // Dragging the thumb across the free track covers the full offset range; the floor
                // of 1 prevents division by zero.
                float pxPerScrollVal = Math.Max(1f, trackWidth - thumbWidth) ;
                float deltaX = e.Location.X - _dragStartX;
                // Track 300, thumb 150 and max 300: a 30px drag moves the offset by 30 / 150 * 300
                // = 60.
                float offsetDelta = deltaX / pxPerScrollVal * maxOffset;
                _horizontalOffset = Math.Clamp(_dragStartOffset + offsetDelta, 0f, maxOffset);
                MarkDirty();
            }
            e.Handled = true;
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEvent e)
    {
        if (_isDraggingScrollbar)
        {
            EndScrollbarDrag();
            e.Handled = true;
        }
        base.OnMouseUp(e);
    }

    protected override void OnMouseCaptureLost()
    {
        // Ends the drag so later moves no longer scroll once capture is taken away.
        EndScrollbarDrag();
    }

    private void EndScrollbarDrag()
    {
        // ReleaseMouse is only called when a drag actually captured the mouse.
        if (!_isDraggingScrollbar)
        {
            return;
        }
        _isDraggingScrollbar = false;
        ReleaseMouse();
    }
    #endregion

    #region layout and measure

    /// <summary> calculates column's width and data content type - the scrollable one and total width </summary>
    private void RecomputeLayout()
    {
        int colCount = _headers.Count;
        _columnWidths = new float[colCount];
        _columnIsNumeric = new bool[colCount];

        // Uses the same presets as Draw, so measured widths match the drawn text.
        using var font = CreateFont(LabelFont.Small);
        using var boldFont = CreateFont(LabelFont.SmallBold);
        
        for (int col = 0; col < colCount; col++)
        {
            // columns width depend on the header text width 
            float maxContentWidth = boldFont.MeasureText(_headers[col]); 

            int numericCount = 0;
            int dataCount = 0;
            foreach (var row in _rows)
            {
                var cellText = col < row.Length ? row[col] : string.Empty;
                if (cellText.Length == 0)
                {
                    continue;
                }
                dataCount++;
                // Invariant culture with NumberStyles.Float accepts signs, a dot decimal and
                // exponents such as "1e3"; "1,5" and "1,000" are not numeric.
                if (double.TryParse(cellText, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                {
                    numericCount++;
                }
                maxContentWidth = Math.Max(maxContentWidth, font.MeasureText(cellText));
            }

            // The extra 2px gives slack beyond padding: widest text 30 gives 30 + 16 + 2 = 48,
            // raised to the 56 minimum.
            _columnWidths[col] = Math.Clamp(maxContentWidth + 2 * CellPaddingX + 2, MinColumnWidth, MaxColumnWidth);
            // A column is right-aligned when at least 60% of its non-empty cells parse: 3 of 5
            // qualifies; a column with no data never does.
            _columnIsNumeric[col] = dataCount > 0 && numericCount >= dataCount * 0.6;
        }

        _totalContentWidth = _columnWidths.Sum();
    }

    /// <summary>Maximum allowed value for _horizontalOffset (0 when content fits).</summary>
    private float GetMaxHorizontalOffset() => Math.Max(0f, _totalContentWidth - Bounds.Width);

    /// <summary>Ensures _horizontalOffset lies within [0, maxOffset] — call after widths layout were changed.</summary>
    private void ClampHorizontalOffset()
    {
        _horizontalOffset = Math.Clamp(_horizontalOffset, 0f, GetMaxHorizontalOffset());
    }

    /// <summary>Shortens the string with ellipsis char "..." to fit in maxWidth.</summary>
    private static string TruncateToWidth(string text, SkiaSharp.SKFont font, float maxWidth)
    {
        if (font.MeasureText(text) <= maxWidth)
        {
            return text;
        }

        float ellipsisWidth = font.MeasureText("…");
        // An average glyph width estimates how many characters fit; the +2 overshoots so the loop
        // below only has to trim.
        float charWidth = Math.Max(1f, font.MeasureText(text) / text.Length);
        int maxChars = Math.Min(text.Length, (int)((maxWidth - ellipsisWidth) / charWidth) + 2);

        // ajust
        while (maxChars > 0 && font.MeasureText(text[..maxChars]) + ellipsisWidth > maxWidth)
            maxChars--;

        // When not even one character fits beside it, only the ellipsis is shown.
        return maxChars > 0 ? text[..maxChars] + "…" : "…";
    }

    /// <summary>Creates a font from the given preset.</summary>
    private static SkiaSharp.SKFont CreateFont(LabelFont font)
    {
        var preset = StyleManager.GetPreset(font);
        // Scale 1 and skew 0 keep glyphs unstretched and upright.
        return new SkiaSharp.SKFont(StyleManager.GetTypeface(font, preset.Style), preset.Size, 1f, 0f)
        {
            Subpixel = true,
            Hinting = SkiaSharp.SKFontHinting.Slight,
            Edging = SkiaSharp.SKFontEdging.Antialias
        };
    }

    #endregion

    #region styles things

    private void OnColorChanged(ColorKey key)
    {
        // Colors do not change sizes, so a repaint is enough.
        MarkDirty();
    }

    private void OnFontPresetChanged(LabelFont font)
    {
        // Font changes alter measured text, so widths and the requested size must be recomputed.
        RecomputeLayout();
        NeedsLayout?.Invoke();
        MarkDirty();
    }

    public override void Dispose()
    {
        StyleManager.ColorChanged -= OnColorChanged;
        StyleManager.FontPresetChanged -= OnFontPresetChanged;
        base.Dispose();
    }

    #endregion
}
