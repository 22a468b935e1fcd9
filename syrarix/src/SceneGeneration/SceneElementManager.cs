/*
 * Keeps the document's scene elements in two dictionaries: generated terrains keyed by their
 * source Rhino object id, and custom objects keyed by their own element id. Modifier-stack edits
 * on a terrain only mark it in a locked pending set. RunDeferredPipelineEvaluations later drains
 * that set and re-runs each stack, while tracked-object events and explicit refreshes evaluate at
 * once. Every evaluation caches the terrain's mesh and republishes it to the terrain conduit with
 * the display settings from its definition. Only terrains are written to the archive; on read,
 * each terrain's input mesh is rebuilt from its Rhino object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.FileIO;
using Rhino.Geometry;
using syrarix.Core.Geometry;
using syrarix.Core.ModifierStack;
using syrarix.Core.ModifierStack.Geometry;
using syrarix.Data;
using syrarix.Utils;

namespace syrarix.SceneGeneration
{
    /// <summary>
    /// The document's registry of scene elements: the generated elements (terrains) keyed by the
    /// Rhino object they were built from, the syrarix custom objects (vegetation) keyed by their own
    /// id, and the Rhino objects they track (cut curves, structures, vegetation sources). It runs the
    /// elements' modifier stacks, publishes their results to the terrain conduit and saves them with
    /// the document.
    /// </summary>
    public sealed class SceneElementManager
    {
        /// <summary>
        /// Terrains and other generated elements, keyed by ElementId, which is also the id of the
        /// Rhino object they were built from.
        /// </summary>
        private readonly Dictionary<Guid, SceneElement> _elements = new();
        /// <summary>
        /// Custom scene objects such as vegetation; a later registration with the same id
        /// overwrites the earlier one.
        /// </summary>
        private readonly Dictionary<Guid, ICustomRhinoSceneElement> _customObjects = new();
        /// <summary>
        /// Keeps each terrain's PipelineChanged delegate so Remove can unsubscribe the same
        /// instance; a new lambda would not match.
        /// </summary>
        private readonly Dictionary<SceneElement, EventHandler> _pipelineHandlers = new();
        /// <summary>
        /// Ids of terrains whose stacks changed and still need evaluating. It is locked on every
        /// access because PipelineChanged may be raised from another thread. As a set, two edits to
        /// one terrain before the next drain still cause only one evaluation.
        /// </summary>
        private readonly HashSet<Guid> _deferredEvaluations = new();

        /// <summary>Raised when an element is added or removed, or an element's input changed.</summary>
        public event EventHandler RegistryChanged;

        /// <summary>
        /// Returns a copied list, so callers can register or unregister elements while they iterate
        /// it.
        /// </summary>
        public IReadOnlyCollection<Guid> RegisteredElementIds => _elements.Keys.ToList();

        /// <summary>True when any element tracks a Rhino object.</summary>
        public bool HasTrackedElements =>
            _elements.Count > 0 || _customObjects.Values.OfType<ITrackedSourceSceneElement>().Any(e => e.SourceObjectIds.Count > 0);

        #region Registry

        /// <summary>
        /// Checks only generated elements, not custom objects.
        /// </summary>
        public bool IsRegistered(Guid id) => _elements.ContainsKey(id);

        /// <summary>Creates an element for the Rhino object <paramref name="id"/>, or returns the one registered.</summary>
        public T RegisterElement<T>(Guid id) where T : SceneElement
        {
            // An id registered under a different element type makes this return null; the existing
            // element is not replaced.
            if (_elements.TryGetValue(id, out var existing))
                return existing as T;
            // The element type must have a public constructor that takes the Guid; otherwise
            // Activator throws.
            var element = (T)Activator.CreateInstance(typeof(T), id);
            Add(element);
            RaiseRegistryChanged();
            return element;
        }

        /// <summary>
        /// Unknown ids are ignored and raise no event.
        /// </summary>
        public void UnregisterElement(Guid id)
        {
            if (!_elements.TryGetValue(id, out var element))
                return;
            Remove(element);
            RaiseRegistryChanged();
        }

        /// <summary>
        /// The generated elements are searched first. If the id is there but of another type, the
        /// custom objects are tried under the same id.
        /// </summary>
        public T GetElement<T>(Guid id) where T : class
        {
            if (_elements.TryGetValue(id, out var element) && element is T typed)
                return typed;
            return _customObjects.TryGetValue(id, out var custom) ? custom as T : null;
        }

        /// <summary>
        /// Generated elements come first in the list, then custom objects.
        /// </summary>
        public List<T> GetElements<T>() where T : class =>
            _elements.Values.OfType<T>().Concat(_customObjects.Values.OfType<T>()).ToList();

        internal void RegisterCustomSceneObject(ICustomRhinoSceneElement element)
        {
            // Null elements or elements with an empty id are dropped silently and raise no event.
            if (element == null || element.ElementId == Guid.Empty)
                return;
            _customObjects[element.ElementId] = element;
            RaiseRegistryChanged();
        }

        /// <summary>
        /// RegistryChanged is raised once for the whole batch, even when nothing valid was added or
        /// the sequence was null.
        /// </summary>
        internal void RegisterCustomSceneObjects(IEnumerable<ICustomRhinoSceneElement> elements)
        {
            foreach (var element in elements ?? Enumerable.Empty<ICustomRhinoSceneElement>())
                if (element != null && element.ElementId != Guid.Empty)
                    _customObjects[element.ElementId] = element;
            RaiseRegistryChanged();
        }

        /// <summary>Puts <paramref name="replacement"/> into the document under the id of the object it replaces.</summary>
        public static bool ReplaceCustomSceneObject(RhinoDoc doc, Guid id, CustomMeshObject replacement)
        {
            // Without the FindId check, Replace would be attempted on an object the document does
            // not hold.
            if (doc == null || replacement == null || doc.Objects.FindId(id) == null)
                return false;
            return doc.Objects.Replace(new ObjRef(doc, id), replacement);
        }

        /// <summary>The visibility of a registered vegetation object; false when the id is no registered vegetation.</summary>
        public bool TryGetRegisteredVegetationVisibility(Guid id, out bool isVisible)
        {
            isVisible = false;
            // Anything other than a registered VegetationElement returns false, with isVisible
            // left false.
            if (!_customObjects.TryGetValue(id, out var custom) || custom is not VegetationElement vegetation)
                return false;
            // An object flagged as deleted counts as invisible, whatever its document state says.
            isVisible = !vegetation.IsDeleted && vegetation.IsVisibleInDocument();
            return true;
        }

        /// <summary>
        /// The mesh an analysis should use for a Rhino object: a terrain's generated result or a
        /// custom object's own mesh, or a plain Rhino object's own render mesh (as RawRhino).
        /// </summary>
        internal bool TryGetEffectiveRhinoMesh(Guid id, out Mesh mesh, out SceneGeometrySourceKind sourceKind)
        {
            mesh = null;
            sourceKind = SceneGeometrySourceKind.None;
            if (_elements.TryGetValue(id, out var element))
            {
                // A terrain without a cached mesh is generated here on demand.
                var core = element.CachedCoreMesh ?? element.GenerateMesh();
                if (core == null)
                    return false;
                // Both this branch and the custom-mesh branch report GeneratedSceneElement further
                // down.
                mesh = core.ToRhinoMesh();
            }
            else if (_customObjects.TryGetValue(id, out var custom) && custom is CustomMeshObject { IsDeleted: false } meshObject)
            {
                // The mesh is duplicated so the caller can change it without affecting the
                // object's own geometry.
                mesh = meshObject.MeshGeometry?.DuplicateMesh();
            }
            else
            {
                // Reached for unregistered ids and also for custom objects flagged as deleted,
                // because the pattern above fails for them; their plain Rhino render mesh is used
                // instead.
                mesh = RhinoDoc.ActiveDoc?.Objects.FindId(id)?.ExtractRenderMesh()?.DuplicateMesh();
                sourceKind = mesh == null ? SceneGeometrySourceKind.None : SceneGeometrySourceKind.RawRhino;
                return mesh != null;
            }
            if (mesh == null)
                return false;
            sourceKind = SceneGeometrySourceKind.GeneratedSceneElement;
            return true;
        }

        /// <summary>
        /// Terrains are the only element type that gets a PipelineChanged subscription. The handler
        /// only queues the id and never evaluates inline.
        /// </summary>
        private void Add(SceneElement element)
        {
            _elements[element.ElementId] = element;
            if (element is TerrainElement terrain)
            {
                EventHandler handler = (_, _) => { lock (_deferredEvaluations) _deferredEvaluations.Add(terrain.ElementId); };
                terrain.Stack.PipelineChanged += handler;
                _pipelineHandlers[terrain] = handler;
            }
        }

        /// <summary>
        /// Removal also clears any pending evaluation and takes the mesh off the conduit, so no
        /// display remains for an unregistered id. Raising RegistryChanged is left to the caller.
        /// </summary>
        private void Remove(SceneElement element)
        {
            _elements.Remove(element.ElementId);
            if (element is TerrainElement terrain && _pipelineHandlers.Remove(terrain, out var handler))
                terrain.Stack.PipelineChanged -= handler;
            lock (_deferredEvaluations) _deferredEvaluations.Remove(element.ElementId);
            SyrarixData.TerrainConduit?.RemoveTerrain(element.ElementId);
        }

        private void RaiseRegistryChanged() => RegistryChanged?.Invoke(this, EventArgs.Empty);

        #endregion

        #region Terrain display

        /// <summary>Shows a terrain's generated mesh with its display settings (or hides it when the terrain is hidden).</summary>
        public void PublishTerrainMesh(TerrainElement terrain, CoreMesh mesh)
        {
            // The mesh is cached before the conduit and visibility checks, so a hidden terrain, or
            // one shown with no conduit, still keeps its latest mesh for later showing or
            // analysis.
            if (terrain == null || mesh == null)
                return;
            terrain.CachedCoreMesh = mesh;
            var conduit = SyrarixData.TerrainConduit;
            if (conduit == null)
                return;
            var id = terrain.ElementId;
            var definition = terrain.Definition;
            // Hiding is done by removing the terrain from the conduit, not by a flag. The next
            // publish after showing rebuilds it.
            if (!definition.IsVisible)
            {
                conduit.RemoveTerrain(id);
                return;
            }
            // Vertex colours exist only when the last stack result carries land-cover data.
            // Otherwise the elevation gradient alone colours the mesh.
            var colors = terrain.LastResult is LandCoverMeshState landCover ? landCover.BuildVertexColorsRgba() : null;
            conduit.PublishTerrain(mesh, id, definition.ElevationGradient, colors);
            // These per-id setters run after PublishTerrain, so they address the terrain just
            // published and restore every stored display setting.
            conduit.SetWireframeVisible(id, definition.ShowWireframe);
            conduit.SetWireframeColor(id, definition.WireframeColorArgb);
            conduit.SetDisplayMode(id, definition.DisplayMode);
            conduit.SetAnalysis(id, definition.AnalysisMode, AnalysisGradient(definition));
            conduit.SetContours(id, definition.Contours);
            if (definition.DisplayMode == TerrainDisplayMode.Satellite)
                ApplySatelliteImage(id);
        }

        /// <summary>
        /// Of the display setters, only this one raises RegistryChanged. The others change
        /// appearance only.
        /// </summary>
        public void SetTerrainVisibility(Guid id, bool visible)
        {
            if (GetElement<TerrainElement>(id) is not { } terrain)
                return;
            terrain.Definition.IsVisible = visible;
            // Showing reuses the cached mesh when there is one, else generates it. If generation
            // returns null, the definition still says visible but nothing is drawn.
            if (!visible)
                SyrarixData.TerrainConduit?.RemoveTerrain(id);
            else if ((terrain.CachedCoreMesh ?? terrain.GenerateMesh()) is { } mesh)
                PublishTerrainMesh(terrain, mesh);
            RaiseRegistryChanged();
        }

        public void SetTerrainWireframe(Guid id, bool visible)
        {
            if (GetElement<TerrainElement>(id) is not { } terrain)
                return;
            terrain.Definition.ShowWireframe = visible;
            SyrarixData.TerrainConduit?.SetWireframeVisible(id, visible);
        }

        public void SetTerrainWireframeColor(Guid id, int colorArgb)
        {
            if (GetElement<TerrainElement>(id) is not { } terrain)
                return;
            terrain.Definition.WireframeColorArgb = colorArgb;
            SyrarixData.TerrainConduit?.SetWireframeColor(id, colorArgb);
        }

        public void SetTerrainDisplayMode(Guid id, TerrainDisplayMode mode)
        {
            if (GetElement<TerrainElement>(id) is not { } terrain)
                return;
            terrain.Definition.DisplayMode = mode;
            SyrarixData.TerrainConduit?.SetDisplayMode(id, mode);
            if (mode == TerrainDisplayMode.Satellite)
                ApplySatelliteImage(id);
        }

        public void SetTerrainAnalysisMode(Guid id, TerrainAnalysisMode mode)
        {
            if (GetElement<TerrainElement>(id) is not { } terrain)
                return;
            terrain.Definition.AnalysisMode = mode;
            SyrarixData.TerrainConduit?.SetAnalysis(id, mode, AnalysisGradient(terrain.Definition));
        }

        public void SetTerrainContours(Guid id, TerrainContourStyle style)
        {
            // A null style is rejected so the definition always keeps a contour style.
            if (GetElement<TerrainElement>(id) is not { } terrain || style == null)
                return;
            terrain.Definition.Contours = style;
            SyrarixData.TerrainConduit?.SetContours(id, style);
        }

        /// <summary>
        /// Only Slope selects the slope gradient; every other analysis mode uses the elevation
        /// gradient.
        /// </summary>
        private static GradientBinding AnalysisGradient(TerrainDefinitionData definition) =>
            definition.AnalysisMode == TerrainAnalysisMode.Slope ? definition.SlopeGradient : definition.ElevationGradient;

        /// <summary>
        /// The image is resolved from the terrain's source Rhino object. When that fails, the
        /// reason goes to the command line and the display mode stays Satellite.
        /// </summary>
        private static void ApplySatelliteImage(Guid id)
        {
            var source = RhinoDoc.ActiveDoc?.Objects.FindId(id);
            if (TerrainSatelliteSource.TryResolve(source, out var path, out var planeS, out var planeT, out var reason))
                SyrarixData.TerrainConduit?.SetSatelliteImage(id, path, planeS, planeT);
            else
                RhinoApp.WriteLine($"Satellite view unavailable: {reason}.");
        }

        #endregion

        #region Evaluation

        /// <summary>Re-reads a terrain's source mesh from its Rhino object and re-runs its stack.</summary>
        public bool RefreshTerrainFromDocument(Guid id)
        {
            // Returns false for ids that are not terrains and for objects without a render mesh.
            // In both cases the previous input is kept.
            if (GetElement<TerrainElement>(id) is not { } terrain)
                return false;
            var mesh = RhinoDoc.ActiveDoc?.Objects.FindId(id)?.ExtractRenderMesh();
            if (mesh == null)
                return false;
            // The render mesh of the source object becomes the stack's new input before the stack
            // is evaluated.
            terrain.LastInput = new MeshDataState(mesh.ToCoreMesh());
            Evaluate(terrain);
            RaiseRegistryChanged();
            return true;
        }

        /// <summary>Shows a terrain as if its source object were moved by <paramref name="xform"/> (during a drag).</summary>
        public bool PreviewTerrainTransform(Guid id, Transform xform)
        {
            // Hidden terrains are not previewed, so a drag does not make them appear.
            if (GetElement<TerrainElement>(id) is not { } terrain || !terrain.Definition.IsVisible)
                return false;
            var mesh = RhinoDoc.ActiveDoc?.Objects.FindId(id)?.ExtractRenderMesh();
            if (mesh == null || !mesh.Transform(xform))
                return false;
            // The stack runs directly on the moved mesh, leaving LastInput and CachedCoreMesh
            // untouched. The preview is published with the elevation gradient only, without
            // land-cover colours or the other display settings.
            if (terrain.Stack.Execute(new MeshDataState(mesh.ToCoreMesh())) is not MeshDataState preview)
                return false;
            SyrarixData.TerrainConduit?.PublishTerrain(preview.CoreMesh, id, terrain.Definition.ElevationGradient);
            return true;
        }

        /// <summary>Re-runs, now, the stacks of the terrains that track any of <paramref name="sourceIds"/>.</summary>
        public void ReExecuteStacksForTrackedSources(IEnumerable<Guid> sourceIds)
        {
            // A null sequence gives an empty set and no terrain is re-run. Matching uses the keys
            // of TrackedCurves.
            var ids = new HashSet<Guid>(sourceIds ?? Enumerable.Empty<Guid>());
            // The terrain list is copied first so evaluation can run while the dictionary is being
            // enumerated.
            foreach (var terrain in _elements.Values.OfType<TerrainElement>().ToList())
                if (terrain.TrackedCurves.Keys.Any(ids.Contains))
                    Evaluate(terrain);
        }

        /// <summary>
        /// Kept as a curve-named entry point; it forwards unchanged.
        /// </summary>
        public void ReExecuteStacksForCurves(IEnumerable<Guid> curveIds) => ReExecuteStacksForTrackedSources(curveIds);

        /// <summary>Runs the evaluations that modifier edits asked for since the last call.</summary>
        public void RunDeferredPipelineEvaluations()
        {
            // The pending ids are copied and cleared under the lock, then evaluated outside it.
            // Edits queued during evaluation therefore land in the next drain instead of blocking
            // or being lost.
            List<Guid> pending;
            lock (_deferredEvaluations)
            {
                if (_deferredEvaluations.Count == 0)
                    return;
                pending = _deferredEvaluations.ToList();
                _deferredEvaluations.Clear();
            }
            foreach (var id in pending)
                if (GetElement<TerrainElement>(id) is { } terrain)
                    Evaluate(terrain);
        }

        private void Evaluate(TerrainElement terrain)
        {
            // Clearing the pending mark first prevents a later drain from evaluating this terrain
            // a second time for the same edit.
            lock (_deferredEvaluations) _deferredEvaluations.Remove(terrain.ElementId);
            // A null mesh from generation leaves the old cache and display in place.
            if (terrain.GenerateMesh() is { } mesh)
                PublishTerrainMesh(terrain, mesh);
        }

        #endregion

        #region Tracking

        public void TrackCurve(Guid curveId, IModifier modifier, Guid terrainId)
        {
            // An unknown terrain or a null modifier is ignored without error.
            if (GetElement<TerrainElement>(terrainId) is { } terrain && modifier != null)
                terrain.TrackCurve(curveId, modifier);
        }

        /// <summary>
        /// The id is removed from every terrain, since the caller need not know which terrain
        /// tracked it.
        /// </summary>
        public void UntrackCurve(Guid curveId)
        {
            foreach (var terrain in _elements.Values.OfType<TerrainElement>())
                terrain.UntrackCurve(curveId);
        }

        public void TrackStructure(Guid structureId, EmbedStructureModifier modifier, Guid terrainId)
        {
            if (GetElement<TerrainElement>(terrainId) is { } terrain && modifier != null)
                terrain.TrackStructure(structureId, modifier);
        }

        public void UntrackStructure(Guid structureId)
        {
            foreach (var terrain in _elements.Values.OfType<TerrainElement>())
                terrain.UntrackStructure(structureId);
        }

        /// <summary>The modifier that tracks the Rhino object <paramref name="id"/>, in any terrain.</summary>
        public IModifier GetTrackedModifier(Guid id)
        {
            // Returns the first match in dictionary order; if several terrains track the same
            // object, only one modifier is returned.
            foreach (var terrain in _elements.Values.OfType<TerrainElement>())
                if (terrain.GetTrackedModifier(id) is { } modifier)
                    return modifier;
            return null;
        }

        /// <summary>Reloads a tracked structure's mesh from its Rhino object; false when the object has no mesh.</summary>
        public bool RefreshTrackedStructureFromDocument(Guid structureId)
        {
            if (GetTrackedModifier(structureId) is not EmbedStructureModifier embed)
                return false;
            // This needs the object's geometry to be a Mesh itself; other geometry such as
            // surfaces returns false, unlike the render-mesh reads used for terrains.
            var mesh = RhinoDoc.ActiveDoc?.Objects.FindId(structureId)?.Geometry as Mesh;
            if (mesh == null)
                return false;
            // The live transform is cleared before the new mesh is set, so the reloaded structure
            // is not moved a second time by the leftover drag transform.
            embed.ClearLiveStructureTransform();
            embed.SetStructure(mesh.ToCoreMesh(), structureId);
            return true;
        }

        /// <summary>True for a terrain's source object, an object a terrain tracks, or a vegetation source.</summary>
        public bool ContainsTrackedObject(Guid id) =>
            _elements.ContainsKey(id)
            || _elements.Values.Any(e => e.ContainsTrackedObject(id))
            || TrackingSources(id).Any();

        /// <summary>
        /// Materialised as a list so source handlers can change the registry during the caller's
        /// loop.
        /// </summary>
        private IEnumerable<ITrackedSourceSceneElement> TrackingSources(Guid id) =>
            _customObjects.Values.OfType<ITrackedSourceSceneElement>().Where(e => e.SourceObjectIds.Contains(id)).ToList();

        /// <summary>A tracked object was modified in the document (<paramref name="xform"/> is Unset when it was replaced).</summary>
        public void OnTrackedObjectChanged(Guid id, Transform xform)
        {
            // The active document is read once and handed to every vegetation source below.
            var doc = RhinoDoc.ActiveDoc;
            // An object that is a terrain's own source is re-read and re-evaluated first.
            if (_elements.ContainsKey(id))
                RefreshTerrainFromDocument(id);
            foreach (var element in _elements.Values.Where(e => e.ContainsTrackedObject(id)).ToList())
            {
                element.OnTrackedObjectChanged(id);
                // GetTrackedModifier searches all terrains, so this reload matches any terrain's
                // embed modifier for the id, not only the current element's.
                if (GetTrackedModifier(id) is EmbedStructureModifier)
                    RefreshTrackedStructureFromDocument(id);
            }
            foreach (var source in TrackingSources(id))
                source.OnSourceObjectChanged(id, doc, xform);
        }

        public void OnTrackedObjectDeleted(Guid id)
        {
            var doc = RhinoDoc.ActiveDoc;
            // Deleting a terrain's source object unregisters the terrain, which also removes its
            // display.
            if (_elements.ContainsKey(id))
                UnregisterElement(id);
            foreach (var element in _elements.Values.Where(e => e.ContainsTrackedObject(id)).ToList())
            {
                // After each element drops the deleted object, terrains are evaluated at once so
                // the cut or structure disappears without waiting for a deferred run.
                element.OnTrackedObjectDeleted(id);
                if (element is TerrainElement terrain)
                    Evaluate(terrain);
            }
            foreach (var source in TrackingSources(id))
                source.OnSourceObjectDeleted(id, doc);
        }

        /// <summary>Hiding or showing a terrain's source object hides or shows the terrain.</summary>
        public void OnTrackedObjectVisibilityChanged(Guid id, bool isVisible)
        {
            // Only a terrain's own source object drives visibility; hiding a tracked curve or
            // structure changes nothing here.
            if (_elements.ContainsKey(id))
                SetTerrainVisibility(id, isVisible);
        }

        #endregion

        #region Serialization

        /// <summary>Elements in registration order: id, kind, the element's own data, then its tracked objects by modifier index.</summary>
        public void Write(BinaryArchiveWriter archive)
        {
            // Custom objects are not written. Layout: count, then per terrain its id, type string,
            // own data and tracked-object count, followed by (object id, modifier index) pairs.
            var terrains = _elements.Values.OfType<TerrainElement>().ToList();
            archive.WriteInt(terrains.Count);
            foreach (var terrain in terrains)
            {
                archive.WriteGuid(terrain.ElementId);
                archive.WriteString(terrain.ElementType);
                terrain.Write(archive);
                // Entries whose modifier has left the stack are dropped, so every written index is
                // non-negative. Example: a curve tracking the modifier at stack index 2 is written
                // as (curveId, 2).
                var tracked = terrain.TrackedCurves.Where(t => terrain.Stack.Contains(t.Value)).ToList();
                archive.WriteInt(tracked.Count);
                foreach (var (objectId, modifier) in tracked)
                {
                    archive.WriteGuid(objectId);
                    archive.WriteInt(terrain.Stack.IndexOf(modifier));
                }
            }
        }

        /// <summary>Replaces the registry with the archive's elements; each terrain's input is read back from its Rhino object.</summary>
        public void Read(BinaryArchiveReader archive, int minorVersion)
        {
            // Existing terrains are removed through Remove so their handlers and displays are
            // cleared. Custom objects are left as they are.
            foreach (var element in _elements.Values.ToList())
                Remove(element);
            int count = archive.ReadInt();
            for (int i = 0; i < count; i++)
            {
                var id = archive.ReadGuid();
                var type = archive.ReadString();
                // The archive minor version is set before Read so the element can parse older
                // layouts.
                var terrain = new TerrainElement(id) { ArchiveMinorVersion = minorVersion };
                terrain.Read(archive);
                int tracked = archive.ReadInt();
                for (int t = 0; t < tracked; t++)
                {
                    var objectId = archive.ReadGuid();
                    int index = archive.ReadInt();
                    // Out-of-range indices are skipped. With three modifiers, index 2 reattaches
                    // to Stack[2], while index 5 is ignored.
                    if (index >= 0 && index < terrain.Stack.Count)
                        terrain.TrackCurve(objectId, terrain.Stack[index]);
                }
                // Each record is read in full before its type is checked, so the stream stays
                // aligned even when an unknown element kind is dropped.
                if (type == terrain.ElementType)
                    Add(terrain);
            }
            // Inputs are not stored in the archive, so each terrain is rebuilt from its Rhino
            // object. This also raises RegistryChanged once per terrain that refreshes.
            foreach (var id in _elements.Keys.ToList())
                RefreshTerrainFromDocument(id);
            // Raised at the end even when the archive held no terrains, so listeners see the
            // cleared registry.
            RaiseRegistryChanged();
        }

        #endregion
    }
}
