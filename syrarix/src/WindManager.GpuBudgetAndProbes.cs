/*
 * Sizes the wind solver grid against GPU memory, turns over-budget requests into a message and a
 * modal dialog, and builds the per-surface probe grids that feed the native solver. The budget
 * helpers take free and total GPU bytes and the memory held by the current solver, subtract a
 * headroom, and turn the rest into a safe cell count and a suggested voxel size. The probe path
 * runs in order: RasterizeSamplingMesh sizes each surface's UV grid,
 * UpdateDynamicAnalysisPreviewLocked maps valid samples into shared probe slots and sends them to
 * the solver, and RefreshSurfaceProbeMaskFromNativeStatuses combines the raster mask with the
 * solver's per-point statuses. A separate debug path reads the solver's cell flags and adds the
 * solid cells to the Rhino document as box meshes.
 */
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Utils;

namespace syrarix
{
    internal partial class WindManager : AnalysisManager, IWindManager
    {
        private static string BuildWindDomainGpuLimitMessage(
            double simWidth,
            double simDepth,
            double simHeight,
            double unitScale,
            long totalCells,
            long maxSafeCells,
            double suggestedResolutionMeters,
            long requiredBytes,
            long availableBytes)
        {
            // A linear scale factor for the domain: the cell ratio is clamped to 1 and its cube
            // root taken, since cell count grows with the cube of the linear size. Example:
            // 8,000,000 requested cells against 1,000,000 safe cells gives a ratio of 0.125 and a
            // factor of 0.5. If either count is not positive, the factor is 0 and the suggested
            // dimensions format as "0".
            double safeScale = totalCells > 0 && maxSafeCells > 0L
                ? Math.Pow(Math.Min(1.0, (double)maxSafeCells / totalCells), 1.0 / 3.0)
                : 0.0;
            // Converts to meters and scales each axis by the same factor; a 100 x 80 x 40 unit
            // domain with unitScale 1 and factor 0.5 suggests 50 x 40 x 20 m.
            double maxWidthMeters = simWidth * unitScale * safeScale;
            double maxDepthMeters = simDepth * unitScale * safeScale;
            double maxHeightMeters = simHeight * unitScale * safeScale;

            return "Requested wind grid is too large to fit on your GPU.\n\n" +
                   $"The requested grid is {totalCells:N0} cells and needs about {FormatGigabytes(requiredBytes)} of GPU memory; " +
                   "about " + FormatGigabytes(availableBytes) + " is currently available for the solver.\n\n" +
                   "Increase voxel size to at least " + FormatMeters(suggestedResolutionMeters) +
                   ", or reduce the simulation domain to about " + FormatDomainDimensionsMeters(maxWidthMeters, maxDepthMeters, maxHeightMeters) + ".";
        }

        private static string FormatGigabytes(long bytes)
        {
            // Uses binary gigabytes (1024^3 bytes). At 10 GB and above no decimals are shown, so
            // 12.3 becomes "12 GB" and 3.456 becomes "3.5 GB"; separators follow the current
            // culture.
            double gb = bytes / 1024.0 / 1024.0 / 1024.0;
            string format = gb >= 10.0 ? "N0" : "N1";
            return gb.ToString(format, CultureInfo.CurrentCulture) + " GB";
        }

        private static string FlattenForCommandLine(string message)
        {
            // Splits on every line-ending style, trims each line, drops blank ones and joins with
            // single spaces, so "A\n\nB" becomes "A B" and the multi-line dialog text fits on one
            // command-line line.
            return string.Join(
                " ",
                message
                    .Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None)
                    .Select(line => line.Trim())
                    .Where(line => line.Length > 0));
        }

        private static string FormatDomainDimensionsMeters(double widthMeters, double depthMeters, double heightMeters)
        {
            // Domain dimensions are always shown as whole meters, through FormatMetersValue with
            // domainDimension set.
            return FormatMetersValue(widthMeters, true) + " x " + FormatMetersValue(depthMeters, true) + " x " + FormatMetersValue(heightMeters, true) + " m";
        }

        private static string FormatMeters(double value)
        {
            return FormatMetersValue(value, false) + " m";
        }

        private static string FormatMetersValue(double value, bool domainDimension)
        {
            // NaN, infinite, zero and negative values all print as "0", which covers the zero
            // scale factor from BuildWindDomainGpuLimitMessage.
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0.0)
                return "0";

            // Values under 10 m that are not domain dimensions keep two decimals, so a suggested
            // voxel size of 0.4567 shows as "0.46" while 12.3 shows as "12".
            string format = domainDimension || value >= 10.0 ? "N0" : "N2";
            return value.ToString(format, CultureInfo.CurrentCulture);
        }

        private static void ShowWindDomainGpuLimitDialog(string message)
        {
            // The dialog is built and shown on Rhino's UI thread, so this can be called from a
            // worker thread.
            RhinoApp.InvokeOnUiThread(new System.Action(() =>
            {
                // Declared before the content is built so the OK button's close callback can
                // capture it; the callback reads it only when clicked, by which time it has been
                // assigned.
                syrarix.UI.SyrarixSkiaModalDialog dialog = null;
                var content = BuildWindDomainGpuLimitDialogContent(message, () => dialog?.Close());
                // Measuring at the fixed 440-wide dialog width with unbounded height gives the
                // height the wrapped message needs.
                content.Measure(new SizeF(
                    440f,
                    float.PositiveInfinity));
                // Rounding up avoids cutting off a fraction of the last line; the same height is
                // passed as initial and maximum content height, while the window itself is limited
                // to 360.
                double contentHeight = Math.Ceiling(content.DesiredSize.Height);

                dialog = new syrarix.UI.SyrarixSkiaModalDialog(
                    content,
                    "Wind Domain Too Large",
                    dialogWidth: 440,
                    initialContentHeight: contentHeight,
                    maxContentHeight: contentHeight,
                    maxWindowHeight: 360);
                dialog.ShowDialog();
            }));
        }

        private static syrarix.UI.Core.Panel BuildWindDomainGpuLimitDialogContent(string message, System.Action onClose)
        {
            var messageLabel = new syrarix.UI.Controls.TextBlock(message)
            {
                Font = syrarix.UI.Core.LabelFont.Body,
                HorizontalAlignment = syrarix.UI.Core.HorizontalAlignment.Stretch,
                TextAlignment = syrarix.UI.Core.TextAlignment.Left,
                LineHeightMultiplier = 1.35f,
                IsSelectable = true
            };

            var okButton = new syrarix.UI.Core.Button("OK")
            {
                FixedWidth = 96f,
                FixedHeight = 30f,
                HorizontalAlignment = syrarix.UI.Core.HorizontalAlignment.Right
            };
            // The button only runs the callback passed in; closing the dialog is left to the
            // caller.
            okButton.Clicked.Subscribe(_ => onClose());

            var root = new syrarix.UI.Core.StackPanel
            {
                BackgroundColor = syrarix.UI.Core.StyleManager.GetColor(syrarix.UI.Core.ColorKey.FormBg),
                Orientation = syrarix.UI.Core.Orientation.Vertical,
                Padding = new syrarix.UI.Core.Padding(24f, 20f, 24f, 20f),
                Spacing = 16f
            };
            // The message is added first and the button second, so the button sits below the text
            // in the vertical stack.
            root.AddChild(messageLabel);
            root.AddChild(okButton);
            return root;
        }

        private long EstimateCurrentSolverResidentBytes()
        {
            // Holds the solver lock so the grid dimensions are read from one solver instance while
            // it cannot be swapped.
            lock (_solverLock)
            {
                if (_solver == null)
                    return 0L;

                try
                {
                    // checked arithmetic turns a 64-bit overflow of width x depth x height x
                    // bytes-per-cell into an exception, which the catch below reports as 0 bytes.
                    return checked((long)_solver.GridWidth * _solver.GridDepth * _solver.GridHeight * LBM_BYTES_PER_CELL);
                }
                catch
                {
                    return 0L;
                }
            }
        }

        private static bool TryComputeTargetCellDimension(double lengthInModelUnits, double unitScale, double cellsPerMeter, out int cells)
        {
            cells = 0;
            // Converts model length to meters and then to cells, rounding up so the domain is
            // never shorter than asked. Example: 25 model units at unitScale 0.001 and 2 cells per
            // meter gives 0.05, rounded up to 1.
            double requestedInteriorCells = Math.Ceiling(lengthInModelUnits * unitScale * cellsPerMeter);
            // The upper limit leaves room for adding 4 below without overflowing int.
            if (double.IsNaN(requestedInteriorCells) || double.IsInfinity(requestedInteriorCells) || requestedInteriorCells < 0.0 || requestedInteriorCells > int.MaxValue - 4)
                return false;

            // Four extra cells are added to the interior count; the 1-cell example above becomes 5
            // and returns true.
            cells = (int)requestedInteriorCells + 4;
            // A zero-length axis gives 0 interior cells, so cells is 4 and the method returns
            // false.
            return cells > 4;
        }

        private static long GetWindSolverGpuBudgetBytes(ulong freeGpuBytes, ulong totalGpuBytes, long replaceableSolverBytes)
        {
            // Zero for either reading is treated as "no usable GPU information" and yields no
            // budget.
            if (freeGpuBytes == 0 || totalGpuBytes == 0)
                return 0L;

            // Memory the current solver holds is counted as available because it would be released
            // when replaced, but the sum is capped at the card's total. Example: 4 GiB free plus 2
            // GiB held on an 8 GiB card gives 6 GiB.
            double effectiveAvailableBytes = Math.Min(
                (double)totalGpuBytes,
                (double)freeGpuBytes + Math.Max(0.0, (double)replaceableSolverBytes));

            // Headroom is the larger of 64 MiB and a fixed fraction of total memory, so small
            // cards still keep at least 64 MiB spare.
            double headroomBytes = Math.Max(64.0 * 1024.0 * 1024.0, (double)totalGpuBytes * LBM_GPU_HEADROOM_TOTAL_FRACTION);
            double budgetBytes = effectiveAvailableBytes - headroomBytes;

            // Zero or negative budgets become 0, which EstimateMaxSafeWindCells and
            // EstimateMinimumResolutionMeters treat as "no cells fit".
            if (budgetBytes <= 0.0)
                return 0L;
            // Clamps before the cast, since converting a double of long.MaxValue or more to long
            // does not give a usable value.
            if (budgetBytes >= long.MaxValue)
                return long.MaxValue;
            return (long)budgetBytes;
        }

        private static long GetWindSolverGpuMaxBudgetBytes(ulong totalGpuBytes)
        {
            // Only total memory is used here, so the result is the largest budget the card could
            // give regardless of what else is currently allocated.
            if (totalGpuBytes == 0)
                return 0L;

            // Same headroom rule as GetWindSolverGpuBudgetBytes, so both budgets differ only in
            // the memory they start from.
            double headroomBytes = Math.Max(64.0 * 1024.0 * 1024.0, (double)totalGpuBytes * LBM_GPU_HEADROOM_TOTAL_FRACTION);
            double budgetBytes = (double)totalGpuBytes - headroomBytes;
            if (budgetBytes <= 0.0)
                return 0L;
            if (budgetBytes >= long.MaxValue)
                return long.MaxValue;
            return (long)budgetBytes;
        }

        private static long EstimateMaxSafeWindCells(long gpuBudgetBytes)
        {
            if (gpuBudgetBytes <= 0)
                return 0L;

            // Use 64 resident bytes/cell to keep the safe cap conservative.
            const long estimatedBytesPerCell = 64L;
            // Integer division rounds down; a budget of 6,400,000,000 bytes gives 100,000,000
            // cells.
            return gpuBudgetBytes / estimatedBytesPerCell;
        }

        private static string FormatGpuCapacityMessage(WindSolverBudget budget)
        {
            // GpuMaxCells comes from the WindSolverBudget passed in; this only formats it with the
            // device description.
            return $"Max cell count is {budget.GpuMaxCells:N0} cells for {FormatGpuDescription(budget)}.";
        }

        private static double EstimateMinimumResolutionMeters(double simWidth, double simDepth, double simHeight, double unitScale, long gpuBudgetBytes)
        {
            // A zero budget or a non-positive unit scale returns 0, which FormatMetersValue prints
            // as "0".
            if (gpuBudgetBytes <= 0 || unitScale <= 0.0)
                return 0.0;

            // Negative dimensions are clamped to 0, which makes the volume 0 and returns 0 below.
            double widthMeters = Math.Max(0.0, simWidth * unitScale);
            double depthMeters = Math.Max(0.0, simDepth * unitScale);
            double heightMeters = Math.Max(0.0, simHeight * unitScale);
            double volumeM3 = widthMeters * depthMeters * heightMeters;
            if (volumeM3 <= 0.0 || double.IsNaN(volumeM3) || double.IsInfinity(volumeM3))
                return 0.0;

            const long estimatedBytesPerCell = 64L;
            // Spreads the domain volume over the cell count the budget allows, at the same 64
            // bytes per cell as EstimateMaxSafeWindCells. Example: 100 x 100 x 50 m is 500,000
            // m^3; a 64,000,000-byte budget allows 1,000,000 cells, giving 0.5 m^3 per cell.
            double cellVolumeM3 = volumeM3 * estimatedBytesPerCell / gpuBudgetBytes;
            // The cube root gives the cell edge (0.5 m^3 gives about 0.794 m) and the 5% margin
            // lifts it to about 0.833 m, which gives about 864,000 cells, under the 1,000,000 the
            // budget allows.
            return Math.Pow(cellVolumeM3, 1.0 / 3.0) * 1.05;
        }

        private static string FormatGpuDescription(WindSolverBudget budget, bool sentenceStart = false)
        {
            // A blank or whitespace device name is dropped, so the text falls back to "your GPU"
            // with no empty parentheses.
            string deviceName = string.IsNullOrWhiteSpace(budget.CudaDeviceName)
                ? string.Empty
                : budget.CudaDeviceName.Trim();

            // sentenceStart only picks the capital letter for use at the start of a sentence.
            string gpuLabel = sentenceStart ? "Your GPU" : "your GPU";

            return string.IsNullOrWhiteSpace(deviceName)
                ? gpuLabel
                : gpuLabel + " (" + deviceName + ")";
        }

        private static bool TryValidateSurfaceProbeCount(int gridWidth, int gridHeight, string label, out int pointCount)
        {
            pointCount = 0;
            // The product is formed in long so that two large int dimensions cannot overflow
            // before the checks.
            long count = (long)gridWidth * gridHeight;
            if (gridWidth <= 0 || gridHeight <= 0 || count <= 0)
                return false;

            // Grids above 16,000,000 probes are rejected with a message naming the surface; a 5000
            // x 4000 grid (20,000,000) fails here.
            if (count > int.MaxValue || count > 16_000_000L)
            {
                RhinoApp.WriteLine($"Wind Analysis Error: {label} would create {gridWidth} x {gridHeight} = {count:N0} probes. Increase voxel size or split/reduce the analysis mesh.");
                return false;
            }

            pointCount = (int)count;
            return true;
        }

        private static float[] CreateValidProbeAreas(float[] validAreaWeights, int validCount, float fallbackAreaSqM, float areaScaleSqM)
        {
            // A negative validCount yields an empty array rather than an exception.
            float[] validAreas = new float[Math.Max(0, validCount)];
            // Per-sample weights are used only when there is exactly one per valid sample;
            // otherwise an empty array is passed in their place.
            float[] weights = validAreaWeights != null && validAreaWeights.Length == validCount
                ? validAreaWeights
                : Array.Empty<float>();

            // Each valid sample gets its area from AnalysisAreaWeights.GetSampleArea with the
            // fallback area and scale passed in.
            for (int i = 0; i < validAreas.Length; i++)
                validAreas[i] = AnalysisAreaWeights.GetSampleArea(weights, i, fallbackAreaSqM, areaScaleSqM);

            return validAreas;
        }

        private static float GetSurfaceProbeArea(WindAnalysisSurfaceState surface, int validOrdinal)
        {
            if (surface == null)
                return 0f;

            // A per-sample area is used only when it exists for this ordinal and is finite and
            // positive.
            if (surface.ValidAreaSqM != null && validOrdinal >= 0 && validOrdinal < surface.ValidAreaSqM.Length)
            {
                float area = surface.ValidAreaSqM[validOrdinal];
                if (!float.IsNaN(area) && !float.IsInfinity(area) && area > 0f)
                    return area;
            }

            // Otherwise the surface's uniform probe area is used, or 0 if that is not positive, so
            // callers never get a negative area.
            return surface.ProbeAreaSqM > 0f ? surface.ProbeAreaSqM : 0f;
        }

        private void RefreshSurfaceProbeMaskFromNativeStatuses(int count, bool force = false)
        {
            if (_solver == null || _surfaceRasterProbeMask == null || count <= 0)
                return;

            // The mask is cached per refinement level: the native statuses are read again only
            // when the level changes, the mask is missing or too short, or force is set.
            int refinementLevel = _solver.CurrentRefinementLevel;
            if (!force &&
                _surfaceProbeMask != null &&
                _surfaceProbeMask.Length >= count &&
                _surfaceProbeMaskRefinementLevel == refinementLevel)
                return;

            // The status buffer is only ever grown and reused across calls, so it may be longer
            // than count.
            if (_probeDomainStatusBuffer == null || _probeDomainStatusBuffer.Length < count)
                _probeDomainStatusBuffer = new byte[count];

            // The solver writes one status byte per selected point into the first count entries.
            _solver.FillSelectedPointStatuses(_probeDomainStatusBuffer, count);

            if (_surfaceProbeMask == null || _surfaceProbeMask.Length != count)
                _surfaceProbeMask = new bool[count];

            // A probe is active only when it lies on the rasterized surface and the solver reports
            // status 0 for it; indices past the end of the raster mask count as inactive.
            for (int i = 0; i < count; i++)
                _surfaceProbeMask[i] = i < _surfaceRasterProbeMask.Length
                    && _surfaceRasterProbeMask[i]
                    && _probeDomainStatusBuffer[i] == 0;
            // Storing the level lets the next unforced call with the same level return early.
            _surfaceProbeMaskRefinementLevel = refinementLevel;
        }

        internal bool AddSolverSolidVoxelsToViewport(Rhino.RhinoDoc doc)
        {
            if (doc == null)
            {
                RhinoApp.WriteLine("Wind voxel display failed: no active Rhino document.");
                return false;
            }

            if (_solver == null)
            {
                RhinoApp.WriteLine("Wind voxel display failed: the wind solver is not initialized.");
                return false;
            }

            // Voxel corners are built in simulation space, so the inverse of the current
            // simulation transform is needed to place them in the model.
            if (!_currentSimulationTransform.TryGetInverse(out Transform simulationToWorld))
            {
                RhinoApp.WriteLine("Wind voxel display failed: simulation transform is not invertible.");
                return false;
            }

            int width = _solver.GridWidth;
            int depth = _solver.GridDepth;
            int height = _solver.GridHeight;
            if (width <= 0 || depth <= 0 || height <= 0)
            {
                RhinoApp.WriteLine("Wind voxel display failed: solver grid dimensions are invalid.");
                return false;
            }

            // Flags are read in x-fastest order, one byte per cell, so at least width x depth x
            // height bytes are required.
            byte[] flags = _solver.GetCellFlags();
            long expectedLength = (long)width * depth * height;
            if (flags == null || flags.Length < expectedLength)
            {
                RhinoApp.WriteLine("Wind voxel display failed: native solver flags were unavailable.");
                return false;
            }

            double metersPerModelUnit = RhinoMath.MetersPerUnit(doc.ModelUnitSystem);
            double cellSizeMeters = _solver.CellSizeMeters;
            // Converts the cell size into model units; with millimeter units (0.001 m per unit) a
            // 0.5 m cell becomes 500. If the unit scale is not positive, the meter value is used
            // unchanged.
            double cellSizeModelUnits = metersPerModelUnit > 0.0 ? cellSizeMeters / metersPerModelUnit : cellSizeMeters;
            if (cellSizeModelUnits <= 0.0 || !RhinoMath.IsValidDouble(cellSizeModelUnits))
            {
                RhinoApp.WriteLine("Wind voxel display failed: solver cell size is invalid.");
                return false;
            }

            int solidVoxelCount = 0;
            // The first pass only counts, so the total can be checked against EmitterMaxTotalDots
            // and the mesh buffers sized before any geometry is built.
            for (long i = 0; i < expectedLength; i++)
            {
                int flag = flags[i];
                // A cell counts as solid when its lowest flag bit is set and the bits for 2 and 4
                // are both clear; the build loop below uses the same test.
                if ((flag & 1) != 0 && (flag & 6) == 0)
                    solidVoxelCount++;
            }

            if (solidVoxelCount == 0)
            {
                RhinoApp.WriteLine("Wind voxel display found no solver solid voxels.");
                // An empty result is reported but returns true, since the solver state was read
                // correctly.
                return true;
            }

            if (solidVoxelCount > EmitterMaxTotalDots)
            {
                RhinoApp.WriteLine($"Wind voxel display skipped: {solidVoxelCount:N0} solid voxels would be too heavy to add as Rhino geometry.");
                return false;
            }

            var voxelMesh = new Mesh();
            // Each voxel adds exactly 8 vertices and 6 quad faces in AddSolverVoxelBox, so the
            // capacities match the final mesh.
            voxelMesh.Vertices.Capacity = solidVoxelCount * 8;
            voxelMesh.Faces.Capacity = solidVoxelCount * 6;
            // Cell index 2 on each axis maps to the simulation origin in AddSolverVoxelBox, so
            // cells 0 and 1 lie on the negative side.
            double gridOffset = 2.0;
            for (int z = 0; z < height; z++)
            {
                for (int y = 0; y < depth; y++)
                {
                    // Linear index of the row start: (z * depth + y) * width. Example: width 10,
                    // depth 5, z 1, y 2, x 3 gives (5 + 2) * 10 + 3 = 73.
                    long row = ((long)z * depth + y) * width;
                    for (int x = 0; x < width; x++)
                    {
                        int flag = flags[row + x];
                        if ((flag & 1) == 0 || (flag & 6) != 0)
                            continue;

                        AddSolverVoxelBox(voxelMesh, x, y, z, gridOffset, cellSizeModelUnits, simulationToWorld);
                    }
                }
            }
            // Normals are computed after all boxes are added; Compact then tidies the mesh lists
            // before it is added to the document.
            voxelMesh.Normals.ComputeNormals();
            voxelMesh.Compact();

            string layerFullPath = "syrarix::Analysis::Wind::Simulation Objects::Solver Voxels";
            var voxelLayer = SyrarixLayers.EnsureLayer(doc, layerFullPath, Color.Magenta);
            // Deleting earlier voxel objects, adding the material and adding both meshes all fall
            // under this one undo record; it is ended in finally only when BeginUndoRecord
            // returned a nonzero serial number.
            uint undoRecordSerialNumber = doc.BeginUndoRecord("Show Wind Solver Voxels");
            try
            {
                // Objects from an earlier run are found by the debug user string and removed, so
                // repeated calls replace rather than stack the voxel display.
                int removedPrevious = DeleteExistingSolverVoxelDebugObjects(doc);
                var material = new Material
                {
                    Name = "syrarix wind solver voxels",
                    DiffuseColor = Color.FromArgb(255, 255, 0, 180),
                    Transparency = 0.55
                };
                int materialIndex = doc.Materials.Add(material);

                var fillAttributes = doc.CreateDefaultAttributes();
                fillAttributes.LayerIndex = voxelLayer.Index;
                fillAttributes.Name = $"syrarix wind solver solid voxels ({solidVoxelCount})";
                fillAttributes.ColorSource = ObjectColorSource.ColorFromObject;
                fillAttributes.ObjectColor = Color.FromArgb(255, 255, 0, 180);
                fillAttributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                fillAttributes.MaterialIndex = materialIndex;
                fillAttributes.SetDisplayModeOverride(DisplayModeDescription.GetDisplayMode(DisplayModeDescription.RenderedId));
                // The same key and value are set on both objects so
                // DeleteExistingSolverVoxelDebugObjects finds and removes both on the next run.
                fillAttributes.SetUserString(SolverVoxelDebugUserStringKey, SolverVoxelDebugUserStringValue);
                fillAttributes.SetUserString("grid", $"{width}x{depth}x{height}");
                fillAttributes.SetUserString("cellSizeMeters", cellSizeMeters.ToString("R", CultureInfo.InvariantCulture));
                Guid fillId = doc.Objects.AddMesh(voxelMesh, fillAttributes);

                var wireAttributes = doc.CreateDefaultAttributes();
                wireAttributes.LayerIndex = voxelLayer.Index;
                wireAttributes.Name = $"syrarix wind solver solid voxel wires ({solidVoxelCount})";
                wireAttributes.ColorSource = ObjectColorSource.ColorFromObject;
                wireAttributes.ObjectColor = Color.Black;
                wireAttributes.SetDisplayModeOverride(DisplayModeDescription.GetDisplayMode(DisplayModeDescription.WireframeId));
                wireAttributes.SetUserString(SolverVoxelDebugUserStringKey, SolverVoxelDebugUserStringValue);
                wireAttributes.SetUserString("grid", $"{width}x{depth}x{height}");
                wireAttributes.SetUserString("cellSizeMeters", cellSizeMeters.ToString("R", CultureInfo.InvariantCulture));
                // A second object from a duplicate of the mesh carries the wireframe display
                // override, drawn in black on top of the transparent rendered fill.
                Guid wireId = doc.Objects.AddMesh(voxelMesh.DuplicateMesh(), wireAttributes);
                doc.RedrawFast();

                RhinoApp.WriteLine($"Wind solver voxel geometry added: solids={solidVoxelCount:N0}; grid={width}x{depth}x{height}; cell={cellSizeMeters:0.###}m; layer={voxelLayer.FullPath}; removedPrevious={removedPrevious}; filled={fillId}; wire={wireId}");
                // Counts as success when at least one of the two meshes was added.
                return fillId != Guid.Empty || wireId != Guid.Empty;
            }
            finally
            {
                if (undoRecordSerialNumber != 0)
                    doc.EndUndoRecord(undoRecordSerialNumber);
            }
        }

        private static int DeleteExistingSolverVoxelDebugObjects(Rhino.RhinoDoc doc)
        {
            if (doc == null)
                return 0;

            var ids = new List<Guid>();
            // Ids are gathered first and deleted in a second loop, so the object table is not
            // changed while it is being enumerated.
            foreach (var rhinoObject in doc.Objects)
            {
                if (rhinoObject?.Attributes?.GetUserString(SolverVoxelDebugUserStringKey) == SolverVoxelDebugUserStringValue)
                    ids.Add(rhinoObject.Id);
            }

            foreach (Guid id in ids)
                doc.Objects.Delete(id, true);

            return ids.Count;
        }

        private static void AddSolverVoxelBox(Mesh mesh, int cellX, int cellY, int cellZ, double gridOffset, double cellSize, Transform simulationToWorld)
        {
            // Each box spans one cell, shifted back by gridOffset cells; with gridOffset 2 and
            // cell size 0.5, cell 2 spans 0 to 0.5 and cell 0 spans -1 to -0.5.
            double minX = (cellX - gridOffset) * cellSize;
            double maxX = (cellX + 1.0 - gridOffset) * cellSize;
            double minY = (cellY - gridOffset) * cellSize;
            double maxY = (cellY + 1.0 - gridOffset) * cellSize;
            double minZ = (cellZ - gridOffset) * cellSize;
            double maxZ = (cellZ + 1.0 - gridOffset) * cellSize;

            // The first four corners go around the bottom face and the last four repeat that order
            // on the top, which the face indices below rely on.
            var corners = new[]
            {
                new Point3d(minX, minY, minZ),
                new Point3d(maxX, minY, minZ),
                new Point3d(maxX, maxY, minZ),
                new Point3d(minX, maxY, minZ),
                new Point3d(minX, minY, maxZ),
                new Point3d(maxX, minY, maxZ),
                new Point3d(maxX, maxY, maxZ),
                new Point3d(minX, maxY, maxZ)
            };
            // Corners are moved to world space before being added, so the mesh needs no further
            // transform.
            for (int i = 0; i < corners.Length; i++)
                corners[i].Transform(simulationToWorld);

            // Face indices are offsets from the vertex count before this box, so boxes can be
            // appended one after another to one mesh.
            int v = mesh.Vertices.Count;
            for (int i = 0; i < corners.Length; i++)
                mesh.Vertices.Add(corners[i]);

            // Face windings run counter-clockwise seen from outside the box, so computed normals
            // point outward; the bottom is listed in reverse so its normal points down.
            mesh.Faces.AddFace(v, v + 3, v + 2, v + 1); // bottom
            mesh.Faces.AddFace(v + 4, v + 5, v + 6, v + 7); // top
            mesh.Faces.AddFace(v, v + 1, v + 5, v + 4); // y-
            mesh.Faces.AddFace(v + 1, v + 2, v + 6, v + 5); // x+
            mesh.Faces.AddFace(v + 2, v + 3, v + 7, v + 6); // y+
            mesh.Faces.AddFace(v + 3, v, v + 4, v + 7); // x-
        }

        private void UpdateDynamicAnalysisPreviewLocked()
        {
            // Nothing is sent to the solver until there is a solver, at least one surface and a
            // non-empty probe grid.
            if (_solver == null || _analysisSurfaceStates.Count == 0 || _gridWidth <= 0 || _gridHeight <= 0)
                return;

            // Every surface shares one probe grid of _gridWidth x _gridHeight slots, three floats
            // per slot for positions.
            int probeCount = _gridWidth * _gridHeight;
            // The position and id buffers are reused when the probe count is unchanged; on reuse
            // only the ids are cleared, since positions are refilled on the next step.
            if (_previewSurfaceIds == null || _previewSurfaceIds.Length != probeCount)
            {
                _previewPositions = new float[probeCount * 3];
                _previewSurfaceIds = new int[probeCount];
            }
            else
            {
                Array.Clear(_previewSurfaceIds, 0, _previewSurfaceIds.Length);
            }

            var positions = _previewPositions;
            // Slots are given positions by FillInvalidProbePositions first, so slots no surface
            // claims, or claims but skips below, keep those values.
            FillInvalidProbePositions(positions);
            // These three arrays are allocated fresh each call because they replace the probe
            // fields at the end rather than being updated in place.
            var surfacePositions = new float[probeCount * 3];
            var surfaceMask = new bool[probeCount];
            var areas = new float[probeCount];
            var ids = _previewSurfaceIds;
            var sceneToWorld = GetSceneToWorldTransform();
            double currentCellSizeUnits = GetCurrentWindCellSizeUnits();
            bool hasSimIT = _currentSimulationTransform.TryGetInverse(out Transform simIT);
            bool hasSimulationCylinderWorld = TryGetSimulationCylinder(
                out Point3d simulationCylinderCenter,
                out double simulationCylinderRadius,
                out double simulationCylinderZMin,
                out double simulationCylinderZMax);
            // The containment test is widened by the document's absolute tolerance, or by a tiny
            // fixed value when no document is active.
            double uiModelAbsoluteTolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 2.3283064365386963e-10;
            // Compared as squared distances to avoid a square root per probe; radius 50 with
            // tolerance 0.01 compares dx^2 + dy^2 against 50.01^2 = 2501.0001.
            double simulationCylinderContainmentTolerance = simulationCylinderRadius + Math.Max(0.0, uiModelAbsoluteTolerance);
            double simulationCylinderContainmentToleranceSq = simulationCylinderContainmentTolerance * simulationCylinderContainmentTolerance;
            double simulationCylinderBottomZ = simulationCylinderZMin - uiModelAbsoluteTolerance;
            double simulationCylinderTopZ = simulationCylinderZMax + uiModelAbsoluteTolerance;
            bool anyDynamicTransformActive = false;

            for (int surfaceIndex = 0; surfaceIndex < _analysisSurfaceStates.Count; surfaceIndex++)
            {
                WindAnalysisSurfaceState surface = _analysisSurfaceStates[surfaceIndex];
                // A runtime transform recorded for this surface moves its preview; surfaces
                // without one use the identity.
                bool hasRuntimeTransform = _dynamicAnalysisMeshTransforms.TryGetValue(surface.Id, out Transform runtimeTransform);
                Transform previewTransform = hasRuntimeTransform ? runtimeTransform : Transform.Identity;
                // Surfaces drawn from a preview display mesh get the identity here instead of the
                // runtime transform.
                UpdateSurfaceGridOffsetAndDisplayTransform(
                    surface,
                    surface.UsesPreviewDisplayMesh ? Transform.Identity : previewTransform,
                    currentCellSizeUnits,
                    sceneToWorld);
                // Only a transform that differs from the identity marks the preview as moving,
                // which later decides whether surface trails are refreshed.
                if (hasRuntimeTransform && runtimeTransform != Transform.Identity)
                    anyDynamicTransformActive = true;
                UpdateSurfaceDisplayBounds(surface);
                // Hidden surfaces still have their offsets and bounds updated above, but
                // contribute no probes.
                if (!IsRuntimeAnalysisMeshVisibleForDisplay(surface.Id))
                    continue;

                // Composed once per surface so each sample needs a single transform to reach scene
                // space before the grid offset is added.
                Transform simulationToScene = _currentSimulationTransform * surface.AnalysisTransform * sceneToWorld;
                Transform analysisToScene = surface.AnalysisTransform * sceneToWorld;
                double gridOffsetX = surface.GridOffsetXUnits;
                double gridOffsetY = surface.GridOffsetYUnits;
                double gridOffsetZ = surface.GridOffsetZUnits;

                for (int i = 0; i < surface.ValidCount; i++)
                {
                    // Raster indices that do not map to a slot in the shared grid are skipped.
                    if (!TryMapRasterIndexToProbeIndex(surface, surface.ValidIndices[i], out int probeIndex))
                        continue;

                    int sourceBase = i * 3;
                    int posBase = probeIndex * 3;
                    var simulationPoint = new Point3d(
                        surface.ValidPoints[sourceBase],
                        surface.ValidPoints[sourceBase + 1],
                        surface.ValidPoints[sourceBase + 2]);
                    simulationPoint.Transform(simulationToScene);
                    simulationPoint.X += gridOffsetX;
                    simulationPoint.Y += gridOffsetY;
                    simulationPoint.Z += gridOffsetZ;

                    Point3d worldPoint;
                    // The world point is the scene point taken back through the inverse simulation
                    // transform; if that inverse is missing, the raw sample is mapped with the
                    // analysis and scene transforms alone.
                    if (hasSimIT)
                    {
                        worldPoint = simulationPoint;
                        worldPoint.Transform(simIT);
                    }
                    else
                    {
                        worldPoint = new Point3d(
                            surface.ValidPoints[sourceBase],
                            surface.ValidPoints[sourceBase + 1],
                            surface.ValidPoints[sourceBase + 2]);
                        worldPoint.Transform(analysisToScene);
                    }

                    // An invalid point leaves the slot as filled earlier, with mask false, area 0
                    // and id 0.
                    if (!worldPoint.IsValid)
                        continue;

                    // When a simulation cylinder is available, probes outside its radius or its
                    // height range (both widened by the tolerance) are skipped in the same way.
                    if (hasSimulationCylinderWorld)
                    {
                        double dx = worldPoint.X - simulationCylinderCenter.X;
                        double dy = worldPoint.Y - simulationCylinderCenter.Y;
                        if (dx * dx + dy * dy > simulationCylinderContainmentToleranceSq ||
                            worldPoint.Z < simulationCylinderBottomZ ||
                            worldPoint.Z > simulationCylinderTopZ)
                        {
                            continue;
                        }
                    }
                    // The solver gets the offset simulation-side point, while the world point,
                    // moved into scene space, is stored separately for display.
                    positions[posBase] = (float)simulationPoint.X;
                    positions[posBase + 1] = (float)simulationPoint.Y;
                    positions[posBase + 2] = (float)simulationPoint.Z;

                    Point3d scenePoint = ToScenePoint(worldPoint);
                    surfacePositions[posBase] = (float)scenePoint.X;
                    surfacePositions[posBase + 1] = (float)scenePoint.Y;
                    surfacePositions[posBase + 2] = (float)scenePoint.Z;
                    surfaceMask[probeIndex] = true;
                    areas[probeIndex] = GetSurfaceProbeArea(surface, i);
                    // An id of 1 marks a slot as holding a surface probe; every other slot stays 0
                    // from the clear or allocation above.
                    ids[probeIndex] = 1;
                }
            }

            // Setting the level to -1 invalidates the cached mask, and force is passed below as
            // well, so the new raster mask is always combined with fresh native statuses.
            _surfaceRasterProbeMask = surfaceMask;
            _surfaceProbeMaskRefinementLevel = -1;
            _probePositionsWorld = surfacePositions;
            _probeAreaSqM = areas;

            // Positions and ids must reach the solver before its statuses are read, since the
            // refresh reads statuses for these selected points.
            _solver.SetSelectedPoints(positions, (ulong)probeCount);
            _solver.SetSelectedPointSurfaceIds(ids, probeCount);
            RefreshSurfaceProbeMaskFromNativeStatuses(probeCount, force: true);

            // Surface trails are rebuilt only when flowlines are active and at least one surface
            // has a non-identity runtime transform.
            if (_surfaceFlowlinesActive && anyDynamicTransformActive)
                _solver.RefreshSurfaceTrails();
            _conduit.SetGridDimensions(_gridWidth, _gridHeight);
            RefreshConduitProbeLevels();
        }

        private bool RasterizeSamplingMesh(
            syrarix.Core.Geometry.CoreMesh samplingMesh,
            float spacing,
            int lockedWidth,
            int lockedHeight,
            bool lockDimensions,
            out int gridWidth,
            out int gridHeight,
            out syrarix.Core.Geometry.BoundingBox coreBBox,
            out float uStep,
            out float vStep,
            out float rasterUOffset,
            out float rasterVOffset)
        {
            if (samplingMesh == null) throw new ArgumentNullException(nameof(samplingMesh));

            // Locked dimensions are used only when locking is requested and both are at least 2;
            // otherwise the grid is sized from the surface's own UV bounds.
            if (!lockDimensions || lockedWidth < 2 || lockedHeight < 2)
            {
                // Dynamic bounds: fit this surface's own UV extents to its sampling mesh.
                syrarix.Core.Geometry.BoundingBox bboxUV = samplingMesh.BoundingBoxUV;
                // The UV extent is padded by one spacing on each side.
                float meshWidth = (float)(Math.Abs(bboxUV.Max.X - bboxUV.Min.X) + (2.0f * spacing));
                float meshHeight = (float)(Math.Abs(bboxUV.Max.Y - bboxUV.Min.Y) + (2.0f * spacing));
                if (meshWidth <= 0f || meshHeight <= 0f)
                {
                    gridWidth = 0;
                    gridHeight = 0;
                    coreBBox = default;
                    uStep = 0;
                    vStep = 0;
                    rasterUOffset = 0;
                    rasterVOffset = 0;
                    return false;
                }

                // One extra sample is added per axis. Example: a 10 x 4 UV extent at spacing 1
                // pads to 12 x 6 and gives a 13 x 7 grid.
                double width = Math.Ceiling(meshWidth / spacing) + 1;
                double height = Math.Ceiling(meshHeight / spacing) + 1;
                // Checked in double before the cast so an oversized grid is reported rather than
                // wrapped into a negative int.
                if (width > int.MaxValue || height > int.MaxValue)
                {
                    RhinoApp.WriteLine("Wind Analysis Error: Analysis surface probe grid is too large to index safely. Increase voxel size or split/reduce the analysis mesh.");
                    gridWidth = 0;
                    gridHeight = 0;
                    coreBBox = default;
                    uStep = 0;
                    vStep = 0;
                    rasterUOffset = 0;
                    rasterVOffset = 0;
                    return false;
                }

                gridWidth = (int)width;
                gridHeight = (int)height;
                if (!TryValidateSurfaceProbeCount(gridWidth, gridHeight, "Analysis surface", out int surfaceProbeCount))
                {
                    coreBBox = default;
                    uStep = 0;
                    vStep = 0;
                    rasterUOffset = 0;
                    rasterVOffset = 0;
                    return false;
                }

                uStep = spacing;
                vStep = spacing;
                float minU = bboxUV.Min.X;
                float minV = bboxUV.Min.Y;
                // The box spans gridWidth cells of size spacing, centred on samples that start one
                // step before the UV minimum: its width is (gridWidth - 2) * step + 2 * step =
                // gridWidth * step.
                coreBBox = new syrarix.Core.Geometry.BoundingBox
                {
                    Min = new syrarix.Core.Geometry.Vector3f(minU - uStep - spacing / 2f, minV - vStep - spacing / 2f, 0),
                    Max = new syrarix.Core.Geometry.Vector3f(minU + (gridWidth - 2) * uStep + spacing / 2f, minV + (gridHeight - 2) * vStep + spacing / 2f, 0)
                };
                // The raster origin is the first sample, one step before the UV minimum, shifted
                // by WindUvRasterHitMargin.
                float rasterMinU = minU - uStep + WindUvRasterHitMargin;
                float rasterMinV = minV - vStep + WindUvRasterHitMargin;
                rasterUOffset = rasterMinU;
                rasterVOffset = rasterMinV;
                // The native call rasterizes the mesh into a grid of this size, step and origin.
                syrarix.Core.Geometry.NativeMethods.RasterizeUVGrid(
                    samplingMesh.NativePtr,
                    gridWidth,
                    gridHeight,
                    uStep,
                    vStep,
                    rasterMinU,
                    rasterMinV);
                return true;
            }

            // In the locked path the given dimensions are used as they are, and gridWidth and
            // gridHeight keep them even when the method returns false below.
            gridWidth = lockedWidth;
            gridHeight = lockedHeight;
            syrarix.Core.Geometry.BoundingBox bboxUV_Locked = samplingMesh.BoundingBoxUV;
            float meshWidth_locked = (float)(Math.Abs(bboxUV_Locked.Max.X - bboxUV_Locked.Min.X) + (2.0f * spacing));
            float meshHeight_locked = (float)(Math.Abs(bboxUV_Locked.Max.Y - bboxUV_Locked.Min.Y) + (2.0f * spacing));
            if (meshWidth_locked <= 0f || meshHeight_locked <= 0f)
            {
                coreBBox = default;
                uStep = 0;
                vStep = 0;
                rasterUOffset = 0;
                rasterVOffset = 0;
                return false;
            }

            uStep = spacing;
            vStep = spacing;
            float minU_locked = bboxUV_Locked.Min.X;
            float minV_locked = bboxUV_Locked.Min.Y;
            // Same box and origin formulas as the dynamic path, but with the locked dimensions, so
            // the UV minimum is taken from this mesh while the grid size comes from the caller.
            coreBBox = new syrarix.Core.Geometry.BoundingBox
            {
                Min = new syrarix.Core.Geometry.Vector3f(minU_locked - uStep - spacing / 2f, minV_locked - vStep - spacing / 2f, 0),
                Max = new syrarix.Core.Geometry.Vector3f(minU_locked + (gridWidth - 2) * uStep + spacing / 2f, minV_locked + (gridHeight - 2) * vStep + spacing / 2f, 0)
            };

            float rasterMinU_locked = minU_locked - uStep + WindUvRasterHitMargin;
            float rasterMinV_locked = minV_locked - vStep + WindUvRasterHitMargin;
            // Locked dimensions are checked against the same probe limit before rasterizing.
            if (!TryValidateSurfaceProbeCount(gridWidth, gridHeight, "Analysis surface", out int lockedProbeCount))
            {
                coreBBox = default;
                uStep = 0;
                vStep = 0;
                rasterUOffset = 0;
                rasterVOffset = 0;
                return false;
            }

            rasterUOffset = rasterMinU_locked;
            rasterVOffset = rasterMinV_locked;
            syrarix.Core.Geometry.NativeMethods.RasterizeUVGrid(
                samplingMesh.NativePtr,
                gridWidth,
                gridHeight,
                uStep,
                vStep,
                rasterMinU_locked,
                rasterMinV_locked);
            return true;
        }

        private bool TryGetAnalysisSurfaceState(Guid id, out WindAnalysisSurfaceState surface)
        {
            // Linear search returning the first state with a matching id.
            for (int i = 0; i < _analysisSurfaceStates.Count; i++)
            {
                if (_analysisSurfaceStates[i].Id == id)
                {
                    surface = _analysisSurfaceStates[i];
                    return true;
                }
            }

            surface = null;
            return false;
        }

        private bool CanReuseLockedSurfaceLayout(AnalysisMesh[] analysisMeshes, float spacing)
        {
            // A layout is reused only when every current mesh has a matching state, both counts
            // are equal and the stored grid is at least 2 x 2.
            if (_analysisSurfaceStates.Count != analysisMeshes.Length)
                return false;

            if (_gridWidth <= 1 || _gridHeight <= 1)
                return false;

            for (int i = 0; i < analysisMeshes.Length; i++)
            {
                if (!TryGetAnalysisSurfaceState(analysisMeshes[i].Id, out WindAnalysisSurfaceState surface))
                    return false;

                // The step comparison allows a relative tolerance with a floor of 1e-6; spacing
                // 0.5 gives a tolerance of 5e-5.
                double tol = Math.Max(1e-6, Math.Abs(spacing) * 1e-4);
                if (Math.Abs(surface.UStep - spacing) > tol || Math.Abs(surface.VStep - spacing) > tol)
                    return false;
            }

            return true;
        }

    }
}
