/*
 * Manages the wind simulation domain and the runtime analysis meshes recorded in
 * _runtimeAnalysisMeshes next to the manager's own analysis mesh collection. Domain setup and
 * editing run an interactive command, and clearing tears down the simulation, the selector objects
 * and the non-runtime base meshes. Every registration path works on a duplicated mesh, gives it an
 * upward net winding, records a RuntimeAnalysisMeshState and then calls Add, undoing the state
 * entry when Add leaves no analysis mesh behind. Vertical meshes carry a heading estimated from
 * the XY spread of their vertices and can be turned in place to AnalysisMeshRotation, and
 * solver-side caches are touched only under _solverLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using syrarix.Core.Geometry;
using syrarix.Data;
using syrarix.Utils;
using Eto.Drawing;
using Eto.Forms;
using syrarix.Data.Interfaces;
using Newtonsoft.Json;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
namespace syrarix
{
    internal partial class WindManager : AnalysisManager, IWindManager
    {
        /// <summary>
        /// Starts the domain command from scratch; EditDomain runs the same command but seeds it
        /// with the current domain.
        /// </summary>
        [AiTool("Prompts the user to define the wind simulation domain boundary in the Rhino viewport. Interactive.")]
        public void SetDomain()
        {
            ExtensionMethods.RunWithRhinoFocus(() =>
            {
                Commands.SyrarixAddSimulationDomain.Execute(RhinoDoc.ActiveDoc, this, startFromExistingDomain: false);
            }, true);
        }

        public void EditDomain()
        {
            ExtensionMethods.RunWithRhinoFocus(() =>
            {
                Commands.SyrarixAddSimulationDomain.Execute(RhinoDoc.ActiveDoc, this, startFromExistingDomain: true);
            }, true);
        }

        /// <summary>
        /// The simulation is stopped before SimulationDomain becomes empty, so that the count and
        /// conduit clip refreshes that follow already see the empty box.
        /// </summary>
        public void ClearDomain()
        {
            ResetWindDomainGpuLimitWarning();
            StopSimulation();
            ClearDomainSelectorObjects(RhinoDoc.ActiveDoc);
            SimulationDomain = BoundingBox.Empty;
            RefreshDomainObjectCount();
            UpdateConduitDomainClip();
            // GetBaseMesh returning null also fails the "== true" test, so ids with no base mesh
            // are removed along with non-runtime ones; ToArray fixes the list before Remove
            // changes BaseMeshesIds.
            var removeIds = BaseMeshesIds.Where(id => GetBaseMesh(id)?.IsRuntimeMesh != true).ToArray();
            Remove(removeIds, false);
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Turns off the grip mouse callback, detaches each selector's action and purges it from
        /// the document, then empties the shared selector list and lets the conduit re-evaluate
        /// whether it stays enabled.
        /// </summary>
        private static void ClearDomainSelectorObjects(RhinoDoc doc)
        {
            if (SyrarixData.ObjectGripsMouseCallback != null)
                SyrarixData.ObjectGripsMouseCallback.Enabled = false;

            SyrarixData.SelectorConduit?.Clear();

            // The loop walks a copy because the shared list is cleared only after every selector
            // has been handled.
            var selectors = SyrarixData.ObjectSelectors.ToArray();
            foreach (var selector in selectors)
            {
                if (selector == null) continue;
                selector.ActionToRun = null;
                // With no document the actions are still cleared but nothing is purged.
                if (doc != null)
                    doc.Objects.Purge(selector);
            }

            SyrarixData.ObjectSelectors.Clear();
            SyrarixData.SelectorConduit?.RefreshEnabled();
        }

        public void SelectDomain()
        {
            EditDomain();
        }

        /// <summary>
        /// Convenience overload for callers that don't need the id of the generated mesh.
        /// </summary>
        internal bool EnsureDomainAnalysisMesh(RhinoDoc doc, bool triggerAnalysis = true)
        {
            return EnsureDomainAnalysisMesh(doc, triggerAnalysis, out Guid analysisMeshId);
        }

        /// <summary>
        /// Replaces any generated domain meshes with one new terrain-offset mesh built from
        /// SimulationDomain. It returns false when there is no document, when the domain is
        /// degenerate (IsDegenerate returns nonzero for a flat, linear, point or invalid box), when
        /// manual meshes block generation, or when creation or registration fails.
        /// </summary>
        internal bool EnsureDomainAnalysisMesh(RhinoDoc doc, bool triggerAnalysis, out Guid analysisMeshId)
        {
            if (doc == null || SimulationDomain.IsDegenerate(RhinoMath.ZeroTolerance) != 0)
            {
                WindDiagnostics.Log(
                    "WindManager.EnsureDomainMesh",
                    $"skipped; docNull={doc == null}; domain={WindDiagnostics.FormatBoundingBox(SimulationDomain)}");
                analysisMeshId = Guid.Empty;
                return false;
            }

            List<Guid> generatedIds = GetDomainAnalysisMeshIds(doc);
            // The manual check only runs when no generated ids were found. If any generated mesh
            // exists it is replaced even when manual meshes are also present.
            bool hasManualAnalysisMeshes = generatedIds.Count == 0 && HasManualAnalysisMeshes(doc);
            WindDiagnostics.Log(
                "WindManager.EnsureDomainMesh",
                $"start; generated={generatedIds.Count}; manual={hasManualAnalysisMeshes}; domain={WindDiagnostics.FormatBoundingBox(SimulationDomain)}");
            if (hasManualAnalysisMeshes)
            {
                WindDiagnostics.Log("WindManager.EnsureDomainMesh", "skipped; manual analysis meshes are present");
                analysisMeshId = Guid.Empty;
                return false;
            }

            // Old generated meshes are removed before the new one is built, so at most one
            // generated domain mesh is left after a successful call.
            foreach (var id in generatedIds)
            {
                WindDiagnostics.Log("WindManager.EnsureDomainMesh", "removeGenerated=" + WindDiagnostics.FormatGuid(id));
                RemoveDomainAnalysisMesh(id, doc);
            }

            var mesh = CreateDomainAnalysisMesh(doc, SimulationDomain);
            if (mesh == null)
            {
                WindDiagnostics.Log("WindManager.EnsureDomainMesh", "failed; CreateDomainAnalysisMesh returned null");
                analysisMeshId = Guid.Empty;
                return false;
            }

            analysisMeshId = Guid.NewGuid();
            // If this registration fails, the out id still holds the new Guid, so only the return
            // value tells callers whether it worked.
            if (!RegisterRuntimeAnalysisMesh(analysisMeshId, mesh, RuntimeAnalysisMeshKindDomainTerrainOffset, triggerAnalysis))
            {
                WindDiagnostics.Log(
                    "WindManager.EnsureDomainMesh",
                    $"failed; RegisterRuntimeAnalysisMesh id={WindDiagnostics.FormatGuid(analysisMeshId)}; mesh={WindDiagnostics.FormatMesh(mesh)}");
                return false;
            }
            WindDiagnostics.Log(
                "WindManager.EnsureDomainMesh",
                $"registered id={WindDiagnostics.FormatGuid(analysisMeshId)}; trigger={triggerAnalysis}; mesh={WindDiagnostics.FormatMesh(mesh)}");
            RefreshAutomaticHelperObjectDisplay();
            return true;
        }

        /// <summary>
        /// Turns document objects into document-backed custom analysis meshes and returns how many
        /// were added. Without appendMode the existing analysis meshes are dropped first. The whole
        /// batch is wrapped in one undo record, and analysis runs once at the end instead of once
        /// per object.
        /// </summary>
        internal int SetRuntimeAnalysisObjects(
            IEnumerable<RhinoObject> rhinoObjects,
            bool appendMode,
            bool triggerAnalysis = true)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null || rhinoObjects == null)
                return 0;

            // Keeps usable objects and drops repeated ids, keeping the first; a selection of A, B,
            // A becomes A, B.
            List<RhinoObject> selected = rhinoObjects
                .Where(obj => obj != null && CanUseAsAnalysisMesh(obj))
                .GroupBy(obj => obj.Id)
                .Select(group => group.First())
                .ToList();
            if (selected.Count == 0)
                return 0;

            if (!appendMode)
            {
                // Display attribute overrides are released before the meshes are cleared, so
                // objects don't keep the analysis look.
                foreach (AnalysisMesh mesh in AnalysisMeshes)
                    mesh.OverrideDisplayAttributes(false);
                ClearAnalysisMeshes(false);
            }

            int added = 0;
            var changedIds = new List<Guid>();
            var deletedIds = new List<Guid>();
            var addEntries = new List<RuntimeAnalysisObjectAddEntry>();
            // A zero record number means no undo record was opened, which the finally block checks
            // before ending it.
            uint undoRecord = doc.BeginUndoRecord("Add Wind Analysis Object");
            try
            {
                foreach (RhinoObject rhinoObject in selected)
                {
                    Guid id = rhinoObject.Id;
                    Mesh renderMesh = CreateRuntimeAnalysisMeshFromRhinoObject(rhinoObject);
                    // In append mode, objects that are already analysis meshes are skipped rather
                    // than registered twice.
                    if (renderMesh == null || AnalysisMeshesContainsKey(id))
                        continue;

                    // Captured before the Remove below so a failed registration can put the base
                    // mesh back.
                    bool wasBaseMesh = BaseMeshesContainsKey(id);
                    if (ContainsKey(id))
                    {
                        AnalysisMesh existingMesh = GetAnalysisMesh(id);
                        existingMesh?.OverrideDisplayAttributes(false);
                        Remove(id, false);
                    }

                    // Passing false here defers analysis to the single trigger after the loop.
                    bool registered = RegisterDocumentBackedRuntimeAnalysisMesh(
                        id,
                        renderMesh,
                        RuntimeAnalysisMeshKindCustom,
                        false);
                    if (!registered)
                    {
                        // Restores only what this loop removed, and only if nothing has taken the
                        // id since.
                        if (wasBaseMesh && !ContainsKey(id))
                            Add(new BaseMesh(id), false);
                        continue;
                    }

                    // The undo entry keeps its own copy of the geometry, apart from the one handed
                    // to registration.
                    addEntries.Add(new RuntimeAnalysisObjectAddEntry
                    {
                        RuntimeId = id,
                        SourceObjectId = id,
                        Kind = RuntimeAnalysisMeshKindCustom,
                        Mesh = renderMesh.DuplicateMesh(),
                        OrientationDegrees = null,
                        DocumentBacked = true
                    });

                    added++;
                    changedIds.Add(id);
                    deletedIds.Add(id);
                }

                // A custom undo event is recorded only when at least one object was added.
                if (addEntries.Count > 0)
                    doc.AddCustomUndoEvent(
                        "Add Wind Analysis Object",
                        OnAddRuntimeAnalysisObjectsUndo,
                        new RuntimeAnalysisObjectAddUndoState { Entries = addEntries });
            }
            finally
            {
                // Runs in finally so the undo record is closed even if a registration throws.
                if (undoRecord != 0)
                    doc.EndUndoRecord(undoRecord);
            }

            // Helper display refresh happens even when nothing was added or analysis is not
            // triggered.
            RefreshAutomaticHelperObjectDisplay();
            if (added > 0 && triggerAnalysis)
            {
                // The last added object becomes the selected runtime mesh.
                SelectRuntimeAnalysisMesh(changedIds.LastOrDefault());
                SyrarixData.ObjectEventManager?.RefreshWindSimulationDomainMembership(triggerAnalysis: false);
                TriggerAnalysis(new ObjectManagementEventArgs
                {
                    BaseMeshChanged = true,
                    AnalysisMeshChanged = true,
                    ChangedObjectIds = changedIds.ToArray(),
                    DeletedObjectIds = deletedIds.ToArray()
                });
            }

            return added;
        }

        /// <summary>
        /// Returns null for a missing source or one with no vertices or faces; otherwise a
        /// duplicate, so the caller owns the result.
        /// </summary>
        private static Mesh CreateRuntimeAnalysisMeshFromRhinoObject(RhinoObject rhinoObject)
        {
            Mesh source = ResolveAnalysisSourceMesh(rhinoObject);
            if (source == null || source.Vertices.Count == 0 || source.Faces.Count == 0)
                return null;

            return source.DuplicateMesh();
        }

        /// <summary>
        /// Prefers the scene element manager's effective mesh for the object and falls back to the
        /// object's render mesh when the manager is absent or has none.
        /// </summary>
        private static Mesh ResolveAnalysisSourceMesh(RhinoObject rhinoObject)
        {
            if (rhinoObject == null)
                return null;

            if (SyrarixData.SceneElementManager?.TryGetEffectiveRhinoMesh(rhinoObject.Id, out Mesh generatedMesh, out _) == true)
                return generatedMesh;

            return rhinoObject.ExtractRenderMesh();
        }

        /// <summary>
        /// Draws new Guids until one is unused both in the manager and in the runtime state table.
        /// </summary>
        private Guid CreateRuntimeAnalysisMeshId()
        {
            Guid id;
            do
            {
                id = Guid.NewGuid();
            } while (ContainsKey(id) || _runtimeAnalysisMeshes.ContainsKey(id));

            return id;
        }

        /// <summary>
        /// PedestrianLevel maps to the terrain-offset kind; modes without a case fall back to the
        /// custom kind.
        /// </summary>
        private static string GetRuntimeAnalysisMeshKind(WindAnalysisObjectMode mode)
        {
            switch (mode)
            {
                case WindAnalysisObjectMode.PedestrianLevel:
                    return RuntimeAnalysisMeshKindDomainTerrainOffset;
                case WindAnalysisObjectMode.Horizontal:
                    return RuntimeAnalysisMeshKindHorizontal;
                case WindAnalysisObjectMode.Vertical:
                    return RuntimeAnalysisMeshKindVertical;
                default:
                    return RuntimeAnalysisMeshKindCustom;
            }
        }

        /// <summary>
        /// Reverse of the mapping above. Ids with no state, and kinds such as the Grasshopper kind,
        /// come back as Custom, while PedestrianLevel makes a round trip through the terrain-offset
        /// kind.
        /// </summary>
        private WindAnalysisObjectMode GetAnalysisObjectMode(Guid id)
        {
            if (!_runtimeAnalysisMeshes.TryGetValue(id, out RuntimeAnalysisMeshState state) || state == null)
                return WindAnalysisObjectMode.Custom;
            switch (state.Kind)
            {
                case RuntimeAnalysisMeshKindDomainTerrainOffset:
                    return WindAnalysisObjectMode.PedestrianLevel;
                case RuntimeAnalysisMeshKindHorizontal:
                    return WindAnalysisObjectMode.Horizontal;
                case RuntimeAnalysisMeshKindVertical:
                    return WindAnalysisObjectMode.Vertical;
                default:
                    return WindAnalysisObjectMode.Custom;
            }
        }

        /// <summary>
        /// An index of 1 or less gives the bare name, so (Horizontal, 1) gives "Horizontal" and
        /// (Horizontal, 3) gives "Horizontal 3"; modes outside the listed cases are named
        /// "Analysis".
        /// </summary>
        private static string BuildAnalysisObjectName(WindAnalysisObjectMode mode, int index)
        {
            string baseName;
            switch (mode)
            {
                case WindAnalysisObjectMode.PedestrianLevel:
                    baseName = "Pedestrian level";
                    break;
                case WindAnalysisObjectMode.Horizontal:
                    baseName = "Horizontal";
                    break;
                case WindAnalysisObjectMode.Vertical:
                    baseName = "Vertical";
                    break;
                case WindAnalysisObjectMode.Custom:
                    baseName = "Custom";
                    break;
                default:
                    baseName = "Analysis";
                    break;
            }
            return index <= 1 ? baseName : $"{baseName} {index}";
        }

        /// <summary>
        /// For a runtime mesh, a hidden document object wins when the state is document-backed;
        /// otherwise the stored IsVisible flag decides, even if the document object is shown. Ids
        /// with no runtime state follow the document object and count as visible when the document
        /// or object is missing.
        /// </summary>
        private bool GetAnalysisObjectVisibility(Guid id, RhinoDoc doc)
        {
            if (_runtimeAnalysisMeshes.TryGetValue(id, out RuntimeAnalysisMeshState state) && state != null)
            {
                if (state.DocumentBacked && doc != null)
                {
                    bool? visible = doc.Objects.FindId(id)?.Visible;
                    if (visible == false)
                        return false;
                }

                return state.IsVisible;
            }

            return doc?.Objects.FindId(id)?.Visible ?? true;
        }

        /// <summary>
        /// Yields lazily from the live state table and skips states with no recorded source object.
        /// </summary>
        internal IEnumerable<Guid> GetRuntimeAnalysisSourceObjectIds()
        {
            foreach (RuntimeAnalysisMeshState state in _runtimeAnalysisMeshes.Values)
            {
                if (state == null || state.SourceObjectId == Guid.Empty)
                    continue;

                yield return state.SourceObjectId;
            }
        }

        /// <summary>
        /// Document-backed meshes use their own id as the source id, so Distinct collapses the pair
        /// to one element; without a state or source only the runtime id is returned.
        /// </summary>
        private Guid[] GetRuntimeAnalysisDeletedObjectIds(Guid runtimeAnalysisId)
        {
            if (_runtimeAnalysisMeshes.TryGetValue(runtimeAnalysisId, out RuntimeAnalysisMeshState state)
                && state != null
                && state.SourceObjectId != Guid.Empty)
            {
                return new[] { runtimeAnalysisId, state.SourceObjectId }
                    .Where(id => id != Guid.Empty)
                    .Distinct()
                    .ToArray();
            }

            return new[] { runtimeAnalysisId };
        }

        /// <summary>
        /// The manager entry of the source is removed only when the source id differs from the
        /// runtime id, but the document object is deleted quietly either way. The result is true if
        /// either removal happened.
        /// </summary>
        private bool RemoveRuntimeAnalysisSourceContext(Guid runtimeAnalysisId)
        {
            if (!_runtimeAnalysisMeshes.TryGetValue(runtimeAnalysisId, out RuntimeAnalysisMeshState state)
                || state == null
                || state.SourceObjectId == Guid.Empty)
                return false;

            bool removedSource = false;
            Guid sourceId = state.SourceObjectId;
            if (sourceId != runtimeAnalysisId && ContainsKey(sourceId))
            {
                Remove(sourceId, false);
                removedSource = true;
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc?.Objects.FindId(sourceId) != null && doc.Objects.Delete(sourceId, true))
                removedSource = true;

            return removedSource;
        }

        /// <summary>
        /// Preview and flowline work runs only under _solverLock and only when a solver, at least
        /// one surface state and a non-empty grid exist. The conduit, value labels, statistics and
        /// redraw are refreshed after the lock is released.
        /// </summary>
        private void RefreshAnalysisObjectVisibilityEffects()
        {
            lock (_solverLock)
            {
                if (_solver != null && _analysisSurfaceStates.Count > 0 && _gridWidth > 0 && _gridHeight > 0)
                {
                    UpdateDynamicAnalysisPreviewLocked();
                    ReseedSurfaceFlowlinesLocked();
                }
            }

            UpdateConduitAnalysisMeshes();
            AnalysisViewportUpdateScheduler.RequestValueLabelRefresh(false);
            RefreshLiveStatistics();
            RequestViewportRedraw();
        }

        /// <summary>
        /// With no stored value the heading comes from the mesh shape, or else from the current
        /// rotation setting.
        /// </summary>
        private double? GetInitialRuntimeAnalysisMeshOrientation(string kind, Mesh mesh)
        {
            return ResolveRuntimeAnalysisMeshOrientation(kind, mesh, null);
        }

        /// <summary>
        /// Non-vertical kinds get null. A vertical kind takes, in this order, a valid explicit
        /// angle, then an estimate from the vertices, then the current AnalysisMeshRotation, so a
        /// vertical kind always gets a value.
        /// </summary>
        private double? ResolveRuntimeAnalysisMeshOrientation(string kind, Mesh mesh, double? orientationDegrees)
        {
            if (!string.Equals(kind, RuntimeAnalysisMeshKindVertical, StringComparison.Ordinal))
                return null;

            if (orientationDegrees.HasValue && RhinoMath.IsValidDouble(orientationDegrees.Value))
                return NormalizeAngleDegrees(orientationDegrees.Value);

            if (TryEstimateVerticalAnalysisMeshOrientationDegrees(mesh, out double estimatedOrientation))
                return estimatedOrientation;

            return NormalizeAngleDegrees(AnalysisMeshRotation.CurrentValue);
        }

        /// <summary>
        /// Unlike ResolveRuntimeAnalysisMeshOrientation, the geometry estimate comes first here, so
        /// a stored angle is used only when the vertices give no direction.
        /// </summary>
        private void RefreshRuntimeAnalysisMeshOrientation(RuntimeAnalysisMeshState state)
        {
            if (state == null)
                return;

            if (!string.Equals(state.Kind, RuntimeAnalysisMeshKindVertical, StringComparison.Ordinal))
            {
                state.OrientationDegrees = null;
                return;
            }

            state.OrientationDegrees = TryEstimateVerticalAnalysisMeshOrientationDegrees(
                state.Mesh,
                out double orientationDegrees)
                ? orientationDegrees
                : ResolveRuntimeAnalysisMeshOrientation(state.Kind, state.Mesh, state.OrientationDegrees);
        }

        /// <summary>
        /// Estimates the horizontal heading of a mesh from the principal axis of its vertex X and Y
        /// coordinates, ignoring Z. It fails when the vertices have no spread in XY, for example
        /// when they all lie on one vertical line.
        /// </summary>
        private static bool TryEstimateVerticalAnalysisMeshOrientationDegrees(Mesh mesh, out double orientationDegrees)
        {
            orientationDegrees = 0.0;
            if (mesh == null || mesh.Vertices.Count == 0)
                return false;

            double meanX = 0.0;
            double meanY = 0.0;
            int count = mesh.Vertices.Count;
            for (int i = 0; i < count; i++)
            {
                var v = mesh.Vertices[i];
                meanX += v.X;
                meanY += v.Y;
            }
            meanX /= count;
            meanY /= count;

            double sxx = 0.0;
            double sxy = 0.0;
            double syy = 0.0;
            for (int i = 0; i < count; i++)
            {
                var v = mesh.Vertices[i];
                double dx = v.X - meanX;
                double dy = v.Y - meanY;
                sxx += dx * dx;
                sxy += dx * dy;
                syy += dy * dy;
            }

            if ((Math.Abs(sxx) + Math.Abs(syy)) <= RhinoMath.ZeroTolerance)
                return false;

            // Major-axis angle from +X of the XY covariance, between -90 and 90 degrees.
            double axisAngle = 0.5 * Math.Atan2(2.0 * sxy, sxx - syy);
            double cos = Math.Cos(axisAngle);
            double sin = Math.Sin(axisAngle);
            if ((Math.Abs(cos) + Math.Abs(sin)) <= RhinoMath.ZeroTolerance)
                return false;

            // atan2(cos, sin) equals 90 degrees minus the axis angle, which measures the axis from
            // +Y toward +X and lands in 0 to 180. A mesh spread along X gives 90 and one spread
            // along Y gives 0.
            orientationDegrees = NormalizeAngleDegrees(RhinoMath.ToDegrees(Math.Atan2(cos, sin)));
            return true;
        }

        /// <summary>
        /// Turns each vertical runtime mesh about Z so its heading matches AnalysisMeshRotation,
        /// then drops cached solver data for the changed meshes. It returns false when nothing was
        /// rotated.
        /// </summary>
        private bool RotateVerticalAnalysisMeshesToCurrentDirection()
        {
            if (_runtimeAnalysisMeshes.Count == 0)
                return false;

            double targetOrientation = NormalizeAngleDegrees(AnalysisMeshRotation.CurrentValue);
            var changedRuntimeIds = new List<Guid>();
            foreach (RuntimeAnalysisMeshState state in _runtimeAnalysisMeshes.Values.ToArray())
            {
                if (state?.Mesh == null
                    || !string.Equals(state.Kind, RuntimeAnalysisMeshKindVertical, StringComparison.Ordinal)
                    || state.Mesh.Vertices.Count == 0
                    || state.Mesh.Faces.Count == 0)
                    continue;

                // Example: a wall lying along X has heading 90; with a target of 0 the difference
                // is -90, and rotating by +90 degrees counterclockwise lays it along Y, which
                // gives heading 0.
                double currentOrientation = ResolveRuntimeAnalysisMeshOrientation(state.Kind, state.Mesh, state.OrientationDegrees)
                    ?? targetOrientation;
                double rotationDegrees = NormalizeSignedAngleDegrees(targetOrientation - currentOrientation);
                // The target is stored before the zero check, so meshes that need no turn still
                // record it.
                state.OrientationDegrees = targetOrientation;
                if (Math.Abs(rotationDegrees) <= RhinoMath.ZeroTolerance)
                    continue;

                // A copy of the mesh's own geometry, turned to the current direction about the
                // centre of its bounding box, replaces the old geometry, so each vertical mesh
                // keeps its own position and shape.
                Mesh rebuiltMesh = state.Mesh.DuplicateMesh();
                BoundingBox rebuiltBBox = rebuiltMesh.GetBoundingBox(accurate: false);
                // If the bounding box is invalid or the transform fails, the copy is discarded and
                // the fallback below turns the stored mesh in place.
                if (!rebuiltBBox.IsValid || !rebuiltMesh.Transform(Transform.Rotation(RhinoMath.ToRadians(-rotationDegrees), Vector3d.ZAxis, rebuiltBBox.Center)))
                    rebuiltMesh = null;
                if (rebuiltMesh != null && rebuiltMesh.Vertices.Count > 0 && rebuiltMesh.Faces.Count > 0)
                {
                    state.Mesh = rebuiltMesh;
                }
                else
                {
                    BoundingBox localBBox = state.Mesh.GetBoundingBox(accurate: false);
                    if (!localBBox.IsValid)
                        continue;

                    Transform transform = Transform.Rotation(
                        RhinoMath.ToRadians(-rotationDegrees),
                        Vector3d.ZAxis,
                        localBBox.Center);
                    state.Mesh.Transform(transform);
                }
                changedRuntimeIds.Add(state.Id);

                // The manager's analysis mesh takes the new world geometry and its BVH entry is
                // rebuilt with the cache cleared.
                if (TryGetAnalysisMesh(state.Id, out AnalysisMesh analysisMesh))
                {
                    analysisMesh.SetRuntimeWorldMesh(state.Mesh);
                    RefreshAndReplaceInBVH(state.Id, deferAnalysisMeshDisplayUpdate: true, clearCache: true);
                }
            }

            if (changedRuntimeIds.Count == 0)
                return false;

            // Cached dynamic transforms and per-frame ids for the turned meshes are dropped, and
            // their display meshes are rebuilt; if rebuilding returns null, the previous display
            // mesh is kept.
            lock (_solverLock)
            {
                foreach (Guid changedRuntimeId in changedRuntimeIds)
                {
                    _dynamicAnalysisMeshTransforms.Remove(changedRuntimeId);
                    _dynamicAnalysisIdsThisFrame.Remove(changedRuntimeId);

                    if (TryGetAnalysisSurfaceState(changedRuntimeId, out WindAnalysisSurfaceState surfaceState))
                    {
                        Mesh renderMesh = CreateDisplayMeshForSurface(surfaceState, null);
                        if (renderMesh != null)
                            surfaceState.DisplayMesh = renderMesh;
                    }
                }
            }

            UpdateConduitAnalysisMeshes();
            RequestViewportRedraw();
            return true;
        }

        /// <summary>
        /// Merges identical vertices and unifies normals, then flips the whole mesh when the face
        /// normal Z components sum to a negative value, so the net winding points up. Each face
        /// counts equally whatever its size, and the mesh is changed in place, so callers pass
        /// duplicates.
        /// </summary>
        private static void EnsureConsistentAnalysisMeshWinding(Mesh mesh)
        {
            if (mesh == null || mesh.Faces.Count == 0)
                return;

            mesh.Vertices.CombineIdentical(true, true);
            mesh.UnifyNormals();
            mesh.RebuildNormals();
            mesh.FaceNormals.ComputeFaceNormals();

            double signedNormalZ = 0.0;
            for (int i = 0; i < mesh.FaceNormals.Count; i++)
                signedNormalZ += mesh.FaceNormals[i].Z;

            if (signedNormalZ < 0.0)
            {
                mesh.Flip(true, true, true);
                mesh.RebuildNormals();
            }
        }

        /// <summary>
        /// Registers a mesh that is not tied to a document object. A blank kind becomes the
        /// terrain-offset kind, and any state already stored under the id is overwritten. If Add
        /// leaves no analysis mesh for the id, or throws, the state entry is removed rather than
        /// restored.
        /// </summary>
        private bool RegisterRuntimeAnalysisMesh(
            Guid id,
            Mesh mesh,
            string kind,
            bool triggerAnalysis,
            double? orientationDegrees = null,
            bool isVisible = true,
            Guid sourceObjectId = default,
            double? groundOffset = null)
        {
            if (id == Guid.Empty || mesh == null || mesh.Vertices.Count == 0 || mesh.Faces.Count == 0)
                return false;

            Mesh runtimeMesh = mesh.DuplicateMesh();
            EnsureConsistentAnalysisMeshWinding(runtimeMesh);
            string resolvedKind = string.IsNullOrWhiteSpace(kind) ? RuntimeAnalysisMeshKindDomainTerrainOffset : kind;
            _runtimeAnalysisMeshes[id] = new RuntimeAnalysisMeshState
            {
                Id = id,
                SourceObjectId = sourceObjectId,
                Kind = resolvedKind,
                Mesh = runtimeMesh,
                IsVisible = isVisible,
                OrientationDegrees = ResolveRuntimeAnalysisMeshOrientation(
                    resolvedKind,
                    runtimeMesh,
                    orientationDegrees),
                DocumentBacked = false,
                GroundOffset = ResolveRuntimeAnalysisMeshGroundOffset(resolvedKind, groundOffset)
            };

            try
            {
                // Success is judged by whether the manager holds an analysis mesh for the id
                // afterwards, not by Add itself.
                Add(new AnalysisMesh(id, Spacing, runtimeMesh), triggerAnalysis);
                if (AnalysisMeshesContainsKey(id))
                    return true;

                _runtimeAnalysisMeshes.Remove(id);
                return false;
            }
            catch
            {
                _runtimeAnalysisMeshes.Remove(id);
                throw;
            }
        }

        /// <summary>
        /// When both a runtime state and an analysis mesh exist for the id, the geometry is swapped
        /// in place and analysis runs for that id only. Otherwise the mesh is registered new with
        /// the Grasshopper kind and analysis is triggered.
        /// </summary>
        internal bool RegisterOrUpdateGrasshopperAnalysisMesh(Guid id, Mesh worldMesh)
        {
            if (id == Guid.Empty || worldMesh == null || worldMesh.Vertices.Count == 0 || worldMesh.Faces.Count == 0)
                return false;

            if (_runtimeAnalysisMeshes.TryGetValue(id, out RuntimeAnalysisMeshState state)
                && state != null
                && TryGetAnalysisMesh(id, out AnalysisMesh analysisMesh))
            {
                Mesh updatedMesh = worldMesh.DuplicateMesh();
                EnsureConsistentAnalysisMeshWinding(updatedMesh);
                state.Mesh = updatedMesh;
                analysisMesh.SetRuntimeWorldMesh(state.Mesh);
                RefreshAndReplaceInBVH(id, deferAnalysisMeshDisplayUpdate: true, clearCache: true);
                TriggerAnalysis(new ObjectManagementEventArgs { AnalysisMeshChanged = true, ChangedObjectIds = new[] { id } });
                UpdateConduitAnalysisMeshes();
                RequestViewportRedraw();
                return true;
            }

            if (!RegisterRuntimeAnalysisMesh(
                id,
                worldMesh,
                RuntimeAnalysisMeshKindGrasshopper,
                triggerAnalysis: true))
            {
                return false;
            }

            RefreshAutomaticHelperObjectDisplay();
            RequestViewportRedraw();
            return true;
        }

        /// <summary>
        /// Registers a mesh tied to a document object with the same id, which must exist. A null
        /// mesh is derived from that object and a blank kind becomes custom. An invisible
        /// registration also hides the document object, and failure removes the state entry as in
        /// RegisterRuntimeAnalysisMesh.
        /// </summary>
        private bool RegisterDocumentBackedRuntimeAnalysisMesh(
            Guid id,
            Mesh mesh,
            string kind,
            bool triggerAnalysis,
            double? orientationDegrees = null,
            bool isVisible = true)
        {
            if (id == Guid.Empty)
                return false;

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            RhinoObject documentObject = doc?.Objects.FindId(id);
            if (documentObject == null)
                return false;

            Mesh runtimeMesh = mesh?.DuplicateMesh()
                ?? CreateRuntimeAnalysisMeshFromRhinoObject(documentObject);
            if (runtimeMesh == null || runtimeMesh.Vertices.Count == 0 || runtimeMesh.Faces.Count == 0)
                return false;

            EnsureConsistentAnalysisMeshWinding(runtimeMesh);
            string resolvedKind = string.IsNullOrWhiteSpace(kind) ? RuntimeAnalysisMeshKindCustom : kind;
            _runtimeAnalysisMeshes[id] = new RuntimeAnalysisMeshState
            {
                Id = id,
                SourceObjectId = id,
                Kind = resolvedKind,
                Mesh = runtimeMesh,
                IsVisible = isVisible,
                OrientationDegrees = ResolveRuntimeAnalysisMeshOrientation(
                    resolvedKind,
                    runtimeMesh,
                    orientationDegrees),
                DocumentBacked = true
            };

            try
            {
                Add(new AnalysisMesh(id, Spacing), triggerAnalysis);
                if (AnalysisMeshesContainsKey(id))
                {
                    if (!isVisible)
                        doc.Objects.Hide(id, true);
                    return true;
                }

                _runtimeAnalysisMeshes.Remove(id);
                return false;
            }
            catch
            {
                _runtimeAnalysisMeshes.Remove(id);
                throw;
            }
        }

        /// <summary>
        /// Clears every trace of the id: per-frame and transform caches, runtime selection, the
        /// manager entry, the runtime state and any document object. Each step tolerates the id
        /// being absent.
        /// </summary>
        private void RemoveDomainAnalysisMesh(Guid id, RhinoDoc doc)
        {
            _dynamicAnalysisMeshTransforms.Remove(id);
            _dynamicAnalysisIdsThisFrame.Remove(id);
            _selectedRuntimeAnalysisMeshIds.Remove(id);
            if (AnalysisMeshesContainsKey(id))
                Remove(id, false);
            _runtimeAnalysisMeshes.Remove(id);
            if (doc?.Objects.FindId(id) != null)
                doc.Objects.Delete(id, quiet: true);
        }

        /// <summary>
        /// True as soon as any analysis mesh is not a domain mesh; an empty collection gives false.
        /// </summary>
        private bool HasManualAnalysisMeshes(RhinoDoc doc)
        {
            foreach (Guid id in AnalysisMeshesIds)
            {
                if (!IsDomainAnalysisMeshId(doc, id))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Collects domain mesh ids from the manager, the runtime state table and document objects
        /// whose user string is "auto" (compared case-insensitively), keeping first-seen order
        /// without repeats. The document is dereferenced directly, so callers must pass a non-null
        /// one, as EnsureDomainAnalysisMesh does.
        /// </summary>
        private List<Guid> GetDomainAnalysisMeshIds(RhinoDoc doc)
        {
            var ids = new List<Guid>();
            var seen = new HashSet<Guid>();
            foreach (Guid id in AnalysisMeshesIds)
            {
                if (!IsDomainAnalysisMeshId(doc, id))
                    continue;
                if (seen.Add(id))
                    ids.Add(id);
            }

            foreach (Guid id in _runtimeAnalysisMeshes.Keys)
            {
                if (!IsRuntimeDomainAnalysisMesh(id))
                    continue;
                if (seen.Add(id))
                    ids.Add(id);
            }

            RhinoObject[] objects = doc.Objects.FindByUserString(DomainAnalysisMeshUserStringKey, "auto", false);
            if (objects != null)
            {
                foreach (RhinoObject obj in objects)
                {
                    if (obj == null)
                        continue;
                    if (seen.Add(obj.Id))
                        ids.Add(obj.Id);
                }
            }

            return ids;
        }
    }
}
