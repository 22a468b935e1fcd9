/*
 * Reports import progress to the Rhino status bar and to an optional callback, builds map-tile
 * composite textures and fits them to terrain meshes, and derives flat outline curves from terrain
 * meshes. ThrottledProgress takes updates from any thread and keeps a percentage for each phase.
 * It limits how often work is posted to the UI thread, and it queues log lines until that work
 * runs. The texture and boundary methods both read the CoreMesh Metadata dictionary: corner
 * longitudes and latitudes, GridWidth/GridHeight, and the TerrainModel corner keys.
 * ApplyCompositeTextureAsync reports its work as completed and total units through the
 * textureProgress callback, and it rebuilds the Rhino mesh in place so the caller's reference
 * stays valid.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using syrarix.Core.Geometry;
using syrarix.Core.GIS;
using syrarix.Core.GIS.LandCover;
using syrarix.Core.GIS.Providers;
using syrarix.Core.Geolocation;
using syrarix.Data;
using syrarix.GIS;
using syrarix.Utils;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using Rhino.UI;

namespace syrarix.Commands
{
    /// <summary>
    /// Imports site context terrain from GIS data sources
    /// </summary>
    public partial class ImportSiteContextCommand : Command
    {
        /// <summary>
        /// Holds the field positions of X, Y and Z within a record, plus a flag for geographic
        /// coordinates; a ZIndex of -1 means the record has no Z field.
        /// </summary>
        private readonly struct TreePointLayout
        {
            public TreePointLayout(int xIndex, int yIndex, int zIndex, bool isGeographic)
            {
                XIndex = xIndex;
                YIndex = yIndex;
                ZIndex = zIndex;
                IsGeographic = isGeographic;
            }

            public int XIndex { get; }

            public int YIndex { get; }

            public int ZIndex { get; }

            public bool IsGeographic { get; }

            /// <summary>
            /// Assumes X and Y come first. A third field is treated as Z only when one exists, so
            /// fieldCount 2 gives ZIndex -1 and fieldCount 3 gives ZIndex 2.
            /// </summary>
            public static TreePointLayout Default(int fieldCount)
            {
                return new TreePointLayout(
                    xIndex: 0,
                    yIndex: 1,
                    zIndex: fieldCount > 2 ? 2 : -1,
                    isGeographic: false);
            }
        }

        /// <summary>
        /// Throttled progress manager that keeps the progress meter and log output
        /// consistent and up-to-date, controlling update frequency to avoid UI lag.
        /// </summary>
        private class ThrottledProgress
        {
            /// <summary>
            /// Minimum gap between UI flushes started by TryFlush, measured in
            /// Environment.TickCount64 milliseconds.
            /// </summary>
            private const int ThrottleMs = 50;
            private readonly Action<SiteContextImportProgress>? _importProgress;
            /// <summary>
            /// Bar value of the active phase. It is written with Interlocked and read with
            /// Volatile, because updates arrive on worker threads while the UI lambda reads it.
            /// </summary>
            private int _percentage;
            /// <summary>
            /// Tick of the last flush. Writing 0 lets the next TryFlush through the throttle at
            /// once.
            /// </summary>
            private long _lastFlushMs;
            /// <summary>
            /// Set from 0 to 1 once the progress meter has been shown; FlushDirect does nothing to
            /// the meter while it is still 0.
            /// </summary>
            private int _initialized;

            /// <summary>
            /// Both strings are written from any thread and read later inside the posted UI lambda,
            /// so the meter shows whatever values hold when the lambda runs, not when it was
            /// posted.
            /// </summary>
            private volatile string _phase = "";
            private volatile string _detail = "";

            /// <summary>Thread-safe message sink drained on the UI thread.</summary>
            private readonly ConcurrentQueue<string> _pendingMessages = new();
            /// <summary>
            /// Remembers the last percentage of every phase, including inactive ones, so SetPhase
            /// can restore a phase's bar when that phase becomes active again.
            /// </summary>
            private readonly ConcurrentDictionary<string, int> _phasePercentages = new();

            public ThrottledProgress(Action<SiteContextImportProgress>? importProgress = null)
            {
                _importProgress = importProgress;
            }

            /// <summary>
            /// Logs a message and shows it as the current detail in the progress bar and log.
            /// Safe to call from any thread — all RhinoApp and StatusBar calls are marshaled to the UI thread.
            /// </summary>
            public void Log(string message)
            {
                // Empty messages are dropped before they are queued, so they never clear the
                // current detail.
                if (string.IsNullOrEmpty(message)) return;
                // The message is queued here and written to the command line only when
                // DrainMessages runs on the UI thread.
                _pendingMessages.Enqueue(message);
                _detail = message;
                TryFlush();
            }

            /// <summary>
            /// Updates the current detail message shown in the progress bar without logging.
            /// Safe to call from any thread — all RhinoApp and StatusBar calls are marshaled to the UI thread.
            /// </summary>
            public void SetDetail(string message)
            {
                if (string.IsNullOrEmpty(message)) return;
                _detail = message;
                TryFlush();
            }

            /// <summary>
            /// Sets the current operation phase (shown in the progress bar).
            /// Safe to call from any thread — all RhinoApp and StatusBar calls are marshaled to the UI thread.
            /// </summary>
            public void SetPhase(string phase)
            {
                // Setting the phase that is already active keeps its detail and percentage but
                // still forces a report and a flush, which is a way to refresh the display on
                // demand.
                if (string.Equals(_phase, phase, StringComparison.Ordinal))
                {
                    Volatile.Write(ref _lastFlushMs, 0L);
                    ReportImportProgress();
                    Flush();
                    return;
                }

                _phase = phase;
                // A new phase starts with no detail, and its bar begins at the stored percentage
                // or at 0 if the phase has never reported.
                _detail = "";
                var restored = _phasePercentages.TryGetValue(phase, out var restoredPct) ? restoredPct : 0;
                Interlocked.Exchange(ref _percentage, restored);
                // Clearing the flush tick makes the next TryFlush pass straight away, in addition
                // to the direct Flush below.
                Volatile.Write(ref _lastFlushMs, 0L);
                ReportImportProgress();
                Flush();
            }

            /// <summary>
            /// Updates the overall progress bar using a processed/total ratio.
            /// </summary>
            public void SetProgress(int processed, int total)
            {
                SetProgress(processed, total, 0d, 1d);
            }

            /// <summary>
            /// Updates the overall bar using a processed/total ratio within a progress range.
            /// </summary>
            public void SetProgress(int processed, int total, double offset, double span)
            {
                // A zero or negative total is ignored rather than reported as 0%, which also
                // avoids dividing by zero.
                if (total <= 0) return;
                SetProgress(NormalizeProgress(processed, total, offset, span));
            }

            /// <summary>Updates the overall bar with a normalized 0..1 progress ratio.</summary>
            public void SetProgress(double progress)
            {
                // Always targets the active phase, so the update is both stored and shown.
                SetPercentage(_phase, ProgressToPercentage(progress), true);
            }

            /// <summary>
            /// Updates the overall bar for work nested inside one calibrated step.
            /// </summary>
            public void SetProgressWithinStep(int stepIndex, int stepCount, int processed, int total)
            {
                // Step work maps onto equal slices of the bar. For example, step 1 of 4 with 50 of
                // 100 items done gives (1 + 0.5) / 4 = 0.375. The step index is clamped to
                // 0..stepCount and the inner ratio to 0..1.
                if (stepCount <= 0 || total <= 0) return;

                var safeStepIndex = Math.Max(0, Math.Min(stepIndex, stepCount));
                var nestedProgress = Math.Max(0d, Math.Min((double)processed / total, 1d));
                SetProgress((safeStepIndex + nestedProgress) / stepCount);
            }

            /// <summary>
            /// Updates phase stats without requiring it to be the active phase.
            /// </summary>
            public void SetProgressForPhase(string phase, int processed, int total)
            {
                SetProgressForPhase(phase, processed, total, 0d, 1d);
            }

            /// <summary>
            /// Updates phase stats within a progress range without requiring it to be the active phase.
            /// </summary>
            public void SetProgressForPhase(string phase, int processed, int total, double offset, double span)
            {
                if (total <= 0) return;

                var progress = NormalizeProgress(processed, total, offset, span);
                // The value is stored for the named phase in every case, but it reaches the bar
                // and the callback only when that phase is the active one.
                SetPercentage(phase, ProgressToPercentage(progress), string.Equals(_phase, phase, StringComparison.Ordinal));
            }

            /// <summary>Marks the operation as fully complete (bar shows 100%).</summary>
            public void SetComplete()
            {
                SetProgress(1d);
            }

            private void SetPercentage(string phase, int pct, bool reportActivePhase)
            {
                // The stored value is recorded first, so later SetPhase calls can restore it even
                // when it is not shown now.
                _phasePercentages[phase] = pct;
                if (!reportActivePhase)
                {
                    return;
                }

                Interlocked.Exchange(ref _percentage, pct);
                // The callback fires on every change, while the status bar update is throttled by
                // TryFlush.
                ReportImportProgress();
                TryFlush();
            }

            /// <summary>
            /// Maps processed/total into a window of the bar. The offset is clamped to 0..1 and the
            /// span is cut so the window ends at 1 or earlier. For example, processed 3, total 4,
            /// offset 0.5 and span 0.8 cut the span to 0.5 and give 0.5 + 0.5 × 0.75 = 0.875.
            /// </summary>
            private static double NormalizeProgress(int processed, int total, double offset, double span)
            {
                if (total <= 0) return offset;
                var clampedProcessed = Math.Max(0, Math.Min(processed, total));
                var clampedOffset = Math.Max(0d, Math.Min(offset, 1d));
                var clampedSpan = Math.Max(0d, Math.Min(span, 1d - clampedOffset));
                return clampedOffset + (clampedSpan * ((double)clampedProcessed / total));
            }

            /// <summary>
            /// Clamps the ratio to 0..1, scales it by the MinRadiusMeters constant and rounds. Hide
            /// and ReportImportProgress divide by the same constant to turn the stored value back
            /// into a ratio.
            /// </summary>
            private static int ProgressToPercentage(double progress)
            {
                return (int)Math.Round(Math.Max(0d, Math.Min(progress, 1d)) * MinRadiusMeters);
            }

            /// <summary>
            /// Dismisses the progress bar and optionally prints a final message.
            /// </summary>
            public void Hide(string? finalMessage = null)
            {
                // A final message starting with "Import Complete", in any case, reports full
                // progress. Any other message, or none, reports the percentage the bar had
                // reached.
                var capturedPct = Volatile.Read(ref _percentage);
                var finalProgress = !string.IsNullOrWhiteSpace(finalMessage) &&
                                    finalMessage.StartsWith("Import Complete", StringComparison.OrdinalIgnoreCase)
                    ? 1d
                    : capturedPct / (double)MinRadiusMeters;
                ReportImportProgress(finalMessage ?? "Import complete", finalProgress);
                // Queued log lines are written before the meter is hidden, so no message is lost.
                // The final message is printed only when one was passed, although the callback
                // receives a default text.
                PostToUi(() =>
                {
                    DrainMessages();
                    StatusBar.HideProgressMeter();
                    StatusBar.ClearMessagePane();
                    if (finalMessage != null)
                        RhinoApp.WriteLine(finalMessage);
                });
            }

            private void ReportImportProgress()
            {
                ReportImportProgress(_phase, Volatile.Read(ref _percentage) / (double)MinRadiusMeters);
            }

            private void ReportImportProgress(string stage, double progress)
            {
                _importProgress?.Invoke(new SiteContextImportProgress(stage, progress));
            }

            /// <summary>
            /// Flushes at most once per ThrottleMs using lock-free interlocked check.
            /// </summary>
            private void TryFlush()
            {
                // Lets one caller through per ThrottleMs window. The compare-exchange only
                // succeeds for the thread that still sees the old tick, so two racing threads
                // cannot both flush for the same window.
                var now = Environment.TickCount64;
                var lastMs = Volatile.Read(ref _lastFlushMs);
                if (now - lastMs < ThrottleMs) return;
                // CAS: only flush if no other thread beat us
                if (Interlocked.CompareExchange(ref _lastFlushMs, now, lastMs) != lastMs) return;
                Flush();
            }

            private void Flush()
            {
                // Reads the fields inside the lambda rather than before posting, so a flush that
                // runs late still shows the newest phase, detail and percentage.
                PostToUi(() =>
                {
                    DrainMessages();

                    var phase = _phase;
                    var detail = _detail;
                    var pct = Volatile.Read(ref _percentage);

                    // Only call ShowProgressMeter once per session
                    if (Interlocked.CompareExchange(ref _initialized, 1, 0) == 0)
                        StatusBar.ShowProgressMeter(0, 100, phase, true, false);

                    // Builds the meter text as the phase, then the percent, then the detail after
                    // a dash when a detail is set.
                    var meterMessage = string.IsNullOrEmpty(detail)
                        ? $"{phase} {pct}%"
                        : $"{phase} {pct}% — {detail}";
                    StatusBar.UpdateProgressMeter(meterMessage, pct, true);
                });
            }

            /// <summary>
            /// Flushes status immediately — must be called on the UI thread only.
            /// </summary>
            public void FlushDirect()
            {
                DrainMessages();

                var phase = _phase;
                var detail = _detail;
                var pct = Volatile.Read(ref _percentage);
                // Messages are drained first, but the meter is not touched until a posted Flush
                // has shown it, because updating a meter that was never shown would have no
                // effect.
                if (Volatile.Read(ref _initialized) == 0) return;

                var meterMessage = string.IsNullOrEmpty(detail)
                    ? $"{phase} {pct}%"
                    : $"{phase} {pct}% — {detail}";
                StatusBar.UpdateProgressMeter(meterMessage, pct, true);
            }

            private void DrainMessages()
            {
                while (_pendingMessages.TryDequeue(out var msg))
                    RhinoApp.WriteLine(msg);
            }

            /// <summary>
            /// When no Eto application instance exists, the action is dropped. Queued messages then
            /// stay in the queue until a later post drains them.
            /// </summary>
            private static void PostToUi(Action action)
            {
                var eto = Eto.Forms.Application.Instance;
                eto?.AsyncInvoke(action);
            }
        }

        /// <summary>
        /// Fetches map tiles at a fixed zoom of 17 covering the terrain's corner coordinates, for
        /// both the LandUse and the Satellite modes, and joins each mode's tiles into one cached
        /// PNG. It stores the file paths on the Rhino mesh, then sets texture coordinates so the
        /// four terrain corners land at their positions inside the composite.
        /// </summary>
        private static async Task ApplyCompositeTextureAsync(
            CoreMesh cm,
            Mesh rm,
            TextureService texService,
            string texCache,
            SiteContextFetcher.TextureMode textureMode,
            string? apiKey,
            Action<string>? logger,
            CancellationToken token,
            Action<int, int>? textureProgress = null)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Without the NW longitude key, the mesh is left with no texture. The other seven
            // corner keys are then read without a presence check.
            if (!cm.Metadata.TryGetValue("TerrainNwLon", out var _)) return;

            double nwLon = double.Parse(cm.Metadata["TerrainNwLon"], inv);
            double nwLat = double.Parse(cm.Metadata["TerrainNwLat"], inv);
            double neLon = double.Parse(cm.Metadata["TerrainNeLon"], inv);
            double neLat = double.Parse(cm.Metadata["TerrainNeLat"], inv);
            double swLon = double.Parse(cm.Metadata["TerrainSwLon"], inv);
            double swLat = double.Parse(cm.Metadata["TerrainSwLat"], inv);
            double seLon = double.Parse(cm.Metadata["TerrainSeLon"], inv);
            double seLat = double.Parse(cm.Metadata["TerrainSeLat"], inv);

            int zoom = 17;

            // Compute bounding box for tile math
            double bMinLon = Math.Min(Math.Min(nwLon, swLon), Math.Min(neLon, seLon));
            double bMaxLon = Math.Max(Math.Max(nwLon, swLon), Math.Max(neLon, seLon));
            double bMinLat = Math.Min(Math.Min(nwLat, swLat), Math.Min(neLat, seLat));
            double bMaxLat = Math.Max(Math.Max(nwLat, swLat), Math.Max(neLat, seLat));

            // Compute tile indices using Web Mercator formula
            int n = 1 << zoom;
            // Standard Web Mercator tile column: at zoom 17, n = 131072, so longitude 0 gives (0 +
            // 180) / 360 × 131072 = 65536.
            int minTx = (int)Math.Floor((bMinLon + 180.0) / 360.0 * n);
            int maxTx = (int)Math.Floor((bMaxLon + 180.0) / 360.0 * n);
            // Note: latitude is inverted (max lat -> min ty)
            double bMinLatRad = bMinLat * Math.PI / 180.0;
            double bMaxLatRad = bMaxLat * Math.PI / 180.0;
            // The tile row comes from the northern latitude because tile rows grow southward, so
            // minTy is the top row of the composite.
            int minTy = (int)Math.Floor((1.0 - Math.Log(Math.Tan(bMaxLatRad) + 1.0 / Math.Cos(bMaxLatRad)) / Math.PI) / 2.0 * n);
            int maxTy = (int)Math.Floor((1.0 - Math.Log(Math.Tan(bMinLatRad) + 1.0 / Math.Cos(bMinLatRad)) / Math.PI) / 2.0 * n);

            int cols = maxTx - minTx + 1;
            int rows = maxTy - minTy + 1;

            var compositeDir = Path.Combine(texCache, "composite");
            Directory.CreateDirectory(compositeDir);

            var modesToComposite = new[]
            {
                TextureService.TextureMode.LandUse,
                TextureService.TextureMode.Satellite,
            };
            // Progress counts one unit per tile plus one for saving the composite, for each mode.
            // For example, 3 × 2 tiles give 6 + 1 = 7 units per mode and 14 in total.
            var tilesPerMode = Math.Max(rows * cols, 1);
            var totalTextureUnits = modesToComposite.Length * (tilesPerMode + 1);
            var completedTextureUnits = 0;

            foreach (var mode in modesToComposite)
            {
                // The name carries zoom, origin tile, grid size and mode, so a different extent or
                // mode never reuses a cached composite. An existing file skips both the fetching
                // and the drawing.
                var compositeFile = Path.Combine(compositeDir, $"swiss_{zoom}_{minTx}_{minTy}_{cols}x{rows}_{mode}.png");

                if (!File.Exists(compositeFile))
                {
                    // Snapshot of the units completed before this mode, so the tile callbacks
                    // report from a fixed base while they run concurrently.
                    var modeBaseUnits = completedTextureUnits;
                    var fetchedTilesCount = 0;
                    // Fetch each tile in parallel
                    var tileTasks = new List<Task<(int Row, int Col, string? Path)>>();
                    for (int ty = 0; ty < rows; ty++)
                    {
                        for (int tx = 0; tx < cols; tx++)
                        {
                            // Capture loop variables before async gap to avoid stale closures
                            int r = ty, c = tx;
                            tileTasks.Add(Task.Run(async () =>
                            {
                                try
                                {
                                    var tilePath = await texService.FetchTileAsync(minTx + c, minTy + r, zoom, mode, texCache, apiKey, token);
                                    return (Row: r, Col: c, Path: tilePath);
                                }
                                finally
                                {
                                    var fetchedTiles = Interlocked.Increment(ref fetchedTilesCount);
                                    textureProgress?.Invoke(modeBaseUnits + fetchedTiles, totalTextureUnits);
                                }
                            }));
                        }
                    }

                    var fetched = await Task.WhenAll(tileTasks);
                    // Sets the count directly instead of adding to it, so the result does not
                    // depend on the order in which tile callbacks finished.
                    completedTextureUnits = modeBaseUnits + tilesPerMode;

                    // Determine tile size from first available tile
                    int tileSize = 256;
                    var firstTile = fetched.FirstOrDefault(f => !string.IsNullOrEmpty(f.Path)).Path;
                    if (firstTile != null && File.Exists(firstTile))
                    {
                        using (var tileImg = new Bitmap(firstTile)) { tileSize = tileImg.Width; }
                    }

                    int compositeW = cols * tileSize;
                    int compositeH = rows * tileSize;
                    var savePath = compositeFile;

                    await Task.Run(() =>
                    {
                        using var bmp = new Bitmap(compositeW, compositeH);
                        using var g = Graphics.FromImage(bmp);
                        // A white background fills gaps where a tile is missing, so the grid
                        // positions of the other tiles stay correct.
                        g.Clear(Color.White);

                        foreach (var (row, col, path) in fetched)
                        {
                            if (string.IsNullOrEmpty(path)) continue;
                            if (!File.Exists(path)) continue;
                            using var tileImg = new Bitmap(path);
                            // Row 0 is tile minTy, the northern edge, so the image's top holds the
                            // northern tiles.
                            g.DrawImage(tileImg, col * tileSize, row * tileSize, tileSize, tileSize);
                        }

                        bmp.Save(savePath, System.Drawing.Imaging.ImageFormat.Png);
                    });
                    completedTextureUnits++;
                    textureProgress?.Invoke(completedTextureUnits, totalTextureUnits);
                }
                else
                {
                    completedTextureUnits += tilesPerMode + 1;
                    textureProgress?.Invoke(completedTextureUnits, totalTextureUnits);
                }


                // Use mode-specific keys so both composites stay available for materials.
                var texKey = mode == TextureService.TextureMode.LandUse
                    ? "TexturePath_LandUse"
                    : "TexturePath_Satellite";
                rm.UserDictionary.Set(texKey, compositeFile);
            }

            // Records the caller's requested mode, separate from the two composites stored just
            // above.
            rm.UserDictionary.Set("TextureType", textureMode.ToString());

            // Compute UV mapping for the composite
            double compMinLon = minTx / (double)n * 360.0 - 180.0;
            double compMaxLon = (maxTx + 1) / (double)n * 360.0 - 180.0;
            double compNorthLat = Math.Atan(Math.Sinh(Math.PI * (1 - 2.0 * minTy / n))) * 180.0 / Math.PI;
            double compSouthLat = Math.Atan(Math.Sinh(Math.PI * (1 - 2.0 * (maxTy + 1) / n))) * 180.0 / Math.PI;

            double lonRange = compMaxLon - compMinLon;
            double latRange = compNorthLat - compSouthLat;
            double uvNwX = (nwLon - compMinLon) / lonRange;
            // U runs west to east and V runs south to north, linear in longitude and latitude
            // across the composite extent.
            double uvNwY = (nwLat - compSouthLat) / latRange;
            double uvNeX = (neLon - compMinLon) / lonRange;
            double uvNeY = (neLat - compSouthLat) / latRange;
            double uvSwX = (swLon - compMinLon) / lonRange;
            double uvSwY = (swLat - compSouthLat) / latRange;
            double uvSeX = (seLon - compMinLon) / lonRange;
            double uvSeY = (seLat - compSouthLat) / latRange;

            int totalVertices = cm.VertexCount;
            int gW, gH;
            if (cm.Metadata.TryGetValue("GridWidth", out var gwStr) &&
                cm.Metadata.TryGetValue("GridHeight", out var ghStr))
            {
                gW = int.Parse(gwStr);
                gH = int.Parse(ghStr);
            }
            else
            {
                // Without stored dimensions, the grid is assumed square. A vertex count that is
                // not a perfect square fails the check below and falls through to the irregular
                // branch.
                gW = gH = (int)Math.Sqrt(totalVertices);
            }

            // Grid row 0 takes the NW–NE edge and the last row takes the SW–SE edge, with bilinear
            // interpolation between them. For example, with gW = 3, col 1 gives tCol = 0.5, the
            // midpoint of that edge.
            if (gW >= 2 && gH >= 2 && gW * gH == totalVertices)
            {
                var uvArray = new float[totalVertices * 2];
                for (int row = 0; row < gH; row++)
                {
                    double tRow = (double)row / (gH - 1);
                    for (int col = 0; col < gW; col++)
                    {
                        double tCol = (double)col / (gW - 1);
                        double u0 = uvNwX + (uvNeX - uvNwX) * tCol;
                        double v0 = uvNwY + (uvNeY - uvNwY) * tCol;
                        double u1 = uvSwX + (uvSeX - uvSwX) * tCol;
                        double v1 = uvSwY + (uvSeY - uvSwY) * tCol;
                        int vi = (row * gW + col) * 2;
                        uvArray[vi] = (float)(u0 + (u1 - u0) * tRow);
                        uvArray[vi + 1] = (float)(v0 + (v1 - v0) * tRow);
                    }
                }
                // The UVs are applied on the CoreMesh and a new Rhino mesh is built from it. Its
                // contents then replace rm's in place, so the UserDictionary entries set above
                // stay on the caller's mesh.
                cm.SetUVs(uvArray);
                var uvConverted = cm.ToRhinoMesh(true);
                if (uvConverted != null)
                {
                    rm.Vertices.Clear();
                    rm.Faces.Clear();
                    rm.Normals.Clear();
                    rm.TextureCoordinates.Clear();
                    rm.Append(uvConverted);
                }
            }
            else if (totalVertices >= 3)
            {
                // irregular mesh — remap existing UVs, flipping V (new top=North)
                var ptr = cm.UVPointer;
                var ucnt = cm.UVCount;
                // Existing UVs are used only when there is exactly one per vertex. They are taken
                // as normalized positions across the terrain, with V = 0 at the north edge, and
                // otherwise the mesh keeps its current coordinates.
                if (ptr != IntPtr.Zero && ucnt == totalVertices)
                {
                    var srcUVs = new float[ucnt * 2];
                    // Copies the raw floats from unmanaged memory as interleaved U,V pairs before
                    // they are rewritten.
                    Marshal.Copy(ptr, srcUVs, 0, srcUVs.Length);
                    var remapped = new float[totalVertices * 2];
                    for (int vi = 0; vi < totalVertices; vi++)
                    {
                        var srcU = srcUVs[vi * 2];
                        var srcV = srcUVs[vi * 2 + 1];
                        // Flip V: North (src V=0) -> new V=1
                        var vNorth = 1.0 - srcV;
                        var tCol = srcU;
                        var u0 = uvNwX + (uvNeX - uvNwX) * tCol;
                        var v0 = uvNwY + (uvNeY - uvNwY) * tCol;
                        var u1 = uvSwX + (uvSeX - uvSwX) * tCol;
                        var v1 = uvSwY + (uvSeY - uvSwY) * tCol;
                        remapped[vi * 2] = (float)(u0 + (u1 - u0) * vNorth);
                        remapped[vi * 2 + 1] = (float)(v0 + (v1 - v0) * vNorth);
                    }
                    cm.SetUVs(remapped);
                    var uvConverted = cm.ToRhinoMesh(true);
                    if (uvConverted != null)
                    {
                        rm.Vertices.Clear();
                        rm.Faces.Clear();
                        rm.Normals.Clear();
                        rm.TextureCoordinates.Clear();
                        rm.Append(uvConverted);
                    }
                }
            }

            // Logged on every path past the metadata check, including when neither UV branch
            // applied.
            logger?.Invoke($"  Texture: composite {cols}x{rows} tiles at zoom {zoom}");
        }

        /// <summary>
        /// Combines multiple terrain meshes and extracts a unified boundary curve.
        /// If CoreMesh metadata contains terrain model footprint coordinates (TerrainModelTlX/Y etc.), uses those.
        /// Otherwise falls back to grid-order corners or bounding-box corners.
        /// </summary>
        private static List<Curve> GetUnifiedTerrainBoundary(
            List<Mesh?> meshes,
            List<CoreMesh?>? coreMeshes,
            double metersToDoc,
            bool returnInMeters)
        {
            // Every mesh handled by the fallback branches adds one four-corner face to this mesh.
            // Its naked edges then trace the outer outline of all those faces together.
            var combinedBoundaryMesh = new Mesh();
            var curves = new List<Curve>();

            // Converts document units back to meters when requested. For example, metersToDoc 1000
            // gives scaleInv 0.001, and otherwise coordinates stay in document units.
            double scaleInv = returnInMeters ? (1.0 / metersToDoc) : 1.0;

            for (int i = 0; i < meshes.Count; i++)
            {
                var m = meshes[i];
                // Null meshes and meshes with fewer than four vertices add nothing. Such a mesh
                // also leaves no gap in the index pairing with coreMeshes.
                if (m == null || m.Vertices.Count < 4) continue;

                int originalVertexCount = m.Vertices.Count;

                // Check for terrain model footprint metadata from CoreMesh
                CoreMesh? cm = null;
                if (coreMeshes != null && i < coreMeshes.Count)
                {
                    cm = coreMeshes[i];
                }

                if (TryCreateTerrainBoundaryFromMetadata(cm, scaleInv, out var boundaryFromMetadata))
                {
                    // Metadata outlines are added as separate curves and are never merged with the
                    // faces of other meshes.
                    curves.Add(boundaryFromMetadata!);
                    continue;
                }

                // Fallback: grid-order corners
                int gridW = 0, gridH = 0;
                if (cm != null &&
                    cm.Metadata.TryGetValue("GridWidth", out var gwStr) &&
                    cm.Metadata.TryGetValue("GridHeight", out var ghStr))
                {
                    gridW = int.Parse(gwStr);
                    gridH = int.Parse(ghStr);
                }

                bool isGridRegular = false;
                // Stored dimensions that match the vertex count mean a regular grid. Dimensions
                // that exist but do not match keep their values and lead to the subset branch.
                // With no dimensions, a square grid is guessed: for example, 100 vertices give 10
                // × 10, while 12 vertices give 3 × 3 = 9 ≠ 12, so the bounding box is used.
                if (gridW > 0 && gridH > 0 && gridW * gridH == originalVertexCount)
                {
                    isGridRegular = true;
                }
                else if (gridW > 0 && gridH > 0 && originalVertexCount != gridW * gridH)
                {
                    isGridRegular = false;
                }
                else
                {
                    gridW = (int)Math.Sqrt(originalVertexCount);
                    gridH = gridW;
                    isGridRegular = gridW * gridH == originalVertexCount && gridW >= 2 && gridH >= 2;
                    if (!isGridRegular) gridW = gridH = 0;
                }

                int startIdx = combinedBoundaryMesh.Vertices.Count;

                if (isGridRegular)
                {
                    // Takes the four grid corners in row-major order. For example, with gridW 4
                    // and gridH 3 the indices are 0, 8, 11 and 3, added in the order 0, 8, 11, 3
                    // so the face goes around the rectangle.
                    var p0 = ScalePt(m.Vertices[0], scaleInv);                                       // [0,0]
                    var p2 = ScalePt(m.Vertices[(gridH - 1) * gridW], scaleInv);                     // [gridH-1, 0]
                    var p3 = ScalePt(m.Vertices[originalVertexCount - 1], scaleInv);                  // [gridH-1, gridW-1]
                    var p1 = ScalePt(m.Vertices[gridW - 1], scaleInv);                                // [0, gridW-1]

                    // Z is flattened to 0 so the outline lies in the XY plane.
                    combinedBoundaryMesh.Vertices.Add(new Point3d(p0.X, p0.Y, 0));
                    combinedBoundaryMesh.Vertices.Add(new Point3d(p2.X, p2.Y, 0));
                    combinedBoundaryMesh.Vertices.Add(new Point3d(p3.X, p3.Y, 0));
                    combinedBoundaryMesh.Vertices.Add(new Point3d(p1.X, p1.Y, 0));
                }
                else if (gridW > 0 && gridH > 0 && originalVertexCount >= 4)
                {
                    // Terrain subset (possibly single tile)
                    var p0 = ScalePt(m.Vertices[0], scaleInv);
                    var p2 = ScalePt(m.Vertices[2], scaleInv);
                    var p3 = ScalePt(m.Vertices[3], scaleInv);
                    var p1 = ScalePt(m.Vertices[1], scaleInv);

                    combinedBoundaryMesh.Vertices.Add(new Point3d(p0.X, p0.Y, 0));
                    combinedBoundaryMesh.Vertices.Add(new Point3d(p2.X, p2.Y, 0));
                    combinedBoundaryMesh.Vertices.Add(new Point3d(p3.X, p3.Y, 0));
                    combinedBoundaryMesh.Vertices.Add(new Point3d(p1.X, p1.Y, 0));
                }
                else
                {
                    // Last resort: use bounding box corners
                    var bb = m.GetBoundingBox(false);
                    // Corners are added as top-left, bottom-left, bottom-right, top-right, the
                    // same turning order as the metadata outline.
                    combinedBoundaryMesh.Vertices.Add(new Point3d(bb.Min.X * scaleInv, bb.Max.Y * scaleInv, 0));
                    combinedBoundaryMesh.Vertices.Add(new Point3d(bb.Min.X * scaleInv, bb.Min.Y * scaleInv, 0));
                    combinedBoundaryMesh.Vertices.Add(new Point3d(bb.Max.X * scaleInv, bb.Min.Y * scaleInv, 0));
                    combinedBoundaryMesh.Vertices.Add(new Point3d(bb.Max.X * scaleInv, bb.Max.Y * scaleInv, 0));
                }

                combinedBoundaryMesh.Faces.AddFace(startIdx, startIdx + 1, startIdx + 2, startIdx + 3);
            }

            if (combinedBoundaryMesh.Faces.Count > 0)
            {
                // Compares every pair of vertices (quadratic in the count). Points within 1.0 in
                // both X and Y, in the output units, are set equal to the earlier point.
                // CombineIdentical can then merge them, so edges shared by neighbouring faces stop
                // being naked and only the outer outline remains.
                for (int i = 0; i < combinedBoundaryMesh.Vertices.Count; i++)
                {
                    for (int j = i + 1; j < combinedBoundaryMesh.Vertices.Count; j++)
                    {
                        var p1 = combinedBoundaryMesh.Vertices[i];
                        var p2 = combinedBoundaryMesh.Vertices[j];
                        if (Math.Abs(p1.X - p2.X) < 1.0 && Math.Abs(p1.Y - p2.Y) < 1.0)
                        {
                            // Snap exactly
                            combinedBoundaryMesh.Vertices[j] = p1;
                        }
                    }
                }
                combinedBoundaryMesh.Vertices.CombineIdentical(true, true);

                var edges = combinedBoundaryMesh.GetNakedEdges();
                if (edges != null)
                {
                    var naked = edges.Select(p => p.ToPolylineCurve() as Curve).ToList();
                    // Naked edges are joined with a 0.001 tolerance, so one connected footprint
                    // gives one curve and separate footprints give several.
                    curves.AddRange(Curve.JoinCurves(naked, 0.001));
                }
            }

            // When nothing was produced, null is returned despite the non-null return type, so
            // callers must check for it.
            return curves.Count > 0 ? curves : null!;
        }

        private static bool TryCreateTerrainBoundaryFromMetadata(
            CoreMesh? cm,
            double scaleInv,
            out Curve? boundary)
        {
            boundary = null;

            if (cm?.Metadata == null)
            {
                return false;
            }

            // All eight corner values must be present and parse as numbers. Missing or invalid
            // values at any corner reject the whole metadata outline, and the caller falls back to
            // mesh corners.
            if (!TryGetMetadataDouble(cm, "TerrainModelTlX", out var tlX) ||
                !TryGetMetadataDouble(cm, "TerrainModelTlY", out var tlY) ||
                !TryGetMetadataDouble(cm, "TerrainModelTrX", out var trX) ||
                !TryGetMetadataDouble(cm, "TerrainModelTrY", out var trY) ||
                !TryGetMetadataDouble(cm, "TerrainModelBlX", out var blX) ||
                !TryGetMetadataDouble(cm, "TerrainModelBlY", out var blY) ||
                !TryGetMetadataDouble(cm, "TerrainModelBrX", out var brX) ||
                !TryGetMetadataDouble(cm, "TerrainModelBrY", out var brY))
            {
                return false;
            }

            var boundaryPolyline = new Polyline();
            // The outline goes TL, BL, BR, TR and repeats TL at the end, so the polyline is
            // closed.
            boundaryPolyline.Add(new Point3d(tlX * scaleInv, tlY * scaleInv, 0));
            boundaryPolyline.Add(new Point3d(blX * scaleInv, blY * scaleInv, 0));
            boundaryPolyline.Add(new Point3d(brX * scaleInv, brY * scaleInv, 0));
            boundaryPolyline.Add(new Point3d(trX * scaleInv, trY * scaleInv, 0));
            boundaryPolyline.Add(new Point3d(tlX * scaleInv, tlY * scaleInv, 0));

            boundary = boundaryPolyline.ToPolylineCurve();
            return true;
        }

        private static bool TryGetMetadataDouble(CoreMesh cm, string key, out double value)
        {
            value = 0.0;
            // Parses with invariant culture so a period is always the decimal separator. A missing
            // key or invalid text returns false and leaves value at 0.
            return cm.Metadata.TryGetValue(key, out var raw) &&
                   double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
