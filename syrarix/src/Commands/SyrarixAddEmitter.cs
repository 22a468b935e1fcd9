/*
 * Lets the user pick curves as particle emitters for the wind manager, and derives an emitter
 * rectangle from a curve's plane. Execute keeps only the curves for which GetEmitterRectangleViaId
 * yields a valid rectangle, and hands their ids to SetEmitterObjects in a single call.
 */
using System;
using System.Collections.Generic;
using syrarix.Data;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace syrarix.Commands
{
    public class SyrarixAddEmitter : Command
    {
        public override string EnglishName => "syrarixAddEmitter";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return Execute();
        }

        internal static Result Execute(AnalysisManager manager = null, bool appendMode = false, bool allowPreselection = false)
        {
            // A supplied manager is used only if it is a WindManager; any other manager falls back
            // to the collection's wind manager.
            var windManager = manager as WindManager ?? SyrarixData.AnalysisManagerCollection.WindManager;
            if (windManager == null)
                return Result.Failure;

            var go = new GetObject();
            go.SetCommandPrompt("Select planar curves defining particle emitters");
            go.EnablePreSelect(allowPreselection, true);
            go.GeometryFilter = ObjectType.Curve;
            go.GroupSelect = false;
            go.SubObjectSelect = false;

            var gr = go.GetMultiple(1, 0);

            if (gr == GetResult.Object)
            {
                var emitterObjectIds = new List<Guid>(go.ObjectCount);
                var hasInvalidSelection = false;
                // Non-planar or unresolvable curves are dropped. The message is printed only when
                // no curve at all was valid, so a mixed selection drops its bad curves silently.
                for (var i = 0; i < go.ObjectCount; i++)
                {
                    var rhObj = go.Object(i)?.Object();
                    if (rhObj != null)
                    {
                        var emitterRectangle = GetEmitterRectangleViaId(rhObj.Id);
                        if (!emitterRectangle.IsValid)
                            hasInvalidSelection = true;
                        else
                            emitterObjectIds.Add(rhObj.Id);
                    }
                }

                if (emitterObjectIds.Count == 0)
                {
                    if (hasInvalidSelection)
                        RhinoApp.WriteLine("Invalid emitter: curves must be planar.");
                    return Result.Failure;
                }

                windManager.SetEmitterObjects(emitterObjectIds, appendMode, true, true);
                return Result.Success;
            }

            if (gr == GetResult.Cancel)
                return Result.Cancel;

            return Result.Failure;
        }

        /// <summary>
        /// The bounding box is taken in the curve plane's coordinates, so its X and Y extents
        /// become the rectangle's intervals within that plane. For example, plane-space extents of
        /// x 1..4 and y 0..2 give a 3 by 2 rectangle. Non-planar curves return Rectangle3d.Unset,
        /// which fails IsValid.
        /// </summary>
        internal static Rectangle3d GetEmitterRectangle(Curve curve)
        {
            if (curve.TryGetPlane(out var plane))
            {
                var bb = curve.GetBoundingBox(plane);

                var xInterval = new Interval(bb.Min.X, bb.Max.X);
                var yInterval = new Interval(bb.Min.Y, bb.Max.Y);

                return new Rectangle3d(plane, xInterval, yInterval);
            }
            return Rectangle3d.Unset;
        }

        internal static Rectangle3d GetEmitterRectangleViaId(Guid id)
        {
            // Returns Unset when there is no active document, the id is not found, or its geometry
            // is not a curve.
            if (RhinoDoc.ActiveDoc?.Objects.FindId(id)?.Geometry is Curve curve)
                return GetEmitterRectangle(curve);

            return Rectangle3d.Unset;
        }
    }
}
