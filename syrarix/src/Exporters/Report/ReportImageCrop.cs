/*
 * Crops an image to a report cell's aspect ratio while avoiding transparent areas.
 * ContentRectangle reduces the bitmap to a coarse grid and builds a prefix-sum table of its
 * non-opaque cells. It then binary-searches for the widest all-opaque window of that ratio, taking
 * the placement nearest the image centre. Fill draws that window into a PNG capped at 300 dpi of
 * cell width.
 */
using System.IO;
using SkiaSharp;
using System.Drawing;

namespace syrarix.Exporters.Report;

// Centered fill crops: take the largest fully opaque rectangle with the aspect
// ratio of the requested cell that lies closest to the image's center, and
// resample it at no more than 300 dpi.
static class ReportImageCrop
{
    internal static RectangleF ContentRectangle(SKBitmap image, double aspect)
    {
        RectangleF Centered(float width, float height, float x, float y) =>
            new() { X = x - width / 2, Y = y - height / 2, Width = width, Height = height };

        // Also rejects the infinite or NaN ratio that Fill produces for a zero cell height.
        if (!double.IsFinite(aspect) || aspect <= 0)
            throw new ArgumentOutOfRangeException(nameof(aspect));
        // This is the centred fallback of the requested ratio: a 400x200 image at aspect 1 gives
        // 200x200 starting at x 100.
        RectangleF full = image.Width / (double)image.Height > aspect
            ? Centered((float)(image.Height * aspect), image.Height, image.Width / 2f,
                       image.Height / 2f)
            : Centered(image.Width, (float)(image.Width / aspect), image.Width / 2f,
                       image.Height / 2f);
        // Cells of step pixels keep the grid at 256 or fewer cells on the long side. A 1000x600
        // image gives step 4 and 250 by 150 cells, and leftover edge pixels are ignored.
        int step = Math.Max(1, (int)Math.Ceiling(Math.Max(image.Width, image.Height) / 256d));
        int columns = image.Width / step, rows = image.Height / step;
        // Summed-area table of non-opaque cells, padded with a leading zero row and column so that
        // any window sum takes four lookups.
        int[,] empty = new int[rows + 1, columns + 1];
        bool transparent = false;
        for (int row = 0; row < rows; row++)
            for (int column = 0; column < columns; column++)
            {
                // A cell is opaque only if every pixel in it has an alpha of 250 or more.
                bool opaque = true;
                for (int y = row * step; y < (row + 1) * step && opaque; y++)
                    for (int x = column * step; x < (column + 1) * step; x++)
                        if (image.GetPixel(x, y).Alpha < 250) { opaque = false; break; }
                transparent |= !opaque;
                empty[row + 1, column + 1] = empty[row, column + 1] + empty[row + 1, column]
                    - empty[row, column] + (opaque ? 0 : 1);
            }
        if (!transparent) return full;

        // Assumes that if a width fits, every narrower width fits too.
        int low = 1, high = columns;
        Rectangle best = Rectangle.Empty;
        while (low <= high)
        {
            int width = (low + high) / 2;
            if (Fits(width, out Rectangle found)) { best = found; low = width + 1; }
            else high = width - 1;
        }
        // Four pixels are trimmed and the height is recomputed from the exact ratio; if no window
        // fitted, the width is zero. A result under a quarter of the fallback area falls back:
        // against a 200x200 fallback, a 104-pixel window gives 100x100, exactly a quarter, and is
        // kept.
        float pixelWidth = Math.Max(0, best.Width - 4), pixelHeight = (float)(pixelWidth / aspect);
        return pixelWidth * pixelHeight < full.Width * full.Height * 0.25f
            ? full
            : Centered(pixelWidth, pixelHeight, best.X + best.Width / 2f,
                       best.Y + best.Height / 2f);

        bool Fits(int width, out Rectangle found)
        {
            int height = Math.Max(1, (int)Math.Ceiling(width / aspect));
            found = Rectangle.Empty;
            double best = double.PositiveInfinity;
            // A zero four-corner sum means the window holds no non-opaque cell. The placement
            // nearest the image centre wins, and ties keep the earliest one found.
            for (int row = 0; row + height <= rows; row++)
                for (int column = 0; column + width <= columns; column++)
                    if (empty[row + height, column + width] - empty[row, column + width]
                        - empty[row + height, column] + empty[row, column] == 0)
                    {
                        double dx = (column + width * 0.5) * step - image.Width * 0.5;
                        double dy = (row + height * 0.5) * step - image.Height * 0.5;
                        double distance = dx * dx + dy * dy;
                        if (distance >= best) continue;
                        best = distance;
                        found = new Rectangle(column * step, row * step, width * step, height * step);
                    }
            return !found.IsEmpty;
        }
    }

    internal static string Fill(string sourcePath, double widthMm, double heightMm)
    {
        using SKBitmap image = SKBitmap.Decode(sourcePath);
        RectangleF crop = ContentRectangle(image, widthMm / heightMm);
        // Takes the smaller of the crop width and the cell width at 300 dpi, truncated: a 50 mm
        // cell allows 591 pixels. The height follows the cell's ratio, not the crop's.
        int width = Math.Max(1, (int)Math.Min(crop.Width, Math.Round(widthMm * 300 / 25.4)));
        int height = Math.Max(1, (int)Math.Round(width * heightMm / widthMm));
        using var source = new Bitmap(sourcePath);
        using var cropped = new Bitmap(width, height);
        using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(cropped))
        {
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            graphics.DrawImage(source, new RectangleF(0, 0, width, height), crop, GraphicsUnit.Pixel);
        }
        string result = Path.Combine(ReportCaptureContext.OutputOrTempRoot,
            $"{Path.GetFileNameWithoutExtension(sourcePath)}_filled_{width}x{height}.png");
        cropped.Save(result, System.Drawing.Imaging.ImageFormat.Png);
        return result;
    }
}
