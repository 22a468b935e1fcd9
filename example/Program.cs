// The host's part, as Rhino does it for a plug-in: it starts with an empty document, loads the
// plug-in (its PlugIn class, OnLoad, its commands), lists the commands, then reads the command line
// from standard input until it ends: a line names a command (the words after it, or the next lines,
// answer its prompts), as on Rhino's command line. Rhino itself is the stand-in of stubs/RhinoCommon.
// With the argument `grasshopper`, Grasshopper's part follows the session (GrasshopperPart.cs).
using System.Reflection;
using Rhino;
using Rhino.Runtime;

StandInHost.Start();
var plugIn = StandInHost.LoadPlugIn(Assembly.Load("syrarix"));
if (plugIn == null)
    return 1;

RhinoApp.WriteLine($"Loaded {plugIn.Name} {plugIn.Version} with {StandInHost.Commands.Count} commands:");
foreach (var command in StandInHost.Commands.OrderBy(c => c.EnglishName, StringComparer.OrdinalIgnoreCase))
    RhinoApp.WriteLine("  " + command.EnglishName);

StandInHost.Run();
if (args.FirstOrDefault() == "grasshopper")
    syrarix.Example.GrasshopperPart.Run();
StandInHost.Shutdown();
return 0;
