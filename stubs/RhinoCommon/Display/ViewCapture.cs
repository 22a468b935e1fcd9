// Stand-in for Rhino's view capture (RhinoCommon Rhino.Display): settings are kept; nothing is drawn, so a
// capture of a view is an image of the asked size holding the background only.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class ViewCapture
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public bool ScaleScreenItems { get; set; }
        public bool DrawAxes { get; set; }
        public bool DrawGrid { get; set; }
        public bool DrawGridAxes { get; set; }
        public bool TransparentBackground { get; set; }
        public bool Preview { get; set; }
        public Bitmap CaptureToBitmap(RhinoView sourceView)
        {
            if (sourceView == null) return null;
            var size = sourceView.ActiveViewport.Size;
            var bitmap = new Bitmap(Width > 0 ? Width : Math.Max(1, size.Width), Height > 0 ? Height : Math.Max(1, size.Height));
            using (var graphics = Graphics.FromImage(bitmap))
                graphics.Clear(TransparentBackground ? Color.Transparent : Color.White);
            return bitmap;
        }
        /// <summary>
        /// Always gives null in this stub, whatever the settings; Rhino renders the view that the
        /// settings describe into a bitmap.
        /// </summary>
        public static Bitmap CaptureToBitmap(ViewCaptureSettings settings) => null;
    }

    public class ViewCaptureSettings
    {
        public enum ViewAreaMapping { View = 0, Extents = 1, Window = 2 }
        public enum ColorMode { DisplayColor = 0, PrintColor = 1, BlackAndWhite = 2 }
        public ViewCaptureSettings(RhinoView sourceView, Size mediaSize, double dpi) { View = sourceView; MediaSize = mediaSize; Resolution = dpi; }
        public RhinoView View { get; }
        public Size MediaSize { get; set; }
        public double Resolution { get; set; }
        public ViewAreaMapping ViewArea { get; set; }
        public ColorMode OutputColor { get; set; }
        public bool IsValid => View != null && MediaSize.Width > 0 && MediaSize.Height > 0;
        public void SetWindowRect(Point3d worldPoint1, Point3d worldPoint2) { WindowCorner1 = worldPoint1; WindowCorner2 = worldPoint2; }
        internal Point3d WindowCorner1, WindowCorner2;
    }
}
