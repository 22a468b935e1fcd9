/*
 * Builds, persists and displays the wind analysis helper meshes. The meshes are flat or vertical
 * grid planes, a terrain-draped disk and a managed polar disk, and each generated mesh gets a
 * target edge length derived from model units and the simulation radius. CreateDomainAnalysisMesh
 * tries the terrain-draped disk first and falls back to a flat square, and each generated mesh is
 * checked for finite, bounded coordinates and disk coverage before use. Runtime meshes in
 * `_runtimeAnalysisMeshes` go to a JSON string, and the pending JSON is parsed back exactly once
 * on restore. Helper objects tagged "auto" in the document are found by user string, moved to one
 * layer and handed to the conduit, which hides or shows them according to the Toggle,
 * MicroclimateToggle and StreamlinesMode states.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using syrarix.Core.Geometry;
using syrarix.Data.Interfaces;
using syrarix.Utils;
using Newtonsoft.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Runtime;

namespace syrarix
{
    // ==============================================================================
    // WindManager (Manager Class)
    // ==============================================================================
    internal partial class WindManager : AnalysisManager, IWindManager
    {
        /// <summary>
        /// Returns the distinct ids of document objects tagged as domain analysis meshes, or an
        /// empty list when there is no document or no match; never returns null.
        /// </summary>
        private List<Guid> GetLegacyDomainAnalysisMeshIds(RhinoDoc doc)
        {
            List<Guid> ids = new List<Guid>();
            if (doc == null)
            {
                return ids;
            }

            // Legacy helper meshes are found by their user-string tag, in any letter case.
            RhinoObject[] objects = doc.Objects.FindByUserString(
                DomainAnalysisMeshUserStringKey,
                "auto",
                caseSensitive: false);
            if (objects == null)
            {
                return ids;
            }

            // The search result may repeat an object, so the set keeps each id once while the list
            // keeps the search order.
            HashSet<Guid> seen = new HashSet<Guid>();
            foreach (RhinoObject rhinoObject in objects)
            {
                if (rhinoObject != null && seen.Add(rhinoObject.Id))
                {
                    ids.Add(rhinoObject.Id);
                }
            }

            return ids;
        }

        /// <summary>
        /// An id counts when it is either a registered runtime mesh or a document object carrying
        /// the "auto" tag.
        /// </summary>
        private bool IsDomainAnalysisMeshId(RhinoDoc doc, Guid objectId)
        {
            return IsRuntimeDomainAnalysisMesh(objectId) || IsDomainAnalysisMesh(doc, objectId);
        }

        /// <summary>
        /// Compares the tag value exactly, so "AUTO" fails here even though
        /// GetLegacyDomainAnalysisMeshIds finds it with its case-insensitive search; a null
        /// document or missing object gives false.
        /// </summary>
        private static bool IsDomainAnalysisMesh(RhinoDoc doc, Guid objectId)
        {
            RhinoObject rhinoObject = doc?.Objects.FindId(objectId);
            return rhinoObject?.Attributes.GetUserString(DomainAnalysisMeshUserStringKey) == "auto";
        }

        /// <summary>
        /// Returns an empty string when there is nothing to persist, so callers can treat empty as
        /// "no runtime meshes".
        /// </summary>
        private string SerializeRuntimeAnalysisMeshes()
        {
            if (_runtimeAnalysisMeshes.Count == 0)
            {
                return string.Empty;
            }

            // User data, render meshes and analysis meshes are left out of each mesh's JSON, so
            // only the geometry is stored.
            SerializationOptions options = new SerializationOptions
            {
                WriteUserData = false,
                WriteRenderMeshes = false,
                WriteAnalysisMeshes = false
            };

            List<RuntimeAnalysisMeshPersistedRecord> persistedMeshes = new List<RuntimeAnalysisMeshPersistedRecord>(_runtimeAnalysisMeshes.Count);
            foreach (RuntimeAnalysisMeshState state in _runtimeAnalysisMeshes.Values)
            {
                // For document-backed meshes this reads the live document object, so later edits
                // to that object are what gets saved.
                Mesh snapshot = GetRuntimeAnalysisMeshSnapshot(state);
                // Meshes without vertices or faces are skipped, so a dictionary that holds only
                // such meshes still serializes to an empty string.
                if (snapshot == null || snapshot.Vertices.Count == 0 || snapshot.Faces.Count == 0)
                {
                    continue;
                }

                persistedMeshes.Add(new RuntimeAnalysisMeshPersistedRecord
                {
                    Id = state.Id,
                    SourceObjectId = state.SourceObjectId,
                    Kind = state.Kind,
                    IsVisible = state.IsVisible,
                    OrientationDegrees = state.OrientationDegrees,
                    MeshJson = snapshot.ToJSON(options),
                    DocumentBacked = state.DocumentBacked,
                    GroundOffset = state.GroundOffset
                });
            }

            return persistedMeshes.Count == 0
                ? string.Empty
                : JsonConvert.SerializeObject(persistedMeshes, Formatting.None);
        }

        private void RestoreRuntimeAnalysisMeshesFromPersistedState()
        {
            // Restore works only from `_pendingRuntimeAnalysisMeshesJson`; a null or blank value
            // means there is nothing queued.
            if (string.IsNullOrWhiteSpace(_pendingRuntimeAnalysisMeshesJson))
            {
                return;
            }

            List<RuntimeAnalysisMeshPersistedRecord> persistedMeshes;
            try
            {
                persistedMeshes = JsonConvert.DeserializeObject<List<RuntimeAnalysisMeshPersistedRecord>>(_pendingRuntimeAnalysisMeshesJson);
            }
            catch
            {
                // A malformed payload is dropped rather than retried, so a bad string can't
                // trigger a parse failure again on every call.
                _pendingRuntimeAnalysisMeshesJson = null;
                return;
            }

            // Cleared before any registration, so each pending payload is applied at most once
            // even if registering throws later.
            _pendingRuntimeAnalysisMeshesJson = null;
            if (persistedMeshes == null || persistedMeshes.Count == 0)
            {
                return;
            }

            foreach (RuntimeAnalysisMeshPersistedRecord record in persistedMeshes)
            {
                // Skips null records, empty ids, missing mesh JSON and ids already registered, so
                // restoring twice never duplicates a mesh.
                if (record == null || record.Id == Guid.Empty || string.IsNullOrWhiteSpace(record.MeshJson) || AnalysisMeshesContainsKey(record.Id))
                {
                    continue;
                }

                Mesh mesh = null;
                try
                {
                    // A record whose JSON fails to parse, or parses to something other than a
                    // Mesh, is skipped without stopping the other records.
                    mesh = CommonObject.FromJSON(record.MeshJson) as Mesh;
                }
                catch
                {
                    mesh = null;
                }

                if (mesh == null || mesh.Vertices.Count == 0 || mesh.Faces.Count == 0)
                {
                    continue;
                }

                // Records saved without a kind are treated as terrain-offset domain meshes.
                string kind = string.IsNullOrWhiteSpace(record.Kind) ? RuntimeAnalysisMeshKindDomainTerrainOffset : record.Kind;
                bool documentBacked = record.DocumentBacked;
                // A custom mesh whose source id equals its own id and that still exists in the
                // active document is promoted to document-backed even if the record said
                // otherwise.
                if (!documentBacked &&
                    string.Equals(kind, RuntimeAnalysisMeshKindCustom, StringComparison.Ordinal) &&
                    record.SourceObjectId == record.Id &&
                    RhinoDoc.ActiveDoc?.Objects.FindId(record.Id) != null)
                {
                    documentBacked = true;
                }

                // If document-backed registration returns false, control falls through and the
                // mesh is registered as a plain runtime mesh from its stored copy.
                if (documentBacked && RegisterDocumentBackedRuntimeAnalysisMesh(
                    record.Id,
                    mesh,
                    kind,
                    triggerAnalysis: false,
                    orientationDegrees: record.OrientationDegrees,
                    isVisible: record.IsVisible))
                {
                    continue;
                }

                // Analysis is not triggered per record, so restoring many meshes doesn't start
                // many analyses; source id and ground offset are passed only on this path.
                RegisterRuntimeAnalysisMesh(
                    record.Id,
                    mesh,
                    kind,
                    triggerAnalysis: false,
                    orientationDegrees: record.OrientationDegrees,
                    isVisible: record.IsVisible,
                    sourceObjectId: record.SourceObjectId,
                    groundOffset: record.GroundOffset);
            }
        }

        /// <summary>
        /// Returns the mesh to persist or display; for a document-backed state, a copy of the live
        /// document mesh also replaces `state.Mesh`, keeping the cached copy current.
        /// </summary>
        private Mesh GetRuntimeAnalysisMeshSnapshot(RuntimeAnalysisMeshState state)
        {
            if (state == null)
            {
                return null;
            }

            if (state.DocumentBacked)
            {
                // If the document object is gone or yields no mesh, the last cached `state.Mesh`
                // is returned instead.
                Mesh liveMesh = CreateRuntimeAnalysisMeshFromRhinoObject(RhinoDoc.ActiveDoc?.Objects.FindId(state.Id));
                if (liveMesh != null)
                {
                    state.Mesh = liveMesh.DuplicateMesh();
                    return liveMesh;
                }
            }

            return state.Mesh;
        }

        /// <summary>
        /// Returns the visibility in effect before the call. With runtime meshes registered that is
        /// the stored flag; otherwise it is the visibility of the first legacy document mesh found,
        /// and with neither it is the stored flag.
        /// </summary>
        public bool SetDomainAnalysisMeshVisible(bool visible)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            bool previous = _runtimeDomainAnalysisMeshVisible;
            bool hasPrevious = _runtimeAnalysisMeshes.Count > 0;
            // The flag is stored first, so the conduit update at the end sees the new value even
            // when no document is open.
            _runtimeDomainAnalysisMeshVisible = visible;
            if (doc != null)
            {
                List<Guid> legacyIds = GetLegacyDomainAnalysisMeshIds(doc);
                foreach (Guid id in legacyIds)
                {
                    RhinoObject rhinoObject = doc.Objects.FindId(id);
                    if (rhinoObject != null)
                    {
                        // Only the first existing legacy object supplies the previous value; the
                        // rest are just shown or hidden.
                        if (!hasPrevious)
                        {
                            previous = rhinoObject.Visible;
                            hasPrevious = true;
                        }
                        if (visible)
                        {
                            doc.Objects.Show(id, true);
                        }
                        else
                        {
                            doc.Objects.Hide(id, true);
                        }
                    }
                }
            }

            // Runtime meshes are drawn by the conduit rather than stored as document objects, so
            // it must be refreshed for them to change visibility.
            UpdateConduitAnalysisMeshes();
            return previous;
        }

        /// <summary>
        /// Like IsDomainAnalysisMesh, this needs the tag to equal "auto" exactly and gives false
        /// for a null document or missing object.
        /// </summary>
        private static bool IsAutomaticEmitter(RhinoDoc doc, Guid objectId)
        {
            RhinoObject rhinoObject = doc?.Objects.FindId(objectId);
            return rhinoObject?.Attributes.GetUserString(AutomaticEmitterUserStringKey) == "auto";
        }

        /// <summary>
        /// Sends the current helper ids and show flags to the conduit; does nothing without a
        /// conduit, and with no active document clears both lists and hides both groups.
        /// </summary>
        internal void RefreshAutomaticHelperObjectDisplay()
        {
            if (_conduit == null)
            {
                return;
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                _conduit.SetAutomaticHelperObjects(Array.Empty<Guid>(), Array.Empty<Guid>(), false, false);
                return;
            }

            List<Guid> automaticAnalysisIds = GetLegacyDomainAnalysisMeshIds(doc);
            List<Guid> automaticEmitterIds = GetAutomaticEmitterIds(doc);
            bool showAutomaticAnalysis = ShouldShowAutomaticAnalysisObjects();
            bool showAutomaticEmitters = ShouldShowAutomaticEmitterObjects();
            WindDiagnostics.Log(
                "WindManager.HelperDisplay",
                $"autoAnalysis={automaticAnalysisIds.Count}; autoEmitters={automaticEmitterIds.Count}; showAnalysis={showAutomaticAnalysis}; showEmitters={showAutomaticEmitters}; conduitEnabled={_conduit.Enabled}");
            // Layer assignment is skipped when there are no helpers, so no layer is created in
            // documents without them.
            if (automaticAnalysisIds.Count > 0 || automaticEmitterIds.Count > 0)
            {
                AssignAutomaticHelperObjectsToLayer(doc, automaticAnalysisIds, automaticEmitterIds);
            }
            _conduit.SetAutomaticHelperObjects(
                automaticAnalysisIds,
                automaticEmitterIds,
                showAutomaticAnalysis,
                showAutomaticEmitters);

            // The conduit is switched on when it must hide helpers, but this method never switches
            // it off.
            if (_conduit.HasHiddenAutomaticHelperObjects)
            {
                _conduit.Enabled = true;
            }
        }

        /// <summary>
        /// Analysis helpers show when wind or microclimate analysis is on and streamlines mode is
        /// off; e.g. wind on, microclimate off, streamlines off gives true.
        /// </summary>
        private bool ShouldShowAutomaticAnalysisObjects()
        {
            return (Toggle.Active || MicroclimateToggle.Active) && !StreamlinesMode.Active;
        }

        /// <summary>
        /// Emitters show only for wind analysis in streamlines mode without microclimate; e.g. wind
        /// on, streamlines on, microclimate on gives false. The two flags are never both true.
        /// </summary>
        private bool ShouldShowAutomaticEmitterObjects()
        {
            return Toggle.Active && StreamlinesMode.Active && !MicroclimateToggle.Active;
        }

        /// <summary>
        /// Requires a non-null document: `doc.Objects` is read directly below. Tracked emitter ids
        /// come first in their stored order, then tagged document objects not already listed.
        /// </summary>
        private List<Guid> GetAutomaticEmitterIds(RhinoDoc doc)
        {
            List<Guid> ids = new List<Guid>();
            HashSet<Guid> seen = new HashSet<Guid>();
            foreach (Guid id in _emitterIds)
            {
                // Every non-empty tracked id enters `seen` even when its tag check fails, so the
                // document search below won't add that id again.
                if (id != Guid.Empty && seen.Add(id) && IsAutomaticEmitter(doc, id))
                {
                    ids.Add(id);
                }
            }

            RhinoObject[] objects = doc.Objects.FindByUserString(
                AutomaticEmitterUserStringKey,
                "auto",
                caseSensitive: false);
            if (objects != null)
            {
                foreach (RhinoObject rhinoObject in objects)
                {
                    if (rhinoObject != null && seen.Add(rhinoObject.Id))
                    {
                        ids.Add(rhinoObject.Id);
                    }
                }
            }

            return ids;
        }

        /// <summary>
        /// Moves every analysis helper and emitter onto one shared layer, created with a white
        /// colour if it isn't there yet.
        /// </summary>
        private static void AssignAutomaticHelperObjectsToLayer(
            RhinoDoc doc,
            IEnumerable<Guid> automaticAnalysisIds,
            IEnumerable<Guid> automaticEmitterIds)
        {
            Layer layer = SyrarixLayers.EnsureLayer(
                doc,
                "syrarix::Analysis::Wind::Simulation Objects",
                Color.White);
            foreach (Guid id in automaticAnalysisIds)
            {
                AssignObjectToLayer(doc, id, layer.Index);
            }
            foreach (Guid id in automaticEmitterIds)
            {
                AssignObjectToLayer(doc, id, layer.Index);
            }
        }

        /// <summary>
        /// Objects that are missing or already on the layer are skipped, so repeated refreshes make
        /// no redundant attribute changes.
        /// </summary>
        private static void AssignObjectToLayer(RhinoDoc doc, Guid objectId, int layerIndex)
        {
            if (objectId == Guid.Empty)
            {
                return;
            }

            RhinoObject rhinoObject = doc.Objects.FindId(objectId);
            if (rhinoObject == null || rhinoObject.Attributes.LayerIndex == layerIndex)
            {
                return;
            }

            // Attributes are changed on a duplicate and written back with ModifyAttributes, which
            // applies the change to the document object; quiet suppresses messages.
            ObjectAttributes attributes = rhinoObject.Attributes.Duplicate();
            attributes.LayerIndex = layerIndex;
            doc.Objects.ModifyAttributes(objectId, attributes, quiet: true);
        }

        /// <summary>
        /// Builds a horizontal square grid of side 2 × radius at the mid-height of the simulation
        /// cylinder; e.g. minZ 0 and maxZ 40 place it at z 20. Returns null when there is no
        /// cylinder.
        /// </summary>
        private Mesh CreateHorizontalAnalysisMesh(RhinoDoc doc)
        {
            if (!TryGetSimulationCylinder(out Point3d center, out double radius, out double minZ, out double maxZ))
            {
                return null;
            }

            double z = (minZ + maxZ) * 0.5;
            float targetEdge = GetGeneratedAnalysisMeshTargetEdge(doc, radius);
            return CreateFlatDomainAnalysisRectangle(center, radius, targetEdge, z);
        }

        /// <summary>
        /// Builds a vertical section through the cylinder centre, 2 × radius wide along the
        /// horizontal direction set by AnalysisMeshRotation.
        /// </summary>
        private Mesh CreateVerticalAnalysisMesh(RhinoDoc doc)
        {
            if (!TryGetSimulationCylinder(out Point3d center, out double radius, out double minZ, out double maxZ))
            {
                return null;
            }

            double planeHeight = maxZ - minZ;
            // A flat or zero-radius cylinder gives no section, since the grid needs positive width
            // and height.
            if (radius <= RhinoMath.ZeroTolerance || planeHeight <= RhinoMath.ZeroTolerance)
            {
                return null;
            }

            // The angle is measured from +Y towards +X: 0° gives direction (0,1,0) and 90° gives
            // (1,0,0).
            double radians = RhinoMath.ToRadians(AnalysisMeshRotation.CurrentValue);
            Vector3d direction = new Vector3d(
                Math.Sin(radians),
                Math.Cos(radians),
                0.0);
            if (!direction.Unitize())
            {
                direction = Vector3d.XAxis;
            }

            double sectionHeight;
            double sectionCenterZ;
            GetVerticalSectionSpan(doc, minZ, maxZ, out sectionHeight, out sectionCenterZ);

            // sectionCenterZ is the vertical centre of the section, because CreatePlanarGridMesh centres
            // its grid on the origin. The section is 2 × radius wide and sectionHeight tall.
            Point3d origin = new Point3d(center.X, center.Y, sectionCenterZ);
            float targetEdge = GetGeneratedAnalysisMeshTargetEdge(doc, radius);
            return CreatePlanarGridMesh(
                origin,
                direction,
                radius * 2.0,
                Vector3d.ZAxis,
                sectionHeight,
                targetEdge);
        }

        /// <summary>
        /// Aims for 5 m edges in model units but never coarser than radius / 4. E.g. in millimetres
        /// the target is 5000; with radius 8000 the cap is 2000, so 2000 is returned.
        /// </summary>
        private static float GetGeneratedAnalysisMeshTargetEdge(RhinoDoc doc, double radius)
        {
            double meterScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            double targetEdge = 5.0 * meterScale;
            if (!(targetEdge > 0.0) || double.IsNaN(targetEdge) || double.IsInfinity(targetEdge))
            {
                // Used only if the unit scale gives a non-positive or non-finite length; then the
                // mesh falls back to about 32 edges per radius.
                targetEdge = Math.Max(radius / 32.0, RhinoMath.ZeroTolerance);
            }

            double coarseLimit = Math.Max(radius / 4.0, RhinoMath.ZeroTolerance);
            if (targetEdge > coarseLimit)
            {
                targetEdge = coarseLimit;
            }

            // The result is cast to float because the grid and disk builders take a float edge.
            return (float)Math.Max(targetEdge, RhinoMath.ZeroTolerance);
        }

        /// <summary>
        /// Builds a rectangular quad grid centred on `center`, spanning width along xAxis and
        /// height along yAxis. Returns null for an invalid centre, non-positive sizes or edge, or
        /// axes that can't be unitized.
        /// </summary>
        private static Mesh CreatePlanarGridMesh(
            Point3d center,
            Vector3d xAxis,
            double width,
            Vector3d yAxis,
            double height,
            float targetEdge)
        {
            if (!center.IsValid ||
                width <= RhinoMath.ZeroTolerance ||
                height <= RhinoMath.ZeroTolerance ||
                targetEdge <= 0.0f)
            {
                return null;
            }

            if (!xAxis.Unitize() || !yAxis.Unitize())
            {
                return null;
            }

            // Cells are at most targetEdge long and can be shorter: width 20 with edge 6 gives
            // ceil(3.33) = 4 segments of 5.
            int xSegments = Math.Max(
                1,
                (int)Math.Ceiling(width / targetEdge));
            int ySegments = Math.Max(
                1,
                (int)Math.Ceiling(height / targetEdge));

            Mesh mesh = new Mesh();

            // Vertices are laid out row by row, (xSegments + 1) per row, with u and v running from
            // -0.5 to 0.5 so the grid is centred on `center`.
            for (int j = 0; j <= ySegments; j++)
            {
                double v = (double)j / ySegments - 0.5;
                for (int i = 0; i <= xSegments; i++)
                {
                    double u = (double)i / xSegments - 0.5;

                    Point3d point =
                        center + xAxis * (u * width) + yAxis * (v * height);

                    mesh.Vertices.Add(point);
                }
            }

            int vertexCountU = xSegments + 1;

            for (int j = 0; j < ySegments; j++)
            {
                for (int i = 0; i < xSegments; i++)
                {
                    // For cell (i, j), a is its lower-left vertex; with 5 vertices per row, cell
                    // (0,0) is the quad 0, 1, 6, 5. That order runs counter-clockwise seen from
                    // the xAxis × yAxis side, so horizontal grids face +Z.
                    int a = j * vertexCountU + i;
                    int b = a + 1;
                    int c = a + vertexCountU + 1;
                    int d = a + vertexCountU;

                    mesh.Faces.AddFace(a, b, c, d);
                }
            }

            mesh.Normals.ComputeNormals();
            mesh.Compact();

            return mesh;
        }

        /// <summary>
        /// Builds the domain analysis mesh over the footprint of `domain`: a terrain-draped disk
        /// when that succeeds, else a flat square at the cylinder's minZ plus the ground offset.
        /// Returns null for a degenerate footprint or cylinder.
        /// </summary>
        private Mesh CreateDomainAnalysisMesh(RhinoDoc doc, BoundingBox domain)
        {
            double width = domain.Max.X - domain.Min.X;
            double depth = domain.Max.Y - domain.Min.Y;
            if (width <= RhinoMath.ZeroTolerance || depth <= RhinoMath.ZeroTolerance)
            {
                WindDiagnostics.Log(
                    "WindManager.CreateDomainMesh",
                    $"invalid footprint; width={WindDiagnostics.FormatDouble(width)}; depth={WindDiagnostics.FormatDouble(depth)}; domain={WindDiagnostics.FormatBoundingBox(domain)}");
                return null;
            }

            if (!TryGetDomainCylinder(domain, out Point3d center, out double radius, out double minZ, out double maxZ) || radius <= RhinoMath.ZeroTolerance)
            {
                WindDiagnostics.Log(
                    "WindManager.CreateDomainMesh",
                    $"invalid cylinder; radius={WindDiagnostics.FormatDouble(radius)}; domain={WindDiagnostics.FormatBoundingBox(domain)}");
                return null;
            }

            double offset = GetDomainAnalysisMeshOffset(doc);
            double meterScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            double windResolutionMeters = Resolution != null ? Resolution.CurrentValue : 0.0;
            // The edge is three times the wind resolution in metres, or 5 m when no positive
            // resolution is set, then scaled to model units; e.g. resolution 2 in a millimetre
            // model gives 6000.
            float targetEdge = (float)((windResolutionMeters > 0.0 ? windResolutionMeters * 3.0 : 5.0) * meterScale);
            if (!(targetEdge > 0.0f) || float.IsNaN(targetEdge) || float.IsInfinity(targetEdge))
            {
                // Used only for a non-positive or non-finite edge; this fallback uses radius / 64,
                // finer than the generated grid's radius / 32.
                targetEdge = (float)Math.Max(radius / 64.0, RhinoMath.ZeroTolerance);
            }

            // Caps the edge at radius / 4; e.g. radius 20000 with edge 6000 leaves 6000, while
            // radius 8000 cuts it to 2000.
            float maximumGeneratedEdge = (float)Math.Max(radius / 4.0, RhinoMath.ZeroTolerance);
            if (targetEdge > maximumGeneratedEdge)
            {
                targetEdge = maximumGeneratedEdge;
            }

            WindDiagnostics.Log(
                "WindManager.CreateDomainMesh",
                $"center=({WindDiagnostics.FormatDouble(center.X)},{WindDiagnostics.FormatDouble(center.Y)},{WindDiagnostics.FormatDouble(center.Z)}); radius={WindDiagnostics.FormatDouble(radius)}; minZ={WindDiagnostics.FormatDouble(minZ)}; offset={WindDiagnostics.FormatDouble(offset)}; targetEdge={WindDiagnostics.FormatDouble(targetEdge)}; windResM={WindDiagnostics.FormatDouble(windResolutionMeters)}; domain={WindDiagnostics.FormatBoundingBox(domain)}");

            // A null result from the terrain path, including a failed coverage or height check,
            // sends control to the flat rectangle below.
            Mesh terrain = CreateTerrainFollowingDomainAnalysisMesh(
                doc,
                domain,
                center,
                radius,
                targetEdge,
                offset);
            if (terrain != null)
            {
                WindDiagnostics.Log("WindManager.CreateDomainMesh", "using terrain mesh; " + WindDiagnostics.FormatMesh(terrain));
                return terrain;
            }

            // The fallback square lies at minZ + offset, the same offset the draped disk keeps
            // above the terrain.
            Mesh flat = CreateFlatDomainAnalysisRectangle(
                center,
                radius,
                targetEdge,
                minZ + offset);
            WindDiagnostics.Log("WindManager.CreateDomainMesh", "using flat world-aligned rectangle; " + WindDiagnostics.FormatMesh(flat));
            return flat;
        }

        /// <summary>
        /// Converts a native disk mesh to a Rhino mesh and returns null when it is missing, empty
        /// or has any unreasonable vertex coordinate, so callers only see usable meshes.
        /// </summary>
        private static Mesh DiskCoreToRhinoMesh(CoreMesh diskCore)
        {
            if (diskCore == null)
            {
                return null;
            }

            Mesh mesh = diskCore.ToRhinoMesh(false);
            if (mesh == null || mesh.Vertices.Count == 0 || mesh.Faces.Count == 0)
            {
                return null;
            }

            if (HasInvalidGeneratedMeshCoordinates(mesh, out string rejectReason))
            {
                WindDiagnostics.Log(
                    "WindManager.DiskCoreToRhinoMesh",
                    "rejected generated mesh; " + rejectReason + "; " + WindDiagnostics.FormatMesh(mesh));
                return null;
            }

            // Normals are computed only after validation, so rejected meshes are never finished.
            mesh.Normals.ComputeNormals();
            mesh.Compact();

            return mesh;
        }

        /// <summary>
        /// Returns true with a reason naming the first bad vertex, or true with "mesh=null" for a
        /// null mesh; reason stays empty when every vertex passes.
        /// </summary>
        private static bool HasInvalidGeneratedMeshCoordinates(Mesh mesh, out string reason)
        {
            reason = string.Empty;
            if (mesh == null)
            {
                reason = "mesh=null";
                return true;
            }

            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                Point3f point = mesh.Vertices[i];
                if (!IsReasonableGeneratedCoordinate(point.X) ||
                    !IsReasonableGeneratedCoordinate(point.Y) ||
                    !IsReasonableGeneratedCoordinate(point.Z))
                {
                    reason =
                        $"vertex[{i}]=({WindDiagnostics.FormatDouble(point.X)},{WindDiagnostics.FormatDouble(point.Y)},{WindDiagnostics.FormatDouble(point.Z)})";
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A coordinate passes when it is finite and its magnitude is at most
        /// MaxReasonableGeneratedMeshCoordinate.
        /// </summary>
        private static bool IsReasonableGeneratedCoordinate(double value)
        {
            return !double.IsNaN(value) &&
                !double.IsInfinity(value) &&
                Math.Abs(value) <= MaxReasonableGeneratedMeshCoordinate;
        }

        /// <summary>
        /// Converts the metre offset to model units; if that gives a non-finite or non-positive
        /// value, the metre value is used unscaled.
        /// </summary>
        private static double GetDomainAnalysisMeshOffset(RhinoDoc doc)
        {
            double offset = DomainAnalysisMeshOffsetMeters * RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            if (double.IsNaN(offset) || double.IsInfinity(offset) || offset <= RhinoMath.ZeroTolerance)
            {
                offset = DomainAnalysisMeshOffsetMeters;
            }

            return offset;
        }

        /// <summary>
        /// An explicit offset always wins; with none, only terrain-offset meshes get the default
        /// document offset and every other kind gets null.
        /// </summary>
        private static double? ResolveRuntimeAnalysisMeshGroundOffset(string kind, double? provided)
        {
            if (provided.HasValue)
            {
                return provided;
            }

            if (!string.Equals(kind, RuntimeAnalysisMeshKindDomainTerrainOffset, StringComparison.Ordinal))
            {
                return null;
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // With no active document the unscaled metre constant is used, since there are no
            // model units to convert to.
            return doc != null ? GetDomainAnalysisMeshOffset(doc) : DomainAnalysisMeshOffsetMeters;
        }

        /// <summary>
        /// Returns the Z of the world origin after the transform, i.e. its vertical translation;
        /// e.g. a move by (1, 2, 3) gives 3. Identity and Unset give 0.
        /// </summary>
        private static double GetTransformVerticalTranslation(Transform transform)
        {
            if (transform == Transform.Identity || transform == Transform.Unset)
            {
                return 0.0;
            }

            Point3d origin = Point3d.Origin;
            origin.Transform(transform);
            return origin.Z;
        }

        /// <summary>
        /// True when the transform has an identity rotation/scale block, bottom row (0, 0, 0, 1)
        /// and any translation, within 1e-12 per entry.
        /// </summary>
        private static bool IsTranslationOnly(Transform t)
        {
            if (t == Transform.Identity) return true;
            // Check that the 3x3 rotation/scale block is identity and 
            // only the translation column (M03, M13, M23) has values.
            const double tol = 1e-12;
            return Math.Abs(t.M00 - 1.0) < tol &&
                   Math.Abs(t.M01) < tol &&
                   Math.Abs(t.M02) < tol &&
                   Math.Abs(t.M10) < tol &&
                   Math.Abs(t.M11 - 1.0) < tol &&
                   Math.Abs(t.M12) < tol &&
                   Math.Abs(t.M20) < tol &&
                   Math.Abs(t.M21) < tol &&
                   Math.Abs(t.M22 - 1.0) < tol &&
                   Math.Abs(t.M30) < tol &&
                   Math.Abs(t.M31) < tol &&
                   Math.Abs(t.M32) < tol &&
                   Math.Abs(t.M33 - 1.0) < tol;
        }

        /// <summary>
        /// Builds a world-aligned square grid of side 2 × radius at height z, after rejecting
        /// invalid centre, radius, edge or height.
        /// </summary>
        private static Mesh CreateFlatDomainAnalysisRectangle(
            Point3d center,
            double radius,
            float targetEdge,
            double z)
        {
            if (!center.IsValid ||
                radius <= RhinoMath.ZeroTolerance ||
                targetEdge <= 0.0f ||
                float.IsNaN(targetEdge) ||
                float.IsInfinity(targetEdge) ||
                double.IsNaN(z) ||
                double.IsInfinity(z))
            {
                return null;
            }

            return CreatePlanarGridMesh(
                new Point3d(center.X, center.Y, z),
                Vector3d.XAxis,
                radius * 2.0,
                Vector3d.YAxis,
                radius * 2.0,
                targetEdge);
        }

        /// <summary>
        /// Builds a flat disk at height z, first with the native disk builder and, if that yields
        /// nothing usable or throws, with the managed polar mesh below.
        /// </summary>
        private static Mesh CreateFlatDomainAnalysisMesh(
            Point3d center,
            double radius,
            float targetEdge,
            double z)
        {
            if (!center.IsValid ||
                radius <= RhinoMath.ZeroTolerance ||
                targetEdge <= 0.0f ||
                float.IsNaN(targetEdge) ||
                float.IsInfinity(targetEdge) ||
                double.IsNaN(z) ||
                double.IsInfinity(z))
            {
                WindDiagnostics.Log(
                    "WindManager.CreateFlatMesh",
                    $"invalid inputs; centerValid={center.IsValid}; radius={WindDiagnostics.FormatDouble(radius)}; targetEdge={WindDiagnostics.FormatDouble(targetEdge)}; z={WindDiagnostics.FormatDouble(z)}");
                return null;
            }

            try
            {
                // The native mesh is disposed at the end of this block; DiskCoreToRhinoMesh has
                // already copied it into a Rhino mesh.
                using (CoreMesh diskCore = CoreMesh.CreateUniformDisk(
                    (float)center.X,
                    (float)center.Y,
                    (float)radius,
                    targetEdge,
                    (float)z))
                {
                    Mesh generated = DiskCoreToRhinoMesh(diskCore);
                    if (generated != null)
                    {
                        WindDiagnostics.Log("WindManager.CreateFlatMesh", "native success; " + WindDiagnostics.FormatMesh(generated));
                        return generated;
                    }

                    WindDiagnostics.Log("WindManager.CreateFlatMesh", "native returned no mesh; falling back to managed disk");
                }
            }
            catch (Exception caught)
            {
                // Native failures are logged and swallowed so the managed fallback still runs.
                WindDiagnostics.LogException("WindManager.CreateFlatMesh.Native", caught);
            }

            Mesh fallback = CreateManagedFlatDomainAnalysisMesh(center, radius, targetEdge, z);
            WindDiagnostics.Log("WindManager.CreateFlatMesh", "managed result; " + WindDiagnostics.FormatMesh(fallback));
            return fallback;
        }

        /// <summary>
        /// Builds a polar disk: a centre vertex, then radialSegments rings of angularSegments
        /// vertices each.
        /// </summary>
        private static Mesh CreateManagedFlatDomainAnalysisMesh(
            Point3d center,
            double radius,
            float targetEdge,
            double z)
        {
            double edgeLength = Math.Max((double)targetEdge, RhinoMath.ZeroTolerance);
            // Rings are at most one edge apart; e.g. radius 10 with edge 2 gives 5 rings. The
            // count is clamped to 1..4096.
            int radialSegments = Math.Clamp((int)Math.Ceiling(radius / edgeLength), 1, 4096);
            // Points per ring follow the circumference over the edge, e.g. ceil(62.83 / 2) = 32,
            // clamped between OFFLINE_PLAYBACK_FRAME_RATE and 8192.
            int angularSegments = Math.Clamp(
                (int)Math.Ceiling((2.0 * Math.PI * radius) / edgeLength),
                OFFLINE_PLAYBACK_FRAME_RATE,
                8192);
            WindDiagnostics.Log(
                "WindManager.CreateManagedFlatMesh",
                $"radialSegments={radialSegments}; angularSegments={angularSegments}; radius={WindDiagnostics.FormatDouble(radius)}; edge={WindDiagnostics.FormatDouble(edgeLength)}");

            Mesh mesh = new Mesh();
            mesh.Vertices.Add(center.X, center.Y, z);
            // Ring k's vertices start at index 1 + (k - 1) × angularSegments, since index 0 is the
            // centre; the example above has 1 + 5 × 32 = 161 vertices.
            for (int ring = 1; ring <= radialSegments; ring++)
            {
                double r = radius * ring / radialSegments;
                for (int segment = 0; segment < angularSegments; segment++)
                {
                    double angle = (2.0 * Math.PI * segment) / angularSegments;
                    mesh.Vertices.Add(
                        center.X + Math.Cos(angle) * r,
                        center.Y + Math.Sin(angle) * r,
                        z);
                }
            }

            // The innermost ring joins the centre with a triangle fan; the modulo wraps the last
            // segment back to index 0 of the ring.
            for (int segment = 0; segment < angularSegments; segment++)
            {
                int next = (segment + 1) % angularSegments;
                mesh.Faces.AddFace(0, 1 + segment, 1 + next);
            }

            // Each later ring joins the ring inside it with quads, giving 32 + 4 × 32 = 160 faces
            // in the example.
            for (int ring = 1; ring < radialSegments; ring++)
            {
                int inner = 1 + (ring - 1) * angularSegments;
                int outer = 1 + ring * angularSegments;
                for (int segment = 0; segment < angularSegments; segment++)
                {
                    int next = (segment + 1) % angularSegments;
                    mesh.Faces.AddFace(inner + segment, inner + next, outer + next, outer + segment);
                }
            }

            mesh.Normals.ComputeNormals();
            mesh.Compact();

            if (mesh.Vertices.Count <= 0 || mesh.Faces.Count <= 0)
            {
                return null;
            }

            return mesh;
        }

        /// <summary>
        /// Drapes a disk over the merged terrain candidates and keeps it only if it spans the
        /// domain disk and lies within the expected heights; otherwise returns null.
        /// </summary>
        private Mesh CreateTerrainFollowingDomainAnalysisMesh(
            RhinoDoc doc,
            BoundingBox domain,
            Point3d center,
            double radius,
            float targetEdge,
            double offset)
        {
            var terrainMeshes = GetTerrainMeshCandidates(doc, domain);
            WindDiagnostics.Log("WindManager.CreateTerrainMesh", $"candidates={terrainMeshes.Count}; domain={WindDiagnostics.FormatBoundingBox(domain)}");
            // Only up to the first three candidates are logged, while all of them are merged
            // below.
            for (int i = 0; i < Math.Min(3, terrainMeshes.Count); i++)
            {
                TerrainMeshCandidate candidate = terrainMeshes[i];
                WindDiagnostics.Log(
                    "WindManager.CreateTerrainMesh",
                    $"candidate[{i}] id={WindDiagnostics.FormatGuid(candidate.RhinoObject?.Id ?? Guid.Empty)}; score={WindDiagnostics.FormatDouble(candidate.Score)}; {WindDiagnostics.FormatMesh(candidate.Mesh)}");
            }
            if (terrainMeshes.Count == 0)
            {
                return null;
            }

            // Candidates are appended into one mesh so the native draping sees all terrain in one
            // pass; null or faceless candidates are skipped.
            Mesh merged = new Mesh();
            foreach (TerrainMeshCandidate candidate in terrainMeshes)
            {
                if (candidate?.Mesh != null && candidate.Mesh.Faces.Count > 0)
                {
                    merged.Append(candidate.Mesh);
                }
            }

            if (merged.Faces.Count == 0)
            {
                WindDiagnostics.Log("WindManager.CreateTerrainMesh", "merged terrain has no faces");
                return null;
            }

            // Capture the actual terrain bounds so we can validate
            // that the draped result lies within expected vertical range.
            BoundingBox terrainBounds = merged.GetBoundingBox(false);

            try
            {
                using (CoreMesh terrainCore = merged.ToCoreMesh())
                {
                    if (terrainCore == null)
                    {
                        WindDiagnostics.Log("WindManager.CreateTerrainMesh", "terrain.ToCoreMesh returned null");
                        return null;
                    }

                    // Both native meshes are disposed when these blocks end; the returned Rhino
                    // mesh is a separate conversion.
                    using (CoreMesh drapedCore = CoreMesh.CreateDrapedTerrainDisk(
                        terrainCore,
                        (float)center.X,
                        (float)center.Y,
                        (float)radius,
                        targetEdge,
                        (float)offset))
                    {
                        Mesh generated = DiskCoreToRhinoMesh(drapedCore);
                        // A null mesh fails the coverage check, so a rejected conversion also ends
                        // as null.
                        bool coversDisk = MeshCoversDomainDisk(generated, center, radius, doc);
                        bool zValid = MeshHasExpectedDrapedZRange(generated, terrainBounds, offset, doc);
                        WindDiagnostics.Log(
                            "WindManager.CreateTerrainMesh",
                            $"draped result covers={coversDisk}; zRangeValid={zValid}; terrainBounds={WindDiagnostics.FormatBoundingBox(terrainBounds)}; {WindDiagnostics.FormatMesh(generated)}");
                        return coversDisk && zValid ? generated : null;
                    }
                }
            }
            catch (Exception caught)
            {
                // Any exception on this path is logged and turned into null, so the caller falls
                // back to the flat rectangle.
                WindDiagnostics.LogException("WindManager.CreateTerrainMesh", caught);
                return null;
            }
        }

        /// <summary>
        /// Checks only the bounding box against the disk's square extent, so holes inside the mesh
        /// are not detected.
        /// </summary>
        private static bool MeshCoversDomainDisk(Mesh mesh, Point3d center, double radius, RhinoDoc doc)
        {
            if (mesh == null || !center.IsValid || radius <= RhinoMath.ZeroTolerance)
            {
                return false;
            }

            BoundingBox bounds = mesh.GetBoundingBox(false);
            if (!bounds.IsValid)
            {
                return false;
            }

            // The slack is 2% of the radius or the model tolerance, whichever is larger; e.g.
            // centre (0,0) and radius 100 give 2, so bounds must reach at most -98 and at least 98
            // in both X and Y.
            double tolerance = Math.Max(radius * 0.02, doc?.ModelAbsoluteTolerance ?? RhinoMath.ZeroTolerance);
            bool covers =
                bounds.Min.X <= center.X - radius + tolerance &&
                bounds.Max.X >= center.X + radius - tolerance &&
                bounds.Min.Y <= center.Y - radius + tolerance &&
                bounds.Max.Y >= center.Y + radius - tolerance;
            if (!covers)
            {
                WindDiagnostics.Log(
                    "WindManager.MeshCoversDomainDisk",
                    $"false; tolerance={WindDiagnostics.FormatDouble(tolerance)}; center=({WindDiagnostics.FormatDouble(center.X)},{WindDiagnostics.FormatDouble(center.Y)}); radius={WindDiagnostics.FormatDouble(radius)}; bounds={WindDiagnostics.FormatBoundingBox(bounds)}");
            }

            return covers;
        }
    }
}
