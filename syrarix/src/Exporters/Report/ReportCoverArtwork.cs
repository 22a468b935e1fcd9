using System.Drawing;
using System.IO;

namespace syrarix.Exporters.Report;

/// <summary>
/// The cover images cut to their bands: the front panorama across the front cover, and two
/// squares and a narrow panorama across the closing cover. A missing source leaves its band empty.
/// </summary>
internal sealed record ReportCoverArtwork(string FrontPanorama, string FirstSquare, string SecondSquare, string BackPanorama)
{
    internal static ReportCoverArtwork Prepare(string perspectivePath, string planeCameraPath, string planeObjectPath, string folder)
    {
        string Cut(string source, double widthMm, double heightMm) =>
            string.IsNullOrWhiteSpace(source) || !File.Exists(source) ? null : ReportImageCrop.Fill(source, widthMm, heightMm);
        return new ReportCoverArtwork(
            Cut(perspectivePath, 297, 105),
            Cut(planeCameraPath, 105, 105),
            Cut(planeObjectPath, 105, 105),
            Cut(perspectivePath, 66, 105));
    }

    /// <summary>Bounds of the dark pixels of a QR code, or the whole bitmap when it has none.</summary>
    internal static Rectangle QrInkBounds(Bitmap qr)
    {
        int left = qr.Width, top = qr.Height, right = -1, bottom = -1;
        for (int y = 0; y < qr.Height; y++)
            for (int x = 0; x < qr.Width; x++)
            {
                var c = qr.GetPixel(x, y);
                if (c.A < 128 || c.R + c.G + c.B >= 3 * 128) continue;
                left = Math.Min(left, x); right = Math.Max(right, x);
                top = Math.Min(top, y); bottom = Math.Max(bottom, y);
            }
        return right < 0 ? new Rectangle(0, 0, qr.Width, qr.Height) : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
    }
}
