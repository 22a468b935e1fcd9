/*
 * Lets the user pick or draw a closed plot boundary curve, then records that curve's object id as
 * the site boundary in SyrarixData. Execute calls GetBoundary, which keeps prompting until it gets
 * a closed curve, a newly drawn polyline, a cancel, or an empty Enter. Only a closed curve coming
 * back from GetBoundary is stored. A null result means Execute reports Failure and leaves the
 * stored id unchanged. In draw mode a new polyline curve is added to the document before it is
 * returned, so it persists even when the caller only needs its id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using syrarix.Data;

namespace syrarix.Commands
{
    public class PickSitePlotOutlineCommand : Command
    {
        public override string EnglishName => "syrarixPickSitePlotOutline";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return Execute(doc);
        }

        /// <summary>
        /// Both a skipped prompt (null) and non-curve geometry end as Failure here. SiteBoundaryId
        /// is written only on success.
        /// </summary>
        public static Result Execute(RhinoDoc doc)
        {
            var obj = GetBoundary(doc);
            if (obj?.Geometry is Curve curve && curve.IsClosed)
            {
                SyrarixData.SiteBoundaryId = obj.Id;
                return Result.Success;
            }

            return Result.Failure;
        }

        public static RhinoObject GetBoundary(RhinoDoc doc)
        {
            // Each pass builds a fresh GetObject. An open curve, an abandoned drawing, or a
            // drawing with fewer than three points drops back here and prompts again. The loop
            // ends only through a return.
            while (true)
            {
                var go = new GetObject();
                go.SetCommandPrompt("Select plot boundary curve : [Enter to skip] ");
                go.EnablePreSelect(true, true);
                go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
                go.SubObjectSelect = false;
                // With this enabled, pressing Enter yields GetResult.Nothing. That is the "skip"
                // offered in the prompt, and it returns null just like Escape does.
                go.AcceptNothing(true);
                var optDraw = go.AddOption("Draw");

                var res = go.Get();
                if (res == GetResult.Cancel || res == GetResult.Nothing)
                {
                    return null;
                }

                if (res == GetResult.Option && go.OptionIndex() == optDraw)
                {
                    var pts = new List<Point3d>();
                    GetResult gpRes;
                    // Collects one point per pass. An empty Enter (Nothing) finishes the drawing,
                    // and any other result, such as Escape, abandons it.
                    while (true)
                    {
                        var gp = new GetPoint();
                        gp.SetCommandPrompt(pts.Count == 0 ? "Start point" : "Next point (Enter to close)");
                        gp.AcceptNothing(true);

                        if (pts.Count > 0)
                        {
                            gp.SetBasePoint(pts.Last(), true);
                            // The handler is attached only once a point exists. It reads the
                            // shared pts list, so the preview redraws every segment placed so far
                            // plus a rubber-band line from the last point to the cursor.
                            gp.DynamicDraw += (sender, e) =>
                            {
                                if (pts.Count > 0)
                                {
                                    for (int i = 0; i < pts.Count - 1; i++)
                                    {
                                        e.Display.DrawLine(pts[i], pts[i + 1], System.Drawing.Color.Black);
                                    }
                                    e.Display.DrawLine(pts.Last(), e.CurrentPoint, System.Drawing.Color.Black);
                                }
                            };
                        }

                        gpRes = gp.Get();
                        if (gpRes == GetResult.Nothing)
                        {
                            break;
                        }
                        else if (gpRes == GetResult.Point)
                        {
                            pts.Add(gp.Point());
                        }
                        else
                        {
                            break;
                        }
                    }

                    // Only an Enter finishes a drawing. Escape or any other result throws the
                    // points away and returns to the selection prompt.
                    if (gpRes != GetResult.Nothing)
                    {
                        continue;
                    }

                    // An outline needs at least three points to enclose an area. For example, two
                    // clicks followed by Enter fall through to continue and restart the prompt.
                    if (pts.Count >= 3)
                    {
                        var polyline = new Polyline(pts);
                        // The point is appended only when the last click did not land exactly on
                        // the start point. For example, clicks A, B, C, D become the closed path
                        // A, B, C, D, A.
                        if (!polyline.IsClosed)
                        {
                            polyline.Add(polyline[0]);
                        }
                        var crv = polyline.ToPolylineCurve();
                        var id = doc.Objects.AddCurve(crv);
                        doc.Views.Redraw();
                        // Returning the document object lets Execute read Geometry and Id the same
                        // way it does for a picked curve.
                        return doc.Objects.FindId(id);
                    }
                    else
                    {
                        continue;
                    }
                }
                if (res == GetResult.Object)
                {
                    var objRef = go.Object(0);
                    var curve = objRef.Curve();
                    // Curve() yields null for non-curve references. Open curves are rejected here
                    // and the prompt repeats.
                    if (curve != null && curve.IsClosed)
                    {
                        return objRef.Object();
                    }
                    else
                    {
                        RhinoApp.WriteLine("Error: Plot Boundary must be a Closed Curve.");
                        // The rejected curve is deselected because otherwise the next
                        // preselect-enabled prompt would pick it up again straight away.
                        doc.Objects.UnselectAll();
                        doc.Views.Redraw();
                    }
                }
            }
        }

    }
}
