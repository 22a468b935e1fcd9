/*
 * Converts A4 and A3 formats to millimetre sizes, converts millimetre sizes to pixel counts at a
 * given resolution, and fits a page count into a near-square grid whose overall size is a whole
 * number of pages in each direction.
 */
using System;
using System.Drawing;

namespace syrarix.Exporters.Report;

public static class PaperSizeHelper
{
  private const int _dpi = 300; // High-quality printing resolution
  /// <summary>
  /// Equals 1 / 25.4, the number of inches in one millimetre.
  /// </summary>
  private const double _mmToInch = 0.03937007874015748;
  private static readonly (int Width, int Height) A4mm = (210, 297);
  private static readonly (int Width, int Height) A3mm = (297, 420);

  public static Size GetSizeMM(PaperSize size, Orientation orientation)
  {
    if (orientation == Orientation.Portrait)
    {
      return size switch
      {
        PaperSize.A4 => new Size(A4mm.Width, A4mm.Height),
        PaperSize.A3 => new Size(A3mm.Width, A3mm.Height),
        _ => throw new ArgumentOutOfRangeException(nameof(size), $"Format not supported: {size}")
      };
    }
    else
    {
      // Landscape swaps width and height; for example, A4 becomes 297 × 210 mm.
      return size switch
      {
        PaperSize.A4 => new Size(A4mm.Height, A4mm.Width),
        PaperSize.A3 => new Size(A3mm.Height, A3mm.Width),
        _ => throw new ArgumentOutOfRangeException(nameof(size), $"Format not supported: {size}")
      };
    }
  }
  public static Size GetDpiSizePixels(Size size, int dpi = _dpi)
  {
    // For example, A4 portrait at 300 dpi: 210 × 0.03937 × 300 ≈ 2480.3, which rounds to 2480; 297
    // mm gives ≈ 3507.9, which rounds to 3508.
    int widthPixels = (int)Math.Round(size.Width * _mmToInch * dpi);
    int heightPixels = (int)Math.Round(size.Height * _mmToInch * dpi);
    return new Size(widthPixels, heightPixels);
  }

  public static Size GetLayoutSize(int pageCount, Size pageSize, out (int Rows, int Cols) gridStructure)
  {
    if (pageCount == 0) throw new ArgumentException("Page count must be greater than 0");
    if (pageSize.Width <= 0 || pageSize.Height <= 0)
      throw new ArgumentException("Size width and height must be greater than 0");
    // Compute grid
    int cols = (int)Math.Ceiling(Math.Sqrt(pageCount));
    // Columns come from the rounded-up square root, and rows are just enough to hold every page.
    // For example, 5 pages give 3 columns and 2 rows, leaving one cell empty; 4 pages give 2 × 2.
    int rows = (int)Math.Ceiling((double)pageCount / cols);
    gridStructure = (rows, cols);
    // Output size
    int totalWidth = cols * pageSize.Width;
    int totalHeight = rows * pageSize.Height;
    return new Size(totalWidth, totalHeight);
  }
}
