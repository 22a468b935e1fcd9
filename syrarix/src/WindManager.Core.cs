/*
 * Keeps the wind simulation domain and its analysis objects in step. The domain box is read as an
 * upright cylinder inscribed in its XY footprint, and that cylinder drives the domain label, the
 * object filtering test, vertical section frames and the offset applied when the domain moves. On
 * a domain change, vertical runtime meshes are rebuilt to the new span under _solverLock, pushed
 * to their analysis meshes and BVH outside the lock, and the other domain meshes get a pending
 * translation in _dynamicAnalysisMeshTransforms before a running simulation restarts. The public
 * analysis object members add, list, select, zoom, show, hide, move and delete runtime meshes or
 * document objects, with undo records for interactive adds and elevation moves. The emitter
 * members keep _emitterIds and _emitterRects in step.
 */
#pragma warning disable CS0649

using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.DocObjects.Tables;
using Rhino.Geometry.Intersect;
using Rhino.FileIO;
using Rhino.UI;
using Eto.Forms;
using syrarix.Commands;
using syrarix.Core;
using syrarix.Data;
using syrarix.Core.Geometry;
using syrarix;
using syrarix.Utils;

namespace syrarix
{
    partial class WindManager : AnalysisManager, syrarix.Data.Interfaces.IWindManager, syrarix.Data.Interfaces.IAnalysisManager,
        syrarix.Data.Interfaces.IAnalysisPresetManager, syrarix.Data.Interfaces.IAnalysisModuleLifecycle,
        syrarix.Data.Interfaces.ISimulationControllable, syrarix.Data.Interfaces.IPlaybackCapable,
        syrarix.Data.Interfaces.IAnalysisStatisticsProvider, syrarix.Data.Interfaces.IMicroclimateManager,
        syrarix.Data.Interfaces.ISimulationRecordingControllable, syrarix.Data.Interfaces.IPlaybackTimingCapable,
        syrarix.Data.Interfaces.ISimulationRunTimingCapable, syrarix.Data.Interfaces.IRecordingLibraryCapable
    {
        /// <summary>
        /// The steps run in a fixed order: store the box, refresh the count, label and conduit
        /// clip, rebuild vertical meshes, then apply live translation and reset caches, then
        /// restart. Later steps read SimulationDomain, so it must be assigned first.
        /// </summary>
        public void OnBoundingBoxChanged(BoundingBox box, bool restartSimulation = true)
        {
            ResetWindDomainGpuLimitWarning();
            // The old box is captured before it is overwritten because the vertical rebuild and
            // the live translation both need the offset between the old and new cylinder centers.
            var previousSimulationDomain = SimulationDomain;
            WindDiagnostics.Log("WindManager.DomainChanged", $"restart={restartSimulation}; previous={WindDiagnostics.FormatBoundingBox(previousSimulationDomain)}; next={WindDiagnostics.FormatBoundingBox(box)}");

            SimulationDomain = box;
            RefreshDomainObjectCount();
            UpdateConduitDomainClip();

            List<Guid> adjustedRuntimeMeshIds;
            lock (_solverLock)
            {
                adjustedRuntimeMeshIds = AdjustVerticalRuntimeAnalysisMeshesForDomainChangeLocked(previousSimulationDomain, SimulationDomain);
            }
            // BVH and analysis mesh updates run outside the lock. An id whose analysis mesh or
            // runtime state is gone by now is skipped. Display updates are deferred here so they
            // can be restored once, in the block below.
            foreach (var runtimeMeshId in adjustedRuntimeMeshIds)
            {
                if (TryGetAnalysisMesh(runtimeMeshId, out var runtimeAnalysisMesh)
                    && _runtimeAnalysisMeshes.TryGetValue(runtimeMeshId, out var runtimeState)
                    && runtimeState?.Mesh is not null)
                {
                    runtimeAnalysisMesh.SetRuntimeWorldMesh(runtimeState.Mesh);
                    RefreshAndReplaceInBVH(runtimeMeshId, deferAnalysisMeshDisplayUpdate: true, clearCache: true);
                }
            }

            if (adjustedRuntimeMeshIds.Count > 0)
            {
                lock (_solverLock)
                {
                    foreach (var runtimeMeshId in adjustedRuntimeMeshIds)
                    {
                        if (TryGetAnalysisSurfaceState(runtimeMeshId, out var runtimeState))
                            RestoreRuntimeAnalysisSurfaceDisplayMesh(runtimeState);
                    }
                }
                UpdateConduitAnalysisMeshes();
            }

            // Skipped when nothing is running, no solver exists and no frame is displayed.
            // Otherwise the pending translation and the average caches have to match the new
            // domain.
            if (_isRunning || _solver is not null || _displayedFrame is not null)
            {
                lock (_solverLock)
                {
                    ApplyLiveDomainAnalysisMeshTransformLocked(previousSimulationDomain, SimulationDomain);
                    ResetAverageCachesForRuntimeParameterChangeLocked();
                }
            }

            // A caller passing restartSimulation false gets the domain update without interrupting
            // a running simulation.
            if (restartSimulation && _isRunning)
                RestartSimulationForRuntimeChange();
        }

        /// <summary>
        /// Returns the ids of the vertical runtime meshes that were rebuilt to span the current
        /// domain. The result is empty when there are no runtime meshes or when either box fails
        /// the cylinder test. The translation is the move of the base center: a previous center
        /// (0,0,0) and a new center (10,5,0) give a shift of (10,5,0). A shift within zero
        /// tolerance uses the identity. The caller must hold _solverLock.
        /// </summary>
        List<Guid> AdjustVerticalRuntimeAnalysisMeshesForDomainChangeLocked(BoundingBox previousDomain, BoundingBox currentDomain)
        {
            var adjustedIds = new List<Guid>();
            if (_runtimeAnalysisMeshes.Count == 0 ||
                !TryGetDomainCylinder(previousDomain, out var previousCenter, out _, out _, out _) ||
                !TryGetDomainCylinder(currentDomain, out var currentCenter, out _, out _, out _))
            {
                return adjustedIds;
            }

            var translation = currentCenter - previousCenter;
            var translationTransform = translation.IsValid && translation.Length > RhinoMath.ZeroTolerance
                ? Transform.Translation(translation)
                : Transform.Identity;

            // Loops over a snapshot of the states so the dictionary itself is not read while
            // entries are updated.
            foreach (var state in _runtimeAnalysisMeshes.Values.ToArray())
            {
                if (state?.Mesh is null ||
                    !string.Equals(state.Kind, RuntimeAnalysisMeshKindVertical, StringComparison.Ordinal) ||
                    state.Mesh.Vertices.Count == 0 ||
                    state.Mesh.Faces.Count == 0)
                {
                    continue;
                }

                // When the rebuild fails, the old mesh and any pending preview transform stay as
                // they were.
                if (!TryCreateFullSpanVerticalRuntimeAnalysisMesh(state.Id, translationTransform, out var adjustedMesh))
                    continue;

                state.Mesh = adjustedMesh;
                // The orientation is recomputed because it derives from the replaced mesh.
                RefreshRuntimeAnalysisMeshOrientation(state);

                // The full-span rebuild already includes the domain translation.
                // Remove the transient preview transform so the next commit cannot move it twice.
                _dynamicAnalysisMeshTransforms.Remove(state.Id);
                _dynamicAnalysisIdsThisFrame.Remove(state.Id);
                adjustedIds.Add(state.Id);
            }

            if (adjustedIds.Count > 0)
                _dynamicAnalysisFrameDirty = false;

            return adjustedIds;
        }

        /// <summary>
        /// Shows one domain object and its label only when the box has no degenerate dimension. A
        /// flat or empty box yields a count of 0 and an empty label.
        /// </summary>
        void RefreshDomainObjectCount()
        {
            bool hasDomain = SimulationDomain.IsDegenerate(RhinoMath.ZeroTolerance) == 0;
            DomainObjectCount.CurrentValue = hasDomain ? 1 : 0;
            DomainLabel.Text = hasDomain ? FormatDomainLabel(SimulationDomain) : string.Empty;
        }

        /// <summary>
        /// Math.Round uses banker's rounding, so 2.5 becomes 2 and 12345.6 becomes 12346, printed
        /// with group separators through DomainDimensionFormat.
        /// </summary>
        static string FormatDomainDimension(double value)
        {
            return Math.Round(value).ToString("#,##0", DomainDimensionFormat);
        }

        /// <summary>
        /// The domain readout: "Domain: diameter x height" for a cylinder domain, otherwise
        /// "Domain: XxYxZ", followed by the document unit when there is one.
        /// </summary>
        static string FormatDomainLabel(BoundingBox domain)
        {
            // The return value is ignored. For a degenerate box the radius stays 0, and that
            // selects the XxYxZ form below. For example, a 200 by 120 by 50 box in meters gives
            // radius 60 and "Domain: 120 x 50 m".
            TryGetDomainCylinder(domain, out _, out double radius, out double minZ, out double maxZ);
            // Only the box form uses this height. The cylinder form uses maxZ - minZ.
            double height = Math.Abs(domain.Max.Z - domain.Min.Z);
            string unit = GetDocumentUnitSuffix();

            string dimensions = radius > RhinoMath.ZeroTolerance
                ? "Domain: " + FormatDomainDimension(radius * 2.0) + " x " + FormatDomainDimension(maxZ - minZ)
                : $"Domain: {FormatDomainDimension(Math.Abs(domain.Max.X - domain.Min.X))}x{FormatDomainDimension(Math.Abs(domain.Max.Y - domain.Min.Y))}x{FormatDomainDimension(height)}";

            return string.IsNullOrEmpty(unit) ? dimensions : dimensions + " " + unit;
        }

        /// <summary>
        /// Adds the domain move to the pending preview transform of each domain analysis mesh that
        /// has a surface state. Nothing happens when the cylinder center did not move, no document
        /// is active or there are no such meshes. The caller must hold _solverLock.
        /// </summary>
        void ApplyLiveDomainAnalysisMeshTransformLocked(BoundingBox previousDomain, BoundingBox currentDomain)
        {
            if (_analysisSurfaceStates.Count == 0 ||
                !TryGetDomainCylinder(previousDomain, out var previousCenter, out _, out _, out _) ||
                !TryGetDomainCylinder(currentDomain, out var currentCenter, out _, out _, out _))
            {
                return;
            }

            var translation = currentCenter - previousCenter;
            if (!translation.IsValid || translation.Length <= RhinoMath.ZeroTolerance)
                return;

            var rhinoDoc = RhinoDoc.ActiveDoc;
            if (rhinoDoc is null)
                return;

            var runtimeMeshIds = GetDomainAnalysisMeshIds(rhinoDoc);
            if (runtimeMeshIds.Count == 0)
                return;

            bool changed = false;
            var translationTransform = Transform.Translation(translation);
            foreach (var runtimeMeshId in runtimeMeshIds)
            {
                if (!TryGetAnalysisSurfaceState(runtimeMeshId, out _))
                    continue;

                // Rhino applies the right-hand transform first, so consecutive moves accumulate. A
                // pending shift of (5,0,0) followed by a move of (3,0,0) stores (8,0,0).
                var transform = _dynamicAnalysisMeshTransforms.TryGetValue(runtimeMeshId, out var existing)
                    ? translationTransform * existing
                    : translationTransform;
                _dynamicAnalysisMeshTransforms[runtimeMeshId] = transform;
                // Taking the id out of the committed set makes the transform count as pending
                // again, which TryGetAnalysisObjectGroundElevation then adds to the ground offset.
                _committedDynamicAnalysisTransformIds.Remove(runtimeMeshId);
                _dynamicAnalysisIdsThisFrame.Add(runtimeMeshId);
                changed = true;
            }

            if (!changed)
                return;

            _dynamicAnalysisFrameDirty = true;
            // The solver preview needs a solver and a non-empty grid. The conduit meshes are
            // refreshed either way.
            if (_solver is not null && _gridWidth > 0 && _gridHeight > 0)
                UpdateDynamicAnalysisPreviewLocked();
            UpdateConduitAnalysisMeshes();
        }

        /// <summary>
        /// Derives an upright cylinder from the box: its base center is the XY center at the lower
        /// Z, and its radius is half the shorter horizontal side. A box spanning X 0..100, Y 0..60
        /// and Z 0..30 gives center (50,30,0), radius 30, minZ 0 and maxZ 30. After the degenerate
        /// check the out values are filled even when the method returns false.
        /// </summary>
        static bool TryGetDomainCylinder(BoundingBox domain, out Point3d center, out double radius, out double minZ, out double maxZ)
        {
            center = Point3d.Unset;
            radius = 0.0;
            minZ = 0.0;
            maxZ = 0.0;

            if (domain.IsDegenerate(RhinoMath.ZeroTolerance) != 0)
                return false;

            double dx = Math.Abs(domain.Max.X - domain.Min.X);
            double dy = Math.Abs(domain.Max.Y - domain.Min.Y);
            // Min and Max keep minZ at or below maxZ even if the box corners are inverted.
            minZ = Math.Min(domain.Min.Z, domain.Max.Z);
            maxZ = Math.Max(domain.Min.Z, domain.Max.Z);
            radius = Math.Min(dx, dy) * 0.5;
            center = new Point3d(
                (domain.Min.X + domain.Max.X) * 0.5,
                (domain.Min.Y + domain.Max.Y) * 0.5,
                minZ);

            return radius > RhinoMath.ZeroTolerance
                && maxZ - minZ > RhinoMath.ZeroTolerance
                && center.IsValid;
        }

        internal bool TryGetSimulationCylinder(out Point3d center, out double radius, out double minZ, out double maxZ)
        {
            return TryGetDomainCylinder(SimulationDomain, out center, out radius, out minZ, out maxZ);
        }

        /// <summary>
        /// Yield only the IDs whose RhinoObject bounding boxes intersect the
        /// active simulation cylinder's volume. The document is accepted as a
        /// parameter (rather than read from RhinoDoc.ActiveDoc) so commands
        /// can pass the doc they've already validated.
        /// </summary>
        internal IEnumerable<Guid> FilterObjectIdsToSimulationDomain(RhinoDoc doc, IEnumerable<Guid> objectIds)
        {
            // A null sequence yields nothing. Filtering is deferred, so the domain in effect while
            // the caller enumerates is the one used.
            if (objectIds is null)
                yield break;

            foreach (var id in objectIds)
            {
                if (ObjectIntersectsSimulationDomain(doc, id))
                    yield return id;
            }
        }

        /// <summary>
        /// Returns false for a null document, an empty id or a missing object, because a missing
        /// object leaves an empty, invalid box.
        /// </summary>
        internal bool ObjectIntersectsSimulationDomain(RhinoDoc doc, Guid objectId)
        {
            if (doc is null || objectId == Guid.Empty)
                return false;

            var obj = doc.Objects.FindId(objectId);
            var bounds = obj?.Geometry?.GetBoundingBox(false) ?? BoundingBox.Empty;
            return BoundingBoxIntersectsSimulationCylinder(bounds);
        }

        /// <summary>
        /// Compares the bounding box, not the exact geometry, against the cylinder. The Z ranges
        /// must overlap within tolerance, and the footprint point nearest the axis must lie within
        /// the radius. With center (0,0), radius 10 and zero tolerance, a box over X 8..20 and Y
        /// 5..9 clamps to (8,5): 64+25=89 is within 100, so it hits. The same box over Y 7..9 gives
        /// 113, so it misses.
        /// </summary>
        bool BoundingBoxIntersectsSimulationCylinder(BoundingBox bounds)
        {
            if (!bounds.IsValid ||
                !TryGetSimulationCylinder(out var center, out var radius, out var minZ, out var maxZ))
            {
                return false;
            }

            // The tolerance comes from the active document, not from the document passed to the
            // callers, and falls back to zero tolerance when no document is open.
            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? RhinoMath.ZeroTolerance;
            if (bounds.Max.Z < minZ - tolerance || bounds.Min.Z > maxZ + tolerance)
                return false;

            double clampedX = Math.Clamp(center.X, bounds.Min.X, bounds.Max.X);
            double clampedY = Math.Clamp(center.Y, bounds.Min.Y, bounds.Max.Y);
            double dx = clampedX - center.X;
            double dy = clampedY - center.Y;
            // A negative tolerance is treated as 0 so it cannot shrink the radius.
            double allowedRadius = radius + Math.Max(0.0, tolerance);
            return dx * dx + dy * dy <= allowedRadius * allowedRadius;
        }

        /// <summary>
        /// UnitSystem.None yields an empty suffix, which callers treat as no unit. Units not listed
        /// fall back to the enum name.
        /// </summary>
        static string GetDocumentUnitSuffix()
        {
            var units = RhinoDoc.ActiveDoc?.ModelUnitSystem ?? UnitSystem.None;
            return units switch
            {
                UnitSystem.Millimeters => "mm",
                UnitSystem.Centimeters => "cm",
                UnitSystem.Meters => "m",
                UnitSystem.Kilometers => "km",
                UnitSystem.Inches => "in",
                UnitSystem.Feet => "ft",
                UnitSystem.Yards => "yd",
                UnitSystem.Miles => "mi",
                UnitSystem.None => string.Empty,
                _ => units.ToString()
            };
        }

        [AiTool("Prompts the user to select surfaces for wind analysis in the Rhino viewport. Interactive.")]
        public void SelectAnalysisObjects()
        {
            ExtensionMethods.RunWithRhinoFocus(() =>
                SyrarixAddAnalysisGeometry.Execute(this, false, true));
        }

        /// <summary>
        /// Runs the same command as SelectAnalysisObjects, passing true as the second argument.
        /// </summary>
        [AiTool("Prompts the user to add surfaces to the current wind analysis in the Rhino viewport. Interactive.")]
        public void AddAnalysisObjects()
        {
            ExtensionMethods.RunWithRhinoFocus(() =>
                SyrarixAddAnalysisGeometry.Execute(this, true, true));
        }

        /// <summary>
        /// Custom mode goes to the interactive picker. The other modes build a mesh from the
        /// current domain and register it inside one undo record.
        /// </summary>
        public void AddAnalysisObject(WindAnalysisObjectMode mode)
        {
            if (mode == WindAnalysisObjectMode.Custom)
            {
                AddAnalysisObjects();
                return;
            }

            ExtensionMethods.RunWithRhinoFocus(() =>
            {
                var doc = RhinoDoc.ActiveDoc;
                // Without a document or with a degenerate domain, no mesh is built.
                if (doc is null || SimulationDomain.IsDegenerate(RhinoMath.ZeroTolerance) != 0)
                    return;

                var mesh = mode switch
                {
                    WindAnalysisObjectMode.PedestrianLevel => CreateDomainAnalysisMesh(doc, SimulationDomain),
                    WindAnalysisObjectMode.Horizontal => CreateHorizontalAnalysisMesh(doc),
                    WindAnalysisObjectMode.Vertical => CreateVerticalAnalysisMesh(doc),
                    _ => null,
                };

                if (mesh is null || mesh.Vertices.Count == 0 || mesh.Faces.Count == 0)
                    return;

                var id = CreateRuntimeAnalysisMeshId();
                string kind = GetRuntimeAnalysisMeshKind(mode);
                double? initialOrientation = GetInitialRuntimeAnalysisMeshOrientation(kind, mesh);
                // BeginUndoRecord returns 0 when no record was opened. The finally block ends only
                // a real record, including when registration fails and the action returns early.
                var undoRecord = doc.BeginUndoRecord("Add Wind Analysis Object");
                try
                {
                    var added = RegisterRuntimeAnalysisMesh(id, mesh, kind, triggerAnalysis: true, orientationDegrees: initialOrientation);

                    if (!added)
                        return;

                    doc.AddCustomUndoEvent("Add Wind Analysis Object", OnAddRuntimeAnalysisObjectsUndo,
                        new RuntimeAnalysisObjectAddUndoState
                        {
                            Entries = new List<RuntimeAnalysisObjectAddEntry>
                            {
                                new RuntimeAnalysisObjectAddEntry
                                {
                                    RuntimeId = id,
                                    Kind = kind,
                                    Mesh = mesh.DuplicateMesh(),
                                    OrientationDegrees = initialOrientation,
                                }
                            }
                        });
                    // Selection, helper display and redraw happen only after a successful
                    // registration.
                    SelectRuntimeAnalysisMesh(id);
                    RefreshAutomaticHelperObjectDisplay();
                    doc.Views.Redraw();
                }
                finally
                {
                    if (undoRecord != 0)
                        doc.EndUndoRecord(undoRecord);
                }
            });
        }

        internal bool HasVisibleVerticalSection()
        {
            return _runtimeAnalysisMeshes.Values.Any(state =>
                state is not null && state.IsVisible && state.Kind == RuntimeAnalysisMeshKindVertical);
        }

        /// <summary>
        /// At 0 degrees the direction is (0,1,0) and at 90 degrees it is (1,0,0), so the angle
        /// turns clockwise from +Y. Returns false when no point could be found, leaving midpoint
        /// unset.
        /// </summary>
        internal bool TryGetVerticalSectionFrame(out Point3d midpoint, out Vector3d along)
        {
            // The cut direction always follows the analysis mesh rotation, not
            // whichever section mesh happens to exist.
            double rad = RhinoMath.ToRadians(AnalysisMeshRotation.CurrentValue);
            along = new Vector3d(Math.Sin(rad), Math.Cos(rad), 0.0);

            midpoint = Point3d.Unset;
            var section = _runtimeAnalysisMeshes.Values.FirstOrDefault(state =>
                state?.Mesh is not null && state.IsVisible && state.Kind == RuntimeAnalysisMeshKindVertical);
            if (section is not null)
            {
                // The midpoint comes from the first visible vertical section found, as the center
                // of its bounding box.
                var sectionBounds = section.Mesh.GetBoundingBox(false);
                if (sectionBounds.IsValid)
                    midpoint = sectionBounds.Center;
            }
            else
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc is not null && TryGetSimulationCylinder(out var cylinderCenter, out var cylinderRadius, out var cylinderMinZ, out var cylinderMaxZ))
                {
                    // No section mesh: fall back to the domain's vertical section span.
                    GetVerticalSectionSpan(doc, cylinderMinZ, cylinderMaxZ, out _, out double sectionCenterZ);
                    // This point sits at the mid-height of the section span.
                    midpoint = new Point3d(cylinderCenter.X, cylinderCenter.Y, sectionCenterZ);
                }
            }

            return midpoint.IsValid;
        }

        /// <summary>
        /// An empty id is ignored. The helper object display is refreshed after the removal.
        /// </summary>
        internal void RemoveRuntimeAnalysisObjectDirect(Guid id)
        {
            if (id == Guid.Empty)
                return;

            RemoveRuntimeAnalysisMeshForUndo(id);
            RefreshAutomaticHelperObjectDisplay();
        }

        /// <summary>
        /// Builds and registers the mesh the way AddAnalysisObject does, but without focusing
        /// Rhino, an undo record, selection or redraw. Returns Guid.Empty when no mesh is built,
        /// which includes Custom mode, or when registration fails.
        /// </summary>
        internal Guid AddRuntimeAnalysisObjectDirect(WindAnalysisObjectMode mode)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null || SimulationDomain.IsDegenerate(RhinoMath.ZeroTolerance) != 0)
                return Guid.Empty;

            var mesh = mode switch
            {
                WindAnalysisObjectMode.PedestrianLevel => CreateDomainAnalysisMesh(doc, SimulationDomain),
                WindAnalysisObjectMode.Horizontal => CreateHorizontalAnalysisMesh(doc),
                WindAnalysisObjectMode.Vertical => CreateVerticalAnalysisMesh(doc),
                _ => null,
            };

            if (mesh is null || mesh.Vertices.Count == 0 || mesh.Faces.Count == 0)
                return Guid.Empty;

            var id = CreateRuntimeAnalysisMeshId();
            string kind = GetRuntimeAnalysisMeshKind(mode);
            double? orientation = GetInitialRuntimeAnalysisMeshOrientation(kind, mesh);
            var added = RegisterRuntimeAnalysisMesh(id, mesh, kind, triggerAnalysis: true, orientationDegrees: orientation);
            return added ? id : Guid.Empty;
        }

        /// <summary>
        /// Test seam: force the conduit's live-simulation-refresh flag.
        /// Never call this from production code.
        /// </summary>
        internal void SetSimulationRefreshActiveForTests(bool active)
        {
            // Does nothing when no conduit exists.
            _conduit?.SetSimulationRefreshActive(active);
        }

        [AiTool("Prompts the user to remove selected surfaces from the current wind analysis in the Rhino viewport. Interactive.")]
        public void RemoveAnalysisObjects()
        {
            ExtensionMethods.RunWithRhinoFocus(() => SyrarixRemoveGeometry.RemoveAnalysis(this));
        }

        /// <summary>Stops the simulation and removes every wind analysis surface.</summary>
        public void ClearAnalysisObjects()
        {
            // The simulation stops before the meshes are cleared, and each mesh drops its display
            // override before it leaves the collection.
            StopSimulation();
            foreach (var mesh in AnalysisMeshes)
                mesh.OverrideDisplayAttributes(false);
            ClearAnalysisMeshes();
        }

        public event System.Action AnalysisObjectsChanged;

        void RaiseAnalysisObjectsChanged()
        {
            AnalysisObjectsChanged?.Invoke();
        }

        /// <summary>
        /// Numbers objects per mode in the order of AnalysisMeshesIds. The ids Horizontal,
        /// Vertical, Horizontal get indices 1, 1 and 2. An elevation is reported only for
        /// PedestrianLevel objects that carry a ground offset.
        /// </summary>
        public IReadOnlyList<WindAnalysisObjectInfo> GetAnalysisObjects()
        {
            var objects = new List<WindAnalysisObjectInfo>();
            var modeCounters = new Dictionary<WindAnalysisObjectMode, int>();
            var doc = RhinoDoc.ActiveDoc;

            foreach (var id in AnalysisMeshesIds)
            {
                var mode = GetAnalysisObjectMode(id);
                // When a mode has no entry yet, TryGetValue leaves 0, so the first object of each
                // mode gets 1.
                modeCounters.TryGetValue(mode, out var modeIndex);
                modeIndex++;
                modeCounters[mode] = modeIndex;
                double? elevation = mode == WindAnalysisObjectMode.PedestrianLevel
                    && TryGetAnalysisObjectGroundElevation(id, out var elevationValue)
                    ? elevationValue
                    : null;
                objects.Add(new WindAnalysisObjectInfo(
                    id,
                    BuildAnalysisObjectName(mode, modeIndex),
                    mode,
                    GetAnalysisObjectVisibility(id, doc),
                    _selectedRuntimeAnalysisMeshIds.Contains(id),
                    elevation));
            }

            return objects;
        }

        /// <summary>
        /// The elevation is the ground offset plus the Z shift of a pending preview transform. An
        /// offset of 1.5 with a pending shift of 2 gives 3.5. Transforms whose id is in the
        /// committed set are not added. Returns false for ids without a runtime state or a ground
        /// offset.
        /// </summary>
        bool TryGetAnalysisObjectGroundElevation(Guid id, out double elevationDocUnits)
        {
            elevationDocUnits = 0.0;
            if (!_runtimeAnalysisMeshes.TryGetValue(id, out var state) || state?.GroundOffset is not double groundOffset)
                return false;

            double elevation = groundOffset;
            if (!_committedDynamicAnalysisTransformIds.Contains(id) &&
                _dynamicAnalysisMeshTransforms.TryGetValue(id, out var dynamicTransform))
            {
                elevation += GetTransformVerticalTranslation(dynamicTransform);
            }

            elevationDocUnits = elevation;
            return true;
        }

        /// <summary>
        /// Always prints a sign and two decimals in the current culture, so -1.5 in meters gives
        /// "-1.50 m" and 0 gives "+0.00 m". A value such as -0.001 prints as "-0.00".
        /// </summary>
        static string FormatElevation(double valueDocUnits)
        {
            var sign = valueDocUnits < 0 ? "-" : "+";
            var magnitude = Math.Abs(valueDocUnits).ToString("#,##0.00", CultureInfo.CurrentCulture);
            var unit = GetDocumentUnitSuffix();
            return string.IsNullOrEmpty(unit) ? sign + magnitude : $"{sign}{magnitude} {unit}";
        }

        internal bool TryGetAnalysisObjectElevationLabel(Guid id, out string label)
        {
            if (TryGetAnalysisObjectGroundElevation(id, out var elevation))
            {
                label = FormatElevation(elevation);
                return true;
            }

            // On failure the label is null, not empty.
            label = null;
            return false;
        }

        /// <summary>
        /// Moves a runtime analysis mesh that carries a ground offset to the given
        /// elevation, expressed in document units.
        /// </summary>
        public void SetAnalysisObjectElevation(Guid id, double elevationDocUnits)
        {
            // Only runtime analysis meshes that carry a ground offset support vertical relocation.
            if (!_runtimeAnalysisMeshes.TryGetValue(id, out var state) || state?.GroundOffset is not double groundOffset)
                return;

            // NaN and infinite inputs are ignored.
            if (!double.IsFinite(elevationDocUnits))
                return;

            // Vertical translation from the current ground offset to the requested elevation.
            double requested = elevationDocUnits - groundOffset;

            // Clamp to the handle's allowed translation range.
            if (TryGetRuntimeAnalysisMeshHandleInfo(id, includePreviewTransform: false, out var handleInfo) && handleInfo.ClampTranslation)
                requested = Math.Clamp(requested, handleInfo.MinimumTranslation, handleInfo.MaximumTranslation);

            // Moves within zero tolerance commit nothing, so no undo record is created for a move
            // that changes nothing.
            if (Math.Abs(requested) <= RhinoMath.ZeroTolerance)
                return;

            // With a ground offset of 1.5 and a request of 4, the shift is 2.5. If the handle
            // clamps to [-1, 2], the shift becomes 2. The move is committed as a transform with an
            // undo record.
            CommitRuntimeAnalysisMeshTransform(id, Transform.Translation(0.0, 0.0, requested), recordUndo: true);
        }

        /// <summary>
        /// Guid.Empty clears the runtime selection. Runtime ids use the runtime selection. Any
        /// other id replaces the document selection with that one object.
        /// </summary>
        public void SelectAnalysisObject(Guid id)
        {
            if (id == Guid.Empty)
            {
                SelectRuntimeAnalysisMesh(Guid.Empty);
                return;
            }

            if (IsRuntimeAnalysisMesh(id))
            {
                SelectRuntimeAnalysisMesh(id);
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc is null)
                return;

            doc.Objects.UnselectAll(false);
            doc.Objects.Select(id, true, true);
            doc.RedrawFast();
        }

        /// <summary>
        /// Runtime meshes use a fast bounding box, and document objects use an accurate one. The
        /// box is padded by 5% of its diagonal, at least the model tolerance: a diagonal of 200
        /// gives a padding of 10.
        /// </summary>
        public void ZoomAnalysisObject(Guid id)
        {
            if (id == Guid.Empty)
                return;

            var doc = RhinoDoc.ActiveDoc;
            if (doc is null)
                return;

            BoundingBox bounds = BoundingBox.Empty;
            if (_runtimeAnalysisMeshes.TryGetValue(id, out var state) && state?.Mesh is { } runtimeMesh)
                bounds = runtimeMesh.GetBoundingBox(accurate: false);
            else
            {
                var obj = doc.Objects.FindId(id);
                bounds = obj?.Geometry?.GetBoundingBox(accurate: true) ?? BoundingBox.Empty;
            }

            if (!bounds.IsValid)
                return;

            double pad = Math.Max(doc.ModelAbsoluteTolerance, bounds.Diagonal.Length * 0.05);
            if (pad > 0.0 && RhinoMath.IsValidDouble(pad))
                bounds.Inflate(pad);

            doc.Views.ActiveView?.ActiveViewport.ZoomBoundingBox(bounds);
            doc.RedrawFast();
        }

        /// <summary>
        /// For a runtime mesh the state flag is updated. Hiding it drops its selection and hover,
        /// and a document-backed mesh also shows or hides its document object. Any other id must
        /// exist in the document and is shown or hidden directly, followed by a full redraw.
        /// </summary>
        public void SetAnalysisObjectVisibility(Guid id, bool visible)
        {
            if (id == Guid.Empty)
                return;

            if (_runtimeAnalysisMeshes.TryGetValue(id, out var state) && state is not null)
            {
                state.IsVisible = visible;
                if (!visible && _selectedRuntimeAnalysisMeshIds.Contains(id))
                    SelectRuntimeAnalysisMesh(Guid.Empty);
                if (!visible)
                    SyrarixData.RuntimeAnalysisMeshHandleConduit?.ClearHoverFor(id, true);
                if (state.DocumentBacked)
                {
                    var doc = RhinoDoc.ActiveDoc;
                    if (visible)
                        doc?.Objects.Show(id, true);
                    else
                        doc?.Objects.Hide(id, true);
                }
                RefreshAnalysisObjectVisibilityEffects();
                return;
            }

            var documentObject = RhinoDoc.ActiveDoc?.Objects.FindId(id);
            if (documentObject is null)
                return;

            if (visible)
                RhinoDoc.ActiveDoc.Objects.Show(id, true);
            else
                RhinoDoc.ActiveDoc.Objects.Hide(id, true);

            RefreshAnalysisObjectVisibilityEffects();
            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        /// <summary>
        /// The deleted ids and the refresh decision are taken before removal. When a refresh is
        /// due, Remove skips its own analysis trigger, and one TriggerAnalysis carrying the deleted
        /// ids takes its place.
        /// </summary>
        public void DeleteAnalysisObject(Guid id)
        {
            if (id == Guid.Empty || !AnalysisMeshesContainsKey(id))
                return;

            var deletedIds = GetRuntimeAnalysisDeletedObjectIds(id);
            bool emitRefresh = RemoveRuntimeAnalysisSourceContext(id);

            if (_selectedRuntimeAnalysisMeshIds.Contains(id))
                SelectRuntimeAnalysisMesh(Guid.Empty);

            GetAnalysisMesh(id)?.OverrideDisplayAttributes(false);
            // Membership is checked again because the steps above ran between this point and the
            // first check.
            if (AnalysisMeshesContainsKey(id))
                Remove(id, triggerAnalysis: !emitRefresh);

            if (emitRefresh)
            {
                TriggerAnalysis(new ObjectManagementEventArgs
                {
                    AnalysisMeshChanged = true,
                    BaseMeshChanged = true,
                    DeletedObjectIds = deletedIds,
                });
            }
        }

        [AiTool("Prompts the user to select particle emitter curves for wind streamlines in the Rhino viewport. Interactive.")]
        public void SelectEmitterObjects()
        {
            ExtensionMethods.RunWithRhinoFocus(() => SyrarixAddEmitter.Execute(this, false));
        }
        [AiTool("Prompts the user to add particle emitter curves to the current wind streamlines in the Rhino viewport. Interactive.")]
        public void AddEmitterObjects()
        {
            ExtensionMethods.RunWithRhinoFocus(() => SyrarixAddEmitter.Execute(this, true));
        }
        [AiTool("Prompts the user to remove selected particle emitter curves from the current wind streamlines in the Rhino viewport. Interactive.")]
        public void RemoveEmitterObjects()
        {
            ExtensionMethods.RunWithRhinoFocus(() => SyrarixRemoveGeometry.RemoveEmitters(this));
        }
        public void ClearEmitterObjects()
        {
            ClearEmitters();
        }
        /// <summary>
        /// Yields lazily from _emitterIds, so the collection is read while the caller enumerates.
        /// </summary>
        public override IEnumerable<Guid> GetEmitterIds()
        {
            foreach (var streamline in _emitterIds)
                yield return streamline;
        }

        /// <summary>
        /// Membership is decided by _emitterRects, not by _emitterIds.
        /// </summary>
        public override bool ContainsEmitter(Guid id)
        {
            return _emitterRects.ContainsKey(id);
        }

        /// <summary>
        /// The non-short-circuit | makes both collections remove the id even when the first removal
        /// succeeds. The result is false only when neither one held it.
        /// </summary>
        public override bool RemoveEmitter(Guid id)
        {
            if (!(_emitterRects.Remove(id) | _emitterIds.Remove(id)))
                return false;

            SyncPrimaryEmitterState();
            // When the last emitter is gone, the rotation baseline is reset, and in streamlines
            // mode a selection is ensured.
            if (_emitterIds.Count == 0)
            {
                SyncEmitterRotationBaseline();
                if (StreamlinesMode.Active)
                    EnsureEmitterSelection();
            }
            RefreshAutomaticHelperObjectDisplay();
            return true;
        }

        public void SelectStatisticsArea() {}
        public void ClearStatisticsSelection() {}
    }
}
