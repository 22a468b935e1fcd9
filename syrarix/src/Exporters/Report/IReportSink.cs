using System.Drawing;
using Rhino.Geometry;

namespace syrarix.Exporters.Report
{
    /// <summary>
    /// Adapter boundary between the shared report layout code and the
    /// concrete serializer that actually draws.
    /// </summary>
    internal interface IReportSink
    {
        /// <summary>
        /// Draw a single text op at world position
        ///   <paramref name="worldPt"/> with the justification
        ///   <paramref name="rhinoJustification"/>.
        /// </summary>
        void AddText(Point3d worldPt, string text, double textHeightMm,
                     int rhinoJustification, string fontName,
                     double textWidthMm, Color color,
                     double rotationDegrees = 0.0);

        /// <summary>
        /// Bitmap from <paramref name="sourceBitmapPath"/> placed at world position.
        /// </summary>
        void AddImage(Point3d worldPt, string sourceBitmapPath,
                      double widthMm, double heightMm);

        /// <summary>
        /// Filled rectangle at world position.
        /// </summary>
        void AddFilledRectangle(Point3d worldPt, double widthMm, double heightMm, Color fill);

        /// <summary>
        /// Filled rounded rectangle; each corner is rounded only when its flag is set.
        /// </summary>
        void AddFilledRoundedRectangle(Point3d worldPt, double widthMm, double heightMm,
                                       double cornerRadiusMm,
                                       bool roundTL, bool roundTR,
                                       bool roundBR, bool roundBL,
                                       Color fill);

        /// <summary>
        /// Outlined rectangle at world position.
        /// </summary>
        void AddOutlinedRectangle(Point3d worldPt, double widthMm, double heightMm, Color stroke);

        /// <summary>
        /// Line segment from <paramref name="worldStart"/> to
        /// <paramref name="worldEnd"/> with stroke colour + weight (mm).
        /// </summary>
        void AddLine(Point3d worldStart, Point3d worldEnd, Color color, double strokeWeightMm);

        /// <summary>
        /// Circle centred at <paramref name="worldPt"/> with
        /// <paramref name="radiusMm"/> radius, stroked in
        /// <paramref name="color"/>.
        /// </summary>
        void AddCircle(Point3d worldPt, double radiusMm, Color color);

        /// <summary>
        /// Filled ring centred at <paramref name="worldPt"/>
        /// with outer radius <paramref name="outerRadiusMm"/> and inner
        /// radius <paramref name="innerRadiusMm"/>.
        /// </summary>
        void AddFilledRing(Point3d worldPt, double outerRadiusMm, double innerRadiusMm, Color color);

        /// <summary>
        /// Filled ring arc from <paramref name="startDeg"/> to
        /// <paramref name="endDeg"/>. <paramref name="thicknessMm"/> is the
        /// ring's stroke width (outer radius minus inner radius).
        /// </summary>
        void AddFilledQuarterRing(Point3d worldPt,
                                  double radiusMm,
                                  double thicknessMm,
                                  double startDeg,
                                  double endDeg,
                                  Color color);

        /// <summary>
        /// North arrow ring, rotated by angleDeg.
        /// </summary>
        void AddNorthIcon(Point3d worldPt, double radiusMm, double angleDeg, Color color);

        /// <summary>
        /// Clock icon: a ring with hour and minute hands at
        /// <paramref name="hourAngleDeg"/> and <paramref name="minuteAngleDeg"/>.
        /// </summary>
        void AddClockIcon(Point3d worldPt, double radiusMm,
                          double hourAngleDeg, double minuteAngleDeg,
                          Color color);
    }
}
