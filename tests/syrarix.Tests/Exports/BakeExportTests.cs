/*
 * Bakes the computed sunlight analysis into the host document and checks the layers it leaves. An
 * empty target list fails. Baking sun hours puts exactly one mesh-bearing layer under the sunlight
 * analysis path, with two filled sublayers beneath it.
 */
using Rhino.Commands;
using Rhino.Geometry;
using syrarix.Exporters;

namespace syrarix.Tests.Exports;

/// <summary>The export's bake: a computed analysis written into the drawing on its own layers.</summary>
[Collection(ExportFixture.Collection)]
public class BakeExportTests
{
    [Fact]
    public void Baking_sun_hours_adds_the_analysed_ground_and_its_legend_and_statistics_on_sublayers()
    {
        ExportFixture.WithComputedSunlight((doc, _) =>
        {
            Assert.Equal(Result.Failure, BakeExporter.BakeSelectedAnalyses(doc, []));
            Assert.Equal(Result.Success, BakeExporter.BakeSelectedAnalyses(doc, [AnalysisBakeTargetKind.SunHours], true, true));

            var layers = doc.Layers.Where(l => l.FullPath.StartsWith("syrarix::Analysis::Sunlight::")).ToList();
            var results = Assert.Single(layers, l => doc.Objects.FindByLayer(l).Any(o => o.Geometry is Mesh));
            // Sublayers that hold no objects are not counted.
            var annotations = layers.Where(l => l.FullPath.StartsWith(results.FullPath + "::") && doc.Objects.FindByLayer(l).Length > 0).ToList();
            Assert.Equal(2, annotations.Count);
        });
    }
}
