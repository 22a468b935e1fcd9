/*
 * Creates a SyrarixSelector at the world origin for the current document, adds it to the
 * document's objects and redraws the views so it shows at once.
 */
using syrarix.Data;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;

namespace syrarix.Commands
{
    public class AddSelector : Command
    {
        public override string EnglishName => "syrarixAddSelector";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var selector = new SyrarixSelector(Point3d.Origin, doc);
            doc.Objects.AddRhinoObject(selector);
            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
