/*
 * Pairs a GeoJSON feature with its residual curves as a plain data holder without behavior.
 */
using System.Collections.Generic;
using Rhino.Geometry;
using syrarix.Core.GIS;
using Eto.Forms;
using Eto.Drawing;
using Rhino.Display;

namespace syrarix.GIS
{
    public class ResidualBuilding
    {
        public GeoJsonFeature OriginalFeature { get; set; }
        public List<Curve> ResidualCurves { get; set; }
    }
}
