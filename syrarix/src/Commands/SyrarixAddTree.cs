using global::Rhino;
using global::Rhino.Commands;
using global::Rhino.DocObjects;
using global::Rhino.Geometry;
using global::Rhino.Input;
using global::Rhino.Input.Custom;
using syrarix.Data;
using syrarix.SceneGeneration;
using syrarix.Utils;

namespace syrarix.Commands;

/// <summary>
/// Adds a tree by running the shared vegetation workflow of <see cref="SyrarixAddVegetation"/>.
/// </summary>
public class SyrarixAddTree : Command
{
    public override string EnglishName => "syrarixAddTree";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // The document passed by Rhino is forwarded; tree placement has no separate logic here.
        return SyrarixAddVegetation.Execute(doc);
    }
}
