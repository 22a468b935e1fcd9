namespace Rhino.Geometry.Intersect { internal static class _ns {} }
namespace Rhino.UI { public abstract class MouseCallback {} public class MouseCallbackEventArgs : EventArgs {} public enum CursorStyle { Default } }
namespace Rhino.UI.Gumball { internal static class _ns {} }
namespace Rhino.UI.Controls { internal static class _ns {} }
namespace Rhino.Render { public class RenderMaterial {} public class RenderPropertyChangedEvent : EventArgs {} public class Sun {} public class RenderMaterialTable { internal RenderMaterialTable(RhinoDoc d) {} } }
namespace Rhino.Render.ChangeQueue { internal static class _ns {} }
namespace Rhino.ApplicationSettings { public static class AppearanceSettings {} }
