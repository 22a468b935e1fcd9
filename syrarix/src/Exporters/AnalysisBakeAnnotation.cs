/*
 * Turns a named set of geometry items, each with its own color and draw order, into document
 * objects and disposes that geometry when done. AddToDocument finds the Solid hatch pattern, or
 * adds it if it is missing, and gives it to every hatch. It then adds each item on the given
 * layer, using the item's color for both display and print. The items that were added are grouped
 * together and their ids are returned.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using syrarix.Data;
using syrarix.UI;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace syrarix.Exporters
{
    internal sealed class AnalysisBakeAnnotation : IDisposable
    {
        public AnalysisBakeAnnotation(string name)
        {
            Name = name;
        }

        public string Name { get; }
        /// <summary>
        /// Each entry carries its own color and display order, while every entry shares the
        /// annotation's Name. Dispose disposes every Geometry in this list.
        /// </summary>
        public List<(GeometryBase Geometry, Color Color, int DisplayOrder)> Objects { get; } = new List<(GeometryBase, Color, int)>();

        internal List<Guid> AddToDocument(RhinoDoc doc, int layerIndex)
        {
            var solidPatternIndex = doc.HatchPatterns.Find("Solid", true);
            if (solidPatternIndex < 0)
            {
                solidPatternIndex = doc.HatchPatterns.Add(HatchPattern.Defaults.Solid);
            }

            var ids = new List<Guid>();
            foreach (var item in Objects)
            {
                if (item.Geometry is Hatch hatch)
                {
                    // This sets the pattern on the hatch object in the list before it is added, so
                    // the list's own hatches are changed as well.
                    hatch.PatternIndex = solidPatternIndex;
                }

                var attributes = new ObjectAttributes
                {
                    LayerIndex = layerIndex,
                    Name = Name,
                    ColorSource = ObjectColorSource.ColorFromObject,
                    ObjectColor = item.Color,
                    PlotColorSource = ObjectPlotColorSource.PlotColorFromObject,
                    PlotColor = item.Color,
                    DisplayOrder = item.DisplayOrder
                };

                var id = doc.Objects.Add(item.Geometry, attributes);
                // Objects that fail to add return Guid.Empty. They are skipped, so they are left
                // out of both the group and the returned list.
                if (id != Guid.Empty)
                {
                    ids.Add(id);
                }
            }

            // No group is made when nothing was added, and the list is returned empty.
            if (ids.Count > 0)
            {
                doc.Groups.Add(ids);
            }

            return ids;
        }

        public void Dispose()
        {
            foreach (var item in Objects)
            {
                item.Geometry.Dispose();
            }
        }
    }
}
