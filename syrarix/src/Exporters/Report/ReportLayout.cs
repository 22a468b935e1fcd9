using Rhino;
using Rhino.Display;
using Rhino.FileIO;
using Rhino.Geometry;
using System.Drawing;

namespace syrarix.Exporters.Report;

class ReportLayout
{
    internal List<Point3d>    PageOrigins { get; private set; }
    internal RhinoPageView?   PageView    { get; private set; }
    internal Size             PageSize    { get; private set; }

    internal string? TempDirectory { get; set; }

    // Link areas that ReportLinks.AddPdfAnnotations adds to the exported PDF.
    internal List<ReportLinkArea> Hyperlinks { get; } = [];

    // Page number of the page view a deserialized report belongs to; -1 once
    // InitializeReadData has found that view, or when the report was not read.
    int _deserializedNumber;

    /// <summary>
    /// Page origins are each page's top-left corner in model coordinates and pageSize is in
    /// millimetres already rotated to the page orientation.
    /// </summary>
    internal ReportLayout(RhinoPageView? pageView, List<Point3d> pageOrigins,
        Size orientedPageSize, int deserializedNumber = -1)
    {
        PageView = pageView;
        PageOrigins = pageOrigins;
        PageSize = orientedPageSize;
        _deserializedNumber = deserializedNumber;
    }

    // Runs after reading, once the document's page views exist.
    internal void InitializeReadData()
    {
        // -1 means there is no pending page number to resolve.
        if (_deserializedNumber == -1) return;
        RhinoPageView? view = RhinoDoc.ActiveDoc.Views.GetPageViews()
            .FirstOrDefault(v => v.PageNumber == _deserializedNumber);
        // If no page view has the stored number yet, the number is kept so a later call can try
        // again.
        if (view is { })
        {
            PageView = view;
            _deserializedNumber = -1;
        }
    }
}
