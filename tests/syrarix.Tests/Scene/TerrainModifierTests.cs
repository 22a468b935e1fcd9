/*
 * Runs terrain modifiers directly on a flat 21 x 21 vertex grid, without the host document. It
 * checks a committed sculpt stroke, a cut hole undone by restoring the stack, land-cover rings
 * with a hole, road corridors with their slopes and junctions, and a whole stack serialised and
 * restored. A single modifier runs through Process and a Stack through Execute, both taking and
 * returning mesh states. Results are read back as vertex heights with HeightAt or as triangle
 * counts per class.
 */
using System.Runtime.InteropServices;
using syrarix.Core.Geometry;
using syrarix.Core.GIS.LandCover;
using syrarix.Core.ModifierStack.Geometry;
using syrarix.Data.LandCover;
using Stack = syrarix.Core.ModifierStack.ModifierStack;

namespace syrarix.Tests.Scene;

/// <summary>The terrain modifiers the scene's stack runs: sculpt strokes, land-cover layers, roads.</summary>
public class TerrainModifierTests
{
    // A flat 20 x 20 terrain at height 5, one vertex per unit.
    private static MeshDataState Flat(float z = 5)
    {
        // 21 x 21 = 441 vertices, one per unit across 20 units.
        var elevations = Enumerable.Repeat(z, 21 * 21).ToArray();
        return new MeshDataState(CoreMesh.CreateTerrainGrid(elevations, 21, 21, new float[] { 0, 0, 20, 0, 0, 20, 20, 20 })!);
    }

    private static float HeightAt(MeshDataState state, double x, double y)
    {
        // All vertex floats are copied out and scanned for a vertex within 1e-3 of (x, y). It
        // throws when there is none, so x and y must be whole numbers from 0 to 20.
        var p = new float[state.CoreMesh.VertexCount * 3];
        Marshal.Copy(state.CoreMesh.VertexPointer, p, 0, p.Length);
        for (int i = 0; i < p.Length; i += 3)
            if (Math.Abs(p[i] - x) < 1e-3 && Math.Abs(p[i + 1] - y) < 1e-3) return p[i + 2];
        throw new InvalidOperationException($"no vertex at {x},{y}");
    }

    [Fact]
    public void Sculpt_stroke_committed_in_a_session_is_replayed_by_the_stack_and_undone_by_its_history()
    {
        var input = Flat();
        var sculpt = new SculptModifier();
        var stack = new Stack { sculpt };
        using (var session = sculpt.BeginSession(input))
        {
            // The dab at (10, 10) raises the centre from 5 to 6, while (10, 14), four units away,
            // stays at 5.
            session.Apply(new SculptDab(new SculptPoint(10, 10, 5), new SculptPoint(0, 0, 1), 3, 1, SculptBrushMode.Volume, falloff: 1));
            Assert.Equal(1, session.PendingDabCount);
            // Vertex index 220 is row 10 * 21 + column 10, the vertex at (10, 10).
            Assert.Contains(220, session.GetPreviewUpdates().Indices);
            // The stroke is committed before the session is disposed, which leaves StrokeCount at
            // 1.
            session.CommitStroke(input);
        }
        Assert.Equal(1, sculpt.StrokeCount);
        var result = (MeshDataState)stack.Execute(input);
        Assert.Equal(6, HeightAt(result, 10, 10), 3);
        Assert.Equal(5, HeightAt(result, 10, 14), 3);

        var restored = new SculptModifier();
        // The serialised state replays the same stroke on a fresh modifier.
        restored.RestoreState(sculpt.SerializeState());
        Assert.Equal(6, HeightAt((MeshDataState)restored.Process(input), 10, 10), 3);

        // Removing the only stroke brings the centre back to the flat height of 5.
        sculpt.Strokes = sculpt.Strokes.RemoveAt(0);
        Assert.Equal(5, HeightAt((MeshDataState)stack.Execute(input), 10, 10), 3);
    }

    [Fact]
    public void Stack_restored_to_a_state_without_the_hole_runs_again_instead_of_keeping_the_cut()
    {
        var input = Flat();
        var cut = new CutHoleModifier();
        var stack = new Stack { cut };
        string before = stack.SerializeStack();
        cut.SetPolyline(new float[] { 5, 5, 15, 5, 15, 15, 5, 15 });
        // With a polyline set, Execute returns a new state instead of the input.
        Assert.NotSame(input, stack.Execute(input));

        // Undo restores the recorded stack into the same modifier; without a polyline it passes its input through.
        stack.RestoreStack(before);
        Assert.False(cut.HasPolyline);
        // The returned object is the input instance itself, not a copy.
        Assert.Same(input, stack.Execute(input));
    }

    [Fact]
    public void Land_cover_layer_classes_the_triangles_inside_its_rings_with_inner_rings_as_holes()
    {
        var layer = new LandCoverLayer { Class = LandCoverClass.Forest };
        layer.Polygons.Add(new LandCoverPolygonData { Outer = new float[] { 2, 2, 18, 2, 18, 18, 2, 18 } });
        var modifier = LandCoverLayerModifier.FromLayer(layer, 1);
        // The outer ring spans 2 to 18, and the inner ring from 8 to 12 cuts a 4 x 4 hole in it.
        modifier.SetRings(new[]
        {
            new KeyValuePair<Guid, float[]>(Guid.NewGuid(), new float[] { 2, 2, 18, 2, 18, 18, 2, 18 }),
            new KeyValuePair<Guid, float[]>(Guid.NewGuid(), new float[] { 8, 8, 12, 8, 12, 12, 8, 12 })
        });

        var state = Assert.IsType<LandCoverMeshState>(modifier.Process(Flat()));
        // 16 x 16 cells of two triangles, less the 4 x 4 hole.
        Assert.Equal((16 * 16 - 4 * 4) * 2, state.TriangleCountByClass[LandCoverClass.Forest]);
        // The grid has 20 * 20 * 2 = 800 triangles; Forest takes 480, which leaves 320 as Ground.
        Assert.Equal(800 - 480, state.TriangleCountByClass[LandCoverClass.Ground]);
        // The area is 256 - 16 = 240 square units.
        Assert.Equal(16 * 16 - 4 * 4, modifier.Area, 6);
        // One mesh per class present, Forest and Ground.
        Assert.Equal(2, state.BuildClassMeshes().Count);

        modifier.ClearCurves();
        // After ClearCurves the area is 16 * 16 = 256, the outer square with no hole.
        Assert.Equal(16 * 16, modifier.Area, 6);
    }

    [Fact]
    public void Road_grades_the_terrain_under_it_cuts_a_slope_beside_it_and_finds_the_crossing()
    {
        var roads = new CorridorModifier();
        roads.Width.CurrentValue = 4;
        roads.CutSlopeAngle.CurrentValue = 45;
        var east = Guid.NewGuid();
        // An east-west road at height 3 along y = 10, four units wide, so two units to each side.
        roads.SetCurve(east, new double[] { 0, 10, 3, 20, 10, 3 }, false, null);

        var graded = (MeshDataState)roads.Process(Flat());
        Assert.Equal(3, HeightAt(graded, 10, 10), 3);
        Assert.Equal(3, HeightAt(graded, 10, 12), 3);
        // One unit past the road edge, at y = 13, the 45° slope has risen by 1, from 3 to 4. By y
        // = 16 the slope would reach 7, so the terrain's own 5 remains.
        Assert.Equal(4, HeightAt(graded, 10, 13), 3);
        Assert.Equal(5, HeightAt(graded, 10, 16), 3);
        // The road lies below the ground, so there is only cut and no fill.
        Assert.True(roads.LastRoadArea > 0 && roads.LastCutArea > 0 && roads.LastFillArea == 0);
        Assert.Empty(roads.Intersections);

        int changes = 0;
        roads.IntersectionsChanged += (_, _) => changes++;
        roads.SetCurve(Guid.NewGuid(), new double[] { 10, 0, 3, 10, 20, 3 }, false, null);
        var crossing = Assert.Single(roads.Intersections);
        // A north-south road along x = 10 crosses the first one at (10, 10) with four arms.
        Assert.Equal((10.0, 10.0, 4), (crossing.X, crossing.Y, crossing.ArmCount));
        Assert.Equal(1, changes);
        // A road ending on another makes a three-way junction.
        roads.SetCurve(Guid.NewGuid(), new double[] { 5, 0, 3, 5, 10, 3 }, false, null);
        Assert.Equal(new[] { 3, 4 }, roads.Intersections.Select(j => j.ArmCount).OrderBy(n => n));

        roads.RemoveCurve(east);
        // Without the east-west road, the roads at x = 5 and x = 10 never meet.
        Assert.Empty(roads.Intersections);
    }

    [Fact]
    public void Stack_written_and_read_keeps_each_modifier_and_its_settings()
    {
        var input = Flat();
        var roads = new CorridorModifier();
        var road = Guid.NewGuid();
        roads.SetCurve(road, new double[] { 0, 10, 3, 20, 10, 3 }, false, new CorridorCurveData { Name = "Main", Width = 2 });
        var sculpt = new SculptModifier();
        using (var session = sculpt.BeginSession(input))
        {
            session.Apply(new SculptDab(new SculptPoint(4, 4, 5), new SculptPoint(0, 0, 1), 2, 2, SculptBrushMode.Volume, falloff: 1));
            session.CommitStroke(input);
        }
        var layer = new LandCoverLayerModifier { Class = LandCoverClass.Water };
        layer.SetRing(Guid.NewGuid(), new float[] { 0, 0, 6, 0, 6, 6, 0, 6 });
        var stack = new Stack { layer, roads, sculpt };
        // The original stack's result is the reference for the restored stack.
        var expected = (MeshDataState)stack.Execute(input);

        var read = new Stack();
        // Restoring into an empty stack rebuilds the same modifiers, in the same order, with their
        // settings.
        read.RestoreStack(stack.SerializeStack());
        Assert.Equal(new[] { typeof(LandCoverLayerModifier), typeof(CorridorModifier), typeof(SculptModifier) }, read.Select(m => m.GetType()));
        var readRoads = (CorridorModifier)read[1];
        Assert.Equal(("Main", 2.0), (readRoads.GetCurve(road)!.Name, readRoads.GetCurve(road)!.Width!.Value));
        var actual = (MeshDataState)read.Execute(input);
        Assert.Equal(((LandCoverMeshState)expected).TriangleCountByClass, ((LandCoverMeshState)actual).TriangleCountByClass);
        // The points sample the road (10, 10), the sculpt dab (4, 4), the slope beside the road
        // (10, 11) and untouched ground (15, 15).
        foreach (var (x, y) in new[] { (10.0, 10.0), (4.0, 4.0), (10.0, 11.0), (15.0, 15.0) })
            Assert.Equal(HeightAt(expected, x, y), HeightAt(actual, x, y), 3);
    }
}
