/*
 * Converts paper formats to millimetre sizes, then converts millimetre sizes to pixel counts at a
 * DPI. It also turns a page count into a near-square grid of pages. GetSizeMM produces the
 * millimetre Size that GetDpiSizePixels and GetLayoutSize take as input, and no state is kept
 * between calls.
 */
using System;
using System.Drawing;

namespace syrarix.Reports;

public static class PaperSizeHelper
{
    /// <summary>
    /// Each pair holds the short side first and the long side second. GetSizeMM uses the first as
    /// width in portrait and as height in landscape.
    /// </summary>
    private static readonly (int height, int width) A4mm = (210, 297);
    private static readonly (int height, int width) A3mm = (297, 420);
    private const double _mmToInch = 0.03937007874015748;
    private const int _dpi = 300;

    public static Size GetSizeMM(PaperSize size, Orientation orientation)
    {
        // Only A4 and A3 are handled; any other PaperSize value throws ArgumentOutOfRangeException
        // in either orientation.
        if (orientation == Orientation.Landscape)
        {
            return size switch
            {
                PaperSize.A4 => new Size(A4mm.width, A4mm.height),
                PaperSize.A3 => new Size(A3mm.width, A3mm.height),
                _ => throw new ArgumentOutOfRangeException(nameof(size), $"Format not supported: {size}"),
            };
        }
        return size switch
        {
            PaperSize.A4 => new Size(A4mm.height, A4mm.width),
            PaperSize.A3 => new Size(A3mm.height, A3mm.width),
            _ => throw new ArgumentOutOfRangeException(nameof(size), $"Format not supported: {size}"),
        };
    }

    public static Size GetDpiSizePixels(Size size, int dpi = _dpi)
    {
        // Pixels are millimetres times inches per millimetre times dpi, rounded: A4 portrait at
        // 300 dpi gives 210 → 2480 and 297 → 3508.
        var widthPixels = (int)Math.Round(size.Width * _mmToInch * dpi);
        var heightPixels = (int)Math.Round(size.Height * _mmToInch * dpi);
        return new Size(widthPixels, heightPixels);
    }

    // Calculates layout size that provides a complete rectangle that fits specified page count.
    // Returns grid structure (rows, columns)
    public static Size GetLayoutSize(int pageCount, Size pageSize, out (int rows, int columns) gridStructure)
    {
        if (pageCount == 0)
            throw new ArgumentException("Page count must be greater than 0");
        if (pageSize.Width <= 0 || pageSize.Height <= 0)
            throw new ArgumentException("Size width and height must be greater than 0");

        // Columns are the ceiling of the square root, and rows just cover the remaining pages. For
        // example, 5 pages give 3 columns and 2 rows, so the layout is 3 page widths by 2 page
        // heights with one empty cell.
        var columns = (int)Math.Ceiling(Math.Sqrt(pageCount));
        var rows = (int)Math.Ceiling((double)pageCount / columns);
        gridStructure = (rows, columns);

        return new Size(columns * pageSize.Width, rows * pageSize.Height);
    }
}
