/*
 * Draws terrain meshes in Rhino viewports through its own OpenGL buffers and hides the document
 * objects they come from. Callers publish meshes, piece lists, gradients, vertex colors and
 * per-terrain display settings into maps guarded by one lock. Each frame, PreDrawObject records
 * selection and drag state for terrain sources, embedded structures and tracked curves.
 * PostDrawObjects then sends throttled drag updates to the scene element manager, takes the
 * terrains queued for upload, builds or reuses GPU buffers, and trims inactive buffers to a byte
 * budget. It draws every terrain with satellite, analysis or material shading, then its wireframe,
 * contours and structure highlights. A timer keeps redrawing while drags last, and TryHitAnalysis
 * raycasts the published meshes through cached pickers for the analysis value label.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using syrarix.Core.ModifierStack.Geometry;
using syrarix.Data;
using syrarix.Utils;
using OpenGL;
using Mesh = Rhino.Geometry.Mesh;
using CoreMesh = syrarix.Core.Geometry.CoreMesh;
using AppearanceSettings = Rhino.ApplicationSettings.AppearanceSettings;

namespace syrarix
{
    class TerrainConduit : DisplayConduit
    {
        /// <summary>
        /// Pickers that TryHitAnalysis builds on first use, keyed by terrain and then by mesh
        /// reference. Publishing or removing a terrain disposes the pickers whose mesh is no longer
        /// drawn.
        /// </summary>
        private Dictionary<Guid, Dictionary<CoreMesh, Core.Geometry.TerrainBVH>>? _analysisPickers = new();
        /// <summary>
        /// Ever-increasing stamp that GetBuffer writes into PieceBuffers.LastUsed.
        /// TrimInactiveBuffers evicts the lowest stamps first, so the stamps give a
        /// least-recently-used order.
        /// </summary>
        private long _bufferUseSequence;
        /// <summary>
        /// Every buffer set GetBuffer has created, keyed by terrain and mesh reference, whether or
        /// not it is drawn this frame. Buffers dropped from the drawn maps stay here until
        /// TrimInactiveBuffers or ReleaseTerrainBuffers frees them, so a mesh that comes back can
        /// be reused without another upload.
        /// </summary>
        private Dictionary<Guid, Dictionary<CoreMesh, PieceBuffers>>? _cachedBuffers = new();
        /// <summary>
        /// Terrains whose display mode is Analysis. TryHitAnalysis and PostDrawObjects only use the
        /// analysis settings of these ids.
        /// </summary>
        private HashSet<Guid>? _analysisTerrains = new();
        private Dictionary<Guid, TerrainAnalysisRenderer.Settings> _analysisSettings = new();
        private TerrainAnalysisRenderer? _analysis = new();
        private TerrainMaterialRenderer? _material = new();
        /// <summary>
        /// Reset in PreDrawObjects and set by PreDrawObject whenever a tracked object moves or its
        /// drag has just ended. PostDrawObjects starts the redraw timer while it is true and stops
        /// it otherwise.
        /// </summary>
        private bool _isDynamicallyDragging;
        /// <summary>
        /// How long the last ProcessTrackedSourceUpdates run took. It becomes the throttle interval
        /// for the next run, capped at ProcessIntervalMs.
        /// </summary>
        private double _lastProcessCostMs;
        /// <summary>
        /// Period of the redraw timer, in milliseconds, and the longest wait between live drag
        /// updates.
        /// </summary>
        private const int ProcessIntervalMs = 33;
        /// <summary>
        /// Optional diagnostic sink. Several call sites test it for null before building their
        /// message, so no string work is done while tracing is off.
        /// </summary>
        internal static Action<string>? Trace;
        private readonly System.Timers.Timer _timer;
        /// <summary>
        /// Buffers drawn this frame for terrains published as a single mesh. Each value is also
        /// held by a PieceBuffers entry in _cachedBuffers, which is where it is freed.
        /// </summary>
        private readonly Dictionary<Guid, TerrainMeshBuffers> _buffersByTerrain = new();
        /// <summary>
        /// Document object ids this conduit draws itself. PreDrawObject sets DrawObject to false
        /// for them so Rhino does not draw them as well.
        /// </summary>
        private readonly HashSet<Guid> _terrainSourceIds = new();
        /// <summary>
        /// The latest mesh per terrain published by PublishTerrain. A terrain is here or in
        /// _pendingPieces, never both, because each publish method removes the other entry.
        /// </summary>
        private readonly Dictionary<Guid, CoreMesh> _pendingTerrainMeshes = new();
        private readonly Dictionary<Guid, GradientBinding> _pendingTerrainGradients = new();
        private readonly Dictionary<Guid, byte[]> _pendingVertexColors = new();
        /// <summary>
        /// Terrains whose published mesh is treated as unchanging. For these, GetBuffer reuses the
        /// existing GPU buffers of the same mesh reference and at most recolors them.
        /// </summary>
        private readonly HashSet<Guid> _immutableTerrainMeshes = new();
        /// <summary>
        /// Terrain ids whose buffers must be rebuilt or recolored. PostDrawObjects takes and clears
        /// this set under the lock on the next frame.
        /// </summary>
        private readonly HashSet<Guid> _terrainMeshesNeedingUpload = new();
        /// <summary>
        /// Guards the published state that callers write outside the draw callbacks. The
        /// drag-tracking maps and GPU buffer maps are used without it, from the draw callbacks,
        /// RemoveTerrain and ClearTerrain.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Piece list per terrain, each piece with its own ARGB fill color. The list is copied on
        /// publish so the caller may reuse its own.
        /// </summary>
        private readonly Dictionary<Guid, List<(CoreMesh mesh, uint argb)>> _pendingPieces = new();
        /// <summary>
        /// Piece buffers drawn this frame for terrains published as piece lists, keyed by mesh
        /// reference.
        /// </summary>
        private readonly Dictionary<Guid, Dictionary<CoreMesh, PieceBuffers>> _pieceBuffersByTerrain = new();
        /// <summary>
        /// Terrains whose wireframe is hidden. The wireframe still shows when the terrain is
        /// selected or when the material is not shaded.
        /// </summary>
        private readonly HashSet<Guid> _wireframeHiddenTerrains = new();
        /// <summary>
        /// Wireframe ARGB per terrain. A terrain without an entry draws its wireframe in black.
        /// </summary>
        private readonly Dictionary<Guid, int> _wireframeColors = new();
        private readonly Dictionary<Guid, TerrainContourStyle> _contourStyles = new();
        private TerrainContourRenderer _contours = new();
        /// <summary>
        /// Terrains in Satellite display mode. A terrain draws its image only when it is in this
        /// set, has a mapping, and its texture uploads.
        /// </summary>
        private readonly HashSet<Guid> _satelliteTerrains = new();
        private readonly Dictionary<Guid, SatelliteMapping> _satelliteMappings = new();
        /// <summary>
        /// Textures keyed by image path, compared without regard to case, so terrains using the
        /// same file share one upload. A texture is released once no mapping names its path.
        /// </summary>
        private readonly Dictionary<string, TerrainSatelliteTexture> _satelliteTextures =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Terrain sources seen selected in the most recent frame. PreDrawObject refreshes each
        /// entry, and PostDrawObjects uses it to draw the wireframe in the selection color.
        /// </summary>
        private readonly HashSet<Guid> _selectedTerrainIds = new();
        /// <summary>
        /// Structure ids already queued for a highlight this frame, so an object drawn in several
        /// passes adds only one request. Cleared in PreDrawObjects.
        /// </summary>
        private readonly HashSet<Guid> _drawnStructureHighlights = new();
        /// <summary>
        /// Highlight wires gathered in PreDrawObject and drawn at the end of PostDrawObjects, after
        /// the terrains.
        /// </summary>
        private readonly List<StructureHighlightRequest> _structureHighlightRequests = new();
        private readonly Dictionary<Guid, Rhino.Geometry.Transform> _dynamicTerrainTransforms = new();
        /// <summary>
        /// Transform last accepted by PreviewTerrainTransform for each terrain, so an unchanged
        /// drag transform is not previewed again on every frame.
        /// </summary>
        private readonly Dictionary<Guid, Rhino.Geometry.Transform> _lastProcessedTerrainTransforms = new();
        /// <summary>
        /// Current drag transform per tracked curve, removed when the drag ends.
        /// </summary>
        private readonly Dictionary<Guid, Rhino.Geometry.Transform> _dynamicCurveTransforms = new();
        /// <summary>
        /// Curves rebuilt from moved control-point grips. They are used in place of a transform
        /// while grips are dragged.
        /// </summary>
        private readonly Dictionary<Guid, Rhino.Geometry.Curve> _dynamicCurvePreviews = new();
        /// <summary>
        /// Current drag transform per embedded structure. ProcessTrackedSourceUpdates turns it into
        /// the structure's live transform.
        /// </summary>
        private readonly Dictionary<Guid, Rhino.Geometry.Transform> _dynamicStructureTransforms = new();
        /// <summary>
        /// Terrains and structures whose drag has ended and whose final state still has to be read
        /// back from the document.
        /// </summary>
        private readonly HashSet<Guid> _endingTerrainIds = new();
        private readonly HashSet<Guid> _endingStructureIds = new();
        /// <summary>
        /// Ids whose drag ended in the current frame. PreDrawObjects clears these sets, so
        /// ProcessTrackedSourceUpdates handles an ended id on a later frame instead of the frame
        /// that saw the drag end.
        /// </summary>
        private readonly HashSet<Guid> _newlyEndingTerrainIds = new();
        private readonly HashSet<Guid> _newlyEndingStructureIds = new();
        /// <summary>
        /// Tracked curves with a drag or grip edit in progress whose modifiers still need updating.
        /// </summary>
        private readonly HashSet<Guid> _pendingCurveIds = new();
        private readonly Dictionary<Guid, uint> _dynamicCurveSerials = new();
        /// <summary>
        /// Copy of each curve taken when its drag starts. Each update applies the current drag
        /// transform to this copy instead of to the document curve.
        /// </summary>
        private readonly Dictionary<Guid, Rhino.Geometry.Curve> _dragStartCurves = new();
        /// <summary>
        /// Curves whose drag or grip edit ended. Their modifiers are refreshed from the document
        /// curve with no transform.
        /// </summary>
        private readonly HashSet<Guid> _endingCurveIds = new();
        /// <summary>
        /// Embedded structures whose live transform ProcessTrackedSourceUpdates sets or clears on
        /// its next run.
        /// </summary>
        private readonly HashSet<Guid> _pendingStructureIds = new();
        /// <summary>
        /// Starts at MinValue so the first throttle check sees an elapsed time far past any
        /// interval.
        /// </summary>
        private DateTime _lastProcessTime = DateTime.MinValue;
        /// <summary>
        /// Number of analysis pickers built. TryHitAnalysis raises it each time it creates a picker
        /// for a mesh that had none.
        /// </summary>
        internal long AnalysisPickerBuildCount { get; private set; }
        /// <summary>Ask the value label to refresh while the mouse callback is active.</summary>
        private static void RequestAnalysisLabelRefresh()
        {
            // A null mouse callback counts as disabled, so no refresh is requested.
            if (SyrarixData.MouseCallback?.Enabled ?? false)
                AnalysisViewportUpdateScheduler.RequestValueLabelRefresh(false);
        }

        /// <summary>Drop the cached pickers of a source.  <paramref name="keep"/>
        /// keeps its picker when it is still the current mesh.</summary>
        private void InvalidateAnalysisPickers(Guid id, CoreMesh? keep = null)
        {
            // A source with no cached pickers has nothing to drop.
            if (!_analysisPickers!.TryGetValue(id, out var pickers))
                return;
            Core.Geometry.TerrainBVH? kept = null;
            // For example, with pickers for meshes A and B and keep = A, B is disposed and A
            // survives. With keep null, both are disposed and the source entry is removed.
            foreach (var entry in pickers)
            {
                if (ReferenceEquals(entry.Key, keep))
                    kept = entry.Value;
                else
                    entry.Value.Dispose();
            }
            // The surviving picker is re-added after Clear because the dictionary cannot change
            // while it is being enumerated.
            pickers.Clear();
            if (kept != null)
                pickers.Add(keep!, kept);
            else
                _analysisPickers.Remove(id);
        }

        /// <summary>Discard only the cached pickers whose mesh is no longer one of the
        /// source's pieces.</summary>
        private void PruneAnalysisPickers(Guid id,
            IReadOnlyList<(CoreMesh mesh, uint argb)> pieces)
        {
            if (!_analysisPickers!.TryGetValue(id, out var pickers))
                return;
            // A picker survives only if its mesh is still one of the pieces, so a piece that is
            // published again unchanged keeps its built picker.
            var current = new HashSet<CoreMesh>();
            foreach (var piece in pieces) current.Add(piece.mesh);
            // The keys are copied first because removing from the dictionary while enumerating it
            // would throw.
            foreach (var stale in new List<CoreMesh>(pickers.Keys))
            {
                if (current.Contains(stale)) continue;
                pickers[stale].Dispose();
                pickers.Remove(stale);
            }
        }

        /// <summary>
        /// Finds the nearest analysed terrain under a viewport ray, respecting clipping planes, and
        /// reports which mode that hit is colored in. The ray is first cut to the interval the clip
        /// planes leave open. Then each terrain in analysis mode is tested: the sculpt preview when
        /// the sculpt tool works on it, otherwise each published piece or its single mesh. Returns
        /// false when the conduit is disabled, the ray is invalid, clipping leaves nothing, or no
        /// mesh is hit.
        /// </summary>
        internal bool TryHitAnalysis(Line ray,
            IReadOnlyList<DisplayClipPlaneEquation>? clips,
            out Core.Geometry.SculptHit hit, out TerrainAnalysisMode mode)
        {
            hit = default;
            mode = TerrainAnalysisMode.Elevation;
            if (!Enabled || !ray.IsValid) return false;
            var direction = ray.Direction;
            // Unitize makes distances along the ray real lengths. A zero-length direction fails,
            // and the method reports no hit.
            if (!direction.Unitize()) return false;
            double near = 0;
            var far = double.PositiveInfinity;
            // Each plane keeps the points where X*x + Y*y + Z*z + D is at least -epsilon. Here
            // denominator is that value at the ray start, and velocity is how fast it changes per
            // unit length along the ray.
            if (clips != null)
                for (var index = 0; index < clips.Count; index++)
                {
                    var plane = clips[index];
                    var denominator = plane.X * ray.From.X + plane.Y * ray.From.Y +
                        plane.Z * ray.From.Z + plane.D;
                    var velocity = plane.X * direction.X + plane.Y * direction.Y +
                        plane.Z * direction.Z;
                    const double epsilon = 1e-07;
                    // A ray parallel to a plane is either kept or clipped as a whole, depending
                    // only on its start point.
                    if (Math.Abs(velocity) < 1e-15)
                    {
                        if (denominator < -epsilon) return false;
                        continue;
                    }
                    // This is the ray parameter at which the plane value reaches -epsilon. A
                    // rising value moves the start of the interval forward; a falling value pulls
                    // its end back. For example, value -2 at the start with velocity 1 gives a
                    // crossing of about 2, so near becomes 2.
                    var crossing = (-epsilon - denominator) / velocity;
                    if (velocity > 0) near = Math.Max(near, crossing);
                    else far = Math.Min(far, crossing);
                }
            // If the kept intervals of the planes do not overlap, the whole ray is clipped.
            if (near > far) return false;
            // The raycasts start at the first unclipped point. Their distances are shifted back by
            // near in Consider.
            var origin = ray.From + direction * near;
            var rayOrigin = new Core.Geometry.SculptPoint(origin.X, origin.Y, origin.Z);
            var rayVector = new Core.Geometry.SculptPoint(direction.X, direction.Y, direction.Z);
            var tool = SyrarixData.InitializedSculptTool;
            // Starting the best distance at the interval length rejects hits beyond the far clip.
            // With no plane bounding the end, it is infinite.
            double closest = far - near;
            Core.Geometry.SculptHit closestHit = default;
            var closestMode = TerrainAnalysisMode.Elevation;
            var found = false;
            // The lock is held while reading the published maps, so a concurrent publish cannot
            // change them during the loop. Pickers are built inside the lock too.
            lock (_lock)
            {
                foreach (var terrainId in _analysisTerrains!)
                {
                    if (!_analysisSettings.TryGetValue(terrainId, out var settings)) continue;
                    // An active analysis mesh is drawn by its own analysis, so it is not picked
                    // here either.
                    if (SyrarixData.AnalysisManagerCollection?.IsActiveAnalysisMesh(terrainId)
                        == true) continue;
                    // While the sculpt tool previews this terrain, its live preview is what is on
                    // screen, so the preview is raycast instead of the published mesh.
                    if (tool != null && tool.TerrainId == terrainId && tool.DisplayPreview != null)
                    {
                        if (tool.TryRaycast(rayOrigin, rayVector,
                                out var sculpted)) Consider(sculpted, settings);
                        continue;
                    }
                    // A terrain has either a piece list or a single mesh, so at most one of these
                    // branches finds data.
                    if (_pendingPieces!.TryGetValue(terrainId, out var pieces))
                    {
                        foreach (var piece in pieces) Candidate(terrainId, piece.mesh, settings);
                        continue;
                    }
                    if (_pendingTerrainMeshes!.TryGetValue(terrainId, out var single))
                        Candidate(terrainId, single, settings);
                }
            }
            hit = closestHit;
            mode = closestMode;
            return found;

            // Remember the closest analysed surface and the mode it is drawn in.
            void Consider(Core.Geometry.SculptHit candidate, TerrainAnalysisRenderer.Settings settings)
            {
                // A farther hit is ignored. A hit at exactly the same distance replaces the
                // earlier one, so ties go to the terrain tested later.
                if (candidate.Distance > closest) return;
                closest = candidate.Distance;
                found = true;
                // Distances were measured from the clipped start, so near is added back to report
                // the distance from the original ray start.
                closestHit = candidate with { Distance = candidate.Distance + near };
                closestMode = settings.Slope ? TerrainAnalysisMode.Slope : TerrainAnalysisMode.Elevation;
            }
            // Raycast a mesh whose bounds the ray reaches within the closest distance so far.
            void Candidate(Guid terrainId, CoreMesh mesh, TerrainAnalysisRenderer.Settings settings)
            {
                // A null mesh among the pieces is skipped.
                if (mesh == null) return;
                // The box test is limited to the best distance so far, so a mesh that cannot be
                // nearer is ruled out before any picker is built for it.
                var bounds = mesh.BoundingBoxWorld;
                var entry = 0.0;
                var exit = closest;
                if (!(ClipAxis(rayOrigin.X, rayVector.X, bounds.Min.X, bounds.Max.X, ref entry, ref exit) &&
                    ClipAxis(rayOrigin.Y, rayVector.Y, bounds.Min.Y, bounds.Max.Y, ref entry, ref exit) &&
                    ClipAxis(rayOrigin.Z, rayVector.Z, bounds.Min.Z, bounds.Max.Z, ref entry, ref exit)))
                    return;
                if (!_analysisPickers!.TryGetValue(terrainId, out var pickers))
                    _analysisPickers[terrainId] = pickers = new();
                Core.Geometry.SculptHit pickerHit = default;
                // A picker is built the first time a mesh passes the box test. It stays cached
                // under the mesh reference until publishing or removal discards it.
                if (!pickers.TryGetValue(mesh, out var picker))
                {
                    picker = new(mesh);
                    pickers.Add(mesh, picker);
                    AnalysisPickerBuildCount++;
                }
                // The picker writes its hit into pickerHit, and only a true result is passed on.
                if (picker.TryRaycast(rayOrigin, rayVector, ref pickerHit))
                    Consider(pickerHit, settings);
            }
        }

        /// <summary>Slab test for a single ray axis.  Returns false when the axis
        /// contributes no remaining interval.</summary>
        private static bool ClipAxis(double origin, double direction, double min, double max,
            ref double entry, ref double exit)
        {
            // Epsilon widens the box slightly, so a ray grazing a face, or a box with no thickness
            // along an axis, still counts as a hit.
            const double epsilon = 1e-07;
            // A ray parallel to this axis never changes this coordinate, so it passes only if its
            // start already lies within the widened slab.
            if (direction == 0) return origin >= min - epsilon && origin <= max + epsilon;
            // For example, origin 0, direction 2 and a slab from 4 to 10 give first ≈ 2 and second
            // ≈ 5. Entry then becomes at least 2 and exit at most 5.
            var first = (min - epsilon - origin) / direction;
            var second = (max + epsilon - origin) / direction;
            entry = Math.Max(entry, Math.Min(first, second));
            exit = Math.Min(exit, Math.Max(first, second));
            return entry <= exit;
        }

        /// <summary>
        /// Draws the terrain value label as a dot near the mouse. It draws only while the callback
        /// shows a terrain label, and only in the viewport the callback last worked in.
        /// </summary>
        protected override void DrawOverlay(DrawEventArgs e)
        {
            var callback = SyrarixData.MouseCallback;
            if (callback?.Enabled != true || !callback.IsTerrainValueLabel ||
                callback.ValueLabel == null ||
                callback.LastView?.ActiveViewport.Id != e.Viewport.Id)
                return;
            var point = callback.GetValueLabelScreenPoint(e.Display.DpiScale);
            // The dot is black with white text, padded by two spaces on each side.
            e.Display.DrawDot(point.X, point.Y, "  " + callback.ValueLabel.Text + "  ",
                System.Drawing.Color.Black, System.Drawing.Color.White);
        }

        /// <summary>Count of mesh uploads to the GPU.</summary>
        internal long MeshUploadCount { get; private set; }

        /// <summary>
        /// Total bytes of cached but undrawn buffers that TrimInactiveBuffers may keep, 64 MiB by
        /// default. A negative value is treated as zero.
        /// </summary>
        internal long InactiveBufferBudgetBytes { get; set; } = 64L * 1024 * 1024;

        /// <summary>GPU buffers retained across recoloring round-trips instead of being
        /// freed and re-uploaded with vertex coordinates.</summary>
        internal int CachedBufferCount => _cachedBuffers!.Values.Sum(cache => cache.Count);

        /// <summary>The terrain contour overlay renderer.</summary>
        internal TerrainContourRenderer ContourRenderer => _contours!;

        /// <summary>Record the contour settings to draw for a terrain.
        /// Per-terrain, so several archived-terrain previews each keep their own curves.</summary>
        internal void SetContours(Guid terrainId, TerrainContourStyle style)
        {
            // The style is stored as returned by Validated. The lock is needed because
            // PostDrawObjects reads these styles while drawing.
            lock (_lock)
                _contourStyles[terrainId] = style.Validated();
        }

        /// <summary>The analysis-overlay renderer.</summary>
        internal TerrainAnalysisRenderer AnalysisRenderer => _analysis!;

        /// <summary>The material overlay renderer.</summary>
        internal TerrainMaterialRenderer MaterialRenderer => _material!;

        /// <summary>Record the overlay settings to draw for a terrain and refresh the value label.
        /// Per-terrain, so several archived previews each keep their own result.</summary>
        internal void SetAnalysis(Guid terrainId, TerrainAnalysisMode mode,
            GradientBinding gradient)
        {
            // These settings only take effect while the terrain's display mode is Analysis, which
            // is set through SetDisplayMode.
            var settings = new TerrainAnalysisRenderer.Settings(mode, gradient);
            lock (_lock) _analysisSettings[terrainId] = settings;
            RequestAnalysisLabelRefresh();
        }

        private static void Say(string line) => Trace?.Invoke(line);

        /// <summary>
        /// Builds a trace string with the first eight hex digits of the id, the X and Y translation
        /// of the transform, and the center of the document object's bounding box. If the object is
        /// missing, an empty box is used.
        /// </summary>
        private static string Describe(Guid curveId, Rhino.Geometry.Transform xform)
        {
            var geometry = RhinoDoc.ActiveDoc?.Objects.FindId(curveId)?.Geometry;
            var bounds = geometry == null
                ? Rhino.Geometry.BoundingBox.Empty
                : geometry.GetBoundingBox(true);
            return $"{curveId.ToString("N").Substring(0, 8)} t=({xform.M03:F2},{xform.M13:F2}) " +
                   $"doc=({bounds.Center.X:F2},{bounds.Center.Y:F2})";
        }

        internal TerrainConduit()
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread. The handler only asks
            // the views to redraw, which runs another draw cycle, so throttled drag updates and
            // ended drags are processed even when no other redraw comes.
            _timer = new System.Timers.Timer(ProcessIntervalMs);
            _timer.Elapsed += (s, e) =>
            {
                // The timer stops while the panel is hidden.
                if (!SyrarixData.IsSyrarixPanelVisible)
                {
                    _timer.Stop();
                    return;
                }
                // Every view of the active document is redrawn.
                foreach (RhinoView v in RhinoDoc.ActiveDoc?.Views)
                    v.Redraw();
            };
        }

        /// <summary>Publish a terrain and the appearance input that renders with it in
        /// one locked update.</summary>
        public void PublishTerrain(CoreMesh mesh, Guid terrainId,
            GradientBinding? gradient = null, byte[]? vertexColorsRgba = null,
            bool immutable = false)
        {
            // All of a terrain's inputs change inside one lock, so PostDrawObjects never pairs a
            // mesh with the colors of a different publish.
            lock (_lock)
            {
                _terrainSourceIds.Add(terrainId);
                // An immutable mesh keeps its picker; any other mesh invalidates it.
                InvalidateAnalysisPickers(terrainId, immutable ? mesh : null);
                // Only the reference is stored here. The mesh is read later, when PostDrawObjects
                // uploads it.
                _pendingTerrainMeshes![terrainId] = mesh;
                if (immutable) _immutableTerrainMeshes!.Add(terrainId);
                else _immutableTerrainMeshes!.Remove(terrainId);
                // A null gradient leaves any earlier gradient in place, while a null color array
                // clears the earlier colors.
                if (gradient != null) _pendingTerrainGradients![terrainId] = gradient;
                // Colors are published with the mesh so a recolor produces no window in
                // which the geometry already carries the new heights while the colors
                // are still drawn from the old ones.
                if (vertexColorsRgba != null) _pendingVertexColors![terrainId] = vertexColorsRgba;
                else _pendingVertexColors!.Remove(terrainId);
                // Publishing a single mesh replaces any piece list for this terrain.
                _pendingPieces!.Remove(terrainId);
                // The GPU work is deferred: the id is queued, and PostDrawObjects uploads or
                // recolors it on the next frame.
                _terrainMeshesNeedingUpload!.Add(terrainId);
            }
        }
        /// <summary>Publish a terrain composed of several pieces.  Each draws in its own
        /// color.  The gradient is shared, so the range is measured across all pieces
        /// together.</summary>
        public void PublishTerrainPieces(Guid terrainId,
            IReadOnlyList<(CoreMesh mesh, uint argb)> pieces, GradientBinding? gradient = null)
        {
            // A null list changes nothing. An empty list still replaces the terrain with no
            // pieces.
            if (pieces == null) return;
            lock (_lock)
            {
                _terrainSourceIds.Add(terrainId);
                // Copied so that later changes to the caller's list do not reach the drawing.
                _pendingPieces![terrainId] = new List<(CoreMesh, uint)>(pieces);
                // Only the pickers of meshes that are still pieces survive.
                PruneAnalysisPickers(terrainId, pieces);
                _pendingTerrainMeshes!.Remove(terrainId);
                _immutableTerrainMeshes!.Remove(terrainId);
                // Unlike PublishTerrain, a null gradient here clears the previous one.
                if (gradient == null) _pendingTerrainGradients!.Remove(terrainId);
                else _pendingTerrainGradients![terrainId] = gradient;
                // Piece lists draw without per-vertex colors, and SyncPieceBuffers passes none to
                // GetBuffer.
                _pendingVertexColors!.Remove(terrainId);
                _terrainMeshesNeedingUpload!.Add(terrainId);
            }
        }

        /// <summary>Reconcile the piece list with the GPU buffer cache.  The elevation
        /// range is measured across every piece together so all of them share one gradient
        /// scale, then each piece reuses its cached buffers when it is unchanged.</summary>
        private void SyncPieceBuffers(Guid terrainId,
            List<(CoreMesh mesh, uint argb)> pieces)
        {
            GradientBinding? gradient;
            // Only the gradient is read under the lock. The buffer maps changed below are
            // otherwise used only by the draw callbacks and the removal methods.
            lock (_lock)
                _pendingTerrainGradients!.TryGetValue(terrainId, out gradient);

            // The gradient is sampled into 256 colors. GetBuffer compares these samples to decide
            // whether a cached piece needs recoloring.
            var colors = gradient?.ToArray(256);
            // The range starts inverted so the first piece sets both ends. For example, pieces
            // spanning Z 0–10 and 5–20 give a single range of 0–20, so equal heights get the same
            // color on every piece. Without a gradient the range stays inverted and is not used
            // for coloring.
            var range = (min: float.MaxValue, max: float.MinValue);
            if (gradient != null)
                foreach (var piece in pieces)
                {
                    var mesh = piece.mesh;
                    if (mesh == null || mesh.VertexCount == 0) continue;
                    var bbox = mesh.BoundingBoxWorld;
                    range.min = Math.Min(range.min, bbox.Min.Z);
                    range.max = Math.Max(range.max, bbox.Max.Z);
                }

            if (!_pieceBuffersByTerrain!.TryGetValue(terrainId, out var cached))
                _pieceBuffersByTerrain[terrainId] = cached = new();

            var timer = Stopwatch.StartNew();
            int reused = 0, uploaded = 0;
            long faces = 0;
            var keep = new HashSet<CoreMesh>();
            foreach (var (mesh, argb) in pieces)
            {
                // A null or empty piece gets no buffers, so the pruning below removes any it had
                // from the drawn set.
                if (mesh == null || mesh.TriangleCount == 0) continue;
                keep.Add(mesh);
                // Pieces are passed as immutable. A piece whose mesh reference is unchanged reuses
                // its buffers and is recolored only if the shared range or gradient changed; a new
                // mesh object is uploaded.
                var buf = GetBuffer(terrainId, mesh, gradient, range, colors, null, true, out bool didUpload);
                // The fill color is updated even when the buffers are reused.
                buf.Argb = argb;
                cached[mesh] = buf;
                if (didUpload) { uploaded++; faces += mesh.TriangleCount; } else reused++;
            }

            int released = 0;
            // Stale pieces leave only the drawn set. Their buffers stay in _cachedBuffers as
            // inactive until trimmed or released.
            foreach (var stale in cached.Keys.Where(k => !keep.Contains(k)).ToList())
            {
                cached.Remove(stale);
                released++;
            }
            // Only syncs that actually uploaded something are traced.
            if (uploaded > 0)
                Trace?.Invoke(
                    $"pieces sync {timer.Elapsed.TotalMilliseconds:F1} ms: " +
                    $"uploaded {uploaded} pieces / {faces} faces, kept {reused}, " +
                    $"released {released}");
        }

        /// <summary>Return the GPU buffers for a mesh, creating them on first sight.  A
        /// non-immutable mesh is uploaded again into its existing buffers.</summary>
        private PieceBuffers GetBuffer(Guid terrainId, CoreMesh mesh, GradientBinding? gradient,
            (float min, float max) range, Color[]? colors, byte[]? vertexColors,
            bool immutable, out bool uploaded)
        {
            // The terrain's cache map is created on first use.
            if (!_cachedBuffers!.TryGetValue(terrainId, out var bufferCache))
                _cachedBuffers[terrainId] = bufferCache = new();

            var known = bufferCache.TryGetValue(mesh, out var buffer);
            // A buffer is uploaded when the mesh is new to the cache or not marked immutable. An
            // immutable mesh already in the cache takes the recolor branch instead.
            uploaded = !immutable || !known;
            if (!known)
                bufferCache[mesh] = buffer = new PieceBuffers { Buffers = new() };
            if (uploaded)
            {
                // Normals travel with the mesh into the GPU buffer, so recompute them when
                // the mesh does not carry one per vertex.
                if (mesh.StoredNormalCount != mesh.VertexCount) mesh.ComputeNormals();
                mesh.EnsureRenderData();
                // The elevation range is passed only when there is a gradient; otherwise null is
                // passed.
                buffer!.Buffers.UploadCoreMesh(mesh, gradient, vertexColors, gradient != null ? range : null);
                // Every Buffers upload passes through this branch, so the upload is
                // counted here or not at all.
                MeshUploadCount++;
            }
            else
            {
                // Recolor only when the range or the colors actually changed.
                var old = buffer!.ElevationRange;
                // Reused buffers are recolored only if the range, the sampled gradient or the
                // vertex colors differ from what was last applied. The arrays are compared element
                // by element.
                if (old.min != range.min || old.max != range.max || !SameColors(buffer.GradientColors, colors) ||
                    !SameColors(buffer.VertexColors, vertexColors))
                    buffer.Buffers.UpdateElevationColors(mesh, gradient, range, vertexColors);
            }
            buffer.GradientColors = colors;
            // Cloned, so a caller that changes its array afterwards cannot make the next
            // comparison match when the colors did change.
            buffer.VertexColors = vertexColors is null ? null : (byte[])vertexColors.Clone();
            buffer.ElevationRange = range;
            // Size estimate: 6 floats per vertex, or 7 with a color buffer, plus three 32-bit
            // indices per triangle. For 1,000 vertices with colors and 1,800 triangles this is
            // 1000·7·4 + 1800·12 = 49,600 bytes.
            buffer.Bytes = (long)mesh.VertexCount *
                           (buffer.Buffers.VboColors != 0 ? 7 : 6) * sizeof(float) +
                           mesh.TriangleCount * 3L * sizeof(uint);
            // Stamps the use, so trimming evicts the buffers that have gone unused longest first.
            buffer.LastUsed = ++_bufferUseSequence;
            return buffer;
        }

        /// <summary>
        /// True for the same array, or for two non-null arrays with equal elements. A null array
        /// against a non-null one counts as a change.
        /// </summary>
        private static bool SameColors<T>(T[]? a, T[]? b)
            => ReferenceEquals(a, b) || (a != null && b != null && a.SequenceEqual(b));

        /// <summary>
        /// Yields cached buffer sets not drawn this frame, found by reference against the buffers
        /// held in _buffersByTerrain and _pieceBuffersByTerrain. The result is lazy, so callers
        /// must copy it before removing entries from _cachedBuffers.
        /// </summary>
        private IEnumerable<(Guid terrainId, CoreMesh mesh, PieceBuffers buffer)>
            InactiveBuffers()
        {
            var active = new HashSet<TerrainMeshBuffers>(_buffersByTerrain!.Values);
            foreach (var byPiece in _pieceBuffersByTerrain!.Values)
                foreach (var built in byPiece.Values)
                    active.Add(built.Buffers);
            foreach (var terrain in _cachedBuffers!)
                foreach (var entry in terrain.Value)
                    if (!active.Contains(entry.Value.Buffers))
                        yield return (terrain.Key, entry.Key, entry.Value);
        }

        /// <summary>
        /// Recomputed on every read by walking all cached buffers.
        /// </summary>
        internal long InactiveBufferBytes => InactiveBuffers().Sum(buffer => buffer.buffer.GpuBytes);

        private void TrimInactiveBuffers()
        {
            // Copied to a list first, because the loop below removes entries from the maps that
            // InactiveBuffers walks.
            var inactive = InactiveBuffers().ToList();
            var remaining = inactive.Sum(buffer => buffer.buffer.GpuBytes);
            // Evicts the oldest-used buffers until the rest fits the budget. For example, with a
            // 64 MiB budget and inactive sets of 40, 30 and 20 MiB, the 40 MiB one oldest: 90
            // exceeds the budget, so the 40 is freed, leaving 50, which fits, and the other two
            // stay.
            foreach (var candidate in inactive.OrderBy(buffer => buffer.buffer.LastUsed))
            {
                if (remaining <= Math.Max(0L, InactiveBufferBudgetBytes)) break;
                remaining -= candidate.buffer.GpuBytes;
                // CleanupMeshBuffers frees the GPU objects. The terrain's cache map may remain
                // behind, empty.
                candidate.buffer.Buffers.CleanupMeshBuffers();
                _cachedBuffers![candidate.terrainId].Remove(candidate.mesh);
            }
        }

        /// <summary>
        /// Drawn buffers are also cached, so freeing everything through _cachedBuffers covers both
        /// drawn and inactive sets.
        /// </summary>
        private void ReleaseTerrainBuffers(Guid terrainId)
        {
            _buffersByTerrain!.Remove(terrainId);
            _pieceBuffersByTerrain!.Remove(terrainId);
            if (_cachedBuffers!.Remove(terrainId, out var cache))
                foreach (var buffer in cache.Values)
                    buffer.Buffers.CleanupMeshBuffers();
        }

        /// <summary>
        /// Only terrains with published data are queued again. On the next frame, cached immutable
        /// buffers are recolored and other meshes are uploaded again.
        /// </summary>
        public void RequestTerrainRecolor(Guid terrainId)
        {
            lock (_lock)
            {
                if (_pendingTerrainMeshes!.ContainsKey(terrainId) ||
                    _pendingPieces!.ContainsKey(terrainId))
                    _terrainMeshesNeedingUpload!.Add(terrainId);
            }
        }

        /// <summary>Set the wireframe color for a terrain (ARGB).</summary>
        public void SetWireframeColor(Guid terrainId, int colorArgb)
        {
            // Read when drawing the wireframe of an unselected terrain. Only the RGB bytes are
            // used there; alpha is ignored.
            lock (_lock) _wireframeColors![terrainId] = colorArgb;
        }

        /// <summary>Hide or show the wireframe on a terrain's triangles while keeping
        /// the flat color or elevation coloring visible.</summary>
        public void SetWireframeVisible(Guid terrainId, bool visible)
        {
            // Even when hidden, the wireframe still shows for selected terrains and for terrains
            // drawn with an unshaded material.
            lock (_lock)
            {
                if (visible) _wireframeHiddenTerrains!.Remove(terrainId);
                else _wireframeHiddenTerrains!.Add(terrainId);
            }
        }
        // ── Satellite image overlay ──

        /// <summary>Choose whether a terrain draws its analysis overlay, its satellite
        /// image or neither.</summary>
        public void SetDisplayMode(Guid terrainId, TerrainDisplayMode mode)
        {
            // Analysis and satellite modes exclude each other: any other mode removes the terrain
            // from both sets.
            lock (_lock)
            {
                if (mode == TerrainDisplayMode.Analysis)
                    _analysisTerrains!.Add(terrainId);
                else
                    _analysisTerrains!.Remove(terrainId);
                if (mode == TerrainDisplayMode.Satellite) _satelliteTerrains!.Add(terrainId);
                else _satelliteTerrains!.Remove(terrainId);
            }
            // The value label depends on which terrains are in analysis mode, so it is refreshed.
            RequestAnalysisLabelRefresh();
        }

        /// <summary>Put a satellite image on a terrain through its texture mapping planes,
        /// or — with an empty path or a missing plane — remove it again.</summary>
        public void SetSatelliteImage(Guid terrainId, string? imagePath,
            float[]? planeS, float[]? planeT)
        {
            lock (_lock)
            {
                // Any missing input removes the mapping. Its texture is released once no other
                // terrain uses the same path.
                if (string.IsNullOrEmpty(imagePath) || planeS == null || planeT == null)
                {
                    _satelliteMappings!.Remove(terrainId);
                }
                else
                {
                    // The bitmap's v axis runs top-down while the mapping's v runs
                    // bottom-up, so the v row is reflected: v = 1 - (mapped v).
                    _satelliteMappings![terrainId] = new SatelliteMapping
                    {
                        Path = imagePath,
                        PlaneS = (float[])planeS.Clone(),
                        PlaneT = new float[]
                        { -planeT[0], -planeT[1], -planeT[2], 1f - planeT[3] }
                    };
                }
                // Runs under the lock because the draw code reads both maps.
                ReleaseUnusedSatelliteTextures();
            }
        }

        /// <summary>
        /// Only mappings are checked, so a mapping keeps its texture even while its terrain is not
        /// in satellite mode.
        /// </summary>
        private void ReleaseUnusedSatelliteTextures()
        {
            var used = new HashSet<string>(
                _satelliteMappings!.Values.Select(mapping => mapping.Path),
                StringComparer.OrdinalIgnoreCase);
            foreach (var path in _satelliteTextures!.Keys
                                  .Where(path => !used.Contains(path)).ToList())
            {
                _satelliteTextures[path].Release();
                _satelliteTextures.Remove(path);
            }
        }

        /// <summary>
        /// Returns the texture for a path. The entry is created under the lock, but EnsureUploaded
        /// runs outside it. Returns null when the upload reports failure, so the terrain falls back
        /// to other shading.
        /// </summary>
        private TerrainSatelliteTexture? GetSatelliteTexture(string path)
        {
            TerrainSatelliteTexture texture;
            lock (_lock)
            {
                if (!_satelliteTextures!.TryGetValue(path, out texture!))
                {
                    texture = new TerrainSatelliteTexture(path);
                    _satelliteTextures[path] = texture;
                }
            }
            // A TextureId of 0 before the call means this call did the upload, so the trace line
            // is written once per texture.
            var wasUploaded = texture.TextureId != 0;
            if (!texture.EnsureUploaded()) return null;
            if (!wasUploaded)
                Say($"satellite: uploaded {texture.Size.Item1}x{texture.Size.Item2} from " +
                    texture.Path);
            return texture;
        }

        /// <summary>Bind the image texture and enable object-linear texture
        /// coordinates from the terrain's mapping planes.</summary>
        private static bool BeginSatellitePass(TerrainSatelliteTexture texture,
            SatelliteMapping mapping)
        {
            // Lighting is switched off for the textured pass. Its previous state is returned so
            // EndSatellitePass can restore it.
            var lighting = GLWrapper.IsEnabled(GLWrapper.GL_LIGHTING);
            if (lighting) GLWrapper.glDisable(GLWrapper.GL_LIGHTING);
            GLWrapper.glActiveTexture(GLWrapper.GL_TEXTURE0);
            GLWrapper.glEnable(GLWrapper.GL_TEXTURE_2D);
            GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, texture.TextureId);
            // Modulated with the white color the caller sets, so the image is not tinted.
            GLWrapper.glTexEnvi(GLWrapper.GL_TEXTURE_ENV, GLWrapper.GL_TEXTURE_ENV_MODE, GLWrapper.GL_MODULATE);
            // A stale texture matrix would warp the coordinates.
            GLWrapper.glMatrixMode(GLWrapper.GL_TEXTURE);
            GLWrapper.glLoadIdentity();
            GLWrapper.glMatrixMode(GLWrapper.GL_MODELVIEW);
            // Generate s and t from the mapping planes in object space.
            GLWrapper.glTexGeni(GLWrapper.GL_S, GLWrapper.GL_TEXTURE_GEN_MODE, GLWrapper.GL_OBJECT_LINEAR);
            GLWrapper.glTexGenfv(GLWrapper.GL_S, GLWrapper.GL_OBJECT_PLANE, mapping.PlaneS);
            GLWrapper.glTexGeni(GLWrapper.GL_T, GLWrapper.GL_TEXTURE_GEN_MODE, GLWrapper.GL_OBJECT_LINEAR);
            GLWrapper.glTexGenfv(GLWrapper.GL_T, GLWrapper.GL_OBJECT_PLANE, mapping.PlaneT);
            // Both texture coordinates are generated from vertex positions in object space, so the
            // meshes need no texture-coordinate buffer.
            GLWrapper.glEnable(GLWrapper.GL_TEXTURE_GEN_S);
            GLWrapper.glEnable(GLWrapper.GL_TEXTURE_GEN_T);
            return lighting;
        }

        /// <summary>
        /// Undoes BeginSatellitePass and restores lighting only if it was on before. The texture
        /// environment mode and the texture matrix are left as BeginSatellitePass set them.
        /// </summary>
        private static void EndSatellitePass(bool lightingWasOn)
        {
            GLWrapper.glDisable(GLWrapper.GL_TEXTURE_GEN_S);
            GLWrapper.glDisable(GLWrapper.GL_TEXTURE_GEN_T);
            GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, 0);
            GLWrapper.glDisable(GLWrapper.GL_TEXTURE_2D);
            if (lightingWasOn) GLWrapper.glEnable(GLWrapper.GL_LIGHTING);
        }

        /// <summary>Remove a terrain — and discard its cached GPU buffers.</summary>
        public void RemoveTerrain(Guid terrainId)
        {
            // Published state is cleared under the lock. GPU buffers and drag state are released
            // after it, since otherwise only the draw callbacks use them.
            lock (_lock)
            {
                _pendingTerrainMeshes!.Remove(terrainId);
                _pendingTerrainGradients!.Remove(terrainId);
                // Every picker of the terrain is disposed; none is kept.
                InvalidateAnalysisPickers(terrainId);
                _pendingVertexColors!.Remove(terrainId);
                _immutableTerrainMeshes!.Remove(terrainId);
                _pendingPieces!.Remove(terrainId);
                _terrainMeshesNeedingUpload!.Remove(terrainId);
                _terrainSourceIds!.Remove(terrainId);
                _wireframeHiddenTerrains!.Remove(terrainId);
                _wireframeColors!.Remove(terrainId);
                _contourStyles!.Remove(terrainId);
                _contours!.RemoveTerrain(terrainId);
                _satelliteTerrains!.Remove(terrainId);
                _satelliteMappings!.Remove(terrainId);
                _analysisTerrains!.Remove(terrainId);
                _analysisSettings!.Remove(terrainId);
                _analysis!.RemoveTerrain(terrainId);
                // The image is released if no other terrain uses the same path.
                ReleaseUnusedSatelliteTextures();
            }
            ReleaseTerrainBuffers(terrainId);
            // The label may have been showing this terrain's value, so it is refreshed.
            RequestAnalysisLabelRefresh();
            _dynamicTerrainTransforms.Remove(terrainId);
            _lastProcessedTerrainTransforms.Remove(terrainId);
            _endingTerrainIds.Remove(terrainId);
            _newlyEndingTerrainIds.Remove(terrainId);
            _selectedTerrainIds!.Remove(terrainId);
        }

        /// <summary>
        /// Resets all terrain state. The pickers and the contour, analysis and material renderers
        /// are disposed, and the renderers are replaced with new instances so later calls still
        /// find usable ones.
        /// </summary>
        public void ClearTerrain()
        {
            lock (_lock)
            {
                _pendingTerrainMeshes!.Clear();
                foreach (var pickers in _analysisPickers!.Values)
                    foreach (var picker in pickers.Values) picker.Dispose();
                _analysisPickers.Clear();
                _pendingTerrainGradients!.Clear();
                _pendingVertexColors!.Clear();
                _immutableTerrainMeshes!.Clear();
                _pendingPieces!.Clear();
                _terrainMeshesNeedingUpload!.Clear();
                _terrainSourceIds!.Clear();
                _wireframeHiddenTerrains!.Clear();
                _wireframeColors!.Clear();
                _contourStyles!.Clear();
                _contours!.Dispose();
                _contours = new TerrainContourRenderer();
                _satelliteTerrains!.Clear();
                _satelliteMappings!.Clear();
                _analysisTerrains!.Clear();
                _analysisSettings!.Clear();
                _analysis!.Dispose();
                _analysis = new TerrainAnalysisRenderer();
                _material!.Dispose();
                _material = new TerrainMaterialRenderer();
                ReleaseUnusedSatelliteTextures();
            }
            // Release the GPU buffers of every cached terrain.
            foreach (var terrainId in _cachedBuffers!.Keys.ToList())
                ReleaseTerrainBuffers(terrainId);
            // Drag tracking is cleared as well, so any drag in progress is dropped and not written
            // back.
            _dynamicTerrainTransforms.Clear();
            _lastProcessedTerrainTransforms.Clear();
            _dynamicCurveTransforms.Clear();
            _dragStartCurves.Clear();
            _dynamicCurvePreviews.Clear();
            _dynamicCurveSerials.Clear();
            _endingCurveIds.Clear();
            _dynamicStructureTransforms.Clear();
            _endingTerrainIds.Clear();
            _endingStructureIds.Clear();
            _newlyEndingTerrainIds.Clear();
            _newlyEndingStructureIds.Clear();
            _pendingCurveIds.Clear();
            _pendingStructureIds.Clear();
            _selectedTerrainIds!.Clear();
            _drawnStructureHighlights.Clear();
            _structureHighlightRequests.Clear();
        }

        /// <summary>
        /// Runs once per frame before objects are drawn. It initializes GL on first use, deletes GL
        /// resources queued for deletion, and resets the per-frame drag flag, highlight queue and
        /// newly-ended sets that PreDrawObject fills again.
        /// </summary>
        protected override void PreDrawObjects(DrawEventArgs e)
        {
            if (!GLWrapper.Initialized) GLWrapper.Initialize();
            GLResourceManager.DeletePendingResources();
            _isDynamicallyDragging = false;
            _drawnStructureHighlights.Clear();
            _structureHighlightRequests.Clear();
            _newlyEndingTerrainIds.Clear();
            _newlyEndingStructureIds.Clear();
        }

        /// <summary>
        /// Called for each object. Terrain sources and embedded structures are not drawn by Rhino;
        /// instead their selection and drag state are recorded for PostDrawObjects. Other tracked
        /// objects are handled as source curves.
        /// </summary>
        protected override void PreDrawObject(DrawObjectEventArgs e)
        {
            // Grip drawing is left to Rhino.
            if (e.Display.DrawingGrips) return;
            var objectId = e.RhinoObject.Id;
            var dynamic = e.RhinoObject.HasDynamicTransform;

            // Terrain sources are drawn by this conduit; their selection and drag state
            // are recorded here.
            if (_terrainSourceIds!.Contains(objectId))
            {
                e.DrawObject = false;
                // Selection is observed per frame, not per change event.
                if (e.RhinoObject.IsSelected(false) > 0)
                    _selectedTerrainIds!.Add(objectId);
                else
                    _selectedTerrainIds!.Remove(objectId);
                // For a moving terrain, the latest transform is stored and any pending end is
                // cancelled, because the drag has resumed.
                if (dynamic)
                {
                    _isDynamicallyDragging = true;
                    e.RhinoObject.GetDynamicTransform(out var terrainMove);
                    _dynamicTerrainTransforms[objectId] = terrainMove;
                    _endingTerrainIds.Remove(objectId);
                    _newlyEndingTerrainIds.Remove(objectId);
                }
                else if (_dynamicTerrainTransforms.Remove(objectId))
                {
                    _lastProcessedTerrainTransforms.Remove(objectId);
                    _endingTerrainIds.Add(objectId);
                    _newlyEndingTerrainIds.Add(objectId);
                    _isDynamicallyDragging = true;
                }
                return;
            }

            var manager = SyrarixData.SceneElementManager;
            if (manager == null) return;
            var modifier = manager.GetTrackedModifier(objectId);
            if (modifier == null) return;
            if (modifier is EmbedStructureModifier embed)
            {
                // Identity when the structure is not being dragged, so its highlight is drawn in
                // place.
                var dynamicMove = Rhino.Geometry.Transform.Identity;
                if (dynamic)
                    e.RhinoObject.GetDynamicTransform(out dynamicMove);
                DrawStructureSelectionHighlight(e, dynamicMove);
                // Rhino's own drawing of the structure is suppressed; only the queued highlight is
                // drawn by this conduit.
                e.DrawObject = false;
                if (dynamic)
                {
                    _isDynamicallyDragging = true;
                    _dynamicStructureTransforms[objectId] = dynamicMove;
                    if (Trace != null)
                        Say(FormattableString.Invariant(
                            $"predraw structure {objectId:N}: move {dynamicMove.M03:F3},{dynamicMove.M13:F3},{dynamicMove.M23:F3}"));
                    _pendingStructureIds.Add(objectId);
                    _endingStructureIds.Remove(objectId);
                    _newlyEndingStructureIds.Remove(objectId);
                }
                else if (_dynamicStructureTransforms.Remove(objectId) ||
                         (embed.HasLiveStructureTransform &&
                          !_endingStructureIds.Contains(objectId)))
                {
                    _pendingStructureIds.Remove(objectId);
                    _endingStructureIds.Add(objectId);
                    _newlyEndingStructureIds.Add(objectId);
                    _isDynamicallyDragging = true;
                }
                return;
            }
            // Any other tracked object is handled as a source curve.
            if (dynamic)
            {
                _isDynamicallyDragging = true;
                e.RhinoObject.GetDynamicTransform(out var xform);
                _dynamicCurveTransforms[objectId] = xform;
                _dynamicCurveSerials.TryAdd(objectId, e.RhinoObject.RuntimeSerialNumber);
                // The start curve is copied only once per drag; later frames keep the first copy.
                if (!_dragStartCurves.ContainsKey(objectId) && e.RhinoObject.Geometry is Rhino.Geometry.Curve startCurve)
                    _dragStartCurves[objectId] = startCurve.DuplicateCurve();
                _pendingCurveIds.Add(objectId);
                _endingCurveIds.Remove(objectId);
                if (Trace != null)
                    Say("predraw dynamic " + Describe(objectId, xform));
                return;
            }

            // Grip edits move control points without a dynamic transform, so they are detected by
            // comparing grip positions instead.
            var gripPreview = GripPreview(e.RhinoObject);
            if (gripPreview != null)
            {
                _isDynamicallyDragging = true;
                _dynamicCurvePreviews[objectId] = gripPreview;
                _pendingCurveIds.Add(objectId);
                _endingCurveIds.Remove(objectId);
                if (Trace != null)
                    Say("predraw grips " + objectId.ToString("N").Substring(0, 8));
            }
            else
            {
                // When neither a drag transform nor a grip preview remains, the edit has ended.
                // The curve moves from pending to ending and its start copy is dropped.
                var wasDynamic = _dynamicCurveTransforms.Remove(objectId);
                var wasPreview = _dynamicCurvePreviews.Remove(objectId);
                if (wasDynamic || wasPreview)
                {
                    if (Trace != null)
                        Say("predraw ended " + Describe(objectId, Rhino.Geometry.Transform.Identity));
                    _dynamicCurveSerials.Remove(objectId);
                    _dragStartCurves.Remove(objectId);
                    _pendingCurveIds.Remove(objectId);
                    _endingCurveIds.Add(objectId);
                    _isDynamicallyDragging = true;
                }
            }
        }
        /// <summary>
        /// Builds a NURBS copy of a curve with its control points moved to the current grip
        /// positions. Returns null when grips are off, no grip has moved more than 1e-8, or the
        /// grip count does not match the control points.
        /// </summary>
        private static Rhino.Geometry.Curve? GripPreview(Rhino.DocObjects.RhinoObject? obj)
        {
            if (obj is not { GripsOn: true } || obj.Geometry is not Rhino.Geometry.Curve original)
                return null;

            var grips = obj.GetGrips();
            if (grips is not { Length: > 0 })
                return null;

            var changed = false;
            foreach (var grip in grips)
            {
                if (grip.CurrentLocation.DistanceToSquared(grip.OriginalLocation) > 1e-16)
                {
                    changed = true;
                    break;
                }
            }
            if (!changed)
                return null;

            var preview = original.ToNurbsCurve();
            if (preview == null)
                return null;

            var controls = preview.Points.Count;
            // A periodic curve repeats its first Degree control points at the end, so it may show
            // that many fewer grips.
            var wrapped = preview.IsPeriodic ? preview.Degree : 0;
            if (grips.Length != controls && grips.Length != controls - wrapped)
                return null;

            for (var i = 0; i < grips.Length; i++)
                preview.Points.SetPoint(i, grips[i].CurrentLocation, preview.Points[i].Weight);
            // Fills the repeated tail from the first grips. For example, a periodic cubic with 7
            // control points and 4 grips sets points 0–3 from grips 0–3 and points 4–6 from grips
            // 0–2. When the counts are equal, this loop does nothing.
            for (var i = 0; i < controls - grips.Length; i++)
                preview.Points.SetPoint(
                    grips.Length + i,
                    grips[i].CurrentLocation,
                    preview.Points[grips.Length + i].Weight);
            return preview;
        }

        private void ScheduleTrackedSourceUpdates()
        {
            // Returns early when no drag is live or ending.
            var hasEndingDrag = _endingTerrainIds.Count != 0 ||
                                _endingStructureIds.Count != 0 ||
                                _endingCurveIds.Count != 0;
            if (!hasEndingDrag && _dynamicTerrainTransforms.Count == 0 &&
                _pendingCurveIds.Count == 0 && _pendingStructureIds.Count == 0)
                return;

            var now = DateTime.UtcNow;
            var elapsedMs = (now - _lastProcessTime).TotalMilliseconds;
            // Live drags are throttled to the duration of the last run, capped at
            // ProcessIntervalMs; ended drags run at once. For example, a 12 ms run lets the next
            // run start after 12 ms, while a 50 ms run waits 33 ms.
            if (!hasEndingDrag && elapsedMs < Math.Min(ProcessIntervalMs, _lastProcessCostMs))
                return;
            _lastProcessTime = now;
            var timer = Stopwatch.StartNew();
            // The duration is recorded in finally, so a run that throws still sets the next
            // interval.
            try { ProcessTrackedSourceUpdates(hasEndingDrag); }
            finally { _lastProcessCostMs = timer.Elapsed.TotalMilliseconds; }
        }

        /// <summary>
        /// Sends recorded drag state to the scene element manager in this order: ended terrains,
        /// ended structures, terrain previews, curve previews, ended curves, structure transforms.
        /// Changed sources are collected, and their stacks are re-executed together at the end.
        /// </summary>
        private void ProcessTrackedSourceUpdates(bool hasEndingDrag)
        {
            var manager = SyrarixData.SceneElementManager;
            if (manager is null) return;

            List<Guid>? liveStructureRegenerations = null;
            if (_endingTerrainIds.Count != 0)
            {
                // Ids that ended this frame wait; they are processed on a later frame, after
                // PreDrawObjects has cleared the newly-ended set. They are collected first because
                // the set cannot change while it is enumerated.
                var ended = new List<Guid>();
                foreach (var terrainId in _endingTerrainIds)
                    if (!_newlyEndingTerrainIds.Contains(terrainId))
                        ended.Add(terrainId);
                foreach (var terrainId in ended)
                {
                    _endingTerrainIds.Remove(terrainId);
                    manager.RefreshTerrainFromDocument(terrainId);
                }
            }
            if (_endingStructureIds.Count != 0)
            {
                var ended = new List<Guid>();
                foreach (var structureId in _endingStructureIds)
                    if (!_newlyEndingStructureIds.Contains(structureId))
                        ended.Add(structureId);
                foreach (var structureId in ended)
                {
                    _endingStructureIds.Remove(structureId);
                    // Only a structure that still carries a live transform needs work. If the
                    // document refresh fails, the live transform is cleared; either way the
                    // structure's stack is regenerated.
                    if (manager.GetTrackedModifier(structureId) is EmbedStructureModifier embed &&
                        embed.HasLiveStructureTransform)
                    {
                        if (!manager.RefreshTrackedStructureFromDocument(structureId))
                            embed.ClearLiveStructureTransform();
                        (liveStructureRegenerations ??= new()).Add(structureId);
                    }
                }
            }

            // A terrain preview is sent only when its transform differs from the last accepted one
            // by more than 1e-10 in some element. A rejected preview is not recorded, so it is
            // tried again on the next run.
            foreach (var entry in _dynamicTerrainTransforms)
            {
                if (!_lastProcessedTerrainTransforms.TryGetValue(entry.Key, out var previous) ||
                    !TransformsAreClose(previous, entry.Value))
                {
                    if (manager.PreviewTerrainTransform(entry.Key, entry.Value))
                        _lastProcessedTerrainTransforms[entry.Key] = entry.Value;
                }
            }

            List<Guid>? deletedCurveIds = null;
            var doc = RhinoDoc.ActiveDoc;
            foreach (var curveId in _pendingCurveIds)
            {
                if (manager.GetTrackedModifier(curveId) is { } mod)
                {
                    // A grip preview takes precedence over any drag transform.
                    if (_dynamicCurvePreviews.TryGetValue(curveId, out var preview))
                    {
                        if (RefreshCurveModifier(mod, curveId, preview))
                            (liveStructureRegenerations ??= new()).Add(curveId);
                        continue;
                    }
                    if (!_dynamicCurveTransforms.TryGetValue(curveId, out var xform))
                        xform = Rhino.Geometry.Transform.Identity;

                    // If the object is no longer dynamic, the drag ended before this run. The
                    // curve is then refreshed with no transform and removed from pending below.
                    var liveObject = doc?.Objects.FindId(curveId);
                    var gripping = liveObject != null && liveObject.HasDynamicTransform;
                    if (!gripping)
                    {
                        xform = Rhino.Geometry.Transform.Identity;
                        (deletedCurveIds ??= new()).Add(curveId);
                    }

                    if (Trace != null)
                        Say("preview sample " + Describe(curveId, xform) +
                            (gripping ? string.Empty : " (ended)"));
                    // While the drag lasts, the drag transform is applied to the curve
                    // saved at the start of the drag.
                    bool changed;
                    // The start copy receives the full drag transform. Without a start copy, the
                    // other overload transforms a copy of the document curve.
                    if (gripping && _dragStartCurves.TryGetValue(curveId, out var start))
                    {
                        var previewCurve = start.DuplicateCurve();
                        if (xform != Rhino.Geometry.Transform.Identity)
                            previewCurve.Transform(xform);
                        changed = RefreshCurveModifier(mod, curveId, previewCurve);
                    }
                    else
                    {
                        changed = RefreshCurveModifier(mod, curveId, xform);
                    }
                    if (changed)
                        (liveStructureRegenerations ??= new()).Add(curveId);
                }
            }
            // Removed after the loop because _pendingCurveIds cannot change while it is being
            // enumerated.
            if (deletedCurveIds != null)
                foreach (var curveId in deletedCurveIds)
                {
                    _pendingCurveIds.Remove(curveId);
                    _dynamicCurveTransforms.Remove(curveId);
                    _dynamicCurveSerials.Remove(curveId);
                    _dragStartCurves.Remove(curveId);
                }

            // Ended drags are refreshed from the document object.
            if (_endingCurveIds.Count != 0)
            {
                // Copied to a list because ids are removed as they are processed.
                foreach (var curveId in _endingCurveIds.ToList())
                {
                    _endingCurveIds.Remove(curveId);
                    if (manager.GetTrackedModifier(curveId) is { } endedMod)
                    {
                        if (Trace != null)
                            Say("ended refresh " + Describe(curveId, Rhino.Geometry.Transform.Identity));
                        if (RefreshCurveModifier(endedMod, curveId, Rhino.Geometry.Transform.Identity))
                            (liveStructureRegenerations ??= new()).Add(curveId);
                    }
                }
            }

            // Copied because ids are removed inside the loop. A structure whose modifier is gone
            // or is not an embed is dropped. One with a drag transform receives it as a row-major
            // matrix. One without has its live transform cleared and leaves pending. Every
            // processed structure is regenerated.
            foreach (var structureId in new List<Guid>(_pendingStructureIds))
            {
                if (manager.GetTrackedModifier(structureId) is not EmbedStructureModifier embed)
                {
                    _dynamicStructureTransforms.Remove(structureId);
                    _pendingStructureIds.Remove(structureId);
                    continue;
                }
                if (_dynamicStructureTransforms.TryGetValue(structureId, out var move))
                    embed.SetLiveStructureTransform(ToRowMajorMatrix(move));
                else
                {
                    embed.ClearLiveStructureTransform();
                    _pendingStructureIds.Remove(structureId);
                }
                (liveStructureRegenerations ??= new()).Add(structureId);
            }
            // One re-execution covers every source changed during this run.
            if (liveStructureRegenerations != null)
                manager.ReExecuteStacksForTrackedSources(liveStructureRegenerations);
        }

        /// <summary>Refresh a tracked clip-region modifier from its curve, applying
        /// the given drag transform.  Returns false when the curve produced no
        /// sample (deleted or degenerate) — the modifier is then left as is.</summary>
        private static bool RefreshCurveModifier(
            Core.ModifierStack.IModifier mod,
            Guid curveId,
            Rhino.Geometry.Transform xform)
        {
            // A missing object, or geometry that is not a curve, returns false and leaves the
            // modifier unchanged.
            if (RhinoDoc.ActiveDoc?.Objects.FindId(curveId)?.Geometry is not Rhino.Geometry.Curve curve)
                return false;
            // The transform is applied to a copy, so no Rhino object changes.
            if (xform != Rhino.Geometry.Transform.Identity)
            {
                curve = curve.DuplicateCurve();
                curve.Transform(xform);
            }
            return RefreshCurveModifier(mod, curveId, curve);
        }

        /// <summary>Refresh a tracked curve modifier from an already transformed source.
        /// Grip drags use this with a scratch curve so the source object remains unchanged.</summary>
        private static bool RefreshCurveModifier(
            Core.ModifierStack.IModifier mod,
            Guid curveId,
            Rhino.Geometry.Curve curve)
        {
            // Sampling depends on the modifier: plan-view points for hole cuts and land cover, 3D
            // points for slope cuts, and an open or closed 3D sample for corridors. Any other
            // modifier type reports no change.
            switch (mod)
            {
                case CutHoleModifier cut:
                {
                    var pts = syrarix.Utils.CurveHelper.SampleClosedCurveXY(curve, null);
                    if (pts == null)
                        return false;
                    cut.SetPolyline(pts, curveId);
                    return true;
                }
                case SlopeCutModifier slope:
                {
                    var pts = syrarix.Utils.CurveHelper.SampleClosedCurveXYZ(curve, null);
                    if (pts == null)
                        return false;
                    slope.SetPolyline(pts, curveId);
                    return true;
                }
                case LandCoverLayerModifier layer:
                {
                    var pts = syrarix.Utils.CurveHelper.SampleClosedCurveXY(curve, null);
                    if (pts == null) return false;
                    layer.SetRing(curveId, pts);
                    return true;
                }
                case CorridorModifier corridor:
                {
                    var sample = syrarix.Utils.CurveHelper.SampleCurveXYZ(curve, null, out var closed);
                    if (sample == null) return false;
                    corridor.SetCurve(curveId, sample, closed, null);
                    return true;
                }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Picks a color by priority: selected, then highlighted, then selection-menu candidate;
        /// otherwise no highlight is drawn. The highlight is queued and drawn at the end of
        /// PostDrawObjects, over the terrain.
        /// </summary>
        private void DrawStructureSelectionHighlight(DrawObjectEventArgs e, Rhino.Geometry.Transform dynamicTransform)
        {
            Color color;
            if (e.RhinoObject.IsSelected(true) > 0)
                color = AppearanceSettings.SelectedObjectColor;
            else if (e.RhinoObject.IsHighlighted(true) > 0)
                color = AppearanceSettings.TrackingColor;
            else if (e.Display.InSelectionMenuCandidatePass())
                color = AppearanceSettings.EditCandidateColor;
            else
                return;

            // Add returns false when this structure is already queued this frame. Geometry that is
            // not a mesh gets no highlight.
            if (!_drawnStructureHighlights.Add(e.RhinoObject.Id) ||
                e.RhinoObject.Geometry is not Mesh mesh)
                return;

            _structureHighlightRequests.Add(new StructureHighlightRequest(
                mesh, dynamicTransform, color));
        }

        private void DrawQueuedStructureHighlights(DrawEventArgs e)
        {
            if (_structureHighlightRequests.Count == 0) return;

            var display = e.Display;
            // Depth testing and writing are off so the wires show through the terrain. The pops
            // run in finally, which keeps the display stacks balanced even if drawing throws.
            display.PushDepthTesting(false);
            display.PushDepthWriting(false);
            try
            {
                foreach (var request in _structureHighlightRequests)
                {
                    // The drag transform captured in PreDrawObject moves the wires along with the
                    // structure during a drag.
                    display.PushModelTransform(request.Transform);
                    try
                    {
                        display.DrawMeshWires(request.Mesh, request.Color);
                    }
                    finally
                    {
                        display.PopModelTransform();
                    }
                }
            }
            finally
            {
                display.PopDepthWriting();
                display.PopDepthTesting();
            }
        }

        /// <summary>
        /// Compares all 16 elements with an absolute tolerance of 1e-10.
        /// </summary>
        private static bool TransformsAreClose(Rhino.Geometry.Transform left, Rhino.Geometry.Transform right)
        {
            for (var row = 0; row < 4; row++)
                for (var column = 0; column < 4; column++)
                    if (Math.Abs(left[row, column] - right[row, column]) > 1e-10)
                        return false;
            return true;
        }

        /// <summary>
        /// Lists the matrix row by row, so M03, M13 and M23, the translation, come last in each of
        /// the first three rows.
        /// </summary>
        private static double[] ToRowMajorMatrix(Rhino.Geometry.Transform transform) => new[]
        {
            transform.M00, transform.M01, transform.M02, transform.M03,
            transform.M10, transform.M11, transform.M12, transform.M13,
            transform.M20, transform.M21, transform.M22, transform.M23,
            transform.M30, transform.M31, transform.M32, transform.M33
        };

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            // Apply the tracked drags, then run the deferred evaluations; the timer keeps
            // redrawing while a drag is in progress.
            ScheduleTrackedSourceUpdates();
            SyrarixData.SceneElementManager?.RunDeferredPipelineEvaluations();
            // The timer runs only while PreDrawObject saw a drag or a drag ending this frame.
            if (_isDynamicallyDragging)
            {
                if (!_timer.Enabled)
                    _timer.Start();
            }
            else if (_timer.Enabled)
            {
                _timer.Stop();
            }

            // Take the terrains queued for upload.
            HashSet<Guid>? uploadIds = null;
            // The queue is taken and cleared under the lock, so anything published during the
            // uploads below waits for the next frame.
            lock (_lock)
            {
                if (_terrainMeshesNeedingUpload.Count != 0)
                {
                    uploadIds = new HashSet<Guid>(_terrainMeshesNeedingUpload!);
                    _terrainMeshesNeedingUpload!.Clear();
                }
            }

            if (uploadIds != null)
                foreach (var id in uploadIds)
                {
                    List<(CoreMesh mesh, uint argb)>? pieces;
                    // Publishing stores a new list, so the list read here does not change while it
                    // is synced.
                    lock (_lock) _pendingPieces!.TryGetValue(id, out pieces);
                    if (pieces != null)
                    {
                        // A piece list: rebuild the per-piece GPU buffer set and drop the
                        // single-mesh entry.
                        SyncPieceBuffers(id, pieces);
                        _buffersByTerrain!.Remove(id);
                        continue;
                    }

                    // A single-mesh terrain drops any piece set it had.
                    _pieceBuffersByTerrain!.Remove(id);
                    CoreMesh? coreMesh;
                    GradientBinding? gradient;
                    byte[]? vertexColors;
                    bool immutable;
                    lock (_lock)
                    {
                        // A terrain removed since it was queued has no mesh and is skipped.
                        if (!_pendingTerrainMeshes!.TryGetValue(id, out coreMesh))
                            continue;
                        _pendingTerrainGradients!.TryGetValue(id, out gradient);
                        _pendingVertexColors!.TryGetValue(id, out vertexColors);
                        immutable = _immutableTerrainMeshes!.Contains(id);
                    }

                    if (coreMesh == null) continue;
                    // The upload is timed only while tracing is on.
                    var timer = Trace == null ? null : Stopwatch.StartNew();
                    var meshBounds = coreMesh.BoundingBoxWorld;
                    // The elevation range is this mesh's own Z extent. The gradient is sampled to
                    // 256 colors, the same as in SyncPieceBuffers, so cached samples compare
                    // equal.
                    var buffer = GetBuffer(id, coreMesh, gradient,
                        (meshBounds.Min.Z, meshBounds.Max.Z),
                        gradient?.ToArray(256), vertexColors, immutable, out bool uploaded);
                    _buffersByTerrain[id] = buffer.Buffers;
                    // Only a real upload is worth a line.
                    if (uploaded && timer != null)
                        Say(FormattableString.Invariant(
                            $"mesh sync {timer.Elapsed.TotalMilliseconds:F3} ms: uploaded {coreMesh.TriangleCount} faces"));
                }

            // Trimming runs only on frames with uploads, because that is when buffers can leave
            // the drawn maps.
            if (uploadIds != null) TrimInactiveBuffers();
            // With no terrain to draw, only the queued structure highlights are drawn.
            if (_buffersByTerrain.Count == 0 && _pieceBuffersByTerrain.Count == 0 &&
                SyrarixData.InitializedSculptTool?.Preview == null)
            {
                DrawQueuedStructureHighlights(e);
                return;
            }

            var display = e.Display;

            // One entry per terrain (single mesh) or per piece (a piece list draws each
            // piece at its own Argb).
            var renderingItems = new List<(Guid terrainId, TerrainMeshBuffers buffer, uint? argb)>();
            foreach (var pair in _buffersByTerrain!)
                renderingItems.Add((pair.Key, pair.Value, null));
            foreach (var pair in _pieceBuffersByTerrain!)
                foreach (var piece in pair.Value.Values)
                    renderingItems.Add((pair.Key, piece.Buffers, piece.Argb));

            // The sculpt tool's preview buffer replaces every item of the terrain it sculpts,
            // pieces included, so the edit in progress is what gets drawn.
            var sculpt = SyrarixData.InitializedSculptTool;
            sculpt?.RefreshPreview();
            var sculptBuffer = sculpt?.DisplayPreview;
            if (sculptBuffer != null)
            {
                sculptBuffer.Flush();
                renderingItems.RemoveAll(item => item.terrainId == sculpt!.TerrainId);
                renderingItems.Add((sculpt!.TerrainId, sculptBuffer.Buffers, null));
            }
            HashSet<Guid>? hiddenWires;
            // Snapshots are taken under the lock so no lock is held while drawing; null stands for
            // an empty set. Wireframe colors are still read under the lock for each item below.
            lock (_lock)
                hiddenWires = _wireframeHiddenTerrains!.Count == 0
                                  ? null
                                  : new HashSet<Guid>(_wireframeHiddenTerrains);
            HashSet<Guid>? satelliteTerrains;
            Dictionary<Guid, SatelliteMapping>? satelliteMappings;
            lock (_lock)
            {
                satelliteTerrains = _satelliteTerrains!.Count == 0
                                        ? null
                                        : new HashSet<Guid>(_satelliteTerrains);
                satelliteMappings = satelliteTerrains == null
                                        ? null
                                        : new Dictionary<Guid, SatelliteMapping>(_satelliteMappings!);
            }
            // Analysis settings of the terrains in analysis mode, snapshotted under the lock.
            Dictionary<Guid, TerrainAnalysisRenderer.Settings>? analysisBySource;
            lock (_lock)
                analysisBySource = _analysisTerrains!.Count == 0
                                       ? null
                                       : _analysisSettings!
                                             .Where(entry => _analysisTerrains!.Contains(entry.Key))
                                             .ToDictionary(entry => entry.Key, entry => entry.Value);
            // Elevation coloring's range spans every piece of a multi-piece terrain; slope
            // coloring does not use it.
            Dictionary<Guid, (float min, float max)>? analysisCompositeZ =
                analysisBySource != null ? new() : null;
            // For example, pieces with Z bounds 2–8 and 5–12 give one range of 2–12 for the
            // terrain. Non-finite bounds are skipped, and a terrain left without a range gets (0,
            // 0) through GetValueOrDefault.
            if (analysisBySource != null)
                foreach (var item in renderingItems)
                    if (analysisBySource.TryGetValue(item.terrainId, out var analysisItem) &&
                        !analysisItem.Slope)
                    {
                        var bounds = item.buffer.Bounds;
                        if (!float.IsFinite(bounds.Min.Z) || !float.IsFinite(bounds.Max.Z)) continue;
                        if (analysisCompositeZ!.TryGetValue(item.terrainId, out var range))
                            analysisCompositeZ[item.terrainId] = (
                                Math.Min(range.min, bounds.Min.Z),
                                Math.Max(range.max, bounds.Max.Z));
                        else
                            analysisCompositeZ[item.terrainId] = (bounds.Min.Z, bounds.Max.Z);
                    }

            // The material is prepared at most once per frame, and only if some terrain uses it.
            var terrainMaterialPrepared = false;
            foreach (var item in renderingItems)
            {
                var id = item.terrainId;
                var built = item.buffer;
                var selected = _selectedTerrainIds!.Contains(id);
                // A selected terrain shows its wireframe even when its wireframe is hidden.
                var drawWireframe = selected || hiddenWires == null || !hiddenWires.Contains(id);
                // An active analysis mesh is drawn by its own analysis.
                if (SyrarixData.AnalysisManagerCollection?.IsActiveAnalysisMesh(id) ==
                    true || built.VaoId == 0) continue;
                // An active analysis mesh, or an item with a VaoId of 0, was skipped above. Each
                // remaining terrain gets its own clip scope and pushed display state, popped in
                // finally even if drawing throws.
                using var _drawScope = new DisplayPipelineClipScope(display, true);
                display.PushModelTransform(Rhino.Geometry.Transform.Identity);
                display.PushDepthTesting(true);
                display.PushDepthWriting(true);
                display.PushCullFaceMode(CullFaceMode.DrawFrontAndBack);
                try
                {
                    // OpenGL state is also scoped per terrain, with the viewport's clipping planes
                    // applied.
                    using var _localState = new OpenGLStateScope(true);
                    using var _localClip = new OpenGLClippingPlaneScope(e);
                    // No shader program is bound, so the fixed-function pipeline draws.
                    GLWrapper.glUseProgram(0);
                    // Set projection and view for every terrain, so none inherits the
                    // matrices left by the one before.
                    var projection2 = display.GetOpenGLCameraToClip();
                    GLWrapper.glMatrixMode(GLWrapper.GL_PROJECTION);
                    GLWrapper.glLoadMatrixf(projection2);
                    var view2      = display.GetOpenGLWorldToCamera(true);
                    GLWrapper.glMatrixMode(GLWrapper.GL_MODELVIEW);
                    GLWrapper.glLoadMatrixf(view2);

                    // A nonzero color VBO means per-vertex colors were uploaded for this mesh.
                    bool hasColors = built.VboColors != 0;

                    // The satellite image is drawn when the terrain is in satellite mode
                    // and its texture could be uploaded.
                    SatelliteMapping? satMapping = null;
                    TerrainSatelliteTexture? satTexture = null;
                    if (satelliteTerrains != null && satelliteTerrains.Contains(id) &&
                        satelliteMappings!.TryGetValue(id, out satMapping))
                        satTexture = GetSatelliteTexture(satMapping.Path);
                    var satellite = satTexture != null;
                    var satLightingWasOn = false;

                    // The offset pushes filled faces slightly back, so the wireframe drawn later
                    // at the same depth is not hidden by them.
                    GLWrapper.glEnable(GLWrapper.GL_POLYGON_OFFSET_FILL);
                    GLWrapper.glPolygonOffset(1.0f, 1.0f);

                    if (satellite)
                    {
                        satLightingWasOn = BeginSatellitePass(satTexture!, satMapping!);
                        // White, so GL_MODULATE leaves the image colors unchanged.
                        GLWrapper.glColor4f(1f, 1f, 1f, 1f);
                    }
                    else if (item.argb is uint piece)
                    {
                        // Only the RGB bytes of the piece color are used, and alpha is set to 1.
                        // For example, 0xFF3366CC gives 0.2, 0.4 and 0.8.
                        GLWrapper.glColor4f(
                            ((piece >> 16) & 0xFF) / 255f,
                            ((piece >> 8) & 0xFF) / 255f,
                            (piece & 0xFF) / 255f, 1.0f);
                    }
                    else if (!hasColors)
                    {
                        // Light gray for terrains without colors.
                        GLWrapper.glColor4f(0.85f, 0.85f, 0.85f, 1f);
                    }
                    GLWrapper.glBindVertexArray(built.VaoId);
                    // Height/slope analysis is drawn by the analysis renderer; satellite
                    // and the plain material are drawn otherwise.
                    var analysisDrawn = analysisBySource != null &&
                        analysisBySource.TryGetValue(id, out var settings) &&
                        _analysis!.Draw(id, built, settings,
                            analysisCompositeZ!.GetValueOrDefault(id));
                    // Per-vertex colors would be modulated into the image, so the color array is
                    // off during the satellite pass and turned back on after it.
                    if (satellite && hasColors)
                        GLWrapper.glDisableClientState(GLWrapper.GL_COLOR_ARRAY);
                    // When analysis did not draw, because the terrain is not in analysis mode or
                    // Draw returned false, the material draws any non-satellite terrain. An
                    // unshaded material forces the wireframe on.
                    if (!analysisDrawn && !satellite)
                    {
                        if (!terrainMaterialPrepared)
                        {
                            _material!.Prepare(display);
                            terrainMaterialPrepared = true;
                        }
                        _material!.Draw(built);
                        drawWireframe |= !_material.Shaded;
                    }
                    else if (satellite && !analysisDrawn)
                    {
                        // Texture coordinates come from the object-linear planes.
                        GLWrapper.glDrawElements(GLWrapper.GL_TRIANGLES, built.IndexCount, GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);
                    }
                    if (satellite)
                    {
                        if (hasColors) GLWrapper.glEnableClientState(GLWrapper.GL_COLOR_ARRAY);
                        EndSatellitePass(satLightingWasOn);
                    }
                    // Polygon offset is turned off for the wireframe, which has to stay in front
                    // of the filled faces.
                    GLWrapper.glDisable(GLWrapper.GL_POLYGON_OFFSET_FILL);

                    GLWrapper.glUseProgram(0);
                    // The wireframe draws in the selection color when selected, else in
                    // the terrain's wireframe color.
                    if (drawWireframe)
                    {
                        // The color array is disabled so that glColor4f sets the line color.
                        if (hasColors)
                            GLWrapper.glDisableClientState(GLWrapper.GL_COLOR_ARRAY);

                        GLWrapper.glPolygonMode(GLWrapper.GL_FRONT_AND_BACK, GLWrapper.GL_LINE);
                        if (selected)
                        {
                            var color = AppearanceSettings.SelectedObjectColor;
                            GLWrapper.glColor4f(color.R / 255f, color.G / 255f,
                                color.B / 255f, 1f);
                        }
                        else
                        {
                            int wireArgb;
                            lock (_lock)
                            {
                                // A terrain without an entry uses opaque black. The channels are
                                // extracted by shifts, and alpha is ignored.
                                wireArgb = _wireframeColors!.TryGetValue(id, out var c)
                                    ? c : unchecked((int)0xFF000000);
                            }
                            GLWrapper.glColor4f(
                                ((wireArgb >> 16) & 0xFF) / 255f,
                                ((wireArgb >>  8) & 0xFF) / 255f,
                                ( wireArgb        & 0xFF) / 255f, 1f);
                        }
                        GLWrapper.glDrawElements(
                            GLWrapper.GL_TRIANGLES, built.IndexCount,
                            GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);

                        if (hasColors)
                            GLWrapper.glEnableClientState(GLWrapper.GL_COLOR_ARRAY);
                    }

                    GLWrapper.glBindVertexArray(0);
                }
                finally
                {
                    GLWrapper.glBindVertexArray(0);
                    display.PopCullFaceMode();
                    display.PopDepthWriting();
                    display.PopDepthTesting();
                    display.PopModelTransform();
                }
            }

            // Draw contour lines on top using the same MVP
            bool hasContours;
            // Contours are drawn in a second pass after all fills, so the lines lie over every
            // terrain.
            lock (_lock) hasContours = _contourStyles!.Values.Any(style => style.Visible);
            if (hasContours)
            {
                using var _cscope = new DisplayPipelineClipScope(display, true);
                using var _cstate = new OpenGLStateScope(true);
                using var _cclip  = new OpenGLClippingPlaneScope(e);
                GLWrapper.glMatrixMode(GLWrapper.GL_PROJECTION);
                GLWrapper.glLoadMatrixf(display.GetOpenGLCameraToClip());
                GLWrapper.glMatrixMode(GLWrapper.GL_MODELVIEW);
                GLWrapper.glLoadMatrixf(display.GetOpenGLWorldToCamera(true));
                // Scale from meters to the model's units, passed on to the contour renderer.
                var unitScale = RhinoMath.UnitScale(UnitSystem.Meters,
                                                e.RhinoDoc.ModelUnitSystem);

                // Items are grouped per terrain, so all pieces of a terrain, or its sculpt
                // preview, reach the renderer in one call with that terrain's style.
                foreach (var terrainGroup in renderingItems.GroupBy(item => item.terrainId))
                {
                    TerrainContourStyle? contourStyle;
                    lock (_lock)
                        _contourStyles!.TryGetValue(terrainGroup.Key, out contourStyle);
                    if (contourStyle?.Visible != true) continue;
                    // An active analysis mesh draws no contours.
                    if (SyrarixData.AnalysisManagerCollection?.IsActiveAnalysisMesh(
                            terrainGroup.Key) == true) continue;
                    _contours!.Draw(terrainGroup.Key,
                        terrainGroup.Select(item => item.buffer).ToArray(),
                        contourStyle, unitScale);
                }
            }
            // Highlights are drawn last, over the terrains and contours.
            DrawQueuedStructureHighlights(e);
        }

        /// <summary>
        /// A cached GPU buffer set plus what was last applied to it: the range, the sampled
        /// gradient and the vertex colors, which let GetBuffer skip unchanged recolors. It also
        /// holds the use stamp and byte estimate that trimming relies on.
        /// </summary>
        private sealed class PieceBuffers
        {
            public uint Argb;
            public TerrainMeshBuffers Buffers = null!;
            public (float min, float max) ElevationRange;
            public Color[]? GradientColors;
            public byte[]? VertexColors;
            public long LastUsed;
            public long Bytes;

            /// <summary>
            /// Adds the contour section floats and, when a slope buffer exists, one float per
            /// triangle. For example, an IndexCount of 5,400 is 1,800 triangles, adding 7,200
            /// bytes.
            /// </summary>
            public long GpuBytes => Bytes +
                (Buffers.ContourSections.Data?.Length ?? 0) * sizeof(float) +
                (Buffers.SlopeBuffer != 0 ? Buffers.IndexCount / 3L * sizeof(float) : 0);
        }

        /// <summary>
        /// Image path and the two object-linear planes handed to glTexGenfv. PlaneT is stored
        /// already reflected by SetSatelliteImage.
        /// </summary>
        private sealed class SatelliteMapping
        {
            public string Path = null!;
            public float[] PlaneS = null!;
            public float[] PlaneT = null!;
        }

        /// <summary>
        /// A highlight queued in PreDrawObject: the structure mesh, its drag transform (identity
        /// when not dragged) and the highlight color.
        /// </summary>
        private readonly struct StructureHighlightRequest
        {
            public StructureHighlightRequest(
                Mesh mesh,
                Rhino.Geometry.Transform transform,
                Color color)
            {
                Mesh = mesh;
                Transform = transform;
                Color = color;
            }

            public Mesh Mesh { get; }
            public Rhino.Geometry.Transform Transform { get; }
            public Color Color { get; }
        }
    }
}
