/*
 * Implements a Rhino custom mesh object that stands for either one generated tree or a batch of
 * trees placed along a curve or across a mesh. Its state is kept in VegetationUserData on the
 * attributes or the geometry, and EnsureFieldsFromUserData and EnsureVegetationData load it into
 * fields on first use. Each placement is mapped to one of sixteen variant slots, whose prototypes
 * are built once per parameter signature and shared through static libraries. Drawing, bounds,
 * picking and ray depth work from per-placement transforms of those prototypes whenever placements
 * exist. Season choice, temporary transforms, previews, draw profiling and must-bake marks live in
 * static dictionaries keyed by object Id under one lock. Uncommitted runtime edits only mark a
 * preview, while committed edits sync user data, commit, and mark the object so
 * RefreshBakedGeometryIfStale later replaces it with a fully built mesh.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using syrarix.Data;
using syrarix.Utils;
using syrarix.UI;
using syrarix.Core.GIS;
using System.Globalization;
using syrarix.Core.Geometry;
using Rhino;
using Rhino.DocObjects.Custom;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Display;
using Rhino.Input.Custom;
using Rhino.Runtime;
using System.Runtime.InteropServices;
using Rhino.FileIO;
using OpenGL;

namespace syrarix.SceneGeneration
{
    /// <summary>
    /// A Rhino CustomMeshObject representing a procedural tree or generated vegetation source.
    /// Wraps a tapered trunk + crown mesh with persistent UserData and dual-season caching.
    /// </summary>
    [Guid("9F67B3E8-52B1-4A7C-94E4-9AC0E0425F0E")]
    public sealed class VegetationElement : CustomMeshObject, ICustomRhinoSceneElement, ISceneElementIdentity, ITrackedSourceSceneElement
    {
        // In-memory Tree state
        private TreeParameters _params;
        /// <summary>
        /// Trunk-base plane. Point trees build around it and move it with the object; batch trees
        /// set it to a world-Z plane at the first placement's origin. For point mode its origin and
        /// axes also become the single synthesized placement.
        /// </summary>
        private Plane _plane;
        /// <summary>
        /// Number of leading faces of the combined mesh that belong to the trunk. EnsureSplitMeshes
        /// cuts MeshGeometry at this count, and a count that covers every face means the mesh has
        /// no crown part.
        /// </summary>
        private int _trunkFaceCount;
        /// <summary>
        /// Split trunk and crown meshes for the season stored in _params, filled lazily by
        /// EnsureSplitMeshes and transformed in place together with the object.
        /// </summary>
        private Mesh _cachedTrunk;
        private Mesh _cachedCrown;
        /// <summary>
        /// Geometry for the season other than _params.Season, kept so that season flips do not
        /// rebuild. EnsureAlternateMeshes fills the three meshes together and tags them with
        /// _alternateSeason; parameter changes and scaling transforms set them back to null.
        /// </summary>
        private Mesh _alternateCombined;
        private Mesh _alternateTrunk;
        private Mesh _alternateCrown;
        private TreeSeason _alternateSeason;
        /// <summary>
        /// Number of prototype slots in every variant cache. Each placement is mapped to one slot
        /// by GetVariantIndex, and instance transform buffers are grouped per slot.
        /// </summary>
        private const int BatchVariantCount = 16;
        /// <summary>
        /// How many later draws of one object are profiled after RequestDrawProfile;
        /// TryBeginDrawProfile counts this down to zero.
        /// </summary>
        private const int ProfiledDrawCountPerUpdate = 4;
        /// <summary>
        /// Grid size used to snap the reference point of a single placement, so a lone tree moved
        /// within the same 4096-unit cell keeps an unchanged reference point.
        /// </summary>
        private const double InstanceReferenceTileSize = 4096.0;
        /// <summary>
        /// Per-season prototype caches for this object. They are replaced only when a request can
        /// no longer reuse them, and OnDuplicate and CopyReusableVariantCachesFrom share these
        /// references between objects.
        /// </summary>
        private VegetationVariantCache _summerVariantCache;
        private VegetationVariantCache _winterVariantCache;
        /// <summary>
        /// Created on the first draw that this object renders itself instead of through the shared
        /// instance pool.
        /// </summary>
        private VegetationInstanceRenderer _instanceRenderer;
        /// <summary>
        /// Cached per-slot transforms, bounds and counts for the current placements and season. The
        /// version counter advances on each invalidation and skips zero, so each build or reuse
        /// carries a fresh non-zero version.
        /// </summary>
        private VegetationInstanceDrawData _instanceDrawData;
        private int _instanceDrawDataVersion;
        /// <summary>
        /// Set only by a non-committing UpdateParametersRuntime whose change is limited to Lift and
        /// Bulge. It lets instance data keep the existing prototypes and carry those deltas
        /// separately; SetVegetationData clears it.
        /// </summary>
        private bool _useRuntimeProfileDeformation;
        /// <summary>
        /// Carried over by OnDuplicate when the source was marked stale, and consumed once by
        /// OnAddToDocument to mark the new object.
        /// </summary>
        private bool _bakeOnAddToDocument;
        /// <summary>
        /// Process-wide counter for preview versions, changed only under _dynamicStateLock through
        /// NextPreviewVersionNoLock.
        /// </summary>
        private static int _dynamicPreviewVersionCounter;
        /// <summary>
        /// Per-object materials for a non-zero transparency, rebuilt by EnsureTransparentMaterials
        /// when the requested value differs from _displayMaterialTransparency.
        /// </summary>
        private DisplayMaterial _transparentTrunkMat;
        private DisplayMaterial _transparentCrownMat;
        /// <summary>
        /// Attribute UserDictionary key and its two accepted string values for a per-object season
        /// override; any other stored string reads back as no override.
        /// </summary>
        private const string SeasonOverrideKey = "SyrarixTreeSeasonOverride";
        private const string SeasonOverrideSummer = "Summer";
        private const string SeasonOverrideWinter = "Winter";
        /// <summary>
        /// Placement mode. Point means a single tree; Line and Area are batches whose placements
        /// are regenerated from the first entry of _sourceObjectIds.
        /// </summary>
        private VegetationPlacementMode _mode;
        private Guid[] _sourceObjectIds = Array.Empty<Guid>();
        private VegetationPlacement[] _placements = Array.Empty<VegetationPlacement>();
        /// <summary>
        /// Distribution settings for line and area batches. SetVegetationData clamps jitter to
        /// [0,1], normalizes the scale range, and keeps the count at least 1 in point mode and at
        /// least 0 otherwise.
        /// </summary>
        private double _spacing;
        private double _jitter;
        private double _scaleMin = 0.8;
        private double _scaleMax = 1.2;
        private int _count = 1;
        /// <summary>
        /// True once SetVegetationData has run; until then EnsureVegetationData tries again to load
        /// VegetationUserData on every call.
        /// </summary>
        private bool _vegetationDataLoaded;
        /// <summary>
        /// Last non-empty Id read, so ElementId and RhinoObjectId still answer when reading Id
        /// throws DocumentCollectedException.
        /// </summary>
        private Guid _cachedObjectId;
        /// <summary>
        /// Whether RestoreGumballsOnIdle is subscribed to Idle; guarded by _dynamicStateLock so a
        /// burst of requests is served by one idle pass.
        /// </summary>
        private static bool _gumballRestoreScheduled;
        /// <summary>
        /// Transparency the transparent materials were built for. NaN means none are valid, and
        /// since every comparison with NaN fails, the next request rebuilds them.
        /// </summary>
        private double _displayMaterialTransparency = double.NaN;

        /// <summary>
        /// BuildBatch uses the parameterless form and installs its mesh later with SetMesh;
        /// BuildPoint and the save-time bake pass a finished combined mesh.
        /// </summary>
        public VegetationElement() { }
        public VegetationElement(Mesh mesh) : base(mesh) { }

        /// <summary>Read-only access to the tree parameters.</summary>
        public TreeParameters Parameters
        {
            // Height 0 marks core fields as not yet loaded, so the getter loads them from user
            // data before returning.
            get
            {
                EnsureFieldsFromUserData();
                return _params;
            }
        }

        internal TreeParameters CommittedParameters
        {
            get
            {
                // Persisted user data is read first, so runtime edits that changed only _params
                // without a commit are not reported; legacy TreeUserData comes second and
                // in-memory state last.
                if (TryGetUserData(this, out var userData))
                {
                    return userData.Params;
                }

                if (TryGetLegacyUserData(out var legacyUserData))
                {
                    return legacyUserData.Params;
                }

                EnsureFieldsFromUserData();
                return _params;
            }
        }

        /// <summary>
        /// Reports the persisted distribution with the same precedence as CommittedParameters,
        /// falling back to the loaded fields. The bool is true when the mode is not Point, so point
        /// trees report false along with their stored values.
        /// </summary>
        internal bool TryGetCommittedDistribution(out double spacing, out double jitter, out double scaleMin, out double scaleMax)
        {
            if (TryGetUserData(this, out var userData))
            {
                spacing = userData.Spacing;
                jitter = userData.Jitter;
                scaleMin = userData.ScaleMin;
                scaleMax = userData.ScaleMax;
                return userData.Mode != VegetationPlacementMode.Point;
            }

            EnsureVegetationData();
            spacing = _spacing;
            jitter = _jitter;
            scaleMin = _scaleMin;
            scaleMax = _scaleMax;
            return _mode != VegetationPlacementMode.Point;
        }

        /// <summary>Base of the trunk in world space.</summary>
        public Point3d Origin
        {
            get
            {
                EnsureFieldsFromUserData();
                return _plane.Origin;
            }
        }

        /// <summary>Plane at the trunk base in world space.</summary>
        public Plane Orientation
        {
            get
            {
                EnsureFieldsFromUserData();
                return _plane;
            }
        }

        /// <summary>
        /// Loads fields first so the count matches the persisted mesh layout.
        /// </summary>
        internal int TrunkFaceCount
        {
            get
            {
                EnsureFieldsFromUserData();
                return _trunkFaceCount;
            }
        }

        /// <summary>
        /// Calls EnsureSplitMeshes, which may split MeshGeometry or rebuild from parameters; the
        /// cached mesh itself is returned, not a copy.
        /// </summary>
        internal Mesh CachedTrunkMesh
        {
            get
            {
                EnsureSplitMeshes();
                return _cachedTrunk;
            }
        }

        internal Mesh CachedCrownMesh
        {
            get
            {
                EnsureSplitMeshes();
                return _cachedCrown;
            }
        }

        /// <summary>
        /// Looks for the older TreeUserData type on the attributes first and then on the geometry.
        /// A wrapper whose document is being closed throws, which is reported as not found.
        /// </summary>
        internal static bool TryGetLegacyUserData(RhinoObject obj, out TreeUserData userData)
        {
            userData = null;
            if (obj == null)
            {
                return false;
            }

            try
            {
                userData =
                    FindLegacyUserData(obj.Attributes?.UserData) ??
                    FindLegacyUserData(obj.Geometry?.UserData);
            }
            catch (DocumentCollectedException)
            {
                return false;
            }

            return userData != null;
        }

        /// <summary>
        /// Arms profiling for the next draws of one object. Nothing happens while performance
        /// logging is off or for an empty id, and a repeated call resets the count rather than
        /// adding to it.
        /// </summary>
        internal static void RequestDrawProfile(Guid id)
        {
            if (!VegetationPerformanceLog.Enabled)
            {
                return;
            }

            if (id == Guid.Empty)
            {
                return;
            }

            lock (_dynamicStateLock)
            {
                _profileDrawsByGuid[id] = ProfiledDrawCountPerUpdate;
            }
        }

        /// <summary>
        /// Writes the current in-memory state into VegetationUserData on the attributes and on the
        /// mesh. It is skipped while Height is not positive, because then nothing has been loaded
        /// and the write would replace stored data with default values.
        /// </summary>
        internal void SyncPersistentUserData()
        {
            using var profile = VegetationPerformanceLog.Measure("persistent data: sync user data");

            EnsureFieldsFromUserData();
            if (_params.Height <= 0)
            {
                return;
            }

            EnsureVegetationData();
            // Only the attribute write decides success; the mesh copy is best effort and its
            // result is ignored.
            var synced = TrySyncVegetationUserData(TryGetUserDataList(() => Attributes?.UserData));
            TrySyncVegetationUserData(TryGetUserDataList(() => MeshGeometry?.UserData));
            if (!synced)
            {
                // Attribute-based UserData is the fallback for selection and access.
                TrySyncVegetationUserDataViaAttributeCopy();
            }
        }

        /// <summary>
        /// Sets the core tree state as one step and invalidates instance draw data, since
        /// transforms derived from the old plane or parameters would no longer match.
        /// </summary>
        private void InitializeTreeState(TreeParameters parameters, Plane orientation, int trunkFaceCount, Mesh cachedTrunk, Mesh cachedCrown)
        {
            _params = parameters;
            _plane = orientation;
            _trunkFaceCount = trunkFaceCount;
            _cachedTrunk = cachedTrunk;
            _cachedCrown = cachedCrown;
            InvalidateInstanceDrawData();
        }

        private void WarmAlternateSeason()
        {
            using var profile = VegetationPerformanceLog.Measure("season: warm alternate season");

            EnsureFieldsFromUserData();
            // The alternate season is picked relative to the stored parameters, so a summer tree
            // warms winter and the other way round.
            TreeSeason secondary = _params.Season == TreeSeason.Summer ? TreeSeason.Winter : TreeSeason.Summer;
            EnsureAlternateMeshes(secondary);
        }

        /// <summary>Active season used by this tree instance. Defaults to the season in the tree parameters.</summary>
        public TreeSeason ActiveSeason
        {
            get
            {
                EnsureFieldsFromUserData();
                lock (_dynamicStateLock)
                {
                    // The active season lives in the static _activeSeasonByGuid keyed by Id rather
                    // than in _params, so flipping it never changes persisted parameters; without
                    // an entry the stored season applies.
                    return _activeSeasonByGuid.TryGetValue(Id, out var season) ? season : _params.Season;
                }
            }
        }

        /// <summary>Gets a runtime-only dynamic transform for an object id, if analysis is actively translating scene geometry.</summary>
        public static bool TryGetDynamicTransform(Guid id, out Transform transform)
        {
            // Transforms registered by SetDynamicTransform are looked up under the lock.
            lock (_dynamicStateLock)
            {
                if (_dynamicTransformByGuid.TryGetValue(id, out transform))
                {
                    return true;
                }
            }

            // Identity is returned on failure so callers can apply the result without checking.
            transform = Rhino.Geometry.Transform.Identity;
            return false;
        }

        internal static bool TryGetActiveDisplayTransform(Guid id, out Transform transform)
        {
            // Plugin-registered transforms take precedence over Rhino's own dynamic transform for
            // the object, which is looked up in the active document.
            if (TryGetDynamicTransform(id, out transform))
            {
                return true;
            }

            return TryGetRhinoDynamicTransform(RhinoDoc.ActiveDoc?.Objects.FindId(id), out transform);
        }

        /// <summary>
        /// Invalid and identity transforms are treated as absent, so callers never push a model
        /// transform that has no effect.
        /// </summary>
        private static bool TryGetRhinoDynamicTransform(RhinoObject obj, out Transform transform)
        {
            transform = Transform.Identity;

            if (obj == null)
            {
                return false;
            }

            try
            {
                if (obj.HasDynamicTransform &&
                    obj.GetDynamicTransform(out transform) &&
                    transform.IsValid &&
                    transform != Transform.Identity)
                {
                    return true;
                }
            }
            catch (DocumentCollectedException)
            {
                // RhinoObject wrappers can become disposed while selection/visibility events are
                // draining during document close. Treat as no runtime transform.
            }

            transform = Transform.Identity;
            return false;
        }

        /// <summary>
        /// Quick checks, under the lock, for whether any object has a registered transform, a
        /// stored preview or a runtime-preview marker.
        /// </summary>
        internal static bool HasDynamicTransforms
        {
            get
            {
                lock (_dynamicStateLock)
                {
                    return _dynamicTransformByGuid.Count > 0;
                }
            }
        }

        internal static bool HasDynamicPreviews
        {
            get
            {
                lock (_dynamicStateLock)
                {
                    return _dynamicPreviewByGuid.Count > 0;
                }
            }
        }

        internal static bool HasRuntimeGeometryPreviews
        {
            get
            {
                lock (_dynamicStateLock)
                {
                    return _runtimeGeometryPreviewVersionByGuid.Count > 0;
                }
            }
        }

        /// <summary>Applies or clears a temporary world-space transform used while analysis is solving block placement.</summary>
        public static void SetDynamicTransform(Guid id, Transform transform)
        {
            // Empty ids are ignored. An identity transform removes the entry instead of storing
            // it, so HasDynamicTransforms only reports real offsets.
            if (id == Guid.Empty)
            {
                return;
            }

            lock (_dynamicStateLock)
            {
                if (transform == Rhino.Geometry.Transform.Identity)
                {
                    _dynamicTransformByGuid.Remove(id);
                    return;
                }

                _dynamicTransformByGuid[id] = transform;
            }
        }

        /// <summary>Clears temporary world-space transforms for multiple tree objects.</summary>
        public static void ClearDynamicTransforms(IEnumerable<Guid> ids)
        {
            // A null sequence does nothing, and ids without an entry are skipped by Remove.
            if (ids == null)
            {
                return;
            }

            lock (_dynamicStateLock)
            {
                foreach (Guid id in ids)
                {
                    _dynamicTransformByGuid.Remove(id);
                }
            }
        }

        public static TreeSeason? GetSeasonOverride(RhinoObject obj)
        {
            // Returns null when there is no dictionary or no key; a stored value other than the
            // two accepted strings also yields null.
            var archive = obj?.Attributes?.UserDictionary;
            if (archive == null || !archive.ContainsKey(SeasonOverrideKey))
            {
                return null;
            }

            return archive.GetString(SeasonOverrideKey) switch
            {
                SeasonOverrideSummer => TreeSeason.Summer,
                SeasonOverrideWinter => TreeSeason.Winter,
                _ => null
            };
        }

        public static void SetSeasonOverride(RhinoObject obj, TreeSeason? season)
        {
            // Writing a value always commits, even when the same value was already stored. A null
            // season removes the key, and when there was nothing to remove the method returns
            // without calling CommitChanges.
            var archive = obj?.Attributes?.UserDictionary;
            if (archive == null)
            {
                return;
            }

            if (season.HasValue)
            {
                archive.Set(SeasonOverrideKey, season.Value == TreeSeason.Winter ? SeasonOverrideWinter : SeasonOverrideSummer);
            }
            else if (archive.ContainsKey(SeasonOverrideKey))
            {
                archive.Remove(SeasonOverrideKey);
            }
            else
            {
                return;
            }

            obj.CommitChanges();
        }

        /// <summary>Sets or clears a temporary display-only replacement for this tree.</summary>
        public static void SetDynamicPreview(Guid id, VegetationElement previewVegetation)
        {
            // The preview tree is copied right away by DynamicPreviewGeometry, so later edits to
            // previewVegetation do not show. A snapshot without faces is not stored.
            if (id == Guid.Empty)
            {
                return;
            }

            lock (_dynamicStateLock)
            {
                if (previewVegetation == null)
                {
                    _dynamicPreviewByGuid.Remove(id);
                    return;
                }

                var version = NextPreviewVersionNoLock();
                var preview = new DynamicPreviewGeometry(previewVegetation, version);
                if (preview.Combined == null || preview.Combined.Faces.Count == 0)
                {
                    return;
                }

                // A stored preview also drops the runtime-preview marker and the dynamic transform
                // for the id; OnDraw draws preview meshes without pushing a model transform.
                _dynamicPreviewByGuid[id] = preview;
                _runtimeGeometryPreviewVersionByGuid.Remove(id);
                _dynamicTransformByGuid.Remove(id);
            }
        }

        /// <summary>
        /// The caller must hold _dynamicStateLock. The counter wraps on overflow and skips 0, so 0
        /// can stand for no version in TryGetDynamicPreviewVersion; e.g. after int.MaxValue the
        /// next value is int.MinValue.
        /// </summary>
        private static int NextPreviewVersionNoLock()
        {
            var version = unchecked(++_dynamicPreviewVersionCounter);
            if (version == 0)
            {
                version = unchecked(++_dynamicPreviewVersionCounter);
            }
            return version;
        }

        /// <summary>
        /// Flags an object whose in-memory geometry changed without a commit. Each call gets a
        /// fresh version and drops any dynamic transform, and then, outside the lock, asks the
        /// diagram conduit to suppress its own preview for this id.
        /// </summary>
        internal static void MarkRuntimeGeometryPreview(Guid id)
        {
            if (id == Guid.Empty)
            {
                return;
            }

            lock (_dynamicStateLock)
            {
                _runtimeGeometryPreviewVersionByGuid[id] = NextPreviewVersionNoLock();
                _dynamicTransformByGuid.Remove(id);
            }

            SyrarixData.DiagramConduit?.SetPreviewSuppressed(id, true);
        }

        internal static bool TryGetRuntimeGeometryPreviewVersion(Guid id, out int version)
        {
            lock (_dynamicStateLock)
            {
                return _runtimeGeometryPreviewVersionByGuid.TryGetValue(id, out version);
            }
        }

        /// <summary>Gets the current display preview version for an object id.</summary>
        public static bool TryGetDynamicPreviewVersion(Guid id, out int version)
        {
            // Version 0 and false are reported when no preview exists; real versions are never 0.
            lock (_dynamicStateLock)
            {
                if (_dynamicPreviewByGuid.TryGetValue(id, out var preview))
                {
                    version = preview.Version;
                    return true;
                }
            }

            version = 0;
            return false;
        }

        /// <summary>Gets a world-space copy of the currently displayed preview mesh for an object id.</summary>
        public static bool TryGetDynamicPreviewMesh(Guid id, out Mesh mesh)
        {
            // The snapshot reference is taken under the lock and duplicated after leaving it, so
            // the lock is not held during the copy and the caller owns the returned mesh.
            DynamicPreviewGeometry preview;
            lock (_dynamicStateLock)
            {
                _dynamicPreviewByGuid.TryGetValue(id, out preview);
            }

            if (preview?.Combined != null)
            {
                mesh = preview.Combined.DuplicateMesh();
                return true;
            }

            mesh = null;
            return false;
        }

        /// <summary>Gets a world-space copy of the currently displayed tree mesh.</summary>
        public bool TryGetActiveSeasonMesh(out Mesh mesh)
        {
            // The active season comes from the runtime map when set, else from the stored
            // parameters.
            mesh = null;
            EnsureFieldsFromUserData();

            TreeSeason season;
            lock (_dynamicStateLock)
            {
                season = _activeSeasonByGuid.TryGetValue(Id, out var active) ? active : _params.Season;
            }

            return TryGetSeasonMesh(season, out mesh);
        }

        /// <summary>Gets a world-space copy of the mesh for a specific tree season.</summary>
        public bool TryGetSeasonMesh(TreeSeason season, out Mesh mesh)
        {
            // For batches, and for point trees once a placement has been synthesized, this builds
            // a complete world-space batch mesh on every call, which grows with the placement
            // count. Other trees copy the stored or alternate-season mesh, falling back to
            // combining split meshes.
            mesh = null;
            EnsureFieldsFromUserData();
            EnsureVegetationData();

            if (UsesInstanceDrawGeometry())
            {
                // Only the season differs from the live parameters.
                var previewParameters = _params;
                previewParameters.Season = season;
                var geometry = BuildBatchGeometry(previewParameters, _placements);
                if (geometry?.Combined != null && geometry.Combined.Faces.Count > 0)
                {
                    mesh = geometry.Combined;
                    return true;
                }

                return false;
            }

            // The stored season uses the document mesh; any other season uses the alternate cache,
            // built on demand.
            if (season == _params.Season)
            {
                var current = MeshGeometry;
                if (current != null && current.Faces.Count > 0)
                {
                    mesh = current.DuplicateMesh();
                    return true;
                }
            }
            else
            {
                EnsureAlternateMeshes(season);
                if (_alternateCombined != null && _alternateCombined.Faces.Count > 0)
                {
                    mesh = _alternateCombined.DuplicateMesh();
                    return true;
                }
            }

            // Fallback when the chosen mesh was missing or empty.
            if (!TryGetSeasonSplitMeshes(season, out var trunk, out var crown))
            {
                return false;
            }

            return TryCombineMeshes(trunk, crown, out mesh);
        }

        /// <summary>
        /// Copies a single non-null input, or appends both into a new mesh, then recomputes
        /// normals. An empty result counts as failure and leaves mesh null.
        /// </summary>
        private static bool TryCombineMeshes(Mesh trunk, Mesh crown, out Mesh mesh)
        {
            mesh = null;

            if (trunk == null && crown == null)
            {
                return false;
            }

            if (trunk != null && crown == null)
            {
                mesh = trunk.DuplicateMesh();
            }
            else if (crown != null && trunk == null)
            {
                mesh = crown.DuplicateMesh();
            }
            else
            {
                mesh = new Mesh();
                mesh.Append(new[] { trunk, crown });
            }

            if (mesh == null || mesh.Faces.Count == 0)
            {
                mesh = null;
                return false;
            }

            mesh.Normals.ComputeNormals();
            return true;
        }

        /// <summary>
        /// Same season choice as ActiveSeason, feeding the split-mesh lookup.
        /// </summary>
        private bool TryGetActiveSeasonSplitMeshes(out Mesh trunk, out Mesh crown)
        {
            EnsureFieldsFromUserData();

            TreeSeason season;
            lock (_dynamicStateLock)
            {
                season = _activeSeasonByGuid.TryGetValue(Id, out var active) ? active : _params.Season;
            }

            return TryGetSeasonSplitMeshes(season, out trunk, out crown);
        }

        /// <summary>
        /// Copies are returned because the split meshes may be cached fields or batch output that
        /// drawing still uses.
        /// </summary>
        internal bool TryGetActiveSeasonPreviewMeshes(out Mesh trunk, out Mesh crown)
        {
            trunk = null;
            crown = null;
            if (!TryGetActiveSeasonSplitMeshes(out var splitTrunk, out var splitCrown))
            {
                return false;
            }

            trunk = splitTrunk?.DuplicateMesh();
            crown = splitCrown?.DuplicateMesh();
            return trunk != null || crown != null;
        }

        /// <summary>
        /// The batch path builds fresh meshes from the variant cache; the other path returns cached
        /// references, either the stored-season split or the alternate-season meshes.
        /// </summary>
        private bool TryGetSeasonSplitMeshes(TreeSeason season, out Mesh trunk, out Mesh crown)
        {
            trunk = null;
            crown = null;
            EnsureFieldsFromUserData();
            EnsureVegetationData();

            if (UsesInstanceDrawGeometry())
            {
                var previewParameters = _params;
                previewParameters.Season = season;
                var batch = BuildBatchGeometry(previewParameters, _placements);
                if (batch == null)
                {
                    return false;
                }

                trunk = batch.Trunk;
                crown = batch.Crown;
                return trunk != null || crown != null;
            }

            EnsureSplitMeshes();
            if (season == _params.Season)
            {
                trunk = _cachedTrunk;
                crown = _cachedCrown;
            }
            else
            {
                EnsureAlternateMeshes(season);
                trunk = _alternateTrunk;
                crown = _alternateCrown;
            }

            return trunk != null || crown != null;
        }

        private bool TryGetActiveSeasonBoundingBox(out BoundingBox bbox)
        {
            return TryGetActiveSeasonBoundingBox(out bbox, out _);
        }

        /// <summary>
        /// Box of whichever split meshes exist for the active season, together with their total
        /// face count.
        /// </summary>
        private bool TryGetActiveSeasonBoundingBox(out BoundingBox bbox, out int faceCount)
        {
            bbox = BoundingBox.Empty;
            faceCount = 0;
            if (!TryGetActiveSeasonSplitMeshes(out var trunk, out var crown))
            {
                return false;
            }

            if (trunk != null)
            {
                bbox.Union(trunk.GetBoundingBox(false));
            }

            if (crown != null)
            {
                bbox.Union(crown.GetBoundingBox(false));
            }

            // The face count is filled even when the box is invalid; only the return value says
            // whether the box can be used.
            faceCount = CountFaces(trunk, crown);
            return bbox.IsValid;
        }

        private static bool TryGetDynamicPreview(Guid id, out DynamicPreviewGeometry preview)
        {
            lock (_dynamicStateLock)
            {
                return _dynamicPreviewByGuid.TryGetValue(id, out preview);
            }
        }

        /// <summary>
        /// Loads fields first so the fallback to _params.Season is meaningful.
        /// </summary>
        private TreeSeason GetActiveSeasonValue()
        {
            EnsureFieldsFromUserData();
            lock (_dynamicStateLock)
            {
                return _activeSeasonByGuid.TryGetValue(Id, out var serializedSeason) ? serializedSeason : _params.Season;
            }
        }

        /// <summary>
        /// Uses the given parameters as fallback without loading state, so UpdateParametersRuntime
        /// can ask which season a proposed parameter set would show.
        /// </summary>
        private TreeSeason GetActiveSeasonValue(TreeParameters fallbackParameters)
        {
            lock (_dynamicStateLock)
            {
                return _activeSeasonByGuid.TryGetValue(Id, out var serializedSeason) ? serializedSeason : fallbackParameters.Season;
            }
        }

        internal void EnsureVegetationDataLoaded()
        {
            EnsureVegetationData();
        }

        /// <summary>
        /// Central gate for the instanced path. It needs placements, a non-empty variant cache for
        /// the active season, and draw data with at least one placement and a valid box; any
        /// failure sends drawing, bounds and picking to the mesh fallbacks.
        /// </summary>
        private bool TryGetInstanceDrawData(out VegetationVariantCache variantCache, out VegetationInstanceDrawData drawData)
        {
            variantCache = null;
            drawData = null;
            EnsureFieldsFromUserData();
            EnsureVegetationData();

            if (_placements == null || _placements.Length == 0)
            {
                return false;
            }

            var season = GetActiveSeasonValue();
            // Passing the runtime flag lets a Lift or Bulge change reuse the existing prototypes
            // instead of building new ones.
            variantCache = EnsureVariantCache(season, _useRuntimeProfileDeformation);
            if (variantCache?.Variants == null || variantCache.Variants.Length == 0)
            {
                return false;
            }

            drawData = GetOrBuildInstanceDrawData(season, variantCache);
            return drawData != null && drawData.PlacementCount > 0 && drawData.BoundingBox.IsValid;
        }

        /// <summary>
        /// Exposes the variant prototypes and their draw data together for callers that render or
        /// analyse instances themselves.
        /// </summary>
        internal bool TryGetInstanceDrawSource(out VegetationMeshGeometry[] variants, out VegetationInstanceDrawData drawData)
        {
            variants = null;
            drawData = null;

            if (!TryGetInstanceDrawData(out var variantCache, out drawData) ||
                variantCache?.Variants == null)
            {
                return false;
            }

            variants = variantCache.Variants;
            return true;
        }

        /// <summary>
        /// Has three outcomes: the cached data is returned when season, signature, placements array
        /// and prototype scaling all match; the cached transform buffers are reused with fresh
        /// bounds and counts when only the scale-independent fields changed; otherwise every
        /// transform is rebuilt.
        /// </summary>
        private VegetationInstanceDrawData GetOrBuildInstanceDrawData(TreeSeason season, VegetationVariantCache variantCache)
        {
            var requestedSignature = CreateVariantSignature(_params, season);
            var placements = _placements;
            if (placements == null || placements.Length == 0)
            {
                return null;
            }

            // Ratios of requested to prototype crown width and height; e.g. a prototype built at
            // Height 10 and requested at Height 12 gives zScale 1.2 and draws every tree 20%
            // taller.
            GetDimensionScale(requestedSignature, variantCache.Signature, out var xyScale, out var zScale);
            // Profile deformation applies only while the object is in runtime-deformation mode and
            // the gap between prototype and request is a Lift or Bulge difference.
            var useProfileDeformation = _useRuntimeProfileDeformation &&
                CanUseRuntimeProfileDeformation(variantCache.Signature, requestedSignature);

            // Placements are compared by reference. SetVegetationData,
            // InvalidateSynthesizedPlacement and OnDuplicate always install a new array, so an
            // unchanged reference means unchanged placements.
            if (_instanceDrawData != null &&
                _instanceDrawData.Season == season &&
                _instanceDrawData.Signature.Equals(requestedSignature) &&
                _instanceDrawData.Placements == placements &&
                InstanceDrawDataMatchesPrototype(_instanceDrawData, variantCache.Signature, xyScale, zScale, useProfileDeformation))
            {
                return _instanceDrawData;
            }

            // Placements are immutable. Once variant transforms exist, changing dimensions
            // can reuse them and apply the size ratio at draw time instead of rebuilding.
            if (_instanceDrawData != null &&
                _instanceDrawData.Placements == placements &&
                _instanceDrawData.TransformsByVariant != null &&
                _instanceDrawData.UseProfileDeformation == useProfileDeformation &&
                NearlyEqual(_instanceDrawData.PrototypeScaleXy, xyScale) &&
                NearlyEqual(_instanceDrawData.PrototypeScaleZ, zScale))
            {
                // The scale ratios and deformation mode match, so the stored matrices still hold;
                // bounds, counts and the signature depend on the new request and are recomputed.
                ComputeInstanceStats(
                    placements,
                    variantCache,
                    requestedSignature,
                    xyScale,
                    zScale,
                    useProfileDeformation,
                    out var stableBounds,
                    out var stableFaceCount,
                    out var stableVertexCount);

                // The new record keeps the old transforms and reference point but takes the
                // current version, which UpdateParametersRuntime advances instead of clearing the
                // cache.
                _instanceDrawData = new VegetationInstanceDrawData(
                    season,
                    requestedSignature,
                    placements,
                    _instanceDrawData.TransformsByVariant,
                    _instanceDrawData.ReferencePoint,
                    stableBounds,
                    placements.Length,
                    stableFaceCount,
                    stableVertexCount,
                    _instanceDrawDataVersion,
                    xyScale,
                    zScale,
                    useProfileDeformation,
                    variantCache.Signature.Height,
                    variantCache.Signature.Lift,
                    variantCache.Signature.Bulge,
                    requestedSignature.Height,
                    requestedSignature.Lift,
                    requestedSignature.Bulge,
                    (int)requestedSignature.CrownStyle);
                return _instanceDrawData;
            }

            // A first pass counts placements per slot so each slot's buffer is sized exactly; e.g.
            // three placements mapping to slots 2, 2 and 5 give buffers of 32 and 16 floats and
            // leave the other slots null.
            var counts = new int[BatchVariantCount];
            for (var placementIndex = 0; placementIndex < placements.Length; placementIndex++)
            {
                counts[GetVariantIndex(placements[placementIndex].Seed, placementIndex)]++;
            }

            var buffers = new float[BatchVariantCount][];
            var offsets = new int[BatchVariantCount];
            for (var variantIndex = 0; variantIndex < BatchVariantCount; variantIndex++)
            {
                if (counts[variantIndex] > 0)
                {
                    // Each placement takes 16 floats, one 4x4 matrix.
                    buffers[variantIndex] = new float[counts[variantIndex] * 16];
                }
            }

            var bounds = BoundingBox.Empty;
            var faceCount = 0;
            var vertexCount = 0;
            var referencePoint = GetInstanceDrawReferencePoint(placements);
            // With profile deformation the bounds are widened horizontally by the largest radial
            // growth the Bulge change can cause, since that change is not part of the matrices.
            var boundsScale = useProfileDeformation
                ? GetProfileBoundsHorizontalScale(requestedSignature, variantCache.Signature)
                : 1.0;
            GetVariantStats(variantCache, out var variantBoxes, out var variantFaceCounts, out var variantVertexCounts);

            // Build transforms relative to a reference point so instanced drawing keeps
            // float precision far from the world origin.
            for (var placementIndex = 0; placementIndex < placements.Length; placementIndex++)
            {
                var placement = placements[placementIndex];
                // The second pass writes each matrix into its slot's buffer at the running offset.
                var variantIndex = GetVariantIndex(placement.Seed, placementIndex);
                var target = buffers[variantIndex];
                var offset = offsets[variantIndex];
                if (useProfileDeformation)
                {
                    // With profile deformation the matrix holds only the placement's own frame and
                    // scale; the dimension ratios stay out of it, as UseProfileDeformation
                    // records.
                    WritePlacementTransform(placement, target, offset, referencePoint);
                }
                else
                {
                    WritePlacementTransform(placement, target, offset, referencePoint, xyScale, zScale);
                }
                offsets[variantIndex] += 16;

                // Placements whose slot lies beyond the variant stats still get a transform but
                // add nothing to counts or bounds.
                if (variantIndex >= variantBoxes.Length)
                {
                    continue;
                }

                // Totals count each drawn copy, so 100 placements of a 500-face variant add 50,000
                // faces.
                faceCount += variantFaceCounts[variantIndex];
                vertexCount += variantVertexCounts[variantIndex];

                var variantBox = variantBoxes[variantIndex];
                if (!variantBox.IsValid)
                {
                    continue;
                }

                // Bounds use the same scale ratios the matrices use, times any profile widening.
                UnionPlacementBounds(ref bounds, placement, variantBox, xyScale * boundsScale, zScale);
            }

            _instanceDrawData = new VegetationInstanceDrawData(
                season,
                requestedSignature,
                placements,
                buffers,
                referencePoint,
                bounds,
                placements.Length,
                faceCount,
                vertexCount,
                _instanceDrawDataVersion,
                xyScale,
                zScale,
                useProfileDeformation,
                variantCache.Signature.Height,
                variantCache.Signature.Lift,
                variantCache.Signature.Bulge,
                requestedSignature.Height,
                requestedSignature.Lift,
                requestedSignature.Bulge,
                (int)requestedSignature.CrownStyle);

            return _instanceDrawData;
        }

        /// <summary>
        /// Cached data matches the current prototype only when it used the same deformation mode
        /// and scale ratios and was built against the same prototype Height, Lift and Bulge, each
        /// within 1e-9.
        /// </summary>
        private static bool InstanceDrawDataMatchesPrototype(VegetationInstanceDrawData drawData,
            TreeParameters prototype,
            double xyScale,
            double zScale,
            bool useProfileDeformation)
        {
            if (drawData == null)
            {
                return false;
            }

            return drawData.UseProfileDeformation == useProfileDeformation &&
                NearlyEqual(drawData.PrototypeScaleXy, xyScale) &&
                NearlyEqual(drawData.PrototypeScaleZ, zScale) &&
                NearlyEqual(drawData.PrototypeHeight, prototype.Height) &&
                NearlyEqual(drawData.PrototypeLift, prototype.Lift) &&
                NearlyEqual(drawData.PrototypeBulge, prototype.Bulge);
        }

        /// <summary>
        /// Repeats the bounds and counting pass of a full rebuild without writing matrices, for the
        /// path that reuses existing transform buffers.
        /// </summary>
        private static void ComputeInstanceStats(IReadOnlyList<VegetationPlacement> placements,
            VegetationVariantCache variantCache,
            TreeParameters requested,
            double xyScale,
            double zScale,
            bool useProfileDeformation,
            out BoundingBox bounds,
            out int faceCount,
            out int vertexCount)
        {
            bounds = BoundingBox.Empty;
            faceCount = 0;
            vertexCount = 0;

            // Null placements or variants leave empty bounds and zero counts.
            if (placements == null || variantCache?.Variants == null)
            {
                return;
            }

            var profileXyScale = useProfileDeformation
                ? GetProfileBoundsHorizontalScale(requested, variantCache.Signature)
                : 1.0;
            GetVariantStats(variantCache, out var variantBoxes, out var variantFaceCounts, out var variantVertexCounts);

            for (var placementIndex = 0; placementIndex < placements.Count; placementIndex++)
            {
                var variantIndex = GetVariantIndex(placements[placementIndex].Seed, placementIndex);
                if (variantIndex >= variantBoxes.Length)
                {
                    continue;
                }

                faceCount += variantFaceCounts[variantIndex];
                vertexCount += variantVertexCounts[variantIndex];

                var variantBox = variantBoxes[variantIndex];
                if (!variantBox.IsValid)
                {
                    continue;
                }

                UnionPlacementBounds(ref bounds, placements[placementIndex], variantBox, xyScale * profileXyScale, zScale);
            }
        }

        /// <summary>
        /// Moves a local axis-aligned box into world space without visiting its eight corners: the
        /// center goes through the full matrix, and each world half-extent is the sum of absolute
        /// matrix entries times the local half-extents.
        /// </summary>
        private static void UnionPlacementBounds(ref BoundingBox bounds,
            VegetationPlacement placement,
            BoundingBox variantBox,
            double xyScale,
            double zScale)
        {
            var plane = placement.Orientation;
            // A non-positive stored scale is treated as 1, as in WritePlacementTransform and
            // CreatePlacementTransform.
            var placementScale = placement.Scale <= 0.0 ? 1.0 : placement.Scale;
            var sx = placementScale * SanitizeScale(xyScale);
            var sy = placementScale * SanitizeScale(xyScale);
            var sz = placementScale * SanitizeScale(zScale);
            var x = plane.XAxis;
            var y = plane.YAxis;
            var z = plane.ZAxis;
            var origin = plane.Origin;

            // Matrix columns are the plane axes scaled per axis; e.g. an unrotated placement with
            // scale 2 and xyScale 1.5 gives m00 = 3, so a local half-width of 1 becomes 3.
            var m00 = x.X * sx;
            var m01 = y.X * sy;
            var m02 = z.X * sz;
            var m10 = x.Y * sx;
            var m11 = y.Y * sy;
            var m12 = z.Y * sz;
            var m20 = x.Z * sx;
            var m21 = y.Z * sy;
            var m22 = z.Z * sz;

            var centerX = 0.5 * (variantBox.Min.X + variantBox.Max.X);
            var centerY = 0.5 * (variantBox.Min.Y + variantBox.Max.Y);
            var centerZ = 0.5 * (variantBox.Min.Z + variantBox.Max.Z);
            var halfX = 0.5 * (variantBox.Max.X - variantBox.Min.X);
            var halfY = 0.5 * (variantBox.Max.Y - variantBox.Min.Y);
            var halfZ = 0.5 * (variantBox.Max.Z - variantBox.Min.Z);

            var worldCenterX = origin.X + m00 * centerX + m01 * centerY + m02 * centerZ;
            var worldCenterY = origin.Y + m10 * centerX + m11 * centerY + m12 * centerZ;
            var worldCenterZ = origin.Z + m20 * centerX + m21 * centerY + m22 * centerZ;

            // Absolute values make the world box cover the rotated local box whichever way its
            // axes point.
            var extentX = Math.Abs(m00) * halfX + Math.Abs(m01) * halfY + Math.Abs(m02) * halfZ;
            var extentY = Math.Abs(m10) * halfX + Math.Abs(m11) * halfY + Math.Abs(m12) * halfZ;
            var extentZ = Math.Abs(m20) * halfX + Math.Abs(m21) * halfY + Math.Abs(m22) * halfZ;

            var placementBox = new BoundingBox(
                new Point3d(worldCenterX - extentX, worldCenterY - extentY, worldCenterZ - extentZ),
                new Point3d(worldCenterX + extentX, worldCenterY + extentY, worldCenterZ + extentZ));

            // The first valid placement box seeds the bounds and later ones are unioned.
            if (bounds.IsValid)
            {
                bounds.Union(placementBox);
            }
            else
            {
                bounds = placementBox;
            }
        }

        /// <summary>
        /// Computes box and counts once per slot, so the per-placement loops only index arrays.
        /// Null slots, as in exact caches, get an empty box and zero counts.
        /// </summary>
        private static void GetVariantStats(VegetationVariantCache variantCache,
            out BoundingBox[] boxes,
            out int[] faceCounts,
            out int[] vertexCounts)
        {
            var variants = variantCache.Variants;
            boxes = new BoundingBox[variants.Length];
            faceCounts = new int[variants.Length];
            vertexCounts = new int[variants.Length];

            for (var variantIndex = 0; variantIndex < variants.Length; variantIndex++)
            {
                var variant = variants[variantIndex];
                if (variant == null)
                {
                    boxes[variantIndex] = BoundingBox.Empty;
                    continue;
                }

                boxes[variantIndex] = GetVariantBoundingBox(variant);
                faceCounts[variantIndex] = variant.Combined?.Faces.Count ?? 0;
                vertexCounts[variantIndex] = variant.Combined?.Vertices.Count ?? 0;
            }
        }

        /// <summary>
        /// Prefers the combined mesh; otherwise unions whichever of trunk and crown exist, and
        /// returns an invalid box when neither does.
        /// </summary>
        private static BoundingBox GetVariantBoundingBox(VegetationMeshGeometry variant)
        {
            var bbox = BoundingBox.Empty;
            if (variant?.Combined != null)
            {
                return variant.Combined.GetBoundingBox(false);
            }

            if (variant?.Trunk != null)
            {
                bbox = variant.Trunk.GetBoundingBox(false);
            }

            if (variant?.Crown != null)
            {
                var crownBox = variant.Crown.GetBoundingBox(false);
                if (bbox.IsValid)
                {
                    bbox.Union(crownBox);
                }
                else
                {
                    bbox = crownBox;
                }
            }

            return bbox;
        }

        /// <summary>
        /// One placement gives its origin snapped down to the 4096 grid; several give the center of
        /// the box around all valid origins; none, or none valid, gives the world origin. Matrices
        /// are written relative to this point.
        /// </summary>
        private static Point3d GetInstanceDrawReferencePoint(IReadOnlyList<VegetationPlacement> placements)
        {
            if (placements == null || placements.Count == 0)
            {
                return Point3d.Origin;
            }

            if (placements.Count == 1)
            {
                return QuantizeInstanceReferencePoint(placements[0].Orientation.Origin);
            }

            var bounds = BoundingBox.Empty;
            for (var i = 0; i < placements.Count; i++)
            {
                var point = placements[i].Orientation.Origin;
                if (point.IsValid)
                {
                    bounds.Union(point);
                }
            }

            // The center is not snapped, so changing any outer placement moves the reference
            // point.
            return bounds.IsValid ? bounds.Center : Point3d.Origin;
        }

        private static Point3d QuantizeInstanceReferencePoint(Point3d point)
        {
            if (!point.IsValid)
            {
                return Point3d.Origin;
            }

            return new Point3d(
                QuantizeInstanceReferenceCoordinate(point.X),
                QuantizeInstanceReferenceCoordinate(point.Y),
                QuantizeInstanceReferenceCoordinate(point.Z));
        }

        /// <summary>
        /// Snaps down to a multiple of InstanceReferenceTileSize: 10000 gives 8192 and -100 gives
        /// -4096, because Math.Floor rounds toward negative infinity. NaN and infinities become 0.
        /// </summary>
        private static double QuantizeInstanceReferenceCoordinate(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return 0.0;
            }

            return Math.Floor(value / InstanceReferenceTileSize) * InstanceReferenceTileSize;
        }

        /// <summary>
        /// Writes a 4x4 matrix as 16 floats column by column: three scaled axis columns with zero
        /// w, then the translation relative to referencePoint with w 1.
        /// </summary>
        private static void WritePlacementTransform(VegetationPlacement placement,
            float[] target,
            int offset,
            Point3d referencePoint,
            double xyScale = 1.0,
            double zScale = 1.0)
        {
            var plane = placement.Orientation;
            var placementScale = placement.Scale <= 0.0 ? 1.0 : placement.Scale;
            var sx = placementScale * SanitizeScale(xyScale);
            var sy = placementScale * SanitizeScale(xyScale);
            var sz = placementScale * SanitizeScale(zScale);
            var x = plane.XAxis;
            var y = plane.YAxis;
            var z = plane.ZAxis;
            var origin = plane.Origin;

            target[offset] = (float)(x.X * sx);
            target[offset + 1] = (float)(x.Y * sx);
            target[offset + 2] = (float)(x.Z * sx);
            target[offset + 3] = 0.0f;

            target[offset + 4] = (float)(y.X * sy);
            target[offset + 5] = (float)(y.Y * sy);
            target[offset + 6] = (float)(y.Z * sy);
            target[offset + 7] = 0.0f;

            target[offset + 8] = (float)(z.X * sz);
            target[offset + 9] = (float)(z.Y * sz);
            target[offset + 10] = (float)(z.Z * sz);
            target[offset + 11] = 0.0f;

            // The subtraction happens in double before the float cast.
            target[offset + 12] = (float)(origin.X - referencePoint.X);
            target[offset + 13] = (float)(origin.Y - referencePoint.Y);
            target[offset + 14] = (float)(origin.Z - referencePoint.Z);
            target[offset + 15] = 1.0f;
        }

        /// <summary>
        /// Same matrix as WritePlacementTransform in double precision and Rhino's row-major form,
        /// with the absolute origin as translation. Picking, ray depth, the BVH source and batch
        /// mesh duplication all use it.
        /// </summary>
        private static Transform CreatePlacementTransform(VegetationPlacement placement, double xyScale = 1.0, double zScale = 1.0)
        {
            var plane = placement.Orientation;
            var placementScale = placement.Scale <= 0.0 ? 1.0 : placement.Scale;
            var sx = placementScale * SanitizeScale(xyScale);
            var sy = placementScale * SanitizeScale(xyScale);
            var sz = placementScale * SanitizeScale(zScale);

            var x = plane.XAxis;
            var y = plane.YAxis;
            var z = plane.ZAxis;
            var origin = plane.Origin;

            var transform = Transform.Identity;
            transform.M00 = x.X * sx;
            transform.M01 = y.X * sy;
            transform.M02 = z.X * sz;
            transform.M03 = origin.X;

            transform.M10 = x.Y * sx;
            transform.M11 = y.Y * sy;
            transform.M12 = z.Y * sz;
            transform.M13 = origin.Y;

            transform.M20 = x.Z * sx;
            transform.M21 = y.Z * sy;
            transform.M22 = z.Z * sz;
            transform.M23 = origin.Z;

            return transform;
        }

        /// <summary>Clears temporary display-only replacements for multiple tree objects.</summary>
        public static void ClearDynamicPreviews(IEnumerable<Guid> ids)
        {
            // A null sequence does nothing; only the preview entries are removed.
            if (ids == null)
            {
                return;
            }

            lock (_dynamicStateLock)
            {
                foreach (Guid id in ids)
                {
                    _dynamicPreviewByGuid.Remove(id);
                }
            }
        }

        /// <summary>
        /// Removes the runtime-preview markers under the lock, then re-enables the diagram
        /// conduit's preview for each id outside it. The sequence is enumerated twice, so it must
        /// be re-enumerable.
        /// </summary>
        internal static void ClearRuntimeGeometryPreviews(IEnumerable<Guid> ids)
        {
            if (ids == null)
            {
                return;
            }

            lock (_dynamicStateLock)
            {
                foreach (Guid id in ids)
                {
                    _runtimeGeometryPreviewVersionByGuid.Remove(id);
                }
            }

            var conduit = SyrarixData.DiagramConduit;
            if (conduit != null)
            {
                foreach (Guid id in ids)
                {
                    conduit.SetPreviewSuppressed(id, false);
                }
            }
        }

        /// <summary>
        /// Sets the season while preserving the Rhino object id. Optimized for very fast season flips.
        /// </summary>
        public bool SetActiveSeason(TreeSeason newSeason, bool force = false, bool warmOtherOnForce = true)
        {
            EnsureFieldsFromUserData();

            TreeSeason current;
            lock (_dynamicStateLock)
            {
                current = _activeSeasonByGuid.TryGetValue(Id, out var serializedSeason)
                    ? serializedSeason
                    : _params.Season;
            }

            // Without force, an unchanged season is a no-op.
            var changed = newSeason != current;
            if (!force && !changed)
            {
                return false;
            }

            if (changed || force)
            {
                lock (_dynamicStateLock)
                {
                    _activeSeasonByGuid[Id] = newSeason;
                }

                // Only the non-stored season needs alternate meshes; the stored one is the
                // document mesh.
                if (newSeason != _params.Season && !UsesInstanceDrawGeometry())
                {
                    EnsureAlternateMeshes(newSeason);
                }
            }

            // The other season is chosen relative to _params.Season, not newSeason. Forcing the
            // stored season preloads the alternate one; forcing the alternate season repeats the
            // call above, which EnsureAlternateMeshes answers from its cache.
            if (force && warmOtherOnForce && !UsesInstanceDrawGeometry())
            {
                // Preload the non-active season once.
                TreeSeason other = _params.Season == TreeSeason.Summer ? TreeSeason.Winter : TreeSeason.Summer;
                EnsureAlternateMeshes(other);
            }

            return changed;
        }

        /// <summary>
        /// Lighter variant for instanced trees: it records the season and invalidates draw data so
        /// the next draw picks the other variant cache, without building alternate meshes. It
        /// returns true whenever it wrote.
        /// </summary>
        internal bool SetActiveSeasonRuntime(TreeSeason newSeason, bool force = false)
        {
            EnsureFieldsFromUserData();

            TreeSeason current;
            lock (_dynamicStateLock)
            {
                current = _activeSeasonByGuid.TryGetValue(Id, out var serializedSeason)
                    ? serializedSeason
                    : _params.Season;
            }

            if (!force && current == newSeason)
            {
                return false;
            }

            lock (_dynamicStateLock)
            {
                _activeSeasonByGuid[Id] = newSeason;
            }

            InvalidateInstanceDrawData();
            return true;
        }

        /// <summary>
        /// Clamps to [0,1], e.g. 1.4 becomes 1.0, and ignores changes within 1e-9. A real change is
        /// persisted at once. Porosity is zeroed in variant signatures, so this does not invalidate
        /// prototypes or instance data.
        /// </summary>
        public bool SetPorosity(double porosity)
        {
            EnsureFieldsFromUserData();

            var clamped = Math.Max(0.0, Math.Min(1.0, porosity));
            if (Math.Abs(_params.Porosity - clamped) <= 0.000000001)
            {
                return false;
            }

            _params.Porosity = clamped;
            SyncPersistentUserData();

            return true;
        }

        /// <summary>
        /// Clamped and compared like porosity; the transparent materials are invalidated so the
        /// next shaded draw rebuilds them at the new value.
        /// </summary>
        public bool SetTransparency(double transparency, bool commitPersistentData = true)
        {
            EnsureFieldsFromUserData();

            var clamped = Math.Max(0.0, Math.Min(1.0, transparency));
            if (Math.Abs(_params.Transparency - clamped) <= 0.000000001)
            {
                return false;
            }

            _params.Transparency = clamped;
            InvalidateDisplayMaterials();
            // Only force user-data persistence when explicitly requested (e.g. on commit).
            if (commitPersistentData)
            {
                SyncPersistentUserData();
            }

            return true;
        }

        internal float GetDisplayOpacity()
        {
            EnsureFieldsFromUserData();
            return _params.GetDisplayOpacity();
        }

        /// <summary>
        /// Maps a 0–1 opacity to a byte with Math.Round's default to-even rounding: 0.5 gives
        /// 127.5, which rounds to 128. Values outside the range are clamped to 0 or 255.
        /// </summary>
        internal static byte ToOpacityByte(float opacity)
        {
            return (byte)Math.Clamp((int)Math.Round(opacity * 255.0), 0, 255);
        }

        private void InvalidateDisplayMaterials()
        {
            // NaN forces EnsureTransparentMaterials to rebuild, because no comparison with NaN
            // succeeds.
            _displayMaterialTransparency = double.NaN;
        }

        /// <summary>
        /// Transparency up to 1e-6 uses the shared opaque static material; anything higher uses
        /// this object's transparent pair.
        /// </summary>
        private DisplayMaterial GetTrunkMaterial(double transparency)
        {
            if (transparency <= 0.000001)
            {
                return TrunkMat;
            }

            EnsureTransparentMaterials(transparency);
            return _transparentTrunkMat;
        }

        private DisplayMaterial GetCrownMaterial(double transparency)
        {
            if (transparency <= 0.000001)
            {
                return CrownMat;
            }

            EnsureTransparentMaterials(transparency);
            return _transparentCrownMat;
        }

        /// <summary>
        /// Rebuilds both materials together when either is missing or the transparency differs by
        /// more than 1e-6, so the pair always belongs to one value.
        /// </summary>
        private void EnsureTransparentMaterials(double transparency)
        {
            if (_transparentTrunkMat != null &&
                _transparentCrownMat != null &&
                Math.Abs(_displayMaterialTransparency - transparency) <= 0.000001)
            {
                return;
            }

            _displayMaterialTransparency = transparency;
            _transparentTrunkMat = new DisplayMaterial(TrunkColor) { Transparency = transparency };
            _transparentCrownMat = new DisplayMaterial(CrownColor) { Transparency = transparency };
        }

        /// <summary>
        /// Applies new parameters to an instanced tree without rebuilding the document mesh. It
        /// returns false for non-instanced trees, non-positive Height, or unchanged parameters
        /// unless forced. Without a commit the change stays runtime-only and is marked as a runtime
        /// preview; with one it is synced, committed and flagged for baking.
        /// </summary>
        internal bool UpdateParametersRuntime(TreeParameters parameters, bool commitPersistentData = true, bool force = false, bool refreshInstanceDrawData = true)
        {
            EnsureFieldsFromUserData();
            EnsureVegetationData();

            // Runtime dimension updates target instanced batch geometry.
            if (!UsesInstanceDrawGeometry() || parameters.Height <= 0.0)
            {
                return false;
            }

            if (!force && _params.Equals(parameters))
            {
                return false;
            }

            var previousParameters = _params;
            var previousSeason = GetActiveSeasonValue();
            var requestedSeason = GetActiveSeasonValue(parameters);
            // Point trees take their single placement's seed from the parameters, so a seed change
            // needs a new synthesized placement; batch placements keep their own seeds.
            var distributionChanged = _mode == VegetationPlacementMode.Point && previousParameters.Seed != parameters.Seed;
            // The flag is reset and set again only for a non-committing edit that keeps the season
            // and differs only in Lift or Bulge, so a commit always gets prototypes built for the
            // exact values.
            _useRuntimeProfileDeformation = false;
            if (!commitPersistentData && previousSeason == requestedSeason)
            {
                var previousSignature = CreateVariantSignature(previousParameters, previousSeason);
                var requestedSignature = CreateVariantSignature(parameters, requestedSeason);
                _useRuntimeProfileDeformation = CanUseRuntimeProfileDeformation(previousSignature, requestedSignature);
            }

            _params = parameters;
            InvalidateDisplayMaterials();
            // The alternate meshes were built from the old parameters.
            _alternateCombined = null;
            _alternateTrunk = null;
            _alternateCrown = null;
            // A parameter change can keep the same placements while the instance
            // transforms no longer match the live parameters. Drop that cache here so selection,
            // hover and picking never use stale geometry.
            if (distributionChanged)
            {
                InvalidateSynthesizedPlacement();
            }
            else if (_instanceDrawData != null && _instanceDrawData.Placements == _placements)
            {
                // Placements are unchanged, so only the version advances and
                // GetOrBuildInstanceDrawData can reuse the transform buffers if the scale ratios
                // still match.
                AdvanceInstanceDrawDataVersion();
            }
            else
            {
                InvalidateInstanceDrawData();
            }

            // Building the draw data now, under a measured section, moves its cost out of the next
            // draw and records its size.
            if (refreshInstanceDrawData)
            {
                using (VegetationPerformanceLog.Measure("runtime params: refresh active instance data"))
                {
                    if (TryGetInstanceDrawData(out _, out var drawData))
                    {
                        VegetationPerformanceLog.SetMetric("vertices", drawData.VertexCount);
                        VegetationPerformanceLog.SetMetric("faces", drawData.FaceCount);
                    }
                }
            }

            // Committing writes user data, commits the object and records that the document mesh
            // no longer matches.
            if (commitPersistentData)
            {
                using (VegetationPerformanceLog.Measure("runtime params: sync persistent data"))
                {
                    SyncPersistentSceneData();
                }

                using (VegetationPerformanceLog.Measure("runtime params: commit persistent data"))
                {
                    CommitChanges();
                }
                MarkBakedGeometryStale();
            }

            // A commit lifts the runtime-preview marker; an uncommitted change sets it.
            if (commitPersistentData)
            {
                ClearRuntimeGeometryPreviews(new[] { Id });
            }
            else
            {
                MarkRuntimeGeometryPreview(Id);
            }

            return true;
        }

        /// <summary>
        /// True whenever placements exist, which after EnsureVegetationData includes point trees
        /// with a positive Height, because one placement is synthesized for them.
        /// </summary>
        private bool UsesInstanceDrawGeometry()
        {
            EnsureVegetationData();
            return _placements != null && _placements.Length > 0;
        }

        /// <summary>BVH acceleration: a single-placement tree exposes its prototype mesh and one world transform.</summary>
        internal bool TryGetBvhInstanceSource(
            TreeSeason season,
            out Mesh prototypeCombined,
            out Transform placementToWorld)
        {
            prototypeCombined = null;
            placementToWorld = Transform.Identity;

            EnsureFieldsFromUserData();
            EnsureVegetationData();
            // Only a single placement qualifies. The returned prototype is the shared cache entry
            // and must not be changed, since other placements and objects draw it.
            if (_placements == null || _placements.Length != 1 || _params.Height <= 0.0)
            {
                return false;
            }

            var requestedSignature = CreateVariantSignature(_params, season);
            // Uses the signature overload without runtime deformation, so Lift and Bulge must
            // match the prototype exactly.
            var cache = EnsureVariantCache(requestedSignature);
            if (cache?.Variants == null)
            {
                return false;
            }

            var placement = _placements[0];
            var variantIndex = GetVariantIndex(placement.Seed, 0);
            var variant = variantIndex < cache.Variants.Length ? cache.Variants[variantIndex] : null;
            if (variant?.Combined == null || variant.Combined.Faces.Count == 0)
            {
                return false;
            }

            // Dimension ratios are folded into the returned matrix.
            GetDimensionScale(requestedSignature, cache.Signature, out var xyScale, out var zScale);
            prototypeCombined = variant.Combined;
            placementToWorld = CreatePlacementTransform(placement, xyScale, zScale);
            return true;
        }

        /// <summary>
        /// A cache hit needs a combined mesh, at least one part and a matching season. Height of
        /// zero or less, or a failed build, returns early and leaves the previous alternate fields
        /// as they were.
        /// </summary>
        private void EnsureAlternateMeshes(TreeSeason season)
        {
            if (_alternateCombined != null &&
                (_alternateTrunk != null || _alternateCrown != null) &&
                _alternateSeason == season)
            {
                return;
            }

            using (VegetationPerformanceLog.Measure($"season: build alternate {season} geometry"))
            {
                // Only the season differs from the live parameters.
                var p = _params;
                p.Season = season;

                if (p.Height <= 0.0)
                {
                    return;
                }

                var geometry = BuildSeasonGeometry(p);
                if (geometry == null)
                {
                    return;
                }

                // The three meshes and the season tag are stored together, so they always describe
                // one build.
                _alternateTrunk = geometry.Trunk;
                _alternateCrown = geometry.Crown;
                _alternateCombined = geometry.Combined;
                _alternateSeason = season;
            }
        }

        /// <summary>
        /// Batches, and point trees with a synthesized placement, build through the variant caches;
        /// otherwise the mesh factory builds one tree at _plane.
        /// </summary>
        private VegetationMeshGeometry BuildSeasonGeometry(TreeParameters parameters)
        {
            EnsureVegetationData();
            if (_placements != null && _placements.Length > 0)
            {
                return BuildBatchGeometry(parameters, _placements);
            }

            return VegetationMeshFactory.Build(parameters, _plane);
        }

        /// <summary>Creates a single tree placed at <paramref name="origin"/> using its own orientation plane.</summary>
        public static Guid Create(TreeParameters p, Point3d origin, RhinoDoc doc, int layerIndex)
        {
            // CreatePoint replaces the season with the one derived for the document before
            // building.
            return CreatePoint(p, origin, doc, layerIndex);
        }

        /// <summary>Creates a single tree placed at <paramref name="orientation"/>.Origin using its own plane.</summary>
        public static Guid Create(TreeParameters p, Plane orientation, RhinoDoc doc, int layerIndex)
        {
            return CreatePoint(p, orientation, doc, layerIndex);
        }

        /// <summary>Builds a single tree object at <paramref name="orientation"/>.Origin without adding to a document.</summary>
        public static VegetationElement Build(TreeParameters p, Plane orientation, int layerIndex)
        {
            return BuildPoint(p, orientation, layerIndex);
        }

        private static bool IsWorldZ(Plane plane) => VegetationMeshFactory.IsWorldZ(plane);

        /// <summary>
        /// Objects hidden in this viewport report an empty box. Otherwise the display box, which
        /// covers previews, instances and runtime transforms, takes precedence over the base mesh
        /// box.
        /// </summary>
        protected override BoundingBox GetBoundingBox(RhinoViewport viewport)
        {
            if (!IsVisibleInDocument(viewport))
            {
                return BoundingBox.Empty;
            }

            BoundingBox displayBox;
            if (!TryGetDisplayBoundingBox(out displayBox))
            {
                displayBox = base.GetBoundingBox(viewport);
            }

            return displayBox;
        }

        /// <summary>
        /// Layer and per-viewport visibility are checked before the base decision.
        /// </summary>
        public override bool IsActiveInViewport(RhinoViewport viewport)
        {
            if (!IsVisibleInDocument(viewport))
            {
                return false;
            }

            return base.IsActiveInViewport(viewport);
        }

        internal bool IsVisibleInDocument(RhinoViewport viewport = null)
        {
            return IsEffectivelyVisible(this, viewport);
        }

        /// <summary>
        /// Order matters: deleted objects are never visible, but an object under a dynamic
        /// transform counts as visible before the hidden and attribute checks. Without a document
        /// the object is treated as visible, and a collected wrapper as invisible.
        /// </summary>
        internal static bool IsEffectivelyVisible(RhinoObject obj, RhinoViewport viewport = null)
        {
            if (obj == null)
            {
                return false;
            }

            try
            {
                if (obj.IsDeleted)
                {
                    return false;
                }

                // Objects with a dynamic transform count as visible while they are being moved.
                if (obj.HasDynamicTransform)
                {
                    return true;
                }

                if (obj.IsHidden)
                {
                    return false;
                }

                var attributes = obj.Attributes;
                if (attributes != null && !attributes.Visible)
                {
                    return false;
                }

                var doc = obj.Document ?? RhinoDoc.ActiveDoc;
                if (doc == null)
                {
                    return true;
                }

                // A missing attributes object gives layer index -1, which the layer check treats
                // as visible.
                return IsLayerEffectivelyVisible(doc, attributes?.LayerIndex ?? -1, viewport);
            }
            catch (DocumentCollectedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Walks from the object's layer up through its parents. Any deleted or hidden ancestor
        /// hides the object, as does one hidden in the given viewport. An out-of-range index, and a
        /// parent id that cannot be found, end the walk as visible.
        /// </summary>
        private static bool IsLayerEffectivelyVisible(RhinoDoc doc, int layerIndex, RhinoViewport viewport)
        {
            if (layerIndex < 0 || layerIndex >= doc.Layers.Count)
            {
                return true;
            }

            Layer layer = doc.Layers[layerIndex];
            Guid viewportId = viewport?.Id ?? Guid.Empty;
            while (layer != null)
            {
                if (layer.IsDeleted || !layer.IsVisible)
                {
                    return false;
                }

                if (viewportId != Guid.Empty && !layer.PerViewportIsVisible(viewportId))
                {
                    return false;
                }

                Guid parentId = layer.ParentLayerId;
                if (parentId == Guid.Empty)
                {
                    break;
                }

                layer = doc.Layers.FindId(parentId);
            }

            return true;
        }

        internal bool TryGetDisplayBoundingBox(out BoundingBox bbox, double paddingScale = 1.0)
        {
            return TryGetDisplayBoundingBox(out bbox, out _, paddingScale);
        }

        /// <summary>
        /// Sources in priority order: a dynamic preview, instance draw data, active-season split
        /// meshes, then tracked-source boxes for line and area batches. The active display
        /// transform is applied afterwards and padding last.
        /// </summary>
        internal bool TryGetDisplayBoundingBox(out BoundingBox bbox, out int drawnFaceCount, double paddingScale = 1.0)
        {
            bbox = BoundingBox.Empty;
            drawnFaceCount = 0;

            if (TryGetDynamicPreview(Id, out var preview) && preview.BoundingBox.IsValid)
            {
                bbox = preview.BoundingBox;
                drawnFaceCount = CountFaces(preview.Trunk, preview.Crown);
            }
            else if (TryGetInstanceDrawData(out _, out var instanceDrawData) && instanceDrawData.BoundingBox.IsValid)
            {
                bbox = instanceDrawData.BoundingBox;
                drawnFaceCount = instanceDrawData.FaceCount;
            }
            else if (!TryGetActiveSeasonBoundingBox(out bbox, out drawnFaceCount) &&
                     !TryGetTrackedSourceBoundingBox(out bbox))
            {
                return false;
            }

            // Applied to every source, so a box follows an object that is being moved.
            if (bbox.IsValid && TryGetActiveDisplayTransform(Id, out var displayTransform))
            {
                bbox.Transform(displayTransform);
            }

            if (bbox.IsValid && paddingScale > 1.0)
            {
                bbox.Inflate(GetBoundingBoxPadding(bbox, paddingScale));
            }

            return bbox.IsValid;
        }

        /// <summary>
        /// For each non-empty source id, takes the box of the effective mesh from the scene element
        /// manager, which this method owns and disposes, or else the Rhino object's geometry box;
        /// all valid boxes are unioned.
        /// </summary>
        private bool TryGetTrackedSourceBoundingBox(out BoundingBox bbox)
        {
            bbox = BoundingBox.Empty;
            EnsureVegetationData();
            if (_mode == VegetationPlacementMode.Point || _sourceObjectIds == null || _sourceObjectIds.Length == 0)
            {
                return false;
            }

            // Line/area trees fall back to the tracked source mesh/object box.
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return false;
            }

            foreach (Guid sourceId in _sourceObjectIds)
            {
                if (sourceId == Guid.Empty)
                {
                    continue;
                }

                var sourceBox = BoundingBox.Empty;
                Mesh sourceMesh = null;
                try
                {
                    if (SyrarixData.SceneElementManager?.TryGetEffectiveRhinoMesh(sourceId, out sourceMesh, out _) == true &&
                        sourceMesh != null &&
                        sourceMesh.Faces.Count > 0)
                    {
                        sourceBox = sourceMesh.GetBoundingBox(false);
                    }
                }
                finally
                {
                    sourceMesh?.Dispose();
                }

                if (!sourceBox.IsValid)
                {
                    var sourceObject = doc.Objects.FindId(sourceId);
                    if (sourceObject?.Geometry != null)
                    {
                        sourceBox = sourceObject.Geometry.GetBoundingBox(true);
                    }
                }

                if (sourceBox.IsValid)
                {
                    bbox.Union(sourceBox);
                }
            }

            return bbox.IsValid;
        }

        /// <summary>
        /// Pads each side by half the diagonal times the excess over 1; a diagonal of 20 with
        /// paddingScale 1.1 gives 1.0. A scale up to 1, an invalid box, and a tiny or non-finite
        /// diagonal give 0.
        /// </summary>
        private static double GetBoundingBoxPadding(BoundingBox bbox, double paddingScale)
        {
            if (!bbox.IsValid || paddingScale <= 1.0)
            {
                return 0.0;
            }

            var diagonal = bbox.Diagonal.Length;
            if (double.IsNaN(diagonal) || double.IsInfinity(diagonal) || diagonal <= 2.3283064365386963E-10)
            {
                return 0.0;
            }

            return diagonal * (paddingScale - 1.0) * 0.5;
        }

        /// <summary>
        /// Uses the same source order as TryGetDisplayBoundingBox, but an invalid preview or
        /// instance box falls through to the mesh and tracked-source boxes, and complete failure
        /// defers to the base implementation. The display transform is applied before the caller's
        /// xform.
        /// </summary>
        protected override bool GetTightBoundingBox(ref BoundingBox tightBox, bool growBox, Transform xform)
        {
            BoundingBox bbox;
            if (TryGetDynamicPreview(Id, out var preview))
            {
                var dynamicBox = preview.BoundingBox;
                if (dynamicBox.IsValid)
                {
                    bbox = preview.BoundingBox;
                }
                else if (!TryGetActiveSeasonBoundingBox(out bbox) &&
                         !TryGetTrackedSourceBoundingBox(out bbox))
                {
                    return base.GetTightBoundingBox(ref tightBox, growBox, xform);
                }
            }
            else if (TryGetInstanceDrawData(out _, out var instanceDrawData))
            {
                var instanceBox = instanceDrawData.BoundingBox;
                if (instanceBox.IsValid)
                {
                    bbox = instanceDrawData.BoundingBox;
                }
                else if (!TryGetActiveSeasonBoundingBox(out bbox) &&
                         !TryGetTrackedSourceBoundingBox(out bbox))
                {
                    return base.GetTightBoundingBox(ref tightBox, growBox, xform);
                }
            }
            else if (!TryGetActiveSeasonBoundingBox(out bbox) &&
                     !TryGetTrackedSourceBoundingBox(out bbox))
            {
                return base.GetTightBoundingBox(ref tightBox, growBox, xform);
            }

            if (bbox.IsValid && TryGetActiveDisplayTransform(Id, out var displayTransform))
            {
                bbox.Transform(displayTransform);
            }

            if (bbox.IsValid && xform.IsValid && xform != Rhino.Geometry.Transform.Identity)
            {
                bbox.Transform(xform);
            }

            if (!bbox.IsValid)
            {
                return false;
            }

            // With growBox the result is unioned into the caller's valid box; otherwise it
            // replaces it.
            if (growBox && tightBox.IsValid)
            {
                tightBox.Union(bbox);
            }
            else
            {
                tightBox = bbox;
            }
            return true;
        }

        /// <summary>
        /// Picks against the dynamic preview mesh first, then instanced placements, then the
        /// active-season mesh moved by any display transform. An instanced tree that yields no mesh
        /// returns no hits instead of falling back to the base mesh.
        /// </summary>
        protected override IEnumerable<ObjRef> OnPick(PickContext context)
        {
            if (context == null)
            {
                return base.OnPick(context);
            }

            if (TryGetDynamicPreviewMesh(Id, out var previewMesh))
            {
                return PickMesh(context, previewMesh);
            }

            if (TryGetInstanceDrawData(out var instanceVariantCache, out var instanceDrawData))
            {
                return TryPickInstancedVegetation(context, instanceVariantCache, instanceDrawData)
                    ? new[] { new ObjRef(this, context) }
                    : Array.Empty<ObjRef>();
            }

            if (!TryGetActiveSeasonMesh(out var mesh))
            {
                return UsesInstanceDrawGeometry() ? Array.Empty<ObjRef>() : base.OnPick(context);
            }

            if (mesh != null && TryGetActiveDisplayTransform(Id, out var displayTransform))
            {
                mesh.Transform(displayTransform);
            }

            return PickMesh(context, mesh);
        }

        /// <summary>
        /// Shaded pick mode tests mesh faces; any other mode tests wires.
        /// </summary>
        private IEnumerable<ObjRef> PickMesh(PickContext context, Mesh mesh)
        {
            var style = context.PickMode == PickMode.Shaded
                ? PickContext.MeshPickStyle.ShadedModePicking
                : PickContext.MeshPickStyle.WireframePicking;
            if (mesh != null &&
                context.PickFrustumTest(mesh, style, out _, out _, out _, out _, out _))
            {
                return new[] { new ObjRef(this, context) };
            }

            return Array.Empty<ObjRef>();
        }

        /// <summary>
        /// Returns early unless the whole drawn box, moved by any display transform, meets the pick
        /// frustum. Then placements are tested one by one and the first hit wins. Point picks cast
        /// a ray through each placement's local mesh; window and crossing picks transform mesh
        /// copies for frustum tests.
        /// </summary>
        private bool TryPickInstancedVegetation(
            PickContext context,
            VegetationVariantCache variantCache,
            VegetationInstanceDrawData drawData)
        {
            if (context == null ||
                variantCache?.Variants == null ||
                drawData?.Placements == null ||
                !drawData.BoundingBox.IsValid)
            {
                return false;
            }

            var hasDisplayTransform = TryGetActiveDisplayTransform(Id, out var displayTransform);
            var drawnBox = drawData.BoundingBox;
            if (hasDisplayTransform)
            {
                drawnBox.Transform(displayTransform);
            }

            if (!drawnBox.IsValid || !context.PickFrustumTest(drawnBox, out _))
            {
                return false;
            }

            var style = context.PickMode == PickMode.Shaded
                ? PickContext.MeshPickStyle.ShadedModePicking
                : PickContext.MeshPickStyle.WireframePicking;
            var pickRay = default(Ray3d);
            // Window and crossing picks select by region, so they never get a ray.
            var hasPickRay = context.PickStyle != PickStyle.WindowPick &&
                             context.PickStyle != PickStyle.CrossingPick &&
                             TryCreatePickRay(context.PickLine, out pickRay);
            var maxRayT = double.PositiveInfinity;

            // Only area mode clips the ray; the limit stays infinite when the source mesh is
            // missing or not hit.
            if (hasPickRay && _mode == VegetationPlacementMode.Area)
            {
                var sourceMesh = GetOrResolveSourceMesh();
                if (sourceMesh != null)
                {
                    var areaRayT = Intersection.MeshRay(sourceMesh, pickRay);
                    if (!double.IsNaN(areaRayT) && areaRayT >= 0.0)
                    {
                        // Area placements sit on the source surface; hits behind it are rejected.
                        maxRayT = areaRayT + 0.001;
                    }
                }
            }

            var placements = drawData.Placements;
            // Uses the same dimension ratios as drawing, so picks follow what is shown.
            GetDimensionScale(drawData.Signature, variantCache.Signature, out var xyScale, out var zScale);
            for (var placementIndex = 0; placementIndex < placements.Length; placementIndex++)
            {
                var variantIndex = GetVariantIndex(placements[placementIndex].Seed, placementIndex);
                var variant = variantIndex < variantCache.Variants.Length
                    ? variantCache.Variants[variantIndex]
                    : null;
                if (variant == null)
                {
                    continue;
                }

                var localBox = GetVariantBoundingBox(variant);
                if (!localBox.IsValid)
                {
                    continue;
                }

                var instanceTransform = CreatePlacementTransform(placements[placementIndex], xyScale, zScale);
                if (hasDisplayTransform)
                {
                    // The display transform acts after the placement transform, so it is
                    // multiplied on the left.
                    instanceTransform = displayTransform * instanceTransform;
                }

                // Keep a per-placement pick test so trees in dense forests remain selectable.
                var placementBox = localBox;
                placementBox.Transform(instanceTransform);
                if (!placementBox.IsValid || !context.PickFrustumTest(placementBox, out _))
                {
                    continue;
                }

                // A ray hit beyond the clip depth skips to the next placement instead of falling
                // back to a frustum test.
                if (hasPickRay)
                {
                    if (TryPickVariantWithRay(variant, instanceTransform, pickRay, out var worldT) &&
                        worldT <= maxRayT)
                    {
                        return true;
                    }
                    continue;
                }

                if (TryPickVariantWithFrustum(context, variant, instanceTransform, style))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reports the nearest hit parameter along worldRay using OnPick's source order. A zero or
        /// invalid direction returns false with worldT infinite.
        /// </summary>
        internal bool TryGetWorldPickDepth(Ray3d worldRay, out double worldT)
        {
            worldT = double.PositiveInfinity;
            if (!worldRay.Direction.IsValid || worldRay.Direction.IsZero)
            {
                return false;
            }

            if (TryGetDynamicPreviewMesh(Id, out var previewMesh))
            {
                return TryMeshRayHit(previewMesh, worldRay, out worldT);
            }

            if (TryGetInstanceDrawData(out var variantCache, out var drawData))
            {
                return TryGetInstancedWorldPickDepth(variantCache, drawData, worldRay, out worldT);
            }

            if (TryGetActiveSeasonMesh(out var mesh) && mesh != null)
            {
                if (TryGetActiveDisplayTransform(Id, out var displayTransform))
                {
                    mesh.Transform(displayTransform);
                }

                return TryMeshRayHit(mesh, worldRay, out worldT);
            }

            return false;
        }

        /// <summary>
        /// Unlike picking, this visits every placement whose box the ray enters and keeps the
        /// smallest non-negative depth, so the front-most tree of a batch defines the result.
        /// </summary>
        private bool TryGetInstancedWorldPickDepth(
            VegetationVariantCache variantCache,
            VegetationInstanceDrawData drawData,
            Ray3d worldRay,
            out double worldT)
        {
            worldT = double.PositiveInfinity;
            if (variantCache?.Variants == null || drawData?.Placements == null)
            {
                return false;
            }

            var hasDisplayTransform = TryGetActiveDisplayTransform(Id, out var displayTransform);
            var drawnBox = drawData.BoundingBox;
            if (hasDisplayTransform && drawnBox.IsValid)
            {
                drawnBox.Transform(displayTransform);
            }

            // An invalid drawn box skips the coarse rejection; each placement is then tested on
            // its own.
            if (drawnBox.IsValid && !RayIntersectsBox(worldRay, drawnBox))
            {
                return false;
            }

            var placements = drawData.Placements;
            GetDimensionScale(drawData.Signature, variantCache.Signature, out var xyScale, out var zScale);
            for (var placementIndex = 0; placementIndex < placements.Length; placementIndex++)
            {
                var variantIndex = GetVariantIndex(placements[placementIndex].Seed, placementIndex);
                var variant = variantIndex < variantCache.Variants.Length
                    ? variantCache.Variants[variantIndex]
                    : null;
                if (variant == null)
                {
                    continue;
                }

                var localBox = GetVariantBoundingBox(variant);
                if (!localBox.IsValid)
                {
                    continue;
                }

                var instanceTransform = CreatePlacementTransform(placements[placementIndex], xyScale, zScale);
                if (hasDisplayTransform)
                {
                    instanceTransform = displayTransform * instanceTransform;
                }

                var placementBox = localBox;
                placementBox.Transform(instanceTransform);
                if (!placementBox.IsValid || !RayIntersectsBox(worldRay, placementBox))
                {
                    continue;
                }

                if (TryPickVariantWithRay(variant, instanceTransform, worldRay, out var worldT0) &&
                    worldT0 >= 0.0 &&
                    worldT0 < worldT)
                {
                    worldT = worldT0;
                }
            }

            // Infinity remains only when no placement was hit.
            return !double.IsInfinity(worldT);
        }

        /// <summary>
        /// Slab test clipped to t ≥ 0, so boxes wholly behind the ray origin miss, and a near-zero
        /// direction component needs the origin inside that slab. E.g. a ray from (0,0,0) along +X
        /// against x in [2,4] and y, z in [-1,1] narrows to t in [2,4] and hits.
        /// </summary>
        private static bool RayIntersectsBox(Ray3d ray, BoundingBox box)
        {
            if (!box.IsValid)
            {
                return false;
            }

            var tMin = 0.0;
            var tMax = double.PositiveInfinity;
            var o = ray.Position;
            var d = ray.Direction;

            for (var axis = 0; axis < 3; axis++)
            {
                var origin = axis == 0 ? o.X : axis == 1 ? o.Y : o.Z;
                var direction = axis == 0 ? d.X : axis == 1 ? d.Y : d.Z;
                var min = axis == 0 ? box.Min.X : axis == 1 ? box.Min.Y : box.Min.Z;
                var max = axis == 0 ? box.Max.X : axis == 1 ? box.Max.Y : box.Max.Z;

                if (Math.Abs(direction) < 1e-12)
                {
                    if (origin < min || origin > max)
                    {
                        return false;
                    }

                    continue;
                }

                var t0 = (min - origin) / direction;
                var t1 = (max - origin) / direction;
                // Swapping handles negative direction components, where the far plane is met
                // first.
                if (t0 > t1)
                {
                    (t0, t1) = (t1, t0);
                }

                tMin = Math.Max(tMin, t0);
                tMax = Math.Min(tMax, t1);
                if (tMin > tMax)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The ray starts at the pick line's end point and points back toward its start, opposite
        /// to pickLine.Direction, with unit length.
        /// </summary>
        private static bool TryCreatePickRay(Line pickLine, out Ray3d ray)
        {
            if (!pickLine.IsValid)
            {
                ray = default;
                return false;
            }

            var direction = -pickLine.Direction;
            if (!direction.Unitize())
            {
                ray = default;
                return false;
            }

            ray = new Ray3d(pickLine.To, direction);
            return true;
        }

        /// <summary>
        /// Moves the ray into the variant's local space with the inverse placement transform, hits
        /// the combined mesh or else the trunk and then the crown, and maps the local hit back to
        /// world space. A non-invertible placement matrix never hits.
        /// </summary>
        private static bool TryPickVariantWithRay(
            VegetationMeshGeometry variant,
            Transform instanceTransform,
            Ray3d worldRay,
            out double worldT)
        {
            worldT = double.NaN;
            if (variant == null || !instanceTransform.TryGetInverse(out var inverseInstance))
            {
                return false;
            }

            var localPoint = worldRay.Position;
            localPoint.Transform(inverseInstance);
            var localDirection = worldRay.Direction;
            localDirection.Transform(inverseInstance);
            // Unitizing again is needed because scaled placements stretch the direction.
            if (!localDirection.Unitize())
            {
                return false;
            }

            var localRay = new Ray3d(localPoint, localDirection);
            if (!TryMeshRayHit(variant.Combined, localRay, out var localT) &&
                !TryMeshRayHit(variant.Trunk, localRay, out localT) &&
                !TryMeshRayHit(variant.Crown, localRay, out localT))
            {
                return false;
            }

            var worldPoint = localRay.PointAt(localT);
            worldPoint.Transform(instanceTransform);
            // Depth is measured along the world ray direction.
            worldT = (worldPoint - worldRay.Position) * worldRay.Direction;
            return true;
        }

        private static bool TryMeshRayHit(Mesh mesh, Ray3d ray, out double t)
        {
            t = double.NaN;
            if (mesh == null || mesh.Faces.Count == 0)
            {
                return false;
            }

            t = Intersection.MeshRay(mesh, ray);
            // Only hits in front of the ray origin count.
            return !double.IsNaN(t) && t >= 0.0;
        }

        /// <summary>
        /// Tries the combined mesh first, then the trunk and the crown separately.
        /// </summary>
        private static bool TryPickVariantWithFrustum(PickContext context, VegetationMeshGeometry variant, Transform instanceTransform, PickContext.MeshPickStyle pickStyle)
        {
            if (variant == null)
            {
                return false;
            }

            if (TryPickTransformedMesh(context, variant.Combined, instanceTransform, pickStyle))
            {
                return true;
            }

            return TryPickTransformedMesh(context, variant.Trunk, instanceTransform, pickStyle) ||
                   TryPickTransformedMesh(context, variant.Crown, instanceTransform, pickStyle);
        }

        /// <summary>
        /// Works on a disposable copy because the variant mesh is shared by every placement and,
        /// through the cache libraries, by other objects.
        /// </summary>
        private static bool TryPickTransformedMesh(PickContext context, Mesh mesh, Transform instanceTransform, PickContext.MeshPickStyle pickStyle)
        {
            if (context == null || mesh == null || mesh.Faces.Count == 0)
            {
                return false;
            }

            var worldMesh = mesh.DuplicateMesh();
            if (worldMesh == null)
            {
                return false;
            }

            try
            {
                worldMesh.Transform(instanceTransform);
                return context.PickFrustumTest(
                    worldMesh,
                    pickStyle,
                    out _,
                    out _,
                    out _,
                    out _,
                    out _);
            }
            finally
            {
                worldMesh.Dispose();
            }
        }

        /// <summary>
        /// Chooses geometry in priority order: a dynamic preview, instance draw data, then
        /// active-season split meshes. Instanced trees without a display transform are enrolled in
        /// VegetationInstancePool for the passes they need, and whatever is not enrolled is drawn
        /// here, by this object's renderer or directly. Section timings are gathered only when
        /// profiling was requested for this id.
        /// </summary>
        protected override void OnDraw(DrawEventArgs e)
        {
            if (!IsVisibleInDocument(e?.Viewport))
            {
                return;
            }

            VegetationDrawTelemetry.RecordObjectDraw();
            var drawProfile = TryBeginDrawProfile(Id);
            var drawStarted = drawProfile ? Stopwatch.GetTimestamp() : 0L;
            long sectionStarted = drawStarted;
            long lookupTicks = 0L;
            long transformTicks = 0L;
            long wireTicks = 0L;
            long surfaceTicks = 0L;
            long selectionTicks = 0L;

            Mesh m = null;
            Mesh c = null;
            var drawingWires = e.Display.DrawingWires;
            var drawingSurfaces = e.Display.DrawingSurfaces;
            var isSelected = false;
            var detailedWires = false;
            var detailedSelection = false;
            var usesInstancedDraw = false;
            var drewShadedInstances = false;

            var hasDynamicPreview = TryGetDynamicPreview(Id, out var dynamicPreview);
            VegetationVariantCache instanceVariantCache = null;
            VegetationInstanceDrawData instanceDrawData = null;
            // Instance data is not even looked up while a preview stands in for the tree.
            var hasInstanceDraw = !hasDynamicPreview &&
                TryGetInstanceDrawData(out instanceVariantCache, out instanceDrawData);
            // Instanced wires are drawn only when the total face count fits VegetationWireBudget;
            // non-instanced trees decide later from their own meshes.
            var detailedInstanceWires = !hasInstanceDraw || ShouldDrawDetailedInstanceWires(instanceDrawData);
            if (hasDynamicPreview)
            {
                m = dynamicPreview.Trunk;
                c = dynamicPreview.Crown;
            }
            else if (!hasInstanceDraw)
            {
                // Instanced trees skip the split meshes here; they are fetched later only if
                // instanced drawing fails.
                TryGetActiveSeasonSplitMeshes(out m, out c);
            }
            if (drawProfile)
            {
                lookupTicks += Stopwatch.GetTimestamp() - sectionStarted;
                sectionStarted = Stopwatch.GetTimestamp();
            }

            var displayTransform = Transform.Identity;
            // Preview meshes are drawn without a pushed transform.
            var hasDisplayTransform = !hasDynamicPreview && TryGetActiveDisplayTransform(Id, out displayTransform);
            if (hasDisplayTransform)
            {
                e.Display.PushModelTransform(displayTransform);
            }
            if (drawProfile)
            {
                transformTicks += Stopwatch.GetTimestamp() - sectionStarted;
                sectionStarted = Stopwatch.GetTimestamp();
            }
            try
            {
                // In the selection-menu candidate pass, an object not already selected draws only
                // its candidate highlight.
                var useSelectionMenuCandidateColor =
                    e.Display.InSelectionMenuCandidatePass() &&
                    IsSelected(true) <= 0;

                isSelected = IsSelected(false) > 0 || IsHighlighted(false) > 0 || useSelectionMenuCandidateColor;

                var opacity = GetDisplayOpacity();
                var opacityByte = ToOpacityByte(opacity);
                // Zero opacity hides surfaces and preview wires from the host view; selection
                // highlighting can still draw.
                var hiddenToHostView = opacityByte == 0;
                var canDrawShadedPreview = drawingSurfaces && !hiddenToHostView;
                var canDrawWirePreview = drawingWires && !isSelected && !useSelectionMenuCandidateColor && !hiddenToHostView;
                var canDrawInstanceWires = canDrawWirePreview && detailedInstanceWires;
                var drawInstanceSelection = isSelected && !useSelectionMenuCandidateColor;

                // Enrollment requires instance data, no pushed display transform, and at least one
                // pass to draw; once enrolled, this object draws none of those passes itself.
                var enrolledInPool = !useSelectionMenuCandidateColor &&
                                     hasInstanceDraw &&
                                     !hasDisplayTransform &&
                                     (canDrawShadedPreview || canDrawInstanceWires || drawInstanceSelection) &&
                                     VegetationInstancePool.TryEnroll(
                                         instanceVariantCache.Variants,
                                         instanceDrawData,
                                         canDrawShadedPreview,
                                         canDrawInstanceWires,
                                         drawInstanceSelection,
                                         opacityByte);
                var enrolledSelection = enrolledInPool && drawInstanceSelection;
                if (enrolledInPool)
                {
                    usesInstancedDraw = true;
                    detailedWires = canDrawInstanceWires;
                    detailedSelection = enrolledSelection;
                }

                // Wires are drawn only for unselected objects, since selected ones get the
                // highlight wires instead.
                if (canDrawWirePreview && !enrolledInPool)
                {
                    if (hasInstanceDraw)
                    {
                        detailedWires = detailedInstanceWires;
                        if (detailedWires)
                        {
                            _instanceRenderer ??= new VegetationInstanceRenderer();
                            if (_instanceRenderer.TryDrawWires(
                                e,
                                instanceVariantCache.Variants,
                                instanceDrawData,
                                TrunkMat.Diffuse,
                                CrownMat.Diffuse,
                                1f,
                                opacity))
                            {
                                usesInstancedDraw = true;
                            }
                        }
                    }
                    else
                    {
                        // Non-instanced trees check the wire budget against their own trunk and
                        // crown faces.
                        detailedWires = ShouldDrawDetailedWires(m, c);
                        if (detailedWires)
                        {
                            var trunkWireColor = Color.FromArgb(opacityByte, TrunkColor);
                            var crownWireColor = Color.FromArgb(opacityByte, CrownColor);

                            if (m != null) e.Display.DrawMeshWires(m, trunkWireColor);
                            if (c != null) e.Display.DrawMeshWires(c, crownWireColor);
                        }
                    }
                }

                if (drawProfile)
                {
                    wireTicks += Stopwatch.GetTimestamp() - sectionStarted;
                    sectionStarted = Stopwatch.GetTimestamp();
                }

                // The candidate pass draws no shaded geometry.
                if (canDrawShadedPreview && !enrolledInPool && !useSelectionMenuCandidateColor)
                {
                    if (hasInstanceDraw)
                    {
                        _instanceRenderer ??= new VegetationInstanceRenderer();
                        drewShadedInstances = _instanceRenderer.TryDraw(
                            e,
                            instanceVariantCache.Variants,
                            instanceDrawData,
                            drawingSurfaces,
                            opacity);
                        usesInstancedDraw |= drewShadedInstances;
                    }

                    // Falls back to meshes when the renderer could not draw; an instanced tree
                    // fetches its split meshes only at this point.
                    if (!drewShadedInstances)
                    {
                        if (hasInstanceDraw && m == null && c == null)
                        {
                            TryGetActiveSeasonSplitMeshes(out m, out c);
                        }

                        // Preview meshes get shading baked into vertex colors; other meshes use
                        // display materials.
                        if (hasDynamicPreview)
                        {
                            // Preview geometry keeps per-vertex shading and follows the
                            // current display transparency.
                            var trunkPreviewColor = Color.FromArgb(opacityByte, TrunkColor);
                            var crownPreviewColor = Color.FromArgb(opacityByte, CrownColor);
                            DrawPreviewMeshGlShaded(e.Display, m, trunkPreviewColor, forceColors: opacityByte < 255);
                            DrawPreviewMeshGlShaded(e.Display, c, crownPreviewColor, forceColors: opacityByte < 255);
                        }
                        else
                        {
                            // Transparency is the complement of the 0–1 opacity, so an opacity of
                            // 0.75 gives 0.25.
                            var transparency = 1.0 - opacity;
                            if (m != null) e.Display.DrawMeshShaded(m, GetTrunkMaterial(transparency));
                            if (c != null) e.Display.DrawMeshShaded(c, GetCrownMaterial(transparency));
                        }
                    }
                }

                if (drawProfile)
                {
                    surfaceTicks += Stopwatch.GetTimestamp() - sectionStarted;
                    sectionStarted = Stopwatch.GetTimestamp();
                }

                // Highlighting is skipped only when the pool already took the selection pass.
                if (isSelected && !enrolledSelection)
                {
                    // Candidate color during pre-pick, selected color otherwise.
                    var highlightColor = useSelectionMenuCandidateColor
                        ? global::Rhino.ApplicationSettings.AppearanceSettings.EditCandidateColor
                        : global::Rhino.ApplicationSettings.AppearanceSettings.SelectedObjectColor;

                    if (hasInstanceDraw)
                    {
                        detailedSelection = true;
                        _instanceRenderer ??= new VegetationInstanceRenderer();
                        if (_instanceRenderer.TryDrawWires(
                            e,
                            instanceVariantCache.Variants,
                            instanceDrawData,
                            highlightColor,
                            highlightColor,
                            1f,
                            1f))
                        {
                            usesInstancedDraw = true;
                        }
                    }
                    else
                    {
                        detailedSelection = true;
                        if (m != null) e.Display.DrawMeshWires(m, highlightColor);
                        if (c != null) e.Display.DrawMeshWires(c, highlightColor);
                    }
                }
                if (drawProfile)
                {
                    selectionTicks += Stopwatch.GetTimestamp() - sectionStarted;
                    sectionStarted = Stopwatch.GetTimestamp();
                }
            }
            finally
            {
                // Pops the model transform even if drawing threw, then logs the profile with
                // instance totals when instance data existed and mesh totals otherwise.
                if (hasDisplayTransform)
                {
                    e.Display.PopModelTransform();
                    if (drawProfile)
                    {
                        transformTicks += Stopwatch.GetTimestamp() - sectionStarted;
                    }
                }

                if (drawProfile)
                {
                    LogDrawProfile(
                        Stopwatch.GetTimestamp() - drawStarted,
                        lookupTicks,
                        transformTicks,
                        wireTicks,
                        surfaceTicks,
                        selectionTicks,
                        m,
                        c,
                        hasDynamicPreview,
                        drawingWires,
                        drawingSurfaces,
                        isSelected,
                        detailedWires,
                        detailedSelection,
                        usesInstancedDraw,
                        hasInstanceDraw ? instanceDrawData.FaceCount : CountFaces(m, c),
                        hasInstanceDraw ? instanceDrawData.VertexCount : CountVertices(m, c));
                }
            }
        }

        /// <summary>
        /// Bakes a directional shade into vertex colors, then draws them as false colors with
        /// shaders and texturing off inside a saved OpenGL state. Colors are recomputed only when
        /// forced, missing, or stored with a different alpha, and they are written into the mesh
        /// passed in.
        /// </summary>
        internal static void DrawPreviewMeshGlShaded(DisplayPipeline display, Mesh mesh, Color baseColor, bool forceColors = false)
        {
            if (mesh == null)
            {
                return;
            }

            // Re-fill normals/colors only when the cache lost them or a new display opacity forces new colors.
            if (forceColors ||
                mesh.VertexColors.Count != mesh.Vertices.Count ||
                (mesh.VertexColors.Count > 0 && mesh.VertexColors[0].A != baseColor.A))
            {
                // Shading needs one normal per vertex, so normals are computed when their count
                // does not match.
                if (mesh.Normals.Count != mesh.Vertices.Count)
                {
                    mesh.Normals.ComputeNormals();
                }
                var colors = new Color[mesh.Vertices.Count];
                for (var i = 0; i < colors.Length; i++)
                {
                    var n = mesh.Normals[i];
                    // Shade is 0.55 plus 0.45 times the dot product of the normal with a fixed
                    // direction, floored at 0, so for unit normals it runs from 0.55 up to about
                    // 1.0; e.g. a base channel of 200 at shade 0.55 becomes 110.
                    var shade = 0.55f + 0.45f * Math.Max(0f, (n.X * 0.350456f) + (n.Y * 0.450587f) + (n.Z * 0.82107f));
                    colors[i] = Color.FromArgb(
                        baseColor.A,
                        Math.Min(255, (int)(baseColor.R * shade)),
                        Math.Min(255, (int)(baseColor.G * shade)),
                        Math.Min(255, (int)(baseColor.B * shade)));
                }
                mesh.VertexColors.SetColors(colors);
            }

            using (new OpenGLStateScope(false))
            {
                GLWrapper.glUseProgram(0);
                GLWrapper.glDisable(GLWrapper.GL_TEXTURE_2D);
                // Blending is enabled only for translucent colors, using standard source-alpha
                // blending.
                if (baseColor.A < 255)
                {
                    GLWrapper.glEnable(GLWrapper.GL_BLEND);
                    GLWrapper.glBlendFunc(GLWrapper.GL_SRC_ALPHA, GLWrapper.GL_ONE_MINUS_SRC_ALPHA);
                }
                // Multiply with the false-color vertex colors so the per-vertex shading stays visible.
                GLWrapper.glColor4f(1f, 1f, 1f, baseColor.A / 255f);
                display.DrawMeshFalseColors(mesh);
            }
        }

        /// <summary>
        /// Consumes one profiled draw for the id and removes the entry when the count reaches zero,
        /// so finished ids do not stay in the map. With logging off nothing is profiled, whatever
        /// was requested.
        /// </summary>
        private static bool TryBeginDrawProfile(Guid id)
        {
            if (!VegetationPerformanceLog.Enabled)
            {
                return false;
            }

            lock (_dynamicStateLock)
            {
                if (!_profileDrawsByGuid.TryGetValue(id, out var remaining) || remaining <= 0)
                {
                    return false;
                }

                remaining--;
                if (remaining <= 0)
                {
                    _profileDrawsByGuid.Remove(id);
                }
                else
                {
                    _profileDrawsByGuid[id] = remaining;
                }

                return true;
            }
        }

        /// <summary>
        /// The budget decides from the combined face count of trunk and crown.
        /// </summary>
        private static bool ShouldDrawDetailedWires(Mesh trunk, Mesh crown)
        {
            return VegetationWireBudget.AllowsDetailedWires(CountFaces(trunk, crown));
        }

        private static bool ShouldDrawDetailedInstanceWires(VegetationInstanceDrawData drawData)
        {
            return VegetationWireBudget.AllowsDetailedWires(drawData?.FaceCount ?? 0);
        }

        private static int CountFaces(Mesh trunk, Mesh crown)
        {
            return (trunk?.Faces.Count ?? 0) + (crown?.Faces.Count ?? 0);
        }

        private static int CountVertices(Mesh trunk, Mesh crown)
        {
            return (trunk?.Vertices.Count ?? 0) + (crown?.Vertices.Count ?? 0);
        }

        /// <summary>
        /// Formats with the invariant culture so decimals always use a dot, whatever the user's
        /// locale.
        /// </summary>
        private static void LogDrawProfile(
            long elapsedTicks,
            long lookupTicks,
            long transformTicks,
            long wireTicks,
            long surfaceTicks,
            long selectionTicks,
            Mesh trunk,
            Mesh crown,
            bool hasDynamicPreview,
            bool drawingWires,
            bool drawingSurfaces,
            bool isSelected,
            bool detailedWires,
            bool detailedSelection,
            bool instancedDraw,
            int faceCount,
            int vertexCount)
        {
            // E.g. 25,000 ticks at a Stopwatch frequency of 10,000,000 per second are 2.5 ms.
            var elapsedMs = elapsedTicks * 1000.0 / Stopwatch.Frequency;
            var message = string.Format(
                CultureInfo.InvariantCulture,
                "[Vegetation] display draw: {0:0.000} ms; lookup={1:0.000}; transform={2:0.000}; wires={3:0.000}; shaded={4:0.000}; selection={5:0.000}; wiresPass={6}; surfacesPass={7}; selected={8}; detailedWires={9}; detailedSelection={10}; instanced={11}; dynamicPreview={12}; faces={13}; vertices={14}",
                elapsedMs,
                TicksToMs(lookupTicks),
                TicksToMs(transformTicks),
                TicksToMs(wireTicks),
                TicksToMs(surfaceTicks),
                TicksToMs(selectionTicks),
                drawingWires,
                drawingSurfaces,
                isSelected,
                detailedWires,
                detailedSelection,
                instancedDraw,
                hasDynamicPreview,
                faceCount,
                vertexCount);

            try
            {
                RhinoApp.WriteLine(message);
            }
            catch
            {
                // Draw profiling should never interrupt viewport drawing.
            }
        }

        private static double TicksToMs(long ticks)
        {
            return ticks * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Only point trees apply the transform. Line and area batches just resync their stored
        /// state and schedule a gumball restore, since their placements come from the source
        /// object. A scaling transform rebuilds the point tree at new dimensions; a rigid one moves
        /// the existing meshes.
        /// </summary>
        protected override void OnTransform(Transform transform)
        {
            EnsureFieldsFromUserData();
            EnsureVegetationData();

            if (_mode != VegetationPlacementMode.Point)
            {
                // Line/area vegetation follows its source object; keep the persisted state and restore the grips.
                SyncPersistentSceneData();
                ScheduleGumballRestore();
                return;
            }

            // Axis scale factors are the lengths of the first three matrix columns; e.g. a uniform
            // scale by 2 gives 2 on each axis, doubling crown width and height below.
            var scaleX = new Vector3d(transform.M00, transform.M10, transform.M20).Length;
            var scaleY = new Vector3d(transform.M01, transform.M11, transform.M21).Length;
            var scaleZ = new Vector3d(transform.M02, transform.M12, transform.M22).Length;

            const double eps = 0.001;
            // Differences up to 0.001 count as no scale, so rotations with rounding noise take the
            // rigid path.
            if (Math.Abs(scaleX - 1.0) > eps || Math.Abs(scaleY - 1.0) > eps || Math.Abs(scaleZ - 1.0) > eps)
            {
                // If the user scales the tree, we want to rebuild it with new params to prevent flattening/distortion
                _params.CrownWidth *= Math.Max(scaleX, scaleY);
                _params.Height *= scaleZ;
                // The plane is rebuilt as an orthonormal frame, so non-uniform scaling does not
                // skew the tree's axes.
                _plane = TransformPlacementPlane(_plane, transform);

                // Alternate meshes were built at the old size.
                _alternateCombined = null;
                _alternateTrunk = null;
                _alternateCrown = null;

                var geometry = VegetationMeshFactory.Build(_params, _plane);
                if (geometry != null)
                {
                    _trunkFaceCount = geometry.TrunkFaceCount;
                    _cachedTrunk = geometry.Trunk;
                    _cachedCrown = geometry.Crown;
                    // base.OnTransform is not called on this path; the rebuilt mesh already sits
                    // on the transformed plane.
                    SetMesh(geometry.Combined);
                }
            }
            else
            {
                base.OnTransform(transform);
                _plane.Transform(transform);

                // Cached split and alternate meshes are moved in place to stay in step with the
                // moved document mesh.
                _cachedTrunk?.Transform(transform);
                _cachedCrown?.Transform(transform);
                _alternateCombined?.Transform(transform);
                _alternateTrunk?.Transform(transform);
                _alternateCrown?.Transform(transform);
            }

            // Runtime geometry derives from _plane, so refresh it immediately so selection,
            // hover, and picking use the transformed tree shape.
            InvalidateSynthesizedPlacement();
            SyncPersistentUserData();
        }

        /// <summary>
        /// Copies state from another VegetationElement. Meshes are duplicated, while variant caches
        /// are shared by reference, since nothing in this class changes them. Sources of another
        /// type are ignored.
        /// </summary>
        protected override void OnDuplicate(RhinoObject source)
        {
            if (source is VegetationElement t)
            {
                _params = t._params;
                _plane = t._plane;
                _trunkFaceCount = t._trunkFaceCount;
                _cachedTrunk = t._cachedTrunk?.DuplicateMesh();
                _cachedCrown = t._cachedCrown?.DuplicateMesh();
                _alternateCombined = t._alternateCombined?.DuplicateMesh();
                _alternateTrunk = t._alternateTrunk?.DuplicateMesh();
                _alternateCrown = t._alternateCrown?.DuplicateMesh();
                _alternateSeason = t._alternateSeason;
                _summerVariantCache = t._summerVariantCache;
                _winterVariantCache = t._winterVariantCache;
                // Carry the must-bake mark across the duplicate so Save does not depend on caller order.
                lock (_dynamicStateLock)
                {
                    // The runtime season and bake mark are keyed by Id, so they are copied onto
                    // the new object's id under the lock.
                    if (_activeSeasonByGuid.TryGetValue(t.Id, out var season))
                    {
                        _activeSeasonByGuid[Id] = season;
                    }

                    _bakeOnAddToDocument = t._bakeOnAddToDocument || _bakeDirtyByGuid.Contains(t.Id);
                }
                _mode = t._mode;
                // Arrays are cloned so the duplicate never shares a placement or source array with
                // the original.
                _sourceObjectIds = t._sourceObjectIds != null ? (Guid[])t._sourceObjectIds.Clone() : Array.Empty<Guid>();
                _placements = t._placements != null ? (VegetationPlacement[])t._placements.Clone() : Array.Empty<VegetationPlacement>();
                _spacing = t._spacing;
                _jitter = t._jitter;
                _scaleMin = t._scaleMin;
                _scaleMax = t._scaleMax;
                _count = t._count;
                _vegetationDataLoaded = t._vegetationDataLoaded;
                // Invalidation is needed because the copied placements are a new array with no
                // matching draw data.
                InvalidateInstanceDrawData();
                SyncPersistentUserData();
            }
        }

        /// <summary>
        /// Caches the id before the base call, and afterwards turns a carried-over bake flag into a
        /// stale mark, clearing the flag so this happens once.
        /// </summary>
        protected override void OnAddToDocument(RhinoDoc doc)
        {
            CachePersistentObjectId();
            base.OnAddToDocument(doc);
            if (_bakeOnAddToDocument)
            {
                MarkBakedGeometryStale();
                _bakeOnAddToDocument = false;
            }
        }

        protected override void OnDeleteFromDocument(RhinoDoc doc)
        {
            // The id is cached before removal so ElementId stays answerable afterwards.
            CachePersistentObjectId();
            base.OnDeleteFromDocument(doc);
        }

        /// <summary>
        /// Height above 0 signals loaded fields, so a tree without a positive height reloads on
        /// every call. VegetationUserData is preferred over legacy TreeUserData; with neither,
        /// fields keep their defaults.
        /// </summary>
        private void EnsureFieldsFromUserData()
        {
            if (_params.Height > 0)
            {
                return;
            }

            if (TryGetUserData(this, out var userData))
            {
                _params = userData.Params;
                _plane = userData.Orientation;
                _trunkFaceCount = userData.TrunkFaceCount;
                return;
            }

            if (!TryGetLegacyUserData(out var legacyUserData))
            {
                return;
            }

            _params = legacyUserData.Params;
            _plane = legacyUserData.Orientation;
            _trunkFaceCount = legacyUserData.TrunkFaceCount;
        }

        /// <summary>
        /// Instance form of the legacy lookup: attributes first, then the mesh geometry.
        /// </summary>
        private bool TryGetLegacyUserData(out TreeUserData userData)
        {
            userData = null;
            try
            {
                userData =
                    FindLegacyUserData(Attributes?.UserData) ??
                    FindLegacyUserData(MeshGeometry?.UserData);
            }
            catch (DocumentCollectedException)
            {
                return false;
            }

            return userData != null;
        }

        private static TreeUserData FindLegacyUserData(UserDataList userData)
        {
            return FindAttachedUserData<TreeUserData>(userData);
        }

        /// <summary>
        /// Keeps the cached split when a trunk exists and either a crown exists or the mesh is
        /// trunk-only. Otherwise it reloads fields if needed, splits MeshGeometry at
        /// _trunkFaceCount when the mesh has that many faces, and as a last resort rebuilds from
        /// parameters at _plane.
        /// </summary>
        private void EnsureSplitMeshes()
        {
            if (_cachedTrunk != null && (_cachedCrown != null || IsTrunkOnlyMesh()))
            {
                return;
            }

            // Reloads straight from user data, without EnsureFieldsFromUserData's Height check,
            // because the face count can be missing even when parameters are loaded.
            if (_trunkFaceCount <= 0 || _params.Height <= 0)
            {
                if (TryGetUserData(this, out var userData))
                {
                    _params = userData.Params;
                    _plane = userData.Orientation;
                    _trunkFaceCount = userData.TrunkFaceCount;
                }
                else if (TryGetLegacyUserData(out var legacyUserData))
                {
                    _params = legacyUserData.Params;
                    _plane = legacyUserData.Orientation;
                    _trunkFaceCount = legacyUserData.TrunkFaceCount;
                }
            }

            var mesh = MeshGeometry;
            // Splitting relies on the trunk faces coming first in the combined mesh, as
            // BuildBatchGeometry and the mesh factory order them.
            if (mesh != null && mesh.Faces.Count >= _trunkFaceCount && _trunkFaceCount > 0)
            {
                VegetationMeshFactory.Split(mesh, _trunkFaceCount, out _cachedTrunk, out _cachedCrown);
                return;
            }

            var geometry = VegetationMeshFactory.Build(_params, _plane);
            if (geometry != null)
            {
                _trunkFaceCount = geometry.TrunkFaceCount;
                _cachedTrunk = geometry.Trunk;
                _cachedCrown = geometry.Crown;
            }
        }

        /// <summary>
        /// The mesh is trunk-only when the trunk face count covers every face.
        /// </summary>
        private bool IsTrunkOnlyMesh()
        {
            var mesh = MeshGeometry;
            return mesh != null && mesh.Faces.Count > 0 && _trunkFaceCount >= mesh.Faces.Count;
        }

        /// <summary>
        /// Both ids read the cached persistent id, so they survive a collected wrapper.
        /// </summary>
        public Guid RhinoObjectId => GetPersistentObjectId();
        public Guid ElementId => GetPersistentObjectId();
        public string ElementType => "Vegetation";
        public VegetationPlacementMode Mode
        {
            get
            {
                EnsureVegetationData();
                return _mode;
            }
        }
        /// <summary>
        /// True for line and area batches, which follow a source object.
        /// </summary>
        internal bool IsSourceAnchored
        {
            get
            {
                EnsureVegetationData();
                return _mode != VegetationPlacementMode.Point;
            }
        }
        public IReadOnlyList<Guid> SourceObjectIds
        {
            get
            {
                EnsureVegetationData();
                return _sourceObjectIds;
            }
        }

        IReadOnlyCollection<Guid> ITrackedSourceSceneElement.SourceObjectIds => SourceObjectIds;

        public IReadOnlyList<VegetationPlacement> Placements
        {
            get
            {
                EnsureVegetationData();
                return _placements;
            }
        }
        public int Count
        {
            get
            {
                EnsureVegetationData();
                return _count;
            }
        }
        public double Spacing
        {
            get
            {
                EnsureVegetationData();
                return _spacing;
            }
        }
        public double Jitter
        {
            get
            {
                EnsureVegetationData();
                return _jitter;
            }
        }
        public double ScaleMin
        {
            get
            {
                EnsureVegetationData();
                return _scaleMin;
            }
        }
        public double ScaleMax
        {
            get
            {
                EnsureVegetationData();
                return _scaleMax;
            }
        }

        /// <summary>
        /// True only for a VegetationElement in line or area mode.
        /// </summary>
        internal static bool IsSourceAnchoredVegetation(RhinoObject rhinoObject)
        {
            return rhinoObject is VegetationElement t && t.IsSourceAnchored;
        }

        /// <summary>
        /// Tries three updates from cheapest to most costly: move placements rigidly, regenerate
        /// placements in place, then rebuild and replace the Rhino object. The id is read once up
        /// front, and each success clears the source transform and runtime preview and refreshes
        /// diagrams and analysis for it.
        /// </summary>
        public void OnSourceObjectChanged(Guid sourceObjectId, RhinoDoc doc, Transform sourceTransform)
        {
            var vegetationId = Id;
            if (ApplySourceObjectTransform(sourceObjectId, sourceTransform))
            {
                CompleteSourceObjectChange(sourceObjectId, vegetationId);
                return;
            }

            if (UpdateDistributionRuntimeFromTrackedSource(doc, null, null, null, null, commitPersistentData: true))
            {
                CompleteSourceObjectChange(sourceObjectId, vegetationId);
                return;
            }

            // The conduit's source transform is cleared before the full rebuild.
            SyrarixData.VegetationConduit?.ClearSourceTransform(sourceObjectId);
            if (RebuildFromTrackedSource(doc))
            {
                CompleteSourceObjectChange(sourceObjectId, vegetationId);
            }
        }

        /// <summary>
        /// Shared cleanup after a successful source update: clears the source's display transform
        /// and the runtime-preview marker, marks diagrams dirty and refreshes analysis geometry for
        /// the vegetation id.
        /// </summary>
        private static void CompleteSourceObjectChange(Guid sourceObjectId, Guid vegetationId)
        {
            SyrarixData.VegetationConduit?.ClearSourceTransform(sourceObjectId);
            ClearRuntimeGeometryPreviews(new[] { vegetationId });
            SyrarixData.DiagramConduit?.MarkObjectsDirty(new[] { vegetationId });
            SeasonResolver.RefreshAnalysisGeometry(new[] { vegetationId }, null, false);
        }

        public void OnSourceObjectDeleted(Guid sourceObjectId, RhinoDoc doc)
        {
        }

        internal bool RebuildFromTrackedSource(RhinoDoc doc)
        {
            return RebuildFromTrackedSource(doc, null, null, null, null);
        }

        /// <summary>
        /// Handles only rigid moves of a tracked source for a batch with placements. Identity,
        /// unset, invalid, scaling and shearing transforms return false so the caller regenerates
        /// instead. Each placement plane is transformed and stored, and the change is committed and
        /// marked for baking.
        /// </summary>
        internal bool ApplySourceObjectTransform(Guid sourceObjectId, Transform sourceTransform)
        {
            EnsureFieldsFromUserData();
            EnsureVegetationData();

            if (_mode == VegetationPlacementMode.Point ||
                _sourceObjectIds == null ||
                Array.IndexOf(_sourceObjectIds, sourceObjectId) < 0 ||
                _placements == null ||
                _placements.Length == 0 ||
                !sourceTransform.IsValid ||
                sourceTransform == Transform.Unset ||
                sourceTransform == Transform.Identity)
            {
                return false;
            }

            if (HasNonUnitLinearScale(sourceTransform))
            {
                return false;
            }

            using (VegetationPerformanceLog.BeginIfNone("vegetation source transform update"))
            {
                // Metrics use the first 8 hex digits of each id.
                VegetationPerformanceLog.SetMetric("id", Id.ToString("N").Substring(0, 8));
                VegetationPerformanceLog.SetMetric("source", sourceObjectId.ToString("N").Substring(0, 8));
                VegetationPerformanceLog.SetMetric("placements", _placements.Length);

                var transformed = new VegetationPlacement[_placements.Length];
                using (VegetationPerformanceLog.Measure("source transform: transform placements"))
                {
                    for (var i = 0; i < _placements.Length; i++)
                    {
                        var original = _placements[i];
                        var plane = TransformPlacementPlane(original.Orientation, sourceTransform);
                        // Scale and seed stay with each placement, so every tree keeps its variant
                        // slot and size.
                        transformed[i] = new VegetationPlacement(plane, original.Scale, original.Seed);
                    }
                }

                using (VegetationPerformanceLog.Measure("source transform: update state"))
                {
                    // SetVegetationData installs a new placements array, so cached instance data
                    // is rebuilt.
                    SetVegetationData(_mode, _sourceObjectIds, transformed, _spacing, _jitter, transformed.Length, _scaleMin, _scaleMax);
                }

                using (VegetationPerformanceLog.Measure("source transform: refresh instance data"))
                {
                    if (TryGetInstanceDrawData(out _, out var drawData))
                    {
                        VegetationPerformanceLog.SetMetric("vertices", drawData.VertexCount);
                        VegetationPerformanceLog.SetMetric("faces", drawData.FaceCount);
                    }
                }

                using (VegetationPerformanceLog.Measure("source transform: sync persistent data"))
                {
                    SyncPersistentSceneData();
                }

                using (VegetationPerformanceLog.Measure("source transform: commit persistent data"))
                {
                    CommitChanges();
                }
                MarkBakedGeometryStale();
                return true;
            }
        }

        /// <summary>
        /// Checks the 3x3 part for column lengths other than 1 or columns that are not orthogonal,
        /// within tolerance, so only rotations, reflections and translations pass. E.g. a uniform
        /// scale by 2 gives column length 2 and returns true; a 90° rotation about Z keeps unit
        /// orthogonal columns and returns false.
        /// </summary>
        private static bool HasNonUnitLinearScale(Transform transform, double tolerance = 1e-6)
        {
            var ex = new Vector3d(transform.M00, transform.M10, transform.M20);
            var ey = new Vector3d(transform.M01, transform.M11, transform.M21);
            var ez = new Vector3d(transform.M02, transform.M12, transform.M22);
            var sx = ex.Length;
            var sy = ey.Length;
            var sz = ez.Length;

            // Zero or non-finite column lengths count as scaled.
            if (!IsPositiveFinite(sx) || !IsPositiveFinite(sy) || !IsPositiveFinite(sz))
            {
                return true;
            }

            if (Math.Abs(sx - 1.0) > tolerance ||
                Math.Abs(sy - 1.0) > tolerance ||
                Math.Abs(sz - 1.0) > tolerance)
            {
                return true;
            }

            return Math.Abs(Vector3d.Multiply(ex, ey)) > tolerance ||
                Math.Abs(Vector3d.Multiply(ex, ez)) > tolerance ||
                Math.Abs(Vector3d.Multiply(ey, ez)) > tolerance;
        }

        /// <summary>
        /// Transforms the origin and the X and Y axes, then rebuilds an orthonormal frame: Z is X×Y
        /// and Y is recomputed as Z×X. A non-uniform scale that skews the axes therefore still
        /// yields a right-handed unit frame that keeps the X direction. Degenerate axes fall back
        /// to Plane.Transform.
        /// </summary>
        private static Plane TransformPlacementPlane(Plane plane, Transform transform)
        {
            var origin = plane.Origin;
            origin.Transform(transform);

            var xAxis = plane.XAxis;
            var yAxis = plane.YAxis;
            xAxis.Transform(transform);
            yAxis.Transform(transform);
            if (!xAxis.Unitize() || !yAxis.Unitize())
            {
                var fallback = plane;
                fallback.Transform(transform);
                return fallback;
            }

            var zAxis = Vector3d.CrossProduct(xAxis, yAxis);
            if (!zAxis.Unitize())
            {
                var fallback = plane;
                fallback.Transform(transform);
                return fallback;
            }

            yAxis = Vector3d.CrossProduct(zAxis, xAxis);
            if (!yAxis.Unitize())
            {
                var fallback = plane;
                fallback.Transform(transform);
                return fallback;
            }

            return new Plane(origin, xAxis, yAxis);
        }

        internal bool RebuildFromTrackedSource(RhinoDoc doc, double? spacingOverride)
        {
            return RebuildFromTrackedSource(doc, spacingOverride, null, null, null);
        }

        internal bool RebuildFromTrackedSource(RhinoDoc doc, double? spacingOverride, double? jitterOverride)
        {
            return RebuildFromTrackedSource(doc, spacingOverride, jitterOverride, null, null);
        }

        private Mesh GetOrResolveSourceMesh()
        {
            return GetOrResolvePlacementSourceMesh(GetPrimarySourceId());
        }

        private CoreMesh GetOrResolveSourceCoreMesh()
        {
            return GetOrResolvePlacementSourceCoreMesh(GetPrimarySourceId());
        }

        /// <summary>
        /// Only the first source id drives placement generation and area ray clipping. An empty
        /// list gives Guid.Empty, which the resolvers treat as no source.
        /// </summary>
        private Guid GetPrimarySourceId()
        {
            return _sourceObjectIds == null || _sourceObjectIds.Length == 0 ? Guid.Empty : _sourceObjectIds[0];
        }

        /// <summary>
        /// Static cache keyed by source id. Callers share the cached mesh and must not dispose or
        /// change it; a failed resolve is not cached, so the next call tries again.
        /// </summary>
        internal static Mesh GetOrResolvePlacementSourceMesh(Guid sourceId)
        {
            if (sourceId == Guid.Empty)
            {
                return null;
            }

            lock (_sourceMeshCacheLock)
            {
                if (_sourceMeshCache.TryGetValue(sourceId, out var cachedMesh) && cachedMesh != null)
                {
                    return cachedMesh;
                }
            }

            Mesh sourceMesh = null;
            SyrarixData.SceneElementManager?.TryGetEffectiveRhinoMesh(sourceId, out sourceMesh, out _);
            if (sourceMesh == null)
            {
                return null;
            }

            lock (_sourceMeshCacheLock)
            {
                // Keep one effective conversion while bounds, picking,
                // display, and placements query it in quick succession.
                _sourceMeshCache[sourceId] = sourceMesh;
            }

            return sourceMesh;
        }

        /// <summary>
        /// Converts the cached Rhino mesh outside the lock, then stores the result unless another
        /// caller stored one first, in which case the new conversion is disposed and the stored one
        /// returned.
        /// </summary>
        internal static CoreMesh GetOrResolvePlacementSourceCoreMesh(Guid sourceId)
        {
            if (sourceId == Guid.Empty)
            {
                return null;
            }

            lock (_sourceMeshCacheLock)
            {
                if (_sourceCoreMeshCache.TryGetValue(sourceId, out var cachedMesh) && cachedMesh != null)
                {
                    return cachedMesh;
                }
            }

            var sourceMesh = GetOrResolvePlacementSourceMesh(sourceId);
            if (sourceMesh == null)
            {
                return null;
            }

            CoreMesh sourceCoreMesh;
            using (VegetationPerformanceLog.Measure("source cache: rhino mesh to core mesh"))
            {
                sourceCoreMesh = sourceMesh.ToCoreMesh();
            }

            if (sourceCoreMesh == null)
            {
                return null;
            }

            lock (_sourceMeshCacheLock)
            {
                if (_sourceCoreMeshCache.TryGetValue(sourceId, out var existingCoreMesh) && existingCoreMesh != null)
                {
                    sourceCoreMesh.Dispose();
                    return existingCoreMesh;
                }

                _sourceCoreMeshCache[sourceId] = sourceCoreMesh;
            }

            return sourceCoreMesh;
        }

        /// <summary>
        /// Removes both cached forms under the lock and disposes them after leaving it.
        /// </summary>
        internal static void InvalidateSourceMeshCache(Guid sourceId)
        {
            if (sourceId == Guid.Empty)
            {
                return;
            }

            Mesh cachedMesh = null;
            CoreMesh cachedCoreMesh = null;
            lock (_sourceMeshCacheLock)
            {
                if (_sourceMeshCache.TryGetValue(sourceId, out cachedMesh))
                {
                    _sourceMeshCache.Remove(sourceId);
                }
                if (_sourceCoreMeshCache.TryGetValue(sourceId, out cachedCoreMesh))
                {
                    _sourceCoreMeshCache.Remove(sourceId);
                }
            }

            cachedMesh?.Dispose();
            cachedCoreMesh?.Dispose();
        }

        /// <summary>
        /// Moves the cached Rhino mesh in place but drops the converted CoreMesh, which the next
        /// GetOrResolvePlacementSourceCoreMesh call rebuilds from the moved mesh.
        /// </summary>
        internal static void TransformSourceMeshCache(Guid sourceId, Transform transform)
        {
            if (sourceId == Guid.Empty || !transform.IsValid || transform == Transform.Identity)
            {
                return;
            }

            CoreMesh staleCoreMesh = null;
            lock (_sourceMeshCacheLock)
            {
                if (_sourceMeshCache.TryGetValue(sourceId, out var cachedRhinoMesh))
                {
                    // Source-object movement transforms the cached mesh in place.
                    cachedRhinoMesh?.Transform(transform);
                }

                if (_sourceCoreMeshCache.TryGetValue(sourceId, out staleCoreMesh))
                {
                    _sourceCoreMeshCache.Remove(sourceId);
                }
            }

            staleCoreMesh?.Dispose();
        }

        /// <summary>
        /// Regenerates placements for a line or area batch without replacing the Rhino object.
        /// Overrides are applied to the fields first: spacing only when positive, jitter clamped,
        /// then the scale range normalized. It returns false for point mode, no source,
        /// non-positive spacing or a missing source object.
        /// </summary>
        internal bool UpdateDistributionRuntimeFromTrackedSource(RhinoDoc doc,
            double? spacingOverride,
            double? jitterOverride,
            double? scaleMinOverride,
            double? scaleMaxOverride,
            bool commitPersistentData = true)
        {
            if (doc == null)
            {
                return false;
            }

            using (VegetationPerformanceLog.BeginIfNone("vegetation runtime distribution update"))
            {
                double oldSpacing;
                double oldJitter;

                using (VegetationPerformanceLog.Measure("runtime: load state and apply overrides"))
                {
                    EnsureFieldsFromUserData();
                    EnsureVegetationData();
                    oldSpacing = _spacing;
                    oldJitter = _jitter;

                    if (spacingOverride.HasValue && spacingOverride.Value > 0.0)
                    {
                        _spacing = spacingOverride.Value;
                    }
                    if (jitterOverride.HasValue)
                    {
                        _jitter = ClampJitter(jitterOverride.Value);
                    }
                    if (scaleMinOverride.HasValue)
                    {
                        _scaleMin = scaleMinOverride.Value;
                    }
                    if (scaleMaxOverride.HasValue)
                    {
                        _scaleMax = scaleMaxOverride.Value;
                    }

                    VegetationPlacementFactory.NormalizeScaleRange(ref _scaleMin, ref _scaleMax);
                }

                VegetationPerformanceLog.SetMetric("mode", _mode);
                VegetationPerformanceLog.SetMetric("spacing", _spacing);
                VegetationPerformanceLog.SetMetric("jitter", _jitter);

                if (_mode == VegetationPlacementMode.Point || _sourceObjectIds == null || _sourceObjectIds.Length == 0 || _spacing <= 0.0)
                {
                    return false;
                }

                RhinoObject sourceObject;
                using (VegetationPerformanceLog.Measure("runtime: find source object"))
                {
                    sourceObject = doc.Objects.FindId(_sourceObjectIds[0]);
                }

                if (sourceObject == null)
                {
                    return false;
                }

                // Seeding from the first source id keeps the seed the same across regenerations of
                // the same source.
                var seed = VegetationPlacementFactory.HashGuid(_sourceObjectIds[0]);
                VegetationPlacement[] placements;

                // When only the scale range changed, stored placements are rescaled rather than
                // regenerated, so positions stay put; spacing and jitter are compared exactly with
                // their values from before the overrides.
                if ((scaleMinOverride.HasValue || scaleMaxOverride.HasValue) &&
                    _spacing == oldSpacing &&
                    _jitter == oldJitter &&
                    _placements.Length > 0)
                {
                    using (VegetationPerformanceLog.Measure("runtime: rescale stored placements"))
                    {
                        placements = VegetationPlacementFactory.WithScaleRange(_placements, _scaleMin, _scaleMax);
                    }
                }
                else if (_mode == VegetationPlacementMode.Line)
                {
                    using (VegetationPerformanceLog.Measure("runtime: create line placements"))
                    {
                        // A line batch whose source geometry is not a curve gets an empty
                        // placement array, which is still stored.
                        placements = sourceObject.Geometry is Curve curve
                            ? VegetationPlacementFactory.FromCurve(curve, _spacing, seed, _scaleMin, _scaleMax)
                            : Array.Empty<VegetationPlacement>();
                    }
                }
                else if (_mode == VegetationPlacementMode.Area)
                {
                    Mesh sourceMesh;
                    CoreMesh sourceCoreMesh;
                    using (VegetationPerformanceLog.Measure("runtime: resolve effective source mesh"))
                    {
                        // The cached source meshes are used as they are; TransformSourceMeshCache
                        // keeps the Rhino mesh in step with moves.
                        sourceMesh = GetOrResolveSourceMesh();
                        sourceCoreMesh = GetOrResolveSourceCoreMesh();
                    }

                    using (VegetationPerformanceLog.Measure("runtime: create area placements"))
                    {
                        placements = VegetationPlacementFactory.FromMeshGrid(
                            sourceMesh,
                            _spacing,
                            seed,
                            _jitter,
                            _scaleMin,
                            _scaleMax,
                            sourceCoreMesh);
                    }
                }
                else
                {
                    return false;
                }

                VegetationPerformanceLog.SetMetric("placements", placements.Length);
                using (VegetationPerformanceLog.Measure("runtime: update placement state"))
                {
                    SetVegetationData(_mode, _sourceObjectIds, placements, _spacing, _jitter, placements.Length, _scaleMin, _scaleMax);
                }

                using (VegetationPerformanceLog.Measure("runtime: build instance transforms"))
                {
                    if (TryGetInstanceDrawData(out _, out var drawData))
                    {
                        VegetationPerformanceLog.SetMetric("vertices", drawData.VertexCount);
                        VegetationPerformanceLog.SetMetric("faces", drawData.FaceCount);
                    }
                    else
                    {
                        VegetationPerformanceLog.SetMetric("vertices", 0);
                        VegetationPerformanceLog.SetMetric("faces", 0);
                    }
                }

                if (commitPersistentData)
                {
                    using (VegetationPerformanceLog.Measure("runtime: sync persistent data"))
                    {
                        SyncPersistentSceneData();
                    }

                    using (VegetationPerformanceLog.Measure("runtime: commit persistent data"))
                    {
                        CommitChanges();
                    }
                    MarkBakedGeometryStale();
                }

                // A commit lifts the runtime-preview marker; an uncommitted change sets it.
                if (commitPersistentData)
                {
                    ClearRuntimeGeometryPreviews(new[] { Id });
                }
                else
                {
                    MarkRuntimeGeometryPreview(Id);
                }

                return true;
            }
        }

        /// <summary>
        /// Regenerates placements and builds a new batch object, reusing this object's attributes
        /// and matching variant caches, then replaces this object in the document. Unlike the
        /// runtime path, area sources drop their cached mesh first, and an empty placement result
        /// returns false before any replace.
        /// </summary>
        internal bool RebuildFromTrackedSource(RhinoDoc doc, double? spacingOverride, double? jitterOverride, double? scaleMinOverride, double? scaleMaxOverride)
        {
            if (doc == null)
            {
                return false;
            }

            using (VegetationPerformanceLog.BeginIfNone("vegetation rebuild from tracked source"))
            {
                using (VegetationPerformanceLog.Measure("rebuild: load state and apply overrides"))
                {
                    EnsureFieldsFromUserData();
                    EnsureVegetationData();

                    if (spacingOverride.HasValue && spacingOverride.Value > 0.0)
                    {
                        _spacing = spacingOverride.Value;
                    }
                    if (jitterOverride.HasValue)
                    {
                        _jitter = ClampJitter(jitterOverride.Value);
                    }
                    if (scaleMinOverride.HasValue)
                    {
                        _scaleMin = scaleMinOverride.Value;
                    }
                    if (scaleMaxOverride.HasValue)
                    {
                        _scaleMax = scaleMaxOverride.Value;
                    }
                    VegetationPlacementFactory.NormalizeScaleRange(ref _scaleMin, ref _scaleMax);
                }

                VegetationPerformanceLog.SetMetric("mode", _mode);
                VegetationPerformanceLog.SetMetric("spacing", _spacing);
                VegetationPerformanceLog.SetMetric("jitter", _jitter);

                if (_mode == VegetationPlacementMode.Point || _sourceObjectIds == null || _sourceObjectIds.Length == 0 || _spacing <= 0.0)
                {
                    return false;
                }

                RhinoObject sourceObject;
                using (VegetationPerformanceLog.Measure("rebuild: find source object"))
                {
                    sourceObject = doc.Objects.FindId(_sourceObjectIds[0]);
                }

                if (sourceObject == null)
                {
                    return false;
                }

                var seed = VegetationPlacementFactory.HashGuid(_sourceObjectIds[0]);
                VegetationPlacement[] placements;
                if (_mode == VegetationPlacementMode.Line)
                {
                    using (VegetationPerformanceLog.Measure("rebuild: create line placements"))
                    {
                        placements = sourceObject.Geometry is Curve curve
                            ? VegetationPlacementFactory.FromCurve(curve, _spacing, seed, _scaleMin, _scaleMax)
                            : Array.Empty<VegetationPlacement>();
                    }
                }
                else if (_mode == VegetationPlacementMode.Area)
                {
                    // A rebuild always resolves the area source mesh again instead of using the
                    // cached one.
                    InvalidateSourceMeshCache(_sourceObjectIds[0]);
                    Mesh sourceMesh;
                    CoreMesh sourceCoreMesh;
                    using (VegetationPerformanceLog.Measure("rebuild: resolve effective source mesh"))
                    {
                        sourceMesh = GetOrResolveSourceMesh();
                        sourceCoreMesh = GetOrResolveSourceCoreMesh();
                    }

                    using (VegetationPerformanceLog.Measure("rebuild: create area placements"))
                    {
                        placements = VegetationPlacementFactory.FromMeshGrid(
                            sourceMesh,
                            _spacing,
                            seed,
                            _jitter,
                            _scaleMin,
                            _scaleMax,
                            sourceCoreMesh);
                    }
                }
                else
                {
                    return false;
                }
                VegetationPerformanceLog.SetMetric("placements", placements.Length);

                if (placements.Length == 0)
                {
                    return false;
                }

                VegetationElement rebuilt;
                using (VegetationPerformanceLog.Measure("rebuild: build vegetation batch"))
                {
                    // Passing this object as cache source lets the new batch adopt its prototypes
                    // when the parameters fit.
                    rebuilt = BuildBatch(_mode, _params, placements, _sourceObjectIds, _spacing, _jitter, _scaleMin, _scaleMax, Attributes.LayerIndex, this);
                }
                if (rebuilt == null)
                {
                    return false;
                }

                // A duplicate of the current attributes carries layer, name and other settings
                // over to the replacement.
                var attributes = Attributes.Duplicate();
                rebuilt.Attributes = attributes;
                using (VegetationPerformanceLog.Measure("rebuild: sync persistent data"))
                {
                    rebuilt.SyncPersistentSceneData();
                }

                // Preserve the summer/winter state of the current tree across the replace.
                var activeSeason = GetSeasonOverride(this) ?? SeasonResolver.DeriveActiveSeason();
                bool replaced;
                using (VegetationPerformanceLog.Measure("rebuild: replace Rhino object"))
                {
                    replaced = doc.Objects.Replace(new ObjRef(this), rebuilt);
                }
                if (!replaced)
                {
                    return false;
                }

                using (VegetationPerformanceLog.Measure("rebuild: restore active season"))
                {
                    // The replacement is looked up under this object's Id, and the saved season is
                    // forced onto it without warming the other season.
                    if (doc.Objects.FindId(Id) is VegetationElement rebuiltFromDoc)
                    {
                        rebuiltFromDoc.SetActiveSeason(activeSeason, force: true, warmOtherOnForce: false);
                    }
                }
                return true;
            }
        }

        public override string ShortDescription(bool plural)
        {
            EnsureVegetationData();
            // The label follows the placement mode, and any mode other than Line or Area is
            // described as a single tree.
            return _mode switch
            {
                VegetationPlacementMode.Line => plural ? "syrarix Tree Lines" : "syrarix Tree Line",
                VegetationPlacementMode.Area => plural ? "syrarix Tree Areas" : "syrarix Tree Area",
                _ => plural ? "syrarix Trees" : "syrarix Tree"
            };
        }

        public static Guid CreatePoint(TreeParameters p, Point3d origin, RhinoDoc doc, int layerIndex)
        {
            // The plane is centered at origin with world Z as its normal.
            return CreatePoint(p, new Plane(origin, Vector3d.ZAxis), doc, layerIndex);
        }

        /// <summary>
        /// Builds a point tree for the season derived for the document, adds it, records that
        /// season as active, warms the other season's meshes and registers the tree with the scene
        /// element manager. A null document or failed build returns Guid.Empty.
        /// </summary>
        public static Guid CreatePoint(TreeParameters p, Plane orientation, RhinoDoc doc, int layerIndex)
        {
            if (doc == null)
            {
                return Guid.Empty;
            }

            using (VegetationPerformanceLog.BeginIfNone("vegetation create point"))
            {
                using (VegetationPerformanceLog.Measure("point: derive season"))
                {
                    p.Season = SeasonResolver.DeriveActiveSeason();
                }

                VegetationElement tree;
                using (VegetationPerformanceLog.Measure("point: build tree object"))
                {
                    tree = BuildPoint(p, orientation, layerIndex);
                }

                if (tree == null)
                {
                    return Guid.Empty;
                }

                using (VegetationPerformanceLog.Measure("point: add Rhino object"))
                {
                    doc.Objects.AddRhinoObject(tree, tree.MeshGeometry);
                }

                using (VegetationPerformanceLog.Measure("point: set active season"))
                {
                    tree.SetActiveSeason(p.Season, force: true, warmOtherOnForce: false);
                }

                using (VegetationPerformanceLog.Measure("point: warm alternate season"))
                {
                    tree.WarmAlternateSeason();
                }

                using (VegetationPerformanceLog.Measure("point: register scene object"))
                {
                    var manager = SyrarixData.SceneElementManager;
                    manager?.RegisterCustomSceneObject(tree);
                }

                return tree.Id;
            }
        }

        /// <summary>
        /// The new point tree stores no placements; EnsurePointPlacementSynthesis later derives one
        /// from its plane and seed.
        /// </summary>
        public static VegetationElement BuildPoint(TreeParameters p, Plane orientation, int layerIndex)
        {
            VegetationMeshGeometry geometry;

            using (VegetationPerformanceLog.Measure("point: build mesh geometry"))
            {
                geometry = VegetationMeshFactory.Build(p, orientation);
            }

            if (geometry == null)
            {
                return null;
            }

            VegetationElement tree;
            using (VegetationPerformanceLog.Measure("point: initialize custom object"))
            {
                tree = new VegetationElement(geometry.Combined);
                tree.InitializeTreeState(p, orientation, geometry.TrunkFaceCount, geometry.Trunk, geometry.Crown);
                tree.Attributes.LayerIndex = layerIndex;
                // Point state has no sources, zero spacing and jitter, a count of 1 and a fixed
                // scale of 1.
                tree.SetVegetationData(VegetationPlacementMode.Point, Array.Empty<Guid>(), Array.Empty<VegetationPlacement>(), 0.0, 0.0, 1, 1.0, 1.0);
                tree.SyncPersistentSceneData();
            }

            return tree;
        }

        /// <summary>
        /// Returns null for point mode, missing or empty placements, or when no variant produced
        /// geometry. State is set before any mesh exists so SetVegetationData and the cache copy
        /// from cacheSource see the final parameters; the object plane is world-Z at the first
        /// placement's origin.
        /// </summary>
        public static VegetationElement BuildBatch(
            VegetationPlacementMode mode,
            TreeParameters parameters,
            IReadOnlyList<VegetationPlacement> placements,
            IReadOnlyList<Guid> sourceObjectIds,
            double spacing,
            double jitter,
            double scaleMin,
            double scaleMax,
            int layerIndex,
            VegetationElement cacheSource = null)
        {
            if (mode == VegetationPlacementMode.Point || placements == null || placements.Count == 0)
            {
                return null;
            }

            VegetationPerformanceLog.SetMetric("mode", mode);
            VegetationPerformanceLog.SetMetric("placements", placements.Count);

            var first = placements[0];
            var firstPlane = first.Orientation;
            var origin = firstPlane.Origin;
            var tree = new VegetationElement();

            using (VegetationPerformanceLog.Measure("batch: initialize state"))
            {
                tree.InitializeTreeState(parameters, new Plane(origin, Vector3d.ZAxis), 0, null, null);
                tree.Attributes.LayerIndex = layerIndex;
                tree.SetVegetationData(mode, sourceObjectIds, placements, spacing, jitter, placements.Count, scaleMin, scaleMax);
            }

            using (VegetationPerformanceLog.Measure("batch: copy reusable variant caches"))
            {
                tree.CopyReusableVariantCachesFrom(cacheSource);
            }

            VegetationMeshGeometry geometry;
            using (VegetationPerformanceLog.Measure("batch: build mesh geometry"))
            {
                geometry = tree.BuildBatchGeometry(parameters, placements);
            }

            if (geometry == null)
            {
                return null;
            }

            using (VegetationPerformanceLog.Measure("batch: assign mesh and persistent data"))
            {
                // The second initialization stores the built split meshes and trunk face count,
                // and SetMesh then installs the combined mesh.
                tree.InitializeTreeState(parameters, new Plane(origin, Vector3d.ZAxis), geometry.TrunkFaceCount, geometry.Trunk, geometry.Crown);
                tree.SetMesh(geometry.Combined);
                tree.SyncPersistentSceneData();
            }

            return tree;
        }

        /// <summary>
        /// Same order of steps as CreatePoint for a batch, without warming the other season.
        /// </summary>
        public static Guid CreateBatch(
            RhinoDoc doc,
            VegetationPlacementMode mode,
            TreeParameters parameters,
            IReadOnlyList<VegetationPlacement> placements,
            IReadOnlyList<Guid> sourceObjectIds,
            double spacing,
            double jitter,
            double scaleMin,
            double scaleMax,
            int layerIndex)
        {
            if (doc == null)
            {
                return Guid.Empty;
            }

            using (VegetationPerformanceLog.BeginIfNone("vegetation create batch"))
            {
                VegetationPerformanceLog.SetMetric("mode", mode);
                VegetationPerformanceLog.SetMetric("placements", placements?.Count ?? 0);
                VegetationPerformanceLog.SetMetric("spacing", spacing);
                VegetationPerformanceLog.SetMetric("jitter", jitter);

                using (VegetationPerformanceLog.Measure("create batch: derive season"))
                {
                    parameters.Season = SeasonResolver.DeriveActiveSeason();
                }

                VegetationElement tree;
                using (VegetationPerformanceLog.Measure("create batch: build batch object"))
                {
                    tree = BuildBatch(mode, parameters, placements, sourceObjectIds, spacing, jitter, scaleMin, scaleMax, layerIndex);
                }

                if (tree == null)
                {
                    return Guid.Empty;
                }

                using (VegetationPerformanceLog.Measure("create batch: add Rhino object"))
                {
                    doc.Objects.AddRhinoObject(tree, tree.MeshGeometry);
                }

                using (VegetationPerformanceLog.Measure("create batch: set active season"))
                {
                    tree.SetActiveSeason(parameters.Season, force: true, warmOtherOnForce: false);
                }

                using (VegetationPerformanceLog.Measure("create batch: register scene object"))
                {
                    var manager = SyrarixData.SceneElementManager;
                    manager?.RegisterCustomSceneObject(tree);
                }

                return tree.Id;
            }
        }

        internal static bool TryGetUserData(RhinoObject obj, out VegetationUserData userData)
        {
            userData = null;
            if (obj == null)
            {
                return false;
            }

            try
            {
                // Attributes are searched before the geometry.
                userData =
                    FindUserData(obj.Attributes?.UserData) ??
                    FindUserData(obj.Geometry?.UserData);
            }
            catch (DocumentCollectedException)
            {
                // Selection/visibility events can continue briefly while the document is closing.
                // RhinoObject.Attributes then throws because the unmanaged wrapper is already gone.
                return false;
            }

            return userData != null;
        }

        public void SyncPersistentSceneData()
        {
            SyncPersistentUserData();
        }

        /// <summary>
        /// Queues this object's id so RestoreGumballsOnIdle handles it; objects with an empty Id
        /// are not queued.
        /// </summary>
        private void ScheduleGumballRestore()
        {
            // One idle pass restores the grips for every scheduled tree in the event burst.
            if (Id == Guid.Empty)
            {
                return;
            }

            // The id is queued under the lock, and only the first request of a burst subscribes to
            // Idle.
            lock (_dynamicStateLock)
            {
                _pendingGumballRestores.Add(Id);
                if (_gumballRestoreScheduled)
                {
                    return;
                }

                _gumballRestoreScheduled = true;
            }

            RhinoApp.Idle += RestoreGumballsOnIdle;
        }

        /// <summary>
        /// Unsubscribes first so it runs once per schedule, then takes and clears the queue under
        /// the lock. Each queued object that is still selected is deselected and reselected while
        /// panel context switching is suppressed; a message and redraw follow only if at least one
        /// object was reselected.
        /// </summary>
        private static void RestoreGumballsOnIdle(object sender, EventArgs e)
        {
            RhinoApp.Idle -= RestoreGumballsOnIdle;

            Guid[] ids;
            lock (_dynamicStateLock)
            {
                ids = new Guid[_pendingGumballRestores.Count];
                _pendingGumballRestores.CopyTo(ids);
                _pendingGumballRestores.Clear();
                _gumballRestoreScheduled = false;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null || ids.Length == 0)
            {
                return;
            }

            var restoredAny = false;
            SyrarixPanel.SuppressContextSwitch();
            try
            {
                foreach (var id in ids)
                {
                    var rhinoObject = doc.Objects.FindId(id);
                    if (rhinoObject == null || rhinoObject.IsSelected(false) == 0)
                    {
                        continue;
                    }

                    doc.Objects.Select(id, false);
                    doc.Objects.Select(id, true);
                    restoredAny = true;
                }
            }
            finally
            {
                SyrarixPanel.ResumeContextSwitch();
            }

            if (restoredAny)
            {
                RhinoApp.WriteLine("Line/Area vegetation follows its source object - move the source curve or surface instead.");
                doc.Views.Redraw();
            }
        }

        /// <summary>
        /// Records in a static set that the document mesh no longer matches the runtime state;
        /// objects with an empty Id are skipped.
        /// </summary>
        private void MarkBakedGeometryStale()
        {
            if (Id == Guid.Empty)
            {
                return;
            }

            lock (_dynamicStateLock)
            {
                _bakeDirtyByGuid.Add(Id);
            }
        }

        /// <summary>
        /// For a marked object in a document, builds the full season geometry, attaches this state
        /// to a new object with that mesh and replaces this object with it, then syncs, commits and
        /// registers the replacement. The mark is removed only after success; a failed replace or a
        /// missing result throws.
        /// </summary>
        internal void RefreshBakedGeometryIfStale()
        {
            var id = Id;
            var doc = Document;
            bool dirty;
            lock (_dynamicStateLock)
            {
                dirty = _bakeDirtyByGuid.Contains(id);
            }

            if (!dirty || doc == null)
            {
                return;
            }

            using (VegetationPerformanceLog.Measure("bake: refresh doc mesh on save"))
            {
                EnsureFieldsFromUserData();
                EnsureVegetationData();
                if (_params.Height <= 0.0)
                {
                    return;
                }

                var geometry = BuildSeasonGeometry(_params);
                if (geometry?.Combined == null || geometry.Combined.Faces.Count == 0)
                {
                    return;
                }

                using var mesh = geometry.Combined;
                // The baked mesh carries its own VegetationUserData so the state survives on the
                // geometry too.
                var ud = FindUserData(mesh.UserData);
                if (ud == null)
                {
                    ud = new VegetationUserData();
                    mesh.UserData.Add(ud);
                }
                CopyStateToUserData(ud);
                ud.TrunkFaceCount = geometry.TrunkFaceCount;

                // The replacement gets the same tree state, distribution and reusable caches as
                // this object.
                var persistent = new VegetationElement(mesh);
                persistent.InitializeTreeState(_params, _plane, geometry.TrunkFaceCount, geometry.Trunk, geometry.Crown);
                persistent.SetVegetationData(_mode, _sourceObjectIds, _placements, _spacing, _jitter, _count, _scaleMin, _scaleMax);
                persistent.CopyReusableVariantCachesFrom(this);
                // Save-time rebuild must produce a complete persisted object state too.
                persistent.SyncPersistentSceneData();

                if (!SceneElementManager.ReplaceCustomSceneObject(doc, id, persistent))
                {
                    persistent.Dispose();
                    throw new InvalidOperationException($"Could not bake vegetation {id}.");
                }

                // The replacement is found under the same id.
                var obj = doc.Objects.FindId(id) as VegetationElement;
                if (obj == null)
                {
                    throw new InvalidOperationException($"Could not find baked vegetation {id}.");
                }
                obj.SyncPersistentSceneData();
                obj.CommitChanges();
                SyrarixData.SceneElementManager?.RegisterCustomSceneObject(obj);

                lock (_dynamicStateLock)
                {
                    _bakeDirtyByGuid.Remove(id);
                }
            }
        }

        /// <summary>
        /// Single entry point for distribution state. It normalizes the scale range, copies inputs
        /// into new arrays, clamps jitter, keeps the count at least 1 for point mode and at least 0
        /// otherwise, marks data as loaded, and drops instance data and runtime deformation.
        /// </summary>
        private void SetVegetationData(
            VegetationPlacementMode mode,
            IReadOnlyList<Guid> sourceObjectIds,
            IReadOnlyList<VegetationPlacement> placements,
            double spacing,
            double jitter,
            int count,
            double scaleMin,
            double scaleMax)
        {
            VegetationPlacementFactory.NormalizeScaleRange(ref scaleMin, ref scaleMax);
            _mode = mode;
            _sourceObjectIds = CopyGuids(sourceObjectIds);
            _placements = CopyPlacements(placements);
            _spacing = spacing;
            _jitter = ClampJitter(jitter);
            _scaleMin = scaleMin;
            _scaleMax = scaleMax;
            _count = mode == VegetationPlacementMode.Point ? Math.Max(1, count) : Math.Max(0, count);
            _vegetationDataLoaded = true;
            _useRuntimeProfileDeformation = false;
            InvalidateInstanceDrawData();
        }

        /// <summary>
        /// Loads distribution data from VegetationUserData once. With none attached, fields keep
        /// their defaults and loading is retried on the next call; point placement synthesis runs
        /// either way.
        /// </summary>
        private void EnsureVegetationData()
        {
            if (_vegetationDataLoaded)
            {
                EnsurePointPlacementSynthesis();
                return;
            }

            if (TryGetUserData(this, out var userData))
            {
                SetVegetationData(userData.Mode, userData.SourceObjectIds, userData.Placements, userData.Spacing, userData.Jitter, userData.Count, userData.ScaleMin, userData.ScaleMax);
            }

            EnsurePointPlacementSynthesis();
        }

        /// <summary>
        /// A point tree with no placements gets one at _plane with scale 1 and the tree's seed, so
        /// GetVariantIndex(seed, 0) picks the same slot that BuildExactVariantCache fills. Nothing
        /// is made while Height is not positive.
        /// </summary>
        private void EnsurePointPlacementSynthesis()
        {
            if (_mode != VegetationPlacementMode.Point ||
                (_placements != null && _placements.Length > 0))
            {
                return;
            }

            EnsureFieldsFromUserData();
            if (_params.Height <= 0.0)
            {
                return;
            }

            _placements = new[]
            {
                new VegetationPlacement(_plane, 1.0, _params.Seed)
            };
        }

        /// <summary>
        /// Rebuilds the point placement from the current plane and seed; the new array means cached
        /// draw data tied to the old array can no longer match.
        /// </summary>
        private void InvalidateSynthesizedPlacement()
        {
            if (_mode != VegetationPlacementMode.Point)
            {
                return;
            }

            _placements = null;
            EnsurePointPlacementSynthesis();
            InvalidateInstanceDrawData();
        }

        /// <summary>
        /// Updates the first VegetationUserData in the list or adds a new one. Returns false when
        /// the list is null, refuses the add, or belongs to a collected document.
        /// </summary>
        private bool TrySyncVegetationUserData(UserDataList list)
        {
            if (list == null)
            {
                return false;
            }

            try
            {
                var ud = FindUserData(list);
                if (ud == null)
                {
                    ud = new VegetationUserData();
                    if (!list.Add(ud))
                    {
                        return false;
                    }
                }

                CopyStateToUserData(ud);
                return true;
            }
            catch (DocumentCollectedException)
            {
                // The managed Rhino wrapper can already be disposed during shutdown.
                return false;
            }
        }

        /// <summary>
        /// Fallback when attribute user data could not be written directly: edits a duplicate of
        /// the attributes and assigns it back.
        /// </summary>
        private void TrySyncVegetationUserDataViaAttributeCopy()
        {
            ObjectAttributes attributes;
            try
            {
                attributes = Attributes?.Duplicate();
            }
            catch (DocumentCollectedException)
            {
                return;
            }

            if (attributes == null)
            {
                return;
            }

            var ud = FindUserData(attributes.UserData);
            if (ud == null)
            {
                ud = new VegetationUserData();
                attributes.UserData.Add(ud);
            }

            CopyStateToUserData(ud);
            Attributes = attributes;
        }

        /// <summary>
        /// Core fields are read through their properties, which load from user data first, so an
        /// unloaded object does not write defaults. Arrays are copied again so the user data never
        /// shares this object's arrays.
        /// </summary>
        private void CopyStateToUserData(VegetationUserData ud)
        {
            ud.Mode = _mode;
            ud.Params = Parameters;
            ud.Orientation = Orientation;
            ud.TrunkFaceCount = TrunkFaceCount;
            ud.SourceObjectIds = CopyGuids(_sourceObjectIds);
            ud.Placements = CopyPlacements(_placements);
            ud.Spacing = _spacing;
            ud.Jitter = _jitter;
            ud.ScaleMin = _scaleMin;
            ud.ScaleMax = _scaleMax;
            ud.Count = _count;
        }

        /// <summary>
        /// Returns the cached id, trying to refresh it from Id when nothing has been cached yet.
        /// </summary>
        private Guid GetPersistentObjectId()
        {
            if (_cachedObjectId != Guid.Empty)
            {
                return _cachedObjectId;
            }

            CachePersistentObjectId();
            return _cachedObjectId;
        }

        /// <summary>
        /// An empty Id never overwrites a cached one.
        /// </summary>
        private void CachePersistentObjectId()
        {
            try
            {
                var id = Id;
                if (id != Guid.Empty)
                {
                    _cachedObjectId = id;
                }
            }
            catch (DocumentCollectedException)
            {
                // Keep the last valid cache.
            }
        }

        /// <summary>
        /// Reads a user data list, turning DocumentCollectedException into null.
        /// </summary>
        private static UserDataList TryGetUserDataList(Func<UserDataList> getter)
        {
            try
            {
                return getter();
            }
            catch (DocumentCollectedException)
            {
                // During plugin shutdown these properties can disappear mid-read.
                return null;
            }
        }

        private static VegetationUserData FindUserData(UserDataList userData)
        {
            return FindAttachedUserData<VegetationUserData>(userData);
        }

        /// <summary>
        /// Returns the first entry of type T; a collected document during enumeration gives null.
        /// </summary>
        private static T FindAttachedUserData<T>(UserDataList userData) where T : UserData
        {
            if (userData == null)
            {
                return null;
            }

            try
            {
                foreach (var item in userData)
                {
                    if (item is T typed)
                    {
                        return typed;
                    }
                }
            }
            catch (DocumentCollectedException)
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// NaN and infinities become 0; other values are clamped to [0,1], e.g. -0.3 gives 0 and 2
        /// gives 1.
        /// </summary>
        private static double ClampJitter(double jitter)
        {
            if (double.IsNaN(jitter) || double.IsInfinity(jitter))
            {
                return 0.0;
            }

            return Math.Max(0.0, Math.Min(1.0, jitter));
        }

        /// <summary>
        /// Copies into a new array, so later changes to the caller's list do not reach this object;
        /// empty or null input gives the shared empty array.
        /// </summary>
        private static Guid[] CopyGuids(IReadOnlyList<Guid> source)
        {
            if (source == null || source.Count == 0)
            {
                return Array.Empty<Guid>();
            }

            var values = new Guid[source.Count];
            for (var i = 0; i < source.Count; i++)
            {
                values[i] = source[i];
            }

            return values;
        }

        /// <summary>
        /// Same copying rule for placements.
        /// </summary>
        private static VegetationPlacement[] CopyPlacements(IReadOnlyList<VegetationPlacement> source)
        {
            if (source == null || source.Count == 0)
            {
                return Array.Empty<VegetationPlacement>();
            }

            var values = new VegetationPlacement[source.Count];
            for (var i = 0; i < source.Count; i++)
            {
                values[i] = source[i];
            }

            return values;
        }

        /// <summary>
        /// Clearing the data and advancing the version together make the next lookup rebuild.
        /// </summary>
        private void InvalidateInstanceDrawData()
        {
            _instanceDrawData = null;
            AdvanceInstanceDrawDataVersion();
        }

        /// <summary>
        /// Wraps on overflow and skips 0, so valid data never carries version 0.
        /// </summary>
        private void AdvanceInstanceDrawDataVersion()
        {
            _instanceDrawDataVersion = unchecked(_instanceDrawDataVersion + 1);
            if (_instanceDrawDataVersion == 0)
            {
                _instanceDrawDataVersion = unchecked(_instanceDrawDataVersion + 1);
            }
        }

        /// <summary>
        /// Adopts a source object's per-season caches when they fit this object's parameters, so
        /// rebuilding a batch does not rebuild its prototypes. A null source does nothing.
        /// </summary>
        private void CopyReusableVariantCachesFrom(VegetationElement source)
        {
            if (source == null)
            {
                return;
            }

            source.EnsureFieldsFromUserData();
            source.EnsureVegetationData();

            var summerSignature = CreateVariantSignature(_params, TreeSeason.Summer);
            if (CanReuseVariantCache(source._summerVariantCache, summerSignature))
            {
                _summerVariantCache = source._summerVariantCache;
            }

            var winterSignature = CreateVariantSignature(_params, TreeSeason.Winter);
            if (CanReuseVariantCache(source._winterVariantCache, winterSignature))
            {
                _winterVariantCache = source._winterVariantCache;
            }
        }

        /// <summary>
        /// Builds world-space meshes by duplicating each placement's prototype with its placement
        /// transform and dimension ratios, appending trunks and crowns separately, and combining
        /// trunk faces first. The trunk face count is taken right after the trunk append, so
        /// splitting the combined mesh at that count recovers the two parts. It returns null when
        /// nothing could be placed.
        /// </summary>
        private VegetationMeshGeometry BuildBatchGeometry(
            TreeParameters parameters,
            IReadOnlyList<VegetationPlacement> placements)
        {
            VegetationPerformanceLog.SetMetric("placements", placements?.Count ?? 0);
            if (placements == null || placements.Count == 0)
            {
                return null;
            }

            var requestedSignature = CreateVariantSignature(parameters, parameters.Season);
            VegetationVariantCache variantCache;
            using (VegetationPerformanceLog.Measure($"batch geometry: ensure {parameters.Season} variants"))
            {
                variantCache = EnsureVariantCache(requestedSignature);
            }

            if (variantCache == null || variantCache.Variants == null || variantCache.Variants.Length == 0)
            {
                return null;
            }

            GetDimensionScale(requestedSignature, variantCache.Signature, out var xyScale, out var zScale);
            var trunkMeshes = new List<Mesh>(placements.Count);
            var crownMeshes = new List<Mesh>(placements.Count);

            using (VegetationPerformanceLog.Measure("batch geometry: duplicate placed tree meshes"))
            {
                for (var placementIndex = 0; placementIndex < placements.Count; placementIndex++)
                {
                    var placement = placements[placementIndex];
                    // Slots are indexed without a length check; the cache builders in this class
                    // always create BatchVariantCount slots.
                    var variant = variantCache.Variants[GetVariantIndex(placement.Seed, placementIndex)];
                    if (variant == null)
                    {
                        continue;
                    }

                    if (variant.Trunk != null)
                    {
                        trunkMeshes.Add(DuplicateForPlacement(variant.Trunk, placement, xyScale, zScale));
                    }

                    if (variant.Crown != null)
                    {
                        crownMeshes.Add(DuplicateForPlacement(variant.Crown, placement, xyScale, zScale));
                    }
                }
            }

            VegetationPerformanceLog.SetMetric("trunkMeshes", trunkMeshes.Count);
            VegetationPerformanceLog.SetMetric("crownMeshes", crownMeshes.Count);

            var hasTrunk = trunkMeshes.Count > 0;
            var hasCrown = crownMeshes.Count > 0;
            if (!hasTrunk && !hasCrown)
            {
                return null;
            }

            Mesh trunk = null;
            if (hasTrunk)
            {
                using (VegetationPerformanceLog.Measure("batch geometry: append trunk meshes"))
                {
                    trunk = new Mesh();
                    trunk.Append(trunkMeshes);
                }

                using (VegetationPerformanceLog.Measure("batch geometry: compute trunk normals"))
                {
                    trunk.Normals.ComputeNormals();
                }
            }

            Mesh crown = null;
            if (hasCrown)
            {
                using (VegetationPerformanceLog.Measure("batch geometry: append crown meshes"))
                {
                    crown = new Mesh();
                    crown.Append(crownMeshes);
                }

                using (VegetationPerformanceLog.Measure("batch geometry: compute crown normals"))
                {
                    crown.Normals.ComputeNormals();
                }
            }

            var combined = new Mesh();
            int trunkFaceCount;
            using (VegetationPerformanceLog.Measure("batch geometry: combine trunk and crown"))
            {
                if (hasTrunk)
                {
                    combined.Append(trunk);
                }

                // Counted before the crown is appended; with no trunk it is 0, so the whole mesh
                // counts as crown.
                trunkFaceCount = combined.Faces.Count;

                if (hasCrown)
                {
                    combined.Append(crown);
                }
            }

            using (VegetationPerformanceLog.Measure("batch geometry: compute combined normals"))
            {
                combined.Normals.ComputeNormals();
            }
            VegetationPerformanceLog.SetMetric("vertices", combined.Vertices.Count);
            VegetationPerformanceLog.SetMetric("faces", combined.Faces.Count);
            return new VegetationMeshGeometry(combined, trunk, crown, trunkFaceCount);
        }

        /// <summary>
        /// Builds the signature from the live parameters with the given season.
        /// </summary>
        private VegetationVariantCache EnsureVariantCache(
            TreeSeason season,
            bool allowRuntimeProfileDeformation = false)
        {
            return EnsureVariantCache(CreateVariantSignature(_params, season), allowRuntimeProfileDeformation);
        }

        /// <summary>
        /// Each season has one cache field. It is replaced from the shared library only when the
        /// current one cannot serve the request, so dimension-only changes keep it.
        /// </summary>
        private VegetationVariantCache EnsureVariantCache(
            TreeParameters signature,
            bool allowRuntimeProfileDeformation = false)
        {
            if (signature.Season == TreeSeason.Winter)
            {
                if (!CanReuseVariantCache(_winterVariantCache, signature, allowRuntimeProfileDeformation))
                {
                    _winterVariantCache = GetOrBuildLibraryVariantCache(signature, allowRuntimeProfileDeformation);
                }

                return _winterVariantCache;
            }

            if (!CanReuseVariantCache(_summerVariantCache, signature, allowRuntimeProfileDeformation))
            {
                _summerVariantCache = GetOrBuildLibraryVariantCache(signature, allowRuntimeProfileDeformation);
            }

            return _summerVariantCache;
        }

        private static TreeParameters NormalizeLibraryKey(TreeParameters signature)
        {
            // Dimensions are intentionally excluded from the key. The cached shape is
            // scaled through transforms so dimension sliders are smooth.
            signature.Height = 0.0;
            signature.CrownWidth = 0.0;
            signature.Lift = 0.0;
            signature.Bulge = 0.0;
            return signature;
        }

        /// <summary>
        /// Point trees use the exact library, which builds only their own slot; batches use the
        /// batch library with all sixteen variants. Under the library lock the key's list is
        /// scanned for a reusable cache, and otherwise a new one is built and appended, so building
        /// happens while the lock is held.
        /// </summary>
        private VegetationVariantCache GetOrBuildLibraryVariantCache(
            TreeParameters signature,
            bool allowRuntimeProfileDeformation)
        {
            var exactCache = _mode == VegetationPlacementMode.Point;
            var library = exactCache ? _exactVariantLibrary : _batchVariantLibrary;
            var key = NormalizeLibraryKey(signature);
            lock (_variantLibraryLock)
            {
                if (!library.TryGetValue(key, out var caches))
                {
                    caches = new List<VegetationVariantCache>(1);
                    library[key] = caches;
                }

                foreach (var cache in caches)
                {
                    if (CanReuseVariantCache(cache, signature, allowRuntimeProfileDeformation))
                    {
                        return cache;
                    }
                }

                var created = exactCache ? BuildExactVariantCache(signature) : BuildVariantCache(signature);
                caches.Add(created);
                return created;
            }
        }

        /// <summary>
        /// Builds every slot at world XY with a seed mixed from the signature seed and the slot
        /// index, so the sixteen prototypes differ from each other yet come out the same for the
        /// same signature.
        /// </summary>
        private static VegetationVariantCache BuildVariantCache(TreeParameters signature)
        {
            var variants = new VegetationMeshGeometry[BatchVariantCount];
            using (VegetationPerformanceLog.Measure($"variant cache: build {signature.Season} variants"))
            {
                for (var variantIndex = 0; variantIndex < BatchVariantCount; variantIndex++)
                {
                    var variantParameters = signature;
                    variantParameters.Seed = MixVariantSeed(signature.Seed, variantIndex);
                    variants[variantIndex] = VegetationMeshFactory.Build(variantParameters, Plane.WorldXY);
                }
            }

            return new VegetationVariantCache(signature, variants);
        }

        private static VegetationVariantCache BuildExactVariantCache(TreeParameters signature)
        {
            // Point trees are singular edits and need only one variant.
            var variants = new VegetationMeshGeometry[BatchVariantCount];
            using (VegetationPerformanceLog.Measure($"variant cache: build exact {signature.Season} variant"))
            {
                variants[GetVariantIndex(signature.Seed, 0)] = VegetationMeshFactory.Build(signature, Plane.WorldXY);
            }

            return new VegetationVariantCache(signature, variants);
        }

        private static TreeParameters CreateVariantSignature(TreeParameters parameters, TreeSeason season)
        {
            parameters.Season = season;
            // Porosity and transparency do not take part in the variant signature.
            parameters.Porosity = 0.0;
            parameters.Transparency = 0.0;
            return parameters;
        }

        /// <summary>
        /// A cache serves a request when its signature matches exactly, matches on every field
        /// SameVariantShapeExceptDimensions compares, or, when allowed, differs only by a Lift or
        /// Bulge change that can be deformed at runtime.
        /// </summary>
        private static bool CanReuseVariantCache(
            VegetationVariantCache cache,
            TreeParameters requested,
            bool allowRuntimeProfileDeformation = false)
        {
            // Dimension-only changes reuse the cache and are applied as a scale at draw time.
            return cache != null && (cache.Signature.Equals(requested) ||
                SameVariantShapeExceptDimensions(cache.Signature, requested) ||
                (allowRuntimeProfileDeformation &&
                CanUseRuntimeProfileDeformation(cache.Signature, requested)));
        }

        /// <summary>
        /// Requires the same seed, complexity, crown style, porosity and season, plus a Lift or
        /// Bulge difference above 1e-9. A Bulge change on a Weeping crown is refused, and equal
        /// Lift and Bulge also return false since there is nothing to deform.
        /// </summary>
        private static bool CanUseRuntimeProfileDeformation(TreeParameters prototype, TreeParameters requested)
        {
            // Lift/Bulge changes can be applied at runtime; everything else requires a rebuild.
            if (!SameVariantTopologyExceptRuntimeProfile(prototype, requested))
            {
                return false;
            }

            var hasLiftDelta = Math.Abs(prototype.Lift - requested.Lift) > 1e-9;
            var hasBulgeDelta = Math.Abs(prototype.Bulge - requested.Bulge) > 1e-9;
            if (!hasLiftDelta && !hasBulgeDelta)
            {
                return false;
            }

            if (hasBulgeDelta && prototype.CrownStyle == CrownStyle.Weeping)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fields not listed here, such as Height, CrownWidth and Transparency, do not block reuse.
        /// </summary>
        private static bool SameVariantShapeExceptDimensions(TreeParameters a, TreeParameters b)
        {
            return a.Bulge == b.Bulge &&
                a.Seed == b.Seed &&
                a.Complexity == b.Complexity &&
                a.Lift == b.Lift &&
                a.CrownStyle == b.CrownStyle &&
                a.Porosity == b.Porosity &&
                a.Season == b.Season;
        }

        /// <summary>
        /// Like SameVariantShapeExceptDimensions without Lift and Bulge.
        /// </summary>
        private static bool SameVariantTopologyExceptRuntimeProfile(TreeParameters a, TreeParameters b)
        {
            return a.Seed == b.Seed &&
                a.Complexity == b.Complexity &&
                a.CrownStyle == b.CrownStyle &&
                a.Porosity == b.Porosity &&
                a.Season == b.Season;
        }

        private static double GetProfileBoundsHorizontalScale(TreeParameters requested, TreeParameters prototype)
        {
            // Only Lift/Bulge are runtime-deformable. Keep every other change as a rebuild.
            if (!CanUseRuntimeProfileDeformation(prototype, requested))
            {
                return 1.0;
            }

            // Bulge maps to a radial scale in [0.9, 1.2]; conservatively bound the largest delta.
            if (requested.CrownStyle == CrownStyle.FlameTouched)
            {
                // E.g. prototype Bulge 1 gives 0.9 and requested Bulge 0 gives 1.2, a ratio of
                // about 1.33; the opposite change gives 0.75, which is raised to 1 because the
                // bounds are only ever widened.
                var prototypeBulge = 1.2 - prototype.Bulge * 0.3;
                var requestedBulge = 1.2 - requested.Bulge * 0.3;
                if (IsPositiveFinite(prototypeBulge) && IsPositiveFinite(requestedBulge))
                {
                    return Math.Max(1.0, requestedBulge / prototypeBulge);
                }
            }

            return 1.0;
        }

        /// <summary>
        /// xy follows crown width and z follows height; a missing, zero or non-finite value on
        /// either side leaves that ratio at 1.
        /// </summary>
        private static void GetDimensionScale(TreeParameters requested, TreeParameters prototype, out double xyScale, out double zScale)
        {
            xyScale = TryGetScaleRatio(requested.CrownWidth, prototype.CrownWidth, out var resolvedXyScale) ? resolvedXyScale : 1.0;
            zScale = TryGetScaleRatio(requested.Height, prototype.Height, out var resolvedZScale) ? resolvedZScale : 1.0;
        }

        /// <summary>
        /// The ratio is accepted only when both inputs and the result are positive and finite.
        /// </summary>
        private static bool TryGetScaleRatio(double requested, double prototype, out double ratio)
        {
            if (IsPositiveFinite(requested) && IsPositiveFinite(prototype))
            {
                ratio = requested / prototype;
                return IsPositiveFinite(ratio);
            }

            ratio = 1.0;
            return false;
        }

        /// <summary>
        /// Zero, negative and non-finite scales become 1.
        /// </summary>
        private static double SanitizeScale(double scale)
        {
            return IsPositiveFinite(scale) ? scale : 1.0;
        }

        private static bool NearlyEqual(double a, double b)
        {
            return Math.Abs(a - b) <= 1e-9;
        }

        private static bool IsPositiveFinite(double value)
        {
            return value > 0.0 && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Seed 0 is replaced by a fixed non-zero base, which is then multiplied and XORed with
        /// slot+1 in unchecked arithmetic; e.g. base 1 and slot 0 give 397 XOR 1 = 396. A zero
        /// result is replaced by slot+1, so no variant gets seed 0.
        /// </summary>
        private static int MixVariantSeed(int baseSeed, int variantIndex)
        {
            var raw = baseSeed == 0 ? 1729 : baseSeed;
            raw = unchecked((raw * 397) ^ (variantIndex + 1));
            return raw == 0 ? variantIndex + 1 : raw;
        }

        /// <summary>
        /// A non-zero seed picks slot seed mod 16 after reading it as unsigned, so -1 maps to 15; a
        /// zero seed falls back to index+1, e.g. index 3 maps to slot 4.
        /// </summary>
        private static int GetVariantIndex(int placementSeed, int placementIndex)
        {
            var hash = unchecked((uint)(placementSeed != 0 ? placementSeed : placementIndex + 1));
            return (int)(hash % BatchVariantCount);
        }

        /// <summary>
        /// Copies the prototype before transforming, so the shared variant mesh is left untouched.
        /// </summary>
        private static Mesh DuplicateForPlacement(Mesh source, VegetationPlacement placement, double xyScale = 1.0, double zScale = 1.0)
        {
            var mesh = source.DuplicateMesh();
            mesh.Transform(CreatePlacementTransform(placement, xyScale, zScale));
            return mesh;
        }

        /// <summary>
        /// Signature the prototypes were built for, plus an array of BatchVariantCount slots; exact
        /// caches fill one slot and leave the rest null.
        /// </summary>
        internal sealed class VegetationVariantCache
        {
            public VegetationVariantCache(TreeParameters signature, VegetationMeshGeometry[] variants)
            {
                Signature = signature;
                Variants = variants;
            }

            public TreeParameters Signature { get; }

            public VegetationMeshGeometry[] Variants { get; }
        }

        /// <summary>
        /// Immutable snapshot for one season and one placements array: per-slot float transform
        /// buffers relative to ReferencePoint, world bounds and totals, and the prototype and
        /// requested Height, Lift and Bulge needed when deformation is applied separately. Version
        /// comes from the owning object's counter.
        /// </summary>
        internal sealed class VegetationInstanceDrawData
        {
            public VegetationInstanceDrawData(
                TreeSeason season,
                TreeParameters signature,
                VegetationPlacement[] placements,
                float[][] transformsByVariant,
                Point3d referencePoint,
                BoundingBox boundingBox,
                int placementCount,
                int faceCount,
                int vertexCount,
                int version,
                double prototypeScaleXy = 1.0,
                double prototypeScaleZ = 1.0,
                bool useProfileDeformation = false,
                double prototypeHeight = 1.0,
                double prototypeLift = 0.0,
                double prototypeBulge = 0.0,
                double requestedHeight = 1.0,
                double requestedLift = 0.0,
                double requestedBulge = 0.0,
                int crownStyle = 0)
            {
                Season = season;
                Signature = signature;
                Placements = placements;
                TransformsByVariant = transformsByVariant;
                ReferencePoint = referencePoint;
                BoundingBox = boundingBox;
                PlacementCount = placementCount;
                FaceCount = faceCount;
                VertexCount = vertexCount;
                Version = version;
                PrototypeScaleXy = prototypeScaleXy;
                PrototypeScaleZ = prototypeScaleZ;
                UseProfileDeformation = useProfileDeformation;
                PrototypeHeight = prototypeHeight;
                PrototypeLift = prototypeLift;
                PrototypeBulge = prototypeBulge;
                RequestedHeight = requestedHeight;
                RequestedLift = requestedLift;
                RequestedBulge = requestedBulge;
                CrownStyle = crownStyle;
            }

            public TreeSeason Season { get; }
            public TreeParameters Signature { get; }
            public VegetationPlacement[] Placements { get; }
            public float[][] TransformsByVariant { get; }
            public Point3d ReferencePoint { get; }
            public BoundingBox BoundingBox { get; }
            public int PlacementCount { get; }
            public int FaceCount { get; }
            public int VertexCount { get; }
            public int Version { get; }
            public double PrototypeScaleXy { get; }
            public double PrototypeScaleZ { get; }

            /// <summary>
            /// True when Lift/Bulge deltas are resolved by profile deformation. The matrix xy/z scale
            /// is not baked into the transforms in that case.
            /// </summary>
            public bool UseProfileDeformation { get; }
            public double PrototypeHeight { get; }
            public double PrototypeLift { get; }
            public double PrototypeBulge { get; }
            public double RequestedHeight { get; }
            public double RequestedLift { get; }
            public double RequestedBulge { get; }
            /// <summary>Crown style as an integer.</summary>
            public int CrownStyle { get; }
            public bool ScalesBakedIntoTransforms => !UseProfileDeformation;
        }

        /// <summary>
        /// Guards every static per-id map below, plus the gumball queue and the preview version
        /// counter. These maps are process-wide and keyed by object Id, so an entry belongs to the
        /// id rather than to one object instance.
        /// </summary>
        private static readonly object _dynamicStateLock = new object();
        /// <summary>
        /// Ids whose document mesh no longer matches the runtime state; RefreshBakedGeometryIfStale
        /// removes an id after a successful bake.
        /// </summary>
        private static readonly HashSet<Guid> _bakeDirtyByGuid = new HashSet<Guid>();
        private static readonly Dictionary<Guid, TreeSeason> _activeSeasonByGuid = new Dictionary<Guid, TreeSeason>();
        /// <summary>
        /// Temporary world transforms, previews, runtime-preview versions and remaining profiled
        /// draws, each keyed by object id.
        /// </summary>
        private static readonly Dictionary<Guid, Transform> _dynamicTransformByGuid = new Dictionary<Guid, Transform>();
        private static readonly Dictionary<Guid, DynamicPreviewGeometry> _dynamicPreviewByGuid = new Dictionary<Guid, DynamicPreviewGeometry>();
        private static readonly Dictionary<Guid, int> _runtimeGeometryPreviewVersionByGuid = new Dictionary<Guid, int>();
        private static readonly Dictionary<Guid, int> _profileDrawsByGuid = new Dictionary<Guid, int>();
        private static readonly Color TrunkColor = Color.FromArgb(152, 128, 92);
        private static readonly Color CrownColor = Color.FromArgb(102, 192, 56);
        /// <summary>
        /// Shared opaque materials; transparent draws use per-object materials instead.
        /// </summary>
        private static readonly DisplayMaterial TrunkMat = new DisplayMaterial(TrunkColor);
        private static readonly DisplayMaterial CrownMat = new DisplayMaterial(CrownColor);
        /// <summary>
        /// Guards both source mesh caches; disposal always happens after the lock is released.
        /// </summary>
        private static readonly object _sourceMeshCacheLock = new object();
        private static readonly Dictionary<Guid, Mesh> _sourceMeshCache = new Dictionary<Guid, Mesh>();
        private static readonly Dictionary<Guid, CoreMesh> _sourceCoreMeshCache = new Dictionary<Guid, CoreMesh>();
        private static readonly HashSet<Guid> _pendingGumballRestores = new HashSet<Guid>();
        /// <summary>
        /// Guards both prototype libraries, whose keys are signatures with dimensions cleared and
        /// whose values list caches built for different dimensions.
        /// </summary>
        private static readonly object _variantLibraryLock = new object();
        private static readonly Dictionary<TreeParameters, List<VegetationVariantCache>> _batchVariantLibrary =
            new Dictionary<TreeParameters, List<VegetationVariantCache>>();
        private static readonly Dictionary<TreeParameters, List<VegetationVariantCache>> _exactVariantLibrary =
            new Dictionary<TreeParameters, List<VegetationVariantCache>>();
        /// <summary>
        /// Copies the preview tree's combined and split meshes at construction, so the stored
        /// preview does not change with later edits to that tree. Its box comes from the combined
        /// mesh, else the trunk, else the crown.
        /// </summary>
        private sealed class DynamicPreviewGeometry
        {
            public DynamicPreviewGeometry(VegetationElement tree, int version)
            {
                tree.EnsureFieldsFromUserData();
                tree.EnsureSplitMeshes();
                Combined = tree.MeshGeometry?.DuplicateMesh();
                Trunk = tree._cachedTrunk?.DuplicateMesh();
                Crown = tree._cachedCrown?.DuplicateMesh();
                Version = version;

                BoundingBox = BoundingBox.Empty;
                if (Combined != null)
                {
                    BoundingBox = Combined.GetBoundingBox(false);
                }
                if (!BoundingBox.IsValid && Trunk != null)
                {
                    BoundingBox.Union(Trunk.GetBoundingBox(false));
                }
                if (!BoundingBox.IsValid && Crown != null)
                {
                    BoundingBox.Union(Crown.GetBoundingBox(false));
                }
            }

            public Mesh Combined { get; }
            public Mesh Trunk { get; }
            public Mesh Crown { get; }
            public BoundingBox BoundingBox { get; }
            public int Version { get; }
        }
    }
}
