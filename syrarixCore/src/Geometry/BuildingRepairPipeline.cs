/*
 * Repairs a building mesh in place by running an ordered list of step configs, each sent to one
 * CoreMesh operation, and returns a report with vertex and face counts and timings for each step
 * and for the whole run. A profile supplies the step list, and the two presets differ only in
 * whether UnifyNormals and EnsureOutwardNormals run. Run first triages the mesh with
 * IsUnrepairable and skips every step if it fails, while RunWithProfile skips triage and uses
 * whatever route label its caller passes. The mesh is changed step by step, so each step works on
 * the result of the one before it.
 */
namespace syrarix.Core.Geometry;

/// <summary>
/// Configurable building mesh repair profile.
/// Use presets for common workflows or build custom profiles.
/// </summary>
public class BuildingRepairProfile
{
    /// <summary>
    /// Steps run in list order and may repeat, as the presets do with RemoveDegenerateFaces before
    /// and after WeldVertices. There is no default list, so it must be set before a profile is run,
    /// because RunWithProfile enumerates it directly.
    /// </summary>
    public List<BuildingRepairStepConfig> Steps { get; init; }

    /// <summary>Full repair: weld, dedup, cleanup, normal unification and outward orientation.</summary>
    public static BuildingRepairProfile Full() => new()
    {
        Steps =
        [
            new() { Step = BuildingRepairStep.OrientFacesFromNormals },
            new() { Step = BuildingRepairStep.RemoveDegenerateFaces },
            new() { Step = BuildingRepairStep.WeldVertices, WeldTolerance = 0.01f },
            new() { Step = BuildingRepairStep.RemoveDegenerateFaces },
            new() { Step = BuildingRepairStep.RemoveDuplicateFaces },
            new() { Step = BuildingRepairStep.RemoveOverlappingFaces },
            new() { Step = BuildingRepairStep.RemoveGarbageTriangles },
            new() { Step = BuildingRepairStep.FilterConnectedComponents, MinFaceCount = 4 },
            new() { Step = BuildingRepairStep.UnifyNormals },
            new() { Step = BuildingRepairStep.EnsureOutwardNormals },
            new() { Step = BuildingRepairStep.OrientFacesByVisibility },
            new() { Step = BuildingRepairStep.ComputeCreaseNormals, CreaseAngle = 10f },
        ]
    };

    /// <summary>Preserve source winding: same cleanup as <see cref="Full"/>,
    /// but without the UnifyNormals and EnsureOutwardNormals steps.</summary>
    public static BuildingRepairProfile PreserveSourceWinding() => new()
    {
        Steps =
        [
            new() { Step = BuildingRepairStep.OrientFacesFromNormals },
            new() { Step = BuildingRepairStep.RemoveDegenerateFaces },
            new() { Step = BuildingRepairStep.WeldVertices, WeldTolerance = 0.01f },
            new() { Step = BuildingRepairStep.RemoveDegenerateFaces },
            new() { Step = BuildingRepairStep.RemoveDuplicateFaces },
            new() { Step = BuildingRepairStep.RemoveOverlappingFaces },
            new() { Step = BuildingRepairStep.RemoveGarbageTriangles },
            new() { Step = BuildingRepairStep.FilterConnectedComponents, MinFaceCount = 4 },
             new() { Step = BuildingRepairStep.OrientFacesByVisibility },
            new() { Step = BuildingRepairStep.ComputeCreaseNormals, CreaseAngle = 10f },
        ]
    };
}

/// <summary>
/// Unified building mesh repair orchestrator.
/// Runs cheap triage first, then a single step chain from the given profile.
/// </summary>
public static class BuildingRepairPipeline
{
    /// <summary>
    /// Fast triage: true if the mesh is too broken for proper repair (soup/whale).
    /// </summary>
    public static bool IsUnrepairable(CoreMesh mesh)
    {
        // Cheap pre-filter before the topology diagnostic walk. <4 triangles is
        // unambiguously broken; otherwise decide on the full diagnostics.
        if (mesh.TriangleCount < 4) return true;

        // Meshes with fewer than 4 triangles have already returned true, so from here the two
        // ratio checks decide.
        var diag = mesh.GetDiagnostics();
        // A closed manifold mesh shares each edge between two triangles, giving about 3/2 edges
        // per triangle, so 100 triangles expect 150 edges.
        int maxExpectedEdges = mesh.TriangleCount * 3 / 2;

        // Integer division throughout: with 100 triangles the mesh counts as soup above 75
        // non-manifold edges, and with 101 triangles the limit is 151 / 2 = 75.
        bool isSoup = maxExpectedEdges > 0 && diag.NonManifoldEdges > maxExpectedEdges / 2;
        // Degenerate faces above 30% of triangles also triage the mesh, so 100 triangles allow at
        // most 30.
        bool isDegen = mesh.TriangleCount > 0 && diag.DegenerateFaces > mesh.TriangleCount * 3 / 10;

        return isSoup || isDegen;
    }

    /// <summary>Run the default full-repair chain on the mesh.</summary>
    public static BuildingRepairReport Run(CoreMesh mesh, Action<string>? logger = null)
        => Run(mesh, BuildingRepairProfile.Full(), logger);

    /// <summary>Run a specific repair profile. Triages first; Unrepairable
    /// meshes short-circuit with a no-op report.</summary>
    public static BuildingRepairReport Run(CoreMesh mesh, BuildingRepairProfile profile, Action<string>? logger = null)
    {
        // An unrepairable mesh is returned untouched, with before and after counts equal and no
        // step reports.
        if (IsUnrepairable(mesh))
        {
            logger?.Invoke("  Mesh triaged as Unrepairable");
            return new BuildingRepairReport
            {
                Route = RepairRoute.Unrepairable,
                TotalVerticesBefore = mesh.VertexCount,
                TotalVerticesAfter = mesh.VertexCount,
                TotalFacesBefore = mesh.TriangleCount,
                TotalFacesAfter = mesh.TriangleCount,
            };
        }

        // A null profile falls back to Full, and the route is labelled FullRepair whichever
        // profile is used.
        return RunWithProfile(mesh, profile ?? BuildingRepairProfile.Full(), RepairRoute.FullRepair, logger);
    }

    /// <summary>
    /// Run a specific profile with the given route label. No triage — meant for
    /// callers that have already decided the route themselves.
    /// </summary>
    public static BuildingRepairReport RunWithProfile(
        CoreMesh mesh,
        BuildingRepairProfile profile,
        RepairRoute route = RepairRoute.FullRepair,
        Action<string>? logger = null)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        int vertsBefore = mesh.VertexCount, facesBefore = mesh.TriangleCount;
        var stepReports = new List<BuildingRepairStepReport>();

        // Disabled steps are skipped completely and add no entry to the step reports.
        foreach (var sc in profile.Steps.Where(s => s.Enabled))
        {
            // Counts are taken before each step so that steps whose mesh method returns nothing
            // can still report a change count from the difference.
            int vb = mesh.VertexCount, fb = mesh.TriangleCount;
            var ts = System.Diagnostics.Stopwatch.StartNew();
            int changed = 0;

            switch (sc.Step)
            {
                case BuildingRepairStep.OrientFacesFromNormals:
                    {
                        int acted = mesh.OrientFacesFromNormals();
                        // A negative return leaves the change count at 0 rather than putting a
                        // negative count in the report.
                        if (acted >= 0) changed = acted;
                        break;
                    }
                case BuildingRepairStep.RemoveDegenerateFaces:
                    changed = mesh.RemoveDegenerateFaces();
                    break;
                case BuildingRepairStep.WeldVertices:
                    mesh.WeldVertices(sc.WeldTolerance);
                    // The change count is the number of vertices merged away, so welding 1200
                    // vertices down to 950 reports 250.
                    changed = vb - mesh.VertexCount;
                    break;
                case BuildingRepairStep.RemoveDuplicateFaces:
                    mesh.RemoveDuplicateFaces();
                    // The change count comes from the face-count difference, because the return
                    // value is not used here.
                    changed = fb - mesh.TriangleCount;
                    break;
                case BuildingRepairStep.RemoveOverlappingFaces:
                    changed = mesh.RemoveOverlappingFaces(sc.OverlapTolerance);
                    break;

                case BuildingRepairStep.RemoveGarbageTriangles:
                    changed = mesh.RemoveGarbageTriangles(
                        sc.MaxAspectRatio, sc.SpanMultiplier, sc.AbsoluteMaxEdge);
                    break;

                case BuildingRepairStep.ExtractExteriorShell:
                    changed = mesh.ExtractExteriorShell(sc.RayGridSpacing);
                    break;

                case BuildingRepairStep.FilterConnectedComponents:
                    changed = mesh.FilterConnectedComponents(sc.MinFaceCount);
                    break;

                case BuildingRepairStep.UnifyNormals:
                    // This step, EnsureOutwardNormals and ComputeCreaseNormals leave the change
                    // count at 0, so a zero in their reports does not mean the mesh was left
                    // unchanged.
                    mesh.UnifyNormals();
                    break;

                case BuildingRepairStep.EnsureOutwardNormals:
                    mesh.EnsureOutwardNormals();
                    break;

                case BuildingRepairStep.OrientFacesByVisibility:
                    {
                        int removedOut;
                        // Reoriented faces and twin faces removed through the out parameter are
                        // added together into one change count.
                        changed = mesh.OrientFacesByVisibility(
                            sc.VisibilityRayOffset,
                            sc.VisibilityTwinDistance,
                            sc.RemoveEnclosedTwins,
                            out removedOut)
                            + removedOut;
                        break;
                    }

                case BuildingRepairStep.DissolvePlanarFaces:
                    {
                        mesh.DissolvePlanarFaces(sc.PlanarAngleThreshold);
                        // The change count is the net drop in triangles, so it stays 0 if
                        // dissolving leaves the triangle count the same.
                        changed = fb - mesh.TriangleCount;
                        break;
                    }

                case BuildingRepairStep.ComputeCreaseNormals:
                    mesh.ComputeCreaseNormals(sc.CreaseAngle);
                    break;
            }

            // A step value with no matching case still gets a report, with a change count of 0 and
            // its elapsed time.
            ts.Stop();
            stepReports.Add(new BuildingRepairStepReport
            {
                Step = sc.Step,
                VerticesBefore = vb,
                VerticesAfter = mesh.VertexCount,
                FacesBefore = fb,
                FacesAfter = mesh.TriangleCount,
                ElementsChanged = changed,
                ElapsedMs = ts.Elapsed.TotalMilliseconds,
            });

            logger?.Invoke($"  {sc.Step}: {changed} changed ({ts.Elapsed.TotalMilliseconds:F1}ms)");
        }

        sw.Stop();
        // Total time also covers report building and logging between steps, so it can exceed the
        // sum of the step times.
        return new BuildingRepairReport
        {
            Route = route,
            Steps = stepReports,
            TotalVerticesBefore = vertsBefore,
            TotalVerticesAfter = mesh.VertexCount,
            TotalFacesBefore = facesBefore,
            TotalFacesAfter = mesh.TriangleCount,
            TotalElapsedMs = sw.Elapsed.TotalMilliseconds,
        };
    }
}
