using System;
using System.Drawing;
using syrarix.UI.Core.Common;
using SkiaSharp;

namespace syrarix.UI.Core;

/// <summary>
/// Lays out visible children in a fixed-width, left-to-right wrapping grid. Every tile gets the
/// same TileSize width and TileHeight height, and hidden children take no cell.
/// </summary>
public class AssetGridPanel : Panel
{
    private float _tileSize = 64f;
    private float _spacing = 8f;
    private Func<float, float>? _tileHeightForWidth;
    private float _scrollGutter;

    public float TileSize
    {
        get => _tileSize;
        set
        {
            // Changes under half a pixel are ignored, so a size slider that jitters does not
            // resize every child and relayout on each tick.
            if (Math.Abs(_tileSize - value) < 0.5f) return;
            _tileSize = value;
            var height = TileHeight;
            foreach (var child in Children)
            {
                // Child sizes are pushed here as well as in Measure, so tiles resize at once even
                // before the next layout pass.
                child.FixedWidth = _tileSize;
                child.FixedHeight = height;

                if (child is AssetThumbnail t) t.UpdatePreviewSize(_tileSize);
            }
            NeedsLayout?.Invoke();
            MarkDirty();
        }
    }

    public float TileSpacing
    {
        get => _spacing;
        set
        {
            _spacing = value;
            NeedsLayout?.Invoke();
            MarkDirty();
        }
    }

    // Optional custom cell height for a given cell width. Default: square cell (height == width).
    public Func<float, float>? TileHeightForWidth
    {
        get => _tileHeightForWidth;
        set
        {
            _tileHeightForWidth = value;
            NeedsLayout?.Invoke();
            MarkDirty();
        }
    }

    // Width reserved on the right for a scroll bar. While the content overflows the grid keeps
    // the bar clear by narrowing its columns; once everything fits, the gap collapses so the
    // columns reflow to fill the full width.
    public float ScrollGutter
    {
        get => _scrollGutter;
        set
        {
            // A negative gutter would widen the columns past the panel, so it is clamped to zero.
            _scrollGutter = Math.Max(0f, value);
            NeedsLayout?.Invoke();
            MarkDirty();
        }
    }

    public float TileHeight => TileHeightFor(_tileSize);

    /// <summary>
    /// With no custom function the cell is square. For example, width 64 gives height 64.
    /// </summary>
    public float TileHeightFor(float tileWidth) =>
        _tileHeightForWidth?.Invoke(tileWidth) ?? tileWidth;

    // Full vertical extent of `rows` tile-rows (each a TileHeightFor(tileWidth), with the
    // gaps between them) plus this grid's own padding.
    public float HeightForRows(int rows, float tileWidth) =>
        (rows <= 0 ? 0f : rows * TileHeightFor(tileWidth) + (rows - 1) * _spacing)
        + Padding.Top + Padding.Bottom;

    // Tile-column width that makes `columns` columns (gaps between them) span a
    // `width`-wide area once this grid's own padding is taken off.
    public float TileSizeForColumns(int columns, float width)
    {
        // Columns are clamped to at least 1 so the division below never hits zero. The result is
        // clamped to at least 1 so a narrow area never yields a zero or negative tile size.
        columns = Math.Max(1, columns);
        float innerW = width - Padding.Left - Padding.Right;
        return Math.Max(1f, (innerW - (columns - 1) * _spacing) / columns);
    }

    internal float MaxScrollForTests => GetMaxVerticalScroll();

    internal event Action? BackgroundClicked;

    protected override void OnMouseDown(MouseEvent e)
    {
        base.OnMouseDown(e);
        // This fires only for left presses that no tile handled, so a click on empty space between
        // tiles can clear the selection.
        if (e.Handled || e.Button != MouseButton.Left) return;
        BackgroundClicked?.Invoke();
    }

    /// <summary>
    /// Adding one spacing to the width counts n tiles plus n-1 gaps. For example, innerW 224 with
    /// tile 64 and spacing 8 gives (224+8)/72 = 3.2, so 3 columns. There is always at least one
    /// column, even when the tile is wider than the area.
    /// </summary>
    private int ColumnsFor(float innerW) =>
        Math.Max(1, (int)((innerW + _spacing) / (_tileSize + _spacing)));

    private int VisibleCount()
    {
        int n = 0;
        foreach (var c in Children)
        {
            if (c.Visible) n++;
        }
        return n;
    }

    // Content height for `visibleCount` tiles laid out at `innerW` — shared by Measure and
    // Arrange so both account for `ScrollGutter` identically.
    private float ContentHeightFor(float innerW, int visibleCount)
    {
        // The variable named columns actually holds the row count: visible tiles divided by
        // columns per row, rounded up. For example, 7 tiles in 3 columns give 3 rows.
        int columns = visibleCount == 0
            ? 0
            : (int)Math.Ceiling(visibleCount / (double)ColumnsFor(innerW));
        return columns * TileHeight + Math.Max(0, columns - 1) * _spacing;
    }

    public override void Measure(SizeF availableSize)
    {
        if (!Visible)
        {
            DesiredSize = SizeF.Empty;
            return;
        }

        // The width is taken from the available size, not the final bounds. So the desired height
        // never reserves the scroll gutter, and only Arrange narrows the columns.
        float innerW = availableSize.Width - Padding.Left - Padding.Right;
        float tileHeight = TileHeight;
        foreach (var child in Children)
        {
            if (!child.Visible) continue;
            child.FixedWidth = _tileSize;
            child.FixedHeight = tileHeight;
            child.Measure(new SizeF(_tileSize, tileHeight));
        }

        float contentHeight = ContentHeightFor(innerW, VisibleCount());
        DesiredSize = new SizeF(
            availableSize.Width,
            contentHeight + Padding.Top + Padding.Bottom);
    }

    public override void Arrange(RectangleF finalRect)
    {
        Bounds = finalRect;

        float innerW = Bounds.Width - Padding.Left - Padding.Right;
        int visibleCount = VisibleCount();

        // Reserve a gutter for the scroll bar while the content overflows; drop it once
        // everything fits so the columns reflow to the full width.
        if (_scrollGutter > 0f)
        {
            float innerH = Bounds.Height - Padding.Top - Padding.Bottom;
            // The half-pixel slack keeps content that only just fits from toggling the gutter on
            // and off through rounding.
            if (ContentHeightFor(innerW, visibleCount) > innerH + 0.5f)
                innerW = Math.Max(1f, innerW - _scrollGutter);
        }

        int columns = ColumnsFor(innerW);
        float tileHeight = TileHeight;
        float x0 = Padding.Left;
        int col = 0, row = 0;

        foreach (var child in Children)
        {
            if (!child.Visible) continue;
            // Tiles are placed at the fixed tile pitch. Any width left over after the last column
            // stays as empty space on the right and is not spread between tiles.
            float x = x0 + col * (_tileSize + _spacing);
            float y = Padding.Top + row * (tileHeight + _spacing);
            child.Arrange(new RectangleF(x, y, _tileSize, tileHeight));
            col++;
            if (col >= columns)
            {
                col = 0;
                row++;
            }
        }

        int rows = visibleCount == 0
            ? 0
            : (int)Math.Ceiling(visibleCount / (double)columns);
        // Recomputed with the final column count, which may differ from the one Measure used if
        // the gutter narrowed the columns.
        _contentHeight = rows * tileHeight + Math.Max(0, rows - 1) * _spacing;

        // Re-clamp the scroll offset now that the viewport and content heights are final.
        if (IsScrollable)
            VerticalScrollOffset = Math.Clamp(VerticalScrollOffset, 0f, GetMaxVerticalScroll());
    }
}
