/*
 * Handles interactive moves of runtime analysis meshes in the wind simulation, and checks
 * requested simulation grids against GPU memory. During a drag,
 * PreviewRuntimeAnalysisMeshTransform stores the live transform in _dynamicAnalysisMeshTransforms
 * under _solverLock and pushes display transforms to the conduit.
 * CommitRuntimeAnalysisMeshTransform then bakes that transform into the stored mesh, or rebuilds
 * vertical sections across their full span, and finishes through
 * ClearRuntimeAnalysisMeshPreviewTransform with keepBakedPlacement. Each commit can record a Rhino
 * custom undo event holding a deep-copied snapshot, and the undo handlers re-register themselves
 * so the same handler serves both undo and redo. TryBuildWindSolverBudget turns domain size and
 * resolution into cell counts and peak bytes and compares them with the CUDA memory budget,
 * restoring the last accepted resolution when a request is rejected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Utils;
using syrarix.Core.Geometry;
using Newtonsoft.Json;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace syrarix
{
    /// <summary>
    /// Represents manager for wind simulation
    /// </summary>
    internal partial class WindManager : AnalysisManager, IWindManager
    {
        /// <summary>
        /// Builds drag-handle data for one mesh: the move axis, bounds, a half extent along the
        /// axis and optional translation limits. Horizontal and domain-terrain-offset meshes move
        /// along world Z, and vertical sections move along their horizontal normal. Returns false
        /// with default info for unknown ids, document-backed or custom meshes, other kinds,
        /// degenerate axes, invalid bounds or an empty allowed range.
        /// </summary>
        internal bool TryGetRuntimeAnalysisMeshHandleInfo(
            Guid analysisMeshId,
            bool includePreviewTransform,
            out RuntimeAnalysisMeshHandleInfo info)
        {
            info = default;
            // Document-backed and custom meshes get no runtime handle here, so callers must fall
            // back to other handling for them.
            if (!_runtimeAnalysisMeshes.TryGetValue(analysisMeshId, out var state) ||
                state == null ||
                state.DocumentBacked ||
                string.Equals(state.Kind, RuntimeAnalysisMeshKindCustom, StringComparison.Ordinal) ||
                state.Mesh == null)
            {
                return false;
            }

            Vector3d axis = Vector3d.Unset;
            bool clampTranslation = false;
            if (string.Equals(state.Kind, RuntimeAnalysisMeshKindDomainTerrainOffset, StringComparison.Ordinal) ||
                string.Equals(state.Kind, RuntimeAnalysisMeshKindHorizontal, StringComparison.Ordinal))
            {
                axis = Vector3d.ZAxis;
                clampTranslation = true;
            }
            else if (string.Equals(state.Kind, RuntimeAnalysisMeshKindVertical, StringComparison.Ordinal))
            {
                if (!TryGetVerticalRuntimeAnalysisMeshNormal(state, out axis))
                {
                    return false;
                }

                clampTranslation = true;
            }
            else
            {
                return false;
            }

            // Unitize fails on a zero-length vector, which would give a meaningless handle
            // direction.
            if (!axis.Unitize())
            {
                return false;
            }

            BoundingBox bounds = state.Mesh.GetBoundingBox(false);
            if (!bounds.IsValid)
            {
                return false;
            }

            // With includePreviewTransform the handle follows the live drag: bounds and extent are
            // taken after the stored preview transform, and identity or unset entries are treated
            // as no transform.
            Transform previewTransform = Transform.Identity;
            if (includePreviewTransform &&
                _dynamicAnalysisMeshTransforms.TryGetValue(analysisMeshId, out Transform storedTransform) &&
                storedTransform != Transform.Identity &&
                storedTransform != Transform.Unset)
            {
                previewTransform = storedTransform;
                bounds = TransformBoundingBox(bounds, previewTransform);
            }

            Point3d center = bounds.Center;
            // The extent comes from the transformed vertices rather than the box, so it is tight
            // along a tilted vertical normal where the axis-aligned box would overstate it.
            double halfExtentAlongAxis = GetRuntimeAnalysisMeshHalfExtentAlongAxis(state.Mesh, axis, previewTransform);
            double minimumTranslation = double.NegativeInfinity;
            double maximumTranslation = double.PositiveInfinity;
            if (clampTranslation)
            {
                // Vertical limits keep the section centre within radius + 0.5 minus the model
                // tolerance of the cylinder axis, measured horizontally along the normal. Example:
                // radius 10 and tolerance 0.01 give a maximum offset of 10.49; a centre 3 units
                // along the axis gives a range of -13.49 to 7.49.
                if (string.Equals(state.Kind, RuntimeAnalysisMeshKindVertical, StringComparison.Ordinal))
                {
                    if (!TryGetSimulationCylinder(out Point3d basePoint, out double radius, out _, out _))
                    {
                        return false;
                    }

                    double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? RhinoMath.ZeroTolerance;
                    double maximumOffset = Math.Max(0.0, radius + 0.5 - Math.Max(tolerance, RhinoMath.ZeroTolerance));
                    Vector3d fromBase = bounds.Center - basePoint;
                    // Dropping Z makes the offset purely horizontal, so the height of the section
                    // does not affect the limits.
                    fromBase.Z = 0.0;
                    double centerAxis = fromBase * axis;
                    minimumTranslation = -maximumOffset - centerAxis;
                    maximumTranslation = maximumOffset - centerAxis;
                }
                else
                {
                    // Horizontal limits keep the bottom of the bounds at or above baseZ and the
                    // top at or below topZ + 0.5. Example: baseZ 0, topZ 50 and a flat mesh at Z 5
                    // give a range of -5 to 45.5.
                    if (!TryGetSimulationCylinder(out _, out _, out double baseZ, out double topZ))
                    {
                        return false;
                    }

                    minimumTranslation = baseZ - bounds.Min.Z;
                    maximumTranslation = (topZ + 0.5) - bounds.Max.Z;
                }

                // An inverted range means the mesh cannot fit at all, for example when it is
                // taller than the cylinder span, so no handle is offered.
                if (minimumTranslation > maximumTranslation)
                {
                    return false;
                }
            }

            info = new RuntimeAnalysisMeshHandleInfo
            {
                Id = analysisMeshId,
                Bounds = bounds,
                Center = center,
                Axis = axis,
                HalfExtentAlongAxis = halfExtentAlongAxis,
                ClampTranslation = clampTranslation,
                MinimumTranslation = minimumTranslation,
                MaximumTranslation = maximumTranslation
            };
            return true;
        }

        /// <summary>
        /// Projects every vertex, transformed first when a real transform is given, onto the axis
        /// and returns half the spread. Example: projections from 2 to 8 give 3. Returns 0 for a
        /// null or vertex-less mesh or a zero axis. The axis is a struct copy, so unitizing it here
        /// leaves the caller's vector unchanged.
        /// </summary>
        private static double GetRuntimeAnalysisMeshHalfExtentAlongAxis(Mesh mesh, Vector3d axis, Transform transform)
        {
            if (mesh == null || mesh.Vertices.Count == 0 || !axis.Unitize())
            {
                return 0.0;
            }

            double minimum = double.PositiveInfinity;
            double maximum = double.NegativeInfinity;
            bool hasTransform = transform != Transform.Identity && transform != Transform.Unset;
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                Point3d point = mesh.Vertices[i];
                if (hasTransform)
                {
                    point.Transform(transform);
                }

                double projection = point.X * axis.X + point.Y * axis.Y + point.Z * axis.Z;
                minimum = Math.Min(minimum, projection);
                maximum = Math.Max(maximum, projection);
            }

            // Guards against NaN or infinite coordinates, so a bad vertex yields 0 rather than a
            // non-finite extent.
            if (!RhinoMath.IsValidDouble(minimum) || !RhinoMath.IsValidDouble(maximum) || maximum < minimum)
            {
                return 0.0;
            }

            return (maximum - minimum) * 0.5;
        }

        /// <summary>
        /// Rebuilds a vertical section as a fresh planar grid spanning the whole cylinder instead
        /// of transforming the old mesh. Only the horizontal offset of the moved centre along the
        /// original normal is used, so any rotation, lateral shift or vertical part of the
        /// transform does not change the new plane's orientation or height.
        /// </summary>
        private bool TryCreateFullSpanVerticalRuntimeAnalysisMesh(
            Guid analysisMeshId,
            Transform transform,
            out Mesh mesh)
        {
            mesh = null;
            if (!_runtimeAnalysisMeshes.TryGetValue(analysisMeshId, out var state) ||
                state?.Mesh == null ||
                !string.Equals(state.Kind, RuntimeAnalysisMeshKindVertical, StringComparison.Ordinal) ||
                !TryGetSimulationCylinder(out Point3d basePoint, out double radius, out double baseZ, out double topZ) ||
                !TryGetVerticalRuntimeAnalysisMeshNormal(state, out Vector3d originalNormal))
            {
                return false;
            }

            // The centre is taken from the untransformed mesh and then moved by the transform, so
            // the result reflects where the drag would put it.
            BoundingBox previewBounds = state.Mesh.GetBoundingBox(false);
            if (!previewBounds.IsValid)
            {
                return false;
            }

            Point3d movedCenter = previewBounds.Center;
            if (transform != Transform.Identity && transform != Transform.Unset)
            {
                movedCenter.Transform(transform);
            }

            Vector3d fromBase = movedCenter - basePoint;
            fromBase.Z = 0.0;
            double currentOffset = fromBase * originalNormal;
            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? RhinoMath.ZeroTolerance;
            double maximumOffset = Math.Max(0.0, radius + 0.5 - Math.Max(tolerance, RhinoMath.ZeroTolerance));
            // The offset is clamped with the same maximum as the handle limits, so a drag past the
            // edge still produces a section at the boundary.
            currentOffset = RhinoMath.Clamp(currentOffset, -maximumOffset, maximumOffset);

            // The lateral axis (Z cross normal) lies in the section plane horizontally; it fails
            // only when the normal has no horizontal component.
            Vector3d lateralAxis = Vector3d.CrossProduct(Vector3d.ZAxis, originalNormal);
            if (!lateralAxis.Unitize())
            {
                return false;
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return false;
            }

            // The section's height and vertical centre come from the simulation span, not from the
            // old mesh, so the rebuilt section always covers the full height.
            GetVerticalSectionSpan(doc, baseZ, topZ, out double sectionHeight, out double sectionCenterZ);
            Point3d center = new Point3d(
                basePoint.X + originalNormal.X * currentOffset,
                basePoint.Y + originalNormal.Y * currentOffset,
                sectionCenterZ);
            float targetEdge = GetGeneratedAnalysisMeshTargetEdge(doc, radius);
            // Because (radius + 0.5) * 2 always exceeds radius * 2, the width is 2 * radius + 1.
            // Example: radius 10 gives a width of 21.
            double fullSpanWidth = Math.Max(radius * 2.0, (radius + 0.5) * 2.0);
            mesh = CreatePlanarGridMesh(center, lateralAxis, fullSpanWidth, Vector3d.ZAxis, sectionHeight, targetEdge);
            if (mesh == null || mesh.Vertices.Count == 0 || mesh.Faces.Count == 0)
            {
                return false;
            }

            // Later normal queries average the face normals, so mixed winding could cancel them
            // out. Winding is made consistent before the mesh is returned.
            EnsureConsistentAnalysisMeshWinding(mesh);
            return true;
        }

        /// <summary>
        /// Finds the horizontal facing direction of a vertical section. It first sums the unit
        /// horizontal parts of the face normals and falls back to an orientation angle when that
        /// fails. Example: with 0 degrees the longitudinal vector is (0,1,0) and the normal is
        /// (1,0,0); with 90 degrees it is (0,-1,0).
        /// </summary>
        private bool TryGetVerticalRuntimeAnalysisMeshNormal(RuntimeAnalysisMeshState state, out Vector3d normal)
        {
            normal = Vector3d.Unset;
            Mesh mesh = state?.Mesh;
            if (mesh != null && mesh.Faces.Count > 0)
            {
                // This recomputes and overwrites the mesh's own face normal list, which is a side
                // effect on the stored mesh.
                mesh.FaceNormals.ComputeFaceNormals();
                Vector3d faceNormalSum = Vector3d.Zero;
                for (int i = 0; i < mesh.FaceNormals.Count; i++)
                {
                    Vector3d faceNormal = new Vector3d(mesh.FaceNormals[i]);
                    // Faces that are nearly flat lose their whole normal here and are skipped when
                    // Unitize fails. If opposite normals cancel out, the sum is zero and the
                    // fallback is used.
                    faceNormal.Z = 0.0;
                    if (faceNormal.Unitize())
                    {
                        faceNormalSum += faceNormal;
                    }
                }

                if (faceNormalSum.Unitize())
                {
                    normal = faceNormalSum;
                    return true;
                }
            }

            // Fallback path: it uses the stored or resolved orientation, or the current global
            // rotation setting when none resolves.
            double? orientation = ResolveRuntimeAnalysisMeshOrientation(
                state?.Kind,
                mesh,
                state?.OrientationDegrees);
            double radians = RhinoMath.ToRadians(orientation ?? AnalysisMeshRotation.CurrentValue);
            Vector3d longitudinal = new Vector3d(Math.Sin(radians), Math.Cos(radians), 0.0);
            if (!longitudinal.Unitize())
            {
                return false;
            }

            normal = Vector3d.CrossProduct(longitudinal, Vector3d.ZAxis);
            return normal.Unitize();
        }

        /// <summary>
        /// Applies a live drag transform without changing the stored mesh. It records the transform
        /// for the solver frame, updates the surface grid offset and display transform, and updates
        /// the conduit. An unset transform is treated as identity, and identity removes the stored
        /// entry.
        /// </summary>
        internal void PreviewRuntimeAnalysisMeshTransform(Guid analysisMeshId, Transform transform)
        {
            if (!IsRuntimeAnalysisMesh(analysisMeshId))
            {
                return;
            }

            long traceStart = StutterTrace.Enabled ? Stopwatch.GetTimestamp() : 0L;
            if (transform == Transform.Unset)
            {
                transform = Transform.Identity;
            }

            WindDisplayMesh? updatedMesh = null;
            bool refreshGeneratedPreviewMesh = false;
            bool transformChanged;
            lock (_solverLock)
            {
                // Once previewed, the id no longer counts as carrying a baked placement, so a
                // later commit keeps the stored preview transform instead of composing onto it.
                _committedDynamicAnalysisTransformIds.Remove(analysisMeshId);
                if (transform == Transform.Identity)
                {
                    transformChanged = _dynamicAnalysisMeshTransforms.Remove(analysisMeshId);
                }
                else
                {
                    // A change is reported when the id had no transform before or the new one
                    // differs; repeating the same transform leaves the frame clean.
                    transformChanged = !_dynamicAnalysisMeshTransforms.TryGetValue(analysisMeshId, out var current) ||
                                       current != transform;
                    _dynamicAnalysisMeshTransforms[analysisMeshId] = transform;
                }

                // The id is recorded for this frame even when unchanged, while only a real change
                // sets the dirty flag.
                _dynamicAnalysisIdsThisFrame.Add(analysisMeshId);
                if (transformChanged)
                {
                    _dynamicAnalysisFrameDirty = true;
                }

                // If the mesh has an analysis surface, its grid offset and display transform
                // follow the drag. Returning to identity also restores the original display mesh,
                // which needs a full conduit rebuild rather than a transform update.
                if (TryGetAnalysisSurfaceState(analysisMeshId, out var surfaceState))
                {
                    Transform sceneToWorld = GetSceneToWorldTransform();
                    double cellSizeUnits = GetCurrentWindCellSizeUnits();
                    if (transform == Transform.Identity)
                    {
                        if (surfaceState.UsesPreviewDisplayMesh)
                        {
                            RestoreRuntimeAnalysisSurfaceDisplayMesh(surfaceState);
                            refreshGeneratedPreviewMesh = true;
                        }

                        UpdateSurfaceGridOffsetAndDisplayTransform(
                            surfaceState,
                            Transform.Identity,
                            cellSizeUnits,
                            sceneToWorld);
                    }
                    else
                    {
                        UpdateSurfaceGridOffsetAndDisplayTransform(
                            surfaceState,
                            transform,
                            cellSizeUnits,
                            sceneToWorld);
                    }

                    // Every display change here goes through the display transform, so the surface
                    // is marked as no longer showing a preview mesh.
                    surfaceState.UsesPreviewDisplayMesh = false;
                    UpdateSurfaceDisplayBounds(surfaceState);
                    updatedMesh = new WindDisplayMesh(
                        surfaceState.Id,
                        surfaceState.DisplayMesh,
                        surfaceState.WorldBoundingBox,
                        surfaceState.DisplayTransform,
                        ShouldClipRuntimeAnalysisMeshToSimulationDomain(surfaceState.Id));
                }
            }

            // The cheap path updates only this mesh's display transform in the conduit. A restored
            // display mesh, or a mesh with no surface state, falls back to a full conduit update.
            if (updatedMesh.HasValue)
            {
                if (refreshGeneratedPreviewMesh)
                {
                    UpdateConduitAnalysisMeshes();
                }
                else
                {
                    _conduit?.UpdateMeshDisplayTransforms(
                        new[] { updatedMesh.Value },
                        _inverseRotationXform * _inverseTranslationXform);
                }
            }
            else
            {
                UpdateConduitAnalysisMeshes();
            }

            RequestViewportRedraw();
            // The objects-changed event fires only when the transform actually changed and the
            // scheduler allows it based on the last-change ticks, so a continuous drag does not
            // raise it every frame.
            if (transformChanged && AnalysisViewportUpdateScheduler.ShouldRunAnalysisPresentation(ref _lastAnalysisObjectsChangedTicks, 5))
            {
                RaiseAnalysisObjectsChanged();
            }

            if (StutterTrace.Enabled)
            {
                // Converts timestamp ticks to milliseconds. Example: 20,000 ticks at a 10,000,000
                // Hz frequency is 2 ms.
                double elapsedMs = (Stopwatch.GetTimestamp() - traceStart) * 1000.0 / Stopwatch.Frequency;
                StutterTrace.Emit("drag.preview", elapsedMs);
            }
        }

        /// <summary>
        /// Ends a preview. With keepBakedPlacement and an existing stored transform, the transform
        /// stays and the id is marked as committed. Otherwise the transform is dropped and the
        /// surface's display mesh is restored. Either way the id leaves this frame's set, and the
        /// dynamic preview is recomputed when a solver and grid exist.
        /// </summary>
        internal void ClearRuntimeAnalysisMeshPreviewTransform(Guid analysisMeshId, bool keepBakedPlacement = false)
        {
            lock (_solverLock)
            {
                if (keepBakedPlacement &&
                    _dynamicAnalysisMeshTransforms.ContainsKey(analysisMeshId))
                {
                    _committedDynamicAnalysisTransformIds.Add(analysisMeshId);
                }
                else
                {
                    _dynamicAnalysisMeshTransforms.Remove(analysisMeshId);
                    _committedDynamicAnalysisTransformIds.Remove(analysisMeshId);
                    if (TryGetAnalysisSurfaceState(analysisMeshId, out var surfaceState))
                    {
                        RestoreRuntimeAnalysisSurfaceDisplayMesh(surfaceState);
                    }
                }

                _dynamicAnalysisIdsThisFrame.Remove(analysisMeshId);
                // The dirty flag is cleared for the whole frame, not just this id, before the
                // preview is recomputed.
                _dynamicAnalysisFrameDirty = false;
                if (_solver != null && _gridWidth > 0 && _gridHeight > 0)
                {
                    UpdateDynamicAnalysisPreviewLocked();
                }
            }

            // Conduit refresh, redraw and the change event run outside the lock.
            UpdateConduitAnalysisMeshes();
            RequestViewportRedraw();
            RaiseAnalysisObjectsChanged();
        }

        /// <summary>
        /// Bakes a transform into the stored runtime mesh. Identity, unset or an unknown id only
        /// clears the preview. The undo snapshot is captured before any mutation so undo returns to
        /// the pre-commit geometry.
        /// </summary>
        internal void CommitRuntimeAnalysisMeshTransform(Guid analysisMeshId, Transform transform, bool recordUndo = true)
        {
            if (transform == Transform.Unset ||
                transform == Transform.Identity)
            {
                ClearRuntimeAnalysisMeshPreviewTransform(analysisMeshId);
                return;
            }

            if (!_runtimeAnalysisMeshes.TryGetValue(analysisMeshId, out var state) ||
                state?.Mesh == null)
            {
                ClearRuntimeAnalysisMeshPreviewTransform(analysisMeshId);
                return;
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            RuntimeAnalysisMeshUndoState undoState = recordUndo
                ? CaptureRuntimeAnalysisMeshUndoState(analysisMeshId)
                : null;
            // Zero means no undo record is open. A record is begun only when undo is requested, a
            // snapshot exists and a document is active, and both AddCustomUndoEvent and
            // EndUndoRecord depend on that.
            uint undoRecord = 0;
            if (recordUndo && undoState != null && doc != null)
            {
                undoRecord = doc.BeginUndoRecord("Edit Wind Analysis Mesh");
            }

            try
            {
                // Vertical sections are rebuilt across the full span; if that fails or the mesh is
                // another kind, the mesh is transformed in place.
                if (TryCreateFullSpanVerticalRuntimeAnalysisMesh(analysisMeshId, transform, out Mesh replacementMesh))
                {
                    state.Mesh = replacementMesh;
                }
                else
                {
                    state.Mesh.Transform(transform);
                }
                // A stored ground offset moves by the vertical translation of the transform, so it
                // stays consistent with the moved mesh.
                if (state.GroundOffset.HasValue)
                {
                    state.GroundOffset = state.GroundOffset.Value + GetTransformVerticalTranslation(transform);
                }

                RefreshRuntimeAnalysisMeshOrientation(state);
                if (TryGetAnalysisMesh(analysisMeshId, out var analysisMesh))
                {
                    analysisMesh.SetRuntimeWorldMesh(state.Mesh);
                }

                // If a baked placement is already marked, the new transform is applied after it.
                // Example: a committed translation of 2 up followed by a commit of 3 up stores 5
                // up. An existing unmarked entry from a preview is left as it is, and a missing
                // one is set to the new transform.
                lock (_solverLock)
                {
                    if (_dynamicAnalysisMeshTransforms.TryGetValue(analysisMeshId, out Transform committedTransform) &&
                        _committedDynamicAnalysisTransformIds.Contains(analysisMeshId))
                    {
                        _dynamicAnalysisMeshTransforms[analysisMeshId] = transform * committedTransform;
                    }
                    else if (!_dynamicAnalysisMeshTransforms.ContainsKey(analysisMeshId))
                    {
                        _dynamicAnalysisMeshTransforms[analysisMeshId] = transform;
                    }
                }

                // keepBakedPlacement keeps the stored transform and marks it as committed, so the
                // next commit composes onto it.
                ClearRuntimeAnalysisMeshPreviewTransform(analysisMeshId, keepBakedPlacement: true);
                if (AnalysisMeshesContainsKey(analysisMeshId))
                {
                    RefreshAndReplaceInBVH(analysisMeshId, true, true);
                    TriggerAnalysis(new ObjectManagementEventArgs
                    {
                        AnalysisMeshChanged = true,
                        DynamicTransformChanged = true,
                        ChangedObjectIds = new[] { analysisMeshId }
                    });
                }

                // The undo event is added inside the open record and carries the pre-commit
                // snapshot.
                if (undoRecord != 0)
                {
                    doc.AddCustomUndoEvent(
                        "Edit Wind Analysis Mesh",
                        OnRuntimeAnalysisMeshUndo,
                        undoState);
                }
            }
            finally
            {
                // The record is closed in finally, so it ends even if rebuilding, the BVH refresh
                // or analysis throws.
                if (undoRecord != 0)
                {
                    doc.EndUndoRecord(undoRecord);
                }
            }
        }

        /// <summary>
        /// Snapshots a runtime mesh's state for undo. It returns null for an unknown id or an empty
        /// mesh, and the mesh is duplicated so later in-place transforms do not change the
        /// snapshot.
        /// </summary>
        private RuntimeAnalysisMeshUndoState CaptureRuntimeAnalysisMeshUndoState(Guid analysisMeshId)
        {
            if (!_runtimeAnalysisMeshes.TryGetValue(analysisMeshId, out var state) ||
                state?.Mesh == null ||
                state.Mesh.Vertices.Count == 0 ||
                state.Mesh.Faces.Count == 0)
            {
                return null;
            }

            return new RuntimeAnalysisMeshUndoState
            {
                Id = state.Id,
                SourceObjectId = state.SourceObjectId,
                Kind = state.Kind,
                Mesh = state.Mesh.DuplicateMesh(),
                IsVisible = state.IsVisible,
                OrientationDegrees = state.OrientationDegrees,
                DocumentBacked = state.DocumentBacked,
                GroundOffset = state.GroundOffset
            };
        }

        /// <summary>
        /// Restores a snapshot. Before restoring, it captures the current state and registers it
        /// with this same handler, so the next undo or redo step swaps the state back. Tags of
        /// another type, empty ids or missing meshes are ignored.
        /// </summary>
        private void OnRuntimeAnalysisMeshUndo(object sender, Rhino.Commands.CustomUndoEventArgs e)
        {
            if (!(e.Tag is RuntimeAnalysisMeshUndoState undoState) ||
                undoState.Id == Guid.Empty ||
                undoState.Mesh == null)
            {
                return;
            }

            RhinoDoc doc = e.Document ?? RhinoDoc.ActiveDoc;
            RuntimeAnalysisMeshUndoState redoState = CaptureRuntimeAnalysisMeshUndoState(undoState.Id);
            if (redoState != null)
            {
                doc?.AddCustomUndoEvent(
                    e.ActionDescription,
                    OnRuntimeAnalysisMeshUndo,
                    redoState);
            }

            RestoreRuntimeAnalysisMeshState(undoState);
        }

        /// <summary>
        /// Puts a snapshot back into the runtime registry. Document-backed meshes go through
        /// document registration instead. The mesh is duplicated again so the stored snapshot is
        /// never shared with the live state across repeated undo and redo. An empty copy restores
        /// nothing.
        /// </summary>
        private void RestoreRuntimeAnalysisMeshState(RuntimeAnalysisMeshUndoState undoState)
        {
            if (undoState?.Mesh == null || undoState.Id == Guid.Empty)
            {
                return;
            }

            if (undoState.DocumentBacked)
            {
                RestoreDocumentBackedRuntimeAnalysisMeshState(undoState);
                return;
            }

            Mesh restoredMesh = undoState.Mesh.DuplicateMesh();
            if (restoredMesh.Vertices.Count == 0 || restoredMesh.Faces.Count == 0)
            {
                return;
            }

            if (_runtimeAnalysisMeshes.TryGetValue(undoState.Id, out var state))
            {
                state.Mesh = restoredMesh;
                // An existing non-blank kind is kept. A blank one takes the snapshot's kind,
                // defaulting to domain terrain offset.
                if (string.IsNullOrWhiteSpace(state.Kind))
                {
                    state.Kind = undoState.Kind ?? RuntimeAnalysisMeshKindDomainTerrainOffset;
                }
                state.SourceObjectId = undoState.SourceObjectId;
                state.IsVisible = undoState.IsVisible;
                state.OrientationDegrees = ResolveRuntimeAnalysisMeshOrientation(
                    state.Kind,
                    restoredMesh,
                    undoState.OrientationDegrees);
                state.GroundOffset = undoState.GroundOffset;
            }
            else
            {
                // If the mesh was removed after the snapshot was taken, a new non-document-backed
                // state is created under the same id.
                string kind = undoState.Kind ?? RuntimeAnalysisMeshKindDomainTerrainOffset;
                state = new RuntimeAnalysisMeshState
                {
                    Id = undoState.Id,
                    SourceObjectId = undoState.SourceObjectId,
                    Kind = kind,
                    Mesh = restoredMesh,
                    IsVisible = undoState.IsVisible,
                    OrientationDegrees = ResolveRuntimeAnalysisMeshOrientation(
                        kind,
                        restoredMesh,
                        undoState.OrientationDegrees),
                    DocumentBacked = false,
                    GroundOffset = undoState.GroundOffset
                };
                _runtimeAnalysisMeshes[undoState.Id] = state;
            }

            // The analysis mesh is updated in place when it exists, and otherwise recreated with
            // the current Spacing.
            if (TryGetAnalysisMesh(undoState.Id, out var analysisMesh))
            {
                analysisMesh.SetRuntimeWorldMesh(state.Mesh);
            }
            else
            {
                Add(new AnalysisMesh(undoState.Id, Spacing, state.Mesh));
            }

            // Clearing without keepBakedPlacement drops any stored transform, so the restored
            // geometry is shown without an extra offset before it is selected and re-analysed.
            ClearRuntimeAnalysisMeshPreviewTransform(undoState.Id);
            SelectRuntimeAnalysisMesh(undoState.Id);
            if (AnalysisMeshesContainsKey(undoState.Id))
            {
                RefreshAndReplaceInBVH(undoState.Id, true, true);
                TriggerAnalysis(new ObjectManagementEventArgs
                {
                    AnalysisMeshChanged = true,
                    DynamicTransformChanged = true,
                    ChangedObjectIds = new[] { undoState.Id }
                });
            }
        }

        /// <summary>
        /// Restores a document-backed mesh by registering it again, with the kind defaulting to
        /// custom. If registration fails, no preview clearing, selection or analysis follows.
        /// </summary>
        private void RestoreDocumentBackedRuntimeAnalysisMeshState(RuntimeAnalysisMeshUndoState undoState)
        {
            if (!RegisterDocumentBackedRuntimeAnalysisMesh(
                    undoState.Id,
                    undoState.Mesh,
                    undoState.Kind ?? RuntimeAnalysisMeshKindCustom,
                    false,
                    undoState.OrientationDegrees,
                    undoState.IsVisible))
            {
                return;
            }

            ClearRuntimeAnalysisMeshPreviewTransform(undoState.Id);
            SelectRuntimeAnalysisMesh(undoState.Id);
            if (AnalysisMeshesContainsKey(undoState.Id))
            {
                RefreshAndReplaceInBVH(undoState.Id, true, true);
                TriggerAnalysis(new ObjectManagementEventArgs
                {
                    AnalysisMeshChanged = true,
                    DynamicTransformChanged = true,
                    ChangedObjectIds = new[] { undoState.Id }
                });
            }
        }

        /// <summary>
        /// Toggles an add operation. It re-registers itself with the same state first, then removes
        /// every entry when any of them is still present, or re-adds every entry that has a mesh
        /// when none are. Missing or empty tags are ignored.
        /// </summary>
        private void OnAddRuntimeAnalysisObjectsUndo(object sender, Rhino.Commands.CustomUndoEventArgs e)
        {
            if (!(e.Tag is RuntimeAnalysisObjectAddUndoState undoState) ||
                undoState.Entries == null ||
                undoState.Entries.Count == 0)
            {
                return;
            }

            RhinoDoc doc = e.Document ?? RhinoDoc.ActiveDoc;
            doc?.AddCustomUndoEvent(
                e.ActionDescription,
                OnAddRuntimeAnalysisObjectsUndo,
                undoState);

            if (undoState.Entries.Any(entry => AnalysisMeshesContainsKey(entry.RuntimeId) ||
                                               _runtimeAnalysisMeshes.ContainsKey(entry.RuntimeId)))
            {
                // The selection is cleared before removal, so no removed id is left selected.
                SelectRuntimeAnalysisMesh(Guid.Empty);
                foreach (RuntimeAnalysisObjectAddEntry entry in undoState.Entries)
                {
                    RemoveRuntimeAnalysisMeshForUndo(entry.RuntimeId);
                }
            }
            else
            {
                foreach (RuntimeAnalysisObjectAddEntry entry in undoState.Entries)
                {
                    if (entry.Mesh == null)
                    {
                        continue;
                    }

                    // Document-backed entries try document registration first. If that returns
                    // false, they fall through to plain runtime registration with their source
                    // object id.
                    if (entry.DocumentBacked &&
                        RegisterDocumentBackedRuntimeAnalysisMesh(
                            entry.RuntimeId,
                            entry.Mesh,
                            entry.Kind,
                            false,
                            entry.OrientationDegrees,
                            true))
                    {
                        continue;
                    }

                    RegisterRuntimeAnalysisMesh(
                        entry.RuntimeId,
                        entry.Mesh,
                        entry.Kind,
                        false,
                        entry.OrientationDegrees,
                        true,
                        entry.SourceObjectId);
                }
            }

            // Helper display, domain membership and analysis are refreshed in both directions. The
            // analysis trigger lists every entry id, including entries skipped for having no mesh.
            RefreshAutomaticHelperObjectDisplay();
            SyrarixData.ObjectEventManager?.RefreshWindSimulationDomainMembership(triggerAnalysis: false);
            TriggerAnalysis(new ObjectManagementEventArgs
            {
                BaseMeshChanged = true,
                AnalysisMeshChanged = true,
                ChangedObjectIds = undoState.Entries.Select(entry => entry.RuntimeId).ToArray()
            });
        }

        /// <summary>
        /// Removes an id from every per-mesh collection: stored transform, frame set, selection,
        /// analysis meshes and the runtime registry. An empty id is ignored.
        /// </summary>
        private void RemoveRuntimeAnalysisMeshForUndo(Guid id)
        {
            if (id == Guid.Empty)
            {
                return;
            }

            _dynamicAnalysisMeshTransforms.Remove(id);
            _dynamicAnalysisIdsThisFrame.Remove(id);
            _selectedRuntimeAnalysisMeshIds.Remove(id);
            if (AnalysisMeshesContainsKey(id))
            {
                Remove(id);
            }
            _runtimeAnalysisMeshes.Remove(id);
        }

        /// <summary>
        /// Checks whether a requested grid fits in GPU memory. It validates positive inputs,
        /// converts the domain to cell counts, estimates peak bytes, either dense or from the
        /// adaptive peak, and compares them with a budget built from CUDA free and total memory. On
        /// rejection it may warn once and rolls the resolution back.
        /// </summary>
        private bool TryBuildWindSolverBudget(double simWidth, double simDepth, double simHeight, double unitScale, double cellsPerMeter, double resolutionMeters, long replaceableSolverBytes, out WindSolverBudget budget)
        {
            budget = new WindSolverBudget();
            if (resolutionMeters <= 0.0 || unitScale <= 0.0 || cellsPerMeter <= 0.0)
            {
                RhinoApp.WriteLine("Wind Simulation Error: Resolution and model unit scale must be positive.");
                return false;
            }

            if (!TryComputeTargetCellDimension(simWidth, unitScale, cellsPerMeter, out int width) ||
                !TryComputeTargetCellDimension(simDepth, unitScale, cellsPerMeter, out int depth) ||
                !TryComputeTargetCellDimension(simHeight, unitScale, cellsPerMeter, out int height))
            {
                RhinoApp.WriteLine("Wind Simulation Error: Requested simulation grid is too large to index safely. Increase voxel size or reduce the simulation domain.");
                return false;
            }

            // Dense total-cell count drives the GPU memory budget. Active AMR mode uses the
            // estimated adaptive peak instead.
            bool amrActiveForBudget = AMRMode.Active;
            // The dense estimate is 64 bytes per cell, computed with checked arithmetic. Example:
            // 200 x 200 x 100 is 4,000,000 cells and 256,000,000 bytes. Overflow marks the dense
            // count invalid instead of throwing.
            long totalCells = 0L;
            long peakIndexingBytes = 0L;
            bool denseCountValid = false;
            try
            {
                totalCells = checked((long)width * depth * height);
                peakIndexingBytes = checked(totalCells * 64L);
                denseCountValid = true;
            }
            catch (OverflowException)
            {
                denseCountValid = false;
            }

            bool usedAmrPeak = false;
            // A positive adaptive estimate replaces the dense peak, so an adaptive run can pass
            // even when the dense count overflowed.
            if (amrActiveForBudget && TryEstimateAmrPeakBytes(simWidth, simDepth, simHeight, cellsPerMeter, unitScale, out long amrPeakBytes) && amrPeakBytes > 0L)
            {
                peakIndexingBytes = amrPeakBytes;
                usedAmrPeak = true;
            }

            if (!denseCountValid && !usedAmrPeak)
            {
                RhinoApp.WriteLine("Wind Simulation Error: Requested simulation grid is too large to index safely. Increase voxel size or reduce the simulation domain.");
                return false;
            }

            bool hasGpuMemoryInfo = LBMManager.TryGetCudaMemoryInfo(out LBMManager.CudaMemoryInfo cudaMemoryInfo);
            ulong freeGpuBytes = hasGpuMemoryInfo ? cudaMemoryInfo.FreeBytes : 0UL;
            ulong totalGpuBytes = hasGpuMemoryInfo ? cudaMemoryInfo.TotalBytes : 0UL;
            // Without readable GPU memory information, every request is rejected, and the message
            // describes the request in whichever form is valid.
            if (!hasGpuMemoryInfo || totalGpuBytes == 0UL)
            {
                string requestDescription = usedAmrPeak
                    ? $"the requested adaptive grid ({width} x {depth} x {height} at the finest level, about {FormatGigabytes(peakIndexingBytes)})"
                    : (denseCountValid
                        ? $"the requested grid {width} x {depth} x {height} = {totalCells:N0} cells"
                        : $"the requested grid ({width} x {depth} x {height})");
                RhinoApp.WriteLine(
                    "Wind Simulation Error: Unable to query CUDA GPU memory on this machine, so " +
                    requestDescription + " cannot be checked safely. Update the native wind solver build and verify the CUDA driver before starting the simulation.");
                return false;
            }

            long gpuBudgetBytes = GetWindSolverGpuBudgetBytes(freeGpuBytes, totalGpuBytes, replaceableSolverBytes);
            long maxSafeCells = EstimateMaxSafeWindCells(gpuBudgetBytes);
            long gpuMaxCells = EstimateMaxSafeWindCells(GetWindSolverGpuMaxBudgetBytes(totalGpuBytes));
            double suggestedResolutionMeters = EstimateMinimumResolutionMeters(simWidth, simDepth, simHeight, unitScale, gpuBudgetBytes);
            // If no minimum resolution can be estimated, the suggestion doubles the requested one.
            // Example: 0.5 m becomes 1.0 m.
            if (suggestedResolutionMeters <= 0.0)
            {
                suggestedResolutionMeters = resolutionMeters * 2.0;
            }

            // The budget is filled in before the accept check, so callers can report its figures
            // on both accept and reject.
            budget.Width = width;
            budget.Depth = depth;
            budget.Height = height;
            budget.TotalCells = totalCells;
            budget.MaxSafeCells = maxSafeCells;
            budget.GpuMaxCells = gpuMaxCells;
            budget.HasGpuMemoryInfo = hasGpuMemoryInfo;
            budget.CudaDeviceIndex = hasGpuMemoryInfo ? cudaMemoryInfo.DeviceIndex : -1;
            budget.CudaDeviceName = hasGpuMemoryInfo ? (cudaMemoryInfo.DeviceName ?? string.Empty) : string.Empty;
            budget.SuggestedResolutionMeters = suggestedResolutionMeters;
            budget.IsAdaptive = usedAmrPeak;
            budget.DenseCountValid = denseCountValid;
            budget.AmrLevelCount = amrActiveForBudget ? (int)AMRLevelCount.CurrentValue : 0;
            budget.PeakBytes = peakIndexingBytes;
            budget.GpuBudgetBytes = gpuBudgetBytes;

            // On acceptance the warning key is cleared and the resolution is remembered as the
            // value to restore after a later rejection.
            if (peakIndexingBytes <= gpuBudgetBytes)
            {
                ResetWindDomainGpuLimitWarning();
                _lastAcceptedWindResolutionMeters = resolutionMeters;
                return true;
            }

            // The GPU-limit warning is shown only once per requested grid size and resolution.
            if (ShouldShowWindDomainGpuLimitWarning(width, depth, height, resolutionMeters))
            {
                // Adaptive requests describe the finest-level grid and the adaptive peak
                // rather than the dense uniform grid.
                string gpuLimitMessage = usedAmrPeak
                    ? BuildAmrGpuLimitMessage(peakIndexingBytes, gpuBudgetBytes)
                    : BuildWindDomainGpuLimitMessage(simWidth, simDepth, simHeight, unitScale, totalCells, maxSafeCells, suggestedResolutionMeters, peakIndexingBytes, gpuBudgetBytes);
                RhinoApp.WriteLine("Wind Simulation Error: " + FlattenForCommandLine(gpuLimitMessage));
                ShowWindDomainGpuLimitDialog(gpuLimitMessage);
            }

            // Runs on every rejection, whether or not the warning was shown.
            RestoreResolutionAfterGpuLimitRejection();
            return false;
        }

        /// <summary>
        /// Returns true only when the grid size and resolution differ from the last warned request.
        /// The round-trip R format keeps distinct resolutions as distinct keys. The check and
        /// update happen under one lock.
        /// </summary>
        private bool ShouldShowWindDomainGpuLimitWarning(int width, int depth, int height, double resolutionMeters)
        {
            string digest = $"{width}x{depth}x{height}@{resolutionMeters:R}";
            lock (_windDomainGpuLimitWarningLock)
            {
                if (_lastWindDomainGpuLimitWarningKey == digest)
                {
                    return false;
                }
                _lastWindDomainGpuLimitWarningKey = digest;
                return true;
            }
        }

        /// <summary>
        /// Clearing the key lets the same request warn again later.
        /// </summary>
        private void ResetWindDomainGpuLimitWarning()
        {
            lock (_windDomainGpuLimitWarningLock)
            {
                _lastWindDomainGpuLimitWarningKey = string.Empty;
            }
        }

        /// <summary>
        /// Sets the resolution back to the last accepted value on the UI thread. Nothing happens
        /// before any grid has been accepted or when the value already matches within 1e-9. The
        /// flag is raised only during the assignment and cleared in finally even if setting it
        /// throws.
        /// </summary>
        private void RestoreResolutionAfterGpuLimitRejection()
        {
            double restore = _lastAcceptedWindResolutionMeters;
            if (restore <= 0.0)
            {
                return;
            }

            RhinoApp.InvokeOnUiThread((Action)(() =>
            {
                if (Math.Abs(Resolution.CurrentValue - restore) < 1e-9)
                {
                    return;
                }
                _restoringResolutionAfterGpuLimit = true;
                try
                {
                    Resolution.CurrentValue = restore;
                }
                finally
                {
                    _restoringResolutionAfterGpuLimit = false;
                }
                ResetWindDomainGpuLimitWarning();
            }));
        }
    }
}
