using System;
using syrarix.Data;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using syrarix.Telemetry;

namespace syrarix.Commands
{
    /// <summary>
    /// Samples a terrain mesh onto a regular grid and starts the stormwater run on it, then sets
    /// open edges and rain.
    /// </summary>
    public class SyrarixStartStormwater : Command
    {
        public override string EnglishName => "syrarixStartStormwater";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            UsageLogger.Instance.Log("StartStormwaterCmd");
            var swManager = SyrarixData.AnalysisManagerCollection.StormwaterManager;

            // Step 1: Select terrain mesh
            var go = new GetObject();
            go.SetCommandPrompt("Select terrain mesh for stormwater simulation");
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh;
            go.SubObjectSelect = false;
            go.EnablePreSelect(false, true);
            if (go.Get() != GetResult.Object || go.CommandResult() != Result.Success)
                return go.CommandResult();

            var terrainMesh = go.Object(0).Mesh();
            if (terrainMesh == null)
            {
                RhinoApp.WriteLine("Selected object is not a valid mesh.");
                return Result.Failure;
            }

            // Step 2: Prompt for cell size
            var getCellSize = new GetNumber();
            getCellSize.SetCommandPrompt("Cell size");
            getCellSize.SetDefaultNumber(1.0);
            // Strictly above 0.01, so the grid division below never divides by zero.
            getCellSize.SetLowerLimit(0.01, false);
            if (getCellSize.Get() != GetResult.Number || getCellSize.CommandResult() != Result.Success)
                return getCellSize.CommandResult();

            float cellSize = (float)getCellSize.Number();

            // Step 3: Sample terrain height into grid
            var bb = terrainMesh.GetBoundingBox(false);
            double originX = bb.Min.X;
            double originY = bb.Min.Y;
            // Cell count rounds up so the grid covers the whole box; e.g. a 10.5 m wide box at 1 m
            // cells gives 11 columns. A flat or degenerate extent still yields one cell.
            int gridW = Math.Max(1, (int)Math.Ceiling((bb.Max.X - bb.Min.X) / cellSize));
            int gridH = Math.Max(1, (int)Math.Ceiling((bb.Max.Y - bb.Min.Y) / cellSize));
            // Row-major layout: cell (gx, gy) is at gy * gridW + gx, which StartSimulation
            // receives with gridW and gridH.
            var heightField = new float[gridW * gridH];

            for (int gy = 0; gy < gridH; gy++)
            {
                for (int gx = 0; gx < gridW; gx++)
                {
                    // Samples sit on grid corners starting at the box minimum, not cell centres; the
                    // height comes from a vertical ray cast down from above the box, and the closest
                    // point is used only where the ray misses the mesh.
                    var pt = new Point3d(originX + gx * cellSize, originY + gy * cellSize, bb.Max.Z + cellSize);
                    var ray = new Ray3d(pt, -Vector3d.ZAxis);
                    double hitT = Intersection.MeshRay(terrainMesh, ray);
                    Point3d closest = hitT >= 0 ? ray.PointAt(hitT) : Point3d.Unset;
                    int closestIndex = hitT >= 0 ? 0 : terrainMesh.ClosestPoint(pt, out closest, double.MaxValue);
                    if (closestIndex >= 0)
                    {
                        heightField[gy * gridW + gx] = (float)closest.Z;
                    }
                    else
                    {
                        // If no closest point is found the cell takes the lowest terrain height.
                        heightField[gy * gridW + gx] = (float)bb.Min.Z;
                    }
                }
            }

            // Diagnostics: terrain Z range and grid info
            float minZ = float.MaxValue, maxZ = float.MinValue;
            for (int i = 0; i < heightField.Length; i++)
            {
                if (heightField[i] < minZ) minZ = heightField[i];
                if (heightField[i] > maxZ) maxZ = heightField[i];
            }
            RhinoApp.WriteLine($"Sampled {gridW}x{gridH} heightfield ({gridW * gridH} cells) at {cellSize}m resolution.");
            RhinoApp.WriteLine($"[SW-DBG] Terrain Z range: [{minZ:F2}, {maxZ:F2}], origin=({originX:F2}, {originY:F2}), bb={bb}");

            // Step 4: Prompt for rain rate
            var getRain = new GetNumber();
            getRain.SetCommandPrompt("Rain rate (mm/hr)");
            getRain.SetDefaultNumber(50.0);
            // Zero rain is allowed.
            getRain.SetLowerLimit(0.0, true);
            if (getRain.Get() != GetResult.Number || getRain.CommandResult() != Result.Success)
                return getRain.CommandResult();

            float rainRate = (float)getRain.Number();

            // Step 5: Prompt for simulation duration (enter accepts current/previous value)
            var getDuration = new GetNumber();
            getDuration.SetCommandPrompt("Simulation duration (hours)");
            getDuration.SetDefaultNumber(swManager.SimulationDuration.CurrentValue);
            getDuration.SetLowerLimit(0.5, true);
            // Enter keeps the stored duration; any other non-number result aborts before the
            // simulation starts.
            getDuration.AcceptNothing(true);
            var durationResult = getDuration.Get();
            if (durationResult == GetResult.Number)
            {
                swManager.SimulationDuration.CurrentValue = getDuration.Number();
            }
            else if (durationResult != GetResult.Nothing)
            {
                return getDuration.CommandResult();
            }

            // Show the toggle so the user can see the simulation
            swManager.Toggle.Active = true;
            RhinoApp.WriteLine($"[SW-DBG] Toggle.Active={swManager.Toggle.Active}");

            // Start simulation (with outlet boundaries at grid edges)
            swManager.StartSimulation(heightField, gridW, gridH, cellSize,
                0.01f, 30f, 0, 0);
            // Boundaries and rain are set after StartSimulation, which takes neither as
            // parameters. They throw when StartSimulation deferred or returned without a solver.
            try
            {
                swManager.SetOpenBoundaries();
                swManager.SetRainRate(rainRate);
            }
            catch (InvalidOperationException)
            {
            }
            RhinoApp.WriteLine($"[SW-DBG] StartSimulation returned: rain={rainRate} mm/hr, duration={swManager.SimulationDuration.CurrentValue}h");

            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
