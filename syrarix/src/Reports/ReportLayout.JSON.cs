/*
 * Holds a printed report's layout: the page view, the origin of each page on it and the oriented
 * page size. It also keeps a page number that, when not -1, marks a page view still to be looked
 * up after a file is read.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using syrarix.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace syrarix.Reports;

internal class ReportLayout
{
    internal RhinoPageView PageView { get; private set; }
    internal List<Point3d> PageOrigins { get; private set; }
    internal Size PageSize { get; private set; }

    private int _deserializedNumber;

    internal ReportLayout(RhinoPageView pageView, List<Point3d> pageOrigins, Size orientedPageSize, int deserializedNumber = -1)
    {
        this.PageView = pageView;
        this.PageOrigins = pageOrigins;
        this.PageSize = orientedPageSize;
        this._deserializedNumber = deserializedNumber;
    }

    // Fixes pageView object to correct pageView read from file after doc loaded
    internal void InitializeReadData()
    {
        // -1 means the page view is already resolved. If no page view with the stored number
        // exists yet, the number is kept so a later call can retry.
        if (_deserializedNumber == -1)
            return;

        // try to find the deserialized pageView
        var pageView = RhinoDoc.ActiveDoc.Views.GetPageViews()
            .Where(v => v.PageNumber == _deserializedNumber)
            .FirstOrDefault();

        if (pageView != null)
        {
            PageView = pageView;
            _deserializedNumber = -1;
        }
    }
}
