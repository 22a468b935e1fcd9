using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;

namespace syrarix.Exporters.Report.Chapters
{
    /// <summary>
    /// Everything a chapter needs to draw itself: the Rhino document, the page geometry, the layer
    /// attributes, and the shared page-emitting functions.
    /// </summary>
    internal sealed class ReportContext
    {
        /// <summary>
        /// The null! initialisers only silence nullability checks; every property has to be set
        /// when the context is created.
        /// </summary>
        public RhinoDoc Doc { get; init; } = null!;
        public ReportPageLayout PageLayout { get; init; } = null!;

        public ObjectAttributes Black { get; init; } = null!;
        public ObjectAttributes Line { get; init; } = null!;
        public ObjectAttributes Orange { get; init; } = null!;
        public ObjectAttributes Grey { get; init; } = null!;

        /// <summary>
        /// Emits a page and draws its body, which receives a page point and an index.
        /// </summary>
        public Action<Action<Point3d, int>> EmitPage { get; init; } = null!;

        /// <summary>
        /// Aligns the verso geometry of a tandem page (figure left, caption right).
        /// </summary>
        public Action AlignVerso { get; init; } = null!;

        /// <summary>
        /// Draws a body into a specific horizontal slot
        /// (0 = figure page, 1 = caption page).
        /// Used for the tandem figure+caption layout.
        /// </summary>
        public Action<int, Action<Point3d, int>> EmitFixedSlot { get; init; } = null!;
    }
}
