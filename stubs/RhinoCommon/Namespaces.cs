// Part of the RhinoCommon stand-in: Rhino namespaces the plug-in imports that hold no type it uses.
namespace Rhino.UI.Controls { internal static class NamespaceMarker {} }
namespace Rhino.Render.ChangeQueue { internal static class NamespaceMarker {} }
