using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace syrarix.Core.Geometry;

/// <summary>
/// Configuration for a single cleanup step in the pipeline.
/// </summary>
public class MeshCleanupStepConfig
{
    /// <summary>Which cleanup step to run.</summary>
    public MeshCleanupStep Step { get; init; }

    /// <summary>Whether this step is enabled.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>Tolerance for vertex welding (only used with WeldVertices step).</summary>
    public float WeldTolerance { get; init; } = 0.001f;
}

/// <summary>
/// Report from a single cleanup step.
/// </summary>
public class MeshCleanupStepReport
{
    /// <summary>Which step was run.</summary>
    public MeshCleanupStep Step { get; init; }

    /// <summary>Vertex count before this step.</summary>
    public int VerticesBefore { get; init; }

    /// <summary>Vertex count after this step.</summary>
    public int VerticesAfter { get; init; }

    /// <summary>Face count before this step.</summary>
    public int FacesBefore { get; init; }

    /// <summary>Face count after this step.</summary>
    public int FacesAfter { get; init; }

    /// <summary>Number of elements changed/removed by this step.</summary>
    public int ElementsChanged { get; init; }

    /// <summary>Elapsed time in milliseconds.</summary>
    public double ElapsedMs { get; init; }
}

/// <summary>
/// Report from a complete cleanup pipeline run.
/// </summary>
public class MeshCleanupReport
{
    /// <summary>Reports for each step that was executed.</summary>
    public List<MeshCleanupStepReport> Steps { get; init; } = new();

    /// <summary>Total vertex count before pipeline.</summary>
    public int TotalVerticesBefore { get; init; }

    /// <summary>Total vertex count after pipeline.</summary>
    public int TotalVerticesAfter { get; init; }

    /// <summary>Total face count before pipeline.</summary>
    public int TotalFacesBefore { get; init; }

    /// <summary>Total face count after pipeline.</summary>
    public int TotalFacesAfter { get; init; }

    /// <summary>Total elapsed time in milliseconds.</summary>
    public double TotalElapsedMs { get; init; }
}

/// <summary>
/// Defines a cleanup profile — a named sequence of steps.
/// </summary>
public class MeshCleanupProfile
{
    /// <summary>Ordered list of steps to execute.</summary>
    public List<MeshCleanupStepConfig> Steps { get; init; } = null!;

    /// <summary>
    /// Standard CPU profile: remove degenerate → weld → dedup → compute normals.
    /// </summary>
    public static MeshCleanupProfile Standard()
    {
        // Step order matters: degenerate faces go first so they cannot take part in welding, and
        // duplicates are removed after welding because merged points can make two faces share all
        // three vertices. Normals come last so they reflect the final faces.
        return new MeshCleanupProfile
        {
            Steps = new List<MeshCleanupStepConfig>
            {
                new() { Step = MeshCleanupStep.RemoveDegenerateFaces },
                new() { Step = MeshCleanupStep.WeldVertices, WeldTolerance = 0.001f },
                new() { Step = MeshCleanupStep.RemoveDuplicateFaces },
                new() { Step = MeshCleanupStep.ComputeNormals },
            }
        };
    }
}

/// <summary>
/// Executes a sequence of mesh cleanup steps, collecting metrics per step.
/// </summary>
public static class MeshCleanupPipeline
{
    /// <summary>
    /// Runs a lightweight (CPU-only) cleanup pipeline with per-step metrics.
    /// </summary>
    public static MeshCleanupReport RunLightweight(CoreMesh mesh, MeshCleanupProfile profile, Action<string>? logger = null)
    {
        var sw = Stopwatch.StartNew();
        var totalVertsBefore = mesh.VertexCount;
        var totalFacesBefore = mesh.TriangleCount;
        var stepReports = new List<MeshCleanupStepReport>();

        // Disabled steps are skipped and leave no entry in the report, so Steps may be shorter
        // than the profile. Steps run in list order, and each one mutates the same mesh in place.
        foreach (var stepConfig in profile.Steps.Where(s => s.Enabled))
        {
            // Counts are captured per step, not reused from the previous step's "after", so each
            // report stands alone even if a step changes both vertices and faces.
            var vertsBefore = mesh.VertexCount;
            var facesBefore = mesh.TriangleCount;
            var stepSw = Stopwatch.StartNew();

            // Stays 0 for ComputeNormals and for any step value without a case, so those report
            // nothing changed even though they ran.
            int changed = 0;
            switch (stepConfig.Step)
            {
                case MeshCleanupStep.RemoveDegenerateFaces:
                    // This step reports its own count; the next two derive theirs from the drop in
                    // vertex or face count instead.
                    changed = mesh.RemoveDegenerateFaces();
                    break;
                case MeshCleanupStep.WeldVertices:
                    mesh.WeldVertices(stepConfig.WeldTolerance);
                    // Example: 1200 vertices before and 950 after welding gives 250 changed. This
                    // assumes welding never adds vertices; a rise would show as a negative count.
                    changed = vertsBefore - mesh.VertexCount;
                    break;
                case MeshCleanupStep.RemoveDuplicateFaces:
                    mesh.RemoveDuplicateFaces();
                    // Counts removed faces, e.g. 800 before and 790 after gives 10.
                    changed = facesBefore - mesh.TriangleCount;
                    break;
                case MeshCleanupStep.ComputeNormals:
                    mesh.ComputeNormals();
                    break;
            }

            stepSw.Stop();
            stepReports.Add(new MeshCleanupStepReport
            {
                Step = stepConfig.Step,
                VerticesBefore = vertsBefore,
                VerticesAfter = mesh.VertexCount,
                FacesBefore = facesBefore,
                FacesAfter = mesh.TriangleCount,
                ElementsChanged = changed,
                ElapsedMs = stepSw.Elapsed.TotalMilliseconds,
            });

            // Printed with one decimal place, while the report keeps the full-precision elapsed
            // time.
            logger?.Invoke($"  {stepConfig.Step}: {changed} changed ({stepSw.Elapsed.TotalMilliseconds:F1}ms)");
        }

        sw.Stop();
        // Totals compare the mesh before the first step with after the last, so they include steps
        // that report no change of their own.
        return new MeshCleanupReport
        {
            Steps = stepReports,
            TotalVerticesBefore = totalVertsBefore,
            TotalVerticesAfter = mesh.VertexCount,
            TotalFacesBefore = totalFacesBefore,
            TotalFacesAfter = mesh.TriangleCount,
            TotalElapsedMs = sw.Elapsed.TotalMilliseconds,
        };
    }
}
