// Grasshopper's part for the Select Trees component (`example grasshopper`), once the command line's
// session has ended: Grasshopper creates the component from its assembly and puts it on a document,
// the user clicks its context menu's "Select all syrarix trees", the document solves, and each output
// prints its values. Grasshopper itself is the stand-in of stubs/Grasshopper.
using System.Reflection;
using Grasshopper.Kernel;
using Rhino;

namespace syrarix.Example;

internal static class GrasshopperPart
{
    public static void Run()
    {
        var type = Assembly.Load("syrarixGH").GetExportedTypes().Single(t => typeof(GH_Component).IsAssignableFrom(t) && !t.IsAbstract);
        var component = (GH_Component)Activator.CreateInstance(type);
        var definition = new GH_Document();
        definition.AddObject(component, false);
        const string selectAll = "Select all syrarix trees";
        RhinoApp.WriteLine($"Grasshopper: {component.Name} > {selectAll}");
        // The menu is made of WinForms items: here those of stubs/WinForms, which stand in for the
        // desktop's signed assembly at run time only, so they are reached through dynamic.
        foreach (var item in ((dynamic)component).BuildContextMenu().Items)
            if (item.Text == selectAll)
                item.PerformClick();
        definition.NewSolution(false);
        foreach (var level in new[] { GH_RuntimeMessageLevel.Remark, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Error })
            foreach (var message in component.RuntimeMessages(level))
                RhinoApp.WriteLine($"  {level}: {message}");
        foreach (var output in component.Params.Output)
            RhinoApp.WriteLine($"  {output.Name}: {string.Join(" | ", output.VolatileData.AllData(true))}");
        definition.RemoveObject(component, false);
    }
}
