using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using syrarix.Exporters.Report;

namespace syrarix
{
    /// <summary>
    /// The document's named views as the report export offers them: all of them for the image,
    /// the perspective ones for the report's perspective page.
    /// </summary>
    internal static class NamedViewPicker
    {
        /// <summary>
        /// Id is the view's index in the document's named view table.
        /// </summary>
        internal sealed record Entry(int Id, string Name);

        internal static IEnumerable<Entry> ListAll(RhinoDoc doc) => List(doc, perspectiveOnly: false);

        internal static IEnumerable<Entry> ListPerspective(RhinoDoc doc) => List(doc, perspectiveOnly: true);

        /// <summary>
        /// Null when there is no such named view, its camera is invalid, or perspectiveOnly rules
        /// out a parallel view.
        /// </summary>
        internal static ViewportInfo TryGetCamera(RhinoDoc doc, int id, bool perspectiveOnly)
        {
            var camera = doc?.NamedViews[id]?.Viewport;
            if (camera == null || !camera.IsValidCamera || (perspectiveOnly && !camera.IsPerspectiveProjection))
                return null;
            return camera;
        }

        /// <summary>
        /// The named view's camera with the view's own display mode, to apply to that view later.
        /// </summary>
        internal static ReportPerspectiveSnapshot Capture(RhinoView view, Entry entry)
        {
            if (view == null || entry == null)
                return null;
            return ReportPerspectiveSnapshot.FromCamera(
                TryGetCamera(view.Document, entry.Id, perspectiveOnly: false),
                view.ActiveViewport.DisplayMode?.Id ?? Guid.Empty);
        }

        private static IEnumerable<Entry> List(RhinoDoc doc, bool perspectiveOnly)
        {
            if (doc == null)
                yield break;
            for (int i = 0; i < doc.NamedViews.Count; i++)
            {
                if (TryGetCamera(doc, i, perspectiveOnly) != null)
                    yield return new Entry(i, doc.NamedViews[i].Name);
            }
        }
    }
}
